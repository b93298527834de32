using System.Runtime.InteropServices;
using Priderel.Windows.Native;
using Windows.Graphics.Capture;

namespace Priderel.Windows.Capture;

/// <summary>What is captured: a window, a whole monitor, or an area of a monitor in that monitor's own pixels.</summary>
public sealed class CaptureTarget
{
    private CaptureTarget(nint window, nint monitor, Win32.RECT? area) { Window = window; Monitor = monitor; Area = area; }

    /// <summary>0 for a monitor or an area.</summary>
    public nint Window { get; }
    /// <summary>0 for a window.</summary>
    public nint Monitor { get; }
    public Win32.RECT? Area { get; }

    public static CaptureTarget ForWindow(nint window) => new(window, 0, null);
    public static CaptureTarget ForMonitor(nint monitor) => new(0, monitor, null);
    public static CaptureTarget ForArea(nint monitor, Win32.RECT area) => new(0, monitor, area);
    /// <summary>The desktop's origin lies on the primary monitor (MONITOR_DEFAULTTOPRIMARY = 1).</summary>
    public static CaptureTarget PrimaryMonitor() => ForMonitor(Win32.MonitorFromPoint(default, 1));

    /// <summary>The window's item, or the monitor's: an area is cut from the monitor's picture.</summary>
    public GraphicsCaptureItem CreateItem()
    {
        var interop = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
        var iid = ItemIid;
        var item = Window != 0 ? interop.CreateForWindow(Window, ref iid) : interop.CreateForMonitor(Monitor, ref iid);
        try { return GraphicsCaptureItem.FromAbi(item); }
        finally { Marshal.Release(item); }
    }

    public uint WindowProcessId()
    {
        Win32.GetWindowThreadProcessId(Window, out var pid);
        return pid;
    }

    /// <summary>IGraphicsCaptureItem.</summary>
    private static readonly Guid ItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow([In] nint window, [In] ref Guid iid);
        nint CreateForMonitor([In] nint monitor, [In] ref Guid iid);
    }
}
