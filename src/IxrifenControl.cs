using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Usb;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace UVCWindows
{
    class IxrifenControl
    {
        private IxrifenWinUSBControl usbControl;
        //parameter
        private byte IXRIFEN_XUID_CROP = 0x01;
        private byte IXRIFEN_XUID_AUTO_CROP = 0x02;
        private byte IXRIFEN_XUID_SWITCH_CAMERA = 0x03;
        private byte IXRIFEN_XUID_VERSION = 0x04;
        private byte IXRIFEN_XUID_DETAIL = 0x05;
        private byte IXRIFEN_XUID_UPDATE = 0x07;
        private byte IXRIFEN_XUID_FALLBACK = 0x08;
        private byte IXRIFEN_XUID_REBOOT = 0x09;
        private UInt32 MaxBufferSize = 1024;    

        public IxrifenControl(UsbDevice usbDevice)
        {
            // The number passed here is handed to the WinUSB layer together with the device; every
            // control below goes through this one connection.
            usbControl = new IxrifenWinUSBControl(usbDevice, 19);
        }
        public void Dispose()
        {
            usbControl.Dispose();
        }

        public async Task<IxrifenControlAbstractClass> GetCommon(byte cs, IxrifenControlAbstractClass info)
        {
            byte[] buf = await usbControl.GetCur(cs);
            // Each info type has a fixed length; a reply of any other size is rejected before
            // parsing, so FromBytes never sees a short or long buffer.
            if (buf.Length != info.Len)
            {
                throw (new Exception("Get " + info.Name + " bytes length is incorrect"));
            }
            info.FromBytes(buf);
            return info;
        }
        public async Task<UInt32> SetCommon(byte cs, IxrifenControlAbstractClass info)
        {
            // Types with zero length, such as the reboot command, are sent as a set request with
            // no data payload.
            if(info.Len ==0)
                return await usbControl.SetCur(cs);
            else { 
                byte[] buf = info.ToBytes();
                return await usbControl.SetCur(cs, buf); 
            }
        }

        public async Task<CropInfo> GetCrop()
        {
            return (CropInfo)await GetCommon(IXRIFEN_XUID_CROP, new CropInfo());
        }
        public async Task<UInt32> SetCrop(CropInfo info)
        {
            return (await SetCommon(IXRIFEN_XUID_CROP, info));
        }
        public async Task<AutoCropInfo> GetAutoCrop()
        {
            return (AutoCropInfo)await GetCommon(IXRIFEN_XUID_AUTO_CROP, new AutoCropInfo());
        }
        /// <summary>
        /// This overload carries the auto-crop selector even though it shares the SetCrop name; the
        /// argument type alone decides which control is written.
        /// </summary>
        public async Task<UInt32> SetCrop(AutoCropInfo info)
        {
            return (await SetCommon(IXRIFEN_XUID_AUTO_CROP, info));
        }
        public async Task<SwitchCameraInfo> GetSwitchCamera()
        {
            return (SwitchCameraInfo)await GetCommon(IXRIFEN_XUID_SWITCH_CAMERA, new SwitchCameraInfo());
        }
        public async Task<UInt32> SetSwitchCamera(SwitchCameraInfo info)
        {
            return (await SetCommon(IXRIFEN_XUID_SWITCH_CAMERA, info));
        }
        public async Task<VersionInfo> GetVersion()
        {
            return (VersionInfo)await GetCommon(IXRIFEN_XUID_VERSION, new VersionInfo());
        }
        public async Task<DetailInfo> GetDetail()
        {
            return (DetailInfo)await GetCommon(IXRIFEN_XUID_DETAIL, new DetailInfo());
        }
        public async Task<UInt32> SetDetail(DetailInfo info)
        {
            return (await SetCommon(IXRIFEN_XUID_DETAIL, info));
        }
        public async Task<UInt32> SetUpdate(UpdateInfo info)
        {
            return (await SetCommon(IXRIFEN_XUID_UPDATE, info));
        }
        public async Task<UInt32> SetFallback(FallbackInfo info)
        {
            return (await SetCommon(IXRIFEN_XUID_FALLBACK, info));
        }
        public async Task<UInt32> SetReboot()
        {
            return (await SetCommon(IXRIFEN_XUID_REBOOT, new RebootInfo()));
        }

        /// <summary>
        /// Sends only the file length, the other detail fields keep their defaults, to prepare the
        /// device for an incoming file.
        /// </summary>
        private async Task SetUpdateDetail( UInt32 len)
        {
            DetailInfo info = new DetailInfo();
            info.FileLength = (UInt32)len;
            await this.SetDetail(info);
        }

        private async Task UpdateFile(string md5, byte fileNum)
        {
            await Task.Delay(500);  //wait usb idle
            UpdateInfo  uinfo =new UpdateInfo();
            uinfo.fileNum=fileNum;
            uinfo.md5= md5;
            await this.SetUpdate(uinfo);
        }

        public async Task<UInt32> Upload(byte fileNum, Windows.Storage.StorageFile file)
        {
            var basicProperties = await file.GetBasicPropertiesAsync();

            // after set update detail, votebox will update storage partition
            await SetUpdateDetail((UInt32)basicProperties.Size);
            await Task.Delay(200);

            HashAlgorithmProvider hashProvider = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5);
            CryptographicHash hashFunc = hashProvider.CreateHash();

            var stream = await file.OpenSequentialReadAsync();

            Windows.Storage.Streams.Buffer readBuffer = new Windows.Storage.Streams.Buffer(MaxBufferSize);

            DataWriter output;
            output = usbControl.GetOutputWriter();

            UInt32 writeSize = 0;
            while (true)
            {
                // Each pass reads at most MaxBufferSize bytes, so a 2500-byte file goes out as
                // writes of 1024, 1024 and 452 bytes; a zero-length read ends the loop.
                var readBuf = await stream.ReadAsync(readBuffer, MaxBufferSize, InputStreamOptions.None);
                if (readBuf.Length < 1) break;
                // The MD5 covers exactly the bytes queued for the device, so the hex digest sent
                // afterwards lets the device check what it received.
                hashFunc.Append(readBuf);
                output.WriteBuffer(readBuf);
                UInt32 tmp = writeSize;
                // Each chunk is flushed to the device before the next read, so the writer never
                // holds more than one chunk.
                UInt32 result = await usbControl.WriteData(output);
                writeSize = tmp + result;
            }
            string hexMd5 = CryptographicBuffer.EncodeToHexString(hashFunc.GetValueAndReset());

            await Task.Delay(200);  

            // The checksum and file number are sent only after every chunk is written; the
            // returned count is the sum of the byte counts the device write reported.
            await UpdateFile(hexMd5, fileNum);
            return writeSize;
        }

        public async Task<UInt32> Upload(byte fileNum, System.IO.Stream input, UInt32 fileLen)
        {
            // The caller supplies the length; it has to match what the stream yields, because the
            // hash and byte count cover only what is actually read.
            await SetUpdateDetail(fileLen);

            // wait votebox to be ready (emmc to be formated)
            await Task.Delay(200);

            HashAlgorithmProvider hashProvider = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5);
            CryptographicHash hashFunc = hashProvider.CreateHash();

            byte[] readBuffer;
            readBuffer = new byte[MaxBufferSize];

            DataWriter output;
            output = usbControl.GetOutputWriter();

            UInt32 writeSize = 0;
            int readRet;
            while ((readRet=input.Read(readBuffer, 0, readBuffer.Length))>0)
            {
                byte[] readBufData;
                readBufData = new byte[readRet];
                // Copies only the bytes actually read, so the hash and the device see no stale
                // tail from the previous, longer chunk when the last read is short.
                Array.Copy(readBuffer, 0, readBufData, 0, readRet);
                var readBuf = CryptographicBuffer.CreateFromByteArray(readBufData);
                hashFunc.Append(readBuf);
                output.WriteBytes(readBufData);
                UInt32 tmp = writeSize;
                UInt32 result = await usbControl.WriteData(output);
                writeSize = tmp + result;
            }
            string hexMd5 = CryptographicBuffer.EncodeToHexString(hashFunc.GetValueAndReset());

            await Task.Delay(200);  

            await UpdateFile(hexMd5, fileNum);
            return writeSize;
        }
    }
}
