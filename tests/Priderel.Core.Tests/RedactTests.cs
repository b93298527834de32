using Priderel.Core;

namespace Priderel.Core.Tests;

public class RedactTests
{
    [Theory]
    [InlineData(false, RedactStyle.Box, RedactStyle.Box)]
    [InlineData(true, RedactStyle.Blur, RedactStyle.Pixelate)]
    public void A_picture_is_covered_in_its_regions_only_with_the_paid_styles_turned_to_boxes_without_pro(bool pro, RedactStyle first, RedactStyle second)
    {
        const int w = 120, h = 80;
        var pixels = new byte[w * h * 4];
        // A fixed seed keeps the picture the same on every run.
        new Random(1).NextBytes(pixels);
        var original = (byte[])pixels.Clone();
        // Without pro, both the default style and Pixelate become Box.
        var regions = RedactPolicy.Allowed([RedactRegion.Make(0.1, 0.1, 0.4, 0.5), RedactRegion.Make(0.6, 0.5, 0.3, 0.4, style: RedactStyle.Pixelate)], pro);
        Assert.Equal([first, second], regions.Select(r => r.Style));

        Assert.Equal(2, Redactor.Apply(pixels, w, h, w * 4, regions));
        foreach (var r in regions)
        {
            var px = r.Pixels(w, h);
            // A null verdict means the region changed enough for its style.
            Assert.Null(RedactCheck.Judge(r.Style, RedactCheck.Measure(original, w * 4, px)!.Value, RedactCheck.Measure(pixels, w * 4, px)!.Value));
        }
        // No pixel outside the regions may change.
        Assert.Equal(0, RedactCheck.OutsideDifference(original, pixels, w, h, w * 4, regions.Select(r => r.Pixels(w, h)).ToList(), 0, 1));
    }

    [Fact]
    public void A_faithful_copy_of_a_video_with_b_frames_passes_the_frame_check()
    {
        var video = Mp4Reader.Read(Path.Combine(AppContext.BaseDirectory, "data", "h264-aac.mp4")).Video!;
        var plan = FramePlan.For(FrameMatch.Times(video), (0, 1));
        // A faithful copy is not resampled, even though B-frames reorder the frames.
        Assert.False(plan.Resampled);
        Assert.Null(FrameMatch.Problem(plan.SlotTimes, FrameMatch.Times(video)));
    }
}
