namespace Priderel.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The zoom camera: turns the operator's zoom blocks into a crop of the
/// source at any moment.
///
/// Each usable block zooms in over the ramp at its start, holds its level and
/// centre, and zooms out over the ramp at its end. A level below 1, or one that
/// is not finite, counts as 1. Between keyframes both the crop size and the
/// centre are eased with <see cref="Smootherstep"/>.
///
/// A block marked to pan from the previous one, starting within
/// <see cref="PanMaxGap"/> of that one's end, moves straight from the previous
/// shot's level and centre to its own instead of returning to level one in
/// between.
///
/// The crop is clamped to the source, so a centre near an edge loses its
/// reach toward that edge while the opposite side keeps it.
/// </summary>
public sealed class ZoomCamera
{
    /// <summary>
    /// Ramp length in seconds. Each block eases in and out over this long, cut down to half the
    /// block when the block is shorter.
    /// </summary>
    public const double DefaultRamp = 0.6;

    /// <summary>
    /// Shots marked to pan that follow within this many seconds of the
    /// previous one's end pan continuously, instead of zooming out and in
    /// again. A pause or a small cluster of edits is not worth a camera
    /// move, while a genuine jump between places is.
    /// </summary>
    public const double PanMaxGap = 4.0;

    private readonly List<List<Key>> groups;

    public IReadOnlyList<ZoomBlock> Blocks { get; }
    public double Ramp { get; }

    public ZoomCamera(IEnumerable<ZoomBlock> blocks, double ramp = DefaultRamp)
    {
        // Blocks are copied and keyframed once here, so State and Rect always answer for the
        // blocks as they were at construction.
        Blocks = blocks.ToList();
        Ramp = ramp;
        groups = Keyframes(Blocks, ramp);
    }

    /// <summary>On [0,1] with zero slope at both ends, so a ramp coming to rest with zero speed.</summary>
    public static double Smootherstep(double x)
    {
        double t = Math.Min(1.0, Math.Max(0.0, x));
        // 6t^5 - 15t^4 + 10t^3. Clamping t first means input outside [0,1] holds at an end and
        // never overshoots. 0.5 maps to 0.5.
        return t * t * t * (t * (t * 6 - 15) + 10);
    }

    public static List<ZoomBlock> Usable(IEnumerable<ZoomBlock> blocks)
    {
        var kept = new List<ZoomBlock>();
        foreach (var b in blocks.Where(b => b.Enabled && double.IsFinite(b.Start) && double.IsFinite(b.End))
                                 .OrderBy(b => b.Start).ThenBy(b => b.End))
        {
            var block = b;
            // Sorted by start, so an overlapping block is cut to begin where the kept one ends. A
            // block cut to nothing, or with End <= Start, is dropped.
            if (kept.Count > 0 && block.Start < kept[^1].End) block = block with { Start = kept[^1].End };
            if (block.End > block.Start) kept.Add(block);
        }
        return kept;
    }

    /// <summary>A level is never below 1; 0, an infinity or a NaN written into a .zoom or a session cannot make the camera scale or aim wrongly.</summary>
    static double LevelOf(ZoomBlock b) => Math.Max(1, double.IsFinite(b.Level) ? b.Level : 1);

    /// <summary>Keeps a centre at least half a crop away from every edge at zoom level z, so the crop at that level fits inside the source. A coordinate that is not finite becomes the middle.</summary>
    public static ZPoint ClampCentre(ZPoint c, double z)
    {
        // At z = 2, half is 0.25, so the centre stays within [0.25, 0.75].
        double half = 0.5 / Math.Max(1, double.IsFinite(z) ? z : 1);
        double F(double v) => double.IsFinite(v) ? Math.Min(Math.Max(v, half), 1 - half) : 0.5;
        return new(F(c.X), F(c.Y));
    }

    private static List<List<Key>> Keyframes(IReadOnlyList<ZoomBlock> blocks, double ramp)
    {
        var kept = Usable(blocks);
        var groups = new List<List<Key>>();
        var points = new List<Key>();
        for (int i = 0; i < kept.Count; i++)
        {
            var b = kept[i];
            // The ramp is at most half the block, so the in-ramp and out-ramp never cross. A 1 s
            // block with a 0.6 ramp gets r = 0.5, and both hold keys fall at its middle. A
            // negative ramp becomes 0.
            double r = Math.Max(0, Math.Min(ramp, (b.End - b.Start) / 2));
            double level = LevelOf(b);
            var c = ClampCentre(b.Centre, level);
            // Count >= 4 means the previous shot has placed its closing pair. Usable has removed
            // overlaps, so the gap is never negative.
            if (i > 0 && b.PanFromPrevious && points.Count >= 4 && b.Start - kept[i - 1].End < PanMaxGap)
            {
                // This drops the previous shot's zoom-out. Its hold key is extended to this
                // block's start, then the camera eases straight to this block's level and centre
                // over r.
                points.RemoveRange(points.Count - 2, 2);
                var previous = points[^1];
                points.Add(new(b.Start, previous.Inv, previous.C));
                points.Add(new(b.Start + r, 1 / level, c));
            }
            else
            {
                // A block that does not pan closes the running group. Groups are ordered in time
                // and never overlap.
                if (points.Count > 0) groups.Add(points);
                points = new() { new Key(b.Start, 1, c), new Key(b.Start + r, 1 / level, c) };
            }
            points.Add(new(b.End - r, 1 / level, c));
            points.Add(new(b.End, 1, c));
        }
        if (points.Count > 0) groups.Add(points);
        return groups;
    }

    // A keyframe carries the CENTRE too. The camera aims before it zooms, so
    // the crop is already on the right subject when the level comes up.
    internal readonly record struct Key(double T, double Inv, ZPoint C);

    /// <summary>The zoom level and centre at time t, and whether the camera is
    /// holding still there (between two keyframes with equal crop size and
    /// centre). Outside every shot, or at level one, the level is 1 and the
    /// centre is the middle of the source.</summary>
    /// <returns>
    /// {Factor}: the zoom level, never below 1. {Point}: the centre.
    /// {AtTarget}: true while the camera holds.
    /// </returns>
    public (double Factor, ZPoint Point, bool AtTarget) State(double t)
    {
        var c = new ZPoint(0.5, 0.5);
        if (!double.IsFinite(t)) return (1.0, c, true);
        const double epsilon = 1e-6;
        foreach (var pts in groups)
        {
            if (t < pts[0].T) continue;
            if (t > pts[^1].T) continue;
            int i = 0;
            while (i + 1 < pts.Count - 1 && pts[i + 1].T <= t) i++;
            var a = pts[i];
            var b = pts[i + 1];
            double span = b.T - a.T;
            double raw = span > 0 ? Smootherstep((t - a.T) / span) : 1.0;
            // This interpolates the crop size (1/level), not the level. Easing from 1 to 2,
            // halfway gives Inv 0.75, which is factor 1.333.
            double rawInv = a.Inv + ((b.Inv - a.Inv) * raw);
            var rawPoint = new ZPoint(a.C.X + ((b.C.X - a.C.X) * raw), a.C.Y + ((b.C.Y - a.C.Y) * raw));
            double factor = Math.Max(1, 1 / Math.Max(rawInv, epsilon));
            // Hold keys copy their values exactly, so exact equality is enough.
            bool atTarget = a.Inv == b.Inv && a.C == b.C;
            // At level one the crop is the whole source, so the centre is reported as the middle.
            return (factor, factor <= 1 + 1e-12 ? c : rawPoint, atTarget);
        }
        return (1.0, c, true);
    }

    public ZRect Rect(double t, double width, double height)
    {
        var (z, c, _) = State(t);
        return RectFor(z, c, width, height);
    }

    public static ZRect RectFor(double z, ZPoint centre, double width, double height)
    {
        double zz = Math.Max(1, double.IsFinite(z) ? z : 1);
        double w = width / zz;
        double h = height / zz;
        double cx = double.IsFinite(centre.X) ? centre.X : 0.5;
        double cy = double.IsFinite(centre.Y) ? centre.Y : 0.5;
        // Clamp the crop to the source: a region that would cross an edge is
        // shifted back inside, keeping its size.
        double x = Math.Min(Math.Max(0, (cx * width) - (w / 2)), width - w);
        double y = Math.Min(Math.Max(0, (cy * height) - (h / 2)), height - h);
        return new ZRect(x, y, w, h);
    }
}
