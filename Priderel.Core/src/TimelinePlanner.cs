namespace Priderel.Core;

/// <summary>
/// Lay the take's parts end to end on the master timeline.
///
/// Whole segments only: every segment is laid at its part's start plus its
/// own start inside the movie.
///
/// A jump backwards can re-record media that an earlier part once encoded.
/// Only the later piece is kept: earlier pieces end where the later piece
/// begins, and a piece wholly covered by what is already laid is skipped.
/// </summary>
public static class TimelinePlanner
{
    /// <summary>
    /// The slack a piece's start may land after the previous piece's end and
    /// still be joined to it exactly. Arithmetic noise, not a real gap.
    /// </summary>
    public const double SnapSeconds = 0.001;

    public static Timeline Plan(IEnumerable<PartContent> parts, double micDelaySeconds = 0)
    {
        var byKey = new SortedDictionary<int, List<PlacedPiece>>();
        foreach (var part in parts)
        {
            if (part.Tracks.Count == 0) continue;
            foreach (var track in part.Tracks)
            {
                foreach (var segment in track.Segments)
                {
                    // Empty or zero-length segments never become pieces.
                    if (segment.Empty || segment.Duration <= 0) continue;

                    // A segment 3.5 s into a part that started at 120 s lands at 123.5.
                    var at = part.StartSeconds + segment.Start;
                    // Microphone tracks are pushed later by the measured lead.
                    if (micDelaySeconds > 0 && track.Key > 0 && track.Mono)
                        at += micDelaySeconds;

                    if (!byKey.TryGetValue(track.Key, out var list))
                        byKey[track.Key] = list = new List<PlacedPiece>();
                    list.Add(new PlacedPiece(part.File, segment.Start, segment.Duration, at));
                }
            }
        }

        var tracks = new List<PlacedTrack>();
        // A key counts as a microphone if any part marks it mono.
        var micKeys = parts.SelectMany(p => p.Tracks).Where(t => t.Mono).Select(t => t.Key).ToHashSet();

        foreach (var (key, pieces) in byKey)
        {
            var laid = new List<PlacedPiece>();
            double cursor = 0;
            // The sort is stable, so pieces with equal starts keep part order and the later part's
            // piece cuts the earlier one away.
            foreach (var piece in pieces.OrderBy(p => p.At))
            {
                var at = piece.At;
                if (at + piece.Duration <= cursor) continue;
                if (at < cursor)
                    CutTail(laid, at);
                // Only the start moves and the duration stays, so the piece ends up to 1 ms
                // earlier.
                if (at > cursor && at - cursor < SnapSeconds)
                    at = cursor;
                laid.Add(piece with { At = at });
                cursor = at + piece.Duration;
            }
            tracks.Add(new PlacedTrack(key, laid));
        }

        if (micDelaySeconds > 0)
        {
            // The delayed microphone tracks may not run past the computer track.
            var computer = tracks.FirstOrDefault(t => t.Key == 0);
            if (computer is not null && computer.Pieces.Count > 0)
            {
                // Pieces are sorted and never overlap, so the last one ends latest.
                var end = computer.Pieces[computer.Pieces.Count - 1].End;
                for (int i = 0; i < tracks.Count; i++)
                {
                    if (!micKeys.Contains(tracks[i].Key)) continue;
                    var cut = tracks[i].Pieces.ToList();
                    CutTail(cut, end);
                    tracks[i] = tracks[i] with { Pieces = cut };
                }
            }
        }

        return new Timeline(tracks);
    }

    private static void CutTail(List<PlacedPiece> laid, double from)
    {
        // Walks back and stops at the first piece that ends by the cut, which needs sorted,
        // non-overlapping pieces. A piece at 10 lasting 5, cut at 12, keeps 2 s.
        for (int i = laid.Count - 1; i >= 0; i--)
        {
            var piece = laid[i];
            if (piece.End <= from) break;
            if (piece.At >= from)
                laid.RemoveAt(i);
            else
                laid[i] = piece with { Duration = from - piece.At };
        }
    }
}
