/*
 * Immutable outcome of one wall configuration run: whether validator and entry ran and returned,
 * both validator codes, and the stake, category and percent used.
 */
namespace Dalvidex.Core;

public sealed record WallConfigurationResult(
    string Name,
    bool ValidatorReturned,
    byte ValidatorResult,
    byte ExpectedValidatorResult,
    bool EntryWasCalled,
    bool EntryReturned,
    uint ModeChangedFlag,
    ushort Stake,
    ushort Category,
    ushort Percent);
