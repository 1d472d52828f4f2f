namespace Dalvidex.Layout;

/// <summary>
/// The layout features a reader has to understand to draw a layout as it was
/// authored.  A manifest lists the ones it uses in
/// <see cref="LayoutManifest.RequiredFeatures"/>, and a reader refuses a layout
/// naming one it does not know rather than drawing it wrongly.
/// </summary>
public static class LayoutFeatures
{
	/// <summary>Elements or ROMs on boards other than 0: a cabinet of several machines.</summary>
	private const string LinkedBoards = "linked-boards";

	/// <summary>Cabinet styles besides the base look.</summary>
	private const string CabinetSkins = "cabinet-skins";

	/// <summary>Elements placed against the backdrop photograph.</summary>
	private const string PhotoAnchors = "photo-anchors";

	/// <summary>Plugs and switches fitted in place of a program's recorded ones.</summary>
	private const string PlugFitment = "plug-fitment";

	private static readonly string[] Known = [LinkedBoards, CabinetSkins, PhotoAnchors, PlugFitment];

	/// <summary>The features <paramref name="manifest"/> uses, in a fixed order.</summary>
	public static IReadOnlyList<string> Required(LayoutManifest manifest)
	{
		ArgumentNullException.ThrowIfNull(manifest);
		var required = new List<string>();
		if (manifest.Roms.Any(rom => rom.Board != 0) || manifest.Elements.Any(element => element.Board != 0))
		{
			required.Add(LinkedBoards);
		}

		if (manifest.Skins.Count > 0)
		{
			required.Add(CabinetSkins);
		}

		if (manifest.Elements.Any(element => element.PhotoAnchor is not null))
		{
			required.Add(PhotoAnchors);
		}

		if (manifest.Roms.Any(rom => rom.Fitment is { IsEmpty: false }))
		{
			required.Add(PlugFitment);
		}

		return required;
	}

	/// <summary>Whether this build understands <paramref name="feature"/>.</summary>
	internal static bool IsKnown(string? feature) => Known.Contains(feature, StringComparer.Ordinal);
}
