/*
 * Measures which audio and video tracks a part file holds and the time span each covers, using a
 * Media Foundation source reader. Streams lists the reader's video and audio stream indices. End
 * times come from the MP4 container through TrackEnds when every stream matches a container track;
 * otherwise SampleEnds reads every sample. Start times come from the first sample after seeking to
 * zero. Both reading helpers reset stream selection and position themselves, and Diagnose runs the
 * same steps as text lines.
 */
using System.IO;
using System.Globalization;
using Priderel.Core;
using Priderel.Windows.Encoding;
using Vortice.MediaFoundation;

namespace Priderel.Windows.Rescue;

public sealed class MfPartProbe : IPartProbe
{
    /// <summary>
    /// A missing or empty file gives no tracks, and a caught failure discards any tracks already
    /// added, so a failed read yields an empty list rather than a partial one.
    /// </summary>
    public PartContent Probe(string sessionDir, ManifestPart part)
    {
        string path = Path.Combine(sessionDir, part.File);
        var tracks = new List<PartTrack>();
        if (!File.Exists(path) || new FileInfo(path).Length == 0)
        {
            return new PartContent(part.File, part.StartSeconds, tracks);
        }
        try
        {
            using var reader = MediaFactory.MFCreateSourceReaderFromURL(path);
            var streams = Streams(reader);
            // Container end times are preferred; reading every sample is the fallback when any
            // stream lacks a positive container end.
            var measured = TrackEnds(path, streams) ?? SampleEnds(reader, streams);
            int audioIndex = 1;
            foreach (var (index, video) in streams)
            {
                double start = FirstSampleSeconds(reader, index) ?? 0;
                double end = measured.GetValueOrDefault(index);
                if (end - start > 0)
                {
                    // Video tracks are numbered 0 and audio tracks 1, 2, ... in stream order. A
                    // stream whose end is not after its first sample is left out.
                    tracks.Add(new PartTrack(video ? 0 : audioIndex++,
                        new[] { new TrackSegment(start, end - start, false) }, false));
                }
            }
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or System.Runtime.InteropServices.COMException or InvalidCastException)
        {
            tracks.Clear();
        }
        return new PartContent(part.File, part.StartSeconds, tracks);
    }

    public double? DurationSeconds(string path)
    {
        try
        {
            using var reader = MediaFactory.MFCreateSourceReaderFromURL(path);
            if (Duration(reader) is double value && value > 0)
            {
                return value;
            }
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or System.Runtime.InteropServices.COMException or InvalidCastException) { }
        return null;
    }

    /// <summary>
    /// Every exception is caught and turned into a final line while earlier lines are kept. Step is
    /// set before each call, so that line names the call that threw.
    /// </summary>
    public static List<string> Diagnose(string path)
    {
        var lines = new List<string>();
        string step = "MFCreateSourceReaderFromURL";
        try
        {
            using var reader = MediaFactory.MFCreateSourceReaderFromURL(path);
            step = "GetNativeMediaType";
            var streams = Streams(reader);
            lines.Add($"source reader opened: {streams.Count(s => s.Video)} video and {streams.Count(s => !s.Video)} audio stream(s)");
            step = "GetPresentationAttribute(MF_PD_DURATION)";
            double? duration = Duration(reader);
            lines.Add("MF_PD_DURATION: " + (duration is double seconds
                ? seconds.ToString("F3", CultureInfo.InvariantCulture) + " s"
                : "absent"));
            step = "ReadSample over every stream";
            var ends = SampleEnds(reader, streams);
            foreach (var (index, video) in streams)
            {
                lines.Add($"stream {index} ({(video ? "video" : "audio")}): samples end at {ends.GetValueOrDefault(index).ToString("F3", CultureInfo.InvariantCulture)} s");
            }
            foreach (var (index, _) in streams)
            {
                step = $"SetCurrentPosition(0) + ReadSample on stream {index}";
                double? first = FirstSampleSeconds(reader, index);
                lines.Add($"stream {index}: first sample after seeking back to 0: " + (first is double value
                    ? value.ToString("F3", CultureInfo.InvariantCulture) + " s"
                    : "none (end of stream)"));
            }
        }
        catch (Exception ex)
        {
            lines.Add($"{step} FAILED: {ex.GetType().Name} 0x{ex.HResult:X8}: {ex.Message}");
        }
        return lines;
    }

    internal static double? Duration(IMFSourceReader reader)
    {
        try
        {
            var variant = reader.GetPresentationAttribute(SourceReaderIndex.MediaSource, MfGuids.PresentationDuration);
            // The duration is in 100-nanosecond units and may come back signed or unsigned, so
            // 900,000,000 becomes 90.0 seconds. Any other value type gives null.
            return variant.Value switch
            {
                ulong value => value / 10_000_000.0,
                long value => value / 10_000_000.0,
                _ => null,
            };
        }
        catch (SharpGen.Runtime.SharpGenException) { return null; }
    }

    internal static List<(int Index, bool Video)> Streams(IMFSourceReader reader)
    {
        var streams = new List<(int, bool)>();
        // Asking for the native type past the last stream throws, which ends the loop. Streams
        // that are neither audio nor video are skipped but keep their indices, so the returned
        // indices stay the reader's own.
        for (int index = 0; ; index++)
        {
            IMFMediaType type;
            try { type = reader.GetNativeMediaType(index, 0); }
            catch (SharpGen.Runtime.SharpGenException) { break; }
            using (type)
            {
                var major = type.MajorType;
                if (major == MediaTypeGuids.Video)
                {
                    streams.Add((index, true));
                }
                else if (major == MediaTypeGuids.Audio)
                {
                    streams.Add((index, false));
                }
            }
        }
        return streams;
    }

    internal static Dictionary<int, double>? TrackEnds(string path, List<(int Index, bool Video)> streams)
    {
        var media = Mp4Reader.Read(path);
        var ends = new Dictionary<int, double>();
        var audio = media.Audio.ToList();
        int next = 0;
        foreach (var (index, video) in streams)
        {
            // Every video stream maps to the container's single video track, and audio streams
            // take the container's audio tracks in order, so both must list audio in the same
            // order. Any unmatched stream or non-positive end gives null, so the caller falls back
            // to sample reading for all streams.
            var track = video ? media.Video : next < audio.Count ? audio[next++] : null;
            if (track is null || track.EndSeconds <= 0)
            {
                return null;
            }
            ends[index] = track.EndSeconds;
        }
        return ends;
    }

    private static Dictionary<int, double> SampleEnds(IMFSourceReader reader, List<(int Index, bool Video)> streams)
    {
        var ends = new Dictionary<int, double>();
        reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
        foreach (var (index, _) in streams)
        {
            reader.SetStreamSelection(index, true);
        }
        reader.SetCurrentPosition(0);
        var ended = new HashSet<int>();
        // Runs until every stream has reported end of stream or an error. An error also stops
        // reading the remaining streams, leaving the ends found so far.
        while (ended.Count < streams.Count)
        {
            using var sample = reader.ReadSample(SourceReaderIndex.AllStreams, 0,
                out int index, out SourceReaderFlag flags, out long stamp);
            if ((flags & (SourceReaderFlag.Error | SourceReaderFlag.EndOfStream)) != 0)
            {
                ended.Add(index);
            }
            if ((flags & SourceReaderFlag.Error) != 0)
            {
                break;
            }
            if (sample is null)
            {
                continue;
            }
            // Keeps the latest timestamp plus duration seen, so a sample arriving out of order
            // can't pull the end back.
            double end = Units.Seconds(stamp + sample.SampleDuration);
            if (end > ends.GetValueOrDefault(index))
            {
                ends[index] = end;
            }
        }
        return ends;
    }

    private static double? FirstSampleSeconds(IMFSourceReader reader, int index)
    {
        // Leaves only this stream selected and the position at zero; a caller that needs other
        // streams must select them again.
        reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
        reader.SetStreamSelection(index, true);
        reader.SetCurrentPosition(0);
        using var sample = reader.ReadSample(index, 0,
            out _, out SourceReaderFlag flags, out long stamp);
        // A stream that hits end of stream at once has no first sample and gives null, which Probe
        // treats as zero.
        if (sample is not null && (flags & SourceReaderFlag.EndOfStream) == 0)
        {
            return Units.Seconds(stamp);
        }
        return null;
    }
}
