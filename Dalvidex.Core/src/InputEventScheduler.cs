/*
 * Keeps input events in cycle order and hands them out as emulation reaches their cycles. Schedule
 * puts each event after every event with an earlier or equal cycle, and a running sequence number
 * keeps events with the same cycle in call order. ApplyDue then moves a cursor forward over the
 * events that are due. Applied events stay in the list behind the cursor, so saved state holds the
 * whole history plus the cursor and the sequence counter.
 */
using Dalvidex.Core.State;

namespace Dalvidex.Core;

public sealed class InputEventScheduler
{
    /// <summary>
    /// Sorted by cycle, then by sequence; entries before _nextEvent have already been applied.
    /// </summary>
    private readonly List<(ScheduledInputEvent Event, long Sequence)> _events = new();
    private int _nextEvent;
    private long _sequence;

    public IReadOnlyList<ScheduledInputEvent> Events => _events.Select(item => item.Event).ToArray();

    /// <summary>
    /// Cycle of the next unapplied event, or long.MaxValue when none remain.
    /// </summary>
    public long NextEventCycle => _nextEvent < _events.Count
        ? _events[_nextEvent].Event.Cycle
        : long.MaxValue;

    public void Schedule(ScheduledInputEvent inputEvent)
    {
        ArgumentNullException.ThrowIfNull(inputEvent);
        ArgumentOutOfRangeException.ThrowIfNegative(inputEvent.Cycle);

        var scheduled = (inputEvent, _sequence++);
        // The search starts at the cursor, so an event for a cycle already passed lands at the
        // cursor and is applied by the next ApplyDue. Example: with cycles 100 and 200 pending,
        // scheduling 150 goes between them, and scheduling 200 again goes after the existing 200
        // because its sequence is larger.
        var insertion = _nextEvent;
        while (insertion < _events.Count && Compare(_events[insertion], scheduled) <= 0)
            insertion++;
        _events.Insert(insertion, scheduled);
    }

    public int ApplyDue(long cycle, Action<string, bool> apply)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(cycle);
        ArgumentNullException.ThrowIfNull(apply);

        var applied = 0;
        // Due is inclusive: an event at cycle 500 is applied by ApplyDue(500). The cursor advances
        // before apply runs, so an event whose apply throws is not applied again.
        while (_nextEvent < _events.Count && _events[_nextEvent].Event.Cycle <= cycle)
        {
            var inputEvent = _events[_nextEvent++].Event;
            apply(inputEvent.Name, inputEvent.Down);
            applied++;
        }

        return applied;
    }

    private static int Compare(
        (ScheduledInputEvent Event, long Sequence) left,
        (ScheduledInputEvent Event, long Sequence) right)
    {
        var byCycle = left.Event.Cycle.CompareTo(right.Event.Cycle);
        return byCycle != 0 ? byCycle : left.Sequence.CompareTo(right.Sequence);
    }

    internal void SaveState(BinaryWriter writer)
    {
        StateSection.Write(writer, "INSC");
        writer.Write(_events.Count);
        foreach (var (inputEvent, sequence) in _events)
        {
            writer.Write(inputEvent.Cycle);
            writer.Write(inputEvent.Name);
            writer.Write(inputEvent.Down);
            writer.Write(sequence);
        }
        writer.Write(_nextEvent);
        // The counter is saved so that events scheduled after a restore still sort after restored
        // events with the same cycle.
        writer.Write(_sequence);
    }

    internal void RestoreState(BinaryReader reader)
    {
        StateSection.Expect(reader, "INSC");
        _events.Clear();
        var count = reader.ReadInt32();
        for (var i = 0; i < count; i++)
        {
            var cycle = reader.ReadInt64();
            var name = reader.ReadString();
            var down = reader.ReadBoolean();
            var sequence = reader.ReadInt64();
            _events.Add((new ScheduledInputEvent(cycle, name, down), sequence));
        }
        _nextEvent = reader.ReadInt32();
        _sequence = reader.ReadInt64();
        // The cursor may equal the count, which means every event was applied.
        if (_nextEvent < 0 || _nextEvent > _events.Count)
            throw new StateFormatException($"Machine state input schedule cursor {_nextEvent} is outside its {_events.Count} events.");
    }
}
