namespace Priderel.Core;

/// <summary>
/// A video frame handed to a consumer; disposing it releases the frame.
/// </summary>
public interface IVideoFrame : IDisposable
{
    /// <summary>
    /// A second, independently owned handle to the same frame, for another
    /// consumer that must outlive this one's Dispose. Null when the frame
    /// cannot be shared.
    /// </summary>
    IVideoFrame? Share() => null;
}
