/*
 * Answers a page's request to read a text file under the application data folder and returns its
 * content from the first svg tag onward. The path comes from the JSON arguments. An old asset
 * prefix is mapped to the books folder, the path is joined to the data root, and it must resolve
 * beneath that root and exist. The content goes escaped into a single-quoted string for the
 * cordova success callback, and every other outcome reports a not-found error.
 */
using System;
using System.IO;
using System.Text;
using LitJson;
using XBook.Lib;
using Xilium.CefGlue;

namespace XBook.Plugin
{
    public sealed class ReadAssetsFile : PluginBase
    {

        [System.Runtime.InteropServices.DllImport("psapi.dll")]
        private static extern int EmptyWorkingSet(System.IntPtr hwProc);

        /// <summary>
        /// Asks Windows through psapi to trim this process's working set; each read calls it first.
        /// </summary>
        public static void ClearMemory()
        {
            using (var process = System.Diagnostics.Process.GetCurrentProcess())
                EmptyWorkingSet(process.Handle);
        }

        /// <summary>
        /// Both paths are made absolute and the root ends in exactly one separator, so a sibling
        /// such as data2 beside data fails the prefix test. Any path error counts as outside.
        /// </summary>
        private static bool IsUnderBase(string basePath, string path)
        {
            try
            {
                string root = Path.GetFullPath(basePath + Path.DirectorySeparatorChar);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        [Async(true)]
        public void readAssetsFileAction(PluginTaskInfo info)
        {
            if (!info.Context.IsValid)
            {
                System.Console.WriteLine("context is invalid");
                return;
            }
            ClearMemory();

            info.Context.Enter();
            CefV8Value val; CefV8Exception ex;


            string msg = "read data error";
            var json = JsonMapper.ToObject(info.Args);
            // Pages send their arguments as an array (LitJson reads no bare string); the path is its first item.
            if (json.IsArray && json.Count > 0) json = json[0];
            if (json.IsString)
            {
                msg = "args ok";
                string filepath = (string)json;
                if (!string.IsNullOrEmpty(filepath))
                {
                    // Every occurrence is replaced, so /android_asset/book/x/a.html becomes
                    // /books/x/a.html before the data root is prepended.
                    if (filepath.StartsWith("/android_asset/book/")) filepath = filepath.Replace("/android_asset/book/", "/books/");

                    filepath = FileSystem.AppDataPath + filepath;
                    if (IsUnderBase(FileSystem.AppDataPath, filepath) && File.Exists(filepath))
                    {
                        msg = "args checked";
                        string text = File.ReadAllText(filepath, Encoding.UTF8);
                        int idx = text.IndexOf("<svg");
                        // A file with no svg tag is answered whole.
                        if (idx >= 0) text = text.Substring(idx);
                        // Backslashes are doubled before quotes are escaped, so the added escapes
                        // are not doubled again. Carriage returns are dropped and each newline
                        // becomes a \r\n escape, which keeps the literal on one line.
                        info.Context.TryEval(string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", new object[]
                        {
                            info.CallbackID,
                            Result.OK,
                            text.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", "\\r\\n")
                        }), string.Empty, 0, out val, out ex);
                        text = null;//释放内存
                        info.Context.Exit();
                        return;
                    }
                }
            }
            // msg shows how far the checks got: read data error when the argument is not a string,
            // and args ok when the path is empty, escapes the root or does not exist.
            info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", new object[]
            {
                info.CallbackID,
                Result.NOT_FOUND_ERR,
                msg
            }), string.Empty, 0, out val, out ex);
            info.Context.Exit();
        }
    }
}
