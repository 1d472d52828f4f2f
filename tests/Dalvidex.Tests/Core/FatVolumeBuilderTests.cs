using System.Buffers.Binary;
using System.Text;
using Dalvidex.Core.Storage;

namespace Dalvidex.Tests.Core;

public sealed class FatVolumeBuilderTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("dalvidex-fat-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Build_Fat16_PutsTheProgramFolderFilesInTheRootReadableBySector()
    {
        var root = _root;
        var program = Directory.CreateDirectory(Path.Combine(root, "Standard")).FullName;
        var contents = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("S0030000FC\n", 600)));
        File.WriteAllBytes(Path.Combine(program, "dram.s19"), contents);
        File.WriteAllText(Path.Combine(program, "A long file name.txt"), "x");

        var card = FatVolumeBuilder.Build(root, FatFileSystemType.Fat16);

        var sector = new byte[card.SectorSize];
        card.ReadSector(0, sector);
        Assert.Equal(0xAA55, BinaryPrimitives.ReadUInt16LittleEndian(sector.AsSpan(510)));
        Assert.Equal(0x06, sector[450]);
        var partitionStart = BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(454));

        card.ReadSector(partitionStart, sector);
        int sectorsPerCluster = sector[13];
        int reserved = BinaryPrimitives.ReadUInt16LittleEndian(sector.AsSpan(14));
        int fatCount = sector[16];
        int rootEntries = BinaryPrimitives.ReadUInt16LittleEndian(sector.AsSpan(17));
        int sectorsPerFat = BinaryPrimitives.ReadUInt16LittleEndian(sector.AsSpan(22));
        var rootStart = partitionStart + (uint)(reserved + fatCount * sectorsPerFat);
        var dataStart = rootStart + (uint)(rootEntries * 32 / card.SectorSize);

        var names = new List<string>();
        (ushort Cluster, uint Size)? dram = null;
        for (uint index = 0; index < rootEntries * 32 / card.SectorSize; index++)
        {
            card.ReadSector(rootStart + index, sector);
            for (var entry = 0; entry < card.SectorSize; entry += 32)
            {
                if (sector[entry] == 0 || sector[entry + 11] == 0x0F)
                    continue;
                var name = Encoding.ASCII.GetString(sector, entry, 11);
                names.Add(name);
                if (name == "DRAM    S19")
                    dram = (BinaryPrimitives.ReadUInt16LittleEndian(sector.AsSpan(entry + 26)),
                        BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(entry + 28)));
            }
        }

        Assert.Contains("STANDARD   ", names);
        Assert.Contains("A_LONG~1TXT", names);
        Assert.NotNull(dram);
        Assert.Equal((uint)contents.Length, dram.Value.Size);
        var read = new byte[(contents.Length + card.SectorSize - 1) / card.SectorSize * card.SectorSize];
        var first = dataStart + (uint)((dram.Value.Cluster - 2) * sectorsPerCluster);
        for (var index = 0; index < read.Length / card.SectorSize; index++)
            card.ReadSector(first + (uint)index, read.AsSpan(index * card.SectorSize, card.SectorSize));
        Assert.Equal(contents, read[..contents.Length]);
    }

    [Fact]
    public void Build_ADirectorysDotDotNamesItsParentsClusterAndTheRootAsZero()
    {
        var program = Directory.CreateDirectory(Path.Combine(_root, "Standard", "Sub")).Parent!.FullName;
        File.WriteAllText(Path.Combine(program, "dram.s19"), "S0030000FC\n");

        foreach (var type in new[] { FatFileSystemType.Fat16, FatFileSystemType.Fat32 })
        {
            var card = FatVolumeBuilder.Build(_root, type);
            var sector = new byte[card.SectorSize];
            card.ReadSector(0, sector);
            var partitionStart = BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(454));
            card.ReadSector(partitionStart, sector);
            uint sectorsPerCluster = sector[13];
            uint sectorsPerFat = BinaryPrimitives.ReadUInt16LittleEndian(sector.AsSpan(22));
            if (sectorsPerFat == 0)
                sectorsPerFat = BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(36));
            var rootCluster = type == FatFileSystemType.Fat32 ? BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(44)) : 0u;
            var rootStart = partitionStart + BinaryPrimitives.ReadUInt16LittleEndian(sector.AsSpan(14)) + sector[16] * sectorsPerFat;
            var dataStart = rootStart + BinaryPrimitives.ReadUInt16LittleEndian(sector.AsSpan(17)) * 32u / (uint)card.SectorSize;

            uint ClusterOf(uint directory, string name)
            {
                card.ReadSector(directory == 0 ? rootStart : dataStart + (directory - 2) * sectorsPerCluster, sector);
                var entry = Enumerable.Range(0, card.SectorSize / 32).Select(index => index * 32)
                    .First(offset => Encoding.ASCII.GetString(sector, offset, 11) == name);
                return (uint)BinaryPrimitives.ReadUInt16LittleEndian(sector.AsSpan(entry + 20)) << 16
                    | BinaryPrimitives.ReadUInt16LittleEndian(sector.AsSpan(entry + 26));
            }

            var standard = ClusterOf(rootCluster, "STANDARD   ");
            Assert.Equal(0u, ClusterOf(standard, "..         "));
            Assert.Equal(standard, ClusterOf(ClusterOf(standard, "SUB        "), "..         "));
        }
    }

    [Fact]
    public void Build_Fat16_RefusesContentBeyondItsClusterLimit()
    {
        var program = Directory.CreateDirectory(Path.Combine(_root, "Standard")).FullName;
        File.WriteAllText(Path.Combine(program, "dram.s19"), "S0030000FC\n");
        using (var large = File.Create(Path.Combine(program, "large.bin")))
            large.SetLength(300L * 1024 * 1024);

        Assert.Throws<InvalidDataException>(() => FatVolumeBuilder.Build(_root, FatFileSystemType.Fat16));
    }

    [Fact]
    public void ResolveCardSource_RefusesARootWithTwoProgramFolders()
    {
        var root = _root;
        foreach (var folder in new[] { "One", "Two" })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, folder)).FullName, "dram.s19"), "");

        Assert.Throws<InvalidDataException>(() => FatVolumeBuilder.ResolveCardSource(root));
    }
}
