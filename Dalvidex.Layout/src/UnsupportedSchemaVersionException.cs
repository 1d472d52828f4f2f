namespace Dalvidex.Layout;

/// <summary>
/// A layout manifest written in a schema newer than this build reads; it is
/// refused whole rather than read in part.
/// </summary>
/// <param name="version">The schema the manifest declares.</param>
public sealed class UnsupportedSchemaVersionException(int version)
	: Exception($"The layout is written in schema {version}; this build reads schema {LayoutManifest.CurrentSchemaVersion} and older.");
