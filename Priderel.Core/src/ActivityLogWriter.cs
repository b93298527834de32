using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Priderel.Core;

/// <summary>
/// Append-only writer for one session's activity.jsonl.
///
/// One instance per session folder. It owns the FileStream; nothing else opens
/// the file for write. Lines go through an in-memory buffer and are flushed to
/// the OS every ~1 s by a timer, so the calling thread never blocks on disk.
/// fsync (FileStream.Flush(true)) runs every ~10 s and at Close — a hard kill
/// can lose at most the last 10 s of events, costing only a longer depth fade.
///
/// Ceiling: if the file reaches 64 MB the writer stops accepting Move events
/// and lets everything else through. Move spam is the only real runaway risk
/// and Moves are per-100 ms so this is hit only by bugs or infinite engines.
/// </summary>
public sealed class ActivityLogWriter : IDisposable
{
    public string Path { get; }
    public ActivityLog.Header Header { get; }
    public long CeilingBytes { get; }

    /// <summary>Set after the first write failure (disk full, permission lost).
    /// A failed log must never take the game down with it.</summary>
    public string? Failed { get; private set; }

    public int CeilingDropped { get; private set; }

    /// <summary>Raised once when a write fails, from a background thread. WholeTake hangs
    /// its one-time "logging stopped" notice here; unset draws stay silent.</summary>
    public Action<string>? OnFailure { get; set; }

    /// <summary>Raised once when the file reaches its ceiling. The game keeps playing; the
    /// draw moves to WENT_SOLID. Only fields and text creation are allowed — the event is
    /// already appended and the file holds no partial line.</summary>
    public Action? OnCeiling { get; set; }

    /// <summary>Per-type totals, kept without re-reading the file. End.counts is the written
    /// record; this is the source of it and of the draw's x-axis.</summary>
    public Dictionary<string, int> Counts { get; } = new();

    private readonly object gate = new();
    private readonly MemoryStream buffer = new();
    private FileStream? file;
    private long written;
    private bool closed;
    private bool ceilingHit;
    private readonly Timer flushTimer;
    private readonly TimeSpan fsyncInterval;
    private DateTime lastFsync = DateTime.UtcNow;

    public ActivityLogWriter(string path, ActivityLog.Header header,
        double flushSeconds = 1.0, double fsyncSeconds = 10.0,
        long ceilingBytes = 64L * 1024 * 1024)
    {
        Path = path;
        Header = header;
        CeilingBytes = ceilingBytes;
        fsyncInterval = TimeSpan.FromSeconds(fsyncSeconds);
        // CreateNew throws if the file exists, so a writer never appends to an earlier log.
        // Sharing Read and Delete lets readers open it and the folder be removed while it is held.
        file = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
            FileShare.Read | FileShare.Delete, 4096, FileOptions.None);
        byte[] hh = Encoding.UTF8.GetBytes(ActivityLog.HeaderLine(header) + "\n");
        // The header is fsynced before any event. If it fails, the stream is released and the
        // constructor throws before the timer starts.
        try { file.Write(hh); file.Flush(flushToDisk: true); }
        catch { file.Dispose(); file = null; throw; }
        // The header counts toward the ceiling.
        written = hh.Length;
        TimeSpan every = TimeSpan.FromSeconds(flushSeconds);
        flushTimer = new Timer(_ => Flush(forceSync: false), null, every, every);
    }

    /// Event time: host time since this session's start, in milliseconds.
    public int T(double hostSeconds) =>
        (int)Math.Round((hostSeconds - Header.HostT0) * 1000.0, MidpointRounding.AwayFromZero);

    public void Append(ActivityLog.Event e)
    {
        Action? ceiling = null;
        lock (gate)
        {
            // Events after Close or a failure are dropped without being counted.
            if (closed || Failed != null) return;

            bool isMove = e is ActivityLog.Move or ActivityLog.MoveOut;
            if (isMove && ceilingHit) { CeilingDropped++; return; }
            // Buffered bytes count toward the ceiling, so it trips before they reach disk.
            // Non-Move events are still kept after it trips, so the file can grow past
            // CeilingBytes.
            if (!ceilingHit && written + buffer.Length >= CeilingBytes)
            {
                // Stop accepting Move events; everything else is kept. Silent truncation is not the deal
                ceilingHit = true;
                // Taken under the lock and invoked after it. ceilingHit never resets, so this
                // fires at most once.
                ceiling = OnCeiling;
                // The Move that trips the ceiling is dropped too, but OnCeiling still fires.
                if (isMove) { CeilingDropped++; e = null; }
            }
            if (e != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(ActivityLog.Line(e) + "\n");
                buffer.Write(bytes);
                // Counted when buffered, not when written, so Counts includes lines lost to a
                // later write failure.
                Counts[e.Type] = Counts.GetValueOrDefault(e.Type) + 1;
            }
        }
        if (ceiling != null)
            // Back onto the pool: a handler that draws must not run on the game's thread,
            // and nothing about this call may wait on it either.
            ThreadPool.QueueUserWorkItem(_ => ceiling());
    }

    /// <summary>Bytes in the file so far (plus what is buffered); the hard drive's per-session
    /// size cap reads this between loads (LastRunLog.TrimHardDrive).</summary>
    public long TotalBytes { get { lock (gate) return written + buffer.Length; } }

    /// <summary>Write and fsync everything buffered so far. Idempotent.</summary>
    public void Sync() => Flush(forceSync: true);

    public void Close(int? endT)
    {
        // Appended before closed is set so it still lands. Dispose passes null and writes no End.
        if (endT.HasValue) Append(new ActivityLog.End(endT.Value));

        flushTimer.Dispose();
        Flush(forceSync: true);
        lock (gate)
        {
            closed = true;
            file?.Dispose();
            file = null;
        }
    }

    public void Dispose() => Close(null);

    //-- Writer thread ------------------------------------------------------

    private void Flush(bool forceSync)
    {
        // Callbacks run outside the lock: the first one to fire on a closed draw creates
        // text, and must not be able to stall a game thread already waiting for the lock.
        Action<string>? fail = null;
        lock (gate)
        {
            // A timer tick that arrives after Close or after a failure finds file null or Failed
            // set and does nothing.
            if (Failed != null || file == null) return;
            try
            {
                if (buffer.Length > 0)
                {
                    // GetBuffer avoids a copy; only the first Length bytes are valid.
                    file.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
                    written += buffer.Length;
                    // Keeps the capacity for reuse.
                    buffer.SetLength(0);
                    // Flush to OS but not media: survives a process kill (cached pages still get
                    // delivered), and keeps this thread off the disk arm most of the time.
                    file.Flush(flushToDisk: false);
                }

                if (forceSync || DateTime.UtcNow - lastFsync >= fsyncInterval)
                {
                    file.Flush(flushToDisk: true);
                    lastFsync = DateTime.UtcNow;
                }

                // The game deleted the session folder out from under us.
                if (!Directory.Exists(System.IO.Path.GetDirectoryName(Path)))
                {
                    // This path clears the buffer but does not raise OnFailure.
                    Failed = "session folder removed";
                    buffer.SetLength(0);
                    file.Dispose(); file = null;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
                Failed = ex.Message;
                buffer.SetLength(0);
                try { file.Dispose(); } catch (IOException) { }
                file = null;
                fail = OnFailure;
            }
        }
        if (fail != null) fail(Failed!);
    }
}
