/*
 * Holds one recognized word's text together with its box position and size.
 */
namespace Priderel.Core;

public readonly record struct OcrWordBox(string Text, double X, double Y, double W, double H);
