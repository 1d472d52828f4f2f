/*
 * Counts how often each lamp's lit state flips between consecutive snapshots, and ranks lamps by
 * their latest flip, then by flip count. Each Observe compares the incoming snapshot with a stored
 * copy of the previous one, updates counters for lamps that differ, then stores the new snapshot.
 * Top reads those counters, and Reset clears everything so the next snapshot becomes a fresh
 * baseline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvidex.Editing;

/// <summary>One lamp in the learn-ranked top list.</summary>
public sealed record LampLearnEntry(string Slug, int Hits);

/// <summary>Ranks lamps by how often they actually change while runtime state is read live.</summary>
public sealed class LampLearnRanking
{
    public const int DefaultTopCount = 8;

    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, bool>? _previous;
    private long _observations;

    /// <summary>Add one observation of the current lamp vector; the number of lamps that changed.</summary>
    public int Observe(IReadOnlyDictionary<string, bool> named)
    {
        _observations++;
        // The first snapshot after construction or Reset only sets the baseline, so it always
        // reports zero changes.
        if (_previous is null)
        {
            _previous = new Dictionary<string, bool>(named, StringComparer.OrdinalIgnoreCase);
            return 0;
        }

        var changed = 0;
        foreach (var (name, lit) in named)
        {
            // A lamp missing from the previous snapshot is skipped, so a newly appearing lamp
            // counts only from its next flip.
            if (!_previous.TryGetValue(name, out var before) || before == lit)
            {
                continue;
            }

            changed++;
            if (!_entries.TryGetValue(name, out var entry))
            {
                entry = new Entry(name);
                _entries[name] = entry;
            }

            entry.Hits++;
            // The observation number stamped here is what Top sorts on first, so one recent flip
            // outranks many older ones.
            entry.LastChange = _observations;
        }

        // A copy is stored so that later changes to the caller's dictionary cannot shift the
        // baseline.
        _previous = new Dictionary<string, bool>(named, StringComparer.OrdinalIgnoreCase);
        return changed;
    }

    /// <summary>The most active lamps, most recently and most often changed first.</summary>
    public IReadOnlyList<LampLearnEntry> Top(int count = DefaultTopCount) =>
        _entries.Values
            .OrderByDescending(entry => entry.LastChange)
            .ThenByDescending(entry => entry.Hits)
            .ThenBy(entry => entry.Slug, StringComparer.Ordinal)
            .Take(count)
            .Select(entry => new LampLearnEntry(entry.Slug, entry.Hits))
            .ToList();

    public void Reset()
    {
        _entries.Clear();
        _previous = null;
        _observations = 0;
    }

    private sealed class Entry(string slug)
    {
        public string Slug { get; } = slug;
        public int Hits { get; set; }
        public long LastChange { get; set; }
    }
}
