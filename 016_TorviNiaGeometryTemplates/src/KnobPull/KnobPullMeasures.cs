/*
 * Measures a pull's mesh by casting rays at it and by scanning its vertices, returning lengths or
 * null when a ray misses. Cast does all ray work; First, Span and Through reduce its sorted hit
 * distances, and Inside counts crossings. The model-aware measures build a start point and
 * direction from the model's dimensions and a pocket position, then take one of those reductions.
 * Distances equal real lengths only when the direction is unit length, which each caller here
 * builds.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.KnobPull;

public static class KnobPullMeasures
{
    /// <summary>
    /// Möller–Trumbore test on every triangle, both facings, since only the size of det is checked.
    /// The 1e-9 slack on u and v keeps edge hits, so a ray through a shared edge can list the same
    /// t twice. Hits at or behind the origin (t ≤ 1e-9) are dropped, and the result is sorted
    /// ascending.
    /// </summary>
    public static IReadOnlyList<double> Cast(
        CadMeshData mesh,
        CadVector3 origin,
        CadVector3 direction)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        var hits = new List<double>();
        var tri = mesh.TriangleIndices;
        for (var ti = 0; ti < tri.Length; ti += 3)
        {
            var v0 = mesh.Vertices[tri[ti]].Position;
            var v1 = mesh.Vertices[tri[ti + 1]].Position;
            var v2 = mesh.Vertices[tri[ti + 2]].Position;
            var e1x = v1.X - v0.X; var e1y = v1.Y - v0.Y; var e1z = v1.Z - v0.Z;
            var e2x = v2.X - v0.X; var e2y = v2.Y - v0.Y; var e2z = v2.Z - v0.Z;
            // Cross product, inlined to keep the code scalar.
            var px = direction.Y * e2z - direction.Z * e2y;
            var py = direction.Z * e2x - direction.X * e2z;
            var pz = direction.X * e2y - direction.Y * e2x;
            var det = e1x * px + e1y * py + e1z * pz;
            if (Math.Abs(det) < 1e-14) continue;
            var inv = 1 / det;
            var tvx = origin.X - v0.X; var tvy = origin.Y - v0.Y; var tvz = origin.Z - v0.Z;
            var u = (tvx * px + tvy * py + tvz * pz) * inv;
            if (u < -1e-9 || u > 1 + 1e-9) continue;
            var qx = tvy * e1z - tvz * e1y;
            var qy = tvz * e1x - tvx * e1z;
            var qz = tvx * e1y - tvy * e1x;
            var v = (direction.X * qx + direction.Y * qy + direction.Z * qz) * inv;
            if (v < -1e-9 || u + v > 1 + 1e-9) continue;
            var t = (e2x * qx + e2y * qy + e2z * qz) * inv;
            if (t > 1e-9) hits.Add(t);
        }
        hits.Sort();
        return hits;
    }

    public static double? First(CadMeshData mesh, CadVector3 origin, CadVector3 direction)
    {
        var all = Cast(mesh, origin, direction);
        return all.Count == 0 ? null : all[0];
    }

    /// <summary>
    /// Nearest surface ahead plus nearest surface behind an interior point: the wall-to-wall width
    /// through it. Null if either side misses.
    /// </summary>
    public static double? Span(CadMeshData mesh, CadVector3 center, CadVector3 direction)
    {
        var forward = Cast(mesh, center, direction);
        var backward = Cast(mesh, center, new CadVector3(-direction.X, -direction.Y, -direction.Z));
        return forward.Count == 0 || backward.Count == 0 ? null : forward[0] + backward[0];
    }

    /// <summary>
    /// From a point outside the part, distance from the first to the last surface hit: the full
    /// extent along the ray, gaps included.
    /// </summary>
    public static double? Through(CadMeshData mesh, CadVector3 outside, CadVector3 direction)
    {
        var all = Cast(mesh, outside, direction);
        return all.Count < 2 ? null : all[^1] - all[0];
    }

    public static bool Inside(CadMeshData mesh, CadVector3 point)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // A direction no model axis or mirror diagonal uses, so it grazes nothing.
        var d = new CadVector3(0.5773502691896258, 0.5774502691896258, 0.5771502691896259);
        // Normalising makes the 1e-7 merge step below a real length.
        var len = Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
        d = new CadVector3(d.X / len, d.Y / len, d.Z / len);

        var hits = Cast(mesh, point, d);
        var crossings = 0;
        var previous = double.NegativeInfinity;
        foreach (var t in hits)
        {
            // Hits closer than 1e-7 are one crossing, folding the duplicate edge hits Cast can
            // give; an odd count means the point is inside.
            if (t - previous > 1e-7) crossings++;
            previous = t;
        }
        return crossings % 2 == 1;
    }

    public static double? HeadSpanX(KnobPullModel m, CadMeshData mesh) => HeadExtent(m, mesh, p => p.X);
    public static double? HeadSpanZ(KnobPullModel m, CadMeshData mesh) => HeadExtent(m, mesh, p => p.Z);

    private static double? HeadExtent(KnobPullModel m, CadMeshData mesh, Func<CadVector3, double> axis)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(mesh);
        var lo = double.PositiveInfinity;
        var hi = double.NegativeInfinity;
        foreach (var vertex in mesh.Vertices)
        {
            var p = vertex.Position;
            // Only vertices with Y in [Hb, Hb+Th], widened by 1e-6, count; with none, lo stays
            // above hi and the result is null.
            if (p.Y < m.Hb - 1e-6 || p.Y > m.Hb + m.Th + 1e-6) continue;
            var value = axis(p);
            lo = Math.Min(lo, value);
            hi = Math.Max(hi, value);
        }
        return hi >= lo ? hi - lo : null;
    }

    public static double? Reach(KnobPullModel m, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        // The ray's X is the mean of two half-diameters, placing it between the two radii; it
        // drops from Y=1000 so the mesh lies wholly below.
        var outer = m.Knob ? (m.Dn / 2 + m.Pocket.Dc / 2) / 2 : m.Position("L").X + (m.Fx / 2 + m.Pocket.Dc / 2) / 2;
        return Through(mesh, new CadVector3(outer, 1000, 0), new CadVector3(0, -1, 0));
    }

    public static double? NeckDiameter(KnobPullModel m, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        var phi = Def(m) + Math.PI / 2;
        var n = new CadVector3(Math.Cos(phi), 0, Math.Sin(phi));
        // Height is half of S, capped at 0.5.
        var s = Math.Min(0.5, m.Pocket.S / 2);
        return Through(mesh, new CadVector3(-1000 * n.X, s, -1000 * n.Z), n);
    }

    public static double? ChannelDiameter(KnobPullModel m, CadMeshData mesh, KnobPullPosition ps)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(ps);
        var phi = ps.Phi + Math.PI / 2;
        var n = new CadVector3(Math.Cos(phi), 0, Math.Sin(phi));
        return Span(mesh, new CadVector3(ps.X, m.Pocket.S / 2, 0), n);
    }

    public static double? BlindEnd(KnobPullModel m, CadMeshData mesh, KnobPullPosition ps)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(ps);
        // Starts at Y = -1 moving up; subtracting 1 turns the hit distance into the Y of the first
        // surface, e.g. t = 3.5 gives 2.5.
        var first = First(mesh, new CadVector3(ps.X + 1e-4, -1.0, 1e-4), new CadVector3(0, 1, 0));
        return first is null ? null : first.Value - 1.0;
    }

    public static double? PocketAcrossFlats(KnobPullModel m, CadMeshData mesh, KnobPullPosition ps)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(ps);
        var p = m.Pocket;
        var phi = ps.Phi + Math.PI / 2;
        // Opposite to Phi, so the centre sits a quarter of Wp back from the position at mid pocket
        // height.
        var r = ps.Phi + Math.PI;
        var n = new CadVector3(Math.Cos(phi), 0, Math.Sin(phi));
        var center = new CadVector3(
            ps.X + Math.Cos(r) * p.Wp / 4,
            p.S + p.Hp / 2,
            Math.Sin(r) * p.Wp / 4);
        return Span(mesh, center, n);
    }

    public static double? PocketHeight(KnobPullModel m, CadMeshData mesh, KnobPullPosition ps)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(ps);
        var p = m.Pocket;
        var r = ps.Phi + Math.PI;
        // E.g. Dc = 4, Wp = 10 gives min(2.3, 4.9) = 2.3.
        var sr = Math.Min(p.Dc / 2 + 0.3, p.Wp / 2 - 0.1);
        var center = new CadVector3(ps.X + Math.Cos(r) * sr, p.S + p.Hp / 2, Math.Sin(r) * sr);
        return Span(mesh, center, new CadVector3(0, 1, 0));
    }

    public static double? EntryWidth(KnobPullModel m, CadMeshData mesh, KnobPullPosition ps)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(ps);
        var p = m.Pocket;
        var r0 = p.Wp / KnobPullPolygons.Sqrt3;
        // A quarter of the way from Wp/√3 out to the outer boundary: Wp = 6 gives r0 ≈ 3.46, and
        // an outer ray of 7.46 gives r ≈ 4.46.
        var r = r0 + (ps.Outer.Ray(ps.Phi) - r0) / 4;
        var lat = ps.Phi + Math.PI / 2;
        var center = new CadVector3(
            ps.X + Math.Cos(ps.Phi) * r,
            p.S + p.Hp / 2,
            Math.Sin(ps.Phi) * r);
        return Span(mesh, center, new CadVector3(Math.Cos(lat), 0, Math.Sin(lat)));
    }

    public static CadVector3? VoidViolation(KnobPullModel m, CadMeshData mesh, KnobPullPosition ps)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(ps);
        var p = m.Pocket;
        var outer = ps.Outer.Ray(ps.Phi) + 0.5;
        var y = p.S + p.Hp / 2;
        // 41 samples from 0.5 beyond the outer boundary in to the position, at mid pocket height;
        // the first point found inside material is returned.
        for (var i = 0; i <= 40; i++)
        {
            var rr = outer * (1 - i / 40.0);
            var pt = new CadVector3(ps.X + Math.Cos(ps.Phi) * rr + 1e-5, y + 1e-5, Math.Sin(ps.Phi) * rr + 1e-5);
            if (Inside(mesh, pt)) return pt;
        }
        for (var i = 0; i <= 40; i++)
        {
            // Then 41 samples up the position's axis from Y = -0.5 to B - 0.05.
            var yy = -0.5 + (p.B - 0.05 + 0.5) * i / 40.0;
            var pt = new CadVector3(ps.X + 1e-5, yy, 1e-5);
            if (Inside(mesh, pt)) return pt;
        }
        return null;
    }

    /// <summary>
    /// Angle of the first position; an empty Positions list throws here.
    /// </summary>
    private static double Def(KnobPullModel m) => m.Positions[0].Phi;
}
