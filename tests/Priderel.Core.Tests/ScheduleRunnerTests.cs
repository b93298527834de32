using Priderel.Core;

namespace Priderel.Core.Tests;

public class ScheduleRunnerTests
{
    /// <summary>
    /// A fake host that records each start and turns recording on.
    /// </summary>
    sealed class Host : IScheduleHost
    {
        public bool Allowed { get; set; } = true;
        public bool CanRecord { get; set; } = true;
        public bool IsRecording { get; set; }
        public string? ScreenName => "Ekraan 1 (1920 × 1080)";
        public List<(ScheduleWindow? Window, bool WholeScreen)> Starts = [];
        public DateTime? StopAt;
        public void WakeDisplay() { }
        public IReadOnlyList<ScheduleWindow>? ListWindows() => [];
        public Task<ScheduleOpened> OpenAsync(ScheduleTarget target) => Task.FromResult(new ScheduleOpened(true, null));
        public Task<ScheduleStart> StartAsync(ScheduleWindow? window, bool wholeScreen)
        {
            Starts.Add((window, wholeScreen));
            IsRecording = true;
            return Task.FromResult(new ScheduleStart(null, RecordsScreen: true));
        }
        public void RestoreChoices() { }
        public void SetStopAt(DateTime end) => StopAt = end;
        public Task StopAsync() => Task.CompletedTask;
    }

    static readonly DateTime At = new(2026, 12, 14, 10, 0, 0);

    [Fact]
    public async Task A_time_only_schedule_starts_the_screen_at_its_moment_and_sets_the_end()
    {
        var host = new Host();
        var runner = new ScheduleRunner(host);
        Assert.True(runner.Schedule(At, endAt: At.AddMinutes(30)));

        // One second early, nothing starts.
        await runner.TickAsync(At.AddSeconds(-1));
        Assert.Empty(host.Starts);

        await runner.TickAsync(At.AddSeconds(1));
        // A time-only schedule starts with no window and false for wholeScreen.
        Assert.Equal([(null, false)], host.Starts);
        Assert.Equal(At.AddMinutes(30), host.StopAt);
        // A schedule fires once, then it is cleared.
        Assert.False(runner.IsScheduled);
        Assert.Contains(runner.Notes, n => n.Key == "Salvestatav ekraan: %@.");
        Assert.False(runner.NoteIsMissed);
    }

    [Fact]
    public async Task Refusals_cancel_and_a_late_wake_start_nothing()
    {
        var host = new Host { Allowed = false };
        var runner = new ScheduleRunner(host);
        // The schedule is refused while the host does not allow it.
        Assert.False(runner.Schedule(At));

        host.Allowed = true;
        // An end equal to the start is refused.
        Assert.False(runner.Schedule(At, endAt: At));
        Assert.True(runner.Schedule(At));
        runner.Cancel();
        Assert.False(runner.IsScheduled);
        await runner.TickAsync(At.AddSeconds(1));
        Assert.Empty(host.Starts);

        runner.Schedule(At);
        // Waking three minutes late starts nothing, marks the schedule missed and drops it.
        await runner.TickAsync(At.AddMinutes(3));
        Assert.Empty(host.Starts);
        Assert.True(runner.NoteIsMissed);
        Assert.False(runner.IsScheduled);

        runner.Schedule(At);
        host.CanRecord = false;
        // When another recording blocks the start, exactly one note is left.
        await runner.TickAsync(At);
        Assert.Empty(host.Starts);
        Assert.Equal("Ajastatud salvestus (%@) jäi alustamata: teine salvestus juba käis.", runner.Notes.Single().Key);
    }
}
