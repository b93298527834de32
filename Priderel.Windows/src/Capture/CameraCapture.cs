using System.Runtime.InteropServices;
using Priderel.Core;
using Priderel.Windows.Encoding;
using Priderel.Windows.Native;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace Priderel.Windows.Capture;

/// <summary>
/// A camera read through Media Foundation's source reader as BGRA on a thread of its own: each picture goes out
/// for the preview, as luma and motion for the delay measurement, and as a texture while a device is set.
/// </summary>
public sealed class CameraCapture(string deviceId) : IDisposable
{
    private IMFSourceReader? reader;
    private Thread? thread;
    private volatile bool stopping;
    private byte[] pixels = [];
    private readonly LatencyFrameGrid grid = new();

    public string DeviceId { get; } = deviceId;
    public int Width { get; private set; }
    public int Height { get; private set; }
    public int Fps { get; private set; }
    /// <summary>While set, each picture also goes out through Frame as a texture on this device.</summary>
    public D3DContext? Device { get; set; }
    /// <summary>A GPU copy of the picture, stamped with its host arrival time.</summary>
    public event Action<TextureFrame, long>? Frame;
    /// <summary>Top-down BGRA, width, height; the buffer is used again for the next picture.</summary>
    public event Action<byte[], int, int>? Picture;
    /// <summary>The camera stopped giving pictures.</summary>
    public event Action<string>? Failed;
    /// <summary>Host seconds, mean luma and motion of each picture.</summary>
    public event Action<double, double, double>? Sample;

    /// <summary>The cameras on the computer: the device id is the symbolic link.</summary>
    public static Task<IReadOnlyList<CameraDevice>> ListAsync() => Task.Run<IReadOnlyList<CameraDevice>>(() =>
    {
        MediaFoundationRuntime.Start();
        using var found = MediaFactory.MFEnumVideoDeviceSources();
        return found.Select(a => new CameraDevice(a.GetString(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink),
            a.GetString(CaptureDeviceAttributeKeys.FriendlyName))).ToList();
    });

    /// <summary>Opens the camera and reads a first picture; throws CameraException when that fails.</summary>
    public Task StartAsync() => Task.Run(() =>
    {
        MediaFoundationRuntime.Start();
        try
        {
            using var device = MediaFactory.MFCreateAttributes(2);
            device.Set(CaptureDeviceAttributeKeys.SourceType, CaptureDeviceAttributeKeys.SourceTypeVidcap).CheckError();
            device.SetString(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink, DeviceId).CheckError();
            using var source = MediaFactory.MFCreateDeviceSource(device);
            using var attributes = MediaFactory.MFCreateAttributes(1);
            // Video processing lets the reader turn the camera's own format into RGB32.
            attributes.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1u).CheckError();
            reader = MediaFactory.MFCreateSourceReaderFromMediaSource(source, attributes);
            reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
            reader.SetStreamSelection(SourceReaderIndex.FirstVideoStream, true);
            using (var output = MediaFactory.MFCreateMediaType())
            {
                output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
                output.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32).CheckError();
                reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, output);
            }
            using (var current = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream))
            {
                var size = current.GetUInt64(MediaTypeAttributeKeys.FrameSize);
                var rate = current.GetUInt64(MediaTypeAttributeKeys.FrameRate);
                Width = (int)(size >> 32);
                Height = (int)(uint)size;
                // For example 30000/1001 gives 30.
                Fps = (int)Math.Round((double)(rate >> 32) / Math.Max(1u, (uint)rate));
            }
            pixels = new byte[Width * Height * 4];
            // A camera held by another app or barred by privacy settings often fails only here, at its first read.
            if (!Read()) throw new CameraException(CameraProblem.NoPicture, "the camera gave no picture");
        }
        catch (SharpGenException ex) { throw new CameraException(ProblemOf(ex.HResult), ex.Message); }
        thread = new Thread(Run) { IsBackground = true, Name = "camera" };
        thread.Start();
    });

    private static CameraProblem ProblemOf(int code) => unchecked((uint)code) switch
    {
        0x80070005 => CameraProblem.NoPermission, // E_ACCESSDENIED
        // MF_E_HW_MFT_FAILED_START_STREAMING, MF_E_VIDEO_RECORDING_DEVICE_PREEMPTED, ERROR_SHARING_VIOLATION
        0xC00D3704 or 0xC00D3EA3 or 0x80070020 => CameraProblem.Busy,
        0xC00D36B4 => CameraProblem.NoPicture, // MF_E_INVALIDMEDIATYPE: no RGB32 from this camera
        _ => CameraProblem.OpenFailed,
    };

    private void Run()
    {
        try
        {
            while (!stopping)
                if (!Read()) { Failed?.Invoke("the camera stopped giving pictures"); return; }
        }
        catch (SharpGenException ex) { if (!stopping) Failed?.Invoke(ex.Message); }
        // The reader goes here, once no read is running on it.
        finally { reader?.Dispose(); }
    }

    /// <summary>One picture from the reader to the listeners; false on a read error or the end of the stream.</summary>
    private bool Read()
    {
        using var sample = reader!.ReadSample(SourceReaderIndex.FirstVideoStream, SourceReaderControlFlag.None, out _, out var flags, out _);
        if ((flags & (SourceReaderFlag.Error | SourceReaderFlag.EndOfStream)) != 0) return false;
        if (sample is null) return true; // a stream tick
        var host = HostClock.Now();
        using (var contiguous = sample.ConvertToContiguousBuffer())
        using (var two = contiguous.QueryInterface<IMF2DBuffer>())
        {
            // The pitch is negative for a bottom-up picture, so the rows come out top-down either way.
            two.Lock2D(out var scan0, out var pitch);
            try
            {
                for (var row = 0; row < Height; row++) Marshal.Copy(scan0 + row * pitch, pixels, row * Width * 4, Width * 4);
            }
            finally { two.Unlock2D(); }
        }
        // RGB32 leaves alpha undefined; the picture is opaque.
        for (var k = 3; k < pixels.Length; k += 4) pixels[k] = 255;
        var (luma, motion) = grid.Add(pixels, Width, Height, Width * 4);
        Sample?.Invoke(host / 10_000_000.0, luma, motion);
        Picture?.Invoke(pixels, Width, Height);
        if (Device is { } d3d && Frame is { } sink)
        {
            var texture = d3d.CreateFrameTexture(Width, Height);
            d3d.Immediate.UpdateSubresource(pixels, texture, 0, (uint)(Width * 4));
            sink(new TextureFrame(texture), host);
        }
        return true;
    }

    public void Dispose()
    {
        stopping = true;
        // A running read loop lets the reader go itself when its read returns.
        if (thread is null) reader?.Dispose();
    }
}
