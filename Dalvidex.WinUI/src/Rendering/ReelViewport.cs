using Microsoft.UI.Xaml.Media;
using Dalvidex.Layout;

namespace Dalvidex.WinUI.Rendering;

/// <summary>
/// A placed reel window, kept apart from ordinary elements so its drum can be
/// repositioned from the emulator's position events.
/// </summary>
internal sealed record ReelViewport(ReelVisual Visual, int Board);
