/*
 * Runs a master board up to a power cycle, then restarts it with its battery SRAM. It saves the
 * SRAM first, can schedule the door shut, and runs the board in one-millisecond chunks while a
 * commissioning driver ticks. The loop stops on a reset re-entry, when the RAM clear gives up, or
 * when the budget runs out. It then resets the board, loads the chosen SRAM image and steps once.
 */
namespace Dalvidex.Core;

/// <summary>
/// Cabinet preparation for a linked master before a power cycle. The door is
/// optionally closed and the master is run until it re-enters reset or gives up
/// its RAM-clear attempts; the retained battery SRAM (or the cleared one) is
/// then restored after a reset.
/// </summary>
public static class LinkedMasterPreparation
{
    public const long RamClearGiveUpMilliseconds = 15_000;
    public const long BudgetMilliseconds = 90_000;

    /// <param name="master">The cabinet's master board.</param>
    /// <param name="closeDoor">True when this entry does not already close the door.</param>
    /// <returns>True when the RAM-clear attempts gave up and the cleared SRAM was restored.</returns>
    public static bool PrepareForPowerCycle(Machine master, bool closeDoor)
    {
        ArgumentNullException.ThrowIfNull(master);
        // This is taken before anything runs, so it is the image reloaded unless the RAM clear
        // gives up.
        var retainedSram = master.Bus.ExportBatterySram();
        if (closeDoor) master.ScheduleDoorState(master.Cpu.Cycles, "serv-door", DoorState.Shut);
        var driver = new CommissioningDriver();
        var before = master.TotalResetReentryCount;
        byte[]? cleared = null;
        const long cyclesPerMillisecond = 40_000;
        // The budget counts from the board's cycle zero, not from this call: at 40,000 cycles per
        // millisecond, 90,000 ms is 3.6 billion cycles.
        while (master.Cpu.Cycles / cyclesPerMillisecond < BudgetMilliseconds)
        {
            master.RunCycles(cyclesPerMillisecond);
            var currentMilliseconds = master.Cpu.Cycles / cyclesPerMillisecond;
            driver.Tick(master, currentMilliseconds,
                master.TotalResetReentryCount > before);
            if (master.TotalResetReentryCount > before) break;
            // Gives up only when the driver has no attempts left and more than 15,000 ms have
            // passed since its last one.
            if (driver.ExhaustedRamClearAttempts
                && currentMilliseconds - driver.LastAttemptMilliseconds > RamClearGiveUpMilliseconds)
            {
                cleared = master.Bus.ExportBatterySram();
                break;
            }
        }
        master.Reset();
        master.Bus.LoadBatterySram(cleared ?? retainedSram);
        master.Step();
        return cleared != null;
    }
}
