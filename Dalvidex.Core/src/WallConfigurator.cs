/*
 * Recognises a known wall-station firmware by checking byte signatures at three routine addresses,
 * then runs that firmware's own routines through CpuCallout. Configure reads enable, stake,
 * category, percent and flag values from memory and passes them to the validator. It calls the
 * entry routine only when the validator returns the code held in memory. The result records each
 * step and the mode-changed flag read afterwards.
 */
namespace Dalvidex.Core;

public static class WallConfigurator
{
    /// <summary>
    /// Passed as the first argument to both firmware routines.
    /// </summary>
    private const uint GameMode = 0x0004;
    /// <summary>
    /// ForMachine returns the first record whose three signatures all match, so earlier records
    /// take priority.
    /// </summary>
    private static readonly WallConfiguratorRecord[] Records =
    [
        new(
            "WW SMTM station",
            ValidatorAddress: 0x6000_23f4,
            EntryAddress: 0x6000_2486,
            TriggerAddress: 0x6000_2220,
            EnableByteAddress: 0x6010_0098,
            StakeCellAddress: 0x6013_9448,
            CategoryCellAddress: 0x6013_943c,
            PercentCellAddress: 0x6013_9438,
            FlagByteAddress: 0x6010_0094,
            ModeChangedFlagAddress: 0x6011_0764,
            ExpectedCodeAddress: 0x6002_ddbc,
            ValidatorSignature: [0x4e, 0x56, 0x00, 0x00, 0x2f, 0x03, 0x2f, 0x02],
            EntrySignature: [0x4e, 0x56, 0x00, 0x00, 0x4f, 0xef, 0xff, 0xec],
            TriggerSignature: [0x4e, 0xb9, 0x60, 0x02, 0xb6, 0x78])
    ];

    public static WallConfiguratorRecord? ForMachine(Machine machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        foreach (var record in Records)
        {
            if (Matches(machine, record.ValidatorAddress, record.ValidatorSignature) &&
                Matches(machine, record.EntryAddress, record.EntrySignature) &&
                Matches(machine, record.TriggerAddress, record.TriggerSignature))
                return record;
        }

        return null;
    }

    public static WallConfigurationResult Configure(Machine machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        var record = ForMachine(machine) ??
                     throw new InvalidOperationException("No wall configurator record matches this board.");
        var bus = machine.Bus;
        // Read once before any call, so the result reports these pre-call stake, category and
        // percent values.
        var enable = bus.ReadByte(record.EnableByteAddress);
        var stake = bus.ReadWord(record.StakeCellAddress);
        var category = bus.ReadWord(record.CategoryCellAddress);
        var percent = bus.ReadWord(record.PercentCellAddress);
        var flag = bus.ReadByte(record.FlagByteAddress);
        var expected = bus.ReadByte(record.ExpectedCodeAddress);
        // The callout's return is truncated to a byte before comparing with the expected code.
        var result = (byte)CpuCallout.Call(
            machine,
            record.ValidatorAddress,
            [GameMode, enable, stake, category, percent, flag],
            out var validatorReturned);
        var entryWasCalled = false;
        var entryReturned = false;
        if (validatorReturned && result == expected)
        {
            // A zero follows GameMode here and enable moves after percent, unlike the validator's
            // argument order.
            CpuCallout.Call(
                machine,
                record.EntryAddress,
                [GameMode, 0, stake, category, percent, enable, flag],
                out entryReturned);
            entryWasCalled = true;
        }

        // Read after the calls, so this reflects any write the routines made.
        return new(
            record.Name,
            validatorReturned,
            result,
            expected,
            entryWasCalled,
            entryReturned,
            bus.ReadLong(record.ModeChangedFlagAddress),
            stake,
            category,
            percent);
    }

    /// <summary>
    /// Stops at the first mismatching byte; an empty signature always matches.
    /// </summary>
    private static bool Matches(Machine machine, uint address, IReadOnlyList<byte> signature)
    {
        for (var index = 0; index < signature.Count; index++)
        {
            if (machine.Bus.ReadByte(address + (uint)index) != signature[index])
                return false;
        }

        return true;
    }
}
