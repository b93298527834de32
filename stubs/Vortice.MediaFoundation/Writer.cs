// Stand-in for the Vortice.MediaFoundation package, which the registry here does not serve.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>Encoding and writing are Windows' own: every member throws.</summary>
public class IMFSinkWriter : ComObject
{
    public int AddStream(IMFMediaType targetType) => throw MediaFactory.NotHere();
    public void SetInputMediaType(int streamIndex, IMFMediaType inputType, IMFAttributes? encodingParameters) => throw MediaFactory.NotHere();
    public void BeginWriting() => throw MediaFactory.NotHere();
    public void WriteSample(int streamIndex, IMFSample sample) => throw MediaFactory.NotHere();
#pragma warning disable CS0465
    public void Finalize() => throw MediaFactory.NotHere();
#pragma warning restore CS0465
    public SinkWriterStatistics GetStatistics(int streamIndex) => throw MediaFactory.NotHere();
}

public class IMFSinkWriterEx : IMFSinkWriter
{
    public void GetTransformForStream(int streamIndex, int transformIndex, out Guid category, out IMFTransform transform) =>
        throw MediaFactory.NotHere();
}

public struct SinkWriterStatistics
{
    public long LastTimestampProcessed;
    public ulong NumSamplesReceived;
    public ulong NumSamplesEncoded;
    public ulong NumSamplesProcessed;
}
