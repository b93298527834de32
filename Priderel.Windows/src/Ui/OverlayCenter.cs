using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Priderel.Core;
using Priderel.Windows.Native;
using static Priderel.Windows.Native.Win32;
using KeyMods = Priderel.Core.ActivityLog.Modifiers;

namespace Priderel.Windows.Ui;

/// <summary>
/// The on-screen tools while a screen or an area is recorded: a ring round each click, the pressed keys
/// at the bottom edge, and drawing with its bar. Rings, keys and drawings are painted on one click-through
/// window over the recorded rectangle, so the recording takes them in; the bar is kept out of it.
/// </summary>
public sealed class OverlayCenter
{
    readonly AppSettings settings;
    readonly Dispatcher dispatcher;
    readonly InkMarks<InkMark> marks = new();
    readonly KeyCaption caption = new();
    readonly DispatcherTimer captionTimer;
    readonly HookProc mouseProc, keyProc;   // held here, so the collector leaves the hooks' delegates alone
    readonly AutomationFocusChangedEventHandler focusWatch;
    readonly Canvas ink = new(), rings = new();
    readonly Grid surface;
    readonly TextBlock captionText = new() { Foreground = Brushes.White, FontSize = 26, FontWeight = FontWeights.SemiBold };
    readonly Border captionBox;
    Window? layer;
    DrawBar? bar;
    MonitorInfo? monitor;
    RECT screen;
    bool withBar;
    volatile bool secret;
    nint mouseHook, keyHook;
    InkMark? draft;
    UIElement? draftShape;
    TextBox? text;

    /// <summary>Started, stopped, or drawing turned on or off.</summary>
    public event Action? Changed;
    /// <summary>A colour was picked; it is already in the settings.</summary>
    public event Action? ColorChosen;

    public bool Active => layer != null;
    public bool Drawing { get; private set; }
    public DrawTool Tool { get; private set; } = DrawTool.Pen;
    public int ColorIndex => DrawPalette.Clamp(settings.DrawColor);
    public int MarkCount => marks.Count;

    public OverlayCenter(AppSettings settings, Dispatcher dispatcher)
    {
        this.settings = settings;
        this.dispatcher = dispatcher;
        captionBox = new Border
        {
            Child = captionText, Background = new SolidColorBrush(Color.FromArgb(204, 20, 20, 22)), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 6, 16, 8), Margin = new Thickness(0, 0, 0, 40), Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
        };
        // The keys stay up for a moment after the last press.
        captionTimer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromSeconds(2.5) };
        captionTimer.Tick += (_, _) => HideCaption();
        mouseProc = OnMouseHook;
        keyProc = OnKeyHook;
        // Keys typed into a password field are not shown. The focus is followed by UI Automation.
        focusWatch = (s, _) =>
        {
            try { secret = s is AutomationElement e && e.Current.IsPassword; }
            catch (ElementNotAvailableException) { secret = false; }
        };
        surface = new Grid { Children = { ink, rings, captionBox } };
        marks.Changed += _ => { Redraw(); bar?.Rebuild(); };
    }

    /// <param name="area">The recorded area in monitor pixels, or null for the whole monitor.</param>
    /// <param name="drawNow">Started by the draw shortcut: the bar shows even when it is off in the settings.</param>
    public void Start(MonitorInfo monitor, RECT? area, bool drawNow)
    {
        Stop();
        this.monitor = monitor;
        var b = monitor.Bounds;
        screen = area is { } a ? new RECT { Left = b.Left + a.Left, Top = b.Top + a.Top, Right = b.Left + a.Right, Bottom = b.Top + a.Bottom } : b;
        withBar = drawNow;
        var w = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, ResizeMode = ResizeMode.NoResize,
            Topmost = true, ShowInTaskbar = false, ShowActivated = false, Cursor = Cursors.Cross, Width = 10, Height = 10,
            Content = surface,
        };
        // Click-through until drawing starts; placed on the recorded rectangle in physical pixels.
        w.SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(w).Handle;
            SetWindowLongW(h, GWL_EXSTYLE, GetWindowLongW(h, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW);
            SetWindowPos(h, HWND_TOPMOST, screen.Left, screen.Top, screen.Right - screen.Left, screen.Bottom - screen.Top, SWP_NOACTIVATE | SWP_SHOWWINDOW);
        };
        w.MouseLeftButtonDown += OnDown;
        w.MouseMove += OnMove;
        w.MouseLeftButtonUp += OnUp;
        w.PreviewKeyDown += OnKey;
        layer = w;
        w.Show();
        SyncTools();
        Changed?.Invoke();
    }

    /// <summary>Takes everything off the screen; the drawings go with the recording.</summary>
    public void Stop()
    {
        if (layer == null) return;
        Hooks(false, false);
        bar?.Close();
        bar = null;
        text = null;
        draft = null;
        Drawing = false;
        // The surface is used again by the next start, so it leaves this window first.
        layer.Content = null;
        layer.Close();
        layer = null;
        HideCaption();
        rings.Children.Clear();
        marks.Clear();
        Changed?.Invoke();
    }

    /// <summary>Takes the tools chosen in the settings now: rings, keys and the bar.</summary>
    public void SyncTools()
    {
        if (layer == null) return;
        Hooks(settings.ShowClicks, settings.ShowKeys);
        bool barOn = settings.DrawingBar || withBar;
        if (barOn && bar == null)
        {
            bar = new DrawBar(this, monitor!);
            bar.Show();
        }
        else if (!barOn && bar != null)
        {
            bar.Close();
            bar = null;
        }
    }

    public void ToggleDrawing() => SetDrawing(!Drawing);

    /// <summary>While drawing, the window takes the mouse and the keys; otherwise clicks go through it.</summary>
    public void SetDrawing(bool on)
    {
        if (layer == null || on == Drawing) return;
        CommitText();
        Drawing = on;
        withBar |= on;
        var h = new WindowInteropHelper(layer).Handle;
        int ex = GetWindowLongW(h, GWL_EXSTYLE);
        SetWindowLongW(h, GWL_EXSTYLE, on ? ex & ~WS_EX_TRANSPARENT : ex | WS_EX_TRANSPARENT);
        // Fully transparent pixels of a layered window let the mouse through, so drawing lays an almost clear fill.
        layer.Background = on ? new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) : Brushes.Transparent;
        if (on) layer.Activate();
        SyncTools();
        bar?.Rebuild();
        Changed?.Invoke();
    }

    public void SetTool(DrawTool tool)
    {
        CommitText();
        Tool = tool;
        bar?.Rebuild();
    }

    public void SetColor(int index)
    {
        settings.DrawColor = DrawPalette.Clamp(index);
        bar?.Rebuild();
        ColorChosen?.Invoke();
    }

    public void Undo()
    {
        CommitText();
        marks.Undo();
    }

    public void ClearAll()
    {
        CancelText();
        marks.Clear();
    }

    Color CurrentColor()
    {
        var c = DrawPalette.Color(settings.DrawColor);
        return Color.FromRgb(c.R, c.G, c.B);
    }

    void OnDown(object sender, MouseButtonEventArgs e)
    {
        if (!Drawing) return;
        CommitText();
        var p = e.GetPosition(ink);
        if (Tool == DrawTool.Text)
        {
            OpenText(p);
            return;
        }
        draft = new InkMark(Tool, CurrentColor(), [p, p]);
        layer!.CaptureMouse();
        ShowDraft();
    }

    void OnMove(object sender, MouseEventArgs e)
    {
        if (draft == null) return;
        var p = e.GetPosition(ink);
        // A pen stroke keeps every point; the other shapes only move their end.
        if (draft.Tool == DrawTool.Pen) draft.Points.Add(p); else draft.Points[1] = p;
        ShowDraft();
    }

    void OnUp(object sender, MouseButtonEventArgs e)
    {
        if (draft is not { } d) return;
        draft = null;
        layer!.ReleaseMouseCapture();
        // An arrow or a box of no size would be an invisible mark to undo.
        if (d.Tool == DrawTool.Pen || d.Points[0] != d.Points[^1]) marks.Add(d); else Redraw();
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        switch (DrawingKeys.Decide(KeyInterop.VirtualKeyFromKey(key), Keyboard.Modifiers.HasFlag(ModifierKeys.Control), text != null))
        {
            case DrawingKey.CancelText: CancelText(); break;
            case DrawingKey.ClearAndLeave: ClearAll(); SetDrawing(false); break;
            case DrawingKey.Undo: Undo(); break;
            default: return;
        }
        e.Handled = true;
    }

    void OpenText(Point p)
    {
        var brush = new SolidColorBrush(CurrentColor());
        text = new TextBox
        {
            MinWidth = 80, FontSize = 28, FontWeight = FontWeights.SemiBold, Foreground = brush, CaretBrush = brush,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
        };
        Canvas.SetLeft(text, p.X);
        Canvas.SetTop(text, p.Y - 20);
        text.KeyDown += (_, e) => { if (e.Key == Key.Enter) { CommitText(); e.Handled = true; } };
        ink.Children.Add(text);
        layer!.Activate();
        text.Focus();
    }

    /// <summary>A typed note becomes a mark; an empty one goes.</summary>
    void CommitText()
    {
        if (text is not { } t) return;
        CancelText();
        if (!string.IsNullOrWhiteSpace(t.Text))
            marks.Add(new InkMark(DrawTool.Text, ((SolidColorBrush)t.Foreground).Color, [new Point(Canvas.GetLeft(t), Canvas.GetTop(t))], t.Text));
    }

    void CancelText()
    {
        if (text != null) ink.Children.Remove(text);
        text = null;
    }

    void ShowDraft()
    {
        if (draftShape != null) ink.Children.Remove(draftShape);
        ink.Children.Add(draftShape = Shape(draft!));
    }

    void Redraw()
    {
        ink.Children.Clear();
        foreach (var m in marks.Items) ink.Children.Add(Shape(m));
        if (text != null) ink.Children.Add(text);
    }

    static UIElement Shape(InkMark m)
    {
        var brush = new SolidColorBrush(m.Color);
        var (a, b) = (m.Points[0], m.Points[^1]);
        if (m.Tool == DrawTool.Text)
        {
            var t = new TextBlock { Text = m.Text, Foreground = brush, FontSize = 28, FontWeight = FontWeights.SemiBold, Padding = new Thickness(2, 1, 2, 1) };
            Canvas.SetLeft(t, a.X);
            Canvas.SetTop(t, a.Y);
            return t;
        }
        Geometry shape = new RectangleGeometry(new Rect(a, b), 6, 6);
        if (m.Tool != DrawTool.Rect)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(a, false, false);
                c.PolyLineTo(m.Points.Skip(1).ToList(), true, true);
                var v = a - b;
                if (m.Tool == DrawTool.Arrow && v.Length > 0)
                {
                    // The head: two 20-point strokes back from the tip, 28° either side of the shaft.
                    v *= 20 / v.Length;
                    Vector Turn(double deg) { var r = Matrix.Identity; r.Rotate(deg); return r.Transform(v); }
                    c.BeginFigure(b + Turn(28), false, false);
                    c.LineTo(b, true, true);
                    c.LineTo(b + Turn(-28), true, true);
                }
            }
            shape = g;
        }
        return new Path
        {
            Data = shape, Stroke = brush, StrokeThickness = 5, StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        };
    }

    /// <summary>A soft ring that grows and fades where a click went down: left yellow, right blue.</summary>
    void Ring(POINT p, bool left)
    {
        if (layer == null || p.X < screen.Left || p.X >= screen.Right || p.Y < screen.Top || p.Y >= screen.Bottom) return;
        var s = VisualTreeHelper.GetDpi(layer).DpiScaleX;
        var c = left ? Color.FromRgb(255, 214, 10) : Color.FromRgb(10, 132, 255);
        var grow = new ScaleTransform(0.5, 0.5);
        var ring = new Ellipse
        {
            Width = 44, Height = 44, StrokeThickness = 5, Stroke = new SolidColorBrush(c), Fill = new SolidColorBrush(Color.FromArgb(64, c.R, c.G, c.B)),
            RenderTransform = grow, RenderTransformOrigin = new Point(0.5, 0.5), IsHitTestVisible = false,
        };
        Canvas.SetLeft(ring, (p.X - screen.Left) / s - 22);
        Canvas.SetTop(ring, (p.Y - screen.Top) / s - 22);
        rings.Children.Add(ring);
        var size = new DoubleAnimation(0.5, 1, TimeSpan.FromMilliseconds(450));
        grow.BeginAnimation(ScaleTransform.ScaleXProperty, size);
        grow.BeginAnimation(ScaleTransform.ScaleYProperty, size);
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(600));
        fade.Completed += (_, _) => rings.Children.Remove(ring);
        ring.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    void ShowKey(KeyStroke k)
    {
        if (layer == null) return;
        captionText.Text = caption.Press(k, Environment.TickCount64 / 1000.0);
        captionBox.Visibility = captionText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        captionTimer.Stop();
        captionTimer.Start();
    }

    void HideCaption()
    {
        captionTimer.Stop();
        caption.Clear();
        captionBox.Visibility = Visibility.Collapsed;
    }

    // ---- system-wide mouse and keyboard hooks ----------------------------------------------------------

    void Hooks(bool clicks, bool keys)
    {
        if (clicks != (mouseHook != 0)) mouseHook = clicks ? SetWindowsHookExW(WH_MOUSE_LL, mouseProc, GetModuleHandleW(null), 0) : Unhook(mouseHook);
        if (keys == (keyHook != 0)) return;
        keyHook = keys ? SetWindowsHookExW(WH_KEYBOARD_LL, keyProc, GetModuleHandleW(null), 0) : Unhook(keyHook);
        if (keys) Automation.AddAutomationFocusChangedEventHandler(focusWatch);
        else Automation.RemoveAutomationFocusChangedEventHandler(focusWatch);
    }

    static nint Unhook(nint hook)
    {
        UnhookWindowsHookEx(hook);
        return 0;
    }

    // The hooks run on this thread's message loop and must return quickly, so the painting is queued.
    nint OnMouseHook(int code, nint message, nint data)
    {
        if (code >= 0 && !Drawing && (message == WM_LBUTTONDOWN || message == WM_RBUTTONDOWN))
        {
            var p = Marshal.PtrToStructure<POINT>(data);   // MSLLHOOKSTRUCT starts with the point
            bool left = message == WM_LBUTTONDOWN;
            dispatcher.BeginInvoke(() => Ring(p, left));
        }
        return CallNextHookEx(0, code, message, data);
    }

    nint OnKeyHook(int code, nint message, nint data)
    {
        if (code >= 0 && (message == WM_KEYDOWN || message == WM_SYSKEYDOWN))
        {
            // KBDLLHOOKSTRUCT: virtual key, then scan code.
            int vk = Marshal.ReadInt32(data), scan = Marshal.ReadInt32(data, 4);
            if (!secret && !KeyCaption.IsModifier(vk))
            {
                var k = Stroke(vk, scan);
                dispatcher.BeginInvoke(() => ShowKey(k));
            }
        }
        return CallNextHookEx(0, code, message, data);
    }

    /// <summary>The key with the modifiers held now, what it types in the front window's layout, and its
    /// character without modifiers.</summary>
    static KeyStroke Stroke(int vk, int scan)
    {
        static bool Down(int k) => GetAsyncKeyState(k) < 0;
        var mods = (Down(0x11) ? KeyMods.Ctrl : KeyMods.None) | (Down(0x12) ? KeyMods.Alt : KeyMods.None)
            | (Down(0x10) ? KeyMods.Shift : KeyMods.None) | (Down(0x5B) || Down(0x5C) ? KeyMods.Win : KeyMods.None);
        var state = new byte[256];
        state[0x10] = (byte)(mods.HasFlag(KeyMods.Shift) ? 0x80 : 0);
        state[0x11] = (byte)(mods.HasFlag(KeyMods.Ctrl) ? 0x80 : 0);
        state[0x12] = (byte)(mods.HasFlag(KeyMods.Alt) ? 0x80 : 0);
        state[0x14] = (byte)(GetKeyState(0x14) & 1);
        var layout = GetKeyboardLayout(GetWindowThreadProcessId(GetForegroundWindow(), out _));
        string Typed(byte[] keys)
        {
            var buffer = new char[8];
            // Flag 4 leaves the keyboard state alone, so a dead key still works in the front app.
            int n = ToUnicodeEx((uint)vk, (uint)scan, keys, buffer, buffer.Length, 4, layout);
            return n > 0 ? new string(buffer, 0, n) : "";
        }
        return new KeyStroke(vk, mods, Typed(state), Typed(new byte[256]));
    }

    delegate nint HookProc(int code, nint message, nint data);

    const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
    const nint WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104, WM_LBUTTONDOWN = 0x201, WM_RBUTTONDOWN = 0x204;

    [DllImport("user32.dll")] static extern nint SetWindowsHookExW(int kind, HookProc proc, nint module, uint thread);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandleW(string? name);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] static extern short GetKeyState(int vk);
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern nint GetKeyboardLayout(uint thread);
    [DllImport("user32.dll")] static extern int ToUnicodeEx(uint vk, uint scan, byte[] state, [Out] char[] buffer, int size, uint flags, nint layout);
}
