namespace Priderel.Windows.Native;

/// <summary>A monitor: its handle, its number as the app shows it ("Ekraan 1") and its bounds on the
/// desktop in physical pixels.</summary>
public sealed record MonitorInfo(nint Handle, int Number, Win32.RECT Bounds)
{
    public int Width => Bounds.Right - Bounds.Left;
    public int Height => Bounds.Bottom - Bounds.Top;
}
