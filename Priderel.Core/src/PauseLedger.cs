using System;
using System.Collections.Generic;
using System.Linq;

namespace Priderel.Core;

/// <summary>
/// Pauses of a recording in whole timescale ticks of host time, and the recording time
/// that is left once they are taken out.
/// </summary>
public sealed class PauseLedger
{
    /// <summary>
    /// Ticks per second; RecordedSeconds divides by it, so the default counts in units of 100 ns.
    /// </summary>
    public PauseLedger(int timescale = HostTime.WindowsTimescale) => this.Timescale = timescale;

    public int Timescale { get; }

    /// <summary>Start-of-recording tick; <see cref="Start"/> sets it.</summary>
    public long? Origin { get; private set; }

    public bool IsStarted => Origin is not null;

    private readonly List<Interval> intervals = new List<Interval>();

    /// <summary>Pauses in order; a pause in progress has no end yet.</summary>
    public IReadOnlyList<Interval> Intervals => this.intervals;

    /// <summary>
    /// Only the last pause can be open, because Pause refuses to start a second one while paused.
    /// </summary>
    public bool IsPaused => this.intervals.Count > 0 && this.intervals[^1].End is null;

    /// <summary>Marks the 0 point. Calling it twice is a bug, not a no-op: would silently shift everything.</summary>
    public void Start(long t)
    {
        if (this.Origin is not null) throw new InvalidOperationException("start called twice");
        this.Origin = t;
    }

    public void Pause(long t)
    {
        // A pause before Start, or a second pause while paused, is ignored rather than nested.
        if (this.Origin is null || this.IsPaused)
        {
            return;
        }
        this.intervals.Add(new Interval(t, null));
    }

    public void Resume(long t)
    {
        // A resume with no open pause is ignored.
        if (this.intervals.Count == 0 || this.intervals[^1].End is not null)
        {
            return;
        }
        Interval current = this.intervals[^1];
        // A resume earlier than its pause start gives a zero-length pause, never a negative one.
        this.intervals[^1] = new Interval(current.Start, Math.Max(t, current.Start));
    }

    /// <summary>Total length of the closed pauses that ended by t.</summary>
    private long PausedBefore(long t)
    {
        long total = 0;
        foreach (Interval interval in this.intervals)
        {
            if (interval.End is not long end)
            {
                continue;
            }
            // An open pause, or a pause ending after t, adds nothing here. RecordingTime only asks
            // about t outside every pause.
            if (end <= t)
            {
                total += end - interval.Start;
            }
        }
        return total;
    }

    /// <summary>
    /// Elapsed recording seconds at t: time since origin less every pause up to t,
    /// a pause in progress included, so the counter holds while paused; never negative.
    /// </summary>
    public double RecordedSeconds(long t)
    {
        if (this.Origin is not long origin)
        {
            return 0;
        }
        long elapsed = t - origin;
        foreach (Interval interval in this.intervals)
        {
            // An open pause runs up to t. Pauses starting after t clip to zero.
            long end = interval.End ?? t;
            // Example: origin 0, pause 10..30, t 50 gives 50 - 20 = 30 ticks.
            elapsed -= Math.Max(0L, Math.Min(end, t) - interval.Start);
        }
        // A t before origin would go negative, so it clamps to 0.
        return Math.Max(0L, elapsed) / (double)this.Timescale;
    }

    public bool IsExcluded(long t)
    {
        if (this.Origin is not long origin || t < origin)
        {
            return true;
        }
        foreach (Interval interval in this.intervals)
        {
            // Pauses are half-open: the start tick is excluded, the resume tick counts again.
            if (t >= interval.Start && (interval.End is not long end || t < end))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Recording time at host time t; null before origin or inside a pause.</summary>
    public long? RecordingTime(long t) =>
        this.IsExcluded(t) || this.Origin is not long origin ? (long?)null : t - origin - this.PausedBefore(t);

    /// <summary>
    /// Maximal contiguous spans of real time over <c>[a, b]</c>, in host ticks, pauses taken out.
    /// </summary>
    public IReadOnlyList<(long Start, long End)> IncludedRanges(long a, long b)
    {
        if (this.Origin is not long origin)
        {
            return Array.Empty<(long Start, long End)>();
        }
        // The range starts at origin at the earliest. If b is before that it is empty and dropped
        // at the end.
        List<(long Start, long End)> ranges = new() { (Math.Max(a, origin), b) };
        foreach (Interval interval in this.intervals)
        {
            // An open pause cuts away everything from its start onward.
            long end = interval.End ?? long.MaxValue;
            List<(long Start, long End)> next = new List<(long Start, long End)>();
            foreach ((long start, long limit) in ranges)
            {
                // A range clear of this pause stays whole. An overlapping one keeps only its parts
                // left and right of the pause.
                if (limit <= interval.Start || start >= end)
                {
                    next.Add((start, limit));
                    continue;
                }
                if (start < interval.Start)
                {
                    next.Add((start, interval.Start));
                }
                if (limit > end)
                {
                    next.Add((end, limit));
                }
            }
            ranges = next;
        }
        // Drops pieces cut down to nothing, or empty from the start.
        return ranges.Where(c => c.Start < c.End).ToList();
    }

    /// <summary>Rebuilds a ledger from a manifest's origin and pauses; null when the manifest has no origin.</summary>
    public static PauseLedger? FromManifest(Manifest m, int timescale = HostTime.WindowsTimescale)
    {
        if (m.HostOrigin is not HostTime origin)
        {
            return null;
        }
        PauseLedger ledger = new PauseLedger(timescale);
        ledger.Start(origin.ToTicks(timescale));
        // A manifest without pauses means none. Because Pause ignores a call while paused, pauses
        // listed after an open one are dropped.
        foreach (PauseRecord pause in m.Pauses ?? new List<PauseRecord>())
        {
            ledger.Pause(pause.Start.ToTicks(timescale));
            if (pause.End is HostTime end)
            {
                ledger.Resume(end.ToTicks(timescale));
            }
        }
        return ledger;
    }

    /// <summary>Origin and pauses as manifest fields; no pauses at all is null.</summary>
    public (HostTime? Origin, List<PauseRecord>? Pauses) ToManifestFields()
    {
        HostTime? origin = this.Origin is long start ? new HostTime(start, this.Timescale) : (HostTime?)null;
        List<PauseRecord> pauses = this.intervals
            .Select(iv => new PauseRecord(
                new HostTime(iv.Start, this.Timescale),
                iv.End is long end ? new HostTime(end, this.Timescale) : (HostTime?)null))
            .ToList();
        // An empty list becomes null, and FromManifest reads null back as no pauses.
        return (origin, pauses.Count == 0 ? null : pauses);
    }

    public readonly record struct Interval(long Start, long? End);
}
