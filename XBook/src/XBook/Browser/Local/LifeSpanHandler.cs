/*
 * Passes CEF browser lifecycle events on to the owning WebBrowserBase, which tracks the main
 * browser and its popups.
 */
using Xilium.CefGlue;

namespace XBook.Browser.Local
{
    internal sealed class LifeSpanHandler : CefLifeSpanHandler
    {
        private WebBrowserBase _browser;
        public LifeSpanHandler (WebBrowserBase browser)
        {
            this._browser = browser;
        }

        protected override void OnAfterCreated(CefBrowser browser)
        {
            _browser.OnAfterCreated(browser);
        }

        protected override void OnBeforeClose(CefBrowser browser)
        {
            _browser.OnBeforeClose(browser);
        }

        protected override bool DoClose(CefBrowser browser)
        {
            _browser.DoClose(browser);
            
            // DoClose on the control only sets ReadyClose, and returning false lets CEF carry on
            // with its default close.
            return false;
        }
    }
}
