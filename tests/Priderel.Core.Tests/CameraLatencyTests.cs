using Priderel.Core;

namespace Priderel.Core.Tests;

public class CameraLatencyTests
{
    [Fact]
    public void Flashes_seen_100_ms_late_give_about_100_ms_and_an_unlit_camera_gives_flash_not_visible()
    {
        double[] flashes = [2, 4, 6, 8];
        // A camera read every 10 ms that goes bright 100 ms after each flash and stays so for 800 ms.
        var luma = Enumerable.Range(0, 1000).Select(k => k * 0.01)
            .Select(t => new FrameSample(t, flashes.Any(f => t >= f + 0.1 - 1e-9 && t < f + 0.9) ? 200 : 20)).ToList();
        var (estimate, failure) = CameraLatency.EstimateFlash(flashes, luma);
        Assert.Null(failure);
        Assert.InRange(estimate!.Ms, 90, 100);
        Assert.Equal(4, estimate.Used);

        var dark = luma.Select(s => s with { Value = 20 }).ToList();
        Assert.Equal(LatencyFailureKind.FlashNotVisible, CameraLatency.EstimateFlash(flashes, dark).Failure!.Kind);
    }

    [Fact]
    public void Claps_heard_then_seen_give_the_lag_and_scattered_or_missing_claps_fail()
    {
        // 10-ms level hops with claps at 1, 2 and 3 s; the hands meet on camera the given lag later.
        float[] Sound(params double[] at) => Enumerable.Range(0, 400).Select(i => at.Any(t => i >= t * 100 && i < t * 100 + 3) ? -20f : -60f).ToArray();
        List<FrameSample> Motion(params double[] at) => Enumerable.Range(0, 200).Select(k => k * 0.02)
            .Select(t => new FrameSample(t, at.Any(a => Math.Abs(t - a) < 0.001) ? 10 : 0.5)).ToList();

        var (ok, _) = CameraLatency.EstimateClaps(0, 0.01, Sound(1, 2, 3), Motion(1.1, 2.1, 3.1));
        Assert.InRange(ok!.Ms, 95, 105);

        var scattered = CameraLatency.EstimateClaps(0, 0.01, Sound(1, 2, 3), Motion(1.1, 2.14, 3.18)).Failure!;
        Assert.Equal(LatencyFailureKind.Inconsistent, scattered.Kind);
        Assert.InRange(scattered.Value, 35, 45);

        var one = CameraLatency.EstimateClaps(0, 0.01, Sound(1), Motion(1.1)).Failure!;
        Assert.Equal((LatencyFailureKind.TooFewClaps, 1.0), (one.Kind, one.Value));
    }

    [Fact]
    public void A_camera_picture_gives_its_mean_luma_and_the_change_since_the_last_one()
    {
        var grid = new LatencyFrameGrid();
        byte[] Grey(byte v) => Enumerable.Repeat(v, 128 * 72 * 4).ToArray();
        Assert.Equal((100.0, 0.0), grid.Add(Grey(100), 128, 72, 128 * 4));
        Assert.Equal((160.0, 60.0), grid.Add(Grey(160), 128, 72, 128 * 4));
    }
}
