using System.Buffers.Binary;
using System.Numerics;

namespace Priderel.Core;

public static partial class ForeignRepair
{
    /// <summary>The video codecs a broken file is repaired in.</summary>
    public enum Codec { H264, Hevc }

    /// <summary>A PCM audio format: channel count, sample rate, bytes per sample and encoding.</summary>
    internal sealed record PcmFormat(int Channels, double Rate, int BytesPerSample, bool Float, bool BigEndian, bool Unsigned8);

    /// <summary>Which reference a recovery uses: its codec, sample entry, parameter sets, template
    /// track and reference, whether it came from the stream, and an optional note.</summary>
    internal sealed record Choice(Codec Codec, byte[] Entry, ParamSets Params, Mp4MediaTrack Template, Reference Ref, bool FromStream, string? Note = null)
    {
        /// <summary>
        /// Codec, entry and parameter sets all come from the reference, with its video track as the
        /// template; the choice is marked as not from the stream and carries no note.
        /// </summary>
        public static Choice Of(Reference r) => new(r.Codec, r.VideoEntry, r.Params, r.Video, r, false);
    }

    /// <summary>One video sample: its offset and length in the file, whether it is a key frame, and
    /// whether its picture size is proven (a scan never proves it).</summary>
    internal readonly record struct VideoFrame(long Offset, long Length, bool Key, bool SizeKnown = false);
}
