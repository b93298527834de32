/*
 * Encodes one file through a Media Foundation sink writer in a fragmented MP4 container. GPU
 * textures go to an H.264 stream, and when audio is enabled, 48 kHz stereo 16-bit PCM goes to an
 * AAC stream. The constructor fixes every stream type and calls BeginWriting, so callers then only
 * write samples, then call Finish, then Dispose. Each video frame written is also held so Finish
 * can repeat it up to a requested end time.
 */
using System;
using System.Runtime.InteropServices;
using Priderel.Core;
using Priderel.Windows.Capture;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace Priderel.Windows.Encoding;

// Writes one finalized file: H.264 video plus AAC audio. MPEG-4 segments mean
// every part is independently decodable, and a clean stop is by finalize itself.
public sealed class MfPartWriter : IPartWriter
{
    /// <summary>
    /// Both the PCM input and the AAC output use this rate, so the writer need not resample, and
    /// audio sample durations are derived from it.
    /// </summary>
    private const int WasapiRate = 48000;

    private readonly IMFSinkWriter writer;
    private readonly EncoderSettings settings;
    private readonly int videoStream;
    /// <summary>
    /// Stays -1 when audio is off, and WriteAudio then drops every buffer.
    /// </summary>
    private readonly int audioStream = -1;
    /// <summary>
    /// One frame's length in timestamp units: Units.PerSecond divided by Fps, rounded down;
    /// Math.Max keeps an Fps of zero or less from dividing by zero.
    /// </summary>
    private readonly long frameDuration;
    private ID3D11Texture2D? lastTexture;
    private long lastVideoTime = -1;

    public MfPartWriter(string path, EncoderSettings settings, D3DContext d3d)
    {
        this.settings = settings;
        frameDuration = Units.PerSecond / Math.Max(1, settings.Fps);

        // These attributes must be set before the writer is created; hardware transforms plus the
        // Direct3D manager let the encoder take Direct3D textures as input.
        using var attributes = MediaFactory.MFCreateAttributes(4);
        attributes.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Fmpeg4).CheckError();
        attributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u).CheckError();
        attributes.Set(SinkWriterAttributeKeys.D3DManager, d3d.DeviceManager).CheckError();
        // With throttling off, WriteSample does not wait for the encoder, so a slow encoder shows
        // up as a growing gap in Statistics instead.
        attributes.Set(SinkWriterAttributeKeys.DisableThrottling, 1u).CheckError();

        writer = MediaFactory.MFCreateSinkWriterFromURL(path, null, attributes);

        videoStream = writer.AddStream(VideoOutput());
        // These encoder parameters go in with the input type: a GOP of GopFrames, so one keyframe
        // every 30 frames at 30 fps, unconstrained VBR and low-latency mode.
        using (var encodingParams = MediaFactory.MFCreateAttributes(3))
        {
            encodingParams.Set(MfGuids.GopSize, (uint)settings.GopFrames).CheckError();
            encodingParams.Set(MfGuids.RateControlMode, MfGuids.UnconstrainedVbr).CheckError();
            encodingParams.Set(MfGuids.LowLatencyMode, 1u).CheckError();
            // The input is ARGB32 at the source size while the output is H.264 at Width by Height,
            // so the two sizes may differ.
            using var videoIn = VideoInput();
            writer.SetInputMediaType(videoStream, videoIn, encodingParams);
        }

        if (settings.WithAudio)
        {
            using (var audioOut = AudioOutput())
            {
                audioStream = writer.AddStream(audioOut);
                using var audioIn = AudioInput();
                writer.SetInputMediaType(audioStream, audioIn, null);
            }
        }

        writer.BeginWriting();
        Encoder = EncoderProbe.Describe(writer, videoStream);
    }

    public EncoderInfo Encoder { get; }

    private IMFMediaType VideoOutput()
    {
        var type = MediaFactory.MFCreateMediaType();
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
        type.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264).CheckError();
        type.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)settings.VideoBitrate).CheckError();
        type.Set(MfGuids.Mpeg2Profile, MfGuids.H264ProfileHigh).CheckError(); // H264 high profile as reported by eAVEncH264VProfile_High
        SetFrame(type);
        return type;
    }

    private IMFMediaType VideoInput()
    {
        var type = MediaFactory.MFCreateMediaType();
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
        type.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Argb32).CheckError();
        SetFrame(type, settings.InputWidth, settings.InputHeight);
        return type;
    }

    private void SetFrame(IMFMediaType t) => SetFrame(t, settings.Width, settings.Height);

    /// <summary>
    /// Frame size goes in as a packed width and height pair and frame rate as Fps over 1; scan is
    /// progressive and pixels are square.
    /// </summary>
    private void SetFrame(IMFMediaType t, int width, int height)
    {
        t.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive).CheckError();
        t.Set(MediaTypeAttributeKeys.FrameSize, MfGuids.Pack((uint)width, (uint)height)).CheckError();
        t.Set(MediaTypeAttributeKeys.FrameRate, MfGuids.Pack((uint)settings.Fps, 1)).CheckError();
        t.Set(MediaTypeAttributeKeys.PixelAspectRatio, MfGuids.Pack(1, 1)).CheckError();
    }

    private IMFMediaType AudioOutput()
    {
        var type = MediaFactory.MFCreateMediaType();
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio).CheckError();
        type.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac).CheckError();
        type.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)WasapiRate).CheckError();
        type.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u).CheckError();
        type.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u).CheckError();
        // The AAC rate is given in bytes per second, so the default 160,000 bits becomes 20,000
        // bytes.
        type.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(settings.AudioBitrate / 8)).CheckError();
        return type;
    }

    private IMFMediaType AudioInput()
    {
        var type = MediaFactory.MFCreateMediaType();
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio).CheckError();
        type.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm).CheckError();
        type.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)WasapiRate).CheckError();
        type.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u).CheckError();
        type.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u).CheckError();
        // One block is 2 channels of 2 bytes, which is 4 bytes, so the byte rate is 48000 × 4 =
        // 192,000.
        type.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 2u * 2).CheckError();
        type.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(WasapiRate * 2 * 2)).CheckError();
        return type;
    }

    /// <summary>
    /// The frame must be a TextureFrame, or the cast throws; the texture is encoded first and only
    /// then kept as the repeat source.
    /// </summary>
    public void WriteVideo(IVideoFrame frame, long time100ns)
    {
        var texture = ((TextureFrame)frame).Texture;
        WriteTexture(texture, time100ns);

        // Hold the most recent frame so Finish can carry it to the target length.
        lastTexture?.Dispose();
        // QueryInterface takes a separate reference, which is released on the next frame or in
        // Dispose.
        lastTexture = texture.QueryInterface<ID3D11Texture2D>();
        lastVideoTime = time100ns;
    }

    private void WriteTexture(ID3D11Texture2D tex, long time100ns)
    {
        using var buffer = MediaFactory.MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, tex, 0, false);

        // Stop the buffer from advertising its whole array-element length as used data.
        using (var buffer2d = buffer.QueryInterface<IMF2DBuffer>())
        {
            buffer.CurrentLength = buffer2d.ContiguousLength;
        }

        var sample = MediaFactory.MFCreateSample();
        try
        {
            sample.AddBuffer(buffer);
            sample.SampleTime = time100ns;
            sample.SampleDuration = frameDuration;
            writer.WriteSample(videoStream, sample);
        }
        finally
        {
            sample?.Dispose();
        }
    }

    public void WriteAudio(ReadOnlySpan<short> pcm, long time100ns)
    {
        if (audioStream < 0 || pcm.Length == 0)
        {
            return;
        }

        int bytes = pcm.Length * 2;
        using var buffer = MediaFactory.MFCreateMemoryBuffer(bytes);
        buffer.Lock(out var data, out _, out _);
        try
        {
            Marshal.Copy(pcm.ToArray(), 0, data, pcm.Length);
        }
        finally
        {
            buffer.Unlock();
        }
        buffer.CurrentLength = bytes;

        var sample = MediaFactory.MFCreateSample();
        try
        {
            sample.AddBuffer(buffer);
            sample.SampleTime = time100ns;
            // Stereo frames number pcm.Length / 2, and the multiply comes before the divide: 960
            // shorts give 480 frames, a hundredth of Units.PerSecond.
            sample.SampleDuration = pcm.Length / 2 * Units.PerSecond / WasapiRate;
            writer.WriteSample(audioStream, sample);
        }
        finally
        {
            sample?.Dispose();
        }
    }

    /// <summary>The sink writer's counters for the video stream; null when it gives none, as after Dispose.</summary>
    public VideoStatistics? Statistics()
    {
        // A zero native pointer, as after Dispose, returns null instead of calling into a released
        // writer.
        if (writer.NativePointer == 0) return null;
        try
        {
            var s = writer.GetStatistics(videoStream);
            // LastTimestampProcessed is in 100-ns units, so dividing by 10,000,000 gives seconds.
            return new VideoStatistics(s.NumSamplesReceived, s.NumSamplesEncoded, s.NumSamplesProcessed, s.LastTimestampProcessed / 10_000_000.0);
        }
        catch (SharpGen.Runtime.SharpGenException) { return null; }
    }

    /// <summary>
    /// Padding needs an end, a held frame and room after it: with the last frame at 9 s, an end of
    /// 10 s and 1/30 s frames, that frame is written again at 10 s minus one frame. Finalize then
    /// closes the file, so no writes may follow.
    /// </summary>
    public void Finish(long? end100ns)
    {
        // Repeating the last frame up to the part length trues the duration.
        if (end100ns is { } end && lastTexture != null && end - frameDuration > lastVideoTime)
        {
            WriteTexture(lastTexture, end - frameDuration);
        }
        writer.Finalize();
    }

    /// <summary>
    /// Dispose does not call Finalize, so Finish has to come first for the file to be written out.
    /// </summary>
    public void Dispose()
    {
        lastTexture?.Dispose();
        writer.Dispose();
    }
}
