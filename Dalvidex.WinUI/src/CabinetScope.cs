/*
 * Maps a layout id or a ROM hash to a scope name and builds every save path from it under
 * DalvidexStorage.DataDirectory, so where a cabinet's files sit never changes where its saves go. A
 * layout id of arcade/v2 gives scope arcade_v2; a ROM whose hash starts ABCDEF0123456789 gives
 * rom-abcdef0123456789 and battery battery-rom-abcdef0123456789.nvram. MigrateLegacyState copies
 * the flat nvram.bin, machine.state and the battery's stats sidecar into a scope that has no
 * battery yet.
 */
using System;
using System.IO;

namespace Dalvidex.WinUI;

/// <summary>
/// Keys a cabinet's battery to <em>what was built</em>, never to where its files happen to sit.
///
/// A cabinet folder may be renamed freely. These cabinets used to derive their save path from the
/// <em>parent folder's name</em>, so renaming the folder silently relocated the machine's battery
/// and merged or orphaned saves. The scope is now taken from the manifest's own id, or from the
/// program board's SHA-256 for a bare ROM. The same build always lands on the same battery; a
/// different build never inherits it.
/// </summary>
internal static class CabinetScope
{
    /// <summary>
    /// The scope for a manifest: the id the bundle declares, with any character a file name cannot
    /// hold replaced by '_', or "unnamed" when it declares none.
    /// </summary>
    public static string ForLayout(string? layoutId)
        => string.IsNullOrWhiteSpace(layoutId)
            ? "unnamed"
            : string.Join('_', layoutId.Split(Path.GetInvalidFileNameChars()));

    /// <summary>
    /// The scope for a bare ROM, derived from its bytes. Two copies of the same program share a
    /// scope wherever they sit; a patched or different revision never finds the other's battery.
    /// </summary>
    public static string ForRom(string romSha256)
        => "rom-" + (romSha256.Length >= 16 ? romSha256[..16] : romSha256).ToLowerInvariant();

    /// <summary>
    /// The per-machine NVRAM/BASS-VRAM file a scope names. Deliberately not a path inside the
    /// cabinet folder and not derived from the parent's name.
    /// </summary>
    public static string BatteryPath(string scope) => Path.Combine(DalvidexStorage.DataDirectory, "battery-" + scope + ".nvram");

    /// <summary>The per-machine machine-state file a scope names.</summary>
    public static string MachineStatePath(string scope) => Path.Combine(DalvidexStorage.DataDirectory, "machine-" + scope + ".state");

    /// <summary>
    /// One station's battery file — a file of its own beside the scope's battery, so each station
    /// keeps a save of its own.
    /// </summary>
    public static string StationBatteryPath(string scope, int board)
        => Path.Combine(DalvidexStorage.DataDirectory, $"battery-{scope}-b{board}.nvram");

    /// <summary>
    /// Flat names at the top of the data directory, outside any scope.
    /// </summary>
    private const string LegacyBatteryFileName = "nvram.bin";
    private const string LegacyMachineStateFileName = "machine.state";

    /// <summary>
    /// Brings the flat save files that older builds wrote into a scope, once: only when the scope
    /// has no battery yet and the flat battery is still there. Files are copied, never moved, and
    /// an existing target is never overwritten. Returns whether the battery was copied.
    /// </summary>
    public static bool MigrateLegacyState(string scope)
    {
        var batteryPath = BatteryPath(scope);
        var flatBattery = Path.Combine(DalvidexStorage.DataDirectory, LegacyBatteryFileName);
        // An existing scoped battery means the scope already has saves, so nothing is copied into
        // it; the flat files stay in place, so every new scope without a battery gets its own
        // copy.
        if (File.Exists(batteryPath) || !File.Exists(flatBattery))
        {
            return false;
        }

        // Only the battery's result is returned; the state and sidecar copies each skip on their
        // own when the source is missing or the target already exists.
        var moved = TryCopy(flatBattery, batteryPath);
        TryCopy(Path.Combine(DalvidexStorage.DataDirectory, LegacyMachineStateFileName), MachineStatePath(scope));
        TryCopy(Dalvidex.Core.Soak.CabinetLifetimeStatsStore.SidecarPath(flatBattery),
            Dalvidex.Core.Soak.CabinetLifetimeStatsStore.SidecarPath(batteryPath));
        return moved;
    }

    private static bool TryCopy(string source, string target)
    {
        try
        {
            // Refusing an existing target keeps a save already in the scope; a file appearing
            // between this check and the copy makes File.Copy throw IOException, which becomes
            // false.
            if (!File.Exists(source) || File.Exists(target))
            {
                return false;
            }

            File.Copy(source, target);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
