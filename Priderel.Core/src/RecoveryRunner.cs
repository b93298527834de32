using System.Globalization;
namespace Priderel.Core;

/// <summary>
/// Turns recovery decisions into delivered files. The parts are assembled
/// into <c>final.mp4</c>, which is then copied into the save folder. Media
/// is removed only when the copy opens, every part was readable and the
/// delivered duration covers the source's. On any other outcome the parts
/// are kept. The host supplies the seams (probe, assembler).
/// </summary>
public sealed class RecoveryRunner(IPartProbe probe, ISessionAssembler assembler)
{
    public TimeSpan LeaseWait { get; init; } = RecoveryPolicy.LeaseWait;
    public Func<DateTimeOffset> Clock { get; init; } = () => DateTimeOffset.UtcNow;

    public async Task<RecoveryResult> RecoverAsync(RecoveryDecision decision, string saveRoot, bool english,
        CancellationToken ct = default)
    {
        var dir = decision.SessionDir;
        // The busy scope lasts for the whole run, so a Decide on this folder meanwhile reports
        // "busy in this process" and does not list it again.
        using var busy = SessionBusy.Scope(dir);
        if (decision.Action == RecoveryAction.NotListed)
            return new RecoveryResult(dir, null, 0, false, false, $"not listed: {decision.Reason}", false);
        // The lease is waited for first, also when the decision carried it (WaitForLease): a
        // recording that has only just started holds no byte yet, and its folder must stay.
        if (!await SessionLease.WaitUntilFreeAsync(dir, LeaseWait, ct).ConfigureAwait(false))
            return new RecoveryResult(dir, null, 0, false, false, "a recorder still holds this session", false);
        // Bytes are counted again here, so a folder that emptied after the scan is deleted even
        // when the decision said Assemble.
        if (decision.Action == RecoveryAction.RemoveEmptyFolder || PartNames.TotalBytes(dir) == 0)
        {
            // A failed delete is this folder's result; the sessions after it are still recovered.
            try { Directory.Delete(dir, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return new RecoveryResult(dir, null, 0, false, false, e.Message, false);
            }
            return new RecoveryResult(dir, null, 0, false, true, null, false);
        }

        // A stored manifest wins. The parts are probed to rebuild one only when none loads.
        var m = ManifestStore.Load(dir) ?? ManifestRebuild.Rebuild(dir, PartSeconds, Clock());
        if (m == null)
            return new RecoveryResult(dir, null, 0, false, false, "no readable manifest, and it could not be rebuilt from the parts", false);
        var rebuilt = m.Reconstructed ?? false;

        RecoveryScanner.MarkInterrupted(dir, m, Clock());
        PartRepair.RepairParts(dir);
        // Reloaded because marking and repair may have saved changes. The in-memory copy is kept
        // if the reload fails.
        m = ManifestStore.Load(dir) ?? m;
        var contents = m.Parts.Select(p => probe.Probe(dir, p)).ToList();
        var timeline = TimelinePlanner.Plan(contents, m.MicDelaySeconds ?? 0);
        // Counted as unreadable only when a part holds bytes but the probe found no track.
        // Zero-byte parts are not counted. Zip pairs by index, which holds because contents
        // follows m.Parts order.
        var unreadable = m.Parts.Zip(contents).Where(x =>
            PartNames.Size(dir, x.First.File) > 0 && x.Second.Tracks.Count == 0).Select(x => x.First.File).ToList();

        var final = Path.Combine(dir, "final.mp4");
        if (timeline.Tracks.Count == 0 || !assembler.Assemble(dir, timeline, final))
        {
            // Back to "recording" so the next scan lists the folder for assembly again, provided
            // the parts still hold bytes.
            ManifestStore.Update(dir, x => { x.State = "recording"; x.Notes.Add("assembly failed"); });
            return new RecoveryResult(dir, null, 0, false, false, "the parts could not be put together", rebuilt);
        }
        ManifestStore.Update(dir, x => x.FinalFile = "final.mp4");
        try
        {
            var take = TakeFile.Load(dir);
            var folder = take == null ? saveRoot : Path.Combine(saveRoot, take.Folder);
            Directory.CreateDirectory(folder);
            var dest = SessionPaths.UniqueDestination(folder,
                SessionPaths.RecoveredName(take?.Name ?? Path.GetFileName(dir), english), "mp4");
            // Copy never overwrites. A name already taken throws IOException and the parts are
            // kept.
            File.Copy(final, dest);
            // the gate: the copy must open, and (below) cover the source
            var opened = probe.DurationSeconds(dest);
            if (opened == null)
            {
                File.Delete(dest);
                throw new IOException("the delivered file does not open");
            }
            var delivered = opened.Value;
            // final.mp4 goes only after the copy opens. On the throw above it stays next to the
            // parts.
            File.Delete(final);
            var required = timeline.LengthSeconds;
            var removed = unreadable.Count == 0 && RecoveryPolicy.RecoveryComplete(delivered, required);
            var reason = unreadable.Count == 0 ? "" : $", unreadable: {string.Join(' ', unreadable)}";
            ManifestStore.MarkRecovered(dir,
                $"{(removed ? "parts removed" : "parts KEPT")}: delivered {delivered.ToString("F2", CultureInfo.InvariantCulture)} s of {required.ToString("F2", CultureInfo.InvariantCulture)} s{reason}");
            if (removed)
                SessionPaths.RemoveMedia(dir);
            // The fourth value is true when the parts were kept.
            return new RecoveryResult(dir, dest, delivered, !removed, false, null, rebuilt);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // the delivery could not complete, so the session cannot say "recovered"
            if (ManifestStore.Load(dir)?.State != "recording")
                ManifestStore.MarkUnfinished(dir, $"repair delivery failed: {e.Message}");
            return new RecoveryResult(dir, null, 0, false, false, e.Message, rebuilt);
        }
    }

    /// <summary>
    /// The latest end of any non-empty segment across all tracks. Segments 0+10 and 10+5.5 give
    /// 15.5. This is null when no segment has content.
    /// </summary>
    private double? PartSeconds(string path)
    {
        var tracks = probe.Probe(Path.GetDirectoryName(path)!, new ManifestPart { File = Path.GetFileName(path) }).Tracks;
        var lengths = tracks.SelectMany(t => t.Segments).Where(s => !s.Empty).Select(s => s.Start + s.Duration).ToList();
        return lengths.Count == 0 ? null : lengths.Max();
    }
}

/// <summary>Reads what a part file holds and how long a finished file plays.</summary>
public interface IPartProbe
{
    /// <summary>No tracks, not an exception, for an empty, missing or unreadable part.</summary>
    PartContent Probe(string sessionDir, ManifestPart part);
    /// <summary>Null when the file does not open.</summary>
    double? DurationSeconds(string path);
}

/// <summary>Writes one file from a timeline's pieces; false on failure.</summary>
public interface ISessionAssembler
{
    bool Assemble(string sessionDir, Timeline timeline, string outPath);
}
