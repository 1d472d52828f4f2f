namespace Dalvidex.Editing;

/// <summary>A guide drag outcome in DESIGN units: the pointer position to
/// record, plus the snapped line on each axis when one was hit.</summary>
public readonly record struct GuideSnap(double X, double Y, double? VerticalLine, double? HorizontalLine);
