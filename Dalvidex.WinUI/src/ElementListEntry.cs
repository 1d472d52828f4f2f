/*
 * One row of the editor's element list: the element's id, its label, its kind (with the board on a
 * linked cabinet), and whether it is locked and shown in play. The row's lock and visibility
 * buttons carry the id in their Tag.
 */
namespace Dalvidex.WinUI;

/// <summary>A row of the element list.</summary>
public sealed record ElementListEntry(string Id, string Label, string Kind, bool Locked, bool Visible);
