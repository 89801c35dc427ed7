/*
 * Creates a new ResourceHandler for every request on a registered scheme, whatever the browser,
 * frame or scheme name.
 */
using Xilium.CefGlue;
using XBook.Lib;

namespace XBook.Browser.Local
{
    internal sealed class SchemeHandlerFactory : CefSchemeHandlerFactory
    {
        protected override CefResourceHandler Create(CefBrowser browser, CefFrame frame, string schemeName, CefRequest request)
        {
            return new ResourceHandler();
        }
    }
}
