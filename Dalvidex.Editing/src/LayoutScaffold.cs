/*
 * Builds a new layout's elements from the top down: a canvas-sized backdrop, a centred VFD
 * readout, then LED banks, reel windows, coin buttons, input buttons and lamps. Each of these
 * groups goes through Flow, which assigns positions and a fixed cell size. A running top edge
 * threads through the calls. Each Flow returns where the next group starts, so groups never share
 * a row. Element ids come from ElementId.FromKey over fixed "scaffold:" keys plus the coin
 * channel, input, lamp slug or reel index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalvidex.Layout;

namespace Dalvidex.Editing;

/// <summary>
/// The geometry for a brand-new editable layout: every declared input and coin channel becomes a
/// captioned control and every machine lamp a captioned indicator, flowed across the canvas as a naive
/// grid, plus the cabinet's reel windows and LED digit banks.
/// </summary>
public static class LayoutScaffold
{
    /// <summary>Outer margin between the canvas and every generated element (mockup pixels).</summary>
    internal const double Margin = 24;

    /// <summary>Gap between neighbouring elements in the generated flow (mockup pixels).</summary>
    internal const double Gap = 12;

    /// <summary>Push-button cell size (mockup pixels).</summary>
    private const double ButtonWidth = 120;
    private const double ButtonHeight = 72;

    /// <summary>Coin-slot cell size (mockup pixels).</summary>
    private const double CoinWidth = 160;
    private const double CoinHeight = 44;

    /// <summary>Lamp cell size (a small indicator with a caption).</summary>
    private const double LampWidth = 120;
    private const double LampHeight = 40;

    /// <summary>The cabinet's reel windows.</summary>
    private const double ReelWidth = 168;
    internal const double ReelHeight = 306;

    /// <summary>LED digit-bank size.</summary>
    internal const double LedWidth = 300;
    private const double LedHeight = 56;

    /// <summary>The full-width VFD status readout.</summary>
    internal const double VfdHeight = 70;

    /// <summary>Digits per LED bank.</summary>
    private const int BankDigits = 4;

    /// <summary>
    /// Generate a fresh layout's elements: a full-canvas backdrop, the machine's displays and reels
    /// first, then a captioned control for every declared coin and input, then every machine lamp —
    /// each kind flowed left-to-right onto new rows so nothing collides.
    /// </summary>
    public static IReadOnlyList<LayoutElement> Build(
        double canvasWidth,
        double canvasHeight,
        IReadOnlyList<ScaffoldInput> inputs,
        IReadOnlyList<ScaffoldCoin> coins,
        IReadOnlyList<ScaffoldLamp> lamps,
        IReadOnlyList<int> reelIndices,
        int ledDigits)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(canvasWidth, 0);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(canvasHeight, 0);
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(coins);
        ArgumentNullException.ThrowIfNull(lamps);
        ArgumentNullException.ThrowIfNull(reelIndices);

        var elements = new List<LayoutElement>();
        // Added first, so the backdrop sits at the back of draw order with everything generated
        // later painted over it.
        elements.Add(new BackgroundElement
        {
            Id = ElementId.FromKey("scaffold:background"),
            Name = "Cabinet surface",
            Colour = "CabinetPanelBrush",
            Width = canvasWidth,
            Height = canvasHeight,
        });

        // The readout is the canvas width less both margins, capped at 700 and floored at 1. A
        // 1000-wide canvas gives 700 at x 150, a 400-wide canvas gives 352 at x 24, and a 30-wide
        // canvas gives 1 at x 14.5.
        var readoutWidth = Math.Min(700, Math.Max(1, canvasWidth - Margin * 2));
        elements.Add(new VfdDisplayElement
        {
            Id = ElementId.FromKey("scaffold:vfd"),
            Name = "Readout",
            X = (canvasWidth - readoutWidth) / 2,
            Y = Margin,
            Width = readoutWidth,
            Height = VfdHeight,
        });

        // The first flowed group starts one gap below the readout, at 24 + 70 + 12 = 106.
        var top = Margin + VfdHeight + Gap;
        top = AddLedBanks(elements, canvasWidth, ledDigits, top);
        // Every reel window gets the same 168×306 cell, three visible rows and a payline, in the
        // order the reel indices are listed.
        top = Flow(
            elements,
            canvasWidth,
            ReelWidth,
            ReelHeight,
            top,
            reelIndices.Select(index => new ReelWindowElement
            {
                Id = ElementId.FromKey($"scaffold:reel:{index}"),
                Name = $"Reel {index}",
                ReelIndex = index,
                VisibleRows = 3,
                ShowPayline = true,
                CornerRadius = 8,
            }));

        // Coins and inputs both become ButtonElement. Coins are told apart by CoinChannel and
        // inputs by Input, and each group starts on a fresh row.
        top = Flow(
            elements,
            canvasWidth,
            CoinWidth,
            CoinHeight,
            top,
            coins.Select(coin => new ButtonElement
            {
                Id = ElementId.FromKey($"scaffold:coin:{coin.Channel}"),
                Name = $"Coin slot {coin.Channel}",
                CoinChannel = coin.Channel,
                Caption = coin.Caption,
                FontSize = 13,
                CornerRadius = 6,
            }));

        top = Flow(
            elements,
            canvasWidth,
            ButtonWidth,
            ButtonHeight,
            top,
            inputs.Select(input => new ButtonElement
            {
                Id = ElementId.FromKey($"scaffold:button:{input.Input}"),
                Name = input.Caption,
                Input = input.Input,
                Caption = input.Caption,
                FontSize = 13,
                CornerRadius = 6,
            }));

        // The returned top is not needed because lamps are the last group placed.
        Flow(
            elements,
            canvasWidth,
            LampWidth,
            LampHeight,
            top,
            lamps.Select(lamp => new LampElement
            {
                Id = ElementId.FromKey($"scaffold:lamp:{lamp.Slug}"),
                Name = lamp.Caption,
                Lamp = lamp.Slug,
                Caption = lamp.Caption,
                FontSize = 11,
                Shape = LampShape.RoundedSquare,
                BorderThickness = 1,
                CornerRadius = 4,
            }));

        return elements;
    }

    /// <summary>Stack the machine's 7-segment banks (four digits each) under the readout, one element per bank.</summary>
    private static double AddLedBanks(List<LayoutElement> elements, double canvasWidth, int ledDigits, double top)
    {
        // A digit count of zero or less adds no LED element and leaves top unchanged.
        if (ledDigits <= 0)
        {
            return top;
        }

        // The digits are split only when the count is a multiple of four above four: 8 gives 2
        // banks and 12 gives 3, while 4, 6 or 10 give a single bank.
        var banks = ledDigits > BankDigits && ledDigits % BankDigits == 0 ? ledDigits / BankDigits : 1;
        if (banks == 1)
        {
            // The single-bank case always makes one four-digit element with no DigitOffset or
            // DigitCount, whatever ledDigits was.
            return Flow(elements, canvasWidth, LedWidth, LedHeight, top, new LayoutElement[]
            {
                new LedDisplayElement
                {
                    Id = ElementId.FromKey("scaffold:led:amount"),
                    Name = "Amount display",
                    Digits = BankDigits,
                },
            });
        }

        // Each bank covers four consecutive digits. Bank 1, for example, is named "LED digits 5-8"
        // and starts at digit offset 4.
        return Flow(
            elements,
            canvasWidth,
            LedWidth,
            LedHeight,
            top,
            Enumerable.Range(0, banks).Select(bank => new LedDisplayElement
            {
                Id = ElementId.FromKey($"scaffold:led:bank:{bank}"),
                Name = $"LED digits {bank * BankDigits + 1}-{(bank + 1) * BankDigits}",
                Digits = BankDigits,
                DigitOffset = bank * BankDigits,
                DigitCount = BankDigits,
            }));
    }

    /// <summary>
    /// Lay elements left-to-right, wrapping onto a new row whenever the next one would cross the right
    /// margin. Returns the top edge of the row after the last one used.
    /// </summary>
    private static double Flow(
        List<LayoutElement> elements,
        double canvasWidth,
        double width,
        double height,
        double top,
        IEnumerable<LayoutElement> parts)
    {
        var x = Margin;
        var y = top;
        var placedOnRow = false;
        foreach (var part in parts)
        {
            // The x > Margin test always places a row's first element, so a cell wider than the
            // usable width still gets its own row instead of an empty one before it. On a
            // 1000-wide canvas with 120-wide lamps, x runs 24, 156, … 816. The eighth lamp, at
            // 948, would end at 1068, past 976, so it wraps.
            if (x > Margin && x + width > canvasWidth - Margin)
            {
                x = Margin;
                y += height + Gap;
            }

            placedOnRow = true;
            // The `with` copy overwrites position and size, so any X, Y, Width or Height set on
            // the incoming element is replaced.
            elements.Add(part with { X = x, Y = y, Width = width, Height = height });
            x += width + Gap;
        }

        // An empty group returns top unchanged, adding no blank row or gap. Otherwise the result
        // is one gap below the last row: a single row of lamps at 106 returns 106 + 40 + 12 = 158.
        return placedOnRow ? y + height + Gap : top;
    }
}
