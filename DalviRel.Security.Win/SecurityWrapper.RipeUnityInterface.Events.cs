/*
 * Turns events from the launch unit's native library into state on a nested interface object.
 * Events arrive either as native callbacks that carry a GCHandle pointer to the object, or as
 * decimal event-number text. Both paths end in HandleRipeEvent, which first runs the registered
 * listeners and records the event. It then updates connection, shot and firmware flags and reads
 * speed, spin or status data through native calls. Discovery runs from StartDiscover until the
 * list-ready event, which rebuilds the device list and may auto-connect to the first box. Box
 * commands go through SendBoxCommand, which refuses them until the device-ready event and raises
 * mode and arm callbacks on success.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace DalviRel.Security.Win
{
    public partial class SecurityWrapper
    {
        public partial class RipeUnityInterface
        {
            /// <summary>
            /// Maps box name to node ID; rebuilt on every handled discovery list and read by
            /// ConnectToDevice.
            /// </summary>
            private readonly Dictionary<string, uint> _boxesDic = new Dictionary<string, uint>();
            /// <summary>
            /// Discovered boxes in list order; GetDevices hands out a copy.
            /// </summary>
            private readonly List<RIPECommBoxDataParamsType> _boxesList = new List<RIPECommBoxDataParamsType>();
            
            #region Listeners

            /// <summary>
            /// Works on ObjRef, not on this: RipeUnityEventHandler passes itself, and the native
            /// callback passes the object behind its handle.
            /// </summary>
            public void HandleRipeEvent(RipeUnityInterface ObjRef, RIPEEventType latestEvent)
            {
                // Listeners run before anything below, so they see the flags and data as they were
                // before this event.
                ObjRef.RunListeners(latestEvent);
                var result = RIPEErrType.RIPE_ERR_SUCCESS;

                if (latestEvent != RIPEEventType.RIPE_EVT_DATA_ACTUALBOXSTATUSREADY)
                {
                    ObjRef.localDebugMsg("parsing ripe commands " + latestEvent);
                }
                // Kept for RIPEHelperReturnCurrentEvent.
                ObjRef.m_Event = latestEvent;
                
                switch (latestEvent) 
				{
                    ///////////////////
				case RIPEEventType.RIPE_EVT_CONNECTED:
                        SecurityWrapper.Instance.Service.Logger.Log("Connected");
                        // AP mode stays -1 until the first status event copies the box's value in.
                        ObjRef.m_boxAPModeState = -1;
						ObjRef.isBoxConnected = true;
						// With the pending connect cleared, and the connected flag cleared again
						// on loss, a later discovery list can start a new connect.
						ObjRef._connectingInProgress = false;

					break;			
					///////////////////
				case RIPEEventType.RIPE_EVT_CONNECTIONLOST:	
						ObjRef.isBoxConnected = false;
						
					break;

					///////////////////
				case RIPEEventType.RIPE_EVT_DATA_ACTUALBOXSTATUSREADY:

					// Fills m_boxParams by reference; the AP mode is copied out and the whole
					// status is passed to OnBoxStatusUpdate.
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
                        // A new trigger clears both readiness flags, so speed and spin seen as
                        // ready belong to this shot; the trigger flag stays set until spin data
                        // arrives.
                        ObjRef.m_shotCounter++;
                        ObjRef.isTriggerDetected = true;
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

                        // Speed is marked ready only after its data has been read into
                        // m_speedParams.
                        ObjRef.isSpeedReady = true;
						break;			


				case RIPEEventType.RIPE_EVT_DATA_SPINREADYv2 :
                        result = RIPEGetSpinReadyData(ObjRef.RipeHandle, ref ObjRef.m_spinParams);

                        // With auto arm on, the box is re-armed before this shot's spin is
                        // flagged, subject to SendBoxCommand's readiness check.
                        if (SecurityWrapper.Instance.Service.Options.AutoArm)
                        {
                            ObjRef.SendBoxCommand(RIPEBoxCmdType.RIPE_BOXCMD_ARM);
                        }

                        SecurityWrapper.Instance.Service.Logger.Log(string.Format("Speed params: backSpin={0}, sideSpin={1}, spinAxis={2}, totalSpin={3}, measurementConfidence={4}",
                            ObjRef.m_spinParams.backSpin, ObjRef.m_spinParams.sideSpin, ObjRef.m_spinParams.spinAxis, ObjRef.m_spinParams.totalSpin, ObjRef.m_spinParams.measurementConfidence));

                        // Spin data ends a shot: spin becomes ready and the trigger flag is
                        // cleared.
                        ObjRef.isSpinReady = true;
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
                    result = RIPEGetDiscoveredBoxList(ObjRef.RipeHandle, ref ObjRef.m_pboxHeadNode);//get box list head node
                    ObjRef.GetAllAvailableDevices(ObjRef.m_pboxHeadNode);

                    ObjRef.m_pboxNextNode = ObjRef.m_pboxHeadNode;
                    // A result other than 1 means the head node exists. With a box present and
                    // auto connection on, the first box in the list is connected; otherwise
                    // discovery is started again.
                    if (RIPEIsNodeNULL(ObjRef.m_pboxNextNode) != 1 && SecurityWrapper.Instance.Service.Options.AutoConnection) //if we are at least have one available box
                    {
                        RIPEGetBoxData(ObjRef.m_pboxNextNode, ref ObjRef.m_boxData);
                        ObjRef.nodeID = RIPEGetBoxNodeID(ObjRef.m_pboxNextNode);
                        
                        SecurityWrapper.Instance.Service.Logger.Log("Head node from RIPEGetBoxNodeID: " + ObjRef.nodeID);

						// Set before RIPEBoxConnect so that lists arriving meanwhile are ignored;
						// the connected event clears it. The upgrade flag is reset for the newly
						// chosen box.
						ObjRef._connectingInProgress = true;
                        ObjRef.IsFWUpgradeAvailable = false;
                        
							
                        result = RIPEBoxConnect(ObjRef.RipeHandle, ObjRef.nodeID);
                        ObjRef.localDebugMsg("try to connect, result:" + result);
                    }
                    else
                    {                        
                        ObjRef.localDebugMsg("try to discover");
                        // Called directly, so isDiscoveryInProgress stays false for this round and
                        // StartDiscover may still start another.
                        result = RIPEDiscover(ObjRef.RipeHandle);
                    }					
					break;					
										

					///////////////////
				case RIPEEventType.RIPE_EVT_DEVICEREADY:
                    // Set before OnDeviceReady so its handlers, and the auto arm below, can
                    // already send commands.
                    ObjRef._isBoxReadyToReceiveCommands = true;
                    ObjRef.OnDeviceReady();
                        if (SecurityWrapper.Instance.Service.Options.AutoArm)
                        {
                            result = ObjRef.SendBoxCommand(RIPEBoxCmdType.RIPE_BOXCMD_ARM);
                        }

                        ObjRef.isTriggerDetected = false;
						break;							


					///////////////////
				case RIPEEventType.RIPE_EVT_OTA_UPDATE_AVAILABLE:

					SecurityWrapper.Instance.Service.Logger.Log("FW is available");
                    ObjRef.IsFWUpgradeAvailable = true;

						// Sent straight through the native call, so SendBoxCommand's readiness
						// check and callbacks are not involved. Success here means the call
						// returned success; the upgrade's outcome arrives later as a success or
						// failed event.
						result = RIPESendBoxCommand(ObjRef.RipeHandle, RIPEBoxCmdType.RIPE_BOXCMD_UPGRADEFIRMWARE);
						if(result == RIPEErrType.RIPE_ERR_SUCCESS)
						{
							SecurityWrapper.Instance.Service.Logger.Log("FW was updated") ;
						}

					break;			




					///////////////////
				case RIPEEventType.RIPE_EVT_UPGRADEFIRMWARE_SUCCESS:										
				// Either outcome restarts discovery, but only while still connected and with no
				// discovery already running.
				case RIPEEventType.RIPE_EVT_UPGRADEFIRMWARE_FAILED:
                    SecurityWrapper.Instance.Service.Logger.Log("FW upgrade ended. Result: " + latestEvent);
                        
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
            /// handle is a GCHandle turned into an IntPtr; its Target is the interface object the
            /// event belongs to, and HandleRipeEvent is applied to that object.
            /// </summary>
            public void RipeEventHandler(IntPtr handle, RIPEEventType latestEvent)
            {
                GCHandle gch = GCHandle.FromIntPtr(handle);
                RipeUnityInterface ObjRef = (RipeUnityInterface)gch.Target;
                HandleRipeEvent(ObjRef, latestEvent);
            }

            public void RipeUnityEventHandler(string eventNumberStr)
            {
				Int32 eventNumber;
				// The text must be a decimal number. Any number is cast, and values the enum does
				// not define reach the default case; text that does not parse is logged and
				// dropped.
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
            /// Both collections are cleared first, so they hold only the latest list. The walk
            /// follows RIPEGetNextNode until RIPEIsNodeNULL returns non-zero, and a null head
            /// leaves both empty.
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
                // A new list, so callers cannot change the stored discovery results.
                var devices = new List<RIPECommBoxDataParamsType>(_boxesList);
                return devices;
            }

            public void ConnectToDevice(string boxName)
            {
                // Names come from the last handled discovery list; an unknown name does nothing.
                if (_boxesDic.ContainsKey(boxName))
                {
                    SecurityWrapper.Instance.Service.Logger.Log("Manually connect to device with ID: " + _boxesDic[boxName] + " and name " + boxName);
                    // Set before connecting so discovery lists are ignored until the connected
                    // event.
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
                // The result is only logged; the flag stays set until a list-ready event arrives,
                // whatever the call returns.
                var result = RIPEDiscover(RipeHandle);
                localDebugMsg("RIPEDiscover returned : " + result);
            }

            public int RIPEHelperReturnCurrentEvent()
			{					
				// Cast of the last event recorded by HandleRipeEvent.
				return (int) m_Event;
			}

            public void StartRifFile()
            {
            }

            #endregion

            #region Private Methods

            public void localDebugMsg(object msg)
            {
                // Every message gets the +++ prefix before going to the service logger.
                SecurityWrapper.Instance.Service.Logger.Log("+++" + msg);
            }

            public RIPEErrType alignmentModeToggle(bool alignmentOn)
            {
                // True sends the alignment command and false the command that clears it; both go
                // through SendBoxCommand's readiness check.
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
                // The password is set only when the encryption type is not none.
                if (encryption != RIPEEncryptionType.RIPE_ENCRYPTIONTYPE_NONE)
                {
                    newNetworkConfig.password = pass;
                }


                // The order is default config, then the network config, then the push of settings
                // to the box; only the last command's result is returned.
                SendBoxCommand(RIPEBoxCmdType.RIPE_BOXCMD_DEFAULTCONFIG);
                RIPEBoxSetNetworkConfig(RipeHandle, ref newNetworkConfig);
                return SendBoxCommand(RIPEBoxCmdType.RIPE_BOXCMD_SETTINGSTOBOX);
            }

            public RIPEBoxStaticParamsType getStaticParams()
            {
                RIPEBoxStaticParamsType staticParams = new RIPEBoxStaticParamsType();

                // When not connected, the new, unfilled value is returned.
                if (IsBoxConnected())
                {
                    RIPEGetBoxStaticData(RipeHandle, ref staticParams);
                }

                return staticParams;
            }

            public void RIPEHelperGetBoxParams(out RIPEHelperBoxParams state)
            {
                // Copies six status fields from the last status event; chargingState is cast to
                // int.
                state.batteryPercent = m_boxParams.batteryPercent;
                state.boxRoll = m_boxParams.boxRoll;
                state.boxTilt = m_boxParams.boxTilt;
                state.chargingState = (int) m_boxParams.chargingState;
                state.isBoxInAPMode = m_boxParams.isBoxInAPMode;
                state.rssiLevel = m_boxParams.rssiLevel;
            }

            /// <summary>
            /// Each callback starts with an empty handler, so it can be invoked with no subscribers
            /// and no null check.
            /// </summary>
            public System.Action OnTriggerDetected = delegate { };
            public System.Action<RIPEBoxParamsType> OnBoxStatusUpdate = delegate { };
            public System.Action OnDeviceReady = delegate { };
            public System.Action<ShotMode> OnShotModeChanged = delegate { };
            public System.Action OnDeviceArmed = delegate { };

            public RIPEErrType SendBoxCommand(RIPEBoxCmdType cmdType)
            {
                // Until the device-ready event, every command is refused with an invalid device
                // state result and no native call is made.
                if (!_isBoxReadyToReceiveCommands) 
                {
                    SecurityWrapper.Instance.Service.Logger.LogWarning("Device is not ready to receive box commands, please wait and try again.");
                    return RIPEErrType.RIPE_ERR_INVALID_DEVICE_STATE;
                }

                var result = RIPESendBoxCommand(RipeHandle, cmdType);
                // On success, chip and club commands raise OnShotModeChanged with the matching
                // mode, and arm raises OnDeviceArmed; other commands only return the result.
                switch (cmdType)
                {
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
    }
}
