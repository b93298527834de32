/*
 * Immutable records describe what to open (a link or an app path), how to schedule it, and whether
 * opening succeeded.
 */
namespace Priderel.Core;


public sealed record ScheduleTarget(Uri? Link, string? AppPath)
{
    public static ScheduleTarget ForLink(Uri u) => new(u, null);

    public static ScheduleTarget ForApp(string path) => new(null, path);
}

public sealed record SchedulePlan(
    ScheduleTarget Target,
    double Lead = ScheduleOpen.DefaultLead,
    bool RecordWindow = true)
{
    /// <summary>
    /// Negative leads clamp to zero at construction, so a lead of -5 becomes 0.
    /// </summary>
    public double Lead { get; init; } = Math.Max(0, Lead);
}

public sealed record ScheduleOpened(bool Ok, string? Handler);
