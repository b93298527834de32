/*
 * Shows a borderless, topmost, near-transparent window over one monitor, where the user draws,
 * moves or resizes a rectangle with the mouse or arrow keys, and returns that rectangle in
 * physical pixels. The constructor builds the canvas: a dimming path, two frame rectangles, eight
 * grab handles and a hint box with the size readout and buttons. Once loaded, the window is fitted
 * to the monitor and `sel` is seeded from the previous area or a centered default. Mouse presses
 * go through HitTest to pick a Drag mode, OnMove and OnKey rebuild `sel`, and every change ends in
 * Layout, which redraws everything. Confirm converts `sel` with ToPixels and closes, while cancel
 * or ESC close with Result left null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Automation;
using System.Windows.Interop;
using Priderel.Windows.Localization;
using Priderel.Windows.Native;
using Win32 = Priderel.Windows.Native.Win32;

namespace Priderel.Windows.Ui;

/// <summary>
/// Rubber-band region selection on top of one monitor. Stays on top and is
/// excluded from capture. ESC cancels.
/// </summary>
public sealed class AreaPicker : Window
{
    /// <summary>
    /// Serves as the drawn size of each grab square, the hit tolerance in HitTest on every side of
    /// an edge, and the vertical padding of the hint box.
    /// </summary>
    private const double Handle = 12.0;
    /// <summary>
    /// Floor for a side while resizing in DIPs, and Confirm also applies it to the physical-pixel
    /// size; it doubles as the hint box's horizontal padding.
    /// </summary>
    private const double MinSide = 16.0;

    private readonly MonitorInfo monitor;
    private readonly bool confirmOnNewDrag;
    private readonly Canvas canvas = new();
    /// <summary>
    /// Its geometry is set in Layout to the whole window minus `sel`, so only the outside is
    /// darkened; it is not hit-testable, so clicks reach the window handlers.
    /// </summary>
    private readonly Path dim = new() { Fill = new SolidColorBrush(Color.FromArgb(0x88, 0, 0, 0)), IsHitTestVisible = false };
    private readonly Rectangle frame = new() { Stroke = Brushes.White, StrokeThickness = 2, IsHitTestVisible = false };
    private readonly Rectangle frameInner = new() { Stroke = new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B)), StrokeThickness = 1, IsHitTestVisible = false };
    /// <summary>
    /// Index order matches the `pts` array in Layout: clockwise from the top-left corner,
    /// alternating corners and edge midpoints.
    /// </summary>
    private readonly Rectangle[] handles = new Rectangle[8];
    private readonly Border hintBox;
    private readonly TextBlock hint = new() { FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
    private readonly TextBlock size = new() { FontSize = 14, Foreground = Brushes.White, Margin = new Thickness(0, 4, 0, 0) };
    private readonly StackPanel buttons = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Current selection in window DIPs; after PlaceOnMonitor the window origin is the monitor's
    /// top-left corner.
    /// </summary>
    private Rect sel;

    /// <summary>Chosen area in physical pixels, or null when cancelled.</summary>
    public Win32.RECT? Result { get; private set; }

    /// <param name="monitor">Monitor that hosts the area.</param>
    /// <param name="initial">Previous area in physical pixels, if any.</param>
    public AreaPicker(MonitorInfo monitor, Win32.RECT? initial, string? hintText = null, string? confirmText = null, bool confirmOnNewDrag = false)
    {
        this.monitor = monitor;
        this.confirmOnNewDrag = confirmOnNewDrag;
        Title = "Wholetake area";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        // Alpha 0x01 rather than fully transparent, so a window with AllowsTransparency still
        // receives mouse input across its whole surface.
        Background = new SolidColorBrush(Color.FromArgb(0x01, 0, 0, 0));
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        Cursor = Cursors.Cross;
        Content = canvas;
        canvas.Children.Add(dim);
        canvas.Children.Add(frame);
        canvas.Children.Add(frameInner);
        for (var i = 0; i < 8; i++)
        {
            handles[i] = new Rectangle { Width = Handle, Height = Handle, Fill = Brushes.White, Stroke = new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B)), StrokeThickness = 1.5 };
            canvas.Children.Add(handles[i]);
        }

        hint.Text = hintText ?? Strings.L("Suuruse muutmiseks lohista nurki või servi");
        AutomationProperties.SetAutomationId(hint, "AreaHint");
        AutomationProperties.SetAutomationId(size, "AreaSize");

        var confirm = new Button { Content = confirmText ?? Strings.L("Valmis"), MinWidth = 90, Height = 32, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancel = new Button { Content = Strings.L("Tühista"), MinWidth = 90, Height = 32, IsCancel = true };
        AutomationProperties.SetAutomationId(confirm, "AreaDone");
        AutomationProperties.SetAutomationId(cancel, "AreaCancel");
        confirm.Click += (_, _) => Confirm();
        cancel.Click += (_, _) => { Result = null; Close(); };
        buttons.Children.Add(confirm);
        buttons.Children.Add(cancel);

        var content = new StackPanel();
        content.Children.Add(hint);
        content.Children.Add(size);
        var footer = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        footer.Children.Add(buttons);
        content.Children.Add(footer);
        hintBox = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x20, 0x20, 0x22)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(MinSide, Handle, MinSide, Handle),
            Child = content,
            Cursor = Cursors.Arrow,
        };
        canvas.Children.Add(hintBox);

        // SourceInitialized is the first point where a window handle exists; DpiChanged re-applies
        // the pixel bounds when scaling changes.
        SourceInitialized += (_, _) => PlaceOnMonitor();
        DpiChanged += (_, _) => PlaceOnMonitor();
        Loaded += (_, _) =>
        {
            PlaceOnMonitor();
            var full = new Rect(0, 0, ActualWidth, ActualHeight);
            // The previous area is reused only if it is at least MinSide on each side, and it is
            // clipped to the window; an area lying wholly outside becomes empty and falls back to
            // the centered default.
            sel = initial is { Right: var r, Bottom: var b, Left: var l, Top: var t } && r - l >= MinSide && b - t >= MinSide
                ? Rect.Intersect(FromPixels((Win32.RECT)initial), full)
                : Centered(full);
            if (sel.IsEmpty) sel = Centered(full);
            Layout();
            Activate();
            Focus();
        };

        MouseLeftButtonDown += OnDown;
        MouseMove += OnMove;
        // Any release ends the drag; with confirmOnNewDrag, finishing a freshly drawn rectangle
        // confirms at once, and Confirm still rejects one that is too small.
        MouseLeftButtonUp += (_, _) => { var wasNew = drag == Drag.New; drag = Drag.None; ReleaseMouseCapture(); if (wasNew && confirmOnNewDrag) Confirm(); };
        KeyDown += OnKey;
    }

    /// <summary>
    /// Only the horizontal scale is read, and both axes are converted with it.
    /// </summary>
    private double Scale => VisualTreeHelper.GetDpi(this).DpiScaleX;

    private void PlaceOnMonitor()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        // Bounds are physical pixels, so positioning goes through SetWindowPos instead of WPF's
        // DIP-based Left/Top.
        Win32.SetWindowPos(hwnd, Win32.HWND_TOPMOST, monitor.Bounds.Left, monitor.Bounds.Top,
            monitor.Bounds.Right - monitor.Bounds.Left, monitor.Bounds.Bottom - monitor.Bounds.Top, Win32.SWP_SHOWWINDOW);
        // Keeps the overlay itself out of captured frames.
        Win32.SetWindowDisplayAffinity(hwnd, Win32.WDA_EXCLUDEFROMCAPTURE);
    }

    // Default: 60% of the monitor width, 16:9. If that is too tall, 60% of the height instead.
    private static Rect Centered(Rect full)
    {
        // Example: a 1000×400 window gives w=600 and h=338; 338 exceeds 280, so h becomes 240 and
        // w becomes 427.
        var w = Math.Round(full.Width * 0.6);
        var h = Math.Round(w * 9.0 / 16.0);
        if (h > full.Height * 0.7) { h = Math.Round(full.Height * 0.6); w = Math.Round(h * 16.0 / 9.0); }
        return new Rect(full.X + (full.Width - w) / 2.0, full.Y + (full.Height - h) / 2.0, w, h);
    }

    private Rect FromPixels(Win32.RECT r)
    {
        var s = Scale;
        // Treats r as relative to the monitor's top-left, since no monitor offset is subtracted;
        // ToPixels produces coordinates in the same frame.
        return new Rect(r.Left / s, r.Top / s, (r.Right - r.Left) / s, (r.Bottom - r.Top) / s);
    }

    private Win32.RECT ToPixels(Rect r)
    {
        var s = Scale;
        var left = (int)Math.Round(r.Left * s);
        var top = (int)Math.Round(r.Top * s);
        // `& ~1` rounds width and height down to even values; for example, 201 DIPs at scale 1.25
        // gives 251.25, rounded to 251, stored as 250.
        var w = (int)Math.Round(r.Width * s) & ~1;
        var h = (int)Math.Round(r.Height * s) & ~1;
        // Trims the size so the right and bottom edges stay within the monitor's pixel size, then
        // makes it even again.
        w = Math.Min(w, monitor.Width - left) & ~1;
        h = Math.Min(h, monitor.Height - top) & ~1;
        return new() { Left = left, Top = top, Right = left + w, Bottom = top + h };
    }

    private void Layout()
    {
        var full = new Rect(0, 0, ActualWidth, ActualHeight);
        dim.Data = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(full), new RectangleGeometry(sel));
        // The white outer stroke sits 1 DIP outside the selection and the red inner stroke 1 DIP
        // inside; Math.Max keeps a tiny selection from producing negative sizes.
        Place(frame, sel.X - 1, sel.Y - 1, sel.Width + 2, sel.Height + 2);
        Place(frameInner, sel.X + 1, sel.Y + 1, Math.Max(0, sel.Width - 2), Math.Max(0, sel.Height - 2));

        Point[] pts = { new(sel.Left, sel.Top), new(sel.Left + sel.Width / 2, sel.Top), new(sel.Right, sel.Top),
            new(sel.Right, sel.Top + sel.Height / 2), new(sel.Right, sel.Bottom), new(sel.Left + sel.Width / 2, sel.Bottom),
            new(sel.Left, sel.Bottom), new(sel.Left, sel.Top + sel.Height / 2) };
        for (var i = 0; i < 8; i++)
        {
            Canvas.SetLeft(handles[i], pts[i].X - Handle / 2);
            Canvas.SetTop(handles[i], pts[i].Y - Handle / 2);
        }

        // Shows the same pixel size that Confirm would return, since both use ToPixels.
        var px = ToPixels(sel);
        size.Text = $"{px.Right - px.Left} × {px.Bottom - px.Top}";

        // Measured with unbounded space to get the box's natural size, before the canvas lays it
        // out.
        hintBox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var desired = hintBox.DesiredSize;
        // Centers the box on the selection, keeping an 8-DIP margin; the Math.Max keeps the clamp
        // range valid when the box is wider than the window.
        var x = Math.Clamp(sel.Left + (sel.Width - desired.Width) / 2, 8, Math.Max(8, full.Width - desired.Width - 8));
        // Places the box 14 DIPs below the selection if it fits, otherwise above it, and otherwise
        // just inside the selection's top.
        var y = sel.Bottom + 14 + desired.Height <= full.Height - 8 ? sel.Bottom + 14
            : (sel.Top - 14 - desired.Height >= 8 ? sel.Top - 14 - desired.Height : sel.Top + 14);
        Canvas.SetLeft(hintBox, x);
        Canvas.SetTop(hintBox, y);
    }

    private static void Place(FrameworkElement e, double x, double y, double w, double h)
    {
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        e.Width = Math.Max(0, w);
        e.Height = Math.Max(0, h);
    }

    private enum Drag { None, New, Move, N, S, E, W, NE, NW, SE, SW }

    /// <summary>
    /// Corners are tested before edges, so a point near both a top and a left edge resizes
    /// diagonally. Edge zones reach Handle DIPs outside the rectangle too. A point outside every
    /// zone starts a new rectangle, and a point inside moves the existing one.
    /// </summary>
    private Drag HitTest(Point p)
    {
        const double e = Handle;
        var onLeft = Math.Abs(p.X - sel.Left) <= e; var onRight = Math.Abs(p.X - sel.Right) <= e;
        var onTop = Math.Abs(p.Y - sel.Top) <= e; var onBottom = Math.Abs(p.Y - sel.Bottom) <= e;
        var inX = p.X >= sel.Left - e && p.X <= sel.Right + e; var inY = p.Y >= sel.Top - e && p.Y <= sel.Bottom + e;
        if (onTop && onLeft) return Drag.NW;
        if (onTop && onRight) return Drag.NE;
        if (onBottom && onLeft) return Drag.SW;
        if (onBottom && onRight) return Drag.SE;
        if (onTop && inX) return Drag.N;
        if (onBottom && inX) return Drag.S;
        if (onLeft && inY) return Drag.W;
        if (onRight && inY) return Drag.E;
        if (!sel.Contains(p)) return Drag.New;
        return Drag.Move;
    }

    private static Cursor CursorFor(Drag d) => d switch
    {
        Drag.N or Drag.S => Cursors.SizeNS,
        Drag.E or Drag.W => Cursors.SizeWE,
        Drag.NE or Drag.SW => Cursors.SizeNESW,
        Drag.NW or Drag.SE => Cursors.SizeNWSE,
        Drag.Move => Cursors.SizeAll,
        _ => Cursors.Cross,
    };

    private Drag drag = Drag.None;
    private Point dragStart;
    private Rect selStart;

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        // Presses on the hint box, including its buttons, must not start a drag or be marked
        // handled.
        if (e.OriginalSource is DependencyObject src && IsInside(src, hintBox)) return;
        dragStart = e.GetPosition(canvas);
        selStart = sel;
        drag = HitTest(dragStart);
        // A new drag starts from a zero-size rectangle at the press point.
        if (drag == Drag.New) sel = new Rect(dragStart, dragStart);
        // Capture keeps moves and the release routed here for the whole drag.
        CaptureMouse();
        e.Handled = true;
    }

    private static bool IsInside(DependencyObject d, DependencyObject container)
    {
        for (var o = d; o != null; o = VisualTreeHelper.GetParent(o))
            if (ReferenceEquals(o, container)) return true;
        return false;
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(canvas);
        // When no drag is active, a move only updates the cursor to show what a press would do.
        if (drag == Drag.None) { Cursor = CursorFor(HitTest(p)); return; }

        var full = new Rect(0, 0, ActualWidth, ActualHeight);
        var dx = p.X - dragStart.X;
        var dy = p.Y - dragStart.Y;
        // Deltas are applied to the snapshot taken at press time, so clamping in one move does not
        // accumulate into later ones.
        var (l, t, r, b) = (selStart.Left, selStart.Top, selStart.Right, selStart.Bottom);

        switch (drag)
        {
            case Drag.New:
                // Rect built from two points normalizes itself, so dragging up or left works.
                sel = new Rect(dragStart, p);
                break;
            case Drag.Move:
            {
                // Moving keeps the size and clamps the origin so the rectangle stays inside the
                // window.
                var nx = Math.Clamp(l + dx, 0, full.Width - selStart.Width);
                var ny = Math.Clamp(t + dy, 0, full.Height - selStart.Height);
                sel = new Rect(nx, ny, selStart.Width, selStart.Height);
                break;
            }
            default:
                // Each dragged edge is kept at least MinSide from the opposite edge; for example,
                // with left 100 and right 300, dragging W by +250 gives min(350, 284), so the left
                // edge is 284 and the width is 16.
                if (drag is Drag.W or Drag.NW or Drag.SW) l = Math.Min(l + dx, r - MinSide);
                if (drag is Drag.E or Drag.NE or Drag.SE) r = Math.Max(r + dx, l + MinSide);
                if (drag is Drag.N or Drag.NW or Drag.NE) t = Math.Min(t + dy, b - MinSide);
                if (drag is Drag.S or Drag.SW or Drag.SE) b = Math.Max(b + dy, t + MinSide);
                sel = new Rect(new Point(l, t), new Point(r, b));
                break;
        }

        // The result is clipped to the window, and an empty intersection falls back to a point at
        // the cursor.
        sel = Rect.Intersect(sel, full);
        if (sel.IsEmpty) sel = new Rect(p, p);
        Layout();
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Result = null; Close(); return; }
        if (e.Key == Key.Enter) { Confirm(); return; }

        // Arrows step 10 DIPs: with Shift they grow or shrink the right and bottom edges down to
        // MinSide; otherwise they move the rectangle within the window.
        const double step = 10;
        double dx = 0, dy = 0;
        switch (e.Key)
        {
            case Key.Left: dx = -step; break;
            case Key.Right: dx = step; break;
            case Key.Up: dy = -step; break;
            case Key.Down: dy = step; break;
            default: return;
        }
        var full = new Rect(0, 0, ActualWidth, ActualHeight);
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            sel = new Rect(sel.X, sel.Y, Math.Max(MinSide, sel.Width + dx), Math.Max(MinSide, sel.Height + dy));
        else
            sel = new Rect(Math.Clamp(sel.X + dx, 0, full.Width - sel.Width), Math.Clamp(sel.Y + dy, 0, full.Height - sel.Height), sel.Width, sel.Height);
        sel = Rect.Intersect(sel, full);
        Layout();
        e.Handled = true;
    }

    /// <summary>
    /// A selection under MinSide pixels on either side is ignored and the window stays open;
    /// otherwise the pixel rectangle becomes Result and the window closes.
    /// </summary>
    private void Confirm()
    {
        var px = ToPixels(sel);
        if (px.Right - px.Left < MinSide || px.Bottom - px.Top < MinSide) return;
        Result = px;
        Close();
    }
}
