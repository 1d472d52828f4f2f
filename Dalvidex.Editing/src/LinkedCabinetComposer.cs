/*
 * Builds one layout manifest for a linked bank. It measures the station face's element bounds and
 * repeats its elements once per seat in a single row. Above the row it either centres the master
 * board's filtered elements, shrunk to fit, in a top box, or draws a captioned empty top box when
 * there is neither a master face nor a master ROM. Compose gives board 0 to the master and boards
 * 1 to n to the seats, lists ROM bindings in that order, and routes every element id through one
 * shared set. CarryMasterArtwork is a later step on Compose's result that copies board-0 artwork
 * bytes into the caller's asset dictionary and rewrites their image paths.
 */
using System.IO;
using System.Linq;
using Dalvidex.Layout;

namespace Dalvidex.Editing;

/// <summary>
/// Composes the single cabinet front-end view of a linked bank: every station seated side by side into
/// one band, with the master board's window seated above them in a shared top box. The result is an
/// ordinary <see cref="LayoutManifest"/>.
/// </summary>
public static class LinkedCabinetComposer
{
    /// <summary>
    /// The space, in screen pixels, left between the top box and the row of seats and between adjacent
    /// seats.
    /// </summary>
    internal const double CabinetGutter = 20;

    /// <summary>The brush the top box wears.</summary>
    private const string TopBoxPanelBrush = "CabinetSurfaceRaisedBrush";

    /// <summary>
    /// Collects every station seat, and the master board's window when there is one, into a single
    /// cabinet front end: each keeps its own elements, side by side.
    /// </summary>
    /// <param name="station">The station machine's rendered face: the seat that is repeated.</param>
    /// <param name="master">
    /// The master board's rendered face, or <c>null</c> when the main machine has never been dumped.
    /// </param>
    /// <param name="masterRom">
    /// The ROM of the master board itself, declared as the board-0 program, or <c>null</c> when there is none.
    /// </param>
    /// <param name="stationSha256">The hash of the station program image, used when the station face's ROM declares none.</param>
    /// <param name="stations">The number of identical seats.</param>
    public static LayoutManifest Compose(
        LayoutManifest station,
        LayoutManifest? master,
        RomBinding? masterRom,
        string stationSha256,
        int stations)
    {
        // The guards run before any ROM or element is built. Requiring at least one seat keeps the
        // gutter count, stations - 1, from going negative.
        ArgumentNullException.ThrowIfNull(station);
        ArgumentException.ThrowIfNullOrWhiteSpace(stationSha256);
        ArgumentOutOfRangeException.ThrowIfLessThan(stations, 1);

        // Only the first ROM of the station face is seated, and its path, hash and compact flash
        // path are copied to every seat. An empty element list is rejected here because BoundsOf,
        // called below, throws when it has nothing to measure.
        var stationProgram = station.Roms.FirstOrDefault()
            ?? throw new InvalidDataException("The station face declares no ROM to seat.");
        if (station.Elements.Count == 0)
        {
            throw new InvalidDataException("The station face declares no elements to seat.");
        }

        // ROMs are listed master first (board 0), then seats 1 to n. The master binding is a copy
        // with its role and board overwritten, so any role the caller gave it is replaced.
        var roms = new List<RomBinding>();
        if (masterRom is not null)
        {
            roms.Add(masterRom with { Role = RomRole.Program, Board = 0 });
        }

        // Seat boards start at 1 because board 0 belongs to the master. A hash declared by the
        // face's own ROM wins over the stationSha256 argument.
        for (var seat = 1; seat <= stations; seat++)
        {
            roms.Add(new RomBinding
            {
                Role = RomRole.Player,
                Path = stationProgram.Path,
                Sha256 = stationProgram.Sha256 ?? stationSha256,
                Board = seat,
                CompactFlashPath = stationProgram.CompactFlashPath,
            });
        }

        // How far each seat sits from the canvas edges, and how much room the band needs: measured from
        // the elements, never assumed.
        var stationBounds = LinkedCabinetComposer.BoundsOf(station.Elements);
        // Whether the station has any reel window is passed to TopBoxGlass.Includes, which decides
        // which master elements enter the top box. masterBounds stays null when nothing survives
        // that filter. That null later chooses between the measured glass, the placeholder and no
        // top box at all.
        var stationDrivesReels = station.Elements.OfType<ReelWindowElement>().Any();
        var masterElements = master is null
            ? Array.Empty<LayoutElement>()
            : [.. master.Elements.Where(element => TopBoxGlass.Includes(element, stationDrivesReels))];
        var masterBounds = masterElements.Length == 0 ? (ValueTuple<double, double, double, double, double, double>?)null : LinkedCabinetComposer.BoundsOf(masterElements);

        // The master's window is scaled down, never up, so that it stays in proportion to a seat.
        var glassScale = masterBounds is { } measured && measured.Item6 > 0
            ? Math.Min(1, stationBounds.Item6 * 0.6542056074766355 / measured.Item6)
            : 1;

        // Both values stay 0 when no master elements survived; glassHeight is reassigned for the
        // placeholder further down. glassScale is capped at 1 and stays 1 when the master has zero
        // height, so the glass is never enlarged.
        var glassWidth = (masterBounds?.Item5 ?? 0) * glassScale;
        var glassHeight = (masterBounds?.Item6 ?? 0) * glassScale;

        // Each seat takes its element width plus one gutter. The station's own left and right
        // margins, clamped at zero when elements overhang the canvas, are kept only once, around
        // the whole row.
        var seatSlotWidth = stationBounds.Item5 + LinkedCabinetComposer.CabinetGutter;
        var leftExtent = Math.Max(0, stationBounds.Item1);
        var rightExtent = Math.Max(0, station.CanvasWidth - stationBounds.Item3);

        // For example, 3 seats whose elements run from x 10 to 210 on a 230-wide canvas give a
        // width of 200, leftExtent 10 and rightExtent 20. That makes span 3 * 200 + 2 * 20 = 640
        // and seatsHang 670.
        var stationSpan = stationBounds.Item5 * stations + LinkedCabinetComposer.CabinetGutter * (stations - 1);
        var seatsHang = leftExtent + stationSpan + rightExtent;

        // When the top box is wider than the seats, the band is widened and the seats are centred in it.
        var width = Math.Max(seatsHang, masterBounds.HasValue ? glassWidth + 40 : 0);
        // Continuing the example, an 800-wide glass needs 840, so the seats shift right by (840 -
        // 670) / 2 = 85 and start at 95. When the seats are wider, the shift is zero and seatsLeft
        // equals leftExtent.
        var seatsLeft = leftExtent + (width - seatsHang) / 2;

        // One case-insensitive set holds every id issued in this call. Master, placeholder and
        // seat ids all pass through it, so a clash gets a suffixed key instead of a duplicate.
        var idMap = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var elements = new List<LayoutElement>();
        // Stays 0 when there is a master ROM but no measured master elements; then no top box is
        // drawn and the seats keep their own top margin.
        var topBoxHeight = 0d;

        if (masterBounds is { } glassBounds)
        {
            // The glass is centred horizontally. Its top keeps the master's own top margin, scaled
            // and clamped so it never starts above the canvas. The top box ends one gutter below
            // the glass.
            var glassLeft = (width - glassWidth) / 2;
            var glassY = Math.Max(0, glassBounds.Item2 * glassScale);
            topBoxHeight = glassY + glassHeight + LinkedCabinetComposer.CabinetGutter;
            elements.Add(new BackgroundElement
            {
                Id = LinkedCabinetComposer.UniqueElementId("linked:master:top-box", idMap),
                Name = "Top box",
                Board = 0,
                X = 0,
                Y = 0,
                Width = width,
                Height = topBoxHeight,
                Colour = TopBoxPanelBrush,
            });

            // Each master element is resized first, then placed relative to the master bounds'
            // top-left corner, so the group keeps its internal arrangement at the new scale.
            // PhotoAnchor is cleared on every copy. The index in the key keeps keys distinct when
            // two master elements share an id.
            for (var index = 0; index < masterElements.Length; index++)
            {
                var element = masterElements[index];
                elements.Add(ScaleForTopBox(element, glassScale) with
                {
                    Id = LinkedCabinetComposer.UniqueElementId($"linked:master:{index}:{element.Id}", idMap),
                    Board = 0,
                    X = glassLeft + (element.X - glassBounds.Item1) * glassScale,
                    Y = glassY + (element.Y - glassBounds.Item2) * glassScale,
                    PhotoAnchor = null,
                });
            }
        }
        else if (masterRom is null)
        {
            // With no master board at all, an empty top box still stands above the seats so the front end
            // reads as one bank.
            glassHeight = width / 2.907142857142857;
            // The placeholder height follows the band width, and the caption and note positions
            // and font sizes below are fractions of that height, so the placeholder grows with the
            // number of seats.
            topBoxHeight = glassHeight + LinkedCabinetComposer.CabinetGutter;
            elements.Add(new BackgroundElement
            {
                Id = LinkedCabinetComposer.UniqueElementId("bank:top-box", idMap),
                Name = "Top box",
                Board = 0,
                X = 0,
                Y = 0,
                Width = width,
                Height = topBoxHeight,
                Colour = TopBoxPanelBrush,
            });
            elements.Add(new TextLabelElement
            {
                Id = LinkedCabinetComposer.UniqueElementId("bank:top-box:caption", idMap),
                Name = "Top box caption",
                Board = 0,
                Text = "SHARED TOP BOX",
                X = 0,
                Y = glassHeight * 0.34,
                Width = width,
                FontSize = Math.Max(12, glassHeight * 0.13),
                Weight = "bold",
                Colour = "FaceTitleBrush",
                Align = TextAlign.Centre,
            });

            // Each note line gets its own label. Each line starts 1.45 font sizes below the
            // previous one, counting from 52% of the glass height, and the font size never drops
            // below 8.
            var notes = new[]
            {
                "This machine's master board has never been dumped.",
                "DALVIDEX polls the bank, so the seats communicate. No glass is",
                "drawn here because none has been measured.",
            };
            for (var line = 0; line < notes.Length; line++)
            {
                var fontSize = Math.Max(8, glassHeight * 0.055);
                elements.Add(new TextLabelElement
                {
                    Id = LinkedCabinetComposer.UniqueElementId($"bank:top-box:note:{line}", idMap),
                    Name = $"Top box note, line {line + 1}",
                    Board = 0,
                    Text = notes[line],
                    X = width * 0.05,
                    Y = glassHeight * 0.52 + line * fontSize * 1.45,
                    Width = width * 0.9,
                    FontSize = fontSize,
                    Colour = "FaceTitleAccentBrush",
                    Align = TextAlign.Centre,
                });
            }
        }

        // With a top box, seats start one gutter below it. Without one, the offset is max(0, top)
        // - top. That is zero when the station's top is at or below the canvas top; a top of -15
        // gives an offset of 15.
        var seatOffset = (topBoxHeight <= 0 ? Math.Max(0, stationBounds.Item2) : topBoxHeight + LinkedCabinetComposer.CabinetGutter) - stationBounds.Item2;
        var seatIdMaps = new List<Dictionary<string, string>>();
        for (var seat = 1; seat <= stations; seat++)
        {
            // Records which new id each original element id became in this seat. TryAdd keeps the
            // first mapping when the station repeats an id, so skin overrides only ever reach that
            // first copy.
            var seatIdMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < station.Elements.Count; index++)
            {
                var element = station.Elements[index];
                // X is the element's offset inside the station bounds plus the seat's slot; in the
                // example above, seat 2 starts at 95 + 220 = 315. Y keeps the station's vertical
                // layout, shifted by seatOffset.
                var id = LinkedCabinetComposer.UniqueElementId($"linked:station:{seat}:{index}:{element.Id}", idMap);
                seatIdMap.TryAdd(element.Id, id);
                elements.Add(element with
                {
                    Id = id,
                    Board = seat,
                    X = seatsLeft + (element.X - stationBounds.Item1) + (seat - 1) * seatSlotWidth,
                    Y = element.Y + seatOffset,
                });
            }

            seatIdMaps.Add(seatIdMap);
        }

        // Each skin's overrides are repeated once per seat, in seat order, with ElementId
        // rewritten to that seat's id. Overrides naming an id the station lacks are dropped, and
        // master and placeholder elements get none.
        var skins = station.Skins.Select(skin => skin with
        {
            Overrides = seatIdMaps.SelectMany(seatIdMap => skin.Overrides
                    .Where(item => seatIdMap.ContainsKey(item.ElementId))
                    .Select(item => item with { ElementId = seatIdMap[item.ElementId] }))
                .ToArray(),
        }).ToArray();

        // The height keeps the station's bottom margin below the shifted seats and is never less
        // than the top box.
        var bottomMargin = Math.Max(0, station.CanvasHeight - stationBounds.Item4);
        var height = Math.Max(topBoxHeight, stationBounds.Item4 + seatOffset + bottomMargin);
        var linked = station with
        {
            Id = station.Id + "-linked",
            Name = station.Name + " (linked)",
            CanvasWidth = width,
            CanvasHeight = height,
            Roms = roms,
            Elements = elements,
            Skins = skins,
        };
        // RequiredFeatures is computed from the composed manifest rather than the station's, since
        // its elements and ROMs differ; every other property is carried over from station.
        return linked with { RequiredFeatures = LayoutFeatures.Required(linked) };
    }

    /// <summary>
    /// Copies the artwork that the master board's elements refer to into <paramref name="assets"/>, and
    /// points those elements at the copies.
    /// </summary>
    public static LayoutManifest CarryMasterArtwork(
        LayoutManifest linked,
        IReadOnlyDictionary<string, byte[]> masterAssets,
        Dictionary<string, byte[]> assets)
    {
        // Only board-0 elements are examined, so seats keep their artwork paths. Caption and note
        // labels are on board 0 but pass through WithImportedArtwork unchanged. With no master
        // assets, the same manifest instance comes back.
        ArgumentNullException.ThrowIfNull(linked);
        ArgumentNullException.ThrowIfNull(masterAssets);
        ArgumentNullException.ThrowIfNull(assets);

        if (masterAssets.Count == 0)
        {
            return linked;
        }

        // store writes into the caller's assets dictionary, which is therefore changed in place
        // while the manifest is returned as a new copy. remapped caches results per source path,
        // ignoring case, so artwork shared by several elements is added only once.
        var store = new AssetStore(assets);
        var remapped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var elements = linked.Elements.Select(element => element.Board == 0
            ? WithImportedArtwork(element, path =>
            {
                // Null or empty paths, and paths missing from masterAssets, are left as they are.
                // Only a found path is added and replaced by the name store.Add returns.
                if (string.IsNullOrEmpty(path))
                {
                    return path;
                }

                if (remapped.TryGetValue(path, out var imported))
                {
                    return imported;
                }

                if (!masterAssets.TryGetValue(path, out var bytes))
                {
                    return path;
                }

                var added = store.Add(bytes, path);
                remapped[path] = added;
                return added;
            })
            : element).ToList();

        return linked with { Elements = elements };
    }

    /// <summary>
    /// Only backgrounds, static images and lamps carry an Image that is remapped; every other
    /// element type comes back unchanged.
    /// </summary>
    private static LayoutElement WithImportedArtwork(LayoutElement element, Func<string?, string?> remap)
    {
        return element switch
        {
            BackgroundElement background => background with { Image = remap(background.Image) },
            StaticImageElement image => image with { Image = remap(image.Image) },
            LampElement lamp => lamp with { Image = remap(lamp.Image) },
            _ => element,
        };
    }

    private static LayoutElement ScaleForTopBox(LayoutElement element, double scale)
    {
        // Compose never passes a scale above 1, so this branch covers the unscaled case.
        if (scale >= 1)
        {
            return element;
        }

        // Width and Height are scaled for every type, then each type's own sizes; X and Y are left
        // for the caller. At scale 0.5, a label 100 wide with font size 20 becomes 50 wide with
        // font size 10.
        var scaled = element with { Width = element.Width * scale, Height = element.Height * scale };
        return scaled switch
        {
            TextLabelElement label => label with
            {
                FontSize = label.FontSize * scale,
                BorderThickness = label.BorderThickness * scale,
                CornerRadius = label.CornerRadius * scale,
            },
            LampElement lamp => lamp with
            {
                FontSize = lamp.FontSize * scale,
                BorderThickness = lamp.BorderThickness * scale,
                CornerRadius = lamp.CornerRadius * scale,
                BloomRadius = lamp.BloomRadius * scale,
            },
            VfdDisplayElement vfd => vfd with { FontSize = vfd.FontSize * scale, CornerRadius = vfd.CornerRadius * scale },
            LedDisplayElement led => led with { FontSize = led.FontSize * scale, CornerRadius = led.CornerRadius * scale },
            ReelWindowElement reel => reel with { CornerRadius = reel.CornerRadius * scale },
            WinPlanElement plan => plan with { CornerRadius = plan.CornerRadius * scale },
            _ => scaled,
        };
    }

    /// <summary>The left, top, right, bottom, width and height of the box that holds every element.</summary>
    internal static (double Left, double Top, double Right, double Bottom, double Width, double Height) BoundsOf(IEnumerable<LayoutElement> elements)
    {
        // The sequence is materialised once because it is read four times. From a 10-wide element
        // at x 0 and a 20-wide element at x 30, the result is left 0, right 50 and width 50.
        var items = elements.ToArray();
        if (items.Length == 0)
        {
            throw new ArgumentException("At least one element is required.", nameof(elements));
        }

        var left = items.Min(element => element.X);
        var top = items.Min(element => element.Y);
        var right = items.Max(element => element.X + element.Width);
        var bottom = items.Max(element => element.Y + element.Height);
        return (left, top, right, bottom, right - left, bottom - top);
    }

    /// <summary>
    /// Tries the key, then key:1, key:2 and so on, each passed through ElementId.FromKey. It
    /// returns the first result the used set did not already hold, and that result is added to the
    /// set.
    /// </summary>
    internal static string UniqueElementId(string key, HashSet<string> used)
    {
        for (var attempt = 0; ; attempt++)
        {
            var id = ElementId.FromKey(attempt == 0 ? key : $"{key}:{attempt}");
            if (used.Add(id))
            {
                return id;
            }
        }
    }
}
