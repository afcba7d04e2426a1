/*
 * Combo box entries for cameras and video formats, a camera watcher, and helpers that switch the
 * control panel on or off. The page calls an entry's Selected_Event with the combo box that holds
 * it. The entry swaps itself with the page's current item (currentCameraDeviceItem or
 * currentVideoFormatItem), re-enabling the old entry and disabling the new one so the active
 * choice can't be picked again. A camera selection then tears down capture, looks for a matching
 * USB control device and restarts capture. A format selection pushes its encoding properties into
 * the page's _mediaCapture. The watcher hands device arrival, removal and update events to
 * page-level handlers.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Media.Capture;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Media.Capture.Frames;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Windows.Devices.Usb;
using Windows.Storage.Pickers;

namespace UVCWindows
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Base for entries that react when chosen; Selected_Event receives the ComboBox that owns
        /// the entry.
        /// </summary>
        internal abstract class CustomComboBoxItem : ComboBoxItem
        {
            internal abstract void Selected_Event(ComboBox sender);
        }

        internal class CameraDeviceItem : CustomComboBoxItem
        {
            internal MainPage CurrentPage { get; }
            internal DeviceInformation CameraDevice { get; set; }

            /// <summary>
            /// A null cameraDevice is allowed and leaves Content unset; selecting such an entry
            /// turns control off instead of starting capture.
            /// </summary>
            internal CameraDeviceItem(MainPage page, DeviceInformation cameraDevice) : base()
            {
                CurrentPage = page;
                CameraDevice = cameraDevice;
                if (cameraDevice != null) Content = cameraDevice.Name;
            }

            internal override async void Selected_Event(ComboBox sender)
            {
                // The page must already hold a current item before any selection is handled; while
                // it is null, selections are ignored.
                if (CurrentPage.currentCameraDeviceItem == null) return;
                // Capture is only cleaned up when the previous entry stood for a real camera, so a
                // null entry never triggers cleanup.
                if (CurrentPage.currentCameraDeviceItem.CameraDevice != null)
                    await CurrentPage.CleanupCameraAsync();
                // The current item must be in sender.Items, and every entry there is cast to
                // CameraDeviceItem.
                int index = sender.Items.IndexOf(CurrentPage.currentCameraDeviceItem);
                ((CameraDeviceItem)sender.Items[index]).IsEnabled = true;
                CurrentPage.currentCameraDeviceItem = this;
                int new_index = sender.Items.IndexOf(CurrentPage.currentCameraDeviceItem);
                ((CameraDeviceItem)sender.Items[new_index]).IsEnabled = false;
                // The control device is looked up before capture starts, so the control panel
                // state is settled first.
                if (CameraDevice != null)
                {
                    await TryGet_Ixrifen_Control_Device();
                    await CurrentPage.InitializeCameraAsync();
                }
                else CurrentPage.Disable_Ixrifen_Control();
            }

            /// <summary>
            /// Splits a device path into vendor, product and instance parts. For
            /// "\\?\USB#VID_A689&amp;PID_0001&amp;MI_00#6&amp;abc&amp;0&amp;0000#{guid}", VID is
            /// "VID_A689", PID is "PID_0001", and the "#" after PID begins the instance part. The
            /// last "&amp;" before "{" is the one ahead of "0000", so CustomId is
            /// "6&amp;abc&amp;0".
            /// </summary>
            private class DeviceId
            {
                private string VID { get; set; }
                private string PID { get; set; }
                private string CustomId { get; set; }
                public DeviceId(string Id)
                {
                    VID = null;
                    PID = null;
                    CustomId = null;
                    int vidIndex = Id.IndexOf("VID_");
                    if (vidIndex < 0) return;
                    // Eight characters cover "VID_" plus four hex digits; Substring throws if
                    // fewer than eight remain.
                    VID = Id.Substring(vidIndex, 8);
                    int pidIndex = Id.IndexOf("PID_", vidIndex + 8);
                    if (pidIndex < 0) return;
                    PID = Id.Substring(pidIndex, 8);
                    int hashIndex = Id.IndexOf("#", pidIndex + 8);
                    if (hashIndex < 0) return;
                    int braceIndex = Id.IndexOf("{", hashIndex + 1);
                    if (braceIndex < 0) return;
                    // LastIndexOf is applied only to the text before "{", so any "&" inside the
                    // braces is never used. An instance part with no "&", such as a plain serial
                    // number, is taken whole, up to the "#" before "{".
                    int ampersandIndex = Id.Substring(0, braceIndex).LastIndexOf("&");
                    if (ampersandIndex < hashIndex) ampersandIndex = braceIndex - 1;
                    CustomId = Id.Substring(hashIndex + 1, ampersandIndex - hashIndex - 1);
                }
                /// <summary>
                /// Any part left null by an early return in the constructor compares equal to
                /// another null. So two ids lacking a PID match when their VIDs agree. Comparison
                /// is exact and case-sensitive.
                /// </summary>
                public bool Check(object obj)
                {
                    if (!(obj is DeviceId)) return false;
                    DeviceId Id = (DeviceId)obj;
                    return (Id.VID == VID && Id.PID == PID && Id.CustomId == CustomId);
                }
            }

            /// <summary>
            /// Lists USB devices with the fixed vendor and product pair and compares each with this
            /// camera's id. CameraDevice must be non-null; Selected_Event only calls this when it
            /// is.
            /// </summary>
            internal async Task TryGet_Ixrifen_Control_Device()
            {
                uint vendorId = 0xA689;
                uint productId = 0x0001;

                string deviceSelector = UsbDevice.GetDeviceSelector(vendorId, productId);

                DeviceInformationCollection devices = await DeviceInformation.FindAllAsync(deviceSelector);

                DeviceId cameraId = new DeviceId(CameraDevice.Id);
                bool deviceIsFound = false;
                foreach (var device in devices)
                {
                    DeviceId controlId = new DeviceId(device.Id);
                    if (cameraId.Check(controlId))
                    {
                        // A control device that can't be opened, such as one that another app
                        // holds, counts as not found, instead of throwing into the caller.
                        try
                        {
                            await CurrentPage.Enable_Ixrifen_Control(device.Id);
                            deviceIsFound = true;
                        }
                        catch (Exception)
                        {
                        }
                        // The loop stops at the first matching id even if opening it failed, so
                        // later matches are not tried.
                        break;
                    }
                }

                // Reached both when no id matched and when the matching device could not be
                // opened.
                if (!deviceIsFound) CurrentPage.Disable_Ixrifen_Control();
            }
        }

        /// <summary>
        /// A format entry wrapping one VideoEncodingProperties, whose text is built once at
        /// construction from FormattedName.
        /// </summary>
        internal class VideoFormatItem : CustomComboBoxItem
        {
            internal MainPage CurrentPage { get; }
            internal VideoEncodingProperties EncodingProperties { get; set; }
            internal string FormattedName
            {
                get
                {
                    return EncodingProperties.Subtype + " "
                        + EncodingProperties.Width.ToString() + "x"
                        + EncodingProperties.Height.ToString() + "@"
                        + Math.Round((double)EncodingProperties.FrameRate.Numerator / EncodingProperties.FrameRate.Denominator, 2).ToString() + "fps"
                        + Math.Round(((double)EncodingProperties.Bitrate / 1024), 0).ToString() + "kb/s ("
                        + EncodingProperties.PixelAspectRatio.Numerator.ToString() + ":"
                        + EncodingProperties.PixelAspectRatio.Denominator.ToString() + ")";
                }
            }

            internal VideoFormatItem(MainPage page, VideoEncodingProperties encodingProperties) : base()
            {
                // FormattedName dereferences the properties at once, so null is refused here with
                // an explicit message.
                if (encodingProperties == null) throw new Exception("Encoding Properties for Video Format Item cannot be null.");
                CurrentPage = page;
                EncodingProperties = encodingProperties;
                Content = FormattedName;
            }

            internal override async void Selected_Event(ComboBox sender)
            {
                // Same precondition as the camera entry: nothing happens until the page has a
                // current format.
                if (CurrentPage.currentVideoFormatItem == null) return;
                int old_index = sender.Items.IndexOf(CurrentPage.currentVideoFormatItem);
                ((VideoFormatItem)sender.Items[old_index]).IsEnabled = true;
                CurrentPage.currentVideoFormatItem = this;
                int new_index = sender.Items.IndexOf(CurrentPage.currentVideoFormatItem);
                ((VideoFormatItem)sender.Items[new_index]).IsEnabled = false;
                // Stream properties go to the device controller first, then the same properties
                // and their extra property set to the capture preview. _mediaCapture must already
                // be initialized.
                await CurrentPage._mediaCapture.VideoDeviceController
                    .SetMediaStreamPropertiesAsync(MediaStreamType.VideoPreview, EncodingProperties);
                await CurrentPage._mediaCapture.SetEncodingPropertiesAsync(MediaStreamType.VideoPreview,
                    EncodingProperties, EncodingProperties.Properties);
            }
        }

        internal partial class CameraDeviceWatcher
        {
            /// <summary>
            /// Handlers are attached in the constructor, so Start may be called at any later time
            /// without missing events.
            /// </summary>
            internal DeviceWatcher deviceWatcher;
            private MainPage mainPage = null;

            internal CameraDeviceWatcher(MainPage page)
            {
                mainPage = page;
                deviceWatcher = DeviceInformation.CreateWatcher(DeviceClass.VideoCapture);
                deviceWatcher.Added += DeviceWatcher_Added;
                deviceWatcher.Removed += DeviceWatcher_Removed;
                deviceWatcher.Updated += DeviceWatcher_Updated;
            }

            internal void Start()
            {
                // Start is skipped only when the watcher is already Started; any other status is
                // passed on to DeviceWatcher.Start.
                if (deviceWatcher.Status != DeviceWatcherStatus.Started) deviceWatcher.Start();
            }

            internal void Stop()
            {
                // Stop is skipped only when the watcher is already Stopped.
                if (deviceWatcher.Status != DeviceWatcherStatus.Stopped) deviceWatcher.Stop();
            }

            /// <summary>
            /// DeviceWatcher raises its events off the UI thread. Each handler forwards straight to
            /// the matching page-level On method, which is called without await.
            /// </summary>
            private async void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
            {
                OnDeviceAdded(sender, args);
            }

            private async void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
            {
                OnDeviceRemoved(sender, args);
            }

            private async void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
            {
                OnDeviceUpdated(sender, args);
            }
        }

        /// <summary>
        /// Enables every crop, auto-crop, camera-switch, file, update, fallback and reboot control.
        /// This mirrors Disable_All_Control_Settings, so a control added to one list belongs in the
        /// other.
        /// </summary>
        private void Enable_All_Control_Settings()
        {
            CropInfoX.IsEnabled = true;
            CropInfoY.IsEnabled = true;
            CropInfoWidth.IsEnabled = true;
            CropInfoHeight.IsEnabled = true;
            CropInfoTime.IsEnabled = true;
            CropInfoRelayTimes.IsEnabled = true;
            CropInfoRelaySet.IsEnabled = true;
            CropInfoButton.IsEnabled = true;
            AutoCropInfoMode.IsEnabled = true;
            AutoCropInfoTime.IsEnabled = true;
            AutoCropInfoRelayTimes.IsEnabled = true;
            AutoCropInfoRelaySet.IsEnabled = true;
            AutoCropButton.IsEnabled = true;
            SwitchCameraInfoTime.IsEnabled = true;
            SwitchCameraInfoRelayTimes.IsEnabled = true;
            SwitchCameraInfoRelaySet.IsEnabled = true;
            SwitchCameraButton.IsEnabled = true;
            CustomFileCheckBox.IsEnabled = true;
            ChooseFileButton.IsEnabled = true;
            UpdateComboBox.IsEnabled = true;
            UpdateButton.IsEnabled = true;
            FallbackComboBox.IsEnabled = true;
            FallbackButton.IsEnabled = true;
            CameraSystemRebootButton.IsEnabled = true;
        }

        private void Disable_All_Control_Settings()
        {
            // Version fields are reset only on disable; this class never refills them.
            HardwareVersionText.Text = "Unknown";
            FirmwareVersionText.Text = "Unknown";
            ApplicationVersionText.Text = "Unknown";
            InitdVersionText.Text = "Unknown";
            ConfigVersionText.Text = "Unknown";
            WinUSBVersionText.Text = "Unknown";
            CropInfoX.IsEnabled = false;
            CropInfoY.IsEnabled = false;
            CropInfoWidth.IsEnabled = false;
            CropInfoHeight.IsEnabled = false;
            CropInfoTime.IsEnabled = false;
            CropInfoRelayTimes.IsEnabled = false;
            CropInfoRelaySet.IsEnabled = false;
            CropInfoButton.IsEnabled = false;
            AutoCropInfoMode.IsEnabled = false;
            AutoCropInfoTime.IsEnabled = false;
            AutoCropInfoRelayTimes.IsEnabled = false;
            AutoCropInfoRelaySet.IsEnabled = false;
            AutoCropButton.IsEnabled = false;
            SwitchCameraInfoTime.IsEnabled = false;
            SwitchCameraInfoRelayTimes.IsEnabled = false;
            SwitchCameraInfoRelaySet.IsEnabled = false;
            SwitchCameraButton.IsEnabled = false;
            CustomFileCheckBox.IsEnabled = false;
            ChooseFileButton.IsEnabled = false;
            UpdateComboBox.IsEnabled = false;
            UpdateButton.IsEnabled = false;
            FallbackComboBox.IsEnabled = false;
            FallbackButton.IsEnabled = false;
            CameraSystemRebootButton.IsEnabled = false;
        }

        /// <summary>
        /// Gives the scroll viewer whatever height the title leaves. ActualHeight is only
        /// meaningful after layout, so this is for use once the page has been measured.
        /// </summary>
        private void Resize_Setting_Menu()
        {
            ScrollViewerMenu.Height = MainPageParent.ActualHeight - SettingTitleParent.ActualHeight;
        }
    }
}
