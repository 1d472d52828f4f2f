namespace Dalvidex.Core;

public sealed record InputTransitionDiagnostic(long Cycle, string Name, bool Down);
