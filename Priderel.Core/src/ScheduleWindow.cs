namespace Priderel.Core;

/// <summary>A window as it presents itself: its id, title, owning app and size, and whether it
/// is on a display.</summary>
public sealed record ScheduleWindow(long Id, string Title, string App, int Width, int Height, bool OnDisplay = true);
