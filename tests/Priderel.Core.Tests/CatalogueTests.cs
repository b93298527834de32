using System.Text.Json;
using System.Text.RegularExpressions;
using Priderel.Core;

namespace Priderel.Core.Tests;

public class CatalogueTests
{
    private static readonly Regex Placeholder = new(@"%%|%(?:\d+\$)?@");

    /// <summary>The repository's root: the folder above the test assembly that holds Priderel.sln.</summary>
    private static string Root(string dir) => File.Exists(Path.Combine(dir, "Priderel.sln")) ? dir : Root(Path.GetDirectoryName(dir)!);

    private static readonly string Windows = Path.Combine(Root(AppContext.BaseDirectory), "Priderel.Windows", "src");

    private static string Tokens(string text) => string.Join(" ", Placeholder.Matches(text).Select(m => m.Value).Order());

    [Fact]
    public void EveryKeyOfTheWindowsSourcesHasEnglishAndSpanishWithItsPlaceholders()
    {
        var file = Path.Combine(Windows, "Localization", "catalog.json");
        using (var json = File.OpenRead(file))
        {
            var catalog = UiCatalog.Load(json);
            Assert.Empty(catalog.Missing("en"));
            Assert.Empty(catalog.Missing("es"));
        }
        var rows = JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateArray().ToList();
        var keys = rows.Select(r => r.GetProperty("key").GetString()!).ToHashSet();
        // Literal first arguments of Strings.L/Lf, S.L/Lf and a local L("…").
        var call = new Regex(@"(?:\b(?:Strings|S)\.|(?<![\w.]))Lf?\(\s*""((?:[^""\\]|\\.)*)""\s*[,)]");
        var missing = Directory.EnumerateFiles(Windows, "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => call.Matches(File.ReadAllText(f)).Select(m => Regex.Unescape(m.Groups[1].Value)))
            .Where(k => !keys.Contains(k)).Distinct().ToList();
        Assert.Empty(missing);
        var wrong = rows.SelectMany(r => r.EnumerateObject().Where(p => p.Name != "key")
                .Select(p => (Key: r.GetProperty("key").GetString()!, Text: p.Value.GetString()!)))
            .Where(t => Tokens(t.Text) != Tokens(t.Key)).ToList();
        Assert.Empty(wrong);
    }

    [Fact]
    public void LanguageFollowsTheStoredChoiceElseTheDisplayLanguage()
    {
        Assert.Equal("en", UiLanguage.Effective("en", "et-EE"));
        Assert.Equal("et", UiLanguage.Effective("fr", "et-EE"));
        Assert.Equal("es", UiLanguage.Effective(null, "es-MX"));
        Assert.Equal("en", UiLanguage.Effective(null, "de-DE"));
        // A Spanish tag's own territory outranks the Windows region; without one the region decides.
        Assert.False(UiLanguage.PrefersLatinAmericanSpanish("es-ES", "MX"));
        Assert.True(UiLanguage.PrefersLatinAmericanSpanish("es-419", null));
        Assert.True(UiLanguage.PrefersLatinAmericanSpanish("es", "mx"));
        Assert.False(UiLanguage.PrefersLatinAmericanSpanish("es", ""));
    }
}
