/*
 * Computes per-relation class intervals over the remaining travel δ, where δ=travel is the start
 * and δ=0 is the final seated position. ShaftBore compares the shaft radius with the piecewise
 * bore radius rin(z), turns the z ranges into δ ranges and clips them to the travel. Layer
 * compares two annular layers, shifting the moving layer down by δ and measuring axial overlap.
 * Both produce three nested threshold sets (pen ⊂ touch ⊂ near), which Classify turns into
 * contiguous pieces; SetsOf regroups those pieces by class, and WorstOf combines them with the end
 * state.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bushing;

public static partial class BushingPath
{
    /// <summary>配合轴 ↔ 轴套内孔：环向、阶梯和倒角内径 rin(z)（spec §9.9.4）。</summary>
    public static BushingPathRelation ShaftBore(BushingChain c, double travel)
    {
        ArgumentNullException.ThrowIfNull(c);
        var s = c.Shaft;
        var owner = BushingTemplateDefinition.RoleBodyName(c.Structure);
        var pen = c.PressIntent ? BushingPathClass.Press : BushingPathClass.Pen;
        // Thresholds are Rs−eps for pen, Rs+eps for touch and Rs+0.05+eps for near. A radial gap
        // within ±1e-9 therefore counts as touch.
        const double eps = 1e-9;

        // Any non-finite input returns an unresolved relation before the knots or any sets are
        // computed.
        if (!double.IsFinite(s.Rs) || !double.IsFinite(s.Zs) || !double.IsFinite(s.Z1)
            || !double.IsFinite(c.Rh) || !double.IsFinite(travel)
            || !double.IsFinite(c.ZA) || !double.IsFinite(c.ZB)
            || !double.IsFinite(c.ChamferA) || !double.IsFinite(c.ChamferB))
        {
            return Unresolved(BushingPathRelationKind.ShaftBore, "配合轴 ↔ 轴套内孔",
                owner, false, pen, "有关系的数值不可用（轴径、轴段或内孔尺寸非有限）");
        }

        // These are the z positions where rin(z) can change slope: the bore ends and the ends of
        // the two chamfers. PlSet receives them together with the radius function.
        var knots = new[]
        {
            c.ZA, c.ZA + c.ChamferA, c.ZB - c.ChamferB, c.ZB,
        };

        // Maps z sets in the bore to δ sets for the shaft segment [Zs,Z1] with ZToDelta, then
        // clips them to [0, travel] and unions the result.
        IReadOnlyList<BushingInterval> move(IReadOnlyList<BushingInterval> absolute) =>
            BushingClearance.Union(
                BushingClearance.Clip(BushingClearance.ZToDelta(absolute, s.Zs, s.Z1), 0, travel));

        // The pen set is where the bore is narrower than the shaft. The touch and near sets use
        // looser thresholds, so each contains the previous one; Classify depends on this nesting
        // through its priority order.
        var pen0 = BushingClearance.PlSet(
            z => BushingMechanics.RinAt(c, z), knots, c.ZA, c.ZB,
            BushingThresholdOp.Less, s.Rs - eps);
        var touch0 = BushingClearance.PlSet(
            z => BushingMechanics.RinAt(c, z), knots, c.ZA, c.ZB,
            BushingThresholdOp.Less, s.Rs + eps);
        var near0 = BushingClearance.PlSet(
            z => BushingMechanics.RinAt(c, z), knots, c.ZA, c.ZB,
            BushingThresholdOp.LessOrEqual, s.Rs + 0.05 + eps);

        var pieces = Classify(move(pen0), move(touch0), move(near0), travel, pen);
        // With no axial overlap between the shaft segment and the bore, the end state is Sep.
        // Otherwise the smallest bore radius over the overlap, minus Rs, is classified. Example:
        // Zs=0, Z1=10, ZA=2, ZB=12 give the z range [2,10].
        var end = BushingMechanics.Overlap(s.Zs, s.Z1, c.ZA, c.ZB) <= eps
            ? BushingPathClass.Sep
            : FromRadial(BushingMechanics.RadialClass(
                BushingMechanics.RinMinOn(c, Math.Max(s.Zs, c.ZA), Math.Min(s.Z1, c.ZB)).R - s.Rs,
                c.PressIntent));
        var sets = SetsOf(pieces, pen);
        // MinGap is sampled only at the four knots; it is reported but plays no part in
        // classification.
        var rmin = Enumerable.Min(knots, z => BushingMechanics.RinAt(c, z) - s.Rs);
        return new BushingPathRelation
        {
            Kind = BushingPathRelationKind.ShaftBore,
            Name = "配合轴 ↔ 轴套内孔",
            Owner = owner,
            PenClass = pen,
            End = end,
            Worst = WorstOf(sets, end, travel),
            Sets = sets,
            MinGap = rmin,
            Method = "内孔 rin(z) 分段线性（倒角入口、直孔段、另一端分别解析）",
        };
    }

    /// <summary>相对占位相邻层（spec §7.8.4、§9.9）。径向重叠时按轴向重叠长度
    /// o(δ) 分类，重叠为 0 的肩面相接记名义接触；径向分离时在轴向重叠期间
    /// 按径向净距分类。seat 关系起点附近（lo≤SeatWindow）的近距段按接触处理。</summary>
    public static BushingPathRelation Layer(
        BushingPathRelationKind kind, string name, string owner,
        BushingPathLayer moving, BushingPathLayer fixedLayer, double travel,
        bool fitInterface, bool press, bool seat)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(owner);
        const double eps = 1e-9;
        const double nearLimit = 0.05;
        // The pen class becomes Press only for a fit interface that also carries press intent.
        var pen = fitInterface && press ? BushingPathClass.Press : BushingPathClass.Pen;

        // Non-finite values, or radii and z ranges given in reverse order, produce an unresolved
        // relation.
        if (!new[]
            {
                moving.InnerRadius, moving.OuterRadius, moving.Z0, moving.Z1,
                fixedLayer.InnerRadius, fixedLayer.OuterRadius, fixedLayer.Z0, fixedLayer.Z1,
                travel,
            }.All(double.IsFinite)
            || moving.OuterRadius < moving.InnerRadius
            || fixedLayer.OuterRadius < fixedLayer.InnerRadius
            || moving.Z1 < moving.Z0
            || fixedLayer.Z1 < fixedLayer.Z0)
        {
            return Unresolved(kind, name, owner, seat, pen,
                "有关系的数值不可用（非有限、空区间或维数错误）");
        }

        // Returns the axial overlap length, negative when there is a gap. Example: moving [0,20]
        // and fixed [0,3] at δ=22 give min(−2,3)−max(−22,0)=−2, a gap of 2; at δ=0 they give an
        // overlap of 3.
        static double AxialAt(BushingPathLayer moving, BushingPathLayer fixedLayer, double delta) =>
            Math.Min(moving.Z1 - delta, fixedLayer.Z1) - Math.Max(moving.Z0 - delta, fixedLayer.Z0);

        bool Inside(double x) => x > 0 && x < travel;

        double AxialGapAt(double delta) => -AxialAt(moving, fixedLayer, delta);

        var radialOverlap = Math.Min(moving.OuterRadius, fixedLayer.OuterRadius)
            - Math.Max(moving.InnerRadius, fixedLayer.InnerRadius);
        // AxialAt is a min minus a max of linear terms, so its slope can only change at these two
        // δ values, where the top ends or the bottom ends align.
        var deltaKnots = new[] { moving.Z1 - fixedLayer.Z1, moving.Z0 - fixedLayer.Z0 };
        if (radialOverlap > eps)
        {
            // With radial overlap, the class follows axial overlap: more than eps is pen, at least
            // −eps is touch (shoulders meeting) and at least −0.05−eps is near.
            var overlap0 = BushingClearance.PlSet(
                delta => AxialAt(moving, fixedLayer, delta),
                deltaKnots, 0, travel, BushingThresholdOp.Greater, eps);
            var axialPart = BushingClearance.PlSet(
                delta => AxialAt(moving, fixedLayer, delta),
                deltaKnots, 0, travel, BushingThresholdOp.GreaterOrEqual, -eps);
            var nearWindow = BushingClearance.PlSet(
                delta => AxialAt(moving, fixedLayer, delta),
                deltaKnots, 0, travel, BushingThresholdOp.GreaterOrEqual, -nearLimit - eps);

            var pieces = Classify(overlap0, axialPart, nearWindow, travel, pen);
            // For a seat with touch near δ=0, near pieces starting within SeatWindow are
            // relabelled as touch, so an approach landing on the declared contact is not reported
            // as near.
            if (seat && pieces.Any(q => q.Class == BushingPathClass.Touch && q.Lo <= SeatWindow))
            {
                for (var i = 0; i < pieces.Count; i++)
                {
                    var q = pieces[i];
                    if (q.Class == BushingPathClass.Near && q.Lo <= SeatWindow)
                    {
                        pieces[i] = q with { Class = BushingPathClass.Touch };
                    }
                }

                pieces = MergeSame(pieces);
            }

            // 终态 δ=0 按轴向重叠取值：重叠为 0 的肩面相接记名义接触。
            var atZero = AxialAt(moving, fixedLayer, 0);
            // The end state applies the same three thresholds to the overlap at δ=0.
            var end = atZero > eps ? pen
                : atZero >= -eps ? BushingPathClass.Touch
                : atZero >= -nearLimit - eps ? BushingPathClass.Near
                : BushingPathClass.Sep;
            // Because AxialAt is piecewise linear between the knots, its minimum gap lies at 0, at
            // travel or at an interior knot. A negative value means axial overlap.
            var start = Enumerable.Min(new[] { 0d, travel }
                .Concat(deltaKnots.Where(Inside)), AxialGapAt);
            var sets = SetsOf(pieces, pen);
            return new BushingPathRelation
            {
                Kind = kind,
                Name = name,
                Owner = owner,
                IsSeat = seat,
                PenClass = pen,
                End = end,
                Worst = WorstOf(sets, end, travel),
                Sets = sets,
                RadialOverlap = radialOverlap,
                MinAxialGap = start,
                Method = "径向重叠 " + BushingPathText.Fmt(radialOverlap, 4) + "：按轴向重叠长度解析",
            };
        }

        // Radially separated layers can never interfere, so the pen set stays empty. The whole
        // axial-overlap window is touch or near depending on the radial gap class, and both sets
        // are empty when that class is Sep.
        var radialGap = -radialOverlap;
        var radialClass = BushingMechanics.RadialClass(radialGap, false);
        if (radialClass == BushingRadialClass.Unres)
        {
            return Unresolved(kind, name, owner, seat, pen, "有关系的数值不可用（径向净距非有限）");
        }

        var exposure = BushingClearance.PlSet(
            delta => AxialAt(moving, fixedLayer, delta),
            deltaKnots, 0, travel, BushingThresholdOp.Greater, eps);
        var touchOrWorse = radialClass == BushingRadialClass.Touch
            ? exposure : Array.Empty<BushingInterval>();
        var nearOrWorse = radialClass == BushingRadialClass.Near
            ? exposure : Array.Empty<BushingInterval>();
        // The end state is Touch or Near only if the layers still overlap axially at δ=0;
        // otherwise it is Sep.
        var class0 = AxialAt(moving, fixedLayer, 0) > eps
            && radialClass is BushingRadialClass.Touch or BushingRadialClass.Near
                ? FromRadial(radialClass) : BushingPathClass.Sep;
        var sets0 = new Dictionary<BushingPathClass, IReadOnlyList<BushingInterval>>
        {
            [pen] = Array.Empty<BushingInterval>(),
            [BushingPathClass.Touch] = touchOrWorse,
            [BushingPathClass.Near] = nearOrWorse,
        };
        return new BushingPathRelation
        {
            Kind = kind,
            Name = name,
            Owner = owner,
            IsSeat = seat,
            PenClass = pen,
            End = class0,
            Worst = WorstOf(sets0, class0, travel),
            Sets = sets0,
            RadialOverlap = radialOverlap,
            RadialGap = radialGap,
            Method = "径向分离 " + BushingPathText.Fmt(radialGap, 4)
                + "：轴向重叠期间按单边径向净距分类",
        };
    }

    /// <summary>数值不可用等情况下的未确认关系。</summary>
    private static BushingPathRelation Unresolved(
        BushingPathRelationKind kind, string name, string owner, bool seat,
        BushingPathClass penClass, string reason) =>
        new()
        {
            Kind = kind,
            Name = name,
            Owner = owner,
            IsSeat = seat,
            Unresolved = true,
            UnresolvedReason = reason,
            PenClass = penClass,
            End = BushingPathClass.Unres,
            Worst = BushingPathClass.Unres,
            Sets = new Dictionary<BushingPathClass, IReadOnlyList<BushingInterval>>(),
            Method = reason,
        };

    /// <summary>孔座支承环无宽度（Dsupport 不大于 Db）：孔座资料不完整，
    /// 与孔座的路径关系未确认。</summary>
    private static BushingPathRelation RingUnresolved(
        BushingPathRelationKind kind, string name, string owner, bool seat,
        BushingPathClass penClass) =>
        Unresolved(kind, name, owner, seat, penClass,
            "孔座支承环无宽度（Dsupport 不大于 Db）：孔座资料不完整，与孔座的路径关系未确认");

    /// <summary>覆盖行程 [0, covered] 内出现过的最重类，与终态取较重者。</summary>
    private static BushingPathClass WorstOf(
        IReadOnlyDictionary<BushingPathClass, IReadOnlyList<BushingInterval>> sets,
        BushingPathClass end, double covered)
    {
        // Only classes with at least one interval inside [0, covered] count. For example, a pen
        // interval at [15,18] with covered=11 is ignored, and the end class is still applied
        // afterwards.
        var worst = BushingPathClass.Sep;
        foreach (var (cls, set) in sets)
        {
            if (BushingClearance.Clip(set, 0, covered).Count > 0)
            {
                worst = Max(worst, cls);
            }
        }

        return Max(worst, end);
    }

    /// <summary>分段结果按类收集区间（干涉类、接触、近距）。</summary>
    private static Dictionary<BushingPathClass, IReadOnlyList<BushingInterval>> SetsOf(
        List<Piece> pieces, BushingPathClass penClass)
    {
        List<BushingInterval> intervalsOf(BushingPathClass cls) =>
            pieces.Where(q => q.Class == cls).Select(q => new BushingInterval(q.Lo, q.Hi)).ToList();

        var sets = new Dictionary<BushingPathClass, IReadOnlyList<BushingInterval>>();
        // The pen, touch and near keys are always present, even when their lists are empty.
        sets[penClass] = intervalsOf(penClass);
        sets[BushingPathClass.Touch] = intervalsOf(BushingPathClass.Touch);
        sets[BushingPathClass.Near] = intervalsOf(BushingPathClass.Near);
        return sets;
    }

    /// <summary>把 [0, travel] 按三组阈值区间切段分类；窄于 CrossingWidth 的
    /// 跨类瞬间段并入相邻的较重类。</summary>
    private static List<Piece> Classify(
        IReadOnlyList<BushingInterval> pen, IReadOnlyList<BushingInterval> touchOrWorse,
        IReadOnlyList<BushingInterval> nearOrWorse, double travel, BushingPathClass penClass)
    {
        // The cuts are 0, travel and every interval endpoint clamped into that range; the
        // SortedSet drops duplicates and keeps them in order.
        var cuts = new SortedSet<double> { 0, travel };
        foreach (var interval in pen.Concat(touchOrWorse).Concat(nearOrWorse))
        {
            cuts.Add(Math.Min(travel, Math.Max(0, interval.Lo)));
            cuts.Add(Math.Min(travel, Math.Max(0, interval.Hi)));
        }

        var points = cuts.ToList();
        var pieces = new List<Piece>();
        for (var i = 0; i + 1 < points.Count; i++)
        {
            var lo = points[i];
            var hi = points[i + 1];
            if (hi > lo)
            {
                // No set boundary falls strictly inside a piece, so testing its midpoint decides
                // the class of the whole piece, checked in pen > touch > near priority.
                var mid = (lo + hi) / 2;
                var cls = BushingClearance.Contains(pen, mid) ? penClass
                    : BushingClearance.Contains(touchOrWorse, mid) ? BushingPathClass.Touch
                    : BushingClearance.Contains(nearOrWorse, mid) ? BushingPathClass.Near
                    : BushingPathClass.Sep;
                pieces.Add(new Piece(lo, hi, cls));
            }
        }

        // A piece no wider than CrossingWidth is absorbed: a touch sliver next to pen becomes pen,
        // and a near sliver takes the heavier of a neighbouring pen or touch. Each change raises a
        // rank, so the loop ends. Example: Touch[0,5] followed by Near[5,5.00000005] merges into
        // Touch[0,5.00000005].
        pieces = MergeSame(pieces);
        var changed = true;
        while (changed)
        {
            changed = false;
            for (var i = 0; i < pieces.Count; i++)
            {
                var q = pieces[i];
                if (q.Hi - q.Lo > CrossingWidth)
                {
                    continue;
                }

                BushingPathClass? prev = i > 0 ? pieces[i - 1].Class : null;
                BushingPathClass? next = i + 1 < pieces.Count ? pieces[i + 1].Class : null;
                BushingPathClass? target = null;
                if (q.Class == BushingPathClass.Touch && (prev == penClass || next == penClass))
                {
                    target = penClass;
                }
                else if (q.Class == BushingPathClass.Near)
                {
                    foreach (var side in new[] { prev, next })
                    {
                        if (side is { } x
                            && (x == penClass || x == BushingPathClass.Touch)
                            && (target is null || Rank(x) > Rank(target.Value)))
                        {
                            target = x;
                        }
                    }
                }

                if (target is { } to)
                {
                    pieces[i] = q with { Class = to };
                    changed = true;
                }
            }

            if (changed)
            {
                pieces = MergeSame(pieces);
            }
        }

        return pieces;
    }

    /// <summary>合并相邻同类段。</summary>
    private static List<Piece> MergeSame(List<Piece> pieces)
    {
        // This expects sorted, contiguous pieces. A run keeps its first Lo and extends its Hi to
        // the last piece in the run.
        var merged = new List<Piece>();
        foreach (var q in pieces)
        {
            if (merged.Count > 0 && merged[^1].Class == q.Class)
            {
                merged[^1] = merged[^1] with { Hi = q.Hi };
                continue;
            }

            merged.Add(q);
        }

        return merged;
    }

    /// <summary>行程上的一段及其路径类。</summary>
    private readonly record struct Piece(double Lo, double Hi, BushingPathClass Class);
}
