using Vortice.MediaFoundation;

namespace Priderel.Windows.Encoding;

public static class EncoderProbe
{
    private const uint EnumSync = 1u;
    private const uint EnumAsync = 2u;
    private const uint EnumHardware = 4u;
    private const uint EnumSortAndFilter = 64u;

    /// <summary>The H.264 encoder transforms this machine has *installed*, found by enumeration, which touches no
    /// hardware and opens nothing.</summary>
    public static List<Installed> InstalledH264Encoders()
    {
        List<Installed> found = [];
        RegisterTypeInfo output = new()
        {
            GuidMajorType = MediaTypeGuids.Video,
            GuidSubtype = VideoFormatGuids.H264
        };
        Guid clsid = default;

        // Once for hardware, once for software. Asking for hardware first and taking whatever it gives is not the
        // same as asking for both, and "the encoders on this machine" means both.
        foreach (bool hardware in new[] { true, false })
        {
            // Each pass has its own try, so a failed hardware enumeration still lets the software
            // pass run.
            try
            {
                using IMFActivateCollection activates = MediaFactory.MFTEnumEx(
                    TransformCategoryGuids.VideoEncoder,
                    (hardware ? EnumHardware : (EnumSync | EnumAsync)) | EnumSortAndFilter,
                    null,
                    output);

                foreach (IMFActivate activate in activates)
                {
                    // A throw here abandons the rest of this pass but keeps the entries already
                    // added.
                    activate.GetGUID(TransformAttributeKeys.MftTransformClsidAttribute, ref clsid);
                    found.Add(new Installed(Text(activate, TransformAttributeKeys.MftFriendlyNameAttribute) ?? "(unnamed)", hardware, clsid));
                }
            }
            catch (SharpGen.Runtime.SharpGenException)
            {
                // This enumeration is best-effort.
            }
        }

        return found;
    }

    internal static string Text(IMFAttributes attributes, Guid key)
    {
        try
        {
            return Clean(attributes.GetString(key));
        }
        catch (SharpGen.Runtime.SharpGenException)
        {
            return null;   // the caller reports its own fallbacks
        }
    }

    internal static string Clean(string s)
    {
        string cleaned = s?.Trim('\0', ' ', '\t', '\r', '\n');
        // Null, or only NUL and whitespace, becomes null so callers can chain ?? fallbacks; "\0
        // Foo \n" gives "Foo".
        return cleaned is { Length: > 0 } ? cleaned : null;
    }

    /// <summary>The Microsoft basic H.264 <i>encoder</i>'s CLSID.</summary>
    private static readonly Guid MicrosoftSoftwareH264 = new("6CA50344-051A-4DED-9779-A43305165E35");

    /// <summary>MFT_CATEGORY_VIDEO_PROCESSOR.
    /// {302EA3FC-AA5F-47F9-9F7A-C2188BB16302}</summary>
    private static readonly Guid VideoProcessorCategory = new("302EA3FC-AA5F-47F9-9F7A-C2188BB16302");

    /// <param name="Hardware">Whether the transform was enumerated as a hardware encoder.</param>
    /// <param name="Clsid">Which transform.</param>
    public sealed record Installed(string Name, bool Hardware, Guid Clsid);

    /// <summary>Which encoder the sink writer is using for the given stream. Walks the stream's transforms
    /// (IMFSinkWriterEx's <c>GetTransformForStream</c>) and asks each transform's attributes for its
    /// <c>MF_TRANSFORM_FRIENDLY_NAME</c>.
    ///
    /// Never throws: what cannot be read is reported in the trail instead.</summary>
    public static EncoderInfo Describe(IMFSinkWriter writer, int stream)
    {
        List<string> trail = [];
        string name = null;
        bool hardware = false;
        Guid encoderClsid = Guid.Empty;

        try
        {
            using IMFSinkWriterEx ex = ((SharpGen.Runtime.ComObject)writer).QueryInterface<IMFSinkWriterEx>();

            List<Installed> installed = null;

            // The walk ends at the first index the sink writer rejects; 16 only bounds it in case
            // no index is ever rejected.
            for (int index = 0; index < 16; index++)
            {
                Guid category;
                IMFTransform transform;

                try
                {
                    ex.GetTransformForStream(stream, index, out category, out transform);
                }
                catch (SharpGen.Runtime.SharpGenException)
                {
                    // A failure here is taken as "no transform at this index", so anything after a
                    // gap is not listed.
                    break;
                }

                using (transform)
                {
                    string named = null;
                    bool isHardware = false, asked = false;
                    Guid clsid = Guid.Empty;

                    try
                    {
                        using IMFAttributes store = transform.Attributes;
                        // Set only once the attribute store was obtained, so false below means the
                        // transform exposed no attributes at all.
                        asked = true;
                        named = Text(store, TransformAttributeKeys.MftFriendlyNameAttribute);
                        // Hardware is inferred from a non-blank hardware URL; Text turns a missing
                        // or blank value into null.
                        isHardware = Text(store, TransformAttributeKeys.MftEnumHardwareUrlAttribute) != null;
                        store.GetGUID(TransformAttributeKeys.MftTransformClsidAttribute, ref clsid);
                    }
                    catch (SharpGen.Runtime.SharpGenException) { }

                    bool encoder = category == TransformCategoryGuids.VideoEncoder;
                    if (encoder)
                    {
                        // No friendly name, but a CLSID: look it up among the encoders this machine has installed.
                        if (named == null && clsid != Guid.Empty)
                        {
                            // Enumerated at most once per call, and only when an unnamed encoder
                            // with a CLSID turns up.
                            installed ??= InstalledH264Encoders();
                            Installed match = installed.FirstOrDefault(x => x.Clsid == clsid);
                            named = match?.Name;
                            // OR keeps a hardware flag already read from the attributes even when
                            // the installed entry says software.
                            isHardware |= match?.Hardware ?? false;
                        }
                        if (named == null && clsid == MicrosoftSoftwareH264)
                        {
                            named = "H264 Encoder MFT (Microsoft, software)";
                        }

                        named ??= asked ? "unnamed encoder" : "software encoder (the transform exposes no attributes, so it is not a hardware one)";
                        // If the stream carries more than one encoder transform, the last one
                        // reported wins.
                        name = named; hardware = isHardware; encoderClsid = clsid;
                    }

                    trail.Add((encoder ? "encoder" : category == VideoProcessorCategory ? "video processor" : $"transform {category}") + ": "
                        + (named ?? (clsid != Guid.Empty ? clsid.ToString() : "unnamed")) + (isHardware ? " [hardware]" : ""));
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any other failure, including the QueryInterface, stops the walk but keeps the trail
            // gathered so far; OutOfMemoryException still propagates.
            trail.Add($"not readable: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}");
        }

        return new EncoderInfo(
            name ?? "not identified (the sink writer listed no encoder transform)",
            hardware,
            encoderClsid == Guid.Empty ? "" : encoderClsid.ToString(),
            string.Join(" → ", trail));
    }
}

/// <summary>The encoder the sink writer chose: its name, whether it is hardware, its CLSID ("" when unknown) and the
/// stream's transforms in order.</summary>
public sealed record EncoderInfo(string Name, bool Hardware, string Clsid, string Chain);
