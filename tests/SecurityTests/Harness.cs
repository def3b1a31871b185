/*
 * Test doubles for the wrapper. Host acts as its service, logger and saver, keeping log lines in a
 * locked list, saved strings in a dictionary, and a temp data folder. It drives the wrapper by
 * calling Update with 0.1 s per frame. Tests call Start to create the wrapper and count
 * OnMMSDataReady, then Frames or RunUntil to advance it, then query the log. Dispose quits the
 * wrapper before deleting the folder. FixedReplyServer is a local HTTP endpoint that gives one
 * fixed answer or holds requests open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using DalviRel.Security;
using DalviRel.Security.Core;
using DalviRel.Security.Interfaces;
using DalviRel.Security.Win;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecurityTests
{
    /// <summary>
    /// The host side of the wrapper for a test: log, saved values and a temp data folder, and the
    /// frame loop (0.1 s of game time a frame).
    /// </summary>
    internal sealed class Host : ISecurityWrapperService, ILogger, ISaver, IDisposable
    {
        /// <summary>
        /// Every add and every count takes the lock on this list.
        /// </summary>
        private readonly List<string> _log = new List<string>();

        public Host(Dictionary<string, string> saved = null)
        {
            // Passing a dictionary in lets hosts created one after another share saved values, so
            // a later init can read what an earlier one stored.
            Saved = saved ?? new Dictionary<string, string>();
            PersistentDataPath = Path.Combine(Path.GetTempPath(), "sectest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(PersistentDataPath);
            // The network starts as TransmissionStopped; tests that need a service set it to
            // Available.
            NetworkState = NetworkState.TransmissionStopped;
            Options = new Options();
        }

        public Dictionary<string, string> Saved { get; private set; }
        public NetworkState NetworkState { get; set; }
        public string PersistentDataPath { get; private set; }
        public DebugData DebugData { get; set; }
        public Options Options { get; private set; }
        public ILogger Logger { get { return this; } }
        public ISaver Saver { get { return this; } }
        public SecurityWrapper Wrapper { get; private set; }
        public int MMSDataReadyCount { get; private set; }

        /// <summary>
        /// The emulated unit, connected or not, holding the given membership.
        /// </summary>
        public static Host Emulated(string serial, bool connected, MMSData membership, Dictionary<string, string> saved = null)
        {
            Host host = new Host(saved);
            host.DebugData = new DebugData();
            host.DebugData.UseDeviceEmulator = true;
            host.DebugData.ESNNumber = serial;
            host.DebugData.MmsData = membership;
            host.SetConnected(connected);
            return host;
        }

        public void SetConnected(bool connected)
        {
            // A fresh state holding only the connected flag replaces the old one. Flipping it
            // between frames is how tests connect or disconnect the emulated unit.
            DebugData.RipeHelperState = new RIPEHelperState { isBoxConnected = connected ? 1 : 0 };
        }

        public SecurityWrapper Start()
        {
            Wrapper = SecurityWrapper.Init(this);
            // The counter is attached after Init returns, so a ready event raised inside Init
            // itself would not be counted.
            Wrapper.OnMMSDataReady += () => MMSDataReadyCount++;
            return Wrapper;
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Wrapper.Update(0.1f);
                // Each frame is followed by a 5 ms pause, so work on other threads can progress
                // between updates.
                Thread.Sleep(5);
            }
        }

        public bool RunUntil(Func<bool> condition, int maxFrames = 400)
        {
            // The condition is checked before each frame, and at most maxFrames frames run. The
            // final check decides the result, so a condition met on the last frame still passes.
            // If the condition is true at once, no frame runs.
            for (int i = 0; i < maxFrames && !condition(); i++)
            {
                Frames(1);
            }
            return condition();
        }

        public bool Logged(string text)
        {
            return LoggedCount(text) > 0;
        }

        public int LoggedCount(string text)
        {
            lock (_log)
            {
                // Lines are matched anywhere in their text, so the ERROR and WARNING prefixes do
                // not hide a match.
                return _log.Count(line => line.Contains(text));
            }
        }

        /// <summary>
        /// Only plain messages are echoed to the console, and only when TESTLOG is set.
        /// </summary>
        void ILogger.Log(string message) { lock (_log) { _log.Add(message); } if (Environment.GetEnvironmentVariable("TESTLOG") != null) Console.WriteLine(message); }
        void ILogger.LogError(string message) { lock (_log) { _log.Add("ERROR " + message); } }
        void ILogger.LogWarning(string message) { lock (_log) { _log.Add("WARNING " + message); } }

        string ISaver.GetString(string key) { return ((ISaver)this).GetString(key, string.Empty); }
        /// <summary>
        /// A missing key gives the default; the one-argument form uses an empty string.
        /// </summary>
        string ISaver.GetString(string key, string defaultValue) { string value; return Saved.TryGetValue(key, out value) ? value : defaultValue; }
        void ISaver.SetString(string key, string value) { Saved[key] = value; }

        public void Dispose()
        {
            if (Wrapper != null)
            {
                // The wrapper is told to quit before its persistent data folder is deleted.
                Wrapper.OnApplicationQuit();
            }
            Directory.Delete(PersistentDataPath, true);
        }
    }

    /// <summary>
    /// A local HTTP server with one fixed answer, or none at all (it then keeps the request open).
    /// </summary>
    internal sealed class FixedReplyServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<HttpListenerContext> _held = new List<HttpListenerContext>();

        public FixedReplyServer(string reply)
        {
            // Random.Next excludes its upper bound, so the port lies in 20000–39999.
            int port = new Random().Next(20000, 40000);
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // A background thread does not keep the test process alive while it is blocked in
            // GetContext.
            new Thread(() => Serve(reply)) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        private void Serve(string reply)
        {
            // Closing the listener in Dispose makes GetContext throw, which ends the loop through
            // the catch.
            try
            {
                while (true)
                {
                    HttpListenerContext context = _listener.GetContext();
                    // With no reply set, each context is kept and never answered, so the client
                    // waits until its own timeout.
                    if (reply == null)
                    {
                        lock (_held) { _held.Add(context); }
                        continue;
                    }
                    byte[] body = System.Text.Encoding.UTF8.GetBytes(reply);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
