namespace Priderel.Core;

/// <summary>The rule for a recording filling the disk.</summary>
public static class DiskGuard
{
    /// <summary>Stop below this many free bytes.</summary>
    public const long StopBelow = 1_500_000_000L;
    /// <summary>Warn below this many free bytes.</summary>
    public const long WarnBelow = 3_000_000_000L;

    public readonly record struct Verdict(bool Warn, bool Stop);

    /// <returns>Neither when the free space is not known.</returns>
    public static Verdict Check(long? freeBytes) =>
        freeBytes is { } free ? new Verdict(free < WarnBelow, free < StopBelow) : new Verdict(false, false);

    /// <returns>The room the take needs, and the volumes that have less than that free.</returns>
    public static (long Needed, IReadOnlyList<Volume> Short) PreStart(long estimate, IReadOnlyList<Volume> volumes, bool separateTracks)
    {
        var need = Needed(estimate, separateTracks);
        // A volume with exactly the needed room free is not short.
        return (need, volumes.Where(v => v.Free < need).ToList());
    }

    /// <remarks>How often the free space is checked.</remarks>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A null last means no check yet, so one is due at once. Exactly 10 seconds also counts as
    /// due.
    /// </summary>
    public static bool CheckDue(DateTime? last, DateTime now) => last is null || now - last.Value >= CheckInterval;

    /// <summary>Three hours.</summary>
    public const double AssumedSeconds = 10800;
    /// <summary>
    /// For example, a 10 GB estimate needs 22 GB free, or 32 GB with separate tracks.
    /// </summary>
    public const double AssemblyFactor = 2.2;
    public const double AssemblyFactorWithTracks = 3.2;

    /// <summary>The take has to fit into what is free twice over with margin left: once for the
    /// parts and once for the file assembled from them.</summary>
    public static long Needed(long estimate, bool separateTracks) => (long)(estimate * (separateTracks ? AssemblyFactorWithTracks : AssemblyFactor));

    public static string Length(double seconds)
    {
        // This truncates to whole minutes: 5430 s gives "1 h 30 min", 3600 gives "1 h", and 59
        // gives "0 min".
        var s = (int)seconds;
        var h = s / 3600;
        var m = s % 3600 / 60;
        return h > 0 ? m > 0 ? $"{h} h {m} min" : $"{h} h" : $"{m} min";
    }

    public readonly record struct Volume(string Name, long Free, bool HoldsParts);
}
