/*
 * Passes CEF display events on to the owning WebBrowserBase. Address, status and tooltip events
 * get through only for the control's main browser, and address changes only for the main frame.
 * Title changes are passed on for every browser, because OnTitleChange itself tells the main
 * browser apart from popups.
 */
using Xilium.CefGlue;

namespace XBook.Browser.Local
{
    internal sealed class DisplayHandler : CefDisplayHandler
    {
        private WebBrowserBase _browser;
        public DisplayHandler(WebBrowserBase browser)
        {
            this._browser = browser;
        }

        protected override void OnAddressChange(CefBrowser browser, CefFrame frame, string url)
        {
            // Limiting this to the main frame keeps subframe navigations from overwriting the
            // control's Address.
            if (_browser.Browser.IsSame(browser) && frame.IsMain)
                _browser.OnAddressChange(url);
        }

        protected override void OnStatusMessage(CefBrowser browser, string value)
        {
            if (_browser.Browser.IsSame(browser))
                _browser.OnStatusMessage(value);
        }

        protected override void OnTitleChange(CefBrowser browser, string title)
        {
            _browser.OnTitleChange(browser, title);
        }

        protected override bool OnTooltip(CefBrowser browser, string text)
        {
            if (_browser.Browser.IsSame(browser))
                return _browser.OnTooltip(text);
            // Returning false for a popup's tooltip leaves the tooltip to CEF.
            return false;
        }
    }
}
