/*
 * Merges a session's part files into one MP4 by copying compressed samples through a Media
 * Foundation source reader and sink writer. Assemble groups the timeline's placed pieces by part
 * file. It opens each part once to give every stream key a writer stream built from that part's
 * native media type, then starts writing and passes each part to CopyPart. CopyPart reads the
 * part's streams interleaved, keeps samples whose time falls inside a piece with the same key,
 * moves them onto the output timeline and writes them. Both passes number streams through KeysOf,
 * so the keys agree. A failure adds a note to the session manifest and removes the partial output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Priderel.Core;
using Vortice.MediaFoundation;

namespace Priderel.Windows.Rescue;

/// <summary>
/// Stream-copy assembler: remuxes ordered parts into one continuous MP4 via Media Foundation —
/// no re-encode. One sink-writer stream per recorded stream key; samples outside every kept range
/// are dropped. Source-reader timestamps are part timeline, so sample time =
/// <c>Units.From(piece.At + (t − Sᵢ))</c>.
/// </summary>
public sealed class MfSessionAssembler : ISessionAssembler
{
    public bool Assemble(string sessionDir, Timeline timeline, string outPath)
    {
        try
        {
            // A file left over from an earlier attempt is removed before the sink writer creates
            // the output.
            if (File.Exists(outPath)) File.Delete(outPath);
            // Pairs every piece with its track key, then groups the pairs by part file name, so
            // each part file is opened once per pass; g.Key is that file name relative to
            // sessionDir.
            var pieces = timeline.Tracks
                .SelectMany(t => t.Pieces.Select(p => (key: t.Key, p)))
                .GroupBy(x => x.p.Part).ToList();
            // With no pieces the method returns before the sink writer exists, so no output file
            // is created.
            if (pieces.Count == 0) return false;

            using var attrs = MediaFactory.MFCreateAttributes(2);
            attrs.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Mpeg4).CheckError();
            // Throttling is off so the writer accepts samples as fast as the copy loop reads them.
            attrs.Set(SinkWriterAttributeKeys.DisableThrottling, 1u).CheckError();
            using var writer = MediaFactory.MFCreateSinkWriterFromURL(outPath, null, attrs);
            var outStream = new Dictionary<int, int>();   // stream key → writer output index

            // Discover each part's streams, give each key a writer stream.
            foreach (var g in pieces)
            {
                using var reader = MediaFactory.MFCreateSourceReaderFromURL(Path.Combine(sessionDir, g.Key));
                foreach (var (si, key) in KeysOf(reader))
                {
                    // The first part that has a key fixes that key's media type. A key that no
                    // track uses gets no writer stream, so CopyPart skips its samples.
                    if (outStream.ContainsKey(key) || !timeline.Tracks.Any(t => t.Key == key)) continue;
                    using var mt = reader.GetNativeMediaType(si, 0);
                    int o = writer.AddStream(mt);
                    // The native type is used as both output and input, so samples pass through
                    // without re-encoding.
                    writer.SetInputMediaType(o, mt, null);
                    outStream[key] = o;
                }
            }

            // Every writer stream must exist before BeginWriting, which is why the discovery loop
            // runs over all parts first.
            writer.BeginWriting();
            foreach (var g in pieces)
                CopyPart(sessionDir, g.Key, g.ToList(), writer, outStream);
            writer.Finalize();
            return true;
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or System.Runtime.InteropServices.COMException
            or IOException or InvalidOperationException)
        {
            ManifestStore.AddNote(sessionDir, $"assembly failed: {ex.Message}");
            try { File.Delete(outPath); } catch (IOException) { /* best effort */ }
            return false;
        }
    }

    /// <summary>(source reader index, stream key) pairs.</summary>
    private static List<(int idx, int key)> KeysOf(IMFSourceReader reader)
    {
        // The counter advances only on non-video streams, so a part with video, audio, audio gives
        // keys 0, 1, 2.
        int audio = 1;   // keys: video = 0, audio streams = 1, 2, … in order
        return MfPartProbe.Streams(reader)
            .Select(s => (si: s.Index, key: s.Video ? 0 : audio++))
            .ToList();
    }

    private static void CopyPart(string dir, string part, List<(int key, PlacedPiece p)> pieces,
        IMFSinkWriter writer, Dictionary<int, int> outStream)
    {
        using var reader = MediaFactory.MFCreateSourceReaderFromURL(Path.Combine(dir, part));
        var map = KeysOf(reader).ToDictionary(x => x.idx, x => x.key);
        // Deselects everything, then reselects the probed streams, so the reads below deliver only
        // those streams.
        reader.SetStreamSelection(unchecked((int)SourceReaderIndex.AllStreams), false);
        foreach (int si in map.Keys) reader.SetStreamSelection(si, true);
        var ended = new HashSet<int>();
        // Runs until every mapped stream has reported end of stream or error. The set counts a
        // repeated flag on one stream only once.
        while (ended.Count < map.Count)
        {
            using var sample = reader.ReadSample(unchecked((int)SourceReaderIndex.AllStreams), 0,
                out int idx, out var flags, out long ts);
            // End of stream is recorded even when the same call returned no sample.
            if ((flags & (SourceReaderFlag.Error | SourceReaderFlag.EndOfStream)) != 0) ended.Add(idx);
            if ((flags & SourceReaderFlag.Error) != 0) throw new InvalidOperationException($"{part}: read error on stream {idx}");
            // Skips calls that return no sample, as well as streams with no key or with no writer
            // stream.
            if (sample is null || !map.TryGetValue(idx, out int key) || !outStream.TryGetValue(key, out int wIdx)) continue;
            double t = Units.Seconds(ts);
            // The lower bound allows 1e-6 s of rounding, and the upper bound is exclusive. If
            // pieces overlap, the first match wins. For example, with SourceStart 10, Duration 5
            // and At 30, a sample at t = 12.5 is written at 32.5, while a sample at t = 15 does
            // not match this piece.
            var hit = pieces.FirstOrDefault(p => p.key == key && t >= p.p.SourceStart - 1e-6 && t < p.p.SourceStart + p.p.Duration);
            if (hit.p is null) continue;                              // outside every kept range
            // Only the time is rewritten; the sample's own duration is kept.
            sample.SampleTime = Units.From(hit.p.At + (t - hit.p.SourceStart));
            writer.WriteSample(wIdx, sample);
        }
    }
}
