/*
 * Emulates the processor one step at a time over an IBus. Step first asks the IInterruptSource for
 * an unmasked level, then handles STOP/HALT idling and odd-PC faults, and otherwise fetches an
 * opcode, opens an execution-ring slot and hands the opcode to Decode, which dispatches on its top
 * four bits to the group decoders. Those decoders resolve operands through DecodeEa, which may
 * fetch extension words and adjust address registers, then read and write through sized helpers
 * that count cycles and log data reads into the active ring slot. Flags in SR are rebuilt by
 * shared arithmetic, logical, shift and divide helpers, faults become frames built by
 * TakeException and undone by RTE, and any InvalidOperationException raised while decoding becomes
 * an illegal-instruction exception plus a diagnostic. Reset and RestoreState rebuild register
 * state and empty the ring and every diagnostic.
 */
using Dalvidex.Core.Memory;

namespace Dalvidex.Core.Cpu;

/// <summary>
/// Accurate-enough interpreter for the documented ColdFire V4e instruction repertoire,
/// with exception frames, interrupts, RTE and memory-mapped interrupt acknowledge.
/// Every opcode reaches an explicit Case statement: valid opcode-field combinations
/// that cannot legally execute on the V4e cause an explicit Illegal-Instruction
/// exception instead of producing invented behaviour.
/// </summary>
public sealed class Coldfire
{
    /// <summary>
    /// Condition-code bits occupy the low five bits of SR, which is why every CCR-only operation
    /// keeps SR &amp; 0xFFE0 and replaces only bits 0x001F; SupervisorFlag is bit 13.
    /// </summary>
    public const ushort FlagX = 0x0010;
    public const ushort FlagN = 0x0008;
    public const ushort FlagZ = 0x0004;
    public const ushort FlagV = 0x0002;
    public const ushort FlagC = 0x0001;
    public const ushort SupervisorFlag = 0x2000;
    /// <summary>
    /// Bits 10-8 of SR hold the interrupt priority mask; TryTakeInterrupt shifts it right by 8 to
    /// get a level from 0 to 7, and TakeException writes an accepted level back into the same
    /// field.
    /// </summary>
    private const ushort InterruptMask = 0x0700;
    /// <summary>
    /// Shared cap on the distinct opcodes held across both opcode-diagnostic dictionaries together;
    /// an opcode already recorded keeps counting after the cap is reached.
    /// </summary>
    private const int DiagnosticOpcodeLimit = 200;
    /// <summary>
    /// The ring length must stay a power of two: indices wrap with &amp; RingMask, so for 64 the
    /// mask is 63 and (write index - count) &amp; 63 still gives the oldest slot when the
    /// subtraction goes negative.
    /// </summary>
    private const int RingCapacity = 64;
    private const int RingMask = RingCapacity - 1;
    // Upper bound of the retained diagnostic histories.
    private const int DiagnosticHistoryCapacity = 64;

    /// <summary>
    /// Register files indexed 0-7; every private accessor masks the index with &amp; 7, so raw
    /// opcode fields can be passed without range checks.
    /// </summary>
    private readonly uint[] _dataRegisters = new uint[8];
    private readonly uint[] _addressRegisters = new uint[8];
    private readonly IBus _bus;
    /// <summary>
    /// Execution ring of recently fetched instructions, each with up to four distinct data-read
    /// addresses, feeding RecentInstructions and AnalyseTightLoop.
    /// </summary>
    private readonly RingEntry[] _ring = new RingEntry[RingCapacity];
    /// <summary>
    /// Keyed by the raw opcode word, so there is one entry per distinct opcode with a running
    /// count; the two dictionaries keep opcodes with no meaning here apart from those recognised
    /// but not executed.
    /// </summary>
    private readonly Dictionary<ushort, OpcodeDiagnostic> _unknownOpcodes = new();
    private readonly Dictionary<ushort, OpcodeDiagnostic> _unimplementedOpcodes = new();
    private readonly BoundedHistory<InterruptDelivery> _interruptDeliveries =
        new(DiagnosticHistoryCapacity, DiagnosticHistoryCapacity);
    /// <summary>
    /// Per (vector, priority) totals kept beside the bounded delivery history so the counts stay
    /// complete after old deliveries leave the retained window.
    /// </summary>
    private readonly Dictionary<(byte Vector, int Priority), long> _interruptDeliveryCounts = new();
    private readonly IInterruptSource _interruptSource;
    /// <summary>
    /// _ringWriteIndex is the slot the next instruction takes, _ringCount saturates at
    /// RingCapacity, and _activeRingIndex is the slot of the instruction being decoded, or -1
    /// between instructions so that reads outside Decode are not attributed to any entry.
    /// </summary>
    private int _ringWriteIndex;
    private int _ringCount;
    private int _activeRingIndex = -1;
    /// <summary>
    /// Fixed cost added on interrupt entry, on top of the two cycles the frame writes add; other
    /// exceptions add 4 instead.
    /// </summary>
    private const int InterruptEntryCycles = 30;
    /// <summary>
    /// Cycle total of the current Step: cleared at its start, raised by each counted data access,
    /// the decode baseline and exception entry, then added to Cycles and returned.
    /// </summary>
    private int _stepCycles;
    private readonly BoundedHistory<ControlRegisterDiagnostic> _unknownControlRegisterWrites =
        new(DiagnosticHistoryCapacity, DiagnosticHistoryCapacity);
    private readonly BoundedHistory<ControlRegisterWrite> _controlRegisterWrites =
        new(DiagnosticHistoryCapacity, DiagnosticHistoryCapacity);

    public Coldfire(IBus bus, IInterruptSource? interruptSource = null)
    {
        _bus = bus ?? throw new ArgumentNullException(nameof(bus));
        // A missing interrupt source is replaced by NullInterruptSource so TryTakeInterrupt can
        // query it without a null check.
        _interruptSource = interruptSource ?? new NullInterruptSource();
    }

    /// <summary>
    /// A7 is the single stack pointer used for every push, pop and exception frame, whatever the
    /// supervisor bit says.
    /// </summary>
    public uint D0 { get => _dataRegisters[0]; set => _dataRegisters[0] = value; }
    public uint D1 { get => _dataRegisters[1]; set => _dataRegisters[1] = value; }
    public uint D2 { get => _dataRegisters[2]; set => _dataRegisters[2] = value; }
    public uint D3 { get => _dataRegisters[3]; set => _dataRegisters[3] = value; }
    public uint D4 { get => _dataRegisters[4]; set => _dataRegisters[4] = value; }
    public uint D5 { get => _dataRegisters[5]; set => _dataRegisters[5] = value; }
    public uint D6 { get => _dataRegisters[6]; set => _dataRegisters[6] = value; }
    public uint D7 { get => _dataRegisters[7]; set => _dataRegisters[7] = value; }
    public uint A0 { get => _addressRegisters[0]; set => _addressRegisters[0] = value; }
    public uint A1 { get => _addressRegisters[1]; set => _addressRegisters[1] = value; }
    public uint A2 { get => _addressRegisters[2]; set => _addressRegisters[2] = value; }
    public uint A3 { get => _addressRegisters[3]; set => _addressRegisters[3] = value; }
    public uint A4 { get => _addressRegisters[4]; set => _addressRegisters[4] = value; }
    public uint A5 { get => _addressRegisters[5]; set => _addressRegisters[5] = value; }
    public uint A6 { get => _addressRegisters[6]; set => _addressRegisters[6] = value; }
    public uint A7 { get => _addressRegisters[7]; set => _addressRegisters[7] = value; }
    /// <summary>
    /// SR is stored without masking, so this setter or a MOVE to SR can place any 16-bit value in
    /// it, including the trace bit that exception entry clears.
    /// </summary>
    public uint PC { get; set; }
    public ushort SR { get; set; }
    public uint VBR { get; set; }
    public uint MBAR { get; private set; }
    /// <summary>
    /// Bit 0 of MBAR marks it valid; MOVEC stores the whole written value, so this turns true only
    /// once software writes a value with that bit set.
    /// </summary>
    public bool MbarValid => (MBAR & 1u) != 0;
    public uint RAMBAR0 { get; private set; }
    public uint CACR { get; private set; }
    public long Cycles { get; private set; }
    public long InstructionsExecuted { get; private set; }
    public bool Stopped { get; private set; }
    public bool HaltDiagnostic { get; private set; }
    /// <summary>
    /// Address of the opcode word now executing, or of the odd PC that faulted; it is the return
    /// address for illegal, privilege and divide exceptions and the location stored in diagnostics.
    /// </summary>
    public uint InstructionStart { get; private set; }
    public ITraceSink? TraceSink { get; set; }
    /// <summary>
    /// Live views of the dictionary values, emptied by Reset and RestoreState.
    /// </summary>
    public IReadOnlyCollection<OpcodeDiagnostic> UnknownOpcodes => _unknownOpcodes.Values;
    public IReadOnlyCollection<OpcodeDiagnostic> UnimplementedOpcodes => _unimplementedOpcodes.Values;

    /// <summary>
    /// Recent, bounded record of delivered interrupts, oldest first.
    /// </summary>
    public IReadOnlyList<InterruptDelivery> InterruptDeliveries => _interruptDeliveries.Snapshot();

    /// <summary>
    /// Total interrupt deliveries since the last Reset, beyond the retained window.
    /// </summary>
    public long TotalInterruptDeliveryCount => _interruptDeliveries.TotalCount;
    /// <summary>
    /// Global delivery count per (vector, priority), surviving the retained window.
    /// </summary>
    public IReadOnlyDictionary<(byte Vector, int Priority), long> InterruptDeliveryCounts =>
        _interruptDeliveryCounts;

    public void Reset()
    {
        // The initial stack pointer comes from the long at address 0 and the initial PC from the
        // long at address 4, read straight from the bus so neither counts cycles nor enters the
        // ring.
        Reset(_bus.ReadLong(0), _bus.ReadLong(4));
    }

    public void Reset(uint initialSp, uint initialPc, bool retainClock = false)
    {
        // Counters are captured before being zeroed below and put back at the end only when
        // retainClock is set, so Cycles and InstructionsExecuted then continue from their earlier
        // values.
        var retainedCycles = Cycles;
        var retainedInstructions = InstructionsExecuted;
        Array.Clear(_dataRegisters);
        Array.Clear(_addressRegisters);
        A7 = initialSp;
        PC = initialPc;
        // Trusted Pegasus boot state: supervisor, interrupt mask 7.
        SR = SupervisorFlag | InterruptMask;
        // A VBR of zero places the vector table at address 0, the same longs Reset() reads for the
        // initial SP (vector 0) and PC (vector 1).
        VBR = 0;
        MBAR = 0;
        RAMBAR0 = 0;
        CACR = 0;
        Cycles = 0;
        InstructionsExecuted = 0;
        Stopped = false;
        HaltDiagnostic = false;
        InstructionStart = PC;
        _ringWriteIndex = 0;
        _ringCount = 0;
        _activeRingIndex = -1;
        _unknownOpcodes.Clear();
        _unimplementedOpcodes.Clear();
        _interruptDeliveries.Clear();
        _interruptDeliveryCounts.Clear();
        _unknownControlRegisterWrites.Clear();
        _controlRegisterWrites.Clear();
        if (retainClock)
        {
            Cycles = retainedCycles;
            InstructionsExecuted = retainedInstructions;
        }
    }

    /// <summary>
    /// Runs one unit of work and returns its cycle cost: an interrupt entry, one idle cycle while
    /// stopped, an address-error exception for an odd PC, or one decoded instruction. Example:
    /// ADDI.W to (A0) costs 2 for decode plus one counted read and one counted write, so Step
    /// returns 4.
    /// </summary>
    public int Step()
    {
        // Cleared first because TakeException and every counted access only add to it.
        _stepCycles = 0;

        // Unmasked interrupts are accepted between instructions. A rising
        // interrupt clears the bounded HALT state; masked interrupts do not.
        if (TryTakeInterrupt())
        {
            Cycles += _stepCycles;
            return _stepCycles;
        }

        // Checked after interrupts, so a pending unmasked interrupt clears Stopped and enters its
        // handler, while a masked one leaves the processor idling at one cycle per call with PC
        // unchanged.
        if (Stopped)
        {
            _stepCycles = 1;
            Cycles++;
            return 1;
        }
        if ((PC & 1u) != 0)
        {
            // Odd instruction fetch address (vector 3), returning to the
            // odd address instead of erroring the emulation.
            InstructionStart = PC;
            // The odd-PC path opens no ring entry and counts no instruction; since the saved PC is
            // the odd address itself, an RTE that leaves the frame's PC unchanged faults again on
            // the next Step.
            TakeException(3, PC);
            Cycles += _stepCycles;
            return _stepCycles;
        }

        InstructionStart = PC;
        // FetchWord reads straight from the bus, so opcode and extension-word fetches cost nothing
        // beyond the fixed baseline below and are never logged as data reads.
        var opcode = FetchWord();
        // The slot is opened before Decode so every ReadByte, ReadWord and ReadLong made while
        // executing, including MOVEM, RTS and RTE reads, is attached to this instruction.
        BeginRingEntry(InstructionStart, opcode);
        // The sink receives the instruction count before it is incremented, so the first
        // instruction after a reset is reported with index 0.
        TraceSink?.Trace(InstructionsExecuted, Cycles, InstructionStart, opcode);
        InstructionsExecuted++;
        _stepCycles += 2; // ColdFire fetch/decode baseline

        Decode(opcode);
        Cycles += _stepCycles;
        // Closing the slot stops any later read outside an instruction's decode from being
        // attached to this one.
        _activeRingIndex = -1;
        return _stepCycles;
    }

    /// <summary>
    /// Copies the architectural registers and counters; Stopped, HaltDiagnostic and
    /// InstructionStart are not part of it.
    /// </summary>
    public ColdfireRegisterSnapshot Snapshot() => new(
        D0, D1, D2, D3, D4, D5, D6, D7,
        A0, A1, A2, A3, A4, A5, A6, A7,
        PC, SR, VBR, MBAR, RAMBAR0, CACR, Cycles, InstructionsExecuted);

    /// <summary>
    /// Returns up to maximum entries, oldest first, after clamping maximum to 0..64. Example: with
    /// _ringWriteIndex 3, a full ring and maximum 5, start is (3 - 5) &amp; 63 = 62, so slots 62,
    /// 63, 0, 1 and 2 are returned.
    /// </summary>
    public IReadOnlyList<ExecutedInstruction> RecentInstructions(int maximum = RingCapacity)
    {
        maximum = Math.Clamp(maximum, 0, RingCapacity);
        var count = Math.Min(_ringCount, maximum);
        var start = (_ringWriteIndex - count) & RingMask;
        var instructions = new ExecutedInstruction[count];
        for (var index = 0; index < count; index++)
        {
            var entry = _ring[(start + index) & RingMask];
            instructions[index] = new ExecutedInstruction(entry.Pc, entry.Opcode);
        }
        return instructions;
    }

    /// <summary>
    /// Reports a tight loop when the whole retained ring repeats with a period of 1 to 8
    /// instructions, matching both PC and opcode. Example: a BRA to itself fills the ring with one
    /// PC, so period 1 matches; a two-instruction polling loop fails period 1 and matches period 2.
    /// The result also lists every distinct address read by the ring entries, sorted ascending.
    /// </summary>
    public TightLoopResult AnalyseTightLoop()
    {
        // With fewer than six entries no loop is reported, even one whose period times three would
        // already fit.
        if (_ringCount < 6)
        {
            return new TightLoopResult(false, 0, Array.Empty<uint>());
        }
        var entries = OrderedRing();
        // period * 3 <= entries.Length keeps at least three copies of the period in the window;
        // with 64 entries all eight periods are tried, with 9 entries only periods 1 to 3.
        for (var period = 1; period <= 8 && period * 3 <= entries.Length; period++)
        {
            var repeated = true;
            // Every entry is compared with the one a period earlier, so a single differing
            // instruction anywhere in the window, such as the code that entered the loop, rejects
            // that period.
            for (var index = period; index < entries.Length; index++)
            {
                if (entries[index].Pc != entries[index - period].Pc
                    || entries[index].Opcode != entries[index - period].Opcode)
                {
                    repeated = false;
                    break;
                }
            }
            if (repeated)
            {
                // Reads are gathered from every entry in the window rather than one period, and
                // the set collapses duplicates.
                var addresses = new HashSet<uint>();
                foreach (var entry in entries)
                {
                    for (var read = 0; read < entry.ReadCount; read++)
                    {
                        addresses.Add(entry.GetRead(read));
                    }
                }
                return new TightLoopResult(true, period, addresses.Order().ToArray());
            }
        }
        return new TightLoopResult(false, 0, Array.Empty<uint>());
    }

    private uint GetDataRegister(int register) => _dataRegisters[register & 7];

    private void SetDataRegister(int register, uint value) => _dataRegisters[register & 7] = value;

    private uint GetAddressRegister(int register) => _addressRegisters[register & 7];

    private void SetAddressRegister(int register, uint value) => _addressRegisters[register & 7] = value;

    /// <summary>
    /// Instruction-stream fetch: advances PC past the word and, unlike ReadWord, neither counts a
    /// cycle nor logs a data read.
    /// </summary>
    private ushort FetchWord()
    {
        var value = _bus.ReadWord(PC);
        PC += 2;
        return value;
    }

    private uint FetchLong()
    {
        var value = _bus.ReadLong(PC);
        PC += 4;
        return value;
    }

    private byte ReadByte(uint address)
    {
        // Data accesses go through these helpers so each adds one cycle to the step and each read
        // is logged in the active ring entry; the write helpers below count but do not log.
        RecordDataRead(address);
        _stepCycles++;
        return _bus.ReadByte(address);
    }

    private ushort ReadWord(uint address)
    {
        RecordDataRead(address);
        _stepCycles++;
        return _bus.ReadWord(address);
    }

    private uint ReadLong(uint address)
    {
        RecordDataRead(address);
        _stepCycles++;
        return _bus.ReadLong(address);
    }

    private void WriteByte(uint address, byte value)
    {
        _stepCycles++;
        _bus.WriteByte(address, value);
    }

    private void WriteWord(uint address, ushort value)
    {
        _stepCycles++;
        _bus.WriteWord(address, value);
    }

    private void WriteLong(uint address, uint value)
    {
        _stepCycles++;
        _bus.WriteLong(address, value);
    }

    /// <summary>
    /// Claims the next slot, overwriting the oldest entry once the ring is full, and marks it
    /// active for RecordDataRead.
    /// </summary>
    private void BeginRingEntry(uint pc, ushort opcode)
    {
        _activeRingIndex = _ringWriteIndex;
        // A fresh RingEntry discards the read addresses left by the instruction that held this
        // slot 64 instructions earlier.
        _ring[_activeRingIndex] = new RingEntry(pc, opcode);
        _ringWriteIndex = (_ringWriteIndex + 1) & RingMask;
        _ringCount = Math.Min(_ringCount + 1, RingCapacity);
    }

    private void RecordDataRead(uint address)
    {
        // ExecuteMovem reads through ReadLong, so it is covered transitively.
        if (_activeRingIndex >= 0)
        {
            // Indexing the array updates the stored struct in place; copying the entry into a
            // local first would lose the recorded address.
            _ring[_activeRingIndex].AddRead(address);
        }
    }

    /// <summary>
    /// Copies the ring into a new array in execution order, oldest first, with the same wrap
    /// arithmetic as RecentInstructions but keeping the read addresses.
    /// </summary>
    private RingEntry[] OrderedRing()
    {
        var entries = new RingEntry[_ringCount];
        var start = (_ringWriteIndex - _ringCount) & RingMask;
        for (var index = 0; index < entries.Length; index++)
        {
            entries[index] = _ring[(start + index) & RingMask];
        }
        return entries;
    }

    private void RecordUnknown(ushort opcode, string mnemonic)
    {
        // Both recorders log the opcode and then raise the illegal-instruction exception (vector
        // 4) with the frame's PC at the opcode, so returning from the handler re-executes it
        // unless the handler changes the saved PC.
        RecordDiagnostic(_unknownOpcodes, opcode, mnemonic);
        TakeException(4, InstructionStart);
    }

    private void RecordUnimplemented(ushort opcode, string mnemonic)
    {
        RecordDiagnostic(_unimplementedOpcodes, opcode, mnemonic);
        TakeException(4, InstructionStart);
    }

    /// <summary>
    /// Raises the count of a known opcode in the given dictionary; a new opcode is added only while
    /// both dictionaries together hold fewer than DiagnosticOpcodeLimit entries, so the 201st
    /// distinct opcode is left out of the diagnostics yet still traps.
    /// </summary>
    private void RecordDiagnostic(Dictionary<ushort, OpcodeDiagnostic> diagnostics, ushort opcode, string mnemonic)
    {
        if (diagnostics.TryGetValue(opcode, out var diagnostic))
        {
            diagnostic.Count++;
            return;
        }
        if (_unknownOpcodes.Count + _unimplementedOpcodes.Count < DiagnosticOpcodeLimit)
        {
            // The address of the first occurrence is stored; later occurrences only raise the
            // count.
            diagnostics.Add(opcode, new OpcodeDiagnostic(InstructionStart, opcode, mnemonic));
        }
    }

    private void Decode(ushort opcode)
    {
        try
        {
            switch (opcode >> 12)
            {
                case 0x0:
                    DecodeImmediateOrBit(opcode);
                    break;
                case 0x1:
                    DecodeMove(opcode, OperandSize.Byte);
                    break;
                case 0x2:
                    DecodeMove(opcode, OperandSize.Long);
                    break;
                case 0x3:
                    DecodeMove(opcode, OperandSize.Word);
                    break;
                case 0x4:
                    DecodeMiscellaneous(opcode);
                    break;
                case 0x5:
                    DecodeQuickOrCondition(opcode);
                    break;
                case 0x6:
                    DecodeBranch(opcode);
                    break;
                case 0x7:
                    DecodeMoveQuick(opcode);
                    break;
                case 0x8:
                    DecodeOrOrDivide(opcode);
                    break;
                case 0x9:
                    DecodeSubtract(opcode);
                    break;
                case 0xA:
                    RecordUnimplemented(opcode, "mac/msac");
                    break;
                case 0xB:
                    DecodeCompareOrEor(opcode);
                    break;
                case 0xC:
                    DecodeAndOrMultiply(opcode);
                    break;
                case 0xD:
                    DecodeAdd(opcode);
                    break;
                case 0xE:
                    DecodeShift(opcode);
                    break;
                case 0xF:
                    RecordUnknown(opcode, "line-f");
                    break;
            }
        }
        catch (InvalidOperationException)
        {
            // Extension words already fetched and (An)+ or -(An) register updates made before the
            // throw stay in place; the frame's PC still points at the opcode.
            RecordUnknown(opcode, "illegal-ea-or-size");
        }
    }

    /// <summary>
    /// The size comes from the opcode line, and the source is decoded and read before the
    /// destination is decoded, matching the order of their extension words. Example: 0x2028
    /// followed by 0x0010 moves the long at (16,A0) into D0.
    /// </summary>
    private void DecodeMove(ushort opcode, OperandSize size)
    {
        var sourceMode = (opcode >> 3) & 7;
        // ColdFire opcode fields are source-register-first; Motorola's manual is
        // destination-register-first. Keep these names distinct.
        var sourceRegister = opcode & 7;
        var destinationMode = (opcode >> 6) & 7;
        var destinationRegister = (opcode >> 9) & 7;
        var source = DecodeEa(sourceMode, sourceRegister, size);
        var value = ReadEa(source);
        // Destination mode 1 writes the whole address register and leaves the flags unchanged.
        if (destinationMode == 1)
        {
            if (size == OperandSize.Byte)
            {
                throw new InvalidOperationException("MOVEA.B does not exist.");
            }
            // ColdFire's hardware manual defines word MOVEA result as the source
            // sign-extended to 32 bits. Motorola 68000 sign-extends too.
            SetAddressRegister(destinationRegister, size == OperandSize.Word ? SignExtend(value, size) : value);
            return;
        }
        // Decoding the destination after the source read means a -(An) or (An)+ destination
        // register is adjusted only after the source has been read.
        var destination = DecodeEa(destinationMode, destinationRegister, size);
        WriteEa(destination, value);
        // MOVEA alone does not affect flags; every other destination mode does.
        SetLogicalFlags(value, size);
    }

    /// <summary>
    /// Handles the SR and CCR immediate forms, the static and dynamic bit operations, and the
    /// immediate OR, AND, SUB, ADD, EOR and CMP forms selected by bits 11-8.
    /// </summary>
    private void DecodeImmediateOrBit(ushort opcode)
    {
        switch (opcode)
        {
            case 0x003C:
                // ORI to CCR: only the condition-code bits change; system byte unaffected.
                SR = (ushort)((SR & 0xFFE0) | ((SR | FetchWord()) & 0x001F));
                return;
            case 0x007C:
                // The SR forms need supervisor mode; without it EnsureSupervisor raises vector 8
                // before the immediate word is fetched, and the frame's PC points back at the
                // opcode, so the unread word does not matter.
                if (EnsureSupervisor())
                {
                    SR |= FetchWord();
                }
                return;
            // ANDI to CCR combines only bits 0-4: with SR 0x271F and immediate 0x0004 the result
            // is 0x2700 | 0x0004 = 0x2704, leaving the system byte untouched.
            case 0x023C:
                SR = (ushort)((SR & 0xFFE0) | ((SR & FetchWord()) & 0x001F));
                return;
            case 0x027C:
                if (EnsureSupervisor())
                {
                    SR &= FetchWord();
                }
                return;
            case 0x0A3C:
                SR = (ushort)((SR & 0xFFE0) | ((SR ^ FetchWord()) & 0x001F));
                return;
            case 0x0A7C:
                if (EnsureSupervisor())
                {
                    SR ^= FetchWord();
                }
                return;
        }

        // Mask 0xF100 ignores the register field in bits 11-9 and the operation in bits 7-6 and
        // requires bit 8 set; this form takes its bit number from that data register.
        if ((opcode & 0xF100) == 0x0100)
        {
            ExecuteBitOperation(opcode, GetDataRegister((opcode >> 9) & 7));
            return;
        }
        // The 0x08xx forms take the bit number from an extension word; only its value modulo the
        // operand width matters.
        if ((opcode & 0xFF00) == 0x0800)
        {
            ExecuteBitOperation(opcode, FetchWord());
            return;
        }

        var family = opcode & 0x0F00;
        // Accepted families are 0x0000 OR, 0x0200 AND, 0x0400 SUB, 0x0600 ADD, 0x0A00 EOR and
        // 0x0C00 CMP; any other value of bits 11-8 is recorded as unknown.
        if (family is not (0x0000 or 0x0200 or 0x0400 or 0x0600 or 0x0A00 or 0x0C00))
        {
            RecordUnknown(opcode, "line-0");
            return;
        }
        var size = DecodeSize((opcode >> 6) & 3);
        // The immediate is fetched before the destination is decoded because its extension words
        // come first in the instruction stream; a byte immediate still takes a whole word.
        var immediate = FetchImmediate(size);
        var destination = DecodeEa((opcode >> 3) & 7, opcode & 7, size);
        // The destination is read for every family, CMPI included, and the same decoded operand is
        // reused for the write, so (An)+ and -(An) adjust the register once.
        var current = ReadEa(destination);
        switch (family)
        {
            case 0x0000:
                var ori = current | immediate;
                WriteEa(destination, ori);
                SetLogicalFlags(ori, size);
                return;
            case 0x0200:
                var andi = current & immediate;
                WriteEa(destination, andi);
                SetLogicalFlags(andi, size);
                return;
            case 0x0400:
                // Add and Subtract set N, Z, V, C and X themselves, so these cases do not call
                // SetLogicalFlags.
                WriteEa(destination, Subtract(current, immediate, size, false, false));
                return;
            case 0x0600:
                WriteEa(destination, Add(current, immediate, size, false, false));
                return;
            case 0x0A00:
                var eori = current ^ immediate;
                WriteEa(destination, eori);
                SetLogicalFlags(eori, size);
                return;
            case 0x0C00:
                // dst - src, the SUBI subtraction without write-back or X update.
                Compare(current, immediate, size);
                return;
        }
    }

    // Bit operations: the bit number comes from a data register or an immediate word.
    // The bit number modulo the operand width (32 for a data register, 8 for memory)
    // selects the bit; Z reports it was clear, and the result is written back to the
    // destination for change/clear/set.
    private void ExecuteBitOperation(ushort opcode, uint bitNumber)
    {
        var destinationMode = (opcode >> 3) & 7;
        // A data-register destination is treated as 32 bits and any memory destination as one
        // byte. Example: bit number 35 selects bit 3 in both cases, while bit number 10 selects
        // bit 10 of a register but bit 2 of a memory byte.
        var size = destinationMode == 0 ? OperandSize.Long : OperandSize.Byte;
        var width = size == OperandSize.Long ? 32u : 8u;
        var bit = (int)(bitNumber % width);
        var mask = 1u << bit;
        var destination = DecodeEa(destinationMode, opcode & 7, size);
        var value = ReadEa(destination);
        // Z is set when the addressed bit is clear, regardless of the operation.
        SR = (ushort)(SR & ~FlagZ);
        if ((value & mask) == 0)
        {
            SR |= FlagZ;
        }
        // Bits 7-6 pick the operation: 0 test, 1 change, 2 clear, 3 set; the Z result above
        // reflects the bit before any change.
        switch ((opcode >> 6) & 3)
        {
            case 0:
                return; // BTST: no destination write
            case 1:
                value ^= mask;
                break;
            case 2:
                value &= ~mask;
                break;
            case 3:
                value |= mask;
                break;
        }
        // Written back through the same decoded operand: a memory destination receives the low
        // byte of value, a data register all 32 bits.
        WriteEa(destination, value);
    }

    /// <summary>
    /// Exact opcodes are matched first, then patterns, and the order matters because wider masks
    /// also match earlier encodings: SWAP (0x4840), EXT.W (0x4880) and EXT.L (0x48C0) are the
    /// mode-0 forms of the PEA and MOVEM patterns, and EXTB.L 0x49C0 masked with 0xF1C0 gives
    /// 0x41C0, the LEA pattern, so each narrow test must stay ahead of the broad one.
    /// </summary>
    private void DecodeMiscellaneous(ushort opcode)
    {
        switch (opcode)
        {
            case 0x4E71:
                return; // NOP
            case 0x4E73:
                ReturnFromException();
                return;
            case 0x4E75:
                // RTS pops the address BSR or JSR pushed; the pop goes through ReadLong, so it
                // costs a cycle and is logged as a read.
                PC = PopLong();
                return;
            case 0x4E72:
                // STOP loads SR from its extension word, which can lower the interrupt mask; Step
                // then idles at one cycle per call until an unmasked interrupt clears Stopped.
                if (EnsureSupervisor())
                {
                    SR = FetchWord();
                    Stopped = true;
                }
                return;
            case 0x4AC8:
                // HALT: bounded and diagnosed, the same discipline as STOP.
                Stopped = true;
                HaltDiagnostic = true;
                return;
            case 0x4ACC:
                // PULSE: a debug-breakpoint assertion; nothing is driven on this
                // platform, so it completes as a documented no-op.
                return;
            case 0x4AFC:
                RecordUnknown(opcode, "illegal");
                return;
        }

        if ((opcode & 0xFFF0) == 0x4E40)
        {
            // TRAP #n raises vector 32 + n with the address after the opcode as return PC, so RTE
            // resumes at the next instruction. Example: 0x4E45 raises vector 37, read from VBR +
            // 148.
            TakeException(32 + (opcode & 0x0F), PC);
            return;
        }
        // LINK saves An on the stack, makes it the frame pointer, then adds the signed
        // displacement to A7. Example: LINK A6,#-8 with A7 0x2000 stores A6 at 0x1FFC, sets A6 to
        // 0x1FFC and A7 to 0x1FF4.
        if ((opcode & 0xFFF8) == 0x4E50)
        {
            var register = opcode & 7;
            var displacement = (short)FetchWord();
            PushLong(GetAddressRegister(register));
            SetAddressRegister(register, A7);
            A7 = (uint)((int)A7 + displacement);
            return;
        }
        // UNLK reverses LINK: A7 returns to the frame pointer, then An is popped, restoring both
        // to their values before LINK.
        if ((opcode & 0xFFF8) == 0x4E58)
        {
            var register = opcode & 7;
            A7 = GetAddressRegister(register);
            SetAddressRegister(register, PopLong());
            return;
        }
        // SWAP exchanges the halves of Dn, so 0x1234_5678 becomes 0x5678_1234, with N and Z from
        // all 32 bits.
        if ((opcode & 0xFFF8) == 0x4840)
        {
            var register = opcode & 7;
            var original = GetDataRegister(register);
            SetDataRegister(register, (original << 16) | (original >> 16));
            SetLogicalFlags(GetDataRegister(register), OperandSize.Long);
            return;
        }
        // EXT.W sign-extends the low byte into the low word only. Example: D0 0x1234_0080 becomes
        // 0x1234_FF80, and N is set from the word 0xFF80.
        if ((opcode & 0xFFF8) == 0x4880)
        {
            var register = opcode & 7;
            var value = (uint)(sbyte)GetDataRegister(register);
            SetDataRegister(register, MergeSized(GetDataRegister(register), value, OperandSize.Word));
            SetLogicalFlags(value, OperandSize.Word);
            return;
        }
        // EXT.L sign-extends the low word to 32 bits; EXTB.L below does the same from the low
        // byte.
        if ((opcode & 0xFFF8) == 0x48C0)
        {
            var register = opcode & 7;
            var value = (uint)(short)GetDataRegister(register);
            SetDataRegister(register, value);
            SetLogicalFlags(value, OperandSize.Long);
            return;
        }
        if ((opcode & 0xFFF8) == 0x49C0)
        {
            var register = opcode & 7;
            var value = (uint)(sbyte)GetDataRegister(register);
            SetDataRegister(register, value);
            SetLogicalFlags(value, OperandSize.Long);
            return;
        }
        // LEA stores the computed address without reading memory; DecodeControlEa throws for modes
        // with no control address, and Decode turns that into an illegal instruction.
        if ((opcode & 0xF1C0) == 0x41C0)
        {
            // LEA: only control effective addresses.
            var address = DecodeControlEa((opcode >> 3) & 7, opcode & 7);
            SetAddressRegister((opcode >> 9) & 7, address.Address);
            return;
        }
        if ((opcode & 0xFFC0) == 0x4840)
        {
            // PEA: valid ColdFire control addressing only.
            var effectiveAddress = DecodeControlEa((opcode >> 3) & 7, opcode & 7);
            PushLong(effectiveAddress.Address);
            return;
        }
        // 0x48C0 stores registers to memory and 0x4CC0 loads them, with bit 10 carrying the
        // direction; EXT.L has already taken the mode-0 form of 0x48C0.
        if ((opcode & 0xFFC0) == 0x48C0 || (opcode & 0xFFC0) == 0x4CC0)
        {
            ExecuteMovem(opcode);
            return;
        }
        // JSR decodes its target first, so any extension words are consumed and the pushed PC is
        // the address of the following instruction.
        if ((opcode & 0xFFC0) == 0x4E80)
        {
            var target = DecodeControlEa((opcode >> 3) & 7, opcode & 7);
            PushLong(PC);
            PC = target.Address;
            return;
        }
        if ((opcode & 0xFFC0) == 0x4EC0)
        {
            var target = DecodeControlEa((opcode >> 3) & 7, opcode & 7);
            PC = target.Address;
            return;
        }
        if (opcode == 0x4E7B)
        {
            ExecuteMovec(FetchWord());
            return;
        }
        // MOVE from SR: in user mode the operand is never decoded, so no extension word is fetched
        // and no address register is adjusted before the privilege exception.
        if ((opcode & 0xFFC0) == 0x40C0)
        {
            if (EnsureSupervisor())
            {
                WriteEa(DecodeEa((opcode >> 3) & 7, opcode & 7, OperandSize.Word), SR);
            }
            return;
        }
        if ((opcode & 0xFFC0) == 0x42C0)
        {
            // MOVE from CCR: only the condition codes, readable from user mode.
            WriteEa(DecodeEa((opcode >> 3) & 7, opcode & 7, OperandSize.Word), (ushort)(SR & 0x001F));
            return;
        }
        // MOVE to CCR replaces bits 0-4 with the low bits of the source word, keeps the system
        // byte and needs no privilege.
        if ((opcode & 0xFFC0) == 0x44C0)
        {
            var value = ReadEa(DecodeEa((opcode >> 3) & 7, opcode & 7, OperandSize.Word));
            SR = (ushort)((SR & 0xFFE0) | (value & 0x001F));
            return;
        }
        // MOVE to SR replaces the whole register, so it can leave supervisor mode or change the
        // interrupt mask that the next Step's interrupt check reads.
        if ((opcode & 0xFFC0) == 0x46C0)
        {
            if (EnsureSupervisor())
            {
                SR = (ushort)ReadEa(DecodeEa((opcode >> 3) & 7, opcode & 7, OperandSize.Word));
            }
            return;
        }

        // Unary group by high byte: NEGX, CLR, NEG, NOT and TST. The size-field-3 encodings of
        // 0x40, 0x42, 0x44 and 0x46 were taken above as SR and CCR moves, so they never reach
        // ExecuteUnary.
        var unaryOperation = opcode & 0xFF00;
        if (unaryOperation is 0x4000 or 0x4200 or 0x4400 or 0x4600 or 0x4A00)
        {
            ExecuteUnary(opcode);
            return;
        }

        // MULS.L / MULU.L / DIVS.L / DIVU.L, encoding per the ISA manual (2.2.8.2):
        // opword 0x4C00/0x4C40 <ea>; extension: DL[2:0] at bit 0, DH at bit 12,
        // S at bit 11, size L at bit 10. A 64-bit multiply is recorded as
        // unimplemented and traps.
        if ((opcode & 0xFFC0) == 0x4C00 || (opcode & 0xFFC0) == 0x4C40)
        {
            ExecuteLongMultiplyDivide(opcode);
            return;
        }
        RecordUnknown(opcode, "line-4");
    }

    /// <summary>
    /// Only the 0x4A group can arrive with size field 3, and it is decoded as word rather than
    /// passed to DecodeSize, which would throw.
    /// </summary>
    private void ExecuteUnary(ushort opcode)
    {
        var size = ((opcode >> 6) & 3) == 3 && (opcode & 0xFF00) == 0x4A00
            ? OperandSize.Word
            : DecodeSize((opcode >> 6) & 3);
        var destination = DecodeEa((opcode >> 3) & 7, opcode & 7, size);
        // CLR writes without reading the operand, so a memory destination sees one write and no
        // read.
        if ((opcode & 0xFF00) == 0x4200)
        {
            // CLR
            WriteEa(destination, 0);
            SetLogicalFlags(0, size);
            return;
        }
        var value = ReadEa(destination);
        switch (opcode & 0xFF00)
        {
            case 0x4000:
                // NEGX subtracts the operand and X from zero with sticky Z; NEG subtracts the
                // operand alone. Example: NEG.B of 0x01 gives 0xFF with N, C and X set.
                WriteEa(destination, Negate(value, size, true));
                return;
            case 0x4400:
                WriteEa(destination, Negate(value, size, false));
                return;
            case 0x4600:
                var complemented = (~value) & SizeMask(size);
                WriteEa(destination, complemented);
                SetLogicalFlags(complemented, size);
                return;
            case 0x4A00:
                // TST
                SetLogicalFlags(value, size);
                return;
        }
    }

    /// <summary>
    /// Transfers each register whose bit is set in the mask word, D0-D7 for bits 0-7 and A0-A7 for
    /// bits 8-15, in ascending order at ascending long addresses; the base register is never
    /// updated. Example: mask 0x4003 at (A0) stores D0 at A0, D1 at A0 + 4 and A6 at A0 + 8.
    /// </summary>
    private void ExecuteMovem(ushort opcode)
    {
        var toRegisters = (opcode & 0x0400) != 0;
        var mode = (opcode >> 3) & 7;
        var baseRegister = opcode & 7;
        if (mode is not (2 or 5))
        {
            // auto-inc/(PC-relative) memory-to-register transfers are Illegal Instruction
            throw new InvalidOperationException("ColdFire MOVEM only supports (An) and (d16,An).");
        }
        // The mask word precedes the displacement word in the instruction stream, so it is fetched
        // first.
        var list = FetchWord();
        var address = GetAddressRegister(baseRegister);
        if (mode == 5)
        {
            address = (uint)((int)address + (short)FetchWord());
        }
        for (var register = 0; register < 16; register++)
        {
            if ((list & (1 << register)) == 0)
            {
                continue;
            }
            if (toRegisters)
            {
                var value = ReadLong(address);
                if (register < 8)
                {
                    SetDataRegister(register, value);
                }
                else
                {
                    SetAddressRegister(register - 8, value);
                }
            }
            else
            {
                var value = register < 8 ? GetDataRegister(register) : GetAddressRegister(register - 8);
                WriteLong(address, value);
            }
            address += 4;
        }
    }

    /// <summary>
    /// The extension word is fetched before the &lt;ea&gt; is decoded because it comes first in the
    /// instruction stream; bit 6 of the opcode separates multiply (clear) from divide (set).
    /// </summary>
    private void ExecuteLongMultiplyDivide(ushort opcode)
    {
        var extension = FetchWord();
        var source = ReadEa(DecodeEa((opcode >> 3) & 7, opcode & 7, OperandSize.Long));
        // Bit 11 selects signed arithmetic and bits 14-12 name the first data register; for
        // divide, bits 2-0 name the second one.
        var signed = (extension & 0x0800) != 0;
        var mulLow = (extension >> 12) & 7;
        if ((opcode & 0x0040) == 0)
        {
            if ((extension & 0x0400) != 0)
            {
                RecordUnimplemented(opcode, "mul.l-64-bit");
                return;
            }
            // The 32-bit multiply keeps only the low 32 bits of the product, in the register named
            // by bits 14-12.
            MultiplyLong(source, mulLow, signed);
            return;
        }
        var divLow = extension & 7;
        DivideLong(source, mulLow, divLow, signed, divLow != mulLow);
    }

    private void DecodeQuickOrCondition(ushort opcode)
    {
        // TPF: a no-op that skips its optional extension words.
        if ((opcode & 0xFFF8) == 0x51F8)
        {
            // Only low three bits of 2, 3 and 4 make TPF skip one, two or no extension words;
            // other values fall through to the Scc test, where their mode field of 7 records them
            // as unknown.
            var mode = opcode & 7;
            if (mode is 2 or 3 or 4)
            {
                if (mode == 2)
                {
                    FetchWord();
                }
                else if (mode == 3)
                {
                    FetchLong();
                }
                return;
            }
        }
        // Scc writes 0xFF when the condition holds and 0x00 otherwise into the low byte of Dn,
        // leaving the upper 24 bits and every flag unchanged; condition 1 always writes 0x00.
        if ((opcode & 0xF0C0) == 0x50C0)
        {
            var mode = (opcode >> 3) & 7;
            if (mode != 0)
            {
                RecordUnknown(opcode, "scc-non-dn");
                return;
            }
            var destination = DecodeEa(mode, opcode & 7, OperandSize.Byte);
            WriteEa(destination, EvaluateCondition((opcode >> 8) & 15) ? 0xFFu : 0x00u);
            return;
        }
        var destinationMode = (opcode >> 3) & 7;
        // A quick add to an address register always works on 32 bits; other destinations use the
        // size field, where 3 throws.
        var size = destinationMode == 1 ? OperandSize.Long : DecodeSize((opcode >> 6) & 3);
        var rawData = (uint)((opcode >> 9) & 7);
        // The three-bit data field encodes 1 to 8, with 0 meaning 8. Example: 0x5088 is ADDQ.L
        // #8,A0.
        var data = rawData == 0 ? 8u : rawData;
        var effectiveAddress = DecodeEa(destinationMode, opcode & 7, size);
        var current = ReadEa(effectiveAddress);
        // An address-register destination changes the whole register with no flag change; any
        // other destination goes through Add or Subtract and sets N, Z, V, C and X.
        if (effectiveAddress.Kind == EffectiveAddressKind.AddressRegister)
        {
            var addressResult = (opcode & 0x0100) == 0 ? current + data : current - data;
            var writable = effectiveAddress with { Size = OperandSize.Long };
            WriteEa(writable, addressResult);
            return;
        }
        WriteEa(effectiveAddress, (opcode & 0x0100) == 0
            ? Add(current, data, size, false, false)
            : Subtract(current, data, size, false, false));
    }

    /// <summary>
    /// Condition 0 is BRA, 1 is BSR, and 2-15 are conditional branches; the displacement is always
    /// relative to the address just after the opcode word.
    /// </summary>
    private void DecodeBranch(ushort opcode)
    {
        var condition = (opcode >> 8) & 15;
        var shortDisplacement = (byte)opcode;
        var extensionPc = PC;
        int displacement;
        // An 8-bit displacement of 0x00 means a 16-bit word follows and 0xFF means a 32-bit long
        // follows. Example: 0x60FE at 0x1000 targets 0x1002 - 2 = 0x1000, a branch to itself that
        // AnalyseTightLoop reports with period 1.
        if (shortDisplacement == 0)
        {
            displacement = (short)FetchWord();
        }
        else if (shortDisplacement == 0xFF)
        {
            displacement = (int)FetchLong();
        }
        else
        {
            displacement = (sbyte)shortDisplacement;
        }
        if (condition == 1)
        {
            // BSR pushes PC after any displacement words, which is the address of the next
            // instruction.
            PushLong(PC);
            PC = (uint)((int)extensionPc + displacement);
            return;
        }
        if (condition == 0 || EvaluateCondition(condition))
        {
            PC = (uint)((int)extensionPc + displacement);
        }
    }

    /// <summary>
    /// MOVEQ sign-extends the low byte into all 32 bits of Dn, so 0x70FF sets D0 to 0xFFFF_FFFF
    /// with N set; bit 8 set marks a reserved encoding.
    /// </summary>
    private void DecodeMoveQuick(ushort opcode)
    {
        if ((opcode & 0x0100) != 0)
        {
            RecordUnknown(opcode, "moveq-reserved");
            return;
        }
        var value = (uint)(sbyte)opcode;
        SetDataRegister((opcode >> 9) & 7, value);
        SetLogicalFlags(value, OperandSize.Long);
    }

    private void DecodeOrOrDivide(ushort opcode)
    {
        var opmode = (opcode >> 6) & 7;
        var register = (opcode >> 9) & 7;
        if (opmode is 3 or 7)
        {
            var value = ReadEa(DecodeEa((opcode >> 3) & 7, opcode & 7, OperandSize.Word));
            // DIVU.W (opmode 3) and DIVS.W (opmode 7) <ea>,Dn: 32-bit dividend in Dn,
            // 16-bit unsigned/signed divisor at <ea>. A zero divisor raises the
            // divide-by-zero exception (ISA manual 7.2.6.2.1/7.2.6.3.1). On overflow
            // Dn is unchanged and V is set.
            DivideWord(value, register, opmode == 7);
            return;
        }
        ExecuteBinaryDataOperation(opcode, opmode, register, BinaryOperation.Or);
    }

    private void DecodeSubtract(ushort opcode)
    {
        var opmode = (opcode >> 6) & 7;
        // SUBX needs opmode 4-6 with bits 5-4 clear; bit 3 selects the memory form, which is
        // recorded as unknown, so only Dx - Dy - X with sticky Z is executed and merged into Dx by
        // size.
        if (opmode is >= 4 and <= 6 && (opcode & 0xF130) == 0x9100)
        {
            if ((opcode & 0x0008) != 0)
            {
                RecordUnknown(opcode, "subx-memory");
                return;
            }
            var size = DecodeSize(opmode - 4);
            var register = (opcode >> 9) & 7;
            var result = Subtract(GetDataRegister(register), GetDataRegister(opcode & 7), size, true, true);
            SetDataRegister(register, MergeSized(GetDataRegister(register), result, size));
            return;
        }
        ExecuteAddSubtractFamily(opcode, false);
    }

    private void DecodeCompareOrEor(ushort opcode)
    {
        // Line B: CMPA for opmodes 3 and 7, CMP for 0-2 and EOR for 4-6.
        var opmode = (opcode >> 6) & 7;
        var register = (opcode >> 9) & 7;
        if (opmode is 3 or 7)
        {
            var compareSize = opmode == 3 ? OperandSize.Word : OperandSize.Long;
            var source = ReadEa(DecodeEa((opcode >> 3) & 7, opcode & 7, compareSize));
            // CMPA sign-extends a word source and always compares 32 bits against the whole
            // address register, so CMPA.W with source 0xFFFF compares An against 0xFFFF_FFFF.
            Compare(GetAddressRegister(register), SignExtend(source, compareSize), OperandSize.Long);
            return;
        }
        if (opmode <= 2)
        {
            var size = DecodeSize(opmode);
            var source = ReadEa(DecodeEa((opcode >> 3) & 7, opcode & 7, size));
            // CMP subtracts the sized source from Dn for flags only; X keeps its previous value.
            Compare(GetDataRegister(register), source, size);
            return;
        }
        if (opmode <= 6)
        {
            var size = DecodeSize(opmode - 4);
            var destination = DecodeEa((opcode >> 3) & 7, opcode & 7, size);
            // EOR always takes Dn as source and the <ea> as destination, using only the low bits
            // of Dn for the chosen size.
            var value = ReadEa(destination) ^ Truncate(GetDataRegister(register), size);
            WriteEa(destination, value);
            SetLogicalFlags(value, size);
            return;
        }
        RecordUnknown(opcode, "line-b");
    }

    private void DecodeAndOrMultiply(ushort opcode)
    {
        // Line C: opmodes 3 and 7 are word multiplies into Dn; the rest are AND in either
        // direction.
        var opmode = (opcode >> 6) & 7;
        var register = (opcode >> 9) & 7;
        if (opmode is 3 or 7)
        {
            var value = ReadEa(DecodeEa((opcode >> 3) & 7, opcode & 7, OperandSize.Word));
            // MULU.W (opmode 3) and MULS.W (opmode 7) <ea>,Dn: unsigned/signed 16x16 multiply,
            // 32-bit result in Dn (exact product fits in 32 bits, ISA manual 7.2.6.4.2/7.2.6.5.2)
            // so SR[V] and SR[C] are zero (C=0, V=0); SR[N], SR[Z] from the 32-bit result.
            MultiplyWord(value, register, opmode == 7);
            return;
        }
        ExecuteBinaryDataOperation(opcode, opmode, register, BinaryOperation.And);
    }

    private void DecodeAdd(ushort opcode)
    {
        var opmode = (opcode >> 6) & 7;
        // ADDX mirrors SUBX: register form only, Dx + Dy + X with sticky Z, merged into Dx by
        // size.
        if (opmode is >= 4 and <= 6 && (opcode & 0xF130) == 0xD100)
        {
            if ((opcode & 0x0008) != 0)
            {
                RecordUnknown(opcode, "addx-memory");
                return;
            }
            var size = DecodeSize(opmode - 4);
            var register = (opcode >> 9) & 7;
            var result = Add(GetDataRegister(register), GetDataRegister(opcode & 7), size, true, true);
            SetDataRegister(register, MergeSized(GetDataRegister(register), result, size));
            return;
        }
        ExecuteAddSubtractFamily(opcode, true);
    }

    /// <summary>
    /// Shared by ADD and SUB and by ADDA and SUBA: opmodes 3 and 7 target an address register with
    /// no flag change, opmodes 0-2 target Dn, and opmodes 4-6 target the &lt;ea&gt;.
    /// </summary>
    private void ExecuteAddSubtractFamily(ushort opcode, bool add)
    {
        var opmode = (opcode >> 6) & 7;
        var register = (opcode >> 9) & 7;
        if (opmode is 3 or 7)
        {
            var addressSize = opmode == 3 ? OperandSize.Word : OperandSize.Long;
            var addressSource = ReadEa(DecodeEa((opcode >> 3) & 7, opcode & 7, addressSize));
            // Example: SUBA.W with source 0xFFFF sign-extends it to 0xFFFF_FFFF, so An minus it
            // wraps to An + 1.
            addressSource = SignExtend(addressSource, addressSize);
            SetAddressRegister(register, add
                ? GetAddressRegister(register) + addressSource
                : GetAddressRegister(register) - addressSource);
            return;
        }
        var fromDataRegister = opmode >= 4;
        var size = DecodeSize(fromDataRegister ? opmode - 4 : opmode);
        var effectiveAddress = DecodeEa((opcode >> 3) & 7, opcode & 7, size);
        // With the <ea> as destination the result is <ea> - Dn for SUB, read and written through
        // the same decoded operand.
        if (fromDataRegister)
        {
            var destination = ReadEa(effectiveAddress);
            var source = GetDataRegister(register);
            WriteEa(effectiveAddress, add
                ? Add(destination, source, size, false, false)
                : Subtract(destination, source, size, false, false));
            return;
        }
        var ea = ReadEa(effectiveAddress);
        var dr = GetDataRegister(register);
        var result = add
            ? Add(dr, ea, size, false, false)
            : Subtract(dr, ea, size, false, false);
        // With Dn as destination only the low byte or word changes for the smaller sizes; a byte
        // result of 0x10 into D0 0x1234_56F0 leaves 0x1234_5610.
        SetDataRegister(register, MergeSized(dr, result, size));
    }

    /// <summary>
    /// AND and OR share this path; both directions end with N and Z from the sized result, V and C
    /// cleared and X unchanged.
    /// </summary>
    private void ExecuteBinaryDataOperation(ushort opcode, int opmode, int register, BinaryOperation operation)
    {
        if (opmode is 3 or 7)
        {
            RecordUnknown(opcode, "binary-reserved");
            return;
        }
        var fromDataRegister = opmode >= 4;
        var size = DecodeSize(fromDataRegister ? opmode - 4 : opmode);
        var effectiveAddress = DecodeEa((opcode >> 3) & 7, opcode & 7, size);
        uint result;
        if (fromDataRegister)
        {
            var destination = ReadEa(effectiveAddress);
            var source = GetDataRegister(register);
            result = operation == BinaryOperation.And ? destination & source : destination | source;
            WriteEa(effectiveAddress, result);
        }
        else
        {
            var source = ReadEa(effectiveAddress);
            var destination = GetDataRegister(register);
            result = operation == BinaryOperation.And ? destination & source : destination | source;
            SetDataRegister(register, MergeSized(destination, result, size));
        }
        SetLogicalFlags(result, size);
    }

    private void DecodeShift(ushort opcode)
    {
        // Only register shifts with bits 7-6 equal to 10 are executed; the other size fields,
        // including the memory-shift encoding 11, are recorded as unknown.
        if ((opcode & 0x00C0) != 0x0080)
        {
            RecordUnknown(opcode, "shift-non-long");
            return;
        }
        // Bits 4-3 choose arithmetic (0) or logical (1); the result always replaces the whole
        // destination register.
        var kind = (opcode >> 3) & 3;
        if (kind >= 2)
        {
            // 2 = ROXL and 3 = ROXR are reserved on ColdFire.
            RecordUnknown(opcode, "rotate-not-in-isa-a");
            return;
        }
        var destination = opcode & 7;
        var countOrRegister = (opcode >> 9) & 7;
        // Bit 5 set takes the count from a data register modulo 64, so a count of 65 becomes 1;
        // bit 5 clear takes an immediate 1 to 8 from bits 11-9, with 0 meaning 8.
        var count = (opcode & 0x0020) != 0
            ? (int)GetDataRegister(countOrRegister) & 0x3F
            : countOrRegister == 0 ? 8 : countOrRegister;
        var left = (opcode & 0x0100) != 0;
        // A register count is taken modulo 64; the value is shifted one bit at a time,
        // so C and X always hold the last bit shifted out.
        var result = Shift(GetDataRegister(destination), count, left, kind == 0);
        SetDataRegister(destination, result);
    }

    /// <summary>
    /// Turns a mode/register pair into an operand. Modes 3 to 7 have side effects here, adjusting
    /// An or consuming extension words, so each operand must be decoded exactly once and the result
    /// reused for both its read and its write.
    /// </summary>
    private EffectiveAddress DecodeEa(int mode, int register, OperandSize size)
    {
        switch (mode)
        {
            case 0:
                return new EffectiveAddress(EffectiveAddressKind.DataRegister, register, 0, 0, size);
            case 1:
                return new EffectiveAddress(EffectiveAddressKind.AddressRegister, register, 0, 0, size);
            case 2:
                return MemoryEa(GetAddressRegister(register), size);
            case 3:
                // Postincrement addresses the old value and then raises An by the step; MOVE.B
                // (A7)+ with A7 0x1000 reads 0x1000 and leaves A7 at 0x1002, keeping the stack
                // pointer even.
                var postIncrement = GetAddressRegister(register);
                SetAddressRegister(register, postIncrement + AddressStep(register, size));
                return MemoryEa(postIncrement, size);
            case 4:
                // Predecrement lowers An first and addresses the new value, with the same A7 byte
                // rule.
                var preDecrement = GetAddressRegister(register) - AddressStep(register, size);
                SetAddressRegister(register, preDecrement);
                return MemoryEa(preDecrement, size);
            case 5:
                // The 16-bit displacement is sign-extended, so 0xFFF0 addresses An - 16.
                var displacement = (short)FetchWord();
                return MemoryEa(GetAddressRegister(register) + (uint)displacement, size);
            case 6:
                return MemoryEa(IndexedAddress(GetAddressRegister(register)), size);
            case 7:
                return DecodeExtendedEa(register, size);
            default:
                throw new InvalidOperationException("Effective-address mode is outside three bits.");
        }
    }

    /// <summary>
    /// Accepts only modes that name a memory address without changing registers: (An), (d16,An),
    /// (d8,An,Xi), absolute word and long, and the two PC-relative forms. Data and address
    /// registers, (An)+, -(An) and immediate throw, so LEA, PEA, JSR and JMP with them become
    /// illegal instructions.
    /// </summary>
    private EffectiveAddress DecodeControlEa(int mode, int register)
    {
        if (mode <= 1 || mode is 3 or 4 || (mode == 7 && register > 3))
        {
            throw new InvalidOperationException("Invalid ColdFire control effective address.");
        }
        var effective = DecodeEa(mode, register, OperandSize.Long);
        if (effective.Kind != EffectiveAddressKind.Memory)
        {
            throw new InvalidOperationException("Control addressing requires a memory effective address.");
        }
        return effective;
    }

    /// <summary>
    /// Mode 7 sub-modes by register field: 0 absolute word, 1 absolute long, 2 (d16,PC), 3
    /// (d8,PC,Xi), 4 immediate; 5 to 7 throw.
    /// </summary>
    private EffectiveAddress DecodeExtendedEa(int register, OperandSize size)
    {
        switch (register)
        {
            case 0:
                // The absolute word is sign-extended, so 0x8000 addresses 0xFFFF_8000.
                return MemoryEa((uint)(short)FetchWord(), size);
            case 1:
                return MemoryEa(FetchLong(), size);
            case 2:
                return DecodePcDisplacement(size);
            case 3:
                return DecodePcIndex(size);
            case 4:
                return new EffectiveAddress(
                    EffectiveAddressKind.Immediate,
                    0,
                    0,
                    FetchImmediate(size),
                    size);
            default:
                throw new InvalidOperationException("Unsupported ColdFire extended addressing mode.");
        }
    }

    private EffectiveAddress DecodePcDisplacement(OperandSize size)
    {
        // PC is captured before the displacement is fetched, so the base is the extension word's
        // own address: an extension at 0x1002 holding 0x0010 addresses 0x1012.
        var origin = PC;
        var displacement = (short)FetchWord();
        return MemoryEa(origin + (uint)displacement, size);
    }

    private EffectiveAddress DecodePcIndex(OperandSize size)
    {
        // The base is again the extension word's own address, captured before IndexedAddress
        // fetches it.
        var origin = PC;
        return MemoryEa(IndexedAddress(origin), size);
    }

    /// <summary>
    /// Brief extension word: bit 15 chooses An or Dn, bits 14-12 the register, bit 11 a long or
    /// sign-extended word index, bits 10-9 a scale of 1, 2, 4 or 8, and the low byte a signed
    /// displacement. Example: base 0x1000, D2 0x0001_0003 as word index 3 scaled by 4 and
    /// displacement 0xFC give 0x1000 + 12 - 4 = 0x1008.
    /// </summary>
    private uint IndexedAddress(uint baseAddress)
    {
        var extension = FetchWord();
        var registerNumber = (extension >> 12) & 7;
        var index = (extension & 0x8000) != 0
            ? GetAddressRegister(registerNumber)
            : GetDataRegister(registerNumber);
        if ((extension & 0x0800) == 0)
        {
            index = (uint)(short)index;
        }
        var scale = 1u << ((extension >> 9) & 3);
        var displacement = (sbyte)extension;
        return baseAddress + (index * scale) + (uint)displacement;
    }

    /// <summary>
    /// A byte immediate occupies a full word of which only the low byte is kept; a long immediate
    /// takes two words.
    /// </summary>
    private uint FetchImmediate(OperandSize size) => size switch
    {
        OperandSize.Byte => (byte)FetchWord(),
        OperandSize.Word => FetchWord(),
        OperandSize.Long => FetchLong(),
        _ => throw new ArgumentOutOfRangeException(nameof(size)),
    };

    /// <summary>
    /// Register operands are truncated to the operand size, memory operands go through the counted
    /// and logged read helpers, and immediates, fetched during decoding, cost nothing here.
    /// </summary>
    private uint ReadEa(EffectiveAddress ea) => ea.Kind switch
    {
        EffectiveAddressKind.DataRegister => Truncate(GetDataRegister(ea.Register), ea.Size),
        EffectiveAddressKind.AddressRegister => Truncate(GetAddressRegister(ea.Register), ea.Size),
        EffectiveAddressKind.Memory => ReadMemory(ea.Address, ea.Size),
        EffectiveAddressKind.Immediate => ea.Immediate,
        _ => throw new InvalidOperationException("Unknown effective-address kind."),
    };

    /// <summary>
    /// Register destinations keep their bits above the operand size; an immediate destination
    /// throws, which Decode reports as an illegal instruction.
    /// </summary>
    private void WriteEa(EffectiveAddress ea, uint value)
    {
        value = Truncate(value, ea.Size);
        switch (ea.Kind)
        {
            case EffectiveAddressKind.DataRegister:
                SetDataRegister(ea.Register, MergeSized(GetDataRegister(ea.Register), value, ea.Size));
                return;
            case EffectiveAddressKind.AddressRegister:
                SetAddressRegister(ea.Register, MergeSized(GetAddressRegister(ea.Register), value, ea.Size));
                return;
            case EffectiveAddressKind.Memory:
                WriteMemory(ea.Address, ea.Size, value);
                return;
            default:
                throw new InvalidOperationException("The effective address is not writable.");
        }
    }

    private uint ReadMemory(uint address, OperandSize size) => size switch
    {
        OperandSize.Byte => ReadByte(address),
        OperandSize.Word => ReadWord(address),
        OperandSize.Long => ReadLong(address),
        _ => throw new ArgumentOutOfRangeException(nameof(size)),
    };

    private void WriteMemory(uint address, OperandSize size, uint value)
    {
        switch (size)
        {
            case OperandSize.Byte:
                WriteByte(address, (byte)value);
                return;
            case OperandSize.Word:
                WriteWord(address, (ushort)value);
                return;
            case OperandSize.Long:
                WriteLong(address, value);
                return;
            default:
                throw new ArgumentOutOfRangeException(nameof(size));
        }
    }

    private static EffectiveAddress MemoryEa(uint address, OperandSize size) =>
        new(EffectiveAddressKind.Memory, 0, address, 0, size);

    /// <summary>
    /// The step is the numeric value of the OperandSize member, except that a byte access through
    /// A7 moves it by 2.
    /// </summary>
    private static uint AddressStep(int register, OperandSize size) =>
        size == OperandSize.Byte && register == 7 ? 2u : (uint)(int)size;

    /// <summary>
    /// Example: original 0x1234_5678 with byte value 0xAB gives 0x1234_56AB, and with word value
    /// 0xBEEF gives 0x1234_BEEF.
    /// </summary>
    private static uint MergeSized(uint original, uint value, OperandSize size) => size switch
    {
        OperandSize.Byte => (original & 0xFFFFFF00) | (value & 0x000000FF),
        OperandSize.Word => (original & 0xFFFF0000) | (value & 0x0000FFFF),
        OperandSize.Long => value,
        _ => throw new ArgumentOutOfRangeException(nameof(size)),
    };

    private static uint Truncate(uint value, OperandSize size) => size switch
    {
        OperandSize.Byte => value & 0xFF,
        OperandSize.Word => value & 0xFFFF,
        OperandSize.Long => value,
        _ => throw new ArgumentOutOfRangeException(nameof(size)),
    };

    /// <summary>
    /// Example: word 0x8000 becomes 0xFFFF_8000, while byte 0x7F stays 0x0000_007F.
    /// </summary>
    private static uint SignExtend(uint value, OperandSize size) => size switch
    {
        OperandSize.Byte => (uint)(sbyte)value,
        OperandSize.Word => (uint)(short)value,
        OperandSize.Long => value,
        _ => throw new ArgumentOutOfRangeException(nameof(size)),
    };

    private static uint SizeMask(OperandSize size) => size switch
    {
        OperandSize.Byte => 0xFF,
        OperandSize.Word => 0xFFFF,
        OperandSize.Long => 0xFFFF_FFFF,
        _ => throw new ArgumentOutOfRangeException(nameof(size)),
    };

    private static uint SignBit(OperandSize size) => size switch
    {
        OperandSize.Byte => 0x80,
        OperandSize.Word => 0x8000,
        OperandSize.Long => 0x8000_0000,
        _ => throw new ArgumentOutOfRangeException(nameof(size)),
    };

    /// <summary>
    /// Size field 3 is reserved; the throw becomes an illegal instruction in Decode.
    /// </summary>
    private static OperandSize DecodeSize(int field) => field switch
    {
        0 => OperandSize.Byte,
        1 => OperandSize.Word,
        2 => OperandSize.Long,
        _ => throw new InvalidOperationException("Reserved operand-size encoding."),
    };

    /// <summary>
    /// Adds in 64 bits so the carry is simply the sum exceeding the size mask; overflow is set when
    /// both operands share a sign that the result lacks. Example: byte 0x7F + 0x01 gives 0x80 with
    /// V and N set and C clear. withExtend adds X for ADDX, and affectExtend false leaves X alone.
    /// </summary>
    private uint Add(uint destination, uint source, OperandSize size, bool withExtend, bool stickyZero, bool affectExtend = true)
    {
        var mask = SizeMask(size);
        var signBit = SignBit(size);
        var extend = withExtend && IsFlagSet(FlagX) ? 1ul : 0ul;
        var left = (ulong)(destination & mask);
        var right = (ulong)(source & mask);
        var sum = left + right + extend;
        var result = (uint)sum & mask;
        var carry = sum > mask;
        var overflow = (~((uint)left ^ (uint)right) & ((uint)left ^ result) & signBit) != 0;
        SetArithmeticFlags(result, size, carry, overflow, affectExtend, stickyZero);
        return result;
    }

    /// <summary>
    /// X joins the subtrahend before the borrow test, so the borrow is right exceeding left;
    /// overflow is set when the operands differ in sign and the result's sign differs from the
    /// destination's. Example: byte 0x00 - 0x01 gives 0xFF with N, C and X set and V clear.
    /// </summary>
    private uint Subtract(uint destination, uint source, OperandSize size, bool withExtend, bool stickyZero, bool affectExtend = true)
    {
        var mask = SizeMask(size);
        var signBit = SignBit(size);
        var extend = withExtend && IsFlagSet(FlagX) ? 1ul : 0ul;
        var left = (ulong)(destination & mask);
        var right = (ulong)(source & mask) + extend;
        var result = (uint)(left - right) & mask;
        var carry = right > left;
        var overflow = (((uint)left ^ (uint)right) & ((uint)left ^ result) & signBit) != 0;
        SetArithmeticFlags(result, size, carry, overflow, affectExtend, stickyZero);
        return result;
    }

    // CMP: a subtraction that only sets flags and leaves X untouched.
    private void Compare(uint destination, uint source, OperandSize size)
    {
        Subtract(destination, source, size, false, false, false);
    }

    // With stickyZero (ADDX/SUBX/NEGX) Z can only be cleared, never set.
    private void SetArithmeticFlags(uint result, OperandSize size, bool carry, bool overflow, bool affectExtend, bool stickyZero)
    {
        // The old Z is captured before SR is cleared so sticky mode can honour it: a zero result
        // keeps Z set only if it already was, so a multi-word ADDX or SUBX chain reports zero only
        // when every word was zero.
        var previousZero = IsFlagSet(FlagZ);
        SR = (ushort)(SR & ~(FlagN | FlagZ | FlagV | FlagC));
        if ((result & SignBit(size)) != 0)
        {
            SR |= FlagN;
        }
        if (result == 0 && (!stickyZero || previousZero))
        {
            SR |= FlagZ;
        }
        if (overflow)
        {
            SR |= FlagV;
        }
        if (carry)
        {
            SR |= FlagC;
        }
        if (affectExtend)
        {
            SR = (ushort)(SR & ~FlagX);
            if (carry)
            {
                SR |= FlagX;
            }
        }
    }

    /// <summary>
    /// The result is masked to size before testing, so stray upper bits do not affect N or Z; V and
    /// C are cleared and X is untouched.
    /// </summary>
    private void SetLogicalFlags(uint result, OperandSize size)
    {
        result &= SizeMask(size);
        SR = (ushort)(SR & ~(FlagN | FlagZ | FlagV | FlagC));
        if ((result & SignBit(size)) != 0)
        {
            SR |= FlagN;
        }
        if (result == 0)
        {
            SR |= FlagZ;
        }
    }

    /// <summary>
    /// Zero minus the operand, with X and sticky Z only for NEGX; X always follows the borrow, so
    /// NEG of any non-zero value sets C and X and NEG of zero clears them.
    /// </summary>
    private uint Negate(uint value, OperandSize size, bool withExtend)
    {
        return Subtract(0, value, size, withExtend, withExtend, true);
    }

    /// <summary>
    /// Shifts one bit per iteration, so C and X end up holding the last bit shifted out and V
    /// records any sign change during an arithmetic left shift. Counts of 32 or more empty a
    /// logical shift, while an arithmetic right shift fills with the sign. Example: ASL by 1 of
    /// 0x4000_0000 gives 0x8000_0000 with V and N set, C clear; LSR by 1 of 1 gives 0 with C, X and
    /// Z set.
    /// </summary>
    private uint Shift(uint value, int count, bool left, bool arithmetic)
    {
        count &= 0x3F;
        var result = value;
        var carry = false;
        var overflow = false;
        if (count == 0)
        {
            // A zero count clears C and V and leaves X unchanged.
            SR = (ushort)(SR & ~(FlagN | FlagZ | FlagV | FlagC));
            if ((result & 0x8000_0000) != 0)
            {
                SR |= FlagN;
            }
            if (result == 0)
            {
                SR |= FlagZ;
            }
            return result;
        }
        for (var step = 0; step < count; step++)
        {
            if (left)
            {
                var signBefore = (result & 0x8000_0000) != 0;
                carry = signBefore;
                result <<= 1;
                if (arithmetic && signBefore != ((result & 0x8000_0000) != 0))
                {
                    overflow = true;
                }
            }
            else
            {
                carry = (result & 1) != 0;
                result = arithmetic ? (uint)((int)result >> 1) : result >> 1;
            }
        }
        SR = (ushort)(SR & ~(FlagX | FlagN | FlagZ | FlagV | FlagC));
        if (carry)
        {
            SR |= FlagX | FlagC;
        }
        if ((result & 0x8000_0000) != 0)
        {
            SR |= FlagN;
        }
        if (result == 0)
        {
            SR |= FlagZ;
        }
        if (overflow)
        {
            SR |= FlagV;
        }
        return result;
    }

    /// <summary>
    /// Example: signed, with source 0xFFFF and low Dn word 0x0002, the product is -2, stored as
    /// 0xFFFF_FFFE with N set; unsigned, the same inputs give 0x0001_FFFE.
    /// </summary>
    private void MultiplyWord(uint source, int destinationRegister, bool signed)
    {
        // Source is the low word of the 16-bit effective-address operand. Unsigned: 16x16
        // yields up to 0xFFFE0001 (Dn low word times low source word, per ISA section 7.2.6.4,
        // full 32-bit result into Dn).
        uint result = signed
            ? unchecked((uint)((short)source * (short)GetDataRegister(destinationRegister)))
            : unchecked((uint)((ushort)source * (ushort)GetDataRegister(destinationRegister)));
        SetDataRegister(destinationRegister, result);
        SetLogicalFlags(result, OperandSize.Long); // C=0, V=0, N/Z from the 32-bit result.
    }

    /// <summary>
    /// Only the low 32 bits of the product are kept, signed or unsigned, and this path never sets
    /// V. Example: 0x0001_0000 times 0x0001_0000 leaves 0 with Z set.
    /// </summary>
    private void MultiplyLong(uint source, int destinationRegister, bool signed)
    {
        var destination = GetDataRegister(destinationRegister);
        var result = signed
            ? unchecked((uint)((long)(int)destination * (long)(int)source))
            : unchecked((uint)((ulong)destination * source));
        SetDataRegister(destinationRegister, result);
        SetLogicalFlags(result, OperandSize.Long);
    }

    /// <summary>
    /// The 32-bit dividend in Dn is divided by the word source; on success the remainder goes to
    /// the upper word and the quotient to the lower. Example: unsigned 100 / 7 gives quotient
    /// 0x000E and remainder 2, so Dn becomes 0x0002_000E; 0x0010_0000 / 1 gives a quotient above
    /// 0xFFFF, so V is set and Dn is unchanged.
    /// </summary>
    private void DivideWord(uint source, int destinationRegister, bool signed)
    {
        var divisor = (ushort)source;
        if (divisor == 0)
        {
            // ColdFire functional divide-by-zero exception (vector 5).
            TakeException(5, InstructionStart);
            return;
        }
        var dividend = GetDataRegister(destinationRegister);
        if (signed)
        {
            var signedDivisor = (short)divisor;
            var signedDividend = (int)dividend;
            // Checked before dividing because int.MinValue / -1 throws OverflowException in .NET,
            // so the range test below would never be reached.
            if (signedDividend == int.MinValue && signedDivisor == -1)
            {
                SetDivideOverflow();
                return;
            }
            var quotient = signedDividend / signedDivisor;
            bool overflow;
            if (quotient < short.MinValue || quotient > short.MaxValue)
            {
                overflow = true;
            }
            else
            {
                overflow = false;
            }
            if (overflow)
            {
                SetDivideOverflow();
                return;
            }
            // The C# remainder takes the dividend's sign: -7 / 2 gives quotient -3 and remainder
            // -1, stored as 0xFFFF_FFFD, with N set from the sign-extended quotient.
            var remainder = signedDividend % signedDivisor;
            SetDataRegister(destinationRegister, ((uint)(ushort)remainder << 16) | (ushort)quotient);
            SetDivideFlags((uint)quotient);
            return;
        }
        var unsignedQuotient = dividend / divisor;
        if (unsignedQuotient > ushort.MaxValue)
        {
            SetDivideOverflow();
            return;
        }
        var unsignedRemainder = dividend % divisor;
        SetDataRegister(destinationRegister, (unsignedRemainder << 16) | unsignedQuotient);
        SetDivideFlags(SignExtend(unsignedQuotient, OperandSize.Word));
    }

    private void DivideLong(uint source, int quotientRegister, int remainderRegister, bool signed, bool remainderOnly)
    {
        // A zero divisor raises vector 5 before any register or flag changes.
        if (source == 0)
        {
            // ColdFire functional divide-by-zero exception (vector 5).
            TakeException(5, InstructionStart);
            return;
        }
        var dividend = GetDataRegister(quotientRegister);
        uint quotient, remainder;
        if (signed)
        {
            // Same guard as in DivideWord: this pair would make the .NET division throw.
            if (dividend == 0x8000_0000 && source == 0xFFFF_FFFF)
            {
                SetDivideOverflow();
                return;
            }
            quotient = unchecked((uint)((int)dividend / (int)source));
            remainder = unchecked((uint)((int)dividend % (int)source));
        }
        else
        {
            quotient = dividend / source;
            remainder = dividend % source;
        }
        if (remainderOnly || remainderRegister != quotientRegister)
        {
            SetDataRegister(remainderRegister, remainder);
            SetDivideFlags(quotient);
            return;
        }
        SetDataRegister(quotientRegister, quotient);
        SetDivideFlags(quotient);
    }

    // C and V cleared on a non-zero, non-overflowing divide (ISA manual 7.2.6.2.2/7.2.6.3.2);
    // X left unchanged. N and Z reflect the quotient.
    private void SetDivideFlags(uint result)
    {
        SR = (ushort)(SR & ~(FlagN | FlagZ | FlagV | FlagC));
        if ((result & 0x8000_0000) != 0)
        {
            SR |= FlagN;
        }
        if (result == 0)
        {
            SR |= FlagZ;
        }
    }

    // Overflow sets SR[V] and clears SR[N], SR[Z] and SR[C]; the destination
    // register and X are unchanged.
    private void SetDivideOverflow()
    {
        SR = (ushort)(SR & ~(FlagN | FlagZ | FlagC));
        SR |= FlagV;
    }

    /// <summary>
    /// Conditions 0 and 1 are constant true and false; the rest read N, Z, V and C, with GE through
    /// LE comparing N against V for signed results.
    /// </summary>
    private bool EvaluateCondition(int condition) => condition switch
    {
        0x0 => true,
        0x1 => false,
        0x2 => !IsFlagSet(FlagC) && !IsFlagSet(FlagZ), // HI
        0x3 => IsFlagSet(FlagC) || IsFlagSet(FlagZ), // LS
        0x4 => !IsFlagSet(FlagC), // CC
        0x5 => IsFlagSet(FlagC), // CS
        0x6 => !IsFlagSet(FlagZ), // NE
        0x7 => IsFlagSet(FlagZ), // EQ
        0x8 => !IsFlagSet(FlagV), // VC
        0x9 => IsFlagSet(FlagV), // VS
        0xA => !IsFlagSet(FlagN), // PL
        0xB => IsFlagSet(FlagN), // MI
        0xC => IsFlagSet(FlagN) == IsFlagSet(FlagV), // GE
        0xD => IsFlagSet(FlagN) != IsFlagSet(FlagV), // LT
        0xE => !IsFlagSet(FlagZ) && IsFlagSet(FlagN) == IsFlagSet(FlagV), // GT
        0xF => IsFlagSet(FlagZ) || IsFlagSet(FlagN) != IsFlagSet(FlagV), // LE
        _ => throw new ArgumentOutOfRangeException(nameof(condition)),
    };

    private bool IsFlagSet(ushort flag) => (SR & flag) != 0;

    public IReadOnlyList<ControlRegisterDiagnostic> UnknownControlRegisterWrites =>
        _unknownControlRegisterWrites.Snapshot();
    public IReadOnlyList<ControlRegisterWrite> ControlRegisterWrites =>
        _controlRegisterWrites.Snapshot();
    /// <summary>
    /// Total unknown control-register writes since the last Reset, beyond the
    /// retained window.
    /// </summary>
    public long TotalUnknownControlRegisterWriteCount => _unknownControlRegisterWrites.TotalCount;
    public long TotalControlRegisterWriteCount => _controlRegisterWrites.TotalCount;

    /// <summary>
    /// Accepts the pending level only if it is above the SR mask or is 7. Example: with SR 0x2300
    /// the mask is 3, so level 4 is taken and level 3 is not; with SR 0x2700 only level 7 passes.
    /// Entry raises the mask to the accepted level, so that level is not taken again until SR is
    /// lowered, except level 7, delivered on every Step while it stays pending.
    /// </summary>
    private bool TryTakeInterrupt()
    {
        var level = _interruptSource.PendingLevel;
        if (level is < 1 or > 7)
        {
            return false;
        }
        var mask = (SR & InterruptMask) >> 8;
        // Level 7 is non-maskable; lower levels must be numerically above the mask.
        if (level != 7 && level <= mask)
        {
            return false;
        }
        var vector = _interruptSource.Vector(level);
        // A vector of 0 or 0xFF falls back to the autovector 24 + level, so level 4 uses vector
        // 28, read from VBR + 112.
        var exceptionVector = (byte)(vector == 0 || vector == 0xFF ? 24 + level : vector);
        // Sequence numbers start at 1 after each reset, taken from the total count before this
        // delivery is added.
        _interruptDeliveries.Add(new InterruptDelivery(
            _interruptDeliveries.TotalCount + 1,
            Cycles,
            level,
            exceptionVector,
            PC));
        var countKey = (exceptionVector, level);
        _interruptDeliveryCounts.TryGetValue(countKey, out var count);
        _interruptDeliveryCounts[countKey] = count + 1;
        // Clearing Stopped lets an interrupt end STOP or HALT; the return PC passed below is
        // already the address after that instruction.
        Stopped = false;
        TakeException(exceptionVector, PC, level);
        return true;
    }

    /// <summary>
    /// Builds the two-long frame and vectors through VBR. A7 is first rounded down to a multiple of
    /// 4 and the dropped offset is stored in the format field so RTE can restore the original
    /// pointer. Example: A7 0x1002 gives alignment 2, a frame at 0x0FF8 with format 6, and RTE then
    /// sets A7 to 0x0FF8 + 8 + 2 = 0x1002.
    /// </summary>
    private void TakeException(int vector, uint returnPc, int interruptLevel = -1)
    {
        var saveSr = SR;
        var alignment = A7 & 3u;
        var frameBase = A7 & ~3u;
        A7 = frameBase - 8;
        var format = 4u + alignment;
        // First long: format in bits 31-28, vector number from bit 18 up, and the SR from before
        // the exception in the low 16 bits; vector 4 with SR 0x2700 and format 4 gives
        // 0x4010_2700.
        var frame = (format << 28) | ((uint)vector << 18) | saveSr;
        WriteLong(A7, frame);
        WriteLong(A7 + 4, returnPc);
        // Supervisor mode and the cleared trace bit are applied only after the frame is written,
        // so the frame keeps the SR from before the exception.
        SR |= SupervisorFlag;
        SR &= unchecked((ushort)~0x8000); // clear the ColdFire trace flag (bit 15)
        if (interruptLevel >= 0)
        {
            SR = (ushort)((SR & ~InterruptMask) | (interruptLevel << 8));
        }
        // The handler address is read straight from the bus, so it is neither counted per access
        // nor logged in the ring; with the two counted frame writes an interrupt entry costs 32
        // cycles and any other exception 6.
        PC = _bus.ReadLong(VBR + (uint)(vector * 4));
        _stepCycles += interruptLevel >= 0 ? InterruptEntryCycles : 4;
    }

    /// <summary>
    /// Privileged; both frame longs are read through ReadLong, so they are counted and logged. A
    /// format outside 4-7 is handled as an illegal instruction without consuming the frame.
    /// </summary>
    private void ReturnFromException()
    {
        if (!EnsureSupervisor())
        {
            return;
        }
        var frameBase = A7;
        var frame = ReadLong(frameBase);
        var format = (frame >> 28) & 0xF;
        if (format is < 4 or > 7)
        {
            RecordUnknown(0x4E73, "rte.bad-frame");
            return;
        }
        var restoredSr = (ushort)frame;
        var restoredPc = ReadLong(frameBase + 4);
        var extraWords = format - 4;
        A7 = frameBase + 8 + extraWords;
        // Restoring SR also restores the interrupt mask saved in the frame, which can let a
        // pending interrupt in on the next Step.
        SR = restoredSr;
        PC = restoredPc;
    }

    /// <summary>Returns false and raises Privilege Violation (8) in user mode.</summary>
    private bool EnsureSupervisor()
    {
        if ((SR & SupervisorFlag) != 0)
        {
            return true;
        }
        TakeException(8, InstructionStart);
        return false;
    }

    /// <summary>
    /// Only the general-register-to-control direction is handled: bits 15-12 of the extension name
    /// D0-D7 (0-7) or A0-A7 (8-15), bits 11-0 the control register, so 0x8801 copies A0 into VBR.
    /// Known registers are stored and logged; any other number is logged as unknown and has no
    /// other effect.
    /// </summary>
    private void ExecuteMovec(ushort extension)
    {
        if (!EnsureSupervisor())
        {
            return;
        }
        var general = extension >> 12;
        var controlRegister = extension & 0x0FFF;
        var value = general < 8 ? GetDataRegister(general) : GetAddressRegister(general - 8);
        string? accepted = null;
        switch (controlRegister)
        {
            case 0x002:
                CACR = value;
                accepted = "CACR";
                break;
            case 0x801:
                VBR = value;
                accepted = "VBR";
                break;
            case 0xC04:
                RAMBAR0 = value;
                accepted = "RAMBAR0";
                break;
            case 0xC0F:
                MBAR = value;
                accepted = "MBAR";
                break;
            default:
                _unknownControlRegisterWrites.Add(
                    new ControlRegisterDiagnostic(InstructionStart, (ushort)controlRegister, value));
                break;
        }
        if (accepted != null)
        {
            _controlRegisterWrites.Add(new ControlRegisterWrite(
                InstructionStart, (ushort)controlRegister, accepted, value));
        }
    }

    /// <summary>
    /// Predecrement push and postincrement pop on A7 go through the counted helpers, so each costs
    /// a cycle and each pop is logged as a read.
    /// </summary>
    private void PushLong(uint value)
    {
        A7 -= 4;
        WriteLong(A7, value);
    }

    private uint PopLong()
    {
        var value = ReadLong(A7);
        A7 += 4;
        return value;
    }

    // CPU block: 8 data + 8 address registers, then PC, SR, VBR, MBAR, RAMBAR0,
    // CACR, Cycles, InstructionsExecuted, Stopped, HaltDiagnostic, InstructionStart.
    internal void SaveState(BinaryWriter writer)
    {
        // Field order and types must match RestoreState exactly, and RestoreState expects the same
        // section tag first.
        Dalvidex.Core.State.StateSection.Write(writer, "CPU0");
        foreach (var register in _dataRegisters) writer.Write(register);
        foreach (var register in _addressRegisters) writer.Write(register);
        writer.Write(PC);
        writer.Write(SR);
        writer.Write(VBR);
        writer.Write(MBAR);
        writer.Write(RAMBAR0);
        writer.Write(CACR);
        writer.Write(Cycles);
        writer.Write(InstructionsExecuted);
        writer.Write(Stopped);
        writer.Write(HaltDiagnostic);
        writer.Write(InstructionStart);
    }

    /// <summary>
    /// Reads the fields in the order SaveState wrote them, then empties the ring and the
    /// diagnostics, so tight-loop analysis and opcode histories start again from the restored
    /// point.
    /// </summary>
    internal void RestoreState(BinaryReader reader)
    {
        Dalvidex.Core.State.StateSection.Expect(reader, "CPU0");
        for (var i = 0; i < _dataRegisters.Length; i++) _dataRegisters[i] = reader.ReadUInt32();
        for (var i = 0; i < _addressRegisters.Length; i++) _addressRegisters[i] = reader.ReadUInt32();
        PC = reader.ReadUInt32();
        SR = reader.ReadUInt16();
        VBR = reader.ReadUInt32();
        MBAR = reader.ReadUInt32();
        RAMBAR0 = reader.ReadUInt32();
        CACR = reader.ReadUInt32();
        Cycles = reader.ReadInt64();
        InstructionsExecuted = reader.ReadInt64();
        Stopped = reader.ReadBoolean();
        HaltDiagnostic = reader.ReadBoolean();
        InstructionStart = reader.ReadUInt32();
        // Diagnostics and the execution ring are deliberately not persisted.
        _ringWriteIndex = 0;
        _ringCount = 0;
        _activeRingIndex = -1;
        _stepCycles = 0;
        _unknownOpcodes.Clear();
        _unimplementedOpcodes.Clear();
        _interruptDeliveries.Clear();
        _interruptDeliveryCounts.Clear();
        _unknownControlRegisterWrites.Clear();
        _controlRegisterWrites.Clear();
    }

    /// <remarks>
    /// One slot per execution ring entry. The read addresses live in four fixed fields
    /// with their count in a separate property, so an entry needs no allocation.
    /// </remarks>
    private struct RingEntry(uint pc, ushort opcode)
    {
        // Distinct reads in first-occurrence order; read capacity is exactly 4,
        // so the fifth distinct address is dropped.
        private uint _read0, _read1, _read2, _read3;

        /// <summary>
        /// Pc and Opcode expose the primary-constructor parameters captured by the struct.
        /// </summary>
        public readonly uint Pc => pc;

        public readonly ushort Opcode => opcode;

        public int ReadCount { readonly get; private set; }

        /// <summary>
        /// Ignores an address already held, then fills the next free field; once four are held,
        /// further distinct addresses are dropped, so a MOVEM loading more than four registers
        /// keeps only its first four addresses.
        /// </summary>
        public void AddRead(uint address)
        {
            for (var index = 0; index < ReadCount; index++)
            {
                if (GetRead(index) == address)
                {
                    return;
                }
            }
            switch (ReadCount)
            {
                case 0: _read0 = address; break;
                case 1: _read1 = address; break;
                case 2: _read2 = address; break;
                case 3: _read3 = address; break;
                default: return;
            }
            ReadCount++;
        }

        public readonly uint GetRead(int index) => index switch
        {
            0 => _read0,
            1 => _read1,
            2 => _read2,
            3 => _read3,
            _ => throw new ArgumentOutOfRangeException(nameof(index)),
        };
    }

    private enum BinaryOperation
    {
        And,
        Or,
    }
}
