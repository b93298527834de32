using System.Buffers.Binary;
using System.Text;

namespace Priderel.Core;

/// <summary>
/// Mend parts a dead segmenter left open.
///
/// A track fragment (traf) whose tfhd names a track the part's moov does
/// not describe is an orphan. Its box type is rewritten to `free`, so
/// players skip it instead of trying to play it.
/// </summary>
public static class PartRepair
{
    /// <summary>
    /// Convert every orphan track fragment in the file into a free box.
    /// Returns the number of fragments converted, 0 when the file has no
    /// moov, or null when the file cannot be read or written.
    /// </summary>
    public static int? NeutralizeOrphanFragments(string path)
    {
        try
        {
            // Others may keep reading the part while its box types are rewritten.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            var top = Children(fs, 0, fs.Length);
            if (top == null) return null;
            var moov = top.FirstOrDefault(b => b.Type == "moov");
            // A default Box has a null Type, which means no top-level moov was found.
            if (moov.Type == null) return 0;

            // Every track the moov describes.
            var tracks = new HashSet<uint>();
            foreach (var trak in Children(fs, moov.BodyStart, moov.End) ?? new List<Box>())
                if (trak.Type == "trak")
                    foreach (var tkhd in Children(fs, trak.BodyStart, trak.End) ?? new List<Box>())
                        if (tkhd.Type == "tkhd")
                        {
                            // tkhd: version/flags then creation, modification
                            // (4/4 at v0, 8/8 at v1), then track_ID.
                            var read = Read(fs, tkhd.BodyStart, 24);
                            // A tkhd too short to hold a track id adds nothing, so that track's
                            // fragments will count as orphans.
                            if (read != null)
                                tracks.Add(BinaryPrimitives.ReadUInt32BigEndian(read.AsSpan(read[0] == 1 ? 20 : 12)));
                        }

            // Every moof at the top level: an orphan is any traf whose tfhd
            // track is absent from the moov.
            int freed = 0;
            foreach (var moof in top.Where(b => b.Type == "moof"))
                foreach (var traf in Children(fs, moof.BodyStart, moof.End) ?? new List<Box>())
                {
                    if (traf.Type != "traf") continue;
                    // Only the first tfhd in a traf is consulted.
                    var tfhd = (Children(fs, traf.BodyStart, traf.End) ?? new List<Box>())
                        .FirstOrDefault(b => b.Type == "tfhd");
                    if (tfhd.Type == null) continue;
                    // tfhd: version/flags, then the track id.
                    var id = Read(fs, tfhd.BodyStart, 8);
                    if (id != null && !tracks.Contains(BinaryPrimitives.ReadUInt32BigEndian(id.AsSpan(4))))
                    {
                        // Only the 4-byte type after the size field changes. Box sizes stay the
                        // same, so every later offset still holds.
                        fs.Seek(traf.Offset + 4, SeekOrigin.Begin);
                        fs.Write("free"u8);
                        freed++;
                    }
                }
            // Flush(true) pushes the rewrite through to the disk, not just the OS cache.
            if (freed > 0) fs.Flush(true);
            return freed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and permission failures become null; other exceptions propagate.
            return null;
        }
    }

    /// <summary>
    /// Neutralize the orphan fragments of every part the manifest knows,
    /// note each touched part in the manifest and save it when anything
    /// changed. Returns the total fragments converted.
    /// </summary>
    public static int RepairParts(string dir)
    {
        var manifest = ManifestStore.Load(dir);
        if (manifest == null) return 0;
        int total = 0;
        foreach (var part in manifest.Parts)
        {
            var path = Path.Combine(dir, part.File);
            if (!File.Exists(path)) continue;
            var n = NeutralizeOrphanFragments(path);
            // Both a null result (unreadable) and 0 leave the manifest untouched.
            if (n is > 0)
            {
                total += n.Value;
                manifest.Notes.Add($"{part.File}: {n} orphan fragment headers made readable (traf → free)");
            }
        }
        if (total > 0) ManifestStore.Save(dir, manifest);
        return total;
    }

    private static byte[]? Read(FileStream fs, long offset, int n)
    {
        if (offset < 0 || offset + n > fs.Length) return null;
        var b = new byte[n];
        fs.Seek(offset, SeekOrigin.Begin);
        fs.ReadExactly(b);
        return b;
    }

    /// <summary>
    /// The boxes whose headers lie wholly inside [start,end). Listing stops
    /// at the first box whose size does not fit the region; null when a
    /// header cannot be read.
    /// </summary>
    private static List<Box>? Children(FileStream fs, long start, long end)
    {
        var children = new List<Box>();
        long pos = start;
        while (pos + 8 <= end)
        {
            var h = Read(fs, pos, 8);
            if (h == null) return null;
            long size = BinaryPrimitives.ReadUInt32BigEndian(h);
            long hdr = 8;
            var type = Encoding.Latin1.GetString(h, 4, 4);
            if (size == 1)
            {
                var x = Read(fs, pos + 8, 8);
                if (x == null) return null;
                // A 64-bit size above long.MaxValue turns negative here and is then rejected as
                // torn.
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(x);
                hdr = 16;
            }
            // Size 0 runs to the end of the region.
            if (size == 0) size = end - pos; // box to the end of the region
            // The boxes already listed are kept.
            if (size < hdr || pos + size > end) break; // torn header: stop here
            children.Add(new Box(type, pos, hdr, size));
            // Size is at least the header length, so each pass advances by at least 8 bytes.
            pos += size;
        }
        return children;
    }

    private readonly record struct Box(string Type, long Offset, long HeaderLength, long Size)
    {
        public long BodyStart => Offset + HeaderLength;
        public long End => Offset + Size;
    }
}
