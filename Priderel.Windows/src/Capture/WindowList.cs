using Priderel.Windows.Native;

namespace Priderel.Windows.Capture;

/// <summary>The windows worth filming, with their processes.</summary>
public static class WindowList
{
    private const int DWMWA_CLOAKED = 14;

    // A window qualifies when it is visible, has a title and is not cloaked; the shell's own window stays out.
    public static IReadOnlyList<Entry> Visible()
    {
        var found = new List<Entry>();
        var shell = Win32.GetShellWindow();
        Win32.EnumWindows((handle, unused) =>
        {
            // Returning true keeps the enumeration going. Every rejected window returns true too,
            // because returning false would end the walk.
            if (handle == shell || !Win32.IsWindowVisible(handle)) return true;
            var length = Win32.GetWindowTextLengthW(handle);
            if (length == 0) return true; // no title, nothing to choose it by
            // Cloaked: there, visibly, and mute.
            if (Win32.DwmGetWindowAttribute(handle, DWMWA_CLOAKED, out var cloaked, sizeof(int)) == 0
                && cloaked != 0) return true;
            // One extra slot for the terminating null that GetWindowTextW writes within the given
            // count. The string keeps only length characters.
            var buffer = new char[length + 1];
            Win32.GetWindowTextW(handle, buffer, buffer.Length);
            Win32.GetWindowThreadProcessId(handle, out var processId);
            found.Add(new Entry(handle, new string(buffer, 0, length), processId)); // Z-order, front first
            return true;
        }, 0);
        return found;
    }

    public sealed record Entry(nint Handle, string Title, uint ProcessId);
}
