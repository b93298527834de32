namespace Priderel.Core;

/// <summary>What the panel is asked to do.</summary>
public enum PanelCommand { Start, Pause, Resume, StopAndSave, StopSucceeded, StopFailed, NewTake }

/// <summary>
/// The panel's state. A take starts from the ready or the done view, stops into saving, and ends
/// done, or back at ready when its file could not be put together.
/// </summary>
public sealed class PanelStateMachine
{
    public PanelState State { get; private set; } = PanelState.Ready;

    /// <summary>The note about interrupted takes shows whatever the state.</summary>
    public bool RescueBoxVisible { get; set; }

    public bool Can(PanelCommand command) => Next(command) is not null;

    /// <summary>A command the state does not take changes nothing and gives false.</summary>
    public bool Apply(PanelCommand command)
    {
        if (Next(command) is not { } next) return false;
        State = next;
        return true;
    }

    PanelState? Next(PanelCommand command) => (State, command) switch
    {
        (PanelState.Ready or PanelState.Done, PanelCommand.Start) => PanelState.Recording,
        (PanelState.Recording, PanelCommand.Pause) => PanelState.Paused,
        (PanelState.Paused, PanelCommand.Resume) => PanelState.Recording,
        (PanelState.Recording or PanelState.Paused, PanelCommand.StopAndSave) => PanelState.Saving,
        (PanelState.Saving, PanelCommand.StopSucceeded) => PanelState.Done,
        (PanelState.Saving, PanelCommand.StopFailed) => PanelState.Ready,
        (PanelState.Done, PanelCommand.NewTake) => PanelState.Ready,
        _ => null
    };
}
