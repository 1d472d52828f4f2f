using System.Text.Json.Serialization;

namespace Dalvidex.Layout;

/// <summary>
/// One win-paytable row.
/// </summary>
public sealed record WinPlanRow
{
    /// <summary>Gets the ordered reel symbols of this row.</summary>
    public IReadOnlyList<string> Symbols { get; init; } = Array.Empty<string>();

    /// <summary>Gets the row's credit award in source display form, carried as data.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Award { get; init; }
}

/// <summary>
/// A win-plan layout element: a vertical stack of the machine's win-paytable rows
/// drawn beside one reel as a boxed panel, each row showing its symbols and, when it
/// carries one, its award.
/// </summary>
public sealed record WinPlanElement : LayoutElement
{
    /// <summary>Gets the reel the panel sits beside, by zero-based reel number.</summary>
    public int ReelIndex { get; init; }

    /// <summary>Gets the win-paytable rows.</summary>
    public IReadOnlyList<WinPlanRow> Rows { get; init; } = Array.Empty<WinPlanRow>();

    /// <summary>Gets an optional authored caption drawn above the first row.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Caption { get; init; }

    /// <summary>Gets a value indicating whether the caption is drawn at all. On by default.</summary>
    public bool ShowCaption { get; init; } = true;

    /// <summary>Gets the panel fill as a byte-space <c>#RRGGBB</c>, or <c>null</c> for the default.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PanelColour { get; init; }

    /// <summary>Gets the award-text colour as a byte-space <c>#RRGGBB</c>, or <c>null</c> for the default.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AwardColour { get; init; }

    /// <summary>Gets the caption-text colour as a byte-space <c>#RRGGBB</c>, or <c>null</c> for the default.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CaptionColour { get; init; }

    /// <summary>Gets the outline colour as a byte-space <c>#RRGGBB</c>, or <c>null</c> for the default.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BorderColour { get; init; }

    /// <summary>Gets the panel's corner rounding radius, in layout pixels.</summary>
    public double CornerRadius { get; init; } = 10.0;
}
