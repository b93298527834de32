using System.Globalization;
namespace Priderel.Core;

/// <summary>
/// Delivers a session that has just stopped. The parts are laid on one timeline and assembled into
/// <c>final.mp4</c>, which is copied into the save folder under the name asked for (or, with a sound
/// exporter, its sound alone as an .m4a). The copy must open; it is then linked to the session in
/// delivered.json and, with a stem encoder, the separate-tracks copy is made beside it. Media is
/// removed only when every part was readable and the copy covers the timeline. On a failure the
/// parts are kept and the session stays listed for recovery.
/// </summary>
public sealed class StopDelivery(IPartProbe probe, ISessionAssembler assembler)
{
    /// <summary>The delivered file and how long it plays, or why there is none.</summary>
    public sealed record Result(string? DeliveredPath, double Seconds, string? Error)
    {
        /// <summary>The separate-tracks copy, when one was made.</summary>
        public string? TracksPath { get; init; }
    }

    /// <summary>A delivery failed on purpose by a test hook: the parts stay, the manifest says why.</summary>
    public static Result FailForTest(string sessionDir, string error) => Fail(sessionDir, error);

    /// <param name="fileName">The delivered name without extension; null keeps the session folder's name.</param>
    public Result Deliver(string dir, string saveRoot, string? fileName, ISoundExporter? exporter = null,
        IStemEncoder? encoder = null, string tracksSuffix = "(separate tracks)")
    {
        PartRepair.RepairParts(dir);
        var m = ManifestStore.Load(dir);
        if (m == null) return Fail(dir, "no readable manifest");
        var contents = m.Parts.Select(p => probe.Probe(dir, p)).ToList();
        var timeline = TimelinePlanner.Plan(contents, m.MicDelaySeconds ?? 0);
        // A part holding bytes in which the probe found no track keeps the parts.
        var unreadable = m.Parts.Zip(contents).Count(x => PartNames.Size(dir, x.First.File) > 0 && x.Second.Tracks.Count == 0);
        var final = Path.Combine(dir, SessionPaths.FinalFileName);
        var sound = Path.Combine(dir, SessionPaths.SoundFileName);
        if (timeline.Tracks.Count == 0 || !assembler.Assemble(dir, timeline, final))
            return Fail(dir, "the parts could not be put together");
        ManifestStore.Update(dir, x => x.FinalFile = SessionPaths.FinalFileName);
        if (exporter != null && !exporter.ExportSound(final, sound))
            return Fail(dir, "the sound could not be written");
        try
        {
            Directory.CreateDirectory(saveRoot);
            var dest = SessionPaths.UniqueDestination(saveRoot, fileName ?? Path.GetFileName(dir), exporter == null ? "mp4" : "m4a");
            File.Copy(exporter == null ? final : sound, dest);
            // the gate: the copy must open
            if (probe.DurationSeconds(dest) is not { } delivered)
            {
                File.Delete(dest);
                return Fail(dir, "the delivered file does not open");
            }
            File.Delete(final);
            File.Delete(sound);
            DeliveredLink.Register(dest, dir, m.RecordingID ?? "", delivered);
            // Before the media goes: the copy is made from the stems.
            var tracks = encoder == null ? null : SeparateTracks.Make(dir, dest, tracksSuffix, encoder);
            var required = timeline.LengthSeconds;
            var removed = unreadable == 0 && RecoveryPolicy.RecoveryComplete(delivered, required);
            ManifestStore.AddNote(dir, $"delivered {Path.GetFileName(dest)}, {(removed ? "parts removed" : "parts KEPT")}: " +
                $"{delivered.ToString("F2", CultureInfo.InvariantCulture)} s of {required.ToString("F2", CultureInfo.InvariantCulture)} s");
            if (removed) SessionPaths.RemoveMedia(dir);
            return new Result(dest, delivered, null) { TracksPath = tracks };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Fail(dir, e.Message);
        }
    }

    private static Result Fail(string dir, string error)
    {
        ManifestStore.AddNote(dir, "delivery failed: " + error);
        return new Result(null, 0, error);
    }
}
