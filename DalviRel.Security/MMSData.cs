/*
 * Converts a unit's membership record between an MMSDataStruct and hex text. Each MMSData owns one
 * private struct, and the named properties read and write its fields in place. PackToString turns
 * the record into bytes and then upper-case hex, shortening the name to fit a character limit.
 * UnpackFromString reverses that and replaces the held struct only after every check and field has
 * succeeded. The two methods must agree on field order and sizes, so a layout change needs both
 * edited together.
 */
using System;
using System.Text;

namespace DalviRel.Security
{
    /// <summary>
    /// The membership data kept by the unit, packed whole.
    /// </summary>
    public struct MMSDataStruct
    {
        public string MemberLastName;
        public DateTime MembershipPackDate;
        public DateTime MembershipExpireDate;
        public DateTime FirstUseDate;
        public short TotalShotsTaken;
        public DateTime TotalShotsTakenLastUpdatedDate;
    }

    /// <summary>
    /// Membership data of a unit, kept in device memory as upper-case hex text of: a version byte,
    /// the name length and UTF-8 name, the pack, expire, first-use and shots dates as
    /// DateTime.ToBinary (8 bytes each, little-endian) and the shot count (2 bytes).
    /// </summary>
    public class MMSData
    {
        private const byte Version = 1;
        /// <summary>
        /// That is 36 bytes: version and name length (2), four dates of 8 bytes and the 2-byte shot
        /// count. A packed record is 36 bytes plus the name's UTF-8 bytes, so a 5-byte name such as
        /// "Smith" gives 41 bytes, or 82 hex characters.
        /// </summary>
        private const int FixedBytes = 2 + 4 * 8 + 2;

        private MMSDataStruct _data;

        /// <summary>
        /// Returns a copy of the struct, so changing fields on the returned value leaves this
        /// instance unchanged.
        /// </summary>
        public MMSDataStruct MmsDataStruct
        {
            get { return _data; }
        }

        /// <summary>
        /// Write-only; it replaces all six fields at once.
        /// </summary>
        public MMSDataStruct SetData
        {
            set { _data = value; }
        }

        public string MemberLastName
        {
            get { return _data.MemberLastName; }
            // The setters change _data in place because it is a field; assigning to a field of a
            // struct returned by a property would not compile.
            set { _data.MemberLastName = value; }
        }

        public DateTime MembershipPackDate
        {
            get { return _data.MembershipPackDate; }
            set { _data.MembershipPackDate = value; }
        }

        public DateTime MembershipExpireDate
        {
            get { return _data.MembershipExpireDate; }
            set { _data.MembershipExpireDate = value; }
        }

        public DateTime FirstUseDate
        {
            get { return _data.FirstUseDate; }
            set { _data.FirstUseDate = value; }
        }

        public short TotalShotsTaken
        {
            get { return _data.TotalShotsTaken; }
            set { _data.TotalShotsTaken = value; }
        }

        public DateTime TotalShotsTakenLastUpdatedDate
        {
            get { return _data.TotalShotsTakenLastUpdatedDate; }
            set { _data.TotalShotsTakenLastUpdatedDate = value; }
        }

        /// <summary>
        /// The name is shortened when the text would be longer than maxLength characters.
        /// </summary>
        public string PackToString(int maxLength)
        {
            string name = _data.MemberLastName ?? string.Empty;
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            // The name must fit the single length byte (at most 255 UTF-8 bytes), and the hex text
            // must fit maxLength. One character is dropped per pass. Example: maxLength 80 and
            // "Smith" give (36+5)*2 = 82, which is too long, so "Smit" gives 80 and fits.
            while (nameBytes.Length > 255 || (FixedBytes + nameBytes.Length) * 2 > maxLength)
            {
                // An empty name still needs 72 characters, so any maxLength below 72 ends here.
                if (name.Length == 0)
                {
                    throw new ArgumentOutOfRangeException("maxLength", "MMS data does not fit in " + maxLength + " characters");
                }
                name = name.Substring(0, name.Length - 1);
                nameBytes = Encoding.UTF8.GetBytes(name);
            }

            byte[] packed = new byte[FixedBytes + nameBytes.Length];
            packed[0] = Version;
            // The loop above keeps this at 255 or less, so the cast loses nothing.
            packed[1] = (byte)nameBytes.Length;
            Array.Copy(nameBytes, 0, packed, 2, nameBytes.Length);
            int offset = 2 + nameBytes.Length;
            // This order (pack, expire, first use, shots date) is the order in which
            // UnpackFromString assigns dates[0] to dates[3]. The shots date comes last here,
            // unlike in the struct.
            DateTime[] dates = { _data.MembershipPackDate, _data.MembershipExpireDate, _data.FirstUseDate, _data.TotalShotsTakenLastUpdatedDate };
            foreach (DateTime date in dates)
            {
                // ToBinary stores the DateTime's Kind with its ticks, and DateTime.FromBinary
                // reads both back.
                BitConverter.TryWriteBytes(new Span<byte>(packed, offset, 8), date.ToBinary());
                offset += 8;
            }
            BitConverter.TryWriteBytes(new Span<byte>(packed, offset, 2), _data.TotalShotsTaken);
            return Convert.ToHexString(packed);
        }

        /// <summary>
        /// Returns an empty string on success, else the reason the text is not membership data; the
        /// data is left unchanged then. Trailing '\0's of a device buffer are ignored.
        /// </summary>
        public string UnpackFromString(string text)
        {
            // Only the end is trimmed, so the padding of a device buffer goes, but a leading space
            // makes the text fail the hex check.
            string hex = (text ?? string.Empty).TrimEnd('\0', ' ', '\r', '\n');
            if (hex.Length == 0)
            {
                return "MMS data is empty";
            }

            byte[] packed;
            try
            {
                // FromHexString throws FormatException for an odd length or a non-hex character.
                packed = Convert.FromHexString(hex);
            }
            catch (FormatException)
            {
                return "MMS data is not hex text";
            }

            // The length check comes first so that packed[0] and packed[1] exist. A record with
            // another version byte is refused before its length byte is read.
            if (packed.Length < FixedBytes || packed[0] != Version)
            {
                return "MMS data has an unknown format";
            }
            int nameLength = packed[1];
            // The length must match exactly: a name-length byte of 5 requires 41 bytes, and both
            // extra and missing bytes fail.
            if (packed.Length != FixedBytes + nameLength)
            {
                return "MMS data has a wrong length";
            }

            MMSDataStruct data = new MMSDataStruct();
            data.MemberLastName = Encoding.UTF8.GetString(packed, 2, nameLength);
            DateTime[] dates = new DateTime[4];
            int offset = 2 + nameLength;
            for (int i = 0; i < dates.Length; i++, offset += 8)
            {
                try
                {
                    // FromBinary throws ArgumentException for a value outside DateTime's range;
                    // returning here leaves _data as it was.
                    dates[i] = DateTime.FromBinary(BitConverter.ToInt64(packed, offset));
                }
                catch (ArgumentException)
                {
                    return "MMS data holds an invalid date";
                }
            }
            data.MembershipPackDate = dates[0];
            data.MembershipExpireDate = dates[1];
            data.FirstUseDate = dates[2];
            data.TotalShotsTakenLastUpdatedDate = dates[3];
            // By now offset has passed the four dates and points at the last two bytes.
            data.TotalShotsTaken = BitConverter.ToInt16(packed, offset);
            _data = data;
            return string.Empty;
        }
    }
}
