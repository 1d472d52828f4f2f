/*
 * Fits a layout's design canvas to its elements: the canvas ends where the furthest element ends,
 * to the right and below, growing over elements that hang past it and shrinking away empty space.
 * Elements keep their positions; a layout without elements keeps its canvas.
 */
using Dalvidex.Layout;

namespace Dalvidex.Editing;

/// <summary>Sizes a layout's canvas to the elements drawn on it.</summary>
public static class CanvasContentFit
{
    /// <summary>The manifest with its canvas ending at its elements' right and bottom edges.</summary>
    public static LayoutManifest Apply(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (manifest.Elements.Count == 0)
        {
            return manifest;
        }

        var bounds = LinkedCabinetComposer.BoundsOf(manifest.Elements);
        return manifest with { CanvasWidth = bounds.Right, CanvasHeight = bounds.Bottom };
    }
}
