/*
 * Scans raw byte ranges with no index and sorts the bytes into length-prefixed H.264 or HEVC
 * access units, AAC frames, and fixed-layout blocks (uncompressed sound or metadata) described by
 * a layout model. Scan walks each range and at every position tries, in order, a video run, a
 * strict block and an audio run, and otherwise moves on one byte and counts it as skipped. Each
 * candidate is judged partly by what follows it, so the video, block and audio recognisers call
 * each other. Committed runs become chunks that record how many audio packets each track had
 * before them, and ChunkTimes turns those counts into seconds. Commit also raises largestFrame,
 * which widens the NAL length limit that later reads use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Priderel.Core;

public static partial class ForeignRepair
{
    internal readonly partial record struct AudioPacket(long Offset, long Length);
    /// <summary>
    /// First indexes into Frames, Count is the number of frames from that index, and AudioBefore
    /// holds each audio track's packet count at the moment the chunk was committed.
    /// </summary>
    internal readonly record struct VideoChunk(int First, int Count, int[] AudioBefore);

    /// <summary>One NAL unit as the scanner reads its header; Total counts its length prefix too.</summary>
    internal sealed class Nal
    {
        /// <summary>
        /// For H.264, FirstMb is first_mb_in_slice; for HEVC it is 0 when the
        /// first-slice-in-picture flag is set and 1 otherwise.
        /// </summary>
        public int Type, FirstMb;
        /// <summary>
        /// StartsAU marks non-slice units that open a new access unit, so VideoRun closes the
        /// current frame when it meets one.
        /// </summary>
        public bool Vcl, Key, FirstInPic, StartsAU, ParamSet;
        public long Total;
    }

    /// <summary>Consecutive access units: the frames, where the run ends, how many NAL units it
    /// holds and the parameter sets among them.</summary>
    internal sealed record Run(List<VideoFrame> Frames, long End, int Nals, List<(int Type, long Pos, long Len)> Params);

    internal sealed unsafe partial class Scanner
    {
        /// <summary>
        /// Every position passed to the methods below is a byte offset from this pointer.
        /// </summary>
        private readonly byte* d;
        private readonly Codec codec;
        /// <summary>
        /// Size in bytes of the big-endian length prefix in front of each NAL unit.
        /// </summary>
        private readonly int lenSize;
        /// <summary>
        /// When non-empty, slices that name a parameter set id outside this set are rejected; when
        /// empty, the check is off.
        /// </summary>
        private readonly HashSet<int> ppsIds;
        /// <summary>
        /// Maps the element id reported by each track's parser to the indices of all tracks sharing
        /// it; Scan splits an audio run across such a list.
        /// </summary>
        private readonly Dictionary<int, List<int>> groups = new();
        public readonly AacFrameParser[] Sizers;
        public readonly AudioTrackRef[] AudioRefs;
        /// <summary>
        /// Largest committed frame length so far; MaxNal grows with it.
        /// </summary>
        private long largestFrame;
        public readonly List<AudioPacket>[] Packets;
        public readonly List<VideoFrame> Frames = new();
        public readonly List<VideoChunk> Chunks = new();
        public readonly ParamSets Inband = new();
        public readonly SortedDictionary<int, List<AudioPacket>> Pcm = new();
        public readonly List<int> PcmFrameMarks = new();
        public long Skipped;
        private readonly LayoutModel? model;
        public long MetadataBytes;
        /// <summary>
        /// Value of Skipped at the last Account call, so the next call sees only newly skipped
        /// bytes.
        /// </summary>
        private long accounted;
        /// <summary>The longest stretch between two read items that nothing was read from.</summary>
        public (long Pos, long Length) LongestGap;

        /// <summary>Where the reference's sound of a block kind lies: in chunks of its own, or within
        /// the video stream.</summary>
        public enum Layout { Chunks, Embedded }

        /// <summary>
        /// Eight times the largest frame, kept within 4 MiB to 12 MiB: before any commit it is 4
        /// MiB, and a 1 MiB frame raises it to 8 MiB.
        /// </summary>
        private long MaxNal => Math.Min(12L << 20, Math.Max(4L << 20, largestFrame * 8));

        public Scanner(byte* d, Codec codec, int lenSize, HashSet<int> ppsIds, IReadOnlyList<AudioTrackRef> audio, LayoutModel? model = null)
        {
            this.d = d;
            this.codec = codec;
            this.lenSize = lenSize;
            this.ppsIds = ppsIds;
            this.model = model;
            AudioRefs = audio.ToArray();
            // Index k means the same track in AudioRefs, Sizers and Packets.
            Sizers = audio.Select(a => a.NewParser()).ToArray();
            for (int k = 0; k < Sizers.Length; k++)
            {
                if (!groups.TryGetValue(Sizers[k].Element, out var l)) groups[Sizers[k].Element] = l = new();
                l.Add(k);
            }
            Packets = Enumerable.Range(0, Sizers.Length).Select(_ => new List<AudioPacket>()).ToArray();
        }

        /// <summary>
        /// Reads the NAL unit at p and checks that its header and first slice fields look valid; it
        /// returns null for anything implausible, which lets callers probe any offset.
        /// </summary>
        public Nal? NalAt(long p, long end)
        {
            if (p + lenSize + 1 > end) return null;
            long len = 0;
            // Big-endian length: with lenSize 4, the bytes 00 00 01 F4 give len 500 and Total 504.
            for (int i = 0; i < lenSize; i++) len = (len << 8) | d[p + i];
            long h = p + lenSize;
            if (len < 1 || len > MaxNal || h + len > end) return null;
            long t = lenSize + len;
            if (codec == Codec.H264)
            {
                byte h0 = d[h];
                // The forbidden zero bit must be clear.
                if ((h0 & 0x80) != 0) return null;
                int r = (h0 >> 5) & 3, ty = h0 & 31;
                switch (ty)
                {
                    case 1 or 5:
                    {
                        // An IDR slice with nal_ref_idc 0 is rejected.
                        if (len < 2 || ty == 5 && r == 0) return null;
                        BitReader br = new(Rbsp(d + h + 1, len - 1, 16));
                        // Parses first_mb_in_slice, slice_type (0 to 9) and the parameter set id
                        // (at most 255).
                        if (br.Ue() is not { } mb1 || br.Ue() is not { } st || st > 9 || br.Ue() is not { } pps || pps > 255) return null;
                        if (ppsIds.Count > 0 && !ppsIds.Contains(pps)) return null;
                        // An IDR slice must be slice type 2, 4, 7 or 9.
                        if (ty == 5 && st is not (2 or 4 or 7 or 9)) return null;
                        return new Nal { Type = ty, Vcl = true, FirstMb = mb1, Key = ty == 5, FirstInPic = mb1 == 0, Total = t };
                    }
                    case 6 or 9:
                        // Types 6 and 9 are only taken with nal_ref_idc 0, and types 7 and 8 only
                        // with it non-zero.
                        return r != 0 ? null : new Nal { Type = ty, StartsAU = true, Total = t };
                    case 7 or 8:
                        return r == 0 || len < 2 ? null : new Nal { Type = ty, StartsAU = true, ParamSet = true, Total = t };
                    default:
                        return null;
                }
            }
            if (len < 2) return null;
            byte a = d[h], b = d[h + 1];
            // The two-byte HEVC header must have the forbidden bit clear, layer id 0 and temporal
            // id plus one of at least 1.
            if ((a & 0x80) != 0 || (a & 1) != 0 || (b >> 3) != 0 || (b & 7) < 1) return null;
            int ty2 = (a >> 1) & 63, tid = (b & 7) - 1;
            switch (ty2)
            {
                case >= 0 and <= 9:
                case >= 16 and <= 21:
                {
                    // Types 16 to 21 are key slices and must have temporal id 0.
                    if (len < 3 || ty2 is >= 16 and <= 21 && tid != 0) return null;
                    BitReader br = new(Rbsp(d + h + 2, len - 2, 16));
                    if (br.Bit() is not { } first) return null;
                    // Key slices carry one extra flag before the parameter set id, which is read
                    // past here.
                    if (ty2 >= 16 && br.Bit() is null) return null;
                    if (br.Ue() is not { } pps || pps > 63) return null;
                    if (ppsIds.Count > 0 && !ppsIds.Contains(pps)) return null;
                    return new Nal { Type = ty2, Vcl = true, FirstMb = first == 1 ? 0 : 1, Key = ty2 >= 16, FirstInPic = first == 1, Total = t };
                }
                case 32 or 33 or 34:
                    return tid != 0 ? null : new Nal { Type = ty2, StartsAU = true, ParamSet = true, Total = t };
                // Types 35 and 39 open an access unit, while type 40 is accepted without opening
                // one, so it stays in the current frame.
                case 35 or 39:
                    return new Nal { Type = ty2, StartsAU = true, Total = t };
                case 40:
                    return new Nal { Type = ty2, Total = t };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads NAL units one after another from p0 and groups them into frames. A frame closes
        /// once it holds a slice and a unit arrives that opens an access unit or starts a new
        /// picture. The loop stops at the first unreadable unit or implausible slice, and the run
        /// ends at the last complete frame.
        /// </summary>
        public Run? VideoRun(long p0, long end)
        {
            long p = p0, start = -1, largestSlice = 0;
            int n = 0, n0 = 0, firstMb = -1;
            bool begun = false, key = false;
            List<VideoFrame> fr = new();
            List<(int type, long p, long len)> ps = new();
            for (; p < end; )
            {
                if (NalAt(p, end) is not { } nal) break;
                if (start < 0)
                {
                    // The first unit must be able to open an access unit, or there is no run here.
                    if (!nal.StartsAU && !(nal.Vcl && nal.FirstInPic)) return null;
                    start = p;
                }
                else if (begun && (nal.StartsAU || nal.Vcl && nal.FirstInPic))
                {
                    fr.Add(new VideoFrame(start, p - start, key)); start = p; begun = key = false; n0 = 0;
                    firstMb = -1; largestSlice = 0;
                }
                if (nal.Vcl)
                {
                    // The run stops on a slice before any first-in-picture slice, on an H.264
                    // slice whose first macroblock does not increase, or on a slice larger than
                    // twice the largest so far plus 64 KiB (largest 10000 allows up to 85536
                    // bytes).
                    if (!begun && !nal.FirstInPic || begun && (codec == Codec.H264 && nal.FirstMb <= firstMb || nal.Total > 2 * largestSlice + 65536)) break;
                    firstMb = nal.FirstMb;
                    largestSlice = Math.Max(largestSlice, nal.Total);
                    begun = true;
                    key |= nal.Key;
                }
                else if (!begun && ++n0 > 16) break;
                if (nal.ParamSet) ps.Add((nal.Type, p + lenSize, nal.Total - lenSize));
                p += nal.Total;
                n++;
            }
            if (start >= 0 && begun) fr.Add(new VideoFrame(start, p - start, key));
            else if (start >= 0) p = start;
            return fr.Count == 0 ? null : new Run(fr, p, n, ps);
        }

        /// <summary>
        /// A run with one NAL unit is only trusted when the range ends there or another NAL unit,
        /// block or audio frame follows it.
        /// </summary>
        public bool Accept(Run r, long end) =>
            r.Nals >= 2 || r.End >= end || NalAt(r.End, end) is not null ||
            Block(r.End, end, false) is not null || AudioFrameStarts(r.End, end);

        private long? GpmfLength(long p, long end)
        {
            if (p + 8 > end || d[p] != 'D' || d[p + 1] != 'E' || d[p + 2] != 'V' || d[p + 3] != 'C') return null;
            // Byte 5 gives the sample size and bytes 6 to 7 the big-endian repeat count, rounded
            // up to a multiple of 4: size 4 and repeat 3 give 12, so the chunk is 20 bytes.
            long l = (d[p + 5] * ((d[p + 6] << 8) | d[p + 7]) + 3) & ~3L;
            return p + 8 + l > end ? null : 8 + l;
        }

        /// <summary>
        /// A chunk of one of the reference's other tracks (uncompressed sound, metadata) at p: the
        /// index of its kind and its length. The kind's prefix must match, and the length is one the
        /// reference uses (a GPMF metadata chunk states its own). Strict also wants something
        /// recognisable after it, and only then is a kind without a prefix taken.
        /// </summary>
        public (int Kind, long Length)? Block(long p, long end, bool strict)
        {
            if (model == null) return null;
            for (int k = 0; k < model.Blocks.Count; k++)
            {
                var b = model.Blocks[k];
                if (b.Prefix.Length == 0 && !strict || p + b.Prefix.Length > end) continue;
                int i = 0;
                while (i < b.Prefix.Length && d[p + i] == b.Prefix[i]) i++;
                if (i < b.Prefix.Length) continue;
                // The first candidate length that fits, and in strict mode lands on something
                // recognisable, wins in list order.
                IEnumerable<long> lengths = b.Format == "gpmd" && GpmfLength(p, end) is { } g ? [g] : b.Lengths;
                foreach (var len in lengths)
                    if (len > 0 && p + len <= end && (!strict || LandsWell(p + len, end)))
                        return (k, len);
            }
            return null;
        }

        /// <summary>
        /// Settles the bytes skipped since the last read item, which end at pos. A stretch at the end
        /// of a range (final) is the cut-off tail and is not taken as a gap.
        /// </summary>
        public void Account(long pos, bool final)
        {
            // Bytes skipped since the last call are taken as one stretch ending at pos: Skipped
            // rising from 100 to 130 at pos 5000 gives the gap (4970, 30).
            long gap = Skipped - accounted;
            accounted = Skipped;
            if (!final && gap > LongestGap.Length) LongestGap = (pos - gap, gap);
        }

        /// <summary>
        /// When video chunk <paramref name="chunk"/> starts (Chunks.Count: where the last one ends),
        /// in seconds of the sound of track <paramref name="anchor"/> read before it; null without
        /// an anchor.
        /// </summary>
        public double? ChunkTimes(int chunk, int? anchor)
        {
            if (anchor is not { } a) return null;
            int before = chunk < Chunks.Count ? Chunks[chunk].AudioBefore[a] : Packets[a].Count;
            // For example, 470 packets × 1024 frames per packet / 48000 Hz ≈ 10.03 seconds.
            return (double)before * AudioRefs[a].FramesPerPacket / AudioRefs[a].SampleRate;
        }

        /// <summary>
        /// What may follow an item: the range end, an accepted video run, a block, or, when audio
        /// is true, an audio frame start.
        /// </summary>
        private bool LandsWell(long p, long end, bool audio = true) =>
            p >= end || VideoRun(p, end) is { } r && Accept(r, end) ||
            Block(p, end, false) is not null ||
            audio && AudioFrameStarts(p, end);

        private List<int>? Group(int e, long p, long end)
        {
            // The element id comes from the top three bits of the first byte.
            if (groups.TryGetValue(e, out var g)) return g;
            // Ids 4 and 6, when no track reports them, fall back to the only group, or else to the
            // first group in track order whose parser decodes the bytes.
            if (e is not (4 or 6)) return null;
            if (groups.Count == 1) return groups.Values.First();
            foreach (var c in groups.Values.OrderBy(x => x[0]))
            {
                var z = Sizers[c[0]];
                if (z.Decodes(d + p, Math.Min(z.MaxLength, end - p))) return c;
            }
            return null;
        }

        public bool AudioFrameStarts(long p, long end)
        {
            if (p >= end || Group(d[p] >> 5, p, end) is not { } c) return false;
            var z = Sizers[c[0]];
            return z.Decodes(d + p, Math.Min(z.MaxLength, end - p));
        }

        /// <summary>
        /// Sizes frames with the parser of the group's first track and returns the group, the
        /// packets and the end position.
        /// </summary>
        private (List<int> c, List<AudioPacket> v, long e)? AudioRun(long p0, long end)
        {
            if (p0 >= end || Group(d[p0] >> 5, p0, end) is not { } c) return null;
            var z = Sizers[c[0]];
            long p = p0;
            List<AudioPacket> v = new();
            while (p < end)
            {
                if (v.Count > 0)
                {
                    int e = d[p] >> 5;
                    if (e != z.Element && e is not (4 or 6)) break;
                    // After the first frame, a video run or block start ends the audio run, so the
                    // audio run does not take in bytes that belong to them.
                    if (VideoRun(p, end) is { } vr && Accept(vr, end)) break;
                    if (Block(p, end, false) is not null) break;
                }
                if (z.FrameLength(d + p, end - p) is not { } len) break;
                v.Add(new(p, len));
                p += len;
            }
            if (v.Count == 0) return null;
            return (c, v, p);
        }

        public void Scan(IReadOnlyList<(long Pos, long End)> ranges, bool videoOnly = false, int? stopAfterFrames = null, Action<double>? progress = null, Func<bool>? cancelled = null)
        {
            // At least 1, so the progress ratio never divides by zero on empty ranges.
            var total = Math.Max(1, ranges.Sum(r => r.End - r.Pos));
            long doneBytes = 0;
            foreach (var (pos0, end0) in ranges)
            {
                long pos = pos0, mark = pos0;
                var skipRun = 0L;
                var pcmKind = model is { Contiguous: true } ? model.Blocks.FindIndex(b => b.Layout == Layout.Embedded) : (int?)null;
                if (pcmKind < 0) pcmKind = null;
                var pcmBpf = pcmKind is { } pk && model!.Blocks[pk].PcmTrack is { } pt ? model.Tracks[pt].PcmBytesPerFrame : 0;
                try
                {
                    while (pos < end0)
                    {
                        // Returning here skips the final Account in the finally block, because the
                        // frame count has reached the limit.
                        if (stopAfterFrames is { } stop && Frames.Count >= stop) return;
                        // Reports progress and checks for cancellation about every 4 MiB.
                        if (pos - mark > 4L << 20)
                        {
                            progress?.Invoke((double)(doneBytes + pos - pos0) / total);
                            mark = pos;
                            if (cancelled?.Invoke() == true) throw new OperationCanceledException();
                        }
                        if (VideoRun(pos, end0) is { } r && Accept(r, end0))
                        {
                            Account(pos, false);
                            Commit(r);
                            pos = r.End;
                            skipRun = 0;
                        }
                        else if (!videoOnly && Block(pos, end0, true) is { } blk)
                        {
                            Account(pos, false);
                            // Blocks tied to a PCM track are kept by kind, together with the frame
                            // count at that point; other blocks only add to MetadataBytes.
                            if (model!.Blocks[blk.Item1].PcmTrack is not null)
                            {
                                if (!Pcm.TryGetValue(blk.Item1, out var cb)) Pcm[blk.Item1] = cb = new();
                                cb.Add(new(pos, blk.Item2));
                                PcmFrameMarks.Add(Frames.Count);
                            }
                            else MetadataBytes += blk.Item2;
                            pos += blk.Item2;
                            skipRun = 0;
                        }
                        else if (!videoOnly && (model is { Contiguous: true } ? skipRun == 0 : skipRun < 4096) && AudioRun(pos, end0) is var (ac, av, ae))
                        {
                            int n = ac.Count, v = av.Count;
                            // Splits v packets into n consecutive slices in track order, and the
                            // first v % n tracks get one extra: 7 packets over 3 tracks gives 3, 2
                            // and 2.
                            for (int i = 0, k = 0; i < n; k += v / n + (i < v % n ? 1 : 0), i++)
                                Packets[ac[i]].AddRange(av.GetRange(k, v / n + (i < v % n ? 1 : 0)));
                            pos = ae;
                            skipRun = 0;
                        }
                        else
                        {
                            // Nothing was recognised here, so the scan advances one byte.
                            pos++;
                            Skipped++;
                            skipRun++;
                        }
                    }
                }
                finally
                {
                    // The tail of the range is settled as final unless the frame limit was
                    // reached.
                    if (stopAfterFrames is not { } s || Frames.Count < s) Account(end0, true);
                }
                doneBytes += end0 - pos0;
            }
            progress?.Invoke(1.0);
        }

        /// <summary>
        /// Adds a run's frames as one chunk, snapshotting each track's packet count first so the
        /// chunk knows how much sound precedes it. Only the first parameter set of each type is
        /// kept, cut to 64 KiB.
        /// </summary>
        private void Commit(Run v)
        {
            foreach (var f in v.Frames) largestFrame = Math.Max(largestFrame, f.Length);
            Chunks.Add(new(Frames.Count, v.Frames.Count, Packets.Select(x => x.Count).ToArray()));
            Frames.AddRange(v.Frames);
            foreach (var (t, q, len) in v.Params)
            {
                byte[] b = new ReadOnlySpan<byte>(d + q, (int)Math.Min(len, 65536)).ToArray();
                switch (codec, t)
                {
                    case (Codec.H264, 7): if (Inband.Sps.Count == 0) Inband.Sps.Add(b); break;
                    case (Codec.H264, 8): if (Inband.Pps.Count == 0) Inband.Pps.Add(b); break;
                    case (Codec.Hevc, 32): if (Inband.Vps.Count == 0) Inband.Vps.Add(b); break;
                    case (Codec.Hevc, 33): if (Inband.Sps.Count == 0) Inband.Sps.Add(b); break;
                    case (Codec.Hevc, 34): if (Inband.Pps.Count == 0) Inband.Pps.Add(b); break;
                }
            }
        }
    }
}
