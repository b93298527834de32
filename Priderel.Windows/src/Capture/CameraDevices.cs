using Priderel.Core;

namespace Priderel.Windows.Capture;

/// <summary>A video camera, by its device id and display name.</summary>
public sealed record CameraDevice(string Id, string Name)
{
    /// <summary>
    /// Lists and combo boxes show the display name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>A camera failure, with its <see cref="Problem"/>.</summary>
public sealed class CameraException(CameraProblem problem, string detail) : Exception(detail)
{
    /// <summary>
    /// What went wrong, for callers to act on; the message carries the detail.
    /// </summary>
    public CameraProblem Problem { get; } = problem;
}

/// <summary>Why a camera did not open; anything else is OpenFailed.</summary>
public enum CameraProblem { NoPermission, Busy, NoPicture, OpenFailed }
