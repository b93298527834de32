using System.Numerics;

namespace Priderel.Core;

public static partial class ForeignRepair
{
    /// <summary>MSB-first bit writer with Annex B emulation prevention on output.</summary>
    internal sealed class BitWriter
    {
        readonly List<byte> o = [];

        /// <summary>
        /// Whenever n is on a byte boundary a zero byte is appended first, so the last byte always
        /// holds the partial bits.
        /// </summary>
        int n;   // Bits written.

        /// <summary>
        /// Writes the low `bits` bits of v, most significant first; zero or negative bits writes
        /// nothing.
        /// </summary>
        public void Put(int v, int bits)
        {
            for (var k = bits - 1; k >= 0; k--)
            {
                if (n % 8 == 0)
                {
                    o.Add(0);
                }

                if (((v >> k) & 1) == 1)
                {
                    o[^1] |= (byte)(0x80 >> (n % 8));
                }

                n++;
            }
        }

        /// <summary>
        /// Exp-Golomb: len−1 zero bits, then v+1 in len bits. Example: v=3 gives m=4, len=3, so
        /// 00100.
        /// </summary>
        public void Ue(int v)
        {
            var m = v + 1;
            var len = 32 - BitOperations.LeadingZeroCount((uint)m);

            Put(0, len - 1);
            Put(m, len);
        }

        /// <summary>Copies raw bits [from, to).</summary>
        public void Copy(byte[] raw, int from, int to)
        {
            var r = new BitReader(raw) { Pos = from };

            // When to <= from nothing is copied; bits past the end of raw (Bit() is null) are
            // written as 0.
            for (var p = from; p < Math.Max(from, to); p++)
            {
                Put(r.Bit() ?? 0, 1);
            }
        }

        /// <summary>The NAL unit: the header followed by the written bytes, with their trailing
        /// all-zero bytes removed and emulation prevention inserted.</summary>
        public byte[] Nal(ReadOnlySpan<byte> header)
        {
            var body = new List<byte>(o);

            // Keeps at least one byte, so an all-zero body becomes a single zero byte.
            while (body.Count > 1 && body[^1] == 0)
            {
                body.RemoveAt(body.Count - 1);
            }

            var e = new List<byte>(header.ToArray());
            var zeros = 0;

            foreach (var b in body)
            {
                // After two zero bytes, a byte 0 to 3 gets 0x03 put before it, so the payload
                // never holds a start code. The header is never scanned.
                if (zeros >= 2 && b <= 3)
                {
                    e.Add(3);
                    zeros = 0;
                }

                e.Add(b);
                zeros = b == 0 ? zeros + 1 : 0;
            }

            return e.ToArray();
        }
    }
}
