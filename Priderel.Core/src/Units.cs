namespace Priderel.Core;

/// <summary>
/// Media Foundation's time scale: 100-nanosecond units.
/// </summary>
public static class Units
{
    /// <summary>100-nanosecond units per second.</summary>
    public const long PerSecond = 10_000_000;

    public static double Seconds(long t100ns) => t100ns / (double)PerSecond;

    /// <summary>
    /// Midpoints round away from zero: 1.5e-7 seconds gives 2, not 1.
    /// </summary>
    public static long From(double seconds) =>
        (long)Math.Round(seconds * PerSecond, MidpointRounding.AwayFromZero);
}
