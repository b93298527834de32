namespace Priderel.Core;

/// <summary>
/// A point with X and Y coordinates.
/// </summary>
public readonly record struct MPoint(double X, double Y)
{
  /// <summary>The point moved by the given deltas.</summary>
  public MPoint Offset(double dx, double dy) => new(X + dx, Y + dy);
}
