using NAudio.CoreAudioApi;
using Priderel.Core;

namespace Priderel.Windows.Audio;

/// <summary>The capture devices as <see cref="MicRanking"/> ranks them, and a short listen to one.</summary>
public static class MicDevices
{
    /// <summary>PKEY_Device_EnumeratorName: the bus the device hangs on ("USB", "BTHENUM", "HDAUDIO").</summary>
    static readonly PropertyKey EnumeratorName = new(new Guid("a45c254e-df1c-4efd-8020-67d146a850e0"), 24);
    /// <summary>PKEY_Device_ContainerId: one physical device, shared by its input and its output.</summary>
    static readonly PropertyKey ContainerId = new(new Guid("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"), 2);

    /// <summary>The active microphones; the default one is marked.</summary>
    public static IEnumerable<MicDeviceInfo> List()
    {
        using var devices = new MMDeviceEnumerator();
        var defaultId = devices.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
            ? devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console).ID : null;
        return devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .Select(d => new MicDeviceInfo(d.ID, d.FriendlyName, Read(d, EnumeratorName) ?? "", d.ID == defaultId, Read(d, ContainerId)))
            .ToList();
    }

    /// <summary>The container of the default output device, so a headset's own microphone can be told.</summary>
    public static string? OutputContainer()
    {
        using var devices = new MMDeviceEnumerator();
        return devices.HasDefaultAudioEndpoint(DataFlow.Render, Role.Console)
            ? Read(devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console), ContainerId) : null;
    }

    /// <summary>The loudest peak heard in that many seconds, in dB; null when the device does not open.</summary>
    public static double? Probe(string id, double seconds)
    {
        try
        {
            using var mic = WasapiSource.Microphone(id);
            float peak = 0;
            mic.Data += (samples, _) => { foreach (var v in samples) peak = Math.Max(peak, Math.Abs(v)); };
            mic.Start();
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            mic.Stop();
            return LevelMeter.Db(peak);
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    static string? Read(MMDevice device, PropertyKey key) =>
        device.Properties.Contains(key) ? device.Properties[key].Value?.ToString() : null;
}
