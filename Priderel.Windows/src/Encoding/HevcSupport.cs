/*
 * Finds HEVC video encoders through Media Foundation and gets what an MP4 needs to describe an
 * HEVC stream. Encoders enumerates hardware and then software encoders once and caches the result.
 * ParameterSets tries each synchronous encoder through FromEncoder, which configures it with Type
 * and reads the VPS/SPS/PPS from its output type or, failing that, from NAL units produced by
 * EncodeForSets and Drain. StsdBox writes a tiny MP4 with a sink writer and cuts the stsd box out
 * with FindBox, while Nals and Complete parse Annex B streams for both paths.
 */
using System.IO;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace Priderel.Windows.Encoding;

public static class HevcSupport
{
  private	const uint EnumSync     = 0x1;
  private	const uint EnumAsync    = 0x2;
  private	const uint EnumHardware = 0x4;
  private	const uint EnumSortAndFilter = 0x40;

  public const uint ProfileMain = 1;

  private	const int NeedMoreInput = -1072861838; /* MF_E_TRANSFORM_NEED_MORE_INPUT */
  private	const int StreamChange  = -1072861855; /* MF_E_TRANSFORM_STREAM_CHANGE */

  /// <summary>
  /// Filled once by Encoders and stored even when empty, so a failed enumeration is not retried.
  /// </summary>
  private	static IReadOnlyList<Encoder>? cached;

  public	static IReadOnlyList<Encoder> Encoders()
  {
    var c = cached;

    if (c is not null) return c;

    var list = new List<Encoder>();

    var info = new RegisterTypeInfo
    {
      GuidMajorType = MediaTypeGuids.Video,
      GuidSubtype = VideoFormatGuids.Hevc
    };

    // The hardware pass runs first, so hardware encoders precede software ones, and each entry is
    // tagged with its pass.
    foreach (var hardware in new[] { true, false })
    {
      // A failed enumeration in one pass is swallowed, so the other pass still contributes.
      try
      {
        var flags = (hardware ? EnumHardware : EnumSync | EnumAsync) | EnumSortAndFilter;
        using var acts = MediaFactory.MFTEnumEx(
          TransformCategoryGuids.VideoEncoder, flags, null, info);

        foreach (var a in acts)
        {
          string name;

          // A missing friendly name still lists the encoder, as "(unnamed)".
          try { name = a.GetString(TransformAttributeKeys.MftFriendlyNameAttribute); }
          catch (SharpGen.Runtime.SharpGenException) { name = "(unnamed)"; }

          list.Add(new Encoder(name, hardware));
        }
      }
      catch (SharpGen.Runtime.SharpGenException) { }
    }

    cached = list;

    return list;
  }

  /// <summary>
  /// Returns Annex B VPS/SPS/PPS bytes from the first encoder that yields all three, or null; log
  /// receives the reasons.
  /// </summary>
  public	static byte[]? ParameterSets(int width, int height, int fps, int bitrate,
    Action<string>? log = null)
  {
    var info = new RegisterTypeInfo
    {
      GuidMajorType = MediaTypeGuids.Video,
      GuidSubtype = VideoFormatGuids.Hevc
    };

    try
    {
      // Only synchronous transforms are enumerated, because FromEncoder drives each one with
      // direct ProcessInput and ProcessOutput calls.
      using var acts = MediaFactory.MFTEnumEx(
        TransformCategoryGuids.VideoEncoder,
        EnumSync | EnumSortAndFilter, null, info);

      foreach (var a in acts)
      {
        var r = FromEncoder(a, width, height, fps, bitrate, log);

        // The first complete result wins, and each failed encoder has already been shut down
        // inside FromEncoder.
        if (r is not null) return r;
      }
    }
    catch (SharpGen.Runtime.SharpGenException e)
    {
      log?.Invoke($"hevc: no synchronous encoder (0x{e.HResult:X8})");
    }

    return null;
  }

  private	static byte[]? FromEncoder(IMFActivate a, int width, int height, int fps,
    int bitrate, Action<string>? log)
  {
    IMFTransform? t = null;
    // Records the stage reached, so the log in the catch says where configuration failed.
    var step = "activate";

    try
    {
      var r = a.ActivateObject(typeof(IMFTransform).GUID, out t);

      r.CheckError();

      if (t is null) return null;

      step = "output type";

      // The output type is set before the input type, the order Media Foundation encoders take
      // them in, and it asks for Main profile at the requested bitrate.
      using (var ot = Type(VideoFormatGuids.Hevc, width, height, fps))
      {
        r = ot.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitrate);

        r.CheckError();

        r = ot.Set(MfGuids.Mpeg2Profile, ProfileMain);

        r.CheckError();

        t.SetOutputType(0, ot, 0);
      }

      step = "input type";

      using (var it = Type(VideoFormatGuids.NV12, width, height, fps))
      {
        t.SetInputType(0, it, 0);
      }

      step = "current output type";

      // The blob on the current output type is used only if Complete finds all three NAL types;
      // otherwise real encoding follows.
      using (var o = t.GetOutputCurrentType(0))
      {
        var sets = Blob(o, SequenceHeader);

        if (sets is { Length: > 0 } && Complete(sets)) return sets;
      }

      step = "encode";

      var encoded = EncodeForSets(t, width, height, fps);

      if (encoded is not null) return encoded;

      log?.Invoke("hevc: the encoder gave no VPS/SPS/PPS in 30 frames");
    }
    catch (Exception e) when (e is not OutOfMemoryException)
    {
      // Anything but OutOfMemoryException becomes null here, so ParameterSets moves on to the next
      // encoder.
      log?.Invoke($"hevc: parameter sets failed at {step} 0x{e.HResult:X8} {e.Message}");
    }
    finally
    {
      // Runs on every path; errors from shutting down the activation object are ignored.
      t?.Dispose();

      try { a.ShutdownObject(); } catch (Exception) { }
    }

    return null;
  }

  /// <summary>
  /// Returns the whole stsd box, header included, from an MP4 the sink writer produced for these
  /// settings, or null with a log message.
  /// </summary>
  public	static byte[]? StsdBox(string tempDir, int width, int height, int fps,
    int bitrate, byte[] parameterSets, Action<string>? log = null)
  {
    // Process id plus a fresh GUID keeps callers from sharing a temp file, and the finally deletes
    // it on every path.
    var path = Path.Combine(tempDir, $"hevc-stsd-{Environment.ProcessId}-{Guid.NewGuid():N}.mp4");
    var step = "create";

    try
    {
      using (var a = MediaFactory.MFCreateAttributes(1))
      {
        var r = a.Set(TranscodeAttributeKeys.TranscodeContainertype,
          TranscodeContainerTypeGuids.Mpeg4);

        r.CheckError();

        using var w = MediaFactory.MFCreateSinkWriterFromURL(path, null, a);
        int stream;
        using (var ot = Type(VideoFormatGuids.Hevc, width, height, fps))
        {
          r = ot.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitrate);

          r.CheckError();

          r = ot.Set(MfGuids.Mpeg2Profile, ProfileMain);

          r.CheckError();

          step = "AddStream";
          stream = w.AddStream(ot);
        }

        using (var it = Type(VideoFormatGuids.NV12, width, height, fps))
        {
          step = "SetInputMediaType";
          w.SetInputMediaType(stream, it, null);
        }

        step = "BeginWriting";
        w.BeginWriting();

        // NV12 is a full luma plane plus a half-size chroma plane: 1920×1080 gives 2,073,600 +
        // 1,036,800 = 3,110,400 bytes.
        var frameBytes = width * height * 3 / 2;
        var frame = new byte[frameBytes];

        // Every byte at 128 gives mid-grey luma and neutral chroma.
        Array.Fill(frame, (byte)128);
        // One second in Core.Units divided by fps, with fps clamped to 1 so a zero rate cannot
        // divide by zero.
        var duration = Core.Units.PerSecond / Math.Max(1, fps);

        for (var i = 0; i < 2; i++)
        {
          using var buffer = MediaFactory.MFCreateMemoryBuffer(frameBytes);
          buffer.Lock(out var data, out _, out _);

          try { Marshal.Copy(frame, 0, data, frameBytes); }
          finally { buffer.Unlock(); }

          buffer.CurrentLength = frameBytes;

          using var sample = MediaFactory.MFCreateSample();
          sample.AddBuffer(buffer);
          sample.SampleTime = i * duration;
          sample.SampleDuration = duration;

          step = "WriteSample";
          w.WriteSample(stream, sample);
        }

        step = "Finalize";
        // Finalize completes the file, and leaving the using block releases the writer before the
        // file is read back.
        w.Finalize();
      }

      step = "read";

      var bytes = File.ReadAllBytes(path);
      var box = FindBox(bytes, 0, bytes.Length, ["moov", "trak", "mdia", "minf", "stbl", "stsd"]);

      if (box is null)
      {
        log?.Invoke("hevc: no stsd box in the plain-mp4 sample");
        return null;
      }

      return box;
    }
    catch (Exception e) when (e is not OutOfMemoryException)
    {
      log?.Invoke($"hevc: stsd sample failed at {step} 0x{e.HResult:X8} {e.Message}");
      return null;
    }
    finally
    {
      try { File.Delete(path); } catch (Exception) { }
    }
  }

  /// <summary>
  /// Scans the boxes in d between start and end for pathNames[0] and recurses inside it for the
  /// rest, returning a copy of the last box. The first matching box is entered; if the rest of the
  /// path is not inside it, the result is null and later siblings are not tried.
  /// </summary>
  public	static byte[]? FindBox(byte[] d, int start, int end, string[] pathNames)
  {
    var off = start;

    while (off + 8 <= end)
    {
      // The size is big-endian and counts the 8-byte header: 00 00 00 18 followed by "ftyp" is a
      // 24-byte box.
      long size = (uint)(d[off] << 24 | d[off + 1] << 16 | d[off + 2] << 8 | d[off + 3]);
      var type = System.Text.Encoding.ASCII.GetString(d, off + 4, 4);
      var payload = 8;

      // Size 1 means a 64-bit size follows the type, reversed so BitConverter reads it on a
      // little-endian machine. If those 16 bytes don't fit, size stays 1 and the check below
      // returns null.
      if (size == 1 && off + 16 <= end)
      {
        size = (long)BitConverter.ToUInt64(
          [d[off + 15], d[off + 14], d[off + 13], d[off + 12],
           d[off + 11], d[off + 10], d[off + 9], d[off + 8]], 0);

        payload = 16;
      }
      else if (size == 0)
      {
        // Size 0 means the box runs to the end of the range.
        size = end - off;
      }

      // A box smaller than its own header or running past end ends the whole search with null.
      if (size < payload || off + size > end) return null;

      if (type == pathNames[0])
      {
        if (pathNames.Length == 1) return d[off..(int)(off + size)];

        // stsd holds 4 bytes of version and flags and a 4-byte entry count before its entries, so
        // those 8 bytes are skipped.
        var inner = off + payload + (type == "stsd" ? 8 : 0);

        return FindBox(d, inner, (int)(off + size), pathNames[1..]);
      }

      off += (int)size;
    }

    return null;
  }

  /// <summary>
  /// Builds a progressive video type with square pixels and a rate of fps/1. Each Set is checked,
  /// so a rejected attribute throws, and the caller disposes the result.
  /// </summary>
  private	static IMFMediaType Type(Guid subtype, int width, int height, int fps)
  {
    var t = MediaFactory.MFCreateMediaType();

    t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
    t.Set(MediaTypeAttributeKeys.Subtype, subtype).CheckError();
    t.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive).CheckError();
    t.Set(MediaTypeAttributeKeys.FrameSize, MfGuids.Pack((uint)width, (uint)height)).CheckError();
    t.Set(MediaTypeAttributeKeys.FrameRate, MfGuids.Pack((uint)Math.Max(1, fps), 1)).CheckError();
    t.Set(MediaTypeAttributeKeys.PixelAspectRatio, MfGuids.Pack(1, 1)).CheckError();

    return t;
  }

  /// <summary>
  /// A missing or unreadable attribute gives null instead of an exception.
  /// </summary>
  private	static byte[]? Blob(IMFAttributes a, Guid key)
  {
    try { return a.GetBlob(key); }
    catch (SharpGen.Runtime.SharpGenException) { return null; }
  }

  /// <summary>
  /// Feeds up to 30 grey frames and keeps the first VPS, SPS and PPS NAL units of the output,
  /// returning null if any of the three never appears.
  /// </summary>
  private	static byte[]? EncodeForSets(IMFTransform t, int width, int height, int fps)
  {
    t.ProcessMessage(TMessageType.NotifyBeginStreaming, UIntPtr.Zero);
    t.ProcessMessage(TMessageType.NotifyStartOfStream, UIntPtr.Zero);

    var frameBytes = width * height * 3 / 2;
    var frame = new byte[frameBytes];

    Array.Fill(frame, (byte)128);
    var duration = Core.Units.PerSecond / Math.Max(1, fps);
    var found = new Dictionary<int, byte[]>();

    for (var i = 0; i < 30; i++)
    {
      using var buffer = MediaFactory.MFCreateMemoryBuffer(frameBytes);
      buffer.Lock(out var data, out _, out _);

      try { Marshal.Copy(frame, 0, data, frameBytes); }
      finally { buffer.Unlock(); }

      buffer.CurrentLength = frameBytes;

      using var sample = MediaFactory.MFCreateSample();
      sample.AddBuffer(buffer);
      sample.SampleTime = i * duration;
      sample.SampleDuration = duration;
      t.ProcessInput(0, sample, 0);

      // Drain runs after every frame, and the loop stops early only once output appeared and all
      // three are found.
      if (Drain(t, found) && found.Count == 3) break;
    }

    if (found.Count < 3)
    {
      // The drain command flushes output the encoder still holds before one last collection.
      t.ProcessMessage(TMessageType.CommandDrain, UIntPtr.Zero);
      Drain(t, found);
    }

    if (found.Count < 3) return null;

    var blob = new List<byte>();

    // Types 32, 33 and 34 are VPS, SPS and PPS, each given a 00 00 00 01 start code, in that
    // order.
    foreach (var type in new[] { 32, 33, 34 })
    {
      blob.AddRange([0, 0, 0, 1]);
      blob.AddRange(found[type]);
    }

    return blob.ToArray();
  }

  /// <summary>
  /// Pulls output until the encoder needs input or 64 pulls pass, keeping the first NAL of types 32
  /// to 34, and returns true if any sample came out.
  /// </summary>
  private	static bool Drain(IMFTransform t, Dictionary<int, byte[]> found)
  {
    var produced = false;

    for (var i = 0; i < 64; i++)
    {
      var info = t.GetOutputStreamInfo(0);
      var provides = (info.Flags & 0x300) != 0; /* provides or can provide samples */
      IMFSample? sample = null;

      // The encoder does not allocate here, so a sample is supplied with its stated size or at
      // least 1 MiB.
      if (!provides)
      {
        sample = MediaFactory.MFCreateSample();

        using var buffer = MediaFactory.MFCreateMemoryBuffer(Math.Max(info.Size, 1024 * 1024));

        sample.AddBuffer(buffer);
      }

      var box = new OutputDataBuffer { StreamID = 0, Sample = sample };
      var r = t.ProcessOutput(ProcessOutputFlags.None, 1, ref box, out _);

      // These codes are checked before CheckError, so they steer the loop instead of throwing.
      if (r.Code == NeedMoreInput)
      {
        sample?.Dispose();

        return produced;
      }

      // On a stream change the first available output type is applied and the pull is retried.
      if (r.Code == StreamChange)
      {
        sample?.Dispose();

        using (var ta = t.GetOutputAvailableType(0, 0))
        {
          t.SetOutputType(0, ta, 0);
        }

        continue;
      }

      r.CheckError();

      using (var out0 = box.Sample!)
      using (var buffer = out0.ConvertToContiguousBuffer())
      {
        // len, not the buffer's maximum, bounds the copy.
        buffer.Lock(out var data, out var max, out var len);

        var bytes = new byte[len];

        try { Marshal.Copy(data, bytes, 0, len); }
        finally { buffer.Unlock(); }

        foreach (var (type, nal) in Nals(bytes))
        {
          if (type is >= 32 and <= 34 && !found.ContainsKey(type)) found[type] = nal;
        }
      }

      box.Events?.Dispose();
      produced = true;
    }

    return produced;
  }

  /// <summary>
  /// Splits an Annex B stream at 00 00 01 start codes and yields each NAL's bytes without the start
  /// code. The type is bits 1 to 6 of the first byte: 0x40 gives 32, 0x42 gives 33 and 0x44 gives
  /// 34.
  /// </summary>
  public	static IEnumerable<(int Type, byte[] Nal)> Nals(byte[] data)
  {
    var starts = new List<(int At, int Start)>();

    for (var i = 0; i + 3 <= data.Length; i++)
    {
      if (data[i] != 0 || data[i + 1] != 0 || data[i + 2] != 1) continue;

      // Stores the content offset and whether a preceding zero made the start code 4 bytes, so the
      // previous NAL ends before that zero; i then skips past the code.
      starts.Add((i + 3, i > 0 && data[i - 1] == 0 ? 4 : 3));
      i += 2;
    }

    for (var i = 0; i < starts.Count; i++)
    {
      var content = starts[i].At;
      // The last NAL runs to the end of data, and an empty one between adjacent start codes is
      // skipped.
      var end = i + 1 < starts.Count ? starts[i + 1].At - starts[i + 1].Start : data.Length;

      if (end <= content) continue;

      yield return ((data[content] >> 1) & 0x3F, data[content..end]);
    }
  }

  /// <summary>
  /// True only if at least one VPS, SPS and PPS appear; an empty array gives false.
  /// </summary>
  public	static bool Complete(byte[] annexB)
  {
    var vps = false;
    var sps = false;
    var pps = false;

    foreach (var (type, _) in Nals(annexB))
    {
      vps |= type == 32;
      sps |= type == 33;
      pps |= type == 34;
    }

    return vps && sps && pps;
  }

  /// <summary>
  /// The key FromEncoder reads from the encoder's current output type.
  /// </summary>
  public	static readonly Guid SequenceHeader =
    new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
  public	static readonly Guid SampleDescription =
    new("261e9d83-9529-4b8f-a111-8b9c950a81a9");
  public	static readonly Guid CurrentSampleEntry =
    new("9aa7e155-b64a-4c1d-a500-455d600b6560");

  /// <summary>
  /// Hardware is true for entries from the hardware enumeration pass.
  /// </summary>
  public	sealed record Encoder(string Name, bool Hardware);
}
