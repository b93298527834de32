using System.Globalization;
using System.IO;
using Priderel.Core;
using Priderel.Windows.Encoding;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.SelfTest;

/// <summary>
/// Dev-only: <c>--probe-foreign &lt;result file&gt; &lt;broken&gt; [reference mp4 …]</c> runs
/// the repair exactly as the app does — the same <c>ForeignRepair.Repair</c>, the
/// same delegates, the same reference finder — without making anyone look for a
/// file. If no references are given it looks beside the broken file the way the
/// app does. The result is text so a run from another account in another window
/// station can be read afterwards.
/// </summary>
public static class ForeignProbe
{
    public const string Flag = "--probe-foreign";

    /// <summary>
    /// The flag, the result file and the broken file.
    /// </summary>
    public static bool Is(string[] args) => args.Length >= 3 && args[0] == Flag;

    public static int Run(string[] args)
    {
        var result = args[1];
        var broken = args[2];
        // Recordings given after the broken file replace the finder completely. The finder runs
        // only when none are given.
        var references = args.Length > 3
            ? args.Skip(3).ToList()
            : ForeignRepair.ReferenceCandidates(broken, 40);
        // The inputs come first so they appear in the result file even when the repair throws.
        var lines = new List<string> { "broken=" + broken, "references=" + string.Join(" | ", references) };

        // Stays 1 unless Repair returns.
        var exit = 1;
        try
        {
            MediaFoundationRuntime.Start();
            var outcome = ForeignRepair.Repair(
                broken, references,
                verify: MfRepairVerifier.Verify,
                nameSuffix: "(rescued)",
                onProgress: null,
                decode: MfFrameDecoder.Decode,
                mixAudio: MfAudioMixer.MixDown);

            // Invariant culture so seconds always use a dot.
            var i = CultureInfo.InvariantCulture;
            lines.Add("result=ok");
            lines.Add("output=" + outcome.Output);
            lines.Add("seconds=" + outcome.Seconds.ToString("0.000", i));
            lines.Add("frames=" + outcome.VideoFrames);
            lines.Add("dropped=" + outcome.DroppedFrames);
            lines.Add($"audio={outcome.AudioTracksDelivered}/{outcome.AudioTracksFound} {outcome.AudioSeconds.ToString("0.000", i)} s mixed={outcome.AudioMixed}");
            lines.Add("reference=" + (outcome.Reference ?? "none"));
            lines.Add("fromStream=" + outcome.VideoFromStream);
            foreach (var note in outcome.Notes)
            {
                lines.Add("note=" + note);
            }
            exit = 0;
        }
        catch (ForeignRepair.Failure error)
        {
            lines.Add($"result=failure {error.Kind}: {error.Message}");
        }
        catch (Exception error)
        {
            lines.Add($"result=error {error.GetType().Name}: {error.Message}");
        }

        // Written on success and on failure alike. If the write itself fails, the exception leaves
        // Run.
        File.WriteAllLines(result, lines);
        return exit;
    }
}
