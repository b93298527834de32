using Priderel.Core;

namespace Priderel.Core.Tests;

public class PanelTests
{
    [Fact]
    public void A_take_runs_from_ready_through_pause_and_saving_to_done_and_a_new_one_starts_from_either_view()
    {
        var panel = new PanelStateMachine();
        // Pause is refused while the panel is still Ready.
        Assert.False(panel.Apply(PanelCommand.Pause));
        Assert.True(panel.Apply(PanelCommand.Start));
        Assert.False(panel.Can(PanelCommand.Start));
        Assert.True(panel.Apply(PanelCommand.Pause));
        Assert.Equal(PanelState.Paused, panel.State);
        Assert.True(panel.Apply(PanelCommand.StopAndSave));
        Assert.Equal(PanelState.Saving, panel.State);
        Assert.True(panel.Apply(PanelCommand.StopSucceeded));
        Assert.Equal(PanelState.Done, panel.State);
        Assert.True(panel.Can(PanelCommand.Start));
        Assert.True(panel.Apply(PanelCommand.NewTake));
        Assert.Equal(PanelState.Ready, panel.State);
    }

    [Fact]
    public void A_file_that_could_not_be_put_together_leaves_the_panel_ready()
    {
        var panel = new PanelStateMachine();
        panel.Apply(PanelCommand.Start);
        panel.Apply(PanelCommand.StopAndSave);
        // A failed stop goes back to Ready, not Done, so another take can start.
        Assert.True(panel.Apply(PanelCommand.StopFailed));
        Assert.Equal(PanelState.Ready, panel.State);
    }

    [Theory]
    [InlineData(PanelState.Paused, QuitReason.UserQuit, QuitDecision.AskRecording)]
    [InlineData(PanelState.Paused, QuitReason.Logout, QuitDecision.FinishThenQuit)]
    [InlineData(PanelState.Saving, QuitReason.UserQuit, QuitDecision.AskAssembling)]
    [InlineData(PanelState.Done, QuitReason.UserQuit, QuitDecision.QuitNow)]
    public void Quitting_asks_or_finishes_while_a_take_is_paused_or_saving(PanelState state, QuitReason reason, QuitDecision expected) =>
        Assert.Equal(expected, QuitPolicy.Decide(state, false, false, reason));

    static readonly PanelScreen Laptop = new("1", new(0, 0, 1920, 1080));
    static readonly PanelScreen Wide = new("2", new(1920, 0, 4480, 1440));

    [Fact]
    public void A_dragged_place_comes_back_for_its_arrangement_or_while_its_display_is_there_and_inside_it()
    {
        // Places are remembered for each display arrangement. Remember returns the store it was
        // given.
        var store = PanelPlacement.Remember(100, 100, 300, 200, [Laptop], new PanelPlacementStore());
        PanelPlacement.Remember(4000, 100, 300, 200, [Laptop, Wide], store);
        Assert.Equal((100, 100), PanelPlacement.Restore(store, 300, 200, [Laptop]));
        // Display "2" is still present but narrower, so the place is pulled inside it: 3840 − 300
        // = 3540.
        Assert.Equal((3540, 100), PanelPlacement.Restore(store, 300, 200, [Laptop, Wide with { Bounds = new(1920, 0, 3840, 1080) }]));
        Assert.Null(PanelPlacement.Restore(store, 300, 200, [Laptop with { Bounds = new(0, 0, 1280, 720) }]));
        // A place off every display is not stored, so the store keeps its two arrangements.
        Assert.Same(store, PanelPlacement.Remember(-900, 100, 300, 200, [Laptop], store));
        Assert.Equal(2, store.ByArrangement.Count);
    }

    [Fact]
    public void After_a_display_change_a_panel_left_off_screen_goes_into_the_work_area_and_one_on_screen_stays()
    {
        var none = new PanelPlacementStore();
        AreaBarMath.Rect work = new(0, 0, 1920, 1040);
        // A panel left off screen is moved to the right edge of the work area (1920 − 300 = 1620)
        // and keeps its y.
        Assert.Equal((1620, 100), PanelPlacement.AfterDisplayChange(none, 4000, 100, 300, 200, [Laptop], work));
        // A panel still on screen is not moved.
        Assert.Null(PanelPlacement.AfterDisplayChange(none, 100, 100, 300, 200, [Laptop], work));
    }
}
