/*
 * Fixes the program's folders once, when the class is first used. The per-user data folder under
 * roaming application data is created at that moment. The www, books, booksdb and cache paths
 * under it are only computed. The helpers join names onto these roots, delete a file only if it
 * exists, and prepare a book's working database.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace XBook.Lib
{
    /// <summary>
    /// 程序与用户数据的路径
    /// </summary>
    public static class FileSystem
    {
        /// <summary>程序所在目录</summary>
        public static readonly string AppPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>用户数据目录, 不带结尾分隔符 (ReadAssetsFile 直接拼接 "/books/...")</summary>
        public static readonly string AppDataPath = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "XBook")).FullName;
        /// <summary>网页资源 (升级包的 assets/www 解压到这里)</summary>
        public static readonly string WWWPath = Path.Combine(AppDataPath, "www");
        /// <summary>下载并解压的书本</summary>
        public static readonly string BooksPath = Path.Combine(AppDataPath, "books");
        /// <summary>书本的工作数据库</summary>
        public static readonly string BooksDBPath = Path.Combine(AppDataPath, "booksdb");
        /// <summary>
        /// Only computed, unlike AppDataPath, so code that writes here must create the folder
        /// itself.
        /// </summary>
        public static readonly string CachePath = Path.Combine(AppDataPath, "cache");

        public static string Combine(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }

        public static string CombineAppPath(string name)
        {
            // BaseDirectory normally ends with a separator, and Path.Combine adds one only when it
            // is missing, so either form gives one separator.
            return Path.Combine(AppPath, name);
        }

        public static string CombineDataPath(string name)
        {
            return Path.Combine(AppDataPath, name);
        }

        public static void DeleteFile(string path)
        {
            // A missing file is not an error, but a file that exists and cannot be deleted still
            // throws.
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// 由书本包内的数据库生成工作数据库, 返回 dst 能否作为 SQLite 数据库打开。
        /// No package cipher is in the code base, so the packaged file is taken as it is.
        /// </summary>
        public static bool BookDBDecrypt(string src, string dst)
        {
            try
            {
                // Makes sure the destination folder exists, since File.Copy does not create
                // folders.
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                // Overwrites any working database left by an earlier call.
                File.Copy(src, dst, true);
                using (var conn = new SQLiteConnection("Data Source=" + dst + ";Version=3;"))
                {
                    conn.Open();
                    // Opening a connection does not read the file. This query makes SQLite read
                    // the header, so a file that is not a database fails here rather than later.
                    using (var cmd = new SQLiteCommand("select count(*) from sqlite_master", conn))
                        cmd.ExecuteScalar();
                }
                return true;
            }
            catch (Exception)
            {
                // Any failure gives false, from a missing src to a locked dst. A copy made before
                // the failure stays at dst.
                return false;
            }
        }
    }
}
