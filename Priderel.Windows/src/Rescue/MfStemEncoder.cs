/*
 * Encodes a raw interleaved 16-bit PCM file as AAC in an MP4 container through a Media Foundation
 * sink writer. It declares an AAC output type and a matching PCM input type so the writer encodes,
 * then reads the file in chunks of up to 4800 frames. Each chunk is wrapped in a sample whose time
 * comes from the running frame count. Empty input returns false without finalizing, and on a
 * failure the error is logged and the output deleted.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Priderel.Core;
using Priderel.Windows.Encoding;
using Vortice.MediaFoundation;

namespace Priderel.Windows.Rescue;

/// <summary>
/// Encodes one raw interleaved PCM16 stem file as AAC (.m4a) through Media Foundation's sink
/// writer. Sample times are derived from the running frame count.
/// </summary>
public sealed class MfStemEncoder : IStemEncoder
{
    /// <summary>
    /// This is a frame count, so the chunk length depends on the rate: about 108.8 ms at 44.1 kHz,
    /// and 19200 bytes per chunk for stereo.
    /// </summary>
    private const int FramesPerSample = 4800;             // 100 ms at 48 kHz
    private const int Bitrate = 160000;

    public bool Encode(string pcmPath, string m4aPath, int sampleRate, int channels)
    {
        try
        {
            MediaFoundationRuntime.Start();
            if (File.Exists(m4aPath)) File.Delete(m4aPath);
            using var attrs = MediaFactory.MFCreateAttributes(2);
            attrs.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Mpeg4).CheckError();
            attrs.Set(SinkWriterAttributeKeys.DisableThrottling, 1u).CheckError();
            using var writer = MediaFactory.MFCreateSinkWriterFromURL(m4aPath, null, attrs);
            int stream;
            {
                using var output = MediaFactory.MFCreateMediaType();
                output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio).CheckError();
                output.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac).CheckError();
                output.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)sampleRate).CheckError();
                output.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)channels).CheckError();
                output.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u).CheckError();
                // 160000 / 8 = 20000 bytes per second.
                output.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(Bitrate / 8)).CheckError();
                stream = writer.AddStream(output);
            }
            {
                using var input = MediaFactory.MFCreateMediaType();
                input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio).CheckError();
                input.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm).CheckError();
                input.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)sampleRate).CheckError();
                input.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)channels).CheckError();
                input.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u).CheckError();
                // One block is one frame of 16-bit samples. For stereo at 48 kHz that gives a
                // block of 4 bytes and 48000 × 2 × 2 = 192000 bytes per second.
                input.Set(MediaTypeAttributeKeys.AudioBlockAlignment, (uint)(channels * 2)).CheckError();
                input.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(sampleRate * channels * 2)).CheckError();
                writer.SetInputMediaType(stream, input, null);
            }
            writer.BeginWriting();

            int frameBytes = channels * 2;
            var chunk = new byte[FramesPerSample * frameBytes];
            long frames = 0;
            using (var pcm = new FileStream(pcmPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
                for (;;)
                {
                    // Fills the whole chunk unless the file ends, so only the final chunk can be
                    // short.
                    int n = pcm.ReadAtLeast(chunk, chunk.Length, throwOnEndOfStream: false);
                    // Drops a trailing partial frame: for stereo, 10 bytes become 8 bytes, which
                    // is 2 frames.
                    n -= n % frameBytes;
                    if (n <= 0) break;
                    using var buffer = MediaFactory.MFCreateMemoryBuffer(n);
                    buffer.Lock(out nint ptr, out _, out _);
                    try { Marshal.Copy(chunk, 0, ptr, n); }
                    finally { buffer.Unlock(); }
                    // Without this the buffer's valid length would not cover the copied bytes.
                    buffer.CurrentLength = n;
                    using var sample = MediaFactory.MFCreateSample();
                    sample.AddBuffer(buffer);
                    int fr = n / frameBytes;
                    // Times come from the cumulative frame count, so rounding never builds up. At
                    // 48 kHz the second chunk starts at frame 4800, which is 0.1 s.
                    sample.SampleTime = frames * Units.PerSecond / sampleRate;
                    // The duration is the gap between consecutive boundaries, so each sample ends
                    // exactly where the next one begins.
                    sample.SampleDuration = (frames + fr) * Units.PerSecond / sampleRate - sample.SampleTime;
                    writer.WriteSample(stream, sample);
                    frames += fr;
                }

            // No frames means no sample was written, so the method returns false without
            // finalizing the writer.
            if (frames == 0)
            {
                AppLog.Write($"stem {Path.GetFileName(pcmPath)}: empty");
                return false;
            }
            writer.Finalize();
            AppLog.Write($"stem {Path.GetFileName(pcmPath)}: {frames} frames ({(double)frames / sampleRate:F2} s) → {Path.GetFileName(m4aPath)}");
            return true;
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or System.Runtime.InteropServices.COMException
            or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            AppLog.Write("stem encoding failed: " + ex.Message);
            try { File.Delete(m4aPath); } catch (IOException) { /* best effort */ }
            return false;
        }
    }
}
