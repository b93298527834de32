/*
 * Gathers machine facts into a SelfTestReport. `Collect` reads OS and runtime details, DXGI
 * adapters and installed H.264 encoders, each inside its own `Try` guard, then writes every report
 * info entry to the log. `Audio` separately records whether default capture and render endpoints
 * exist. `Try` turns only the listed exception types into a warning plus a non-fatal exception
 * entry; any other exception still reaches the caller.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using Priderel.Core;
using Priderel.Windows.Encoding;
using Vortice.DXGI;

namespace Priderel.Windows.SelfTest;

internal static class MachineInfo
{
    /// <summary>
    /// Facts about the machine, each read inside its own guard, so one failure costs only its own
    /// line and not the whole batch.
    /// </summary>
    public static void Collect(SelfTestReport report, Action<string> log)
    {
        Try(report, "os", () =>
        {
            var os = Environment.OSVersion.Version;
            var build = $"{os.Major}.{os.Minor}.{os.Build}";
            var product = "";
            var release = "";
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                // UBR is appended only when it is stored as an int; for example, build 6.1.200
                // with UBR 7 becomes 6.1.200.7.
                if (key?.GetValue("UBR") is int ubr)
                {
                    build += "." + ubr.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                product = key?.GetValue("ProductName") as string ?? "";
                release = key?.GetValue("DisplayVersion") as string ?? "";
            }
            report.SetInfo("osBuild", build);
            // Trim drops the joining space when either part is missing; when both are missing the
            // name is "".
            report.SetInfo("osName", (product + " " + release).Trim());
            report.SetInfo("osDescription", RuntimeInformation.OSDescription);
            report.SetInfo("osArchitecture", RuntimeInformation.OSArchitecture.ToString());
            report.SetInfo("processArchitecture", RuntimeInformation.ProcessArchitecture.ToString());
            report.SetInfo("runtime", RuntimeInformation.FrameworkDescription);
            report.SetInfo("appVersion", typeof(MachineInfo).Assembly.GetName().Version?.ToString() ?? "");
            report.SetNumber("processors", Environment.ProcessorCount);
        });

        Try(report, "gpuAdapters", () =>
        {
            var names = new List<string>();
            using (var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>())
            {
                // Stops at the first index that EnumAdapters1 does not return successfully with an
                // adapter; each adapter is disposed after its description is read.
                for (uint n = 0; factory.EnumAdapters1(n, out var adapter).Success && adapter is not null; n++)
                {
                    using (adapter)
                    {
                        var d = adapter.Description1;
                        // Software adapters are marked with " [software]".
                        names.Add(d.Description + ((d.Flags & AdapterFlags.Software) != 0 ? " [software]" : ""));
                    }
                }
            }
            report.SetInfo("gpuAdapters", string.Join(" | ", names));
        });

        Try(report, "h264Encoders", () =>
        {
            // Media Foundation is started before the encoder list is read.
            MediaFoundationRuntime.Start();
            var found = EncoderProbe.InstalledH264Encoders();
            report.SetInfo("h264EncodersInstalled", found.Count == 0 ? "none found" : string.Join(" | ", found.Select(e => e.Name + " [" + (e.Hardware ? "hardware" : "software") + "]")));
            // Counts only hardware encoders; an empty list records 0.
            report.SetNumber("h264HardwareEncodersInstalled", found.Count(e => e.Hardware));
        });

        // Logs every entry in report.Info at this point as key = value.
        foreach (var line in report.Info)
        {
            log(line.Key + " = " + line.Value);
        }
    }

    /// <summary>
    /// Whether an endpoint exists at all, before anything tries to capture on it.
    /// The name is cosmetic — some models refuse the friendly-name read and that
    /// must not turn a working microphone into a reported failure.
    /// </summary>
    public static (bool microphone, bool output) Audio(SelfTestReport report)
    {
        using var enumerator = new MMDeviceEnumerator();
        // The microphone is checked for the Communications role and the output for Multimedia;
        // `Name` reads the same pairs.
        bool mic = enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        bool output = enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        // `Name` is called only when the endpoint exists, so "none" means there is no default
        // endpoint.
        report.SetInfo("microphoneDevice", mic ? Name(enumerator, DataFlow.Capture, Role.Communications) : "none");
        report.SetInfo("outputDevice", output ? Name(enumerator, DataFlow.Render, Role.Multimedia) : "none");
        return (mic, output);
    }

    private static string Name(MMDeviceEnumerator e, DataFlow flow, Role role)
    {
        // Only COMException is caught, so a present device whose name read fails still yields text
        // with its HRESULT as eight hex digits.
        try { using var device = e.GetDefaultAudioEndpoint(flow, role); return device.FriendlyName; }
        catch (COMException error) { return $"present, name not readable (0x{error.HResult:X8})"; }
    }

    private static void Try(SelfTestReport report, string what, Action read)
    {
        try { read(); }
        catch (Exception error) when (
            error is SharpGen.Runtime.SharpGenException or COMException
            or InvalidCastException or UnauthorizedAccessException or SecurityException or IOException
            or DllNotFoundException or EntryPointNotFoundException)
        {
            // Records a warning and a non-fatal exception tagged "environment:" plus the guard's
            // name, so the later reads still run.
            report.Warn($"{what} not readable: {error.GetType().Name} 0x{error.HResult:X08} {error.Message}");
            report.AddException("environment:" + what, error, fatal: false);
        }
    }
}
