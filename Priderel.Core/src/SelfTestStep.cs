namespace Priderel.Core;

/// <summary>
/// One measured step of the self-test: a name, whether it passed, how long it
/// took, and a short explanation, so that a failing run says exactly which
/// step failed.
/// </summary>
public sealed record SelfTestStep(string Name, bool Ok, double Seconds, string Detail);
