namespace Dalvidex.Layout;

/// <summary>
/// The forms a layout's colour string takes: a literal <c>#RRGGBB</c> or
/// <c>#AARRGGBB</c>, or the name of a brush in the app's cabinet theme
/// (<c>CabinetTextBrush</c>); anything else names no colour.
/// </summary>
public static class LayoutColour
{
	/// <summary>Whether <paramref name="value"/> is <c>#</c> and six or eight hex digits.</summary>
	public static bool IsLiteral(string? value) =>
		value is { Length: 7 or 9 } && value[0] == '#' && value.Skip(1).All(char.IsAsciiHexDigit);

	/// <summary>Whether <paramref name="value"/> is a theme brush name: letters and digits ending in <c>Brush</c>.</summary>
	public static bool IsResourceKey(string? value) =>
		value is { Length: > 5 } && value.EndsWith("Brush", StringComparison.Ordinal) && value.All(char.IsAsciiLetterOrDigit);
}
