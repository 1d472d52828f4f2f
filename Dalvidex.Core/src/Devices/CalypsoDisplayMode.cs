/*
 * The second half of CalypsoDisplayMode: whether the chip is showing a picture at all.
 */
namespace Dalvidex.Core.Devices;

public sealed partial record CalypsoDisplayMode
{
    /// <summary>
    /// The display is switched on and some layer has a mode programmed. Whether that layer's
    /// visible area is empty is left to the caller, which clamps it to the layer.
    /// </summary>
    public bool HasPicture => DisplayEnabled && VisibleLayer is not null;
}
