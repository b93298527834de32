// Stand-in for the Vortice.MediaFoundation package, which the registry here does not serve.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>Creates the value holders here; whatever needs Windows' Media Foundation throws.</summary>
public static class MediaFactory
{
    public static Result MFStartup(bool useLightVersion) => throw NotHere();
    public static Result MFShutdown() => throw NotHere();
    public static IMFAttributes MFCreateAttributes(int initialSize) => new();
    public static IMFMediaType MFCreateMediaType() => new();
    public static IMFSample MFCreateSample() => new();
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new(maxLength);
    public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes? attributes = null) => throw NotHere();
    public static IMFSourceReader MFCreateSourceReaderFromMediaSource(IMFMediaSource source, IMFAttributes? attributes) => throw NotHere();
    public static IMFActivateCollection MFEnumVideoDeviceSources() => throw NotHere();
    public static IMFMediaSource MFCreateDeviceSource(IMFAttributes attributes) => throw NotHere();
    public static IMFSinkWriter MFCreateSinkWriterFromURL(string url, ComObject? byteStream, IMFAttributes? attributes) => throw NotHere();
    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, int subresourceIndex, bool bottomUpWhenLinear) => throw NotHere();
    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => throw NotHere();
    public static IMFActivateCollection MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType) => throw NotHere();

    internal static PlatformNotSupportedException NotHere() => new("Media Foundation is part of Windows.");
}
