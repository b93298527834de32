using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Brushes = System.Windows.Media.Brushes;
using Priderel.Windows.Native;

namespace Priderel.Windows.Ui;

// ENG: The region selection frame. The window is larger than the recorded area by a
// transparent pad, and the frame's strokes are drawn in that pad. The window is
// click-through, above all other windows, and excluded from capture
// (WDA_EXCLUDEFROMCAPTURE), so it never shows up in the recording.
public sealed class AreaFrame : Window {
    /// <summary>
    /// Example: area (100,100)-(500,400) on a monitor whose left edge is at 1920 gives the window
    /// (2016,96)-(2424,404).
    /// </summary>
    const int Pad = 4; // Window edge to recording area (outside, for the frame strokes).
    readonly Rectangle halo, line;
    readonly Win32.RECT screenRect;   // On the screen, physical px with the pad.

    public AreaLook Look { get; private set; }

    /// <summary>
    /// Changes the frame's colours/line style without re-creating the window.
    /// </summary>
    public void SetLook(AreaLook look) {
        Look = look;
        if (look == AreaLook.Preview) {
            // A dark halo under a white dashed line: shows on bright and dark backgrounds alike.
            halo.Stroke = new SolidColorBrush(Color.FromArgb(89, 0, 0, 0));
            line.Stroke = new SolidColorBrush(Color.FromArgb(242, 255, 255, 255));
            // Dash lengths scale with StrokeThickness 3: an 8 px dash and a 6 px gap.
            line.StrokeDashArray = new DoubleCollection { 8.0 / 3.0, 2 };     // fine-dashed
        } else {
            halo.Stroke = Brushes.Transparent;
            // Solid: red while recording, amber while paused.
            line.Stroke = new SolidColorBrush(look == AreaLook.Paused ? Color.FromRgb(0xFF, 0x9F, 0x0A) : Color.FromRgb(0xFF, 0x3B, 0x30));
            line.StrokeDashArray = null;
        }
    }

    /// <summary>The recorded rectangle, in physical px, on the screen (the selection frame with its pad removed).</summary>
    public Win32.RECT AreaOnScreen => new() { Left = screenRect.Left + Pad, Top = screenRect.Top + Pad, Right = screenRect.Right - Pad, Bottom = screenRect.Bottom - Pad };

    // area: the chosen region in monitor-local coordinates ("what gets recorded"). The frame
    // is larger than that region by Pad, so the physical rect for the window is computed
    // here (offset by Pad).
    public AreaFrame(MonitorInfo monitor, Win32.RECT area) {
        halo = new Rectangle { StrokeThickness = 5, Margin = new Thickness(0.5) };
        line = new Rectangle { StrokeThickness = 3, Margin = new Thickness(1.5) };

        screenRect = new Win32.RECT {
            Left = monitor.Bounds.Left + area.Left - Pad, Top = monitor.Bounds.Top + area.Top - Pad,
            Right = monitor.Bounds.Left + area.Right + Pad, Bottom = monitor.Bounds.Top + area.Bottom + Pad,
        };

        Title = "Wholetake area frame";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;   // The WPF background, not the hit testing region: the click-through comes from WS_EX_TRANSPARENT, below.
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        // This affects only WPF hit testing. Clicks reach the windows below only through
        // WS_EX_TRANSPARENT in Place.
        IsHitTestVisible = false;
        var grid = new Grid();
        grid.Children.Add(halo);
        grid.Children.Add(line);
        Content = grid;

        SetLook(AreaLook.Recording);

        // Native styles (click-through, WDA_EXCLUDEFROMCAPTURE) need the window handle, so after SourceInitialized.
        SourceInitialized += (_, _) => Place();
        DpiChanged += (_, _) => Place(); // DPI change: new physical px, WPF windows don't do this automatically.
    }

    /// <summary>
    /// Makes the window a click-through, non-activating tool window, excludes it from capture
    /// (WDA_EXCLUDEFROMCAPTURE) and puts it on the recorded rectangle plus the pad.
    /// </summary>
    void Place() {
        nint hwnd = new WindowInteropHelper(this).Handle;
        int ex = Win32.GetWindowLongW(hwnd, Win32.GWL_EXSTYLE);
        // OR-ing onto the current style keeps WPF's own bits, and repeating it on a DPI change is
        // harmless.
        Win32.SetWindowLongW(hwnd, Win32.GWL_EXSTYLE, ex | Win32.WS_EX_TRANSPARENT | Win32.WS_EX_LAYERED | Win32.WS_EX_TOOLWINDOW | Win32.WS_EX_NOACTIVATE);
        Win32.SetWindowDisplayAffinity(hwnd, Win32.WDA_EXCLUDEFROMCAPTURE);
        Win32.RECT selRect = screenRect;
        _ = Win32.SetWindowPos(hwnd, Win32.HWND_TOPMOST, selRect.Left, selRect.Top, selRect.Right - selRect.Left, selRect.Bottom - selRect.Top, Win32.SWP_NOACTIVATE | Win32.SWP_SHOWWINDOW);
    }
}

/// <summary>The frame's look: red while recording, amber while paused, white dashes as a preview of an armed area.</summary>
public enum AreaLook { Recording, Paused, Preview }
