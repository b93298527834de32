using System.Text;
using System.Text.Json;

namespace Priderel.Core;

/// <summary>
/// The UI string catalogue: every wording keyed by its Estonian text, with English, Spanish
/// and Latin-American Spanish translations.
/// </summary>
/// <remarks>
/// Catalogues load in order, each one's rows layered over the earlier ones. Keys must be
/// unique across the combined corpus, not just within one file — two entries with the same
/// key collide here with no error (last one loaded wins).
/// </remarks>
public sealed class UiCatalog
{
    /// <summary>
    /// The product name. Catalogue rows keep the old name in the Estonian wording they key
    /// on; every translated string carries the new name instead — see <see cref="Rebrand"/>.
    /// </summary>
    public const string ProductName = "Wholetake";

    /// <summary>
    /// The old product name, still present in the Estonian keys. It is rebranded only in translated
    /// output: Estonian lookups and missing keys return the key unchanged, old name included.
    /// </summary>
    private const string LegacyName = "Priderel";

    // The Estonian wording is the key. Ordinal comparison: keys match exactly, case included.
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);

    private sealed record Entry(string? En, string? Es, string? Es419);

    public int Count => entries.Count;

    /// <summary>
    /// Load catalogues in order; later keys override earlier ones, which is how a product
    /// can specialise a shared wording without forking the corpus.
    /// </summary>
    public static UiCatalog Load(params Stream[] sources)
    {
        var catalog = new UiCatalog();
        foreach (var stream in sources) catalog.Add(stream);
        return catalog;
    }

    /// <summary>
    /// Read one catalogue. The shape is
    /// <c>[{ "key": "Alusta salvestust", "en": "…", "es": "…", "es_419": "…" }, …]</c>.
    /// Rows without a key are skipped.
    /// </summary>
    public void Add(Stream json)
    {
        using var document = JsonDocument.Parse(json);
        foreach (var row in document.RootElement.EnumerateArray())
        {
            // Rows without a key, or with a null or empty one, are skipped. A key that is neither
            // a string nor null makes GetString throw, and that aborts the whole load.
            if (!row.TryGetProperty("key", out var keyElement)) continue;
            var key = keyElement.GetString();
            if (string.IsNullOrEmpty(key)) continue;
            // A later row replaces the whole entry, not single languages. A row that specialises
            // one wording must repeat every translation it wants kept, or those revert to
            // fallback.
            entries[key] = new Entry(
                En: Text(row, "en"),
                Es: Text(row, "es"),
                Es419: Text(row, "es_419"));
        }
    }

    /// <summary>Register one wording — tests, and surfaces with a handful of strings.</summary>
    public void Add(string key, string? en, string? es = null, string? es419 = null)
        => entries[key] = new Entry(Filled(en), Filled(es), Filled(es419));

    private static string? Text(JsonElement row, string lang)
        => row.TryGetProperty(lang, out var value) && value.ValueKind == JsonValueKind.String
            ? Filled(value.GetString())
            : null;

    // Empty in the file means "not translated", never a blank label.
    private static string? Filled(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// The language's own wording, else English, else the key — so a surface never shows a
    /// blank button, and untranslated Spanish reads as English rather than as Estonian.
    /// <paramref name="latinAmerican"/> prefers the <c>es_419</c> wording and falls back to
    /// the peninsular one when a row carries only that.
    /// </summary>
    public string Lookup(string key, string language, bool latinAmerican = false)
    {
        // Estonian is never looked up, so rows need no "et" column and Rebrand never applies here.
        if (language == "et") return key;                 // the key IS the Estonian wording
        if (!entries.TryGetValue(key, out var entry))
            return key;
        // With latinAmerican, a row holding only "es" still yields Spanish. Any language but "es"
        // and "et" (for example "fr") gets the English wording.
        string? wording = language == "es"
            ? (latinAmerican ? entry.Es419 : null) ?? entry.Es ?? entry.En
            : entry.En;
        // A key returned as its own fallback is not rebranded.
        return wording is null ? key : Rebrand(wording);
    }

    /// <summary>Replaces the old product name with <see cref="ProductName"/>.</summary>
    public static string Rebrand(string text)
    {
        // When the old name is absent, the same instance is returned and no new string is built.
        if (!text.Contains(LegacyName, StringComparison.Ordinal)) return text;
        return text.Replace(LegacyName, ProductName, StringComparison.Ordinal);
    }

    /// <summary>Keys whose wording in <paramref name="language"/> is missing.</summary>
    public IEnumerable<string> Missing(string language) =>
        entries.Where(kv => language switch
        {
            "es" => kv.Value.Es is null,
            "en" => kv.Value.En is null,
            _ => false,
        }).Select(kv => kv.Key);
}
