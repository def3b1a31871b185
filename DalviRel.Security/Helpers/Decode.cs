using System;

namespace DalviRel.Security.Helpers
{
    public static class Decode
    {
        /// <summary>
        /// Membership info that is not plain MMS data comes as hex text of the packed MMS text
        /// XOR-ed with the unit's serial. The decoded bytes replace data; text that is not hex
        /// leaves an empty array.
        /// </summary>
        public static void GetMembershipInfo(ref byte[] data, ref byte[] serial)
        {
            byte[] encoded;
            try
            {
                encoded = Convert.FromHexString(System.Text.Encoding.UTF8.GetString(data));
            }
            catch (FormatException)
            {
                data = new byte[0];
                return;
            }

            for (int i = 0; serial.Length > 0 && i < encoded.Length; i++)
            {
                encoded[i] ^= serial[i % serial.Length];
            }
            data = encoded;
        }
    }
}
