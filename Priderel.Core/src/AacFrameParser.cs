using System.Runtime.CompilerServices;

namespace Priderel.Core;

/// <summary>
/// An AAC-LC access unit carries no length of its own, so a frame may only be kept or dropped
/// whole, never extracted from the inside.
///
/// So the frames are decoded here far enough to find their end: the section data, the scale
/// factors and the spectral codes are walked with the standard Huffman tables, and a frame is
/// checked by whether it is spent to the bit.
///
/// The AudioSpecificConfig fixes the element: one single channel element for mono, one pair for
/// stereo. A payload is accepted when that element decodes to exactly its own length.
/// </summary>
internal sealed class AacFrameParser
{
    // The books for HCB 1-11 are in AacHuffmanTables: HCB 1-2 are signed quads (4 each),
    // 3-4 unsigned quads, 5-6 signed pairs, 7-8 unsigned pairs, 9-10 unsigned pairs 0-12 and
    // 11 unsigned 0-16 with escape. Scale factors carry a 121-symbol book, -60..60.
    private readonly short[] longBands;
    private readonly short[] shortBands;

    // The spectral books, built once and shared by every parser.
    private static readonly Tree ScaleFactors = new(AacHuffmanTables.ScaleFactorCodes,
        AacHuffmanTables.ScaleFactorBits);
    /// <summary>
    /// Index i holds codebook i + 1; the codes are widened to uint because the tree reads them as
    /// unsigned.
    /// </summary>
    private static readonly Tree[] Spectral =
        Enumerable.Range(0, 11).Select(i => new Tree(
            Enumerable.ToArray(Enumerable.Select(AacHuffmanTables.SpectralCodes[i], c => (uint)c)),
            AacHuffmanTables.SpectralBits[i])).ToArray();

    /// <summary>
    /// Reads bits MSB first up to a fixed limit. Reading past the limit never throws: it latches
    /// Over and yields zeros, so callers check Over after a run of reads.
    /// </summary>
    private ref struct Bits
    {
        private readonly unsafe byte* p;
        private readonly long limit;
        public long Pos;
        public bool Over;

        public unsafe Bits(byte* p, long limitBits)
        {
            this.p = p;
            this.limit = limitBits;
        }

        public unsafe int Bit()
        {
            if (Pos >= limit) { Over = true; return 0; }
            // Bit 7 of each byte comes first; for example, Pos 10 is byte 1, shifted right by 5.
            int v = (p[Pos >> 3] >> (7 - (int)(Pos & 7))) & 1;
            Pos++;
            return v;
        }

        public unsafe int Read(int n)
        {
            // A read that would cross the limit reads nothing and pins Pos at the limit, so every
            // later read also fails.
            if (Pos + n > limit) { Over = true; Pos = limit; return 0; }
            int v = 0;
            for (int i = 0; i < n; i++)
            {
                v = (v << 1) | ((p[Pos >> 3] >> (7 - (int)(Pos & 7))) & 1);
                Pos++;
            }
            return v;
        }

        public void Skip(long n)
        {
            if (Pos + n > limit) { Over = true; Pos = limit; return; }
            Pos += n;
        }

        public void Align()
        {
            if ((Pos & 7) != 0) Skip(8 - (Pos & 7));
        }

        /// <summary>
        /// Walks from the root one bit at a time and returns the 0-based symbol. It returns -1 when
        /// the bits run out, when the path reaches an empty slot, or when no leaf is found within
        /// 24 bits.
        /// </summary>
        public int Huffman(Tree t)
        {
            int node = 0;
            for (int depth = 0; depth < 24; depth++)
            {
                int next = t.Next[node * 2 + Bit()];
                if (Over) return -1;
                if (next < 0) return -next - 1;
                // Node 0 is the root and is never anyone's child, so a 0 entry means no code has
                // this prefix.
                if (next == 0) return -1;
                node = next;
            }
            return -1;
        }
    }

    /// <summary>Two entries per node, by the next bit: the child node, or a negative 1-based symbol.</summary>
    private sealed class Tree
    {
        public readonly int[] Next;
        /// <summary>
        /// Each code is walked MSB first over bits[s] bits. Node k owns entries 2k and 2k+1. A leaf
        /// is stored as -(s + 1) so that symbol 0 stays distinct from an empty slot.
        /// </summary>
        public Tree(ReadOnlySpan<uint> codes, ReadOnlySpan<byte> bits)
        {
            var nodes = new List<int> { 0, 0 };
            for (int s = 0; s < codes.Length; s++)
            {
                int node = 0;
                for (int j = bits[s] - 1; j >= 0; j--)
                {
                    int bit = (int)(codes[s] >>> j) & 1, at = node * 2 + bit;
                    if (j == 0) { nodes[at] = -(s + 1); break; }
                    if (nodes[at] <= 0)
                    {
                        // The new node's index is Count / 2, taken before its two empty entries
                        // are appended.
                        nodes[at] = nodes.Count / 2;
                        nodes.Add(0); nodes.Add(0);
                    }
                    node = nodes[at];
                }
            }
            Next = nodes.ToArray();
        }
    }

    /// <summary>Only the per-window values, so building a Channel() call's scratch is no allocation.</summary>
    private struct Ics
    {
        public bool EightShort;
        public int MaxSfb, Groups, NumSwb;
        public int G0, G1, G2, G3, G4, G5, G6, G7;
        public readonly int GroupLength(int g) => g switch
        {
            0 => G0, 1 => G1, 2 => G2, 3 => G3, 4 => G4, 5 => G5, 6 => G6, _ => G7,
        };
        public void SetGroupLength(int g, int v)
        {
            switch (g)
            {
                case 0: G0 = v; break; case 1: G1 = v; break; case 2: G2 = v; break;
                case 3: G3 = v; break; case 4: G4 = v; break; case 5: G5 = v; break;
                case 6: G6 = v; break; default: G7 = v; break;
            }
        }
    }

    /// <summary>
    /// Cumulative coefficient offsets of the band edges: up to 1024 for long windows, 128 for short
    /// ones. The band count is the table length minus one.
    /// </summary>
    private static readonly short[] Long96 = { 0,4,8,12,16,20,24,28,32,36,40,44,48,52,56,64,72,80,88,96,108,120,132,144,156,172,188,212,240,276,320,384,448,512,576,640,704,768,832,896,960,1024 };
    private static readonly short[] Long64 = { 0,4,8,12,16,20,24,28,32,36,40,44,48,52,56,64,72,80,88,100,112,124,140,156,172,192,216,240,268,304,344,384,424,464,504,544,584,624,664,704,744,784,824,864,904,944,984,1024 };
    private static readonly short[] Long48 = { 0,4,8,12,16,20,24,28,32,36,40,48,56,64,72,80,88,96,108,120,132,144,160,176,196,216,240,264,292,320,352,384,416,448,480,512,544,576,608,640,672,704,736,768,800,832,864,896,928,1024 };
    private static readonly short[] Long32 = { 0,4,8,12,16,20,24,28,32,36,40,48,56,64,72,80,88,96,108,120,132,144,160,176,196,216,240,264,292,320,352,384,416,448,480,512,544,576,608,640,672,704,736,768,800,832,864,896,928,960,992,1024 };
    private static readonly short[] Long24 = { 0,4,8,12,16,20,24,28,32,36,40,44,52,60,68,76,84,92,100,108,116,124,136,148,160,172,188,204,220,240,260,284,308,336,364,396,432,468,508,552,600,652,704,768,832,896,960,1024 };
    private static readonly short[] Long16 = { 0,8,16,24,32,40,48,56,64,72,80,88,100,112,124,136,148,160,172,184,196,212,228,244,260,280,300,320,344,368,396,424,456,492,532,572,616,664,716,772,832,896,960,1024 };
    private static readonly short[] Long8 = { 0,12,24,36,48,60,72,84,96,108,120,132,144,156,172,188,204,220,236,252,268,288,308,328,348,372,396,420,448,476,508,544,580,620,664,712,764,820,880,944,1024 };
    private static readonly short[] Short96 = { 0,4,8,12,16,20,24,32,40,48,64,92,128 };
    private static readonly short[] Short48 = { 0,4,8,12,16,20,28,36,44,56,68,80,96,112,128 };
    private static readonly short[] Short24 = { 0,4,8,12,16,20,24,28,36,44,52,64,76,92,108,128 };
    private static readonly short[] Short16 = { 0,4,8,12,16,20,24,28,32,40,48,60,72,88,108,128 };
    private static readonly short[] Short8 = { 0,4,8,12,16,20,24,28,36,44,52,60,72,88,108,128 };

    /// <summary>Sampling-frequency index to its long and short window band tables; none for an index past 12.</summary>
    private static (short[] Long, short[] Short)? Bands(int sfIndex) => sfIndex switch
    {
        0 or 1 => (Long96, Short96),
        2 => (Long64, Short96),
        3 or 4 => (Long48, Short48),
        5 => (Long32, Short48),
        6 or 7 => (Long24, Short24),
        8 or 9 or 10 => (Long16, Short16),
        11 or 12 => (Long8, Short8),
        _ => null,
    };

    /// <summary>
    /// Returns -1 when no rate is within half a hertz. The order follows the sampling-frequency
    /// index, so 44100 gives 4.
    /// </summary>
    internal static int RateIndex(double rate)
        => Array.FindIndex(Rates, r => Math.Abs(r - rate) < 0.5);
    private static readonly int[] Rates = { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };

    public int Channels { get; }
    /// <summary>
    /// The element id each frame must carry: 0 is a single channel element, 1 a channel pair.
    /// </summary>
    public int Element => Channels == 1 ? 0 : 1;

    /// <summary>The most bytes a frame may take: 768 a channel, and some room besides.</summary>
    public int MaxLength => 768 * Channels + 64;
    /// <summary>
    /// Counts every call, including ones that fail or get an empty limit.
    /// </summary>
    public int Parses { get; private set; }

    private AacFrameParser(int channels, short[] longBands, short[] shortBands)
    { Channels = channels; this.longBands = longBands; this.shortBands = shortBands; }

    public static AacFrameParser? Create(int objectType, int sfIndex, int channels)
    {
        // Only object type 2 with one or two channels. Any other type or count gets no parser, and
        // so does a rate index without band tables.
        if (objectType != 2 || channels is < 1 or > 2) return null;
        (short[] Long, short[] Short)? bands = Bands(sfIndex);
        return bands is null ? null : new AacFrameParser(channels, bands.Value.Long, bands.Value.Short);
    }

    // ---- ICS and sections ---------------------------------------------------

    private bool IcsInfo(ref Bits r, out Ics ics)
    {
        ics = default;
        // A set reserved bit rejects the frame.
        if (r.Bit() != 0) return false;             // ics_reserved
        // window_sequence; 2 means eight short windows.
        int seq = r.Read(2);
        r.Bit();                                    // window_shape
        if (seq == 2)
        {
            ics.EightShort = true;
            ics.MaxSfb = r.Read(4);
            // There is one bit per window after the first, MSB first: a set bit joins the current
            // group and a clear bit opens a new one. For example, 1100110 gives groups of 3, 1, 3
            // and 1.
            int grouping = r.Read(7);
            ics.Groups = 1;
            ics.SetGroupLength(0, 1);
            for (int i = 0; i < 7; i++)
                if (((grouping >> (6 - i)) & 1) != 0)
                    ics.SetGroupLength(ics.Groups - 1, ics.GroupLength(ics.Groups - 1) + 1);
                else { ics.SetGroupLength(ics.Groups, 1); ics.Groups++; }
            ics.NumSwb = shortBands.Length - 1;
        }
        else
        {
            ics.MaxSfb = r.Read(6);
            // Predictor data belongs to another profile, so it rejects the frame.
            if (r.Bit() != 0) return false;         // predictor_data_present
            ics.Groups = 1;
            ics.SetGroupLength(0, 1);
            ics.NumSwb = longBands.Length - 1;
        }
        // Rejects a truncated header, and any max_sfb beyond the window's band count.
        return !r.Over && ics.MaxSfb <= ics.NumSwb;
    }

    /// <summary>
    /// A channel element's body, from global_gain on. A common window's <paramref name="shared"/>
    /// is the pair's ICS info. The section data is read into <paramref name="bands"/> by group;
    /// the scale factors are checked to stay in range, while the first noise band's nine-bit
    /// value and the noise and intensity bands' codes are read but not tracked.
    /// </summary>
    private bool Channel(ref Bits r, bool commonWindow, Ics shared, Span<byte> bands)
    {
        // The starting level for the scale-factor differences below.
        int globalGain = r.Read(8);
        Ics ics = shared;
        // With a common window the pair's shared ICS is used, and no ics_info is read here.
        if (!commonWindow && !IcsInfo(ref r, out ics)) return false;

        int maxSfb = ics.MaxSfb;
        // Section lengths take 3 bits in short windows and 5 in long ones. An all-ones value
        // continues the run; for example, a long run of 31 then 4 is 35.
        int countBits = ics.EightShort ? 3 : 5, countEsc = (1 << countBits) - 1;
        for (int g = 0; g < ics.Groups; g++)
        {
            int k = 0;
            while (k < maxSfb)
            {
                int cb = r.Read(4);
                // Codebook 12 is reserved.
                if (cb == 12) return false;
                int run = 0, part;
                do
                {
                    part = r.Read(countBits);
                    run += part;
                    if (r.Over || k + run > maxSfb) return false;
                } while (part == countEsc);
                // Entries are indexed g * 64 + sfb. Every band below maxSfb in every group is
                // written before it is read, so leftovers from an earlier call never leak in.
                for (int i = 0; i < run; i++) bands[g * 64 + k + i] = (byte)cb;
                k += run;
            }
        }

        // The level starts at global_gain and must stay within 0..255 after every step. The uint
        // cast rejects both a negative and an over-large value in one compare.
        int offset = globalGain;
        bool firstNoise = true;
        for (int g = 0; g < ics.Groups; g++)
        {
            for (int sfb = 0; sfb < maxSfb; sfb++)
            {
                int cb = bands[g * 64 + sfb];
                if (cb == 0) continue;
                if (cb == 13 && firstNoise)
                {
                    r.Read(9);                                      // the first carries the seed in nine bits
                    firstNoise = false;
                    continue;
                }
                int dpcm = r.Huffman(ScaleFactors);
                if (dpcm < 0) return false;
                if (cb is 13 or 14 or 15) continue;                 // noise and intensity: not a level
                offset += dpcm - 60; if ((uint)offset > 255) return false;
            }
        }

        if (r.Bit() != 0)                                       // pulse_data_present
        {
            if (ics.EightShort) return false;                   // long windows only for pulses
            int count = r.Read(2) + 1, start = r.Read(6);
            // The start band must name a long band. Each 5-bit offset moves on from that band's
            // edge, and the 4-bit amplitude is read and discarded.
            if (start >= longBands.Length - 1) return false;
            int position = longBands[start];
            for (int i = 0; i < count; i++) { position += r.Read(5); if (position > 1023) return false; r.Read(4); }
        }

        if (r.Bit() != 0)                                       // tns_data_present
        {
            // Short windows give 8 windows, with 1-bit filter counts, 4-bit lengths, 3-bit orders
            // and orders up to 7. A long window gives 1 window with 2-, 6- and 5-bit fields and
            // orders up to 12.
            int nfilt = ics.EightShort ? 8 : 1, maxOrder = ics.EightShort ? 7 : 12;
            for (int w = 0; w < nfilt; w++)
            {
                int n = r.Read(ics.EightShort ? 1 : 2);
                if (n == 0) continue;
                int hi = r.Bit();
                for (int j = 0; j < n; j++)
                {
                    r.Read(ics.EightShort ? 4 : 6);             // length
                    int order = r.Read(ics.EightShort ? 3 : 5);
                    if (order > maxOrder) return false;
                    if (order == 0) continue;
                    // Reads the direction bit, then the bit kept in resolution. Each coefficient
                    // takes hi + 3 - resolution bits; for example, order 4 with hi 1 and
                    // resolution 0 skips 16 bits.
                    r.Bit(); int resolution = r.Bit();
                    r.Skip(order * (hi + 3 - resolution));
                }
            }
        }

        if (r.Bit() != 0) return false;                         // gain_control_data_present, SSR only

        short[] bandTable = ics.EightShort ? shortBands : longBands;
        for (int g = 0; g < ics.Groups; g++)
            for (int sfb = 0; sfb < maxSfb; sfb++)
            {
                int cb = bands[g * 64 + sfb];
                if (cb == 0 || cb is 13 or 14 or 15) continue;
                // Books 1 to 4 decode four coefficients per code and books 5 to 11 decode two, so
                // this loop counts codes. For example, band width 16, group length 3 and book 3
                // give 12 codes.
                int step = cb < 5 ? 4 : 2;
                int coeffs = (bandTable[sfb + 1] - bandTable[sfb]) * ics.GroupLength(g) / step;
                Tree tree = Spectral[cb - 1];
                for (int n = 0; n < coeffs; n++)
                {
                    int index = r.Huffman(tree);
                    if (index < 0) return false;
                    switch (cb)
                    {
                        case 1: case 2: case 5: case 6:
                            break;                              // signed books, signs in the code
                        case 3: case 4:
                            int packed = index, test = 0;
                            // Four base-3 digits, with a sign bit after each nonzero one.
                            while (test++ < 4) { if (packed % 3 != 0) r.Bit(); packed /= 3; }
                            break;
                        case 7: case 8:
                            // Pairs of values 0-7, with a sign bit for each nonzero value.
                            if (index / 8 != 0) r.Bit();
                            if (index % 8 != 0) r.Bit();
                            break;
                        case 9: case 10:
                            // Pairs of values 0-12, signed the same way.
                            if (index / 13 != 0) r.Bit();
                            if (index % 13 != 0) r.Bit();
                            break;
                        default:
                        {
                            // Pairs of values 0-16, where 16 is an escape. The escapes follow both
                            // sign bits.
                            int left = index / 17, right = index % 17;
                            if (left != 0) r.Bit();
                            if (right != 0) r.Bit();
                            if (left == 16 && !Escape(ref r)) return false;
                            if (right == 16 && !Escape(ref r)) return false;
                            break;
                        }
                    }
                    if (r.Over) return false;
                }
            }
        return !r.Over;
    }

    /// <summary>
    /// Leading ones each lengthen a word that starts at 4 bits, and a zero ends the prefix. Up to
    /// eight ones are accepted, for a 12-bit word; nine reject the escape.
    /// </summary>
    private static bool Escape(ref Bits r)
    {
        int bits = 4;
        while (r.Bit() == 1 && bits < 13) bits++;
        if (bits == 13 || r.Over) return false;
        r.Read(bits);
        return !r.Over;
    }

    // ---- The frame ----------------------------------------------------------

    /// <summary>Parses through a raw_data_block's blocks; the length consumed, or -1 where it fails.</summary>
    public unsafe int Parse(byte* p, int limit)
    {
        Parses++;
        if (limit <= 0) return -1;
        // The limit is in bytes; the reader counts bits.
        var r = new Bits(p, limit * 8L);
        // Two halves of 512 bytes, one for each channel of a pair, each holding 8 groups of 64
        // bands.
        Span<byte> bands = stackalloc byte[1024];
        int singles = 0, pairs = 0;
        // Gives up after 64 elements without an END.
        for (int block = 0; block < 64; block++)
        {
            // Accepts 0 single channel, 1 pair, 4 data stream, 6 fill and 7 end. Every other id
            // rejects the frame.
            int id = r.Read(3);
            if (r.Over) return -1;
            switch (id)
            {
                case 0:
                    // The element instance tag is not checked.
                    r.Read(4);
                    if (!Channel(ref r, false, default, bands)) return -1;
                    singles++;
                    break;
                case 1:
                {
                    r.Read(4);
                    Ics shared = default;
                    bool common = r.Bit() == 1;
                    if (common)
                    {
                        if (!IcsInfo(ref r, out shared)) return -1;
                        // Value 3 is reserved. Value 1 carries one mask bit for each band in each
                        // group.
                        int ms = r.Read(2);
                        if (ms == 3) return -1;
                        if (ms == 1) r.Skip((long)shared.Groups * shared.MaxSfb);
                    }
                    if (!Channel(ref r, common, shared, bands)) return -1;
                    // The second channel uses the upper half of the scratch.
                    if (!Channel(ref r, common, shared, bands.Slice(512))) return -1;
                    pairs++;
                    break;
                }
                case 4:
                {
                    r.Read(4);
                    // Reads the alignment flag, then the byte count, where 255 takes an 8-bit
                    // extension.
                    bool byteAlign = r.Bit() == 1;
                    int count = r.Read(8);
                    if (count == 255) count += r.Read(8);
                    if (byteAlign) r.Align();
                    r.Skip(count * 8L);
                    break;
                }
                case 6:
                {
                    int count = r.Read(4);
                    // A count of 15 adds an 8-bit extension minus one; for example, an extension
                    // of 10 gives 24 bytes.
                    if (count == 15) count += r.Read(8) - 1;
                    r.Skip(count * 8L);
                    break;
                }
                case 7:
                    // The block is padded to a byte after END, and the padding counts in the
                    // length.
                    r.Align();
                    if (r.Over) return -1;
                    // Exactly one element of the configured kind; any other mix rejects the frame.
                    return Channels == 1 ? (singles == 1 && pairs == 0 ? (int)(r.Pos / 8) : -1)
                                         : (pairs == 1 && singles == 0 ? (int)(r.Pos / 8) : -1);
                default:
                    return -1;
            }
            if (r.Over) return -1;
        }
        return -1;
    }

    /// <summary>
    /// The window is capped at MaxLength, so a longer frame never decodes whatever is available.
    /// </summary>
    public unsafe bool Decodes(byte* p, long available)
        => Parse(p, (int)Math.Min(MaxLength, available)) > 0;

    /// <summary>
    /// What a bounded walk needs of a frame: the access unit's length - decoded, not read off a
    /// length field - given it opens with an expected element, decodes to its own end and is not
    /// all zeros.
    /// </summary>
    public unsafe int? FrameLength(byte* p, long available)
    {
        if (available <= 0) return null;
        // The first three bits are the opening element's id.
        int element = *p >> 5;                                      // the id opens a raw_data_block
        if (element != Element && element != 4 && element != 6) return null;
        int length = Parse(p, (int)Math.Min(MaxLength, available));
        if (length <= 0) return null;
        // A frame that decodes but holds only zero bytes is refused.
        for (int i = 0; i < length; i++) if (p[i] != 0) return length;
        return null;
    }
}
