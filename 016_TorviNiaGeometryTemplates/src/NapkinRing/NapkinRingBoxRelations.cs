/*
 * Works out, for a box travelling along Z, the travel ranges in which it definitely hits, may hit
 * or touches each layer's XY region, plus joint hits across stacked layers. Each layer is first
 * judged in XY against nominal, error-expanded, error-shrunk and centre-coverage rectangles,
 * giving one LayerXy row. A second pass turns each row's Z span into travel intervals clipped to
 * [0, travel] and files them by kind in an Accumulator. Overlapping definite rows are then grouped
 * so that joints can be reported where no single layer's hit covers the span. The Accumulator
 * merges everything into the returned NapkinRingBoxRelation.
 */
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using Clipper2Lib;
using System.Text.RegularExpressions;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>
/// 综合盒相对各 XY 区域数值做结果关系。
/// </summary>
public static class NapkinRingBoxRelations
{
    /// <summary>
    /// Tolerance for widths, interval ends and gaps between group ranges.
    /// </summary>
    private const double Tol = 1e-12;
    /// <summary>
    /// Tolerance for matching one layer's top Z to another's bottom Z when deciding whether a face
    /// is an internal interface.
    /// </summary>
    private const double InterfaceTol = 1e-9;
    public static NapkinRingBoxRelation BoxRelation(
        IReadOnlyList<NapkinRingBoxLayer> layers,
        (double DX, double DY) shift,
        (double X, double Y)? extraError,
        double zb,
        double travel,
        NapkinRingBox box,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(layers);
        ArgumentNullException.ThrowIfNull(box);
        // b is the boundary-distance limit for counting as touching, and c is the overlap-area
        // limit for counting as overlapping.
        const double b = 1e-7;
        const double c = 1e-6;
        var bx = box.X;
        var by = box.Y;
        var bz = box.Z;
        var hx = box.HalfX;
        var hy = box.HalfY;
        var hz = box.HalfZ;
        // The optional extraError adds to the box's own XY error, and both components feed the
        // expanded and shrunk rectangles below.
        var ex = box.ErrorX + (extraError is { } ee ? ee.X : 0.0);
        var ey = box.ErrorY + (extraError is { } ee2 ? ee2.Y : 0.0);
        var exErr = box.ErrorZ;
        // Any XY error also counts as Z uncertainty, so possible and possible-touch intervals are
        // produced even when ErrorZ is zero.
        var xyErr = ex > Tol || ey > Tol;
        var zErr = xyErr || exErr > Tol;
        var acc = new Accumulator();
        // pos is the largest footprint the box can have and neg the smallest. cov is the area
        // where the box centre may lie. neg can collapse or invert when the error exceeds the
        // half-size, which the width check below guards.
        var nom = new NapkinRingRect(bx - hx, bx + hx, by - hy, by + hy);
        var pos = new NapkinRingRect(bx - hx - ex, bx + hx + ex, by - hy - ey, by + hy + ey);
        var neg = new NapkinRingRect(bx - hx + ex, bx + hx - ex, by - hy + ey, by + hy - ey);
        var cov = new NapkinRingRect(bx - ex, bx + ex, by - ey, by + ey);
        var rows = new List<LayerXy>(layers.Count);
        foreach (var lay in layers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var raw = shift.DX == 0.0 && shift.DY == 0.0 ? lay.Region : CookieCutterPlanar.Translate(lay.Region, shift.DX, shift.DY);
            if (raw.Count == 0)
            {
                continue;
            }

            // The edge index is built once per layer and serves the locate, touch and distance
            // queries.
            var idx = CookieCutterEdgeIndex.Build(raw);
            var ovPos = OverlapArea(pos, raw);
            var dExp = ovPos > c ? 0.0 : BoundaryDistance(pos, idx);
            // A layer with no expanded overlap that is also farther than b from the expanded
            // rectangle can neither hit nor touch, so it gets no row.
            if (ovPos <= c && dExp > b)
            {
                continue;
            }

            var ovNom = OverlapArea(nom, raw);
            var xyDef = false;
            NapkinRingXyBasis? how = null;
            // Definite XY contact without error means nominal overlap. With error it needs overlap
            // by the shrunk rectangle (Shrink) or, failing that, the whole centre-coverage
            // rectangle and the centre inside the region (Cover).
            if (!xyErr)
            {
                xyDef = ovNom > c;
            }
            else if (neg.X1 - neg.X0 > Tol && neg.Y1 - neg.Y0 > Tol && OverlapArea(neg, raw) > c)
            {
                xyDef = true;
                how = NapkinRingXyBasis.Shrink;
            }
            else if (idx.Locate(CookieCutterPlanar.Q(bx), CookieCutterPlanar.Q(by)) == CookieCutterPointLocation.Inside && Inside(cov, idx))
            {
                xyDef = true;
                how = NapkinRingXyBasis.Cover;
            }

            var xyPoss = ovPos > c;
            // XySide marks a layer that the exact nominal footprint only grazes at its boundary,
            // and it is used only when there is no XY error.
            var xySide = !xyErr && ovNom <= c && BoundaryDistance(nom, idx) <= b;
            // U0 and U1 are the layer's absolute Z range, with the layer's local Z offset by zb.
            rows.Add(new LayerXy(lay, zb + lay.Z0, zb + lay.Z1, dExp, xyDef, how, xyPoss, xySide));
        }

        foreach (var x in rows)
        {
            var part = x.Layer.Name;
            var u0 = x.U0;
            var u1 = x.U1;
            // he is the definite travel range. With Z error it is an open interval narrowed by
            // exErr at both ends, for example bz=10, hz=2, u0=0, u1=5, exErr=0.5 gives (3.5,
            // 11.5). pe is the wider possible range.
            var he = exErr > Tol
                ? CookieCutterInterval.Open(bz + exErr - hz - u1, bz - exErr + hz - u0)
                : CookieCutterIntervals.ZOverlap(bz - hz, bz + hz, u0, u1);
            var pe = CookieCutterIntervals.ZOverlap(bz - exErr - hz, bz + exErr + hz, u0, u1);
            if (x.XyDef && he.Hi - he.Lo > Tol)
            {
                var way = CookieCutterIntervals.Clip([he], 0.0, travel);
                acc.Put(NapkinRingBoxKind.Hit, part, way);
                // Cover-based hits, and hits with no basis under Z error alone, go to the Cover
                // list. All others go to Shrink.
                var shr = x.How == NapkinRingXyBasis.Cover || (x.How is null && exErr > Tol);
                var dst = shr ? acc.Cover : acc.Shrink;
                dst.AddRange(way);
                // Used lists each part once, in the order of its first non-empty hit.
                if (way.Count > 0 && !acc.Used.Contains(part))
                {
                    acc.Used.Add(part);
                }
            }

            if (zErr && x.XyPoss && pe.Hi - pe.Lo > Tol)
            {
                acc.Put(NapkinRingBoxKind.Poss, part, CookieCutterIntervals.Clip([pe], 0.0, travel));
            }

            if (x.XyPoss && pe.Hi - pe.Lo > Tol)
            {
                var pts = new List<CookieCutterInterval>(2);
                // A face shared with a stacked definite layer gives no touch point: pe.Lo is
                // dropped when this layer's top meets another's bottom, and pe.Hi when its bottom
                // meets another's top.
                if (!Inner(rows, x, u1, true))
                {
                    pts.Add(CookieCutterInterval.Point(pe.Lo));
                }

                if (!Inner(rows, x, u0, false))
                {
                    pts.Add(CookieCutterInterval.Point(pe.Hi));
                }

                if (pts.Count > 0)
                {
                    // A touch is certain only without Z error and with definite XY contact.
                    // Otherwise it is a possible touch.
                    acc.Put(exErr <= Tol && x.XyDef ? NapkinRingBoxKind.Touch : NapkinRingBoxKind.PTouch, part, CookieCutterIntervals.Clip(pts, 0.0, travel));
                }
            }

            // Under error, a layer that cannot overlap in XY but lies within b of the expanded
            // footprint may still touch over the whole closed possible range.
            if (zErr && !x.XyPoss && x.DExp <= b)
            {
                acc.Put(NapkinRingBoxKind.PTouch, part, CookieCutterIntervals.Clip([CookieCutterInterval.Closed(pe.Lo, pe.Hi)], 0.0, travel));
            }

            // A nominal side graze touches over the closed travel range, ends included.
            if (x.XySide && exErr <= Tol)
            {
                acc.Put(NapkinRingBoxKind.Touch, part, CookieCutterIntervals.Clip([CookieCutterInterval.Closed(bz - hz - u1, bz + hz - u0)], 0.0, travel));
            }
        }

        // Lo and Hi are the negated ends of each definite row's travel span. Sorting and sweeping
        // merges rows whose spans overlap by more than Tol, so rows that only abut start a new
        // group.
        var order = rows
            .Where(x => x.XyDef)
            .Select(x => (Lo: x.U0 - bz - hz, Hi: x.U1 - bz + hz, X: x))
            .OrderBy(s => s.Lo)
            .ThenBy(s => s.Hi)
            .ToList();
        var groups = new List<(double Lo, double Hi, List<(double Lo, double Hi, LayerXy X)> Rows)>();
        foreach (var s in order)
        {
            if (groups.Count > 0 && s.Lo < groups[^1].Hi - Tol)
            {
                var g = groups[^1];
                g.Rows.Add(s);
                groups[^1] = (g.Lo, Math.Max(g.Hi, s.Hi), g.Rows);
                continue;
            }

            groups.Add((s.Lo, s.Hi, [s]));
        }

        // Hit intervals are merged before the joint loop, so joint hits added inside it never
        // suppress one another.
        var hit = CookieCutterIntervals.Merge(acc.Hit);
        foreach (var g in groups)
        {
            if (g.Rows.Count < 2)
            {
                continue;
            }

            // The group's combined travel span is narrowed by exErr on both ends. For rows [0,5]
            // and [5,9], bz=10, hz=2, exErr=0.5, the group is (-12, 1) and the candidate is (-0.5,
            // 11.5) before clipping.
            var lo0 = exErr - g.Hi;
            var hi0 = -exErr - g.Lo;
            var seg = hi0 - lo0;
            if (seg <= Tol)
            {
                continue;
            }

            var cand = CookieCutterIntervals.Clip([CookieCutterInterval.Open(lo0, hi0)], 0.0, travel);
            foreach (var h in cand)
            {
                // A candidate fully covered by an existing hit adds nothing, so only spans that
                // single layers miss become joints.
                if (hit.Any(z => Contains(z, h)))
                {
                    continue;
                }

                // Only rows whose own exErr-narrowed span overlaps this candidate by more than Tol
                // are named in the joint.
                var rs = g.Rows.Where(s => -exErr - s.Hi < h.Hi - Tol && exErr - s.Lo > h.Lo + Tol).ToList();
                var nms = new List<string>();
                foreach (var t in rs)
                {
                    var nm = JointShort(t.X.Layer.Name);
                    if (!nms.Contains(nm))
                    {
                        nms.Add(nm);
                    }
                }

                var jnt = NapkinRingRelationText.T("nkr.joint.name", string.Join(NapkinRingRelationText.T("nkr.joint.sep"), nms));
                acc.Put(NapkinRingBoxKind.Hit, jnt, [h]);
                if (!acc.Joint.Contains(jnt))
                {
                    acc.Joint.Add(jnt);
                }

                if (!acc.Used.Contains(jnt))
                {
                    acc.Used.Add(jnt);
                }

                // The evidence keeps the candidate, the contributing layers, their Z extent, the
                // centre range bz±exErr and the occupied range bz±(exErr+hz). A row without a
                // basis is reported as Shrink under XY error and Nominal otherwise.
                acc.Evidence.Add(new NapkinRingJointEvidence(
                    h,
                    jnt,
                    [.. rs.Select(s => s.X.Layer.Name)],
                    rs.Min(s => s.X.U0),
                    rs.Max(s => s.X.U1),
                    bz - exErr,
                    bz + exErr,
                    bz - exErr - hz,
                    bz + exErr + hz,
                    [.. rs.Select(s => s.X.How ?? (xyErr ? NapkinRingXyBasis.Shrink : NapkinRingXyBasis.Nominal))]));
            }
        }

        // The error triple is attached only when some error is active.
        return acc.Build(zErr ? (ex, ey, exErr) : null);
    }

    public static string JointShort(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // When the first full-width parenthesised part contains the marker text, the result is
        // that part with the marker removed.
        var ch = Regex.Match(name, "（([^）]*)）");
        if (ch.Success && ch.Groups[1].Value.Contains("计算切片", StringComparison.Ordinal))
        {
            return ch.Groups[1].Value.Replace("计算切片", "", StringComparison.Ordinal);
        }

        // Otherwise all full-width parenthesised parts and a trailing "n/m" are removed, so
        // "Rim（x）3/5" becomes "Rim".
        return Regex.Replace(
            Regex.Replace(name, "（[^）]*）", ""),
            @"\d+/\d+$",
            "");
    }

    public static string JointText(NapkinRingBoxRelation relation)
    {
        if (relation is null || relation.Evidence.Count == 0)
        {
            return "";
        }

        // Evidence entries are joined with a full-width semicolon, and each lists its distinct
        // short layer names with the centre and occupied Z ranges.
        return string.Join(
            "；",
            relation.Evidence.Select(j => NapkinRingRelationText.T(
                "nkr.joint.text",
                string.Join(
                    NapkinRingRelationText.T("nkr.joint.and"),
                    j.Layers.Select(JointShort).Distinct(StringComparer.Ordinal)),
                NapkinRingParameterResolver.G(j.CenterZ0),
                NapkinRingParameterResolver.G(j.CenterZ1),
                NapkinRingParameterResolver.G(j.OccupyZ0),
                NapkinRingParameterResolver.G(j.OccupyZ1))));
    }

    public static double OverlapArea(NapkinRingRect r, Paths64 region)
    {
        ArgumentNullException.ThrowIfNull(region);
        // A rectangle thinner than Tol in either direction, or an empty region, has zero overlap
        // without running the clipping.
        if (r.X1 - r.X0 < Tol || r.Y1 - r.Y0 < Tol || region.Count == 0)
        {
            return 0.0;
        }

        var rect = new Paths64
        {
            RectPath(r)
        };
        return CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(rect, region));
    }

    private static Path64 RectPath(NapkinRingRect r)
    {
        var p = new Path64(4);
        foreach (var (x, y) in Corners(r))
        {
            p.Add(new Point64(x, y));
        }

        return p;
    }

    /// <summary>
    /// Corners are quantised and ordered min corner, (X1,Y0), max corner, (X0,Y1). Inside relies on
    /// k[0] and k[2] being the min and max corners.
    /// </summary>
    private static (long X, long Y)[] Corners(NapkinRingRect r)
    {
        return
        [
            (CookieCutterPlanar.Q(r.X0), CookieCutterPlanar.Q(r.Y0)),
            (CookieCutterPlanar.Q(r.X1), CookieCutterPlanar.Q(r.Y0)),
            (CookieCutterPlanar.Q(r.X1), CookieCutterPlanar.Q(r.Y1)),
            (CookieCutterPlanar.Q(r.X0), CookieCutterPlanar.Q(r.Y1))
        ];
    }

    private static bool Inner(List<LayerXy> xs, LayerXy x, double u, bool up)
    {
        return xs.Any(m => !ReferenceEquals(m, x) && m.XyDef && Math.Abs((up ? m.U0 : m.U1) - u) <= InterfaceTol);
    }

    /// <summary>
    /// The comparison is tolerant: equal ends count as contained only if h is closed there or j is
    /// open.
    /// </summary>
    private static bool Contains(CookieCutterInterval h, CookieCutterInterval j)
    {
        return (h.Lo < j.Lo - Tol || (Math.Abs(h.Lo - j.Lo) <= Tol && (h.LoClosed || !j.LoClosed))) &&
               (h.Hi > j.Hi + Tol || (Math.Abs(h.Hi - j.Hi) <= Tol && (h.HiClosed || !j.HiClosed)));
    }

    /// <summary>
    /// Returns 0 when any rectangle edge touches the region's edges. Otherwise it takes the
    /// smallest of the corner-to-region distances and the region-vertex-to-edge distances.
    /// </summary>
    private static double BoundaryDistance(NapkinRingRect r, CookieCutterEdgeIndex idx)
    {
        if (idx.EdgeCount == 0)
        {
            return double.PositiveInfinity;
        }

        var k = Corners(r);
        for (var a = 0; a < 4; a++)
        {
            var (p0, p1) = k[a];
            var (p2, p3) = k[(a + 1) % 4];
            if (idx.TouchesSegment(p0, p1, p2, p3))
            {
                return 0.0;
            }
        }

        var d = double.PositiveInfinity;
        foreach (var (p, q) in k)
        {
            d = Math.Min(d, idx.Distance(p, q));
        }

        for (var i = 0; i < idx.VertexCount; i++)
        {
            var p = idx.VertexX(i);
            var q = idx.VertexY(i);
            for (var a = 0; a < 4; a++)
            {
                var (x0, y0) = k[a];
                var (x1, y1) = k[(a + 1) % 4];
                d = Math.Min(d, CookieCutterPlanar.SegmentDistance(p, q, x0, y0, x1, y1) / 1073741824.0);
            }
        }

        return d;
    }

    /// <summary>
    /// The rectangle counts as inside only if all four corners locate Inside, no region vertex lies
    /// strictly within it and no edge touches the region boundary, which rules out holes and
    /// notches inside it.
    /// </summary>
    private static bool Inside(NapkinRingRect r, CookieCutterEdgeIndex idx)
    {
        var k = Corners(r);
        foreach (var (p, q) in k)
        {
            if (idx.Locate(p, q) != CookieCutterPointLocation.Inside)
            {
                return false;
            }
        }

        var lo = k[0].X;
        var hi = k[2].X;
        var b = k[0].Y;
        var r2 = k[2].Y;
        for (var i = 0; i < idx.VertexCount; i++)
        {
            var p = idx.VertexX(i);
            var q = idx.VertexY(i);
            if (p > lo && p < hi && q > b && q < r2)
            {
                return false;
            }
        }

        for (var a = 0; a < 4; a++)
        {
            var (x0, y0) = k[a];
            var (x1, y1) = k[(a + 1) % 4];
            if (idx.TouchesSegment(x0, y0, x1, y1))
            {
                return false;
            }
        }

        return true;
    }

    private sealed record LayerXy(
        NapkinRingBoxLayer Layer,
        double U0,
        double U1,
        double DExp,
        bool XyDef,
        NapkinRingXyBasis? How,
        bool XyPoss,
        bool XySide);

    /// <summary>
    /// Keeps each kind of interval both globally and per part. Cover and Shrink are global only.
    /// </summary>
    private sealed class Accumulator
    {
        public List<CookieCutterInterval> Hit { get; } = [];
        public List<CookieCutterInterval> Poss { get; } = [];
        public List<CookieCutterInterval> Touch { get; } = [];
        public List<CookieCutterInterval> PTouch { get; } = [];
        public List<CookieCutterInterval> Cover { get; } = [];
        public List<CookieCutterInterval> Shrink { get; } = [];
        public List<string> Used { get; } = [];
        public List<string> Joint { get; } = [];
        public List<NapkinRingJointEvidence> Evidence { get; } = [];
        private readonly List<string> _order = [];
        private readonly Dictionary<string, List<CookieCutterInterval>[]> _parts = new(StringComparer.Ordinal);

        /// <summary>
        /// The part is registered on first use even when the list is empty, so it still appears in
        /// the built result with empty interval sets.
        /// </summary>
        public void Put(NapkinRingBoxKind kind, string part, IEnumerable<CookieCutterInterval> list)
        {
            if (!_parts.TryGetValue(part, out var a))
            {
                // The four slots are indexed by (int)kind, matching Hit, Poss, Touch and PTouch in
                // Build.
                a =
                [
                    [],
                    [],
                    [],
                    []
                ];
                _parts[part] = a;
                _order.Add(part);
            }

            foreach (var it in list)
            {
                Row(kind).Add(it);
                a[(int)kind].Add(it);
            }
        }

        /// <summary>
        /// Parts come out in first-Put order, and every interval list is merged before it is
        /// exposed.
        /// </summary>
        public NapkinRingBoxRelation Build((double X, double Y, double Z)? error)
        {
            var parts = _order.Select(p =>
            {
                var a = _parts[p];
                return new NapkinRingBoxPart(
                    p,
                    CookieCutterIntervals.Merge(a[0]).AsReadOnly(),
                    CookieCutterIntervals.Merge(a[1]).AsReadOnly(),
                    CookieCutterIntervals.Merge(a[2]).AsReadOnly(),
                    CookieCutterIntervals.Merge(a[3]).AsReadOnly());
            }).ToArray();
            return new NapkinRingBoxRelation(CookieCutterIntervals.Merge(Hit).AsReadOnly(), CookieCutterIntervals.Merge(Poss).AsReadOnly(),
                CookieCutterIntervals.Merge(Touch).AsReadOnly(), CookieCutterIntervals.Merge(PTouch).AsReadOnly(), CookieCutterIntervals.Merge(Cover).AsReadOnly(),
                CookieCutterIntervals.Merge(Shrink).AsReadOnly(), [.. Used], parts,
                [.. Joint], [.. Evidence], error);
        }

        /// <summary>
        /// Any kind other than the first three falls into PTouch.
        /// </summary>
        private List<CookieCutterInterval> Row(NapkinRingBoxKind kind)
        {
            return kind switch
            {
                NapkinRingBoxKind.Hit => Hit,
                NapkinRingBoxKind.Poss => Poss,
                NapkinRingBoxKind.Touch => Touch,
                _ => PTouch
            };
        }
    }
}
