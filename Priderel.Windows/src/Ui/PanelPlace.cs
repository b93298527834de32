using System.Globalization;
using System.Runtime.InteropServices;
using Priderel.Core;
using Priderel.Windows.Native;

namespace Priderel.Windows.Ui;

/// <summary>The panel's window on the desktop, in physical pixels: its edges, a move, the displays and the nearest work area.</summary>
public static class PanelPlace
{
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hwnd, out Win32.RECT rect);

    public static void Move(nint hwnd, int x, int y) =>
        Win32.SetWindowPos(hwnd, 0, x, y, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);

    /// <summary>Each display by its number, which finds the same display again.</summary>
    public static IReadOnlyList<PanelScreen> Screens() =>
        Monitors.All().Select(m => new PanelScreen(m.Number.ToString(CultureInfo.InvariantCulture), Rect(m.Bounds))).ToList();

    /// <summary>The work area, the display less the taskbar, of the display nearest the window.</summary>
    public static AreaBarMath.Rect NearestWork(nint hwnd)
    {
        var info = new Win32.MONITORINFO { cbSize = Marshal.SizeOf<Win32.MONITORINFO>() };
        Win32.GetMonitorInfoW(Win32.MonitorFromWindow(hwnd, 2), ref info);   // MONITOR_DEFAULTTONEAREST
        return Rect(info.rcWork);
    }

    private static AreaBarMath.Rect Rect(Win32.RECT r) => new(r.Left, r.Top, r.Right, r.Bottom);
}
