/*
 * Restores the layouts shipped with the build into the user's layouts folder. Each shipped bundle
 * is compared byte for byte with the file of the same name in the folder: a file that already
 * matches is left alone and counted as unchanged, anything else is overwritten from the shipped
 * copy. Layouts saved under other names are never touched. Failures are thrown to the caller,
 * which reports them.
 */

namespace Dalvidex.WinUI;

/// <summary>What a factory reset did: the library files it wrote, and those already up to date.</summary>
internal sealed record LayoutResetSummary(IReadOnlyList<string> Updated, IReadOnlyList<string> Unchanged);

/// <summary>The shipped layouts and the user's copies of them.</summary>
internal static class BundleRepository
{
    /// <summary>Puts every shipped layout back, as it shipped, into <paramref name="layoutsFolder"/>.</summary>
    internal static LayoutResetSummary FactoryResetLayouts(string layoutsFolder) =>
        FactoryResetLayouts(LayoutsLocation.ListShippedBundles(), layoutsFolder);

    internal static LayoutResetSummary FactoryResetLayouts(IReadOnlyList<string> shipped, string layoutsFolder)
    {
        ArgumentNullException.ThrowIfNull(shipped);
        ArgumentException.ThrowIfNullOrWhiteSpace(layoutsFolder);
        Directory.CreateDirectory(layoutsFolder);
        var updated = new List<string>();
        var unchanged = new List<string>();
        foreach (string source in shipped)
        {
            string target = Path.Combine(layoutsFolder, Path.GetFileName(source));
            // A shipped bundle that is itself the library file, or a library file with the same
            // bytes, has nothing to restore.
            if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)
                || (File.Exists(target) && File.ReadAllBytes(target).AsSpan().SequenceEqual(File.ReadAllBytes(source))))
            {
                unchanged.Add(target);
                continue;
            }
            File.Copy(source, target, overwrite: true);
            updated.Add(target);
        }
        return new LayoutResetSummary(updated, unchanged);
    }
}
