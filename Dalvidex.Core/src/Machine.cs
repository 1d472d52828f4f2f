/*
 * Runs an emulated Coldfire-based board one instruction at a time. Before each instruction, Step
 * re-applies forced RAM writes and delivers due coin and input events. When the program counter
 * reaches one of a fixed set of firmware addresses, it also updates counters or takes register,
 * stack and call-chain captures. After the instruction, the bus advances by the cycles used, and a
 * pending board reset restarts the CPU from the image's first two longwords while RAM and the
 * schedules are kept. Reset restarts fully and zeroes diagnostics; SaveState and RestoreState
 * serialise in one fixed order, and restore drops every diagnostic.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Dalvidex.Core.Cpu;
using Dalvidex.Core.Devices;
using Dalvidex.Core.Memory;
using Dalvidex.Core.State;
using Dalvidex.Core.Storage;
using Dalvidex.Core.Programs.Mining;

namespace Dalvidex.Core;

public sealed class Machine
{
    /// <summary>
    /// Default for whether the address-0x60 diagnostic I2C slave is fitted; as a const, its value
    /// is copied into calling code when that code is compiled.
    /// </summary>
    public const bool DefaultDiagnosticI2cSlavePresent = true;

    public string ImageSha256 { get; }
    public DoorListMatch DoorList { get; }
    public CabinetStrapMatch CabinetStrap { get; }
    public TerminalIdentityMatch TerminalIdentity { get; }
    public CoinChannelMatch CoinChannels { get; }
    public Dalvidex.Core.Programs.ProgramCabinetFitment Fitment { get; }
    public PlutoBus Bus { get; }
    public AtaDevice Ata => Bus.Ata!;
    public I2cBus I2cBus { get; }
    /// <summary>
    /// Null when the address-0x60 slave is absent; SetInputState then rejects register-backed
    /// inputs, and a saved state must agree on its presence.
    /// </summary>
    public DiagnosticI2cSlave? DiagnosticI2cSlave { get; }
    public int? CommunitySeat { get; }
    public CabinetDilSwitches Dils { get; }
    public CabinetPlugs Plugs { get; }
    /// <summary>
    /// Address-0x50 counterpart; RestoreState also requires a saved state to agree on whether this
    /// slave exists.
    /// </summary>
    public DiagnosticI2cSlave? DiagnosticI2cSlave50 { get; }
    /// <summary>
    /// Return-address chains taken at the first I2C read from 0x50 and from 0x60; they stay empty
    /// until that read and are emptied again on restore.
    /// </summary>
    public IReadOnlyList<uint> I2cReadChain50 { get; private set; } = Array.Empty<uint>();
    public IReadOnlyList<uint> I2cReadChain60 { get; private set; } = Array.Empty<uint>();
    /// <summary>
    /// One A6 call chain each time the last four transmitted ccTalk bytes were 2, 2, 1, 231, capped
    /// at 16 chains.
    /// </summary>
    private readonly List<IReadOnlyList<uint>> _header231SendChains = new();
    public IReadOnlyList<IReadOnlyList<uint>> Header231SendChains => _header231SendChains;
    /// <summary>
    /// Sliding window over the last four transmitted ccTalk bytes; the count rises to 4, then stays
    /// there while older bytes shift out.
    /// </summary>
    private readonly byte[] _ccTalkTxWindow = new byte[4];
    private int _ccTalkTxWindowCount;
    private readonly List<DeviceErrorCapture> _deviceErrorCaptures = new();
    public IReadOnlyList<DeviceErrorCapture> DeviceErrorCaptures => _deviceErrorCaptures;
    /// <summary>
    /// Counted on every hit of the matching fail-write address, unlike the one-shot detailed
    /// capture kept in _deviceErrorCaptures.
    /// </summary>
    public long Device45FailCount { get; private set; }
    public long Device46FailCount { get; private set; }
    private readonly List<FaultBitmapWrite> _faultBitmapWrites = new();
    public IReadOnlyList<FaultBitmapWrite> FaultBitmapWrites => _faultBitmapWrites;
    /// <summary>
    /// Counts every write, including those after FaultBitmapWrites reaches its 32-entry cap.
    /// </summary>
    public long TotalFaultBitmapWriteCount { get; private set; }
    private readonly List<IReadOnlyList<uint>> _faultBitmapBuilderChains = new();
    public IReadOnlyList<IReadOnlyList<uint>> FaultBitmapBuilderChains => _faultBitmapBuilderChains;
    public long CoinTimerCheckCount { get; private set; }
    public int CoinTimerMaxObserved { get; private set; }
    public long CoinDirtyCheckCount { get; private set; }
    public long CoinEnableSendCount { get; private set; }
    public Coldfire Cpu { get; }
    /// <summary>
    /// Initial stack pointer and program counter, read from the longwords at 0x60000000 and
    /// 0x60000004 on every reset and board reset; ResetPc also marks where a re-entry is detected.
    /// </summary>
    public uint ResetSp { get; private set; }
    public uint ResetPc { get; private set; }
    private readonly BoundedHistory<ResetReentryDiagnostic> _resetReentries = new(DiagnosticHistoryCapacity);
    public IReadOnlyList<ResetReentryDiagnostic> ResetReentries => _resetReentries.Snapshot();
    public long TotalResetReentryCount => _resetReentries.TotalCount;
    /// <summary>
    /// Board resets requested through the FPGA since the last full Reset; restore does not zero it.
    /// </summary>
    public long TotalBoardResetCount { get; private set; }
    public InputEventScheduler InputEvents { get; }
    public CoinEventScheduler CoinEvents { get; }
    private readonly BoundedHistory<InputTransitionDiagnostic> _inputTransitions
        = new(DiagnosticHistoryCapacity);
    private readonly bool _captureReelSeeds;
    /// <summary>
    /// Filled only when _captureReelSeeds is set; the six pulse counters are indexed by reel number
    /// 0 to 5.
    /// </summary>
    private readonly List<ReelMoveSeed> _reelMoveSeeds;
    private readonly long[] _reelOptoPulseCounts;
    private const int ReelWriteCaptureCapacity = 400;
    /// <summary>
    /// Bounds of a 0x150-byte (336-byte) span that begins at the same address as ReelHwBase.
    /// </summary>
    private const uint ReelStateRegionStart = 0x60100D50;
    private const uint ReelStateRegionEndExclusive = 0x60100EA0;
    private readonly bool _captureReelWrites;
    private readonly uint _writeWatchStartOverride;
    private readonly int _writeWatchLenOverride;
    private readonly bool _writeWatchDistinctValues;
    /// <summary>
    /// Values already recorded when _writeWatchDistinctValues is set, so ObserveReelWrite keeps
    /// only the first write of each value.
    /// </summary>
    private readonly HashSet<uint> _writeWatchSeenValues;
    private readonly long _reelWriteFromCycle;
    private readonly List<ReelWriteCapture> _reelWrites;
    /// <summary>
    /// Firmware instruction addresses matched exactly in ObserveWatchedPc, before the instruction
    /// at that address executes.
    /// </summary>
    private const uint ChecksumHoldPc = 0x6002507C;
    private const uint ChecksumPassPc = 0x6002507E;
    private const uint ChecksumCopyPc = 0x600253D0;
    private const uint RamClearedLogPc = 0x60022EF8;
    private const uint RamClearPrimaryRangePc = 0x600517A4;
    private const uint RamClearSecondaryRangePc = 0x600517EA;
    private const uint SerialConsumerTickPc = 0x60046498;
    private const uint SerialRingWaitPc = 0x60046630;
    private const uint SerialRingReplyDequeuePc = 0x60046976;
    private const uint SerialRingDirectDequeuePc = 0x60046ACC;
    private const uint SerialRingReplySendPc = 0x6004692A;
    private const uint SerialRingDirectSendPc = 0x60046AC6;
    private const uint SerialTransmitFifoFullPc = 0x60058CE8;
    private const uint SerialUartIsrPc = 0x60058AB8;
    private const uint SerialUartTransmitDrainPc = 0x60058F74;
    private const uint ReelFailureLoopPc = 0x6002246A;
    private const uint ReelMoveSeedPc = 0x6003052C;
    private const uint ReelHwBase = 0x60100D50;
    private const int ReelSeedCaptureCapacity = 256;
    private const uint ReelOptoPulsePc = 0x60031466;
    private const uint Device45FailWritePc = 0x60014280;
    private const uint Device46FailWritePc = 0x600142A6;
    private const uint FaultBitmapBuilderPc = 0x60034856;
    private const uint FaultBitmapAddress = 0x60101D4C;
    /// <summary>
    /// Shared cap: the number of recent instructions kept in address-error and re-entry captures,
    /// and the maximum number of detailed fault-bitmap write entries.
    /// </summary>
    private const int DeviceGateCaptureCapacity = 32;
    /// <summary>
    /// One-shot flags so that only the first fail write per device is captured in detail; Reset and
    /// restore clear them.
    /// </summary>
    private bool _device45Captured;
    private bool _device46Captured;
    private const uint CoinTimerCheckPc = 0x6003CB24;
    private const uint CoinDirtyCheckPc = 0x6003CB40;
    private const uint CoinEnableSendPc = 0x6003CB96;
    /// <summary>
    /// Value is stored whole and is narrowed to Size only when Step writes it.
    /// </summary>
    private readonly List<(long TriggerCycle, uint Address, int Size, uint Value)> _stickyPokes = new();
    /// <summary>
    /// Set at the first step whose PC is odd; once set, later odd PCs leave the capture untouched.
    /// </summary>
    public uint? AddressErrorPc { get; private set; }

    public IReadOnlyList<ExecutedInstruction> AddressErrorRecentInstructions { get; private set; } = Array.Empty<ExecutedInstruction>();
    public ColdfireRegisterSnapshot? AddressErrorRegisters { get; private set; }
    public IReadOnlyList<uint> AddressErrorStack { get; private set; } = Array.Empty<uint>();
    public IReadOnlyList<uint> AddressErrorFrameReturns { get; private set; } = Array.Empty<uint>();

    /// <summary>
    /// Held in fields so Step passes the same delegate instances each time instead of converting
    /// the method group on every call.
    /// </summary>
    private readonly Action<byte> _applyScheduledCoin;
    private readonly Action<string, bool> _applyScheduledInput;
    /// <summary>
    /// Must stay a power of two so that WatchedPcFilterMask, here 0x1FFF, can pick a slot by
    /// masking.
    /// </summary>
    private const int WatchedPcFilterSize = 8192;
    private const uint WatchedPcFilterMask = WatchedPcFilterSize - 1;
    private static readonly uint[] WatchedPcs =
    {
        ChecksumHoldPc, ChecksumPassPc, ChecksumCopyPc, RamClearedLogPc, RamClearPrimaryRangePc,
        RamClearSecondaryRangePc, SerialConsumerTickPc, SerialRingWaitPc, SerialRingReplyDequeuePc,
        SerialRingDirectDequeuePc, SerialRingReplySendPc, SerialRingDirectSendPc,
        SerialTransmitFifoFullPc, SerialUartIsrPc, SerialUartTransmitDrainPc,
        ReelFailureLoopPc, ReelMoveSeedPc, ReelOptoPulsePc,
        Device45FailWritePc, Device46FailWritePc, FaultBitmapBuilderPc,
        CoinTimerCheckPc, CoinDirtyCheckPc, CoinEnableSendPc
    };
    /// <summary>
    /// Direct-mapped table indexed by WatchedPcSlot. A true slot only causes ObserveWatchedPc to
    /// run; its checks compare the full PC, so two addresses sharing a slot cost an extra call but
    /// never produce a false count.
    /// </summary>
    private readonly bool[] _watchedPcFilter;

    /// <summary>
    /// Drops the always-zero low bit of an instruction address before masking: 0x6002507C shifts to
    /// 0x3001283E, and masking with 0x1FFF gives slot 0x083E.
    /// </summary>
    private static uint WatchedPcSlot(uint pc) => (pc >> 1) & WatchedPcFilterMask;

    /// <summary>
    /// Builds the board for one program image: the CompactFlash card synthesised from
    /// <paramref name="compactFlashRoot"/>, the I2C slaves, the bus with the image's ccTalk devices
    /// and the image loaded into DRAM, the CPU and the event schedules. The image is mined for its
    /// door list, terminal-id list, cabinet strap and coin channels; the strap, plugs, DIL switches
    /// and seat are then applied and the diagnostic hooks set before the first Reset.
    /// </summary>
    /// <param name="diagnosticI2cSlavePresent">Whether the address-0x60 slave is fitted.</param>
    /// <param name="enkaAttached">Whether the address-0x50 slave is fitted.</param>
    /// <param name="plugs">The key plugs; null takes the program's recorded set, or PTP.</param>
    /// <param name="dils">The DIL switches; null has every switch off.</param>
    /// <param name="strapOverride">None lets the fitment decide how the cabinet strap is driven.</param>
    /// <param name="communitySeat">The board's terminal on the community link, when it has one.</param>
    /// <param name="captureReelWrites">
    /// Watches writes to the reel state region (or the override window) instead of the fault bitmap.
    /// </param>
    public Machine(
        S19Image image,
        string compactFlashRoot,
        FatFileSystemType fileSystemType = FatFileSystemType.Fat16,
        bool diagnosticI2cSlavePresent = DefaultDiagnosticI2cSlavePresent,
        bool enkaAttached = false,
        int? sampleRateHz = null,
        CabinetPlugs? plugs = null,
        UartAttachment uart1Attachment = UartAttachment.CcTalk,
        CabinetDilSwitches? dils = null,
        UartAttachment uart2Attachment = UartAttachment.CcTalk,
        UncataloguedInputLevel? uncataloguedInputs = null,
        CabinetStrapOverride strapOverride = CabinetStrapOverride.None,
        int? communitySeat = null,
        bool captureReelSeeds = false,
        bool captureReelWrites = false,
        uint writeWatchStart = 0,
        int writeWatchLength = 0,
        bool writeWatchDistinctValues = false,
        long reelWriteFromCycle = 0)
    {
        ArgumentNullException.ThrowIfNull(image);
        ImageSha256 = image.Sha256;
        _captureReelSeeds = captureReelSeeds;
        _reelMoveSeeds = new List<ReelMoveSeed>();
        _reelOptoPulseCounts = new long[PlutoFpga.ReelCount];
        _captureReelWrites = captureReelWrites;
        _writeWatchStartOverride = writeWatchStart;
        _writeWatchLenOverride = writeWatchLength;
        _writeWatchDistinctValues = writeWatchDistinctValues;
        _writeWatchSeenValues = new HashSet<uint>();
        _reelWriteFromCycle = reelWriteFromCycle;
        _reelWrites = new List<ReelWriteCapture>();

        var ata = new AtaDevice(FatVolumeBuilder.Build(compactFlashRoot, fileSystemType));
        I2cBus = new I2cBus();
        if (diagnosticI2cSlavePresent)
        {
            DiagnosticI2cSlave = new DiagnosticI2cSlave();
            I2cBus.Register(0x60, DiagnosticI2cSlave);
        }
        if (enkaAttached)
        {
            DiagnosticI2cSlave50 = new DiagnosticI2cSlave();
            I2cBus.Register(0x50, DiagnosticI2cSlave50);
        }

        Bus = new PlutoBus(ata, I2cBus, sampleRateHz, uart1Attachment, uart2Attachment,
            CabinetCoinAcceptorCatalog.ForImage(ImageSha256), uncataloguedInputs,
            CabinetHopperCatalog.ForImage(ImageSha256), CabinetNoteAcceptorCatalog.ForImage(ImageSha256));
        Bus.LoadDram(image.BaseAddress, image.Data);
        Bus.Fpga.InputCatalog = CabinetInputCatalog.ForImage(ImageSha256);
        Bus.Fpga.LampCatalog = CabinetLampCatalog.ForImage(ImageSha256);
        Bus.Fpga.LedDigits = CabinetLedCatalog.ForImage(ImageSha256);
        Bus.Fpga.SetReelSymbolCounts(CabinetReelCatalog.ForImage(ImageSha256));
        Cpu = new Coldfire(Bus, Bus.Mbar.InterruptController);
        InputEvents = new InputEventScheduler();
        CoinEvents = new CoinEventScheduler();
        _applyScheduledCoin = ApplyScheduledCoin;
        _applyScheduledInput = ApplyScheduledInput;

        // Each miner yields nothing for an image without its table; the fallbacks say so in the
        // match's own terms.
        DoorList = new DoorListMiner().Mine(image.Data, image.BaseAddress)
            ?? new DoorListMatch(0, Array.Empty<ushort>(), "no door walker recognised");
        TerminalIdentity = new TerminalIdentityMiner().Mine(image.Data, image.BaseAddress)
            ?? new TerminalIdentityMatch(0, Array.Empty<ushort>(), 0);
        CabinetStrap = new CabinetStrapMiner().Mine(image.Data)
            ?? new CabinetStrapMatch(null, false, CabinetStrapCoding.HardCoded, 0);
        CoinChannels = new CoinChannelMiner().Mine(image.Data, image.BaseAddress)
            ?? new CoinChannelMatch(0, Array.Empty<int>());
        Fitment = Programs.ProgramRecordStore.Default.TryGet(ImageSha256, out var record) && record?.Fitment is { } recorded
            ? recorded
            : new Programs.ProgramCabinetFitment
            {
                DriveStrapLineHigh = CabinetStrap.LineHigh,
                CabinetType = CabinetStrap.Coding.ToString(),
                Note = CabinetStrap.Bit is { } bit
                    ? $"mined: the image samples switch-bank bit {bit}"
                    : "mined: the strap line decides nothing in this image",
            };
        Plugs = plugs ?? CabinetPlugs.ForProgram(ImageSha256);
        Dils = dils ?? new CabinetDilSwitches();
        CommunitySeat = communitySeat;

        Bus.Fpga.CabinetStrapBit = strapOverride == CabinetStrapOverride.Undriven ? null : CabinetStrap.Bit;
        Bus.Fpga.CabinetStrapLineHigh = strapOverride switch
        {
            CabinetStrapOverride.Low => false,
            CabinetStrapOverride.High => true,
            _ => Fitment.DriveStrapLineHigh,
        };
        Bus.Mbar.CoinAcceptor.ChannelValues = CoinChannels.Pence;
        if (communitySeat is >= 2 and <= 16)
            Bus.Fpga.TerminalIdPlugNibble = PlutoFpga.PlugNibbleForTerminal(communitySeat.Value);

        Bus.Mbar.Uart1.TransmitObserver = OnCcTalkTransmit;
        if (_captureReelWrites)
        {
            uint start = _writeWatchStartOverride != 0 ? _writeWatchStartOverride : ReelStateRegionStart;
            uint length = _writeWatchLenOverride > 0
                ? (uint)_writeWatchLenOverride
                : ReelStateRegionEndExclusive - ReelStateRegionStart;
            Bus.SetWriteObserver(start, start + length, OnReelWrite);
        }
        else
        {
            Bus.SetWriteObserver(FaultBitmapAddress, FaultBitmapAddress + 4, OnFaultBitmapWrite);
        }
        I2cBus.SlaveReadObserver = ObserveI2cRead;

        _watchedPcFilter = new bool[WatchedPcFilterSize];
        foreach (var pc in WatchedPcs)
            _watchedPcFilter[WatchedPcSlot(pc)] = true;
        Reset();
    }

    /// <summary>
    /// Delivers one coin on the given channel; CoinEvents calls it once for each event that is due.
    /// </summary>
    private void ApplyScheduledCoin(byte channel)
    {
        Bus.Mbar.CoinAcceptor.InjectCoin(channel, 1);
    }

    /// <summary>
    /// The state is applied first, so an input that cannot be set throws before the transition is
    /// logged with the current cycle.
    /// </summary>
    private void ApplyScheduledInput(string name, bool down)
    {
        SetInputState(name, down);
        _inputTransitions.Add(new InputTransitionDiagnostic(Cpu.Cycles, name, down));
    }
    public IReadOnlyList<InputTransitionDiagnostic> InputTransitions
        => _inputTransitions.Snapshot();
    public long TotalInputTransitionCount => _inputTransitions.TotalCount;

    private const int DiagnosticHistoryCapacity = 64;
    public long? ChecksumHoldFirstCycle { get; private set; }
    public long? ChecksumHoldLastCycle { get; private set; }
    public long ChecksumHoldIterations { get; private set; }
    public long ChecksumPassCount { get; private set; }
    public long ChecksumCopyCount { get; private set; }
    public long RamClearedLogCount { get; private set; }
    public long RamClearPrimaryRangeCount { get; private set; }
    public long RamClearSecondaryRangeCount { get; private set; }
    public long SerialConsumerTickCount { get; private set; }
    public long SerialRingWaitIterations { get; private set; }
    public long SerialRingTailAdvanceCount { get; private set; }
    public long SerialMessageSendCount { get; private set; }
    public long SerialTransmitFifoFullCount { get; private set; }
    public long SerialUartIsrCount { get; private set; }
    public long SerialUartTransmitDrainCount { get; private set; }
    public long ReelFailureLoopCount { get; private set; }
    public IReadOnlyList<ReelMoveSeed> ReelMoveSeeds => _reelMoveSeeds;
    public IReadOnlyList<long> ReelOptoPulseCounts => _reelOptoPulseCounts;

    public void ScheduleInput(ScheduledInputEvent inputEvent)
    {
        // Validate the input name eagerly so an impossible event is rejected at
        // schedule time instead of throwing on the run loop's back half.
        if (Bus.Fpga.Input(inputEvent.Name).Source == CabinetInputSource.I2cRegister)
            RequireDiagnosticI2cSlave(inputEvent.Name);
        InputEvents.Schedule(inputEvent);
    }

    /// <summary>
    /// Only the three door inputs are accepted. The service door's polarity comes from
    /// ServiceDoorActiveLow rather than the input table. With polarity true, Open gives down false
    /// and Shut gives down true.
    /// </summary>
    public void ScheduleDoorState(long cycle, string name, DoorState state)
    {
        var input = Bus.Fpga.Input(name);
        if (input.Name is not ("serv-door" or "cash-door" or "hopp-door"))
            throw new ArgumentException($"Cabinet input '{name}' is not a door.", nameof(name));
        bool polarity = input.Name == "serv-door" ? Bus.Fpga.ServiceDoorActiveLow : input.ActiveLow;
        bool down = state switch
        {
            DoorState.Open => !polarity,
            DoorState.Shut => polarity,
            _ => throw new ArgumentOutOfRangeException(nameof(state), state, null)
        };
        ScheduleInput(new ScheduledInputEvent(cycle, input.Name, down));
    }

    public void ScheduleCoin(ScheduledCoinEvent coinEvent) => CoinEvents.Schedule(coinEvent);

    /// <summary>
    /// Schedules a RAM write that is re-applied at every subsequent Step while CPU cycles
    /// remain at or past <paramref name="triggerCycle"/>. Lets a test declare an
    /// environmental fault that holds for the rest of the run (for example a bus fault
    /// status word during boot) without racing the firmware's first poll of the resource.
    /// </summary>
    public void SchedulePoke(long triggerCycle, uint address, uint value, int size)
    {
        if (size is not (1 or 2 or 4))
            throw new ArgumentOutOfRangeException(nameof(size), "Poke size must be 1, 2 or 4 bytes.");
        // Pokes are only appended here and are replaced as a whole on restore. When several pokes
        // target one address, Step applies them in list order, so the last due poke wins.
        _stickyPokes.Add((triggerCycle, address, size, value));
    }

    /// <summary>
    /// FPGA inputs are set directly. Register-backed inputs flip bits in the 0x60 slave: down is
    /// inverted for active-low inputs, then applied at Offset under Mask. The checked casts throw
    /// OverflowException if either value exceeds 255.
    /// </summary>
    public void SetInputState(string name, bool down)
    {
        var input = Bus.Fpga.Input(name);
        switch (input.Source)
        {
            case CabinetInputSource.FpgaBoardStatus:
            case CabinetInputSource.FpgaSwitchBank:
                Bus.Fpga.SetInputState(input.Name, down);
                return;
            case CabinetInputSource.I2cRegister:
                bool active = input.ActiveLow ? !down : down;
                RequireDiagnosticI2cSlave(name).SetMaskedContent(
                    checked((byte)input.Offset), checked((byte)input.Mask), active);
                return;
            default:
                throw new InvalidOperationException($"Unsupported input source {input.Source}.");
        }
    }

    /// <summary>The address-0x60 slave a register-backed input is set through.</summary>
    private DiagnosticI2cSlave RequireDiagnosticI2cSlave(string inputName) =>
        DiagnosticI2cSlave
        ?? throw new InvalidOperationException($"Cabinet input '{inputName}' requires the address-0x60 I2C device.");

    /// <summary>
    /// Full restart: devices are reset, the CPU starts from the vector pair, and counters and
    /// captures are zeroed. Scheduled events, sticky pokes, reel write captures, their seen-value
    /// set and the I2C read chains are not touched here.
    /// </summary>
    public void Reset()
    {
        Bus.ResetDevices();
        ResetSp = Bus.ReadLong(PlutoBus.DramBaseAddress);
        ResetPc = Bus.ReadLong(PlutoBus.DramBaseAddress + 4);
        // Marks the reset PC's slot so ObserveWatchedPc runs there and can log jumps back to the
        // entry point.
        _watchedPcFilter[WatchedPcSlot(ResetPc)] = true;
        Cpu.Reset(ResetSp, ResetPc, false);
        TotalBoardResetCount = 0;
        _resetReentries.Clear();
        _inputTransitions.Clear();
        _header231SendChains.Clear();
        _ccTalkTxWindowCount = 0;
        _deviceErrorCaptures.Clear();
        _faultBitmapWrites.Clear();
        _faultBitmapBuilderChains.Clear();
        _device45Captured = false;
        _device46Captured = false;
        Device45FailCount = 0;
        Device46FailCount = 0;
        TotalFaultBitmapWriteCount = 0;
        CoinTimerCheckCount = 0;
        CoinTimerMaxObserved = 0;
        CoinDirtyCheckCount = 0;
        CoinEnableSendCount = 0;
        ChecksumHoldFirstCycle = null;
        ChecksumHoldLastCycle = null;
        ChecksumHoldIterations = 0;
        ChecksumPassCount = 0;
        ChecksumCopyCount = 0;
        RamClearedLogCount = 0;
        RamClearPrimaryRangeCount = 0;
        RamClearSecondaryRangeCount = 0;
        SerialConsumerTickCount = 0;
        SerialRingWaitIterations = 0;
        SerialRingTailAdvanceCount = 0;
        SerialMessageSendCount = 0;
        SerialTransmitFifoFullCount = 0;
        SerialUartIsrCount = 0;
        SerialUartTransmitDrainCount = 0;
        ReelFailureLoopCount = 0;
        _reelMoveSeeds.Clear();
        Array.Clear(_reelOptoPulseCounts);
        AddressErrorPc = null;
        AddressErrorRecentInstructions = Array.Empty<ExecutedInstruction>();
        AddressErrorRegisters = null;
        AddressErrorStack = Array.Empty<uint>();
        AddressErrorFrameReturns = Array.Empty<uint>();
    }

    /// <summary>
    /// Runs one CPU instruction and returns its cycle count. Pokes and due events land before the
    /// instruction so it sees them. The odd-PC and watched-PC checks inspect the PC about to
    /// execute. The board-reset check follows Bus.Advance, so a reset requested during this
    /// instruction takes effect before the next one.
    /// </summary>
    public int Step()
    {
        // Sticky pokes fire before the instruction runs.
        if (_stickyPokes.Count > 0)
        {
            foreach (var poke in _stickyPokes)
            {
                // Once due, a poke is written on every step, so any firmware write to that address
                // is overwritten before the next instruction.
                if (Cpu.Cycles < poke.TriggerCycle) continue;
                switch (poke.Size)
                {
                    // Value is narrowed to the poke size: 0x1234 as a 1-byte poke writes 0x34, and
                    // as a 2-byte poke writes 0x1234.
                    case 1: Bus.WriteByte(poke.Address, (byte)poke.Value); break;
                    case 2: Bus.WriteWord(poke.Address, (ushort)poke.Value); break;
                    default: Bus.WriteLong(poke.Address, poke.Value); break;
                }
            }
        }
        // The NextEventCycle comparison keeps steps with no due event from calling the schedulers;
        // on the same cycle, coins are delivered before inputs.
        if (CoinEvents.NextEventCycle <= Cpu.Cycles)
            CoinEvents.ApplyDue(Cpu.Cycles, _applyScheduledCoin);
        if (InputEvents.NextEventCycle <= Cpu.Cycles)
            InputEvents.ApplyDue(Cpu.Cycles, _applyScheduledInput);

        // Coldfire instructions sit at even addresses, so an odd PC is captured once, the first
        // time it appears after Reset or restore.
        if ((Cpu.PC & 1u) != 0 && AddressErrorPc is null)
            CaptureAddressError();

        if (_watchedPcFilter[WatchedPcSlot(Cpu.PC)])
            ObserveWatchedPc();
        int cycles = Cpu.Step();
        // Peripherals advance by exactly the cycles the CPU just used.
        Bus.Advance(cycles);
        if (Bus.Fpga.BoardResetPending)
            ResetBoard();
        return cycles;
    }

    private void ResetBoard()
    {
        // An asynchronous board reset: the peripherals return to their
        // power-on state while RAM, disk, I2C state and the event schedule
        // survive. Keeping those out of Bus.ResetDevices avoids turning a live
        // board reset into a fresh boot and clearing already-scheduled inputs.
        Bus.Fpga.ConsumeBoardResetRequest();
        // Consumed before anything else so the same pending flag cannot trigger a second reset on
        // the next Step.
        TotalBoardResetCount++;
        Bus.ResetDevices();
        ResetSp = Bus.ReadLong(PlutoBus.DramBaseAddress);
        ResetPc = Bus.ReadLong(PlutoBus.DramBaseAddress + 4);
        _watchedPcFilter[WatchedPcSlot(ResetPc)] = true;
        Cpu.Reset(ResetSp, ResetPc, true);
    }

    /// <summary>
    /// Records the odd PC, the last 32 instructions and the registers, plus 96 longwords (384
    /// bytes) upward from the captured A7 and the A6 frame chain. A stack read that throws is
    /// stored as 0, so the array always holds 96 entries.
    /// </summary>
    private void CaptureAddressError()
    {
        AddressErrorPc = Cpu.PC;
        AddressErrorRecentInstructions = Cpu.RecentInstructions(DeviceGateCaptureCapacity);
        AddressErrorRegisters = Cpu.Snapshot();

        var stack = new uint[96];
        for (int i = 0; i < stack.Length; i++)
        {
            try
            {
                stack[i] = Bus.ReadLong(AddressErrorRegisters.A7 + (uint)(i * 4));
            }
            catch
            {
                stack[i] = 0;
            }
        }
        AddressErrorStack = stack;
        AddressErrorFrameReturns = WalkFrameChain(Cpu.A6);
    }

    /// <summary>
    /// The first switch updates counters, then the reset re-entry check runs, then the second
    /// switch takes the heavier captures. Reel seed and opto captures run only when reel capture is
    /// enabled.
    /// </summary>
    private void ObserveWatchedPc()
    {
        uint pc = Cpu.PC;
        switch (pc)
        {
            case ChecksumHoldPc:
                // ??= keeps the cycle of the first hit, while the last cycle and the iteration
                // count update on every pass.
                ChecksumHoldFirstCycle ??= Cpu.Cycles;
                ChecksumHoldLastCycle = Cpu.Cycles;
                ChecksumHoldIterations++;
                break;
            case ChecksumPassPc:
                ChecksumPassCount++;
                break;
            case ChecksumCopyPc:
                ChecksumCopyCount++;
                break;
            case RamClearedLogPc:
                RamClearedLogCount++;
                break;
            case RamClearPrimaryRangePc:
                RamClearPrimaryRangeCount++;
                break;
            case RamClearSecondaryRangePc:
                RamClearSecondaryRangeCount++;
                break;
            case SerialConsumerTickPc:
                SerialConsumerTickCount++;
                break;
            case SerialRingWaitPc:
                SerialRingWaitIterations++;
                break;
            case SerialRingReplyDequeuePc:
            case SerialRingDirectDequeuePc:
                SerialRingTailAdvanceCount++;
                break;
            case SerialRingReplySendPc:
            case SerialRingDirectSendPc:
                SerialMessageSendCount++;
                break;
            case SerialTransmitFifoFullPc:
                SerialTransmitFifoFullCount++;
                break;
            case SerialUartIsrPc:
                SerialUartIsrCount++;
                break;
            case SerialUartTransmitDrainPc:
                SerialUartTransmitDrainCount++;
                break;
            case ReelFailureLoopPc:
                ReelFailureLoopCount++;
                break;
            case ReelMoveSeedPc:
                if (_captureReelSeeds) CaptureReelMoveSeed();
                break;
            case ReelOptoPulsePc:
                if (_captureReelSeeds) CaptureReelOptoPulse();
                break;
        }

        // InstructionsExecuted != 0 skips the initial start at ResetPc, so only a later jump back
        // counts. Both UARTs are reset at that point, and the re-entry is logged with a 1-based
        // sequence number, registers and the last 32 instructions.
        if (Cpu.InstructionsExecuted != 0 && Cpu.PC == ResetPc)
        {
            Bus.Mbar.Uart1.Reset();
            Bus.Mbar.Uart2.Reset();
            _resetReentries.Add(new ResetReentryDiagnostic(
                _resetReentries.TotalCount + 1,
                Cpu.InstructionsExecuted,
                Cpu.Cycles,
                Cpu.Snapshot(),
                Cpu.RecentInstructions(DeviceGateCaptureCapacity)));
        }

        switch (pc)
        {
            case Device45FailWritePc: CaptureDeviceError(45, ref _device45Captured); break;
            case Device46FailWritePc: CaptureDeviceError(46, ref _device46Captured); break;
            case FaultBitmapBuilderPc:
                if (_faultBitmapBuilderChains.Count < 8)
                    _faultBitmapBuilderChains.Add(WalkFrameChain(Cpu.A6));
                break;
            case CoinTimerCheckPc:
                CoinTimerCheckCount++;
                // Keeps the largest unsigned 16-bit value read at 0x60101F9E across all passes
                // through the check.
                ushort counter = Bus.ReadWord(0x60101F9E);
                if (counter > CoinTimerMaxObserved)
                    CoinTimerMaxObserved = counter;
                break;
            case CoinDirtyCheckPc: CoinDirtyCheckCount++; break;
            case CoinEnableSendPc: CoinEnableSendCount++; break;
        }
    }

    /// <summary>
    /// Follows A6 frames, each holding the caller's frame pointer at fp and a return address at
    /// fp+4, and collects return addresses innermost first. The walk stops after maxDepth frames,
    /// when fp leaves 0x50000000 to 0x50001FFF, or on a read that throws. Example: fp 0x50001F00
    /// whose saved fp is 0 yields one address.
    /// </summary>
    private List<uint> WalkFrameChain(uint framePointer, int maxDepth = 16)
    {
        var result = new List<uint>();
        uint fp = framePointer;
        for (int depth = 0; depth < maxDepth && fp >= 0x50000000 && fp < 0x50002000; depth++)
        {
            try
            {
                result.Add(Bus.ReadLong(fp + 4));
                fp = Bus.ReadLong(fp);
            }
            catch { break; }
        }
        return result;
    }

    /// <summary>
    /// Shifts each byte into the window and, once four are held, records a chain when they read 2,
    /// 2, 1, 231. For the bytes 5, 2, 2, 1, 231, the match fires on the fifth byte.
    /// </summary>
    private void ObserveCcTalkTransmit(byte value)
    {
        if (_ccTalkTxWindowCount < _ccTalkTxWindow.Length)
        {
            _ccTalkTxWindow[_ccTalkTxWindowCount++] = value;
        }
        else
        {
            _ccTalkTxWindow[0] = _ccTalkTxWindow[1];
            _ccTalkTxWindow[1] = _ccTalkTxWindow[2];
            _ccTalkTxWindow[2] = _ccTalkTxWindow[3];
            _ccTalkTxWindow[3] = value;
        }
        if (_header231SendChains.Count >= 16 || _ccTalkTxWindowCount < 4) return;
        if (_ccTalkTxWindow[0] == 2 && _ccTalkTxWindow[1] == 2
            && _ccTalkTxWindow[2] == 1 && _ccTalkTxWindow[3] == 231)
            _header231SendChains.Add(WalkFrameChain(Cpu.A6));
    }

    /// <summary>
    /// Maps A0 onto one of six 32-byte blocks from ReelHwBase: A0 0x60100D90 gives delta 0x40,
    /// which is reel 2. Values below the base return before the unsigned subtraction could wrap.
    /// The motor target is read through a pointer stored at A2+12, the home slot directly at A2+16,
    /// and D0's low 16 bits are kept as signed.
    /// </summary>
    private void CaptureReelMoveSeed()
    {
        if (_reelMoveSeeds.Count >= ReelSeedCaptureCapacity) return;
        uint hwBlock = Cpu.A0;
        if (hwBlock < ReelHwBase) return;
        uint delta = hwBlock - ReelHwBase;
        if (delta % 32 != 0) return;
        int reel = (int)(delta / 32);
        if (reel < 0 || reel >= PlutoFpga.ReelCount) return;
        uint moveRecord = Cpu.A2;
        short motorTarget = (short)Bus.ReadWord(Bus.ReadLong(moveRecord + 12));
        short homeSlot = (short)Bus.ReadWord(moveRecord + 16);
        _reelMoveSeeds.Add(new ReelMoveSeed(
            Cpu.Cycles, reel, (short)Cpu.D0, motorTarget, homeSlot));
    }

    /// <summary>
    /// Uses the same block mapping as CaptureReelMoveSeed, but reads the block address from memory
    /// at A2+8; misaligned or out-of-range blocks are ignored.
    /// </summary>
    private void CaptureReelOptoPulse()
    {
        uint hwBlock = Bus.ReadLong(Cpu.A2 + 8);
        if (hwBlock < ReelHwBase) return;
        uint delta = hwBlock - ReelHwBase;
        if (delta % 32 != 0) return;
        int reel = (int)(delta / 32);
        if (reel >= 0 && reel < PlutoFpga.ReelCount) _reelOptoPulseCounts[reel]++;
    }

    /// <summary>
    /// Any id other than 45 is counted as 46. Every hit counts, but only the first per device since
    /// the last Reset or restore is captured, together with the fault bitmap long read at that
    /// moment.
    /// </summary>
    private void CaptureDeviceError(int deviceId, ref bool captured)
    {
        if (deviceId == 45) Device45FailCount++; else Device46FailCount++;
        if (captured) return;
        captured = true;
        _deviceErrorCaptures.Add(new DeviceErrorCapture(
            Cpu.Cycles, Cpu.PC, deviceId, Bus.ReadLong(FaultBitmapAddress), WalkFrameChain(Cpu.A6)));
    }

    /// <summary>
    /// The total counts every write; detailed entries with call chains stop at 32.
    /// </summary>
    private void ObserveFaultBitmapWrite(uint address, int width, uint value)
    {
        TotalFaultBitmapWriteCount++;
        if (_faultBitmapWrites.Count >= DeviceGateCaptureCapacity) return;
        _faultBitmapWrites.Add(new FaultBitmapWrite(
            Cpu.Cycles, address, width, value, WalkFrameChain(Cpu.A6)));
    }

    /// <summary>
    /// Filters in this order: the 400-entry cap, the start cycle, then already-seen values in
    /// distinct mode. Because HashSet.Add runs last, a value dropped by the cap or the cycle check
    /// is not marked as seen.
    /// </summary>
    private void ObserveReelWrite(uint address, int width, uint value)
    {
        if (_reelWrites.Count >= ReelWriteCaptureCapacity) return;
        if (Cpu.Cycles < _reelWriteFromCycle) return;
        if (_writeWatchDistinctValues && !_writeWatchSeenValues.Add(value)) return;
        _reelWrites.Add(new ReelWriteCapture(
            Cpu.Cycles, Cpu.InstructionStart, address, width, value, WalkFrameChain(Cpu.A6)));
    }

    public IReadOnlyList<ReelWriteCapture> ReelWrites => _reelWrites;

    /// <summary>
    /// Zero runs nothing; the loop stops early once the CPU sets HaltDiagnostic.
    /// </summary>
    public void RunInstructions(long count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        long target = Cpu.InstructionsExecuted + count;
        while (Cpu.InstructionsExecuted < target && !Cpu.HaltDiagnostic)
            Step();
    }

    /// <summary>
    /// The target is checked before each Step, so the last instruction can carry Cycles past the
    /// target by the rest of its cycles.
    /// </summary>
    public void RunCycles(long count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        long target = Cpu.Cycles + count;
        while (Cpu.Cycles < target && !Cpu.HaltDiagnostic)
            Step();
    }

    /// <summary>
    /// Converts at 40,000,000 cycles per second: 2 ms becomes 80,000 cycles. Fractions truncate,
    /// and checked throws OverflowException for durations too large for a long.
    /// </summary>
    public void Run(TimeSpan duration)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(duration, TimeSpan.Zero);
        RunCycles(checked((long)(duration.TotalSeconds * 40_000_000.0)));
    }

    /// <summary>
    /// Writes the MACH section in a fixed order that RestoreState reads back field for field. A
    /// presence flag comes before each optional slave, and each sticky poke takes 20 bytes after
    /// its count. Changing the order or a field's type breaks existing snapshots.
    /// </summary>
    internal void SaveState(BinaryWriter writer)
    {
        StateSection.Write(writer, "MACH");
        writer.Write(ResetSp);
        writer.Write(ResetPc);
        Cpu.SaveState(writer);
        Bus.SaveState(writer);

        I2cBus.SaveState(writer);
        writer.Write(DiagnosticI2cSlave is not null);
        DiagnosticI2cSlave?.SaveState(writer);
        writer.Write(DiagnosticI2cSlave50 is not null);
        DiagnosticI2cSlave50?.SaveState(writer);

        InputEvents.SaveState(writer);
        CoinEvents.SaveState(writer);
        writer.Write(_stickyPokes.Count);
        foreach (var poke in _stickyPokes)
        {
            writer.Write(poke.TriggerCycle);
            writer.Write(poke.Address);
            writer.Write(poke.Size);
            writer.Write(poke.Value);
        }
        // Reverse-engineering diagnostics are refilled by subsequent execution
        // and must be absent from an imported snapshot.
    }

    /// <summary>
    /// Mirrors SaveState. ResetPc's slot is marked again because the restored value may differ.
    /// Slave presence must match this machine, poke sizes are checked again, and all diagnostics
    /// are cleared last.
    /// </summary>
    internal void RestoreState(BinaryReader reader)
    {
        StateSection.Expect(reader, "MACH");
        ResetSp = reader.ReadUInt32();
        ResetPc = reader.ReadUInt32();
        _watchedPcFilter[WatchedPcSlot(ResetPc)] = true;
        Cpu.RestoreState(reader);
        Bus.RestoreState(reader);

        I2cBus.RestoreState(reader);
        bool hasSlave = reader.ReadBoolean();
        if (hasSlave != (DiagnosticI2cSlave is not null))
            throw new StateFormatException(
                "Machine state and machine disagree about the address-0x60 I2C slave.");
        DiagnosticI2cSlave?.RestoreState(reader);
        bool hasSlave50 = reader.ReadBoolean();
        if (hasSlave50 != (DiagnosticI2cSlave50 is not null))
            throw new StateFormatException(
                "Machine state and machine disagree about the address-0x50 I2C slave.");
        DiagnosticI2cSlave50?.RestoreState(reader);

        InputEvents.RestoreState(reader);
        CoinEvents.RestoreState(reader);
        _stickyPokes.Clear();
        int pokeCount = reader.ReadInt32();
        for (int i = 0; i < pokeCount; ++i)
        {
            long trigger = reader.ReadInt64();
            uint address = reader.ReadUInt32();
            int size = reader.ReadInt32();
            uint value = reader.ReadUInt32();
            if (size is not (1 or 2 or 4))
                throw new StateFormatException($"Machine state carries a {size}-byte sticky poke.");
            _stickyPokes.Add((trigger, address, size, value));
        }
        ClearReverseEngineeringDiagnostics();
    }

    /// <summary>
    /// Clears everything Reset clears except TotalBoardResetCount, and also clears the reel write
    /// captures, the distinct-value set and both I2C read chains.
    /// </summary>
    private void ClearReverseEngineeringDiagnostics()
    {
        _resetReentries.Clear(); _inputTransitions.Clear(); _header231SendChains.Clear(); _ccTalkTxWindowCount = 0;
        _deviceErrorCaptures.Clear(); _faultBitmapWrites.Clear(); _faultBitmapBuilderChains.Clear();
        _device45Captured = false; _device46Captured = false; Device45FailCount=0; Device46FailCount=0;
        TotalFaultBitmapWriteCount=0; CoinTimerCheckCount=0; CoinTimerMaxObserved=0;
        CoinDirtyCheckCount=0; CoinEnableSendCount=0; ChecksumHoldFirstCycle=null;
        ChecksumHoldLastCycle=null; ChecksumHoldIterations=0; ChecksumPassCount=0; ChecksumCopyCount=0;
        RamClearedLogCount=0; RamClearPrimaryRangeCount=0; RamClearSecondaryRangeCount=0;
        SerialConsumerTickCount=0; SerialRingWaitIterations=0; SerialRingTailAdvanceCount=0;
        SerialMessageSendCount=0; SerialTransmitFifoFullCount=0; SerialUartIsrCount=0;
        SerialUartTransmitDrainCount=0; ReelFailureLoopCount=0; _reelMoveSeeds.Clear();
        Array.Clear(_reelOptoPulseCounts); _reelWrites.Clear(); _writeWatchSeenValues.Clear();
        I2cReadChain50 = Array.Empty<uint>(); I2cReadChain60 = Array.Empty<uint>();
        AddressErrorPc=null; AddressErrorRecentInstructions=Array.Empty<ExecutedInstruction>();
        AddressErrorRegisters=null; AddressErrorStack=Array.Empty<uint>(); AddressErrorFrameReturns=Array.Empty<uint>();
    }

    /// <summary>
    /// Only the first read from address 0x50 and the first from 0x60 record a chain; later reads
    /// and other addresses are ignored.
    /// </summary>
    private void ObserveI2cRead(byte address, byte data)
    {
        if (address == 0x50 && I2cReadChain50.Count == 0)
            I2cReadChain50 = WalkFrameChain(Cpu.A6);
        else if (address == 0x60 && I2cReadChain60.Count == 0)
            I2cReadChain60 = WalkFrameChain(Cpu.A6);
    }

    /// <summary>
    /// Forwarders that pass ccTalk bytes, reel-region writes and fault-bitmap writes to the
    /// matching Observe method.
    /// </summary>
    private void OnCcTalkTransmit(byte value) => ObserveCcTalkTransmit(value);
    private void OnReelWrite(uint address, int width, uint value) => ObserveReelWrite(address, width, value);
    private void OnFaultBitmapWrite(uint address, int width, uint value) => ObserveFaultBitmapWrite(address, width, value);
}
