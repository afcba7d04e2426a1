using System;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Markup;

namespace UVCWindows
{
    /// <summary>
    /// The XAML type information of MainPage, which is built in code and so has none generated,
    /// and of its base type Page. The frame asks App for it to create the page.
    /// </summary>
    sealed partial class PageXamlType : IXamlType
    {
        public PageXamlType(Type type)
        {
            UnderlyingType = type;
        }

        public Type UnderlyingType { get; }

        public string FullName => UnderlyingType.FullName;

        public IXamlType BaseType => UnderlyingType == typeof(MainPage) ? new PageXamlType(typeof(Page)) : null;

        public bool IsConstructible => UnderlyingType == typeof(MainPage);

        public object ActivateInstance()
        {
            return new MainPage();
        }

        public IXamlMember ContentProperty => null;
        public bool IsArray => false;
        public bool IsBindable => false;
        public bool IsCollection => false;
        public bool IsDictionary => false;
        public bool IsMarkupExtension => false;
        public IXamlType ItemType => null;
        public IXamlType KeyType => null;

        public IXamlMember GetMember(string name)
        {
            return null;
        }

        public void RunInitializer()
        {
        }

        public void AddToMap(object instance, object key, object value)
        {
            throw new NotSupportedException();
        }

        public void AddToVector(object instance, object value)
        {
            throw new NotSupportedException();
        }

        public object CreateFromString(string value)
        {
            throw new NotSupportedException();
        }
    }
}
