/*
 * Where a CompactFlash volume comes from: the folder the volume is synthesised from and the folder
 * whose dram.s19 is the program. Both are the same folder when the program folder has no parent.
 */
namespace Dalvidex.Core.Storage;

public sealed record CardSource(string VolumeRoot, string ProgramDirectory);
