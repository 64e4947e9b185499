/*
 * Wraps user32.dll window functions through P/Invoke to read titles, activate and deactivate,
 * reparent, move, minimize and restore windows by handle. The helpers pass handles straight to
 * Win32; ActivateWindow, DeactivateWindow and ResizeWindow return early on a zero handle, while
 * the other helpers pass it on. Activation here is only a WM_ACTIVATE message sent to the window,
 * not a change of the foreground window.
 */
using System.Runtime.InteropServices;
using System.Text;             
using System;

namespace CalneVio.Utils.Common
{
    public class User32API
    {
        /// <summary>
        /// Callback shape for EnumChildWindows; returning nonzero continues the enumeration and
        /// zero stops it.
        /// </summary>
        public delegate int WindowEnumProc(IntPtr hwnd, IntPtr lparam);

        private const int WM_ACTIVATE = 0x06;
        /// <summary>
        /// wParam values for WM_ACTIVATE: 1 marks the window as active, 0 as inactive.
        /// </summary>
        private static readonly IntPtr WA_ACTIVE = new IntPtr(1);
        private static readonly IntPtr WA_INACTIVE = new IntPtr(0);

        private const int SW_MINIMIZE = 2;
        private const int SW_SHOWNOACTIVATE = 4;

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool MoveWindow(IntPtr handle, int x, int y, int width, int height, bool redraw);

        [DllImport("user32.dll")]
        public static extern bool EnumChildWindows(IntPtr hwnd, WindowEnumProc func, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool SetParent(IntPtr hWnd, IntPtr hWndNewParent);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern int GetWindowTextLength(IntPtr hWnd);

        public static string GetWindowName(IntPtr handle)
        {
            // One extra slot for the terminating null: GetWindowText copies at most Capacity-1
            // characters, so a 10-character title needs capacity 11. A title that grows between
            // the two calls comes back truncated.
            StringBuilder sb = new StringBuilder(GetWindowTextLength(handle) + 1);
            GetWindowText(handle, sb, sb.Capacity);
            return sb.ToString();
        }


        /// <summary>
        /// 激活窗口
        /// </summary>
        /// <param name="handle"></param>
        public static void ActivateWindow(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                return;
            }

            // SendMessage blocks until the target window's procedure has handled the message.
            SendMessage(handle, WM_ACTIVATE, WA_ACTIVE, IntPtr.Zero);
        }

        /// <summary>
        /// 反激活窗口
        /// </summary>
        /// <param name="handle"></param>
        public static void DeactivateWindow(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                return;
            }

            SendMessage(handle, WM_ACTIVATE, WA_INACTIVE, IntPtr.Zero);
        }

        /// <summary>
        /// 设置程序的父窗口
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="hWndNewParent"></param>
        public static void SetParentWindow(IntPtr handle, IntPtr hWndNewParent)
        {
            SetParent(handle, hWndNewParent);
        }

        /// <summary>
        /// 调节程序窗口与指定宽高
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public static void ResizeWindow(IntPtr handle, int width, int height)
        {
            // Places the window at (0, 0), which is relative to the parent's client area for a
            // child window and to the screen otherwise.
            ResizeWindow(handle, 0, 0, width, height);
        }

        public static void ResizeWindow(IntPtr handle, int x, int y, int width, int height)
        {
            if (handle == IntPtr.Zero)
            {
                return;
            }

            // Passing true makes the window repaint after the move.
            MoveWindow(handle, x, y, width, height, true);
        }

        /// <summary>
        /// 最小化窗口
        /// </summary>
        /// <param name="handle"></param>
        public static void MinimizeWindow(IntPtr handle)
        {
            // SW_MINIMIZE also activates the next top-level window in the z-order.
            ShowWindow(handle, SW_MINIMIZE);
        }

        /// <summary>
        /// 恢复窗口
        /// </summary>
        /// <param name="handle"></param>
        public static void RestoreWindow(IntPtr handle)
        {
            // SW_SHOWNOACTIVATE restores the window's last size and position without activating it,
            // so focus stays where it was.
            ShowWindow(handle, SW_SHOWNOACTIVATE);
        }
    }
}
