/*
 * A capped diagnostic log. It keeps the first entries added after a Clear and a ring of the latest
 * ones, and drops what falls between them. The one-argument form keeps only the latest entries.
 * TotalCount counts every Add since the last Clear, dropped entries included, and Snapshot returns
 * a copy in the order the entries were added.
 */
namespace Dalvidex.Core;

public sealed class BoundedHistory<T>
{
    private readonly int _firstCapacity;
    private readonly List<T> _first = new();
    /// <summary>
    /// Ring of the latest entries that did not go into _first; _recentStart is its oldest slot once
    /// it is full.
    /// </summary>
    private readonly T[] _recent;
    private int _recentStart;
    private int _recentCount;

    public BoundedHistory(int capacity)
        : this(0, capacity)
    {
    }

    public BoundedHistory(int firstCapacity, int recentCapacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(firstCapacity);
        ArgumentOutOfRangeException.ThrowIfNegative(recentCapacity);
        _firstCapacity = firstCapacity;
        _recent = new T[recentCapacity];
    }

    public long TotalCount { get; private set; }

    public void Add(T item)
    {
        TotalCount++;
        if (_first.Count < _firstCapacity)
        {
            _first.Add(item);
            return;
        }

        if (_recent.Length == 0)
            return;
        if (_recentCount < _recent.Length)
        {
            _recent[(_recentStart + _recentCount++) % _recent.Length] = item;
            return;
        }

        _recent[_recentStart] = item;
        _recentStart = (_recentStart + 1) % _recent.Length;
    }

    public void Clear()
    {
        _first.Clear();
        Array.Clear(_recent);
        _recentStart = 0;
        _recentCount = 0;
        TotalCount = 0;
    }

    public IReadOnlyList<T> Snapshot()
    {
        var items = new T[_first.Count + _recentCount];
        _first.CopyTo(items);
        for (var i = 0; i < _recentCount; i++)
            items[_first.Count + i] = _recent[(_recentStart + i) % _recent.Length];
        return items;
    }
}
