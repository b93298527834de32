using System.Windows;
using Priderel.Core;
using Priderel.Windows.SelfTest;

namespace Priderel.Windows;

/// <summary>The program's start.</summary>
public static class App
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (Recording.TakeHelper.Is(args)) return Recording.TakeHelper.Run(args);
        if (ForeignProbe.Is(args)) return ForeignProbe.Run(args);
        if (ShutterProbe.Is(args)) return ShutterProbe.Run(args);
        if (TailProbe.Is(args)) return TailProbe.Run(args);
        if (BlurProbe.Is(args)) return BlurProbe.Run(args);
        if (P0Probe.Is(args)) return P0Probe.Run(args);
        if (P0Probe.IsTone(args)) return P0Probe.Tone(args);
        if (SelfTestCli.IsSelfTest(args)) return SelfTestHost.Run(args);
        return new Application().Run();
    }
}
