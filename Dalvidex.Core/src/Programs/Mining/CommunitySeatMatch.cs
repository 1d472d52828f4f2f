namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// A master's community poll rotation: the seats it sweeps, and whether its pool names a bank.
/// </summary>
/// <param name="RotationAddress">The unoffset address of the rotation.</param>
/// <param name="FirstSeat">The first terminal polled.</param>
/// <param name="LastSeat">The last terminal polled; every seat between is polled once.</param>
/// <param name="NamesABank">Whether the pool built from the rotation names a bank cell in RAM.</param>
public sealed record CommunitySeatMatch(
    uint RotationAddress,
    int FirstSeat,
    int LastSeat,
    bool NamesABank)
{
    public int Seats => LastSeat - FirstSeat + 1;
}
