/*
 * Four override settings for a cabinet strap: none (the fitment decides), low, high or undriven.
 */
namespace Dalvidex.Core.Devices;

public enum CabinetStrapOverride
{
    None,
    Low,
    High,
    Undriven
}
