using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Priderel.Core;
using Priderel.Windows.Localization;
using Priderel.Windows.Native;
using static Priderel.Windows.Native.Win32;

namespace Priderel.Windows.Ui;

// The markup editor's buttons, selection and drawing, the text entry, closing, drawing the stage, and placing
// the window over its monitor.

public sealed partial class MarkupEditor
{
    // Colours and fonts of the toolbar and the stage.
    private static readonly Brush ToolbarFill = Frozen(Color.FromRgb(27, 26, 34));
    private static readonly Brush CanvasFill = Frozen(Color.FromRgb(33,33,33));
    private static readonly Brush Blue = Frozen(Color.FromRgb(59, 91, 219));
    private static readonly Brush Fore = Frozen(Color.FromArgb(0xEA, 255,255,255));
    private static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static readonly FontFamily SymbolFont = new("Segoe UI Symbol");

    private static FrameworkElement Sep() => new Border
    { Width = 1, Height = 20, Background = Frozen(Color.FromArgb(0x1F, 255,255,255)), Margin = new Thickness(4, 0, 4, 0) };

    // A toolbar icon: a 30x28 pill in the accent colour when it is the active tool, otherwise a plain glyph.
    // Its item status tells a test which tool is active, since colour alone is no check.
    private static Button Icon(string glyph, string help, string id, bool selected, bool enabled, Action act)
    {
        var pill = new Border { Width = 30, Height = 28, CornerRadius = new CornerRadius(7),
            Background = selected ? Blue : Brushes.Transparent };
        pill.Child = new TextBlock
        {
            Text = glyph,
            // Glyphs below the private-use area come from Segoe UI Symbol, the others from the icon font.
            FontFamily = glyph.Length > 0 && glyph[0] < '\uE000' ? SymbolFont : Icons,
            FontSize = 14,
            Foreground = enabled ? Fore : Frozen(Color.FromArgb(0x4C, 255,255,255)),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        var b = Plain(pill, help, id, act);
        b.IsEnabled = enabled;
        AutomationProperties.SetItemStatus(b, selected ? "selected" : "");
        return b;
    }

    private static Button Pill(string text, string help, string id, Brush fill, FontWeight weight, Action act,
        double left = 0)
    {
        var pill = new Border { CornerRadius = new CornerRadius(14), Background = fill,
            Padding = new Thickness(14, 5, 14, 6) };
        pill.Child = new TextBlock { Text = text, FontSize = 12.5, FontWeight = weight,
            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        var b = Plain(pill, help, id, act, accessibleName: text);
        b.Margin = new Thickness(left, 0, 0, 0);
        return b;
    }

    // Every command on this window goes through here: a flat button with a tooltip, an id for the tests, and
    // an accessible name. Focus is kept out of it, so a shortcut still reaches the key handler after the
    // button has been clicked.
    private static Button Plain(UIElement content, string help, string id, Action act, string? accessibleName = null)
    {
        var template = new ControlTemplate(typeof(Button))
        { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };
        var b = new Button { Content = content, Template = template, ToolTip = help, Cursor = System.Windows.Input.Cursors.Hand,
            Focusable = false, Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(b, id);
        AutomationProperties.SetName(b, accessibleName ?? help);
        AutomationProperties.SetHelpText(b, help);
        b.Click += (_, _) => act();
        return b;
    }

    // The left of the toolbar, rebuilt after every change, since each button takes its state when built:
    // the tools, the colours, undo and delete, and the drag hint while a mark is selected.
    private void BuildTools()
    {
        leftTools.Children.Clear();
        foreach (var t in MarkupTools.All)
        {
            var bar = MarkupTools.ForBar(t);
            leftTools.Children.Add(Icon(DrawTools.Glyph(bar), Strings.L(DrawTools.LabelKey(bar)), "markup." + MarkupTools.Raw(t), tool == t, true,
                () => { tool = t; BuildTools(); Refresh(); }));
        }
        leftTools.Children.Add(Sep());
        for (var i = 0; i < DrawPalette.Colors.Length; i++)
        {
            var k = i;
            var on = colorIndex == i;
            var swatch = new Grid { Width = 26, Height = 28 };
            swatch.Children.Add(new System.Windows.Shapes.Ellipse { Width = 22, Height = 22, StrokeThickness = on ? 2 : 1,
                Stroke = Frozen(Color.FromArgb(on ? (byte)242 : (byte)63, 255, 255, 255)) });
            swatch.Children.Add(new System.Windows.Shapes.Ellipse { Width = 16, Height = 16, Fill = Frozen(ToColor(DrawPalette.Colors[i].Color)) });
            var b = Plain(swatch, Strings.L(DrawPalette.Colors[i].Name), "markup.color." + i, () => PickColor(k));
            AutomationProperties.SetItemStatus(b, on ? "selected" : "");
            leftTools.Children.Add(b);
        }
        leftTools.Children.Add(Sep());
        leftTools.Children.Add(Icon(UndoGlyph, Strings.L(MarkupTexts.Undo), "markup.undo", false, Doc.CanUndo, Undo));
        leftTools.Children.Add(Icon(DeleteGlyph, Strings.L(MarkupTexts.Delete), "markup.delete", false, Doc.Selected != null, DeleteSelected));
        hint.Visibility = Doc.Selected != null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PickColor(int i)
    {
        colorIndex = DrawPalette.Clamp(i);
        OnColor(colorIndex);
        // A colour pick on a selected markup changes that markup. A text field in edit takes the chosen
        // colour, so what is typed in it is that colour.
        var colour = CurrentColor;
        if (Doc.Selected is { } id)
        {
            Doc.Update(id, m => m with { Color = colour });
        }

        if (editing is { } e && field is not null)
        {
            editing = (e.Id, e.Origin, colour);
            field.Foreground = field.CaretBrush = Frozen(ToColor(colour));
            if (placeholder is not null) placeholder.Foreground = Frozen(ToColor(colour, 0.45));
        }

        BuildTools();
        Refresh();
    }

    private void Undo()
    {
        CommitText(discard: false);
        Doc.Undo();
        BuildTools();
        Refresh();
    }

    private void DeleteSelected()
    {
        CommitText(discard: false);
        Doc.DeleteSelected();
        BuildTools();
        Refresh();
    }

    // The picture on the stage and its scale. The markup is kept at the picture's pixel size, so this is the
    // whole of the mapping between the two.
    internal (MRect Area, double Scale) Fit =>
        MarkupLook.Fit(stage.ActualWidth, stage.ActualHeight, pw, ph);

    private MPoint ToImage(Point v)
    {
        var (area, s) = Fit;
        return new MPoint((v.X - area.X) / s, (v.Y - area.Y) / s);
    }

    private Point ToView(MPoint p)
    {
        var (area, s) = Fit;
        return new Point(area.X + p.X * s, area.Y + p.Y * s);
    }

    // How wide and tall a text is at the markup's text size.
    internal static (double W, double H) Measure(string s) => MarkupPaint.Measure(s);

    // Clicks and drags on the stage are read from the window's messages, and the mouse is captured during a
    // drag so it goes on once the pointer has left the drawing area.
    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            case WM_LBUTTONDOWN or WM_LBUTTONDBLCLK when StagePoint(lParam) is { } p:
                // A click inside the open text field belongs to the field.
                if (InField(p)) break;
                // A double click passes 2, so a second click on a note opens it for typing even
                // when another tool is active.
                PointerDown(p, msg == WM_LBUTTONDBLCLK ? 2 : 1);
                // Capture is taken only when the press began a draw or a move, so a plain click
                // leaves the mouse free.
                if (drag is not DragKind.None) SetCapture(hwnd);
                handled = true;
                break;
            case WM_MOUSEMOVE when drag is not DragKind.None:
                if (StagePoint(lParam, inside: false) is { } m) PointerMove(m);
                handled = true;
                break;
            case WM_LBUTTONUP when drag is not DragKind.None:
                // A drag that ends outside is carried to where the button went up.
                if (StagePoint(lParam, inside: false) is { } u) PointerMove(u);
                PointerUp();
                ReleaseCapture();
                handled = true;
                break;
            // Losing the capture to another window ends the drag as if the button went up. Our own
            // window taking it back does not.
            case WM_CAPTURECHANGED when drag is not DragKind.None && lParam != hwnd:
                PointerUp();
                break;
        }
        // The message is never handled in the hook's return value; only the handled flag tells WPF
        // to skip it.
        return nint.Zero;
    }

    private Point? StagePoint(nint lParam, bool inside = true)
    {
        if (source?.CompositionTarget is not { } target || !stage.IsLoaded) return null;
        // The words are read as signed shorts because under capture the pointer can be left of or
        // above the client area. A raw word of 0xFFF6 is x = -10, not 65526.
        var x = (short)((long)lParam & 0xFFFF);
        var y = (short)(((long)lParam >> 16) & 0xFFFF);
        // lParam is in device pixels. This turns it into points before the stage's own transform
        // is applied.
        var device = target.TransformFromDevice.Transform(new Point(x, y));
        Point onStage;
        // The transform throws while the stage is not connected to this window, and the message is
        // then dropped.
        try { onStage = TransformToDescendant(stage)?.Transform(device) ?? device; }
        catch (InvalidOperationException) { return null; }
        return inside && (onStage.X < 0 || onStage.Y < 0 || onStage.X > stage.ActualWidth ||
                          onStage.Y > stage.ActualHeight) ? null : onStage;
    }

    // A click inside the open field belongs to the field, so the stage does not commit it away.
    private bool InField(Point p) =>
        field is { } f && new Rect(Canvas.GetLeft(f), Canvas.GetTop(f), f.ActualWidth, f.ActualHeight).Contains(p);

    internal void PointerDown(Point v, int clicks)
    {
        // An open note is settled before anything else, so a click elsewhere ends the typing and
        // then acts.
        CommitText(discard: false);
        Keyboard.Focus(stage);
        var p = ToImage(v);
        // The hit tolerance is 8 view points turned into picture pixels. At scale 0.5 that is 16
        // picture pixels. The scale is floored at 0.1, so it never exceeds 80.
        var slop = MarkupLook.HitTolerance / Math.Max(0.1, Fit.Scale);
        if (Doc.Hit(p, slop, Measure) is { } id && Doc.Items.FirstOrDefault(i => i.Id == id) is { } item)
        {
            if (item.Tool == MarkupTool.Text && (clicks >= 2 || tool == MarkupTool.Text))
            {
                Doc.Selected = id;
                BeginEditing(item, item.Start);
                return;
            }
            Doc.Selected = id;
            // moveRecorded false means no undo step has been taken yet for this press.
            drag = DragKind.Move; moveId = id; moveLast = p; moveRecorded = false;
            BuildTools();
            Refresh();
            return;
        }

        Doc.Selected = null;
        // A new shape or note starts inside the picture, even when the click is on the margin
        // around it.
        var origin = MarkupLook.Clamp(p, pw, ph);
        if (tool == MarkupTool.Text)
        {
            // The first line sits with its middle on the click.
            var (_, h) = Measure("Ag");
            BeginEditing(null, new MPoint(origin.X, origin.Y - h / 2));
            BuildTools();
            Refresh();
            return;
        }

        draft = MarkupItem.New(tool, CurrentColor, origin);
        drag = DragKind.Draw;
        BuildTools();
        Refresh();
    }

    internal void PointerMove(Point v)
    {
        var p = ToImage(v);
        switch (drag)
        {
            case DragKind.Draw when draft is not null:
                draft = draft with { End = MarkupLook.Clamp(p, pw, ph) };
                break;
            case DragKind.Move:
                // The undo step is taken on the first real move only. A click that selects without
                // moving adds nothing to undo, and a whole drag undoes as one step.
                if (!moveRecorded) { Doc.Checkpoint(); moveRecorded = true; }
                // The shift is the delta since the last move, so the item keeps its offset from
                // the pointer.
                Doc.Move(moveId, p.X - moveLast.X, p.Y - moveLast.Y);
                moveLast = p;
                break;
            default:
                return;
        }

        Refresh();
    }

    internal void PointerUp()
    {
        // A draft becomes markup only on release. A move drag adds nothing here.
        if (drag == DragKind.Draw && draft is not null) Doc.Add(draft);
        draft = null;
        drag = DragKind.None;
        BuildTools();
        Refresh();
    }

    private void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // An alt chord arrives as SystemKey; the plain key is looked at either way.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        // The field itself takes the keys, so its shortcuts stay out of these.
        if (field is not null)
        {
            // While the field is open, only Enter and Escape are taken here. Every other key is
            // left to the field.
            if (key == System.Windows.Input.Key.Enter) { CommitText(discard: false); e.Handled = true; }
            else if (key == System.Windows.Input.Key.Escape) { CommitText(discard: true); e.Handled = true; }
            return;
        }

        var ctrl = Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control);
        var vk = System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
        var selected = Doc.SelectedItem;
        switch (MarkupKeys.Decide(vk, ctrl, selected is not null, selected?.Tool == MarkupTool.Text))
        {
            case MarkupKey.Delete: DeleteSelected(); break;
            // A key that maps to no action in the current state beeps and is still marked handled.
            case MarkupKey.Nothing: System.Media.SystemSounds.Beep.Play(); break;
            case MarkupKey.Deselect: Doc.Selected = null; BuildTools(); Refresh(); break;
            case MarkupKey.EditSelectedText: BeginEditing(selected!, selected!.Start); break;
            case MarkupKey.Undo: Undo(); break;
            default: return;
        }
        e.Handled = true;
    }

    // ---- the text field --------------------------------------------------------------------------------

    private void BeginEditing(MarkupItem? item, MPoint origin)
    {
        var s = Fit.Scale;
        var colour = item?.Color ?? CurrentColor;
        // This is set before the field exists, because LayoutField reads its origin. A null Id
        // marks a note not yet in the document.
        editing = (item?.Id, origin, colour);
        var tb = new System.Windows.Controls.TextBox
        {
            Text = item?.Text ?? "",
            Template = FieldTemplate(),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Foreground = Frozen(ToColor(colour)),
            CaretBrush = Frozen(ToColor(colour)),
            FontFamily = MarkupPaint.Face.FontFamily,
            FontWeight = FontWeights.SemiBold,
            FontSize = MarkupLook.TextSize * s,
            FocusVisualStyle = null,
            AcceptsReturn = false,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        AutomationProperties.SetAutomationId(tb, "markup.textField");
        AutomationProperties.SetName(tb, Strings.L("Tekst"));

        // The field says what it is for while it is empty.
        var placeholderBlock = new TextBlock
        {
            Text = Strings.L("Tekst"),
            FontFamily = tb.FontFamily,
            FontWeight = FontWeights.SemiBold,
            FontSize = tb.FontSize,
            Foreground = Frozen(ToColor(colour, 0.45)),
            IsHitTestVisible = false,
            Visibility = tb.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed
        };
        tb.TextChanged += (_, _) =>
        {
            placeholderBlock.Visibility = tb.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            LayoutField();        // grows with what is typed
            Refresh();
        };
        tb.LostKeyboardFocus += (_, ev) =>
        {
            // Focus moving to another element commits the text; focus leaving the program keeps it open.
            if (ReferenceEquals(field, tb) && ev.NewFocus is not null) CommitText(discard: false);
        };

        // The placeholder goes in first, so it lies under the box.
        fieldLayer.Children.Add(placeholderBlock);
        fieldLayer.Children.Add(tb);
        field = tb;
        placeholder = placeholderBlock;
        LayoutField();
        // The caret starts at the end of an existing note's text.
        tb.CaretIndex = tb.Text.Length;
        tb.Focus();
        Keyboard.Focus(tb);
        BuildTools();
        Refresh();
    }

    // A field without the system control's chrome: it sits at the text's size and place, with no padding
    // and no scroll bars.
    private static ControlTemplate FieldTemplate()
    {
        // The TextBox puts its text into the template part of this name. Without it nothing typed
        // would show.
        var host = new FrameworkElementFactory(typeof(System.Windows.Controls.ScrollViewer)) { Name = "PART_ContentHost" };
        host.SetValue(System.Windows.Controls.ScrollViewer.HorizontalScrollBarVisibilityProperty,
            System.Windows.Controls.ScrollBarVisibility.Hidden);
        host.SetValue(System.Windows.Controls.ScrollViewer.VerticalScrollBarVisibilityProperty,
            System.Windows.Controls.ScrollBarVisibility.Hidden);
        host.SetValue(System.Windows.Controls.Control.PaddingProperty, new Thickness(0));
        return new ControlTemplate(typeof(System.Windows.Controls.TextBox)) { VisualTree = host };
    }

    private void LayoutField()
    {
        if (field is null || editing is not { Origin: var origin }) return;
        var s = Fit.Scale;
        field.FontSize = MarkupLook.TextSize * s;
        if (placeholder is not null) placeholder.FontSize = field.FontSize;
        var (tw, th) = Measure(field.Text.Length == 0 ? Strings.L("Tekst") : field.Text);
        var p = ToView(origin);
        // The field is shifted 2 points left of the placeholder so that typed glyphs line up with
        // it.
        Canvas.SetLeft(field, p.X - 2);     // the glyphs' own left edge, net of their side bearing
        Canvas.SetTop(field, p.Y);
        // The field is never narrower than 80 points, and it has 24 points beyond the text for the
        // caret. A 100-pixel text at scale 0.5 gives 74, so 80.
        field.Width = Math.Max(80, tw * s + 24);
        field.Height = th * s + 2;
        if (placeholder is not null)
        {
            Canvas.SetLeft(placeholder, p.X);
            Canvas.SetTop(placeholder, p.Y);
        }
    }

    // Leaving the field with or without a result: an empty note goes; discarding leaves the markup as it was.
    private void CommitText(bool discard = false)
    {
        if (editing is not { } e || field is null) return;
        var (id, origin, colour) = e;
        var text = field.Text;
        // Field and editing are cleared before the children are removed. The removed box's
        // focus-loss handler then finds it is no longer the field and does not commit again.
        field = null; editing = null;
        fieldLayer.Children.Clear();
        placeholder = null;
        if (!discard)
        {
            // Text that is only whitespace counts as empty. An existing note emptied is deleted,
            // and a new empty note is never added.
            var blank = string.IsNullOrWhiteSpace(text);
            if (id is { } keep)
                if (blank) Doc.Delete(keep); else Doc.Update(keep, m => m with { Text = text, Color = colour });
            else if (!blank)
                Doc.Add(MarkupItem.New(MarkupTool.Text, colour, origin, null, text));
        }
        Keyboard.Focus(stage);
        BuildTools();
        Refresh();
    }

    internal void FinishDone()
    {
        CommitText(discard: false);
        if (MarkupFlow.OnDone(Doc.Items.Count) == MarkupEnd.KeepOriginal)
        {
            FinishCancel();
            return;
        }

        // A false from OnDone keeps the window open with the markup as it is.
        if (!OnDone(Doc.Items)) return;
        // finished is set before Close, so the closing handler does not ask about markup just
        // attached.
        finished = true;
        Close();
    }

    internal void FinishCancel()
    {
        // Cancelling happens at most once, whichever path reaches it first.
        if (finished) return;
        finished = true;
        OnCancel();
        Close();
    }

    private void OnStageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        LayoutField();
        Refresh();
    }

    private void OnSourceClosed(object sender, EventArgs e)
    {
        source?.RemoveHook(Hook);
        // A close by any other path still tells the owner the markup was cancelled.
        if (!finished) { finished = true; OnCancel(); }
    }

    private void OnLoadedEditor(object sender, RoutedEventArgs e)
    {
        Activate();
        Keyboard.Focus(stage);
        Refresh();
    }

    // Closing with markup not yet attached asks first: attach it, drop it, or stay.
    private void OnClosingEditor(object sender, System.ComponentModel.CancelEventArgs e)
    {
        CommitText(discard: false);
        // Any note still in the field is committed first, so it counts toward what the question is
        // about.
        if (MarkupFlow.OnClose(Doc.Items.Count, finished) != MarkupEnd.AskFirst) return;
        if (Dispatcher.HasShutdownStarted) return;      // nothing to ask with: let the close through

        switch (MarkupAskDialog.Ask(this))
        {
            case MarkupAskDialog.Answer.Done:
                // Close cannot run from inside Closing. This close is stopped, and FinishDone runs
                // after the handler returns and closes the window itself.
                e.Cancel = true;
                // Through the same path as the button, so what happens is what the button does.
                Dispatcher.BeginInvoke(FinishDone);
                break;
            case MarkupAskDialog.Answer.DontSave:
                break;          // let the close through
            default:            // the dialog went away without an answer
                e.Cancel = true;
                break;
        }
    }

    private void Refresh()
    {
        pictureLayer.InvalidateVisual();
        // The shadow is rebuilt each time because its size follows the stage scale.
        marksLayer.Effect = MarkupPaint.Shadow(Fit.Scale);
        marksLayer.InvalidateVisual();
        selectionLayer.InvalidateVisual();
        stage.Cursor = tool == MarkupTool.Text ? System.Windows.Input.Cursors.IBeam : System.Windows.Input.Cursors.Cross;

        // Enough on the window, in plain text, for a test to check what is shown rather than what it drew.
        var (area, s) = Fit;
        // The map figures are given in physical pixels. At 150% a corner at (10, 20) points reads
        // 15 30.
        var scale = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        Point tl;
        try { tl = stage.IsLoaded ? stage.TransformToAncestor(this).Transform(new Point(area.X, area.Y))
                                  : new Point(area.X, area.Y); }
        catch (InvalidOperationException) { tl = new Point(area.X, area.Y); }
        // The invariant culture keeps decimals dotted whatever the user's locale. Colours read as
        // RRGGBB hex.
        var items = string.Join("|", Doc.Items.Select(i =>
            FormattableString.Invariant($"{MarkupTools.Raw(i.Tool)}@{i.Start.X:0},{i.Start.Y:0}-{i.End.X:0},{i.End.Y:0}#{i.Color.R:X2}{i.Color.G:X2}{i.Color.B:X2}")));
        var text = string.Join("|", Doc.Items.Where(i => i.Tool == MarkupTool.Text).Select(i => i.Text));
        var sel = Doc.SelectedItem is { } si ? MarkupTools.Raw(si.Tool) : "none";
        AutomationProperties.SetHelpText(this, string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"items {Doc.Items.Count}: {Doc.Counts()}; texts '{text}'; selected {sel}; tool {MarkupTools.Raw(tool)}; "
            + $"color {colorIndex}; undo {(Doc.CanUndo ? "yes" : "no")}; editing {(field is not null ? "on" : "off")} "
            + $"'{field?.Text}'; map {tl.X * scale:0.##} {tl.Y * scale:0.##} {s * scale:0.####}; "
            + $"image {pw:0.#}x{ph:0.#} scale {this.scale:0.##}; marks [{items}]"));
    }

    // The monitor's work area in device-independent points, and in physical pixels for placing the window.
    // With no monitor to ask, the primary monitor's work area and no pixels.
    private static (double W, double H, RECT? Px) WorkArea(MonitorInfo? m)
    {
        if (m is null)
        {
            var primaryWork = SystemParameters.WorkArea;
            return (primaryWork.Width, primaryWork.Height, null);
        }

        // The work area comes in physical pixels. A 2880-pixel width at 150% is 1920 points.
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfoW(m.Handle, ref info))
        {
            var primaryWork = SystemParameters.WorkArea;
            return (primaryWork.Width, primaryWork.Height, null);
        }

        var scale = MonitorScale(m.Handle);
        var r = info.rcWork;
        return ((r.Right - r.Left) / scale, (r.Bottom - r.Top) / scale, r);
    }

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    private static extern nint SetCapture(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    private const int WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202, WM_LBUTTONDBLCLK = 0x0203,
        WM_CAPTURECHANGED = 0x0215;

    // The scale the desktop presents this monitor at: 1.0 at 100%.
    public static double MonitorScale(nint monitor)
    {
        // Type 0 asks for the effective DPI. A failing result, a zero DPI or no monitor all give
        // 1.
        if (monitor == nint.Zero || GetDpiForMonitor(monitor, 0, out var x, out _) != 0 || x == 0) return 1;
        // 144 DPI gives 1.5.
        return x / 96.0;
    }

    private void Centre(RECT? work)
    {
        if (work is { } r)
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (!GetWindowRect(h, out var me)) return;
            var w = me.Right - me.Left;
            var ht = me.Bottom - me.Top;
            // The window is placed in physical pixels, which holds on monitors of mixed scale. The
            // flags keep its size, z-order and activation. A 1000-pixel window in a 1920-pixel
            // area starts 460 in.
            SetWindowPos(h, nint.Zero, r.Left + (r.Right - r.Left - w) / 2,
                r.Top + (r.Bottom - r.Top - ht) / 2, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        }
        else
        {
            var primaryWork = SystemParameters.WorkArea;
            Left = primaryWork.Left + (primaryWork.Width - Width) / 2;
            Top = primaryWork.Top + (primaryWork.Height - Height) / 2;
        }
    }

    private void DarkTitleBar()
    {
        int dark = 1;
        // Attribute 20 asks the desktop window manager for a dark title bar. A failure leaves the
        // default bar.
        DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, 20, ref dark, 4);
    }

    // Brushes and pens are frozen once, since the same ones are reused all through the rendering.
    private static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private static Pen FrozenPen(Pen p) { p.Freeze(); return p; }

    internal static Color ToColor(Rgb c, double alpha = 1) =>
        Color.FromArgb((byte)Math.Round(alpha * 255), c.R, c.G, c.B);

    // The picture, fitted to the stage.
    private sealed class PictureLayer : FrameworkElement
    {
        private readonly MarkupEditor ed;

        public PictureLayer(MarkupEditor ed)
        {
            this.ed = ed;
            IsHitTestVisible = false;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        }

        protected override void OnRender(DrawingContext dc)
        {
            var area = ed.Fit.Area;
            if (area.W <= 0) return;
            dc.DrawImage(ed.image, new Rect(area.X, area.Y, area.W, area.H));
        }
    }

    // The markup, in the picture's coordinates, without the note being edited and with the shape being drawn.
    private sealed class MarksLayer : FrameworkElement
    {
        private readonly MarkupEditor ed;

        public MarksLayer(MarkupEditor ed)
        {
            this.ed = ed;
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var (area, s) = ed.Fit;
            if (area.W <= 0) return;
            // The clip keeps markup from painting over the margin around the picture.
            dc.PushClip(new RectangleGeometry(new Rect(area.X, area.Y, area.W, area.H)));
            dc.PushTransform(new MatrixTransform(s, 0, 0, s, area.X, area.Y));
            // The note being edited is left out so it does not show twice under the field. The
            // draft goes last, on top.
            var items = ed.Doc.Items.Where(i => i.Id != ed.editing?.Id).ToList();
            if (ed.draft is not null) items.Add(ed.draft);
            MarkupPaint.Draw(dc, items, VisualTreeHelper.GetDpi(this).PixelsPerDip * s);
            dc.Pop();
            dc.Pop();
        }
    }

    // A dashed frame around the selected markup, unless it is the note being edited.
    private sealed class SelectionLayer : FrameworkElement
    {
        private readonly MarkupEditor ed;

        private static readonly Pen Under =
            FrozenPen(new Pen(Frozen(Color.FromArgb(0x8C, 0, 0, 0)), 1.5));

        private static readonly Pen Dashes = FrozenPen(
            new Pen(Brushes.White, 1.5) { DashStyle = new DashStyle([10.0 / 3.0, 8.0 / 3.0], 0) });

        public SelectionLayer(MarkupEditor ed)
        {
            this.ed = ed;
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var item = ed.Doc.SelectedItem;
            if (item is null || item.Id == ed.editing?.Id) return;
            var s = ed.Fit.Scale;
            var bounds = MarkupLook.Bounds(item, MarkupEditor.Measure);
            var p = ed.ToView(new MPoint(bounds.X, bounds.Y));
            // The frame stands 4 view points outside the markup's bounds, whatever the scale.
            var frame = new Rect(p.X - 4, p.Y - 4, bounds.W * s + 8, bounds.H * s + 8);
            dc.DrawRoundedRectangle(null, Under, frame, 4, 4);
            dc.DrawRoundedRectangle(null, Dashes, frame, 4, 4);
        }
    }
}
