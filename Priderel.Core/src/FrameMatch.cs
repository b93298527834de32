using System.Numerics;
using System.Text.Json;

namespace Priderel.Core;

/// <summary>
/// The cut's own constraints on the cutter: the frames each track carries, and that the copy
/// carries each of the source's, or at most one more - the boundary frame the cut works around.
/// A frame too few is a truncated file, not a clip.
/// </summary>
public static class FrameMatch
{
    public const int ExtraAllowed = 1;

    /// <summary>Empty when the times agree, else why not - for the log that reads beside the file it guards.</summary>
    public static string? Problem(IReadOnlyList<double> sourceTimes, IReadOnlyList<double> copyTimes)
    {
        // Both are sorted, so the input order does not matter.
        double[] source = sourceTimes.OrderBy(t => t).ToArray();
        double[] copy = copyTimes.OrderBy(t => t).ToArray();
        if (copy.Length < source.Length)
            return $"frame count {copy.Length} instead of {source.Length}";
        if (copy.Length > source.Length + ExtraAllowed)
            return $"frame count {copy.Length} instead of {source.Length} (more than {ExtraAllowed} extra)";

        // The smallest gap between distinct times; duplicates within 1 µs are ignored.
        double gap = double.MaxValue;
        for (int i = 1; i < source.Length; i++)
            if (source[i] - source[i - 1] > 1e-6)
                gap = Math.Min(gap, source[i] - source[i - 1]);
        // Half the smallest gap, at most 4 ms, so one copy time can match only one source time.
        // For example, a 5 ms gap gives 2.5 ms.
        double tolerance = Math.Min(0.004, gap == double.MaxValue ? 0.004 : gap / 2);

        // Copy frames earlier than the next source frame are skipped, and each copy frame is
        // matched at most once.
        int c = 0;
        for (int s = 0; s < source.Length; s++)
        {
            while (c < copy.Length && copy[c] < source[s] - tolerance) c++;   // the boundary frames
            if (c >= copy.Length || Math.Abs(copy[c] - source[s]) > tolerance)
                return $"picture {s} at {source[s]:F4} s is missing from the copy " +
                       $"(source {Around(source, s)}; copy {Around(copy, Math.Min(c, copy.Length - 1))})";
            c++;
        }
        return null;
    }

    private static string Around(double[] t, int i)
        => string.Join(" ", t.Skip(Math.Max(0, i - 3)).Take(7).Select(x => x.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>Presentation times of a track's frames, seconds from its first, in presentation order.</summary>
    public static IReadOnlyList<double> Times(Mp4MediaTrack t)
    {
        if (t.Timescale == 0 || t.Samples.Count == 0) return Array.Empty<double>();
        // Presentation time is decode time plus composition offset. Times count from the earliest,
        // not from the first in decode order, and are sorted, since FramePlan.For needs them ascending.
        var starts = t.Samples.Select(x => x.DecodeTicks + x.CompositionOffset).Order().ToArray();
        long first = starts.Min();
        return starts.Select(x => (double)(x - first) / t.Timescale).ToArray();
    }
}

/// <summary>
/// Where the pictures of a track land after a cut: an evenly spaced track keeps its native rate
/// and its times, an uneven one is laid onto a fixed grid of 30 or 60 fps, each slot showing the
/// source frame due at it.
/// </summary>
public sealed class FramePlan
{
    /// <summary>
    /// A frame due within half a millisecond of a slot counts as due at it.
    /// </summary>
    private const double Eps = 0.0005;

    public bool Resampled { get; }
    public (uint timescale, uint delta) Rate { get; }     // the native rate, or the grid's (30, 1) or (60, 1)
    public IReadOnlyList<double> SlotTimes { get; }       // position in the source-relative timebase
    public IReadOnlyList<int> SourceOfSlot { get; }       // the source frame shown at the slot
    public IReadOnlyList<int> FirstSlotOf { get; }        // the slot where each source frame starts showing
    public int Skipped { get; }

    private FramePlan(bool resampled, (uint, uint) rate, double[] slots,
                      int[] sourceOf, int[] firstOf, int skipped = 0)
    {
        Resampled = resampled;
        Rate = rate;
        SlotTimes = slots;
        SourceOfSlot = sourceOf;
        FirstSlotOf = firstOf;
        Skipped = skipped;
    }

    /// <summary>
    /// The grid rate for a track's average rate: 30 fps up to an average of 30.5, 60 above it.
    /// </summary>
    public static int GridRate(double averageRate) => averageRate > 30.5 ? 60 : 30;

    public static FramePlan For(IReadOnlyList<double> times, (uint timescale, uint delta) nativeRate)
    {
        double[] src = times.ToArray();
        int n = src.Length;
        var identity = new FramePlan(false, nativeRate, src, Enumerable.Range(0, n).ToArray(),
                                     Enumerable.Range(0, n).ToArray());
        // Fewer than three frames always keep the native plan.
        if (n < 3) return identity;

        // The smallest and largest gaps between distinct times: a track whose gaps agree within
        // two milliseconds is evenly spaced and keeps its native rate.
        double gap = double.MaxValue, maxGap = 0;
        for (int i = 1; i < n; i++)
        {
            double d = src[i] - src[i - 1];
            if (d <= 1e-6) continue;
            gap = Math.Min(gap, d);
            maxGap = Math.Max(maxGap, d);
        }
        if (gap == double.MaxValue || maxGap - gap <= 0.002) return identity;

        double span = src[n - 1] - src[0];
        // The average rate is intervals over span; for example, an average of 48 fps takes the 60
        // fps grid.
        int rate = GridRate(span > 0 ? (n - 1) / span : 30);
        double period = 1.0 / rate;

        // Slot s takes the source frame in playback at s * period: each source frame is shown
        // where it was due and held until the next is. The slots end where the last frame first
        // shows.
        var slots = new List<double>();
        var sourceOf = new List<int>();
        var firstOf = Enumerable.Repeat(-1, n).ToArray();
        int current = 0;
        for (int k = 0; ; k++)
        {
            // Each slot time is multiplied out from the first time, so no rounding drift builds
            // up.
            double t = src[0] + k * period;
            while (current + 1 < n && src[current + 1] <= t + Eps) current++;
            slots.Add(t);
            sourceOf.Add(current);
            if (firstOf[current] < 0) firstOf[current] = k;
            // Stops at the slot where the last frame first shows.
            if (current == n - 1) break;
        }
        // A source frame no slot shows is given the slot at or after its time, and counted.
        int skipped = 0;
        for (int i = 0; i < n; i++) if (firstOf[i] < 0)
        {
            skipped++;
            // For example, at 30 fps a frame at 0.05 s gives 1.5, so it takes slot 2. The result
            // is clamped to the last slot.
            firstOf[i] = Math.Min(slots.Count - 1, (int)Math.Ceiling((src[i] - src[0]) / period - Eps));
        }
        return new FramePlan(true, ((uint)rate, 1), slots.ToArray(), sourceOf.ToArray(), firstOf, skipped);
    }

    /// <summary>A clip stream's rate: the source video's bits over the clip's seconds, half again, within 1 to 40 Mbit/s.</summary>
    public static uint CopyBitrate(long sourceVideoBytes, double seconds)
        => (uint)Math.Clamp(sourceVideoBytes * 8 / Math.Max(0.1, seconds) * 1.5, 1e6, 40e6);
}
