namespace Dalvidex.Layout;

/// <summary>
/// The boards a layout covers and the names they are known by.
/// </summary>
public static class BoardRoster
{
	/// <summary>Every board a ROM or an element is on, ascending.</summary>
	public static IReadOnlyList<int> Boards(IEnumerable<RomBinding> roms, IEnumerable<LayoutElement> elements)
	{
		ArgumentNullException.ThrowIfNull(roms);
		ArgumentNullException.ThrowIfNull(elements);
		return roms.Select(rom => rom.Board).Concat(elements.Select(element => element.Board)).Distinct().Order().ToList();
	}

	/// <summary>
	/// A board's name from the program it runs: the top box, the master on board 0,
	/// a numbered station, or the bare board number when it runs no program.
	/// </summary>
	public static string Label(IEnumerable<RomBinding> roms, int board)
	{
		ArgumentNullException.ThrowIfNull(roms);
		return roms.FirstOrDefault(rom => rom.Board == board && rom.Role != RomRole.Data)?.Role switch
		{
			RomRole.TopBox => "Top box",
			RomRole.Program when board == 0 => "Master",
			null => $"Board {board}",
			_ => $"Station {board}",
		};
	}
}
