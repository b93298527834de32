using System.Diagnostics;
using System.IO;
using System.Text;
using Priderel.Core;
using Priderel.Windows.Capture;
using Priderel.Windows.Encoding;
using Priderel.Windows.Native;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.Recording;

/// <summary>
/// The helper side of a take's extra file: this program started with --take-helper by
/// <see cref="TakeHelperClient"/>. It reads the client's commands from stdin and answers on stdout,
/// one <see cref="HelperProtocol"/> line each, and records its file with the same
/// <see cref="ScreenFileRecorder"/> the app uses in process. Its log goes to the client. When stdin
/// ends (the app closed it, or died) the helper ends; a file not yet delivered is left as parts.
/// </summary>
public static class TakeHelper
{
    public static bool Is(IReadOnlyList<string> args) => args.Count > 0 && args[0] == "--take-helper";

    public static int Run()
    {
        var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        void Send(HelperMessage m)
        {
            lock (output)
                try { output.WriteLine(HelperProtocol.Encode(m)); }
                catch (IOException) { /* the app is gone; stdin ends next */ }
        }
        AppLog.Forward = text => Send(new HelperMessage { Kind = "log", Text = text });
        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        D3DContext? d3d = null;
        ScreenFileRecorder? rec = null;
        Timer? ticks = null;
        double crashAt = 0;
        var stopping = false;
        try
        {
            string? line;
            while ((line = input.ReadLine()) != null)
            {
                if (HelperProtocol.Decode(line) is not { } m) continue;
                switch (m.Kind)
                {
                    case "open":
                        try
                        {
                            MediaFoundationRuntime.Start();
                            d3d = new D3DContext();
                            rec = Open(m, d3d);
                        }
                        catch (Exception e) when (e is not OutOfMemoryException)
                        {
                            Send(new HelperMessage { Kind = "failed", Text = e.Message });
                            return 1;
                        }
                        rec.Problem += text => Send(new HelperMessage { Kind = "problem", Text = text });
                        crashAt = m.Seconds;
                        Send(new HelperMessage
                        {
                            Kind = "ready", Width = rec.Width, Height = rec.Height, OutWidth = rec.OutputWidth,
                            OutHeight = rec.OutputHeight, Bitrate = rec.VideoBitrate, Audio = rec.AudioDescription,
                        });
                        break;
                    case "start" when rec is not null:
                        rec.Start(m.At);
                        var r = rec;
                        // Every 100 ms: the writers are fed while recording, and the beat goes out until
                        // the helper ends, delivery included.
                        ticks = new Timer(_ =>
                        {
                            long now = HostClock.Now();
                            if (!stopping) r.Pump(now);
                            if (crashAt > 0 && r.RecordedSeconds(now) >= crashAt) Process.GetCurrentProcess().Kill();
                            var (mic, system) = r.Levels();
                            Send(new HelperMessage { Kind = "beat", MicLevel = mic, SystemLevel = system, Peaks = Peaks(r) });
                        }, null, 100, 100);
                        break;
                    case "pause": rec?.Pause(m.At); break;
                    case "resume": rec?.Resume(m.At); break;
                    case "stopcapture":
                        stopping = true;
                        rec?.StopCapture();
                        break;
                    case "stop" when rec is not null:
                        stopping = true;
                        rec.StopAudio();
                        rec.Stop(m.At);
                        var d = rec.Deliver(m.Root, m.Name, false, m.TracksSuffix);
                        Send(new HelperMessage
                        {
                            Kind = "delivered", Path = d.DeliveredPath, Seconds = d.Seconds, Error = d.Error,
                            Tracks = d.TracksPath, Peaks = Peaks(rec),
                        });
                        break;
                    case "abort":
                        return 1;
                }
            }
            return 0;
        }
        finally
        {
            ticks?.Dispose();
            rec?.Dispose();
            d3d?.Dispose();
        }
    }

    /// <summary>The capture target and the sound as the client sent them, opened.</summary>
    static ScreenFileRecorder Open(HelperMessage m, D3DContext d3d)
    {
        var target = m.Window != 0 ? CaptureTarget.ForWindow((nint)m.Window)
            : m.Area is [var left, var top, var right, var bottom]
                ? CaptureTarget.ForArea((nint)m.Monitor, new Win32.RECT { Left = left, Top = top, Right = right, Bottom = bottom })
                : CaptureTarget.ForMonitor((nint)m.Monitor);
        var audio = new AudioPlan(m.Mic, m.All, m.Pids ?? [], m.Exclude, m.MicDevice, 0, m.Rest);
        var rec = new ScreenFileRecorder(m.Dir, d3d, target, audio, m.Fps, (VideoQuality)m.Quality, m.Cursor,
            m.KeepTracks, (VideoResolution)m.Resolution);
        try { rec.OpenAudioAsync(false).GetAwaiter().GetResult(); }
        catch { rec.Dispose(); throw; }
        return rec;
    }

    static Dictionary<string, float> Peaks(ScreenFileRecorder r) =>
        r.SourcePeaks.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value);
}
