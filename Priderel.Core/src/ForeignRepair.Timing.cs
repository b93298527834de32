/*
 * Supports repair of MP4/MOV files by recovering frame order, frame timing and box positions.
 * PictureOrder reads the first SPS (and, for HEVC, the first PPS), then each frame's first slice
 * header, to compute picture order counts. AcrossIdrs makes those counts rise across IDR segments,
 * and the result is returned only when some frame is shown out of decode order. FrameTimes gives
 * each frame a timestamp in seconds. Outer and Research walk top-level boxes through the stream
 * and reusable header buffer shared in RunState, and Boxes and Desc pull an esds payload out of an
 * audio sample entry and step through its descriptors with the cursor kept in Track.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Priderel.Core;

public static partial class ForeignRepair
{
    /// <summary>
    /// Ordinal comparison makes matching case-sensitive, so the upper-case "PICT" matches only in
    /// that exact case.
    /// </summary>
    private static readonly HashSet<string> KnownBoxes = new(StringComparer.Ordinal)
    {
        "ftyp", "wide", "free", "skip", "mdat", "moov", "moof", "mfra", "uuid",
        "pdin", "meta", "sidx", "styp", "pnot", "junk", "PICT", "prfl", "ssix", "emsg",
    };

    /// <summary>
    /// AAC sampling-frequency-index table: index 0 is 96000 Hz and index 12 is 7350 Hz.
    /// </summary>
    private static readonly int[] AacRates =
    {
        96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350,
    };

    public static readonly string[] RescuedSuffixes = { "(päästetud)", "(rescued)" };
    private static readonly string[] VideoFormats = { "avc1", "avc3", "hvc1", "hev1" };
    private static readonly string[] PcmFormats = { "twos", "sowt", "lpcm", "in24", "in32", "raw ", "fl32", "fl64", "ipcm" };

    private static readonly double[] CommonRates =
    {
        23.976023976023978, 24, 25, 29.97002997002997, 30, 48, 50, 59.94005994005994, 60, 100, 119.88011988011988, 120, 240,
    };

    /// <summary>
    /// H.264 profile_idc values whose SPS carries chroma_format_idc, bit depths, transform bypass
    /// and the scaling-matrix flag before log2_max_frame_num.
    /// </summary>
    internal static readonly int[] HighProfiles = { 100, 110, 122, 244, 44, 83, 86, 118, 128, 138, 139, 134, 135 };

    /// <summary>
    /// Returns one POC per frame in decode order, rebased across IDRs. It returns null when
    /// parameter sets are missing, the SPS uses scaling matrices or a pic_order_cnt_type other than
    /// 0, any slice header can't be read, or the counts never decrease. d must address the whole
    /// file, since frame offsets are used as absolute positions into it.
    /// </summary>
    internal static unsafe int[]? PictureOrder(byte* d, IReadOnlyList<VideoFrame> frames, ParamSets ps, Codec codec)
    {
        if (ps.Sps.Count == 0 || ps.Pps.Count == 0)
        {
            return null;
        }
        // Only the first SPS and PPS are consulted, even when the track carries more.
        byte[] sps = ps.Sps[0];
        byte[] pps = ps.Pps[0];

        (long Pos, long Len)? Vcl(VideoFrame f)
        {
            // Finds the first slice NAL in a frame and returns its absolute start and length.
            // H.264 types 1 and 5 are non-IDR and IDR slices, and HEVC types 0–9 and 16–21 are the
            // VCL slice types.
            long frameStart = f.Offset;
            // Each step reads one length prefix and jumps over that NAL, so the walk goes on to the
            // frame's end: an encoder's SEI ahead of the slice is passed over.
            long end = f.Length;
            for (int pos = 0; pos + ps.NalLengthSize <= end;)
            {
                int nalLength = 0;
                for (int jj = 0; jj < ps.NalLengthSize; jj++)
                {
                    nalLength = (nalLength << 8) | d[frameStart + pos + jj];
                }
                pos += ps.NalLengthSize;
                // nalLength <= 0 also catches a 4-byte length whose top bit wraps the int negative.
                if (nalLength <= 0 || pos + nalLength > f.Length)
                {
                    // A length running past the frame end rejects the frame rather than reading
                    // outside it.
                    return null;
                }
                long nalStart = frameStart + pos;
                if (codec == Codec.H264 ? (d[nalStart] & 0x1F) is 1 or 5 : (d[nalStart] >> 1 & 0x3F) is <= 9 or (>= 16 and <= 21))
                {
                    return (nalStart, nalLength);
                }
                pos += nalLength;
            }
            return null;
        }

        List<int> pocs = new(frames.Count);
        List<bool> idrs;

        if (codec == Codec.H264)
        {
            // The start offset 1 passes over the one-byte H.264 NAL header; the HEVC path below
            // uses 2 for its two-byte header.
            var spsBits = new BitReader(Rbsp(sps, 1, 256));
            // profile_idc is read first, then 16 bits of constraint flags and level_idc, then
            // seq_parameter_set_id; any read yielding null aborts.
            if (spsBits.Bits(8) is not int profile || spsBits.Bits(16) is null || spsBits.Ue() is not int spsId)
            {
                return null;
            }
            int separateColourPlane = 0;
            if (Array.IndexOf(HighProfiles, profile) >= 0)
            {
                if (spsBits.Ue() is not int chromaFormat)
                {
                    return null;
                }
                // separate_colour_plane_flag is present only when chroma_format_idc is 3.
                if (chromaFormat == 3 && spsBits.Bit() is int colourPlaneFlag)
                {
                    separateColourPlane = colourPlaneFlag;
                }
                // These reads cover bit_depth_luma, bit_depth_chroma, the transform-bypass flag
                // and seq_scaling_matrix_present_flag.
                if (spsBits.Ue() is null || spsBits.Ue() is null || spsBits.Bit() is not int transformBypass || spsBits.Bit() is not int scalingMatrix)
                {
                    return null;
                }
                // Scaling lists would have to be parsed to reach the later fields, so such streams
                // are given up on.
                if (scalingMatrix == 1)
                {
                    return null;
                }
            }
            if (spsBits.Ue() is not int log2MaxFrameNumMinus4 || spsBits.Ue() is not int pocType)
            {
                return null;
            }
            // Only POC type 0 sends explicit POC LSBs in each slice header, which is all this
            // computation handles.
            if (pocType != 0)
            {
                return null;
            }
            // These reads cover log2_max_pic_order_cnt_lsb_minus4, max_num_ref_frames, the gaps
            // flag, the width and height in macroblocks, and frame_mbs_only_flag.
            if (spsBits.Ue() is not int log2MaxPocLsbMinus4 || spsBits.Ue() is null || spsBits.Bit() is null || spsBits.Ue() is null || spsBits.Ue() is null || spsBits.Bit() is not int frameMbsOnly)
            {
                return null;
            }
            // frameNumBits is the frame_num width, pocLsbBits the POC LSB width, maxPocLsb the LSB
            // range; prevPocMsb and prevPocLsb hold the previous reference picture's MSB and LSB.
            int frameNumBits = log2MaxFrameNumMinus4 + 4, pocLsbBits = log2MaxPocLsbMinus4 + 4, maxPocLsb = 1 << pocLsbBits, prevPocMsb = 0, prevPocLsb = 0;
            foreach (var f in frames)
            {
                if (Vcl(f) is not (long nalAt, long nalLen))
                {
                    return null;
                }
                // nal_ref_idc sits in bits 5–6 of the NAL header byte.
                bool idr = (d[nalAt] & 0x1F) == 5, isReference = (d[nalAt] >> 5 & 3) != 0;
                var slice = new BitReader(Rbsp(d + nalAt + 1, nalLen - 1, 40));
                // These three reads are first_mb_in_slice, slice_type and pic_parameter_set_id.
                if (slice.Ue() is null || slice.Ue() is null || slice.Ue() is null)
                {
                    return null;
                }
                if (separateColourPlane == 1)
                {
                    // colour_plane_id takes two bits.
                    slice.Bits(2);
                }
                if (slice.Bits(frameNumBits) is null)
                {
                    return null;
                }
                // field_pic_flag is present only when frame_mbs_only_flag is 0; bottom_field_flag
                // follows it when it is set.
                if (frameMbsOnly == 0 && slice.Bit() is int fieldPic && fieldPic == 1)
                {
                    slice.Bit();
                }
                // idr_pic_id is present only in IDR slices.
                if (idr && slice.Ue() is null)
                {
                    return null;
                }
                if (slice.Bits(pocLsbBits) is not int pocLsb)
                {
                    return null;
                }
                if (idr)
                {
                    prevPocMsb = 0; prevPocLsb = 0;
                }
                int pocMsb = prevPocMsb;
                // MSB wrap per the H.264 rule: with maxPocLsb = 16, previous LSB 14 and new LSB 1
                // differ by 13 ≥ 8, so the MSB rises by 16 and the POC is 17.
                if (pocLsb < prevPocLsb && prevPocLsb - pocLsb >= maxPocLsb / 2)
                {
                    pocMsb = prevPocMsb + maxPocLsb;
                }
                else if (pocLsb > prevPocLsb && pocLsb - prevPocLsb > maxPocLsb / 2)
                {
                    // This is the downward wrap: with maxPocLsb = 16, previous LSB 2 and new LSB
                    // 14 differ by 12 > 8, so the MSB drops by 16 and the POC is −2.
                    pocMsb = prevPocMsb - maxPocLsb;
                }
                pocs.Add(pocMsb + pocLsb);
                // Only pictures with nal_ref_idc != 0 become the base for the next POC;
                // non-reference pictures leave prevPocMsb and prevPocLsb alone.
                if (isReference)
                {
                    prevPocMsb = pocMsb; prevPocLsb = pocLsb;
                }
            }
            // For H.264 the IDR split points come from each frame's Key flag rather than from the
            // NAL type.
            idrs = frames.Select(static f => f.Key).ToList();
        }
        else
        {
            // These reads cover sps_video_parameter_set_id, max_sub_layers_minus1 and the
            // temporal-id-nesting flag; the 88 and 8 bits skipped next are the general profile and
            // level.
            var spsBits = new BitReader(Rbsp(sps, 2, 256));
            if (spsBits.Bits(4) is null || spsBits.Bits(3) is not int maxSubLayersMinus1 || spsBits.Bit() is null)
            {
                return null;
            }
            if (spsBits.Bits(88) is null || spsBits.Bits(8) is null)
            {
                return null;
            }
            List<int> profilePresent = new(), levelPresent = new();
            for (int i = 0; i < maxSubLayersMinus1; i++)
            {
                profilePresent.Add(spsBits.Bit() ?? 0);
                levelPresent.Add(spsBits.Bit() ?? 0);
            }
            if (maxSubLayersMinus1 > 0)
            {
                // When sub-layers exist, two reserved bits pad each index from maxSubLayersMinus1
                // up to 8.
                for (int i = maxSubLayersMinus1; i < 8; i++) { spsBits.Bits(2); }
            }
            for (int i = 0; i < maxSubLayersMinus1; i++)
            {
                if (profilePresent[i] == 1)
                {
                    spsBits.Bits(88);
                }
                if (levelPresent[i] == 1)
                {
                    spsBits.Bits(8);
                }
            }
            // These reads are sps_seq_parameter_set_id and chroma_format_idc.
            if (spsBits.Ue() is not int spsId || spsBits.Ue() is not int chromaFormat)
            {
                return null;
            }
            int separateColourPlane = 0;
            if (chromaFormat == 3 && spsBits.Bit() is int colourPlaneFlag)
            {
                separateColourPlane = colourPlaneFlag;
            }
            // These reads are the picture width, the picture height and conformance_window_flag;
            // the four offsets behind the flag are skipped.
            if (spsBits.Ue() is null || spsBits.Ue() is null || spsBits.Bit() is not int conformanceWindow)
            {
                return null;
            }
            if (conformanceWindow == 1)
            {
                for (int i = 0; i < 4; i++)
                {
                    spsBits.Ue();
                }
            }
            // These reads are the luma and chroma bit depths and
            // log2_max_pic_order_cnt_lsb_minus4.
            if (spsBits.Ue() is null || spsBits.Ue() is null || spsBits.Ue() is not int log2MaxPocLsbMinus4)
            {
                return null;
            }
            var ppsBits = new BitReader(Rbsp(pps, 2, 64));
            // PPS fields read here: pps id, sps id, the dependent-slices flag,
            // output_flag_present_flag and num_extra_slice_header_bits.
            if (ppsBits.Ue() is null || ppsBits.Ue() is null || ppsBits.Bit() is not int dependentSlices || ppsBits.Bit() is not int outputFlagPresent || ppsBits.Bits(3) is not int extraSliceHeaderBits)
            {
                return null;
            }
            int pocLsbBits = log2MaxPocLsbMinus4 + 4, maxPocLsb = 1 << pocLsbBits, prevPocMsb = 0, prevPocLsb = 0;
            idrs = new List<bool>();
            foreach (var f in frames)
            {
                if (Vcl(f) is not (long nalAt, long nalLen))
                {
                    return null;
                }
                // type is nal_unit_type, and layer holds nuh_temporal_id_plus1 minus 1.
                int type = d[nalAt] >> 1 & 0x3F, layer = (d[nalAt + 1] & 7) - 1;
                // Types 19 and 20 are IDR_W_RADL and IDR_N_LP.
                idrs.Add(type is 19 or 20);
                var slice = new BitReader(Rbsp(d + nalAt + 2, nalLen - 2, 40));
                // Only a picture's first slice segment is accepted, which is why
                // dependent_slice_segment_flag never has to be read.
                if (slice.Bit() is not 1)
                {
                    return null;
                }
                // no_output_of_prior_pics_flag is present for IRAP types 16 and up.
                if (type >= 16) { slice.Bit(); }
                if (slice.Ue() is null) { return null; }
                if (extraSliceHeaderBits > 0) { slice.Bits(extraSliceHeaderBits); }
                if (slice.Ue() is null) { return null; }
                if (outputFlagPresent == 1) { slice.Bit(); }
                if (separateColourPlane == 1) { slice.Bits(2); }
                // IDR slices carry no POC LSB, so their POC is 0 and the MSB/LSB history restarts.
                if (type is 19 or 20)
                {
                    pocs.Add(0);
                    prevPocMsb = 0; prevPocLsb = 0;
                    continue;
                }
                if (slice.Bits(pocLsbBits) is not int pocLsb)
                {
                    return null;
                }
                int pocMsb = prevPocMsb;
                // BLA types 16–18 reset the MSB to 0.
                if (type >= 16 && type <= 18)
                {
                    pocMsb = 0;
                }
                else if (pocLsb < prevPocLsb && prevPocLsb - pocLsb >= maxPocLsb / 2)
                {
                    pocMsb = prevPocMsb + maxPocLsb;
                }
                else if (pocLsb > prevPocLsb && pocLsb - prevPocLsb > maxPocLsb / 2)
                {
                    pocMsb = prevPocMsb - maxPocLsb;
                }
                int poc = pocMsb + pocLsb;
                // Even types up to 14 are sub-layer non-reference pictures. Together with
                // RADL/RASL types 6–9 and TemporalId above 0, they are kept from becoming the
                // previous picture for the next POC.
                bool subLayerNonRef = type <= 14 && type % 2 == 0;
                if (layer == 0 && !(type is >= 6 and <= 9) && !subLayerNonRef)
                {
                    prevPocMsb = pocMsb; prevPocLsb = pocLsb;
                }
                pocs.Add(poc);
            }
        }

        var across = AcrossIdrs(pocs, idrs);
        // When no adjacent pair decreases, display order equals decode order and null is returned.
        if (!Enumerable.Range(1, Math.Max(0, across.Count - 1)).Any(i => across[i] < across[i - 1]))
        {
            return null;
        }
        return across.ToArray();
    }

    /// <summary>
    /// Splits pocs at each IDR after index 0 and shifts each segment so its minimum is one above
    /// the previous segment's maximum. Example: pocs [0,4,2,0,2] with an IDR at index 3 gives
    /// [0,4,2] unchanged (last = 4) and [0,2] shifted by 5, so the result is [0,4,2,5,7]. idr needs
    /// at least as many entries as pocs.
    /// </summary>
    internal static List<int> AcrossIdrs(IReadOnlyList<int> pocs, IReadOnlyList<bool> idr)
    {
        List<int> rebased = new(pocs.Count);
        int? last = null;
        int start = 0;
        void Flush(int end)
        {
            if (end <= start)
            {
                return;
            }
            var seg = pocs.Skip(start).Take(end - start).ToList();
            // The first segment keeps its values, because last is still null.
            int off = last is int l ? l + 1 - seg.Min() : 0;
            rebased.AddRange(seg.Select(x => x + off));
            last = rebased.Skip(rebased.Count - seg.Count).Max();
            start = end;
        }
        for (int i = 1; i < pocs.Count; i++)
        {
            if (idr[i])
            {
                Flush(i);
            }
        }
        Flush(pocs.Count);
        return rebased;
    }

    /// <summary>
    /// Returns a time in seconds for every frame index. A positive constant step wins first, then
    /// chunk-proportional spacing when chunkDuration is positive and there are at least two chunks,
    /// and otherwise times estimated from chunk positions.
    /// </summary>
    internal static double[] FrameTimes(Scanner s, double fps, double? constant = null, double? chunkDuration = null)
    {
        int total = s.Frames.Count;
        if (constant is > 0)
        {
            var cfr = constant.Value;
            return Enumerable.Range(0, total).Select(i => i * cfr).ToArray();
        }
        // The median chunk frame count is one unit, each chunk spans its count divided by that
        // unit (rounded, at least 1), and its frames are spread evenly. Example: counts 2, 4, 4
        // give median 4, the 2-frame chunk 0.5 → 1 unit with frames at 0 and 0.5, and each 4-frame
        // chunk 1 unit with frames a quarter apart, all times chunkDuration.
        if (chunkDuration is > 0 && s.Chunks.Count >= 2)
        {
            var arr1 = new double[total];
            var sizes = s.Chunks.Select(x => x.Count).OrderBy(_ => _).ToList();
            double unit = Math.Max(1, sizes[sizes.Count / 2]);
            double acc = 0;
            foreach (var x in s.Chunks)
            {
                double seg = Math.Max(1, Math.Round(x.Count / unit, MidpointRounding.AwayFromZero));
                for (int n = 0; n < x.Count; n++)
                {
                    arr1[x.First + n] = (acc + seg * n / Math.Max(1, x.Count)) * chunkDuration.Value;
                }
                acc += seg;
            }
            return arr1;
        }

        // A frame rate outside 1–240 falls back to 30, so tick is 1/30 s.
        double tick = 1 / (fps is >= 1 and <= 240 ? fps : 30);
        var arr = new double[total];
        int? anchor = null;
        int maxp = 0;
        // anchor is the first packet list with the largest count, and stays null if every list is
        // empty.
        for (int i = 0; i < s.Packets.Length; i++)
        {
            if (s.Packets[i].Count > maxp) { maxp = s.Packets[i].Count; anchor = i; }
        }
        double end = 0;
        for (int i = 0; i < s.Chunks.Count; i++)
        {
            var c = s.Chunks[i];
            double cur = tick;
            // The per-frame step is the gap to the next chunk's time divided by the frame count,
            // minus any overrun past the previous chunk's end. Example: at1 = 10, at2 = 11, end =
            // 10.2 and 20 frames give 0.04. A step outside 4 ms–2 s is replaced by the raw gap, or
            // else by tick.
            if (s.ChunkTimes(i, anchor) is { } at1 && s.ChunkTimes(i + 1, anchor) is { } at2 && at2 > at1)
            {
                double est = (at2 - Math.Max(at1, end)) / c.Count;
                if (est >= 0.004 && est <= 2) { cur = est; }
                else
                {
                    double est2 = (at2 - at1) / c.Count;
                    if (est2 >= 0.004 && est2 <= 2) { cur = est2; }
                }
            }
            // Starting no earlier than the previous chunk's end keeps the times non-decreasing.
            double t = Math.Max(end, s.ChunkTimes(i, anchor) ?? end);
            for (int n = 0; n < c.Count; n++)
            {
                arr[c.First + n] = t;
                t += cur;
            }
            end = t;
        }
        return arr;
    }

    /// <summary>
    /// File size and stream shared by Outer and Research.
    /// </summary>
    private struct RunState
    {
        public long size;
        public Stream fs;
    }

    /// <summary>
    /// A sample entry's bytes, the esds payload found in it, and p, the read cursor Desc advances
    /// in esds.
    /// </summary>
    private struct Track
    {
        public byte[] entry;
        public byte[]? esds;
        public int p;
    }

    /// <summary>
    /// Reads a box header at off into h, which must hold at least 16 bytes, and returns the box's
    /// total length (in the first element), type, header size and the bytes read. A size of 1 means
    /// a 64-bit size follows, and 0 means the box runs to the end of the file.
    /// </summary>
    private static (long Pos, string Type, int Header, byte[] Box)? Outer(long off, ref RunState s, ref byte[] h)
    {
        if (off + 8 > s.size)
        {
            return null;
        }
        s.fs.Position = off;
        int read = s.fs.ReadAtLeast(h, 16, throwOnEndOfStream: false);
        if (read < 8)
        {
            return null;
        }
        long len = BinaryPrimitives.ReadUInt32BigEndian(h);
        int head = 8;
        string type = Encoding.Latin1.GetString(h, 4, 4);
        if (len == 1)
        {
            if (read < 16)
            {
                return null;
            }
            len = (long)BinaryPrimitives.ReadUInt64BigEndian(h.AsSpan(8));
            head = 16;
        }
        else if (len == 0)
        {
            len = s.size - off;
        }
        return (len, type, head, h[..read]);
    }

    /// <summary>
    /// Scans forward from a position, at most 64 MiB in 1 MiB reads, for the tag "mdat". It returns
    /// the offset four bytes before the first match whose header Outer reads back as mdat.
    /// </summary>
    private static long? Research(long from, ref RunState s, ref byte[] h)
    {
        long end = Math.Min(s.size, from + 64L * 1024 * 1024);
        var buf = new byte[1 << 20];
        long pos = from;
        while (pos < end)
        {
            s.fs.Position = pos;
            int n = s.fs.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
            if (n < 8)
            {
                return null;
            }
            // Starting at 4 keeps the size field ahead of the tag inside the buffer.
            for (int i = 4; i + 4 <= n; i++)
            {
                if (buf[i] == 'm' && buf[i + 1] == 'd' && buf[i + 2] == 'a' && buf[i + 3] == 't')
                {
                    long start = pos + i - 4;
                    if (start >= from && Outer(start, ref s, ref h) is { Type: "mdat" })
                    {
                        return start;
                    }
                }
            }
            // Each next read starts 7 bytes before the end of the last one, so a tag crossing the
            // read boundary is still found.
            pos += n - 7;
        }
        return null;
    }

    /// <summary>
    /// Looks through a sample entry's child boxes in [s, e) for esds, keeping the first found and
    /// stopping at it. It descends one level into a wave box; the third tuple value serves as an
    /// end index.
    /// </summary>
    private static void Boxes(int s, int e, int depth, ref Track t)
    {
        foreach (var (type, pos, len) in Children(t.entry, s, e))
        {
            if (type == "esds")
            {
                if (t.esds == null)
                {
                    t.esds = t.entry[pos..len];
                }
                return;
            }
            if (type == "wave" && depth == 0)
            {
                Boxes(pos, len, 1, ref t);
            }
        }
    }

    /// <summary>
    /// Reads a descriptor tag, then a size of up to four 7-bit groups with the high bit as
    /// continuation. Example: 80 80 80 22 gives 34. It returns −1 at the end of the payload and
    /// leaves p at the descriptor body.
    /// </summary>
    private static int Desc(out int length, ref Track t)
    {
        length = 0;
        if (t.p >= t.esds.Length)
        {
            return -1;
        }
        int tag = t.esds[t.p++];
        for (int i = 0; i < 4 && t.p < t.esds.Length; i++)
        {
            int b = t.esds[t.p++];
            length = (length << 7) | (b & 0x7F);
            if ((b & 0x80) == 0)
            {
                break;
            }
        }
        return tag;
    }

    /// <summary>
    /// For entries where |Counter − Offset| ≥ 32, it collects (Counter − Duration) / (Counter −
    /// Offset). It needs at least max(4, n/8) of them (5 for n = 40) and reports true when their
    /// median is at least 0.1.
    /// </summary>
    internal static bool Staggered(Func<int, (int Counter, int Duration, int Offset)?> at, int n)
    {
        var deltas = new List<double>();
        for (int i = 0; i < n; i++)
        {
            if (at(i) is (int c, int d, int o) && Math.Abs(c - o) >= 32)
            {
                deltas.Add((double)(c - d) / (c - o));
            }
        }
        if (deltas.Count < Math.Max(4, n / 8))
        {
            return false;
        }
        deltas.Sort();
        return deltas[deltas.Count / 2] >= 0.1;
    }

    /// <summary>Miks parandamine ebaõnnestus.</summary>
    public enum FailureKind { NotMediaFile, HasIndex, NoMedia, UnsupportedCodec, NoReference, ReferenceMismatch, NoSpace, WriteFailed, VerifyFailed }

    /// <summary>Parandamine ebaõnnestus.</summary>
    public sealed class Failure : Exception
    {
        public FailureKind Kind { get; }
        public string Detail { get; }

        /// <summary>Kui palju vaba ruumi vaja oleks (<see cref="FailureKind.NoSpace"/> korral).</summary>
        public long Needed { get; }

        /// <summary>
        /// The message comes from Describe. Needed appears only in the NoSpace text, and Detail
        /// only in WriteFailed and the default branch, which covers VerifyFailed.
        /// </summary>
        public Failure(FailureKind kind, string detail, long needed) : base(Describe(kind, detail, needed))
        {
            Kind = kind;
            Detail = detail;
            Needed = needed;
        }

        private static string Describe(FailureKind k, string detail, long needed) => k switch
        {
            FailureKind.NotMediaFile => "See ei ole MP4/MOV-video – seda ei saa siin parandada.",
            FailureKind.HasIndex => "Failil on sisukord olemas, viga on mujal – seda tüüpi viga ei oska Solvetra parandada.",
            FailureKind.NoMedia => "Failis ei ole salvestatud pilti ega heli – päästa ei ole midagi.",
            FailureKind.UnsupportedCodec => "Failist ei leidnud H.264- ega HEVC-pilti – seda vormingut Solvetra ei päästa.",
            FailureKind.NoReference => "Parandamiseks on vaja sama rakenduse tervet salvestust näidiseks.",
            FailureKind.ReferenceMismatch => "Näidisfail ei sobi: selle video on tehtud teise rakenduse või teiste seadetega. Vali sama rakendusega tehtud salvestus.",
            FailureKind.NoSpace => $"Kettal pole ruumi: päästmiseks on vaja umbes {needed} baiti vaba ruumi.",
            FailureKind.WriteFailed => "Päästetud faili kirjutamine ebaõnnestus (" + detail + ").",
            _ => "Päästetud fail ei läbinud kontrolli (" + detail + "), seda ei jäetud alles.",
        };
    }

    /// <summary>Parandamise tulemus.</summary>
    public sealed record Outcome(
        string Output,
        double Seconds,
        int VideoFrames,
        int DroppedFrames,
        int AudioTracksFound,
        int AudioTracksDelivered,
        double AudioSeconds,
        bool AudioMixed,
        string? Reference,
        bool VideoFromStream,
        double UnreadShare,
        IReadOnlyList<string> Notes);
}
