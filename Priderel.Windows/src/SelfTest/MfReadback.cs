using Priderel.Core;
using Priderel.Windows.Rescue;
using SharpGen.Runtime;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace Priderel.Windows.SelfTest;

/// <summary>
/// Reads every audio and video stream of a finished file back through the
/// MediaFoundation source reader. It reports what came out of each stream:
/// the sample count, the covered time range, the gaps, whether the end was
/// reached, any error and, for 16-bit audio, the peak level.
/// </summary>
internal static class MfReadback
{
    /// <param name="log">Receives one line per stream, describing the format it decodes to.</param>
    public static List<DecodedStream> DecodeAll(string path, Action<string> log)
    {
        List<(int Index, bool IsVideo)> streams;
        using (var raw = MediaFactory.MFCreateSourceReaderFromURL(path, null))
        {
            streams = MfPartProbe.Streams(raw);
        }
        var decoded = new List<DecodedStream>();
        foreach (var (index, isVideo) in streams)
        {
            decoded.Add(DecodeOne(path, index, isVideo, log));
        }
        return decoded;
    }

    private static DecodedStream DecodeOne(string path, int index, bool isVideo, Action<string> log)
    {
        long samples = 0;
        double firstT = -1, lastEnd = 0, peak = 0;
        bool ended = false, peakKnown = false;
        int gaps = 0;
        string? error = null;

        try
        {
            // Each stream gets its own reader, so it decodes from the start on its own.
            using var reader = MediaFactory.MFCreateSourceReaderFromURL(path, null);
            // Nothing but this one stream is pulled.
            reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
            reader.SetStreamSelection(index, true);

            // Decode to NV12 for video and PCM for audio.
            using (var want = MediaFactory.MFCreateMediaType())
            {
                want.Set(MediaTypeAttributeKeys.MajorType,
                    isVideo ? MediaTypeGuids.Video : MediaTypeGuids.Audio).CheckError();
                want.Set(MediaTypeAttributeKeys.Subtype,
                    isVideo ? VideoFormatGuids.NV12 : AudioFormatGuids.Pcm).CheckError();
                reader.SetCurrentMediaType(index, want);
            }

            uint bits = 0;
            using (var have = reader.GetCurrentMediaType(index))
            {
                if (isVideo)
                {
                    var frame = have.GetUInt64(MediaTypeAttributeKeys.FrameSize);
                    // FrameSize holds the width in the upper 32 bits and the height in the lower
                    // 32.
                    log($"stream {index}: video decodes to NV12 {(frame >> 32)}x{frame & 0xffff_ffff}");
                }
                else
                {
                    bits = have.GetUInt32(MediaTypeAttributeKeys.AudioBitsPerSample);
                    log($"stream {index}: audio decodes to PCM "
                        + $"{have.GetUInt32(MediaTypeAttributeKeys.AudioSamplesPerSecond)} Hz, "
                        + $"{have.GetUInt32(MediaTypeAttributeKeys.AudioNumChannels)} ch, {bits} bit");
                }
            }

            // Capping the reads keeps a reader that never signals the end from looping forever;
            // hitting the cap leaves ended false.
            for (long read = 0; read < 10_000_000; read++)   // upper bound on the number of reads
            {
                using var sample = reader.ReadSample(
                    index, SourceReaderControlFlag.None,
                    out _, out var flags, out var timestamp);

                if ((flags & SourceReaderFlag.Error) != 0)
                {
                    error = "the source reader reported an error";
                    break;
                }
                // Present and empty: a hole in the advertised timeline.
                if ((flags & SourceReaderFlag.StreamTick) != 0)
                {
                    gaps++;
                }
                if (sample is not null)
                {
                    if (sample.TotalLength <= 0)
                    {
                        error = $"decoded sample {samples} is empty";
                        break;
                    }
                    if (firstT < 0)
                    {
                        // Timestamps are in 100 ns units, so 25_000_000 is 2.5 s; adding a
                        // duration of 400_000 ends the sample at 2.54 s.
                        firstT = Units.Seconds(timestamp);
                    }
                    lastEnd = Math.Max(lastEnd, Units.Seconds(timestamp + sample.SampleDuration));
                    samples++;

                    // There is no PCM to measure in NV12.
                    if (!isVideo && bits == 16)
                    {
                        peak = Math.Max(peak, Peak16(sample));
                        peakKnown = true;
                    }
                }
                // A sample and the end flag can come on the same read, so the sample is counted
                // before the loop stops.
                if ((flags & SourceReaderFlag.EndOfStream) != 0)
                {
                    ended = true;
                    break;
                }
            }
        }
        catch (Exception e) when (e is SharpGenException or COMException or InvalidCastException)
        {
            // The error is recorded rather than thrown, so the counts so far are kept and the
            // other streams still decode.
            error = $"{e.GetType().Name} 0x{e.HResult:X8}: {e.Message}";
        }

        // firstT is still -1 when no sample came out, so it is reported as 0.
        return new DecodedStream(isVideo, samples, Math.Max(0, firstT), lastEnd,
            ended, gaps, error, peakKnown ? peak : null);
    }

    /// <summary>
    /// The largest absolute level in a decoded 16-bit PCM buffer, full scale
    /// being one.
    /// </summary>
    private static unsafe double Peak16(IMFSample sample)
    {
        using var buffer = sample.ConvertToContiguousBuffer();
        buffer.Lock(out var data, out _, out var length);
        try
        {
            var peak = 0;
            var words = (short*)data;
            // Each value takes two bytes, so an odd trailing byte is ignored.
            for (int i = 0, n = length / 2; i < n; i++)
            {
                // Widen to int before Abs, because Math.Abs(short.MinValue) throws; as an int,
                // -32768 gives 32768, which is exactly 1.0 below.
                var level = Math.Abs((int)words[i]);
                if (level > peak)
                {
                    peak = level;
                }
            }
            return peak / 32768.0;
        }
        finally
        {
            // The buffer is unlocked even if reading it throws.
            buffer.Unlock();
        }
    }
}
