/*
 * Writes a window rectangle as X,Y,WIDTHxHEIGHT and reads it back. Format is used by the side that
 * launches the viewer, and TryParse by the viewer and by CabinetModeArguments. The invariant
 * culture on both sides keeps the numbers free of locale separators, so a value that is written
 * can be parsed again.
 */
using System.Globalization;

namespace Dalvidex.Layout.Modes;

/// <summary>
/// The viewer's <c>--window</c> argument, formatted and parsed as one shared contract:
/// the launcher emits it and the viewer consumes it. A rectangle of
/// <c>X,Y,WIDTHxHEIGHT</c> in integers.
/// </summary>
public static class ArcadeWindowArgument
{
    /// <summary>The flag the launcher passes and the viewer accepts.</summary>
    public const string Flag = "--window";

    /// <summary>
    /// Formats a cell rectangle as the argument's value: <c>X,Y,WIDTHxHEIGHT</c>.
    /// </summary>
    public static string Format(TileRect rect)
        => string.Create(
            CultureInfo.InvariantCulture,
            $"{rect.X},{rect.Y},{rect.Width}x{rect.Height}");

    /// <summary>
    /// Reads an argument's value back into a rectangle, or false when the grammar is not
    /// followed exactly or the size is not positive.
    /// </summary>
    public static bool TryParse(string? value, out TileRect rect)
    {
        rect = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Exactly three comma-separated parts are needed. Any extra or missing comma rejects the
        // value, for example "1,2,3,4x5".
        var parts = value.Split(',');
        if (parts.Length != 3)
        {
            return false;
        }

        // The separator between width and height may be either case, so "632X903" is read like
        // "632x903".
        var size = parts[2].Split('x', 'X');
        if (size.Length != 2)
        {
            return false;
        }

        // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " 10" parses.
        // A negative X or Y is accepted, which lets a window sit left of or above the primary
        // screen origin.
        if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var x)
            || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var y)
            || !int.TryParse(size[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var width)
            || !int.TryParse(size[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var height))
        {
            return false;
        }

        // Only the size has to be positive; 0 or a negative width or height is rejected even
        // though it parsed.
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        rect = new TileRect(x, y, width, height);
        return true;
    }
}
