using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace Priderel.Core;

public static partial class ForeignRepair
{
    /// <summary>
    /// Geometry of an HEVC SPS: where the picture size fields start and where everything that follows the conformance
    /// window begins, together with the chroma format, bit depths and block sizes. null for a set that cannot be read.
    /// </summary>
    internal static HevcGeometry HevcGeometryOf(byte[] sps)
    {
        if (sps.Length <= 6)
            return null;
        var raw = Rbsp(sps, 2, 4096);
        var b = new BitReader(raw);
        var g = new HevcGeometry { Raw = raw };
        if (b.Bits(4) is not { } || b.Bits(3) is not { } sub || b.Bit() is not { } nest)
            return null;
        g.MaxSubLayers = sub + 1;
        g.TemporalIdNesting = nest == 1;
        if (b.Bits(88) is not { } || b.Bits(8) is not { })
            return null;
        // Per sub-layer, whether a profile and a level are present; the flags are padded out to eight entries.
        var profilePresent = new List<int>();
        var levelPresent = new List<int>();
        for (var i = 0; i < sub; i++)
        {
            if (b.Bit() is not { } p || b.Bit() is not { } l)
                return null;
            profilePresent.Add(p);
            levelPresent.Add(l);
        }
        if (sub > 0)
            for (var i = sub; i < 8; i++)
                if (b.Bits(2) is not { })
                    return null;
        for (var i = 0; i < sub; i++)
        {
            if (profilePresent[i] == 1 && b.Bits(88) is not { })
                return null;
            if (levelPresent[i] == 1 && b.Bits(8) is not { })
                return null;
        }
        if (b.Ue() is not { } || b.Ue() is not { } chroma)
            return null;
        g.ChromaFormat = chroma;
        if (chroma == 3 && b.Bit() is not { })
            return null;
        g.SizeAt = b.Pos;
        if (b.Ue() is not { } codedWidth || b.Ue() is not { } codedHeight || b.Bit() is not { } conf)
            return null;
        g.CodedWidth = codedWidth;
        g.CodedHeight = codedHeight;
        if (conf == 1)
            for (var i = 0; i < 4; i++)
            {
                if (b.Ue() is not { } n)
                    return null;
                g.Conf[i] = n;
            }
        g.RestFrom = b.Pos;
        // bit_depth_luma/chroma, then ``log2_max_pic_order_cnt_lsb``; the ordering-info flag decides how many layer entries
        // there are, which is why parsing them as a single value reads the next field wrong.
        if (b.Ue() is not { } depthLuma || b.Ue() is not { } depthChroma || b.Ue() is not { } || b.Bit() is not { } orderingInfo)
            return null;
        g.BitDepthLuma = depthLuma + 8;
        g.BitDepthChroma = depthChroma + 8;
        for (var i = orderingInfo == 1 ? 0 : sub; i <= sub; i++)
            if (b.Ue() is not { } || b.Ue() is not { } || b.Ue() is not { })
                return null;
        // With the prefix settled, the coding block sizes the picture grid is derived from.
        if (b.Ue() is not { } log2Min || b.Ue() is not { } log2Diff || log2Min > 3 || log2Diff > 3)
            return null;
        g.MinCb = 8 << log2Min;
        g.Ctb = 8 << (log2Min + log2Diff);
        return g;
    }

    /// <summary>
    /// A resized SPS, for when the template's picture is the correct size and the lead-in is the wrong one.
    /// The two size fields and the conformance window are rewritten; everything after them is carried over unchanged, and
    /// appended as bits rather than copied as whole bytes because the new fields move it by a bit or two.
    /// </summary>
    internal static byte[] ResizeHevcSps(
        byte[] sps,
        int width,
        int height,
        int confRight = 0,
        int confBottom = 0)
    {
        var g = HevcGeometryOf(sps);
        if (g == null)
            return null;
        var w = new BitWriter();
        w.Copy(g.Raw, 0, g.SizeAt);
        w.Ue(width);
        w.Ue(height);
        if (confRight == 0 && confBottom == 0)
            w.Put(0, 1);
        else
        {
            // The four offsets in the order left, right, top, bottom.
            w.Put(1, 1);
            foreach (var o in new[] { 0, confRight, 0, confBottom })
                w.Ue(o);
        }
        w.Copy(g.Raw, g.RestFrom, g.Raw.Length * 8);
        return w.Nal(sps.AsSpan(0, 2));
    }

    /// <summary>
    /// Parameter sets rewritten to a new picture size. Only the SPS changes; the video and picture parameter sets and the
    /// NAL length size are carried over. null when the SPS cannot be resized.
    /// </summary>
    internal static ParamSets Resized(ParamSets ps, Codec codec, int cols, int rows, int unit, (int, int) crop = default)
    {
        if (ps.Sps.Count == 0)
            return null;
        byte[] sps;
        if (codec == Codec.H264)
            sps = ResizeSps(ps.Sps[0], cols, rows, crop.Item1 / 2, crop.Item2 / 2);
        else
            sps = HevcGeometryOf(ps.Sps[0]) is { } g
                ? ResizeHevcSps(ps.Sps[0], cols * unit, rows * unit, crop.Item1 / g.SubW, crop.Item2 / g.SubH)
                : null;
        if (sps == null)
            return null;
        return new ParamSets { Vps = ps.Vps, Sps = [sps], Pps = ps.Pps, NalLengthSize = ps.NalLengthSize };
    }

    /// <summary>The picture size a set of parameter sets describes, or null for one that cannot be read.</summary>
    internal static (int W, int H)? PictureSize(ParamSets ps, Codec codec)
    {
        if (ps.Sps.Count == 0)
            return null;
        if (codec == Codec.H264)
        {
            if (H264GeometryOf(ps.Sps[0]) is not { Width: > 0, Height: > 0 } a)
                return null;
            return (a.Width, a.Height);
        }
        return HevcGeometryOf(ps.Sps[0]) is { Width: > 0, Height: > 0 } b ? (b.Width, b.Height) : null;
    }

    private static void Be16(List<byte> o, int v)
    {
        o.Add((byte)(v >> 8));
        o.Add((byte)v);
    }

    private static void Be32(List<byte> o, uint v)
    {
        o.Add((byte)(v >> 24));
        o.Add((byte)(v >> 16));
        o.Add((byte)(v >> 8));
        o.Add((byte)v);
    }

    private static byte[] BoxOf(string type, List<byte> body)
    {
        var r = new List<byte>(body.Count + 8);
        Be32(r, (uint)(body.Count + 8));
        r.AddRange(Encoding.Latin1.GetBytes(type));
        r.AddRange(body);
        return r.ToArray();
    }

    /// <summary>
    /// A sample entry for the parameter sets: an ``avc1``/``hvc1`` box holding the decoder configuration with the
    /// parameter sets, and the picture size at offset 32 where the reader reads it. The visual sample entry body is
    /// 78 bytes. null without the required parameter sets or a readable picture size.
    /// </summary>
    internal static byte[] VideoEntry(ParamSets ps, Codec codec)
    {
        if (ps.Sps.Count == 0 || ps.Pps.Count == 0 || codec == Codec.Hevc && ps.Vps.Count == 0)
            return null;
        if (PictureSize(ps, codec) is not { } size)
            return null;
        var cfg = new List<byte>();
        var sps = ps.Sps[0];
        var pps = ps.Pps[0];
        if (codec == Codec.H264)
        {
            var g = H264GeometryOf(sps);
            cfg.Add(1);
            cfg.Add((byte)g.Profile);
            cfg.Add((byte)g.Compat);
            cfg.Add((byte)g.Level);
            cfg.Add((byte)(0xFC | (ps.NalLengthSize - 1)));
            cfg.Add(0xE1);
            Be16(cfg, sps.Length);
            cfg.AddRange(sps);
            cfg.Add(1);
            Be16(cfg, pps.Length);
            cfg.AddRange(pps);
            if (g.Profile is 100 or 110 or 122 or 144)
            {
                cfg.Add((byte)(0xFC | g.Chroma));
                cfg.Add((byte)(0xF8 | (g.BitDepthLuma - 8)));
                cfg.Add((byte)(0xF8 | (g.BitDepthChroma - 8)));
                cfg.Add(0);
            }
        }
        else
        {
            var g = HevcGeometryOf(sps);
            var vps = ps.Vps[0];
            cfg.Add(1);
            // The general profile, tier and level, copied from the SPS's own ``profile_tier_level``.
            for (var i = 1; i <= 12; i++)
                cfg.Add(i < g.Raw.Length ? g.Raw[i] : (byte)0);
            Be16(cfg, 0xF000);
            cfg.Add(0xFC);
            cfg.Add((byte)(0xFC | g.ChromaFormat));
            cfg.Add((byte)(0xF8 | (g.BitDepthLuma - 8)));
            cfg.Add((byte)(0xF8 | (g.BitDepthChroma - 8)));
            Be16(cfg, 0);
            cfg.Add((byte)(((g.MaxSubLayers & 7) << 3) | (g.TemporalIdNesting ? 0x4 : 0) | (ps.NalLengthSize - 1)));
            cfg.Add(3);
            (int t, byte[] n)[] arrays = [(32, vps), (33, sps), (34, pps)];
            foreach (var (t, n) in arrays)
            {
                cfg.Add((byte)(0x80 | t));
                Be16(cfg, 1);
                Be16(cfg, n.Length);
                cfg.AddRange(n);
            }
        }

        var e = new List<byte>();
        e.AddRange(new byte[6]);
        Be16(e, 1); // data reference index
        e.AddRange(new byte[16]); // version/revision/vendor, temporal quality, spatial quality
        Be16(e, size.W);
        Be16(e, size.H);
        Be32(e, 0x00480000); // horiz 72 dpi
        Be32(e, 0x00480000);
        Be32(e, 0);
        Be16(e, 1); // frame count
        e.AddRange(new byte[32]); // compressor name
        Be16(e, 0x18); // depth 24
        Be16(e, 0xFFFF);
        e.AddRange(BoxOf(codec == Codec.H264 ? "avcC" : "hvcC", cfg));
        return BoxOf(codec == Codec.H264 ? "avc1" : "hvc1", e);
    }

    /// <summary>The picture size a visual sample entry declares, at offset 32..35; (0, 0) for an entry too short to hold it.</summary>
    internal static (int W, int H) EntrySize(byte[] entry) =>
        entry.Length < 36 ? (0, 0) : ((entry[32] << 8) | entry[33], (entry[34] << 8) | entry[35]);

    /// <summary>
    /// The track metadata a video track is written back with: an identity transform and presented size in ``tkhd``, and
    /// in ``minf`` the ``vmhd`` and data-information boxes a player requires before it will decode a track at all.
    /// </summary>
    internal static Mp4MediaTrack VideoTemplate(int width, int height, uint timescale = 90000)
    {
        var tkhdTail = new List<byte>();
        tkhdTail.AddRange(new byte[16]);
        foreach (var m in new uint[] { 0x00010000, 0, 0, 0, 0x00010000, 0, 0, 0, 0x40000000 })
            Be32(tkhdTail, m);
        Be32(tkhdTail, (uint)(width << 16));
        Be32(tkhdTail, (uint)(height << 16));
        var vmhd = new List<byte>(new byte[] { 0, 0, 0, 1 });
        vmhd.AddRange(new byte[8]);
        var urlB = new List<byte>(new byte[] { 0, 0, 0, 1 });
        var dref = new List<byte>(new byte[] { 0, 0, 0, 0 });
        Be32(dref, 1);
        dref.AddRange(BoxOf("url ", urlB));
        var minf = new List<byte>(BoxOf("vmhd", vmhd));
        minf.AddRange(BoxOf("dinf", BoxOf("dref", dref).ToList()));
        return new Mp4MediaTrack { Id = 1, Handler = "vide", Timescale = timescale, TkhdTail = tkhdTail.ToArray(), MinfHeaderBoxes = minf.ToArray() };
    }

    /// <summary>
    /// Writes a probe video track of the given frames in their own decode order. Every frame keeps its offset, length and
    /// key flag and its decoding slot; only the composition offsets change, so that the frames present in picture order.
    /// Returns, for each presented position, the frame shown there, together with the delay the slots are shifted by.
    /// </summary>
    public static unsafe ProbeLayout WriteVideoProbe(
        string source,
        byte[] entry,
        IReadOnlyList<FrameRef> frames,
        string output)
    {
        var (w, h) = EntrySize(entry);
        var count = frames.Count;
        var rank = Enumerable.Range(0, count).ToArray();
        Codec? codec = entry.Length < 8
            ? null
            : Encoding.Latin1.GetString(entry, 4, 4) switch
            {
                "avc1" or "avc3" => Codec.H264,
                "hvc1" or "hev1" => Codec.Hevc,
                _ => (Codec?)null,
            };
        if (codec is { } kind)
        {
            if (ParamSetsOf(entry, kind) is { } ps && count > 1)
            {
                using (var mmf = MemoryMappedFile.CreateFromFile(
                    new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete),
                    null,
                    0,
                    MemoryMappedFileAccess.Read,
                    HandleInheritability.None,
                    false))
                using (var va = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read))
                {
                    byte* basePtr = null;
                    va.SafeMemoryMappedViewHandle.AcquirePointer(ref basePtr);
                    try
                    {
                        var d = basePtr + va.PointerOffset;
                        var poc = PictureOrder(d, frames.Select(f => new VideoFrame(f.Offset, f.Length, f.Key)).ToList(), ps, kind);
                        if (poc is { } && poc.Length == count)
                        {
                            // Rank of each index by (poc, index), so equal counts keep index order.
                            var byPoc = Enumerable.Range(0, count).OrderBy(i => poc[i]).ThenBy(i => i).ToList();
                            for (var r = 0; r < count; r++)
                                rank[byPoc[r]] = r;
                        }
                    }
                    finally
                    {
                        va.SafeMemoryMappedViewHandle.ReleasePointer();
                    }
                }
            }
        }
        var delay = Math.Max(0, Enumerable.Range(0, count).Select(i => i - rank[i]).DefaultIfEmpty(0).Max());
        var track = new Mp4OutTrack(VideoTemplate(w, h))
        {
            Descriptions = { entry },
        };
        for (var i = 0; i < count; i++)
            track.Samples.Add(new Mp4OutSample(
                0,
                frames[i].Offset,
                (int)frames[i].Length,
                i * 3000L,
                3000,
                (rank[i] + delay - i) * 3000,
                frames[i].Key,
                0));
        Mp4Writer.Write(output, new[] { source }, new[] { track });
        var layout = new int[count];
        for (var i = 0; i < count; i++)
            layout[rank[i]] = i;
        return new ProbeLayout(layout, delay);
    }

    /// <summary>
    /// The sample format declared by a rebuilt uncompressed audio entry.
    /// Unsupported or truncated formats return null so verification stays conservative instead of guessing.
    /// </summary>
    internal static PcmFormat PcmFormatOf(byte[] e, int bytesPerFrame)
    {
        if (e.Length < 36)
            return null;
        var format = Encoding.Latin1.GetString(e, 4, 4);
        if (!PcmFormats.Contains(format))
            return null;
        var version = (e[16] << 8) | e[17];
        var c = (e[24] << 8) | e[25];
        var s = (e[26] << 8) | e[27];
        double rate = BinaryPrimitives.ReadUInt32BigEndian(e.AsSpan(32)) >> 16;
        var float32 = format is "fl32" or "fl64";
        var big = format != "sowt";
        var unsigned8 = format == "raw ";
        if (version == 2 && e.Length >= 64)
        {
            // A version-2 entry carries the real rate and layout here; the 16-bit fields before them are placeholders.
            rate = BitConverter.UInt64BitsToDouble(BinaryPrimitives.ReadUInt64BigEndian(e.AsSpan(40)));
            c = (int)BinaryPrimitives.ReadUInt32BigEndian(e.AsSpan(48));
            s = (int)BinaryPrimitives.ReadUInt32BigEndian(e.AsSpan(56));
            var flags = BinaryPrimitives.ReadUInt32BigEndian(e.AsSpan(60));
            if (format == "lpcm")
            {
                float32 = (flags & 0x1) != 0;
                big = (flags & 0x2) != 0;
                unsigned8 = (flags & 0x4) == 0 && !float32 && s == 8;
            }
        }
        for (var i = 36; i + 10 <= e.Length; i++)
            if (e[i] == 0x65 && e[i + 1] == 0x6E && e[i + 2] == 0x64 && e[i + 3] == 0x61
                && BinaryPrimitives.ReadUInt32BigEndian(e.AsSpan(i - 4)) == 10)
            {
                big = ((e[i + 4] << 8) | e[i + 5]) == 0;
                break;
            }
        if (format == "ipcm")
            for (var i = 36; i + 6 <= e.Length; i++)
                if (e[i] == 0x70 && e[i + 1] == 0x63 && e[i + 2] == 0x6D && e[i + 3] == 0x43)
                {
                    big = ((e[i + 8] & 1) == 0);
                    s = e[i + 9];
                    break;
                }
        if (c <= 0 || rate <= 0 || bytesPerFrame <= 0 || bytesPerFrame % c != 0)
            return null;
        var bytes = bytesPerFrame / c;
        if (bytes is not 1 and not 2 and not 3 and not 4 and not 8
            || float32 && bytes != 4 && bytes != 8)
            return null;
        return new PcmFormat(c, rate, bytes, float32, big, bytes == 1 && (unsigned8 || format == "raw "));
    }

    /// <summary>
    /// Writes the PCM of the given chunks as a WAVE file in canonical little-endian order, whole frames per chunk.
    /// </summary>
    internal static unsafe bool WritePcmWav(
        byte* d,
        byte[] entry,
        int bytesPerFrame,
        IReadOnlyList<AudioPacket> chunks,
        string path)
    {
        var f = PcmFormatOf(entry, bytesPerFrame);
        if (f is null)
            return false;
        var sampleInput = f.BytesPerSample;
        var sampleOutput = f.Float ? 4 : sampleInput;
        var channels = f.Channels;
        var frames = chunks.Sum(a => a.Length / bytesPerFrame);
        if (frames <= 0)
            return false;
        var pcm = frames * channels * sampleOutput;
        if (pcm > uint.MaxValue - 100)
            return false; // WAVE size fields are 32-bit.
        var extensible = channels > 2 || sampleOutput > 2;
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
        var h = new List<byte>();
        var fmtSize = extensible ? 40 : 16;
        void Raw(string type) => h.AddRange(Encoding.Latin1.GetBytes(type));
        void U32(uint v)
        {
            h.Add((byte)v);
            h.Add((byte)(v >> 8));
            h.Add((byte)(v >> 16));
            h.Add((byte)(v >> 24));
        }
        void U16(int v)
        {
            h.Add((byte)v);
            h.Add((byte)(v >> 8));
        }
        Raw("RIFF");
        U32((uint)(12 + fmtSize + 8 + pcm));
        Raw("WAVE");
        Raw("fmt ");
        U32((uint)fmtSize);
        U16(extensible ? 0xFFFE : f.Float ? 3 : 1);
        U16(channels);
        U32((uint)Math.Round(f.Rate));
        U32((uint)(Math.Round(f.Rate) * channels * sampleOutput));
        U16(channels * sampleOutput);
        U16(sampleOutput * 8);
        if (extensible)
        {
            U16(22);
            U16(sampleOutput * 8);
            U32(channels == 1 ? 4u : channels == 2 ? 3u : 0u);
            U32(f.Float ? 3u : 1u);
            U16(0);
            U16(16);
            h.AddRange([0x80, 0, 0, 0xaa, 0, 0x38, 0x9b, 0x71]);
        }
        Raw("data");
        U32((uint)pcm);
        fs.Write(new ReadOnlySpan<byte>(h.ToArray()));
        var buf = new byte[1 << 16];
        var at = 0;
        void Flush()
        {
            fs.Write(buf, 0, at);
            at = 0;
        }
        foreach (var c in chunks)
        {
            var length = c.Length / bytesPerFrame * bytesPerFrame;
            byte* p = d + c.Offset;
            for (long offset = 0; offset < length; offset += sampleInput)
            {
                if (at + 8 > buf.Length)
                    Flush();
                var x = p + offset;
                if (f.Float && sampleInput == 8)
                {
                    ulong bits = 0;
                    for (var i = 0; i < 8; i++)
                        bits = f.BigEndian ? (bits << 8) | x[i] : bits | ((ulong)x[i] << (8 * i));
                    BinaryPrimitives.WriteSingleLittleEndian(buf.AsSpan(at), (float)BitConverter.UInt64BitsToDouble(bits));
                    at += 4;
                    continue;
                }
                if (sampleInput == 1)
                    buf[at++] = f.Unsigned8 ? *x : (byte)(*x ^ 0x80);
                else
                    for (var i = 0; i < sampleInput; i++)
                        buf[at++] = f.BigEndian ? x[sampleInput - 1 - i] : x[i];
            }
        }
        Flush();
        return true;
    }

    /// <summary>
    /// A structural read for files that have no reference and no decoder: the container's length, the video track's
    /// sample count and span, the audio tracks' count and longest span, and the reader's problems as the note.
    /// It proves the head survived and the sizes read, not that the frames decode.
    /// </summary>
    public static Verification StructureOnly(string path, Action<double>? progress)
    {
        var media = Mp4Reader.Read(path);
        var video = media.Video;
        var audio = media.Audio;
        var duration = audio.Select(a => a.EndSeconds - a.StartSeconds).DefaultIfEmpty(0).Max();
        string note = null;
        if (media.Problems.Count > 0)
            note = string.Join("; ", media.Problems);
        return new Verification(
            media.LengthSeconds ?? 0,
            video?.Samples.Count ?? 0,
            video == null ? 0 : video.EndSeconds - video.StartSeconds,
            video == null ? "no video track" : note,
            audio.Count(),
            duration,
            null);
    }

    /// <summary>
    /// Snaps an estimated packet duration onto the nearest reciprocal of a common rate when it lies within 1.5% of it;
    /// otherwise the estimate is returned unchanged.
    /// </summary>
    private static double Snap(double est)
    {
        var best = est;
        foreach (var r in CommonRates)
        {
            var c = 1 / r;
            if (Math.Abs(c - est) / est < 0.015 && Math.Abs(c - est) < Math.Abs(best - est) + (best == est ? 1 : 0))
                best = c;
        }
        return best;
    }

    /// <summary>Codec families in the order they are sniffed: those of the references first, then the remaining ones.</summary>
    private static List<Codec> SniffOrder(IEnumerable<Reference> refs)
    {
        var order = new List<Codec>();
        foreach (var r in refs)
            if (!order.Contains(r.Codec))
                order.Add(r.Codec);
        foreach (var c in new[] { Codec.H264, Codec.Hevc })
            if (!order.Contains(c))
                order.Add(c);
        return order;
    }

}
