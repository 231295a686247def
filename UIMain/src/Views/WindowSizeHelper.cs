using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace UIMain.Views
{
    /// <summary>
    /// Minimize, maximize and restore for the shell, which draws its own title bar
    /// (WindowStyle None). Such a window would cover the taskbar when maximized, so
    /// AddMaximizeHook answers WM_GETMINMAXINFO with the work area of the monitor the window is on.
    /// </summary>
    internal static class WindowSizeHelper
    {
        private const int WM_GETMINMAXINFO = 0x0024;
        private const uint MONITOR_DEFAULTTONEAREST = 0x00000002;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        public static void Minimize(Window window) => window.WindowState = WindowState.Minimized;

        public static void Maximize(Window window) => window.WindowState = WindowState.Maximized;

        public static void Restore(Window window) => window.WindowState = WindowState.Normal;

        /// <summary>Call once the window has a handle (OnSourceInitialized).</summary>
        public static void AddMaximizeHook(Window window)
        {
            var handle = new WindowInteropHelper(window).Handle;
            // If no HwndSource exists for the handle, no hook is added and nothing reports it;
            // maximizing then covers the taskbar.
            HwndSource.FromHwnd(handle)?.AddHook(WindowProc);
        }

        private static IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // All other messages pass on unhandled.
            if (msg != WM_GETMINMAXINFO)
                return IntPtr.Zero;

            // Nearest, so a window straddling two monitors or lying off screen still gets one.
            IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            // Returning without setting handled leaves the default maximize size in place.
            if (monitor == IntPtr.Zero)
                return IntPtr.Zero;

            // GetMonitorInfo reads cbSize to know which structure it is given, so it must be set
            // before the call.
            var monitorInfo = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(monitor, ref monitorInfo))
                return IntPtr.Zero;

            // Positions are relative to the monitor's own origin.
            var info = Marshal.PtrToStructure<MINMAXINFO>(lParam);
            RECT work = monitorInfo.rcWork;
            RECT area = monitorInfo.rcMonitor;
            // Example: a monitor at origin 1920,0 that is 1920 wide, with a 40 px taskbar on its
            // left, has rcWork.Left 1960. That gives position X 40 and size X 1880.
            info.ptMaxPosition.X = work.Left - area.Left;
            info.ptMaxPosition.Y = work.Top - area.Top;
            info.ptMaxSize.X = work.Right - work.Left;
            info.ptMaxSize.Y = work.Bottom - work.Top;
            Marshal.StructureToPtr(info, lParam, true);
            handled = true;
            return IntPtr.Zero;
        }
    }
}
