namespace Priderel.Core;

using System.Buffers.Binary;
using System.Text;

/// <summary>Reads the box structure of MP4/QuickTime files, so that broken captures can be repaired
/// against healthy reference files from the same device.</summary>
public static partial class ForeignRepair
{
    /// <summary>Classify a file's top-level structure from its box headers alone, never decoding it.
    /// <c>null</c> when the file cannot be opened or does not open with a known box; a failure while
    /// reading an opened file propagates.</summary>
    public static Layout? LayoutOf(string path)
    {
        FileStream fs;
        try
        {
            fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        using (fs)
        {
            long size = fs.Length;
            var header = new byte[16];
            long position = 0, bytesSkipped = 0;
            var brand = "";
            var extents = new List<(long Data, long End)>();
            bool hasMoov = false, hasFragments = false, first = true;

            bool mdatOverrun = false;
            while (position + 8 <= size)
            {
                var head = BoxAt(position);
                if (head is null)
                    break;
                (long rawSize, string tag, int headerSize, byte[] bytes) = head.Value;
                if (!KnownBoxes.Contains(tag))
                {
                    // A file that does not open with a known box is not one we can read. Past the
                    // first known box, an unknown one is skipped up to the next known box.
                    if (first)
                        return null;
                    long? skip = FirstKnownBox(position);
                    if (skip is null)
                        break;
                    bytesSkipped += skip.Value - position;
                    position = skip.Value;
                    continue;
                }
                first = false;

                if (tag is "ftyp" && bytes.Length >= 12)
                    brand = Encoding.Latin1.GetString(bytes, 8, 4);
                if (tag is "mdat")
                {
                    // A declared length is trusted only where it ends the file or a known box
                    // follows it; otherwise the rest of the file is taken as the frames.
                    long end = position + rawSize;
                    if (rawSize >= headerSize && end > size)
                        mdatOverrun = true;
                    if (rawSize < headerSize || end > size)
                        end = size; // torn: the rest of the file IS the frames
                    else if (end < size)
                    {
                        head = BoxAt(end);
                        if (head is null || !KnownBoxes.Contains(head.Value.Tag))
                            end = size; // nothing known behind it: the declared length is wrong
                    }
                    extents.Add((position + headerSize, end));
                    position = end;
                    continue;
                }
                if (tag is "moov") hasMoov = true;
                if (tag is "moof") hasFragments = true;

                if (rawSize < 8)
                    break;
                position += rawSize;
            }
            return first
                ? null // nothing known anywhere: a random file, not a capture
                : new Layout(brand.Trim(), extents, hasMoov, hasFragments, size, mdatOverrun, bytesSkipped);

            // One box header. Throws on real IO failure.
            (long RawSize, string Tag, int HeaderSize, byte[] Bytes)? BoxAt(long at)
            {
                if (fs.Seek(at, SeekOrigin.Begin) != at)
                    return null;
                int count = fs.ReadAtLeast(header.AsSpan(), 16, throwOnEndOfStream: false);
                if (count < 8)
                    return null;
                long raw = BinaryPrimitives.ReadUInt32BigEndian(header);
                int headerSize = 8;
                string tag = Encoding.Latin1.GetString(header, 4, 4);
                if (raw == 1 && count >= 16)
                {
                    raw = (long)BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8));
                    headerSize = 16;
                }
                return (raw == 0 ? size - at : raw, tag, headerSize, header);
            }

            long? FirstKnownBox(long from)
            {
                for (long scan = from + 1; scan + 8 <= size; scan++)
                {
                    var head = BoxAt(scan);
                    if (head is null)
                        return null; // the rest is unreadable: nothing to land on
                    if (head.Value.RawSize >= 8 && KnownBoxes.Contains(head.Value.Tag))
                        return scan;
                }
                return null;
            }
        }
    }
    /// <summary>The RBSP of a NAL unit: emulation-prevention bytes (00 00 03) stripped.</summary>
    internal static byte[] Rbsp(ReadOnlySpan<byte> data, int skip, int max = 64)
    {
        var outputBytes = new List<byte>(max);
        int zeros = 0;
        for (int i = skip; i < data.Length && outputBytes.Count < max; i++)
        {
            byte value = data[i];
            if (zeros >= 2 && value == 3) { zeros = 0; continue; }
            zeros = value == 0 ? zeros + 1 : 0;
            outputBytes.Add(value);
        }
        return outputBytes.ToArray();
    }

    internal static unsafe byte[] Rbsp(byte* pointer, long available, int max = 24)
    {
        var outputBytes = new byte[max];
        int produced = 0, zeros = 0;
        for (long i = 0; i < available && produced < max; i++)
        {
            byte value = pointer[i];
            if (zeros >= 2 && value == 3) { zeros = 0; continue; }
            zeros = value == 0 ? zeros + 1 : 0;
            outputBytes[produced++] = value;
        }
        return produced == max ? outputBytes : outputBytes[..produced];
    }

    /// <summary>The parameter sets of a video sample entry, read from its <c>avcC</c> or <c>hvcC</c>
    /// box. <c>null</c> when there is none or it is torn.</summary>
    internal static ParamSets? ParamSetsOf(byte[] entry, Codec codec)
    {
        foreach (var (tag, start, end) in Children(entry, 86, entry.Length))
        {
            if (codec == Codec.H264 && tag == "avcC" && end - start >= 7)
            {
                var sets = new ParamSets();
                // avcC: version 1, profile, compat, level, 0xFC|(lengthSize-1), then SPS, then PPS.
                sets.NalLengthSize = (entry[start + 4] & 3) + 1;
                int at = start + 5;
                {
                    int n = entry[at++] & 0x1F;
                    for (int i = 0; i < n && at + 2 <= end; i++)
                    {
                        int len = entry[at] << 8 | entry[at + 1];
                        at += 2;
                        if (at + len > end)
                            return null;
                        sets.Sps.Add(entry[at..(at + len)]);
                        at += len;
                    }
                }
                if (at >= end) return null;
                {
                    int n = entry[at++];
                    for (int i = 0; i < n && at + 2 <= end; i++)
                    {
                        int len = entry[at] << 8 | entry[at + 1];
                        at += 2;
                        if (at + len > end)
                            return null;
                        sets.Pps.Add(entry[at..(at + len)]);
                        at += len;
                    }
                }
                return sets;
            }

            if (codec == Codec.Hevc && tag == "hvcC" && end - start >= 23)
            {
                var sets = new ParamSets();
                // HEVCDecoderConfigurationRecord (ISO/IEC 14496-15 §8.3.3). Its offsets differ from
                // avcC's: byte 21 carries the NAL length size in its low two bits, byte 22 the
                // number of arrays, and EACH array states which NAL type it holds — an array may
                // mix parameter sets with SEI, so the triple is sorted by type, not by position.
                int p = start;
                sets.NalLengthSize = (entry[p + 21] & 3) + 1;
                int arrays = entry[p + 22];
                p += 23;
                for (int a = 0; a < arrays && p + 3 <= end; a++)
                {
                    int type = entry[p] & 0x3F;
                    int n = entry[p + 1] << 8 | entry[p + 2];
                    p += 3;
                    for (int i = 0; i < n && p + 2 <= end; i++)
                    {
                        int len = entry[p] << 8 | entry[p + 1];
                        p += 2;
                        if (p + len > end)
                            return null;
                        var nal = entry[p..(p + len)];
                        p += len;
                        if (type == 32) sets.Vps.Add(nal);
                        else if (type == 33) sets.Sps.Add(nal);
                        else if (type == 34) sets.Pps.Add(nal);
                    }
                }
                return sets;
            }
        }
        return null;
    }

    /// <summary>The boxes inside a range of a buffer, such as a sample entry past its fixed part.</summary>
    internal static IEnumerable<(string Tag, int Start, int End)> Children(byte[] bytes, int start, int end)
    {
        int position = start;
        while (position + 8 <= end)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(position));
            int headerSize = 8;
            string tag = Encoding.Latin1.GetString(bytes, position + 4, 4);
            if (size == 1)
            {
                if (position + 16 > end) yield break;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(bytes.AsSpan(position + 8));
                headerSize = 16;
            }
            else if (size == 0)
                size = end - position;
            if (size < headerSize || position + size > end)
                yield break;
            yield return (tag, position + headerSize, (int)(position + size));
            position += (int)size;
        }
    }

    private static (int Start, int End)? Child(byte[] bytes, (int Start, int End) range, string name)
    {
        foreach (var (tag, start, end) in Children(bytes, range.Start, range.End))
            if (tag == name) return (start, end);
        return null;
    }

    private static uint U32(byte[] bytes, int index) => BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(index));

    /// <summary>The whole <c>moov</c> box of a file, read by walking the chain of top-level boxes —
    /// kilobytes, where the file may be gigabytes. <c>null</c> when there is none to speak of.</summary>
    internal static byte[]? ReadMoov(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            long size = fs.Length, position = 0;
            var header = new byte[16];
            while (position + 8 <= size)
            {
                fs.Position = position;
                int n = fs.ReadAtLeast(header, 16, throwOnEndOfStream: false);
                if (n < 8) return null;
                long boxSize = BinaryPrimitives.ReadUInt32BigEndian(header);
                if (boxSize == 1 && n >= 16)
                    boxSize = (long)BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8));
                else if (boxSize == 0)
                    boxSize = size - position;
                if (Encoding.Latin1.GetString(header, 4, 4) == "moov")
                {
                    if (boxSize > 256 << 20 || position + boxSize > size || boxSize < 8) return null;
                    var moov = new byte[boxSize];
                    fs.Position = position;
                    fs.ReadExactly(moov);
                    return moov;
                }
                if (boxSize < 8) return null; // torn chain: no more to find
                position += boxSize;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>A healthy file read as a reference for repair: its video codec, parameter sets,
    /// timing and AAC audio tracks, read structurally and never decoded. <c>null</c> for anything
    /// that is not an intact H.264 or HEVC MP4/QuickTime file.</summary>
    public static Reference? LoadReference(string path)
    {
        var layout = LayoutOf(path);
        if (layout is null || !layout.HasMoov && !layout.HasFragments)
            return null;

        Mp4Media media;
        try
        {
            media = Mp4Reader.Read(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
        var video = media.Video;
        if (video is null || video.Descriptions.Count == 0 || video.Timescale == 0)
            return null;

        var entry = video.Descriptions[video.Samples[0].Description < video.Descriptions.Count
            ? video.Samples[0].Description : 0];
        if (entry.Length < 86) return null;
        var codec = Encoding.Latin1.GetString(entry, 4, 4) switch
        {
            "avc1" or "avc3" => Codec.H264,
            "hvc1" or "hev1" => Codec.Hevc,
            _ => (Codec?)null,
        };
        if (codec is null) return null;
        var sets = ParamSetsOf(entry, codec.Value);
        if (sets is null || sets.Sps.Count == 0 || sets.Pps.Count == 0
            || (codec == Codec.Hevc && sets.Vps.Count == 0))
            return null;

        double seconds = video.EndSeconds - video.StartSeconds;
        var reference = new Reference
        {
            Path = path,
            Brand = layout.Brand,
            Codec = codec.Value,
            Video = video,
            VideoEntry = entry,
            Params = sets,
            Fps = seconds > 0 ? video.Samples.Count / seconds : 0,
            Reorders = video.Samples.Take(90).Any(s => s.CompositionOffset != 0),
            Date = File.GetLastWriteTimeUtc(path),
            EditMediaTimes = EditMediaTimesOf(path),
        };

        // Every AAC audio track the file holds whose configuration a frame parser accepts.
        var audio = new List<AudioTrackRef>();
        foreach (var track in media.Audio)
        {
            if (track.Descriptions.Count == 0) continue;
            var aEntry = track.Descriptions[0];
            if (aEntry.Length < 36
                || Encoding.Latin1.GetString(aEntry, 4, 4) != "mp4a") continue;
            var aConfig = AudioConfig(aEntry);
            if (aConfig is null) continue;
            var (objectType, rateIdx, rate, chans) = aConfig.Value;
            if (AacFrameParser.Create(objectType, rateIdx, chans) is null) continue;
            audio.Add(new AudioTrackRef
            {
                Template = track,
                Entry = aEntry,
                Channels = chans,
                SampleRate = rate,
                ObjectType = objectType,
                RateIndex = rateIdx,
                // The track's own edit list gives where its media begins.
                TrimTicks = reference.EditMediaTimes.TryGetValue(track.Id, out var edit) && edit > 0 ? edit : 0,
            });
        }
        reference.Audio = audio;
        return reference;
    }

    /// <summary>The AAC configuration of an <c>mp4a</c> entry: its AudioSampleEntry, the QuickTime
    /// version 1 or 2 extension where present, then the <c>esds</c> box.</summary>
    internal static (int ObjectType, int RateIndex, double Rate, int Channels)? AudioConfig(byte[] entry)
    {
        const int sound = 36; // box header and 28-byte AudioSampleEntry
        int version = entry[16] << 8 | entry[17];
        int at = sound + (version == 2 ? 36 : version == 1 ? 16 : 0);
        if (at > entry.Length)
            return null;
        byte[]? esds = null;
        foreach (var (tag, s, e) in Children(entry, at, entry.Length))
            if (tag == "esds") { esds = entry[s..e]; break; }
        if (esds is null || esds.Length < 8)
            return null;

        // esds: version+flags, then the MPEG-4 object descriptor tower.
        int p = 4;
        static int Tag(byte[] b, ref int p, out int length)
        {
            length = 0;
            if (p >= b.Length)
                return -1;
            int tag = b[p++];
            while (p < b.Length)
            {
                byte next = b[p++];
                length = length << 7 | next & 0x7F;
                if ((next & 0x80) == 0)
                    break;
            }
            return tag;
        }
        if (Tag(esds, ref p, out _) != 3 || p + 3 > esds.Length)
            return null;
        byte flags = esds[p + 2];
        p += 3;
        if ((flags & 0x80) != 0) p += 2;   // dependsOn
        if ((flags & 0x40) != 0 && p < esds.Length) p += 1 + esds[p]; // URL
        if ((flags & 0x20) != 0) p += 2;   // OCR
        if (Tag(esds, ref p, out _) != 4)
            return null;
        p += 13;
        if (Tag(esds, ref p, out int length) != 5 || length < 2 || p + 2 > esds.Length)
            return null;
        var config = new BitReader(esds[p..Math.Min(esds.Length, p + length)]);
        int objectType = (int)(config.Bits(5) ?? 0);
        if (objectType == 31) objectType = 32 + (int)(config.Bits(6) ?? 0);
        int rateIdx = (int)(config.Bits(4) ?? 15);
        double rate;
        if (rateIdx == 15) { rate = config.Bits(24) ?? 0; rateIdx = AacFrameParser.RateIndex(rate); }
        else if (rateIdx < AacRates.Length) rate = AacRates[rateIdx];
        else return null;
        int chans = (int)(config.Bits(4) ?? 0);
        if (objectType is 5 or 29)
        {
            // SBR/PS: the extension rate follows, then the underlying object type.
            if ((config.Bits(4) ?? 15) == 15) config.Bits(24);
            objectType = (int)(config.Bits(5) ?? 0);
            if (objectType == 31) objectType = 32 + (int)(config.Bits(6) ?? 0);
        }
        return rateIdx < 0 ? null : (objectType, rateIdx, rate, chans);
    }

    /// <summary>Each track's media time origin as its edit list declares it: the media time of the
    /// first edit that is not empty. Keyed by track id; an empty map where none is declared.</summary>
    internal static Dictionary<uint, long> EditMediaTimesOf(string path)
    {
        var times = new Dictionary<uint, long>();
        var moov = ReadMoov(path);
        if (moov is null) return times;
        foreach (var (tag, start, end) in Children(moov, 8, moov.Length))
        {
            if (tag != "trak") continue;
            if (Child(moov, (start, end), "tkhd") is not { } hdr
                || Child(moov, (start, end), "edts") is not { } edts
                || Child(moov, edts, "elst") is not { } elst) continue;
            uint id = U32(moov, hdr.Start + (moov[hdr.Start] == 1 ? 20 : 12));
            byte version = moov[elst.Start];
            int count = (int)U32(moov, elst.Start + 4), at = elst.Start + 8;
            int entry = version == 1 ? 20 : 12;
            for (int i = 0; i < count && at + entry <= elst.End; i++, at += entry)
            {
                long mediaTime = version == 1
                    ? (long)BinaryPrimitives.ReadUInt64BigEndian(moov.AsSpan(at + 8))
                    : (int)U32(moov, at + 4);
                // A negative media time marks an empty edit, not an origin.
                if (mediaTime >= 0) { times[id] = mediaTime; break; }
            }
        }
        return times;
    }

    /// <summary>Files in the folder that look like they came from the same device.</summary>
    public static List<string> ReferenceCandidates(string broken, int limit = 40)
    {
        string? folder = Path.GetDirectoryName(Path.GetFullPath(broken));
        if (folder is null)
            return [];
        string brand = LayoutOf(broken)?.Brand ?? "";
        var found = new List<(string Path, bool Brand, DateTime Modified)>();
        IEnumerable<string> names;
        try { names = Directory.EnumerateFiles(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
        foreach (string candidate in names)
        {
            string name = Path.GetFileName(candidate);
            if (string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(broken), StringComparison.OrdinalIgnoreCase)
                || name.StartsWith('.'))
                continue;
            try { if ((File.GetAttributes(candidate) & FileAttributes.Hidden) != 0) continue; }
            catch (IOException) { continue; }
            string extension = Path.GetExtension(candidate).ToLowerInvariant();
            if (extension is not (".mp4" or ".mov" or ".m4v") || IsRescuedName(name))
                continue;
            var layout = LayoutOf(candidate);
            if (layout is not null && (layout.HasMoov || layout.HasFragments))
                found.Add((candidate, layout.Brand == brand, File.GetLastWriteTimeUtc(candidate)));
        }
        // Same container brand first, then most recent — a file from another device carries a
        // different frame size and can never match, so it is noise in the list.
        return found
            .OrderBy(x => x.Brand ? 0 : 1).ThenByDescending(x => x.Modified)
            .Take(limit).Select(x => x.Path).ToList();
    }

    /// <summary>Whether a file's own name marks it as one of ours — recognized without parsing it,
    /// so the app can hide it and the sweep can skip it before opening the file at all.</summary>
    public static bool IsRescuedName(string name) =>
        RescuedSuffixes.Any(name.Contains);

    /// <summary>A filename no other file in the folder already holds — a wholetake result is valuable
    /// enough to never overwrite something the user already has.</summary>
    public static string OutputPath(string broken, string suffix = "(päästetud)")
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(broken)) ?? ".";
        string stem = Path.GetFileNameWithoutExtension(broken) + " " + suffix;
        string output = Path.Combine(folder, stem + ".mp4");
        for (int index = 2; File.Exists(output) || Directory.Exists(output); index++)
            output = Path.Combine(folder, $"{stem} {index}.mp4");
        return output;
    }

    /// <summary>If <c>path</c> is a plain base <c>.mp4</c>, every track it has a rendition of —
    /// per sample, per chunk, from the boxes, never decoded. <c>null</c> when it is not one.</summary>
    internal static List<TrackModel>? TrackModels(string path)
    {
        var moov = ReadMoov(path);
        if (moov is null) return null;
        var tracks = new List<TrackModel>();
        foreach (var (tag, start, end) in Children(moov, 8, moov.Length))
            if (tag == "trak" && TrackModelOf(moov, (start, end)) is { } track)
                tracks.Add(track);
        return tracks;
    }

    private static TrackModel? TrackModelOf(byte[] b, (int Start, int End) trak)
    {
        if (Child(b, trak, "mdia") is not { } mdia
            || Child(b, mdia, "mdhd") is not { } mdhd
            || Child(b, mdia, "hdlr") is not { } hdlr
            || Child(b, mdia, "minf") is not { } minf
            || Child(b, minf, "stbl") is not { } stbl
            || Child(b, stbl, "stsd") is not { } stsd)
            return null;
        int version = b[mdhd.Start];
        if (hdlr.End - hdlr.Start < 12 || stsd.End - stsd.Start < 16)
            return null;
        int entryAt = stsd.Start + 8;
        var track = new TrackModel
        {
            Timescale = (int)U32(b, mdhd.Start + (version == 1 ? 20 : 12)),
            Handler = Encoding.Latin1.GetString(b, hdlr.Start + 8, 4),
            Format = Encoding.Latin1.GetString(b, entryAt + 4, 4),
        };
        long entrySize = U32(b, entryAt);
        if (entrySize >= 8 && entryAt + entrySize <= stsd.End)
            track.Entry = b[entryAt..(int)(entryAt + entrySize)];

        if (Child(b, stbl, "stsz") is not { } stsz || stsz.End - stsz.Start < 12)
            return null;
        int fixedSize = (int)U32(b, stsz.Start + 4);
        int count = (int)U32(b, stsz.Start + 8);
        if (fixedSize != 0)
        {
            if (count is < 0 or >= 50_000_000)
                return null;
            track.SampleSizes.AddRange(Enumerable.Repeat(fixedSize, count));
        }
        else
        {
            if (stsz.Start + 12L + 4L * count > stsz.End)
                return null;
            for (int i = 0; i < count; i++)
                track.SampleSizes.Add((int)U32(b, stsz.Start + 12 + 4 * i));
        }

        if (Child(b, stbl, "stts") is { } stts)
        {
            int entries = (int)U32(b, stts.Start + 4);
            for (int i = 0; i < entries && stts.Start + 8 + 8 * i + 8 <= stts.End; i++)
            {
                int n = (int)U32(b, stts.Start + 8 + 8 * i);
                int delta = (int)U32(b, stts.Start + 12 + 8 * i);
                if (n > 0 && n < 50_000_000)
                    track.Deltas.AddRange(Enumerable.Repeat(delta, n));
            }
        }

        var offsets = new List<long>();
        if (Child(b, stbl, "stco") is { } stco)
        {
            int n = (int)U32(b, stco.Start + 4);
            for (int i = 0; i < n && stco.Start + 8 + 4 * i + 4 <= stco.End; i++)
                offsets.Add(U32(b, stco.Start + 8 + 4 * i));
        }
        else if (Child(b, stbl, "co64") is { } co64)
        {
            int n = (int)U32(b, co64.Start + 4);
            for (int i = 0; i < n && co64.Start + 8 + 8 * i + 8 <= co64.End; i++)
                offsets.Add((long)BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(co64.Start + 8 + 8 * i)));
        }

        var runs = new List<(int FirstChunk, int PerChunk)>();
        if (Child(b, stbl, "stsc") is { } stsc)
        {
            int n = (int)U32(b, stsc.Start + 4);
            for (int i = 0; i < n && stsc.Start + 8 + 12 * i + 12 <= stsc.End; i++)
                runs.Add(((int)U32(b, stsc.Start + 8 + 12 * i), (int)U32(b, stsc.Start + 12 + 12 * i)));
        }

        bool pcm = track.Handler == "soun" && PcmFormats.Contains(track.Format);
        if (pcm)
        {
            int soundVersion = b[entryAt + 16] << 8 | b[entryAt + 17];
            int channels = b[entryAt + 24] << 8 | b[entryAt + 25];
            int bits = b[entryAt + 26] << 8 | b[entryAt + 27];
            track.SampleRate = U32(b, entryAt + 32) >> 16;
            int width = channels * Math.Max(8, bits) / 8;
            if (track.Format == "in24")
                width = channels * 3;
            else if (track.Format is "in32" or "fl32")
                width = channels * 4;
            else if (track.Format == "fl64")
                width = channels * 8;
            // QuickTime version 1 adds the bytes per frame after the base fields; version 2
            // states the rate, the channels and the bits per channel itself.
            if (soundVersion == 1 && entryAt + 48 <= stsd.End)
            {
                int perFrame = (int)U32(b, entryAt + 44);
                if (perFrame > 0)
                    width = perFrame;
            }
            if (soundVersion == 2 && entryAt + 64 <= stsd.End)
            {
                track.SampleRate = BitConverter.UInt64BitsToDouble((ulong)U32(b, entryAt + 40) << 32
                    | U32(b, entryAt + 44));
                width = (int)(U32(b, entryAt + 48) * U32(b, entryAt + 56)) / 8;
            }
            track.PcmBytesPerFrame = width is > 0 and <= 64 ? width : 0;
        }

        int sample = 0;
        for (int ci = 0; ci < offsets.Count; ci++)
        {
            int chunk = ci + 1;
            int perChunk = 1;
            foreach (var run in runs.AsEnumerable().Reverse())
                if (run.FirstChunk <= chunk) { perChunk = run.PerChunk; break; }
            if (sample + perChunk > track.SampleSizes.Count)
                break;
            long length = 0;
            for (int s = sample; s < sample + perChunk; s++)
                length += track.SampleSizes[s];
            // QuickTime stores uncompressed audio with one-byte samples, so a chunk's sample
            // count is in frames and its length comes from the frame width.
            if (track.PcmBytesPerFrame > 0 && track.SampleSizes.Count > 0 && track.SampleSizes[0] == 1)
                length = (long)perChunk * track.PcmBytesPerFrame;
            track.Chunks.Add((offsets[ci], length, perChunk));
            sample += perChunk;
        }
        return track;
    }
}
