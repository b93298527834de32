namespace Priderel.Core;

/// <summary>Window-mode chooser rules: the pick only sticks while the window is still open and
/// listed; with a window chosen the Record button is live, with none chosen it is dead.</summary>
public static class WindowRules
{
    /// <summary>The saved pick survives only while the same window handle is still open
    /// (minimised or not) — a closed window is gone from the list. Handle 0 is never a window.</summary>
    public static bool WindowChosen(long? chosen, IEnumerable<long> listed)
        => chosen is { } handle && handle != 0 && listed.Contains(handle);

    /// <summary>
    /// Outside window mode the chosen window is ignored. In window mode the button needs both
    /// canRecord and a chosen window.
    /// </summary>
    public static bool RecordButtonEnabled(bool canRecord, bool windowMode, bool windowChosen)
        => canRecord && (!windowMode || windowChosen);

    /// <summary>What stands in the way of a run that would capture the chosen window, judged at the
    /// start of the run.</summary>
    public static WindowProblem AtStart(bool chosen, bool exists, bool minimised)
    {
        // The order matters. With no choice the answer is NoWindow whatever the other flags say,
        // and a gone window is never reported as Minimised.
        if (!chosen) return WindowProblem.NoWindow;
        if (!exists) return WindowProblem.Gone;
        return minimised ? WindowProblem.Minimised : WindowProblem.None;
    }
}

public enum WindowProblem { None, NoWindow, Gone, Minimised }
