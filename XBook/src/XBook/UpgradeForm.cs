/*
 * Unpacks an upgrade zip archive into the application data folder while showing extraction
 * progress in a bar. The constructor takes the archive path, and if the file is missing the form
 * closes itself on load. Once the form is shown, a background thread checks every entry name,
 * extracts the archive into FileSystem.AppDataPath, deletes it, and closes the form. UI updates
 * from that thread go through Invoke.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using XBook.Lib;
using LitJson;
using System.Threading;
using SharpZipLib.Zip;

namespace XBook
{
    public class UpgradeForm : Form
    {
       string _upgradeFile;

        private IContainer components;
        private ProgressBar progressBar1;

        public UpgradeForm(string upgrade_file)
        {
            // InitializeComponent, which wires the Shown handler, runs only when the file exists,
            // so a missing file never starts extraction.
            if (!System.IO.File.Exists(upgrade_file))
            {
                Load +=new EventHandler(delegate(object o, EventArgs e) {
                    Close();
                });
                return;
            }
            _upgradeFile = upgrade_file;
            InitializeComponent();
        }

        private void UpgradeForm_Shown(object sender, EventArgs e)
        {
            new Thread(ThUpZip).Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(UpgradeForm));
            progressBar1 = new ProgressBar();
            this.SuspendLayout();
            progressBar1.Location = new Point(12, 55);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new Size(468, 23);
            progressBar1.TabIndex = 0;
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(492, 146);
            this.Controls.Add(progressBar1);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Name = "UpgradeForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "正在升级...";
            this.Shown += new EventHandler(UpgradeForm_Shown);
            this.ResumeLayout(false);
        }

        void ThUpZip()
        {
            //解压文件
            FastZip fastZip = new FastZip();
            fastZip.UseZip64 = UseZip64.On;
            fastZip.CreateEmptyDirectories = true;
            fastZip.RestoreAttributesOnExtract = true;
            fastZip.RestoreDateTimeOnExtract = true;
            // The archive is opened once just to check its entry names. It is closed before
            // ExtractZip reopens it and before it is deleted.
            ZipFile zip = new ZipFile(_upgradeFile);
            bool entriesValid = true;
            for (int i = 0; i < zip.Count; i++)
            {
                if (!IsEntryNameValid(zip[i].Name))
                {
                    entriesValid = false;
                    break;
                }
            }
            // Only the first entry decides whether the root path is set to "assets".
            if (zip.Count > 0 && zip[0].Name.StartsWith("assets/"))
            {
                fastZip.RootXPath = "assets";
            }
            zip.Close();
            if (!entriesValid)
            {
                // If any name is rejected, nothing is extracted and the archive is kept. The bool
                // passed to the delegate is ignored.
                this.Invoke(new Action<bool>(delegate(bool b) { Close(); }), true);
                return;
            }
            fastZip.ExtractProgress += new EventHandler<ProgressEventArgs>(delegate(object o, ProgressEventArgs ev) {
                // The percentage is truncated to an int, so 42.7 becomes 42.
                this.Invoke(new Action<int>(delegate(int p) { progressBar1.Value = p; }), (int)(ev.PercentComplete));
            });
            fastZip.ExtractZip(_upgradeFile, FileSystem.AppDataPath, null);
            FileSystem.DeleteFile(_upgradeFile);
            Thread.Sleep(1000);
            this.Invoke(new Action<bool>(delegate(bool b) { Close(); }), true);
        }

        /// <summary>
        /// Empty names pass. A name is rejected if it contains a colon, starts with a slash or
        /// backslash, or has a ".." segment; for example, "a/../b" is rejected.
        /// </summary>
        private static bool IsEntryNameValid(string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            if (name.IndexOf(':') >= 0 || name.StartsWith("/") || name.StartsWith("\\")) return false;
            foreach (string part in name.Split('/', '\\'))
            {
                if (part == "..") return false;
            }
            return true;
        }

        void fastZip_ExtractProgress(object sender, ProgressEventArgs e)
        {
            this.Invoke(new Action<int>(delegate(int p) { progressBar1.Value = p; }), (int)(e.PercentComplete));
        }

        void Close(bool b)
        {
            Close();
        }
    }
}
