/*
 * Copies the first non-video stream of an MP4 into a new MP4-container file, using its native
 * media type so the samples are written without re-encoding. The result is true only when at least
 * one sample was written; on a failure the error is logged and the partial file is deleted.
 */
using System;
using System.IO;
using Priderel.Core;
using Vortice.MediaFoundation;

namespace Priderel.Windows.Rescue;

/// <summary>
/// Extracts the audio track of the assembled MP4 into a standalone AAC (.m4a) file by Media
/// Foundation stream copy — the same AAC samples, no re-encode.
/// </summary>
public sealed class MfSoundExporter : ISoundExporter
{
    public bool ExportSound(string assembledMp4, string m4aPath)
    {
        try
        {
            if (File.Exists(m4aPath)) File.Delete(m4aPath);
            using var reader = MediaFactory.MFCreateSourceReaderFromURL(assembledMp4);
            int audio = -1;
            // Takes the first non-video stream the probe lists, and any later audio streams are
            // ignored.
            foreach (var s in MfPartProbe.Streams(reader)) if (!s.Video) { audio = s.Index; break; }
            if (audio < 0) { AppLog.Write("sound export: the recording has no audio track"); return false; }
            using var attrs = MediaFactory.MFCreateAttributes(2);
            attrs.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Mpeg4).CheckError();
            attrs.Set(SinkWriterAttributeKeys.DisableThrottling, 1u).CheckError();
            using var writer = MediaFactory.MFCreateSinkWriterFromURL(m4aPath, null, attrs);
            {
                using var mt = reader.GetNativeMediaType(audio, 0);
                // This is the writer's only stream, so its index is 0, which the WriteSample call
                // below relies on.
                writer.SetInputMediaType(writer.AddStream(mt), mt, null);
            }
            reader.SetStreamSelection(unchecked((int)SourceReaderIndex.AllStreams), false);
            reader.SetStreamSelection(audio, true);
            writer.BeginWriting();
            long written = 0;
            for (;;)
            {
                // The write comes before the end check, so a last sample delivered together with
                // EndOfStream is still written.
                using var sample = reader.ReadSample(audio, 0, out _, out var flags, out _);
                if ((flags & SourceReaderFlag.Error) != 0) throw new InvalidOperationException("read error on the audio stream");
                if (sample is not null) { writer.WriteSample(0, sample); written++; }
                if ((flags & SourceReaderFlag.EndOfStream) != 0) break;
            }
            writer.Finalize();
            AppLog.Write($"sound export: {written} audio samples → {Path.GetFileName(m4aPath)}");
            // A finalized file with zero samples is still reported as a failure.
            return written > 0;
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or System.Runtime.InteropServices.COMException
            or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            AppLog.Write("sound export failed: " + ex.Message);
            try { File.Delete(m4aPath); } catch (IOException) { /* best effort */ }
            return false;
        }
    }
}
