/*
 * Measures an exported bushing mesh, given as an in-memory mesh or as binary STL bytes, by cutting
 * it with horizontal planes rather than rebuilding the solid. Read gets the bounding box from the
 * topology check, asks SlicePlanes for heights, then runs Slice and Measure once per height to get
 * one row each. From the ring rows it takes the minimum bore and wall, the largest centroid offset
 * and outer radius, and the flange step when the chain is S02. Verdict then compares that result
 * with the chain parameters and a fixed wall threshold. All members are static and share no
 * mutable state.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>
/// 导出后复核（<c>§2.6</c> 第 8 步、<c>§4.3</c>）：不重建几何，只对导出的网格切片量取实测壁厚、贯通、
/// 连通性与同轴度。所有切片平面取各断面平面，并向两侧偏移 <c>5e-07</c>（<c>§2.6</c> 规则 1），避免平面恰好
/// 贴着板质心而只剩一条内环线。
/// </summary>
public static class BushingReadback
{
    /// <summary>
    /// Each break plane is sampled at this distance below and above it, never exactly on it.
    /// </summary>
    public const double SliceOffset = 5e-7;
    /// <summary>
    /// Planes closer than this to the previously kept plane are dropped, and a row counts as
    /// holding the minimum when it is within this of it.
    /// </summary>
    public const double MinimumTieEps = 1e-12;
    public const double SlicePlaneDedupEps = 1e-12;
    public const double PassSlack = 1e-9;
    public const double LengthSlack = 1e-9;
    public const double CoaxTolerance = 1e-6;

    /// <summary>直接对鉴定通过的网格复核，用于自动铸造后的导出快照。</summary>
    public static BushingReadbackResult ReadMesh(CadMeshData mesh, BushingChain chain, int? segments) =>
    Read(BushingIndexedMesh.FromMesh(mesh), chain, BushingReadbackSource.Mesh, segments);

    /// <summary>从已写出的 STL 字节复核，供批量铸造与用户落盘文件对账。</summary>
    public static BushingReadbackResult ReadStl(byte[] stl, BushingChain chain, int? segments = null) =>
        Read(ParseStl(stl), chain, BushingReadbackSource.Stl, segments);

    /// <summary>按 STL 几何拆分顶点；另存副本等情形的位级相同顶点会被重用。</summary>
    public static BushingIndexedMesh ParseStl(byte[] stl)
    {
        ArgumentNullException.ThrowIfNull(stl);
        // Binary STL has an 80-byte header and a 4-byte triangle count. Each triangle takes 50
        // bytes: a 12-byte normal, three 12-byte vertices and a 2-byte attribute.
        if (stl.Length < 84) throw new InvalidDataException("STL 字节过短。");
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(stl.AsSpan(80, 4));
        // The length must match exactly. For example, a count of 2 requires 184 bytes. The sum is
        // formed in ulong so a huge count cannot wrap.
        if (stl.Length != (long)(84UL + 50UL * count)) throw new InvalidDataException("STL 长度与三角形数不符。");
        var index = new Dictionary<(long X, long Y, long Z), int>();
        List<double> positions = [];
        // Inside checked, both the uint-to-int cast and the multiply throw OverflowException
        // instead of wrapping.
        var triangles = new int[checked((int)count * 3)];
        for (int t = 0; t < count; t++)
        {
            for (int v = 0; v < 3; v++)
            {
                // This skips the normal. For example, t=1 and v=2 give 84+50+12+24=170.
                int offset = 84 + t * 50 + 12 + v * 12;
                float x = BinaryPrimitives.ReadSingleLittleEndian(stl.AsSpan(offset, 4));
                float y = BinaryPrimitives.ReadSingleLittleEndian(stl.AsSpan(offset + 4, 4));
                float z = BinaryPrimitives.ReadSingleLittleEndian(stl.AsSpan(offset + 8, 4));
                // The shared dictionary lets triangles that name the same coordinates receive the
                // same vertex index, which Slice needs to join segments.
                triangles[t * 3 + v] = BushingIndexedMesh.Weld(index, positions, x, y, z);
            }
        }
        return new([.. positions], triangles);
    }
    /// <summary>断面平面集合：各断面平面及其 ±<see cref="SliceOffset"/>（<c>§2.6</c> 规则 1），外加相邻
    /// 断面平面的严格中点（兼作 <c>§4.2 I-6</c> 的法兰截面）。</summary>
    public static IReadOnlyList<double> SlicePlanes(BushingChain chain, double zmin, double zmax)
    {
        ArgumentNullException.ThrowIfNull(chain);
        IReadOnlyList<double> breaks = BushingProfile.Of(chain).BreakPlanes;
        List<double> all = [];
        foreach (double b in breaks)
        {
            foreach (double z in new[] { b - SliceOffset, b + SliceOffset })
            {
                // Offset planes outside the open interval (zmin, zmax) are discarded. Midpoints
                // between neighbouring breaks are added below without a range check.
                if (z > zmin && z < zmax) all.Add(z);
            }
        }
        for (int i = 0; i + 1 < breaks.Count; i++) all.Add((breaks[i] + breaks[i + 1]) / 2.0);
        all.Sort();
        var deduped = new List<double>(all.Count);
        foreach (double z in all)
        {
            // After sorting, a value is compared with the last kept value, so a run of near-equal
            // values collapses to its first member.
            if (deduped.Count == 0 || z - deduped[^1] > MinimumTieEps) deduped.Add(z);
        }
        return deduped;
    }

    /// <summary>纵向断面：严格穿过 <paramref name="z0"/> 的三角形边线性插值到该平面上，
    /// 再按边--三角形邻接拼接为闭合环。</summary>
    public static BushingSlice Slice(BushingIndexedMesh mesh, double z0)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        IReadOnlyList<double> positions = mesh.Positions;
        IReadOnlyList<int> triangles = mesh.Triangles;
        long vertexCount = mesh.VertexCount;
        var points = new Dictionary<long, CadVector2>();
        var edges = new List<(long A, long B)>();
        Span<long> pts = stackalloc long[3];
        for (int t = 0; t < mesh.TriangleCount; t++)
        {
            int crossings = 0;
            for (int k = 0; k < 3; k++)
            {
                int a = triangles[t * 3 + k];
                int b = triangles[t * 3 + (k + 1) % 3];
                // A vertex exactly at z0 counts as below. The two booleans therefore always differ
                // on zero or two edges of a triangle.
                bool abv = positions[a * 3 + 2] > z0;
                bool bbv = positions[b * 3 + 2] > z0;
                if (abv == bbv) continue;
                int lo = Math.Min(a, b), hi = Math.Max(a, b);
                // Keying on the unordered pair (lo, hi) gives both triangles sharing an edge the
                // same key and the same cut point. The loop walk relies on this to connect
                // segments.
                long key = lo * vertexCount + hi;
                if (!points.ContainsKey(key))
                {
                    double az = positions[lo * 3 + 2], bz = positions[hi * 3 + 2];
                    // Interpolation always runs from lo to hi, so the point does not depend on
                    // which triangle reached the edge first. Example: az=0, bz=2, z0=0.5 gives
                    // f=0.25.
                    double f = (z0 - az) / (bz - az);
                    points.Add(key, new((positions[lo * 3] + f * (positions[hi * 3] - positions[lo * 3])),
                        (positions[lo * 3 + 1] + f * (positions[hi * 3 + 1] - positions[lo * 3 + 1]))));
                }
                if (crossings < 3) pts[crossings] = key;
                crossings++;
            }
            // Each triangle cut by the plane contributes one segment joining its two crossing
            // points.
            if (crossings == 2) edges.Add((pts[0], pts[1]));
        }
        // Maps each cut point to the segments touching it, with Side recording whether it is the
        // segment's first or second end.
        var byKey = new Dictionary<long, List<(int EdgeIdx, int Side)>>();
        for (int e = 0; e < edges.Count; e++)
        {
            foreach ((long key, int side) in new[] { (edges[e].A, 0), (edges[e].B, 1) })
            {
                if (!byKey.TryGetValue(key, out var l)) { l = []; byKey.Add(key, l); }
                l.Add((e, side));
            }
        }

        var used = new bool[edges.Count];
        List<BushingSliceLoop> loops = [];
        int incomplete = 0;
        for (int start = 0; start < edges.Count; start++)
        {
            if (used[start]) continue;
            used[start] = true;
            var keys = new List<long> { edges[start].A, edges[start].B };
            long here = edges[start].B;
            bool closed = false;
            // The walk repeatedly takes the first unused segment at the current point and moves to
            // its far end. The guard caps the steps at edges.Count+5.
            for (int guard = 0; guard++ < edges.Count + 5;)
            {
                int nextEdge = -1, nextSide = 0;
                foreach ((int edge, int side) in byKey[here])
                {
                    if (!used[edge]) { nextEdge = edge; nextSide = side; break; }
                }
                if (nextEdge < 0) break;
                used[nextEdge] = true;
                long other = nextSide == 0 ? edges[nextEdge].B : edges[nextEdge].A;
                // Returning to the start point closes the loop without repeating that point in
                // keys.
                if (other == keys[0]) { closed = true; break; }
                keys.Add(other);
                here = other;
            }
            // A walk that runs out of segments is still kept as a loop, but it is also counted as
            // incomplete.
            if (!closed) incomplete++;
            var pl = keys.Select(k => points[k]).ToArray();
            loops.Add(new(pl, Math.Abs(Area(pl)), Centroid(pl)));
        }
        // Sorting by absolute area, largest first, makes Loops[0] the outer boundary and Loops[1]
        // the bore in Measure.
        loops.Sort((a, b) => b.Area.CompareTo(a.Area));
        return new(z0, loops, incomplete);
    }
    public static BushingReadbackRow Measure(BushingSlice slice)
    {
        ArgumentNullException.ThrowIfNull(slice);
        if (!slice.IsRing)
        {
            // A non-ring slice keeps only its counts and the largest loop's area, which is NaN
            // when there are no loops. Every other measurement is NaN.
            double area = slice.Loops.Count > 0 ? slice.Loops[0].Area : double.NaN;
            return new(slice.Z, slice.Loops.Count, slice.Open, double.NaN, double.NaN, double.NaN, area, double.NaN);
        }
        BushingSliceLoop outer = slice.Loops[0], inner = slice.Loops[1];
        // Twice the distance from the axis to the nearest bore edge, which is the diameter of the
        // largest axis-centred circle fitting the bore.
        double pass = 2.0 * AxisDistance(inner.Points);
        double wall = LoopDistance(outer.Points, inner.Points);
        // Measured at loop vertices only, so it is the largest vertex distance from the axis.
        double outerRadius = outer.Points.Max(p => Math.Sqrt(p.X * p.X + p.Y * p.Y));
        // The worse of the outer and inner centroid offsets from the axis.
        double coax = Math.Max(Norm(outer.Centroid), Norm(inner.Centroid));
        return new(slice.Z, 2, 0, pass, wall, outerRadius, outer.Area, coax);
    }

    /// <summary>对同一份网格产出实测结果。网格必须是保留奇异验收体的拓扑成功样本。</summary>
    public static BushingReadbackResult Read(BushingIndexedMesh mesh, BushingChain chain, BushingReadbackSource source, int? segments)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(chain);
        var topology = BushingSolid.Topology(mesh);
        double zmin = topology.Box.Z0, zmax = topology.Box.Z1;
        // Rows keep the ascending plane order, so PassAt and WallAt report the lowest tied height.
        var rows = SlicePlanes(chain, zmin, zmax).Select(z => Measure(Slice(mesh, z))).ToList();
        var good = rows.Where(r => r.IsRing).ToList();
        // Returns NaN when no slice is a ring, which flows into Pass and Wall.
        double Min(Func<BushingReadbackRow, double> f) => good.Count > 0 ? good.Min(f) : double.NaN;

        double? flangeThickness = null, flangeStepZ = null;
        bool flangeStepConfirmed = false;
        if (chain.IsS02)
        {
            var step = FlangeStep(mesh, rows, zmin, zmax);
            flangeStepZ = step.Z;
            flangeStepConfirmed = step.Confirmed;
            // With no candidate step, the thickness becomes NaN rather than null.
            flangeThickness = flangeStepZ is { } z ? z - zmin : double.NaN;
        }

        double? chordBound = null;
        if (segments is { } n && n > 0)
        {
            // Sagitta of a chord spanning 2π/n on the larger radius. Example: r=10 and n=64 give
            // 10·(1−cos(π/64)) ≈ 0.01205.
            chordBound = Math.Max(chain.R, chain.Rf) * (1.0 - Math.Cos(Math.PI / n));
        }
        var result = new BushingReadbackResult
        {
            Source = source,
            Topology = topology,
            FlangeThickness = flangeThickness,
            FlangeStepZ = flangeStepZ,
            FlangeStepConfirmed = flangeStepConfirmed,
            Pass = Min(r => r.Pass),
            PassAt = double.IsNaN(Min(r => r.Pass)) ? null : good.FirstOrDefault(r => Math.Abs(r.Pass - Min(r => r.Pass)) <= MinimumTieEps)?.Z,
            Wall = Min(r => r.Wall),
            WallAt = double.IsNaN(Min(r => r.Wall)) ? null : good.FirstOrDefault(r => Math.Abs(r.Wall - Min(r => r.Wall)) <= MinimumTieEps)?.Z,
            Coax = good.Count > 0 ? good.Max(r => r.Coax) : double.NaN,
            OuterRadiusMax = good.Count > 0 ? good.Max(r => r.OuterRadiusMax) : double.NaN,
            Rows = rows,
            Segments = segments,
            ChordBound = chordBound,
            MeasurementError = CoaxTolerance + (source == BushingReadbackSource.Stl ? 2e-5 : 0.0)
        };
        // MeasurementError adds 2e-5 for STL sources, whose coordinates are single-precision
        // floats.
        return result;
    }

    /// <summary>逐阈值联合判定（<c>§2.6</c> 停机线 ⑤）。实测壁不低于壁厚阈值时通过；低于阈值时，
    /// 若最小壁厚参数本身也低于阈值则判失败，否则仅告警。</summary>
    public static BushingReadbackVerdict Verdict(BushingChain chain, BushingReadbackResult rb, BushingWallMinimum wallMinimum)
    {
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(rb);
        ArgumentNullException.ThrowIfNull(wallMinimum);
        // The fixed wall threshold. Both the measured wall and the requested minimum W are tested
        // against it.
        const double wallTolerance = 1.2;
        double slack = PassSlack;
        bool imported = rb.Source == BushingReadbackSource.Stl;
        // The negated comparison also makes a NaN W count as under the minimum.
        bool underMinimum = !(wallMinimum.W >= wallTolerance - slack);
        // A NaN or negative wall is Unconfirmed. Example: W=1.0 and wall=1.05 give Bad, while
        // W=1.5 and wall=1.1 give Unconfirmed.
        var wallState = !(rb.Wall >= 0d) ? BushingReadbackState.Unconfirmed
            : rb.Wall >= wallTolerance - slack ? BushingReadbackState.Ok
            : underMinimum ? BushingReadbackState.Bad : BushingReadbackState.Unconfirmed;
        double passError = rb.MeasurementError;
        // STL sources get 4e-5 more length slack. The flange thickness check uses the same slack.
        double lengthSlack = LengthSlack + (imported ? 4e-5 : 0.0);
        var items = new List<BushingReadbackItem>
        {
            new("wall", wallState, rb.Wall, wallMinimum.W, (rb.ChordBound ?? 0.0) + passError, "导出级最薄材料"),
            new("pass", Math.Abs(rb.Pass - chain.Dh) <= 2.0 * passError + slack ? BushingReadbackState.Ok : BushingReadbackState.Bad, rb.Pass, chain.Dh, 2.0 * passError, "最小通径"),
            new("len", Math.Abs(rb.Length - chain.L) <= lengthSlack ? BushingReadbackState.Ok : BushingReadbackState.Bad, rb.Length, chain.L, null, "总长")
        };
        if (chain.IsS02)
        {
            // A missing thickness becomes NaN, and since every comparison with NaN is false, the
            // tf item is Bad.
            double tf = rb.FlangeThickness ?? double.NaN;
            items.Add(new("tf", Math.Abs(tf - chain.Tf) <= lengthSlack ? BushingReadbackState.Ok : BushingReadbackState.Bad, tf, chain.Tf, null, "法兰厚度"));
        }
        // The coax limit equals MeasurementError for the same source.
        items.Add(new("coax", rb.Coax <= CoaxTolerance + (imported ? 2e-5 : 0.0) ? BushingReadbackState.Ok : BushingReadbackState.Bad, rb.Coax, 0.0, null, "内外圆同轴（截面形心偏移）"));
        items.Add(new("comps", rb.Components == 1 && rb.Valid ? BushingReadbackState.Ok : BushingReadbackState.Bad, rb.Components, 1.0, null, "连通实体数"));
        items.Add(new("through", rb.BadSlices.Count == 0 ? BushingReadbackState.Ok : BushingReadbackState.Bad, rb.SliceCount - rb.BadSlices.Count, rb.SliceCount, null, "贯通孔（每个截面恰为外环＋孔环）"));
        return new(items, underMinimum);
    }

    /// <summary>法兰台阶平面：取包围盒内部朝上的水平三角形所在高度；首个下方外环面积大于上方外环面积的高度
    /// 确认为台阶，否则返回最低候选并标为未确认。</summary>
    private static (double? Z, bool Confirmed) FlangeStep(BushingIndexedMesh mesh, IReadOnlyList<BushingReadbackRow> rows, double zmin, double zmax)
    {
        IReadOnlyList<double> positions = mesh.Positions;
        IReadOnlyList<int> triangles = mesh.Triangles;
        var planes = new SortedSet<double>();
        for (int t = 0; t < mesh.TriangleCount; t++)
        {
            int A = triangles[t * 3] * 3, B = triangles[t * 3 + 1] * 3, C = triangles[t * 3 + 2] * 3;
            double z = positions[A + 2];
            // Only exactly level triangles strictly between the end faces qualify, which excludes
            // the top and bottom caps.
            if (positions[B + 2] != z || positions[C + 2] != z || z <= zmin || z >= zmax) continue;
            // This is twice the signed XY area. It is positive when the vertices run
            // counter-clockwise seen from above, the winding of an upward-facing triangle under
            // the right-hand rule.
            double area = (positions[B] - positions[A]) * (positions[C + 1] - positions[A + 1]) - (positions[B + 1] - positions[A + 1]) * (positions[C] - positions[A]);
            if (area > 0) planes.Add(z);
        }
        if (planes.Count == 0) return (null, false);
        var outer = rows.Where(r => r.IsRing).ToList();
        // Candidates are checked lowest first, against the nearest ring rows below and above. The
        // first one where the outer area shrinks going up is the step.
        foreach (double z in planes)
        {
            var below = outer.LastOrDefault(r => r.Z < z);
            var above = outer.FirstOrDefault(r => r.Z > z);
            if (below is not null && above is not null && below.OuterArea > above.OuterArea) return (z, true);
        }
        return (planes.Min, false);
    }
    /// <summary>
    /// Shoelace formula, which is positive for counter-clockwise loops. Slice takes its absolute
    /// value.
    /// </summary>
    private static double Area(CadVector2[] l)
    {
        double twice = 0;
        for (int i = 0; i < l.Length; i++)
        {
            var a = l[i];
            var b = l[(i + 1) % l.Length];
            twice += a.X * b.Y - b.X * a.Y;
        }
        return twice / 2;
    }

    private static CadVector2 Centroid(CadVector2[] l)
    {
        double twice = 0, x = 0, y = 0;
        for (int i = 0; i < l.Length; i++)
        {
            var a = l[i];
            var b = l[(i + 1) % l.Length];
            double cross = a.X * b.Y - b.X * a.Y;
            twice += cross;
            x += (a.X + b.X) * cross;
            y += (a.Y + b.Y) * cross;
        }
        // A zero-area loop has no centroid, so it yields NaN coordinates.
        return twice == 0 ? new(double.NaN, double.NaN) : new(x / (3 * twice), y / (3 * twice));
    }

    private static double Norm(CadVector2 p) => Math.Sqrt(p.X * p.X + p.Y * p.Y);

    private static double PointSegment(CadVector2 p, CadVector2 a, CadVector2 b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len = dx * dx + dy * dy;
        // The projection parameter is clamped to the segment. A zero-length segment falls back to
        // the distance from a.
        double t = len > 0 ? ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len : 0;
        t = Math.Clamp(t, 0.0, 1.0);
        double ex = p.X - a.X - t * dx, ey = p.Y - a.Y - t * dy;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>
    /// Checking vertices of each loop against segments of the other covers both directions. The
    /// closest pair between two non-crossing polygons always involves a vertex of one of them.
    /// Empty input returns positive infinity.
    /// </summary>
    private static double LoopDistance(IReadOnlyList<CadVector2> a, IReadOnlyList<CadVector2> b)
    {
        double m = double.PositiveInfinity;
        foreach (var p in a)
            for (int i = 0; i < b.Count; i++)
                m = Math.Min(m, PointSegment(p, b[i], b[(i + 1) % b.Count]));
        foreach (var p in b)
            for (int i = 0; i < a.Count; i++)
                m = Math.Min(m, PointSegment(p, a[i], a[(i + 1) % a.Count]));
        return m;
    }

    /// <summary>
    /// Distance from the origin to the nearest edge of the loop, or positive infinity for an empty
    /// loop.
    /// </summary>
    private static double AxisDistance(IReadOnlyList<CadVector2> l)
    {
        double d = double.PositiveInfinity;
        var axis = new CadVector2(0, 0);
        for (int i = 0; i < l.Count; i++) d = Math.Min(d, PointSegment(axis, l[i], l[(i + 1) % l.Count]));
        return d;
    }
}
