using Priderel.Core;
using Priderel.Windows.Audio;

namespace Priderel.Windows.Recording;

/// <summary>
/// One file of a take as the engine drives it, recorded in this process or in a helper process:
/// started, paused, stopped and delivered on the shared clock.
/// </summary>
public interface ITakeRecorder : IDisposable
{
    /// <summary>The session folder its parts go to.</summary>
    string Dir { get; }
    int Width { get; }
    int Height { get; }
    int OutputWidth { get; }
    int OutputHeight { get; }
    int VideoBitrate { get; }
    string AudioDescription { get; }
    /// <summary>Recorded seconds when its recorder was lost; null while it records.</summary>
    double? LostAt { get; }
    event Action<string>? Problem;
    IReadOnlyDictionary<AudioSourceKind, float> SourcePeaks { get; }
    (float mic, float system) Levels();
    void Start(long origin);
    void Pause(long t);
    void Resume(long t);
    void Pump(long host);
    void StopCapture();
    void StopAudio();
    void Stop(long cut);
    StopDelivery.Result Deliver(string saveRoot, string fileName, bool soundOnly = false,
        string tracksSuffix = "(separate tracks)");
}
