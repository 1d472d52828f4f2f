/*
 * Turns either a layout manifest or a bare ROM file into the profile a cabinet starts with: ROM
 * and CompactFlash paths, the ROM's SHA-256, and the battery and machine-state paths of a scope
 * from CabinetScope. FromLayout finds the host ROM and checks its hash against the manifest. It
 * then migrates flat saves into the layout's scope and builds a station profile for every other
 * station-role ROM. FromRom has no layout and scopes by the ROM's hash. ROM and CompactFlash
 * references share one lookup over the card cache, bundle folder, repository root and program
 * folder, in that order. The ROM hash also switches AutoCommission and DoorRestsClosedCircuit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalvidex.Core.Devices;
using Dalvidex.Core.Memory;
using Dalvidex.Core.State;
using Dalvidex.Layout;

namespace Dalvidex.WinUI;

/// <summary>
/// The Terminal's local cabinet profile: the one machine this installation plays and its storage.
/// </summary>
/// <param name="RomPath">The game ROM on disk.</param>
/// <param name="CompactFlashRoot">The machine's CompactFlash root.</param>
/// <param name="RomSha256">SHA-256 of <paramref name="RomPath"/>, identifying the rom by content.</param>
/// <param name="BatteryPath">The cabinet-scoped NVRAM/BASS-VRAM persistence file for this machine.</param>
/// <param name="MachineStatePath">The local machine state file; per-cabinet, and <i>in addition to</i>
/// <see cref="BatteryPath"/>.</param>
/// <param name="AutoCommission">Whether the machine commissions itself on boot.</param>
/// <param name="LayoutPath">
/// The layout bundle this machine was built from, or null when the rom alone was played.
/// </param>
/// <param name="LayoutId">The layout's id, or null when the rom alone was played.</param>
/// <param name="Name">The machine's display name.</param>
internal sealed record CabinetProfile(
    string RomPath,
    string CompactFlashRoot,
    string RomSha256,
    string BatteryPath,
    string MachineStatePath,
    bool AutoCommission,
    string? LayoutPath,
    string? LayoutId,
    string? Name)
{
    /// <summary>
    /// The profile of no machine: no ROM, no layout, and a battery scoped to "none".
    /// </summary>
    public static CabinetProfile None { get; } = new(
        RomPath: string.Empty,
        CompactFlashRoot: string.Empty,
        RomSha256: string.Empty,
        BatteryPath: CabinetScope.BatteryPath("none"),
        MachineStatePath: CabinetScope.MachineStatePath("none"),
        AutoCommission: false,
        LayoutPath: null,
        LayoutId: null,
        Name: "No machine");

    /// <summary>
    /// Whether the coin door sensor is electrically reversed. True for rom 4269 whose microcode
    /// inverts the sensor: its drain opto rests closed-circuit and only an opened circuit counts a coin.
    /// </summary>
    public bool DoorRestsClosedCircuit { get; init; }

    /// <summary>
    /// The layout's other stations, in ascending board order. Empty for a single-station machine.
    /// The host board is not among them.
    /// </summary>
    public IReadOnlyList<CabinetStationProfile> Stations { get; init; } = [];

    /// <summary>
    /// The host board's seat on the harness (its board plus one) when the host itself is a
    /// station-role ROM; null otherwise.
    /// </summary>
    public int? HostBoardSeat { get; init; }

    /// <summary>The board the layout declares the host ROM on.</summary>
    public int HostBoardNumber { get; init; }

    /// <summary>The host ROM's plug fitment override from the layout.</summary>
    public PlugFitmentOverride HostFitment { get; init; }
}

/// <summary>
/// Builds a <see cref="CabinetProfile"/> the only sound way: from the rom's bytes.
///
/// The storage root is deliberately not derived from the rom's filename or its parent folder, so
/// renaming either one cannot relocate the machine's battery and merge or orphan saves.
/// </summary>
internal static class CabinetProfileFactory
{
    /// <summary>
    /// Pit &amp; Ball (rom 3759), identified by SHA-256.
    /// </summary>
    private const string PTPRomSha256 = "7AF423E5FA1C1C0D148BC35054B5B685074739D9A6E8F5E56E760515E91EB963";

    /// <summary>
    /// The Double Decker master card (rom 4269c), identified by SHA-256.
    /// </summary>
    private const string DoubleDeckerMasterRomSha256 = "525B7FC007B9CEEA91AC5DFC7247DF4B9D6C6059234971057CC54A6829454432";

    /// <summary>
    /// Builds the cabinet from a layout manifest. The ROM reference is resolved against the
    /// bundle's location.
    ///
    /// Every station's ROM is located here rather than at its own boot, so a sibling that cannot be
    /// found names itself before the machine is up.
    /// </summary>
    public static CabinetProfile FromLayout(LayoutManifest manifest, string bundlePath)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // With no host board there is nothing to boot, so the build stops here.
        var host = manifest.HostBoard()
            ?? throw new FileNotFoundException($"The layout '{manifest.Name}' declares no game ROM.");
        // Only a station-role host (Player, as the composer and the roster write it, or Sibling in a
        // hand-made layout) is kept, because that is what gives it a harness seat and takes its
        // board out of the station list.
        var siblingHost = host.Role is RomRole.Player or RomRole.Sibling ? host : null;

        // The exception carries the manifest's own reference as its file name, since no resolved
        // path exists.
        var romPath = ResolveRom(host.Path, bundlePath)
            ?? throw new FileNotFoundException(
                $"The layout '{manifest.Name}' references a ROM that is not here.", host.Path);

        // Convert.ToHexString gives uppercase hex; the comparison below ignores case, so a
        // lowercase digest in a manifest still matches.
        var romSha256 = Sha256(romPath);
        // An empty or absent manifest digest skips the check and accepts any file at that path; a
        // mismatch throws rather than booting saves meant for another dump.
        if (!string.IsNullOrEmpty(host.Sha256) && !string.Equals(romSha256, host.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new FileNotFoundException(
                $"The ROM at '{romPath}' is not the dump '{manifest.Name}' was built against.", romPath);
        }

        // The scope comes from the manifest id alone, so moving or renaming the bundle keeps the
        // same battery, and two layouts with the same id share one.
        var scope = CabinetScope.ForLayout(manifest.Id);

        // Flat saves from older builds are brought into the scope before anything reads from it.
        CabinetScope.MigrateLegacyState(scope);

        // The host's CompactFlash path is taken from its own ROM entry first and the manifest's
        // shared path second, with the ROM's folder as the last resort. A sibling host on board 2
        // gets HostBoardSeat 3.
        var profile = new CabinetProfile(
            RomPath: romPath,
            CompactFlashRoot: ResolveCompactFlashRoot(host.CompactFlashPath ?? manifest.CompactFlashPath, romPath, bundlePath),
            RomSha256: romSha256,
            BatteryPath: CabinetScope.BatteryPath(scope),
            MachineStatePath: CabinetScope.MachineStatePath(scope),
            AutoCommission: IsPTP(romSha256),
            LayoutPath: bundlePath,
            LayoutId: manifest.Id,
            Name: string.IsNullOrWhiteSpace(manifest.Name) ? Path.GetFileNameWithoutExtension(bundlePath) : manifest.Name)
        {
            Stations = BuildStations(manifest, bundlePath, scope, siblingHost?.Board),
            DoorRestsClosedCircuit = IsDoubleDeckerMaster(romSha256),
            HostBoardSeat = siblingHost is null ? null : siblingHost.Board + 1,
            HostBoardNumber = host.Board,
            HostFitment = host.Fitment,
        };

        return profile;
    }

    /// <summary>
    /// Whether the rom is the master-microcode Double Decker, whose coin door sensor rests
    /// closed-circuit. See <see cref="CabinetProfile.DoorRestsClosedCircuit"/>.
    /// </summary>
    private static bool IsDoubleDeckerMaster(string romSha256)
        => string.Equals(romSha256, DoubleDeckerMasterRomSha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every sibling cabinet rom riding the host's harness, in ascending board order, each with its
    /// own bank image, CompactFlash tree, battery, and IO-board plug. The plug is chosen by the
    /// rom's content digest, computed here from the image rather than trusted from the manifest.
    /// </summary>
    /// <param name="hostSeatBoard">
    /// The host's own board when the host is itself a station-role ROM; that board is left out here.
    /// </param>
    private static IReadOnlyList<CabinetStationProfile> BuildStations(
        LayoutManifest manifest, string bundlePath, string scope, int? hostSeatBoard = null)
    {
        var stations = new List<CabinetStationProfile>();
        // Each resolved path's digest is cached, so boards loading the same ROM file have it
        // parsed once; keys compare without case.
        var digestByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // A host that is itself a station-role ROM is the profile's own board, not a station.
        foreach (var rom in manifest.Roms
                     .Where(rom => rom.Role is RomRole.Player or RomRole.Sibling && rom.Board != hostSeatBoard)
                     .OrderBy(rom => rom.Board))
        {
            // Station ROMs are found the same way as the host's, and one missing ROM stops the
            // whole profile.
            var path = ResolveRom(rom.Path, bundlePath)
                ?? throw new FileNotFoundException(
                    $"The layout '{manifest.Name}' references a station ROM that is not here.", rom.Path);

            if (!digestByPath.TryGetValue(path, out var digest))
            {
                // The digest comes from S19Image.Load, not from the file-hash helper used for the
                // host, and CabinetPlugs.ForProgram picks the station's plug from it.
                digest = S19Image.Load(path).Sha256;
                digestByPath[path] = digest;
            }

            // Each station gets its own battery keyed by scope and board, for example
            // battery-<scope>-b3.nvram for board 3, and a plug nibble for its board plus one.
            stations.Add(new CabinetStationProfile(
                rom.Board,
                path,
                ResolveCompactFlashRoot(rom.CompactFlashPath ?? manifest.CompactFlashPath, path, bundlePath),
                CabinetScope.StationBatteryPath(scope, rom.Board),
                PlutoFpga.PlugNibbleForTerminal(rom.Board + 1),
                Dalvidex.Core.CabinetPlugs.ForProgram(digest))
            {
                Fitment = rom.Fitment,
            });
        }

        return stations;
    }

    /// <summary>Builds a one-off cabinet that ignores the manifest and plays a bare rom file.</summary>
    /// <remarks>
    /// There is no layout, so there are no stations; the scope still comes from the ROM bytes.
    /// </remarks>
    public static CabinetProfile FromRom(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        // Made absolute against the current directory, so RomPath is a full path whatever was
        // passed in.
        var fullPath = Path.GetFullPath(romPath);
        var hash = Sha256(fullPath);
        // Unlike FromLayout, no flat saves are migrated into this scope.
        var scope = CabinetScope.ForRom(hash);

        // The name is the file name without its extension, so C:\roms\game.s19 shows as game, and
        // the CompactFlash root is always the ROM's folder.
        return new CabinetProfile(
            RomPath: fullPath,
            CompactFlashRoot: DeriveCompactFlashRoot(fullPath),
            RomSha256: hash,
            BatteryPath: CabinetScope.BatteryPath(scope),
            MachineStatePath: CabinetScope.MachineStatePath(scope),
            AutoCommission: IsPTP(hash),
            LayoutPath: null,
            LayoutId: null,
            Name: Path.GetFileNameWithoutExtension(fullPath))
        {
            DoorRestsClosedCircuit = IsDoubleDeckerMaster(hash),
        };
    }

    /// <summary>Whether the rom is Pit &amp; Ball, whose booted microcode needs the ball meter corrected and coins gated.</summary>
    public static bool IsPTP(string romSha256)
        => string.Equals(romSha256, PTPRomSha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Locates a rom reference: absolute paths are used as given; relative references are resolved
    /// against the roots from <see cref="SearchRoots"/>. <c>null</c> when nothing answers.
    /// </summary>
    public static string? ResolveRom(string reference, string? bundlePath)
    {
        // A blank reference gives null, which callers turn into their own FileNotFoundException.
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }

        // Manifests may use '/', so roms/a.bin becomes roms\a.bin on Windows before any check.
        var native = reference.Replace('/', Path.DirectorySeparatorChar);
        // A rooted path is never searched for: it exists where it was given, or the result is
        // null.
        if (Path.IsPathRooted(native))
        {
            return File.Exists(native) ? Path.GetFullPath(native) : null;
        }

        // SearchRoots is lazy, so the first hit ends the walk and later roots, including the
        // repository search, are never computed.
        foreach (var root in SearchRoots(bundlePath))
        {
            var candidate = Path.Combine(root, native);
            if (File.Exists(candidate))
            {
                return Path.GetFullPath(candidate);
            }
        }

        return null;
    }

    /// <summary>
    /// Where a relative reference is looked for: the machine's card cache (where a bundle's embedded
    /// cards were extracted), the bundle's own folder, the source checkout, and the running
    /// program's folder — in that order, so a bundle wins over a loose file of the same name.
    /// </summary>
    private static IEnumerable<string> SearchRoots(string? bundlePath)
    {
        // This is an iterator: nothing runs until it is enumerated, and each enumeration runs it
        // again, extraction included.
        if (bundlePath is not null)
        {
            // A null result skips the card cache and leaves the other roots in play.
            var extracted = EmbeddedCards.EnsureExtracted(bundlePath, CardCacheRoot());
            if (extracted is not null)
            {
                yield return extracted;
            }
        }

        if (bundlePath is not null)
        {
            // The bundle path is made absolute first, so a relative bundle still yields a folder;
            // an empty folder name is skipped.
            var directory = Path.GetDirectoryName(Path.GetFullPath(bundlePath));
            if (directory is { Length: > 0 })
            {
                yield return directory;
            }
        }

        var repo = RepositoryRoot();
        if (repo is not null)
        {
            yield return repo;
        }

        // Always the last root, so there is somewhere to look even with no bundle and no checkout.
        yield return AppContext.BaseDirectory;
    }

    /// <summary>The per-machine folder embedded cards are extracted into before they are mounted.</summary>
    private static string CardCacheRoot()
        => Path.Combine(DalvidexDataDirectory.Resolve(), "card-cache");

    /// <summary>
    /// Walks up from the program's folder, then from the current folder, looking for the repository
    /// root, which owns the solution file.
    /// </summary>
    public static string? RepositoryRoot()
    {
        // The program folder is walked up to the drive root before the current folder is tried at
        // all.
        foreach (var start in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
        {
            var directory = new DirectoryInfo(Path.GetFullPath(start));

            while (directory is not null)
            {
                // The first folder upward that holds this file wins.
                if (File.Exists(Path.Combine(directory.FullName, "DALVIDEX.slnx")))
                {
                    return directory.FullName;
                }

                directory = directory.Parent;
            }
        }

        return null;
    }

    private static string ResolveCompactFlashRoot(string? declared, string romPath, string? bundlePath)
    {
        // With no declared path, the ROM's own folder serves as the CompactFlash root.
        if (string.IsNullOrEmpty(declared))
        {
            return DeriveCompactFlashRoot(romPath);
        }

        // Unlike a ROM reference, a rooted path that does not exist is not the end; it goes on to
        // the search and then to the ROM's folder.
        var native = declared!.Replace('/', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(native) && Directory.Exists(native))
        {
            return Path.GetFullPath(native);
        }

        foreach (var root in SearchRoots(bundlePath))
        {
            // Path.Combine returns native unchanged when it is rooted, so a missing rooted path
            // tests the same directory at every root.
            var candidate = Path.Combine(root, native);
            if (Directory.Exists(candidate))
            {
                return Path.GetFullPath(candidate);
            }
        }

        // A declared path that nothing answers is not an error; the ROM's folder is used instead.
        return DeriveCompactFlashRoot(romPath);
    }

    /// <summary>
    /// GetDirectoryName returns null for a drive root such as C:\, which then falls back to the
    /// program folder.
    /// </summary>
    private static string DeriveCompactFlashRoot(string romPath)
        => Path.GetDirectoryName(romPath) ?? AppContext.BaseDirectory;

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        // The whole file is hashed as a stream, and the result is 64 uppercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
}
