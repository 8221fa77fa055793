/*
 * Classifies a cup's state against a coaster model at every lift distance from 0 up to the cup's
 * lift, and turns the result into text and per-moment queries. Run collects candidate distances
 * where pair geometry can change, refines state boundaries by bisection, then builds points,
 * midpoint-sampled segments and merged intervals. Run's nested evaluators share one memo of At
 * results keyed by rounded distance. The locked evaluator is stored on the result, so EvalAt and
 * Pose can later map a 0–100 timeline through Seq to a distance and reuse that memo.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PatternCoaster;

public static class PatternCoasterProcess
{
    const double Eps = 1e-7;
    static readonly double[] Quarters = { .25, .5, .75 };
    /// <summary>
    /// Phases share endpoints, so StepOf returns the earlier phase at a boundary, e.g. t = 10 gives
    /// "prep".
    /// </summary>
    public static IReadOnlyList<(double A, double B, string Step)> Seq { get; } = new[]
    {
        (0.0,10.0,"prep"), (10,45,"down"), (45,55,"rest"), (55,90,"up"), (90,100,"end")
    };
    public static IReadOnlyList<(string Kind, double Deg)> Actions { get; } = new[]{("prep",5.0),("down",27.0),("rest",50.0),("up",72.0),("end",95.0)};

    /// <summary>
    /// A t matched by no phase (below 0, above 100, NaN) yields a default tuple with null Step,
    /// which falls back to the "end" phase.
    /// </summary>
    public static (double A, double B, string Step) StepOf(double t)
    {
        var s = Seq.FirstOrDefault(x => t >= x.A && t <= x.B);
        return s.Step == null ? Seq[^1] : s;
    }

    public static (string Step, double D) DAt(double lift, double t)
    {
        var (a, b, step) = StepOf(t);
        // u is the fraction through the phase; the Max keeps a zero-width phase from dividing by
        // zero.
        var u = (t - a) / Math.Max(1e-9, b - a);
        // Example with lift 8 and t = 27.5: phase "down" spans 10..45, u = 0.5, d = 4. "rest" sits
        // at 0, "up" rises back, and other phases hold full lift.
        double d = step switch { "down" => lift * (1 - u), "rest" => 0, "up" => lift * u, _ => lift };
        return (step, Math.Max(0, d));
    }

    /// <summary>
    /// A seat pair is a face pair whose A0 matches the body thickness within Eps and has no pattern
    /// or band positions.
    /// </summary>
    static bool SeatPair(PatternCoasterModel g, PatternCoasterPair x) =>
        x.Ty == "face" && Math.Abs(x.A0 - g.Body.T) <= Eps &&
        !x.Sl.PosS.Any(z => z.Pattern || z.Kind == "band");

    public static PatternCoasterProcAt At(
        PatternCoasterModel g,
        PatternCoasterCupRef r,
        double dl,
        Dictionary<string, PcRange> lat,
        CancellationToken token = default)
    {
        var mat = PatternCoasterCup.Material(g, r, dl, lat, token);
        // Only certain pairs whose class is not "none" take part in the state decision.
        var raw = mat.Pairs.Where(x => x.Cert && x.Cls != "none").ToList();
        var rCon = raw.Where(x => x.Cls == "touch").ToList();
        var seat = rCon.Any(x => SeatPair(g, x));
        var con = rCon.Where(x => !SeatPair(g, x) && x.Ty is "face" or "faceUnder").ToList();
        var con2 = rCon.Where(x => !SeatPair(g, x) && x.Ty is not ("face" or "faceUnder")).ToList();
        var rm = raw.Where(x => x.Cls == "contact").ToList();

        // Precedence: material hit or unk wins, then face/faceUnder touches, then contacts
        // ("mtouch"), then a seat, then other touches. A seat therefore outranks non-face touches
        // but not face touches.
        var st = mat.Cls == "hit" ? "hit" :
                 mat.Cls == "unk" ? "unk" :
                 con.Count > 0 ? "touch" :
                 rm.Count > 0 ? "mtouch" :
                 seat ? "seat" :
                 con2.Count > 0 ? "touch" : "clear";
        // Face touches are named before other touches. The last list covers every non-clear pair,
        // named when it is a typed touch, otherwise listed by positions.
        return new PatternCoasterProcAt(
            st, mat, seat,
            con.Concat(con2).Select(x => PatternCoasterCup.PairName(g, x)).ToList(),
            rm.Select(x => PatternCoasterCup.PairPoss(g, x)).ToList(),
            raw.Where(x => x.Cls != "clear")
               .Select(x => x.Ty != "none" && x.Cls == "touch"
                   ? PatternCoasterCup.PairName(g, x) : PatternCoasterCup.PairPoss(g, x)).ToList());
    }

    /// <summary>
    /// Assumes f is unimodal with a single minimum on [0, l]. Example: f(x) = (x−2)²−1 on [0,5] has
    /// its minimum −1 at 2; f(0) &gt; 0 gives root 1 and f(5) &gt; 0 gives root 3.
    /// </summary>
    public static List<double> ConvRoots(Func<double, double> f, double l)
    {
        double Bis(double lo, double hi, bool posHi)
        {
            for (int k = 0; k < 200; k++)
            {
                var m = (lo + hi) / 2;
                // posHi says whether f is positive on the hi side, so each step keeps the sign
                // change inside the bracket.
                if ((f(m) > 0) == posHi) hi = m; else lo = m;
            }
            return (lo + hi) / 2;
        }
        double a = 0, b = l;
        // Ternary search: 200 steps shrink the bracket by (2/3)^200 toward the minimum.
        for (int k = 0; k < 200; k++)
        {
            var m1 = a + (b - a) / 3; var m2 = b - (b - a) / 3;
            if (f(m1) <= f(m2)) b = m2; else a = m1;
        }
        var xt = (a + b) / 2; var yt = f(xt);
        var res = new List<double>();
        if (yt > Eps) return res;
        // A minimum within about ±1e-7 of zero is a touching root and is kept itself.
        if (yt >= -1e-7) res.Add(xt);
        if (f(0) > 0) res.Add(Bis(0, xt, false));
        if (f(l) > 0) res.Add(Bis(xt, l, true));
        return res;
    }

    public static PatternCoasterProcessResult Run(
        PatternCoasterModel g,
        PatternCoasterCupRef r,
        Dictionary<string, PcRange>? lat0,
        CancellationToken token = default)
    {
        var l = r.Lift;
        var lat = lat0 ?? new Dictionary<string, PcRange>(StringComparer.Ordinal);
        // Distance 0 is always a candidate. Add keeps only values strictly inside (Eps, l−Eps),
        // rounded to 12 decimals so near-equal roots collapse in the set.
        var cand = new SortedSet<double> { 0 };

        void Add(double v) { if (v > Eps && v < l - Eps) cand.Add(Math.Round(v, 12)); }
        foreach (var pr in PatternCoasterCup.Pairs(g, r, r.Th0, 0))
        {
            token.ThrowIfCancellationRequested();
            // For uncertain pairs the stored extents give candidate distances directly, without
            // root finding.
            if (!pr.Cert)
            {
                Add(pr.Sl.Z1 - pr.A0);
                Add(pr.Sl.Z0 - pr.A1);
                continue;
            }
            // For certain pairs, the zeros of both bounds returned by GzRange, taken as functions
            // of distance, become candidates.
            foreach (var v in ConvRoots(x => PatternCoasterCup.GzRange(g, r, pr, x).Item1, l)) Add(v);
            foreach (var v in ConvRoots(x => PatternCoasterCup.GzRange(g, r, pr, x).Item2, l)) Add(v);
        }

        var _zTrial = g.ZMax - (g.Body.T + r.Dz);
        // Only the last premise can fail: it needs Hr to reach at least _zTrial within Eps.
        var premise = new List<(string Text, bool Ok)>
        {
            (PatternCoasterParameterResolver.Phrase("prem.coaster"), true),
            (PatternCoasterParameterResolver.Phrase("prem.cup", PatternCoasterParameterResolver.Phrase("cup." + r.Kind)), true),
            (PatternCoasterParameterResolver.Phrase("prem.motion"), true),
            (PatternCoasterParameterResolver.Phrase("prem.href", PatternCoasterParameterResolver.R(r.Hr,3), PatternCoasterParameterResolver.R(_zTrial,3)), r.Hr >= _zTrial - Eps)
        };
        var ok = premise.All(p => p.Ok);

        // Ev runs only inside Run, unlocked and honouring the caller's token. EvR locks gate and
        // ignores cancellation, so the stored evaluator works after Run returns.
        var memo = new Dictionary<double, PatternCoasterProcAt>();
        var gate = new object();
        PatternCoasterProcAt Ev(double d)
        {
            var k = Math.Round(d, 12);
            if (!memo.TryGetValue(k, out var a))
            {
                a = At(g, r, d, lat, token);
                memo[k] = a;
            }
            return a;
        }

        PatternCoasterProcAt EvR(double d)
        {
            var k = Math.Round(d, 12);
            lock (gate)
            {
                if (!memo.TryGetValue(k, out var a))
                {
                    a = At(g, r, d, lat, CancellationToken.None);
                    memo[k] = a;
                }
                return a;
            }
        }

        // Expects lo and hi to differ in state. 40 halvings shrink the bracket by 2^40 and the
        // midpoint is returned.
        double Bd(double lo, double hi)
        {
            var s0 = Ev(lo).St;
            for (int k = 0; k < 40; k++)
            {
                var m = (lo + hi) / 2;
                if (Ev(m).St == s0) lo = m; else hi = m;
            }
            return (lo + hi) / 2;
        }

        var cl = cand.ToList();
        cl.Add(l);
        // At most two passes sample each gap at its quarter points. Example: gap [2,6] sampled at
        // 3, 4, 5 gives clear, clear, touch, so Bd(4,5) inserts the boundary.
        for (int it = 0; it < 2; it++)
        {
            var ins = new List<double>();
            for (int j = 0; j + 1 < cl.Count; j++)
            {
                var a = cl[j]; var c = cl[j+1];
                var st = Quarters.Select(u => Ev(a + (c - a) * u).St).ToArray();
                if (st[0] == st[1] && st[1] == st[2]) continue;
                if (st[0] != st[1]) ins.Add(Bd(a + (c - a) * .25, a + (c - a) * .5));
                if (st[1] != st[2]) ins.Add(Bd(a + (c - a) * .5, a + (c - a) * .75));
            }
            if (ins.Count == 0) break;
            // Inserted boundaries are rounded like memo keys and deduplicated before re-sorting.
            cl = cl.Concat(ins.Select(v => Math.Round(v, 12))).Distinct().Order().ToList();
        }

        // The last point is flagged as final only when its distance does not also appear earlier,
        // as happens when the lift is 0.
        var festSet = cl.Take(cl.Count - 1).ToHashSet();
        var pts = new List<PatternCoasterProcPoint>();
        var segs = new List<PatternCoasterProcSeg>();
        for (int k = 0; k < cl.Count; k++)
        {
            var d = cl[k];
            var a = Ev(d);
            // Every segment takes the state sampled at its midpoint.
            pts.Add(new PatternCoasterProcPoint(d, a.St, a.Names, a.Touch, a.Poss, k == cl.Count - 1 && !festSet.Contains(d)));
            if (k + 1 < cl.Count)
            {
                var m = Ev((d + cl[k + 1]) / 2);
                segs.Add(new PatternCoasterProcSeg(d, cl[k + 1], m.St, m.Names));
            }
        }

        var iv = new List<PatternCoasterInterval>();
        for (int k = 0; k < segs.Count; k++)
        {
            var s = segs[k];
            // Each end is closed when its point shares the segment state. Runs merge across closed
            // joins, e.g. [0,2] clear, point 2 clear, [2,5] clear becomes [0,5].
            var nw = new PatternCoasterInterval(s.D0, s.D1, s.St, pts[k].St == s.St, pts[k + 1].St == s.St);
            if (iv.Count > 0 && iv[^1].St == nw.St && iv[^1].Rc && nw.Lc)
                iv[^1] = iv[^1] with { D1 = nw.D1, Rc = nw.Rc };
            else iv.Add(nw);
        }

        // Singles are points whose state differs from every adjacent segment; the first and last
        // points have only one neighbour.
        var kept = pts.Where((pt, i) =>
            (i == 0 || segs[i - 1].St != pt.St) && (i >= segs.Count || segs[i].St != pt.St)).ToList();

        var sts = pts.Select(p => p.St).Concat(segs.Select(s => s.St)).ToList();
        // Severity order: hit, unk, mtouch, else ok.
        var all = sts.Contains("hit") ? "hit" : sts.Contains("unk") ? "unk"
                : sts.Contains("mtouch") ? "mtouch" : "ok";
        // With failed premises, anything but a hit becomes unk. Otherwise a benign run is judged
        // by the point at distance 0: seat gives ok, touch gives touch, anything else none.
        var agg = ok
            ? (all == "ok" ? (pts[0].St == "seat" ? "ok" : pts[0].St == "touch" ? "touch" : "none") : all)
            : (all == "hit" ? "hit" : "unk");
        return new PatternCoasterProcessResult
        {
            L = l, Pts = pts, Segs = segs, Iv = iv, Singles = kept,
            Premise = premise, Ok = ok, St = agg, Final = pts[0],
            EvalD = EvR
        };
    }

    public static string StateWord(string st)
        => PatternCoasterParameterResolver.Phrase("pst." + st);

    public static string IvText(PatternCoasterInterval x, double l)
    {
        // Closed flags pick the key suffix, e.g. left closed and right open gives "iv.co".
        var txt = PatternCoasterParameterResolver.Phrase("iv." + (x.Lc ? "c" : "o") + (x.Rc ? "c" : "o"),
            PatternCoasterParameterResolver.R(x.D0,3),
            PatternCoasterParameterResolver.R(x.D1,3));
        if (Math.Abs(x.D1 - l) <= Eps)
            txt = PatternCoasterParameterResolver.Phrase("iv.clip", txt);
        return PatternCoasterParameterResolver.Phrase("iv.item", txt, StateWord(x.St));
    }

    public static string Text(PatternCoasterProcessResult o)
    {
        ArgumentNullException.ThrowIfNull(o);
        // Intervals are stored in ascending distance, so the text lists the farthest interval
        // first.
        var parts = Enumerable.Reverse(o.Iv).Select(x => IvText(x, o.L)).ToList();
        foreach (var p in o.Singles)
        {
            // A single at distance ~0 is skipped because the final tail already reports distance
            // 0.
            if (p.D <= Eps) continue;
            var det = p.St == "mtouch" && p.Poss.Count > 0 ? p.Poss : p.Touch;
            parts.Add(det.Count > 0
                ? PatternCoasterParameterResolver.Phrase("pt.named", PatternCoasterParameterResolver.R(p.D,3), StateWord(p.St), string.Join("；", det))
                : PatternCoasterParameterResolver.Phrase("pt.plain", PatternCoasterParameterResolver.R(p.D,3), StateWord(p.St)));
        }
        var tail = o.Final.Touch.Count > 0
            ? PatternCoasterParameterResolver.Phrase("pt.finalAlso", StateWord(o.Final.St), string.Join("；", o.Final.Touch))
            : PatternCoasterParameterResolver.Phrase("pt.final", StateWord(o.Final.St));
        if (o.Final.St == "hit")
            tail += PatternCoasterParameterResolver.Phrase("pt.finalHit");
        parts.Add(tail);
        return string.Join("；", parts);
    }

    public static (string Key, string Text, bool Miss) View(PatternCoasterModel g)
    {
        ArgumentNullException.ThrowIfNull(g);
        var c = g.Cup;
        if (c == null) return ("none", PatternCoasterParameterResolver.Phrase("pv.none"), false);
        if (c.Off) return ("off", PatternCoasterParameterResolver.Phrase("pv.off"), false);
        var o = c.Proc;
        if (o == null) return ("unk", c.Why ?? PatternCoasterParameterResolver.Phrase("pv.noData"), false);
        var tgt = c.Tgt;
        var preC = o.Ok
            ? ""
            : PatternCoasterParameterResolver.Phrase("pv.premise",
                string.Join("；", o.Premise.Where(x => !x.Ok).Select(x => x.Text)));
        var prefix = (tgt?.St == "out" ? PatternCoasterParameterResolver.Phrase("pv.miss", tgt.Region) :
            tgt?.St == "unk" ? PatternCoasterParameterResolver.Phrase("pv.tgtUnk", tgt.Region) : "");
        var txt = prefix + Text(o) + preC;
        // Key precedence: hit, then unk or failed premises, then a missed target, then the
        // aggregate state, with remaining states shown as touch.
        return (
            o.St == "hit" ? "hit" : o.St == "unk" || !o.Ok ? "unk" : tgt?.St == "out" ? "miss" :
            o.St == "ok" ? "ok" : o.St == "none" ? "none" : o.St == "mtouch" ? "mtouch" : "touch",
            txt,
            tgt?.St == "out");
    }

    /// <summary>
    /// mtouch shares the unk colour; any unlisted key such as none, miss or seat maps to ok.
    /// </summary>
    public static string ColorKey(string st) =>
        st switch { "hit" => "hit", "unk" or "mtouch" => "unk", "off" => "off", "touch" => "touch", _ => "ok" };

    public static (string St, string Step, double T, IReadOnlyList<string> Names, string? Tgt) EvalAt(
        PatternCoasterModel g, double t)
    {
        ArgumentNullException.ThrowIfNull(g);
        var c = g.Cup;
        // The lift falls back from the stored result, to the cup reference, to 8 when there is no
        // cup.
        var d = DAt(c?.Proc?.L ?? c?.R.Lift ?? 8, t);
        if (c == null || c.Off) return ("off", d.Step, d.D, Array.Empty<string>(), null);
        var o = c.Proc;
        if (o == null) return ("none", d.Step, d.D, Array.Empty<string>(), null);
        // EvalD is Run's locked memo evaluator, so repeated poses reuse earlier At results.
        var e = o.EvalD(d.D);
        return (e.St, d.Step, d.D, e.Names, c.Tgt?.St);
    }

    public static (double T, string Step, string Path, string Label) Pose(PatternCoasterModel g, double t)
    {
        var e = EvalAt(g, t);
        var lab = PatternCoasterParameterResolver.Phrase("pose.label",
            PatternCoasterParameterResolver.Phrase("step." + e.Step),
            PatternCoasterParameterResolver.R(e.T,3),
            PatternCoasterParameterResolver.Phrase("pathn." + e.St));
        // The miss note appears only when the target is out and the distance is about zero.
        if (e.Tgt == "out" && e.T <= Eps) lab += PatternCoasterParameterResolver.Phrase("pose.miss");
        return (e.T, e.Step, e.St, lab);
    }
}
