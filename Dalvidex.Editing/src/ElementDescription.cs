/*
 * Turns a layout element into words for display. Kind maps the element's runtime type to a short
 * name, and for buttons and money readouts it also looks at one property. Label prefers the
 * element's own name and falls back to that kind plus its id.
 */
using Dalvidex.Layout;

namespace Dalvidex.Editing;

/// <summary>
/// <b>Presentation helpers</b> describing a <see cref="LayoutElement"/> in words a
/// person would use. UI-agnostic strings, so the same answer can feed any list or panel
/// and stays unit-testable.
/// </summary>
public static class ElementDescription
{
    /// <summary>
    /// What kind of component this is, as a short plain word a person would use
    /// ("Coin slot", "Reel window", "Credit readout") rather than the schema type name.
    /// </summary>
    /// <remarks>
    /// A button bound to a coin input (<c>ButtonElement.CoinChannel</c>) reads as "Coin
    /// slot" rather than "Button".
    /// </remarks>
    public static string Kind(LayoutElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // Arms are tried top to bottom, so each property-pattern arm must stay above the bare arm
        // for the same type; a money readout whose Source is anything other than Bank reads as a
        // credit readout.
        return element switch
        {
            BackgroundElement => "Background",
            ButtonElement { CoinChannel: not null } => "Coin slot",
            ButtonElement => "Button",
            LampElement => "Lamp",
            ReelWindowElement => "Reel window",
            VfdDisplayElement => "Readout",
            LedDisplayElement => "Amount display",
            MoneyReadoutElement { Source: MoneyReadoutSource.Bank } => "Bank readout",
            MoneyReadoutElement => "Credit readout",
            PayoutChuteElement => "Payout tray",
            WinPlanElement => "Win plan",
            VideoDisplayElement => "Screen",
            StaticImageElement => "Image",
            GlassOverlayElement => "Glass overlay",
            TextLabelElement => "Text",
            // Any element type this list doesn't name yet.
            _ => "Element",
        };
    }

    /// <summary>
    /// The element's own name where it has one; otherwise its kind followed by its
    /// <see cref="LayoutElement.Id"/> in brackets, e.g. "Glass overlay (6754901)".
    /// </summary>
    public static string Label(LayoutElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // A name that is empty or only whitespace counts as none, so a button named "  " is
        // labelled by its kind and id instead.
        return !string.IsNullOrWhiteSpace(element.Name)
            ? element.Name
            : $"{Kind(element)} ({element.Id})";
    }
}
