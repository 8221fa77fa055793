/*
 * Computes how one box, moved along Z by a travel offset, relates to each layer of a plate:
 * definite hit, possible hit, touch or possible touch, each as intervals of travel. A layer
 * spanning [u0, u1] overlaps the box for travel t with z−hz−u1 < t < z+hz−u0, and every result is
 * clipped to [0, travel]. BoxRelation first classifies each layer in XY using rectangles derived
 * from the box and its XY error. It then turns each layer's Z span into travel intervals and feeds
 * them to an Accumulator keyed by relation kind and by layer name. Last, it looks for joint hits
 * across stacked layers; JointShort and JointText turn layer names and joint evidence into short
 * text.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using System.Text.RegularExpressions;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>板与积木盒的区间关系。</summary>
public static class EmbossToolPlateRelations
{
    // 面积下限 = 几何常数（平台内部判定口径，非输出精度）；z 接触带 = 1e-9（胶合界面相等判定）
    private const double Tol = 1e-12, InterfaceTol = 1e-9;

    /// <summary>板各层 ∩ 一件盒沿 Z 行程的区间关系：命中 / 可能 / 接触 / 可能接触，
    /// 以及跨多层的接合命中。XY 误差下先按缩窗判命中，再按中心窗覆盖判命中。</summary>
    public static EmbossToolBoxRelation BoxRelation(IReadOnlyList<EmbossToolUseLayer> layers,
        double zb, double travel, EmbossToolBox box, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(layers);
        ArgumentNullException.ThrowIfNull(box);
        // eps is the boundary distance still counted as touching; areaEps is the smallest overlap
        // area counted as real.
        const double eps = 1e-7, areaEps = 1e-6;
        double x = box.X, y = box.Y, z = box.Z, hx = box.HalfX, hy = box.HalfY, hz = box.HalfZ;
        double rx = box.ErrorX, ry = box.ErrorY, ez = box.ErrorZ;
        // Errors at or below Tol count as zero, so rx = 1e-13 is treated as exact in XY.
        bool xyErr = rx > Tol || ry > Tol;
        bool zErr = ez > Tol;
        bool anyErr = xyErr || zErr;
        var acc = new Accumulator();
        // Example with x=5, hx=2, rx=0.5: nominal spans [3,7], outerXy [2.5,7.5] (anywhere the box
        // may reach), innerXy [3.5,6.5] (covered for any offset) and windowXy [4.5,5.5] (where the
        // center may lie).
        var nominal = new EmbossToolRect(x - hx, x + hx, y - hy, y + hy);
        var outerXy = new EmbossToolRect(x - hx - rx, x + hx + rx, y - hy - ry, y + hy + ry);
        var innerXy = new EmbossToolRect(x - hx + rx, x + hx - rx, y - hy + ry, y + hy - ry);
        var windowXy = new EmbossToolRect(x - rx, x + rx, y - ry, y + ry);

        var prepared = new List<LayerXy>(layers.Count);
        foreach (var layer in layers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Empty regions are skipped and never get a part entry.
            if (layer.Region.Count == 0) continue;
            var edges = CookieCutterEdgeIndex.Build(layer.Region);
            // outerXy 与区域既无面积重叠、边界距离又超过 eps 的层不参与。
            double sealed_ = OverlapArea(outerXy, layer.Region);
            // The distance is only needed when there is no area overlap; otherwise 0 stands in.
            double dExp = sealed_ > areaEps ? 0 : BoundaryDistance(outerXy, edges);
            if (sealed_ <= areaEps && dExp > eps) continue;
            double actual = OverlapArea(nominal, layer.Region);
            bool hitNow = false;
            EmbossToolXyBasis? how = null;
            if (!xyErr) hitNow = actual > areaEps;
            else if (innerXy.X1 - innerXy.X0 > Tol && innerXy.Y1 - innerXy.Y0 > Tol
                     && OverlapArea(innerXy, layer.Region) > areaEps)
            {
                // The Shrink basis needs a non-degenerate inner rectangle; with rx=2.5 and hx=2
                // the inner X0 exceeds X1, so the Cover test is tried instead.
                hitNow = true;
                how = EmbossToolXyBasis.Shrink;
            }
            else if (edges.Locate(CookieCutterPlanar.Q(x), CookieCutterPlanar.Q(y)) == CookieCutterPointLocation.Inside
                     && Inside(windowXy, edges))
            {
                // The Cover basis holds when the center lies inside and the whole error window
                // lies inside, so every possible center position is in the region.
                hitNow = true;
                how = EmbossToolXyBasis.Cover;
            }
            // description is true when the error-expanded rectangle really overlaps; it is stored
            // as XyPoss.
            bool description = sealed_ > areaEps;
            // A side touch is only judged without XY error: no area overlap, but a nominal edge
            // within eps of the region.
            bool touchNow = !xyErr && actual <= areaEps && BoundaryDistance(nominal, edges) <= eps;
            // zb shifts the layer's own Z span into the box's Z frame.
            prepared.Add(new LayerXy(layer, zb + layer.Z0, zb + layer.Z1, dExp,
                hitNow, how, description, touchNow));
        }

        foreach (var pX in prepared)
        {
            string part = pX.Layer.Name;
            double u0 = pX.U0, u1 = pX.U1;
            // innerZ：Z 误差下必然重叠的区间；outerZ：计入 Z 误差后可能重叠的区间。
            CookieCutterInterval innerZ, outerZ;
            if (zErr)
            {
                // With Z error, the inner interval must hold for every center in [z−ez, z+ez], so
                // both ends move inward by ez. Example z=10, hz=1, ez=0.2, u0=0, u1=2: innerZ is
                // (7.2, 10.8).
                innerZ = CookieCutterInterval.Open(z + ez - hz - u1, z - ez + hz - u0);
                outerZ = CookieCutterIntervals.ZOverlap(z - ez - hz, z + ez + hz, u0, u1);
            }
            else
            {
                innerZ = CookieCutterIntervals.ZOverlap(z - hz, z + hz, u0, u1);
                outerZ = CookieCutterIntervals.ZOverlap(z - ez - hz, z + ez + hz, u0, u1);
            }
            if (pX.XyDef && innerZ.Hi - innerZ.Lo > Tol)
            {
                var hit = CookieCutterIntervals.Clip([innerZ], 0, travel);
                acc.Put(EmbossToolRelationKind.Hit, part, hit);
                // Hits go to acc.Cover for the Cover basis, and for the plain basis (How null)
                // when there is Z error; all other hits, including exact XY with no Z error, go to
                // acc.Shrink.
                var c = pX.How != EmbossToolXyBasis.Cover && !(pX.How == null && zErr)
                    ? acc.Shrink : acc.Cover;
                c.AddRange(hit);
                // Used keeps first-seen order without duplicates and only gains a name when
                // clipping left an interval.
                if (hit.Count > 0 && !acc.Used.Contains(part)) acc.Used.Add(part);
            }
            // Possible hits are only reported when the box carries some error.
            if (anyErr && pX.XyPoss && outerZ.Hi - outerZ.Lo > Tol)
                acc.Put(EmbossToolRelationKind.Poss, part,
                    CookieCutterIntervals.Clip([outerZ], 0, travel));
            if (pX.XyPoss && outerZ.Hi - outerZ.Lo > Tol)
            {
                var parts = new List<CookieCutterInterval>(2);
                // The contact at outerZ.Lo (box bottom reaching u1) is dropped when another
                // definite layer starts at u1; the contact at outerZ.Hi is dropped when one ends
                // at u0. Such faces are internal glued interfaces.
                if (!Inner(prepared, pX, u1, true))
                    parts.Add(CookieCutterInterval.Point(outerZ.Lo));
                if (!Inner(prepared, pX, u0, false))
                    parts.Add(CookieCutterInterval.Point(outerZ.Hi));
                // Exact Z with definite XY gives Touch; otherwise the contact is only possible.
                if (parts.Count > 0)
                    acc.Put(!zErr && pX.XyDef ? EmbossToolRelationKind.Touch : EmbossToolRelationKind.PTouch, part,
                        CookieCutterIntervals.Clip(parts, 0, travel));
            }
            // Layers within eps but without area overlap become closed possible touches when any
            // error exists.
            if (anyErr && !pX.XyPoss && pX.DExp <= eps)
                acc.Put(EmbossToolRelationKind.PTouch, part,
                    CookieCutterIntervals.Clip([CookieCutterInterval.Closed(outerZ.Lo, outerZ.Hi)], 0, travel));
            // XySide is only set without XY error; the closed interval includes both contact ends.
            if (pX.XySide && !zErr)
                acc.Put(EmbossToolRelationKind.Touch, part,
                    CookieCutterIntervals.Clip([CookieCutterInterval.Closed(z - hz - u1, z + hz - u0)], 0, travel));
        }

        // 穿越同名切片组：命中区间覆盖两层且两层 XY 都定时 Z 突出命中 → 接合区间
        var hitUnion = CookieCutterIntervals.Merge(acc.Hit);
        // L and U are the negated ends of the layer's travel interval, so (z−hz−u1, z+hz−u0)
        // equals (−U, −L).
        var groups = prepared.Where(x => x.XyDef)
            .Select(x => (L: x.U0 - z - hz, U: x.U1 - z + hz, X: x))
            .OrderBy(s => s.L).ThenBy(s => s.U).ToList();
        var merged = new List<(double L, double U, List<(double L, double U, LayerXy X)> 层)>();
        foreach (var s in groups)
        {
            // Layers merge only when they overlap by more than Tol; intervals that merely touch
            // start a new group.
            if (merged.Count > 0 && s.L < merged[^1].U - Tol)
            {
                var g = merged[^1];
                g.层.Add(s);
                merged[^1] = (g.L, Math.Max(g.U, s.U), g.层);
            }
            else merged.Add((s.L, s.U, [s]));
        }
        foreach (var (gl, gu, 层) in merged)
        {
            // A single layer is already reported by its own hit.
            if (层.Count < 2) continue;
            // The group's travel span is (−gu, −gl), shrunk by ez on each side so the joint holds
            // for any center in the error range. Example gl=−12, gu=−7, ez=0.2 gives (7.2, 11.8).
            double iLo = ez - gu, iHi = -ez - gl;
            if (iHi - iLo <= Tol) continue;
            foreach (var j in CookieCutterIntervals.Clip([CookieCutterInterval.Open(iLo, iHi)], 0, travel))
            {
                // 已被单层命中完整包含的区间不再记作接合
                if (hitUnion.Any(hv => Contains(hv, j))) continue;
                // descs are the group layers whose travel interval, widened by ez, overlaps j by
                // more than Tol.
                var descs = 层
                    .Where(s => -ez - s.U < j.Hi - Tol && ez - s.L > j.Lo + Tol).ToList();
                var names = new List<string>();
                foreach (var l in descs)
                {
                    // Short names are deduplicated so several slices of one part appear once.
                    var n = JointShort(l.X.Layer.Name);
                    if (!names.Contains(n)) names.Add(n);
                }
                var joint = EmbossToolRelationText.T("rel.joint.name",
                    string.Join(EmbossToolRelationText.T("rel.joint.sep"), names));
                acc.Put(EmbossToolRelationKind.Hit, joint, [j]);
                if (!acc.Joint.Contains(joint)) acc.Joint.Add(joint);
                if (!acc.Used.Contains(joint)) acc.Used.Add(joint);
                // The evidence holds the joint interval, its name, the full layer names, their
                // combined Z span, the center and occupied Z ranges, and each layer's XY basis,
                // falling back to Shrink under XY error and Nominal otherwise.
                acc.Evidence.Add(new EmbossToolJointEvidence(j, joint,
                    [.. descs.Select(s => s.X.Layer.Name)],
                    descs.Min(s => s.X.U0), descs.Max(s => s.X.U1),
                    z - ez, z + ez, z - ez - hz, z + ez + hz,
                    [.. descs.Select(s => s.X.How ?? (xyErr ? EmbossToolXyBasis.Shrink : EmbossToolXyBasis.Nominal))]));
            }
        }

        // The error triple is attached only when some error is present.
        return acc.Build(anyErr ? (rx, ry, ez) : null);
    }

    /// <summary>接合区段代号：括注含“计算切片”时取括注余下部分；否则去掉括注与末尾序号 n/m。</summary>
    public static string JointShort(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Only full-width parentheses match. Example: "底板（计算切片A）" gives "A"; "侧壁（上）2/3" gives
        // "侧壁".
        var m = Regex.Match(name, @"（([^）]*)）");
        if (m.Success && m.Groups[1].Value.Contains("计算切片", StringComparison.Ordinal))
            return m.Groups[1].Value.Replace("计算切片", "", StringComparison.Ordinal);
        return Regex.Replace(Regex.Replace(name, @"（[^）]*）", ""), @"\d+/\d+$", "");
    }

    /// <summary>接合证据固定格式：每条证据独立成句。</summary>
    public static string JointText(EmbossToolBoxRelation? relation)
    {
        // Null or evidence-free relations give empty text.
        if (relation is null || relation.Evidence.Count == 0) return "";
        // Each evidence becomes one sentence, joined by "；".
        return string.Join("；", relation.Evidence.Select(j => EmbossToolRelationText.T("rel.joint.text",
            string.Join(EmbossToolRelationText.T("rel.joint.and"), j.Layers.Select(JointShort).Distinct(StringComparer.Ordinal)),
            EmbossToolParameterResolver.G(j.CenterZ0), EmbossToolParameterResolver.G(j.CenterZ1),
            EmbossToolParameterResolver.G(j.OccupyZ0), EmbossToolParameterResolver.G(j.OccupyZ1))));
    }

    /// <summary>一层在 XY 上的预判结果及其 Z 区间。</summary>
    private sealed record LayerXy(EmbossToolUseLayer Layer,
        double U0, double U1, double DExp, bool XyDef, EmbossToolXyBasis? How, bool XyPoss, bool XySide);

    /// <summary>按关系种类与部件分别累加区间。</summary>
    private sealed class Accumulator
    {
        /// <summary>
        /// Hit, Poss, Touch and PTouch collect every part's intervals; Cover and Shrink split the
        /// hits by XY basis.
        /// </summary>
        public List<CookieCutterInterval> Hit { get; } = [];
        public List<CookieCutterInterval> Poss { get; } = [];
        public List<CookieCutterInterval> Touch { get; } = [];
        public List<CookieCutterInterval> PTouch { get; } = [];
        public List<CookieCutterInterval> Cover { get; } = [];
        public List<CookieCutterInterval> Shrink { get; } = [];
        public List<string> Used { get; } = [];
        public List<string> Joint { get; } = [];
        public List<EmbossToolJointEvidence> Evidence { get; } = [];
        /// <summary>
        /// Put fills both the aggregate list and the per-part row. It needs (int)kind in 0–3, and
        /// Build reads row[0..3] positionally. An empty list still registers the part.
        /// </summary>
        public void Put(EmbossToolRelationKind kind, string part, IEnumerable<CookieCutterInterval> list)
        {
            if (!_parts.TryGetValue(part, out var row))
            {
                _parts[part] = row = [[], [], [], []];
                _order.Add(part);
            }
            foreach (var item in list) { Row(kind).Add(item); row[(int)kind].Add(item); }
        }
        /// <summary>
        /// Build merges every list; parts come out in the order of their first Put.
        /// </summary>
        public EmbossToolBoxRelation Build((double Dx, double Dy, double Dz)? error)
        {
            var parts = _order.Select(p =>
            {
                var row = _parts[p];
                return new EmbossToolPartRelation(p, CookieCutterIntervals.Merge(row[0]).AsReadOnly(),
                    CookieCutterIntervals.Merge(row[1]).AsReadOnly(), CookieCutterIntervals.Merge(row[2]).AsReadOnly(),
                    CookieCutterIntervals.Merge(row[3]).AsReadOnly());
            }).ToArray();
            return new EmbossToolBoxRelation(CookieCutterIntervals.Merge(Hit).AsReadOnly(),
                CookieCutterIntervals.Merge(Poss).AsReadOnly(), CookieCutterIntervals.Merge(Touch).AsReadOnly(),
                CookieCutterIntervals.Merge(PTouch).AsReadOnly(),
                CookieCutterIntervals.Merge(Cover).AsReadOnly(),
                CookieCutterIntervals.Merge(Shrink).AsReadOnly(),
                [.. Used], parts,
                [.. Joint], [.. Evidence], error);
        }
        /// <summary>
        /// Any kind other than Hit, Poss and Touch falls into PTouch.
        /// </summary>
        private List<CookieCutterInterval> Row(EmbossToolRelationKind kind) => kind switch
        {
            EmbossToolRelationKind.Hit => Hit,
            EmbossToolRelationKind.Poss => Poss,
            EmbossToolRelationKind.Touch => Touch,
            _ => PTouch,
        };
        private readonly List<string> _order = [];
        private readonly Dictionary<string, List<CookieCutterInterval>[]> _parts = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// With up, another definite layer must start at u (it sits above); otherwise it must end at u.
    /// x itself is excluded by reference.
    /// </summary>
    private static bool Inner(List<LayerXy> xs, LayerXy x, double u, bool up) => xs.Any(m =>
        !ReferenceEquals(m, x) && m.XyDef && Math.Abs((up ? m.U0 : m.U1) - u) <= InterfaceTol);

    /// <summary>区间 a 完整包含区间 b（两侧均接触 Tol 相等判定）。</summary>
    private static bool Contains(CookieCutterInterval a, CookieCutterInterval b) =>
        (a.Lo < b.Lo - Tol || Math.Abs(a.Lo - b.Lo) <= Tol && (a.LoClosed || !b.LoClosed))
        && (a.Hi > b.Hi + Tol || Math.Abs(a.Hi - b.Hi) <= Tol && (a.HiClosed || !b.HiClosed));
    /// <summary>
    /// The distance is infinite without edges and zero if any rectangle side touches an edge.
    /// Otherwise it is the minimum of corner-to-region distances and of region-vertex-to-side
    /// distances; the latter are divided by 2^30 before comparing.
    /// </summary>
    private static double BoundaryDistance(EmbossToolRect r, CookieCutterEdgeIndex idx)
    {
        if (idx.EdgeCount == 0) return double.PositiveInfinity;
        var c = Corners(r);
        for (int i = 0; i < 4; i++)
        {
            var (ax, ay) = c[i]; var (bx, by) = c[(i + 1) % 4];
            if (idx.TouchesSegment(ax, ay, bx, by)) return 0;
        }
        double result = double.PositiveInfinity;
        foreach (var (qx, qy) in c) result = Math.Min(result, idx.Distance(qx, qy));
        for (int i = 0; i < idx.VertexCount; i++)
        {
            long px = idx.VertexX(i), py = idx.VertexY(i);
            for (int edge = 0; edge < 4; edge++)
            {
                var (ax, ay) = c[edge]; var (bx, by) = c[(edge + 1) % 4];
                result = Math.Min(result, CookieCutterPlanar.SegmentDistance(px, py, ax, ay, bx, by)
                    / 1073741824d);
            }
        }
        return result;
    }
    /// <summary>
    /// The rectangle counts as inside only if all corners are inside, no region vertex lies
    /// strictly within it and no side touches a region edge; touching the boundary fails.
    /// </summary>
    private static bool Inside(EmbossToolRect r, CookieCutterEdgeIndex idx)
    {
        var c = Corners(r);
        foreach (var (x, y) in c)
            if (idx.Locate(x, y) != CookieCutterPointLocation.Inside) return false;
        // Corners lists the minimum corner at c[0] and the maximum at c[2].
        long minX = c[0].X, maxX = c[2].X, minY = c[0].Y, maxY = c[2].Y;
        for (int i = 0; i < idx.VertexCount; i++)
        {
            long px = idx.VertexX(i), py = idx.VertexY(i);
            if (px > minX && px < maxX && py > minY && py < maxY) return false;
        }
        for (int i = 0; i < 4; i++)
        {
            var (ax, ay) = c[i]; var (bx, by) = c[(i + 1) % 4];
            if (idx.TouchesSegment(ax, ay, bx, by)) return false;
        }
        return true;
    }
    /// <summary>
    /// The corners are quantized with Q, in order (X0,Y0), (X1,Y0), (X1,Y1), (X0,Y1).
    /// </summary>
    private static (long X, long Y)[] Corners(EmbossToolRect r) =>
    [
        (CookieCutterPlanar.Q(r.X0), CookieCutterPlanar.Q(r.Y0)),
        (CookieCutterPlanar.Q(r.X1), CookieCutterPlanar.Q(r.Y0)),
        (CookieCutterPlanar.Q(r.X1), CookieCutterPlanar.Q(r.Y1)),
        (CookieCutterPlanar.Q(r.X0), CookieCutterPlanar.Q(r.Y1))
    ];

    /// <summary>Return the positive-area XY overlap with <paramref name="region"/>.</summary>
    public static double OverlapArea(EmbossToolRect r, Paths64 region)
    {
        ArgumentNullException.ThrowIfNull(region);
        // A degenerate or inverted rectangle, or an empty region, yields 0.
        if (r.X1 - r.X0 < Tol || r.Y1 - r.Y0 < Tol || region.Count == 0) return 0;
        var rect = new Paths64 { RectPath(r) };
        return CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(rect, region));
    }

    private static Path64 RectPath(EmbossToolRect r)
    {
        // The path follows the same corner order as Corners.
        var path = new Path64(4);
        foreach (var (X, Y) in Corners(r)) path.Add(new Point64(X, Y));
        return path;
    }
}
