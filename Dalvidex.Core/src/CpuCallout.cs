/*
 * Runs one firmware subroutine on the emulated CPU and comes back. Call pushes the arguments as
 * longs in C order (last argument first, so the first sits just above the return address), then
 * pushes the current PC as the return address and jumps to the routine. The machine steps until
 * the routine returns to that address with the stack back where the call left it, or until the
 * step budget runs out. D0 is the result; every data and address register, PC and SR are then put
 * back as they were, so the interrupted code carries on untouched apart from what the routine
 * wrote to memory.
 */
namespace Dalvidex.Core;

public static class CpuCallout
{
    /// <summary>
    /// Steps allowed for one call; at about four cycles a step this is a fifth of an emulated
    /// second.
    /// </summary>
    private const int StepBudget = 2_000_000;

    public static uint Call(Machine machine, uint routineAddress, IReadOnlyList<uint> args, out bool returned)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(args);
        var cpu = machine.Cpu;
        var saved = cpu.Snapshot();

        var sp = saved.A7;
        for (var index = args.Count - 1; index >= 0; index--)
        {
            sp -= 4;
            machine.Bus.WriteLong(sp, args[index]);
        }
        // The return lands back on the interrupted instruction; the stack check below tells the
        // routine's return apart from the interrupted code itself reaching that PC.
        var returnSp = sp;
        sp -= 4;
        machine.Bus.WriteLong(sp, saved.Pc);
        cpu.A7 = sp;
        cpu.PC = routineAddress;

        returned = false;
        for (var step = 0; step < StepBudget && !cpu.HaltDiagnostic; step++)
        {
            machine.Step();
            if (cpu.PC == saved.Pc && cpu.A7 == returnSp)
            {
                returned = true;
                break;
            }
        }

        var result = cpu.D0;
        cpu.D0 = saved.D0; cpu.D1 = saved.D1; cpu.D2 = saved.D2; cpu.D3 = saved.D3;
        cpu.D4 = saved.D4; cpu.D5 = saved.D5; cpu.D6 = saved.D6; cpu.D7 = saved.D7;
        cpu.A0 = saved.A0; cpu.A1 = saved.A1; cpu.A2 = saved.A2; cpu.A3 = saved.A3;
        cpu.A4 = saved.A4; cpu.A5 = saved.A5; cpu.A6 = saved.A6; cpu.A7 = saved.A7;
        cpu.PC = saved.Pc;
        cpu.SR = saved.Sr;
        return result;
    }
}
