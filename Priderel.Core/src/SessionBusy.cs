namespace Priderel.Core;

/// <summary>
/// Sessions in this process currently being worked on off the capture path --- converted,
/// restored, repaired.
///
/// The Manifest says what a session <i>is</i> --- recording or finished. It cannot say whether
/// somebody is in the middle of making one of those finished, so a second opener had nothing to
/// go on and reached the two things a conversion writes into the folder: its manifest and its
/// delivered file.
///
/// <b>Working-memory, deliberately not persisted.</b> A marker on disk is the wrong shape here:
/// a conversion that is killed outright would leave the folder guarded for good. In memory, a
/// killed process takes its markers with it, so nothing has to know a process died.
///
/// <b>Only this process.</b> Another process on the same folder is what the session lease is for.
/// </summary>
public static class SessionBusy
{
    /// <summary>
    /// A recording is referenced by its <b>full path</b>, so two readings of one session must
    /// agree what <see cref="Path.GetFullPath(string)"/> makes of it. The same session may be held
    /// as <c>…\{stamp}</c> here and <c>…\{stamp}\</c> by another entry point, so trailing
    /// separators are trimmed, and case is folded on Windows, where volumes are case-insensitive.
    /// </summary>
    private static readonly Lock gate = new();

    /// <summary>
    /// This is a count, not a flag, so overlapping passes on one folder keep it busy until the last
    /// one ends.
    /// </summary>
    private static readonly Dictionary<string, int> counts =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    /// <summary>
    /// "…\x\" and "…\x" both give the key "…\x".
    /// </summary>
    private static string Key(string dir)
        => Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    public static void Begin(string dir)
    {
        // Every read and change of the counts happens under one lock.
        using var _ = gate.EnterScope();
        var key = Key(dir);
        counts[key] = counts.GetValueOrDefault(key) + 1;
    }

    public static void End(string dir)
    {
        using var _ = gate.EnterScope();
        var key = Key(dir);
        // An End with no matching Begin is ignored, so the count never goes negative.
        if (!counts.TryGetValue(key, out var count)) return;
        if (count <= 1) counts.Remove(key);
        else counts[key] = count - 1;
    }

    public static bool Contains(string dir)
    {
        using var _ = gate.EnterScope();
        return counts.ContainsKey(Key(dir));
    }

    /// <summary>
    /// Held across a whole pass, so the marker cannot outlive it --- a conversion that raises
    /// half way (a full disk is the ordinary way) must not leave the folder guarded for ever.
    /// </summary>
    public static IDisposable Scope(string dir)
    {
        // Begin runs before the disposable exists, so the disposable always has a Begin to end.
        Begin(dir);
        return new EndOnDispose(dir);
    }

    private sealed class EndOnDispose(string dir) : IDisposable
    {
        public void Dispose() => End(dir);
    }
}
