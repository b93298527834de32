using System.Runtime.InteropServices;

namespace Priderel.Windows.Native;

/// <summary>The DXGI object behind a WinRT Direct3D surface or device, such as a capture frame's texture.</summary>
[ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDirect3DDxgiInterfaceAccess
{
    nint GetInterface([In] ref Guid iid);
}
