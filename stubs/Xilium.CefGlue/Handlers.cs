// Stand-in for Xilium.CefGlue (the Chromium Embedded Framework wrapper), written for XBook:
// the handler bases whose override points the runtime stand-in calls.
using System.IO;

namespace Xilium.CefGlue
{
    public abstract class CefApp
    {
        protected internal virtual void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine) { }
        protected internal virtual void OnRegisterCustomSchemes(CefSchemeRegistrar registrar) { }
        protected internal virtual CefBrowserProcessHandler GetBrowserProcessHandler() { return null; }
        protected internal virtual CefRenderProcessHandler GetRenderProcessHandler() { return null; }
    }

    public abstract class CefBrowserProcessHandler
    {
        protected internal virtual void OnContextInitialized() { }
    }

    public abstract class CefRenderProcessHandler
    {
        protected internal virtual void OnRenderThreadCreated(CefListValue extraInfo) { }
        protected internal virtual void OnWebKitInitialized() { }
        protected internal virtual void OnBrowserCreated(CefBrowser browser) { }
        protected internal virtual void OnBrowserDestroyed(CefBrowser browser) { }
        protected internal virtual bool OnBeforeNavigation(CefBrowser browser, CefFrame frame, CefRequest request, CefNavigationType navigationType, bool isRedirect) { return false; }
        protected internal virtual void OnContextCreated(CefBrowser browser, CefFrame frame, CefV8Context context) { }
        protected internal virtual void OnContextReleased(CefBrowser browser, CefFrame frame, CefV8Context context) { }
        protected internal virtual void OnUncaughtException(CefBrowser browser, CefFrame frame, CefV8Context context, CefV8Exception exception, CefV8StackTrace stackTrace) { }
        protected internal virtual bool OnProcessMessageReceived(CefBrowser browser, CefProcessId sourceProcess, CefProcessMessage message) { return false; }
    }

    public abstract class CefClient
    {
        protected internal virtual CefLifeSpanHandler GetLifeSpanHandler() { return null; }
        protected internal virtual CefDisplayHandler GetDisplayHandler() { return null; }
        protected internal virtual CefLoadHandler GetLoadHandler() { return null; }
        protected internal virtual CefContextMenuHandler GetContextMenuHandler() { return null; }
        protected internal virtual CefDownloadHandler GetDownloadHandler() { return null; }
        protected internal virtual bool OnProcessMessageReceived(CefBrowser browser, CefProcessId sourceProcess, CefProcessMessage message) { return false; }
    }

    public abstract class CefLifeSpanHandler
    {
        protected internal virtual void OnAfterCreated(CefBrowser browser) { }
        protected internal virtual bool DoClose(CefBrowser browser) { return false; }
        protected internal virtual void OnBeforeClose(CefBrowser browser) { }
    }

    public abstract class CefDisplayHandler
    {
        protected internal virtual void OnAddressChange(CefBrowser browser, CefFrame frame, string url) { }
        protected internal virtual void OnTitleChange(CefBrowser browser, string title) { }
        protected internal virtual void OnStatusMessage(CefBrowser browser, string value) { }
        protected internal virtual bool OnTooltip(CefBrowser browser, string text) { return false; }
    }

    public abstract class CefLoadHandler
    {
        protected internal virtual void OnLoadingStateChange(CefBrowser browser, bool isLoading, bool canGoBack, bool canGoForward) { }
    }

    /// <summary>No context menu is ever shown here; the overrides exist for XBook's handler.</summary>
    public abstract class CefContextMenuHandler
    {
        protected internal virtual void OnBeforeContextMenu(CefBrowser browser, CefFrame frame, CefContextMenuParams state, CefMenuModel model) { }
        protected internal virtual bool OnContextMenuCommand(CefBrowser browser, CefFrame frame, CefContextMenuParams state, int commandId, CefEventFlags eventFlags) { return false; }
        protected internal virtual void OnContextMenuDismissed(CefBrowser browser, CefFrame frame) { }
    }

    /// <summary>Downloads go through the render process handler's navigation hook; these exist for XBook's handler.</summary>
    public abstract class CefDownloadHandler
    {
        protected internal virtual void OnBeforeDownload(CefBrowser browser, CefDownloadItem downloadItem, string suggestedName, CefBeforeDownloadCallback callback) { }
        protected internal virtual void OnDownloadUpdated(CefBrowser browser, CefDownloadItem downloadItem, CefDownloadItemCallback callback) { }
    }

    public abstract class CefSchemeHandlerFactory
    {
        protected internal abstract CefResourceHandler Create(CefBrowser browser, CefFrame frame, string schemeName, CefRequest request);
    }

    public abstract class CefResourceHandler
    {
        protected internal abstract bool ProcessRequest(CefRequest request, CefCallback callback);
        protected internal abstract void GetResponseHeaders(CefResponse response, out long responseLength, out string redirectUrl);
        protected internal abstract bool ReadResponse(Stream response, int bytesToRead, out int bytesRead, CefCallback callback);
    }

    public abstract class CefV8Handler
    {
        protected internal abstract bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception);
    }

    public abstract class CefTask
    {
        protected internal abstract void Execute();
    }
}
