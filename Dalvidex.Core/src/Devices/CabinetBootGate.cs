/*
 * The reel half of the gate a cabinet passes before it counts as booted. A reel slot is a fitted
 * mechanism once the firmware has energised its coils; only those are counted as driven, and the
 * gate is open when every driven reel has completed homing. A board that drives no reel has none
 * to wait for.
 */
namespace Dalvidex.Core.Devices;

public static class CabinetBootGate
{
    public static bool IsMechanism(ReelMechanism reel)
    {
        ArgumentNullException.ThrowIfNull(reel);
        return reel.EnergisedPhase is not null || reel.TotalStepCount > 0;
    }

    public static int DrivenReelCount(IReadOnlyList<ReelMechanism> reels) => reels.Count(IsMechanism);

    public static int HomedReelCount(IReadOnlyList<ReelMechanism> reels) =>
        reels.Count(reel => IsMechanism(reel) && reel.HomingComplete);

    public static bool ReelsHomed(IReadOnlyList<ReelMechanism> reels) =>
        HomedReelCount(reels) == DrivenReelCount(reels);

    public static int DrivenReelCount(Machine machine) => DrivenReelCount(machine.Bus.Fpga.Reels);

    public static int HomedReelCount(Machine machine) => HomedReelCount(machine.Bus.Fpga.Reels);

    public static bool ReelsHomed(Machine machine) => ReelsHomed(machine.Bus.Fpga.Reels);
}
