/*
 * Keeps a list of downloads, capped at MAX_TASKS, in memory and mirrors it in a SQLite table in
 * the app data folder, reporting it as JSON strings. The static constructor creates the table if
 * it is absent and reloads every saved row as paused, giving each one an HttpFile whose progress
 * events copy state into the task and save the row. add, start, pause, pauseAll and remove change
 * both the in-memory entry and the row, while getList and get read only memory. Task IDs are the
 * SHA-1 hex of the URL after any scheme is added, so one URL maps to one task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using System.Web;
using System.Runtime;
using Xilium.CefGlue;
using LitJson;
using System.Security.Cryptography;
using System.IO;

using SQLite;
using System.Data;
using System.Windows.Forms;

namespace XBook.Lib
{
	public static class DownloadManager
	{
		public const ushort MAX_TASKS = 5;

		/// <summary>
		/// Keyed by task ID regardless of case, so a lowercase form of the uppercase SHA-1 ID finds
		/// the same task.
		/// </summary>
		private static DownloadTaskList TaskList;
		static CefBrowser _browser;

		private static SQLiteConnection conn;

		public class DownloadTask
		{
			[PrimaryKey()]
			[Indexed()]
			[MaxLength(64)]
			public string ID { get; set; }

			[Ignore()]
			public HttpFile HttpFile { get; set; }

			[MaxLength(150)]
			public string Title { get; set; }

			[MaxLength(255)]
			public string URL { get; set; }

			[MaxLength(70)]
			public string FileName { get; set; }

			[MaxLength(255)]
			public string FilePath { get; set; }

			[Indexed()]
			public bool IsComplete { get; set; }

			public bool IsCanceled { get; set; }

			public bool IsError { get; set; }

			/// <summary>
			/// -1 means the size is unknown; the setter also maps a reported 0 to -1, which keeps
			/// PercentComplete from dividing by zero.
			/// </summary>
			private long _totalBytes = -1;
			public long TotalBytes
			{
				get
				{
					return _totalBytes;
				}
				set
				{
					if(value == 0) _totalBytes = -1;
					else _totalBytes = value;
				}
			}

			public long ReceivedBytes { get; set; }

			[Indexed()]
			public DateTime StartTime { get; set; }

			public string FullName
			{
				get
				{
					return FilePath + Path.DirectorySeparatorChar + FileName;
				}
			}

			public int PercentComplete
			{
				get
				{
					if (TotalBytes == -1) return 0;
					// Integer division truncates: 1023 of 2048 bytes gives 102300 / 2048 = 49, and
					// multiplying before dividing keeps small fractions from collapsing to 0.
					return (int)((ReceivedBytes * 100) / TotalBytes);
				}
			}

			public DownloadTask()
			{
				IsComplete = IsError = IsCanceled = false;
				StartTime = DateTime.Now;
			}
		}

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

		static DownloadManager()
		{
			Log.log("data\n");
			TaskList = new DownloadTaskList();

			string dbPath = FileSystem.Combine(FileSystem.AppDataPath, "dm.dat");

			conn = new SQLiteConnection(dbPath);
			DataTable dt = conn.Query("SELECT COUNT(*) FROM sqlite_master where type='table' and name=?", new object[] { typeof(DownloadTask).Name });
			// The table is created only when the count query returns zero; a null result, or an
			// exception from CreateTable, leaves the database as it is.
			if (dt != null && dt.Rows.Count > 0 && (int)dt.Rows[0][0] == 0)
			{
				try
				{
					conn.CreateTable<DownloadTask>();
				}
				catch (Exception)
				{
				}
			}

			List<DownloadTask> tasks = conn.Query<DownloadTask>("select * from DownloadTask order by starttime");
			foreach (DownloadTask task in tasks)
			{
				string filePath = FileSystem.BooksPath;
				// Restored tasks start paused, and nothing here calls DownloadFile for them; start
				// resumes one by ID.
				task.IsCanceled = true;

				HttpFile httpFile = new HttpFile(new TaskInfo() { ID = task.ID, URL = task.URL, FilePath = filePath, FileName = task.ID + ".ebook" });
				httpFile.DownloadProgressChanged += (obj, arg) => {
					// The handler finds the task in TaskList by the event's ID, copies the
					// reported state into it and saves the row.
					DownloadTask t = TaskList[arg.ID];
					t.IsCanceled = arg.IsCanceled;
					t.IsComplete = arg.IsComplete;
					t.IsError = arg.IsError;
					t.ReceivedBytes = arg.ReceivedBytes;
					t.TotalBytes = arg.TotalBytes;
					t.StartTime = arg.StartTime;
					conn.Update(t);
				};

				task.HttpFile = httpFile;
				TaskList.Add(task);
			}
		}

		public static void init(CefBrowser browser)
		{
			_browser = browser;
		}

		public static void dispose()
		{
			try
			{
				conn.Close();
				conn.Dispose();
			}
			catch(Exception){}
		}

		public static string add(string title,string url)
		{
			if (string.IsNullOrEmpty(url))
				return "";

			if (url.IndexOf("://", 1, Math.Min(20, url.Length - 1)) == -1)
				url = "http://" + url;

			// Returns "1" when the URL already has a task and "2" when the list is full; any other
			// result is the new task's ID.
			string id = SHA1(url);
			if (TaskList.Contains(id))
				return "1";

			if (TaskList.Count >= MAX_TASKS)
				return "2";

			string filePath = FileSystem.BooksPath;
			HttpFile httpFile = new HttpFile(new TaskInfo() { ID = id, URL = url, FilePath = filePath, FileName = id + ".ebook" });

			DownloadTask task = new DownloadTask();
			task.ID = id;
			task.Title = title;
			task.URL = url;
			task.FileName = id + ".ebook";
			task.FilePath = filePath;
			task.HttpFile = httpFile;

			//新建下载任务，需要存在数据库做记录
			conn.Insert(task);

			TaskList.Add(task);
			//调用eventarg.
			httpFile.DownloadProgressChanged += (obj, arg) => {
				task.IsCanceled = arg.IsCanceled;
				task.IsComplete = arg.IsComplete;
				task.IsError = arg.IsError;
				task.ReceivedBytes = arg.ReceivedBytes;
				task.TotalBytes = arg.TotalBytes;
				task.StartTime = arg.StartTime;
				conn.Update(task);
			};

			// The row is inserted and the handler attached before the download starts, so the
			// first progress event already has a row to update.
			httpFile.DownloadFile();

			return id;
		}
		public static String getList(bool cfg = false)
		{
			JsonWriter jsonWriter = new JsonWriter();
			jsonWriter.WriteArrayStart();
			foreach (DownloadTask item in TaskList)
			{
				jsonWriter.WriteObjectStart();
				jsonWriter.Write(item.ID, "id");
				jsonWriter.Write(item.Title, "title");
				jsonWriter.Write(item.TotalBytes, "total");
				jsonWriter.Write(item.ReceivedBytes, "downloaded");
				jsonWriter.Write(item.PercentComplete, "percent");
				jsonWriter.Write(item.IsComplete, "complete");
				jsonWriter.Write(item.IsCanceled, "pause");
				jsonWriter.Write(item.IsError, "error");
				if (cfg) jsonWriter.Write(item.URL, "url");
				jsonWriter.WriteObjectEnd();
			}
			jsonWriter.WriteArrayEnd();
			return jsonWriter.ToString();
		}

		public static bool pause(String id)
		{
			if (!TaskList.Contains(id)) return false;

			// Sets the cancel flag on both the task and its HttpFile, then saves only that column
			// for this ID.
			TaskList[id].IsCanceled = true;
			TaskList[id].HttpFile.IsCanceled = true;
			conn.Execute("update DownloadTask set IsCanceled=? where ID=?", true, id);
			return true;
		}

		public static void pauseAll()
		{
			foreach (DownloadTask item in TaskList)
			{
				if (item.IsComplete == false)
				{
					item.IsCanceled = true;
					item.HttpFile.IsCanceled = true;
				}
			}

			// Completed tasks stay untouched both in memory and in the table.
			conn.Execute("update DownloadTask set IsCanceled=? where IsComplete=?", true, false);
		}

		public static bool start(String id)
		{
			if (!TaskList.Contains(id)) return false;

			TaskList[id].IsCanceled = false;
			// Reuses the task's existing HttpFile instead of creating a new one.
			TaskList[id].HttpFile.DownloadFile();

			conn.Execute("update DownloadTask set IsCanceled=? where ID=?", false, id);
			return true;
		}

		public static string get(String id, bool all = false)
		{
			// An unknown ID returns the JSON literal null, so a caller can parse every result.
			if (!TaskList.Contains(id)) return "null";

			JsonWriter jsonWriter = new JsonWriter();
			DownloadTask item = TaskList[id];
			jsonWriter.WriteObjectStart();
			jsonWriter.Write(item.ID, "id");
			jsonWriter.Write(item.Title, "title");
			jsonWriter.Write(item.TotalBytes, "total");
			jsonWriter.Write(item.ReceivedBytes, "downloaded");
			jsonWriter.Write(item.PercentComplete, "percent");
			jsonWriter.Write(item.IsComplete, "complete");
			jsonWriter.Write(item.IsCanceled, "pause");
			jsonWriter.Write(item.IsError, "error");
			if (all) jsonWriter.Write(item.URL, "url");
			jsonWriter.WriteObjectEnd();
			return jsonWriter.ToString();
		}

		public static void remove(string id)
		{
			if (!TaskList.Contains(id)) return;

			//下载完的话要删除掉文件，下载中的话删除掉文件，这里不处理，因为httpfile那里会detele.
			DownloadTask task = TaskList[id];
			if(task.IsComplete){
				File.Delete(task.FullName);
			}else{
				task.HttpFile.CancelDownload();
			}

			// Whichever branch ran, the task then leaves both memory and the table.
			TaskList.Remove(id);

			conn.Execute("delete from DownloadTask where ID=?", id);
			
		}

		static public String SHA1(String text)
		{
			System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create();
			Byte[] bytes = Encoding.UTF8.GetBytes(text);
			Byte[] hash = sha1.ComputeHash(bytes);
			sha1.Clear();
			// BitConverter yields dash-separated pairs such as "A3-0F"; removing the dashes leaves
			// 40 uppercase hex characters for the 20-byte hash.
			return BitConverter.ToString(hash).Replace("-", "");
		}

	}
}
