/*
 * pause exposes DownloadPlugin.setPause under this plugin's name and replies exactly as
 * DownloadPlugin.pause does: a success callback, or a console log if pausing throws.
 */
using System;
using System.Diagnostics;
using System.Management;
using Xilium.CefGlue;
using PELSAREX_XBook;
using LitJson;
using XBook.Lib;
using System.Data.SQLite;
using SharpZipLib.Zip;

namespace XBook.Plugin
{
    public sealed class XxtebookManager : PluginBase
    {
        [Async(true)]
        public void pause(PluginTaskInfo info)
        {
            CefV8Value outvalue;
            CefV8Exception outexception;

            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }
            if (info.Context.Enter())
            {
                string message = "read data error";
                try
                {
                    // Pauses every unfinished task DownloadPlugin knows about, not only those this
                    // plugin's caller started.
                    DownloadPlugin.setPause();
                    info.Context.TryEval(string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false,message:{2}}});", info.CallbackID, Result.OK, 4), "", 0, out outvalue, out outexception);
			
                }
                catch (Exception ex2)
                {
                    info.Context.TryEval("console.log('pause'," + PluginBase.JSString(message + ", err:" + ex2.Message + ", StackTrace:\r\n" + ex2.StackTrace, "\"") + ")", "", 0, out outvalue, out outexception);
                }
                info.Context.Exit();
            }
        }       
    }

}
