/*
 * Scans a big-endian 68000 image for the range-test sequence and requires every occurrence to load
 * the same long and push the same address. That long is then treated as the play state, and
 * FindWriters records each clear of it and each data-register store into it. For each store, the
 * nearest preceding link A6 stands for the function and the last quick load of the stored register
 * there supplies the value.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;

namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// The station play state found in an image: its address, the gate, the task list and every write to
/// the state.
/// </summary>
public sealed record StationPlayStateMatch(
    uint StateAddress,
    uint GateAddress,
    uint TaskListAddress,
    ImmutableArray<StationPlayStateWriter> Writers)
{
    /// <returns> The quick constants stored into it, ascending and without duplicates. </returns>
    public ImmutableArray<int> ConstantsWritten =>
        Writers.Where(writer => writer.Value is not null).Select(writer => writer.Value!.Value)
            .Distinct().Order().ToImmutableArray();
}

/// <summary>
/// Measures the station play state from the bytes of the application ROM.
///
/// The state is found through its range tests: a <c>move.l abs,D0</c> followed by four
/// <c>moveq #n,D3</c>/<c>cmp.l D0,D3</c>/branch groups and a <c>pea abs</c>/<c>jsr abs</c> pair. The long
/// the range tests load is the play state, the first range test's address is its gate and the address
/// pushed by the <c>pea</c> is the task list. Every <c>clr.l</c> of and <c>move.l Dn</c> into the state is
/// then recorded with the quick constant last loaded into that register in the enclosing function.
/// </summary>
public sealed class StationPlayStateMiner
{
    private const ushort LoadLongFromAbsoluteToD0 = 0x2039;
    private const ushort CompareD0WithD3 = 0xB680;
    private const ushort PushEffectiveAddressLong = 0x4879;
    private const ushort JumpToSubroutineLong = 0x4EB9;
    private const ushort ClearLongAbsolute = 0x42B9;
    private const ushort StoreD0ToAbsoluteLong = 0x23C0;
    private const ushort LinkA6 = 0x4E56;
    private const int FunctionPrologueSearch = 1024;
    private const int RangeTestLength = 30;

    /// <summary>
    /// The scan steps two bytes at a time, and its bound keeps the pea and the jsr with its address
    /// inside the image. Finding no test gives null. The gate keeps the first, lowest, test
    /// address.
    /// </summary>
    public StationPlayStateMatch Mine(ReadOnlySpan<byte> image, uint baseAddress)
    {
        // Every range test in the image has to read the same state and push the same task list;
        // otherwise no match is reported.
        uint state = 0;
        uint gate = 0;
        uint taskList = 0;
        int tests = 0;
        for (int offset = 0; offset + RangeTestLength + 10 <= image.Length; offset += 2)
        {
            if (!IsRangeTest(image, offset))
            {
                continue;
            }

            // The long after the move.l opcode is the state, and the operand of the pea thirty
            // bytes on is the task list.
            uint candidateState = Long(image, offset + 2);
            uint candidateTaskList = Long(image, offset + RangeTestLength + 2);
            if (tests > 0 && (candidateState != state || candidateTaskList != taskList))
            {
                return null!;
            }

            tests++;
            state = candidateState;
            taskList = candidateTaskList;
            gate = gate == 0 ? baseAddress + (uint)offset : gate;
        }

        return tests == 0 ? null! : new StationPlayStateMatch(state, gate, taskList, FindWriters(image, baseAddress, state));
    }

    /// <summary>
    /// After the six-byte move.l come four six-byte groups at offsets 6, 12, 18 and 24. Each holds
    /// the word from upper, the compare word, and a word whose high byte equals the entry of word
    /// at the same index. The pea opcode must then sit at offset 30 and the jsr opcode at offset
    /// 36.
    /// </summary>
    private static bool IsRangeTest(ReadOnlySpan<byte> image, int offset)
    {
        if (Word(image, offset) != LoadLongFromAbsoluteToD0)
        {
            return false;
        }

        ReadOnlySpan<ushort> upper = [0x7601, 0x7602, 0x7605, 0x7604];
        ReadOnlySpan<byte> word = [(byte)'b', (byte)'d', (byte)'e', (byte)'b'];
        for (int index = 0; index < upper.Length; index++)
        {
            int at = offset + 6 + (index * 6);
            if (Word(image, at) != upper[index] || Word(image, at + 2) != CompareD0WithD3 ||
                Word(image, at + 4) >> 8 != word[index])
            {
                return false;
            }
        }

        return Word(image, offset + RangeTestLength) == PushEffectiveAddressLong &&
               Word(image, offset + RangeTestLength + 6) == JumpToSubroutineLong;
    }

    private static ImmutableArray<StationPlayStateWriter> FindWriters(ReadOnlySpan<byte> image, uint baseAddress,
        uint state)
    {
        ImmutableArray<StationPlayStateWriter>.Builder writers = ImmutableArray.CreateBuilder<StationPlayStateWriter>();
        // The long two bytes on is checked against the state before the opcode is decoded. A clear
        // is recorded with value 0.
        for (int offset = 0; offset + 6 <= image.Length; offset += 2)
        {
            if (Long(image, offset + 2) != state)
            {
                continue;
            }

            ushort instruction = Word(image, offset);
            if (instruction == ClearLongAbsolute)
            {
                writers.Add(new StationPlayStateWriter((uint)((int)baseAddress + offset),
                    FindEnclosingFunction(image, baseAddress, offset) ?? 0, 0));
            }
            else if (instruction is >= StoreD0ToAbsoluteLong and <= (StoreD0ToAbsoluteLong + 7))
            {
                // Opcodes 0x23C0 to 0x23C7 carry the source register in their low three bits. With
                // no enclosing function, the address is 0 and the value null.
                int register = instruction - StoreD0ToAbsoluteLong;
                uint? function = FindEnclosingFunction(image, baseAddress, offset);
                writers.Add(new StationPlayStateWriter((uint)((int)baseAddress + offset), function ?? 0,
                    function is null
                        ? null
                        : LastQuickConstant(image, (int)(function.Value - baseAddress), offset, register)));
            }
        }

        return writers.ToImmutable();
    }

    /// <summary>
    /// Every aligned word from the function start up to the store is tested, operand words
    /// included, and the last match wins, sign-extended. For register 3 the word 0x76FE gives -2,
    /// and no match gives null.
    /// </summary>
    private static int? LastQuickConstant(ReadOnlySpan<byte> image, int from, int before, int register)
    {
        int? constant = null;

        // moveq #imm,Dn loads its sign-extended 8 bit immediate.
        for (int offset = from; offset < before; offset += 2)
        {
            ushort instruction = Word(image, offset);
            if ((instruction & 0xFF00) == 0x7000 + (register << 9))
            {
                constant = (sbyte)(instruction & 0xFF);
            }
        }

        return constant;
    }

    /// <summary>
    /// Walks back from the write itself, at most 1024 bytes and not below the image start, and
    /// returns the nearest link A6 opcode.
    /// </summary>
    private static uint? FindEnclosingFunction(ReadOnlySpan<byte> image, uint baseAddress, int offset)
    {
        for (int at = offset; at >= 0 && offset - at <= FunctionPrologueSearch; at -= 2)
        {
            if (Word(image, at) == LinkA6)
            {
                return (uint)((int)baseAddress + at);
            }
        }

        return null;
    }

    /// <summary>
    /// Reads outside the image give 0 rather than throwing, so pattern tests near the image end
    /// simply fail.
    /// </summary>
    private static ushort Word(ReadOnlySpan<byte> image, int offset)
    {
        return offset >= 0 && offset + 2 <= image.Length ? BinaryPrimitives.ReadUInt16BigEndian(image[offset..]) : (ushort)0;
    }

    private static uint Long(ReadOnlySpan<byte> image, int offset)
    {
        return offset >= 0 && offset + 4 <= image.Length ? BinaryPrimitives.ReadUInt32BigEndian(image[offset..]) : 0;
    }
}

/// <summary>One store or clear of the station state, with the quick constant it moves in, when there is one.</summary>
public readonly record struct StationPlayStateWriter(uint Address, uint FunctionAddress, int? Value);
