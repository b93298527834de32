using Priderel.Core;

namespace Priderel.Core.Tests;

public class MicWatchTests
{
    [Fact]
    public void A_live_feed_whose_level_stops_changing_is_no_input_and_all_zero_buffers_are_digital_silence()
    {
        var watch = new MicWatch();
        watch.Update(0.5, 0.2f, MicSignal.NonZero);
        watch.Update(1.0, 0.3f, MicSignal.NonZero);
        watch.Update(2.5, 0.3f, MicSignal.NonZero);
        Assert.Equal(MicWatch.State.Ok, watch.Current);
        watch.Update(3.5, 0.3f, MicSignal.NonZero);
        Assert.Equal(MicWatch.State.NoInput, watch.Current);
        Assert.Equal(2.5, watch.NoInputSeconds, 6);

        watch.Update(4.0, 0.4f, MicSignal.NonZero);
        Assert.Equal(MicWatch.State.Ok, watch.Current);
        watch.Update(6.5, 0.4f, MicSignal.DigitalSilence);
        Assert.Equal(MicWatch.State.DigitalSilence, watch.Current);

        var quiet = new MicWatch();
        quiet.Update(0.5, 0.0005f, MicSignal.NonZero);
        quiet.Update(5.0, 0.0005f, MicSignal.NonZero);
        Assert.Equal(MicWatch.State.Ok, quiet.Current);
    }
}
