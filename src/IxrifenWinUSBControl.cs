/*
 * Wraps a UsbDevice to send class-specific control requests to one unit on interface 1 and to
 * write to the default interface's single bulk OUT pipe. Reads take two transfers: GetCur first
 * asks the device for the payload size with GET_LEN, then fetches that many bytes with GET_CUR.
 * Writes use SET_CUR, with or without a data stage. Bulk data can go out in one SetBulk call, or
 * be staged through GetOutputWriter and flushed later with WriteData. Both packet builders place
 * the shared unit id in the high byte of the setup packet's Value.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Usb;
using Windows.Storage.Streams;

using IxrifenStandard;

namespace UVCWindows
{
    class IxrifenWinUSBControl
    {
        private UsbDevice usbDevice;

        /// <summary>
        /// Only the low 16 bits of the constructor's int survive the char cast.
        /// </summary>
        private char unitId;

        public IxrifenWinUSBControl(UsbDevice usbDevice, int unitId)
        {
            this.usbDevice = usbDevice;
            this.unitId = (char)unitId;
        }

        public void Dispose()
        {
            usbDevice.Dispose();
        }

        /// <summary>
        /// Sends GET_LEN with a one-byte buffer and returns that single reply byte, so the reported
        /// length is always between 0 and 255.
        /// </summary>
        public async Task<uint> GetLen(byte cs)
        {
            var bytes = new byte[1];
            var writer = new DataWriter();
            writer.WriteBytes(bytes);
            var buffer = writer.DetachBuffer();
            var setupPkt = ConstructGetPacket(cs);

            var readBuffer = await usbDevice.SendControlInTransferAsync(setupPkt, buffer);
            var reader = DataReader.FromBuffer(readBuffer);
            reader.ReadBytes(bytes);
            var length = bytes[0];
            return length;
        }

        public async Task<byte[]> GetCur(byte cs)
        {
            // The GET_CUR size comes from the device's own GET_LEN answer, so a zero length yields
            // an empty array.
            var length = await this.GetLen(cs);
            var bytes = new byte[length];
            var writer = new DataWriter();
            writer.WriteBytes(bytes);
            var buffer = writer.DetachBuffer();
            var setupPkt = ConstructGetPacket(cs);
            // ConstructGetPacket presets GET_LEN with Length 1, so both the request and the length
            // are overwritten here.
            setupPkt.Request = IxrifenWinUSBStatics.GET_CUR;
            setupPkt.Length = length;

            var readBuffer = await usbDevice.SendControlInTransferAsync(setupPkt, buffer);
            var reader = DataReader.FromBuffer(readBuffer);
            reader.ReadBytes(bytes);
            return bytes;
        }

        private UsbSetupPacket ConstructGetPacket(byte cs)
        {
            var setupPkt = new UsbSetupPacket();
            var controlType = new UsbControlRequestType();

            controlType.ControlTransferType = UsbControlTransferType.Class;
            controlType.Direction = UsbTransferDirection.In;
            controlType.Recipient = UsbControlRecipient.SpecifiedInterface;
            setupPkt.RequestType = controlType;
            setupPkt.Request = IxrifenWinUSBStatics.GET_LEN;
            // For example, unit 3 and selector 2 give Value 0x0302.
            setupPkt.Value = (uint)unitId << 8 | cs;
            setupPkt.Index = 1;
            setupPkt.Length = 1;

            return setupPkt;
        }

        private UsbSetupPacket ConstructSetPacket(byte cs)
        {
            var controlType = new UsbControlRequestType();
            controlType.ControlTransferType = UsbControlTransferType.Class;
            controlType.Direction = UsbTransferDirection.Out;
            controlType.Recipient = UsbControlRecipient.SpecifiedInterface;
            var setupPkt = new UsbSetupPacket();
            setupPkt.RequestType = controlType;
            setupPkt.Request = IxrifenWinUSBStatics.SET_CUR;
            setupPkt.Value = (uint)unitId << 8 | cs;
            setupPkt.Index = 1;
            // A length of 0 means no data stage; the SetCur overload that takes bytes replaces it
            // with the payload size.
            setupPkt.Length = 0;
            return setupPkt;
        }

        public async Task<uint> SetCur(byte cs, byte[] bytes)
        {
            var writer = new DataWriter();
            writer.WriteBytes(bytes);
            var buffer = writer.DetachBuffer();
            var setupPkt = ConstructSetPacket(cs);
            // The setup length must match the buffer written above, or the data stage would not
            // carry the whole payload.
            setupPkt.Length = (uint)bytes.Length;

            var writtenBytes = await usbDevice.SendControlOutTransferAsync(setupPkt, buffer);
            return writtenBytes;
        }

        public async Task<uint> SetCur(byte cs)
        {
            var setupPkt = ConstructSetPacket(cs);

            var writtenBytes = await usbDevice.SendControlOutTransferAsync(setupPkt);
            return writtenBytes;
        }

        public async Task<uint> SetBulk(byte[] bytes)
        {
            // Requires exactly one bulk OUT pipe on the default interface and throws otherwise, so
            // the choice of pipe is never ambiguous.
            int bulkOutPipeCount = usbDevice.DefaultInterface.BulkOutPipes.Count();
            if (bulkOutPipeCount != 1)
                throw new Exception("Number of bulk out pipe descriptors is not as expeceted, expected = 1, actual = " + bulkOutPipeCount);
            var bulkOutPipe = usbDevice.DefaultInterface.BulkOutPipes.First();

            // ShortPacketTerminate ends transfers that fill whole packets with a zero-length
            // packet, and AutoClearStall clears a stalled pipe automatically.
            bulkOutPipe.WriteOptions = UsbWriteOptions.ShortPacketTerminate | UsbWriteOptions.AutoClearStall;
            var writer = new DataWriter(bulkOutPipe.OutputStream);
            writer.WriteBytes(bytes);

            // StoreAsync pushes the buffered bytes to the pipe and returns how many were written.
            var writtenBytes = await writer.StoreAsync();
            return writtenBytes;
        }

        /// <summary>
        /// Prepares the pipe in the same way as SetBulk but returns the unflushed writer, so
        /// callers can write several times before calling WriteData.
        /// </summary>
        public DataWriter GetOutputWriter()
        {
            int bulkOutPipeCount = usbDevice.DefaultInterface.BulkOutPipes.Count();
            if (bulkOutPipeCount != 1)
                throw new Exception("Number of bulk out pipe descriptors is not as expeceted, expected = 1, actual = " + bulkOutPipeCount);
            var bulkOutPipe = usbDevice.DefaultInterface.BulkOutPipes.First();

            bulkOutPipe.WriteOptions = UsbWriteOptions.ShortPacketTerminate | UsbWriteOptions.AutoClearStall;
            var writer = new DataWriter(bulkOutPipe.OutputStream);
            return writer;
        }

        public async Task<uint> WriteData(DataWriter writer)
        {
            // Flushes whatever the writer holds; nothing reaches the device before this call.
            var writtenBytes = await writer.StoreAsync();
            return writtenBytes;
        }
    }
}
