using Priderel.Core;

namespace Priderel.Windows.Ui;

/// <summary>
/// The drawing tools as the bars show them: glyph, label key and the word in their automation ids.
/// </summary>
public static class DrawTools
{
    /// <summary>In bar order.</summary>
    public static readonly DrawTool[] All = [DrawTool.Pen, DrawTool.Arrow, DrawTool.Rect, DrawTool.Text];

    /// <summary>Private-use glyphs come from Segoe Fluent/MDL2, the arrow from Segoe UI Symbol.</summary>
    public static string Glyph(DrawTool t) => t switch
    {
        DrawTool.Pen => "\uE76D",
        DrawTool.Arrow => "\u2197",
        DrawTool.Rect => "\uE739",
        _ => "\uE8D2",
    };

    public static string LabelKey(DrawTool t) => t switch
    {
        DrawTool.Pen => "Pliiats",
        DrawTool.Arrow => "Nool",
        DrawTool.Rect => "Kast",
        _ => "Tekst",
    };

    public static string Raw(DrawTool t) => t.ToString().ToLowerInvariant();
}
