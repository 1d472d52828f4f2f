/*
 * Scans a ROM image for the strap sample: a long read of the FPGA switch bank into a data
 * register, a bit test of that register, a set-on-condition into another and a byte store of it
 * to an absolute flag. The condition gives the coding: set-if-not-equal followed by a negate
 * normalises a high line to 1, while set-if-equal sets the flag on a low line. A flag that the
 * image also overwrites with an immediate byte is hard-coded. Every sample must agree.
 */
using System.Buffers.Binary;
using Dalvidex.Core.Devices;

namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// Finds the switch-bank bit the image reads its cabinet strap from and the level that sets its
/// drive flag.
/// </summary>
/// <remarks>
/// The recognised sample is <c>move.l $20002C00,Dn</c>, <c>btst #bit,Dn</c>, then either
/// <c>sne Dm</c>/<c>neg.l Dm</c> (normalised: the flag is 1 on a high line) or <c>seq Dm</c> (set if
/// equal: the flag is set on a low line), then <c>move.b Dm,flag</c>. An image with no sample, or
/// with samples that disagree, yields nothing.
/// </remarks>
public sealed class CabinetStrapMiner
{
    /// <summary>The switch bank as the CPU addresses it: the FPGA window at 0x20000000.</summary>
    private const uint SwitchBankAddress = 0x2000_0000 + PlutoFpga.SwitchBankOffset;

    // Each opcode is given for register 0. The data register of the load and of the bit test sits
    // in bits 9 to 11 and bits 0 to 2 respectively; the others carry theirs in bits 0 to 2.
    private const ushort LoadLongAbsoluteToD0 = 0x2039;
    private const ushort BitTestImmediateD0 = 0x0800;
    private const ushort SetIfNotEqualD0 = 0x56C0;
    private const ushort SetIfEqualD0 = 0x57C0;
    private const ushort NegateLongD0 = 0x4480;
    private const ushort StoreByteD0ToAbsolute = 0x13C0;
    private const ushort StoreByteImmediateToAbsolute = 0x13FC;
    private const int SwitchBankBits = 32;

    public CabinetStrapMatch? Mine(ReadOnlySpan<byte> image)
    {
        CabinetStrapMatch? match = null;
        // A sample needs 6 + 4 + 2 + 6 bytes, and 2 more when it normalises.
        for (var offset = 0; offset + 18 <= image.Length; offset += 2)
        {
            if (!TryReadSample(image, offset, out var candidate))
            {
                continue;
            }

            if (match is not null && match != candidate)
            {
                return null;
            }

            match = candidate;
        }

        // The image reads the strap but then forces its flag: the line decides nothing.
        return match is not null && WritesImmediate(image, match.FlagAddress)
            ? match with { Bit = null, LineHigh = false, Coding = CabinetStrapCoding.HardCoded }
            : match;
    }

    private static bool TryReadSample(ReadOnlySpan<byte> image, int offset, out CabinetStrapMatch match)
    {
        match = null!;
        var load = Word(image, offset);
        if ((load & 0xF1FF) != LoadLongAbsoluteToD0 || Long(image, offset + 2) != SwitchBankAddress)
        {
            return false;
        }

        var sampled = (load >> 9) & 7;
        var bit = Word(image, offset + 8);
        if (Word(image, offset + 6) != (BitTestImmediateD0 | sampled) || bit >= SwitchBankBits)
        {
            return false;
        }

        var set = Word(image, offset + 10);
        var flag = set & 7;
        bool lineHigh;
        int store;
        if ((set & ~7) == SetIfNotEqualD0 && offset + 20 <= image.Length && Word(image, offset + 12) == (NegateLongD0 | flag))
        {
            lineHigh = true;
            store = offset + 14;
        }
        else if ((set & ~7) == SetIfEqualD0)
        {
            lineHigh = false;
            store = offset + 12;
        }
        else
        {
            return false;
        }

        if (Word(image, store) != (StoreByteD0ToAbsolute | flag))
        {
            return false;
        }

        match = new CabinetStrapMatch(bit, lineHigh,
            lineHigh ? CabinetStrapCoding.Normalised : CabinetStrapCoding.SetIfEqual, Long(image, store + 2));
        return true;
    }

    /// <summary>Whether any <c>move.b #imm,flag</c> writes the flag.</summary>
    private static bool WritesImmediate(ReadOnlySpan<byte> image, uint flagAddress)
    {
        for (var offset = 0; offset + 8 <= image.Length; offset += 2)
        {
            if (Word(image, offset) == StoreByteImmediateToAbsolute && Long(image, offset + 4) == flagAddress)
            {
                return true;
            }
        }

        return false;
    }

    private static int Word(ReadOnlySpan<byte> image, int offset) => BinaryPrimitives.ReadUInt16BigEndian(image[offset..]);

    private static uint Long(ReadOnlySpan<byte> image, int offset) => BinaryPrimitives.ReadUInt32BigEndian(image[offset..]);
}
