/*
 * Hosts one CEF browser as a child window of this control. The browser is created only once the
 * control's window handle exists, sized to the control at that moment. A Client built for this
 * control routes CEF callbacks back to it.
 */
using System;
using Xilium.CefGlue;
using XBook.Browser.Local;

namespace XBook.Browser
{
    /// <summary>
    /// 承载一个浏览器的控件: 控件句柄创建时创建浏览器并打开 StartUrl
    /// </summary>
    public sealed class CefWebBrowser : WebBrowserBase
    {
        public CefWebBrowser(string startUrl)
        {
            StartUrl = startUrl;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            var windowInfo = CefWindowInfo.Create();
            windowInfo.SetAsChild(Handle, new CefRectangle(0, 0, Width, Height));
            CefBrowserHost.CreateBrowser(windowInfo, new Client(this), BrowserSettings, StartUrl);
        }
    }
}
