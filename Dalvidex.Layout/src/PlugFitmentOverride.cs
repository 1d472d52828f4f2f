using System.Text.Json.Serialization;

namespace Dalvidex.Layout;

/// <summary>
/// The plugs and DIL switches a board is fitted with in place of those recorded
/// for its program; each unset value keeps the recorded one.
/// </summary>
public sealed record PlugFitmentOverride
{
	/// <summary>The percentage key plug, 4 bits, or <c>null</c>.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? PercentageKey { get; init; }

	/// <summary>The stake key plug, 3 bits, or <c>null</c>.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? StakeKey { get; init; }

	/// <summary>The jackpot key plug, 4 bits, or <c>null</c>.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? JackpotKey { get; init; }

	/// <summary>The DIL switch bank as bits, or <c>null</c>.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? DilBits { get; init; }

	/// <summary>Whether nothing is overridden.</summary>
	[JsonIgnore]
	public bool IsEmpty => PercentageKey is null && StakeKey is null && JackpotKey is null && DilBits is null;
}
