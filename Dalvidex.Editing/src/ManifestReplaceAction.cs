/*
 * Records a whole-manifest swap as one undoable edit. The before and after manifests are captured
 * at construction, and Undo and Redo hand one or the other to the model's ResetTo. Constructing
 * the action applies nothing to the model.
 */
using System;
using Dalvidex.Layout;
namespace Dalvidex.Editing;

/// <summary>
/// Replaces the whole manifest as one undoable step, so undo restores the exact prior manifest
/// instead of reconstructing it from a narrower inverse.
/// </summary>
public sealed class ManifestReplaceAction : IEditAction
{
    private readonly LayoutEditModel _model;
    private readonly LayoutManifest _before;
    private readonly LayoutManifest _after;

    public ManifestReplaceAction(LayoutEditModel model, LayoutManifest before, LayoutManifest after)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        _model = model;
        _before = before;
        _after = after;
    }

    public void Undo() => _model.ResetTo(_before);

    public void Redo() => _model.ResetTo(_after);
}
