using System.Globalization;

namespace Priderel.Core;

// Records at a chosen time, and records the handed-over app's window when that
// is wanted. While only a time is chosen nothing waits; with an app, the app is
// opened a head start before the moment, and the window is looked for while the
// meeting prepares itself. Pure decision logic: every timing sits in `now`, so the
// test drives the whole run explicitly.
public sealed partial class ScheduleRunner
{
    private readonly IScheduleHost Host;
    private bool Opening;          // opened already, only its outcome still awaited
    private bool Searching;
    private bool Starting;
    private ScheduleOpened? OpenResult;
    // What was open already when the app was opened. The window chosen must have
    // appeared after that instant, not merely be matched by its title.
    private Dictionary<long, string> WindowsBefore = new();
    // When each window was first seen; passed on to ScheduleOpen.Choose.
    private Dictionary<long, ScheduleOpen.Seen> Seen = new();
    // Windows already tried and struck out.
    private HashSet<long> Rejected = new();
    // What the caller should show.
    public IReadOnlyList<ScheduleNote> Notes { get; private set; } = Array.Empty<ScheduleNote>();
    // Whether the notes tell of a recording that did not happen: the popup raises
    // itself then.
    public bool NoteIsMissed { get; private set; }
    public event Action? Finished;   // raised whenever a run ends, with or without a note
    public event Action<string>? Log;
    public long? WatchingWindow => settle?.Id;

    // What survived a re-search: shown only when the new run reaches a recording.
    private List<ScheduleNote> Carried = new();

    public ScheduleRunner(IScheduleHost host) => Host = host;

    public DateTime? At { get; private set; } // when the recording must begin
    public SchedulePlan? Plan { get; private set; }
    // When the recording must end: chosen beside the start. Time only; the app is
    // not touched at any point inside it.
    public DateTime? EndAt { get; private set; }

    // When the window is opened, counted backwards from the moment: the only
    // number the caller needs from the plan.
    public DateTime? OpenTime => At is { } a && Plan is { } p ? a.AddSeconds(-p.Lead) : null;
    // When the app was really opened; the window is looked for from then on.
    public DateTime? OpenedAt { get; private set; }

    // Records at the given time, opening the plan's target first when there is
    // one; returns false when scheduling is not allowed or the end is not after
    // the start.
    public bool Schedule(DateTime at, SchedulePlan? plan = null, DateTime? endAt = null)
    {
        if (!Host.Allowed) return false;           // never a free recording start
        if (endAt is { } end && end <= at) return false; // nothing to record otherwise
        Cancel();
        // Notes from the previous run are cleared only once the new schedule is accepted.
        At = at; Plan = plan; EndAt = endAt; Notes = Array.Empty<ScheduleNote>(); NoteIsMissed = false;
        return true;
    }

    private void Reset()
    {
        At = null; Plan = null; EndAt = null; OpenedAt = null;
        Opening = Searching = Starting = false;
        OpenResult = null; WindowsBefore = new(); Seen = new();
        Rejected = new(); Carried = new();
        settle = null;
    }

    // The caller saw the warning; no note may outlive it.
    public void DismissNote()
    {
        Notes = Array.Empty<ScheduleNote>();
        NoteIsMissed = false;
    }

    // A clock time, formatted once and passed on already finished: a note carries
    // no clock of its own.
    private static string Hm(DateTime d) => d.ToString("HH:mm", CultureInfo.InvariantCulture);
    private void Missed(string key, DateTime at, DateTime? second = null)
    {
        NoteIsMissed = true;
        // The second time goes into the note only when there is one, as with an end time.
        Notes = new[] { second is { } s ? new ScheduleNote(key, Hm(at), Hm(s)) : new ScheduleNote(key, Hm(at)) };
        Reset();
        Finished?.Invoke();
    }

    public async Task TickAsync(DateTime now)
    {
        // Started, and now watching that the recording is still alive. This
        // outlives the schedule itself, so it is taken before the time gates.
        if (At is null && settle is not null) { await SettleTickAsync(now); return; }

        if (At is not { } at || Starting) return;
        var plan = Plan;

        // Only a time chosen: the moment itself is the trigger, and nothing is
        // opened or waited for beforehand.
        if (plan is null)
        {
            if (now < at) return;
            // A wake after the moment: the recording is late by then, never right.
            if ((now - at).TotalSeconds > 120)
            { Missed("Ajastatud salvestus (%@) jäi alustamata: arvuti oli sel ajal unerežiimis.", at); return; }
            await FireAsync(now, at, plan, null, false, 0, null);
            return;
        }

        // With an app: nothing before the plan's head start, so the window has
        // those seconds to appear; then the app, and its window right away.
        if (now < at.AddSeconds(-plan.Lead)) return;
        // A wake after the moment rather than inside it: checked right away, so
        // the note is the real one instead of the wait timing out below.
        if (OpenedAt is null && !Opening && (now - at).TotalSeconds > 120)
        { Missed("Ajastatud salvestus (%@) jäi alustamata: arvuti oli sel ajal unerežiimis.", at); return; }

        if (OpenedAt is null)
        {
            if (Opening) return;
            // Allowance is checked again before anything is opened.
            if (!Host.Allowed)
            { Missed("Ajastatud salvestus (%@) jäi alustamata: ajastamine on Pro funktsioon.", at); return; }
            Opening = true;
            Host.WakeDisplay(); // on this thread, so the whole wait counts as activity
            // Duplicate ids keep their first title. A null list counts as empty, so every window
            // listed later counts as new.
            WindowsBefore = (Host.ListWindows() ?? Array.Empty<ScheduleWindow>())
                .GroupBy(w => w.Id).ToDictionary(g => g.Key, g => g.First().Title);
            var opened = await Host.OpenAsync(plan.Target);
            // Reset clears Opening, and a new Schedule replaces Plan. If either changed during the
            // await, this result belongs to a run that no longer exists, so it is dropped without
            // being stored.
            if (Plan != plan || !Opening) return; // cancelled while it was being opened
            Log?.Invoke($"schedule: opened {ScheduleOpen.Describe(plan.Target)} ok={opened.Ok} via {opened.Handler ?? "-"}");
            OpenResult = opened;
            OpenedAt = now;
            Opening = false;
            return;
        }

        if (Searching || Opening) return;

        // No window asked for, or nothing to open: the recording starts at its moment.
        if (!plan.RecordWindow || OpenResult?.Ok != true)
        {
            // The app was opened a head start early, but without a window to wait for, the
            // recording still waits for the moment itself.
            if (now >= at) await FireAsync(now, at, plan, null, false, 0, null);
            return;
        }

        // One search at a time.
        Searching = true;
        var listed = Host.ListWindows();
        var names = ScheduleOpen.ExpectedApps(plan.Target, OpenResult?.Handler);
        var waited = ScheduleOpen.WindowWait(plan.Lead);
        // The window gets at least its wait counted from the real opening, even when that pushes
        // past the moment. With At 10:00, opened 09:59:30 and a wait of 45 seconds, the deadline
        // is 10:00:15.
        var deadline = Max(at, (OpenedAt ?? at).AddSeconds(waited));
        if (listed is not null)
        {
            // Windows are tracked from the opening on; one is chosen only once
            // the moment has come.
            Seen = ScheduleOpen.Track(Seen, listed, now, WindowsBefore);
            // The last argument tells Choose the deadline has passed, so this is the final chance
            // before falling back to the whole screen.
            if (now >= at &&
                ScheduleOpen.Choose(WindowsBefore, listed, Seen, Rejected, names, plan.Target, now,
                                    now >= deadline) is { } window)
            {
                Searching = false;
                await FireAsync(now, at, plan, window, false, 0, listed);
                return;
            }
        }
        Searching = false;
        // The whole screen is used only when both the moment and the deadline have passed. Before
        // that, later ticks search again.
        if (now >= at && now >= deadline)
            await FireAsync(now, at, plan, null, true, waited, listed);
    }

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    private async Task FireAsync(DateTime now, DateTime at, SchedulePlan? plan, ScheduleWindow? window,
                                 bool windowMissing, double waited, IReadOnlyList<ScheduleWindow>? listed)
    {
        // Everything the run needs later is read before Reset clears the fields. Reset assigns
        // fresh collections instead of clearing the old ones, so the dictionaries and sets held by
        // ctx keep their contents.
        var opened = OpenResult;
        var ctx = plan is null ? null
            : new Context(plan, at, OpenedAt, OpenResult, WindowsBefore, Seen, Rejected, Carried, EndAt);
        var end = EndAt;
        Reset();

        // Two at once would end the first recording with the second one's stop.
        if (!Host.CanRecord)
        { Missed("Ajastatud salvestus (%@) jäi alustamata: teine salvestus juba käis.", at); return; }

        // Allowance is checked again at the start itself.
        if (!Host.Allowed)
        { Missed("Ajastatud salvestus (%@) jäi alustamata: ajastamine on Pro funktsioon.", at); return; }

        // An end in the past or at the very moment would start a recording that
        // stops at once: nothing is recorded, just as with a start in the past.
        if (end is { } e && now >= e)
        { Missed("Ajastatud salvestus (%1$@) jäi alustamata: lõpuaeg %2$@ oli juba käes.", at, e); return; }

        // This must come after Reset, which clears it. While it is true, TickAsync returns at
        // once.
        Starting = true;       // the recording may be started by now
        Host.WakeDisplay();    // on this thread, so the whole start counts as activity
        var parts = new List<ScheduleNote> { new("Ajastatud salvestus algas kell %@.", Hm(now)) };
        if (ctx is not null) parts.AddRange(ctx.Notes);
        if (plan is not null && opened?.Ok == false)
            parts.Add(new ScheduleNote("Ei õnnestunud avada: „%@“. Salvestan ikkagi.", Name(plan.Target)));

        // The whole screen is recorded when a window was wanted but is missing,
        // or when the app could not be opened.
        var wholeScreen = window is null && plan is not null && (windowMissing || (plan.RecordWindow && opened?.Ok == false));
        if (window is not null) parts.Add(new ScheduleNote("Salvestan akent „%@“.", ScheduleOpen.Label(window)));
        else if (windowMissing) parts.Add(ctx!.Rejected.Count > 0
            ? new ScheduleNote("Akna salvestamine ei õnnestunud — salvestan kogu ekraani.")
            : new ScheduleNote("Akent ei ilmunud %@ sekundi jooksul — salvestan kogu ekraani.", (int)Math.Round(waited)));

        Log?.Invoke(window is null ? $"schedule: start, window none (missing={windowMissing})" : $"schedule: start, window {window.Id} {window.App}");
        var start = await Host.StartAsync(window, wholeScreen);
        Starting = false;

        // A window's own failure is retried at the same moment with the whole
        // screen, before anything is shown to the user: what failed was only
        // getting into the window.
        if (window is not null && start.Error is not null && ctx is not null && !start.ScreenLocked)
        {
            // A window that is gone at its moment is not a refusal but a race:
            // it was on the list, then it closed. Another window is searched for
            // instead of the whole screen; the search's own notes are kept and
            // reported when the new run reaches a recording.
            var alive = Host.ListWindows();
            // A null list cannot show the window is gone, so it leads to the whole-screen retry
            // rather than a new search.
            if (alive is not null && !alive.Any(w => w.Id == window.Id && w.OnDisplay))
            {
                Log?.Invoke($"schedule: window {window.Id} closed at its start, searching again");
                Host.RestoreChoices();
                ctx.Notes.Add(new ScheduleNote("Aken „%@“ sulgus enne salvestuse algust — otsin uut akent.", ScheduleOpen.Label(window)));
                SearchAgain(ctx, window.Id);
                return;
            }

            Log?.Invoke($"schedule: window start failed, recording the screen");
            parts.Add(new ScheduleNote("Akna salvestamine ei õnnestunud — salvestan kogu ekraani."));
            Host.RestoreChoices();
            // The second start gets no window, so this retry happens once and cannot loop.
            start = await Host.StartAsync(null, true);
        }

        if (start.Error is not null || start.Cancelled)
        {
            // Choices changed for the start are put back whether it was cancelled or failed.
            Host.RestoreChoices();
            // A cancelled start keeps no notes: there is nothing to answer for.
            if (start.Cancelled && start.Error is null)
            {
                Log?.Invoke($"schedule: the start was cancelled by the user (no note)");
                NoteIsMissed = false; Notes = Array.Empty<ScheduleNote>();
            }
            else
            {
                Log?.Invoke($"schedule: the start at {Hm(at)} did not happen (locked={start.ScreenLocked})");
                NoteIsMissed = true;
                Notes = new[] { start.ScreenLocked
                    ? new ScheduleNote("Ajastatud salvestus (%@) jäi alustamata: ekraan oli lukus või kuvar oli unerežiimis.", Hm(at))
                    : new ScheduleNote("Ajastatud salvestus (%1$@) jäi alustamata: %2$@", Hm(at), start.Error) };
            }
            Finished?.Invoke();
            return;
        }

        // Which screen is recorded, named so the user sees what is recorded.
        if (start.RecordsScreen && Host.ScreenName is { Length: > 0 } name)
            parts.Add(new ScheduleNote("Salvestatav ekraan: %@.", name));

        // The end chosen with the recording: the recording stops itself at that
        // moment, and nothing is opened or closed on the way.
        if (end is { } haltAt)
        {
            Host.SetStopAt(haltAt);
            parts.Add(new ScheduleNote("Lõpetab ise kell %@.", Hm(haltAt)));
            Log?.Invoke($"schedule: the recording ends at {Hm(haltAt)}");
        }

        NoteIsMissed = false;
        Notes = parts;
        // The recorded window is watched for its first seconds, so that its
        // closing starts a new search. Only a window is watched, never the
        // whole screen.
        if (start.Error is null && window is not null && ctx is not null && Host.IsRecording)
            settle = new Settle(window.Id, ScheduleOpen.Label(window), now.AddSeconds(ScheduleOpen.SettleSeconds), 0, ctx);
        Finished?.Invoke();
    }

    // A window that closes at or right after the start: the search starts again
    // with that window struck out, and what happened until then is kept to be
    // reported.
    private void SearchAgain(Context c, long id)
    {
        Reset();
        At = c.At; Plan = c.Plan; EndAt = c.EndAt; OpenedAt = c.OpenedAt;
        OpenResult = c.Open; WindowsBefore = c.Before;
        // Looked for anew: an answer still recorded would be accepted at once.
        Seen = new(c.Seen); Seen.Remove(id);
        // The copy adds id without changing the set held by the context.
        Rejected = new(c.Rejected) { id };
        // This is the same list as c.Notes. The next FireAsync builds its Context from Carried, so
        // notes from every re-search pile up in it until a run reaches a recording.
        Carried = c.Notes;
        // The search carries no missed note: every decision belongs to the new
        // run, which reports through Carried when it reaches a recording.
        NoteIsMissed = false;
        // A copy, not the list itself: notes added to Carried later do not show until the new run
        // reports.
        Notes = c.Notes.ToArray();
    }

    // Watching a recorded window: gone from the display for two checks running
    // (a single answer can be cut short and come back after a display change),
    // the window is no longer there. Only that window's own failure is acted
    // upon, so deliberately stopping anything else cannot pop up a search.
    private sealed record Settle(long Id, string Name, DateTime Until, int Misses, Context Ctx);
    private Settle? settle;

    // What a search needs to start again where it was.
    private sealed record Context(SchedulePlan Plan, DateTime At, DateTime? OpenedAt, ScheduleOpened? Open,
                                  Dictionary<long, string> Before, Dictionary<long, ScheduleOpen.Seen> Seen,
                                  HashSet<long> Rejected, List<ScheduleNote> Notes, DateTime? EndAt);

    private async Task SettleTickAsync(DateTime now)
    {
        var watched = settle;
        if (watched is null) return;
        // The recording was stopped or the watch is over: nothing to settle anymore.
        if (!Host.IsRecording || now >= watched.Until) { settle = null; return; }
        var listed = Host.ListWindows();
        if (listed is null) return; // asleep or locked: no verdict without a list
        if (listed.Any(w => w.Id == watched.Id && w.OnDisplay))
        { settle = watched with { Misses = 0 }; return; }
        settle = watched with { Misses = watched.Misses + 1 };
        // The first miss is only counted, since a single answer can drop the window for a moment.
        if (settle.Misses < ScheduleOpen.SettleMisses) return;

        settle = null;
        Log?.Invoke($"schedule: window {watched.Id} gone after the start, stopping and searching again");
        // The short file recorded so far stays among the recordings.
        await Host.StopAsync();
        Host.RestoreChoices();
        watched.Ctx.Notes.Add(new ScheduleNote("Aken „%@“ sulgus kohe pärast salvestuse algust (see lühike fail jääb salvestustesse) — otsin uut akent.", watched.Name));
        SearchAgain(watched.Ctx, watched.Id);
    }

    public static string Name(ScheduleTarget t) => ScheduleOpen.Kind(t) switch
    {
        ScheduleKind.App => Path.GetFileNameWithoutExtension(t.AppPath)!,
        ScheduleKind.Zoom => "Zoomi koosolek",
        ScheduleKind.Teams => "Teamsi koosolek",
        ScheduleKind.Meet => "Google Meeti koosolek",
        ScheduleKind.File => Path.GetFileName(t.Link.LocalPath),
        _ => t.Link.Host.Replace("www.", "", StringComparison.Ordinal),
    };
}
