using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Priderel.Windows.Localization;
using Priderel.Windows.Native;

namespace Priderel.Windows.Ui;

/// <summary>
/// A short note in the bottom right corner of the monitor a picture came from: the picture saved, with
/// its open buttons, or why there is none. One at a time; it goes by itself and stays out of captures.
/// </summary>
public static class ShotToast
{
    static Window? shown;

    public static void ShowError(MonitorInfo? monitor, string message) =>
        Show(monitor, new TextBlock { Text = "⚠  " + message, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, MaxWidth = 320 }, 6);

    /// <param name="open">Opens the picture.</param>
    /// <param name="reveal">Shows the picture in its folder.</param>
    public static void ShowSaved(MonitorInfo? monitor, BitmapSource? thumb, string name, Action open, Action reveal)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        if (thumb != null) row.Children.Add(new Image { Source = thumb, Width = 96, Margin = new Thickness(0, 0, 12, 0) });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(Button(Strings.L("Ava"), open));
        buttons.Children.Add(Button(Strings.L("Ava kaust"), reveal));
        row.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = name, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, MaxWidth = 240, TextTrimming = TextTrimming.CharacterEllipsis },
                buttons,
            },
        });
        Show(monitor, row, 5);
    }

    static Button Button(string text, Action act)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 0, 6, 0), Focusable = false };
        b.Click += (_, _) => { act(); shown?.Close(); };
        return b;
    }

    static void Show(MonitorInfo? monitor, UIElement content, double seconds)
    {
        shown?.Close();
        var w = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, ResizeMode = ResizeMode.NoResize,
            Topmost = true, ShowInTaskbar = false, ShowActivated = false, SizeToContent = SizeToContent.WidthAndHeight, FontFamily = new FontFamily("Segoe UI"),
            Content = new Border { Child = content, Background = new SolidColorBrush(Color.FromArgb(242, 30, 27, 25)), CornerRadius = new CornerRadius(12), Padding = new Thickness(14) },
        };
        OwnWindows.KeepOutOfCapture(w);
        w.Loaded += (_, _) => Place(w, monitor);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        timer.Tick += (_, _) => w.Close();
        w.Closed += (_, _) =>
        {
            timer.Stop();
            if (shown == w) shown = null;
        };
        shown = w;
        w.Show();
        timer.Start();
    }

    /// <summary>16 px in from the corner of the work area, in physical pixels; the primary monitor's
    /// without a monitor.</summary>
    static void Place(Window w, MonitorInfo? monitor)
    {
        var info = new Win32.MONITORINFO { cbSize = Marshal.SizeOf<Win32.MONITORINFO>() };
        if (!Win32.GetMonitorInfoW(monitor?.Handle ?? Win32.MonitorFromPoint(default, 1), ref info)) return;
        var dpi = VisualTreeHelper.GetDpi(w);
        int width = (int)Math.Ceiling(w.ActualWidth * dpi.DpiScaleX), height = (int)Math.Ceiling(w.ActualHeight * dpi.DpiScaleY);
        Win32.SetWindowPos(new WindowInteropHelper(w).Handle, Win32.HWND_TOPMOST, info.rcWork.Right - width - 16, info.rcWork.Bottom - height - 16,
            0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
    }
}
