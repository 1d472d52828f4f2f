/*
 * Immutable wire totals for one (address, header) pair on a ccTalk bus: frames heard, answered and
 * refused.
 */
namespace Dalvidex.Core.Devices;

public sealed record CcTalkWireCensus(
    byte Address,
    byte Header,
    long Heard,
    long Answered,
    long Refused);
