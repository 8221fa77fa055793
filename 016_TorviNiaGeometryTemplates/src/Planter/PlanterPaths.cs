/*
 * Finds how deep a planter pot can sit inside a tray without colliding. PotLayers splits the pot
 * into stacked height slabs whose cross-section is a function of z. Plan checks every slab against
 * every fixed body (tray floor, tray wall ring, optional external box) and uses Threshold
 * bisection to find where contact starts. It then filters the collected hits into blocking,
 * touching and near lists, capped by the height o0.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Planter;

/// <summary>
/// 鉢桶的實體配置。
/// </summary>
public static class PlanterPaths
{
    /// <summary>
    /// Tolerance for filtering hit values in Plan, separate from the tighter bisection tolerances.
    /// </summary>
    private const double Eps = 1e-7;

    /// <summary>自間距 <paramref name="lo"/> 不觸發起、<paramref name="hi"/> 已觸發起，
    /// 二分出最深的無碰撞間距。<paramref name="f"/> 代表「該間距起已碰撞」。</summary>
    public static double? Threshold(Func<double, bool> f, double lo, double hi)
    {
        // The predicate is assumed monotone: false below some z, true from there up.
        if (f(lo)) return lo;
        // Never triggers in the span, so there is no threshold.
        if (!f(hi)) return null;
        var a = lo;
        var b = hi;
        // Stops after 64 halvings or once the bracket is narrower than 1e-13, whichever comes
        // first.
        for (var i = 0; i < 64 && b - a > 1e-13; i++)
        {
            var m = (a + b) / 2;
            if (f(m)) b = m;
            else a = m;
        }
        // Returns the colliding end of the bracket, e.g. lo=0, hi=1, true from 0.3 gives a value
        // just above 0.3.
        return b;
    }

    /// <summary>鉢實體由下往上分層：腳或環、底、壁。</summary>
    public static List<PlanterPathLayer> PotLayers(PlanterPotProfile m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var layers = new List<PlanterPathLayer>();
        if (m.FootOn)
        {
            // A ring replaces the individual feet and spans from -E to 0.
            if (m.Ring is { } ring)
                layers.Add(new PlanterPathLayer(PlanterParameterResolver.Phrase("part.ring"),
                    -m.E, 0,
                    Section: _ => PlanterPlanar.Circle(0, 0, ring.Outer, 96),
                    Inner: _ => PlanterPlanar.Circle(0, 0, ring.Inner, 96)));
            else
                foreach (var f in m.Feet)
                {
                    var c = m.Fc;
                    // Foot labels are 1-based and culture-independent.
                    var foot = (f.Index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Chamfer slab only when the chamfer height is non-negligible. Its inset
                    // shrinks from c at z=-E to 0 at z=-E+c.
                    if (c > 1e-12)
                        layers.Add(new PlanterPathLayer(PlanterParameterResolver.Phrase("part.footChamfer", foot),
                            -m.E, -m.E + c,
                            Section: z => m.FootRect(f, Math.Max(0, c - (z + m.E)))));
                    // The straight part of the foot starts where the chamfer ends, or at -E when
                    // there is no chamfer.
                    layers.Add(new PlanterPathLayer(PlanterParameterResolver.Phrase("part.foot", foot),
                        -m.E + c, 0, Section: _ => f.Top));
                }
        }
        // Bottom slab's drain holes can exempt a body that lies entirely inside one of them.
        layers.Add(new PlanterPathLayer(PlanterParameterResolver.Phrase("part.bottom"),
            0, m.Bottom,
            Section: z => m.OuterAt(z),
            Holes: [.. m.Holes.Select(h => h.Polygon)]));
        layers.Add(new PlanterPathLayer(PlanterParameterResolver.Phrase("part.wall"),
            m.Bottom, m.Top,
            Section: z => m.OuterAt(z),
            Inner: z => m.InnerAt(z)));
        return layers;
    }

    /// <summary>對一盞外盆：每片薄層逐一扣住每個固定實體，求出不撞它的最深高度。</summary>
    public static PlanterPathPlan Plan(
        PlanterPotProfile m, PlanterTrayProfile t, double dz = 0.0,
        (double X, double Y, double W, double D, double Bz, double Tz)? obstacle = null)
    {
        ArgumentNullException.ThrowIfNull(m); ArgumentNullException.ThrowIfNull(t);
        // Vertical offset subtracted from body heights when hits are recorded.
        var zs = t.Bottom + m.E + dz;
        // Upper cap on hit heights considered in the result.
        var o0 = t.Ht + 2 - dz;
        var fixedBodies = new List<PlanterFixedBody>
        {
            new(PlanterParameterResolver.Phrase("solid.trayFloor"), 0, t.Bottom, t.Outer, Floor: true)
        };
        if (t.Inner is { } inner)
            fixedBodies.Add(new(PlanterParameterResolver.Phrase("solid.trayWall"), 0.0, t.H, Ring: inner));
        if (obstacle is { } o)
            fixedBodies.Add(new(
                PlanterParameterResolver.Phrase("solid.obstacle"), o.Bz, o.Tz,
                PlanterPlanar.Rect(o.X, o.W, o.Y, o.D), External: true));
        var all = new List<PlanterHit>();
        foreach (var layer in PotLayers(m))
        {
            foreach (var f in fixedBodies)
            {
                double? thr = null;
                var bot = layer.Zb;
                if (f.Ring is { } ring)
                {
                    // Ring body: contact starts where the slab section stops being fully inside
                    // the ring.
                    thr = Threshold(z => !PlanterPlanar.AllInside(layer.Section(z), ring), layer.Za, layer.Zb);
                }
                else
                {
                    var c = f.Convex!;
                    // Convex body: contact starts where the section and body overlap by more than
                    // 1e-12.
                    thr = Threshold(z => PlanterPlanar.ConvexSeparation(layer.Section(z), c) < -1e-12, layer.Za, layer.Zb);
                    // A body wholly inside a hole of this slab does not collide with it.
                    if (thr is not null && layer.Holes is not null
                        && layer.Holes.Any(h => PlanterPlanar.AllInside(c, h))) thr = null;
                    if (thr is not null && layer.Inner is { } innerAt)
                    {
                        // For hollow slabs, the hit span ends no higher than where the body first
                        // fits inside the inner outline.
                        if (Threshold(z => PlanterPlanar.AllInside(c, innerAt(z)), layer.Za, layer.Zb) is { } zi) bot = Math.Min(bot, zi);
                    }
                }
                if (thr is null) continue;
                var a = thr.Value;
                // Empty or inverted span, so nothing is recorded.
                if (bot - a <= 1e-12) continue;
                all.Add(new PlanterHit(layer.Name, f.Name, f.External, f.Floor, f.Z0 - zs - bot, f.Z1 - zs - a, a, bot));
            }
        }
        // Blocking hits lie above Eps, start below the cap, and exclude floor penetrations.
        var blocks = all.Where(x => x.B > Eps && x.A < o0 - Eps && !x.FloorPenetration).ToList();
        // Highest blocking value clamped to o0. It is 0 when no hit blocks.
        var top = blocks.Aggregate(0.0, (acc, x) => Math.Max(acc, Math.Min(x.B, o0)));
        return new PlanterPathPlan
        {
            O0 = o0, Zs = zs, All = all,
            Intervals = all.Where(x => x.B > -0.01 - 1e-9 && x.A < o0).ToArray(),
            Blocks = blocks,
            Top = top,
            First = blocks.Where(x => Math.Abs(Math.Min(x.B, o0) - top) < 1e-9).ToArray(),
            AtTarget = blocks.Where(x => x.A < -1e-7).ToArray(),
            Touch = all.Where(x => Math.Abs(x.B) <= Eps).ToArray(),
            Near = all.Where(x => x.B < -1e-7 && -x.B <= 0.01).ToArray()
        };
    }
}
