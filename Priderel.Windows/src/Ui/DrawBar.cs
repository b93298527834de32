/*
 * Shows a borderless, always-on-top bar that drives an OverlayCenter. In drawing mode it offers
 * tool buttons, colour swatches, undo, clear and a finish button; otherwise it offers a start
 * button, plus clear when marks exist. Rebuild reads the center's state once and replaces every
 * button, so the bar changes only when Rebuild runs again. The bar is placed by a centre x and a
 * top y in device pixels. These are seeded from the monitor once the handle exists and moved by
 * dragging, and Reposition reapplies them whenever the content changes size.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Priderel.Core;
using Priderel.Windows.Native;

namespace Priderel.Windows.Ui;

public sealed class DrawBar : Window
{
    /// <summary>
    /// Supplies the state Rebuild reads (mode, tool, colour index, mark count) and receives every
    /// button action.
    /// </summary>
    readonly OverlayCenter center;
    readonly Priderel.Windows.Native.MonitorInfo monitor;
    readonly StackPanel row = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Anchor in device pixels, the units GetWindowRect and SetWindowPos use: the bar's horizontal
    /// centre and its top edge. Keeping the centre rather than the left edge makes the bar grow or
    /// shrink evenly on both sides when Rebuild changes the number of buttons.
    /// </summary>
    int centerX, topY;

    static readonly Brush BarFill = new SolidColorBrush(Color.FromArgb(239, 27, 26, 34));
    static readonly Brush Fore = new SolidColorBrush(Color.FromArgb(234, 255, 255, 255));
    static readonly Brush ForeOff = new SolidColorBrush(Color.FromArgb(76, 255, 255, 255));
    static readonly Brush Blue = new SolidColorBrush(Color.FromRgb(59, 91, 219));
    static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    static readonly FontFamily SymbolFont = new("Segoe UI Symbol");

    public DrawBar(OverlayCenter center, Priderel.Windows.Native.MonitorInfo monitor)
    {
        this.center = center;
        this.monitor = monitor;
        Title = "Wholetake drawing bar";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        FontFamily = new FontFamily("Segoe UI");
        AutomationProperties.SetAutomationId(this, "DrawBar");

        var card = new Border
        {
            Background = BarFill,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(6, 5, 6, 5),
            BorderBrush = new SolidColorBrush(Color.FromArgb(25, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            Child = row,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Content = card;
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed) return;
            // DragMove throws InvalidOperationException if the left button is no longer down when
            // it runs; the drag is then skipped and the anchor is read again anyway.
            try
            {
                DragMove();
            }
            catch (InvalidOperationException) { }
            // Re-anchor to wherever the user dropped it.
            if (Win32GetRect(out var r))
            {
                // Without a handle, the old anchor stays. Example: a dropped rectangle from 700 to
                // 1100 gives centerX 900.
                centerX = (r.Left + r.Right) / 2;
                topY = r.Top;
            }
        };
        OwnWindows.KeepOutOfCapture(this);
        LayoutAudit.Attach(this, "-drawbar");

        // The window handle exists only from SourceInitialized on, so the extended styles and the
        // first anchor are set here rather than in the constructor.
        SourceInitialized += (_, _) =>
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // The existing bits are ORed in so WPF's own flags, including the layered style that
            // transparency needs, survive. WS_EX_TOOLWINDOW keeps the bar out of Alt+Tab, and
            // WS_EX_NOACTIVATE stops clicks from activating it.
            Win32.SetWindowLongW(h, Win32.GWL_EXSTYLE,
                Win32.GetWindowLongW(h, Win32.GWL_EXSTYLE) | Win32.WS_EX_TOOLWINDOW | Win32.WS_EX_NOACTIVATE);
            centerX = (monitor.Bounds.Left + monitor.Bounds.Right) / 2;
            // This is ten device-independent units below the monitor top, scaled to device pixels.
            // At 150% that is Top + round(15) = Top + 15.
            topY = monitor.Bounds.Top + (int)Math.Round(10 * VisualTreeHelper.GetDpi(this).DpiScaleY);
            Reposition();
        };
        SizeChanged += (_, _) => Reposition();
        Rebuild();
    }

    /// <summary>
    /// Keeps the current size and z-order and moves only the position. Example: centerX 960 and a
    /// width of 400 put the left edge at 760. It does nothing while there is no handle.
    /// </summary>
    void Reposition()
    {
        var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (h == IntPtr.Zero || !Win32GetRect(out var r)) return;
        var w = r.Right - r.Left;
        Win32.SetWindowPos(h, IntPtr.Zero, centerX - w / 2, topY, 0, 0,
            Win32.SWP_NOACTIVATE | Win32.SWP_NOZORDER | Win32.SWP_NOSIZE);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out Win32.RECT r);
    /// <summary>
    /// r is zeroed first so the out value is assigned even when there is no handle and the native
    /// call is skipped.
    /// </summary>
    bool Win32GetRect(out Win32.RECT r)
    {
        r = default;
        var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        return h != IntPtr.Zero && GetWindowRect(h, out r);
    }

    const uint SWP_NOSIZE = 0x0001, SWP_NOZORDER = 0x0004;

    /// <summary>
    /// Each call discards all buttons and builds new ones from the center's current state. The
    /// window then resizes to fit, and SizeChanged re-centres it. Nothing in this class calls
    /// Rebuild after a button's action.
    /// </summary>
    public void Rebuild()
    {
        row.Children.Clear();
        if (center.Drawing)
        {
            foreach (var d in DrawTools.All)
            {
                row.Children.Add(IconButton(DrawTools.Glyph(d), Priderel.Windows.Localization.Strings.L(DrawTools.LabelKey(d)),
                    "draw." + DrawTools.Raw(d), () => center.SetTool(d), selected: center.Tool == d));
            }

            row.Children.Add(Sep());

            for (int i = 0; i < DrawPalette.Colors.Length; i++)
            {
                // A for-loop variable is shared by all iterations, so the lambda needs this copy.
                // Capturing i would make every swatch set the index Colors.Length.
                int idx = i;
                var color = DrawPalette.Colors[i].Item2;
                bool selected = center.ColorIndex == i;
                var swatch = new Grid { Width = 26, Height = 28 };
                // The outer ring marks the selection. When selected, 0.95 * 255 truncates to alpha
                // 242 with a 2-pixel stroke; otherwise 0.25 * 255 truncates to 63 with 1 pixel.
                swatch.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 22,
                    Height = 22,
                    Stroke = new SolidColorBrush(Color.FromArgb((byte)((selected ? 0.95 : 0.25) * 255), 255, 255, 255)),
                    StrokeThickness = selected ? 2 : 1,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                swatch.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 16,
                    Height = 16,
                    Fill = new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                var b = Plain(swatch, Priderel.Windows.Localization.Strings.L(DrawPalette.Colors[i].Item1), "draw.color." + i, () => center.SetColor(idx));
                AutomationProperties.SetItemStatus(b, selected ? "selected" : "");
                row.Children.Add(b);
            }

            row.Children.Add(Sep());
            // Undo and clear are disabled while there are no marks; IconButton then also dims
            // their glyph.
            row.Children.Add(IconButton("\uE7A7", Priderel.Windows.Localization.Strings.L("Võta tagasi (Ctrl+Z)"), "draw.undo", center.Undo,
                enabled: center.MarkCount > 0));
            row.Children.Add(IconButton("\uE74D", Priderel.Windows.Localization.Strings.L("Kustuta kõik"), "draw.clear", center.ClearAll,
                enabled: center.MarkCount > 0));

            var done = Plain(new Border
            {
                Background = Blue,
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(4, 0, 0, 0),
                Child = new TextBlock { Text = Priderel.Windows.Localization.Strings.L("Valmis"), Foreground = Brushes.White, FontSize = 12.5, FontWeight = FontWeights.SemiBold },
            }, Priderel.Windows.Localization.Strings.L("Lõpeta joonistamine (Esc)"), "draw.done", () => center.SetDrawing(false), name: Priderel.Windows.Localization.Strings.L("Valmis"));
            row.Children.Add(done);
        }
        else
        {
            var label = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 5, 10, 5) };
            label.Children.Add(new TextBlock { Text = DrawTools.Glyph(DrawTool.Rect), FontFamily = Icons, FontSize = 13, Foreground = Fore, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            label.Children.Add(new TextBlock { Text = Priderel.Windows.Localization.Strings.L("Joonista"), FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = Fore, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(Plain(label, Priderel.Windows.Localization.Strings.L("Joonista ekraanile – joonistus tuleb salvestusse. Esc lõpetab."), "draw.start", () => center.SetDrawing(true), name: Priderel.Windows.Localization.Strings.L("Joonista")));

            if (center.MarkCount > 0)
                row.Children.Add(IconButton("\uE74D", Priderel.Windows.Localization.Strings.L("Kustuta joonistused"), "draw.clear", center.ClearAll));
        }
    }

    static FontFamily IconFont(string glyph) =>
        // U+E000 and up is the private-use area: only Segoe Fluent / MDL2 has those
        // glyphs. U+2716 (✖) lives in Symbol.
        glyph.Length == 0 || glyph[0] >= 0xE000 ? Icons : SymbolFont;

    static FrameworkElement Sep() => new Border
    {
        Width = 1,
        Height = 20,
        Background = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255)),
        Margin = new Thickness(4, 0, 4, 0),
    };

    /// <summary>
    /// Draws the glyph on a 30×28 rounded tile that turns blue when selected. A disabled glyph is
    /// dimmed here because the bare template from Plain shows no disabled or pressed look of its
    /// own.
    /// </summary>
    Button IconButton(string glyph, string help, string id, Action act, bool selected = false, bool enabled = true)
    {
        var content = new Border
        {
            Width = 30,
            Height = 28,
            Background = selected ? Blue : Brushes.Transparent,
            CornerRadius = new CornerRadius(7),
            Child = new TextBlock
            {
                Text = glyph,
                FontFamily = IconFont(glyph),
                FontSize = 14,
                Foreground = enabled ? Fore : ForeOff,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var b = Plain(content, help, id, act);
        b.IsEnabled = enabled;
        AutomationProperties.SetItemStatus(b, selected ? "selected" : "");
        return b;
    }

    /// <summary>
    /// The template is only a ContentPresenter, so the button draws just its content, with no
    /// standard chrome or hover effect. It cannot take focus. Its automation name is name when
    /// given, otherwise the help text, which also serves as tooltip and help text.
    /// </summary>
    static Button Plain(UIElement content, string help, string id, Action act, string? name = null)
    {
        var template = new ControlTemplate(typeof(Button))
        {
            VisualTree = new FrameworkElementFactory(typeof(ContentPresenter))
        };
        var b = new Button
        {
            Content = content,
            Template = template,
            ToolTip = help,
            Cursor = System.Windows.Input.Cursors.Hand,
            Focusable = false,
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(b, id);
        AutomationProperties.SetName(b, name ?? help);
        AutomationProperties.SetHelpText(b, help);
        b.Click += (_, _) => act();
        return b;
    }
}
