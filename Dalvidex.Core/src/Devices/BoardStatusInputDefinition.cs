namespace Dalvidex.Core.Devices;

/// <summary>One sensed game-input byte inside the FPGA board-status block.</summary>
public sealed record BoardStatusInputDefinition(uint Offset, byte SenseMask, byte DefaultSteadyValue)
{
}
