using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Priderel.Core;
using Priderel.Windows.Capture;

namespace Priderel.Windows.Native;

/// <summary>What the app asks of Windows itself: processes and windows, sleep and shutdown, power, disk
/// space, and opening a schedule's target.</summary>
public static class WindowsShell
{
    /// <summary>The file name of a process's program ("Notepad.exe"), or "" when it cannot be read.</summary>
    public static string ProcessExe(uint pid)
    {
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == 0) return "";
        try
        {
            var buffer = new char[1024];
            var length = buffer.Length;
            return QueryFullProcessImageNameW(process, 0, buffer, ref length) ? Path.GetFileName(new string(buffer, 0, length)) : "";
        }
        finally { CloseHandle(process); }
    }

    public static bool Exists(nint hwnd) => IsWindow(hwnd);

    public static bool Minimised(nint hwnd) => IsIconic(hwnd);

    /// <summary>The window's size in pixels, or null when it cannot be read.</summary>
    public static (int Width, int Height)? WindowSize(nint hwnd) =>
        GetWindowRect(hwnd, out var r) ? (r.Right - r.Left, r.Bottom - r.Top) : null;

    /// <summary>The visible windows of other programs, topmost first. Our own stay out: they are kept
    /// out of capture, so they cover nothing in a recording.</summary>
    public static IEnumerable<(string Exe, Win32.RECT Rect)> WindowsFrontToBack()
    {
        foreach (var w in WindowList.Visible())
            if (w.ProcessId != Environment.ProcessId && GetWindowRect(w.Handle, out var r))
                yield return (ProcessExe(w.ProcessId), r);
    }

    /// <summary>The visible windows for the schedule, the program in lower case as ScheduleOpen compares
    /// it; a minimised window is not on a display.</summary>
    public static IReadOnlyList<ScheduleWindow> ScheduleWindows() => WindowList.Visible().Select(w =>
    {
        GetWindowRect(w.Handle, out var r);
        return new ScheduleWindow(w.Handle, w.Title, ProcessExe(w.ProcessId).ToLowerInvariant(),
            r.Right - r.Left, r.Bottom - r.Top, !IsIconic(w.Handle));
    }).ToList();

    /// <summary>Keeps the computer and the display awake from this thread until called with false.</summary>
    public static void KeepAwake(bool on) =>
        SetThreadExecutionState(on ? ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED : ES_CONTINUOUS);

    /// <summary>Counts as activity once: the sleep and display timers start over.</summary>
    public static void NudgeDisplay() => SetThreadExecutionState(ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);

    /// <summary>The reason Windows shows while it waits for this window before shutting down.</summary>
    public static bool BlockShutdown(nint hwnd, string reason) => ShutdownBlockReasonCreate(hwnd, reason);

    public static void UnblockShutdown(nint hwnd) => ShutdownBlockReasonDestroy(hwnd);

    /// <summary>Whether the computer runs off its battery: no charger in.</summary>
    public static bool OnBattery() => GetSystemPowerStatus(out var power) && power.ACLineStatus == 0;

    /// <summary>Whether a program takes zoommtg links, which join inside the Zoom app.</summary>
    public static bool ZoomAppInstalled() => Handler("zoommtg", ASSOCF_IS_PROTOCOL) is not null;

    /// <summary>Free bytes for this user on the folder's volume, or null when it cannot be read.</summary>
    public static long? FreeBytes(string path) => GetDiskFreeSpaceExW(path, out var free, out _, out _) ? (long)free : null;

    /// <summary>Opens a program, a file in its own program, or a link. A Zoom or Teams meeting link goes
    /// to the client app when one takes its links, otherwise to the browser. The handler is the program
    /// expected to show the window.</summary>
    public static ScheduleOpened Open(ScheduleTarget target)
    {
        string what;
        string? handler;
        if (target.AppPath is { } app)
        {
            what = app;
            handler = Path.GetFileName(app);
        }
        else if (target.Link!.IsFile)
        {
            what = target.Link.LocalPath;
            handler = Handler(Path.GetExtension(what), 0);
        }
        else
        {
            var link = ScheduleOpen.ZoomAppUrl(target.Link) ?? ScheduleOpen.TeamsAppUrl(target.Link);
            if (link is null || Handler(link.Scheme, ASSOCF_IS_PROTOCOL) is null) link = target.Link;
            what = link.OriginalString;
            handler = Handler(link.Scheme, ASSOCF_IS_PROTOCOL);
        }
        try
        {
            Process.Start(new ProcessStartInfo(what) { UseShellExecute = true })?.Dispose();
            return new ScheduleOpened(true, handler);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            return new ScheduleOpened(false, handler);
        }
    }

    // The file name of the program Windows opens an extension or a link scheme with, or null.
    static string? Handler(string assoc, uint flags)
    {
        var buffer = new char[1024];
        var length = (uint)buffer.Length;
        return AssocQueryStringW(flags, ASSOCSTR_EXECUTABLE, assoc, null, buffer, ref length) == 0
            ? Path.GetFileName(new string(buffer).TrimEnd('\0')) : null;
    }

    const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    const uint ES_SYSTEM_REQUIRED = 0x1, ES_DISPLAY_REQUIRED = 0x2, ES_CONTINUOUS = 0x80000000;
    const uint ASSOCF_IS_PROTOCOL = 0x1000, ASSOCSTR_EXECUTABLE = 2;

    struct SYSTEM_POWER_STATUS { public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag; public int BatteryLifeTime, BatteryFullLifeTime; }

    [DllImport("kernel32.dll")] static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageNameW(nint process, uint flags, [Out] char[] name, ref int size);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint handle);
    [DllImport("user32.dll")] static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint hwnd, out Win32.RECT rect);
    [DllImport("kernel32.dll")] static extern uint SetThreadExecutionState(uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool ShutdownBlockReasonCreate(nint hwnd, string reason);
    [DllImport("user32.dll")] static extern bool ShutdownBlockReasonDestroy(nint hwnd);
    [DllImport("kernel32.dll")] static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool GetDiskFreeSpaceExW(string path, out ulong freeToCaller, out ulong total, out ulong free);
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)] static extern int AssocQueryStringW(uint flags, uint str, string assoc, string? extra, [Out] char[] result, ref uint length);
}
