/*
 * Decides whether a cup on a coaster model is supported, by clipping certain face pairs to their
 * slab regions and measuring the margin that PatternCoasterRegion.HullMargin reports for the world
 * point Q against those contact regions. When the cup or Q is uncertain, Range runs a
 * branch-and-bound search over the parameter box. RangeSearch holds the state that search shares:
 * MK bounds a box from outer and inner footprint shapes built by sh, IV samples single points and
 * tracks the extremes, and the loop splits boxes until the sign is settled or the budget runs out.
 * In exist mode any contact scores 1, so the search only asks whether contact occurs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PatternCoaster;

public static class PatternCoasterSupport
{
    /// <summary>
    /// Eps is the tolerance for margin signs and slab heights; Rad turns the degree angles in
    /// CupTheta.Rot into radians.
    /// </summary>
    const double Eps = 1e-7, Rad = System.Math.PI / 180;
    /// <summary>
    /// Caps the point evaluations counted in RangeSearch.n, corner samples included.
    /// </summary>
    const int Budget = 360;

    /// <summary>
    /// Sets St to ok, out, crit, none, unk or qunk and attaches the contacts, area, hull, margin
    /// and a phrased reason where one applies.
    /// </summary>
    public static PatternCoasterSupportResult Evaluate(
        PatternCoasterModel g, PatternCoasterCupRef r,
        System.Collections.Generic.IReadOnlyList<PatternCoasterPair> pairs,
        System.Threading.CancellationToken token = default)
    {
        var K = FaceK(g, pairs);
        var res = new PatternCoasterSupportResult { K = K, Area = K.Sum(z => z.Area) };
        // With no certain contact but an uncertain face or hit pair, support cannot be judged from
        // contacts alone, so only the environment result is returned.
        if (K.Count == 0 && pairs.Any(x => !x.Cert
            && (x.Ty == "face" || x.Ty == "hit"))) { res.St = "unk"; res.EnvOnly = true; return res; }
        // A known Q with a nonzero tolerance Qe also forces the range search, since Q then spans a
        // box.
        bool unk = r.Uncert || (r.QKnown && r.Qe > 0);
        if (K.Count > 0) res.Hull =
            PatternCoasterRegion.HullPts(new System.Collections.Generic.List<PcShape>(K.Select(z => z.S)));
        // With Q unknown no margin exists; the search can only settle whether any contact occurs,
        // using exist mode.
        if (!r.QKnown)
        {
            if (!r.Uncert) { res.St = K.Count > 0 ? "qunk" : "none"; return res; }
            var e = Range(g, r, true, token); res.Exist = e;
            if (e.Cls == "none") { res.St = "none"; res.ExAll = true;
                res.Why = G("sup.exNone"); return res; }
            // A mixed result reports the parameters at the contact-bearing sample and at the
            // contact-free one, which WTxt marks with sup.wNone.
            res.St = "qunk"; res.Why = e.Cls == "clear" ? G(e.Rigid ? "sup.exAllRigid" : "sup.exAll")
                : e.Cls == "mixed" ? G("sup.exMixed", WTxt(r, e.R.WMax, e.WMaxA, 1, true), WTxt(r, e.R.WMin, 0, double.NegativeInfinity, true))
                : G("sup.exUndecided");
            return res;
        }
        // No contacts and nothing uncertain means nothing can carry the cup.
        if (K.Count == 0 && !unk) { res.St = "none"; return res; }
        res.QW = QWorld(r.Th0, r.Q!.Value);
        if (K.Count > 0)
        {
            // Only reached with a known Q, so QW has a value; Item1 is the margin and Item2 its
            // direction.
            var hm = PatternCoasterRegion.HullMargin(new System.Collections.Generic.List<PcShape>(K.Select(z => z.S)), res.QW.Value)!;
            res.M = hm.Value.Item1; res.MDir = hm.Value.Item2;
        }
        if (unk)
        {
            var R = Range(g, r, false, token); res.Range = R;
            // Maps search classes to statuses: clear to ok, hit to out, touch to crit, and mixed,
            // contact or anything else to unk.
            res.St = R.Cls == "clear" ? "ok" : R.Cls == "hit" ? "out"
                   : R.Cls == "none" ? "none" : R.Cls == "touch" ? "crit" : "unk";
            if (res.St == "none") res.ExAll = true;
            if (res.St == "unk") res.Why = R.Cls == "mixed"
                ? G("sup.mixed", WTxt(r, R.R.WMax, R.WMaxA, R.R.MaxLB, false), WTxt(r, R.R.WMin, R.WMinA, R.R.MinUB, false))
                : R.Cls == "contact" ? G("sup.contact")
                : G("sup.undecided", double.IsNegativeInfinity(R.R.MinLB) ? "—" : PatternCoasterParameterResolver.G(R.R.MinLB), PatternCoasterParameterResolver.G(R.R.MaxUB));
            return res;
        }
        { double mg = res.M!.Value; res.St = mg > Eps ? "ok" : mg < -Eps ? "out" : "crit"; }
        return res;
    }

    /// <summary>
    /// Pairs a certain cup slab with a model slab; Poss and Sure take the depth interval (lo, hi)
    /// and tell whether contact is possible, or certain, over it.
    /// </summary>
    sealed record Cand(PatternCoasterCupSlab Cs, PatternCoasterSlab Sl,
        System.Func<double?, double?, bool> Poss, System.Func<double?, double?, bool> Sure);

    /// <summary>
    /// Mutable state for one run of Range; the fields are set there before any method is called.
    /// </summary>
    sealed class RangeSearch
    {
        /// <summary>
        /// qd holds the extra qx and qy dimensions, which sit at x[nK] and x[nK + 1] after the
        /// cup's own keys.
        /// </summary>
        public PcDim[] qd = default!; public int nK; public (double, double) q0r;
        public PatternCoasterCupRef r = default!; public double zf;
        public int dIx;
        public PatternCoasterModel g = default!; public bool exist;
        public double? dlo0; public double? dhi0;
        public double[] lo0 = default!; public double[] hi0 = default!;
        public PcDim[] dims = default!; public int n;
        public System.Threading.CancellationToken token;
        /// <summary>
        /// wMin and wMax hold the extreme sampled value, the point that gave it and the contact
        /// area there.
        /// </summary>
        public bool any; public (double, double[], double) wMin;
        public (double, double[], double) wMax;
        public System.Collections.Generic.List<Cand> cands = default!;

        public (double, double) qq(double[] x) => qd.Length == 0 ? q0r : (x[nK], x[nK + 1]);
        /// <summary>
        /// dIx is negative when the cup has no d dimension, and both depth bounds are then null.
        /// </summary>
        public (double?, double?) dr(double[] lo, double[] hi) => dIx < 0 ? (null, null) : (lo[dIx], hi[dIx]);
        /// <summary>
        /// Builds a shape for the cup slab over the box lo..hi: with up it covers every placement,
        /// without it only the area every placement covers, or null when that is empty. c is the
        /// box centre and d the half-diagonal of its translation.
        /// </summary>
        public PcShape? sh(PatternCoasterCupSlab cs, CupTheta lo, CupTheta hi, bool up)
        {
            var c = ((lo.X + hi.X) / 2, (lo.Y + hi.Y) / 2);
            double dx = (hi.X - lo.X) / 2, dy = (hi.Y - lo.Y) / 2;
            double d = System.Math.Sqrt(dx * dx + dy * dy);
            if (r.Kind == "rrect")
            {
                double dth = (hi.Rot - lo.Rot) / 2 * Rad, th0 = (lo.Rot + hi.Rot) / 2 * Rad;
                // The shift is the translation half-diagonal plus the corner radius sqrt(Hw² +
                // Hh²) times the half-rotation in radians.
                double delta = d + System.Math.Sqrt(hi.Hw * hi.Hw + hi.Hh * hi.Hh) * dth;
                if (up) return PcShape.RRect(c, hi.Hw + delta, hi.Hh + delta,
                    System.Math.Min(lo.Rc, System.Math.Min(lo.Hw, lo.Hh)) + delta, th0);
                // The inner rectangle shrinks by the same shift and vanishes once either half-size
                // drops to Eps or below.
                double iw = lo.Hw - delta, ih = lo.Hh - delta;
                return (iw > Eps && ih > Eps)
                    ? PcShape.RRect(c, iw, ih, System.Math.Max(System.Math.Min(hi.Rc, System.Math.Min(hi.Hw, hi.Hh)) - delta, 0), th0) : null;
            }
            if (cs.Id == "foot")
            {
                if (up)
                {
                    // Widening by dx and dy with corner radius R1 covers a circle of radius R1
                    // moved anywhere in the translation box.
                    var outer = PcShape.RRect(c, hi.R1 + dx, hi.R1 + dy, hi.R1, 0);
                    // The hole kept out is the smallest inner circle shrunk by the translation
                    // half-diagonal; when that reaches Eps or less no hole remains.
                    double rm = lo.R0 - d;
                    return rm <= Eps ? outer : PcShape.Dif(outer, PcShape.Circle(c, rm));
                }
                double rn = lo.R1 - d;
                return rn <= Eps ? null : PcShape.Dif(PcShape.Circle(c, rn), PcShape.RRect(c, hi.R0 + dx, hi.R0 + dy, hi.R0, 0));
            }
            // Example for a disc with R = 10, X in 0..2 and Y fixed: c = (1, 0), dx = 1, d = 1;
            // the outer shape is a rounded rectangle 11 by 10 with radius 10 and the inner one a
            // circle of radius 9.
            double top = r.Kind == "disc" ? hi.R : hi.R1, bot = r.Kind == "disc" ? lo.R : lo.R1;
            if (up) return PcShape.RRect(c, top + dx, top + dy, top, 0);
            double rd = bot - d;
            return rd <= Eps ? null : PcShape.Circle(c, rd);
        }
        /// <summary>
        /// Returns the certain contacts at point x, the placement they were built at and their
        /// total area.
        /// </summary>
        public (List<PatternCoasterContact>, CupTheta, double) rs(double[] x)
        {
            var th = r.Theta(x);
            var K = PatternCoasterSupport.FaceK(g, PatternCoasterCup.Pairs(g, r, th, 0));
            return (K, th, K.Sum(z => z.Area));
        }
        /// <summary>
        /// Negative infinity marks a point without contact; exist mode scores any contact as 1.
        /// </summary>
        public double W(double[] x)
        {
            var (K, th, _) = rs(x);
            if (K.Count == 0) return double.NegativeInfinity;
            return exist ? 1.0
             : PatternCoasterRegion.HullMargin(new System.Collections.Generic.List<PcShape>(K.Select(z => z.S)),
                   PatternCoasterSupport.QWorld(th, qq(x)))!.Value.Item1;
        }
        public bool CanP(Cand c) => c.Poss(dlo0, dhi0);
        public bool CanS(Cand c)
        {
            // Sure must hold over the full depth range, and the outer footprint over the whole box
            // must lie within the slab region.
            if (!c.Sure(dlo0, dhi0)) return false;
            var a = sh(c.Cs, r.Theta(lo0), r.Theta(hi0), true);
            return a != null && PatternCoasterRegion.Within(a, c.Sl.Rx);
        }
        public double IV(double[] x)
        {
            // Every sample counts toward Budget, and cancellation is checked here, so both long
            // loops stop through this method.
            n++; token.ThrowIfCancellationRequested();
            var s = rs(x);
            double w = s.Item1.Count == 0 ? double.NegativeInfinity
                : exist ? 1.0
                : PatternCoasterRegion.HullMargin(new System.Collections.Generic.List<PcShape>(s.Item1.Select(z => z.S)),
                      PatternCoasterSupport.QWorld(s.Item2, qq(x)))!.Value.Item1;
            if (s.Item1.Count > 0) any = true;
            if (w < wMin.Item1) wMin = (w, x, s.Item3);
            if (w > wMax.Item1) wMax = (w, x, s.Item3);
            return w;
        }
        /// <summary>
        /// Bounds the value over a box: P gathers the regions contact could reach and S those it
        /// surely reaches, each clipped to its slab and kept only above 1e-6 area.
        /// </summary>
        public (double[], double[], double, double) MK(double[] lo, double[] hi)
        {
            var m = lo.Select((v, i) => (v + hi[i]) / 2).ToArray();
            var tlo = r.Theta(lo); var thi = r.Theta(hi); var tm = r.Theta(m);
            var (ilo, ihi) = dr(lo, hi);
            var P = new System.Collections.Generic.List<PcShape>(); var S = new System.Collections.Generic.List<PcShape>();
            foreach (var c in cands)
            {
                if (!c.Poss(ilo, ihi)) continue;
                var reg = sh(c.Cs, tlo, thi, true);
                var mt = reg == null ? null : PatternCoasterRegion.Meet(reg, c.Sl.Rx);
                if (mt != null && mt.Area > 1e-6) P.Add(mt.Reg);
                if (!c.Sure(ilo, ihi)) continue;
                var and = sh(c.Cs, tlo, thi, false);
                if (and == null) continue;
                var ms1 = PatternCoasterRegion.Meet(and, c.Sl.Rx);
                if (ms1 != null && ms1.Area > 1e-6) S.Add(ms1.Reg);
            }
            var q = exist ? (0d, 0d) : qq(m);
            var Q = exist ? (0d, 0d) : QWorld(tm, q);
            // err bounds how far Q can move inside the box: translation half-diagonal plus |q|
            // times half the rotation. X and Y each 0..2 with q = (3, 4) and Rot 0..2 give 1.414 +
            // 5 × 0.01745 ≈ 1.50.
            double err = exist ? 0 : System.Math.Sqrt(System.Math.Pow((thi.X - tlo.X) / 2, 2) + System.Math.Pow((thi.Y - tlo.Y) / 2, 2))
                + System.Math.Sqrt(q.Item1 * q.Item1 + q.Item2 * q.Item2) * (thi.Rot - tlo.Rot) / 2 * Rad
                + (qd.Length == 0 ? 0 : System.Math.Sqrt(System.Math.Pow((hi[nK] - lo[nK]) / 2, 2) + System.Math.Pow((hi[nK + 1] - lo[nK + 1]) / 2, 2)));
            if (P.Count > 0) any = true;
            // The centre is also sampled, so each box adds a point to wMin and wMax.
            _ = IV(m);
            // The possible regions plus err give the box's maximum; the sure regions minus err
            // give its minimum.
            double wMx = P.Count == 0 ? double.NegativeInfinity
                : exist ? 1.0 : PatternCoasterRegion.HullMargin(P, Q)!.Value.Item1 + err;
            double wMn = S.Count == 0 ? double.NegativeInfinity
                : exist ? 1.0 : PatternCoasterRegion.HullMargin(S, Q)!.Value.Item1 - err;
            return (lo, hi, wMn, wMx);
        }
        /// <summary>
        /// Weights a dimension by how far one unit of it moves the cup: 2 for x and y, 1 for
        /// others, and for rot the radius in radians. Hw = 30, Hh = 40 and q0 = (0, 0) give 50 ×
        /// π/180 ≈ 0.873.
        /// </summary>
        public double EV(int i)
        {
            var d = dims[i].K;
            if (d == "x" || d == "y") return 2.0;
            if (d != "rot") return 1.0;
            double s = double.IsFinite(r.Th0.Hw) && r.Th0.Hw != 0 ? r.Th0.Hw
                     : double.IsFinite(r.Th0.R1) && r.Th0.R1 != 0 ? r.Th0.R1
                     : double.IsFinite(r.Th0.R) ? r.Th0.R : 0;
            double t = double.IsFinite(r.Th0.Hh) ? r.Th0.Hh : 0;
            return (System.Math.Sqrt(s * s + t * t) + System.Math.Sqrt(q0r.Item1 * q0r.Item1 + q0r.Item2 * q0r.Item2)) * Rad;
        }
    }

    public static System.Collections.Generic.List<PatternCoasterContact> FaceK(PatternCoasterModel g,
        System.Collections.Generic.IReadOnlyList<PatternCoasterPair> pairs)
    {
        var K = new System.Collections.Generic.List<PatternCoasterContact>();
        // Only certain, non-empty face pairs become contacts.
        foreach (var pr in pairs.Where(p => p.Ty == "face" && p.Cert && !p.Empty))
        {
            var rx = pr.Sl.Rx;
            bool w = PatternCoasterRegion.Within(pr.Cs.A, rx);
            double ar; PcShape reg;
            // A cup shape wholly inside the slab region is used as is; otherwise it is clipped to
            // that region.
            if (w) { ar = PatternCoasterRegion.Area(pr.Cs.A); reg = pr.Cs.A; }
            else { var m = PatternCoasterRegion.Meet(pr.Cs.A, rx)!; ar = m.Area; reg = m.Reg; }
            if (ar <= 1e-6) continue;
            K.Add(new PatternCoasterContact(PatternCoasterCup.PairName(g, pr), pr.A0,
                ar, reg, w, pr.Key, pr.Cs.Id, pr.J));
        }
        return K;
    }

    /// <summary>
    /// Rotates q by t.Rot degrees and then shifts it by (X, Y): Rot = 90, q = (1, 0) at (5, 5)
    /// gives (5, 6).
    /// </summary>
    public static (double, double) QWorld(CupTheta t, (double, double) q)
    {
        double th = t.Rot * Rad, cg = System.Math.Cos(th), sn = System.Math.Sin(th);
        return (t.X + q.Item1 * cg - q.Item2 * sn, t.Y + q.Item1 * sn + q.Item2 * cg);
    }

    static string G(string k, params object[] a) => PatternCoasterParameterResolver.Phrase(k, a);
    static string WName(string k) => G("wn." + k);
    public static string WDesc(PatternCoasterCupRef r, double[] x)
    {
        if (x == null) return "";
        // Dimensions narrower than 1e-15, or past the end of x, are left out of the description.
        return string.Join("、", r.Dims.Select((d, i) =>
            d.Hi - d.Lo > 1e-15 && i < x.Length ? G("wn.item", WName(d.K), PatternCoasterParameterResolver.G(x[i])) : null)
            .Where(s => s != null));
    }
    public static string WTxt(PatternCoasterCupRef r, double[] w, double a, double v, bool exist)
    {
        var d = WDesc(r, w);
        string m = double.IsNegativeInfinity(v) ? G("sup.wNone")
            : exist ? G("sup.wEx", PatternCoasterParameterResolver.G(a))
            : G("sup.w", PatternCoasterParameterResolver.G(a), PatternCoasterParameterResolver.G(v));
        return d.Length > 0 ? G("sup.wAt", d, m) : m;
    }

    /// <summary>
    /// Classifies the value over the cup's parameter box, extended by qx and qy when Q is uncertain
    /// and exist is false.
    /// </summary>
    public static PatternCoasterSupportRange Range(PatternCoasterModel g, PatternCoasterCupRef r, bool exist,
        System.Threading.CancellationToken token = default)
    {
        var a = new RangeSearch { r = r, g = g, exist = exist, token = token };
        a.zf = a.g.Body.T + a.r.Dz;
        a.q0r = a.r.Q ?? (0, 0);
        a.qd = !exist && a.r.Qe > 0
            ? new[] { new PcDim("qx", a.q0r.Item1 - a.r.Qe, a.q0r.Item1 + a.r.Qe, 1),
              new PcDim("qy", a.q0r.Item2 - a.r.Qe, a.q0r.Item2 + a.r.Qe, 1) }
            : System.Array.Empty<PcDim>();
        a.dims = a.r.Dims.Concat(a.qd).ToArray();
        a.nK = a.r.Keys.Length; a.dIx = a.r.Index("d");
        a.cands = new System.Collections.Generic.List<Cand>();
        foreach (var cs in PatternCoasterCup.Slabs(a.r, a.r.Th0))
        {
            if (!cs.Cert) continue;
            foreach (var sl in a.g.Slabs)
            {
                double ds = sl.Z1 - a.zf; string id = cs.Id;
                // Null depth bounds read as 0, so a foot without a d dimension is never possible.
                // A cavity needs the slab top within the depth range, not below zf and below Hr;
                // other slabs need their top within Eps of zf.
                a.cands.Add(new Cand(cs, sl, (blo, bhi) => id == "cav"
                        ? ds >= blo.GetValueOrDefault() - Eps && ds <= bhi.GetValueOrDefault() + Eps && ds >= -1e-7 && a.r.Hr - ds > Eps
                        : Math.Abs(a.zf - sl.Z1) <= Eps && (id != "foot" || bhi.GetValueOrDefault() > Eps),
                    (blo, bhi) => id == "cav"
                        ? (bhi.GetValueOrDefault() - blo.GetValueOrDefault() <= 1e-15 && Math.Abs(blo.GetValueOrDefault() - ds) <= Eps && ds >= -1e-7 && a.r.Hr - ds > Eps)
                        : Math.Abs(a.zf - sl.Z1) <= Eps && (id != "foot" || blo.GetValueOrDefault() > Eps)));
            }
        }
        a.lo0 = a.dims.Select(d => d.Lo).ToArray();
        a.hi0 = a.dims.Select(d => d.Hi).ToArray();
        (a.dlo0, a.dhi0) = a.dr(a.lo0, a.hi0);
        var cands0 = a.cands.Where(cd => a.CanP(cd)).ToList();
        // When every candidate possible over the full box is also sure there, x, y and rot are
        // pinned to r.X0 and PatternCoasterRegion.CertRange handles the rest.
        if (cands0.Count > 0 && cands0.All(cd => a.CanS(cd)))
        {
            var pd = a.dims.Select((d, i) => (d.K is "x" or "y" or "rot")
                ? d with { Lo = r.X0[i], Hi = r.X0[i] } : d).ToArray();
            var rr = PatternCoasterRegion.CertRange(a.W, pd, 1500, 1e-9, false, token);
            return new PatternCoasterSupportRange(rr, PatternCoasterRegion.RangeClass(rr), true, rr.N, false, a.rs(rr.WMax).Item3, a.rs(rr.WMin).Item3, false);
        }
        // Only dimensions with nonzero width are searched or split.
        int[] fi = Enumerable.Range(0, a.dims.Length).Where(i => a.dims[i].Hi - a.dims[i].Lo > 1e-15).ToArray();
        a.n = 0; a.any = false; a.wMin = (double.PositiveInfinity, null!, 0); a.wMax = (double.NegativeInfinity, null!, 0);
        // Up to six free dimensions get all 2^n corners sampled first, at most 64 evaluations.
        if (fi.Length <= 6)
        {
            for (int k = 0; k < (1 << fi.Length); k++)
            {
                var x = (double[])a.lo0.Clone();
                // Bit j of k picks hi or lo for free dimension fi[j]: with three free dimensions,
                // k = 5 sets fi[0] and fi[2] to hi.
                for (int j = 0; j < fi.Length; j++) x[fi[j]] = ((k >> j) & 1) == 1 ? a.hi0[fi[j]] : a.lo0[fi[j]];
                a.IV(x);
            }
        }
        var L = new System.Collections.Generic.List<(double[], double[], double, double)> { a.MK(a.lo0, a.hi0) };
        double mnv, mxv;
        while (true)
        {
            mnv = L.Min(b => b.Item3); mxv = L.Max(b => b.Item4);
            // Stops when every box is surely above Eps, every box is surely below -Eps, one sample
            // is below -Eps while another is not, the budget is spent, or nothing can be split.
            if (mnv > Eps || mxv < -Eps || (a.wMin.Item1 < -Eps && a.wMax.Item1 >= -Eps)
                || a.n >= Budget || fi.Length == 0) break;
            int bi = 0;
            // Splits the box with the lowest minimum, breaking ties by the wider gap between its
            // bounds.
            for (int i = 0; i < L.Count; i++)
                if (L[i].Item3 < L[bi].Item3 || (L[i].Item3 == L[bi].Item3 && (L[i].Item4 - L[i].Item3) > (L[bi].Item4 - L[bi].Item3))) bi = i;
            var pick = L[bi]; L.RemoveAt(bi);
            int ax = fi[0]; double best = -1;
            // The axis with the largest weighted width is halved: x of width 4 scores 8, rot of
            // width 10 scores 8.73, so rot is split.
            foreach (var i in fi) { double e = a.EV(i) * (pick.Item2[i] - pick.Item1[i]); if (e > best) { best = e; ax = i; } }
            double mid = (pick.Item1[ax] + pick.Item2[ax]) / 2;
            var up2 = (double[])pick.Item2.Clone(); up2[ax] = mid;
            var lo2 = (double[])pick.Item1.Clone(); lo2[ax] = mid;
            L.Add(a.MK(pick.Item1, up2)); L.Add(a.MK(lo2, pick.Item2));
        }
        // Bounds are widened by the sampled extremes; the lower bound point lo0 stands in when no
        // sample was taken.
        var rg = new PcRange(Math.Min(mnv, a.wMin.Item1), a.wMin.Item1, a.wMax.Item1, Math.Max(mxv, a.wMax.Item1),
            a.wMin.Item2 ?? a.lo0, a.wMax.Item2 ?? a.lo0, a.n, false, false);
        var cls = PatternCoasterRegion.RangeClass(rg);
        // A search that never found contact, or a hit whose best sample had none, is classed none.
        if (!a.any) cls = "none"; else if (cls == "hit" && double.IsNegativeInfinity(a.wMax.Item1)) cls = "none";
        bool maxR = cls == "none" && a.wMax.Item1 > double.NegativeInfinity;
        return new PatternCoasterSupportRange(rg, cls, false, a.n, double.IsNegativeInfinity(a.wMin.Item1), a.wMax.Item3, a.wMin.Item3, maxR);
    }
}
