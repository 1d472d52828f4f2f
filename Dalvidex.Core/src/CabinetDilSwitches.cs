/*
 * The board's two 8-way DIL switch banks, packed into 16 bits: bank 1 switch 1 is bit 0 and bank 2
 * switch 8 is bit 15. The same order numbers them as profile-plug devices 32 to 47, so device 36 is
 * bank 1 switch 5. Every change gives a new value.
 */
namespace Dalvidex.Core;

/// <summary>The DIL switches a board is fitted with; a new value has every switch off.</summary>
public sealed record CabinetDilSwitches
{
    private const int Banks = 2;
    private const int SwitchesPerBank = 8;

    private readonly ushort _bits;

    public CabinetDilSwitches()
    {
    }

    private CabinetDilSwitches(ushort bits) => _bits = bits;

    /// <summary>
    /// The legend for the switches the code reads the same way on every program that reads them;
    /// a switch with no entry has no fixed meaning.
    /// </summary>
    public static IReadOnlyList<CabinetDilSwitchMeaning> Meanings { get; } =
    [
        // Devices 36 to 39 carry the percentage key on the programs CabinetPercentagePlugWiring
        // wires to them, lowest key bit first.
        new(1, 5, "Percentage key +1", "Percentage key +0"),
        new(1, 6, "Percentage key +2", "Percentage key +0"),
        new(1, 7, "Percentage key +4", "Percentage key +0"),
        new(1, 8, "Percentage key +8", "Percentage key +0"),
    ];

    public static CabinetDilSwitches FromBits(ushort bits) => new(bits);

    public ushort ToBits() => _bits;

    public bool IsOn(int bank, int number) => (_bits & Mask(bank, number)) != 0;

    /// <summary>A copy with one switch set on or off.</summary>
    public CabinetDilSwitches With(int bank, int number, bool on) =>
        new(on ? (ushort)(_bits | Mask(bank, number)) : (ushort)(_bits & ~Mask(bank, number)));

    private static int Mask(int bank, int number)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(bank, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(bank, Banks);
        ArgumentOutOfRangeException.ThrowIfLessThan(number, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(number, SwitchesPerBank);
        return 1 << ((bank - 1) * SwitchesPerBank + number - 1);
    }
}
