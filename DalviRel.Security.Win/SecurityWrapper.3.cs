using System;
using System.Runtime.InteropServices;
using System.Text;
using DalviRel.Security;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using DalviRel.Security.Interfaces;
using DalviRel.Security.JSON;

namespace DalviRel.Security.Win
{
    public partial class SecurityWrapper
    {
        public partial class RipeUnityInterface
        {
            private readonly Dictionary<string, uint> _boxesDic = new Dictionary<string, uint>();
            private readonly List<RIPECommBoxDataParamsType> _boxesList = new List<RIPECommBoxDataParamsType>();
            
            #region Listeners

            public void HandleRipeEvent(RipeUnityInterface ObjRef, RIPEEventType latestEvent)
            {
                ObjRef.RunListeners(latestEvent);
                var number = RIPEErrType.RIPE_ERR_SUCCESS;

                if (latestEvent != RIPEEventType.RIPE_EVT_DATA_ACTUALBOXSTATUSREADY)
                {
                    ObjRef.localDebugMsg("parsing ripe commands " + latestEvent);
                }
                ObjRef.m_Event = latestEvent;
                
                switch (latestEvent) 
				{
                    ///////////////////
				case RIPEEventType.RIPE_EVT_CONNECTED:
                        SecurityWrapper.Instance.Service.Logger.Log("Connected");
                        // The AP-mode state is reset to -1 until the next status event reports the
                        // real value.
                        ObjRef.m_boxAPModeState = -1;
						ObjRef.isBoxConnected = true;
						ObjRef._connectingInProgress = false;

					break;			
					///////////////////
				case RIPEEventType.RIPE_EVT_CONNECTIONLOST:	
						ObjRef.isBoxConnected = false;
						
					break;

					///////////////////
				case RIPEEventType.RIPE_EVT_DATA_ACTUALBOXSTATUSREADY:

					RIPEGetBoxStatusData(ObjRef.RipeHandle, ref ObjRef.m_boxParams);
                    
                    ObjRef.m_boxAPModeState = ObjRef.m_boxParams.isBoxInAPMode;

                    ObjRef.OnBoxStatusUpdate(ObjRef.m_boxParams);

					break;						
	
					///////////////////
				case RIPEEventType.RIPE_EVT_DATA_USERPERSISTENTDATA_READY:
						SecurityWrapper.Instance.Service.Logger.Log("RIPE_EVT_DATA_USERPERSISTENTDATA_READY");
					break;	

					///////////////////
				case RIPEEventType.RIPE_EVT_DATA_TRIGGERDETECTED :
                        SecurityWrapper.Instance.Service.Logger.Log("RIPE_EVT_DATA_TRIGGERDETECTED");
                        // The local shot counter counts triggers, not completed measurements, so a
                        // shot without spin data still counts.
                        ObjRef.m_shotCounter++;
                        ObjRef.isTriggerDetected = true;
                        // Both readiness flags are cleared so that data from the previous shot is
                        // not read as data for this one.
                        ObjRef.isSpeedReady = false;
						ObjRef.isSpinReady = false;
                        ObjRef.OnTriggerDetected();
						break;			

					///////////////////
				case RIPEEventType.RIPE_EVT_DATA_SPEEDREADY :
                        RIPEGetSpeedReadyData(ObjRef.RipeHandle, ref ObjRef.m_speedParams);

                        SecurityWrapper.Instance.Service.Logger.Log(string.Format("Speed params: horizontalAngle={0}, launchAngle={1}, totalSpeed={2}, horAngleConfidence={3}, launchAngleConfidence={4}, totalSpeedConfidence={5}",
                            ObjRef.m_speedParams.horizontalAngle, ObjRef.m_speedParams.launchAngle, ObjRef.m_speedParams.totalSpeed,
                            ObjRef.m_speedParams.horizontalAngleConfidence, ObjRef.m_speedParams.launchAngleConfidence, ObjRef.m_speedParams.totalSpeedConfidence));

                        ObjRef.isSpeedReady = true;
						break;			


				case RIPEEventType.RIPE_EVT_DATA_SPINREADYv2 :
                        number = RIPEGetSpinReadyData(ObjRef.RipeHandle, ref ObjRef.m_spinParams);

                        // Re-arms right after spin data arrives, so the next shot is accepted
                        // without user action.
                        if (SecurityWrapper.Instance.Service.Options.AutoArm)
                        {
                            ObjRef.SendBoxCommand(RIPEBoxCmdType.RIPE_BOXCMD_ARM);
                        }

                        SecurityWrapper.Instance.Service.Logger.Log(string.Format("Speed params: backSpin={0}, sideSpin={1}, spinAxis={2}, totalSpin={3}, measurementConfidence={4}",
                            ObjRef.m_spinParams.backSpin, ObjRef.m_spinParams.sideSpin, ObjRef.m_spinParams.spinAxis, ObjRef.m_spinParams.totalSpin, ObjRef.m_spinParams.measurementConfidence));

                        ObjRef.isSpinReady = true;
						// Spin data ends a shot, so the trigger flag is cleared here.
						ObjRef.isTriggerDetected = false;
						break;							

					///////////////////
				case RIPEEventType.RIPE_EVT_DATA_DISCOVERLISTREADY:

                    // The discovery has ended either way. Its results are ignored while connected
                    // or while a connect attempt is pending, so a second connect is never started.
                    ObjRef.isDiscoveryInProgress = false;
                    if (ObjRef.isBoxConnected == true) { break; }
					if (ObjRef._connectingInProgress == true) break;
					
                    ObjRef.localDebugMsg("Discover list Ready");
					
						//get RIPE box linked-list
                    number = RIPEGetDiscoveredBoxList(ObjRef.RipeHandle, ref ObjRef.m_pboxHeadNode);//get box list head node
                    ObjRef.GetAllAvailableDevices(ObjRef.m_pboxHeadNode);

                    ObjRef.m_pboxNextNode = ObjRef.m_pboxHeadNode;
                    // Auto-connect goes only to the head of the list. With an empty list or
                    // auto-connection off, discovery is restarted, so this case repeats until a
                    // device is found.
                    if (RIPEIsNodeNULL(ObjRef.m_pboxNextNode) != 1 && SecurityWrapper.Instance.Service.Options.AutoConnection) //if we are at least have one available box
                    {
                        RIPEGetBoxData(ObjRef.m_pboxNextNode, ref ObjRef.m_boxData);
                        ObjRef.nodeID = RIPEGetBoxNodeID(ObjRef.m_pboxNextNode);
                        
                        SecurityWrapper.Instance.Service.Logger.Log("Head node from RIPEGetBoxNodeID: " + ObjRef.nodeID);

						// Set before connecting so that list events arriving meanwhile are
						// dropped. It is cleared again on RIPE_EVT_CONNECTED.
						ObjRef._connectingInProgress = true;
                        ObjRef.IsFWUpgradeAvailable = false;
                        
							
                        number = RIPEBoxConnect(ObjRef.RipeHandle, ObjRef.nodeID);
                        ObjRef.localDebugMsg("try to connect, result:" + number);
                    }
                    else
                    {                        
                        ObjRef.localDebugMsg("try to discover");
                        number = RIPEDiscover(ObjRef.RipeHandle);
                    }					
					break;					
										

					///////////////////
				case RIPEEventType.RIPE_EVT_DEVICEREADY:
                    // Commands are refused with an invalid-state result until this event arrives;
                    // see SendBoxCommand.
                    ObjRef._isBoxReadyToReceiveCommands = true;
                    ObjRef.OnDeviceReady();
                        if (SecurityWrapper.Instance.Service.Options.AutoArm)
                        {
                            number = ObjRef.SendBoxCommand(RIPEBoxCmdType.RIPE_BOXCMD_ARM);
                        }

                        ObjRef.isTriggerDetected = false;
						break;							


					///////////////////
				case RIPEEventType.RIPE_EVT_OTA_UPDATE_AVAILABLE:

					SecurityWrapper.Instance.Service.Logger.Log("FW is available");
                    ObjRef.IsFWUpgradeAvailable = true;

						// The firmware upgrade command goes straight to the native call, bypassing
						// the readiness check and the callbacks in SendBoxCommand.
						number = RIPESendBoxCommand(ObjRef.RipeHandle, RIPEBoxCmdType.RIPE_BOXCMD_UPGRADEFIRMWARE);
						if(number == RIPEErrType.RIPE_ERR_SUCCESS)
						{
							SecurityWrapper.Instance.Service.Logger.Log("FW was updated") ;
						}

					break;			




					///////////////////
				case RIPEEventType.RIPE_EVT_UPGRADEFIRMWARE_SUCCESS:										
				case RIPEEventType.RIPE_EVT_UPGRADEFIRMWARE_FAILED:
                    SecurityWrapper.Instance.Service.Logger.Log("FW upgrade ended. Result: " + latestEvent);
                        
                        // A discovery is started after any upgrade result, success or failure,
                        // when connected and no discovery is running.
                        if (ObjRef.isBoxConnected && !ObjRef.isDiscoveryInProgress)
                        {
                            SecurityWrapper.Instance.Service.Logger.Log("Start Discover after FW upgrade");
                            ObjRef.StartDiscover();  
                        }

					break;						

					///////////////////
					default:		//handle all the events that we won't support
                        ObjRef.localDebugMsg("EVT not handled: " + latestEvent);
					break;
				}
            }

            /// <summary>
            /// The handle is expected to be a GCHandle pointing to this interface. The GCHandle
            /// must stay allocated for as long as native code may raise events.
            /// </summary>
            public void RipeEventHandler(IntPtr handle, RIPEEventType latestEvent)
            {
                GCHandle gch = GCHandle.FromIntPtr(handle);
                RipeUnityInterface ObjRef = (RipeUnityInterface)gch.Target;
                HandleRipeEvent(ObjRef, latestEvent);
            }

            /// <summary>
            /// The event arrives as a decimal string. Non-numeric text is logged and dropped.
            /// </summary>
            public void RipeUnityEventHandler(string eventNumberStr)
            {
				Int32 eventNumber;
				if(Int32.TryParse(eventNumberStr, out eventNumber))
				{
					RIPEEventType eventType = (RIPEEventType)eventNumber;
                    HandleRipeEvent(this, eventType);
				} else
				{
					localDebugMsg("RipeUnityEventHandler Error converting event string : "+eventNumberStr);
				}
            }

            /// <summary>
            /// Rebuilds both collections from the native linked list. An empty list leaves them
            /// empty.
            /// </summary>
            private void GetAllAvailableDevices(IntPtr pheadBoxNode)
            {
                _boxesDic.Clear();
                _boxesList.Clear();

                var nextBoxNode = pheadBoxNode;
                var isNull = RIPEIsNodeNULL(nextBoxNode);
                while (isNull == 0)
                {
                    var id = RIPEGetBoxNodeID(nextBoxNode);
                    var discoveredSingleBoxData = new RIPECommBoxDataParamsType();
                    RIPEGetBoxData(nextBoxNode, ref discoveredSingleBoxData);
                    SecurityWrapper.Instance.Service.Logger.Log(string.Format("Device: ID={0}, boxIP={1}, boxName={2}, adapterIP={3}, adapterName={4}, adapterType={5}",
                        id, discoveredSingleBoxData.boxIP, discoveredSingleBoxData.boxName, discoveredSingleBoxData.adapterIP, discoveredSingleBoxData.adapterName, discoveredSingleBoxData.adapterType));

                    _boxesList.Add(discoveredSingleBoxData);
                    // Two devices that report the same name keep the later one's ID.
                    _boxesDic[discoveredSingleBoxData.boxName] = id;

                    nextBoxNode = RIPEGetNextNode(nextBoxNode);
                    isNull = RIPEIsNodeNULL(nextBoxNode);
                }
            }

            public List<RIPECommBoxDataParamsType> GetDevices()
            {
                // Returns a copy, so callers cannot change the internal list.
                var devices = new List<RIPECommBoxDataParamsType>(_boxesList);
                return devices;
            }

            public void ConnectToDevice(string boxName)
            {
                // Unknown names are ignored without any error.
                if (_boxesDic.ContainsKey(boxName))
                {
                    SecurityWrapper.Instance.Service.Logger.Log("Manually connect to device with ID: " + _boxesDic[boxName] + " and name " + boxName);
                    _connectingInProgress = true;
                    RIPEBoxConnect(RipeHandle, _boxesDic[boxName]);
                }
            }

            #endregion

            #region Public Methods

            public void StartDiscover()
            {
                // Only one discovery at a time. The flag is cleared when the list is ready.
                if (isDiscoveryInProgress) return;

                isDiscoveryInProgress = true;
                var number = RIPEDiscover(RipeHandle);
                localDebugMsg("RIPEDiscover returned : " + number);
            }

            public int RIPEHelperReturnCurrentEvent()
			{					
				return (int) m_Event;
			}

            public void StartRifFile()
            {
            }

            #endregion

            #region Private Methods

            public void localDebugMsg(object msg)
            {
                SecurityWrapper.Instance.Service.Logger.Log("+++" + msg);
            }

            public RIPEErrType alignmentModeToggle(bool alignmentOn)
            {
                if (alignmentOn)
                {
                    return SendBoxCommand(RIPEBoxCmdType.RIPE_BOXCMD_ALIGNMENT);
                }

                return SendBoxCommand(RIPEBoxCmdType.RIPE_BOXCMD_CLEARALIGNMENT);
            }

            public RIPEErrType setWiFiSSID(string ssid, string pass, RIPEEncryptionType encryption)
            {
                var newNetworkConfig = new RIPENetworkConfigType();
                newNetworkConfig.nodeToConfig = 1;
                newNetworkConfig.SSID = ssid;
                newNetworkConfig.encryptionType = encryption;
                // A password is set only for encrypted networks.
                if (encryption != RIPEEncryptionType.RIPE_ENCRYPTIONTYPE_NONE)
                {
                    newNetworkConfig.password = pass;
                }


                // Resets to the default configuration, then writes the new network settings, then
                // pushes them to the device. Only the result of the final step is returned.
                var number = SendBoxCommand(RIPEBoxCmdType.RIPE_BOXCMD_DEFAULTCONFIG);
                RIPEBoxSetNetworkConfig(RipeHandle, ref newNetworkConfig);
                number = SendBoxCommand(RIPEBoxCmdType.RIPE_BOXCMD_SETTINGSTOBOX);

                if (number != RIPEErrType.RIPE_ERR_SUCCESS)
                {
                    return number;
                }

                return number;
            }

            public RIPEBoxStaticParamsType getStaticParams()
            {
                RIPEBoxStaticParamsType params1 = new RIPEBoxStaticParamsType();

                // When no device is connected, returns a default-constructed struct.
                if (IsBoxConnected())
                {
                    RIPEGetBoxStaticData(RipeHandle, ref params1);
                    return params1;
                }

                return params1;
            }

            public void RIPEHelperGetBoxParams(out RIPEHelperBoxParams state)
            {
                state.batteryPercent = m_boxParams.batteryPercent;
                state.boxRoll = m_boxParams.boxRoll;
                state.boxTilt = m_boxParams.boxTilt;
                state.chargingState = (int) m_boxParams.chargingState;
                state.isBoxInAPMode = m_boxParams.isBoxInAPMode;
                state.rssiLevel = m_boxParams.rssiLevel;
            }

            public System.Action OnTriggerDetected = delegate { };
            public System.Action<RIPEBoxParamsType> OnBoxStatusUpdate = delegate { };
            public System.Action OnDeviceReady = delegate { };
            public System.Action<ShotMode> OnShotModeChanged = delegate { };
            public System.Action OnDeviceArmed = delegate { };

            public RIPEErrType SendBoxCommand(RIPEBoxCmdType cmdType)
            {
                // Every command is refused until RIPE_EVT_DEVICEREADY arrives.
                if (!_isBoxReadyToReceiveCommands) 
                {
                    SecurityWrapper.Instance.Service.Logger.LogWarning("Device is not ready to receive box commands, please wait and try again.");
                    return RIPEErrType.RIPE_ERR_INVALID_DEVICE_STATE;
                }

                var result = RIPESendBoxCommand(RipeHandle, cmdType);
                switch (cmdType)
                {
                    // Shot-mode and armed callbacks fire only when the device accepted the
                    // command.
                    case RIPEBoxCmdType.RIPE_BOXCMD_CHIP:
                    case RIPEBoxCmdType.RIPE_BOXCMD_CLUB:
                        {
                            if (result == RIPEErrType.RIPE_ERR_SUCCESS)
                            {
                                ShotMode mode = cmdType == RIPEBoxCmdType.RIPE_BOXCMD_CHIP ? ShotMode.ChipMode : ShotMode.ClubMode;
                                OnShotModeChanged(mode);
                            }
                        } break;
                    case RIPEBoxCmdType.RIPE_BOXCMD_ARM:
                        {
                            if (result == RIPEErrType.RIPE_ERR_SUCCESS)
                            {
                                OnDeviceArmed();
                            }
                        } break;
                }
                

                return result;
            }

            #endregion

            private readonly List<Action<RIPEEventType>> _ripeEventListeners = new List<System.Action<RIPEEventType>>();
        }

        private partial class TotalShotsCounter : IUpdatable
        {
            /// <summary>
            /// Number of shots by which the client count may run ahead of device memory before a
            /// save is forced.
            /// </summary>
            private const int TotalShotsTreshold = 250;
            /// <summary>
            /// Number of days since the last client save after which a save is forced regardless of
            /// the shot count.
            /// </summary>
            private const int TotalShotsTresholdDays = 15;
            private const string TotalShotsKey = "TotalShots";

            /// <summary>
            /// Client count for the last active ESN. Reading it may create an entry; see Data.
            /// </summary>
            public short Value { get { return Data.ClientShotCount; } } //only client total shots, without device total shots
            public DateTime LastSaveDate { get { return Data.ClientShotCountDate; } } //only client total shots, without device total shots

            private Dictionary<string, TotalShotsData> _totalShotsLocal;
            private Dictionary<string, TotalShotsData> _totalShotsServer;

            private bool _getRequestInProgress;
            private bool _addRequestInProgress;
            readonly Queue<string> _getRequestsQueue;
            readonly Queue<string> _addRequestsQueue;

            private TotalShotsService _service;

            public TotalShotsCounter()
            {
                _service = new TotalShotsService();

                _getRequestsQueue = new Queue<string>();
                _addRequestsQueue = new Queue<string>();

                _totalShotsServer = new Dictionary<string, TotalShotsData>();
                Deserialize();
            }

            public void GetFromService()
            {
                _getRequestsQueue.Enqueue(Instance.lastActiveEsn);
            }

            private TotalShotsData Data
            {
                get
                {
                    // Reading Data for an ESN that has no local entry adds a zeroed entry and
                    // queues a fetch from the service. So this getter has side effects and can
                    // grow the local map.
                    if (_totalShotsLocal.ContainsKey(Instance.lastActiveEsn))
                    {
                        return _totalShotsLocal[Instance.lastActiveEsn];
                    }

                    _totalShotsLocal.Add(Instance.lastActiveEsn, new TotalShotsData());
                    GetFromService();
                    return _totalShotsLocal[Instance.lastActiveEsn];
                }
            }

            public void CompareWithDeviceCounter(short deviceTotalShots)
            {
                // Takes the device counter only when it is higher, so the client count never moves
                // backward here.
                if (deviceTotalShots > Data.ClientShotCount)
                {
                    Set(deviceTotalShots);
                }
            }

            public void Set(short val)
            {
                Data.ClientShotCount = val;
                CheckAndSave();
            }

            public void Add(short val)
            {
                Data.ClientShotCount += val;
                CheckAndSave();
            }

            public void Update()
            {
                // One request is in flight at a time, as the service drops a second call. Each flag
                // is cleared only by that request's success or failure callback.
                if (_getRequestsQueue.Count > 0 && !_getRequestInProgress && !_addRequestInProgress)
                {
                    _getRequestInProgress = true;
                    var esn = _getRequestsQueue.Dequeue();
                    CallGetRequest(esn);
                }

                if (_addRequestsQueue.Count > 0 && !_addRequestInProgress && !_getRequestInProgress)
                {
                    _addRequestInProgress = true;
                    var addParams = _addRequestsQueue.Dequeue();
                    CallAddRequest(addParams);
                }

                if (_service != null)
                {
                    _service.Update();
                }
            }

            public void CompareWithServerData()
            {
                // Merging waits until a device is connected and its memory has been read from the
                // device. Otherwise the device count that CheckAndSave uses would not be current.
                if (!Instance.IsConnected || !Instance._isRequestToMMSServerCompleted)
                {
                    Instance.Service.Logger.Log("TotalShots. CompareWithServerData stops because : IsDeviceConnected=" + Instance.IsConnected + ", IsRequestToServerComplete=" + Instance._isRequestToMMSServerCompleted);
                    return;
                }

                if (_totalShotsServer.Count == 0)
                {
                    Instance.Service.Logger.Log("TotalShots. CompareWithServerData stops because count of server data = 0");
                    return;
                }

                foreach (var item in _totalShotsServer)
                {
                    Instance.Service.Logger.Log("TotalShots. CompareWithServerData start check for ESN = " + item.Key);
                    if (_totalShotsLocal.ContainsKey(item.Key))
                    {
                        Instance.Service.Logger.Log("TotalShots. CompareWithServerData - local data with ESN " + item.Key + " is available");
                        TotalShotsData total = _totalShotsLocal[item.Key];
                        bool isNeedAdd = false;

                        Instance.Service.Logger.Log("TotalShots. CompareWithServerData LocalData: DeviceShotsCount-"
                            + total.DeviceShotCount + ", DeviceShotsDate-" + total.DeviceShotCountDate.ToString("G") + ", ClientShotsCount-" + total.ClientShotCount
                            + ", ClientShotsDate-" + total.ClientShotCountDate.ToString("G"));

                        Instance.Service.Logger.Log("TotalShots. CompareWithServerData ServerData: DeviceShotsCount-"
                            + item.Value.DeviceShotCount + ", DeviceShotsDate-" + item.Value.DeviceShotCountDate.ToString("G") + ", ClientShotsCount-" + item.Value.ClientShotCount
                            + ", ClientShotsDate-" + item.Value.ClientShotCountDate.ToString("G"));

                        // For each of the two counts, the higher value wins and a tie takes the
                        // server value. If either local count is ahead, the local state is sent
                        // back to the service once.
                        if (item.Value.DeviceShotCount >= total.DeviceShotCount)
                        {
                            total.DeviceShotCount = item.Value.DeviceShotCount;
                            total.DeviceShotCountDate = item.Value.DeviceShotCountDate;
                        }
                        else
                        {
                            isNeedAdd = true;
                        }

                        if (item.Value.ClientShotCount >= total.ClientShotCount)
                        {
                            total.ClientShotCount = item.Value.ClientShotCount;
                            total.ClientShotCountDate = item.Value.ClientShotCountDate;
                        }
                        else
                        {
                            isNeedAdd = true;
                        }

                        if (isNeedAdd)
                        {
                                Instance.Service.Logger.Log("TotalShots. CompareWithServerData - start MakeAddRequest");
                                MakeAddRequest();
                        }
                    } else
                    {
                        Instance.Service.Logger.Log("TotalShots. CompareWithServerData - local data with ESN " + item.Key +" is not available. Just add to local");

                        Instance.Service.Logger.Log("TotalShots. CompareWithServerData ServerData: DeviceShotsCount-"
                            + item.Value.DeviceShotCount + ", DeviceShotsDate-" + item.Value.DeviceShotCountDate.ToString("G") + ", ClientShotsCount-" + item.Value.ClientShotCount
                            + ", ClientShotsDate-" + item.Value.ClientShotCountDate.ToString("G"));

                        // The object from the server map goes into the local map as is. This is
                        // safe only because the server map is cleared right after the loop.
                        _totalShotsLocal.Add(item.Key, item.Value);
                    }
                }

                // Cleared so the same server record is not merged again on a later call.
                _totalShotsServer.Clear();
                CheckAndSave();
            }

            private void CheckAndSave()
            {
                int deviceTotalShots = Instance._device.currentMMSData.TotalShotsTaken;
                int difBetwClientAndDeviceShots = Data.ClientShotCount - deviceTotalShots;
                DateTime curDate = DateTime.Now.ToLocalTime();
                // Measured against the previous save date, so this must run before line 554
                // overwrites that date with the current time.
                int differenceBetweenDeviceShotDaysAndCurr = (curDate - Data.ClientShotCountDate).Days;
                // Every call restamps the client date, even when nothing goes to the device or the
                // service.
                Data.ClientShotCountDate = curDate;
                // Saves to device memory and the service once the client count is 250 or more
                // shots ahead of the device count, or the last save is 15 or more days old.
                // Example: client 1300, device 1000 gives a difference of 300, so it saves.
                if (difBetwClientAndDeviceShots >= TotalShotsTreshold || differenceBetweenDeviceShotDaysAndCurr >= TotalShotsTresholdDays) //Save if 250 shots OR 15 days
                {
                    Instance.Service.Logger.Log("TotalShots. Updating MMS. TotalShots = " + Data.ClientShotCount + ", TotalShotsDate = " + curDate.ToString("G"));
                    Instance.CurrentDeviceMMSData.TotalShotsTaken = Data.ClientShotCount;
                    Instance.CurrentDeviceMMSData.TotalShotsTakenLastUpdatedDate = curDate;
                    Instance.Service.Logger.Log("TotalShots. MMS after update: \n" + Instance.CurrentDeviceMMSData);
                    Instance.IsNeedWriteMMSToDevice = true;

                    // After a push to device memory, the local device count matches the client
                    // count, so the next difference starts again from zero.
                    Data.DeviceShotCount = Data.ClientShotCount;
                    Data.DeviceShotCountDate = curDate;

                    MakeAddRequest();
                }

                Serialize();
                Instance.Service.Logger.Log("TotalShots after serialize: " + Instance.Service.Saver.GetString(TotalShotsKey));
            }

            void CallGetRequest(string esn)
            {
                _service.CallGet(DevKey, esn, 
                    ServiceGetRequestResultCallback,
                    ServiceGetRequestFailAction);
            }

            void CallAddRequest(string addParams)
            {
                _service.CallAdd(DevKey, addParams,
                    ServiceAddRequestResultCallback,
                    ServiceAddRequestFailAction);
            }

            void ServiceGetRequestFailAction()
            {
                Instance.Service.Logger.Log("Total Shots Counter Get Request Failed!");
                // When the fetch fails while a device is connected, the client count falls back to
                // the value in device memory.
                if (Instance.IsConnected)
                {
                    Data.ClientShotCount = Instance.CurrentDeviceMMSData.TotalShotsTaken;
                    Data.ClientShotCountDate = Instance.CurrentDeviceMMSData.TotalShotsTakenLastUpdatedDate;
                }
                _getRequestInProgress = false;
            }

            /// <summary>
            /// The flag is cleared first, so an early return or a parse failure still lets the next
            /// queued request go out.
            /// </summary>
            void ServiceGetRequestResultCallback(string data)
            {
                _getRequestInProgress = false;
                if (string.IsNullOrEmpty(data))
                {
                    return;
                }

                try
                {
                    var jsonParser = new JSONObject(data);
                    string status = jsonParser.GetField("status").str;
                    if (status.Equals("error"))
                    {
                        float code = jsonParser.GetField("code").n;
                        string errMessage = jsonParser.GetField("message").str;
                        Instance.Service.Logger.Log(string.Format("Total Shots Service request error: code={0}, status={1}, message={2}", code, status, errMessage));
                        return;
                    }

                    var dataField = jsonParser.GetField("data").GetField("data");
                    var colsList = new List<string>();
                    foreach (JSONObject colJsonObject in dataField.GetField("COLUMNS").list)
                    {
                        colsList.Add(colJsonObject.str);
                    }

                    var valsListObject = dataField.GetField("DATA").list;
                    if (valsListObject.Count > 0)
                    {
                        var valList = new List<string>();
                        foreach (JSONObject valObject in valsListObject[0].list)
                        {
                            valList.Add(valObject.str);
                        }

                        // Fields are looked up by column name. A missing column makes IndexOf
                        // return -1, the indexer throws, and the catch below logs it.
                        var esn = valList[colsList.IndexOf("esn")];
                        var deviceShotCount = valList[colsList.IndexOf("deviceShotCount")];
                        var deviceShotCountDate = valList[colsList.IndexOf("deviceShotCountDate")];
                        var clientShotCount = valList[colsList.IndexOf("clientShotCount")];
                        // The column name is lower-case "clientshotCountDate", unlike the field
                        // name that MakeAddRequest sends.
                        var clientShotCountDate = valList[colsList.IndexOf("clientshotCountDate")];
                        var clientDate = valList[colsList.IndexOf("clientDate")];
                        var clientGuid = valList[colsList.IndexOf("clientUuid")];
                        
                        Instance.Service.Logger.Log(string.Format("Total Shots Counter Get Request Success! Data: esn={0}, deviceShotCount={1}, deviceShotCountDate={2}, clientShotCount={3}, clientshotCountDate={4}, clientDate={5}, clientUuid={6}",
                            esn, deviceShotCount, deviceShotCountDate, clientShotCount, clientShotCountDate, clientDate, clientGuid));
                        Instance.Service.Logger.Log(string.Format("TotalShotsCounter local data: esn={0}, deviceShotCount={1}, deviceShotCountDate={2}, clientShotCount={3}, clientshotCountDate={4}, clientUuid={5}",
                            Instance.lastActiveEsn, Instance._device.currentMMSData.TotalShotsTaken, Instance._device.currentMMSData.TotalShotsTakenLastUpdatedDate, Data.ClientShotCount, Data.ClientShotCountDate.ToString("G"), Instance._clientGuid));

                        // Counts are short, so a value above 32767 fails to parse and ends up in
                        // the catch below.
                        short dShCount = short.Parse(deviceShotCount);
                        DateTime dShCDate = DateTime.Parse(deviceShotCountDate);
                        short cShCount = short.Parse(clientShotCount);
                        DateTime cShCDate = DateTime.Parse(clientShotCountDate);
                        DateTime cDate = DateTime.Parse(clientDate);

                        // Keeps only the latest record per ESN before merging.
                        if (_totalShotsServer.ContainsKey(esn))
                        {
                            _totalShotsServer.Remove(esn);
                        }
                        _totalShotsServer.Add(esn, new TotalShotsData { DeviceShotCount = dShCount, DeviceShotCountDate = dShCDate, ClientShotCount = cShCount, ClientShotCountDate = cShCDate });
                        CompareWithServerData();
                    }
                    else if (Instance.IsConnected)
                    { //if there are no records of esn in server than we should set total shots from mms!
                        Instance.Service.Logger.Log("Total shots for esn " + Instance.lastActiveEsn + " was not found. Used counter from device!");
                        Data.ClientShotCount = Instance.CurrentDeviceMMSData.TotalShotsTaken;
                        Data.ClientShotCountDate = Instance.CurrentDeviceMMSData.TotalShotsTakenLastUpdatedDate;
                        MakeAddRequest();
                    }
                }
                catch (Exception ex)
                {
                    Instance.Service.Logger.LogError("Exception in TotalShotsCounter during parsing response. Error = " + ex.Message);
                    Instance.Service.Logger.LogError("Response: " + data);
                }
            }

            void ServiceAddRequestFailAction()
            {
                Instance.Service.Logger.Log("Total Shots Counter Add Request Failed!");
                _addRequestInProgress = false;
            }

            void ServiceAddRequestResultCallback(string data)
            {
                _addRequestInProgress = false;
                if (string.IsNullOrEmpty(data))
                {
                    return;
                }
                try
                {
                    var jsonParser = new JSONObject(data);
                    string status = jsonParser.GetField("status").str;

                    if (status.Equals("error"))
                    {
                        float code = jsonParser.GetField("code").n;
                        string errMessage = jsonParser.GetField("message").str;
                        Instance.Service.Logger.Log(string.Format("Total Shots Service request error: code={0}, status={1}, message={2}", code, status, errMessage));
                        return;
                    }

                    Instance.Service.Logger.Log("Total Shots Counter Add Request Success! Counter = " + Data.ClientShotCount);
                }
                catch (Exception ex)
                {
                    Instance.Service.Logger.LogError("Exception in TotalShotsCounter during parsing response. Error = " + ex.Message);
                    Instance.Service.Logger.LogError("Response: " + data);
                }
            }

            void MakeAddRequest()
            {
                var request = new JSONObject();
                var dataToSend = new JSONObject();
                dataToSend.AddField("esn", Instance.lastActiveEsn);
                // The counts are cast to int so they are written as JSON numbers.
                dataToSend.AddField("deviceShotCount", (int)Instance._device.currentMMSData.TotalShotsTaken);
                dataToSend.AddField("deviceShotCountDate", Instance._device.currentMMSData.TotalShotsTakenLastUpdatedDate.ToString("G"));
                dataToSend.AddField("clientShotCount", (int)Data.ClientShotCount);
                dataToSend.AddField("clientShotCountDate", Data.ClientShotCountDate.ToString("G"));
                dataToSend.AddField("clientDate", DateTime.Now.ToLocalTime().ToString("G"));
                dataToSend.AddField("clientUuid", Instance._clientGuid);

                request.AddField("data", dataToSend);
                // The JSON is URL-escaped before it is queued, and Update sends it later.
                string requestEnc = Uri.EscapeDataString((request).ToString());
                _addRequestsQueue.Enqueue(requestEnc);
            }

            void Deserialize()
            {
                // A missing or empty stored value is treated as a first run; see the else branch.
                string json = Instance.Service.Saver.GetString(TotalShotsKey, string.Empty);
                Instance.Service.Logger.Log("TotalShots. Deserialized: " + json);
                if (!string.IsNullOrEmpty(json))
                {
                    _totalShotsLocal = new Dictionary<string, TotalShotsData>();
                    var jsonParser = new JSONObject(json);
                    var dictStrStr = jsonParser.ToDictionary();
                    Instance.Service.Logger.Log("TotalShots. Deserialized to dictionary with elements =  " + dictStrStr.Count);
                    foreach (var item in dictStrStr)
                    {
                        var jsonPars = new JSONObject(item.Value);
                        // The stored keys, such as deviceTotalShots, differ from the names the
                        // service uses. Numbers are stored as floats and truncated to short.
                        var deviceTotalShots = (short)jsonPars["deviceTotalShots"].n;
                        var deviceTotalShotsDate = DateTime.Parse(jsonPars["deviceTotalShotsDate"].str);
                        var clientTotalShots = (short)jsonPars["clientTotalShots"].n;
                        var clientTotalShotsDate = DateTime.Parse(jsonPars["clientTotalShotsDate"].str);

                        TotalShotsData tsData = new TotalShotsData { DeviceShotCount = deviceTotalShots, DeviceShotCountDate = deviceTotalShotsDate, ClientShotCount = clientTotalShots, ClientShotCountDate = clientTotalShotsDate };
                        _totalShotsLocal.Add(item.Key, tsData);
                    }
                }
                else
                {
                    _totalShotsLocal = new Dictionary<string, TotalShotsData>();
                    var isConnected = Instance.IsConnected;
                    // With no device connected, the counts start at 0 and the date at 1970-01-01.
                    // That makes the day difference in CheckAndSave at least 15, so the first save
                    // always goes through.
                    short deviceShotCount = isConnected ? Instance.TotalShotsTaken : (short)0;
                    DateTime deviceShotCountDate = isConnected ? Instance.TotalShotsLastSaveDate : new DateTime(1970, 1, 1);
                    _totalShotsLocal.Add(Instance.lastActiveEsn, new TotalShotsData { DeviceShotCount = deviceShotCount, DeviceShotCountDate = deviceShotCountDate,
                        ClientShotCount = deviceShotCount, ClientShotCountDate = deviceShotCountDate});
                }
            }
        }
    }
}
