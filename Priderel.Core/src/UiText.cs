namespace Priderel.Core;

/// <summary>Kasutajaliidese tekst koos sinna paigutatavate väärtustega.</summary>
public sealed record UiText(string Key, IReadOnlyList<string> Args)
{
    /// <summary>
    /// A key-only text gets an empty argument list, so Args is never null.
    /// </summary>
    public UiText(string key) : this(key, Array.Empty<string>()) { }
}
