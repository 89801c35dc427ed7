/*
 * Tests the auto-update library's registry rebuild against the current user's hive and a throwaway
 * application folder. The constructor wipes the Microsoft roots under HKCU and recreates the empty
 * add-in, Solutions, Inclusion and metadata keys. It then points FrmUpdate's static AppPath and
 * Version at a fresh temp folder, which Dispose removes. WriteRegInfo lays down the XML the
 * rebuild reads, and NewPackage makes a one-file package folder. Values reads one value from every
 * subkey of a root, so assertions can count registrations. Every test shares HKCU and FrmUpdate's
 * statics, so the assembly attribute turns off parallel runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AutoUpdate;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XBook.Tests
{
    public class AutoUpdateTests : IDisposable
    {
        const string Solutions = @"SOFTWARE\Microsoft\VSTA\Solutions";
        const string Inclusion = @"Software\Microsoft\VSTO\Security\Inclusion";
        /// <summary>
        /// Unique per test, because xUnit builds a new instance for each test; AppPath receives it
        /// with a trailing backslash.
        /// </summary>
        readonly string appDir = Path.Combine(Path.GetTempPath(), "au-" + Guid.NewGuid().ToString("N"));

        public AutoUpdateTests()
        {
            // A clean HKCU with the roots an Office installation has.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft", false);
            // Registry paths are case-insensitive, so this call mostly finds nothing left, and
            // throwOnMissing false keeps that from failing.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft", false);
            foreach (var key in new[] { @"SOFTWARE\Microsoft\Office\PowerPoint\Addins", @"SOFTWARE\Microsoft\Office\Publisher\Addins", Solutions, Inclusion, @"Software\Microsoft\VSTO\SolutionMetadata" })
                Registry.CurrentUser.CreateSubKey(key).Close();
            FrmUpdate.AppPath = appDir + "\\";
            // WriteRegInfo appends this version to the folder it creates, so a test that changes
            // Version must do so before calling WriteRegInfo.
            FrmUpdate.Version = "1.2";
        }

        public void Dispose()
        {
            // Some tests delete appDir themselves, so the existence check keeps Dispose from
            // throwing.
            if (Directory.Exists(appDir)) Directory.Delete(appDir, true);
        }

        // Writes the add-in's registration file where WritePPTRegister/WritePubRegister look for it.
        void WriteRegInfo(bool ppt)
        {
            string name = ppt ? "ppt" : "publisher", product = ppt ? "xxtMagazine" : "xxtPublisher";
            // The folder sits under Application Files and ends in an underscore plus
            // FrmUpdate.Version, so Version "1.2" gives a name ending in "_1.2".
            string dir = Path.Combine(appDir, "Application Files", (ppt ? "dorvilioMagazine_" : "dorvilioPublisher_") + FrmUpdate.Version);
            Directory.CreateDirectory(dir);
            // The XML carries three sections: add-in values with LoadBehavior 3, solution values
            // with ProductName and update settings, and security values whose PublicKey M and
            // Exponent E the rebuild combines into one key string.
            File.WriteAllText(Path.Combine(dir, ppt ? "PPTRegInfo.xml" : "PubRegInfo.xml"),
                "<" + (ppt ? "PPTRegInfo" : "PUBRegInfo") + ">" +
                "<DORVILIO" + (ppt ? "Magazine" : "Publisher") + "><Subkey>dorvilio" + (ppt ? "Magazine" : "Publisher") + "</Subkey><Description>" + product +
                "</Description><FriendlyName>" + product + "</FriendlyName><LoadBehavior>3</LoadBehavior><Manifest>m.vsto</Manifest></DORVILIO" + (ppt ? "Magazine" : "Publisher") + ">" +
                "<VSTA><Version>1.2.0.0</Version><Token>abcd</Token><ProductName>Telvivik.MobilePlatform." + product + "</ProductName><UpdateEnabled>1</UpdateEnabled>" +
                "<UpdateInterval>7</UpdateInterval><UpdateIntervalUnits>days</UpdateIntervalUnits><Url>http://u/" + name + "</Url></VSTA>" +
                "<VSTOSecurity><Url>file:///C:/Program Files/dorvilio/" + name + "/" + product + ".vsto</Url><PublicKey>M</PublicKey><Exponent>E</Exponent></VSTOSecurity>" +
                "</" + (ppt ? "PPTRegInfo" : "PUBRegInfo") + ">");
        }

        /// <summary>
        /// Returns one entry per subkey of root, in GetSubKeyNames order, holding that subkey's
        /// value of name or null where it has none; a root with no subkeys gives an empty array.
        /// </summary>
        static string[] Values(string root, string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(root))
                return key.GetSubKeyNames().Select(s => (string)key.OpenSubKey(s).GetValue(name)).ToArray();
        }

        /// <summary>
        /// Each call makes a new uniquely named folder holding one file, so a test can check that
        /// the rebuild removed it.
        /// </summary>
        static string NewPackage()
        {
            string temp = Path.Combine(Path.GetTempPath(), "pkg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            File.WriteAllText(Path.Combine(temp, "x.dll"), "x");
            return temp;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReStructRebuildsTheRegistrationOnceAndDeletesThePackage(bool ppt)
        {
            WriteRegInfo(ppt);
            string appCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0");
            // Two runs check that the rebuild can repeat: after the second run each root must
            // still hold exactly one registration.
            for (int run = 0; run < 2; run++)
            {
                // The current user's application cache is cleared on every run.
                Directory.CreateDirectory(Path.Combine(appCache, "x"));
                string temp = NewPackage();
                if (ppt) ReStructPPT.ReStructPPTReg(temp); else ReStructPub.ReStructPubReg(temp);
                Assert.False(Directory.Exists(temp));
                // The whole Apps\2.0 folder is gone after each run, not just the entry created
                // inside it.
                Assert.False(Directory.Exists(appCache));
            }
            string addin = ppt ? @"SOFTWARE\Microsoft\Office\PowerPoint\Addins\dorvilioMagazine" : @"SOFTWARE\Microsoft\Office\Publisher\Addins\dorvilioPublisher";
            using (var key = Registry.CurrentUser.OpenSubKey(addin))
            {
                Assert.Equal(ppt ? "xxtMagazine" : "xxtPublisher", key.GetValue("Description"));
                // The XML's text 3 is stored as a number, because a boxed int 3 does not equal the
                // string "3".
                Assert.Equal(3, key.GetValue("LoadBehavior"));
            }
            Assert.Equal(new[] { ppt ? "Telvivik.MobilePlatform.xxtMagazine" : "Telvivik.MobilePlatform.xxtPublisher" }, Values(Solutions, "ProductName"));
            // M and E become
            // <RSAKeyValue><Modulus>M</Modulus><Exponent>E</Exponent></RSAKeyValue>.
            Assert.Equal(new[] { "<RSAKeyValue><Modulus>M</Modulus><Exponent>E</Exponent></RSAKeyValue>" }, Values(Inclusion, "PublicKey"));
        }

        [Fact]
        public void CheckPubRegDeletesOnlyTheAddinKey()
        {
            WriteRegInfo(false);
            ReStructPub.WritePubRegister();
            // CheckPubReg removes only the add-in key; the single Solutions and Inclusion entries
            // that WritePubRegister wrote stay.
            ReStructPub.CheckPubReg();
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office\Publisher\Addins\dorvilioPublisher"));
            Assert.Single(Values(Solutions, "ProductName"));
            Assert.Single(Values(Inclusion, "Url"));
        }

        [Fact]
        public void WritePPTRegisterWithoutXmlLeavesTheClearedRegistry()
        {
            WriteRegInfo(true);
            ReStructPPT.WritePPTRegister();
            ReStructPPT.ClearPPTReg();
            // With appDir gone the XML is missing, so the second WritePPTRegister must do nothing
            // rather than throw, leaving the state ClearPPTReg produced.
            Directory.Delete(appDir, true);
            ReStructPPT.WritePPTRegister();
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office\PowerPoint\Addins\dorvilioMagazine"));
            Assert.Empty(Values(Solutions, "ProductName"));
            Assert.Empty(Values(Inclusion, "Url"));
        }

        [Fact]
        public void SetProgressClampsToTheBarRange()
        {
            using (var form = new waitForm())
            {
                // progressBar is private, so reflection reads it to see the clamped value.
                var bar = (ProgressBar)typeof(waitForm).GetField("progressBar", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                // 150 clamps to the bar's maximum of 100, and -5 clamps to its minimum of 0.
                form.setProgress(150);
                Assert.Equal(100, bar.Value);
                form.setProgress(-5);
                Assert.Equal(0, bar.Value);
            }
        }

        [Fact]
        public void FrmUpdateRunsTheUpdateList()
        {
            // Version is 2.0 while WriteRegInfo runs, so the folder name matches the list's
            // version; it is then cleared, so the later assertion proves that FrmUpdate set it
            // from UpdateList.xml.
            FrmUpdate.Version = "2.0";
            WriteRegInfo(true);
            string temp = NewPackage();
            File.WriteAllText(Path.Combine(appDir, "UpdateList.xml"),
                "<AutoUpdater><Version>2.0</Version><Packages><PPT>" + temp + "</PPT></Packages></AutoUpdater>");
            FrmUpdate.Version = null;
            // Application.Run blocks until the form closes, so this test only returns if FrmUpdate
            // closes itself once the list has been processed.
            Application.Run(new FrmUpdate());
            Assert.Equal("2.0", FrmUpdate.Version);
            Assert.False(Directory.Exists(temp));
            Assert.Equal(new[] { "Telvivik.MobilePlatform.xxtMagazine" }, Values(Solutions, "ProductName"));
        }
    }
}
