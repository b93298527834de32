using System.IO;
using System.Runtime.InteropServices;

namespace Priderel.Windows.Native;

/// <summary>The camera-shutter click, embedded as the resource shutter.wav.</summary>
public static class ShutterSound
{
    // PlaySound reads the clip after the call returns, so it lives in memory that never moves.
    static readonly nint clip = Load();

    /// <summary>The embedded clip, or null when it is missing.</summary>
    public static byte[]? Bytes()
    {
        using var stream = typeof(ShutterSound).Assembly.GetManifestResourceStream("shutter.wav");
        if (stream is null) return null;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>Starts the click without waiting for it; false when Windows did not take it.</summary>
    public static bool Play() => clip != 0 && PlaySoundW(clip, 0, SND_ASYNC | SND_NODEFAULT | SND_MEMORY);

    static nint Load()
    {
        if (Bytes() is not { } bytes) return 0;
        var memory = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, memory, bytes.Length);
        return memory;
    }

    const uint SND_ASYNC = 0x1, SND_NODEFAULT = 0x2, SND_MEMORY = 0x4;

    [DllImport("winmm.dll")] static extern bool PlaySoundW(nint sound, nint module, uint flags);
}
