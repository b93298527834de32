namespace Priderel.Core;

/// <summary>
/// What the schedule runner needs from the app: the licence, the recorder, the windows on
/// screen and a way to open the target.
/// </summary>
public interface IScheduleHost
{
    /// <summary>Scheduling is a Pro feature.</summary>
    bool Allowed { get; }
    /// <summary>Nothing else is recording.</summary>
    bool CanRecord { get; }
    bool IsRecording { get; }
    /// <summary>The screen that is recorded, with its size.</summary>
    string? ScreenName { get; }
    void WakeDisplay();
    /// <summary>Null when it cannot tell (asleep, locked, failed).</summary>
    IReadOnlyList<ScheduleWindow>? ListWindows();
    Task<ScheduleOpened> OpenAsync(ScheduleTarget target);
    /// <summary>Records the window, or the whole screen, setting the user's choices aside.</summary>
    Task<ScheduleStart> StartAsync(ScheduleWindow? window, bool wholeScreen);
    /// <summary>Puts back the choices StartAsync set aside.</summary>
    void RestoreChoices();
    void SetStopAt(DateTime end);
    Task StopAsync();
}

/// <summary>How a scheduled start went: why it failed, whether the user cancelled its countdown,
/// whether the screen was locked, and whether a screen rather than a window is recorded.</summary>
public sealed record ScheduleStart(string? Error, bool Cancelled = false, bool ScreenLocked = false, bool RecordsScreen = false);
