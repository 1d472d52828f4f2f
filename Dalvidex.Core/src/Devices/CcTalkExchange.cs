/*
 * One completed request with the reply it produced and the cycle at which it was recorded.
 */
namespace Dalvidex.Core.Devices;

public sealed record CcTalkExchange(long Cycle, byte[] Request, byte[] Response);
