using System.Text.Json;

namespace Priderel.Core;

/// <summary>
/// The app's settings, kept as JSON in <see cref="LibraryBackup.SettingsFile"/> in the app's folder.
/// A first start, or a file that cannot be read, gets the defaults below.
/// </summary>
public sealed class AppSettings
{
    /// <summary>The file Save writes; Load sets it.</summary>
    static string? file;

    public static AppSettings Load(string folder)
    {
        file = Path.Combine(folder, LibraryBackup.SettingsFile);
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllBytes(file)) ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <summary>Written to a temp file and moved over the old one, so a crash never leaves half a file.</summary>
    public void Save()
    {
        if (file == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file + ".tmp", JsonSerializer.SerializeToUtf8Bytes(this));
        File.Move(file + ".tmp", file, true);
    }

    // The panel
    public string? Language { get; set; }
    public string? Theme { get; set; }
    public bool PanelPinned { get; set; } = PanelPin.Default;
    public PanelPlacementStore? PanelPlacement { get; set; }
    public bool ShowInTaskbar { get; set; } = true;
    public bool ShowControlBar { get; set; } = true;
    public bool DurationInTray { get; set; }
    /// <summary>Null is the default combination, empty is none.</summary>
    public string? HotkeyRecord { get; set; }
    public string? HotkeyPause { get; set; }
    public string? HotkeyDraw { get; set; }

    // What is recorded
    public int Mode { get; set; }
    public int MonitorNumber { get; set; } = 1;
    public int[]? Area { get; set; }
    public int[]? AreaDisplaySize { get; set; }
    public bool RememberArea { get; set; } = true;
    public bool RememberSound { get; set; } = true;
    public bool Microphone { get; set; } = true;
    public string? MicDevice { get; set; }
    public bool SystemAudio { get; set; } = true;
    /// <summary>Empty means every app.</summary>
    public List<string> SystemAudioApps { get; set; } = [];
    public bool KeepSeparateTracks { get; set; }
    public int RecordCountdown { get; set; } = 3;
    public int? AutoStopMinutes { get; set; }
    public bool ActivityLog { get; set; } = true;

    // The video
    public int Fps { get; set; } = FrameRate.Default;
    public string? Quality { get; set; }
    public string? Resolution { get; set; }
    public bool ShowCursor { get; set; } = true;
    public string? SaveFolder { get; set; }
    public string? FilePrefix { get; set; }
    public string RecordingTitle { get; set; } = "";

    // The camera
    public string? CameraId { get; set; }
    public string? BubbleShape { get; set; }
    public string? BubbleSize { get; set; }
    public bool BubbleMirror { get; set; } = true;
    public bool CameraOffAtStop { get; set; } = true;
    public bool CameraFile { get; set; }
    public bool CameraFileMic { get; set; }
    /// <summary>Measured camera delay by camera id.</summary>
    public Dictionary<string, CameraDelay> CameraLatency { get; set; } = [];

    // On-screen tools
    public bool ShowClicks { get; set; }
    public bool ShowKeys { get; set; }
    public bool DrawingBar { get; set; }
    public int DrawColor { get; set; }

    // Pictures and series
    public string? PictureFormat { get; set; }
    public string PictureTitle { get; set; } = "";
    public int PictureDelay { get; set; }
    public int PictureCustomDelay { get; set; } = Core.PictureDelay.DefaultCustom;
    public bool PictureMarkup { get; set; }
    public bool ShutterSound { get; set; } = true;
    public bool SeriesOn { get; set; }
    public int SeriesInterval { get; set; } = 10;
    public int SeriesStop { get; set; }
    public int SeriesCount { get; set; } = 100;
    public int SeriesMinutes { get; set; } = 60;
    public bool SeriesKeepAwake { get; set; } = true;

    // Schedule and subtitles
    public double ScheduleLead { get; set; } = ScheduleOpen.DefaultLead;
    public bool ScheduleRecordWindow { get; set; } = true;
    public string? SubtitleLanguage { get; set; }
    public bool SubtitleTranscript { get; set; }
}

/// <summary>A camera's measured delay behind the sound, and how it was measured.</summary>
public sealed record CameraDelay(double Ms, string Method);
