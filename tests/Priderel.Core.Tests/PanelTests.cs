using Priderel.Core;

namespace Priderel.Core.Tests;

public class PanelTests
{
    [Fact]
    public void A_take_runs_from_ready_through_pause_and_saving_to_done_and_a_new_one_starts_from_either_view()
    {
        var panel = new PanelStateMachine();
        Assert.False(panel.Apply(PanelCommand.Pause));
        Assert.False(panel.Can(PanelCommand.StopAndSave));
        Assert.True(panel.Apply(PanelCommand.Start));
        Assert.False(panel.Can(PanelCommand.Start));
        Assert.True(panel.Apply(PanelCommand.Pause));
        Assert.Equal(PanelState.Paused, panel.State);
        Assert.True(panel.Apply(PanelCommand.StopAndSave));
        Assert.False(panel.Apply(PanelCommand.StopAndSave));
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
}
