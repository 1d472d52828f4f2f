namespace Dalvidex.Editing;

/// <summary>What a format-painter click did; see <see cref="FormatPainter.Apply(LayoutEditModel, string, out Dalvidex.Layout.LayoutElement?, out Dalvidex.Layout.LayoutElement?)"/>.</summary>
public enum FormatPaintOutcome
{
    /// <summary>The target now wears the source's appearance.</summary>
    Applied,

    /// <summary>No source is armed.</summary>
    NotArmed,

    /// <summary>The armed source is no longer in the layout; the painter disarmed.</summary>
    SourceMissing,

    /// <summary>No target with that id is in the layout.</summary>
    TargetMissing,

    /// <summary>The target is the source itself (or the selection held only the source).</summary>
    SourceClicked,

    /// <summary>The target is another kind of element than the source.</summary>
    TypeMismatch,
}
