using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PlantLabel;

/// <summary>
/// Measured line placement and region for one plant label: per-line ink height, nominal
/// height and origin, the shrink factor, the placed glyphs and their cutting region, and
/// the fit diagnostics against the label area.
/// </summary>
public sealed class PlantLabelTextLayout
{
    public required IReadOnlyList<PlantLabelLine> Lines { get; init; }
    public required IReadOnlyList<PlantLabelGlyph> Glyphs { get; init; }
    public required Paths64 Region { get; init; }
    public double Scale { get; init; } = 1;
    public bool Fit { get; init; }
    public double Worst { get; init; }
    /// <summary>
    /// The tolerance keeps a factor that is equal to 1 within rounding from being reported as
    /// shrunk.
    /// </summary>
    public bool Shrunk => Scale < 1 - 1e-9;
    public bool Empty { get; init; }

    /// <summary>
    /// The union of the glyph regions differs in area from the sum of the single regions:
    /// glyphs overlap, and <see cref="Region"/> then holds their union.
    /// </summary>
    public bool Overlap { get; init; }

    public IEnumerable<(double X, double Y)> Points
        => Glyphs.SelectMany(g => g.Contours).SelectMany(c => c);

    /// <summary>
    /// Lines stacked top to bottom, centred vertically in the frame and aligned
    /// horizontally by <paramref name="align"/>. Each line's ink is scaled so that the
    /// larger of its ink height and its script's reference height equals the requested
    /// height. With <paramref name="auto"/>, a layout that does not fit the convex area
    /// is shrunk uniformly by bisection, never below the factor that brings the smallest
    /// requested height to 3.
    /// </summary>
    public static PlantLabelTextLayout Build(
        IReadOnlyList<(string Role, TemplateTextOutline Outline, double Height)> lines,
        double gap,
        string align,
        bool auto,
        (double X0, double X1, double Y0, double Y1) frame,
        IReadOnlyList<(double X, double Y)> area,
        TemplateTextOutline han,
        TemplateTextOutline latin)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(area);
        var want = lines
            .Select(l => (l.Role, l.Outline, l.Height, Ink: Ink(l.Outline), Reference: Reference(l.Outline, han, latin)))
            .Where(w => w.Ink is not null)
            .ToList();
        // Lines whose outline has no contour points are dropped, and an all-empty input counts as
        // a trivially fitting, empty layout.
        if (want.Count == 0)
        {
            return new PlantLabelTextLayout
            {
                Lines = [], Glyphs = [], Region = new(), Empty = true, Fit = true, Worst = double.PositiveInfinity,
            };
        }
        // The gap is the pad between lines; a single line owns none.
        var g = want.Count > 1 ? gap : 0;

        // Each line is the height it asks for times the factor k; its ink is scaled so the
        // larger of ink height and reference height fills that nominal height.
        List<Row> Shrink(double k)
        {
            var heights = want.Select(w =>
            {
                var ink = w.Ink!.Value;
                double inkHeight = ink.Y1 - ink.Y0;
                // This scale lets the taller of the ink and the script reference fill the nominal
                // height. For example, height 10 with ink 500 and reference 700 gives s=10/700, so
                // the ink ends up about 7.14 tall and short text is not blown up to full height.
                double s = w.Height * k / Math.Max(inkHeight, w.Reference);
                return (w.Role, w.Outline, Nominal: w.Height * k, Scale: s, Reference: inkHeight * s, Ink: ink);
            }).ToList();
            var chunk = heights.Sum(r => r.Nominal)
                + g * (heights.Count - 1);
            // The stack starts at its top edge so the whole block is centred on the frame. For
            // example, lines of 10 and 6 with gap 2 give chunk=18, so y starts 9 above the centre.
            double y = (frame.Y0 + frame.Y1) / 2 + chunk / 2;

            var rows = new List<Row>();
            for (int index = 0; index < heights.Count; index++)
            {
                var r = heights[index];
                double nominal = r.Nominal, reference = r.Reference, s = r.Scale;
                var (nx0, nx1, ny0, _) = r.Ink;
                double width = (nx1 - nx0) * s;

                double ox = align switch
                {
                    "left" => frame.X0,
                    "right" => frame.X1 - width,
                    _ => (frame.X0 + frame.X1) / 2 - width / 2,
                };
                // The ink box is centred inside the line's nominal band, which runs from y down to
                // y - nominal. For example, with y=50, nominal=10 and reference=6, oy=42: the ink
                // covers 42..48 and the band covers 40..50.
                double oy = y - nominal / 2 - reference / 2;

                var glyphs = new List<(string Id, (double X, double Y)[][] Contours)>();
                int ordinal = 0;
                foreach (var cluster in r.Outline.Clusters)
                {
                    // Empty clusters still advance the ordinal, so glyph ids keep the cluster's
                    // position in the outline and not just a count of inked glyphs.
                    if (cluster.Contours.Length == 0) { ordinal++; continue; }
                    var contours = cluster.Contours
                        .Select(c => c.Select(p => (ox + (p.X - nx0) * s, oy + (p.Y - ny0) * s)).ToArray())
                        .ToArray();
                    glyphs.Add((index.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/"
                        + ordinal.ToString(System.Globalization.CultureInfo.InvariantCulture), contours));
                    ordinal++;
                }
                rows.Add(new Row(r.Role, reference, nominal, ox, ox + width, oy, oy + reference, glyphs));
                // This moves down past this band and the pad, so the next line starts directly
                // below.
                y -= nominal + g;
            }
            return rows;
        }

        // The smallest signed distance of any glyph point to the convex area; a point
        // exactly on the boundary passes within a small tolerance.
        (bool Fit, double Worst) Fitting(List<Row> rows)
        {
            // Fewer than three points cannot enclose any area, so nothing can fit.
            if (area.Count < 3)
            {
                return (false, double.NegativeInfinity);
            }
            double worst = double.PositiveInfinity;
            foreach (var row in rows)
            {
                foreach (var line in row.Glyphs)
                {
                    foreach (var contour in line.Contours)
                    {
                        foreach (var p in contour)
                        {
                            worst = Math.Min(worst, PlantLabelPlanar.SignedConvex(p, area));
                        }
                    }
                }
            }
            // A tiny negative tolerance lets points lying on the boundary count as fitting despite
            // rounding.
            return (worst >= -1e-9, worst);
        }

        double scale = 1;
        var rows = Shrink(1);
        var (ok, worst) = Fitting(rows);

        // With fewer than three area points, Fitting always fails, so shrinking could never help.
        if (!ok && auto && area.Count >= 3)
        {
            // The largest factor at which every line fits, by bisection between the
            // floor and the full size.
            double lo = Math.Min(1, 3 / want.Min(w => w.Height)), hi = 1;
            var floor = Fitting(Shrink(lo));
            if (floor.Fit)
            {
                // Forty halvings shrink the search interval to (1-lo)/2^40. The loop keeps lo as a
                // factor that is known to fit.
                for (int i = 0; i < 40; i++)
                {
                    double m = (lo + hi) / 2;
                    if (Fitting(Shrink(m)).Fit)
                    {
                        lo = m;
                    }
                    else
                    {
                        hi = m;
                    }
                }

                scale = lo;
                rows = Shrink(scale);
                (ok, worst) = Fitting(rows);
            }
            else
            {
                // Not even the floor fits: the layout stays at the floor, reported as not fitting.
                scale = lo;
                rows = Shrink(scale);
                (ok, worst) = floor;
            }
        }

        var placed = new List<PlantLabelGlyph>();
        foreach (var row in rows)
        {
            foreach (var (id, contours) in row.Glyphs)
            {
                placed.Add(new PlantLabelGlyph(id, row.Role, contours, GlyphRegion(contours)));
            }
        }

        var engraved = new Paths64(placed.SelectMany(x => x.Region));
        var union = Clipper.Union(engraved, FillRule.NonZero);
        // Overlapping glyphs make the union smaller than the sum of the separate areas. The
        // constant absorbs rounding differences in Clipper's integer units.
        bool overlap =
            Math.Abs(Clipper.Area(union) - placed.Sum(x => Clipper.Area(x.Region))) > 1.152921504606847e12;

        return new PlantLabelTextLayout
        {
            Lines = [.. rows.Select(r => new PlantLabelLine(
                r.Role, r.Height, r.Nominal, r.X0, r.X1, r.Y0, r.Y1, r.Glyphs.Count))],
            Glyphs = placed,
            Region = overlap ? union : engraved,
            Fit = ok,
            Worst = worst,
            Scale = scale,
            Overlap = overlap,
        };
    }

    private static (double X0, double X1, double Y0, double Y1)? Ink(TemplateTextOutline outline)
    {
        var points = outline.Clusters.SelectMany(c => c.Contours).SelectMany(c => c).ToList();
        if (points.Count == 0)
        {
            return null;
        }
        return (points.Min(p => p.X), points.Max(p => p.X), points.Min(p => p.Y), points.Max(p => p.Y));
    }

    /// <summary>
    /// The tallest reference ink height among the scripts used in the outline: the han
    /// outline for characters from U+2E80 on, the latin outline otherwise.
    /// </summary>
    private static double Reference(TemplateTextOutline outline, TemplateTextOutline han, TemplateTextOutline latin)
    {
        double nominal = 0;
        foreach (var cluster in outline.Clusters)
        {
            if (cluster.Contours.Length == 0)
            {
                continue;
            }
            int position = (int)cluster.Cluster;
            if (position < 0 || position >= outline.Text.Length)
            {
                continue;
            }
            // A high surrogate is combined with its partner so that characters above U+FFFF are
            // classified by their full code point. A lone high surrogate at the end is used as is.
            int code = char.IsHighSurrogate(outline.Text[position]) && position + 1 < outline.Text.Length
                ? char.ConvertToUtf32(outline.Text[position], outline.Text[position + 1])
                : outline.Text[position];
            // If no inked cluster maps into the text, the result stays 0, and Shrink then scales
            // by the line's own ink height.
            nominal = Math.Max(nominal, code >= 0x2E80
                ? InkHeight(han, fallback: 880)
                : InkHeight(latin, fallback: 700));
        }
        return nominal;

        static double InkHeight(TemplateTextOutline? outline, double fallback)
        {
            var ink = outline is null ? null : Ink(outline);
            // A reference outline with no ink falls back to a fixed height for its script.
            return ink is { } r ? r.Y1 - r.Y0 : fallback;
        }
    }

    /// <summary>
    /// The glyph's cutting region: the union of its rings, eroded slightly with mitred
    /// corners, simplified, unioned again, with tiny slivers dropped.
    /// </summary>
    public static Paths64 GlyphRegion(IReadOnlyList<(double X, double Y)[]> contours)
    {
        var paths = new Paths64(contours
            .Where(c => c.Length >= 3)
            .Select(c => PlantLabelPlanar.Path(c)));

        // A negative inflate erodes the union inward, using mitred corners with a miter limit of
        // 2. The eroded result is then simplified with the given tolerance.
        var pieces = Clipper.SimplifyPaths(
            Clipper.InflatePaths(Clipper.Union(paths, FillRule.NonZero),
                -2147483.648, JoinType.Miter, EndType.Polygon, 2, 0),
            1073741.824, true);

        // The second union merges any pieces that simplification left touching or crossing. Rings
        // whose absolute area is below the threshold are dropped as slivers.
        return new Paths64(Clipper.Union(pieces, FillRule.NonZero)
            .Where(r => Math.Abs(Clipper.Area(r)) > 1.152921504606847e14));
    }

    /// <summary>
    /// A short signature of the loops' vertical extent, sampled at every distinct x and
    /// midway between neighbours: "N" without loops, "E" for engraved builds, otherwise
    /// "R" followed by a hash prefix.
    /// </summary>
    public static string FitSignature(IReadOnlyList<(double X, double Y)[]> loops, bool engraved)
    {
        if (loops.Count == 0)
        {
            return "N";
        }
        if (engraved)
        {
            return "E";
        }
        // Rounding to six decimals merges x values that differ only by floating-point noise before
        // sampling.
        var distinct = loops.SelectMany(l => l.Select(v => Math.Round(v.X, 6))).Distinct().Order().ToList();
        var sb = new System.Text.StringBuilder();
        void Add(double x)
        {
            var intervals = PlantLabelPaths.VerticalIntervals(loops, x);
            sb.Append(x.ToString("F5", System.Globalization.CultureInfo.InvariantCulture)).Append(':');
            if (intervals.Count == 0)
            {
                sb.Append('-');
            }
            else
            {
                sb.Append(intervals[0].Item1.ToString("F5", System.Globalization.CultureInfo.InvariantCulture))
                    .Append('/')
                    .Append(intervals[^1].Item2.ToString("F5", System.Globalization.CultureInfo.InvariantCulture));
            }
            sb.Append(';');
        }
        for (int i = 0; i < distinct.Count; i++)
        {
            Add(distinct[i]);
            if (i + 1 < distinct.Count)
            {
                // Sampling midway between neighbouring x values captures the shape between
                // vertices, not only at them.
                Add((distinct[i] + distinct[i + 1]) / 2);
            }
        }
        // The hash is truncated to 16 hex characters, which is 64 bits. That is short enough to
        // compare builds while still telling different outlines apart.
        return "R" + Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sb.ToString())))[..16];
    }

    /// <summary>
    /// One placed line: its role, ink height, nominal height, ink box and placed glyph contours.
    /// </summary>
    private sealed record Row(
        string Role, double Height, double Nominal,
        double X0, double X1, double Y0, double Y1,
        List<(string Id, (double X, double Y)[][] Contours)> Glyphs);
}
