/*
 * Holds one guest access at the FPGA data boundary: its lifetime ordinal, offset, width,
 * direction, value and emulated cycle. Every property is get-only and set once in the internal
 * constructor, so an event never changes after it is built, and only code in this assembly can
 * create one. Consumers can order events by SequenceNumber and place them in emulated time by
 * Cycle.
 */
using Dalvidex.Core.Memory;

namespace Dalvidex.Core.Devices;

/// <summary>
/// One application-visible access recorded at the FPGA data boundary.
/// </summary>
/// <remarks>
/// <para>
/// The sequence number is the access's ordinal over the machine's lifetime. Value, Direction, and Offset are
/// copied from that same access; <see cref="Cycle"/> is the emulated cycle at which it went through this boundary.
/// </para>
/// <para>
/// The constructor is internal because callers outside <see cref="DeviceAccess"/> have no legitimate reason to
/// fabricate one: accepting an arbitrary sequence number would make this type an unregistered way to inject
/// fake device activity into anything downstream.
/// </para>
/// </remarks>
public sealed class DeviceAccessEvent
{
    /// <param name="sequenceNumber">The machine's lifetime ordinal for this access, counted from zero.</param>
    /// <param name="offset">FPGA offset in bytes relative to the caller's mapped FPGA base.</param>
    /// <param name="width">Access width as seen by the guest.</param>
    /// <param name="direction">Guest write into the FPGA, or guest read of it.</param>
    /// <param name="value">Value as presented at the data boundary.</param>
    /// <param name="cycle">The emulated cycle of this access, or 0 when the caller recorded none (tests construct events directly).</param>
    internal DeviceAccessEvent(long sequenceNumber, uint offset, int width, AccessDirection direction, uint value, long cycle = 0)
    {
        // Arguments are stored exactly as given, with no range checks on the ordinal, width, value
        // or cycle.
        SequenceNumber = sequenceNumber;
        Offset = offset;
        Width = width;
        Direction = direction;
        Value = value;
        // Omitting the cycle stores 0, the same value a real access at emulated cycle 0 carries,
        // so Cycle alone does not tell the two apart.
        Cycle = cycle;
    }

    /// <summary>Lifetime ordinal counted from zero.</summary>
    public long SequenceNumber { get; }

    /// <summary>FPGA offset in bytes relative to the caller's mapped FPGA base.</summary>
    public uint Offset { get; }

    /// <summary>Access width as seen by the guest, in bytes.</summary>
    public int Width { get; }

    /// <summary>Guest write into the FPGA, or guest read of it.</summary>
    public AccessDirection Direction { get; }

    /// <summary>Value as presented at the data boundary.</summary>
    public uint Value { get; }

    /// <summary>
    /// Emulated cycle at which this access crossed the data boundary. 0 means the recorder captured no cycle
    /// (events constructed directly in tests).
    /// </summary>
    public long Cycle { get; }
}
