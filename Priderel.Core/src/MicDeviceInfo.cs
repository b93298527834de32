namespace Priderel.Core;

/// <summary>A capture device: its id, name, enumerator, whether it is the default, and its container.</summary>
public sealed record MicDeviceInfo(string Id, string Name, string Enumerator, bool IsDefault, string? Container = null);
