/*
 * Runs in the renderer process and gives page JavaScript access to native plugins. For frames on
 * the custom scheme, OnContextCreated replaces the global prompt and adds external.CordovaExec.
 * Calls through these are split into service, action, callback id and parameters, and Storage
 * calls are rewritten to target the book named in the URL. Each call is then handed to a plugin
 * from PluginFactory, which either runs at once or is posted as a CefTask. The handler also
 * cancels link clicks on .epub and .zip files, and reacts to browser-process messages: a
 * web-version check that may fetch an update package on a background thread, and a link request
 * that calls a page function. OpenReaderTask is a task that opens or raises a reader form when it
 * runs.
 */
using Xilium.CefGlue;
using XBook.Lib;
using System.IO;
using System;
using LitJson;
using XBook.Plugin;
using System.Data.SQLite;
using System.Threading;
using System.Net;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Web;
using SharpZipLib.Zip;
using Microsoft.Win32;
using System.Windows.Forms;

namespace XBook.Browser.Local
{
    /// <summary>
    /// Set the optional geometry fields before the task runs. A field left null keeps whatever the
    /// form has after Show.
    /// </summary>
    internal class OpenReaderTask : CefTask
    {
        public int? Width;

        public int? Height;

        public int? X;

        public int? Y;

        private string targetFrameName;

        private string targetUrl;

        public OpenReaderTask(string targetFrameName, string targetUrl)
        {
            this.targetFrameName = targetFrameName;
            this.targetUrl = targetUrl;
        }

        protected override void Execute()
        {

            ReaderForm form = ReaderForm.Create(targetFrameName, targetUrl);
            // If the form returned by Create is already visible, setting TopMost to true and then
            // false brings it to the front without leaving it pinned. Its size and position are
            // left as they are.
            if (form.Visible)
            {
                form.TopMost = true;
                form.TopMost = false;
                return;
            }
            form.Text = "阅读";
            // The caption is a fixed string. Size and position are applied after Show, one field
            // at a time.
            form.Show();
            if (Width.HasValue)
            {
                form.Width = Width.Value;
            }
            if (Height.HasValue)
            {
                form.Height = Height.Value;
            }
            if (X.HasValue)
            {
                form.Left = X.Value;
            }
            if (Y.HasValue)
            {
                form.Top = Y.Value;
            }
        }
    }

    internal sealed class RenderProcessHandler : CefRenderProcessHandler
    {
        /// <summary>
        /// The native function behind the page's replaced prompt. It holds the frame's V8 context
        /// and the book id taken from the URL, so Storage calls from that frame are pointed at that
        /// book.
        /// </summary>
        class BookV8Handler : CefV8Handler
        {
            CefV8Context _context;
            string _bookid;
            public BookV8Handler(CefV8Context context, string bookid)
            {
                _context = context;
                _bookid = bookid;
            }

            /// <summary>
            /// Always returns true, meaning the call was handled. Failures reach JavaScript only
            /// through the exception out value, which makes V8 throw, and returnValue stays
            /// undefined unless a synchronous plugin returns something.
            /// </summary>
            protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
            {
                returnValue = CefV8Value.CreateUndefined();
                exception = null;
                bool hit = false;
                string service = "";
                string action = "";
                string callbackId = "";
                string parameters = "";
                try
                {
                    switch (name)
                    {
                        case "exec":
                            {
                                // exec expects exactly four string arguments in the order service,
                                // action, callback id, parameters. Any other count dispatches
                                // nothing.
                                if (arguments.Length == 4)
                                {
                                    service = arguments[0].GetStringValue();
                                    action = arguments[1].GetStringValue();
                                    callbackId = arguments[2].GetStringValue();
                                    parameters = arguments[3].GetStringValue();
                                    hit = true;
                                }
                                break;
                            }
                        case "prompt":
                            {
                                // JavaScript calls prompt(message, default). The bridge call is
                                // encoded in the second argument, and only values that start with
                                // "gap:" are treated as calls; "gap_poll:" values and ordinary
                                // prompts return undefined.
                                var m = arguments[1].GetStringValue();
                                if (m.StartsWith("gap_poll:") || !m.StartsWith("gap:"))
                                    break;

                                JsonData jd = null;
                                try
                                {
                                    // The four-character prefix is removed and the rest is parsed
                                    // as a JSON array. For example, prompt('["q"]',
                                    // 'gap:["Storage","executeSql","cb1"]') gives service Storage,
                                    // action executeSql, callback id cb1 and parameters '["q"]'.
                                    jd = LitJson.JsonMapper.ToObject(m.Substring(4));
                                }
                                catch (Exception err)
                                {
                                    // A parse failure is appended to a log file in the working
                                    // directory, with the raw message and the stack trace. Nothing
                                    // is dispatched.
                                    System.IO.File.AppendAllText("_plugin.txt", err.Message + "\r\n" + arguments[1].GetStringValue() + "\r\n" + err.StackTrace + "\r\n");
                                    break;
                                }

                                // The array must hold exactly three entries; any other length is
                                // ignored.
                                if (jd.Count != 3)
                                    break;
                                service = jd[0].ToString();
                                action = jd[1].ToString();
                                callbackId = jd[2].ToString();
                                parameters = arguments[0].GetStringValue();
                                hit = true;
                                break;
                            }
                        default:
                            {
                                // For an unknown function name, the exception text is set, so the
                                // JavaScript caller gets an exception, and the name is also
                                // logged.
                                exception = "not defined:" + name;
                                Log.log(exception + "\r\n\r\n", "_bbb.txt");
                                break;
                            }
                    }

                    if (hit)
                    {
                        // Storage.openDatabase becomes openBookDatabase, and the book id is added
                        // as the last array element. With book id 42, parameters '["db1"]' become
                        // '["db1","42"]'. The rewrite assumes the text ends with ']', and a length
                        // of 0 or 1 is left as it is.
                        if (action == "openDatabase" && service == "Storage")
                        {
                            action = "openBookDatabase";
                            if (parameters.Length > 1)
                                parameters = parameters.Substring(0, parameters.Length - 1) + ",\"" + _bookid + "\"]";
                        }
                        else if (action == "executeSql" || action=="executeSqlExt")
                        {
                            // For Storage SQL actions, the book id is put first: '["select 1"]'
                            // becomes '["42","select 1"]'.
                            if (service == "Storage" && parameters.Length > 1)
                                parameters = "[\"" + _bookid + "\"," + parameters.Substring(1);
                        }
                        
                        // Each dispatched call is logged after any rewrite, so the log shows what
                        // the plugin actually received.
                        Log.log(service + "::" + action + "|" + callbackId + "|" + parameters + "\r\n\r\n", "_plugin.txt");

                        // A null plugin means an unknown service, and a false result from Init
                        // means the plugin rejects the action. Both cases are only logged, and
                        // JavaScript gets undefined.
                        PluginBase plugin = PluginFactory.Create(service);
                        if (plugin != null)
                        {
                            if (plugin.Init(callbackId, action, _context, parameters))
                            {
                                // An async plugin is itself a CefTask. It is posted to the current
                                // renderer thread and runs after this call returns, so JavaScript
                                // gets undefined at once.
                                if (plugin.Async(action))
                                {
                                    CefTaskRunner.GetForCurrentThread().PostTask(plugin);
                                }
                                else
                                {
                                    try
                                    {
                                        // A synchronous result goes straight back to JavaScript.
                                        // An exception thrown here is logged and turned into a
                                        // JavaScript exception.
                                        returnValue = plugin.Exec();
                                    }
                                    catch (Exception err)
                                    {
                                        Log.log(string.Format("*-*Execute Action Error:{0}:{1},{2}\r\nerror:{3}\r\n\r\n", service, action, callbackId, err.Message), "_plugin.txt");
                                        exception = err.Message;
                                    }
                                }
                            }
                            else
                            {
                                Log.log(string.Format("*-*Unsupport Action:{0}:{1},{2}\r\n\r\n", service, action, callbackId), "_plugin.txt");
                            }
                        }
                        else
                        {
                            Log.log(string.Format("*-*Unsupport Service:{0}:{1},{2}\r\n\r\n", service, action, callbackId), "_plugin.txt");
                        }
                    }
                }
                catch (Exception x)
                {
                    // This outer catch covers failures outside the plugin call, such as argument
                    // conversion. It logs the stack trace and passes the message to JavaScript.
                    Log.log(string.Format("*-*Uncatch Exception:{0}:{1},{2}\r\n###$|{3}\r\n###$|StackTrace:\r\n{4}\r\n\r\n", service, action, callbackId, x.Message, x.StackTrace), "_plugin.txt");
                    exception = x.Message;
                }
                
                return true;
            }
        }

        /// <summary>
        /// Holds the first browser reported in this render process, until OnBrowserDestroyed
        /// reports that same browser.
        /// </summary>
        private CefBrowser _browser;

        /// <summary>
        /// Only link clicks are checked, and returning true cancels the navigation. A URL ending in
        /// .epub goes to the browser process as a "download" message, a URL ending in .zip is
        /// simply cancelled, and everything else goes ahead. The suffix match is case-sensitive, so
        /// .EPUB is not caught.
        /// </summary>
        protected override bool OnBeforeNavigation(CefBrowser browser, CefFrame frame, CefRequest request, CefNavigationType navigationType, bool isRedirect)
        {
            if (navigationType == CefNavigationType.LinkClicked)
            {
                if (request.Url.EndsWith(".epub"))
                {
                    var message = CefProcessMessage.Create("download");
                    message.Arguments.SetString(0, request.Url);
                    browser.SendProcessMessage(CefProcessId.Browser, message);
                    return true;
                }
                else if (request.Url.EndsWith(".zip"))
                {
                    return true;
                }
            }

            return false;
        }
        
        

        /// <summary>
        /// Uncaught page errors are only logged; the exception object may be null, and the message
        /// says so.
        /// </summary>
        protected override void OnUncaughtException(CefBrowser browser, CefFrame frame, CefV8Context context, CefV8Exception exception, CefV8StackTrace stackTrace)
        {
            Log.log("OnUncaughtException:"+ (exception==null?"no error message":exception.Message) +"\r\n\r\n", "_err.txt");
        }


        protected override void OnWebKitInitialized() {
            // The "db" extension comes from an embedded resource. Registering it here, once WebKit
            // is initialized and before any context exists, makes it available in every context.
            CefRuntime.RegisterExtension("db", Properties.Resources.db, null);
        }

        protected override void OnContextCreated(CefBrowser browser, CefFrame frame, CefV8Context context) {
            if (!browser.HasDocument || !frame.IsValid || !context.IsValid)
                return;
            // Only the app's own pages get the native plugins; a remote page reached by a link does not.
            if (frame.Url == null || !frame.Url.StartsWith("dorvilio://"))
                return;

            CefV8Value global = context.GetGlobal();

            // Book pages come in two URL forms, and both carry the book id in the path.
            if (frame.IsValid && frame.Url!=null && (frame.Url.StartsWith("dorvilio://book/") || frame.Url.StartsWith("dorvilio://www/android_asset/book/")))
            {
                {
                    var hasStorage = true;
                    string bookid = "";
                    Uri uri = new Uri(frame.Url);
                    if (uri.Host == "book")
                    {
                        bookid = uri.Segments[1].TrimEnd('/');
                    }
                    else
                    {
                        bookid = uri.Segments[3].TrimEnd('/');
                    }

                    // hasStorage is set to true just above, so the page's global prompt is
                    // replaced.
                    if (hasStorage)
                    {
                        // DontEnum keeps the replacement hidden from property enumeration on the
                        // global object.
                        global.SetValue("prompt", CefV8Value.CreateFunction("prompt", new BookV8Handler(context,bookid)), CefV8PropertyAttribute.DontEnum);
                    }
                    else
                    {
                        // The other shape: an _cordovaNative object carrying bookid and an exec
                        // function, both served by BookV8Handler.
                        var nv = CefV8Value.CreateObject(null, null);
                        nv.SetValue("bookid", CefV8Value.CreateString(bookid), CefV8PropertyAttribute.DontEnum);
                        nv.SetValue("exec", CefV8Value.CreateFunction("exec", new BookV8Handler(context,bookid)), CefV8PropertyAttribute.DontEnum);
                        global.SetValue("_cordovaNative", nv, CefV8PropertyAttribute.DontEnum);
                    }
                }
            }
            else
            {
                // Custom-scheme pages that are not book pages use book id "0". The setting check
                // in OnProcessMessageReceived passes that same id to Storage.GetBookDB.
                global.SetValue("prompt", CefV8Value.CreateFunction("prompt", new BookV8Handler(context,"0")), CefV8PropertyAttribute.DontEnum);
            }

            // An existing external object is reused; otherwise an empty one is created. Either way
            // it gets CordovaExec, which is served by V8Handler and takes the callback id first.
            if (!global.HasValue("external"))
            {
                global.SetValue("external", CefV8Value.CreateObject(null,null), CefV8PropertyAttribute.DontEnum);
            }
            global.GetValue("external").SetValue("CordovaExec", CefV8Value.CreateFunction("CordovaExec", new V8Handler(context)), CefV8PropertyAttribute.DontEnum);
            // This flag is set last and left enumerable, so page scripts can check it to know the
            // bridge functions are in place.
            global.SetValue("_nativeReady", CefV8Value.CreateBool(true), CefV8PropertyAttribute.None);
        }

        protected override void OnContextReleased(CefBrowser browser, CefFrame frame, CefV8Context context)
        {
        }

        /// <summary>
        /// Only the first browser is kept. Later ones are ignored until that one is destroyed and
        /// the field is cleared.
        /// </summary>
        protected override void OnBrowserCreated(CefBrowser browser)
        {
            if (_browser == null)
            {
                this._browser = browser;
            }
        }

        protected override void OnRenderThreadCreated(CefListValue extraInfo)
        {
        }

        protected override void OnBrowserDestroyed(CefBrowser browser)
        {
            if(browser.IsSame(_browser))
                this._browser = null;
        }

        /// <summary>
        /// Every path returns false, so CEF treats each message as unhandled, including those acted
        /// on here.
        /// </summary>
        protected override bool OnProcessMessageReceived(CefBrowser browser, CefProcessId sourceProcess, CefProcessMessage message)
        {
            if (!message.IsValid)
                return false;
            
            var name = message.Name;
            if (name == "check_web_version")
            {
                //检查网站更新
                var conn = Storage.GetBookDB("0");
                if (conn != null)
                {
                    try
                    {
                        // The stored version is read as a string and parsed. A missing database
                        // row or a bad number is swallowed by the outer catch, and a negative
                        // version skips the check.
                        int webversion = int.Parse(conn.Scalar<string>("select value from setting where name='webversion'"));
                        if (webversion >= 0)
                        {
                            // The network work runs on a new thread so the renderer's message
                            // handling is not blocked. The same connection is used from that
                            // thread.
                            new Thread(() =>
                            {
                                using (var wc = new WebClient())
                                {
                                    wc.Encoding = Encoding.UTF8;
                                    const string vuri = "http://updates.example/index.php/setting/getsetting";
                                    try
                                    {
                                        // The response must be a JSON array of objects with name
                                        // and value. The last entry named webversion sets n, and
                                        // if there is none n stays 0 and nothing is downloaded.
                                        JsonData jv = JsonMapper.ToObject(wc.DownloadString(vuri));
                                        if (jv.IsArray)
                                        {
                                            int n = 0;
                                            for (int i = 0; i < jv.Count; i++)
                                            {
                                                if (jv[i] != null && jv[i].IsObject && jv[i].Contains("name") && jv[i].Contains("value") && jv[i]["name"].ToString() == "webversion")
                                                {
                                                    n = int.Parse(jv[i]["value"].ToString());
                                                }
                                            }

                                            // For example, a local version of 3 and a remote
                                            // version of 5 start the download, while equal
                                            // versions do not.
                                            if (webversion < n)
                                            {

                                                var path = System.IO.Path.GetTempFileName();
                                                wc.DownloadFile("http://updates.example/stores/webversion/www.zip", path);
                                                // Opening the file with ZipFile checks that the
                                                // download is a readable archive. A broken download
                                                // throws here, and the catch below leaves the stored
                                                // version unchanged.
                                                new ZipFile(path).Close();
                                                Thread.Sleep(200);
                                                // The package is moved next to the application as
                                                // upgrade.pak. File.Move throws if that file already
                                                // exists, in which case the stored version is not
                                                // raised.
                                                System.IO.File.Move(path, FileSystem.CombineAppPath("upgrade.pak"));
                                                // The version is updated only after the package is
                                                // in place, so a failed step lets a later check try
                                                // again.
                                                conn.Execute(string.Format("update setting set value={0} where name='webversion'",n));
                                            }
                                        }
                                    }
                                    catch { }


                                    wc.Dispose();
                                }
                            }).Start();
                        }
                    }
                    catch { }

                }
            }
            else if (name == "weblink")
            {
                // The argument has the form "target|platform". "abc|xyz" gives ('abc', 'xyz'),
                // text without '|' gives an empty platform, and any further parts are ignored.
                var url = message.Arguments.GetString(0);
                var plat = "";
                var arr = url.Split('|');
                if (arr.Length > 1)
                    plat = arr[1];
                // Both values are escaped because they are placed inside single-quoted JavaScript
                // string literals.
                browser.GetMainFrame().ExecuteJavaScript("DORVILIO_openFromExternal('" + EscapeJsString(arr[0]) + "','" + EscapeJsString(plat) + "')", null, 0);
            }
            else if (name == "dispose")
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslashes added by the later replacements are
        /// not doubled again. For example, it's becomes it\'s and a line break becomes \n.
        /// </summary>
        private static string EscapeJsString(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
