/*
 * Handles the format painter, grid snapping and grid lines, session-only element groups with their
 * outlines, and alignment guides for the editor. Format painting follows one of two paths. With no
 * active style, _formatPainter edits the neutral model and an ElementReplaceAction records before
 * and after pairs. With an active style, the painter works on the style's resolved copies,
 * CabinetSkinVisuals.ApplyEdit folds each result into a manifest, and the model is reset to that
 * manifest and recorded as one ManifestReplaceAction. Groups are ordinal sets of element ids in
 * _groups, pruned against the model before use, while grid lines, outlines and guides are overlay
 * children kept in lists so each redraw can remove or reuse them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Dalvidex.WinUI.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>Where a drag lands: on the 8 unit grid while Snap to grid is on, else exactly where
    /// it was put.</summary>
    private ElementBounds GridSnapPosition(ElementBounds bounds)
        => _snapToGrid ? GridSnap.SnapPosition(bounds, GridSnap.DefaultStep) : bounds;

    /// <summary>
    /// Same rule as GridSnapPosition but through GridSnap.SnapBox at the same DefaultStep; with
    /// snapping off the bounds come back unchanged.
    /// </summary>
    private ElementBounds GridSnapBox(ElementBounds bounds)
        => _snapToGrid ? GridSnap.SnapBox(bounds, GridSnap.DefaultStep) : bounds;

    /// <summary>
    /// Paints the copied format onto one clicked target. While a style is active the click goes to
    /// PaintSkinFormat instead, so this path only edits the neutral model.
    /// </summary>
    private void PaintFormat(string targetId)
    {
        LayoutEditModel model = _editModel;
        // With no edit model there is nothing to paint, so the painter is disarmed and the click
        // ends.
        if (model == null) { DisarmFormatPainter(false); return; }
        if (_activeSkinId is Guid activeSkin) { PaintSkinFormat(model, activeSkin, targetId); return; }
        // Apply reports an outcome and hands back the target's state before painting; its second
        // out value is not used here.
        FormatPaintOutcome outcome = _formatPainter.Apply(model, targetId, out var before, out var _);
        switch (outcome)
        {
            case FormatPaintOutcome.Applied:
                // Reanchoring runs before the after state is read, so the undo record holds the
                // element as the gesture finally left it.
                ReanchorAfterGesture([targetId]);
                var after = model.Find(targetId);
                // If either snapshot is missing, no undo entry is pushed and nothing is refreshed;
                // the switch simply ends.
                if (before != null && after != null)
                {
                    _undo.Push(new ElementReplaceAction(model, new[] { (before, after) }));
                    MarkDirty();
                    RenderWorkingLayout();
                    RebuildElementList();
                    UpdateEditMenuState();
                    RefreshPropertyDockValues();
                    // The painter stays armed after a successful paint, so the user can keep
                    // clicking more targets of the same kind.
                    SetStatus(
                        $"Painted {FormatKind(after)} style and size. Click another {FormatKind(after)}; Escape cancels.");
                    return;
                }
                break;
            case FormatPaintOutcome.SourceMissing:
                // A vanished source cannot be recovered, so the painter is disarmed; a vanished
                // target below only needs another click, so the painter stays armed.
                DisarmFormatPainter(false); SetStatus("The copied format source no longer exists. Format painter cancelled."); return;
            case FormatPaintOutcome.TargetMissing:
                SetStatus("That element no longer exists. Choose another format target."); return;
            case FormatPaintOutcome.SourceClicked:
                SetStatus("Choose another element of the same type to paint."); return;
            case FormatPaintOutcome.TypeMismatch:
                // Both elements are looked up again only to name their kinds; if either is gone, a
                // generic hint is shown instead.
                var source = model.Find(_formatPainter.SourceId ?? string.Empty);
                var target = model.Find(targetId);
                SetStatus(source == null || target == null
                    ? "Choose another element of the copied type to paint."
                    : $"A {FormatKind(source)} format only applies to another {FormatKind(source)}, not a {FormatKind(target)}.");
                return;
            case FormatPaintOutcome.NotArmed:
                // NotArmed only brings the cursor and mode text back in line with an unarmed
                // painter.
                UpdateFormatPainterChrome();
                break;
            default:
                return;
        }
    }

    private void OnMenuEditPasteFormat(object sender, RoutedEventArgs e) => PasteFormatToSelection();

    /// <summary>
    /// Paints the copied format onto every selected element. Edit Mode, a model, an armed painter
    /// and a non-empty selection are checked in that order, so the status names the first missing
    /// step.
    /// </summary>
    private void PasteFormatToSelection()
    {
        if (!_editMode || _editModel is not { } model) return;
        if (!_formatPainter.IsArmed)
        {
            SetStatus("Copy a format first: select an element and choose Copy Format.");
            return;
        }
        if (_selected.Count == 0) { SetStatus("Select the elements to paint, then Paste Format."); return; }
        if (_activeSkinId is Guid activeSkin) { PasteSkinFormatToSelection(model, activeSkin); return; }
        FormatPaintOutcome outcome =
            _formatPainter.ApplyToSelection(model, _selected.ToArray(), out var changed, out var unlikeCount);
        switch (outcome)
        {
            case FormatPaintOutcome.Applied:
                ReanchorAfterGesture(changed.Select(pair => pair.After.Id).ToArray());
                // Each after state is read back from the model after reanchoring rather than taken
                // from the pair, and pairs whose element has gone are dropped, so undo restores
                // the before states over what the gesture left.
                var undoChanges = changed
                    .Select(pair => (pair.Before, After: model.Find(pair.Before.Id)!))
                    .Where(pair => pair.After != null).ToArray();
                _undo.Push(new ElementReplaceAction(model, undoChanges));
                MarkDirty();
                RenderWorkingLayout();
                RebuildElementList();
                UpdateEditMenuState();
                RefreshPropertyDockValues();
                // The summary takes its kind from the first changed element; three painted with
                // two skipped reads "Painted 3 <kind>s. Skipped 2 of another type."
                SetStatus(PasteFormatSummary(changed[0].After, changed.Count, unlikeCount));
                return;
            case FormatPaintOutcome.SourceMissing:
                DisarmFormatPainter(false); SetStatus("The copied format source no longer exists. Format painter cancelled."); return;
            case FormatPaintOutcome.SourceClicked:
                SetStatus("The selection is only the copied element. Select others to paint."); return;
            case FormatPaintOutcome.TypeMismatch:
                var source = model.Find(_formatPainter.SourceId ?? string.Empty);
                SetStatus(source == null
                    ? "Nothing in the selection matches the copied type."
                    : "Nothing in the selection is a " + FormatKind(source) + ", so nothing was painted.");
                return;
            default:
                // Every outcome not listed above ends in this one generic hint.
                SetStatus("Nothing in the selection can take the copied format."); return;
        }
    }

    /// <summary>
    /// The style-aware paste. Each target is painted against the active style's resolved copies,
    /// and all edits collect in one working manifest, so the whole paste becomes a single undo
    /// step.
    /// </summary>
    private void PasteSkinFormatToSelection(LayoutEditModel model, Guid skinId)
    {
        if (_formatPainter.SourceId is not string sourceId) return;
        LayoutElement source = model.Find(sourceId);
        if (source is null)
        {
            DisarmFormatPainter(false);
            SetStatus("The copied format source no longer exists. Format painter cancelled.");
            return;
        }
        LayoutElement sourceSkin = ResolveActiveElement(source);
        // originalManifest stays untouched for the undo record, while workingManifest gains one
        // ApplyEdit per painted target.
        LayoutManifest originalManifest = model.ToManifest();
        LayoutManifest workingManifest = originalManifest;
        var changed = new List<string>();
        int unlikeCount = 0;
        LayoutElement painted = null;
        foreach (string targetId in _selected)
        {
            // The source itself is skipped by ordinal id comparison, and ids no longer in the
            // model are skipped without counting as another type.
            if (string.Equals(sourceId, targetId, StringComparison.Ordinal)) continue;
            LayoutElement target = model.Find(targetId);
            if (target is null) continue;
            LayoutElement targetSkin = ResolveActiveElement(target);
            // Types are compared on the resolved copies, so the check follows what the style
            // shows; each mismatch adds one to the skipped count.
            if (sourceSkin.GetType() != targetSkin.GetType()) { unlikeCount++; continue; }
            LayoutElement skinned = FormatPainter.Apply(sourceSkin, targetSkin);
            workingManifest = CabinetSkinVisuals.ApplyEdit(workingManifest, skinId, skinned);
            changed.Add(targetId);
            // painted keeps the last skinned element, and it is used only to name the kind in the
            // status.
            painted = skinned;
        }
        // When nothing was painted the model is left alone, and unlikeCount decides which hint
        // explains why.
        if (changed.Count == 0 || painted is null)
        {
            SetStatus(unlikeCount > 0
                ? "Nothing in the selection is a " + FormatKind(sourceSkin) + ", so nothing was painted."
                : "The selection is only the copied element. Select others to paint.");
            return;
        }
        // The model is reset before reanchoring, and the after manifest is read only afterwards,
        // so undo captures the reanchored result.
        model.ResetTo(workingManifest);
        ReanchorAfterGesture(changed);
        LayoutManifest afterManifest = model.ToManifest();
        _undo.Push(new ManifestReplaceAction(model, originalManifest, afterManifest));
        MarkDirty();
        RenderWorkingLayout();
        RebuildElementList();
        UpdateEditMenuState();
        RefreshPropertyDockValues();
        SetStatus(PasteFormatSummary(painted, changed.Count, unlikeCount) + " In " + ActiveStyleName + ".");
    }

    /// <summary>The status line after a paste: how many elements were painted, and how many of another
    /// type were skipped.</summary>
    private static string PasteFormatSummary(LayoutElement painted, int count, int unlikeCount)
    {
        string kind = FormatKind(painted);
        // One element gives the singular; count 4 with unlikeCount 1 gives "Painted 4 <kind>s.
        // Skipped 1 of another type.", and with unlikeCount 0 the second sentence is dropped.
        string result = count == 1 ? $"Painted 1 {kind}." : $"Painted {count} {kind}s.";
        return unlikeCount == 0 ? result : $"{result} Skipped {unlikeCount} of another type.";
    }

    /// <summary>
    /// The single-click form of the style-aware paint. A missing source disarms the painter, while
    /// a missing target or a click on the source only sets a hint and leaves it armed.
    /// </summary>
    private void PaintSkinFormat(LayoutEditModel model, Guid skinId, string targetId)
    {
        if (_formatPainter.SourceId is not string sourceId) return;
        LayoutElement source = model.Find(sourceId);
        if (source is null)
        {
            DisarmFormatPainter(false);
            SetStatus("The copied format source no longer exists. Format painter cancelled.");
            return;
        }
        LayoutElement target = model.Find(targetId);
        if (target is null) { SetStatus("That element no longer exists. Choose another format target."); return; }
        if (sourceId == targetId) { SetStatus("Choose another element of the same type to paint."); return; }
        // Compare and paint against the active style's own copies, not the neutral model.
        LayoutElement sourceSkin = ResolveActiveElement(source);
        LayoutElement targetSkin = ResolveActiveElement(target);
        if (sourceSkin.GetType() != targetSkin.GetType())
        {
            SetStatus($"A {FormatKind(sourceSkin)} format only applies to another {FormatKind(sourceSkin)}, " +
                      $"not a {FormatKind(targetSkin)}.");
            return;
        }
        // The manifest is captured before the edit, so undo restores the whole earlier state,
        // including the style's overrides.
        LayoutManifest originalManifest = model.ToManifest();
        LayoutElement skinned = FormatPainter.Apply(sourceSkin, targetSkin);
        LayoutManifest workingManifest = CabinetSkinVisuals.ApplyEdit(originalManifest, skinId, skinned);
        model.ResetTo(workingManifest);
        ReanchorAfterGesture([targetId]);
        // The manifest is read again after reanchoring, so the undo's after state matches what the
        // model now holds.
        workingManifest = model.ToManifest();
        _undo.Push(new ManifestReplaceAction(model, originalManifest, workingManifest));
        MarkDirty();
        RenderWorkingLayout();
        RebuildElementList();
        UpdateEditMenuState();
        RefreshPropertyDockValues();
        SetStatus(
            $"Painted {FormatKind(skinned)} style and size in {ActiveStyleName}. " +
            $"Click another {FormatKind(skinned)}; Escape cancels.");
    }

    /// <summary>
    /// A click on empty canvas paints nothing. It only checks that the copied source still exists,
    /// disarming the painter if not, and otherwise keeps it armed with a hint naming the source's
    /// kind.
    /// </summary>
    private void PaintFormatOnEmptyCanvas()
    {
        if (_formatPainter.SourceId is not string sourceId || _editModel?.Find(sourceId) is not { } source)
        {
            DisarmFormatPainter(false);
            SetStatus("The copied format source no longer exists. Format painter cancelled.");
            return;
        }
        SetStatus(
            $"There is no element there. Click another {FormatKind(source)}; Escape cancels.");
    }

    private void UpdateFormatPainterChrome()
    {
        // The cross cursor and the painter mode text need both Edit Mode and an armed painter;
        // outside Edit Mode the mode text is blank.
        if (_editMode && _formatPainter.IsArmed)
        {
            Cabinet.EditorLayer.SetCursor(InputSystemCursorShape.Cross);
            ModeText.Text = "EDIT MODE - FORMAT PAINTER";
        }
        else
        {
            Cabinet.EditorLayer.ClearCursor();
            ModeText.Text = _editMode ? "EDIT MODE" : string.Empty;
        }
    }

    private static string FormatKind(LayoutElement element)
        => ElementDescription.Kind(element).ToLowerInvariant();

    /// <summary>Turns the grid on or off as a whole.</summary>
    private void OnSnapToGridToggled(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so comparing with true treats an indeterminate state as
        // off.
        _snapToGrid = SnapToGridToggle.IsChecked == true;
        _settings.SnapToGrid = _snapToGrid;
        SaveSettings();
        // DrawGrid runs on both settings, adding lines when the grid is turned on and removing
        // them when it is turned off.
        DrawGrid();
        SetStatus(_snapToGrid
            ? "A drag will land on the 8 unit grid. The arrow keys still " +
              "move by one unit, for placing something exactly."
            : "The grid is off; a drag will land where you put it.");
    }

    // --- The grid lines. ---------------------------------------------------
    //
    // Two geometry groups in the editor overlay: the major lines drawn over the minors.

    /// <summary>Forgets the grid lines, leaving the overlay's children as they are.</summary>
    private void ResetGridLines()
    {
        // After this, DrawGrid no longer knows the earlier lines, so it will not remove them from
        // the overlay.
        _gridLines.Clear();
    }

    private void DrawGrid()
    {
        // Old lines are removed first, so repeated calls never stack copies; this also runs when
        // the grid is off, which is how turning it off clears the lines.
        foreach (Path line in _gridLines)
            Cabinet.EditorLayer.Children.Remove(line);
        _gridLines.Clear();

        if (!_snapToGrid || !_editMode || _editModel == null) return;

        double grid = GridSnap.DefaultStep;
        double width = _editModel.CanvasWidth;
        double height = _editModel.CanvasHeight;
        // A step of zero would make the loops below never end, and a canvas with no width or
        // height has nothing to rule.
        if (grid <= 0 || width <= 0 || height <= 0) return;

        var minor = new GeometryGroup();
        var major = new GeometryGroup();
        var rulings = new GridRulings { minor = minor, major = major };
        // Both local functions pass the one rulings value by reference, so Ruler and Chrome share
        // the same minor and major groups.
        void AddGridLine(int index, Geometry line) => Ruler(index, line, ref rulings);
        void FinishGridLines(GeometryGroup lines, Color colour) => Chrome(lines, colour, ref rulings);
        // The <= test keeps the line on the far edge: an 800 wide canvas with step 8 gets 101
        // vertical lines, from x = 0 to x = 800.
        for (int i = 0; i * grid <= width; i++)
        {
            double x = i * grid;
            AddGridLine(i, new LineGeometry { StartPoint = new Windows.Foundation.Point(x, 0), EndPoint = new Windows.Foundation.Point(x, height) });
        }
        // The index restarts at 0, so horizontal lines are counted from the top edge just as
        // vertical ones are counted from the left.
        for (int i = 0; i * grid <= height; i++)
        {
            double y = i * grid;
            AddGridLine(i, new LineGeometry { StartPoint = new Windows.Foundation.Point(0, y), EndPoint = new Windows.Foundation.Point(width, y) });
        }
        FinishGridLines(minor, GridColour);
        FinishGridLines(major, GridMajorColour);
    }

    // --- Grouping. ---------------------------------------------------------

    /// <summary>Puts the selection into a group: any selected element already in a group brings that
    /// whole group in as well, and every group it (transitively) overlaps merges with it — two groups
    /// with a member in common are one group. Nothing in the model changes: grouping is for this
    /// session.</summary>
    private void GroupSelection()
    {
        // A group of one element would mean nothing, so at least two must be selected.
        if (_editModel == null || _selected.Count < 2)
        {
            SetStatus("Select at least two elements to group them.");
            return;
        }

        var members = new HashSet<string>(_selected, StringComparer.Ordinal);
        // RemoveAll repeats until a pass merges nothing, because a merge can make the set overlap
        // a group checked earlier. With selection {a,b} and groups [{c,d},{b,c}], the first pass
        // merges only {b,c}, and the second pass then merges {c,d}.
        while (_groups.RemoveAll(group =>
                   { if (!group.Overlaps(members)) return false; members.UnionWith(group); return true; }) > 0) { }
        _groups.Add(members);
        _selected.Clear();
        // The selection becomes every member of the merged group, so the whole group shows as
        // selected.
        _selected.AddRange(members);
        OnSelectionChanged(true);
        SetStatus("Grouped " + Describe(members.Count) + ". Grouping is not saved with the layout.");
    }

    /// <summary>Takes every selected element out of its group. Like grouping, not saved.</summary>
    private void UngroupSelection()
    {
        // Any group sharing a selected element is removed whole, so its unselected members are
        // ungrouped as well.
        int removed = _groups.RemoveAll(group => group.Overlaps(_selected));
        if (removed == 0)
        {
            SetStatus("Nothing in the selection is grouped.");
            return;
        }
        OnSelectionChanged(true);
        SetStatus(removed == 1 ? "Ungrouped." : $"Ungrouped {removed} groups.");
    }

    /// <summary>The group <paramref name="id"/> belongs to, or null.</summary>
    private HashSet<string> GroupOf(string id)
        => _groups.FirstOrDefault(group => group.Contains(id));

    /// <summary>Widens <paramref name="chosen"/> with the whole of every group any of its members
    /// belongs to, so a chosen element moves with its group. Returns false when nothing was added.</summary>
    private bool ExpandSelectionToGroups(List<string> chosen)
    {
        // Pruning first keeps deleted ids from being added back into the chosen list.
        PruneGroups();
        if (_groups.Count == 0 || chosen.Count == 0) return false;

        bool expanded = false;
        foreach (HashSet<string> group in _groups)
        {
            // One pass is enough, because GroupSelection merges any groups that share a member and
            // pruning only removes ids, so the groups stay disjoint.
            if (!group.Overlaps(chosen)) continue;
            foreach (string id in group)
                if (!chosen.Contains(id))
                {
                    chosen.Add(id);
                    expanded = true;
                }
        }
        return expanded;
    }

    /// <summary>When the selection is exactly one whole group, that group; otherwise null.</summary>
    private HashSet<string> SelectedWholeGroup()
    {
        if (_selected.Count < 2) return null;
        HashSet<string> group = GroupOf(_selected[0]);
        // The group of the first selected id must match the selection exactly; the count test is a
        // cheap rejection before SetEquals.
        return group != null && group.Count == _selected.Count && group.SetEquals(_selected) ? group : null;
    }

    /// <summary>Forgets group members that no longer exist in the model, and groups left with fewer
    /// than two members.</summary>
    private void PruneGroups()
    {
        if (_groups.Count == 0) return;
        foreach (HashSet<string> group in _groups)
            group.RemoveWhere(id => _editModel?.Find(id) == null);
        // A group left with one member has nothing to move with, so it is forgotten.
        _groups.RemoveAll(group => group.Count < 2);
    }

    /// <summary>Forgets all groups.</summary>
    private void ClearGroups() => _groups.Clear();

    // --- The group outlines. -----------------------------------------------

    /// <summary>Forgets the group outlines, leaving the overlay's children as they are.</summary>
    private void ResetGroupOutlines()
    {
        _groupOutlines.Clear();
    }

    /// <summary>Draws one dashed outline per group that has a selected member: the group's bounding
    /// box.</summary>
    private void DrawGroupOutlines()
    {
        // Outlines are removed and rebuilt on every call, and none are drawn outside Edit Mode.
        foreach (Rectangle outline in _groupOutlines)
            Cabinet.EditorLayer.Children.Remove(outline);
        _groupOutlines.Clear();
        if (_editModel == null || !_editMode) return;

        PruneGroups();
        foreach (HashSet<string> group in _groups)
        {
            if (!group.Overlaps(_selected)) continue;
            if (GroupBounds(group) is not ElementBounds box) continue;
            // Negative sizes are clamped to zero before they reach Rectangle.
            var rect = new Rectangle { Width = System.Math.Max(0, box.Width), Height = System.Math.Max(0, box.Height) };
            rect.Stroke = new SolidColorBrush(GroupOutlineColour);
            rect.StrokeThickness = EditorChromeScale;
            // The dash pattern is measured in multiples of the stroke thickness, so it scales with
            // the chrome; hit testing is off so clicks reach the elements below.
            rect.StrokeDashArray = new DoubleCollection { 4, 3 };
            rect.IsHitTestVisible = false;
            Canvas.SetLeft(rect, box.X);
            Canvas.SetTop(rect, box.Y);
            Canvas.SetZIndex(rect, OverlayFurnitureZIndex);
            Cabinet.EditorLayer.Children.Add(rect);
            _groupOutlines.Add(rect);
        }
    }

    /// <summary>The bounding box of a group's members still in the model, or null.</summary>
    private ElementBounds? GroupBounds(IEnumerable<string> group)
    {
        // The extreme starting values let the first member set all four edges. Members at (10,20)
        // sized 30x40 and at (50,0) sized 10x10 give a box at (10,0) sized 50x60.
        double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
        bool any = false;
        foreach (string id in group)
        {
            LayoutElement element = _editModel?.Find(id);
            if (element == null) continue;
            any = true;
            left = System.Math.Min(left, element.X);
            top = System.Math.Min(top, element.Y);
            right = System.Math.Max(right, element.X + element.Width);
            bottom = System.Math.Max(bottom, element.Y + element.Height);
        }
        // any stays false when no member is in the model, which gives null instead of an inverted
        // box.
        return any ? new ElementBounds(left, top, right - left, bottom - top) : null;
    }

    private void OnMenuArrangeGroup(object sender, RoutedEventArgs e) => GroupSelection();

    private void OnMenuArrangeUngroup(object sender, RoutedEventArgs e) => UngroupSelection();

    /// <summary>Turns the guides on or off as a whole.</summary>
    private void OnSnapToGuidesToggled(object sender, RoutedEventArgs e)
    {
        _snapToGuides = SnapToGuidesToggle.IsChecked == true;
        _settings.SnapToGuides = _snapToGuides;
        SaveSettings();
        // Nothing is redrawn here, because the guides show whether or not snapping to them is on.
        SetStatus(_snapToGuides
            ? "A drag will snap onto the alignment guides."
            : "A drag will land exactly where you put it; the guides still show.");
    }

    /// <summary>Draws the two guide lines through a drag's snap targets — up and down, left and right —
    /// and clears whatever is left over from the last one by hiding it, so a drag reuses the lines
    /// it already has. A null coordinate draws no line on that axis.</summary>
    private void DrawGuides(double? verticalX, double? horizontalY)
    {
        if (_editModel == null) return;

        // Every guide is hidden first, so an axis passed as null stays hidden.
        ClearGuides();
        if (verticalX is double x)
        {
            // The vertical guide is made visible before the horizontal one is taken, so the second
            // TakeGuideLine call gets a different line.
            Line guide = TakeGuideLine();
            guide.X1 = x;
            guide.X2 = x;
            guide.Y1 = 0;
            guide.Y2 = _editModel.CanvasHeight;
            guide.Visibility = Visibility.Visible;
        }
        if (horizontalY is double y)
        {
            Line guide = TakeGuideLine();
            guide.X1 = 0;
            guide.X2 = _editModel.CanvasWidth;
            guide.Y1 = y;
            guide.Y2 = y;
            guide.Visibility = Visibility.Visible;
        }
    }

    private void ClearGuides()
    {
        foreach (Line line in _guideLines)
            line.Visibility = Visibility.Collapsed;
    }

    /// <summary>Forgets the guide lines, leaving the overlay's children as they are.</summary>
    private void ResetGuideLines()
    {
        _guideLines.Clear();
    }

    /// <summary>A hidden guide line to reuse, else a new one.</summary>
    private Line TakeGuideLine()
    {
        foreach (Line existing in _guideLines)
            if (existing.Visibility == Visibility.Collapsed) return existing;

        // A new line starts collapsed until the caller sets its ends; it is added to the overlay
        // once and kept in _guideLines for reuse.
        var line = new Line
        {
            Stroke = new SolidColorBrush(GuideColour),
            StrokeThickness = EditorChromeScale,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        Canvas.SetZIndex(line, OverlayFurnitureZIndex);
        Cabinet.EditorLayer.Children.Add(line);
        _guideLines.Add(line);
        return line;
    }

    /// <summary>
    /// The returned task is discarded, so the handler returns at once while the import carries on.
    /// </summary>
    private void OnMenuFileImportSkin(object sender, RoutedEventArgs e) => _ = ImportCabinetStyleAsync();
}
