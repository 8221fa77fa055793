/*
 * Builds triangle meshes for the rack's parts without a CAD kernel. Every outline and height is
 * first snapped to the Snap grid, then oriented and started at its leftmost-lowest point. Prism
 * extrudes one simple polygon and closes it with ear-clipped caps, while Band extrudes a strip
 * between paired outer and inner point lists. Both choose side-wall normals with the same rule: a
 * corner within SmoothAngle shares one vertex pair with an averaged normal, and a sharper corner
 * gets a separate pair for each wall. MemberSolids turns each model part of one role into a target
 * mesh plus cutter meshes and appends ContactBridges blocks. LocalFingerprint hashes a mesh in a
 * way that does not depend on triangle order.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.ToothbrushRack;

/// <summary>
/// 不依赖 Open CASCADE 的棱柱式毛刷架网格生成与确定性网格指纹。
/// 所有截面先量化并规范为逆时针简单多边形；侧壁由共面环带完整三角化。
/// </summary>
public static class ToothbrushRackGeometry
{
    /// <summary>
    /// Grid step for every coordinate and height. S below rounds to the nearest multiple, so
    /// 0.12345678 becomes 0.1234568.
    /// </summary>
    public const double Snap = 1e-7;
    public const double CutterRelief = 1;
    /// <summary>
    /// Angle in degrees, used by Prism and Band. Its cosine (about 0.866) is the dot-product
    /// threshold for sharing side-wall vertices.
    /// </summary>
    public const double SmoothAngle = 30;

    /// <summary>
    /// Math.Round rounds exact halves to even, so values that snap the same way always produce
    /// bit-equal coordinates.
    /// </summary>
    static double S(double v) => Math.Round(v / Snap) * Snap;

    /// <summary>量化 + 去重 + 去重复终点 + 去共线 + 起点规范化（最左最下为首，CCW）。</summary>
    public static CadVector2[] Canonical(IEnumerable<CadVector2> polygon)
    {
        // Snapping happens before Clean, so points that differ only below the grid are already
        // equal when it runs.
        var pts = ToothbrushRackPolygons.Clean(polygon.Select(q => new CadVector2(S(q.X), S(q.Y)))).ToList();
        if (ToothbrushRackPolygons.Area(pts) < 0) pts.Reverse(); // CCW：外壁外向法线
        // 共线中点合并
        bool changed = true;
        // Passes repeat until one pass removes nothing. The loop stops at three points, so the
        // result is always still a polygon.
        while (changed && pts.Count > 3)
        {
            changed = false;
            for (var i = 0; i < pts.Count && pts.Count > 3; i++)
            {
                var a = pts[(i - 1 + pts.Count) % pts.Count];
                var b = pts[i];
                var c = pts[(i + 1) % pts.Count];
                // 2D cross product of edges a→b and b→c. It is zero when b lies on a straight run,
                // for example a=(0,0), b=(1,0), c=(2,0).
                var cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
                // Dividing by the product of the two edge lengths makes the test a bound on the
                // sine of the turn angle, independent of size. The 1e-12 floor means a vertex
                // between two zero-length edges is also removed.
                var scale = Math.Max(1e-12, Math.Sqrt(
                    ((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y))
                    * ((c.X - b.X) * (c.X - b.X) + (c.Y - b.Y) * (c.Y - b.Y))));
                if (Math.Abs(cross) <= 1e-12 * scale)
                {
                    // Decrementing i rechecks the vertex that moved into this index, because its
                    // neighbour has changed.
                    pts.RemoveAt(i); changed = true; i--;
                }
            }
        }
        // 从最左最下开始，保持 CCW
        var start = 0;
        for (var i = 1; i < pts.Count; i++)
            if (pts[i].X < pts[start].X || (pts[i].X == pts[start].X && pts[i].Y < pts[start].Y)) start = i;
        var canon = new List<CadVector2>();
        // Rotating the list keeps its cyclic order: with 5 points and start=2 the order becomes
        // 2,3,4,0,1.
        canon.AddRange(pts.Skip(start));
        canon.AddRange(pts.Take(start));
        return [.. canon];
    }

    /// <summary>直立棱柱：以 <paramref name="polygon"/> 为截面、Z=z0 到 z1；顶/底端盖 + 侧壁。</summary>
    public static CadMeshData Prism(IReadOnlyList<CadVector2> polygon, double z0, double z1)
    {
        // Unlike Canonical, this does not remove collinear vertices. EarClip and the zero-normal
        // checks below have to cope with them.
        var poly = ToothbrushRackPolygons.Clean(polygon.Select(q => new CadVector2(S(q.X), S(q.Y)))).ToArray();
        if (ToothbrushRackPolygons.Area(poly) < 0) Array.Reverse(poly);
        var np = poly.Length;
        z0 = S(z0);
        z1 = S(z1);
        // The height check runs on snapped values, so z0=1 and z1=1+4e-8 collapse to the same
        // value and throw.
        if (np < 3 || z1 <= z0) throw new InvalidDataException("棱柱截面或拉伸范围无效。");

        var vertices = new List<CadMeshVertex>(np * 6);
        var indices = new List<int>(np * 12);

        // 顶/底端盖：简单多边形 ear-clipping（保证任意凹形截面也能无自交闭合）
        var tris = EarClip(poly);
        var top = vertices.Count;
        for (var i = 0; i < np; i++) vertices.Add(new CadMeshVertex(new CadVector3(poly[i].X, poly[i].Y, z1), new CadVector3(0, 0, 1), default));
        foreach (var (a, b, c) in tris) indices.AddRange([top + a, top + b, top + c]);

        var bottom = vertices.Count;
        for (var i = 0; i < np; i++) vertices.Add(new CadMeshVertex(new CadVector3(poly[i].X, poly[i].Y, z0), new CadVector3(0, 0, -1), default));
        // Swapping b and c reverses the winding, so the bottom cap faces −Z while the top faces
        // +Z.
        foreach (var (a, b, c) in tris) indices.AddRange([bottom + a, bottom + c, bottom + b]);

        // 侧壁：角度 <30° 的相邻边共享顶点，≥30°（倒角/尖角）单独成法线 facet
        var edgeN = new CadVector2[np];
        for (var i = 0; i < np; i++)
        {
            var q = poly[i];
            var r = poly[(i + 1) % np];
            var ex = r.X - q.X;
            var ey = r.Y - q.Y;
            var len = Math.Sqrt(ex * ex + ey * ey);
            // (ey,−ex)/len is the right-hand perpendicular, which points outward for a
            // counter-clockwise ring. The edge (0,0)→(1,0) gives (0,−1). A zero-length edge gets
            // (0,0) and is skipped later.
            edgeN[i] = len < 1e-12 ? new CadVector2(0, 0) : new CadVector2(ey / len, -ex / len);
        }

        var cos30 = Math.Cos(SmoothAngle * Math.PI / 180);
        (int A, int B)?[] attach = new (int, int)?[np]; // 该顶点平滑集合的 (z0,z1)，未分配则为 null
        for (var i = 0; i < np; i++)
        {
            var prev = edgeN[(i - 1 + np) % np];
            var cur = edgeN[i];
            // A square's corners have a dot product of 0, so they stay sharp. A 32-gon turns
            // 11.25° per corner (dot ≈ 0.981), so its vertices are shared. A zero-length
            // neighbouring edge gives 0, so the corner is treated as sharp.
            if (prev.X * cur.X + prev.Y * cur.Y >= cos30)
            {
                var ax = prev.X + cur.X;
                var ay = prev.Y + cur.Y;
                var al = Math.Sqrt(ax * ax + ay * ay);
                // The sum of the two unit normals cannot be zero here, because their dot product
                // is at least 0.866. Normalizing it gives the mean direction.
                var n = new CadVector3(ax / al, ay / al, 0);
                var a = vertices.Count;
                vertices.Add(new CadMeshVertex(new CadVector3(poly[i].X, poly[i].Y, z0), n, default));
                vertices.Add(new CadMeshVertex(new CadVector3(poly[i].X, poly[i].Y, z1), n, default));
                // The indices of the z0 and z1 copies are stored so that both adjacent walls reuse
                // them.
                attach[i] = (a, a + 1);
            }
        }

        for (var i = 0; i < np; i++)
        {
            var j = (i + 1) % np;
            // Zero-length edges produce no wall. Their vertices are still covered by the
            // neighbouring walls.
            if (edgeN[i].X == 0 && edgeN[i].Y == 0) continue;
            var n = new CadVector3(edgeN[i].X, edgeN[i].Y, 0);
            int ai0, ai1;
            // A sharp endpoint gets a fresh z0/z1 pair carrying this edge's flat normal. A sharp
            // corner therefore ends up with one pair per adjacent wall.
            if (attach[i] is var (i0, i1)) { ai0 = i0; ai1 = i1; }
            else
            {
                ai0 = vertices.Count;
                vertices.Add(new CadMeshVertex(new CadVector3(poly[i].X, poly[i].Y, z0), n, default));
                ai1 = vertices.Count;
                vertices.Add(new CadMeshVertex(new CadVector3(poly[i].X, poly[i].Y, z1), n, default));
            }
            int aj0, aj1;
            if (attach[j] is var (j0, j1))
            { aj0 = j0; aj1 = j1; }
            else
            {
                aj0 = vertices.Count; vertices.Add(new CadMeshVertex(new CadVector3(poly[j].X, poly[j].Y, z0), n, default));
                aj1 = vertices.Count; vertices.Add(new CadMeshVertex(new CadVector3(poly[j].X, poly[j].Y, z1), n, default));
            }
            // The quad is split as bottom i → bottom j → top j and bottom i → top j → top i. This
            // winding faces outward on a counter-clockwise ring.
            indices.AddRange([ai0, aj0, aj1, ai0, aj1, ai1]);
        }

        return new CadMeshData([.. vertices], [.. indices]);
    }

    /// <summary>简单多边形三角化（ear clipping）。<paramref name="ring"/> 须已 CCW；返回索引三元组。</summary>
    public static List<(int, int, int)> EarClip(IReadOnlyList<CadVector2> ring)
    {
        // Positive when w→x→y turns left, meaning counter-clockwise.
        double Cross(CadVector2 w, CadVector2 x, CadVector2 y) => (x.X - w.X) * (y.Y - w.Y) - (x.Y - w.Y) * (y.X - w.X);
        bool Inside(CadVector2 z, CadVector2 a, CadVector2 b, CadVector2 c)
        {
            var d1 = Cross(a, b, z);
            var d2 = Cross(b, c, z);
            var d3 = Cross(c, a, z);
            // Strictly inside all three edges, with tolerance, counts as inside.
            if (d1 > 1e-12 && d2 > 1e-12 && d3 > 1e-12) return true;
            // 落在对角线上：以投影参数区分“在线上”与“真凹角超出”
            if (Math.Abs(d3) > 1e-12 || d1 < -1e-12 || d2 < -1e-12) return false;
            var t = ((z.X - c.X) * (a.X - c.X) + (z.Y - c.Y) * (a.Y - c.Y))
                    / ((a.X - c.X) * (a.X - c.X) + (a.Y - c.Y) * (a.Y - c.Y));
            // Otherwise a point counts as inside only if it lies on chord c–a strictly between its
            // ends. For a=(0,0), c=(2,0), z=(1,0), t=0.5, so the ear is blocked. Points on edges
            // a–b or b–c, or at the ends of the chord, do not block it.
            return t > 1e-12 && t < 1 - 1e-12;
        }

        ArgumentNullException.ThrowIfNull(ring);
        // Holds indices into ring that are still unclipped, in ring order.
        var list = Enumerable.Range(0, ring.Count).ToList();
        var result = new List<(int, int, int)>(ring.Count);
        var guard = ring.Count * ring.Count + 10;
        while (list.Count > 3 && guard-- > 0)
        {
            var earFound = false;
            for (var i = 0; i < list.Count; i++)
            {
                var a = list[(i - 1 + list.Count) % list.Count];
                var b = list[i];
                var c = list[(i + 1) % list.Count];
                var pa = ring[a];
                var pb = ring[b];
                var pc = ring[c];
                // Reflex and near-flat corners are never clipped as regular ears.
                if (Cross(pa, pb, pc) <= 1e-12) continue; // 凹/退化
                var hasInside = false;
                foreach (var o in list)
                {
                    if (o == a || o == b || o == c) continue;
                    if (Inside(ring[o], pa, pb, pc)) { hasInside = true; break; }
                }
                if (hasInside) continue;
                // The first valid ear in list order is taken and the scan restarts, so the same
                // input always gives the same triangles. For the unit square
                // (0,0),(1,0),(1,1),(0,1), the first ear is (3,0,1), leaving (1,2,3).
                result.Add((a, b, c));
                list.RemoveAt(i);
                earFound = true;
                break;
            }
            // When no convex ear exists, the first vertex with a near-zero turn is clipped
            // instead, as a zero-area triangle. This still reduces the list by one.
            if (!earFound)
            {
                // 退化（几乎共线）ear：剔除最平坦顶点保证终止
                var flat = -1;
                for (var i = 0; i < list.Count; i++)
                {
                    var pa = ring[list[(i - 1 + list.Count) % list.Count]];
                    var pb = ring[list[i]];
                    var pc = ring[list[(i + 1) % list.Count]];
                    if (Math.Abs(Cross(pa, pb, pc)) <= 1e-12) { flat = i; break; }
                }
                // No flat vertex and no ear means the outline cannot be triangulated by this
                // method, so the method throws.
                if (flat < 0) throw new InvalidDataException("截面不是简单多边形，无法三角化。");
                var a = list[(flat - 1 + list.Count) % list.Count];
                var b = list[flat];
                var c = list[(flat + 1) % list.Count];
                result.Add((a, b, c));
                list.RemoveAt(flat);
            }
        }
        // The last triangle is kept unless it is clockwise beyond the tolerance, so a near-flat
        // remainder is still emitted.
        if (list.Count == 3 && Cross(ring[list[0]], ring[list[1]], ring[list[2]]) > -1e-12)
            result.Add((list[0], list[1], list[2]));
        return result;
    }

    /// <summary>按成对的外/内环点列拉伸、顶/底端盖闭合的环形带。起点为外环最左最下点，CCW。</summary>
    public static CadMeshData Band(IReadOnlyList<CadVector2> outer, IReadOnlyList<CadVector2> inner, double z0, double z1)
    {
        ArgumentNullException.ThrowIfNull(outer);
        ArgumentNullException.ThrowIfNull(inner);
        var pairs = new List<(CadVector2 O, CadVector2 I)>();
        // The loop indexes inner with k, so inner needs at least outer.Count points. A pair is
        // skipped only when both its outer and inner points repeat the previous pair.
        for (var k = 0; k < outer.Count; k++)
        {
            var o = new CadVector2(S(outer[k].X), S(outer[k].Y));
            var i = new CadVector2(S(inner[k].X), S(inner[k].Y));
            if (pairs.Count > 0 && (Same(pairs[^1].O, o) && Same(pairs[^1].I, i))) continue;
            pairs.Add((o, i));
        }
        // 去掉首尾重复闭合点
        while (pairs.Count > 1 && Same(pairs[0].O, pairs[^1].O) && Same(pairs[0].I, pairs[^1].I)) pairs.RemoveAt(pairs.Count - 1);
        // CCW 归一
        if (ToothbrushRackPolygons.Area(pairs.Select(p => p.O).ToList()) < 0) pairs.Reverse();
        // 起点规范化（最左最下为首，保持 CCW）
        var start = 0;
        // Same start rule as Canonical, applied to the outer points. Collinear pairs are not
        // removed in this method.
        for (var i = 1; i < pairs.Count; i++)
            if (pairs[i].O.X < pairs[start].O.X || (pairs[i].O.X == pairs[start].O.X && pairs[i].O.Y < pairs[start].O.Y)) start = i;
        var rotated = new List<(CadVector2 O, CadVector2 I)>();
        rotated.AddRange(pairs.Skip(start));
        rotated.AddRange(pairs.Take(start));
        pairs = rotated;

        var n = pairs.Count;
        z0 = S(z0);
        z1 = S(z1);
        if (n < 3 || z1 <= z0) throw new InvalidDataException("环形带点列或高度范围无效。");

        var vertices = new List<CadMeshVertex>(n * 8);
        var indices = new List<int>(n * 24);

        CadVector3 P(CadVector2 q, double z) => new(q.X, q.Y, z);
        // Drops any triangle whose squared normal length is at most 1e-24, i.e. essentially zero
        // area. This happens, for example, when neighbouring pairs share an inner point.
        void Tri(int a, int b, int c)
        {
            var p = vertices[a].Position;
            var q = vertices[b].Position;
            var r = vertices[c].Position;
            // 三点共线（退化三角形）则跳过；法向 (q−p)×(r−p) 用叉积判定。
            var nx = (q.Y - p.Y) * (r.Z - p.Z) - (q.Z - p.Z) * (r.Y - p.Y);
            var ny = (q.Z - p.Z) * (r.X - p.X) - (q.X - p.X) * (r.Z - p.Z);
            var nz = (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
            if (nx * nx + ny * ny + nz * nz > 1e-24)
                indices.AddRange([a, b, c]);
        }

        // 顶面（法向 +Z）：每行依次输出外环点、内环点，绕序 CCW
        var topBase = vertices.Count;
        foreach (var pr in pairs)
        {
            vertices.Add(new CadMeshVertex(P(pr.O, z1), new CadVector3(0, 0, 1), default));
            vertices.Add(new CadMeshVertex(P(pr.I, z1), new CadVector3(0, 0, 1), default));
        }
        // 底面（法向 -Z）：同 X:Y 的 bot 点，绕序 CW（与顶面法向相反）
        var botBase = vertices.Count;
        foreach (var pr in pairs)
        {
            vertices.Add(new CadMeshVertex(P(pr.O, z0), new CadVector3(0, 0, -1), default));
            vertices.Add(new CadMeshVertex(P(pr.I, z0), new CadVector3(0, 0, -1), default));
        }

        // Each segment i→j spans the quad outer i, outer j, inner j, inner i. The second triangle
        // is skipped when the inner points coincide, which fans many outer points around a single
        // inner point.
        for (var i = 0; i < n; i++)
        {
            var j = (i + 1) % n;
            var i0 = 2 * i;
            var i1 = 2 * i + 1;
            var j0 = 2 * j;
            var j1 = 2 * j + 1;
            Tri(topBase + i0, topBase + j0, topBase + j1);
            if (!Same(pairs[i].I, pairs[j].I)) Tri(topBase + i0, topBase + j1, topBase + i1);
            // The bottom uses the same vertices with reversed winding, so it faces −Z.
            Tri(botBase + i0, botBase + j1, botBase + j0);
            if (!Same(pairs[i].I, pairs[j].I)) Tri(botBase + i0, botBase + i1, botBase + j1);
        }

        // 侧壁：每行一组平滑顶点，两相邻边 <30° 才共享（与 Prism 同一角度阈值）
        void Side(CadVector2[] ring, bool inward)
        {
            var m = ring.Length;
            var edgeN = new CadVector2[m];
            for (var i = 0; i < m; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % m];
                var ex = b.X - a.X;
                var ey = b.Y - a.Y;
                var len = Math.Sqrt(ex * ex + ey * ey);
                // With inward, the left-hand perpendicular is used instead. For a
                // counter-clockwise inner ring this points into the hole, away from the band
                // material.
                edgeN[i] = len < 1e-12 ? new CadVector2(0, 0)
                    : inward ? new CadVector2(-ey / len, ex / len) : new CadVector2(ey / len, -ex / len);
            }
            var cos30 = Math.Cos(SmoothAngle * Math.PI / 180);
            (int A, int B)?[] attach = new (int, int)?[m];
            for (var i = 0; i < m; i++)
            {
                // 取上一非零向量
                int k = (i - 1 + m) % m;
                while (edgeN[k].X == 0 && edgeN[k].Y == 0 && k != i) k = (k - 1 + m) % m;
                var prevN = edgeN[k];
                var curN = edgeN[i];
                // Zero-length edges get neither a smooth pair nor a wall.
                if (curN.X == 0 && curN.Y == 0) continue;
                if (prevN.X * curN.X + prevN.Y * curN.Y >= cos30)
                {
                    var ax = prevN.X + curN.X;
                    var ay = prevN.Y + curN.Y;
                    var al = Math.Sqrt(ax * ax + ay * ay);
                    var n = new CadVector3(ax / al, ay / al, 0);
                    var a = vertices.Count;
                    vertices.Add(new CadMeshVertex(P(ring[i], z0), n, default));
                    vertices.Add(new CadMeshVertex(P(ring[i], z1), n, default));
                    attach[i] = (a, a + 1);
                }
            }
            for (var i = 0; i < m; i++)
            {
                var j = (i + 1) % m;
                if (edgeN[i].X == 0 && edgeN[i].Y == 0) continue;
                var n = new CadVector3(edgeN[i].X, edgeN[i].Y, 0);
                int ai0, ai1, aj0, aj1;
                if (attach[i] is var (i0, i1)) { ai0 = i0; ai1 = i1; }
                else { ai0 = vertices.Count; vertices.Add(new CadMeshVertex(P(ring[i], z0), n, default)); ai1 = vertices.Count; vertices.Add(new CadMeshVertex(P(ring[i], z1), n, default)); }
                if (attach[j] is var (j0, j1) && (edgeN[j].X != 0 || edgeN[j].Y != 0)) { aj0 = j0; aj1 = j1; }
                else { aj0 = vertices.Count; vertices.Add(new CadMeshVertex(P(ring[j], z0), n, default)); aj1 = vertices.Count; vertices.Add(new CadMeshVertex(P(ring[j], z1), n, default)); }
                // The inward winding is reversed so inner-wall triangles face the hole.
                if (inward) { Tri(aj0, ai0, ai1); Tri(aj0, ai1, aj1); }
                else { Tri(ai0, aj0, aj1); Tri(ai0, aj1, ai1); }
            }
        }

        Side(pairs.Select(p => p.O).ToArray(), false);
        Side(pairs.Select(p => p.I).ToArray(), true);

        return new CadMeshData([.. vertices], [.. indices]);
    }

    /// <summary>
    /// After S, distinct coordinates differ by about 1e-7. This 1e-9 tolerance therefore behaves as
    /// exact equality with room for rounding.
    /// </summary>
    static bool Same(CadVector2 a, CadVector2 b) => Math.Abs(a.X - b.X) <= 1e-9 && Math.Abs(a.Y - b.Y) <= 1e-9;

    /// <summary>
    /// Counter-clockwise starting at (x0,y0) when x0&lt;x1 and y0&lt;y1.
    /// </summary>
    static CadVector2[] Rect(double x0, double x1, double y0, double y1) =>
        [new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)];

    /// <summary>
    /// Canonical removes collinear points before Prism re-snaps and extrudes, so vertical solids
    /// carry no straight-run vertices.
    /// </summary>
    static CadMeshData Vertical(IReadOnlyList<CadVector2> polygon, double z0, double z1) => Prism(Canonical(polygon), z0, z1);

    static CadMeshData RoundedBand(double hw, double hd, double r, double t, double z0, double z1)
    {
        var (outer, inner) = ToothbrushRackPolygons.RingPairs(hw, hd, r, t, 0);
        return Band(outer, inner, z0, z1);
    }

    // ---------- 模型 → 各构件实体 ----------

    /// <summary>指定角色各构件的目标实体及其布尔减去的刀具实体。</summary>
    public static IReadOnlyList<(CadMeshData Target, IReadOnlyList<CadMeshData> Cutters)> MemberSolids(
        ToothbrushRackModel model, string role)
    {
        ArgumentNullException.ThrowIfNull(model);
        var result = new List<(CadMeshData, IReadOnlyList<CadMeshData>)>();

        // Parts are processed in model order. A break inside the switch falls through to the plain
        // extrusion below; continue skips it.
        foreach (var part in model.Parts.Where(p => p.Role == role))
        {
            switch (part.Tag)
            {
                case "base":
                {
                    // Hole cutters extend 1 unit beyond each end of the part, so each cut passes
                    // through both caps instead of ending on them.
                    var cutters = part.Holes.Select(h => Vertical(h, part.Z0 - 1, part.Z1 + 1)).ToArray();
                    result.Add((Vertical(part.Outer, part.Z0, part.Z1), cutters));
                    continue;
                }
                case "guide":
                {
                    // Only the first guideTop of the same role is used. The guide body is extruded
                    // up to that part's top.
                    var top = model.Parts.FirstOrDefault(p => p.Role == role && p.Tag == "guideTop");
                    var bridgeZ1 = top?.Z1 ?? part.Z1;
                    var cutters = part.Holes.Select(h => Vertical(h, part.Z0 - 1, bridgeZ1 + 1)).ToList();
                    if (top is not null)
                    {
                        // guideTop holes start 0.5 above guideTop's bottom, leaving 0.5 of
                        // material under each pocket.
                        cutters.AddRange(top.Holes.Select(h => Vertical(h, top.Z0 + 0.5, top.Z1 + 1)));
                    }
                    result.Add((Vertical(part.Outer, part.Z0, bridgeZ1), cutters));
                    continue;
                }
                case "ring":
                {
                    // A ring without a position or a resolvable point falls back to extruding its
                    // outline.
                    if (part.Position is null || model.PointOf(part.Position) is not { } c) break;
                    // For Dt=20 and RingWall=2, the outer circle has radius 12 and the bore radius
                    // 10. Both circles use 32 points.
                    var wallR = model.Slots[part.Position].Dt / 2 + model.RingWall;
                    var bore = model.Slots[part.Position].Dt / 2;
                    result.Add((Band(ToothbrushRackPolygons.Circle(c.X, c.Y, wallR, 32), ToothbrushRackPolygons.Circle(c.X, c.Y, bore, 32), part.Z0, part.Z1), []));
                    continue;
                }
                case "frame":
                {
                    // Only the largest X and Y of the outline are used, as half-width and
                    // half-depth.
                    var (x0, x1, y0, y1) = ToothbrushRackPolygons.Bounds(part.Outer);
                    var hw = x1;
                    var hd = y1;
                    var t = model.Tw;
                    var r = model.R;
                    var gap = part.FrontGap;
                    var ring = RoundedBand(hw, hd, r, t, part.Z0, part.Z1);
                    // The notch cutter spans x from −gap to +gap and y through the front wall
                    // thickness t with 1 unit to spare on each side. For gap=5, hd=40, t=2 that is
                    // x −5..5 and y −41..−37, cut from LipTop to 1 above the frame top.
                    var cutters = gap > 0 && double.IsFinite(model.LipTop) && model.LipTop < part.Z1
                        ? new[] { Vertical(Rect(-gap, gap, -hd - 1, -hd + t + 1), model.LipTop, part.Z1 + 1) } : Array.Empty<CadMeshData>();
                    result.Add((ring, cutters));
                    continue;
                }
                case "skirt":
                {
                    var tray = model.Tray;
                    // Without a tray, the part falls back to extruding its outline.
                    if (tray is null) break;
                    result.Add((RoundedBand(tray.SkirtHw, tray.SkirtHd, tray.SkirtR, tray.St, part.Z0, part.Z1), []));
                    continue;
                }
                case "trayWall":
                {
                    var tray = model.Tray;
                    if (tray is null) break;
                    result.Add((RoundedBand(tray.OutHw, tray.OutHd, tray.OutR, tray.Wall, part.Z0, part.Z1), []));
                    continue;
                }
                // guideTop is consumed inside the guide case, and lip yields no solid of its own.
                case "guideTop":
                case "lip":
                    continue;
            }
            result.Add((Vertical(part.Outer, part.Z0, part.Z1), []));
        }
        // 相邻圆环间的接触桥
        foreach (var bridge in ContactBridges(model, role)) result.Add((bridge, []));
        return result;
    }

    /// <summary>相邻圆环相切处（格子形式下还有圆环与格壁相切处）的小方块接触桥，相切容差 0.01。</summary>
    public static IReadOnlyList<CadMeshData> ContactBridges(ToothbrushRackModel model, string role)
    {
        ArgumentNullException.ThrowIfNull(model);
        var bridges = new List<CadMeshData>();
        // Uses the same wall-radius formula as the ring case in MemberSolids, so bridges line up
        // with the ring meshes.
        var ringLocs = model.Parts.Where(p => p.Role == role && p.Tag == "ring" && p.Position is not null && model.PointOf(p.Position) is not null)
            .Select(p => (Part: p, Point: model.PointOf(p.Position)!, WallR: model.Slots[p.Position!].Dt / 2 + model.RingWall)).ToArray();
        // The square is 0.5 across.
        const double h = 0.25; // 接触桥半边长
        for (var i = 0; i < ringLocs.Length; i++)
            for (var j = i + 1; j < ringLocs.Length; j++)
            {
                var (pa, ca, ra) = ringLocs[i];
                var (pb, cb, rb) = ringLocs[j];
                var dx = cb.X - ca.X;
                var dy = cb.Y - ca.Y;
                var dist = Math.Sqrt(dx * dx + dy * dy);
                // Concentric rings are skipped. A pair qualifies when the distance between centres
                // is within 0.01 of the sum of their wall radii.
                if (dist < 1e-9 || Math.Abs(dist - ra - rb) > 0.01) continue;
                var ux = dx / dist;
                var uy = dy / dist;
                var normal = dist - ra - rb; // 两环外壁间隙（负值为重叠）
                // The centre of the square sits halfway across the gap, on the line between
                // centres. For ra=rb=12 and dist=24.004, normal=0.004 and the square is centred
                // 12.002 from ca.
                var mx = ca.X + ux * (ra + normal / 2);
                var my = ca.Y + uy * (ra + normal / 2);
                // The corners are the centre ± h along the centre line ± h along its
                // perpendicular. The bridge spans the common height of both rings; if their
                // heights do not overlap, Prism throws.
                bridges.Add(Vertical([new(mx - h * ux + h * uy, my - h * uy - h * ux), new(mx + h * ux + h * uy, my + h * uy - h * ux),
                    new(mx + h * ux - h * uy, my + h * uy + h * ux), new(mx - h * ux - h * uy, my - h * uy + h * ux)],
                    Math.Max(pa.Z0, pb.Z0), Math.Min(pa.Z1, pb.Z1)));
            }
        // 格子形式：圆环与格壁相切处
        if (model.Form == "cells")
        {
            // Each ring is tested against the lines at c.X0, c.X1 and y=±(Hd−Tw). The normal value
            // is the signed gap from the ring's wall to that line.
            foreach (var (pt, c, wallR) in ringLocs)
            {
                var hdShift = model.Hd - model.Tw;
                foreach (var (x, y, ux, uy, normal) in new[]
                {
                    (c.X0, c.Y, -1.0, 0.0, c.X - wallR - c.X0), (c.X1, c.Y, 1.0, 0.0, c.X1 - c.X - wallR),
                    (c.X, -hdShift, 0.0, -1.0, c.Y - wallR + hdShift), (c.X, hdShift, 0.0, 1.0, hdShift - c.Y - wallR)
                })
                {
                    // Non-finite gaps are skipped, and so is any gap larger than 0.01. Each bridge
                    // is centred on the line and spans the ring's full height.
                    if (!double.IsFinite(normal) || Math.Abs(normal) > 0.01) continue;
                    bridges.Add(Vertical([new(x - h * ux + h * uy, y - h * uy - h * ux), new(x + h * ux + h * uy, y + h * uy - h * ux),
                        new(x + h * ux - h * uy, y + h * uy + h * ux), new(x - h * ux - h * uy, y - h * uy + h * ux)],
                        pt.Z0, pt.Z1));
                }
            }
        }
        return bridges;
    }

    /// <summary>
    /// 网格的确定性指纹：顶点坐标量化到 1e-3，每个三角形以最小顶点为起点保持环序，
    /// 三角形串按序数排序后取 SHA-256（小写十六进制）。
    /// </summary>
    public static string LocalFingerprint(CadMeshData localMesh)
    {
        // Rounds to the nearest thousandth, with halves going up. For example, 1.2346 gives 1235
        // and −0.0004 gives 0.
        long Q(double v) => (long)Math.Floor(v * 1000 + 0.5);
        ArgumentNullException.ThrowIfNull(localMesh);
        var tris = new List<string>(localMesh.TriangleIndices.Length / 3);
        var idx = localMesh.TriangleIndices;
        // Trailing indices that do not form a full triple are ignored. Normals and vertex order in
        // the array do not affect the hash.
        for (var k = 0; k + 2 < idx.Length; k += 3)
        {
            (long, long, long)[] t =
            [
                (Q(localMesh.Vertices[idx[k]].Position.X), Q(localMesh.Vertices[idx[k]].Position.Y), Q(localMesh.Vertices[idx[k]].Position.Z)),
                (Q(localMesh.Vertices[idx[k + 1]].Position.X), Q(localMesh.Vertices[idx[k + 1]].Position.Y), Q(localMesh.Vertices[idx[k + 1]].Position.Z)),
                (Q(localMesh.Vertices[idx[k + 2]].Position.X), Q(localMesh.Vertices[idx[k + 2]].Position.Y), Q(localMesh.Vertices[idx[k + 2]].Position.Z)),
            ];
            // 保持顶点环序，用最小顶点作起点消除起点差异
            var start = Array.IndexOf(t, t.Min());
            // Value tuples compare component by component, so the rotation starts at the smallest
            // point. Winding is preserved, so a flipped triangle still gives a different string.
            tris.Add(string.Join(";", Enumerable.Range(0, 3).Select(j => t[(start + j) % 3])
                .Select(s => s.Item1 + "," + s.Item2 + "," + s.Item3)));
        }
        // Ordinal sorting makes the hash independent of triangle order and of culture.
        tris.Sort(StringComparer.Ordinal);
        // The sorted strings are joined with "|" and encoded as UTF-8. The SHA-256 result is
        // returned as lowercase hex.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", tris)))).ToLowerInvariant();
    }
}
