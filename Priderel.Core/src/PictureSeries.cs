using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Priderel.Core;

/// <summary>When a series stops by itself; the panel's list is in this order.</summary>
public enum SeriesStop { Never, Count, Minutes }

/// <summary>Why a series ended; the series file stores it (SeriesRecord.RawValue).</summary>
public enum SeriesEnd { User, DiskFull, WindowGone, NoPermission, FolderGone, Minutes, Failures, Count }

public enum SeriesCaptureFailure { WindowGone, NoPermission, ScreenLocked, WindowMinimised }

public sealed record SeriesPlan
{
    public static Int32 ClampInterval(Int32 s) => Math.Min(IntervalMax, Math.Max(IntervalMin, s));

    public const Int32 IntervalMin = 1, IntervalMax = 3600;

    /// <summary>Values out of range are clamped.</summary>
    public SeriesPlan(Int32 interval, SeriesStop stop = SeriesStop.Never, Int32 count = 100, Int32 minutes = 60)
    {
        this.Interval = SeriesPlan.ClampInterval(interval);
        this.Stop = stop;
        this.Count = SeriesPlan.ClampCount(count);
        this.Minutes = SeriesPlan.ClampMinutes(minutes);
    }

    public static Int32 ClampCount(Int32 n) => Math.Min(99999, Math.Max(1, n));

    public static Int32 ClampMinutes(Int32 m) => Math.Min(10080, Math.Max(1, m));

    public static readonly Int32[] QuickChoices = { 5, 10, 30, 60 };

    public Int32 Interval { get; }

    public SeriesStop Stop { get; }

    public Int32 Count { get; }

    /// <summary>The interval slot that elapsed seconds fall in; a small margin keeps floating error from slipping a slot.</summary>
    public Int32 Slot(Double elapsed) => Math.Max(0, (Int32)((elapsed + 1e-6) / this.Interval));

    public Double TimeOf(Int32 slot) => slot * (Double)this.Interval;

    public Int32 Minutes { get; }

    /// <summary>Seconds when the stop is minutes, else null; this is how a running plan knows when it ends.</summary>
    public Double? EndSeconds => this.Stop is SeriesStop.Minutes ? this.Minutes * 60d : null;

    /// <summary>"45 s", "10 min" or "1 h 5 min": written out, so ten seconds and ten minutes cannot be read wrong.</summary>
    public static String Duration(Int32 s) => s switch
    {
        < 60 => $"{s} s",
        < SeriesPlan.IntervalMax when s % 60 is 0 => $"{s / 60} min",
        < SeriesPlan.IntervalMax => $"{s / 60} min {s % 60} s",
        _ when s % SeriesPlan.IntervalMax / 60 is 0 => $"{s / SeriesPlan.IntervalMax} h",
        _ => $"{s / SeriesPlan.IntervalMax} h {s % SeriesPlan.IntervalMax / 60} min",
    };
}

public sealed class SeriesCaptureException : Exception
{
    public SeriesCaptureException(SeriesCaptureFailure kind, String message) : base(message) => this.Kind = kind;

    public SeriesCaptureFailure Kind { get; }
}

/// <summary>Written next to the pictures while a series runs and when it ends, so its amount is a fact on disk rather than a thing remembered; the folder stays self-describing without the app.</summary>
public sealed class SeriesRecord
{
    public const String FileName = ".series.json";

    [JsonPropertyName("v")]
    public Int32 V { get; set; } = 1;

    [JsonPropertyName("started")]
    public DateTimeOffset Started { get; set; }

    [JsonPropertyName("ended")]
    public DateTimeOffset? Ended { get; set; }

    [JsonPropertyName("interval")]
    public Int32 Interval { get; set; }

    [JsonPropertyName("saved")]
    public Int32 Saved { get; set; }

    [JsonPropertyName("skipped")]
    public Int32 Skipped { get; set; }

    [JsonPropertyName("failed")]
    public Int32 Failed { get; set; }

    /// <summary>Null while the run is still going, so a crashed app leaves a visibly unfinished record.</summary>
    [JsonPropertyName("end")]
    public String? End { get; set; }

    public static String RawValue(SeriesEnd e) => e switch
    {
        SeriesEnd.DiskFull => "diskFull",
        SeriesEnd.WindowGone => "windowGone",
        SeriesEnd.NoPermission => "noPermission",
        SeriesEnd.FolderGone => "folderGone",
        _ => e.ToString().ToLowerInvariant(),
    };
}

public static class SeriesWriter
{
    /// <summary>
    /// The index is padded to three digits, or four above 999: "Trip — 007.png", then "Trip —
    /// 1000.png".
    /// </summary>
    public static String FileName(String folder, Int32 index, String ext) =>
        $"{folder} — {index.ToString(index > 999 ? "0000" : "000", CultureInfo.InvariantCulture)}.{ext}";

    /// <summary>First name that does not already exist, and taken there and then (creates the folder), so two series starting the same second cannot meet on one name.</summary>
    public static String MakeFolder(String root, String name)
    {
        Directory.CreateDirectory(root);
        // Tries name, then "name 2" up to "name 999". After that it throws.
        for (Int32 n = 1; n < 1000; n++)
        {
            String candidate = Path.Combine(root, n is 1 ? name : $"{name} {n}");
            if (Directory.Exists(candidate) || File.Exists(candidate))
            {
                continue;
            }
            Directory.CreateDirectory(candidate);
            try
            {
                using FileStream _ = new FileStream(
                    Path.Combine(candidate, SeriesRecord.FileName), FileMode.CreateNew, FileAccess.Write);
                return candidate;
            }
            catch(IOException) when (File.Exists(Path.Combine(candidate, SeriesRecord.FileName)))
            {
                continue;
            }
        }
        throw new IOException("no free folder name for the picture series");
    }

    /// <summary>Written under a hidden dot name, then renamed, so nothing ever sees a half file.</summary>
    public static Int64 Write(Byte[] bytes, String path)
    {
        // The partial file sits in the target's folder, so the move is a rename within one volume.
        String partial = Path.Combine(Path.GetDirectoryName(path)!, "." + Path.GetFileName(path) + ".partial");
        using (FileStream stream = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
        try
        {
            // A leading dot hides files only on Unix-like systems, so Windows needs the attribute
            // set.
            if (OperatingSystem.IsWindows())
            {
                File.SetAttributes(partial, File.GetAttributes(partial) | FileAttributes.Hidden);
            }
            // An existing picture is never overwritten; the move throws instead.
            File.Move(partial, path, false);
            if (OperatingSystem.IsWindows())
            {
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.Hidden);
            }
        }
        catch
        {
            // The partial file is removed on failure and the original error is rethrown.
            try { File.Delete(partial); } catch(IOException) { }
            throw;
        }
        // The byte count feeds the size median in the free-space check.
        return bytes.Length;
    }
}

/// <summary>Repeated picture captures into one timestamped folder: plan ticks, skip arithmetic, disk watchdog and file writing are here; the capture and the free-space lookup come in by closure.</summary>
public sealed class PictureSeries
{
    private readonly Func<Double> clock;
    private readonly Func<String, Int64?> freeBytes;

    public PictureSeries(Func<Double> clock, Func<String, Int64?> freeBytes)
    {
        this.clock = clock;
        this.freeBytes = freeBytes;
        // Placeholder plan until Start supplies the real one.
        this.Plan = new SeriesPlan(10, SeriesStop.Never, 100, 60);
    }

    public const Int32 FailuresToStop = 5;

    public const Int64 MinFreeBytes = 1_000_000_000;

    public Phase State { get; private set; }

    public SeriesEnd? EndReason { get; private set; }

    public Int32 Saved { get; private set; }

    public Int32 Skipped { get; private set; }

    public Int32 Failed { get; private set; }

    public Boolean Busy { get; private set; }

    public Double? NextIn { get; private set; }

    public String? Folder { get; private set; }

    public SeriesPlan Plan { get; private set; }

    public Boolean IsRunning => this.State is Phase.Running;

    /// <summary>The capture for each picture; null until a series starts.</summary>
    private Func<Task<Byte[]>>? capture;

    private String ext = "png";

    private DateTimeOffset startedAt;

    private Double startClock;

    private Int32 nextSlot;

    private Int32 consecutiveFailures;

    /// <summary>Saved picture sizes, newest last; their median sizes the free-space check.</summary>
    private readonly List<Int64> sizes = new List<Int64>();

    public event Action<SeriesEnd, String, Int32>? Ended;

    public event Action<String>? PictureSaved;

    public void Start(SeriesPlan plan, String root, String folderName, Func<Task<Byte[]>> capture, String extension = "png")
    {
        if (this.IsRunning)
        {
            return;
        }
        // The folder is made first. If that throws, nothing else changes and the series does not
        // start.
        this.Folder = SeriesWriter.MakeFolder(root, folderName);
        this.Plan = plan;
        this.ext = extension;
        this.capture = capture;
        this.Saved = this.Skipped = this.Failed = this.nextSlot = this.consecutiveFailures = 0;
        this.sizes.Clear();
        this.Busy = false;
        this.EndReason = null;
        this.startedAt = DateTimeOffset.Now;
        this.startClock = this.clock();
        this.State = Phase.Running;
        // The record is written at once with End null, so a crash leaves an unfinished record.
        this.WriteRecord(null);
    }

    public void Stop(SeriesEnd why = SeriesEnd.User)
    {
        if (!this.IsRunning)
        {
            return;
        }
        // Ended is set before the record and event, so a handler that calls Stop or TickAsync
        // finds the series over.
        this.State = Phase.Ended;
        this.EndReason = why;
        this.NextIn = null;
        this.WriteRecord(why);
        this.Ended?.Invoke(why, this.Folder!, this.Saved);
    }

    /// <summary>Catches up to the clock: no-op while busy, skips the slots just passed, takes at most one picture; run again on save (back-to-back slot) or on the host's pulse.</summary>
    public async Task TickAsync()
    {
        if (!this.IsRunning)
        {
            return;
        }
        Double elapsed = this.clock() - this.startClock;
        // The time limit is checked before Busy, so a series ends on time even mid-capture.
        // Finished then sees it stopped and counts nothing.
        if (this.Plan.EndSeconds is Double end && elapsed >= end)
        {
            this.Stop(SeriesEnd.Minutes);
            return;
        }
        Int32 slot = this.Plan.Slot(elapsed);
        // Captures never overlap. Slots that pass during one are counted as skipped on the next
        // tick.
        if (this.Busy)
        {
            this.NextIn = null;
            return;
        }
        if (slot < this.nextSlot)
        {
            this.NextIn = Math.Max(0, this.Plan.TimeOf(this.nextSlot) - elapsed);
            return;
        }
        // Interval 10, nextSlot 2, elapsed 47: slot 4, so slots 2 and 3 are skipped, slot 4 is
        // taken, and nextSlot becomes 5.
        if (slot > this.nextSlot)
        {
            this.Skipped += slot - this.nextSlot;
        }
        this.nextSlot = slot + 1;
        if (this.Folder is not { } folder || this.capture is null)
        {
            return;
        }
        // Upper median of the last 50 sizes at most.
        Int64 median = this.sizes.Count is 0
            ? 0
            : this.sizes.Order().ElementAt(this.sizes.Count / 2);
        // Needs the larger of 1 GB and 50 times the median: a 30 MB median needs 1.5 GB. An
        // unknown free space skips the check.
        if (this.freeBytes(folder) is Int64 free && free < Math.Max(PictureSeries.MinFreeBytes, median * 50))
        {
            this.Stop(SeriesEnd.DiskFull);
            return;
        }
        this.Busy = true;
        this.NextIn = null;
        // Numbered from Saved, so skips and failures leave no gaps. A failed number is reused.
        String path = Path.Combine(folder, SeriesWriter.FileName(Path.GetFileName(folder), this.Saved + 1, this.ext));
        Exception? error = null;
        Int64 size = 0;
        try
        {
            Byte[] bytes = await this.capture();
            size = await Task.Run(() => SeriesWriter.Write(bytes, path));
        }
        catch(Exception e) when(e is not OutOfMemoryException)
        {
            error = e;
        }
        await this.Finished(path, size, error);
    }

    /// <summary>One tick's outcome, then a back-to-back tick: the whole slowdown is this picture's own time, never added to the interval.</summary>
    private async Task Finished(String path, Int64 size, Exception? error)
    {
        // Busy is cleared even when the series stopped during the capture.
        this.Busy = false;
        if (!this.IsRunning)
        {
            return;
        }
        if (error is not null)
        {
            switch((error as SeriesCaptureException)?.Kind)
            {
                case SeriesCaptureFailure.WindowGone:
                    this.Stop(SeriesEnd.WindowGone);
                    return;
                case SeriesCaptureFailure.NoPermission:
                    this.Stop(SeriesEnd.NoPermission);
                    return;
                // A locked screen counts as skipped, leaves the failure streak as it was, and
                // waits for the host's pulse instead of retrying at once.
                case SeriesCaptureFailure.ScreenLocked:
                    this.Skipped++;
                    return;
                default:
                    // When the folder itself is gone, retrying cannot help.
                    if (!Directory.Exists(Path.GetDirectoryName(path)))
                    {
                        this.Stop(SeriesEnd.FolderGone);
                        return;
                    }
                    this.Failed++;
                    // Five failures in a row end the series. Any save resets the streak.
                    if (++this.consecutiveFailures >= PictureSeries.FailuresToStop)
                    {
                        this.Stop(SeriesEnd.Failures);
                        return;
                    }
                    break;
            }
        }
        else
        {
            this.consecutiveFailures = 0;
            this.Saved++;
            this.sizes.Add(size);
            // Only the newest 50 sizes are kept, so the median follows recent pictures.
            if (this.sizes.Count > 50)
            {
                this.sizes.RemoveAt(0);
            }
            this.PictureSaved?.Invoke(path);
            // The record on disk is refreshed every tenth picture; counts in between live only in
            // memory until then.
            if (this.Saved % 10 is 0)
            {
                this.WriteRecord(null);
            }
            if (this.Plan.Stop is SeriesStop.Count && this.Saved >= this.Plan.Count)
            {
                this.Stop(SeriesEnd.Count);
                return;
            }
        }
        // Catches up at once if the next slot passed during this picture.
        await this.TickAsync();
    }

    private void WriteRecord(SeriesEnd? end)
    {
        if (this.Folder is null)
        {
            return;
        }
        SeriesRecord record = new SeriesRecord
        {
            Started = this.startedAt,
            Ended = end is null ? null : DateTimeOffset.Now,
            Interval = this.Plan.Interval,
            Saved = this.Saved,
            Skipped = this.Skipped,
            Failed = this.Failed,
            End = end is SeriesEnd reason ? SeriesRecord.RawValue(reason) : null,
        };
        try
        {
            String file = Path.Combine(this.Folder, SeriesRecord.FileName);
            String partial = file + ".tmp";
            File.WriteAllText(partial, JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }));
            // On Windows the old record is hidden. Its attributes are cleared before it is
            // replaced, and the new file is hidden after.
            if (File.Exists(file) && OperatingSystem.IsWindows())
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            File.Move(partial, file, true);
            if (OperatingSystem.IsWindows())
            {
                File.SetAttributes(file, FileAttributes.Hidden);
            }
        }
        catch(Exception e) when(e is IOException or UnauthorizedAccessException)
        {
        }
    }

    public enum Phase
    {
        Idle,
        Running,
        Ended,
    }
}
