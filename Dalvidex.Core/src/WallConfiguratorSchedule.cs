/*
 * Decides when a wall station gets configured. Attach names the board, and may be called again with
 * the same board at every tick; a different board starts over. Tick runs WallConfigurator.Configure
 * once, after the board matches a known wall-station record and has booted: its battery RAM is
 * commissioned and its driven reels are homed, so the firmware's settings cells hold real values.
 */
using Dalvidex.Core.Devices;

namespace Dalvidex.Core;

public sealed class WallConfiguratorSchedule
{
    private Machine? _machine;
    private bool _configured;

    public void Attach(Machine machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        if (ReferenceEquals(machine, _machine))
            return;
        _machine = machine;
        _configured = false;
    }

    public void Tick()
    {
        if (_machine is null || _configured)
            return;
        if (_machine.Bus.ReadByte(CommissioningDriver.CommissionedFlagAddress) == 0
            || !CabinetBootGate.ReelsHomed(_machine)
            || WallConfigurator.ForMachine(_machine) is null)
            return;
        WallConfigurator.Configure(_machine);
        _configured = true;
    }
}
