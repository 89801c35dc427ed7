using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using XBook.Lib;
using Xilium.CefGlue;
using Xunit;

namespace XBook.Tests
{
    /// <summary>Standard output of the test process, where the CefGlue stand-in writes "eval:" and "load:" lines.</summary>
    public sealed class Capture : TextWriter
    {
        readonly StringBuilder text = new StringBuilder();
        public override Encoding Encoding { get { return Encoding.UTF8; } }
        public override void Write(char value) { lock (text) text.Append(value); }
        public override void Write(string value) { lock (text) text.Append(value); }
        public int Length { get { lock (text) return text.Length; } }
        public string From(int start) { lock (text) return text.ToString(start, text.Length - start); }
    }

    [CollectionDefinition("XBook")]
    public class XBookCollection : ICollectionFixture<XBookFixture> { }

    /// <summary>
    /// One XBook.exe run for the XBook tests, started the way a user starts it: Program.Main with
    /// "-fromlink ixvario://book/7|wechat", from a working folder holding autoupdate.exe and an
    /// UpdateList.xml, on the first start of the day.
    /// </summary>
    public sealed class XBookFixture : IDisposable
    {
        public static readonly Capture Output = new Capture();
        public readonly string WorkDir = Path.Combine(Path.GetTempPath(), "xbook-" + Guid.NewGuid().ToString("N"));
        public readonly string UpdatePackage;
        public readonly string ServerData = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
        readonly System.Net.HttpListener server;
        public readonly string StartOutput;
        public readonly MainForm Main;
        readonly Thread ui;

        public XBookFixture()
        {
            Console.SetOut(Output);
            Console.SetError(Output);
            Directory.CreateDirectory(Path.Combine(FileSystem.WWWPath, "content"));
            File.WriteAllText(Path.Combine(FileSystem.WWWPath, "index.html"), "<html><head><title>Shelf</title></head><body></body></html>");
            File.Delete(FileSystem.CombineDataPath("chkver"));
            CreateAppDatabase();

            // autoupdate.exe in the working folder, with an update that deletes its package when run.
            Directory.CreateDirectory(WorkDir);
            foreach (var file in Directory.GetFiles(FileSystem.AppPath).Where(f => f.EndsWith(".dll") || Path.GetFileName(f).StartsWith("autoupdate")))
                File.Copy(file, Path.Combine(WorkDir, Path.GetFileName(file)));
            UpdatePackage = Path.Combine(WorkDir, "package");
            Directory.CreateDirectory(UpdatePackage);
            File.WriteAllText(Path.Combine(WorkDir, "UpdateList.xml"), "<AutoUpdater><Version>1.0</Version><Packages><PPT>" + UpdatePackage + "</PPT></Packages></AutoUpdater>");
            Environment.CurrentDirectory = WorkDir;

            // The update and avatar servers' stand-in, reached through the proxy setting.
            int port = FreePort();
            foreach (var folder in new[] { "settings", "databases", "audios", "books" })
                Directory.CreateDirectory(Path.Combine(ServerData, folder));
            server = UpdateServer.Server.Start(ServerData, port);
            System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy("http://127.0.0.1:" + port);

            // A newer web bundle on the server, which the start fetches once the page has opened xxtebook.
            File.Delete(FileSystem.CombineAppPath("upgrade.pak"));
            File.WriteAllText(Path.Combine(ServerData, "settings", "webversion"), "5");
            Zip(Path.Combine(ServerData, "stores", "webversion", "www.zip"), "assets/www/index.html");
            OpenAppDatabase();

            var program = typeof(MainForm).Assembly.EntryPoint;
            ui = new Thread(() =>
            {
                try { program.Invoke(null, new object[] { new[] { "-fromlink", "ixvario://book/7|wechat" } }); }
                catch (Exception e) { Output.Write(e.ToString()); }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Main = WaitUntil(() => Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f.Visible));
            StartOutput = WaitFor(0, "DORVILIO_openFromExternal");
        }

        /// <summary>A loopback port that nothing listens on.</summary>
        public static int FreePort()
        {
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        /// <summary>Runs the action with the program's requests sent to the loopback port, then points them back at the stand-in server.</summary>
        public static void ThroughProxy(int port, Action action)
        {
            var proxy = System.Net.WebRequest.DefaultWebProxy;
            System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy("http://127.0.0.1:" + port);
            try { action(); }
            finally { System.Net.WebRequest.DefaultWebProxy = proxy; }
        }

        /// <summary>xxtebook.db with the tables and columns the SQL in the code names.</summary>
        static void CreateAppDatabase()
        {
            string path = Path.Combine(FileSystem.WWWPath, "content", "xxtebook.db");
            File.Delete(path);
            CreateDatabase(path,
                    "create table setting (name text, value text);" +
                    "insert into setting values ('webversion','3'),('version','1.0'),('audioVersion','1'),('bookVersion','1');" +
                    "create table Stackroom (apkId text, theTitle text, download text, type text, intro text, downloadTime text, isDownload text, pathType text, userId text, opentime text, audio text);" +
                    "create table app (id integer, name text, free text, other text);" +
                    "create table audio (id integer, name text);" +
                    "create table book (id integer, title text);" +
                    "insert into book values (1,'first'),(2,'second');");
        }

        /// <summary>Runs the SQL on the database at path, creating it when missing.</summary>
        public static void CreateDatabase(string path, string sql)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var conn = new SQLiteConnection("Data Source=" + path + ";Version=3;"))
            {
                conn.Open();
                new SQLiteCommand(sql, conn).ExecuteNonQuery();
            }
        }

        public static T WaitUntil<T>(Func<T> probe) where T : class
        {
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    T value = probe();
                    if (value != null) return value;
                }
                catch (InvalidOperationException) { }
                Thread.Sleep(100);
            }
            throw new TimeoutException("timed out; output:\n" + Output.From(0));
        }

        /// <summary>Waits until the output written since start holds the text, and returns that output.</summary>
        public static string WaitFor(int start, string text)
        {
            return WaitUntil(() =>
            {
                string output = Output.From(start);
                return output.Contains(text) ? output : null;
            });
        }

        /// <summary>Plays a page line and waits for the output to hold the text.</summary>
        public static string Call(string line, string text)
        {
            int start = Output.Length;
            CefRuntime.Page(line);
            return WaitFor(start, text);
        }

        public static string Quote(string text)
        {
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>A page's prompt(args, 'gap:[service,action,callbackId]'), waiting for the output to hold expect.</summary>
        public static string Prompt(string service, string action, string callbackId, string args, string expect)
        {
            return Call(PromptLine(service, action, callbackId, args), expect);
        }

        static string PromptLine(string service, string action, string callbackId, string args)
        {
            return "prompt [" + Quote(args) + "," + Quote("gap:[\"" + service + "\",\"" + action + "\",\"" + callbackId + "\"]") + "]";
        }

        /// <summary>The main page opens xxtebook.db, as its script does on load; returns the prompt's answer (null while held for the first page).</summary>
        public static string OpenAppDatabase()
        {
            return CefRuntime.Page(PromptLine("Storage", "openDatabase", "db0", "[\"xxtebook\",\"1.0\",\"xxtebook\",1000]"));
        }

        /// <summary>A zip whose entries hold their own names as text.</summary>
        public static string Zip(string path, params string[] entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
                foreach (var entry in entries)
                    using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                        writer.Write("<html>" + entry + "</html>");
            return path;
        }

        public T OnUI<T>(Func<T> func)
        {
            return (T)Main.Invoke(func);
        }

        public void OnUI(Action action)
        {
            Main.Invoke(action);
        }

        public void Dispose()
        {
            OnUI(Main.Close);
            ui.Join(30000);
            server.Stop();
            Environment.CurrentDirectory = Path.GetTempPath();
        }
    }
}
