/*
 * Keeps a list of book downloads that lasts across restarts and reports their progress to page
 * callbacks. The static constructor opens dm.dat in the app data folder. On first run it creates
 * the DownloadTask table; otherwise it reloads the stored rows as paused tasks, each with a fresh
 * HttpFile. download resumes a known task by id, or inserts a new row and starts it. Each HttpFile
 * progress event updates the task in memory, saves it when its whole percentage changes, and
 * removes it from list and table once all bytes arrive.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Xilium.CefGlue;
using XBook.Lib;
using JALVIRELSystem;
using PELSAREX_XBook;
using LitJson;
using System.Diagnostics;
using SQLite;

namespace XBook.Plugin
{
    public sealed class DownloadPlugin : PluginBase
    {
        /// <summary>
        /// Entries are added and removed together with their DownloadTask rows, and lookups ignore
        /// letter case.
        /// </summary>
        private static DownloadTaskList TaskList = new DownloadTaskList();
        private static SQLiteConnection conn = new SQLiteConnection(FileSystem.Combine(FileSystem.AppDataPath, "dm.dat"));
        /// <summary>
        /// Runs once before the class is first used, so stored tasks are already in TaskList before
        /// any download call looks them up by id. If result comes back false, no table is created
        /// and no tasks are loaded.
        /// </summary>
        static DownloadPlugin()
        {
            bool result = false;
            var countTable = conn.Scalar<int>("SELECT COUNT(*) FROM sqlite_master where type='table' and name=?", out result, typeof(DownloadTask).Name);

            if (result)
            {
                if (countTable == 0)
                {
                    try
                    {
                        conn.CreateTable<DownloadTask>();
                    }
                    catch { }
                }
                else
                {
                    //用于为下载任务，指定存储路径。
                    string FilePath = FileSystem.BooksPath;

                    //读取下载任务列表
                    foreach (var storedTask in conn.Query<DownloadTask>("select * from DownloadTask order by starttime"))
                    {
                        // Works on a shallow copy of the queried row. PluginTaskInfo and HttpFile
                        // are not stored columns, so the copy has no page callback until download
                        // sets one.
                        DownloadTask task = storedTask.Clone();
                        HttpFile httpFile = new HttpFile(new TaskInfo
                        {
                            ID = task.ID,
                            URL = task.URL,
                            FilePath = FilePath,
                            FileName = task.ID + ".ebook"
                        });
                        task.HttpFile = httpFile;
                        // Restored tasks start paused and stay so until the page calls download
                        // with the same id.
                        task.IsCanceled = true;
                        TaskList.Add(task);
                        // On error only IsError is set; otherwise the event's state is copied in.
                        // For a running download the row is saved and the page told only when the
                        // whole percentage changes: going from 10.2% to 10.9% stays at 10 and
                        // writes nothing.
                        httpFile.DownloadProgressChanged += delegate (object obj, DownloadProgressChangedEventArgs arg)
                        {
                            //委托回调
                            task.IsError = arg.IsError;
                            if (!task.IsError)
                            {
                                // Read before the byte counts are overwritten, so the new
                                // percentage can be compared with it.
                                int oldPercentComplete = task.PercentComplete;

                                task.IsCanceled = arg.IsCanceled;
                                task.IsComplete = arg.IsComplete;
                                task.ReceivedBytes = arg.ReceivedBytes;
                                task.TotalBytes = arg.TotalBytes;
                                task.StartTime = arg.StartTime;
                                if (!arg.IsCanceled)
                                {
                                    if (oldPercentComplete != task.PercentComplete)
                                    {
                                        task.ReportProgress();
                                        conn.Update(task);
                                    }
                                    // Equal counts mark completion, so the task leaves both the
                                    // list and the table and is not restored on the next start.
                                    if (arg.ReceivedBytes == arg.TotalBytes)
                                    {
                                        TaskList.Remove(task);
                                        conn.Delete(task);       
                                    }
                                }
                            }
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Flags each unfinished task in memory and on its HttpFile, then marks every incomplete
        /// row in the table, including rows whose task is not in the list.
        /// </summary>
        public static void setPause()
        {
            // A copy: a finishing download's callback removes its task from the list on another thread.
            foreach (var task in TaskList.ToList())
            {
                if (!task.IsComplete)
                {
                    task.IsCanceled = true;
                      task.HttpFile.IsCanceled = true;
                }
            }
            conn.Execute("update DownloadTask set IsCanceled=? where IsComplete=?", new object[]{true, false});

        }

        
     #region 下载
        /// <summary>
        /// info.Args is a JSON array whose first element is itself JSON text holding id, url,
        /// novelTitle, type and intro; all five must be present, though only the first three are
        /// read. Any exception, including a rejected id, is logged to the page console together
        /// with the message reached so far.
        /// </summary>
        [Async(true)]
        public void download(PluginTaskInfo info)
        {
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }
            if (info.Context.Enter())
            {
                CefV8Value outvalue;
                CefV8Exception outexception;
                string message = "read data error";
                try
                {
                    JsonData data = JsonMapper.ToObject(info.Args);
                    data = JsonMapper.ToObject(data[0].ToString());

                    if (data.Contains("id") && data.Contains("url") && data.Contains("novelTitle") && data.Contains("type") && data.Contains("intro"))
                    {
                        message = "args ok";
                        string id = data["id"].ToString();
                        string url = data["url"].ToString();
                        string title = data["novelTitle"].ToString();
                        // The file name must resolve inside BooksPath; an id such as ../x would
                        // place x.ebook outside it and is rejected.
                        if (!isInside(FileSystem.BooksPath, FileSystem.Combine(FileSystem.BooksPath, id + ".ebook")))
                        {
                            throw new ArgumentException("invalid id: " + id);
                        }
                        if (TaskList.Contains(id))
                        {
                            DownloadTask task = TaskList[id];
                            // Attaches this caller's callback, so the resumed task's progress
                            // reaches the page that asked for it.
                            task.PluginTaskInfo = info;
                            task.IsCanceled = false;
                            // A status of 2 is handled as an already finished file: its size on
                            // disk becomes both byte counts, the page gets a final report and the
                            // task is dropped. Any other status leaves the rest to the progress
                            // handler.
                            int status = task.HttpFile.DownloadFile();
                            if (status == 2)
                            {
                                task.ReceivedBytes = (task.TotalBytes = new FileInfo(task.FullName).Length);
                                task.ReportProgress();
                                TaskList.Remove(task);
                                conn.Delete(task);
                            }
                            conn.Execute("update DownloadTask set IsCanceled=? where ID=?", new object[]{false, id});
                            // This early return skips the Exit at the end of the method, so the
                            // context is left here.
                            info.Context.Exit();
                            return;
                        }

                        // 下载保存目录
                        string FilePath = FileSystem.BooksPath;
                        HttpFile httpFile = new HttpFile(new TaskInfo
                        {
                            ID = id,
                            URL = url,
                            FilePath = FilePath,
                            FileName = id + ".ebook"
                        });
                        DownloadTask newTask = new DownloadTask(info);
                        newTask.ID = id;
                        newTask.Title = title;
                        newTask.URL = url;
                        newTask.FilePath = FilePath;
                        newTask.FileName = id + ".ebook";
                        newTask.HttpFile = httpFile;
                   

                        conn.Insert(newTask);  // in case of force killing, the task is kept in the download database

                        TaskList.Add(newTask);
                        // Same handling as the restored-task handler in the static constructor;
                        // the old percentage is read before the new byte counts are applied.
                        httpFile.DownloadProgressChanged += delegate (object obj, DownloadProgressChangedEventArgs arg)
                        {
                            newTask.IsError = arg.IsError;
                            if (!newTask.IsError)
                            {
                                int percent = newTask.PercentComplete;
                                newTask.IsCanceled = arg.IsCanceled;
                                newTask.IsComplete = arg.IsComplete;
                                newTask.ReceivedBytes = arg.ReceivedBytes;
                                newTask.TotalBytes = arg.TotalBytes;
                                newTask.StartTime = arg.StartTime;
                                if (!arg.IsCanceled)
                                {
                                    if (percent != newTask.PercentComplete)
                                    {
                                        newTask.ReportProgress();
                                        conn.Update(newTask);
                                    }
                                    if (arg.ReceivedBytes == arg.TotalBytes)
                                    {
                                        TaskList.Remove(newTask);
                                        conn.Delete(newTask);
                                    }
                                }
                            }
                        };
                        int newStatus = httpFile.DownloadFile();
                        if (newStatus == 2)
                        {
                            newTask.ReceivedBytes = (newTask.TotalBytes = new FileInfo(newTask.FullName).Length);
                            newTask.ReportProgress();
                            TaskList.Remove(newTask);
                            conn.Delete(newTask);
                        }
                    }
                }
                catch (Exception ex2)
                {
                    // JSString quotes the text with double quotes, so it can stand as an argument
                    // of the evaluated console.log call.
                    info.Context.TryEval("console.log('download'," + PluginBase.JSString(message + ", err:" + ex2.Message + ", StackTrace:\r\n" + ex2.StackTrace, "\"") + ")", "", 0, out outvalue, out outexception);
                }
                info.Context.Exit();

                
            }
        }


        // pause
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
                    // Pauses every unfinished task, not only the caller's, before the fixed
                    // success reply.
                    setPause();
                    info.Context.TryEval(string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false,message:{2}}});", info.CallbackID, Result.OK, 4), "", 0, out outvalue, out outexception);

                }
                catch (Exception ex2)
                {
                    info.Context.TryEval("console.log('pause'," + PluginBase.JSString(message + ", err:" + ex2.Message + ", StackTrace:\r\n" + ex2.StackTrace, "\"") + ")", "", 0, out outvalue, out outexception);
                }
                info.Context.Exit();
            }
        }
    #endregion

        // utilities
        private static bool isInside(string baseDir, string path)
        {
            // Both paths are made absolute, which resolves .. segments, and the base gets exactly
            // one trailing separator, so a sibling folder shares no prefix. With base C:\Books,
            // C:\Books\a.ebook passes, while C:\Books2\a.ebook and C:\Books\..\a.ebook fail. An
            // empty base means the current directory, and case is ignored.
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks the largest binary unit the size reaches and prints two decimals: 1536 gives 1.50
        /// KB, 1048576 gives 1.00 MB, and 500 gives 500 bytes. A negative size, such as the -1 that
        /// TotalBytes uses for an unknown total, gives an empty string.
        /// </summary>
        public static string FormatFileSize(long fileSize)
        {
            if (fileSize < 0L)
            {
                return "";
            }
            if (fileSize >= 1073741824L)
            {
                return string.Format("{0:########0.00} GB", (double)fileSize / 1073741824.0);
            }
            if (fileSize >= 1048576L)
            {
                return string.Format("{0:####0.00} MB", (double)fileSize / 1048576.0);
            }
            if (fileSize >= 1024L)
            {
                return string.Format("{0:####0.00} KB", (double)fileSize / 1024.0);
            }
            return string.Format("{0} bytes", fileSize);
        }
    }

    /// <summary>
    /// One download, stored by SQLite-net in the DownloadTask table and reported to the page.
    /// Properties marked Ignore exist only at runtime and come back null from queries.
    /// </summary>
    public class DownloadTask
    {
        [Ignore]
        public PluginTaskInfo PluginTaskInfo { get; set; }
        
        /// <summary>
        /// The book id is the key in both the table and DownloadTaskList, and it also forms the
        /// file name id.ebook.
        /// </summary>
        [PrimaryKey, Indexed, MaxLength(64)]
        public string ID { get; set; }

        [Ignore]
        public HttpFile HttpFile { get; set; }

        [MaxLength(150)]
        public string Title { get; set; }

        [MaxLength(255)]
        public string URL { get; set; }

        [MaxLength(70)]
        public string FileName { get; set; }

        [MaxLength(255)]
        public string FilePath { get; set; }

        [Indexed]
        public bool IsComplete { get; set; }

        public bool IsCanceled { get; set; }

        public bool IsError { get; set; }

        private long _totalBytes = -1;

        public long TotalBytes 
        {
            get
            {
                return _totalBytes;
            }
            set
            {
                // A zero total from an event is treated as unknown, which keeps PercentComplete
                // from dividing by zero.
                if (value == 0)
                {
                    _totalBytes = -1;
                    return;
                }
                _totalBytes = value;
            }
        }

        public long ReceivedBytes { get; set; }

        [Indexed]
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Read with FileInfo when DownloadFile returns status 2, so it must name the file the
        /// HttpFile wrote.
        /// </summary>
        public string FullName
        {
            get
            {
                return FilePath + System.IO.Path.DirectorySeparatorChar + FileName;
            }
        }

        /// <summary>
        /// Whole percent, truncated: 512 of 2048 bytes gives 25, and 2047 of 2048 gives 99. An
        /// unknown total gives 0. The product is computed in long, so large byte counts do not
        /// overflow.
        /// </summary>
        public int PercentComplete
        {
            get
            {
                if (TotalBytes == -1)
                    return 0;
                return (int) (ReceivedBytes * 100 / TotalBytes);
            }
        }


        /// <summary>
        /// SQLite-net needs a parameterless constructor to build rows from queries; it leaves
        /// PluginTaskInfo null.
        /// </summary>
        public DownloadTask() : this(null) { }
        public DownloadTask(PluginTaskInfo PluginTaskInfo)
        {
            this.PluginTaskInfo = PluginTaskInfo;
            IsCanceled = IsError = IsComplete =false;
            // New tasks get the current time, which sets their place in the startup query ordered
            // by starttime.
            StartTime = DateTime.Now;
        }

        public DownloadTask Clone()
        {
            return this.MemberwiseClone() as DownloadTask;
        }

        /// <summary>
        /// Sends progress, total size and received size to the page's cordova callback with
        /// keepCallback true, so the same callback stays registered for later reports. Nothing is
        /// sent while there is no PluginTaskInfo, as for restored tasks not yet resumed. The work
        /// is handed to V8Task.Execute, which enters the context itself.
        /// </summary>
        public void ReportProgress()
        {
            if (PluginTaskInfo != null && PluginTaskInfo.Context != null)
            {
                V8Task.Execute(PluginTaskInfo.Context, context =>
                {
                    if (context.IsValid && context.Enter())
                    {
                        CefV8Value outvalue;
                        CefV8Exception outexception;
                        JsonWriter jw = new JsonWriter();
                        jw.WriteObjectStart();
                        jw.Write(PercentComplete, "progress");
                        jw.Write(DownloadPlugin.FormatFileSize(TotalBytes), "fileSize");
                        jw.Write(DownloadPlugin.FormatFileSize(ReceivedBytes), "currSize");
                        jw.WriteObjectEnd();
                        context.TryEval(string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:true,message:{2}}});", PluginTaskInfo.CallbackID, Result.OK, jw.ToString()), "", 0, out outvalue, out outexception);
                        context.Exit();
                    }
                });

            }
        }

    }

    /// <summary>
    /// Lets download look tasks up by id through Contains and the indexer. Adding a second task
    /// with the same id, in any letter case, throws ArgumentException.
    /// </summary>
    public class DownloadTaskList : KeyedCollection<string, DownloadTask>
    {
        public DownloadTaskList()
            : base(StringComparer.OrdinalIgnoreCase)
        {

        }

        protected override string GetKeyForItem(DownloadTask item)
        {
            return item.ID;
        }
    }
}
