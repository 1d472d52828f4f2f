/*
 * Enumerates options and outcomes used when mining program tables: strap coding, community port,
 * table kind and split confidence.
 */
namespace Dalvidex.Core.Programs.Mining;

public enum CabinetStrapCoding
{
    Normalised,
    SetIfEqual,
    HardCoded
}

public enum CommunityPort
{
    None,
    Uart1,
    Uart2,
    FpgaPort
}

public enum MinedTableKind
{
    Lamp,
    Switch
}

public enum TableSplitConfidence
{
    Low,
    Medium,
    High
}
