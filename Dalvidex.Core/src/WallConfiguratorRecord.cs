/*
 * Immutable description of one known wall-station firmware: the validator, entry and trigger
 * routine addresses with the byte signatures that identify them, and the RAM cells the configurator
 * reads before calling the routines.
 */
namespace Dalvidex.Core;

public sealed record WallConfiguratorRecord(
    string Name,
    uint ValidatorAddress,
    uint EntryAddress,
    uint TriggerAddress,
    uint EnableByteAddress,
    uint StakeCellAddress,
    uint CategoryCellAddress,
    uint PercentCellAddress,
    uint FlagByteAddress,
    uint ModeChangedFlagAddress,
    uint ExpectedCodeAddress,
    IReadOnlyList<byte> ValidatorSignature,
    IReadOnlyList<byte> EntrySignature,
    IReadOnlyList<byte> TriggerSignature);
