/*
 * Models one DMA channel as a byte-addressable register block whose control-word write either
 * moves the whole transfer at once (start mode) or arms it so that each ExternalRequest moves one
 * unit. Each unit is read from BusRead into a staging buffer in source-sized pieces, then written
 * through BusWrite in destination-sized pieces, with the addresses advanced when the increment
 * bits are set. When the byte count reaches zero the channel sets Done, and the interrupt callback
 * reports whether Done is set with interrupts enabled. Done stays set until firmware clears it
 * with a write-one-to-clear status write, and while it is set no further units move.
 */
using System;
using System.IO;
using Dalvidex.Core.State;

namespace Dalvidex.Core.Devices;

/// <summary>
/// One of the two MCF5206e DMA channels that sit at MBAR+0x200 and
/// MBAR+0x240 with the same 32-byte layout.
///
/// Unlike every other MBAR block the controller owns the move: it runs
/// the transfer itself, which is what the firmware gets for turning its
/// data-movement code over in a single control-word write. The memory
/// side is injected so the module models no machine and stays testable
/// over plain ranges.
/// </summary>
public sealed class Mcf5206eDma
{
    /// <summary>
    /// The owning block maps exactly this many bytes per channel, for example 0x200 to 0x21F for
    /// DMA0.
    /// </summary>
    public const uint RegisterBlockSize = 0x20;

    public const uint SourceAddressOffset = 0x00;

    public const uint DestinationAddressOffset = 0x04;

    public const uint ControlOffset = 0x08;

    public const uint ByteCountOffset = 0x0C;

    public const uint StatusOffset = 0x10;

    public const uint InterruptVectorOffset = 0x14;

    public const ushort ControlInterruptEnable = 0x8000;

    public const ushort ControlExternalRequest = 0x4000;

    public const ushort ControlCycleSteal = 0x2000;

    public const ushort ControlSourceIncrement = 0x0040;

    public const ushort ControlDestinationIncrement = 0x0008;

    public const ushort ControlStart = 0x0004;

    public const byte StatusDone = 0x01;

    public const byte StatusBusy = 0x10;

    /// <summary>
    /// The control word holds two 2-bit size fields, the source size at bits 7 and 8 and the
    /// destination size at bits 4 and 5, which TransferSize decodes.
    /// </summary>
    private const int SourceSizeShift = 7;
    private const int DestinationSizeShift = 4;
    private const int SizeFieldMask = 0x3;
    private const int MaxTransferUnit = 16;

    /// <summary>
    /// Called with true or false whenever the request is recomputed. It is never null once
    /// construction succeeds.
    /// </summary>
    private readonly Action<bool> _interruptRequest;

    // A unit is read whole before it is written: a source and a destination
    // can overlap, and a unit switches direction mid-way when its size
    // fields differ, so the bytes must not pass through the bus one by one.
    private readonly byte[] _staging = new byte[MaxTransferUnit];

    public Mcf5206eDma(Action<bool> interruptRequest)
    {
        // The null check must come before Reset, because Reset invokes this callback.
        _interruptRequest = interruptRequest ?? throw new ArgumentNullException(nameof(interruptRequest));
        Reset();
    }

    /// <summary>
    /// Reads width big-endian bytes. While either bus side is unset, no
    /// unit moves.
    /// </summary>
    public Func<uint, int, uint>? BusRead { get; set; }

    /// <summary>
    /// Receives the address, a width of 1, 2 or 4 bytes, and the value with its first byte in
    /// the highest bits.
    /// </summary>
    public Action<uint, int, uint>? BusWrite { get; set; }

    /// <summary>
    /// Raised when a control write arms the channel with a non-zero byte
    /// count in external-request or start mode.
    /// </summary>
    public Action? Armed { get; set; }

    public uint SourceAddress { get; private set; }

    public uint DestinationAddress { get; private set; }

    public ushort Control { get; private set; }

    public ushort ByteCount { get; private set; }

    public byte Status { get; private set; }

    public byte InterruptVector { get; private set; }

    public long TransferCount { get; private set; }

    public long CompletionCount { get; private set; }

    /// <summary>
    /// Counts control writes that satisfied the arming test, including a start-mode write that then
    /// completes at once.
    /// </summary>
    public long ArmCount { get; private set; }

    /// <summary>
    /// True while the channel waits for the external request terminal.
    /// </summary>
    public bool AwaitingExternalRequest =>
        (Control & ControlExternalRequest) != 0 && ByteCount > 0 && (Status & StatusDone) == 0;

    public void Reset()
    {
        SourceAddress = 0;
        DestinationAddress = 0;
        Control = 0;
        ByteCount = 0;
        Status = 0;
        // Reset restores the interrupt vector to 0x0F rather than to zero.
        InterruptVector = 0x0F;
        TransferCount = 0;
        CompletionCount = 0;
        ArmCount = 0;
        // Each reset drops any pending request, so a channel that completed before the reset no
        // longer asserts.
        _interruptRequest.Invoke(false);
    }

    /// <summary>
    /// The external request terminal. Moves one transfer unit when the
    /// channel is armed in external-request mode; otherwise there is
    /// nothing to do, so callers may present the signal unconditionally.
    /// </summary>
    public bool ExternalRequest()
    {
        // The check covers the external-request bit, a non-zero count and a clear Done. A
        // start-mode channel or a finished one answers false.
        if (!AwaitingExternalRequest)
        {
            return false;
        }

        TransferUnit();
        return true;
    }

    public byte ReadByte(uint offset)
    {
        // Multi-byte registers read most significant byte first. Offset 0 gives bits 31 to 24 of
        // the source address. Unmapped offsets read as zero.
        return offset switch
        {
            >= SourceAddressOffset and < DestinationAddressOffset => SelectByte(SourceAddress, offset, 4),
            >= DestinationAddressOffset and < ControlOffset => SelectByte(DestinationAddress, offset - DestinationAddressOffset, 4),
            >= ControlOffset and < ControlOffset + 2 => SelectByte(Control, offset - ControlOffset, 2),
            >= ByteCountOffset and < ByteCountOffset + 2 => SelectByte(ByteCount, offset - ByteCountOffset, 2),
            StatusOffset => Status,
            InterruptVectorOffset => InterruptVector,
            _ => 0,
        };
    }

    public void WriteByte(uint offset, byte value)
    {
        // The cases rely on their order: below 4 is the source address, 4 to 7 the destination and
        // 8 to 9 control. Offsets 0x0A, 0x0B and any others without a case are ignored.
        switch (offset)
        {
            case < DestinationAddressOffset:
                SourceAddress = MergeByte(SourceAddress, offset, 4, value);
                break;
            case < ControlOffset:
                DestinationAddress = MergeByte(DestinationAddress, offset - DestinationAddressOffset, 4, value);
                break;
            case < ControlOffset + 2:
                Control = (ushort)MergeByte(Control, offset - ControlOffset, 2, value);
                // Only the low control byte triggers processing. Firmware that writes the high
                // byte and then the low byte acts once, with the full word in place.
                if (offset == ControlOffset + 1)
                {
                    OnControlWritten();
                }

                break;
            case >= ByteCountOffset and < ByteCountOffset + 2:
                ByteCount = (ushort)MergeByte(ByteCount, offset - ByteCountOffset, 2, value);
                break;
            case StatusOffset:
                // The status byte is write-one-to-clear.
                Status &= (byte)~value;
                UpdateInterrupt();
                break;
            case InterruptVectorOffset:
                InterruptVector = value;
                break;
        }
    }

    /// <summary>
    /// Replaces both bytes at once, so arming sees a complete word. This is the route MbarBlock
    /// uses for 2-byte control writes.
    /// </summary>
    public void WriteControl(ushort value)
    {
        Control = value;
        OnControlWritten();
    }

    private void OnControlWritten()
    {
        // Updating first means a write that clears the enable bit drops the request even if
        // nothing is armed.
        UpdateInterrupt();

        // Arming needs a count already loaded, so the byte count must be written before the
        // control word. A control write with a zero count does nothing further.
        if (ByteCount > 0 && (Control & (ControlExternalRequest | ControlStart)) != 0)
        {
            ArmCount++;
            Armed?.Invoke();
        }

        // Start without the external-request bit runs every unit in this call. With the
        // external-request bit set, units move only through ExternalRequest.
        if ((Control & ControlExternalRequest) == 0 && (Control & ControlStart) != 0)
        {
            // Simple transfer: the whole run moves now.
            while (ByteCount > 0 && (Status & StatusDone) == 0 && BusRead is not null && BusWrite is not null)
            {
                TransferUnit();
            }
        }
    }

    /// <summary>
    /// Moves one transfer unit: units are atomic, so the source element
    /// size decides how much moves this time and any remainder waits for
    /// the next request.
    /// </summary>
    private void TransferUnit()
    {
        // The delegates are copied once, so one unit uses the same pair throughout. While either
        // is unset, the unit returns without changing the count or the status.
        var read = BusRead;
        var write = BusWrite;
        if (read is null || write is null)
        {
            return;
        }

        var sourceSize = TransferSize(Control >> SourceSizeShift);
        var destinationSize = TransferSize(Control >> DestinationSizeShift);
        // A unit is the larger of the two sizes, trimmed to what remains. With byte reads, word
        // writes and a count of 5, the first unit is 2: two 1-byte reads fill the staging buffer
        // and one 2-byte write empties it, leaving 3.
        var quantum = Math.Min(Math.Max(sourceSize, destinationSize), ByteCount);

        for (var index = 0; index < quantum;)
        {
            // The last piece may be shorter than the element size. With a count of 1 and word
            // writes, the write below also shrinks to 1 byte.
            var amount = Math.Min(Math.Min(sourceSize, sizeof(uint)), quantum - index);
            var value = read(SourceAddress, amount);
            for (var lane = 0; lane < amount; lane++)
            {
                // Unpacks most significant byte first: a 2-byte read of 0xABCD stores 0xAB then
                // 0xCD.
                _staging[index + lane] = (byte)(value >> ((amount - 1 - lane) * 8));
            }

            if ((Control & ControlSourceIncrement) != 0)
            {
                SourceAddress += (uint)amount;
            }

            index += amount;
        }

        for (var index = 0; index < quantum;)
        {
            var amount = Math.Min(Math.Min(destinationSize, sizeof(uint)), quantum - index);
            uint value = 0;
            for (var lane = 0; lane < amount; lane++)
            {
                value = (value << 8) | _staging[index + lane];
            }

            write(DestinationAddress, amount, value);

            if ((Control & ControlDestinationIncrement) != 0)
            {
                DestinationAddress += (uint)amount;
            }

            index += amount;
        }

        // The quantum never exceeds the count, so the subtraction cannot underflow. Busy then
        // stays set between units until the count reaches zero.
        ByteCount = (ushort)(ByteCount - quantum);
        Status |= StatusBusy;
        TransferCount++;

        if (ByteCount == 0)
        {
            Status = (byte)(Status & ~StatusBusy);
            // Done replaces Busy, and Done blocks both the start loop and AwaitingExternalRequest
            // until it is cleared.
            Status |= StatusDone;
            CompletionCount++;
            UpdateInterrupt();
        }
    }

    private void UpdateInterrupt()
    {
        // The request is asserted only while the enable bit and Done are both set.
        _interruptRequest((Control & ControlInterruptEnable) != 0 && (Status & StatusDone) != 0);
    }

    private static int TransferSize(int field)
    {
        // Field 0 selects 4 bytes, 1 selects 1, 2 selects 2 and 3 selects a 16-byte line, which is
        // why _staging holds 16 bytes.
        return (field & SizeFieldMask) switch
        {
            0 => 4,
            1 => 1,
            2 => 2,
            _ => MaxTransferUnit,
        };
    }

    private static byte SelectByte(uint value, uint byteOffset, int width)
    {
        return (byte)(value >> ((width - 1 - (int)byteOffset) * 8));
    }

    private static uint MergeByte(uint original, uint byteOffset, int width, byte value)
    {
        // For width 2 at offset 0 the shift is 8: merging 0x80 into 0x00FF gives 0x80FF.
        var shift = (width - 1 - (int)byteOffset) * 8;
        return (original & ~(0xFFu << shift)) | ((uint)value << shift);
    }

    internal void SaveState(BinaryWriter writer)
    {
        // The order written here is the order RestoreState reads. The bus delegates and Armed are
        // not saved, so the owner must wire them again after a restore.
        StateSection.Write(writer, "DMAC");
        writer.Write(SourceAddress);
        writer.Write(DestinationAddress);
        writer.Write(Control);
        writer.Write(ByteCount);
        writer.Write(Status);
        writer.Write(InterruptVector);
        writer.Write(TransferCount);
        writer.Write(CompletionCount);
        writer.Write(ArmCount);
    }

    internal void RestoreState(BinaryReader reader)
    {
        StateSection.Expect(reader, "DMAC");
        SourceAddress = reader.ReadUInt32();
        DestinationAddress = reader.ReadUInt32();
        Control = reader.ReadUInt16();
        ByteCount = reader.ReadUInt16();
        Status = reader.ReadByte();
        InterruptVector = reader.ReadByte();
        TransferCount = reader.ReadInt64();
        CompletionCount = reader.ReadInt64();
        ArmCount = reader.ReadInt64();
        // Re-drives the interrupt line from the restored Control and Status, so a saved completion
        // with interrupts enabled asserts again.
        UpdateInterrupt();
    }
}
