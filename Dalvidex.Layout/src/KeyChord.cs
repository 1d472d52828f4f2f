namespace Dalvidex.Layout;

/// <summary>
/// A keyboard chord: a virtual-key code and the modifiers held with it, as the
/// bit mask Ctrl=1, Alt=2, Shift=4, Win=8.
/// </summary>
/// <param name="Key">The virtual-key code of the key pressed.</param>
/// <param name="Modifiers">The modifiers held, as a bit mask.</param>
public sealed record KeyChord(int Key, int Modifiers);
