/*
 * Checks whether a rope, with an optional cap on its end, can pass through a chosen hole and the
 * slabs of material along its axis, and turns each result into phrased states and labels. Rope
 * reads the parameter values into a rope record. Fit compares the diameters with the hole radius
 * and the closest slab. Run, which reads Fit's slabs, axis and target, sweeps an axial position s
 * across breakpoints to build pieces of constant state for the in, use and out steps. States are
 * the strings hit, touch, clear and unk, where unk means a tolerance band straddles a boundary.
 * StepOf, SAt, At, View and GroupSummary then map times on the 0–100 Sequence and the stored path
 * to positions, states and summaries.
 */
using TorviNia.Core.Templates;
using static TorviNia.Core.Templates.HolidayPendantParameterResolver;

namespace TorviNia.Geometry.Templates.HolidayPendant;

public static class HolidayPendantPaths
{
    /// <summary>
    /// Tolerance for the sign and zero tests on gaps and overlaps, so a value within ±1e-7 counts
    /// as touching rather than hit or clear.
    /// </summary>
    const double Eps = 1e-7;

    /// <summary>
    /// Order in which View lists the three moving steps.
    /// </summary>
    static readonly string[] StepKeys = ["in", "use", "out"];
    /// <summary>
    /// Order in which StepLabel lists the physical hit, touch and unknown ranges.
    /// </summary>
    static readonly string[] RelationKeys = ["hit", "touch", "unk"];
    /// <summary>
    /// Phrase keys whose templates Inner strips to recover the scope text that BodyAt put inside
    /// them.
    /// </summary>
    static readonly string[] MayKeys = ["why.mayHit", "why.mayTouch"];

    /// <summary>
    /// Time line from 0 to 100 in consecutive steps; StepOf treats both ends as inclusive, so a
    /// shared boundary such as 45 belongs to the earlier entry.
    /// </summary>
    public static IReadOnlyList<(double Start, double End, string Key)> Sequence { get; } =
        [(0, 10, "prep"), (10, 45, "in"), (45, 55, "use"), (55, 90, "out"), (90, 100, "end")];

    /// <summary>
    /// One time inside each Sequence entry, e.g. 27 lies in the in step's 10–45 range.
    /// </summary>
    public static IReadOnlyList<(string Key, double At)> Actions { get; } =
        [("prep", 5), ("in", 27), ("use", 50), ("out", 72), ("end", 95)];

    public static HolidayPendantRope Rope(IReadOnlyDictionary<string, TemplateParameterValue> v, IReadOnlyCollection<string> bad)
    {
        // A parameter that is not known yields null here, so each caller decides its own default.
        double? V(string k) => HolidayPendantParameterResolver.Known(v, k) ? HolidayPendantParameterResolver.N(v, k) : null;
        var use = HolidayPendantParameterResolver.B(v, "r.use");
        var src = HolidayPendantParameterResolver.E(v, "r.src");
        // known is false when the rope is off or its source is unk or unrec; Fit and Run then stop
        // early with an unknown state.
        var known = use && src is not ("unk" or "unrec");
        // Cap sizes are read only for cap kind known with a known source and unflagged values. A
        // flagged tolerance becomes null, while a missing one becomes 0; offsets default to 0 and
        // an empty hole reference to body:H1.
        var capk = HolidayPendantParameterResolver.E(v, "r.cap");
        return new HolidayPendantRope(
            use, src, known, HolidayPendantParameterResolver.E(v, "r.mode"),
            known && !bad.Contains("r.d") ? V("r.d") : null,
            !bad.Contains("r.eD") ? V("r.eD") ?? 0 : null,
            (V("r.ox") ?? 0, V("r.oy") ?? 0),
            HolidayPendantParameterResolver.T(v, "r.hole") is { Length: > 0 } h ? h : "body:H1",
            capk,
            capk == "known" && known && !bad.Contains("r.cD") ? V("r.cD") : null,
            capk == "known" && known && !bad.Contains("r.cL") ? V("r.cL") : null,
            !bad.Contains("r.eC") ? V("r.eC") ?? 0 : null,
            !bad.Contains("r.eL") ? V("r.eL") ?? 0 : null,
            [.. bad]);
    }

    /// <summary>隙間 g と公差 u で「孔に通るか」を判定する。</summary>
    public static string Band(double? g, double? u)
    {
        if (g is null || u is null) return "unk";
        var go = g.Value;
        var uo = u.Value;
        // With a negligible tolerance the sign of g decides, and values inside ±Eps give touch.
        if (uo <= Eps) return go > Eps ? "clear" : go < -Eps ? "hit" : "touch";
        // With a real band, the answer is clear or hit only when the whole interval g−u to g+u
        // lies on one side. For example, g=0.3 and u=0.1 give clear, g=0.05 and u=0.1 give unk,
        // and this path never returns touch.
        if (go - uo > Eps) return "clear";
        if (go + uo < -Eps) return "hit";
        return "unk";
    }

    public static HolidayPendantFit Fit(
        HolidayPendantRope r,
        IReadOnlyList<HolidayPendantHole> holes,
        Func<(double X, double Y), IReadOnlyList<HolidayPendantSlab>> slabsAt)
    {
        // A disabled rope yields an empty fit whose state is off, without looking up the hole.
        if (!r.Use) return new([], true, null, null, (0, 0), [], "ok", "off");
        // The hole is matched by id; an unmatched id gives an unknown fit that carries the
        // requested id.
        var h = holes.FirstOrDefault(x => x.Id == r.Hole);
        if (h is null)
            return new([], false, r.Hole, null, (0, 0), [], "ok", "unk");
        // The rope axis is the hole centre moved by the offset, and slabsAt is queried only at
        // this point.
        var axis = (h.C.X + r.Offset.X, h.C.Y + r.Offset.Y);
        // With a nonzero offset, the larger offset component (y on a tie) is named as the field to
        // change instead of the size field.
        var offF = r.OffsetR > 0 ? (Math.Abs(r.Offset.Y) >= Math.Abs(r.Offset.X) ? "r.oy" : "r.ox") : null;
        var items = new List<HolidayPendantFitItem>();
        var holeName = h.Name;
        // An unrecognised source gives one unknown item and skips all size checks.
        if (!r.Known)
        {
            items.Add(new HolidayPendantFitItem("rope", "mat", Phrase("pair", Phrase("fit.ropeBare"), holeName), null, 0, "unk", null, "r.src",
                Phrase("fit.srcUnk")));
            return new(items, false, null, h, axis, [], "ok", "unk");
        }
        var slabs = slabsAt(axis);
        // Adds a target item against the hole wall and a material item against the closest slab
        // for one body. If the diameter is missing, it adds a single unknown item instead.
        void Add(string k, string name, double? dia, double? e, string field)
        {
            if (dia is not { } dv)
            {
                items.Add(new HolidayPendantFitItem(k, "mat", Phrase("pair", name, holeName), null, 0, "unk", null, field,
                    Phrase("fit.sizeUnk")));
                return;
            }
            var half = dv / 2;
            // e is a full diameter tolerance, so u is its half, matching the radial gap g.
            var u = (e ?? 0) / 2;
            var holeD = h.R * 2;
            var size = u > Eps ? Phrase("fit.diamE", R(dv, 3), R(e ?? 0, 3)) : Phrase("fit.diam", R(dv, 3));
            // Radial clearance is hole radius minus half diameter minus offset distance, e.g. R=2,
            // diameter 3 and offset 0.2 give g=0.3.
            var g = h.R - half - r.OffsetR;
            var tow = Band(g, u);
            var gap = u > Eps ? Phrase("fit.band", G(g - u), G(g + u)) : G(g);
            var key = (r.OffsetR > 0 ? "fit.tgtOff." : "fit.tgt.") + (tow == "hit" ? "hit" : tow == "unk" ? "unk" : "ok");
            var text = r.OffsetR > 0
                ? Phrase(key, size, R(holeD, 3), R(r.OffsetR, 3), gap)
                : Phrase(key, size, R(holeD, 3), gap);
            items.Add(new HolidayPendantFitItem(k, "tgt", Phrase("pair", name, Phrase("fit.target", holeName)), g, u, tow,
                null, offF ?? field, text));
            // The worst slab is the one with the smallest slab D minus half diameter. With no
            // slabs, most stays +∞ and the material result is clear.
            HolidayPendantSlab? worst = null;
            var most = double.PositiveInfinity;
            foreach (var s in slabs)
                if (s.D - half < most) { most = s.D - half; worst = s; }
            var matR = double.IsFinite(most) ? Band(most, u) : "clear";
            var matW = worst is null ? Phrase("bnd.none") : slabs.Count > 1 ? Phrase("fit.which", worst.Which, worst.Name) : worst.Which;
            var mat = u > Eps ? Phrase("fit.band", G(most - u), G(most + u)) : G(most);
            var which = worst?.Which ?? Phrase("obj.material");
            var inMat = worst?.InMaterial ?? false;
            var matLabel = slabs.Count > 1
                ? Phrase(inMat ? "fit.mat.inLayers" : "fit.mat.layers", size, which, mat, slabs.Count, worst!.Name)
                : Phrase(inMat ? "fit.mat.in" : "fit.mat", size, which, mat);
            // The material item points to the offset field unless its result is hit; then, and
            // without an offset, it points to the size field.
            items.Add(new HolidayPendantFitItem(k, "mat", Phrase("pair", name, Phrase("fit.material")),
                double.IsFinite(most) ? most : null, u, matR, matW,
                offF is not null && matR != "hit" ? offF : field, matLabel));
        }
        // The rope is always checked; a known cap is checked the same way, and an unknown cap kind
        // only adds an unknown item.
        Add("rope", r.D is { } dia ? Phrase("fit.rope", R(dia, 3)) : Phrase("fit.ropeQ"), r.D, r.ED, "r.d");
        if (r.CapKind == "known")
            Add("cap", r.CapD is { } cd ? Phrase("fit.cap", R(cd, 3)) : Phrase("fit.capQ"), r.CapD, r.EC, "r.cD");
        else if (r.CapKind == "unk")
            items.Add(new HolidayPendantFitItem("cap", "mat", Phrase("pair", Phrase("fit.capBare"), holeName), null, 0, "unk", null, "r.cap",
                Phrase("fit.capUnk")));
        // Any mode other than single cannot be checked here and adds an unknown item.
        if (r.Mode != "single")
            items.Add(new HolidayPendantFitItem("mode", "mat", Phrase("fit.mode", Phrase("mode." + r.Mode)), null, 0, "unk", null, "r.mode",
                Phrase("mode." + r.Mode + ".sub")));
        // Target items alone decide whether the rope reaches the hole (miss, unk, ok). The overall
        // state is bad on any material hit or a miss, then unk, then touch, then ok.
        var items2 = items.Where(x => x.Type == "tgt").Select(x => x.State).ToList();
        var items3 = items.Where(x => x.Type != "tgt").Select(x => x.State).ToList();
        var target = items2.Contains("hit") ? "miss" : items2.Contains("unk") ? "unk" : "ok";
        var state = items3.Contains("hit") || target == "miss" ? "bad" : items3.Contains("unk") || target == "unk" ? "unk" : items3.Contains("touch") ? "touch" : "ok";
        return new(items, false, null, h, axis, slabs, target, state);
    }

    /// <summary>
    /// Rank gives hit 0, touch 1 and every other state, including clear and unk, 2; Worse and
    /// Better both keep a on a tie.
    /// </summary>
    static int Rank(string s) => s == "hit" ? 0 : s == "touch" ? 1 : 2;

    static string Worse(string a, string b) => Rank(a) <= Rank(b) ? a : b;

    static string Better(string a, string b) => Rank(a) >= Rank(b) ? a : b;

    /// <summary>
    /// g is the radial gap and ov the axial overlap length. No overlap is clear, and bare axial
    /// contact is touch whenever g ≤ Eps, even if negative. With real overlap, the result is touch
    /// near zero gap, clear above it and hit below, e.g. g=−0.1 with ov=0 gives touch, with ov=1
    /// gives hit.
    /// </summary>
    public static string Classify(double g, double ov)
    {
        if (ov < -Eps) return "clear";
        if (ov <= Eps) return g <= Eps ? "touch" : "clear";
        if (g >= -Eps) return g <= Eps ? "touch" : "clear";
        return "hit";
    }

    /// <summary>
    /// Gm holds one gap per slab in slab order, shifted here by du. The overlap of [lo, hi] with
    /// each slab's Z0–Z1 is classified, and the worst result is kept; with no slabs this gives
    /// clear.
    /// </summary>
    static string Across(HolidayPendantBody2 b, double du, double lo, double hi, IReadOnlyList<HolidayPendantSlab> slabs)
    {
        var st = "clear";
        for (var j = 0; j < slabs.Count; j++)
        {
            var s2 = slabs[j];
            var state = Classify(b.Gm[j] + du,
                Math.Min(hi, s2.Z1) - Math.Max(lo, s2.Z0));
            if (Rank(state) < Rank(st)) st = state;
        }
        return st;
    }

    public static HolidayPendantBodyAt BodyAt(HolidayPendantBody2 b, double s, IReadOnlyList<HolidayPendantSlab> slabs)
    {
        // A cap spans s to s+L and a rope runs from s+L to +∞. A is the pessimistic case, with a
        // diameter larger by U, a longer cap and a rope starting earlier; B is the optimistic
        // case.
        var A = b.Kind == "cap" ? Across(b, -b.U, s, s + b.L + b.EL, slabs) : Across(b, -b.U, s + b.L - b.EL, double.PositiveInfinity, slabs);
        var B = b.Kind == "cap" ? Across(b, b.U, s, s + b.L - b.EL, slabs) : Across(b, b.U, s + b.L + b.EL, double.PositiveInfinity, slabs);
        // When both extremes agree the state is certain; otherwise it is unk, with A kept as the
        // worst and a reason listing the tolerances involved.
        if (A == B) return new(b.Name, A, null, null);
        var act = new List<string>();
        // U is a half tolerance, so it is doubled to report the diameter tolerance.
        if (b.U > Eps) act.Add(Phrase("why.dE", R(b.U * 2, 3)));
        if (b.EL > 0) act.Add(Phrase("why.lE", R(b.EL, 3)));
        var scope = string.Join("、", act) + " 内";
        return new(b.Name, "unk", A, Phrase(A == "hit" ? "why.mayHit" : "why.mayTouch", scope));
    }

    static string BodyFix(HolidayPendantBody2 b, double s, double l, double du, IReadOnlyList<HolidayPendantSlab> slabs) =>
        b.Kind == "cap"
            ? Across(b, du, s, s + l, slabs)
            : Across(b, du, s + l, double.PositiveInfinity, slabs);

    public static (string State, string? Why) JointAt(IReadOnlyList<HolidayPendantBody2> bodies, double s, IReadOnlyList<HolidayPendantSlab> slabs, double lc, double el)
    {
        // The joint between cap and rope lies between lc−el and lc+el. Sample points are both
        // ends, every slab face inside that range (made relative by subtracting s) and the
        // midpoints between them. For example, lc=5, el=1 and one face at s+5.5 give 4, 5.5, 6,
        // 4.75 and 5.75.
        var a = lc - el;
        var b = lc + el;
        var ps = new List<double> { a };
        if (b - a > Eps)
        {
            var qs = new List<double> { b };
            foreach (var x in slabs)
                foreach (var v in new[] { x.Z0 - s, x.Z1 - s })
                    if (v > a && v < b) qs.Add(v);
            foreach (var v in qs.OrderBy(q => q))
                if (v - ps[^1] > 1e-9) ps.Add(v);
            var mids = new List<double>();
            for (var i = 0; i + 1 < ps.Count; i++) mids.Add((ps[i] + ps[i + 1]) / 2);
            ps.AddRange(mids);
        }
        var st = "clear";
        var onlyTouch = "hit";
        var possible = new HashSet<string>(StringComparer.Ordinal);
        // At each point, q1 takes every body at its largest diameter and q2 at its smallest. If
        // only one state is seen over all points and both extremes, it is certain; otherwise unk
        // is returned with the worst q1.
        foreach (var p in ps)
        {
            var q1 = "clear";
            var q2 = "clear";
            foreach (var y in bodies)
            {
                q1 = Worse(q1, BodyFix(y, s, p, -y.U, slabs));
                q2 = Worse(q2, BodyFix(y, s, p, y.U, slabs));
            }
            possible.Add(q1);
            possible.Add(q2);
            st = Worse(st, q1);
            onlyTouch = Better(onlyTouch, q2);
        }
        return possible.Count == 1 ? (st, null) : ("unk", st);
    }

    /// <summary>
    /// The text names the cap length, and its tolerance only when that tolerance exceeds Eps.
    /// </summary>
    public static string JointWhy(string st, double lc, double el) =>
        el > Eps
            ? Phrase(st == "hit" ? "joint.hitE" : "joint.touchE", R(lc, 3), R(el, 3))
            : Phrase(st == "hit" ? "joint.hit" : "joint.touch", R(lc, 3));

    /// <summary>
    /// Prints infinite ends as signed ∞ symbols and other values through R with 3 as the second
    /// argument.
    /// </summary>
    static string Fm(double v) => double.IsNegativeInfinity(v) ? "−∞" : double.IsPositiveInfinity(v) ? "+∞" : R(v, 3);

    /// <summary>
    /// Equal ends print as a single point; otherwise brackets show which ends are closed.
    /// </summary>
    public static string IntervalText(double lo, double hi, bool loC, bool hiC) =>
        lo == hi ? "s＝" + Fm(lo) : "s∈" + (loC ? "[" : "(") + Fm(lo) + ", " + Fm(hi) + (hiC ? "]" : ")");

    /// <summary>
    /// An empty list gives an empty string, a list of single points gives a set, and anything else
    /// gives a union of intervals.
    /// </summary>
    public static string IntervalList(IReadOnlyList<(double Lo, double Hi, bool LoC, bool HiC)> l)
    {
        if (l.Count == 0) return "";
        return l.All(x => x.Lo == x.Hi)
            ? l.Count == 1 ? IntervalText(l[0].Lo, l[0].Hi, true, true) : "s∈{" + string.Join(", ", l.Select(x => Fm(x.Lo))) + "}"
            : string.Join(" ∪ ", l.Select(x => IntervalText(x.Lo, x.Hi, x.LoC, x.HiC)));
    }

    /// <summary>
    /// 境目で区切った各区間と各境目で <paramref name="eval"/> を 1 回ずつ呼び、
    /// 同じ状態で隣り合う区間を 1 つにまとめる。
    /// </summary>
    public static List<HolidayPendantPiece> Pieces(
        Func<double, HolidayPendantRelation> eval, IEnumerable<double> breakpoints)
    {
        // Breakpoints are sorted, and values within 1e-9 of the previous kept one are dropped.
        var lows = new List<double>();
        foreach (var x in breakpoints.Order())
            if (lows.Count == 0 || x - lows[^1] > 1e-9) lows.Add(x);
        var res = new List<HolidayPendantPiece>();
        void Put(double lo, double hi, bool loC, bool hiC, HolidayPendantRelation m)
        {
            // unk states are compared together with their worst case, so unk:hit and unk:touch do
            // not merge.
            var state = m.State + (m.State == "unk" ? ":" + (m.Worst ?? "unk") : "");
            var by = m.Items.Where(i => i.State == m.State).Select(i => i.Name).ToList();
            var jv = m.Joint is not null ? new List<(double, double, bool, bool)> { (lo, hi, loC, hiC) }
                : new List<(double, double, bool, bool)>();
            if (res.Count > 0)
            {
                var last = res[^1];
                var last2 = last.State + (last.State == "unk" ? ":" + (last.Worst ?? "unk") : "");
                // 1 点だけの区間（閉）と 1 点を挟む開区間は 1 つの帯にまとめる
                if (last2 == state && last.Hi == lo && (last.HiC || loC))
                {
                    // On merging, body names and joint intervals are unioned, and joint intervals
                    // that meet at a closed end are joined into one.
                    var by2 = last.By.ToList();
                    foreach (var n in by) if (!by2.Contains(n)) by2.Add(n);
                    var jv2 = last.Jv.ToList();
                    foreach (var v in jv)
                        if (jv2.Count > 0 && jv2[^1].Item2 == v.Item1 && (jv2[^1].Item4 || v.Item3))
                            jv2[^1] = (jv2[^1].Item1, v.Item2, jv2[^1].Item3, v.Item4);
                        else
                            jv2.Add(v);
                    res[^1] = last with { Hi = hi, HiC = hiC, By = by2, Jv = jv2, Joint = last.Joint ?? m.Joint };
                    return;
                }
            }
            res.Add(new HolidayPendantPiece(lo, hi, loC, hiC, m.State, m.Worst, m.Items, by, jv, m.Joint, false, false));
        }
        // Without breakpoints the state is taken as constant and evaluated once at 0.
        if (lows.Count == 0)
        {
            Put(double.NegativeInfinity, double.PositiveInfinity, false, false, eval(0));
            return res;
        }
        // Each open gap is evaluated once inside and each breakpoint once on its own. For example,
        // breakpoints {2, 5} call eval at 1, 2, 3.5, 5 and 6 for (−∞,2), [2,2], (2,5), [5,5] and
        // (5,∞).
        Put(double.NegativeInfinity, lows[0], false, false, eval(lows[0] - 1));
        for (var i = 0; i < lows.Count; i++)
        {
            Put(lows[i], lows[i], true, true, eval(lows[i]));
            Put(lows[i], i + 1 < lows.Count ? lows[i + 1] : double.PositiveInfinity, false, false,
                eval(i + 1 < lows.Count ? (lows[i] + lows[i + 1]) / 2 : lows[i] + 1));
        }
        return res;
    }

    static (double a, double b, bool ac, bool bc, bool l, bool h)? Clip1(double a, double b, bool ac, bool bc, double llo, double llh)
    {
        // Returns null when the interval lies wholly outside [llo, llh], where an open end equal
        // to a limit counts as outside.
        if (b < llo || b == llo && !bc || a > llh || a == llh && !ac) return null;
        var l = false;
        var h = false;
        // A clamped end becomes closed, and l or h records that the piece reached past the limit.
        if (a < llo) { a = llo; ac = true; l = true; }
        if (b > llh) { b = llh; bc = true; h = true; }
        return (a, b, ac, bc, l, h);
    }

    public static List<HolidayPendantPiece> Clip(IReadOnlyList<HolidayPendantPiece> pieces, double l, double h)
    {
        var res = new List<HolidayPendantPiece>();
        foreach (var q in pieces)
            if (Clip1(q.Lo, q.Hi, q.LoC, q.HiC, l, h) is { } a)
                res.Add(q with { Lo = a.a, Hi = a.b, LoC = a.ac, HiC = a.bc, Cut0 = a.l, Cut1 = a.h,
                    Jv = q.Jv.Select(v => Clip1(v.Item1, v.Item2, v.Item3, v.Item4, l, h)).Where(v => v.HasValue).Select(v => (v!.Value.a, v.Value.b, v.Value.ac, v.Value.bc)).ToList() });
        return res;
    }

    /// <summary>
    /// Unlike Pieces, this merges on State alone, ignoring Worst. By keeps the original pieces so
    /// that Unknown can still read each Worst.
    /// </summary>
    public static List<(HolidayPendantPiece P, List<HolidayPendantPiece> By)> Merge(IEnumerable<HolidayPendantPiece> pieces)
    {
        var res = new List<(HolidayPendantPiece P, List<HolidayPendantPiece> By)>();
        foreach (var q in pieces)
            if (res.Count > 0 && res[^1].P.State == q.State && res[^1].P.Hi == q.Lo
                && (res[^1].P.HiC || q.LoC))
            {
                var e = res[^1];
                e.By.Add(q);
                // The merged piece keeps Cut0 from its first part and takes Cut1 from its last.
                res[^1] = (e.P with { Hi = q.Hi, HiC = q.HiC, Cut1 = q.Cut1 }, e.By);
            }
            else res.Add((q, [q]));
        return res;
    }

    static (double Lo, double Hi, bool LoC, bool HiC) Iv(HolidayPendantPiece p) => (p.Lo, p.Hi, p.LoC, p.HiC);

    public static HolidayPendantPath Run(HolidayPendantRope r, HolidayPendantFit fit,
        IReadOnlyList<HolidayPendantHole> holes)
    {
        // These early returns leave SA null, which At, View and GroupSummary treat as having no
        // path to evaluate.
        if (!r.Use) return new HolidayPendantPath { State = "off", Notes = [Phrase("note.off")] };
        var h = holes.FirstOrDefault(x => x.Id == r.Hole);
        if (h is null) return new HolidayPendantPath { State = "unk", Notes = [Phrase("note.noHole", r.Hole)] };
        if (!r.Known || r.D is null) return new HolidayPendantPath { State = "unk", Notes = [Phrase("note.src")], Hole = h };
        if (r.CapKind == "unk" || r.CapKind == "known" && (r.CapD is null || r.CapL is null))
            return new HolidayPendantPath { State = "unk", Notes = [Phrase("note.cap")], Hole = h };
        if (r.Mode != "single")
            return new HolidayPendantPath { State = "unk", Notes = [Phrase("note.mode", Phrase("mode." + r.Mode))], Hole = h };
        var cap = r.CapKind == "known";
        // Without a cap, lc and el are 0, so the rope starts at s itself.
        var lc = cap ? r.CapL!.Value : 0;
        var el = cap ? r.EL ?? 0 : 0;
        var slabs = fit.Slabs;
        var bodies = new List<HolidayPendantBody2>();
        // Gaps are stored per slab in slab order, matching the indexing of Gm in Across.
        List<double> Gaps(double dia) => slabs.Select(sl => sl.D - dia / 2).ToList();
        if (cap) bodies.Add(new("cap", Phrase("body.cap", R(r.CapD!.Value, 3), R(lc, 3)),
            Gaps(r.CapD.Value), (r.EC ?? 0) / 2, lc, el));
        bodies.Add(new("rope", Phrase("body.rope", R(r.D.Value, 3)),
            Gaps(r.D.Value), (r.ED ?? 0) / 2, lc, el));
        // deep places s 2 past the largest slab Z1, and shallow places s so that even the longest
        // cap ends at −2.
        var deep = (slabs.Count > 0 ? slabs.Max(sl => sl.Z1) : 0) + 2;
        var shallow = -(lc + el + 2);
        // 物理の境目
        var bs = new List<double>();
        foreach (var s2 in slabs)
        {
            // Breakpoints are the s values where an overlap becomes zero. For a cap, that is s=Z1
            // or cap end s+lc=Z0 (±el); for the rope start, that is s+lc=Z1 (±el).
            if (cap) bs.AddRange(new[] { s2.Z1, s2.Z0 - lc - el, s2.Z0 - lc, s2.Z0 - lc + el });
            bs.AddRange(new[] { s2.Z1 - lc - el, s2.Z1 - lc, s2.Z1 - lc + el });
        }
        // The physical pieces are built once over the whole line; in and out reuse them clipped to
        // their own ranges.
        var phys = Pieces(P, bs);
        var steps = new Dictionary<string, HolidayPendantStep>(StringComparer.Ordinal)
        {
            ["in"] = MakeStep("in", deep, shallow),
            ["use"] = MakeStep("use", shallow, shallow),
            ["out"] = MakeStep("out", shallow, deep)
        };
        var dirs = steps.Values.Select(x => x.State).ToList();
        // The path state is hit if any step hits, then unk, then touch, otherwise ok.
        var state = dirs.Contains("hit") ? "hit" : dirs.Contains("unk") ? "unk" : dirs.Contains("touch") ? "touch" : "ok";
        return new HolidayPendantPath
        {
            State = state, Hole = h, Axis = fit.Axis, Slabs = slabs, Target = fit.Target,
            SA = deep, SB = shallow, Bodies = bodies, Physical = phys, Steps = steps,
            Lc = lc, ELc = el, Evaluate = P
        };

        // Evaluates every body and the joint at position s; the worst case is returned only when
        // the state is unk.
        HolidayPendantRelation P(double s)
        {
            var at = bodies.Select(b => BodyAt(b, s, slabs)).ToList();
            var (st, worst) = JointAt(bodies, s, slabs, lc, el);
            // A joint note is added only when the joint state is certain, not clear, and no single
            // body shows that state by itself.
            var others = st is not ("unk" or "clear") && !at.Any(x => x.State == st) ? JointWhy(st, lc, el) : null;
            return new(st, st == "unk" ? worst : null, at, others);
        }

        HolidayPendantStep MakeStep(string k, double a, double b)
        {
            var lo = Math.Min(a, b);
            var hi = Math.Max(a, b);
            List<HolidayPendantPiece> iv;
            // The use step is a single closed point evaluated at the resting position a.
            if (k == "use")
            {
                var p = P(a);
                iv = [new HolidayPendantPiece(a, a, true, true, p.State, p.Worst, p.Items,
                    [.. p.Items.Where(i => i.State == p.State).Select(i => i.Name)],
                    p.Joint is null ? [] : [(a, a, true, true)],
                    p.Joint, false, false)];
            }
            else
            {
                iv = Clip(phys, lo, hi);
            }
            var item = Overall(iv);
            return new HolidayPendantStep(k, a, b, iv, item, StepLabel(k, iv, item, phys, (lo, hi), fit.Target));
        }
    }

    public static string StepLabel(string k, IReadOnlyList<HolidayPendantPiece> segs, string st,
        IReadOnlyList<HolidayPendantPiece> phys, (double, double) rng, string tgt)
    {
        // The hole phrase reflects whether Fit found the target missed, unknown or reached.
        var inH = Phrase(tgt == "miss" ? "inH.miss" : tgt == "unk" ? "inH.unk" : "inH.in");
        if (k == "use")
        {
            // The use step always holds exactly one piece, built in MakeStep.
            var f = segs[0];
            return st switch
            {
                "hit" => f.Joint is null
                    ? Phrase("lbl.useHit", Who("hit"), inH)
                    : Phrase("lbl.useHitJ", Who("hit"), f.Joint, inH),
                "unk" => Phrase("lbl.useUnk",
                    string.Join("；", f.Items.Where(i => i.State == "unk").Select(i => Phrase("lbl.unkItem", i.Name, i.Why ?? ""))), inH),
                "touch" => f.Joint is null
                    ? Phrase("lbl.useTouch", inH)
                    : Phrase("lbl.useTouchJ", f.Joint, inH),
                _ => Phrase("lbl.useClear", inH)
            };
        }
        var m = Merge(segs);
        // Non-clear pieces cut by the step range extend beyond it, so the label adds the physical
        // ranges over the whole line and the cut ends.
        var cut = m.Where(x => x.P.State != "clear" && (x.P.Cut0 || x.P.Cut1)).ToList();
        var pm = Merge(phys).Where(x => x.P.State != "clear").ToList();
        var phy = "";
        if (cut.Count > 0)
        {
            var rel = RelationKeys.Where(k2 => pm.Any(x => x.P.State == k2))
                .Select(k2 => Phrase("rel." + k2, IntervalList([.. pm.Where(x => x.P.State == k2).Select(x => Iv(x.P))])));
            var ends = cut.Select(x => x.P.Cut0 ? rng.Item1 : rng.Item2).Distinct().Select(v => "s＝" + Fm(v));
            phy = Phrase("lbl.phys", string.Join("、", rel), Fm(rng.Item1), Fm(rng.Item2), string.Join("、", ends));
        }
        var touch = Ranges("touch");
        if (st == "hit")
            return Phrase("lbl.hit", Who("hit"), Ranges("hit")) + Joints("hit")
                + (touch.Length > 0 ? "；" + Phrase("lbl.alsoTouch", touch) : "")
                + (m.Any(x => x.P.State == "unk") ? "；" + Unknown() : "")
                + phy;
        if (st == "unk")
            return Unknown() + (touch.Length > 0 ? "；" + Phrase("lbl.alsoTouch", touch) : "") + phy;
        if (st == "touch")
            return Phrase("lbl.touch", touch) + Joints("touch") + phy;
        return Phrase("lbl.clear", segs.Count(x => !x.Point));

        (List<HolidayPendantPiece> Segs, List<string> By, List<(double, double, bool, bool)> Jv, string? Joint) Of(string st2)
        {
            var b = segs.Where(x => x.State == st2).ToList();
            return (b,
                b.SelectMany(x => x.By).Distinct().ToList(),
                b.SelectMany(x => x.Jv).ToList(),
                b.FirstOrDefault(x => x.Joint is not null)?.Joint);
        }

        string Who(string st2)
        {
            var a = Of(st2);
            // When no body is named but a joint note exists, every item name of the first matching
            // piece is offered as an alternative.
            if (a.By.Count <= 0 && a.Joint is not null)
                return a.Segs.Count <= 0 ? "" : string.Join(" 或 ", a.Segs[0].Items.Select(i => i.Name));
            return string.Join("、", a.By);
        }

        string Joints(string st2)
        {
            var b = Of(st2);
            // Without joint intervals nothing is added; without named bodies the joint note covers
            // the whole range.
            if (b.Jv.Count == 0 || b.Joint is null) return "";
            if (b.By.Count == 0) return Phrase("lbl.jointAll", b.Joint);
            var ivs = Merge(b.Jv.Select(v => new HolidayPendantPiece(v.Item1, v.Item2, v.Item3, v.Item4, st2, null, [], [], [], null, false, false)))
                .Select(x => Iv(x.P)).ToList();
            return Phrase("lbl.joint", IntervalList(ivs), b.Joint);
        }

        string Ranges(string st2) => IntervalList([.. m.Where(x => x.P.State == st2).Select(x => Iv(x.P))]);

        string Unknown()
        {
            var a = m.Where(x => x.P.State == "unk").ToList();
            if (a.Count == 0) return "";
            // Inside unknown ranges, parts whose worst case is only touch are listed by interval,
            // and any worst case of hit switches to the hit wording.
            var pts = a.SelectMany(x => x.By.Where(q => q.Worst == "touch").Select(q => IntervalText(q.Lo, q.Hi, q.LoC, q.HiC))).ToList();
            var hit = a.Any(x => x.By.Any(q => q.Worst == "hit"));
            var inner = segs.Where(x => x.State == "unk")
                .SelectMany(x => x.Items.Where(i => i.State == "unk" && i.Why is not null).Select(i => Inner(i.Why!)))
                .Distinct().ToList();
            var e = pts.Count > 0
                ? Phrase(hit ? "lbl.unkPtRest" : "lbl.unkPt", string.Join("、", pts))
                : Phrase(hit ? "lbl.unkHit" : "lbl.unkTouch");
            if (inner.Count > 0) e = e + "；" + string.Join("；", inner);
            return Phrase(st == "hit" ? "lbl.unkTail" : "lbl.unk", IntervalList([.. a.Select(x => Iv(x.P))]), e);
        }
    }

    /// <summary>
    /// Each template is split around {0}. A reason that starts with the prefix and ends with the
    /// suffix is reduced to the text between them; any other reason is returned unchanged.
    /// </summary>
    static string Inner(string why)
    {
        foreach (var k in MayKeys)
        {
            var t = Phrases[k];
            var p = t[..t.IndexOf("{0}", StringComparison.Ordinal)];
            var i = t[(t.IndexOf("{0}", StringComparison.Ordinal) + 3)..];
            if (why.StartsWith(p, StringComparison.Ordinal) && why.EndsWith(i, StringComparison.Ordinal) && why.Length >= p.Length + i.Length)
                return why[p.Length..^i.Length];
        }
        return why;
    }

    public static (double Start, double End, string Key) StepOf(double t)
    {
        // A time outside every entry leaves the default tuple with a null Key, and the last entry
        // (end) is used.
        var q = Sequence.FirstOrDefault(x => t >= x.Start && t <= x.End);
        return q.Key is null ? Sequence[^1] : q;
    }

    public static double? SAt(HolidayPendantPath path, double t)
    {
        if (path.SA is null || path.SB is null) return null;
        var a = path.SA.Value;
        var b = path.SB.Value;
        var (t0, t1, st) = StepOf(t);
        // f is the fraction of the step elapsed, e.g. t=27.5 in 10–45 gives 0.5, halfway from SA
        // to SB. The Max guards a zero-width step.
        var f = (t - t0) / Math.Max(0.000000001, t1 - t0);
        return st switch { "in" => a + (b - a) * f, "use" => b, "out" => b + (a - b) * f, _ => a };
    }

    public static double? ProgressOf(HolidayPendantPath path, double s, bool exit)
    {
        if (path.SA is null || path.SB is null) return null;
        var a = path.SA.Value;
        var b = path.SB.Value;
        if (a == b) return null;
        // This is the inverse of SAt: p is the fraction from SA towards SB. A midway s gives time
        // 27.5 on entry and 72.5 on exit; equal ends give null.
        var p = (s - a) / (b - a);
        return exit ? 55 + 35 * (1 - p) : 10 + 35 * p;
    }

    public static HolidayPendantPathAt At(HolidayPendantPath? path, double t)
    {
        var (t0, t1, st) = StepOf(t);
        var seq = Phrase("seq." + st);
        var proc = Phrase("proc." + st);
        // Without an evaluable path, the pose is idle and shown as off or none.
        if (path is null || path.SA is null || path.Evaluate is null)
        {
            var g = path?.State == "off" ? "off" : "none";
            return new HolidayPendantPathAt(st, null, g, [], null, seq, path?.Target ?? "ok",
                Phrase("path.poseIdle", proc, Phrase("path.now." + g)));
        }
        var s = SAt(path, t)!.Value;
        // prep and end sit at SA and are reported clear without evaluating.
        if (st is "prep" or "end")
            return new HolidayPendantPathAt(st, s, "clear", [], null, seq, path.Target, Pose(proc, s, "clear", path.Target));
        var r = path.Evaluate(s);
        return new HolidayPendantPathAt(st, s, r.State, r.Items, r.Joint, seq, path.Target,
            Pose(proc, s, r.State, path.Target));
    }

    static string Pose(string proc, double s, string st, string tgt) =>
        Phrase(tgt == "miss" ? "path.poseMiss" : "path.pose", proc, R(s, 3), Phrase("path.now." + st));

    public static (string State, string Why, bool Miss) View(HolidayPendantPath? path, HolidayPendantRope? rope)
    {
        if (path is null) return ("none", Phrase("pv.none"), false);
        if (path.SA is null) return (path.State == "off" ? "off" : "unk", string.Join("；", path.Notes), false);
        var miss = path.Target == "miss";
        // Only the hole name before the first full-width opening parenthesis is shown.
        var hole = path.Hole.Name.Split('（')[0];
        var tgt = miss ? Phrase("pv.miss", hole) + " · " : path.Target == "unk" ? Phrase("pv.tgtUnk") + " · " : "";
        var seq = string.Join(" · ", StepKeys.Select(k => Phrase("pv.step", Phrase("proc." + k), Phrase("pw." + path.Steps[k].State))));
        var gn = string.Join("＋", path.Bodies.Select(b => b.Name));
        var axis = rope is not null && rope.OffsetR > 0
            ? Phrase("pv.axisOff", gn, R(path.Axis.Item1, 3), R(path.Axis.Item2, 3), hole, R(rope.OffsetR, 3))
            : Phrase("pv.axis", gn, R(path.Axis.Item1, 3), R(path.Axis.Item2, 3));
        // Precedence is miss or hit, then ok, then unk from either the path or the target, then
        // touch.
        return (miss || path.State == "hit" ? "hit" : path.State == "ok" ? "ok" : path.State == "unk" || path.Target == "unk" ? "unk" : "touch",
            tgt + seq + axis, miss);
    }

    public static string GroupSummary(HolidayPendantPath? path)
    {
        // Checks run in order: missing path, off, no evaluable path, hit, miss, then unk, touch or
        // unknown target, and finally clear.
        if (path is null) return Phrase("grp.unk");
        if (path.State == "off") return Phrase("grp.off");
        if (path.SA is null) return Phrase(path.State == "off" ? "grp.off" : "grp.unk");
        if (path.State == "hit") return Phrase("grp.hit");
        if (path.Target == "miss") return Phrase("grp.miss");
        return Phrase(path.State == "unk" ? "grp.unk" : path.State == "touch" ? "grp.touch" : path.Target == "unk" ? "grp.unk" : "grp.clear");
    }

    /// <summary>
    /// Any hit wins, then unk, then touch; all other states, including clear, give ok.
    /// </summary>
    internal static string Overall(IEnumerable<HolidayPendantPiece> segs)
    {
        var states = segs.Select(x => x.State).ToList();
        return states.Contains("hit") ? "hit" : states.Contains("unk") ? "unk" : states.Contains("touch") ? "touch" : "ok";
    }
}
