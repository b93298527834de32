using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Priderel.Core;

/// <summary>
/// Joins the pieces of a timeline into one file, each track's samples taken from the parts the
/// pieces name. The result answers one question — did a file get written; the cause of a failure
/// goes to the session's notes.
/// </summary>
public sealed class Mp4SessionAssembler : ISessionAssembler
{
  public bool Assemble(string sessionDir, Timeline timeline, string outPath)
  {
    try
    {
      var paths = new List<string>();
      // Each part is read once. Number is its index in paths, which every written sample carries
      // as its Source.
      var media = new Dictionary<string, (int Number, Mp4Media Read)>(StringComparer.Ordinal);
      var tracks = new List<Mp4OutTrack>();

      foreach (var placed in timeline.Tracks.OrderBy(t => t.Key))
      {
        Mp4OutTrack? out_ = null;
        foreach (var piece in placed.Pieces)
        {
          if (!media.TryGetValue(piece.Part, out var read))
          {
            var path = Path.Combine(sessionDir, piece.Part);
            media[piece.Part] = read = (paths.Count, Mp4Reader.Read(path));
            paths.Add(path);
          }
          // A part without this track's key adds nothing to this track, but stays among the
          // sources.
          if (read.Read.ByKey(placed.Key) is not { } source) continue;
          // The first part that has the track sets the template and timescale for every piece
          // after it.
          out_ ??= new Mp4OutTrack(source);
          AddPiece(out_, source, read.Number, piece);
        }
        // A track with no sample in any piece's range is left out of the file.
        if (out_ is { Samples.Count: > 0 }) tracks.Add(out_);
      }

      Mp4Writer.Write(outPath, paths, tracks);
      return true;
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
    {
      ManifestStore.AddNote(sessionDir, "assembly failed: " + e.Message);
      // The partial output is removed. A failed delete is ignored, so the note and the false
      // result still stand.
      try { File.Delete(outPath); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
      return false;
    }
  }

  private static void AddPiece(Mp4OutTrack track, Mp4MediaTrack from, int source, PlacedPiece piece)
  {
    var fromScale = from.Timescale;
    var toScale = track.Timescale;

    // Media time is seconds in both tracks; every boundary is rounded once, so a run that follows
    // on from another lands exactly where that one stopped, whatever the two timescales are.
    var low = (long)Math.Round(piece.SourceStart * fromScale);
    var high = (long)Math.Round((piece.SourceStart + piece.Duration) * fromScale);
    var begin = (long)Math.Round(piece.At * toScale);

    var mapped = new Dictionary<int, int>();
    foreach (var sample in from.Samples)
    {
      // The range is half-open, so a sample at high belongs to the next piece. SourceStart 2 s and
      // Duration 3 s at timescale 1000 give low 2000 and high 5000.
      if (sample.DecodeTicks < low || sample.DecodeTicks >= high) continue;
      if (sample.Description >= from.Descriptions.Count)
        throw new InvalidDataException($"{piece.Part}: a sample names a missing sample description");
      // Each source description is looked up once per piece, and identical entries share one index
      // in the output.
      if (!mapped.TryGetValue(sample.Description, out var index))
        mapped[sample.Description] = index = track.DescriptionIndex(from.Descriptions[sample.Description]);

      var shift = sample.DecodeTicks - low;
      // Across timescales the start is rounded from seconds, not from the shifted tick. Example:
      // At 1.0, shift 45000 at 90000 and toScale 48000 give 1.5 s, which is tick 72000. A duration
      // of 3000 becomes 1600.
      var at = fromScale == toScale
        ? begin + shift
        : (long)Math.Round((piece.At + (double)shift / fromScale) * toScale);
      var lasts = fromScale == toScale
        ? sample.Duration
        : (uint)Math.Round((double)sample.Duration * toScale / fromScale);
      var composition = fromScale == toScale
        ? sample.CompositionOffset
        : (int)Math.Round((double)sample.CompositionOffset * toScale / fromScale);
      track.Samples.Add(new Mp4OutSample(source, sample.Offset, sample.Size, at, lasts, composition, sample.Sync, index));
    }
  }

  /// <summary>
  /// A part taken out as one file, unchanged: every sample keeps its own time, so nothing is shifted.
  /// </summary>
  public static Mp4Media RescueFile(string partPath, string outPath)
  {
    var media = Mp4Reader.Read(partPath);
    var tracks = new List<Mp4OutTrack>();
    // Tracks with no samples are dropped.
    foreach (var source in media.Tracks.Where(t => t.Samples.Count > 0))
    {
      var track = new Mp4OutTrack(source);
      foreach (var sample in source.Samples)
      {
        if (sample.Description >= source.Descriptions.Count)
          throw new InvalidDataException("a sample names a missing sample description");
        // Source is 0 because partPath is the only path handed to the writer.
        track.Samples.Add(new Mp4OutSample(0, sample.Offset, sample.Size, sample.DecodeTicks, sample.Duration,
          sample.CompositionOffset, sample.Sync, track.DescriptionIndex(source.Descriptions[sample.Description])));
      }
      tracks.Add(track);
    }
    Mp4Writer.Write(outPath, new[] { partPath }, tracks);
    return media;
  }
}


public readonly record struct Mp4OutSample(
  int Source, long Offset, int Size, long Ticks, uint Duration, int CompositionOffset, bool Sync, int Description);

/// <summary>
/// A track to be written. Its sample descriptions are the original entries, verbatim, each kept once.
/// </summary>
public sealed class Mp4OutTrack(Mp4MediaTrack template)
{
  public Mp4MediaTrack Template { get; } = template;
  public uint Timescale { get; } = template.Timescale;
  public List<Mp4OutSample> Samples { get; } = [];
  public List<byte[]> Descriptions { get; } = [];

  /// <summary>
  /// The source's edit: where in its media the movie begins, and whether the edit still runs for
  /// the whole length of the media rather than stopping that much earlier.
  /// </summary>
  public long EditMediaTime { get; set; }
  public bool EditKeepsLength { get; set; }

  public int DescriptionIndex(byte[] entry)
  {
    var found = Descriptions.FindIndex(d => d.AsSpan().SequenceEqual(entry));
    if (found >= 0) return found;
    Descriptions.Add(entry);
    return Descriptions.Count - 1;
  }
}
