namespace Priderel.Core;

/// <summary>
/// What a library row is: a whole recording with a picture, a snippet (a sound recording), a
/// picture of the screen, or a file of a multi-file take.
/// </summary>
public enum LibraryKind { Whole, Snippet, Image, Takes }

/// <summary>One file in the recordings list; Date is its capture time in UTC.</summary>
public sealed record LibraryItem(string Path, LibraryKind Kind, DateTime Date);
