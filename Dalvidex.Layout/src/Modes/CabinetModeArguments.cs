/*
 * Reads cabinet overrides from the viewer's argument list in one pass. A flag that takes a value
 * is remembered until the next argument arrives. That argument is either stored or, when it is not
 * a valid value, examined as a flag itself. The result is CabinetModeRequest.None when nothing was
 * set.
 */
namespace Dalvidex.Layout.Modes;

/// <summary>
/// The Arcade Cabinet's overrides read from the viewer's command line: the
/// <c>--kiosk</c> and <c>--autoplay</c> switches plus the cabinet's settings
/// (<c>--sound</c>, <c>--stats</c>, <c>--skin</c>, <c>--window</c>), so a unit
/// test pins the flag vocabulary without launching the viewer.
/// </summary>
public static class CabinetModeArguments
{
    /// <summary>The flag that switches the cabinet to kiosk mode.</summary>
    public const string KioskFlag = "--kiosk";

    /// <summary>The flag that switches the viewer to auto-play on open.</summary>
    public const string AutoplayFlag = "--autoplay";

    /// <summary>The flag that overrides the cabinet's sound setting.</summary>
    public const string SoundFlag = "--sound";

    /// <summary>The flag that overrides the cabinet's display-stats setting.</summary>
    public const string StatsFlag = "--stats";

    /// <summary>The flag that overrides the cabinet's skin pick.</summary>
    public const string SkinFlag = "--skin";

    /// <summary>The flag that overrides the window the viewer otherwise opens at position and size.</summary>
    public const string WindowFlag = ArcadeWindowArgument.Flag;

    /// <summary>
    /// Parses the viewer's argument list for the overrides <see cref="CabinetModeRequest"/>
    /// carries: the first <c>--sound</c>/<c>--stats</c>/<c>--skin</c>/<c>--window</c>
    /// wins and a second use never overturns the first; an unrecognised
    /// <c>--sound</c>/<c>--stats</c> state (a typo) or a missing/invalid value (anything
    /// failing <see cref="ArcadeWindowArgument"/>'s own grammar for <c>--window</c>)
    /// leaves that flag's override unspecified rather than guessed.
    /// </summary>
    public static CabinetModeRequest Parse(IEnumerable<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        var kiosk = false;
        var autoplay = false;
        bool? soundState = null;
        bool? statsState = null;
        TileRect? window = null;
        string? skin = null;
        // Holds the flag waiting for its value; it is cleared after one argument whether or not
        // that argument was accepted.
        string? pendingFlag = null;
        foreach (var argument in arguments)
        {
            if (pendingFlag is not null)
            {
                // An accepted value is consumed and never checked as a flag. This still happens
                // when an earlier use of the same flag already set the field: in "--sound on
                // --sound off", "off" is consumed but sound stays on.
                if (TryReadValue(pendingFlag, argument, ref soundState, ref statsState, ref window, ref skin))
                {
                    pendingFlag = null;
                    continue;
                }

                // A rejected value falls through so it can be a flag itself. In "--sound --kiosk",
                // "--kiosk" fails as on/off and then sets kiosk. A value such as "loud" simply
                // matches nothing. A value flag at the end of the list with no argument after it
                // is ignored.
                pendingFlag = null;
            }

            if (string.Equals(argument, KioskFlag, StringComparison.OrdinalIgnoreCase))
            {
                kiosk = true;
            }
            else if (string.Equals(argument, AutoplayFlag, StringComparison.OrdinalIgnoreCase))
            {
                autoplay = true;
            }
            else if (string.Equals(argument, SoundFlag, StringComparison.OrdinalIgnoreCase)
                || string.Equals(argument, StatsFlag, StringComparison.OrdinalIgnoreCase)
                || string.Equals(argument, SkinFlag, StringComparison.OrdinalIgnoreCase)
                || string.Equals(argument, WindowFlag, StringComparison.OrdinalIgnoreCase))
            {
                pendingFlag = argument;
            }
        }

        // The request is built only if some override was actually set; otherwise the shared None
        // value is returned.
        return kiosk || autoplay || soundState.HasValue || statsState.HasValue || window.HasValue || skin is not null
            ? new CabinetModeRequest(kiosk, window, autoplay, soundState, statsState, skin)
            : CabinetModeRequest.None;
    }

    private static bool TryReadValue(
        string flag,
        string value,
        ref bool? sound,
        ref bool? stats,
        ref TileRect? window,
        ref string? skin)
    {
        // Any non-blank text is taken as a skin name unless it starts with "--", so a following
        // flag such as "--kiosk" is not swallowed as the skin.
        if (string.Equals(flag, SkinFlag, StringComparison.OrdinalIgnoreCase))
        {
            if (value.StartsWith("--", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // The ??= keeps the first accepted skin; later ones are accepted and discarded.
            skin ??= value;
            return true;
        }

        if (string.Equals(flag, WindowFlag, StringComparison.OrdinalIgnoreCase))
        {
            // A window value must pass the full rectangle grammar, so "--window --kiosk" leaves
            // the window unset and keeps the kiosk switch.
            if (!ArcadeWindowArgument.TryParse(value, out var rect))
            {
                return false;
            }

            window ??= rect;
            return true;
        }

        // Only --sound and --stats reach this point, since pendingFlag holds nothing else. Both
        // take an on/off state.
        if (!TryReadOnOff(value, out var on))
        {
            return false;
        }

        if (string.Equals(flag, SoundFlag, StringComparison.OrdinalIgnoreCase))
        {
            sound ??= on;
        }
        else
        {
            // This branch is only reached for --stats.
            stats ??= on;
        }

        return true;
    }

    private static bool TryReadOnOff(string value, out bool on)
    {
        // The match is case-insensitive but exact, with no trimming: "ON" is accepted, while "1",
        // "true" and " on" are rejected.
        if (string.Equals(value, "on", StringComparison.OrdinalIgnoreCase))
        {
            on = true;
            return true;
        }

        if (string.Equals(value, "off", StringComparison.OrdinalIgnoreCase))
        {
            on = false;
            return true;
        }

        on = false;
        return false;
    }
}
