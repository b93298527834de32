using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Priderel.Core;

public static partial class ForeignRepair
{
    /// <summary>
    /// The layout of one stream, as far as it can be read: where the video or
    /// audio data lies in byte order, whether the index follows it, and whether
    /// the recording was ended without one.
    /// </summary>
    public sealed record Layout(
        string Brand,                           // File type of the file
        IReadOnlyList<(long Start, long End)> Payloads, // Where the stream's data lies
        bool HasMoov,                           // The file has the index of all its frames
        bool HasFragments,                      // The recording wrote its index in pieces besides it
        long FileSize,                          // The whole file
        bool Truncated,                         // The recording was ended before its index was written
        long DamagedBytes)                      // Data that does not obey the file structure
    {
        /// <summary>The stream has no index at all.</summary>
        public bool MissingIndex =>
            !HasMoov && !HasFragments && Payloads.Any(p => p.End - p.Start > 64);

        /// <summary>The stream has an index the ending cut off.</summary>
        public bool TruncatedIndex =>
            HasMoov && !HasFragments && Truncated && Payloads.Any(p => p.End - p.Start > 64);

        /// <summary>Whether this repair applies.</summary>
        public bool Repairable => MissingIndex || TruncatedIndex;

        /// <summary>Bytes of stream data in the file.</summary>
        public long MediaBytes => Payloads.Sum(p => p.End - p.Start);
    }

    // Cursor over bytes for reading the bit-by-bit headers.
    internal struct BitReader
    {
        private readonly byte[] _b;
        public int Pos;

        public BitReader(byte[] b)
        {
            _b = b;
            Pos = 0;
        }

        public readonly int BitsLeft => _b.Length * 8 - Pos;

        public int? Bit()
        {
            // Reading past the end gives null rather than throwing, and Pos stays where it is.
            if (Pos >= _b.Length * 8) return null;
            // Bits are taken most significant first: Pos >> 3 picks the byte and 7 - (Pos & 7) the
            // bit within it, so Pos 10 reads bit 5 of byte 1.
            var v = (_b[Pos >> 3] >> (7 - (Pos & 7))) & 1;
            Pos++;
            return v;
        }

        /// <summary>
        /// Returns null if the data ends partway through, dropping any bits already read. n of 0
        /// gives 0.
        /// </summary>
        public int? Bits(int n)
        {
            var v = 0;
            for (var i = 0; i < n; i++)
            {
                var bit = Bit();
                if (bit is null) return null;
                v = (v << 1) | bit.Value;
            }
            return v;
        }

        /// <summary>
        /// Unsigned Exp-Golomb code: count the zeros before the first 1, then read that many bits.
        /// For 00111, z is 2 and the rest is 3, giving 3 + 3 = 6.
        /// </summary>
        public int? Ue()
        {
            var z = 0;
            while (true)
            {
                var bit = Bit();
                if (bit is null) return null;
                if (bit.Value == 1) break;
                // More than 31 leading zeros returns null instead of reading on.
                if (++z > 31) return null;
            }
            var rest = Bits(z);
            // Null if the data ends before the z trailing bits are read.
            return rest is null ? null : (1 << z) - 1 + rest.Value;
        }

        public int? Se()
        {
            var k = Ue();
            // Odd codes map to positives and even codes to negatives: 0→0, 1→1, 2→-1, 3→2, 4→-2.
            return k is null ? null : (k.Value & 1) == 1 ? (k.Value + 1) / 2 : -(k.Value / 2);
        }
    }

    internal sealed class ParamSets
    {
        public List<byte[]> Vps = [];
        public List<byte[]> Sps = [];
        public List<byte[]> Pps = [];
        /// <summary>
        /// Four length bytes before each NAL unit unless set otherwise.
        /// </summary>
        public int NalLengthSize = 4;
        /// <summary>
        /// Rebuilt from Pps on each access, so later changes to Pps show up without caching.
        /// </summary>
        public HashSet<int> PpsIds =>
            [.. Pps.Select(p =>
                {
                    // The header is skipped before the id: two bytes when the type field of the
                    // first byte is 34 (the HEVC picture parameter set type), one byte otherwise.
                    var r = new BitReader(Rbsp(p, p.Length > 1 && ((p[0] & 0x7E) >> 1) == 34 ? 2 : 1, 64));
                    // An id that cannot be read becomes -1 and is filtered out below.
                    return r.Ue() ?? -1;
                })
                .Where(x => x >= 0)];
    }

    public sealed class AudioTrackRef
    {
        internal Mp4MediaTrack Template = null!;
        internal byte[] Entry = [];
        internal int ObjectType;
        internal int RateIndex;
        public int Channels { get; internal set; }
        public double SampleRate { get; internal set; }
        /// <summary>
        /// Samples per audio packet, 1024 unless set otherwise.
        /// </summary>
        public int FramesPerPacket { get; internal set; } = 1024;
        public long TrimTicks { get; internal set; }
        /// <summary>
        /// 0 only for exactly one channel. Every other count, zero included, gives 1.
        /// </summary>
        internal int Element => Channels == 1 ? 0 : 1;

        internal AacFrameParser NewParser() =>
            AacFrameParser.Create(ObjectType, RateIndex, Channels);
    }

    public sealed class Reference
    {
        public string Path { get; internal set; } = "";
        public string Brand { get; internal set; } = "";
        internal Mp4MediaTrack? Video;
        internal byte[] VideoEntry = [];
        internal ParamSets Params = new();
        public ForeignRepair.Codec Codec { get; internal set; }
        public double Fps { get; internal set; }
        public IReadOnlyList<AudioTrackRef> Audio { get; internal set; } =
            Array.Empty<AudioTrackRef>();
        public bool Reorders { get; internal set; }
        public DateTime Date { get; internal set; }
        internal Dictionary<uint, long> EditMediaTimes = [];
    }

    internal sealed class TrackModel
    {
        public string Handler = "";
        public string Format = "";
        public int Timescale;
        public List<int> SampleSizes = [];
        public List<int> Deltas = [];
        public List<(long Offset, long Length, int Samples)> Chunks = [];
        public byte[] Entry = [];
        public int PcmBytesPerFrame;
        public double SampleRate;
    }

    internal sealed class BlockKind
    {
        public int? PcmTrack;
        public Scanner.Layout Layout;
        public string Format = "";
        public byte[] Prefix = [];
        public List<long> Lengths = [];
    }

    internal sealed class LayoutModel
    {
        public List<TrackModel> Tracks = [];
        public double? ConstantFrameDuration;
        public List<BlockKind> Blocks = [];
        public bool Contiguous;
        public double? VideoChunkDuration;
        public int FramesPerChunk;
        public int FramesPerPcmChunk;
        public double PcmChunkDuration;
    }

    /// <summary>
    /// A decoded picture: a luma plane and an interleaved chroma plane.
    /// </summary>
    public sealed class Nv12Picture
    {
        public Nv12Picture(
            byte[] y, int yRow, int width, int height, byte[] c, int cRow, int cWidth, int cHeight)
        {
            Y = y; YRow = yRow; Width = width; Height = height;
            C = c; CRow = cRow; CWidth = cWidth; CHeight = cHeight;
        }
        public byte[] Y { get; }
        public int YRow { get; }
        public int Width { get; }
        public int Height { get; }
        public byte[] C { get; }      // interleaved Cb Cr, CRow bytes a line
        public int CRow { get; }
        public int CWidth { get; }    // chroma samples a line
        public int CHeight { get; }
        /// <summary>
        /// Y is addressed by row stride, not width, so padding at the end of a row is skipped.
        /// </summary>
        public byte Luma(int x, int y) => Y[y * YRow + x];
        /// <summary>
        /// x counts chroma samples, and each sample takes two bytes, Cb then Cr. Sample 3 of a row
        /// is at bytes 6 and 7.
        /// </summary>
        public byte Cb(int x, int y) => C[y * CRow + 2 * x];
        public byte Cr(int x, int y) => C[y * CRow + 2 * x + 1];
    }

    public sealed record DecodeOptions(
        bool Hardware = false,
        double TimeoutSeconds = 0,
        Action<int, Nv12Picture>? Picture = null,
        Action<double>? Progress = null);

    internal sealed class HevcHeaderInfo
    {
        public int ChromaFormat = 1;
        public int ExtraBits;
        public bool Sao;
        public bool OutputFlag;
        public bool SliceChromaQp;
        public bool ChromaQpList;
        public bool DeblockOverride;
        public bool PpsDeblockDisabled;
        public bool LoopFilterAcrossSlices;
        public bool Tiles;
        public bool Wavefront;
    }

    internal sealed partial record SizeFound(
        ParamSets Params, byte[] Entry, int Width, int Height, double Seconds,
        int Decodes, bool CropKnown);
}
