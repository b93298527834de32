using System.Globalization;

namespace Priderel.Core;

/// <summary>The platform-shared rules behind Settings' "Keel" option, so the same
/// localization books serve all clients the same way on every platform. The per-platform
/// source decides what to look up; deciding what it MEANS stays here.
///
/// Estonian is therefore first-class with its own "et" book, not a fallback.</summary>
public static class UiLanguage
{
    /// <summary>
    /// Must stay a const: the language switch below uses it as a pattern.
    /// </summary>
    public const string Source = "et";

    /// <summary>The books the hosts ship, in display order.</summary>
    public static readonly IReadOnlyList<string> Available = ["et", "en", "es"];

    /// <summary>The options a Settings screen offers, one language's own name each.</summary>
    public static readonly IReadOnlyList<(string Code, string Name)> Choices =
    [
        ("et", "Eesti"), ("en", "English"), ("es", "Español"),
    ];

    /// <summary>Sanitises a stored "Keel" preference: null for "follow the OS", a shipped book
    /// otherwise — including "et", which is a distinct choice from "follow the OS" on every
    /// platform.</summary>
    public static string? Sanitize(string? code) =>
        code is not null && Available.Contains(code.Trim().ToLowerInvariant())
            ? code.Trim().ToLowerInvariant()
            : null;

    /// <summary>Base language plus optional territory split from a BCP-47 tag. Accepts both
    /// separators by normalising underscores, and both two-letter and three-digit territories:
    /// subtags are matched by length and alphabet rather than against a table, so a region this
    /// code has never heard of still parses like the one it knows.</summary>
    private static (string Language, string? TerritoryUpper) Split(string culture)
    {
        // Blank input yields language "", which maps to English.
        if (string.IsNullOrWhiteSpace(culture)) return ("", null);
        // "es_419" splits to ["es", "419"]; empty entries drop, so "es--MX" still parses.
        string[] parts = culture.Trim().Replace('_', '-').Split('-', StringSplitOptions.RemoveEmptyEntries);
        string language = parts.Length > 0 ? parts[0].ToLowerInvariant() : "";
        // The first territory-shaped subtag.
        string? territory = parts.Skip(1).FirstOrDefault(p => p.Length == 2 || (p.Length == 3 && p.All(char.IsAsciiDigit)));
        return (language, territory?.ToUpperInvariant());
    }

    /// <summary>Maps an OS locale to a shipped language, English otherwise. Lives here rather
    /// than per client so Settings' "Follow the system" cannot disagree between clients.</summary>
    public static string FromDisplayLanguage(string uiCulture)
    {
        // Only the base language matters: "es-MX" gives "es", "et-EE" gives "et", everything else
        // gives "en".
        return Split(uiCulture).Language switch
        {
            Source => "et",
            "es" => "es",
            _ => "en",
        };
    }

    /// <summary>The effective language for a clean launch: the stored "Keel" choice when it names a
    /// shipped language, the OS locale mapping otherwise. Sanitizing first keeps an obsolete
    /// code from reading as an explicit choice that then misses its book.</summary>
    public static string Effective(string? stored, string uiCulture) =>
        Sanitize(stored) ?? FromDisplayLanguage(uiCulture);

    /// <summary>Whether Spanish should take its Latin American form: decided by the tag's own
    /// territory when the tag is Spanish and carries one, by the OS region otherwise.</summary>
    /// <param name="windowsRegion">The raw OS-reported region tag (Windows <c>CultureInfo</c> has
    /// it regardless of which language the app is showing; Mac passes empty).</param>
    public static bool PrefersLatinAmericanSpanish(string uiCulture, string? windowsRegion)
    {
        var (lang, region) = Split(uiCulture);
        // A Spanish tag's own territory wins over the OS region: "es-ES" is false even when the
        // region is MX.
        if (lang == "es" && region is not null) return LatinAmericanRegions.Contains(region);
        // Compared case-insensitively after trimming. Empty or null, as Mac passes, is always
        // false.
        return !string.IsNullOrWhiteSpace(windowsRegion) && LatinAmericanRegions.Contains(windowsRegion.Trim());
    }

    /// <summary>The regions read as Latin America and the Caribbean. The question is asked of a
    /// closed set, not of what the caller's enumeration happened to contain.</summary>
    public static readonly IReadOnlySet<string> LatinAmericanRegions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "419", "AR", "BO", "CL", "CO", "CR", "CU", "DO", "EC", "GT", "HN", "MX", "NI", "PA", "PE", "PR", "PY", "SV", "US", "UY", "VE",
    };
}
