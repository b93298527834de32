using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Priderel.Core;
using Priderel.Windows.Native;


namespace Priderel.Windows.Ui;

// The window where markup is drawn over a picture: shapes and text notes, each in a palette colour.
public sealed partial class MarkupEditor : Window
{
    public MarkupDocument Doc { get; }
    private readonly BitmapSource image;
    private readonly double pw;
    private readonly double ph;
    /// <summary>
    /// This is separate from the device scale that Refresh works out, and is only reported to the
    /// tests.
    /// </summary>
    private readonly double scale;

    // What is being done with a click that went down on the stage.
    private enum DragKind { None, Draw, Move }

    // Told the markup when it is done, when it is cancelled, and when a colour is picked.
    public Func<IReadOnlyList<MarkupItem>, bool> OnDone { get; set; } = _ => true;
    public Action OnCancel { get; set; } = () => { };
    public Action<int> OnColor { get; set; } = _ => { };

    private Rgb CurrentColor => DrawPalette.Color(colorIndex);
    private MarkupTool tool;
    private int colorIndex;
    private bool finished;

    // Glyphs of the undo and delete buttons.
    private const string UndoGlyph = "\uE7A7";
    private const string DeleteGlyph = "\uE74D";

    private readonly StackPanel leftTools;
    private readonly TextBlock hint;

    // The stage, the layers drawn onto it, and the layer that holds the text field.
    private readonly Grid stage;
    private readonly PictureLayer pictureLayer;
    private readonly MarksLayer marksLayer;
    private readonly SelectionLayer selectionLayer;
    private readonly Canvas fieldLayer;
    private DragKind drag;
    private Guid moveId;
    /// <summary>
    /// The last pointer position of a move, in picture pixels, from which each step's delta is
    /// taken.
    /// </summary>
    private MPoint moveLast;
    /// <summary>
    /// This shows whether the current move has already taken its undo step.
    /// </summary>
    private bool moveRecorded;
    /// <summary>
    /// The shape being drawn. It is not in the document until the button is released.
    /// </summary>
    private MarkupItem? draft;

    // The window's handle source, hooked while the window is up so a drag can continue outside it.
    private HwndSource? source;

    // A text held open for typing, with keyboard focus on it while it is open.
    private TextBox? field;
    // Shown in place of the field's text until a character arrives.
    private TextBlock? placeholder;
    /// <summary>
    /// The note being typed, where it starts and its colour. A colour pick while typing changes the
    /// colour here.
    /// </summary>
    private (Guid? Id, MPoint Origin, Rgb Colour)? editing;

    /// <param name="scale">The picture's pixels per point on its monitor.</param>
    /// <param name="screen">The monitor the picture was taken on; the window opens centred on it.</param>
    public MarkupEditor(BitmapSource image, double scale, string name, int colorIndex, MonitorInfo? screen)
    {
        Doc = new MarkupDocument();
        this.image = image;
        pw = image.PixelWidth;
        ph = image.PixelHeight;
        this.scale = scale;
        this.colorIndex = DrawPalette.Clamp(colorIndex);
        Title = Localization.Strings.Lf(MarkupTexts.Title, name);
        Background = CanvasFill;
        var work = WorkArea(screen);
        (Width, Height) = MarkupLook.WindowSize(pw, ph, work.W, work.H);
        MinWidth = MarkupLook.MinWidth;
        MinHeight = MarkupLook.MinHeight;

        leftTools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        hint = new TextBlock
        {
            Text = Localization.Strings.L(MarkupTexts.DragHint), Foreground = Fore, Opacity = 0.6, FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0),
        };
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        right.Children.Add(Pill(Localization.Strings.L(MarkupTexts.Cancel), Localization.Strings.L(MarkupTexts.CancelHelp), "markup.cancel",
            Frozen(System.Windows.Media.Color.FromArgb(0x26, 255, 255, 255)), FontWeights.Normal, FinishCancel));
        right.Children.Add(Pill(Localization.Strings.L(MarkupTexts.Done), Localization.Strings.L(MarkupTexts.DoneHelp), "markup.done", Blue, FontWeights.SemiBold, FinishDone, left: 8));
        var toolbar = new DockPanel { Height = MarkupLook.Toolbar, Background = ToolbarFill, LastChildFill = false };
        DockPanel.SetDock(right, Dock.Right);
        toolbar.Children.Add(right);
        toolbar.Children.Add(leftTools);
        toolbar.Children.Add(hint);

        pictureLayer = new PictureLayer(this);
        marksLayer = new MarksLayer(this);
        selectionLayer = new SelectionLayer(this);
        fieldLayer = new Canvas();
        stage = new Grid { Focusable = true, FocusVisualStyle = null, Children = { pictureLayer, marksLayer, selectionLayer, fieldLayer } };
        var root = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);
        root.Children.Add(stage);
        Content = root;

        KeyDown += OnKey;
        stage.SizeChanged += OnStageSizeChanged;
        Loaded += OnLoadedEditor;
        Closing += OnClosingEditor;
        Closed += OnSourceClosed;
        // Clicks on the stage are read from the window's messages, so the hook goes on with the handle.
        SourceInitialized += (_, _) =>
        {
            source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source.AddHook(Hook);
            DarkTitleBar();
            Centre(work.Px);
        };
        BuildTools();
    }
}
