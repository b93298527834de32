// Stand-in for the Vortice.MediaFoundation package, which the registry here does not serve.
namespace Vortice.MediaFoundation;

public enum SourceReaderIndex
{
    FirstVideoStream = unchecked((int)0xFFFFFFFC),
    AllStreams = unchecked((int)0xFFFFFFFE),
    AnyStream = unchecked((int)0xFFFFFFFE),
    MediaSource = unchecked((int)0xFFFFFFFF),
}

[Flags]
public enum SourceReaderFlag
{
    Error = 0x1,
    EndOfStream = 0x2,
    StreamTick = 0x100,
}

[Flags]
public enum SourceReaderControlFlag
{
    None = 0,
}

[Flags]
public enum MftEnumFlag
{
    SyncMft = 0x1,
    AsyncMft = 0x2,
    Hardware = 0x4,
    SortAndFilter = 0x40,
}

public enum TMessageType
{
    CommandDrain = 0x1,
    NotifyBeginStreaming = 0x10000000,
    NotifyStartOfStream = 0x10000003,
}

[Flags]
public enum ProcessOutputFlags
{
    None = 0,
}

public enum VideoInterlaceMode
{
    Progressive = 2,
}
