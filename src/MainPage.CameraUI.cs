/*
 * Runs the camera side of the main page: it starts the preview, fills and clears the video format
 * list, handles capture failures, shows version data read through ixrifenControl, and turns the
 * device control widgets on or off. Each change to page controls goes through Dispatcher.RunAsync
 * so it runs on the UI thread. InitializeCameraUIAsync and CleanupCameraUIAsync form a pair around
 * VideoFormats and currentVideoFormatItem. EnableCameraControl and DisableCameraControl switch the
 * same set of controls, and the disable path also resets every version field to "Unknown".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.Devices;
using Windows.Media.MediaProperties;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using Windows.Devices.Usb;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.System.Display;
using System.Diagnostics;

namespace UVCWindows
{
    public sealed partial class MainPage : Page
    {
        private async Task StartPreviewAsync()
        {
            // Keeps the display from dimming or sleeping while the preview is shown.
            _displayRequest.RequestActive();
            // The preview element is bound to the capture object before the preview starts, so the
            // first frames have somewhere to render.
            PreviewControl.Source = _mediaCapture;
            await _mediaCapture.StartPreviewAsync();
            // Set only after StartPreviewAsync returns; if that call throws, the flag keeps its
            // earlier value.
            _isPreviewing = true;
        }

        private async Task InitializeCameraUIAsync()
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate
            {
                // Cast throws if any preview property is not a VideoEncodingProperties. The
                // sequence is lazy, so it is enumerated twice: once by First and once by the loop.
                IEnumerable<VideoEncodingProperties> encodingProperties = _mediaCapture.VideoDeviceController.GetAvailableMediaStreamProperties(MediaStreamType.VideoPreview).Cast<VideoEncodingProperties>();
                // The first format becomes the selected, non-clickable entry and the current
                // format. First throws when the device reports no preview formats.
                VideoFormatItem default_item = new VideoFormatItem(this, encodingProperties.First());
                default_item.IsEnabled = false;
                default_item.IsSelected = true;
                VideoFormats.Items.Add(default_item);
                currentVideoFormatItem = default_item;
                foreach (VideoEncodingProperties encodingProperty in encodingProperties)
                {
                    // Skips any format that Equals reports as matching the default, so the default
                    // is not listed twice.
                    if (encodingProperty.Equals(currentVideoFormatItem.EncodingProperties))
                        continue;
                    VideoFormatItem item = new VideoFormatItem(this, encodingProperty);
                    VideoFormats.Items.Add(item);
                }
                // The list is enabled only after every entry is added, so no selection can happen
                // on a half-filled list.
                VideoFormats.IsEnabled = true;
            });
        }

        private async Task CleanupCameraUIAsync()
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                // The control is disabled before it is cleared, and the current item is then
                // dropped so no stale format stays referenced.
                VideoFormats.IsEnabled = false;
                VideoFormats.Items.Clear();
                currentVideoFormatItem = null;
            });
        }

        private async void MediaCapture_Failed(MediaCapture sender, MediaCaptureFailedEventArgs errorEventArgs)
        {
            // The failure code is written in hexadecimal.
            Debug.WriteLine("MediaCapture_Failed: (0x{0:X}) {1}", errorEventArgs.Code, errorEventArgs.Message);
            // UpdateUi is queued only after the camera cleanup has finished.
            await CleanupCameraAsync();
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, UpdateUi);
        }

        private async Task UpdateCameraInfo()
        {
            // The device query is awaited before the dispatcher call, so the UI lambda only copies
            // values that were already read.
            VersionInfo versionInfo = await ixrifenControl.GetVersion();

            await Dispatcher.RunAsync(CoreDispatcherPriority.High, () =>
            {
                HardwareVersionText.Text = versionInfo.Hardware.ToString();
                FirmwareVersionText.Text = versionInfo.Firmware.ToString();
                ApplicationVersionText.Text = versionInfo.Application.ToString();
                InitdVersionText.Text = versionInfo.Initd.ToString();
                ConfigVersionText.Text = versionInfo.Config.ToString();
                WinUSBVersionText.Text = versionInfo.WinUSB.ToString();
            });
        }

        private async Task EnableCameraControl()
        {
            // The version read is awaited first; if it throws, none of the controls below are
            // enabled.
            await GetVersionFromCamera();
            await Dispatcher.RunAsync(CoreDispatcherPriority.High, () =>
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
            });
        }

        private async Task DisableCameraControl()
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.High, () =>
            {
                // The version fields are reset so no values from a disconnected camera stay on
                // screen.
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
            });
        }
    }
}
