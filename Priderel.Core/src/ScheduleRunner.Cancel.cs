namespace Priderel.Core;

public sealed partial class ScheduleRunner
{
    // A start is armed.
    public bool IsScheduled => At is not null;

    // Gives up the armed start and whatever it opened or watches; the notes stay.
    public void Cancel() => Reset();
}
