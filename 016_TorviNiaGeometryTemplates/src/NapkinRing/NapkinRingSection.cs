/*
 * Cuts a NapkinRingSolidPlan into sections. Horizontal passes straight to the plan's own XY
 * section. Vertical walks each pair of consecutive planes and picks the layer that holds their
 * midpoint. It cuts that layer's region along a line through (cx, cy) and builds one polygon per
 * interval, with x as distance along the line and y as height. In ring layers below the ring
 * length, the bore's chord at the lower and upper plane is carved out of each cell.
 * NapkinRingSectionCell keeps the polygon, its height range and the layer parts.
 */
using Clipper2Lib;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.NapkinRing;

public sealed record NapkinRingSectionCell(
    IReadOnlyList<(double X, double Y)> Polygon,
    double Z0,
    double Z1,
    NapkinRingLayerParts Parts)
{
    /// <summary>
    /// Shoelace area, wrapping the last vertex back to the first; the absolute value makes winding
    /// order irrelevant.
    /// </summary>
    public double Area => Math.Abs(Polygon.Select((start, index) => (start, end: Polygon[(index + 1) % Polygon.Count]))
        .Sum(edge => edge.start.X * edge.end.Y - edge.end.X * edge.start.Y) / 2);
}

public static class NapkinRingSection
{
    /// <summary>Naming for callers that think of an XY boolean solid as a horizontal section.</summary>
    public static Paths64 Horizontal(NapkinRingSolidPlan plan, double z)
    {
        ArgumentNullException.ThrowIfNull(plan); return plan.SectionAt(z);
    }

    /// <summary>Each solid layer is cut independently, then sectioned at plane midpoints so exact boundary planes remain unambiguous.</summary>
    public static IReadOnlyList<NapkinRingSectionCell> Vertical(NapkinRingSolidPlan plan, double cx, double cy, double ux, double uy)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The negated test also rejects NaN, not just a zero-length direction.
        double length = Math.Sqrt(ux * ux + uy * uy); if (!(length > 0)) throw new ArgumentOutOfRangeException(nameof(ux));
        ux /= length; uy /= length;
        var cells = new List<NapkinRingSectionCell>();
        double ringTop = plan.Input.Length;
        var cuts = new Dictionary<int, IReadOnlyList<(double, double)>>();
        for (int level = 0; level + 1 < plan.Planes.Count; level++)
        {
            double lower = plan.Planes[level], upper = plan.Planes[level + 1], probe = (lower + upper) / 2;
            // Strict bounds match the first layer whose interior holds the midpoint; a slab with
            // no such layer produces no cells.
            int index = -1; for (int i = 0; i < plan.Layers.Count; i++) if (probe > plan.Layers[i].Z0 && probe < plan.Layers[i].Z1) { index = i; break; }
            if (index < 0) continue;
            var layer = plan.Layers[index];
            // Line cuts are cached by layer index, so a layer spanning several plane slabs is cut
            // only once.
            if (!cuts.TryGetValue(index, out var intervals)) cuts[index] = intervals = NapkinRingPlanar.LineCut(layer.Region, cx, cy, ux, uy);
            bool bandStage = (layer.Parts & NapkinRingLayerParts.Ring) != 0 && probe < ringTop;
            var gapLower = bandStage ? Chord(plan.BoreAt(lower), cx, cy, ux, uy) : null;
            var gapUpper = bandStage ? Chord(plan.BoreAt(upper), cx, cy, ux, uy) : null;
            foreach (var (left, right) in intervals)
            {
                // A bore chord is applied to an interval only if it lies within it, with 1e-12
                // tolerance; otherwise that side is treated as closed.
                var g0 = gapLower is (double lowStart, double lowEnd) && lowStart > left - 1e-12 && lowEnd < right + 1e-12 ? gapLower : null;
                var g1 = gapUpper is (double upStart, double upEnd) && upStart > left - 1e-12 && upEnd < right + 1e-12 ? gapUpper : null;
                // With no chord the cell is a plain rectangle. With chords on both planes it
                // splits into left and right quadrilaterals whose inner edges run from the lower
                // chord ends to the upper ones.
                if (g0 == null && g1 == null) cells.Add(new([(left, lower), (right, lower), (right, upper), (left, upper)], lower, upper, layer.Parts));
                else if (g0 is (double a, double b) && g1 is (double c, double d)) { cells.Add(new([(left, lower), (a, lower), (c, upper), (left, upper)], lower, upper, layer.Parts)); cells.Add(new([(b, lower), (right, lower), (right, upper), (d, upper)], lower, upper, layer.Parts)); }
                else if (g0 is (double openStart, double openEnd))
                {
                    // A chord on the lower plane only cuts a notch reaching the slab's mid-height.
                    // With planes 0 and 2 and a chord from 1 to 3, the apex is (2, 1).
                    double gap = (lower + upper) / 2, mid = (openStart + openEnd) / 2;
                    cells.Add(new([(left, lower), (openStart, lower), (mid, gap), (openEnd, lower), (right, lower), (right, upper), (left, upper)], lower, upper, layer.Parts));
                }
                else if (g1 is (double topStart, double topEnd))
                {
                    // This mirrors the lower case, with the notch hanging from the upper plane
                    // down to mid-height.
                    double gap = (lower + upper) / 2, mid = (topStart + topEnd) / 2;
                    cells.Add(new([(left, lower), (right, lower), (right, upper), (topEnd, upper), (mid, gap), (topStart, upper), (left, upper)], lower, upper, layer.Parts));
                }
            }
        }
        return cells;
    }

    /// <summary>
    /// The chord spans from the first interval's start to the last interval's end, or is null when
    /// the line misses the bore.
    /// </summary>
    private static (double, double)? Chord(Path64 bore, double cx, double cy, double ux, double uy)
    { var cut = new Paths64 { bore }; var intervals = NapkinRingPlanar.LineCut(cut, cx, cy, ux, uy); return intervals.Count == 0 ? null : (intervals[0].Item1, intervals[^1].Item2); }
}
