namespace Priderel.Core;

public enum MarkupTool { Arrow, Box, Text }

/// <summary>A colour of a mark.</summary>
public readonly record struct Rgb(byte R, byte G, byte B);

/// <summary>A rectangle with a top left corner.</summary>
public readonly record struct MRect(double X, double Y, double W, double H)
{
    public double Right => X + W;
    public double Bottom => Y + H;
    public MRect Inset(double dx, double dy) => new(X + dx, Y + dy, W - 2 * dx, H - 2 * dy);
    /// <summary>
    /// A negative width or height holds no point, so a rectangle inset past its own size never
    /// matches.
    /// </summary>
    public bool Contains(MPoint p) => W >= 0 && H >= 0 && p.X >= X && p.X <= Right && p.Y >= Y && p.Y <= Bottom;
}

/// <summary>One mark on the image. Start and End are corners of a box or the endpoints of an arrow, Text the label. Immutable, as an edit takes a new copy.</summary>
public sealed record MarkupItem(Guid Id, MarkupTool Tool, Rgb Color, MPoint Start, MPoint End, string Text)
{
    public static MarkupItem New(MarkupTool tool, Rgb color, MPoint start, MPoint? end = null, string text = "") =>
        new(Guid.NewGuid(), tool, color, start, end ?? start, text);

    /// <summary>An arrow dragged only a click long, or a box dragged a slip wide, would be a stray dot. Those are not added.</summary>
    public bool IsTooSmall => Tool switch
    {
        MarkupTool.Arrow => Math.Sqrt((End.X - Start.X) * (End.X - Start.X) + (End.Y - Start.Y) * (End.Y - Start.Y)) < 6,
        MarkupTool.Box => Math.Abs(End.X - Start.X) < 4 || Math.Abs(End.Y - Start.Y) < 4,
        _ => string.IsNullOrWhiteSpace(Text),
    };
}

/// <summary>The geometry of a mark.</summary>
public static class MarkupLook
{
    public const double LineWidth = 4.5;
    public const double TextSize = 30;
    public const double CornerRadius = 6;
    public const double Toolbar = 46;
    public const double Margin = 16;
    public const double HitTolerance = 8;
    public const double MinWidth = 620;
    public const double MinHeight = 360;

    /// <summary>The span between two dragged corners, whichever way round they were put.</summary>
    public static MRect Rect(MarkupItem i) => new(
        Math.Min(i.Start.X, i.End.X),
        Math.Min(i.Start.Y, i.End.Y),
        Math.Abs(i.End.X - i.Start.X),
        Math.Abs(i.End.Y - i.Start.Y));

    /// <summary>
    /// The corner never exceeds half the shorter side, so a 10×8 box gets radius 4.
    /// </summary>
    public static double Radius(MRect r) => Math.Min(CornerRadius, Math.Min(r.W / 2, r.H / 2));

    /// <param name="measure">Text width and height at the text size, as the view measures its own font.</param>
    public static MRect Bounds(MarkupItem i, Func<string, (double W, double H)> measure)
    {
        switch (i.Tool)
        {
            case MarkupTool.Arrow:
                // Both factors are fixed, so the head is 4.5 × 4.5 = 20.25 and the arrow's bounds
                // grow by 12.15 on every side to take in the head.
                var head = Math.Max(LineWidth * 4, LineWidth * 4.5);
                return Rect(i).Inset(-head * 0.6, -head * 0.6);
            case MarkupTool.Box:
                return Rect(i).Inset(-LineWidth / 2, -LineWidth / 2);
        }
        // Empty text is measured as a space, so a new label still has a height and can be hit.
        var (w, h) = measure(i.Text.Length == 0 ? " " : i.Text);
        return new(i.Start.X, i.Start.Y, w, h);
    }

    /// <summary>How far a point is from the segment between two points.</summary>
    public static double Distance(MPoint p, MPoint a, MPoint b)
    {
        var vx = b.X - a.X;
        var vy = b.Y - a.Y;
        var len = vx * vx + vy * vy;
        // When both ends are the same point, the distance is plain point to point, which also
        // avoids dividing by zero.
        if (len <= 0) return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
        // Clamping t to 0..1 keeps the nearest point on the segment rather than on the endless
        // line past its ends.
        var t = Math.Max(0, Math.Min(1, ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len));
        var dx = a.X + t * vx - p.X;
        var dy = a.Y + t * vy - p.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Where the image sits on the canvas, centred, shrunk not grown, and the scale with it. The whole picture is always shown.</summary>
    public static (MRect Place, double Scale) Fit(double canvasW, double canvasH, double imageW, double imageH)
    {
        var areaW = canvasW - Margin * 2;
        var areaH = canvasH - Margin * 2;
        if (imageW <= 0 || imageH <= 0 || areaW <= 0 || areaH <= 0)
            return (new MRect(0, 0, 0, 0), 1);
        // The scale is capped at 1, so small pictures keep their size. For a 1000×600 canvas the
        // area is 968×568, and a 1936×568 image gets scale 0.5: 968×284, placed at (16, 158).
        var scale = Math.Min(1, Math.Min(areaW / imageW, areaH / imageH));
        var w = imageW * scale;
        var h = imageH * scale;
        // Only the corner is rounded to whole units. The size keeps the exact scaled value.
        return (new MRect(
            Math.Round(Margin + areaW / 2 - w / 2),
            Math.Round(Margin + areaH / 2 - h / 2),
            w,
            h), scale);
    }

    /// <summary>The window a screenshot's editor opens at, as large as the screen allows so a fresh picture is not small, capped at 90% of it. The image sits inside it, shrunk if need be.</summary>
    public static (double W, double H) WindowSize(double imageW, double imageH, double screenW, double screenH) => (
        Math.Min(screenW * 0.9, Math.Max(MinWidth, imageW + Margin * 2)),
        Math.Min(screenH * 0.9, Math.Max(MinHeight + 40, imageH + Margin * 2 + Toolbar)));

    /// <summary>A point kept on the image.</summary>
    public static MPoint Clamp(MPoint p, double imageW, double imageH) => new(
        Math.Max(0, Math.Min(imageW, p.X)),
        Math.Max(0, Math.Min(imageH, p.Y)));
}

/// <summary>The marks on one picture, the undo history, and telling them apart. Pure data, the window draws.</summary>
public sealed class MarkupDocument
{
    readonly List<MarkupItem> items = [];
    readonly List<MarkupItem[]> history = [];

    public IReadOnlyList<MarkupItem> Items => items;
    public Guid? Selected { get; set; }
    public bool CanUndo => history.Count > 0;

    public MarkupItem? SelectedItem => items.FirstOrDefault(i => i.Id == Selected);

    /// <summary>Remember the marks as they are now, so the next change can be taken back. Call it before a change that is not coming through add, delete or update.</summary>
    public void Checkpoint() => history.Add([.. items]);

    public bool Add(MarkupItem item)
    {
        // Stray dots are refused before the checkpoint, so they leave no empty step in the undo
        // history.
        if (item.IsTooSmall) return false;
        Checkpoint();
        items.Add(item);
        Selected = item.Id;
        return true;
    }

    /// <summary>Changes one mark, taking a checkpoint first when undoable. False when the mark is missing or the change leaves it as it was.</summary>
    public bool Update(Guid id, Func<MarkupItem, MarkupItem> change, bool undoable = true)
    {
        var i = items.FindIndex(x => x.Id == id);
        if (i < 0) return false;
        var next = change(items[i]);
        // Records compare by value, Id included, so a change that yields an equal copy takes no
        // checkpoint and leaves the history as it was.
        if (next == items[i]) return false;
        if (undoable) Checkpoint();
        items[i] = next;
        return true;
    }

    /// <summary>
    /// A drag calls this many times, so the caller takes one Checkpoint before it starts. A move of
    /// zero changes nothing and returns through Update as false.
    /// </summary>
    public void Move(Guid id, double dx, double dy) =>
        // A move takes no checkpoint of its own.
        Update(id, m => m with { Start = m.Start.Offset(dx, dy), End = m.End.Offset(dx, dy) }, undoable: false);

    public bool Delete(Guid id)
    {
        var i = items.FindIndex(x => x.Id == id);
        if (i < 0) return false;
        Checkpoint();
        items.RemoveAt(i);
        if (Selected == id) Selected = null;
        return true;
    }

    public bool DeleteSelected() => Selected is { } id && Delete(id);

    /// <summary>Put back the marks as they were before the last change. False once there is nothing to take back.</summary>
    public bool Undo()
    {
        if (history.Count == 0) return false;
        // Snapshots hold the marks themselves, which never change, so a copy of the list is enough
        // to bring a state back.
        var before = history[^1];
        history.RemoveAt(history.Count - 1);
        items.Clear();
        items.AddRange(before);
        // The restored marks may not hold the selected one, and a selection must always name an
        // existing mark.
        if (Selected is { } id && !items.Any(i => i.Id == id)) Selected = null;
        return true;
    }

    /// <summary>The top mark at a point, newest first: an arrow within the tolerance of its line, a box near its edge but not deep inside it, a text within its bounds.</summary>
    public Guid? Hit(MPoint p, double tolerance, Func<string, (double W, double H)> measure)
    {
        // Top of the pile first, the newest mark is the one that shows.
        for (var k = items.Count - 1; k >= 0; k--)
        {
            var i = items[k];
            switch (i.Tool)
            {
                case MarkupTool.Arrow:
                    if (MarkupLook.Distance(p, i.Start, i.End) <= tolerance) return i.Id;
                    break;
                case MarkupTool.Box:
                    var outer = MarkupLook.Rect(i).Inset(-tolerance, -tolerance);
                    var inner = MarkupLook.Rect(i).Inset(tolerance, tolerance);
                    // A box is picked on a ring from tolerance outside its edge to tolerance
                    // inside it, so clicks deep inside fall through to marks below. A box narrower
                    // or shorter than twice the tolerance has no inner part, and the whole outer
                    // area counts.
                    if (outer.Contains(p) && (inner.W <= 0 || inner.H <= 0 || !inner.Contains(p))) return i.Id;
                    break;
                default:
                    var b = MarkupLook.Bounds(i, measure);
                    // Text is padded by only half the tolerance, as its bounds already cover the
                    // whole label.
                    b = b.Inset(-tolerance / 2, -tolerance / 2);
                    if (b.Contains(p)) return i.Id;
                    break;
            }
        }
        return null;
    }

    public string Counts() => string.Join(' ', MarkupTools.All.Select(t => $"{MarkupTools.Raw(t)} {items.Count(i => i.Tool == t)}"));
}

/// <summary>What a key in the editor window means, decided where Windows is not watching.</summary>
public enum MarkupKey { Pass, Delete, Undo, EditSelectedText, Deselect, Nothing }

public static class MarkupKeys
{
    public const int VkBack = 0x08;
    public const int VkReturn = 0x0D;
    public const int VkEscape = 0x1B;
    public const int VkDelete = 0x2E;
    public const int VkZ = 0x5A;

    public static MarkupKey Decide(int vk, bool ctrl, bool hasSelection, bool selectedIsText) =>
        vk switch
        {
            VkBack or VkDelete when !ctrl => hasSelection ? MarkupKey.Delete : MarkupKey.Pass,
            VkEscape => MarkupKey.Deselect,
            VkReturn when selectedIsText && !ctrl => MarkupKey.EditSelectedText,
            VkZ when ctrl => MarkupKey.Undo,
            _ => MarkupKey.Pass,
        };
}

/// <summary>What the editor window closing means for the picture in the clipboard.</summary>
public enum MarkupEnd { KeepOriginal, Save, AskFirst }

/// <summary>The editor window's end, decided where Windows is not watching.</summary>
public static class MarkupFlow
{
    /// <summary>Done saves the marked picture; with nothing marked the original is kept.</summary>
    public static MarkupEnd OnDone(int items) => items == 0 ? MarkupEnd.KeepOriginal : MarkupEnd.Save;

    /// <summary>
    /// Once Done or Cancel has decided, or when nothing is marked, closing never asks.
    /// </summary>
    public static MarkupEnd OnClose(int items, bool finished) => finished || items == 0 ? MarkupEnd.KeepOriginal : MarkupEnd.AskFirst;

    /// <summary>The editor opens when markup is on and the capture is not part of a series.</summary>
    public static bool Opens(bool markupOn, bool series) => markupOn && !series;

    /// <summary>
    /// Each call gives a new name, 32 hex digits with no hyphens.
    /// </summary>
    public static string TempName(string ext) => $".markup-{Guid.NewGuid():N}.{ext}";
}

/// <summary>The words the editor window says, all of them in <see cref="All" />.</summary>
public static class MarkupTexts
{
    public const string RowLabel = "Märkmed";
    public const string RowToggle = "Lisa pärast pildistamist nooled, kastid, tekst";
    public const string RowHelp = "Pärast pildistamist avaneb aken: lisa nooled, kastid ja tekst. Valmis salvestab sama faili üle.";

    public const string Title = "Märgi pilti — %@";
    public const string Placeholder = "Tekst";
    public const string Undo = "Võta tagasi (Ctrl+Z)";
    public const string Delete = "Kustuta valitud (Del)";
    public const string DragHint = "Valitud märki saab lohistada";
    public const string Cancel = "Tühista";
    public const string CancelHelp = "Jäta algne pilt märkmeteta";
    public const string Done = "Valmis";
    public const string DoneHelp = "Salvesta märgitud pilt sama nime alla ja kopeeri";
    public const string AskTitle = "Kas salvestada märgitud pilt?";
    public const string AskBody = "Algne pilt on igal juhul alles.";
    public const string DontSave = "Ära salvesta";
    public const string SaveFailed = "Märgitud pilti ei saanud salvestada.";
    public const string SaveFailedBody = "Algne pilt on alles: %@";

    public static readonly string[] All =
    [
        RowLabel, RowToggle, RowHelp,
        Title, Placeholder, Undo, Delete, DragHint, Cancel, CancelHelp, Done, DoneHelp,
        AskTitle, AskBody, DontSave, SaveFailed, SaveFailedBody,
        "Nool", "Kast", "Punane", "Kollane", "Roheline", "Sinine", "Valge"
    ];
}
