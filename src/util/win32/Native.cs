/*
 * Declares user32 window functions for P/Invoke: walking the window tree (parent, first child,
 * next sibling, child test), reading and moving a window's rectangle, reading its DPI, and reading
 * or setting the foreground window. The enums and RECT carry the values and layout those calls
 * take, and GetWindowRect is wrapped so callers get the rectangle as a return value.
 */
using System;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.util.win32
{
    /// <summary>
    /// The window calls of user32.
    /// </summary>
    public static class Native
    {
        public enum GetWindowCmd : uint
        {
            GW_HWNDNEXT = 2,
            GW_CHILD = 5
        }

        /// <summary>
        /// Flags lets the values be combined, so SWP_NOZORDER | SWP_NOACTIVATE | SWP_ASYNCWINDOWPOS
        /// gives 0x4014.
        /// </summary>
        [Flags]
        public enum SWP : uint
        {
            SWP_NOZORDER = 0x4,
            SWP_NOACTIVATE = 0x10,
            SWP_ASYNCWINDOWPOS = 0x4000
        }

        /// <summary>
        /// Sequential layout keeps Left, Top, Right and Bottom in the order of the native RECT the
        /// call fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public int Width => Right - Left;
            public int Height => Bottom - Top;
        }

        [DllImport("user32.dll")]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsChild(IntPtr hWndParent, IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hWnd, GetWindowCmd uCmd);

        /// <summary>
        /// The extern is private and bound through EntryPoint, so callers see only the public
        /// overload below, which takes just the handle.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        public static RECT GetWindowRect(IntPtr hWnd)
        {
            GetWindowRect(hWnd, out RECT rect);
            return rect;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SWP uFlags);

        [DllImport("user32.dll")]
        public static extern uint GetDpiForWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
