using System.Globalization;

namespace Priderel.Core;

/// <summary>How a scheduled start time reads on a line of its own — the status bar's
/// "täna kell 12:00" and the tray menu's cancel row ("Tühista ajastus (%@)"). One
/// counterpart for both so those two surfaces cannot drift apart, the way TrayLook carries
/// the tray label's words.</summary>
public static class ScheduleWords
{
    public static (string Key, object[] Args) Label(DateTime at, DateTime now, string lang)
    {
        // Always 24-hour HH:mm in invariant form, whatever lang is.
        string hhmm = at.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Compares calendar dates only. At 23:50 now, an 00:10 start next day is 1 and reads
        // "homme". Past dates and anything two or more days out use the day-month form.
        int days = (at.Date - now.Date).Days;
        return days switch
        {
            0 => ("täna kell %@", [hhmm]),
            1 => ("homme kell %@", [hhmm]),
            _ => ("%1$@ kell %2$@", [DayMonth(at, lang), hhmm]),
        };
    }

    /// <summary>"14. juuni" / "14 Jun": the day and the abbreviated month name in the
    /// language's own form.</summary>
    public static string DayMonth(DateTime d, string lang)
    {
        // Any other code, including null-like or unknown ones, formats as en-GB.
        string culture = lang switch { "et" => "et-EE", "es" => "es-ES", _ => "en-GB" };
        // Trailing periods are stripped so the only dot is the Estonian ordinal one added below.
        string abbr = CultureInfo.GetCultureInfo(culture).DateTimeFormat.GetAbbreviatedMonthName(d.Month).TrimEnd('.');
        return lang == "et" ? $"{d.Day}. {abbr}" : $"{d.Day} {abbr}";
    }
}
