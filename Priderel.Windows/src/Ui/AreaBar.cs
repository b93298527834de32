using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using Priderel.Core;
using Priderel.Windows.Localization;
using Priderel.Windows.Native;
using SmAutomation = System.Windows.Automation.AutomationProperties;

namespace Priderel.Windows.Ui;

// ENG: A small floating bar hugging the selected region's bottom edge, with the
// record controls inline: "● Salvesta"/✕ while armed, "● mm:ss · Paus · Lõpeta"
// while recording. It is excluded from capture (OwnWindows.KeepOutOfCapture) and is
// placed outside the recorded rectangle, so the video never contains its own controls.
public sealed class AreaBar : Window {
    /// <summary>
    /// Each button invokes its callback with ?.Invoke, so a callback left unset makes that button
    /// do nothing.
    /// </summary>
    public Action? OnRecord, OnDismiss, OnPause, OnStop;

    // State actually rendered, so Set() touches the tree only on a change (the clock once a second).
    bool armed, paused, userMoved;
    Win32.RECT? placedFor;

    public AreaBar() {
        Title = "Wholetake area bar";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        // UI tests find the bar by its automation id.
        SmAutomation.SetAutomationId(this, "AreaBar");

        // row is a field initializer, which runs before this constructor body, so it is already
        // built when the border takes it as Child.
        var border = new Border {
            Child = row, CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 8, 12, 8),
            Background = new SolidColorBrush(Color.FromRgb(30, 27, 25)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(58, 53, 49)),
            BorderThickness = new Thickness(1),
            ToolTip = Strings.L("Lohista riba, kuhu soovid"),
        };
        Content = border;
        // The whole bar drags it. A click on a control is the control's own.
        border.MouseLeftButtonDown += (_, e) => {
            // A press that starts inside a button returns here, so DragMove never captures the
            // mouse and the button's Click still fires.
            if (e.OriginalSource is DependencyObject d && FindButton(d)) {
                return;
            }
            // DragMove throws InvalidOperationException if the left button is no longer down.
            // userMoved is set only after a drag, and from then on PlaceAt leaves the bar where it
            // was dropped.
            try { DragMove(); userMoved = true; } catch (InvalidOperationException) { }
        };
        OwnWindows.KeepOutOfCapture(this);
        // Extended styles need the HWND, which exists only from SourceInitialized on.
        SourceInitialized += (_, _) => {
            // ENG: Tool window + no activation. Without WS_EX_NOACTIVATE clicking the bar would
            // take focus. With it the bar is a pure button panel, and DragMove (a mouse capture,
            // not activation) still works.
            var hwnd = new WindowInteropHelper(this).Handle;
            int ex = Win32.GetWindowLongW(hwnd, Win32.GWL_EXSTYLE);
            Win32.SetWindowLongW(hwnd, Win32.GWL_EXSTYLE, ex | Win32.WS_EX_TOOLWINDOW | Win32.WS_EX_NOACTIVATE);
        };
    }

    // Walks up from the clicked element (visual parents, logical ones otherwise) looking for a button.
    static bool FindButton(DependencyObject d) {
        DependencyObject? cur = d;
        while (cur != null) {
            if (cur is ButtonBase) {
                return true;
            }
            // VisualTreeHelper.GetParent accepts only Visual or Visual3D. Other elements, such as
            // a Run inside text, are walked through their logical parent, and the loop ends when
            // the root returns null.
            cur = (cur is Visual or System.Windows.Media.Media3D.Visual3D)
                ? VisualTreeHelper.GetParent(cur) : LogicalTreeHelper.GetParent(cur);
        }
        return false;
    }

    /// <summary>
    /// Focusable = false keeps the pills from taking keyboard focus. Every pill gets an 8 px left
    /// gap, which the first one in a row overrides.
    /// </summary>
    static Button Pill(string text, string id, Color fill, Action click) {
        var b = new Button {
            Content = text, Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(8, 0, 0, 0),
            Foreground = Brushes.White, Background = new SolidColorBrush(fill),
            BorderThickness = new Thickness(0), FontWeight = FontWeights.SemiBold, Focusable = false,
        };
        // The ids (AreaBarRecord, AreaBarStop ...) are what the UI tests find.
        SmAutomation.SetAutomationId(b, id);
        b.Click += (_, _) => click();
        return b;
    }

    readonly StackPanel row = new() { Orientation = Orientation.Horizontal };
    double elapsed = -1;
    TextBlock? clock;

    /// <summary>
    /// The bar's states: armed = "● Salvesta" + ✕; recording = "● mm:ss · Paus |
    /// Jätka · Lõpeta". Redrawing only on a change (the clock once a second) keeps the layout from
    /// swimming.
    /// </summary>
    public void Set(bool armedNow, double seconds, bool pausedNow) {
        // Negative input clamps to 0 and fractions truncate, so 7.9 shows as 0:07.
        int s = (int)Math.Max(0, seconds);
        // An empty row forces a full build, so the first call always draws, whatever the defaults
        // of armed and paused.
        if (armedNow == armed && pausedNow == paused && row.Children.Count > 0) {
            // Only the time has changed (the clock once a second): update the label, not all of the pills.
            if (s != (int)elapsed && clock != null) {
                clock.Text = TrayLook.Clock(s);   // Same "0:07" in the bar as in the tray and title.
            }

            elapsed = s;
            return;
        }

        armed = armedNow;
        paused = pausedNow;
        elapsed = s;
        // The old TextBlock is removed with the children, so the reference is dropped until the
        // recording layout creates a new one.
        clock = null;
        row.Children.Clear();
        var red = Color.FromRgb(214, 58, 47);
        if (armed) {
            // ✕ hides the frame: there is nothing to stop yet.
            var record = Pill(Strings.L("●  Salvesta"), "AreaBarRecord", red, () => OnRecord?.Invoke());
            record.Margin = new Thickness(0);
            row.Children.Add(record);
            // A fixed 26 px square, so the small ✕ is easy to hit.
            var x = new Button {
                Content = "✕", Width = 26, Height = 26, Margin = new Thickness(6, 0, 0, 0),
                Foreground = Brushes.Gainsboro, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                ToolTip = Strings.L("Peida raam"), Focusable = false,
            };
            SmAutomation.SetAutomationId(x, "AreaBarDismiss");
            SmAutomation.SetName(x, Strings.L("Peida raam"));
            x.Click += (_, _) => OnDismiss?.Invoke();
            row.Children.Add(x);
            // While armed the row holds only the record pill and ✕, with no clock.
            return;
        }

        // ENG: A circle instead of the ⏺ emoji - the bar is otherwise type-only and the emoji's
        // colour bleeds in white. We paint it: red while recording, orange while paused.
        row.Children.Add(new System.Windows.Shapes.Ellipse {
            Width = 9, Height = 9, Fill = new SolidColorBrush(paused ? Colors.Orange : red),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
        });
        // MinWidth reserves room so the bar's width changes less as the digits change.
        var sek = new TextBlock {
            Text = TrayLook.Clock(s), Foreground = Brushes.White, FontSize = 14,
            FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI"), MinWidth = 40,
        };
        SmAutomation.SetAutomationId(sek, "AreaBarTime");
        clock = sek;
        row.Children.Add(sek);
        // One button under one id in both states. Only its label flips, and OnPause handles both
        // pause and resume.
        row.Children.Add(Pill(paused ? Strings.L("Jätka") : Strings.L("Paus"), "AreaBarPause", Color.FromRgb(58, 53, 49), () => OnPause?.Invoke()));
        row.Children.Add(Pill(Strings.L("Lõpeta"), "AreaBarStop", red, () => OnStop?.Invoke()));
    }

    /// <summary>
    /// Lays the bar just outside the rectangle (with `AreaBarMath.Origin`). <paramref name="areaOnScreen"/> - the
    /// **recorded** rectangle on the screen (physical px), <paramref name="work"/> -
    /// the monitor's usable area (px). Note: <see cref="FrameworkElement.ActualWidth"/> is in DIPs; the native
    /// window works in physical px - so we convert it, otherwise on a scaled monitor the bar's
    /// size would be wrong.
    /// </summary>
    public void PlaceAt(Win32.RECT areaOnScreen, Win32.RECT work) {
        if (userMoved) {
            return;
        }

        // Layout first, so ActualWidth/ActualHeight match the current content.
        UpdateLayout();
        var src = PresentationSource.FromVisual(this);
        // M11/M22 are the DIP-to-pixel scale, and they fall back to 1 when there is no
        // presentation source yet. At 150 %, 201 DIP × 1.5 = 301.5, which rounds up to 302 px.
        double dx = src?.CompositionTarget?.TransformToDevice.M11 ?? 1, dy = src?.CompositionTarget?.TransformToDevice.M22 ?? 1;
        int w = (int)Math.Ceiling(ActualWidth * dx), h = (int)Math.Ceiling(ActualHeight * dy);
        // A bar with no laid-out size has nothing to place.
        if (w <= 0 || h <= 0) {
            return;
        }

        var position = AreaBarMath.Origin(new AreaBarMath.Rect(areaOnScreen.Left, areaOnScreen.Top, areaOnScreen.Right, areaOnScreen.Bottom), w, h,
            new AreaBarMath.Rect(work.Left, work.Top, work.Right, work.Bottom), 10);
        int x = position.Item1, y = position.Item2;
        nint hwnd = new WindowInteropHelper(this).Handle;
        // Without a handle the window is not moved. SWP_NOSIZE ignores the 0, 0 size, which
        // SizeToContent owns.
        if (hwnd != nint.Zero) {
            _ = Win32.SetWindowPos(hwnd, Win32.HWND_TOPMOST, x, y, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
        }

        placedFor = areaOnScreen;
    }

    public bool UserMoved => userMoved;
}
