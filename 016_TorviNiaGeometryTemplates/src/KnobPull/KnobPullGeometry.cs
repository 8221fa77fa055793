/*
 * Builds millimetre triangle meshes for knob-pull parts and measures them. The primitives
 * (revolve, loft, prism) all feed a private Builder, which welds vertices on a 1e-7 mm grid and
 * drops triangles with a repeated index. The Builder caps rings by ear clipping; when the mesh is
 * built, it flips every triangle if the signed volume comes out negative and then adds
 * area-weighted vertex normals. The part methods turn a KnobPullModel into profiles, layers or
 * polygons, then call the primitives; MemberSolids chooses among them by style and collects three
 * pocket cutters per position. LocalFingerprint and Volume only read finished meshes.
 */
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.KnobPull;

/// <summary>
/// 旋钮拉手的网格几何：回转、放样、棱柱等基础实体，部件实体与收纳削减体，
/// 以及网格指纹与体积。全部量为毫米。
/// </summary>
public static class KnobPullGeometry
{
    /// <summary>量化步长 1e-7 mm：顶点焊接与棱柱截面量化共用的精度。</summary>
    public const double Snap = 1e-7;

    /// <summary>削减体的径向外扩余量（mm）。</summary>
    public const double CutterRelief = 1.0;

    /// <summary>将实数量化到 Snap 步长的网格上。</summary>
    private static double S(double v) => Math.Round(v / Snap) * Snap;

    /// <summary>
    /// 绕 Y 轴旋转生成回转网格（segments 分段）：半径 0 的轮廓点焊接为一个公共极点；
    /// 缠绕方向保证外表面向外。
    /// </summary>
    public static CadMeshData Revolve(IReadOnlyList<CadVector2> profile, int segments = 192, double cx = 0.0, double cz = 0.0)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Negative radii are clamped to the axis, so any profile point with X ≤ 0 becomes a pole.
        var clean = KnobPullPolygons.Clean(profile.Select(p => new CadVector2(Math.Max(0, p.X), p.Y))).ToList();
        if (clean.Count < 3)
        {
            throw new InvalidDataException("回转轮廓无效。");
        }

        // No caps are added here. The surface is closed only where the profile starts and ends at
        // radius zero, as KnobProfile's does, because the last point is not banded back to the
        // first.
        var builder = new Builder();
        var rings = new List<int[]>();
        foreach (var point in clean)
        {
            var ring = new int[segments];
            for (var i = 0; i < segments; i++)
            {
                var angle = i * 2.0 * Math.PI / segments;
                // Every point with X = 0 gives the same rounded key at all angles, so the whole
                // ring welds to one index. With the default 192 segments, the angular step is
                // 2π/192 ≈ 0.0327 rad.
                ring[i] = builder.V(cx + point.X * Math.Cos(angle), point.Y, cz + point.X * Math.Sin(angle));
            }

            rings.Add(ring);
        }

        for (var i = 0; i + 1 < rings.Count; i++)
        {
            // Against a pole ring, Band's first triangle of each pair has a repeated index and is
            // dropped, so the band becomes a fan around the pole.
            builder.Band(rings[i], rings[i + 1]);
        }

        return builder.Build();
    }

    /// <summary>
    /// 由有序截面层（Y 高度 + XZ 平面环）重建放样实体，首末两层封盖。
    /// </summary>
    public static CadMeshData Loft(IReadOnlyList<(double Y, CadVector2[] Ring)> layers)
    {
        ArgumentNullException.ThrowIfNull(layers);
        if (layers.Count < 2)
        {
            throw new InvalidDataException("放样层数不足。");
        }

        var builder = new Builder();
        // Each layer's 2D ring maps X to X and its second coordinate to Z, at height Y. Band needs
        // every ring to have the same length, which PetalLayers meets by sampling the same angles
        // on each layer.
        var rings = layers.Select(l => l.Ring.Select(q => builder.V(q.X, l.Y, q.Y)).ToArray()).ToList();
        for (var i = 0; i + 1 < rings.Count; i++)
        {
            builder.Band(rings[i], rings[i + 1]);
        }

        static CadVector2 Xz(CadVector3 p) => new(p.X, p.Z);
        // The top cap keeps the counter-clockwise XZ winding and the bottom cap is reversed, so
        // the two face opposite ways; Build then fixes the overall orientation.
        builder.Cap(rings[^1], Xz, false);
        builder.Cap(rings[0], Xz, true);
        return builder.Build();
    }

    /// <summary>
    /// 截面沿坐标轴拉伸的棱柱：<paramref name="axis"/> 为 <c>x</c>/<c>y</c>/<c>z</c>，输入为该
    /// 平面内的二维多边形（自动量化并统一为逆时针）。
    /// </summary>
    public static CadMeshData Prism(IReadOnlyList<CadVector2> polygon, char axis, double a0, double a1)
    {
        // The points are quantized before Clean, so near-equal inputs collapse on the same 1e-7
        // grid that Builder.V uses. Negative signed area is reversed to make the section
        // counter-clockwise.
        var ring = KnobPullPolygons.Clean(polygon.Select(q => new CadVector2(S(q.X), S(q.Y)))).ToArray();
        if (KnobPullPolygons.Area(ring) < 0)
        {
            Array.Reverse(ring);
        }

        // The negated comparison also rejects a NaN extrusion bound, not just a reversed or empty
        // range.
        if (ring.Length < 3 || !(a1 > a0))
        {
            throw new InvalidDataException("棱柱截面或拉伸范围无效。");
        }

        // The extrusion value goes into the named axis and (u, v) fill the other two in order. Any
        // character other than 'x' or 'y' is treated as 'z'.
        CadVector3 At(double u, double v, double a) => axis switch
        {
            'x' => new(a, u, v),
            'y' => new(u, a, v),
            _ => new(u, v, a),
        };
        var builder = new Builder();
        var bottom = ring.Select(q => builder.V(At(q.X, q.Y, a0).X, At(q.X, q.Y, a0).Y, At(q.X, q.Y, a0).Z)).ToArray();
        var top = ring.Select(q => builder.V(At(q.X, q.Y, a1).X, At(q.X, q.Y, a1).Y, At(q.X, q.Y, a1).Z)).ToArray();
        builder.Band(bottom, top);
        // Flat is the inverse projection of At, so each cap is ear-clipped in the same (u, v)
        // plane as the input polygon.
        builder.Cap(top, p => Flat(p), false);
        builder.Cap(bottom, p => Flat(p), true);
        return builder.Build();

        CadVector2 Flat(CadVector3 p) => axis switch
        {
            'x' => new(p.Y, p.Z),
            'y' => new(p.X, p.Z),
            _ => new(p.X, p.Y),
        };
    }

    /// <summary>轴对齐长方体：XY 矩形沿 Z 拉伸。</summary>
    public static CadMeshData Box(double x0, double x1, double y0, double y1, double z0, double z1)
    {
        // The corners are counter-clockwise when x0 < x1 and y0 < y1; otherwise Prism reverses
        // them.
        return Prism([new CadVector2(x0, y0), new CadVector2(x1, y0), new CadVector2(x1, y1), new CadVector2(x0, y1)], 'z', z0, z1);
    }

    /// <summary>耳切三角化（返回输入环的顶点索引三元组；要求逆时针输入）。</summary>
    public static List<(int A, int B, int C)> EarClip(IReadOnlyList<CadVector2> ring)
    {
        // Cross is positive when c lies to the left of a→b, so a convex corner of a
        // counter-clockwise ring has a positive value.
        double Cross(CadVector2 a, CadVector2 b, CadVector2 c) =>
            (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        bool Inside(CadVector2 p, CadVector2 a, CadVector2 b, CadVector2 c)
        {
            var d1 = Cross(a, b, p);
            var d2 = Cross(b, c, p);
            var d3 = Cross(c, a, p);
            if (d1 > 1e-12 && d2 > 1e-12 && d3 > 1e-12)
            {
                return true; // 严格内部
            }

            // Points on the existing edges a-b and b-c do not block the ear; only points strictly
            // inside, or inside the new diagonal c-a, do.
            if (Math.Abs(d3) > 1e-12 || d1 < -1e-12 || d2 < -1e-12)
            {
                return false;
            }

            // u is the projection parameter of p along c→a. For c = (0,0), a = (4,0) and p =
            // (2,0), u = 0.5, so p blocks; p = a gives u = 1 and does not.
            var u = ((p.X - c.X) * (a.X - c.X) + (p.Y - c.Y) * (a.Y - c.Y)) / ((a.X - c.X) * (a.X - c.X) + (a.Y - c.Y) * (a.Y - c.Y));
            return u > 1e-12 && u < 1.0 - 1e-12;
        }

        var remaining = Enumerable.Range(0, ring.Count).ToList();
        var tris = new List<(int, int, int)>(ring.Count);
        // The guard caps the outer loop at n² + 10 passes, so an input that never yields an ear
        // cannot loop forever.
        var guard = ring.Count * ring.Count + 10;
        while (remaining.Count > 3 && guard-- > 0)
        {
            var cut = false;
            for (var i = 0; i < remaining.Count; i++)
            {
                var ia = remaining[(i - 1 + remaining.Count) % remaining.Count];
                var ib = remaining[i];
                var ic = remaining[(i + 1) % remaining.Count];
                var a = ring[ia];
                var b = ring[ib];
                var c = ring[ic];
                // Corners within 1e-12 of collinear, or reflex, are never taken as ears.
                if (Cross(a, b, c) <= 1e-12)
                {
                    continue; // 凹顶点或退化顶点
                }

                // Only vertices still in the ring are tested, so clipped vertices no longer block
                // later ears.
                var contains = false;
                foreach (var other in remaining)
                {
                    if (other == ia || other == ib || other == ic)
                    {
                        continue;
                    }

                    if (Inside(ring[other], a, b, c))
                    {
                        contains = true;
                        break;
                    }
                }

                if (contains)
                {
                    continue;
                }

                tris.Add((ia, ib, ic));
                remaining.RemoveAt(i);
                cut = true;
                break;
            }

            if (!cut)
            {
                // 无耳可切：先剔除一个共线退化顶点；若没有，截面不是简单多边形，拒绝三角化。
                var degenerateIndex = -1;
                // The first collinear corner found is removed, and its sliver triangle is still
                // emitted with three distinct indices.
                for (var i = 0; i < remaining.Count && degenerateIndex < 0; i++)
                {
                    var p = ring[remaining[(i - 1 + remaining.Count) % remaining.Count]];
                    var q = ring[remaining[i]];
                    var r = ring[remaining[(i + 1) % remaining.Count]];
                    if (Math.Abs(Cross(p, q, r)) <= 1e-12)
                    {
                        degenerateIndex = i;
                    }
                }

                if (degenerateIndex < 0)
                {
                    throw new InvalidDataException("截面不是简单多边形，无法三角化。");
                }

                var p2 = remaining[(degenerateIndex - 1 + remaining.Count) % remaining.Count];
                var q2 = remaining[degenerateIndex];
                var r2 = remaining[(degenerateIndex + 1) % remaining.Count];
                tris.Add((p2, q2, r2));
                remaining.RemoveAt(degenerateIndex);
            }
        }

        // The last three vertices are emitted unless they turn clockwise. Input with fewer than 3
        // points skips both loops and returns an empty list.
        if (remaining.Count == 3 && Cross(ring[remaining[0]], ring[remaining[1]], ring[remaining[2]]) > -1e-12)
        {
            tris.Add((remaining[0], remaining[1], remaining[2]));
        }

        return tris;
    }

    private static CadMeshData WithNormals(List<CadVector3> positions, IReadOnlyList<(int A, int B, int C)> tris)
    {
        // Raw cross products have a length of twice the triangle area, so summing them weights
        // each face by its area at every corner it touches.
        var normals = new (double X, double Y, double Z)[positions.Count];
        foreach (var (a, b, c) in tris)
        {
            var p = positions[a];
            var q = positions[b];
            var r = positions[c];
            var ux = q.X - p.X;
            var uy = q.Y - p.Y;
            var uz = q.Z - p.Z;
            var vx = r.X - p.X;
            var vy = r.Y - p.Y;
            var vz = r.Z - p.Z;
            var nx = uy * vz - uz * vy;
            var ny = uz * vx - ux * vz;
            var nz = ux * vy - uy * vx;
            foreach (var index in new[] { a, b, c })
            {
                normals[index] = (normals[index].X + nx, normals[index].Y + ny, normals[index].Z + nz);
            }
        }

        var vertices = new CadMeshVertex[positions.Count];
        for (var i = 0; i < positions.Count; i++)
        {
            var (nx, ny, nz) = normals[i];
            var len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            vertices[i] = new CadMeshVertex(
                positions[i],
                len < 1e-18 ? new CadVector3(0, 0, 1) : new CadVector3(nx / len, ny / len, nz / len));
        }

        return new CadMeshData(vertices, tris.SelectMany(t => new[] { t.A, t.B, t.C }).ToArray());
    }

    private sealed class Builder
    {
        public List<CadVector3> Positions { get; } = new();

        public List<(int A, int B, int C)> Tris { get; } = new();

        /// <summary>
        /// The key is each coordinate divided by Snap and rounded to long. Coordinates must stay
        /// within about ±9.2e11 mm, beyond which the long conversion no longer holds the value.
        /// </summary>
        private readonly Dictionary<(long X, long Y, long Z), int> _welded = new();

        public int V(double x, double y, double z)
        {
            var key = ((long)Math.Round(x / Snap), (long)Math.Round(y / Snap), (long)Math.Round(z / Snap));
            if (_welded.TryGetValue(key, out var existing))
            {
                return existing;
            }

            _welded[key] = Positions.Count;
            // The stored position is the snapped value rather than the input, so every vertex lies
            // exactly on the 1e-7 grid.
            Positions.Add(new CadVector3(key.Item1 * Snap, key.Item2 * Snap, key.Item3 * Snap));
            return Positions.Count - 1;
        }

        public void Tri(int a, int b, int c)
        {
            // Dropping triangles with a repeated index is what turns bands next to welded poles or
            // collapsed rings into fans.
            if (a != b && b != c && a != c)
            {
                Tris.Add((a, b, c));
            }
        }

        /// <summary>
        /// The two rings are indexed in parallel and wrap at n; the upper ring must be at least as
        /// long as the lower one.
        /// </summary>
        public void Band(int[] lower, int[] upper)
        {
            var n = lower.Length;
            for (var i = 0; i < n; i++)
            {
                var j = (i + 1) % n;
                // Each quad lower[i], lower[j], upper[j], upper[i] is split along the
                // lower[i]–upper[j] diagonal.
                Tri(lower[i], lower[j], upper[j]);
                Tri(lower[i], upper[j], upper[i]);
            }
        }

        public void Cap(int[] ring, Func<CadVector3, CadVector2> flatten, bool reverse)
        {
            var dedup = new List<int>();
            foreach (var b in ring)
            {
                // Welding can repeat an index in sequence, and a ring can also close on its own
                // start; both duplicates are removed before clipping.
                if (dedup.Count == 0 || dedup[^1] != b)
                {
                    dedup.Add(b);
                }
            }

            while (dedup.Count > 1 && dedup[0] == dedup[^1])
            {
                dedup.RemoveAt(dedup.Count - 1);
            }

            // A ring that welded down to a point or a segment, such as a revolve pole, gets no
            // cap.
            if (dedup.Count < 3)
            {
                return;
            }

            var planar = dedup.Select(i => flatten(Positions[i])).ToArray();
            // The flattened ring is forced counter-clockwise, because EarClip needs that winding.
            // Zero-area rings are reversed too, which has no effect on them.
            if (KnobPullPolygons.Area(planar) <= 0)
            {
                dedup.Reverse();
                Array.Reverse(planar);
            }

            foreach (var (a, b, c) in EarClip(planar))
            {
                // Swapping b and c flips the face, which is how the bottom caps end up opposite to
                // the top caps.
                if (reverse)
                {
                    Tri(dedup[a], dedup[c], dedup[b]);
                }
                else
                {
                    Tri(dedup[a], dedup[b], dedup[c]);
                }
            }
        }

        public CadMeshData Build()
        {
            double sum = 0;
            foreach (var t in Tris)
            {
                var p = Positions[t.A];
                var q = Positions[t.B];
                var r = Positions[t.C];
                // Each term is the scalar triple product p·(q×r), and the sum is six times the
                // signed volume enclosed by the triangles.
                sum += p.X * (q.Y * r.Z - q.Z * r.Y) - p.Y * (q.X * r.Z - q.Z * r.X) + p.Z * (q.X * r.Y - q.Y * r.X);
            }

            // A negative sum swaps B and C in every triangle. This negates each term exactly, so
            // the built mesh always has a non-negative Volume. When no flip is needed, the
            // builder's own list is passed through.
            var tris = sum < 0 ? Tris.Select(t => (t.A, t.C, t.B)).ToList() : Tris;
            return WithNormals(Positions, tris);
        }
    }

    // ==================== 拉手几何 ====================

    /// <summary>
    /// 纽扣回转轮廓（径向 X、高度 Y）：颈部 + 颈肩圆角 + 体部倒圆；圆角半径为零时用直角收口；
    /// <paramref name="neckOnly"/> 时只取颈部。
    /// </summary>
    public static List<CadVector2> KnobProfile(KnobPullModel m, bool neckOnly)
    {
        ArgumentNullException.ThrowIfNull(m);
        var radius = m.Dn / 2.0;
        var rf = m.Rf;
        var hb = m.Hb;
        var th = m.Th;
        var re = m.Re;
        // The profile starts on the axis at y = 0 and runs out to the neck radius Dn/2 and up the
        // neck wall.
        var profile = new List<CadVector2> { new(0, 0), new(radius, 0), new(radius, hb - rf) };
        if (rf > 1e-9)
        {
            // The fillet is centred rf outside the neck wall at height hb - rf and swept from π to
            // π/2, so it flares the neck out into the shoulder at y = hb.
            profile.AddRange(KnobPullPolygons.Arc(radius + rf, hb - rf, rf, Math.PI, Math.PI / 2.0, 8));
        }

        if (neckOnly)
        {
            // The neck-only outline rises 0.3 mm above hb before it closes back to the axis.
            profile.Add(new(radius + rf, hb + 0.3));
            profile.Add(new(0, hb + 0.3));
        }
        else
        {
            var outerR = m.D / 2.0;
            if (re > 1e-9)
            {
                // The two arcs have centres re inside the outer radius D/2 and re from the bottom
                // (hb) and the top (hb + th). Each sweeps a quarter turn, rounding the lower and
                // then the upper outer edge.
                profile.AddRange(KnobPullPolygons.Arc(outerR - re, hb + re, re, -Math.PI / 2.0, 0, 8));
                profile.AddRange(KnobPullPolygons.Arc(outerR - re, hb + th - re, re, 0, Math.PI / 2.0, 8));
            }
            else
            {
                profile.Add(new(outerR, hb));
                profile.Add(new(outerR, hb + th));
            }

            // Ending on the axis at the top closes the revolve, because the first and last points
            // both have radius zero.
            profile.Add(new(0, hb + th));
        }

        return profile;
    }

    /// <summary>
    /// S02 花瓣体的放样截面层：底部与顶部各以 8 段四分之一圆倒角 re 过渡，每层截面由
    /// PetalPoint 按内缩量取点；re 为零时只出底、顶两层。
    /// </summary>
    public static List<(double Y, CadVector2[] Ring)> PetalLayers(KnobPullModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var re = m.Re;
        var hb = m.Hb;
        var th = m.Th;
        var angles = KnobPullPolygons.PetalAngles(m.Dm, m.Dv, m.N);
        CadVector2[] Ring(double s) => angles.Select(t => KnobPullPolygons.PetalPoint(m.Dm, m.Dv, m.N, t, s)).ToArray();
        var layers = new List<(double Y, CadVector2[] Ring)>();
        // re ≤ 1e-9 counts as zero.
        var segments = re > 1e-9 ? 8 : 0;
        if (segments == 0)
        {
            // re 为零：只有底、顶两层，侧面为直壁。
            var degenerate = new List<(double, CadVector2[])> { (hb, Ring(0.0)), (hb + th, Ring(0.0)) };
            return degenerate;
        }

        for (var i = 0; i <= segments; i++)
        {
            // On the bottom quarter, φ runs from 0 to π/2, the inset falls from re to 0 and y
            // rises from hb to hb + re. For re = 2, th = 8 and hb = 5, the layers run from y = 5
            // to 7 and the top ones from 11 to 13, 18 in all.
            var phi = Math.PI / 2.0 * i / segments;
            CadVector2[] ring = [.. Ring(re * (1.0 - Math.Sin(phi)))];
            layers.Add((hb + re * (1.0 - Math.Cos(phi)), ring));
        }

        for (var i = segments; i >= 0; i--)
        {
            var phi = Math.PI / 2.0 * i / segments;
            var y = hb + th - re * (1.0 - Math.Cos(phi));
            // Layers that do not climb above the previous one are skipped. With th = 2·re, the
            // first top layer sits at hb + re, the same as the last bottom layer, so it is dropped
            // and 17 layers remain.
            if (y <= layers[^1].Y + 1e-9)
            {
                continue;
            }

            layers.Add((y, [.. Ring(re * (1.0 - Math.Sin(phi)))]));
        }

        return layers;
    }

    /// <summary>
    /// 一体桥截面（XY 平面，逆时针）：总长 Length，顶板厚 Bt 位于 y = Yu 之上；
    /// 两端与内侧开口各留 0.3 的台阶，内侧开口两角按 Ri 倒圆（Ri 为零时为直角）。
    /// </summary>
    public static CadVector2[] FusedBridgeProfile(KnobPullModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var half = m.Length / 2.0;
        var xi = m.Xi;
        var yu = m.Yu;
        var bt = m.Bt;
        var ri = m.Ri;
        // When ri is smaller than 0.3, the inner posts still drop by 0.3. When ri = 0, baseY
        // equals yu - 0.3, and the step from (-xi - 0.3, yu - 0.3) down to baseY has zero length.
        var notch = 0.3;
        var run = Math.Max(ri, notch);
        var baseY = yu - run;
        var poly = new List<CadVector2>
        {
            new(-half, yu), new(-half + notch, yu), new(-half + notch, yu - notch),
            new(-xi - notch, yu - notch), new(-xi - notch, baseY), new(-xi, baseY),
        };
        if (ri > 1e-9)
        {
            poly.Add(new(-xi, yu - ri));
            poly.AddRange(KnobPullPolygons.Arc(-xi + ri, yu - ri, ri, Math.PI, Math.PI / 2.0, 8));
            poly.AddRange(KnobPullPolygons.Arc(xi - ri, yu - ri, ri, Math.PI / 2.0, 0, 8));
            poly.Add(new(xi, yu - ri));
        }
        else
        {
            poly.Add(new(-xi, yu));
            poly.Add(new(xi, yu));
        }

        poly.AddRange(new[]
        {
            new CadVector2(xi, baseY), new(xi + notch, baseY), new(xi + notch, yu - notch),
            new(half - notch, yu - notch), new(half - notch, yu), new(half, yu), new(half, yu + bt), new(-half, yu + bt),
        });
        return KnobPullPolygons.CounterClockwise(KnobPullPolygons.Clean(poly));
    }

    /// <summary>
    /// 单个位置的收纳削减体：六角螺母腔（对边 Wp，y 从 S 到 Top）+ 沿 Phi 方向伸出外轮廓 1 mm
    /// 的侧向滑槽（宽 We，y 从 S 到 Top）+ 螺柱通孔圆柱（直径 Dc，y 从 -1 到 B）。
    /// </summary>
    public static IReadOnlyList<CadMeshData> PocketCutters(KnobPullModel m, KnobPullPosition ps)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(ps);
        var pk = m.Pocket;
        // The slot reaches 1 mm past the outer contour along the Phi direction, so it cuts right
        // through the side wall.
        var far = ps.Outer.Ray(ps.Phi) + 1.0;
        var c = Math.Cos(ps.Phi);
        var s = Math.Sin(ps.Phi);
        // Uv rotates local (u, v) by Phi about (ps.X, 0), with u along the slot and v across it.
        // Prism then reads these 2D points as X and Z for the 'y' axis.
        CadVector2 Uv(double u, double v) => new(ps.X + u * c - v * s, u * s + v * c);
        // The hexagon is built around the origin and then moved to the position's X, with the same
        // rotation angle Phi.
        var cutout = KnobPullPolygons.Move(KnobPullPolygons.Hex(pk.Wp, ps.Phi), ps.X, 0);
        var slot = new[] { Uv(0.0, -pk.We / 2.0), Uv(far, -pk.We / 2.0), Uv(far, pk.We / 2.0), Uv(0.0, pk.We / 2.0) };
        // The list holds three cutters per position, in the order hex cavity, slot, bore. The bore
        // starts at y = -1, below the part's base at 0.
        return
        [
            Prism(cutout, 'y', pk.S, pk.Top),
            Prism(slot, 'y', pk.S, pk.Top),
            Prism(KnobPullPolygons.Circle(ps.X, 0.0, pk.Dc / 2.0, 192), 'y', -1.0, pk.B),
        ];
    }

    /// <summary>
    /// 部件实体与削减体：S01 为纽扣回转体；S02 为颈部回转体加花瓣放样体；其余样式为各位置
    /// 外轮廓棱柱（y 从 0 到 Yu）加一体桥棱柱。削减体为每个位置的 <see cref="PocketCutters"/>。
    /// </summary>
    public static (IReadOnlyList<CadMeshData> MemberSolids, IReadOnlyList<CadMeshData> PocketCutters) MemberSolids(KnobPullModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var solids = new List<CadMeshData>();
        var cutters = new List<CadMeshData>();
        // Style is compared as exact, case-sensitive text; any other value, including null, falls
        // through to the bridge branch.
        if (m.Style == "S01")
        {
            solids.Add(Revolve(KnobProfile(m, false)));
        }
        else if (m.Style == "S02")
        {
            // 颈部回转体 + 花瓣放样体。
            solids.Add(Revolve(KnobProfile(m, true)));
            solids.Add(Loft(PetalLayers(m)));
        }
        else
        {
            foreach (var ps in m.Positions)
            {
                // Each position's outer polygon lies in the XZ plane, shifted by ps.X, and runs
                // from the base up to Yu, where the bridge's step line sits.
                solids.Add(Prism(KnobPullPolygons.Move(ps.Outer.Polygon(), ps.X, 0), 'y', 0.0, m.Yu));
            }

            // The bridge section is drawn in XY and extruded symmetrically along Z by Bz.
            solids.Add(Prism(FusedBridgeProfile(m), 'z', -m.Bz / 2.0, m.Bz / 2.0));
        }

        // Cutters are collected for every position whatever the style.
        foreach (var ps in m.Positions)
        {
            cutters.AddRange(PocketCutters(m, ps));
        }

        return (solids, cutters);
    }

    /// <summary>螺母实体：XZ 平面六角形沿 +Y 从 S 拉伸到 S + M。</summary>
    public static CadMeshData NutSolid(KnobPullModel m, KnobPullPosition ps)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(ps);
        var nut = m.Nut;
        var pk = m.Pocket;
        // The nut hexagon uses across-flats Sf and the same Phi rotation as the pocket hexagon, so
        // the nut and cavity line up. Its height is nut.M, starting at the pocket's S.
        var polygon = KnobPullPolygons.Move(KnobPullPolygons.Hex(nut.Sf, ps.Phi, nut.E), ps.X, 0);
        return Prism(polygon, 'y', pk.S, pk.S + nut.M);
    }

    /// <summary>螺钉实体：直径 D 的圆柱，y 从 0 到 min(YTip, B)；无螺钉、链路未知或高度不足时返回 null。</summary>
    public static CadMeshData? ScrewSolid(KnobPullModel m, KnobPullPosition ps)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(ps);
        var screw = m.Screw;
        if (screw is null || !m.Chain.Known)
        {
            return null;
        }

        // The screw is clipped at the bore depth B. The negated test also returns null when top is
        // NaN.
        var top = Math.Min(m.Chain.YTip, m.Pocket.B);
        return !(top > 0.05)
            ? null
            : Prism(KnobPullPolygons.Circle(ps.X, 0.0, screw.D / 2.0, 48), 'y', 0.0, top);
    }

    // ==================== 指纹 ====================

    /// <summary>
    /// 局部网格 SHA256 指纹：顶点量化到 1e-3 mm，每三角从最小顶点起轮转，
    /// 按序数排序后以 UTF-8 串联再哈希。
    /// </summary>
    public static string LocalFingerprint(CadMeshData localMesh)
    {
        ArgumentNullException.ThrowIfNull(localMesh);
        var triangles = new List<string>(localMesh.TriangleIndices.Length / 3);
        var indices = localMesh.TriangleIndices;
        // Trailing indices that do not make a full triangle are ignored.
        for (var t = 0; t + 2 < indices.Length; t += 3)
        {
            var points = new (long X, long Y, long Z)[3];
            for (var k = 0; k < 3; k++)
            {
                var p = localMesh.Vertices[indices[t + k]].Position;
                points[k] = (Q(p.X), Q(p.Y), Q(p.Z));
            }

            // The tuples compare lexicographically, X first. Rotating to the smallest vertex keeps
            // the cyclic order, so the fingerprint ignores where each triangle starts but still
            // depends on its winding.
            var min = 0;
            for (var k = 1; k < 3; k++)
            {
                if (points[k].CompareTo(points[min]) < 0)
                {
                    min = k;
                }
            }

            triangles.Add(string.Join(";", Enumerable.Range(0, 3).Select(j => points[(min + j) % 3])
                .Select(p => $"{p.X},{p.Y},{p.Z}")));

            // Q rounds half up to whole micrometres, so 1.2345 mm gives 1235 and -0.0004 mm gives
            // 0.
            static long Q(double v) => (long)Math.Floor(v * 1000.0 + 0.5);
        }

        // Ordinal sorting makes the hash independent of triangle order. The result is 64 lowercase
        // hex characters.
        triangles.Sort(StringComparer.Ordinal);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", triangles)))).ToLowerInvariant();
    }

    /// <summary>带符号体积（散度定理，mm³）。</summary>
    public static double Volume(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        double v = 0;
        var indices = mesh.TriangleIndices;
        for (var t = 0; t + 2 < indices.Length; t += 3)
        {
            var p = mesh.Vertices[indices[t]].Position;
            var q = mesh.Vertices[indices[t + 1]].Position;
            var r = mesh.Vertices[indices[t + 2]].Position;
            // This is the same triple product as in Build, so a mesh from Build gives a
            // non-negative result.
            v += p.X * (q.Y * r.Z - q.Z * r.Y) - p.Y * (q.X * r.Z - q.Z * r.X) + p.Z * (q.X * r.Y - q.Y * r.X);
        }

        return v / 6.0;
    }
}
