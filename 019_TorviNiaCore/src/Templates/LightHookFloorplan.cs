/*
 * Models solids for collision checks, either as a 2D polygon extruded along the X, Y or Z axis
 * between A0 and A1, or as an explicit convex body of points and index faces built by Slab.
 * Vertices, Faces, Planes, Axes and Bounds are derived lazily and cached, each built on the one
 * before: vertices give faces, faces give outward planes, and planes give the separating axes. Hit
 * does a cheap bounding-box gap test first, then Penetration, which uses an interval-plus-polygon
 * overlap for two prisms of the same axis and a separating-axis test otherwise. A negative result
 * is a gap and a positive one an overlap depth.
 */
namespace TorviNia.Core.Templates;

using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

/// <summary>
/// One outward-facing face: a point w is on the inner side when Normal·w &lt; D, and Points are the
/// face's corners.
/// </summary>
public sealed record LightHookFacePlane(CadVector3 Normal, double D, IReadOnlyList<CadVector3> Points);

public sealed class LightHookSolid
{
    /// <summary>
    /// Caches filled on first read of Vertices, Planes, Axes and Bounds and returned as the same
    /// arrays afterwards.
    /// </summary>
    CadVector3[]? _vertices;
    LightHookFacePlane[]? _planes;
    (CadVector3[], CadVector3[])? _axes;
    double[]? _bounds;

    LightHookSolid(LightHookSolidKind kind, CadVector2[] polygon, double a0, double a1, CadVector3[] points, int[][] faces)
    {
        Kind = kind; Polygon = polygon; A0 = a0; A1 = a1; Points = points; FaceIndices = faces;
    }

    public LightHookSolidKind Kind { get; }
    public CadVector2[] Polygon { get; }
    public double A0 { get; }
    public double A1 { get; }
    public CadVector3[] Points { get; }
    public int[][] FaceIndices { get; }

    /// <summary>
    /// Prisms keep only the polygon and the interval [a0, a1] along their axis, with points and
    /// faces left empty, and Map derives the vertices later. The Cv kind is refused because it
    /// needs explicit points and faces.
    /// </summary>
    public static LightHookSolid Prism(LightHookSolidKind kind, IReadOnlyList<CadVector2> polygon, double a0, double a1)
    {
        if (kind == LightHookSolidKind.Cv) { throw new ArgumentException("显式凸体请用 Slab。", nameof(kind)); }
        return new(kind, polygon.ToArray(), a0, a1, Array.Empty<CadVector3>(), Array.Empty<int[]>());
    }

    public static LightHookSolid Vertical(IReadOnlyList<CadVector2> polygon, double z0, double z1)
        => Prism(LightHookSolidKind.Zp, polygon, z0, z1);

    public static LightHookSolid Slab(IReadOnlyList<CadVector2> polygon, Func<double, double, double> bottom, Func<double, double, double> top)
    {
        // Vertices 0..n-1 lie on the bottom surface and n..2n-1 on the top, each at the height the
        // functions give for that corner's X and Y, so the bottom and top may be sloped.
        var ring = LightHookPolygons.CounterClockwise(polygon);
        int n = ring.Length;
        var vertices = new CadVector3[2 * n];
        for (int i = 0; i < n; i++)
        {
            vertices[i] = new CadVector3(ring[i].X, ring[i].Y, bottom(ring[i].X, ring[i].Y));
            vertices[n + i] = new CadVector3(ring[i].X, ring[i].Y, top(ring[i].X, ring[i].Y));
        }
        var faces = new int[n + 2][];
        // The bottom ring is listed in reverse so it winds opposite to the top; Planes re-orients
        // every normal anyway.
        faces[0] = Enumerable.Range(0, n).Select(i => n - 1 - i).ToArray();
        faces[1] = Enumerable.Range(0, n).Select(i => n + i).ToArray();
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            // Side quad from edge i to i+1, wrapping at the end; with n = 4 the last one is {3, 0,
            // 4, 7}.
            faces[2 + i] = new[] { i, j, n + j, n + i };
        }
        return new(LightHookSolidKind.Cv, Array.Empty<CadVector2>(), 0, 0, vertices, faces);
    }

    public LightHookSolid Move(double dx, double dy, double dz)
    {
        // A zero offset returns the same instance, keeping its caches.
        if (dx == 0 && dy == 0 && dz == 0) { return this; }
        // Prisms shift their interval by the offset along their axis and the polygon by the other
        // two components, in the order Map uses. Explicit bodies shift every point and share the
        // face index array.
        return Kind switch
        {
            LightHookSolidKind.Xp => new(Kind, Polygon.Select(q => new CadVector2(q.X + dy, q.Y + dz)).ToArray(), A0 + dx, A1 + dx, Array.Empty<CadVector3>(), Array.Empty<int[]>()),
            LightHookSolidKind.Yp => new(Kind, Polygon.Select(q => new CadVector2(q.X + dx, q.Y + dz)).ToArray(), A0 + dy, A1 + dy, Array.Empty<CadVector3>(), Array.Empty<int[]>()),
            LightHookSolidKind.Zp => new(Kind, Polygon.Select(q => new CadVector2(q.X + dx, q.Y + dy)).ToArray(), A0 + dz, A1 + dz, Array.Empty<CadVector3>(), Array.Empty<int[]>()),
            _ => new(Kind, Array.Empty<CadVector2>(), 0, 0, Points.Select(p => new CadVector3(p.X + dx, p.Y + dy, p.Z + dz)).ToArray(), FaceIndices),
        };
    }

    public LightHookSolid Move(CadVector3 d) => Move(d.X, d.Y, d.Z);

    public CadVector3[] Vertices
    {
        get
        {
            if (_vertices is not null) { return _vertices; }
            if (Kind == LightHookSolidKind.Cv) { return _vertices = Points; }
            // Same layout as Slab: the first n vertices sit at A0 and the next n at A1, and Faces
            // depends on this split.
            int n = Polygon.Length;
            var result = new CadVector3[2 * n];
            for (int i = 0; i < n; i++)
            {
                result[i] = Map(Polygon[i], A0);
                result[n + i] = Map(Polygon[i], A1);
            }
            return _vertices = result;
        }
    }

    /// <summary>
    /// Xp puts the polygon's X, Y onto world Y, Z, Yp onto X, Z, and Zp onto X, Y.
    /// </summary>
    CadVector3 Map(CadVector2 q, double a) => Kind switch
    {
        LightHookSolidKind.Xp => new(a, q.X, q.Y),
        LightHookSolidKind.Yp => new(q.X, a, q.Y),
        _ => new(q.X, q.Y, a),
    };

    public IReadOnlyList<CadVector3[]> Faces()
    {
        // Explicit bodies resolve their index faces. Prisms give the bottom ring, the top ring and
        // one quad per polygon edge, taken from the two halves of Vertices.
        if (Kind == LightHookSolidKind.Cv) { return [.. FaceIndices.Select(ix => ix.Select(i => Points[i]).ToArray())]; }
        var v = Vertices;
        int n = v.Length / 2;
        var result = new List<CadVector3[]> { v[..n], v[n..] };
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            result.Add(new[] { v[i], v[j], v[n + j], v[n + i] });
        }
        return result;
    }

    /// <summary>
    /// Newell's method sums a term per edge, so it handles slightly non-planar polygons. The
    /// counter-clockwise square (0,0,0), (1,0,0), (1,1,0), (0,1,0) yields z = 2, normalised to
    /// (0,0,1). It returns null when the area is near zero.
    /// </summary>
    public static CadVector3? Newell(IReadOnlyList<CadVector3> p)
    {
        double x = 0, y = 0, z = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var p0 = p[i]; var p1 = p[(i + 1) % p.Count];
            x += (p0.Y - p1.Y) * (p0.Z + p1.Z);
            y += (p0.Z - p1.Z) * (p0.X + p1.X);
            z += (p0.X - p1.X) * (p0.Y + p1.Y);
        }
        double m = Math.Sqrt(x * x + y * y + z * z);
        return m < 1e-12 ? null : new CadVector3(x / m, y / m, z / m);
    }

    public LightHookFacePlane[] Planes
    {
        get
        {
            if (_planes is not null) { return _planes; }
            var v = Vertices;
            // The vertex average serves as an interior point, which holds for convex solids.
            double cx = v.Average(q => q.X), cy = v.Average(q => q.Y), cz = v.Average(q => q.Z);
            var result = new List<LightHookFacePlane>();
            foreach (var f in Faces())
            {
                var n = Newell(f);
                // Degenerate faces are dropped, so Planes can be shorter than Faces.
                if (n is null) { continue; }
                var normal = n.Value;
                // A normal that points toward the interior point is flipped, so all normals face
                // outward and inside means Normal·w < D.
                if (normal.X * (cx - f[0].X) + normal.Y * (cy - f[0].Y) + normal.Z * (cz - f[0].Z) > 0) { normal = new(-normal.X, -normal.Y, -normal.Z); }
                result.Add(new(normal, normal.X * f[0].X + normal.Y * f[0].Y + normal.Z * f[0].Z, f));
            }
            return _planes = result.ToArray();
        }
    }

    public (CadVector3[] Normals, CadVector3[] EdgeDirs) Axes
    {
        get
        {
            if (_axes is { } a) { return a; }
            var planes = Planes;
            var seen = new List<CadVector3>();
            foreach (var f in planes)
            {
                for (int i = 0; i < f.Points.Count; i++)
                {
                    var p0 = f.Points[i]; var p1 = f.Points[(i + 1) % f.Points.Count];
                    double dx = p1.X - p0.X, dy = p1.Y - p0.Y, dz = p1.Z - p0.Z;
                    double n = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    if (n > 1e-9) { seen.Add(new(dx / n, dy / n, dz / n)); }
                }
            }
            // Edge directions are kept in face order, including repeats and reversed copies from
            // neighbouring faces, and capped at 24. This limits the edge-pair loop in
            // PenetrationGeneral to 576 cross products.
            return (_axes = (planes.Select(f => f.Normal).ToArray(), seen.Take(24).ToArray())).Value;
        }
    }

    public double[] Bounds
    {
        get
        {
            if (_bounds is not null) { return _bounds; }
            // The layout is minX, maxX, minY, maxY, minZ, maxZ. The ±1e9 seeds leave an inverted
            // box when there are no vertices.
            var r = new double[] { 1e9, -1e9, 1e9, -1e9, 1e9, -1e9 };
            foreach (var q in Vertices) { r[0] = Math.Min(r[0], q.X); r[1] = Math.Max(r[1], q.X); r[2] = Math.Min(r[2], q.Y); r[3] = Math.Max(r[3], q.Y); r[4] = Math.Min(r[4], q.Z); r[5] = Math.Max(r[5], q.Z); }
            return _bounds = r;
        }
    }

    /// <summary>
    /// A point must lie inside every plane by more than 1e-9, so points on the surface count as
    /// outside.
    /// </summary>
    public bool Contains(CadVector3 w) => Planes.All(f => f.Normal.X * w.X + f.Normal.Y * w.Y + f.Normal.Z * w.Z < f.D - 1e-9);

    public static double Penetration(LightHookSolid a, LightHookSolid b)
    {
        if (a.Kind == b.Kind && a.Kind != LightHookSolidKind.Cv)
        {
            // This is the overlap of the two extrusion intervals: a on 0..3 against b on 2..5
            // gives 1. A negative value is the gap along the axis and is returned without the 2D
            // test.
            double ai = Math.Min(a.A1, b.A1) - Math.Max(a.A0, b.A0);
            if (ai < 0) { return ai; }
            double af = LightHookPolygons.Penetration2D(a.Polygon, b.Polygon);
            return Math.Min(ai, af);
        }
        return PenetrationGeneral(a, b);
    }

    public static double PenetrationGeneral(LightHookSolid a, LightHookSolid b)
    {
        var va = a.Vertices;
        var vb = b.Vertices;
        var (na, ea) = a.Axes;
        var (nb, eb) = b.Axes;
        // Stays +∞ if no axis is usable.
        double best = double.PositiveInfinity;

        void Test(double x, double y, double z)
        {
            double m = Math.Sqrt(x * x + y * y + z * z);
            if (m < 1e-9) { return; }
            double ux = x / m, uy = y / m, uz = z / m;
            double aMin = double.PositiveInfinity, aMax = double.NegativeInfinity, bMin = double.PositiveInfinity, bMax = double.NegativeInfinity;
            foreach (var q in va) { double t = q.X * ux + q.Y * uy + q.Z * uz; if (t < aMin) { aMin = t; } if (t > aMax) { aMax = t; } }
            foreach (var q in vb) { double t = q.X * ux + q.Y * uy + q.Z * uz; if (t < bMin) { bMin = t; } if (t > bMax) { bMax = t; } }
            // Overlap of the two projections on this axis: a on 0..2 and b on 1.5..4 give 0.5. A
            // negative value means this axis separates them.
            double depth = Math.Min(aMax, bMax) - Math.Max(aMin, bMin);
            // The smallest overlap over all axes is the penetration depth, or, when negative, the
            // widest gap among the tested axes.
            if (depth < best) { best = depth; }
        }

        foreach (var n in na) { Test(n.X, n.Y, n.Z); }
        foreach (var n in nb) { Test(n.X, n.Y, n.Z); }
        foreach (var u in ea)
        foreach (var v in eb)
        {
            // Cross products of edge pairs cover edge-to-edge contact. Parallel edges give a
            // near-zero vector, which Test skips.
            Test(u.Y * v.Z - u.Z * v.Y, u.Z * v.X - u.X * v.Z, u.X * v.Y - u.Y * v.X);
        }
        return best;
    }

    public static double Hit(LightHookSolid a, LightHookSolid b)
    {
        var ba = a.Bounds;
        var bb = b.Bounds;
        // This is the largest separation of the boxes on any axis: a on x 0..1 and b on x 3..4
        // give 3 - 1 = 2 on X.
        double gap = Math.Max(Math.Max(
            Math.Max(bb[0] - ba[1], ba[0] - bb[1]),
            Math.Max(bb[2] - ba[3], ba[2] - bb[3])),
            Math.Max(bb[4] - ba[5], ba[4] - bb[5]));
        // Separated boxes return the negative gap without the exact test, while touching or
        // overlapping boxes go to Penetration.
        return gap > 0 ? -gap : Penetration(a, b);
    }

    public static double[] BoundsOf(IEnumerable<LightHookSolid> solids)
    {
        // Union bounding box of all solids, in the same layout as Bounds. An empty sequence
        // returns the inverted seed box.
        var r = new double[] { 1e9, -1e9, 1e9, -1e9, 1e9, -1e9 };
        foreach (var s in solids)
        foreach (var q in s.Vertices)
        {
            r[0] = Math.Min(r[0], q.X); r[1] = Math.Max(r[1], q.X);
            r[2] = Math.Min(r[2], q.Y); r[3] = Math.Max(r[3], q.Y);
            r[4] = Math.Min(r[4], q.Z); r[5] = Math.Max(r[5], q.Z);
        }
        return r;
    }
}
