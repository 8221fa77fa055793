using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
/// The zones, named rather than positional. The box is the bounds every zone
/// shares, so it travels with them.
/// </summary>
public sealed record BookmarkZones(
    CookieCutterBounds Box,
    Clipper2Lib.Paths64 Text,
    Clipper2Lib.Paths64 Art);
