namespace Priderel.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// What an independent decode found of one stream of a delivered recording.
/// </summary>
public sealed record DecodedStream(
    bool IsVideo,
    long Samples,
    double FirstSeconds,
    double EndSeconds,
    bool ReachedEnd,
    int Gaps,
    string? Error,
    double? Peak);

/// <summary>
/// A failing check with Required false is reported but does not fail the run.
/// </summary>
public sealed record SelfTestCheck(string Name, bool Ok, bool Required, string Detail);

/// <summary>
/// The verdict of the self-test, derived from what was measured of a delivered
/// recording. A check that is not `required` is measured but does not fail the
/// test: real machines can come up short without the file being wrong.
/// </summary>
public static class SelfTestChecks
{
    private static string F(double v)
    {
        // Invariant culture with three decimals: 1.5 becomes "1.500" on every machine locale.
        return v.ToString("F3", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Whether a measured span is the requested one within allowed deviation:
    /// not shorter than the request by more than maxShort, not longer by more
    /// than maxLong.
    /// </summary>
    public static bool Within(double measured, double expected, double maxShort, double maxLong)
    {
        // NaN or infinite values never pass. Both bounds are inclusive: with expected 10, maxShort
        // 0.5 and maxLong 1, anything from 9.5 to 11 passes.
        return double.IsFinite(measured) && double.IsFinite(expected) &&
               measured >= expected - maxShort && measured <= expected + maxLong;
    }

    private static SelfTestCheck Length(
        string name,
        double? measured,
        double expected,
        double maxShort,
        double maxLong,
        bool required = true)
    {
        // An unmeasured span is a failed check that keeps its Required flag, not a skipped one.
        if (measured is not { } span)
        {
            return new SelfTestCheck(name, false, required, "not measured");
        }
        var ok = Within(span, expected, maxShort, maxLong);
        return new SelfTestCheck(
            name,
            ok,
            required,
            F(span) + " s, expected " + F(expected) + " s (−" + F(maxShort) + " / +" + F(maxLong) + ")");
    }

    /// <summary>
    /// The checks on the delivered file(s) of a record or recover run:
    /// the file's own tables and an independent decode of what is on disk,
    /// for the video and, when recorded, the audio.
    /// </summary>
    public static List<SelfTestCheck> Delivered(
        double expectedSeconds,
        double maxShortSeconds,
        double maxLongSeconds,
        bool audioExpected,
        Mp4Info? structure,
        IReadOnlyList<DecodedStream>? decoded,
        double? containerSeconds,
        int fps = 30)
    {
        var checks = new List<SelfTestCheck>();

        // The file's own tables: both tracks, a sensible end.
        if (structure is null)
        {
            checks.Add(new SelfTestCheck("file.structure", false, true, "the MP4 structure was not read"));
        }
        else
        {
            // A file counts as clean only with a moov box, no reported problems and no torn tail
            // bytes.
            var clean = structure.HasMoov && structure.Problems.Count == 0 && structure.TornTailBytes == 0;
            checks.Add(new SelfTestCheck(
                "file.structure",
                clean,
                true,
                clean
                    ? structure.TopLevelSummary + "; " + structure.FileBytes + " bytes"
                    : structure.TopLevelSummary + "; problems: " + (structure.Problems.Count == 0 ? "no moov" : string.Join(" | ", structure.Problems))));

            var video = structure.Video;
            checks.Add(new SelfTestCheck("video.track", video is not null, true, video is null ? "no video track" : video.Codec + ", timescale " + video.Timescale));
            checks.Add(new SelfTestCheck("video.frames", video is not null && video.SampleCount > 0, true, (video?.SampleCount ?? 0) + " frames in the file"));
            checks.Add(Length("video.length", video?.DurationSeconds, expectedSeconds, maxShortSeconds, maxLongSeconds));
            // A heavily loaded CPU can drop a few frames without the file being
            // wrong, so a shortfall is reported yet never fails the test (not
            // required). The length is the check that survives a slow machine.
            var expectedFrames = expectedSeconds * fps;
            // Half the nominal count is the threshold. For 10 s at 30 fps that is 300 expected
            // frames, and 150 still pass.
            checks.Add(new SelfTestCheck(
                "video.cadence",
                video is not null && video.SampleCount >= expectedFrames * 0.5,
                false,
                (video?.SampleCount ?? 0) + " frames, " + F(expectedFrames) + " at a steady " + fps + " fps (not required: a slow encoder drops frames, the length must still hold)"));

            // The audio checks exist only when audio is expected, so a video-only run never fails
            // on a missing audio track.
            if (audioExpected)
            {
                var audio = structure.Audio;
                checks.Add(new SelfTestCheck("audio.track", audio is not null, true, audio is null ? "no audio track" : audio.Codec + ", timescale " + audio.Timescale));
                checks.Add(new SelfTestCheck("audio.samples", audio is not null && audio.SampleCount > 0, true, (audio?.SampleCount ?? 0) + " audio packets in the file"));
                checks.Add(Length("audio.length", audio?.DurationSeconds, expectedSeconds, maxShortSeconds, maxLongSeconds));
                if (video is not null && audio is not null)
                {
                    // The ends may differ by up to 0.5 s. This check is not required.
                    checks.Add(new SelfTestCheck(
                        "av.ends.together",
                        Math.Abs(video.EndSeconds - audio.EndSeconds) <= 0.5,
                        false,
                        "video ends at " + F(video.EndSeconds) + " s, audio at " + F(audio.EndSeconds) + " s"));
                }
            }
        }

        // This check is added even when the structure could not be read, so the container length
        // is always reported.
        checks.Add(Length("container.length", containerSeconds, expectedSeconds, maxShortSeconds, maxLongSeconds));

        // The signal itself: both streams decode on their own and cover the
        // whole recording, up to the requested end.
        if (decoded is null)
        {
            checks.Add(new SelfTestCheck("decode", false, true, "the file was not decoded"));
        }
        else
        {
            // Only the first video stream and the first non-video stream are examined. Any others
            // are ignored.
            checks.Add(DecodeCheck("decode.video", decoded.FirstOrDefault(d => d.IsVideo), expectedSeconds, maxShortSeconds, maxLongSeconds));
            if (audioExpected)
            {
                var audio = decoded.FirstOrDefault(d => !d.IsVideo);
                checks.Add(DecodeCheck("decode.audio", audio, expectedSeconds, maxShortSeconds, maxLongSeconds));
                // The test plays a quiet tone; anything above silence shows that
                // a signal was recorded rather than a mute track.
                checks.Add(new SelfTestCheck(
                    "audio.not.silent",
                    audio?.Peak is { } peak && peak > 0.001,
                    false,
                    audio?.Peak is { } p
                        ? "peak " + F(p) + " of full scale (the test plays a quiet tone; a muted or absent output device gives silence)"
                        : "peak not measured"));
            }
        }
        return checks;
    }

    /// <summary>
    /// A stream passes only with no error, its end reached, at least one sample, and an end time
    /// within tolerance. The first timestamp and gap count are reported but not judged.
    /// </summary>
    private static SelfTestCheck DecodeCheck(string name, DecodedStream? d, double expected, double maxShort, double maxLong)
    {
        if (d is null)
        {
            return new SelfTestCheck(name, false, true, "no such stream was decoded");
        }
        var ok = d.Error is null && d.ReachedEnd && d.Samples > 0 && Within(d.EndSeconds, expected, maxShort, maxLong);
        return new SelfTestCheck(
            name,
            ok,
            true,
            d.Samples + " samples decoded, " + F(d.FirstSeconds) + " → " + F(d.EndSeconds) + " s, end of stream " + (d.ReachedEnd ? "reached" : "NOT reached") + ", " + d.Gaps + " gaps" + (d.Error is null ? "" : ", error: " + d.Error));
    }

    /// <summary>
    /// What a crash cost: the span recorded when the process died against what
    /// the rescue left. The loss is what was recorded but not rescued.
    /// </summary>
    public static double LossSeconds(double recordedAtKill, double rescued)
    {
        // The result is negative when the rescue is longer than what was recorded.
        return recordedAtKill - rescued;
    }

    public static List<SelfTestCheck> CrashLoss(double recordedAtKill, double? rescued)
    {
        if (rescued is not { } left)
        {
            // With nothing rescued, the only check is a failing required crash.loss.
            return new List<SelfTestCheck>(1)
            {
                new SelfTestCheck("crash.loss", false, true, "nothing was rescued of " + F(recordedAtKill) + " s"),
            };
        }
        var loss = LossSeconds(recordedAtKill, left);
        // Example: 10.0 s recorded and 8.8 s rescued gives a loss of 1.2 s. That passes the
        // required 1.5 s limit but fails the unrequired 1 s promise. The rescue may exceed the
        // recording by 0.5 s before crash.not.longer fails.
        return new List<SelfTestCheck>(3)
        {
            new SelfTestCheck(
                "crash.loss",
                loss <= 1.5,
                true,
                "rescued " + F(left) + " s of " + F(recordedAtKill) + " s: lost " + F(loss) + " s (limit " + F(1.5) + " s)"),
            new SelfTestCheck(
                "crash.not.longer",
                left <= recordedAtKill + 0.5,
                true,
                "rescued " + F(left) + " s cannot exceed the " + F(recordedAtKill) + " s recorded"),
            new SelfTestCheck("crash.promise.1s", loss <= 1.0, false, "lost " + F(loss) + " s against the promised " + F(1.0) + " s"),
        };
    }

    /// <summary>
    /// Video-frame growth while the recording runs, from (elapsed seconds,
    /// frame count) samples in recording order: when the frames first grew,
    /// and the longest stretch without growth, including the tail after the
    /// last growth.
    /// </summary>
    public static (double? firstGrowthElapsedSeconds, double? largestGapSeconds) Growth(IReadOnlyList<(double Elapsed, long Frames)> samples)
    {
        double? first = null;
        double? lastGrowth = null;
        double? largest = null;
        // Starting at zero means samples with no frames yet are never counted as growth. A drop in
        // the count is also treated as no growth.
        long lastFrames = 0;
        foreach (var (q, fr) in samples)
        {
            if (fr <= lastFrames)
            {
                continue;
            }
            first ??= q;
            if (lastGrowth is { } previous)
            {
                largest = Math.Max(largest ?? 0, q - previous);
            }
            lastGrowth = q;
            lastFrames = fr;
        }
        // The tail counts as a gap. For samples (1,0), (2,30), (5,30), (6,60), (9,60): first
        // growth is at 2, the gap between growths is 4, the tail is 3, so the largest is 4.
        // Without any growth both results stay null.
        if (lastGrowth is { } last && samples.Count > 0)
        {
            largest = Math.Max(largest ?? 0, samples[^1].Elapsed - last);
        }
        return (first, largest);
    }
}
