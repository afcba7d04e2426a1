using Windows.ApplicationModel.Activation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace UVCWindows
{
    /// <summary>
    /// The application: shows MainPage in the window's frame.
    /// </summary>
    sealed class App : Application
    {
        static void Main(string[] args)
        {
            Application.Start(p => new App());
        }

        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            Frame rootFrame = new Frame();
            Window.Current.Content = rootFrame;
            rootFrame.Navigate(typeof(MainPage), e.Arguments);
            Window.Current.Activate();
        }
    }
}
