/*
 * Forwards a bare showAni process message from the page's V8 context to the browser process, after
 * checking that the context is valid and can be entered; the page receives no callback.
 */
using XBook.Lib;
using Xilium.CefGlue;

namespace XBook.Plugin
{
    public sealed class RestPlugin :PluginBase
    {
        [Async(true)]
        public void restShow(PluginTaskInfo info)
        {
            if (!info.Context.IsValid)
            {
                System.Console.WriteLine("context is invalid");
                return;
            }
            if (!info.Context.Enter())
            {
                return;
            }
            // 创建一个消息，发送到浏览器进程
            CefProcessMessage message = CefProcessMessage.Create("showAni");
            info.Context.GetBrowser().SendProcessMessage(CefProcessId.Browser, message);
            info.Context.Exit();

        }
    }
}
