/*
 * Scrambles a frame body in place with a keyed, invertible sequence and supplies the CRC-16 that
 * guards encrypted frames. Encrypt whitens the body by XOR, bit-reverses bytes at positions the
 * key selects, and runs twelve rounds that each move bits one place toward the next byte with
 * key-dependent feedback. It then whitens again, and Decrypt undoes the same steps in reverse
 * order. All key material is read from the Key array through the named accessors.
 */
namespace Dalvidex.Core.Devices;

/// <summary>
/// The switchable (rolling) ccTalk code: a body cipher and the 16-bit CRC that guards
/// encrypted frames.
/// </summary>
public static class CcTalkEncryption
{
    /// <summary>
    /// The leading body bytes that stay plain under both encrypted modes, so a device can
    /// answer destination 1, type 0, which no key schedule covers.
    /// </summary>
    public const int PlaintextPrefixLength = 2;

    private static ReadOnlySpan<byte> BitSelectors => Key.AsSpan(1, 10);
    private static byte WhitenHigh => Key[11];
    private static byte SelectorOffset => Key[12];
    private static byte WhitenLast => Key[13];
    private static byte ReverseMask => Key[14];
    private static byte WhitenLow => Key[15];
    private static byte RoundKey => Key[16];

    /// <summary>
    /// The body must be non-empty, because the feedback step reads its last byte.
    /// </summary>
    public static void Encrypt(Span<byte> body)
    {
        // Whitening and bit reversal are each their own inverse, so Decrypt reuses them and only
        // the rounds need a separate inverse.
        Whiten(body, (byte)~((WhitenHigh << 4) + WhitenLow));
        ReverseSelectedBytes(body);
        for (int round = 0; round < Rounds; round++)
        {
            ShiftRound(body, round);
        }
        Whiten(body, (byte)((WhitenLast << 4) + WhitenLast));
    }

    public static void Decrypt(Span<byte> body)
    {
        Whiten(body, (byte)((WhitenLast << 4) + WhitenLast));
        for (int round = Rounds - 1; round >= 0; round--)
        {
            UnshiftRound(body, round);
        }
        ReverseSelectedBytes(body);
        Whiten(body, (byte)~((WhitenHigh << 4) + WhitenLow));
    }

    /// <summary>
    /// The CRC guarding encrypted frames, computed over the destination byte, the length count
    /// and the encrypted body. The polynomial is 0x1021, init 0x0000, MSB-first with no final
    /// complement and width-masked shifts.
    /// </summary>
    public static ushort Crc16(ReadOnlySpan<byte> destinationLengthAndBody)
    {
        int checksum = 0x0000;
        foreach (byte value in destinationLengthAndBody)
        {
            checksum ^= value << 8;
            for (int bit = 0; bit < 8; bit++)
            {
                // Example: the single byte 0x01 becomes 0x0100 and shifts left seven times to
                // 0x8000; the eighth shift feeds back 0x1021, which is the result.
                checksum = (checksum & 0x8000) != 0 ? ((checksum << 1) ^ 0x1021) & 0xFFFF : (checksum << 1) & 0xFFFF;
            }
        }
        return (ushort)checksum;
    }

    private static void Whiten(Span<byte> body, byte constant)
    {
        for (int i = 0; i < body.Length; i++)
        {
            body[i] ^= constant;
        }
    }

    private static void ReverseSelectedBytes(Span<byte> body)
    {
        for (int i = 0; i < body.Length; i++)
        {
            // Positions repeat every four bytes: bit i mod 4 of the mask decides whether byte i is
            // reversed.
            if ((ReverseMask & (1 << (i % 4))) != 0)
            {
                body[i] = ReverseBits(body[i]);
            }
        }
    }

    private static void ShiftRound(Span<byte> body, int round)
    {
        // Feedback is computed from the pre-shift body and enters the first byte's top bit.
        byte carry = FeedbackParity(body);
        for (int i = 0; i < body.Length; i++)
        {
            // Each byte's outgoing low bit, XORed with a key bit, becomes the next byte's top bit;
            // the last byte's carry is dropped.
            byte nextCarry = NextCarry(body[i], round, i);
            body[i] = (byte)((body[i] >> 1) + carry);
            carry = nextCarry;
        }
    }

    private static void UnshiftRound(Span<byte> body, int round)
    {
        int[] lowBits = new int[body.Length];
        for (int i = 0; i < body.Length - 1; i++)
        {
            // A byte's lost low bit is read back from the next byte's top bit by undoing the same
            // key XOR.
            lowBits[i] = ((body[i + 1] >> 7) & 1) ^ RoundKeyBit(round, i);
        }
        // The last byte's low bit: the round's feedback is parity over the pre-shift bits.
        // Everything but the last byte's low bit is already in hand, so this recovers it.
        lowBits[^1] = RecoverLastLowBit(body, lowBits);
        for (int i = 0; i < body.Length; i++)
        {
            body[i] = (byte)((body[i] << 1) & 0xFE | lowBits[i]);
        }
    }

    private static int RecoverLastLowBit(ReadOnlySpan<byte> body, int[] lowBits)
    {
        // Starts from the first byte's top bit, which holds the round's feedback, then strips
        // every other known contribution so that the last byte's low bit remains.
        int parity = (body[0] >> 7) & 1;
        for (int i = 0; i < body.Length; i++)
        {
            byte bit = BitSelectors[(i + SelectorOffset) % BitSelectors.Length];
            if (bit == 0)
            {
                if (i != body.Length - 1)
                {
                    parity ^= lowBits[i];
                }
            }
            else
            {
                // A selector b that read pre-shift bit b now finds it at post-shift bit b−1;
                // selector 0 reads the low bit, which is taken from lowBits instead.
                parity ^= body[i] >> (bit - 1) & 1;
            }
        }
        return parity;
    }

    private static byte FeedbackParity(ReadOnlySpan<byte> body)
    {
        int parity = (body[^1] & 1) << 7;
        for (int i = 0; i < body.Length; i++)
        {
            int bit = BitSelectors[(i + SelectorOffset) % BitSelectors.Length];
            if ((body[i] & (1 << bit)) != 0 && (bit != 0 || i != body.Length - 1))
            {
                parity ^= 0x80;
            }
        }
        return (byte)parity;
    }

    private static byte NextCarry(byte value, int round, int index)
        => (byte)((((value & 1) ^ RoundKeyBit(round, index)) != 0) ? 0x80 : 0);

    private static int RoundKeyBit(int round, int index)
        => ((RoundKey ^ 0x63) >> ((round + index) % 8)) & 1;

    private static byte ReverseBits(byte value)
    {
        byte result = 0;
        for (int bit = 0; bit < 8; bit++)
        {
            if ((value & (1 << bit)) != 0)
            {
                result |= (byte)(0x80 >> bit);
            }
        }
        return result;
    }

    private const int Rounds = 12;
    // Placeholder: the 17 deployment key bytes are supplied separately.
    private static readonly byte[] Key = new byte[17];
}
