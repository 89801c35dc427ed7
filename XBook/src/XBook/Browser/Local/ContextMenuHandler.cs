/*
 * Passes CEF context-menu callbacks on to the owning WebBrowserBase. Before that, it removes
 * Chromium's default items, so the control's virtual hooks always start from an empty menu.
 */
using Xilium.CefGlue;
using XBook.Lib;

namespace XBook.Browser.Local
{
    internal sealed class ContextMenuHandler : CefContextMenuHandler {
        private WebBrowserBase _browser;
        public ContextMenuHandler(WebBrowserBase browser)
        {
            this._browser = browser;
        }

        protected override void OnBeforeContextMenu(CefBrowser browser, CefFrame frame, CefContextMenuParams state, CefMenuModel model) {
            // The model is cleared before the control sees it. Unless a subclass adds items in
            // OnBeforeContextMenu, the menu stays empty, because the base implementation adds
            // nothing.
            model.Clear();
            
            _browser.OnBeforeContextMenu(browser, frame, state, model);
        }

        protected override bool OnContextMenuCommand(CefBrowser browser, CefFrame frame, CefContextMenuParams state, int commandId, CefEventFlags eventFlags) {
            // The base implementation returns false, which leaves the command to CEF's default
            // handling.
            return _browser.OnContextMenuCommand(browser, frame, state, commandId, eventFlags);
        }

        protected override void OnContextMenuDismissed(CefBrowser browser, CefFrame frame) {
            _browser.OnContextMenuDismissed(browser, frame);
        }
    }
}
