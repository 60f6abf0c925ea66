// Stand-in for CefSharp.Wpf (a Chromium browser engine that the package registry here does not
// serve): the browser interface that the program names. No member of it is called.
namespace CefSharp.Wpf
{
    public interface IWpfWebBrowser
    {
    }
}
