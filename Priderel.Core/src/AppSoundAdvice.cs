namespace Priderel.Core;

/// <summary>
/// What to say when a recording came out without sound. When only one application's sound was being
/// recorded, that application is named and switching to all applications' sound is offered.
///
/// The constants are the localization lookup keys.
/// </summary>
public static class AppSoundAdvice
{
    /// <summary>
    /// The text doubles as the lookup key, so any edit must be matched in every localization entry;
    /// its %@ takes the application name SilentSource returns with this key.
    /// </summary>
    public const string AppOnlySilentKey = "Arvuti heli salvestamiseks oli valitud ainult rakendus %@, aga sellest ei tulnud salvestuse ajal heli – arvuti heli asemel on failis vaikne helirada.";
    /// <summary>
    /// SilentSource returns no application name with this key, so its %@ is filled elsewhere.
    /// </summary>
    public const string SilentKey = "Salvestuse ajal ei tulnud heli (%@) – failis on vaikne helirada.";
    /// <summary>
    /// Shown only when SilentSource returns Offer true, which happens only alongside
    /// AppOnlySilentKey.
    /// </summary>
    public const string AllAppsButtonKey = "Salvesta edaspidi kõigi rakenduste heli";

    /// <summary>The key that fits the recording mode, the application's name it takes (null where it takes none), and whether to offer the switch button.</summary>
    public static (string Key, string? App, bool Offer) SilentSource(bool appOnly, string app)
        => !appOnly || string.IsNullOrWhiteSpace(app)
            ? (SilentKey, null, false)
            : (AppOnlySilentKey, app, true);
}

/// <summary>
/// Which lines to carry over to the next start after a rescue.
/// </summary>
public static class RescueNews
{
    /// <summary>
    /// Every line except those in news.
    /// </summary>
    public static List<string> KeepAtNextStart(IEnumerable<string> lines, IReadOnlyCollection<string> news)
        => lines.Where(l => !news.Contains(l)).ToList();
}
