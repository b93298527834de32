using System.Text;

namespace Priderel.Core;

/// <summary>
/// Whether a session still has a recorder behind it. The manifest's "recording" state names the
/// path that should finish -- session-stop, dispose, or a relaunch. It does not survive a closed
/// window, so startup uses this sidecar to recover an abandoned take immediately.
///
/// Held (open unshared) for the whole capture; a second recorder cannot open it by
/// construction. Dispose releases it.
/// </summary>
public sealed class SessionLease : IDisposable
{
    public const string FileName = ".recorder.lease";
    private FileStream? stream;
    private SessionLease(FileStream s) { stream = s; }

    /// <summary>Take the lease, or null when another recorder already holds it.
    /// Process id is only UX; the held handle is the authority.</summary>
    public static SessionLease? Acquire(string dir)
    {
        Directory.CreateDirectory(dir);
        // A sharing violation surfaces as IOException and means someone else holds the lease.
        // Other failures, such as access denied, propagate.
        try
        {
            // FileShare.None makes this handle the only open one, so every other open, including
            // IsHeld's probe, fails while it lives.
            var f = new FileStream(Path.Combine(dir, FileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Any process id left by an earlier holder is truncated away.
            f.SetLength(0);
            f.Write(Encoding.ASCII.GetBytes(Environment.ProcessId + "\n"));
            f.Flush();
            return new SessionLease(f);
        }
        catch (IOException) { return null; }
    }

    public void Dispose() { stream?.Dispose(); stream = null; }

    /// <summary>True while a recorder holds the lease. An absent file has never been taken.</summary>
    public static bool IsHeld(string dir)
    {
        var file = Path.Combine(dir, FileName);
        if (!File.Exists(file)) return false;
        try
        {
            // Opening succeeds only when nobody holds the file unshared. The handle is closed
            // again immediately.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return false;
        }
        catch (FileNotFoundException) { return false; }   // removed between check and open — not held
        catch (IOException) { return true; }
    }

    /// <summary>Wait until a conversion releases the session, so restore does not replay the manifest under
    /// its author. False only when the deadline passed with the lease still held.</summary>
    public static async Task<bool> WaitUntilFreeAsync(string dir, TimeSpan timeout, CancellationToken ct = default)
    {
        var end = DateTime.UtcNow + timeout;
        while (IsHeld(dir))
        {
            if (DateTime.UtcNow >= end) return false;
            // The lease is polled every 100 ms. Cancelling makes the delay throw rather than
            // return false.
            await Task.Delay(100, ct).ConfigureAwait(false);
        }
        return true;
    }
}
