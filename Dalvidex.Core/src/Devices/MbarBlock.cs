/*
 * Models the controller's internal register window as a 0x400-byte space, dispatching each byte by
 * offset to the UARTs, the Mbus module, the interrupt controller, the two DMA channels or the two
 * timers, and keeping any byte that no device claims in a plain register array. Read and Write
 * accept 1-, 2- or 4-byte big-endian accesses: word writes that a device must see as one value go
 * through TryWriteWord, and everything else is split into byte accesses. Every access is counted,
 * stamped with the cycle total that Advance accumulates, added to a bounded history and folded
 * into per-offset statistics. Reset and RestoreState clear the history and the statistics.
 * SaveState and RestoreState must walk the same sequence of fields and devices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dalvidex.Core.Memory;
using Dalvidex.Core.State;

namespace Dalvidex.Core.Devices;

public sealed class MbarBlock
{
    /// <summary>
    /// Valid offsets are 0 to 0x3FF. ValidateRange rejects any access whose last byte would pass
    /// this size.
    /// </summary>
    private const int RegisterFileSize = 0x400;
    private const int AccessHistoryCapacity = 8192;

    /// <summary>
    /// Holds every byte that no device routing claims. Reset zeroes it, and SaveState writes it out
    /// whole.
    /// </summary>
    private readonly byte[] _registers = new byte[RegisterFileSize];
    private readonly BoundedHistory<DeviceAccessEvent> _accesses = new(AccessHistoryCapacity, AccessHistoryCapacity);
    /// <summary>
    /// Keyed by the starting offset of each access, so a 4-byte access at 0x100 updates only the
    /// entry for 0x100 and not the entries for the next three bytes.
    /// </summary>
    private readonly Dictionary<uint, FpgaOffsetStatistics> _offsetStatistics = [];
    /// <summary>
    /// Only Advance moves this value. Each recorded access carries the value it had at the time of
    /// the access.
    /// </summary>
    private long _elapsedCycles;
    /// <summary>
    /// RecordAccess increments this before it uses it, so the first event after a reset or a fresh
    /// construction is numbered 1.
    /// </summary>
    private long _sequenceNumber;

    public MbarBlock(
        I2cBus? i2cBus = null,
        UartAttachment uart1Attachment = UartAttachment.CcTalk,
        UartAttachment uart2Attachment = UartAttachment.CcTalk,
        CabinetCoinAcceptorIdentity? coinAcceptor = null,
        CabinetHopperIdentity? hopper = null,
        CabinetNoteAcceptorIdentity? noteAcceptor = null)
    {
        // The link check comes before any device is built, so a rejected configuration leaves no
        // devices half wired.
        if (uart1Attachment == UartAttachment.Link && uart2Attachment == UartAttachment.Link)
        {
            throw new ArgumentException(
                "A board has one link port, so only one UART module can carry it.",
                nameof(uart2Attachment));
        }

        // The controller must exist before any device: the DMA constructor calls Reset, which
        // fires its interrupt callback, and that callback calls SetSource on this property
        // straight away.
        InterruptController = new Mcf5206eInterruptController();
        Timer1 = new Mcf5206eTimer(asserted => InterruptController.SetSource(Mcf5206eInterruptSource.Timer1, asserted));
        Timer2 = new Mcf5206eTimer(asserted => InterruptController.SetSource(Mcf5206eInterruptSource.Timer2, asserted));
        Mbus = new Mcf5206eMbus(i2cBus ?? new I2cBus(), asserted => InterruptController.SetSource(Mcf5206eInterruptSource.Mbus, asserted));
        CoinAcceptor = new CcTalkCoinAcceptor(coinAcceptor);
        // Both hoppers share the one identity argument and differ only in the preferred device
        // passed here.
        HopperA = new CcTalkHopper(preferredDevice: 3, hopper);
        HopperB = new CcTalkHopper(preferredDevice: 4, hopper);
        NoteAcceptor = new CcTalkNoteAcceptor(noteAcceptor);
        CcTalkBus = new CcTalkBus([CoinAcceptor, HopperA, HopperB, NoteAcceptor]);
        LinkPort = new LinkPort();
        // Without the link header, a serial module's controller talks ccTalk
        // to the devices on the bill and coin daughterboard. Rerouting that
        // module puts the machine on the link instead, and the installed
        // daughterboard hears nothing from it.
        Uart1 = new Mcf5206eUart(
            uart1Attachment == UartAttachment.Link ? LinkPort : CcTalkBus,
            asserted => InterruptController.SetSource(Mcf5206eInterruptSource.Uart1, asserted),
            port: 1);
        // Bytes arriving on the link are delivered into whichever UART was rerouted to it. With
        // both UARTs on ccTalk, the sink is left unset.
        if (uart1Attachment == UartAttachment.Link)
        {
            LinkPort.ReceiveSink = Uart1.DeliverReceivedByte;
        }

        // The lambda reads the UART's vector register each time the controller asks, so a later
        // write to the vector register takes effect without re-registering. No vector is
        // registered for the timers or the Mbus module here.
        InterruptController.RegisterDeviceVector(
            Mcf5206eInterruptSource.Uart1,
            () => Uart1.InterruptVector);
        Uart2 = new Mcf5206eUart(
            uart2Attachment == UartAttachment.Link ? LinkPort : CcTalkBus,
            asserted => InterruptController.SetSource(Mcf5206eInterruptSource.Uart2, asserted),
            port: 2);
        if (uart2Attachment == UartAttachment.Link)
        {
            LinkPort.ReceiveSink = Uart2.DeliverReceivedByte;
        }

        InterruptController.RegisterDeviceVector(
            Mcf5206eInterruptSource.Uart2,
            () => Uart2.InterruptVector);
        Dma0 = new Mcf5206eDma(asserted => InterruptController.SetSource(Mcf5206eInterruptSource.Dma0, asserted));
        Dma1 = new Mcf5206eDma(asserted => InterruptController.SetSource(Mcf5206eInterruptSource.Dma1, asserted));
        InterruptController.RegisterDeviceVector(Mcf5206eInterruptSource.Dma0, () => Dma0.InterruptVector);
        InterruptController.RegisterDeviceVector(Mcf5206eInterruptSource.Dma1, () => Dma1.InterruptVector);
    }

    public IReadOnlyList<DeviceAccessEvent> Accesses => _accesses.Snapshot();

    public long TotalAccessCount => _accesses.TotalCount;

    public IReadOnlyDictionary<uint, FpgaOffsetStatistics> OffsetStatistics => _offsetStatistics;

    public Mcf5206eInterruptController InterruptController { get; }

    public Mcf5206eTimer Timer1 { get; }

    public Mcf5206eTimer Timer2 { get; }

    public Mcf5206eMbus Mbus { get; }

    public Mcf5206eUart Uart1 { get; }

    public LinkPort LinkPort { get; }

    public Mcf5206eUart Uart2 { get; }

    public CcTalkCoinAcceptor CoinAcceptor { get; }

    public CcTalkHopper HopperA { get; }

    public CcTalkHopper HopperB { get; }

    public CcTalkNoteAcceptor NoteAcceptor { get; }

    public CcTalkBus CcTalkBus { get; }

    public Mcf5206eDma Dma0 { get; }

    public Mcf5206eDma Dma1 { get; }

    /// <summary>
    /// These count calls to Read and Write, not bytes: a 4-byte read adds one.
    /// </summary>
    public long TotalReadCount { get; private set; }

    public long TotalWriteCount { get; private set; }

    /// <summary>
    /// Bytes are gathered most significant first. For example, Read(0x36, 2) with mask 0x1234 reads
    /// 0x12 from 0x36, then 0x34 from 0x37, and returns 0x1234.
    /// </summary>
    public uint Read(uint offset, int width)
    {
        ValidateRange(offset, width);

        uint value = 0;
        for (var index = 0; index < width; index++)
        {
            value = (value << 8) | ReadByte(offset + (uint)index);
        }

        // The counter and the history entry are updated only after every byte is read, so an
        // exception from a device leaves no record.
        TotalReadCount++;
        RecordAccess(offset, width, AccessDirection.Read, value);
        return value;
    }

    public void Write(uint offset, int width, uint value)
    {
        ValidateRange(offset, width);
        // The masked value is the one both stored and recorded, so Write(0x40, 1, 0x1FF) writes
        // and logs 0xFF.
        var maskedValue = MaskValue(width, value);
        // Certain 2-byte writes must reach a device as one value rather than as two byte merges.
        // TryWriteWord handles those, and any other access falls back to the byte loop.
        if (!TryWriteWord(offset, width, maskedValue))
        {
            for (var index = 0; index < width; index++)
            {
                // The first byte gets the highest bits. For width 4, index 0 shifts by 24 and
                // index 3 shifts by 0.
                var shift = (width - 1 - index) * 8;
                WriteByte(offset + (uint)index, (byte)(maskedValue >> shift));
            }
        }

        TotalWriteCount++;
        RecordAccess(offset, width, AccessDirection.Write, maskedValue);
    }

    /// <summary>
    /// The non-short-circuit | makes both channels get the chance to move a unit, even when the
    /// first has already matched. The result is true if either one moved.
    /// </summary>
    public bool RequestExternalDma(uint destinationAddress)
    {
        // Both channels listen continuously: whichever one targets the
        // register being written moves its next unit now.
        return ServiceIfTargeting(Dma0, destinationAddress)
            | ServiceIfTargeting(Dma1, destinationAddress);
    }

    public void Advance(long cycles)
    {
        // A negative count throws before any device advances. The checked addition throws
        // OverflowException rather than wrapping the cycle total. The DMA channels and the
        // interrupt controller are not stepped here.
        ArgumentOutOfRangeException.ThrowIfNegative(cycles);
        Timer1.Advance(cycles);
        Timer2.Advance(cycles);
        Uart1.Advance(cycles);
        Uart2.Advance(cycles);
        Mbus.Advance(cycles);
        _elapsedCycles = checked(_elapsedCycles + cycles);
    }

    public void Reset()
    {
        // The interrupt controller is reset before the devices. Device resets that drop their
        // interrupt, such as the DMA reset, then reach a controller that is already cleared.
        Array.Clear(_registers);
        InterruptController.Reset();
        Timer1.Reset();
        Timer2.Reset();
        Uart1.Reset();
        LinkPort.Reset();
        Uart2.Reset();
        CcTalkBus.Reset();
        Mbus.Reset();
        Dma0.Reset();
        Dma1.Reset();
        _accesses.Clear();
        _offsetStatistics.Clear();
        _elapsedCycles = 0;
        TotalReadCount = 0;
        TotalWriteCount = 0;
        // With the sequence at zero, the first access after the reset is numbered 1 again.
        _sequenceNumber = 0;
    }

    private void RecordAccess(uint offset, int width, AccessDirection direction, uint value)
    {
        // The event is stamped with the cycle total from the last Advance, not a count within the
        // current step.
        _accesses.Add(new DeviceAccessEvent(++_sequenceNumber, offset, width, direction, value, _elapsedCycles));
        if (!_offsetStatistics.TryGetValue(offset, out var statistics))
        {
            statistics = new FpgaOffsetStatistics();
            _offsetStatistics.Add(offset, statistics);
        }

        if (direction == AccessDirection.Read)
        {
            statistics.ReadCount++;
        }
        else
        {
            statistics.WriteCount++;
        }

        // Holds the masked value of the most recent access starting at this offset, whether a read
        // or a write.
        statistics.LastValue = value;
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. Any byte that no check claims,
    /// including bytes between UART registers, such as 0x141, comes from _registers.
    /// </summary>
    private byte ReadByte(uint offset)
    {
        if (IsUart1RegisterOffset(offset))
        {
            // UART registers are passed relative to the module base. The Mbus module, by contrast,
            // receives the absolute offset.
            return Uart1.Read(offset - MbarRegisters.Uart1Base);
        }

        if (IsUart2RegisterOffset(offset))
        {
            return Uart2.Read(offset - MbarRegisters.Uart2Base);
        }

        if (Mcf5206eMbus.IsRegisterOffset(offset))
        {
            return Mbus.Read(offset);
        }

        // Offsets 0x14 to 0x22 map to ICR numbers 1 to 15. For example, 0x14 maps to 1 and 0x22
        // maps to 15.
        if (offset is >= 0x14 and <= 0x22)
        {
            return InterruptController.ReadIcr((int)offset - 0x14 + 1);
        }

        // 0x36 is the high byte of the 16-bit mask and 0x37 the low byte. The 0x3A/0x3B pair reads
        // the pending word the same way.
        if (offset is 0x36 or 0x37)
        {
            return ReadWordByte(InterruptController.InterruptMask, offset - 0x36);
        }

        if (offset is 0x3A or 0x3B)
        {
            return ReadWordByte(InterruptController.InterruptPending, offset - 0x3A);
        }

        if (TryGetDma(offset, out var dmaChannel, out var dmaOffset))
        {
            return dmaChannel.ReadByte(dmaOffset);
        }

        if (TryGetTimer(offset, out var timer, out var timerOffset))
        {
            // Timer words are split by byte: the even offset of each pair gives the high byte. Any
            // other timer offset, such as 0x02 or 0x10, reads back whatever was stored in
            // _registers.
            return timerOffset switch
            {
                0x00 or 0x01 => ReadWordByte(timer.Tmr, timerOffset),
                0x04 or 0x05 => ReadWordByte(timer.Trr, timerOffset - 0x04),
                0x08 or 0x09 => ReadWordByte(timer.Tcr, timerOffset - 0x08),
                0x0C or 0x0D => ReadWordByte(timer.Tcn, timerOffset - 0x0C),
                0x11 => timer.Ter,
                _ => _registers[offset],
            };
        }

        return _registers[offset];
    }

    private void WriteByte(uint offset, byte value)
    {
        if (IsUart1RegisterOffset(offset))
        {
            Uart1.Write(offset - MbarRegisters.Uart1Base, value);
            return;
        }

        if (IsUart2RegisterOffset(offset))
        {
            Uart2.Write(offset - MbarRegisters.Uart2Base, value);
            return;
        }

        if (Mcf5206eMbus.IsRegisterOffset(offset))
        {
            Mbus.Write(offset, value);
            return;
        }

        if (offset is >= 0x14 and <= 0x22)
        {
            InterruptController.WriteIcr((int)offset - 0x14 + 1, value);
            return;
        }

        if (offset is 0x36 or 0x37)
        {
            // A byte write rebuilds the whole mask word from the current mask with one byte
            // replaced. Writing 0x37 as 0xAB over 0x1234 applies 0x12AB.
            InterruptController.WriteInterruptMask(MergeWordByte(
                InterruptController.InterruptMask,
                offset - 0x36,
                value));
            return;
        }

        // IP is read-only.
        if (offset is 0x3A or 0x3B)
        {
            return;
        }

        if (TryGetDma(offset, out var dmaChannel, out var dmaOffset))
        {
            dmaChannel.WriteByte(dmaOffset, value);
            return;
        }

        if (TryGetTimer(offset, out var timer, out var timerOffset))
        {
            // The listed word-padding bytes break out of the switch and are stored in _registers
            // like any unclaimed byte. Writes to the TCR pair are dropped. A write to either TCN
            // byte calls WriteTcn and discards the value written.
            switch (timerOffset)
            {
                case 0x02 or 0x03 or 0x06 or 0x07 or 0x0A or 0x0B:
                    break;
                case 0x00 or 0x01:
                    timer.WriteTmr(MergeWordByte(timer.Tmr, timerOffset, value));
                    return;
                case 0x04 or 0x05:
                    timer.WriteTrr(MergeWordByte(timer.Trr, timerOffset - 0x04, value));
                    return;
                case 0x08 or 0x09:
                    return;
                case 0x0C or 0x0D:
                    timer.WriteTcn();
                    return;
                case 0x11:
                    timer.WriteTer(value);
                    return;
            }
        }

        // Timer offsets not named in the switch, such as 0x10, reach this store as well.
        _registers[offset] = value;
    }

    /// <summary>
    /// Handles only 2-byte writes that one device call consumes as a whole word. Returning false
    /// sends the caller to the byte loop, and returning true means the value has been handled or
    /// deliberately dropped.
    /// </summary>
    private bool TryWriteWord(uint offset, int width, uint value)
    {
        if (width != sizeof(ushort))
        {
            return false;
        }

        if (offset == 0x36)
        {
            InterruptController.WriteInterruptMask((ushort)value);
            return true;
        }

        if (offset == 0x3A)
        {
            // IP is read-only.
            return true;
        }

        // Only the DMA control word is written whole here. This runs OnControlWritten once with
        // both bytes in place, rather than once per byte.
        if (TryGetDma(offset, out var dmaChannel, out var dmaOffset) && dmaOffset == 0x08)
        {
            dmaChannel.WriteControl((ushort)value);
            return true;
        }

        if (!TryGetTimer(offset, out var timer, out var timerOffset))
        {
            return false;
        }

        // The default case includes timer offset 0x11, so a 2-byte write there goes byte by byte.
        switch (timerOffset)
        {
            case 0x00:
                timer.WriteTmr((ushort)value);
                return true;
            case 0x04:
                timer.WriteTrr((ushort)value);
                return true;
            case 0x08:
                return true;
            case 0x0C:
                timer.WriteTcn();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Each timer owns a 0x20-byte window: 0x100 to 0x11F is Timer1 and 0x120 to 0x13F is Timer2.
    /// </summary>
    private bool TryGetTimer(uint offset, out Mcf5206eTimer timer, out uint timerOffset)
    {
        if (offset is >= MbarRegisters.Timer1Base and < MbarRegisters.Timer2Base)
        {
            timer = Timer1;
            timerOffset = offset - MbarRegisters.Timer1Base;
            return true;
        }

        if (offset is >= MbarRegisters.Timer2Base and < MbarRegisters.Uart1Base)
        {
            timer = Timer2;
            timerOffset = offset - MbarRegisters.Timer2Base;
            return true;
        }

        timer = null!;
        timerOffset = 0;
        return false;
    }

    /// <summary>
    /// DMA0 owns 0x200 to 0x21F and DMA1 owns 0x240 to 0x25F. The gap from 0x220 to 0x23F falls
    /// through to _registers.
    /// </summary>
    private bool TryGetDma(uint offset, out Mcf5206eDma channel, out uint channelOffset)
    {
        if (offset is >= MbarRegisters.Dma0Base and < MbarRegisters.Dma0Base + Mcf5206eDma.RegisterBlockSize)
        {
            channel = Dma0;
            channelOffset = offset - MbarRegisters.Dma0Base;
            return true;
        }

        if (offset is >= MbarRegisters.Dma1Base and < MbarRegisters.Dma1Base + Mcf5206eDma.RegisterBlockSize)
        {
            channel = Dma1;
            channelOffset = offset - MbarRegisters.Dma1Base;
            return true;
        }

        channel = null!;
        channelOffset = 0;
        return false;
    }

    private static bool ServiceIfTargeting(Mcf5206eDma channel, uint destinationAddress)
    {
        // The && keeps a channel whose destination does not match from being asked to move
        // anything.
        return channel.DestinationAddress == destinationAddress && channel.ExternalRequest();
    }

    private static bool IsUart1RegisterOffset(uint offset)
    {
        // UART1 registers sit on 4-byte boundaries, from 0x140 to 0x15C and from 0x170 to 0x17C.
        // UART2 uses the same pattern 0x40 higher.
        return offset switch
        {
            0x140 or 0x144 or 0x148 or 0x14C or 0x150 or 0x154 or 0x158 or 0x15C or 0x170 or 0x174 or 0x178 or 0x17C =>
                true,
            _ => false,
        };
    }

    private static bool IsUart2RegisterOffset(uint offset)
    {
        return offset switch
        {
            0x180 or 0x184 or 0x188 or 0x18C or 0x190 or 0x194 or 0x198 or 0x19C or 0x1B0 or 0x1B4 or 0x1B8 or 0x1BC =>
                true,
            _ => false,
        };
    }

    private static byte ReadWordByte(ushort value, uint byteOffset)
    {
        // Offset 0 selects the high byte. With 0x1234, offset 0 gives 0x12 and offset 1 gives
        // 0x34.
        return byteOffset == 0
            ? (byte)(value >> 8)
            : (byte)value;
    }

    private static ushort MergeWordByte(ushort original, uint byteOffset, byte value)
    {
        // The byte not being written is kept. Merging 0xAB at offset 0 into 0x1234 gives 0xAB34.
        return byteOffset == 0
            ? (ushort)((original & 0x00FF) | (value << 8))
            : (ushort)((original & 0xFF00) | value);
    }

    private static void ValidateRange(uint offset, int width)
    {
        if (width is not 1 and not 2 and not 4)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Width must be 1, 2, or 4 bytes.");
        }

        // The sum is widened to ulong so that an offset near uint.MaxValue cannot wrap past the
        // check. Offset 0x3FE with width 4 ends at 0x402 and throws.
        if ((ulong)offset + (uint)width > RegisterFileSize)
        {
            throw new ArgumentOutOfRangeException(nameof(offset), "Access exceeds the MBAR block.");
        }
    }

    private static uint MaskValue(int width, uint value)
    {
        // Width 4 needs no mask. ValidateRange has already limited width to 1, 2 or 4.
        return width switch
        {
            1 => value & 0xFF,
            2 => value & 0xFFFF,
            _ => value,
        };
    }

    internal void SaveState(BinaryWriter writer)
    {
        // The order of fields and devices written here is the order RestoreState reads them back,
        // so the two methods must change together.
        StateSection.Write(writer, "MBAR");
        writer.Write(_registers.Length);
        writer.Write(_registers);
        writer.Write(_elapsedCycles);
        writer.Write(_sequenceNumber);
        writer.Write(TotalReadCount);
        writer.Write(TotalWriteCount);
        InterruptController.SaveState(writer);
        Timer1.SaveState(writer);
        Timer2.SaveState(writer);
        Uart1.SaveState(writer);
        Uart2.SaveState(writer);
        Mbus.SaveState(writer);
        Dma0.SaveState(writer);
        Dma1.SaveState(writer);
        CoinAcceptor.SaveState(writer);
        HopperA.SaveState(writer);
        HopperB.SaveState(writer);
        NoteAcceptor.SaveState(writer);
    }

    internal void RestoreState(BinaryReader reader)
    {
        StateSection.Expect(reader, "MBAR");
        var registerFileLength = reader.ReadInt32();
        if (registerFileLength != _registers.Length)
        {
            throw new StateFormatException(
                $"Machine state carries a {registerFileLength}-byte MBAR register file; this build has {_registers.Length} bytes.");
        }

        // ReadBytes returns fewer bytes at end of stream rather than throwing, so a short array is
        // turned into EndOfStreamException before any state is overwritten.
        var registers = reader.ReadBytes(registerFileLength);
        if (registers.Length != registerFileLength)
        {
            throw new EndOfStreamException();
        }

        // The saved sequence number is restored, so new events continue the numbering rather than
        // restarting at 1.
        registers.CopyTo(_registers, 0);
        _elapsedCycles = reader.ReadInt64();
        _sequenceNumber = reader.ReadInt64();
        TotalReadCount = reader.ReadInt64();
        TotalWriteCount = reader.ReadInt64();
        InterruptController.RestoreState(reader);
        Timer1.RestoreState(reader);
        Timer2.RestoreState(reader);
        Uart1.RestoreState(reader);
        Uart2.RestoreState(reader);
        Mbus.RestoreState(reader);
        Dma0.RestoreState(reader);
        Dma1.RestoreState(reader);
        CoinAcceptor.RestoreState(reader);
        HopperA.RestoreState(reader);
        HopperB.RestoreState(reader);
        NoteAcceptor.RestoreState(reader);
        // The history and statistics are not saved, so they restart empty after a restore.
        _accesses.Clear();
        _offsetStatistics.Clear();
    }
}
