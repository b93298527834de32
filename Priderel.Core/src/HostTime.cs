namespace Priderel.Core;

/// <summary>
/// A timestamp: a tick count and the timescale it is counted in, such as a container's own
/// timescale or a 90 kHz clock.
/// </summary>
public readonly record struct HostTime(long Value, int Timescale)
{
    /// <summary>100 ns ticks, the unit Media Foundation's sample times are in.</summary>
    public const int WindowsTimescale = 10_000_000;

    /// <summary>Seconds into the clock, NaN from a zero timescale.</summary>
    public double Seconds => Timescale == 0 ? double.NaN : (double)Value / Timescale;

    /// <summary>
    /// Into a timescale, rounding to nearest with ties away from zero.
    /// </summary>
    public long ToTicks(int timescale)
    {
        if (timescale == Timescale) return Value;
        // Int128 keeps Value * timescale from overflowing.
        Int128 scaled = (Int128)Value * timescale;
        Int128 q = scaled / Timescale;
        // The remainder's magnitude decides the rounding and the sign the direction. For example,
        // 45 at 90000 into 1000 gives 1, and -45 gives -1.
        if (Int128.Abs(scaled % Timescale) * 2 >= Timescale)
            q += Int128.Sign(scaled);
        return (long)q;
    }

    public static HostTime FromTicks(long ticks, int timescale) => new(ticks, timescale);

    /// <summary>From a scan's seconds, half-up at the timescale's resolution.</summary>
    public static HostTime FromSeconds(double seconds, int timescale)
        => new((long)Math.Round(seconds * timescale, MidpointRounding.AwayFromZero), timescale);
}
