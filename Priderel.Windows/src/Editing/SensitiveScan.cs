using System.Runtime.InteropServices.WindowsRuntime;
using Priderel.Core;
using Priderel.Windows.Rescue;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using OcrEngine = Windows.Media.Ocr.OcrEngine;

namespace Priderel.Windows.Editing;

/// Find the private text in a picture or in a video's frames.
///
/// OCR is the eyes: Windows' own recogniser, local, already in Windows
/// 10/11, no model file to download. It reads what is written (the words)
/// and points at where (the boxes).
public static class SensitiveScan
{
    /// The recogniser for the reader's own language, or else for any
    /// installed one. Null when Windows has no text-recognition language
    /// installed or the recogniser cannot be made.
    public static OcrEngine? Engine()
    {
        try
        {
            // The reader's profile languages are tried first, then the first installed language
            // that yields an engine.
            return OcrEngine.TryCreateFromUserProfileLanguages()
                ?? OcrEngine.AvailableRecognizerLanguages
                    .Select(OcrEngine.TryCreateFromLanguage).FirstOrDefault(e => e != null);
        }
        catch (Exception e)
        // A broken recogniser is not a reason to kill the scan.
        when (e is not OutOfMemoryException)
        {
            AppLog.Write($"text recognition: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Unavailable is set only when no engine exists. Frames counts the instants read: 1 for a
    /// picture, every instant for a clip.
    /// </summary>
    public sealed record Result(
        List<SensitiveHit> Kept, int More, string? Unavailable, string Language, int Frames);

    /// Windows' engine reads at most OcrEngine.MaxImageDimension a side.
    /// A larger frame is shrunk to fit first, each target pixel taking the
    /// average of the source pixels it covers.
    static byte[] Shrink(byte[] src, int w, int h, int dw, int dh)
    {
        var dst = new byte[dw * dh * 4];
        for (var y = 0; y < dh; y++)
        {
            // Each target row covers at least one source row, so n is never zero. With h=5 and
            // dh=2, row 0 averages source rows 0–1 and row 1 averages rows 2–4.
            int y0 = y * h / dh, y1 = Math.Max(y0 + 1, (y + 1) * h / dh);
            for (var x = 0; x < dw; x++)
            {
                int x0 = x * w / dw, x1 = Math.Max(x0 + 1, (x + 1) * w / dw);
                long b = 0, g = 0, r = 0, n = 0;
                for (var yy = y0; yy < y1; yy++)
                for (var xx = x0; xx < x1; xx++)
                {
                    var p = (yy * w + xx) * 4;
                    b += src[p]; g += src[p + 1]; r += src[p + 2]; n++;
                }
                var o = (y * dw + x) * 4;
                dst[o] = (byte)(b / n); dst[o + 1] = (byte)(g / n);
                // The output is always opaque, whatever alpha the source had.
                dst[o + 2] = (byte)(r / n); dst[o + 3] = 255;
            }
        }
        return dst;
    }

    /// For a single picture the whole frame is read once. For a clip the
    /// frame is read at a set of instants across its length, and the finds
    /// from all of them are merged.
    public static async Task<Result> ScanAsync(string path, byte[]? pictureBgra,
        int width, int height, IProgress<double>? progress, CancellationToken token)
    {
        OcrEngine? engine = Engine();
        if (engine is null)
            return new(new(), 0, "Tekstituvastus ei ole selles arvutis saadaval: Windowsis pole ühtegi tekstituvastuse keelt. Lisa keel: Settings → Time & language → Language & region (Sätted → Kellaaeg ja keel → Keel ja piirkond).", "", 0);
        // The tag is empty when the engine names no language.
        var lang = engine.RecognizerLanguage?.LanguageTag ?? "";

        List<SensitiveHit> all;
        if (pictureBgra is not null)
        {
            var boxes = await Recognize(engine, pictureBgra, width, height).ConfigureAwait(false);
            progress?.Report(1);
            var (kept, more) = SensitiveText.Limit(SensitiveText.Find(boxes, width, height));
            return new(kept, more, null, lang, 1);
        }

        using var frames = new VideoFrames(path);
        FrameGrid grid = frames.Grid;
        var (times, step) = SensitiveText.Instants(grid.Duration);
        all = [];
        var done = 0;
        foreach (var t in times)
        {
            token.ThrowIfCancellationRequested();
            // An instant whose frame is null adds no finds but still counts toward progress and
            // Frames.
            byte[]? f = frames.Frame(grid.IndexAt(t));
            if (f is not null)
            {
                var boxes = await Recognize(engine, f, frames.Width, frames.Height).ConfigureAwait(false);
                all.AddRange(SensitiveText.Find(boxes, frames.Width, frames.Height, t));
            }
            progress?.Report((double)++done / times.Count);
        }
        // Finds from neighbouring instants are merged using the spacing between instants.
        var (kept0, more0) = SensitiveText.Merge(all, step, grid.Duration);
        return new(kept0, more0, null, lang, times.Count);
    }

    /// The recogniser caps the image it will read. A larger frame is shrunk
    /// first, and the word boxes are scaled back to the frame's own pixels.
    static async Task<List<IReadOnlyList<OcrWordBox>>> Recognize(
        OcrEngine engine, byte[] bgra, int w, int h)
    {
        // The cap applies to each side, so the longer side decides the shrink factor and both
        // sides shrink by it to keep the aspect ratio.
        var max = (int)OcrEngine.MaxImageDimension;
        var pix = bgra;
        var (sw, sh) = (w, h);
        var scale = 1.0;
        if (w > max || h > max)
        {
            scale  = (double)max / Math.Max(w, h);
            sw = Math.Max(1, (int)(w * scale));
            sh = Math.Max(1, (int)(h * scale));
            pix = Shrink(bgra, w, h, sw, sh);
            // The factor is recomputed from the rounded-down width so that dividing the boxes by
            // it lands on the source frame's pixels. With a cap of 2000, a 3000×1001 frame becomes
            // 2000×667 and the factor is exactly 2000/3000.
            scale = (double)sw / w;
        }
        using var sb = SoftwareBitmap.CreateCopyFromBuffer(
            pix.AsBuffer(), BitmapPixelFormat.Bgra8, sw, sh, BitmapAlphaMode.Premultiplied);
        var result = await engine.RecognizeAsync(sb);
        var lines = new List<IReadOnlyList<OcrWordBox>>();
        foreach (OcrLine line in result.Lines)
            lines.Add(line.Words.Select(x => new OcrWordBox(x.Text,
                    x.BoundingRect.X / scale, x.BoundingRect.Y / scale,
                    x.BoundingRect.Width / scale, x.BoundingRect.Height / scale))
                .ToList());
        return lines;
    }
}
