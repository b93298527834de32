using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Priderel.Windows.Audio;

/// <summary>What a source hears; its name travels in the take helper's messages.</summary>
public enum AudioSourceKind { Microphone, SystemAudio, AppAudio }

/// <summary>
/// One WASAPI capture: a microphone, the speakers' loopback or one app's sound (process loopback,
/// Windows 10 2004 and later). Every packet comes as 48 kHz interleaved stereo float with its host
/// time in 100-ns ticks of the performance counter, the clock <see cref="Native.HostClock"/> reads.
/// </summary>
public sealed class WasapiSource : IDisposable
{
    static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    readonly WasapiRecorder? recorder;

    WasapiSource(AudioSourceKind kind, WasapiRecorder? recorder)
    {
        Kind = kind;
        this.recorder = recorder;
        if (recorder is null) return;
        recorder.DataAvailable += OnData;
        recorder.RecordingStopped += (_, e) => { if (e.Exception is { } ex) Failed?.Invoke(ex); };
    }

    public AudioSourceKind Kind { get; }
    /// <summary>The samples and the host time of the packet's first one.</summary>
    public event Action<float[], long>? Data;
    /// <summary>The capture ended by itself, a device unplugged for one.</summary>
    public event Action<Exception>? Failed;

    /// <summary>The microphone with this endpoint id; null is the default one.</summary>
    public static WasapiSource Microphone(string? deviceId)
    {
        var builder = new WasapiRecorderBuilder().WithFormat(Format);
        if (deviceId is not null)
        {
            using var devices = new MMDeviceEnumerator();
            builder = builder.WithDevice(devices.GetDevice(deviceId));
        }
        return new(AudioSourceKind.Microphone, builder.Build());
    }

    /// <summary>Everything the default output device plays.</summary>
    public static WasapiSource SystemAudio() =>
        new(AudioSourceKind.SystemAudio, new WasapiRecorderBuilder().WithLoopbackCapture().WithFormat(Format).Build());

    /// <summary>
    /// The sound of one process and its children (includeTree), or of everything but them: the
    /// latter is the computer's sound less one app.
    /// </summary>
    public static async Task<WasapiSource> AppAudioAsync(uint pid, bool includeTree) =>
        new(includeTree ? AudioSourceKind.AppAudio : AudioSourceKind.SystemAudio, await new WasapiRecorderBuilder()
            .WithProcessLoopback(pid, includeTree ? ProcessLoopbackMode.IncludeTargetProcessTree : ProcessLoopbackMode.ExcludeTargetProcessTree)
            .WithFormat(Format).BuildAsync().ConfigureAwait(false));

    /// <summary>A source that sends nothing, so its track holds silence.</summary>
    public static WasapiSource Silence(AudioSourceKind kind) => new(kind, null);

    public void Start() => recorder?.StartRecording();

    public void Stop() => recorder?.StopRecording();

    public void Dispose() => recorder?.Dispose();

    void OnData(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        var samples = MemoryMarshal.Cast<byte, float>(buffer).ToArray();
        // A packet the engine marks silent carries no meaningful values.
        if (flags.HasFlag(AudioClientBufferFlags.Silent)) Array.Clear(samples);
        Data?.Invoke(samples, qpcPosition);
    }
}
