/*
 * Opens one MfPartWriter per path with shared settings and device, and remembers the newest writer
 * and its encoder.
 */
using Priderel.Core;
using Priderel.Windows.Capture;

namespace Priderel.Windows.Encoding;

public sealed class MfPartWriterFactory(EncoderSettings settings, D3DContext d3d) : IPartWriterFactory
{
    /// <summary>
    /// True only when the newest writer's received count exceeds its processed count by more than
    /// Fps + 5, which is 36 at 30 fps; the first comparison keeps the ulong subtraction from
    /// wrapping.
    /// </summary>
    public bool Backlogged()
    {
        var stats = LastWriter?.Statistics();
        return stats != null &&
            stats.Received > stats.Processed &&
            stats.Received - stats.Processed > (ulong)(settings.Fps + 5);
    }

    public EncoderInfo LastEncoder { get; private set; }
    public MfPartWriter? LastWriter { get; private set; }

    public IPartWriter Open(string path)
    {
        var writer = new MfPartWriter(path, settings, d3d);
        LastEncoder = writer.Encoder;
        LastWriter = writer;
        return writer;
    }
}
