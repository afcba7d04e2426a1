/*
 * Checks App's XAML type lookup without the Windows Runtime: MainPage resolves by Type and by full
 * name to a constructible type whose base is Page, while Page itself resolves to null and no xmlns
 * definitions are given.
 */
using System.Runtime.CompilerServices;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace UVCWindows.Tests
{
    public class AppTests
    {
        // The Windows Runtime is not here, so App is made without its Application constructor.
        private readonly App app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));

        [Fact]
        public void FrameFindsMainPageConstructibleOnPageByTypeAndByName()
        {
            // Both GetXamlType overloads must give the same answer, so each result goes through
            // the same asserts.
            foreach (var type in new[] { app.GetXamlType(typeof(MainPage)), app.GetXamlType("UVCWindows.MainPage") })
            {
                Assert.Equal(typeof(MainPage), type.UnderlyingType);
                Assert.Equal("UVCWindows.MainPage", type.FullName);
                Assert.True(type.IsConstructible);
                Assert.Equal(typeof(Page), type.BaseType.UnderlyingType);
                // BaseType builds a Page entry, and it is not constructible because only MainPage
                // is.
                Assert.False(type.BaseType.IsConstructible);
            }
        }

        [Fact]
        public void OtherTypesAreUnknown()
        {
            Assert.Null(app.GetXamlType(typeof(Page)));
            Assert.Null(app.GetXamlType("Windows.UI.Xaml.Controls.Page"));
            Assert.Empty(app.GetXmlnsDefinitions());
        }
    }
}
