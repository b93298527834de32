using Priderel.Core;
using KeyMods = Priderel.Core.ActivityLog.Modifiers;

namespace Priderel.Core.Tests;

public class OverlayTests
{
    [Fact]
    public void Drawing_keys_undo_and_clear_the_marks_and_esc_only_drops_a_note_being_typed()
    {
        var marks = new InkMarks<string>();
        var counts = new List<int>();
        // Changed reports the mark count after each change: 1 and 2 from the adds, 1 from the undo
        // and 0 from the first Clear. The second Clear on an empty set reports nothing.
        marks.Changed += counts.Add;
        marks.Add("pen");
        marks.Add("arrow");
        Assert.Equal(DrawingKey.Undo, DrawingKeys.Decide(0x5A, ctrl: true, editingText: false));
        Assert.True(marks.Undo());
        Assert.Equal(DrawingKey.ClearAndLeave, DrawingKeys.Decide(KeyCaption.VkEscape, false, false));
        marks.Clear();
        // Clear cannot be undone, and nothing is left to undo after it.
        Assert.False(marks.Undo());
        marks.Clear();
        Assert.Equal([1, 2, 1, 0], counts);

        Assert.Equal(DrawingKey.CancelText, DrawingKeys.Decide(KeyCaption.VkEscape, false, editingText: true));
        // While a note is being typed, the same Ctrl combo goes to the text instead of undoing a
        // mark.
        Assert.Equal(DrawingKey.Pass, DrawingKeys.Decide(0x5A, ctrl: true, editingText: true));
    }

    [Fact]
    public void Key_captions_join_typing_count_repeated_combos_and_take_altgr_as_text()
    {
        var c = new KeyCaption();
        KeyStroke Key(int vk, string typed, KeyMods mods = KeyMods.None) => new(vk, mods, typed, typed.ToLowerInvariant());
        c.Press(Key(0x41, "a"), 0);
        // Plain letters pressed close together join into one caption.
        Assert.Equal("ab", c.Press(Key(0x42, "b"), 0.5));
        c.Press(Key(0x43, "c", KeyMods.Ctrl), 1.0);
        // The same combo repeated 0.5 s later is counted. Two seconds later it starts over without
        // a count.
        Assert.Equal("Ctrl + C  ×2", c.Press(Key(0x43, "c", KeyMods.Ctrl), 1.5));
        Assert.Equal("Ctrl + C", c.Press(Key(0x43, "c", KeyMods.Ctrl), 3.5));
        c.Press(Key(0x58, "x"), 3.6);
        // Ctrl+Alt that types "@" is taken as AltGr text and joins the typing before it, not shown
        // as a combo.
        Assert.Equal("x@", c.Press(new KeyStroke(0x32, KeyMods.Ctrl | KeyMods.Alt, "@", "2"), 3.7));
        // Alt with nothing typed is shown as a combo.
        Assert.Equal("Alt + F4", c.Press(new KeyStroke(0x73, KeyMods.Alt, "", ""), 3.8));

        var text = "";
        // Thirty letters 0.1 s apart: the caption keeps the last 25 and marks the cut with a
        // leading ellipsis.
        for (var i = 0; i < 30; i++) text = c.Press(Key(0x41 + i % 26, ((char)('a' + i % 26)).ToString()), 10 + i * 0.1);
        Assert.Equal("…" + "fghijklmnopqrstuvwxyzabcd", text);
    }

    [Fact]
    public void The_area_bar_goes_below_then_right_left_above_and_last_inside_the_area()
    {
        var work = new AreaBarMath.Rect(0, 0, 1920, 1040);
        // The bar is centred below the area with a 10 px gap: x = 300 − 100 = 200, y = 400 + 10 =
        // 410.
        Assert.Equal((200, 410), AreaBarMath.Origin(new(100, 100, 500, 400), 200, 40, work));
        // There is no room below, so the bar goes right at 500 + 10.
        Assert.Equal((510, 990), AreaBarMath.Origin(new(100, 600, 500, 1030), 200, 40, work));
        // The right side is at the screen edge, so the bar goes left at 1720 − 10 − 200 = 1510.
        Assert.Equal((1510, 990), AreaBarMath.Origin(new(1720, 600, 1920, 1030), 200, 40, work));
        // There is no room below or at either side, so the bar goes above at 600 − 10 − 40 = 550.
        Assert.Equal((860, 550), AreaBarMath.Origin(new(0, 600, 1920, 1030), 200, 40, work));
        // The area fills the work area, so the bar is placed inside it.
        Assert.Equal((860, 990), AreaBarMath.Origin(new(0, 0, 1920, 1040), 200, 40, work));
    }

    [Fact]
    public void Markup_refuses_stray_dots_picks_a_box_by_its_edge_and_undoes_a_move_in_one_step()
    {
        var doc = new MarkupDocument();
        var red = new Rgb(255, 59, 48);
        (double, double) Measure(string s) => (s.Length * 10, 20);
        // A 3 × 3 arrow is too short to count as a mark and is refused.
        Assert.False(doc.Add(MarkupItem.New(MarkupTool.Arrow, red, new(10, 10), new(13, 13))));
        var box = MarkupItem.New(MarkupTool.Box, red, new(100, 100), new(200, 180));
        Assert.True(doc.Add(box));
        // A box is picked only near its edge: 4 px from the left side hits it, and the middle does
        // not.
        Assert.Equal(box.Id, doc.Hit(new(104, 140), MarkupLook.HitTolerance, Measure));
        Assert.Null(doc.Hit(new(150, 140), MarkupLook.HitTolerance, Measure));

        // The checkpoint taken before the drag makes both moves one undo step, so 100 + 5 + 5 =
        // 110 goes back to 100.
        doc.Checkpoint();
        doc.Move(box.Id, 5, 5);
        doc.Move(box.Id, 5, 5);
        Assert.Equal(new MPoint(110, 110), doc.Items[0].Start);
        Assert.True(doc.Undo());
        Assert.Equal(new MPoint(100, 100), doc.Items[0].Start);

        Assert.Equal(MarkupKey.Delete, MarkupKeys.Decide(MarkupKeys.VkDelete, false, hasSelection: true, selectedIsText: false));
        Assert.Equal(MarkupKey.Pass, MarkupKeys.Decide(MarkupKeys.VkBack, false, hasSelection: false, selectedIsText: false));
        Assert.Equal(MarkupKey.EditSelectedText, MarkupKeys.Decide(MarkupKeys.VkReturn, false, true, selectedIsText: true));
        Assert.Equal(MarkupKey.Pass, MarkupKeys.Decide(MarkupKeys.VkReturn, false, true, selectedIsText: false));
        // With no marks, finishing keeps the original. Closing with an unfinished mark asks first.
        Assert.Equal(MarkupEnd.KeepOriginal, MarkupFlow.OnDone(0));
        Assert.Equal(MarkupEnd.AskFirst, MarkupFlow.OnClose(1, finished: false));
        Assert.Equal(MarkupEnd.KeepOriginal, MarkupFlow.OnClose(1, finished: true));
    }

    [Fact]
    public void The_tray_shows_a_paused_take_as_paused_and_cuts_a_long_tip()
    {
        Assert.Equal(TrayMark.Paused, TrayLook.Mark(recording: true, paused: true, busy: true, scheduled: true));
        Assert.Equal(TrayMark.Scheduled, TrayLook.Mark(false, false, false, true));
        Assert.Equal("Salvestab · 1:05", TrayLook.Tip("Salvestab", recording: true, durationOn: true, 65.9));
        var tip = TrayLook.Tip(new string('x', 130), false, true, 0);
        Assert.Equal(TrayLook.TipMax, tip.Length);
        Assert.EndsWith("…", tip);
    }
}
