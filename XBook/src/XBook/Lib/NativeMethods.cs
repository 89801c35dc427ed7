/*
 * Declares the user32 calls used to show, retitle and place native windows, and the SetWindowPos
 * flags passed with them.
 */
using System;
using System.Runtime.InteropServices;

namespace XBook.Lib
{
    /// <summary>
    /// Flags combine with |. For example, NoMove | NoZOrder (0x0006) changes only the size,
    /// ignoring X, Y and hWndInsertAfter.
    /// </summary>
    [Flags]
    public enum SetWindowPosFlags : uint
    {
        NoMove = 0x0002,
        NoZOrder = 0x0004,
    }

    /// <summary>
    /// user32 调用 (WebBrowserBase 用于浏览器窗口)
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Unicode marshals the title as UTF-16 and binds to SetWindowTextW.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SetWindowText(IntPtr hWnd, string lpString);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, SetWindowPosFlags uFlags);
    }
}
