/*
 * Turns a folder tree into a zero-filled byte array holding an MBR-partitioned FAT16 or FAT32
 * volume, and wraps it as a writable block device. Build runs a fixed pipeline: resolve the volume
 * root and program folder, mirror the folders into a tree of FatTreeEntry nodes, give each node
 * its 8.3 name and long-name slot count, pick the smallest card whose layout fits, hand out
 * contiguous cluster ranges in depth-first order, then write boot sectors, FAT copies, directory
 * tables and file contents. Every writer reads the FirstCluster and ClusterCount values that
 * allocation stores on the tree nodes, so the steps must run in that order.
 */
using System.Buffers.Binary;
using System.Text;

namespace Dalvidex.Core.Storage;

/// <summary>
/// Synthesises the CompactFlash dump as a one-partition FAT volume from a folder on disk.
/// The caller picks FAT16 or FAT32. The card is the smallest supported size that holds the
/// tree. A FAT16 volume keeps the classic fixed root directory; FAT32 gets a root directory
/// chain and a FSInfo sector. Layout:
///
///   sector 0       MBR, one partition entry: type 0x6/0xB, start 2048, length = rest of the card.
///   sector 2048    BPB: 512-byte sectors, 8 sectors/cluster (4 KiB), 32 reserved
///                  sectors (FAT32) or 1 (FAT16), 2 FAT copies, media 0xF8,
///                  32 sectors per track, 64 heads, 2048 hidden sectors.
///   FAT            cluster chains, allocated in depth-first tree order.
///   data area      the root directory cluster chain (FAT32), then every directory and file
///                  in depth-first order (subdirectories before files).
///
/// A standalone program folder is resolved inside the root: the one reserved name
/// (Standard, matching the CompactFlash tool naming convention) wins, otherwise the single
/// folder holding the program file. Anything beyond 8.3 naming is encoded as VFAT long-name
/// entries, so dated files and other names that do not fit 8.3 still reach the program unchanged.
/// </summary>
public static class FatVolumeBuilder
{
    const int SectorSize = 512;

    /// <summary>CompactFlash sizes span 64 MB to 1 GB — powers of two from 131072 sectors.</summary>
    const uint MinimumTotalSectors = 16384 * 8;
    const uint MaximumTotalSectors = 16384 * 128;

    /// <summary>File whose presence marks the program folder.</summary>
    const string ProgramFileName = "dram.s19";

    /// <summary>
    /// Sector numbers in this builder are absolute on the card; the partition, and so its boot
    /// sector, starts here, and CalculateLayout subtracts it from the card size.
    /// </summary>
    const uint PartitionStartSector = 2048;
    const byte SectorsPerCluster = 8;
    /// <summary>A FAT16 volume holds at most this many clusters; a card laid out with more is FAT32.</summary>
    const uint MaximumFat16Clusters = 65524;
    const uint FatCopies = 2;
    /// <summary>
    /// 512 entries of 32 bytes fill exactly the 32 root sectors CalculateLayout reserves for FAT16.
    /// </summary>
    const ushort Fat16RootEntryCount = 512;
    const string VolumeLabel = "DALVIDEX CF";

    /// <summary>
    /// Besides A–Z and 0–9, only these characters are accepted in 8.3 names; anything else forces
    /// long-name entries, or becomes '_' when mangled.
    /// </summary>
    const string AllowedShortNamePunctuation = "$%'-_@~`!(){}^#&";
    const byte LongNameAttribute = 0x0F;
    const byte LastLongEntryFlag = 0x40;
    /// <summary>
    /// Each VFAT entry holds 13 UTF-16 units, so a 20-unit name needs (20 + 12) / 13 = 2 entries.
    /// </summary>
    const int LongNameUnitsPerEntry = 13;
    const int LongNameMaximumLength = 255;

    public static MemoryBlockDevice Build(
        string cardPath,
        FatFileSystemType fileSystemType = FatFileSystemType.Fat32)
    {
        var source = ResolveCardSource(cardPath);
        var root = BuildSourceTree(source);
        // Short names must exist before sizing because long-name slots enlarge directory tables,
        // and clusters must be allocated before any writer runs because the FAT, directory entries
        // and data offsets all read the allocated cluster numbers.
        AssignShortNames(root);
        var layout = CalculateLayout(fileSystemType, ChooseTotalSectors(root, fileSystemType));
        AllocateClusters(root, layout);

        // The array starts zeroed, so unused directory slots read as end markers, unwritten FAT
        // entries as free and bytes past a file's length as zero; the largest card, 2,097,152
        // sectors, is exactly 1 GiB and still fits the checked int.
        var image = new byte[checked((int)layout.TotalSectors * SectorSize)];
        WriteMasterBootRecord(image, fileSystemType, layout);
        WriteBootStructures(image, layout);
        WriteFatCopies(image, root, layout);
        WriteDirectoriesAndFiles(image, root, layout);

        return new MemoryBlockDevice(image, takeOwnership: true);
    }

    /// <summary>
    /// Resolves a card source to the folder whose <c>dram.s19</c> is the program and the
    /// folder the volume is synthesised from. When the program file sits in the given folder,
    /// that folder is the program folder and its parent the volume root. Otherwise the given
    /// folder is the volume root and the program folder lies inside it: the folder named
    /// Standard (the CompactFlash tool naming convention), otherwise the single program folder.
    /// </summary>
    public static CardSource ResolveCardSource(string cardPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cardPath);

        // Trailing separators are removed so the path's last segment is the folder name that
        // GetFileName and GetParent work from.
        var root = Path.GetFullPath(cardPath).TrimEnd(Path.DirectorySeparatorChar);
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException("CompactFlash root not found: " + root);

        // When the given folder holds the program, its parent becomes the volume root; a folder
        // with no parent serves as both, which BuildSourceTree detects by comparing the two paths.
        if (File.Exists(Path.Combine(root, ProgramFileName)))
            return new CardSource(Directory.GetParent(root)?.FullName ?? root, root);

        var folders = Directory.EnumerateDirectories(root)
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToList();
        // Standard is chosen by name alone, case-insensitively, without checking that it contains
        // dram.s19.
        var standard = folders.FirstOrDefault(path =>
            Path.GetFileName(path).Equals("Standard", StringComparison.OrdinalIgnoreCase));
        if (standard is not null)
            return new CardSource(root, standard);

        // Only immediate subfolders are searched; zero or several matches throw, and the message
        // lists the candidates.
        var programFolders = folders.Where(path => File.Exists(Path.Combine(path, ProgramFileName))).ToList();
        return programFolders.Count switch
        {
            1 => new CardSource(root, programFolders[0]),
            > 1 => throw new InvalidDataException(
                $"CompactFlash root '{root}' holds more than one program folder " +
                $"({string.Join(", ", programFolders.Select(Path.GetFileName))}); name the one to boot " +
                "by supplying the folder its dram.s19 sits in."),
            _ => throw new InvalidDataException(
                $"CompactFlash root '{root}' holds no program: neither it nor any folder on it " +
                $"contains {ProgramFileName}."),
        };
    }

    /// <summary>
    /// Builds the volume's root node. With a separate volume root, every subfolder is mirrored as a
    /// root subdirectory, the program folder included, and the program folder's contents are also
    /// copied into the root itself, so program files appear both at the top level and inside their
    /// folder. No file contents are read here; nodes record source paths and sizes only.
    /// </summary>
    static FatTreeEntry BuildSourceTree(CardSource source)
    {
        var root = new FatTreeEntry { Name = string.Empty, IsDirectory = true };

        FatTreeEntry programDirectory;
        if (string.Equals(source.VolumeRoot, source.ProgramDirectory, StringComparison.OrdinalIgnoreCase))
        {
            programDirectory = BuildDirectoryEntry(source.ProgramDirectory);
        }
        else
        {
            // Non-program subdirectories ride along in the synthesised volume.
            foreach (var subdirectory in Directory.EnumerateDirectories(source.VolumeRoot)
                         .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                root.Children.Add(BuildDirectoryEntry(subdirectory));
            }

            // The program folder's node is reused from the mirrored subdirectories when its name
            // matches, otherwise read from disk again.
            programDirectory = root.Children.FirstOrDefault(entry =>
                entry.Name.Equals(Path.GetFileName(source.ProgramDirectory), StringComparison.OrdinalIgnoreCase))
                ?? BuildDirectoryEntry(source.ProgramDirectory);
        }

        // Clones are added rather than shared nodes because each node carries its own short name,
        // first cluster and cluster count; a node listed in two directories would be allocated
        // twice, the later allocation overwriting the first, and FindParent, which matches by
        // reference, could return the wrong parent.
        foreach (var child in programDirectory.Children)
            root.Children.Add(CloneEntry(child));

        return root;
    }

    /// <summary>
    /// Recursively mirrors a folder, ordering names case-insensitively with subdirectories before
    /// files; that order becomes the on-volume entry order and, through
    /// EnumerateChildrenDepthFirst, the cluster order.
    /// </summary>
    static FatTreeEntry BuildDirectoryEntry(string directoryPath)
    {
        var entry = new FatTreeEntry { Name = Path.GetFileName(directoryPath), IsDirectory = true };

        // Subdirectories first, then loose files.
        foreach (var childDirectory in Directory.EnumerateDirectories(directoryPath)
                     .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            entry.Children.Add(BuildDirectoryEntry(childDirectory));
        }

        foreach (var file in Directory.EnumerateFiles(directoryPath)
                     .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            entry.Children.Add(BuildFileEntry(file));
        }

        return entry;
    }

    /// <summary>
    /// Deep copy of a node and its subtree; only the source fields are copied because short names
    /// and clusters are assigned later.
    /// </summary>
    static FatTreeEntry CloneEntry(FatTreeEntry entry)
    {
        var clone = new FatTreeEntry
        {
            Name = entry.Name,
            IsDirectory = entry.IsDirectory,
            SourcePath = entry.SourcePath,
            Size = entry.Size,
        };
        foreach (var child in entry.Children)
            clone.Children.Add(CloneEntry(child));
        return clone;
    }

    static FatTreeEntry BuildFileEntry(string filePath)
    {
        var name = Path.GetFileName(filePath);
        var length = new FileInfo(filePath).Length;
        // Directory entries store a 32-bit size, so a longer file is rejected here instead of
        // being truncated by the cast below.
        if (length > uint.MaxValue)
            throw new InvalidDataException("File is too large for FAT: " + filePath);

        return new FatTreeEntry
        {
            Name = name,
            IsDirectory = false,
            SourcePath = filePath,
            Size = (uint)length,
        };
    }

    /// <summary>
    /// Names one directory's children, then recurses into its subdirectories; uniqueness is tracked
    /// per directory, the scope in which FAT names must differ.
    /// </summary>
    static void AssignShortNames(FatTreeEntry directory)
    {
        // Holds 11-character padded forms such as 'DRAM    S19', the same form MangleShortName
        // builds, compared case-insensitively.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unresolved = new List<FatTreeEntry>();

        // Short names first: exact 8.3 names keep their own name (colliding names are
        // not resolved), then the long-name entries get their mangles.
        foreach (var child in directory.Children)
        {
            var shortName = TryEncodeShortName(child.Name);
            if (shortName is not null)
            {
                child.ShortName = shortName;
                child.LongNameEntryCount = 0;
                used.Add(Encoding.ASCII.GetString(shortName));
            }
            else
            {
                unresolved.Add(child);
            }
        }

        foreach (var child in unresolved)
        {
            if (child.Name.Length > LongNameMaximumLength)
                throw new InvalidDataException("Name exceeds the VFAT 255-unit limit: " + child.Name);

            child.ShortName = MangleShortName(child.Name, used);
            // Ceiling division: a 13-unit name needs one entry and a 14-unit name two, each taking
            // a 32-byte slot before the short entry.
            child.LongNameEntryCount = (child.Name.Length + LongNameUnitsPerEntry - 1) / LongNameUnitsPerEntry;
        }

        foreach (var child in directory.Children.Where(entry => entry.IsDirectory))
            AssignShortNames(child);
    }

    /// <summary>
    /// Tries 131072, 262144, 524288, 1048576 and 2097152 sectors in turn and returns the first
    /// whose layout holds the required clusters plus two spare, and for FAT16 stays within its
    /// cluster limit; past the largest it throws.
    /// </summary>
    static uint ChooseTotalSectors(FatTreeEntry root, FatFileSystemType fileSystemType)
    {
        var requiredClusters = RequiredClusters(root, fileSystemType);

        for (var totalSectors = MinimumTotalSectors; totalSectors <= MaximumTotalSectors; totalSectors *= 2)
        {
            var clusterCount = CalculateLayout(fileSystemType, totalSectors).ClusterCount;
            if (fileSystemType == FatFileSystemType.Fat16 && clusterCount > MaximumFat16Clusters)
                break;
            if (requiredClusters + 2 <= clusterCount)
                return totalSectors;
        }

        throw new InvalidDataException(
            $"CompactFlash dump needs {requiredClusters:N0} clusters, more than the largest card " +
            $"DALVIDEX synthesises ({MaximumTotalSectors * SectorSize / (1024 * 1024):N0} MB).");
    }

    /// <summary>
    /// Sums the clusters AllocateClusters will hand out, rounding each directory and file up to
    /// whole 4096-byte clusters: a 4097-byte file needs 2, an empty file 0, and a subdirectory at
    /// least 1 because its dot entries and terminator are always counted.
    /// </summary>
    static uint RequiredClusters(FatTreeEntry root, FatFileSystemType fileSystemType)
    {
        const uint clusterSizeBytes = SectorSize * SectorsPerCluster;

        // FAT16's root directory lives outside the cluster area; FAT32's root is a chain
        // of ordinary clusters.
        var requiredClusters =
            fileSystemType == FatFileSystemType.Fat32
                ? DivideRoundUp(DirectoryByteLength(root, includeDots: false), clusterSizeBytes)
                : 0;

        foreach (var entry in EnumerateChildrenDepthFirst(root))
        {
            var byteLength = entry.IsDirectory ? DirectoryByteLength(entry, includeDots: true) : entry.Size;
            requiredClusters += DivideRoundUp(byteLength, clusterSizeBytes);
        }

        return requiredClusters;
    }

    /// <summary>
    /// FAT size depends on cluster count and cluster count on FAT size, so this iterates: guess one
    /// FAT sector, count clusters in the remaining sectors, size the FAT for that count plus two
    /// reserved entries, and repeat until stable. A 131072-sector FAT32 card has 129024 partition
    /// sectors; pass one yields 16123 clusters needing 126 FAT sectors, pass two 16092 clusters
    /// still needing 126, so data starts at 2048 + 32 + 252 = 2332.
    /// </summary>
    static FatVolumeLayout CalculateLayout(FatFileSystemType fileSystemType, uint totalSectors)
    {
        var partitionSectors = totalSectors - PartitionStartSector;
        var reservedSectors = fileSystemType == FatFileSystemType.Fat32 ? 32u : 1u;
        var rootDirectorySectors = fileSystemType == FatFileSystemType.Fat16 ? 32u : 0u;
        var fatEntryBytes = fileSystemType == FatFileSystemType.Fat32 ? 4u : 2u;
        uint fatSectors = 1;
        uint clusterCount;

        while (true)
        {
            var availableClusterSectors =
                partitionSectors - reservedSectors - rootDirectorySectors - FatCopies * fatSectors;
            // Leftover sectors that do not fill a whole 8-sector cluster stay unused.
            clusterCount = availableClusterSectors / SectorsPerCluster;
            var requiredFatSectors = DivideRoundUp((clusterCount + 2) * fatEntryBytes, SectorSize);
            if (requiredFatSectors == fatSectors)
                break;
            fatSectors = requiredFatSectors;
        }

        var firstDataSector = PartitionStartSector + reservedSectors + FatCopies * fatSectors + rootDirectorySectors;
        return new FatVolumeLayout
        {
            FileSystemType = fileSystemType,
            TotalSectors = totalSectors,
            PartitionSectors = partitionSectors,
            ReservedSectors = reservedSectors,
            FatSectors = fatSectors,
            RootDirectorySectors = rootDirectorySectors,
            FirstDataSector = firstDataSector,
            ClusterCount = clusterCount,
        };
    }

    /// <summary>
    /// Gives each node a contiguous run of clusters in the same depth-first order the writers walk,
    /// so cluster numbers rise through the tree and every chain is consecutive.
    /// </summary>
    static void AllocateClusters(FatTreeEntry root, FatVolumeLayout layout)
    {
        // Cluster 2 holds the first cluster-allocated entry: the root directory cluster
        // chain in FAT32, the first non-empty child in FAT16, whose root sits in its fixed area.
        uint nextCluster = 2;
        if (layout.FileSystemType == FatFileSystemType.Fat32)
        {
            AllocateEntry(root, DirectoryByteLength(root, includeDots: false), ref nextCluster);
        }
        else
        {
            // Each long-name entry takes a root slot of its own, so ten children with two
            // long-name entries each use 30 of the 512 slots.
            var rootDirectoryEntries = root.Children.Count + root.Children.Sum(child => child.LongNameEntryCount);
            if (rootDirectoryEntries > Fat16RootEntryCount)
                throw new InvalidDataException(
                    $"FAT16 root directory needs {rootDirectoryEntries} entries once long names are " +
                    $"counted, but only {Fat16RootEntryCount} fit.");
        }

        foreach (var entry in EnumerateChildrenDepthFirst(root))
        {
            var byteLength = entry.IsDirectory ? DirectoryByteLength(entry, includeDots: true) : entry.Size;
            AllocateEntry(entry, byteLength, ref nextCluster);
        }

        // nextCluster ends one past the last used cluster; valid cluster numbers run from 2 to
        // ClusterCount + 1.
        if (nextCluster > layout.ClusterCount + 2)
            throw new InvalidDataException(
                $"CompactFlash dump allocated {nextCluster - 2:N0} clusters on a card sized for {layout.ClusterCount:N0}.");
    }

    /// <summary>
    /// Zero-length content gets no clusters and keeps FirstCluster 0, which its directory entry
    /// then records.
    /// </summary>
    static void AllocateEntry(FatTreeEntry entry, uint byteLength, ref uint nextCluster)
    {
        if (byteLength == 0)
            return;

        const uint clusterSizeBytes = SectorSize * SectorsPerCluster;
        entry.ClusterCount = DivideRoundUp(byteLength, clusterSizeBytes);
        entry.FirstCluster = nextCluster;
        nextCluster += entry.ClusterCount;
    }

    /// <summary>32-byte entries: "." and ".." when included, every child, and the 0 terminator.</summary>
    static uint DirectoryByteLength(FatTreeEntry directory, bool includeDots)
    {
        // A subdirectory with three children, one of them carrying two long-name entries, needs 3
        // + 2 dots + 1 terminator + 2 = 8 slots, 256 bytes, one cluster.
        int entries = directory.Children.Count + (includeDots ? 2 : 0) + 1;

        // Long-name entries precede their short entry and occupy directory slots too.
        foreach (var child in directory.Children)
            entries += child.LongNameEntryCount;

        return checked((uint)entries * 32);
    }

    /// <summary>
    /// Yields every descendant but not the directory itself, each directory followed immediately by
    /// its subtree; sizing, allocation, FAT writing and data writing all walk this same sequence.
    /// </summary>
    static IEnumerable<FatTreeEntry> EnumerateChildrenDepthFirst(FatTreeEntry directory)
    {
        foreach (var child in directory.Children)
        {
            yield return child;
            if (child.IsDirectory)
            {
                foreach (var descendant in EnumerateChildrenDepthFirst(child))
                    yield return descendant;
            }
        }
    }

    /// <summary>
    /// Fills the first partition entry at 0x1BE: active flag, partition type, LBA start and length;
    /// the CHS fields stay zero, and the 0x55AA signature marks sector 0 as a valid MBR.
    /// </summary>
    static void WriteMasterBootRecord(byte[] image, FatFileSystemType fileSystemType, FatVolumeLayout layout)
    {
        var entry = image.AsSpan(0x1BE, 16);
        entry[0] = 0x80;
        entry[4] = fileSystemType == FatFileSystemType.Fat32 ? (byte)0x0B : (byte)0x06;
        BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], PartitionStartSector);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[12..], layout.PartitionSectors);
        image[510] = 0x55;
        image[511] = 0xAA;
    }

    /// <summary>
    /// Writes the partition's boot sector at the standard BPB offsets: bytes per sector at 0x0B,
    /// then sectors per cluster, reserved sectors, FAT count, root entry count, media byte, 16-bit
    /// FAT size, track geometry, hidden sectors and the 32-bit total at 0x20. The 16-bit total at
    /// 0x13 stays zero so readers use the 32-bit one.
    /// </summary>
    static void WriteBootStructures(byte[] image, FatVolumeLayout layout)
    {
        var bootOffset = (int)PartitionStartSector * SectorSize;
        var boot = image.AsSpan(bootOffset, SectorSize);
        // Short jump over the BPB followed by a NOP, the form FAT readers expect in the first
        // three bytes.
        boot[0] = 0xEB;
        boot[1] = 0x58;
        boot[2] = 0x90;
        Encoding.ASCII.GetBytes("DALVIDEX").CopyTo(boot[3..11]);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[11..], SectorSize);
        boot[0x0D] = SectorsPerCluster;
        // Checked, so a reserved count above 65535 throws instead of being truncated.
        BinaryPrimitives.WriteUInt16LittleEndian(boot[0x0E..], checked((ushort)layout.ReservedSectors));
        boot[0x10] = (byte)FatCopies;
        BinaryPrimitives.WriteUInt16LittleEndian(
            boot[0x11..],
            layout.FileSystemType == FatFileSystemType.Fat16 ? Fat16RootEntryCount : (ushort)0);
        boot[0x15] = 0xF8;
        BinaryPrimitives.WriteUInt16LittleEndian(
            boot[0x16..],
            layout.FileSystemType == FatFileSystemType.Fat16 ? checked((ushort)layout.FatSectors) : (ushort)0);
        // Sectors per track and heads; the hidden-sector count written next equals the partition
        // start.
        BinaryPrimitives.WriteUInt16LittleEndian(boot[0x18..], 32);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[0x1A..], 64);
        BinaryPrimitives.WriteUInt32LittleEndian(boot[0x1C..], PartitionStartSector);
        BinaryPrimitives.WriteUInt32LittleEndian(boot[0x20..], layout.PartitionSectors);

        const int bootRecord = 0x200;
        if (layout.FileSystemType == FatFileSystemType.Fat32)
        {
            // FAT32 keeps its FAT size in this 32-bit field and leaves the 16-bit one at 0x16
            // zero, as written above.
            BinaryPrimitives.WriteUInt32LittleEndian(boot[0x24..], layout.FatSectors);
            BinaryPrimitives.WriteUInt32LittleEndian(boot[0x2C..], 2); // root directory chain starts at cluster 2
            BinaryPrimitives.WriteUInt16LittleEndian(boot[0x30..], 1); // FSInfo sector
            BinaryPrimitives.WriteUInt16LittleEndian(boot[0x32..], 6); // BPB backup sector

            WriteExtendedBootRecord(boot, 0x40, "FAT32   ");
            WriteFsInfo(image, layout);

            // VBR backup at sector 6, FSInfo backup at sector 7.
            boot.CopyTo(image.AsSpan(bootOffset + 6 * SectorSize, SectorSize));
            // bootRecord is one sector past the boot sector, the FSInfo sector WriteFsInfo just
            // filled, so this copies it into sector 7.
            image.AsSpan(bootOffset + bootRecord, SectorSize)
                .CopyTo(image.AsSpan(bootOffset + 7 * SectorSize, SectorSize));
        }
        else
        {
            WriteExtendedBootRecord(boot, 0x24, "FAT16   ");
        }

        // The signature is written after the first backup copy, so the copy below repeats it to
        // give sector 6 the signed sector.
        boot[510] = 0x55;
        boot[511] = 0xAA;

        // FAT32 also carries a backup boot sector at sector 6 (the FSInfo backup at 7).
        if (layout.FileSystemType == FatFileSystemType.Fat32)
            boot.CopyTo(image.AsSpan(bootOffset + 6 * SectorSize, SectorSize));
    }

    /// <summary>
    /// Extended boot record for both types at their different offsets (0x40 for FAT32, 0x24 for
    /// FAT16): drive number 0x80, boot signature 0x29, volume ID, 11-byte space-padded label and
    /// 8-byte type string.
    /// </summary>
    static void WriteExtendedBootRecord(Span<byte> boot, int offset, string typeLabel)
    {
        boot[offset] = 0x80;
        boot[offset + 2] = 0x29;
        BinaryPrimitives.WriteUInt32LittleEndian(boot[(offset + 3)..], 0x50464D45); // "DALVIDEX"
        Encoding.ASCII.GetBytes(VolumeLabel.PadRight(11)).CopyTo(boot[(offset + 7)..]);
        Encoding.ASCII.GetBytes(typeLabel).CopyTo(boot[(offset + 18)..]);
    }

    static void WriteFsInfo(byte[] image, FatVolumeLayout layout)
    {
        // Partition sector 1, the sector the FAT32 BPB names at 0x30.
        const int fsInfoOffset = (int)(PartitionStartSector + 1) * SectorSize;
        var fsInfo = image.AsSpan(fsInfoOffset, SectorSize);
        // Lead and structure signatures, free-cluster count and next-free hint both 0xFFFFFFFF
        // meaning unknown, then the trail signature; the rest of the sector stays zero.
        BinaryPrimitives.WriteUInt32LittleEndian(fsInfo, 0x41615252);
        BinaryPrimitives.WriteUInt32LittleEndian(fsInfo[484..], 0x61417272);
        BinaryPrimitives.WriteUInt32LittleEndian(fsInfo[488..], 0xFFFFFFFF);
        BinaryPrimitives.WriteUInt32LittleEndian(fsInfo[492..], 0xFFFFFFFF);
        BinaryPrimitives.WriteUInt32LittleEndian(fsInfo[508..], 0xAA550000);
    }

    /// <summary>
    /// Builds one FAT in a separate buffer and copies it to both FAT positions, so the two copies
    /// are identical.
    /// </summary>
    static void WriteFatCopies(byte[] image, FatTreeEntry root, FatVolumeLayout layout)
    {
        var fat = new byte[checked((int)layout.FatSectors * SectorSize)];
        if (layout.FileSystemType == FatFileSystemType.Fat32)
        {
            // Entries 0 and 1 are reserved: entry 0 repeats the 0xF8 media byte and entry 1 holds
            // an end-of-chain value.
            WriteFat32Entry(fat, 0, 0x0FFFFFF8);
            WriteFat32Entry(fat, 1, 0x0FFFFFFF);
        }
        else
        {
            WriteFat16Entry(fat, 0, 0xFFF8);
            WriteFat16Entry(fat, 1, 0xFFFF);
        }

        // FAT16's root directory has no cluster chain: it lives in the fixed root-sector
        // area. FAT32's root starts at cluster 2 and chains like any directory.
        if (root.ClusterCount > 0)
            WriteClusterChain(fat, root, layout.FileSystemType);

        foreach (var entry in EnumerateChildrenDepthFirst(root))
        {
            if (entry.ClusterCount > 0)
                WriteClusterChain(fat, entry, layout.FileSystemType);
        }

        // FAT copies sit back to back after the reserved sectors; for the 131072-sector FAT32 card
        // they start at sectors 2080 and 2206.
        var fatStart = PartitionStartSector + layout.ReservedSectors;
        for (uint copy = 0; copy < FatCopies; copy++)
        {
            var fatOffset = checked((int)(fatStart + copy * layout.FatSectors) * SectorSize);
            fat.CopyTo(image, fatOffset);
        }
    }

    /// <summary>
    /// Links a node's clusters in order, each pointing to the next and the last to the end-of-chain
    /// value: FirstCluster 5 with 3 clusters gives 5→6, 6→7, 7→end.
    /// </summary>
    static void WriteClusterChain(byte[] fat, FatTreeEntry entry, FatFileSystemType fileSystemType)
    {
        for (uint cluster = 0; cluster < entry.ClusterCount; cluster++)
        {
            var currentCluster = entry.FirstCluster + cluster;
            var nextValue = cluster + 1 < entry.ClusterCount
                ? currentCluster + 1
                : fileSystemType == FatFileSystemType.Fat32 ? 0x0FFFFFFFu : 0xFFFFu;
            if (fileSystemType == FatFileSystemType.Fat32)
                WriteFat32Entry(fat, currentCluster, nextValue);
            else
                WriteFat16Entry(fat, currentCluster, checked((ushort)nextValue));
        }
    }

    /// <summary>
    /// Entry n occupies bytes 4n to 4n+3; the buffer was sized for ClusterCount + 2 entries, so
    /// every allocated cluster fits.
    /// </summary>
    static void WriteFat32Entry(byte[] fat, uint cluster, uint value)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(fat.AsSpan(checked((int)cluster * 4)), value);
    }

    /// <summary>
    /// Two bytes per entry; the checked conversions in the callers throw on a value above 65535.
    /// </summary>
    static void WriteFat16Entry(byte[] fat, uint cluster, ushort value)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(fat.AsSpan(checked((int)cluster * 2)), value);
    }

    /// <summary>
    /// Writes the root table first, then every subdirectory table, then every non-empty file, each
    /// at the sectors its allocated first cluster maps to.
    /// </summary>
    static void WriteDirectoriesAndFiles(byte[] image, FatTreeEntry root, FatVolumeLayout layout)
    {
        var rootBytes = BuildDirectoryBytes(root, parent: null, layout, includeDots: false);
        if (layout.FileSystemType == FatFileSystemType.Fat32)
        {
            WriteClusterData(image, root, rootBytes, layout);
        }
        else
        {
            // The FAT16 root area sits directly after the second FAT and spans
            // RootDirectorySectors, the same 16384 bytes BuildDirectoryBytes sized for it.
            var rootOffset =
                checked((int)(PartitionStartSector + layout.ReservedSectors + FatCopies * layout.FatSectors) * SectorSize);
            rootBytes.CopyTo(image, rootOffset);
        }

        foreach (var directory in EnumerateChildrenDepthFirst(root).Where(entry => entry.IsDirectory))
        {
            // A top-level subdirectory is given no parent, so its '..' entry names the root as 0.
            var parent = FindParent(root, directory) is var found && ReferenceEquals(found, root) ? null : found;
            WriteClusterData(image, directory, BuildDirectoryBytes(directory, parent, layout, includeDots: true), layout);
        }

        foreach (var file in EnumerateChildrenDepthFirst(root).Where(entry => !entry.IsDirectory))
        {
            // Empty files have no clusters; their entry already records size 0 and cluster 0.
            if (file.Size == 0)
                continue;

            WriteClusterData(image, file, File.ReadAllBytes(file.SourcePath), layout);
        }
    }

    /// <summary>
    /// Depth-first search for the directory that lists target, matched by reference; null when
    /// nothing lists it.
    /// </summary>
    static FatTreeEntry? FindParent(FatTreeEntry current, FatTreeEntry target)
    {
        foreach (var child in current.Children.Where(entry => entry.IsDirectory))
        {
            if (ReferenceEquals(child, target))
                return current;

            var found = FindParent(child, target);
            if (found is not null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// Serialises one directory table into a buffer covering its whole cluster chain, or the fixed
    /// FAT16 root area when it has no clusters, so slots after the last entry stay zero and end the
    /// listing.
    /// </summary>
    static byte[] BuildDirectoryBytes(FatTreeEntry directory, FatTreeEntry? parent, FatVolumeLayout layout, bool includeDots)
    {
        const int clusterBytes = SectorSize * SectorsPerCluster;
        var capacityBytes =
            directory.ClusterCount == 0 ? checked(layout.RootDirectorySectors * SectorSize) : checked(directory.ClusterCount * clusterBytes);

        var bytes = new byte[checked((int)capacityBytes)];
        var entryIndex = 0;

        if (includeDots)
        {
            WriteDirectoryEntry(bytes, entryIndex++, DotName(parent: false), attributes: 0x10, firstCluster: directory.FirstCluster, size: 0);
            // '..' records the parent's first cluster, or 0 when no parent is given.
            var parentCluster = parent?.FirstCluster ?? 0u;
            WriteDirectoryEntry(bytes, entryIndex++, DotName(parent: true), attributes: 0x10, firstCluster: parentCluster, size: 0);
        }

        // Each child's long-name entries go directly before its short entry, the placement VFAT
        // readers rely on to pair them.
        foreach (var child in directory.Children)
        {
            if (child.LongNameEntryCount > 0)
                WriteLongNameEntries(bytes, ref entryIndex, child);

            WriteDirectoryEntry(
                bytes,
                entryIndex++,
                child.ShortName,
                attributes: child.IsDirectory ? (byte)0x10 : (byte)0x20,
                firstCluster: child.FirstCluster,
                size: child.Size);
        }

        return bytes;
    }

    /// <summary>
    /// VFAT long-name entries for one child: the highest ordinal first, every entry carrying
    /// the short-name checksum, padded with the 0/0xFFFF sentinels the fill rule requires.
    /// </summary>
    static void WriteLongNameEntries(byte[] directory, ref int entryIndex, FatTreeEntry child)
    {
        // The checksum ties these entries to the exact 11 bytes of the short entry that follows.
        var checksum = ShortNameChecksum(child.ShortName);
        for (var ordinal = child.LongNameEntryCount; ordinal >= 1; ordinal--)
        {
            var entry = directory.AsSpan(entryIndex++ * 32, 32);
            // Ordinals count down, the first-written entry flagged 0x40 as the last of the
            // sequence; a 20-unit name writes 0x42 holding units 13–19, then 0x01 holding units
            // 0–12.
            entry[0] = (byte)(ordinal | (ordinal == child.LongNameEntryCount ? LastLongEntryFlag : 0));
            entry[11] = LongNameAttribute;
            entry[13] = checksum;
            WriteLongNameFragment(entry, child.Name, (ordinal - 1) * LongNameUnitsPerEntry);
        }
    }

    /// <summary>
    /// The 13 name units one long-name entry carries at offsets 1, 14 and 28: the UTF-16LE
    /// name, a 0 terminator right after it, then 0xFFFF fill.
    /// </summary>
    static void WriteLongNameFragment(Span<byte> entry, string name, int start)
    {
        // Byte offsets of the 13 name units within the 32-byte entry, skipping the attribute, type
        // and checksum bytes at 11–13 and the zero cluster field at 26.
        ReadOnlySpan<byte> unitOffsets = [1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30];
        for (var unit = 0; unit < LongNameUnitsPerEntry; unit++)
        {
            var position = start + unit;
            // For a 20-unit name the entry starting at 13 writes units 13–19, a 0 at 20 and 0xFFFF
            // for 21–25; a name ending exactly on an entry boundary gets no terminator.
            var value = position < name.Length ? name[position] : position == name.Length ? '\0' : '\uFFFF';
            BinaryPrimitives.WriteUInt16LittleEndian(entry[unitOffsets[unit]..], value);
        }
    }

    /// <summary>The rotate-and-add checksum every long-name entry stores for the short name.</summary>
    static byte ShortNameChecksum(ReadOnlySpan<byte> shortName)
    {
        byte checksum = 0;
        foreach (var character in shortName)
            checksum = (byte)((checksum >> 1 | checksum << 7) + character);
        return checksum;
    }

    /// <summary>
    /// Writes one 32-byte short entry: name at 0, attributes at 11, first cluster split into a high
    /// word at 20 and a low word at 26, size at 28; time and date fields stay zero.
    /// </summary>
    static void WriteDirectoryEntry(
        byte[] directory,
        int index,
        byte[] shortName,
        byte attributes,
        uint firstCluster,
        uint size)
    {
        var entry = directory.AsSpan(index * 32, 32);
        shortName.CopyTo(entry);
        entry[11] = attributes;
        // The high word is always zero on FAT16 because its cluster numbers fit 16 bits.
        BinaryPrimitives.WriteUInt16LittleEndian(entry[20..], (ushort)(firstCluster >> 16));
        BinaryPrimitives.WriteUInt16LittleEndian(entry[26..], (ushort)firstCluster);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[28..], size);
    }

    /// <summary>
    /// 8.3 form of the name when it fits, null when VFAT long-name entries are needed. Names
    /// with an empty base (".attr" style) or more than one dot always need long-name entries.
    /// </summary>
    static byte[]? TryEncodeShortName(string name)
    {
        // Splits at the last dot, so 'a.b.c' gets base 'a.b', which the dot check below rejects.
        var extensionDot = name.LastIndexOf('.');
        var baseName = extensionDot < 0 ? name : name[..extensionDot];
        var extension = extensionDot < 0 ? string.Empty : name[(extensionDot + 1)..];
        // Needs a base of 1–8 and an extension of 0–3 characters: 'dram.s19' fits, while '.attr'
        // (empty base) and 'README.TEXT' do not.
        var fits = baseName.Length is >= 1 and <= 8 && extension.Length <= 3
            && (extensionDot < 0 || !name[..extensionDot].Contains('.'));
        if (!fits)
            return null;

        // Names are upper-cased before the character check, so a lowercase name such as
        // 'readme.txt' is stored as 'README  TXT' with no long-name entries.
        baseName = baseName.ToUpperInvariant();
        extension = extension.ToUpperInvariant();
        // Only ASCII letters, digits and the allowed punctuation pass, so the ASCII encoding never
        // meets a character it cannot represent; spaces or non-ASCII letters send the name to
        // mangling.
        return baseName.Concat(extension).All(IsShortNameCharacter)
            ? Encoding.ASCII.GetBytes(baseName.PadRight(8) + extension.PadRight(3))
            : null;
    }

    /// <summary>
    /// Windows-style mangle: base/extension stems at most 6/3 characters plus "~n", numbered
    /// until the short name is unused among the directory's short names.
    /// </summary>
    static byte[] MangleShortName(string name, HashSet<string> used)
    {
        // Splits at the last dot; earlier dots stay in the base and become '_' through
        // MapToShortNameCharacters.
        var extensionDot = name.LastIndexOf('.');
        var baseName = MapToShortNameCharacters(extensionDot < 0 ? name : name[..extensionDot]);
        var extension = MapToShortNameCharacters(extensionDot < 0 ? string.Empty : name[(extensionDot + 1)..]);
        // The extension is cut to three characters and space-padded; an extensionless name gets
        // three spaces.
        var extensionField = (extension.Length > 3 ? extension[..3] : extension).PadRight(3);

        var tail = 1;
        while (true)
        {
            var tailText = $"~{tail}";
            // The base keeps up to 8 minus the tail length: six characters with ~1 through ~9,
            // five from ~10.
            var keep = Math.Min(baseName.Length, 8 - tailText.Length);
            // keep only turns negative once the tail alone exceeds 8 characters, at ~10000000.
            if (keep < 0)
                throw new InvalidDataException("Cannot find a unique short name for: " + name);

            // 'Program Data.bin' gives 'PROGRA~1BIN', then 'PROGRA~2BIN' if that is taken; '.attr'
            // gives '~1      ATT'.
            var candidate = (baseName[..keep] + tailText).PadRight(8) + extensionField;
            // HashSet.Add both tests and reserves the candidate, so later siblings skip it.
            if (used.Add(candidate))
                return Encoding.ASCII.GetBytes(candidate);

            tail++;
        }
    }

    /// <summary>
    /// Upper-cases and replaces every character outside the short-name set with '_', so 'Data set'
    /// becomes 'DATA_SET'.
    /// </summary>
    static string MapToShortNameCharacters(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var character in value.ToUpperInvariant())
            builder.Append(IsShortNameCharacter(character) ? character : '_');
        return builder.ToString();
    }

    static bool IsShortNameCharacter(char value)
    {
        return value is >= 'A' and <= 'Z'
            or >= '0' and <= '9'
            || AllowedShortNamePunctuation.Contains(value, StringComparison.Ordinal);
    }

    /// <summary>
    /// '.' or '..' padded with spaces to the 11-byte name field.
    /// </summary>
    static byte[] DotName(bool parent)
    {
        return Encoding.ASCII.GetBytes((parent ? ".." : ".").PadRight(11));
    }

    /// <summary>
    /// Copies content to the first sector of the node's chain as one block, which works because
    /// allocation made every chain consecutive.
    /// </summary>
    static void WriteClusterData(byte[] image, FatTreeEntry entry, ReadOnlySpan<byte> content, FatVolumeLayout layout)
    {
        // Throws when content outgrows its clusters, as with a file now longer on disk than when
        // BuildFileEntry read its size; shorter content leaves the rest of the chain zero.
        if (content.Length > checked((int)entry.ClusterCount * SectorsPerCluster * SectorSize))
            throw new InvalidDataException("Allocated cluster chain is too short for " + entry.Name + ".");

        // Cluster 2 maps to FirstDataSector and each later cluster 8 sectors on: on the
        // 131072-sector FAT32 card, cluster 5 starts at 2332 + 24 = 2356.
        var firstSector = layout.FirstDataSector + (entry.FirstCluster - 2) * SectorsPerCluster;
        var offset = checked((int)firstSector * SectorSize);
        content.CopyTo(image.AsSpan(offset));
    }

    /// <summary>
    /// Ceiling division: (4097 + 4095) / 4096 = 2 and 0 stays 0; value + divisor - 1 must fit in a
    /// uint.
    /// </summary>
    static uint DivideRoundUp(uint value, uint divisor)
    {
        return (value + divisor - 1) / divisor;
    }
}

/// <summary>
/// Geometry computed once by CalculateLayout and read by every writer; all sector numbers are
/// absolute on the card.
/// </summary>
internal sealed class FatVolumeLayout
{
    public required FatFileSystemType FileSystemType { get; init; }
    public required uint TotalSectors { get; init; }
    /// <summary>
    /// Card sectors from the partition start onward; written to both the MBR entry and the BPB
    /// total.
    /// </summary>
    public required uint PartitionSectors { get; init; }
    public required uint ReservedSectors { get; init; }
    public required uint FatSectors { get; init; }
    public required uint RootDirectorySectors { get; init; }
    /// <summary>
    /// Absolute sector of cluster 2, the first sector after the reserved sectors, both FATs and any
    /// FAT16 root area.
    /// </summary>
    public required uint FirstDataSector { get; init; }
    /// <summary>
    /// Usable data clusters, numbered 2 through ClusterCount + 1.
    /// </summary>
    public required uint ClusterCount { get; init; }
}
