/*
 * A WinForms control that hosts a CEF browser window as its child. The handler classes call its
 * public On* methods, which update state properties, call a virtual hook and then raise the
 * matching event. The first browser created becomes the main one, later ones are kept as popups by
 * identifier, and closing the main browser clears them. The main window is hidden until the first
 * load finishes; then it is shown and BrowserReady is raised. Resizing keeps the child window the
 * same size as the control, and Dispose closes the browser.
 */
using Xilium.CefGlue;
using XBook.Lib;
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;

namespace XBook.Browser
{
    public abstract class WebBrowserBase : Control
    {
        public WebBrowserBase()
        {
            SetStyle(ControlStyles.ContainerControl | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
                ControlStyles.FixedWidth | ControlStyles.FixedHeight | ControlStyles.StandardClick |
                ControlStyles.UserMouse | ControlStyles.StandardDoubleClick | ControlStyles.CacheText |
                ControlStyles.EnableNotifyMessage | ControlStyles.UseTextForAccessibility, false);
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor |
                ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            StartUrl = "about:blank";
            _browserSettings = new CefBrowserSettings();
        }

        [DefaultValue("about:blank")]
        public string StartUrl { get; set; }
        /// <summary>
        /// Set again for each new main browser and cleared when its first load ends. It decides
        /// when the hidden window is shown.
        /// </summary>
        private bool isFirstLoad = true;
        protected CefBrowser _browser;
        protected IntPtr _browserWindowHandle;
        protected CefBrowserSettings _browserSettings;

        /// <summary>
        /// Popups are keyed by browser identifier, entries are removed as each popup closes, and
        /// the dictionary is emptied when the main browser closes.
        /// </summary>
        private Dictionary<int, CefBrowser> _popupBrowsers = new Dictionary<int, CefBrowser>();

        public CefBrowser Browser
        {
            get { return _browser; }
        }

        public CefBrowserSettings BrowserSettings
        {
            get { return _browserSettings; }
        }

        #region Handler methods

        public event EventHandler BrowserCreated;
        public event EventHandler BrowserReady;

        /// <summary>
        /// When a main browser already exists, the new one is a popup. Dictionary.Add throws if the
        /// same identifier is reported twice.
        /// </summary>
        public void OnAfterCreated(CefBrowser browser)
        {
            if (_browser != null)
            {
                _popupBrowsers.Add(browser.Identifier, browser);
                return;
            }

            _browser = browser;
            _browserWindowHandle = _browser.GetHost().GetWindowHandle();

            // The child window is sized to the control and then hidden with SW_HIDE until
            // OnLoadingStateChange sees the first load finish.
            ResizeWindow(_browserWindowHandle, Width, Height);
            NativeMethods.ShowWindow(_browserWindowHandle, 0);

            isFirstLoad = true;

            OnBrowserCreated();
            if (BrowserCreated != null)
                BrowserCreated(this, EventArgs.Empty);
        }


        /// <summary>
        /// The current load is stopped before reloading. Without a browser this does nothing.
        /// </summary>
        public void Refresh(bool ignoreCache = false)
        {
            if(_browser!=null)
            {
                _browser.StopLoad();

                if (ignoreCache)
                {
                    _browser.ReloadIgnoreCache();
                }
                else
                {
                    _browser.Reload();
                }
            }
        }
        
        public bool ReadyClose { get; protected set; }

        /// <summary>
        /// Only records that a close was requested; LifeSpanHandler still returns false so CEF's
        /// default close goes ahead.
        /// </summary>
        public void DoClose(CefBrowser browser)
        {
            ReadyClose = true;
        }

        /// <summary>
        /// When the main browser closes, all popup entries are dropped and the main browser is
        /// disposed and cleared. When a popup closes, only its entry is removed, and browsers that
        /// are not tracked are ignored.
        /// </summary>
        public void OnBeforeClose(CefBrowser browser)
        {
            if (_browser == null) return;

            if (_browser.IsSame(browser))
            {
                _popupBrowsers.Clear();
                _browser.Dispose();
                _browser = null;
            }

            else if (_popupBrowsers.ContainsKey(browser.Identifier))
            {
                _popupBrowsers.Remove(browser.Identifier);
            }
        }
        


        #endregion

        #region Display handler

        public string Title { get; protected set; }
        public string Address { get; protected set; }
        public string Status { get; protected set; }

        public event EventHandler TitleChanged;
        public event EventHandler AddressChanged;
        public event EventHandler<StatusMessageEventArgs> StatusMessage;
        
        public void OnTitleChange(CefBrowser browser, string title)
        {
            
            // Only the main browser changes Title and raises events. For any other browser, the
            // title is written straight to its own native window caption.
            if (_browser.IsSame(browser))
            {
                this.Title = title;

                OnTitleChange();
                if (TitleChanged != null)
                    TitleChanged(this, EventArgs.Empty);
            }
            
            else
            {
                NativeMethods.SetWindowText(browser.GetHost().GetWindowHandle(), title);
            }
        }

        

        /// <summary>
        /// There is no filtering here; DisplayHandler has already limited calls to the main
        /// browser's main frame.
        /// </summary>
        public void OnAddressChange(string address)
        {
            this.Address = address;
            OnAddressChange();
            if (AddressChanged != null)
                AddressChanged(this, EventArgs.Empty);
        }

        public void OnStatusMessage(string value)
        {
            this.Status = value;
            OnStatusMessage();
            if (StatusMessage != null)
                StatusMessage(this, new StatusMessageEventArgs(value));
        }

        #endregion

        #region Load handler

        public bool IsLoading { get; protected set; }
        public bool CanGoBack { get; protected set; }
        public bool CanGoForward { get; protected set; }

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        

        public void OnLoadingStateChange(bool isLoading, bool canGoBack, bool canGoForward)
        {
            // The first time loading stops, the window is shown with SW_SHOW and BrowserReady is
            // raised once. This happens before the state properties below are updated.
            if (isFirstLoad && !isLoading)
            {
                isFirstLoad = false;
                NativeMethods.ShowWindow(_browserWindowHandle, 5);
                if (BrowserReady != null)
                    BrowserReady(this, EventArgs.Empty);
            }

            this.IsLoading = isLoading;
            this.CanGoBack = canGoBack;
            this.CanGoForward = canGoForward;

            OnLoadingStateChange();
            if (LoadingStateChanged != null)
                LoadingStateChanged(this, new LoadingStateChangedEventArgs(isLoading, canGoBack, canGoForward));
        }

        #endregion


        #region download
        public void OnDownloadComplete(string id)
        {
        }
        #endregion

        #region Base overrides

        /// <summary>
        /// Each hook runs before its matching event is raised, so a subclass override sees the new
        /// property values first.
        /// </summary>
        public virtual void OnBrowserCreated() { }
        public virtual void OnBeforeClose() { }
        public virtual void OnTitleChange() { }
        public virtual void OnAddressChange() { }
        public virtual void OnStatusMessage() { }

        /// <summary>
        /// Returning false leaves the tooltip to CEF.
        /// </summary>
        public virtual bool OnTooltip(string text)
        {
            return false;
        }

        public virtual void OnLoadingStateChange() { }


        public virtual void OnBeforeContextMenu(CefBrowser browser, CefFrame frame, CefContextMenuParams state, CefMenuModel model) {
        }

        public virtual bool OnContextMenuCommand(CefBrowser browser, CefFrame frame, CefContextMenuParams state, int commandId, CefEventFlags eventFlags) {
  
            return false;
        }

        public virtual void OnContextMenuDismissed(CefBrowser browser, CefFrame frame) {
            
        }

        public virtual void NewDownload(string url) {
        }
        #endregion
 

        /// <summary>
        /// The main browser is closed without forcing, then its host and the browser are released
        /// and the handle reset, whether or not disposing is true. After that, ResizeWindow does
        /// nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_browser != null)
            {
                    lock (this)
                    {
                        var host = _browser.GetHost();
                        host.CloseBrowser(false);
                        host.Dispose();
                        // Dispose the browser
                        _browser.Dispose();
                        _browser = null;
                        _browserWindowHandle = IntPtr.Zero;
                    }
            }
            base.Dispose(disposing);
        }


        protected override void OnResize(EventArgs e)
        {

            base.OnResize(e);

            // Resizing is skipped while the top-level form is minimized, so the child window keeps
            // its last size.
            var window = TopLevelControl as Form;
            if (window != null && window.WindowState != FormWindowState.Minimized)
            {
                ResizeWindow(_browserWindowHandle, Width, Height);
            }
        }

        /// <summary>
        /// A zero handle, before creation or after Dispose, does nothing. With NoMove and NoZOrder
        /// only the size changes, so the 0,0 position is not applied.
        /// </summary>
        protected static void ResizeWindow(IntPtr handle, int width, int height)
        {
            if (handle != IntPtr.Zero)
            {
                NativeMethods.SetWindowPos(handle, IntPtr.Zero, 0, 0, width, height,
                    SetWindowPosFlags.NoMove | SetWindowPosFlags.NoZOrder);
            }
        }
    }
}
