using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Priderel.Windows.Native;
using static Priderel.Windows.Native.Win32;

namespace Priderel.Windows.Ui;

/// <summary>
/// The pre-recording 3-2-1: a small round number near the top of the monitor being captured.
/// It is excluded from capture at the window-system level so the number never lands in the movie.
/// Click-through and never focused, so it does not disturb the recorded app.
/// </summary>
public sealed class CountdownOverlay : Window
{
    private readonly TextBlock number = new()
    {
        FontWeight = FontWeights.SemiBold,
        Foreground = Brushes.White,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
    };

    /// <param name="monitor">The monitor being recorded (capture origin and size), or null to
    /// leave the window unplaced.</param>
    /// <param name="video">The <b>record</b> countdown: larger, dead center and with its own title.</param>
    public CountdownOverlay(MonitorInfo? monitor, bool video = false)
    {
        // These sizes are in DIPs. SourceInitialized converts them to pixels for the placement.
        double side = video ? 220 : 110;
        number.FontSize = video ? 110 : 44;
        WindowStyle = WindowStyle.None;
        // AllowsTransparency has to be set before the window is shown. It makes the window
        // layered, which the click-through style relies on.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Width = Height = side;
        var disc = new Border
        {
            CornerRadius = new CornerRadius(side / 2),
            Background = video
                ? new SolidColorBrush(Color.FromArgb(217, 28, 28, 30))
                : new SolidColorBrush(Color.FromArgb(216, 28, 28, 30)),
            Child = number,
        };
        Content = disc;
        // The titles tell the two countdowns apart.
        Title = video ? "Wholetake record countdown" : "Wholetake countdown";
        // This runs once the handle exists and before the first paint, so the styles and the
        // capture exclusion hold from the first frame.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Click-through, no-activate, and hidden from capture itself.
            SetWindowLongW(hwnd, GWL_EXSTYLE, GetWindowLongW(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);
            // With no monitor, SetWindowPos is skipped and WPF places the window itself.
            if (monitor is not null)
            {
                var m = monitor;
                double scale = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
                // At scale 1.5, a 110-DIP disc becomes 165 px. The monitor bounds are pixels, so
                // the math stays in pixels.
                int px = (int)Math.Round(side * scale);
                // Countdown: centered near the top edge. Record countdown: dead center.
                int topPx = video ? m.Bounds.Top + (m.Height - px) / 2 : m.Bounds.Top + (int)(60 * scale);
                // SWP_NOACTIVATE keeps focus with the recorded app while the window is shown.
                SetWindowPos(hwnd, HWND_TOPMOST, m.Bounds.Left + (m.Width - px) / 2, topPx, px, px, SWP_NOACTIVATE | SWP_SHOWWINDOW);
            }
        };
    }

    /// <summary>
    /// Invariant culture keeps the digits plain in every locale.
    /// </summary>
    public void Set(int seconds) => number.Text = seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
