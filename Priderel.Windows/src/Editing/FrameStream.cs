/*
 * Decodes the first video stream of a media file with a Media Foundation source reader, as 32-bit
 * RGB frames cropped to the stream's picture area. The constructor selects only that stream,
 * requests RGB32 output, and works out where the picture sits inside the larger decoded frame.
 * AdvanceTo keeps a one-frame lookahead in next, filled by ReadNext and cropped by Copy. It swaps
 * that buffer with Current, so the two arrays are reused rather than reallocated. Time may only
 * move forward, and Dispose releases the reader.
 */
using System.Runtime.InteropServices;
using Priderel.Windows.Encoding;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace Priderel.Windows.Editing;

/// <summary>
/// Decodes one file frame by frame, on request, ignoring the wall clock.
/// </summary>
internal sealed class FrameStream : IDisposable
{
    private readonly IMFSourceReader reader;
    private readonly int stream;
    private readonly int decodedWidth;
    private readonly int decodedHeight;
    private readonly int offsetX;
    private readonly int offsetY;
    /// <summary>
    /// Lookahead frame already decoded but not yet shown; null before the first read and after the
    /// end.
    /// </summary>
    private byte[]? next;
    /// <summary>
    /// Set once ReadNext gives up, so AdvanceTo stops asking for more frames.
    /// </summary>
    private bool ended;

    public int Width { get; }
    public int Height { get; }

    /// <summary>Pixels of the frame <see cref="AdvanceTo"/> was last on, or null.</summary>
    public byte[]? Current { get; private set; }

    /// <summary>When <see cref="Current"/> happened.</summary>
    public long CurrentTime { get; private set; } = long.MinValue;

    /// <summary>
    /// Timestamp of next, in the reader's 100-nanosecond units, which match TimeSpan ticks.
    /// </summary>
    private long nextTime = long.MinValue;
    public int Decoded { get; private set; }

    public FrameStream(string path)
    {
        MediaFoundationRuntime.Start();
        using (var attributes = MediaFactory.MFCreateAttributes(1))
        {
            attributes.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1u).CheckError();
            reader = MediaFactory.MFCreateSourceReaderFromURL(path, attributes);
            // -1 means no video stream has been found yet.
            stream = -1;
            var picture = default(VideoArea.Rect);
            for (int index = 0; ; index++)
            {
                IMFMediaType media;
                try
                {
                    // An index past the last stream throws, which is the only way this loop ends.
                    media = reader.GetNativeMediaType(index, 0);
                }
                catch (SharpGenException)
                {
                    break;
                }
                using (media)
                {
                    // Only the first video stream is kept; later ones are skipped.
                    if (media.MajorType != MediaTypeGuids.Video || stream >= 0)
                    {
                        continue;
                    }
                    stream = index;
                    picture = VideoArea.Of(media);
                    Width = picture.Width;
                    Height = picture.Height;
                }
            }
            if (stream < 0)
            {
                throw new InvalidOperationException("the file has no video stream");
            }
            // Deselecting everything first leaves ReadSample delivering only the chosen stream.
            reader.SetStreamSelection((int)SourceReaderIndex.AllStreams, false);
            reader.SetStreamSelection(stream, true);
            using (var output = MediaFactory.MFCreateMediaType())
            {
                output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
                output.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32).CheckError();
                reader.SetCurrentMediaType(stream, output);
            }
            using var current = reader.GetCurrentMediaType(stream);
            // FrameSize packs width in the high 32 bits and height in the low 32. The decoded
            // frame can be larger than the picture, for example 1088 rows against 1080, so an
            // offset is needed.
            var size = current.GetUInt64(MediaTypeAttributeKeys.FrameSize);
            decodedWidth = (int)(size >> 32);
            decodedHeight = (int)(size & 0xFFFFFFFF);
            (offsetX, offsetY) = VideoArea.Offset(current, picture, decodedWidth, decodedHeight);
        }
    }

    /// <summary>
    /// Reads forward to the frame covering <paramref name="seconds"/>, which must not go
    /// back; rewinding is not offered.
    /// </summary>
    public bool AdvanceTo(double seconds)
    {
        // Adds 10 ticks of slack so rounding cannot miss a frame stamped exactly at the target;
        // for example, 0.04 s becomes 400000 + 10 = 400010.
        long target = (long)Math.Round(seconds * TimeSpan.TicksPerSecond) + 10;
        if (next == null && !ended)
        {
            ReadNext();
        }
        // The swap hands the old Current array to next, and ReadNext then overwrites it in place.
        while (next != null && nextTime <= target)
        {
            (Current, next) = (next, Current);
            CurrentTime = nextTime;
            ReadNext();
        }
        // Before the first frame's time has passed, show the first frame rather than none.
        if (Current == null && next != null)
        {
            (Current, next) = (next, Current);
            CurrentTime = nextTime;
            ReadNext();
        }
        // False only when the file yielded no frame at all.
        return Current != null;
    }

    private void ReadNext()
    {
        // Reads that return neither a sample nor end of stream are retried. After 1000 such reads
        // the stream is treated as ended, so the loop cannot run forever.
        for (int guard = 0; guard < 1000; guard++)
        {
            using var sample = reader.ReadSample(stream, SourceReaderControlFlag.None, out int _, out var flags, out long time);
            if ((flags & SourceReaderFlag.Error) != 0)
            {
                throw new InvalidOperationException("video read error");
            }
            if (sample != null)
            {
                // Sized to the cropped picture, 4 bytes per pixel.
                next ??= new byte[Width * Height * 4];
                Copy(sample, next);
                nextTime = time;
                Decoded++;
                return;
            }
            if ((flags & SourceReaderFlag.EndOfStream) != 0)
            {
                break;
            }
        }
        ended = true;
        next = null;
    }

    private void Copy(IMFSample sample, byte[] dst)
    {
        using var buffer = sample.ConvertToContiguousBuffer();
        // A 2D buffer is locked with its own stride; any other buffer takes the
        // contiguous lock, with rows packed at the decoded width.
        IMF2DBuffer? two = null;
        try
        {
            two = buffer.QueryInterfaceOrNull<IMF2DBuffer>();
        }
        catch (SharpGenException)
        {
        }
        // Rows and bytes per row are clipped so reading never runs past the decoded frame.
        int rows = Math.Min(Height, decodedHeight - offsetY);
        int span = Math.Min(Width, decodedWidth - offsetX) * 4;
        int start = offsetX * 4;
        if (two != null)
        {
            using (two)
            {
                two.Lock2D(out nint data, out int stride);
                try
                {
                    for (int y = 0; y < rows; y++)
                    {
                        // Destination rows are packed at Width * 4 bytes.
                        Marshal.Copy(data + (y + offsetY) * stride + start, dst, y * Width * 4, span);
                    }
                }
                finally
                {
                    two.Unlock2D();
                }
                return;
            }
        }
        buffer.Lock(out nint pixels, out _, out _);
        try
        {
            int stride = decodedWidth * 4;
            for (int y = 0; y < rows; y++)
            {
                Marshal.Copy(pixels + (y + offsetY) * stride + start, dst, y * Width * 4, span);
            }
        }
        finally
        {
            buffer.Unlock();
        }
    }

    public void Dispose() => reader.Dispose();
}
