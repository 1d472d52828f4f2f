/*
 * Holds an editable layout in two parts. Identity, canvas, ROM bindings and reel theme stay in an
 * immutable manifest record, and every such edit swaps in a `with` copy. Elements live in a
 * separate mutable list that is edited in place. ToManifest recombines the two, so element edits
 * show up in a manifest only when it is called, and ResetTo replaces both parts together. Lookups
 * by id compare ordinally and act on the first match. A full-canvas background counts as locked
 * unless it carries its own flag.
 */
using System;
using System.Collections.Generic;
using Dalvidex.Layout;

namespace Dalvidex.Editing;

/// <summary>
/// The editor's working copy of a layout: the manifest identity plus its draw-ordered element
/// list, edited in place and rebuilt into a manifest on demand.
///
/// Element ids are preserved through every mutation.
/// </summary>
public sealed class LayoutEditModel
{
    /// <summary>
    /// This record's own Elements go stale once the list below is edited; the list is the authority
    /// and is merged back only by ToManifest.
    /// </summary>
    private LayoutManifest _manifest;
    private readonly List<LayoutElement> _elements = new();

    public LayoutEditModel(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        _manifest = manifest;
        // Element references are copied into this list, so adding, removing or reordering here
        // never touches the passed manifest's collection.
        _elements.AddRange(manifest.Elements);
    }

    public string Id => _manifest.Id;
    public string Name => _manifest.Name;
    public double CanvasWidth => _manifest.CanvasWidth;
    public double CanvasHeight => _manifest.CanvasHeight;

    /// <summary>The elements, in draw order (back to front).</summary>
    public IReadOnlyList<LayoutElement> Elements => _elements;

    public IReadOnlyList<RomBinding> Roms => _manifest.Roms;

    public IReadOnlyDictionary<string, string> ReelTheme => _manifest.ReelTheme;

    /// <summary>The manifest as it stands now.</summary>
    public LayoutManifest ToManifest() => _manifest with { Elements = [.. _elements] };

    /// <summary>
    /// Replace the whole working copy. The canvas size and the ROM bindings are taken too, so a
    /// reset restores exactly what the manifest contained.
    /// </summary>
    public void ResetTo(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        _manifest = manifest;
        _elements.Clear();
        _elements.AddRange(manifest.Elements);
    }

    public void Rename(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        _manifest = _manifest with { Name = name };
    }

    /// <summary>Apply a plug-fitment override to ROM board <paramref name="board"/>.</summary>
    public void SetRomFitment(int board, PlugFitmentOverride? fitment)
    {
        _manifest = _manifest.WithBoardFitment(board, fitment);
    }

    /// <summary>The ReelTheme key's current asset path, or null when the layout carries no entry.</summary>
    public string? ReelThemePath(string themeKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(themeKey);
        // The lookup uses whatever comparer the manifest's dictionary has, and a dictionary stored
        // by SetReelTheme is case-insensitive.
        return _manifest.ReelTheme.TryGetValue(themeKey, out var path) ? path : null;
    }

    /// <summary>Set or clear (<paramref name="assetPath"/> null/blank) a ReelTheme asset.</summary>
    public void SetReelTheme(string themeKey, string? assetPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(themeKey);

        // A fresh case-insensitive copy is edited and swapped in, so manifests already returned by
        // ToManifest keep their old theme, and removal finds the key regardless of case.
        var theme = new Dictionary<string, string>(_manifest.ReelTheme, StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(assetPath))
        {
            theme.Remove(themeKey);
        }
        else
        {
            theme[themeKey] = assetPath;
        }

        _manifest = _manifest with { ReelTheme = theme };
    }

    /// <summary>
    /// Ids are compared ordinally, so "Reel1" and "reel1" are different elements; the first match
    /// wins and null means none.
    /// </summary>
    public LayoutElement? Find(string id) =>
        _elements.Find(element => string.Equals(element.Id, id, StringComparison.Ordinal));

    /// <summary>Index of the element with <paramref name="id"/>, or -1 when it is absent.</summary>
    public int IndexOf(string id) => _elements.FindIndex(element => string.Equals(element.Id, id, StringComparison.Ordinal));

    /// <summary>Replace the element carrying <see cref="LayoutElement.Id"/> in place — paint order kept.</summary>
    public void Replace(LayoutElement replacement)
    {
        ArgumentNullException.ThrowIfNull(replacement);

        // The slot is found by the replacement's own id, so this cannot change an element's Id; an
        // unknown id throws rather than appending.
        var index = IndexOf(replacement.Id);
        if (index < 0)
        {
            throw new InvalidOperationException($"The layout carries no element '{replacement.Id}' to replace.");
        }

        _elements[index] = replacement;
    }

    /// <summary>Apply new canvas bounds to the element with <paramref name="id"/>, in place.</summary>
    public void SetBounds(string id, ElementBounds bounds)
    {
        var index = IndexOf(id);
        if (index < 0)
        {
            throw new InvalidOperationException($"The layout carries no element '{id}' to place.");
        }

        _elements[index] = bounds.ApplyTo(_elements[index]);
    }

    /// <summary>Insert an element at <paramref name="index"/> in draw order (clamped into the list).</summary>
    public void Insert(int index, LayoutElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Out-of-range indexes are clamped rather than rejected: -3 inserts at the back (index 0),
        // and 99 in a five-element list appends at 5. Ids are not checked for duplicates.
        _elements.Insert(Math.Clamp(index, 0, _elements.Count), element);
    }

    /// <summary>
    /// Appending puts the element in front of everything else in draw order.
    /// </summary>
    public void Add(LayoutElement element) => Insert(_elements.Count, element);

    /// <summary>Insert an element at <paramref name="index"/> in draw order, as <see cref="Insert"/> does.</summary>
    public void Add(LayoutElement element, int index) => Insert(index, element);

    /// <summary>
    /// The history that records the edits this model commits itself; set by
    /// <see cref="EditActionStack.ResetToCurrent"/>, null until then.
    /// </summary>
    internal EditActionStack? History { get; set; }

    /// <summary>
    /// Put <paramref name="changed"/> in place of the element with its id, as an edit made by
    /// <paramref name="owner"/>, and record it as one undoable step.
    /// </summary>
    public void Commit(object owner, LayoutElement changed)
    {
        ArgumentNullException.ThrowIfNull(changed);
        var before = Find(changed.Id);
        // Replace refuses an id the layout lacks, so a step is only recorded for an element found.
        Replace(changed);
        History?.Push(new ElementReplaceAction(this, [(before!, changed)]));
    }

    /// <summary>
    /// Run <paramref name="change"/> (any edits of this model) as one edit made by
    /// <paramref name="owner"/> under <paramref name="label"/>, recorded as a single undoable step
    /// that restores the whole layout as it was before.
    /// </summary>
    public void ModifyAs(object owner, string? label, Action change)
    {
        ArgumentNullException.ThrowIfNull(change);
        var before = ToManifest();
        change();
        History?.Push(new ManifestReplaceAction(this, before, ToManifest()));
    }

    /// <summary>Remove the element with <paramref name="id"/>; false when it is not in the layout.</summary>
    public bool Remove(string id)
    {
        var index = IndexOf(id);
        if (index < 0)
        {
            return false;
        }

        _elements.RemoveAt(index);
        return true;
    }

    /// <summary>
    /// Apply a full paint order — the ids listed back to front. It has to name the elements
    /// already here.
    /// </summary>
    public void Reorder(IReadOnlyList<string> order)
    {
        ArgumentNullException.ThrowIfNull(order);

        // Every check runs and every id is resolved into a separate list before the field is
        // touched, so a rejected order leaves the elements unchanged.
        if (order.Count != _elements.Count)
        {
            throw new ArgumentException("A paint order has to name every element exactly once.", nameof(order));
        }

        var remaining = new List<LayoutElement>(_elements.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in order)
        {
            if (!seen.Add(id))
            {
                throw new ArgumentException("A paint order has to name every element exactly once.", nameof(order));
            }
            var element = Find(id)
                ?? throw new ArgumentException($"The paint order names '{id}', which is not in this layout.", nameof(order));
            remaining.Add(element);
        }

        _elements.Clear();
        _elements.AddRange(remaining);
    }

    /// <summary>
    /// Whether an element is locked: an explicit <see cref="LayoutElement.Locked"/> flag, or, for
    /// an element without the flag, whether it is a background covering the whole canvas.
    /// </summary>
    public bool IsLocked(LayoutElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // An explicit flag always wins, and only a null flag falls back to the backdrop test, so a
        // full-canvas background flagged false stays unlocked.
        return element.Locked ?? IsBackdrop(element);
    }

    /// <summary>
    /// The element with its lock set: a background carries an explicit <c>true</c>/<c>false</c>,
    /// any other element carries <c>true</c> or no flag at all.
    /// </summary>
    public LayoutElement WithLock(LayoutElement element, bool locked)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Unlocking a button stores null, which for a non-background means unlocked. A background
        // gets an explicit false, because null would bring back the locked-backdrop default.
        return element is BackgroundElement ? element with { Locked = locked } : element with { Locked = locked ? true : null };
    }

    /// <summary>
    /// Allows half a pixel of slack: on a 1000×800 canvas, a background at (0.4, 0) sized 999.6×800
    /// counts, and one at (1, 0) does not.
    /// </summary>
    private bool IsBackdrop(LayoutElement element) =>
        element is BackgroundElement
        && element.X <= 0.5 && element.Y <= 0.5
        && element.Width >= CanvasWidth - 0.5
        && element.Height >= CanvasHeight - 0.5;
}
