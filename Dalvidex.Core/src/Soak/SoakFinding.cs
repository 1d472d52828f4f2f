namespace Dalvidex.Core.Soak;

/// <summary>One anomaly recorded during a soak run.</summary>
public sealed record SoakFinding(string Kind, string Detail, long Milliseconds, bool Fatal);
