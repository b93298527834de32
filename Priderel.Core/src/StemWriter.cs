using System.Runtime.InteropServices;

namespace Priderel.Core;

/// <summary>
/// A raw recording of one sound, before the mix that gets delivered. Kept so that fixing
/// the sound never means going back to the microphone.
///
/// Written as interleaved 16-bit PCM.
/// </summary>
public sealed class StemWriter : IDisposable
{
    public const string Prefix = "stem-";
    public const string Extension = ".pcm";

    /// <summary>
    /// Channels are clamped to at least 1, so the division in Write never divides by zero.
    /// </summary>
    public StemWriter(string dir, int id, string label, int channels = 2)
    {
        this.channels = Math.Max(1, channels);
        Label = Clean(label);
        Path = System.IO.Path.Combine(dir, FileName(id, Label));
        // Create truncates any earlier file of that name. Read sharing lets others read while
        // recording goes on.
        file = new FileStream(Path, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16);
    }

    /// <summary>
    /// The id is padded to two digits so ordinal order matches id order up to 99, as in
    /// "stem-02-mic.pcm".
    /// </summary>
    public static string FileName(int id, string label) => $"{Prefix}{id:D2}-{Clean(label)}{Extension}";
    /// <summary>
    /// Encoded .m4a copies also count, so removing media takes them too.
    /// </summary>
    public static bool IsStem(string fileName)
        => fileName.StartsWith(Prefix, StringComparison.Ordinal)
        && (fileName.EndsWith(Extension, StringComparison.Ordinal)
            || fileName.EndsWith(".m4a", StringComparison.Ordinal));

    private static string Clean(string label)
    {
        // Anything but an ASCII letter, digit or hyphen becomes a hyphen, and end hyphens are
        // trimmed, so "Mic (USB)" becomes "Mic--USB". A label with nothing left becomes "audio".
        var s = new string(label.Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' ? c : '-').ToArray()).Trim('-');
        return s.Length == 0 ? "audio" : s;
    }

    public string Path { get; }
    public string Label { get; }
    public long Frames { get; private set; }

    private readonly FileStream file;
    private readonly int channels;
    private bool finished;

    /// <summary>Append an interleaved chunk at frame <paramref name="start"/>.</summary>
    public void Write(long start, ReadOnlySpan<float> interleaved)
    {
        if (finished) return;
        // A trailing partial frame is dropped by the integer division.
        var frames = interleaved.Length / channels;
        if (frames == 0) return;
        // Frames already in the file are skipped; a gap before the chunk is filled with silence.
        var already = Math.Max(0L, Frames - start);
        if (already >= frames) return;
        if (start > Frames) Silence(start - Frames);
        var full = (int)(already * channels);
        var bytes = MemoryMarshal.AsBytes(MixTimeline.ToPcm16(interleaved.Slice(full, frames * channels - full)).AsSpan());
        file.Write(bytes);
        Frames += frames - already;
    }

    private void Silence(long frames)
    {
        // Each sample is 2 bytes, and the zero buffer is capped at 64 KiB however long the gap is.
        var buf = new byte[Math.Min(frames * channels * 2, 1 << 16)];
        var left = frames * channels * 2;
        while (left > 0)
        {
            var n = (int)Math.Min(left, buf.Length);
            file.Write(buf, 0, n);
            left -= n;
        }
        Frames += frames;
    }

    /// <summary>
    /// End the file at <paramref name="endFrame"/> — silence out to it, or cut back if the
    /// track stopped before the rest did, so every stem of a take lines up with it.
    /// </summary>
    public void Finish(long endFrame)
    {
        if (finished) return;
        finished = true;
        if (endFrame > Frames) Silence(endFrame - Frames);
        else if (endFrame >= 0 && endFrame < Frames)
        {
            // Buffered bytes must reach the file before it is cut, or they would land past the new
            // end.
            file.Flush();
            file.SetLength(endFrame * channels * 2);
            Frames = endFrame;
        }
        // Flush(true) asks the OS to write through to disk before the file is closed.
        file.Flush(true);
        file.Dispose();
    }

    /// <summary>
    /// Without Finish, the file keeps exactly what was written, with no padding or cut.
    /// </summary>
    public void Dispose()
    {
        if (finished) return;
        finished = true;
        file.Dispose();
    }
}
