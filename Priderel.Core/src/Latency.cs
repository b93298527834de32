/*
 * Estimates the delay between real events and their appearance in video frames, using either known
 * flash times checked against frame brightness or claps found in an audio level track and matched
 * to motion spikes. LevelEnvelope turns raw audio samples into per-hop decibel values for
 * AudioOnsets, and LatencyFrameGrid turns BGRA frames into brightness and motion values that
 * callers can wrap as FrameSample series. Both estimators collect one millisecond offset per
 * usable event and pass the list to Finish, which drops outliers and applies the spread and range
 * checks. The remaining helpers clamp or convert stored and manually stepped latency values.
 */
namespace Priderel.Core;

/// <summary>
/// Ms is the median of the kept offsets, SpreadMs their median absolute deviation, Used the kept
/// count, Tried the events attempted, and PerEvent every offset before outlier removal.
/// </summary>
public sealed record LatencyEstimate(
    double Ms, double SpreadMs, int Used, int Tried, IReadOnlyList<double> PerEvent);

public enum LatencyFailureKind
{
    FlashNotVisible, TooFewClaps, Inconsistent, OutOfRange
}

/// <summary>
/// Value holds the usable clap count for TooFewClaps, the spread for Inconsistent and the median
/// for OutOfRange; for FlashNotVisible it stays 0.
/// </summary>
public sealed record LatencyFailure(LatencyFailureKind Kind, double Value = 0);

public static class CameraLatency
{
    public const double MinPlausibleMs = -40, MaxPlausibleMs = 600;
    public const double ManualMax = 600, ManualStep = 10;

    public static (LatencyEstimate? Estimate, LatencyFailure? Failure) EstimateFlash(
        IReadOnlyList<double> flashes, IEnumerable<FrameSample> luma,
        double minStep = 2, double maxSpreadMs = 25)
    {
        // Sorting by time is required because FindIndex and the neighbour interpolation below
        // assume time order.
        var series = luma.OrderBy(f => f.T).ToList();
        var offsets = new List<double>();
        foreach (var flash in flashes)
        {
            var before = series.Where(x => x.T >= flash - 0.4 && x.T < flash).Select(x => x.Value).ToList();
            var after = series.Where(x => x.T >= flash && x.T <= flash + 0.8).ToList();
            if (before.Count < 3 || after.Count < 3) continue;
            var baseLevel = Median(before);
            var rise = series.Where(x => x.T >= flash + 0.4 && x.T <= flash + 0.8).Select(x => x.Value).ToList();
            if (rise.Count < 3) continue;
            var peakLevel = Median(rise);
            // The scaled median absolute deviation of the pre-flash window estimates noise. With a
            // baseline of 20 and a MAD of 1, the step must exceed max(2, 8.9), so a plateau of 30
            // passes.
            var noise = 1.4826 * Median(before.Select(v => Math.Abs(v - baseLevel)).ToList());
            if (peakLevel - baseLevel < Math.Max(minStep, 6 * noise)) continue;
            var values = after.Select(x => x.Value).ToList();
            var peak = peakLevel;
            // A three-point running median over the post-flash window can raise the peak without
            // letting a single-frame spike set the half level.
            for (var i = 1; i < values.Count - 1; i++)
                peak = Math.Max(peak, Median([values[i - 1], values[i], values[i + 1]]));
            var half = baseLevel + (peak - baseLevel) / 2;
            var k = series.FindIndex(x => x.T >= flash && x.Value >= half);
            // A k of -1 means the half level was never reached, and 0 leaves no earlier sample to
            // interpolate from.
            if (k <= 0) continue;
            var a = series[k - 1];
            var b = series[k];
            var fraction = b.Value == a.Value ? 1.0 : (half - a.Value) / (b.Value - a.Value);
            // Example: half 25, a = 20 at 1.100 s, b = 30 at 1.133 s gives fraction 0.5 and r =
            // 1.1165 s, so a flash at 1.0 s yields 116.5 ms. The result is never earlier than the
            // flash.
            var r = Math.Max(flash, a.T + Math.Max(0, Math.Min(1, fraction)) * (b.T - a.T));
            offsets.Add((r - flash) * 1000);
        }
        return offsets.Count < 3
            ? (null, new LatencyFailure(LatencyFailureKind.FlashNotVisible))
            : Finish(offsets, flashes.Count, maxSpreadMs);
    }

    public static List<double> AudioOnsets(double t0, double hop,
        IReadOnlyList<float> db, float rise = 20)
    {
        var onsets = new List<double>();
        if (db.Count <= 10) return onsets;
        // The floor is the 20th-percentile level, and Power measures linear power above it.
        var floor = db.OrderBy(x => x).ElementAt(db.Count / 5);
        double Power(int i) => Math.Max(0,
            Math.Pow(10, db[i] / 10.0) - Math.Pow(10, floor / 10.0));
        var i = 0;
        while (i < db.Count)
        {
            if (db[i] >= floor + rise)
            {
                var start = i;
                while (start > 0 && db[start - 1] >= floor + 10) start--;
                var t = t0 + start * hop;
                if (start + 1 < db.Count && Power(start + 1) > 0)
                {
                    var fraction = Math.Max(0, Math.Min(1, Power(start) / Power(start + 1)));
                    // Example: hop 0.01 s and Power(start) a quarter of Power(start + 1) shifts
                    // the onset 7.5 ms later.
                    t += (1 - fraction) * hop;
                }
                onsets.Add(t);
                // Skipping about 0.25 s (25 bins at hop 0.01) keeps one clap from producing
                // several onsets.
                i += Math.Max(1, (int)Math.Round(0.25 / hop, MidpointRounding.AwayFromZero));
            }
            else i++;
        }
        return onsets;
    }

    public static double? VisualContact(double audio, IReadOnlyList<FrameSample> motion)
    {
        // The index is taken before filtering, so it refers to the full motion list, which must be
        // time-sorted.
        var candidates = motion.Select((m, i) => (Sample: m, Index: i))
            .Where(x => x.Sample.T >= audio - 0.15 && x.Sample.T <= audio + 0.60).ToList();
        if (candidates.Count == 0) return null;
        var peak = candidates.MaxBy(x => x.Sample.Value);
        if (peak.Sample.Value <= 0) return null;
        var quiet = Median(motion.Select(m => m.Value).ToList());
        var range = peak.Sample.Value - quiet;
        // The peak must reach at least three times the median motion and at least one unit above
        // it.
        if (peak.Sample.Value < Math.Max(quiet * 3, quiet + 1) || range <= 0) return null;
        var settleBefore = peak.Index + 1;
        // This walks forward until motion falls to 35% of the peak's height above quiet. With no
        // such frame, or no frame between the peak and settling, the contact is rejected.
        while (settleBefore < motion.Count
            && (motion[settleBefore].Value - quiet) > 0.35 * range) settleBefore++;
        if (settleBefore >= motion.Count) return null;
        var crossing = settleBefore - 1;
        if (crossing < 1) return null;
        double Fraction(int i) => Math.Max(0, Math.Min(1,
            (motion[i].Value - quiet) / range));
        // If the last frame before settling is still above 90% of the range, the settling frame is
        // used instead. The time is interpolated from the preceding frame by that frame's fraction
        // of the range.
        var index = Fraction(crossing) > 0.9 ? settleBefore : crossing;
        return motion[index - 1].T
            + Fraction(index)
              * (motion[index].T - motion[index - 1].T);
    }

    public static (LatencyEstimate? Estimate, LatencyFailure? Failure) EstimateClaps(
        double audioT0, double hop, IReadOnlyList<float> db,
        IEnumerable<FrameSample> motion, double maxSpreadMs = 25)
    {
        var onsets = AudioOnsets(audioT0, hop, db);
        var frames = motion.OrderBy(x => x.T).ToList();
        var offsets = new List<double>();
        foreach (var onset in onsets)
            if (VisualContact(onset, frames) is { } contact)
                offsets.Add((contact - onset) * 1000);
        return offsets.Count < 2
            ? (null, new LatencyFailure(LatencyFailureKind.TooFewClaps, offsets.Count))
            : Finish(offsets, onsets.Count, maxSpreadMs);
    }

    internal static (LatencyEstimate? Estimate, LatencyFailure? Failure) Finish(
        List<double> values, int tried, double maxSpreadMs)
    {
        var med = Median(values);
        var mad = Median(values.Select(v => Math.Abs(v - med)).ToList());
        // Example: offsets 100, 105, 110 and 300 give a median of 107.5 and a MAD of 5, so the
        // threshold is 15 and 300 is dropped. The kept median is 105 with a spread of 5.
        var kept = values.Where(v => Math.Abs(v - med) <= Math.Max(3 * mad, 15)).ToList();
        var used = Median(kept);
        var spread = Median(kept.Select(v => Math.Abs(v - used)).ToList());
        if (spread > maxSpreadMs)
            return (null, new LatencyFailure(LatencyFailureKind.Inconsistent, spread));
        if (used < MinPlausibleMs || used > MaxPlausibleMs)
            return (null, new LatencyFailure(LatencyFailureKind.OutOfRange, used));
        return (new LatencyEstimate(used, spread, kept.Count, tried, values), null);
    }

    public static double Median(IReadOnlyList<double> v)
    {
        // An empty list yields 0, which callers reach only through the empty kept list in Finish.
        if (v.Count == 0) return 0;
        var s = v.OrderBy(x => x).ToList();
        return s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2;
    }

    public static double ClampStored(double ms) => Math.Max(0, Math.Min(1000, ms));
    /// <summary>
    /// A null current value starts from 0. Each step moves 10 ms and stays within 0 to 600.
    /// </summary>
    public static double StepManual(double? current, int direction)
        => Math.Max(0, Math.Min(ManualMax, (current ?? 0) + direction * ManualStep));

    /// <summary>
    /// Converts to seconds capped at 1, and returns 0 when the camera is not in the recording or no
    /// value is stored.
    /// </summary>
    public static double MicDelaySeconds(double? storedMs, bool cameraInRecording)
        => cameraInRecording && storedMs is { } ms ? Math.Max(0, Math.Min(1, ms / 1000)) : 0;

    public static bool BubbleRecorded(bool cameraOn, string mode, bool cameraFile)
        => cameraOn && (mode is "display" or "area" or "camera") && !cameraFile;
}

public sealed class LevelEnvelope
{
    /// <summary>
    /// Samples per hop, at least 1; for example, 480 for 0.01 s at 48000 Hz.
    /// </summary>
    private readonly int perHop;
    private double acc;
    private int count;
    public LevelEnvelope(double hop, int sampleRate)
    {
        perHop = Math.Max(1, (int)Math.Round(hop * sampleRate, MidpointRounding.AwayFromZero));
        Hop = hop; Db = [];
    }
    public double Hop { get; }
    public List<float> Db { get; }
    public void Add(ReadOnlySpan<float> samples)
    {
        foreach (var x in samples)
        {
            acc += (double)x * x; count++;
            if (count == perHop) Push();
        }
    }
    /// <summary>
    /// Flushes a partial hop, averaged over the samples actually received.
    /// </summary>
    public void Finish() { if (count > 0) Push(); }
    private void Push()
    {
        var rms = Math.Sqrt(acc / Math.Max(1, count));
        // The 1e-7 floor limits silence to -140 dB instead of negative infinity.
        Db.Add((float)(20 * Math.Log10(Math.Max(rms, 1e-7))));
        acc = 0; count = 0;
    }
}

public sealed class LatencyFrameGrid
{
    private byte[] previous = [];
    /// <summary>
    /// Samples a 64×36 grid at cell centres and weights green twice. Motion is the mean absolute
    /// change from the previous call's grid.
    /// </summary>
    public (double Luma, double Motion) Add(ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        var grid = new byte[64 * 36];
        long sum = 0;
        for (var y = 0; y < 36; y++)
        {
            // This takes the centre row of each cell; for example, y = 0 at height 720 gives row
            // 10.
            var py = (y * 2 + 1) * height / 72;
            for (var x = 0; x < 64; x++)
            {
                var px = (x * 2 + 1) * width / 128;
                var o = py * stride + px * 4;
                var value = (bgra[o] + 2 * bgra[o + 1] + bgra[o + 2]) / 4;
                grid[y * 64 + x] = (byte)value;
                sum += value;
            }
        }
        var motion = 0d;
        // The first call, and any call after a grid size change, reports zero motion.
        if (previous.Length == grid.Length)
        {
            long total = 0;
            for (var i = 0; i < grid.Length; i++) total += Math.Abs(grid[i] - previous[i]);
            motion = (double)total / grid.Length;
        }
        previous = grid;
        return (sum / (double)grid.Length, motion);
    }
}
