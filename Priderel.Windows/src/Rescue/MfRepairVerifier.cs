/*
 * Checks a repaired file by decoding it through a Media Foundation source reader and summarising
 * the output. Verify selects the first video stream and every audio stream and asks for NV12 and
 * float audio. It then reads the selected streams together until each ends, counting frames, the
 * span they cover and each audio stream's summed sample durations. Media Foundation and cast
 * errors are recorded per media kind rather than thrown, and the summary is logged and returned as
 * a Verification.
 */
using System.Globalization;
using Priderel.Core;
using static Priderel.Core.ForeignRepair;
using Priderel.Windows.Encoding;
using Vortice.MediaFoundation;

namespace Priderel.Windows.Rescue;

public static class MfRepairVerifier
{
    public static Verification Verify(string path, Action<double>? progress)
    {
        MediaFoundationRuntime.Start();
        double duration = 0, last = 0, start = 0;
        int frames = 0, audio = 0;
        string? videoError = null, audioError = null;
        var ends = new Dictionary<int, double>();
        try
        {
            using var reader = MediaFactory.MFCreateSourceReaderFromURL(path);
            duration = MfPartProbe.Duration(reader) ?? 0;
            // When the source reports no duration, the container structure supplies it. Duration
            // scales progress and is passed through to the result.
            if (duration <= 0)
            {
                duration = ForeignRepair.StructureOnly(path, null).Duration;
            }
            var streams = MfPartProbe.Streams(reader);
            int video = streams.Where(s => s.Video).Select(s => s.Index).DefaultIfEmpty(-1).First();
            audio = streams.Count(s => !s.Video);
            if (video < 0)
            {
                videoError = "no video stream";
            }
            reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
            foreach (var (index, isVideo) in streams)
            {
                // Extra video streams stay deselected; only the first is decoded.
                if (isVideo && index != video)
                {
                    continue;
                }
                using var type = MediaFactory.MFCreateMediaType();
                type.Set(MediaTypeAttributeKeys.MajorType, isVideo ? MediaTypeGuids.Video : MediaTypeGuids.Audio)
                    .CheckError();
                type.Set(MediaTypeAttributeKeys.Subtype, isVideo ? VideoFormatGuids.NV12 : AudioFormatGuids.Float)
                    .CheckError();
                try
                {
                    // A stream whose decoder rejects the requested output records the error and
                    // stays deselected, so the read loop never waits for it.
                    reader.SetCurrentMediaType(index, type);
                }
                catch (SharpGen.Runtime.SharpGenException ex)
                {
                    string error = $"decoder 0x{ex.HResult:X8}";
                    if (isVideo)
                    {
                        videoError = error;
                    }
                    else
                    {
                        audioError = error;
                    }
                    continue;
                }
                reader.SetStreamSelection(index, true);
                if (!isVideo)
                {
                    // Only audio streams that accepted the output get an entry, and pending is
                    // built from these keys.
                    ends[index] = 0;
                }
            }
            if (videoError is null || ends.Count > 0)
            {
                var pending = new HashSet<int>(ends.Keys);
                if (videoError is null)
                {
                    pending.Add(video);
                }
                var firsts = new Dictionary<int, long>();
                while (pending.Count > 0)
                {
                    using var sample = reader.ReadSample(SourceReaderIndex.AllStreams, 0,
                        out int index, out SourceReaderFlag flags, out long stamp);
                    // An error on any stream stops reading all of them. It is charged to video
                    // when it came from the video stream and to audio otherwise.
                    if ((flags & SourceReaderFlag.Error) != 0)
                    {
                        string error = "decode error";
                        if (index == video)
                        {
                            videoError = error;
                        }
                        else
                        {
                            audioError = error;
                        }
                        break;
                    }
                    if (sample is not null)
                    {
                        firsts.TryAdd(index, stamp);
                        double end = Units.Seconds(stamp + sample.SampleDuration);
                        if (index == video)
                        {
                            if (frames == 0)
                            {
                                // The video span runs from the first frame's timestamp to the
                                // latest frame end. Frames starting at 0.5 s and ending at 10.5 s
                                // give 10.0 s, whatever gaps lie between.
                                start = Units.Seconds(stamp);
                            }
                            frames++;
                            last = Math.Max(last, end);
                            if (progress is not null && frames % 300 == 0 && duration > 0)
                            {
                                progress(Math.Min(1.0, last / duration));
                            }
                        }
                        else if (ends.ContainsKey(index))
                        {
                            // Audio length is the sum of sample durations, so gaps between
                            // timestamps don't add to it.
                            ends[index] += Units.Seconds(sample.SampleDuration);
                        }
                    }
                    if ((flags & SourceReaderFlag.EndOfStream) != 0)
                    {
                        pending.Remove(index);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or System.Runtime.InteropServices.COMException or InvalidCastException)
        {
            string error = $"0x{ex.HResult:X8}";
            // Fills only the error slots still empty, so a decoder error found earlier keeps its
            // more specific text.
            videoError ??= error;
            audioError ??= error;
        }
        // A video stream that opened and read without error but yielded nothing still counts as
        // failing.
        if (videoError is null && frames == 0)
        {
            videoError = "no frames decoded";
        }
        progress?.Invoke(1.0);
        AppLog.Write($"rescue verify: {frames} frames {start.ToString("F3", CultureInfo.InvariantCulture)}–{last.ToString("F3", CultureInfo.InvariantCulture)} s, {audio} audio " +
            $"({string.Join(", ", ends.Values.Select(s => s.ToString("F3", CultureInfo.InvariantCulture)))} s), video {videoError ?? "ok"}, audio {audioError ?? "ok"}");
        // The audio length reported is that of the longest decoded audio stream, or 0 when none
        // decoded.
        return new Verification(duration, frames, Math.Max(0, last - start), videoError, audio,
            ends.Values.DefaultIfEmpty(0).Max(), audioError);
    }
}
