/*
 * Builds file and folder names from a user title, or from a prefix, plus a time stamp. It replaces
 * unsafe characters, finds an unused path, maps the picture format to and from text, and reads a
 * PNG's size from its header.
 */
using System.IO;

namespace Priderel.Core
{
    public enum PictureFormat { Png, Jpg }

    public static class FileNames
    {
        /// <summary>
        /// Adds the Windows-reserved characters to the platform's own list, so the same characters
        /// are replaced whichever platform this runs on.
        /// </summary>
        static readonly char[] Invalid = Path.GetInvalidFileNameChars()
            .Concat([ '\\', '/', ':', '*', '?', '"', '<', '>', '|' ]).Distinct().ToArray();

        public static string Clean(string s)
        {
            var t = (s ?? "").Trim();
            if (t.Length == 0) { return ""; }
            // Each invalid or control character becomes '-', so "a/b:c" turns into "a-b-c". Null
            // or blank input gives an empty string.
            var buf = t.ToCharArray();
            for (int i = 0; i < buf.Length; i++)
            {
                if (Array.IndexOf(Invalid, buf[i]) >= 0 || char.IsControl(buf[i])) { buf[i] = '-'; }
            }
            return new string(buf);
        }

        public static string Join(string name, string stamp)
        {
            var n = Clean(name);
            // The stamp itself is not cleaned. A name that cleans to nothing leaves the stamp
            // alone.
            return n.Length == 0 ? stamp : n + " " + stamp;
        }

        public static string Recording(string prefix, string title, string stamp) =>
            Clean(title).Length > 0 ? Join(title, stamp) : Join(prefix, stamp);

        public static string Picture(string prefix, string title, string stamp, string screenshotWord) =>
            Clean(title).Length > 0 ? Join(title, stamp) : Join(prefix, screenshotWord + " " + stamp);

        public static string SeriesFolder(string prefix, string title, string stamp, string seriesWord) =>
            Clean(title).Length > 0 ? Join(title, stamp) : Join(prefix, seriesWord + " " + stamp);

        public static string FreePath(string folder, string name, string ext, Func<string, bool>? exists = null)
        {
            exists ??= File.Exists;
            var path = Path.Combine(folder, name + "." + ext);
            int n = 2;
            // Counts up from 2 until exists returns false, so with clip.mp4 taken the result is
            // "clip 2.mp4".
            while (exists(path)) { path = Path.Combine(folder, $"{name} {n}.{ext}"); n++; }
            return path;
        }

        public static string Extension(PictureFormat f) => f == PictureFormat.Jpg ? "jpg" : "png";

        /// <summary>
        /// Null, or any value other than jpg in any letter case, falls back to Png.
        /// </summary>
        public static PictureFormat ParseFormat(string? stored)
            => string.Equals(stored, "jpg", StringComparison.OrdinalIgnoreCase) ? PictureFormat.Jpg : PictureFormat.Png;

        public const int JpegQuality = 90;

        public static (int Width, int Height)? PngSize(ReadOnlySpan<byte> png)
        {
            if (png.Length < 24 || png[0] != 0x89 || png[1] != 'P' || png[2] != 'N' || png[3] != 'G') { return null; }
            // Width and height are the big-endian fields at bytes 16 and 20, right after the IHDR
            // chunk header. A non-positive value yields null.
            int w = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
            int h = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
            return w > 0 && h > 0 ? (w, h) : null;
        }
    }
}
