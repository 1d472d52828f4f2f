/*
 * A scripted engineer for a board that starts without a commissioned battery. Ticked with emulated
 * milliseconds, it first gets the board through a RAM clear: unless the board has logged one of
 * its own or has re-entered reset, it opens the service door, holds the RAM clear switch and puts
 * the door back as it was, up to three times a few seconds apart. Then, while the display shows a
 * commissioning prompt (clock, date or stake), it presses start to accept what is shown, once per
 * interval. The clock counts as set once the board writes its commissioned flag in battery RAM,
 * and a stake acceptance is pending from the moment a stake prompt shows until it goes.
 */
namespace Dalvidex.Core;

public sealed class CommissioningDriver
{
    private const long CyclesPerMillisecond = 40_000;
    private const int PressMilliseconds = 120;
    /// <summary>
    /// Time the board gets to boot before the first RAM clear attempt.
    /// </summary>
    private const long FirstAttemptMilliseconds = 2_000;
    private const long AttemptIntervalMilliseconds = 5_000;
    private const int MaxRamClearAttempts = 3;
    private const long PromptKeyIntervalMilliseconds = 1_000;
    /// <summary>
    /// Battery RAM byte the firmware sets once commissioning has set the clock; zero on a fresh or
    /// cleared battery.
    /// </summary>
    internal const uint CommissionedFlagAddress = 0x1000_00B1;
    private const string AcceptKey = "start";
    private static readonly string[] ClockPrompts = ["CLOCK", "DATE", "COMMISSION"];
    private const string StakePrompt = "STAKE";

    private int _ramClearAttempts;
    private long _lastKeyMilliseconds = long.MinValue / 2;

    public bool ClockSet { get; private set; }
    public bool StakeAcceptPending { get; private set; }
    public bool ExhaustedRamClearAttempts => _ramClearAttempts >= MaxRamClearAttempts;
    public long LastAttemptMilliseconds { get; private set; } = long.MinValue / 2;

    /// <summary>
    /// True while the display text carries a clock, date, commissioning or stake prompt.
    /// </summary>
    public static bool IsStillCommissioning(string? displayText)
    {
        if (string.IsNullOrWhiteSpace(displayText))
            return false;
        return ClockPrompts.Any(prompt => displayText.Contains(prompt, StringComparison.OrdinalIgnoreCase))
               || displayText.Contains(StakePrompt, StringComparison.OrdinalIgnoreCase);
    }

    public void Tick(Machine machine, long currentMilliseconds, bool resetReentered)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ClockSet = machine.Bus.ReadByte(CommissionedFlagAddress) != 0;
        var text = machine.Bus.Fpga.Display.Text;

        // A board that cleared its own RAM, or restarted after an operator clear, needs no more.
        var ramClearNeeded = !resetReentered && machine.RamClearedLogCount == 0;
        if (ramClearNeeded && !ExhaustedRamClearAttempts && currentMilliseconds >= FirstAttemptMilliseconds
            && currentMilliseconds - LastAttemptMilliseconds >= AttemptIntervalMilliseconds)
        {
            var now = machine.Cpu.Cycles;
            var released = now + PressMilliseconds * CyclesPerMillisecond;
            // The door goes back to the line level it had, so a cabinet whose door rests shut (or
            // open) is left as it was.
            var doorLine = machine.Bus.Fpga.IsInputDown("serv-door");
            machine.ScheduleDoorState(now, "serv-door", DoorState.Open);
            machine.ScheduleInput(new ScheduledInputEvent(now, "ram-clear", true));
            machine.ScheduleInput(new ScheduledInputEvent(released, "ram-clear", false));
            machine.ScheduleInput(new ScheduledInputEvent(released, "serv-door", doorLine));
            _ramClearAttempts++;
            LastAttemptMilliseconds = currentMilliseconds;
            return;
        }

        var stakePrompt = ClockSet && text.Contains(StakePrompt, StringComparison.OrdinalIgnoreCase);
        StakeAcceptPending = stakePrompt;
        if (!IsStillCommissioning(text) || currentMilliseconds - _lastKeyMilliseconds < PromptKeyIntervalMilliseconds)
            return;
        var pressed = machine.Cpu.Cycles;
        machine.ScheduleInput(new ScheduledInputEvent(pressed, AcceptKey, true));
        machine.ScheduleInput(new ScheduledInputEvent(pressed + PressMilliseconds * CyclesPerMillisecond, AcceptKey, false));
        _lastKeyMilliseconds = currentMilliseconds;
    }
}
