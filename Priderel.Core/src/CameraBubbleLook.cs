namespace Priderel.Core;

public enum BubbleShape { Circle, Square }
public enum BubbleSize { Small, Medium, Large }

/// <summary>What shape, size and whether the webcam picture is flipped mirror-wise.</summary>
public static class CameraBubbleLook
{
    /// <summary>Where the webcam frame goes while recording – in the video, in it only when
    /// it is in the chosen area, or in its own file.</summary>
    public enum Where { InVideo, InVideoIfInArea, OwnFile }

    /// <summary>
    /// Null or unknown raw values fall back to Circle and Medium. Raw maps back to the same
    /// strings.
    /// </summary>
    public static BubbleShape Shape(string? raw) => raw == "square" ? BubbleShape.Square : BubbleShape.Circle;
    public static BubbleSize Size(string? raw) => raw switch { "small" => BubbleSize.Small, "large" => BubbleSize.Large, _ => BubbleSize.Medium };
    public static string Raw(BubbleShape s) => s == BubbleShape.Square ? "square" : "circle";
    public static string Raw(BubbleSize s) => s switch { BubbleSize.Small => "small", BubbleSize.Large => "large", _ => "medium" };

    /// <summary>The bubble's side, in points.</summary>
    public static double Points(BubbleSize s) => s switch { BubbleSize.Small => 140, BubbleSize.Large => 280, _ => 200 };

    /// <summary>The square frame's corner rounding.</summary>
    public static double CornerRadius(BubbleShape shape, double side) => shape == BubbleShape.Circle ? side / 2 : 18;

    public static string Label(BubbleShape s) => s == BubbleShape.Square ? "Ruut" : "Ring";
    public static string Label(BubbleSize s) => s switch { BubbleSize.Small => "Väike", BubbleSize.Large => "Suur", _ => "Keskmine" };

    /// <summary>The summary line of the bubble settings.</summary>
    public static string Line(BubbleShape shape, BubbleSize size, bool mirror, Where where, string suffix,
        Func<string, string> tr, Func<string, string, string> trf)
    {
        // Labels are translated first and then lowercased, because they sit mid-line.
        var parts = new List<string> { tr(Label(shape)).ToLowerInvariant(), tr(Label(size)).ToLowerInvariant() };
        if (mirror) parts.Add(tr("peegeldatud"));
        // Only OwnFile uses suffix, and it goes through trf.
        parts.Add(where switch
        {
            Where.InVideoIfInArea => tr("mull salvestub videosse, kui see on valitud alas"),
            Where.OwnFile => trf("kaamera eraldi faili „… %@.mp4“", suffix),
            _ => tr("mull salvestub videosse"),
        });
        parts.Add(tr("lohista mulli ekraanil"));
        return string.Join(" · ", parts);
    }

    /// <summary>Whether to turn the webcam off at the end of a recording: only when the
    /// setting is on, the recording is not in camera mode and the camera is on.</summary>
    public static bool TurnOffAtEnd(bool settingOn, bool cameraMode, bool cameraOn) => settingOn && !cameraMode && cameraOn;
}
