using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Priderel.Windows.SelfTest;

/// <summary>A quiet 440 Hz tone out the default playback endpoint through NAudio's WasapiOut.
/// The soft tests record it back, so a known source is played instead of relying on whatever
/// else the endpoint happens to carry.</summary>
internal sealed class TestTone : IDisposable
{
    readonly WasapiOut output;

    TestTone(WasapiOut output) => this.output = output;

    public static TestTone Start()
    {
        var generator = new SignalGenerator(48000, 2)
        {
            Type = SignalGeneratorType.Sin,
            Frequency = 440,
            Gain = 0.05,
        };
        var output = new WasapiOut(AudioClientShareMode.Shared, 100);
        // If Init or Play throws, the WasapiOut is disposed before rethrowing, so a failed start
        // doesn't keep the endpoint open.
        try { output.Init(generator.ToWaveProvider()); output.Play(); }
        catch { output.Dispose(); throw; }
        return new TestTone(output);
    }

    public void Dispose()
    {
        // A COMException from Stop is ignored so Dispose still runs and releases the endpoint.
        try { output.Stop(); }
        catch (System.Runtime.InteropServices.COMException) { }
        output.Dispose();
    }
}
