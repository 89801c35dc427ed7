/*
 * xUnit tests that run against one XBook instance shared through the "XBook" collection fixture,
 * so they see a single startup and share browser state. They check the startup output, the daily
 * chkver file and autoupdate run, the custom scheme's 200 and 404 answers, the blocking of native
 * calls from a remote page, the hand-off of epub links, and how the upgrade form handles packages.
 */
using System;
using System.IO;
using XBook.Lib;
using Xilium.CefGlue;
using Xunit;

namespace XBook.Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one after another, so they never navigate the shared
    /// page at the same time.
    /// </summary>
    [Collection("XBook")]
    public class XBookStartTests
    {
        readonly XBookFixture xbook;

        public XBookStartTests(XBookFixture fixture)
        {
            xbook = fixture;
        }

        [Fact]
        public void StartShowsTheServedPageWithItsTitleOnceReady()
        {
            // Program shows the main form only from its Ready handler.
            Assert.True(xbook.Main.Visible);
            Assert.Contains("load: dorvilio://www/index.html 200", xbook.StartOutput);
            string title = null;
            // The title is read through OnUI because WinForms controls belong to the thread that
            // created them.
            xbook.OnUI(() => title = xbook.Main.Text);
            Assert.Equal("Shelf", title);
        }

        [Fact]
        public void FromLinkReachesThePageOnceReady()
        {
            Assert.Contains("eval: DORVILIO_openFromExternal('book/7','wechat')", xbook.StartOutput);
        }

        [Fact]
        public void FirstStartOfTheDayWritesChkverAndRunsAutoupdate()
        {
            Assert.True(File.Exists(FileSystem.CombineDataPath("chkver")));
            // autoupdate.exe from the working folder runs its UpdateList.xml, which deletes the package.
            XBookFixture.WaitUntil(() => Directory.Exists(xbook.UpdatePackage) ? null : "gone");
        }

        [Fact]
        public void MissingFileIsAnswered404()
        {
            XBookFixture.Call("click dorvilio://www/missing.html", "load: dorvilio://www/missing.html 404");
            // Going back to index.html leaves the shared page where later tests expect it.
            XBookFixture.Call("click dorvilio://www/index.html", "load: dorvilio://www/index.html 200");
        }

        [Fact]
        public void ARemotePageReachedByALinkGetsNoNativePlugins()
        {
            File.WriteAllText(Path.Combine(xbook.ServerData, "remote.html"), "<title>Remote</title>");
            XBookFixture.Call("click http://updates.example/remote.html", "load: http://updates.example/remote.html 200");
            Assert.Equal("return: exception", XBookFixture.OpenAppDatabase());
            Assert.Equal("return: exception", CefRuntime.Page("external.CordovaExec [\"c1\",\"XxtebookInit\",\"getChapter\",\"[6]\"]"));
            XBookFixture.Call("click dorvilio://www/index.html", "load: dorvilio://www/index.html 200");
        }

        [Fact]
        public void EpubLinkClickReachesDownloadManager()
        {
            const string url = "http://updates.example/books/clicked.epub";
            // The browser cancels the click, and the URL goes to DownloadManager under its SHA1
            // key, which stays "null" until the entry is added.
            Assert.Equal("click: " + url + " cancelled", CefRuntime.Page("click " + url));
            XBookFixture.WaitUntil(() => DownloadManager.get(DownloadManager.SHA1(url)) == "null" ? null : "added");
        }

        [Fact]
        public void UpgradeFormAppliesThePackageAndRefusesOneLeavingTheFolder()
        {
            // A fresh GUID prefix keeps package names from clashing between runs.
            string temp = Path.GetTempPath() + Guid.NewGuid().ToString("N");
            string good = XBookFixture.Zip(temp + "good.pak", "assets/www/upgraded.html"), bad = XBookFixture.Zip(temp + "bad.pak", "assets/www/ok.html", "../escaped.html");
            xbook.OnUI(() => new UpgradeForm(good).ShowDialog());
            Assert.Equal("<html>assets/www/upgraded.html</html>", File.ReadAllText(Path.Combine(FileSystem.WWWPath, "upgraded.html")));
            Assert.False(File.Exists(good));

            xbook.OnUI(() => new UpgradeForm(bad).ShowDialog());
            // The package with a "../" entry is refused as a whole: it is not deleted, and even
            // its valid entry is not extracted.
            Assert.True(File.Exists(bad));
            Assert.False(File.Exists(Path.Combine(FileSystem.WWWPath, "ok.html")));
            Assert.False(File.Exists(Path.Combine(FileSystem.AppDataPath, "..", "escaped.html")));
        }
    }
}
