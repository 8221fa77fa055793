/*
 * Builds triangle meshes for BagClip parts and measures them. Prism snaps and orders a
 * cross-section with Canonical, triangulates the caps with EarClip and adds side walls whose
 * normals are either averaged or creased according to SmoothAngle. PrismAlong turns that Z prism
 * onto X or Y, FrustumX revolves (x, r) rings around the X axis, and Box is a rectangular Prism.
 * MemberSolids walks a model's parts of one role and picks the builder from each part's Axis and
 * Tag, with LeadIntoRib supplying the cross-section for ribLead parts. LocalFingerprint and Volume
 * read any finished mesh: the first hashes quantised triangle positions, the second integrates
 * signed volume.
 */
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BagClip;

/// <summary>BagClip 模板的网格构造：棱柱、锥台、组件实心件、形状指纹与体积。
/// 组件的形状统一由 (model, part) 给出（MemberSolids）。</summary>
public static class BagClipGeometry
{
    /// <summary>
    /// Grid step used by S; for example 0.12345678912 snaps to 0.1234568.
    /// </summary>
    public const double Snap = 1e-7;
    public const double CutterRelief = 1.0;
    /// <summary>
    /// With a 32-sided polygon the 11.25° turn at each corner is under this limit, so the wall is
    /// shaded smooth, while a square's 90° corners stay sharp.
    /// </summary>
    public const double SmoothAngle = 30.0;   // 侧面光滑的夹角阈值（度）

    private static double S(double v) => Math.Round(v / Snap) * Snap;

    /// <summary>规范化环：逆时针、无冗余点(共线/重复)、起点为最左下顶点。</summary>
    public static CadVector2[] Canonical(IEnumerable<CadVector2> polygon)
    {
        // Coordinates are put on the Snap grid before Clean runs, so it only sees grid values.
        var ring = BagClipPolygons.Clean(polygon.Select(q => new CadVector2(S(q.X), S(q.Y)))).ToList();
        // EarClip accepts only corners with a positive cross product, so the ring is reversed here
        // when its signed area is negative.
        if (BagClipPolygons.Area(ring) < 0) ring.Reverse();
        bool changed = true;
        // Repeats passes until one removes nothing, and never goes below three vertices; in
        // (0,0),(1,0),(2,0),(2,2),(0,2) the point (1,0) gives cross 0 and is dropped.
        while (changed && ring.Count > 3)
        {
            changed = false;
            for (int k = 0; k < ring.Count && ring.Count > 3; k++)
            {
                var p = ring[(k - 1 + ring.Count) % ring.Count];
                var q = ring[k];
                var r2 = ring[(k + 1) % ring.Count];
                double cross = (q.X - p.X) * (r2.Y - q.Y) - (q.Y - p.Y) * (r2.X - q.X);
                // The tolerance scales with the product of the two edge lengths, so the test
                // compares the sine of the turning angle with 1e-12 whatever the polygon size; a
                // back-tracking spike also has zero cross and is removed.
                double scale = Math.Max(1e-12, Math.Sqrt(((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y))
                                                       * ((r2.X - q.X) * (r2.X - q.X) + (r2.Y - q.Y) * (r2.Y - q.Y))));
                // k-- re-examines the vertex that slid into position k, because its neighbours
                // just changed.
                if (Math.Abs(cross) <= 1e-12 * scale) { ring.RemoveAt(k); changed = true; k--; }
            }
        }
        // 起点：最左下顶点
        int s = 0;
        // A fixed start vertex (smallest X, then smallest Y) gives equal outlines entered from
        // different starting points the same vertex order, and hence the same triangulation.
        for (int i = 1; i < ring.Count; i++)
            if (ring[i].X < ring[s].X || (ring[i].X == ring[s].X && ring[i].Y < ring[s].Y)) s = i;
        var rot = new List<CadVector2>();
        rot.AddRange(ring.Skip(s));
        rot.AddRange(ring.Take(s));
        return rot.ToArray();
    }

    /// <summary>按 polygon 沿 Z 拉成 [z0,z1] 的挤出体（顶面法向 +Z，底面法向 -Z，逆时针截面）</summary>
    public static CadMeshData Prism(IReadOnlyList<CadVector2> polygon, double z0, double z1)
    {
        var s = Canonical(polygon);
        int n = s.Length;
        z0 = S(z0); z1 = S(z1);
        // Rejects fewer than three vertices after cleaning, and an empty or inverted range after
        // snapping.
        if (n < 3 || !(z1 > z0)) throw new InvalidDataException("棱柱截面或拉伸范围无效。");
        var verts = new List<CadMeshVertex>(n * 6);
        var idx = new List<int>(n * 12);
        // Triangle indices are positions in s, so each cap adds its own n vertices and offsets the
        // same list.
        var caps = EarClip(s);   // 耳切三角化

        // 顶面（法向 +Z）
        int top0 = verts.Count;
        for (int i = 0; i < n; i++) verts.Add(new CadMeshVertex(new CadVector3(s[i].X, s[i].Y, z1), new CadVector3(0, 0, 1), default));
        // Cap triangles keep EarClip's counter-clockwise winding, so they face +Z.
        foreach (var (a, b, c) in caps) idx.AddRange(new[] { top0 + a, top0 + b, top0 + c });

        // 底面（法向 -Z）
        int bot0 = verts.Count;
        for (int i = 0; i < n; i++) verts.Add(new CadMeshVertex(new CadVector3(s[i].X, s[i].Y, z0), new CadVector3(0, 0, -1), default));
        // Swapping b and c flips the winding, so the bottom faces −Z.
        foreach (var (a, b, c) in caps) idx.AddRange(new[] { bot0 + a, bot0 + c, bot0 + b });

        // 侧面：逐边（光滑边共享顶点 = 法向均化；否则棱角）
        var edge = new CadVector2[n];   // 出向边法向（单位）
        for (int i = 0; i < n; i++)
        {
            var a = s[i]; var b = s[(i + 1) % n];
            double dx = b.X - a.X, dy = b.Y - a.Y, h = Math.Sqrt(dx * dx + dy * dy);
            // (dy, −dx)/h is the right-hand normal, which points outward on a counter-clockwise
            // ring; edge (0,0)→(1,0) gets (0,−1). Zero-length edges get (0,0) and are skipped
            // below.
            edge[i] = h < 1e-12 ? new CadVector2(0, 0) : new CadVector2(dy / h, -dx / h);
        }
        double cosT = Math.Cos(SmoothAngle * Math.PI / 180.0);
        var shared = new (int lowV, int topV)?[n];   // 光滑接缝上的共享顶点对
        for (int i = 0; i < n; i++)
        {
            var e0 = edge[(i - 1 + n) % n]; var e1 = edge[i];
            // A zero edge normal gives dot 0, so its corners always crease; h on the next line is
            // nonzero because the dot here is positive.
            if (e0.X * e1.X + e0.Y * e1.Y >= cosT)
            {
                double nx = e0.X + e1.X, ny = e0.Y + e1.Y, h = Math.Sqrt(nx * nx + ny * ny);
                var nn = new CadVector3(nx / h, ny / h, 0);
                int lo = verts.Count;
                verts.Add(new CadMeshVertex(new CadVector3(s[i].X, s[i].Y, z0), nn, default));
                verts.Add(new CadMeshVertex(new CadVector3(s[i].X, s[i].Y, z1), nn, default));
                shared[i] = (lo, lo + 1);
            }
        }
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            if (edge[i].X == 0 && edge[i].Y == 0) continue;   // 零长边
            var nn = new CadVector3(edge[i].X, edge[i].Y, 0);
            int b0, b1, t0, t1;
            // Each end of the quad reuses the shared seam pair when there is one; otherwise it
            // adds fresh vertices carrying this edge's flat normal.
            if (shared[i] is { } sa) { (b0, t0) = sa; } else
            {
                b0 = verts.Count; verts.Add(new CadMeshVertex(new CadVector3(s[i].X, s[i].Y, z0), nn, default));
                t0 = verts.Count; verts.Add(new CadMeshVertex(new CadVector3(s[i].X, s[i].Y, z1), nn, default));
            }
            if (shared[j] is { } sb) { (b1, t1) = sb; } else
            {
                b1 = verts.Count; verts.Add(new CadMeshVertex(new CadVector3(s[j].X, s[j].Y, z0), nn, default));
                t1 = verts.Count; verts.Add(new CadMeshVertex(new CadVector3(s[j].X, s[j].Y, z1), nn, default));
            }
            // For edge (0,0)→(1,0) the triangle b0,b1,t1 has its normal along −Y, matching the
            // outward edge normal.
            idx.AddRange(new[] { b0, b1, t1 }); idx.AddRange(new[] { b0, t1, t0 });
        }
        return new CadMeshData(verts.ToArray(), idx.ToArray());
    }

    /// <summary>按拉伸轴构造棱柱：x 轴时截面 (u,v) 落在 (Y,Z)，y 轴时落在 (X,Z)，z 轴时落在 (X,Y)。
    /// X/Y/Z 三轴统一经此入口。</summary>
    public static CadMeshData PrismAlong(char axis, IReadOnlyList<CadVector2> polygon, double a0, double a1)
    {
        if (axis == 'z') return Prism(polygon, a0, a1);
        // 'x' maps prism point (u,v,a) to (a,u,v); every axis character other than 'x' and 'z'
        // takes the swapped path, where (v,u,a) becomes (u,a,v), putting u on X and v on Z.
        var data = axis == 'x' ? Prism(polygon, a0, a1)
            : Prism(polygon.Select(q => new CadVector2(q.Y, q.X)).ToList(), a0, a1);
        return new CadMeshData(
            data.Vertices.Select(v => v with { Position = Pm(v.Position), Normal = Pm(v.Normal) }).ToArray(),
            data.TriangleIndices);

        // Both maps are cyclic permutations of the coordinates and preserve handedness, so
        // triangle winding and outward normals stay consistent.
        CadVector3 Pm(CadVector3 p) => axis == 'x'
            ? new CadVector3(p.Z, p.X, p.Y) : new CadVector3(p.Y, p.Z, p.X);
    }

    /// <summary>耳切三角化；找不到耳时剔除共线顶点作回退。</summary>
    public static List<(int A, int B, int C)> EarClip(IReadOnlyList<CadVector2> ring)
    {
        ArgumentNullException.ThrowIfNull(ring);
        var rest = Enumerable.Range(0, ring.Count).ToList();
        var tris = new List<(int, int, int)>(ring.Count);
        // Caps the number of passes; if it runs out while more than three vertices remain, the
        // triangles found so far are returned.
        int guard = ring.Count * ring.Count + 10;
        while (rest.Count > 3 && guard-- > 0)
        {
            bool done = false;
            for (int k = 0; k < rest.Count; k++)
            {
                int ia = rest[(k - 1 + rest.Count) % rest.Count], ib = rest[k], ic = rest[(k + 1) % rest.Count];
                var a = ring[ia]; var b = ring[ib]; var c = ring[ic];
                double cr = Cross(a, b, c);
                // Only strictly convex corners of the counter-clockwise ring can be ears.
                if (cr <= 1e-12) continue;
                bool blocked = false;
                // Any other remaining vertex inside the candidate triangle, or on the open
                // diagonal c–a, blocks the ear.
                foreach (var o in rest) if (o != ia && o != ib && o != ic && Inside(ring[o], a, b, c)) { blocked = true; break; }
                if (blocked) continue;
                tris.Add((ia, ib, ic)); rest.RemoveAt(k); done = true; break;
            }
            if (!done)
            {
                // With no ear available, a straight corner is clipped as a zero-area triangle so
                // the loop can progress; without one the ring is rejected.
                int anchor = -1;
                for (int k = 0; k < rest.Count && anchor < 0; k++)
                {
                    var a = ring[rest[(k - 1 + rest.Count) % rest.Count]];
                    var b = ring[rest[k]]; var c = ring[rest[(k + 1) % rest.Count]];
                    if (Math.Abs(Cross(a, b, c)) <= 1e-12) anchor = k;
                }
                if (anchor < 0) throw new InvalidDataException("截面不是简单多边形，无法三角化。");
                int ia = rest[(anchor - 1 + rest.Count) % rest.Count], ib = rest[anchor], ic = rest[(anchor + 1) % rest.Count];
                tris.Add((ia, ib, ic)); rest.RemoveAt(anchor);
            }
        }
        // The last triangle is kept unless it is clearly clockwise.
        if (rest.Count == 3 && Cross(ring[rest[0]], ring[rest[1]], ring[rest[2]]) > -1e-12)
            tris.Add((rest[0], rest[1], rest[2]));
        return tris;

        // Twice the signed area of p, q, o; positive for a counter-clockwise turn.
        double Cross(CadVector2 p, CadVector2 q, CadVector2 o) => (q.X - p.X) * (o.Y - p.Y) - (q.Y - p.Y) * (o.X - p.X);
        bool Inside(CadVector2 p, CadVector2 a, CadVector2 b, CadVector2 c)
        {
            double d1 = Cross(a, b, p), d2 = Cross(b, c, p), d3 = Cross(c, a, p);
            if (d1 > 1e-12 && d2 > 1e-12 && d3 > 1e-12) return true;
            // Points on a–b or b–c never block, since those edges stay on the ring; only a point
            // strictly inside segment c→a (0 < t < 1) does.
            if (Math.Abs(d3) > 1e-12 || d1 < -1e-12 || d2 < -1e-12) return false;
            double t = ((p.X - c.X) * (a.X - c.X) + (p.Y - c.Y) * (a.Y - c.Y))
                      / ((a.X - c.X) * (a.X - c.X) + (a.Y - c.Y) * (a.Y - c.Y));
            return t > 1e-12 && t < 1.0 - 1e-12;
        }
    }

    /// <summary>沿 X 轴的圆形锥台：(x, r) 环序列，首尾以圆盖封闭。</summary>
    public static CadMeshData FrustumX(IReadOnlyList<(double X, double R)> rings, int segments)
    {
        int n = rings.Count;
        if (n < 2 || segments < 3) throw new InvalidDataException("锥台环数或分段无效。");
        var verts = new List<CadMeshVertex>();
        var indices = new List<int>();
        // Fans triangles from vertex c0; the start cap reverses the winding to face −X, and the
        // end cap faces +X.
        void Cap((double X, double R) ring2, bool end)
        {
            int c0 = verts.Count;
            var nn = new CadVector3(end ? 1 : -1, 0, 0);
            for (int k = 0; k < segments; k++) verts.Add(new CadMeshVertex(Pt(ring2, k), nn, default));
            for (int k = 1; k < segments - 1; k++) indices.AddRange(end ? new[] { c0, c0 + k, c0 + k + 1 } : new[] { c0, c0 + k + 1, c0 + k });
        }
        CadVector3 Pt((double X, double R) r, int k)
        {
            // Angle 0 lies on +Y and grows toward +Z; radius 2 at k = segments/4 gives (x, 0, 2)
            // after snapping.
            double a = k / (double)segments * 2 * Math.PI;
            return new CadVector3(S(r.X), S(r.R * Math.Cos(a)), S(r.R * Math.Sin(a)));
        }
        Cap(rings[0], false);
        Cap(rings[rings.Count - 1], true);
        for (int ri = 0; ri < n - 1; ri++)
        {
            var r0 = rings[ri]; var r1 = rings[ri + 1];
            double dx = r1.X - r0.X, dr = r1.R - r0.R, len = Math.Sqrt(dx * dx + dr * dr);
            // Bands with no length in the (x, r) plane add nothing.
            if (len < 1e-12) continue;
            // For a cylinder band (dr = 0, dx > 0) the normal is the radial (0, cos a, sin a); a
            // band whose radius shrinks tilts it toward +X.
            double nx = dx / len, nr = -dr / len;
            // Each band has its own vertices, r0 at 2k and r1 at 2k+1, so normals are smooth
            // around the axis but creased between bands and at the caps.
            int v0 = verts.Count;
            for (int k = 0; k < segments; k++)
            {
                double a = k / (double)segments * 2 * Math.PI;
                var nn = new CadVector3(nr, nx * Math.Cos(a), nx * Math.Sin(a));
                verts.Add(new CadMeshVertex(Pt(r0, k), nn, default));
                verts.Add(new CadMeshVertex(Pt(r1, k), nn, default));
            }
            for (int k = 0; k < segments; k++)
            {
                int k2 = (k + 1) % segments;
                int a0 = v0 + 2 * k, a1 = v0 + 2 * k + 1, b0 = v0 + 2 * k2, b1 = v0 + 2 * k2 + 1;
                indices.AddRange(new[] { a0, b0, b1 });
                indices.AddRange(new[] { a0, b1, a1 });
            }
        }
        return new CadMeshData(verts.ToArray(), indices.ToArray());
    }

    /// <summary>组件的全部实心件，由 (model, part) 唯一给出。</summary>
    public static IReadOnlyList<CadMeshData> MemberSolids(BagClipModel model, string role)
        => MemberSolids(model, role, null);

    /// <summary>组件的全部实心件；<paramref name="profile"/> 非空时
    /// body 件取它为截面。</summary>
    public static IReadOnlyList<CadMeshData> MemberSolids(
        BagClipModel model, string role, IReadOnlyList<CadVector2>? profile)
    {
        ArgumentNullException.ThrowIfNull(model);
        var list = new List<CadMeshData>();
        // Parts are taken in model order; a role with no parts yields an empty list.
        foreach (var p in model.Parts.Where(p => p.Role == role))
        {
            // Axis 'c' marks a revolved part built from its Rings with 32 segments; every other
            // axis goes through PrismAlong.
            if (p.Axis == 'c') list.Add(FrustumX(p.Rings, 32));
            else
            {
                var outline = p.Tag == "body" && profile is not null
                    ? profile : p.Outline;
                // For ribLead the outline always comes from LeadIntoRib, replacing the part's own
                // Outline.
                if (p.Tag == "ribLead") outline = LeadIntoRib(model, p);
                list.Add(PrismAlong(p.Axis, outline, p.A0, p.A1));
            }
        }
        return list;
    }

    /// <summary>ribLead 件的截面：首条位于滑槽起点（带前缘斜边），末条位于滑槽末端（带后缘斜边）。
    /// 顶端高出臂底 over，并入主体。</summary>
    static CadVector2[] LeadIntoRib(BagClipModel m, BagClipPart part)
    {
        double ss = m.SliderStart, lead = m.Lead, L = m.SliderLength;
        double bot = m.ArmBottom, gap = m.ClampGap;
        const double over = 0.3;                       // 顶端并入主体的熔合深度
        // With SliderStart 0, Lead 2, ArmBottom 5 and ClampGap 3, the first strip is
        // (0,5.3),(0,5),(2,3),(2.3,3),(2.3,5.3); Prism reorients it either way.
        double top = bot + over;
        // Index 0 gets the leading strip; every other index gets the trailing one.
        if (part.Index == 0)
            // 首条：滑槽起点处的前缘斜边
            return new[]
            {
                new CadVector2(ss, top), new CadVector2(ss, bot),
                new CadVector2(ss + lead, gap), new CadVector2(ss + lead + over, gap),
                new CadVector2(ss + lead + over, top)
            };
        // 末条：滑槽末端处的后缘斜边
        return new[]
        {
            new CadVector2(ss + L - lead - over, top), new CadVector2(ss + L - lead - over, gap),
            new CadVector2(ss + L - lead, gap), new CadVector2(ss + L, bot), new CadVector2(ss + L, top)
        };
    }

    /// <summary>
    /// Prism's Canonical reorders the rectangle's corners.
    /// </summary>
    public static CadMeshData Box(double x0, double x1, double y0, double y1, double z0, double z1)
        => Prism(BagClipPolygons.Rectangle(x0, x1, y0, y1), z0, z1);

    /// <summary>形状指纹：每个三角形的顶点取整到 1e-3 后按字典序最小轮转，再整体排序 →
    /// SHA256。三角形顶点轮转与三角形顺序不影响结果，改任一几何量必变。</summary>
    public static string LocalFingerprint(CadMeshData localMesh)
    {
        ArgumentNullException.ThrowIfNull(localMesh);
        // Rounds to the nearest thousandth with ties upward: 0.0625 becomes 63 and −0.0625 becomes
        // −62.
        long Q(double v) => (long)Math.Floor(v * 1000 + 0.5);
        var keys = new List<string>(localMesh.TriangleIndices.Length / 3);
        var ix = localMesh.TriangleIndices;
        // Only positions count; normals and vertex sharing do not, and trailing indices that don't
        // complete a triangle are ignored.
        for (int t = 0; t + 2 < ix.Length; t += 3)
        {
            var v = new[] { localMesh.Vertices[ix[t]], localMesh.Vertices[ix[t + 1]], localMesh.Vertices[ix[t + 2]] };
            var tri = v.Select(p => (Q(p.Position.X), Q(p.Position.Y), Q(p.Position.Z))).ToArray();
            int m = 0;
            // Tuples compare X, then Y, then Z; rotating to the smallest vertex keeps cyclic
            // order, so a triangle with reversed winding gets a different key.
            for (int k = 1; k < 3; k++) if (tri[k].CompareTo(tri[m]) < 0) m = k;
            keys.Add(string.Join(";", Enumerable.Range(0, 3).Select(j => tri[(m + j) % 3])
                .Select(p => $"{p.Item1},{p.Item2},{p.Item3}")));
        }
        // Ordinal sorting makes triangle order irrelevant, while duplicate triangles still count.
        keys.Sort(StringComparer.Ordinal);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", keys)))).ToLowerInvariant();
    }

    /// <summary>散度定理求有符号体积。</summary>
    public static double Volume(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        double v = 0;
        var ix = mesh.TriangleIndices;
        for (int t = 0; t + 2 < ix.Length; t += 3)
        {
            var a = mesh.Vertices[ix[t]].Position; var b = mesh.Vertices[ix[t + 1]].Position; var c = mesh.Vertices[ix[t + 2]].Position;
            // a·(b×c) is six times the signed volume of the tetrahedron from the origin; over a
            // closed, outward-wound mesh such as Box(0,1,0,1,0,1) the sum gives the enclosed
            // volume, here 1.
            v += a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X);
        }
        return v / 6.0;
    }
}
