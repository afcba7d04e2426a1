using System;
using Windows.ApplicationModel;
using Windows.Devices.Enumeration;
using Windows.Graphics.Display;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.System.Display;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace UVCWindows
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// The deferral must be taken before the first await, or suspension can go ahead while
        /// cleanup is still running.
        /// </summary>
        private async void OnSuspending(object sender, SuspendingEventArgs e)
        {
            // Handle global application events only if this page is active
            if (Frame.CurrentSourcePageType == typeof(MainPage))
            {
                var deferral = e.SuspendingOperation.GetDeferral();
                // Teardown runs in the reverse order of setup: camera first, then UI.
                await this.CleanupCameraAsync();
                await this.CleanupUiAsync();
                deferral.Complete();
            }
        }

        private async void OnResuming(object sender, object o)
        {
            // Handle global application events only if this page is active
            if (Frame.CurrentSourcePageType == typeof(MainPage))
            {
                await this.SetupUiAsync();
                await this.InitializeCameraAsync();
            }
        }

        /// <summary>
        /// Invoked when this page is about to be displayed in a Frame.
        /// </summary>
        /// <param name="e">Event data that describes how this page was reached.  The Parameter
        /// property is typically used to configure the page.</param>
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            await this.SetupUiAsync();
            await this.InitializeCameraAsync();
        }

        /// <summary>
        /// Invoked immediately before the Page is unloaded and is no longer the current source of a parent Frame.
        /// </summary>
        /// <param name="e">
        /// Event data that can be examined by overriding code. The event data is representative
        /// of the navigation that has unloaded the current Page.
        /// </param>
        protected override async void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            await this.CleanupCameraAsync();
            await this.CleanupUiAsync();
        }

        private async void OnSoundLevelChanged(
            SystemMediaTransportControls sender,
            SystemMediaTransportControlsPropertyChangedEventArgs args)
        {
            // The sound level change may be raised off the UI thread, so the page check and camera
            // work run on the page dispatcher.
            await this
                .Dispatcher
                .RunAsync(CoreDispatcherPriority.Normal,
                    async () =>
                    {
                        // Handle global application events only if this page is active
                        if (args.Property == SystemMediaTransportControlsProperty.SoundLevel &&
                            Frame.CurrentSourcePageType == typeof(MainPage))
                        {
                            // Muting frees only the camera and leaves the UI set up, so unmuting
                            // needs only InitializeCameraAsync.
                            if (sender.SoundLevel == SoundLevel.Muted)
                            {
                                await this.CleanupCameraAsync();
                            }
                            else if (!this._isInitialized)
                            {
                                // This guard stops a non-muted level change from initializing the
                                // camera again while _isInitialized is set.
                                await this.InitializeCameraAsync();
                            }
                        }
                    });
        }
    }
}
