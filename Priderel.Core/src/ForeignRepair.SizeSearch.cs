/*
 * Searches for a picture size that lets a keyframe decode, by rewriting the size in copies of the
 * parameter sets and test-decoding that keyframe, with at most eight decodes at once and a time
 * budget. SearchSize drives the search. For H.264 it sweeps widths in macroblocks, then sweeps
 * heights for the widths that decode, and keeps the tallest height that decodes. For HEVC,
 * HevcCtbRows first reads the CTB row count from a keyframe's slice header, which narrows the
 * height to one CTB's span, and then widths are tried. Once a size is found, EdgePadding and
 * PaddingOf look for repeated or blended edge columns and rows in decoded frames, and the cropped
 * parameter sets are used only if the keyframe still decodes with them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Priderel.Core;

public static partial class ForeignRepair
{
    // Counts the CTB rows one intra picture spans: with wavefront parallel processing and no tiles,
    // each entry point opens a new CTB row, so a single I slice carries rows - 1 entry points.
    internal static unsafe int? HevcCtbRows(byte* d, VideoFrame frame, int lenSize, HevcHeaderInfo info)
    {
        // Without wavefront, or with tiles, entry points no longer match CTB rows one to one, so
        // no count is given.
        if (!info.Wavefront || info.Tiles) return null;
        long at = frame.Offset, end = frame.Offset + frame.Length;
        int rows = 0, slices = 0;
        // Walks length-prefixed NAL units: lenSize bytes of big-endian length come before each
        // one, and at least the two-byte HEVC NAL header must fit.
        while (at + lenSize + 2 <= end)
        {
            long len = 0;
            for (var k = 0; k < lenSize; k++) len = len << 8 | d[at + k];
            var nal = at + lenSize;
            // A NAL shorter than three bytes, or one running past the frame, makes the whole frame
            // unusable for counting.
            if (len < 3 || nal + len > end) return null;
            // The NAL type is bits 1 to 6 of the first header byte; types up to 31 are slice data,
            // and higher types are skipped.
            var type = d[nal] >> 1 & 63;
            if (type <= 31)
            {
                // Only IDR slices (types 19 and 20) are accepted; any other slice aborts the
                // count.
                if (type != 19 && type != 20) return null;
                // Only up to 96 payload bytes after the two-byte header are converted to RBSP.
                var br = new BitReader(Rbsp(d + nal + 2, len - 2, 96));
                // first_slice_segment_in_pic_flag must be set, so counting starts at a picture's
                // first slice.
                if (br.Bit() != 1) return null;
                // Skips no_output_of_prior_pics_flag and the PPS id.
                if (br.Bit() == null || br.Ue() == null) return null;
                if (info.ExtraBits > 0 && br.Bits(info.ExtraBits) == null) return null;
                // slice_type must be 2 (I); IDR headers carry no picture order count or reference
                // set fields, so the output flag can follow directly.
                if (br.Ue() != 2) return null;
                if (info.OutputFlag && br.Bit() == null) return null;
                // 4:4:4 streams (chroma format 3) are refused.
                if (info.ChromaFormat == 3) return null;
                int saoLuma = 0, saoChroma = 0;
                // The SAO flags matter later, because they decide whether the
                // loop-filter-across-slices flag is present.
                if (info.Sao)
                {
                    if (br.Bit() is not int luma) return null;
                    saoLuma = luma;
                    if (info.ChromaFormat != 0)
                    {
                        if (br.Bit() is not int chroma) return null;
                        saoChroma = chroma;
                    }
                }
                if (br.Se() == null) return null;
                if (info.SliceChromaQp && (br.Se() == null || br.Se() == null)) return null;
                if (info.ChromaQpList && br.Bit() == null) return null;
                var overrideDeblock = 0;
                // Deblocking starts from the PPS default and changes only through a slice
                // override; beta and tc offsets follow only when the override leaves deblocking
                // on.
                var deblockOff = info.PpsDeblockDisabled ? 1 : 0;
                if (info.DeblockOverride)
                {
                    if (br.Bit() is not int over) return null;
                    overrideDeblock = over;
                }
                if (overrideDeblock == 1)
                {
                    if (br.Bit() is not int off) return null;
                    deblockOff = off;
                    if (off == 0 && (br.Se() == null || br.Se() == null)) return null;
                }
                // slice_loop_filter_across_slices_enabled_flag is present only when the PPS
                // enables it and SAO or deblocking is active in this slice.
                if (info.LoopFilterAcrossSlices && (saoLuma == 1 || saoChroma == 1 || deblockOff == 0) && br.Bit() == null)
                    return null;
                // Each entry point opens one more row, so 16 entry points give 17 CTB rows; counts
                // of 1024 or more are rejected.
                if (br.Ue() is not int entries || entries >= 1024) return null;
                rows += entries + 1;
                slices++;
            }
            at = nal + len;
        }
        // A frame without any IDR slice yields null.
        return slices == 1 ? rows : null;
    }

    /// <summary>
    /// When stop turns true, Break keeps any further items from starting, and items that do start
    /// still check stop first.
    /// </summary>
    static void Parallel8<T>(IReadOnlyList<T> items, Func<bool> stop, Action<int, T> body) =>
        Parallel.For(0, items.Count, new ParallelOptions { MaxDegreeOfParallelism = 8 }, (i, state) =>
        {
            if (stop()) { state.Break(); return; }
            body(i, items[i]);
        });

    /// <summary>
    /// Returns null if the keyframe is reported unusable with the unchanged parameter sets, or if
    /// no size decodes within budget seconds. The tally counts test decodes plus the frames used to
    /// measure padding.
    /// </summary>
    internal static unsafe SizeFound? SearchSize(byte* d, string source, IReadOnlyList<VideoFrame> frames, ParamSets ps,
        Codec codec, FrameDecoder decoder, double budget = 10)
    {
        var t0 = Stopwatch.StartNew();
        var tally = 0;
        var noExact = false;
        if (ps.Sps.Count == 0) return null;
        var sps = ps.Sps[0];
        // Only keyframes among the first 45 frames are considered, and the largest one becomes the
        // probe picture.
        var keys = frames.Take(45).Where(f => f.Key).ToList();
        if (keys.Count == 0) return null;
        var key = keys.MaxBy(f => f.Length)!;
        // keyAt marks where the padding window later starts.
        var keyAt = frames.ToList().FindIndex(f => f.Equals(key));
        if (keyAt < 0) return null;
        var asIs = VideoEntry(ps, codec);
        if (asIs == null) return null;
        DecodePictures(decoder, source, asIs, [key], false, 3, null, out var unusable);
        if (unusable) return null;

        // Time is checked only between decodes, so a decode already running can overrun the
        // budget.
        bool OutOfTime() => t0.Elapsed.TotalSeconds >= budget;
        // Runs on parallel workers, so the counter and the rejection flag use atomic access. A
        // reported rejection sets noExact, which turns off the extended H.264 height sweep.
        bool Decodes(int cols, int rows, int unit)
        {
            Interlocked.Increment(ref tally);
            if (Resized(ps, codec, cols, rows, unit, default) is not { } resized || VideoEntry(resized, codec) is not { } probe)
                return false;
            var ok = DecodePictures(decoder, source, probe, [key], false, 3, null, out var rejected);
            if (rejected) Volatile.Write(ref noExact, true);
            return ok;
        }

        (int Cols, int Rows, int Unit)? size = null;
        if (codec == Codec.H264)
        {
            var geometry = H264GeometryOf(sps);
            // Only frame-only streams are searched, so height map units equal macroblock rows.
            if (geometry == null || !geometry.FrameMbsOnly) return null;
            // Caps the height at 512 rows and 139264 macroblocks in total: 40 columns give
            // min(512, 3481) = 512, and 511 columns give 272.
            int MaxRows(int cols) => Math.Min(512, 139264 / cols);
            // Widths 2 to 512 macroblocks are each probed at their tallest allowed height, with no
            // time limit.
            var widths = Enumerable.Range(2, 511).ToList();
            var alive = new double[widths.Count];
            Parallel8(widths, () => false, (i, cols) => alive[i] = Decodes(cols, MaxRows(cols), 16) ? 1 : 0);
            var best = alive.Max();
            // Every width that decodes scores 1, so this keeps up to 96 such widths in ascending
            // order; if nothing decodes, best is 0 and the list is empty.
            var likely = Enumerable.Range(0, widths.Count)
                .Where(i => alive[i] > 0 && alive[i] >= best)
                .OrderByDescending(i => alive[i])
                .Take(96)
                .Select(i => widths[i])
                .ToList();
            var hits = new ConcurrentBag<(int, int, int)>();
            var tallRows = new ConcurrentDictionary<int, int>();
            Parallel8(likely, OutOfTime, (_, cols) =>
            {
                // Heights are scanned upward to twice the width, and tallRows records how far each
                // width got before time ran out.
                var top = Math.Min(MaxRows(cols), cols * 2);
                var tallest = 0;
                for (var rows = 1; rows <= top && !OutOfTime(); rows++)
                {
                    tallest = rows;
                    // The third item holds the row count, which picks the winner.
                    if (Decodes(cols, rows, 16)) hits.Add((cols, rows, rows));
                }
                tallRows[cols] = tallest;
            });
            // With no hit and no rejection, the first two widths keep going above their scanned
            // heights up to the cap. For example, tall 80 and cap 512 give rows 82 to 512, and the
            // sweep stops once any hit appears.
            if (hits.IsEmpty && !Volatile.Read(ref noExact))
                foreach (var cols in likely.Take(2))
                {
                    if (!tallRows.TryGetValue(cols, out var tall)) continue;
                    if (OutOfTime()) continue;
                    var most = Math.Min(512, 139264 / cols);
                    if (tall + 2 > most) continue;
                    Parallel8(Enumerable.Range(tall + 2, most - tall - 1).ToList(), () => !hits.IsEmpty || OutOfTime(), (_, rows) =>
                    {
                        if (Decodes(cols, rows, 16)) hits.Add((cols, rows, rows));
                    });
                    if (!hits.IsEmpty) break;
                }
            if (!hits.IsEmpty)
            {
                // The tallest decoding height wins whatever its width; among equal heights, the
                // bag's order decides.
                var hit = hits.MaxBy(x => x.Item3);
                size = (hit.Item1, hit.Item2, 16);
            }
        }
        else
        {
            var geometry = HevcGeometryOf(sps);
            // HEVC also needs a PPS, because the slice header fields that HevcCtbRows skips depend
            // on it.
            if (geometry == null || ps.Pps.Count == 0 || HevcHeaderInfoOf(sps, ps.Pps[0]) is not { } info) return null;
            (VideoFrame Frame, int Rows)? measured = null;
            // Keyframes are tried largest first, and the first one that yields a row count fixes
            // the height range.
            foreach (var frame in keys.OrderByDescending(f => f.Length))
                if (HevcCtbRows(d, frame, ps.NalLengthSize, info) is int ctbRows)
                {
                    measured = (frame, ctbRows);
                    break;
                }
            if (measured is not { } found0) return null;
            // Sizes are counted in minimum coding blocks, and per is how many fit in one CTB. For
            // example, CTB 64, MinCb 8 and 17 rows give heights 136 down to 129.
            var unit = geometry.MinCb;
            var per = geometry.Ctb / unit;
            var heights = Enumerable.Range(0, per).Select(j => found0.Rows * per - j).Where(h => h > 0).ToList();
            var candidates = new List<(int, int)>();
            // Widths run up to 8192 pixels, and each is paired with every height; wider-than-tall
            // pairs come first, each group in ascending width.
            for (var cols = 1; cols <= 8192 / unit; cols++)
                foreach (var h in heights)
                    candidates.Add((cols, h));
            var ordered = new List<(int, int)>();
            ordered.AddRange(candidates.Where(c => c.Item1 >= c.Item2));
            ordered.AddRange(candidates.Where(c => c.Item1 < c.Item2));
            candidates = ordered;
            (int, int)? found = null;
            var gate = new object();
            // Workers stop once a size decodes or time runs out, and the first success to take the
            // lock is kept, which need not be the earliest candidate.
            Parallel8(candidates, () => { lock (gate) return found.HasValue || OutOfTime(); }, (_, c) =>
            {
                if (!Decodes(c.Item1, c.Item2, unit)) return;
                lock (gate) found ??= c;
            });
            if (found is { } hit) size = (hit.Item1, hit.Item2, unit);
        }

        // The padding window is up to 8 frames, starting at the probe keyframe.
        if (size is not { } s || Resized(ps, codec, s.Cols, s.Rows, s.Unit, default) is not { } sized
            || VideoEntry(sized, codec) is not { } entry)
            return null;
        var window = frames.Skip(keyAt).Take(8).ToList();
        var padding = EdgePadding(decoder, source, window, entry, 30);
        tally += window.Count;
        var chosen = sized;
        var chosenEntry = entry;
        // Cropping is kept only if the probe keyframe still decodes with it; otherwise the
        // uncropped sets stand.
        if (padding.Item1 > 0 || padding.Item2 > 0)
        {
            var cropped = Resized(ps, codec, s.Cols, s.Rows, s.Unit, padding);
            if (cropped != null && VideoEntry(cropped, codec) is { } croppedEntry
                && DecodePictures(decoder, source, croppedEntry, [key], false, 4, null, out _))
            {
                chosen = cropped;
                chosenEntry = croppedEntry;
            }
        }
        var (width, height) = PictureSize(chosen, codec) ?? (0, 0);
        // The last flag reports whether the cropped parameter sets replaced the uncropped ones.
        return new SizeFound(chosen, chosenEntry, width, height, t0.Elapsed.TotalSeconds, tally, !ReferenceEquals(chosen, sized));
    }

    /// <summary>
    /// Decodes the frames and returns the median right and bottom padding in luma pixels, each
    /// capped at maxCrop. The callback may run concurrently, so the lists are locked, and with no
    /// decoded picture the result is (0, 0).
    /// </summary>
    internal static (int, int) EdgePadding(FrameDecoder decoder, string source, IReadOnlyList<VideoFrame> frames, byte[] entry, int maxCrop)
    {
        var gate = new object();
        var rights = new List<int>();
        var bottoms = new List<int>();
        DecodePictures(decoder, source, entry, frames, false, 8, (_, p) =>
        {
            var (right, bottom) = PaddingOf(p, maxCrop);
            lock (gate)
            {
                rights.Add(right);
                bottoms.Add(bottom);
            }
        }, out _);
        // Takes the lower median: sorted values 2, 4, 4, 6 give index 1, which is value 4.
        static int Median(List<int> a) => a.Order().ElementAt((a.Count - 1) / 2);
        lock (gate)
        {
            if (rights.Count == 0) return (0, 0);
            return (Math.Min(Median(rights), maxCrop), Math.Min(Median(bottoms), maxCrop));
        }
    }

    /// <summary>
    /// Chroma columns or rows that repeat from the edge inward count as two luma pixels each, and
    /// one more step is added when the boundary column or row looks like a blended or flat seam.
    /// </summary>
    internal static (int, int) PaddingOf(Nv12Picture p, int maxCrop)
    {
        static bool Mostly(int n, Func<int, bool> holds)
        {
            var misses = 0;
            // Allows 3% misses, rounded down, so for n below 34 no miss is allowed.
            var allowed = n * 3 / 100;
            for (var i = 0; i < n; i++)
                if (!holds(i) && ++misses > allowed) return false;
            return true;
        }
        static int Range(int n, Func<int, byte> value)
        {
            int lo = 255, hi = 0;
            for (var i = 0; i < n; i++)
            {
                int v = value(i);
                lo = Math.Min(lo, v);
                hi = Math.Max(hi, v);
            }
            return hi - lo;
        }

        // NV12 chroma is half size in both directions, so the luma plane is 2*cw by 2*ch.
        int cw = p.CWidth, ch = p.CHeight;
        bool SameChroma(int x0, int y0, int x1, int y1) => p.Cb(x0, y0) == p.Cb(x1, y1) && p.Cr(x0, y0) == p.Cr(x1, y1);
        bool ColumnPads(int x) => x + 1 < 2 * cw && Mostly(2 * ch, y => p.Luma(x, y) == p.Luma(x + 1, y));
        bool RowPads(int y) => y + 1 < 2 * ch && Mostly(2 * cw, x => p.Luma(x, y) == p.Luma(x, y + 1));

        // Counts chroma columns from the right edge that equal their left neighbour in nearly
        // every row, stopping at maxCrop/2 or two columns from the left edge.
        var kr = 0;
        while (kr < Math.Min(maxCrop / 2, cw - 2) && Mostly(ch, y => SameChroma(cw - 1 - kr, y, cw - 2 - kr, y))) kr++;
        var kb = 0;
        while (kb < Math.Min(maxCrop / 2, ch - 2) && Mostly(cw, x => SameChroma(x, ch - 1 - kb, x, ch - 2 - kb))) kb++;

        bool right = false, bottom = false;
        // x is the innermost column of the repeated run. If its second luma column also copies the
        // padding, x counts as padding when its first luma column lies between its neighbours.
        if (kr >= 1 && kr < maxCrop / 2 && cw - 2 - kr >= 0 && ColumnPads(2 * (cw - 1 - kr) + 1))
        {
            var x = cw - 1 - kr;
            right = BlendSeam(q => (p.Luma(2 * x - 1, q), p.Luma(2 * x, q), p.Luma(2 * x + 1, q)), 2 * ch);
        }
        if (kb >= 1 && kb < maxCrop / 2 && ch - 2 - kb >= 0 && RowPads(2 * (ch - 1 - kb) + 1))
        {
            var y = ch - 1 - kb;
            bottom = BlendSeam(q => (p.Luma(q, 2 * y - 1), p.Luma(q, 2 * y), p.Luma(q, 2 * y + 1)), 2 * cw);
        }
        // The fallback seam test asks for nearly flat chroma (range at most 6) in column x above
        // the bottom padding, while its luma varies by at least 32.
        if (!right && kr >= 1 && kr < maxCrop / 2 && cw - 2 - kr >= 0)
        {
            var x = cw - 1 - kr;
            var h = ch - kb;
            right = Range(h, y => p.Cb(x, y)) <= 6 && Range(h, y => p.Cr(x, y)) <= 6
                && Math.Max(Range(h, y => p.Luma(2 * x, 2 * y)), Range(h, y => p.Luma(2 * x, 2 * y + 1))) >= 32;
        }
        if (!bottom && kb >= 1 && kb < maxCrop / 2 && ch - 2 - kb >= 0)
        {
            var y = ch - 1 - kb;
            var w = cw - kr;
            bottom = Range(w, x => p.Cb(x, y)) <= 6 && Range(w, x => p.Cr(x, y)) <= 6
                && Math.Max(Range(w, x => p.Luma(2 * x, 2 * y)), Range(w, x => p.Luma(2 * x + 1, 2 * y))) >= 32;
        }
        // For example, kr = 3 gives 2*3+2 = 8 luma pixels with a seam and 6 without.
        return (2 * kr + (kr > 0 && right ? 2 : 0), 2 * kb + (kb > 0 && bottom ? 2 : 0));
    }

    /// <summary>
    /// Whether a seam is a blend of its neighbours: for all but 3% of the n (left, seam, right)
    /// triples, the seam lies between the other two.
    /// </summary>
    internal static bool BlendSeam(Func<int, (byte, byte, byte)> triple, int n)
    {
        var misses = 0;
        for (var q = 0; q < n; q++)
        {
            var (a, b, c) = triple(q);
            // When both neighbours are equal, only their exact value counts as a match; with n =
            // 100, three misses are allowed.
            if (b < Math.Min(a, c) || b > Math.Max(a, c))
                if (++misses > n * 3 / 100) return false;
        }
        return true;
    }

    /// <summary>
    /// Records bit offsets into the unescaped payload: SizeAt sits before the width field, MidFrom
    /// to MidTo spans frame_mbs_only through direct_8x8_inference, and RestFrom comes after
    /// cropping. Returns null when any field cannot be read.
    /// </summary>
    internal static H264Geometry? H264GeometryOf(byte[] sps)
    {
        if (sps.Length <= 4) return null;
        // Starts after the one-byte NAL header.
        var raw = Rbsp(sps, 1, 4096);
        var br = new BitReader(raw);
        var g = new H264Geometry { Raw = raw };
        if (br.Bits(8) is not int profile || br.Bits(8) is not int compat || br.Bits(8) is not int level || br.Ue() == null)
            return null;
        g.Profile = profile;
        g.Compat = compat;
        g.Level = level;
        // High profiles put chroma format, bit depths and scaling lists before the fields shared
        // by all profiles.
        if (HighProfiles.Contains(profile))
        {
            if (br.Ue() is not int chroma) return null;
            g.Chroma = chroma;
            if (chroma == 3) br.Bit();
            if (br.Ue() is not int depthLuma || br.Ue() is not int depthChroma || br.Bit() == null || br.Bit() is not int scaling)
                return null;
            g.BitDepthLuma = depthLuma + 8;
            g.BitDepthChroma = depthChroma + 8;
            if (scaling == 1)
                for (var list = 0; list < (chroma == 3 ? 12 : 8); list++)
                {
                    if (br.Bit() is not int present) return null;
                    if (present != 1) continue;
                    int last = 8, next = 8;
                    for (var j = 0; j < (list < 6 ? 16 : 64) && next != 0; j++)
                    {
                        if (br.Se() is not int delta) return null;
                        // Keeps next within 0 to 255: last 8 with delta -10 gives 254.
                        next = (last + delta + 256) % 256;
                        last = next == 0 ? last : next;
                    }
                }
        }
        // Skips log2_max_frame_num_minus4 and then reads pic_order_cnt_type.
        if (br.Ue() == null || br.Ue() is not int pocType) return null;
        if (pocType == 0)
        {
            if (br.Ue() == null) return null;
        }
        else if (pocType == 1)
        {
            // The cycle count read from the stream drives the loop, and each offset is read and
            // discarded.
            if (br.Bit() == null || br.Se() == null || br.Se() == null || br.Ue() is not int cycle) return null;
            for (var j = 0; j < cycle; j++)
                if (br.Se() == null) return null;
        }
        // max_num_ref_frames and gaps_in_frame_num_allowed_flag come before the size fields.
        if (br.Ue() == null || br.Bit() == null) return null;
        g.SizeAt = br.Pos;
        if (br.Ue() is not int widthMbs || br.Ue() is not int heightUnits || br.Bit() is not int frameMbsOnly) return null;
        // MidFrom points back at frame_mbs_only_flag, so ResizeSps copies it unchanged.
        g.MidFrom = br.Pos - 1;
        if (frameMbsOnly == 0) br.Bit();
        if (br.Bit() == null || br.Bit() is not int cropping) return null;
        // MidTo stops before frame_cropping_flag, which ResizeSps writes afresh.
        g.MidTo = br.Pos - 1;
        if (cropping == 1)
            for (var z = 0; z < 4; z++)
            {
                if (br.Ue() is not int crop) return null;
                // Offsets are stored in the order left, right, top, bottom.
                g.Crop[z] = crop;
            }
        g.RestFrom = br.Pos;
        // The stored sizes are the coded values plus one.
        g.WidthMbs = widthMbs + 1;
        g.HeightMapUnits = heightUnits + 1;
        g.FrameMbsOnly = frameMbsOnly == 1;
        return g;
    }

    /// <summary>
    /// Keeps every original bit except width, height and cropping; left and top crop become 0, and
    /// right and bottom are written as given.
    /// </summary>
    internal static byte[]? ResizeSps(byte[] sps, int widthMbs, int heightMapUnits, int cropRight = 0, int cropBottom = 0)
    {
        var g = H264GeometryOf(sps);
        if (g == null) return null;
        var w = new BitWriter();
        w.Copy(g.Raw, 0, g.SizeAt);
        w.Ue(widthMbs - 1);
        w.Ue(heightMapUnits - 1);
        // Copies the span between the rewritten fields, from frame_mbs_only through
        // direct_8x8_inference.
        w.Copy(g.Raw, g.MidFrom, g.MidTo);
        if (cropRight == 0 && cropBottom == 0)
            w.Put(0, 1);
        else
        {
            w.Put(1, 1);
            foreach (var crop in new[] { 0, cropRight, 0, cropBottom }) w.Ue(crop);
        }
        // Copies the remaining bits, through the end of the payload, unchanged.
        w.Copy(g.Raw, g.RestFrom, g.Raw.Length * 8);
        // Reuses the original NAL header byte.
        return w.Nal([sps[0]]);
    }
}
