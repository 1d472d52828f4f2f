/*
 * Keeps a card image as a base array that is never written after construction, plus an overlay of
 * whole sectors the guest has written. Reads check the overlay first and fall back to the base
 * image, so writes never touch the base. Snapshot merges the overlay onto a copy of the base.
 * SaveState records only a SHA-256 of the base and the overlay sorted by LBA, so RestoreState
 * works only on a device built from the identical image, and it replaces the overlay.
 */
using Dalvidex.Core.State;

namespace Dalvidex.Core.Storage;

/// <summary>
/// A sector device backed by a byte array, used anywhere a CompactFlash card matters but no
/// physical card does. The image must hold whole 512-byte sectors.
/// </summary>
public sealed class MemoryBlockDevice : IBlockDevice
{
    /// <summary>
    /// Never written after construction; every guest write lands in _writtenSectors instead.
    /// </summary>
    private readonly byte[] _baseImage;
    // Every sector the guest has written since the image was loaded.
    private readonly Dictionary<uint, byte[]> _writtenSectors = [];

    /// <summary>
    /// Copies the span once into a new array, which the internal constructor then keeps without
    /// copying it again.
    /// </summary>
    public MemoryBlockDevice(ReadOnlySpan<byte> image)
        : this(image.ToArray(), takeOwnership: true)
    {
    }

    /// <summary>
    /// Wraps an array whose ownership is already in the caller's hands: a freshly-rented or
    /// freshly-copied buffer that nothing else will mutate afterwards. Skipping the defensive copy
    /// makes card insertion O(1) in the card size.
    /// </summary>
    internal MemoryBlockDevice(byte[] image, bool takeOwnership)
    {
        ArgumentNullException.ThrowIfNull(image);
        // For example, 1024 bytes gives 2 sectors, 1000 bytes is rejected, and empty is rejected,
        // so SectorCount is at least 1.
        if (image.Length == 0 || image.Length % SectorSize != 0)
        {
            throw new ArgumentException("Block image must contain complete 512-byte sectors.", nameof(image));
        }

        // Without ownership, a private copy is kept so later changes to the caller's array cannot
        // reach the card.
        _baseImage = takeOwnership ? image : image.ToArray();
    }

    /// <inheritdoc />
    public int SectorSize => 512;

    /// <inheritdoc />
    public uint SectorCount => checked((uint)(_baseImage.Length / SectorSize));

    /// <summary>How many sectors the guest has modified since the image was loaded.</summary>
    public int WrittenSectorCount => _writtenSectors.Count;

    /// <inheritdoc />
    public void ReadSector(uint lba, Span<byte> destination)
    {
        Validate(lba, destination.Length, nameof(destination));
        // A written sector shadows the base image for that LBA.
        if (_writtenSectors.TryGetValue(lba, out byte[]? written))
        {
            written.CopyTo(destination);
            return;
        }

        // The offset is lba * 512, so LBA 3 reads bytes 1536 to 2047. Validate has already bounded
        // lba below SectorCount, so the slice fits.
        _baseImage.AsSpan(checked((int)lba * SectorSize), SectorSize).CopyTo(destination);
    }

    /// <inheritdoc />
    public void WriteSector(uint lba, ReadOnlySpan<byte> source)
    {
        Validate(lba, source.Length, nameof(source));
        // ToArray copies, so the caller may reuse its buffer after the call.
        _writtenSectors[lba] = source.ToArray();
    }

    public byte[] Snapshot()
    {
        // The result is a fresh array; neither the base image nor the overlay changes.
        byte[] snapshot = (byte[])_baseImage.Clone();
        foreach (KeyValuePair<uint, byte[]> written in _writtenSectors)
        {
            written.Value.CopyTo(snapshot, checked((int)written.Key * SectorSize));
        }

        return snapshot;
    }

    private void Validate(uint lba, int bufferLength, string parameterName)
    {
        if (lba >= SectorCount)
        {
            throw new ArgumentOutOfRangeException(nameof(lba));
        }

        if (bufferLength != SectorSize)
        {
            throw new ArgumentException($"Buffer must be exactly {SectorSize} bytes.", parameterName);
        }
    }

    internal void SaveState(BinaryWriter writer)
    {
        StateSection.Write(writer, "CFOV");
        // Only the hash is stored, not the card contents.
        writer.Write(System.Security.Cryptography.SHA256.HashData(_baseImage));
        writer.Write(_writtenSectors.Count);
        // Sorting by LBA makes the same overlay always produce the same bytes, whatever the
        // dictionary's enumeration order.
        foreach ((uint lba, byte[] sectorData) in _writtenSectors.OrderBy(item => item.Key))
        {
            writer.Write(lba);
            writer.Write(sectorData.Length);
            writer.Write(sectorData);
        }
    }

    internal void RestoreState(BinaryReader reader)
    {
        StateSection.Expect(reader, "CFOV");
        // 32 is the SHA-256 length; a short read simply fails the comparison.
        byte[] base_ = reader.ReadBytes(32);
        if (!base_.AsSpan().SequenceEqual(System.Security.Cryptography.SHA256.HashData(_baseImage)))
        {
            throw new Core.State.StateFormatException(
                "Machine state was saved against different CompactFlash card contents.");
        }

        // The overlay is cleared before any entry is read, so a failure partway leaves only the
        // entries read so far.
        _writtenSectors.Clear();
        int count = reader.ReadInt32();
        for (int index = 0; index < count; index++)
        {
            uint lba = reader.ReadUInt32();
            int length = reader.ReadInt32();
            if (length != SectorSize)
            {
                throw new Core.State.StateFormatException(
                    $"Machine state carries a {length}-byte CompactFlash sector; this build " +
                    $"uses {SectorSize} bytes.");
            }

            byte[] data = reader.ReadBytes(length);
            // ReadBytes returns a shorter array at end of stream instead of throwing, so the
            // shortfall is turned into EndOfStreamException here.
            if (data.Length != length)
            {
                throw new EndOfStreamException();
            }

            _writtenSectors[lba] = data;
        }
    }
}
