using NAudio.CoreAudioApi;
using Priderel.Core;

namespace Priderel.Windows.Audio;

/// <summary>
/// The sound of every app but the named ones: one process-loopback source per app with a sound
/// session on the default output device, handed to the recording as it is found. Which apps count
/// is <see cref="RestOfApps.Wanted"/>'s rule; a session that appears while watching adds its app.
/// </summary>
public sealed class RestAudio : IDisposable
{
    readonly IReadOnlySet<string> excluded;
    readonly Action<WasapiSource, uint, string> onSource;
    readonly HashSet<uint> captured = [];
    readonly MMDeviceEnumerator devices = new();
    readonly AudioSessionManager manager;
    bool stopped;

    /// <param name="exceptProcessNames">Program file names ("Spotify.exe") whose sound stays out.</param>
    public RestAudio(IReadOnlyList<string> exceptProcessNames, Action<WasapiSource, uint, string> onSource)
    {
        excluded = exceptProcessNames.Select(n => n.ToLowerInvariant()).ToHashSet();
        this.onSource = onSource;
        manager = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioSessionManager;
    }

    /// <summary>Adds a source for each wanted app that has a session now; how many were added.</summary>
    public int Scan()
    {
        lock (captured)
        {
            if (stopped) return 0;
            manager.RefreshSessions();
            var table = AudioSessions.Processes();
            var added = 0;
            for (var i = 0; i < manager.Sessions.Count; i++)
            {
                var chain = RestOfApps.Chain(manager.Sessions[i].GetProcessID, table);
                if (!RestOfApps.Wanted(chain, excluded, captured, (uint)Environment.ProcessId)) continue;
                var (pid, name) = chain[0];
                captured.Add(pid);
                onSource(WasapiSource.AppAudioAsync(pid, includeTree: true).GetAwaiter().GetResult(), pid, name);
                added++;
            }
            return added;
        }
    }

    /// <summary>From now on a new session is looked at as soon as Windows announces it.</summary>
    public void Watch() => manager.OnSessionCreated += Created;

    void Created(object sender, AudioSessionControl session) => Task.Run(Scan);

    public void Stop()
    {
        manager.OnSessionCreated -= Created;
        lock (captured) stopped = true;
    }

    public void Dispose()
    {
        Stop();
        manager.Dispose();
        devices.Dispose();
    }
}
