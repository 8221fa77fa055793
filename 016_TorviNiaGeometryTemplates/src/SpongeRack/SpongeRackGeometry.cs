/*
 * Builds triangle meshes for a sponge rack model: prisms extruded from a section, annular bands
 * between paired outer and inner rings, and convex solids given as faces. Input coordinates are
 * snapped to a 1e-7 grid, and rings are made counterclockwise and started at their lowest-X, then
 * lowest-Y vertex, so equal shapes yield the same vertex order. MemberSolids puts the base band
 * from Ring first, then adds meshes part by part, each paired with cutter meshes that reach past
 * the faces they cut. LocalFingerprint hashes a mesh so that triangle order and each triangle's
 * start vertex do not change the result.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SpongeRack;

/// <summary>
/// 海绵架几何生成器：棱柱、环形带、凸多面体，以及底座和各构件的实体网格与切割体。
/// </summary>
public static class SpongeRackGeometry
{
    /// <summary>
    /// Grid step used by S: S(1.23456789) = Math.Round(12345678.9) * 1e-7 = 1.2345679.
    /// </summary>
    public const double Snap = 1e-7;
    /// <summary>
    /// Distance by which cutter meshes reach past the walls and rails they cross, on each side.
    /// </summary>
    public const double CutterRelief = 1.0;
    public const double SmoothAngle = 30.0;

    /// <summary>
    /// Rounds to the nearest multiple of Snap, so coordinates that differ by less than half a step
    /// become equal and exact comparisons such as the start-vertex search work.
    /// </summary>
    private static double S(double v) => Math.Round(v / Snap) * Snap;

    /// <summary>计算已去重闭合截面的规范起点：先剔除共线点，再取最小 X 后最小 Y。</summary>
    public static CadVector2[] Canonical(IEnumerable<CadVector2> polygon)
    {
        // Points are snapped before Clean, so cleaning sees the rounded coordinates.
        var ring = SpongeRackPolygons.Clean(polygon.Select(q => new CadVector2(S(q.X), S(q.Y)))).ToList();
        // A negative signed area means clockwise. Reversing makes the ring counterclockwise, which
        // the cross-product tests below and EarClip expect.
        if (SpongeRackPolygons.Area(ring) < 0) ring.Reverse(); // CCW
        // 剔除共线顶点，至少保留三个点
        var changed = true;
        // Passes repeat until one removes nothing. Removal also stops at three points, so a fully
        // collinear input still returns a triangle-sized ring.
        while (changed && ring.Count > 3)
        {
            changed = false;
            for (var i = 0; i < ring.Count && ring.Count > 3; i++)
            {
                var prev = ring[(i - 1 + ring.Count) % ring.Count];
                var cur = ring[i];
                var next = ring[(i + 1) % ring.Count];
                // This is the cross product of the incoming and outgoing edges. For
                // (0,0),(1,0),(2,0) it is 1*0 - 0*1 = 0, so (1,0) is removed. A vertex where the
                // ring doubles back also gives zero.
                var cross = (cur.X - prev.X) * (next.Y - cur.Y) - (cur.Y - prev.Y) * (next.X - cur.X);
                // Scale is the product of the two edge lengths, so the test compares the sine of
                // the turn angle with 1e-12 whatever the polygon's size. The 1e-12 floor covers
                // zero-length edges, whose vertex is then removed.
                var scale = Math.Max(1e-12, Math.Sqrt(((cur.X - prev.X) * (cur.X - prev.X) + (cur.Y - prev.Y) * (cur.Y - prev.Y))
                    * ((next.X - cur.X) * (next.X - cur.X) + (next.Y - cur.Y) * (next.Y - cur.Y))));
                // After RemoveAt, index i holds the old next vertex, so i-- makes the loop test
                // that vertex again.
                if (Math.Abs(cross) <= 1e-12 * scale) { ring.RemoveAt(i); changed = true; i--; }
            }
        }
        var start = 0;
        // Exact equality is used in the tie-break because all points were snapped.
        for (var i = 1; i < ring.Count; i++)
            if (ring[i].X < ring[start].X || (ring[i].X == ring[start].X && ring[i].Y < ring[start].Y)) start = i;
        var result = new List<CadVector2>();
        // Rotates the ring so that the chosen vertex comes first, keeping the cyclic order.
        result.AddRange(ring.Skip(start));
        result.AddRange(ring.Take(start));
        return result.ToArray();
    }

    /// <summary>计算 prism（棱柱体）。</summary>
    /// <param name="polygon">截面外环点列。</param>
    /// <param name="axis">拉伸轴：x、y 或 z。</param>
    /// <param name="a0">拉伸范围起点坐标。</param>
    /// <param name="a1">拉伸范围终点坐标。</param>
    // 截面要求简单多边形。拉伸轴：x=(a,u,v) y=(u,a,v) z=(u,v,a)
    public static CadMeshData Prism(IReadOnlyList<CadVector2> polygon, char axis, double a0, double a1)
    {
        // The ring is snapped, cleaned and oriented as in Canonical, but collinear points are not
        // removed here. Callers in this file pass Canonical output, except for the circular hole
        // cutters.
        var ring = SpongeRackPolygons.Clean(polygon.Select(q => new CadVector2(S(q.X), S(q.Y)))).ToArray();
        if (SpongeRackPolygons.Area(ring) < 0) Array.Reverse(ring); // 外环逆时针
        var n = ring.Length;
        a0 = S(a0);
        a1 = S(a1);
        // !(a1 > a0) also rejects NaN bounds. A zero or reversed extrusion range throws.
        if (n < 3 || !(a1 > a0)) throw new InvalidDataException("棱柱截面或拉伸范围无效。");
        // Maps section coordinates (u,v) and the axial value a into 3D. Any axis character other
        // than 'x' or 'y' is treated as z.
        CadVector3 P(double u, double v, double a)
        {
            return axis switch
            {
                'x' => new CadVector3(a, u, v),
                'y' => new CadVector3(u, a, v),
                _ => new CadVector3(u, v, a)
            };
        }
        // axis=y 时 (u,v,a)→(u,a,v) 是镜像映射，需翻转法线与三角形绕向
        var flip = axis == 'y';
        // For 'y' the mapping is mirrored, so basis is (0,1,0) negated to (0,-1,0). The cap
        // normals below negate it again, so the top cap at a1 still faces +axis for every axis.
        var basis = P(0, 0, 1);            // 拉伸方向
        if (flip) basis = new CadVector3(-basis.X, -basis.Y, -basis.Z);

        var verts = new List<CadMeshVertex>(n * 6);
        var idx = new List<int>(n * 12);
        // Adds one triangle. On the mirrored y axis the last two indices are swapped, so the
        // winding stays outward.
        void T(int i0, int i1, int i2)      // 镜像时交换后两个顶点以保持外向绕向
        {
            if (flip) { idx.AddRange([i0, i2, i1]); return; }
            idx.AddRange([i0, i1, i2]);
        }

        // The cap is triangulated once. Its indices are reused for both caps by offsetting them
        // with tb and tb0.
        var cap = EarClip(ring);            // 顶/底盖三角化
        // 顶面 a1
        var tb = verts.Count;
        for (var i = 0; i < n; i++)
            verts.Add(new CadMeshVertex(P(ring[i].X, ring[i].Y, a1), flip ? new CadVector3(-basis.X, -basis.Y, -basis.Z) : basis));
        // The top cap keeps the counterclockwise EarClip order, which faces +axis.
        foreach (var (i0, i1, i2) in cap) T(tb + i0, tb + i1, tb + i2);
        // 底 a0（法线 -basis）
        var tb0 = verts.Count;
        for (var i = 0; i < n; i++)
            verts.Add(new CadMeshVertex(P(ring[i].X, ring[i].Y, a0), flip ? basis : new CadVector3(-basis.X, -basis.Y, -basis.Z)));
        // The bottom cap swaps the second and third indices, so it faces -axis.
        foreach (var (i0, i1, i2) in cap) T(tb0 + i0, tb0 + i2, tb0 + i1);
        // 侧面：相邻边法线夹角不超过 30° 的顶点共享平均法线，其余顶点按边使用独立法线。
        var edgeNormals = new CadVector2[n];
        for (var i = 0; i < n; i++)
        {
            var a = ring[i];
            var b = ring[(i + 1) % n];
            var e1 = b.X - a.X;
            var e2 = b.Y - a.Y;
            var len = Math.Sqrt(e1 * e1 + e2 * e2);
            edgeNormals[i] = len < 1e-12 ? new CadVector2() : new CadVector2(e2 / len, -e1 / len);
        }
        var curvedThreshold = Math.Cos(Math.PI / 6); // cos(30°)
        // Holds the shared bottom and top vertex indices for each ring vertex whose side is
        // smooth. It is null where the vertex keeps one hard vertex pair per edge.
        var edgeVertices = new (int Bottom, int Top)?[n];
        for (var i = 0; i < n; i++)
        {
            var a = edgeNormals[(i - 1 + n) % n];
            var b = edgeNormals[i];
            // A dot product below cos 30° means the edge normals turn more than 30°, so the vertex
            // stays hard. A square corner gives dot 0 and stays hard. A neighbouring zero-length
            // edge also gives 0.
            if (a.X * b.X + a.Y * b.Y < curvedThreshold) continue;
            var unnormalizedX = a.X + b.X;
            var unnormalizedY = a.Y + b.Y;
            var len = Math.Sqrt(unnormalizedX * unnormalizedX + unnormalizedY * unnormalizedY);
            // The two unit normals are averaged and renormalized. Their sum cannot be zero here,
            // because the dot product is at least cos 30°.
            var normal = P(unnormalizedX / len, unnormalizedY / len, 0);
            var bottom = verts.Count;
            verts.Add(new CadMeshVertex(P(ring[i].X, ring[i].Y, a0), normal));
            verts.Add(new CadMeshVertex(P(ring[i].X, ring[i].Y, a1), normal));
            edgeVertices[i] = (bottom, bottom + 1);
        }

        for (var i = 0; i < n; i++)
        {
            var j = (i + 1) % n;
            if (edgeNormals[i].X == 0 && edgeNormals[i].Y == 0) continue;
            var segmentNormal = P(edgeNormals[i].X, edgeNormals[i].Y, 0);
            int i0, i1, j0, j1;
            // A smooth vertex reuses its shared pair. Otherwise the edge gets its own pair with
            // the flat edge normal, which makes the crease.
            if (edgeVertices[i] is var first && first.HasValue)
            {
                (i0, i1) = first.Value;
            }
            else
            {
                i0 = verts.Count;
                verts.Add(new CadMeshVertex(P(ring[i].X, ring[i].Y, a0), segmentNormal));
                i1 = verts.Count;
                verts.Add(new CadMeshVertex(P(ring[i].X, ring[i].Y, a1), segmentNormal));
            }

            if (edgeVertices[j] is var second && second.HasValue)
            {
                (j0, j1) = second.Value;
            }
            else
            {
                j0 = verts.Count;
                verts.Add(new CadMeshVertex(P(ring[j].X, ring[j].Y, a0), segmentNormal));
                j1 = verts.Count;
                verts.Add(new CadMeshVertex(P(ring[j].X, ring[j].Y, a1), segmentNormal));
            }
            // Each side quad is split into (bottom i, bottom j, top j) and (bottom i, top j, top
            // i). Both are counterclockwise when seen from outside.
            T(i0, j0, j1);
            T(i0, j1, i1);
        }
        return new CadMeshData(verts.ToArray(), idx.ToArray());
    }


    /// <summary>用耳切法把简单多边形三角化。</summary>
    /// <param name="ring">逆时针排列的截面顶点。</param>
    public static List<(int, int, int)> EarClip(IReadOnlyList<CadVector2> ring)
    {
        // 耳切(ear clipping)：对简单多边形（含凹角）三角化。返回顶点索引三元组，CCW 方向
        double Cross(CadVector2 a, CadVector2 b, CadVector2 c) =>
            (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        // True when p is strictly inside triangle abc, or lies strictly inside the segment c–a,
        // the diagonal the ear cut would create. Points on edges a–b and b–c, which are polygon
        // edges, do not block the ear.
        bool Inside(CadVector2 p, CadVector2 a, CadVector2 b, CadVector2 c)
        {
            var d1 = Cross(a, b, p);
            var d2 = Cross(b, c, p);
            var d3 = Cross(c, a, p);
            if (d1 > 1e-12 && d2 > 1e-12 && d3 > 1e-12) return true;
            if (Math.Abs(d3) > 1e-12 || d1 < -1e-12 || d2 < -1e-12) return false;
            var denom = (a.X - c.X) * (a.X - c.X) + (a.Y - c.Y) * (a.Y - c.Y);
            // u is the projection of p onto c->a, as a fraction of that segment's length. It is
            // only read when p is already on that line.
            var u = ((p.X - c.X) * (a.X - c.X) + (p.Y - c.Y) * (a.Y - c.Y)) / denom;
            return u > 1e-12 && u < 1 - 1e-12;
        }
        // Indices of ring vertices not yet cut off. Triangles refer to positions in the input
        // ring.
        var list = Enumerable.Range(0, ring.Count).ToList();
        var tris = new List<(int, int, int)>(ring.Count);
        // Caps the number of passes at n² + 10, so the loop ends even when degenerate input keeps
        // producing cuts.
        var guard = ring.Count * ring.Count + 10;
        while (list.Count > 3 && guard-- > 0)
        {
            bool cut = false;
            for (var i = 0; i < list.Count; i++)
            {
                var ia = list[(i - 1 + list.Count) % list.Count];
                var ib = list[i];
                var ic = list[(i + 1) % list.Count];
                var a = ring[ia];
                var b = ring[ib];
                var c = ring[ic];
                // Needs a counterclockwise ring. A non-positive cross product marks a reflex or
                // straight vertex, which cannot be an ear tip.
                if (Cross(a, b, c) <= 1e-12) continue; // 凹角或共线不能作耳
                var interior = false;
                foreach (var k in list)
                {
                    if (k == ia || k == ib || k == ic) continue;
                    // Any other remaining vertex inside the candidate triangle, or on its new
                    // diagonal, rejects this ear.
                    if (Inside(ring[k], a, b, c)) { interior = true; break; }
                }
                if (interior) continue;
                tris.Add((ia, ib, ic));
                // The ear tip is removed and the scan starts again from the beginning of the
                // shortened list.
                list.RemoveAt(i);
                cut = true; break;
            }
            // When no convex ear exists, the first collinear vertex is cut off as a zero-area
            // triangle. If there is none, the polygon cannot be clipped and an exception is
            // thrown.
            if (!cut)
            {
                // 无耳（几何退化）：保底切掉第一个共线顶点
                var best = -1;
                for (var i = 0; i < list.Count; i++)
                {
                    var a = ring[list[(i - 1 + list.Count) % list.Count]];
                    var b = ring[list[i]];
                    var c = ring[list[(i + 1) % list.Count]];
                    if (Math.Abs(Cross(a, b, c)) <= 1e-12) { best = i; break; }
                }
                if (best < 0)
                    throw new InvalidDataException("截面不是简单多边形，无法三角化。");
                var i0 = list[(best - 1 + list.Count) % list.Count];
                var i1 = list[best];
                var i2 = list[(best + 1) % list.Count];
                tris.Add((i0, i1, i2));
                list.RemoveAt(best);
            }
        }
        // The last three indices become a triangle only if they are not clockwise. A collinear
        // final triple is still added.
        if (list.Count == 3 && Cross(ring[list[0]], ring[list[1]], ring[list[2]]) > -1e-12)
            tris.Add((list[0], list[1], list[2]));
        return tris;
    }


    /// <summary>构建环形带：外环与内环逐点对应，在 z0..z1 之间拉伸。</summary>
    public static CadMeshData Band(IReadOnlyList<CadVector2> outer, IReadOnlyList<CadVector2> inner, double z0, double z1)
    {
        // 环形带：outer 外环、inner 内环逐点对应（允许连续重复点）
        var pts = new List<(CadVector2 O, CadVector2 I)>();
        // The loop runs over outer.Count and reads inner at the same index, so inner needs at
        // least that many points. Pairs stay aligned by index.
        for (var i = 0; i < outer.Count; i++)
        {
            var o = new CadVector2(S(outer[i].X), S(outer[i].Y));
            var q = new CadVector2(S(inner[i].X), S(inner[i].Y));
            // A pair is dropped only when both its outer and inner points repeat the previous
            // pair. A repeated inner point alone is kept.
            if (pts.Count > 0 && (Same(pts[^1].O, o) && Same(pts[^1].I, q))) continue;
            pts.Add((o, q));
        }
        // 去掉与首点重复的尾点；外环顺时针时整体反转
        while (pts.Count > 1 && Same(pts[0].O, pts[^1].O) && Same(pts[0].I, pts[^1].I)) pts.RemoveAt(pts.Count - 1);
        // Orientation is decided by the outer ring alone. Reversing the whole pair list keeps each
        // outer point matched with its inner partner.
        if (SpongeRackPolygons.Area(pts.Select(p => p.O).ToList()) < 0) pts.Reverse();
        CadVector3 P(CadVector2 p, double z) => new(p.X, p.Y, z);

        // 规范化起点：最小 X（再最小 Y）
        var start = 0;
        // The start pair is chosen by the outer point's X, then Y, as in Canonical.
        for (var i = 1; i < pts.Count; i++)
            if (pts[i].O.X < pts[start].O.X || (pts[i].O.X == pts[start].O.X && pts[i].O.Y < pts[start].O.Y)) start = i;
        var rolled = new List<(CadVector2 O, CadVector2 I)>();
        rolled.AddRange(pts.Skip(start));
        rolled.AddRange(pts.Take(start));
        pts = rolled;
        var n = pts.Count;
        z0 = S(z0);
        z1 = S(z1);
        // Checked after duplicates are removed, so a ring that collapses to fewer than three pairs
        // throws.
        if (n < 3 || !(z1 > z0)) throw new InvalidDataException("环形带点列或高度范围无效。");
        var verts = new List<CadMeshVertex>(n * 8);
        var idx = new List<int>(n * 24);
        // 退化三角形没有确定朝向，不输出
        void Tri(int a, int b, int c)
        {
            // Computes the face normal as the cross product of the edges from pa. Triangles whose
            // squared normal length is 1e-24 or less, or NaN, are not emitted.
            var pa = verts[a].Position;
            var pb = verts[b].Position;
            var pc = verts[c].Position;
            var nx = (pb.Y - pa.Y) * (pc.Z - pa.Z) - (pb.Z - pa.Z) * (pc.Y - pa.Y);
            var ny = (pb.Z - pa.Z) * (pc.X - pa.X) - (pb.X - pa.X) * (pc.Z - pa.Z);
            var nz = (pb.X - pa.X) * (pc.Y - pa.Y) - (pb.Y - pa.Y) * (pc.X - pa.X);
            if (!(nx * nx + ny * ny + nz * nz > 1e-24)) return;
            idx.AddRange([a, b, c]);
        }

        // The top vertices come in pairs: outer at offset 2k and inner at 2k+1. The bottom copies
        // start at ia in the same layout.
        var oa = verts.Count;
        foreach (var (O, I) in pts)
        {
            verts.Add(new CadMeshVertex(P(O, z1), new CadVector3(0, 0, 1)));
            verts.Add(new CadMeshVertex(P(I, z1), new CadVector3(0, 0, 1)));
        }
        var ia = verts.Count;
        foreach (var (O, I) in pts)
        {
            verts.Add(new CadMeshVertex(P(O, z0), new CadVector3(0, 0, -1)));
            verts.Add(new CadMeshVertex(P(I, z0), new CadVector3(0, 0, -1)));
        }
        // Each step joins pair k to pair k+1, with wraparound, using one or two triangles per cap.
        for (var k = 0; k < n; k++)
        {
            var k1 = (k + 1) % n;
            var o0 = 2 * k;        // O0
            var i0 = 2 * k + 1;    // I0
            var o1 = 2 * k1;       // O1
            var i1 = 2 * k1 + 1;   // I1
            // 顶面 z1（法线 +z）：(O0,O1,I1) + (O0,I1,I0)
            Tri(oa + o0, oa + o1, oa + i1);
            // When the two inner points coincide, the second triangle would have zero area, so
            // only the first is made.
            if (!Same(pts[k].I, pts[k1].I)) Tri(oa + o0, oa + i1, oa + i0);
            // 底面 z0（法线 -z）：(O0,I1,O1) + (O0,I0,I1)，内环点重合时只留第一片
            Tri(ia + o0, ia + i1, ia + o1);
            if (!Same(pts[k].I, pts[k1].I)) Tri(ia + o0, ia + i0, ia + i1);
        }
        // 外侧壁（法线朝外）
        Side(pts.Select(p => p.Item1).ToArray(), false);
        // 内侧壁（反向）
        Side(pts.Select(p => p.Item2).ToArray(), true);
        // Side is a local function, declared after this return, that is called above to add both
        // walls before returning.
        return new CadMeshData(verts.ToArray(), idx.ToArray());

        // Builds one side wall for a ring. It uses the 30° smoothing rule from Prism, but skips
        // zero-length edges when it looks for the previous edge.
        void Side(CadVector2[] ring, bool inward)
        {
            var curvedThreshold = Math.Cos(Math.PI / 6);
            var count = ring.Length;
            var edgeNormals = new CadVector2[count];
            for (var i = 0; i < count; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % count];
                var dx = b.X - a.X;
                var dy = b.Y - a.Y;
                var len = Math.Sqrt(dx * dx + dy * dy);
                // Outward walls use (dy,-dx) and the inner wall uses (-dy,dx), so the inner wall's
                // normals point into the hole, away from the band material.
                edgeNormals[i] = len < 1e-12 ? new() : inward ? new(-dy / len, dx / len) : new(dy / len, -dx / len);
            }
            var geo = new (int Low, int High)?[count];
            for (var i = 0; i < count; i++)
            {
                // 向前跳过零长边，找到上一条有效边
                var back = (i - 1 + count) % count;
                // Walks back past zero-length edges to the last real edge. It stops at i if every
                // other edge is zero-length.
                while (edgeNormals[back].X == 0 && edgeNormals[back].Y == 0 && back != i)
                    back = (back - 1 + count) % count;
                var backward = edgeNormals[back];
                var current = edgeNormals[i];
                if (current.X == 0 && current.Y == 0) continue;
                if (backward.X * current.X + backward.Y * current.Y < curvedThreshold) continue;
                var x = backward.X + current.X;
                var y = backward.Y + current.Y;
                var len = Math.Sqrt(x * x + y * y);
                var normal = new CadVector3(x / len, y / len, 0);
                var low = verts.Count;
                verts.Add(new CadMeshVertex(P(ring[i], z0), normal));
                verts.Add(new CadMeshVertex(P(ring[i], z1), normal));
                geo[i] = (low, low + 1);
            }
            for (var i = 0; i < count; i++)
            {
                if (edgeNormals[i].X == 0 && edgeNormals[i].Y == 0) continue;
                var next = (i + 1) % count;
                var normal = new CadVector3(edgeNormals[i].X, edgeNormals[i].Y, 0);
                int low0, high0, low1, high1;
                // A non-null entry gives the vertex's shared smooth pair.
                if (geo[i] is (var l0, var h0))
                {
                    low0 = l0;
                    high0 = h0;
                }
                else
                {
                    low0 = verts.Count;
                    verts.Add(new CadMeshVertex(P(ring[i], z0), normal));
                    high0 = verts.Count;
                    verts.Add(new CadMeshVertex(P(ring[i], z1), normal));
                }
                // Reuses the next vertex's shared pair only if that vertex's own edge is non-zero.
                if (geo[next] is (var l1, var h1) && (edgeNormals[next].X != 0 || edgeNormals[next].Y != 0))
                {
                    low1 = l1;
                    high1 = h1;
                }
                else
                {
                    low1 = verts.Count;
                    verts.Add(new CadMeshVertex(P(ring[next], z0), normal));
                    high1 = verts.Count;
                    verts.Add(new CadMeshVertex(P(ring[next], z1), normal));
                }
                // The inner wall uses the opposite winding, matching its reversed normals.
                if (inward)
                {
                    Tri(low1, low0, high0);
                    Tri(low1, high0, high1);
                }
                else
                {
                    Tri(low0, low1, high1);
                    Tri(low0, high1, high0);
                }
            }
        }
    }

    /// <summary>
    /// Points match when each coordinate differs by at most 1e-9.
    /// </summary>
    private static bool Same(CadVector2 a, CadVector2 b) => Math.Abs(a.X - b.X) <= 1e-9 && Math.Abs(a.Y - b.Y) <= 1e-9;


    /// <summary>把凸多面体的顶点与面转为网格数据。</summary>
    /// <param name="points">顶点坐标。</param>
    /// <param name="faces">各面的顶点索引环。</param>
    // 凸多面体：每个面去掉重复点，按点集中心把法线翻到外向，再扇形三角化
    public static CadMeshData Convex(IReadOnlyList<CadVector3> points, IReadOnlyList<int[]> faces)
    {
        var verts = new List<CadMeshVertex>();
        var idx = new List<int>();
        // The average of all given points, including any that no face uses, serves as an interior
        // reference point. This only holds when the solid is convex.
        var hull = new CadVector3(points.Average(p => p.X), points.Average(p => p.Y), points.Average(p => p.Z));
        foreach (var f in faces)
        {
            var ring = f.Select(i => new CadVector3(S(points[i].X), S(points[i].Y), S(points[i].Z))).ToList();
            // Consecutive duplicate points are removed from the end backward, so indices not yet
            // visited stay valid. The next line removes tail points equal to the first.
            for (var i = ring.Count - 1; i > 0; i--) if (Dist(ring[i], ring[i - 1]) < 1e-9) ring.RemoveAt(i);
            while (ring.Count > 1 && Dist(ring[0], ring[^1]) < 1e-9) ring.RemoveAt(ring.Count - 1);
            // Faces with fewer than three distinct points are skipped, as are faces for which
            // Newell returns no normal.
            if (ring.Count < 3) continue;
            var nn = SpongeRackSolid.Newell(ring);
            if (nn is not { } n) continue;
            // A positive dot product with the vector toward the center means the normal points
            // inward. Both the ring and the normal are then reversed.
            if (n.X * (hull.X - ring[0].X) + n.Y * (hull.Y - ring[0].Y) + n.Z * (hull.Z - ring[0].Z) > 0)
            { ring.Reverse(); n = new CadVector3(-n.X, -n.Y, -n.Z); } // 翻外向
            var b = verts.Count;
            // Each face gets its own vertices carrying the flat face normal, so edges between
            // faces stay sharp.
            foreach (var x in ring) verts.Add(new CadMeshVertex(x, n));
            // Fan triangulation from the first point. A four-point face gives (b,b+1,b+2) and
            // (b,b+2,b+3).
            for (var k = 1; k + 1 < ring.Count; k++) idx.AddRange([b, b + k, b + k + 1]);
        }
        return new CadMeshData(verts.ToArray(), idx.ToArray());
    }


    /// <summary>将调用方传入的 solid 计算为 Mesh 数据。</summary>
    public static CadMeshData Convex(SpongeRackSolid solid) =>
        Convex(solid?.Points ?? throw new ArgumentNullException(nameof(solid)), solid.FaceIndices);

    private static double Dist(CadVector3 a, CadVector3 b) => Math.Sqrt(
        (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

    /// <summary>矩形轮廓。</summary>
    private static CadVector2[] Rect(double x0, double x1, double y0, double y1) =>
        new[] { new CadVector2(x0, y0), new CadVector2(x1, y0), new CadVector2(x1, y1), new CadVector2(x0, y1) };
    /// <summary>把截面沿 z 拉伸。</summary>
    private static CadMeshData Vertical(IReadOnlyList<CadVector2> polygon, double z0, double z1) =>
        Prism(Canonical(polygon), 'z', z0, z1);

    /// <summary>生成底座与各构件的实体网格，每项附带其开孔切割体。</summary>
    public static IReadOnlyList<(CadMeshData Mesh, IReadOnlyList<CadMeshData> Holes)> MemberSolids(SpongeRackModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // The base band and its cutters always come first, followed by one or more entries for
        // each part.
        var result = new List<(CadMeshData Mesh, IReadOnlyList<CadMeshData> Holes)> { Ring(model) };
        foreach (var part in model.Parts)
        {
            switch (part.Tag)
            {
                // 板件：沿 Y 拉伸，按孔位生成圆孔切割体
                case "plate":
                    {
                        var mesh = Prism(Canonical(part.Outer), 'y', part.A0, part.A1);
                        var holes = model.Holes;
                        // The cutters are 24-segment circles extruded along Y, reaching 1 unit
                        // past A0 and A1, so they pass fully through the plate.
                        var holeMeshes = holes.Xs.Select(x => Prism(SpongeRackPolygons.Circle(x, holes.Z, holes.Diameter / 2, 24), 'y', part.A0 - 1, part.A1 + 1)).ToArray();
                        result.Add((mesh, holeMeshes));
                        break;
                    }
                // 排水盘：圆角外框 + 按排水面高度取顶的内腔体
                case "drain":
                    {
                        // A drain part adds two entries: the rounded outer tray up to height Tb,
                        // and a convex slab over a rounded rectangle that is inset by Tw and then
                        // widened by 0.5.
                        var rr = SpongeRackPolygons.RoundedRectangle(model.Hw, model.Db / 2, model.R, 0, model.Yc);
                        result.Add((Vertical(rr, 0, model.Tb), Array.Empty<CadMeshData>()));
                        var inset = 0.5;
                        var keep = SpongeRackPolygons.RoundedRectangle(model.Hw - model.Tw + inset, model.Db / 2 - model.Tw + inset, model.Ri + inset, 0, model.Yc);
                        SpongeRackSolid body = SpongeRackSolid.Slab(keep, (_, _) => model.Tb - inset, (_, y) => model.DrainAt(y));
                        result.Add((Convex(body), Array.Empty<CadMeshData>()));
                        break;
                    }
                // 底板：沿 z 拉伸，开孔切割体按中心 X、Y 排序
                case "floor":
                    {
                        // The hole cutters are sorted by the X and then Y of their bounding-box
                        // centers, so their order follows position, not input order.
                        var mesh = Vertical(part.Outer, part.A0, part.A1);
                        var holeMeshes = part.Holes
                            .Select(h => Vertical(h, part.A0 - 1, part.A1 + 1))
                            .Select(h => (Pos: Center(h), Mesh: h))
                            .OrderBy(h => h.Pos.X)
                            .ThenBy(h => h.Pos.Y)
                            .Select(h => h.Mesh)
                            .ToArray();
                        result.Add((mesh, holeMeshes));
                        break;
                    }
                // Wall parts add no entry.
                case "wall":
                    break;
                default:
                    {
                        // Axis 'c' marks a part built from its convex solid. Any other axis is
                        // passed to Prism.
                        if (part.Axis == 'c')
                        {
                            result.Add((Convex(part.Convex), Array.Empty<CadMeshData>()));
                            break;
                        }
                        result.Add((Prism(Canonical(part.Outer), part.Axis, part.A0, part.A1), Array.Empty<CadMeshData>()));
                        break;
                    }
            }
        }
        return result;
    }


    /// <summary>构建底座环形带及其切割体。</summary>
    private static (CadMeshData Mesh, IReadOnlyList<CadMeshData> Holes) Ring(SpongeRackModel m)
    {
        // Only style "S01" adds the extra front slab and the outlet cutter.
        var subset = m.Style == "S01";
        var rod = m.Db / 2;
        var yCut = m.Yc;
        double hw = m.Hw, hd = m.Hd;
        var (outer, inner) = SpongeRackPolygons.RingPairs(hw, rod, m.R, m.Tw, yCut);
        var zTop = Math.Max(m.ZRail, m.ZBackRail);
        // The cut height sits 10 units above the higher rail, plus the height difference between
        // the rails.
        var zCut = zTop + 10 + Math.Abs(m.ZBackRail - m.ZRail);
        // The band rises to 1 unit above the higher rail, so the rail slabs cut through its top.
        var mesh = Band(outer, inner, 0, zTop + 1);
        var x0 = -hw - CutterRelief;
        var x1 = hw + CutterRelief;
        var y0 = yCut - rod - CutterRelief;
        var y1 = yCut + rod + CutterRelief;
        // 导轨高度沿 Y 在前后导轨之间线性过渡
        double RailAt(double y) => m.ZRail + (y + hd) / m.D * (m.ZBackRail - m.ZRail);
        // For S01 the rail slab starts at the back edge -hd, not at the cut band around Yc.
        var ySlab = subset ? -hd - CutterRelief : y0;
        var slabs = new List<CadMeshData>();
        slabs.Add(Convex(SpongeRackSolid.Slab(Rect(x0, x1, ySlab, y1), (_, y) => RailAt(y), (_, _) => zCut)));
        if (subset)
        {
            // For S01 a box from ZRailBottom up to zCut also covers y0 to -hd.
            slabs.Add(Vertical(Rect(x0, x1, y0, -hd), m.ZRailBottom, zCut));
        }
        // 侧窗：左右两侧墙各一块切割体，底为窗台高度，顶随顶面减去窗框
        var win = m.Window;
        if (win is not null)
        {
            foreach (var sx in new[] { -1, 1 })
            {
                // For sx = 1 the cutter spans hw - Tw - relief to hw + relief, covering the right
                // wall's thickness with relief on both sides. sx = -1 gives the mirror range on
                // the left.
                var xL = sx > 0 ? hw - m.Tw - CutterRelief : -hw - CutterRelief;
                var xR = sx > 0 ? hw + CutterRelief : -hw + m.Tw + CutterRelief;
                slabs.Add(Convex(SpongeRackSolid.Slab(Rect(xL, xR, win.Y0, win.Y1), (_, _) => win.Zw0, (_, y) => m.TopAt(y) - m.WindowFrame)));
            }
        }
        // 出风口：穿透前墙的矩形切割体
        if (subset)
        {
            var o = m.Outlet;
            if (o is not null)
                slabs.Add(Vertical(Rect(o.UL, o.UR, m.YFront - CutterRelief, m.YFront + m.Tw + CutterRelief), -CutterRelief, zCut));
        }
        return (mesh, slabs);
    }

    /// <summary>计算包络中心。</summary>
    private static CadVector3 Center(CadMeshData mesh)
    {
        var xmin = double.MaxValue;
        var xmax = double.MinValue;
        var ymin = double.MaxValue;
        var ymax = double.MinValue;
        var zmin = double.MaxValue;
        var zmax = double.MinValue;
        foreach (var v in mesh.Vertices)
        {
            xmin = System.Math.Min(xmin, v.Position.X);
            xmax = System.Math.Max(xmax, v.Position.X);
            ymin = System.Math.Min(ymin, v.Position.Y);
            ymax = System.Math.Max(ymax, v.Position.Y);
            zmin = System.Math.Min(zmin, v.Position.Z);
            zmax = System.Math.Max(zmax, v.Position.Z);
        }
        return new CadVector3(
            System.Math.Round((xmin + xmax) / 2, 6),
            System.Math.Round((ymin + ymax) / 2, 6),
            System.Math.Round((zmin + zmax) / 2, 6));
    }


    /// <summary>网格指纹：顶点按 0.001 量化，逐三角形轮转到最小起点后排序拼接，取 SHA256，与三角形顺序无关。</summary>
    public static string LocalFingerprint(CadMeshData localMesh)
    {
        ArgumentNullException.ThrowIfNull(localMesh);
        // Rounds to the nearest thousandth, with halves rounded up: 1.2345 gives Math.Floor(1234.5
        // + 0.5) = 1235.
        long Q(double v) => (long)System.Math.Floor(v * 1000 + 0.5);
        var tris = new List<string>(localMesh.TriangleIndices.Length / 3);
        var idx = localMesh.TriangleIndices;
        // Leftover indices that do not fill a whole triangle are ignored.
        for (var i = 0; i + 2 < idx.Length; i += 3)
        {
            var pts = new[]
            {
                (Q(localMesh.Vertices[idx[i]].Position.X), Q(localMesh.Vertices[idx[i]].Position.Y), Q(localMesh.Vertices[idx[i]].Position.Z)),
                (Q(localMesh.Vertices[idx[i + 1]].Position.X), Q(localMesh.Vertices[idx[i + 1]].Position.Y), Q(localMesh.Vertices[idx[i + 1]].Position.Z)),
                (Q(localMesh.Vertices[idx[i + 2]].Position.X), Q(localMesh.Vertices[idx[i + 2]].Position.Y), Q(localMesh.Vertices[idx[i + 2]].Position.Z))
            };
            // 三角形顶点轮转到最小起点，消除起点差异
            var best = 0;
            for (var k = 1; k < 3; k++)
            {
                // Tuples compare component by component, so the start is the point with the
                // smallest quantized X, then Y, then Z.
                if (pts[k].CompareTo(pts[best]) < 0) best = k;
            }
            // Rotation, rather than sorting, keeps the winding, so a triangle with reversed
            // orientation yields a different string.
            tris.Add(string.Join(";", Enumerable.Range(0, 3).Select(j => pts[(best + j) % 3]).Select(p => $"{p.Item1},{p.Item2},{p.Item3}")));
        }
        // Ordinal sorting removes any dependence on triangle order before hashing.
        tris.Sort(StringComparer.Ordinal);
        // Returns the SHA-256 of the UTF-8 joined string as lowercase hex.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", tris)))).ToLowerInvariant();
    }
}
