/*
 * Accepts every valid download without showing a save dialog. It also closes a popup browser once
 * a download finishes, if that popup never loaded a document.
 */
using Xilium.CefGlue;

namespace XBook.Browser.Local
{
    internal sealed class DownloadHandler : CefDownloadHandler
    {
        private WebBrowserBase _browser;
        public DownloadHandler(WebBrowserBase browser)
        {
            this._browser = browser;
        }

        protected override void OnBeforeDownload(CefBrowser browser, CefDownloadItem downloadItem, string suggestedName, CefBeforeDownloadCallback callback)
        {
            if (!downloadItem.IsValid)
                return;
            // The download continues with an empty path and the save dialog turned off.
            callback.Continue(string.Empty, false);
        }
        
        protected override void OnDownloadUpdated(CefBrowser browser, CefDownloadItem downloadItem, CefDownloadItemCallback callback)
        {
            if (_browser == null || _browser.IsDisposed)
                return;
            
            // A popup without a document has shown nothing but the download, so once the download
            // completes it is closed without being forced.
            if (downloadItem.IsComplete && browser.IsPopup && !browser.HasDocument)
                browser.GetHost().CloseBrowser(false);
        }
    }
}
