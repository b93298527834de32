using Priderel.Core;

namespace Priderel.Core.Tests;

public class ZoomPlanTests
{
    [Fact]
    public void The_recorded_activity_log_plans_zooms_on_a_double_click_and_on_a_click_followed_by_typing()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        double now = 100;
        // The clock is read through "now", and queries run inline.
        var recorder = new ActivityRecorder(new ActivityRecorder.Inputs { Now = () => now, DisplayBounds = () => new(0, 0, 1000, 500), RunQuery = a => a() });
        Assert.True(recorder.Open(dir, "take", new("display", 1, null, null, false, false), "1.0"));
        recorder.MarkStarted();
        recorder.Mouse(true, 0, 2, 400, 200, 103, false);               // a double click 3 s in
        recorder.Mouse(true, 0, 1, 900, 400, 103.5, true);               // the app's own click: left out
        now = 105; recorder.MarkPause(true);
        now = 115; recorder.MarkPause(false);                            // 10 s paused: a seam at 5 s
        recorder.Mouse(true, 0, 1, 600, 300, 118, false);               // a click at 8 s, then typing
        foreach (var t in new[] { 118.5, 119, 119.5 }) recorder.Key(0x41, ActivityLog.Modifiers.None, t);
        recorder.Mouse(true, 0, 1, 500, 250, 125, false);               // a lone click: not at "few"
        now = 130; recorder.Close();

        var log = ActivityLog.Read(Path.Combine(dir, ActivityLog.FileName))!;
        var input = ZoomPlanner.FromLog(log, ActivityTimeline.From(null, log)!, 20);
        // Only the app's own click is skipped.
        Assert.Equal(1, input.SkippedClicks);
        var blocks = ZoomPlanner.Plan(input, ZoomPlanner.Density.Few);

        // Times are on the recording with the 10 s pause removed. The double click at 3 s gives a
        // block that ends at the seam at 5 s. The click at 118 − 100 − 10 = 8 s is led by 0.8 s.
        // The centres are 400/1000 and 600/1000.
        Assert.Equal([(2.2, 5.0, 0.4, 1.5), (7.2, 11.1, 0.6, 1.5)],
            blocks.Select(b => (Math.Round(b.Start, 6), Math.Round(b.End, 6), Math.Round(b.Centre.X, 6), b.Level)));
    }
}
