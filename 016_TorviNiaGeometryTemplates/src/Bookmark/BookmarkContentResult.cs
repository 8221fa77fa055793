using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Bookmark;

// Result of generating a bookmark's content: the allowed band, the optional zone shapes,
// the aligned text block, the generated regions and their union, the parts and any issues.
public sealed record BookmarkContentResult(
    Paths64 Allowed,
    BookmarkZones? Zones,
    (double X, double Y) ArtCenter,
    BookmarkNameLayout Name,
    Paths64 Text,
    Paths64 Art,
    Paths64 Border,
    Paths64 Content,
    IReadOnlyList<BookmarkContentPart> Parts,
    IReadOnlyList<BookmarkModelIssue> Issues)
{
    // shared empty result
    public static BookmarkContentResult Empty { get; } = new(
        new Paths64(), null, (0, 0), BookmarkNameLayout.None,
        new Paths64(), new Paths64(), new Paths64(), new Paths64(),
        Array.Empty<BookmarkContentPart>(), Array.Empty<BookmarkModelIssue>());

    /// <summary>
    /// True while the name text is still waiting to be laid out, so Text and the shapes built from
    /// it may not yet include the lettering; callers can use this to tell an incomplete result from
    /// a finished one.
    /// </summary>
    public bool TextPending => Name.State == HandStampTextLineState.Pending;
}
