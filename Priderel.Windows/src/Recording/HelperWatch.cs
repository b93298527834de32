namespace Priderel.Windows.Recording;

/// <summary>Where a take helper is in its life, as the app sees it.</summary>
public enum HelperPhase { Opening, Recording, Stopping, Delivered }

/// <summary>
/// The app's view of one take helper: whether it still answers, and whether its end is a loss. A
/// helper that ends after start and before it delivered is lost; its parts are then repaired.
/// </summary>
public sealed class HelperWatch
{
    readonly object gate = new();
    double lastHeard, started;

    public HelperPhase Phase { get; private set; }
    /// <summary>Recorded seconds when the helper was lost; null while it is not.</summary>
    public double? LostAt { get; private set; }

    /// <summary>Any message is a sign of life; delivered ends the watch.</summary>
    public void Heard(HelperMessage m, double now)
    {
        lock (gate)
        {
            lastHeard = now;
            if (m.Kind == "delivered") Phase = HelperPhase.Delivered;
        }
    }

    /// <summary>From start until it delivers, silence longer than the timeout is a hang.</summary>
    public bool Hung(double now, double timeout)
    {
        lock (gate)
            return Phase is HelperPhase.Recording or HelperPhase.Stopping && now - Math.Max(lastHeard, started) > timeout;
    }

    public void Started(double now)
    {
        lock (gate) { started = now; Phase = HelperPhase.Recording; }
    }

    public void Stopping()
    {
        lock (gate) if (Phase == HelperPhase.Recording) Phase = HelperPhase.Stopping;
    }

    /// <summary>True when the helper ended between start and delivery; the loss is marked at that moment.</summary>
    public bool Exited(double recordedSeconds, string reason)
    {
        lock (gate)
        {
            if (Phase is not (HelperPhase.Recording or HelperPhase.Stopping)) return false;
            LostAt ??= recordedSeconds;
            return true;
        }
    }
}
