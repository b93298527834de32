// Stand-in for the Vortice.MediaFoundation package, which the registry here does not serve.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>Holds its buffers with a time and a duration.</summary>
public class IMFSample : IMFAttributes
{
    private readonly List<IMFMediaBuffer> buffers = [];

    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }
    public int TotalLength => buffers.Sum(b => b.CurrentLength);

    public void AddBuffer(IMFMediaBuffer buffer) => buffers.Add(buffer);

    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        var whole = new IMFMediaBuffer(TotalLength);
        foreach (var b in buffers)
        {
            b.Data.AsSpan(0, b.CurrentLength).CopyTo(whole.Data.AsSpan(whole.CurrentLength));
            whole.CurrentLength += b.CurrentLength;
        }
        return whole;
    }
}

/// <summary>A byte array at a fixed address, of which CurrentLength bytes are data.</summary>
public class IMFMediaBuffer : ComObject
{
    internal IMFMediaBuffer(int maxLength) => Data = GC.AllocateArray<byte>(maxLength, pinned: true);

    internal byte[] Data { get; }
    public int CurrentLength { get; set; }

    public void Lock(out nint buffer, out int maxLength, out int currentLength)
    {
        buffer = Marshal.UnsafeAddrOfPinnedArrayElement(Data, 0);
        maxLength = Data.Length;
        currentLength = CurrentLength;
    }

    public void Unlock() { }
}

public class IMF2DBuffer : ComObject
{
    public int ContiguousLength => throw MediaFactory.NotHere();
    public void Lock2D(out nint scanline0, out int pitch) => throw MediaFactory.NotHere();
    public void Unlock2D() => throw MediaFactory.NotHere();
}
