using Clipper2Lib;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// A section cut through the bearing-housing part's member cells.
/// </summary>
/// <param name="Region">
/// The cut region in the section plane (fixed-point units).
/// </param>
/// <param name="Approximate">
/// True when a bounded straight-facet approximation was used for part of the cut.
/// </param>
public sealed record BearingHousingSectionCut(Paths64 Region, bool Approximate)
{
    /// <summary>
    /// The cut area in mm^2.
    /// </summary>
    public double Area =>
        global::TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Area(Region);
}

/// <summary>
/// Cuts the bearing-housing part-model member cells with an axis-aligned plane.
///
/// Flat cells (the Z blocks and their layers) are cut as rectangles or taken
/// whole; radial cells (<c>YSegments</c>) add their own cross-section in the
/// plane of the cut, exactly where a loft is known and by facet slices
/// otherwise.  All pieces are unioned into one region.
/// </summary>
public static class BearingHousingSection
{
    /// <summary>
    /// The number of slices a cone-shaped radial cell without a loft is cut into.
    /// </summary>
    private const int FallbackSlices = 8;

    /// <summary>
    /// The axial section at height Y (mm).
    /// </summary>
    public static BearingHousingSectionCut Axial(BearingHousingMemberCells cells, double y)
    {
        ArgumentNullException.ThrowIfNull(cells);

        var parts = new List<Paths64>();

        var flat = cells.YSectionAt(y);
        // An empty flat section adds no part.
        if (flat.Count > 0) parts.Add(flat);

        // Flat layers crossing Y: one rectangle per crossing interval, spanning
        // the layer's Z range.
        foreach (var block in cells.ZBlocks)
        foreach (var layer in block.Layers)
        {
            foreach (var (z0, z1) in LineCut(layer.Region, 1, y))
            {
                parts.Add(BearingHousingCurves.Rect(
                    z0, z1, layer.Z0, layer.Z1));
            }
        }

        var merged = UnionAll(parts);
        // The axial cut uses only flat cells and whole rectangles, so it is never approximate.
        var approximate = false;
        return new BearingHousingSectionCut(merged, approximate);
    }

    /// <summary>
    /// The radial section at X (mm).
    /// </summary>
    public static BearingHousingSectionCut RadialX(BearingHousingMemberCells cells, double x)
    {
        ArgumentNullException.ThrowIfNull(cells);

        var parts = new List<Paths64>();
        var approximate = false;

        // Radial cells: cut each run's cross-section at X.
        foreach (var s in cells.YSegments)
        {
            // Run position t maps to Y from A0 over Length, and the in-plane coordinate is used as
            // Z.
            approximate |= CutSegment(s, 0, x, parts,
                (t, z) => (s.A0 + t * s.Length, z));        // Y, Z
        }

        // Flat layers crossing X: one rectangle per crossing interval.
        foreach (var block in cells.ZBlocks)
        foreach (var layer in block.Layers)
        {
            foreach (var (y0, y1) in LineCut(layer.Region, 0, x))
            {
                parts.Add(BearingHousingCurves.Rect(
                    y0, y1, layer.Z0, layer.Z1));
            }
        }

        var merged = UnionAll(parts);
        return new BearingHousingSectionCut(merged, approximate);
    }

    /// <summary>
    /// The radial section at Z (mm).
    /// </summary>
    public static BearingHousingSectionCut RadialZ(BearingHousingMemberCells cells, double z)
    {
        ArgumentNullException.ThrowIfNull(cells);

        var parts = new List<Paths64>();
        var approximate = false;

        // Radial cells: cut each run's cross-section at Z.
        foreach (var s in cells.YSegments)
        {
            // Here the in-plane coordinate is the first plane axis, and run position maps to the
            // second.
            approximate |= CutSegment(s, 1, z, parts,
                (t, w) => (w, s.A0 + t * s.Length));
        }

        // Flat layers whose Z range holds Z: the whole layer region.
        foreach (var block in cells.ZBlocks)
        foreach (var layer in block.Layers)
        {
            // The 1e-9 mm tolerance keeps a layer whose Z0 or Z1 equals z.
            if (z >= layer.Z0 - 1e-9 && z <= layer.Z1 + 1e-9 && layer.Region.Count > 0)
            {
                parts.Add(layer.Region);
            }
        }

        var merged = UnionAll(parts);
        return new BearingHousingSectionCut(merged, approximate);
    }

    /// <summary>
    /// Crosses a line (perpendicular to <c>axis</c> at coordinate <c>c</c>) with
    /// a planar region and returns the crossing intervals along the other
    /// in-plane axis, sorted ascending.
    /// </summary>
    public static IReadOnlyList<(double, double)> LineCut(Paths64 region, int axis, double c)
    {
        ArgumentNullException.ThrowIfNull(region);

        // The line is moved into the same fixed-point units as the region's points.
        var cq = c * 1.073741824e9;                          // line in fixed units
        var crossings = new List<double>();
        foreach (var path in region)
        {
            var n = path.Count;
            for (var i = 0; i < n; i++)
            {
                var p = path[i];
                var q = path[(i + 1) % n];
                var a = axis == 0 ? p.X : p.Y;                  // coordinate along the
                var f = axis == 0 ? p.Y : p.X;                  // other in-plane axis
                var b = axis == 0 ? q.X : q.Y;
                var g = axis == 0 ? q.Y : q.X;
                // The half-open test counts an edge only when the line lies in [a, b), so a vertex
                // on the line is counted once, not twice. An edge parallel to the line (a == b)
                // never passes, which keeps the division below from being by zero.
                if ((a <= cq && cq < b) || (b <= cq && cq < a)) // strict: a vertex on
                {                                               // the line counts once
                    crossings.Add((f + (cq - a) * (g - f) / (b - a))
                                  / 1.073741824e9);
                }
            }
        }

        crossings.Sort();
        var intervals = new List<(double, double)>();
        // Crossings are paired in sorted order, and each pair is one inside interval. Crossings 2,
        // 5, 7, 9 give (2, 5) and (7, 9). An odd trailing crossing is dropped.
        for (var i = 0; i + 1 < crossings.Count; i += 2)
        {
            // Pairs of equal crossings, where the line only touches the region, add no interval.
            if (crossings[i + 1] > crossings[i]) intervals.Add((crossings[i], crossings[i + 1]));
        }
        return intervals;
    }

    /// <summary>
    /// Adds one radial run's cut at line coordinate <paramref name="c"/>
    /// (perpendicular to <paramref name="axis"/>) into <paramref name="parts"/>,
    /// placed into the section plane by <paramref name="place"/> as a function of
    /// (t in [0,1], in-plane coordinate).  Returns true when the result is
    /// approximate (the sliced fallback for a cone run without a loft).
    ///
    /// A cone run with a loft is cut exactly: its span is split at every t where
    /// a loft edge crosses the line, and each sub-span adds trapezia between
    /// pairs of edge crossings.
    /// </summary>
    private static bool CutSegment(BearingHousingYSegment s, int axis, double c,
        List<Paths64> parts,
        Func<double, double, (double, double)> place)
    {
        // A parallel run has the same cross-section along its length, so each interval becomes one
        // quad over t from 0 to 1.
        if (!s.IsCone)                                       // parallel extrusion
        {
            foreach (var (u0, u1) in LineCut(s.StartSection, axis, c))
            {
                AddPolygon(parts,
                    place(0, u0), place(1, u0), place(1, u1), place(0, u1));
            }
            return false;
        }

        if (s.Loft is null)                                 // no loft: fixed slices
        {
            for (var k = 0; k < FallbackSlices; k++)
            {
                var ta = (double)k / FallbackSlices;
                var tb = (double)(k + 1) / FallbackSlices;
                // Each slice takes the section at its mid-radius. With 8 slices, slice 0 spans t 0
                // to 0.125 and uses R0 + (R1 - R0) * 0.0625.
                var section = s.Section(s.R0 + (s.R1 - s.R0) *
                                          (ta + tb) / 2);
                foreach (var (u0, u1) in LineCut(section, axis, c))
                {
                    AddPolygon(parts,
                        place(ta, u0), place(tb, u0), place(tb, u1), place(ta, u1));
                }
            }
            return true;
        }

        var cu = c * 1.073741824e9;
        // The ends 0 and 1 are always present, so the sub-spans cover the whole run even when no
        // edge crosses.
        var crossings = new List<double> { 0.0, 1.0 };
        foreach (var ring in s.Loft.Rings)
        {
            for (var e = 0; e < ring.Start.Count; e++)
            {
                var u0 = U(ring.Start[e], axis);
                var u1 = U(ring.End[e], axis);
                // The product is strictly negative only for a true crossing. An end exactly on the
                // line adds no split, and u1 - u0 is then never zero.
                if ((u0 - cu) * (u1 - cu) < 0)
                    crossings.Add((cu - u0) / (u1 - u0));
            }
        }
        // Duplicate split values would give empty sub-spans. The check below also skips spans too
        // thin to matter.
        crossings = crossings.Distinct().Order().ToList();
        for (var k = 0; k + 1 < crossings.Count; k++)
        {
            var ta = crossings[k];
            var tb = crossings[k + 1];
            if (tb - ta <= 1e-12) continue;
            // Between neighbouring split values no loft edge crosses the line. So the set and
            // order of crossing edges found at the midpoint holds for the whole sub-span, while at
            // its ends the crossings can coincide.
            var tm = (ta + tb) / 2;
            var bounds = new List<(double Z, BearingHousingLoftRing Ring, int Edge)>();
            foreach (var ring in s.Loft.Rings)
            {
                var n = ring.Start.Count;
                for (var e = 0; e < n; e++)
                {
                    var (u0, z0c) = At(ring, e, tm, axis);
                    var (u1, z1c) = At(ring, (e + 1) % n, tm, axis);
                    if ((u0 <= cu && cu < u1) || (u1 <= cu && cu < u0))
                        bounds.Add(((z0c + (cu - u0) * (z1c - z0c) / (u1 - u0))
                                    / 1.073741824e9, ring, e));
                }
            }
            bounds.Sort((a, b) => a.Z.CompareTo(b.Z));
            // After sorting by Z, each pair bounds one inside interval. Both edges are re-crossed
            // at ta and tb, so the piece is a trapezium, not a rectangle.
            for (var k2 = 0; k2 + 1 < bounds.Count; k2 += 2)
            {
                var b0 = Cross(bounds[k2].Ring, bounds[k2].Edge, ta, axis, cu);
                var b1 = Cross(bounds[k2].Ring, bounds[k2].Edge, tb, axis, cu);
                var b2 = Cross(bounds[k2 + 1].Ring, bounds[k2 + 1].Edge, tb, axis, cu);
                var b3 = Cross(bounds[k2 + 1].Ring, bounds[k2 + 1].Edge, ta, axis, cu);
                AddPolygon(parts, place(ta, b0), place(tb, b1), place(tb, b2), place(ta, b3));
            }
        }
        return false;
    }

    private static double U(Point64 p, int axis)
    {
        return axis == 0 ? p.X : p.Y;
    }

    /// <summary>A loft ring vertex interpolated at span ratio t, ordered by axis.</summary>
    private static (double X, double Z) At(
        BearingHousingLoftRing ring, int i, double t, int axis)
    {
        var s = ring.Start[i];
        var e = ring.End[i];
        var o = s.X + (e.X - s.X) * t;
        var z = s.Y + (e.Y - s.Y) * t;
        // The result is swapped so that its first value is always the coordinate compared with the
        // line.
        return axis == 0 ? (o, z) : (z, o);
    }

    /// <summary>The other-axis coordinate where an edge crosses the line.</summary>
    private static double Cross(BearingHousingLoftRing ring, int edge, double t,
        int axis, double cu)
    {
        var n = ring.Start.Count;
        var (u0, z0) = At(ring, edge, t, axis);
        var (u1, z1) = At(ring, (edge + 1) % n, t, axis);
        // An edge parallel to the line has no single crossing, so the midpoint of its ends is
        // used.
        return (Math.Abs(u1 - u0) > 0
            ? z0 + (cu - u0) * (z1 - z0) / (u1 - u0)        // the true crossing
            : (z0 + z1) / 2) / 1.073741824e9;
    }

    /// <summary>
    /// Adds a cut polygon (consecutive duplicates collapsed, normalized).
    /// </summary>
    private static void AddPolygon(List<Paths64> parts,
        params (double X, double Y)[] pts)
    {
        var path = new Path64(pts.Length);
        foreach (var pt in pts)
        {
            var q = new Point64(CookieCutterPlanar.Q(pt.X), CookieCutterPlanar.Q(pt.Y));
            // Points that round to the same fixed-point value are collapsed, so a thin piece can
            // shrink to fewer than three points.
            if (path.Count == 0 || path[^1] != q) path.Add(q);
        }
        // Pieces with fewer than three points or zero area are dropped before normalizing.
        if (path.Count >= 3 && Clipper.Area(path) != 0)
        {
            parts.Add(CookieCutterPlanar.Normalize(new Paths64 { path }, FillRule.NonZero));
        }
    }

    /// <summary>
    /// Unions the per-cell regions, or returns the empty region when none.
    /// </summary>
    private static Paths64 UnionAll(List<Paths64> parts)
    {
        // With no parts the empty region is returned without calling Union.
        return parts.Count == 0 ? new Paths64() : CookieCutterPlanar.Union(parts);
    }
}
