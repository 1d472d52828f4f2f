/*
 * Turns a layout colour string into a SolidColorBrush or a Color. A literal hex value becomes a
 * new brush, and a resource key returns the brush found in the application's resources. Anything
 * else yields null, or the named fallback resource. ResolveColour takes the Color of whatever
 * brush that chain produces.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Dalvidex.Layout;
using Color = Windows.UI.Color;

namespace Dalvidex.WinUI.Rendering;

/// <summary>
/// Resolves the two forms a layout's colour may take into a brush: one named in the
/// active theme's resources, or one written literally as #RRGGBB or #AARRGGBB.
/// </summary>
internal static class LayoutBrushes
{
    /// <summary>
    /// Resolves a layout colour, falling back to the named theme resource when the
    /// layout names none.
    /// </summary>
    public static SolidColorBrush Resolve(string? value, string fallbackKey) =>
        ResolveOrNull(value) ?? FromResource(fallbackKey);

    /// <summary>Resolves a layout colour, or returns null when it names none.</summary>
    public static SolidColorBrush? ResolveOrNull(string? value)
    {
        if (LayoutColour.IsLiteral(value))
        {
            // Each literal call builds a fresh brush, while a resource key hands back the instance
            // held in the application resources.
            return new SolidColorBrush(ParseHex(value!));
        }

        return LayoutColour.IsResourceKey(value) ? FromResource(value!) : null;
    }

    /// <summary>
    /// Resolves a layout colour to its current value. A brush drawn directly into a
    /// bitmap cannot follow a theme change afterwards, so the value has to be known
    /// at the moment the picture is made.
    /// </summary>
    public static Color ResolveColour(string? value, string fallbackKey) =>
        Resolve(value, fallbackKey).Color;

    /// <summary>
    /// The named colour resource as a solid brush.
    /// </summary>
    /// <exception cref="KeyNotFoundException">There is no brush by that name.</exception>
    public static SolidColorBrush FromResource(string key)
    {
        // A key that exists but holds any other kind of brush throws just as a missing key does.
        if (Application.Current.Resources.TryGetValue(key, out object? found) &&
            found is SolidColorBrush brush)
        {
            return brush;
        }

        throw new KeyNotFoundException(
            $"The cabinet theme has no solid-colour brush called '{key}'.");
    }

    /// <summary>
    /// Decodes #RRGGBB or #AARRGGBB. <see cref="LayoutColour.IsLiteral"/> has already
    /// fixed the shape, so what remains is hex digits.
    /// </summary>
    private static Color ParseHex(string value)
    {
        // Skips the leading '#'; for "#FF8000" the digits are "FF8000", giving alpha 255, red 255,
        // green 128, blue 0.
        ReadOnlySpan<char> digits = value.AsSpan(1);

        // With eight digits the first pair is alpha, so "#80FF0000" is red at alpha 128; any other
        // length throws FormatException.
        return digits.Length switch
        {
            6 => Color.FromArgb(
                255,
                HexByte(digits[..2]),
                HexByte(digits.Slice(2, 2)),
                HexByte(digits.Slice(4, 2))),

            8 => Color.FromArgb(
                HexByte(digits[..2]),
                HexByte(digits.Slice(2, 2)),
                HexByte(digits.Slice(4, 2)),
                HexByte(digits.Slice(6, 2))),

            _ => throw new FormatException($"'{value}' is not a #RRGGBB or #AARRGGBB colour.")
        };
    }

    /// <summary>
    /// Parses two hex digits in the invariant culture; a non-hex character makes byte.Parse throw
    /// FormatException.
    /// </summary>
    internal static byte HexByte(ReadOnlySpan<char> pair) =>
        byte.Parse(pair, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
}
