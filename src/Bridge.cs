using System;
using System.Threading.Tasks;
using Windows.Storage;

namespace UVCWindows
{
    /// <summary>
    /// The page's package uploads, fallback, reboot and version query, done through the
    /// IxrifenControl that the page has open. The calls the page does not await wait on the
    /// thread pool and finish before they return.
    /// </summary>
    static class Bridge
    {
        private static IxrifenControl control;

        /// <summary>
        /// True when a camera control is open.
        /// </summary>
        public static Task<bool> XUVC_Init_Bridge()
        {
            control = IxrifenControl.Current;
            return Task.FromResult(control != null);
        }

        public static void XUVC_Uninit_Bridge()
        {
            control = null;
        }

        /// <summary>
        /// Uploads the package file at path as file fileNum; the page passes the same number as
        /// index.
        /// </summary>
        public static void XUVC_Upload_Firmware(byte fileNum, string path, int index)
        {
            UploadPackageFile(fileNum, path);
        }

        public static void XUVC_Upload_HardwareSpec(byte fileNum, string path)
        {
            UploadPackageFile(fileNum, path);
        }

        /// <summary>
        /// Falls back the entry n of the page's fallback list, numbered from 1 on the camera as
        /// BoardReboot_SetFallback numbers it.
        /// </summary>
        public static async Task XUVC_MultiFall_Bridge(int n)
        {
            await control.SetFallback(new FallbackInfo { fileNum = (byte)(n + 1) });
        }

        public static void XUVC_System_Reboot_Bridge(int n)
        {
            Task.Run(() => control.SetReboot()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The camera's version text of file n, numbered as UpdateInfo.FileName numbers them; null
        /// for any other n.
        /// </summary>
        public static async Task<string> XUVC_Query_UVC_Version(int n)
        {
            VersionInfo info = await control.GetVersion();
            switch (n)
            {
                case 1:
                    return info.Application.ToString();
                case 2:
                    return info.Initd.ToString();
                case 3:
                    return info.Config.ToString();
                case 4:
                    return info.WinUSB.ToString();
                default:
                    return null;
            }
        }

        private static void UploadPackageFile(byte fileNum, string path)
        {
            Task.Run(async () =>
            {
                StorageFile file = await StorageFile.GetFileFromApplicationUriAsync(new Uri("ms-appx:///" + path));
                await control.Upload(fileNum, file);
            }).GetAwaiter().GetResult();
        }
    }
}
