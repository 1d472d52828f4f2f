/*
 * Adds a player station to a linked cabinet, or removes one. Adding clones the highest-numbered
 * station's rom onto a new free board. It copies that station's elements beside the existing
 * block, widens the canvas to fit, and duplicates each skin override onto the new element ids.
 * Removing drops the station's player rom, every element on its board and the overrides that
 * pointed at those elements. Both operations return a new manifest. They set RequiredFeatures
 * last, from the finished manifest, so the value reflects the final roms, elements and skins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalvidex.Layout;
namespace Dalvidex.Editing;

/// <summary>Grows and shrinks a linked cabinet's player-station roster.</summary>
/// <remarks>
/// <para>
/// Each station is its own board. The manifest therefore declares stations explicitly, as
/// board/role address pairs (see <see cref="RomRole"/>), rather than assuming the board ladder its
/// counts would suggest — a hand-authored cabinet may skip boards.
/// </para>
/// <para>
/// A new station arrives docked with the existing block: it is one of the same cabinet, so its
/// artwork arrives where its screens will go.
/// </para>
/// </remarks>
public static class LinkedCabinetRoster
{
    /// <summary>Appends a station, modelled on the highest-numbered existing one.</summary>
    public static LayoutManifest AddStation(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Sorting by board makes stations[^1] the player station on the highest board, which is
        // the one the new station is modelled on.
        var stations = manifest.Roms
            .Where(rom => rom.Role == RomRole.Player)
            .OrderBy(rom => rom.Board)
            .ToList();
        if (stations.Count == 0)
        {
            throw new InvalidDataException(
                "The layout declares no player station to clone, so it is not a linked cabinet.");
        }

        var last = stations[^1];
        // The new board must be free among both roms and elements, so the maximum is taken over
        // both. For example, roms on boards 0–2 with an element on board 5 give board 6. The
        // sequence is never empty, because at least one player rom exists.
        var newBoard = manifest.Roms.Select(rom => rom.Board)
            .Concat(manifest.Elements.Select(element => element.Board)).Max() + 1;
        var roms = manifest.Roms.ToList();
        // The with-copy keeps the role and every other field of the modelled rom, and changes only
        // the board.
        roms.Add(last with { Board = newBoard });

        // Element ids are compared case-insensitively here, matching the comparer used for the id
        // map and for removal.
        var existingIds = new HashSet<string>(manifest.Elements.Select(element => element.Id), StringComparer.OrdinalIgnoreCase);
        var sourceElements = manifest.Elements.Where(element => element.Board == last.Board).ToList();
        var elements = manifest.Elements.ToList();
        var idMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var width = manifest.CanvasWidth;
        if (sourceElements.Count > 0)
        {
            var bounds = LinkedCabinetComposer.BoundsOf(sourceElements);
            // Clones shift right by the block's width plus a 20-unit gap. For a block at X 100
            // with width 300, the shift is 320, so an element at X 100 lands at 420, which is 20
            // past the block's right edge of 400.
            var dock = bounds.Width + 20;
            for (var index = 0; index < sourceElements.Count; index++)
            {
                var element = sourceElements[index];
                var newId = LinkedCabinetComposer.UniqueElementId($"roster:station:{newBoard}:{index}:{element.Id}", existingIds);
                // TryAdd keeps the first mapping if two source ids differ only by case, so
                // overrides follow that first clone.
                idMap.TryAdd(element.Id, newId);
                elements.Add(element with { Id = newId, Board = newBoard, X = element.X + dock });
            }

            // The canvas keeps the old gap to its right edge and never shrinks. With canvas 1000,
            // bounds.Right 400 and dock 320, the margin is 600 and the width becomes max(1000,
            // 1320) = 1320.
            var rightMargin = System.Math.Max(0, manifest.CanvasWidth - bounds.Right);
            width = System.Math.Max(manifest.CanvasWidth, bounds.Right + dock + rightMargin);
        }

        // A skin's overrides are keyed by element id, so every override of the source station is
        // cloned onto its new id: the new station wears the same artwork.
        var skins = manifest.Skins.Select(skin => skin with
        {
            Overrides = skin.Overrides
                .Concat(skin.Overrides.Where(item => idMap.ContainsKey(item.ElementId))
                    .Select(item => item with { ElementId = idMap[item.ElementId] }))
                .ToArray(),
        }).ToArray();

        var grown = manifest with { Roms = roms, Elements = elements, Skins = skins, CanvasWidth = width };
        return grown with { RequiredFeatures = LayoutFeatures.Required(grown) };
    }

    /// <summary>Removes a station and everything docked on it, with the overrides that targeted it.</summary>
    public static LayoutManifest RemoveStation(LayoutManifest manifest, int board)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (!manifest.Roms.Any(rom => rom.Role == RomRole.Player && rom.Board == board))
        {
            throw new ArgumentException($"Board {board} is not a player station of this cabinet.", nameof(board));
        }

        // The station count is checked after the existence check, so a cabinet with a single
        // station reports this error rather than a bad board.
        if (manifest.Roms.Count(rom => rom.Role == RomRole.Player) < 2)
        {
            throw new InvalidOperationException(
                "A linked cabinet keeps at least one station; removing the last one would leave a master with nothing to poll.");
        }

        var removedIds = manifest.Elements.Where(element => element.Board == board).Select(element => element.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var shrunk = manifest with
        {
            Roms = manifest.Roms.Where(rom => rom.Role != RomRole.Player || rom.Board != board).ToList(),
            Elements = manifest.Elements.Where(element => element.Board != board).ToList(),
            Skins = manifest.Skins.Select(skin => skin with
            {
                Overrides = skin.Overrides.Where(item => !removedIds.Contains(item.ElementId)).ToArray(),
            }).ToArray(),
        };
        return shrunk with { RequiredFeatures = LayoutFeatures.Required(shrunk) };
    }
}
