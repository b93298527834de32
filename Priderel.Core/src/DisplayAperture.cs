/*
 * Packs and unpacks a 16-byte rectangle: 16-bit X and Y at offsets 2 and 6, then 32-bit width and
 * height at 8 and 12, all in BitConverter's machine byte order.
 */
namespace Priderel.Core
{
    public static class DisplayAperture
    {
        public static (int X, int Y, int Width, int Height)? Parse(byte[] b, int cw, int ch)
        {
            if (b.Length < 16) { return null; }
            int x = BitConverter.ToInt16(b, 2), y = BitConverter.ToInt16(b, 6);
            int w = BitConverter.ToInt32(b, 8), h = BitConverter.ToInt32(b, 12);
            // Returns null unless the box is non-empty and lies wholly inside the cw by ch frame.
            if (w <= 0 || h <= 0 || x < 0 || y < 0 || x + w > cw || y + h > ch) { return null; }
            return (x, y, w, h);
        }

        public static byte[] Make(int x, int y, int w, int h)
        {
            var b = new byte[16];
            BitConverter.GetBytes((short)x).CopyTo(b, 2);
            BitConverter.GetBytes((short)y).CopyTo(b, 6);
            BitConverter.GetBytes(w).CopyTo(b, 8);
            BitConverter.GetBytes(h).CopyTo(b, 12);
            return b;
        }
    }
}
