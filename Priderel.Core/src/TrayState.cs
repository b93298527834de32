using System.Globalization;

namespace Priderel.Core;

/// <summary>
/// Which controls the tray menu can show. Entirely derived from this record — the tray
/// holds no other state of its own.
/// </summary>
/// <param name="SeriesSaved">Pictures a running series has fired so far; ignored unless
/// SeriesRunning. Shown in the Stop series row so a mid-series click has something to aim at.</param>
/// <param name="ScheduleLabel">The armed start time, already formatted so the tray does not
/// format it; null means nothing is armed.</param>
public sealed record TrayState(
    bool Recording = false,
    bool Paused = false,
    bool Busy = false,
    bool SeriesRunning = false,
    int SeriesSaved = 0,
    string ScheduleLabel = null,
    bool PanelVisible = true,
    bool CanRepair = false,
    bool CanShare = false,
    bool OverlayActive = false,
    bool Drawing = false);

/// <summary>One row of the tray menu: Id identifies the row to its consumer, Key is the text
/// to localise, Args its pre-formatted placeholders, and Id == "-" is a separator whose Key
/// is irrelevant.</summary>
public sealed record TrayItem(string Id, string Key, IReadOnlyList<object> Args, bool Enabled = true)
{
    /// <summary>
    /// Only Id decides whether a row is a separator; its Key and Args are never read for that.
    /// </summary>
    public bool IsSeparator => Id == TrayMenu.Separator;
}

/// <summary>Which rows the tray menu shows, and in what order.</summary>
public static class TrayMenu
{
    public const string Separator = "-";

    /// <summary>
    /// Rows depend on nothing but s, in a fixed order. Separators only ever fall between non-empty
    /// sections: never first, never two in a row, and never last, because Quit always closes the
    /// menu.
    /// </summary>
    public static IReadOnlyList<TrayItem> Build(TrayState s)
    {
        var items = new List<TrayItem>();
        if (s.SeriesRunning)
        {
            // The series row leads the menu whenever a series runs. Its argument is a
            // PicturesText, not a string, so the host renders the count in the active language's
            // singular or plural form.
            Row("menu.stopSeries", "Lõpeta pildisari (%@)", true, PicturesArg(s.SeriesSaved)); SeparatorIfEmpty();
        }

        // Capture rows appear only when not recording; Busy greys them out but keeps them in
        // place.
        if (!s.Recording)
        {
            // Disabled while a capture or a remnant conversion is already working: firing
            // one now would race that UI, whose completion then chases a session the
            // engine is not in.
            Row("menu.photoArea", "Pilt alast…", enabled: !s.Busy);
            Row("menu.videoArea", "Video alast…", enabled: !s.Busy);
            Row("menu.photoScreen", "Pilt tervest ekraanist", enabled: !s.Busy);
            SeparatorIfEmpty();
        }

        if (s.Recording)
        {
            Row("menu.stop", "Lõpeta");
            // Same id in both states; only the wording follows Paused, so the consumer's handler
            // toggles.
            Row("menu.pause", s.Paused ? "Jätka" : "Paus");
            // Draw is offered only while recording with the overlay up; without the overlay the
            // row is absent, not disabled.
            if (s.OverlayActive)
            {
                Row("menu.draw", s.Drawing ? "Lõpeta joonistamine" : "Joonista ekraanile");
            }
        }
        else
        {
            // Busy disables this for the same reason as the capture rows above.
            Row("menu.record", "Salvesta paneeli seadetega", enabled: !s.Busy);
        }

        // An armed schedule stays hidden while recording, even with a label set.
        if (s.ScheduleLabel is string sl && !s.Recording)
        {
            Row("menu.cancelSchedule", "Tühista ajastus (%@)", true, sl);
        }

        // When not recording, this lands after the record or cancel row; the capture rows already
        // got theirs at the earlier call.
        SeparatorIfEmpty();
        Row("menu.panel", s.PanelVisible ? "Peida paneel" : "Näita paneeli");
        Row("menu.library", "Salvestused");
        Row("menu.share", "Jaga viimast salvestust…", enabled: s.CanShare);
        Row("menu.recover", "Taasta katkenud salvestus…", enabled: s.CanRepair);
        Row("menu.settings", "Seaded…");
        SeparatorIfEmpty();
        // The product name goes in as an argument so the key stays translatable.
        Row("menu.quit", "Sulge %@", true, "Wholetake");
        return items;

        void Row(string id, string key, bool enabled = true, params object[] args) =>
            items.Add(new TrayItem(id, key, args, enabled));

        // The monolith draws every separator after the item that precedes it, so a row that
        // builds empty must not leave a stray one at the top of the menu or doubled where a
        // section is missing.
        void SeparatorIfEmpty()
        {
            // Example: a running series adds its separator, and the capture block's call then adds
            // none, because the last item is already one.
            if (items.Count > 0 && !items[^1].IsSeparator) items.Add(new TrayItem(Separator, "", Array.Empty<object>()));
        }
    }

    /// <summary>Handed to the host instead of a counted string so the number is rendered
    /// through the singular or plural phrase of the active localization.</summary>
    public static PicturesText PicturesArg(int n) => new(n);
}

/// <summary>The pictures phrase with its number kept apart, for the one row whose string
/// carries a typed count: Key picks the singular or the plural form.</summary>
public readonly record struct PicturesText(int Count)
{
    /// <summary>
    /// Only exactly 1 is singular; 0, negatives and everything above 1 take the plural form.
    /// </summary>
    public string Key => Count == 1 ? "1 pilt" : "%@ pilti";
}

/// <summary>
/// The tray's status look: the record-state mark and colours, and the "Salvestab · 0:04"
/// string that composes the status-item tooltip.
/// </summary>
public static class TrayLook
{
    /// <summary>The status item's tooltip cap — an Estonian status description plus a
    /// full clock can exceed 127 units. Exposed so the host's setter can reject anything this
    /// library let through, without the host restating the number.</summary>
    public const int TipMax = 127;

    /// <summary>
    /// Priority is paused, recording, busy, scheduled, ready. A paused session also has recording
    /// true, so paused must be tested first or it would read as recording.
    /// </summary>
    public static TrayMark Mark(bool recording, bool paused, bool busy, bool scheduled) =>
        paused ? TrayMark.Paused
        : recording ? TrayMark.Recording
        : busy ? TrayMark.Busy
        : scheduled ? TrayMark.Scheduled
        : TrayMark.Ready;

    /// <summary>The keys the tray words come through, injected here so this library has no
    /// host dependency.</summary>
    public static string LabelKey(TrayMark m) => m switch
    {
        TrayMark.Recording => "Salvestab",
        TrayMark.Paused => "Pausil",
        TrayMark.Busy => "Oota",
        TrayMark.Scheduled => "Salvestus algab %@",
        _ => "Wholetake",
    };

    /// <summary>H:MM:SS, or M:SS under an hour; negative and non-finite seconds read as zero.</summary>
    public static string Clock(double seconds)
    {
        // The cast truncates: 4.9 s reads as 0:04. NaN, infinities and negatives all give 0.
        int t = Math.Max(0, double.IsFinite(seconds) ? (int)seconds : 0);
        // Example: 3725 s gives h=1, m=2, s=5, so "1:02:05"; 65 s gives "1:05".
        int h = t / 3600, m = t % 3600 / 60, s = t % 60;
        // Invariant culture keeps ASCII digits and ':' whatever the UI culture is.
        return h > 0 ? string.Create(CultureInfo.InvariantCulture, $"{h}:{m:00}:{s:00}") : string.Create(CultureInfo.InvariantCulture, $"{m}:{s:00}");
    }

    /// <summary>The status-item tooltip: the label, followed by the clock while recording,
    /// cut to TipMax. The ellipsis subtracts one so the full string still fits.</summary>
    /// <param name="durationOn">The run-duration knob: when false a recording reads as its
    /// label alone.</param>
    /// <param name="elapsed">Seconds the session has run.</param>
    public static string Tip(string label, bool recording, bool durationOn, double elapsed)
    {
        // The clock needs both flags; with either off the tooltip is the bare label.
        string full = recording && durationOn ? label + " · " + Clock(elapsed) : label;
        // Lengths count UTF-16 units. Example: a 130-unit string keeps 126 units plus "…", giving
        // exactly 127.
        return full.Length <= TipMax ? full : full[..(TipMax - 1)] + "…";
    }

    /// <summary>
    /// Busy and Scheduled share the grey fallback; only the mark's label tells them apart.
    /// </summary>
    public static (byte R, byte G, byte B) Ring(TrayMark m) => m switch
    {
        TrayMark.Recording => (0xFF, 0x1F, 0x1A),
        TrayMark.Paused => (0xFF, 0xB3, 0x00),
        TrayMark.Ready => (0x38, 0xFF, 0x14),
        _ => (0x9A, 0x9A, 0xA0),
    };

    /// <summary>
    /// Same red as the Recording ring.
    /// </summary>
    public static (byte R, byte G, byte B) Dot => (0xFF, 0x1F, 0x1A);
}

/// <summary>
/// Which parts of the panel shell are shown, reduced to the flag arithmetic so the clients
/// cannot drift. Only the arithmetic is shared; every host owns its layout.
/// </summary>
public static class PanelShell
{
    /// <summary>Whether the panel starts hidden: when its control bar is switched off.</summary>
    public static bool HideAtStart(bool showControlBar) => !showControlBar;

    /// <summary>Whether the panel comes back when the record completes: when it was hidden.
    /// A take they chose is a take they answer, even after closing the panel mid-record.</summary>
    public static bool ShowWhenDone(bool panelVisible) => !panelVisible;

    /// <summary>Whether minimising hides the window rather than leaving its taskbar button:
    /// only when there is no taskbar button to go to.</summary>
    public static bool MinimiseHides(bool showInTaskbar) => !showInTaskbar;
}

public enum TrayMark { Ready, Recording, Paused, Busy, Scheduled }
