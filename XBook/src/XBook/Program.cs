using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xilium.CefGlue;
using XBook.Browser.Local;
using XBook.Lib;
using SplashForm = AutoUpdate.waitForm;

namespace XBook
{
    static class Program
    {
        public static Mutex RunOnce;

        public static string Version = "dorvilio " + Application.ProductVersion;
        // [STAThread] 表示你的Windows窗体应用程序的GUI线程中使用的单线程单元模型
        [STAThread]
        static int Main(string[] args)
        {
            var app = new Browser.Local.App();
            var mainArgs = new CefMainArgs(args);

            string weblink = null;

            // 处理网页内部链接
            if (args.Length > 0)
            {
                if(args.Length == 2 && args[0] == "-fromlink")
                {
                    weblink = Uri.UnescapeDataString(args[1].Trim('/'));
                    if(weblink.StartsWith("ixvario://"))
                    {
                        weblink = weblink.Substring(10);
                    }
                }
                else
                {
                    // 因为Subprocess是一个进程, 这个判断是用来执行进程的.
                    // The child process should perform the same initialization steps.
                    var exitCode = CefRuntime.ExecuteProcess(mainArgs, app, IntPtr.Zero);
                    if (exitCode != -1) return exitCode;
                }
            }

            // 用互斥量检测是否重复启动
            bool createdNew;
            RunOnce = new Mutex(true, "XBook", out createdNew);

            if (createdNew)
            {
                RunOnce.ReleaseMutex();
                // 加载进来, 让Process运行. 如果没有这步是不运行出来窗体的
                try
                {
                    CefRuntime.Load();
                }
                catch (DllNotFoundException ex)
                {
                    MessageBox.Show(
                        ex.Message, "Error!", MessageBoxButtons.OK, MessageBoxIcon.Stop
                        );
                    return 1;
                }
                catch (CefRuntimeException ex)
                {
                    MessageBox.Show(
                        ex.Message,
                        "Error!", MessageBoxButtons.OK, MessageBoxIcon.Stop
                        );
                    return 2;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        ex.ToString(),
                        "Error!", MessageBoxButtons.OK, MessageBoxIcon.Stop
                        );
                    return 3;
                }

                // 开启多线程支持
                ServicePointManager.DefaultConnectionLimit = 500;
                // 启用视觉样式
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // 升级
                var upgradeInfo = FileSystem.CombineAppPath("upgrade.pak");
                if (File.Exists(upgradeInfo)) Application.Run(new UpgradeForm(upgradeInfo));

                // 显示启动画面
                var splash = new SplashForm();
                splash.Show();

                // 每天执行一次升级检查 的频率
                DateTime lastCheckTime = DateTime.MinValue.ToUniversalTime();
                var checkInfo = FileSystem.CombineDataPath("chkver");
                if (File.Exists(checkInfo)) lastCheckTime = File.GetLastWriteTimeUtc(checkInfo);

                // 检查是否需要升级
                if (lastCheckTime.Date < DateTime.UtcNow.Date)
                {
                    File.WriteAllText(checkInfo, DateTime.UtcNow.Ticks.ToString());
                    if (File.Exists("autoupdate.exe")) Process.Start("autoupdate.exe");
                }

                var settings = new CefSettings()
                {
                    UserAgent = Version,
                    SingleProcess = false,
                    MultiThreadedMessageLoop = true,
                    LogSeverity = CefLogSeverity.Disable,
                    LogFile = "log.txt",
                    Locale = "zh-CN",
                    ResourcesDirPath = FileSystem.AppPath,
                    CachePath = FileSystem.CachePath,
#if DEBUG
                    RemoteDebuggingPort = 65432,
#endif
                };

                // CEF 开始运行, 并会调用上面定义好的委托
                CefRuntime.Initialize(mainArgs, settings, app, IntPtr.Zero);

                // 必须先要先设以后才可以访问
                CefRuntime.RegisterSchemeHandlerFactory("dorvilio", string.Empty, new SchemeHandlerFactory());

                CefRuntime.AddCrossOriginWhitelistEntry("dorvilio" + "://" + "www", "http", string.Empty, true);

                if (!settings.MultiThreadedMessageLoop)
                {
                    Application.Idle += delegate { CefRuntime.DoMessageLoopWork(); };
                }


                // 窗口的消息循环
                var context = new ApplicationContext();
                var main = new MainForm();

                // 处理企图在插件窗口初始化前激活事件
                EventHandler eh = null;
                eh = (sender, e) =>
                {
                    if (context.MainForm == null)
                    {
                        main.Ready -= eh;
                        context.MainForm = main;

                        splash.Close();
                        main.Show();

                        if (!string.IsNullOrWhiteSpace(weblink))
                        {
                            main.ProcessWeblink(weblink);
                        }
                    }
                };

                // 处理获取前台焦点的状况
                main.Ready += eh;

                Application.Run(context);

                // 卸载环境
                CefRuntime.Shutdown();
            }
            else
            {
                Process current = Process.GetCurrentProcess();
                foreach (Process process in Process.GetProcessesByName(current.ProcessName))
                {
                    if (process.Id != current.Id)
                    {
                        if (process.MainWindowHandle != IntPtr.Zero)
                        {
                            //判断是否最小化的进程，如果是最小化 则恢复  
                            if (IsIconic(process.MainWindowHandle))
                            {
                                ShowWindowAsync(process.MainWindowHandle, SW_RESTORE);
                            }
                            //激活对应实例窗口  
                            SetForegroundWindow(process.MainWindowHandle);

                            if (!string.IsNullOrWhiteSpace(weblink))
                            {
                                CrossProcess.SendData(process.MainWindowHandle, weblink);
                            }
                        }
                        process.Close();
                        process.Dispose();
                    }
                }

                current.Close();
                current.Dispose();
            }
            return 0;
        }

        const int SW_RESTORE = 9;

        //激活对应进程窗口  
        [DllImport("User32.dll", EntryPoint = "ShowWindowAsync")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);
        [DllImport("User32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("User32.dll", EntryPoint = "IsIconic")]
        private static extern bool IsIconic(IntPtr hWnd);
    }
}
