namespace Priderel.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Maps host clock instants to recording time through a pause ledger, built
/// from a manifest or from the activity log's own markers.
/// </summary>
public sealed class ActivityTimeline
{
    /// <summary>
    /// Where the ledger came from, so UI can label it instead of presenting one
    /// source as authoritative.
    /// </summary>
    public enum Origin { Manifest, AppMarkers }

    /// <summary>Manifest is preferred; app pause markers are the fallback for logs without one.</summary>
    public Origin Source { get; }
    public PauseLedger Ledger { get; }

    /// <summary>The host instant the recording ended, when known.</summary>
    public long? HostEnd { get; }

    public ActivityTimeline(PauseLedger ledger, long? hostEnd, Origin source = Origin.Manifest)
    {
        Ledger = ledger;
        HostEnd = hostEnd;
        Source = source;
    }

    /// <summary>
    /// Seconds are converted to ledger ticks, with halves rounded away from zero.
    /// </summary>
    private long Ticks(double seconds) => (long)Math.Round(seconds * Ledger.Timescale, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The recording times at which pauses began, for editor snapping: each
    /// one once, sorted, leaving out a pause at time zero.
    /// </summary>
    public List<double> Seams()
    {
        var seams = new List<double>();
        foreach (var interval in Ledger.Intervals)
        {
            double s = Ledger.RecordedSeconds(interval.Start);
            // Times within 1e-6 s count as the same seam. A pause at or before zero is left out.
            if (s > 0 && !seams.Any(x => Math.Abs(x - s) < 1e-6)) seams.Add(s);
        }
        seams.Sort();
        return seams;
    }

    /// <summary>
    /// Builds the timeline from the manifest when it yields a ledger.
    /// Otherwise it is built from the activity log alone: the first Rec starts
    /// the ledger, Pause records pause and resume it, and the last End sets
    /// HostEnd. Null when neither gives a started ledger.
    /// </summary>
    public static ActivityTimeline? From(Manifest? manifest, ActivityLog.ReadResult? log)
    {
        if (manifest is not null)
        {
            // 10,000,000 ticks per second (100 ns), the same scale the log path below uses.
            var m = PauseLedger.FromManifest(manifest, timescale: HostTime.WindowsTimescale);
            if (m is not null)
                return new ActivityTimeline(m, manifest.HostEnd?.ToTicks(m.Timescale), Origin.Manifest);
        }

        var h = log?.Header;
        if (h is null) return null;

        var ledger = new PauseLedger(timescale: HostTime.WindowsTimescale);
        // Event T is in milliseconds after HostT0 seconds. HostT0 100.0 with T 2500 gives 102.5 s,
        // or 1,025,000,000 ticks.
        long Host(int t) => (long)Math.Round((h.HostT0 + t / 1000.0) * ledger.Timescale, MidpointRounding.AwayFromZero);
        long? hostEnd = null;
        foreach (var e in log!.Events)
        {
            switch (e)
            {
                // Only the first Rec starts the ledger. Later Rec records, and Pause records
                // before the start, are ignored.
                case ActivityLog.Rec r when !ledger.IsStarted:
                    ledger.Start(Host(r.T));
                    break;
                case ActivityLog.Pause p when ledger.IsStarted:
                    long ticks = Host(p.T);
                    if (p.On) ledger.Pause(ticks); else ledger.Resume(ticks);
                    break;
                // Each End overwrites the last, so the final one wins.
                case ActivityLog.End end:
                    hostEnd = Host(end.T);
                    break;
            }
        }
        return ledger.IsStarted ? new ActivityTimeline(ledger, hostEnd, Origin.AppMarkers) : null;
    }

    /// <summary>
    /// The recording time for a raw host instant, or <c>null</c> when that
    /// instant is at or after <see cref="HostEnd"/> or the ledger cannot place
    /// it in the recording.
    /// </summary>
    public double? RecordingSeconds(long hostTicks)
    {
        // HostEnd is exclusive: the instant itself already lies outside the recording.
        if (HostEnd is { } end && hostTicks >= end) return null;
        if (Ledger.RecordingTime(hostTicks) is not { } r) return null;
        return (double)r / Ledger.Timescale;
    }

    public double? RecordingSecondsAtHost(double hostSeconds) => RecordingSeconds(Ticks(hostSeconds));

    /// <inheritdoc cref="RecordingSeconds(long)"/>
    public double? RecordingSeconds(int eventT, ActivityLog.Header h)
        => RecordingSecondsAtHost(h.HostT0 + eventT / 1000.0);
}
