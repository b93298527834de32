/*
 * Runs three kinds of background work for the media library: a one-time speech model download,
 * speech-to-subtitle jobs for each file, and burning subtitles into a video copy for each file.
 * Each job records its progress in a public field or dictionary, raises Changed, and runs its
 * completion step through the UI dispatcher, which clears its entries, disposes its token source,
 * raises Changed and calls Report. Progress callbacks are throttled before they reach the UI.
 * Start and Embed write the plain dictionaries on the calling thread, and the completions write
 * them on the dispatcher, so access stays on one thread only if callers use the dispatcher thread.
 */
using System.IO;
using Priderel.Core;
using Priderel.Windows.Editing;
using Priderel.Windows.Rescue;
using Priderel.Windows.Speech;

namespace Priderel.Windows.Ui;

/// Finished speech subtitles; the result counts as a media change, so pings the library.
public static class SubtitleCenter
{
    /// <summary>
    /// Raised after every state change: start, throttled progress and completion. Listeners read
    /// the public state again when it fires.
    /// </summary>
    public static event Action? Changed;

    /// Report a labelling result to the platform layer (status message, media change).
    public static Action<string, bool> Report { get; set; } = static (_, _) => { };

    /// Installing the speech model once; progress 0..1, or null when idle.
    public static double? Download { get; private set; }
    public static string? DownloadError { get; private set; }
    /// <summary>
    /// Non-null only while a download runs. The download's completion step clears it, so
    /// CancelDownload does nothing once the download has finished.
    /// </summary>
    private static CancellationTokenSource? downloadCancel;

    /// The app's settings object (holds the last used language and option).
    public static AppSettings? Settings { get; set; }

    public static string ModelDir => WhisperModel.DefaultDirectory;
    /// <summary>
    /// Checks the disk on every read, so the value is not cached.
    /// </summary>
    public static bool ModelReady => WhisperModel.IsInstalled(ModelDir);
    public static string ModelSizeText => LibraryText.Size(WhisperModel.Size, Priderel.Windows.Localization.Strings.LanguageCode);

    /// The last chosen speech language; the app's language as a default.
    public static string PreferredLanguage => SpeechLanguages.Default(Settings?.SubtitleLanguage, Priderel.Windows.Localization.Strings.LanguageCode);
    public static bool WriteTranscript => Settings?.SubtitleTranscript == true;

    /// path → progress 0..1 for every file that has labelling running
    public static readonly Dictionary<string, double> Jobs = new(StringComparer.OrdinalIgnoreCase);

    /// path → burning progress; only as long as the new file is being written.
    public static readonly Dictionary<string, double> EmbedJobs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Token sources for each running job, keyed like Jobs. Start and Embed test for a key here to
    /// refuse a second job on the same path, and the completion step removes the key so a new job
    /// can start.
    /// </summary>
    private static readonly Dictionary<string, CancellationTokenSource> tasks = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, CancellationTokenSource> embedTasks = new(StringComparer.OrdinalIgnoreCase);

    private static void Fire() => Changed?.Invoke();

    /// <summary>
    /// If there is no current Application, the action is silently dropped. BeginInvoke queues the
    /// action and returns at once, so worker threads never block on the UI.
    /// </summary>
    private static void OnUi(Action a) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(a);

    public static void StartDownload()
    {
        // A non-null Download means a download is already running. Setting it to 0 below is what
        // marks it as running.
        if (Download is not null || ModelReady) return;
        Download = 0;
        DownloadError = null;
        var cts = downloadCancel = new CancellationTokenSource();
        var dir = ModelDir;
        AppLog.Write($"speech model download start: {WhisperModel.DownloadUrl} → {dir}");
        Fire();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        double shown = 0;
        _ = Task.Run(() => WhisperModel.DownloadAsync(dir, p =>
        {
            // Throttles updates so a new one is posted only after at least half a percent of
            // progress. For example, with shown at 0.100, a report of 0.103 is skipped and 0.105
            // is posted. A report of 1 is always posted.
            if (p - shown < 0.005 && p < 1) return;
            shown = p;
            // The null check stops a progress update queued late from bringing back a download
            // that the completion step has already cleared.
            OnUi(() => { if (Download is not null) { Download = p; Fire(); } });
        }, cts.Token))
        .ContinueWith(t =>
        {
            string outcome;
            // The task's Exception is an AggregateException, so the typed failure is found on
            // InnerException.
            if (t.Exception?.InnerException is ModelDownloadException e)
            {
                DownloadError = DownloadFailure(e);
                outcome = $"failed {e.Kind} {e.Detail}";
            }
            else if (t.Exception is { } ae)
            {
                DownloadError = Priderel.Windows.Localization.Strings.Lf("Keelemudeli allalaadimine ebaõnnestus: %@", ae.InnerException?.Message ?? ae.Message);
                outcome = "failed " + ae.InnerException;
            }
            else
            {
                outcome = "done, sha256 checked";
            }
            AppLog.Write($"speech model download {outcome} after {sw.Elapsed.TotalSeconds:F1} s; installed {WhisperModel.IsInstalled(dir)}; work files left {LeftoverCount(dir)}");
            // Runs on the dispatcher so that clearing Download and downloadCancel, and disposing
            // the token source, come after any progress updates already queued.
            OnUi(() => { Download = null; downloadCancel = null; cts.Dispose(); Fire(); });
        }, TaskScheduler.Default);
    }

    /// A failed download may leave work files (.ggml-small.bin*) behind; they are counted for the log.
    private static int LeftoverCount(string dir)
    {
        // Returns -1 when the folder cannot be read, so the log can tell an error apart from zero
        // leftovers.
        try { return Directory.Exists(dir) ? Directory.GetFiles(dir, ".ggml-small.bin*").Length : 0; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return -1; }
    }

    public static void CancelDownload() => downloadCancel?.Cancel();

    /// <summary>
    /// Turns each failure kind into a localized user message. The no-space message adds SpareBytes
    /// to the model size to show the free space needed.
    /// </summary>
    public static string DownloadFailure(ModelDownloadException e) => e.Kind switch
    {
        ModelDownloadError.Offline => Priderel.Windows.Localization.Strings.L("Kõnemudelit ei saanud alla laadida: internetiühendus puudub või server ei vasta. Proovi hiljem uuesti."),
        ModelDownloadError.Server => Priderel.Windows.Localization.Strings.Lf("Kõnemudelit ei saanud alla laadida: server vastas veaga %@.", e.Detail),
        ModelDownloadError.WrongFile => Priderel.Windows.Localization.Strings.L("Allalaaditud kõnemudel ei läbinud kontrolli ja kustutati. Proovi uuesti."),
        ModelDownloadError.NoSpace => Priderel.Windows.Localization.Strings.Lf("Kõnemudeli jaoks pole kettal ruumi: vaja on umbes %@ vaba ruumi.", LibraryText.Size(WhisperModel.Size + WhisperModel.SpareBytes, Priderel.Windows.Localization.Strings.LanguageCode)),
        ModelDownloadError.Cancelled => Priderel.Windows.Localization.Strings.L("Kõnemudeli allalaadimine katkestati."),
        _ => Priderel.Windows.Localization.Strings.Lf("Kõnemudelit ei saanud kettale salvestada (%@).", e.Detail),
    };

    /// A language is picked before the file (the speech type decides which model handles it).
    public static void Start(string path, string language, bool transcript)
    {
        // Refuses a second job for a path that is already being transcribed. The key comparison
        // ignores case.
        if (tasks.ContainsKey(path)) return;
        var settings = Settings;
        // Saves the chosen language and transcript option before the job starts, so
        // PreferredLanguage and WriteTranscript show this choice even if the job fails.
        if (settings is not null) { settings.SubtitleLanguage = language; settings.SubtitleTranscript = transcript; settings.Save(); }
        Jobs[path] = 0;
        var cts = tasks[path] = new CancellationTokenSource();
        var dir = ModelDir;
        AppLog.Write($"subtitles start {path} language {language} txt {transcript}");
        Fire();
        double shown = 0;
        _ = Task.Run(async () =>
        {
            var result = await WhisperTranscriber.TranscribeAsync(path, dir, language, p =>
            {
                // Same throttle as the download, with a one-percent step.
                if (p - shown < 0.01 && p < 1) return;
                shown = p;
                OnUi(() => { if (Jobs.ContainsKey(path)) { Jobs[path] = p; Fire(); } });
            }, cts.Token).ConfigureAwait(false);
            // Stops here if cancellation came in while transcription was finishing, so no subtitle
            // files are written after a cancel.
            cts.Token.ThrowIfCancellationRequested();
            // Subtitles.Write returns the paths of the files it wrote. The completion step treats
            // the first path as the subtitle file.
            return Subtitles.Write(result.Segments.Cast<IReadOnlyList<TimedWord>>().ToList(), path,
                transcript);
        }, cts.Token).ContinueWith(t =>
        {
            var changed = false;
            string message;
            // Cancellation can show up in three ways: the task itself is canceled through its
            // token, an OperationCanceledException is thrown, or a TranscribeException reports
            // Cancelled. All three give the same message.
            if (t.IsCanceled || t.Exception?.InnerException is OperationCanceledException
                || t.Exception?.InnerException is TranscribeException { Problem: TranscribeProblem.Cancelled })
            {
                message = Priderel.Windows.Localization.Strings.L("Subtiitrite tegemine katkestati.");
            }
            else if (t.Exception?.InnerException is { } error)
            {
                message = Priderel.Windows.Localization.Strings.Lf("Subtiitreid ei õnnestunud teha: %@", TranscribeFailure(error));
            }
            else
            {
                var outputs = t.Result;
                // Counts as a media change even when no speech was found, because files were still
                // written.
                changed = true;
                // An empty or missing first output file means no speech was found. It is reported
                // as an empty file rather than as a failure.
                var hasSpeech = File.Exists(outputs[0]) && new FileInfo(outputs[0]).Length > 0;
                message = hasSpeech
                    ? Priderel.Windows.Localization.Strings.Lf("Subtiitrid valmis (%@). Failid on kaustas: %@", string.Join(", ", outputs.Select(static f => Path.GetExtension(f)))!, Path.GetDirectoryName(outputs[0]) ?? "")
                    : Priderel.Windows.Localization.Strings.Lf("Kõnet ei leitud. Fail „%@“ on tühi.", Path.GetFileName(outputs[0])!);
            }
            AppLog.Write("subtitles end " + path + ": " + (t.Exception?.InnerException?.ToString() ?? (t.IsCanceled ? "cancelled" : "ok")));
            // Removes the job before raising Changed, so listeners no longer see it. Removing the
            // tasks entry lets the same path be started again.
            OnUi(() => { Jobs.Remove(path); tasks.Remove(path); cts.Dispose(); Fire(); Report(message, changed); });
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Maps each known TranscribeProblem to its own message. Any other TranscribeException shows
    /// its Detail, and any other exception shows its Message.
    /// </summary>
    private static string TranscribeFailure(Exception e) => e is TranscribeException { Problem: TranscribeProblem.NoAudio }
        ? Priderel.Windows.Localization.Strings.L("Failis pole heli.")
        : e is TranscribeException { Problem: TranscribeProblem.ReadFailed } read
        ? Priderel.Windows.Localization.Strings.Lf("Heli lugemine ebaõnnestus: %@", read.Detail)
        : e is TranscribeException { Problem: TranscribeProblem.ModelMissing }
        ? Priderel.Windows.Localization.Strings.Lf("Keele „%@“ mudel pole veel alla laaditud.", "whisper small")
        : e is TranscribeException { Problem: TranscribeProblem.LibraryMissing } ? Priderel.Windows.Localization.Strings.L("Kõnetuvastus ei käivitunud selles arvutis: puudub Microsofti „Visual C++ Redistributable“ või protsessor ei sobi. Paigalda „Visual C++ Redistributable“ Microsofti lehelt (x64 või ARM64) ja proovi uuesti.") : (e is TranscribeException other ? other.Detail : e.Message);

    public static void Cancel(string path)
    {
        // Only signals cancellation. The job's completion step removes the entries and disposes
        // the token source.
        if (tasks.TryGetValue(path, out var cts)) cts.Cancel();
    }

    /// Burns the subtitle file into a copy of the video (see SubtitleBurn): this is the one
    /// route through which the words are visible in any player.
    public static void Embed(string path)
    {
        // Does nothing if a burn is already running for this path or if no subtitle source file is
        // found for the video.
        if (embedTasks.ContainsKey(path) || SubtitleEmbed.SubtitleSource(path) is not { } srt) return;

        var dest = SubtitleEmbed.Destination(path, Priderel.Windows.Localization.Strings.L("(subtiitritega)"));
        EmbedJobs[path] = 0;
        var cts = embedTasks[path] = new CancellationTokenSource();
        AppLog.Write($"subtitle burn start {path} with {srt} → {dest}");
        Fire();
        double shown = 0;
        _ = Task.Run(() => SubtitleBurn.Video(path, srt, dest, p =>
        {
            if (p - shown < 0.01 && p < 1) return;
            shown = p;
            OnUi(() => { if (EmbedJobs.ContainsKey(path)) { EmbedJobs[path] = p; Fire(); } });
        }, cts.Token, static s => AppLog.Write("subtitle burn: " + s)))
        .ContinueWith(t =>
        {
            // A faulted task has no result, so a null outcome stands for an unexpected exception
            // and gets the generic read/write message.
            var outcome = t.IsFaulted ? null : t.Result;
            string message;
            var changed = false;
            if (outcome is null)
            {
                message = Priderel.Windows.Localization.Strings.Lf("Subtiitreid ei õnnestunud videosse põimida: %@", Priderel.Windows.Localization.Strings.L("videofaili lugemisel või kirjutamisel tekkis viga. Originaal jäi puutumata."));
            }
            else if (outcome.Cancelled)
            {
                message = Priderel.Windows.Localization.Strings.L("Subtiitrite põimimine katkestati.");
            }
            else if (outcome.NoSubtitles)
            {
                message = Priderel.Windows.Localization.Strings.Lf("Subtiitreid ei õnnestunud videosse põimida: %@", Priderel.Windows.Localization.Strings.L("Subtiitrifaili (.srt) ei leitud."));
            }
            else if (outcome.NoVideo)
            {
                message = Priderel.Windows.Localization.Strings.Lf("Subtiitreid ei õnnestunud videosse põimida: %@", Priderel.Windows.Localization.Strings.L("Failis ei ole videorada."));
            }
            else if (outcome.Path is { } done)
            {
                changed = true;
                message = Priderel.Windows.Localization.Strings.Lf("Subtiitritega video on valmis: „%@“. Subtiitrid on videopilti põimitud, nii et need paistavad igas mängijas. Originaal jäi puutumata.", Path.GetFileName(done)!);
            }
            else
            {
                message = outcome.CheckFailed
                    ? Priderel.Windows.Localization.Strings.Lf("Subtiitreid ei õnnestunud videosse põimida: %@", Priderel.Windows.Localization.Strings.L("valmis koopia ei läbinud kontrolli, seepärast seda ei salvestatud. Originaal jäi puutumata."))
                    : Priderel.Windows.Localization.Strings.Lf("Subtiitreid ei õnnestunud videosse põimida: %@", Priderel.Windows.Localization.Strings.L("videofaili lugemisel või kirjutamisel tekkis viga. Originaal jäi puutumata."));
            }
            // Logs the first of these that is available: the output path, the error text,
            // "cancelled", or the exception text.
            AppLog.Write("subtitle burn end " + path + ": " + (outcome?.Path ?? outcome?.Error ?? (outcome?.Cancelled == true ? "cancelled" : t.Exception?.InnerException?.ToString())));
            OnUi(() => { EmbedJobs.Remove(path); embedTasks.Remove(path); cts.Dispose(); Fire(); Report(message, changed); });
        }, TaskScheduler.Default);
    }

    public static void CancelEmbed(string path)
    {
        if (embedTasks.TryGetValue(path, out var cts)) cts.Cancel();
    }

    /// <summary>
    /// Only signals every running job and the download to cancel. Each job's own completion step,
    /// queued on the dispatcher, removes its entries afterwards.
    /// </summary>
    public static void CancelAll()
    {
        foreach (var cts in tasks.Values.Concat(embedTasks.Values)) cts.Cancel();
        downloadCancel?.Cancel();
    }
}
