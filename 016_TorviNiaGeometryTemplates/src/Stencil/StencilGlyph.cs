using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>A single contour of a glyph, tagged with its index, nesting depth, parent and area.</summary>
public sealed record StencilGlyphContour(
    int Index, IReadOnlyList<CookieCutterPoint> Ring, int Depth, int Parent, double Area);

/// <summary>One rendered character: its key, line, index, scalar, region and contours.</summary>
public sealed record StencilGlyph(
    string Key, int Line, int Index, string Scalar, Paths64 Region,
    IReadOnlyList<StencilGlyphContour> Contours);

/// <summary>A rendered line of text: its combined region, per-character glyphs, and the
/// metrics the renderer needs.</summary>
public sealed record StencilTextLine(
    int Line, HandStampTextLineState State, Paths64 Region, IReadOnlyList<StencilGlyph> Glyphs,
    double Width, double Height, double Scale,
    IReadOnlyList<HandStampMissingGlyph> Missing);

/// <summary>The glyph source for the stencil renderer: the main-line contours plus the
/// cjk and latin reference glyphs, per line. Built from the TemplateTextOutline map.</summary>
public sealed record StencilTextInputs(HandStampTextGlyphs Line1, HandStampTextGlyphs Line2)
{
    /// <summary>The glyph source for a line slot (<c>1</c> or <c>2</c>).</summary>
    public HandStampTextGlyphs Glyphs(int line) => line == 2 ? Line2 : Line1;

    /// <summary>Builds the inputs from the outline map. A slot whose main outline is absent
    /// (or a missing map) yields no glyphs for that line.</summary>
    public static StencilTextInputs FromOutlines(
        IReadOnlyDictionary<string, TemplateTextOutline>? outlines)
    {
        // Slot names come from StencilTemplateDefinition so these lookups stay in step with how
        // outlines are stored.
        HandStampTextGlyphs? Line(int n)
        {
            // The main slot decides whether the line exists at all; reference outlines are looked
            // up only after it is found.
            if (outlines is null || !outlines.TryGetValue(
                    StencilTemplateDefinition.MainSlot(n), out var main)) return null;
            // A missing cjk or lat reference outline is not an error: TryGetValue leaves the
            // variable null and that null is passed on.
            outlines.TryGetValue(StencilTemplateDefinition.ReferenceSlot(n, "cjk"), out var cjk);
            outlines.TryGetValue(StencilTemplateDefinition.ReferenceSlot(n, "lat"), out var lat);
            return HandStampTextGlyphs.FromOutline(
                main, cjk, lat, null);
        }
        // Line can return null, and the ! only silences the compiler, so a missing map or main
        // slot leaves Line1 or Line2 null at run time, and Glyphs(line) can then return null.
        return new StencilTextInputs(Line(1)!, Line(2)!);
    }
}
