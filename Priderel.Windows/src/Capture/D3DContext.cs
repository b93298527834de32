using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using Vortice.Mathematics;
using Priderel.Windows.Encoding;
using Priderel.Windows.Native;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;
using Device = Vortice.Direct3D11.ID3D11Device;
using DeviceContext = Vortice.Direct3D11.ID3D11DeviceContext;

namespace Priderel.Windows.Capture;

/// <summary>Direct3D side shared with the encoder: final frames are GPU textures on the video device.</summary>
public sealed class D3DContext : IDisposable
{
    public Device Device { get; }
    public DeviceContext Immediate { get; }
    public IDirect3DDevice WinRtDevice { get; }
    public IMFDXGIDeviceManager DeviceManager { get; }
    public string AdapterName { get; }
    public bool VideoSupport { get; }

    /// <summary>A hardware device with BGRA support, with video support where the driver gives it, shared with
    /// Windows capture (WinRtDevice) and Media Foundation (DeviceManager).</summary>
    public D3DContext()
    {
        VideoSupport = D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            null, out Device device, out DeviceContext immediate).Success;
        if (!VideoSupport)
            D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, null, out device, out immediate).CheckError();
        Device = device;
        Immediate = immediate;
        // Capture, still pictures and the encoder use the one immediate context from their own threads.
        using (var multithread = Immediate.QueryInterface<ID3D11Multithread>()) multithread.SetMultithreadProtected(true);
        using var dxgi = Device.QueryInterface<IDXGIDevice>();
        using (var adapter = dxgi.GetAdapter()) AdapterName = adapter.Description.Description;
        D3D11.CreateDirect3D11DeviceFromDXGIDevice(dxgi, out nint inspectable).CheckError();
        try { WinRtDevice = MarshalInterface<IDirect3DDevice>.FromAbi(inspectable); }
        finally { Marshal.Release(inspectable); }
        DeviceManager = MediaFactory.MFCreateDXGIDeviceManager();
        DeviceManager.ResetDevice(Device).CheckError();
    }

    /// <summary>BGRA textures, usable as render target and shader resource.</summary>
    public ID3D11Texture2D CreateFrameTexture(int width, int height)
    {
        // This is the same BGRA format as the capture pool, which CopySubresourceRegion needs.
        // With one mip level and one array slice, subresource 0 is the whole picture.
        var desc = new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1,
            BindFlags.RenderTarget | BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None);
        return Device.CreateTexture2D(desc);
    }

    public void Dispose()
    {
        // Each wrapper goes before the device it is built on, and the device goes last.
        DeviceManager.Dispose();
        WinRtDevice?.Dispose();
        Immediate.Dispose();
        Device.Dispose();
    }
}
