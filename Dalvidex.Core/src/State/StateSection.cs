/*
 * Packs a four-character tag into a uint so each payload section begins with a 4-byte marker.
 * Expect reads that marker back and throws StateFormatException at the first section where writer
 * and reader are out of step, naming the expected tag.
 */
namespace Dalvidex.Core.State;

/// <summary>
/// A four-character marker opening a section of a machine-state payload.
/// Sections are validated as they are consumed rather than listed in a directory.
/// </summary>
internal static class StateSection
{
    public static void Write(BinaryWriter writer, string tag) => writer.Write(Encode(tag));

    public static void Expect(BinaryReader reader, string tag)
    {
        uint wanted = Encode(tag);
        uint found = reader.ReadUInt32();
        if (found != wanted)
        {
            throw new StateFormatException(
                $"Machine state is out of step: expected section '{tag}' (0x{wanted:X8}) " +
                $"but found 0x{found:X8}.");
        }
    }

    private static uint Encode(string tag)
    {
        if (tag.Length != 4)
        {
            throw new ArgumentException("A state section tag is exactly four characters.", nameof(tag));
        }

        // Each character takes 8 bits, first character highest. For example, "DISP" gives
        // 0x44495350, which BinaryWriter stores little-endian as bytes 50 53 49 44.
        return ((uint)tag[0] << 24) | ((uint)tag[1] << 16) | ((uint)tag[2] << 8) | tag[3];
    }
}
