/*
 * Immutable records share these values without copying state by hand: decoded operand locations
 * stay inside this assembly, while control-register events and the whole-register snapshot are
 * public.
 */
namespace Dalvidex.Core.Cpu;

internal readonly record struct EffectiveAddress(
    EffectiveAddressKind Kind,
    int Register,
    uint Address,
    uint Immediate,
    OperandSize Size)
{
    /// <summary>
    /// These explicit init properties take the place of the generated ones and are set from the
    /// constructor parameters, so a `with` expression can change one operand field.
    /// </summary>
    public EffectiveAddressKind Kind { get; init; } = Kind;
    public int Register { get; init; } = Register;
    public uint Address { get; init; } = Address;
    public uint Immediate { get; init; } = Immediate;
    public OperandSize Size { get; init; } = Size;
}

/// <summary>
/// Unlike ControlRegisterWrite, this carries the raw register number and no name.
/// </summary>
public sealed record ControlRegisterDiagnostic(uint Pc, ushort Register, uint Value);

public sealed record ControlRegisterWrite(uint Pc, ushort Register, string Name, uint Value);

/// <summary>Point-in-time capture of <see cref="ColdfireCore"/> external-run register state.</summary>
public sealed record ColdfireRegisterSnapshot(
    uint D0,
    uint D1,
    uint D2,
    uint D3,
    uint D4,
    uint D5,
    uint D6,
    uint D7,
    uint A0,
    uint A1,
    uint A2,
    uint A3,
    uint A4,
    uint A5,
    uint A6,
    uint A7,
    uint Pc,
    ushort Sr,
    uint Vbr,
    uint Mbar,
    uint Rambar0,
    uint Cacr,
    long Cycles,
    long Instructions);
