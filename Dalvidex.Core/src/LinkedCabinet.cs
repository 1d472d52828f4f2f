using Dalvidex.Core.Devices;

namespace Dalvidex.Core;

/// <summary>
/// Multi-board cabinet driver. It owns the shared link and advances every
/// board in lock-step slices. A parallel executor can run below the same API
/// without changing hardware order.
/// </summary>
public sealed class LinkedCabinet
{
    /// <summary>The shared slice length in board cycles. The link has no board delay,
    /// so the cable's next-cycle transition is still delivered by the next slice.</summary>
    public const long SliceCycles = 8000;

    public LinkBus Link { get; } = new();
    public StandInMaster? StandIn { get; private set; }
    private readonly List<Machine> _boards = new();
    public IReadOnlyList<Machine> Boards => _boards;
    public long ElapsedCycles { get; private set; }

    /// <summary>Add a board and attach its M-bar link port to the shared link.</summary>
    public Machine Add(Machine board)
    {
        ArgumentNullException.ThrowIfNull(board);
        // List order is the order boards run within each slice, and the parallel runner gives out
        // threads in the same order.
        _boards.Add(board);
        Link.Attach(board.Bus.Mbar.LinkPort);
        return board;
    }

    /// <summary>A cabinet master has already been commissioned but is muted.
    /// Replace answerless addresses until it proves liveness, then stop.</summary>
    public StandInMaster WatchForAMuteMaster(Machine declaredMaster, IReadOnlyList<int> seats)
    {
        ArgumentNullException.ThrowIfNull(declaredMaster);
        ArgumentNullException.ThrowIfNull(seats);
        var slave = _boards.FirstOrDefault(board => !ReferenceEquals(board, declaredMaster));
        StandIn = new StandInMaster(Link, declaredMaster.Bus.Mbar.LinkPort, seats,
            slave == null ? null : CommunityMaster.ReplyLengthsFor(slave));
        return StandIn;
    }

    /// <summary>Cold-start takeover: with no declared/default master present,
    /// commission the community seats from this cabinet's own master board.</summary>
    public StandInMaster SeatOurOwnMaster(IReadOnlyList<int> seats)
    {
        ArgumentNullException.ThrowIfNull(seats);
        // The first added board counts as this cabinet's master; an empty cabinet passes null
        // reply lengths.
        var master = _boards.FirstOrDefault();
        StandIn = StandInMaster.WithNoDeclaredMaster(Link, seats,
            master == null ? null : CommunityMaster.ReplyLengthsFor(master));
        return StandIn;
    }

    /// <summary>Advance stand-in/cabinet link traffic without touching board CPU
    /// state. A parallel executor uses this between independently run boards.</summary>
    internal void CarrySliceTraffic(long cycles)
    {
        StandIn?.Advance(cycles);
        Link.DeliverPending();
    }

    /// <summary>Run all boards one shared slice at a time.</summary>
    public void Run(long cycles)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(cycles);
        var remaining = cycles;
        while (remaining > 0)
        {
            // Example: Run(20000) gives slices of 8000, 8000 and 4000; Run(0) does nothing.
            var slice = Math.Min(SliceCycles, remaining);
            foreach (var board in _boards) board.RunCycles(slice);
            CarrySliceTraffic(slice);
            remaining -= slice;
            // ElapsedCycles grows only after both the boards and the link have finished the slice.
            ElapsedCycles += slice;
        }
    }

    /// <summary>
    /// The parallel runner calls this after it has carried the slice's traffic itself.
    /// </summary>
    internal void NoteParallelSlice(long cycles) => ElapsedCycles += cycles;
}
