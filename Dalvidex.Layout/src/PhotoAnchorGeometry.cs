/*
 * Places layout elements relative to a backdrop photograph rather than the screen, by converting
 * between element boxes in layout points and anchors measured in the photograph's device pixels.
 * DisplayedImageBounds works out where a fitted photograph lands inside a background box. Frame
 * turns that into an origin and a per-axis scale, and UsableFrames collects one such frame, tagged
 * with its board, for each image background whose pixel size the caller's lookup reports.
 * TryGetFrame and TryResolve choose one frame, DeriveBox and AnchorFor map a box and an anchor
 * into each other under it, and DeriveBoxes applies DeriveBox to every anchored element at load
 * time. Nothing is stored between calls; the pixelSize callback is the only outside input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvidex.Layout;

/// <summary>
/// Where the displayed photograph sits in a layout's backdrop, the mapping from
/// device pixels of a photograph to layout points, and the conversions between
/// <see cref="PhotoAnchor"/> and the absolute <see cref="LayoutElement"/> box -
/// the one rule the editor and the app both apply.
/// </summary>
/// <remarks>
/// A pure function of the layout's gaming size and the photograph's pixel size -
/// no platform types - so both applications apply it identically and the
/// round-trip (a saved element comes back where it was put) is a property of the
/// functions a test can run, not of any one program's display code.  It lives in
/// the layout library rather than in either application because the editor and the
/// app must never disagree about where a photo pixel is.
/// </remarks>
public static class PhotoAnchorGeometry
{
	/// <summary>
	/// The rectangle, within a gaming screen <paramref name="elementWidth"/> by
	/// <paramref name="elementHeight"/> layout points, that a photograph
	/// <paramref name="sourceWidth"/> by <paramref name="sourceHeight"/> device
	/// pixels occupies when drawn stretched as <paramref name="fit"/> says,
	/// centred, as (origin X, origin Y, width, height) in layout points.
	/// </summary>
	/// <remarks>
	/// <para>
	/// <see cref="ImageFit.Fill"/> gives the whole screen; <see cref="ImageFit.None"/>
	/// gives the picture at its own size, centred.  This driver never draws a
	/// background at <see cref="ImageFit.None"/> - the screen is too large for an
	/// image that was not uploaded for it - but the geometry is defined
	/// for it anyway, so a value read from a layout maps rather than throwing.
	/// </para>
	/// <para>
	/// A uniform fit whose photograph has no measured pixel size (0 or negative)
	/// has no defined mapping; the whole screen is returned, so a consumer that
	/// cannot read the photograph's size draws as before rather than not at all.
	/// </para>
	/// </remarks>
	public static (double X, double Y, double Width, double Height) DisplayedImageBounds(double elementWidth, double elementHeight, ImageFit fit, double sourceWidth, double sourceHeight)
	{
		// Worked example: a 640x480 photograph in a 1280x1024 screen. Uniform takes min(2, 2.1333)
		// = 2 and gives a 1280x960 picture at (0, 32). UniformToFill takes 2.1333 and gives
		// 1365.33x1024 at (-42.67, 0), so a negative origin means the longer axis is cropped.
		switch (fit)
		{
			case ImageFit.Uniform:
			case ImageFit.UniformToFill:
				// Without this guard the divisions below would produce an infinite or NaN factor.
				// Frame rejects non-positive sizes before calling here, so only a direct caller
				// can reach this branch.
				if (sourceWidth <= 0 || sourceHeight <= 0)
				{
					return (0, 0, elementWidth, elementHeight);
				}
				// Uniform shows the whole photograph inside the screen (the
				// smaller ratio); UniformToFill covers the screen and crops the
				// longer axis (the larger one) - the same maths the app's image
				// brush uses, stated once here.
				var factor = fit == ImageFit.Uniform
					? Math.Min(elementWidth / sourceWidth, elementHeight / sourceHeight)
					: Math.Max(elementWidth / sourceWidth, elementHeight / sourceHeight);
				// The same factor is used on both axes, so the photograph keeps its proportions;
				// only Stretch, in the default arm, scales the two axes differently.
				var width = sourceWidth * factor;
				var height = sourceHeight * factor;
				return ((elementWidth - width) / 2, (elementHeight - height) / 2, width, height);
			case ImageFit.None:
				// The photograph's pixel count is taken as its size in layout points, centred
				// in the screen, so Frame then derives a scale of exactly 1 on each axis.
				return ((elementWidth - sourceWidth) / 2, (elementHeight - sourceHeight) / 2, sourceWidth, sourceHeight);
			default:
				// Stretch is documented to fill the screen, so it is the default
				// arm: an unrecognised value (a name this build does not know,
				// cast to the enum) stretches rather than silently drawing a
				// picture whose proportions were never promised.
				return (0, 0, elementWidth, elementHeight);
		}
	}

	/// <summary>
	/// The frame of a photograph <paramref name="pixelWidth"/> by
	/// <paramref name="pixelHeight"/> device pixels drawn in a background box at
	/// (<paramref name="x"/>, <paramref name="y"/>) of <paramref name="width"/> by
	/// <paramref name="height"/> layout points with <paramref name="fit"/>; the
	/// default (not usable) frame when the photograph has no positive size.
	/// </summary>
	public static PhotoFrame Frame(double x, double y, double width, double height, ImageFit fit, double pixelWidth, double pixelHeight)
	{
		// A default PhotoFrame has both scales at zero, so IsUsable reports false and callers such
		// as UsableFrames skip it rather than later dividing by zero in AnchorFor.
		if (pixelWidth <= 0 || pixelHeight <= 0)
		{
			return default;
		}
		var (originX, originY, shownWidth, shownHeight) = DisplayedImageBounds(width, height, fit, pixelWidth, pixelHeight);
		// The scale is the displayed size divided by the pixel size. In the 640x480 Uniform
		// example it is 2 on both axes, and the origin is the background's own X/Y plus the offset
		// (0, 32). Stretching the same photograph over 1280x1024 gives 2 horizontally and 2.1333
		// vertically.
		return new PhotoFrame(x + originX, y + originY, shownWidth / pixelWidth, shownHeight / pixelHeight);
	}

	/// <summary>
	/// The frame of a layout's photograph, from its two placement facts - where it
	/// is drawn (the fit and the photograph's size) and the gaming size that is its
	/// coordinate space - or the default (not usable) when the layout draws
	/// none (a custom background, no background at all).
	/// </summary>
	/// <remarks>
	/// <para>
	/// <paramref name="pixelSize"/> reports a named photograph's
	/// (width, height) in device pixels, or <c>null</c> when those are not known: no
	/// photograph is loaded, or its size could not be read.  The function is supplied
	/// rather than the photograph's bytes because the layout library is synchronous
	/// and the image library is not (<c>UnpackPreview</c> is), and
	/// because the caller already holds the answer - it computed it to draw the
	/// photograph.
	/// </para>
	/// <para>
	/// <paramref name="elements"/> is consulted for the first usable image background
	/// and for nothing else, and a layout with none - the common one - is returned
	/// untouched, the same common-path rule as
	/// <see cref="ReadableElement.SubstituteScreenText"/>.
	/// </para>
	/// </remarks>
	public static bool TryGetFrame(IReadOnlyList<LayoutElement> elements, Func<string, (int Width, int Height)?> pixelSize, out PhotoFrame frame)
	{
		ArgumentNullException.ThrowIfNull(elements);
		ArgumentNullException.ThrowIfNull(pixelSize);
		// This overload ignores which board each frame belongs to, so with two photographs the one
		// from the earlier element is returned.
		var frames = UsableFrames(elements, pixelSize);
		// First occurrence, the same "first wins" rule the rest of the layout
		// library uses for duplicated definitions.
		frame = frames.Count > 0 ? frames[0].Frame : default;
		return frames.Count > 0;
	}

	/// <summary>
	/// The frame of the photograph on one board's screen: that board's own image
	/// background when the layout draws one, otherwise the only frame there is -
	/// two photographs of different sizes cannot share one frame.
	/// </summary>
	/// <remarks>
	/// The no-arrangement form, <see cref="TryGetFrame(IReadOnlyList{LayoutElement}, Func{string, ValueTuple{int, int}?}, out PhotoFrame)"/>,
	/// is what <c>validate-layout</c> and the editor call: neither ever passes more
	/// than one photograph's worth of screen, so there is no board to ask about.  The
	/// application asks once per board.
	/// </remarks>
	public static bool TryGetFrame(IReadOnlyList<LayoutElement> elements, Func<string, (int Width, int Height)?> pixelSize, int board, out PhotoFrame frame)
	{
		// Null arguments are still rejected, because UsableFrames checks both before walking the
		// list.
		return TryResolve(UsableFrames(elements, pixelSize), board, out frame);
	}

	/// <summary>
	/// Every usable frame in <paramref name="elements"/> with the board it belongs
	/// to, in element order - the one walk every resolution below consults.
	/// </summary>
	/// <remarks>
	/// This is the maths of <see cref="TryGetFrame(IReadOnlyList{LayoutElement}, Func{string, ValueTuple{int, int}?}, out PhotoFrame)"/>
	/// with its board alongside: an image background counts only when the size of
	/// the photograph it names is known and gives a usable frame.
	/// </remarks>
	private static List<(int Board, PhotoFrame Frame)> UsableFrames(IReadOnlyList<LayoutElement> elements, Func<string, (int Width, int Height)?> pixelSize)
	{
		ArgumentNullException.ThrowIfNull(elements);
		ArgumentNullException.ThrowIfNull(pixelSize);
		var result = new List<(int Board, PhotoFrame Frame)>();
		foreach (var element in elements)
		{
			// Only a background that names a non-empty image and has a positive box counts. The
			// callback is asked about that image alone, and a null answer, meaning an unknown
			// size, drops the element silently.
			if (element is BackgroundElement
				{
					Image: { Length: > 0 } bitmapName,
					Width: > 0,
					Height: > 0
				} background && pixelSize(bitmapName) is { } size)
			{
				// The background's own box, not the whole screen, is the area the photograph is
				// fitted into, so a background offset from the screen corner shifts the frame
				// origin by the same amount.
				var frame = Frame(background.X, background.Y, background.Width, background.Height, background.Fit, size.Width, size.Height);
				// Positive pixel and box sizes already give positive scales, so this check mainly
				// keeps out frames built from non-finite box values.
				if (frame.IsUsable)
				{
					result.Add((background.Board, frame));
				}
			}
		}
		return result;
	}

	/// <summary>
	/// The one rule both overloads apply: a photograph on the board itself wins,
	/// otherwise the only photograph there is - two photographs of different sizes
	/// cannot share one frame, so the anchored element is placed by no frame rather
	/// than by a guess (5c's rule for a game name no label claims).
	/// </summary>
	private static bool TryResolve(List<(int Board, PhotoFrame Frame)> frames, int board, out PhotoFrame frame)
	{
		// A photograph on the element's own board always wins. If a board has several, the first
		// in element order is used.
		foreach (var candidate in frames)
		{
			if (candidate.Board == board)
			{
				frame = candidate.Frame;
				return true;
			}
		}
		// Only a single photograph is unambiguous.
		frame = frames.Count == 1 ? frames[0].Frame : default;
		// For example, with frames on boards 1 and 2 and a request for board 3, this returns false
		// and a default frame, so the element keeps its recorded box.
		return frames.Count == 1;
	}

	/// <summary>
	/// The element box an anchor describes under a frame - the app's half of the
	/// rule, applied to the board's own frame.
	/// </summary>
	public static (double X, double Y, double Width, double Height) DeriveBox(PhotoAnchor anchor, in PhotoFrame frame)
	{
		ArgumentNullException.ThrowIfNull(anchor);
		// With origin (0, 32) and scale 2, the anchor (100, 50, 40, 20) becomes the box (200, 132,
		// 80, 40). AnchorFor reverses the mapping: (200 - 0) / 2 = 100 and (132 - 32) / 2 = 50, so
		// a save followed by a load returns the same box as long as the frame has not changed.
		return (
			frame.OriginX + (anchor.X * frame.ScaleX),
			frame.OriginY + (anchor.Y * frame.ScaleY),
			anchor.Width * frame.ScaleX,
			anchor.Height * frame.ScaleY);
	}

	/// <summary>
	/// The anchor an absolute element box becomes under a frame - the editor's half
	/// of the rule, recomputed from <c>X/Y/W/H</c> at every save.
	/// </summary>
	public static PhotoAnchor AnchorFor(double x, double y, double width, double height, in PhotoFrame frame) => new()
	{
		X = (x - frame.OriginX) / frame.ScaleX,
		Y = (y - frame.OriginY) / frame.ScaleY,
		Width = width / frame.ScaleX,
		Height = height / frame.ScaleY,
	};

	/// <summary>
	/// The elements with each <see cref="LayoutElement.PhotoAnchor"/> resolved to a
	/// box under the layout's own photograph - the app's load-time step:
	/// every other consumer sees ordinary elements with ordinary boxes.
	/// </summary>
	/// <remarks>
	/// Returned unchanged, the same list identity, when no element is anchored or no
	/// photograph is usable - so a layout drawn without one gets the geometry it was
	/// authored with, and an idle or freerun frame pays nothing
	/// (the common-path rule <see cref="ReadableElement.SubstituteScreenText"/> follows).
	/// The background element itself is never anchored, so it is never derived - it is
	/// what the frame is measured from.
	/// </remarks>
	public static IReadOnlyList<LayoutElement> DeriveBoxes(IReadOnlyList<LayoutElement> elements, Func<string, (int Width, int Height)?> pixelSize)
	{
		ArgumentNullException.ThrowIfNull(elements);
		var frames = UsableFrames(elements, pixelSize);
		// The list is returned as the same instance, not a copy, so callers can compare by
		// reference to see whether anything was derived.
		if (frames.Count == 0)
		{
			return elements;
		}
		// Copy-on-change: the list is allocated only when an element actually moves,
		// so a layout drawn at its home resolution is returned as is.
		List<LayoutElement>? resolved = null;
		for (var i = 0; i < elements.Count; i++)
		{
			var element = elements[i];
			// A background is skipped even if it carries an anchor, since its box defines the
			// frame. An element whose board resolves to no frame keeps its recorded box.
			if (element.PhotoAnchor is { } anchor && element is not BackgroundElement && TryResolve(frames, element.Board, out var frame))
			{
				var (x, y, width, height) = DeriveBox(anchor, in frame);
				// The comparison is exact. An element whose stored box already equals the derived
				// one, as happens at the resolution it was authored on, causes no allocation.
				if (x != element.X || y != element.Y || width != element.Width || height != element.Height)
				{
					// The whole list is copied once, on the first change, and later changes go
					// into that same copy. Earlier indices keep the original element instances.
					resolved ??= [.. elements];
					resolved[i] = element with { X = x, Y = y, Width = width, Height = height };
				}
			}
		}
		// The cast gives both operands of ?? the interface type, so the result is either the new
		// list or the caller's own instance.
		return (IReadOnlyList<LayoutElement>?)resolved ?? elements;
	}
}
