namespace Priderel.Core;

/// <summary>What a take failed on, as the panel tells it.</summary>
public enum SystemErrorKind { Other, WindowLost, PolicyBlocked, SessionContinues, EncoderDead, MicLost, DiskFull, FolderClosed }

/// <summary>Sorts an error a take failed with by its HRESULT and exception type.</summary>
public static class SystemErrorText
{
    public static SystemErrorKind Classify(int hresult, string typeName, bool windowMode) => (uint)hresult switch
    {
        _ when typeName is "UnauthorizedAccessException" or "DirectoryNotFoundException" => SystemErrorKind.FolderClosed,
        0x80070070 or 0x80070027 => SystemErrorKind.DiskFull,                                   // disk full
        0x80070005 => SystemErrorKind.PolicyBlocked,                                            // E_ACCESSDENIED: capture, camera or microphone not allowed
        0x887A0005 or 0x887A0006 or 0x887A0007 => SystemErrorKind.SessionContinues,            // DXGI device removed, hung or reset
        var h when h >> 16 == 0xC00D => SystemErrorKind.EncoderDead,                            // Media Foundation
        var h when h >> 16 == 0x8889 || h == 0x80070490 => SystemErrorKind.MicLost,             // AUDCLNT_E_*, device not found
        0x80070057 or 0x80070578 or 0x80000013 when windowMode => SystemErrorKind.WindowLost,  // bad argument, bad window handle, item closed
        _ => SystemErrorKind.Other
    };
}
