/*
 * Immutable records group a program's memory addresses, plug settings, lamp definitions and
 * display digit table; each address is held as a ProgramFact, and each positional record carries
 * its own FactSource.
 */
using System.Collections.Generic;

using Dalvidex.Core.Devices;

namespace Dalvidex.Core.Programs;

public sealed record ProgramImageDigest
{
    public ProgramFact<uint> BatteryAddress { get; init; }
}

/// <summary>
/// These address members are not required, so any left out of an object initializer keep their
/// default value.
/// </summary>
public sealed record ProgramMoneyMap
{
    public ProgramFact<uint> StakeAddress { get; init; }

    public ProgramFact<uint> CreditAddress { get; init; }

    public ProgramFact<uint> BankAddress { get; init; }

    public ProgramFact<uint> DeviceErrorAddress { get; init; }

    public ProgramFact<uint> PercentageKeyAddress { get; init; }

    public ProgramFact<uint> AimPercentAddress { get; init; }
}

public sealed record ProgramOfferRamMap
{
    public ProgramFact<uint> NudgeCountAddress { get; init; }
}

public sealed record ProgramFeatureMap
{
    public ProgramFact<uint> MasterFeaturePointerAddress { get; init; }
}

/// <summary>
/// All four members are required, so an object initializer that leaves any of them out will not
/// compile.
/// </summary>
public sealed record ProgramPlugSet
{
    public required int PercentageKey { get; init; }

    public required int StakeKey { get; init; }

    public required int JackpotKey { get; init; }

    public required string Note { get; init; }
}

public sealed record ProgramLampDefinition(
    string Slug,
    string DisplayName,
    ushort Selector,
    FactSource Source);

public sealed record ProgramLedTable(
    IReadOnlyList<CabinetLedDigit> Digits,
    FactSource Source);

public enum FactSource
{
    BuiltIn,
    RomTable,
    Watched,
    Manual
}

public enum ProgramRole
{
    Single,
    Master,
    Station,
    CashOutReturn,
    CashInReturn
}
