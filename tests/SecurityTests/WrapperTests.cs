/*
 * Tests the wrapper on the emulated unit. It covers connection reporting, reading and writing
 * membership data, syncing with a membership service, and licence checks by expiry and first use.
 * It also covers the shot counter, kept in the saver and merged with a shot counter service. Hosts
 * come from Host.Emulated; where a service is involved, Options points them at a local
 * ServicesServer or a FixedReplyServer. Each test advances frames until a logged text, a ready
 * count or a service record shows the expected outcome.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using DalviRel.Security;
using DalviRel.Security.JSON;
using DalviRel.Security.Win;
using ServicesStandIn;
using Xunit;

namespace SecurityTests
{
    /// <summary>
    /// The wrapper as the app joins it, on the emulated unit.
    /// </summary>
    public class WrapperTests
    {
        /// <summary>
        /// The serial the emulated unit reports; it is also the key for saved shot counts and
        /// service queries.
        /// </summary>
        private const string Serial = "REE100000001";

        /// <summary>
        /// The pack and first-use dates lie in the past, and expiry lies expiresInDays ahead (200
        /// by default). The licence test passes a null name for its unregistered cases.
        /// </summary>
        private static MMSData Membership(string lastName, short shots, double expiresInDays = 200)
        {
            MMSData data = new MMSData();
            data.MemberLastName = lastName;
            data.MembershipPackDate = DateTime.Now.AddDays(-100);
            data.MembershipExpireDate = DateTime.Now.AddDays(expiresInDays);
            data.FirstUseDate = DateTime.Now.AddDays(-90);
            data.TotalShotsTaken = shots;
            data.TotalShotsTakenLastUpdatedDate = DateTime.Now.AddDays(-1);
            return data;
        }

        private static JSONObject StoredShots(Host host)
        {
            // The saver holds TotalShots as one JSON object keyed by serial; this returns that
            // serial's entry.
            return new JSONObject(host.Saved["TotalShots"])[Serial];
        }

        private static Dictionary<string, string> ServiceRecord(ServicesServer server)
        {
            // Queries the service directly and maps the first DATA row onto the COLUMNS names.
            // With no rows the loop does not run and the record stays empty, so indexing it
            // throws.
            string reply = new HttpClient().GetStringAsync(server.ShotCounterBaseUrl + "get_shot_count.php?dev=&esn=" + Serial).Result;
            JSONObject table = new JSONObject(reply)["data"]["data"];
            Dictionary<string, string> record = new Dictionary<string, string>();
            List<JSONObject> columns = table["COLUMNS"].list;
            for (int i = 0; i < columns.Count && table["DATA"].list.Count > 0; i++)
            {
                record[columns[i].str] = table["DATA"].list[0].list[i].str;
            }
            return record;
        }

        [Fact]
        public void Connection_ReportsTheUnit_AndCallsTheConnectedHandlersOnce()
        {
            using (Host host = Host.Emulated(Serial, true, Membership("Smith", 0)))
            {
                SecurityWrapper wrapper = host.Start();
                int connectedCalls = 0;
                wrapper.addOnDeviceConnectedEventHandler(() => connectedCalls++);
                // Three frames run after the handler is added; a count of one shows it fires once,
                // not on every connected frame.
                host.Frames(3);
                Assert.True(wrapper.IsConnected);
                Assert.Equal(Serial, wrapper.GetSerial());
                Assert.Equal("Emulator", wrapper.GetFWVersion());
                Assert.Equal(1, connectedCalls);

                // One frame after disconnecting, the serial reads NoESN and the firmware text is
                // empty.
                host.SetConnected(false);
                host.Frames(1);
                Assert.False(wrapper.IsConnected);
                Assert.Equal(wrapper.NoESN, wrapper.GetSerial());
                Assert.Equal("", wrapper.GetFWVersion());
            }
        }

        [Fact]
        public void MMSData_ReadFromTheUnit_AndWrittenWithTryToWriteMMS_BecomesCurrent()
        {
            MMSData unitData = Membership("Smith", 12);
            using (Host host = Host.Emulated(Serial, true, unitData))
            {
                host.DebugData.UseMMSService = true;
                SecurityWrapper wrapper = host.Start();
                Assert.True(host.RunUntil(() => host.MMSDataReadyCount > 0));
                MMSDataStruct current = wrapper.CurrentDeviceMMSData.MmsDataStruct;
                // The shot counter stamps a new update date on the read data, so that one field is
                // copied from the source before the whole struct is compared.
                current.TotalShotsTakenLastUpdatedDate = unitData.TotalShotsTakenLastUpdatedDate; // restamped by the shot counter
                Assert.Equal(unitData.MmsDataStruct, current);

                host.Frames(3);
                int readyBefore = host.MMSDataReadyCount;
                // No frame runs before the checks, so the write has taken effect and raised one
                // ready event by the time the call returns.
                wrapper.TryToWriteMMS(Membership("Jones", 7).PackToString(1024), false);
                Assert.Equal("Jones", wrapper.CurrentDeviceMMSData.MemberLastName);
                Assert.Equal(readyBefore + 1, host.MMSDataReadyCount);
            }
        }

        [Fact]
        public void MMSSync_AtInit_TheServiceRefusesAMembership_SoTheUnitsOwnDataIsKeptAndChecked()
        {
            using (ServicesServer server = new ServicesServer())
            using (Host host = Host.Emulated(Serial, true, Membership("Smith", 5)))
            {
                server.Start(0);
                host.DebugData.UseMMSService = true;
                host.NetworkState = NetworkState.Available;
                host.Options.MMSServiceUrl = server.MmsBaseUrl;
                host.Options.ShotCounterServiceUrl = server.ShotCounterBaseUrl;
                SecurityWrapper wrapper = host.Start();

                // The run stops once the request has ended and the unit's data is ready. The logs
                // show a token was obtained but the membership request failed. Nothing from the
                // service is written, and the unit's own data stays current and validates as
                // valid.
                Assert.True(host.RunUntil(() => host.Logged("Request ended") && host.MMSDataReadyCount > 0, 200));
                Assert.True(host.Logged("got token:"));
                Assert.True(host.Logged("Getting membershipinfo from server failed"));
                Assert.True(host.Logged("Failed to get MMS data from the server"));
                Assert.False(host.Logged("MMS from the server written to device"));
                Assert.Equal("Smith", wrapper.CurrentDeviceMMSData.MemberLastName);
                Assert.Equal(SecurityWrapper.MmsValidationResult.MmsValid, wrapper.MmsValidation);
            }
        }

        [Fact]
        public void MMSSync_Offline_FailsWithoutWriting()
        {
            using (Host host = Host.Emulated(Serial, true, Membership("Old", 5)))
            {
                host.DebugData.UseMMSService = true;
                SecurityWrapper wrapper = host.Start();

                // With the network left at TransmissionStopped, the sync logs that the internet is
                // off, fails, and writes nothing.
                Assert.True(host.RunUntil(() => host.Logged("Failed to get MMS data from the server"), 200));
                Assert.True(host.Logged("Internet is off"));
                Assert.False(host.Logged("MMS from the server written to device"));
            }
        }

        [Theory]
        [InlineData("not xml")]
        [InlineData("<MMSResponse><Other>x</Other></MMSResponse>")]
        [InlineData("<MMSResponse><base64Binary>@@@</base64Binary></MMSResponse>")]
        [InlineData(null)]
        public void MMSSync_BadReplyOrNoReply_FailsWithoutWriting(string reply)
        {
            // The membership reply varies by case, while the shot counter server never answers, so
            // only the membership path differs between cases.
            using (FixedReplyServer server = new FixedReplyServer(reply))
            using (FixedReplyServer shotCounter = new FixedReplyServer(null))
            using (Host host = Host.Emulated(Serial, true, Membership("Old", 5)))
            {
                host.DebugData.UseMMSService = true;
                host.NetworkState = NetworkState.Available;
                host.Options.MMSServiceUrl = server.Url;
                host.Options.ShotCounterServiceUrl = shotCounter.Url;
                SecurityWrapper wrapper = host.Start();

                Assert.True(host.RunUntil(() => host.Logged("Loading token failed."), 300));
                // Every case ends with the token-loading failure; only the no-reply case also logs
                // the waiting timeout.
                Assert.Equal(reply == null, host.Logged("Receiving MMS from server waiting timeout."));
                Assert.False(host.Logged("MMS from the server written to device"));
            }
        }

        /// <summary>
        /// No member and no saved first use gives the trial; no member first used 31 days ago is
        /// blocked. A member expiring in 100.5 days is valid, and in 10.5 days is about to expire
        /// with 10 days shown. Expired 10.5 days ago is in grace with 20 days shown, and expired 40
        /// days ago is expired.
        /// </summary>
        [Theory]
        [InlineData(null, null, 200, SecurityWrapper.MmsValidationResult.DeviceNotRegisteredTrial, "30 Day Trial Period", "You have 30 days")]
        [InlineData(null, 31.0, 200, SecurityWrapper.MmsValidationResult.DeviceNotRegisteredBlock, "30 Day Trial Period has ended", "must register")]
        [InlineData("Smith", null, 100.5, SecurityWrapper.MmsValidationResult.MmsValid, "Your License is Valid", "up to date")]
        [InlineData("Smith", null, 10.5, SecurityWrapper.MmsValidationResult.LicenseIsAboutToExpire, "Your License is About to Expire", "You have 10 days")]
        [InlineData("Smith", null, -10.5, SecurityWrapper.MmsValidationResult.LicenseGracePeriod, "Your License has Expired", "You have 20 days")]
        [InlineData("Smith", null, -40, SecurityWrapper.MmsValidationResult.LicenseExpired, "Your License has Expired", "features are disabled")]
        public void Licence_IsCheckedWhenTheUnitsMMSDataIsReady(string member, double? firstUseDaysAgo, double expiresInDays,
            SecurityWrapper.MmsValidationResult expected, string header, string body)
        {
            Dictionary<string, string> saved = new Dictionary<string, string>();
            if (firstUseDaysAgo.HasValue)
            {
                // The first-use date is stored under serial + FirstUseDate as the text of
                // DateTime.ToBinary.
                saved[Serial + "FirstUseDate"] = DateTime.Now.AddDays(-firstUseDaysAgo.Value).ToBinary().ToString();
            }
            using (Host host = Host.Emulated(Serial, true, Membership(member, 0, expiresInDays), saved))
            {
                SecurityWrapper wrapper = host.Start();
                // MmsValidation stays null until the unit's data has been read.
                Assert.Null(wrapper.MmsValidation);
                Assert.True(host.RunUntil(() => host.MMSDataReadyCount > 0));

                Assert.Equal(expected, wrapper.MmsValidation);
                Assert.Equal(header, wrapper.Header);
                Assert.Contains(body, wrapper.Body);
                // Only an unregistered unit ends with a saved first-use date: the trial case gets
                // one written, and member cases leave none.
                Assert.Equal(member == null, saved.ContainsKey(Serial + "FirstUseDate"));
            }
        }

        [Fact]
        public void ShotCount_ShotsAddToTheClientCount_KeptInTheSaverAndReadBackAtTheNextInit()
        {
            // Both hosts share this dictionary, so the second init reads the count the first one
            // saved.
            Dictionary<string, string> saved = new Dictionary<string, string>();
            using (Host host = Host.Emulated(Serial, true, Membership("Smith", 100), saved))
            {
                host.Start();
                Assert.True(host.RunUntil(() => host.MMSDataReadyCount > 0));
                for (int shot = 0; shot < 3; shot++)
                {
                    // MakeShot is set again before each frame; three shots take the unit's 100 to
                    // 103.
                    host.DebugData.MakeShot = true;
                    host.Frames(1);
                }
                Assert.Equal(103f, StoredShots(host)["clientTotalShots"].n);
            }

            using (Host host = Host.Emulated(Serial, true, Membership("Smith", 100), saved))
            {
                host.Start();
                Assert.True(host.RunUntil(() => host.MMSDataReadyCount > 0));
                host.DebugData.MakeShot = true;
                host.Frames(1);
                // The second init starts from the saved 103 rather than the unit's 100, so one
                // more shot gives 104.
                Assert.Equal(104f, StoredShots(host)["clientTotalShots"].n);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task ShotCount_MergesWithTheServiceRecord_AndPushesTheHigherCountToUnitAndService()
        {
            using (ServicesServer server = new ServicesServer())
            using (Host host = Host.Emulated(Serial, false, Membership("Smith", 100)))
            {
                server.Start(0);
                // The service is seeded with a record for the serial: device count 400, client
                // count 500, under another client's uuid.
                string record = "{\"data\":{\"esn\":\"" + Serial + "\",\"deviceShotCount\":400,\"deviceShotCountDate\":\"" + DateTime.Now.AddDays(-3).ToString("G")
                    + "\",\"clientShotCount\":500,\"clientShotCountDate\":\"" + DateTime.Now.AddDays(-2).ToString("G") + "\",\"clientDate\":\"" + DateTime.Now.ToString("G") + "\",\"clientUuid\":\"other\"}}";
                await new HttpClient().GetStringAsync(server.ShotCounterBaseUrl + "add_shot_count.php?dev=&data=" + Uri.EscapeDataString(record));
                host.DebugData.UseMMSService = true;
                host.NetworkState = NetworkState.None;
                host.Options.ShotCounterServiceUrl = server.ShotCounterBaseUrl;
                SecurityWrapper wrapper = host.Start();
                // The host starts disconnected and connects after Start, so the wrapper sees the
                // unit arrive.
                host.SetConnected(true);

                // The higher count wins. The service's 500 beats the unit's 100 and becomes the
                // device count on the service, the unit's TotalShotsTaken, and the saver's client
                // count.
                Assert.True(host.RunUntil(() => ServiceRecord(server)["deviceShotCount"] == "500", 200));
                Assert.Equal("500", ServiceRecord(server)["clientShotCount"]);
                Assert.Equal(500, wrapper.CurrentDeviceMMSData.TotalShotsTaken);
                Assert.Equal(500f, StoredShots(host)["clientTotalShots"].n);
            }
        }

        [Fact]
        public void ShotCount_ServiceRefusesTheConnection_TheRequestFails_AndTheNextRequestStillGoesThrough()
        {
            // Disposing the server at once leaves a URL with no listener, so the first request
            // fails.
            FixedReplyServer closed = new FixedReplyServer(null);
            closed.Dispose();
            using (ServicesServer server = new ServicesServer())
            using (Host host = Host.Emulated(Serial, false, Membership("Smith", 100)))
            {
                server.Start(0);
                host.NetworkState = NetworkState.None;
                host.Options.ShotCounterServiceUrl = closed.Url;
                host.Start();
                host.SetConnected(true);
                Assert.True(host.RunUntil(() => host.Logged("Total Shots Counter Get Request Failed!"), 200));

                // Pointing the URL at the working server mid-run sends the next request there, and
                // it records the unit's 100.
                host.Options.ShotCounterServiceUrl = server.ShotCounterBaseUrl;
                Assert.True(host.RunUntil(() => host.Logged("Total Shots Counter Add Request Success!"), 200));
                Assert.Equal("100", ServiceRecord(server)["clientShotCount"]);
            }
        }

        [Fact]
        public void ShotCount_ServiceTimeout_FallsBackToTheUnitsCount()
        {
            using (FixedReplyServer server = new FixedReplyServer(null))
            using (Host host = Host.Emulated(Serial, false, Membership("Smith", 100)))
            {
                // This server never answers, so the shot counter request runs into the timeout.
                host.NetworkState = NetworkState.None;
                host.Options.ShotCounterServiceUrl = server.Url;
                host.Start();
                host.SetConnected(true);
                Assert.True(host.RunUntil(() => host.MMSDataReadyCount > 0));
                host.DebugData.MakeShot = true;
                host.Frames(1);
                // Before the timeout, one shot raises 100 to 101.
                Assert.Equal(101f, StoredShots(host)["clientTotalShots"].n);

                Assert.True(host.RunUntil(() => host.Logged("Total Shots Counter Get Request Failed!"), 200));
                Assert.True(host.Logged("TotalShotsService. Receiving data from server waiting timeout."));
                host.DebugData.MakeShot = true;
                host.Frames(1);
                // After the failed request the count falls back to the unit's 100, so the new shot
                // stores 101 again rather than 102.
                Assert.Equal(101f, StoredShots(host)["clientTotalShots"].n);
            }
        }
    }
}
