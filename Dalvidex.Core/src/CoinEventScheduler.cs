/*
 * Keeps coin events in cycle order and hands them out as emulation reaches their cycles, in the
 * same way InputEventScheduler does for inputs. Schedule puts each event after every event with an
 * earlier or equal cycle, and ApplyDue moves a cursor forward over the events that are due.
 * Applied events stay behind the cursor, so saved state holds the whole history plus the cursor
 * and the sequence counter.
 */
using Dalvidex.Core.State;

namespace Dalvidex.Core;

public sealed class CoinEventScheduler
{
    /// <summary>
    /// Sorted by cycle, then by sequence; entries before _nextEvent have already been applied.
    /// </summary>
    private readonly List<(ScheduledCoinEvent Event, long Sequence)> _events = new();
    private int _nextEvent;
    private long _sequence;

    /// <summary>
    /// Cycle of the next unapplied event, or long.MaxValue when none remain.
    /// </summary>
    public long NextEventCycle => _nextEvent < _events.Count
        ? _events[_nextEvent].Event.Cycle
        : long.MaxValue;

    public void Schedule(ScheduledCoinEvent coinEvent)
    {
        ArgumentNullException.ThrowIfNull(coinEvent);
        ArgumentOutOfRangeException.ThrowIfNegative(coinEvent.Cycle);

        var scheduled = (coinEvent, _sequence++);
        // As for inputs, an event for a cycle already passed lands at the cursor and is applied by
        // the next ApplyDue.
        var insertion = _nextEvent;
        while (insertion < _events.Count && Compare(_events[insertion], scheduled) <= 0)
            insertion++;
        _events.Insert(insertion, scheduled);
    }

    public int ApplyDue(long cycle, Action<byte> apply)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(cycle);
        ArgumentNullException.ThrowIfNull(apply);

        var applied = 0;
        // Due is inclusive, and the cursor advances before apply runs, so an event whose apply
        // throws is not applied again.
        while (_nextEvent < _events.Count && _events[_nextEvent].Event.Cycle <= cycle)
        {
            apply(_events[_nextEvent++].Event.Channel);
            applied++;
        }

        return applied;
    }

    private static int Compare(
        (ScheduledCoinEvent Event, long Sequence) left,
        (ScheduledCoinEvent Event, long Sequence) right)
    {
        var byCycle = left.Event.Cycle.CompareTo(right.Event.Cycle);
        return byCycle != 0 ? byCycle : left.Sequence.CompareTo(right.Sequence);
    }

    internal void SaveState(BinaryWriter writer)
    {
        StateSection.Write(writer, "COSC");
        writer.Write(_events.Count);
        foreach (var (coinEvent, sequence) in _events)
        {
            writer.Write(coinEvent.Cycle);
            writer.Write(coinEvent.Channel);
            writer.Write(sequence);
        }
        writer.Write(_nextEvent);
        writer.Write(_sequence);
    }

    internal void RestoreState(BinaryReader reader)
    {
        StateSection.Expect(reader, "COSC");
        _events.Clear();
        var count = reader.ReadInt32();
        for (var i = 0; i < count; i++)
        {
            var cycle = reader.ReadInt64();
            var channel = reader.ReadByte();
            var sequence = reader.ReadInt64();
            _events.Add((new ScheduledCoinEvent(cycle, channel), sequence));
        }
        _nextEvent = reader.ReadInt32();
        _sequence = reader.ReadInt64();
        if (_nextEvent < 0 || _nextEvent > _events.Count)
            throw new StateFormatException($"Machine state coin schedule cursor {_nextEvent} is outside its {_events.Count} events.");
    }
}
