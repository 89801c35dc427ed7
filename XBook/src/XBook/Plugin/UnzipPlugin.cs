/*
 * Installs a downloaded book. storageAction looks in the book database's Stackroom table for a row
 * with the book id and user. If there is none, a new thread unpacks BooksPath/id.ebook, the file
 * DownloadPlugin saves, into the folder BooksPath/id. That thread then replaces the Stackroom row,
 * deletes the archive and replies through V8Task.Execute, because by then the calling method has
 * already left the page context. A book already listed for the user, a missing database or missing
 * arguments give an error callback at once.
 */
using PELSAREX_XBook;
using LitJson;
using JALVIRELSystem;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using Xilium.CefGlue;
using XBook.Lib;
using System.Data.SQLite;
using SharpZipLib.Zip;

namespace XBook.Plugin
{
    public sealed class UnzipPlugin : PluginBase
    {
        /// <summary>
        /// Maps each book id to the object its Stackroom lookup locks on; an entry is added the
        /// first time an id is seen and is never removed.
        /// </summary>
        private static Dictionary<string, string> locks = new Dictionary<string, string>();

        #region 解压
        [Async(true)]
        public void storageAction(PluginTaskInfo info)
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
                    JsonData data = JsonMapper.ToObject(info.Args);
                    data = JsonMapper.ToObject(data[0].ToString());
                    // Same argument shape as DownloadPlugin.download plus a required audio key.
                    // userId is optional, and an empty or absent one means freeLogin.
                    if (data.Contains("id") && data.Contains("url") && data.Contains("novelTitle") && data.Contains("type") && data.Contains("intro") && data.Contains("audio"))
                    {
                        message = "args ok";
                        string id = data["id"].ToString();
                        string url = data["url"].ToString();
                        string title = data["novelTitle"].ToString();
                        string intro = data["intro"].ToString();
                        string userid = "freeLogin";
                        string audio= data["audio"].ToString();
                        if (data.Contains("userId") && data["userId"].ToString().Length > 0)
                        {
                            userid = data["userId"].ToString();
                        }

                        // Stored in the type column regardless of the type argument.
                        int type = 1;
                        Log.log("***3**\n");
                        IxvarioSqlConnection conn = Storage.GetBookDB("0");
                        Log.log("***4**\n");
                        if (conn != null)
                        {
                            DataTable dt = null;
                            //如果该id不存在
                            if (!locks.ContainsKey(id))
                            {

                                locks.Add(id, id);

                                
                            }
                            lock (locks[id])
                            {
                                Log.log("***15**\n");
                                dt = conn.Query(string.Format("select * from Stackroom where apkId ='{0}' and userId='{1}'", escapeSql(id), escapeSql(userid)));
                                Log.log("***5**\n");
                            }
                            
                            // 已存在,给出提示
                            if (dt != null && dt.Rows.Count > 0)
                            {
                                Log.log("***6**\n");
                                info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, Result.NOT_FOUND_ERR, "已存在"), "", 0, out outvalue, out outexception);

                            }
                            else
                            {
                                Log.log("***7**\n");
                                string path = FileSystem.Combine(FileSystem.BooksPath, id);
                                // Both the unpack folder and the archive must resolve inside
                                // BooksPath. The thrown exception lands in the outer catch, which
                                // sends the error callback.
                                if (!isInside(FileSystem.BooksPath, path) || !isInside(FileSystem.BooksPath, path + ".ebook"))
                                {
                                    throw new ArgumentException("invalid id: " + id);
                                }

                                // Extraction runs on its own thread while this method exits the
                                // context and returns, so everything inside reaches the page
                                // through V8Task.Execute.
                                new Thread(() =>
                                {
                                    try
                                    {
                                        FastZip fz = new FastZip();
                                        string ebookFile = path + ".ebook";
                                        string target = path;

                                        // Every entry is checked before anything is written, so an
                                        // archive with one entry such as ../x.js is rejected as a
                                        // whole and nothing is extracted.
                                        checkEntries(ebookFile, target);
                                        fz.ExtractZip(ebookFile, target, "");

                                        //** decompression completed **
                                        string bookDB = FileSystem.Combine(path, "assets/www/content/magazine.db");
                                        if (File.Exists(bookDB))
                                        {
                                            string target2 = FileSystem.Combine(FileSystem.BooksDBPath, id + ".db");
                                        }

                                        // Delete-then-insert replaces any earlier row for this
                                        // book and user. downloadTime and opentime both get the
                                        // current epoch milliseconds, isDownload is 1 and pathType
                                        // is 0.
                                        conn.Execute(string.Format("delete from Stackroom where apkId = '{0}' and userId = '{1}'", escapeSql(id), escapeSql(userid)));
                                        conn.Execute(string.Format("insert into Stackroom (apkId,theTitle,download,type,intro,downloadTime,isDownload,pathType,userId,opentime,audio) values('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}','{10}')",
                                            escapeSql(id),
                                            escapeSql(title),
                                            escapeSql(url),
                                            type,
                                            escapeSql(intro),
                                            getTimeJS(),
                                            1,
                                            0,
                                            escapeSql(userid),
                                            getTimeJS(),
                                            escapeSql(audio)));

                                        // 将已解压完的文件删除
                                        FileSystem.DeleteFile(path + ".ebook");

                                        V8Task.Execute(info.Context, context =>
                                        {
                                            if (context.IsValid && context.Enter())
                                            {
                                                context.TryEval(string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, Result.OK, id), "", 0, out outvalue, out outexception);
                                                context.Exit();
                                            }
                                        });
                                       
                                        //finished
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure during extraction or the database steps leaves
                                        // the .ebook in place, since it is deleted only after
                                        // them, and the page gets an error callback plus a console
                                        // log.
                                        V8Task.Execute(info.Context, context =>
                                        {
                                            if (context.IsValid && context.Enter())
                                            {
                                                context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, Result.NOT_FOUND_ERR, "解压失败"), "", 0, out outvalue, out outexception);
                                                context.TryEval("console.log('storageAction'," + PluginBase.JSString(message + ", err:" + ex.Message + ", StackTrace:\r\n" + ex.StackTrace, "\"") + ")", "", 0, out outvalue, out outexception);
                                                context.Exit();
                                            }
                                        });
                                    }


                                }).Start();
                            }
                        }
                        else
                        {
                            // GetBookDB returned no connection.
                            info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, Result.NOT_FOUND_ERR, "数据库打开失败"), "", 0, out outvalue, out outexception);
                        }
                    }
                    else
                    {
                        info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, Result.NOT_FOUND_ERR, message), "", 0, out outvalue, out outexception);

                    }
                }
                catch (Exception ex2)
                {
                    info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, Result.NOT_FOUND_ERR, "解压失败"), "", 0, out outvalue, out outexception);
                    info.Context.TryEval("console.log('storageAction'," + PluginBase.JSString(message + ", err:" + ex2.Message + ", StackTrace:\r\n" + ex2.StackTrace, "\"") + ")", "", 0, out outvalue, out outexception);
                }
                info.Context.Exit();
            }
        }
#endregion

	 /// <summary>
	 /// Milliseconds since the Unix epoch, rounded to a whole number and returned as text, on the
	 /// same scale as JavaScript Date.now().
	 /// </summary>
	 private static string getTimeJS()
        {
            return DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds.ToString("0");
        }

        /// <summary>
        /// Turns O'Neil into O''Neil for use inside a single-quoted SQL literal. null passes
        /// through, and string.Format then prints it as empty.
        /// </summary>
        private static string escapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Same check as in DownloadPlugin: both paths made absolute, the base given a single
        /// trailing separator, and case ignored.
        /// </summary>
        private static bool isInside(string baseDir, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Opens the archive only to read its entry names, and throws InvalidDataException for the
        /// first name that resolves outside targetDir. The archive is closed again before
        /// ExtractZip reopens it.
        /// </summary>
        private static void checkEntries(string zipFile, string targetDir)
        {
            using (ZipFile zip = new ZipFile(zipFile))
            {
                foreach (ZipEntry entry in zip)
                {
                    if (!isInside(targetDir, Path.Combine(targetDir, entry.Name)))
                    {
                        throw new InvalidDataException("invalid entry name: " + entry.Name);
                    }
                }
            }
        }

    }
}
