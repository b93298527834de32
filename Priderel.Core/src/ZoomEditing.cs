using System.Globalization;

namespace Priderel.Core;

/// <summary>The edits JustVideo.app makes to a plan: blocks of its own, for the planner to keep.</summary>
public static class ZoomEditing
{
    /// <summary>A block has to stay long enough to be seen and clicked on a time bar.</summary>
    public const double MinBlockSeconds = 1.0;

    public static ZoomBlock WithLevel(ZoomBlock b, double level)
    {
        // The level is clamped to 1.0–2.0 (2.5 becomes 2.0), and the centre is re-clamped for that
        // level. Marking the block Manual lets the planner keep it.
        double l = Math.Min(ZoomPolicy.MaxLevel, Math.Max(1.0, level));
        return b with { Level = l, Centre = ZoomCamera.ClampCentre(b.Centre, l),
            Source = ZoomBlock.Kind.Manual };
    }

    /// <summary>
    /// New start and end for one block, clamped into the gap around it: no earlier than the
    /// block before ends, no later than the one after starts, inside the file, and never
    /// backwards or under a second. A side left out stays where it is.
    /// </summary>
    public static List<ZoomBlock> SetRange(IReadOnlyList<ZoomBlock> blocks, string id,
        double? start, double? end, double fileEnd)
    {
        // Neighbours are found in start order, but the list comes back in the caller's order. An
        // unknown id returns an unchanged copy.
        var order = blocks.OrderBy(b => b.Start).ToList();
        int i = order.FindIndex(b => b.Id == id);
        var list = blocks.ToList();
        if (i < 0) return list;
        double lo = i > 0 ? order[i - 1].End : 0.0;
        // A non-finite file end means no upper bound.
        double last = double.IsFinite(fileEnd) ? fileEnd : double.PositiveInfinity;
        double hi = Math.Min(i + 1 < order.Count ? order[i + 1].Start : last, last);
        int at = list.FindIndex(b => b.Id == id);
        ZoomBlock b2 = list[at];
        if (start is double ns && double.IsFinite(ns))
            b2 = b2 with { Start = Math.Min(Math.Max(lo, ns), b2.End - MinBlockSeconds) };
        if (end is double ne && double.IsFinite(ne))
            b2 = b2 with { End = Math.Max(Math.Min(hi, ne), b2.Start + MinBlockSeconds) };
        // Marked Manual even when neither side was given.
        list[at] = b2 with { Source = ZoomBlock.Kind.Manual };
        return list;
    }

    /// <summary>
    /// Rough and deliberately generous: the engine is not clocking itself, so a precise countdown
    /// over-promises. Under ten seconds it counts whole seconds, under a minute steps of five
    /// seconds, above that whole minutes. The key is one phrase for any count, and `umbes`
    /// keeps the rough thing true.
    /// </summary>
    public static (string Key, int Count) RemainingText(double s)
    {
        // 0.2 gives 1 and 3.2 gives 4, never 0.
        if (s < 10) return ("umbes %@ s", Math.Max(1, (int)Math.Ceiling(s)));
        // 12 gives 15 and 57 gives 60, so "umbes 60 s" can still appear just under a minute.
        if (s < 60) return ("umbes %@ s", ((int)Math.Ceiling(s / 5)) * 5);
        // 61 gives 2.
        return ("umbes %@ min", (int)Math.Ceiling(s / 60));
    }

    /// <summary>The sheet's time line under the bar. Project-level, because it spans whichever segments are pending.</summary>
    public static (string Key, (string Key, int Count)? Remaining)
        EtaText(double? remaining, bool finishing, int pass = 1)
    {
        if (finishing) return ("Lõpetan faili…", null);
        // No estimate yet reads as estimating (or shrinking on pass 2). Under half a second, or
        // negative, already reads as finishing.
        if (remaining is null or < 0.5)
            return remaining == null
                ? (pass == 2 ? "Teen faili väiksemaks…" : "Arvutan, kui kaua läheb…", null)
                : ("Lõpetan faili…", null);
        return (pass == 2 ? "Teen faili väiksemaks, jäänud %@" : "Jäänud %@",
            RemainingText(remaining.Value));
    }

    /// <summary>`4:05` — whole seconds only, the same in every language.</summary>
    public static string Clock(double s)
    {
        // Negative times become 0 and fractions are dropped: 245.9 gives `4:05`, 3725 gives
        // `1:02:05`.
        long t = (long)Math.Floor(Math.Max(0, s));
        return t < 3600
            ? string.Create(CultureInfo.InvariantCulture, $"{t / 60}:{t % 60:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{t / 3600}:{t / 60 % 60:00}:{t % 60:00}");
    }

    /// <summary>`1:03–1:08`: where the block starts and ends, for knowing by eye which one to move.</summary>
    public static string RangeText(ZoomBlock b) => Clock(b.Start) + "–" + Clock(b.End);

    /// <summary>
    /// A time to a tenth of a second, for telling blocks apart. Whole seconds could not split
    /// two briefly joined on speech — every range read 0:18–0:19. The minutes and seconds read
    /// the same whatever the language (<see cref="Clock"/>); only the tenths' separator follows it.
    /// </summary>
    public static string PreciseClock(double s, string language)
    {
        // Rounding to milliseconds first keeps 1.9996 from reading as 1.9: it becomes 2.0.
        double r = Math.Round(Math.Max(0, s) * 1000, MidpointRounding.AwayFromZero) / 1000;
        double whole = Math.Floor(r);
        int tenths = (int)Math.Floor((r - whole) * 10 + 1e-9);   // dodge float noise (0.7 stored as 0.70000000000000007)
        // The first character of the formatted tenth is cut, leaving its separator and digit after
        // the whole seconds.
        return Clock(whole) + LibraryText.Decimal(tenths / 10.0, language, 1)[1..];
    }

    /// <summary>`1,7×` in the user's own language.</summary>
    public static string LevelText(double l, string language)
    {
        long hundredths = (long)Math.Round(l * 100, MidpointRounding.AwayFromZero);
        // Two decimals only for an exact hundredth not ending in zero: 1.75 shows two, while 1.7
        // and 1.753 show one.
        bool two = Math.Abs(l * 100 - hundredths) < 1e-9 && hundredths % 10 != 0;
        return LibraryText.Decimal(l, language, two ? 2 : 1) + "×";
    }
}
