/*
 * Runs the wrapper on the real-unit path, configured through PLATFORMLIB_ environment variables
 * and files in a per-test temp folder. The variables give the serial, an offered firmware version,
 * a user data file holding the unit's memory, a shots file that tests append shot lines to, and a
 * state file read back for the unit's settings. Each test builds a Host, starts the wrapper and
 * advances frames until a condition holds. It then checks events, logged text, saved values and
 * file contents, and deletes the folder after the host is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DalviRel.Security;
using DalviRel.Security.Win;
using Xunit;

namespace SecurityTests
{
    /// <summary>
    /// The wrapper on the real-unit path, through the PlatformLib stand-in.
    /// </summary>
    public class DeviceTests
    {
        /// <summary>
        /// The serial the unit reports; GetSerial returns it, and saved shot counts are keyed by
        /// it.
        /// </summary>
        private const string Serial = "SN-TEST1";

        /// <summary>
        /// Calls the C library's setenv to set a variable in the process's native environment;
        /// passing 1 as the last argument overwrites an existing value.
        /// </summary>
        [DllImport("libc", CharSet = CharSet.Ansi)]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// xUnit makes a new instance for each test, so the GUID gives each test its own folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "unittest-" + Guid.NewGuid().ToString("N"));

        private string UserData { get { return Path.Combine(_folder, "userdata"); } }
        private string Shots { get { return Path.Combine(_folder, "shots"); } }
        private string State { get { return Path.Combine(_folder, "state"); } }

        /// <summary>
        /// Every call rewrites all five variables, so a second host in the same test sees its own
        /// settings. The shots file is emptied each time. The memory file is written only when
        /// membership data is given, so otherwise it does not exist.
        /// </summary>
        private Host UnitHost(bool autoConnection, string fwUpdate = "", MMSData unitMemory = null)
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(Shots, "");
            if (unitMemory != null)
            {
                File.WriteAllText(UserData, unitMemory.PackToString(1024));
            }
            setenv("PLATFORMLIB_SERIAL", Serial, 1);
            setenv("PLATFORMLIB_FW_UPDATE", fwUpdate, 1);
            setenv("PLATFORMLIB_USERDATA_FILE", UserData, 1);
            setenv("PLATFORMLIB_SHOTS_FILE", Shots, 1);
            setenv("PLATFORMLIB_STATE_FILE", State, 1);
            Host host = new Host();
            host.DebugData = new DebugData();
            host.Options.AutoConnection = autoConnection;
            host.Options.AutoArm = true;
            return host;
        }

        private string UnitState(string key)
        {
            // Returns the text after '=' on the first line starting with key=. It throws if the
            // state file or the key is missing, which fails a polling test instead of returning
            // false.
            return File.ReadAllLines(State).First(line => line.StartsWith(key + "=")).Substring(key.Length + 1);
        }

        private static MMSData Membership(string lastName, short shots)
        {
            MMSData data = new MMSData();
            data.MemberLastName = lastName;
            data.MembershipExpireDate = DateTime.Now.AddDays(100);
            data.TotalShotsTaken = shots;
            return data;
        }

        [Fact]
        public void Discovery_AutoConnectsReadiesAndArms_OrListsTheUnitForAManualConnect()
        {
            using (Host host = UnitHost(true))
            {
                SecurityWrapper wrapper = host.Start();
                // The unit's events still reach the wrapper after a garbage collection.
                GC.Collect();
                // Waiting for pending finalizers after the collection means any finalizer has
                // already run before the events are awaited.
                GC.WaitForPendingFinalizers();
                bool ready = false, armed = false;
                // The handlers are attached before any frame runs, so ready and armed events
                // raised during the following frames are caught.
                wrapper._device.OnDeviceReady += () => ready = true;
                wrapper._device.OnDeviceArmed += () => armed = true;
                Assert.True(host.RunUntil(() => armed, 200));
                Assert.True(ready);
                Assert.True(wrapper.IsConnected);
                Assert.Equal(Serial, wrapper.GetSerial());
                Assert.Equal("1.2", wrapper.GetFWVersion());
            }

            using (Host host = UnitHost(false))
            {
                SecurityWrapper wrapper = host.Start();
                Assert.True(host.RunUntil(() => wrapper._device.GetDevices().Count == 1, 200));
                // Extra frames after the unit is listed confirm that, without auto-connection, no
                // connection happens on its own.
                host.Frames(5);
                Assert.False(wrapper.IsConnected);
                string name = wrapper._device.GetDevices()[0].boxName;
                // The manual path connects by the boxName the discovery list reports.
                wrapper._device.ConnectToDevice(name);
                Assert.True(host.RunUntil(() => wrapper.IsConnected, 200));
                Assert.Equal(Serial, wrapper.GetSerial());
            }
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void MMSData_IsReadFromTheUnitsMemory_AndWrittenBackToIt()
        {
            using (Host host = UnitHost(true, "", Membership("Smith", 10)))
            {
                SecurityWrapper wrapper = host.Start();
                Assert.True(host.RunUntil(() => host.MMSDataReadyCount > 0, 300));
                Assert.Equal("Smith", wrapper.CurrentDeviceMMSData.MemberLastName);
                // The log shows the read went through the GET_USERPERSISTENTDATA box command.
                Assert.True(host.Logged("Trying to send box command: " + RIPEBoxCmdType.RIPE_CMD_GET_USERPERSISTENTDATA));

                host.Frames(3);
                int readyBefore = host.MMSDataReadyCount;
                string jones = Membership("Jones", 20).PackToString(1024);
                wrapper.TryToWriteMMS(jones, false);
                // No frame runs between the write and these checks, so TryToWriteMMS has raised
                // the ready event, updated the current data and rewritten the memory file before
                // it returns.
                Assert.Equal(readyBefore + 1, host.MMSDataReadyCount);
                Assert.Equal("Jones", wrapper.CurrentDeviceMMSData.MemberLastName);
                Assert.Equal(jones, File.ReadAllText(UserData));
            }
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void MMSWrite_ToAUnitThatIsNotReady_RetriesThenFails()
        {
            using (Host host = UnitHost(false))
            {
                SecurityWrapper wrapper = host.Start();
                RIPEErrType? failed = null;
                // Only the failure callback records anything. With auto-connection off the unit
                // never becomes ready, so the write can only fail.
                wrapper._device.SetMMSData(Membership("Jones", 1).PackToString(1024), result => { }, result => failed = result);
                Assert.True(host.RunUntil(() => failed.HasValue, 200));
                Assert.Equal(RIPEErrType.RIPE_ERR_INVALID_DEVICE_STATE, failed.Value);
                // The retry log line and the final error both appear, and the memory file was
                // never created.
                Assert.True(host.Logged("(5) Trying to write MMS."));
                Assert.True(host.Logged("SetMMSData: ERROR_WRITE_FAILED"));
                Assert.False(File.Exists(UserData));
            }
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void Shot_ReachesTheStateAndEvents_AndCountsInTheShotCounter()
        {
            using (Host host = UnitHost(true, "", Membership("Smith", 10)))
            {
                SecurityWrapper wrapper = host.Start();
                bool trigger = false;
                RIPESpeedParamsType? speed = null;
                RIPESpinParamsType? spin = null;
                RIPEHelperState? shot = null;
                wrapper._device.OnTriggerDetected += () => trigger = true;
                wrapper._device.OnSpeedReady += value => speed = value;
                wrapper._device.OnSpinReady += value => spin = value;
                wrapper._device.OnShotReady += value => shot = value;
                // A shot line is a set of space-separated key=value pairs; its values are checked
                // after the second shot.
                string line = "totalSpeed=65.5 launchAngle=12.25 horizontalAngle=-1.5 backSpin=3000 sideSpin=-250 spinAxis=-4.5 totalSpin=3010\n";
                File.AppendAllText(Shots, line); // taken as soon as the unit is armed, before its memory is read
                Assert.True(host.RunUntil(() => shot.HasValue, 200));
                // The first shot event arrives before any membership data is ready, showing shots
                // are reported before the memory read finishes.
                Assert.Equal(0, host.MMSDataReadyCount);
                Assert.True(host.RunUntil(() => host.MMSDataReadyCount > 0, 300));
                host.Frames(3);
                Assert.Equal("Smith", wrapper.CurrentDeviceMMSData.MemberLastName);

                shot = null;
                File.AppendAllText(Shots, line);
                Assert.True(host.RunUntil(() => shot.HasValue, 200));
                Assert.True(trigger);
                Assert.Equal(65.5f, speed.Value.totalSpeed);
                Assert.Equal(-250f, spin.Value.sideSpin);
                Assert.Equal(12.25f, shot.Value.speedParams_launchAngle);
                Assert.Equal(3010f, shot.Value.spinParams_totalSpin);
                // The membership's count of 10 becomes 11: only the shot taken after the memory
                // read is counted. It is saved under TotalShots as JSON keyed by serial.
                Assert.Equal(11f, new DalviRel.Security.JSON.JSONObject(host.Saved["TotalShots"])[Serial]["clientTotalShots"].n);
            }
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void UnitSettings_ReachTheUnit_AndAnOfferedFirmwareIsInstalled()
        {
            using (Host host = UnitHost(true, "1.5"))
            {
                SecurityWrapper wrapper = host.Start();
                ShotMode? mode = null;
                wrapper._device.OnShotModeChanged += value => mode = value;
                Assert.True(host.RunUntil(() => wrapper.IsConnected && wrapper.GetFWVersion() == "1.5", 200));
                Assert.True(wrapper._device.IsFWUpgradeAvailable());
                // The discovery after that upgrade ends while connected; the next upgrade's end
                // starts one again.
                Assert.True(host.RunUntil(() => host.LoggedCount("parsing ripe commands RIPE_EVT_DATA_DISCOVERLISTREADY") == 2, 50));
                // A further upgrade is requested, and its end logs a second restart of discovery.
                wrapper._device.UpdateFirmware();
                Assert.True(host.RunUntil(() => host.LoggedCount("Start Discover after FW upgrade") == 2, 50));

                RIPEErrType result;
                // The Wi-Fi settings reach the unit's state file, which is polled below through
                // UnitState.
                wrapper._device.ConnectWiFi("GolfNet", "secret", (int)RIPEEncryptionType.RIPE_ENCRYPTIONTYPE_WPA2, out result);
                Assert.Equal(RIPEErrType.RIPE_OK, result);
                Assert.True(host.RunUntil(() => UnitState("ssid") == "GolfNet" && UnitState("password") == "secret", 50));
                Assert.False(wrapper._device.IsBoxInApMode());

                wrapper._device.ConnectAP(out result);
                Assert.Equal(RIPEErrType.RIPE_OK, result);
                Assert.True(host.RunUntil(() => wrapper._device.IsBoxInApMode(), 50));

                // The checks below read these back: handedness false as right, alignment true as
                // 1, and the chip command as chip mode. One frame lets the shot mode event arrive.
                wrapper._device.UpdateDeviceHandedness(false);
                wrapper._device.SetAlignmentMode(true);
                Assert.Equal(RIPEErrType.RIPE_OK, wrapper._device.SendBoxCommand(RIPEBoxCmdType.RIPE_BOXCMD_CHIP));
                host.Frames(1);
                Assert.Equal(ShotMode.ChipMode, mode);
                Assert.Equal(new[] { "right", "1", "chip" }, new[] { UnitState("handed"), UnitState("alignment"), UnitState("shotmode") });
            }
            Directory.Delete(_folder, true);
        }
    }
}
