/*
 * Turns a member's cross-section into convex 2D cells, extrudes them along Z into cover blocks,
 * and carves the screw-hole boxes out of those to get inner blocks. ConvexCells ear-clips the
 * section and greedily merges triangles while they stay convex. ClipHalfPlane is the single-axis
 * cutter used to split cells at each hole box's X and Y limits. Of builds a SplitCollarCellSet
 * from a section, and Sweep consumes that set against one obstacle: cover blocks supply the lower
 * clearance bound and inner blocks the upper bound. Sweep then cuts the unit path parameter at
 * every run endpoint and classifies each piece by how the two bounds agree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>截面凸剖分与块集：把 <see cref="SplitCollarSection"/> 的截面点凸剖分成凸块，沿 Z 挤出成覆盖件块，
/// 在螺钉孔方柱处另拆出内含件块；并按块对障碍做刚体平移扫掠，汇总成员实体的关系段。</summary>
public static class SplitCollarCells
{
    /// <summary>三角形叉积（两倍面积）不大于它即算退化三角形（截面共线 3 点），舍弃。</summary>
    public const double DegenerateTriangleCross = 1e-14;
    /// <summary>合并两三角后判定结果仍凸的容差。</summary>
    public const double MergeConvexityTolerance = 1e-12;
    /// <summary>相邻三顶点叉积绝对值不大于它即算共线，中间点被化简掉。</summary>
    public const double CollinearCross = 1e-12;
    /// <summary>多边形面积绝对值不大于它即算空多边形。</summary>
    public const double EmptyPolygonArea = 1e-12;
    /// <summary>裁剪后相邻两点距离不大于它即算重合点。</summary>
    public const double ClipCoincidence = 1e-12;
    /// <summary>块与孔方柱的重叠量不大于它即算不相交。</summary>
    public const double HoleBoxOverlapMin = 1e-12;
    /// <summary>内含件块沿 Z 的最小厚度（mm）；更薄的块舍弃。</summary>
    public const double InnerMinThickness = 1e-09;
    /// <summary>步进的进度兜底容差。</summary>
    public const double ProgressSlack = 1e-12;
    /// <summary>方法文本里渲染的小数位数。</summary>
    public const int MethodDigits = 4;

    // ------------------------------------------------------------------
    // 凸剖分：截面点 → 凸多边形列表（耳切 ＋ 凸合并）
    // ------------------------------------------------------------------

    /// <summary>把一个截面点多边形做凸剖分。先精确耳切，再把相邻、合并后仍凸的三角贪心并回。
    /// 截面不能三角化或三角化结果映不回截面顶点时返回空列表并填 <paramref name="problem"/>。</summary>
    public static IReadOnlyList<IReadOnlyList<CadVector2>> ConvexCells(
        IReadOnlyList<CadVector2> polygon, out string? problem)
    {
        ArgumentNullException.ThrowIfNull(polygon);
        problem = null;
        // Fewer than three points enclose no area; an empty result with problem set is how callers
        // tell failure from success.
        if (polygon.Count < 3)
        {
            problem = "截面点不足三个：不能凸剖分";
            return Array.Empty<IReadOnlyList<CadVector2>>();
        }
        IReadOnlyList<CadVector2> pts = polygon;
        // Cross of edge a→bp with edge bp→bw, which is twice the signed triangle area; positive
        // means a counter-clockwise turn. For (0,0),(1,0),(1,1) it is 1·1−0·0 = 1.
        double Cross(int a, int bp, int bw) =>
            (pts[bp].X - pts[a].X) * (pts[bw].Y - pts[bp].Y) - (pts[bp].Y - pts[a].Y) * (pts[bw].X - pts[bp].X);
        // Accepts a cycle as convex when no consecutive turn is clockwise by more than
        // CollinearCross, so collinear vertices left by merging do not reject it; this assumes the
        // counter-clockwise order that the triangle orientation step sets up.
        bool Convex(List<int> ca)
        {
            for (int q = 0; q < ca.Count; q++)
                if (Cross(ca[q], ca[(q + 1) % ca.Count], ca[(q + 2) % ca.Count]) < -CollinearCross) return false;
            return true;
        }
        // Maps each quantized point back to its section index so triangles come back as index
        // triples; TryAdd keeps the first index when two section points quantize to the same
        // Point64.
        var vertMap = new Dictionary<Point64, int>(pts.Count);
        var a64 = new Path64(pts.Count);
        for (int q = 0; q < pts.Count; q++)
        {
            var c64 = new Point64(CookieCutterPlanar.Q(pts[q].X), CookieCutterPlanar.Q(pts[q].Y));
            vertMap.TryAdd(c64, q);
            a64.Add(c64);
        }
        // Ear clipping reports failure as InvalidDataException, which is turned into a problem
        // text instead of being propagated.
        Paths64 earTriangles;
        try
        {
            var repaired = new Paths64 { a64 };
            earTriangles = CadContourExtruder.TriangulateExactPathsByEarClipping(repaired);
        }
        catch (System.IO.InvalidDataException e)
        {
            problem = "截面不能三角化：" + e.Message;
            return Array.Empty<IReadOnlyList<CadVector2>>();
        }
        var tris = new List<List<int>>(earTriangles.Count);
        foreach (var t in earTriangles)
        {
            // Every triangle vertex must be one of the section's own quantized points; a triangle
            // with any other vertex cannot be written as indices, so the whole partition is
            // abandoned.
            if (t.Count != 3 || !vertMap.TryGetValue(t[0], out int u0) ||
                !vertMap.TryGetValue(t[1], out int u1) || !vertMap.TryGetValue(t[2], out int u2))
            { problem = "截面三角化结果映不回截面顶点：不能凸剖分"; return Array.Empty<IReadOnlyList<CadVector2>>(); }
            var tri = new List<int> { u0, u1, u2 };
            // Orient each triangle counter-clockwise so that two neighbours list their shared edge
            // in opposite directions, which the reverse-edge lookup below relies on.
            if (Cross(tri[0], tri[1], tri[2]) < 0) tri.Reverse();
            if (Math.Abs(Cross(tri[0], tri[1], tri[2])) > DegenerateTriangleCross) tris.Add(tri);
        }
        // Repeat until a full pass finds no merge; each merge stores the union at t and leaves
        // null at other, and the edge map is rebuilt on each pass because owners and edges have
        // changed.
        bool merged = true;
        while (merged)
        {
            merged = false;
            // Directed edge (A,B) mapped to the polygon that owns it; the neighbour across that
            // edge owns (B,A).
            var edges = new Dictionary<(int A, int B), int>();
            for (int t = 0; t < tris.Count; t++)
            {
                var tri = tris[t];
                if (tri == null) continue;
                for (int q = 0; q < tri.Count; q++) edges[(tri[q], tri[(q + 1) % tri.Count])] = t;
            }
            // The !merged test stops the scan after the first merge, so a stale edge map is never
            // consulted.
            for (int t = 0; t < tris.Count && !merged; t++)
            {
                var tri = tris[t];
                if (tri == null) continue;
                for (int q = 0; q < tri.Count; q++)
                {
                    int eA = tri[q], eB = tri[(q + 1) % tri.Count];
                    if (!edges.TryGetValue((eB, eA), out int other) || other == t) continue;
                    var tru = tris[other];
                    if (tru == null) continue;
                    // Rotate t so it runs from eB round to eA. Example: t = (0,1,2) and q = 0 give
                    // eA = 0, eB = 1 and merge = (1,2,0).
                    var merge = new List<int>(tri.Skip(q + 1).Concat(tri.Take(q + 1)));
                    int oi = tru.IndexOf(eA);
                    // Rotate the neighbour to start at eA; dropping its first and last vertices
                    // (eA and eB) leaves the vertices it contributes. With neighbour (1,0,3): rot
                    // = (0,3,1), it contributes (3), and cand = (1,2,0,3).
                    var rot = tru.Skip(oi).Concat(tru.Take(oi)).ToList();
                    var cand = merge.Concat(rot.Skip(1).Take(rot.Count - 2)).ToList();
                    // Non-convex unions are skipped and the next edge is tried; the first convex
                    // union found is the one taken.
                    if (!Convex(cand)) continue;
                    tris[t] = cand;
                    tris[other] = null!;
                    merged = true;
                    break;
                }
            }
        }
        var result = new List<IReadOnlyList<CadVector2>>(tris.Count);
        foreach (var tri in tris)
        {
            if (tri == null) continue;
            var poly = new List<CadVector2>(tri.Count);
            for (int q = 0; q < tri.Count; q++)
            {
                // 合并会在两个三角的公共边两端留下共线顶点；三角化也可能吐出
                // 近共线的三顶点。这些中间点不改变块的形状，故先化简掉。
                var prev = pts[tri[(q - 1 + tri.Count) % tri.Count]];
                var cur = pts[tri[q]];
                var next = pts[tri[(q + 1) % tri.Count]];
                double cross = (cur.X - prev.X) * (next.Y - cur.Y) - (cur.Y - prev.Y) * (next.X - cur.X);
                if (Math.Abs(cross) > CollinearCross) poly.Add(cur);
            }
            // The collinear tests above use the unfiltered neighbours; a cell that keeps fewer
            // than three points or encloses no area is dropped.
            if (poly.Count >= 3 && Math.Abs(SplitCollarConvex.PolygonArea(poly)) > EmptyPolygonArea)
                result.Add(poly);
        }
        return result;
    }

    /// <summary>用轴 <paramref name="axis"/> 上的 `坐标 ≥ value`（<paramref name="keepGreaterOrEqual"/>）或 `坐标 ≤ value`
    /// 裁一个凸多边形，并去掉重合点与共线点，使多次裁剪不在内部留下退化边。
    /// 块不相交或裁到只剩点/边时返回 null。</summary>
    public static IReadOnlyList<CadVector2>? ClipHalfPlane(
        IReadOnlyList<CadVector2> polygon, int axis, double value, bool keepGreaterOrEqual)
    {
        ArgumentNullException.ThrowIfNull(polygon);
        double Coord(CadVector2 p) => axis == 0 ? p.X : p.Y;
        // A point exactly on the line is inside for either flag, so two clips at the same value
        // with opposite flags share that boundary.
        bool Inside(CadVector2 p) => keepGreaterOrEqual ? Coord(p) >= value : Coord(p) <= value;
        var raw = new List<CadVector2>(polygon.Count + 2);
        // One Sutherland–Hodgman pass: keep each inside start point and add the crossing point of
        // every edge that changes side.
        for (int q = 0; q < polygon.Count; q++)
        {
            var s = polygon[q];
            var e = polygon[(q + 1) % polygon.Count];
            bool si = Inside(s), ei = Inside(e);
            if (si) raw.Add(s);
            if (si != ei)
            {
                // si differs from ei only when the two coordinates lie on opposite sides of value,
                // so the denominator is non-zero. Example: s.X = 0, e.X = 4, value = 1 gives t =
                // 0.25.
                double t = (value - Coord(s)) / (Coord(e) - Coord(s));
                raw.Add(new CadVector2(s.X + (e.X - s.X) * t, s.Y + (e.Y - s.Y) * t));
            }
        }
        var dedup = new List<CadVector2>(raw.Count);
        foreach (var p in raw)
            if (dedup.Count == 0 || Hypot(p.X - dedup[^1].X, p.Y - dedup[^1].Y) > ClipCoincidence) dedup.Add(p);
        // The polygon is cyclic, so trailing points that coincide with the first point are removed
        // as well.
        while (dedup.Count > 1 && Hypot(dedup[0].X - dedup[^1].X, dedup[0].Y - dedup[^1].Y) <= ClipCoincidence)
            dedup.RemoveAt(dedup.Count - 1);
        var clean = new List<CadVector2>(dedup.Count);
        for (int q = 0; q < dedup.Count; q++)
        {
            var prev = dedup[(q - 1 + dedup.Count) % dedup.Count];
            var cur = dedup[q];
            var next = dedup[(q + 1) % dedup.Count];
            double cross = (cur.X - prev.X) * (next.Y - cur.Y) - (cur.Y - prev.Y) * (next.X - cur.X);
            if (Math.Abs(cross) > CollinearCross) clean.Add(cur);
        }
        // Fewer than three corners or near-zero area means the polygon only touched the line; null
        // tells callers to discard the piece.
        return clean.Count >= 3 && Math.Abs(SplitCollarConvex.PolygonArea(clean)) > EmptyPolygonArea ? clean : null;
    }

    // ------------------------------------------------------------------
    // 截面块集（凸剖分 → 覆盖件凸块 + 内含件凸块）与扫掠
    // ------------------------------------------------------------------

    /// <summary>按主链与成员角色取截面，再求它的块集。</summary>
    public static SplitCollarCellSet Of(SplitCollarChain chain, string role)
    {
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(role);
        return Of(SplitCollarSection.Of(chain, role));
    }

    /// <summary>与 <see cref="Of(SplitCollarChain,string)"/> 同义，但直接吃成员的截面：
    /// 截面凸剖分并在孔方柱处拆开后沿 Z 挤出成覆盖件块；再把孔方柱所占的 Z 段挖去得到内含件块。</summary>
    public static SplitCollarCellSet Of(SplitCollarSection section)
    {
        ArgumentNullException.ThrowIfNull(section);
        var chain = section.Chain;
        string role = SplitCollarTemplateDefinition.RoleName(section.Role) + "实体";
        // An unresolved section yields an empty set whose explanation serves as both its method
        // text and its problem.
        if (!section.Supported || section.Points.Count < 3)
        {
            string badSection = "截面不能构造：成员实体区间未解析" +
                (string.IsNullOrEmpty(section.Problem) ? string.Empty : "（" + section.Problem + "）");
            return new SplitCollarCellSet(section.Role, role, Array.Empty<IReadOnlyList<CadVector2>>(),
                Array.Empty<SplitCollarConvexBlock>(), Array.Empty<SplitCollarConvexBlock>(), 0,
                Array.Empty<SplitCollarHoleBox>(), badSection, badSection);
        }
        var cover = ConvexCells(section.Points, out string? problem);
        // An empty partition without a problem text is treated as a failure too.
        if (problem != null || cover.Count == 0)
        {
            string bad = problem ?? "凸剖分为空";
            return new SplitCollarCellSet(section.Role, role, cover, Array.Empty<SplitCollarConvexBlock>(),
                Array.Empty<SplitCollarConvexBlock>(), 0, Array.Empty<SplitCollarHoleBox>(), bad, bad);
        }
        // Every cover block is extruded over Z from 0 to chain.W.
        double length = chain.W;
        double radius = chain.HoleDiameter / 2.0;
        double hr = SplitCollarProfile.HoleVertexRadius(radius, SplitCollarProfile.HoleSides(radius, 0.005));
        // 每个螺钉孔取其多边形外接半径围成的方柱。
        var holes = section.Holes.Select(hole => new SplitCollarHoleBox(
            hole.Xc - hr, hole.Xc + hr, Math.Min(hole.Y0, hole.Y1), Math.Max(hole.Y0, hole.Y1),
            hole.Zc - hr, hole.Zc + hr)).ToArray();
        // 覆盖件 = 凸剖分后的截面，按每个孔方柱的 X/Y 边界拆开，再沿 Z 挤出整段长度。
        int hit = 0;
        // Each hole box re-splits the pieces produced by the previous box, so one cell can be cut
        // by several holes.
        var coverTri = cover.ToList();
        foreach (var box in holes)
        {
            var clipped = new List<IReadOnlyList<CadVector2>>(coverTri.Count + 8);
            foreach (var tri in coverTri)
            {
                var (minX, maxX, minY, maxY) = Bounds(tri);
                // Overlap is tested on the cell's bounding box, so a cell whose box merely
                // overlaps the hole box still counts toward hit and is split, with its empty
                // pieces discarded.
                if (Math.Min(maxX, box.X1) - Math.Max(minX, box.X0) <= HoleBoxOverlapMin ||
                    Math.Min(maxY, box.Y1) - Math.Max(minY, box.Y0) <= HoleBoxOverlapMin)
                { clipped.Add(tri); continue; }
                // hit counts every piece split by every box, not distinct holes.
                hit++;
                // The five pieces partition the cell: ex lies left of X0, ey right of X1, and the
                // middle strip is cut into band above Y1, beyond below Y0 and corners inside the
                // hole's X/Y footprint.
                var ex = ClipHalfPlane(tri, 0, box.X0, false);
                var ey = ClipHalfPlane(tri, 0, box.X1, true);
                var mid = ClipHalfPlane(tri, 0, box.X0, true) is { } mid0 ? ClipHalfPlane(mid0, 0, box.X1, false) : null;
                var band = mid is null ? null : ClipHalfPlane(mid, 1, box.Y1, true);
                var beyond = mid is null ? null : ClipHalfPlane(mid, 1, box.Y0, false);
                var corners = mid is null ? null : (ClipHalfPlane(mid, 1, box.Y0, true) is { } low ? ClipHalfPlane(low, 1, box.Y1, false) : null);
                foreach (var piece in new[] { ex, ey, band, beyond, corners })
                    if (piece is not null) clipped.Add(piece);
            }
            coverTri = clipped;
        }
        // Block names are numbered from 1 in coverTri order.
        var coverBlocks = new List<SplitCollarConvexBlock>(coverTri.Count);
        for (int q = 0; q < coverTri.Count; q++)
            coverBlocks.Add(SplitCollarConvex.PrismZ(coverTri[q], 0, length,
                role + "（凸块 " + (q + 1).ToString(CultureInfo.InvariantCulture) + "）"));
        // 内含件 = 覆盖件块挖去孔方柱：与方柱相交的块在方柱 Z 段之外保留整块，
        // 在方柱 Z 段内只保留方柱 X/Y 范围之外的部分。
        var innerPts = coverTri.Select(c => (Points: c, Z0: 0.0, Z1: length)).ToList();
        foreach (var box in holes)
        {
            var clipped = new List<(IReadOnlyList<CadVector2> Points, double Z0, double Z1)>(innerPts.Count + 8);
            foreach (var block in innerPts)
            {
                var (minX, maxX, minY, maxY) = Bounds(block.Points);
                // Unlike the cover pass, Z overlap is also required, because a piece already
                // trimmed above or below an earlier box can miss this one.
                if (Math.Min(maxX, box.X1) - Math.Max(minX, box.X0) <= HoleBoxOverlapMin ||
                    Math.Min(maxY, box.Y1) - Math.Max(minY, box.Y0) <= HoleBoxOverlapMin ||
                    Math.Min(block.Z1, box.Z1) - Math.Max(block.Z0, box.Z0) <= HoleBoxOverlapMin)
                { clipped.Add(block); continue; }
                // The Z slabs below and above the box keep their whole footprint. Example: length
                // 20 and box Z 8..12 give slabs 0..8 and 12..20, plus the trimmed pieces over
                // 8..12.
                if (box.Z0 > block.Z0) clipped.Add((block.Points, block.Z0, Math.Min(block.Z1, box.Z0)));
                if (box.Z1 < block.Z1) clipped.Add((block.Points, Math.Max(block.Z0, box.Z1), block.Z1));
                double lo = Math.Max(block.Z0, box.Z0), hi = Math.Min(block.Z1, box.Z1);
                // Inside lo..hi only the parts outside the hole's X/Y footprint survive; the
                // footprint piece itself is never added.
                var a = ClipHalfPlane(block.Points, 0, box.X0, false);
                var b = ClipHalfPlane(block.Points, 0, box.X1, true);
                var c = (ClipHalfPlane(block.Points, 0, box.X0, true) is { } low ? ClipHalfPlane(low, 0, box.X1, false) : null);
                var d = c is null ? null : ClipHalfPlane(c, 1, box.Y1, true);
                var e = c is null ? null : ClipHalfPlane(c, 1, box.Y0, false);
                foreach (var piece in new[] { a, b, d, e })
                    if (piece is not null) clipped.Add((piece, lo, hi));
            }
            innerPts = clipped;
        }
        // Drops slabs no thicker than InnerMinThickness, such as one left when a box's Z edge lies
        // a hair inside the piece.
        innerPts = innerPts.Where(t => t.Z1 - t.Z0 > InnerMinThickness).ToList();
        var innerBlocks = new List<SplitCollarConvexBlock>(innerPts.Count);
        for (int q = 0; q < innerPts.Count; q++)
            innerBlocks.Add(SplitCollarConvex.PrismZ(innerPts[q].Item1, innerPts[q].Z0, innerPts[q].Z1,
                role + "（孔外凸块 " + (q + 1).ToString(CultureInfo.InvariantCulture) + "）"));
        // The reported count is of cover pieces after all hole splits, together with hit.
        var methodSuffix = "截面 Ω（与网格同一份）凸剖分 " + coverTri.Count.ToString(CultureInfo.InvariantCulture) +
            " 块，沿 Z 挤出；螺钉孔方柱内另拆 " + hit.ToString(CultureInfo.InvariantCulture) + " 处（覆盖件⊇实体⊇内含件）";
        // A null problem marks the set as built.
        return new SplitCollarCellSet(section.Role, role, coverTri, coverBlocks, innerBlocks, hit, holes, methodSuffix, null);
    }

    /// <summary>沿 <paramref name="offsetDirection"/> 平移成员实体：每个凸块按
    /// <see cref="SplitCollarConvex.Sweep(SplitCollarConvexBlock,SplitCollarConvexBlock,CadVector3,double)"/> 与障碍块全程解析，
    /// 覆盖件块给间隙下界，内含件块给上界；再把两侧关系段合成成员实体的关系段与最差类。
    /// 块集不可用或覆盖件块扫掠不完整时返回未解析结果。</summary>
    public static SplitCollarBodySweepResult Sweep(
        SplitCollarCellSet cells, SplitCollarConvexBlock obstacle, CadVector3 offsetDirection, double distance)
    {
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentNullException.ThrowIfNull(obstacle);
        // An unusable set gives a single unresolved run over the whole path.
        if (!cells.Usable)
            return Unresolved("数值非有限：未解析（" + (cells.Problem ?? "凸剖分为空") + "）");
        // 覆盖件块给下界，内含件块给上界。
        double bottleneck = double.PositiveInfinity, innerBn = double.PositiveInfinity;
        // endGap and endBad collect the smallest finite end-of-path lower and upper values for
        // classifying the final position.
        double endGap = double.PositiveInfinity, endBad = double.PositiveInfinity;
        var runsCover = new List<SplitCollarSweepRun>();
        var runsInner = new List<SplitCollarSweepRun>();
        foreach (var block in cells.Cover)
        {
            var r = SplitCollarConvex.Sweep(block, obstacle, offsetDirection, distance);
            // An incomplete cover sweep leaves the lower bound unknown, so the whole result is
            // unresolved; inner sweeps are not checked this way.
            if (!r.Full) return Unresolved("数值非有限：未解析");
            bottleneck = Math.Min(bottleneck, r.MinLo);
            runsCover.AddRange(r.Runs);
            // A cover block that reports Near, Touch or Pen without any run gets a zero-length run
            // at SMin, or at 1 when SMin is null, so its class still enters the classification.
            if (r.Runs.Count == 0 && r.Worst is SplitCollarRelationClass.Near
                or SplitCollarRelationClass.Touch or SplitCollarRelationClass.Pen)
                runsCover.Add(new SplitCollarSweepRun(r.SMin ?? 1d, r.SMin ?? 1d, r.Worst));
            if (double.IsFinite(r.End.Lo)) endGap = Math.Min(endGap, r.End.Lo);
        }
        foreach (var block in cells.Inner)
        {
            var r = SplitCollarConvex.Sweep(block, obstacle, offsetDirection, distance);
            // With no inner blocks innerBn stays +∞, and the method text then shows a dash.
            innerBn = Math.Min(innerBn, r.MinHi);
            runsInner.AddRange(r.Runs);
            if (double.IsFinite(r.End.Hi)) endBad = Math.Min(endBad, r.End.Hi);
        }
        // 以两侧所有关系段的端点切分全程，逐段取中点定类。
        var cuts = new SortedSet<double> { 0d, 1d };
        foreach (var run in runsCover.Concat(runsInner)) { cuts.Add(run.From); cuts.Add(run.To); }
        var edges = cuts.ToArray();
        var supported = new List<SplitCollarSweepRun>();
        // Decides a path parameter m from both bounds. Pen from inner blocks is final. Touch or
        // Pen from the cover becomes Touch only when inner blocks also touch and the cover does
        // not penetrate, and Unres otherwise. Cover Near needs inner Near or Touch to stand. No
        // cover run gives Sep.
        SplitCollarRelationClass ClassAt(double m)
        {
            if (Any(runsInner, m, SplitCollarRelationClass.Pen)) return SplitCollarRelationClass.Pen;
            if (Any(runsCover, m, SplitCollarRelationClass.Pen, SplitCollarRelationClass.Touch))
                return Any(runsInner, m, SplitCollarRelationClass.Touch) && !Any(runsCover, m, SplitCollarRelationClass.Pen)
                    ? SplitCollarRelationClass.Touch : SplitCollarRelationClass.Unres;
            if (Any(runsCover, m, SplitCollarRelationClass.Near))
                return Any(runsInner, m, SplitCollarRelationClass.Near, SplitCollarRelationClass.Touch)
                    ? SplitCollarRelationClass.Near : SplitCollarRelationClass.Unres;
            return SplitCollarRelationClass.Sep;
        }
        for (int q = 0; q + 1 < edges.Length; q++)
        {
            // Intervals shorter than 1e-12 are skipped; neighbouring intervals of equal class are
            // merged by extending the previous run's To.
            if (edges[q + 1] - edges[q] < 1e-12) continue;
            var cls = ClassAt((edges[q] + edges[q + 1]) / 2);
            if (supported.Count > 0 && supported[^1].Class == cls)
            { var last2 = supported[^1]; last2 = last2 with { To = edges[q + 1] }; supported[^1] = last2; continue; }
            supported.Add(new SplitCollarSweepRun(edges[q], edges[q + 1], cls));
        }
        // Parameters 0 and 1 are probed directly because a zero-length run there has no interval
        // of its own; a class of rank above zero that no run of that class already covers gets a
        // point run.
        foreach (var probe in new[] { 0d, 1d })
        {
            var cls = ClassAt(probe);
            if (SplitCollarRelationClasses.Rank(cls) > 0 &&
                !supported.Any(q => q.Class == cls && probe >= q.From - 1e-12 && probe <= q.To + 1e-12))
                supported.Add(new SplitCollarSweepRun(probe, probe, cls));
        }
        // endClass uses the end-of-path values, while bottleneckClass uses the minima over the
        // whole sweep.
        var endClass = SplitCollarConvex.Classify(endGap, endBad);
        var bottleneckClass = SplitCollarConvex.Classify(bottleneck, innerBn);
        var worst = bottleneckClass == SplitCollarRelationClass.Sep ? SplitCollarRelationClass.Sep : bottleneckClass;
        // worst becomes the worse of bottleneckClass, every run class and endClass.
        foreach (var run in supported) worst = SplitCollarRelationClasses.Worse(worst, run.Class);
        worst = SplitCollarRelationClasses.Worse(worst, endClass);
        var text = "成员实体区间：" + cells.MethodText + "；每个凸块按凸体平移全程解析（三分法＋二分）；下界＝覆盖件 " +
            SplitCollarConvex.Fmt(bottleneck, MethodDigits) + "，上界＝内含件 " +
            (double.IsFinite(innerBn) ? SplitCollarConvex.Fmt(innerBn, MethodDigits) : "—") + " mm";
        var worstClass = worst;
        // Sep runs are left out of the result; the final flag is false only when the bottleneck
        // classification is unresolved.
        return new SplitCollarBodySweepResult(worstClass,
            [.. supported.Where(q => q.Class != SplitCollarRelationClass.Sep)],
            endClass, bottleneck, bottleneck, innerBn, text, bottleneckClass != SplitCollarRelationClass.Unres);
    }

    /// <summary>未解析结果：全程一段未解析，数值全为 NaN。</summary>
    private static SplitCollarBodySweepResult Unresolved(string why) => new(
        SplitCollarRelationClass.Unres,
        new[] { new SplitCollarSweepRun(0, 1, SplitCollarRelationClass.Unres) },
        SplitCollarRelationClass.Unres, double.NaN, double.NaN, double.NaN, why, false);

    /// <summary>
    /// An empty list returns +∞ minima and −∞ maxima, which makes every overlap test in Of fail, so
    /// the piece is kept unchanged.
    /// </summary>
    private static (double MinX, double MaxX, double MinY, double MaxY) Bounds(IReadOnlyList<CadVector2> p)
    {
        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
        double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
        foreach (var v in p)
        { minX = Math.Min(minX, v.X); maxX = Math.Max(maxX, v.X); minY = Math.Min(minY, v.Y); maxY = Math.Max(maxY, v.Y); }
        return (minX, maxX, minY, maxY);
    }

    private static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);
    /// <summary>
    /// True when some run in l covers m, with 1e-12 slack at either end, and has one of the classes
    /// in ks.
    /// </summary>
    internal static bool Any(List<SplitCollarSweepRun> l, double m, params SplitCollarRelationClass[] ks) =>
        l.Any(q => m >= q.From - 1e-12 && m <= q.To + 1e-12 && ks.Contains(q.Class));
}
