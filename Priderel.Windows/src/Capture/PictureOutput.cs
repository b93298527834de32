using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using Priderel.Windows.Encoding;
using Priderel.Windows.Native;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using WinRT;

namespace Priderel.Windows.Capture;

/// <summary>The still as the fan will have it: PNG or JPG as chosen, decoded once, copied from the decoded picture.</summary>
public static class PictureOutput
{
    /// <summary>Capture-time rendering: the PNG bytes as the chosen format's file bytes (PNG passes through).</summary>
    public static byte[] Encode(byte[] png, Core.PictureFormat format)
    {
        if (format == Core.PictureFormat.Png) return png;
        var decoded = Decode(png);
        // JPEG carries no alpha, so other formats are first converted to 24-bit BGR.
        var bgr = decoded.Format == PixelFormats.Bgr24 ? decoded : new FormatConvertedBitmap(decoded, PixelFormats.Bgr24, null, 0);
        var encoder = new JpegBitmapEncoder { QualityLevel = Core.FileNames.JpegQuality };
        encoder.Frames.Add(BitmapFrame.Create(bgr));
        using var bytes = new MemoryStream();
        encoder.Save(bytes);
        return bytes.ToArray();
    }

    /// <summary>Picture bytes to a frozen frame, pixel format kept, loaded at once.</summary>
    public static BitmapSource Decode(byte[] png)
    {
        using var stream = new MemoryStream(png);
        // OnLoad decodes everything now, before the using block closes the stream. Freezing lets
        // other threads use the frame.
        var decoded = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        decoded.Freeze();
        return decoded;
    }

    /// <summary>Thumbnail rendering: the same picture decoded 192 pixels wide, frozen.</summary>
    public static BitmapSource Thumbnail(byte[] png)
    {
        var scaled = new BitmapImage();
        scaled.BeginInit();
        scaled.CacheOption = BitmapCacheOption.OnLoad; // so the stream can go
        // Only the width is set, so the height keeps the aspect ratio; for example, 1920×1080
        // decodes as 192×108.
        scaled.DecodePixelWidth = 192;
        scaled.StreamSource = new MemoryStream(png);
        scaled.EndInit();
        scaled.Freeze();
        return scaled;
    }

    /// <summary>Picture and file path published together, for pasting into an editor or a folder. Clipboard writes take retries.</summary>
    public static bool Copy(BitmapSource image, string path)
    {
        // Both formats sit in one data object, so a paste target takes whichever it understands.
        var data = new DataObject();
        data.SetImage(image);
        data.SetFileDropList(new StringCollection { path });
        // At most five tries, 50 ms apart, after which false is returned. WPF's Clipboard needs an
        // STA thread.
        for (var tries = 0; tries < 5; tries++)
        {
            try { Clipboard.SetDataObject(data, copy: true); return true; }
            catch (System.Runtime.InteropServices.COMException) { Thread.Sleep(50); } // clipboard in use
            catch (System.Runtime.InteropServices.ExternalException) { Thread.Sleep(50); }
        }
        return false;
    }
}

/// <summary>A GPU video frame handed from capture to the encoder; ownership passes with it.</summary>
public sealed class TextureFrame(ID3D11Texture2D texture) : Core.IVideoFrame
{
    public ID3D11Texture2D Texture { get; } = texture;
    public void Dispose() => Texture.Dispose();
    /// <summary>
    /// This is a second reference to the same GPU texture, not a pixel copy. Each frame releases
    /// only its own reference.
    /// </summary>
    public Core.IVideoFrame Share() => new TextureFrame(Texture.QueryInterface<ID3D11Texture2D>());
}

/// <summary>
/// Window or display capture into a fresh GPU texture per frame, cropped on the GPU to the target's area;
/// the last picture is sent again while nothing changes.
/// </summary>
public sealed class ScreenCapture : IVideoFeed
{
    private readonly D3DContext d3d;
    private readonly CaptureTarget target;
    private readonly GraphicsCaptureItem item;
    private readonly Direct3D11CaptureFramePool pool;
    private readonly GraphicsCaptureSession session;
    private SizeInt32 poolSize;
    private readonly long frameInterval;
    private System.Threading.Timer? repeat;
    // Guards the last picture and its send time between the frame callback, the repeat timer and Dispose.
    private readonly Lock repeatGate = new();
    private ID3D11Texture2D? lastPicture;
    private long lastEmit;
    private long repeated;
    private int repeating; // the repeat timer is its own thread: overlap skips, never piles up
    private bool disposed;

    public long RepeatedFrames => Interlocked.Read(ref repeated);

    public ScreenCapture(D3DContext d3d, CaptureTarget target, bool showCursor, int fps = 30)
    {
        this.d3d = d3d;
        this.target = target;
        // The interval is in 100 ns ticks; for example, 30 fps gives 333,333. Max guards against a
        // zero or negative fps.
        frameInterval = Core.Units.PerSecond / Math.Max(1, fps);
        item = target.CreateItem();
        poolSize = item.Size;
        // The area's size, or the whole item, is fixed here for the feed's lifetime.
        Width = Even(target.Area?.Right - target.Area?.Left ?? poolSize.Width);
        Height = Even(target.Area?.Bottom - target.Area?.Top ?? poolSize.Height);
        // With a free-threaded pool, FrameArrived runs on a worker thread, alongside the repeat
        // timer.
        pool = Direct3D11CaptureFramePool.CreateFreeThreaded(d3d.WinRtDevice,
            DirectXPixelFormat.B8G8R8A8UIntNormalized, numberOfBuffers: 2, poolSize);
        pool.FrameArrived += OnFrame;
        session = pool.CreateCaptureSession(item);
        session.IsCursorCaptureEnabled = showCursor;
        // Windows draws a coloured border around captured content. Turn it off where the platform lets us.
        try { session.IsBorderRequired = false; }
        catch (Exception ex) when (ex is NotSupportedException or InvalidCastException or UnauthorizedAccessException or COMException) { }
        item.Closed += (_, _) => Closed?.Invoke();
    }

    public int Width { get; }
    public int Height { get; }
    public event Action<TextureFrame, long>? Frame;
    public event Action? Closed;

    // Rounded down to even, at least 2.
    private static int Even(int v) => Math.Max(2, v & ~1);

    /// <summary>
    /// The origin goes unused here, because frames carry the capture's own system-relative time.
    /// </summary>
    void IVideoFeed.Start(long origin) => Start();

    public void Start()
    {
        session.StartCapture();
        // The capture ships nothing while the pixels are unchanged, and a still recording must still deliver
        // its frames: the timer sends the last picture again once a frame interval has passed, stamped host-now.
        var tick = (int)Math.Max(1, frameInterval / 20_000);
        repeat = new System.Threading.Timer(_ => OnRepeat(), null, tick, tick);
    }

    private void OnRepeat()
    {
        if (Interlocked.Exchange(ref repeating, 1) == 1) return;
        try
        {
            ID3D11Texture2D copy;
            var now = HostClock.Now();
            lock (repeatGate)
            {
                // A tick passes once the last send is at least the interval minus 2 ms (20,000
                // ticks) old, so a slightly early timer still repeats. At 30 fps, that is 31.3 ms.
                if (disposed || lastPicture is null || now - lastEmit < frameInterval - 20_000)
                    return;
                // This adds a reference to the same texture. lastPicture keeps its own, and the
                // frame takes the new one.
                copy = lastPicture.QueryInterface<ID3D11Texture2D>();
                lastEmit = now;
            }
            // The handler is read once, so a handler removed in between cannot turn into a null
            // call.
            var sink = Frame;
            if (sink is not null)
            {
                Interlocked.Increment(ref repeated);
                sink(new TextureFrame(copy), now);
            }
            else copy.Dispose();
        }
        finally { Volatile.Write(ref repeating, 0); }
    }

    private void OnFrame(Direct3D11CaptureFramePool sender, object? args)
    {
        // Disposing the frame returns its buffer to the pool of two.
        using var captured = sender.TryGetNextFrame();
        if (captured is null) return; // moments of shutdown
        var arrived = captured.SystemRelativeTime.Ticks; // host timebase
        var access = captured.Surface.As<Native.IDirect3DDxgiInterfaceAccess>();
        var iid = typeof(ID3D11Texture2D).GUID;
        var source = new ID3D11Texture2D(access.GetInterface(ref iid));
        try
        {
            // Each frame gets its own new texture because the receiver owns the frame once it is
            // sent. A single reused texture would be overwritten while still being read.
            var dest = d3d.CreateFrameTexture(Width, Height);
            // The target's area (or the whole frame) into the frame texture, clipped to the captured content.
            var area = target.Area;
            var left = area?.Left ?? 0;
            var top = area?.Top ?? 0;
            // Box right and bottom are exclusive and are clipped to the current content. For
            // example, with the area at left 100, 800 wide, and content 600 wide, right becomes
            // 600 and only 500 columns are copied.
            var region = new Box(left, top, 0,
                Math.Min(left + Width, captured.ContentSize.Width),
                Math.Min(top + Height, captured.ContentSize.Height), 1);
            // If the area lies wholly outside the content, the box is empty and the copy is
            // skipped.
            if (region.Right > region.Left && region.Bottom > region.Top)
                d3d.Immediate.CopySubresourceRegion(dest, 0, 0, 0, 0, source, 0, region);
            // The pool is resized only after this frame is copied. Width and Height stay as set at
            // construction, so a resized window is cropped to them.
            if (captured.ContentSize.Width != poolSize.Width || captured.ContentSize.Height != poolSize.Height)
            {
                poolSize = captured.ContentSize;
                pool.Recreate(d3d.WinRtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, numberOfBuffers: 2, poolSize);
            }
            // Kept for the repeats; once disposed, the feed takes no new picture.
            lock (repeatGate)
            {
                if (disposed) { dest.Dispose(); return; }
                lastPicture?.Dispose();
                lastPicture = dest.QueryInterface<ID3D11Texture2D>();
                // Max keeps a repeat stamped host-now from being moved back by an earlier arrival
                // time.
                lastEmit = Math.Max(lastEmit, arrived); // our own pacing says when we sent last
            }
            var sink = Frame;
            if (sink is not null) sink(new TextureFrame(dest), arrived);
            else dest.Dispose();
        }
        finally { source.Dispose(); } // the captured surface, not our texture
    }

    public void Dispose()
    {
        // Timer.Dispose does not wait for a running callback. A callback still running meets the
        // disposed flag under the lock.
        repeat?.Dispose();
        lock (repeatGate)
        {
            disposed = true;
            lastPicture?.Dispose();
            lastPicture = null;
        }
        // The handler comes off before the pool goes. A callback already running finds disposed
        // set and drops its texture.
        pool.FrameArrived -= OnFrame;
        session.Dispose();
        pool.Dispose();
    }
}

/// <summary>
/// One still picture from any target: a short capture session, first frame encoded to PNG via WIC,
/// the session closed again. No recorder to ask - this is taking a photo, not taking a recording.
/// </summary>
public static class StillCapture
{
    public static Task<byte[]> PngAsync(CaptureTarget target, int timeoutMs = 4000) => Task.Run(async () =>
    {
        // The window may have closed or been minimised between choice and click: said at once, named for what happened.
        if (target.Window != 0)
        {
            if (!WindowsShell.Exists(target.Window)) throw new Core.SeriesCaptureException(Core.SeriesCaptureFailure.WindowGone, "window closed");
            if (WindowsShell.Minimised(target.Window)) throw new Core.SeriesCaptureException(Core.SeriesCaptureFailure.WindowMinimised, "window minimised");
        }
        MediaFoundationRuntime.Start();
        using var d3d = new D3DContext();
        // With asynchronous continuations, the awaiting code never runs inline inside TrySetResult
        // on the capture callback thread.
        var got = new TaskCompletionSource<TextureFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (var capture = new ScreenCapture(d3d, target, showCursor: false))
        {
            // Only the first frame wins. Later frames, repeats included, fail TrySetResult and are
            // disposed here.
            capture.Frame += (frame, _) => { if (!got.TrySetResult(frame)) frame.Dispose(); };
            capture.Start();
            if (await Task.WhenAny(got.Task, Task.Delay(timeoutMs)) != got.Task)
            {
                // After cancelling, any late frame fails TrySetResult and is released. Leaving the
                // using block stops the capture.
                got.TrySetCanceled();
                // No picture in time: the window gone, or else taken as minimised.
                var failure = target.Window != 0 && !WindowsShell.Exists(target.Window)
                    ? Core.SeriesCaptureFailure.WindowGone: Core.SeriesCaptureFailure.WindowMinimised;
                throw new Core.SeriesCaptureException(failure, "no picture within " + timeoutMs + " ms");
            }
        }
        // The capture is stopped by this point, and the frame is owned here.
        using var first = await got.Task.ConfigureAwait(false);
        return Encode(d3d, first.Texture);
    });

    private static unsafe byte[] Encode(D3DContext d3d, Vortice.Direct3D11.ID3D11Texture2D texture)
    {
        var desc = texture.Description; // size as captured (the target's area, or the whole frame)
        var width = (int)desc.Width;
        var height = (int)desc.Height;
        // A GPU default texture cannot be mapped, so the picture goes through a CPU-readable
        // staging copy of the same size and format.
        var staging = d3d.Device.CreateTexture2D(new Vortice.Direct3D11.Texture2DDescription(
            Vortice.DXGI.Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1,
            BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
        try
        {
            d3d.Immediate.CopyResource(staging, texture);
            var mapped = d3d.Immediate.Map(staging, 0, MapMode.Read);
            byte[] pixels;
            try
            {
                // Rows are copied one at a time because RowPitch may exceed width × 4 with
                // padding. For example, 1001 pixels need 4004 bytes while the pitch may be larger.
                pixels = new byte[width * 4 * height];
                fixed (byte* destination = pixels)
                {
                    // Offsets are computed in long so that large frames do not overflow int.
                    for (var row = 0; row < height; row++)
                        System.Buffer.MemoryCopy((byte*)mapped.DataPointer + row * (long)mapped.RowPitch,
                            destination + row * (long)width * 4, width * 4, width * 4);
                }
            }
            finally { d3d.Immediate.Unmap(staging, 0); }
            var source = System.Windows.Media.Imaging.BitmapSource.Create(width, height, 96, 96,
                System.Windows.Media.PixelFormats.Bgr32, null, pixels, width * 4);
            source.Freeze(); // the capture's BGRA, alpha ignored
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
            using var bytes = new System.IO.MemoryStream();
            encoder.Save(bytes);
            return bytes.ToArray();
        }
        finally { staging.Dispose(); }
    }
}

/// <summary>
/// Camera frames as a feed; held back until Start, the last waiting frame then stamped with the
/// recording's origin.
/// </summary>
public sealed class CameraFeed : IVideoFeed
{
    private readonly CameraCapture camera;
    private TextureFrame? pending;
    private bool started;
    private bool disposed;
    private readonly object gate = new();

    public CameraFeed(CameraCapture camera, D3DContext d3d)
    {
        this.camera = camera;
        Width = camera.Width;
        Height = camera.Height;
        camera.Device = d3d;
        camera.Frame += OnFrame;
    }

    public int Width { get; }
    public int Height { get; }
    public long FramesIn { get; private set; }
    // Device frames only: nothing here is ever repeated.
    public long RepeatedFrames => 0;
    public event Action<TextureFrame, long>? Frame;
    public event Action? Closed { add { } remove { } } // the device never leaves for us

    private void OnFrame(TextureFrame frame, long host)
    {
        Action<TextureFrame, long>? forward;
        lock (gate)
        {
            if (disposed) { frame.Dispose(); return; } // the feed left, the device outlived it
            // Before Start, only the newest frame is kept, and any older one is released.
            if (!started) { pending?.Dispose(); pending = frame; return; } // a newer frame replaces the waiting one
            forward = Frame;
            FramesIn++;
        }
        if (forward is null) frame.Dispose();
        else forward(frame, host); // the host stamp rides along
    }

    public void Start(long origin)
    {
        TextureFrame? first;
        // started and pending change together under the lock, so a frame arriving meanwhile is
        // either taken here or forwarded directly.
        lock (gate) { started = true; first = pending; pending = null; if (first is not null) FramesIn++; }
        if (first is null) return;
        var sink = Frame;
        if (sink is not null) sink(first, origin); // stamped with the recording's origin
        else first.Dispose();
    }

    public void Dispose()
    {
        // Unsubscribing comes first. A callback in flight then sees disposed and releases its own
        // frame.
        camera.Frame -= OnFrame;
        lock (gate) { disposed = true; pending?.Dispose(); pending = null; }
        camera.Device = null;
    }
}

/// <summary>
/// A black picture at a steady rate, for when there is no picture of its own to give. The texture is
/// built once, opaque black, and shared into every frame.
/// </summary>
public sealed class BlankFeed : IVideoFeed
{
    private readonly Vortice.Direct3D11.ID3D11Texture2D black;
    private readonly long interval;
    private System.Threading.Timer? timer;
    private readonly Lock gate = new();
    private long lastEmit;
    private long sent;
    private int busy;
    private bool disposed;

    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// Every frame here repeats the same texture, so every frame sent counts.
    /// </summary>
    public long RepeatedFrames => Interlocked.Read(ref sent);
    public event Action<TextureFrame, long>? Frame;
    public event Action? Closed { add { } remove { } } // it has nothing that could end

    public BlankFeed(D3DContext d3d, int side = Core.RecordModes.SoundPictureSide, int fps = Core.RecordModes.SoundPictureFps)
    {
        Width = Height = side;
        interval = Core.Units.PerSecond / Math.Max(1, fps);
        black = d3d.CreateFrameTexture(side, side);
        var pixels = new byte[side * side * 4];
        // The zeroed bytes already give black, so only alpha needs setting: BGRA 00 00 00 FF.
        for (var px = 3; px < pixels.Length; px += 4) pixels[px] = 0xFF; // alpha: opaque
        d3d.Immediate.UpdateSubresource(pixels, black, 0, (uint)(side * 4));
    }

    public void Start(long origin)
    {
        // The first Emit then finds a full interval passed and sends at the origin.
        lastEmit = origin - interval; // the first beat lands as the first
        Emit(origin);
        var tick = (int)Math.Max(1, interval / 20_000);
        timer = new System.Threading.Timer(_ => Emit(HostClock.Now()), null, tick, tick);
    }

    private void Emit(long now)
    {
        if (Interlocked.Exchange(ref busy, 1) == 1) return;
        try
        {
            Vortice.Direct3D11.ID3D11Texture2D copy;
            lock (gate) // dispose waits here
            {
                // The same 2 ms slack applies as in the screen capture's repeats.
                if (disposed || now - lastEmit < interval - 20_000) return;
                copy = black.QueryInterface<Vortice.Direct3D11.ID3D11Texture2D>();
                lastEmit = now;
            }
            Interlocked.Increment(ref sent);
            var sink = Frame;
            if (sink is not null) sink(new TextureFrame(copy), now);
            else copy.Dispose();
        }
        finally { Volatile.Write(ref busy, 0); }
    }

    public void Dispose()
    {
        timer?.Dispose();
        lock (gate) disposed = true; // no beat after this
        // No new references are taken after disposed is set. Frames already sent keep their own
        // references.
        black.Dispose();
    }
}
