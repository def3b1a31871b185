/*
 * Drives the real unit through RipeUnityInterface, overriding AbstractDevice. Start resets state,
 * routes the native callbacks into a thread-safe queue and initialises the native helper once;
 * Update then runs each frame, finishing pending commands, draining the queue on the calling
 * thread and polling the helper state to raise events only on changes. The remaining members
 * forward to the interface, with box queries answering false or 0 while no unit is connected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalviRel.Security;

namespace DalviRel.Security.Win
{
    public partial class SecurityWrapper
    {
        /// <summary>
        /// The real unit, through RipeUnityInterface. The native library raises its events on its
        /// own thread; they reach the app from Update.
        /// </summary>
        private partial class Device
        {
            private readonly RipeUnityInterface ripeInterface = new RipeUnityInterface();
            /// <summary>
            /// Filled from the native thread by the callbacks set in Start and emptied in Update;
            /// the concurrent queue lets both threads use it without locks, so handlers run on the
            /// thread that calls Update.
            /// </summary>
            private readonly ConcurrentQueue<Action> _pendingEvents = new ConcurrentQueue<Action>();

            #region Base interface methods

            public override void Start()
            {
                bErrorWarningCodes = ErrorWarningCodes.Unknown;
                currentMMSData = new MMSData();
                m_RIPEMMSData.isMMSDataReady = 0;

                // Each callback only enqueues a closure whose argument is captured per call, so
                // two box updates before the next Update are raised in order with their own
                // values. The callbacks are set before initRIPEHelper so they are in place when
                // discovery starts.
                ripeInterface.OnTriggerDetected = () => _pendingEvents.Enqueue(() => OnTriggerDetectedInvoker());
                ripeInterface.OnBoxStatusUpdate = boxParams => _pendingEvents.Enqueue(() => OnBoxStatusUpdateInvoker(boxParams));
                ripeInterface.OnDeviceReady = () => _pendingEvents.Enqueue(() => OnDeviceReadyInvoker());
                ripeInterface.OnShotModeChanged = mode => _pendingEvents.Enqueue(() => OnShotModeChangedInvoker(mode));
                ripeInterface.OnDeviceArmed = () => _pendingEvents.Enqueue(() => OnDeviceArmedInvoker());

                initRIPEHelper();
            }

            protected override void initRIPEHelper()
            {
                // Skipped once any unit has initialised; a failed init leaves the flag false, so
                // the next Start tries again and Update does nothing meanwhile.
                if (!AbstractDevice.m_initialized)
                {
                    m_RIPEState = new RIPEHelperState();
                    inittingRIPE = true;
                    int result = ripeInterface.RIPEHelperInit();
                    inittingRIPE = false;
                    // Only a RIPE_OK result counts as initialised, and discovery starts only then.
                    AbstractDevice.m_initialized = result == (int)RIPEErrType.RIPE_OK;
                    if (AbstractDevice.m_initialized)
                    {
                        ActionAfterDiscover();
                    }
                }
            }

            protected override void ActionAfterDiscover()
            {
                ripeInterface.StartDiscover();
            }

            /// <summary>
            /// Runs the pending commands and native events, then raises what changed in the
            /// unit's state since the last frame.
            /// </summary>
            public override void Update()
            {
                // Until init succeeds, queued events stay queued and no state is polled.
                if (!AbstractDevice.m_initialized)
                {
                    return;
                }

                // Iterates a copy so completed commands can be removed from the list inside the
                // loop; each one's listener is removed from the interface before the command is
                // dropped.
                foreach (BaseCommand command in _deviceCommandList.ToArray())
                {
                    command.Update();
                    if (command.IsComplete)
                    {
                        ripeInterface.RemoveEventListener(command.EventCallback);
                        _deviceCommandList.Remove(command);
                    }
                }

                Action pendingEvent;
                // Drains until empty, so events the native thread enqueues while this loop runs
                // are also raised this frame.
                while (_pendingEvents.TryDequeue(out pendingEvent))
                {
                    pendingEvent();
                }

                RIPEHelperState newState;
                RIPEHelperGetState(out newState);
                // Connection events fire on changes only: previous 0 and new 1 raises
                // OnDeviceConnected once, and the next frame, with both at 1, raises nothing.
                if (newState.isBoxConnected == 1 && m_RIPEState.isBoxConnected == 0)
                {
                    OnDeviceConnectedInvoker();
                }
                else if (newState.isBoxConnected == 0 && m_RIPEState.isBoxConnected == 1)
                {
                    OnDeviceDisconnectedInvoker();
                    bErrorWarningCodes = ErrorWarningCodes.NoErrors;
                }

                if (newState.isTriggerDetected == 1)
                {
                    inTriggerSequence = true;
                }
                // Speed fires on the 0 to 1 edge, with the params the interface holds at that
                // moment.
                if (newState.isSpeedReady == 1 && m_RIPEState.isSpeedReady == 0)
                {
                    OnSpeedReadyInvoker(ripeInterface.m_speedParams);
                }
                // Stored before the spin block because ResetRipeValues zeroes the stored speed and
                // spin flags; this order makes that zeroing what the next frame compares against.
                m_RIPEState = newState;
                // Spin is checked as a level, not an edge; it raises spin, then shot ready with
                // this frame's state, then clears the trigger, speed and spin flags on both sides
                // for the next shot.
                if (newState.isSpinReady == 1)
                {
                    m_hasLaunchedShot = true;
                    OnSpinReadyInvoker(ripeInterface.m_spinParams);
                    OnShotReadyInvoker(newState);
                    setTriggersFalse();
                    ResetRipeValues();
                }
            }

            public override void OnDisable()
            {
            }

            public override void OnApplicationPause(bool pauseStatus)
            {
            }

            /// <summary>
            /// The native interface shuts down before base clears the shared initialised flag.
            /// </summary>
            public override void OnApplicationQuit()
            {
                ripeInterface.OnApplicationQuit();
                base.OnApplicationQuit();
            }

            public override void setTriggersFalse()
            {
                inTriggerSequence = false;
                ripeInterface.setTriggerToFalse();
            }

            public override void ResetRipeValues()
            {
                // Logs through SecurityWrapper.Instance, which must be set by the time a shot
                // completes.
                SecurityWrapper.Instance.Service.Logger.Log("Reset RIPE values");
                ripeInterface.setSpeedToFalse();
                ripeInterface.setSpinToFalse();
                m_RIPEState.isSpeedReady = 0;
                m_RIPEState.isSpinReady = 0;
                m_hasLaunchedShot = false;
            }

            public override RIPEErrType SendBoxCommand(RIPEBoxCmdType typeOfCommand)
            {
                return ripeInterface.SendBoxCommand(typeOfCommand);
            }

            public override void UpdateDeviceHandedness(bool isLefty)
            {
                // Stores the native result, true only for a return of 1.
                m_shotHandednessIsLefty = ripeInterface.SetHandedness(isLefty) == 1;
            }

            public override bool IsBoxInApMode()
            {
                // Box parameters are read only when connected; otherwise the answer is false, or 0
                // for the battery.
                return IsConnected() && RIPEHelperGetBoxParams().isBoxInAPMode == 1;
            }

            public override bool BatteryIsCharging()
            {
                return IsConnected() && RIPEHelperGetBoxParams().chargingState == 1;
            }

            public override float BatteryPercent()
            {
                return IsConnected() ? RIPEHelperGetBoxParams().batteryPercent : 0;
            }

            public override void ForceConnectAP()
            {
                RIPEHelperConnectAPMode();
            }

            public override void UpdateFirmware()
            {
                ripeInterface.UpgradeFW();
            }

            public override bool IsFWUpgradeAvailable()
            {
                return ripeInterface.IsFWUpgradeAvailable;
            }

            public override void SetAlignmentMode(bool on)
            {
                ripeInterface.alignmentModeToggle(on);
            }

            public override void SetMMSDataObject(string data)
            {
                string result = currentMMSData.UnpackFromString(data);
                // A non-empty result is an error message and is logged; null or empty counts as
                // success.
                if (!string.IsNullOrEmpty(result))
                {
                    SecurityWrapper.Instance.Service.Logger.LogError("Device. Unpack to MMS Error : " + result);
                }
            }
            #endregion

            #region RIPE helper

            /// <summary>
            /// Thin private wrappers over the interface; the connect helpers cast its error result
            /// to int.
            /// </summary>
            private int RIPEHelperConnectWiFi(string ssid, string pass, int encryption)
            {
                return (int)ripeInterface.RIPEHelperConnectWiFi(ssid, pass, encryption);
            }

            private int RIPEHelperConnectAPMode()
            {
                return (int)ripeInterface.RIPEHelperConnectAPMode();
            }

            private int RIPEHelperGetMMSData(out RIPEMMSData data)
            {
                return ripeInterface.RIPEHelperGetMMSData(out data);
            }

            private string RIPEHelperGetSerial()
            {
                return ripeInterface.RIPEHelperGetSerial();
            }

            private string RIPEHelperGetFWVersion()
            {
                return ripeInterface.RIPEHelperGetFWVersion();
            }

            private List<RIPECommBoxDataParamsType> RIPEHelperGetDevices()
            {
                return ripeInterface.GetDevices();
            }

            private void RIPEHelperConnectToDevice(string boxName)
            {
                ripeInterface.ConnectToDevice(boxName);
            }

            /// <summary>
            /// Each call polls the interface afresh rather than reusing earlier box parameters.
            /// </summary>
            private RIPEHelperBoxParams RIPEHelperGetBoxParams()
            {
                RIPEHelperBoxParams boxParams;
                ripeInterface.RIPEHelperGetBoxParams(out boxParams);
                return boxParams;
            }

            private void RIPEHelperGetState(out RIPEHelperState state)
            {
                ripeInterface.RIPEHelperGetState(out state);
            }

            private int RIPEHelperReturnCurrentEvent()
            {
                return ripeInterface.RIPEHelperReturnCurrentEvent();
            }
            #endregion
        }
    }
}
