namespace Priderel.Core;

/// <summary>The chosen recordings folder as the settings keep it: null is the default folder.</summary>
public static class SaveFolder
{
    /// <summary>The full path without a trailing separator; null when nothing usable was chosen.</summary>
    public static string? Sanitize(string? chosen)
    {
        var t = chosen?.Trim();
        return string.IsNullOrEmpty(t) || !Path.IsPathFullyQualified(t) ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(t));
    }

    /// <summary>Where recordings go: the chosen folder, or the default when none is usable.</summary>
    public static string Effective(string? chosen, string defaultRoot) => Sanitize(chosen) ?? defaultRoot;

    /// <summary>What the settings store for a chosen folder; the default folder is stored as null.</summary>
    public static string? ToStore(string chosen, string defaultRoot) =>
        Sanitize(chosen) is { } s && !string.Equals(s, Path.TrimEndingDirectorySeparator(defaultRoot), StringComparison.OrdinalIgnoreCase) ? s : null;
}
