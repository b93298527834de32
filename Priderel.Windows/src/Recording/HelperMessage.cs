namespace Priderel.Windows.Recording;

/// <summary>
/// One line between the app and a take helper, either way. Kind says which; only that kind's
/// fields are set. Commands: open, start, pause, resume, stopcapture (At), stop, abort. Answers:
/// ready, failed, beat, problem, log, delivered.
/// </summary>
public sealed class HelperMessage
{
    public string Kind { get; set; } = "";
    /// <summary>A host time, 100-ns ticks of the performance counter.</summary>
    public long At { get; set; }

    // open
    public string Dir { get; set; } = "";
    public long Monitor { get; set; }
    public long Window { get; set; }
    /// <summary>Left, top, right, bottom in the monitor's pixels.</summary>
    public int[]? Area { get; set; }
    public bool Mic { get; set; }
    public bool All { get; set; }
    public uint[]? Pids { get; set; }
    public uint Exclude { get; set; }
    public string? MicDevice { get; set; }
    public string[]? Rest { get; set; }
    public int Fps { get; set; }
    public int Quality { get; set; }
    public bool Cursor { get; set; }
    public bool KeepTracks { get; set; }
    public int Resolution { get; set; }
    public int Parent { get; set; }
    /// <summary>Test hook: the helper ends itself after this many recorded seconds; 0 never.</summary>
    public double Seconds { get; set; }

    // ready
    public int Width { get; set; }
    public int Height { get; set; }
    public int OutWidth { get; set; }
    public int OutHeight { get; set; }
    public int Bitrate { get; set; }
    public string? Audio { get; set; }

    // failed, problem, log
    public string? Text { get; set; }

    // beat
    public float MicLevel { get; set; }
    public float SystemLevel { get; set; }
    /// <summary>Peak by source kind name; also sent with delivered.</summary>
    public Dictionary<string, float>? Peaks { get; set; }

    // stop
    public string Root { get; set; } = "";
    public string Name { get; set; } = "";
    public string TracksSuffix { get; set; } = "";

    // delivered (with Seconds)
    public string? Path { get; set; }
    public string? Error { get; set; }
    public string? Tracks { get; set; }
}
