using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Priderel.Windows.Native;

/// <summary>The picture Explorer shows for a file, from the shell's own thumbnail cache.</summary>
public static class ShellThumbnail
{
    /// <summary>Fitted into width × height; null when the shell has no thumbnail for the file (a sound file,
    /// a broken video). Frozen, so the worker thread that asks can hand it to the window's thread.</summary>
    public static BitmapSource? Get(string path, int width, int height)
    {
        var iid = typeof(IShellItemImageFactory).GUID;
        if (SHCreateItemFromParsingName(path, 0, ref iid, out var factory) != 0) return null;
        try
        {
            if (factory.GetImage(new SIZE { cx = width, cy = height }, SIIGBF_THUMBNAILONLY, out var bitmap) != 0) return null;
            try
            {
                var picture = Imaging.CreateBitmapSourceFromHBitmap(bitmap, 0, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                picture.Freeze();
                return picture;
            }
            finally { DeleteObject(bitmap); }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }

    const int SIIGBF_THUMBNAILONLY = 0x08;

    [StructLayout(LayoutKind.Sequential)]
    struct SIZE { public int cx, cy; }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(SIZE size, int flags, out nint bitmap);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHCreateItemFromParsingName(string path, nint bindContext, ref Guid iid, out IShellItemImageFactory item);

    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint handle);
}
