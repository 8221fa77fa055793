/*
 * Builds 3D polylines that carry a cable from a departure point to a clip centre, where it bends
 * through the part. Flat plans a planar turn-then-line route in XY. It then lays a height profile
 * over that route that rises over crossed strands, holds, and drops to rest height before the
 * closing bend. Spool first eases off the departure onto a circle one diameter further out, then
 * follows it or turns away toward the clip. SpoolBack eases off the same way, climbs a hairpin and
 * runs back around the circle to a tangent point. Planning failures come back through the Error
 * string of the returned CableWinderLeadOut.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// Start of a lead-out: position, tangent, path parameter and vertical direction.
/// </summary>
public readonly record struct CableWinderDeparture(CadVector3 Point, CadVector3 Tangent, double Tau, int DirZ);

/// <summary>
/// Lead-out and spool-down builders.
/// </summary>
public static class CableWinderLeadOutBuilder
{
    /// <summary>
    /// Wychodzenie na wprost z pionem-rampa.
    /// </summary>
    public static CableWinderLeadOut Flat(CableWinderPathContext g, CableWinderDeparture e,
        CableWinderStrandIndex strands, double extra)
    {
        ArgumentNullException.ThrowIfNull(g);
        ArgumentNullException.ThrowIfNull(strands);

        CableWinderLanes lanes = g.Lanes;
        CableWinderShape shape = g.Shape;
        double D = g.D;
        CableWinderClip clip = g.B;
        // rb is the clip's Rce plus half a diameter. The last rb of each route is left to the
        // closing Bend3, so straights and profiles stop that far short of the clip centre.
        double rb = clip.Rce + D / 2.0;
        // The sign of the face becomes dirZ. Zero means no face, and the lead-out fails with
        // "face". Tf is that face's z: shape.T for positive, 0 otherwise.
        int face = lanes.FaceAt(e.Tau);
        if (face == 0) return new CableWinderLeadOut { Error = "face" };
        double Tf = face > 0 ? shape.T : 0.0;
        int dirZ = face;

        // Only the XY part of the tangent steers the route. It is normalised so that extraLen
        // below is a true length.
        CadVector2 t2 = CableWinderMath.Norm(new CadVector2(e.Tangent.X, e.Tangent.Y));
        CadVector2 a2 = new(e.Point.X, e.Point.Y);
        CadVector2 C = clip.Center;

        double rq = lanes.Rq;
        // Radii are tried largest first. The first three never fall below the lane radius Rq and
        // the last three can, so tighter turns come only after the Rq-respecting ones fail.
        double[] radiiRq = new double[] { Math.Max(2.0 * D, rq), Math.Max(1.5 * D, rq), Math.Max(D, rq), 2.0 * D, 1.5 * D, D };
        CableWinderRouteResult? route = null;
        double usedExtra = 0.0;
        CadVector2 via = a2;

        // Extra straights before the turn, in preference order: short runs, then none, then 4D and
        // 8D escapes. The caller's extra is always added on top.
        double[] extraCandidates = { 2.0 * D, D, 0.5 * D, 0.0, 4.0 * D, 8.0 * D };
        foreach (double L in extraCandidates)
        {
            double extraLen = L + extra;
            CadVector2 via0 = new(a2.X + t2.X * extraLen, a2.Y + t2.Y * extraLen);
            foreach (double rUse in radiiRq)
            {
                int[] sides = { 1, -1 };
                foreach (int side in sides)
                {
                    CableWinderRouteResult? r = CableWinderRoutes.TurnThenLine(via0, t2, C, rUse, side);
                    // A final straight shorter than rb + 0.3 leaves no room before the closing
                    // bend.
                    if (r == null || r.Straight < rb + 0.3) continue;
                    // Only the two sides compete on length. The breaks below stop at the first
                    // radius, then the first extra length, that yields any route.
                    if (route == null || r.Length < route.Length - 1e-9)
                    {
                        route = r;
                        usedExtra = extraLen;
                        via = via0;
                    }
                }
                if (route != null) break;
            }
            if (route != null) break;
        }
        if (route == null) return new CableWinderLeadOut { Error = "route" };
        // A nonzero lead straight is prepended so that the path still starts at the departure
        // point.
        List<CadVector2> pts = usedExtra > 1e-9
            ? CableWinderRoutes.Join(new[] { CableWinderRoutes.Line2(a2, via), route.Points })
            : route.Points;

        double[] c = CableWinderRoutes.Cumulative(pts);
        // c holds the cumulative arc length per point. rows is where the height profile must end,
        // rb before the total.
        double rows = c[c.Length - 1] - rb;
        // hS is the start height measured away from the face along dirZ. h0 is the cable centre
        // resting on the face.
        double hS = dirZ * (e.Point.Z - Tf);
        double h0 = D / 2.0;
        double[] req = new double[pts.Count];
        Array.Fill(req, h0);
        for (int k = 0; k < pts.Count; k++)
        {
            if (c[k] > rows + 1e-9) break;
            req[k] = Math.Max(h0, strands.RequiredHeight(pts[k], Tf, dirZ, D));
        }
        // H is the plateau: the highest of hS and every requirement up to rows. nB is the last
        // index inside rows and bounds Fits. sB is the arc length of the last point needing more
        // than h0.
        double H = hS;
        double sB = -1;
        int nB = 0;
        for (int k = 0; k < pts.Count && c[k] <= rows + 1e-9; k++)
        {
            nB = k;
            H = Math.Max(H, req[k]);
            if (req[k] > h0 + 1e-6) sB = c[k];
        }
        // If the last raised requirement lies within a quarter diameter of rows, there is no room
        // to descend before the bend.
        if (sB >= rows - 0.25 * D)
            return new CableWinderLeadOut { Error = "cover", Lift = H };
        double rq0 = lanes.Rq;
        // The ramp grows with the square root of the rise. For example, D = 4, rise 1 and Rq = 10
        // give max(3·2, 1.1·√60) ≈ 8.52. With no rise there is no ramp.
        double Lr = H > hS + 1e-9
            ? Math.Max(3.0 * Math.Sqrt(D * (H - hS)), 1.1 * Math.Sqrt(6.0 * (H - hS) * rq0))
            : 0.0;
        double saV = 0.0;
        if (Lr > 0.0)
        {
            // Shrink the ramp by 15% per step until a ramp starting at 0 clears every requirement,
            // so that the bisection can start from lo = 0.
            while (Lr > 0.001 && !Fits(Ride(0.0, Lr)))
                Lr *= 0.85;
            double lo = 0.0;
            double hi = Math.Max(0.0, rows - Lr);
            // The ramp starts as late as possible. The latest start that still ends inside rows is
            // tried first; otherwise 40 bisections keep lo as the fitting bound.
            if (Fits(Ride(hi, Lr)))
            {
                saV = hi;
            }
            else
            {
                for (int it = 0; it < 40; it++)
                {
                    double mid = (lo + hi) / 2.0;
                    if (Fits(Ride(mid, Lr))) lo = mid;
                    else hi = mid;
                }
                saV = lo;
            }
        }
        double rideEnd = saV + Lr;
        // The descent uses the same formula over the drop H - h0, capped by the room left after
        // the ramp. The floors keep the root and the length positive.
        double Ld = Math.Min(
            Math.Max(3.0 * Math.Sqrt(D * Math.Max(H - h0, 1e-9)), 1.1 * Math.Sqrt(6.0 * Math.Max(H - h0, 1e-9) * rq0)),
            Math.Max(1e-6, rows - rideEnd));
        // Shrink until a descent ending exactly at rows fits, then start it as early as possible
        // after the ramp, with dHi as the fitting bound.
        while (Ld > 0.001 && !Fits(Descent(rows - Ld, Ld)))
            Ld *= 0.85;
        double dLo = rideEnd;
        double dHi = Math.Max(rideEnd, rows - Ld);
        double sD;
        if (Fits(Descent(dLo, Ld)))
        {
            sD = dLo;
        }
        else
        {
            for (int it = 0; it < 40; it++)
            {
                double mid = (dLo + dHi) / 2.0;
                if (Fits(Descent(mid, Ld))) dHi = mid;
                else dLo = mid;
            }
            sD = dHi;
        }

        // worst records the largest shortfall of the final profile against req. It is reported in
        // the result, not rejected.
        Func<double, double> zAt = Profile(saV, Lr, sD, Ld);
        List<CadVector3> p = new(pts.Count + 16);
        double worst = 0.0;
        for (int k = 0; k < pts.Count; k++)
        {
            if (c[k] > rows + 1e-9) break;
            double zc = zAt(c[k]);
            if (zc < req[k] - 1e-6) worst = Math.Max(worst, req[k] - zc);
            p.Add(new CadVector3(pts[k].X, pts[k].Y, Tf + dirZ * zc));
        }
        // The approach direction comes from the last route segment. baseP sits rb before the clip
        // centre along it, at rest height.
        CadVector2 inLin = CableWinderMath.Norm(new CadVector2(C.X - pts[pts.Count - 2].X, C.Y - pts[pts.Count - 2].Y));
        CadVector2 baseP = new(C.X - inLin.X * rb, C.Y - inLin.Y * rb);
        double baseZ = Tf + dirZ * h0;
        if (p.Count > 0)
        {
            CadVector3 lastP = p[p.Count - 1];
            double rtDist = Math.Sqrt((lastP.X - baseP.X) * (lastP.X - baseP.X)
                          + (lastP.Y - baseP.Y) * (lastP.Y - baseP.Y));
            if (rtDist > 1e-6)
                p.Add(new CadVector3(baseP.X, baseP.Y, baseZ));
        }
        // The bend turns toward -dirZ, into the face. The path ends at the clip centre on the
        // opposite face: z = 0 when dirZ > 0, shape.T otherwise.
        p.AddRange(CableWinderRoutes.Bend3(baseP, inLin, baseZ, -dirZ, rb));
        double z0f = dirZ > 0 ? 0.0 : shape.T;
        p.Add(new CadVector3(C.X, C.Y, z0f));
        return new CableWinderLeadOut {
            Points = p,
            Length = CableWinderMath.PolylineLength(p),
            Face = dirZ > 0 ? "top" : "bottom",
            ExitTop = dirZ < 0,
            Lift = H - h0,
            Ride = H > hS + 1e-6,
            R = route.R,
            Worst = worst,
            Rb = rb,
            Extra = extra,
        };

        // Tests a candidate height function against req at indices 0..nB only, the points up to
        // rows.
        bool Fits(Func<double, double> zf)
        {
            for (int i = 0; i <= nB; i++)
            {
                if (zf(c[i]) < req[i] - 1e-9)
                    return false;
            }
            return true;
        }

        // Height by arc length: hS up to sa, a Smooth blend up to H over lr, H until s0, a Smooth
        // blend down to h0 over ld, then h0.
        Func<double, double> Profile(double sa, double lr, double s0, double ld)
        {
            return x =>
            {
                if (x <= sa) return hS;
                if (x < sa + lr) return hS + (H - hS) * CableWinderMath.Smooth((x - sa) / lr);
                if (x <= s0) return H;
                if (x < s0 + ld) return h0 + (H - h0) * (1 - CableWinderMath.Smooth((x - s0) / ld));
                return h0;
            };
        }

        // With s0 at infinity, H holds for the rest of the path, so only the ramp is tested.
        Func<double, double> Ride(double sa, double lr) => Profile(sa, lr, double.PositiveInfinity, 1.0);

        // Reads saV and Lr when it is called, so it is valid only after the ramp search has fixed
        // them.
        Func<double, double> Descent(double s0, double ld) => Profile(saV, Lr, s0, ld);
    }

    /// <summary>
    /// Spool-down: wychodzenie spod roli NA miejsce ułożenia.
    /// </summary>
    public static CableWinderLeadOut Spool(CableWinderPathContext g, CableWinderDeparture e, string mode)
    {
        ArgumentNullException.ThrowIfNull(g);

        // Only "back" selects the hairpin variant. Any other value, null included, uses the
        // forward spool.
        if (mode == "back") return SpoolBack(g, e);

        CableWinderLanes lanes = g.Lanes;
        CableWinderShape shape = g.Shape;
        double D = g.D;
        CableWinderClip clip = g.B;
        double rb = clip.Rce + D / 2.0;
        bool topSite = clip.Site == "top";
        // zPln is the cable-centre height of the laying plane: half a diameter below the window
        // top for a top clip, and half a diameter above Tf otherwise.
        double zPln = topSite ? shape.Tf + shape.Win - D / 2.0 : shape.Tf + D / 2.0;
        double L = Math.Sqrt(e.Point.X * e.Point.X + e.Point.Y * e.Point.Y);
        double phi = Math.Atan2(e.Point.Y, e.Point.X);
        double z = e.Point.Z;
        double dLst = 1e-9;
        // m is the tangent's rise per unit of horizontal travel. Its divisor is floored at dLst so
        // that a vertical tangent does not divide by zero.
        double m = e.Tangent.Z / Math.Max(dLst, Math.Sqrt(e.Tangent.X * e.Tangent.X + e.Tangent.Y * e.Tangent.Y));
        double plen = Math.Max(3.0 * D, 1.1 * Math.Sqrt(6.0 * D * lanes.Rq));
        double Lp = L + D;
        List<CadVector3> pts = new() { e.Point };
        int np = Math.Max(12, (int)Math.Ceiling(plen / 0.25));
        for (int k = 1; k <= np; k++)
        {
            double taup = plen * k / np;
            double pp = phi + taup / L;
            // The angle advances by arc length over L and the radius eases out by D. z follows m(τ
            // - τ²/2plen), whose slope falls linearly from m to 0, for a total rise of m·plen/2.
            // For example, m = 0.2 and plen = 12 give 1.2.
            double Ld = L + D * CableWinderMath.Smooth(taup / plen);
            double zp = z + m * (taup - taup * taup / (2.0 * plen));
            pts.Add(new CadVector3(Ld * Math.Cos(pp), Ld * Math.Sin(pp), zp));
        }
        double pr = phi + plen / L;
        double z3 = pts[pts.Count - 1].Z;
        double dz = zPln - z3;
        // step is the angle spent at radius Lp reaching zPln. It scales with the height change
        // like Flat's ramps, with at least 0.12 rad.
        double step = Math.Max(Math.Abs(dz) * 3.0 / Lp, 1.1 * Math.Sqrt(6.0 * Math.Abs(dz) * lanes.Rq) / Lp);
        step = Math.Max(step, 0.12);
        int nh = Math.Max(16, (int)Math.Ceiling(step * Lp / 0.25));
        for (int k = 1; k <= nh; k++)
        {
            double f = (double)k / nh;
            double pk = pr + step * f;
            double zk = z3 + dz * CableWinderMath.Smooth(f);
            pts.Add(new CadVector3(Lp * Math.Cos(pk), Lp * Math.Sin(pk), zk));
        }
        double pm = pr + step;

        CadVector2 p1 = new(Lp * Math.Cos(pm), Lp * Math.Sin(pm));
        CadVector2 t1 = new(-Math.Sin(pm), Math.Cos(pm));
        CadVector2 C = clip.Center;
        // swept is the angle already used plus a (D + 0.5) arc margin. r1, which stays on the same
        // circle, is kept only if its sweep does not run into the start.
        double swept = pm - phi + (D + 0.5) / Lp;

        CableWinderRouteResult? best = null;
        CableWinderRouteResult? r1 = CableWinderRoutes.TurnThenLine(p1, t1, C, Lp, +1);
        if (r1 != null && Math.Abs(r1.Sweep) <= 2 * Math.PI - swept)
            TryRouteBest(r1, rb, ref best);

        double rLe = Math.Max(1.5 * D, lanes.Rq);
        var n2 = new CadVector2(t1.Y, -t1.X);
        // q2 is p1 offset by rLe along the right-hand normal n2. Ld2 is the larger root of s² -
        // 2as + b - rmb = 0, the least shift along t1 that puts q2 + s·t1 at least √(rLe² + (rb +
        // 0.3)²) from C. That shift is needed only when s = 0 falls short.
        var q2 = new CadVector2(p1.X + rLe * n2.X, p1.Y + rLe * n2.Y);
        CadVector2 dqc = CableWinderMath.Sub(C, q2);
        double rmb = rLe * rLe + (rb + 0.3) * (rb + 0.3);
        double a = dqc.X * t1.X + dqc.Y * t1.Y;
        double b = dqc.X * dqc.X + dqc.Y * dqc.Y;
        double Ld2 = 0.0;
        if (b < rmb + 1e-9)
        {
            double bArg = a * a - b + rmb;
            Ld2 = a + Math.Sqrt(Math.Max(0.0, bArg)) + 1e-6;
        }
        var p2 = new CadVector2(p1.X + t1.X * Ld2, p1.Y + t1.Y * Ld2);
        var rL = CableWinderRoutes.TurnThenLine(p2, t1, C, rLe, -1);
        if (rL != null)
        {
            // The lead straight is prepended, counted in Length and recorded as LeadStraight.
            rL.Points = CableWinderRoutes.Join(new[] { CableWinderRoutes.Line2(p1, p2), rL.Points });
            rL.Length += Ld2;
            rL.LeadStraight = Ld2;
            TryRouteBest(rL, rb, ref best);
        }

        if (best == null) return new CableWinderLeadOut { Error = "route" };
        double[] cb = CableWinderRoutes.Cumulative(best.Points);
        double totl = cb[cb.Length - 1];
        for (int k = 1; k < best.Points.Count; k++)
        {
            // Route points are laid flat at zPln, stopping rb short of the end, where the bend
            // takes over.
            if (cb[k] > totl - rb - 1e-9) continue;
            pts.Add(new CadVector3(best.Points[k].X, best.Points[k].Y, zPln));
        }
        var prv = best.Points[best.Points.Count - 2];
        var wl = CableWinderMath.Norm(new CadVector2(C.X - prv.X, C.Y - prv.Y));
        var base0 = new CadVector2(C.X - wl.X * rb, C.Y - wl.Y * rb);
        pts.Add(new CadVector3(base0.X, base0.Y, zPln));
        // The bend turns up for a top clip and down otherwise. It ends at the centre at z = 2Tf +
        // Win or at 0.
        pts.AddRange(CableWinderRoutes.Bend3(base0, wl, zPln, topSite ? +1 : -1, rb));
        pts.Add(new CadVector3(C.X, C.Y, topSite ? 2.0 * shape.Tf + shape.Win : 0.0));
        return new CableWinderLeadOut
        {
            Points = pts,
            Length = CableWinderMath.PolylineLength(pts),
            Face = topSite ? "top" : "bot",
            Wrap = best.Side > 0,
            R = best.R,
            Rb = rb,
            ExitTop = topSite,
        };
    }

    private static CableWinderLeadOut SpoolBack(CableWinderPathContext g, CableWinderDeparture e)
    {
        CableWinderLanes lanes = g.Lanes;
        CableWinderShape shape = g.Shape;
        double D = g.D;
        CableWinderClip clip = g.B;
        double rb = clip.Rce + D / 2.0;
        bool topSite = clip.Site == "top";
        double zPln = topSite ? shape.Tf + shape.Win - D / 2.0 : shape.Tf + D / 2.0;
        double zStart = shape.Tf + D / 2.0;
        double zEnd = shape.Tf + shape.Win - D / 2.0;
        double L = Math.Sqrt(e.Point.X * e.Point.X + e.Point.Y * e.Point.Y);
        double phi = Math.Atan2(e.Point.Y, e.Point.X);
        double z = e.Point.Z;
        double dLst = 1e-9;
        double m = e.Tangent.Z / Math.Max(dLst, Math.Sqrt(e.Tangent.X * e.Tangent.X + e.Tangent.Y * e.Tangent.Y));
        double plen = Math.Max(3.0 * D, 1.1 * Math.Sqrt(6.0 * D * lanes.Rq));
        double Lp = L + D;
        List<CadVector3> pts = new() { e.Point };
        int np = Math.Max(12, (int)Math.Ceiling(plen / 0.25));
        for (int k = 1; k <= np; k++)
        {
            double taup = plen * k / np;
            double pp = phi + taup / L;
            double Ld2 = L + D * CableWinderMath.Smooth(taup / plen);
            double zp = z + m * (taup - taup * taup / (2.0 * plen));
            pts.Add(new CadVector3(Ld2 * Math.Cos(pp), Ld2 * Math.Sin(pp), zp));
        }
        double pr0 = phi + plen / L;
        double zH = pts[pts.Count - 1].Z;
        // The hairpin moves 2·rr0 toward zPln. If that leaves the window [zStart, zEnd], the other
        // direction is tried, and if both leave it the lead-out fails.
        double rr0 = Math.Max(D, lanes.Rq);
        int sgn = zPln >= zH ? 1 : -1;
        if (zH + 2 * rr0 * sgn > zEnd + 1e-9 || zH + 2 * rr0 * sgn < zStart - 1e-9)
            sgn = -sgn;
        if (zH + 2 * rr0 * sgn > zEnd + 1e-9 || zH + 2 * rr0 * sgn < zStart - 1e-9)
            return new CableWinderLeadOut { Error = "hairpin" };
        // This is a half circle of radius rr0 in the unrolled arc-z plane. The angle swings out by
        // up to rr0/Lp and returns to pr0 while z moves 2·rr0, so the cable heads back the other
        // way.
        int nh = Math.Max(24, (int)Math.Ceiling(Math.PI * rr0 / 0.25));
        for (int k = 1; k <= nh; k++)
        {
            double f = Math.PI * k / nh;
            double pk = pr0 + rr0 * Math.Sin(f) / Lp;
            double zk = zH + sgn * rr0 * (1.0 - Math.Cos(f));
            pts.Add(new CadVector3(Lp * Math.Cos(pk), Lp * Math.Sin(pk), zk));
        }
        double z3 = zH + 2 * sgn * rr0;
        double Lc = Math.Sqrt(clip.Center.X * clip.Center.X + clip.Center.Y * clip.Center.Y);
        // The clip centre must lie outside the radius-Lp circle for a tangent point to exist.
        if (Lc <= Lp + 1e-6)
            return new CableWinderLeadOut { Error = "route" };
        // At angle acos(Lp/Lc) from C's direction, the radius meets the line to C at a right
        // angle. For example, Lp = 30 and Lc = 60 give 60°.
        double pa = Math.Atan2(clip.Center.Y, clip.Center.X) + Math.Acos(Lp / Lc);
        // span is the backward angle from pr0 to pa, wrapped into one turn. The lead-out fails if
        // it is too short for a gentle climb or close to a full turn.
        double span = CableWinderMath.Frac((pr0 - pa) / (2 * Math.PI)) * 2 * Math.PI;
        double needed = zPln - z3;
        double minSpan = Math.Max(3.0 * Math.Abs(needed) / Lp, 1.1 * Math.Sqrt(6.0 * Math.Abs(needed) * lanes.Rq) / Lp);
        minSpan = Math.Max(minSpan, 0.12);
        if (span < minSpan || span > 2 * Math.PI - 0.3)
            return new CableWinderLeadOut { Error = "span" };
        int ns = Math.Max(24, (int)Math.Ceiling(span * Lp / 0.25));
        for (int k = 1; k <= ns; k++)
        {
            double f = (double)k / ns;
            double pk = pr0 - span * f;
            double zk = z3 + needed * CableWinderMath.Smooth(f);
            pts.Add(new CadVector3(Lp * Math.Cos(pk), Lp * Math.Sin(pk), zk));
        }

        CadVector2 p1 = new(Lp * Math.Cos(pa), Lp * Math.Sin(pa));
        CadVector2 C = clip.Center;
        // The straight from the tangent point must leave rb + 0.3 before the bend, the same limit
        // TryRouteBest uses.
        if (CableWinderMath.Dist(C, p1) < rb + 0.3)
            return new CableWinderLeadOut { Error = "route" };
        CadVector2 inDir = CableWinderMath.Norm(CableWinderMath.Sub(C, p1));
        CadVector2 baseTip = new(C.X - inDir.X * rb, C.Y - inDir.Y * rb);
        List<CadVector2> straight = CableWinderRoutes.Line2(p1, baseTip);
        for (int k = 1; k < straight.Count; k++)
            pts.Add(new CadVector3(straight[k].X, straight[k].Y, zPln));
        pts.AddRange(CableWinderRoutes.Bend3(baseTip, inDir, zPln, topSite ? +1 : -1, rb));
        pts.Add(new CadVector3(C.X, C.Y, topSite ? 2.0 * shape.Tf + shape.Win : 0.0));
        return new CableWinderLeadOut
        {
            Points = pts,
            Length = CableWinderMath.PolylineLength(pts),
            Face = topSite ? "top" : "bot",
            Back = true,
            R = rr0,
            Rb = rb,
            ExitTop = topSite,
        };
    }

    private static void TryRouteBest(CableWinderRouteResult? r, double rb, ref CableWinderRouteResult? best)
    {
        // A route must leave rb + 0.3 of straight before the bend and beat best by more than 1e-9.
        // On a tie the earlier candidate stays.
        if (r == null || r.Straight < rb + 0.3 - 1e-9) return;
        if (best == null || r.Length < best.Length - 1e-9)
            best = r;
    }
}
