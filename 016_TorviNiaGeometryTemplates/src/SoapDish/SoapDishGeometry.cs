/*
 * Builds triangle meshes for the members of a soap dish model, the cutter solids to be subtracted
 * from them, and a content hash of a mesh. MemberSolids is the entry point. It merges ring-spec
 * parts that share a tag and dimensions into one band through Band and gives each of their gaps a
 * box cutter through GapCutter. Convex parts become flat-faced solids through Convex, or a sloped
 * floor through SlopedFloor, and other outlines go to HeadphoneStandGeometry.Prism. Coordinates
 * are snapped with S and turned by model.K quarter turns with Rot. Cutter lists are sorted by
 * bounding-box centre so the output order is repeatable.
 */
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HeadphoneStand;

namespace TorviNia.Geometry.Templates.SoapDish;

/// <summary>
/// 肥皂架平面轮廓环带几何。零件截面/环带点列一律规范为 CCW 多边形，退化面剔除。
/// </summary>
public static class SoapDishGeometry
{
    /// <summary>
    /// Grid step used by S; for example 1.23456789 snaps to 1.2345679, because 1.23456789 / 1e-7
    /// rounds to 12345679.
    /// </summary>
    public const double Snap = 1e-7;
    /// <summary>差集切刀相对被减体的余量。</summary>
    public const double CutterRelief = 1.0;
    /// <summary>
    /// Angle in degrees between neighbouring side-face normals up to which Band's walls share one
    /// smoothed vertex pair; the test compares the dot product with cos 30° ≈ 0.866.
    /// </summary>
    public const double SmoothAngle = 30.0;

    /// <summary>
    /// Rounds to the nearest multiple of Snap using Math.Round's default to-even rule on exact
    /// midpoints.
    /// </summary>
    private static double S(double v) => Math.Round(v / Snap) * Snap;

    /// <summary>
    /// Turns a point counterclockwise by k quarter turns, so k=1 maps (2,0) to (0,2); any k other
    /// than 1, 2 or 3, including 0, returns the point unchanged.
    /// </summary>
    private static CadVector2 Rot(int k, CadVector2 p) => k switch
    {
        1 => new CadVector2(-p.Y, p.X),
        2 => new CadVector2(-p.X, -p.Y),
        3 => new CadVector2(p.Y, -p.X),
        _ => p,
    };

    /// <summary>
    /// Gives equal outlines identical arrays. It snaps the points, cleans them with
    /// SoapDishPolygons.Clean, reverses them if the signed area is negative so they run
    /// counterclockwise, drops collinear vertices, and starts at the lowest-X, then lowest-Y
    /// vertex.
    /// </summary>
    public static CadVector2[] Canonical(IEnumerable<CadVector2> polygon)
    {
        var points = SoapDishPolygons.Clean(polygon.Select(q => new CadVector2(S(q.X), S(q.Y))))
            .ToList();
        if (SoapDishPolygons.Area(points) < 0)
            points.Reverse();
        // 删除共线点（含原始顶点间的点）使规范化不依赖实例间距与 Clipper 的输出多边形起点。
        var changed = true;
        // Repeats full passes until one removes nothing, and never shrinks the polygon below three
        // points.
        while (changed && points.Count > 3)
        {
            changed = false;
            for (var i = 0; i < points.Count && points.Count > 3; i++)
            {
                var a = points[(i - 1 + points.Count) % points.Count];
                var b = points[i];
                var c = points[(i + 1) % points.Count];
                // Cross product of the incoming and outgoing edges; dividing it by the product of
                // the edge lengths gives the sine of the turn, so the test below removes turns
                // under about 1e-12. For example, (0,0),(1,0),(2,0) gives cross 0 and the middle
                // point is removed.
                var cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
                // The 1e-12 floor means a repeated point (zero-length edge, cross 0) is also
                // removed.
                var scale = Math.Max(1e-12, Math.Sqrt(
                    ((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)) *
                    ((c.X - b.X) * (c.X - b.X) + (c.Y - b.Y) * (c.Y - b.Y))));
                if (Math.Abs(cross) <= 1e-12 * scale)
                {
                    points.RemoveAt(i);
                    changed = true;
                    // Steps back so the point that moved into index i is tested on this pass.
                    i--;
                }
            }
        }
        var lowest = 0;
        for (var i = 1; i < points.Count; i++)
            if (points[i].X < points[lowest].X ||
                points[i].X == points[lowest].X && points[i].Y < points[lowest].Y)
                lowest = i;
        var result = new List<CadVector2>();
        result.AddRange(points.Skip(lowest));
        result.AddRange(points.Take(lowest));
        return result.ToArray();
    }

    /// <summary>
    /// Builds a closed mesh of a vertical ring wall between paired outer and inner outlines from z0
    /// to z1. The outlines are read index by index, so inner must have at least outer.Count points.
    /// Top and bottom caps are stitched between the pairs, and Side adds the outer and inner walls.
    /// </summary>
    public static CadMeshData Band(
        IReadOnlyList<CadVector2> outer,
        IReadOnlyList<CadVector2> inner,
        double z0,
        double z1)
    {
        var allPoints = new List<(CadVector2 O, CadVector2 I)>();
        for (var i = 0; i < outer.Count; i++)
        {
            var o = new CadVector2(S(outer[i].X), S(outer[i].Y));
            var ii = new CadVector2(S(inner[i].X), S(inner[i].Y));
            // Drops a pair only when both its outer and inner point repeat the previous pair.
            if (allPoints.Count == 0 || !Same(allPoints[^1].O, o) || !Same(allPoints[^1].I, ii))
                allPoints.Add((o, ii));
        }
        // Removes trailing pairs that repeat the first one, so a closed input loop is not doubled.
        while (allPoints.Count > 1 && Same(allPoints[0].O, allPoints[^1].O) &&
               Same(allPoints[0].I, allPoints[^1].I))
            allPoints.RemoveAt(allPoints.Count - 1);
        // Orientation is decided by the outer outline alone; reversing keeps each outer point with
        // its inner point.
        if (SoapDishPolygons.Area(allPoints.Select(p => p.O).ToList()) < 0)
            allPoints.Reverse();
        static CadVector3 P(CadVector2 q, double z) => new(q.X, q.Y, z);
        var k = 0;
        for (var i = 1; i < allPoints.Count; i++)
            if (allPoints[i].O.X < allPoints[k].O.X ||
                allPoints[i].O.X == allPoints[k].O.X && allPoints[i].O.Y < allPoints[k].O.Y)
                k = i;
        var rotated = new List<(CadVector2 O, CadVector2 I)>();
        rotated.AddRange(allPoints.Skip(k));
        rotated.AddRange(allPoints.Take(k));
        allPoints = rotated;
        var n = allPoints.Count;
        z0 = S(z0);
        z1 = S(z1);
        // Throws when fewer than three pairs survive, or when snapped z1 is not above z0; the
        // negated test also rejects NaN heights.
        if (n < 3 || !(z1 > z0)) throw new InvalidDataException("环形带点列或高度范围无效。");
        var vertices = new List<CadMeshVertex>(n * 8);
        var indices = new List<int>(n * 24);
        // Adds a triangle only if the squared length of its normal exceeds 1e-24, that is, if its
        // area is above about 5e-13.
        void Tri(int a, int b, int c)
        {
            var p0 = vertices[a].Position;
            var p1 = vertices[b].Position;
            var p2 = vertices[c].Position;
            var nx = (p1.Y - p0.Y) * (p2.Z - p0.Z) - (p1.Z - p0.Z) * (p2.Y - p0.Y);
            var ny = (p1.Z - p0.Z) * (p2.X - p0.X) - (p1.X - p0.X) * (p2.Z - p0.Z);
            var nz = (p1.X - p0.X) * (p2.Y - p0.Y) - (p1.Y - p0.Y) * (p2.X - p0.X);
            if (nx * nx + ny * ny + nz * nz > 1e-24)
                indices.AddRange([a, b, c]);
        }
        // Top-cap vertices sit at top+2i (outer) and top+2i+1 (inner). The bottom cap uses the
        // same layout from bot, which the index arithmetic below relies on.
        var top = vertices.Count;
        foreach (var (o, ii) in allPoints)
        {
            vertices.Add(new CadMeshVertex(P(o, z1), new CadVector3(0, 0, 1), default));
            vertices.Add(new CadMeshVertex(P(ii, z1), new CadVector3(0, 0, 1), default));
        }
        var bot = vertices.Count;
        foreach (var (o, ii) in allPoints)
        {
            vertices.Add(new CadMeshVertex(P(o, z0), new CadVector3(0, 0, -1), default));
            vertices.Add(new CadMeshVertex(P(ii, z0), new CadVector3(0, 0, -1), default));
        }
        // Each segment i→j forms the quad o0,o1,i1,i0 split into two triangles. The bottom uses
        // the reverse winding so its faces point down. The second triangle is skipped when the two
        // inner points coincide, since it would have no area.
        for (var i = 0; i < n; i++)
        {
            var j = (i + 1) % n;
            var o0 = 2 * i;
            var i0 = 2 * i + 1;
            var o1 = 2 * j;
            var i1 = 2 * j + 1;
            Tri(top + o0, top + o1, top + i1);
            if (!Same(allPoints[i].I, allPoints[j].I)) Tri(top + o0, top + i1, top + i0);
            Tri(bot + o0, bot + i1, bot + o1);
            if (!Same(allPoints[i].I, allPoints[j].I)) Tri(bot + o0, bot + i0, bot + i1);
        }
        // Builds one wall. Each edge normal is the edge tangent turned clockwise (outer) or
        // counterclockwise (inner, facing into the hole); zero-length edges get a zero normal and
        // produce no faces.
        void Side(CadVector2[] ring, bool inward)
        {
            var len = ring.Length;
            var normals = new CadVector2[len];
            for (var i = 0; i < len; i++)
            {
                var e = ring[(i + 1) % len];
                double tx = e.X - ring[i].X;
                double ty = e.Y - ring[i].Y;
                var s = Math.Sqrt(tx * tx + ty * ty);
                normals[i] = s < 1e-12 ? new CadVector2(0, 0) :
                    inward ? new CadVector2(-ty / s, tx / s) : new CadVector2(ty / s, -tx / s);
            }
            var cos30 = Math.Cos(SmoothAngle * Math.PI / 180.0);
            var auto = new (int A, int B)?[len];
            for (var i = 0; i < len; i++)
            {
                // Walks back past zero-length edges to the nearest real previous normal.
                int p = (i - 1 + len) % len;
                while (normals[p].X == 0 && normals[p].Y == 0 && p != i) p = (p - 1 + len) % len;
                var a = normals[p];
                var b = normals[i];
                if (b.X == 0 && b.Y == 0) continue;
                // Vertex i gets one shared pair with the averaged normal only when its two
                // neighbouring edges turn by at most SmoothAngle. For example, normals (1,0) and
                // (0.9,0.436) have dot product 0.9 and are smoothed, while a 90° corner (dot 0)
                // keeps flat normals. The negated test also skips NaN.
                if (!(a.X * b.X + a.Y * b.Y >= cos30)) continue;
                var mx = a.X + b.X;
                var my = a.Y + b.Y;
                var s = Math.Sqrt(mx * mx + my * my);
                var smooth = new CadVector3(mx / s, my / s, 0);
                var i0 = vertices.Count;
                vertices.Add(new CadMeshVertex(P(ring[i], z0), smooth, default));
                vertices.Add(new CadMeshVertex(P(ring[i], z1), smooth, default));
                auto[i] = (i0, i0 + 1);
            }
            for (var i = 0; i < len; i++)
            {
                if (normals[i].X == 0 && normals[i].Y == 0) continue;
                var j = (i + 1) % len;
                var flat = new CadVector3(normals[i].X, normals[i].Y, 0);
                int a0, a1, b0, b1;
                // An edge end reuses the smoothed pair when its vertex has one; otherwise it gets
                // its own pair carrying this edge's flat normal, which gives a hard crease.
                if (auto[i] is { } ai) (a0, a1) = ai;
                else
                {
                    a0 = vertices.Count;
                    vertices.Add(new CadMeshVertex(P(ring[i], z0), flat, default));
                    a1 = vertices.Count;
                    vertices.Add(new CadMeshVertex(P(ring[i], z1), flat, default));
                }
                if (auto[j] is { } aj && (normals[j].X != 0 || normals[j].Y != 0)) (b0, b1) = aj;
                else
                {
                    b0 = vertices.Count;
                    vertices.Add(new CadMeshVertex(P(ring[j], z0), flat, default));
                    b1 = vertices.Count;
                    vertices.Add(new CadMeshVertex(P(ring[j], z1), flat, default));
                }
                // The quad winding is reversed on the inner wall so that both walls face along
                // their computed normals.
                if (inward)
                {
                    Tri(b0, a0, a1);
                    Tri(b0, a1, b1);
                }
                else
                {
                    Tri(a0, b0, b1);
                    Tri(a0, b1, a1);
                }
            }
        }
        Side(allPoints.Select(p => p.O).ToArray(), false);
        Side(allPoints.Select(p => p.I).ToArray(), true);
        return new CadMeshData(vertices.ToArray(), indices.ToArray());
    }

    /// <summary>
    /// Per-axis tolerance of 1e-9 on the already snapped coordinates.
    /// </summary>
    private static bool Same(CadVector2 a, CadVector2 b) =>
        Math.Abs(a.X - b.X) <= 1e-9 && Math.Abs(a.Y - b.Y) <= 1e-9;

    /// <summary>
    /// Builds a flat-shaded mesh from face index lists: each face gets its own vertices carrying
    /// its Newell normal and is fan-triangulated from its first vertex. Enumerable.Average throws
    /// InvalidOperationException when points is empty.
    /// </summary>
    public static CadMeshData Convex(
        IReadOnlyList<CadVector3> points,
        IReadOnlyList<int[]> faces)
    {
        var vertices = new List<CadMeshVertex>();
        var indices = new List<int>();
        double cx = points.Average(p => p.X);
        double cy = points.Average(p => p.Y);
        double cz = points.Average(p => p.Z);
        foreach (var face in faces)
        {
            var polygon = face.Select(i => new CadVector3(
                S(points[i].X),
                S(points[i].Y),
                S(points[i].Z))).ToList();
            // Removes repeated consecutive vertices and then repeated closing vertices after
            // snapping; faces left with under three points, or without a Newell normal, are
            // skipped.
            for (var i = polygon.Count - 1; i > 0; i--)
                if (Dist(polygon[i], polygon[i - 1]) < 1e-9) polygon.RemoveAt(i);
            while (polygon.Count > 1 && Dist(polygon[0], polygon[^1]) < 1e-9) polygon.RemoveAt(polygon.Count - 1);
            if (polygon.Count < 3) continue;
            var direction = SoapDishSolid.Newell(polygon);
            if (direction is not { } n) continue;
            // Flips a face whose normal points toward the average of all points. For example, with
            // that average at the origin, a face at z=1 with normal (0,0,-1) gives a dot product
            // of 1, so it is reversed to face +Z.
            if (n.X * (cx - polygon[0].X) + n.Y * (cy - polygon[0].Y) + n.Z * (cz - polygon[0].Z) > 0)
            {
                polygon.Reverse();
                n = new CadVector3(-n.X, -n.Y, -n.Z);
            }
            var start = vertices.Count;
            foreach (var q in polygon)
                vertices.Add(new CadMeshVertex(q, n, default));
            for (var i = 1; i + 1 < polygon.Count; i++)
                indices.AddRange([start, start + i, start + i + 1]);
        }
        return new CadMeshData(vertices.ToArray(), indices.ToArray());
    }

    private static double Dist(CadVector3 a, CadVector3 b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

    /// <summary>
    /// Passes the outline to HeadphoneStandGeometry.Prism with axis 'z' and range z0..z1.
    /// </summary>
    private static CadMeshData Vertical(IReadOnlyList<CadVector2> polygon,
        double z0, double z1) =>
        HeadphoneStandGeometry.Prism(polygon, 'z', z0, z1);

    /// <summary>
    /// Box cutter for one ring gap, built in the unturned frame and then turned by k. For side 'f',
    /// X spans gap.A..gap.B and Y spans -Hd-e to -Hd+T+e. For example, Hd=40, T=3 and e=1 give Y
    /// from -41 to -36. 'b' and the fallback arm negate the gap interval, and any other side letter
    /// takes the fallback arm.
    /// </summary>
    private static CadMeshData GapCutter(int k, SoapDishRingSpec spec, SoapDishRingGap gap, double z0, double z1)
    {
        var hw = spec.Hw;
        var hd = spec.Hd;
        var t = spec.T;
        var e = CutterRelief;
        var (minX, maxX, minY, maxY) = gap.Side switch
        {
            'f' => (gap.A, gap.B, -hd - e, -hd + t + e),
            'b' => (-gap.B, -gap.A, hd - t - e, hd + e),
            'r' => (hw - t - e, hw + e, gap.A, gap.B),
            _ => (-hw - e, -hw + t + e, -gap.B, -gap.A),
        };
        CadVector2 Q(double x, double y) => Rot(k, new CadVector2(x, y));
        return Vertical(Canonical(new[]
        {
            Q(minX, minY), Q(maxX, minY), Q(maxX, maxY), Q(minX, maxY),
        }), z0, z1);
    }

    /// <summary>
    /// 按角色生成成员的局部网格及其差集切刀：同规格的环带成员合并为一条连续环带，
    /// 其缺口各成一把切刀；其余成员按轴向分别生成凸体、水平棱柱或带孔竖直棱柱。
    /// </summary>
    public static IReadOnlyList<(CadMeshData Local, IReadOnlyList<CadMeshData> Solids)> MemberSolids(
        SoapDishModel model, string role)
    {
        ArgumentNullException.ThrowIfNull(model);
        var results = new List<(CadMeshData Local, IReadOnlyList<CadMeshData> Solids)>();
        var memberParts = model.MemberParts(role).ToList();
        // Holds the parts already placed in a merged ring group, so each ring part is emitted
        // once.
        var consumed = new HashSet<SoapDishPart>();
        foreach (var part in memberParts)
        {
            if (consumed.Contains(part))
                continue;
            if (part.RingSpec is { } spec)
            {
                // The group always contains part itself; it matches on equal Tag and on exact
                // double equality of Hw, Hd, R and T.
                var group = memberParts.Where(q => q.Tag == part.Tag &&
                    q.RingSpec is { } s && s.Hw == spec.Hw && s.Hd == spec.Hd &&
                    s.R == spec.R && s.T == spec.T).ToList();
                foreach (var q in group)
                    consumed.Add(q);
                // The merged band spans from the lowest A0 to the highest A1 in the group.
                var a0 = group.Min(q => q.A0);
                var a1 = group.Max(q => q.A1);
                var (out0, in0) = SoapDishPolygons.RingPairs(
                    spec.Hw, spec.Hd, spec.R, spec.T);
                var merged = Band(
                    out0.Select(q => Rot(model.K, q)).ToList(),
                    in0.Select(q => Rot(model.K, q)).ToList(),
                    a0,
                    a1);
                var gapCutters = new List<(double Key, CadMeshData Mesh)>();
                // Parts with the same height range contribute their gaps only once.
                foreach (var q in group.DistinctBy(q => (q.A0, q.A1)))
                {
                    foreach (var gap in q.RingSpec.Gaps)
                    {
                        // A cutter at the band's top or bottom reaches 1 unit past it, so it cuts
                        // through the end cap. For example, with a0=0, a1=20 and a member spanning
                        // 10..20, the cutter runs from 10 to 21.
                        var cz1 = Math.Abs(q.A1 - a1) < 1e-9 ? a1 + 1 : q.A1;
                        var cz0 = Math.Abs(q.A0 - a0) < 1e-9 ? a0 - 1 : q.A0;
                        var cutter = GapCutter(model.K, q.RingSpec, gap, cz0, cz1);
                        var c = Center(cutter);
                        // Sort key weighting the centre by 1e6, 1e3 and 1; a centre of (2,5,1)
                        // gives 2005001.
                        gapCutters.Add((c.X * 1e6 + c.Y * 1e3 + c.Z, cutter));
                    }
                }
                results.Add((merged, gapCutters.OrderBy(c => c.Key).Select(c => c.Mesh).ToArray()));
                continue;
            }
            consumed.Add(part);
            switch (part.Axis)
            {
                case 'c':
                {
                    // The sloped floor yields two separate results with no cutters; if SlopedFloor
                    // returns null, the part falls through to the plain convex path.
                    if (part.Tag == "floor" && model.Drain &&
                        SlopedFloor(model, role, part) is { } fl)
                    {
                        results.Add((fl.Local, []));
                        results.Add((fl.Solid, []));
                        break;
                    }
                    // Only X and Y are turned by K; Z is kept.
                    var local = part.Convex!.Vertices.Select(v =>
                    {
                        var p = Rot(model.K, new CadVector2(v.X, v.Y));
                        return new CadVector3(p.X, p.Y, v.Z);
                    }).ToList();
                    results.Add((Convex(local, part.Convex.FaceIndices), []));
                    break;
                }
                case 'x':
                {
                    var z0 = part.A0;
                    var z1 = part.A1;
                    var q = part.Outer.ToArray();
                    // Quarter turns are applied by choosing the Prism axis ('x' or 'y'), mirroring
                    // outline X for K 1 and 2, and negating the range for K 2 and 3.
                    var local = model.K switch
                    {
                        0 => HeadphoneStandGeometry.Prism(Canonical(q), 'x', z0, z1),
                        1 => HeadphoneStandGeometry.Prism(Canonical(q.Select(h =>
                            new CadVector2(-h.X, h.Y))), 'y', z0, z1),
                        2 => HeadphoneStandGeometry.Prism(Canonical(q.Select(h =>
                            new CadVector2(-h.X, h.Y))), 'x', -z1, -z0),
                        _ => HeadphoneStandGeometry.Prism(Canonical(q), 'y', -z1, -z0),
                    };
                    results.Add((local, []));
                    break;
                }
                default:
                {
                    var local = Vertical(Canonical(part.Outer.Select(q => Rot(model.K, q))),
                        part.A0, part.A1);
                    // Hole cutters reach 1 unit past each end of the part and are ordered by
                    // centre X, then Y.
                    var cutters = part.Holes.Select(h => Vertical(
                        Canonical(h.Select(q => Rot(model.K, q))), part.A0 - 1, part.A1 + 1))
                        .Select(h => (Center: Center(h), Hole: h))
                        .OrderBy(h => h.Center.X).ThenBy(h => h.Center.Y)
                        .ToArray();
                    results.Add((local, cutters.Select(c => c.Hole).ToArray()));
                    break;
                }
            }
        }
        // 支承件：首个成员保持在前，其余按包围盒中心排序。
        if (role == "soapSupport" && results.Count > 1)
        {
            var merged = new List<(CadMeshData Local, IReadOnlyList<CadMeshData> Solids)> { results[0] };
            // OrderBy is stable, so members with equal centres keep their generation order.
            merged.AddRange(results.Skip(1)
                .Select(r => (R: r, C: Center(r.Local)))
                .OrderBy(x => x.C.X).ThenBy(x => x.C.Y).ThenBy(x => x.C.Z)
                .Select(x => x.R));
            results = merged;
        }
        return results;
    }

    /// <summary>
    /// 漏水托盘的斜底：底面轮廓的竖直棱柱，以及沿墙内环按地面高度函数生成的斜面实体。
    /// 缺少凸体或墙环规格时返回 null。
    /// </summary>
    private static (CadMeshData Local, CadMeshData Solid)? SlopedFloor(
        SoapDishModel model,
        string role,
        SoapDishPart part)
    {
        // Takes the first ring-spec part of the wall tag for this role.
        var wallTag = role == "waterTray" ? "wallLow" : "wall";
        var mask = part.Convex;
        var wall = mask is null ? null : model.MemberParts(role).FirstOrDefault(
            q => q.Tag == wallTag && q.RingSpec is not null)?.RingSpec;
        if (mask is null || wall is null)
            return null;
        var k = model.K;
        // Only the first Length/2 mask points (rounded down) form the prism outline, extruded from
        // 0 to model.Tb.
        var halfSeg = mask.Points.Length / 2;
        var local = Vertical(Canonical(mask.Points.Take(halfSeg).Select(q => Rot(k, new CadVector2(q.X, q.Y)))),
            0, model.Tb);
        // Item2 of RingPairs is the inner ring of the wall.
        var ring = SoapDishPolygons.RingPairs(wall.Hw, wall.Hd, wall.R, wall.T).Item2;
        var hdIn = wall.Hd - wall.T;
        // One height function is the constant Tb - 0.5, and the other is FloorAt of the second
        // coordinate clamped to ±(Hd−T). For example, Hd=40 and T=3 clamp v=50 to 37.
        var solid0 = SoapDishSolid.Slab(ring, (_, _) => model.Tb - 0.5,
            (_, v) => model.FloorAt(Math.Max(-hdIn, Math.Min(v, hdIn))));
        // Points are turned after Slab and then passed to Convex, which orients the faces outward
        // and flat-shades them.
        var solidPoints = solid0.Points.Select(v =>
        {
            var p = Rot(k, new CadVector2(v.X, v.Y));
            return new CadVector3(p.X, p.Y, v.Z);
        }).ToList();
        return (local, Convex(solidPoints, solid0.FaceIndices));
    }

    /// <summary>
    /// Bounding-box centre rounded to six decimals. With no vertices, MaxValue plus MinValue
    /// cancels to 0 on each axis, giving (0,0,0).
    /// </summary>
    private static CadVector3 Center(CadMeshData mesh)
    {
        double minX = double.MaxValue;
        double maxX = double.MinValue;
        double minY = double.MaxValue;
        double maxY = double.MinValue;
        double minZ = double.MaxValue;
        double maxZ = double.MinValue;
        foreach (var v in mesh.Vertices)
        {
            minX = Math.Min(minX, v.Position.X);
            maxX = Math.Max(maxX, v.Position.X);
            minY = Math.Min(minY, v.Position.Y);
            maxY = Math.Max(maxY, v.Position.Y);
            minZ = Math.Min(minZ, v.Position.Z);
            maxZ = Math.Max(maxZ, v.Position.Z);
        }
        return new CadVector3(Math.Round((minX + maxX) / 2, 6),
            Math.Round((minY + maxY) / 2, 6),
            Math.Round((minZ + maxZ) / 2, 6));
    }

    /// <summary>
    /// 成员局部网格的指纹：三角形顶点量化到 1e-3 后取每个三角形的最小循环表示，
    /// 三角形排序后 SHA-256。与索引缓冲及顶点缓存顺序无关。
    /// </summary>
    public static string LocalFingerprint(CadMeshData localMesh)
    {
        ArgumentNullException.ThrowIfNull(localMesh);
        // 量化用 round-half-up(floor(v*1000+0.5))。
        static long Q(double v) => (long)Math.Floor(v * 1000 + 0.5);
        var triangles = new List<string>(localMesh.TriangleIndices.Length / 3);
        var indices = localMesh.TriangleIndices;
        // Any trailing indices that do not fill a triangle are ignored.
        for (var offset = 0; offset + 2 < indices.Length; offset += 3)
        {
            var v = new (long X, long Y, long Z)[3];
            for (var j = 0; j < 3; j++)
            {
                var pos = localMesh.Vertices[indices[offset + j]].Position;
                v[j] = (Q(pos.X), Q(pos.Y), Q(pos.Z));
            }
            // Starts the triangle at its smallest vertex by tuple order (X, then Y, then Z); this
            // keeps the winding, so a reversed triangle hashes differently.
            var rot = 0;
            for (var j = 1; j < 3; j++)
                if (v[j].CompareTo(v[rot]) < 0) rot = j;
            triangles.Add(string.Join(";", Enumerable.Range(0, 3)
                .Select(j => v[(rot + j) % 3])
                .Select(p => $"{p.X},{p.Y},{p.Z}")));
        }
        // Ordinal sorting makes the result independent of triangle order and culture.
        triangles.Sort(StringComparer.Ordinal);
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", triangles)));
        // Lowercase hex of the 32-byte digest, 64 characters.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }
}
