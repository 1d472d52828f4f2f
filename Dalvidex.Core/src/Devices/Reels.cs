/*
 * Reel movement directions and opto edge kinds, each with a None value.
 */
namespace Dalvidex.Core.Devices;

public enum ReelDirection
{
    None,
    Forward,
    Reverse
}

public enum ReelOptoEdge
{
    None,
    Rising,
    Falling
}
