using System.Collections.Generic;
using System.IO;

namespace Priderel.Core;

/// <summary>
/// A part's tracks, as far as it got. A segment goes only where a track has a positive length,
/// so a track that never received a sample is named by no part.
/// </summary>
public sealed class Mp4PartProbe : IPartProbe
{
  public PartContent Probe(string sessionDir, ManifestPart part)
  {
    var tracks = new List<PartTrack>();
    var path = Path.Combine(sessionDir, part.File);
    // An empty part file is not read; it comes back with no tracks, so it names no segment.
    if (PartNames.Size(sessionDir, part.File) == 0)
      return new PartContent(part.File, part.StartSeconds, tracks);
    var media = Mp4Reader.Read(path);
    if (media.Video is { } video) Add(tracks, 0, video);
    // Key 0 is kept for video even when there is none, so audio keys always start at 1, in the
    // reader's order.
    var key = 1;
    foreach (var audio in media.Audio) Add(tracks, key++, audio);
    return new PartContent(part.File, part.StartSeconds, tracks);
  }

  private static void Add(List<PartTrack> tracks, int key, Mp4MediaTrack t)
  {
    var start = t.StartSeconds;
    var duration = t.EndSeconds - start;
    // A track that ends at or before its start adds nothing. An audio track whose AAC configuration
    // names one channel is the microphone's.
    var mono = t.IsAudio && t.Descriptions.FirstOrDefault() is { Length: >= 36 } entry && ForeignRepair.AudioConfig(entry)?.Channels == 1;
    if (duration > 0) tracks.Add(new PartTrack(key, [new TrackSegment(start, duration, false)], mono));
  }

  /// <summary>
  /// None for a part still in progress — without its movie box — or one cut short, so that
  /// placing it on the timeline cannot go on and name that length as its true one.
  /// </summary>
  public double? DurationSeconds(string path)
  {
    var media = Mp4Reader.Read(path);
    return media.HasMoov && media.TornTailBytes == 0 && media.FragmentsDropped == 0 && media.Problems.Count == 0
      && media.LengthSeconds is { } seconds && seconds > 0 ? seconds : null;
  }
}
