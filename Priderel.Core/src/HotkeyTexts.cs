/*
 * Holds the Estonian strings for the hotkeys tab as constants. All repeats them as literals,
 * together with the UiText keys that HotkeyCombo.Conflict and RegisterError build and four button
 * labels.
 */
namespace Priderel.Core;

/// <summary>
/// Kiirklahvide vahekaardi ja nendega seotud nuppude tekstid.
/// </summary>
public static class HotkeyTexts
{
    public const string Tab = "Kiirklahvid";
    public const string Intro =
        "Kiirklahvid töötavad ka siis, kui ees on mõni teine rakendus. " +
        "Muutmiseks vajuta nupule ja seejärel uuele kombinatsioonile; "
        + "Esc tühistab, Backspace eemaldab.";
    public const string Record = "Salvesta / Lõpeta";
    public const string Pause = "Paus / Jätka";
    public const string Waiting = "Vajuta klahve…";
    public const string NoneSet = "puudub";

    /// <summary>
    /// Names the same combinations as HotkeyCombo.DefaultRecord, DefaultPause and DefaultDraw, so
    /// changing a default means changing this text too.
    /// </summary>
    public const string Restore = "Taasta vaikimisi (Ctrl+Alt+A, Ctrl+Alt+B, Ctrl+Alt+J)";

    public const string Space = "Tühik";

    public const string Draw = "Joonista / Lõpeta joonistamine";

    /// <summary>
    /// Entries are copies, not references, so an edit to a constant above or to a HotkeyCombo key
    /// must be repeated here; keys with %@ take one argument and those with %1$@ and %2$@ take two.
    /// </summary>
    public static readonly string[] All =
    [
        "Kiirklahvid",
        "Kiirklahvid töötavad ka siis, kui ees on mõni teine rakendus. " +
        "Muutmiseks vajuta nupule ja seejärel uuele kombinatsioonile; "
        + "Esc tühistab, Backspace eemaldab.",
        "Salvesta / Lõpeta",
        "Paus / Jätka",
        "Joonista / Lõpeta joonistamine",
        "Vajuta klahve…",
        "puudub",
        "Taasta vaikimisi (Ctrl+Alt+A, Ctrl+Alt+B, Ctrl+Alt+J)",
        "Tühik",
        "Lisa vähemalt üks klahv Ctrl, Alt või Win – muidu segaks see tavalist trükkimist.",
        "See klahvikombinatsioon on juba teise toimingu jaoks kasutusel.",
        "%1$@ on juba kasutusel (%2$@).",
        "%@ on juba mõne teise rakenduse kasutuses.",
        "%1$@ ei õnnestunud kasutusele võtta (viga %2$@).",
        "Salvesta (%@)",
        "Paus (%@)",
        "Jätka (%@)",
        "Lõpeta (%@)",
    ];
}
