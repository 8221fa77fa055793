/*
 * Reads a split collar's geometry back from triangle meshes and grades each reading against the
 * analytic chain. The meshes come either from in-memory solids or from binary STL bytes. Read
 * slices every member at a body height derived from the chain and the largest hole vertex radius.
 * It simplifies the resulting loops, probes the pooled loops with vertical lines for gaps and ear
 * thickness, and fits a common bore circle from edges inside the mid radius. Each hole is read
 * separately on a Y slice through its lug. Verdict consumes Read's result and turns every reading
 * into a keyed item, widening tolerances by the measurement error Read assigns to STL input.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// 分体开口环的机上读回。
/// <para>
/// 体截面（z＝zs）量连通、自由缝、耳厚与剩余圆弧；耳中面（Y）截面量孔。
/// </para>
/// <para>
/// 输入：本机内存中的 <see cref="SplitCollarSolidResult"/>
/// （<see cref="SplitCollarReadbackSource.Mesh"/>），或模板包里的 STL 字节
/// （<see cref="SplitCollarReadbackSource.Stl"/>）。
/// </para>
/// </summary>
public static partial class SplitCollarReadback
{
    /// <summary>体截面高度下限（mm）。</summary>
    public const double ZSliceFloor = 0.001;
    /// <summary>体截面高度的微偏（mm）。</summary>
    public const double ZSliceOffset = 1.2340e-7;
    /// <summary>环壁处缝探线 X 的微偏（mm）。</summary>
    public const double RingMidOffset = 3.2100e-8;
    /// <summary>耳区缝探线 X 的微偏（mm）。</summary>
    public const double LugMidOffset = 2.1700e-8;
    /// <summary>耳中面截面的微偏（mm）。</summary>
    public const double LugPlaneOffset = 1.3700e-7;
    /// <summary>孔轴截面 Z＝W/2 的微偏（mm）。</summary>
    public const double HoleAxisPlaneOffset = 1.1000e-7;
    /// <summary>孔环匹配孔心 X 的距离上限（mm）。</summary>
    public const double HoleLoopMatchDistance = 1d;

    /// <summary>
    /// Numeric guards: the collinear pair feeds Simplify, GapZeroEps feeds Gap, the fit pair feeds
    /// Solve3 and FitTangent, OuterRadiusMatchEps feeds Bore, and the verdict pair feeds Verdict.
    /// </summary>
    public const double CollinearLengthFloor = 1e-24;
    public const double CollinearRelEps = 1e-12;
    public const double GapZeroEps = 1e-12;
    public const double FitDeterminantEps = 1e-18;
    public const double FitEdgeFloor = 1e-15;
    public const double OuterRadiusMatchEps = 1e-6;
    public const double VerdictTolerance = 1e-6;
    public const double VerdictSlack = 1e-9;

    /// <summary>
    /// Solids whose Indexed mesh is null are skipped without error, so the result can list fewer
    /// members than were passed in; chain is null-checked later, in Read.
    /// </summary>
    public static SplitCollarReadbackResult ReadSolids(
        IReadOnlyList<SplitCollarSolidResult> solids, SplitCollarChain chain)
    {
        ArgumentNullException.ThrowIfNull(solids);
        var members = new List<SplitCollarReadbackInput>();
        members.AddRange(solids.Where(s => s.Indexed is not null).Select(SplitCollarReadbackInput.FromSolid));
        return Read(members, chain, SplitCollarReadbackSource.Mesh);
    }

    /// <summary>解析模板包里的 STL 字节（二进制 STL，逐点相同值合并）。</summary>
    public static SplitCollarReadbackResult ReadStl(
        IReadOnlyList<SplitCollarStlMember> members, SplitCollarChain chain)
    {
        ArgumentNullException.ThrowIfNull(members);
        var inputs = new List<SplitCollarReadbackInput>();
        // Every STL member is parsed before any slicing, so one malformed member throws and no
        // partial result is returned.
        inputs.AddRange(members.Select(m => new SplitCollarReadbackInput(m.Role, ParseStl(m.Stl), m.Holes)));
        return Read(inputs, chain, SplitCollarReadbackSource.Stl);
    }

    /// <summary>
    /// Binary STL layout: an 80-byte header, a little-endian uint32 triangle count at offset 80,
    /// then 50-byte records of a 12-byte normal, three 12-byte float vertices and a 2-byte
    /// attribute; the normal and attribute are ignored. All triangles share one weld dictionary and
    /// vertex list, so the returned triangle array indexes into a single merged vertex buffer.
    /// </summary>
    public static SplitCollarIndexedMesh ParseStl(byte[] stl)
    {
        ArgumentNullException.ThrowIfNull(stl);
        if (stl.Length < 84) { throw new InvalidDataException("STL 字节过短。"); }
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(stl.AsSpan(80, 4));
        // The length must match exactly; the unsigned 64-bit arithmetic cannot overflow for any
        // count. For example, count 2 requires exactly 184 bytes, so text STL or trailing bytes
        // are rejected unless the length happens to fit.
        if (stl.Length != (long)(84UL + 50UL * count)) { throw new InvalidDataException("STL 长度与三角形数不符。"); }
        var index = new Dictionary<(long, long, long), int>();
        var vertices = new List<double>();
        // The checked conversion and multiply throw OverflowException instead of allocating a
        // wrapped-around array size.
        var triangles = new int[checked((int)count * 3)];
        for (var t = 0; t < count; t++)
        {
            for (var c = 0; c < 3; c++)
            {
                // Offset = 84 (header and count) + 50 per record + 12 to skip the normal + 12 per
                // corner; for t = 1, c = 2 this gives 84 + 50 + 12 + 24 = 170.
                var o = 84 + t * 50 + 12 + c * 12;
                var x = BinaryPrimitives.ReadSingleLittleEndian(stl.AsSpan(o, 4));
                var y = BinaryPrimitives.ReadSingleLittleEndian(stl.AsSpan(o + 4, 4));
                var z = BinaryPrimitives.ReadSingleLittleEndian(stl.AsSpan(o + 8, 4));
                triangles[t * 3 + c] = SplitCollarIndexedMesh.Weld(index, vertices, x, y, z);
            }
        }
        return new SplitCollarIndexedMesh(vertices.ToArray(), triangles);
    }

    /// <summary>
    /// Places the body slice halfway between the bottom face and the hole's lower edge, assuming a
    /// hole centred at W/2; the floor keeps it above zero. For W = 10 and HoleDiameter = 4, z = (5
    /// − 2)/2 = 1.5 plus the offset.
    /// </summary>
    public static double BodyPlaneZ(SplitCollarChain chain, double holeVertexRadius)
    {
        ArgumentNullException.ThrowIfNull(chain);
        var z = Math.Max(ZSliceFloor, (chain.W / 2 - chain.HoleDiameter / 2) / 2) + ZSliceOffset;
        var bridge = chain.W / 2 - holeVertexRadius; // 孔沿 Z 的桥宽
        // When the hole polygon's vertices reach lower than its nominal diameter, the plane drops
        // to half the remaining bridge. For example, vertex radius 4.5 gives bridge 0.5, and since
        // 1.5 ≥ 0.5, z becomes 0.25 plus the offset. A NaN radius (no holes) fails IsFinite and
        // leaves z unchanged.
        if (double.IsFinite(bridge) && bridge > 0 && z >= bridge) { z = bridge / 2 + ZSliceOffset; }
        return z;
    }

    /// <summary>
    /// Mid-plane between two Y values, nudged by LugPlaneOffset so it does not sit exactly on the
    /// round midpoint.
    /// </summary>
    public static double LugPlaneY(double y0, double y1) => (y0 + y1) / 2 + LugPlaneOffset;

    /// <summary>各类截面的坐标轴与截面坐标。</summary>
    public static (int Axis, double Value) SectionPlane(
        SplitCollarChain chain, SplitCollarSectionPlane kind, double holeVertexRadius)
    {
        ArgumentNullException.ThrowIfNull(chain);
        // Axis numbers index a vertex's coordinates as used by Cross and AddPoint: 0 is X, 1 is Y,
        // 2 is Z. Any kind other than Body or Lug falls through to the hole-axis plane Z = W/2.
        return kind switch
        {
            SplitCollarSectionPlane.Body => (2, BodyPlaneZ(chain, holeVertexRadius)),
            SplitCollarSectionPlane.Lug => (1, LugPlaneY(chain.HalfGap, chain.Q)),
            _ => (2, chain.W / 2 + HoleAxisPlaneOffset),
        };
    }

    /// <summary>去掉共线角点（逐点邻域两侧同方向判定）。</summary>
    public static IReadOnlyList<CadVector2> Simplify(IReadOnlyList<CadVector2> loop)
    {
        // Each vertex is judged against its original neighbours, not the filtered list, so a whole
        // run of collinear points collapses to its turning points. A vertex next to a zero-length
        // edge (scale below the floor) is kept. An empty loop returns empty.
        ArgumentNullException.ThrowIfNull(loop);
        var result = new List<CadVector2>(loop.Count);
        for (var i = 0; i < loop.Count; i++)
        {
            var a = loop[(i - 1 + loop.Count) % loop.Count];
            var b = loop[i];
            var c = loop[(i + 1) % loop.Count];
            var cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
            var scale = Hyp(b.X - a.X, b.Y - a.Y) * Hyp(c.X - b.X, c.Y - b.Y);
            // Cross divided by the product of edge lengths is the sine of the turn. Points a(0,0),
            // b(1,0), c(2,0) give cross 0, so b is dropped. With b at (1, 0.001), cross is about
            // −0.002 against scale about 1, so b is kept.
            if (scale < CollinearLengthFloor || Math.Abs(cross) > CollinearRelEps * scale) { result.Add(b); }
        }
        return result;
    }

    /// <summary>线切割：各环与竖直线 X＝x 的交点按 Y 排序后两两配成区间。</summary>
    public static IReadOnlyList<SplitCollarInterval> LineCut(
        IEnumerable<IReadOnlyList<CadVector2>> loops, double x)
    {
        ArgumentNullException.ThrowIfNull(loops);
        var ys = new List<double>();
        foreach (var loop in loops)
        {
            for (var i = 0; i < loop.Count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % loop.Count];
                // The half-open test counts a vertex lying exactly on x once, not twice. It also
                // skips edges with both ends on one side, so the division never has b.X equal to
                // a.X.
                if (a.X > x != b.X > x) { ys.Add(a.Y + (b.Y - a.Y) * (x - a.X) / (b.X - a.X)); }
            }
        }
        ys.Sort();
        var result = new List<SplitCollarInterval>(ys.Count / 2);
        // Sorted crossings are paired as (in, out), which assumes closed, non-overlapping loops;
        // an odd count leaves the last crossing unpaired. A square from (0,0) to (2,2) cut at x =
        // 1 yields the single interval [0, 2].
        for (var i = 0; i + 1 < ys.Count; i += 2) { result.Add(new SplitCollarInterval(ys[i], ys[i + 1])); }
        return result;
    }

    /// <summary>
    /// 切线圆拟合：每条边所在直线到圆心的距离等于半径，
    /// 按最小二乘解圆心 (Cx, Cy) 与半径。
    /// </summary>
    public static SplitCollarCircleFit? FitTangent(IReadOnlyList<(CadVector2 A, CadVector2 B)> edges)
    {
        // Each edge contributes one row [nx, ny, 1] · [Cx, Cy, R] = n·a, accumulated into the
        // normal equations AᵀA and Aᵀb. Example: a square of half-side 1 about the origin gives
        // AᵀA = diag(2, 2, 4) and Aᵀb = (0, 0, 4), hence centre (0, 0) and R = 1.
        ArgumentNullException.ThrowIfNull(edges);
        var ata = new double[9];
        var atb = new double[3];
        foreach (var (a, b) in edges)
        {
            double nx = b.Y - a.Y, ny = -(b.X - a.X);
            var len = Hyp(nx, ny);
            // Near-zero-length edges have no usable normal and are skipped instead of dividing by
            // zero.
            if (len < FitEdgeFloor) { continue; }
            nx /= len;
            ny /= len;
            var mx = (a.X + b.X) / 2;
            var my = (a.Y + b.Y) / 2;
            // 符号规范化：mid·n ≥ 0。
            if (nx * mx + ny * my < 0) { nx = -nx; ny = -ny; }
            var dot = nx * a.X + ny * a.Y;
            double[] row = [nx, ny, 1];
            for (var r = 0; r < 3; r++)
            {
                for (var s = 0; s < 3; s++) { ata[r * 3 + s] += row[r] * row[s]; }
                atb[r] += row[r] * dot;
            }
        }
        var x = Solve3(ata, atb);
        return x is null ? null : new SplitCollarCircleFit(x[0], x[1], x[2]);
    }

    /// <summary>代数最小二乘拟合圆。</summary>
    public static SplitCollarCircleFit? FitCircle(IReadOnlyList<CadVector2> points)
    {
        // Kåsa fit: solves x² + y² = D·x + E·y + F in least squares, then centre = (D/2, E/2) and
        // radius = √(F + cx² + cy²). Example: (1,0), (0,1), (−1,0), (0,−1) give D = E = 0 and F =
        // 1, so radius 1. Fewer than three points or collinear points make the determinant vanish
        // and return null.
        ArgumentNullException.ThrowIfNull(points);
        double sx = 0, sz = 0, sxx = 0, szz = 0, sxz = 0, sxr = 0, szr = 0, srr = 0;
        foreach (var p in points)
        {
            var r = p.X * p.X + p.Y * p.Y;
            sx += p.X; sz += p.Y; sxx += p.X * p.X; szz += p.Y * p.Y; sxz += p.X * p.Y;
            sxr += p.X * r; szr += p.Y * r; srr += r;
        }

        var sol = Solve3([sxx, sxz, sx, sxz, szz, sz, sx, sz, points.Count], [sxr, szr, srr]);
        if (sol is null) { return null; }
        var cx = sol[0] / 2;
        var cz = sol[1] / 2;
        return new SplitCollarCircleFit(cx, cz, Math.Sqrt(sol[2] + cx * cx + cz * cz));
    }

    public static SplitCollarReadbackResult Read(
        IReadOnlyList<SplitCollarReadbackInput> members, SplitCollarChain chain, SplitCollarReadbackSource source)
    {
        ArgumentNullException.ThrowIfNull(members);
        ArgumentNullException.ThrowIfNull(chain);
        // NaN is the value only when no member has any hole; BodyPlaneZ then skips its bridge
        // clamp.
        var maxHoleVertexRadius = members
            .SelectMany(m => m.Holes)
            .Select(h => h.VertexRadius)
            .DefaultIfEmpty(double.NaN)
            .Max();
        var zs = BodyPlaneZ(chain, maxHoleVertexRadius);

        var big = chain.OuterRadius;
        var rIn = chain.BoreRadius;
        // The ring probe sits midway through the wall between bore and outer radius, and the lug
        // probe midway between the outer radius and X1. mid carries no offset and serves as Bore's
        // radius threshold for inner edges.
        var rRing = (rIn + big) / 2 + RingMidOffset;
        var xLug = (big + chain.X1) / 2 + LugMidOffset;
        var mid = (rIn + big) / 2;
        var all = new List<IReadOnlyList<CadVector2>>();
        var readings = new List<SplitCollarMemberReading>(members.Count);

        foreach (var m in members)
        {
            var topology = SplitCollarSolid.Topology(m.Mesh);
            var raw = Slice(m.Mesh, 2, zs);
            var slice = new SplitCollarSlice(2, zs, [.. raw.Loops.Select(l => l with { Points = Simplify(l.Points) })]);
            // Loops from every member are pooled, so gaps and bore are measured across the
            // assembled collar, not per part.
            all.AddRange(slice.Loops.Select(l => l.Points));
            readings.Add(new SplitCollarMemberReading(
                m.Role, topology, slice, [.. m.Holes.Select(h => ReadHole(m.Mesh, h, big))]));
        }

        var gapRing = Gap(all, rRing);
        var gapLug = Gap(all, xLug);
        SplitCollarGapReading? gapRingNeg = null;
        SplitCollarGapReading? gapLugNeg = null;
        SplitCollarGapReading? bridge = null;
        // With IsS02 true, the −X probes are read as a second seam. Otherwise only the −X
        // ring-wall probe is kept, as Bridge, where Verdict expects material across Y = 0.
        if (chain.IsS02)
        {
            gapRingNeg = Gap(all, -rRing);
            gapLugNeg = Gap(all, -xLug);
        }
        else
        {
            bridge = Gap(all, -rRing);
        }
        // Every interval cut at either lug probe counts as an ear length; Verdict grades only the
        // smallest.
        var earLengths = gapLug.Intervals
            .Concat(gapLugNeg?.Intervals ?? Array.Empty<SplitCollarInterval>())
            .Select(i => i.Length)
            .ToList();

        return new SplitCollarReadbackResult
        {
            Source = source,
            Members = readings,
            Zs = zs,
            Xm = rRing,
            Xl = xLug,
            GapRing = gapRing,
            GapLug = gapLug,
            GapRingNeg = gapRingNeg,
            GapLugNeg = gapLugNeg,
            Bridge = bridge,
            EarLengths = earLengths,
            Bore = Bore(all, mid),
            MeasurementError = source == SplitCollarReadbackSource.Stl ? 2e-5 : 0d,
        };
    }

    public static SplitCollarReadbackVerdict Verdict(SplitCollarChain chain, SplitCollarReadbackResult rb)
    {
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(rb);
        var e = rb.MeasurementError;
        // tol bounds two-sided equality checks, and slack bounds how far a discrete reading may
        // fall short of the analytic value.
        var tol = VerdictTolerance + e;
        var slack = 5e-3 + e;
        var items = new List<SplitCollarReadbackItem>();

        foreach (var m in rb.Members)
        {
            var role = SplitCollarTemplateDefinition.RoleName(m.Role);
            // Keys take the form "Role.name", so each member's items stay distinct.
            Add($"{m.Role}.comps", F("{0} 连通实体数", role), m.Components, 1, Eq(m.Components == 1));
            Add($"{m.Role}.closed", F("{0} 按坐标闭合、体积为正", role), m.Valid ? 1 : 0, 1, Eq(m.Valid),
                string.Join("；", m.Topology.Problems));

            foreach (var h in m.Holes)
            {
                var label = F("{0} 孔 {1}", role, h.Index + 1);
                // The key uses the zero-based Index while the label shows it one-based, so hole 0
                // is "h0" in the key and "孔 1" in the label.
                var key = m.Role + ".h" + h.Index.ToString(CultureInfo.InvariantCulture);
                var found = h.Found;
                Add(key + ".pass", F("{0} 实际通道直径", label), h.Pass, chain.HoleDiameter,
                    Eq(found && Math.Abs(h.Pass - chain.HoleDiameter) < tol),
                    found ? "外切多边形：边到孔轴＝h/2" : F("耳中面截面上识别到 {0} 个孔环（应恰为 1 个）", h.Matches));
                // Both |Cx| against Xb and Cz against W/2 must pass; Cz appears only in the note.
                Add(key + ".axis", F("{0} 孔轴 |X|", label), Math.Abs(h.Cx), chain.Xb,
                    Eq(found && Math.Abs(Math.Abs(h.Cx) - chain.Xb) < tol && Math.Abs(h.Cz - chain.W / 2) < tol),
                    "Z " + Fmt(h.Cz, 6));
                Add(key + ".end", F("{0} 到耳端 tEnd（离散）", label), h.End, chain.TEnd,
                    found ? Discrete(h.End, chain.TEnd, 1.2) : SplitCollarReadbackState.Bad);
                Add(key + ".z", F("{0} 到上下端面 tZ（离散）", label), h.ZMin, chain.TZ,
                    found ? Discrete(h.ZMin, chain.TZ, 1.2) : SplitCollarReadbackState.Bad);

                SplitCollarReadbackState ringState;
                // A missing hole or a non-finite ring gap is Bad.
                if (!found || !double.IsFinite(h.RingGap))
                {
                    ringState = SplitCollarReadbackState.Bad;
                }
                else if (h.RingGap > 1e-6 - e)
                {
                    // One-sided check: a reading may exceed HoleBridge by any amount but fall
                    // short by at most slack. HoleBridge 0.5 with RingGap 0.498 on mesh input
                    // gives 0.002 ≤ 0.005, so Ok.
                    ringState = chain.HoleBridge - h.RingGap <= slack + VerdictSlack
                        ? SplitCollarReadbackState.Ok : SplitCollarReadbackState.Bad;
                }
                else
                {
                    // A ring gap at or below about zero is Low when the design itself has no
                    // bridge, otherwise Unconfirmed.
                    ringState = chain.HoleBridge <= 1e-6
                        ? SplitCollarReadbackState.Low : SplitCollarReadbackState.Unconfirmed;
                }
                Add(key + ".ring", F("{0} 内缘到外圆半径 R（孔只切耳）", label), h.RingGap, chain.HoleBridge,
                    ringState, "外切多边形顶点比 h/2 多至多一个弦高");
            }
        }

        var gap = rb.GapRing.Width;
        var gapLug = rb.GapLug.Width;
        Add("gap", "自由缝（+X 环壁处／耳区）", gap, chain.Gap,
            Eq(Math.Abs(gap - chain.Gap) < tol && Math.Abs(gapLug - chain.Gap) < tol), F("耳区 {0}", Fmt(gapLug, 6)));
        if (chain.IsS02)
        {
            var gapNeg = rb.GapRingNeg?.Width ?? double.NaN;
            var gapLugNeg = rb.GapLugNeg?.Width ?? double.NaN;
            Add("gapN", "−X 侧接缝（环壁处／耳区）", gapNeg, chain.Gap,
                Eq(Math.Abs(gapNeg - chain.Gap) < tol && Math.Abs(gapLugNeg - chain.Gap) < tol),
                F("耳区 {0}", Fmt(gapLugNeg, 6)));
        }
        else
        {
            var cover = rb.Bridge?.Cover ?? false;
            Add("bridge", "−X 背桥（Y＝0 处有材料）", cover ? 1 : 0, 1, Eq(cover));
        }

        var ear = rb.EarLengths.Count > 0 ? rb.EarLengths.Min() : double.NaN;
        SplitCollarReadbackState earState;
        // Written as a negated less-than so that a NaN ear (no lug intervals) lands in Bad.
        if (!(Math.Abs(ear - chain.TEar) < tol))
        {
            earState = SplitCollarReadbackState.Bad;
        }
        else if (ear >= 1.999999999 - e)
        {
            earState = SplitCollarReadbackState.Ok;
        }
        else
        {
            // An ear within tolerance but under about 2 is Unconfirmed if the design calls for at
            // least 2, and Low if the design itself is thinner.
            earState = chain.TEar >= 1.999999999 ? SplitCollarReadbackState.Unconfirmed : SplitCollarReadbackState.Low;
        }
        Add("ear", "耳厚 tEar（耳区截线）", ear, chain.TEar, earState);

        if (rb.Bore is { } bore)
        {
            // The bore centre's distance from the origin must be within tol of zero.
            var offset = Hyp(bore.Cx, bore.Cy);
            Add("bore.c", "剩余圆弧共同圆心偏移", offset, 0, Eq(offset < tol));
            Add("bore.d", "剩余圆弧共同直径（切线拟合）", bore.Dh, chain.Dh, Eq(Math.Abs(bore.Dh - chain.Dh) < tol));
            Add("bore.pass", "最小通径（共同圆心到内孔边 ×2）", bore.Pass, chain.Dh, Eq(Math.Abs(bore.Pass - chain.Dh) < tol));
            Add("ring", "环壁最薄 tRing（离散）", bore.TRing, chain.TRing, Discrete(bore.TRing, chain.TRing, 1.2),
                "外圆内接：边中点比 R 小至多一个弦高");
        }
        else
        {
            Add("bore.c", "剩余圆弧共同圆心", double.NaN, 0, SplitCollarReadbackState.Bad, "没有可识别的内孔边");
        }

        return new SplitCollarReadbackVerdict(rb.Source, items);

        SplitCollarReadbackState Eq(bool ok) => ok ? SplitCollarReadbackState.Ok : SplitCollarReadbackState.Bad;

        void Add(string key, string name, double meas, double ana, SplitCollarReadbackState state, string note = "")
            => items.Add(new SplitCollarReadbackItem(key, name, state, meas, ana, note));

        // At or above lim, the reading passes if it falls short of ana by at most slack. Below lim
        // it cannot be confirmed: Unconfirmed if the design reaches lim, otherwise Low. With lim
        // 1.2: meas 1.5, ana 1.503 gives Ok; meas 1.0, ana 1.5 gives Unconfirmed; meas 1.0, ana
        // 1.0 gives Low.
        SplitCollarReadbackState Discrete(double meas, double ana, double lim)
        {
            if (!double.IsFinite(meas)) { return SplitCollarReadbackState.Bad; }
            if (meas >= lim - VerdictSlack - e)
            {
                return ana - meas <= slack + VerdictSlack ? SplitCollarReadbackState.Ok : SplitCollarReadbackState.Bad;
            }
            return ana >= lim - VerdictSlack ? SplitCollarReadbackState.Unconfirmed : SplitCollarReadbackState.Low;
        }
    }

    static SplitCollarHoleReading ReadHole(
        SplitCollarIndexedMesh mesh, SplitCollarSolidHole hd, double big)
    {
        var y = LugPlaneY(hd.Y0, hd.Y1);
        // The slice is taken on axis 1 at the hole's lug mid-plane. Its points are swapped below
        // so that X is the first coordinate and Z the second, matching the comparisons against
        // hd.Xc and W/2.
        var slice = Slice(mesh, 1, y);
        // Positive-area loops are treated as material outlines; negative-area loops are candidate
        // hole boundaries.
        var solids = slice.Loops
            .Where(l => l.SignedArea > 0)
            .Select(l => l.Points.Select(p => new CadVector2(p.Y, p.X)).ToArray())
            .ToList();

        SplitCollarHoleReading? core = null;
        var matches = 0;
        foreach (var loop in slice.Loops)
        {
            if (loop.SignedArea >= 0) { continue; }
            var pts = Simplify(loop.Points).Select(p => new CadVector2(p.Y, p.X)).ToArray();
            if (pts.Length == 0) { continue; }
            var cx = pts.Average(p => p.X);
            var cz = pts.Average(p => p.Y);
            // Matching uses the vertex average, not the area centroid, and only its X; any hole
            // loop within 1 mm counts.
            if (Math.Abs(cx - hd.Xc) > HoleLoopMatchDistance) { continue; }
            matches++;
            // Only the first match is measured; later matches just raise the count that decides
            // Found.
            if (core is not null) { continue; }

            var inscribed = double.PositiveInfinity;
            for (var i = 0; i < pts.Length; i++)
            {
                // The smallest distance from the centre to any edge is the inscribed radius, so 2
                // × inscribed is the clear passage diameter.
                inscribed = Math.Min(inscribed, SegmentDistance(cx, cz, pts[i], pts[(i + 1) % pts.Length]));
            }
            var center = new CadVector2(cx, cz);
            // The enclosing material loop gives the distances to the lug end and to both faces;
            // without one, these stay NaN.
            var outer = solids.FirstOrDefault(o => Inside(center, o));
            var minX = pts.Min(p => p.X);
            var maxX = pts.Max(p => p.X);
            var minZ = pts.Min(p => p.Y);
            var maxZ = pts.Max(p => p.Y);
            var end = double.NaN;
            var zLow = double.NaN;
            var zHigh = double.NaN;
            if (outer is not null)
            {
                var outerMinX = outer.Min(p => p.X);
                var outerMaxX = outer.Max(p => p.X);
                var outerMinZ = outer.Min(p => p.Y);
                var outerMaxZ = outer.Max(p => p.Y);
                // The lug end lies toward +X for a hole at positive Xc and toward −X otherwise, so
                // the margin is measured on that side.
                end = hd.Xc > 0 ? outerMaxX - maxX : minX - outerMinX;
                zLow = minZ - outerMinZ;
                zHigh = outerMaxZ - maxZ;
            }
            core = new SplitCollarHoleReading(hd.Index, true, 1, y, cx, cz, 2 * inscribed, end, zLow, zHigh,
                pts.Min(p => Math.Abs(p.X)) - big, pts.Length);
        }
        return core is null
            ? new SplitCollarHoleReading(hd.Index, false, 0, y, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, 0)
            : core with { Found = matches == 1, Matches = matches };
    }

    static SplitCollarGapReading Gap(IEnumerable<IReadOnlyList<CadVector2>> loops, double x)
    {
        var intervals = LineCut(loops, x);
        var below = double.NegativeInfinity;
        var above = double.PositiveInfinity;
        var cover = false;
        foreach (var v in intervals)
        {
            // below takes the highest interval top at or under Y ≈ 0, and above takes the lowest
            // bottom at or over it. Intervals [−5, −0.3] and [0.3, 5] give width 0.6. With no
            // interval above, width is +∞.
            if (v.Hi <= GapZeroEps && v.Hi > below) { below = v.Hi; }
            if (v.Lo >= -GapZeroEps && v.Lo < above) { above = v.Lo; }
            // An interval straddling Y = 0 means material closes the probe line, so the width is
            // reported as 0.
            cover |= v.Lo < 0 && v.Hi > 0;
        }
        return new SplitCollarGapReading(x, cover, below, above, cover ? 0 : above - below, intervals);
    }

    static SplitCollarBoreReading? Bore(IReadOnlyList<IReadOnlyList<CadVector2>> loops, double rIn)
    {
        var edges = new List<(CadVector2, CadVector2)>();
        foreach (var loop in loops)
        {
            for (var i = 0; i < loop.Count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % loop.Count];
                // Only edges with both endpoints inside the threshold (mid from Read) feed the
                // bore fit; at least three are needed.
                if (Hyp(a.X, a.Y) < rIn && Hyp(b.X, b.Y) < rIn) { edges.Add((a, b)); }
            }
        }
        var fit = edges.Count >= 3 ? FitTangent(edges) : null;
        if (fit is null) { return null; }

        // The nearest bore edge to the fitted centre sets the passage radius.
        var inner = edges.Min(edge => SegmentDistance(fit.Cx, fit.Cy, edge.Item1, edge.Item2));

        CadVector2? far = null;
        foreach (var loop in loops)
        {
            foreach (var p in loop)
            {
                // The outer radius is taken from the point with the largest |Y| among those within
                // the threshold of the centre in X.
                if (Math.Abs(p.X - fit.Cx) < rIn && (far is null || Math.Abs(p.Y) > Math.Abs(far.Value.Y)))
                {
                    far = p;
                }
            }
        }
        var outer = far is { } f ? Hyp(f.X - fit.Cx, f.Y - fit.Cy) : double.NaN;

        var thinnest = double.PositiveInfinity;
        foreach (var loop in loops)
        {
            for (var i = 0; i < loop.Count; i++)
            {
                var s = loop[i];
                var t = loop[(i + 1) % loop.Count];
                // Edges with both ends on the outer radius are taken as the outer polygon; the
                // nearest of them minus inner gives the thinnest wall, or NaN if none match.
                if (Math.Abs(Hyp(s.X - fit.Cx, s.Y - fit.Cy) - outer) < OuterRadiusMatchEps &&
                    Math.Abs(Hyp(t.X - fit.Cx, t.Y - fit.Cy) - outer) < OuterRadiusMatchEps)
                {
                    thinnest = Math.Min(thinnest, SegmentDistance(fit.Cx, fit.Cy, s, t));
                }
            }
        }
        var ring = double.IsFinite(thinnest) ? thinnest - inner : double.NaN;
        return new SplitCollarBoreReading(fit.Cx, fit.Cy, fit.Radius, 2 * inner, edges.Count, outer, ring);
    }

    static double[]? Solve3(double[] m, double[] b)
    {
        static double Det(double[] m) => m[0] * (m[4] * m[8] - m[5] * m[7])
                                        - m[1] * (m[3] * m[8] - m[5] * m[6])
                                        + m[2] * (m[3] * m[7] - m[4] * m[6]);
        var d = Det(m);
        // The negated comparison also returns null for a NaN determinant.
        if (!(Math.Abs(d) >= FitDeterminantEps))
        {
            return null;
        }
        double[] x = new double[3];
        // Cramer's rule on a row-major 3×3 matrix: column k is replaced by b, and that determinant
        // is divided by d.
        for (var k = 0; k < 3; k++)
        {
            var mk = (double[])m.Clone();
            for (var i = 0; i < 3; i++) { mk[i * 3 + k] = b[i]; }
            x[k] = Det(mk) / d;
        }
        return x;
    }

    static string F(string pattern, params object[] args) => SplitCollarSolidText.Format(pattern, args);

    /// <summary>
    /// Order-independent key for an edge: the smaller index comes first. With nv = 10, (7,3) and
    /// (3,7) both give 37.
    /// </summary>
    static long EdgeKey(int a, int b, long nv)
        => a < b ? a * nv + b : b * nv + a;

    static (double X, double Y, double Z) Cross(
        IReadOnlyList<double> v, int a, int b, int axis, double value)
    {
        // Ordering by vertex index makes an edge shared by two triangles yield bit-identical
        // points from either side.
        var (lo, hi) = a < b ? (a, b) : (b, a);
        var da = v[lo * 3 + axis] - value;
        var db = v[hi * 3 + axis] - value;
        if (da == 0) { return (v[lo * 3], v[lo * 3 + 1], v[lo * 3 + 2]); }
        if (db == 0) { return (v[hi * 3], v[hi * 3 + 1], v[hi * 3 + 2]); }
        // Linear interpolation to the plane: lo at z = 0, hi at z = 2, value 0.5 gives da = −0.5,
        // db = 1.5, t = 0.25.
        var t = da / (da - db);
        return (v[lo * 3] + (v[hi * 3] - v[lo * 3]) * t,
            v[lo * 3 + 1] + (v[hi * 3 + 1] - v[lo * 3 + 1]) * t,
            v[lo * 3 + 2] + (v[hi * 3 + 2] - v[lo * 3 + 2]) * t);
    }

    static (double X, double Y, double Z) Rate(IReadOnlyList<double> v, int a, int b, int axis)
    {
        // Change of each coordinate per unit of the axis coordinate along a→b; an edge flat in
        // that axis divides by zero and yields infinities or NaN.
        var d = v[b * 3 + axis] - v[a * 3 + axis];
        return ((v[b * 3] - v[a * 3]) / d, (v[b * 3 + 1] - v[a * 3 + 1]) / d, (v[b * 3 + 2] - v[a * 3 + 2]) / d);
    }

    static void AddPoint(
        Dictionary<long, CadVector2> points, List<long> order,
        long key, (double X, double Y, double Z) p, int u0, int u1)
    {
        // The first point stored for a key wins, and order keeps insertion order for later loop
        // walking.
        if (points.ContainsKey(key)) { return; }
        double u;
        // Projects to 2D by picking coordinates u0 and u1, with 0 for X, 1 for Y and anything else
        // for Z.
        if (u0 == 1) { u = p.Y; } else if (u0 == 0) { u = p.X; } else { u = p.Z; }
        double v;
        if (u1 == 1) { v = p.Y; } else if (u1 == 0) { v = p.X; } else { v = p.Z; }
        points.Add(key, new CadVector2(u, v));
        order.Add(key);
    }

    static double Area(List<CadVector2> pts)
    {
        var s = 0d;
        for (var i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            var q = pts[(i + 1) % pts.Count];
            s += p.X * q.Y - q.X * p.Y;
        }
        // Shoelace formula: positive for counter-clockwise loops, which is the sign ReadHole
        // relies on.
        return s / 2;
    }

    static double SegmentDistance(double px, double py, CadVector2 a, CadVector2 b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;
        // The projection parameter is clamped to the segment; a zero-length segment measures to
        // its single point.
        var t = len2 > 0 ? Math.Clamp(((px - a.X) * dx + (py - a.Y) * dy) / len2, 0, 1) : 0;
        return Hyp(px - (a.X + t * dx), py - (a.Y + t * dy));
    }

    static bool Inside(CadVector2 p, IReadOnlyList<CadVector2> poly)
    {
        var inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var a = poly[i];
            var b = poly[j];
            // Even-odd ray cast toward +X; points exactly on an edge may land either way.
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    static double Hyp(double x, double y) => Math.Sqrt(x * x + y * y);

    static string Fmt(double v, int digits)
    {
        // Non-finite values print as "NaN", including infinities.
        if (!double.IsFinite(v)) { return "NaN"; }
        var r = Math.Round(v, digits);
        // Rounding before the check turns tiny negatives into "0", not "-0". For example,
        // 0.1234567 with 6 digits prints 0.123457.
        return (r == 0 ? 0d : r).ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);
    }
}
