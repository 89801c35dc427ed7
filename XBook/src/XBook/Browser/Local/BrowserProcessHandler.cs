/*
 * After the browser-process context is ready, cookie support is switched on for http, https and
 * two custom schemes, one of them the scheme that App registers.
 */
using Xilium.CefGlue;
using XBook.Lib;
using XBook.Plugin;
using LitJson;
using XBook.Properties;

namespace XBook.Browser.Local
{
    public sealed class BrowserProcessHandler : CefBrowserProcessHandler
    {
        protected override void OnContextInitialized()
        {
            CefCookieManager.GetGlobal(null).SetSupportedSchemes(new string[] { "http", "https", "dorvilio", "mmx" }, null);   //support these schemes
        }
    }
}
