/*
 * Immutable value struct recording one reel move taken at a given cycle.
 */
namespace Dalvidex.Core;

public readonly record struct ReelMoveSeed(
    long Cycle,
    int Reel,
    short Steps,
    short Believed,
    short Target);
