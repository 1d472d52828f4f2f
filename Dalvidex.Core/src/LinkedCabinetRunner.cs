/*
 * Runs each board of a linked cabinet on its own background thread while the calling thread keeps
 * the link step. A barrier with one slot per board plus one for the caller splits every slice into
 * two phases. The first phase releases the boards to run _sliceCycles; the second holds the caller
 * until all boards have finished. The caller then checks for a board fault and carries the link
 * traffic alone. Dispose reuses the first phase to release the threads with the stop flag set.
 */
namespace Dalvidex.Core;

/// <summary>
/// A deterministic parallel executor for linked cabinets. Each board advances
/// one slice on its own thread, then the calling thread carries the shared
/// link exactly as the sequential driver does.
/// </summary>
public sealed class LinkedCabinetRunner : IDisposable
{
    private readonly LinkedCabinet _cabinet;
    private readonly Thread[] _threads;
    private readonly Barrier _barrier;
    /// <summary>
    /// Holds the first exception a board thread raised; Run rethrows it, wrapped, after the slice.
    /// </summary>
    private Exception? _boardFault;
    private long _sliceCycles;
    private volatile bool _stopping;
    private bool _disposed;

    public LinkedCabinetRunner(LinkedCabinet cabinet)
    {
        ArgumentNullException.ThrowIfNull(cabinet);
        if (cabinet.Boards.Count == 0) throw new ArgumentException("The cabinet has no boards.", nameof(cabinet));
        _cabinet = cabinet;
        // One participant per board and one for the thread calling Run or Dispose; each
        // SignalAndWait blocks until all have arrived.
        _barrier = new Barrier(cabinet.Boards.Count + 1);
        _threads = new Thread[cabinet.Boards.Count];
        for (var board = 0; board < _threads.Length; board++)
        {
            var machine = cabinet.Boards[board];
            // Each thread captures its own machine, starts now and waits at the barrier until the
            // first Run.
            _threads[board] = new Thread(() => RunBoard(machine))
            {
                IsBackground = true,
                Name = $"DALVIDEX board {board}"
            };
            _threads[board].Start();
        }
    }

    public void Run(long cycles)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentOutOfRangeException.ThrowIfNegative(cycles);
        var remaining = cycles;
        while (remaining > 0)
        {
            var slice = Math.Min(LinkedCabinet.SliceCycles, remaining);
            // This is set before the barrier releases the boards, so each board reads this slice's
            // length.
            _sliceCycles = slice;
            _barrier.SignalAndWait(); // publish the slice and start every board
            _barrier.SignalAndWait(); // all boards are at the exchange point

            var fault = _boardFault;
            if (fault != null) throw new InvalidOperationException("A board of the linked cabinet stopped.", fault);
            // Link work happens only here, on the calling thread, after every board has stopped,
            // as in the sequential driver.
            _cabinet.CarrySliceTraffic(slice);
            remaining -= slice;
            _cabinet.NoteParallelSlice(slice);
        }
    }

    private void RunBoard(Machine board)
    {
        while (true)
        {
            _barrier.SignalAndWait(); // begin slice or stop
            // The flag is checked right after the first barrier, which is where Dispose releases
            // the threads.
            if (_stopping) return;
            try { board.RunCycles(_sliceCycles); }
            catch (Exception ex) { Interlocked.CompareExchange(ref _boardFault, ex, null); }
            _barrier.SignalAndWait(); // deterministic link exchange happens now
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stopping = true;
        _barrier.SignalAndWait();
        // Waits at most five seconds for each thread.
        foreach (var thread in _threads) thread.Join(TimeSpan.FromSeconds(5));
        _barrier.Dispose();
    }
}
