/*
 * Drives the plugin services the way a page script calls them and checks the JavaScript the
 * program evaluates or the pages it loads in reply. Prompt plays a prompt line carrying a gap:
 * service, action and callback id, then waits until the captured output holds an expected
 * fragment; CefRuntime.Page returns a call's direct answer. The tests share one running program
 * through the XBook collection, so files, books and rows one test writes stay visible to the
 * others. Successes come back as callbackSuccess with status 1 and errors as callbackError with
 * status 9.
 */
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using XBook.Lib;
using XBook.Plugin;
using Xilium.CefGlue;
using Xunit;
using static XBook.Tests.XBookFixture;

namespace XBook.Tests
{
    /// <summary>The plugin jobs, called the way a page calls them: prompt(args, 'gap:[...]') and external.CordovaExec.</summary>
    [Collection("XBook")]
    public class PluginTests
    {
        readonly XBookFixture xbook;

        public PluginTests(XBookFixture fixture)
        {
            xbook = fixture;
            // Opening the app database in each constructor lets every test query xxtebook through
            // Storage without opening it itself.
            OpenAppDatabase();
        }

        static string BookArgs(string id)
        {
            // Builds the one-argument JSON array the unzip job takes: the book object serialised
            // to a string, escaped by Quote, inside brackets, so BookArgs("u1") starts with
            // ["{\"id\":\"u1\".
            return "[" + Quote("{\"id\":\"" + id + "\",\"url\":\"http://updates.example/" + id + "\",\"novelTitle\":\"T\",\"type\":\"1\",\"intro\":\"I\",\"audio\":\"a\"}") + "]";
        }

        [Fact]
        public void StorageAnswersAPageQueryOnTheAppDatabase()
        {
            // The direct answer is "return: " with a number, S01, the db0 callback id and n
            // followed by a number.
            Assert.Matches("^return: \"\\d+ S01 db0 n\\d+\"$", OpenAppDatabase());
            // The last argument is a query id that the answer echoes in completeQuery, which is
            // what the wait looks for.
            string output = Prompt("Storage", "executeSql", "s1", "[\"select title from book where id <= 2 order by id\",[],\"q1\"]", "completeQuery('q1'");
            Assert.Contains("eval: window.cordova.require('cordova/plugin/android/storage').completeQuery('q1',[{\"title\":\"first\"},{\"title\":\"second\"}]);", output);

            // INTEGER and REAL columns come back as long and double.
            output = Prompt("Storage", "executeSql", "s3", "[\"select id, title, id * 1.5 as r from book where id = 1\",[],\"q3\"]", "completeQuery('q3'");
            // id 1 times 1.5 gives the REAL 1.5, written unquoted, while id stays the integer 1.
            Assert.Contains("completeQuery('q3',[{\"id\":1,\"title\":\"first\",\"r\":1.5}]);", output);

            // executeSqlExt answers through window.websql instead of the cordova storage module,
            // with rows in the same format.
            output = Prompt("Storage", "executeSqlExt", "w1", "[\"select id, title from book where id <= 2 order by id\",[],\"w1\"]", "completeQuery('w1'");
            Assert.Contains("eval: window.websql.completeQuery('w1',[{\"id\":1,\"title\":\"first\"},{\"id\":2,\"title\":\"second\"}]);", output);

            // An empty SQL string gets failQuery with the query id rather than an empty result.
            output = Prompt("Storage", "executeSql", "s2", "[\"\",[],\"q2\"]", "failQuery(");
            Assert.Contains("failQuery('参数错误','q2');", output);
        }

        [Fact]
        public void CordovaExecOpensADatabaseAndQueriesItByHandle()
        {
            // openDatabase maps the name cordovadb to cordovadb.db in the app folder, which is
            // where this table is created.
            CreateDatabase(Path.Combine(FileSystem.AppPath, "cordovadb.db"), "drop table if exists t; create table t (name text); insert into t values ('a');");
            string opened = CefRuntime.Page("external.CordovaExec [\"c1\",\"Storage\",\"openDatabase\"," + Quote("[\"cordovadb\",\"1.0\",\"cordovadb\",1000]") + "]");
            // The handle follows "return: " and is passed by later calls as the first executeSql
            // argument.
            string handle = opened.Substring("return: ".Length);
            Assert.Matches("^\\d+$", handle);
            // Opening the same database again returns the same handle.
            Assert.Equal(opened, CefRuntime.Page("external.CordovaExec [\"c3\",\"Storage\",\"openDatabase\"," + Quote("[\"cordovadb\",\"1.0\",\"cordovadb\",1000]") + "]"));
            // On this path the rows come back in a callbackSuccess keyed by the call's id c2, with
            // the query id e1 and the rows under data.
            string output = Call("external.CordovaExec [\"c2\",\"Storage\",\"executeSql\"," + Quote("[" + handle + ",\"select name from t\",[],\"e1\"]") + "]", "callbackSuccess('c2'");
            Assert.Contains("eval: window.cordova.callbackSuccess('c2',{status:1,keepCallback:false,message:{\"id\":\"e1\",\"data\":[{\"name\":\"a\"}]}});", output);
        }

        [Fact]
        public void UnzipStoresABookOnceAndRefusesAnEntryLeavingItsFolder()
        {
            // The unzip job looks for the package as <id>.ebook in the books folder.
            Zip(Path.Combine(FileSystem.BooksPath, "u1.ebook"), "assets/www/index.html");
            Assert.Contains("callbackSuccess('z1',{status:1,keepCallback:false,message:'u1'});", Prompt("UnzipPlugin", "storageAction", "z1", BookArgs("u1"), "('z1'"));
            Assert.True(File.Exists(Path.Combine(FileSystem.BooksPath, "u1", "assets", "www", "index.html")));
            // Unzipping extracts into a folder named by the id, deletes the .ebook and adds one
            // Stackroom row for the freeLogin user.
            Assert.False(File.Exists(Path.Combine(FileSystem.BooksPath, "u1.ebook")));
            Assert.Equal(1, Storage.GetBookDB("0").Query("select * from Stackroom where apkId='u1' and userId='freeLogin'").Rows.Count);

            // A second unzip of the same id is refused with status 9, checked before the
            // now-missing package is needed.
            Assert.Contains("callbackError('z2',{status:9,keepCallback:false,message:'已存在'});", Prompt("UnzipPlugin", "storageAction", "z2", BookArgs("u1"), "('z2'"));

            // The entry ../escaped.html would land beside the book folders, so the whole unzip
            // must fail and write nothing outside.
            Zip(Path.Combine(FileSystem.BooksPath, "u2.ebook"), "../escaped.html");
            Assert.Contains("callbackError('z3',{status:9,keepCallback:false,message:'解压失败'});", Prompt("UnzipPlugin", "storageAction", "z3", BookArgs("u2"), "('z3'"));
            Assert.False(File.Exists(Path.Combine(FileSystem.BooksPath, "escaped.html")));
        }

        [Fact]
        public void ReadPluginOpensTheBookInAReaderAndClosesIt()
        {
            string book = Path.Combine(FileSystem.BooksPath, "r1", "assets", "www");
            // loadAction needs content/magazine.db inside the book's www folder; the r9 case at
            // the end is refused without one.
            CreateDatabase(Path.Combine(book, "content", "magazine.db"), "create table page (n integer)");
            File.WriteAllText(Path.Combine(book, "index.html"), "<title>Book r1</title>");
            // opentime starts at '0' so the later assertion can see loadAction rewrite it.
            Storage.GetBookDB("0").Execute("insert into Stackroom (apkId, opentime) values ('r1', '0')");

            // The third and fourth arguments become the page and path parameters of the reader's
            // URL.
            string output = Prompt("ReadPlugin", "loadAction", "r1", "[\"r1\",\"x\",\"3\",\"p\"]", "load: dorvilio://book/r1/assets/www/index.html?page=3&path=p 200");
            Assert.Contains("eval: window.cordova.callbackSuccess('r1',{status:1,keepCallback:false,message:{\"pptWidth\":1024,\"pptHeight\":768}});", output);
            // Loading also leaves a database named after the book in BooksDBPath.
            Assert.True(File.Exists(Path.Combine(FileSystem.BooksDBPath, "r1.db")));
            Assert.NotEqual("0", Storage.GetBookDB("0").Scalar<string>("select opentime from Stackroom where apkId='r1'"));
            // Forms belong to the UI thread, so the lookup of the reader under the book id runs
            // there.
            Assert.True(xbook.OnUI(() => Application.OpenForms["r1"] is ReaderForm));

            // The reader's own page asks to close it.
            Prompt("ReadPlugin", "closeAction", "r2", "[\"r1\"]", "");
            // closeAction gives no answer to wait for, so the test polls until the form is gone;
            // the probe returns null while it is still open.
            WaitUntil(() => xbook.OnUI(() => Application.OpenForms["r1"] == null ? "closed" : null));

            // A book without its database is not opened.
            Assert.Contains("eval: window.cordova.callbackError('r3',{status:9,keepCallback:false,message:'数据库不存在'});", Prompt("ReadPlugin", "loadAction", "r3", "[\"r9\"]", "('r3'"));
        }

        [Fact]
        public void RestShowShowsTheSplashUntilTheMainPageLoads()
        {
            // Both services expose restShow and must behave the same way.
            foreach (var service in new[] { "ReadPlugin", "RestPlugin" })
            {
                Prompt(service, "restShow", "a1", "[]", "");
                // The splash is a waitForm from the AutoUpdate assembly; the wait ends once one is
                // visible.
                WaitUntil(() => xbook.OnUI(() => Application.OpenForms.OfType<AutoUpdate.waitForm>().Any(f => f.Visible) ? "shown" : null));
                // Loading the main page is what dismisses the splash.
                Call("click dorvilio://www/index.html", "load: dorvilio://www/index.html 200");
                WaitUntil(() => xbook.OnUI(() => Application.OpenForms.OfType<AutoUpdate.waitForm>().Any() ? null : "closed"));
            }
        }

        [Fact]
        public void InAppBrowserAndWechatOpenTheirUrlInAReader()
        {
            // Each pair is a service and a marker placed in the query string; the marker is also
            // the reader form's name, so the reader can be found and closed.
            foreach (var open in new[] { new[] { "InAppBrowser", "dev_tool" }, new[] { "WechatOpen", "openWechat" } })
            {
                Prompt(open[0], "open", "o1", "[\"dorvilio://www/index.html?" + open[1] + "\"]", "load: dorvilio://www/index.html?" + open[1] + " 200");
                xbook.OnUI(() => ((ReaderForm)Application.OpenForms[open[1]]).Close());
            }
        }

        [Fact]
        public void ReadAssetsFileAnswersTheSvgOfAFileUnderTheDataFolder()
        {
            Directory.CreateDirectory(Path.Combine(FileSystem.BooksPath, "s1"));
            File.WriteAllText(Path.Combine(FileSystem.BooksPath, "s1", "p.svg"), "<?xml version=\"1.0\"?>\n<svg id='p'>\n</svg>");
            // A path under /android_asset/book/ maps to the books folder, and the answer starts at
            // the svg element with quotes escaped and the newline returned as \r\n.
            string output = Prompt("ReadAssetsFile", "readAssetsFileAction", "f1", "[\"/android_asset/book/s1/p.svg\"]", "('f1'");
            Assert.Contains("eval: window.cordova.callbackSuccess('f1',{status:1,keepCallback:false,message:'<svg id=\\'p\\'>\\r\\n</svg>'});", output);
            // A path climbing above the data folder is refused.
            Assert.Contains("callbackError('f2',{status:9", Prompt("ReadAssetsFile", "readAssetsFileAction", "f2", "[\"/../p.svg\"]", "('f2'"));
            File.WriteAllText(Path.Combine(FileSystem.BooksPath, "s1", "p.txt"), "no svg");
            // A file with no svg element comes back whole, here reached through the /books/
            // prefix.
            Assert.Contains("callbackSuccess('f3',{status:1,keepCallback:false,message:'no svg'});", Prompt("ReadAssetsFile", "readAssetsFileAction", "f3", "[\"/books/s1/p.txt\"]", "('f3'"));
        }

        [Fact]
        public void GetChapterAnswersTheChapterOfAPositiveId()
        {
            // getChapter takes a number: 5 and 5.5 give the same answer, while the string "5" is
            // refused.
            Assert.Contains("callbackSuccess('g1',{status:1,keepCallback:false,message:'内容5'});", Prompt("XxtebookInit", "getChapter", "g1", "[5]", "('g1'"));
            Assert.Contains("callbackError('g2',{status:9", Prompt("XxtebookInit", "getChapter", "g2", "[\"5\"]", "('g2'"));
            Assert.Contains("callbackSuccess('g3',{status:1,keepCallback:false,message:'内容5'});", Prompt("XxtebookInit", "getChapter", "g3", "[5.5]", "('g3'"));
        }

        [Fact]
        public void PauseMarksTheUnfinishedDownloadsPaused()
        {
            // dm.dat holds the DownloadTask table that both services read.
            string dm = FileSystem.CombineDataPath("dm.dat");
            foreach (var service in new[] { "DownloadPlugin", "XxtebookManager" })
            {
                // The row is deleted and re-inserted each round, so the second service also starts
                // from an unfinished, uncancelled task with 5 of 10 bytes received.
                CreateDatabase(dm, "delete from DownloadTask where ID='p1'; insert into DownloadTask (ID, IsComplete, IsCanceled, IsError, TotalBytes, ReceivedBytes, StartTime) values ('p1', 0, 0, 0, 10, 5, 0)");
                Assert.Contains("callbackSuccess('p1',{status:1,keepCallback:false,message:4});", Prompt(service, "pause", "p1", "[]", "('p1'"));
                using (var conn = new SQLiteConnection("Data Source=" + dm + ";Version=3;"))
                {
                    conn.Open();
                    // SQLite hands back INTEGER columns as long, hence 1L.
                    Assert.Equal(1L, new SQLiteCommand("select IsCanceled from DownloadTask where ID='p1'", conn).ExecuteScalar());
                }
            }
        }

        [Fact]
        public void UnknownServiceAndActionAreLoggedAndNotAnswered()
        {
            // Taking the output length first means only output caused by these two calls is
            // searched for eval lines.
            int start = Output.Length;
            // An unknown service or action makes the prompt return undefined and logs a line to
            // _plugin.txt in the working folder.
            Assert.Equal("return: undefined", CefRuntime.Page("prompt [\"[]\",\"gap:[\\\"NoSuchPlugin\\\",\\\"run\\\",\\\"n1\\\"]\"]"));
            Assert.Equal("return: undefined", CefRuntime.Page("prompt [\"[]\",\"gap:[\\\"Storage\\\",\\\"noSuchAction\\\",\\\"n2\\\"]\"]"));
            string log = File.ReadAllText(Path.Combine(xbook.WorkDir, "_plugin.txt"));
            Assert.Contains("*-*Unsupport Service:NoSuchPlugin:run,n1", log);
            Assert.Contains("*-*Unsupport Action:Storage:noSuchAction,n2", log);
            Assert.DoesNotContain("eval:", Output.From(start));
        }
    }
}
