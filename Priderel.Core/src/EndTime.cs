using System.Globalization;

namespace Priderel.Core;

/// <summary>The deadline of a scheduled recording, its values and the messages about it.</summary>
public static class EndTime
{
    /// <summary>In minutes.</summary>
    public static readonly int[] Presets = [15, 30, 60, 120];

    public const int DefaultClockMinutesAhead = 30;

    /// <summary>Tomorrow if the clock has already gone round.</summary>
    /// <remarks>Clamped, not thrown: a deadline that throws on a bad number would end the
    /// recording it guards.</remarks>
    public static DateTime Next(int hour, int minute, DateTime now)
    {
        // Out-of-range values are clamped, so hour 25 becomes 23. The Kind of now is kept, so
        // comparisons stay in one clock.
        var t = new DateTime(now.Year, now.Month, now.Day, Math.Clamp(hour, 0, 23), Math.Clamp(minute, 0, 59), 0, now.Kind);
        // A time equal to now counts as passed and moves to tomorrow.
        return t > now ? t : t.AddDays(1);
    }

    /// <returns>Rounded up, not truncated.</returns>
    public static int MinutesLeft(DateTime end, DateTime now) => (int)Math.Max(0, Math.Ceiling((end - now).TotalSeconds / 60 - 1e-9));

    /// <remarks>From an hour on, minutes are truncated, unlike <see cref="MinutesLeft"/>.</remarks>
    public static string LeftLabel(DateTime end, DateTime now)
    {
        var seconds = (end - now).TotalSeconds;
        // For example, 5430 s gives 90 minutes rather than 91, while 30 s gives 1.
        var m = seconds >= 3600 ? (int)(seconds / 60) : MinutesLeft(end, now);
        // The label never shows less than 1, even once the deadline is reached.
        return AutoStop.Label(Math.Max(1, m));
    }

    /// <summary>
    /// Next puts an end at most one day ahead, so anything not today is tomorrow.
    /// </summary>
    public static bool IsToday(DateTime end, DateTime now) => end.Date == now.Date;

    /// <remarks>Culture-invariant.</remarks>
    public static string Clock(DateTime t) => t.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <returns>The format for today or tomorrow, the clock time and the time left.</returns>
    public static (string Day, string Clock, string Left) Text(DateTime end, DateTime now) =>
        (IsToday(end, now) ? "kell %1$@ · veel %2$@" : "homme kell %1$@ · veel %2$@", Clock(end), LeftLabel(end, now));

    /// <remarks>Reached, not passed: the handover is to be begun at the deadline rather than after it.</remarks>
    public static bool Due(DateTime? end, DateTime now) => end is { } t && now >= t;
}
