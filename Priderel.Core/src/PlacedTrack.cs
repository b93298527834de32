namespace Priderel.Core;

/// <summary>
/// A track's laid pieces. By construction no two pieces overlap, so the
/// mixer never sums one sample twice.
/// </summary>
public sealed record PlacedTrack(int Key, IReadOnlyList<PlacedPiece> Pieces);
