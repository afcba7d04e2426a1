/*
 * Builds the main page's user interface entirely in code: a split view whose pane holds the camera
 * settings and whose content holds the live preview. The page also drives the camera control
 * bridge for firmware or hardware-spec fallback, reboot and version queries. Every bridge action
 * opens with XUVC_Init_Bridge, does nothing if that reports false, and ends with
 * XUVC_Uninit_Bridge. Video formats and preview release work on _mediaCapture and _displayRequest,
 * which are held elsewhere in the class.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.System.Display;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Popups;
using Windows.Networking.Sockets;
using Windows.Data.Xml.Dom;
using System.Net.Http;
using Windows.Networking.Connectivity;
using Windows.Graphics.Display;
using System.Collections;
using System.Diagnostics;
namespace UVCWindows
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// These controls come only from InitializeComponent, so any method that touches them needs
        /// that method to have run first; MainPageParent is simply set to the page itself.
        /// </summary>
        private Page MainPageParent;
        private SplitView SplitViewMenu;
        private StackPanel SettingTitleParent;
        private ScrollViewer ScrollViewerMenu;
        private Button CameraSystemRebootButton;
        private ComboBox FallbackComboBox;
        private Button FallbackButton;
        private Button ChooseFileButton;
        private ComboBox UpdateComboBox;
        private Button UpdateButton;
        private TextBox CustomFilePath;
        private CheckBox CustomFileCheckBox;
        private TextBlock WinUSBServerVersionText;
        private TextBlock ConfigServerVersionText;
        private TextBlock InitdServerVersionText;
        private TextBlock ApplicationServerVersionText;
        private TextBlock WinUSBVersionText;
        private TextBlock ConfigVersionText;
        private TextBlock InitdVersionText;
        private TextBlock ApplicationVersionText;
        private TextBlock FirmwareVersionText;
        private TextBlock HardwareVersionText;
        private Button SwitchCameraButton;
        private TextBox SwitchCameraInfoRelayTimes;
        private TextBox SwitchCameraInfoRelaySet;
        private TextBox SwitchCameraInfoTime;
        private Button AutoCropButton;
        private TextBox AutoCropInfoRelayTimes;
        private TextBox AutoCropInfoRelaySet;
        private TextBox AutoCropInfoMode;
        private TextBox AutoCropInfoTime;
        private Button CropInfoButton;
        private TextBox CropInfoRelayTimes;
        private TextBox CropInfoRelaySet;
        private TextBox CropInfoTime;
        private TextBox CropInfoWidth;
        private TextBox CropInfoHeight;
        private TextBox CropInfoX;
        private TextBox CropInfoY;
        private ComboBox CameraDevices;
        private ComboBox VideoFormats;
        private TextBlock PaneHeader;
        private CaptureElement PreviewControl;
        private Windows.UI.Xaml.Shapes.Rectangle PreviewOverlay;

        /// <summary>
        /// Upload server file.
        /// </summary>
        /// <param name="index">0: Firmware   1: HardwareSpec</param>
        private async Task UploadServerFile(byte index)
        {
            if (await Bridge.XUVC_Init_Bridge())
            {
                // A combo box with no selection gives SelectedIndex -1, and the byte cast turns
                // that into 255, which matches neither branch, so the bridge is only opened and
                // closed.
                if (index == 0)
                {
                    // The four uploads run in the order written, and their results are not
                    // checked.
                    Bridge.XUVC_Upload_Firmware(1, @"UbuntuConfig/bulkBinary.bin", 1);
                    Bridge.XUVC_Upload_Firmware(2, @"UbuntuConfig/initramfs-linux-5.4.109-v7+.img", 2);
                    Bridge.XUVC_Upload_Firmware(3, @"UbuntuConfig/usb-gadget-control.bin", 3);
                    Bridge.XUVC_Upload_Firmware(4, @"UbuntuConfig/linux.bin", 4);
                }
                else if (index == 1)
                {
                    Bridge.XUVC_Upload_HardwareSpec(0, @"UbuntuConfig/actuatorInfo.json");
                }
                Bridge.XUVC_Uninit_Bridge();
            }
        }
        private async void Camera_Fallback_Button_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The index order here follows the items added in InitializeComponent: 0 is
                // "Firmware" and 1 is "HardwareSpec".
                await UploadServerFile((byte)FallbackComboBox.SelectedIndex);
            }
            catch (Exception er)
            {
                await new MessageDialog(er.Message).ShowAsync();
            }
        }
        private async void Camera_System_Reboot_Button_Clicked(object sender, RoutedEventArgs e)
        {
            if (await Bridge.XUVC_Init_Bridge())
            {
                // Text that is not a version, such as "Unknown" before the versions are read,
                // skips the fallback, and the camera is only rebooted.
                if (System.Version.TryParse(ApplicationVersionText.Text, out var latestAppVer) &&
                    latestAppVer >= new System.Version(0, 0, 0, 700))
                {
                    /// Do Camera Fallback Depends on User selection Before Reboot.
                    await Bridge.XUVC_MultiFall_Bridge(FallbackComboBox.SelectedIndex);
                }
                // The reboot is requested whether or not the fallback above ran.
                Bridge.XUVC_System_Reboot_Bridge(0);
                Bridge.XUVC_Uninit_Bridge();
            }
        }
        private void NumberDigitOnly_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            //Disable keyboard input without 0-9.
            if ((e.Key < VirtualKey.Number0 || e.Key > VirtualKey.Number9) && (e.Key < VirtualKey.NumberPad0 || e.Key > VirtualKey.NumberPad9) &&
                e.Key != VirtualKey.Back)
                e.Handled = true;
        }
        private void GetNewVersionOnServer(System.Object source)
        {
            // GetAllVersions is async void, so this returns as soon as its first await yields, and
            // its result or failure never reaches the caller.
            GetAllVersions();
        }
        private async void GetAllVersions()
        {
            if (await Bridge.XUVC_Init_Bridge())
            {
                // The four queries run one after another, each awaited before the next one starts.
                var latestAppServerVer = await GetVersionFromServer("application");
                var latestInitdServerVer = await GetVersionFromServer("initrd");
                var latestConfigServerVer = await GetVersionFromServer("config");
                var latestWinUSBServerVer = await GetVersionFromServer("winusb");
                if (latestAppServerVer == null || latestInitdServerVer == null || latestConfigServerVer == null ||
                   latestWinUSBServerVer == null)
                {
                    Bridge.XUVC_Uninit_Bridge();
                    return;
                }
                if (latestAppServerVer.CompareTo(new Version(0, 0, 0, 0)) > 0)
                {
                    ApplicationServerVersionText.Text = latestAppServerVer.ToString();
                }
                else
                {
                    ApplicationServerVersionText.Text = "Queriy from server is failed";
                }
                if (latestInitdServerVer.CompareTo(new Version(0, 0, 0, 0)) > 0)
                {
                    InitdServerVersionText.Text = latestInitdServerVer.ToString();
                }
                else
                {
                    InitdServerVersionText.Text = "Queriy from server is failed";
                }
                if (latestConfigServerVer.CompareTo(new Version(0, 0, 0, 0)) > 0)
                {
                    ConfigServerVersionText.Text = latestConfigServerVer.ToString();
                }
                else
                {
                    ConfigServerVersionText.Text = "Queriy from server is failed";
                }
                if (latestWinUSBServerVer.CompareTo(new Version(0, 0, 0, 0)) > 0)
                {
                    WinUSBServerVersionText.Text = latestWinUSBServerVer.ToString();
                }
                else
                {
                    WinUSBServerVersionText.Text = "Queriy from server is failed";
                }
                Bridge.XUVC_Uninit_Bridge();
            }
        }
        private async Task<Version> GetVersionFromServer(string getType)
        {
            string ans = "0.0.0.0";
            // A query that fails, such as with no camera control open, counts as an answer that is
            // not a version.
            try
            {
                switch (getType)
                {
                    case "application":
                        ans = await Bridge.XUVC_Query_UVC_Version(1);
                        break;
                    case "initrd":
                        ans = await Bridge.XUVC_Query_UVC_Version(2);
                        break;
                    case "config":
                        ans = await Bridge.XUVC_Query_UVC_Version(3);
                        break;
                    case "winusb":
                        ans = await Bridge.XUVC_Query_UVC_Version(4);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception)
            {
                ans = null;
            }
            Debug.WriteLine($"Data from server: {ans}");
            // Both a null answer and a string that Version.TryParse rejects, such as "abc", map to
            // 0.0.0.0.
            if (ans == null || !Version.TryParse(ans, out Version queryVer))
            {
                return new Version(0, 0, 0, 0);
            }
            else
            {
                return queryVer;
            }
        }
        private void InitializeComponent()
        {
            MainPageParent = this;

            CameraSystemRebootButton = new Button { Content = "Reboot" };
            CameraSystemRebootButton.Click += Camera_System_Reboot_Button_Clicked;

            FallbackComboBox = new ComboBox();
            FallbackComboBox.Items.Add("Firmware");
            FallbackComboBox.Items.Add("HardwareSpec");
            FallbackComboBox.SelectedIndex = 0;

            FallbackButton = new Button { Content = "Fallback" };
            FallbackButton.Click += Camera_Fallback_Button_Clicked;

            ChooseFileButton = new Button { Content = "Choose file" };
            ChooseFileButton.Click += CustomFile_ChooseFile_Button_Clicked;

            UpdateComboBox = new ComboBox();
            foreach (string fileType in Enum.GetNames(typeof(FileType)))
                UpdateComboBox.Items.Add(fileType);

            UpdateButton = new Button { Content = "Update" };
            UpdateButton.Click += Update_Button_Clicked;

            CustomFilePath = new TextBox();
            CustomFileCheckBox = new CheckBox();

            WinUSBServerVersionText = new TextBlock();
            ConfigServerVersionText = new TextBlock();
            InitdServerVersionText = new TextBlock();
            ApplicationServerVersionText = new TextBlock();
            WinUSBVersionText = new TextBlock();
            ConfigVersionText = new TextBlock();
            InitdVersionText = new TextBlock();
            ApplicationVersionText = new TextBlock();
            FirmwareVersionText = new TextBlock();
            HardwareVersionText = new TextBlock();

            SwitchCameraButton = new Button { Content = "Switch camera" };
            SwitchCameraButton.Click += Camera_SwitchCamera_Button_Clicked;
            SwitchCameraInfoRelayTimes = CreateDigitTextBox();
            SwitchCameraInfoRelaySet = CreateDigitTextBox();
            SwitchCameraInfoTime = CreateDigitTextBox();

            AutoCropButton = new Button { Content = "Auto crop" };
            AutoCropButton.Click += Camera_AutoCrop_Button_Clicked;
            AutoCropInfoRelayTimes = CreateDigitTextBox();
            AutoCropInfoRelaySet = CreateDigitTextBox();
            AutoCropInfoMode = CreateDigitTextBox();
            AutoCropInfoTime = CreateDigitTextBox();

            CropInfoButton = new Button { Content = "Crop" };
            CropInfoButton.Click += Camera_Crop_Button_Clicked;
            CropInfoRelayTimes = CreateDigitTextBox();
            CropInfoRelaySet = CreateDigitTextBox();
            CropInfoTime = CreateDigitTextBox();
            CropInfoWidth = CreateDigitTextBox();
            CropInfoHeight = CreateDigitTextBox();
            CropInfoX = CreateDigitTextBox();
            CropInfoY = CreateDigitTextBox();

            CameraDevices = new ComboBox();
            CameraDevices.SelectionChanged += CameraComboBox_SelectionChanged;
            VideoFormats = new ComboBox();
            VideoFormats.SelectionChanged += CameraComboBox_SelectionChanged;

            var settingsPanel = new StackPanel();
            foreach (UIElement element in new UIElement[]
            {
                CameraSystemRebootButton, FallbackComboBox, FallbackButton, ChooseFileButton, UpdateComboBox,
                UpdateButton, CustomFilePath, CustomFileCheckBox,
                WinUSBServerVersionText, ConfigServerVersionText, InitdServerVersionText, ApplicationServerVersionText,
                WinUSBVersionText, ConfigVersionText, InitdVersionText, ApplicationVersionText,
                FirmwareVersionText, HardwareVersionText,
                SwitchCameraButton, SwitchCameraInfoRelayTimes, SwitchCameraInfoRelaySet, SwitchCameraInfoTime,
                AutoCropButton, AutoCropInfoRelayTimes, AutoCropInfoRelaySet, AutoCropInfoMode, AutoCropInfoTime,
                CropInfoButton, CropInfoRelayTimes, CropInfoRelaySet, CropInfoTime, CropInfoWidth, CropInfoHeight,
                CropInfoX, CropInfoY,
                CameraDevices, VideoFormats
            })
            {
                settingsPanel.Children.Add(element);
            }
            ScrollViewerMenu = new ScrollViewer { Content = settingsPanel };

            var backButton = new Button { Content = "Back" };
            backButton.Click += SplitViewMenu_Back_Button_Click;
            PaneHeader = new TextBlock();

            var paneHeaderPanel = new StackPanel { Orientation = Orientation.Horizontal };
            paneHeaderPanel.Children.Add(backButton);
            paneHeaderPanel.Children.Add(PaneHeader);

            SettingTitleParent = new StackPanel();
            SettingTitleParent.Children.Add(paneHeaderPanel);

            var paneGrid = new Grid();
            paneGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            paneGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            paneGrid.Children.Add(SettingTitleParent);
            Grid.SetRow(ScrollViewerMenu, 1);
            paneGrid.Children.Add(ScrollViewerMenu);

            PreviewControl = new CaptureElement();
            PreviewOverlay = new Windows.UI.Xaml.Shapes.Rectangle();

            var openButton = new Button
            {
                Content = "Menu",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            openButton.Click += SplitViewMenu_Open_Button_Click;

            var contentGrid = new Grid();
            contentGrid.Children.Add(PreviewControl);
            contentGrid.Children.Add(PreviewOverlay);
            contentGrid.Children.Add(openButton);

            SplitViewMenu = new SplitView { Pane = paneGrid, Content = contentGrid };
            SplitViewMenu.PaneOpening += SplitViewMenu_Opening;
            SplitViewMenu.PaneClosing += SplitViewMenu_Closing;

            Content = SplitViewMenu;
        }
        /// <summary>
        /// Every digit-only text box on the page comes from here, so each of them shares the key
        /// filter.
        /// </summary>
        private TextBox CreateDigitTextBox()
        {
            var textBox = new TextBox();
            textBox.PreviewKeyDown += NumberDigitOnly_PreviewKeyDown;
            return textBox;
        }
        private void ReleasePreview()
        {
            // The preview is detached from the capture source before the screen-keep-awake request
            // is released.
            PreviewControl.Source = null;
            try
            {
                _displayRequest.RequestRelease();
            }
            catch (InvalidOperationException)
            {
                //incase RequestActive wasn't called before calling release, its OK to ignore this exception
                //https://msdn.microsoft.com/en-us/library/windows/apps/windows.system.display.displayrequest.requestactive.aspx
            }
        }
        private void PopulateVideoFormats()
        {
            IEnumerable<VideoEncodingProperties> resolutions;

            resolutions = _mediaCapture.VideoDeviceController.GetAvailableMediaStreamProperties(MediaStreamType.VideoPreview).Cast<VideoEncodingProperties>();
            // First throws on an empty sequence, so a device with no preview formats fails here
            // before anything is added to the list.
            VideoFormatItem noneFormatItem = new VideoFormatItem(this, resolutions.First());
            // The first format becomes a disabled, preselected placeholder, and it is also
            // recorded as the current format.
            noneFormatItem.IsEnabled = false;
            noneFormatItem.IsSelected = true;
            VideoFormats.Items.Add(noneFormatItem);
            currentVideoFormatItem = noneFormatItem;

            foreach (var properties in resolutions)
            {
                // This test compares each format with the placeholder's properties, so a format
                // equal to the first one is not listed twice.
                if (properties.Equals(currentVideoFormatItem.EncodingProperties))
                {
                    // Skip since a format was already added.
                }
                else
                {
                    VideoFormatItem item = new VideoFormatItem(this, properties);
                    VideoFormats.Items.Add(item);
                }
            }
            VideoFormats.IsEnabled = true;
        }

        private void ClearVideoFormats()
        {
            // The list is disabled before it is cleared, and currentVideoFormatItem is reset, so a
            // later PopulateVideoFormats starts empty.
            VideoFormats.IsEnabled = false;
            VideoFormats.Items.Clear();
            currentVideoFormatItem = null;
        }
        private async void HideMenuAndLockCameraControls()
        {
            // The menu stays collapsed after this; nothing here makes it visible again.
            ScrollViewerMenu.Visibility = Visibility.Collapsed;
            if (_isCustomCamera)
            {
                FallbackComboBox.IsEnabled = false;
                FallbackButton.IsEnabled = false;
                UpdateComboBox.IsEnabled = false;
                ChooseFileButton.IsEnabled = false;
                UpdateButton.IsEnabled = false;
                CameraSystemRebootButton.IsEnabled = false;
                CustomFileCheckBox.IsEnabled = false;
                // For a custom camera the update, fallback and reboot controls are locked for two
                // seconds and then re-enabled; since the method is async void, callers go on at
                // once.
                await Task.Delay(2000);
                FallbackComboBox.IsEnabled = true;
                FallbackButton.IsEnabled = true;
                UpdateComboBox.IsEnabled = true;
                ChooseFileButton.IsEnabled = true;
                UpdateButton.IsEnabled = true;
                CameraSystemRebootButton.IsEnabled = true;
                CustomFileCheckBox.IsEnabled = true;
            }
        }
        /// <summary>
        /// RefreshUi only forwards to UpdateUi.
        /// </summary>
        private void RefreshUi() => UpdateUi();
    }
}
