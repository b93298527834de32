namespace Priderel.Core;

/// <summary>
/// The chosen window's state through a window-mode recording: while the window is hidden the
/// capture shows nothing of it, so the time it spent hidden is tallied for the take's notes.
///
/// Pure and single-threaded: the caller feeds observed times and verdicts; the grader reads the
/// tally.</summary>
public sealed class WindowWatch
{
    /// <summary>
    /// Non-null exactly while a hidden stretch is open. It holds that stretch's start time.
    /// </summary>
    private double? hiddenSince;

    /// <summary>A hidden stretch is open.</summary>
    public bool HiddenNow => hiddenSince != null;

    /// <summary>All observed stretches the window spent not on screen — minimised or cloaked
    /// alike — MERGED: a window toggling between the two stays ONE hidden stretch, its clock
    /// running across both.</summary>
    public double HiddenSeconds { get; private set; }

    /// <summary>
    /// Counted when a stretch starts, so a stretch still open already counts here.
    /// </summary>
    public int HiddenStretches { get; private set; }

    /// <param name="now">Monotonic seconds within this recording.</param>
    /// <param name="hidden">The observed verdict: true when the window was off screen in any way
    /// capture goes dark for it. Inconclusive reads are those the caller simply does not report,
    /// and clock at the last known verdict.</param>
    /// <returns>Whether this reading STARTED a hidden stretch — the hint worth a log line.</returns>
    public bool Look(double now, bool hidden)
    {
        if (hidden)
        {
            // Further hidden reads inside one stretch neither restart its clock nor count again.
            if (hiddenSince != null) return false;
            hiddenSince = now;
            HiddenStretches++;
            return true;
        }
        if (hiddenSince is { } since)
        {
            // A now earlier than the stretch start adds zero rather than taking time off the
            // tally.
            HiddenSeconds += Math.Max(0, now - since);
            hiddenSince = null;
        }
        return false;
    }

    /// <summary>
    /// Closes an open stretch at now so its time is tallied. With none open, it changes nothing.
    /// </summary>
    public void End(double now) => Look(now, false);

    /// <summary>A line for the take's notes when the window was hidden at least once; null
    /// otherwise.</summary>
    public string? Note()
    {
        if (HiddenStretches == 0) return null;
        // Math.Round rounds halves to even, so 2.5 s prints as "2 s". 3.6 s over two stretches
        // prints "4 s (2 times)".
        return $"window watch: minimised for {Math.Round(HiddenSeconds):0} s ({HiddenStretches} time{(HiddenStretches == 1 ? "" : "s")})";
    }
}
