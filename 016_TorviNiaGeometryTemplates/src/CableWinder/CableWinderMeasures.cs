using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CableWinder;

/// <summary>
/// Exact measurements over a tessellated boss solid. A plane may cut several disjoint pieces through a concave clip, so the
/// sectional diameter and entry width run over every fragment; the neck is the narrowest gap between the cavity ring and the entry fillets.
/// </summary>
public static class CableWinderMeasures
{
    /// <summary>
    /// Axis-aligned box over every vertex, including any not used by a triangle. With no vertices,
    /// Min stays at double.MaxValue and Max at double.MinValue, so Min ends up greater than Max.
    /// </summary>
    public static (CadVector3 Min, CadVector3 Max) Bounds(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        double mnx = double.MaxValue, mny = double.MaxValue, mnz = double.MaxValue;
        double mxx = double.MinValue, mxy = double.MinValue, mxz = double.MinValue;
        foreach (CadMeshVertex v in mesh.Vertices)
        {
            CadVector3 p = v.Position;
            mnx = Math.Min(mnx, p.X);
            mny = Math.Min(mny, p.Y);
            mnz = Math.Min(mnz, p.Z);
            mxx = Math.Max(mxx, p.X);
            mxy = Math.Max(mxy, p.Y);
            mxz = Math.Max(mxz, p.Z);
        }
        return (new CadVector3(mnx, mny, mnz), new CadVector3(mxx, mxy, mxz));
    }

    /// <summary>
    /// Segments of a piecewise-linear level set at <paramref name="z"/>, one per triangle crossing the plane. Endpoints are not
    /// shared between triangles; a triangle's own hits closer than 1e-12 count as one.
    /// </summary>
    public static List<(CadVector2 A, CadVector2 B)> SliceZ(CadMeshData mesh, double z)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        var segments = new List<(CadVector2, CadVector2)>();
        int[] idx = mesh.TriangleIndices;
        for (int i = 0; i < idx.Length; i += 3)
        {
            CadVector3[] p =
            {
                mesh.Vertices[idx[i]].Position, mesh.Vertices[idx[i + 1]].Position, mesh.Vertices[idx[i + 2]].Position,
            };
            var hits = new List<CadVector2>(2);
            for (int k = 0; k < 3; k++)
            {
                CadVector3 a = p[k], b = p[(k + 1) % 3];
                // Edges lying wholly on one side are skipped, and so are edges with no change in
                // Z. An edge with an endpoint exactly on the plane gives a product of zero, so it
                // still counts.
                if ((a.Z - z) * (b.Z - z) > 0.0 || a.Z == b.Z) continue;
                double w = (z - a.Z) / (b.Z - a.Z);
                if (w is < 0.0 or > 1.0) continue;
                var hit = new CadVector2(a.X + ((b.X - a.X) * w), a.Y + ((b.Y - a.Y) * w));
                // Two edges that meet at a vertex on the plane both report that vertex, so the
                // duplicate is dropped here.
                if (!hits.Any(h => CableWinderMath.Dist(h, hit) < 1e-12)) hits.Add(hit);
            }

            // A coplanar facet lies in the plane, not across it; a slab joint touches the plane at two vertices and must not register twice.
            if (hits.Count == 2) segments.Add((hits[0], hits[1]));
        }
        return segments;
    }

    /// <summary>
    /// C is the distance along Inward from Mid and R is the offset along Dir. Both are plain dot
    /// products, so Inward and Dir must be unit vectors for these to be lengths.
    /// </summary>
    private static (double C, double R) Local(CableWinderClip ck, CadVector2 p) => (
        (p.X - ck.Mid.X) * ck.Inward.X + ((p.Y - ck.Mid.Y) * ck.Inward.Y),
        ((p.X - ck.Mid.X) * ck.Dir.X) + ((p.Y - ck.Mid.Y) * ck.Dir.Y));

    /// <summary>Twice the largest distance from the cavity center over the slice points inside the clip's cavity region.</summary>
    public static double CavityDiameter(CadMeshData mesh, CableWinderClip clip, double z)
    {
        ArgumentNullException.ThrowIfNull(clip);
        double reach = 0.0;
        foreach ((CadVector2 a, CadVector2 b) in SliceZ(mesh, z))
        foreach (CadVector2 p in new[] { a, b })
        {
            (double c, double r) = Local(clip, p);
            // Only points with C between clip.C and clip.C + R, and with |offset| within R, are
            // kept, with 0.01 of slack on the outer limits. Entry and body points outside that box
            // never widen the diameter.
            if (c >= clip.C && Math.Abs(r) <= clip.R + 0.01 && c <= clip.C + clip.R + 0.01)
                reach = Math.Max(reach, CableWinderMath.Dist(p, clip.Center));
        }
        // Returns 0 when no slice point falls in the cavity box, for example when z misses the
        // solid.
        return 2.0 * reach;
    }

    /// <summary>The entry's width across a slice: the spread of slice points across the channel, over the outlet only.</summary>
    public static double EntryWidth(CadMeshData mesh, CableWinderClip clip, double z)
    {
        ArgumentNullException.ThrowIfNull(clip);
        double lo = double.MaxValue, hi = double.MinValue;
        // The window is pulled 0.001 inside the fillet end and the channel end, so the fillet
        // tangent points and the end wall do not count.
        double region = clip.Re + 0.001, depth = clip.Keyhole.ChannelEnd - 0.001;
        foreach ((CadVector2 a, CadVector2 b) in SliceZ(mesh, z))
        foreach (CadVector2 p in new[] { a, b })
        {
            (double c, double n) = Local(clip, p);
            if (c < region || c > depth || Math.Abs(n) > clip.Keyhole.HalfEntry + clip.Re) continue;
            // A point with n exactly 0 goes to the low side. With no point found, hi - lo is
            // double.MinValue - double.MaxValue, a large negative number.
            if (n > 0.0) hi = Math.Max(hi, n); else lo = Math.Min(lo, n);
        }
        return hi - lo;
    }

    /// <summary>
    /// Circumcircle of three points. Returns null when d, twice the signed triangle area, is near
    /// zero, meaning the points are collinear or coincide.
    /// </summary>
    private static (CadVector2, double)? Circle(CadVector2 a, CadVector2 b, CadVector2 c)
    {
        double d = 2.0 * ((a.X * (b.Y - c.Y)) + (b.X * (c.Y - a.Y)) + (c.X * (a.Y - b.Y)));
        if (Math.Abs(d) < 1e-12) return null;
        double sa = (a.X * a.X) + (a.Y * a.Y), sb = (b.X * b.X) + (b.Y * b.Y), sc = (c.X * c.X) + (c.Y * c.Y);
        var o = new CadVector2(
            ((sa * (b.Y - c.Y)) + (sb * (c.Y - a.Y)) + (sc * (a.Y - b.Y))) / d,
            ((sa * (c.X - b.X)) + (sb * (a.X - c.X)) + (sc * (b.X - a.X))) / d);
        return (o, CableWinderMath.Dist(o, a));
    }

    /// <summary>A slice's sample of one circle — the arcs at the extremities of a ring, an entry fillet's center arc.</summary>
    private static (CadVector2 Center, double Radius)? Fit(IEnumerable<CadVector2> points, CadVector2 center, double radius, double tol)
    {
        // Points are sorted by angle about the expected center, so the first, middle and last
        // points spread across the sampled arc. An arc that crosses ±π wraps, and the picks may
        // then sit close together.
        List<CadVector2> on = points.Where(q => Math.Abs(CableWinderMath.Dist(q, center) - radius) < tol).Distinct()
            .OrderBy(q => Math.Atan2(q.Y - center.Y, q.X - center.X)).ToList();
        // The fitted center and radius come from the slice itself, not from the nominal values, so
        // the measure reflects the tessellated shape.
        return on.Count >= 3 ? Circle(on[0], on[on.Count / 2], on[^1]) : null;
    }

    /// <summary>
    /// Shoulder from the slice: the smallest gap between the cavity ring of radius R and the two entry fillets of radius Re,
    /// less the clearance. Null where there are no entry fillets, or where the ring or a fillet is not found in the slice.
    /// </summary>
    public static double? Neck(CadMeshData mesh, CableWinderClip clip, double z)
    {
        ArgumentNullException.ThrowIfNull(clip);
        // Re at or below 1e-9 means the entry has no fillets, so there is no neck to measure.
        if (clip.Re <= 1e-9) return null;
        List<CadVector2> pts = SliceZ(mesh, z).SelectMany(t => new[] { t.A, t.B }).ToList();

        (CadVector2, double)? ring = Fit(pts, clip.Center, clip.R, 2e-5);
        if (ring is null) return null;
        var shoulder = double.PositiveInfinity;
        foreach (int sign in new[] { -1, 1 })
        {
            // Fillet centers sit at depth Re along the channel, offset HalfEntry + Re to each
            // side. For example, HalfEntry 1 and Re 0.5 gives offsets of ±1.5 at depth 0.5.
            CadVector2 c = clip.Keyhole.World(new CadVector2(clip.Re, sign * (clip.Keyhole.HalfEntry + clip.Re)));
            (CadVector2, double)? fillet = Fit(pts, c, clip.Re, 2e-5);
            if (fillet is null) return null;
            shoulder = Math.Min(shoulder,
                CableWinderMath.Dist(fillet.Value.Item1, ring.Value.Item1) - fillet.Value.Item2 - ring.Value.Item2);
        }
        // A negative result means the ring and a fillet overlap by more than the clearance Rce.
        return shoulder - clip.Rce;
    }

    /// <summary>Radius of the rounding along one edge, fitted through three points of the section across the edge's midpoint.</summary>
    public static double EdgeRadius(CadMeshData mesh, CadVector2 a, CadVector2 b, double z1, double r)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        var m = new CadVector2((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
        double len = CableWinderMath.Dist(a, b);
        // dx, dy is the unit direction along the edge and nx, ny is its left normal. A zero-length
        // edge divides by zero here.
        double dx = (b.X - a.X) / len, dy = (b.Y - a.Y) / len, nx = -dy, ny = dx;
        var pts = new List<(double S, double Z)>();
        int[] idx = mesh.TriangleIndices;
        for (int i = 0; i < idx.Length; i += 3)
        {
            CadVector3[] p = { mesh.Vertices[idx[i]].Position, mesh.Vertices[idx[i + 1]].Position, mesh.Vertices[idx[i + 2]].Position };
            for (int k = 0; k < 3; k++)
            {
                (CadVector3 u, CadVector3 v) = (p[k], p[(k + 1) % 3]);
                double su = (u.X - m.X) * dx + ((u.Y - m.Y) * dy), sv = (v.X - m.X) * dx + ((v.Y - m.Y) * dy);
                // Every mesh edge is cut by the plane through the midpoint perpendicular to the
                // edge. su == sv excludes edges parallel to that plane.
                if (su * sv > 0.0 || su == sv) continue;
                double w = su / (su - sv);
                double x = u.X + ((v.X - u.X) * w), y = u.Y + ((v.Y - u.Y) * w), z = u.Z + ((v.Z - u.Z) * w);
                double s = ((x - m.X) * nx) + ((y - m.Y) * ny);
                // Only points within r of the edge on the inner (+normal) side and no lower than
                // z1 - r are kept, each with 1e-6 of slack, so the window frames one rounding of
                // radius r.
                if (s < -1e-6 || s > r + 1e-6 || z < z1 - r - 1e-6) continue;
                pts.Add((s, z));
            }
        }
        // Returns 0 when fewer than three section points are found, so a missing rounding reads as
        // radius 0.
        if (pts.Count < 3) return 0.0;
        var order = pts.OrderBy(q => q.Z).ToList();
        (double S, double Z) lo = order[0], hi = order[^1];
        (double S, double Z) mid = order.OrderBy(q => Math.Abs(q.S - (r * (1.0 - Math.Sqrt(0.5))))).First();
        return CableWinderPathChecks.Radius3(
            new CadVector3(lo.S, 0, lo.Z), new CadVector3(mid.S, 0, mid.Z), new CadVector3(hi.S, 0, hi.Z));
    }

    /// <summary>Smallest signed distance of the mesh's vertices to the outline loop: positive inside, negative outside.</summary>
    public static double OutlineWorst(CadMeshData mesh, IReadOnlyList<CableWinderVertex> loop)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(loop);
        var poly = loop.Select(v => v.P).ToList();
        var worst = double.PositiveInfinity;
        var seen = new HashSet<(double, double)>();
        foreach (CadMeshVertex v in mesh.Vertices)
        {
            // Vertices that repeat the same X and Y, such as the top and bottom of a prism wall,
            // are measured only once.
            if (!seen.Add((v.Position.X, v.Position.Y))) continue;
            var p = new CadVector2(v.Position.X, v.Position.Y);
            // The loop is closed by repeating its first point, so the closing edge also counts
            // toward the distance.
            double d = CableWinderMath.PolylineDistance(p, poly.Concat(new[] { poly[0] }).ToList());
            worst = Math.Min(worst, CableWinderMath.Inside(p, poly) ? d : -d);
        }
        return worst;
    }
}
