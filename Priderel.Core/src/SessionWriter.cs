using System.Globalization;

namespace Priderel.Core;

/// <summary>
/// Writes a session as a chain of playable .mp4 parts and keeps the manifest up to date.
/// </summary>
public sealed class SessionWriter
{
    private readonly IPartWriterFactory factory;
    private IPartWriter? writer;
    private long partStart;
    /// <summary>
    /// Starting at long.MinValue lets the first write always raise it.
    /// </summary>
    private long lastWritten = long.MinValue;

    /// <summary>
    /// The extension every part of this session is written with. A session keeps one format,
    /// since parts of different formats do not join.
    /// </summary>
    public string PartExtension { get; }
    public Manifest Manifest { get; } = new();
    /// <summary>
    /// Index 0 is video and 1 is audio, matching the track number passed to Write.
    /// </summary>
    public TrackStats[] Stats { get; } = { new(), new() };
    public string Dir { get; }
    /// <summary>Write failures in this session.</summary>
    public int Failures { get; private set; }
    public SessionWriter(string dir, IPartWriterFactory factory, string partExtension = ".mp4")
    {
        Dir = dir;
        this.factory = factory;
        PartExtension = partExtension;
        Directory.CreateDirectory(dir);
        // The folder holds a manifest before any part exists.
        ManifestStore.Save(dir, Manifest);
    }

    public void Prepare()
    {
        // The first part is opened ahead of any frame, but only when none has been opened yet.
        if (writer is null && Manifest.Parts.Count == 0) Open(0);
    }

    private bool Open(long at)
    {
        // Failed parts stay in the list, so a new part never takes a failed part's name. A part
        // that failed to open was never added, so its name is tried again.
        var name = PartNames.Make(Manifest.Parts.Count + 1, PartExtension);
        var path = Path.Combine(Dir, name);
        try { if (File.Exists(path)) File.Delete(path); writer = factory.Open(path); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // This is what a click that silently produces no file looks like. It has to be
            // written down somewhere the takedown can see, and it cannot be the part entry,
            // because no part was added.
            Manifest.Notes.Add("opening " + name + " failed: " + e.Message);
            ManifestStore.Save(Dir, Manifest); writer = null; return false;
        }
        // Times handed to the part writer are relative to this instant.
        partStart = at;
        Manifest.Parts.Add(new ManifestPart { File = name, StartSeconds = Units.Seconds(at), Status = "writing" });
        ManifestStore.Save(Dir, Manifest);
        return true;
    }

    public void WriteVideo(IVideoFrame frame, long recTime)
        => Write(0, recTime, w => w.WriteVideo(frame, recTime - partStart));

    public void WriteAudio(short[] pcm, long recTime)
        => Write(1, recTime, w => w.WriteAudio(pcm, recTime - partStart));

    private void Write(int track, long recTime, Action<IPartWriter> write)
    {
        // The first attempt uses the current part. If it fails, Fail drops the writer and the
        // second attempt opens a new part at this instant. If opening fails, the sample is lost.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            if (writer is null && !Open(recTime)) return;
            try { write(writer!); Stats[track].Written++; lastWritten = Math.Max(lastWritten, recTime); break; }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // A failed write ends the part; the one retry goes to a fresh part.
                Fail(track, recTime, e);
            }
        }
    }

    private void Fail(int track, long recTime, Exception e)
    {
        Failures++;
        // A writer exists only after Open added its part, so the list is never empty here.
        var cur = Manifest.Parts.Last();
        cur.Status = "failed";
        cur.Error = $"track {track} pts {Units.Seconds(recTime).ToString("F6", CultureInfo.InvariantCulture)}: {e.Message}";
        // A failure while closing is noted rather than thrown, so the retry still happens.
        try { writer?.Dispose(); } catch (Exception d) when (d is not OutOfMemoryException) { Manifest.Notes.Add("dispose after failure: " + d.Message); }
        writer = null;
        // The stats are cloned so later counting does not change what was saved.
        Manifest.Stats = Stats.Select(s => s.Clone()).ToList();
        ManifestStore.Save(Dir, Manifest);
    }

    public void Finish(long? endAt, string state = "finished")
    {
        if (writer is not null)
        {
            var cur = Manifest.Parts[^1];
            try
            {
                // Cut at the end instant only when it lies after both the part's start and the
                // last thing written; otherwise the part keeps the length of what it holds.
                long? cut = null;
                // With the part starting at 10 s and the last write at 25 s, an end at 30 s cuts
                // the part at 20 s. An end at 24 s leaves the part uncut.
                if (endAt is { } e && e > partStart && e >= lastWritten) cut = e - partStart;
                writer.Finish(cut);
                cur.Status = "ok";
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                cur.Status = "failed"; cur.Error = "finish: " + e.Message;
            }
            finally { writer.Dispose(); writer = null; }
        }
        // A fragment header left without its data can make some players stop at it, so each
        // part is checked, such headers are made harmless, and that is noted in the manifest.
        foreach (var part in Manifest.Parts)
        {
            var path = Path.Combine(Dir, part.File);
            // Every part is checked, including ones closed earlier, and a note is added only when
            // something was changed.
            if (File.Exists(path) && PartRepair.NeutralizeOrphanFragments(path) is > 0 and var n)
                Manifest.Notes.Add($"{part.File}: {n} orphan fragment headers made readable (traf → free)");
        }
        Manifest.Stats = Stats.Select(s => s.Clone()).ToList();
        Manifest.State = state;
        ManifestStore.Save(Dir, Manifest);
    }

    public void Save()
    {
        Manifest.Stats = Stats.Select(s => s.Clone()).ToList();
        ManifestStore.Save(Dir, Manifest);
    }
}

/// <summary>Opens the writer of one part file.</summary>
public interface IPartWriterFactory
{
    IPartWriter Open(string path);
}

/// <summary>
/// Writes one part. Times are in 100 ns from the part's start; audio is interleaved 16-bit PCM.
/// Finish pads the video to <c>end100ns</c> when it is given.
/// </summary>
public interface IPartWriter : IDisposable
{
    void WriteVideo(IVideoFrame frame, long time100ns);
    void WriteAudio(ReadOnlySpan<short> pcm, long time100ns);
    void Finish(long? end100ns);
}
