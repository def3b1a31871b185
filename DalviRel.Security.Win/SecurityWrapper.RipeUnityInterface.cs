/*
 * Drives a native measuring library, bound by the name in RIPEIMPORT, that reports speed, spin and
 * flight data from a connected box. StartRIPE resets every cached parameter and flag, pins this
 * object behind a GCHandle, and passes that handle together with an event delegate to RIPEInit
 * before calling RIPEStart. Later helpers forward to the imports with the RipeHandle that RIPEInit
 * filled in, so StartRIPE has to run first. Listeners registered here receive event types, cached
 * flags are read through RIPEHelperGetState and cleared by the setXToFalse methods, and
 * OnApplicationQuit stops and de-initialises the library before freeing the handle.
 */
#region Using directives

using System;
using System.Text;
using System.Runtime.InteropServices;

#endregion

namespace DalviRel.Security.Win
{
    public partial class SecurityWrapper
    {
        #region Anti-piracy

        /// <summary>
        /// Signature of the function pointer native code calls, using Cdecl. The first argument
        /// carries back the value given in RIPEInitType.handle, and the event arrives marshalled as
        /// a 4-byte integer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void callBack([In] nint handle, [In] [MarshalAs(UnmanagedType.I4)] RIPEEventType latestEvent);

        /// <summary>
        /// Sequential layout keeps the fields in declaration order so the struct matches what
        /// RIPEInit and RIPEUpdateNativeRipeEventHandler read by reference. Reordering or inserting
        /// fields would shift every later field on the native side.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RIPEInitType
        {
            public nint handle;

            /// <summary>
            /// Marshalled as a function pointer. The delegate behind it must stay reachable as long
            /// as native code may call it, which is why StartRIPE also stores it in a field.
            /// </summary>
            public callBack ripeEventSharedFuncPtr;

            public RIPEOperationModeType operationMode;

            /// <summary>
            /// An int rather than a bool so the field has a fixed 4-byte size; StartRIPE sets it to
            /// 1.
            /// </summary>
            public int generateFlightData;
        }

        #endregion

        public partial class RipeUnityInterface
        {
            /// <summary>
            /// Every DllImport in this class binds to this library name.
            /// </summary>
            public const string RIPEIMPORT = "PlatformLib";
            /// <summary>
            /// Reset to zero by StartRIPE along with the other per-session state.
            /// </summary>
            private int m_shotCounter = 0;

            private bool _isBoxReadyToReceiveCommands = false;

            /// <summary>
            /// Starts as left-handed until SetHandedness stores a choice; setToRightHand does not
            /// change it.
            /// </summary>
            private bool m_isLefty = true;

            /// <summary>
            /// RIPEInit writes the session handle here through its ref argument, and each import
            /// that takes ripeHnd is given this value, so it only refers to a session after
            /// StartRIPE succeeds.
            /// </summary>
            public IntPtr RipeHandle = new IntPtr();

            public RIPESpeedParamsType m_speedParams;

            public RIPESpinParamsType m_spinParams;

            /// <summary>
            /// Both flight structs get their pts arrays in StartRIPE, so the arrays are null until
            /// it runs.
            /// </summary>
            public RIPEFlightParamsType m_flightParams;

            public RIPEFlightParamsType m_flightParamsSpeed;

            /// <summary>
            /// StartRIPE replaces this struct and sets batteryPercent to 0.
            /// </summary>
            public RIPEBoxParamsType m_boxParams;

            public RIPEEventType m_Event;

            public bool IsFWUpgradeAvailable = false;


            /// <summary>
            /// Node pointers of the kind RIPEGetDiscoveredBoxList and the node imports exchange;
            /// StartRIPE sets them back to zero so no pointer from an earlier session is carried
            /// over.
            /// </summary>
            private IntPtr m_pboxHeadNode = new IntPtr();

            private IntPtr m_pboxNextNode = new IntPtr();

            private IntPtr m_pboxPrevNode = new IntPtr();

            private IntPtr m_pboxData = new IntPtr();

            private RIPENodeParams m_boxHeadNode = new RIPENodeParams();

            private RIPECommBoxDataParamsType m_boxData = new RIPECommBoxDataParamsType();



            /// <summary>
            /// Cached session flags. StartRIPE resets them to false, RIPEHelperGetState reports
            /// them as 1 or 0, and the setXToFalse methods clear three of them.
            /// </summary>
            private bool isBoxConnected = false;
            private bool isTriggerDetected = false;
            private bool isSpeedReady = false;
            private bool isSpinReady = false;
            /// <summary>
            /// -1 is the value StartRIPE restores at the start of each session.
            /// </summary>
            private int m_boxAPModeState = -1;

            /// <summary>
            /// Same unsigned type that RIPEBoxConnect takes and RIPEGetBoxNodeID returns; reset to
            /// 0 by StartRIPE.
            /// </summary>
            private uint nodeID = 0;

            private bool isDiscoveryInProgress = false;

            private bool _connectingInProgress = false;

            // Kept here so the delegate the native library calls is not collected.
            private callBack _ripeEventCallback;

            // The handle the native library passes back with each event; released at quit.
            private GCHandle _selfHandle;

            #region Import functions
            /// <summary>
            /// Reads initData by reference and writes the new session handle into ripeHnd.
            /// StartRIPE calls RIPEStart only if this returns RIPE_OK.
            /// </summary>
            [DllImport(RIPEIMPORT, EntryPoint = "RIPEInit", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEInit(ref IntPtr ripeHnd, ref RIPEInitType initData);

            /// <summary>
            /// OnApplicationQuit calls RIPEStop first and then this.
            /// </summary>
            [DllImport(RIPEIMPORT, EntryPoint = "RIPEDeInit", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEDeInit(IntPtr ripeHnd);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPEStart", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEStart(IntPtr ripeHnd);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPEStop", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEStop(IntPtr ripeHnd);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPEPause", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEPause(IntPtr ripeHnd);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPEResume", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEResume(IntPtr ripeHnd);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPEDiscover", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEDiscover(IntPtr ripeHnd);

            /// <summary>
            /// Writes the head of the discovered list into boxHeadNode; the node imports further
            /// down each take a pointer of this kind.
            /// </summary>
            [DllImport(RIPEIMPORT, EntryPoint = "RIPEGetDiscoveredBoxList", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetDiscoveredBoxList(IntPtr ripeHnd, ref IntPtr boxHeadNode);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPEBoxConnect", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEBoxConnect(IntPtr ripeHnd, uint boxNodeID);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPEBoxDisconnect", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEBoxDisconnect(IntPtr ripeHnd);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPESendBoxCommand", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPESendBoxCommand(IntPtr ripeHnd, RIPEBoxCmdType postCmd);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPESetEngineParams")]
            public static extern RIPEErrType RIPESetEngineParams(IntPtr ripeHnd, ref RIPEEngineParamsType engData);

            /// <summary>
            /// data is a raw pointer to memory the caller owns; RIPEHelperSetMMSData passes a fixed
            /// accessKey constant.
            /// </summary>
            [DllImport(RIPEIMPORT, EntryPoint = "RIPEBoxSetUserPersistentData", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEBoxSetUserPersistentData(IntPtr ripeHnd, IntPtr data, UInt32 accessKey);

            /// <summary>
            /// No length is passed with the buffer; RIPEHelperGetMMSData supplies 1024 bytes.
            /// </summary>
            [DllImport(RIPEIMPORT, EntryPoint = "RIPEBoxGetUserPersistentData", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEBoxGetUserPersistentData(IntPtr ripeHnd, IntPtr data);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPEBoxSetNetworkConfig", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEBoxSetNetworkConfig(IntPtr ripeHnd, ref RIPENetworkConfigType networkConfigData);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPEGetSDKVersionInfo", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetSDKVersionInfo(IntPtr ripeHnd, ref RIPEVersion versionInfo);


            [DllImport(RIPEIMPORT, EntryPoint = "RIPEGetBoxStaticData", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetBoxStaticData(IntPtr ripeHnd, ref RIPEBoxStaticParamsType boxStaticParams);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPEGetBoxStatusData", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetBoxStatusData(IntPtr ripeHnd, ref RIPEBoxParamsType boxParams);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPEGetSpeedReadyData", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetSpeedReadyData(IntPtr ripeHnd, ref RIPESpeedParamsType speedParams);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPEGetSpinReadyData", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetSpinReadyData(IntPtr ripeHnd, ref RIPESpinParamsType spinParams);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPEGetFlightDataSpeedOnly", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetFlightDataSpeedOnly(IntPtr ripeHnd, ref RIPEFlightParamsType flightParams);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPEGetFlightDataSpeedAndSpin", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetFlightDataSpeedAndSpin(IntPtr ripeHnd, ref RIPEFlightParamsType flightParams);

            /// <summary>
            /// Returns the values for one index through the ref arguments instead of a struct.
            /// </summary>
            [DllImport(RIPEIMPORT, EntryPoint = "RIPEGetExtendedFlightDataAtIndex", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetExtendedFlightDataAtIndex(IntPtr ripeHnd, int index, ref float carry, ref float side, ref float maxHeight, ref float flightDuration, ref RIPESpeedParamsType speedAtIndex, ref RIPESpinParamsType spinAtIndex);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPEGetFirmwareUpgradeProgress", CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetFirmwareUpgradeProgress(IntPtr ripeHnd, ref UInt32 progressPercent);

            /// <summary>
            /// Like RIPESetEngineParams, this and the next three imports name no calling
            /// convention, so they use the DllImport default rather than the Cdecl the other entry
            /// points state.
            /// </summary>
            [DllImport(RIPEIMPORT, EntryPoint = "RIPEGetBoxData")]
            public static extern void RIPEGetBoxData(IntPtr pNode, ref RIPECommBoxDataParamsType boxData);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPEGetBoxNodeID")]
            public static extern uint RIPEGetBoxNodeID(IntPtr pNode);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPEGetNextNode")]
            public static extern IntPtr RIPEGetNextNode(IntPtr pNode);

            [DllImport(RIPEIMPORT, EntryPoint = "RIPEIsNodeNULL")]
            public static extern int RIPEIsNodeNULL(IntPtr pNode);

            /// <summary>
            /// Takes the same RIPEInitType layout as RIPEInit, callback pointer included.
            /// </summary>
            [DllImport(RIPEIMPORT, EntryPoint = "RIPEUpdateNativeRipeEventHandler")]
            public static extern void RIPEUpdateNativeRipeEventHandler(ref RIPEInitType pInitData);

            #endregion

            #region RIPE Events

            #region Event data
            /// <summary>
            /// Skips a listener already present, so each delegate is held once and runs once per
            /// event. Delegate equality means the same method on the same target counts as a
            /// duplicate.
            /// </summary>
            public void AddRipeEventListener(Action<RIPEEventType> listener)
            {
                if (_ripeEventListeners.Contains(listener)) return;
                _ripeEventListeners.Add(listener);
            }

            /// <summary>
            /// Removing a listener that was never added does nothing.
            /// </summary>
            public void RemoveEventListener(Action<RIPEEventType> listener)
            {
                if (_ripeEventListeners.Contains(listener)) _ripeEventListeners.Remove(listener);
            }

            /// <summary>
            /// Returns early when nothing is registered and skips null entries while invoking the
            /// rest with the event type.
            /// </summary>
            private void RunListeners(RIPEEventType evtType)
            {
                if (_ripeEventListeners.Count == 0) return;

                foreach (var action in _ripeEventListeners)
                {
                    if (action != null)
                        action(evtType);
                }
            }
            #endregion

            /// <summary>
            /// Returns the RIPEErrType from StartRIPE cast to int.
            /// </summary>
            public int RIPEHelperInit()
            {
                // The int returned is the RIPEErrType value, so 0 or any other code maps straight
                // back to the enum.
                RIPEErrType ripeError = StartRIPE();
                SecurityWrapper.Instance.Service.Logger.Log("RIPEHelperInit 2\\n");
                return (int)ripeError;
            }

            public RIPEErrType StartRIPE()
            {

                // Set to zero before RIPEInit, which writes the real handle through its ref
                // argument.
                RipeHandle = new IntPtr();
                m_speedParams = new RIPESpeedParamsType();
                m_spinParams = new RIPESpinParamsType();
                m_flightParams = new RIPEFlightParamsType();

                // Allocated here so the flight struct holds a fixed-length, non-null array when it
                // is passed to the native getters.
                m_flightParams.pts = new RIPEPointInSpaceType[2010];

                m_flightParamsSpeed = new RIPEFlightParamsType();
                m_flightParamsSpeed.pts = new RIPEPointInSpaceType[2010];
                m_boxParams = new RIPEBoxParamsType();
                m_boxParams.batteryPercent = 0;
                m_pboxHeadNode = new IntPtr();
                m_pboxNextNode = new IntPtr();
                m_pboxPrevNode = new IntPtr();
                m_pboxData = new IntPtr();
                m_boxHeadNode = new RIPENodeParams();
                m_boxData = new RIPECommBoxDataParamsType();

                // A normal GCHandle to this object. Its IntPtr form travels as
                // RIPEInitType.handle, and GCHandle.FromIntPtr on that value yields this instance
                // again.
                _selfHandle = GCHandle.Alloc(this);
                IntPtr handle = (IntPtr)_selfHandle;
                var ripeInitData = new RIPEInitType();
                ripeInitData.handle = handle;
                ripeInitData.generateFlightData = 1;
                // The flags are reset before RIPEInit so a new session starts as disconnected with
                // nothing ready.
                m_boxAPModeState = -1;
                isBoxConnected = false;
                isSpeedReady = false;
                isSpinReady = false;
                isTriggerDetected = false;
                isDiscoveryInProgress = false;
                nodeID = 0;
                m_shotCounter = 0;

                // Assigning both in one expression gives the struct and the field the same
                // delegate instance, the one whose pointer native code receives.
                ripeInitData.ripeEventSharedFuncPtr = _ripeEventCallback = new callBack(RipeEventHandler);

                // The result is whichever call ran last: the RIPEInit error on failure, otherwise
                // the RIPEStart result.
                RIPEErrType retErr = RIPEInit(ref RipeHandle, ref ripeInitData);
                if (retErr == RIPEErrType.RIPE_OK)
                {
                    retErr = RIPEStart(RipeHandle);
                }

                return retErr;
            }

            /// <summary>
            /// Copies the flags as 1 or 0 and the last cached speed and spin values into a new
            /// struct. Carry and max height are set to 0 and are not read from m_flightParams.
            /// </summary>
            public void RIPEHelperGetState(out RIPEHelperState state)
            {
                state = new RIPEHelperState();
                state.isBoxConnected = (this.isBoxConnected) ? 1 : 0;
                state.isSpeedReady = (this.isSpeedReady) ? 1 : 0;
                state.isSpinReady = (this.isSpinReady) ? 1 : 0;
                state.isTriggerDetected = (this.isTriggerDetected) ? 1 : 0;
                state.speedParams_totalSpeed = m_speedParams.totalSpeed;
                state.speedParams_totalSpeed_Confidence = m_speedParams.totalSpeedConfidence;
                state.speedParams_horizontalAngle = m_speedParams.horizontalAngle;
                state.speedParams_horizontalAngle_Confidence = m_speedParams.horizontalAngleConfidence;
                state.speedParams_launchAngle = m_speedParams.launchAngle;
                state.speedParams_launchAngle_Confidence = m_speedParams.launchAngleConfidence;
                state.spinParams_backSpin = m_spinParams.backSpin;
                state.spinParams_sideSpin = m_spinParams.sideSpin;
                state.spinParams_spinAxis = m_spinParams.spinAxis;
                state.spinParams_totalSpin = m_spinParams.totalSpin;
                state.spinParams_measurementConfidence = m_spinParams.measurementConfidence;
                state.flightParams_carry = 0;
                state.flightParams_maxHeight = 0;


            }

            /// <summary>
            /// Brackets the toggle call with two log lines and returns its error unchanged.
            /// </summary>
            private RIPEErrType RIPEHelperToggleAlignmentMode(bool isOn)
            {
                SecurityWrapper.Instance.Service.Logger.Log("RIPEHelperAlignmentMode 1\\n");

                RIPEErrType err = alignmentModeToggle(isOn);
                SecurityWrapper.Instance.Service.Logger.Log("RIPEHelperAlignmentMode 2\\n");
                return err;
            }

            /// <summary>
            /// Each of these forwards one command through SendBoxCommand and returns its error.
            /// </summary>
            public RIPEErrType armBox()
            {
                return SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_ARM_BOX_UART);
            }

            public RIPEErrType disarmBox()
            {
                return SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_DISARM_BOX_UART);
            }

            /// <summary>
            /// Unlike SetHandedness, this leaves m_isLefty unchanged, so IsLefty can still return
            /// true afterwards.
            /// </summary>
            public RIPEErrType setToRightHand()
            {
                return SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_SET_RIGHT_HANDED_BOX_UART);
            }

            /// <summary>
            /// Clearing a flag makes RIPEHelperGetState report 0 for it until it is set again.
            /// </summary>
            public void setTriggerToFalse()
            {
                isTriggerDetected = false;
            }

            public void setSpeedToFalse()
            {
                isSpeedReady = false;
            }

            public void setSpinToFalse()
            {
                isSpinReady = false;
            }


            public RIPEErrType RIPEHelperConnectAPMode()
            {
                return SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_DEVICE_NETWORK_CONFIG_UART);
            }

            /// <summary>
            /// The int is cast to RIPEEncryptionType without a range check, so any integer value
            /// passes through.
            /// </summary>
            public RIPEErrType RIPEHelperConnectWiFi(string ssid, string pass, int encryption)
            {
                return setWiFiSSID(ssid, pass, (RIPEEncryptionType)encryption);
            }

            public string RIPEHelperGetSerial()
            {
                RIPEBoxStaticParamsType staticParams = getStaticParams();
                // A null serial and an empty serial both give back an empty string.
                if (!String.IsNullOrEmpty(staticParams.boxSerialNumber))
                {
                    SecurityWrapper.Instance.Service.Logger.Log("valid box serial" + staticParams.boxSerialNumber);
                    return staticParams.boxSerialNumber;
                }
                SecurityWrapper.Instance.Service.Logger.Log("no serial found");
                return "";
            }

            public string RIPEHelperGetFWVersion()
            {
                RIPEBoxStaticParamsType staticParams = getStaticParams();
                // Shown as major.minor, e.g. "1.2".
                string ver = string.Format("{0}.{1}", staticParams.boxFWVersionInfo.majorVer, staticParams.boxFWVersionInfo.minorVer);
                // For majorVer 3 and minorVer 10 the result is "3.10".
                return ver;
            }

            public RIPEVersion RIPEHelperGetAppSDK()
            {
                RIPEVersion ver = new RIPEVersion();
                // The returned error code is discarded, so the caller gets whatever the struct
                // holds after the call.
                RIPEGetSDKVersionInfo(RipeHandle, ref ver);
                return ver;
            }

            /// <summary>
            /// Only sends the request and returns 1 if the command gives RIPE_OK, otherwise 0.
            /// RIPEHelperGetMMSData reads the data separately.
            /// </summary>
            public int RIPEHelperTryToGetMMSData()
            {
                RIPEErrType err = SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_GET_USERPERSISTENTDATA);
                SecurityWrapper.Instance.Service.Logger.Log("Try to get data from device: " + err);
                if (err != RIPEErrType.RIPE_OK) return 0;

                return 1;
            }

            public int RIPEHelperGetMMSData(out RIPEMMSData data)
            {
                SecurityWrapper.Instance.Service.Logger.Log("Received ready event ");
                /*Allocate buffer to hold string */
                byte[] myByteArray = new byte[1024];
                // Pinning stops the array from moving while native code writes into it through
                // pByteArray.
                GCHandle handle = GCHandle.Alloc(myByteArray, GCHandleType.Pinned);
                IntPtr pByteArray = handle.AddrOfPinnedObject();
                RIPEErrType err = RIPEBoxGetUserPersistentData(RipeHandle, pByteArray);
                SecurityWrapper.Instance.Service.Logger.Log("RIPEBoxGetUserPersistentData: " + err);
                // All 1024 bytes are decoded even when the call fails, so trailing zero bytes
                // become '\0' characters in MMSData.
                data.MMSData = Encoding.UTF8.GetString(myByteArray);
                if (err == RIPEErrType.RIPE_OK)
                {
                    SecurityWrapper.Instance.Service.Logger.Log("!!!!!ReceivedfromBox: ");
                    SecurityWrapper.Instance.Service.Logger.Log("!!Data " + Encoding.UTF8.GetString(myByteArray));
                }
                // The result is 1 for RIPE_OK and 0 otherwise, stored in the struct and also
                // returned.
                data.isMMSDataReady = (err == RIPEErrType.RIPE_OK) ? 1 : 0;
                return data.isMMSDataReady;
            }

            public RIPEErrType RIPEHelperSetMMSData(byte[] data)
            {
                SecurityWrapper.Instance.Service.Logger.Log("Setting MMS data");
                /*Allocate buffer to hold string */
                GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
                IntPtr pData = handle.AddrOfPinnedObject();
                // Marshal.SizeOf of a byte is 1, so buffSize equals data.Length: a 16-byte array
                // gives a 16-byte unmanaged block. An empty array throws at data[0].
                int buffSize = Marshal.SizeOf(data[0]) * data.Length;
                pData = Marshal.AllocHGlobal(buffSize);
                // The native setter receives the pointer to these copied unmanaged bytes, with no
                // length argument.
                Marshal.Copy(data, 0, pData, data.Length);
                RIPEErrType err = RIPEBoxSetUserPersistentData(RipeHandle, pData, 0xFF567539);
                SecurityWrapper.Instance.Service.Logger.Log("RIPEBoxSetUserPersistentData: " + err);
                if (err == RIPEErrType.RIPE_OK)
                {
                    SecurityWrapper.Instance.Service.Logger.Log("RIPEBoxSetUserPersistentData set ok");
                    // The store command is sent only after the set succeeds, and its error
                    // replaces the earlier one as the return value.
                    err = SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_STORE_USERPERSISTENTDATA);
                    SecurityWrapper.Instance.Service.Logger.Log("RIPE_CMD_SET_USERPERSISTENTDATA " + err);
                }
                return err;
            }

            public void OnApplicationQuit()
            {
                // Stop comes before de-initialisation, and both use the session handle from
                // StartRIPE.
                RIPEStop(RipeHandle);
                RIPEDeInit(RipeHandle);
                // No event can arrive after de-initialising, so the handle is released.
                if (_selfHandle.IsAllocated)
                {
                    _selfHandle.Free();
                }
            }


            /// <summary>
            /// Returns 1 for left-handed and 0 for right-handed. The SendBoxCommand result is
            /// discarded, so a failed command is not reported and m_isLefty changes anyway.
            /// </summary>
            public int SetHandedness(bool isLefty)
            {
                m_isLefty = isLefty;
                if (m_isLefty)
                {
                    SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_SET_LEFT_HANDED_BOX_UART);
                }
                else
                {
                    SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_SET_RIGHT_HANDED_BOX_UART);
                }

                return m_isLefty ? 1 : 0;
            }

            public bool IsBoxConnected()
            {
                return isBoxConnected;
            }

            public bool IsLefty()
            {
                return m_isLefty;
            }

            /// <summary>
            /// Only sends the command; RIPEGetFirmwareUpgradeProgress is the import that reports
            /// progressPercent.
            /// </summary>
            public RIPEErrType UpgradeFW()
            {
                SecurityWrapper.Instance.Service.Logger.Log("Start upgrade FW");
                return SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_UPGRADE_FW);
            }

            /// <summary>
            /// With no argument this switches to normal mode; true selects putting mode.
            /// </summary>
            public RIPEErrType ChangeShotMode(bool puttingMode = false)
            {
                SecurityWrapper.Instance.Service.Logger.Log("Game mode changed to " + (puttingMode ? "putting mode" : "normal mode"));
                return SendBoxCommand(puttingMode ? RIPEBoxCmdType.RIPE_CMD_SET_GAMEMODE_PUTTING : RIPEBoxCmdType.RIPE_CMD_SET_GAMEMODE_NORMAL);
            }

            private void Update()
            {
            }
            #endregion
        }
    }
}
