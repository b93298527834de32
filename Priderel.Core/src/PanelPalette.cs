namespace Priderel.Core;

/// <summary>
/// Every color the panel may paint with, one set per theme. The dark and
/// light sets are separate hue sets, not one set brightened or dimmed.
/// </summary>
public sealed record PanelPalette(
    uint Bg,      // the layer itself
    uint Tile,    // a control at rest
    uint TileOn,  // engaged
    uint Line,    // hairline at the sheet's wall
    uint Label,   //   italic quiet copy
    uint Text,    // the words
    uint Why,     //   plain-language copy under them
    uint Green, uint Red, uint Warn,   // status colors
    uint OnTile)  // ink laid on a colored fill
{
    /// <summary>The colors used when the theme is dark.</summary>
    public static readonly PanelPalette Dark = new(
        Bg:      0xFF173A3CU,
        Tile:    0xFF23504FU,
        TileOn:  0xFFF3EAD9U,
        Line:    0xFF2C5B5AU,
        Label:   0xFFCDBFAEU,
        Text:    0xFFFBF6ECU,
        Why:     0xFFB9AB98U,
        Green:   0xFF6FD69AU,
        Red:     0xFFD42A20U,
        Warn:    0xFFF0B060U,
        OnTile:  0xFF1F3D3EU);

    /// <summary>The colors used when the theme is light.</summary>
    public static readonly PanelPalette Light = new(
        Bg:      0xFFF7F1E7U,
        Tile:    0xFFEBE1D2U,
        TileOn:  0xFF1F5457U,
        Line:    0xFFE3D6C4U,
        Label:   0xFF65544AU,
        Text:    0xFF2A221DU,
        Why:     0xFF76655AU,
        Green:   0xFF1F7A45U,
        Red:     0xFFC11D18U,
        Warn:    0xFFA15C0BU,
        OnTile:  0xFFFFFFFFU);  // white ink on the dark TileOn fill

    public static PanelPalette Of(bool dark) => dark ? Dark : Light;

    /// <summary>WCAG contrast ratio between two 0xAARRGGBB colors.</summary>
    public static double Contrast(uint a, uint b)
    {
        static double Lum(uint p)
        {
            // Converts one 0–255 sRGB channel to linear light, using a straight segment near black
            // and a 2.4 power curve above it.
            double C(uint v) { var u = v / 255.0; return u <= 0.03928 ? u / 12.92 : Math.Pow((u + 0.055) / 1.055, 2.4); }
            // Alpha (the top byte) is ignored, so only RGB counts. The weights sum to 1, so the
            // result runs from 0 (black) to 1 (white).
            return (0.2126 * C((p >> 16) & 0xFF) + 0.7152 * C((p >> 8) & 0xFF) + 0.0722 * C(p & 0xFF));
        }
        var (hi, lo) = (Math.Max(Lum(a), Lum(b)), Math.Min(Lum(a), Lum(b)));
        // The 0.05 added to both sides keeps black from dividing by zero. The ratio runs from 1 to
        // 21: black against white gives 1.05 / 0.05 = 21, and any color against itself gives 1.
        // Argument order does not change it.
        return (hi + 0.05) / (lo + 0.05);
    }
}
