/*
 * Records a change to one reel theme's directory as one undoable edit. Undo and Redo call the
 * model's SetReelTheme with the key and the captured old or new value.
 */
using System;
using Dalvidex.Layout;
namespace Dalvidex.Editing;

/// <summary>
/// One reel theme's directory, set as one undoable step.
/// </summary>
public sealed class ReelThemeAction : IEditAction
{
    private readonly LayoutEditModel _model;
    private readonly string _themeKey;
    private readonly string? _before;
    private readonly string? _after;

    public ReelThemeAction(LayoutEditModel model, string themeKey, string? before, string? after)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        // Only the key is validated. Either directory value may be null and is passed through
        // unchanged.
        ArgumentException.ThrowIfNullOrWhiteSpace(themeKey);
        _themeKey = themeKey;
        _before = before;
        _after = after;
    }

    public void Undo() => _model.SetReelTheme(_themeKey, _before);

    public void Redo() => _model.SetReelTheme(_themeKey, _after);
}
