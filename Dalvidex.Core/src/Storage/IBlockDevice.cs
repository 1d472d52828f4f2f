/*
 * Sector-addressed storage that reads and writes whole sectors by LBA and exposes sector size and
 * count.
 */
namespace Dalvidex.Core.Storage;

public interface IBlockDevice
{
    int SectorSize { get; }
    uint SectorCount { get; }
    void ReadSector(uint lba, Span<byte> destination);
    void WriteSector(uint lba, ReadOnlySpan<byte> source);
}
