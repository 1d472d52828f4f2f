/*
 * One node of the folder tree that FatVolumeBuilder turns into a FAT volume. The source fields
 * (name, kind, source path and size) are set when the tree is read from disk; the 8.3 name, the
 * long-name slot count and the cluster range are filled in by the later build steps.
 */
namespace Dalvidex.Core.Storage;

internal sealed class FatTreeEntry
{
    public string Name { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    /// <summary>
    /// The file on disk whose bytes the volume carries; empty for a directory.
    /// </summary>
    public string SourcePath { get; set; } = string.Empty;
    public uint Size { get; set; }
    public List<FatTreeEntry> Children { get; } = new();
    /// <summary>
    /// The 11-byte space-padded 8.3 name as stored in a directory entry.
    /// </summary>
    public byte[] ShortName { get; set; } = [];
    public int LongNameEntryCount { get; set; }
    public uint FirstCluster { get; set; }
    public uint ClusterCount { get; set; }
}
