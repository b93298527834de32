/*
 * Builds an MP4 whose moov header comes before a single mdat holding every sample's bytes. Write
 * first lays each track out with Lay, which makes its decode times strictly increasing and derives
 * durations from them, then cuts samples into chunks, sorts all chunks by start time and gives
 * each its offset inside the mdat payload. Moov, Trak and SampleTable then emit the header through
 * Boxes, reading the chunk lists Write filled in, so Write must finish laying out chunks before it
 * builds any header. Last, the samples are copied from the source files in chunk order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static System.Buffers.Binary.BinaryPrimitives;

namespace Priderel.Core;

/// <summary>
/// Writes an MP4 whose header comes before the sample data. The description a track carries is
/// written out of that track's own entries, verbatim.
/// </summary>
public static partial class Mp4Writer
{
  /// <summary>
  /// Durations in mvhd, tkhd and elst are in this scale, milliseconds; ToMovie converts track ticks
  /// into it.
  /// </summary>
  private const uint MovieTimescale = 1000;
  private const double ChunkSeconds = 0.5;

  /// <summary>The time a sample starts, in seconds from the beginning of the movie.</summary>
  private static double Seconds(Laid t, int sample) => (double)(t.First + t.Ticks[sample]) / t.Track.Timescale;

  /// <summary>
  /// Writes the tracks to path, each sample's bytes copied from its source file. A chunk is a run of
  /// one track's samples from one source under one description, at most ChunkSeconds long; the
  /// chunks of all tracks follow each other in time order.
  /// </summary>
  public static void Write(string path, IReadOnlyList<string> sources, IReadOnlyList<Mp4OutTrack> tracks)
  {
    // Empty tracks are dropped here because Lay and the buffer sizing both read the first or
    // largest sample.
    var laid = tracks.Where(t => t.Samples.Count > 0).Select(Lay).ToList();
    if (laid.Count == 0) throw new InvalidDataException("no samples to write");
    var chunks = new List<(double At, Laid Track, int First, int Count)>();
    foreach (var t in laid)
    {
      var s = t.Track.Samples;
      // The loop runs to i == s.Count so the last run is flushed. For example, samples at 0, 0.2,
      // 0.4 and 0.6 s from one source and description give a chunk of three, since 0.6 - 0 >= 0.5,
      // then a chunk of one.
      for (int i = 1, first = 0; i <= s.Count; i++)
        if (i == s.Count || s[i].Source != s[first].Source || s[i].Description != s[first].Description
            || Seconds(t, i) - Seconds(t, first) >= ChunkSeconds)
        {
          chunks.Add((Seconds(t, first), t, first, i - first));
          first = i;
        }
    }
    // OrderBy is stable, so chunks at the same time keep the order of the tracks.
    chunks = chunks.OrderBy(c => c.At).ToList();
    // A byte offset within the mdat payload; because chunks are written back to back in this
    // order, each offset is the total size of all earlier chunks.
    long data = 0;
    foreach (var (_, t, first, count) in chunks)
    {
      // A track's own ticks strictly increase and the sort is stable, so each track's Chunks stay
      // in its sample order.
      t.Chunks.Add((first, count, data, t.Track.Samples[first].Description));
      for (var i = first; i < first + count; i++) data += t.Track.Samples[i].Size;
    }

    // The header's size depends on whether the offsets need 64 bits, and they on the header's size.
    var ftyp = Ftyp();
    // A 16-byte header with a 64-bit largesize is needed once the payload plus an 8-byte header
    // would overflow the 32-bit size.
    var mdatHead = data + 8 > uint.MaxValue ? 16 : 8;
    // Moov's length depends on wide but not on dataStart, so building it with a zero start gives
    // its true size for this test and for the real start.
    var wide = ftyp.Length + Moov(laid, 0, false).Length + mdatHead + data > uint.MaxValue;
    long dataStart = ftyp.Length + Moov(laid, 0, wide).Length + mdatHead;
    // One stream per source, opened only when first needed and closed in the finally block even if
    // a copy fails.
    var files = new FileStream?[sources.Count];
    try
    {
      using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
      output.Write(ftyp);
      output.Write(Moov(laid, dataStart, wide));
      var head = new Boxes();
      if (mdatHead == 16) head.U32(1).Ascii("mdat").U64((ulong)(data + 16));
      else head.U32((uint)(data + 8)).Ascii("mdat");
      output.Write(head.ToArray());
      // Sized to the largest sample so every read fits in one buffer.
      var buffer = new byte[laid.Max(t => t.Track.Samples.Max(s => s.Size))];
      foreach (var (_, t, first, count) in chunks)
        for (var i = first; i < first + count; i++)
        {
          var s = t.Track.Samples[i];
          var from = files[s.Source] ??= new FileStream(sources[s.Source], FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
          from.Position = s.Offset;
          // A source shorter than a sample's offset plus size makes this throw
          // EndOfStreamException, an IOException, which Assemble catches.
          from.ReadExactly(buffer, 0, s.Size);
          output.Write(buffer, 0, s.Size);
        }
    }
    finally
    {
      foreach (var f in files) f?.Dispose();
    }
  }

  private sealed class Laid(Mp4OutTrack track)
  {
    public Mp4OutTrack Track = track;
    /// <summary>
    /// Ticks of the first sample, never below zero; it becomes the track's delay in the movie, and
    /// Ticks are stored relative to it.
    /// </summary>
    public long First;
    public long[] Ticks = [];
    public uint[] Durations = [];
    public List<(int First, int Count, long Offset, int Description)> Chunks = [];
    public long MediaDuration;
  }

  private static Laid Lay(Mp4OutTrack track)
  {
    var samples = track.Samples;
    var t = new Laid(track)
    {
      First = Math.Max(0, samples[0].Ticks),
      Ticks = new long[samples.Count],
      Durations = new uint[samples.Count],
    };
    // Decode times are made strictly increasing, so that every sample has a clear successor.
    long previous = -1;
    for (var i = 0; i < samples.Count; i++)
    {
      // For example, ticks 100, 100, 150 with First 100 become 0, 1, 50; a negative first tick
      // becomes 0.
      var at = Math.Max(samples[i].Ticks - t.First, previous + 1);
      t.Ticks[i] = previous = at;
    }
    for (var i = 0; i < samples.Count; i++)
    {
      // Each duration is the gap to the next sample, so ticks 0, 1, 50 give 1 and 49; the last
      // keeps its own duration, at least 1.
      var held = i + 1 < samples.Count ? t.Ticks[i + 1] - t.Ticks[i] : Math.Max(1u, samples[i].Duration);
      t.Durations[i] = (uint)Math.Min(held, uint.MaxValue);
    }
    t.MediaDuration = t.Ticks[^1] + t.Durations[^1];
    return t;
  }

  private static byte[] Ftyp() => new Boxes().Begin("ftyp").Ascii("mp42").U32(0).Ascii("mp42").Ascii("mp41").Ascii("isom").End().ToArray();

  /// <summary>
  /// For example, 48000 ticks at timescale 48000 become 1000.
  /// </summary>
  private static long ToMovie(long ticks, uint timescale) => (long)Math.Round(ticks * (double)MovieTimescale / timescale);

  private static Boxes Matrix(Boxes b) =>
    b.U32(0x00010000).U32(0).U32(0).U32(0).U32(0x00010000).U32(0).U32(0).U32(0).U32(0x40000000);

  private static byte[] Moov(List<Laid> tracks, long dataStart, bool wide)
  {
    // The movie lasts until the latest track ends, counting its delay.
    long movie = tracks.Max(t => ToMovie(t.First + Shown(t), t.Track.Timescale));
    var b = new Boxes().Begin("moov");
    // The 64-bit version 1 layout is used only when the duration does not fit 32 bits; creation
    // and modification times are zero.
    if (movie > uint.MaxValue) b.Begin("mvhd", 1, 0).U64(0).U64(0).U32(MovieTimescale).U64((ulong)movie);
    else b.Begin("mvhd", 0, 0).U32(0).U32(0).U32(MovieTimescale).U32((uint)movie);
    b.U32(0x00010000).U16(0x0100).Zero(10);
    // Tracks are numbered 1 to n below, so the next free ID is n + 1.
    Matrix(b).Zero(24).U32((uint)tracks.Count + 1).End();
    for (var i = 0; i < tracks.Count; i++) Trak(b, tracks[i], (uint)(i + 1), dataStart, wide);
    return b.End().ToArray();
  }

  /// <summary>
  /// The length of a track's edit, which is not its duration when the edit starts past the
  /// beginning of the media and does not keep the media's length.
  /// </summary>
  private static long Shown(Laid t) => t.Track.EditMediaTime > 0 && !t.Track.EditKeepsLength
    ? Math.Max(1, t.MediaDuration - t.Track.EditMediaTime)
    : t.MediaDuration;

  /// <summary>
  /// One track; the offsets of its chunks are added to where the data starts here, once.
  /// </summary>
  private static void Trak(Boxes b, Laid t, uint id, long dataStart, bool wide)
  {
    var scale = t.Track.Timescale;
    var first = ToMovie(t.First, scale);
    var shown = ToMovie(Shown(t), scale);
    // The track spans its empty edit plus the shown part of its media, e.g. a 500 ms delay and 800
    // ms shown give 1300.
    var movieLength = first + shown;
    var media = t.Track.EditMediaTime;
    var source = t.Track.Template;

    b.Begin("trak");

    if (movieLength > uint.MaxValue) b.Begin("tkhd", 1, 3).U64(0).U64(0).U32(id).U32(0).U64((ulong)movieLength);
    else b.Begin("tkhd", 0, 3).U32(0).U32(0).U32(id).U32(0).U32((uint)movieLength);
    // A 60-byte tail is copied as is; otherwise one is built with zero size, volume 1.0 for audio
    // and 0 otherwise.
    if (source.TkhdTail.Length == 60) b.Raw(source.TkhdTail);
    else
    {
      Matrix(b.Zero(8).U16(0).U16(0).U16((ushort)(source.IsAudio ? 0x0100 : 0)).U16(0));
      b.U32(0).U32(0);
    }
    b.End();

    // An empty edit holds the track back until its first sample; the media edit skips what
    // lies before the media time.
    if (first > 0 || media > 0)
    {
      // Version 0 holds segment durations in 32 unsigned bits and media times in 32 signed bits;
      // any larger value needs version 1.
      var wideList = first > int.MaxValue || shown > uint.MaxValue || media > int.MaxValue;
      b.Begin("edts").Begin("elst", (byte)(wideList ? 1 : 0), 0).U32(first > 0 ? 2u : 1);
      if (wideList)
      {
        // The empty edit has media time -1, written as all ones, and rate 1.0.
        if (first > 0) b.U64((ulong)first).U64(ulong.MaxValue).U32(0x00010000);
        b.U64((ulong)shown).U64((ulong)media).U32(0x00010000);
      }
      else
      {
        if (first > 0) b.U32((uint)first).U32(uint.MaxValue).U32(0x00010000);
        b.U32((uint)shown).U32((uint)media).U32(0x00010000);
      }
      b.End().End();
    }

    b.Begin("mdia");
    if (t.MediaDuration > uint.MaxValue) b.Begin("mdhd", 1, 0).U64(0).U64(0).U32(scale).U64((ulong)t.MediaDuration);
    else b.Begin("mdhd", 0, 0).U32(0).U32(0).U32(scale).U32((uint)t.MediaDuration);
    // A fixed two-byte fallback is used unless the source's language is exactly two bytes; the
    // zero after it is the pre-defined field.
    b.Raw(source.Language.Length == 2 ? source.Language : [0x55, 0xC4]).U16(0).End();
    if (source.HdlrBox.Length > 0)
    {
      b.Raw(source.HdlrBox);
    }
    else
    {
      // The handler type is padded or cut to four characters, followed by reserved bytes and an
      // empty name.
      b.Begin("hdlr", 0, 0).U32(0).Ascii(source.Handler.PadRight(4)[..4]).Zero(12).Zero(1).End();
    }
    b.Begin("minf").Raw(source.MinfHeaderBoxes);
    SampleTable(b, t, dataStart, wide);
    b.End().End().End();
  }

  private static void SampleTable(Boxes b, Laid t, long dataStart, bool wide)
  {
    var samples = t.Track.Samples;
    var count = samples.Count;
    b.Begin("stbl");

    // Sample Description values are zero-based into this list; stsc adds one.
    b.Begin("stsd", 0, 0).U32((uint)t.Track.Descriptions.Count);
    foreach (var entry in t.Track.Descriptions) b.Raw(entry);
    b.End();

    var runs = new List<(uint Count, uint Value)>();
    // Run-length encodes consecutive equal values; stts and ctts share it, so runs is cleared
    // between them.
    void Run(uint value)
    {
      if (runs.Count > 0 && runs[^1].Value == value) runs[^1] = (runs[^1].Count + 1, value);
      else runs.Add((1, value));
    }
    foreach (var d in t.Durations) Run(d);
    b.Begin("stts", 0, 0).U32((uint)runs.Count);
    foreach (var (c, v) in runs) b.U32(c).U32(v);
    b.End();

    if (samples.Any(x => x.CompositionOffset != 0))
    {
      runs.Clear();
      foreach (var sample in samples) Run((uint)sample.CompositionOffset);
      // Negative offsets keep their two's-complement bits through the uint cast, and version 1
      // marks them as signed.
      b.Begin("ctts", (byte)(samples.Any(x => x.CompositionOffset < 0) ? 1 : 0), 0).U32((uint)runs.Count);
      foreach (var (c, v) in runs) b.U32(c).U32(v);
      b.End();
    }

    // With every sample a sync sample the stss box is left out.
    if (samples.Any(x => !x.Sync))
    {
      b.Begin("stss", 0, 0).U32((uint)samples.Count(x => x.Sync));
      for (var i = 0; i < count; i++) if (samples[i].Sync) b.U32((uint)(i + 1));
      b.End();
    }

    var map = new List<(uint First, uint Per, uint Description)>();
    for (var i = 0; i < t.Chunks.Count; i++)
    {
      var per = (uint)t.Chunks[i].Count;
      var desc = (uint)(t.Chunks[i].Description + 1);
      // An entry is added only where samples per chunk or description changes: chunks of 12, 12,
      // 12, 5 under one description give entries at chunks 1 and 4.
      if (map.Count == 0 || map[^1].Per != per || map[^1].Description != desc) map.Add(((uint)(i + 1), per, desc));
    }
    b.Begin("stsc", 0, 0).U32((uint)map.Count);
    foreach (var (first, per, desc) in map) b.U32(first).U32(per).U32(desc);
    b.End();

    // A default size of zero means every sample's size follows.
    b.Begin("stsz", 0, 0).U32(0).U32((uint)count);
    foreach (var sample in samples) b.U32((uint)sample.Size);
    b.End();

    if (wide)
    {
      b.Begin("co64", 0, 0).U32((uint)t.Chunks.Count);
      // Chunk offsets are absolute: the data start plus the chunk's offset within the mdat
      // payload.
      foreach (var (_, _, offset, _) in t.Chunks) b.U64((ulong)(dataStart + offset));
    }
    else
    {
      b.Begin("stco", 0, 0).U32((uint)t.Chunks.Count);
      foreach (var (_, _, offset, _) in t.Chunks) b.U32((uint)(dataStart + offset));
    }
    b.End().End();
  }

  private sealed class Boxes
  {
    /// <summary>
    /// The size is a placeholder that End patches, so boxes must be ended in the reverse order they
    /// were begun.
    /// </summary>
    public Boxes Begin(string type) { open.Push(ms.Position); return U32(0).Ascii(type); }
    public Boxes Begin(string type, byte version, uint flags) => Begin(type).U32((uint)version << 24 | flags);

    public Boxes End()
    {
      var start = open.Pop();
      var end = ms.Position;
      if (end - start > uint.MaxValue) throw new InvalidDataException("a header box grew beyond 4 GB");
      ms.Position = start;
      U32((uint)(end - start));
      ms.Position = end;
      return this;
    }

    public Boxes U16(ushort v) { WriteUInt16BigEndian(scratch, v); ms.Write(scratch, 0, 2); return this; }
    public Boxes U32(uint v) { WriteUInt32BigEndian(scratch, v); ms.Write(scratch, 0, 4); return this; }
    public Boxes U64(ulong v) { WriteUInt64BigEndian(scratch, v); ms.Write(scratch, 0, 8); return this; }
    public Boxes Ascii(string s) { ms.Write(Encoding.Latin1.GetBytes(s)); return this; }
    public Boxes Raw(ReadOnlySpan<byte> b) { ms.Write(b); return this; }
    public Boxes Zero(int count) { for (var i = 0; i < count; i++) ms.WriteByte(0); return this; }

    public byte[] ToArray() => ms.ToArray();

    private readonly MemoryStream ms = new();
    private readonly Stack<long> open = new();
    private readonly byte[] scratch = new byte[8];
  }
}
