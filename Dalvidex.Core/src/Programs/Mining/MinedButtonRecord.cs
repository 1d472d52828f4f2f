namespace Dalvidex.Core.Programs.Mining;

/// <summary>The two selector words the programme names for one button.</summary>
public sealed record MinedButtonRecord(uint Address, ushort LampSelector, ushort SwitchSelector);
