using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PictureFrame;

/// Corner-fit evidence for a frame: the corner radius, whether the relief fits, the hole radii,
/// the hole centres and the distances along them.
public sealed record PictureFrameCornerFit(
    double Rc,
    bool ReliefOk,
    double? Nominal,
    double? Seat,
    (double X, double Y) Centre,
    (double X, double Y) PhotoCentre,
    (double X, double Y) SeatCentre,
    double Dist,
    double DistSeat,
    bool On);

/// Shape and coverage helpers for the picture-frame template.
public static class PictureFrameShapes
{
    private const double E = 1e-7;

    private const double Tol = 1e-12;

    /// Signed distance of (x,y) to a rounded rectangle centred at (cx,cy); positive inside.
    public static double SdRR(
        double x,
        double y,
        double cx,
        double cy,
        double hw,
        double hd,
        double r)
    {
        // Clamping keeps the corner radius within [0, min(hw, hd)] so the straight half-lengths
        // below never go negative; r = 5 with hw = 3 becomes 3.
        r = Math.Max(0, Math.Min(r, Math.Min(hw, hd)));
        var a = Math.Abs(x - cx) - (hw - r);
        var b = Math.Abs(y - cy) - (hd - r);
        // Outside the straight core the distance is the Euclidean length of the positive parts;
        // inside, the larger negative component wins; subtracting r inflates the core into the
        // rounded shape and the whole is negated so inside is positive.
        return -(Math.Sqrt(Math.Pow(Math.Max(a, 0), 2) + Math.Pow(Math.Max(b, 0), 2)) + Math.Min(Math.Max(a, b), 0) - r);
    }

    /// SdRR of a world point against a photo centred at (tx,ty) and rotated by phi.
    public static double SdPhoto(
        double qx,
        double qy,
        double w,
        double h,
        double pr,
        double tx,
        double ty,
        double phi)
    {
        // Rotating the offset by −phi takes the point into the photo's own frame, where it is an
        // axis-aligned rounded rect at the origin.
        var (cosp, sinp) = (Math.Cos(-phi), Math.Sin(-phi));
        var (dx, dy) = (qx - tx, qy - ty);
        return SdRR(dx * cosp - dy * sinp, dx * sinp + dy * cosp, 0, 0, w / 2, h / 2, pr);
    }

    /// Exact AABB half-extents of a rounded rect after rotation by phi.
    public static (double Ahx, double Ahy) PhotoAabb(
        double w,
        double h,
        double pr,
        double phi)
    {
        var (ah, bh) = (Math.Abs(Math.Cos(phi)), Math.Abs(Math.Sin(phi)));
        var (hx, hy) = (w / 2 - pr, h / 2 - pr);
        // Only the straight core rotates; the corner radius adds the same on every side. With w =
        // 10, h = 4, pr = 1 and phi = 90°, the half-extents are (2, 4).
        return (hx * ah + hy * bh + pr, hx * bh + hy * ah + pr);
    }

    public static double SegmentDistance(
        double px,
        double py,
        double ax,
        double ay,
        double bx,
        double by)
    {
        var (dx, dy) = (bx - ax, by - ay);
        var len2 = dx * dx + dy * dy;
        // A zero-length segment gives t = 0, so the distance is to point a.
        var t = len2 > 0 ? ((px - ax) * dx + (py - ay) * dy) / len2 : 0;
        // Clamping t to [0, 1] measures to the nearest endpoint when the projection falls outside
        // the segment.
        t = Math.Max(0, Math.Min(1, t));
        return Math.Sqrt(Math.Pow(px - ax - t * dx, 2) + Math.Pow(py - ay - t * dy, 2));
    }

    /// Largest rotation φ in [0, π/4] for which the rotated photo's bounding box stays within
    /// Sw × Sh, found by bisection.
    public static double PhiMax(
        PictureFrameDims m,
        double w,
        double h,
        double pr)
    {
        bool Fit(double phi)
        {
            var (ahx, ahy) = PhotoAabb(w, h, pr, phi);
            // The 1e-12 slack lets a box that exactly matches Sw or Sh still count as fitting.
            return ahx <= m.Sw / 2 + 1e-12 && ahy <= m.Sh / 2 + 1e-12;
        }

        if (!Fit(0))
        {
            return 0; // does not fit upright: no rotation
        }

        var (lo, hi) = (0.0, Math.PI / 4);
        // If the photo already fits at π/4, the search range has no failing end to bisect towards.
        if (Fit(hi))
        {
            return hi;
        }

        // Sixty halvings shrink the π/4 interval far below double resolution; lo always holds a
        // fitting angle.
        for (var _ = 0; _ < 60; _++)
        {
            var mid = (lo + hi) / 2;
            if (Fit(mid))
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        return lo;
    }

    /// The translation slack along x and y for the photo rotated by phi, and the vertical centre.
    public static (double Tx, double Ty, double Ty0) TransBox(
        PictureFrameDims m,
        double w,
        double h,
        double pr,
        double phi)
    {
        var (ahx, ahy) = PhotoAabb(w, h, pr, phi);
        // Slack is clamped to zero so an oversized photo gets no translation range instead of a
        // negative one.
        var (ltrim, rtrim) = (Math.Max(0, m.Sw / 2 - ahx), Math.Max(0, m.Sh / 2 - ahy));
        return (ltrim, rtrim, (m.YP0 + m.YP1) / 2);
    }

    /// The coverage slack at a translation: the minimum over the window's four corners of the
    /// photo's signed distance less the corner radius, with the index of that corner.
    public static (double G, int Corner) CoverAt(
        PictureFrameDims m,
        double w,
        double h,
        double pr,
        double tx,
        double ty,
        double phi)
    {
        var win = m.Win;
        var R = win.R;
        (double X, double Y)[] corners = R > Tol
            ? [(win.X0 + R, win.Y0 + R), (win.X1 - R, win.Y0 + R), (win.X1 - R, win.Y1 - R), (win.X0 + R, win.Y1 - R)]
            : [(win.X0, win.Y0), (win.X1, win.Y0), (win.X1, win.Y1), (win.X0, win.Y1)];
        var best = double.PositiveInfinity;
        var corner = 0;
        for (var i = 0; i < 4; i++)
        {
            var g = SdPhoto(corners[i].X, corners[i].Y, w, h, pr, tx, ty, phi) - R;
            // Strict less-than keeps the first corner on ties.
            if (g < best)
            {
                best = g;
                corner = i;
            }
        }

        return (best, corner);
    }

    /// Coverage evidence: the shifted upright cases, the nominal trims, their minimum, and the
    /// worst rotated case found by a sweep and a ternary refinement.
    public static PictureFrameCoverage Coverage(
        PictureFrameDims m,
        double w,
        double h,
        double pr)
    {
        var cases = new List<PictureFrameCoverCase>();
        double CoverRow(
            string n,
            double tx,
            double ty,
            double phi)
        {
            var (g, c) = CoverAt(m, w, h, pr, tx, ty, phi);
            cases.Add(new PictureFrameCoverCase(n, tx, ty, phi, g, c));
            return g;
        }

        var (ltrim, rtrim, ty0) = TransBox(m, w, h, pr, 0);
        CoverRow("cov.mid", 0, ty0, 0);
        foreach (var (n, dx, dy) in new[]
        {
            ("cov.xp", 1, 0),
            ("cov.xn", -1, 0),
            ("cov.yp", 0, 1),
            ("cov.yn", 0, -1),
            ("cov.rt", 1, 1),
            ("cov.lt", -1, 1),
            ("cov.rb", 1, -1),
            ("cov.lb", -1, -1)
        })
        {
            // Each case moves the photo to the edge or corner of its slack box, where coverage is
            // lowest in that direction.
            CoverRow(n, dx * ltrim, ty0 + dy * rtrim, 0);
        }

        var nominal = (m.Win.X0 - -w / 2, w / 2 - m.Win.X1, m.Win.Y0 - -h / 2, h / 2 - m.Win.Y1);
        var minT = cases.Min(c => c.G);
        // Exact equality is sound here because minT was taken from these same G values.
        var atT = cases.First(c => c.G == minT);
        var phiMax = PhiMax(m, w, h, pr);
        var minR = minT;
        var atR = atT;
        if (phiMax > Tol)
        {
            (double G, PictureFrameCoverCase Case) F(double phi)
            {
                var (ltrim, rtrim, ty0) = TransBox(m, w, h, pr, phi);
                var best = double.PositiveInfinity;
                PictureFrameCoverCase bestCase = null!;
                // Only the four corners of the slack box are tried for each rotation.
                foreach (var (dx, dy) in new[] { (1, 1), (1, -1), (-1, 1), (-1, -1) })
                {
                    var (g, c) = CoverAt(m, w, h, pr, dx * ltrim, ty0 + dy * rtrim, phi);
                    if (g < best)
                    {
                        best = g;
                        bestCase = new PictureFrameCoverCase(
                            $"cov.rot|{S4(phi * 180 / Math.PI)}|{(dx > 0 ? "+x" : "−x")}{(dy > 0 ? "+y" : "−y")}",
                            dx * ltrim,
                            ty0 + dy * rtrim,
                            phi,
                            g,
                            c);
                    }
                }

                return (best, bestCase);
            }

            (double G, PictureFrameCoverCase Case, int K)? sweep = null;
            // The sweep covers both rotation directions in 41 evenly spaced samples from −phiMax
            // to phiMax.
            for (var k = -20; k <= 20; k++)
            {
                var v = F(phiMax * k / 20.0);
                if (sweep is null || v.G < sweep.Value.G)
                {
                    sweep = (v.G, v.Case, k);
                }
            }

            var bestPhi = sweep!.Value;
            // The ternary search is confined to the sweep steps either side of the best sample,
            // clamped to ±phiMax; this assumes one minimum within that bracket.
            var (lo, hi) = (phiMax * Math.Max(-20, bestPhi.K - 1) / 20.0, phiMax * Math.Min(20, bestPhi.K + 1) / 20.0);
            for (var _ = 0; _ < 40; _++)
            {
                var (m1, m2) = (lo + (hi - lo) / 3, hi - (hi - lo) / 3);
                // Each step drops the third that holds the larger value, keeping the smaller G.
                if (F(m1).G < F(m2).G)
                {
                    hi = m2;
                }
                else
                {
                    lo = m1;
                }
            }

            var atMid = F((lo + hi) / 2);
            // The refined value only replaces the sweep result if it is lower, so the refinement
            // never worsens the minimum.
            var refined = atMid.G < bestPhi.G ? (atMid.G, atMid.Case) : (bestPhi.G, bestPhi.Case);
            // The rotated case becomes the reported worst only if it is below every upright case.
            if (refined.G < minR)
            {
                (minR, atR) = refined;
            }
        }

        return new PictureFrameCoverage
        {
            Cases = cases,
            Nominal = nominal,
            MinT = minT,
            AtT = atT,
            PhiMax = phiMax,
            MinR = minR,
            AtR = atR
        };
    }

    /// Corner fit of a w×h photo with corner radius pr in the pocket's rounded bottom corner (radius
    /// Rc): seated on the bottom stop and centred (Seat), and centred in the pocket (Nominal). The
    /// clearance is Rc less the farthest photo point from the arc centre inside the corner
    /// quadrant; negative is intrusion. Off without a pocket radius, when the relief covers it or
    /// when the photo corner is at least as round.
    public static PictureFrameCornerFit CornerFit(
        PictureFrameDims m,
        double w,
        double h,
        double pr)
    {
        ArgumentNullException.ThrowIfNull(m);
        var rc = Math.Max(0, Math.Min(m.Rc, Math.Min(m.Sw / 2, m.Sh / 2)));
        var reliefOk = m.Rel && m.Rr >= rc - E;
        pr = Math.Max(0, Math.Min(pr, Math.Min(w / 2, h / 2)));
        (double X, double Y) c = (m.Sw / 2 - rc, m.YP0 + rc);
        (double X, double Y) nominal = (w / 2 - pr, (m.YP0 + m.YP1) / 2 - h / 2 + pr);
        (double X, double Y) seat = (w / 2 - pr, m.YP0 + pr);
        var on = rc > E && !reliefOk && pr < rc - E;
        double Dist((double X, double Y) p) => Math.Sqrt(Math.Pow(p.X - c.X, 2) + Math.Pow(p.Y - c.Y, 2));
        double? Clear((double X, double Y) p)
        {
            if (!on)
            {
                return null;
            }

            // The farthest photo point in the quadrant x ≥ c.X, y ≤ c.Y lies on the photo's
            // lower right arc or on the ends of its two straight sides clipped to the quadrant.
            var far = double.NegativeInfinity;
            void Take(double x, double y)
            {
                if (x >= c.X - Tol && y <= c.Y + Tol)
                {
                    far = Math.Max(far, Math.Sqrt(Math.Pow(x - c.X, 2) + Math.Pow(y - c.Y, 2)));
                }
            }

            const int n = 4000;
            for (var i = 0; i <= n; i++)
            {
                var a = -Math.PI / 2 + Math.PI / 2 * i / n;
                Take(p.X + pr * Math.Cos(a), p.Y + pr * Math.Sin(a));
            }

            // The ray from the arc centre through the photo corner centre gives the exact farthest
            // arc point when it falls in the arc's range.
            var dx = p.X - c.X;
            var dy = p.Y - c.Y;
            var d = Math.Sqrt(dx * dx + dy * dy);
            if (d > Tol && dx >= 0 && dy <= 0)
            {
                Take(p.X + pr * dx / d, p.Y + pr * dy / d);
            }

            var bottom = p.Y - pr;
            var right = p.X + pr;
            Take(Math.Min(p.X, Math.Max(c.X, -w / 2)), bottom);
            Take(right, Math.Max(p.Y, Math.Min(c.Y, p.Y + h - 2 * pr)));
            return double.IsNegativeInfinity(far) ? rc : rc - far;
        }

        return new PictureFrameCornerFit(rc, reliefOk, Clear(nominal), Clear(seat), c, nominal, seat, Dist(nominal), Dist(seat), on);
    }

    /// Three-decimal formatting of a case parameter.
    private static string S4(double v)
        => PictureFrameParameterResolver.R(v, 3);
}
