using System;
using Windows.ApplicationModel.Activation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Markup;

namespace UVCWindows
{
    /// <summary>
    /// The application: shows MainPage in the window's frame. The page is built in code, so
    /// App gives the frame its XAML type information.
    /// </summary>
    sealed partial class App : Application, IXamlMetadataProvider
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

        public IXamlType GetXamlType(Type type)
        {
            return type == typeof(MainPage) ? new PageXamlType(type) : null;
        }

        public IXamlType GetXamlType(string fullName)
        {
            return fullName == typeof(MainPage).FullName ? new PageXamlType(typeof(MainPage)) : null;
        }

        public XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return new XmlnsDefinition[0];
        }
    }
}
