using System.IO;
using System.Runtime.InteropServices;
using Priderel.Windows.Native;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Priderel.Windows.SelfTest;

/// <summary>Plays the embedded shutter clip while writing the loopback to a file, so a silent
/// shutter shows *where* in the chain it breaks: PlaySound returning false (clip), the loopback being
/// all zeroes (render), nonzero but never recorded (capture), or fine in its own file but missing from
/// the recording (session). Run as --probe-shutter [directory] while nothing else is recording.</summary>
public static class ShutterProbe
{
    public static bool Is(IReadOnlyList<string> args) =>
        args.Count > 0 && args[0] == "--probe-shutter";

    public static int Run(IReadOnlyList<string> args)
    {
        var dir = args.Count > 1 ? args[1] :
            Path.Combine(Path.GetTempPath(), "wholetake-probe-shutter");
        Directory.CreateDirectory(dir);
        using var log = new SelfTestLog(Path.Combine(dir, "probe-shutter.log"));
        try
        {
            var data = Native.ShutterSound.Bytes();
            log.Line($"embedded shutter.wav: {(data != null ? $"{data.Length} bytes" : "MISSING")}");

            using var loopback = new WasapiLoopbackCapture();
            var format = loopback.WaveFormat;
            log.Line($"loopback format: {format.Encoding} {format.SampleRate} Hz {format.Channels} ch {format.BitsPerSample} bit");
            var path = Path.Combine(dir, "shutter-loopback.wav");
            using (var writer = new WaveFileWriter(path, format))
            {
                loopback.DataAvailable += (_, e) => writer.Write(e.Buffer, 0, e.BytesRecorded);
                loopback.StartRecording();
                Thread.Sleep(400);

                var accepted = Native.ShutterSound.Play();
                log.Line($"PlaySound accepted: {accepted}");
                Thread.Sleep(1200);

                loopback.StopRecording();
                Thread.Sleep(200);
            }
            log.Line($"loopback written: {new FileInfo(path).Length} bytes");

            log.Line("DONE");
            return data != null ? 0 : 1;
        }
        catch (Exception e)
        {
            log.Line($"FAILED: {e}");
            return 1;
        }
    }
}
