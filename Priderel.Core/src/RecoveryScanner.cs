namespace Priderel.Core;

/// <summary>
/// A session folder's recovery plan.
/// </summary>
public sealed record RecoveryDecision(
    string SessionDir,
    RecoveryAction Action,
    bool WaitForLease,
    IReadOnlyList<string> PartsInOrder,
    IReadOnlyList<string> EmptyParts,
    Manifest? Manifest,
    string Reason)
{
    public bool Listed => Action != RecoveryAction.NotListed;
}

/// <summary>
/// The sweep that gathers a session's remains, plus the verdicts a host
/// acts on.
/// </summary>
public static class RecoveryScanner
{
    /// <summary>
    /// Every listed session folder directly under the root, skipping the
    /// live session. Nothing is deleted and no file is written until a
    /// caller acts on a decision.
    /// </summary>
    public static IReadOnlyList<RecoveryDecision> Scan(string sessionsRoot, string? liveSessionDir = null)
    {
        if (!Directory.Exists(sessionsRoot)) return [];
        // Compared as full paths so that relative and absolute spellings of the live folder match.
        // The comparison ignores case only on Windows.
        var live = liveSessionDir == null ? null : Path.GetFullPath(liveSessionDir);
        return Directory.EnumerateDirectories(sessionsRoot)
            .Where(d => live == null || !string.Equals(
                Path.GetFullPath(d), live,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            .OrderBy(d => d, StringComparer.Ordinal)
            .Select(Decide)
            .Where(d => d.Listed)
            .ToList();
    }

    /// <summary>The verdict for one session folder. Read-only.</summary>
    public static RecoveryDecision Decide(string dir)
    {
        var manifest = ManifestStore.Load(dir);
        var bytes = PartNames.TotalBytes(dir);
        // The lease is read once here. Repairable checks it again, since a recorder may take it
        // after this.
        var leased = SessionLease.IsHeld(dir);

        if (manifest == null)
        {
            var why = ManifestRebuild.WhyNoRebuild(dir);
            if (why != null)
                return new RecoveryDecision(dir, RecoveryAction.NotListed, false,
                    Array.Empty<string>(), Array.Empty<string>(), null, why);
            var parts = ManifestRebuild.PartFiles(dir);
            return new RecoveryDecision(dir, RecoveryAction.RebuildManifest, false, parts,
                Empty(dir, parts), null, "parts on disk in one of our session folders but no readable manifest");
        }

        var names = manifest.Parts.Select(p => p.File).ToList();
        switch (manifest.State)
        {
            // A recording session with bytes is listed for assembly even while leased.
            // WaitForLease carries the lease, and the delivered, busy and lease checks below are
            // skipped.
            case "recording" when bytes != 0:
                return new RecoveryDecision(dir, RecoveryAction.Assemble, leased, names, Empty(dir, names), manifest, "state recording");
            // A recording session with no bytes falls through to become an empty-folder removal.
            case "recording":
                break;
            case "finished" when bytes == 0:
                return new RecoveryDecision(dir, RecoveryAction.NotListed, false, names, Array.Empty<string>(), manifest, "finished and its media removed");
            // A finished session with bytes falls through. It has bytes, so the check below passes
            // it on to the delivered, busy and lease checks.
            case "finished":
                break;
            default:
                return new RecoveryDecision(dir, RecoveryAction.NotListed, false, names,
                    Array.Empty<string>(), manifest, $"state {manifest.State}");
        }
        if (bytes == 0)
            return new RecoveryDecision(dir, RecoveryAction.RemoveEmptyFolder, leased, names, Empty(dir, names), manifest, "unfinished, but no part holds a byte");
        if (DeliveredLink.Exists(dir))
            return new RecoveryDecision(dir, RecoveryAction.NotListed, false, names, Array.Empty<string>(), manifest, "delivered.json present");
        if (SessionBusy.Contains(dir))
            return new RecoveryDecision(dir, RecoveryAction.NotListed, false, names, Array.Empty<string>(), manifest, "busy in this process");
        // WaitForLease is set here, but Scan drops unlisted decisions, so only a direct Decide
        // caller sees it.
        if (leased)
            return new RecoveryDecision(dir, RecoveryAction.NotListed, true, names, Array.Empty<string>(), manifest, "a recorder holds the lease");
        return new RecoveryDecision(dir, RecoveryAction.Assemble, false, names, Empty(dir, names), manifest, "finished but never delivered");
    }

    /// <summary>
    /// The decisions a host can act on right now: listed, holding bytes,
    /// and no recorder holding the lease. Media races and file locks are
    /// reported by the repair, not ruled out here.
    /// </summary>
    public static IReadOnlyList<RecoveryDecision> Repairable(string sessionsRoot,
        string? liveSessionDir = null) =>
        Scan(sessionsRoot, liveSessionDir).Where(d =>
            d.Action != RecoveryAction.RemoveEmptyFolder && !d.WaitForLease
            && !SessionLease.IsHeld(d.SessionDir)).ToList();

    private static List<string> Empty(string dir, IEnumerable<string> parts) =>
        parts.Where(p => PartNames.Size(dir, p) == 0).ToList();

    /// <summary>
    /// Parts that were mid-write when recording stopped are marked
    /// interrupted, and the manifest notes when the recovery happened.
    /// </summary>
    public static bool MarkInterrupted(string dir, Manifest m, DateTimeOffset now)
    {
        // This changes the caller's manifest in place. Only parts in state "writing" change.
        foreach (var p in m.Parts.Where(p => p.Status == "writing")) p.Status = "interrupted";
        m.Notes.Add("recovered " + Manifest.TruncateToSeconds(now).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
        // The save result is returned. RecoveryRunner ignores it and reloads the manifest instead.
        return ManifestStore.Save(dir, m);
    }
}

public enum RecoveryAction { NotListed, Assemble, RebuildManifest, RemoveEmptyFolder }
