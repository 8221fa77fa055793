using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// Text lines of the stencil: the shared hand-stamp layout, with each glyph's contours resolved
/// into separate outer rings and holes, and each glyph's rings tagged by nesting.
/// </summary>
public static class StencilText
{
    /// <summary>The text line input the shared layout consumes.</summary>
    public static HandStampTextLineInput Input(StencilTextLineSpec line)
    {
        ArgumentNullException.ThrowIfNull(line);
        return new HandStampTextLineInput(line.Line, line.On, line.Text, line.Height, line.X, line.Y,
            line.Rotation, line.Spacing, line.Align);
    }

    /// <summary>
    /// The glyphs with each glyph's overlapping contours merged under the non-zero rule, so every
    /// letter is a set of disjoint outer rings and holes.
    /// </summary>
    public static HandStampTextGlyphs Separated(HandStampTextGlyphs glyphs)
    {
        ArgumentNullException.ThrowIfNull(glyphs);
        var separated = glyphs.Glyphs.Select(g =>
        {
            var rings = g.Contours.Where(c => c is not null && c.Count >= 3).ToArray();
            return rings.Length == 0
                ? g
                : g with { Contours = CookieCutterPlanar.ToRings(CookieCutterPlanar.Region(rings, FillRule.NonZero)) };
        }).ToArray();
        return glyphs with { Glyphs = Array.AsReadOnly(separated) };
    }

    /// <summary>The line laid out with separated glyphs; null glyphs leave the line pending.</summary>
    public static StencilTextLine Layout(StencilTextLineSpec line, HandStampTextGlyphs? glyphs)
    {
        ArgumentNullException.ThrowIfNull(line);
        var laid = HandStampText.Layout(Input(line), glyphs is null ? null : Separated(glyphs));
        var placed = laid.Glyphs.Select(g => new StencilGlyph(StencilParameterResolver.GlyphKey(laid.Line, g.Index, g.Scalar), laid.Line, g.Index, g.Scalar, g.Region, Contours(g.Region)))
            .ToArray();
        return new StencilTextLine(laid.Line, laid.State, laid.Region, placed, laid.Width, laid.Height, laid.Scale, laid.Missing);
    }

    /// <summary>Each ring with its nesting depth, its direct container (-1 for none) and its area.</summary>
    private static IReadOnlyList<StencilGlyphContour> Contours(Paths64 region)
    {
        int n = region.Count;
        var depth = new int[n];
        var parent = new int[n];
        for (int i = 0; i < n; i++)
        {
            parent[i] = -1;
            double parentArea = double.MaxValue;
            for (int j = 0; j < n; j++)
            {
                if (i == j || !Inside(region[i], region[j])) continue;
                depth[i]++;
                double area = Math.Abs(Clipper.Area(region[j]));
                if (area < parentArea) { parentArea = area; parent[i] = j; }
            }
        }
        var contours = new StencilGlyphContour[n];
        for (int i = 0; i < n; i++)
        {
            var ring = CookieCutterPlanar.ToRing(region[i]);
            contours[i] = new StencilGlyphContour(i, ring, depth[i], parent[i], Math.Abs(CookieCutterPlanar.SignedArea(ring)));
        }
        return contours;
    }

    private static bool Inside(Path64 ring, Path64 container)
    {
        foreach (var p in ring)
        {
            var at = Clipper.PointInPolygon(p, container);
            if (at != PointInPolygonResult.IsOn) return at == PointInPolygonResult.IsInside;
        }
        return false;
    }
}
