/*
 * A saved machine state held as bytes, as MachineState.Save wrote them (a rewind frame's payload,
 * say). Load copies the bytes; Restore applies them through MachineState.Restore, which checks
 * the header, image hash and digest before it touches the machine.
 */
namespace Dalvidex.Core.State;

public sealed class Checkpoint
{
    private readonly byte[] _state;

    private Checkpoint(byte[] state)
    {
        _state = state;
    }

    public static Checkpoint Load(ReadOnlySpan<byte> state) => new(state.ToArray());

    public void Restore(Machine machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        using MemoryStream stream = new(_state, writable: false);
        MachineState.Restore(machine, stream);
    }
}
