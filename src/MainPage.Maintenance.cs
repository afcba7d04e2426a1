/*
 * Handles board maintenance: reading component versions from the update server, downloading a
 * component and passing it to ixrifenControl for upload, setting the fallback file and rebooting.
 * GetVersions writes the server versions into four text blocks, and UploadFile later reads the
 * version to request from those same text blocks. The server protocol, address, port and access
 * token come from fields shared with the rest of the page.
 */
using System;
using System.IO;
using System.Net;
using System.Numerics;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics.Imaging;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;

using Windows.Networking;


namespace UVCWindows
{
	public sealed partial class MainPage : Page
	{
		#region Version
		private async void GetVersions()
		{
			Version applicationVersion = null;
			Version initdVersion = null;
			Version configVersion = null;
			Version winusbVersion = null;

			// The four queries run one after another, and the text blocks are updated only after
			// all of them finish.
			applicationVersion = await GetVersionFromServer("application");
			initdVersion = await GetVersionFromServer("initrd");
			configVersion = await GetVersionFromServer("config");
			winusbVersion = await GetVersionFromServer("winusb");

			// The text blocks are UI elements, so they are set on the dispatcher thread.
			await Dispatcher.RunAsync
			(
				Windows.UI.Core.CoreDispatcherPriority.Normal,
				( ) =>
				{
					ApplicationServerVersionText.Text = applicationVersion.ToString();
					InitdServerVersionText.Text = initdVersion.ToString();
					ConfigServerVersionText.Text = configVersion.ToString();
					WinUSBServerVersionText.Text = winusbVersion.ToString();
				}
			);
		}

		#endregion

		#region IxrifenControl

		private async Task UploadFile(byte index)
		{
			string getType = null;
			string getDeviceVersion = null;
			string getURL = null;

			// The index is 1-based: 1 selects application, 2 initd, 3 config and 4 winusb. Any
			// other value returns without a download, and the same index goes on to Upload.
			switch( index )
			{
				case 1:
					getType = "application";
					getDeviceVersion = ApplicationServerVersionText.Text;
					break;

				case 2:
					getType = "initd";
					getDeviceVersion = InitdServerVersionText.Text;
					break;

				case 3:
					getType = "config";
					getDeviceVersion = ConfigServerVersionText.Text;
					break;

				case 4:
					getType = "winusb";
					getDeviceVersion = WinUSBServerVersionText.Text;
					break;

				default:
					return;
			}

			// A text block showing "Unknown" has no version to request, so nothing is downloaded.
			if( getDeviceVersion == "Unknown" )
			{
				return;
			}

			getURL = updateServerProtocol + "://" +
					 updateServerBaseUrl +  ":" + updateServerPort.ToString() +
					 "/download/" + getType +
					 "?version=" + getDeviceVersion +
					 "&accessToken=" + updateServerAccessToken;

			WebRequest request = WebRequest.Create(getURL);
			var webResponse = await request.GetResponseAsync();
			var fileStream = webResponse.GetResponseStream();
			// The response length is cast to uint and passed to Upload together with the open
			// response stream.
			uint uploadSize = (uint)webResponse.ContentLength;

			await ixrifenControl.Upload(index,fileStream,uploadSize);
		}
		#endregion

		#region SetFallback
		private async void BoardReboot_SetFallback(object sender, RoutedEventArgs e)
		{
			// The button stays disabled until SetFallback completes, so it cannot be pressed again
			// while the request is pending.
			FallbackButton.IsEnabled = false;

			FallbackInfo fallbackInfo = new FallbackInfo();

			// The combo box index is 0-based and file numbers are 1-based, so the first entry
			// selects file 1.
			fallbackInfo.fileNum = (byte)( FallbackComboBox.SelectedIndex + 1 );

			await ixrifenControl.SetFallback(fallbackInfo);

			FallbackButton.IsEnabled = true;
		}
		#endregion

		#region restartCommand
		private async void BoardReboot_restartCommand(object sender, RoutedEventArgs e)
		{
			// The "no device" camera entry is selected before the reboot command is sent.
			noDeviceCameraDeviceItem.IsSelected = true;
			await ixrifenControl.SetReboot();
		}
		#endregion

		#region Cleanup
		/// <summary>
		/// This method is async void, so callers cannot await the camera cleanup.
		/// </summary>
		private async void Cleanup()
		{
			// Reset App
			Reset(this,null);

			// Camera Cleanup
			await CleanupCameraAsync();
		}
		#endregion
	}
}
