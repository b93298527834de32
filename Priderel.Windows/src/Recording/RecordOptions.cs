/*
 * Immutable settings for one recording: the first four members are required and every later one
 * has a default, so callers set only what they change.
 */
using Priderel.Core;
using Priderel.Windows.Capture;

namespace Priderel.Windows.Recording;

/// <summary>
/// FrameRate.Default and VideoResolutions.Default must be compile-time constants, because C# allows
/// only constants as parameter defaults.
/// </summary>
public sealed record RecordOptions(
    CaptureTarget Target,
    bool Microphone,
    bool SystemAudio,
    bool OnlyWindowAppAudio,
    int Fps = FrameRate.Default,
    VideoQuality Quality = VideoQuality.Normal,
    bool ShowCursor = true,
    CameraCapture? CameraFile = null,
    string CameraSuffix = "(camera)",
    TakePlan? Take = null,
    CameraCapture? CameraPicture = null,
    bool SoundOnly = false,
    bool CameraFileMic = false,
    string? MicDevice = null,
    bool SeparateTracks = false,
    string TracksSuffix = "(separate tracks)",
    VideoResolution Resolution = VideoResolutions.Default,
    double MicDelaySeconds = 0,
    string? ActivityMode = null,
    bool ClicksBaked = false,
    IReadOnlyList<uint>? AppPids = null);
