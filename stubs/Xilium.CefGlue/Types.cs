// Stand-in for Xilium.CefGlue (the Chromium Embedded Framework wrapper), written for XBook:
// plain settings, argument and value types with only the members XBook calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace Xilium.CefGlue
{
    public enum CefLogSeverity { Default, Verbose, Info, Warning, Error, Disable = 99 }
    public enum CefProcessId { Browser, Renderer }
    public enum CefThreadId { UI, Renderer }
    public enum CefNavigationType { LinkClicked, FormSubmitted, BackForward, Reload, FormResubmitted, Other }
    [Flags] public enum CefEventFlags { None = 0 }
    [Flags] public enum CefV8PropertyAttribute { None = 0, ReadOnly = 1, DontEnum = 2, DontDelete = 4 }

    public sealed class CefMainArgs
    {
        public CefMainArgs(string[] args) { Args = args; }
        public string[] Args { get; private set; }
    }

    public sealed class CefSettings
    {
        public string UserAgent { get; set; }
        public bool SingleProcess { get; set; }
        public bool MultiThreadedMessageLoop { get; set; }
        public CefLogSeverity LogSeverity { get; set; }
        public string LogFile { get; set; }
        public string Locale { get; set; }
        public string ResourcesDirPath { get; set; }
        public string CachePath { get; set; }
        public int RemoteDebuggingPort { get; set; }
    }

    public sealed class CefRuntimeException : Exception
    {
        public CefRuntimeException(string message) : base(message) { }
    }

    public sealed class CefCommandLine
    {
        /// <summary>
        /// The switch is ignored and nothing is kept, unlike CEF, where AppendSwitch adds the
        /// switch to the command line.
        /// </summary>
        public void AppendSwitch(string name) { }
    }

    public sealed class CefSchemeRegistrar
    {
        /// <summary>
        /// No scheme is registered here and every call returns true, whereas CEF records the scheme
        /// and its options.
        /// </summary>
        public bool AddCustomScheme(string schemeName, bool isStandard, bool isLocal, bool isDisplayIsolated, bool isSecure, bool isCorsEnabled) { return true; }
    }

    public sealed class CefCookieManager
    {
        static readonly CefCookieManager global = new CefCookieManager();
        public static CefCookieManager GetGlobal(object callback) { return global; }
        /// <summary>
        /// The schemes and the callback are ignored, whereas CEF sets which schemes the cookie
        /// manager handles.
        /// </summary>
        public void SetSupportedSchemes(string[] schemes, object callback) { }
    }

    public sealed class CefBrowserSettings { }

    public struct CefRectangle
    {
        public CefRectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
        public int X, Y, Width, Height;
    }

    public sealed class CefWindowInfo
    {
        public static CefWindowInfo Create() { return new CefWindowInfo(); }
        /// <summary>There is no native window to place.</summary>
        public void SetAsChild(IntPtr parentHandle, CefRectangle rect) { }
    }

    public sealed class CefListValue
    {
        readonly Dictionary<int, string> values = new Dictionary<int, string>();
        public bool SetString(int index, string value) { values[index] = value; return true; }
        public string GetString(int index) { string v; return values.TryGetValue(index, out v) ? v : null; }
    }

    public sealed class CefProcessMessage
    {
        public static CefProcessMessage Create(string name) { return new CefProcessMessage { Name = name, Arguments = new CefListValue() }; }
        public string Name { get; private set; }
        /// <summary>
        /// Always true in this stub, whereas CEF reports whether the underlying message is still
        /// valid.
        /// </summary>
        public bool IsValid { get { return true; } }
        public CefListValue Arguments { get; private set; }
    }

    public sealed class CefRequest
    {
        public string Url { get; set; }
    }

    public sealed class CefResponse
    {
        public int Status { get; set; }
        public string StatusText { get; set; }
        public string MimeType { get; set; }
    }

    /// <summary>Signals that a resource handler has its response ready (Continue) or gave up (Cancel).</summary>
    public sealed class CefCallback
    {
        internal readonly System.Threading.ManualResetEventSlim Done = new System.Threading.ManualResetEventSlim();
        internal bool Cancelled;
        public void Continue() { Done.Set(); }
        public void Cancel() { Cancelled = true; Done.Set(); }
    }

    public sealed class CefContextMenuParams { }
    public sealed class CefMenuModel { public bool Clear() { return true; } }
    public sealed class CefDownloadItem
    {
        public bool IsValid { get; internal set; }
        public bool IsComplete { get; internal set; }
    }
    /// <summary>
    /// Nothing is saved and the path is ignored, whereas in CEF, Continue lets the download go
    /// ahead to that path.
    /// </summary>
    public sealed class CefBeforeDownloadCallback { public void Continue(string downloadPath, bool showDialog) { } }
    public sealed class CefDownloadItemCallback { }
    public sealed class CefV8StackTrace { }
    public sealed class CefV8Exception
    {
        public CefV8Exception(string message) { Message = message; }
        public string Message { get; private set; }
    }
}
