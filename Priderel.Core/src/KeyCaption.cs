using System;
using System.Collections.Generic;
using System.Linq;

using KeyMods = Priderel.Core.ActivityLog.Modifiers;

namespace Priderel.Core;

/// <summary>One key press: its virtual key, the modifiers held, the text it typed and the
/// character of the key without modifiers.</summary>
public sealed record KeyStroke(int Vk, KeyMods Mods, string Typed, string Base);

/// <summary>
/// Noterib ekraanile vajutatud klahvid, et salvestuse järele näha oleks,
/// mida demonstreeriti.
///
/// Tavalise tippimise korral ei jäeta iga tähte eraldi rida: kirjutus
/// kogutakse üheks reaks ja uuendatakse sama teksti.
///
/// Klahvikombinatsioonid näidatakse aga eraldi, ja sama kombinatsiooni
/// kordused koondatakse kordajaga.
/// </summary>
public sealed class KeyCaption
{
    /// <summary>Peatus sekundites, mille järel alustatakse uut rida.</summary>
    public const double Gap = 1.4;
    /// <summary>Ühe tippimisrea suurim pikkus.</summary>
    public const int MaxTyped = 26;

    public const int VkBack = 8;
    public const int VkTab = 9;
    public const int VkReturn = 13;
    public const int VkEscape = 27;
    public const int VkSpace = 32;
    public const int VkDelete = 46;

    public string Text { get; private set; } = "";

    private double lastAt = double.NegativeInfinity;
    private string lastCombo = "";
    private int repeatCount = 1;
    private string typed = "";
    private bool typing;

    /// <summary>Näidatav tekst peale ühe klahvivajutuse.</summary>
    public string Press(KeyStroke k, double t)
    {
        // A pause longer than Gap starts a new line or resets the repeat count. Example: presses
        // at 10.0 s and 11.5 s are 1.5 s apart, which is more than 1.4, so a new line starts.
        // lastAt begins at negative infinity, so the first press always counts as new.
        bool afterPause = t - lastAt > Gap;
        lastAt = t;

        // name stays null for any key not in Special, which marks it as an ordinary character key.
        Special.TryGetValue(k.Vk, out var name);
        bool ctrlAlt = (k.Mods & (KeyMods.Ctrl | KeyMods.Alt))
            == (KeyMods.Ctrl | KeyMods.Alt);

        // AltGr saadakse Euroopa paigutustel Ctrl+Alt (Eesti arvuti puhul ka).
        // Nii saadud märgid on tekst, mida tuleb kirjutada, mitte näidata
        // kombinatsioonina.
        bool typedText = ctrlAlt && !(k.Mods.HasFlag(KeyMods.Win)) && name == null
            && Printable(k.Typed).Length > 0;

        // Enter, Tab, Space and Backspace have symbols but still join the typed line instead of
        // showing as combos.
        bool plainTyping = name == null || (Textual.Contains(k.Vk));
        // Shift alone never makes a combo, and neither does a Ctrl+Alt press that yields text.
        bool comboPress = (k.Mods & (KeyMods.Ctrl | KeyMods.Alt | KeyMods.Win)) != 0
            && !typedText;

        if (!comboPress && plainTyping)
        {
            string piece = name != null
                ? (k.Vk == VkSpace ? " " : name)
                : Printable(k.Typed);
            // If nothing printable is left, the previous text is kept unchanged.
            if (piece.Length == 0) return Text;

            // The line restarts after a combo or after a pause.
            if (!typing || afterPause) typed = "";
            typing = true;
            // Forgetting the last combo means a repeat after some typing counts from 1 again.
            lastCombo = "";
            typed += piece;
            // Tail keeps at most 26 characters. Example: a 30-character line becomes "…" plus its
            // last 25 characters.
            Text = Tail(typed);
            // A line of only spaces would be invisible, so it is shown as the space symbol
            // instead.
            if (Text.All(c => c == ' ')) Text = "␣";
            return Text;
        }

        // Modifiers are always listed in the order Ctrl, Alt, Shift, Win. The same keys therefore
        // give the same string, and the repeat check relies on that.
        typing = false;
        var parts = new List<string>();
        if ((k.Mods & KeyMods.Ctrl) != 0) parts.Add("Ctrl");
        if ((k.Mods & KeyMods.Alt) != 0) parts.Add("Alt");
        if ((k.Mods & KeyMods.Shift) != 0) parts.Add("Shift");
        if ((k.Mods & KeyMods.Win) != 0) parts.Add("Win");

        string key = name ?? Printable(k.Base).ToUpperInvariant();
        if (key.Length == 0) return Text;
        parts.Add(key);

        string combo = string.Join(" + ", parts);
        // Example: Ctrl+C pressed three times, each less than 1.4 s apart, shows "Ctrl + C  ×3".
        repeatCount = combo == lastCombo && !afterPause ? repeatCount + 1 : 1;
        lastCombo = combo;
        Text = repeatCount > 1 ? $"{combo}  ×{repeatCount}" : combo;
        return Text;
    }

    /// <summary>
    /// lastAt is not reset, so the pause before the next press is still measured from the last
    /// press.
    /// </summary>
    public void Clear()
    {
        Text = "";
        typing = false;
        lastCombo = "";
        typed = "";
        repeatCount = 1;
    }

    /// <summary>Nimega klahvid, mis lähevad tippimise rea sisse, mitte
    /// kombinatsioonina.</summary>
    static readonly HashSet<int> Textual = new()
    {
        VkReturn, VkTab, VkSpace, VkBack,
    };

    static readonly Dictionary<int, string> Special = new()
    {
        [VkReturn] = "↩",
        [VkTab] = "⇥",
        [VkSpace] = "␣",
        [VkBack] = "⌫",
        [VkDelete] = "⌦",
        [VkEscape] = "Esc",
        [0x25] = "←", [0x27] = "→", [0x28] = "↓", [0x26] = "↑",
        [0x24] = "↖", [0x23] = "↘", [0x21] = "⇞", [0x22] = "⇟",
        [0x70] = "F1", [0x71] = "F2", [0x72] = "F3", [0x73] = "F4",
        [0x74] = "F5", [0x75] = "F6", [0x76] = "F7", [0x77] = "F8",
        [0x78] = "F9", [0x79] = "F10", [0x7A] = "F11", [0x7B] = "F12",
    };

    /// <summary>Selline tekst, mille fond seda võimaldab – muu, eelkõige
    /// juhtmärgid, viiks kuvu segadusse.</summary>
    static string Printable(string s)
        => new(s.Where(c => c >= 0x20 && c != 0x7F).ToArray());

    /// <summary>Hoiab rea kuni <see cref="MaxTyped"/> märgi pikkusena; pikemast
    /// jäetakse alles lõpp.</summary>
    static string Tail(string s)
        => s.Length <= MaxTyped ? s : "…" + s[^(MaxTyped - 1)..];

    /// <summary>
    /// The same codes as HotkeyCombo.IsModifierKey, plus 20, 144 and 145.
    /// </summary>
    public static bool IsModifier(int vk)
        => vk is 16 or 17 or 18
            or 20 or >= 160 and <= 165 or 91
            or 92 or 144 or 145;
}
