using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Priderel.Core;

/// <summary>Does a redaction in a finished recording actually hide what it was meant to?</summary>
public static class RedactCheck
{
    public readonly record struct Stats(double Detail, double Mean, double Variance);

    /// <summary>
    /// Bytes are in BGRA order, so blue, green and red get weights 0.114, 0.587 and 0.299, and
    /// alpha is ignored. The result runs from 0 to 255.
    /// </summary>
    private static double Grey(ReadOnlySpan<byte> p, int o) => 0.114 * p[o] + 0.587 * p[o + 1] + 0.299 * p[o + 2];

    /// <summary>Gradient energy and brightness over the inside of a rectangle, leaving the
    /// border out: a fill that covers the text slightly wide or low would otherwise be measured
    /// on the site's own brightly bordered edges. Twelve percent off each side.</summary>
    /// <returns>null when too little of it is left to say.</returns>
    public static Stats? Measure(ReadOnlySpan<byte> bgra, int stride, PixelRect r)
    {
        var b = r.Inset(0.12);
        if (b.Width < 3 || b.Height < 3)
        {
            return null;
        }

        double sum = 0, sq = 0, energy = 0;
        long n = 0, links = 0;
        for (var y = b.Y; y < b.Bottom; y++)
        {
            for (var x = b.X; x < b.Right; x++)
            {
                var v = Grey(bgra, y * stride + x * 4);
                sum += v;
                sq += v * v;
                n++;
                // The last inset column and row get no links, so the neighbour reads stay inside
                // the measured area. A 3×3 inset gives 9 samples but only 4 links.
                if (x + 1 < b.Right && y + 1 < b.Bottom)
                {
                    // Each link adds both the right and the lower difference, so Detail is the sum
                    // of two differences per link.
                    energy += Math.Abs(v - Grey(bgra, y * stride + (x + 1) * 4)) + Math.Abs(v - Grey(bgra, (y + 1) * stride + x * 4));
                    links++;
                }
            }
        }

        // The inset is at least 3×3, so n is at least 9 and the division is always defined.
        var mean = sum / n;
        // Rounding can push sq/n − mean² slightly below zero on a flat fill, so it is held at 0.
        return new Stats(links > 0 ? energy / links : 0, mean, Math.Max(0, sq / n - mean * mean));
    }

    /// <returns>What is wrong with it, or null.</returns>
    public static string? Judge(RedactStyle style, Stats source, Stats output) => style switch
    {
        RedactStyle.Box => output.Mean <= 40 && output.Detail <= 4 ? null
            : $"black box not dark (mean {output.Mean:F0}, detail {output.Detail:F1})",
        // Text that was clear enough to measure and is not now. One that was already flat gets a
        // floor instead.
        _ => source.Detail < 3 ? output.Detail < 6 ? null : $"detail {output.Detail:F1} appeared"
            : output.Detail <= source.Detail * 0.5 ? null
            : $"{style.ToString().ToLowerInvariant()} kept detail {output.Detail:F1} of {source.Detail:F1}",
    };

    /// <returns>Mean absolute difference over what is not inside a redacted rectangle - the
    /// proof that the hole stayed a hole and did not spread into the picture around it.</returns>
    public static double OutsideDifference(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, int width, int height, int stride,
        IReadOnlyList<PixelRect> rects, int margin = 16, int step = 2)
    {
        // The margin keeps soft edges that bleed past a rectangle out of the comparison.
        var outer = rects.Select(r => r.Inflate(margin, width, height)).ToArray();
        double s = 0;
        long n = 0;
        // A step of 2 samples every other row and column, a quarter of the pixels.
        for (var y = 0; y < height; y += step)
        {
            for (var x = 0; x < width; x += step)
            {
                var inside = false;
                foreach (var r in outer)
                {
                    if (r.Contains(x, y))
                    {
                        inside = true;
                        break;
                    }
                }

                if (inside)
                {
                    continue;
                }

                var i = y * stride + x * 4;
                s += Math.Abs(Grey(a, i) - Grey(b, i));
                n++;
            }
        }

        // When the rectangles cover every sample, this returns 0 rather than NaN.
        return n == 0 ? 0 : s / n;
    }

    /// <summary>Where a rectangle appears in the video, as frames to pull out of it.</summary>
    public static IReadOnlyList<int> CheckFrames(FrameGrid grid, RedactRegion r)
    {
        var seen = grid.FramesOf(r).ToList();
        if (seen.Count == 0)
        {
            return [];
        }

        // First, middle, last.
        return [.. new[] { seen[0], seen[seen.Count / 2], seen[^1] }.Distinct()];
    }
}
