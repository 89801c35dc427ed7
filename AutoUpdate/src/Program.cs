/*
 * Starts the updater with FrmUpdate as the main form of the message loop, so the process ends when
 * that window closes after the rebuild.
 */
using System;
using System.Windows.Forms;

namespace AutoUpdate
{
    static class Program
    {
        /// <summary>
        /// 更新程序入口: FrmUpdate 读取 UpdateList.xml 并重建插件注册表
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmUpdate());
        }
    }
}
