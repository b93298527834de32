using System.Globalization;
using System.Text;

namespace Priderel.Core;

/// <summary>Modifiers as Win32's MOD_ bits, which RegisterHotKey takes as they are.</summary>
[Flags]
public enum HotkeyMods : uint { None = 0, Alt = 1, Control = 2, Shift = 4, Win = 8 }

/// <summary>
/// Valitud klahvikombinatsioon siseselt püsival kujul (Win32 virtuaalklahv ja
/// modifikaatorid – sama, mida RegisterHotKey ja GetAsyncKeyState kasutavad)
/// ning tekstiks teisendamine seadistusse ja paneeli kasutajale.
/// </summary>
public readonly record struct HotkeyCombo(uint Vk, HotkeyMods Mods)
{
    /// <summary>Seadistuse väärtus, kui kiirklahvid on välja lülitatud.</summary>
    public const string None = "";
    /// <summary>
    /// This English name is what gets stored. Label swaps it for the translated word only when it
    /// is the last part.
    /// </summary>
    public const string SpaceName = "Space";

    /// <summary>Algseade: salvestamise alustamine ja seiskamine (Ctrl+Alt+A), paus (Ctrl+Alt+B) ning joonistamine (Ctrl+Alt+J).</summary>
    public static readonly HotkeyCombo DefaultRecord = new(0x41, HotkeyMods.Control | HotkeyMods.Alt);
    /// <summary>
    /// Text gives "Ctrl+Alt+B". HotkeyTexts.Restore spells out all three defaults and must match
    /// them.
    /// </summary>
    public static readonly HotkeyCombo DefaultPause = new(0x42, HotkeyMods.Control | HotkeyMods.Alt);
    public static readonly HotkeyCombo DefaultDraw = new(0x4A, HotkeyMods.Control | HotkeyMods.Alt);

    /// <summary>
    /// Derived from the combo, so the text always follows DefaultRecord.
    /// </summary>
    public static string DefaultRecordText => DefaultRecord.Text;
    public static string DefaultPauseText => DefaultPause.Text;

    // --- Klahvikaart ------------------------------------------------------
    //
    // Sama kaarti kasutatakse nii tekstiks teisendamisel kui ka teksti
    // lugemisel, nii et mõlemad suunad annavad sama tulemuse.

    static readonly (uint Vk, string Name)[] Keys = BuildKeys();

    /// <summary>
    /// Kaart koostatakse ridu kokku pannes: tähed, numbrid, F1–F24,
    /// numbriklahvistik ja seejärel ülejäänud nimega klahvid.
    /// </summary>
    static (uint Vk, string Name)[] BuildKeys()
    {
        var r = new List<(uint Vk, string Name)>();
        for (char c = 'A'; c <= 'Z'; c++) r.Add(((uint)c, c.ToString()));
        for (char c = '0'; c <= '9'; c++) r.Add(((uint)c, c.ToString()));
        // F1 is 0x70 and F24 is 0x6F + 24 = 0x87.
        for (uint i = 1; i <= 24; i++)
            r.Add((0x6FU + i, "F" + i.ToString(CultureInfo.InvariantCulture)));
        // Num0 is 0x60 and Num9 is 0x69.
        for (uint i = 0; i <= 9; i++)
            r.Add((0x60U + i, "Num" + i.ToString(CultureInfo.InvariantCulture)));
        r.AddRange(new (uint Vk, string Name)[]
        {
            (0x20, SpaceName), (0x0D, "Enter"), (0x1B, "Esc"), (0x09, "Tab"),
            (0x08, "Backspace"), (0x2D, "Insert"), (0x2E, "Delete"),
            (0x24, "Home"), (0x23, "End"), (0x21, "PageUp"), (0x22, "PageDown"),
            (0x25, "Left"), (0x26, "Up"), (0x27, "Right"), (0x28, "Down"),
            (0x2C, "PrtSc"), (0x13, "Pause"),
            (0x6A, "Num*"), (0x6B, "Num+"), (0x6D, "Num-"), (0x6E, "Num."),
            (0x6F, "Num/"),
            (0xBD, "-"), (0xBB, "="), (0xDB, "["), (0xDD, "]"),
            (0xBA, ";"), (0xDE, "'"), (0xBC, ","), (0xBE, "."),
            (0xBF, "/"), (0xDC, "\\"), (0xC0, "`"),
        });
        return [.. r];
    }

    /// <summary>Klahvi tekstiks, või <c>null</c>, kui kaart seda ei tunne.</summary>
    public static string? KeyName(uint vk)
    {
        // Linear scan where the first match wins. No code or name appears twice in the table, so
        // each name maps to exactly one code and back.
        foreach (var (v, n) in Keys) if (v == vk) return n;
        return null;
    }

    public static uint? KeyCode(string name)
    {
        // Matching ignores case, so "a" and "A" both give 0x41.
        foreach (var (v, n) in Keys)
            if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) return v;
        return null;
    }

    /// <summary>Modifikaatorklahv, mis üksi kombinatsiooni ei moodusta.</summary>
    public static bool IsModifierKey(uint vk)
        => vk is 0x10 or 0x11 or 0x12 or 0xA0 or 0xA1 or 0xA2 or 0xA3
            or 0xA4 or 0xA5 or 0x5B or 0x5C;

    /// <summary>Kombinatsioon tekstina, näiteks "Ctrl+Alt+R".</summary>
    public string Text
    {
        get
        {
            var b = new StringBuilder();
            if (Mods.HasFlag(HotkeyMods.Win)) b.Append("Win+");
            if (Mods.HasFlag(HotkeyMods.Control)) b.Append("Ctrl+");
            if (Mods.HasFlag(HotkeyMods.Alt)) b.Append("Alt+");
            if (Mods.HasFlag(HotkeyMods.Shift)) b.Append("Shift+");
            // An unknown key is written as "#" plus its decimal code, which Parse reads back for
            // codes 1–255. Example: 0xE2 with Ctrl gives "Ctrl+#226".
            b.Append(KeyName(Vk) ?? ("#" + Vk.ToString(CultureInfo.InvariantCulture)));
            return b.ToString();
        }
    }

    /// <summary>Sama kombinatsioon kasutajale, tühiku nimi tõlgituna.</summary>
    public string Label(string translatedSpace) =>
        Text.EndsWith("+" + SpaceName, StringComparison.Ordinal)
            ? Text[..^SpaceName.Length] + translatedSpace
            : Text;

    // --- Tekstist lugemine -----------------------------------------------

    /// <summary>
    /// Tekst kombinatsiooniks, näiteks "Ctrl+Alt+R" või "Ctrl+#65".
    /// Tundmatu klahv annab <c>null</c>.
    /// </summary>
    public static HotkeyCombo? Parse(string text)
    {
        // Null, empty or whitespace-only text gives null.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var rest = text.Trim();
        var mods = HotkeyMods.None;

        // The search for '+' starts at index 1, and the loop needs more than one character left,
        // so a '+' that belongs to the key is not split. Example: in "Ctrl+Num+", "Num" is not a
        // modifier, so "Num+" is read as the key.
        for (int plus; rest.Length > 1 && (plus = rest.IndexOf('+', 1)) >= 0;)
        {
            HotkeyMods? m = rest[..plus].ToLowerInvariant() switch
            {
                "ctrl" or "control" => HotkeyMods.Control,
                "alt" => HotkeyMods.Alt,
                "shift" => HotkeyMods.Shift,
                "win" or "windows" => HotkeyMods.Win,
                _ => null,
            };
            // The first part that is not a modifier ends the loop. Everything after it, including
            // any '+', is read as the key name.
            if (m is null) break;
            // A repeated modifier adds nothing, so "Ctrl+Ctrl+A" equals "Ctrl+A".
            mods |= m.Value;
            rest = rest[(plus + 1)..];
        }
        // Text that ends in a modifier, such as "Ctrl+", has no key and gives null.
        if (rest.Length == 0) return null;

        // NumberStyles.None rejects signs and spaces, and only codes 1–255 are accepted.
        if (rest.StartsWith('#') &&
            uint.TryParse(rest[1..], NumberStyles.None,
                CultureInfo.InvariantCulture, out uint raw) && raw is > 0 and < 256)
            return new HotkeyCombo(raw, mods);

        // The parse does not check that a modifier is present. Conflict does that.
        return KeyCode(rest) is { } vk ? new HotkeyCombo(vk, mods) : null;
    }

    /// <summary>Seadistusväärtus kombinatsiooniks: tühi tekst tähendab, et
    /// kiirklahvi pole; puuduv või loetamatu väärtus annab vaikekombinatsiooni.</summary>
    public static HotkeyCombo? FromSetting(string? stored, HotkeyCombo fallback)
        => stored is null ? fallback : stored.Length == 0 ? null : Parse(stored) ?? fallback;

    /// <summary>Kombinatsioon seadistusväärtuseks; <c>null</c> annab tühja teksti.</summary>
    public static string ToSetting(HotkeyCombo? h) => h?.Text ?? "";

    // --- Süsteemi hoitud kombinatsioonid ---------------------------------
    //
    // Windowsi ja tavaliste rakenduste otseteid kiirklahviks ei lubata,
    // sest need lakkaksid mujal töötamast.

    static readonly Dictionary<HotkeyCombo, string> Reserved = BuildReserved();

    /// <summary>
    /// This runs during static initialization and reaches Keys through Parse. Keys is declared
    /// earlier, so it is already filled. Placed above Keys, this field would run first and find
    /// Keys null.
    /// </summary>
    static Dictionary<HotkeyCombo, string> BuildReserved()
    {
        var r = new Dictionary<HotkeyCombo, string>();
        void Add(string s, string why)
        {
            // Text that does not parse adds no entry. A repeated combo keeps the last reason.
            if (Parse(s) is { } h) r[h] = why;
        }
        Add("Alt+F4", "rakenduse sulgemine");
        Add("Ctrl+W", "akna sulgemine");
        Add("Ctrl+F4", "akna sulgemine");
        Add("Alt+Tab", "rakenduste vahetaja");
        Add("Alt+Shift+Tab", "rakenduste vahetaja");
        Add("Win+Tab", "rakenduste vahetaja");
        Add("Alt+Esc", "rakenduste vahetaja");
        Add("Win+L", "ekraani lukustamine");
        Add("Ctrl+Shift+Esc", "sundsulgemine");
        Add("Win+Space", "sisestusallika vahetus");
        Add("Win+D", "minimeerimine");
        Add("Win+M", "minimeerimine");
        Add("Win+Shift+S", "Windowsi kuvatõmmis");
        Add("Win+PrtSc", "Windowsi kuvatõmmis");
        Add("Alt+PrtSc", "Windowsi kuvatõmmis");
        Add("Win+Alt+R", "Windowsi priderel");
        Add("Win+Alt+PrtSc", "Windowsi priderel");
        Add("Win+G", "Windowsi priderel");
        // Tavalised muutmise ja failitoimingute otseteed.
        Add("Ctrl+C", "kopeerimine");
        Add("Ctrl+V", "kleepimine");
        Add("Ctrl+X", "lõikamine");
        Add("Ctrl+Z", "tagasivõtmine");
        Add("Ctrl+A", "kõik valida");
        Add("Ctrl+S", "salvestamine");
        Add("Ctrl+N", "uus aken");
        Add("Ctrl+O", "avamine");
        Add("Ctrl+P", "printimine");
        Add("Ctrl+F", "otsimine");
        // "Ctrl+," parses because a lone "," stays as the key name.
        Add("Ctrl+,", "seaded");
        return r;
    }

    /// <summary>Kirjeldus, kui kombinatsioon on süsteemi hoitud; muidu <c>null</c>.</summary>
    public static string? ReservedReason(HotkeyCombo h)
        => Reserved.TryGetValue(h, out string? why) ? why : null;

    /// <summary>
    /// Miks kasutaja antud kombinatsioon ei sobi, või <c>null</c>, kui sobib.
    ///
    /// Kolm tingimust: kombinatsioonis peab olema Ctrl, Alt või Win; sama
    /// kombinatsioon ei tohi olla teise toimingu jaoks kasutusel; süsteemi
    /// hoitud kombinatsiooni ei võeta.
    /// </summary>
    public static UiText? Conflict(HotkeyCombo h, IEnumerable<HotkeyCombo?> others)
    {
        // Shift alone, or no modifier at all, is rejected first.
        if ((h.Mods & (HotkeyMods.Alt | HotkeyMods.Control | HotkeyMods.Win)) == 0)
            return new UiText("Lisa vähemalt üks klahv Ctrl, Alt või Win – muidu segaks see tavalist trükkimist.");
        // others must not include this action's own current combo, or an unchanged value conflicts
        // with itself. Null entries never match.
        if (others.Any(o => o == h)) return new UiText("See klahvikombinatsioon on juba teise toimingu jaoks kasutusel.");
        // The checks run in a fixed order, and only the first failing reason is returned.
        if (ReservedReason(h) is { } why) return new UiText("%1$@ on juba kasutusel (%2$@).", [h.Text, why]);
        return null;
    }

    /// <summary>
    /// Miks kiirklahvi registreerimine ei õnnestunud. Veakood 1409
    /// (<c>ERROR_HOTKEY_ALREADY_REGISTERED</c>) tähendab, et kombinatsioon on
    /// mõne teise rakenduse kasutuses; muu kood näidatakse kasutajale.
    /// </summary>
    public static UiText RegisterError(HotkeyCombo h, int win32Error)
        => win32Error == 1409
            ? new UiText("%@ on juba mõne teise rakenduse kasutuses.", [h.Text])
            : new UiText("%1$@ ei õnnestunud kasutusele võtta (viga %2$@).",
                [h.Text, win32Error.ToString(CultureInfo.InvariantCulture)]);
}
