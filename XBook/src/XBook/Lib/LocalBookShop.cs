/*
 * Brings the local book database up to date on a background thread and reports the outcome as
 * JSON. updateLocalBookShop opens the database through init, then runs updateApp, updateAudio and
 * updateBook in that order. The first applies a SQL script found in a folder under the app data
 * path; the other two ask a server for a newer version, download a zip, extract it and run its
 * db.sql. Results collect in the shared static _resutData, whose book and audio parts hold a
 * success flag and an inserted count. Each step stores its new version in the Setting table only
 * after its script commits.
 */
using System;
using System.Data;
using System.Net;
using System.IO;
using System.Threading;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using XBook.Plugin;
using LitJson;
using System.Windows.Forms;

namespace XBook.Lib
{
    /// <summary>
    /// Holds one step's outcome as strings: success is "1" or "0", and sqlNum is the count from
    /// excuteSql; both start at "0".
    /// </summary>
    public class CommonData
    {
	    private string _success = "0";
	    public string success
        {
            get
            {
	            return (_success);
            }
            set
            {
	            if((value != _success))
		            _success = value;
            }
        }
	    private string _sqlNum = "0";
	    public string sqlNum
        {
            get
            {
	            return (_sqlNum);
            }
            set
            {
	            if((value != _sqlNum))
		            _sqlNum = value;
            }
        }
    }
    /// <summary>
    /// Serialized by JsonMapper into the string the update thread reports, with book and audio each
    /// starting as a fresh CommonData.
    /// </summary>
    public class ResultData
    {
	    private CommonData _book = new CommonData();
	    public CommonData book
        {
            get
            {
	            return (_book);
            }
            set
            {
	            if((value != _book))
		            _book = value;
            }
        }
	    private CommonData _audio = new CommonData();
	    public CommonData audio
        {
            get
            {
	            return (_audio);
            }
            set
            {
	            if((value != _audio))
		            _audio = value;
            }
        }
    }
    public class LocalBookShop
    {
        /// <summary>
        /// Shared by every static method here; init must assign it before any query runs.
        /// </summary>
        private static IxvarioSqlConnection connection;
        public static void updateLocalBookShop(Action<string> action)
        {
	        // The work runs on a new thread, so action is called from that thread, and only when
	        // init finds the database; otherwise action is never called.
	        new Thread(new ThreadStart(() => { 
		           Log.log("====");
				   if (init())
				   {
					   // _resutData persists across runs, so a later run starts from the values an
					   // earlier one left.
					   if (_resutData == null)
					   {
						   _resutData = new ResultData();
					   }
						updateApp();
						updateAudio();
						updateBook();
						var str = LitJson.JsonMapper.ToJson(_resutData);
					   Log.log(str);
					   action(str);
				   }
		})).Start();
        }

		public static bool init()
		{
			connection = Storage.GetBookDB("0");
			if (connection == null)
				return false;
			return true;
		}

        public static string excuteCheck(string sql){
            var r = connection.Scalar<string>(sql);
            return r;
        }

        public static void updateApp()
        {
            //检测版本号：
			var fileName = string.Empty;
			string appVersion = excuteCheck("select value from Setting where name = 'version'");
			Log.log("hhah" + appVersion + "\n");
			string fileDir = FileSystem.Combine(FileSystem.AppDataPath, "www/content/version");
			// When the folder is missing, fileName stays empty, and every string starts with the
			// empty string, so the check below applies no script.
			if (Directory.Exists(fileDir))
			{
				var directory = new DirectoryInfo(fileDir);
				FileInfo[] files = directory.GetFiles();
				if (files.Length == 0)
				{
					return ;
				}

				string [] filesName = new string[files.Length];
				for (int i = 0; i < files.Length; i++)
				{
					filesName[i] = files[i].Name;
				}
				// Names sort descending as strings, character by character, so "2.1" comes before
				// "10.0" and is the one chosen.
				fileName = filesName.OrderByDescending(x => x).FirstOrDefault();
				Log.log(fileName);
				if(string.IsNullOrEmpty(fileName)){
					return ;
				}

			}
            // After a run the stored value equals the file name, so the same file is not applied
            // twice; a null stored version skips the step.
            if (appVersion != null && !appVersion.StartsWith(fileName))
            {
                var app_sqlContent = File.ReadAllText(FileSystem.Combine(fileDir, fileName), Encoding.UTF8);
                if (excuteSql(app_sqlContent, false, false) < 0)
                    return;
                // Quotes in the name are doubled so the SQL literal stays intact.
                connection.Execute(string.Format("update Setting set value = '{0}' where name = 'version'", fileName.Replace("'", "''")));
            }
        }

	    public static void updateAudio()
        {
			Log.log("************************\n");
			string audioVersion = excuteCheck("select value from Setting where name = 'audioVersion'");
			Log.log("----ayu---" + audioVersion);
			// A missing setting, or the literal text null, skips the audio check.
			if (audioVersion == null || audioVersion == "null")
                return;

            HttpWebResponse response = CreateGetHttpResponse(string.Format("http://updates.example/index.php/media/audiosUpdatedbversions?version={0}",audioVersion), 5000);
            if (response == null)
            {
                return ;
            }
            
            //请求接口
            string returnData = new StreamReader(response.GetResponseStream()).ReadToEnd();
            response.Close();
			if (string.IsNullOrEmpty(returnData)){
                return;
            }

            // The reply must be a JSON object with version and download fields; that version is
            // what executeUpdateAudio stores once its script succeeds.
            JsonData jd = JsonMapper.ToObject(returnData);
            string tmpVersion = jd["version"].ToString();
            string url = jd["download"].ToString();

            // Marked as successful before the download; executeUpdateAudio lowers it to "0" when
            // reading the stream, extracting or running the script fails.
            _resutData.audio.success = "1";
            executeUpdateAudio(tmpVersion, url);	    
        }

	    /// <summary>
	    /// Returns "-1" when the server gives no usable reply; otherwise it returns executeUpdate's
	    /// result: "0" when there is no download link, "-1" on failure, or the inserted count.
	    /// </summary>
	    public static string updateBook()
        {
			string currentQuestionVersion = excuteCheck("select value from Setting where name = 'bookVersion'");
            HttpWebResponse response = CreateGetHttpResponse(string.Format("http://updates.example/index.php/databases/updatedb?version={0}",currentQuestionVersion), 5000);
		   if (response == null)
           {
                return "-1" ;
            }
            //请求接口
            string returnData = new StreamReader(response.GetResponseStream()).ReadToEnd();
            response.Close();
			Log.log(returnData);
			if (string.IsNullOrEmpty(returnData))
			{
				return "-1";
            }

            JsonData jd = JsonMapper.ToObject(returnData);
            currentQuestionVersion = jd["version"].ToString();
            var url = jd["download"].ToString();

            _resutData.book.success = "1";
            return  executeUpdate(currentQuestionVersion, "", url);
        }
        
        
		/// <summary>
		/// Copies in 2 KB chunks until Read returns 0, closing the source stream whether the copy
		/// succeeds or fails.
		/// </summary>
		public static void SaveStreamToFile(Stream stream, string filename)
        {
            try
            {
                using (Stream fileStream = File.Create(filename))
                {
                    byte[] buffer = new byte[2048];
                    int bytesRead = stream.Read(buffer, 0, buffer.Length);
                    while (bytesRead > 0)
                    {
                        fileStream.Write(buffer, 0, bytesRead);
                        bytesRead = stream.Read(buffer, 0, buffer.Length);
                    }
                    stream.Close();
                }
            }
            catch
            {
                // No partial or earlier archive is left for the caller to extract.
                stream.Close();
                FileSystem.DeleteFile(filename);
            }
        }

		/// <summary>
		/// Creates a folder of that name at the root of the system drive (for example
		/// C:\DORVILIOCaches when the system directory is on C:) and returns its path.
		/// </summary>
		public static string cachePath()
        {
            string path =FileSystem.Combine(Path.GetPathRoot(Environment.SystemDirectory), "DORVILIOCaches");
			if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

		public static void executeUpdateAudio(string version, string url)
        {
	        if(string.IsNullOrEmpty(url) || url == "null") {
                return ;
            }
            // A failed request returns null; calling GetResponseStream on it then throws into the
            // catch below, which marks audio as failed.
            HttpWebResponse response = CreateGetHttpResponse(url, 5000);
			string cacheFile = FileSystem.Combine(FileSystem.BooksPath, "cacheAuidoZipPath.zip");
			string cachePath = FileSystem.Combine(FileSystem.BooksPath, "cachesAudio");
            if (!Directory.Exists(cachePath))
            {
                Directory.CreateDirectory(cachePath);
            }
			
            Stream s = null;
            try
            {
	            s = response.GetResponseStream();
            }
            catch
            {
				_resutData.audio.success = "0";
                return ;
            }
            if (s != null)
            {
                SaveStreamToFile(s, cacheFile);
            }
            else
            {
                return ;
            }
            
            try
            {
				// Extracts into cachesAudio; the script must then sit as db.sql at the top level
				// of that folder.
				new SharpZipLib.Zip.FastZip().ExtractZip(cacheFile, cachePath, "");
            }
            catch
            {
                _resutData.audio.success = "0";
                return;
            }

            var app_sqlContent = File.ReadAllText(FileSystem.Combine(cachePath, "db.sql"), Encoding.UTF8);
            // With ifCheckAudio, every statement containing "insert" adds one to the count; -1
            // means the transaction failed.
            var insertNum = excuteSql(app_sqlContent, false, true).ToString();
            if (insertNum == "-1")
            {
                _resutData.audio.success = "0";
                return;
            }
            _resutData.audio.success = "1";
            _resutData.audio.sqlNum = insertNum;
	        
            // The version is stored only after the script has committed, so a failed run tries the
            // same version again next time.
            connection.Execute(string.Format("update Setting set value = '{0}' where name = 'audioVersion'", version.Replace("'", "''")));
        }

		/// <summary>
		/// Follows the same download, extract and run sequence as executeUpdateAudio, with its own
		/// cache file and folder. It counts qualifying app rows instead of every insert and returns
		/// the count as a string.
		/// </summary>
		public static string executeUpdate(string version, string questionsId, string url)
		{
			if (string.IsNullOrEmpty(url) || url == "null")
			{
				return "0";
			}
			HttpWebResponse response = CreateGetHttpResponse(url, 5000);
			string cacheFile = FileSystem.Combine(FileSystem.BooksPath, "cacheZipPath.zip");
			string cachePath = FileSystem.Combine(FileSystem.BooksPath, "caches");
			if (!Directory.Exists(cachePath))
			{
				Directory.CreateDirectory(cachePath);
			}

			Stream s = null;
			try
			{
				s = response.GetResponseStream();
			}
			catch
			{
				_resutData.book.success = "0";
				return "-1";
			}
			if (s != null)
			{
				SaveStreamToFile(s, cacheFile);
			}
			else
			{
				return "-1";
			}

			try
			{
				new SharpZipLib.Zip.FastZip().ExtractZip(cacheFile, cachePath, "");
			}
			catch
			{
				_resutData.book.success = "0";
				return "-1";
			}


			var app_sqlContent = File.ReadAllText(FileSystem.Combine(cachePath, "db.sql"), Encoding.UTF8);
			var insertNum = excuteSql(app_sqlContent, true, false).ToString();
			if (insertNum == "-1")
			{
				_resutData.book.success = "0";
				return "-1";
			}
			_resutData.book.success = "1";
			_resutData.book.sqlNum = insertNum;


			connection.Execute(string.Format("update Setting set value = '{0}' where name = 'bookVersion'", version.Replace("'", "''")));

			return insertNum;
		}

        /// <summary>
        /// Deletes the folder recursively, contents included.
        /// </summary>
        public static void deleteDirectory(string path)
        {
            DirectoryInfo file = new DirectoryInfo(path);
            file.Delete(true);
        }

        /// <summary>
        /// 拷贝目录
        /// </summary>
        /// <param name="sourcePath">源目录</param>
        /// <param name="destinationPath">目标目录</param>
        public static void copyDirectory(string sourcePath, string destinationPath)
        {
            // Files overwrite same-named files in the destination; the top destination folder must
            // already exist, since only subfolders are created here.
            DirectoryInfo sourceInfo = new DirectoryInfo(sourcePath);
            FileSystemInfo[] fileinfo = sourceInfo.GetFileSystemInfos();
            foreach (FileSystemInfo fsInfo in fileinfo)
            {
                string destName = Path.Combine(destinationPath, fsInfo.Name);
                if (fsInfo is System.IO.FileInfo)          //如果是文件，复制文件
                    File.Copy(fsInfo.FullName, destName, true);
                else                                        //如果是文件夹，新建文件夹，递归
                {
                    Directory.CreateDirectory(destName);
                    copyDirectory(fsInfo.FullName, destName);

                }
            }
        }

        //执行sql文件
        public static int excuteSql(string sqlContent, bool ifCheckInsertNumber, bool ifCheckAudio)
        {
            // Pieces of the script are separated by "$$" and run inside one transaction; blank
            // pieces are skipped, and num counts according to the two flags.
            int num = 0 ;
            try
            {
                using (var tran = connection.conn.BeginTransaction())
                {
                    string[] insert_Array = sqlContent.Split(new string[] { "$$" }, StringSplitOptions.None);
                    foreach (var insertSql in insert_Array)
                    {
						if (!string.IsNullOrEmpty(insertSql.Trim()))
							connection.Execute(insertSql);

                        //判断插入数量：
						if (ifCheckInsertNumber && insertSql.ToLower().Contains("insert into `app`"))
                        {
                            
                            // Splits on commas and checks the second-to-last piece: "insert into
                            // `app` values ('a', 'b', '0', 'x')" yields pieces ending " '0'", "
                            // 'x')", so the trimmed "'0'" is counted; "'1'" there, or fewer than
                            // two pieces, is not.
                            var insertValue_Array = insertSql.Split(new char[] { ',' });
                            var arrayLenth = insertValue_Array.Count();
                           
                            if (arrayLenth < 2 || insertValue_Array[arrayLenth - 2].Trim() == "'1'")
                                continue;

                            //校验通过。
                            num++;
                        }

						// Matching is done on lowercased text, so both INSERT and insert are
						// counted.
						if (ifCheckAudio && insertSql.ToLower().Contains("insert"))
						{
							num++;
						}

                    }
                    // The commit and the count are reached only after every statement has run.
                    tran.Commit();
                    return num;
                }
            }
            catch
            {
                // A failed statement rolls the whole script back; the caller keeps the old version.
                return -1;
            }
        }

	    /// <summary>
	    /// Any failure returns null instead of throwing, including an empty url or an error status
	    /// that makes GetResponse throw; timeout is in milliseconds and keeps the default when
	    /// null.
	    /// </summary>
	    public static HttpWebResponse CreateGetHttpResponse(string url, int? timeout)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    throw new ArgumentNullException("url");
                }
                var request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "GET";
                request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.2; User-agent: Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; http://bsalsa.com) ; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                if (timeout.HasValue)
                {
                    request.Timeout = timeout.Value;
                }
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                return response;
            }
            catch (Exception)
            {
                return null;
            }
        }
	    /// <summary>
	    /// Created on the first update run and reused afterwards; the update steps write into it,
	    /// so they assume updateLocalBookShop has set it.
	    /// </summary>
	    private static ResultData _resutData;
    }
}
