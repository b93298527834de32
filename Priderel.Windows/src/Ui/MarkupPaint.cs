using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Priderel.Core;
using Priderel.Windows.Capture;

namespace Priderel.Windows.Ui;

/// <summary>
/// How markup is painted, on the editor's stage and flattened onto the picture for the saved file. All
/// sizes are picture pixels.
/// </summary>
public static class MarkupPaint
{
    public static readonly Typeface Face = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    static FormattedText Text(string s, Brush brush, double pixelsPerDip) =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, MarkupLook.TextSize, brush, pixelsPerDip);

    /// <summary>A text's width and height at the markup's text size.</summary>
    public static (double W, double H) Measure(string s)
    {
        var t = Text(s, Brushes.Black, 1);
        return (t.WidthIncludingTrailingWhitespace, t.Height);
    }

    /// <summary>A soft shadow under the marks, so they read on light and dark pictures alike; its size
    /// follows the stage's scale.</summary>
    public static Effect Shadow(double stageScale) =>
        new DropShadowEffect { Color = Colors.Black, Opacity = 0.45, BlurRadius = 8 * stageScale, ShadowDepth = 2 * stageScale, Direction = 270 };

    public static void Draw(DrawingContext dc, IReadOnlyList<MarkupItem> items, double pixelsPerDip)
    {
        foreach (var i in items)
        {
            var brush = new SolidColorBrush(Color.FromRgb(i.Color.R, i.Color.G, i.Color.B));
            var pen = new Pen(brush, MarkupLook.LineWidth) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            var a = new Point(i.Start.X, i.Start.Y);
            var b = new Point(i.End.X, i.End.Y);
            switch (i.Tool)
            {
                case MarkupTool.Arrow:
                    var v = b - a;
                    if (v.Length == 0) break;
                    // The head is 4.5 line widths long and 1.2 heads wide; the shaft ends under it.
                    var head = MarkupLook.LineWidth * 4.5;
                    v.Normalize();
                    var side = new Vector(-v.Y, v.X) * head * 0.6;
                    var back = b - v * head;
                    dc.DrawLine(pen, a, back);
                    var tip = new StreamGeometry();
                    using (var c = tip.Open())
                    {
                        c.BeginFigure(b, true, true);
                        c.LineTo(back + side, true, true);
                        c.LineTo(back - side, true, true);
                    }
                    dc.DrawGeometry(brush, new Pen(brush, 1) { LineJoin = PenLineJoin.Round }, tip);
                    break;
                case MarkupTool.Box:
                    var r = MarkupLook.Rect(i);
                    var radius = MarkupLook.Radius(r);
                    dc.DrawRoundedRectangle(null, pen, new Rect(r.X, r.Y, r.W, r.H), radius, radius);
                    break;
                default:
                    dc.DrawText(Text(i.Text, brush, pixelsPerDip), a);
                    break;
            }
        }
    }

    /// <summary>The picture with its marks and their shadow, in the chosen format, written over the
    /// picture's file.</summary>
    public static (byte[] Bytes, long Size) Save(BitmapSource image, IReadOnlyList<MarkupItem> items, double scale, string path, PictureFormat format)
    {
        var full = new Rect(0, 0, image.PixelWidth, image.PixelHeight);
        // A clear backdrop the picture's size keeps the marks in place; the clip drops what lies off it.
        var marks = new DrawingGroup { ClipGeometry = new RectangleGeometry(full) };
        using (var dc = marks.Open())
        {
            dc.DrawRectangle(Brushes.Transparent, null, full);
            Draw(dc, items, 1);
        }
        var flat = new Grid
        {
            Width = full.Width, Height = full.Height,
            Children =
            {
                new Image { Source = image, Stretch = Stretch.Fill },
                new Image { Source = new DrawingImage(marks), Stretch = Stretch.None, Effect = Shadow(1) },
            },
        };
        flat.Measure(full.Size);
        flat.Arrange(full);
        // At 96 dpi one point is one pixel, so the file keeps the picture's own size.
        var bitmap = new RenderTargetBitmap(image.PixelWidth, image.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(flat);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var png = new MemoryStream();
        encoder.Save(png);
        var bytes = PictureOutput.Encode(png.ToArray(), format);
        // Written beside the picture and then moved over it, so a failed write leaves the original whole.
        var temp = Path.Combine(Path.GetDirectoryName(path) ?? "", MarkupFlow.TempName(FileNames.Extension(format)));
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, path, overwrite: true);
        return (bytes, bytes.LongLength);
    }
}
