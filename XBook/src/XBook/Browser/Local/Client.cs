/*
 * Serves the browser-process side of one browser control. Each CEF handler is built once against
 * that control and returned whenever CEF asks for it. Messages from the renderer are dispatched by
 * name. Reader, dev_tool and openWechat windows are opened by posting OpenReaderTask to the CEF UI
 * thread. Closing a book and showing the splash act on open WinForms forms directly.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xilium.CefGlue;
using XBook.Lib;

namespace XBook.Browser.Local
{
    /// <summary>
    /// 浏览器进程一侧: 把各个处理器交给 CEF, 并处理渲染进程发来的消息
    /// </summary>
    internal sealed class Client : CefClient
    {
        private readonly WebBrowserBase _browser;
        private readonly LifeSpanHandler _lifeSpanHandler;
        private readonly DisplayHandler _displayHandler;
        private readonly ContextMenuHandler _contextMenuHandler;
        private readonly DownloadHandler _downloadHandler;
        private readonly LoadHandler _loadHandler;

        public Client(WebBrowserBase browser)
        {
            _browser = browser;
            _lifeSpanHandler = new LifeSpanHandler(browser);
            _displayHandler = new DisplayHandler(browser);
            _contextMenuHandler = new ContextMenuHandler(browser);
            _downloadHandler = new DownloadHandler(browser);
            _loadHandler = new LoadHandler(browser);
        }

        protected override CefLifeSpanHandler GetLifeSpanHandler() { return _lifeSpanHandler; }
        protected override CefDisplayHandler GetDisplayHandler() { return _displayHandler; }
        protected override CefContextMenuHandler GetContextMenuHandler() { return _contextMenuHandler; }
        protected override CefDownloadHandler GetDownloadHandler() { return _downloadHandler; }
        protected override CefLoadHandler GetLoadHandler() { return _loadHandler; }

        /// <summary>
        /// Returns true for each message name it knows, marking the message handled; any other name
        /// returns false.
        /// </summary>
        protected override bool OnProcessMessageReceived(CefBrowser browser, CefProcessId sourceProcess, CefProcessMessage message)
        {
            var args = message.Arguments;
            switch (message.Name)
            {
                case "download":
                    // The last segment of the first argument becomes the file name; for example,
                    // ".../a/b.zip" is queued as "b.zip" with the full string as its source.
                    DownloadManager.add(Path.GetFileName(args.GetString(0)), args.GetString(0));
                    return true;
                case "readBook":
                    {
                        // The renderer sends the string "null" for an absent page or path.
                        string id = args.GetString(0), page = args.GetString(1), path = args.GetString(2);
                        string url = "dorvilio://book/" + id + "/assets/www/index.html";
                        // Absent parts are dropped before joining. Page "3" with path "null" gives
                        // "page=3", and both present give "page=3&path=...". Both absent give an
                        // empty query, so no "?" is added.
                        string query = string.Join("&", new[] { page == "null" ? null : "page=" + page, path == "null" ? null : "path=" + path }.Where(q => q != null));
                        if (query.Length > 0) url += "?" + query;
                        // Opening the window is posted to the CEF UI thread rather than done on
                        // the thread that received the message.
                        CefRuntime.PostTask(CefThreadId.UI, new OpenReaderTask(id, url));
                        return true;
                    }
                case "closeBook":
                    {
                        // The reader is found by form name; a name with no open ReaderForm is
                        // ignored, and the message still counts as handled.
                        var reader = Application.OpenForms[args.GetString(0)] as ReaderForm;
                        if (reader != null) reader.Close();
                        return true;
                    }
                case "dev_tool":
                case "openWechat":
                    // Both names reuse OpenReaderTask, with the message name in the id position
                    // and the first argument as the URL.
                    CefRuntime.PostTask(CefThreadId.UI, new OpenReaderTask(message.Name, args.GetString(0)));
                    return true;
                case "showAni":
                    // Uses the first open MainForm. With none open, nothing happens and the
                    // message still counts as handled.
                    var main = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                    if (main != null) main.ShowSplash();
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Forwards loading-state changes to the control it was created for; other load callbacks
        /// keep CefLoadHandler's empty defaults.
        /// </summary>
        private sealed class LoadHandler : CefLoadHandler
        {
            private readonly WebBrowserBase _browser;

            public LoadHandler(WebBrowserBase browser)
            {
                _browser = browser;
            }

            protected override void OnLoadingStateChange(CefBrowser browser, bool isLoading, bool canGoBack, bool canGoForward)
            {
                _browser.OnLoadingStateChange(isLoading, canGoBack, canGoForward);
            }
        }
    }
}
