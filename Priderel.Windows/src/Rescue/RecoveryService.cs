/*
 * Recovers unfinished sessions through a RecoveryRunner built with Mp4PartProbe and
 * Mp4SessionAssembler, placing results under the folders' SaveRoot. RecoverAllAsync scans every
 * session root, passing the live session directory to the scanner, and recovers what it finds one
 * session at a time. RecoverOneAsync lets the scanner decide on a single directory.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Priderel.Core;

namespace Priderel.Windows.Rescue;

/// <summary>Recovers every unfinished take under the save roots, or a single take.</summary>
public sealed class RecoveryService
{
    public async Task<IReadOnlyList<RecoveryResult>> RecoverAllAsync(string? liveSessionDir = null, bool english = false,
        CancellationToken ct = default)
    {
        var runner = new RecoveryRunner(new Mp4PartProbe(), new Mp4SessionAssembler());
        var results = new List<RecoveryResult>();
        // Each recovery is awaited before the next starts, so results follow scan order and ct
        // reaches every run.
        foreach (var root in foldersRef.AllSessionRoots)
            foreach (var d in RecoveryScanner.Scan(root, liveSessionDir))
                results.Add(await runner.RecoverAsync(d, foldersRef.SaveRoot, english, ct).ConfigureAwait(false));
        return results;
    }

    /// <summary>
    /// Each call builds a new runner, and the decision is passed straight to it.
    /// </summary>
    public Task<RecoveryResult> RecoverOneAsync(string sessionDir, bool english, CancellationToken ct = default)
        => new RecoveryRunner(new Mp4PartProbe(), new Mp4SessionAssembler())
            .RecoverAsync(RecoveryScanner.Decide(sessionDir), foldersRef.SaveRoot, english, ct);

    /// <summary>
    /// Supplies the session roots to scan and the save root for results.
    /// </summary>
    private readonly AppFolders foldersRef;
    public RecoveryService(AppFolders folders) => foldersRef = folders;
}
