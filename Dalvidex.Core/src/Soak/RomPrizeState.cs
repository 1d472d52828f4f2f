/*
 * Reads the prize selection straight from the simulation bus on each access: two 32-bit pointers
 * and two 16-bit indices. PrizeFor follows the prize-record pointer to fetch one longword per
 * rule. It returns null while that pointer lies outside the accepted window.
 */
namespace Dalvidex.Core.Soak;

using Dalvidex.Core.Memory;

/// <summary>
/// The ROM's current prize selection, read from the pointers its own RAM holds.
/// </summary>
public sealed class RomPrizeState {
    /// <summary>Pointer to the active prize record.</summary>
    public const uint PrizeRecordPointerAddress = 0x6010_12C2;

    /// <summary>The firmware's signed index into the prize table for the selected variant.</summary>
    public const uint VariantIndexAddress = 0x6011_CB00;

    /// <summary>The firmware's signed index for the stake per payline.</summary>
    public const uint StakeIndexAddress = 0x6011_CB0C;

    /// <summary>Pointer to the active evaluation program.</summary>
    public const uint RuleListPointerAddress = 0x6010_CA38;
    private readonly PlutoBus _bus;

    /// <param name="bus">The mutable simulation bus the dump was loaded into.</param>
    public RomPrizeState(PlutoBus bus) => _bus = bus ?? throw new ArgumentNullException(nameof(bus));

    /// <summary>The active prize record pointer, or zero while it has not been written.</summary>
    public uint PrizeRecord => _bus.ReadLong(PrizeRecordPointerAddress);

    /// <summary>The selected variant's signed prize-table index.</summary>
    public int VariantIndex => unchecked((short)_bus.ReadWord(VariantIndexAddress));

    /// <summary>The selected stake's signed index.</summary>
    public int StakeIndex => unchecked((short)_bus.ReadWord(StakeIndexAddress));

    /// <summary>The active evaluation program pointer, or zero while it has not been written.</summary>
    public uint RuleList => _bus.ReadLong(RuleListPointerAddress);

    /// <summary>The prize-record longword for one rule, or <c>null</c> while the record pointer is outside RAM.</summary>
    public int? PrizeFor(int ruleId) {
        uint record = PrizeRecord;
        // Accepts only pointers from 0x6000_0000 up to, but not including, 0x6020_0000. Zero, the
        // value before the pointer is written, falls below this window and yields null.
        if (record < 0x6000_0000 || record >= 0x6020_0000) {
            return null;
        }
        // Each rule takes four bytes, so rule 3 reads record + 12. A negative ruleId wraps under
        // unchecked arithmetic to an address below the record, and the longword comes back as a
        // signed int.
        return (int)_bus.ReadLong(unchecked(record + (uint)(ruleId * 4)));
    }
}
