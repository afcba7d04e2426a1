using Windows.Storage;

namespace UVCWindows
{
    /// <summary>
    /// Base for every packed structure. Len must equal the number of bytes FillToBytes writes,
    /// since ToBytes sizes its buffer from Len.
    /// </summary>
    abstract class IxrifenControlAbstractClass
    {
        /// <summary>
        /// Name of data structure
        /// </summary>
        public abstract string Name { get; }
        
        /// <summary>
        /// Length of data structure
        /// </summary>
        public abstract ushort Len { get; }

        /// <summary>
        /// Copy data, packed into a byte array, given an index
        /// </summary>
        /// <param name="bytes">Byte array to write to</param>
        /// <param name="offset">Offset to apply to this data structure</param>
        public abstract void FillToBytes(byte[] bytes, uint offset);

        /// <summary>
        /// Copy data from a byte array, given an index
        /// </summary>
        /// <param name="bytes">Byte array that contains the data</param>
        /// <param name="offset">Offset</param>
        public abstract void FromBytes(byte[] bytes, uint offset);

        /// <summary>
        /// Copy data, packed into a byte array, without an offset parameter
        /// </summary>
        public void FillToBytes(byte[] bytes) {
            FillToBytes(bytes, 0);
        }

        /// <summary>
        /// Copy data from a byte array, without an offset parameter
        /// </summary>
        public void FromBytes(byte[] bytes) {
            FromBytes(bytes, 0);
        }

        /// <summary>
        /// Copy data, packed into a byte array
        /// </summary>
        public byte[] ToBytes() {
            // A structure with Len 0 gets an empty array, which is valid when FillToBytes writes
            // nothing.
            var bytes = new byte[Len];
            FillToBytes(bytes);
            return bytes;
        }
    }
}
