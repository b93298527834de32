/*
 * Records a fingerprint of each delivered recording in the session folder's delivered.json.
 * Register builds a Fingerprint from the file's name, size, the given id and duration, and
 * HeadTailHash. It merges the Fingerprint into the stored list and writes the JSON back through a
 * temporary file. HeadTailHash streams bytes into an incremental SHA-256 by way of Feed. Exists
 * only reports whether the JSON file is present.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Priderel.Core
{
    public static class DeliveredLink
    {
        public const string FileName = "delivered.json";
        /// <summary>
        /// 4 &lt;&lt; 20 is 4,194,304 bytes, the size of each head and tail piece.
        /// </summary>
        const long Chunk = 4 << 20;

        public static bool Exists(string sessionDir)
            => File.Exists(Path.Combine(sessionDir, FileName));

        // Pikk salvestus hashitakse 4 MiB ainult alguse ja lõpu järgi, täisfaili kasutaja ootaks
        // mõne fraktsiooni sekundi asemel. Vahet sama alguse ja sama kuju erinevate lõppude vahel
        // nii ei märka, see on loobumine, mitte juhuslik eelarvamus.
        public static string HeadTailHash(string path)
        {
            using var fs = File.OpenRead(path);
            using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long len = fs.Length;
            // Files up to 8 MiB are hashed whole. A 10 MiB file instead hashes bytes 0–4 MiB and
            // then 6–10 MiB, so any longer file costs the same 8 MiB of reading.
            if (len <= Chunk * 2) { Feed(fs, h, len); }
            else
            {
                Feed(fs, h, Chunk);
                fs.Seek(len - Chunk, SeekOrigin.Begin);
                Feed(fs, h, Chunk);
            }
            return Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant();
        }

        /// <summary>
        /// Reads at most count bytes from the current position in 80 KiB pieces, and stops early if
        /// the stream ends first.
        /// </summary>
        static void Feed(Stream s, IncrementalHash h, long count)
        {
            var buf = new byte[81920];
            while (count > 0)
            {
                int r = s.Read(buf, 0, (int)Math.Min(buf.Length, count));
                if (r <= 0) { break; }
                h.AppendData(buf, 0, r);
                count -= r;
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the delivered file or the session folder can't be
        /// read or written. Returns true once the JSON has been replaced.
        /// </summary>
        public static bool Register(string deliveredPath, string sessionDir, string id, double durationSeconds)
        {
            try
            {
                var fp = new Fingerprint(
                    id, Path.GetFileName(deliveredPath), new FileInfo(deliveredPath).Length,
                    durationSeconds, HeadTailHash(deliveredPath));
                var jsonPath = Path.Combine(sessionDir, FileName);
                Delivered d;
                try
                {
                    // A missing file raises FileNotFoundException, which is an IOException, so the
                    // first registration starts from an empty list. Unreadable or malformed JSON
                    // also starts from an empty list.
                    d = JsonSerializer.Deserialize<Delivered>(File.ReadAllText(jsonPath)) ?? new Delivered();
                }
                catch (Exception ex) when (ex is IOException or JsonException) { d = new Delivered(); }
                // An entry with the same file name, size and head/tail hash is replaced rather
                // than duplicated. Id and duration play no part in the match.
                d.Files.RemoveAll(f => f.FileName == fp.FileName && f.Bytes == fp.Bytes
                                    && f.Sha256OfFirst4MBAndLast4MB == fp.Sha256OfFirst4MBAndLast4MB);
                d.Files.Add(fp);
                // The JSON is written beside the target and then moved over it, so delivered.json
                // is swapped whole instead of being rewritten in place.
                var tmp = jsonPath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, jsonPath, overwrite: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }

        sealed class Delivered
        {
            [JsonPropertyName("v")] public int V { get; set; } = 1;
            [JsonPropertyName("files")] public List<Fingerprint> Files { get; set; } = new();
        }

        public sealed record Fingerprint(
            [property: JsonPropertyName("id")] string Id,
            [property: JsonPropertyName("fileName")] string FileName,
            [property: JsonPropertyName("bytes")] long Bytes,
            [property: JsonPropertyName("durationSeconds")] double DurationSeconds,
            [property: JsonPropertyName("sha256OfFirst4MBAndLast4MB")] string Sha256OfFirst4MBAndLast4MB);
    }
}
