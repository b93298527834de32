using System.Runtime.InteropServices;
using System.Windows.Interop;
using Priderel.Windows.Native;

namespace Priderel.Windows.Ui;

/// <summary>
/// The app's icon in the notification area, on a hidden window of its own. A click with either button is
/// reported with the pointer's screen position in pixels; the icon comes back when Explorer restarts.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    const int CallbackMessage = 0x8001, WM_LBUTTONUP = 0x202, WM_RBUTTONUP = 0x205;   // WM_APP + 1 carries the icon's mouse messages
    const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4;
    static readonly int TaskbarCreated = RegisterWindowMessageW("TaskbarCreated");
    readonly HwndSource window;
    nint icon;
    string tip = "";

    public event Action<int, int>? Clicked;

    /// <summary>The icon is in the notification area now.</summary>
    public bool Shown { get; private set; }

    /// <summary>Throws Win32Exception when the hidden window cannot be made.</summary>
    public TrayIcon()
    {
        window = new HwndSource(new HwndSourceParameters("tray") { WindowStyle = 0 });
        window.AddHook(Hook);
    }

    /// <summary>Shows the icon, or changes it; the icon handle is this object's from now on.</summary>
    public void Set(nint icon, string tip)
    {
        if (this.icon != 0) DestroyIcon(this.icon);
        this.icon = icon;
        this.tip = tip;
        Shown = Notify(Shown ? NIM_MODIFY : NIM_ADD);
    }

    public void SetTip(string tip)
    {
        this.tip = tip;
        Notify(NIM_MODIFY);
    }

    bool Notify(uint message)
    {
        var data = new NOTIFYICONDATAW
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATAW>(), hWnd = window.Handle, uID = 1, uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
            uCallbackMessage = CallbackMessage, hIcon = icon, szTip = tip,
        };
        return Shell_NotifyIconW(message, ref data);
    }

    nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == CallbackMessage && (int)lParam is WM_LBUTTONUP or WM_RBUTTONUP && GetCursorPos(out var p)) Clicked?.Invoke(p.X, p.Y);
        else if (msg == TaskbarCreated && icon != 0) Shown = Notify(NIM_ADD);
        return 0;
    }

    public void Dispose()
    {
        if (Shown) Notify(NIM_DELETE);
        Shown = false;
        if (icon != 0) DestroyIcon(icon);
        icon = 0;
        window.Dispose();
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct NOTIFYICONDATAW
    {
        public int cbSize;
        public nint hWnd;
        public uint uID, uFlags, uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern bool Shell_NotifyIconW(uint message, ref NOTIFYICONDATAW data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int RegisterWindowMessageW(string name);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out Win32.POINT point);
    [DllImport("user32.dll")] static extern bool DestroyIcon(nint icon);
}
