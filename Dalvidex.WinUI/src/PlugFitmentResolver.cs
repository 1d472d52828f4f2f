/*
 * Works out the cabinet plug fitment and DIL switches from a layout's optional override. Keys the
 * override leaves null fall through to the recorded fitment, or to PTP when nothing was recorded.
 * Each key the override does set is masked to its field's width. DIL switches come only from the
 * override's bits, apart from the plug keys.
 */
using Dalvidex.Core;
using Dalvidex.Layout;

namespace Dalvidex.WinUI;

/// <summary>
/// Resolve the plug fitment the build emulates: the recorded fitment, overlaid key by key with the
/// layout's fitment override. Where the override sets any key and nothing was recorded, the PTP fitment
/// is the base.
/// </summary>
internal static class PlugFitmentResolver
{
    public static CabinetPlugs? Plugs(PlugFitmentOverride? fitment, CabinetPlugs? recorded)
    {
        // An override that has only DilBits, or no override at all, returns the recorded value
        // unchanged, including a null one.
        if (fitment is null
            || (fitment.PercentageKey is null && fitment.StakeKey is null && fitment.JackpotKey is null))
        {
            return recorded;
        }
        CabinetPlugs basis = recorded ?? CabinetPlugs.PTP;
        // The masks keep the low four bits for the percentage and jackpot keys and the low three
        // for the stake key. So 18 & 0b1111 gives 2, and -1 gives 15.
        return basis with
        {
            PercentageKey = fitment.PercentageKey is int percentage ? percentage & 0b1111 : basis.PercentageKey,
            StakeKey = fitment.StakeKey is int stake ? stake & 0b111 : basis.StakeKey,
            JackpotKey = fitment.JackpotKey is int jackpot ? jackpot & 0b1111 : basis.JackpotKey
        };
    }

    /// <summary>
    /// The cast to ushort keeps the low 16 bits. The result is null when there is no override or no
    /// bits are set.
    /// </summary>
    public static CabinetDilSwitches? Dils(PlugFitmentOverride? fitment) =>
        fitment?.DilBits is { } bits ? CabinetDilSwitches.FromBits((ushort)bits) : null;

}
