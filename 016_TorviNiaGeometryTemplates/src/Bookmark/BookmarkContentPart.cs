using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

// a single generated part with a stable identifier and, where the part comes from a cookie-cutter
// item, a back reference to that item.
public sealed record BookmarkContentPart(
    string Key,
    BookmarkContentPartKind Kind,
    Paths64 Region,
    string Name)
{
    /// <summary>
    /// Defaults to -1 when no position is set.
    /// </summary>
    public int Index { get; init; } = -1;

    /// <summary>
    /// Empty unless the part carries a single character.
    /// </summary>
    public string Character { get; init; } = "";

    /// <summary>
    /// Null for parts not built from a cookie-cutter item.
    /// </summary>
    public CookieCutterItem? Item { get; init; }
}
