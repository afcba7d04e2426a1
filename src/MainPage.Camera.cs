/*
 * Connects the page to a USB video camera: it opens the camera's raw USB device for control
 * commands, pairs a device watcher with the page's event handlers, and rebuilds the camera list
 * when the page is resized. Button handlers read text boxes into crop, auto-crop and switch-camera
 * settings and send them through ixrifenControl, so InitializeIxrifenControl must have run first.
 * Other handlers pick a file, upload it to the camera and re-read the version.
 * currentCameraDeviceItem and noDeviceCameraDeviceItem are shared between listing, selection and
 * cleanup.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.Usb;
using Windows.Foundation.Metadata;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace UVCWindows
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Resolves deviceId to a UsbDevice and replaces ixrifenControl with a controller for it;
        /// when the lookup fails it throws and ixrifenControl keeps whatever value it had before.
        /// </summary>
        private async Task InitializeIxrifenControl(string deviceId)
        {
            UsbDevice ixrifenUsbDevice = await UsbDevice.FromIdAsync(deviceId);

            // Control commands need the raw USB handle. Without one no IxrifenControl is created.
            if (ixrifenUsbDevice == null)
                throw new Exception("Cannot get the usb device for controlling Ixrifen Camera");

            ixrifenControl = new IxrifenControl(ixrifenUsbDevice);
        }

        private async Task RegisterListeners()
        {
            RegisterEventHandlers();

            // The watcher is given the page itself and is started only after the event handlers
            // are registered.
            cameraDeviceWatcher = new CameraDeviceWatcher(this);
            cameraDeviceWatcher.Start();
        }

        private async Task UnregisterListeners()
        {
            // Stops the watcher before dropping it and removing handlers, the reverse of
            // RegisterListeners, and relies on RegisterListeners having created it.
            cameraDeviceWatcher.Stop();
            cameraDeviceWatcher = null;

            UnregisterEventHandlers();
        }

        /// <summary>
        /// Enumerates video capture devices, tears down the current camera if it no longer appears,
        /// then rebuilds the CameraDevices list on the UI thread with the current camera marked.
        /// </summary>
        private async Task FindCameraDeviceByPanelAsync()
        {
            DeviceInformationCollection allVideoDevices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);

            // Cleanup the cameraDevices.
            if (currentCameraDeviceItem.CameraDevice != null)
            {
                bool isGone = true;
                foreach (DeviceInformation device in allVideoDevices)
                {
                    // isGone stays true only when no enumerated video device has the current
                    // camera's Id, that is, when it has gone away.
                    if (currentCameraDeviceItem.CameraDevice.Id == device.Id)
                    {
                        isGone = false;
                        break;
                    }
                }

                // When the camera is gone, preview is stopped before camera resources are cleaned
                // up, and selection falls back to the no-device item so the list below marks that
                // one instead.
                if (isGone)
                {
                    await StopPreviewAsync();
                    await CleanupCameraAsync();

                    currentCameraDeviceItem = noDeviceCameraDeviceItem;
                }
            }

            // Items is a UI control, so the list is rebuilt through the Dispatcher rather than on
            // the thread that ran the enumeration.
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                CameraDevices.Items.Clear();

                // The no-device item is always added first, at index 0, before every real device.
                CameraDevices.Items.Add(noDeviceCameraDeviceItem);

                foreach (DeviceInformation device in allVideoDevices)
                {
                    // A new item is made for every device on each rebuild, so the current item is
                    // swapped for the fresh one with the same Id and disabled so it cannot be
                    // picked again; with devices A and B and B current, the list becomes [no
                    // device, A, B] with B selected.
                    CameraDeviceItem deviceItem = new CameraDeviceItem(this, device);
                    if (currentCameraDeviceItem.CameraDevice != null)
                    {
                        // currentCameraDevice maybe removed
                        if (device.Id == currentCameraDeviceItem.CameraDevice.Id)
                        {
                            currentCameraDeviceItem = deviceItem;
                            deviceItem.IsEnabled = false;
                            deviceItem.IsSelected = true;
                        }
                    }
                    CameraDevices.Items.Add(deviceItem);
                }

                // Reached when no enumerated device matched the current camera, so the no-device
                // item becomes the disabled, selected entry.
                if (currentCameraDeviceItem.CameraDevice == null)
                {
                    currentCameraDeviceItem = noDeviceCameraDeviceItem;
                    noDeviceCameraDeviceItem.IsEnabled = false;
                    noDeviceCameraDeviceItem.IsSelected = true;
                }
            });
        }

        private async void Page_SizeChanged(object sender, RoutedEventArgs e)
        {
            await FindCameraDeviceByPanelAsync();
            Calculate_ScrollViewerMenu_Height();
        }

        private async void Calculate_ScrollViewerMenu_Height() // calculate "ScrollViewerMenu.Height" to activate scrollbar.
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                // The menu gets whatever height the title leaves; with a parent 800 high and a
                // title 120 high it is set to 680.
                ScrollViewerMenu.Height = MainPageParent.ActualHeight - SettingTitleParent.ActualHeight;
            });
        }

        /// <summary>
        /// Each box must parse into its field's type; "70000" overflows a ushort (max 65535) and
        /// "300" a byte (max 255), and any such error returns without sending anything.
        /// </summary>
        private async void CropSetClick(object sender, RoutedEventArgs e)
        {
            CropInfo cropInfo = new CropInfo();
            try
            {
                cropInfo.x = ushort.Parse(CropInfoX.Text);
                cropInfo.y = ushort.Parse(CropInfoY.Text);
                cropInfo.w = ushort.Parse(CropInfoWidth.Text);
                cropInfo.h = ushort.Parse(CropInfoHeight.Text);
                cropInfo.t = ushort.Parse(CropInfoTime.Text);
                cropInfo.r = ushort.Parse(CropInfoRelayTimes.Text);
                cropInfo.rm = byte.Parse(CropInfoRelaySet.Text);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                return;
            }
            await ixrifenControl.SetCrop(cropInfo);
        }

        private async void AutoCropSetClick(object sender, RoutedEventArgs e)
        {
            AutoCropInfo autoCropInfo = new AutoCropInfo();
            try
            {
                autoCropInfo.mode = byte.Parse(AutoCropInfoMode.Text);
                autoCropInfo.t = ushort.Parse(AutoCropInfoTime.Text);
                autoCropInfo.r = ushort.Parse(AutoCropInfoRelayTimes.Text);
                autoCropInfo.rm = byte.Parse(AutoCropInfoRelaySet.Text);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                return;
            }
            await ixrifenControl.SetCrop(autoCropInfo);
        }

        private async void SwitchCameraInfoSetClick(object sender, RoutedEventArgs e)
        {
            // The current settings are read from the camera first so mode can be toggled: 0
            // becomes 1 and any other value becomes 0.
            SwitchCameraInfo info = await ixrifenControl.GetSwitchCamera();

            if (info.mode == 0)
                info.mode = 1;
            else
                info.mode = 0;

            try
            {
                info.t = ushort.Parse(SwitchCameraInfoTime.Text);
                info.r = ushort.Parse(SwitchCameraInfoRelayTimes.Text);
                info.rm = byte.Parse(SwitchCameraInfoRelaySet.Text);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                return;
            }
            await ixrifenControl.SetSwitchCamera(info);
        }

        private async void ChooseFileClick(object sender, RoutedEventArgs e)
        {
            var openPicker = new FileOpenPicker();
            // The "*" filter allows any file type; a cancelled pick leaves file null and the path
            // box unchanged.
            openPicker.FileTypeFilter.Add("*");
            file = await openPicker.PickSingleFileAsync();

            if (file != null)
                CustomFilePath.Text = file.Path;
        }

        private async void OnUpdateButtonClicked(Object sender, RoutedEventArgs e)
        {
            UpdateButton.IsEnabled = false;
            // SelectedIndex 0 gives index 1; with nothing selected, -1 gives 0.
            byte index = (byte)(UpdateComboBox.SelectedIndex + 1); // index starts from '1'.

            try
            {
                if (CustomFileCheckBox.IsChecked == true)
                    await UploadCustomFile(index);
                else
                    await UploadServerFile(index);

                // The button comes back when the upload returned without throwing, and the
                // version is then re-read from the camera; a failure is shown and brings it back too.
                UpdateButton.IsEnabled = true;

                await GetVersionFromCamera();
            }
            catch (Exception er)
            {
                UpdateButton.IsEnabled = true;
                // Any exception from the upload or from the version read is shown in a dialog, so
                // none escapes this async void handler.
                await new MessageDialog(er.Message).ShowAsync();
            }
        }
    }
}
