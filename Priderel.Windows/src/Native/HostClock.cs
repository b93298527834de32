using System.Diagnostics;

namespace Priderel.Windows.Native;

/// <summary>The host's time in 100-ns ticks on the QueryPerformanceCounter clock (which Stopwatch reads on
/// Windows): the same base as a capture frame's SystemRelativeTime, so the two can be compared.</summary>
public static class HostClock
{
    /// <summary>Int128 keeps the counter times 10,000,000 from overflowing.</summary>
    public static long Now() => (long)((Int128)Stopwatch.GetTimestamp() * Core.Units.PerSecond / Stopwatch.Frequency);
}
