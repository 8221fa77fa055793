/*
 * Builds the lead-in that carries the cable from clip A onto the first winding slot. Build reads
 * the lanes, shape and diameter from the context and returns None when there is no clip A or no
 * slot 0. On a spool the lead-in is a quarter arc of radius rB that runs along the first layer.
 * Otherwise Build tries turn-then-line routes between the slot start and the clip centre and keeps
 * the shortest clear one. It then puts that route at the slot height, behind a vertical riser at
 * the clip.
 */
namespace TorviNia.Core.Templates;

using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

// Path context and the lead-in builder.
public sealed class CableWinderPathContext
{
    public required CableWinderLanes Lanes { get; init; }
    public required CableWinderShape Shape { get; init; }
    public required double D { get; init; }
    public CableWinderClip? A { get; init; }
    public CableWinderClip? B { get; init; }
    public bool StartHi { get; init; }
    public double Lw { get; init; }
    public required Func<string, string> PosKey { get; init; }
    /// <summary>
    /// Spool layouts take the arc branch in Build instead of the planar route search.
    /// </summary>
    public bool Spool => Shape.Kind == "spool";
    public bool FitOn { get; init; } = true;
    public string LengthField { get; init; } = "Lt";
    public CableWinderPath Path { get; } = new();
}

public static class CableWinderLeadInBuilder
{
    public static CableWinderLeadIn Build(CableWinderPathContext g)
    {
        ArgumentNullException.ThrowIfNull(g);
        var m = g.Lanes;
        CableWinderShape shape = g.Shape;
        double D = g.D;
        var a = g.A;
        if (a == null) return new CableWinderLeadIn { None = true };
        var p0 = CableWinderSlots.At(m, 0);
        if (p0 == null) return new CableWinderLeadIn { None = true };

        var l0 = CableWinderSlots.Point(m, p0, 0);
        // rB, the clip's Rce plus half a cable, serves as the arc radius, the minimum straight and
        // the riser's shortfall below the slot height.
        double rB = a.Rce + D / 2;
        if (g.Spool)
        {
            bool top = a.Site == "top";
            int sn = top ? -1 : 1;
            double ze = top ? 2 * shape.Tf + shape.Win : 0;
            double z0 = l0.Z;
            double r0 = m.Off(0), th0 = System.Math.Atan2(a.Center.Y, a.Center.X);
            var pts = new List<CadVector3> { new CadVector3(r0 * System.Math.Cos(th0), r0 * System.Math.Sin(th0), ze) };
            // zc lies rB beyond z0 toward the ze side, so the arc starts at zc and reaches z0 at u
            // = π/2; rr/r0 turns the advance along the circumference into an angle, e.g. rB = 3 at
            // r0 = 30 ends 0.1 rad past th0.
            double zc = z0 - sn * rB;
            const int segs = 24;
            for (int i = 0; i <= segs; i++)
            {
                double u = System.Math.PI / 2 * i / segs;
                double rr = rB * (1 - System.Math.Cos(u));
                double zz = zc + sn * rB * System.Math.Sin(u);
                double th = th0 + rr / r0;
                pts.Add(new CadVector3(r0 * System.Math.Cos(th), r0 * System.Math.Sin(th), zz));
            }
            return new CableWinderLeadIn { Points = pts, Length = CableWinderMath.PolylineLength(pts), Rb = rB };
        }

        var tg = CableWinderSlots.Tangent(m, p0, 0);
        var v = CableWinderMath.Norm(new CadVector2(tg.X, tg.Y));
        var p = new CadVector2(l0.X, l0.Y);
        var ctr = a.Center;
        // Each radius class is tried in turn; the shortest clear route of the
        // first class with any feasible route is adopted.
        int ax = m.Axis == "x" ? 0 : m.Axis == "y" ? 1 : -1;
        // bandDir points from the first lane into the band still to be wound, since lanes run down
        // from Hi when StartHi is set.
        int bandDir = g.StartHi ? -1 : 1;
        double AxOf(CadVector3 q) => ax == 0 ? q.X : q.Y;
        // Clear ignores the first ClrLen of route length; every later point must lie at least D −
        // 0.05 on the side opposite bandDir, measured from the slot start along the band axis.
        // Without an x or y axis every route passes.
        bool Clear(CableWinderRouteResult r)
        {
            if (ax < 0) return true;
            var pts = r.Points;
            double len = 0;
            for (int i = 1; i < pts.Count; i++)
            {
                len += CableWinderMath.Dist(pts[i], pts[i - 1]);
                if (len <= m.ClrLen) continue;
                double dx = (ax == 0 ? pts[i].X : pts[i].Y) - AxOf(l0);
                if (dx * bandDir > -(D - 0.05)) return false;
            }
            return true;
        }

        CableWinderRouteResult? best = null;
        // Classes run from bend-limited radii (never below Rq), to plain multiples of D, to a
        // single 0.75·D fallback; the strict 1e-9 improvement keeps the earlier candidate on ties.
        foreach (var classes in new double[][] { new[] { Math.Max(2 * D, m.Rq), Math.Max(1.5 * D, m.Rq), Math.Max(D, m.Rq) },
            new[] { 2 * D, 1.5 * D, D }, new[] { 0.75 * D } })
        {
            foreach (double tr in classes)
            foreach (int entry in new[] { 1, -1 })   // both entry sides
            {
                var r = CableWinderRoutes.TurnThenLine(p, new CadVector2(-v.X, -v.Y), ctr, tr, entry);
                // The straight must exceed rB + 0.05, because the first rB of the reversed route
                // is later dropped in favour of the riser.
                if (r != null && r.Straight >= rB + 0.05 && Clear(r)
                    && (best == null || r.Length < best.Length - 1e-9)) best = r;
            }
            if (best != null) break;
        }
        // Failed, unlike None, means a clip exists but no class gave a clear route.
        if (best == null) return new CableWinderLeadIn { Failed = true };

        var fwd = ((IEnumerable<CadVector2>)best.Points).Reverse().ToList();   // route start → handle
        double zLine = l0.Z;
        var leadC = CableWinderRoutes.Cumulative(fwd);

        // The riser goes from z = 0 at the clip centre to rB below the slot height; planar points
        // follow at the slot height once their cumulative length exceeds rB.
        var ptsO = new List<CadVector3> { new CadVector3(ctr.X, ctr.Y, 0), new CadVector3(ctr.X, ctr.Y, zLine - rB) };
        for (int i = 0; i < fwd.Count; i++)
        {
            if (leadC[i] > rB + 1e-9)
                ptsO.Add(new CadVector3(fwd[i].X, fwd[i].Y, zLine));
        }
        return new CableWinderLeadIn { Points = ptsO, Length = CableWinderMath.PolylineLength(ptsO), Rb = rB, R = best.R };
    }
}
