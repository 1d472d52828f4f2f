using System.Text.Json.Serialization;
using Dalvidex.Core;

namespace Dalvidex.Layout;

/// <summary>
/// The live payout animation - the chute the coins tumble down when a game pays
/// out.  There is no one control to skin: a layout is a dump screen containing
/// at most three players, so the renderer draws one coin per player it finds and
/// animates each against that player's own payout meter.  Idle machine - no game
/// running - draws the empty chute.
/// </summary>
/// <remarks>
/// Against the head-down payout of the cabinet this replaces (7n): there is no
/// per-frame busy-step noise, because the animation tracks the machine's own
/// motor state rather than a freerun counter's busy flag, and only that player's
/// coin moves.  The customised-background plates - the platform and the tray -
/// are optional art a theme supplies, so the element draws its own plain chute
/// shapes by default.
/// </remarks>
public sealed record PayoutChuteElement : LayoutElement
{
	/// <summary>
	/// The coin diameter in layout points; <c>0</c> means the size the renderer's
	/// chute procedure uses.  Zero is dropped by the serialiser, so an unset size
	/// is omitted.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double CoinDiameter { get; init; }

	/// <summary>
	/// Whether to draw the tray the coins fall into; off unless a layout switches
	/// it on.  The customised-background plates are optional art a theme supplies.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public bool ShowTray { get; init; }

	/// <summary>
	/// The coin's fill, as <c>#RRGGBB</c>, <c>#AARRGGBB</c> or a name, or
	/// <c>null</c> for the renderer's gold.  The edge ring keeps its own colour (7k).
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? CoinColour { get; init; }

	/// <summary>
	/// The coin's edge ring, or <c>null</c> for the renderer's near-black.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? EdgeColour { get; init; }

	/// <summary>
	/// The tray fill, or <c>null</c> for the default ink; ignored when
	/// <see cref="ShowTray"/> is off.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? TrayColour { get; init; }
}
