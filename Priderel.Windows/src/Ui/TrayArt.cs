using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Priderel.Core;

namespace Priderel.Windows.Ui;

/// <summary>The tray icon's picture: a ring in the colour of the state round the red record dot.</summary>
public static class TrayArt
{
    /// <summary>The system's small-icon side in pixels.</summary>
    public static int Size => GetSystemMetrics(49);   // SM_CXSMICON

    /// <summary>A new icon handle; the tray icon owns it from Set on.</summary>
    public static nint Make(TrayMark mark)
    {
        var png = Png(mark, Size);
        // An icon resource may hold a PNG picture (Windows Vista on).
        return CreateIconFromResourceEx(png, png.Length, true, 0x00030000, Size, Size, 0);
    }

    public static byte[] Png(TrayMark mark, int px)
    {
        var (r, g, b) = TrayLook.Ring(mark);
        var (dr, dg, db) = TrayLook.Dot;
        var centre = new Point(px / 2.0, px / 2.0);
        var art = new DrawingVisual();
        using (var dc = art.RenderOpen())
        {
            // The ring's outer edge touches the icon's edge; a gap of an eighth lies between it and the dot.
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromRgb(r, g, b)), px / 8.0), centre, px * 7 / 16.0, px * 7 / 16.0);
            dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(dr, dg, db)), null, centre, px / 4.0, px / 4.0);
        }
        var bitmap = new RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(art);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var bytes = new MemoryStream();
        encoder.Save(bytes);
        return bytes.ToArray();
    }

    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] static extern nint CreateIconFromResourceEx(byte[] bits, int size, bool icon, int version, int width, int height, uint flags);
}
