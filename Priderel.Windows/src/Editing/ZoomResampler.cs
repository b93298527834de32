using Priderel.Core;

namespace Priderel.Windows.Editing;

/// <summary>
/// Resamples a BGRA image through a rectangle, which may have any aspect ratio, to an
/// output of any size, in two integer-weighted passes, each filtered along its own axis
/// so magnification still interpolates and minification still averages.
/// 
/// Weights are rounded to Q14 fixed point; samples outside the image read its nearest edge.
/// </summary>
public sealed class ZoomResampler
{
    /// <summary>
    /// Each output sample's weights sum to One (1 &lt;&lt; 14); Clamp shifts by Shift to return to
    /// 8-bit values.
    /// </summary>
    private const int Shift = 14, One = 16384;

    /// <summary>
    /// Grows and is reused across calls, so one instance must not render concurrently.
    /// </summary>
    private byte[] tmp = [];

    /// <summary>
    /// Per output sample, Per slots of source index and weight; Min and Max bound every source
    /// index used.
    /// </summary>
    private sealed record Taps(int[] Index, int[] Weight, int Per, int Min, int Max);

    private static Taps Build(double origin, double span, int srcLen, int outLen)
    {
        // A tent filter at least one source sample wide on either side, and wider when
        // minifying so that every source sample under the output sample contributes.
        double stride = span / outLen;
        // Width 960 to 1920 gives stride 0.5, radius 1, per 4; width 1920 to 480 gives stride 4,
        // radius 4, per 10.
        double radius = Math.Max(1, stride);
        // The two extra slots allow for the ceiling and floor at each end.
        int per = (int)Math.Ceiling(radius * 2) + 2;
        var index = new int[outLen * per];
        var weight = new int[outLen * per];
        int lo = int.MaxValue, hi = int.MinValue;
        Span<double> w = stackalloc double[per];
        for (int o = 0; o < outLen; o++)
        {
            // The 0.5 offsets align pixel centres: origin 0, stride 2 puts output 0 at source 0.5.
            double centre = origin + (o + 0.5) * stride - 0.5;
            int first = (int)Math.Ceiling(centre - radius);
            int last = (int)Math.Floor(centre + radius);
            // Caps the taps at the slots reserved.
            if (last - first + 1 > per)
            {
                last = first + per - 1;
            }
            double total = 0;
            int k = 0;
            for (int s = first; s <= last; s++)
            {
                double v = 1 - Math.Abs(s - centre) / radius;
                // Samples exactly one radius away weigh zero and are skipped.
                if (v <= 0)
                {
                    continue;
                }
                w[k] = v;
                index[o * per + k] = Math.Clamp(s, 0, srcLen - 1);
                total += v;
                k++;
            }
            // One sample, taken clamped so an off-image spot reads the nearest edge rather than black.
            if (k == 0)
            {
                w[0] = 1;
                index[o * per] = Math.Clamp((int)Math.Round(centre), 0, srcLen - 1);
                total = 1;
                k = 1;
            }
            int sum = 0, mid = 0;
            for (int j = 0; j < k; j++)
            {
                // Weights 0.5 and 0.5 each become 8192.
                int q = (int)Math.Round(w[j] / total * One);
                weight[o * per + j] = q;
                sum += q;
                // The rounding slack goes to the heaviest weight, where it matters least.
                if (q > weight[o * per + mid])
                {
                    mid = j;
                }
                lo = Math.Min(lo, index[o * per + j]);
                hi = Math.Max(hi, index[o * per + j]);
            }
            // Give back the slack so each output sample carries exactly unit weight.
            weight[o * per + mid] += One - sum;
            // Unused slots get zero weight and a valid index.
            for (int j = k; j < per; j++)
            {
                weight[o * per + j] = 0;
                index[o * per + j] = index[o * per];
            }
        }
        return new Taps(index, weight, per, lo, hi);
    }

    /// <param name="snap">
    /// Round the origin to whole source pixels before resampling.
    /// </param>
    public unsafe void Render(byte[] src, int sw, int sh, ZRect rect, bool snap, byte[] dst, int ow, int oh)
    {
        double x = rect.X, y = rect.Y;
        if (snap)
        {
            x = Math.Round(x);
            y = Math.Round(y);
        }
        // Held back to stay on the image.
        x = Math.Min(Math.Max(0, x), sw - rect.W);
        y = Math.Min(Math.Max(0, y), sh - rect.H);
        // An unscaled, unshifted view is copied as is.
        if (ow == sw && oh == sh && Math.Abs(rect.W - sw) < 1e-6
            && Math.Abs(rect.H - sh) < 1e-6 && Math.Abs(x) < 1e-6 && Math.Abs(y) < 1e-6)
        {
            Buffer.BlockCopy(src, 0, dst, 0, ow * oh * 4);
            return;
        }
        var h = Build(x, rect.W, sw, ow);
        var v = Build(y, rect.H, sh, oh);
        // Only the source rows that the vertical pass reads are filtered horizontally.
        int rows = v.Max - v.Min + 1;
        if (tmp.Length < ow * rows * 4)
        {
            tmp = new byte[ow * rows * 4];
        }
        var mid = tmp;
        int rowMin = v.Min;
        // Each row writes only its own slice of mid, so rows can run in parallel.
        Parallel.For(0, rows, r =>
        {
            fixed (byte* sp = src) fixed (byte* mp = mid) fixed (int* hi = h.Index) fixed (int* hw = h.Weight)
            {
                byte* from = sp + (long)(rowMin + r) * sw * 4;
                byte* to = mp + (long)r * ow * 4;
                int per = h.Per;
                for (int dx = 0; dx < ow; dx++)
                {
                    int b = 0, g = 0, red = 0;
                    int* i = hi + dx * per;
                    int* q = hw + dx * per;
                    for (int k = 0; k < per; k++)
                    {
                        int wt = q[k];
                        if (wt == 0)
                        {
                            continue;
                        }
                        byte* p = from + i[k] * 4;
                        // At most about 255 * 16384 per channel, well within int.
                        b += p[0] * wt;
                        g += p[1] * wt;
                        red += p[2] * wt;
                    }
                    byte* o = to + dx * 4;
                    o[0] = Clamp(b);
                    o[1] = Clamp(g);
                    o[2] = Clamp(red);
                    // Alpha is always opaque; source alpha is never read.
                    o[3] = 255;
                }
            }
        });
        Parallel.For(0, oh, oy =>
        {
            fixed (byte* mtmp = mid) fixed (byte* dp = dst)
            fixed (int* vi = v.Index) fixed (int* vw = v.Weight)
            {
                int per = v.Per;
                int* i = vi + oy * per;
                int* q = vw + oy * per;
                byte* to = dp + (long)oy * ow * 4;
                for (int dx = 0; dx < ow; dx++)
                {
                    int b = 0, g = 0, red = 0;
                    for (int k = 0; k < per; k++)
                    {
                        int wt = q[k];
                        if (wt == 0)
                        {
                            continue;
                        }
                        // mid row 0 holds source row rowMin.
                        byte* p = mtmp + ((long)(i[k] - rowMin) * ow + dx) * 4;
                        b += p[0] * wt;
                        g += p[1] * wt;
                        red += p[2] * wt;
                    }
                    byte* o = to + dx * 4;
                    o[0] = Clamp(b);
                    o[1] = Clamp(g);
                    o[2] = Clamp(red);
                    o[3] = 255;
                }
            }
        });
    }

    private static byte Clamp(int v)
    {
        // Adds half a unit before shifting so values round to nearest: 8192 rounds up to 1.
        v = (v + (1 << (Shift - 1))) >> Shift;
        return (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
    }
}
