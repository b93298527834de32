using System;
using System.Linq;

namespace Priderel.Core;

/// <summary>
/// Seconds of countdown before a picture is taken: a few fixed choices, or a custom
/// value within bounds.
/// </summary>
public static class PictureDelay
{
    public static readonly Int32[] Choices = { 0, 3, 5, 10 };

    public const Int32 CustomMin = 1, CustomMax = 60, DefaultCustom = 15;

    /// <summary>
    /// Anything other than 0 or 1..60 becomes 0 (no countdown), so -5 and 61 both give 0.
    /// </summary>
    public static Int32 Sanitize(Int32 seconds) =>
        seconds is 0 || seconds >= CustomMin && seconds <= CustomMax ? seconds : 0;

    public static Int32 ClampCustom(Int32 seconds) => Math.Min(Math.Max(seconds, CustomMin), CustomMax);

    /// <summary>Reads the custom field: the digits before the first decimal separator, clamped; too many digits mean the maximum; null when there are no digits.</summary>
    public static Int32? ParseCustom(String? text)
    {
        if (text is null)
        {
            return null;
        }
        // Only the part before the first ',' or '.' counts: "12,5" reads as 12. Other non-digits
        // are dropped, so "1a2" reads as 12.
        Int32 cut = text.IndexOfAny(new[] { ',', '.' });
        String digits = new String((cut >= 0 ? text[..cut] : text).Where(Char.IsAsciiDigit).ToArray());
        if (digits.Length is 0)
        {
            return null;
        }
        // More than four digits goes straight to the maximum without parsing, which avoids
        // overflow. "99999" gives 60 and "0" clamps up to 1.
        return digits.Length <= 4 && Int32.TryParse(digits, out Int32 value)
            ? ClampCustom(value)
            : CustomMax;
    }

    /// <summary>
    /// Any value outside the fixed choices, such as DefaultCustom 15, counts as custom.
    /// </summary>
    public static Boolean IsCustom(Int32 seconds) => !Choices.Contains(seconds);
}

/// <summary>
/// The countdown before a picture is taken: start, count down a second at a time on the host's
/// pulse, fire on the last tick.
/// </summary>
public sealed class PictureCountdown
{
    /// <summary>Whole seconds still to go, or null when idle.</summary>
    public Int32? Remaining { get; private set; }

    public Boolean IsRunning => this.Remaining is not null;

    private Action? fire;

    /// <summary>No second countdown while one is running; false means ignored. Zero or fewer seconds fire at once.</summary>
    public Boolean Start(Int32 seconds, Action action)
    {
        // A countdown already running keeps its own action. The new one is dropped.
        if (this.Remaining is not null)
        {
            return false;
        }
        if (seconds <= 0)
        {
            // Runs synchronously and leaves the countdown idle.
            action();
            return true;
        }
        this.Remaining = seconds;
        this.fire = action;
        return true;
    }

    /// <summary>The host's one-second pulse: counts down and fires the action on the last tick.</summary>
    public void Tick()
    {
        if (this.Remaining is not Int32 left)
        {
            return;
        }
        // Start(3) fires on the third Tick: 3 goes to 2, 2 goes to 1, then 1 fires.
        if (left > 1)
        {
            this.Remaining = left - 1;
            return;
        }
        // State is cleared before the action runs, so the action can start a new countdown.
        Action? fire = this.fire;
        this.Remaining = null;
        this.fire = null;
        fire?.Invoke();
    }

    public Boolean Cancel()
    {
        if (this.Remaining is null)
        {
            return false;
        }
        // The pending action is dropped without being called.
        this.Remaining = null;
        this.fire = null;
        return true;
    }
}
