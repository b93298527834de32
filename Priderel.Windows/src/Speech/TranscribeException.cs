/*
 * Pairs an exception message with a failure category and detail text, so a handler can branch on
 * the category instead of parsing the message.
 */
using System;

namespace Priderel.Windows.Speech;

public enum TranscribeProblem
{
    BinaryMissing,
    ModelMissing,
    FFmpegMissing,
    FFmpegFailed,
    NoSpeech,
    Timeout,
    CantPostprocess,
    LibraryMissing,
    ModelDamaged,
    Failed,
    ReadFailed,
    NoAudio,
    Cancelled
}

public sealed class TranscribeException : Exception
{
    public TranscribeProblem Problem { get; }
    public string Detail { get; }

    public TranscribeException(TranscribeProblem problem, string message, string? detail = null)
        : base(message)
    {
        Problem = problem;
        // With no detail passed, Detail repeats the message rather than staying null.
        Detail = detail ?? message;
    }
}
