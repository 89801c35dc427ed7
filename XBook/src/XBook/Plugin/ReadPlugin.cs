/*
 * Handles page actions for opening and closing a book. Opening reads the book id and an optional
 * page and path from the JSON arguments. It then decrypts the book's packaged database into the
 * per-book database folder and stamps the open time in the stack-room table of the connection
 * Storage caches under "0". Finally, through V8Task on a new thread, it sends a readBook message
 * to the browser process and answers the page with fixed slide dimensions. Closing and restShow
 * only forward a closeBook or showAni message to the browser process.
 */
using System;
using System.IO;
using System.Threading;
using LitJson;
using XBook.Lib;
using Xilium.CefGlue;

namespace XBook.Plugin
{
    public sealed class ReadPlugin : PluginBase
    {

        [System.Runtime.InteropServices.DllImport("psapi.dll")]
        private static extern int EmptyWorkingSet(System.IntPtr hwProc);

        public static void ClearMemory()
        {
            using (var process = System.Diagnostics.Process.GetCurrentProcess())
                EmptyWorkingSet(process.Handle);
        }

        [Async(true)]
        public void loadAction(PluginTaskInfo info)
        {
            ClearMemory();
            if (!info.Context.IsValid)
            {
                System.Console.WriteLine("context is invalid");
                return;
            }
            // Enter can fail, and in that case the page gets no callback at all.
            if (!info.Context.Enter())
            {
                return;
            }

            CefV8Value val; CefV8Exception ex;
            string msg = "read data error";

            try
            {
                var data = JsonMapper.ToObject(info.Args);
                // Arguments are a JSON array of the form [id, ?, page, path]; the second item is
                // never read.
                if (data.Count > 0 && data[0].IsString)
                {
                    msg = "args ok";
                    string id = data[0].ToString();
                    // Page and path stay the text "null" when the page sends fewer items, and are
                    // passed on as strings either way.
                    string page = "null";
                    string filepath = "null";
                    if (data.Count >= 3)
                    {
                        Log.log("\npages===" + info.Args);
                        page = data[2].ToString();
                    }

                    if (data.Count >= 4)
                    {
                        Log.log("\npath===" + info.Args);
                        filepath = data[3].ToString();
                    }

                    Log.log("阅读书籍的id:" + id);
                    // For id "abc", the encrypted source is
                    // BooksPath/abc/assets/www/content/magazine.db and the decrypted copy goes to
                    // BooksDBPath/abc.db.
                    string appDbFile = FileSystem.Combine(FileSystem.BooksDBPath, id + ".db");
                    string fileDatabase = FileSystem.Combine(FileSystem.Combine(FileSystem.BooksPath, id), "assets/www/content/magazine.db");
                    Log.log("\n---0-0-0---0-0-0-0\n" + appDbFile);

                    if (File.Exists(fileDatabase))
                    {
                        Log.log("\n---0-0-0---0-0-0-0\n");
                        // A decryption failure changes msg, so the check below answers an error
                        // and the book is not opened.
                        if (!FileSystem.BookDBDecrypt(fileDatabase, appDbFile))
                        {
                            msg = "数据库解密失败";
                        }
                    }
                    else
                    {
                        msg = "数据库不存在";
                    }

                    // A book whose database is missing or unreadable is not opened.
                    if (msg != "args ok")
                    {
                        info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", new object[]
                        {
                            info.CallbackID,
                            Result.NOT_FOUND_ERR,
                            msg
                        }), string.Empty, 0, out val, out ex);
                        info.Context.Exit();
                        return;
                    }

                    // 开始打开书本，需要记录书本的操作数据库
                    {
                        // Only a connection already cached by Storage under key "0" is used; if
                        // none is cached, no open time is recorded. Single quotes in the id are
                        // doubled so it stays one SQL literal.
                        IxvarioSqlConnection database = Storage.GetBookDB("0");
                        if (database != null)
                        {
                            database.Execute(string.Format("update stackroom set openTime ='{0}' where apkId ='{1}'", getTimeJS(), id.Replace("'", "''")));
                        }
                    }

                    
                    // V8Task.Execute receives the context and a callback that enters it again on
                    // its own. Meanwhile this method goes on to the Exit at its end for the entry
                    // it made itself.
                    Thread thread = new Thread(() =>
                    {
                        V8Task.Execute(info.Context, context =>
                        {
                            if (context.IsValid && context.Enter())
                            {

                                CefProcessMessage message = CefProcessMessage.Create("readBook");
                                message.Arguments.SetString(0, id);
                                message.Arguments.SetString(1, page);
                                message.Arguments.SetString(2, filepath);
                                info.Context.GetBrowser().SendProcessMessage(CefProcessId.Browser, message);
                                // The message is inserted unquoted, so the page receives
                                // {"pptWidth":1024,"pptHeight":768} as an object, not as a string.
                                context.TryEval(string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false,message:{2}}});", new object[]
                                {
                                    info.CallbackID,
                                    Result.OK,
                                    "{\"pptWidth\":" + 1024 + ",\"pptHeight\":" + 768 + "}"
                                }), string.Empty, 0, out val, out ex);
                                context.Exit();
                            }
                        });
                    });
                    thread.Start();
                }
                else
                {
                    // Reached when the first item is missing or not a string; msg is still read
                    // data error.
                    info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", new object[]
                    {
                    info.CallbackID,
                    Result.NOT_FOUND_ERR,
                    msg
                    }), string.Empty, 0, out val, out ex);
                }

            }
            catch (Exception ex2)
            {
                // The page's callback gets a generic failure text. The stage, exception message
                // and stack trace go to the page's console as one quoted string.
                info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", new object[]
                {
                    info.CallbackID,
                    Result.NOT_FOUND_ERR,
                    "操作失败"
                }), string.Empty, 0, out val, out ex);

                info.Context.TryEval("console.log('loadAction'," + PluginBase.JSString(msg + ", err:" + ex2.Message + ", StackTrace:\r\n" + ex2.StackTrace, "\"") + ")", string.Empty, 0, out val, out ex);
            }

            info.Context.Exit();
        }

        private static string getTimeJS()
        {
            // Gives milliseconds since the Unix epoch in UTC with no decimals; for example, 1.5
            // seconds past the epoch gives "1500".
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return ts.TotalMilliseconds.ToString("0");
        }


        [Async(true)]
        public void closeAction(PluginTaskInfo info)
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

            var data = JsonMapper.ToObject(info.Args);
            // Only a string first item is forwarded; otherwise nothing is sent. Either way the
            // page gets no callback.
            if (data.Count > 0 && data[0].IsString)
            {
                string id = data[0].ToString();

                // 创建一个消息，发送到浏览器进程
                CefProcessMessage message = CefProcessMessage.Create("closeBook");
                message.Arguments.SetString(0, id);
                info.Context.GetBrowser().SendProcessMessage(CefProcessId.Browser, message);
            }

            info.Context.Exit();
        }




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
            // Sends showAni with no arguments and makes no callback to the page.
            info.Context.GetBrowser().SendProcessMessage(CefProcessId.Browser, message);
            info.Context.Exit();

        }

    }
}
