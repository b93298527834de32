using System.Runtime.InteropServices;

namespace Priderel.Windows.Native;

/// <summary>The monitors of the desktop.</summary>
public static class Monitors
{
    /// <summary>The primary monitor is number 1 and the rest follow left to right, so a saved number finds
    /// the same monitor again.</summary>
    public static IReadOnlyList<MonitorInfo> All()
    {
        var found = new List<(nint Handle, Win32.MONITORINFO Info)>();
        EnumDisplayMonitors(0, 0, (handle, _, _, _) =>
        {
            var info = new Win32.MONITORINFO { cbSize = Marshal.SizeOf<Win32.MONITORINFO>() };
            if (Win32.GetMonitorInfoW(handle, ref info)) found.Add((handle, info));
            return true;
        }, 0);
        return found.OrderByDescending(m => (m.Info.dwFlags & MONITORINFOF_PRIMARY) != 0)
            .ThenBy(m => m.Info.rcMonitor.Left).ThenBy(m => m.Info.rcMonitor.Top)
            .Select((m, i) => new MonitorInfo(m.Handle, i + 1, m.Info.rcMonitor)).ToList();
    }

    const uint MONITORINFOF_PRIMARY = 1;

    delegate bool MonitorEnumProc(nint monitor, nint hdc, nint rect, nint data);

    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);
}
