namespace Dalvidex.Layout;

/// <summary>
/// Which of a master board's elements make up the glass a linked cabinet shows
/// in its shared top box.
/// </summary>
public static class TopBoxGlass
{
	/// <summary>
	/// Whether <paramref name="element"/> of the master's face belongs in the top
	/// box.  The players' controls and money stay on their own seats, and when the
	/// stations turn their own reels the master's reel windows and the win plans
	/// beside them would only repeat those, so they are left out too.
	/// </summary>
	public static bool Includes(LayoutElement element, bool stationDrivesReels)
	{
		ArgumentNullException.ThrowIfNull(element);
		return element switch
		{
			ButtonElement or MoneyReadoutElement or PayoutChuteElement => false,
			ReelWindowElement or WinPlanElement => !stationDrivesReels,
			_ => true,
		};
	}
}
