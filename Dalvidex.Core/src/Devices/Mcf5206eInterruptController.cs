/*
 * Tracks which of 15 interrupt sources are pending and masked, and picks the source that answers
 * the CPU's interrupt acknowledge. Peripherals raise and drop their pending bits through
 * SetSource. Register writes through WriteIcr and WriteInterruptMask decide which pending bits
 * count and at what level and priority. Vector is called with the level the CPU acknowledges: it
 * asks FindWinner for the best source at exactly that level, then returns an autovector, a
 * registered device vector or vector 15. Acknowledge anomalies go into a bounded diagnostic
 * history. Snapshots keep the control registers and mask but not the pending bits.
 */
using Dalvidex.Core.Cpu;
using System.IO;
using Dalvidex.Core.State;

namespace Dalvidex.Core.Devices;

/// <summary>Models the MCF5206e interrupt-controller registers used to select an IACK result.</summary>
public sealed class Mcf5206eInterruptController : IInterruptSource
{
    private const int SourceCount = 15;
    private const int DiagnosticHistoryCapacity = 64;

    /// <summary>
    /// Index zero is unused; entry n is the ICR for source n. Bits 4-2 hold the level, bits 1-0 the
    /// priority and bit 7 is tested as AVEC by Vector.
    /// </summary>
    private readonly byte[] _interruptControl = new byte[SourceCount + 1];
    /// <summary>
    /// Bit n belongs to source n; a set bit keeps that source out of FindWinner even while it is
    /// pending.
    /// </summary>
    private ushort _interruptMask;
    private ushort _interruptPending;
    private readonly BoundedHistory<string> _diagnostics = new(DiagnosticHistoryCapacity, DiagnosticHistoryCapacity);
    /// <summary>
    /// Keyed by source number and consulted only when that source's AVEC bit is clear; registering
    /// the same source again replaces the earlier callback.
    /// </summary>
    private readonly Dictionary<int, Func<byte>> _deviceVectorProviders = new();

    public Mcf5206eInterruptController() => Reset();

    /// <summary>Highest pending unmasked level for diagnostics; vector selection uses the level armed by the CPU.</summary>
    public int PendingLevel => FindWinner().Level;

    /// <summary>IMR. Bit zero is reserved and always reads clear.</summary>
    public ushort InterruptMask => _interruptMask;

    /// <summary>IPR, one pending bit per interrupt source.</summary>
    public ushort InterruptPending => _interruptPending;

    /// <summary>Current ICR1-ICR15 state. Indexes one through 15 correspond to the interrupt source numbers.</summary>
    public IReadOnlyList<byte> InterruptControlRegisters => Array.AsReadOnly(_interruptControl);

    /// <summary>Recent diagnostic messages, bounded with total count.</summary>
    public IReadOnlyList<string> Diagnostics => _diagnostics.Snapshot();

    /// <summary>Total diagnostics this run, including evicted earlier messages.</summary>
    public long TotalDiagnosticCount => _diagnostics.TotalCount;

    /// <summary>Restores the reset values of the interrupt control, mask and pending registers.</summary>
    public void Reset()
    {
        Array.Clear(_interruptControl);
        // Sources one to seven get a level equal to their own number with priority zero; for
        // example, source 3 becomes 3 << 2 = 0x0C.
        for (int source = 1; source <= 7; source++)
            _interruptControl[source] = (byte)(source << 2);
        _interruptControl[8] = 7 << 2;
        // Sources 9 to 11 start with AVEC set and level zero, so FindWinner ignores them until
        // software gives them a level.
        _interruptControl[9] = 0x80;
        _interruptControl[10] = 0x80;
        _interruptControl[11] = 0x80;
        // 0x3ffe sets bits 1 to 13, so only sources 14 and 15 are unmasked after reset.
        _interruptMask = 0x3ffe;
        _interruptPending = 0;
        _diagnostics.Clear();
    }

    /// <summary>Records a peripheral's logical interrupt level at the Fig. 3-20/3-21 priority input.</summary>
    public void SetSource(Mcf5206eInterruptSource source, bool asserted)
    {
        int sourceNumber = (int)source;
        if (sourceNumber < 1 || sourceNumber > SourceCount)
            throw new ArgumentOutOfRangeException(nameof(source));

        if (asserted)
            _interruptPending |= unchecked((ushort)(1 << sourceNumber));
        else
            _interruptPending &= unchecked((ushort)~(1 << sourceNumber));
    }

    /// <summary>Selects the IACK response: autovector if ICR AVEC is set, otherwise the device's vector or uninitialised vector 15.</summary>
    public byte Vector(int level)
    {
        (int source, int sourceLevel, _) = FindWinner(level);
        // FindWinner reports source zero when no pending, unmasked source sits at the acknowledged
        // level. The code then logs the event and returns the same 0x18 base that the AVEC path
        // adds the level to.
        if (source == 0)
        {
            _diagnostics.Add($"Interrupt acknowledge at level {level} had no active source.");
            return 0x18;
        }
        // With AVEC set, the vector is 0x18 plus the acknowledged level; level 5 gives 0x1D.
        if ((_interruptControl[source] & 0x80) != 0)
            return unchecked((byte)(0x18 + level));
        if (_deviceVectorProviders.TryGetValue(source, out Func<byte>? vectorProvider))
        {
            byte deviceVector = vectorProvider();
            // A device vector of 15 is still returned as given; it is only logged.
            if (deviceVector == SourceCount)
                _diagnostics.Add($"ICR{source} source acknowledged at level {level} with uninitialised device vector 15.");
            return deviceVector;
        }
        _diagnostics.Add($"ICR{source} source acknowledged at level {level} without AVEC; using uninitialised-interrupt vector 15.");
        return SourceCount;
    }

    /// <summary>
    /// No range check here, so index zero returns the unused entry and an index above 15 makes the
    /// array access throw.
    /// </summary>
    internal byte ReadIcr(int source) => _interruptControl[source];

    internal void RegisterDeviceVector(Mcf5206eInterruptSource source, Func<byte> vectorProvider)
    {
        ArgumentNullException.ThrowIfNull(vectorProvider);
        _deviceVectorProviders[(int)source] = vectorProvider;
    }

    internal void WriteIcr(int source, byte value)
    {
        // Only some ICR bits can be written, and each group of sources keeps different bits.
        // Sources 1-7 keep AVEC and priority and force their own level, so writing 0xFF to source
        // 4 stores 0x83 | 0x10 = 0x93. Source 8 keeps only priority, at fixed level 7 with AVEC
        // clear. Sources 9-11 keep level and priority and force AVEC. Sources 12-15 keep AVEC,
        // level and priority.
        _interruptControl[source] = source switch
        {
            >= 1 and <= 7 => unchecked((byte)((value & 0b1000_0011) | (source << 2))),
            8 => unchecked((byte)((value & 0b0000_0011) | (7 << 2))),
            >= 9 and <= 11 => unchecked((byte)((value & 0b0001_1111) | 0x80)),
            >= 12 and <= SourceCount => unchecked((byte)(value & 0b1001_1111)),
            _ => throw new ArgumentOutOfRangeException(nameof(source))
        };
    }

    /// <summary>
    /// Bit zero has no source, so it is always stored clear.
    /// </summary>
    internal void WriteInterruptMask(ushort value) => _interruptMask = unchecked((ushort)(value & ~1));

    /// <summary>
    /// With requiredLevel zero, every level competes and the highest one wins; otherwise only
    /// sources at that exact level count. Starting bestPriority at -1 lets the first candidate win.
    /// The strict comparison keeps the lower-numbered source on a tie; for example, sources 2 and 5
    /// both at level 4, priority 1 give source 2. If nothing qualifies, the result is (0, 0, -1).
    /// </summary>
    private (int Source, int Level, int Priority) FindWinner(int requiredLevel = 0)
    {
        int bestSource = 0, bestLevel = 0, bestPriority = -1;
        for (int source = 1; source <= SourceCount; source++)
        {
            ushort sourceBit = unchecked((ushort)(1 << source));
            if ((_interruptPending & sourceBit) == 0 || (_interruptMask & sourceBit) != 0)
                continue;
            byte control = _interruptControl[source];
            int level = (control >> 2) & 0b111;
            int priority = control & 0b11;
            // Fig. 3-20: ignore level zero. Fig. 3-21: within a level, highest IPL wins; ties keep the lower source.
            if (level == 0 || (requiredLevel != 0 && level != requiredLevel))
                continue;
            if (level > bestLevel || (level == bestLevel && priority > bestPriority))
                (bestSource, bestLevel, bestPriority) = (source, level, priority);
        }
        return (bestSource, bestLevel, bestPriority);
    }

    internal void SaveState(BinaryWriter writer)
    {
        StateSection.Write(writer, "SIMI");

        // The length prefix lets RestoreState reject a snapshot whose register count differs.
        writer.Write(_interruptControl.Length);
        writer.Write(_interruptControl);
        writer.Write(_interruptMask);
    }

    internal void RestoreState(BinaryReader reader)
    {
        StateSection.Expect(reader, "SIMI");
        int icrCount = reader.ReadInt32();
        if (icrCount != _interruptControl.Length)
            throw new StateFormatException($"Machine state carries {icrCount} interrupt control registers; this build has {_interruptControl.Length}.");
        // ReadBytes returns a shorter array when the stream ends early, so the length check turns
        // a truncated snapshot into EndOfStreamException.
        byte[] icr = reader.ReadBytes(icrCount);
        if (icr.Length != icrCount)
            throw new EndOfStreamException();
        icr.CopyTo(_interruptControl, 0);
        _interruptMask = reader.ReadUInt16();

        // Pending lines are re-asserted by the devices, and the diagnostics belong to the run being discarded.
        _interruptPending = 0;
        _diagnostics.Clear();
    }
}
