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
