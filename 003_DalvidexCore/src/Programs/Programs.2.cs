/*
 * Where a program fact comes from, and the role a program plays.
 */
namespace Dalvidex.Core.Programs;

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
    Station
}
