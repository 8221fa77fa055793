/*
 * Measures stencil bridges against material and openings and builds local frames for anchors. Rect
 * and EffectiveWidth share one bridge frame: s runs along the bridge axis from its centre at Angle
 * degrees, and t runs across it. EffectiveWidth projects material contours into that frame and
 * samples the in-band material width at chosen stations. Occlusion passes the bridge's centreline
 * to StencilChords.Spans. FrameResolver returns a closure that parses an anchor key, resolves the
 * stencil spec and dispatches by anchor kind, using GlyphFrame for glyph anchors.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// Station is the axial offset from the bridge centre where the minimum width occurs, and At is
/// that station's point on the axis in tool space.
/// </summary>
public readonly record struct StencilBridgeWidth(
    double Width, double Station, CookieCutterPoint At);

/// <summary>
/// Segments are the spans returned by StencilChords.Spans along the centreline, and Length adds up
/// each span's End minus Start scaled by the bridge length.
/// </summary>
public sealed record StencilBridgeOcclusion(
    double Length, IReadOnlyList<(double Start, double End)> Segments);

public static class StencilBridges
{
    /// <summary>
    /// Stations sit this far to each side of an event, so no sample lands exactly on a vertex or
    /// band crossing where the straddle test would be ambiguous.
    /// </summary>
    private const double StationStep = 1e-7;

    public static IReadOnlyList<CookieCutterPoint>? Rect(
        StencilBridgePlacement q, double shrink = 0)
    {
        // Only the half-length is shrunk. For example, Length 4, Width 2 and shrink 0.5 give a 1.5
        // and b 1, so the corners are at ±1.5 along and ±1 across; shrink 2 or more gives null.
        double angle = q.Angle * Math.PI / 180;
        double ux = Math.Cos(angle), uy = Math.Sin(angle);
        CookieCutterPoint P(double s, double t) => new(
            q.Cx + s * ux - t * uy, q.Cy + s * uy + t * ux);
        double a = q.Length / 2 - shrink, b = q.Width / 2;
        return a > 0 && b > 0
            ? [P(-a, -b), P(a, -b), P(a, b), P(-a, b)]
            : null;
    }

    /// <summary>
    /// The narrowest material width the bridge spans: at stations
    /// sampled along the bridge's length, the material's extent inside
    /// the bridge's band (half its width either side of the axis); the
    /// minimum, the station where it occurs and that point.
    /// </summary>
    public static StencilBridgeWidth EffectiveWidth(
        StencilBridgePlacement q, Paths64 material)
    {
        ArgumentNullException.ThrowIfNull(material);
        double angle = q.Angle * Math.PI / 180;
        double ux = Math.Cos(angle), uy = Math.Sin(angle);
        double nx = -uy, ny = ux;
        double halfWidth = q.Width / 2;
        double halfLength = q.Length / 2;
        double s0 = -halfLength, s1 = halfLength;
        // Converts an integer point to units, then to bridge coordinates, where X is the axial
        // station and Y the signed offset from the axis.
        CookieCutterPoint ToAxis(Point64 value)
        {
            double x = CookieCutterPlanar.U(value.X) - q.Cx;
            double y = CookieCutterPlanar.U(value.Y) - q.Cy;
            return new CookieCutterPoint(x * ux + y * uy, x * nx + y * ny);
        }
        List<(double Start, double End, double A, double B)> edges = [];
        foreach (Path64 contour in material)
        {
            int n = contour.Count;
            if (n == 0) continue;
            CookieCutterPoint previous = ToAxis(contour[n - 1]);
            for (int i = 0; i < n; i++)
            {
                CookieCutterPoint current = ToAxis(contour[i]);
                // Edges lying wholly beyond either end of the bridge cannot straddle any station,
                // so they are dropped.
                if (Math.Max(previous.X, current.X) >= s0
                    && Math.Min(previous.X, current.X) <= s1)
                    edges.Add((previous.X, previous.Y, current.X, current.Y));
                previous = current;
            }
        }
        // Both bridge ends are always sampled, nudged inward by StationStep.
        SortedSet<double> stations = [s0 + StationStep, s1 - StationStep];
        void Add(double s)
        {
            if (s - StationStep > s0) stations.Add(s - StationStep);
            if (s + StationStep < s1) stations.Add(s + StationStep);
        }
        foreach ((double sa, double ta, double sb, double tb) in edges)
        {
            // A vertex inside the band can change how the in-band width varies, so it becomes an
            // event.
            if (Math.Abs(ta) <= halfWidth + 1e-9 && sa > s0 && sa < s1) Add(sa);
            foreach (double boundary in new[] { -halfWidth, halfWidth })
                if ((ta - boundary) * (tb - boundary) < 0)
                {
                    // Interpolates the station where the edge meets the band boundary. For
                    // example, sa 0, ta −2, sb 4, tb 2 and boundary 1 give s = 0 + 3·4/4 = 3.
                    double s = sa + (boundary - ta) * (sb - sa) / (tb - ta);
                    if (s > s0 && s < s1) Add(s);
                }
        }
        double best = double.PositiveInfinity, bestStation = 0;
        List<double> crossings = new();
        foreach (double station in stations)
        {
            crossings.Clear();
            foreach ((double s0e, double t0, double s1e, double t1) in edges)
            {
                // This test is half-open, and an edge with both ends at the same s never passes,
                // so the division cannot be by zero.
                if ((s0e <= station) != (s1e <= station))
                    crossings.Add(t0 + (station - s0e) * (t1 - t0) / (s1e - s0e));
            }
            crossings.Sort();
            double width = 0;
            // Under even-odd filling, consecutive sorted crossings bound material; each pair is
            // clipped to the band and its positive overlap is summed.
            for (int i = 0; i + 1 < crossings.Count; i += 2)
            {
                double a = Math.Max(-halfWidth, crossings[i]);
                double b = Math.Min(halfWidth, crossings[i + 1]);
                if (b > a) width += b - a;
            }
            if (width < best) { best = width; bestStation = station; }
        }
        return new StencilBridgeWidth(
            double.IsInfinity(best) ? 0 : best, bestStation,
            new CookieCutterPoint(
                q.Cx + bestStation * ux, q.Cy + bestStation * uy));
    }
    public static StencilBridgeOcclusion Occlusion(
        StencilBridgePlacement q, Paths64 openings)
    {
        ArgumentNullException.ThrowIfNull(openings);
        double angle = q.Angle * Math.PI / 180;
        double ux = Math.Cos(angle), uy = Math.Sin(angle), h = q.Length / 2;
        // The chord runs from the bridge's start end to its far end through its centre.
        IReadOnlyList<(double Start, double End)> spans = StencilChords.Spans(
            openings,
            new CookieCutterPoint(q.Cx - h * ux, q.Cy - h * uy),
            new CookieCutterPoint(q.Cx + h * ux, q.Cy + h * uy));
        return new StencilBridgeOcclusion(
            spans.Sum(s => (s.End - s.Start) * q.Length), spans);
    }

    /// The generated glyph frame: origin = the glyph's area centroid
    /// (holes subtract), size = the line's height, orientation = the
    /// line's rotation (0 when not finite). Null for an empty or
    /// zero-area region.
    public static StencilFrame? GlyphFrame(
        Paths64 glyphRegion, StencilTextLineSpec line)
    {
        ArgumentNullException.ThrowIfNull(glyphRegion);
        ArgumentNullException.ThrowIfNull(line);
        // These are area-weighted sums, so a hole with opposite-signed area takes its share out of
        // both the area and the centroid.
        double area = 0, cx = 0, cy = 0;
        void Add(double contourArea, IReadOnlyList<CookieCutterPoint> ring)
        {
            CookieCutterPoint c = CookieCutterPlanar.Centroid(ring);
            area += contourArea;
            cx += contourArea * c.X;
            cy += contourArea * c.Y;
        }
        foreach (CookieCutterPiece piece in StencilMaterial.PiecesOf(glyphRegion))
        {
            Add(CookieCutterPlanar.SignedArea(piece.Outer), piece.Outer);
            foreach (IReadOnlyList<CookieCutterPoint> hole in piece.Holes)
                Add(CookieCutterPlanar.SignedArea(hole), hole);
        }
        // The negated comparison also returns null when the area is NaN.
        if (!(Math.Abs(area) > 1e-12)) return null;
        return new StencilFrame(
            cx / area, cy / area, line.Height,
            double.IsFinite(line.Rotation) ? line.Rotation : 0);
    }

    /// <summary>The frame resolver: a root, enc or other anchor is the
    /// identity frame; an item anchor is that item's anchor frame (null
    /// when the item is missing or has no region); a glyph anchor's
    /// frame is its glyph region, laid out with the text inputs from
    /// <paramref name="glyphs"/>.</summary>
    public static StencilFrameResolver FrameResolver(
        Func<IReadOnlyDictionary<string, TemplateParameterValue>,
            StencilTextInputs?> glyphs)
    {
        ArgumentNullException.ThrowIfNull(glyphs);
        return (
            values,
            key) =>
        {
            StencilAnchorKey parsed =
                StencilParameterResolver.ParseAnchorKey(key);
            // These kinds return the identity frame without resolving the spec.
            if (parsed.Kind is "root" or "enc" or "other")
                return StencilFrame.Identity;
            StencilSpec spec = StencilParameterResolver.Resolve(
                values, null);
            if (parsed.Kind == "item")
            {
                CookieCutterItem? item = spec.Art.ActiveItems.FirstOrDefault(
                    i => i.Id == parsed.ItemId);
                // Returns null if no active item has the id or its region is empty; otherwise the
                // frame comes from the resolver's item anchor frame.
                return item is null || StencilArt.ItemRegion(
                        item, spec.Art).Count == 0
                    ? null
                    : StencilParameterResolver.ItemAnchorFrame(
                        values, parsed.ItemId);
            }
            // Any remaining kind is treated as a glyph anchor. A switched-off line gives null, and
            // otherwise the glyph is matched by both index and character scalar.
            StencilTextLineSpec line = spec.Line(parsed.Line);
            if (!line.On) return null;
            StencilGlyph? glyph = StencilText.Layout(
                    line, glyphs(values)?.Glyphs(parsed.Line))
                .Glyphs.FirstOrDefault(
                    x => x.Index == parsed.Index
                        && x.Scalar == parsed.Character);
            return glyph is null ? null : GlyphFrame(glyph.Region, line);
        };
    }
}
