/*
 * Creates one new element of a requested kind for a given board. It refuses a second background on
 * that board and picks the lowest reel number that no reel window uses yet. It then builds the
 * kind's default element, clamps its size to the canvas, centres it, and stamps a fresh id and the
 * board number. Only the canvas size, existing list, image path and board come from the caller;
 * every other value is a fixed default set here.
 */
using Dalvidex.Layout;

namespace Dalvidex.Editing;

/// <summary>
/// Builds a brand-new <see cref="LayoutElement"/>, <see cref="InsertElementKind"/> being
/// which one.
/// </summary>
/// <remarks>
/// <para>
/// A component dropped on the board lands centred, and never off it. An element too big
/// for the board is shrunk to fit rather than left hanging over its edges.
/// </para>
/// <para>A reel window additionally takes the next unused reel number.</para>
/// </remarks>
public static class ElementFactory
{
    /// <returns>
    /// The new element, or <c>null</c> when a background is being added and the board
    /// already has one.
    /// </returns>
    /// <exception cref="ArgumentOutOfRangeException"/>
    public static LayoutElement? Create(
        InsertElementKind kind,
        double canvasWidth,
        double canvasHeight,
        IReadOnlyList<LayoutElement> existingElements,
        string? imagePath = null,
        int board = 0)
    {
        // A zero or negative canvas size is rejected before anything is built, since the clamping
        // below would otherwise give a zero or negative width or height.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(canvasWidth, 0);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(canvasHeight, 0);
        // The existing list is only read, for the background and reel-window checks; the new
        // element is not added to it.
        ArgumentNullException.ThrowIfNull(existingElements);

        // A board has at most one background.
        if (kind is InsertElementKind.Background
            && existingElements.Any(element => element is BackgroundElement && element.Board == board))
        {
            // Only a background on the same board blocks the insert; backgrounds on other boards
            // are ignored, and the caller receives null rather than an exception.
            return null;
        }

        // The reel number is worked out for every kind, though only the reel-window arm reads it,
        // and reel windows are gathered from all boards rather than just this one.
        int reel = 0;
        HashSet<int> used = [.. existingElements.OfType<ReelWindowElement>().Select(element => element.ReelIndex)];
        // Counts up from zero to the first gap: with reel windows numbered 0, 1 and 3 the loop
        // stops at 2, and with none it stays at 0.
        while (used.Contains(reel))
        {
            reel++;
        }

        // Each arm sets only the kind's name, nominal size and kind-specific defaults; Id, X, Y
        // and Board are left to the with-expression below. The background takes the canvas size,
        // so it ends up at 0,0 covering the whole board. A win plan's ReelIndex is fixed at 0
        // whatever reels exist, and a kind with no arm throws ArgumentOutOfRangeException.
        LayoutElement created = kind switch
        {
            InsertElementKind.StaticImage => new StaticImageElement
            {
                Name = "Artwork",
                Width = 160,
                Height = 120,
                Image = imagePath,
                Fit = ImageFit.Uniform,
            },
            InsertElementKind.GlassOverlay => new GlassOverlayElement
            {
                Name = "Glass overlay",
                Width = 400,
                Height = 300,
                Image = imagePath,
                Fit = ImageFit.Fill,
            },
            InsertElementKind.TextLabel => new TextLabelElement
            {
                Name = "Text",
                Width = 160,
                Height = 40,
                Text = "Text",
                FontSize = 18,
                Colour = "CabinetTextBrush",
                Align = TextAlign.Centre,
                VerticalAlign = VerticalTextAlign.Centre,
                BackgroundColour = "CabinetSurfaceRaisedBrush",
                BorderColour = "CabinetBorderBrush",
                BorderThickness = 1,
                CornerRadius = 4,
            },
            InsertElementKind.Lamp => new LampElement
            {
                Name = "Lamp",
                Width = 120,
                Height = 48,
                Lamp = string.Empty,
                Caption = "LAMP",
                FontSize = 15,
                Shape = LampShape.Rectangle,
                BorderThickness = 1,
                CornerRadius = 4,
            },
            InsertElementKind.Button => new ButtonElement
            {
                Name = "Button",
                Width = 120,
                Height = 72,
                Input = string.Empty,
                Caption = "BUTTON",
                FontSize = 15,
                CornerRadius = 6,
            },
            InsertElementKind.ReelWindow => new ReelWindowElement
            {
                Name = $"Reel {reel}",
                Width = 168,
                Height = 306,
                ReelIndex = reel,
                VisibleRows = 3,
                ShowPayline = true,
                CornerRadius = 8,
            },
            InsertElementKind.VfdDisplay => new VfdDisplayElement
            {
                Name = "Cabinet readout",
                Width = 720,
                Height = 54,
                Cells = 16,
                FontSize = 22,
                CharacterSpacing = 90,
                CornerRadius = 4,
            },
            InsertElementKind.LedDisplay => new LedDisplayElement
            {
                Name = "Amount display",
                Width = 300,
                Height = 56,
                Digits = 4,
                Placeholder = "----",
                FontSize = 34,
                CharacterSpacing = 120,
                CornerRadius = 4,
            },
            InsertElementKind.CreditReadout => new MoneyReadoutElement
            {
                Name = "Credit readout",
                Width = 220,
                Height = 48,
                Source = MoneyReadoutSource.Credit,
                Colour = "CabinetTextBrush",
                BackgroundColour = "CabinetSurfaceRaisedBrush",
                BorderColour = "CabinetBorderBrush",
                BorderThickness = 1,
                CornerRadius = 4,
            },
            InsertElementKind.BankReadout => new MoneyReadoutElement
            {
                Name = "Bank readout",
                Width = 220,
                Height = 48,
                Source = MoneyReadoutSource.Bank,
                Colour = "CabinetTextBrush",
                BackgroundColour = "CabinetSurfaceRaisedBrush",
                BorderColour = "CabinetBorderBrush",
                BorderThickness = 1,
                CornerRadius = 4,
            },
            InsertElementKind.PayoutChute => new PayoutChuteElement
            {
                Name = "Payout tray",
                Width = 220,
                Height = 115,
                ShowTray = true,
            },
            InsertElementKind.WinPlan => new WinPlanElement
            {
                Name = "Win plan",
                Width = 420,
                Height = 260,
                ReelIndex = 0,
                Caption = "WIN PLAN",
                ShowCaption = true,
                CornerRadius = 10,
                Rows =
                [
                    new WinPlanRow { Symbols = ["", "", ""], Award = "£0" },
                    new WinPlanRow { Symbols = ["", "", ""], Award = "£0" },
                    new WinPlanRow { Symbols = ["", "", ""], Award = "£0" },
                ],
            },
            InsertElementKind.VideoDisplay => new VideoDisplayElement
            {
                Name = "Screen",
                Width = 640,
                Height = 480,
            },
            InsertElementKind.Background => new BackgroundElement
            {
                Name = "Cabinet surface",
                Width = canvasWidth,
                Height = canvasHeight,
                Colour = "CabinetSurfaceBrush",
                Fit = ImageFit.Fill,
            },
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown element kind."),
        };

        // Fit to the board, then centred on it, so nothing ends up hanging off an edge.
        double width = Math.Min(created.Width, canvasWidth);
        // Each dimension is clamped separately and the free space split evenly: on a 300 by 200
        // canvas the 720 by 54 readout becomes 300 wide, giving X = 0 and Y = (200 − 54) / 2 = 73.
        double height = Math.Min(created.Height, canvasHeight);
        // The with-expression keeps every kind-specific value from the arm above and replaces only
        // the id, geometry and board.
        return created with
        {
            Id = ElementId.New(),
            X = (canvasWidth - width) / 2,
            Y = (canvasHeight - height) / 2,
            Width = width,
            Height = height,
            Board = board,
        };
    }
}
