/*
 * open forwards its first argument, when it is a string, to the browser process in an openWechat
 * process message, and logs the argument count and URL. browser_DocumentCompleted only logs the
 * address that a WinForms WebBrowser has loaded.
 */
using PELSAREX_XBook;
using LitJson;
using JALVIRELSystem;
using System;
using Xilium.CefGlue;
using XBook.Lib;

namespace XBook.Plugin
{
    public sealed class WechatOpen : PluginBase
    {
        #region 打开微信
        [Async(true)]
        public void open(PluginTaskInfo info)
        {
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }
            if (info.Context.Enter())
            {

                JsonData data = JsonMapper.ToObject(info.Args);
                Log.log("args = " + data.Count + "\n");
                if (data.Count > 0 && data[0].IsString)
                {
                    string url = data[0].ToString();
                    Log.log("url = " + url+"\n");

                    CefProcessMessage msg = CefProcessMessage.Create("openWechat");
                    msg.Arguments.SetString(0, url);
                    info.Context.GetBrowser().SendProcessMessage(CefProcessId.Browser, msg);
                }

                info.Context.Exit();




            }
        }

        private void browser_DocumentCompleted(object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs e)
        {
            Log.log("com\n");
            // sender must be a WebBrowser; otherwise the as cast gives null and reading Url throws
            // NullReferenceException.
            string url = (sender as System.Windows.Forms.WebBrowser).Url.AbsoluteUri;
            Log.log("code = " + url);
        }
        #endregion
    }
}
