namespace Priderel.Core;

/// <summary>
/// The languages the speech recogniser knows (whisper.cpp's short codes): the list the language
/// menu offers and that a stored speech-language preference is checked against.
/// </summary>
public static class SpeechLanguages
{
    /// <summary>Detect the language per recording.</summary>
    public const string Auto = "auto";

    /// <summary>Short code and native name of each language offered.</summary>
    public static readonly IReadOnlyList<(string Code, string Name)> All =
    [
        ("en", "English"), ("es", "Español"), ("de", "Deutsch"), ("fr", "Français"), ("it", "Italiano"),
        ("pt", "Português"), ("nl", "Nederlands"), ("sv", "Svenska"), ("pl", "Polski"), ("uk", "Українська"),
        ("ru", "Русский"), ("tr", "Türkçe"), ("ja", "日本語"), ("ko", "한국어"), ("zh", "中文"),
    ];

    /// <summary>Whether a stored speech-language preference still means something to the
    /// recogniser.</summary>
    public static bool Known(string code) => code == Auto || All.Any(l => l.Code == code);

    /// <summary>The speech-language choice to use: a known stored choice keeps winning; otherwise
    /// the UI language when the recogniser knows it, else English.</summary>
    public static string Default(string stored, string uiLanguage)
    {
        // A stored "auto" passes Known and keeps winning over the UI language. An empty or unknown
        // stored code falls through to the checks below.
        if (Known(stored)) return stored;
        // The UI language must equal a short code exactly, so a regional tag such as "pt-BR", or
        // "auto", falls back to English.
        return All.Any(l => l.Code == uiLanguage) ? uiLanguage : "en";
    }
}
