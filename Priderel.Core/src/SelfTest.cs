namespace Priderel.Core;

/// <summary>
/// The test's ledger: one record, written continuously while the tests run.
/// </summary>
public sealed class SelfTestReport
{
    /// <summary>
    /// The mode written into the report.
    /// </summary>
    public string Mode { get; }

    /// <summary>
    /// Gets the Ok. True only when Conclude found a passing run.
    /// </summary>
    /// <value>
    /// False while the test is still running, if any step or check failed, if a
    /// fatal exception was recorded, and when the run was aborted. Conclude is
    /// what sets the verdict.
    /// </value>
    public bool Ok { get; private set; }

    /// <summary>
    /// Gets the Finished. True once the verdict is real.
    /// </summary>
    /// <value>
    /// False until Conclude runs without an abort reason.
    /// </value>
    public bool Finished { get; private set; }

    /// <summary>
    /// The test's own one-line reading of the report.
    /// </summary>
    /// <value>"PASS", or the failing names, or why the run was cut short.</value>
    public string Verdict { get; private set; }

    /// <summary>
    /// Gets the StartedUtc.
    /// </summary>
    /// <value>The start of the report in UTC, in ISO format.</value>
    public string StartedUtc { get; }

    /// <summary>
    /// Gets the FinishedUtc.
    /// </summary>
    /// <value>The end of the report in UTC, in ISO format.</value>
    public string FinishedUtc { get; private set; }

    /// <summary>
    /// The section the runner had entered last - if the report is still there
    /// after the process exits, this is what location it was in.
    /// </summary>
    /// <value>The name of the current step, or null when none was open.</value>
    public string CurrentStep { get; private set; }

    /// <summary>
    /// Labeled string fields, sorted by key.
    /// </summary>
    public SortedDictionary<string, string> Info { get; }

    /// <summary>
    /// Timings that belong beside a check without being one: when something
    /// changes, the caller that sees the cause reports it together with a
    /// number another caller can compare against.
    /// </summary>
    /// <remarks>
    /// Values land in the JSON as real numbers, not strings, and read back
    /// through ReadNumber.
    /// </remarks>
    public SortedDictionary<string, double> Numbers { get; }

    /// <summary>
    /// Gets the Checks.
    /// </summary>
    /// <value>Every pass/fail decision, required or not, under its own name.</value>
    public List<SelfTestCheck> Checks { get; }
    /// <summary>
    /// Gets the Steps.
    /// </summary>
    /// <value>Progress markers the test owns.</value>
    public List<SelfTestStep> Steps { get; }

    /// <summary>
    /// Gets the Warnings.
    /// </summary>
    /// <value>Non-blocking anomalies a reader should see without failing the run.</value>
    public List<string> Warnings { get; }

    /// <summary>
    /// Every exception recorded, with aggregate and inner exceptions flattened.
    /// </summary>
    /// <value>Type, message, HResult, and stack for each captured failure.</value>
    public List<SelfTestError> Exceptions { get; }

    /// <summary>
    /// One lock around every instance method below.
    /// </summary>
    private readonly System.Threading.Lock gate = new();

    /// <summary>
    /// Always 24 characters with millisecond precision and a literal Z. The invariant culture keeps
    /// digits and separators independent of the machine's locale.
    /// </summary>
    static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    public SelfTestReport(string mode)
    {
        Mode = mode;
        // A report saved before Conclude still carries this text, so a reader never mistakes an
        // unfinished run for a verdict.
        Verdict = "started, not finished";
        StartedUtc = Now();
        // Ordinal keys give the same JSON order on every machine, whatever its culture.
        Info = new SortedDictionary<string, string>(StringComparer.Ordinal);
        Numbers = new SortedDictionary<string, double>(StringComparer.Ordinal);
        Checks = new List<SelfTestCheck>();
        Steps = new List<SelfTestStep>();
        Warnings = new List<string>();
        Exceptions = new List<SelfTestError>();
    }

    /// <summary>
    /// Sets a labeled report
    /// field.
    /// </summary>
    /// <remarks>
    /// The key is the report's contract with whoever reads it; choose
    /// names that stay stable between releases.
    /// </remarks>
    public void SetInfo(string key, string value)
    {
        lock (gate)
        {
            // Null is stored as an empty string so the field stays a JSON string. ReadInfo returns
            // null for any other kind.
            Info[key] = value ?? "";
        }
    }

    /// <summary>
    /// Sets a numeric report
    /// field that a caller will later recompute and compare against.
    /// </summary>
    public void SetNumber(string key, double value)
    {
        lock (gate)
        {
            // The last value for a key wins. NaN and infinities serialize as strings under the
            // named-literal option, so ReadNumber returns null for them.
            Numbers[key] = value;
        }
    }

    /// <summary>
    /// Records a non-blocking anomaly that belongs in the report.
    /// </summary>
    public void Warn(string text)
    {
        lock (gate)
        {
            Warnings.Add(text);
        }
    }

    /// <summary>
    /// Bulk add from a sub-test
    /// that created its checks directly.
    /// </summary>
    public void AddChecks(params IEnumerable<SelfTestCheck> checks)
    {
        lock (gate)
        {
            // The sequence is enumerated inside the lock. A null argument throws before anything
            // is added.
            Checks.AddRange(checks);
        }
    }

    /// <summary>
    /// Opens a test section so an exception
    /// leaves a note about where it happened.
    /// </summary>
    public void BeginStep(string name)
    {
        lock (gate)
        {
            // Only the name is kept, and nothing is added to Steps until EndStep. A second
            // BeginStep replaces the first.
            CurrentStep = name;
        }
    }

    /// <summary>
    /// Closes the current test section with its result.
    /// </summary>
    /// <remarks>
    /// Failed sections should carry enough detail to tell whether the issue
    /// is missing data, a setup problem, or an actual product regression.
    /// </remarks>
    public void EndStep(string name, bool ok, double seconds, string detail)
    {
        lock (gate)
        {
            // The name need not match CurrentStep, which is cleared either way. Seconds are
            // rounded to milliseconds, e.g. 1.23456 becomes 1.235.
            Steps.Add(new SelfTestStep(name, ok, Math.Round(seconds, 3), detail));
            CurrentStep = null;
        }
    }

    /// <summary>
    /// Records an exception, flattening any aggregate exceptions it contains.
    /// </summary>
    /// <remarks>
    /// Keeps the original type, stack, and failing step for each exception.
    /// </remarks>
    public void AddException(string step, Exception e, bool fatal = true)
    {
        lock (gate)
        {
            // Every flattened exception gets the same step and fatal flag. HResult prints as eight
            // hex digits in two's complement, so -1 becomes 0xFFFFFFFF.
            foreach (var x in Flatten(e))
                Exceptions.Add(new SelfTestError(step, fatal, x.GetType().FullName ?? x.GetType().Name, x.Message,
                    "0x" + x.HResult.ToString("X8", System.Globalization.CultureInfo.InvariantCulture), x.StackTrace ?? "(no stack)"));
        }
    }

    /// <summary>
    /// Lets the run go on without a step: a failed step with this name is
    /// marked as passed with its detail prefixed, and every exception
    /// recorded under it becomes nonfatal.
    /// </summary>
    public void Forgive(string step)
    {
        lock (gate)
        {
            // Only entries already recorded change. A later failed EndStep or exception under the
            // same name keeps its failure, and a step already passing is never prefixed twice.
            for (var i = 0; i < Steps.Count; i++)
                if (Steps[i].Name == step && !Steps[i].Ok)
                    Steps[i] = Steps[i] with { Ok = true, Detail = "FAILED, the run went on without it: " + Steps[i].Detail };
            for (var i = 0; i < Exceptions.Count; i++)
                if (Exceptions[i].Step == step)
                    Exceptions[i] = Exceptions[i] with { Fatal = false };
        }
    }

    static IEnumerable<Exception> Flatten(Exception e)
    {
        // Aggregates themselves are not recorded, only their leaves. Other exceptions come outer
        // first, then each inner one in turn.
        if (e is AggregateException ae) { foreach (var x in ae.InnerExceptions) foreach (var y in Flatten(x)) yield return y; }
        else
        {
            yield return e;
            if (e.InnerException is { } inner) foreach (var x in Flatten(inner)) yield return x;
        }
    }

    /// <summary>
    /// Gives a required software-test run its final verdict.
    /// </summary>
    /// <remarks>
    /// A run passes only when it was not aborted, no step failed, no fatal
    /// exception was recorded, at least one check was reached and every
    /// required check passed. Otherwise the verdict names what failed.
    /// </remarks>
    public bool Conclude(string abort = null)
    {
        lock (gate)
        {
            var missing = Checks.Where(c => c.Required && !c.Ok).Select(c => c.Name).ToList();
            var badSteps = Steps.Where(s => !s.Ok).Select(s => s.Name).ToList();
            var fatal = Exceptions.Where(x => x.Fatal).ToList();
            // Failed checks that are not required never affect the result, and a run with no
            // checks at all cannot pass.
            Ok = abort == null && fatal.Count == 0 && badSteps.Count == 0 && Checks.Count > 0 && missing.Count == 0;
            // Finished is true for FAIL as well; only an abort leaves it false.
            Finished = abort == null;
            FinishedUtc = Now();
            // The FAIL text lists failed steps, failed required checks, the fatal count with only
            // the first exception, and a no-checks note, in that order, skipping empty parts.
            Verdict = abort != null ? "ABORTED: " + abort
                : Ok ? "PASS"
                : "FAIL: " + string.Join("; ", new[]{ badSteps.Count > 0 ? "steps " + string.Join(", ", badSteps) : null,
                    missing.Count > 0 ? "checks " + string.Join(", ", missing) : null,
                    fatal.Count > 0 ? $"{fatal.Count} exception(s), first: {fatal[0].Type}: {fatal[0].Message}" : null,
                    Checks.Count == 0 ? "no check was reached" : null }.Where(x => x != null));
            return Ok;
        }
    }

    /// <summary>
    /// CamelCase gives the "numbers" and "info" names the readers look up but leaves dictionary
    /// keys as given. Relaxed escaping keeps non-ASCII text readable.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Serializes the current report state for persistence or an automated runner.
    /// </summary>
    /// <remarks>
    /// A runner can claim PASS only when finished is true and ok is true.
    /// </remarks>
    public string ToJson()
    {
        lock (gate)
        {
            // Serializing under the lock keeps the lists from changing mid-write.
            return System.Text.Json.JsonSerializer.Serialize(this, Json);
        }
    }

    /// <summary>
    /// Atomically replaces the report file. Returns false
    /// if the report cannot be written: reporting is never allowed to end a run.
    /// </summary>
    /// <remarks>
    /// Writes through a temporary file and a replace; only when that fails
    /// is the report written directly to its visible name.
    /// </remarks>
    public bool Save(string path)
    {
        lock (gate)
        {
            byte[] bytes;
            // Serializing before touching any file leaves an existing report intact when
            // serialization fails.
            try { bytes = System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(this, Json)); }
            catch (Exception e) when (e is NotSupportedException or System.Text.Json.JsonException or InvalidOperationException)
            { return false; }

            // The temporary file sits beside the target, so the move stays within one directory.
            var tmp = path + ".tmp";
            try
            {
                using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes);
                    // Flushing to disk before the move keeps the renamed file from pointing at
                    // unwritten data.
                    stream.Flush(flushToDisk: true);
                }
                File.Move(tmp, path, overwrite: true);
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // This direct write replaces the file in place, so a concurrent reader can see it
                // half-written; the readers return null when that content does not parse.
                try { File.WriteAllBytes(path, bytes); return true; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { return false; }
            }
        }
    }

    /// <summary>
    /// The whole file is read and parsed with default options, so comments or trailing commas make
    /// parsing fail.
    /// </summary>
    static System.Text.Json.JsonDocument ReadReport(string jsonPath)
        => System.Text.Json.JsonDocument.Parse(File.ReadAllText(jsonPath, System.Text.Encoding.UTF8), default(System.Text.Json.JsonDocumentOptions));

    /// <summary>Reads one numeric field back out of a saved report - how a harness compares two runs without holding either in memory.</summary>
    public static double? ReadNumber(string jsonPath, string key)
    {
        try
        {
            using var doc = ReadReport(jsonPath);
            var root = doc.RootElement;
            // Null when either property is missing or the value is not a JSON number.
            return root.TryGetProperty("numbers", out var numbers) && numbers.TryGetProperty(key, out var n)
                && n.ValueKind == System.Text.Json.JsonValueKind.Number ? n.GetDouble() : (double?)null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Reads a labeled string back out of a saved report.
    /// </summary>
    public static string ReadInfo(string jsonPath, string key)
    {
        try
        {
            using var doc = ReadReport(jsonPath);
            var root = doc.RootElement;
            return root.TryGetProperty("info", out var info) && info.TryGetProperty(key, out var v)
                && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
    }
}

/// <summary>
/// One failure the test can name: kept next to the report so a run that
/// continued past it still says where it happened, whether it was fatal,
/// and with which words.
/// </summary>
public sealed record SelfTestError(string Step, bool Fatal, string Type, string Message, string HResult, string Stack);
