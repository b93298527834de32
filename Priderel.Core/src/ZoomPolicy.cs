namespace Priderel.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// Zoom and export decisions shared by the editor and the export, so both
/// agree on what a level may reach.
///
/// A level of SourceHeight/ExportHeight is the sharpest a render keeps: a
/// larger zoom scales the crop up beyond the detail the source carries.
/// </summary>
public static class ZoomPolicy
{
    public const double DefaultLevel = 1.5;
    public const double MaxLevel = 2.0;

    public const int ExportRows = 1080;
    public const int SharpRows = 2160;

    /// <summary>The export height for a source of the given height.</summary>
    public static int ExportHeight(int sourceHeight)
    {
        // The height is clamped to [2, 1080], then rounded down to even: 1081 gives 1080, 721
        // gives 720, 0 and 3 both give 2.
        int rows = Math.Min(ExportRows, Math.Max(2, sourceHeight));
        return rows - rows % 2;
    }

    /// <summary>
    /// The sharpest level a render may use, once <see cref="ExportHeight"/>
    /// has resolved the output height for this source. 1 when that height is
    /// unknowable.
    /// </summary>
    public static double SharpLimit(int sourceHeight, int exportHeight)
        => exportHeight > 0 ? Math.Max(1, (double)sourceHeight / exportHeight) : 1;

    /// <summary>
    /// A level beyond both the default and the sharp limit: worth a caveat, not an error.
    /// The small float allowance is shared by the editor and the exporter,
    /// so they agree on which levels count.
    /// </summary>
    public static bool IsSofter(double level, double sharpLimit)
        => level > Math.Max(DefaultLevel, sharpLimit) + 1e-9;

    /// <summary>The quick-level choices, ascending.</summary>
    public static readonly double[] Levels = [1.25, 1.5, 1.8, 2.0];
}

/// <summary>
/// How long the export still has to go, judged from how far it has come in
/// how long.
///
/// The windowed estimate differentiates only the last <see cref="Window"/>
/// seconds of progress, so an earlier phase that ran faster or slower than
/// the current one does not dominate the rate.
/// </summary>
public static class ZoomEta
{
    /// <summary>
    /// Seconds of export before any estimate is given.
    /// </summary>
    public const double MinElapsed = 10;

    /// <summary>One percent moving at all is the smallest evidence the estimate uses.</summary>
    public const double MinFraction = 0.01;

    /// <summary>How many seconds of export one differentiation span covers.</summary>
    public const double Window = 10;

    /// <summary>Seconds left to export, or null when there is not yet anything honest to say.</summary>
    public static double? Remaining(double elapsed, double fraction)
    {
        // The comparisons are negated so a NaN elapsed or fraction fails them. A fraction of 1 or
        // more always returns 0, even before MinElapsed. At elapsed 20 and fraction 0.25, the
        // result is 20 * 0.75 / 0.25 = 60 s.
        if (!(elapsed >= MinElapsed) || !(fraction >= MinFraction) || !(fraction < 1) || !double.IsFinite(elapsed))
            return fraction >= 1 ? 0 : null;
        return elapsed * (1 - fraction) / fraction;
    }

    /// <summary>
    /// The same estimate from a series of (elapsed, fraction) samples, using the
    /// rate between the latest sample and the last one at least a window
    /// earlier (or the first, when none is). Null while that span is shorter
    /// than half a window or shows no progress.
    /// </summary>
    public static double? Remaining(IReadOnlyList<(double Elapsed, double Fraction)> samples)
    {
        if (samples.Count == 0) return null;
        var last = samples[^1];
        if (last.Fraction >= 1) return 0;
        if (last.Elapsed < MinElapsed || last.Fraction < MinFraction) return null;
        (double Elapsed, double Fraction)? before = null;
        // Samples must ascend by elapsed time. This finds the newest one at least a window older
        // than the latest.
        for (int i = samples.Count - 1; i >= 0; i--)
            if (samples[i].Elapsed <= last.Elapsed - Window) { before = samples[i]; break; }
        var from = before ?? samples[0];
        // The span must be at least 5 s and show forward progress. A stall or a backward step
        // returns null, which also keeps rate above zero.
        if (last.Elapsed - from.Elapsed < Window / 2 || !(last.Fraction > from.Fraction)) return null;
        double rate = (last.Fraction - from.Fraction) / (last.Elapsed - from.Elapsed);
        // From (30 s, 0.40) to (40 s, 0.50), the rate is 0.01 per second, leaving 0.5 / 0.01 = 50
        // s.
        return (1 - last.Fraction) / rate;
    }
}

/// <summary>
/// What an export is going to write: its output size, frame rate and video
/// rate, and how much disk it reserves before it starts.
///
/// The output keeps the source's aspect at the export height. The renderer's
/// final bound is the video-only ceiling in <see cref="ZoomSizeGuard"/>
/// (<see cref="ZoomSizeGuard.Ceiling"/> and <see cref="ZoomSizeGuard.AllowedVideoBytes"/>).
/// </summary>
public sealed record ZoomExportPlan
{
    /// <summary>How far an HEVC source's video rate is raised for the output.</summary>
    public const double SourceFactor = 1.2;

    public const double HevcLimitFactor = 1.5;

    /// <summary>The lowest rate <see cref="Bitrate"/> returns for a source whose rate is known.</summary>
    public const int MinimumBitrate = 200_000;

    public int SourceWidth { get; init; }
    public int SourceHeight { get; init; }
    public double SourceFps { get; init; }
    public double SourceVideoBitrate { get; init; }
    public double SourceSeconds { get; init; }
    public bool Hevc { get; init; }

    public int OutWidth { get; init; }
    public int OutHeight { get; init; }
    public int Fps { get; init; }

    /// <summary>The first encode's video rate. The size guard lowers it only if that encode is still too big.</summary>
    public int VideoBitrate { get; init; }
    public bool HasAudio { get; init; }

    /// <summary>The sharpest level for this source at the output height.</summary>
    public double SharpLimit => ZoomPolicy.SharpLimit(SourceHeight, OutHeight);

    /// <summary>The render will be held to its source size when it finishes.</summary>
    public bool SizeGuarded => !Hevc;

    /// <summary>
    /// What this launch reserves before it starts: the video plus a
    /// 256 kbit/s audio allowance when there is audio, over the source's
    /// length, with ten percent headroom, doubled, plus 500 MB.
    /// </summary>
    public long NeededBytes => (long)((VideoBitrate + (HasAudio ? 256_000 : 0)) / 8.0 * SourceSeconds * 1.1 * 2) + 500_000_000L;

    /// <summary>
    /// The plan at the recorded frame rate, clamped to 10-60, with the video
    /// rate recomputed for that frame rate.
    /// </summary>
    public ZoomExportPlan Following(int recordedFps)
    {
        // Unlike For, which floors at 30, this lets a recorded 15 fps through. The rate is
        // recomputed because the budget scales with fps.
        int fps = Math.Min(60, Math.Max(10, recordedFps));
        return this with { Fps = fps, VideoBitrate = Bitrate(SourceVideoBitrate, OutWidth, OutHeight, fps, Hevc) };
    }

    /// <summary>The output size: the source's aspect at a height, snapped to an even width.</summary>
    public static (int Width, int Height) OutSize(double sourceWidth, double sourceHeight, int outHeight)
    {
        // 2560x1440 at 1080 rows gives 1920. An odd result is rounded up, so 1281x720 gives 1282.
        int width = (int)Math.Round(sourceWidth * outHeight / sourceHeight, MidpointRounding.AwayFromZero);
        if (width % 2 == 1) width += 1;
        return (width, outHeight);
    }

    /// <summary>
    /// A bpp-based rate, lowered to what the source was coded at.
    /// 0.07 bpp at 1080p30 is 4.4 Mbit/s, and the budget never goes below
    /// 2 Mbit/s; a source whose bitrate is unknown gets the budget.
    /// </summary>
    public static int Bitrate(double sourceVideoBitrate, int outWidth, int outHeight, int fps, bool hevc = false)
    {
        // The product is taken in doubles so it cannot overflow int. 1920*1080*30*0.07 =
        // 4,354,560. 1280*720*30*0.07 = 1,935,360, which is raised to 2,000,000.
        int budget = Math.Max(2_000_000, (int)((double)outWidth * (double)outHeight * fps * 0.07));
        if (!double.IsFinite(sourceVideoBitrate) || sourceVideoBitrate <= 0) return budget;
        // An HEVC source at 3 Mbit/s gets 3.6 Mbit/s. Any source is capped at the budget and
        // floored at MinimumBitrate.
        return Math.Max(MinimumBitrate, Math.Min(budget, (int)(sourceVideoBitrate * (hevc ? SourceFactor : 1))));
    }

    /// <summary>The default export target for a source.</summary>
    public static ZoomExportPlan For(int width, int height, double fps, double videoBitrate, double seconds, bool hevc, bool hasAudio)
    {
        int outHeight = ZoomPolicy.ExportHeight(height);
        var (outWidth, _) = OutSize(width, height, outHeight);
        // Rounded away from zero, so 29.97 gives 30 and 59.94 gives 60. 24 fps is raised to 30,
        // and a non-finite rate becomes 30.
        int outFps = Math.Max(30, (int)Math.Round(double.IsFinite(fps) ? fps : 30, MidpointRounding.AwayFromZero));
        return new ZoomExportPlan
        {
            SourceWidth = width, SourceHeight = height, SourceFps = fps,
            SourceVideoBitrate = videoBitrate, SourceSeconds = seconds,
            Hevc = hevc,
            OutWidth = outWidth, OutHeight = outHeight,
            Fps = outFps, VideoBitrate = Bitrate(videoBitrate, outWidth, outHeight, outFps, hevc),
            HasAudio = hasAudio,
        };
    }

    /// <summary>
    /// The recording's fps as it was measured, or null when the notes do not
    /// say one. Only constant-framerate recordings count: a variable one's
    /// average is not a rate the export should spend bits on. The value is
    /// not floored at 30.
    /// </summary>
    public static int? RecordedFps(IEnumerable<string> notes)
    {
        foreach (var n in notes)
        {
            // The cheap prefix test skips non-video notes before any regex runs.
            if (!n.StartsWith("video", StringComparison.Ordinal)) continue;
            var m = System.Text.RegularExpressions.Regex.Match(n, @"^video:? .*?(\d+(?:\.\d+)?) fps\b");
            // NumberStyles.AllowDecimalPoint accepts digits and one decimal point; a rate such as
            // 29.97 is rounded away from zero. Only the "video: constant ..." and "video WxH ..."
            // forms are accepted.
            if (m.Success && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out double rate)
                && (int)Math.Round(rate, MidpointRounding.AwayFromZero) is int fps && fps > 0
                && (n.StartsWith("video: constant ", StringComparison.Ordinal) || System.Text.RegularExpressions.Regex.IsMatch(n, @"^video \d+x\d+ ")))
                return fps;
        }
        return null;
    }
}
