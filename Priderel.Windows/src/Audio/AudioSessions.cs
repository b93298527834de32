using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using Priderel.Core;

namespace Priderel.Windows.Audio;

/// <summary>The apps that have sound sessions on the default output device, and who they are.</summary>
public static class AudioSessions
{
    /// <summary>
    /// One list per session that plays now: the lower-cased file names of its process and of the
    /// processes above it, so a helper process is known by its app.
    /// </summary>
    public static IEnumerable<IReadOnlyList<string>> PlayingChains()
    {
        using var devices = new MMDeviceEnumerator();
        using var manager = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioSessionManager;
        manager.RefreshSessions();
        var table = Processes();
        var chains = new List<IReadOnlyList<string>>();
        for (var i = 0; i < manager.Sessions.Count; i++)
            if (manager.Sessions[i] is { State: AudioSessionState.AudioSessionStateActive, IsSystemSoundsSession: false } s)
                chains.Add(RestOfApps.Chain(s.GetProcessID, table).Select(p => p.Name).ToList());
        return chains;
    }

    /// <summary>Every running process with its parent and its file name.</summary>
    internal static Dictionary<uint, (uint Parent, string Name)> Processes()
    {
        var table = new Dictionary<uint, (uint, string)>();
        var snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        if (snapshot == -1) return table;
        try
        {
            var entry = new PROCESSENTRY32W { dwSize = Marshal.SizeOf<PROCESSENTRY32W>() };
            for (var more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
                table[entry.th32ProcessID] = (entry.th32ParentProcessID, entry.szExeFile);
        }
        finally { CloseHandle(snapshot); }
        return table;
    }

    const uint TH32CS_SNAPPROCESS = 2;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PROCESSENTRY32W
    {
        public int dwSize;
        public uint cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    [DllImport("kernel32.dll")] static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool Process32FirstW(nint snapshot, ref PROCESSENTRY32W entry);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool Process32NextW(nint snapshot, ref PROCESSENTRY32W entry);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint handle);
}
