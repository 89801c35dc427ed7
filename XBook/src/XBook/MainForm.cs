/*
 * Hosts the main web page in a browser that fills the window and ties it to the rest of the
 * program. When the browser exists it is handed to the download manager. Page titles become the
 * caption. On BrowserReady the renderer is sent check_web_version and Ready is raised. Links from
 * another process arrive as WM_COPYDATA and go to the page as weblink messages.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Xilium.CefGlue;
using XBook.Browser;
using XBook.Lib;
using SplashForm = AutoUpdate.waitForm;

namespace XBook
{
    /// <summary>
    /// 主窗口: 承载 dorvilio://www/index.html, 页面第一次加载完成时触发 Ready
    /// </summary>
    public class MainForm : Form
    {
        public event EventHandler Ready;

        private readonly CefWebBrowser _browser;

        public MainForm()
        {
            // The version is shown until the page reports a title.
            Text = Program.Version;
            ClientSize = new Size(1024, 768);
            StartPosition = FormStartPosition.CenterScreen;
            _browser = new CefWebBrowser("dorvilio://www/index.html") { Dock = DockStyle.Fill };
            _browser.BrowserCreated += (sender, e) => DownloadManager.init(_browser.Browser);
            _browser.TitleChanged += (sender, e) => Text = _browser.Title;
            _browser.BrowserReady += (sender, e) =>
            {
                _browser.Browser.SendProcessMessage(CefProcessId.Renderer, CefProcessMessage.Create("check_web_version"));
                if (Ready != null) Ready(this, EventArgs.Empty);
            };
            Controls.Add(_browser);
            // Program shows this form only once the page is ready, so the browser is created now.
            IntPtr handle = _browser.Handle;
        }

        /// <summary>
        /// The CEF browser must already exist, since _browser.Browser is used without a check. The
        /// renderer gets the link as the first string argument.
        /// </summary>
        public void ProcessWeblink(string weblink)
        {
            var message = CefProcessMessage.Create("weblink");
            message.Arguments.SetString(0, weblink);
            _browser.Browser.SendProcessMessage(CefProcessId.Renderer, message);
        }

        /// <summary>
        /// 再次显示启动画面, 直到主页面下一次加载完成
        /// </summary>
        public void ShowSplash()
        {
            // Each call opens its own splash, and its handler closes only that one.
            var splash = new SplashForm();
            splash.Show();
            // Declared before it is assigned so the lambda can unsubscribe itself. It ignores the
            // change to loading and removes itself at the first change to not loading, so it acts
            // once.
            EventHandler<LoadingStateChangedEventArgs> loaded = null;
            loaded = (sender, e) =>
            {
                if (e.Loading) return;
                _browser.LoadingStateChanged -= loaded;
                splash.Close();
            };
            _browser.LoadingStateChanged += loaded;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Disposed here because the download manager was initialised with this form's browser.
            DownloadManager.dispose();
            base.OnFormClosed(e);
        }

        protected override void WndProc(ref Message m)
        {
            // Copy-data messages are consumed here and never reach the default handler. The string
            // that CrossProcess.GetString takes from the message is sent on as a weblink.
            if (m.Msg == CrossProcess.WM_COPYDATA)
            {
                ProcessWeblink(CrossProcess.GetString(m));
                return;
            }
            base.WndProc(ref m);
        }
    }
}
