using System.Windows;
using System.Windows.Interop;

namespace Priderel.Windows.Native;

/// <summary>The app's own windows stay out of every screen capture, its own recordings included
/// (WDA_EXCLUDEFROMCAPTURE).</summary>
public static class OwnWindows
{
    /// <summary>At once when the window has its handle, otherwise as soon as it gets one, before its first frame.</summary>
    public static void KeepOutOfCapture(Window window)
    {
        if (new WindowInteropHelper(window).Handle != 0) Apply(window);
        else window.SourceInitialized += (_, _) => Apply(window);
    }

    /// <summary>Sets the exclusion on the window's handle (again); a window without one is left as it is.</summary>
    public static void Apply(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd != 0) Win32.SetWindowDisplayAffinity(hwnd, Win32.WDA_EXCLUDEFROMCAPTURE);
    }
}
