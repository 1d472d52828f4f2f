/*
 * Names the two kinds a content hotfix can target: program or layout.
 */
namespace Dalvidex.Core.Content;

public enum ContentHotfixKind
{
    Program,
    Layout
}
