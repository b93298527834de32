namespace Priderel.Core;

/// <summary>Where a floating control bar goes next to a recorded rectangle – BELOW it when
/// there is room (screen space the rectangle does not cover), otherwise among the preferred
/// side positions and finally inside the rectangle.</summary>
public static class AreaBarMath
{
    public readonly record struct Rect(int Left, int Top, int Right, int Bottom)
    {
        public int Width => Right - Left;
        public int Height => Bottom - Top;
        public int MidX => (Left + Right) / 2;
    }

    /// <summary>The bar's top-left corner (physical pixels). Visible area = the
    /// work area; edges closer to the monitor than 4 px stay unused.</summary>
    public static (int X, int Y) Origin(Rect area, int barWidth, int barHeight, Rect visible, int gap = 10)
    {
        // If the bar is wider than the visible width minus 8, Min wins and the bar starts left of
        // visible.Left + 4.
        int ClampX(int x) => Math.Min(Math.Max(visible.Left + 4, x), visible.Right - barWidth - 4);
        int ClampY(int y) => Math.Min(Math.Max(visible.Top + 4, y), visible.Bottom - barHeight - 4);
        var belowY = area.Bottom + gap;
        if (belowY + barHeight <= visible.Bottom - 4) return (ClampX(area.MidX - barWidth / 2), belowY);
        var rightX = area.Right + gap;
        // Side positions line up the bar's bottom with the area's bottom.
        if (rightX + barWidth <= visible.Right - 4) return (rightX, ClampY(area.Bottom - barHeight));
        var leftX = area.Left - gap - barWidth;
        if (leftX >= visible.Left + 4) return (leftX, ClampY(area.Bottom - barHeight));
        var aboveY = area.Top - gap - barHeight;
        if (aboveY >= visible.Top + 4) return (ClampX(area.MidX - barWidth / 2), aboveY);
        // Last resort: inside the area, gap pixels above its bottom edge.
        return (ClampX(area.MidX - barWidth / 2), ClampY(area.Bottom - gap - barHeight));
    }
}
