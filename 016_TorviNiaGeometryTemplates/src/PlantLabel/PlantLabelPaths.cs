using Clipper2Lib;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.PlantLabel;

/// <summary>A box as the axis-parallel rectangle [X0,Y0]×[X1,Y1] with its own z-range.</summary>
public sealed record PlantLabelBox(string Name, double X0, double X1, double Y0, double Y1, double Z0, double Z1, bool External = false);

/// <summary>
/// A collision between a label layer (<c>Part</c>) and a box (<c>With</c>): the range [A,B] of y-offsets
/// at which the box overlaps the layer's material, over the shared z-range [Z0,Z1].
/// </summary>
public sealed record PlantLabelHit(string Part, string With, bool External, double A, double B, double Z0, double Z1);

/// <summary>
/// One face-touching pair's contact area in world units², with the outward normal of the first face
/// and the kind of faces that touch: "wall" for lateral walls, "cap" for top/bottom caps.
/// </summary>
public sealed record PlantLabelContactPart(CadVector3 Normal, double Area, string Kind);

/// <summary>
/// Plant-label path utilities: material intervals along straight cuts, box collision ranges,
/// integer translation of layers, exact wall/cap contact between solids and section totals.
/// </summary>
public static class PlantLabelPaths
{
    const double Eps = 1e-7;

    /// <summary>
    /// The material intervals along the second coordinate within the strip [<c>x0</c>,<c>x1</c>] of the
    /// first coordinate, sorted, with touching intervals merged. Breakpoints are the vertices inside the
    /// strip and the edges' crossings of its two borders; each gap between breakpoints counts as material
    /// when the loops hold material inside the strip at its midpoint.
    /// </summary>
    public static List<(double a, double b)> StripIntervals(IReadOnlyList<(double y, double z)[]> loops, double x0, double x1)
    {
        List<double> xs = [];
        foreach ((double y, double z)[] ring in loops)
        {
            int n = ring.Length;
            for (int i = 0; i < n; i++)
            {
                (double y, double z) u = ring[i], v = ring[(i + 1) % n];
                // Vertices inside the strip (borders included) become breakpoints because the
                // material extent can change at them.
                if (u.y >= x0 && u.y <= x1) xs.Add(u.z);
                foreach (double cut in new[] { x0, x1 })
                    if ((u.y - cut) * (v.y - cut) < 0) xs.Add(u.z + (v.z - u.z) * (cut - u.y) / (v.y - u.y));
            }
        }
        xs.Sort();
        List<double> d = [];
        foreach (double v in xs)
            if (d.Count == 0 || v - d[^1] > 1e-12) d.Add(v);
        List<(double a, double b)> outSpans = [];
        List<double> hits = [];
        for (int i = 0; i + 1 < d.Count; i++)
        {
            // The midpoint of each gap lies strictly between breakpoints, so no vertex sits on the
            // probe line and the even-odd pairing of crossings stays consistent.
            double h = (d[i] + d[i + 1]) / 2;
            hits.Clear();
            foreach ((double y, double z)[] ring in loops)
                for (int j = 0; j < ring.Length; j++)
                {
                    (double y, double z) a = ring[j], b = ring[(j + 1) % ring.Length];
                    if (a.z > h != b.z > h) hits.Add(a.y + (h - a.z) * (b.y - a.y) / (b.z - a.z));
                }
            hits.Sort();
            bool any = false;
            for (int k = 0; k + 1 < hits.Count; k += 2)
                if (Math.Min(hits[k + 1], x1) - Math.Max(hits[k], x0) > 1e-12) { any = true; break; }
            if (any)
            {
                // A gap that starts where the last span ended extends it, so the output never
                // holds two touching spans.
                if (outSpans.Count > 0 && Math.Abs(outSpans[^1].b - d[i]) < 1e-12)
                    outSpans[^1] = (outSpans[^1].a, d[i + 1]);
                else
                    outSpans.Add((d[i], d[i + 1]));
            }
        }
        return outSpans;
    }

    /// <summary>Material intervals on the cut where the first coordinate equals <c>x</c>, sorted, paired by even-odd crossings.</summary>
    public static List<(double a, double b)> VerticalIntervals(IReadOnlyList<(double y, double z)[]> loops, double x)
    {
        List<double> cuts = [];
        foreach ((double y, double z)[] ring in loops)
        {
            for (int i = 0; i < ring.Length; i++)
            {
                (double y, double z) u = ring[i], v = ring[(i + 1) % ring.Length];
                // The half-open test counts a vertex exactly on the cut once, not twice, and never
                // divides by a zero y-difference on horizontal edges.
                if (u.y > x != v.y > x) cuts.Add(u.z + (x - u.y) * (v.z - u.z) / (v.y - u.y));
            }
        }
        cuts.Sort();
        List<(double a, double b)> spans = [];
        // Pairing sorted crossings uses the even-odd rule; an odd count leaves the last crossing
        // unpaired and dropped.
        for (int k = 0; k + 1 < cuts.Count; k += 2)
            spans.Add((cuts[k], cuts[k + 1]));
        return spans;
    }

    /// <summary>Each layer's region as floating-point rings.</summary>
    public static (double y, double z)[][] Loops(PlantLabelLayer layer) => [.. layer.Region.Select(PlantLabelPlanar.Ring)];

    /// <summary>
    /// The collisions of a box with the label layers: for every layer sharing a z-range with the box,
    /// each material interval inside the box's x-range yields the range of y-offsets at which the box
    /// would overlap that material.
    /// </summary>
    public static List<PlantLabelHit> Hits(IReadOnlyList<PlantLabelLayer> layers, PlantLabelBox r)
    {
        // Snapping the box edges first makes them agree with the snapped layer coordinates, so
        // touching edges compare equal within Eps.
        r = r with { X0 = PlantLabelPlanar.Snap(r.X0), X1 = PlantLabelPlanar.Snap(r.X1), Y0 = PlantLabelPlanar.Snap(r.Y0), Y1 = PlantLabelPlanar.Snap(r.Y1) };
        List<PlantLabelHit> hits = [];
        foreach (PlantLabelLayer s in layers)
        {
            // Layers whose z-range only touches the box's z-range, or misses it, cannot collide.
            if (Math.Min(s.Z1, r.Z1) - Math.Max(s.Z0, r.Z0) <= Eps) continue;
            // The strip is shrunk by Eps on both sides so material that only touches the box's
            // x-borders is not counted as a collision.
            foreach ((double a, double b) iv in StripIntervals(Loops(s), r.X0 + Eps, r.X1 - Eps))
            {
                // The box [Y0,Y1] shifted by t overlaps material [a,b] when Y0+t < b and Y1+t > a,
                // so t runs from a-Y1 to b-Y0. This stores the negated range: for a box at Y0=0,
                // Y1=2 and material [5,6], it gives [-6,-3].
                double a = r.Y0 - iv.b, b = r.Y1 - iv.a;
                if (b - a <= Eps) continue;
                hits.Add(new PlantLabelHit(s.Name, r.Name, r.External, a, b, Math.Max(s.Z0, r.Z0), Math.Min(s.Z1, r.Z1)));
            }
        }
        return hits;
    }

    /// <summary>A board window rigidly moved in the plane and lifted in z — pure integer translation.</summary>
    public static List<PlantLabelLayer> Translate(IReadOnlyList<PlantLabelLayer> layers, double dx, double dy, double dz, string? prefix = null)
    {
        // Offsets are quantized once, so every point moves by the same integer amount and shapes
        // stay exact.
        long qx = PlantLabelPlanar.Q(dx), qy = PlantLabelPlanar.Q(dy);
        return [.. layers.Select(l => new PlantLabelLayer(prefix == null ? l.Name : prefix + l.Name, l.Z0 + dz, l.Z1 + dz,
            new Paths64(l.Region.Select(r => new Path64(r.Select(p => new Point64(p.X + qx, p.Y + qy)))))))];
    }

    /// <summary>A plain extruded box as a single-layer solid in the shared integer units.</summary>
    public static PlantLabelSolid BoxSolid(PlantLabelBox r)
    {
        string name = r.Name; double z0 = r.Z0, z1 = r.Z1;
        Paths64 region = [];
        region.Add(PlantLabelPlanar.Path(PlantLabelPlanar.Rect(r.X0, r.Y0, r.X1, r.Y1)));
        return PlantLabelSolid.Build([new PlantLabelLayer(name, z0, z1, region)]);
    }

    /// <summary>
    /// The contact between two solids: the total contact area and its per-pair breakdown. Wall pairs
    /// touch when they are antiparallel, coplanar, overlap along their length and overlap in z; cap pairs
    /// touch when they face each other at the same height and their regions intersect.
    /// </summary>
    public static (double total, IReadOnlyList<PlantLabelContactPart> parts) Contact(PlantLabelSolid a, PlantLabelSolid b)
    {
        List<PlantLabelContactPart> parts = [];
        foreach (PlantLabelWall wa in a.Walls)
        {
            double txA = PlantLabelPlanar.U(wa.A.X), tyA = PlantLabelPlanar.U(wa.A.Y);
            double twA = PlantLabelPlanar.U(wa.B.X), thA = PlantLabelPlanar.U(wa.B.Y);
            double dxA = twA - txA, dyA = thA - tyA, widthA = Math.Sqrt(dxA * dxA + dyA * dyA);
            if (widthA <= 0) continue;
            double nxA = dyA / widthA, nyA = -dxA / widthA;
            foreach (PlantLabelWall wb in b.Walls)
            {
                double bx0 = PlantLabelPlanar.U(wb.A.X), by0 = PlantLabelPlanar.U(wb.A.Y);
                double bx1 = PlantLabelPlanar.U(wb.B.X), by1 = PlantLabelPlanar.U(wb.B.Y);
                double nxB = by1 - by0;
                double nyB = -(bx1 - bx0);
                double lenB = Math.Sqrt(nxB * nxB + nyB * nyB);
                if (lenB <= 0) continue;
                nxB /= lenB; nyB /= lenB;
                // The normals are unit length, so a dot product near -1 means the walls face each
                // other; walls from the same orientation never contact.
                if (nxA * nxB + nyA * nyB > -0.999999999) continue;            // not antiparallel
                // both endpoints of the other wall lie on this wall's line
                if (Math.Abs((bx0 - txA) * nxA + (by0 - tyA) * nyA) > Eps) continue;
                if (Math.Abs((bx1 - txA) * nxA + (by1 - tyA) * nyA) > Eps) continue;
                // The other wall's endpoints are projected onto this wall's direction as distances
                // from its start A; the overlap is then clipped to [0,widthA]. For example, if A
                // spans 0..4 and B projects to 3 and 6, the shared length is 1.
                double dxBa = ((bx0 - txA) * dxA + (by0 - tyA) * dyA) / widthA;
                double dxBb = ((bx1 - txA) * dxA + (by1 - tyA) * dyA) / widthA;
                // The length is negative when the walls do not overlap along the line, which the
                // 1e-12 check below drops.
                double th = Math.Min(widthA, Math.Max(dxBa, dxBb)) - Math.Max(0, Math.Min(dxBa, dxBb));
                double zh = Math.Min(wa.Z1, wb.Z1) - Math.Max(wa.Z0, wb.Z0);
                if (th > 1e-12 && zh > 1e-12)
                    parts.Add(new PlantLabelContactPart(new CadVector3(nxA, nyA, 0), th * zh, "wall"));
            }
        }
        foreach (PlantLabelCap ca in a.Caps)
            foreach (PlantLabelCap cb in b.Caps)
                if (ca.Up != cb.Up && Math.Abs(ca.Z - cb.Z) <= Eps)
                {
                    // The intersection area is in integer units squared; dividing by this constant
                    // converts it to world units², matching the wall areas, which are built from
                    // U-converted coordinates.
                    double ar = Math.Abs(Clipper.Area(Clipper.Intersect(ca.Region, cb.Region, FillRule.NonZero))) / 1.152921504606847e18;
                    if (ar > 1e-12) parts.Add(new PlantLabelContactPart(new CadVector3(0, 0, ca.Up ? 1 : -1), ar, "cap"));
                }
        return (parts.Sum(p => p.Area), parts);
    }

    /// <summary>
    /// Section statistics on the cut x = const: material length of each layer's cross-section times the
    /// layer's thickness, summed over the layers.
    /// </summary>
    public static double SectionX(IReadOnlyList<PlantLabelLayer> layers, double c)
        => layers.Sum(l => VerticalIntervals(Loops(l), c).Sum(iv => iv.Item2 - iv.Item1) * (l.Z1 - l.Z0));

    /// <summary>Section statistics on the cut y = const — the duals.</summary>
    public static double SectionY(IReadOnlyList<PlantLabelLayer> layers, double c)
        => layers.Sum(l =>
        {
            List<(double y, double z)[]> loops = [];
            // Swapping the coordinates lets the x-cut routine measure the cut on the other axis.
            loops.AddRange(Loops(l).Select(r => r.Select(p => (p.z, p.y)).ToArray()));
            return VerticalIntervals(loops, c).Sum(iv => iv.Item2 - iv.Item1) * (l.Z1 - l.Z0);
        });
}
