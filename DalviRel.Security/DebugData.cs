/*
 * Holds debug settings as plain settable properties with no logic: device emulator, helper box
 * parameters and state, MMS data and flags, and a serial string.
 */
namespace DalviRel.Security
{
    public class DebugData
    {
        /// <summary>
        /// Only the emulator flag is set here; the other bools start false and the reference
        /// properties start null until a caller assigns them.
        /// </summary>
        public DebugData()
        {
            // Defaults
            this.UseDeviceEmulator = false;
        }

        public bool UseDeviceEmulator
        { get; set; }

        public RIPEHelperBoxParams RipeHelperBoxParams
        { get; set; }

        public MMSData MmsData
        { get; set; }

        public RIPEHelperState RipeHelperState
        { get; set; }

        public string ESNNumber
        { get; set; }

        public bool MakeShot
        { get; set; }

        public bool OverrideMMSData
        { get; set; }

        public bool UseMMSService
        { get; set; }
    }
}
