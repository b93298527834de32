namespace Priderel.Windows.Capture;

/// <summary>A recording's picture: GPU frames stamped with host time, sent from Start on.</summary>
public interface IVideoFeed : IDisposable
{
    int Width { get; }
    int Height { get; }
    /// <summary>Frames sent again because no new picture came.</summary>
    long RepeatedFrames { get; }
    event Action<TextureFrame, long>? Frame;
    /// <summary>The source went away, a closed window for one.</summary>
    event Action? Closed;
    /// <summary>The recording's origin in host time.</summary>
    void Start(long origin);
}
