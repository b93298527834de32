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

using Resources = Priderel.Windows.Localization.Strings;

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
}
