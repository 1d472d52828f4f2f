/*
 * Stores complete MachineState bytes as frames, newest first, in a linked list bounded both by
 * frame count and by total bytes, evicting the oldest first. Restoring a frame applies its state
 * and then discards every newer frame, so that frame becomes the newest and history continues from
 * it. Ids increase from 1 and are not reset by Clear, so an id never refers to two different
 * frames.
 */
namespace Dalvidex.Core.State;

/// <summary>A bounded history of emulated-machine states, newest first, that a machine can be rewound to.</summary>
public sealed class GameRewindBuffer
{
    public const int DefaultCapacity = 20;
    public const int DefaultMaximumBytes = 32 * 1024 * 1024;

    private readonly LinkedList<GameRewindFrame> _frames = new();
    private readonly int _capacity;
    private readonly int _maximumBytes;
    /// <summary>
    /// Running sum of Payload.Length over retained frames, kept in step by Capture and both removal
    /// helpers.
    /// </summary>
    private int _retainedBytes;
    private long _nextId;

    public GameRewindBuffer(int capacity = DefaultCapacity, int maximumBytes = DefaultMaximumBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumBytes);
        _capacity = capacity;
        _maximumBytes = maximumBytes;
    }

    public int Count => _frames.Count;
    /// <summary>
    /// A copy, so later captures or restores do not alter a list already returned.
    /// </summary>
    public IReadOnlyList<GameRewindFrame> FramesNewestFirst => [.. _frames];

    public GameRewindFrame? Capture(
        Machine machine,
        int gameNumber,
        DateTimeOffset capturedAt,
        int creditPence,
        int bankPence)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(gameNumber);
        using MemoryStream stream = new();
        MachineState.Save(machine, stream);
        // A single state larger than the whole byte budget is refused with null, and no frame is
        // evicted.
        if (stream.Length > _maximumBytes)
        {
            return null;
        }

        byte[] state = stream.ToArray();
        // For example, with a 32 MiB budget, 30 MiB retained and a 4 MiB state, the oldest frames
        // go until at most 28 MiB remains. The loop ends because the state alone fits an empty
        // buffer.
        while (_frames.Count >= _capacity || _retainedBytes + state.Length > _maximumBytes)
        {
            RemoveOldest();
        }

        GameRewindFrame frame = new(++_nextId, gameNumber, capturedAt, creditPence, bankPence, state);
        _frames.AddFirst(frame);
        _retainedBytes += state.Length;
        return frame;
    }

    public GameRewindFrame Restore(Machine machine, long id)
    {
        ArgumentNullException.ThrowIfNull(machine);
        LinkedListNode<GameRewindFrame>? node = Find(id);
        if (node is null)
        {
            throw new ArgumentOutOfRangeException(nameof(id), "That rewind frame is no longer retained.");
        }

        using MemoryStream stream = new(node.Value.Payload, writable: false);
        // The machine is restored before any frame is pruned, so a throwing restore removes
        // nothing.
        MachineState.Restore(machine, stream);
        DropNewerThan(node);
        return node.Value;
    }

    /// <summary>
    /// Hands back a retained frame for the caller to restore, dropping every newer frame as Restore
    /// does, so that frame becomes the newest; null when the frame is no longer retained.
    /// </summary>
    public GameRewindFrame? Take(long id)
    {
        LinkedListNode<GameRewindFrame>? node = Find(id);
        if (node is not null)
        {
            DropNewerThan(node);
        }

        return node?.Value;
    }

    private LinkedListNode<GameRewindFrame>? Find(long id)
    {
        LinkedListNode<GameRewindFrame>? node = _frames.First;
        while (node is not null && node.Value.Id != id)
        {
            node = node.Next;
        }

        return node;
    }

    /// <summary>
    /// Drops only frames newer than the target; the target stays, so it can be restored again.
    /// </summary>
    private void DropNewerThan(LinkedListNode<GameRewindFrame> node)
    {
        while (!ReferenceEquals(_frames.First, node))
        {
            RemoveNewest();
        }
    }

    public void Clear()
    {
        _frames.Clear();
        _retainedBytes = 0;
    }

    private void RemoveNewest()
    {
        GameRewindFrame? removed = _frames.First?.Value;
        if (removed is null)
        {
            return;
        }

        _retainedBytes -= removed.Payload.Length;
        _frames.RemoveFirst();
    }

    private void RemoveOldest()
    {
        GameRewindFrame? removed = _frames.Last?.Value;
        if (removed is null)
        {
            return;
        }

        _retainedBytes -= removed.Payload.Length;
        _frames.RemoveLast();
    }
}

/// <summary>
/// Metadata recorded by the caller at capture, with Payload holding the exact bytes MachineState.Save
/// produced.
/// </summary>
public sealed class GameRewindFrame
{
    internal GameRewindFrame(
        long id,
        int gameNumber,
        DateTimeOffset capturedAt,
        int creditPence,
        int bankPence,
        byte[] state)
    {
        Id = id;
        GameNumber = gameNumber;
        CapturedAt = capturedAt;
        CreditPence = creditPence;
        BankPence = bankPence;
        Payload = state;
    }

    public long Id { get; }
    public int GameNumber { get; }
    public DateTimeOffset CapturedAt { get; }
    public int CreditPence { get; }
    public int BankPence { get; }
    public byte[] Payload { get; }
}
