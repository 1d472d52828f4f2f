/*
 * Sizes and wording for the new-layout dialog. A cabinet is asked for by its width; its height
 * follows from the footprint, the width times the height, which is held between a smallest and a
 * largest cabinet. The number rows are ItemsMathPanel instances seeded with a starting size, and
 * the field messages are indexed by the reason a row's value was refused.
 */
namespace Dalvidex.WinUI;

/// <summary>The new-layout dialog's sizes, rows and messages.</summary>
internal static class LayoutDialogs
{
    /// <summary>The starting page, a 4:3 cabinet.</summary>
    public const double DefaultCabinetWidth = 1200;
    public const double DefaultCabinetHeight = 900;

    /// <summary>The narrowest page, and the smallest footprint a blank page may have.</summary>
    public const double MinimumCabinetSize = 64;

    /// <summary>The largest footprint a page may have: 8192 by 8192 units.</summary>
    public const double MaximumCabinetSize = 8192d * 8192d;

    /// <summary>The widest page.</summary>
    public const double MaximumCabinetWidth = 8192;

    /// <summary>Indexed by ItemsMathPanel's refusal: not a number, too small, too large.</summary>
    public static readonly string[] WidthFieldMessages =
    [
        "The width must be a number, such as 1200 or 800*1.5.",
        "That width is too narrow for the page.",
        $"That width is wider than DALVIDEX draws ({MaximumCabinetWidth:N0} at most).",
    ];

    public static readonly string[] HeightFieldMessages =
    [
        "The height must be a number, such as 900 or 1200*3/4.",
        "That height makes the page too small for this width.",
        "That height makes the page larger than DALVIDEX draws for this width.",
    ];

    /// <summary>Rows at the default size, the narrowest page and smallest footprint the blank page allows.</summary>
    public static ItemsMathPanel BuildDefaultNumberRowsFrom(int width, int height) =>
        new(width, height, MinimumCabinetSize, MinimumCabinetSize);

    /// <summary>
    /// Rows starting at <paramref name="width"/> with the default footprint, refusing a width under
    /// <paramref name="minimumWidth"/> and offering no height under <paramref name="minimumFootprint"/>
    /// spread over that width.
    /// </summary>
    public static ItemsMathPanel BuildNumberRows(int width, double minimumWidth, double minimumFootprint) =>
        new(width, DefaultCabinetWidth * DefaultCabinetHeight / width, minimumWidth, minimumFootprint);
}
