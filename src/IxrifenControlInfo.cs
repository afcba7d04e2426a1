/*
 * Converts fixed-size records between typed properties and raw little-endian byte arrays. Each
 * class reports its packed size through Len and writes or reads every field at a fixed offset
 * using the DataHelper 16- and 32-bit helpers. The base class's ToBytes allocates exactly Len
 * bytes and then calls FillToBytes at offset 0. VersionInfo nests six Version records back to
 * back. No method checks bounds, so any array passed in must hold at least offset plus Len bytes.
 */
using Windows.Storage;

namespace UVCWindows
{
    /// <summary>
    /// The following items are all data structures associated with IxrifenControl
    /// </summary>
    class CropInfo : IxrifenControlAbstractClass
    {
        public ushort x { get; set; }
        public ushort y { get; set; }
        public ushort w { get; set; }
        public ushort h { get; set; }
        public ushort t { get; set; }
        public ushort r { get; set; }
        public byte rm { get; set; }
        /// <summary>
        /// 13 bytes is six ushorts (12 bytes) followed by the single byte rm at offset 12.
        /// </summary>
        public override ushort Len { get => 13; }
        public override string Name { get => "Crop Info"; }

        public override string ToString() {
            return "X: " + x + "\n" + "Y: " + y + "\n" + "Width: " + w + "\n" +
                   "Height: " + h + "\n" + "Time: " + t + "\n" + "Relay: " + r + "\n" +
                   "Relay Set: " + rm + "\n";
        }

        /// <summary>
        /// Each ushort goes to an even offset from 0 to 10, low byte first; for example x = 0x0102
        /// at offset 0 writes 0x02 and then 0x01.
        /// </summary>
        public override void FillToBytes(byte[] bytes, uint offset) {
            DataHelper.leUInt16ToByteArr(x, bytes, offset + 0);
            DataHelper.leUInt16ToByteArr(y, bytes, offset + 2);
            DataHelper.leUInt16ToByteArr(w, bytes, offset + 4);
            DataHelper.leUInt16ToByteArr(h, bytes, offset + 6);
            DataHelper.leUInt16ToByteArr(t, bytes, offset + 8);
            DataHelper.leUInt16ToByteArr(r, bytes, offset + 10);
            bytes[offset + 12] = rm;
        }

        /// <summary>
        /// Reads back the same offsets that FillToBytes writes, so packing and then unpacking
        /// restores every property.
        /// </summary>
        public override void FromBytes(byte[] bytes, uint offset) {
            x = DataHelper.leByteArrToUInt16(bytes, offset + 0);
            y = DataHelper.leByteArrToUInt16(bytes, offset + 2);
            w = DataHelper.leByteArrToUInt16(bytes, offset + 4);
            h = DataHelper.leByteArrToUInt16(bytes, offset + 6);
            t = DataHelper.leByteArrToUInt16(bytes, offset + 8);
            r = DataHelper.leByteArrToUInt16(bytes, offset + 10);
            rm = bytes[offset + 12];
        }
    }

    /// <summary>
    /// Shared 6-byte layout for two records that differ only in Name. The two ushorts sit at
    /// offsets 1 and 3; the byte helpers assume no alignment, so odd offsets work.
    /// </summary>
    abstract class GeneralModeAndTimeInfo : IxrifenControlAbstractClass
    {
        public byte mode { get; set; }
        public ushort t { get; set; }
        public ushort r { get; set; }
        public byte rm { get; set; }
        public override ushort Len { get => 6; }

        public override void FillToBytes(byte[] bytes, uint offset) {
            bytes[offset + 0] = mode;
            DataHelper.leUInt16ToByteArr(t, bytes, offset + 1);
            DataHelper.leUInt16ToByteArr(r, bytes, offset + 3);
            bytes[offset + 5] = rm;
        }

        public override void FromBytes(byte[] bytes, uint offset) {
            mode = bytes[offset + 0];
            t = DataHelper.leByteArrToUInt16(bytes, offset + 1);
            r = DataHelper.leByteArrToUInt16(bytes, offset + 3);
            rm = bytes[offset + 5];
        }

        public override string ToString() {
            return "Mode: " + mode + "\n" +
                   "Time: " + t + "\n" + "Relay: " + r + "\n" +
                   "Relay Set: " + rm + "\n";
        }
    }

    class AutoCropInfo : GeneralModeAndTimeInfo
    {
        public override string Name { get => "Auto Crop"; }
    }

    class SwitchCameraInfo : GeneralModeAndTimeInfo
    {
        public override string Name { get => "Switch Camera"; }
    }

    /// <summary>
    /// Packs as four ushorts in 8 bytes and orders versions field by field.
    /// </summary>
    class Version : IxrifenControlAbstractClass, System.IComparable<Version>
    {
        public ushort Major { get; set; }
        public ushort Minor { get; set; }
        public ushort Build { get; set; }
        public ushort Revision { get; set; }
        public override ushort Len { get => 8; }
        public override string Name { get => "Version"; }

        /// <summary>
        /// Leaves all four parts at zero; VersionInfo relies on this constructor before filling the
        /// parts from bytes.
        /// </summary>
        public Version() {
        }

        public Version(ushort major, ushort minor, ushort build, ushort revision) {
            Major = major;
            Minor = minor;
            Build = build;
            Revision = revision;
        }

        /// <summary>
        /// Compares Major first, then Minor, Build and Revision, so 0.0.1.0 is later than 0.0.0.700.
        /// </summary>
        public int CompareTo(Version other) {
            // A null other throws NullReferenceException when its OrderKey is read.
            return OrderKey.CompareTo(other.OrderKey);
        }

        private ulong OrderKey { get => (ulong)Major << 48 | (ulong)Minor << 32 | (ulong)Build << 16 | Revision; }

        /// <summary>
        /// The same rule as FromString, but a string it rejects gives false and a null version
        /// instead of an exception.
        /// </summary>
        public static bool TryParse(string version, out Version result) {
            result = null;
            // A null string throws here rather than returning false.
            var breakdown = version.Split('.');
            var parts = new ushort[4];
            // "1.2.3" gives three parts and returns false, as does any string with more than three
            // dots.
            if (breakdown.Length != 4) {
                return false;
            }
            for (int i = 0; i < 4; ++i) {
                // Stops at the first part that is empty, negative, non-numeric or above 65535, for
                // example "1.2.3.70000".
                if (!ushort.TryParse(breakdown[i], out parts[i])) {
                    return false;
                }
            }
            // result is assigned only after all four parts have parsed.
            result = new Version(parts[0], parts[1], parts[2], parts[3]);
            return true;
        }

        /// <summary>
        /// sizeof(ushort) is 2, so the parts land at offsets 0, 2, 4 and 6.
        /// </summary>
        public override void FillToBytes(byte[] bytes, uint offset) {
            DataHelper.leUInt16ToByteArr(Major, bytes, offset + 0 * sizeof(ushort));
            DataHelper.leUInt16ToByteArr(Minor, bytes, offset + 1 * sizeof(ushort));
            DataHelper.leUInt16ToByteArr(Build, bytes, offset + 2 * sizeof(ushort));
            DataHelper.leUInt16ToByteArr(Revision, bytes, offset + 3 * sizeof(ushort));
        }

        public override void FromBytes(byte[] bytes, uint offset) {
            Major = DataHelper.leByteArrToUInt16(bytes, offset + 0 * sizeof(ushort));
            Minor = DataHelper.leByteArrToUInt16(bytes, offset + 1 * sizeof(ushort));
            Build = DataHelper.leByteArrToUInt16(bytes, offset + 2 * sizeof(ushort));
            Revision = DataHelper.leByteArrToUInt16(bytes, offset + 3 * sizeof(ushort));
        }

        public override string ToString() {
            return Major + "." + Minor + "." + Build + "." + Revision;
        }

        /// <summary>
        /// Mutates this instance in place. A bad part throws from ushort.Parse after earlier parts
        /// are already set: "1.2.x.4" leaves Major 1 and Minor 2, then throws.
        /// </summary>
        public void FromString(string version) {
            var breakdown = version.Split('.');
            if (breakdown.Length != 4) {
                throw new System.Exception("Unexpected version string.");
            }
            Major = ushort.Parse(breakdown[0]);
            Minor = ushort.Parse(breakdown[1]);
            Build = ushort.Parse(breakdown[2]);
            Revision = ushort.Parse(breakdown[3]);
        }
    }

    class VersionInfo : IxrifenControlAbstractClass
    {
        private const uint TotalVersion = 6;
        /// <summary>
        /// The six slots are packed in index order, so the accessors below fix the byte layout:
        /// Hardware is at offset 0 and WinUSB at offset 40.
        /// </summary>
        public Version[] versions = new Version[TotalVersion];
        public Version Hardware { get => versions[0]; }
        public Version Firmware { get => versions[1]; }
        public Version Application { get => versions[2]; }
        public Version Initd { get => versions[3]; }
        public Version Config { get => versions[4]; }
        public Version WinUSB { get => versions[5]; }
        /// <summary>
        /// 48 bytes is six Version records of 8 bytes each.
        /// </summary>
        public override ushort Len { get => 48; }
        public override string Name { get => "Version"; }

        /// <summary>
        /// Fills every slot so the pack and unpack loops find an object at each index.
        /// </summary>
        public VersionInfo() {
            for (uint i = 0;i < TotalVersion; ++i) {
                versions[i] = new Version();
            }
        }

        public override string ToString() {
            return "Hardware: " + Hardware?.ToString() + "\n" +
                   "Firmware: " + Firmware?.ToString() + "\n" +
                   "Application: " + Application?.ToString() + "\n" +
                   "Initd: " + Initd?.ToString() + "\n" +
                   "Config: " + Config?.ToString() + "\n" +
                   "WinUSB: " + WinUSB?.ToString();
        }

        public override void FillToBytes(byte[] bytes, uint offset) {
            for (uint i = 0; i < TotalVersion; ++i) {
                // The stride is 4 × 2 = 8 bytes; for i = 5 the record starts at offset + 40.
                versions[i].FillToBytes(bytes, offset + (i * (ushort)(4 * sizeof(ushort))));
            }
        }

        public override void FromBytes(byte[] bytes, uint offset) {
            for (uint i = 0; i < TotalVersion; ++i) {
                versions[i].FromBytes(bytes, offset + (i * (ushort)(4 * sizeof(ushort))));
            }
        }
    }

    class DetailInfo : IxrifenControlAbstractClass
    {
        /// <summary>
        /// Packed as one little-endian 32-bit value, which is the whole 4-byte record.
        /// </summary>
        public uint FileLength { get; set; }
        public override ushort Len { get => 4; }
        public override string Name { get => "Detail"; }

        public override string ToString() {
            return "File Length: " + FileLength;
        }

        public override void FillToBytes(byte[] bytes, uint offset) {
            DataHelper.leUInt32ToByteArr(FileLength, bytes, offset);
        }

        public override void FromBytes(byte[] bytes, uint offset) {
            FileLength = DataHelper.leByteArrToUInt32(bytes, offset);
        }
    }

    class UpdateInfo : IxrifenControlAbstractClass
    {
        public string md5 { get; set; }
        public byte fileNum { get; set; }
        /// <summary>
        /// 17 bytes: 16 digest bytes followed by the file number at offset 16.
        /// </summary>
        public override ushort Len { get => (ushort)(16 * sizeof(byte) + sizeof(byte)); }
        public override string Name { get => "Update"; }

        /// <summary>
        /// Only values 1 to 4 have names; 0 and anything above 4 return null, which the string
        /// concatenation in ToString shows as empty text.
        /// </summary>
        public string FileName() {
            switch (fileNum) {
                case 1:
                    return "Application";
                case 2:
                    return "Init.d";
                case 3:
                    return "Config";
                case 4:
                    return "WinUSB";
                default:
                    return null;
            }
        }

        public override string ToString() {
            return "MD5: " + md5 + "\n" + "File to update: " + FileName();
        }

        public override void FillToBytes(byte[] bytes, uint offset) {
            for (uint i = 0; i < 16; ++i) {
                // Each pair of hex characters becomes one byte, so "a1" gives 0xA1. md5 must be at
                // least 32 characters; a shorter string makes Substring throw, and a non-hex pair
                // makes Convert.ToByte throw.
                bytes[offset + i] = System.Convert.ToByte(md5.Substring((int)i * 2, 2), 16);
            }
            bytes[offset + 16] = fileNum;
        }

        public override void FromBytes(byte[] bytes, uint offset) {
            // Rebuilds md5 as 32 lowercase hex characters, so an uppercase digest packed by
            // FillToBytes comes back in lowercase.
            md5 = "";
            for (uint i = 0; i < 16; ++i) {
                md5 += string.Format("{0:x2}", bytes[offset + i]);
            }
            fileNum = bytes[offset + 16];
        }
    }

    class FallbackInfo : IxrifenControlAbstractClass
    {
        public byte fileNum { get; set; }
        /// <summary>
        /// The record is the single file-number byte, with the same 1 to 4 mapping as UpdateInfo.
        /// </summary>
        public override ushort Len { get => sizeof(byte); }
        public override string Name { get => "Fallback"; }

        public string FileName() {
            switch (fileNum) {
                case 1:
                    return "Application";
                case 2:
                    return "Init.d";
                case 3:
                    return "Config";
                case 4:
                    return "WinUSB";
                default:
                    return null;
            }
        }

        public override string ToString() {
            return "File to fallback: " + FileName();
        }

        public override void FillToBytes(byte[] bytes, uint offset) {
            bytes[offset] = fileNum;
        }

        public override void FromBytes(byte[] bytes, uint offset) {
            fileNum = bytes[offset + 0];
        }
    }

    class RebootInfo : IxrifenControlAbstractClass
    {
        public string md5 { get; set; }
        public byte fileNum { get; set; }

        /// <summary>
        /// A zero length makes ToBytes return an empty array, so md5 and fileNum are never packed.
        /// </summary>
        public override ushort Len { get => 0; }
        public override string Name { get => "Reboot"; }

        /// <summary>
        /// Nothing is written or read, which matches the zero Len.
        /// </summary>
        public override void FillToBytes(byte[] bytes, uint offset) {

        }

        public override void FromBytes(byte[] bytes, uint offset) {

        }
    }
}
