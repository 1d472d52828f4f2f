/*
 * Turns the launch command line into a starting plan: either an opened bundle or ROM image, or a
 * blank welcome state. Resolve takes the first openable existing file from the arguments and tries
 * it through TryOpen. If there is no usable argument, or the open fails, Resolve falls back to no
 * profile with the welcome screen shown, and the failure text travels in Notice.
 */
using System;
using System.IO;
using Dalvidex.Layout;

namespace Dalvidex.WinUI;

/// <summary>
/// Decides what the application should do with the file it was launched on.
/// </summary>
/// <remarks>
/// Only a .dalvidex bundle or an extracted .s19 that actually exists is taken from
/// the command line, and a failed open says why rather than guessing.
/// Starting with nothing open is the fallback.
/// </remarks>
internal sealed record StartupPlan(
    CabinetProfile Profile,
    LayoutBundle? Bundle,
    string? BundlePath,
    bool ShowWelcome,
    string? Notice)
{
    /// <summary>Nothing auto-opens; the file is seldom where the last session left it.</summary>
    public static StartupPlan Resolve(CabinetSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Null when no argument names an existing .dalvidex or .s19 file.
        string? argument = CommandLinePath();
        string? failure = null;
        if (argument is not null && TryOpen(argument, out StartupPlan? plan, out failure)
            && plan is not null)
        {
            return plan;
        }

        // Notice stays null when there was no argument, and holds the failure text when the open
        // failed.
        return new StartupPlan(CabinetProfile.None, null, null, ShowWelcome: true, failure);
    }

    /// <summary>Opens a bundle or a loose image, reporting why a file will not open.</summary>
    public static bool TryOpen(string path, out StartupPlan? plan, out string? failure)
    {
        // Both outputs start cleared, so a failing path leaves plan null.
        plan = null;
        failure = null;
        // Only what the command line would take opens: a .dalvidex bundle or a loose .s19 image.
        if (!IsOpenable(path))
        {
            failure = $"Could not open {Path.GetFileName(path)}: only a .dalvidex layout or an .s19 image opens.";
            return false;
        }

        try
        {
            // Any openable path not ending in .dalvidex is a loose ROM image.
            if (path.EndsWith(".dalvidex", StringComparison.OrdinalIgnoreCase))
            {
                LayoutBundle bundle = LayoutBundleReader.ReadFile(path);
                plan = new StartupPlan(
                    CabinetProfileFactory.FromLayout(bundle.Manifest, path),
                    bundle,
                    path,
                    ShowWelcome: false,
                    Notice: null);
                return true;
            }

            plan = new StartupPlan(
                CabinetProfileFactory.FromRom(path),
                null,
                null,
                ShowWelcome: false,
                Notice: null);
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            or InvalidDataException or UnsupportedSchemaVersionException
            or UnsupportedFeatureException or System.Text.Json.JsonException)
        {
            // Only the listed exception types become a failure message; any other exception
            // propagates to the caller.
            LoadFailureLog.Record("startup", path, exception);
            // For example, a path ending in Game.dalvidex produces the message "Could not open
            // Game.dalvidex: " followed by the exception message.
            failure = $"Could not open {Path.GetFileName(path)}: {exception.Message}";
            return false;
        }
    }

    /// <summary>The first argument that is an existing file this build opens.</summary>
    public static string? CommandLinePath()
    {
        string[] arguments = Environment.GetCommandLineArgs();
        // Element 0 of GetCommandLineArgs is the program itself, so the scan starts at 1.
        for (int index = 1; index < arguments.Length; index++)
        {
            string candidate = arguments[index];
            // The extension is checked before touching the disk. Non-matching arguments are
            // skipped, not reported.
            if (!IsOpenable(candidate) || !File.Exists(candidate))
            {
                continue;
            }

            // A relative argument resolves against the current directory;
            // callers always get a full path.
            return Path.GetFullPath(candidate);
        }

        // No argument qualified.
        return null;
    }

    /// <summary>True for the two things a cabinet can be made of.</summary>
    public static bool IsOpenable(string path) =>
        path.EndsWith(".dalvidex", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".s19", StringComparison.OrdinalIgnoreCase);
}
