/*
 * Win32 entry points from user32 and shcore, plus small wrappers that turn them into values the
 * window code can use: the sizing-frame thickness at a DPI, a system command, taskbar flashing,
 * the DPI of the monitor under a point and a window's screen rectangle. The structs use sequential
 * layout so their fields reach native code in declaration order. The two registered messages are
 * ids Windows hands out per name, so every process that registers the same name gets the same
 * number.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace VelnoRa
{
    static class NativeMethods
    {
        /// <summary>
        /// Posted by a second launch to bring the running window forward.
        /// </summary>
        public static readonly int ActivateMessage = (int)RegisterWindowMessage("VelnoRa.Activate");
        /// <summary>
        /// Explorer's announcement that the taskbar button exists (again).
        /// </summary>
        public static readonly int TaskbarButtonCreated = (int)RegisterWindowMessage("TaskbarButtonCreated");

        /// <summary>
        /// Holds edges, not a size: right and bottom are coordinates, which is why WindowRect
        /// converts it with FromLTRB.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left, top, right, bottom;
        }

        /// <summary>
        /// Mirrors the structure Windows passes with WM_NCCALCSIZE; rgrc0 must stay first, as
        /// native code reads the fields by position.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NCCALCSIZE_PARAMS
        {
            public RECT rgrc0, rgrc1, rgrc2;
            public IntPtr lppos;
        }

        /// <summary>
        /// GetWindowPlacement fails unless length is set to the size of this struct before the
        /// call; System.Drawing.Point is two ints, matching the native POINT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPLACEMENT
        {
            public int length, flags, showCmd;
            public Point ptMinPosition, ptMaxPosition;
            public RECT rcNormalPosition;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct FLASHWINFO
        {
            public int cbSize;
            public IntPtr hwnd;
            public int dwFlags, uCount, dwTimeout;
        }

        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool IsZoomed(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, int flags);
        [DllImport("user32.dll")] public static extern bool GetWindowPlacement(IntPtr hwnd, ref WINDOWPLACEMENT placement);
        [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] public static extern bool DestroyIcon(IntPtr icon);
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterWindowMessage(string name);
        [DllImport("user32.dll")] static extern int GetSystemMetricsForDpi(int index, uint dpi);
        [DllImport("user32.dll")] static extern bool FlashWindowEx(ref FLASHWINFO info);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(Point pt, int flags);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);

        /// <summary>
        /// The sizing frame at this DPI: SM_CXFRAME plus SM_CXPADDEDBORDER.
        /// </summary>
        public static int FrameThickness(int dpi)
        {
            // Both metrics are asked for at the given dpi rather than the system DPI, so the
            // thickness grows on a high-DPI monitor.
            return GetSystemMetricsForDpi(32 /* SM_CXFRAME */, (uint)dpi) + GetSystemMetricsForDpi(92 /* SM_CXPADDEDBORDER */, (uint)dpi);
        }

        public static void SysCommand(IntPtr hwnd, int command)
        {
            // SendMessage waits until the window procedure has handled the command; the command
            // goes in wParam and lParam stays zero.
            SendMessage(hwnd, 0x0112 /* WM_SYSCOMMAND */, (IntPtr)command, IntPtr.Zero);
        }

        public static void Flash(IntPtr hwnd)
        {
            FLASHWINFO info = new FLASHWINFO
            {
                cbSize = Marshal.SizeOf(typeof(FLASHWINFO)),
                hwnd = hwnd,
                dwFlags = 0x3 | 0xC,            // FLASHW_ALL | FLASHW_TIMERNOFG: until the window comes forward
            };
            // uCount and dwTimeout stay 0: the count does not matter with FLASHW_TIMERNOFG, and a
            // zero timeout flashes at the cursor blink rate.
            FlashWindowEx(ref info);
        }

        public static int DpiAt(Point screenPoint)
        {
            // The nearest monitor is taken, so a point that lies off every screen still gets a
            // DPI.
            IntPtr monitor = MonitorFromPoint(screenPoint, 2 /* MONITOR_DEFAULTTONEAREST */);
            uint x, y;
            // Any failure HRESULT falls back to 96, the 100% scale; only the horizontal value is
            // used, as the effective DPI is the same both ways.
            return GetDpiForMonitor(monitor, 0 /* MDT_EFFECTIVE_DPI */, out x, out y) == 0 ? (int)x : 96;
        }

        public static Rectangle WindowRect(IntPtr hwnd)
        {
            RECT r;
            GetWindowRect(hwnd, out r);
            // Turns edges into a Rectangle: left 100 and right 900 give Width 800.
            return Rectangle.FromLTRB(r.left, r.top, r.right, r.bottom);
        }
    }
}
