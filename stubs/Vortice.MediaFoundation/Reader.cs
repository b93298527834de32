// Stand-in for the Vortice.MediaFoundation package, which the registry here does not serve.
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;

namespace Vortice.MediaFoundation;

/// <summary>Reading and decoding are Windows' own: every member throws.</summary>
public class IMFSourceReader : ComObject
{
    public IMFMediaType GetNativeMediaType(int streamIndex, int mediaTypeIndex) => throw MediaFactory.NotHere();
    public IMFMediaType GetCurrentMediaType(int streamIndex) => throw MediaFactory.NotHere();
    public IMFMediaType GetCurrentMediaType(SourceReaderIndex index) => GetCurrentMediaType((int)index);
    public void SetCurrentMediaType(int streamIndex, IMFMediaType type) => throw MediaFactory.NotHere();
    public void SetCurrentMediaType(SourceReaderIndex index, IMFMediaType type) => SetCurrentMediaType((int)index, type);
    public void SetStreamSelection(int streamIndex, bool selected) => throw MediaFactory.NotHere();
    public void SetStreamSelection(SourceReaderIndex index, bool selected) => SetStreamSelection((int)index, selected);
    public void SetCurrentPosition(long position) => throw MediaFactory.NotHere();
    public Variant GetPresentationAttribute(SourceReaderIndex index, Guid key) => throw MediaFactory.NotHere();

    public IMFSample? ReadSample(int streamIndex, SourceReaderControlFlag controlFlags, out int actualStreamIndex,
        out SourceReaderFlag streamFlags, out long timestamp) => throw MediaFactory.NotHere();

    public IMFSample? ReadSample(SourceReaderIndex index, SourceReaderControlFlag controlFlags, out int actualStreamIndex,
        out SourceReaderFlag streamFlags, out long timestamp) =>
        ReadSample((int)index, controlFlags, out actualStreamIndex, out streamFlags, out timestamp);
}

/// <summary>A camera or other device; it is Windows' own.</summary>
public class IMFMediaSource : ComObject;
