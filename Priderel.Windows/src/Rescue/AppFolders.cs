using System.IO;
using Priderel.Core;

namespace Priderel.Windows.Rescue;

/// <summary>Two roots: saveRoot (one MP4 per finished take, plus the work copy of a running take
/// until it is gone) and saveRoot/.sessions (the DO-NOT-TOUCH set).</summary>
/// <param name="saveRoot">Explicit root (tests); defaults to Videos\Wholetake, or
/// $WHOLETAKE_TEST_SAVE_ROOT if set.</param>
public sealed class AppFolders
{
    /// <summary>Pre-rename session roots scanned at startup so RECOVER BROKEN SESSIONS still finds
    /// work rescued from the old name's own folder.</summary>
    public IReadOnlyList<string> LegacySessionRoots { get; private init; } = Array.Empty<string>();

    public AppFolders(string? saveRoot = null)
    {
        if (saveRoot is not null)
        {
            DefaultRoot = saveRoot;
        }
        else
        {
            var videos = Environment.GetEnvironmentVariable("WHOLETAKE_TEST_SAVE_ROOT") is { Length: > 0 } test
                ? test
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                    LegacyName.Product);
            LegacyRoot = LegacyName.LegacySibling(videos);
            videos = LegacyName.WindowsRoot(videos);
            if (LegacyRoot is not null)
            {
                // Exactly one migration, decided by which folders exist — so a choice of the legacy root
                // must not be followed through to recordings dropped there afterwards.
                Migration = LegacyName.MigrateFolder(videos, LegacyRoot, DateTime.UtcNow);
                DefaultRoot = Migration.Root;
                LegacySessionRoots = Migration.LegacySessionRoots;
            }
            else
            {
                DefaultRoot = videos;
            }
        }
        SaveRoot = DefaultRoot;
        SessionsRoot = Path.Combine(DefaultRoot, ".sessions");
    }

    /// <summary>The pre-rename Videos folder next to the new one, if it exists.</summary>
    public string? LegacyRoot { get; private init; }

    /// <summary>What the startup migration did: read by the one consumer that shows a balloon.</summary>
    public LegacyName.Result? Migration { get; private init; }

    /// <summary>Every session root to scan: this one first, then the legacy ones.</summary>
    public IEnumerable<string> AllSessionRoots => LegacySessionRoots.Prepend(SessionsRoot);

    public string DefaultRoot { get; }

    /// <summary>Where the MP4s go.</summary>
    public string SaveRoot { get; private set; }

    public string SessionsRoot { get; }

    /// <summary>Pins this run to a per-take choice. A stale fixed legacy choice (an install that
    /// pinned a Priderel folder that no longer exists, after the folder became Wholetake) is ignored
    /// for this run the same way the migration ignores it, instead of silently dropping recordings
    /// somewhere the user never saw.</summary>
    public void SetSaveRoot(string chosen) =>
        SaveRoot = LegacyName.IsStaleLegacyChoice(SaveFolder.Sanitize(chosen), LegacyRoot)
            ? DefaultRoot
            : SaveFolder.Effective(chosen, DefaultRoot);

    /// <summary>Same roots, a fresh launch's view of the options: the per-take choice made during a
    /// run must not outlive it.</summary>
    public AppFolders Snapshot() => new(DefaultRoot)
    {
        SaveRoot = SaveRoot,
        LegacyRoot = LegacyRoot,
        LegacySessionRoots = LegacySessionRoots,
    };

    public void Ensure()
    {
        Directory.CreateDirectory(SaveRoot);
        Directory.CreateDirectory(SessionsRoot).Attributes |= FileAttributes.Hidden;
    }
}
