/*
 * Keeps camera selection current: added, removed and updated device events all queue the page's
 * camera search by panel onto its UI dispatcher, so any change in the device list reruns the same
 * lookup.
 */
using System;
using Windows.Devices.Enumeration;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace UVCWindows
{
    public sealed partial class MainPage : Page
    {
        internal partial class CameraDeviceWatcher
        {
            private async void OnDeviceAdded(DeviceWatcher sender, DeviceInformation args)
            {
                // Watcher events arrive off the UI thread; the async lambda runs as a plain
                // dispatcher handler, so this await ends when the search starts, not when it
                // finishes.
                await this.mainPage.Dispatcher.RunAsync(
                    CoreDispatcherPriority.Normal,
                    async () => { await this.mainPage.FindCameraDeviceByPanelAsync(); });
            }

            private async void OnDeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate args)
            {
                await this.mainPage.Dispatcher.RunAsync(
                    CoreDispatcherPriority.Normal,
                    async () => { await this.mainPage.FindCameraDeviceByPanelAsync(); });
            }

            private async void OnDeviceUpdated(DeviceWatcher sender, DeviceInformationUpdate args)
            {
                await this.mainPage.Dispatcher.RunAsync(
                    CoreDispatcherPriority.Normal,
                    async () => { await this.mainPage.FindCameraDeviceByPanelAsync(); });
            }
        }
    }
}
