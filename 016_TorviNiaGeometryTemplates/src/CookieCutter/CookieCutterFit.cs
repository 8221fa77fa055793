/*
 * Checks whether each stamp layer, shifted by any offset inside a box centred on (sx, sy), stays
 * inside Ω, and folds the per-layer verdicts into one status. Evaluate picks a grip layer and a
 * base layer and calls LayerFit once per stamp layer. LayerFit gets a cached context for Ω and the
 * grip region and keys the result by the layer geometry, then ComputeLayerFit classifies the
 * layer. ComputeLayerFit runs SignRange on signed-clearance functions, which samples a 3×3 grid
 * and then tries to prove a strict sign by subdividing the box. Three static caches are shared by
 * every caller until ClearCache empties them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>
/// cutter 可接受性拟合：对印章各分层检验 <c>lift(layer) ⊆ Ω</c> 在整个偏置盒上是否成立，
/// 并汇总为整体状态。
/// </summary>
public static class CookieCutterFit
{
    /// <summary>符号证明的缺省盒评估预算。</summary>
    public const int DefaultBudget = 3000;
    /// <summary>盒细分的最大深度。</summary>
    private const int MaxDepth = 18;

    /// <summary>
    /// These caches are static, so every call shares them, and their keys are built from the
    /// geometry itself, so equal inputs reach the same entry.
    /// </summary>
    private static readonly CookieCutterLruCache<CookieCutterLayerFit> LayerCache = new(256);
    private static readonly CookieCutterLruCache<FitContext> ContextCache = new(16);
    private static readonly CookieCutterLruCache<CookieCutterCircle?> PoleCache = new(64);

    /// <summary>
    /// Holds data derived once per (Ω, grip region) pair: normalized Ω with its edge index, and Ω
    /// joined with the grip region with its own index. Key is kept so that layer keys can include
    /// it.
    /// </summary>
    private sealed record FitContext(
        CookieCutterGeometryKey Key,
        Paths64 OmegaRegion,
        CookieCutterEdgeIndex Omega,
        Paths64 FootRegion,
        CookieCutterEdgeIndex Foot);

    // ------------------------------------------------------------------
    // 公开接口
    // ------------------------------------------------------------------

    /// <summary>固定偏置下的有向平面间隙：正=余量，负=越出，0=切线接触。</summary>
    public static double SignedClearance(Paths64 footprint, Paths64 omega, double vx, double vy)
    {
        ArgumentNullException.ThrowIfNull(footprint);
        ArgumentNullException.ThrowIfNull(omega);
        // Both edge indexes are rebuilt on every call; Q turns the double offsets into the long
        // coordinates that the internal overload takes.
        var sIdx = CookieCutterEdgeIndex.Build(footprint);
        var oIdx = CookieCutterEdgeIndex.Build(omega);
        return SignedClearance(footprint, sIdx, omega, oIdx,
            CookieCutterPlanar.Q(vx), CookieCutterPlanar.Q(vy));
    }

    /// <summary>
    /// f 在以 (cx, cy) 为中心、半宽 (ex, ey) 的盒上的符号分类与取值范围 [lo, hi]。
    /// </summary>
    public static CookieCutterSignRange SignRange(
        Func<double, double, double> f,
        double cx,
        double cy,
        double ex,
        double ey,
        int budget = DefaultBudget,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(f);
        const double eps = 1e-7;
        // Coordinates are rounded to 1e-10 units for the memo key, so a point reached twice calls
        // f only once. For example, the centre is sampled in the 3×3 grid and again as the root
        // box of each Prove pass.
        var memo = new Dictionary<(long, long), double>();

        double G(double x, double y)
        {
            // 量化键去重。
            var k = ((long)Math.Round(x * 1e10), (long)Math.Round(y * 1e10));
            if (!memo.TryGetValue(k, out var v))
            {
                // Cancellation is checked only before a new evaluation, when the memo size is a
                // multiple of 64: before the 1st, 65th, 129th and so on; memo hits never check.
                if ((memo.Count & 63) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                v = f(x, y);
                memo[k] = v;
            }
            return v;
        }

        var lo = double.PositiveInfinity;
        var hi = double.NegativeInfinity;
        CookieCutterWitness? wPos = null;
        CookieCutterWitness? wNeg = null;
        int n = 0;

        // lo and hi span every evaluated point, but a witness is kept only beyond ±eps, and only
        // the most extreme one of each sign.
        void Note(double x, double y, double t)
        {
            if (t < lo) lo = t;
            if (t > hi) hi = t;
            if (t > eps && (wPos is null || t > wPos.Value.Value))
            {
                wPos = new CookieCutterWitness(x, y, t);
            }
            if (t < -eps && (wNeg is null || t < wNeg.Value.Value))
            {
                wNeg = new CookieCutterWitness(x, y, t);
            }
        }

        // Treats f as changing by no more than the distance moved, so a box whose centre value
        // clears its radius r by eps has one sign throughout. Example: half-widths (3, 4) give r =
        // 5, and a centre value of 6 proves the box since 6 − 5 > eps. A centre value of 4 splits
        // along y (3 < 4), giving two boxes with r = √13 ≈ 3.6. Returns true when every leaf is
        // proven, false on a wrong-signed centre, and null when out of budget or depth.
        bool? Prove(int sgn)
        {
            // 证明 sgn·f 在整个盒上严格大于零（以盒半径 r 作为偏差界）。
            var stack = new Stack<(double x, double y, double ex, double ey, int depth)>();
            stack.Push((cx, cy, ex, ey, 0));
            while (stack.Count > 0)
            {
                // n is never reset, so both Prove passes draw on one shared budget; the nine grid
                // samples do not count against it.
                if (n++ > budget) return null;
                var (x, y, hx, hy, depth) = stack.Pop();
                var phi = G(x, y);
                Note(x, y, phi);
                var r = Math.Sqrt(hx * hx + hy * hy);
                // 通过条件：φ − r > ε（sgn=+1）或 φ + r < −ε（sgn=−1）
                var proven = sgn > 0 ? phi - r > eps : phi + r < -eps;
                if (proven) continue;
                // A centre within eps of zero or of the wrong sign is a point of the box, so no
                // strict sign over the box is possible.
                if (sgn > 0 ? phi <= eps : phi >= -eps)
                {
                    return false; // 子盒中心已违反该符号
                }
                // Each level halves one side, and a box deeper than MaxDepth gives up as null
                // rather than false.
                if (depth > MaxDepth) return null;
                // Halving the longer half-width keeps boxes near square, so r shrinks as fast as
                // possible.
                if (hx >= hy)
                {
                    stack.Push((x - hx / 2, y, hx / 2, hy, depth + 1));
                    stack.Push((x + hx / 2, y, hx / 2, hy, depth + 1));
                }
                else
                {
                    stack.Push((x, y - hy / 2, hx, hy / 2, depth + 1));
                    stack.Push((x, y + hy / 2, hx, hy / 2, depth + 1));
                }
            }
            return true;
        }

        CookieCutterSignRange Res(CookieCutterSignClass c) => new(c, lo, hi, wPos, wNeg, n);

        // 盒半宽为零 ⇒ 退化点；否则先做 3×3 邻域采样
        if (ex < 1e-12 && ey < 1e-12)
        {
            // Only this degenerate case can return Zero; it spends exactly one evaluation and
            // reports count 1.
            var v = G(cx, cy);
            var cc = v > eps ? CookieCutterSignClass.Positive
                : v < -eps ? CookieCutterSignClass.Negative
                : CookieCutterSignClass.Zero;
            return new CookieCutterSignRange(cc, v, v,
                v > eps ? new CookieCutterWitness(cx, cy, v) : (CookieCutterWitness?)null,
                v < -eps ? new CookieCutterWitness(cx, cy, v) : (CookieCutterWitness?)null, 1);
        }

        // Samples the four corners, the centre and the four edge midpoints; these seed lo, hi and
        // the witnesses before any proof.
        foreach (var (a, b) in new[] { (-1, -1), (+1, -1), (-1, +1), (+1, +1), (0, 0), (-1, 0), (+1, 0), (0, -1), (0, +1) })
        {
            var sx = cx + a * ex;
            var sy = cy + b * ey;
            Note(sx, sy, G(sx, sy));
        }

        // A positive proof is tried only if all nine samples exceed eps, and a negative one only
        // if all are below −eps.
        if (lo > eps && Prove(+1) == true) return Res(CookieCutterSignClass.Positive);
        if (hi < -eps && Prove(-1) == true) return Res(CookieCutterSignClass.Negative);
        // Mixed needs witnesses of both signs, which may come from the grid or from a failed
        // Prove. Anything else, such as near-zero samples or an exhausted budget, is Unconfirmed.
        return Res(wPos is not null && wNeg is not null
            ? CookieCutterSignClass.Mixed : CookieCutterSignClass.Unconfirmed);
    }

    /// <summary>单层拟合分类（结果按几何键缓存）。</summary>
    public static CookieCutterLayerFit LayerFit(
        CookieCutterLayer layer,
        Paths64 omega,
        Paths64 gripRegion,
        double sx,
        double sy,
        double ex,
        double ey,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(omega);
        ArgumentNullException.ThrowIfNull(gripRegion);
        var ctx = Context(omega, gripRegion);
        // The key covers every input that affects the result, including the eps constant and the
        // context key, so a change to Ω, the grip region or the box gives a new entry.
        var key = new CookieCutterKeyBuilder("lf")
            .Add((long)layer.Kind)
            .Add((long)layer.Step)
            .Add(layer.Z0)
            .Add(layer.Z1)
            .Add(sx)
            .Add(sy)
            .Add(ex)
            .Add(ey)
            .Add(1e-7)
            .Add(layer.Region)
            .Add(ctx.Key)
            .Build();
        if (LayerCache.TryGet(key, out var cached))
        {
            return cached;
        }

        // If cancellation throws inside the computation, nothing is cached.
        var result = ComputeLayerFit(layer, ctx, sx, sy, ex, ey, cancellationToken);
        LayerCache.Set(key, result);
        return result;
    }

    private static CookieCutterLayerFit ComputeLayerFit(
        CookieCutterLayer layer,
        FitContext ctx,
        double sx,
        double sy,
        double ex,
        double ey,
        System.Threading.CancellationToken ct)
    {
        const double eps = 1e-7;
        var layerRef = CookieCutterLayerRef.Of(layer);
        var sIdx = CookieCutterEdgeIndex.Build(layer.Region);

        // Positive when the shifted layer lies inside Ω with margin, negative when it pokes out,
        // zero when it only touches.
        double SFace(double x, double y) =>
            SignedClearance(layer.Region, sIdx, ctx.OmegaRegion, ctx.Omega,
                CookieCutterPlanar.Q(x), CookieCutterPlanar.Q(y));

        // 相对 Ω ∪ 抓取区的间隙：有面积重叠时取固定负值
        double SFoot(double x, double y)
        {
            // An area overlap with Ω ∪ grip returns −2·eps, just past SignRange's −eps threshold
            // so it counts as negative. Otherwise the boundary distance is used, so SFoot never
            // falls between −eps and 0.
            if (CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(
                    CookieCutterPlanar.Translate(layer.Region, x, y), ctx.FootRegion)) > 1e-6)
            {
                return -2 * eps;
            }
            return BoundaryDistance(sIdx, ctx.Foot, CookieCutterPlanar.Q(x), CookieCutterPlanar.Q(y));
        }

        var face = SignRange(SFace, sx, sy, ex, ey, DefaultBudget, ct);
        // s0 is the clearance at the nominal offset, reported next to the range over the box.
        var s0 = SFace(sx, sy);
        // Touch can only come from a zero-size box, since SignRange returns Zero only then; the
        // Negative case is decided by the steps below.
        var cls = face.Class switch
        {
            CookieCutterSignClass.Positive => CookieCutterFitClass.Clear,
            CookieCutterSignClass.Zero => CookieCutterFitClass.Touch,
            CookieCutterSignClass.Mixed => CookieCutterFitClass.Possible,
            CookieCutterSignClass.Unconfirmed => CookieCutterFitClass.Unconfirmed,
            _ => CookieCutterFitClass.Hit
        };
        if (face.Class != CookieCutterSignClass.Negative)
        {
            return new CookieCutterLayerFit(layerRef, layer.Z0, layer.Z1, s0,
                face, cls, null, null, null);
        }

        // Overlap with Ω at the nominal offset tells a layer straddling Ω's boundary apart from
        // one lying wholly off Ω.
        var liftArea = CookieCutterPlanar.Intersect(
            CookieCutterPlanar.Translate(layer.Region, sx, sy), ctx.OmegaRegion);
        var overlapArea = CookieCutterPlanar.Area(liftArea);
        var r0 = Math.Sqrt(ex * ex + ey * ey);
        const double minArea = 1e-6;

        if (overlapArea > minArea)
        {
            // With a zero-size box the nominal offset is the only offset, so the overlap is a
            // definite hit.
            if (r0 < 1e-12)
            {
                return new CookieCutterLayerFit(layerRef, layer.Z0, layer.Z1, s0,
                    face, CookieCutterFitClass.Hit, overlapArea, null, null);
            }
            // The layer's largest inscribed circle is used as a probe. If its shifted centre is
            // inside Ω and farther than r0 + eps from Ω's boundary, the centre stays inside Ω at
            // every offset in the box, giving OffHit. For example, r0 = 5 with distance 8 is
            // enclosed, but distance 4 is not.
            var pole = Pole(layer.Region);
            var enclosed = false;
            if (pole is not null && pole.Value.Radius > minArea)
            {
                var px = CookieCutterPlanar.Q(pole.Value.Center.X + sx);
                var py = CookieCutterPlanar.Q(pole.Value.Center.Y + sy);
                enclosed = ctx.Omega.Locate(px, py) == CookieCutterPointLocation.Inside
                    && ctx.Omega.Distance(px, py) > r0 + eps;
            }
            return new CookieCutterLayerFit(layerRef, layer.Z0, layer.Z1, s0,
                face, enclosed ? CookieCutterFitClass.OffHit : CookieCutterFitClass.Possible,
                overlapArea, null, null);
        }

        // Negative face clearance with no area overlap means the layer lies off Ω, so it is an
        // off class, judged against Ω joined with the grip region.
        var foot = SignRange(SFoot, sx, sy, ex, ey, DefaultBudget, ct);
        var g00 = SFoot(sx, sy);
        var cls2 = foot.Class == CookieCutterSignClass.Positive ? CookieCutterFitClass.Off
            : foot.Class == CookieCutterSignClass.Zero ? CookieCutterFitClass.OffTouch
            : r0 < 1e-12 ? CookieCutterFitClass.OffTouch
            : CookieCutterFitClass.Possible;
        return new CookieCutterLayerFit(layerRef, layer.Z0, layer.Z1, s0, face,
            cls2, overlapArea, foot, g00);
    }

    /// <summary>对全部印章分层拟合并汇总为整体状态。</summary>
    public static CookieCutterFitResult Evaluate(
        Paths64 omega,
        IReadOnlyList<CookieCutterLayer> cutterLayers,
        IReadOnlyList<CookieCutterLayer> stampLayers,
        double sx,
        double sy,
        double ex,
        double ey,
        bool inputInvalid = false,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(omega);
        ArgumentNullException.ThrowIfNull(cutterLayers);
        ArgumentNullException.ThrowIfNull(stampLayers);
        if (cutterLayers.Count == 0) throw new ArgumentException("cutter 分层为空", nameof(cutterLayers));
        if (stampLayers.Count == 0) throw new ArgumentException("stamp 分层为空", nameof(stampLayers));

        // Non-finite inputs become 0 and negative half-widths clamp to 0; the result echoes these
        // sanitized values, not the caller's.
        sx = Finite(sx);
        sy = Finite(sy);
        ex = Math.Max(0, Finite(ex));
        ey = Math.Max(0, Finite(ey));

        // Only the Region of the chosen layer is used: the last CutterGrip layer, or failing that
        // the last cutter layer.
        var gripLayer = cutterLayers.LastOrDefault(l => l.Kind == CookieCutterLayerKind.CutterGrip)
            ?? cutterLayers[^1];
        var fits = new List<CookieCutterLayerFit>(stampLayers.Count);
        foreach (var l in stampLayers)
        {
            // Cancellation is also checked between layers, not only inside SignRange.
            cancellationToken.ThrowIfCancellationRequested();
            fits.Add(LayerFit(l, omega, gripLayer.Region, sx, sy, ex, ey, cancellationToken));
        }

        // The base layer decides between Off and Touch/Clear; when no layer is StampBase, the
        // first stamp layer takes that role.
        var basefit = fits.FirstOrDefault(f => f.Layer.Kind == CookieCutterLayerKind.StampBase) ?? fits[0];
        // Priority runs Hit/OffHit, then Possible, then Unconfirmed, then a base off Ω (Off or
        // OffTouch, reported as Off), then any Touch, then Clear; the order matters, since a later
        // test sees only what earlier ones let through.
        var layerStatus = fits.Any(f => f.Class == CookieCutterFitClass.Hit || f.Class == CookieCutterFitClass.OffHit)
            ? CookieCutterFitStatus.Hit
            : fits.Any(f => f.Class == CookieCutterFitClass.Possible)
                ? CookieCutterFitStatus.Possible
                : fits.Any(f => f.Class == CookieCutterFitClass.Unconfirmed)
                    ? CookieCutterFitStatus.Unconfirmed
                    : basefit.Class is CookieCutterFitClass.Off or CookieCutterFitClass.OffTouch
                        ? CookieCutterFitStatus.Off
                        : fits.Any(f => f.Class == CookieCutterFitClass.Touch)
                            ? CookieCutterFitStatus.Touch
                            : CookieCutterFitStatus.Clear;
        // inputInvalid forces Unconfirmed, yet every layer fit is still computed and returned.
        var status = inputInvalid ? CookieCutterFitStatus.Unconfirmed : layerStatus;
        return new CookieCutterFitResult(status, fits.AsReadOnly(), basefit, sx, sy, ex, ey, inputInvalid);
    }

    public static void ClearCache()
    {
        // Drops every cached layer fit, context and pole, so later calls recompute from the
        // geometry.
        LayerCache.Clear();
        ContextCache.Clear();
        PoleCache.Clear();
    }

    // ------------------------------------------------------------------
    // 工具：有向间隙 / 边界距离
    // ------------------------------------------------------------------

    internal static double Finite(double v) => double.IsFinite(v) ? v : 0d;

    /// <summary>
    /// 固定偏置处 s⊕v 相对 o 的有向间隙（μm）：s 完全在 o 内 → 正（最小边界距离）；
    /// s 的顶点越出 o → 负（最大越出深度）；仅贴边 → 0。
    /// </summary>
    internal static double SignedClearance(
        Paths64 sRegion,
        CookieCutterEdgeIndex s,
        Paths64 oRegion,
        CookieCutterEdgeIndex o,
        long vx,
        long vy)
    {
        // Works in three stages: shifted s vertices outside o give the deepest excursion as a
        // negative value. Otherwise a boundary contact is settled by area. Otherwise the two-way
        // minimum vertex distance is used.
        var maxHit = 0.0;
        var deepest = false;

        for (var i = 0; i < s.VertexCount; i++)
        {
            var px = s.VertexX(i) + vx;
            var py = s.VertexY(i) + vy;
            // Vertices on o's boundary are not counted as outside; they are handled by the contact
            // stage.
            if (o.Locate(px, py) != CookieCutterPointLocation.Outside) continue;
            deepest = true;
            maxHit = Math.Max(maxHit, o.Distance(px, py));
        }
        if (deepest) return -maxHit;

        // 边与 o 的边界接触：以面积差判定是否真正越出
        for (var i = 0; i < s.EdgeCount; i++)
        {
            var (ax, ay, bx, by) = s.Edge(i);
            if (o.TouchesSegment(ax + vx, ay + vy, bx + vx, by + vy))
            {
                // U converts the long offsets back for Translate, which here takes the same values
                // as the translations in ComputeLayerFit.
                if (CookieCutterPlanar.Area(
                        CookieCutterPlanar.Difference(
                            CookieCutterPlanar.Translate(sRegion, CookieCutterPlanar.U(vx),
                                CookieCutterPlanar.U(vy)),
                            oRegion)) > 1e-6)
                {
                    return -2e-7; // 接触处已有面积越出 o
                }
                return 0d; // 仅贴边
            }
        }

        // With no contact, the distance is the smaller of s-vertex-to-o and o-vertex-to-s,
        // measured in both directions so that either shape's corners can set it.
        var minDist = double.PositiveInfinity;
        for (var i = 0; i < s.VertexCount; i++)
        {
            minDist = Math.Min(minDist, o.Distance(s.VertexX(i) + vx, s.VertexY(i) + vy));
        }
        var stickingIn = false;
        // An o vertex strictly inside shifted s means s spills past o between its own vertices, as
        // when a concave corner of o sits under an edge of s. That case returns −2e-7, below
        // SignRange's −eps.
        for (var i = 0; i < o.VertexCount; i++)
        {
            var x = o.VertexX(i) - vx;
            var y = o.VertexY(i) - vy;
            minDist = Math.Min(minDist, s.Distance(x, y));
            if (!stickingIn && s.Locate(x, y) == CookieCutterPointLocation.Inside)
            {
                stickingIn = true;
            }
        }
        // o 的顶点落在 s 内 ⇒ s 越出 o
        return stickingIn ? -2e-7 : minDist;
    }

    /// <summary>固定偏置处 s⊕v 与 o 边界的最小距离（顶点↔边双向）；边界接触时为 0。</summary>
    internal static double BoundaryDistance(
        CookieCutterEdgeIndex s,
        CookieCutterEdgeIndex o,
        long vx,
        long vy)
    {
        // 边界接触 ⇒ 0
        for (var i = 0; i < s.EdgeCount; i++)
        {
            var (ax, ay, bx, by) = s.Edge(i);
            // Returns 0 at the first touching edge; unlike SignedClearance, this check has no sign
            // or area test.
            if (o.TouchesSegment(ax + vx, ay + vy, bx + vx, by + vy)) return 0d;
        }
        var min = double.PositiveInfinity;
        for (var i = 0; i < s.VertexCount; i++)
        {
            min = Math.Min(min, o.Distance(s.VertexX(i) + vx, s.VertexY(i) + vy));
        }
        for (var i = 0; i < o.VertexCount; i++)
        {
            min = Math.Min(min, s.Distance(o.VertexX(i) - vx, o.VertexY(i) - vy));
        }
        return min;
    }

    // ------------------------------------------------------------------
    // 上下文 / 极点缓存
    // ------------------------------------------------------------------

    private static CookieCutterCircle? Pole(Paths64 region)
    {
        // Results are cached per region, including null for a region with no pieces.
        var key = new CookieCutterKeyBuilder("pole").Add(region).Build();
        if (PoleCache.TryGet(key, out var pole)) return pole;
        // 取面积最大的分量求最大内切圆；无分量 ⇒ null
        var pieces = CookieCutterPlanar.Pieces(region);
        // Picks the piece with the largest absolute outer area; on a tie OrderByDescending keeps
        // the first one in order.
        var piece = pieces.OrderByDescending(p => Math.Abs(CookieCutterPlanar.SignedArea(p.Outer))).FirstOrDefault();
        CookieCutterCircle? result = piece is null
            ? (CookieCutterCircle?)null
            : CookieCutterPlanar.MaxInscribedCircle(piece.Region, 0.01, 400_000);
        PoleCache.Set(key, result);
        return result;
    }

    private static FitContext Context(Paths64 omega, Paths64 gripRegion)
    {
        // The key is built from both input regions, so the same Ω paired with a different grip
        // region gets its own context.
        var key = new CookieCutterKeyBuilder("ctx").Add(omega).Add(gripRegion).Build();
        if (ContextCache.TryGet(key, out var ctx)) return ctx;
        // NonZero normalization is applied to Ω and to the grip region before they are joined.
        var omegaRegion = CookieCutterPlanar.Normalize(omega, FillRule.NonZero);
        // Ω ∪ 抓取区
        var footRegion = CookieCutterPlanar.Union(omegaRegion,
            CookieCutterPlanar.Normalize(gripRegion, FillRule.NonZero));
        // Both edge indexes are built once here and reused by every layer fit that shares this Ω
        // and grip region.
        ctx = new FitContext(key, omegaRegion, CookieCutterEdgeIndex.Build(omegaRegion),
            footRegion, CookieCutterEdgeIndex.Build(footRegion));
        ContextCache.Set(key, ctx);
        return ctx;
    }
}
