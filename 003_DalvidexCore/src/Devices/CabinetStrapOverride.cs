/*
 * Four override settings for a cabinet strap: fitment, low, high or undriven.
 */
namespace Dalvidex.Core.Devices;

public enum CabinetStrapOverride
{
    Fitment,
    Low,
    High,
    Undriven
}
