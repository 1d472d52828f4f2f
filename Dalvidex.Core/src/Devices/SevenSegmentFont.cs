/*
 * Converts a segment byte into a display character: the low seven bits select a glyph from a fixed
 * table, and bit 7 is reported separately as the decimal point.
 */
namespace Dalvidex.Core.Devices;

public static class SevenSegmentFont
{
    // Outputs are evaluated after per-digit segment inversion. Segment 7 is the decimal
    // point on the DB7/ANT3 through DB15/ANT7 board outlets.
    private static readonly IReadOnlyDictionary<byte, char> Glyphs =
        new Dictionary<byte, char>
        {
            [0b0000_0000] = ' ',
            [0b0011_1111] = '0',
            [0b0000_0110] = '1',
            [0b0101_1011] = '2',
            [0b0100_1111] = '3',
            [0b0110_0110] = '4',
            [0b0110_1101] = '5',
            [0b0111_1101] = '6',
            [0b0000_0111] = '7',
            [0b0111_1111] = '8',
            [0b0110_1111] = '9',
            [0b0111_0111] = 'A',
            [0b0111_1100] = 'B',
            [0b0011_1001] = 'C',
            [0b0101_1000] = 'C',
            [0b0101_1110] = 'D',
            [0b0111_1001] = 'E',
            [0b0111_0001] = 'F',
            [0b0011_1101] = 'G',
            [0b0111_0110] = 'H',
            [0b0111_0100] = 'H',
            [0b0011_0000] = 'I',
            [0b0001_1110] = 'J',
            [0b0011_1000] = 'L',
            [0b0101_0100] = 'N',
            [0b0011_0111] = 'N',
            [0b0101_1100] = 'O',
            [0b0111_0011] = 'P',
            [0b0110_0111] = 'Q',
            [0b0101_0000] = 'R',
            [0b0011_0011] = 'R',
            [0b0111_1000] = 'T',
            [0b0011_1110] = 'U',
            [0b0001_1100] = 'U',
            [0b0110_1110] = 'Y',
            [0b0100_0000] = '-',
            [0b0000_1000] = '_',
        };

    /// <summary>
    /// Unknown patterns decode to '?'. Several letters have two patterns, and either one decodes to
    /// the same letter. Bit 7 is masked off, so a lit point never changes the character.
    /// </summary>
    public static char Decode(byte segments)
        => Glyphs.GetValueOrDefault((byte)(segments & 0x7F), '?');

    /// <summary>
    /// This check is independent of Decode, so a digit lit only at the point decodes to a space
    /// with a decimal point.
    /// </summary>
    public static bool HasDecimalPoint(byte segments) => (segments & 0x80) != 0;
}
