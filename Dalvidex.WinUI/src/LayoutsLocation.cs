/*
 * Says where layout bundles live: the library folder the settings name (the user's layouts folder
 * under the data directory when they name none) and the shipped folder deployed beside the app.
 * Listing takes the .dalvidex files at the top of a folder only, so the generated faces kept in
 * the shipped folder's subfolders are not offered as machines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dalvidex.WinUI;

/// <summary>
/// The folders layout bundles are read from and saved to.
/// </summary>
internal static class LayoutsLocation
{
    private const string BundlePattern = "*.dalvidex";

    /// <summary>The user's layouts folder when the settings name none.</summary>
    public static string DefaultUserFolder => Path.Combine(DalvidexStorage.DataDirectory, "layouts");

    /// <summary>The library folder: the one the settings name, else <see cref="DefaultUserFolder"/>.</summary>
    public static string Resolve(CabinetSettings settings) => settings.LayoutsFolder ?? DefaultUserFolder;

    /// <summary>The layouts deployed with the app, or <c>null</c> when this build ships none.</summary>
    public static string? ShippedFolder()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Layouts");
        return Directory.Exists(folder) ? folder : null;
    }

    /// <summary>The bundles deployed with the app, by path.</summary>
    public static IReadOnlyList<string> ListShippedBundles() => List(ShippedFolder());

    /// <summary>The bundles in the library folder, by path.</summary>
    public static IReadOnlyList<string> ListLibraryBundles(CabinetSettings settings) => List(Resolve(settings));

    /// <summary>Every bundle the app can open from its folders: the library's, then the shipped ones.</summary>
    public static IReadOnlyList<string> ListBundles(CabinetSettings settings) =>
        [.. ListLibraryBundles(settings), .. ListShippedBundles()];

    /// <summary>
    /// The bundle called <paramref name="fileName"/>: the library's copy, which the user may have
    /// changed, before the shipped one; <c>null</c> when neither folder has it.
    /// </summary>
    public static string? Find(CabinetSettings settings, string fileName) =>
        new[] { Resolve(settings), ShippedFolder() }
            .OfType<string>()
            .Select(folder => Path.Combine(folder, fileName))
            .FirstOrDefault(File.Exists);

    /// <summary>Whether <paramref name="path"/> is a bundle deployed with the app, which an update replaces.</summary>
    public static bool IsDeployedShippedPath(string? path)
    {
        if (path is null || ShippedFolder() is not { } shipped)
        {
            return false;
        }

        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(shipped)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Where a file dialog for <paramref name="layoutPath"/> opens: beside the open layout, unless it
    /// has none or is a shipped one, which is never saved back; then the library folder.
    /// </summary>
    public static string StartFolderFor(CabinetSettings settings, string? layoutPath) =>
        layoutPath is not null && !IsDeployedShippedPath(layoutPath) && Path.GetDirectoryName(Path.GetFullPath(layoutPath)) is { Length: > 0 } folder
            ? folder
            : Resolve(settings);

    private static IReadOnlyList<string> List(string? folder) =>
        folder is not null && Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, BundlePattern).Order(StringComparer.OrdinalIgnoreCase).ToList()
            : [];
}
