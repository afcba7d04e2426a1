/*
 * Runs a camera page that previews a chosen camera through MediaCapture and, through the shared
 * ixrifenControl object, reads the device's version numbers, sets its crop, auto-crop and
 * scene-switch parameters and sends update files using the update-server settings held in fields.
 * Page_Loaded and Application_Resuming call InitializeCameraAsync, which creates a capture for
 * currentCameraDeviceItem, starts the preview, builds the camera UI, looks up the control and
 * shows the crop states. CleanupCameraAsync takes that down again and is called from
 * Application_Suspending, the version-reading error path and the camera switch.
 * InitializeCameraAsync creates nothing while _mediaCapture is set, so cleanup must run before a
 * camera can be opened again. The crop, auto-crop, switch and update handlers act only while
 * ixrifenControl is non-null, and the switch and update handlers also need a picked file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows.Input;
using System.IO;
using Windows.ApplicationModel;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.ViewManagement;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.System.Display;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using System.Diagnostics;
using Windows.UI.Xaml.Media.Imaging;
using System.Text;
using Windows.Media.Devices.Core;
using Windows.Networking.BackgroundTransfer;

namespace UVCWindows
{
    public sealed partial class MainPage : Page
    {
        // Prevent the device from sleeping while the preview is running
        private readonly DisplayRequest _displayRequest = new DisplayRequest();

        /// <summary>
        /// Transport controls of the view this page was created on. RegisterEventHandlers attaches
        /// OnSoundLevelChanged to its PropertyChanged event and UnregisterEventHandlers detaches
        /// it.
        /// </summary>
        private readonly SystemMediaTransportControls _systemMediaControls = SystemMediaTransportControls.GetForCurrentView();

        // MediaCapture and its state variables
        private MediaCapture _mediaCapture;

        /// <summary>
        /// Set to true only at the very end of InitializeCameraAsync, once a capture has been
        /// created and initialized. A failed initialization leaves it false, so CleanupCameraAsync
        /// then skips the whole teardown.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// StopPreviewAsync calls MediaCapture.StopPreviewAsync only while this is true, and both
        /// StopPreviewAsync and CleanupCameraAsync clear it afterwards.
        /// </summary>
        private bool _isPreviewing;

        private CameraDeviceItem noDeviceCameraDeviceItem;
        /// <summary>
        /// Shared by version reading, the crop and auto-crop buttons, the scene switch and the
        /// update handlers. Disable_Ixrifen_Control disposes it and sets it to null, after which
        /// those handlers return without doing anything.
        /// </summary>
        private IxrifenControl ixrifenControl;
        private CameraDeviceWatcher cameraDeviceWatcher;
        /// <summary>
        /// Its CameraDevice.Id becomes the VideoDeviceId when InitializeCameraAsync builds the
        /// capture settings.
        /// </summary>
        private CameraDeviceItem currentCameraDeviceItem;
        private VideoFormatItem currentVideoFormatItem;

        /// <summary>
        /// The four update-server fields are passed, in this order, to SetUpdateServer and
        /// SetSceneSwitchFile. CleanupUiAsync nulls the three strings, and SetupUiAsync and Reset
        /// fill all four again with the defaults.
        /// </summary>
        private string updateServerProtocol;
        private string updateServerBaseUrl;
        private ushort updateServerPort;
        private string updateServerAccessToken;

        /// <summary>
        /// Only cleared here, in CleanupUiAsync.
        /// </summary>
        private Timer checkVersionTimer;

        /// <summary>
        /// The last .tgz picked by CustomFile_ChooseFile_Button_Clicked or UploadCustomFile. A
        /// cancelled picker writes null into it, and the switch and update handlers do nothing
        /// while it is null.
        /// </summary>
        StorageFile file;

        private bool _isCustomCamera;

        // Update-server settings that SetupUiAsync and Reset put back
        private const string WEB_SERVICE_DEFAULT_PROTOCOL = "http";
        private const string WEB_SERVICE_DEFAULT_HOST = "localhost";
        /// <summary>
        /// Port 80 is the standard HTTP port, which matches the "http" default protocol.
        /// </summary>
        private const ushort WEB_SERVICE_DEFAULT_PORT = 80;
        private const string WEB_SERVICE_DEFAULT_ACCESS_TOKEN = "";

        // Keys of GetVersionFromDevice: the offsets of the Hardware and Firmware slots in VersionInfo
        internal const int Version_Hardware_Offset = 0;
        /// <summary>
        /// The firmware entry stored under this key is shown as four dotted numbers by
        /// GetVersionFromCamera.
        /// </summary>
        internal const int Version_Firmware_Offset = 8;

        /// <summary>
        /// InitializeComponent runs first, so the named XAML elements exist before any of the
        /// handlers subscribed below can fire. The no-device item is created once and reused for
        /// the whole life of the page.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();

            // The no-device item is the current camera until a camera is chosen.
            noDeviceCameraDeviceItem = new CameraDeviceItem(this, null);
            currentCameraDeviceItem = noDeviceCameraDeviceItem;

            Loaded += Page_Loaded;
            SizeChanged += Page_SizeChanged;
            Application.Current.Suspending += OnSuspending;
            Application.Current.Resuming += OnResuming;
        }

        private async void Application_Suspending(object sender, SuspendingEventArgs e)
        {
            // Handle global application events only if this page is active
            if (Frame.CurrentSourcePageType == typeof(MainPage))
            {
                // Suspension waits until Complete is called. Without the deferral, the app could
                // be suspended at the first await, before the camera has been released.
                var deferral = e.SuspendingOperation.GetDeferral();
                await CleanupCameraAsync();
                deferral.Complete();
            }
        }

        /// <summary>
        /// Cleanup on suspend disposed and nulled _mediaCapture, so this call builds a fresh
        /// capture for the same currentCameraDeviceItem.
        /// </summary>
        private async void Application_Resuming(object sender, object o)
        {
            // Handle global application events only if this page is active
            if (Frame.CurrentSourcePageType == typeof(MainPage))
            {
                await InitializeCameraAsync();
            }
        }

        /// <summary>
        /// Every property change on the transport controls runs InitializeCameraUIAsync again,
        /// whatever property changed.
        /// </summary>
        private async void SystemMediaControls_PropertyChanged(SystemMediaTransportControls sender, SystemMediaTransportControlsPropertyChangedEventArgs args)
        {
            await InitializeCameraUIAsync();
        }

        #region Initialization of Camera

        /// <summary>
        /// Each awaited step depends on the one before it: capture initialization, then preview,
        /// then camera UI, then control lookup and enabling, then the crop states. An exception
        /// thrown after the preview has started is not caught here.
        /// </summary>
        private async Task InitializeCameraAsync()
        {
            Debug.WriteLine("InitializeCameraAsync");

            // Creation is guarded by the null check, so repeated calls from Page_Loaded, resume or
            // the error path are no-ops until cleanup has disposed and nulled _mediaCapture.
            // Nothing is created while the no-device item is chosen.
            if (_mediaCapture == null && currentCameraDeviceItem.CameraDevice != null)
            { // Create MediaCapture and its settings
                _mediaCapture = new MediaCapture();

                // Register for a notification when something goes wrong
                _mediaCapture.Failed += MediaCapture_Failed;

                // StreamingCaptureMode.Video opens only the video stream, so no microphone is
                // opened alongside the camera.
                var settings = new MediaCaptureInitializationSettings
                {
                    VideoDeviceId = currentCameraDeviceItem.CameraDevice.Id,
                    StreamingCaptureMode = StreamingCaptureMode.Video
                };

                // Initialize MediaCapture
                try
                {
                    // On a failure, such as denied access, or a device that another app holds,
                    // which may first show at the preview start, the preview, the capture and the
                    // control are released and nothing below runs, so a later call can try again.
                    await _mediaCapture.InitializeAsync(settings);
                    Debug.WriteLine("settings _mediaCapture");

                    // The preview starts before the format list is built.
                    await StartPreviewAsync();
                }
                catch (Exception ex)
                {
                    // _isInitialized is still false at this point, so this catch block does its
                    // own teardown instead of relying on CleanupCameraAsync, which would skip it.
                    Debug.WriteLine(ex.StackTrace);
                    ReleasePreview();
                    _mediaCapture.Failed -= MediaCapture_Failed;
                    _mediaCapture.Dispose();
                    _mediaCapture = null;
                    Disable_Ixrifen_Control();
                    return;
                }

                // This runs only after a successful preview start, because the catch above returns
                // before reaching it.
                await InitializeCameraUIAsync();

                // Versions are read before the crop parameters, and this call shares the same
                // ixrifenControl. If ixrifenControl is null, both are skipped and the controls below are
                // disabled and zeroed. A control that a cleanup released, on resume or unmute, is
                // looked up again first.
                if (ixrifenControl == null)
                    await currentCameraDeviceItem.TryGet_Ixrifen_Control_Device();
                // EnableCameraControl runs whether or not the lookup found a control. The branch
                // below decides what the crop controls show.
                await EnableCameraControl();

                if (ixrifenControl != null)
                {
                    // AutoCropStatus and CropFeatureStatus are read right after these two awaits.
                    // The button labels therefore reflect the state these calls leave behind, and
                    // the click handlers later toggle from that state.
                    await ixrifenControl.GetAutoCropParameters();

                    await ixrifenControl.GetCropFeatureParameters();

                    if (ixrifenControl.AutoCropStatus)
                    {
                        AutoCropButton.Content = "Autocrop (On)";
                    }
                    else
                    {
                        AutoCropButton.Content = "Autocrop (Off)";
                    }

                    if (ixrifenControl.CropFeatureStatus)
                    {
                        CropInfoButton.Content = "Set (On)";
                    }
                    else
                    {
                        CropInfoButton.Content = "Set (Off)";
                    }
                }
                else
                {
                    //重启设备
                    CameraSystemRebootButton.IsEnabled = false;

                    //场景切换
                    SwitchCameraButton.IsEnabled = false;

                    //自动裁切
                    AutoCropButton.IsEnabled = false;

                    // Each field is zeroed as well as disabled, so values shown for a previously
                    // opened control do not stay on screen.
                    AutoCropInfoRelayTimes.IsEnabled = false;
                    AutoCropInfoRelayTimes.Text = "0";

                    AutoCropInfoRelaySet.IsEnabled = false;
                    AutoCropInfoRelaySet.Text = "0";

                    AutoCropInfoMode.IsEnabled = false;
                    AutoCropInfoMode.Text = "0";

                    AutoCropInfoTime.IsEnabled = false;
                    AutoCropInfoTime.Text = "0";

                    //CROP_FEATURE
                    CropInfoButton.IsEnabled = false;

                    CropInfoRelayTimes.IsEnabled = false;
                    CropInfoRelayTimes.Text = "0";

                    CropInfoRelaySet.IsEnabled = false;
                    CropInfoRelaySet.Text = "0";

                    CropInfoTime.IsEnabled = false;
                    CropInfoTime.Text = "0";

                    CropInfoWidth.IsEnabled = false;
                    CropInfoWidth.Text = "0";

                    CropInfoHeight.IsEnabled = false;
                    CropInfoHeight.Text = "0";

                    CropInfoX.IsEnabled = false;
                    CropInfoX.Text = "0";

                    CropInfoY.IsEnabled = false;
                    CropInfoY.Text = "0";
                }

                // CleanupCameraAsync relies on this flag to decide whether to dispose.
                _isInitialized = true;
            }
        }

        /// <summary>
        /// Callers must keep _mediaCapture non-null while _isPreviewing is true. The switch handler
        /// calls this just before it disposes and nulls the capture.
        /// </summary>
        private async Task StopPreviewAsync()
        {
            Debug.WriteLine("StopPreviewAsync");

            if (_isPreviewing)
            {
                // Stop the preview
                await _mediaCapture.StopPreviewAsync();
                _isPreviewing = false;
            }
        }
        #endregion Initialization of Camera

        #region Camera UI initialization
        /// <summary>
        /// After this runs, Update_Button_Clicked stops at the "Please enter server Address" dialog
        /// until SetupUiAsync or Reset sets the base URL again. updateServerPort keeps its value.
        /// </summary>
        private async Task CleanupUiAsync()
        {
            Debug.WriteLine("CleanupUiAsync");

            // To release the reference to 'Page' member variable
            updateServerProtocol = null;
            updateServerBaseUrl = null;
            updateServerAccessToken = null;
            checkVersionTimer = null;

            await UnregisterListeners();
        }

        /// <summary>
        /// Calling this while nothing is initialized does nothing. For example, a call made after a
        /// failed InitializeCameraAsync, or a second call right after a first one, finds
        /// _isInitialized false and returns.
        /// </summary>
        private async Task CleanupCameraAsync()
        {
            Debug.WriteLine("CleanupCameraAsync");

            if (_isInitialized)
            {
                if (_isPreviewing)
                {
                    // The call to stop the preview is included here for completeness, but can be
                    // safely removed if a call to MediaCapture.Dispose() is being made later,
                    // as the preview will be automatically stopped at that point
                    await StopPreviewAsync();
                }

                // The flag is cleared before the awaits below, so a call that overlaps this one
                // while it is still running finds false and returns instead of tearing down twice.
                _isInitialized = false;

                _isPreviewing = false;

                // The preview is detached and the display request released, the formats are
                // cleared, the controls disabled and the IXRIFEN control disposed before
                // MediaCapture is disposed. The server settings and the device watcher stay, so a
                // camera switch keeps them.
                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, ReleasePreview);
                await CleanupCameraUIAsync();
                await DisableCameraControl();
                Disable_Ixrifen_Control();

                if (_mediaCapture != null)
                {
                    // Disposal releases the camera so another app or a later InitializeCameraAsync
                    // can open it. Nulling it lets InitializeCameraAsync create a fresh instance.
                    // Failed is detached first, so the old capture cannot clean up a new one.
                    _mediaCapture.Failed -= MediaCapture_Failed;
                    _mediaCapture.Dispose();
                    _mediaCapture = null;
                }
            }
        }

        #endregion

        #region MediaCapture Delegates
        /// <summary>
        /// Four separate device reads fill the version texts in turn. Any exception from one of
        /// them skips the rest and goes to the catch block, which shows a dialog and reopens the
        /// camera.
        /// </summary>
        public async Task GetVersionFromCamera()
        {
            try
            {
                if (ixrifenControl != null)
                {
                    // Only the two keys matched below are used. Entries under any other key are
                    // ignored.
                    var version = ixrifenControl.GetVersionFromDevice(VersionType.All);

                    foreach (var kvp in version)
                    {
                        switch (kvp.Key)
                        {
                            case Version_Hardware_Offset:

                                // The hardware bytes are shown as ASCII text, so a byte above 127
                                // appears as '?'.
                                HardwareVersionText.Text = Encoding.ASCII.GetString(kvp.Value);
                                Debug.WriteLine(HardwareVersionText.Text);
                                break;

                            case Version_Firmware_Offset:

                                FirmwareVersionText.Text = kvp.Value[0].ToString() + "." +
                                    kvp.Value[1].ToString() + "." +
                                    kvp.Value[2].ToString() + "." +
                                    kvp.Value[3].ToString();
                                Debug.WriteLine(FirmwareVersionText.Text);
                                break;
                        }
                    }

                    // A null result leaves ConfigVersionText as it was, which may be a value from
                    // an earlier read.
                    var versionAp1Config = await ixrifenControl.ReadAp1ConfigVersion();

                    //ap1_config
                    if (versionAp1Config != null)
                    {
                        ConfigVersionText.Text = versionAp1Config[0] + "." +
                            versionAp1Config[1] + "." +
                            versionAp1Config[2] + "." +
                            versionAp1Config[3];

                        Debug.WriteLine(ConfigVersionText.Text);
                    }

                    //ap0_app
                    var versionAp0App = await ixrifenControl.ReadAp0AppVersion();

                    // The text changes only when none of the first four bytes is 0xFF. Otherwise
                    // ApplicationVersionText keeps its previous value.
                    if (versionAp0App[0] != 0xFF &&
                        versionAp0App[1] != 0xFF &&
                        versionAp0App[2] != 0xFF &&
                        versionAp0App[3] != 0xFF)
                    {
                        // A copy is made so the nibble shifts below do not alter the array
                        // returned by ixrifenControl.
                        byte[] tmp = new byte[versionAp0App.Length];
                        Array.Copy(versionAp0App, 0, tmp, 0, versionAp0App.Length);

                        tmp[2] = (byte)(tmp[2] >> 4);
                        tmp[1] = (byte)(tmp[1] >> 4);

                        ApplicationVersionText.Text = tmp[0].ToString() + "." +
                            tmp[1].ToString() + "." +
                            tmp[2].ToString() + "." +
                            tmp[3].ToString();

                        Debug.WriteLine(ApplicationVersionText.Text);
                    }

                    // When a result is returned, all four names used below must be present, each
                    // with at least four bytes. Otherwise the indexer throws and the catch block
                    // runs.
                    var httpServerVersionInfo = await ixrifenControl.ReadAp0WinUsbConfigVersionAsync();

                    //WinUSB_Server
                    if (httpServerVersionInfo == null)
                    {
                        // "none" marks a null result. The other three server texts stay as they
                        // were.
                        WinUSBVersionText.Text = "none";
                    }
                    else
                    {
                        WinUSBVersionText.Text = httpServerVersionInfo["WinUSB_Server"][0] + "." +
                            httpServerVersionInfo["WinUSB_Server"][1] + "." +
                            httpServerVersionInfo["WinUSB_Server"][2] + "." +
                            httpServerVersionInfo["WinUSB_Server"][3];

                        ConfigServerVersionText.Text = httpServerVersionInfo["ConfigServer"][0] + "." +
                            httpServerVersionInfo["ConfigServer"][1] + "." +
                            httpServerVersionInfo["ConfigServer"][2] + "." +
                            httpServerVersionInfo["ConfigServer"][3];

                        InitdServerVersionText.Text = httpServerVersionInfo["InitdServer"][0] + "." +
                            httpServerVersionInfo["InitdServer"][1] + "." +
                            httpServerVersionInfo["InitdServer"][2] + "." +
                            httpServerVersionInfo["InitdServer"][3];

                        ApplicationServerVersionText.Text = httpServerVersionInfo["AppServer"][0] + "." +
                            httpServerVersionInfo["AppServer"][1] + "." +
                            httpServerVersionInfo["AppServer"][2] + "." +
                            httpServerVersionInfo["AppServer"][3];
                    }
                }
            }
            catch (Exception er)
            {
                // The dialog is awaited before the cleanup, so the camera is released and reopened
                // only after the user closes it.
                var messageDialog = new MessageDialog(er.Message, "Another app currently using");
                await messageDialog.ShowAsync();
                // The running camera is released and opened again. While InitializeCameraAsync
                // itself reads the versions, both calls find nothing to do.
                await CleanupCameraAsync();
                await InitializeCameraAsync();

                Debug.WriteLine(er.Message);
            }
        }

        #endregion

        #region Helper functions

        private async Task Enable_Ixrifen_Control(string deviceId)
        {
            Debug.WriteLine("Enable_Ixrifen_Control deviceId: " + deviceId);

            // Any previous ixrifenControl is replaced without being disposed here, so callers should
            // disable before enabling again.
            await InitializeIxrifenControl(deviceId);
        }

        /// <summary>
        /// Calling this twice in a row is harmless, because the second call finds null.
        /// CleanupCameraAsync and the catch in InitializeCameraAsync both rely on that.
        /// </summary>
        private void Disable_Ixrifen_Control()
        {
            if (ixrifenControl != null)
            {
                ixrifenControl.Dispose();
                ixrifenControl = null;
            }
        }

        /// <summary>
        /// The defaults are set first, so the strings that CleanupUiAsync nulled are filled again
        /// before the UI is refreshed and the listeners are registered.
        /// </summary>
        private async Task SetupUiAsync()
        {
            updateServerProtocol = WEB_SERVICE_DEFAULT_PROTOCOL;
            updateServerBaseUrl = WEB_SERVICE_DEFAULT_HOST;
            updateServerPort = WEB_SERVICE_DEFAULT_PORT;
            updateServerAccessToken = WEB_SERVICE_DEFAULT_ACCESS_TOKEN;

            UpdateUi();

            await RegisterListeners();
        }

        /// <summary>
        /// Puts the update-server settings back to their defaults.
        /// </summary>
        private void Reset(object sender, RoutedEventArgs e)
        {
            // Unlike SetupUiAsync, this neither calls UpdateUi nor touches the listeners. It only
            // changes what later update and scene-switch calls send.
            updateServerProtocol = WEB_SERVICE_DEFAULT_PROTOCOL;
            updateServerBaseUrl = WEB_SERVICE_DEFAULT_HOST;
            updateServerPort = WEB_SERVICE_DEFAULT_PORT;
            updateServerAccessToken = WEB_SERVICE_DEFAULT_ACCESS_TOKEN;
        }

        private void UpdateUi()
        {
            // The control-device settings follow whether an IXRIFEN control is open.
            if (ixrifenControl != null)
                Enable_All_Control_Settings();
            else
                Disable_All_Control_Settings();
        }

        #region register eventhandler
        private void RegisterEventHandlers()
        {
            // This subscription is the only route by which later transport-control changes re-run
            // the camera's cleanup or initialization.
            _systemMediaControls.PropertyChanged += OnSoundLevelChanged;
        }

        private void UnregisterEventHandlers()
        {
            _systemMediaControls.PropertyChanged -= OnSoundLevelChanged;
        }
        #endregion

        #endregion Helper functions

        /// <summary>
        /// Items must be CustomComboBoxItem, or the cast throws. A null selection, as happens when
        /// the list is cleared, is ignored. Each index change made by the switch handler also lands
        /// here.
        /// </summary>
        private void CameraComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = (ComboBox)sender;

            if (comboBox == null || comboBox.SelectedItem == null)
                return;

            ((CustomComboBoxItem)comboBox.SelectedItem).Selected_Event(comboBox);
        }

        private void SplitViewMenu_Back_Button_Click(object sender, RoutedEventArgs e)
        {
            SplitViewMenu.IsPaneOpen = false;
        }

        private void SplitViewMenu_Open_Button_Click(object sender, RoutedEventArgs e)
        {
            SplitViewMenu.IsPaneOpen = true;
        }

        /// <summary>
        /// PreviewOverlay is shown while the pane is opening and collapsed as it closes.
        /// </summary>
        private void SplitViewMenu_Opening(SplitView sender, object e)
        {
            if (PreviewOverlay != null)
                PreviewOverlay.Visibility = Visibility.Visible;
        }

        private void SplitViewMenu_Closing(SplitView sender, SplitViewPaneClosingEventArgs e)
        {
            if (PreviewOverlay != null)
                PreviewOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The pane is opened first. InitializeCameraAsync then creates nothing until a camera item
        /// other than the no-device item is current.
        /// </summary>
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            SplitViewMenu.IsPaneOpen = true;
            await InitializeCameraAsync();
        }

        /// <summary>
        /// The menu height is recalculated on every window size change.
        /// </summary>
        private void Window_Size_Changed(object sender, WindowSizeChangedEventArgs e)
        {
            Calculate_ScrollViewerMenu_Height();
        }

        /// <summary>
        /// The button toggles between the two states. When the feature is off, the fields are
        /// checked and sent; when it is on, a reset is asked for. Only FormatException and
        /// OverflowException from parsing are caught here.
        /// </summary>
        private async void Camera_Crop_Button_Clicked(object sender, RoutedEventArgs e)
        {
            if (ixrifenControl != null)
            {
                try
                {
                    if (!ixrifenControl.CropFeatureStatus)
                    {
                        // Every field must parse as a ushort (0 to 65535). Text that is empty,
                        // non-numeric or too large throws, and the catch below shows it as abnormal.
                        if (ushort.Parse(CropInfoWidth.Text) == 0 || ushort.Parse(CropInfoHeight.Text) == 0)
                        {
                            var messageDialog = new MessageDialog("The width and height must not be equal to 0", "ERROR");
                            await messageDialog.ShowAsync();
                            return;
                        }
                        else if (ushort.Parse(CropInfoWidth.Text) % 8 != 0 || ushort.Parse(CropInfoHeight.Text) % 8 != 0)
                        {
                            var messageDialog = new MessageDialog("SD-W: W and H parameters set to be a multiple of 8, SD-C: W parameter set to be a multiple of 16 and H parameter set to be a multiple of 8", "Parameters Note");
                            await messageDialog.ShowAsync();
                            return;
                        }

                        // Example: width 1920, height 1080, X 960, Y 540 passes both multiple-of-8
                        // checks, and 1920+960=2880 ≤ 3840 and 1080+540=1620 ≤ 2160, so the values
                        // are sent. X 2000 gives 3920 > 3840, and the abnormal dialog is shown.
                        // The Int16 cast turns values above 32767 negative: 40000 becomes -25536
                        // and fails the > 0 test.
                        if ((Int16)ushort.Parse(CropInfoWidth.Text) > 0 && (Int16)ushort.Parse(CropInfoHeight.Text) > 0
                            && ushort.Parse(CropInfoRelaySet.Text) >= 0
                            && ((ushort.Parse(CropInfoWidth.Text) + ushort.Parse(CropInfoX.Text) <= 3840) //4K
                            && (ushort.Parse(CropInfoHeight.Text) + ushort.Parse(CropInfoY.Text) <= 2160)))
                        {
                            CropInfoButton.IsEnabled = false;

                            // The arguments go in the order time, relay set, width, height, X, Y.
                            // CropInfoRelayTimes is only logged and is never sent.
                            await ixrifenControl.SetCropFeatureParameters(ushort.Parse(CropInfoTime.Text),
                                ushort.Parse(CropInfoRelaySet.Text),
                                ushort.Parse(CropInfoWidth.Text),
                                ushort.Parse(CropInfoHeight.Text),
                                ushort.Parse(CropInfoX.Text),
                                ushort.Parse(CropInfoY.Text));

                            string msg = "Relay times : " + CropInfoRelayTimes.Text +
                                "\nRelay set : " + CropInfoRelaySet.Text +
                                "\nTime : " + CropInfoTime.Text +
                                "\nWidth : " + CropInfoWidth.Text +
                                "\nHeight : " + CropInfoHeight.Text +
                                "\nX : " + CropInfoX.Text +
                                "\nY : " + CropInfoY.Text + "\n";
                            Debug.WriteLine(msg);

                            //Set successfully
                            ixrifenControl.CropFeatureStatus = true;
                            CropInfoButton.Content = "Set (On)";

                            CropInfoButton.IsEnabled = true;
                        }
                        else
                        {
                            var messageDialog = new MessageDialog("At least one parameter value is abnormal", "ERROR");
                            await messageDialog.ShowAsync();
                            return;
                        }
                    }
                    else
                    {
                        //Reset(Off)

                        CropInfoButton.IsEnabled = false;

                        // The reset is a synchronous call, and 1 means success. Any other value
                        // leaves the status On and the label "Set (On)".
                        ushort nError = ixrifenControl.ResetCropFeatureParameters();
                        if (nError == 1)
                        {
                            //reset successfully
                            ixrifenControl.CropFeatureStatus = false;
                            CropInfoButton.Content = "Set (Off)";
                        }
                        else
                        {
                            // After a failed reset, the current field values are sent again. If a
                            // field no longer parses, the catch block below re-enables the button
                            // and shows the same abnormal message.
                            await ixrifenControl.SetCropFeatureParameters(
                                ushort.Parse(CropInfoTime.Text),
                                ushort.Parse(CropInfoRelaySet.Text),
                                ushort.Parse(CropInfoWidth.Text),
                                ushort.Parse(CropInfoHeight.Text),
                                ushort.Parse(CropInfoX.Text),
                                ushort.Parse(CropInfoY.Text));

                            var messageDialog = new MessageDialog("At least one parameter value is abnormal", "ERROR");
                            await messageDialog.ShowAsync();
                        }

                        CropInfoButton.IsEnabled = true;
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    CropInfoButton.IsEnabled = true;
                    var messageDialog = new MessageDialog("At least one parameter value is abnormal", "ERROR");
                    await messageDialog.ShowAsync();
                }
            }
        }

        /// <summary>
        /// The button toggles auto-crop the same way the crop button toggles the crop feature. Mode
        /// must be 0, 1 or 2: "3" gives the range dialog, and "-1" or empty text makes ushort.Parse
        /// throw, which shows the abnormal dialog.
        /// </summary>
        private async void Camera_AutoCrop_Button_Clicked(object sender, RoutedEventArgs e)
        {
            if (ixrifenControl != null)
            {
                // A field that is empty or not a number from 0 to 65535 is shown as abnormal.
                try
                {
                    if (!ixrifenControl.AutoCropStatus)
                    {
                        if ((Int16)ushort.Parse(AutoCropInfoMode.Text) >= 0 && ushort.Parse(AutoCropInfoRelaySet.Text) >= 0 && ushort.Parse(AutoCropInfoMode.Text) <= 2)
                        {
                            AutoCropButton.IsEnabled = false;

                            // Mode has already passed ushort.Parse and the ≤ 2 check above, so
                            // int.Parse and the cast give the same 0, 1 or 2. The arguments are
                            // time, mode, relay set. AutoCropInfoRelayTimes is not sent.
                            await ixrifenControl.SetAutoCropParameters(ushort.Parse(AutoCropInfoTime.Text),
                                (ushort)int.Parse(AutoCropInfoMode.Text),
                                ushort.Parse(AutoCropInfoRelaySet.Text));

                            string msg = "Relay times : " + AutoCropInfoRelayTimes.Text +
                                "\nRelay set : " + AutoCropInfoRelaySet.Text +
                                "\nMode : " + AutoCropInfoMode.Text +
                                "\nTime : " + AutoCropInfoTime.Text + "\n";
                            Debug.WriteLine(msg);

                            //Set successfully
                            ixrifenControl.AutoCropStatus = true;
                            AutoCropButton.Content = "Autocrop (On)";

                            AutoCropButton.IsEnabled = true;
                        }
                        else
                        {
                            var messageDialog = new MessageDialog("Valid range per mode: 0, 1, 2", "ERROR");
                            await messageDialog.ShowAsync();
                            return;
                        }
                    }
                    else
                    {
                        //Reset(Off)

                        AutoCropButton.IsEnabled = false;

                        // Same contract as the crop reset: 1 means success. On any other value the
                        // current parameters are sent again and the state stays On.
                        ushort nError = ixrifenControl.ResetAutoCropParameters();
                        if (nError == 1)
                        {
                            //reset successfully
                            ixrifenControl.AutoCropStatus = false;
                            AutoCropButton.Content = "Autocrop (Off)";
                        }
                        else
                        {
                            await ixrifenControl.SetAutoCropParameters(
                                ushort.Parse(AutoCropInfoTime.Text),
                                (ushort)int.Parse(AutoCropInfoMode.Text),
                                ushort.Parse(AutoCropInfoRelaySet.Text));

                            var messageDialog = new MessageDialog("At least one parameter value is abnormal", "ERROR");
                            await messageDialog.ShowAsync();
                        }

                        AutoCropButton.IsEnabled = true;
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    AutoCropButton.IsEnabled = true;
                    var messageDialog = new MessageDialog("At least one parameter value is abnormal", "ERROR");
                    await messageDialog.ShowAsync();
                }
            }
        }

        /// <summary>
        /// The capture is released directly, while ixrifenControl stays open for the
        /// SetSceneSwitchFile call. CleanupCameraAsync runs only afterwards, so it then disposes
        /// the control and skips the capture disposal, because _mediaCapture is already null.
        /// </summary>
        private async void Camera_SwitchCamera_Button_Clicked(object sender, RoutedEventArgs e)
        {
            if (ixrifenControl != null)
            {
                if (file != null)
                {
                    ushort nError = 0;
                    // The preview must stop before the lines below dispose and null _mediaCapture,
                    // because StopPreviewAsync uses it.
                    await StopPreviewAsync();
                    // The Failed handler is detached before disposal so that releasing the camera
                    // does not trigger CleanupCameraAsync, which would dispose ixrifenControl during
                    // the switch.
                    _mediaCapture.Failed -= this.MediaCapture_Failed;
                    _mediaCapture.Dispose();
                    _mediaCapture = null;
                    await Task.Delay(100);
                    // 0 means failure and 1 means success. Any other value shows nothing.
                    // A relay set or time that is not a number from 0 to 65535 sends nothing and leaves 0.
                    try
                    {
                        // The arguments are protocol, host, port, file path, access token, relay
                        // set and time, followed by a final 0. SwitchCameraInfoRelayTimes is only
                        // logged.
                        nError = await ixrifenControl.SetSceneSwitchFile(updateServerProtocol, updateServerBaseUrl, updateServerPort,
                            file.Path, updateServerAccessToken,
                            ushort.Parse(SwitchCameraInfoRelaySet.Text),
                            ushort.Parse(SwitchCameraInfoTime.Text), 0);
                    }
                    catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                    {
                    }

                    string str;

                    switch (nError)
                    {
                        case 0:

                            var messageDialog = new MessageDialog("Camera Control Has Something Wrong.", "ERROR");
                            await messageDialog.ShowAsync();

                            break;

                        case 1:

                            //set successfully
                            str = "Switch cameras per maximum of : " +
                                    SwitchCameraInfoRelayTimes.Text +
                                    "\nRelay set : " + SwitchCameraInfoRelaySet.Text +
                                    "\nTime : " + SwitchCameraInfoTime.Text;

                            Debug.WriteLine(str);

                            break;
                    }

                    //switch camera
                    // The camera may have left the list meanwhile, leaving only the no-device item.
                    await CleanupCameraAsync();
                    // With more than one item, the selection passes through item 0 and then lands
                    // on item 1, and each change runs that item's Selected_Event through
                    // CameraComboBox_SelectionChanged.
                    CameraDevices.SelectedIndex = 0;
                    if (CameraDevices.Items.Count > 1)
                        CameraDevices.SelectedIndex = 1;
                }
            }
        }

        /// <summary>
        /// Cancelling the picker overwrites file with null. That disables the fallback controls
        /// here, and the switch and update handlers also stop acting until a file is picked again.
        /// </summary>
        private async void CustomFile_ChooseFile_Button_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                FileOpenPicker openPicker = new FileOpenPicker();
                openPicker.ViewMode = PickerViewMode.List;
                openPicker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
                openPicker.FileTypeFilter.Add(".tgz");

                file = await openPicker.PickSingleFileAsync();

                if (file != null)
                {
                    //Application now has read/write access to the picked file
                    FallbackComboBox.IsEnabled = true;
                    FallbackButton.IsEnabled = true;
                    CustomFilePath.Text = file.Path;
                }
                else
                {
                    FallbackComboBox.IsEnabled = false;
                    FallbackButton.IsEnabled = false;
                    CustomFilePath.Text = "";
                }
            }
            catch (Exception er)
            {
                await new MessageDialog(er.Message).ShowAsync();
            }
        }

        /// <summary>
        /// UpdateComboBox.SelectedIndex is cast straight to FileType, so the order of the combo box
        /// items must match the enum's integer values. Each case sends the picked file with its own
        /// selector number, and the resulting code picks the dialog.
        /// </summary>
        private async void Update_Button_Clicked(object sender, RoutedEventArgs e)
        {
            if (ixrifenControl != null)
            {
                if (file != null)
                {
                    ushort nError = 0;
                    MessageDialog messageDialog = null;

                    // Only an empty or null address is rejected here. This check runs before any
                    // control is disabled, so returning here leaves the UI untouched.
                    if (string.IsNullOrEmpty(updateServerBaseUrl))
                    {
                        messageDialog = new MessageDialog("Please enter server Address.");
                        await messageDialog.ShowAsync();
                        return;
                    }

                    // These controls are disabled for the whole update and re-enabled at the end.
                    FallbackComboBox.IsEnabled = false;
                    FallbackButton.IsEnabled = false;
                    ChooseFileButton.IsEnabled = false;
                    UpdateComboBox.IsEnabled = false;
                    UpdateButton.IsEnabled = false;

                    //Read Version
                    await GetVersionFromCamera();

                    // A device or file error during the update is reported as a communication
                    // error, and the controls below come back.
                    try
                    {
                        switch ((FileType)UpdateComboBox.SelectedIndex)
                        {
                            case FileType.HTTP_SERVER:

                                // This case sends nothing, so nError keeps its starting value of 0
                                // and the result switch below decides what is shown for 0.
                                Debug.WriteLine("FileType.HTTP_SERVER");
                                break;

                            case FileType.INIT:

                                Debug.WriteLine("FileType.INIT");

                                //ap0_init.tgz
                                nError = await ixrifenControl.SetUpdateServer(updateServerProtocol, updateServerBaseUrl,
                                        updateServerPort, file.Path, updateServerAccessToken, 4);

                                Debug.WriteLine("ERROR: " + nError);
                                break;

                            case FileType.SW_INIT:

                                Debug.WriteLine("FileType.SW_INIT");

                                //ap0_sw_init.tgz
                                nError = await ixrifenControl.SetUpdateServer(updateServerProtocol, updateServerBaseUrl,
                                    updateServerPort, file.Path, updateServerAccessToken, 5);

                                Debug.WriteLine("ERROR: " + nError);
                                break;

                            case FileType.APPLICATION:

                                Debug.WriteLine("FileType.APPLICATION");

                                //ap0_app.tgz
                                nError = await ixrifenControl.SetUpdateServer(updateServerProtocol, updateServerBaseUrl,
                                        updateServerPort, file.Path, updateServerAccessToken, 7);

                                Debug.WriteLine("ERROR: " + nError);
                                break;

                            case FileType.CONFIG:

                                Debug.WriteLine("FileType.CONFIG");

                                //ap1_config.tgz
                                nError = await ixrifenControl.SetUpdateServer(updateServerProtocol, updateServerBaseUrl,
                                       updateServerPort, file.Path, updateServerAccessToken, 3);

                                Debug.WriteLine("ERROR: " + nError);
                                break;

                            case FileType.WIN_USB:

                                Debug.WriteLine("FileType.WIN_USB");

                                //ap0_winUsb.tgz
                                nError = await ixrifenControl.SetUpdateServer(updateServerProtocol, updateServerBaseUrl,
                                        updateServerPort, file.Path, updateServerAccessToken, 8);

                                Debug.WriteLine("ERROR: " + nError);
                                break;

                            case FileType.SW_APPLICATION:

                                Debug.WriteLine("FileType.SW_APPLICATION");

                                //ap0_sw_app.tgz
                                nError = await ixrifenControl.SetUpdateServer(updateServerProtocol, updateServerBaseUrl,
                                    updateServerPort, file.Path, updateServerAccessToken, 9);

                                Debug.WriteLine("ERROR: " + nError);
                                break;

                            // This case builds its own upload instead of using the picked file. If
                            // MakeFirmwareFile returns 0, the result is ERR_TGZ_COMPRESSION and
                            // the server is never contacted. Otherwise "firmware.bin" is sent by
                            // that name with selector 0, the same selector the FIRMWARE case uses.
                            case FileType.ALL_COMPONENT:

                                //Write Versions.txt File
                                await ixrifenControl.WriteVersionFile();

                                //Make firmware.bin
                                switch (ixrifenControl.MakeFirmwareFile())
                                {
                                    case 0:

                                        nError = WebServerControl.ERR_TGZ_COMPRESSION;
                                        break;

                                    default:

                                        nError = await ixrifenControl.SetUpdateServer(updateServerProtocol, updateServerBaseUrl,
                                            updateServerPort, "firmware.bin", updateServerAccessToken, 0);
                                    
                                        break;
                                }

                                Debug.WriteLine("ERROR: " + nError);
                                break;

                            case FileType.FIRMWARE:

                                Debug.WriteLine("FileType.FIRMWARE");

                                //firware.bin
                                nError = await ixrifenControl.SetUpdateServer(updateServerProtocol, updateServerBaseUrl,
                                    updateServerPort, file.Path, updateServerAccessToken, 0);

                                Debug.WriteLine("ERROR: " + nError);
                                break;

                            case FileType.FIRMWARE_RECOVER:

                                Debug.WriteLine("FileType.FIRMWARE_RECOVER");

                                //firware_recover.bin
                                nError = await ixrifenControl.SetUpdateServer(updateServerProtocol, updateServerBaseUrl,
                                    updateServerPort, file.Path, updateServerAccessToken, 10);

                                Debug.WriteLine("ERROR: " + nError);
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception from a case above, not only a network error, is shown as
                        // an HTTP communication error.
                        nError = WebServerControl.ERR_HTTP_COMMUNICATION;
                    }

                    // A code that matches none of these cases leaves messageDialog null, so
                    // nothing is shown and the controls are simply re-enabled.
                    switch (nError)
                    {
                        case WebServerControl.ERR_OK:
                            Debug.WriteLine("Control Successfully");

                            //Done
                            messageDialog = new MessageDialog("Control Successfully", "SUCCESS");

                            break;

                        case WebServerControl.ERR_INVALID_ACCESS_TOKEN:
                            Debug.WriteLine("Invalid access token");

                            messageDialog = new MessageDialog("Invalid access token", "ERROR");
                            break;

                        case WebServerControl.ERR_INVALID_URL:
                            Debug.WriteLine("Invalid server address");

                            messageDialog = new MessageDialog("Invalid server address", "ERROR");
                            break;

                        case WebServerControl.REFUSE_CONTROL_MODE:
                            Debug.WriteLine("We are not allowed to control");

                            messageDialog = new MessageDialog("We are not allowed to control", "ERROR");
                            break;

                        case WebServerControl.ERR_OUT_OF_RANGE:
                            Debug.WriteLine("Exceed the range value contains INT32_MIN ~ INT32_MAX or UINT32_MIN ~ UINT32_MAX");

                            messageDialog = new MessageDialog("Exceed the range value contains INT32_MIN ~ INT32_MAX or UINT32_MIN ~ UINT32_MAX", "ERROR");
                            break;

                        case WebServerControl.ERR_HTTP_COMMUNICATION:
                            Debug.WriteLine("HTTP communication error");
                            messageDialog = new MessageDialog("HTTP communication error", "ERROR");
                            break;

                        case WebServerControl.ERR_HTTP_RESPONSE:
                            Debug.WriteLine("HTTP request has some issue.");

                            messageDialog = new MessageDialog("HTTP request has some issue", "ERROR");
                            break;

                        case WebServerControl.ERR_TRY_CONTROL_MODE:
                            Debug.WriteLine("Try take over control.");

                            messageDialog = new MessageDialog("Try take over control", "ERROR");
                            break;

                        case WebServerControl.ERR_KILLER:
                            Debug.WriteLine("Webserver Error");
                            messageDialog = new MessageDialog("Webserver Error", "ERROR");
                            break;
                        case WebServerControl.ERR_TIMER:
                            Debug.WriteLine("Connection Time Out");
                            messageDialog = new MessageDialog("Connection Time Out", "ERROR");
                            break;
                        case WebServerControl.ERR_TGZ_COMPRESSION:
                            Debug.WriteLine("tgz compress error");
                            messageDialog = new MessageDialog("tgz compress error", "ERROR");
                            break;
                    }

                    if (messageDialog != null)
                    {
                        await messageDialog.ShowAsync();
                    }

                    // Every path that passed the address check reaches this point, so the five
                    // controls disabled above always come back, even after an exception.
                    FallbackComboBox.IsEnabled = true;
                    FallbackButton.IsEnabled = true;
                    ChooseFileButton.IsEnabled = true;
                    UpdateComboBox.IsEnabled = true;
                    UpdateButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// This picks a .tgz and uploads it straight away with the given selector. ixrifenControl must
        /// be non-null or the call throws into the catch below.
        /// </summary>
        private async Task UploadCustomFile(byte index)
        {
            try
            {
                FileOpenPicker openPicker = new FileOpenPicker();
                openPicker.ViewMode = PickerViewMode.List;
                openPicker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
                openPicker.FileTypeFilter.Add(".tgz");
                
                // The picked file replaces the one used by the switch and update handlers.
                // Cancelling sets it to null and clears the shown path.
                file = await openPicker.PickSingleFileAsync();

                if (file != null)
                {
                    // Application now has read/write access to the picked file
                    CustomFilePath.Text = file.Path;
                    // The result code is only written to the debug output; no dialog is shown for
                    // it. Unlike Update_Button_Clicked, no server-address check comes first.
                    ushort nError = await ixrifenControl.SetUpdateServer(updateServerProtocol, updateServerBaseUrl, updateServerPort, file.Path, updateServerAccessToken, index);
                    Debug.WriteLine("ERROR: " + nError);
                }
                else
                {
                    CustomFilePath.Text = "";
                }
            }
            catch (Exception er)
            {
                await new MessageDialog(er.Message).ShowAsync();
            }
        }
    }
}
