/*
 * Create returns an open ReaderForm with the given name as it is, ignoring the new URL. Otherwise
 * it builds a 1024×768 form holding a browser at that URL and returns it unshown.
 */
using System.Drawing;
using System.Windows.Forms;
using XBook.Browser;

namespace XBook
{
    /// <summary>
    /// 阅读窗口, 以 targetFrameName 为窗体名称, 同名窗口只有一个
    /// </summary>
    public class ReaderForm : Form
    {
        public static ReaderForm Create(string targetFrameName, string targetUrl)
        {
            var form = Application.OpenForms[targetFrameName] as ReaderForm;
            if (form != null) return form;
            form = new ReaderForm { Name = targetFrameName, ClientSize = new Size(1024, 768) };
            form.Controls.Add(new CefWebBrowser(targetUrl) { Dock = DockStyle.Fill });
            return form;
        }
    }
}
