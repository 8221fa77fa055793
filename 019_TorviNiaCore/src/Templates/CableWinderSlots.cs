using System.Globalization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// The order slots of a cable-winder route. Each slot is one curve of its own: a turn
/// or a layer switch, each with its own arc-length table. I is the slot's final order
/// index and Key a layout-independent cache key.
/// </summary>
public static class CableWinderSlots
{
    /// <summary>
    /// Each turn's arc-length table holds TableSegments + 1 cumulative lengths, so index j is the
    /// length at fraction j / TableSegments.
    /// </summary>
    public const int TableSegments = 1024;

    private static string Fx(double v, int digits) => v.ToString("F" + digits, CultureInfo.InvariantCulture);

    /// <summary>The first turn value after ta with the same fraction as tb, at least minSpan ahead.</summary>
    private static double Unwrap(double ta, double tb, double minSpan = 1e-9)
    {
        // Frac keeps the offset within one turn, so t lies in [ta, ta + 1). With ta = 2.3 and tb =
        // 0.8 the result is 2.8.
        double t = ta + CableWinderMath.Frac(tb - ta);
        // An equal fraction would give a zero-length span, so the target is pushed a full turn
        // ahead instead.
        if (t - ta < minSpan)
        {
            t++;
        }
        return t;
    }

    /// <summary>The slot at order index i, or null when the lanes are not ready or i is out of range.</summary>
    public static CableWinderSlot? At(CableWinderLanes m, int i)
    {
        ArgumentNullException.ThrowIfNull(m);
        if (!m.Ready || i < 0 || i >= m.Count)
        {
            return null;
        }
        int N = m.N;
        if (m.Axis == "cross")
        {
            // In the cross layout each band holds N turns followed by one switch, which is why pos
            // == N marks the switch.
            int per = N + 1;
            int c = i / per, pos = i % per;
            // Bands c = 2B and 2B + 1 share layer B. A switch from band c leads to layer (c + 1) /
            // 2, so it stays on the same layer after even bands and moves up after odd ones.
            int B = c / 2;
            if (pos == N)
            {
                int back = (c + 1) / 2;
                var sw = new CableWinderSlot
                {
                    I = i, Kind = "switch", B = c, J = B, J2 = back,
                    Group = m.GroupOfB(c), ToGroup = m.GroupOfB(c + 1),
                    Key = "sw|" + B.ToString(CultureInfo.InvariantCulture) + "|" + back.ToString(CultureInfo.InvariantCulture)
                };
                // The length is read from the cached join shape, because switches have no
                // arc-length table.
                sw.Len = Switch(m, sw).Length;
                return sw;
            }
            double za = m.ZA + m.DzS;
            double tA = pos == 0 ? 0 : za;
            // Every turn but the last in a band ends at the step height. The last one runs on to a
            // whole turn.
            double tBraw = pos < N - 1 ? Unwrap(tA, za) : Unwrap(tA, 1);
            string? zt = pos < N - 1 ? "step" : null;
            var x = new CableWinderSlot
            {
                I = i, Kind = "turn", B = c, J = B, K = pos, Li = pos,
                C0 = m.Lane(pos), Ta = tA, Tb = tBraw, Span = tBraw - tA,
                Zt = zt, Zw = m.DzS, Dc = zt is null ? 0 : m.Pitch, Group = m.GroupOfB(c)
            };
            // The key leaves out the lane position and the order index, so slots of the same shape
            // in different lanes share one cached table.
            x = x with
            {
                Key = "x|" + B.ToString(CultureInfo.InvariantCulture) + "|"
                    + m.Dh(c).ToString("R", CultureInfo.InvariantCulture) + "|"
                    + (zt ?? "null") + "|" + Fx(CableWinderMath.Frac(tA), 9) + "|"
                    + Fx(x.Span, 9)
            };
            x.Len = Length(m, x);
            return x;
        }
        int L = m.J;
        int b = i / N, pi = i % N;
        bool fwd = b % 2 == 0;
        bool tA2 = pi == N - 1;
        int li = fwd ? pi : N - 1 - pi;
        double a0 = m.Z0(b), a1 = a0 + m.DzS;
        // The first slot starts at 0. The first turn of any later layer starts at the previous
        // layer's Z0, and every other turn starts at a1.
        double tS = i == 0 ? 0 : pi == 0 ? m.Z0(b - 1) : a1;
        double tB;
        double laneStep = 0;
        string? kind = null;
        if (!tA2)
        {                               // lane crossing at this layer's height
            tB = Unwrap(tS, a1);
            kind = "step";
            // The direction alternates by layer: even layers walk the lanes upward and odd layers
            // walk them downward.
            laneStep = m.Lane(fwd ? li + 1 : li - 1) - m.Lane(li);
        }
        else if (b < L - 1)             // climb to the next layer's height
        {
            tB = Unwrap(tS, a0);
            kind = "climb";
        }
        else
        {                               // the last layer's final turn: no step, no climb
            tB = Unwrap(tS, a0);
        }
        var sl = new CableWinderSlot
        {
            I = i, Kind = "turn", J = b, K = pi, Li = li, C0 = m.Lane(li),
            Ta = tS, Tb = tB, Span = tB - tS,
            Zt = kind, Zw = kind == "climb" ? m.DzC : m.DzS, Dc = laneStep
        };
        // Keys of this layout carry no "x|" or "sw|" prefix, so they never collide with the
        // cross-layout keys.
        sl = sl with
        {
            Key = b.ToString(CultureInfo.InvariantCulture) + "|" + (kind ?? "null") + "|"
                + Fx(CableWinderMath.Frac(tS), 9) + "|" + Fx(sl.Span, 9) + "|" + Fx(laneStep, 6)
        };
        sl.Len = Length(m, sl);
        return sl;
    }

    /// <summary>Final model-space coordinate at fraction f of the slot's own curve.</summary>
    public static CadVector3 Point(CableWinderLanes m, CableWinderSlot sl, double f)
    {
        if (sl.Kind == "switch")
        {
            return SwitchAt(m, sl, f);
        }
        double turns = sl.Ta + f * sl.Span;
        double c = sl.C0, z = m.Off(sl.J);
        if (sl.Zt is not null)
        {
            // The easing covers only the last Zw turns before Tb. Before that window u is taken
            // from a negative input, and at Tb the input is 1.
            double u = CableWinderMath.Smooth((turns - (sl.Tb - sl.Zw)) / sl.Zw);
            if (sl.Zt == "step")
            {
                c += sl.Dc * u;
            }
            else
            {
                // A climb raises the height by one strand diameter D over the easing window.
                z += m.D * u;
            }
        }
        return m.Place(sl, turns, c, z);
    }

    /// <summary>Cumulative arc-length table of this slot's curve, one chord per 1/TableSegments,
    /// cached by the slot's key.</summary>
    public static double[] Table(CableWinderLanes m, CableWinderSlot sl)
    {
        string key = "T|" + sl.Key;
        if (m.TableCache.TryGetValue(key, out var t))
        {
            return t;
        }
        var t2 = new double[TableSegments + 1];
        // With C0 zeroed, every slot that shares a key gets the same table, whatever its lane.
        // This holds only if the curve's length does not depend on C0.
        var sl0 = sl with { C0 = 0 }; // the table is independent of where the lane starts
        CadVector3 prev = Point(m, sl0, 0);
        for (int j = 1; j <= TableSegments; j++)
        {
            CadVector3 q = Point(m, sl0, j / (double)TableSegments);
            t2[j] = t2[j - 1] + CableWinderMath.Dist(q, prev);
            prev = q;
        }
        m.TableCache[key] = t2;
        return t2;
    }

    public static double Length(CableWinderLanes m, CableWinderSlot sl)
    {
        if (sl.Kind == "switch")
        {
            return Switch(m, sl).Length;
        }
        var t = Table(m, sl);
        return t[^1];
    }

    /// <summary>Length along the curve after turning fraction f (interpolated from the table).</summary>
    public static double LengthAt(CableWinderLanes m, CableWinderSlot sl, double f)
    {
        if (f <= 0)
        {
            return 0;
        }
        if (f >= 1)
        {
            return sl.Len;
        }
        if (sl.Kind == "switch")
        {
            return f * sl.Len;
        }
        var t = Table(m, sl);
        int n = t.Length - 1;
        // This interpolates linearly between table entries. For example, f = 0.3 with n = 1024
        // gives g = 307.2, a point between entries 307 and 308.
        double g = f * n;
        int j = (int)Math.Floor(g);
        // Math.Min guards the top entry. Since f < 1 here, j + 1 never exceeds n anyway.
        return t[j] + (t[Math.Min(n, j + 1)] - t[j]) * (g - j);
    }

    /// <summary>Invert the arc-length table: turn fraction at arc length L (binary search).</summary>
    public static double FAt(CableWinderLanes m, CableWinderSlot sl, double L)
    {
        if (L <= 0)
        {
            return 0;
        }
        if (L >= sl.Len)
        {
            return 1;
        }
        if (sl.Kind == "switch")
        {
            return L / sl.Len;
        }
        var t = Table(m, sl);
        int n = t.Length - 1, lo = 0, hi = n;
        // The search keeps t[lo] < L <= t[hi], so the answer lies in the segment [lo, hi].
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            if (t[mid] < L)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }
        double seg = t[hi] - t[lo];
        // A zero-length segment (seg == 0) maps to its start instead of dividing by zero.
        double k = lo + (seg > 0 ? (L - t[lo]) / seg : 0);
        return k / n;
    }

    /// <summary>Unit tangent by central difference at fraction f.</summary>
    public static CadVector3 Tangent(CableWinderLanes m, CableWinderSlot sl, double f)
    {
        // At the ends the difference becomes one-sided, because fractions are clamped to [0, 1].
        CadVector3 a = Point(m, sl, Math.Max(0, f - 1e-4));
        CadVector3 b = Point(m, sl, Math.Min(1, f + 1e-4));
        return CableWinderMath.Norm(CableWinderMath.Sub(b, a));
    }

    /// <summary>
    /// The join of a layer switch: a Dubins path from the last lane's end to the first
    /// lane's end turned a quarter, trying ever smaller radii and falling back to a
    /// straight line, with the height eased from layer J to layer J2. Cached by the
    /// slot's key.
    /// </summary>
    public static CableWinderSwitchShape Switch(CableWinderLanes m, CableWinderSlot sl)
    {
        string key = "S|" + sl.Key;
        if (m.SwitchCache.TryGetValue(key, out var sc))
        {
            return sc;
        }
        double d2 = m.D, zA = m.SectionThickness + m.Off(sl.J), zB = m.SectionThickness + m.Off(sl.J2);
        // Both ends lie at the same US, at the last lane and the first lane. The target is turned
        // a quarter by (x, y) -> (-y, x).
        var P0 = new CadVector2(m.US, m.Lane(m.N - 1));
        var T0 = new CadVector2(m.US, m.Lane(0));
        var tR = new CadVector2(-T0.Y, T0.X);
        CableWinderRouteResult? rc = null;
        // Radii at or above Rq are tried first, largest first. The bare multiples of D are tried
        // only if all of those fail.
        foreach (double R in new[] { Math.Max(2 * d2, m.Rq), Math.Max(1.5 * d2, m.Rq), Math.Max(d2, m.Rq),
                                     2 * d2, 1.5 * d2, d2 })
        {
            rc = CableWinderRoutes.Dubins(P0, new CadVector2(1, 0), tR, new CadVector2(0, 1), R);
            if (rc is not null)
            {
                break;
            }
        }
        // When no radius yields a Dubins path, a straight line is used and the shape type is
        // recorded as "S" with R = 0.
        IReadOnlyList<CadVector2> rel = rc?.Points ?? CableWinderRoutes.Line2(P0, tR);
        var cum0 = CableWinderRoutes.Cumulative(rel);
        double l0 = cum0[^1];
        // Height is eased over the 2D arc length. A join of zero length stays at zA.
        var rel3 = rel.Select((q, i) => new CadVector3(q.X, q.Y,
            zA + (zB - zA) * CableWinderMath.Smooth(l0 > 0 ? cum0[i] / l0 : 0))).ToList();
        // Lengths are measured again in 3D so that the cumulative table matches the points that
        // include height.
        var cum = new double[rel3.Count];
        for (int i = 1; i < rel3.Count; i++)
        {
            cum[i] = cum[i - 1] + CableWinderMath.Dist(rel3[i], rel3[i - 1]);
        }
        var shape = new CableWinderSwitchShape(rel3, cum, cum[^1], rc?.R ?? 0, rc?.Type ?? "S");
        m.SwitchCache[key] = shape;
        return shape;
    }

    /// <summary>Final coordinate of a switch at fraction f — interpolated along the join.</summary>
    public static CadVector3 SwitchAt(CableWinderLanes m, CableWinderSlot sl, double f)
    {
        CableWinderSwitchShape s = Switch(m, sl);
        double gl = Math.Max(0, Math.Min(1, f)) * s.Length;
        IReadOnlyList<double> cum = s.Cumulative;
        int lo = 0, hi = cum.Count - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            if (cum[mid] < gl)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }
        // Duplicate points give equal cumulative values, and dd = 0 avoids a division by zero.
        double dd = cum[hi] > cum[lo] ? (gl - cum[lo]) / (cum[hi] - cum[lo]) : 0;
        CadVector3 a = s.Points[lo], b = s.Points[hi];
        var rel = new CadVector3(a.X + (b.X - a.X) * dd, a.Y + (b.Y - a.Y) * dd, a.Z + (b.Z - a.Z) * dd);
        // The join is built in a local frame, then rotated by B and mirrored into model space.
        CadVector2 p = m.MirrorPoint(CableWinderLanes.Rotate(new CadVector2(rel.X, rel.Y), sl.B));
        return new CadVector3(p.X, p.Y, rel.Z);
    }

    /// <summary>
    /// Polyline of this slot from fraction 0 to f1, about one point per step of length.
    /// Keys mark the points inside the slot's lane step ('step') or climb ('climb').
    /// </summary>
    public static (List<CadVector3> Points, List<string?> Keys) Polyline(CableWinderLanes m, CableWinderSlot sl, double f1 = 1, double step = 0.5)
    {
        double len = LengthAt(m, sl, f1);
        // At least 8 points are used for a switch and 12 for a turn, so even very short pieces
        // keep their shape.
        int steps = Math.Max(sl.Kind == "switch" ? 8 : 12, (int)Math.Ceiling(len / step));
        var points = new List<CadVector3>(steps + 1);
        var keys = new List<string?>(steps + 1);
        for (int j = 0; j <= steps; j++)
        {
            double f = f1 * j / steps;
            points.Add(Point(m, sl, f));
            string? k = null;
            // The 1e-12 tolerance makes the point sampled exactly at the easing start count as
            // inside it.
            if (sl.Zt is not null && sl.Ta + f * sl.Span >= sl.Tb - sl.Zw - 1e-12)
            {
                k = sl.Zt;
            }
            keys.Add(k);
        }
        return (points, keys);
    }
}
