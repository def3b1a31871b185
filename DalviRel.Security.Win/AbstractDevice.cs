/*
 * Base type for the unit the security wrapper drives, nested in SecurityWrapper. It declares the
 * shot result codes, the state a unit keeps between frames, one event per unit notification and
 * the abstract operations a concrete unit must supply. Each event's add and remove go to a
 * protected invoker field, so a subclass raises an event by calling that invoker directly; Device
 * does this from its per-frame Update. The static initialised flag is shared by every unit
 * instance, and OnApplicationQuit clears it.
 */
using System;
using System.Collections.Generic;
using DalviRel.Security;

namespace DalviRel.Security.Win
{
    public partial class SecurityWrapper
    {
        /// <summary>
        /// Values are set explicitly, so reordering the members keeps each name's number; 0 is
        /// success and the others name which confidence check did not pass.
        /// </summary>
        public enum ShotErrorType
        {
            SHOT_SUCCESS = 0,
            SHOT_TOTAL_SPEED_CONFIDENCE_NOT_VALID = 1,
            SHOT_LAUNCH_ANGLE_CONFIDENCE_NOT_VALID = 2,
            SHOT_HORIZONTAL_ANGLE_CONFIDENCE_NOT_VALID = 3,
            SHOT_MEASUREMENT_CONFIDENCE_NOT_VALID = 4
        };

        /// <summary>
        /// The unit the wrapper talks to: the real one (Device) or the DeviceEmulator. Each event
        /// adds to its invoker, which starts with an empty handler, so raising an event with no
        /// listener is safe.
        /// </summary>
        public abstract class AbstractDevice
        {
            internal const string sNoESN = "NO_ESN";

            /// <summary>
            /// Static, so one flag covers every instance of every subclass: once any unit has
            /// initialised, Device.initRIPEHelper skips initialisation for all of them, and
            /// Device.Update does nothing while the flag is false.
            /// </summary>
            protected static bool m_initialized;

            /// <summary>
            /// Replaced with a fresh object by Device.Start and then filled by SetMMSDataObject.
            /// </summary>
            public MMSData currentMMSData;

            protected RIPEMMSData m_RIPEMMSData;
            /// <summary>
            /// The state polled on the previous frame; Device.Update compares each new poll against
            /// it so events fire only on changes, and ResetRipeValues zeroes its speed and spin
            /// flags.
            /// </summary>
            protected RIPEHelperState m_RIPEState;
            /// <summary>
            /// Unknown after Device.Start, and set to NoErrors when the unit disconnects.
            /// </summary>
            protected ErrorWarningCodes bErrorWarningCodes;
            /// <summary>
            /// Set by Device.Update whenever a poll shows a trigger, and cleared only by
            /// setTriggersFalse.
            /// </summary>
            protected bool inTriggerSequence;
            /// <summary>
            /// True only while the native init call inside Device.initRIPEHelper is running.
            /// </summary>
            protected bool inittingRIPE;
            /// <summary>
            /// Holds whether the native side returned 1 when handedness was last set, not simply
            /// the value requested.
            /// </summary>
            protected bool m_shotHandednessIsLefty;
            /// <summary>
            /// Set when spin data arrives and cleared by ResetRipeValues.
            /// </summary>
            protected bool m_hasLaunchedShot;
            protected Action<int> recievePing;

            /// <summary>
            /// Protected so subclasses raise events by invoking these fields; the accessors below
            /// only add and remove handlers on them, and removing a handler that was never added
            /// leaves the invoker unchanged.
            /// </summary>
            protected Action<ShotErrorType> OnShotStateInvoker = delegate { };
            protected Action<RIPEHelperState> OnShotReadyInvoker = delegate { };
            protected Action<RIPEHelperState> OnShotDiscardedInvoker = delegate { };
            protected Action<RIPESpeedParamsType> OnSpeedReadyInvoker = delegate { };
            protected Action<RIPESpinParamsType> OnSpinReadyInvoker = delegate { };
            protected Action OnMMSDataReadyInvoker = delegate { };
            protected Action OnInitMMSDataReadyInvoker = delegate { };
            protected Action OnDeviceConnectedInvoker = delegate { };
            protected Action OnDeviceDisconnectedInvoker = delegate { };
            protected Action OnDeviceFWUpgradeStartedInvoker = delegate { };
            protected Action OnDeviceFWUpgradeEndedInvoker = delegate { };
            protected Action OnTriggerDetectedInvoker = delegate { };
            protected Action<RIPEBoxParamsType> OnBoxStatusUpdateInvoker = delegate { };
            protected Action OnDeviceReadyInvoker = delegate { };
            protected Action OnDeviceArmedInvoker = delegate { };
            protected Action<ShotMode> OnShotModeChangedInvoker = delegate { };

            /// <summary>
            /// Virtual so a subclass can store handlers elsewhere; one that does must also raise
            /// through that storage, because the base invokers would then keep only their empty
            /// handler.
            /// </summary>
            public virtual event Action<ShotErrorType> OnShotState
            {
                add { OnShotStateInvoker += value; }
                remove { OnShotStateInvoker -= value; }
            }

            public virtual event Action<RIPEHelperState> OnShotReady
            {
                add { OnShotReadyInvoker += value; }
                remove { OnShotReadyInvoker -= value; }
            }

            public virtual event Action<RIPEHelperState> OnShotDiscarded
            {
                add { OnShotDiscardedInvoker += value; }
                remove { OnShotDiscardedInvoker -= value; }
            }

            public virtual event Action<RIPESpeedParamsType> OnSpeedReady
            {
                add { OnSpeedReadyInvoker += value; }
                remove { OnSpeedReadyInvoker -= value; }
            }

            public virtual event Action<RIPESpinParamsType> OnSpinReady
            {
                add { OnSpinReadyInvoker += value; }
                remove { OnSpinReadyInvoker -= value; }
            }

            public virtual event Action OnMMSDataReady
            {
                add { OnMMSDataReadyInvoker += value; }
                remove { OnMMSDataReadyInvoker -= value; }
            }

            public virtual event Action OnInitMMSDataReady
            {
                add { OnInitMMSDataReadyInvoker += value; }
                remove { OnInitMMSDataReadyInvoker -= value; }
            }

            public virtual event Action OnDeviceConnected
            {
                add { OnDeviceConnectedInvoker += value; }
                remove { OnDeviceConnectedInvoker -= value; }
            }

            public virtual event Action OnDeviceDisconnected
            {
                add { OnDeviceDisconnectedInvoker += value; }
                remove { OnDeviceDisconnectedInvoker -= value; }
            }

            public virtual event Action OnDeviceFWUpgradeStarted
            {
                add { OnDeviceFWUpgradeStartedInvoker += value; }
                remove { OnDeviceFWUpgradeStartedInvoker -= value; }
            }

            public virtual event Action OnDeviceFWUpgradeEnded
            {
                add { OnDeviceFWUpgradeEndedInvoker += value; }
                remove { OnDeviceFWUpgradeEndedInvoker -= value; }
            }

            public virtual event Action OnTriggerDetected
            {
                add { OnTriggerDetectedInvoker += value; }
                remove { OnTriggerDetectedInvoker -= value; }
            }

            public virtual event Action<RIPEBoxParamsType> OnBoxStatusUpdate
            {
                add { OnBoxStatusUpdateInvoker += value; }
                remove { OnBoxStatusUpdateInvoker -= value; }
            }

            public virtual event Action OnDeviceReady
            {
                add { OnDeviceReadyInvoker += value; }
                remove { OnDeviceReadyInvoker -= value; }
            }

            public virtual event Action OnDeviceArmed
            {
                add { OnDeviceArmedInvoker += value; }
                remove { OnDeviceArmedInvoker -= value; }
            }

            public virtual event Action<ShotMode> OnShotModeChanged
            {
                add { OnShotModeChangedInvoker += value; }
                remove { OnShotModeChangedInvoker -= value; }
            }

            /// <summary>
            /// Lifecycle hooks a host forwards: Device.Start wires callbacks and initialises,
            /// Device.Update runs each frame, and Device leaves OnDisable and OnApplicationPause
            /// empty.
            /// </summary>
            public abstract void Start();
            public abstract void Update();
            public abstract void OnDisable();
            public abstract void OnApplicationPause(bool pauseStatus);

            /// <summary>
            /// Ends the session with the unit, so a later Start initialises it again.
            /// </summary>
            public virtual void OnApplicationQuit()
            {
                // Device calls this after its own native shutdown; an override that skips base
                // leaves the static flag set, so a later Start would skip initialisation.
                m_initialized = false;
            }

            /// <summary>
            /// Device.Update calls setTriggersFalse and ResetRipeValues after each completed shot,
            /// so the next shot starts from cleared flags.
            /// </summary>
            public abstract void setTriggersFalse();
            public abstract RIPEErrType SendBoxCommand(RIPEBoxCmdType typeOfCommand);
            public abstract List<RIPECommBoxDataParamsType> GetDevices();
            public abstract void ConnectToDevice(string boxName);
            public abstract void UpdateDeviceHandedness(bool isLefty);
            public abstract bool IsBoxInApMode();
            public abstract bool BatteryIsCharging();
            public abstract float BatteryPercent();
            public abstract void ForceConnectAP();
            public abstract void UpdateFirmware();
            public abstract bool IsFWUpgradeAvailable();
            public abstract void SetAlignmentMode(bool on);
            /// <summary>
            /// initRIPEHelper runs from Start and calls ActionAfterDiscover only after a successful
            /// init.
            /// </summary>
            protected abstract void initRIPEHelper();
            protected abstract void ActionAfterDiscover();
            /// <summary>
            /// Results come back either through an out error code or through the complete and fail
            /// callbacks, depending on the method.
            /// </summary>
            public abstract void ConnectWiFi(string ssid, string pass, int encryption, out RIPEErrType errorHandle);
            public abstract void ConnectAP(out RIPEErrType errorHandle);
            public abstract void GetMMSData(Action<RIPEErrType> completeAction, Action<RIPEErrType> failAction);
            public abstract void SetMMSData(string data, Action<RIPEErrType> completeAction, Action<RIPEErrType> failAction);
            public abstract int SetMMSDataToCache(string data);
            public abstract string GetSerial();
            public abstract string GetFWVersion();
            public abstract bool IsConnected();
            public abstract bool IsEventRecieved(RIPEEventType ripeEvent);
            public abstract void ResetRipeValues();
            public abstract void SetMMSDataObject(string data);
            public abstract void UnityRipeCallback(string eventNumStr);
        }
    }
}
