using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Devices.Usb;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage;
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

        /// <summary>
        /// The control that is open, which Bridge works through: the USB device opens only once.
        /// </summary>
        public static IxrifenControl Current { get; private set; }

        /// <summary>
        /// The crop and auto-crop states that the page shows on its toggle buttons.
        /// </summary>
        public bool CropFeatureStatus { get; set; }
        public bool AutoCropStatus { get; set; }

        public IxrifenControl(UsbDevice usbDevice)
        {
            // The number passed here is handed to the WinUSB layer together with the device; every
            // control below goes through this one connection.
            usbControl = new IxrifenWinUSBControl(usbDevice, 19);
            Current = this;
        }
        public void Dispose()
        {
            usbControl.Dispose();
            Current = null;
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
            info.FileLength = len;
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

            using var stream = await file.OpenSequentialReadAsync();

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
                // Each chunk is flushed to the device before the next read, so the writer never
                // holds more than one chunk.
                UInt32 result = await usbControl.WriteData(output);
                writeSize += result;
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
                UInt32 result = await usbControl.WriteData(output);
                writeSize += result;
            }
            string hexMd5 = CryptographicBuffer.EncodeToHexString(hashFunc.GetValueAndReset());

            await Task.Delay(200);  

            await UpdateFile(hexMd5, fileNum);
            return writeSize;
        }

        /// <summary>
        /// 1 when the camera took every byte of the info, else 0.
        /// </summary>
        private static ushort Taken(UInt32 written, IxrifenControlAbstractClass info)
        {
            return (ushort)(written == info.Len ? 1 : 0);
        }

        /// <summary>
        /// Major, Minor, Build and Revision, in that order.
        /// </summary>
        private static ushort[] Numbers(Version version)
        {
            return new ushort[] { version.Major, version.Minor, version.Build, version.Revision };
        }

        /// <summary>
        /// The crop is on when the camera's crop has a width and a height.
        /// </summary>
        public async Task GetCropFeatureParameters()
        {
            CropInfo info = await GetCrop();
            CropFeatureStatus = info.w != 0 && info.h != 0;
        }

        /// <summary>
        /// Auto crop is on when the camera's mode is not 0.
        /// </summary>
        public async Task GetAutoCropParameters()
        {
            AutoCropInfo info = await GetAutoCrop();
            AutoCropStatus = info.mode != 0;
        }

        public async Task<UInt32> SetCropFeatureParameters(ushort t, ushort rm, ushort w, ushort h, ushort x, ushort y)
        {
            return await SetCrop(new CropInfo { x = x, y = y, w = w, h = h, t = t, rm = (byte)rm });
        }

        public async Task<UInt32> SetAutoCropParameters(ushort t, ushort mode, ushort rm)
        {
            return await SetCrop(new AutoCropInfo { mode = (byte)mode, t = t, rm = (byte)rm });
        }

        /// <summary>
        /// Writes an all-zero crop. The page calls this without await, so it waits on the thread
        /// pool, never on the UI thread's context.
        /// </summary>
        public ushort ResetCropFeatureParameters()
        {
            CropInfo info = new CropInfo();
            return Taken(Task.Run(() => SetCrop(info)).GetAwaiter().GetResult(), info);
        }

        /// <summary>
        /// Writes an all-zero auto crop, waiting as ResetCropFeatureParameters does.
        /// </summary>
        public ushort ResetAutoCropParameters()
        {
            AutoCropInfo info = new AutoCropInfo();
            return Taken(Task.Run(() => SetCrop(info)).GetAwaiter().GetResult(), info);
        }

        /// <summary>
        /// The switch goes over USB, so the server settings and the file are not used.
        /// </summary>
        public async Task<ushort> SetSceneSwitchFile(string protocol, string baseUrl, ushort port, string filePath,
            string accessToken, ushort relaySet, ushort time, byte mode)
        {
            SwitchCameraInfo info = new SwitchCameraInfo { mode = mode, t = time, rm = (byte)relaySet };
            return Taken(await SetSwitchCamera(info), info);
        }

        /// <summary>
        /// Uploads the file over USB, so the server settings are not used. A bare name such as
        /// "firmware.bin" is in the app's local folder.
        /// </summary>
        public async Task<ushort> SetUpdateServer(string protocol, string baseUrl, ushort port, string filePath,
            string accessToken, byte fileNum)
        {
            StorageFile file = Path.IsPathRooted(filePath)
                ? await StorageFile.GetFileFromPathAsync(filePath)
                : await ApplicationData.Current.LocalFolder.GetFileAsync(filePath);
            var basicProperties = await file.GetBasicPropertiesAsync();
            UInt32 written = await Upload(fileNum, file);
            return written == basicProperties.Size ? WebServerControl.ERR_OK : WebServerControl.ERR_HTTP_COMMUNICATION;
        }

        /// <summary>
        /// Writes the camera's versions to Versions.txt in the app's local folder.
        /// </summary>
        public async Task WriteVersionFile()
        {
            VersionInfo info = await GetVersion();
            StorageFile versionFile = await ApplicationData.Current.LocalFolder.CreateFileAsync("Versions.txt",
                CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(versionFile, info.ToString());
        }

        /// <summary>
        /// Packs Versions.txt and the files of the package's UbuntuConfig folder into firmware.bin,
        /// a tgz in the app's local folder. 1 when it is written, 0 on failure.
        /// </summary>
        public int MakeFirmwareFile()
        {
            string localFolder = ApplicationData.Current.LocalFolder.Path;
            string configFolder = Path.Combine(Package.Current.InstalledLocation.Path, "UbuntuConfig");
            try
            {
                using (FileStream output = File.Create(Path.Combine(localFolder, "firmware.bin")))
                using (GZipStream gzip = new GZipStream(output, CompressionLevel.Optimal))
                using (TarWriter tar = new TarWriter(gzip))
                {
                    tar.WriteEntry(Path.Combine(localFolder, "Versions.txt"), "Versions.txt");
                    foreach (string path in Directory.GetFiles(configFolder))
                        tar.WriteEntry(path, Path.GetFileName(path));
                }
                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The hardware version as ASCII text and the firmware version's four numbers as bytes,
        /// under the page's offset keys. The page calls this without await, so it waits on the
        /// thread pool.
        /// </summary>
        public Dictionary<int, byte[]> GetVersionFromDevice(VersionType type)
        {
            VersionInfo info = Task.Run(() => GetVersion()).GetAwaiter().GetResult();
            return new Dictionary<int, byte[]>
            {
                { MainPage.Version_Hardware_Offset, Encoding.ASCII.GetBytes(info.Hardware.ToString()) },
                { MainPage.Version_Firmware_Offset, Numbers(info.Firmware).Select(n => (byte)n).ToArray() }
            };
        }

        public async Task<ushort[]> ReadAp1ConfigVersion()
        {
            return Numbers((await GetVersion()).Config);
        }

        /// <summary>
        /// The application version as four bytes with Minor and Build in the high nibble, as the
        /// page decodes them.
        /// </summary>
        public async Task<byte[]> ReadAp0AppVersion()
        {
            Version application = (await GetVersion()).Application;
            return new byte[] { (byte)application.Major, (byte)(application.Minor << 4),
                (byte)(application.Build << 4), (byte)application.Revision };
        }

        public async Task<Dictionary<string, ushort[]>> ReadAp0WinUsbConfigVersionAsync()
        {
            VersionInfo info = await GetVersion();
            return new Dictionary<string, ushort[]>
            {
                { "WinUSB_Server", Numbers(info.WinUSB) },
                { "ConfigServer", Numbers(info.Config) },
                { "InitdServer", Numbers(info.Initd) },
                { "AppServer", Numbers(info.Application) }
            };
        }
    }
}
