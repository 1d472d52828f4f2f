namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// The defect class named by the firmware's own terminal-id failure handler: a device selector
/// loaded from a list, out of the thirty-two profile-plug outputs, raised without the
/// identification plug's nibble. The full 32-device attempt ending in the failure state is the
/// failure-class footprint.
/// </summary>
/// <param name="ListAddress">The unoffset address of the failure class's selector list.</param>
/// <param name="Selectors">The selectors the list supplies, in order, never empty.</param>
/// <param name="RaiseAddress">The unoffset address of the first load naming the list.</param>
public sealed record TerminalIdentityMatch(
    uint ListAddress,
    IReadOnlyList<ushort> Selectors,
    uint RaiseAddress)
{
    /// <summary>
    /// The failure code the terminal-id handler pushes when it raises its selector.
    /// </summary>
    public const uint BadTerminalIdCode = 0x8FFF_4D89;

    /// <summary>The first device selector, thirty-two.</summary>
    public const ushort FirstDeviceSelector = 32;

    /// <summary>The last device selector, sixty-three.</summary>
    public const ushort LastDeviceSelector = 0x3F;
    /// <summary>The selectors as the signed device numbers the plug tables key on, never empty.</summary>
    public IReadOnlyList<int> Devices { get; } = [.. Selectors.Select<ushort, int>(selector => selector)];
}
