/*
 * Holds one cabinet method's request as an immutable record. The nullable settings have three
 * states: a value switches the setting, and null leaves it as it is. The plain bool Kiosk and
 * Autoplay always carry a value, so None asks for both off.
 */
namespace Dalvidex.Layout.Modes;

/// <summary>
/// As a readonly record struct, two rectangles with equal X, Y, Width and Height compare equal, and
/// none can be changed after it is built.
/// </summary>
public readonly record struct TileRect(int X, int Y, int Width, int Height);

/// <summary>
/// What is asked of one cabinet method.
/// </summary>
/// <param name="Kiosk">Runs as a full-screen borderless window.</param>
/// <param name="Window">Where the window goes, <c>null</c> leaving it as it is.</param>
/// <param name="Autoplay">Whether play starts on its own.</param>
/// <param name="Sound">Switches sound on or off, <c>null</c> leaving it.</param>
/// <param name="Stats">Switches the stats display on or off, <c>null</c>
/// leaving it.</param>
/// <param name="Skin">The skin the method runs under, by name.</param>
public sealed record CabinetModeRequest(
    bool Kiosk,
    TileRect? Window,
    bool Autoplay,
    bool? Sound,
    bool? Stats,
    string? Skin)
{
    /// <summary>Nothing asked of the method.</summary>
    public static CabinetModeRequest None { get; } = new(false, null, false, null, null, null);
}
