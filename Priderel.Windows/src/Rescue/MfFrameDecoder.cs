/*
 * Reports which requested frames of a recording Media Foundation can decode, and can pass each
 * clean frame's NV12 pixels to a callback. Decode writes the frames into a hidden probe MP4 beside
 * the source and reads it back as NV12 from the first video stream. It maps each sample's
 * timestamp to a frame index through the probe's layout. PictureOf copies the planes out of each
 * clean, mapped sample while that sample is still held. The probe is deleted in the finally block
 * whatever the outcome.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Priderel.Core;
using static Priderel.Core.ForeignRepair;
using Priderel.Windows.Encoding;
using Vortice.MediaFoundation;

namespace Priderel.Windows.Rescue;

public static class MfFrameDecoder
{
    /// <summary>
    /// A nonzero value on a sample marks its frame corrupt; an absent attribute counts as clean.
    /// </summary>
    private static readonly Guid FrameCorruption = new("B4DD4A8C-0BEB-44C4-8B75-B02B913B04F0");

    /// <summary>
    /// Returns null when the format can't be read or the buffer is too small to hold both planes.
    /// </summary>
    private static Nv12Picture? PictureOf(IMFSourceReader reader, IMFSample sample)
    {
        try
        {
            using var type = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream);
            // Frame size packs the width into the high 32 bits and the height into the low 32, so
            // 1920x1080 arrives as (1920 << 32) | 1080.
            ulong frame = type.GetUInt64(MediaTypeAttributeKeys.FrameSize);
            int width = (int)(frame >> 32);
            int height = (int)(frame & 0xffffffffUL);
            int stride = width;
            // Default stride may be absent, which leaves the width in place; a negative
            // (bottom-up) stride fails the stride < width check below.
            try { stride = (int)type.GetUInt32(MediaTypeAttributeKeys.DefaultStride); }
            catch (SharpGen.Runtime.SharpGenException) { }
            if (width <= 0 || height <= 0 || stride < width)
            {
                return null;
            }
            using var buffer = sample.ConvertToContiguousBuffer();
            IntPtr data;
            int max, current;
            buffer.Lock(out data, out max, out current);
            try
            {
                // Decoders may pad the luma plane past the visible height, and chroma starts after
                // the padded rows. NV12 holds 1.5 bytes per luma byte, so rows = current * 2 / 3 /
                // stride. For example, stride 1920 and a 3,133,440-byte buffer give 1088 rows for
                // a 1080-line picture, so chroma begins at 1920 * 1088.
                int paddedHeight = Math.Max(height, current * 2 / 3 / stride);
                if ((long)stride * paddedHeight + (long)stride * (height / 2) > current)
                {
                    return null;
                }
                var luma = new byte[stride * height];
                var chroma = new byte[stride * (height / 2)];
                Marshal.Copy(data, luma, 0, luma.Length);
                Marshal.Copy(data + stride * paddedHeight, chroma, 0, chroma.Length);
                return new Nv12Picture(luma, stride, width, height, chroma, stride, width / 2, height / 2);
            }
            finally
            {
                buffer.Unlock();
            }
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or COMException) { return null; }
    }

    /// <summary>
    /// Returns one flag per requested frame, true when that frame decoded without the corruption
    /// mark. Null means no answer: hardware decoding was asked for, or NV12 output was refused. A
    /// timeout yields all false, and a caught mid-stream failure keeps the flags set so far.
    /// </summary>
    public static bool[]? Decode(string source, byte[] entry, IReadOnlyList<FrameRef> frames, DecodeOptions options)
    {
        if (options.Hardware)
        {
            return null;
        }
        var deliverable = new bool[frames.Count];
        if (frames.Count == 0)
        {
            return deliverable;
        }
        string probe = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(source)) ?? ".",
            $".wholetake-paastmine-probe-{Guid.NewGuid():N}.mp4");
        var watch = Stopwatch.StartNew();
        try
        {
            var layout = Priderel.Core.ForeignRepair.WriteVideoProbe(source, entry, frames, probe);
            try { File.SetAttributes(probe, File.GetAttributes(probe) | FileAttributes.Hidden); }
            catch (IOException) { }
            MediaFoundationRuntime.Start();
            using var reader = MediaFactory.MFCreateSourceReaderFromURL(probe);
            reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
            reader.SetStreamSelection(SourceReaderIndex.FirstVideoStream, true);
            using (var request = MediaFactory.MFCreateMediaType())
            {
                request.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
                request.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12).CheckError();
                try { reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, request); }
                catch (SharpGen.Runtime.SharpGenException) { return null; }
            }
            int reported = 0;
            while (true)
            {
                // Checked only between reads, and the stopwatch started before the probe was
                // written. So writing the probe counts toward the timeout, and one blocking read
                // can overrun it.
                if (options.TimeoutSeconds > 0 && watch.Elapsed.TotalSeconds > options.TimeoutSeconds)
                {
                    return new bool[frames.Count];
                }
                using var sample = reader.ReadSample(SourceReaderIndex.FirstVideoStream, 0,
                    out _, out SourceReaderFlag flags, out long stamp);
                if ((flags & SourceReaderFlag.Error) != 0)
                {
                    break;
                }
                if (sample is not null)
                {
                    // Samples whose timestamp maps to no requested frame still count toward
                    // progress but set no flag.
                    if (layout.FrameAt(stamp) is { } index)
                    {
                        bool corrupt = false;
                        try { corrupt = sample.GetUInt32(FrameCorruption) != 0; }
                        catch (SharpGen.Runtime.SharpGenException) { }
                        deliverable[index] = !corrupt;
                        if (!corrupt && options.Picture is not null)
                        {
                            var picture = PictureOf(reader, sample);
                            if (picture is not null)
                            {
                                options.Picture(index, picture);
                            }
                        }
                    }
                    // Progress fires every 300 samples as samples read over frames requested,
                    // capped at 1.0.
                    if (options.Progress is not null && ++reported % 300 == 0)
                    {
                        options.Progress(Math.Min(1.0, (double)reported / deliverable.Length));
                    }
                }
                if ((flags & SourceReaderFlag.EndOfStream) != 0)
                {
                    break;
                }
            }
            options.Progress?.Invoke(1.0);
            return deliverable;
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or COMException or InvalidCastException)
        {
            AppLog.Write($"rescue decode probe: 0x{ex.HResult:X8}");
            return deliverable;
        }
        finally
        {
            try { File.Delete(probe); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
