using System.Runtime.InteropServices;
using Priderel.Core;
using Priderel.Windows.Encoding;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace Priderel.Windows.Editing;

/// <summary>
/// Reads the decoded frames of a finished video.
/// <para>
/// The times of the frames are taken from the data. The track is read through once, and the
/// time of every sample is listed in order. <see cref="Grid"/> is made from those times.
/// </para>
/// <para>
/// A frame is asked for by its index. The frame after the last one given is read on in
/// order. For any other frame, the reader seeks to the frame's time. If the first sample lies
/// past it, the reader seeks a second further back each time, for at most three seconds, and
/// then reads forward to the frame. <see cref="Width"/> and <see cref="Height"/> are the size
/// of the picture that the frame's apertures point at.
/// </para>
/// </summary>
public sealed class VideoFrames : IDisposable
{
    private readonly IMFSourceReader reader;
    private readonly int stream;
    private readonly long[] times;
    private readonly int decodedWidth, decodedHeight;
    private readonly int offsetX, offsetY;
    private byte[]? lastFrame;
    private int lastIndex = -1;

    /// <summary>The width of the picture, without the frame's margins.</summary>
    public int Width { get; }

    /// <summary>The height of the picture, without the frame's margins.</summary>
    public int Height { get; }

    /// <summary>The times a frame is shown at.</summary>
    public FrameGrid Grid { get; }

    /// <summary>The time of frame k, in 100-ns ticks.</summary>
    public long Time100ns(int k) => times[Math.Clamp(k, 0, times.Length - 1)];

    /// <summary>The frame rate the file plays at, when the file says so. 30/1 when it does not.</summary>
    public (uint num, uint den) FrameRate { get; }

    /// <summary>How many bytes of picture the file holds.</summary>
    public long VideoBytes { get; }

    /// <summary>What the file is made of, for the error reports.</summary>
    public string Describe { get; }

    /// <param name="path">The file to read.</param>
    public VideoFrames(string path)
    {
        MediaFoundationRuntime.Start();

        var times = new List<long>();
        long bytes = 0;
        int stream = -1;
        VideoArea.Rect frame;
        (uint num, uint den) rate;

        // Listing the frames first, with a reader that is thrown away afterwards. The reader
        // that decodes is made separately below.
        using (var listing = MediaFactory.MFCreateSourceReaderFromURL(path, null))
        {
            for (int i = 0; ; i++)
            {
                IMFMediaType type;
                try { type = listing.GetNativeMediaType(i, 0); }
                catch (SharpGenException) { break; }
                // Only the first video stream is used. The loop ends when an index past the last
                // stream throws.
                using (type) if (type.MajorType == MediaTypeGuids.Video && stream < 0) stream = i;
            }
            if (stream < 0) throw new InvalidOperationException("the file has no video stream");

            // The picture rather than the whole frame. A video track holds the frame in whole
            // macroblocks, so a picture whose size is not a multiple of sixteen is padded out.
            // The apertures say where the picture sits in the frame and how big it is.
            using (var native = listing.GetNativeMediaType(stream, 0))
            {
                frame = VideoArea.Of(native); // what stands in the frame, and the frame's size
                ulong packedRate = 0;
                try { packedRate = native.GetUInt64(MediaTypeAttributeKeys.FrameRate); } catch (SharpGenException) { }
                // The numerator sits in the high 32 bits and the denominator in the low, e.g.
                // 30000/1001.
                rate = packedRate == 0 ? (30u, 1u) : ((uint)(packedRate >> 32), (uint)(packedRate & 0xFFFFFFFFUL));
            }

            // With only the video stream selected, the reader delivers nothing else.
            listing.SetStreamSelection(SourceReaderIndex.AllStreams, false);
            listing.SetStreamSelection(stream, true);
            // The cap bounds the listing if the end of the stream never comes.
            for (long k = 0; k < 50_000_000; k++)
            {
                var sample = listing.ReadSample(stream, SourceReaderControlFlag.None,
                    out _, out SourceReaderFlag flags, out long timestamp);
                try
                {
                    if ((flags & SourceReaderFlag.Error) != 0) throw new InvalidOperationException("read error while listing frames");
                    if (sample != null)
                    {
                        times.Add(timestamp);
                        bytes += sample.TotalLength;
                    }
                    if ((flags & SourceReaderFlag.EndOfStream) != 0) break;
                }
                finally { sample?.Dispose(); }
            }
        }

        if (times.Count == 0) throw new InvalidOperationException("the video stream has no frames");
        // Sorting makes index k the k-th frame in time. Time100ns, the grid and the seeks in Frame
        // all depend on that order. Equal times are kept.
        this.times = [.. times.OrderBy(t => t)];
        this.VideoBytes = bytes;
        this.stream = stream;
        // The size of the picture, not of the frame the reader decodes.
        this.Width = frame.Width;
        this.Height = frame.Height;
        this.FrameRate = rate;

        // Frame period in seconds, e.g. 1001/30000 is about 0.0334. The last frame's step is the
        // smaller of that and the last gap, but at least 1 ms.
        double period = rate.den == 0 ? 1.0 / 30 : (double)rate.den / rate.num;
        double last = this.times.Length > 1
            ? Math.Max(1e-3, Math.Min(period, (this.times[^1] - this.times[^2]) / 1e7))
            : period;
        // The last frame is held for one more step after its time.
        this.Grid = new FrameGrid(this.times.Select(t => t / 1e7), this.times[^1] / 1e7 + last);

        // The decode, with a reader of its own.
        var attributes = MediaFactory.MFCreateAttributes(1);
        try
        {
            // Video processing lets the reader turn the track's format into the RGB32 asked for
            // below.
            attributes.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1u).CheckError();
            reader = MediaFactory.MFCreateSourceReaderFromURL(path, attributes);
            reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
            reader.SetStreamSelection(stream, true);

            // The reader converts the frames to RGB32.
            using (var output = MediaFactory.MFCreateMediaType())
            {
                output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
                output.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32).CheckError();
                reader.SetCurrentMediaType(stream, output);
            }

            // The size of the frame the reader decodes, and where the picture stands in it.
            using (var current = reader.GetCurrentMediaType(stream))
            {
                ulong dim = current.GetUInt64(MediaTypeAttributeKeys.FrameSize);
                decodedWidth = (int)(dim >> 32);
                decodedHeight = (int)(dim & 0xFFFFFFFFUL);
                (offsetX, offsetY) = VideoArea.Offset(current, frame, decodedWidth, decodedHeight);
            }
            this.Describe =
                $"{Width}x{Height} display (coded {frame.CodedWidth}x{frame.CodedHeight}), " +
                $"decodes to {decodedWidth}x{decodedHeight} RGB32 from ({offsetX},{offsetY}), " +
                $"{this.times.Length} frames, {rate.num}/{rate.den} fps, {this.Grid.Duration:F3} s, " +
                $"video {bytes} bytes";
        }
        finally { attributes?.Dispose(); }
    }

    /// <summary>The decoded picture of frame <paramref name="index"/>, cut to the picture, in Width x Height.</summary>
    public byte[]? Frame(int index)
    {
        index = Math.Clamp(index, 0, times.Length - 1);
        // A copy is handed out, so the caller can change it without changing the kept frame.
        if (index == lastIndex && lastFrame != null) return (byte[])lastFrame.Clone();

        // Only the frame right after the last one given is read on. The first call always seeks,
        // even for frame 0.
        if (index != lastIndex + 1 || lastIndex < 0)
        {
            // Tries run at 0, 1, 2 and 3 seconds back. A sample more than half a step after the
            // frame means the seek went past it, so the next try starts a second earlier. After
            // four such tries the answer is null.
            for (long back = 0; back <= 30_000_000; back += Units.PerSecond) // 1 s steps, at most 3 s
            {
                reader.SetCurrentPosition(Math.Max(0, times[index] - back));
                byte[]? data = Next(out long ts);
                if (data == null) return null;
                if (ts <= times[index] + HalfStep) return Forward(index, data, ts);
            }
            return null;
        }
        byte[]? got = Next(out long t0);
        return got == null ? null : Forward(index, got, t0);
    }

    /// <summary>Half a step of the grid, so a frame a few ticks early still counts.</summary>
    private long HalfStep => Math.Max(1, (long)(Grid.Step * Units.PerSecond / 2));

    /// <summary>Reads on from <paramref name="got"/> until the frame at the time of <paramref name="index"/>.</summary>
    private byte[]? Forward(int index, byte[] got, long ts)
    {
        // Reads on while the sample lies more than half a step before the frame. At 1/30 s steps
        // HalfStep is 166666 ticks, so for a frame at 10000000 a sample at 9833334 or later is
        // taken.
        while (ts < times[index] - HalfStep)
        {
            byte[]? next = Next(out ts);
            if (next == null) return null;
            got = next;
        }
        // Remembering the index lets a call for index + 1 read on without a seek.
        lastIndex = index;
        lastFrame = got;
        return (byte[])got.Clone();
    }

    /// <summary>What the reader holds at its position, and the time it is for.</summary>
    private byte[]? Next(out long time)
    {
        time = 0;
        // Reads that bring neither a sample nor the end are retried, up to 1000 times.
        for (int k = 0; k < 1000; k++) // a track can answer with gaps, but not with none
        {
            var sample = reader.ReadSample(stream, SourceReaderControlFlag.None,
                out _, out SourceReaderFlag flags, out long timestamp);
            try
            {
                // A read error gives null here, where the listing throws.
                if ((flags & SourceReaderFlag.Error) != 0) return null;
                if (sample != null) { time = timestamp; return Copy(sample); }
                if ((flags & SourceReaderFlag.EndOfStream) != 0) return null;
            }
            finally { sample?.Dispose(); }
        }
        return null;
    }

    // Cut to the picture, which sits where the frame's apertures say it does. The alpha of
    // every pixel is set to opaque, because RGB32 leaves it undefined.
    private byte[] Copy(IMFSample sample)
    {
        var pixels = new byte[Width * Height * 4];
        using IMFMediaBuffer contiguous = sample.ConvertToContiguousBuffer();
        IMF2DBuffer? two = null;
        // A 2D buffer gives its own pitch, which can be wider than a row. Without one, rows are
        // taken as decodedWidth * 4 bytes apart.
        try { two = contiguous.QueryInterfaceOrNull<IMF2DBuffer>(); }
        catch (SharpGenException) { }
        // Clipped so no row or column past the decoded frame is read. Bytes not copied stay zero
        // and become opaque black below.
        int rows = Math.Min(Height, decodedHeight - offsetY);
        int cols = Math.Min(Width, decodedWidth - offsetX) * 4;
        int left = offsetX * 4;
        if (two != null)
        {
            using (two)
            {
                two.Lock2D(out nint scan0, out int pitch);
                try
                {
                    for (int row = 0; row < rows; row++)
                    {
                        Marshal.Copy(scan0 + (row + offsetY) * pitch + left, pixels, row * Width * 4, cols);
                    }
                }
                finally { two.Unlock2D(); }
            }
        }
        else
        {
            contiguous.Lock(out nint data, out int max, out int current);
            try
            {
                int srcPitch = decodedWidth * 4;
                for (int row = 0; row < rows; row++)
                {
                    Marshal.Copy(data + (row + offsetY) * srcPitch + left, pixels, row * Width * 4, cols);
                }
            }
            finally { contiguous.Unlock(); }
        }
        for (int k = 3; k < pixels.Length; k += 4) pixels[k] = 255;
        return pixels;
    }

    /// <summary>
    /// The listing reader was already disposed in the constructor.
    /// </summary>
    public void Dispose() => reader.Dispose();
}
