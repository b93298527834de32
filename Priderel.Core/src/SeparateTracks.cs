namespace Priderel.Core;

/// <summary>
/// Building the separated-track copy of the finished take.
///
/// The mp4 the session delivered is untouched. What this leaves behind is <b>one more mp4</b> —
/// the same picture, and each sound as its own track — for a person who uploads rather than
/// rebalances: a video editor puts a music bed under an unedited screen recording by making it
/// an audio track of its own. Cut a silence, ship the video; there is no mix left to repair.
///
/// A recording without a screen gets no copy — separated <i>video</i> is the point, and a copy
/// of the sound alone would be the existing stem directory in a wrapper.
/// </summary>
public static class SeparateTracks
{
    /// <summary>What to call the extra file — <c>{take name} {suffix}</c>.</summary>
    public static string Name(string deliveredPath, string suffix)
        => Path.GetFileNameWithoutExtension(deliveredPath) + " " + suffix;

    /// <summary>One stem per file, as the session wrote them, oldest sound first.</summary>
    public static IReadOnlyList<string> Stems(string sessionDir)
    {
        // A missing folder gives no stems, so Make writes nothing.
        if (!Directory.Exists(sessionDir)) return new List<string>();
        // Ordinal, so the order does not depend on the culture.
        return Directory.EnumerateFiles(sessionDir, StemWriter.Prefix + "*" + StemWriter.Extension)
            .Order(StringComparer.Ordinal).ToList();
    }

    /// <summary>Whether a copy is made at all: asked for, allowed by the licence, and a recording with a picture.</summary>
    public static bool Wanted(bool setting, bool allowedByLicence, bool soundOnly)
        => setting & allowedByLicence && !soundOnly;

    /// <summary>Two stems or more.</summary>
    public static bool Worth(int stems) => stems >= 2;

    /// <summary>
    /// Write the copy, noting in the manifest why when encoding or writing failed.
    /// </summary>
    /// <returns>The file written, or null when there was nothing to write.</returns>
    public static string? Make(string sessionDir, string deliveredPath, string suffix,
                               IStemEncoder encoder, int sampleRate = 48000, int channels = 2)
    {
        var stems = Stems(sessionDir);
        // With fewer than two stems there is no copy and nothing is written.
        if (!Worth(stems.Count)) return null;
        // The name is chosen before encoding and numbered so it never overwrites an existing file.
        var path = SessionPaths.UniqueDestination(Path.GetDirectoryName(deliveredPath)!,
            Name(deliveredPath, suffix), Extension);
        try
        {
            var encoded = new List<string>();
            for (var i = 0; i < stems.Count; i++)
            {
                // Each encoded file sits beside its stem and is matched by IsStem, so RemoveMedia
                // clears it.
                var m4a = Path.ChangeExtension(stems[i], ".m4a");
                if (!encoder.Encode(stems[i], m4a, sampleRate, channels))
                {
                    // The first encoding failure stops the copy. Files already encoded stay in the
                    // folder.
                    ManifestStore.AddNote(sessionDir, "separate tracks: encoding failed for " + Path.GetFileName(stems[i])); return null;
                }
                encoded.Add(m4a);
            }
            Mux(deliveredPath, encoded, path);
            return path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Only IO, access and bad-data errors are caught here; anything else propagates.
            ManifestStore.AddNote(sessionDir, "separate tracks failed: " + e.Message);
            // Whatever part of the copy was written is deleted.
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return null;
        }
    }

    /// <summary>The copy's file extension.</summary>
    public const string Extension = "mp4";

    /// <summary>
    /// The delivered mp4 with its picture and each of the encoded sound files in it. The copy is
    /// assembled from the box tables — nothing is re-encoded — so the two are the same frames at
    /// the same instants, which is the whole reason the copy syncs with the mix.
    /// </summary>
    /// <param name="audioFiles">One encoded sound file per stem, oldest first.</param>
    public static void Mux(string videoFile, IReadOnlyList<string> audioFiles, string outPath)
    {
        // Source 0 is always the delivered video.
        var files = new List<string> { videoFile };
        var video = Mp4Reader.Read(videoFile).Video
                    ?? throw new InvalidDataException("the recording has no picture");
        var tracks = new List<Mp4OutTrack> { Copy(video, 0) };
        foreach (var file in audioFiles)
        {
            // Only the first audio track of each encoded file is used.
            var audio = Mp4Reader.Read(file).Audio.FirstOrDefault()
                        ?? throw new InvalidDataException(Path.GetFileName(file) + " has no audio");
            // files.Count before the Add is exactly the index this file gets in the list.
            tracks.Add(Copy(audio, files.Count));
            files.Add(file);
        }
        Mp4Writer.Write(outPath, files, tracks);
    }

    private static Mp4OutTrack Copy(Mp4MediaTrack from, int source)
    {
        var t = new Mp4OutTrack(from);
        foreach (var s in from.Samples)
        {
            // A sample's description index is checked before the description list is indexed.
            if (s.Description >= from.Descriptions.Count)
                throw new InvalidDataException("a sample names a missing sample description");
            // The track's start offset is added so each sample keeps its instant on the shared
            // timeline.
            t.Samples.Add(new Mp4OutSample(source, s.Offset, s.Size, from.StartOffsetTicks + s.DecodeTicks,
                s.Duration, s.CompositionOffset, s.Sync, t.DescriptionIndex(from.Descriptions[s.Description])));
        }
        return t;
    }
}

/// <summary>Encodes a raw PCM stem to an AAC .m4a; false when it could not.</summary>
public interface IStemEncoder
{
    bool Encode(string pcmPath, string m4aPath, int sampleRate, int channels);
}
