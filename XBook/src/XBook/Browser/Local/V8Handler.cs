/*
 * Native function handler installed as external.CordovaExec. It passes Cordova-style calls to
 * PluginFactory plugins the same way BookV8Handler does, but without rewriting for a book id.
 * plugin_exec calls the page's own cordova.exec with the given arguments, prompt parses "gap:"
 * JSON, and CordovaExec takes the callback id first.
 */
using Xilium.CefGlue;

namespace XBook.Browser.Local
{

    internal sealed class V8Handler : CefV8Handler
    {
        CefV8Context _context;
        public V8Handler(CefV8Context context)
        {
            _context = context;
        }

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
                    case "plugin_exec":
                        {
                            // The context may already be released. In that case the call does
                            // nothing and returns undefined.
                            if (!_context.IsValid)
                                return true;

                            // Enter makes the saved context current so cordova.exec runs inside
                            // that page, and each successful Enter is paired with an Exit.
                            if (_context.Enter())
                            {
                                var gv = _context.GetGlobal();
                                if (gv.HasValue("cordova"))
                                {
                                    var cv = gv.GetValue("cordova");
                                    // If the page has no cordova object or no exec function,
                                    // nothing happens.
                                    if (cv.HasValue("exec"))
                                        cv.GetValue("exec").ExecuteFunction(cv, arguments);
                                }
                                _context.Exit();
                            }

                            return true;
                        }
                    case "prompt":
                        {
                            // Unlike BookV8Handler, nothing checks the prefix here and there is no
                            // local catch. Text that does not parse throws to the outer catch and
                            // becomes a JavaScript exception.
                            var m = arguments[1].GetStringValue();

                            LitJson.JsonData jd = LitJson.JsonMapper.ToObject(m.Substring(4));
                            if (jd.Count != 3)
                                break;
                            service = jd[0].ToString();
                            action = jd[1].ToString();
                            callbackId = jd[2].ToString();
                            parameters = arguments[0].GetStringValue();
                            hit = true;
                            break;
                        }
                    case "CordovaExec":
                        {
                            //from external
                            if (arguments.Length != 4)
                                break;

                            // Argument order here is callback id, service, action, parameters, as
                            // in CordovaExec("cb1", "Device", "getInfo", "[]"). Any count other
                            // than four is ignored.
                            callbackId = arguments[0].GetStringValue();
                            service = arguments[1].GetStringValue();
                            action = arguments[2].GetStringValue();
                            parameters = arguments[3].GetStringValue();
                            hit = true;
                            break;
                        }
                    default:
                        {
                            // An unknown name makes the JavaScript caller get a "not defined"
                            // exception.
                            exception = "not defined";
                            break;
                        }
                }

                if (hit)
                {
                    XBook.Lib.Log.log(service + "::" + action + "|" + callbackId + "|" + parameters+"\r\n\r\n", "_plugin.txt");
                    
                    XBook.Plugin.PluginBase plugin = XBook.Plugin.PluginFactory.Create(service);
                    if (plugin != null)
                    {
                        if (plugin.Init(callbackId, action, _context, parameters))
                        {
                            if (plugin.Async(action))
                            {
                                // An async plugin is posted to the current thread as a CefTask,
                                // and JavaScript gets undefined right away.
                                CefTaskRunner.GetForCurrentThread().PostTask(plugin);
                            }
                            else
                            {
                                // There is no inner catch here, so an exception from Exec is
                                // logged by the outer catch as an uncaught exception and passed to
                                // JavaScript.
                                returnValue = plugin.Exec();
                            }
                        }
                        else
                            XBook.Lib.Log.log(string.Format("*-*Unsupport Action:{0}:{1},{2}\r\n\r\n", service, action, callbackId), "_plugin.txt");
                    }
                    else
                    {
                        XBook.Lib.Log.log(string.Format("*-*Unsupport Service:{0}:{1},{2}\r\n\r\n", service, action, callbackId), "_plugin.txt");
                    }
                }
            }
            catch (System.Exception x)
            {
                XBook.Lib.Log.log(string.Format("*-*Uncatch Exception:{0}:{1},{2}\r\n###$|{3}\r\n###$|StackTrace:\r\n{4}\r\n\r\n", service, action, callbackId, x.Message, x.StackTrace), "_plugin.txt");
                exception = x.Message;
            }

            // Every path that gets this far returns true, so V8 treats the call as handled and
            // uses returnValue or exception.
            return true;
        }
    }
}
