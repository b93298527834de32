/*
 * Starts Media Foundation at most once under a lock; started is set only after MFStartup succeeds,
 * so a failed Start can be retried, and Stop resets it.
 */
namespace Priderel.Windows.Encoding;

using Vortice.MediaFoundation;

public static class MediaFoundationRuntime
{
  private static readonly System.Threading.Lock gate = new();
  private static bool started;

  public static void Start()
  {
    using var sync = gate.EnterScope();

    if (started) return;

    MediaFactory.MFStartup(false).CheckError();
    started = true;
  }

  public static void Stop()
  {
    using var sync = gate.EnterScope();

    if (!started) return;

    MediaFactory.MFShutdown();
    started = false;
  }
}
