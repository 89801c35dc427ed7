/*
 * Runs the update as soon as the wait window is first shown. It reads UpdateList.xml from the
 * program folder and keeps its version. It then hands the text of each node under
 * AutoUpdater/Packages to ReStructPPT or ReStructPub, chosen by the node's name, and advances the
 * progress bar after each node. Finally it closes the window.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace AutoUpdate
{
    /// <summary>
    /// 更新窗口: 按 UpdateList.xml 逐个重建插件注册表, 完成后关闭
    /// </summary>
    public class FrmUpdate : waitForm
    {
        /// <summary>
        /// 程序所在目录, 以反斜杠结尾 (PptUpdate.cs 与 PubUpdate.cs 直接拼接路径)
        /// </summary>
        public static string AppPath = Application.StartupPath + "\\";
        /// <summary>
        /// 更新包版本, 取自 UpdateList.xml 的 AutoUpdater/Version
        /// </summary>
        public static string Version;

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            string listFile = AppPath + "UpdateList.xml";
            // Without the list file nothing is rebuilt and the window closes at once.
            if (File.Exists(listFile))
            {
                XmlFiles updateList = new XmlFiles(listFile);
                Version = updateList.GetNodeValue("AutoUpdater/Version");
                XmlNodeList packages = updateList.GetNodeList("AutoUpdater/Packages");
                showProgress();
                for (int i = 0; i < packages.Count; i++)
                {
                    setTitle("正在更新 " + packages[i].Name + "...");
                    // Nodes with any other name are skipped, but they still count toward the
                    // progress bar.
                    if (packages[i].Name == "PPT")
                        ReStructPPT.ReStructPPTReg(packages[i].InnerText);
                    else if (packages[i].Name == "Publisher")
                        ReStructPub.ReStructPubReg(packages[i].InnerText);
                    // This is an integer percentage. With 3 packages it goes 33, 66, 100, so the
                    // last step always reaches 100.
                    setProgress((i + 1) * 100 / packages.Count);
                    // The loop runs on the UI thread inside OnShown, so the window is repainted
                    // here by hand.
                    Refresh();
                }
            }
            Close();
        }
    }
}
