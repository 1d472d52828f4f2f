namespace Dalvidex.Layout;

/// <summary>
/// Facts about Windows virtual-key codes that a chord needs.
/// </summary>
public static class VirtualKeys
{
	/// <summary>
	/// Whether <paramref name="key"/> is a modifier key: Shift, Ctrl or Alt
	/// (16-18, and their left and right forms 160-165) or either Windows key (91, 92).
	/// </summary>
	public static bool IsModifier(int key) => key is 16 or 17 or 18 or 91 or 92 or (>= 160 and <= 165);
}
