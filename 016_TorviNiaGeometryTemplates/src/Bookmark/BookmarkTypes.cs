/*
 * Holds the small value types for bookmark cross-sections. Each part maps to a phrase key, and its
 * display name is looked up from that key. A section top carries an empty sentinel, and a box
 * relation is a plain record. The window type is an axis-aligned rectangle that can be grown on
 * every side.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>零件的短语键与显示名。</summary>
public static class BookmarkPartNames
{
    /// <summary>
    /// Any value not listed, including None, falls back to the "bmr.part.none" key.
    /// </summary>
    public static string PhraseKey(this BookmarkPart part) => part switch
    {
        BookmarkPart.Slip => "bmr.part.slip",
        BookmarkPart.Blade => "bmr.part.blade",
        BookmarkPart.Frame => "bmr.part.frame",
        BookmarkPart.Ramp => "bmr.part.ramp",
        BookmarkPart.Head => "bmr.part.head",
        BookmarkPart.EngraveFloor => "bmr.part.floor",
        BookmarkPart.Relief => "bmr.part.relief",
        BookmarkPart.ReliefEdge => "bmr.part.reliefEdge",
        _ => "bmr.part.none",
    };

    /// <summary>
    /// The name is fetched by phrase key, so adding a part needs both a switch arm and a matching
    /// phrase.
    /// </summary>
    public static string Name(this BookmarkPart part) => BookmarkRelationText.T(part.PhraseKey());
}

/// <summary>横截面顶面:面积、最高点、所在 Y 与零件。</summary>
public sealed record BookmarkTop(double Area, double Top, double? Y, BookmarkPart Part)
{
    /// <summary>
    /// This can be set without area, so a zero-area top still reports material.
    /// </summary>
    public bool Entered { get; init; }

    /// <summary>
    /// Area zero, top at negative infinity and no Y; any finite top compares greater than this
    /// sentinel.
    /// </summary>
    public static BookmarkTop Empty { get; } = new(0, double.NegativeInfinity, null, BookmarkPart.None);

    /// <summary>面积超过 1e-6 或已进入即算有材料。</summary>
    public bool HasMaterial => Area > 1e-6 || Entered;
}

/// <summary>一帧盒体关系:类别、C、面积、投影量、顶面高度与零件。</summary>
public sealed record BookmarkBoxRelation(
    BookmarkRelationClass Class,
    double C,
    double Area,
    double Projected,
    double? Top,
    BookmarkPart Part);

/// <summary>矩形窗口 [X0,X1]×[Y0,Y1]。</summary>
public readonly record struct BookmarkWindow(double X0, double X1, double Y0, double Y1)
{
    /// <summary>
    /// Zero-width, zero-height and inverted windows all report no area.
    /// </summary>
    public bool HasArea => X1 > X0 && Y1 > Y0;
    public double Width => X1 - X0;
    public double Height => Y1 - Y0;

    /// <summary>
    /// Each side moves outward, e.g. (0,10,0,4).Inflate(1,2) gives (-1,11,-2,6); negative amounts
    /// shrink it.
    /// </summary>
    public BookmarkWindow Inflate(double ex, double ey) => new(X0 - ex, X1 + ex, Y0 - ey, Y1 + ey);
}
