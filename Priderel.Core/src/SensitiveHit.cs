/*
 * Describes one flagged match by kind, text, box and Start–End span, with Make giving each new hit
 * its own identifier.
 */
namespace Priderel.Core;

public sealed record SensitiveHit(string Id, SensitiveKind Kind, string Text, double X, double Y, double W, double H, double Start, double End)
{
    /// <summary>
    /// Each call draws a fresh GUID for Id, so two hits made from identical values never compare
    /// equal as records.
    /// </summary>
    public static SensitiveHit Make(SensitiveKind kind, string text, double x, double y, double w, double h, double start, double end)
        => new(Guid.NewGuid().ToString(), kind, text, x, y, w, h, start, end);
}

public enum SensitiveKind { Email, Number, Keyword }
