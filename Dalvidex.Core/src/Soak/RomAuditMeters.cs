/*
 * Reads five fixed 32-bit counters from the simulation bus on every property access, so each value
 * reflects the bus at that moment and nothing is cached. Every counter is reinterpreted as a
 * signed 32-bit value and clamped at zero.
 */
namespace Dalvidex.Core.Soak;

using Dalvidex.Core.Memory;

/// <summary>
/// The 32-bit ledger counters the ROM itself counts.
/// </summary>
public sealed class RomAuditMeters {
    /// <summary>Games played, in whole games.</summary>
    public const uint GamesPlayedAddress = 0x1000_0D40;

    /// <summary>Total coins staked, in pence.</summary>
    public const uint TurnoverAddress = 0x1000_018C;

    /// <summary>Total coins accepted, in pence.</summary>
    public const uint CashInAddress = 0x1000_0C48;

    /// <summary>Total winnings paid, in pence.</summary>
    public const uint WinningsAddress = 0x1000_01A8;

    /// <summary>Feature entries.</summary>
    public const uint FeatureStartedAddress = 0x1000_0D98;
    private readonly PlutoBus _bus;

    /// <param name="bus">The mutable simulation bus the dump was loaded into.</param>
    public RomAuditMeters(PlutoBus bus) => _bus = bus ?? throw new ArgumentNullException(nameof(bus));

    /// <summary>Games played, as the ROM counts them.</summary>
    public long GamesPlayed => Read(GamesPlayedAddress);

    /// <summary>All pence staked.</summary>
    public long TurnoverPence => Read(TurnoverAddress);

    /// <summary>All pence accepted.</summary>
    public long CashInPence => Read(CashInAddress);

    /// <summary>All pence paid out.</summary>
    public long WinningsPence => Read(WinningsAddress);

    /// <summary>Feature entries since the seed.</summary>
    public long FeatureStarted => Read(FeatureStartedAddress);

    private long Read(uint address) {
        // A counter with its top bit set, such as 0x8000_0000, becomes negative as an int and is
        // reported as 0. Values up to int.MaxValue pass through unchanged.
        int value = (int)_bus.ReadLong(address);
        return value < 0 ? 0 : value;
    }
}
