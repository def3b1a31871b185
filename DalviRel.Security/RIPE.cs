/*
 * Declares the codes and structures exchanged with the native device library. The enums give
 * result, event, command, encryption and mode codes, with older lower-case names kept as aliases
 * of the same numbers. ReturnErrorByIntCode maps a raw result number onto the result enum. The
 * structs marked Sequential fix their field order for marshaling, and their string fields are
 * inline fixed-size ANSI buffers. The structs without a layout attribute and the small enums at
 * the end are plain value holders.
 */
using System;
using System.Runtime.InteropServices;

namespace DalviRel.Security
{
    /// <summary>
    /// Result codes of the native device library. The lower-case names are the older names of the
    /// same values.
    /// </summary>
    public enum RIPEErrType
    {
        /// <summary>
        /// RIPE_OK, RIPE_ERR_SUCCESS and ripeErr_OK are one value, so a switch can use only one of
        /// them as a case label.
        /// </summary>
        RIPE_OK = 0,
        RIPE_ERR_SUCCESS = RIPE_OK,
        ripeErr_OK = RIPE_OK,
        RIPE_ERR_OTHER = 1,
        RIPE_ERR_INVALID_DEVICE_STATE = 2,
        /// <summary>
        /// The value 3 has only this name, with no upper-case counterpart.
        /// </summary>
        ripeErr_EquipmentNotInitialized = 3
    }

    public enum RIPEEventType
    {
        RIPE_EVT_CONNECTED = 1,
        RIPE_EVT_CONNECTIONLOST = 2,
        RIPE_EVT_DATA_ACTUALBOXSTATUSREADY = 3,
        RIPE_EVT_DATA_USERPERSISTENTDATA_READY = 4,
        RIPE_EVT_DATA_TRIGGERDETECTED = 5,
        RIPE_EVT_DATA_SPEEDREADY = 6,
        RIPE_EVT_DATA_SPINREADYv2 = 7,
        RIPE_EVT_DATA_DISCOVERLISTREADY = 8,
        RIPE_EVT_DEVICEREADY = 9,
        RIPE_EVT_OTA_UPDATE_AVAILABLE = 10,
        RIPE_EVT_UPGRADEFIRMWARE_SUCCESS = 11,
        RIPE_EVT_UPGRADEFIRMWARE_FAILED = 12,
        /// <summary>
        /// These alias 1 and 4, so testing either name matches the same incoming event.
        /// </summary>
        ripeEvt_BoxConnectionEstablished = RIPE_EVT_CONNECTED,
        ripeEvt_MMSDataReady = RIPE_EVT_DATA_USERPERSISTENTDATA_READY
    }

    public enum RIPEBoxCmdType
    {
        /// <summary>
        /// Box commands run from 1 to 8 and the UART commands from 20 to 29; the numbers 9 to 19
        /// have no name here.
        /// </summary>
        RIPE_BOXCMD_ARM = 1,
        RIPE_BOXCMD_CHIP = 2,
        RIPE_BOXCMD_CLUB = 3,
        RIPE_BOXCMD_ALIGNMENT = 4,
        RIPE_BOXCMD_CLEARALIGNMENT = 5,
        RIPE_BOXCMD_DEFAULTCONFIG = 6,
        RIPE_BOXCMD_SETTINGSTOBOX = 7,
        RIPE_BOXCMD_UPGRADEFIRMWARE = 8,
        RIPE_CMD_ARM_BOX_UART = 20,
        RIPE_CMD_DISARM_BOX_UART = 21,
        RIPE_CMD_SET_LEFT_HANDED_BOX_UART = 22,
        RIPE_CMD_SET_RIGHT_HANDED_BOX_UART = 23,
        RIPE_CMD_DEVICE_NETWORK_CONFIG_UART = 24,
        RIPE_CMD_GET_USERPERSISTENTDATA = 25,
        RIPE_CMD_STORE_USERPERSISTENTDATA = 26,
        RIPE_CMD_SET_GAMEMODE_NORMAL = 27,
        RIPE_CMD_SET_GAMEMODE_PUTTING = 28,
        RIPE_CMD_UPGRADE_FW = 29,
        /// <summary>
        /// Alias of 25.
        /// </summary>
        ripeBoxCmd_GetMMS = RIPE_CMD_GET_USERPERSISTENTDATA
    }

    public enum RIPEEncryptionType
    {
        RIPE_ENCRYPTIONTYPE_NONE = 0,
        RIPE_ENCRYPTIONTYPE_WEP = 1,
        RIPE_ENCRYPTIONTYPE_WPA = 2,
        RIPE_ENCRYPTIONTYPE_WPA2 = 3
    }

    public enum RIPEOperationModeType
    {
        RIPE_OPERATIONMODE_NORMAL = 0
    }

    public static class RIPE
    {
        /// <summary>
        /// Codes the library does not define are reported as RIPE_ERR_OTHER.
        /// </summary>
        public static RIPEErrType ReturnErrorByIntCode(int code)
        {
            // Checks the number against every declared value, aliases included. Example: 2 gives
            // RIPE_ERR_INVALID_DEVICE_STATE and 3 gives ripeErr_EquipmentNotInitialized. Both 7
            // and -1 give RIPE_ERR_OTHER, so the exact unknown number is lost.
            if (Enum.IsDefined(typeof(RIPEErrType), code))
            {
                return (RIPEErrType)code;
            }
            return RIPEErrType.RIPE_ERR_OTHER;
        }
    }

    /// <summary>
    /// Six 4-byte floats in this order make 24 bytes, and each measurement is followed by its
    /// confidence.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RIPESpeedParamsType
    {
        public float totalSpeed;
        public float totalSpeedConfidence;
        public float horizontalAngle;
        public float horizontalAngleConfidence;
        public float launchAngle;
        public float launchAngleConfidence;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RIPESpinParamsType
    {
        public float backSpin;
        public float sideSpin;
        public float spinAxis;
        public float totalSpin;
        public float measurementConfidence;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RIPEPointInSpaceType
    {
        public float x;
        public float y;
        public float z;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RIPEFlightParamsType
    {
        /// <summary>
        /// The 2010 points of three floats each are laid inline: 2010 * 12 = 24120 bytes in the
        /// native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2010)]
        public RIPEPointInSpaceType[] pts;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RIPEBoxParamsType
    {
        public float batteryPercent;
        public float boxRoll;
        public float boxTilt;
        /// <summary>
        /// This is a uint here, while RIPEHelperBoxParams.chargingState is an int, so copying
        /// between them needs a cast.
        /// </summary>
        public uint chargingState;
        public int isBoxInAPMode;
        public int rssiLevel;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RIPENodeParams
    {
    }

    /// <summary>
    /// Each ByValTStr field is a 64-byte inline buffer holding at most 63 characters plus the
    /// terminating NUL. With the trailing int, the marshaled struct is 4 * 64 + 4 = 260 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct RIPECommBoxDataParamsType
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string boxIP;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string boxName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string adapterIP;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string adapterName;
        public int adapterType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RIPEVersion
    {
        public int majorVer;
        public int minorVer;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct RIPEBoxStaticParamsType
    {
        /// <summary>
        /// A 32-byte buffer holds at most 31 serial characters; the version pair follows as two
        /// ints.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string boxSerialNumber;
        public RIPEVersion boxFWVersionInfo;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct RIPENetworkConfigType
    {
        public int nodeToConfig;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string SSID;
        /// <summary>
        /// Marshaled as its underlying int, between the two 64-byte buffers.
        /// </summary>
        public RIPEEncryptionType encryptionType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string password;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RIPEEngineParamsType
    {
    }

    /// <summary>
    /// The flags are 1 or 0.
    /// </summary>
    public struct RIPEHelperState
    {
        public int isBoxConnected;
        public int isSpeedReady;
        public int isSpinReady;
        public int isTriggerDetected;
        public float speedParams_totalSpeed;
        public float speedParams_totalSpeed_Confidence;
        public float speedParams_horizontalAngle;
        public float speedParams_horizontalAngle_Confidence;
        public float speedParams_launchAngle;
        public float speedParams_launchAngle_Confidence;
        public float spinParams_backSpin;
        public float spinParams_sideSpin;
        public float spinParams_spinAxis;
        public float spinParams_totalSpin;
        public float spinParams_measurementConfidence;
        public float flightParams_carry;
        public float flightParams_maxHeight;
    }

    /// <summary>
    /// Same fields as RIPEBoxParamsType, except that chargingState is signed.
    /// </summary>
    public struct RIPEHelperBoxParams
    {
        public float batteryPercent;
        public float boxRoll;
        public float boxTilt;
        public int chargingState;
        public int isBoxInAPMode;
        public int rssiLevel;
    }

    public struct RIPEMMSData
    {
        public string MMSData;
        /// <summary>
        /// Readiness is held as an int, like the flags of RIPEHelperState.
        /// </summary>
        public int isMMSDataReady;
    }

    public enum ShotMode
    {
        /// <summary>
        /// Values are implicit from 0, so a default ShotMode is ChipMode.
        /// </summary>
        ChipMode,
        ClubMode
    }

    public enum ErrorWarningCodes
    {
        /// <summary>
        /// Unknown is 0, so a default or unset code reads as Unknown.
        /// </summary>
        Unknown,
        NoErrors,
        WriteFailed
    }

    public enum NetworkState
    {
        /// <summary>
        /// None is the default value; the example host always sets TransmissionStopped or Available
        /// instead.
        /// </summary>
        None,
        NetworkErr,
        TransmissionStopped,
        Available
    }
}
