/*
 * Exercises the jobs that reach the update and avatar servers, answered by the HTTP listener
 * XBookFixture starts and reached through the default web proxy. Files written under ServerData
 * with Data are what the server answers with. Setting reads the app database's setting table, and
 * RandomFile and ZipText build payloads. ThroughProxy redirects requests for failure paths: a free
 * port gives an unreachable server, and a local HttpListener gives one that ignores Range headers.
 * The tests run against the single program the fixture started, so settings and files persist
 * between them.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using XBook.Browser;
using XBook.Lib;
using XBook.Plugin;
using Xilium.CefGlue;
using Xunit;
using static XBook.Tests.XBookFixture;

namespace XBook.Tests
{
    /// <summary>The jobs that reach updates.example and api.example, against the stand-in server.</summary>
    [Collection("XBook")]
    public class ServerTests
    {
        readonly XBookFixture xbook;

        public ServerTests(XBookFixture fixture)
        {
            xbook = fixture;
            OpenAppDatabase();
        }

        string Data(string path)
        {
            // The server path becomes a file under ServerData, and its parent folder is created so
            // the caller can write it directly.
            string full = Path.Combine(xbook.ServerData, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            return full;
        }

        static void ZipText(string path, string name, string text)
        {
            // ZipArchiveMode.Create fails on an existing file, so any earlier zip is deleted
            // first.
            File.Delete(path);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                writer.Write(text);
        }

        static string Setting(string name)
        {
            return Storage.GetBookDB("0").Scalar<string>("select value from setting where name='" + name + "'");
        }

        static byte[] RandomFile(string path, int length)
        {
            var bytes = new byte[length];
            // Seeding Random with the length makes the bytes repeatable for a given size.
            new Random(length).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return bytes;
        }

        static string DownloadArgs(string id)
        {
            // The URL names books/<id>.ebook on the update host, which Data("books/<id>.ebook")
            // fills.
            return "[" + Quote("{\"id\":\"" + id + "\",\"url\":\"http://updates.example/books/" + id + ".ebook\",\"novelTitle\":\"T\",\"type\":\"1\",\"intro\":\"I\"}") + "]";
        }

        [Fact]
        public void CheckWebVersionFetchesOnlyANewerWebBundle()
        {
            // The start fetched the server's newer bundle (webversion 5 over 3), once the page opened xxtebook.
            string pak = FileSystem.CombineAppPath("upgrade.pak");
            // The database starts at webversion 3 and the server offers 5, so the startup fetch
            // has finished once the setting reads 5.
            WaitUntil(() => Setting("webversion") == "5" ? "updated" : null);
            using (var zip = ZipFile.OpenRead(pak))
                Assert.Contains(zip.Entries, e => e.FullName == "assets/www/index.html");
            // The bundle is removed so that a second fetch would show up as a new file.
            File.Delete(pak);

            // The browser belongs to the main form, so it is read on the UI thread.
            var browser = xbook.OnUI(() => ((WebBrowserBase)xbook.Main.Controls[0]).Browser);
            int start = Output.Length;
            browser.SendProcessMessage(CefProcessId.Renderer, CefProcessMessage.Create("check_web_version"));
            WaitFor(start, "setting/getsetting");
            // After the settings request is seen, a further second gives any fetch time to finish;
            // with both sides at 5 no bundle may appear.
            Thread.Sleep(1000);
            Assert.False(File.Exists(pak));
        }

        [Fact]
        public void StartupAppliesTheBookAudioAndAppUpdates()
        {
            // Each zipped db.sql holds statements separated by $$, at version 2 for both the book
            // and audio parts.
            ZipText(Data("databases/2.zip"), "db.sql", "insert into `app` values (1,'a','0','x')$$insert into `app` values (2,'b','1','y')$$");
            ZipText(Data("audios/2.zip"), "db.sql", "insert into audio values (1,'s')$$insert into audio values (2,'t')");
            Directory.CreateDirectory(Path.Combine(FileSystem.WWWPath, "content", "version"));
            // The local version file is named after the app version it brings and holds that
            // version's SQL.
            File.WriteAllText(Path.Combine(FileSystem.WWWPath, "content", "version", "2.0"), "insert into book values (3,'third')");

            string output = Prompt("XxtebookInit", "startup", "st1", "[]", "('st1'");
            // The message is a JSON string, quoted inside the callback, reporting success and
            // sqlNum for the book and audio parts.
            Assert.Contains("eval: window.cordova.callbackSuccess('st1',{status:1,keepCallback:false,message:'{\"book\":{\"success\":\"1\",\"sqlNum\":\"1\"},\"audio\":{\"success\":\"1\",\"sqlNum\":\"2\"}}'});", output);
            var db = Storage.GetBookDB("0");
            Assert.Equal(2, db.Query("select * from app").Rows.Count);
            Assert.Equal(2, db.Query("select * from audio").Rows.Count);
            Assert.Equal(1, db.Query("select * from book where id=3").Rows.Count);
            // The book and audio versions move to the server's 2 and the app version to 2.0.
            Assert.Equal(new[] { "2", "2", "2.0" }, new[] { Setting("bookVersion"), Setting("audioVersion"), Setting("version") });

            // A book update whose script fails is rolled back, reported failed and fetched again next time.
            ZipText(Data("databases/3.zip"), "db.sql", "insert into `app` values (3,'c','0','z')$$insert into nosuchtable values (1)");
            // The second statement fails, so the first insert is undone too: app keeps two rows
            // and bookVersion stays 2.
            Assert.Contains("{\"book\":{\"success\":\"0\"", Prompt("XxtebookInit", "startup", "st2", "[]", "('st2'"));
            Assert.Equal("2", Setting("bookVersion"));
            Assert.Equal(2, db.Query("select * from app").Rows.Count);
            // Removing the failing zip keeps later startups from fetching it again.
            File.Delete(Data("databases/3.zip"));

            // With no app version row the app update is passed over, and the answer still comes.
            db.Execute("delete from setting where name='version'");
            Assert.Contains("callbackSuccess('st3'", Prompt("XxtebookInit", "startup", "st3", "[]", "('st3'"));
            // The row is restored because the other tests share this database.
            db.Execute("insert into setting values ('version','2.0')");
        }

        [Fact]
        public void UploadSendsTheAvatarResizedAndReportsAFailedUpload()
        {
            using (var image = new Bitmap(400, 300)) image.Save(Path.Combine(xbook.WorkDir, "avatar.png"), ImageFormat.Png);
            string output = Prompt("UploadImage", "uploadAction", "up1", "[\"file:///avatar.png\",\"esb\",\"u7\",\"uuid\"]", "('up1'");
            Assert.Contains("eval: window.cordova.callbackSuccess('up1',{status:1,keepCallback:false,message:'http://api.example/avatars/u7.jpg'});", output);
            using (var stored = Image.FromFile(Data("avatars/u7.jpg")))
                Assert.Equal(new Size(190, 190), stored.Size);

            // An image that cannot be read is not uploaded, and the earlier resized one is not sent in its place.
            output = Prompt("UploadImage", "uploadAction", "up2", "[\"file:///missing.png\",\"esb\",\"u8\",\"uuid\"]", "('up2'");
            Assert.Contains("eval: window.cordova.callbackError('up2',{status:9,keepCallback:false,message:'上传图片失败'});", output);
            // No file for u8 shows that the earlier resized image was not sent in place of the
            // missing one.
            Assert.False(File.Exists(Data("avatars/u8.jpg")));

            // The server cannot be reached: the page still gets its answer.
            ThroughProxy(FreePort(), () =>
                Assert.Contains("eval: window.cordova.callbackError('up3',{status:9,keepCallback:false,message:'上传图片失败'});", Prompt("UploadImage", "uploadAction", "up3", "[\"file:///avatar.png\",\"esb\",\"u9\",\"uuid\"]", "('up3'")));
        }

        [Fact]
        public void DownloadReportsProgressAndResumesAPausedDownload()
        {
            byte[] small = RandomFile(Data("books/d1.ebook"), 300000);
            // The first answer keeps its callback open and carries progress, so it arrives before
            // the file is finished.
            string output = Prompt("DownloadPlugin", "download", "dl1", DownloadArgs("d1"), "callbackSuccess('dl1',{status:1,keepCallback:true,message:{\"progress\":");
            string book = Path.Combine(FileSystem.BooksPath, "d1.ebook");
            WaitUntil(() => File.Exists(book) ? "done" : null);
            Assert.Equal(small, File.ReadAllBytes(book));

            // 16 << 20 is 16777216 bytes, large enough for the pause to land mid-transfer.
            byte[] large = RandomFile(Data("books/d2.ebook"), 16 << 20);
            Prompt("DownloadPlugin", "download", "dl2", DownloadArgs("d2"), "callbackSuccess('dl2',{status:1,keepCallback:true");
            Prompt("DownloadPlugin", "pause", "dl3", "[]", "callbackSuccess('dl3'");
            string partial = Path.Combine(FileSystem.BooksPath, "d2.ebook.partial");
            // The download has stopped once the .partial file keeps its length across half a
            // second; that length must fall strictly between 1 and the full size.
            long paused = (long)WaitUntil(() =>
            {
                long length = new FileInfo(partial).Length;
                Thread.Sleep(500);
                return new FileInfo(partial).Length == length ? (object)length : null;
            });
            Assert.InRange(paused, 1, large.Length - 1);

            // Downloading the same id again resumes from the partial file and must end with
            // exactly the original bytes.
            Prompt("DownloadPlugin", "download", "dl4", DownloadArgs("d2"), "callbackSuccess('dl4'");
            string resumed = Path.Combine(FileSystem.BooksPath, "d2.ebook");
            WaitUntil(() => File.Exists(resumed) ? "done" : null);
            Assert.Equal(large, File.ReadAllBytes(resumed));

            // A server that ignores the Range header sends the whole file, which replaces the partial one.
            byte[] whole = RandomFile(Data("books/d3.ebook"), 5000);
            // A 1000-byte partial file makes the job resume, but this listener answers with all
            // 5000 bytes.
            File.WriteAllBytes(Path.Combine(FileSystem.BooksPath, "d3.ebook.partial"), new byte[1000]);
            int port = FreePort();
            var noRanges = new HttpListener();
            noRanges.Prefixes.Add("http://*:" + port + "/");
            noRanges.Start();
            // Only one request is served, since BeginGetContext is not called again.
            noRanges.BeginGetContext(ar =>
            {
                var response = noRanges.EndGetContext(ar).Response;
                response.ContentLength64 = whole.Length;
                response.OutputStream.Write(whole, 0, whole.Length);
                response.Close();
            }, null);
            ThroughProxy(port, () =>
            {
                Prompt("DownloadPlugin", "download", "dl5", DownloadArgs("d3"), "('dl5'");
                string replaced = Path.Combine(FileSystem.BooksPath, "d3.ebook");
                WaitUntil(() => File.Exists(replaced) ? "done" : null);
                Assert.Equal(whole, File.ReadAllBytes(replaced));
            });
            noRanges.Stop();
        }

        [Fact]
        public void DownloadManagerAddKeepsOneTaskPerUrlUpToMaxTasks()
        {
            Func<int, string> url = i => "http://updates.example/books/m" + i + ".epub";
            // The first add of a URL returns its SHA1 as the task id, and adding the same URL
            // again returns "1".
            Assert.Equal(DownloadManager.SHA1(url(0)), DownloadManager.add("m0", url(0)));
            Assert.Equal("1", DownloadManager.add("m0", url(0)));
            int added = 1;
            string result;
            // New URLs are accepted until add returns "2", which must happen before the count
            // reaches MAX_TASKS.
            while ((result = DownloadManager.add("m", url(added))) != "2")
            {
                Assert.Equal(DownloadManager.SHA1(url(added)), result);
                Assert.True(++added < DownloadManager.MAX_TASKS);
            }
        }
    }
}
