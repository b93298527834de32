using System.Windows;
using System.Windows.Media;

namespace Priderel.Windows.Ui;

/// <summary>
/// The sound level of the running take as a moving row of bars, the newest on the right. A paused
/// stretch is a flat, muted line.
/// </summary>
public sealed class LevelWaveform : FrameworkElement
{
    /// <summary>Ten seconds at the panel's ten level ticks a second.</summary>
    const int Bars = 100;
    readonly Queue<(double Level, bool Paused)> levels = new();

    public LevelWaveform() => Height = 32;

    public void Push(double fraction, bool paused)
    {
        levels.Enqueue((Math.Clamp(fraction, 0, 1), paused));
        if (levels.Count > Bars) levels.Dequeue();
        InvalidateVisual();
    }

    public void Clear()
    {
        levels.Clear();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var live = (Brush)FindResource("Accent");
        var muted = (Brush)FindResource("Muted");
        double step = ActualWidth / Bars, x = ActualWidth - levels.Count * step;
        foreach (var (level, paused) in levels)
        {
            // A quiet moment still shows a one-point line, so the row reads as running.
            var h = Math.Max(1, level * ActualHeight);
            dc.DrawRectangle(paused ? muted : live, null, new Rect(x + step * 0.2, (ActualHeight - h) / 2, step * 0.6, h));
            x += step;
        }
    }
}
