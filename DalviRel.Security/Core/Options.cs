namespace DalviRel.Security.Core
{
    /// <summary>
    /// Settings of the security wrapper. A null service address keeps the address in the code.
    /// </summary>
    public class Options
    {
        public bool AutoArm
        { get; set; }

        public bool AutoConnection
        { get; set; }

        public string MMSServiceUrl
        { get; set; }

        public string ShotCounterServiceUrl
        { get; set; }

        public string DevKey
        { get; set; }
    }
}
