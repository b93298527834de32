/*
 * Holds a video stream's sample counts and its processed position in seconds.
 */
namespace Priderel.Windows.Encoding;

public sealed record VideoStatistics(ulong Received, ulong Encoded, ulong Processed, double ProcessedUpToSeconds);
