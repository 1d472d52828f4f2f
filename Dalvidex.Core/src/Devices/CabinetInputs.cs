/*
 * Where a cabinet input is read from, and two levels for uncatalogued inputs.
 */
namespace Dalvidex.Core.Devices;

public enum CabinetInputSource
{
    FpgaBoardStatus,
    FpgaSwitchBank,
    I2cRegister
}

public enum UncataloguedInputLevel
{
    Low,
    High
}
