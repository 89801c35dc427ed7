// Stand-in for Xilium.CefGlue (the Chromium Embedded Framework wrapper), written for XBook:
// V8 values and contexts without a JavaScript engine. Script that would be evaluated is written
// to standard output as one line "eval: <script>".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Xilium.CefGlue
{
    public sealed class CefV8Value
    {
        enum Kind { Undefined, Null, Bool, Double, String, Object, Function }

        Kind kind;
        bool boolValue;
        double doubleValue;
        string stringValue;
        string functionName;
        CefV8Handler handler;
        readonly Dictionary<string, CefV8Value> properties = new Dictionary<string, CefV8Value>();

        public static CefV8Value CreateUndefined() { return new CefV8Value { kind = Kind.Undefined }; }
        public static CefV8Value CreateNull() { return new CefV8Value { kind = Kind.Null }; }
        public static CefV8Value CreateBool(bool value) { return new CefV8Value { kind = Kind.Bool, boolValue = value }; }
        public static CefV8Value CreateDouble(double value) { return new CefV8Value { kind = Kind.Double, doubleValue = value }; }
        public static CefV8Value CreateString(string value) { return new CefV8Value { kind = Kind.String, stringValue = value }; }
        /// <summary>
        /// The accessor and interceptor are ignored and the object is only a property bag, whereas
        /// CEF calls them when properties are read or written.
        /// </summary>
        public static CefV8Value CreateObject(object accessor, object interceptor) { return new CefV8Value { kind = Kind.Object }; }
        public static CefV8Value CreateFunction(string name, CefV8Handler handler) { return new CefV8Value { kind = Kind.Function, functionName = name, handler = handler }; }

        /// <summary>As in V8's API, a value that is not a string gives an empty string.</summary>
        public string GetStringValue() { return kind == Kind.String ? stringValue : string.Empty; }

        /// <summary>
        /// The attribute is ignored, so a property set as ReadOnly or DontDelete can still be
        /// overwritten, unlike in V8.
        /// </summary>
        public bool SetValue(string key, CefV8Value value, CefV8PropertyAttribute attribute)
        {
            lock (properties) properties[key] = value;
            return true;
        }

        public bool HasValue(string key) { lock (properties) return properties.ContainsKey(key); }

        public CefV8Value GetValue(string key)
        {
            CefV8Value value;
            lock (properties) return properties.TryGetValue(key, out value) ? value : CreateUndefined();
        }

        /// <summary>Calls the function's handler with the function's name; a thrown exception gives null.</summary>
        public CefV8Value ExecuteFunction(CefV8Value obj, CefV8Value[] arguments)
        {
            if (kind != Kind.Function) return null;
            CefV8Value returnValue;
            string exception;
            handler.Execute(functionName, obj, arguments, out returnValue, out exception);
            if (exception != null)
            {
                Console.Error.WriteLine("exception: " + exception);
                return null;
            }
            return returnValue ?? CreateUndefined();
        }

        public override string ToString()
        {
            switch (kind)
            {
                case Kind.Null: return "null";
                case Kind.Bool: return boolValue ? "true" : "false";
                case Kind.Double: return doubleValue.ToString("R", CultureInfo.InvariantCulture);
                case Kind.String: return "\"" + stringValue.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                case Kind.Object: return "[object Object]";
                case Kind.Function: return "function " + functionName + "()";
                default: return "undefined";
            }
        }
    }

    public sealed class CefV8Context
    {
        readonly CefBrowser browser;
        readonly CefFrame frame;
        readonly CefV8Value global = CefV8Value.CreateObject(null, null);

        internal CefV8Context(CefBrowser browser, CefFrame frame)
        {
            this.browser = browser;
            this.frame = frame;
        }

        public bool IsValid { get { return !browser.Closed; } }
        /// <summary>
        /// Enter and Exit do nothing and only return true, so no context becomes current, whereas
        /// in CEF, Enter makes this context current until Exit.
        /// </summary>
        public bool Enter() { return true; }
        public bool Exit() { return true; }
        public CefV8Value GetGlobal() { return global; }
        public CefBrowser GetBrowser() { return browser; }
        public CefFrame GetFrame() { return frame; }
        public CefTaskRunner GetTaskRunner() { return CefTaskRunner.Renderer; }

        /// <summary>With no engine the script is written out as "eval: ..." and taken as run.</summary>
        public bool TryEval(string code, string scriptUrl, int startLine, out CefV8Value returnValue, out CefV8Exception exception)
        {
            Console.WriteLine("eval: " + code);
            returnValue = CefV8Value.CreateUndefined();
            exception = null;
            return true;
        }
    }

    /// <summary>
    /// A thread that works through a task queue (the renderer side), or the Windows Forms UI thread
    /// (the browser side). A task that throws is reported on standard error; the queue goes on.
    /// </summary>
    public sealed class CefTaskRunner
    {
        internal static CefTaskRunner Renderer;
        internal static CefTaskRunner UI;

        readonly BlockingCollection<Action> queue;
        readonly System.Windows.Forms.Control control;
        readonly Thread thread;

        internal CefTaskRunner(System.Windows.Forms.Control uiControl)
        {
            control = uiControl;
            thread = Thread.CurrentThread;
        }

        internal CefTaskRunner(string name)
        {
            queue = new BlockingCollection<Action>();
            thread = new Thread(() => { foreach (var action in queue.GetConsumingEnumerable()) action(); }) { Name = name, IsBackground = true };
            thread.Start();
        }

        public static CefTaskRunner GetForCurrentThread()
        {
            foreach (var runner in new[] { Renderer, UI })
                if (runner != null && runner.thread == Thread.CurrentThread) return runner;
            return null;
        }

        public bool PostTask(CefTask task) { return Post(task.Execute); }

        internal bool Post(Action action)
        {
            Action guarded = () =>
            {
                try { action(); }
                catch (Exception e) { Console.Error.WriteLine("task failed: " + e); }
            };
            if (queue != null)
            {
                if (queue.IsAddingCompleted) return false;
                queue.Add(guarded);
            }
            else control.BeginInvoke(guarded);
            return true;
        }

        /// <summary>Runs the action on this runner's thread and waits for it.</summary>
        internal void Run(Action action)
        {
            if (thread == Thread.CurrentThread) { action(); return; }
            var done = new ManualResetEventSlim();
            if (Post(() => { try { action(); } finally { done.Set(); } })) done.Wait();
        }

        internal void Stop()
        {
            if (queue != null) queue.CompleteAdding();
        }
    }
}
