// Stand-in for Xilium.CefGlue (the Chromium Embedded Framework wrapper), written for XBook:
// one process with two sides. The renderer side (render process handler, V8 handlers, plugin
// tasks) runs on a thread of its own that works through a task queue; the browser side (client
// handlers) runs on the Windows Forms UI thread that called Initialize.
//
// The page's part is played on standard input: a line "<dotted path> <JSON array>" calls the
// function at that path in the newest context's global object and prints "return: <value>";
// "click <url>" plays a link click in the newest browser. Page(line) does the same for tests.
// Lines given before the first page's context exists are held and played, in order, once it has
// been created and before that load's end is reported, as the page's inline script runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Xilium.CefGlue
{
    public static class CefRuntime
    {
        static CefApp app;
        static readonly Dictionary<string, CefSchemeHandlerFactory> factories = new Dictionary<string, CefSchemeHandlerFactory>(StringComparer.OrdinalIgnoreCase);
        static readonly List<CefV8Context> contexts = new List<CefV8Context>();

        /// <summary>The newest context of a browser that is still open.</summary>
        internal static CefV8Context NewestContext
        {
            get { lock (contexts) return contexts.LastOrDefault(c => c.IsValid); }
            set { lock (contexts) contexts.Add(value); }
        }
        static Thread inputReader;
        static List<string> held = new List<string>();

        internal static CefRenderProcessHandler RenderProcessHandler
        {
            get { return app == null ? null : app.GetRenderProcessHandler(); }
        }

        public static void Load() { }

        /// <summary>Everything runs in this one process, so there is never a subprocess to run.</summary>
        public static int ExecuteProcess(CefMainArgs args, CefApp application, IntPtr windowsSandboxInfo) { return -1; }

        public static void Initialize(CefMainArgs args, CefSettings settings, CefApp application, IntPtr windowsSandboxInfo)
        {
            app = application;
            factories.Clear();
            lock (contexts) contexts.Clear();
            var control = new Control();
            control.CreateControl();
            CefTaskRunner.UI = new CefTaskRunner(control);
            CefTaskRunner.Renderer = new CefTaskRunner("CefRenderer");

            app.OnBeforeCommandLineProcessing(string.Empty, new CefCommandLine());
            app.OnRegisterCustomSchemes(new CefSchemeRegistrar());
            var renderer = app.GetRenderProcessHandler();
            if (renderer != null)
            {
                CefTaskRunner.Renderer.Post(() => renderer.OnRenderThreadCreated(new CefListValue()));
                CefTaskRunner.Renderer.Post(renderer.OnWebKitInitialized);
            }
            var browserSide = app.GetBrowserProcessHandler();
            if (browserSide != null) browserSide.OnContextInitialized();

            if (inputReader == null)
            {
                inputReader = new Thread(ReadPageLines) { IsBackground = true, Name = "CefPageInput" };
                inputReader.Start();
            }
        }

        public static void Shutdown()
        {
            if (CefTaskRunner.Renderer != null) CefTaskRunner.Renderer.Stop();
        }

        public static void DoMessageLoopWork() { }

        public static bool RegisterSchemeHandlerFactory(string schemeName, string domainName, CefSchemeHandlerFactory factory)
        {
            factories[schemeName] = factory;
            return true;
        }

        public static bool AddCrossOriginWhitelistEntry(string sourceOrigin, string targetProtocol, string targetDomain, bool allowTargetSubdomains) { return true; }

        /// <summary>There is no engine to run the extension's code; it is accepted.</summary>
        public static bool RegisterExtension(string extensionName, string javascriptCode, CefV8Handler handler) { return true; }

        public static bool PostTask(CefThreadId threadId, CefTask task)
        {
            return (threadId == CefThreadId.UI ? CefTaskRunner.UI : CefTaskRunner.Renderer).PostTask(task);
        }

        /// <summary>
        /// Reads the url through its scheme's handler factory, or an http page from the web as
        /// Chromium does (here through the proxy setting). Returns the body as text, or null when
        /// nothing serves it.
        /// </summary>
        internal static string Fetch(CefBrowser browser, string url, out int status)
        {
            status = 0;
            CefSchemeHandlerFactory factory;
            int colon = url.IndexOf(':');
            if (colon < 0 || !factories.TryGetValue(url.Substring(0, colon), out factory))
                return url.StartsWith("http:") ? FetchWeb(url, out status) : null;
            var request = new CefRequest { Url = url };
            var handler = factory.Create(browser, browser.GetMainFrame(), url.Substring(0, colon), request);
            var callback = new CefCallback();
            if (handler == null || !handler.ProcessRequest(request, callback)) return null;
            callback.Done.Wait();
            if (callback.Cancelled) return null;
            var response = new CefResponse { Status = 200 };
            long length;
            string redirect;
            handler.GetResponseHeaders(response, out length, out redirect);
            var body = new MemoryStream();
            int read;
            while (handler.ReadResponse(body, 65536, out read, callback) && read > 0) { }
            status = response.Status;
            return Encoding.UTF8.GetString(body.ToArray());
        }

        static string FetchWeb(string url, out int status)
        {
            try
            {
                using (var client = new System.Net.WebClient { Encoding = Encoding.UTF8 })
                {
                    string body = client.DownloadString(url);
                    status = 200;
                    return body;
                }
            }
            catch (System.Net.WebException e)
            {
                var response = e.Response as System.Net.HttpWebResponse;
                status = response == null ? 0 : (int)response.StatusCode;
                return null;
            }
        }

        static void ReadPageLines()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
                if (line.Trim().Length > 0) Page(line.Trim());
        }

        /// <summary>
        /// Plays one line of the page's part on the renderer thread and returns what it printed:
        /// "return: &lt;value&gt;" for a call, "click: &lt;url&gt; cancelled|loading" for a click;
        /// null for a line held until the first page's context exists.
        /// </summary>
        public static string Page(string line)
        {
            lock (contexts)
                if (held != null) { held.Add(line); return null; }
            string result = null;
            int space = line.IndexOf(' ');
            string head = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            CefTaskRunner.Renderer.Run(() =>
            {
                var context = NewestContext;
                if (context == null) { result = "error: no page"; return; }
                if (head == "click")
                {
                    var browser = context.GetBrowser();
                    var handler = RenderProcessHandler;
                    bool cancel = handler != null && handler.OnBeforeNavigation(browser, browser.GetMainFrame(), new CefRequest { Url = rest }, CefNavigationType.LinkClicked, false);
                    if (!cancel) browser.Load(rest);
                    result = "click: " + rest + (cancel ? " cancelled" : " loading");
                    return;
                }
                CefV8Value target = context.GetGlobal(), self = target;
                foreach (var name in head.Split('.'))
                {
                    self = target;
                    target = target.GetValue(name);
                }
                object[] items;
                try { items = (object[])new JavaScriptSerializer().DeserializeObject(rest.Length == 0 ? "[]" : rest); }
                catch (Exception e) { result = "error: " + e.Message; return; }
                var arguments = items.Select(ToV8).ToArray();
                var value = target.ExecuteFunction(self, arguments);
                result = "return: " + (value == null ? "exception" : value.ToString());
            });
            Console.WriteLine(result);
            return result;
        }

        /// <summary>Plays the lines held until the first page's context was created.</summary>
        internal static void PlayHeld()
        {
            List<string> lines;
            lock (contexts) { lines = held; held = null; }
            if (lines != null) foreach (var line in lines) Page(line);
        }

        static CefV8Value ToV8(object item)
        {
            if (item == null) return CefV8Value.CreateNull();
            if (item is string) return CefV8Value.CreateString((string)item);
            if (item is bool) return CefV8Value.CreateBool((bool)item);
            if (item is IDictionary || item is IList) return CefV8Value.CreateString(new JavaScriptSerializer().Serialize(item));
            return CefV8Value.CreateDouble(Convert.ToDouble(item, System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
