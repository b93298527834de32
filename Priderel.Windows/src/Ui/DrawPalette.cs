using Priderel.Core;

namespace Priderel.Windows.Ui;

/// <summary>
/// The five colours of the drawing bar and the markup editor. The index is the saved DrawColor, shared
/// by both.
/// </summary>
public static class DrawPalette
{
    /// <summary>The name is a catalogue key.</summary>
    public static readonly (string Name, Rgb Color)[] Colors =
    [
        ("Punane", new Rgb(255, 59, 48)),
        ("Kollane", new Rgb(255, 214, 10)),
        ("Roheline", new Rgb(52, 199, 89)),
        ("Sinine", new Rgb(10, 132, 255)),
        ("Valge", new Rgb(255, 255, 255)),
    ];

    /// <summary>A saved index out of range falls back to the nearest colour.</summary>
    public static int Clamp(int index) => Math.Clamp(index, 0, Colors.Length - 1);

    public static Rgb Color(int index) => Colors[Clamp(index)].Color;
}
