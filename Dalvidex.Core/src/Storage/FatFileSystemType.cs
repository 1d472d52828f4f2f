/*
 * The two FAT file system types named here: FAT16 and FAT32.
 */
namespace Dalvidex.Core.Storage;

public enum FatFileSystemType
{
    Fat16,
    Fat32
}
