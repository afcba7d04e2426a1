using System;
using System.Linq;
using Windows.Storage;

namespace UVCWindows
{
    /// <summary>
    /// General data helper methods.
    /// </summary>
    class DataHelper
    {
        /// <summary>
        /// Write an unsigned short into a byte array
        /// </summary>
        /// <param name="bytes">Byte array to write to</param>
        /// <param name="val">Unsigned short</param>
        /// <param name="offset">Index to write to.</param>
        public static void leUInt16ToByteArr(ushort val, byte[] bytes, uint offset) {
            // Writes low byte first, then high byte, so 0x1234 becomes { 0x34, 0x12 }. Needs
            // offset + 1 inside the array or the write throws IndexOutOfRangeException.
            bytes[offset + 0] = (byte)(val & 0xFF); // LSB
            bytes[offset + 1] = (byte)((val & 0xFF00) >> 8); // MSB
        }

        /// <summary>
        /// Convert the unsigned short from a byte array.
        /// </summary>
        /// <param name="bytes">Byte array</param>
        /// <param name="offset">Index</param>
        /// <returns>Resultant unsigned short</returns>
        public static ushort leByteArrToUInt16(byte[] bytes, uint offset) {
            // Reads the two bytes in the order leUInt16ToByteArr writes them: { 0x34, 0x12 } gives
            // 0x1234.
            return (ushort)(bytes[offset + 0] | (bytes[offset + 1] << 8));
        }

        /// <summary>
        /// Write an unsigned int into a byte array
        /// </summary>
        /// <param name="bytes">Byte array to write to</param>
        /// <param name="val">Unsigned Int</param>
        /// <param name="offset">Index to write to.</param>
        public static void leUInt32ToByteArr(uint val, byte[] bytes, uint offset) {
            // Little-endian over four bytes: 0x12345678 becomes { 0x78, 0x56, 0x34, 0x12 }. The
            // array must hold offset + 3.
            bytes[offset + 0] = (byte)(val & 0xFF);
            bytes[offset + 1] = (byte)((val & 0xFF00) >> 8);
            bytes[offset + 2] = (byte)((val & 0xFF0000) >> 16);
            bytes[offset + 3] = (byte)((val & 0xFF000000) >> 24);
        }

        /// <summary>
        /// Convert the unsigned int from a byte array.
        /// </summary>
        /// <param name="bytes">Byte array</param>
        /// <param name="offset">Index</param>
        /// <returns>Resultant unsigned int</returns>
        public static uint leByteArrToUInt32(byte[] bytes, uint offset) {
            // The int shift of the top byte can set the sign bit, but the cast back to uint gives
            // the same bits, so 0xFF in the last byte still yields 0xFF000000.
            return (uint)((bytes[offset + 0]) |
                          (bytes[offset + 1] << 8) |
                          (bytes[offset + 2] << 16) |
                          (bytes[offset + 3] << 24));
        }
    }
}
