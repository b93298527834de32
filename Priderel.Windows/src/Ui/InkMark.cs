using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

using Priderel.Core;

namespace Priderel.Windows.Ui
{
    /// <summary>
    /// A completed screen annotation stroke.
    /// </summary>
    public sealed record InkMark(DrawTool Tool, Color Color, List<Point> Points, string Text = "");
}
