using Priderel.Core;

namespace Priderel.Windows.Ui;

/// <summary>
/// Which recordings the on-screen tools (click rings, key captions, drawing) reach: they are drawn on
/// the screen, so only a screen or area recording holds them.
/// </summary>
public static class OverlayTools
{
    public static bool Supports(RecordMode mode) => mode is RecordMode.Screen or RecordMode.Area;

    public static bool Wanted(bool showClicks, bool showKeys, bool drawingBar) => showClicks || showKeys || drawingBar;

    /// <summary>The click rings are in the video itself, so the activity log says so.</summary>
    public static bool ClicksBaked(bool showClicks, RecordMode mode) => showClicks && Supports(mode);
}
