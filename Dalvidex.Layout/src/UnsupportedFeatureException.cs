namespace Dalvidex.Layout;

/// <summary>
/// A layout that requires a feature this build does not know, and so cannot be
/// drawn as it was authored; see <see cref="LayoutFeatures"/>.
/// </summary>
/// <param name="feature">The feature the layout requires.</param>
public sealed class UnsupportedFeatureException(string feature)
	: Exception($"The layout requires the feature '{feature}', which this build does not support.");
