// Stand-in for CefSharp.Wpf (a Chromium browser engine that the package registry here does not
// serve): a WPF control whose Address is shown by WPF's own WebBrowser.
using System;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl, IWpfWebBrowser
    {
        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register("Address", typeof(string), typeof(ChromiumWebBrowser),
            new PropertyMetadata(null, (d, e) => ((ChromiumWebBrowser)d).Navigate((string)e.NewValue)));

        public ChromiumWebBrowser()
        {
            Content = new WebBrowser();
        }

        /// <summary>
        /// The page or file shown; an empty address leaves the current page.
        /// </summary>
        public string Address
        {
            get { return (string)GetValue(AddressProperty); }
            set { SetValue(AddressProperty, value); }
        }

        private void Navigate(string address)
        {
            if (!string.IsNullOrEmpty(address)) ((WebBrowser)Content).Navigate(new Uri(address, UriKind.Absolute));
        }
    }
}
