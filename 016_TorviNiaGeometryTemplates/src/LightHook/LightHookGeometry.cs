/*
 * Builds deterministic triangle meshes for a light hook: closed prisms and boxes from 2D outlines,
 * a layered hook body, and the list of solids and hole tools for each part of the model. Prism and
 * HookMesh both triangulate their end caps with EarClip. HookMesh also samples HookLayer once per
 * width layer, welds vertices on the Snap grid and gets its normals from WithNormals.
 * LocalFingerprint and Volume read any finished mesh, giving a rounded, order-independent hash and
 * a signed volume.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.LightHook;

/// <summary>轻型钩 ②+③ 的制造体几何（阶段⑦ 对应切割制造 + 折弯用工具体的源数据）。
/// 全部量纲已知，纯确定性构造。</summary>
public static class LightHookGeometry
{
    /// <summary>构造坐标舍入格。</summary>
    public const double Snap = 1e-7;

    /// <summary>
    /// Rounds to the nearest multiple of Snap, up to floating error; for example 0.12345678912 /
    /// 1e-7 = 1234567.8912 rounds to 1234568, which gives about 0.1234568.
    /// </summary>
    private static double S(double v) => Math.Round(v / Snap) * Snap;

    /// <summary>切割余量（mm）。</summary>
    public const double CutterRelief = 1d;
    /// <summary>侧面平滑法线阈值角（°）。</summary>
    public const double SmoothAngle = 30d;
    /// <summary>最终圆化体最小可见厚度（mm）。</summary>
    public const double RoundSliver = 1e-3;
    /// <summary>外层内缩余量系数（乘以 Rb + T）。</summary>
    public const double RoundBendMargin = 4e-3;

    /// <summary>拉伸体工具：轮廓 → 两端封口闭合实体（顶点×封口三角形）。axis 指定拉伸方向、a0/a1 为沿该轴范围。</summary>
    public static CadMeshData Prism(IReadOnlyList<CadVector2> polygon, char axis, double a0, double a1)
    {
        var poly = LightHookPolygons.Clean(polygon.Select(q => new CadVector2(S(q.X), S(q.Y)))).ToArray();
        // A negative signed area is reversed so the ring runs counter-clockwise, because EarClip
        // only cuts corners whose cross product is positive.
        if (LightHookPolygons.Area(poly) < 0) { Array.Reverse(poly); }
        int n = poly.Length;
        a0 = S(a0); a1 = S(a1);
        // The negated comparison also rejects a NaN range, since every comparison with NaN is
        // false.
        if (n < 3 || !(a1 > a0)) { throw new InvalidDataException("棱柱截面或拉伸范围无效。"); }

        // 把 (u,v,a) 映射回 3D：u、v 是垂直于拉伸轴的截面平面坐标
        static CadVector3 A(double u, double v, double a, char axis) => axis switch
        {
            'x' => new CadVector3(a, u, v),
            'y' => new CadVector3(u, a, v),
            _ => new CadVector3(u, v, a)
        };

        // This is the unit vector along the extrusion axis, so the cap at a1 faces +axis and the
        // cap at a0 faces -axis.
        var normal = A(0, 0, 1, axis);
        // y 轴映射改变坐标手性，三角形绕序需翻转，否则体积为负
        var flip = axis == 'y';
        var verts = new List<CadMeshVertex>(n * 6);
        var indices = new List<int>(n * 12);

        var tris = EarClip(poly);

        void Tri(int i0, int i1, int i2)
        {
            if (!flip) { indices.AddRange([i0, i1, i2]); } else { indices.AddRange([i0, i2, i1]); }
        }

        // 顶盖（a=a1）与底盖（a=a0）：平面法线各异。
        var normalBottom = new CadVector3(-normal.X, -normal.Y, -normal.Z);
        var normalTop = normal;
        var topBase = verts.Count;
        for (var i = 0; i < n; i++) { verts.Add(new CadMeshVertex(A(poly[i].X, poly[i].Y, a1, axis), normalTop, new())); }
        foreach (var (p, q, r) in tris) { Tri(topBase + p, topBase + q, topBase + r); }
        var botBase = verts.Count;
        for (var i = 0; i < n; i++) { verts.Add(new CadMeshVertex(A(poly[i].X, poly[i].Y, a0, axis), normalBottom, new())); }
        // The bottom cap reuses the same triangles with their last two indices swapped, so it
        // faces the opposite way to the top cap.
        foreach (var (p, q, r) in tris) { Tri(botBase + p, botBase + r, botBase + q); }

        // 侧面：每条边用四顶点独立面法线；相邻边法线夹角不超过 30° 的角点共享分角线平滑法线。
        var edgeDirections = new CadVector2[n];
        for (var i = 0; i < n; i++)
        {
            var a = poly[i]; var b = poly[(i + 1) % n];
            var du = b.X - a.X; var dv = b.Y - a.Y;
            var len = Math.Sqrt(du * du + dv * dv);
            // This stores the outward unit normal of edge i, which is the edge direction rotated
            // clockwise; on a counter-clockwise ring the edge (0,0)→(1,0) gives (0,-1). A
            // zero-length edge stores (0,0) and gets no side quad.
            edgeDirections[i] = len < 1e-12 ? new(0, 0) : new(dv / len, -du / len);
        }
        var cos = Math.Cos(SmoothAngle * Math.PI / 180.0);
        var capDuplicates = new (int Bottom, int Top)?[n];
        for (var i = 0; i < n; i++)
        {
            var previous = edgeDirections[(i + n - 1) % n];
            var current = edgeDirections[i];
            // Corner i joins edge i-1 and edge i. A square corner has a dot product of 0, which is
            // below cos 30° ≈ 0.866, so it stays sharp. A zero-length neighbour also gives 0, so
            // the bisector is never near zero length.
            if (previous.X * current.X + previous.Y * current.Y < cos) { continue; }
            var bisectorU = previous.X + current.X;
            var bisectorV = previous.Y + current.Y;
            var length = Math.Sqrt(bisectorU * bisectorU + bisectorV * bisectorV);
            var smoothNormal = A(bisectorU / length, bisectorV / length, 0, axis);
            // A smooth corner gets one bottom/top vertex pair that both adjacent side quads share,
            // so shading blends across it.
            var bottom = verts.Count;
            verts.Add(new CadMeshVertex(A(poly[i].X, poly[i].Y, a0, axis), smoothNormal, new()));
            var top = verts.Count;
            verts.Add(new CadMeshVertex(A(poly[i].X, poly[i].Y, a1, axis), smoothNormal, new()));
            capDuplicates[i] = (bottom, top);
        }
        for (var i = 0; i < n; i++)
        {
            var next = (i + 1) % n;
            if (edgeDirections[i].X == 0 && edgeDirections[i].Y == 0)
            {
                continue;
            }
            var sideNormal = A(edgeDirections[i].X, edgeDirections[i].Y, 0, axis);
            int bottomA, topA, bottomB, topB;
            if (capDuplicates[i] is var duplicateA && duplicateA is not null)
            {
                (bottomA, topA) = duplicateA.Value;
            }
            else
            {
                // At a sharp corner each side quad adds its own vertices with the flat edge
                // normal, which keeps the crease visible.
                bottomA = verts.Count;
                verts.Add(new(A(poly[i].X, poly[i].Y, a0, axis), sideNormal, new()));
                topA = verts.Count;
                verts.Add(new(A(poly[i].X, poly[i].Y, a1, axis), sideNormal, new()));
            }
            if (capDuplicates[next] is var duplicateB && duplicateB is not null)
            {
                (bottomB, topB) = duplicateB.Value;
            }
            else
            {
                bottomB = verts.Count;
                verts.Add(new(A(poly[next].X, poly[next].Y, a0, axis), sideNormal, new()));
                topB = verts.Count;
                verts.Add(new(A(poly[next].X, poly[next].Y, a1, axis), sideNormal, new()));
            }
            // The quad is split along its bottomA–topB diagonal. Tri flips both triangles for the
            // 'y' axis, as it does the caps.
            Tri(bottomA, bottomB, topB);
            Tri(bottomA, topB, topA);
        }
        return new CadMeshData(verts.ToArray(), indices.ToArray());
    }

    /// <summary>确定性耳切：按输入单圈边序优先选择第一个可拆耳，返回保持边序的稳定单元顺序。</summary>
    public static List<(int I0, int I1, int I2)> EarClip(IReadOnlyList<CadVector2> ring)
    {
        // This is twice the signed area of triangle abc, and it is positive when a, b, c turn
        // counter-clockwise.
        double Cross(CadVector2 a, CadVector2 b, CadVector2 c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

        // Treats abc as counter-clockwise. A point strictly inside blocks the ear. A point on edge
        // a–b or b–c does not block, while a point on the new diagonal c–a blocks only between its
        // endpoints.
        bool Inside(CadVector2 p, CadVector2 a, CadVector2 b, CadVector2 c)
        {
            var cab = Cross(a, b, p);
            var cbc = Cross(b, c, p);
            var cca = Cross(c, a, p);
            if (cab > 1e-12 && cbc > 1e-12 && cca > 1e-12) { return true; }
            if (Math.Abs(cca) > 1e-12 || cab < -1e-12 || cbc < -1e-12) { return false; }
            // 点落在 c–a 边上时，仅当严格位于两端点之间才视为阻挡。
            var u = ((p.X - c.X) * (a.X - c.X) + (p.Y - c.Y) * (a.Y - c.Y)) / ((a.X - c.X) * (a.X - c.X) + (a.Y - c.Y) * (a.Y - c.Y));
            return u > 1e-12 && u < 1 - 1e-12;
        }

        // The indices are kept into the original ring, so result triangles refer to positions in
        // the caller's list. The guard caps the passes at n²+10.
        var remaining = Enumerable.Range(0, ring.Count).ToList();
        var result = new List<(int, int, int)>(ring.Count);
        var guard = ring.Count * ring.Count + 10;
        while (remaining.Count > 3 && guard-- > 0)
        {
            var cut = false;
            for (var position = 0; position < remaining.Count; position++)
            {
                var a = remaining[(position - 1 + remaining.Count) % remaining.Count];
                var b = remaining[position];
                var c = remaining[(position + 1) % remaining.Count];
                var pa = ring[a]; var pb = ring[b]; var pc = ring[c];
                // Reflex corners and near-collinear corners are never cut as ears.
                if (Cross(pa, pb, pc) <= 1e-12) { continue; }
                var blocked = false;
                foreach (var p in remaining)
                {
                    if (p == a || p == b || p == c) { continue; }
                    if (Inside(ring[p], pa, pb, pc)) { blocked = true; break; }
                }
                if (blocked) { continue; }
                // After each cut, the search starts again from position 0, so the same ring always
                // yields the same triangles in the same order.
                result.Add((a, b, c)); remaining.RemoveAt(position); cut = true; break;
            }
            if (!cut)
            {
                // 没有可拆耳时，移除一个共线（零面积）角；若不存在此退化角，则闭合环自交，拒绝而不改形状。
                var degenerate = -1;
                for (var position = 0; position < remaining.Count && degenerate < 0; position++)
                {
                    var pa = ring[remaining[(position - 1 + remaining.Count) % remaining.Count]];
                    var pb = ring[remaining[position]];
                    var pc = ring[remaining[(position + 1) % remaining.Count]];
                    if (Math.Abs(Cross(pa, pb, pc)) <= 1e-12) { degenerate = position; }
                }
                if (degenerate < 0) { throw new InvalidDataException("截面不是简单多边形，无法三角化。"); }
                var a = remaining[(degenerate - 1 + remaining.Count) % remaining.Count];
                var b = remaining[degenerate];
                var c = remaining[(degenerate + 1) % remaining.Count];
                // The removed collinear corner is still recorded as a zero-area triangle.
                result.Add((a, b, c));
                remaining.RemoveAt(degenerate);
            }
        }
        // The last three indices become a triangle only if they are not clockwise beyond the
        // tolerance.
        if (remaining.Count == 3 && Cross(ring[remaining[0]], ring[remaining[1]], ring[remaining[2]]) > -1e-12)
        {
            result.Add((remaining[0], remaining[1], remaining[2]));
        }
        return result;
    }

    /// <summary>长方体工具：将 (x0..x1, y0..y1) 矩形沿 z 在 z0..z1 范围拉伸。</summary>
    public static CadMeshData Box(double x0, double x1, double y0, double y1, double z0, double z1) =>
        Prism(
        [
            new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)
        ], 'z', z0, z1);

    /// <summary>轻型钩叠片：按内缩量 s 生成钩体的 YZ 截面轮廓。</summary>
    public static CadVector2[] HookLayer(LightHookModel m, double s)
    {
        ArgumentNullException.ThrowIfNull(m);
        // The profile lies in the (y, z) plane. The inset s moves every boundary inward by s, so a
        // layer with inset s has a wall T-2s thick.
        var yc = m.YF;
        var zc = m.ZC;
        var x0p = yc - 0.3;                      // 尾端 0.3 mm
        var y0 = yc + m.O + s;
        var y1 = yc + m.O + m.T - s;
        var z0 = zc - s;
        var z1 = zc - m.T + s;
        var zTop = zc + m.U - s;
        // Both bend arcs share the centre (uz, cz), with radii Rb+s and Rb+T-s. The outer arc runs
        // from (uz, z0) at -π/2 to (y0, cz) at 0, so it meets the tail bottom and the arm's first
        // wall exactly.
        var uz = yc + m.O - m.Rb;
        var cz = zc + m.Rb;
        var rOut = m.Rb + s;
        var rIn = m.Rb + m.T - s;
        // The tip radius is clamped to [0, half the arm width − 1e-6] so the two tip arcs cannot
        // overlap; with Rt=2, T=3 and s=0.1 the arm is 2.8 wide and rt becomes 1.399999.
        var rt = Math.Max(0d, Math.Min(m.Rt - s, (y1 - y0) / 2 - 1e-6));
        // The outline runs from the tail at z0, around the outer bend, over the rounded tip at
        // zTop, back down the inner bend, and ends at the tail at z1.
        var o = new List<CadVector2>(36) { new(x0p, z0) };
        o.AddRange(LightHookPolygons.Arc(uz, cz, rOut, -Math.PI / 2, 0, 8));
        o.AddRange(LightHookPolygons.Arc(y0 + rt, zTop - rt, rt, Math.PI, Math.PI / 2, 6));
        o.AddRange(LightHookPolygons.Arc(y1 - rt, zTop - rt, rt, Math.PI / 2, 0, 6));
        o.AddRange(LightHookPolygons.Arc(uz, cz, rIn, 0, -Math.PI / 2, 10));
        o.Add(new(x0p, z1));
        return o.ToArray();
    }

    /// <summary>轻型钩的制造体（阶段③ M1）。沿宽度方向按圆角叠片排列 YZ 截面，相邻叠片连成侧面，
    /// 两端封面，顶点在共享坐标格点上焊接并平滑法线。</summary>
    public static CadMeshData HookMesh(LightHookModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // The edge rounding Re is clamped to [0, min(B/2, T/2)]. The flat middle of the width is
        // then centralHalf on each side of 0.
        var reBound = Math.Max(0.0,
            Math.Min(m.Re, Math.Min(m.B / 2.0, m.T / 2.0)));
        var centralHalf = m.B / 2.0 - reBound;
        // 外层内缩上限：至少保留 5e-4 与 RoundBendMargin·(Rb+T) 中较大者的余量。
        var outerLimit = Math.Min(
            reBound, m.T / 2.0 -
                Math.Max(5e-4, RoundBendMargin * (m.Rb + m.T)));
        var bendSteps = reBound > 1e-9 ? 8 : 0;
        var layers = new List<(double U, double S)>();
        for (var j = bendSteps; j >= 1; j--)
        {
            // Layer j sits at width offset centralHalf + Re·sin(jπ/16) with inset
            // Re·(1-cos(jπ/16)); j=8 reaches ±B/2 with the full inset Re before capping. The
            // layers run in order from -B/2 to +B/2.
            var angle = j * Math.PI / 2 / bendSteps;
            layers.Add((-(centralHalf + reBound * Math.Sin(angle)),
                Math.Min(outerLimit, reBound * (1 - Math.Cos(angle)))));
        }
        layers.Add((-centralHalf, 0));
        // When the flat middle has no width, only one centre layer is kept, so two identical
        // layers are not added.
        if (centralHalf > 1e-9) { layers.Add((centralHalf, 0)); }
        for (var j = 1; j <= bendSteps; j++)
        {
            var angle = j * Math.PI / 2 / bendSteps;
            layers.Add((centralHalf + reBound * Math.Sin(angle),
                Math.Min(outerLimit, reBound * (1 - Math.Cos(angle)))));
        }
        // With no rounding, the list becomes just the two full-width faces.
        if (bendSteps == 0) { layers = [(-m.B / 2.0, 0), (m.B / 2.0, 0)]; }
        var rings = layers.Select(l => LightHookGeometry.HookLayer(m, l.S)).ToList();
        // Every ring has the same point count, so index i lines up across layers. Reversing them
        // all together keeps that alignment.
        if (LightHookPolygons.Area(rings[0]) < 0) { rings = rings.Select(p => p.Reverse().ToArray()).ToList(); }

        // 共享格点焊接顶点；相邻叠片之间按四边形带三角化。
        var welded = new Dictionary<(long A, long B, long C), int>();
        var positions = new List<CadVector3>();
        int Add(double x, double y, double z)
        {
            // Positions are keyed by their integer Snap grid cell. Points that coincide, within a
            // layer or across layers, share the first index assigned to them.
            var key = ((long)Math.Round(x / Snap), (long)Math.Round(y / Snap), (long)Math.Round(z / Snap));
            if (!welded.TryGetValue(key, out var idx)) { welded[key] = idx = positions.Count; positions.Add(new(key.Item1 * Snap, key.Item2 * Snap, key.Item3 * Snap)); }
            return idx;
        }
        var layerIdx = new int[layers.Count][];
        for (var j = 0; j < layers.Count; j++) { layerIdx[j] = rings[j].Select(q => Add(layers[j].U, q.X, q.Y)).ToArray(); }
        var tris = new List<(int, int, int)>();
        // Triangles that repeat an index after welding are dropped.
        void Tri(int i0, int i1, int i2) { if (i0 != i1 && i1 != i2 && i0 != i2) { tris.Add((i0, i1, i2)); } }
        var n = layerIdx[0].Length;
        // Each pair of neighbouring layers is joined by a quad strip, where point i connects to
        // point i+1 on both layers.
        for (var j = 0; j + 1 < layers.Count; j++)
        {
            for (var i = 0; i < n; i++)
            {
                var i1 = (i + 1) % n;
                var a00 = layerIdx[j][i]; var a01 = layerIdx[j][i1];
                var a10 = layerIdx[j + 1][i]; var a11 = layerIdx[j + 1][i1];
                Tri(a00, a01, a11); Tri(a00, a11, a10);
            }
        }
        // 两端端面：去除重复顶点后按精确的凹/凸轮廓耳切三角化。
        foreach (var (duplicate, normal) in new[] { (0, -1), (layers.Count - 1, 1) })
        {
            var loop = new List<int>();
            // Consecutive repeats, including the wrap from the last point to the first, are
            // removed so EarClip gets a ring with no duplicate neighbours.
            foreach (var v in layerIdx[duplicate]) { if (loop.Count == 0 || loop[^1] != v) { loop.Add(v); } }
            while (loop.Count > 1 && loop[0] == loop[^1]) { loop.RemoveAt(loop.Count - 1); }
            var ring = loop.Select(i => new CadVector2(positions[i].Y, positions[i].Z)).ToArray();
            if (ring.Length < 3 || Math.Abs(LightHookPolygons.Area(ring)) < 1e-12) { throw new InvalidDataException("钩体端面退化，无法三角化。"); }
            foreach (var (p, q, r) in EarClip(ring)) { if (normal > 0) { Tri(loop[p], loop[q], loop[r]); } else { Tri(loop[p], loop[r], loop[q]); } }
        }
        // 顶点法线取相邻三角形面积向量之和并单位化。
        return WithNormals(positions, tris);
    }

    private static CadMeshData WithNormals(List<CadVector3> positions, List<(int, int, int)> tris)
    {
        var normals = new (double X, double Y, double Z)[positions.Count];
        foreach (var (i0, i1, i2) in tris)
        {
            var a = positions[i0]; var b = positions[i1]; var c = positions[i2];
            var ux = b.X - a.X; var uy = b.Y - a.Y; var uz = b.Z - a.Z;
            var vx = c.X - a.X; var vy = c.Y - a.Y; var vz = c.Z - a.Z;
            // The cross product is not normalised, and its length is twice the triangle's area, so
            // larger triangles weigh more in each vertex normal.
            var nx = uy * vz - uz * vy; var ny = uz * vx - ux * vz; var nz = ux * vy - uy * vx;
            foreach (var i in new[] { i0, i1, i2 }) { normals[i] = (normals[i].X + nx, normals[i].Y + ny, normals[i].Z + nz); }
        }
        var vertices = new CadMeshVertex[positions.Count];
        for (var i = 0; i < positions.Count; i++)
        {
            var nx = normals[i].X; var ny = normals[i].Y; var nz = normals[i].Z;
            var len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // A vertex with no triangles, or whose normals cancel out, falls back to (0,0,1).
            vertices[i] = new(positions[i], len < 1e-18 ? new(0, 0, 1) : new(nx / len, ny / len, nz / len), new());
        }
        return new(vertices, tris.SelectMany(t => new[] { t.Item1, t.Item2, t.Item3 }).ToArray());
    }

    /// <summary>轻型钩的零件实体列表与孔工具体列表（阶段⑨ 零件模型）。</summary>
    public static (IReadOnlyList<CadMeshData> Solids, IReadOnlyList<CadMeshData> Holes) MemberSolids(LightHookModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var solids = new List<CadMeshData>();
        var holes = new List<CadMeshData>();
        foreach (var part in m.Parts)
        {
            switch (part.Tag)
            {
                case "hook":
                    // The hook solid is built from the whole model, not from this part's outline.
                    solids.Add(HookMesh(m)); break;
                case "plate":
                    solids.Add(Prism(part.Outline, 'y', part.A0, part.A1));
                    // Each hole tool reaches 1 beyond the plate on both sides along y, so it spans
                    // the full plate thickness.
                    foreach (var hole in part.Holes) { holes.Add(Prism(hole, 'y', part.A0 - 1, part.A1 + 1)); }
                    break;
                default:
                    // Prism treats any axis character other than 'x' or 'y' as z.
                    solids.Add(Prism(part.Outline, part.Axis, part.A0, part.A1));
                    break;
            }
        }
        return (solids, holes);
    }

    /// <summary>局部网格指纹：坐标按 1/1000 单位舍入，每个三角形的顶点循环旋转到最小顶点起始，
    /// 三角形键按序号排序后取 SHA-256（小写十六进制）。</summary>
    public static string LocalFingerprint(CadMeshData localMesh)
    {
        ArgumentNullException.ThrowIfNull(localMesh);
        // Q rounds to the nearest thousandth, with halves going toward +∞; 0.0625 gives 63 and
        // -0.0625 gives -62.
        static long Q(double v) => (long)Math.Floor(v * 1000 + 0.5);
        var keys = new List<string>(localMesh.TriangleIndices.Length / 3);
        var raw = localMesh.TriangleIndices;
        // A trailing group of fewer than three indices is ignored.
        for (var i = 0; i + 2 < raw.Length; i += 3)
        {
            var tri = new (long X, long Y, long Z)[3];
            for (var k = 0; k < 3; k++)
            {
                var p = localMesh.Vertices[raw[i + k]].Position;
                tri[k] = (Q(p.X), Q(p.Y), Q(p.Z));
            }
            var mi = 0;
            // Tuples compare by X, then Y, then Z. Rotating each triangle to start at its smallest
            // corner keeps its winding but removes the choice of starting vertex.
            for (var k = 1; k < 3; k++) { if (tri[k].CompareTo(tri[mi]) < 0) { mi = k; } }
            keys.Add(string.Join(";", Enumerable.Range(0, 3)
                .Select(j => tri[(mi + j) % 3])
                .Select(p => $"{p.X},{p.Y},{p.Z}")));
        }
        // Sorting the keys makes the hash independent of triangle order and vertex numbering,
        // since only rounded positions enter it.
        keys.Sort(StringComparer.Ordinal);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(string.Join("|", keys)))).ToLowerInvariant();
    }

    /// <summary>带符号体积（按三角形与原点构成的四面体求和）。</summary>
    public static double Volume(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        double v = 0;
        var raw = mesh.TriangleIndices;
        for (var i = 0; i + 2 < raw.Length; i += 3)
        {
            var a = mesh.Vertices[raw[i]].Position; var b = mesh.Vertices[raw[i + 1]].Position;
            var c = mesh.Vertices[raw[i + 2]].Position;
            // This adds the scalar triple product a·(b×c), which is six times the volume of the
            // tetrahedron from the origin. For example, (1,0,0),(0,1,0),(0,0,1) contributes 1,
            // which gives 1/6 after the division.
            v += a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X);
        }
        return v / 6.0;
    }
}
