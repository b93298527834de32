namespace Priderel.Core;

/// <summary>Turns mono samples at one rate into mono samples at another with a windowed-sinc
/// filter, for any rate pair. The cut-off sits just below half the lower of the two rates,
/// which gives the low-pass/anti-alias shape.</summary>
public sealed class AudioResampler
{
    readonly List<float> pending = new();
    readonly List<float> output = new();
    readonly double step;          // input samples per output sample (inRate / outRate)
    readonly double cutoff;        // cut-off relative to the input's Nyquist frequency (including anti-alias)
    readonly double[] table;       // kernel values at 1/Resolution-sample points
    const int Resolution = 256;
    readonly int half;             // kernel half width in input samples
    /// <summary>
    /// Indices are long so they count the whole stream without int overflow.
    /// </summary>
    long baseIndex;                // input index stored at pending[0]
    long nextOut;                  // next output index to produce
    public int InRate { get; }
    public int OutRate { get; }

    public AudioResampler(int inRate, int outRate = 16000, int zeroCrossings = 12)
    {
        if (inRate <= 0 || outRate <= 0) throw new ArgumentOutOfRangeException(nameof(inRate));
        InRate = inRate; OutRate = outRate;
        step = (double)inRate / outRate;
        // Example: 48000 → 16000 gives min(1, 1/3) × 0.94 ≈ 0.3133. half = ceil(12 / 0.3133) = 39
        // input samples.
        cutoff = Math.Min(1.0, (double)outRate / inRate) * 0.94;
        half = (int)Math.Ceiling(zeroCrossings / cutoff);
        // Covers x from -half to +half. The extra entry keeps table[i + 1] in range when Kernel
        // interpolates.
        table = new double[2 * half * Resolution + 2];
        for (int i = 0; i < table.Length; i++)
        {
            var x = i / (double)Resolution - half;
            var s = x * cutoff;
            var sinc = Math.Abs(s) < 1e-9 ? 1.0 : Math.Sin(Math.PI * s) / (Math.PI * s);
            var w = (x + half) / (2.0 * half);
            var blackman = w <= 0 || w >= 1 ? 0.0 : 0.42 - 0.5 * Math.Cos(2 * Math.PI * w) + 0.08 * Math.Cos(4 * Math.PI * w);
            table[i] = sinc * blackman;
        }
    }

    double Kernel(double d)
    {
        var pos = (d + half) * Resolution;
        if (pos <= 0 || pos >= table.Length - 1) return 0;
        var i = (int)pos;
        var f = pos - i;
        return table[i] + (table[i + 1] - table[i]) * f;
    }

    public void Push(ReadOnlySpan<float> samples)
    {
        foreach (var s in samples) pending.Add(s);
        Produce(final: false);
    }
    public void Flush() => Produce(final: true);

    public float[] Drain()
    {
        var o = output.ToArray();
        output.Clear();
        return o;
    }

    void Produce(bool final)
    {
        var end = baseIndex + pending.Count;
        while (true)
        {
            var src = nextOut * step;
            // Until Flush, output waits for half samples past src so the whole kernel has input. A
            // final pass treats absent samples as zero.
            if (final ? src >= end : src + half >= end) break;
            var center = (long)Math.Floor(src);
            double acc = 0, weight = 0;
            for (long j = center - half + 1; j <= center + half; j++)
            {
                var w = Kernel(src - j);
                weight += w;
                if (j >= baseIndex && j < end) acc += pending[(int)(j - baseIndex)] * w;
            }
            // Dividing by the summed weight keeps unity gain for a constant signal.
            output.Add((float)(weight > 1e-9 ? acc / weight : 0));
            nextOut++;
        }
        // Keeps half samples before the next output's position, since its kernel reaches back that
        // far.
        var drop = (int)Math.Clamp((long)Math.Floor(nextOut * step) - half - baseIndex, 0, pending.Count);
        if (drop > 0) { pending.RemoveRange(0, drop); baseIndex += drop; }
    }
}
