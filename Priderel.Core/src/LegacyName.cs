using System.Text;
using System.Text.Json;

namespace Priderel.Core;

/// <summary>
/// Moves the recordings folder from the app's previous name to its current
/// one, and carries the login entry across the rename. A folder that is a
/// link, belongs to the Mac app, or is still being written to is left where
/// it is, and the outcome says why.
/// </summary>
public static class LegacyName
{
    /// <summary>What the app is called now: the name its texts show.</summary>
    public const string Product = UiCatalog.ProductName;

    /// <summary>What the app, its folder and its exe were called before.</summary>
    public const string Legacy = "Priderel";

    public const string LegacyExe = "Priderel.exe";

    /// <summary>The lock file the Mac app keeps in its sessions folder.</summary>
    public const string MacLockName = ".lock";

    /// <summary>The folder used instead when the wanted one belongs to the Mac app.</summary>
    public const string SharedWithMacName = Product + " Windows";

    /// <summary>How recent a write counts as a recorder still using an old folder.</summary>
    public const int QuietSeconds = 30;

    /// <summary>
    /// True when <paramref name="root"/> holds the Mac app's session lock at
    /// ".sessions\.lock".
    /// </summary>
    public static bool IsMacAppFolder(string root)
    {
        try
        {
            return File.Exists(Path.Combine(root, ".sessions", MacLockName));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The wanted folder, or its sibling <see cref="SharedWithMacName"/> when
    /// the wanted folder belongs to the Mac app.
    /// </summary>
    public static string WindowsRoot(string wanted)
    {
        if (!IsMacAppFolder(wanted))
        {
            return wanted;
        }

        // Trimmed first so a trailing separator does not make the folder its own parent. A root
        // with no parent keeps the wanted path.
        var parent = Path.GetDirectoryName(wanted.TrimEnd('\\', '/'));
        return parent is null ? wanted : Path.Combine(parent, SharedWithMacName);
    }

    /// <summary>
    /// The legacy folder beside <paramref name="newRoot"/>, or null when the
    /// root is not named after the product. Pure, so the policy is testable
    /// without writing to disk.
    /// </summary>
    public static string? LegacySibling(string newRoot)
    {
        // Without the trim, a path ending in a separator has an empty file name and never matches
        // the product.
        var trimmed = newRoot.TrimEnd('\\', '/');
        if (!string.Equals(Path.GetFileName(trimmed), Product, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var parent = Path.GetDirectoryName(trimmed);
        return parent is null ? null : Path.Combine(parent, Legacy);
    }

    /// <summary>
    /// Moves "<paramref name="legacyRoot"/>" to <paramref name="newRoot"/>, or
    /// leaves both where they are, and returns an outcome the caller writes
    /// to the log.
    /// </summary>
    public static Result MigrateFolder(string newRoot, string legacyRoot, DateTime nowUtc)
    {
        try
        {
            if (!Directory.Exists(legacyRoot))
            {
                return new Result(
                    newRoot,
                    Directory.Exists(newRoot) ? Outcome.AlreadyNew : Outcome.NoLegacy,
                    Detail: "",
                    Array.Empty<string>());
            }

            // A link is not ours to move: report it and leave it.
            if ((File.GetAttributes(legacyRoot) & FileAttributes.ReparsePoint) != 0)
            {
                // Detail carries the link's path; LogLine uses a non-empty Detail to tell this
                // case from a plain AlreadyNew, which logs nothing.
                return new Result(newRoot, Outcome.AlreadyNew, legacyRoot, Array.Empty<string>());
            }

            // The Mac app's own folder is never moved.
            if (IsMacAppFolder(legacyRoot))
            {
                return new Result(
                    newRoot,
                    Directory.Exists(newRoot) ? Outcome.AlreadyNew : Outcome.NoLegacy,
                    Detail: "",
                    Array.Empty<string>());
            }

            // This check comes before the busy check, so a busy legacy folder beside an existing
            // new one reports BothExist, not KeptBusy.
            if (Directory.Exists(newRoot))
            {
                // Both exist: nothing moves, and the old sessions folder is
                // reported when it holds sessions the new one lacks.
                var oldSessions = Path.Combine(legacyRoot, ".sessions");
                var legacy = HasOwnSessions(oldSessions, Path.Combine(newRoot, ".sessions"))
                    ? (IReadOnlyList<string>)new[] { oldSessions }
                    : Array.Empty<string>();
                return new Result(newRoot, Outcome.BothExist, Detail: "", legacy);
            }

            // A recorder still using the old folder keeps it for this run.
            var busy = BusyReason(legacyRoot, nowUtc);
            if (busy is not null)
            {
                // Root is the legacy folder here, so the caller keeps recording where the running
                // recorder writes.
                return new Result(legacyRoot, Outcome.KeptBusy, busy, Array.Empty<string>());
            }

            // Only reached when the legacy folder exists and is not a link, not the Mac app's, not
            // busy, and the new folder does not exist, so the rename never lands inside an
            // existing folder.
            Directory.Move(legacyRoot, newRoot);
            return new Result(newRoot, Outcome.Moved, Detail: "", Array.Empty<string>());
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException)
        {
            // The caller keeps pointing into whichever folder still exists and says why.
            return Directory.Exists(legacyRoot) && !Directory.Exists(newRoot)
                ? new Result(legacyRoot, Outcome.KeptFailed, e.Message, Array.Empty<string>())
                : new Result(newRoot, Outcome.KeptFailed, e.Message, Array.Empty<string>());
        }
    }

    /// <summary>
    /// Why a folder must be left where it is right now, or null when nobody is
    /// using it: a session whose lease is held, or any file in a session
    /// written within the last <see cref="QuietSeconds"/> seconds.
    /// </summary>
    public static string? BusyReason(string legacyRoot, DateTime nowUtc)
    {
        var sessions = Path.Combine(legacyRoot, ".sessions");
        if (!Directory.Exists(sessions))
        {
            return null;
        }

        // A file counts as recent only when strictly newer than this, so one written exactly 30 s
        // before nowUtc does not keep the folder.
        var since = nowUtc.AddSeconds(-QuietSeconds);
        foreach (var dir in Directory.EnumerateDirectories(sessions))
        {
            // The lease is checked before the file times, and the first busy session found is the
            // one reported.
            if (SessionLease.IsHeld(dir))
            {
                return "a recorder holds " + Path.GetFileName(dir);
            }

            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                if (File.GetLastWriteTimeUtc(file) > since)
                {
                    // Clamped at 0 so a write time later than nowUtc reads as "0 s ago" rather
                    // than a negative age.
                    return $"{Path.GetFileName(dir)} was written {Math.Max(0, (int)(nowUtc - File.GetLastWriteTimeUtc(file)).TotalSeconds)} s ago";
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Whether the old folder holds sessions not already in the new one, by
    /// folder name.
    /// </summary>
    private static bool HasOwnSessions(string oldSessions, string newSessions)
    {
        if (!Directory.Exists(oldSessions))
        {
            return false;
        }

        var mine = Directory.Exists(newSessions)
            ? Directory.EnumerateDirectories(newSessions).Select(Path.GetFileName).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>();
        // Names compare case-insensitively: old {a, b} against new {A} is true because of b, while
        // old {a} against new {A} is false.
        return Directory.EnumerateDirectories(oldSessions).Any(d => !mine.Contains(Path.GetFileName(d)));
    }

    /// <summary>
    /// Whether the chosen recordings folder is the legacy folder and that
    /// folder no longer exists.
    /// </summary>
    public static bool IsStaleLegacyChoice(string? chosen, string? legacyRoot) =>
        chosen is not null
        && legacyRoot is not null
        && string.Equals(chosen.TrimEnd('\\', '/'), legacyRoot.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
        && !Directory.Exists(legacyRoot);

    /// <summary>
    /// The new login command when the existing one starts the legacy exe from
    /// the same folder as <paramref name="exePath"/>; null otherwise.
    /// </summary>
    public static string? MigratedLoginCommand(string? runCommand, string exePath)
    {
        // Last backslash or slash, so both path forms split the same way.
        static int Cut(string p) => p.LastIndexOfAny(new[] { '\\', '/' });
        var had = LoginItem.ExePath(runCommand);
        // With no separator Cut is -1, so the whole command path is compared to the legacy exe
        // name.
        if (had is null || !string.Equals(had[(Cut(had) + 1)..], LegacyExe, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Cut of 0 or less means no folder part, so a bare exe name or a path cut at its first
        // character never migrates. Both folders must match, ignoring case.
        if (Cut(had) <= 0 || Cut(exePath) <= 0 || !string.Equals(had[..Cut(had)], exePath[..Cut(exePath)], StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // For "C:\Apps\Priderel.exe" and exePath "C:\Apps\Solvetra.exe" this gives the new command.
        // It is null when the command already names exePath.
        return string.Equals(had, exePath, StringComparison.OrdinalIgnoreCase) ? null : LoginItem.Command(exePath);
    }

    /// <summary>What one migration did, and what is left to do about it.</summary>
    public sealed record Result(
        string Root,
        Outcome Outcome,
        string Detail,
        IReadOnlyList<string> LegacySessionRoots)
    {
        /// <summary>One line for the app log, or "" when there is nothing to log.</summary>
        public string LogLine => Outcome switch
        {
            Outcome.Moved => "recordings folder renamed from Priderel to " + Root,
            Outcome.KeptBusy => "kept the old recordings folder " + Root + " for this run: " + Detail,
            Outcome.KeptFailed => "could not rename the old recordings folder, keeping " + Root + ": " + Detail,
            Outcome.BothExist => "both " + Legacy + " and " + Product + " folders exist; nothing moved, " + LegacySessionRoots.Count + " old working folder(s) still recovered",
            Outcome.AlreadyNew when Detail.Length > 0 => "old recordings folder is a link (" + Detail + "); nothing to do",
            _ => "",
        };
    }

    public enum Outcome
    {
        /// <summary>No legacy folder to move.</summary>
        NoLegacy,

        /// <summary>Already migrated, or the legacy folder is not ours to move.</summary>
        AlreadyNew,

        /// <summary>The rename happened.</summary>
        Moved,

        /// <summary>Not moved because a recorder is using it right now.</summary>
        KeptBusy,

        /// <summary>The OS refused the rename (locked, read-only, protected).</summary>
        KeptFailed,

        /// <summary>Both folders exist: nothing moved.</summary>
        BothExist,
    }
}

/// <summary>
/// Date comes from the folder's stamp, or from its creation time when the name holds no stamp.
/// </summary>
public sealed record BackupInfo(string Path, DateTime Date, int Manifests, bool HasSettings);

/// <summary>
/// Backup snapshots of settings.json plus copies of the session manifests.
/// Pure file logic, so the snapshot shape and the pruning policy are
/// testable against scratch folders.
/// </summary>
public static class LibraryBackup
{
    public const string FolderName = ".solvetra-backup";

    /// <summary>The backup folder's name under the previous product name.</summary>
    public const string LegacyFolderName = ".priderel-backup";
    public const string SettingsFile = "settings.json";

    /// <summary>The newest this many snapshots are always kept...</summary>
    public const int Keep = 5;

    /// <summary>...plus the newest one of each of this many recent days.</summary>
    public const int KeepDays = 7;

    private const string StampFormat = "yyyy-MM-dd HH.mm.ss";

    public static string Folder(string saveFolder) =>
        Path.Combine(saveFolder, FolderName);

    /// <summary>How often the app takes its own backup while it is open.</summary>
    public static readonly TimeSpan AutoInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// Writes one snapshot and prunes to the keep set. The snapshot is
    /// written into a <c>.partial-*</c> folder first and renamed when
    /// complete, so a half-written snapshot is never mistaken for a whole one.
    /// </summary>
    public static BackupInfo Make(byte[] settingsJson, string sessionsRoot, string saveFolder, DateTime now)
    {
        // Runs first so the snapshot and the prune both work on the current folder with any legacy
        // snapshots already moved in.
        MigrateLegacy(saveFolder);

        var root = Folder(saveFolder);
        var stamp = now.ToString(StampFormat, System.Globalization.CultureInfo.InvariantCulture);
        var final = Path.Combine(root, stamp);
        // Two snapshots in the same second become "stamp", "stamp 2", "stamp 3"; Info dates them
        // all from the leading stamp.
        for (var n = 2; Directory.Exists(final); n++)
        {
            final = Path.Combine(root, stamp + " " + n);
        }

        // The leading dot keeps the partial folder out of ListIn, and so out of pruning and
        // listing.
        var partial = Path.Combine(root, ".partial-" + Guid.NewGuid().ToString("N"));
        // This also creates the backup root, which must exist before its attributes are read.
        Directory.CreateDirectory(Path.Combine(partial, "manifests"));

        try
        {
            File.SetAttributes(root, File.GetAttributes(root) | FileAttributes.Hidden);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            // Cosmetic; the snapshot is the thing that matters.
        }

        try
        {
            File.WriteAllBytes(Path.Combine(partial, SettingsFile), settingsJson);

            var count = 0;
            if (Directory.Exists(sessionsRoot))
            {
                foreach (var dir in Directory.EnumerateDirectories(sessionsRoot))
                {
                    var name = Path.GetFileName(dir);
                    // Dot folders are skipped, and so are sessions whose manifest does not load,
                    // so a snapshot holds only manifests that parsed when it was taken.
                    if (name.StartsWith('.') || ManifestStore.Load(dir) is null)
                    {
                        continue;
                    }

                    byte[] manifest;
                    try
                    {
                        // A read failure here skips only this session, not the whole snapshot.
                        manifest = File.ReadAllBytes(Path.Combine(dir, "manifest.json"));
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        continue;
                    }

                    File.WriteAllBytes(Path.Combine(partial, "manifests", name + ".json"), manifest);
                    count++;
                }
            }

            // The rename comes after every file is written, and pruning after the rename so the
            // new snapshot is among those kept.
            Directory.Move(partial, final);
            Prune(root, now);
            return new BackupInfo(final, now, count, HasSettings: true);
        }
        catch
        {
            try
            {
                // The half-written folder is removed and the original exception is rethrown; a
                // failed delete leaves it for MigrateLegacy to sweep.
                Directory.Delete(partial, recursive: true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
            throw;
        }
    }

    /// <summary>Every snapshot under the save folder, newest first.</summary>
    public static List<BackupInfo> List(string saveFolder)
    {
        MigrateLegacy(saveFolder);
        return ListIn(Folder(saveFolder));
    }

    /// <summary>
    /// Moves the backups kept under the legacy folder name into the current
    /// backup folder: a rename when the current one does not exist yet,
    /// otherwise snapshot by snapshot without overwriting any.
    /// </summary>
    public static void MigrateLegacy(string saveFolder)
    {
        var legacy = Path.Combine(saveFolder, LegacyFolderName);
        var current = Folder(saveFolder);
        try
        {
            if (!Directory.Exists(legacy))
            {
                return;
            }

            if (!Directory.Exists(current))
            {
                Directory.Move(legacy, current);
                return;
            }

            // Listed up front because the loop moves folders out of the one being enumerated.
            foreach (var dir in Directory.EnumerateDirectories(legacy).ToList())
            {
                var name = Path.GetFileName(dir);
                if (name.StartsWith('.'))
                {
                    continue;
                }

                var target = Path.Combine(current, name);
                // A snapshot whose name already exists in the current folder stays behind, which
                // keeps the legacy folder from being deleted below.
                if (!Directory.Exists(target))
                {
                    Directory.Move(dir, target);
                }
            }

            foreach (var dir in Directory.EnumerateDirectories(legacy).Where(d => Path.GetFileName(d).StartsWith(".partial-")).ToList())
            {
                Directory.Delete(dir, true);
            }

            // Deleted only when empty, so snapshots that could not move are never lost.
            if (!Directory.EnumerateFileSystemEntries(legacy).Any())
            {
                Directory.Delete(legacy);
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            // Left for the next pass.
        }
    }

    /// <summary>The snapshots in one backup folder, newest first.</summary>
    public static List<BackupInfo> ListIn(string backupFolder)
    {
        if (!Directory.Exists(backupFolder))
        {
            return new List<BackupInfo>();
        }

        try
        {
            return Directory.EnumerateDirectories(backupFolder)
                .Where(d => !Path.GetFileName(d).StartsWith('.'))
                .Select(Info)
                .OfType<BackupInfo>()
                .OrderByDescending(b => b.Date)
                .ToList();
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return new List<BackupInfo>();
        }
    }

    /// <summary>What a snapshot folder holds, or null if it holds nothing readable.</summary>
    public static BackupInfo? Info(string dir)
    {
        if (!Directory.Exists(dir))
        {
            return null;
        }

        var hasSettings = File.Exists(Path.Combine(dir, SettingsFile));
        var manifestDir = Path.Combine(dir, "manifests");
        var count = Directory.Exists(manifestDir)
            ? Directory.EnumerateFiles(manifestDir, "*.json").Count()
            : 0;
        if (!hasSettings && count == 0)
        {
            return null;
        }

        // The folder's own name dates it; anything else falls back to the
        // folder's creation time.
        var name = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // Only the first 19 characters are parsed, so a " 2" suffix still dates from the stamp.
        // Other names use the creation time.
        var parsed = name.Length >= StampFormat.Length
            && DateTime.TryParseExact(name[..StampFormat.Length], StampFormat,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var from)
                ? from
                : Directory.GetCreationTime(dir);
        return new BackupInfo(dir, parsed, count, hasSettings);
    }

    /// <summary>A snapshot's settings, exactly as the app writes them.</summary>
    public static byte[]? Settings(string snapshot)
    {
        try
        {
            var file = Path.Combine(snapshot, SettingsFile);
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Puts snapshot manifests back into the working folder, and only for
    /// sessions that have no readable manifest of their own, so restoring
    /// never shadows a newer one. Returns every session whose manifest is back.
    /// </summary>
    public static List<string> RestoreManifests(string snapshot, string sessionsRoot)
    {
        var restored = new List<string>();
        var dir = Path.Combine(snapshot, "manifests");
        if (!Directory.Exists(dir))
        {
            return restored;
        }

        foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
        {
            var session = Path.Combine(sessionsRoot, Path.GetFileNameWithoutExtension(file));
            // Skips sessions whose folder is gone, and sessions whose own manifest still loads, so
            // a readable manifest is never replaced.
            if (!Directory.Exists(session) || ManifestStore.Load(session) is not null)
            {
                continue;
            }

            string text;
            try
            {
                text = File.ReadAllText(file, Encoding.UTF8);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                continue;
            }

            // Parsed before it is written: a corrupt backup is never restored.
            if (ManifestJson.Parse(text) is null)
            {
                continue;
            }

            var target = Path.Combine(session, "manifest.json");
            var failed = target + ".damaged";
            try
            {
                if (File.Exists(target))
                {
                    // An unreadable manifest is kept beside it as ".damaged", replacing any
                    // earlier one.
                    File.Move(target, failed, overwrite: true);
                }

                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(target, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                // Listed only once the write has succeeded.
                restored.Add(session);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }

        return restored;
    }

    private static void Prune(string root, DateTime now)
    {
        var all = ListIn(root);

        var kept = KeepSet(all.Select(b => (b.Path, b.Date)).ToList(), now);
        foreach (var backup in all.Where(b => !kept.Contains(b.Path)))
        {
            try
            {
                Directory.Delete(backup.Path, true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // The next backup prunes past it.
            }
        }
    }

    /// <summary>
    /// Which snapshots survive a prune: the <see cref="Keep"/> newest, plus
    /// the newest of each of the last <see cref="KeepDays"/> days. Public and
    /// pure so the policy is testable without writing folders.
    /// </summary>
    public static HashSet<string> KeepSet(
        IReadOnlyList<(string Path, DateTime Date)> snaps, DateTime now)
    {
        var newest = snaps.OrderByDescending(s => s.Date).ToList();
        // The five newest are kept whatever their day.
        var kept = new HashSet<string>(newest.Take(Keep).Select(s => s.Path));

        var today = now.Date;
        var days = new HashSet<DateTime>();
        foreach (var snap in newest)
        {
            // Age is in whole calendar days: 0 is today, 6 is six days back. A snapshot dated
            // after today has a negative age and is kept only if it is among the five newest.
            var age = (int)(today - snap.Date.Date).TotalDays;
            // The list runs newest first, so Add succeeds only for the newest snapshot of each
            // day. Example: ten snapshots over three recent days keep at most the five newest plus
            // one per day, fewer where these overlap.
            if (age >= 0 && age < KeepDays && days.Add(snap.Date.Date))
            {
                kept.Add(snap.Path);
            }
        }

        return kept;
    }

    /// <summary>
    /// Due when no backup exists or the newest is at least
    /// <see cref="AutoInterval"/> old.
    /// </summary>
    public static bool IsDue(DateTime? latest, DateTime now) =>
        latest is null || now - latest.Value >= AutoInterval;

    /// <summary>A snapshot date as the app shows it: to the minute.</summary>
    public static string When(DateTime d) =>
        d.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Which file an action should act on: the newest whole take or snippet
/// that still opens.
/// </summary>
public static class ShareChoice
{
    /// <summary>
    /// Newest first, opens is called only until a file passes. Null when none opens or no item is a
    /// whole take or snippet.
    /// </summary>
    public static string? Latest(
        IEnumerable<LibraryItem> items,
        Func<string, bool> opens) =>
        items
            .Where(i => i.Kind is LibraryKind.Whole or LibraryKind.Snippet)
            .OrderByDescending(i => i.Date)
            .FirstOrDefault(i => opens(i.Path))?.Path;

    /// <summary>The file still opens as a movie with a length.</summary>
    public static bool Opens(string path) => Mp4Reader.Read(path).LengthSeconds is not null;
}
