/*
 * Holds the Estonian strings for marks that appear in a recording (click rings, key captions and
 * the drawing bar) as constants. All lists them again, together with tool and colour names that
 * have no constant.
 */
namespace Priderel.Core;

/// <summary>
/// Salvestuses nähtavate märgete tekstid – klõpsud, klaviatuur ja joonistamine.
/// </summary>
public static class OverlayTexts
{
    public const string Section = "SALVESTUSES NÄHTAV";
    public const string Clicks = "Klikkide esiletõst";
    public const string ClicksWhy = "Pehme ring iga klõpsu ümber: vasak kollane, parem sinine";
    public const string Keys = "Klahvivajutused";
    public const string KeysWhy = "Vajutatud klahvid ekraani alaservas; paroolivälju ei näidata";
    public const string Drawing = "Joonistamine";
    /// <summary>
    /// The Esc named here matches DrawingKeys.Decide, where Esc yields ClearAndLeave when no text
    /// is being typed and only CancelText while it is.
    /// </summary>
    public const string DrawingWhy = "Salvestuse ajal ekraani ülaservas joonistusriba: pliiats, nool, kast, tekst. Esc lõpetab";

    /// <summary>Hoiatus, et valitud režiimis märked salvestusse ei jõua.</summary>
    /// <remarks><c>%@</c> on režiimi nimi.</remarks>
    public const string WrongMode =
        "Režiimis „%@“ salvestatakse ainult akna sisu – need ei tule salvestusse. Kasuta „Kogu ekraan“ või „Ala“.";
    public const string ChipClicks = "Klikid";
    public const string ChipKeys = "Klahvid";
    public const string ChipBar = "Joonistusriba";
    public const string Draw = "Joonista";
    public const string DrawHelp = "Joonista ekraanile – joonistus tuleb salvestusse. Esc lõpetab.";
    public const string ClearDrawings = "Kustuta joonistused";
    public const string ClearAll = "Kustuta kõik";
    /// <summary>
    /// DrawingKeys.Decide returns Undo for Ctrl+Z only when no text is being edited, and
    /// InkMarks.Undo returns false on an empty list.
    /// </summary>
    public const string Undo = "Võta tagasi (Ctrl+Z)";
    public const string Done = "Valmis";
    public const string DoneHelp = "Lõpeta joonistamine (Esc)";
    public const string Placeholder = "Kirjuta…";
    public const string MenuDraw = "Joonista ekraanile";
    public const string MenuStopDraw = "Lõpeta joonistamine";
    /// <summary>
    /// Same wording as HotkeyTexts.Draw, held as its own literal.
    /// </summary>
    public const string HotkeyRow = "Joonista / Lõpeta joonistamine";

    /// <summary>
    /// The first part copies the constants above in their declaration order; after it come four
    /// tool names and five colour names with no constant here, so an edit on one side must be
    /// repeated on the other.
    /// </summary>
    public static readonly string[] All =
    [
        "SALVESTUSES NÄHTAV", "Klikkide esiletõst",
        "Pehme ring iga klõpsu ümber: vasak kollane, parem sinine",
        "Klahvivajutused", "Vajutatud klahvid ekraani alaservas; paroolivälju ei näidata",
        "Joonistamine",
        "Salvestuse ajal ekraani ülaservas joonistusriba: pliiats, nool, kast, tekst. Esc lõpetab",
        "Režiimis „%@“ salvestatakse ainult akna sisu – need ei tule salvestusse. Kasuta „Kogu ekraan“ või „Ala“.",
        "Klikid", "Klahvid", "Joonistusriba",
        "Joonista", "Joonista ekraanile – joonistus tuleb salvestusse. Esc lõpetab.",
        "Kustuta joonistused", "Kustuta kõik", "Võta tagasi (Ctrl+Z)",
        "Valmis", "Lõpeta joonistamine (Esc)", "Kirjuta…",
        "Joonista ekraanile", "Lõpeta joonistamine",
        "Joonista / Lõpeta joonistamine",
        "Pliiats", "Nool", "Kast", "Tekst",
        "Punane", "Kollane", "Roheline", "Sinine", "Valge",
    ];
}
