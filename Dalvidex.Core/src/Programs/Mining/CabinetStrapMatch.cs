namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// How the image reads the cabinet strap, and so how the board must drive it for the reels to run.
/// </summary>
/// <param name="Bit">
/// The switch-bank data bit the image samples (<c>PlutoFpga.CabinetStrapBit</c>); null when the image
/// hard-codes its cabinet and the line is left undriven.
/// </param>
/// <param name="LineHigh">The level that sets the image's flag (<c>PlutoFpga.CabinetStrapLineHigh</c>).</param>
/// <param name="Coding">How the sampled bit becomes the flag.</param>
/// <param name="FlagAddress">The unoffset address of the flag the image keeps the strap in.</param>
public sealed record CabinetStrapMatch(
    int? Bit,
    bool LineHigh,
    CabinetStrapCoding Coding,
    uint FlagAddress);
