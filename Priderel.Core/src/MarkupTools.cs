namespace Priderel.Core;

/// <summary>
/// Shared mappings for the markup tools a capture can be annotated with.
/// </summary>
public static class MarkupTools
{
  /// <summary>The word each markup tool is spelled as: "box", "text", and
  /// "arrow" for everything else.</summary>
  public static string Raw(MarkupTool t) =>
    t switch
    {
      MarkupTool.Box => "box",
      MarkupTool.Text => "text",
      _ => "arrow",
    };

  /// <summary>The drawing tool that matches a markup tool.</summary>
  public static DrawTool ForBar(MarkupTool t) =>
    t switch
    {
      MarkupTool.Box => DrawTool.Rect,
      MarkupTool.Text => DrawTool.Text,
      _ => DrawTool.Arrow,
    };

  /// <summary>The tool ids, in bar order.</summary>
  public static readonly MarkupTool[] All =
  [
    MarkupTool.Arrow,
    MarkupTool.Box,
    MarkupTool.Text,
  ];
}

/// <summary>The drawing tools of the on-screen drawing bar.</summary>
public enum DrawTool { Pen, Arrow, Rect, Text }
