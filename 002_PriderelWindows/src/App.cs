using System.Windows;

namespace Priderel.Windows;

/// <summary>The program's start.</summary>
public static class App
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (Recording.TakeHelper.Is(args)) return Recording.TakeHelper.Run(args);
        return new Application().Run();
    }
}
