using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace Priderel.Windows.Editing;

/// <summary>
/// The area of the encoded frames that is the picture, taken from the apertures in the
/// media type.
/// <para>
/// A video track holds its frames in whole macroblocks. A picture that is not a multiple of
/// sixteen in size is padded out, and the apertures say where the picture sits in the frame
/// and how big it is. A frame with no apertures is taken whole, from the corner.
/// </para>
/// </summary>
internal static class VideoArea
{
    /// <summary>
    /// Where the picture sits in the frame and how big it is, followed by the frame's own
    /// size.
    /// </summary>
    public readonly record struct Rect(
        int X, int Y,       // where the picture starts in the frame
        int Width, int Height, // the picture
        int CodedWidth, int CodedHeight); // the whole frame of the track

    /// <summary>The picture a native media type says it decodes to: the aperture, or the corner.</summary>
    public static Rect Of(IMFMediaType t)
    {
        ulong size = t.GetUInt64(MediaTypeAttributeKeys.FrameSize);
        // The width sits in the high 32 bits and the height in the low, e.g. 1920 and 1088 for a
        // padded 1080-line picture.
        int cw = (int)(size >> 32), ch = (int)(size & 0xFFFFFFFFUL);
        var area = Aperture(t, cw, ch);
        // Without an aperture the picture is the whole frame, from the corner.
        return area is { } a ? new Rect(a.x, a.y, a.width, a.height, cw, ch)
                             : new Rect(0, 0, cw, ch, cw, ch);
    }

    /// <summary>Where the picture stands in the frame the reader decodes: the aperture's offset.</summary>
    public static (int x, int y) Offset(IMFMediaType decoded, Rect native, int decodedW, int decodedH)
    {
        var point = Aperture(decoded, decodedW, decodedH);
        // The decoded type's own aperture comes first. Otherwise the native offset holds only when
        // the decoder gives the coded size unchanged, and else the picture is taken from the
        // corner.
        return point is { } p ? (p.x, p.y)
             : decodedW == native.CodedWidth && decodedH == native.CodedHeight ? (native.X, native.Y) : (0, 0);
    }

    /// <summary>The picture's place and size, from the apertures the media type carries.</summary>
    private static (int x, int y, int width, int height)? Aperture(IMFMediaType t, int cw, int ch)
    {
        // The minimum display aperture first, then the geometric one.
        foreach (Guid key in new[] { MediaTypeAttributeKeys.MinimumDisplayAperture, MediaTypeAttributeKeys.GeometricAperture })
        {
            byte[]? blob;
            try { blob = t.GetBlob(key); } catch (SharpGenException) { blob = null; }
            // A blob shorter than 16 bytes is passed over. The first key that gives an area wins,
            // so the minimum display aperture is preferred.
            if (blob is not { Length: >= 16 }) continue;
            var area = Parse(blob, cw, ch);
            if (area != null) return area;
        }
        return null;
    }

    /// <summary>
    /// The picture's place and size read from an aperture blob, or null when the blob does
    /// not give one.
    /// </summary>
    public static (int x, int y, int width, int height)? Parse(byte[] b, int cw, int ch)
    {
        return Priderel.Core.DisplayAperture.Parse(b, cw, ch);
    }
}
