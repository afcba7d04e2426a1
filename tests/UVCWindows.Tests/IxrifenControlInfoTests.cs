/*
 * Tests for the camera's control payload types: each test packs a value with ToBytes, checks the
 * exact bytes, and reads them back with FromBytes; other tests cover Version parsing and ordering,
 * UpdateInfo's MD5 handling, and the file names given for a file number.
 */
using System;
using Xunit;

namespace UVCWindows.Tests
{
    public class CropInfoTests
    {
        [Fact]
        public void PacksSixLittleEndianUshortsThenRelaySetIn13Bytes()
        {
            // Every field gets distinct bytes, so a swapped field or a wrong byte order shows in
            // the expected array.
            var info = new CropInfo { x = 0x0102, y = 0x0304, w = 0x0506, h = 0x0708, t = 0x090A, r = 0x0B0C, rm = 0x0D };

            byte[] bytes = info.ToBytes();

            // The six ushorts go low byte first into twelve bytes and rm is the thirteenth, so
            // 0x0102 becomes 02 01.
            Assert.Equal(new byte[] { 0x02, 0x01, 0x04, 0x03, 0x06, 0x05, 0x08, 0x07, 0x0A, 0x09, 0x0C, 0x0B, 0x0D }, bytes);
            var back = new CropInfo();
            back.FromBytes(bytes);
            // The round trip is compared through ToString, so only what ToString prints is
            // checked.
            Assert.Equal(info.ToString(), back.ToString());
        }
    }

    public class GeneralModeAndTimeInfoTests
    {
        [Fact]
        public void AutoCropPacksModeThenUnalignedUshortsThenRelaySetIn6Bytes()
        {
            var info = new AutoCropInfo { mode = 2, t = 0x1234, r = 0x5678, rm = 9 };

            byte[] bytes = info.ToBytes();

            // mode takes one byte, so t starts at offset 1 with no padding: 0x1234 becomes 34 12,
            // then r becomes 78 56, then rm is 9.
            Assert.Equal(new byte[] { 2, 0x34, 0x12, 0x78, 0x56, 9 }, bytes);
            var back = new AutoCropInfo();
            back.FromBytes(bytes);
            Assert.Equal(info.ToString(), back.ToString());
        }
    }

    public class VersionInfoTests
    {
        [Fact]
        public void ReadsSixEightByteSlotsFromHardwareToWinUsb()
        {
            // Six eight-byte slots in the order Hardware, Firmware, Application, Initd, Config,
            // WinUSB.
            var bytes = new byte[48];
            for (int slot = 0; slot < 6; ++slot)
                bytes[slot * 8 + 6] = (byte)(slot + 1);  // low byte of each slot's Revision
            bytes[47] = 0x01;                              // high byte of WinUSB's Revision

            var info = new VersionInfo();
            info.FromBytes(bytes);

            Assert.Equal("0.0.0.1", info.Hardware.ToString());
            Assert.Equal("0.0.0.2", info.Firmware.ToString());
            Assert.Equal("0.0.0.3", info.Application.ToString());
            Assert.Equal("0.0.0.4", info.Initd.ToString());
            Assert.Equal("0.0.0.5", info.Config.ToString());
            // WinUSB's Revision bytes are 0x06 and 0x01, which read little-endian give 0x0106,
            // printed as 262.
            Assert.Equal("0.0.0.262", info.WinUSB.ToString());
            // Writing back must give the same 48 bytes.
            Assert.Equal(bytes, info.ToBytes());
        }

        [Fact]
        public void VersionFromStringRejectsAStringWithoutFourParts()
        {
            var version = new Version();

            // FromString throws a plain Exception, not a more specific type, when there are fewer
            // than four parts.
            var error = Assert.Throws<Exception>(() => version.FromString("1.2.3"));

            Assert.Equal("Unexpected version string.", error.Message);
        }

        [Fact]
        public void VersionTryParseOrdersByMajorFirstAndRejectsWhatFromStringRejects()
        {
            Assert.True(Version.TryParse("0.0.1.0", out Version later));
            Assert.True(Version.TryParse("0.0.0.700", out Version earlier));

            Assert.True(later.CompareTo(earlier) > 0);
            Assert.True(earlier.CompareTo(new Version(0, 0, 0, 0)) > 0);
            Assert.False(Version.TryParse("1.2.3", out Version none));
            Assert.Null(none);
            // A part of 65536 is one past the largest two-byte value, so TryParse returns false.
            Assert.False(Version.TryParse("1.2.3.65536", out _));
        }
    }

    public class DetailInfoTests
    {
        [Fact]
        public void LengthWithTopByteSetReadsBackUnchanged()
        {
            // 0xFF000001 sets the top bit, which a signed read would turn negative; it packs
            // little-endian as 01 00 00 FF.
            var info = new DetailInfo { FileLength = 0xFF000001 };

            byte[] bytes = info.ToBytes();

            Assert.Equal(new byte[] { 0x01, 0x00, 0x00, 0xFF }, bytes);
            var back = new DetailInfo();
            back.FromBytes(bytes);
            Assert.Equal(0xFF000001u, back.FileLength);
        }
    }

    public class UpdateInfoTests
    {
        [Fact]
        public void Md5BecomesSixteenBytesThenFileNumAndReadsBackAsLowercaseHex()
        {
            // The md5 text is 32 hex digits, which become 16 bytes in order, followed by fileNum
            // as byte 17.
            var info = new UpdateInfo { md5 = "00112233445566778899AABBCCDDEEFF", fileNum = 4 };

            byte[] bytes = info.ToBytes();

            Assert.Equal(17, bytes.Length);
            Assert.Equal(new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77,
                                      0x88, 0x99, 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF, 4 }, bytes);
            var back = new UpdateInfo();
            back.FromBytes(bytes);
            // FromBytes writes the hex in lowercase, so uppercase input comes back in a different
            // case.
            Assert.Equal("00112233445566778899aabbccddeeff", back.md5);
            // File number 4 is named WinUSB, the same number Bridge's version query uses for
            // WinUSB.
            Assert.Equal("WinUSB", back.FileName());
        }

        [Fact]
        public void ShortMd5Throws()
        {
            // Four hex digits give too few bytes for the 16-byte digest, and ToBytes throws rather
            // than padding.
            var info = new UpdateInfo { md5 = "0011", fileNum = 1 };

            Assert.Throws<ArgumentOutOfRangeException>(() => info.ToBytes());
        }
    }

    public class FallbackAndRebootInfoTests
    {
        [Fact]
        public void FallbackCarriesOnlyTheFileNumber()
        {
            var info = new FallbackInfo { fileNum = 3 };

            Assert.Equal(new byte[] { 3 }, info.ToBytes());
            // ToString names file 3 as Config.
            Assert.Equal("File to fallback: Config", info.ToString());
        }

        [Fact]
        public void RebootHasNoPayload()
        {
            // RebootInfo packs no bytes, even when md5 and fileNum are set.
            Assert.Empty(new RebootInfo { md5 = "00", fileNum = 1 }.ToBytes());
        }
    }
}
