namespace Priderel.Core;

public enum PanelState { Ready, Starting, Recording, Paused, Saving, Done }

/// <summary>
/// The checks run in this order: the starting flag wins even when the state already says Recording.
/// </summary>
public static class QuitPolicy
{
    /// <param name="busyRepairing">Whether the last take is still being assembled.</param>
    public static QuitDecision Decide(PanelState state, bool starting, bool busyRepairing, QuitReason reason)
    {
        // A start in progress is cancelled before quitting.
        if (starting)
        {
            return QuitDecision.CancelStartThenQuit;
        }
        if (state is PanelState.Starting or PanelState.Recording or PanelState.Paused)
        {
            // A sign-out finishes the recording instead of asking.
            return reason == QuitReason.Logout ? QuitDecision.FinishThenQuit : QuitDecision.AskRecording;
        }
        if (state == PanelState.Saving)
        {
            // A logout never asks the user; it waits for assembly to finish.
            return reason == QuitReason.Logout ? QuitDecision.WaitThenQuit : QuitDecision.AskAssembling;
        }
        // The repair is only considered when the panel is idle.
        if (busyRepairing)
        {
            return reason == QuitReason.Logout ? QuitDecision.WaitThenQuit : QuitDecision.AskAssembling;
        }
        return QuitDecision.QuitNow;
    }
}

public enum QuitDecision { CancelStartThenQuit, FinishThenQuit, AskRecording, WaitThenQuit, AskAssembling, QuitNow }

public enum QuitReason { UserQuit, Logout }
