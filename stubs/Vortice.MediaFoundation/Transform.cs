// Stand-in for the Vortice.MediaFoundation package, which the registry here does not serve.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>Transforms are Windows' own: every member throws.</summary>
public class IMFTransform : ComObject
{
    public IMFAttributes Attributes => throw MediaFactory.NotHere();
    public void SetInputType(int streamId, IMFMediaType? type, int flags) => throw MediaFactory.NotHere();
    public void SetOutputType(int streamId, IMFMediaType? type, int flags) => throw MediaFactory.NotHere();
    public IMFMediaType GetOutputCurrentType(int streamId) => throw MediaFactory.NotHere();
    public IMFMediaType GetOutputAvailableType(int streamId, int typeIndex) => throw MediaFactory.NotHere();
    public OutputStreamInfo GetOutputStreamInfo(int streamId) => throw MediaFactory.NotHere();
    public void ProcessMessage(TMessageType message, UIntPtr param) => throw MediaFactory.NotHere();
    public void ProcessInput(int streamId, IMFSample sample, int flags) => throw MediaFactory.NotHere();

    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer buffer, out int status) =>
        throw MediaFactory.NotHere();
}

public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
}

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public ComObject? Events;
}
