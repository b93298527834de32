namespace Priderel.Core;

/// <summary>
/// One sampled value: a plain (time, value) pair.
/// </summary>
public readonly record struct FrameSample(double T, double Value);
