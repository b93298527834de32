/*
 * Builds a layout model of a media file from its track tables and the bytes at each chunk start,
 * checks recovered video frames by running them through a supplied FrameDecoder delegate, counts
 * how much of a decoded NV12 picture holds content, and reads selected flags from HEVC SPS and PPS
 * units. The methods share no state. The two decode checks build their frame list through Refs.
 * HevcHeaderInfoOf uses HevcGeometryOf for the start of the SPS and SkipScalingListData to step
 * over scaling lists.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Priderel.Core;

public static partial class ForeignRepair
{
    #region Media discovery

    /// <summary>
    /// Returns null when TrackModels gives no tracks or the file cannot be opened. The share flags
    /// let other handles keep writing to or deleting the file while it is read.
    /// </summary>
    internal static LayoutModel? LayoutModelOf(string path)
    {
        var tracks = TrackModels(path);
        if (tracks == null || tracks.Count == 0)
            return null;
        FileStream fs;
        try
        {
            fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        using (fs)
        {
            var size = fs.Length;
            // Video tracks whose format is not in VideoFormats are dropped here. Every later video
            // lookup therefore sees only supported formats, and the index ti stored as PcmTrack
            // points into this filtered list, which becomes layout.Tracks.
            tracks.RemoveAll(t => t.Handler == "vide" && !VideoFormats.Contains(t.Format));
            var blocks = new List<BlockKind>();
            var head = new byte[8];
            for (var ti = 0; ti < tracks.Count; ti++)
            {
                var track = tracks[ti];
                var isVideo = track.Handler == "vide";
                var audio = track.Handler == "soun" && track.Format == "mp4a";
                // Block kinds are built only for tracks that are neither video nor mp4a audio and
                // that have at least one chunk.
                if (isVideo || audio || track.Chunks.Count == 0)
                    continue;
                // Up to 16 distinct chunk lengths, most frequent first, with ties going to the
                // smaller length. For example, counts {512:10, 256:10, 1024:3} give [256, 512,
                // 1024].
                var lengths = track.Chunks.GroupBy(c => c.Length).OrderByDescending(g => g.Count())
                    .ThenBy(g => g.Key).Select(g => g.Key).Take(16).ToList();
                var prefix = new List<byte>();
                // Each byte at the chunk head that at least 95% of the probed chunks share
                // extends the prefix; the first byte they disagree on ends it.
                var probes = track.Chunks.Take(400).Where(c => c.Offset + 8 <= size && c.Length >= 1).ToList();
                // The probes are at most the first 400 chunks, limited to those with a full 8
                // bytes readable inside the file. With no probes the prefix stays empty.
                if (probes.Count > 0)
                {
                    var probeHeads = probes.Select(c =>
                    {
                        fs.Position = c.Offset;
                        // Every read fills the same shared buffer, so each head has to be cloned
                        // before the next read overwrites it.
                        fs.ReadExactly(head);
                        return (byte[])head.Clone();
                    }).ToList();
                    for (var k = 0; k < 8; k++)
                    {
                        var tally = new Dictionary<byte, int>();
                        var present = 0;
                        for (var ci = 0; ci < probes.Count; ci++)
                        {
                            if (probes[ci].Length <= k)
                                continue;
                            present++;
                            tally[probeHeads[ci][k]] = tally.GetValueOrDefault(probeHeads[ci][k]) + 1;
                        }
                        // The prefix stops at the first position that some probed chunk is too
                        // short to reach. Because of the probe filter, position 0 is always
                        // present.
                        if (present != probes.Count || tally.Count == 0)
                            break;
                        var dominant = tally.MaxBy(x => x.Value);
                        // With 400 probes, 380 of them must agree on the byte at this position.
                        if (dominant.Value < 0.95 * probes.Count)
                            break;
                        prefix.Add(dominant.Key);
                    }
                }
                // A prefix of nothing but 0x00 or 0xFF says nothing about a chunk.
                if (prefix.All(x => x == 0) || prefix.All(x => x == 255))
                    prefix.Clear();
                // PcmTrack is set only for tracks with a positive bytes-per-frame value.
                blocks.Add(new BlockKind
                {
                    Format = track.Format,
                    Prefix = prefix.ToArray(),
                    Lengths = lengths,
                    PcmTrack = track.PcmBytesPerFrame > 0 ? ti : null,
                });
            }
            var layout = new LayoutModel { Tracks = tracks, Blocks = blocks };
            var vt = tracks.FirstOrDefault(x => x.Handler == "vide");
            if (vt != null && vt.Deltas.Count >= 10 && vt.Timescale > 0)
            {
                // The most common sample delta must cover at least 95% of all deltas. For example,
                // timescale 30000 with mode 1001 gives about 0.0334 s per frame.
                var mode = vt.Deltas.GroupBy(x => x).MaxBy(x => x.Count())!;
                if (mode.Count() >= 0.95 * vt.Deltas.Count && mode.Key > 0)
                    layout.ConstantFrameDuration = (double)mode.Key / vt.Timescale;
            }
            // Chunks tile end to end when nearly every chunk starts where the previous one ends.
            var ordered = tracks.SelectMany(x => x.Chunks).OrderBy(c => c.Offset).ToList();
            var adjacent = 0;
            for (var i = 1; i < ordered.Count; i++)
                if (ordered[i - 1].Offset + ordered[i - 1].Length == ordered[i].Offset)
                    adjacent++;
            // Needs more than 4 chunks. With 101 chunks there are 100 neighbouring pairs, and at
            // least 98 of them must abut.
            layout.Contiguous = ordered.Count > 4 && adjacent >= 0.98 * (ordered.Count - 1);
            var video = layout.Tracks.FirstOrDefault(x => x.Handler == "vide");
            // One delta per sample is required so that a running sample index can walk the deltas
            // chunk by chunk.
            if (video != null && video.Chunks.Count >= 4 && video.Timescale > 0 && video.Deltas.Count == video.SampleSizes.Count)
            {
                var secs = new List<double>();
                var sample = 0;
                // The last chunk is left out of the timing, and the walk stops once a chunk would
                // run past the deltas.
                foreach (var ch in video.Chunks.Take(video.Chunks.Count - 1))
                {
                    if (sample + ch.Samples > video.Deltas.Count)
                        break;
                    long ticks = 0;
                    for (var s = sample; s < sample + ch.Samples; s++)
                        ticks += video.Deltas[s];
                    secs.Add((double)ticks / video.Timescale);
                    sample += ch.Samples;
                }
                if (secs.Count > 0)
                {
                    // Median at index Count/2, which is the upper middle value when the count is
                    // even.
                    var med = secs.Order().ElementAt(secs.Count / 2);
                    var dominant = secs.Count(s => Math.Abs(s - med) <= 0.01 * med);
                    // The median must exceed 0.05 s, and 90% of chunk durations must lie within 1%
                    // of it. For example, 15 samples of 1001/30000 give 0.5005 s.
                    if (med > 0.05 && dominant >= 0.9 * secs.Count)
                        layout.VideoChunkDuration = med;
                }
            }
            var referenceVideo = layout.Tracks.FirstOrDefault(x => x.Handler == "vide");
            if (referenceVideo != null)
            {
                var chunks = referenceVideo.Chunks;
                if (chunks != null && chunks.Count > 0)
                {
                    // Median number of samples per video chunk, taken from the same first video
                    // track as above.
                    layout.FramesPerChunk = chunks.Select(c => c.Samples).Order().ElementAt(chunks.Count / 2);
                    // PCM: one frame is bytes-per-frame long, so a chunk's frame count falls
                    // straight out of its byte length.
                    var pcm = layout.Tracks.FirstOrDefault(x => x.PcmBytesPerFrame > 0 && x.Timescale > 0);
                    if (pcm?.Chunks is { Count: >= 3 })
                    {
                        var starts = referenceVideo.Chunks.Select(c => c.Offset).Order().ToList();
                        var framesPerRegion = new List<int>();
                        // For each pair of consecutive PCM chunks, counts the video chunk starts
                        // that lie strictly between their offsets. The median of these counts
                        // becomes FramesPerPcmChunk.
                        for (var k = 1; k < pcm.Chunks.Count; k++)
                        {
                            var lo = pcm.Chunks[k - 1].Offset;
                            var hi = pcm.Chunks[k].Offset;
                            framesPerRegion.Add(starts.Count(o => o > lo && o < hi));
                        }
                        layout.FramesPerPcmChunk = framesPerRegion.Order().ElementAt(framesPerRegion.Count / 2);
                        // Byte length is integer-divided by bytes per frame, then divided by the
                        // timescale. For example, 192000 bytes at 4 bytes per frame and timescale
                        // 48000 gives 1.0 s. The last chunk is excluded, and the median is taken.
                        var durations = pcm.Chunks.Take(pcm.Chunks.Count - 1)
                            .Select(c => (double)(c.Length / pcm.PcmBytesPerFrame) / pcm.Timescale).Order().ToList();
                        layout.PcmChunkDuration = durations[durations.Count / 2];
                    }
                }
            }
            return layout;
        }
    }

    private static List<FrameRef> Refs(IEnumerable<VideoFrame> frames) =>
        frames.Select(f => new FrameRef(f.Offset, f.Length, f.Key)).ToList();

    /// <summary>
    /// The validity test the rebuilt prefix must pass: a software decode of all frames in which
    /// the first frame and at least 90% of all frames decode. Read errors count as a failure.
    /// </summary>
    internal static bool DecodeOk(FrameDecoder decoder, string source, byte[] entry, IReadOnlyList<VideoFrame> frames)
    {
        bool[]? mask;
        try
        {
            // Software decode with timeout 0 and no picture callback; only the per-frame mask is
            // used.
            mask = decoder(source, entry, Refs(frames), new DecodeOptions(false, 0, null, null));
        }
        catch (Exception exc) when (exc is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return false;
        }
        // A null, empty or wrong-length mask fails. With 100 frames, frame 0 plus at least 89 more
        // must decode.
        return mask is { Length: > 0 } && mask.Length == frames.Count && mask[0] &&
               mask.Count(x => x) >= 0.9 * mask.Length;
    }

    /// <summary>
    /// Per-frame decode of the recovered stream, head installed, every frame's picture through
    /// <paramref name="body"/>. A null mask is a codec the decoder has no build for; a false
    /// verdict means at least one frame did not decode.
    /// </summary>
    private static bool DecodePictures(FrameDecoder decoder, string source, byte[]? entry, IReadOnlyList<VideoFrame> frames, bool hardware, double timeout, Action<int, Nv12Picture> body, out bool unsupported)
    {
        unsupported = false;
        // With no entry there is nothing to decode. The result is false and unsupported stays
        // false.
        if (entry == null)
            return false;
        bool[]? mask;
        try
        {
            mask = decoder(source, entry, Refs(frames), new DecodeOptions(hardware, timeout, body, null));
        }
        catch (Exception exc) when (exc is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // A read or data error counts as a failed decode, not as an unsupported codec.
            return false;
        }
        if (mask == null)
        {
            unsupported = true;
            return false;
        }
        // Unlike DecodeOk, every single frame must decode.
        return mask.Length == frames.Count && mask.All(x => x);
    }

    /// <summary>
    /// How many leading blocks of a block×block grid carry picture content: the trailing run of
    /// blocks that are flat at the luma of the picture's bottom-right pixel is not counted.
    /// </summary>
    internal static int DecodedBlocks(Nv12Picture p, int block)
    {
        // Integer division drops partial blocks at the right and bottom edges.
        var cols = p.Width / block;
        var rows = p.Height / block;
        if (cols <= 0 || rows <= 0)
            return 0;
        // The bottom-right pixel's luma is the fill value that trailing blocks are compared
        // against.
        var v = p.Luma(p.Width - 1, p.Height - 1);
        bool Flat(int k)
        {
            // Blocks are numbered in row-major order, so block k sits at column k % cols and row k
            // / cols.
            int x0 = k % cols * block, y0 = k / cols * block;
            for (var y = y0; y < y0 + block; y++)
                for (var x = x0; x < x0 + block; x++)
                    if (p.Y[y * p.YRow + x] != v)
                        return false;
            return true;
        }
        int total = cols * rows, content = total;
        // Walks back from the last block. For a 64×32 picture with block 16 there are 8 blocks, so
        // if the last 3 are flat the result is 5. If every block is flat the result is 0.
        while (content > 0 && Flat(content - 1))
            content--;
        return content;
    }

    private static bool SkipScalingListData(ref BitReader r)
    {
        // scaling_list_data()
        for (var sizeId = 0; sizeId < 4; sizeId++)
        for (var matrixId = 0; matrixId < 6; matrixId += sizeId == 3 ? 3 : 1)
        {
            // Matrix ids step by 3 at sizeId 3, so only ids 0 and 3 are read there, 20 lists in
            // all. Each read returns false as soon as the reader runs out of bits.
            if (r.Bit() is not { } predMode) return false;
            if (predMode == 0) { if (r.Ue() == null) return false; }
            else
            {
                // 16 coefficients at sizeId 0, and 64 from sizeId 1 upward. Size ids 2 and 3 also
                // carry a DC coefficient first.
                var coefNum = Math.Min(64, 1 << (4 + (sizeId << 1)));
                if (sizeId > 1 && r.Se() == null) return false;
                for (var i = 0; i < coefNum; i++)
                    if (r.Se() == null) return false;
            }
        }
        return true;
    }

    internal static HevcHeaderInfo? HevcHeaderInfoOf(byte[] sps, byte[] pps)
    {
        var g = HevcGeometryOf(sps);
        if (g == null)
            return null;
        var info = new HevcHeaderInfo { ChromaFormat = g.ChromaFormat };
        // Resumes the SPS at the bit where the geometry parse stopped.
        var r = new BitReader(g.Raw) { Pos = g.RestFrom };
        // Three ue(v) values are skipped before the sub-layer ordering flag, as in HEVC SPS order.
        if (r.Ue() == null || r.Ue() == null || r.Ue() == null || r.Bit() is not { } orderingInfo)
            return null;
        var lastSubLayer = g.MaxSubLayers - 1;
        // Without ordering info only the last sub-layer carries its three values. With it, every
        // sub-layer from 0 does.
        for (var j = orderingInfo == 1 ? 0 : lastSubLayer; j <= lastSubLayer; j++)
            if (r.Ue() == null || r.Ue() == null || r.Ue() == null)
                return null;
        // Skips the six ue(v) coding-block and transform-size fields.
        for (var i = 0; i < 6; i++)
            if (r.Ue() == null)
                return null;
        if (r.Bit() is not { } scalingEnabled)
            return null;
        if (scalingEnabled == 1)
        {
            if (r.Bit() is not { } spsScaling)
                return null;
            if (spsScaling == 1 && !SkipScalingListData(ref r))
                return null;
        }
        // The first bit skipped here is the AMP flag; the second is the SAO flag.
        if (r.Bit() == null || r.Bit() is not { } sao)
            return null;
        info.Sao = sao == 1;

        // PPS reading starts after the two-byte HEVC NAL unit header.
        var r2 = new BitReader(Rbsp(pps, 2, 4096));
        // Reads the PPS fields in order up to the cu_qp_delta flag, keeping only
        // output_flag_present, num_extra_slice_header_bits, transform skip and cu_qp_delta.
        if (r2.Ue() == null || r2.Ue() == null || r2.Bit() == null ||
            r2.Bit() is not { } outputFlag || r2.Bits(3) is not { } extraBits || r2.Bit() == null || r2.Bit() == null ||
            r2.Ue() == null || r2.Ue() == null || r2.Se() == null || r2.Bit() == null ||
            r2.Bit() is not { } transformSkip || r2.Bit() is not { } cuQpDelta)
            return null;
        info.OutputFlag = outputFlag == 1;
        info.ExtraBits = extraBits;
        if (cuQpDelta == 1 && r2.Ue() == null)
            return null;
        if (r2.Se() == null || r2.Se() == null || r2.Bit() is not { } sliceChromaQpFlag ||
            r2.Bit() == null || r2.Bit() == null || r2.Bit() == null ||
            r2.Bit() is not { } tilesEnabled || r2.Bit() is not { } wavefront)
            return null;
        info.SliceChromaQp = sliceChromaQpFlag == 1;
        info.Tiles = tilesEnabled == 1;
        info.Wavefront = wavefront == 1;
        if (tilesEnabled == 1)
        {
            // The tile counts are stored minus one, so the explicit width and height loops read
            // that many entries.
            if (r2.Ue() is not { } columns || r2.Ue() is not { } rows ||
                r2.Bit() is not { } uniform)
                return null;
            // Tile grids of 64 or more columns or rows are rejected as malformed.
            if (columns >= 64 || rows >= 64)
                return null;
            if (uniform == 0)
            {
                for (var i = 0; i < columns; i++)
                    if (r2.Ue() == null)
                        return null;
                for (var i = 0; i < rows; i++)
                    if (r2.Ue() == null)
                        return null;
            }
            if (r2.Bit() == null)
                return null;
        }
        if (r2.Bit() is not { } loop || r2.Bit() is not { } deblockControl)
            return null;
        info.LoopFilterAcrossSlices = loop == 1;
        if (deblockControl == 1)
        {
            if (r2.Bit() is not { } override_ || r2.Bit() is not { } disabled)
                return null;
            info.DeblockOverride = override_ == 1;
            info.PpsDeblockDisabled = disabled == 1;
            // Beta and tc offsets are present only when the PPS does not disable deblocking.
            if (disabled == 0 && (r2.Se() == null || r2.Se() == null))
                return null;
        }
        if (r2.Bit() is not { } scaling)
            return null;
        if (scaling == 1 && !SkipScalingListData(ref r2))
            return null;
        if (r2.Bit() == null || r2.Ue() == null ||
            r2.Bit() is not { } headerExtension || r2.Bit() is not { } extension)
            return null;
        // PPS units that announce slice header extensions are rejected.
        if (headerExtension != 0)
            return null;
        if (extension == 1)
        {
            // Multilayer, 3D and SCC extensions are rejected. Only the range extension is parsed
            // further.
            if (r2.Bit() is not { } rangeExtension || r2.Bit() is not { } multilayer ||
                r2.Bit() is not { } threeD || r2.Bit() is not { } scc || r2.Bits(4) is null ||
                multilayer != 0 || threeD != 0 || scc != 0)
                return null;
            if (rangeExtension == 1)
            {
                // The transform-skip block size is present only when transform skip is enabled.
                // The two bits that follow are cross-component prediction and the chroma QP offset
                // list flag.
                if (transformSkip == 1 && r2.Ue() == null)
                    return null;
                if (r2.Bit() == null || r2.Bit() is not { } chromaQpList)
                    return null;
                info.ChromaQpList = chromaQpList == 1;
            }
        }
        return info;
    }

    #endregion
}
