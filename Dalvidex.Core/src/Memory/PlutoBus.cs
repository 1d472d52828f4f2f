/*
 * Routes every processor and DMA access to the board's memories and devices by address and byte
 * order, and keeps the counters and histories that callers read back. Processor accesses enter
 * through the width-named methods. They are counted, checked against the optional write watch, and
 * then fall into ReadMapped or WriteMapped. Those try each region in a fixed order and log
 * anything that lands nowhere as an unmapped event. The two DMA engines call the mapped paths
 * directly. Advance steps the devices and the shared cycle count that stamps battery-SRAM accesses
 * and audio DMA arms. SaveState and RestoreState must stay in step field for field.
 */
using Dalvidex.Core.Audio;
using Dalvidex.Core.Devices;
using Dalvidex.Core.State;

namespace Dalvidex.Core.Memory;

/// <summary>
/// One logged boot-flash or unmapped access; its sequence number comes from a counter whose first
/// value is 1 and which carries on across a restored state.
/// </summary>
public sealed class BusEvent
{
    internal BusEvent(long sequenceNumber, BusEventKind kind, uint address, int width, AccessDirection direction, uint value)
    {
        SequenceNumber = sequenceNumber;
        Kind = kind;
        Address = address;
        Width = width;
        Direction = direction;
        Value = value;
    }

    public long SequenceNumber { get; }
    public BusEventKind Kind { get; }
    public uint Address { get; }
    public int Width { get; }
    public AccessDirection Direction { get; }
    public uint Value { get; }
}

public sealed class PlutoBus : IBus
{
    public const uint DramBaseAddress = 0x6000_0000;
    public const int DramSize = 0x0020_0000;
    private const uint BootFlashBase = 0x0000_0000;
    private const uint BootFlashSize = 0x0010_0000;
    public const uint AtaBaseAddress = 0x1200_0000;
    public const uint AtaWindowSize = 0x20;

    public const uint BatterySramBaseAddress = 0x1000_0000;
    /// <summary>
    /// Battery SRAM, FPGA and GPU each decode a whole 256 MiB window; within its window the battery
    /// chip repeats every 256 KiB through BatterySramMask, so 0x1004_0010 reaches the same byte as
    /// 0x1000_0010.
    /// </summary>
    private const uint ChipSelectWindowSize = 0x1000_0000;
    private const uint BatterySramMask = 0x0003_FFFF;
    public const int BatterySramSize = 0x0004_0000;
    private const int BatteryAccessCapacity = 16 * 1024;

    private const uint FpgaBase = 0x2000_0000;
    private const uint GpuBase = 0x3000_0000;
    private const uint GpuCardStride = 0x0400_0000;
    private const uint InternalSramBase = 0x5000_0000;
    private const uint InternalSramSize = 0x0000_2000;
    private const uint MbarBase = 0xF000_0000;
    private const uint MbarSize = 0x0000_0400;
    private const int BusEventHistoryCapacity = 64;

    private long _batteryAccessSequenceNumber;
    private long _elapsedCycles;
    private long _eventSequenceNumber;
    private Action<uint, int, uint>? _writeObserver;
    private uint _writeWatchStart;
    private uint _writeWatchEndExclusive;

    private readonly byte[] _batterySram = new byte[BatterySramSize];
    private readonly byte[] _internalSram = new byte[InternalSramSize];
    private readonly byte[] _dram = new byte[DramSize];
    private readonly BoundedHistory<BusEvent> _events = new(BusEventHistoryCapacity, BusEventHistoryCapacity);
    /// <summary>
    /// At 16384 entries the oldest access is dropped, while _batteryAccessSequenceNumber keeps
    /// counting, so the total can exceed the entries held.
    /// </summary>
    private readonly Queue<DeviceAccessEvent> _batterySramAccesses = new(BatteryAccessCapacity);
    private readonly BoundedHistory<long> _audioArmCycles = new(256, 256);

    public PlutoBus(AtaDevice? ata = null, I2cBus? i2cBus = null, int? sampleRateHz = null, UartAttachment uart1Attachment = UartAttachment.CcTalk, UartAttachment uart2Attachment = UartAttachment.CcTalk, CabinetCoinAcceptorIdentity? coinAcceptor = null, UncataloguedInputLevel? uncataloguedInputs = null, CabinetHopperIdentity? hopper = null, CabinetNoteAcceptorIdentity? noteAcceptor = null)
    {
        // The battery SRAM reads as all 0xFF bytes until LoadBatterySram copies an image over it.
        Array.Fill<byte>(_batterySram, 0xFF);
        Mbar = new MbarBlock(i2cBus, uart1Attachment, uart2Attachment, coinAcceptor, hopper, noteAcceptor);
        Ata = ata;
        // The machine owns the bus, so the codec's external DMA request rides a delegate
        // rather than a device reference.
        AudioCodec = new Audio.PlutoAudioCodec(
            () => Mbar.RequestExternalDma(0x2000_0104),
            sampleRateHz ?? 32000);
        var fpga = new PlutoFpga(
            null,
            asserted => Mbar.InterruptController.SetSource(Mcf5206eInterruptSource.ExternalIrq1, asserted),
            AudioCodec,
            asserted => Mbar.InterruptController.SetSource(Mcf5206eInterruptSource.ExternalIrq2, asserted),
            uncataloguedInputs);
        Fpga = fpga;
        // Both DMA engines master the machine bus directly, so their words appear as real
        // bus traffic.
        foreach (var dma in new[] { Mbar.Dma0, Mbar.Dma1 })
        {
            dma.BusRead = ReadAsBusMaster;
            dma.BusWrite = WriteAsBusMaster;
        }

        // Each arm of the audio engine's DMA is stamped with the elapsed cycle count.
        Mbar.Dma1.Armed = () =>
        {
            // Advance updates the count only after the devices have stepped, so an arm raised
            // while they step carries the count from before that step.
            _audioArmCycles.Add(_elapsedCycles);
        };
    }

    public AtaDevice? Ata { get; }
    public PlutoFpga Fpga { get; }
    public MbarBlock Mbar { get; }
    /// <summary>The audio-codec boundary.</summary>
    public Audio.PlutoAudioCodec AudioCodec { get; }
    public System.Collections.Generic.IReadOnlyList<CalypsoVideo> VideoCards { get; } =
        [new CalypsoVideo(), new CalypsoVideo()];
    public CalypsoVideo Video => VideoCards[0];
    public long VideoWriteCount
    {
        get
        {
            var total = 0L;
            foreach (var card in VideoCards)
            {
                total += card.WriteCount;
            }

            return total;
        }
    }
    public IReadOnlyList<long> AudioArmCycles => _audioArmCycles.Snapshot();
    public IReadOnlyList<BusEvent> Events => _events.Snapshot();
    public long TotalEventCount => _events.TotalCount;
    public long TotalReadCount { get; private set; }
    public long TotalWriteCount { get; private set; }
    public long UnmappedAccessCount { get; private set; }
    public bool BatterySramTouched { get; private set; }
    public uint? BatterySramFirstAddress { get; private set; }
    public AccessDirection? BatterySramFirstDirection { get; private set; }
    /// <summary>
    /// A fresh array on each get, oldest access first.
    /// </summary>
    public IReadOnlyList<DeviceAccessEvent> BatterySramAccesses => _batterySramAccesses.ToArray();
    public long TotalBatterySramAccessCount => _batteryAccessSequenceNumber;
    public ReadOnlySpan<byte> Dram => _dram;

    public void LoadDram(uint address, ReadOnlySpan<byte> image)
    {
        // The whole image must fit in the 2 MiB DRAM; a 16-byte image at 0x601F_FFF8 would end at
        // 0x6020_0008 and throws.
        if (!IsWithin(address, image.Length, DramBaseAddress, DramSize))
        {
            throw new ArgumentOutOfRangeException(nameof(address), "Image does not fit in EDO DRAM.");
        }

        var offset = checked((int)(address - DramBaseAddress));
        image.CopyTo(_dram.AsSpan(offset));
    }

    public byte ReadByte(uint address) => (byte)Read(address, 1);
    public ushort ReadWord(uint address) => (ushort)Read(address, 2);
    public uint ReadLong(uint address) => Read(address, 4);
    public void WriteByte(uint address, byte value) => Write(address, 1, value);
    public void WriteWord(uint address, ushort value) => Write(address, 2, value);
    public void WriteLong(uint address, uint value) => Write(address, 4, value);

    /// <summary>
    /// DMA traffic skips Read and Write, so it is not counted in TotalReadCount or TotalWriteCount
    /// and never reaches the write observer.
    /// </summary>
    private uint ReadAsBusMaster(uint address, int width) => ReadMapped(address, width);

    private void WriteAsBusMaster(uint address, int width, uint value) =>
        WriteMapped(address, width, value & MaskForWidth(width));

    private uint Read(uint address, int width)
    {
        TotalReadCount++;
        return ReadMapped(address, width);
    }

    private uint ReadMapped(uint address, int width)
    {
        // Each region needs the whole access inside it, so an access straddling a region edge
        // falls through to unmapped; a word read at 0x601F_FFFF returns 0.
        if (IsWithin(address, width, BootFlashBase, BootFlashSize))
        {
            // Boot flash holds no data here: a read returns all ones for its width, such as 0xFFFF
            // for a word, and is logged.
            var value = MaskForWidth(width);
            RecordEvent(BusEventKind.BootFlash, address, width, AccessDirection.Read, value);
            return value;
        }

        // ATA is tested before battery SRAM because its window lies inside the battery chip-select
        // range; tested later, ATA traffic would reach the SRAM. With no device attached, reads
        // return 0.
        if (IsWithin(address, width, AtaBaseAddress, AtaWindowSize))
        {
            return Ata?.Read(address - AtaBaseAddress, width) ?? 0;
        }

        if (IsWithin(address, width, BatterySramBaseAddress, ChipSelectWindowSize))
        {
            RecordBatteryFirstTouch(address, AccessDirection.Read);
            // Each byte index is masked again, so a word read at offset 0x3FFFF takes its low byte
            // from offset 0.
            var value = ReadArray(_batterySram, address & BatterySramMask, width, BatterySramMask);
            RecordBatteryAccess(address, width, AccessDirection.Read, value);
            return value;
        }

        if (IsWithin(address, width, FpgaBase, ChipSelectWindowSize))
        {
            return Fpga.Read(address - FpgaBase, width);
        }

        if (IsWithin(address, width, GpuBase, ChipSelectWindowSize))
        {
            var offset = address - GpuBase;
            return CardFor(offset).Read(offset % GpuCardStride, width);
        }

        if (IsWithin(address, width, InternalSramBase, InternalSramSize))
        {
            return ReadArray(_internalSram, address - InternalSramBase, width);
        }

        if (IsWithin(address, width, DramBaseAddress, DramSize))
        {
            return ReadArray(_dram, address - DramBaseAddress, width);
        }

        if (IsWithin(address, width, MbarBase, MbarSize))
        {
            return Mbar.Read(address - MbarBase, width);
        }

        UnmappedAccessCount++;
        RecordEvent(BusEventKind.UnmappedAccess, address, width, AccessDirection.Read, 0);
        return 0;
    }

    private void Write(uint address, int width, uint value)
    {
        TotalWriteCount++;
        // The observer and the device see only the bits of the access width. An unsupported width
        // throws here, after the count but before any memory or device changes.
        var maskedValue = value & MaskForWidth(width);
        // The observer runs before the write lands, so memory still holds the old bytes during the
        // call. The overlap test works in ulong so that address + width cannot wrap; a long write
        // at 0x6000_00FE overlaps a watch starting at 0x6000_0100.
        if (_writeObserver is not null && address < _writeWatchEndExclusive
            && (ulong)address + (uint)width > _writeWatchStart)
        {
            _writeObserver(address, width, maskedValue);
        }

        WriteMapped(address, width, maskedValue);
    }

    private void WriteMapped(uint address, int width, uint maskedValue)
    {
        // Writes to boot flash are logged and discarded.
        if (IsWithin(address, width, BootFlashBase, BootFlashSize))
        {
            RecordEvent(BusEventKind.BootFlash, address, width, AccessDirection.Write, maskedValue);
            return;
        }

        if (IsWithin(address, width, AtaBaseAddress, AtaWindowSize))
        {
            Ata?.Write(address - AtaBaseAddress, width, maskedValue);
            return;
        }

        if (IsWithin(address, width, BatterySramBaseAddress, ChipSelectWindowSize))
        {
            RecordBatteryFirstTouch(address, AccessDirection.Write);
            WriteArray(_batterySram, address & BatterySramMask, width, maskedValue, BatterySramMask);
            RecordBatteryAccess(address, width, AccessDirection.Write, maskedValue);
            return;
        }

        if (IsWithin(address, width, FpgaBase, ChipSelectWindowSize))
        {
            Fpga.Write(address - FpgaBase, width, maskedValue);
            return;
        }

        if (IsWithin(address, width, GpuBase, ChipSelectWindowSize))
        {
            var offset = address - GpuBase;
            CardFor(offset).Write(offset % GpuCardStride, width, maskedValue);
            return;
        }

        if (IsWithin(address, width, InternalSramBase, InternalSramSize))
        {
            WriteArray(_internalSram, address - InternalSramBase, width, maskedValue);
            return;
        }

        if (IsWithin(address, width, DramBaseAddress, DramSize))
        {
            WriteArray(_dram, address - DramBaseAddress, width, maskedValue);
            return;
        }

        if (IsWithin(address, width, MbarBase, MbarSize))
        {
            Mbar.Write(address - MbarBase, width, maskedValue);
            return;
        }

        UnmappedAccessCount++;
        RecordEvent(BusEventKind.UnmappedAccess, address, width, AccessDirection.Write, maskedValue);
    }

    private void RecordEvent(BusEventKind kind, uint address, int width, AccessDirection direction, uint value) =>
        _events.Add(new BusEvent(++_eventSequenceNumber, kind, address, width, direction, value));

    private void RecordBatteryFirstTouch(uint address, AccessDirection direction)
    {
        if (BatterySramTouched)
        {
            return;
        }

        BatterySramTouched = true;
        // This keeps the raw bus address, whereas the access log keeps the masked offset.
        BatterySramFirstAddress = address;
        BatterySramFirstDirection = direction;
    }

    private void RecordBatteryAccess(uint address, int width, AccessDirection direction, uint value)
    {
        if (_batterySramAccesses.Count == BatteryAccessCapacity)
        {
            _batterySramAccesses.Dequeue();
        }

        _batterySramAccesses.Enqueue(new DeviceAccessEvent(
            ++_batteryAccessSequenceNumber,
            address & BatterySramMask,
            width,
            direction,
            value,
            _elapsedCycles));
    }


    /// <summary>
    /// A negative step throws before any device moves; the checked sum throws on overflow after the
    /// devices have already advanced.
    /// </summary>
    public void Advance(long cycles)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(cycles);
        Fpga.Advance(cycles);
        Mbar.Advance(cycles);
        AudioCodec.Advance(cycles);
        _elapsedCycles = checked(_elapsedCycles + cycles);
    }

    public void LoadBatterySram(ReadOnlySpan<byte> image)
    {
        if (image.Length > _batterySram.Length)
        {
            throw new ArgumentException($"Battery-SRAM image is larger than the {_batterySram.Length}-byte window.", nameof(image));
        }

        // A shorter image overwrites only the front of the window, and the bytes past it keep
        // their previous contents.
        image.CopyTo(_batterySram);
    }

    // Battery-backed SRAM is nonvolatile between power losses, so a cold start keeps whatever
    // the machine wrote there previously. Writing the window back leaves it indistinguishable
    // from one the machine kept in place.
    public byte[] ExportBatterySram() => _batterySram.AsSpan().ToArray();

    /// <summary>
    /// Only one watch is held, and each call replaces the range and the callback; a null observer
    /// turns the watch off.
    /// </summary>
    public void SetWriteObserver(uint start, uint endExclusive, Action<uint, int, uint>? observer)
    {
        _writeWatchStart = start;
        _writeWatchEndExclusive = endExclusive;
        _writeObserver = observer;
    }

    /// <summary>
    /// Memory contents, read and write totals, first-touch fields, bus events and audio arm stamps
    /// are all left as they are.
    /// </summary>
    public void ResetDevices()
    {
        Fpga.Reset();
        Mbar.Reset();
        AudioCodec.Reset();
        _batterySramAccesses.Clear();
        _batteryAccessSequenceNumber = 0;
        _elapsedCycles = 0;
    }

    private CalypsoVideo CardFor(uint offset)
    {
        // Cards repeat every 64 MiB of the GPU window: offset 0x0400_0010 selects card 1 at local
        // 0x10, and 0x0800_0000 wraps back to card 0.
        return VideoCards[(int)((offset / GpuCardStride) % VideoCards.Count)];
    }

    private static bool IsWithin(uint address, int width, uint baseAddress, long length)
    {
        if (width < 0 || address < baseAddress)
        {
            return false;
        }

        // The 64-bit sum cannot wrap at the top of the address space; a long at 0xF000_03FE ends
        // at 0xF000_0402, past MBAR's end, so it is outside.
        return (ulong)address + (uint)width <= (ulong)baseAddress + (ulong)length;
    }

    private static uint ReadArray(byte[] data, uint offset, int width, uint? aliasMask = null)
    {
        uint value = 0;
        for (var i = 0; i < width; i++)
        {
            var index = offset + (uint)i;
            if (aliasMask is { } mask)
            {
                index &= mask;
            }

            // Big-endian: the first byte ends most significant, so bytes 0x12, 0x34 read as
            // 0x1234.
            value = (value << 8) | data[(int)index];
        }

        return value;
    }

    private static void WriteArray(byte[] data, uint offset, int width, uint value, uint? aliasMask = null)
    {
        for (var i = 0; i < width; i++)
        {
            var index = offset + (uint)i;
            if (aliasMask is { } mask)
            {
                index &= mask;
            }

            // The most significant byte goes to the lowest index, mirroring ReadArray.
            var shift = (width - 1 - i) * 8;
            data[(int)index] = (byte)(value >> shift);
        }
    }

    private static uint MaskForWidth(int width) => width switch
    {
        1 => 0xFF,
        2 => 0xFFFF,
        4 => 0xFFFF_FFFF,
        _ => throw new ArgumentOutOfRangeException(nameof(width)),
    };


    internal void SaveState(System.IO.BinaryWriter writer)
    {
        // The order of fields here is the format, and RestoreState reads the same sequence. Each
        // array carries its length so that a restore can reject memory of a different size.
        StateSection.Write(writer, "BUS0");
        writer.Write(_dram.Length);
        writer.Write(_dram);
        writer.Write(_internalSram.Length);
        writer.Write(_internalSram);
        writer.Write(_batterySram.Length);
        writer.Write(_batterySram);
        writer.Write(_elapsedCycles);
        writer.Write(_eventSequenceNumber);
        writer.Write(_batteryAccessSequenceNumber);
        writer.Write(TotalReadCount);
        writer.Write(TotalWriteCount);
        writer.Write(UnmappedAccessCount);
        writer.Write(BatterySramTouched);
        // A nullable field is written as a presence flag plus a value, with zero in place of an
        // absent value, so the record keeps a fixed shape.
        writer.Write(BatterySramFirstAddress.HasValue);
        writer.Write(BatterySramFirstAddress ?? 0);
        writer.Write(BatterySramFirstDirection.HasValue);
        writer.Write((int)BatterySramFirstDirection.GetValueOrDefault());
        Mbar.SaveState(writer);
        Fpga.SaveState(writer);
        AudioCodec.SaveState(writer);
        // With no ATA device attached, only the presence flag is written.
        writer.Write(Ata is not null);
        Ata?.SaveState(writer);
    }

    internal void RestoreState(System.IO.BinaryReader reader)
    {
        StateSection.Expect(reader, "BUS0");
        ReadInto(reader, _dram, "EDO DRAM");
        ReadInto(reader, _internalSram, "internal SRAM");
        ReadInto(reader, _batterySram, "battery-backed SRAM");
        _elapsedCycles = reader.ReadInt64();
        _eventSequenceNumber = reader.ReadInt64();
        _batteryAccessSequenceNumber = reader.ReadInt64();
        TotalReadCount = reader.ReadInt64();
        TotalWriteCount = reader.ReadInt64();
        UnmappedAccessCount = reader.ReadInt64();
        BatterySramTouched = reader.ReadBoolean();
        var hasAddress = reader.ReadBoolean();
        var address = reader.ReadUInt32();
        BatterySramFirstAddress = hasAddress ? address : null;
        var hasDirection = reader.ReadBoolean();
        var direction = reader.ReadInt32();
        // An integer outside AccessDirection rejects the state rather than yield an undefined enum
        // value.
        if (!Enum.IsDefined(typeof(AccessDirection), direction))
        {
            throw new StateFormatException($"Machine state carries unknown access direction {direction}.");
        }

        BatterySramFirstDirection = hasDirection ? (AccessDirection)direction : null;
        Mbar.RestoreState(reader);
        Fpga.RestoreState(reader);
        AudioCodec.RestoreState(reader);
        var hasAta = reader.ReadBoolean();
        // The presence flag must match this machine's configuration in both directions.
        if (hasAta != (Ata is not null))
        {
            throw new StateFormatException(hasAta
                ? "Machine state carries a CompactFlash device but this machine has none."
                : "Machine state carries no CompactFlash device but this machine has one.");
        }

        Ata?.RestoreState(reader);
        // Histories are not saved, so they restart empty, while the restored sequence numbers keep
        // numbering new events after the saved ones.
        _events.Clear();
        _batterySramAccesses.Clear();
        _audioArmCycles.Clear();
    }

    private static void ReadInto(System.IO.BinaryReader reader, byte[] destination, string name)
    {
        var length = reader.ReadInt32();
        if (length != destination.Length)
        {
            throw new StateFormatException($"Machine state carries {length} bytes of {name}; this build has {destination.Length} bytes.");
        }

        // A short read, such as from a truncated stream, throws rather than leave part of the
        // array stale.
        if (reader.Read(destination, 0, length) != length)
        {
            throw new System.IO.EndOfStreamException();
        }
    }
}
