namespace Priderel.Core;

/// <summary>Where the panel was dragged to: the last place, and the last place for each arrangement
/// of displays. Kept in the settings.</summary>
public sealed class PanelPlacementStore
{
    public PanelSpot? Last { get; set; }
    public Dictionary<string, PanelSpot> ByArrangement { get; set; } = [];
}

/// <summary>A panel place: its offset from the top left corner of the display it was on.</summary>
public sealed record PanelSpot(int Dx, int Dy, string ScreenId);

/// <summary>A display: an id that finds it again, and its bounds on the desktop in physical pixels.</summary>
public sealed record PanelScreen(string Id, AreaBarMath.Rect Bounds);

/// <summary>
/// Puts the panel back where it was dragged for the displays there are now, and keeps it
/// reachable when they change.
/// </summary>
public static class PanelPlacement
{
    /// <summary>
    /// The place remembered for this arrangement, else the last place while its display is there,
    /// kept inside that display; null when there is neither.
    /// </summary>
    public static (int x, int y)? Restore(PanelPlacementStore store, int w, int h, IReadOnlyList<PanelScreen> screens)
    {
        var spot = store.ByArrangement.GetValueOrDefault(Arrangement(screens)) ?? store.Last;
        return screens.FirstOrDefault(s => s.Id == spot?.ScreenId) is { } screen
            ? Clamp(screen.Bounds.Left + spot!.Dx, screen.Bounds.Top + spot.Dy, w, h, screen.Bounds)
            : null;
    }

    /// <summary>
    /// The place becomes the last one and this arrangement's, on the display the panel's middle
    /// is on; off every display nothing is remembered.
    /// </summary>
    public static PanelPlacementStore Remember(int l, int t, int w, int h, IReadOnlyList<PanelScreen> screens, PanelPlacementStore store)
    {
        if (On(l + w / 2, t + h / 2, screens) is not { } screen) return store;
        store.Last = new PanelSpot(l - screen.Bounds.Left, t - screen.Bounds.Top, screen.Id);
        store.ByArrangement[Arrangement(screens)] = store.Last;
        return store;
    }

    /// <summary>
    /// The remembered place for the new displays; without one, a panel left off every display
    /// goes into the work area. Null when the panel stays.
    /// </summary>
    public static (int x, int y)? AfterDisplayChange(PanelPlacementStore store, int l, int t, int w, int h,
        IReadOnlyList<PanelScreen> screens, AreaBarMath.Rect work)
    {
        (int x, int y)? at = Restore(store, w, h, screens) ?? (IsOnScreen(l, t, w, screens) ? null : Clamp(l, t, w, h, work));
        return at == (l, t) ? null : at;
    }

    /// <summary>The middle of the panel's top edge, where it is dragged, is on a display.</summary>
    public static bool IsOnScreen(int l, int t, int w, IReadOnlyList<PanelScreen> screens) => On(l + w / 2, t, screens) is not null;

    /// <summary>Inside the work area; a panel bigger than it keeps its top left corner inside.</summary>
    public static (int x, int y) Clamp(int l, int t, int w, int h, AreaBarMath.Rect work) =>
        (Math.Max(work.Left, Math.Min(l, work.Right - w)), Math.Max(work.Top, Math.Min(t, work.Bottom - h)));

    /// <summary>Every display's id and bounds, so each arrangement has a place of its own.</summary>
    private static string Arrangement(IReadOnlyList<PanelScreen> screens) =>
        string.Join("|", screens.Select(s => $"{s.Id}:{s.Bounds.Left},{s.Bounds.Top},{s.Bounds.Right},{s.Bounds.Bottom}"));

    private static PanelScreen? On(int x, int y, IReadOnlyList<PanelScreen> screens) =>
        screens.FirstOrDefault(s => x >= s.Bounds.Left && x < s.Bounds.Right && y >= s.Bounds.Top && y < s.Bounds.Bottom);
}
