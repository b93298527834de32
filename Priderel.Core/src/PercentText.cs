using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Priderel.Core;

/// <summary>
/// Percent strings for the progress HUD: English writes 80% bare,
/// other languages put a space before %.
/// </summary>
public static partial class PercentText
{
    /// <summary>English takes no space before %; elsewhere spaced.</summary>
    private static Boolean NoSpace(String language) =>
        language.StartsWith("en", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// In English, drops the space between a format placeholder and a following %%;
    /// other languages keep the text as it is.
    /// </summary>
    public static String Template(String text, String language)
    {
        // Only English is rewritten, and only text that has a %% in it.
        if (!NoSpace(language) || !text.Contains("%%", StringComparison.Ordinal))
        {
            return text;
        }
        // "%@ %%" becomes "%@%%", and a positional "%1$@ %%" becomes "%1$@%%".
        return Spaced().Replace(text, "$1%%");
    }

    public static String Of(Double percent, String language)
    {
        // Invariant culture keeps a decimal comma out. Math.Round rounds halves to even, so 80.5
        // gives "80" and 81.5 gives "82".
        String number = Math.Round(percent).ToString("0", CultureInfo.InvariantCulture);
        return NoSpace(language) ? $"{number}%" : $"{number} %";
    }

    [GeneratedRegex(@"(%(?:\d+\$)?@) %%")]
    private static partial Regex Spaced();
}
