/*
 * Immutable records the main window keeps for an imported sprite, a linked source bundle, and a
 * recently opened file.
 */
using Dalvidex.Layout;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow
{
    private sealed partial record ImportedSprite(string AssetPath, int Width, int Height, bool Keyed);

    /// <summary>
    /// Record equality compares Assets with the dictionary's own Equals, so an ordinary dictionary
    /// is compared by reference.
    /// </summary>
    private sealed record LinkedSource(LayoutManifest Face, IReadOnlyDictionary<string, byte[]> Assets, RomBinding Binding, string RomSha256, string BundlePath);

    private sealed record RecentEntry(string FileName, string FullPath);
}
