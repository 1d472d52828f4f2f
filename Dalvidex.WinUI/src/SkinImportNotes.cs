/*
 * The plain-text re-check notes written beside a layout after a cabinet style was imported from a
 * bundle built for a different machine. A style carries that machine's visuals; the notes list
 * what belongs to the machine itself and must be checked again here.
 */
namespace Dalvidex.WinUI;

/// <summary>Re-check notes for a style imported from another machine.</summary>
internal static class SkinImportNotes
{
    /// <summary>Beside the layout: "C:\layouts\Club.dalvidex" gives "C:\layouts\Club re-check notes.txt".</summary>
    internal static string PathFor(string layoutPath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(layoutPath)) ?? string.Empty,
            Path.GetFileNameWithoutExtension(layoutPath) + " re-check notes.txt");

    /// <summary>The notes for <paramref name="layoutName"/>, naming the file and style the import came from.</summary>
    internal static string Build(string layoutName, string? sourceFileName, string? styleName, DateTimeOffset when)
    {
        var notes = new System.Text.StringBuilder();
        notes.AppendLine($"Re-check notes for {layoutName}");
        notes.AppendLine($"Written {when:yyyy-MM-dd HH:mm}.");
        notes.AppendLine();
        notes.AppendLine($"The style {(styleName is { Length: > 0 } ? "'" + styleName + "'" : "imported")} came from "
            + $"{(sourceFileName is { Length: > 0 } ? sourceFileName : "another layout")}, which was built for a different machine.");
        notes.AppendLine("Its look carries over; these belong to that machine and need checking against this one:");
        notes.AppendLine();
        foreach (string item in new[]
        {
            "Lamp bindings: each lamp element still lights from a lamp this program drives.",
            "Button bindings: each button closes the switch this program reads, and its shortcut is free.",
            "Reel windows and symbols: each window shows the right reel, and the symbols match this machine's strips.",
            "Display bindings: the VFD, LED and money readouts read this machine's displays.",
            "Coin channels: every coin slot and payout chute uses a channel this machine accepts.",
        })
        {
            notes.AppendLine("[ ] " + item);
        }
        return notes.ToString();
    }
}
