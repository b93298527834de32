using System.IO;
using Priderel.Core;
using Priderel.Windows.Encoding;
using Vortice.MediaFoundation;

namespace Priderel.Windows.Rescue;

/// <summary>Mixes the audio streams of a set of MP4s into one stereo track, through Media Foundation's
/// own decoders: every stream is decoded to float, resampled to 48 kHz where needed, summed at its
/// timestamps in a scratch file, and handed as 16-bit PCM to the stem encoder.</summary>
public static class MfAudioMixer
{
    const int Rate = 48_000;

    public static bool MixDown(
        IReadOnlyList<string> sources, string destination, Action<double>? progress)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(destination)) ?? ".";
        var accFile = Path.Combine(directory, $".wholetake-paastmine-sum-{Guid.NewGuid():N}.f32");
        var interleavedFile = Path.Combine(directory, $".wholetake-paastmine-sum-{Guid.NewGuid():N}.pcm");
        try
        {
            MediaFoundationRuntime.Start();
            long frames = 0;
            int streams = 0;
            using (var acc = new FileStream(accFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 65536))
            {
                for (var i = 0; i < sources.Count; i++)
                {
                    var added = AddSource(sources[i], acc, ref frames);
                    if (added < 0) return false;
                    streams += added;
                    progress?.Invoke(0.8 * (i + 1) / sources.Count);
                }
            }
            if (streams == 0 || frames == 0)
            {
                AppLog.Write("rescue mix: no audio decoded");
                return false;
            }
            // Convert the float sum to 16-bit PCM for the stem encoder.
            using (var acc = new FileStream(accFile, FileMode.Open, FileAccess.Read, FileShare.None, 65536))
            using (var wav = new FileStream(interleavedFile, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            {
                var buffer = new byte[65536];
                var pcm = new byte[buffer.Length / 2];
                int read;
                while ((read = acc.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false)) > 0)
                {
                    var samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(
                        buffer.AsSpan(0, read - read % 4));
                    for (var i = 0; i < samples.Length; i++)
                    {
                        var v = (short)Math.Clamp(Math.Round(samples[i] * 32767d), short.MinValue, short.MaxValue);
                        pcm[2 * i] = (byte)v;
                        pcm[2 * i + 1] = (byte)(v >> 8);
                    }
                    wav.Write(pcm, 0, samples.Length * 2);
                }
            }
            var ok = new MfStemEncoder().Encode(interleavedFile, destination, Rate, 2);
            progress?.Invoke(1.0);
            AppLog.Write($"rescue mix: {streams} streams from {sources.Count} files, {frames / (double)Rate:F2} s → {(ok ? "ok" : "failed")}");
            return ok;
        }
        catch (Exception e) when (e is SharpGen.Runtime.SharpGenException or System.Runtime.InteropServices.COMException
            or IOException or InvalidCastException or UnauthorizedAccessException)
        {
            AppLog.Write("rescue mix failed: " + e.Message);
            return false;
        }
        finally
        {
            foreach (var f in new[] { accFile, interleavedFile })
                try { File.Delete(f); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Decodes every audio stream of one file and adds its frames at their timestamps into the
    /// accumulator. Returns the number of streams decoded, or -1 when a decoder could not be opened.</summary>
    static int AddSource(string path, FileStream acc, ref long accFrames)
    {
        List<int> streams;
        using (var probe = MediaFactory.MFCreateSourceReaderFromURL(path, null))
            streams = MfPartProbe.Streams(probe).Where(s => !s.Video).Select(s => s.Index).ToList();

        var decoded = 0;
        foreach (var stream in streams)
        {
            using var reader = MediaFactory.MFCreateSourceReaderFromURL(path, null);
            // Only this stream: everything else in the file is no business of the mixer.
            reader.SetStreamSelection(unchecked((int)SourceReaderIndex.AllStreams), false);
            // The decoder converts to float; the resampler then works on floats, so the
            // arithmetic never depends on what the encoder wrote.
            using (var request = MediaFactory.MFCreateMediaType())
            {
                request.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio).CheckError();
                request.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Float).CheckError();
                try
                {
                    reader.SetCurrentMediaType(stream, request);
                }
                // A stream the OS cannot decode is reported to the caller as a failed mix.
                catch (SharpGen.Runtime.SharpGenException e)
                {
                    AppLog.Write($"rescue mix: {Path.GetFileName(path)} stream {stream} decoder " +
                                 $"0x{e.HResult:X8}");
                    return -1;
                }
            }
            reader.SetStreamSelection(stream, true);

            (int rate, int channels) format;
            using (var t = reader.GetCurrentMediaType(stream))
                format = ((int)t.GetUInt32(MediaTypeAttributeKeys.AudioSamplesPerSecond),
                    (int)t.GetUInt32(MediaTypeAttributeKeys.AudioNumChannels));
            if (format.rate <= 0 || format.channels <= 0)
                return -1;
            AudioResampler[]? resample = format.rate == Rate
                ? null : [new AudioResampler(format.rate, Rate), new AudioResampler(format.rate, Rate)];

            long nextAt = -1;  // this stream's first timestamp becomes its place on the file timeline
            var left = new List<float>();
            var right = new List<float>();
            while (true)
            {
                using var sample = reader.ReadSample(stream, 0, out _, out var flags, out var at);
                if ((flags & SourceReaderFlag.Error) != 0)
                    return -1;
                if (sample is not null)
                {
                    if (nextAt < 0) nextAt = Math.Max(0, (long)Math.Round(Units.Seconds(at) * Rate));
                    using var buffer = sample.ConvertToContiguousBuffer();
                    buffer.Lock(out var data, out _, out var cur);
                    float[] floats;
                    try
                    {
                        floats = new float[cur / 4];
                        System.Runtime.InteropServices.Marshal.Copy(data, floats, 0, floats.Length);
                    }
                    finally { buffer.Unlock(); }
                    var frames = floats.Length / format.channels;
                    var l = new float[frames];
                    var r = new float[frames];
                    for (var f = 0; f < frames; f++)
                    {
                        l[f] = floats[f * format.channels];
                        r[f] = format.channels > 1 ? floats[f * format.channels + 1] : floats[f * format.channels];
                    }
                    if (resample is null) { left.AddRange(l); right.AddRange(r); }
                    else
                    {
                        resample[0].Push(l);
                        resample[1].Push(r);
                        left.AddRange(resample[0].Drain());
                        right.AddRange(resample[1].Drain());
                    }
                    if (left.Count >= Rate)
                    {
                        Accumulate(acc, ref accFrames, nextAt, left, right);
                        nextAt += Math.Min(left.Count, right.Count);
                        left.Clear();
                        right.Clear();
                    }
                }
                if ((flags & SourceReaderFlag.EndOfStream) != 0)
                    break;
            }
            if (resample is not null)
            {
                resample[0].Flush();
                resample[1].Flush();
                left.AddRange(resample[0].Drain());
                right.AddRange(resample[1].Drain());
            }
            if (nextAt < 0) continue;  // a stream without a single sample contributes nothing
            Accumulate(acc, ref accFrames, nextAt, left, right);
            decoded++;
        }
        return decoded;
    }

    /// <summary>Adds L/R frames at frame offset <paramref name="at"/>, summing with what is already
    /// there and filling any gap before it with silence.</summary>
    static void Accumulate(FileStream acc, ref long accFrames, long at, IReadOnlyList<float> left, IReadOnlyList<float> right)
    {
        var n = Math.Min(left.Count, right.Count);
        if (n == 0) return;
        var added = new byte[n * 8];
        var overlap = Math.Clamp(accFrames - at, 0, n);
        if (overlap > 0)
        {
            acc.Position = at * 8;
            acc.ReadExactly(added, 0, (int)overlap * 8);
        }
        var span = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(added.AsSpan());
        for (var i = 0; i < n; i++)
        {
            span[2 * i] += left[i];
            span[2 * i + 1] += right[i];
        }
        if (at > accFrames)
        {
            acc.Position = accFrames * 8;
            acc.Write(new byte[(at - accFrames) * 8]);
            accFrames = at;
        }
        acc.Position = at * 8;
        acc.Write(added);
        accFrames = Math.Max(accFrames, at + n);
    }
}
