using System.Globalization;
using System.Text.RegularExpressions;
using Priderel.Core;

namespace Priderel.Windows.Localization;

/// <summary>
/// The interface's words in the chosen language. Each Estonian text is its own key into the
/// catalogue shipped with the app (catalog.json).
/// </summary>
public static partial class Strings
{
    static readonly UiCatalog catalog = Load();

    /// <summary>"et", "en" or "es".</summary>
    public static string LanguageCode { get; set; } = UiLanguage.Source;

    /// <summary>Spanish prefers the es_419 wording.</summary>
    public static bool LatinAmericanSpanish { get; set; }

    public static bool Estonian => LanguageCode == UiLanguage.Source;

    public static string L(string key) => catalog.Lookup(key, LanguageCode, LatinAmericanSpanish);

    /// <summary>The wording with its placeholders filled: %@ takes the next argument, %1$@ the
    /// numbered one, %% is a percent sign.</summary>
    public static string Lf(string key, params object[] args)
    {
        var next = 0;
        return Placeholder().Replace(PercentText.Template(L(key), LanguageCode), m =>
        {
            if (m.Value == "%%") return "%";
            var i = m.Groups[1].Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) - 1 : next++;
            return i < args.Length ? Convert.ToString(args[i], CultureInfo.InvariantCulture) ?? "" : "";
        });
    }

    /// <summary>"80%" in English, "80 %" elsewhere.</summary>
    public static string Percent(int percent) => PercentText.Of(percent, LanguageCode);

    /// <summary>Names joined as a list: "a, b ja c".</summary>
    public static string LList(IEnumerable<string> items)
    {
        var list = items.ToList();
        return list.Count < 2 ? string.Join("", list) : string.Join(", ", list[..^1]) + " " + L("ja") + " " + list[^1];
    }

    [GeneratedRegex(@"%%|%(?:(\d+)\$)?@")]
    private static partial Regex Placeholder();

    static UiCatalog Load()
    {
        using var json = typeof(Strings).Assembly.GetManifestResourceStream("Priderel.Windows.Localization.catalog.json")!;
        return UiCatalog.Load(json);
    }
}
