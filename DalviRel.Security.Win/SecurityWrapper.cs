/*
 * Wraps a connected unit and a debug emulator behind one AbstractDevice surface, runs retrying
 * device commands, and keeps and validates a license stored on disk. Device forwards calls to the
 * RIPEHelper functions and ripeInterface. MMS reads and writes go through BaseCommand subclasses
 * that retry themselves and report back through completion and failure delegates. DeviceEmulator
 * answers the same calls from SecurityWrapper.Instance.Service.DebugData and mirrors its
 * connection state on every Update. LicenseFile round-trips an XML license through Base64 and
 * BinaryFormatter. LicenseValidator turns license dates and registration state into a
 * LicenseValidationResult that carries a header and body for the user.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using DalviRel.Security.Interfaces;
using DalviRel.Security;
using IoPath = System.IO.Path;
using ConvertToBase64String = System.Convert;

namespace DalviRel.Security.Win
{
    public partial class SecurityWrapper
    {
        #region nested classes

        #region SecurityWrapper.Device

        private partial class Device : AbstractDevice
        {
            /// <summary>
            /// Holds each GetMMSCommand that GetMMSData creates. In this class commands are only
            /// added, never removed.
            /// </summary>
            private readonly List<BaseCommand> _deviceCommandList = new List<BaseCommand>();

            #region Base interface methods
            /// <summary>
            /// Connects the unit to a WiFi network through the RIPEHelper call. The helper's
            /// integer code is turned into a RIPEErrType through RIPE.ReturnErrorByIntCode, and the
            /// raw number is logged as well.
            /// </summary>
            public override void ConnectWiFi(string ssid, string pass, int encryption, out RIPEErrType errorHandle)
            {
                SecurityWrapper.Instance.Service.Logger.Log("Connect Wifi Called");
                int num = RIPEHelperConnectWiFi(ssid, pass, encryption);
                errorHandle = RIPE.ReturnErrorByIntCode(num);
                SecurityWrapper.Instance.Service.Logger.Log("RIPEHelperConnectWiFi returned : " + num);
            }

            /// <summary>
            /// Switches the unit to AP mode. The error mapping and logging match ConnectWiFi.
            /// </summary>
            public override void ConnectAP(out RIPEErrType errorHandle)
            {
                int num = RIPEHelperConnectAPMode();
                errorHandle = RIPE.ReturnErrorByIntCode(num);
                SecurityWrapper.Instance.Service.Logger.Log("RIPEHelperConnectAP returned : " + num);
            }

            /// <summary>
            /// Starts an asynchronous read of MMS data. The outcome reaches the caller through
            /// completeAction or failAction. Once the data-ready event arrives, OnMMSDataReadyEvent
            /// fills m_RIPEMMSData.
            /// </summary>
            public override void GetMMSData(Action<RIPEErrType> completeAction, Action<RIPEErrType> failAction)
            {            
                #region Get MMS from device
                // The flag is cleared first so that OnMMSDataReadyEvent, which reads only while
                // the flag is 0, will accept the data this request returns.
                m_RIPEMMSData.isMMSDataReady = 0;
                SecurityWrapper.Instance.Service.Logger.Log("sending request to read from device");
                GetMMSCommand command = new GetMMSCommand(ripeInterface, completeAction, failAction, OnMMSDataReadyEvent);
                _deviceCommandList.Add(command);
                // The command must receive ripeInterface events, because its EventCallback is what
                // notices ripeEvt_MMSDataReady and ends the wait.
                ripeInterface.AddRipeEventListener(command.EventCallback);
                command.Start();
                #endregion
            }

            /// <summary>
            /// Runs as GetMMSCommand's data-ready hook. It reads only while no data has been
            /// accepted. If the helper then reports isMMSDataReady == 1, the text is parsed into
            /// the MMS object and OnMMSDataReady is raised. Any other value leaves the flag at 0,
            /// so a later call reads again.
            /// </summary>
            private void OnMMSDataReadyEvent()
            {
                if (m_RIPEMMSData.isMMSDataReady == 0)
                {
                    SecurityWrapper.Instance.Service.Logger.Log(" try to read from device");
                    RIPEHelperGetMMSData(out m_RIPEMMSData);

                    if (m_RIPEMMSData.isMMSDataReady == 1)
                    {
                        SecurityWrapper.Instance.Service.Logger.Log("iphone: reading from device completed");
                        SetMMSDataObject(m_RIPEMMSData.MMSData);
                        OnMMSDataReadyInvoker();
                    }
                }
            }

            /// <summary>
            /// Writes MMS text to the unit with up to RepeatCount attempts. The text is cached in
            /// m_RIPEMMSData at once, but the ready flag and event are set only when the write
            /// succeeds.
            /// </summary>
            public override void SetMMSData(string data, Action<RIPEErrType> completeAction, Action<RIPEErrType> failAction)
            {
                m_RIPEMMSData.MMSData = data;
                // A terminating zero byte is added. For "abc" the buffer is 4 bytes: 61 62 63 00.
                Byte[] bytes = Encoding.UTF8.GetBytes(data + "\0");
                SecurityWrapper.Instance.Service.Logger.Log("MMS data length = " + bytes.Length);
                SecurityWrapper.Instance.Service.Logger.Log("SetMMSData: writing on device: " + data);
                // Combining the delegates runs the caller's handler first and this class's
                // bookkeeping after it. A null caller delegate leaves only the local handler.
                completeAction += SetMMSCompleteAction;
                failAction += SetMMSFailAction;
                SetMMSCommand command = new SetMMSCommand(ripeInterface, completeAction, failAction, bytes);
                command.Start();
            }

            /// <summary>
            /// Records a write failure in bErrorWarningCodes. The cached text from SetMMSData stays
            /// in m_RIPEMMSData.
            /// </summary>
            private void SetMMSFailAction(RIPEErrType ripeErrType)
            {
                SecurityWrapper.Instance.Service.Logger.Log("SetMMSData: ERROR_WRITE_FAILED");
                bErrorWarningCodes = ErrorWarningCodes.WriteFailed;
            }

            /// <summary>
            /// After a confirmed write, the written text is treated as the current device data: the
            /// flag is set, the text is parsed, and OnMMSDataReady is raised.
            /// </summary>
            private void SetMMSCompleteAction(RIPEErrType ripeErrType)
            {
                m_RIPEMMSData.isMMSDataReady = 1;
                SetMMSDataObject(m_RIPEMMSData.MMSData);
                OnMMSDataReadyInvoker();
                SecurityWrapper.Instance.Service.Logger.Log("iphone: writing to device completed");
            }

            /// <summary>
            /// Makes the text current without writing to the unit. It sets the same flag and raises
            /// the same event as a successful write, and returns 1 in every case.
            /// </summary>
            public override int SetMMSDataToCache(string data)
            {
                m_RIPEMMSData.MMSData = data;
                m_RIPEMMSData.isMMSDataReady = 1;
                SetMMSDataObject(m_RIPEMMSData.MMSData);
                OnMMSDataReadyInvoker();

                SecurityWrapper.Instance.Service.Logger.Log("Setting MMS to cache");
                return 1;
            }

            /// <summary>
            /// Returns the unit's serial number, keeping only letters, digits and '-'. When the
            /// unit is disconnected, or nothing is left after filtering, sNoESN is returned.
            /// </summary>
            public override string GetSerial()
            {
                string result = string.Empty;

                if (!IsConnected())
                {
                    SecurityWrapper.Instance.Service.Logger.Log("RIPEHelperGetSerial returned : NO_ESN");
                    return sNoESN;
                }

                result = RIPEHelperGetSerial();
                SecurityWrapper.Instance.Service.Logger.Log("RIPEHelperGetSerial returned : " + result);
                if (result.Length > 0)
                {
                    // After each removal the scan restarts at index 0, because i is set to -1 and
                    // then incremented. Example: "AB#1 " loses '#' to give "AB1 ", then loses the
                    // space to give "AB1".
                    for (int i = 0; i < result.Length; i++)
                    {
                        if (!char.IsLetterOrDigit(result[i]) && result[i] != '-')
                        {
                            result = result.Remove(i, 1);
                            i = -1;
                        }
                    }
                }
                if (result == string.Empty || result == null)
                {
                    result = sNoESN;
                }
                return result;
            }

            public override string GetFWVersion()
            {
                if (!IsConnected())
                {
                    return string.Empty;
                }
                return RIPEHelperGetFWVersion();
            }

            public override List<RIPECommBoxDataParamsType> GetDevices()
            {
                return RIPEHelperGetDevices();
            }

            public override void ConnectToDevice(string boxName)
            {
                RIPEHelperConnectToDevice(boxName);
            }

            /// <summary>
            /// True only after AbstractDevice.m_initialized is set and the helper reports
            /// isBoxConnected == 1. The state is queried fresh on each call, so nothing is cached.
            /// </summary>
            public override bool IsConnected()
            {
                // m_initialized is static on AbstractDevice, so the emulator's initRIPEHelper sets
                // it too.
                if (!AbstractDevice.m_initialized)
                {
                    return false;
                }

                RIPEHelperState state;
                RIPEHelperGetState(out state);
                if (state.isBoxConnected == 1)
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Compares the helper's current event code with the requested event. This tests only
            /// the latest event, not the history of received events.
            /// </summary>
            public override bool IsEventRecieved(RIPEEventType ripeEvent)
            {
                if (!AbstractDevice.m_initialized)
                {
                    return false;
                }

                int eventNum = RIPEHelperReturnCurrentEvent();
                if (eventNum == (int)ripeEvent)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Passes event strings from the engine-side callback to ripeInterface, which parses
            /// and dispatches them.
            /// </summary>
            public override void UnityRipeCallback(string eventNumStr)
            {
                ripeInterface.RipeUnityEventHandler(eventNumStr);
            }
            #endregion
        }

        #endregion

        #region BaseCommand

        /// <summary>
        /// Base for device commands that retry. Start does one attempt. Update, which needs
        /// SecurityWrapper.Instance._deltaTime, calls Start again every WaitTime seconds while
        /// _started is true and IsComplete is false.
        /// </summary>
        private class BaseCommand : IUpdatable
        {
            /// <summary>
            /// RepeatCount caps the attempts counted in _repeated. WaitTime is the number of
            /// seconds between retries driven by Update.
            /// </summary>
            protected const int RepeatCount = 5;
            protected const float WaitTime = 5.0f;

            protected RipeUnityInterface _ripeInterface;
            protected Action<RIPEErrType> _completeAction;
            protected Action<RIPEErrType> _failAction;

            protected int _repeated;
            protected float _waitTime;
            protected bool _started;
            /// <summary>
            /// The last RIPEErrType from the device, passed to whichever delegate ends the command.
            /// </summary>
            protected RIPEErrType _result;

            public bool IsComplete { get; protected set; }

            public BaseCommand(RipeUnityInterface ripeUnityInterface, Action<RIPEErrType> completeAction, Action<RIPEErrType> failAction)
            {
                _ripeInterface = ripeUnityInterface;
                _completeAction = completeAction;
                _failAction = failAction;
            }

            public virtual void Start()
            {

            }

            /// <summary>
            /// Does nothing until a subclass sets _started, and stops once IsComplete is set.
            /// Example: with a frame delta of 0.5, Start runs again on the tenth Update after the
            /// previous attempt.
            /// </summary>
            public virtual void Update()
            {
                if (!_started || IsComplete)
                {
                    return;
                }

                if (_started)
                {
                    _waitTime += SecurityWrapper.Instance._deltaTime;
                    if (_waitTime >= WaitTime)
                    {
                        // Resetting before calling Start lets the next retry wait a full WaitTime
                        // again.
                        _waitTime = 0.0f;
                        Start();
                    }
                }
            }

            public virtual void EventCallback(RIPEEventType evtType)
            {

            }
        }

        #endregion

        #region SetMMSCommand

        /// <summary>
        /// Writes a byte buffer to the unit. It never sets _started, so its retries come from
        /// StartDelayedJob rather than from BaseCommand.Update.
        /// </summary>
        private class SetMMSCommand : BaseCommand
        {
            byte[] _data;

            public SetMMSCommand(RipeUnityInterface ripeUnityInterface, Action<RIPEErrType> completeAction, Action<RIPEErrType> failAction, byte[] data)
                : base(ripeUnityInterface, completeAction, failAction)
            {
                _data = data;
            }

            /// <summary>
            /// One write attempt. Attempts 1 to 4 that fail schedule another attempt 2 seconds
            /// later. A failed 5th attempt calls _failAction with the last error and completes. A
            /// success completes at once and calls _completeAction with ripeErr_OK.
            /// </summary>
            public override void Start()
            {
                ++_repeated;
                SecurityWrapper.Instance.Service.Logger.Log(string.Format("({0}) Trying to write MMS.", _repeated));
                _result = _ripeInterface.RIPEHelperSetMMSData(_data);

                if (_result != RIPEErrType.ripeErr_OK)
                {
                    if (_repeated >= RepeatCount)
                    {
                        if (_failAction != null)
                        {
                            _failAction(_result);
                        }
                        IsComplete = true;
                        return;
                    }

                    SecurityWrapper.Instance.Service.Logger.Log("Write MMS failed. Next try after 2 seconds.");
                    SecurityWrapper.StartDelayedJob(2.0f, Start);
                }
                else
                {
                    IsComplete = true;
                    if (_completeAction != null)
                    {
                        _completeAction(_result);
                    }
                }
            }

            public override void EventCallback(RIPEEventType evtType)
            {

            }
        }

        #endregion

        #region GetMMSCommand

        /// <summary>
        /// Asks the unit to send its MMS data, then waits for ripeEvt_MMSDataReady. The event is
        /// received in EventCallback but handled in Update.
        /// </summary>
        private class GetMMSCommand : BaseCommand
        {
            Action _onDataReadyEvent;
            RIPEEventType _eventType = RIPEEventType.ripeEvt_MMSDataReady;
            /// <summary>
            /// Set by EventCallback. The next Update reads it and finishes the command there.
            /// </summary>
            bool _done = false;

            public GetMMSCommand(RipeUnityInterface ripeUnityInterface, Action<RIPEErrType> completeAction, Action<RIPEErrType> failAction, Action onDataReadyEvent)
                : base(ripeUnityInterface, completeAction, failAction)
            {
                _onDataReadyEvent = onDataReadyEvent;    
            }

            /// <summary>
            /// Counts one attempt and sends the GetMMS box command. When the send returns
            /// ripeErr_OK before RepeatCount attempts, _started is set so that BaseCommand.Update
            /// sends the command again every WaitTime seconds until the data-ready event arrives.
            /// </summary>
            public override void Start()
            {
                ++_repeated;
                SecurityWrapper.Instance.Service.Logger.Log(string.Format("({0}) Trying to send box command: {1}", _repeated, RIPEBoxCmdType.ripeBoxCmd_GetMMS));
                _result = _ripeInterface.SendBoxCommand(RIPEBoxCmdType.ripeBoxCmd_GetMMS);

                if (_result == RIPEErrType.ripeErr_OK)
                {
                    if (_repeated >= RepeatCount)
                    {
                        IsComplete = true;
                        if (_failAction != null)
                        {
                            _failAction(_result);
                        }
                    }
                    else
                    {
                        _started = true;
                    }
                }
                else
                {
                    IsComplete = true;
                    if (_completeAction != null)
                    {
                        _completeAction(_result);
                    }
                }
            }

            /// <summary>
            /// The base retry step runs first. Once the event has been seen, the data-ready hook
            /// (Device.OnMMSDataReadyEvent) runs before _completeAction, so the data is already
            /// read when the caller is told. IsComplete then stops further work in base Update.
            /// </summary>
            public override void Update()
            {
                base.Update();
                if (_done)
                {
                    if (_onDataReadyEvent != null)
                    {
                        _onDataReadyEvent();
                    }
                    if (_completeAction != null)
                    {
                        _completeAction(_result);
                    }
                    IsComplete = true;
                }
            }

            /// <summary>
            /// Any other event type is ignored. Setting the flag here and doing the work in Update
            /// keeps the callbacks in the update loop.
            /// </summary>
            public override void EventCallback(RIPEEventType evtType)
            {
                if (evtType == _eventType)
                {
                    _done = true;
                }
            }
        }

        #endregion

        #region DeviceEmulator 
        /// <summary>
        /// Emulates the unit for debugging. State comes from
        /// SecurityWrapper.Instance.Service.DebugData. Calls that need real hardware return fixed
        /// values or do nothing. Start must run before any MMS call, because it creates
        /// currentMMSData.
        /// </summary>
        private class DeviceEmulator : AbstractDevice
        {
            #region Actions/Events

            /// <summary>
            /// Each event forwards subscriptions to the matching invoker delegate of
            /// AbstractDevice, and the emulator raises that delegate directly.
            /// </summary>
            public override event Action<ShotErrorType> OnShotState
            {
                add { this.OnShotStateInvoker += value; }
                remove { this.OnShotStateInvoker -= value; }
            }

            public override event System.Action<RIPEHelperState> OnShotReady
            {
                add { this.OnShotReadyInvoker += value; }
                remove { this.OnShotReadyInvoker -= value; }
            }

            public override event System.Action<RIPEHelperState> OnShotDiscarded
            {
                add { this.OnShotDiscardedInvoker += value; }
                remove { this.OnShotDiscardedInvoker -= value; }
            }

            public override event System.Action<RIPESpeedParamsType> OnSpeedReady
            {
                add { this.OnSpeedReadyInvoker += value; }
                remove { this.OnSpeedReadyInvoker -= value; }
            }

            public override event System.Action<RIPESpinParamsType> OnSpinReady
            {
                add { this.OnSpinReadyInvoker += value; }
                remove { this.OnSpinReadyInvoker -= value; }
            }

            public override event System.Action OnMMSDataReady
            {
                add { this.OnMMSDataReadyInvoker += value; }
                remove { this.OnMMSDataReadyInvoker -= value; }
            }
            public override event System.Action OnInitMMSDataReady
            {
                add { this.OnInitMMSDataReadyInvoker += value; }
                remove { this.OnInitMMSDataReadyInvoker -= value; }
            }

            public override event System.Action OnDeviceConnected
            {
                add { this.OnDeviceConnectedInvoker += value; }
                remove { this.OnDeviceConnectedInvoker -= value; }
            }
            public override event System.Action OnDeviceDisconnected
            {
                add { this.OnDeviceDisconnectedInvoker += value; }
                remove { this.OnDeviceDisconnectedInvoker -= value; }
            }
            public override event System.Action OnDeviceFWUpgradeStarted
            {
                add { this.OnDeviceFWUpgradeStartedInvoker += value; }
                remove { this.OnDeviceFWUpgradeStartedInvoker -= value; }
            }
            public override event System.Action OnDeviceFWUpgradeEnded
            {
                add { this.OnDeviceFWUpgradeEndedInvoker += value; }
                remove { this.OnDeviceFWUpgradeEndedInvoker -= value; }
            }
            public override event System.Action OnTriggerDetected
            {
                add { this.OnTriggerDetectedInvoker += value; }
                remove { this.OnTriggerDetectedInvoker -= value; }
            }


            public override event Action<RIPEBoxParamsType> OnBoxStatusUpdate
            {
                add { OnBoxStatusUpdateInvoker += value; }
                remove { OnBoxStatusUpdateInvoker -= value; }
            }

            public override event System.Action OnDeviceReady
            {
                add { this.OnDeviceReadyInvoker += value; }
                remove { this.OnDeviceReadyInvoker -= value; }
            }

            public override event System.Action OnDeviceArmed
            {
                add { this.OnDeviceArmedInvoker += value; }
                remove { this.OnDeviceArmedInvoker -= value; }
            }

            public override event Action<ShotMode> OnShotModeChanged
            {
                add { OnShotModeChangedInvoker += value; }
                remove { OnShotModeChangedInvoker -= value; }
            }
            #endregion
            #region Base interface functions

            public override void setTriggersFalse()
            {
                inTriggerSequence = false;
            }

            public override void OnApplicationPause(bool pauseStatus)
            {
                
            }
            public override RIPEErrType SendBoxCommand(RIPEBoxCmdType typeOfCommand)
            {
                return RIPEErrType.ripeErr_OK;
            }

            public override List<RIPECommBoxDataParamsType> GetDevices()
            {
                return new List<RIPECommBoxDataParamsType>();
            }

            public override void ConnectToDevice(string boxName)
            {

            }

            /// <summary>
            /// Sets the shared initialized flag, creates an empty currentMMSData, and clears the
            /// MMS ready flag, so the first GetMMSData delivers data through SetMMSDataReady.
            /// </summary>
            public override void Start()
            {
                bErrorWarningCodes = ErrorWarningCodes.Unknown;

                initRIPEHelper();
                currentMMSData = new MMSData();

                m_RIPEMMSData.isMMSDataReady = 0;
            }

            public override void OnDisable()
            {

            }

            public override void UpdateDeviceHandedness(bool isLefty)
            {
                m_shotHandednessIsLefty = isLefty;
            }

            /// <summary>
            /// Reads AP mode from the debug box parameters, and only while the emulated state says
            /// the box is connected. That state is kept current by Update.
            /// </summary>
            public override bool IsBoxInApMode()
            {
                if (m_RIPEState.isBoxConnected == 1)
                {
                    if (SecurityWrapper.Instance.Service.DebugData.RipeHelperBoxParams.isBoxInAPMode == 1)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    SecurityWrapper.Instance.Service.Logger.Log("box not connected");
                    return false;
                }
            }

            public override bool BatteryIsCharging()
            {
                if (m_RIPEState.isBoxConnected == 1)
                {
                    if (SecurityWrapper.Instance.Service.DebugData.RipeHelperBoxParams.chargingState == 1)
                    {
                        return true;
                    }
                }
                
                return false;
            }

            /// <summary>
            /// Returns the debug battery percentage while connected, otherwise 0.
            /// </summary>
            public override float BatteryPercent()
            {
                if (m_RIPEState.isBoxConnected == 1)
                {
                    return SecurityWrapper.Instance.Service.DebugData.RipeHelperBoxParams.batteryPercent;
                }
                
                return 0;
            }

            public override void ForceConnectAP()
            {

            }

            public override void UpdateFirmware()
            {

            }

            public override bool IsFWUpgradeAvailable()
            {
                return false;
            }

            public override void SetAlignmentMode(bool on)
            {

            }

			/// <summary>
			/// Runs its body only once for all devices, because m_initialized is static. A later
			/// call leaves m_RIPEState as it is.
			/// </summary>
			protected override void initRIPEHelper()
            {
                if (!AbstractDevice.m_initialized)
                {
                    m_RIPEState = new RIPEHelperState();
                    m_RIPEState.isBoxConnected = 0;
                    inittingRIPE = false;
                    AbstractDevice.m_initialized = true;
                }
            }

            /// <summary>
            /// The emulator cannot join networks, so every call reports
            /// ripeErr_EquipmentNotInitialized. ConnectAP below does the same.
            /// </summary>
            public override void ConnectWiFi(string ssid, string pass, int encryption, out RIPEErrType errorHandle)
            {
                errorHandle = RIPEErrType.ripeErr_EquipmentNotInitialized;
            }

            public override void ConnectAP(out RIPEErrType errorHandle)
            {
                errorHandle = RIPEErrType.ripeErr_EquipmentNotInitialized;
            }

            public override void GetMMSData(Action<RIPEErrType> completeAction, Action<RIPEErrType> failAction)
            {
                // MMS data from device
                m_RIPEMMSData.isMMSDataReady = 0;
                // The debug MMS structure is packed into text. With UseMMSService set, that
                // structure holds whatever SetMMSData last unpacked into it.
                m_RIPEMMSData.MMSData = SecurityWrapper.Instance.Service.DebugData.MmsData.PackToString(1024);
                // completeAction runs at once, about a second before OnMMSDataReady, so callers
                // get completion before the data. completeAction is invoked without a null check
                // and failAction is never used.
                StartDelayedJob(1f, SetMMSDataReady);
                completeAction(RIPEErrType.ripeErr_OK);
            }

            /// <summary>
            /// Emulates a write. With UseMMSService, the given text becomes the current data.
            /// Otherwise the packed debug data replaces it. Either way OnMMSDataReady is raised at
            /// once, before completeAction.
            /// </summary>
            public override void SetMMSData(string data, Action<RIPEErrType> completeAction, Action<RIPEErrType> failAction)
            {
                #region Set MMS in device emulator
                if (SecurityWrapper.Instance.Service.DebugData.UseMMSService)
                {
                    m_RIPEMMSData.MMSData = data;
                    // The emulated unit keeps what is written to it: GetMMSData reads it back.
                    SecurityWrapper.Instance.Service.DebugData.MmsData.UnpackFromString(data);
                }
                else
                {
                    m_RIPEMMSData.MMSData = SecurityWrapper.Instance.Service.DebugData.MmsData.PackToString(1024);
                }
                Encoding.UTF8.GetBytes(m_RIPEMMSData.MMSData);
                m_RIPEMMSData.isMMSDataReady = 1;
                if (m_RIPEMMSData.isMMSDataReady == 1)
                {
                    SetMMSDataObject(m_RIPEMMSData.MMSData);
                    OnMMSDataReadyInvoker();
                }

                completeAction(RIPEErrType.ripeErr_OK);
                #endregion
            }

            /// <summary>
            /// Same as Device.SetMMSDataToCache: the text becomes current, OnMMSDataReady is
            /// raised, and 1 is returned.
            /// </summary>
            public override int SetMMSDataToCache(string data)
            {
                m_RIPEMMSData.MMSData = data;
                m_RIPEMMSData.isMMSDataReady = 1;
                SetMMSDataObject(m_RIPEMMSData.MMSData);
                OnMMSDataReadyInvoker();
                return 1;
            }

            /// <summary>
            /// Returns the debug ESN number, or sNoESN when the emulated box is not connected.
            /// </summary>
            public override string GetSerial()
            {
                string result = SecurityWrapper.Instance.Service.DebugData.ESNNumber;
                if (!IsConnected())
                {
                    return sNoESN;
                }
                return result;
            }

            public override string GetFWVersion()
            {
                if (!IsConnected())
                {
                    return string.Empty;
                }
                return "Emulator";
            }

            /// <summary>
            /// IsEventRecieved is true for the connection event once initialized, so the result
            /// depends on the debug state's isBoxConnected.
            /// </summary>
            public override bool IsConnected()
            {
                if (IsEventRecieved(RIPEEventType.ripeEvt_BoxConnectionEstablished))
                {
                    if (SecurityWrapper.Instance.Service.DebugData.RipeHelperState.isBoxConnected == 1)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Every initialized emulator reports the connection event and no other event.
            /// </summary>
            public override bool IsEventRecieved(RIPEEventType ripeEvent)
            {
                return AbstractDevice.m_initialized && RIPEEventType.ripeEvt_BoxConnectionEstablished == ripeEvent;
            }

            protected override void ActionAfterDiscover()
            {
            }
            
            // MockUp for ripe device events
            public override void Update()
            {
                // Before Start sets the shared flag, no state is mirrored and no events are
                // raised.
                if (!AbstractDevice.m_initialized)
                {
                    return;
                }

                // Each frame copies the debug connection state into m_RIPEState through the two
                // handlers. These raise events only on a change, not every frame.
                RIPEHelperState newRIPEState = SecurityWrapper.Instance.Service.DebugData.RipeHelperState;
                if (newRIPEState.isBoxConnected == 1)
                {
                    HandlingBoxConnectedEvent(newRIPEState);
                }
                else
                {
                    HandlingBoxDisconnectedEvent(newRIPEState);
                }

                if (recievePing != null)
                {
                    // Subscribers to recievePing receive the connection-established code on every
                    // Update.
                    recievePing((int)RIPEEventType.ripeEvt_BoxConnectionEstablished);
                }

                // MakeShot is cleared before OnShotReady is raised, so each time it is set yields
                // exactly one shot. A shot is dropped while the box is disconnected, but the flag
                // stays set until the box connects.
                if (SecurityWrapper.Instance.Service.DebugData.MakeShot && m_RIPEState.isBoxConnected == 1)
                {
                    SecurityWrapper.Instance.Service.DebugData.MakeShot = false;
                    OnShotReadyInvoker(m_RIPEState);
                }
            }

            /// <summary>
            /// Clears the speed and spin readiness and the launched-shot flag, so the next shot
            /// starts from a clean state.
            /// </summary>
            public override void ResetRipeValues()
            {
                SecurityWrapper.Instance.Service.Logger.Log("Reset RIPE values");
                m_RIPEState.isSpeedReady = 0;
                m_RIPEState.isSpinReady = 0;
                m_hasLaunchedShot = false;
            }

            /// <summary>
            /// OnDeviceConnected fires only on a change from 0 to 1. A box that stays connected
            /// raises it once.
            /// </summary>
            private void HandlingBoxConnectedEvent(RIPEHelperState newRIPEState)
            {
                if (m_RIPEState.isBoxConnected == 0)
                {
                    OnDeviceConnectedInvoker();
                }

                m_RIPEState.isBoxConnected = 1;
            }

            /// <summary>
            /// On a change from 1 to 0, the state is cleared before OnDeviceDisconnected is raised,
            /// so handlers see it as disconnected. The error code is then reset to NoErrors.
            /// </summary>
            private void HandlingBoxDisconnectedEvent(RIPEHelperState newRipeState)
            {
                if (m_RIPEState.isBoxConnected == 1)
                {
                    m_RIPEState.isBoxConnected = 0;
                    OnDeviceDisconnectedInvoker();
                    bErrorWarningCodes = ErrorWarningCodes.NoErrors;
                }
            }
            #endregion

            /// <summary>
            /// Fills currentMMSData. With UseMMSService, the text is unpacked into it, and a
            /// non-empty return from UnpackFromString is treated as an error message to log.
            /// Otherwise the debug structure is copied and the text is ignored.
            /// </summary>
            public override void SetMMSDataObject(string data)
            {
                if (SecurityWrapper.Instance.Service.DebugData.UseMMSService)
                {
                    string result = currentMMSData.UnpackFromString(data);
                    if (!string.IsNullOrEmpty(result))
                    {
                        SecurityWrapper.Instance.Service.Logger.LogError("DeviceEmulator. Unpack to MMS Error : " + result);
                        return;
                    }
                }
                else
                {
                    currentMMSData.SetData = SecurityWrapper.Instance.Service.DebugData.MmsData.MmsDataStruct;
                }
            }

            public override void UnityRipeCallback(string eventNumStr)
            {
            }

            #region Automatically started methods
            /// <summary>
            /// Delayed completion of GetMMSData. It does nothing if SetMMSData or SetMMSDataToCache
            /// set the flag to 1 during the one-second delay. Otherwise it accepts the packed text,
            /// logs a few parsed fields and raises OnMMSDataReady.
            /// </summary>
            private void SetMMSDataReady()
            {
                if (m_RIPEMMSData.isMMSDataReady == 0) // initMMSData
                {
                    m_RIPEMMSData.isMMSDataReady = 1;
                    SetMMSDataObject(m_RIPEMMSData.MMSData);
                    SecurityWrapper.Instance.Service.Logger.Log("name" + currentMMSData.MemberLastName);
                    SecurityWrapper.Instance.Service.Logger.Log("PackDate" + currentMMSData.MembershipPackDate.ToString());
                    SecurityWrapper.Instance.Service.Logger.Log("ExpireDate" + currentMMSData.MembershipExpireDate.ToString());

                    OnMMSDataReadyInvoker();
                }
            }
            #endregion
        }

        #endregion

        /// <summary>
        /// Holds a license as an XML document with exactly four child elements and copies of their
        /// values. The setters write back into the XML, so Serialize saves any date changes. The
        /// parameterless constructor leaves the document null, so the setters need a parsed file
        /// first.
        /// </summary>
        private class LicenseFile
        {
            /// <summary>
            /// These names are used only by the setters, which look elements up by name. Parsing
            /// reads the elements by position instead.
            /// </summary>
            private const string DevKeyName           = "DevKey";
            private const string EsnName              = "ESN";
            private const string LastLicCheckName     = "LastLicenseCheckDate";
            private const string ExpDateName          = "ExpirationDate";

            private XmlDocument _decodedLicenseFile;
            private string _devKey;
            private string _esn;
            private DateTime _lastLicenseCheckDate;
            private DateTime _expirationDate;

            public LicenseFile()
            {
                IsValidDecoded = false;
            }

            public LicenseFile(string encodedLicenseFile, string publicKey, string esn)
            {
                Init(encodedLicenseFile, publicKey, esn);
            }

            /// <summary>
            /// The XML is reloaded from InnerXml, so changes made through the copy's setters do not
            /// touch the source document. The source must have a parsed document.
            /// </summary>
            public LicenseFile(LicenseFile licenseFile)
            {
                _devKey = licenseFile._devKey;
                _esn = licenseFile._esn;
                _lastLicenseCheckDate = licenseFile._lastLicenseCheckDate;
                _expirationDate = licenseFile._expirationDate;
                _decodedLicenseFile = new XmlDocument();
                _decodedLicenseFile.LoadXml(licenseFile._decodedLicenseFile.InnerXml);
                IsValidDecoded = licenseFile.IsValidDecoded;
            }

            public bool IsValidDecoded { get; private set; }

            public String DevKey
            {
              get { return _devKey; }
            }

            public String Esn
            {
              get { return _esn; }
            }

            /// <summary>
            /// Stores the date both in the field and, as a Ticks count, in the matching XML
            /// element. The parser reads that count back through GetDateTime.
            /// </summary>
            public DateTime LastLicenseCheckDate
            {
              get { return _lastLicenseCheckDate; }
              set
              {
                _lastLicenseCheckDate = value;
                string data = _lastLicenseCheckDate.Ticks.ToString();
                _decodedLicenseFile.DocumentElement[LastLicCheckName].InnerText = data;
              }
            }

            public DateTime ExpirationDate
            {
              get { return _expirationDate; }
              set
              {
                _expirationDate = value;
                string data = _expirationDate.Ticks.ToString();
                _decodedLicenseFile.DocumentElement[ExpDateName].InnerText = data;
              }
            }

            /// <summary>
            /// Clears IsValidDecoded before parsing, so a failed parse on a reused instance cannot
            /// leave an earlier true value.
            /// </summary>
            private void Init(string encodedLicenseFile, string publicKey, string esn)
            {
                IsValidDecoded = false;
                Decode(encodedLicenseFile, publicKey, esn);
            }

            // Do nothing, this is reference decoding was done in unity app and now we need straight text format license file.
            private void Decode(string encodedFile, string publicKey, string esn)
            {
                // The text passes to the parser unchanged. publicKey and esn do not affect the
                // result.
                string decodedStrFile = encodedFile;
                IsValidDecoded = ParseDecodedFile(decodedStrFile);
            }

            /// <summary>
            /// Fills the fields from the child elements by position: 0 DevKey, 1 ESN, 2 last check,
            /// 3 expiration. It returns false for any other child count, or when a date is not a
            /// valid Int64. LoadXml runs before the try, so malformed XML throws out of this
            /// method.
            /// </summary>
            private bool ParseDecodedFile(string decodedFile)
            {
                _decodedLicenseFile = new XmlDocument();
                _decodedLicenseFile.LoadXml(decodedFile);
                XmlElement root = _decodedLicenseFile.DocumentElement;
                int count = root.ChildNodes.Count;
                if (count != 4)
                {
                    return false;
                }
                try
                {
                    XmlNode devKeyNode = root.ChildNodes[0];
                    _devKey = devKeyNode.InnerText;

                    XmlNode esnNode = root.ChildNodes[1];
                    _esn = esnNode.InnerText;

                    XmlNode lastLicenseCheckDateNode = root.ChildNodes[2];
                    String lastLicenseCheckDateStr = lastLicenseCheckDateNode.InnerText;
                    _lastLicenseCheckDate = GetDateTime(Int64.Parse(lastLicenseCheckDateStr));

                    XmlNode expirationDateNode = root.ChildNodes[3];
                    String expirationDateStr = expirationDateNode.InnerText;
                    _expirationDate = GetDateTime(Int64.Parse(expirationDateStr));
                }
                catch (System.Exception exc)
                {
                    SecurityWrapper.Instance.Service.Logger.LogError("Error during parsing license file. Msg: " + exc.Message);
                    return false;
                }

                return true;
            }

            private DateTime GetDateTime(Int64 unixTime)
            {
              // The value is read as ticks counted from DateTime.MinValue, matching what the
              // setters write, and then passed through ToLocalTime. Example: 0 gives
              // DateTime.MinValue before that conversion.
              var result = DateTime.MinValue.AddTicks(unixTime).ToLocalTime();
              return result;
            }

            /// <summary>
            /// Saves the current XML as UTF-8 bytes, then as a Base64 string, then as a single
            /// BinaryFormatter object in the "license" file under PersistentDataPath.
            /// </summary>
            public void Serialize(String publicKey, String esn)
            {
                String data = _decodedLicenseFile.InnerXml;
                Byte[] decodedLicenseFileBytes = Encoding.UTF8.GetBytes(data);
                String encodedLicenseFile = ConvertToBase64String.ToBase64String(decodedLicenseFileBytes);
                String licenseFilePath = IoPath.Combine(SecurityWrapper.Instance.Service.PersistentDataPath, "license");
                // FileMode.Create truncates any earlier file, so each save replaces the whole
                // license.
                using (var fileStream = new FileStream(licenseFilePath, FileMode.Create))
                {
                    var binFormatter = new BinaryFormatter();
                    try
                    {
                        binFormatter.Serialize(fileStream, encodedLicenseFile);
                    }
                    catch (Exception exc)
                    {
                        SecurityWrapper.Instance.Service.Logger.LogError("Failed to serialize license file. Reason: " + exc.Message);
                    }
                }
            }

            /// <summary>
            /// Reverses Serialize: it reads the string, decodes Base64 and UTF-8, and parses
            /// through Init. Any failure in these steps, including the empty file that OpenOrCreate
            /// makes when none exists, is logged and leaves the object's state unchanged.
            /// </summary>
            public void Deserialize(String publicKey, String esn)
            {
                String licenseFilePath = IoPath.Combine(SecurityWrapper.Instance.Service.PersistentDataPath, "license");
                using (var fileStream = new FileStream(licenseFilePath, FileMode.OpenOrCreate))
                {
                    var binFormatter = new BinaryFormatter();
                    binFormatter.Binder = new StringOnlyBinder();
                    try
                    {
                        var decodedObj = binFormatter.Deserialize(fileStream);
                        String decodedStr = (String)decodedObj;
                        Byte[] fileBytes = ConvertToBase64String.FromBase64String(decodedStr);
                        String decodedFileData = Encoding.UTF8.GetString(fileBytes);
                        Init(decodedFileData, publicKey, esn);
                    }
                    catch (System.Exception exc)
                    {
                        SecurityWrapper.Instance.Service.Logger.LogError("Failed to deserialize license file. Reason: " + exc.Message);
                    }
                }
            }

            // The license file holds a single string; any other type is rejected.
            private sealed class StringOnlyBinder : SerializationBinder
            {
                public override Type BindToType(string assemblyName, string typeName)
                {
                    throw new SerializationException("Unexpected type in license file: " + typeName);
                }
            }
        }

        /// <summary>
        /// Returned by every LicenseValidator.Validate overload. Header and Body hold the
        /// user-facing text, and MmsValidationResult holds the category.
        /// </summary>
        private class LicenseValidationResult
        {
            public string Header { get; set; }
            public string Body { get; set; }

            public MmsValidationResult MmsValidationResult { get; set; }
        }

        private static partial class LicenseValidator
        {
            /// <summary>
            /// Days before expiry within which a valid license is reported as about to expire.
            /// </summary>
            private const int AlertPeriod = 30;

            /// <summary>
            /// Stops at the first failing step: both files must have parsed, then the last-check
            /// date must pass, then the expiration date is checked.
            /// </summary>
            public static LicenseValidationResult Validate(LicenseFile  localLicenseFile,
                                                           LicenseFile  serverLicenseFile)
            {
                LicenseValidationResult result = new LicenseValidationResult();

                if (!localLicenseFile.IsValidDecoded || !serverLicenseFile.IsValidDecoded)
                {
                    string errorMsg = "The license files are corrupted: ";
                    errorMsg += !localLicenseFile.IsValidDecoded ? "[LocalLicenseFile]" : "";
                    errorMsg += !serverLicenseFile.IsValidDecoded ? "[ServerLicenseFile]" : "";
                    return result;
                }

                if (!CheckLastLicenseCheckDate(localLicenseFile, serverLicenseFile))
                {
                    return result;
                }

                CheckExpirationDate(localLicenseFile, serverLicenseFile);
                return result;
            }

            /// <summary>
            /// The same sequence of checks as the two-file overload, for the local file alone.
            /// </summary>
            public static LicenseValidationResult Validate(LicenseFile  localLicenseFile)
            {
                LicenseValidationResult result = new LicenseValidationResult();

                if (!localLicenseFile.IsValidDecoded)
                {
                    return result;
                }

                if (!CheckLastLicenseCheckDate(localLicenseFile))
                {
                    return result;
                }

                CheckExpirationDate(localLicenseFile);
                return result;
            }

            /// <summary>
            /// Classifies the license by date. An unregistered unit gets a trial or a block,
            /// counted from its recorded first use. A registered unit is valid, about to expire, in
            /// its grace period, or expired, depending on expirationDate. The two period arguments
            /// are stored in static fields before use.
            /// </summary>
            public static LicenseValidationResult Validate(DateTime membershipPackDate, DateTime expirationDate, bool isRegistered,
                int newSystemGraceDays, int graceDays, ISecurityWrapperService Service, String esn)

            {
                LicenseValidationResult result = new LicenseValidationResult();

                result.MmsValidationResult = MmsValidationResult.MmsValid;
                _registerExpirationPeriod = newSystemGraceDays;
                _gracePeriod              = graceDays;
                DateTime date = DateTime.Now;
                var radarDateTime = date.ToLocalTime();

                if (isRegistered == false)
                {
                    // The first-use time is kept per ESN through Service.Saver as a
                    // DateTime.ToBinary string. The first call for an ESN records the current
                    // time, so its trial starts with 0 days used.
                    string radarStorageFirstUseDateTimeKeyString = string.Format("{0}FirstUseDate", esn);
                    string radarStorageFirstUseDateValue = Service.Saver.GetString(radarStorageFirstUseDateTimeKeyString, string.Empty);

                    if (String.IsNullOrEmpty(radarStorageFirstUseDateValue))
                    {
                        radarStorageFirstUseDateValue = DateTime.Now.ToBinary().ToString();
                        Service.Saver.SetString(radarStorageFirstUseDateTimeKeyString, radarStorageFirstUseDateValue);
                    }

                    Int64 radarFirstUseBinTime = Convert.ToInt64(radarStorageFirstUseDateValue);
                    DateTime radarFirstUseDateTime = DateTime.FromBinary(radarFirstUseBinTime);

                    // .Days truncates partial days. With newSystemGraceDays 30: 12 days used gives
                    // a trial with 18 days left, 30 days gives a trial with 0 left, and 31 days
                    // gives a block.
                    int daysPassedSinceFirstUse = (radarDateTime - radarFirstUseDateTime).Days;
                    if (daysPassedSinceFirstUse > _registerExpirationPeriod)
                    {
                        result.MmsValidationResult = MmsValidationResult.DeviceNotRegisteredBlock;
                        result.Header = string.Format("30 Day Trial Period has ended");
                        result.Body = string.Format("You must register your DalviRel unit to re-enable software.");
                        return result;
                    }

                    result.MmsValidationResult = MmsValidationResult.DeviceNotRegisteredTrial;
                    result.Header = string.Format("30 Day Trial Period");
                    result.Body = string.Format("You have {0} days to register your DalviRel unit before the software is disabled.", _registerExpirationPeriod - daysPassedSinceFirstUse);
                    return result;
                }

                // Example with AlertPeriod 30: an expiry 20 days ahead reports 20 days to renew,
                // and 45 days ahead reports valid. 30 days and 23 hours ahead truncates to 30,
                // which still counts as about to expire.
                if (expirationDate > radarDateTime)
                {
                    int days = (expirationDate - radarDateTime).Days;
                    if (days <= AlertPeriod)
                    {
                        result.MmsValidationResult = MmsValidationResult.LicenseIsAboutToExpire;
                        result.Header = string.Format("Your License is About to Expire");
                        result.Body = string.Format("You have {0} days to renew your license before subscription features become unavailable.", days);
                        return result;
                    }
                    result.MmsValidationResult = MmsValidationResult.MmsValid;
                    result.Header = string.Format("Your License is Valid");
                    result.Body = string.Format("Everything is up to date");
                    return result;
                }
                
                // Example with graceDays 14: 10 days past expiry gives a grace period with 4 days
                // left, and 15 days past gives expired.
                if (expirationDate < radarDateTime)
                {
                    int daysFromExpire = (radarDateTime - expirationDate).Days;
                    if (daysFromExpire > _gracePeriod)
                    {
                        result.MmsValidationResult = MmsValidationResult.LicenseExpired;
                        result.Header = string.Format("Your License has Expired");
                        result.Body = string.Format("Renew your license, subscription features are disabled.");
                        return result;
                    }

                    result.MmsValidationResult = MmsValidationResult.LicenseGracePeriod;
                    result.Header = string.Format("Your License has Expired");
                    result.Body = string.Format("You have {0} days to renew your license before subscription features are disabled.", _gracePeriod - daysFromExpire);
                    return result;
                }

                // Reached only when expirationDate equals the current time. The result is MmsValid
                // with no header or body.
                return result;
            }

            /// <summary>
            /// Passes only when the server's last-check date lies before now. The local file then
            /// takes that date, and its setter also updates the local XML, so a later Serialize
            /// stores it.
            /// </summary>
            private static bool CheckLastLicenseCheckDate(LicenseFile   localLicenseFile,
                                                          LicenseFile   serverLicenseFile)
            {
                var currentTime = DateTime.Now.ToLocalTime();
                if (serverLicenseFile.LastLicenseCheckDate < currentTime)
                {
                    localLicenseFile.LastLicenseCheckDate = serverLicenseFile.LastLicenseCheckDate;
                    return true;
                }
                return false;
            }
        }
        #endregion
    }
}
