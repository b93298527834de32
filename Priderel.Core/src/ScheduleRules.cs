namespace Priderel.Core;

using System;
using System.Globalization;

/// <summary>
/// Deciding a schedule entry's end: a clock hour becomes a time on the entry's
/// own start day, a finished entry defaults to one hour, and an end is only
/// useful after its start. Pure, dependency-free.
/// </summary>
public static class ScheduleEnd
{
    /// <summary>
    /// The end time, on the entry's own start day, of an hour/minute
    /// selection; null for an impossible time.
    /// </summary>
    public static DateTime? Date(DateTime start, int hour, int minute)
    {
        // Out-of-range values give null rather than a time, because AddHours and AddMinutes would
        // roll over into another hour or day.
        if (hour < 0 || hour > 23 || minute < 0 || minute > 59)
        {
            return null;
        }
        // The result is always on the start's own calendar day. An hour earlier than the start
        // therefore gives an end at or before it, which Problem then reports.
        return start.Date.AddHours(hour).AddMinutes(minute);
    }

    /// <summary>
    /// The note shown while an entry's end is still at or before its start
    /// (null when the end is acceptable). A missing end asks for one to be
    /// chosen; the text carries the start time as a placeholder for the caller.
    /// </summary>
    public static ScheduleNote? Problem(DateTime start, DateTime? end)
    {
        // The at-or-before case is tested first. A null end fails the pattern and falls through to
        // the "choose one" note.
        return end is { } value && value <= start
            ? new ScheduleNote(
                "Lõpuaeg peab olema samal päeval pärast algusaega (%@). Vali hilisem lõpuaeg.",
                start.ToString("HH:mm", CultureInfo.InvariantCulture))
            : end is null
                ? new ScheduleNote("Vali lõpuaeg.")
                : null;
    }

    /// <summary>
    /// The end a day's schedule follows after the controls changed: the chosen
    /// end when it is after the start, otherwise the start plus an hour,
    /// wrapping over midnight.
    /// </summary>
    public static TimeSpan Follow(TimeSpan start, TimeSpan end)
    {
        // The sum wraps at 1440 minutes (a day). For example, a 23:30 start with an unusable end
        // gives (1410 + 60) % 1440 = 30, which is 00:30.
        return end > start ? end : TimeSpan.FromMinutes((start.TotalMinutes + 60) % 1440);
    }
}

/// <summary>
/// The countdown's sound decision: whether the choice is remembered. A choice
/// made while the countdown was running takes precedence over the shown one.
/// </summary>
public static class ScheduleSound
{
    /// <summary>
    /// The choice to keep: the user's choice made while the countdown was
    /// running, otherwise the shown one.
    /// </summary>
    public static bool Persisted(bool shown, bool? userChoiceWhileTemporary)
    {
        // Null means the user made no choice while the countdown ran, so the shown value is kept.
        return userChoiceWhileTemporary ?? shown;
    }
}
