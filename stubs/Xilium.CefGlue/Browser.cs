// Stand-in for Xilium.CefGlue (the Chromium Embedded Framework wrapper), written for XBook:
// browsers without a renderer or a native window. A load asks the registered scheme handler
// factory (or the web, for an http page) for the page, reports title and address, and creates a
// fresh V8 context on the renderer thread; nothing is laid out or drawn.
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Xilium.CefGlue
{
    public sealed class CefFrame
    {
        internal CefFrame(CefBrowser browser) { Browser = browser; }
        internal CefBrowser Browser { get; private set; }
        public bool IsMain { get { return true; } }
        public bool IsValid { get { return !Browser.Closed; } }
        public string Url { get; internal set; }

        /// <summary>With no engine the script is written out as "eval: ...".</summary>
        public void ExecuteJavaScript(string code, string url, int line)
        {
            Console.WriteLine("eval: " + code);
        }
    }

    public sealed class CefBrowser : IDisposable
    {
        static int lastIdentifier;
        readonly CefBrowserHost host;
        readonly CefFrame frame;
        internal readonly CefClient Client;
        internal bool Closed;
        bool knownToRenderer;

        internal CefBrowser(CefClient client)
        {
            Client = client;
            Identifier = Interlocked.Increment(ref lastIdentifier);
            host = new CefBrowserHost(this);
            frame = new CefFrame(this);
        }

        public int Identifier { get; private set; }
        public bool IsPopup { get { return false; } }
        public bool HasDocument { get; private set; }
        public bool IsSame(CefBrowser that) { return that != null && that.Identifier == Identifier; }
        public CefBrowserHost GetHost() { return host; }
        public CefFrame GetMainFrame() { return frame; }
        public void StopLoad() { }
        public void Reload() { Load(frame.Url); }
        public void ReloadIgnoreCache() { Load(frame.Url); }
        public void Dispose() { }

        /// <summary>To the browser side: the client, on the UI thread; to the renderer side: the render process handler, on the renderer thread.</summary>
        public bool SendProcessMessage(CefProcessId target, CefProcessMessage message)
        {
            if (target == CefProcessId.Browser)
                return CefTaskRunner.UI.Post(() => Client.OnProcessMessageReceived(this, CefProcessId.Renderer, message));
            return CefTaskRunner.Renderer.Post(() =>
            {
                var handler = CefRuntime.RenderProcessHandler;
                if (handler != null) handler.OnProcessMessageReceived(this, CefProcessId.Browser, message);
            });
        }

        /// <summary>
        /// Loads the url on a thread of its own, calling the handlers in the order Chromium does;
        /// once the page's context exists it prints "load: &lt;url&gt; &lt;status&gt;" (0: not fetched).
        /// </summary>
        internal void Load(string url)
        {
            new Thread(() =>
            {
                var load = Client.GetLoadHandler();
                var display = Client.GetDisplayHandler();
                CefTaskRunner.UI.Run(() => { if (load != null) load.OnLoadingStateChange(this, true, false, false); });
                int status;
                string body = CefRuntime.Fetch(this, url, out status);
                CefTaskRunner.UI.Run(() =>
                {
                    if (display == null) return;
                    display.OnAddressChange(this, frame, url);
                    var title = body == null ? null : Regex.Match(body, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    if (title != null && title.Success) display.OnTitleChange(this, title.Groups[1].Value.Trim());
                });
                CefTaskRunner.Renderer.Run(() =>
                {
                    var handler = CefRuntime.RenderProcessHandler;
                    if (handler == null) return;
                    if (!knownToRenderer)
                    {
                        knownToRenderer = true;
                        handler.OnBrowserCreated(this);
                    }
                    frame.Url = url;
                    HasDocument = body != null;
                    var context = new CefV8Context(this, frame);
                    CefRuntime.NewestContext = context;
                    handler.OnContextCreated(this, frame, context);
                    CefRuntime.PlayHeld();
                });
                Console.WriteLine("load: " + url + " " + status);
                CefTaskRunner.UI.Run(() => { if (load != null) load.OnLoadingStateChange(this, false, false, false); });
            }) { IsBackground = true, Name = "load " + url }.Start();
        }
    }

    public sealed class CefBrowserHost : IDisposable
    {
        readonly CefBrowser browser;
        internal CefBrowserHost(CefBrowser browser) { this.browser = browser; }

        public static void CreateBrowser(CefWindowInfo windowInfo, CefClient client, CefBrowserSettings settings, string url)
        {
            var browser = new CefBrowser(client);
            CefTaskRunner.UI.Post(() =>
            {
                var lifeSpan = client.GetLifeSpanHandler();
                if (lifeSpan != null) lifeSpan.OnAfterCreated(browser);
                browser.Load(url);
            });
        }

        /// <summary>There is no native window.</summary>
        public IntPtr GetWindowHandle() { return IntPtr.Zero; }

        public void CloseBrowser(bool forceClose)
        {
            if (browser.Closed) return;
            browser.Closed = true;
            var lifeSpan = browser.Client.GetLifeSpanHandler();
            if (lifeSpan != null) CefTaskRunner.UI.Post(() =>
            {
                lifeSpan.DoClose(browser);
                lifeSpan.OnBeforeClose(browser);
            });
            CefTaskRunner.Renderer.Post(() =>
            {
                var handler = CefRuntime.RenderProcessHandler;
                if (handler != null) handler.OnBrowserDestroyed(browser);
            });
        }

        public void Dispose() { }
    }
}
