/*
 * open takes the first element of the JSON argument array as a URL and sends it to the browser
 * process in a dev_tool process message; an empty or non-array argument list sends nothing.
 */
using System;
using Xilium.CefGlue;
using LitJson;
using PELSAREX_XBook;
using System.Windows.Forms;



namespace XBook.Plugin
{
    public class InAppBrowser : PluginBase
    {
        [Async(true)]
        public void open(PluginTaskInfo info)
        {
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }
            info.Context.Enter();
            JsonData args = JsonMapper.ToObject(info.Args);
            if (args.IsArray && args.Count > 0)
            {
                string url = args[0].ToString();
                CefProcessMessage msg = CefProcessMessage.Create("dev_tool");
                msg.Arguments.SetString(0, url);
                info.Context.GetBrowser().SendProcessMessage(CefProcessId.Browser, msg);
            }
            info.Context.Exit();
        }
    }
}
