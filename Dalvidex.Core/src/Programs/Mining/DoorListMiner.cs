/*
 * Scans a ROM image for four byte signatures containing wildcard bytes, collects the four-byte
 * address each match loads, and accepts a door list only when every match across all signatures
 * names the same address. Mine drives the flow. It calls ListAddresses once per signature, then
 * TryReadSelectors at the single agreed address, then chooses an acceptance reason, falling back
 * to FeedsInputQuery when only one non-packing walker matched. All helpers are static and share no
 * state, and image offsets are addresses minus the base address.
 */
using System.Buffers.Binary;

namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// Locates the machine's one door list and decides whether the code that walks it
/// is recognised.
/// </summary>
/// <remarks>
/// <para>
/// Four walker routines are recognised by their bytes: the primer, the predicate, the
/// poller and the packer. A list is located by the four-byte address operand at the
/// first wildcard of a matched routine rather than by any machine number.
/// </para>
/// <para>
/// The list is read as big-endian selector words up to a 0xFFFF terminator. A family
/// recognised by no bytes fails closed.
/// </para>
/// </remarks>
public sealed class DoorListMiner
{
    /// <summary>No ascending door list is longer than this without a terminator.</summary>
    private const int MaximumSelectors = 16;
    /// <summary>
    /// Ends a list; a list whose first word is this yields no selectors and is rejected.
    /// </summary>
    private const ushort Terminator = 0xFFFF;
    /// <summary>
    /// These two opcode words are what FeedsInputQuery looks for anywhere in the 64 bytes that
    /// begin at a matching load, and the order between them is not checked.
    /// </summary>
    private const ushort JumpToSubroutineLong = 0x4EB9;
    private const ushort StoreQueriedState = 0x16C0;

    /// <summary>
    /// A null entry matches any byte; the first run of four nulls is the operand ListAddresses
    /// reads, and later nulls are only skipped.
    /// </summary>
    private static readonly byte?[] Primer =
    [
        0x4E, 0x56, 0x00, 0x00, 0x4F, 0xEF, 0xFF, 0xF4, 0x48, 0xD7, 0x1C, 0x00, 0x43, 0xF9,
        null, null, null, null, 0x30, 0x51, 0x72, 0xFF, 0xB2, 0x88, 0x67, 0x2A, 0x24, 0x49,
        0x47, 0xF9, null, null, null, null, 0x42, 0xA7, 0x38, 0x52, 0x2F, 0x0C, 0x4E, 0xB9,
        null, null, null, null, 0x16, 0xC0, 0x50, 0x8F, 0x67, 0x06, 0x4E, 0xB9, null, null,
        null, null, 0x54, 0x8A, 0x30, 0x52, 0x72, 0xFF, 0xB2, 0x88, 0x66, 0xDE,
    ];

    private static readonly byte?[] Predicate =
    [
        0x4E, 0x56, 0x00, 0x00, 0x2F, 0x0A, 0x43, 0xF9, null, null, null, null, 0x30, 0x51,
        0x72, 0xFF, 0xB2, 0x88, 0x67, 0x18, 0x45, 0xF9, null, null, null, null, 0x4A, 0x1A,
        0x67, 0x04, 0x70, 0x01, 0x60, 0x0C, 0x54, 0x89, 0x30, 0x51, 0x72, 0xFF, 0xB2, 0x88,
        0x66, 0xEE, 0x42, 0x80, 0x24, 0x5F,
    ];

    private static readonly byte?[] Poller =
    [
        0x43, 0xF9, null, null, null, null, 0x30, 0x51, 0x74, 0xFF, 0xB4, 0x88, 0x67, 0x30,
        0x24, 0x49, 0x47, 0xF9, null, null, null, null, 0x42, 0xA7, 0x38, 0x52, 0x2F, 0x0C,
        0x4E, 0xB9, null, null, null, null,
    ];

    /// <summary>
    /// Unlike the other signatures, this one also has a single-byte wildcard, at index 15.
    /// </summary>
    private static readonly byte?[] Packer =
    [
        0x43, 0xF9, null, null, null, null, 0x2C, 0x09, 0x30, 0x51, 0x7E, 0xFF, 0xBE, 0x88,
        0x67, null, 0x42, 0x83, 0x42, 0x82, 0x7A, 0x01, 0x16, 0x00, 0x42, 0xA7, 0x32, 0x71,
        0x28, 0x00, 0x2F, 0x09, 0x4E, 0xB9, null, null, null, null, 0x50, 0x8F, 0x4A, 0x00,
        0x67, 0x0A, 0x20, 0x05, 0xE9, 0xA8, 0x22, 0x03, 0x82, 0x80, 0x60, 0x02, 0x22, 0x03,
        0x10, 0x01, 0x54, 0x82, 0x52, 0x84,
    ];

    /// <summary>
    /// Mines a door list and the reason it is accepted; null unless the machine has
    /// exactly one.
    /// </summary>
    public DoorListMatch? Mine(ReadOnlySpan<byte> image, uint baseAddress)
    {
        // Each set holds every distinct address loaded by that signature's matches, so one routine
        // repeated with different operands yields several addresses.
        var withPrimer = ListAddresses(image, baseAddress, Primer);
        var withPredicate = ListAddresses(image, baseAddress, Predicate);
        var withPoller = ListAddresses(image, baseAddress, Poller);
        var withPacker = ListAddresses(image, baseAddress, Packer);

        var all = new HashSet<uint>(withPrimer);
        all.UnionWith(withPredicate);
        all.UnionWith(withPoller);
        all.UnionWith(withPacker);

        // Zero addresses means no recognised walker, so the family fails closed; two or more means
        // the walkers disagree and no single list can be chosen. For example, Primer and Poller
        // both loading 0x00012340 give one address.
        if (all.Count != 1)
        {
            return null;
        }

        var listAddress = all.First();

        if (!TryReadSelectors(image, baseAddress, listAddress, out var selectors))
        {
            return null;
        }

        // Counts signatures, not matches: three Poller matches at one address still count as one
        // walker.
        var walkers = (withPrimer.Count > 0 ? 1 : 0) + (withPredicate.Count > 0 ? 1 : 0)
            + (withPoller.Count > 0 ? 1 : 0) + (withPacker.Count > 0 ? 1 : 0);
        if (walkers >= 2)
        {
            return new DoorListMatch(listAddress, selectors, "two walkers");
        }

        if (withPacker.Count > 0)
        {
            return new DoorListMatch(listAddress, selectors, "the packing walker");
        }

        // A single other walker is accepted only when the list's address is also loaded
        // by an address-register load followed closely by a JSR and a byte store.
        return FeedsInputQuery(image, listAddress)
            ? new DoorListMatch(listAddress, selectors, "one walker plus an input-query site")
            : null;
    }

    private static bool FeedsInputQuery(ReadOnlySpan<byte> image, uint listAddress)
    {
        ReadOnlySpan<ushort> loadAddressOpcodes = stackalloc ushort[]
        {
            0x41F9, // LEA abs.l,A0
            0x43F9, // LEA abs.l,A1
            0x45F9, // LEA abs.l,A2
            0x47F9, // LEA abs.l,A3
            0x49F9, // LEA abs.l,A4
        };

        // Visits every even offset and needs six bytes there, two for the opcode and four for its
        // operand.
        for (var offset = 0; offset + 6 <= image.Length; offset += 2)
        {
            if (BinaryPrimitives.ReadUInt32BigEndian(image[(offset + 2)..]) != listAddress)
            {
                continue;
            }

            var opcode = BinaryPrimitives.ReadUInt16BigEndian(image[offset..]);
            if (!loadAddressOpcodes.Contains(opcode))
            {
                continue;
            }

            // The window covers up to 64 bytes starting at the load itself, clipped at the image
            // end, and the inner loop advances one byte at a time.
            var end = Math.Min(64, image.Length - offset);
            var hasJsr = false;
            var hasStore = false;

            for (var word = offset; word + 2 <= offset + end; word++)
            {
                var instruction = BinaryPrimitives.ReadUInt16BigEndian(image[word..]);
                hasJsr |= instruction == JumpToSubroutineLong; // JSR abs.l
                hasStore |= instruction == StoreQueriedState; // MOVE.B D0,(A3)+
            }

            if (hasJsr && hasStore)
            {
                return true;
            }
        }

        return false;
    }

    private static bool TryReadSelectors(
        ReadOnlySpan<byte> image,
        uint baseAddress,
        uint listAddress,
        out ushort[] selectors)
    {
        selectors = [];
        if (listAddress < baseAddress)
        {
            return false;
        }

        // The guard above keeps this subtraction from wrapping, and long keeps offset + 2 from
        // overflowing. With base 0x1000 and list 0x1100, reading starts at image offset 0x100.
        var offset = (long)listAddress - baseAddress;
        var list = new List<ushort>();

        // Reads words until the terminator, so words 0x0001, 0x0002, 0xFFFF give selectors [1, 2].
        // Running off the image, or past the word limit without a terminator, returns false with
        // an empty array.
        while (list.Count <= MaximumSelectors)
        {
            if (offset + 2 > image.Length)
            {
                return false;
            }

            var word = BinaryPrimitives.ReadUInt16BigEndian(image[(int)offset..]);
            if (word == Terminator)
            {
                selectors = list.ToArray();
                return list.Count > 0;
            }

            list.Add(word);
            offset += 2;
        }

        return false;
    }

    private static HashSet<uint> ListAddresses(
        ReadOnlySpan<byte> image,
        uint baseAddress,
        byte?[] signature)
    {
        // Index of the first wildcard, where the loaded address starts, for example 2 for Poller
        // and Packer. Every signature here contains a null, so this is never -1.
        var operandIndex = Array.IndexOf(signature, default(byte?));
        var addresses = new HashSet<uint>();
        // Matches are tried only at even absolute addresses, so with an odd base, image offset 1
        // is the first even address.
        var start = (int)(baseAddress % 2);

        // The bound keeps the whole signature, and so the four operand bytes after operandIndex,
        // inside the image; an image shorter than the signature gives an empty set.
        for (var index = start; index <= image.Length - signature.Length; index += 2)
        {
            var matched = true;
            for (var offset = 0; offset < signature.Length; offset++)
            {
                if (signature[offset] is { } expected && image[index + offset] != expected)
                {
                    matched = false;
                    break;
                }
            }

            if (matched)
            {
                addresses.Add(BinaryPrimitives.ReadUInt32BigEndian(image[(index + operandIndex)..]));
            }
        }

        return addresses;
    }
}
