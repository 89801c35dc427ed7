/*
 * Configures CEF for every process this app starts. It registers the custom scheme, turns off
 * proxy use through a command-line switch, and returns one render-process handler and one
 * browser-process handler. Both handlers are created together with the App.
 */
using Xilium.CefGlue;
using XBook.Lib;

namespace XBook.Browser.Local
{
    internal sealed class App : CefApp
    {
        /// <summary>
        /// Each getter returns these same instances, so state kept inside a handler lasts across
        /// CEF's calls. One example is the browser that RenderProcessHandler remembers.
        /// </summary>
        RenderProcessHandler _renderProcessHandler = new RenderProcessHandler();
        BrowserProcessHandler _browserProcessHandler = new BrowserProcessHandler();
        protected override void OnRegisterCustomSchemes(CefSchemeRegistrar registrar)
        {
            // Registration runs in every process, browser and renderer alike. The first flag marks
            // the scheme as standard, which gives its URLs the host and path that ResourceHandler
            // and OnContextCreated parse.
            registrar.AddCustomScheme("dorvilio", true, false, false, false, true);
        }

        protected override CefRenderProcessHandler GetRenderProcessHandler()
        {
            return _renderProcessHandler;
        }



        protected override void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
        {
            // The switch is added whatever the process type, so each process connects directly
            // rather than through a proxy.
            commandLine.AppendSwitch("no-proxy-server");
        }


        protected override CefBrowserProcessHandler GetBrowserProcessHandler()
        {
            return _browserProcessHandler;
        }


    }
}
