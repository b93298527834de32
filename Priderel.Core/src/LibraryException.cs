namespace Priderel.Core;

/// <summary>Why a typed name cannot be given to a file.</summary>
public enum RenameProblem { Empty, Exists, Reserved, Characters }

/// <summary>A rename the library refused; Detail is the name it was about.</summary>
public sealed class LibraryException(RenameProblem problem, string detail) : Exception($"{problem}: {detail}")
{
    public RenameProblem Problem { get; } = problem;

    public string Detail { get; } = detail;
}
