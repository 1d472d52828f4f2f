/*
 * Tracks one stepper-driven reel from the coil patterns written to it. ApplyPhase turns each valid
 * change of pattern into one forward or reverse step, derives the position within a 48-step
 * revolution from the starting step, and raises or drops the home opto as that position enters or
 * leaves the home window. Each real step is logged as a diagnostic event, while holds and invalid
 * patterns are only counted. SaveState and RestoreState carry the counters and position but not
 * the event history.
 */
using Dalvidex.Core.State;

namespace Dalvidex.Core.Devices;

public sealed record ReelDiagnosticEvent(
    long Cycle,
    byte Phase,
    long AbsoluteStep,
    int Position,
    ReelDirection Direction,
    bool OptoAsserted,
    ReelOptoEdge OptoEdge,
    bool HomingComplete);

public sealed class ReelMechanism
{
    public const int StepsPerRevolution = 48;
    public const int HomeWindowWidth = 3;
    private const int FirstHistoryCapacity = 32;
    private const int RecentHistoryCapacity = 64;
    /// <summary>
    /// Drive order: moving to the next entry (wrapping from last to first) is one forward step, and
    /// moving to the previous entry is one reverse step.
    /// </summary>
    private static readonly byte[] DrivePhases = [0b0101, 0b1001, 0b1010, 0b0110];
    private readonly BoundedHistory<ReelDiagnosticEvent> _history = new(FirstHistoryCapacity, RecentHistoryCapacity);
    private readonly int _initialStep;
    private int _symbolCount;
    private byte? _lastEnergisedPhase;
    /// <summary>
    /// Set when the opto is seen asserted, at Reset or on a rising edge, so that only a later
    /// falling edge can mark homing complete.
    /// </summary>
    private bool _hasSeenAssertedWindow;

    public ReelMechanism(int index, int initialStep = 0)
    {
        if (index is < 0 or >= 6)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        Index = index;
        // Reels 0 to 2 default to 16 symbols of 3 steps each, and reels 3 to 5 default to 8
        // symbols of 6 steps each.
        _symbolCount = index < 3 ? 16 : 8;
        _initialStep = Modulo(initialStep, StepsPerRevolution);
        Reset();
    }

    public int Index { get; }

    public int SymbolCount
    {
        get => _symbolCount;
        set
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            // Only divisors of 48 are accepted so StepsPerSymbol stays whole; 12 gives 4 steps per
            // symbol, while 10 is rejected.
            if (StepsPerRevolution % value != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value,
                    $"{StepsPerRevolution} full steps a revolution cannot be divided into {value} symbols.");
            }

            _symbolCount = value;
        }
    }

    public int StepsPerSymbol => StepsPerRevolution / SymbolCount;

    public long AbsoluteStep { get; private set; }

    public int Position { get; private set; }

    public byte? EnergisedPhase => _lastEnergisedPhase;

    public ReelDirection Direction { get; private set; }

    public bool OptoAsserted { get; private set; }

    public bool HomingComplete { get; private set; }

    public long OptoRisingEdgeCount { get; private set; }

    public long OptoFallingEdgeCount { get; private set; }

    public long HoldCount { get; private set; }

    public long InvalidPhaseCount { get; private set; }

    public long TotalStepCount => _history.TotalCount;

    public IReadOnlyList<ReelDiagnosticEvent> History => _history.Snapshot();

    public static IReadOnlyList<byte> PhaseSequence => DrivePhases;

    public void ApplyPhase(byte phase, long cycle)
    {
        phase = (byte)(phase & 0x0F);
        if (phase == 0)
        {
            // External hardware can release the bus; that does not remove the mechanism state.
            return;
        }

        int stateIndex = Array.IndexOf(DrivePhases, phase);
        if (stateIndex < 0)
        {
            InvalidPhaseCount++;
            return;
        }

        // The first energised pattern only sets the reference, because there is no earlier pattern
        // to compare it with.
        if (!_lastEnergisedPhase.HasValue)
        {
            _lastEnergisedPhase = phase;
            return;
        }

        int previousIndex = Array.IndexOf(DrivePhases, _lastEnergisedPhase.Value);
        if (stateIndex == previousIndex)
        {
            HoldCount++;
            return;
        }

        // Previous index 3 with new index 0 gives (3+1)%4 = 0, a forward step. Previous 0 with new
        // 3 gives (0+4-1)%4 = 3, a reverse step. Previous 0 with new 2 matches neither, so it
        // counts as invalid and leaves both the reel and the reference unchanged.
        int delta = stateIndex == (previousIndex + 1) % DrivePhases.Length
            ? 1
            : stateIndex == (previousIndex + DrivePhases.Length - 1) % DrivePhases.Length
                ? -1
                : 0;
        if (delta == 0)
        {
            InvalidPhaseCount++;
            return;
        }

        _lastEnergisedPhase = phase;
        AbsoluteStep += delta;
        // Recomputed from the start step rather than incremented, so the position stays in 0..47;
        // from 0, one reverse step gives AbsoluteStep -1 and Position 47.
        Position = Modulo(_initialStep + AbsoluteStep, StepsPerRevolution);
        Direction = delta > 0 ? ReelDirection.Forward : ReelDirection.Reverse;

        bool oldOptoAsserted = OptoAsserted;
        OptoAsserted = IsInHomeWindow(Position);
        var edge = ReelOptoEdge.None;
        if (OptoAsserted != oldOptoAsserted)
        {
            if (OptoAsserted)
            {
                edge = ReelOptoEdge.Rising;
                OptoRisingEdgeCount++;
                _hasSeenAssertedWindow = true;
            }
            else
            {
                edge = ReelOptoEdge.Falling;
                OptoFallingEdgeCount++;
                // From a start at 46, forward steps raise the opto at 47 and drop it at 2, and
                // that falling edge sets the flag, which then stays set until Reset.
                HomingComplete |= _hasSeenAssertedWindow;
            }
        }

        _history.Add(new ReelDiagnosticEvent(
            cycle, phase, AbsoluteStep, Position, Direction, OptoAsserted, edge, HomingComplete));
    }

    /// <summary>
    /// A reel that starts inside the home window already counts as having seen it, so its first
    /// falling edge completes homing.
    /// </summary>
    public void Reset()
    {
        AbsoluteStep = 0;
        Position = _initialStep;
        Direction = ReelDirection.None;
        _lastEnergisedPhase = null;
        OptoAsserted = IsInHomeWindow(Position);
        _hasSeenAssertedWindow = OptoAsserted;
        HomingComplete = false;
        OptoRisingEdgeCount = 0;
        OptoFallingEdgeCount = 0;
        HoldCount = 0;
        InvalidPhaseCount = 0;
        _history.Clear();
    }

    /// <summary>
    /// RestoreState must read these fields back in exactly this order; the start step and symbol
    /// count are not written.
    /// </summary>
    internal void SaveState(BinaryWriter writer)
    {
        StateSection.Write(writer, "REEL");
        writer.Write(AbsoluteStep);
        writer.Write(Position);
        writer.Write((int)Direction);
        writer.Write(_lastEnergisedPhase.HasValue);
        writer.Write(_lastEnergisedPhase.GetValueOrDefault());
        writer.Write(OptoAsserted);
        writer.Write(_hasSeenAssertedWindow);
        writer.Write(HomingComplete);
        writer.Write(OptoRisingEdgeCount);
        writer.Write(OptoFallingEdgeCount);
        writer.Write(HoldCount);
        writer.Write(InvalidPhaseCount);
    }

    internal void RestoreState(BinaryReader reader)
    {
        StateSection.Expect(reader, "REEL");
        AbsoluteStep = reader.ReadInt64();
        Position = reader.ReadInt32();
        int direction = reader.ReadInt32();
        if (!Enum.IsDefined(typeof(ReelDirection), direction))
        {
            throw new StateFormatException($"Machine state carries unknown reel direction {direction}.");
        }

        Direction = (ReelDirection)direction;
        bool hasEnergisedPhase = reader.ReadBoolean();
        byte energisedPhase = reader.ReadByte();
        _lastEnergisedPhase = hasEnergisedPhase ? energisedPhase : null;
        OptoAsserted = reader.ReadBoolean();
        _hasSeenAssertedWindow = reader.ReadBoolean();
        HomingComplete = reader.ReadBoolean();
        OptoRisingEdgeCount = reader.ReadInt64();
        OptoFallingEdgeCount = reader.ReadInt64();
        HoldCount = reader.ReadInt64();
        InvalidPhaseCount = reader.ReadInt64();
        _history.Clear();
    }

    /// <summary>
    /// The window covers positions 47, 0 and 1.
    /// </summary>
    private static bool IsInHomeWindow(int position) => position <= 1 || position >= 47;

    private static int Modulo(long value, int modulus)
    {
        long result = value % modulus;
        // The C# remainder keeps the sign of the dividend, so a negative remainder is shifted up
        // by the modulus.
        return checked((int)(result < 0 ? result + modulus : result));
    }
}
