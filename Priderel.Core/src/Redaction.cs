using System.Text.RegularExpressions;

namespace Priderel.Core;

/// <summary>
/// How a box hides what is under it. Blur and Pixelate are the paid ones; Box is
/// always allowed.
/// </summary>
public enum RedactStyle
{
    Blur,
    Pixelate,
    Box,
}

/// <summary>
/// One region, with coordinates as fractions of the frame, and the time span it
/// is active for.
/// </summary>
public sealed record RedactRegion
{
    /// <summary>
    /// Smallest side a region is given, so a region that is drawn never ends up
    /// empty.
    /// </summary>
    public const double MinSide = 0.005;

    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public double X { get; init; }
    public double Y { get; init; }
    public double W { get; init; }
    public double H { get; init; }
    /// <summary>Seconds, inclusive at both ends.</summary>
    public double Start { get; init; }
    /// <summary>
    /// Unless set, a region lasts to the end of the video.
    /// </summary>
    public double End { get; init; } = double.MaxValue;
    public RedactStyle Style { get; init; } = RedactStyle.Blur;

    /// <summary>Built through Make so a drag past the frame cannot leave a region off it.</summary>
    public static RedactRegion Make(
        double x, double y, double w, double h,
        double start = 0, double end = double.MaxValue,
        RedactStyle style = RedactStyle.Blur)
        => new RedactRegion()
        {
            Start = start,
            End = end,
            Style = style,
        }.WithRect(x, y, w, h);

    /// <summary>
    /// Moves or resizes, still inside the frame and never smaller than a
    /// workable sliver, so every way of drawing one ends somewhere the filter
    /// can use.
    /// </summary>
    public RedactRegion WithRect(double x, double y, double w, double h)
    {
        // A drag up or left gives a negative size, so the origin moves to the other corner. x 0.6
        // with w -0.2 becomes x 0.4 with w 0.2.
        if (w < 0) { x += w; w = -w; }
        if (h < 0) { y += h; h = -h; }
        w = Math.Min(1, Math.Max(MinSide, w));
        h = Math.Min(1, Math.Max(MinSide, h));
        // Size is settled before position, so 1 - w is never negative and a box dragged past an
        // edge slides back in whole. X 0.9 with W 0.3 becomes X 0.7.
        x = Math.Min(Math.Max(0, x), 1 - w);
        y = Math.Min(Math.Max(0, y), 1 - h);
        return this with { X = x, Y = y, W = w, H = h };
    }

    /// <summary>
    /// A null time applies every region. The 1e-6 margin lets a frame time stored as Start or End
    /// still match after float arithmetic.
    /// </summary>
    public bool Active(double? t) => t is not { } v || v + 1e-6 >= Start && v - 1e-6 <= End;

    /// <summary>
    /// Integer bounds within the encoded image. Every pass takes this same
    /// rectangle, so the coverage it names is coverage it delivers.
    /// </summary>
    public PixelRect Pixels(int width, int height)
    {
        var x = (int)Math.Floor(X * width + 1e-9);
        var y = (int)Math.Floor(Y * height + 1e-9);
        // Left and top round down and right and bottom round up, so the pixel box never covers
        // less than the fraction does. The 1e-9 keeps an exact product from gaining a pixel
        // through float error. X 0.25 and W 0.5 at width 1920 give 480 to 1440.
        var right = (int)Math.Ceiling((X + W) * width - 1e-9);
        var bottom = (int)Math.Ceiling((Y + H) * height - 1e-9);
        x = Math.Clamp(x, 0, width);
        right = Math.Clamp(right, 0, width);
        y = Math.Clamp(y, 0, height);
        bottom = Math.Clamp(bottom, 0, height);
        return new PixelRect(x, y, Math.Max(0, right - x), Math.Max(0, bottom - y));
    }
}

/// <summary>A rectangle of pixels, inclusive of X and Y, exclusive of Right and Bottom.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;

    /// <summary>
    /// Grows the rectangle by <paramref name="d"/> on every side, held inside
    /// <paramref name="maxW"/> by <paramref name="maxH"/>.
    /// </summary>
    public PixelRect Inflate(int d, int maxW, int maxH)
    {
        var x = Math.Max(0, X - d);
        var y = Math.Max(0, Y - d);
        var right = Math.Min(maxW, Right + d);
        var bottom = Math.Min(maxH, Bottom + d);
        return new PixelRect(x, y, Math.Max(0, right - x), Math.Max(0, bottom - y));
    }

    /// <summary>Shrinks the rectangle on every side by this fraction of its size.</summary>
    public PixelRect Inset(double fraction)
    {
        var dx = (int)Math.Round(Width * fraction);
        var dy = (int)Math.Round(Height * fraction);
        // A fraction of 0.5 or more leaves a zero size rather than a negative one.
        return new PixelRect(X + dx, Y + dy, Math.Max(0, Width - 2 * dx), Math.Max(0, Height - 2 * dy));
    }
}

/// <summary>
/// Hides what is under a region in the encoded image. Blur runs the three-box
/// approximation of a gaussian twice.
/// </summary>
public static class Redactor
{
    public static double BlurSigma(PixelRect px, int height)
    {
        var floor = Math.Max(10, height * 0.013);
        return Math.Min(120, Math.Max(floor, Math.Min(px.Width, px.Height) * 0.18));
    }

    public static int BlockSize(PixelRect px, int height)
        => (int)Math.Ceiling(Math.Max(12, Math.Max(height * 0.022, Math.Min(px.Width, px.Height) / 6.0)));

    /// <summary>
    /// Applies every active region to one BGRA frame in place. Everything the
    /// filter can write is inside a region, so nothing else in the frame is
    /// touched. Returns how many regions were drawn this frame.
    /// </summary>
    public static int Apply(
        Span<byte> bgra, int width, int height, int stride,
        IEnumerable<RedactRegion> regions, double? t = null)
    {
        var drawn = 0;
        foreach (var region in regions)
        {
            if (!region.Active(t)) continue;
            PixelRect px = region.Pixels(width, height);
            // A region that clamps to nothing is skipped and is not counted in the return value.
            if (px.Width < 1 || px.Height < 1) continue;
            switch (region.Style)
            {
                case RedactStyle.Pixelate:
                    // For a 200 by 100 region at height 1080, 1080 times 0.022 is 23.76, which is
                    // above 100 / 6, so blocks are 24 pixels.
                    Pixelate(bgra, stride, px, BlockSize(px, height));
                    break;
                case RedactStyle.Box:
                    Fill(bgra, stride, px);
                    break;
                default:
                    // For a 200 by 100 region at height 1080, the floor is 14.04 and the size term
                    // is 18, so sigma is 18.
                    var sigma = BlurSigma(px, height);
                    // Two passes at the same sigma act like one pass at about sigma times 1.41.
                    Blur(bgra, stride, px, sigma);
                    Blur(bgra, stride, px, sigma);
                    break;
            }
            drawn++;
        }
        return drawn;
    }

    private static void Fill(Span<byte> p, int stride, PixelRect r)
    {
        const byte black = 0, alpha = 255;
        for (var row = r.Y; row < r.Bottom; row++)
        {
            var span = p.Slice(row * stride + r.X * 4, r.Width * 4);
            for (var i = 0; i < span.Length; i += 4)
            {
                span[i] = black;
                span[i + 1] = black;
                span[i + 2] = black;
                // Alpha is set opaque so the black box does not show through.
                span[i + 3] = alpha;
            }
        }
    }

    private static void Pixelate(Span<byte> p, int stride, PixelRect r, int block)
    {
        for (var y0 = r.Y; y0 < r.Bottom; y0 += block)
        {
            for (var x0 = r.X; x0 < r.Right; x0 += block)
            {
                // Blocks start at the region's corner, and the last row and column of blocks are
                // cut at its edge. n counts only pixels inside, so it is at least 1.
                var x1 = Math.Min(r.Right, x0 + block);
                var y1 = Math.Min(r.Bottom, y0 + block);
                long b = 0, g = 0, rr = 0;
                var n = 0;
                for (var y = y0; y < y1; y++)
                for (var x = x0; x < x1; x++)
                {
                    var i = y * stride + x * 4;
                    b += p[i]; g += p[i + 1]; rr += p[i + 2];
                    n++;
                }
                var B = (byte)(b / n);
                var G = (byte)(g / n);
                var R = (byte)(rr / n);
                for (var y = y0; y < y1; y++)
                for (var x = x0; x < x1; x++)
                {
                    var i = y * stride + x * 4;
                    p[i] = B; p[i + 1] = G; p[i + 2] = R;
                }
            }
        }
    }

    /// <summary>
    /// Widths of the box blurs whose composition approximates a gaussian of
    /// this sigma.
    /// </summary>
    public static int[] BoxesForGauss(double sigma, int n = 3)
    {
        var widthIdeal = Math.Sqrt(12 * sigma * sigma / n + 1);
        var lower = (int)Math.Floor(widthIdeal);
        if (lower % 2 == 0) lower--;
        var upper = lower + 2;
        // This is how many boxes take the smaller width, chosen so their summed variance comes
        // closest to sigma squared. For sigma 18 the ideal width is about 36.01, lower is 35 and
        // upper 37, and m rounds 1.5 to 2, giving widths 35, 35, 37.
        var m = (int)Math.Round((12 * sigma * sigma - n * lower * lower - 4 * n * lower - 3 * n) / (-4.0 * lower - 4));
        var widths = new int[n];
        for (var i = 0; i < n; i++) widths[i] = i < m ? lower : upper;
        return widths;
    }

    private static void Blur(Span<byte> p, int stride, PixelRect r, double sigma)
    {
        var w = r.Width;
        var h = r.Height;
        var planes = new float[3][];
        // The channels are copied out so each pass reads unblurred neighbours instead of values it
        // has already written.
        for (var c = 0; c < 3; c++) planes[c] = new float[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var i = (r.Y + y) * stride + (r.X + x) * 4;
                var n = y * w + x;
                planes[0][n] = p[i];
                planes[1][n] = p[i + 1];
                planes[2][n] = p[i + 2];   // BGRA: channel 2 is red
            }
        var tmp = new float[w * h];
        // One buffer serves both rows and columns, so it is sized for the longer side plus the
        // leading zero.
        var prefix = new float[Math.Max(w, h) + 1];
        foreach (var size in BoxesForGauss(sigma))
        {
            var radius = (size - 1) / 2;
            for (var c = 0; c < 3; c++)
            {
                BoxH(planes[c], tmp, w, h, radius, prefix);
                BoxV(tmp, planes[c], w, h, radius, prefix);
            }
        }
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var i = (r.Y + y) * stride + (r.X + x) * 4;
                var n = y * w + x;
                p[i] = ToByte(planes[0][n]);
                p[i + 1] = ToByte(planes[1][n]);
                p[i + 2] = ToByte(planes[2][n]);
                // alpha of the source, untouched
            }
    }

    /// <summary>
    /// Adding 0.5 rounds to nearest, and the clamp keeps the cast inside byte range.
    /// </summary>
    private static byte ToByte(float v) => (byte)Math.Clamp((int)(v + 0.5f), 0, 255);

    /// <summary>
    /// A horizontal mean computed from a prefix sum, with the part outside the
    /// area counted as if it repeated the edge pixel, which keeps the blur from
    /// fading to black at a border.
    /// </summary>
    private static void BoxH(float[] src, float[] dst, int w, int h, int r, float[] prefix)
    {
        var norm = 1f / (2 * r + 1);
        for (var y = 0; y < h; y++)
        {
            var row = y * w;
            prefix[0] = 0;
            for (var x = 0; x < w; x++) prefix[x + 1] = prefix[x] + src[row + x];
            var left = src[row];
            var right = src[row + w - 1];
            for (var x = 0; x < w; x++)
            {
                var lo = x - r;
                var hi = x + r;
                float sum = prefix[Math.Min(hi, w - 1) + 1] - prefix[Math.Max(lo, 0)];
                // Each position outside the row adds the edge value once. With radius 2 at x 0,
                // the left pixel counts three times in all.
                if (lo < 0) sum += -lo * left;
                if (hi > w - 1) sum += (hi - (w - 1)) * right;
                dst[row + x] = sum * norm;
            }
        }
    }

    private static void BoxV(float[] src, float[] dst, int w, int h, int r, float[] prefix)
    {
        var norm = 1f / (2 * r + 1);
        for (var x = 0; x < w; x++)
        {
            prefix[0] = 0;
            for (var y = 0; y < h; y++) prefix[y + 1] = prefix[y] + src[y * w + x];
            var top = src[x];
            var bottom = src[(h - 1) * w + x];
            for (var y = 0; y < h; y++)
            {
                var lo = y - r;
                var hi = y + r;
                float sum = prefix[Math.Min(hi, h - 1) + 1] - prefix[Math.Max(lo, 0)];
                if (lo < 0) sum += -lo * top;
                if (hi > h - 1) sum += (hi - (h - 1)) * bottom;
                dst[y * w + x] = sum * norm;
            }
        }
    }
}

public static class RedactPolicy
{
    /// <summary>Blur and pixelate are paid; a box is always allowed.</summary>
    public static bool Allows(RedactStyle s, bool pro) => pro || s == RedactStyle.Box;

    /// <summary>What a new box is drawn as at the time it is drawn.</summary>
    public static RedactStyle DefaultStyle(bool pro) => pro ? RedactStyle.Blur : RedactStyle.Box;

    /// <summary>
    /// Turns every region whose style is not allowed into a box, so a stored
    /// region cannot carry a paid style past the exporter.
    /// </summary>
    public static List<RedactRegion> Allowed(IEnumerable<RedactRegion> regions, bool pro)
        => regions.Select(r => Allows(r.Style, pro) ? r : r with { Style = RedactStyle.Box }).ToList();
}

public static class RedactNames
{
    /// <summary>
    /// Markers added to the name of a redacted copy. Only a suffix at the end of
    /// the name counts as a marker, so a title that merely contains one keeps it.
    /// </summary>
    public static readonly string[] Suffixes = [" (udustatud)", " (blurred)"];

    /// <summary>
    /// A free path beside the source for its redacted copy. A marker already at
    /// the end of the source's name is replaced rather than repeated, and a
    /// number is added while the name or its partial file is taken.
    /// </summary>
    public static string Destination(
        string source, string suffix,
        string? extension = null,
        Func<string, bool>? exists = null)
    {
        // Directories count as taken too, since a file cannot be created over one.
        exists ??= p => File.Exists(p) || Directory.Exists(p);
        var dir = Path.GetDirectoryName(source) ?? "";
        var ext = extension ?? Path.GetExtension(source);
        // An extension given without its dot still gets one.
        if (!ext.StartsWith('.')) ext = "." + ext;
        var stem = Path.GetFileNameWithoutExtension(source);
        // Only one marker is stripped. A marker followed by a number is a copy
        // that was numbered to avoid a clash, so the number goes with it.
        var numbered = Regex.Match(stem, @"^(.*?)( \d+)$");
        foreach (var s in Suffixes)
        {
            // Any known marker is stripped, not only the one being added, so a copy named with the
            // other marker is renamed to this one.
            if (stem.EndsWith(s, StringComparison.Ordinal)) { stem = stem[..^s.Length]; break; }
            if (numbered.Success && numbered.Groups[1].Value.EndsWith(s, StringComparison.Ordinal))
            {
                stem = numbered.Groups[1].Value[..^s.Length];
                break;
            }
        }
        var path = Path.Combine(dir, stem + suffix + ext);
        // A partial file counts as taken, so a name an unfinished export is writing under is not
        // chosen. Numbering starts at 2. With "Talk (blurred) 2.mp4" as the source, "Talk
        // (blurred).mp4" is tried first, then 2, which is the source itself, then 3.
        for (var n = 2; exists(path) || exists(PartialPath(path)); n++)
            path = Path.Combine(dir, $"{stem}{suffix} {n}{ext}");
        return path;
    }

    /// <summary>
    /// The hidden name beside the destination that the encoder writes to before
    /// the file is complete.
    /// </summary>
    public static string PartialPath(string destination)
        => Path.Combine(Path.GetDirectoryName(destination) ?? "",
            "." + Path.GetFileNameWithoutExtension(destination) + ".partial" + Path.GetExtension(destination));
}

/// <summary>
/// The source's own frame times, because a time taken from the player is not
/// in the file and a blur boundary taken from it can land a frame off.
/// </summary>
public sealed class FrameGrid
{
    private readonly double[] times;

    /// <param name="frameTimes">
    /// Presentation time of every frame, in any order; the spacing may be
    /// irregular.
    /// </param>
    public FrameGrid(IEnumerable<double> frameTimes, double duration = 0)
    {
        times = frameTimes.OrderBy(t => t).ToArray();
        // An empty list becomes one frame at 0, so Count, TimeOf and IndexAt never see an empty
        // array.
        if (times.Length == 0) times = [0];
        // Median, so one long frame or a dropped one does not change how far a
        // single step goes.
        var gap = times.Length > 1 ? Median(times.Zip(times.Skip(1), (a, b) => b - a)) : 1 / 30.0;
        // A zero gap from duplicate times falls back to 1/30 s, as does a single frame.
        Step = gap > 0 ? gap : 1 / 30.0;
        // With no duration given, the last frame is held for one step. A given duration is never
        // shorter than the last frame time.
        Duration = duration > 0 ? Math.Max(duration, times[^1]) : times[^1] + Step;
    }

    private static double Median(IEnumerable<double> v)
    {
        var a = v.OrderBy(x => x).ToArray();
        // With an even count this takes the upper of the two middle values.
        return a.Length == 0 ? 0 : a[a.Length / 2];
    }

    public int Count => times.Length;
    public double Step { get; }
    public double Duration { get; }

    public double TimeOf(int index) => times[Math.Clamp(index, 0, times.Length - 1)];

    /// <summary>The last frame that has started by <paramref name="t"/>.</summary>
    public int IndexAt(double t)
    {
        var lo = 0;
        var hi = times.Length - 1;
        var best = 0;
        while (lo <= hi)
        {
            var m = (lo + hi) / 2;
            // A time before the first frame still returns index 0.
            if (times[m] <= t + 1e-6) { best = m; lo = m + 1; }
            else hi = m - 1;
        }
        return best;
    }

    /// <summary>The frame this many frames away, held inside the file.</summary>
    public int Stepped(int index, int frames) => Math.Clamp(index + frames, 0, times.Length - 1);

    /// <summary>
    /// Both ends come from grid frames. Storing the marked time instead would put
    /// the edge on a sub-millisecond boundary, where a plain decode and a seeking
    /// decode are each sure of a different answer.
    /// </summary>
    public RedactRegion SetStart(RedactRegion r, int shown)
    {
        var t = TimeOf(shown);
        // An open end, double.MaxValue, becomes the video's duration here.
        var end = Math.Min(r.End, Duration);
        // Never past the frame the end resolves to, or the start would land
        // after the end.
        var resolved = TimeOf(IndexAt(end));
        return r with { Start = Math.Min(t, resolved), End = end };
    }

    /// <summary>
    /// End is never earlier than Start, so this cannot leave a region with no frames.
    /// </summary>
    public RedactRegion SetEnd(RedactRegion r, int shown)
        => r with { End = Math.Max(TimeOf(shown), r.Start) };

    public RedactRegion WholeVideo(RedactRegion r) => r with { Start = 0, End = Duration };

    /// <summary>Indexes of the grid frames this region resolves to.</summary>
    public IEnumerable<int> FramesOf(RedactRegion r)
    {
        for (var i = 0; i < times.Length; i++)
            if (r.Active(times[i])) yield return i;
    }

    /// <summary>
    /// m:ss.cc, or h:mm:ss.cc past an hour, with the decimal separator the
    /// caller passes.
    /// </summary>
    public static string Clock(double seconds, string decimalSeparator)
    {
        // Rounded to the millisecond before it is split, so the hundredths
        // never read 100.
        var ms = (long)Math.Round(Math.Max(0, seconds) * 1000);
        var total = ms / 1000;
        // 3725.456 s is 3725456 ms, which reads 1:02:05 with hundredths 45. The hundredths
        // truncate rather than round.
        var whole = ms % 1000 / 10;
        return (total >= 3600
                   ? $"{total / 3600}:{total / 60 % 60:00}:{total % 60:00}"
                   : $"{total / 60}:{total % 60:00}")
               + decimalSeparator + whole.ToString("00");
    }
}
