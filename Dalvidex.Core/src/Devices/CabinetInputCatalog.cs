/*
 * Defines the named cabinet inputs and how each is sensed. Each input is a register offset, a bit
 * mask, a polarity and, for scanned switches, a scan row. A program record with buttons can
 * replace the whole built-in table for that image. Get only reads the built-in table.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Dalvidex.Core.Programs;

namespace Dalvidex.Core.Devices;

public static class CabinetInputCatalog
{
    /// <summary>
    /// All switches except ram-clear read the switch bank at 0x2C00. Bits repeat across rows:
    /// cancel and autoplay both use bit 16, on rows 0 and 1. A null row, as for refill or the
    /// doors, means the switch is not scanned.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, CabinetInputDefinition> Inputs = new ReadOnlyDictionary<string, CabinetInputDefinition>(
        new Dictionary<string, CabinetInputDefinition>(StringComparer.OrdinalIgnoreCase)
        {
            ["ram-clear"] = new("ram-clear", CabinetInputSource.FpgaBoardStatus, 0x0104, 0x0000_0002, true),

            ["refill"] = Switch("refill", 20),
            ["cancel"] = Switch("cancel", 16, row: 0),
            ["hold-1"] = Switch("hold-1", 17, row: 0),
            ["hold-2"] = Switch("hold-2", 18, row: 0),
            ["hold-3"] = Switch("hold-3", 19, row: 0),
            ["transfer"] = Switch("transfer", 17, row: 1),
            ["autoplay"] = Switch("autoplay", 16, row: 1),
            ["start"] = Switch("start", 18, row: 1),
            ["collect"] = Switch("collect", 19, row: 1),
            ["test"] = Switch("test", 16, row: 2),
            ["dump"] = Switch("dump", 18, row: 2),
            ["topup"] = Switch("topup", 16, row: 3),
            ["hopper-1"] = Switch("hopper-1", 10, activeLow: false), ["hopper-2"] = Switch("hopper-2", 12, activeLow: false),
            ["serv-door"] = Switch("serv-door", 30), ["cash-door"] = Switch("cash-door", 31),
            ["hopp-door"] = Switch("hopp-door", 17, row: 2),
        });

    public static IReadOnlyDictionary<string, CabinetInputDefinition> Definitions => Inputs;

    /// <summary>
    /// The selector's low nibble picks a bit from 16 upward, and bits 8 to 11 give the row. For
    /// example, 0x0102 gives mask 1u &lt;&lt; 18 (0x0004_0000) and row 1, which matches the start
    /// switch.
    /// </summary>
    public static uint MaskOf(ushort selector) => 1u << (16 + (selector & 0x0F));
    public static int ScanRowOf(ushort selector) => (selector >> 8) & 0x0F;

    public static IReadOnlyDictionary<string, CabinetInputDefinition> ForImage(string? imageSha256) =>
        ForImage(imageSha256, ProgramRecordStore.Default);

    public static IReadOnlyDictionary<string, CabinetInputDefinition> ForImage(
        string? imageSha256,
        ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // A record with buttons replaces the whole built-in table rather than merging with it; an
        // empty button list falls back to it.
        if (store.TryGet(imageSha256, out var record) &&
            record?.Buttons is { Count: > 0 } recordedButtons)
        {
            return ProgramRecordCatalogAdapter.Inputs(recordedButtons);
        }

        return Inputs;
    }

    /// <summary>
    /// Unknown names throw, and the message lists the known names sorted.
    /// </summary>
    public static CabinetInputDefinition Get(string name) =>
        Inputs.TryGetValue(name, out var definition)
            ? definition
            : throw new ArgumentException($"Unknown cabinet input '{name}'. Known inputs: {string.Join(", ", Inputs.Keys.OrderBy(item => item))}", nameof(name));

    /// <summary>
    /// Switches are active-low unless the caller says otherwise; only the hopper switches pass
    /// false.
    /// </summary>
    private static CabinetInputDefinition Switch(string name, int bit, int? row = null, bool activeLow = true) =>
        new(name, CabinetInputSource.FpgaSwitchBank, 0x2C00, 1u << bit, activeLow, row);
}

public sealed record CabinetInputDefinition(
    string Name,
    CabinetInputSource Source,
    uint Offset,
    uint Mask,
    bool ActiveLow,
    int? ScanRow = null);
