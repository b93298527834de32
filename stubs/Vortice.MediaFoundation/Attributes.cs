// Stand-in for the Vortice.MediaFoundation package, which the registry here does not serve.
using System.Collections;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>Keeps each value set in it under its key and gives it back.</summary>
public class IMFAttributes : ComObject
{
    private static readonly Result NotFound = unchecked((int)0xC00D36E6); // MF_E_ATTRIBUTENOTFOUND
    private readonly Dictionary<Guid, object> values = [];

    public Result Set(Guid key, uint value) => Keep(key, value);
    public Result Set(Guid key, ulong value) => Keep(key, value);
    public Result Set(Guid key, Guid value) => Keep(key, value);
    public Result Set(Guid key, ComObject value) => Keep(key, value);
    public Result SetBlob(Guid key, byte[] value) => Keep(key, value);
    public Result SetString(Guid key, string value) => Keep(key, value);
    public uint GetUInt32(Guid key) => Get<uint>(key);
    public ulong GetUInt64(Guid key) => Get<ulong>(key);
    public void GetGUID(Guid key, ref Guid value) => value = Get<Guid>(key);
    public byte[] GetBlob(Guid key) => Get<byte[]>(key);
    public string GetString(Guid key) => Get<string>(key);

    private Result Keep(Guid key, object value)
    {
        values[key] = value;
        return Result.Ok;
    }

    private protected T Get<T>(Guid key) =>
        values.TryGetValue(key, out var value) && value is T t ? t : throw new SharpGenException(NotFound, null, null);
}

public class IMFMediaType : IMFAttributes
{
    public Guid MajorType => Get<Guid>(MediaTypeAttributeKeys.MajorType);
}

public class IMFActivate : IMFAttributes
{
    public Result ActivateObject(Guid riid, out IMFTransform? transform) => throw MediaFactory.NotHere();
    public void ShutdownObject() => throw MediaFactory.NotHere();
}

public class IMFActivateCollection : ComObject, IEnumerable<IMFActivate>
{
    public IEnumerator<IMFActivate> GetEnumerator() => throw MediaFactory.NotHere();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class IMFDXGIDeviceManager : ComObject
{
    public Result ResetDevice(ComObject direct3D11Device) => throw MediaFactory.NotHere();
}
