using System.Runtime.InteropServices;

namespace Priderel.Windows.Native;

/// <summary>Moves a file or a folder to the Recycle Bin, from where it can be restored.</summary>
public static class RecycleBin
{
    /// <summary>False when it did not get there. Something the Recycle Bin cannot take (too big, on a network
    /// drive) is asked about before it is deleted for good, and a refusal counts as not sent.</summary>
    public static bool Send(string path)
    {
        var op = new SHFILEOPSTRUCT { wFunc = FO_DELETE, pFrom = path + "\0", fFlags = FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_WANTNUKEWARNING };
        return SHFileOperationW(ref op) == 0 && !op.fAnyOperationsAborted;
    }

    const uint FO_DELETE = 3;
    const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_WANTNUKEWARNING = 0x4000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHFileOperationW(ref SHFILEOPSTRUCT op);
}
