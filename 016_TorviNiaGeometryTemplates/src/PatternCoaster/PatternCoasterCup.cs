using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PatternCoaster;

/// <summary>
/// The cup reference (§6 evalCup): reads the cup parameters into a <see cref="PatternCoasterCupRef"/>,
/// cuts the cup bottom into slabs (a top-down height field from the foot plane up to Hr) and pairs
/// each cup slab with each coaster layer. Per pair, Sxy is the plan separation (positive apart),
/// Gz the vertical gap and C = max(Sxy, Gz) the clearance; over the declared error box the plan
/// part is bracketed with <see cref="PatternCoasterRegion.CertRange"/> and the vertical part (it
/// depends on the cavity depth d only) is exact, so the pair class is
/// <see cref="PatternCoasterRegion.RangeClass(PcRange)"/> of C.
/// </summary>
public static class PatternCoasterCup
{
    const double Eps = 1e-7, Rad = Math.PI / 180;

    static string P(string k, params object[] a) => PatternCoasterParameterResolver.Phrase(k, a);

    /// <summary>Reads the cup reference from the parameter values.</summary>
    public static PatternCoasterCupRef Ref(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyList<string> referenceFieldsBad)
    {
        ArgumentNullException.ThrowIfNull(values);
        var kind = PatternCoasterParameterResolver.CupKind(values);
        var cav = PatternCoasterParameterResolver.Cavity(values);
        var active = new List<string> { "cu.Hr", "cu.x", "cu.y", "cu.rot", "cu.dz", "cu.ex", "cu.ey", "cu.erot", "mv.lift" };
        string[] dimKeys = kind == "disc" ? ["cu.Dd", "cu.eDd"]
            : kind == "rrect" ? ["cu.w", "cu.l", "cu.rc", "cu.ew", "cu.el", "cu.erc"]
            : cav != "unk" ? ["cu.Do", "cu.eDo", "cu.Di", "cu.d", "cu.eDi", "cu.ed"] : ["cu.Do", "cu.eDo"];
        active.AddRange(dimKeys);
        var bad = (referenceFieldsBad ?? Array.Empty<string>()).ToList();
        var r = new PatternCoasterCupRef
        {
            Use = PatternCoasterParameterResolver.CupOn(values),
            Show = values.TryGetValue("cu.show", out var sv) && sv is TemplateBooleanValue { Value: true },
            Src = PatternCoasterParameterResolver.CupSource(values),
            Kind = kind,
            Cav = cav,
            Bad = bad.Where(active.Contains).ToList(),
        };
        r.SrcKnown = PatternCoasterParameterResolver.SourceKnown(r.Src);
        double N(string k) => PatternCoasterParameterResolver.N(values, k);
        double Nz(string k) => values.ContainsKey(k) ? N(k) : 0;
        r.Hr = Nz("cu.Hr"); r.Dz = Nz("cu.dz"); r.Lift = values.ContainsKey("mv.lift") ? N("mv.lift") : 8;
        r.QSrc = PatternCoasterParameterResolver.LoadSource(values);
        r.QKnown = PatternCoasterParameterResolver.SourceKnown(r.QSrc) && !bad.Any(k => k.StartsWith("q.", StringComparison.Ordinal));
        if (r.QKnown) { r.Q = (Nz("q.x"), Nz("q.y")); r.Qe = Nz("q.e"); }

        if (!r.SrcKnown) { r.Why = P(r.Src == "unk" ? "cup.why.srcUnk" : "cup.why.srcUnrec"); return r; }
        foreach (var k in dimKeys.Where(PatternCoasterTemplateDefinition.IsOptional))
            if (!PatternCoasterParameterResolver.Known(values, k)) r.Miss.Add(k);
        if (r.Miss.Count > 0)
        {
            r.Why = P("cup.why.miss", string.Join(PatternCoasterParameterResolver.ListSeparator, r.Miss.Select(PatternCoasterParameterResolver.Label)));
            return r;
        }
        if (r.Bad.Count > 0)
        {
            r.Why = P("cup.why.bad", string.Join(PatternCoasterParameterResolver.ListSeparator, r.Bad.Select(PatternCoasterParameterResolver.Label)));
            return r;
        }
        string R3(double v) => PatternCoasterParameterResolver.R(v, 3);
        void Err(string field, string phrase, string head, params object[] args)
            => r.Errs.Add(new CupDataError("cupData", field, phrase, args, P(head, args)));
        var dims = new List<PcDim>();
        void Dim(string k, double v, double e, double l) => dims.Add(new PcDim(k, v - e, v + e, l));
        if (kind == "rrect")
        {
            double w = N("cu.w"), l = N("cu.l"), rc = N("cu.rc"), ew = Nz("cu.ew"), el = Nz("cu.el"), erc = Nz("cu.erc");
            if (rc > Math.Min(w, l) / 2 + Eps) Err("cu.rc", "C-CST-CUP-RC", "cupwhy.rc", R3(rc), R3(Math.Min(w, l) / 2));
            else if (rc + erc > Math.Min(w - ew, l - el) / 2 + Eps) Err("cu.erc", "C-CST-CUP-RC-ERR", "cupwhy.rcErr");
            Dim("hw", w / 2, ew / 2, 1); Dim("hh", l / 2, el / 2, 1); Dim("rc", rc, erc, 1);
        }
        else if (kind == "disc") Dim("R", N("cu.Dd") / 2, Nz("cu.eDd") / 2, 1);
        else
        {
            double dO = N("cu.Do"), eO = Nz("cu.eDo");
            Dim("r1", dO / 2, eO / 2, 1);
            if (cav != "unk")
            {
                double dI = N("cu.Di"), d = N("cu.d"), eI = Nz("cu.eDi"), ed = Nz("cu.ed");
                if (dI >= dO - Eps) Err("cu.Di", "C-CST-CUP-DI", "cupwhy.di", R3(dI), R3(dO));
                else if (dI + eI >= dO - eO - Eps) Err("cu.eDi", "C-CST-CUP-DI-ERR", "cupwhy.diErr");
                if (d - ed < -Eps) Err("cu.ed", "C-CST-CUP-DERR", "cupwhy.dErr", R3(d), R3(ed));
                Dim("r0", dI / 2, eI / 2, 1); Dim("d", d, ed, 1);
            }
        }
        if (r.Errs.Count > 0) { r.Why = P("cup.why.bad", r.Errs[0].Head); return r; }
        // Rotation is in degrees: a turn moves the outline by its farthest point times the angle.
        double lever = dims.Where(d => d.K is "hw" or "hh").Select(d => d.Hi * d.Hi).Sum() is var s2 && s2 > 0
            ? Math.Sqrt(s2) : dims.Where(d => d.K is "R" or "r1").Select(d => d.Hi).DefaultIfEmpty(0).Max();
        dims.InsertRange(0, new[]
        {
            new PcDim("x", Nz("cu.x") - Nz("cu.ex"), Nz("cu.x") + Nz("cu.ex"), 1),
            new PcDim("y", Nz("cu.y") - Nz("cu.ey"), Nz("cu.y") + Nz("cu.ey"), 1),
            new PcDim("rot", Nz("cu.rot") - Nz("cu.erot"), Nz("cu.rot") + Nz("cu.erot"), lever * Rad),
        });
        r.Keys = dims.Select(d => d.K).ToArray();
        r.Dims = dims.ToArray();
        r.X0 = dims.Select(d => (d.Lo + d.Hi) / 2).ToArray();
        r.Th0 = r.Theta(r.X0);
        r.Uncert = dims.Any(d => d.Hi - d.Lo > 1e-15);
        r.Ok = true;
        return r;
    }

    /// <summary>Plan outline of the cup bottom at pose th.</summary>
    public static PcShape Outer(PatternCoasterCupRef r, CupTheta th) => r.Kind switch
    {
        "disc" => PcShape.Circle((th.X, th.Y), th.R),
        "rrect" => PcShape.RRect((th.X, th.Y), th.Hw, th.Hh, Math.Min(th.Rc, Math.Min(th.Hw, th.Hh)), th.Rot * Rad),
        _ => PcShape.Circle((th.X, th.Y), th.R1),
    };

    /// <summary>Cup slabs at pose th; Z0/Z1 are heights above the foot plane.</summary>
    public static IEnumerable<PatternCoasterCupSlab> Slabs(PatternCoasterCupRef r, CupTheta th)
    {
        var outer = Outer(r, th);
        if (r.Kind is "disc" or "rrect")
        {
            yield return new PatternCoasterCupSlab(r.Kind, P("cs." + r.Kind), outer, 0, r.Hr, true, false, true, false);
            yield break;
        }
        if (r.Cav == "unk")
        {
            yield return new PatternCoasterCupSlab("env", P("cs.env"), outer, 0, r.Hr, true, false, false, false);
            yield break;
        }
        double d = Math.Max(0, th.D);
        bool flat = d <= Eps;
        yield return new PatternCoasterCupSlab("foot", P("cs.foot"), PcShape.Ann((th.X, th.Y), th.R0, th.R1), 0, d, true, false, true, flat);
        yield return new PatternCoasterCupSlab("cav", P(flat ? "cs.cav0" : "cs.cav"), outer, d, r.Hr, flat, !flat, true, false);
    }

    /// <summary>Every cup slab paired with every coaster layer, nominal at pose th, lowered onto
    /// the seat T + Dz and lifted by dl.</summary>
    public static List<PatternCoasterPair> Pairs(PatternCoasterModel g, PatternCoasterCupRef r, CupTheta th, double dl)
    {
        ArgumentNullException.ThrowIfNull(g);
        var zf = g.Body!.T + r.Dz + dl;
        var res = new List<PatternCoasterPair>();
        foreach (var cs in Slabs(r, th))
        {
            double a0 = zf + cs.Z0, a1 = zf + cs.Z1;
            for (int j = 0; j < g.Slabs.Count; j++)
            {
                var sl = g.Slabs[j];
                double gz = Math.Max(sl.Z0 - a1, a0 - sl.Z1);
                double sxy = cs.Empty ? double.PositiveInfinity : PatternCoasterRegion.RxSep(cs.A, sl.Rx);
                double c = Math.Max(sxy, gz);
                string ty = cs.Empty ? "none" : c > Eps ? "clear" : c < -Eps ? "hit"
                    : Math.Abs(gz) <= Eps && sxy < -Eps ? (a0 >= sl.Z1 - Eps ? "face" : "faceUnder")
                    : Math.Abs(sxy) <= Eps && gz < -Eps ? "side" : "edge";
                res.Add(new PatternCoasterPair { Cs = cs, Sl = sl, J = j, A0 = a0, A1 = a1, Sxy = sxy, Gz = gz, C = c, Ty = ty });
            }
        }
        return res;
    }

    /// <summary>Vertical gap of the pair at lift x: its least and greatest value over the declared
    /// cavity depth range (the only parameter that moves the cup slabs vertically).</summary>
    public static (double, double) GzRange(PatternCoasterModel g, PatternCoasterCupRef r, PatternCoasterPair pr, double x)
    {
        var (lo, hi, _) = GzSpan(g, r, pr, x);
        return (lo, hi);
    }

    static double Gz(PatternCoasterModel g, PatternCoasterCupRef r, PatternCoasterPair pr, double x, double d)
    {
        double zf = g.Body!.T + r.Dz + x;
        double z0 = pr.Cs.Id == "cav" ? d : pr.Cs.Z0, z1 = pr.Cs.Id == "foot" ? d : pr.Cs.Z1;
        return Math.Max(pr.Sl.Z0 - (zf + z1), zf + z0 - pr.Sl.Z1);
    }

    static (double Lo, double Hi, double? DAt) GzSpan(PatternCoasterModel g, PatternCoasterCupRef r, PatternCoasterPair pr, double x)
    {
        int i = r.Index("d");
        if (i < 0 || pr.Cs.Id is not ("foot" or "cav"))
        {
            double v = Gz(g, r, pr, x, r.Th0.D);
            return (v, v, null);
        }
        var dm = r.Dims[i];
        // Gz is monotone in d (the foot grows down to its top, the cavity ceiling rises), so its
        // least and greatest values are at the ends of the depth range.
        var cand = new List<double> { Math.Max(0, dm.Lo), dm.Hi };
        var vals = cand.Select(d => (d, v: Gz(g, r, pr, x, d))).ToList();
        var mn = vals.MinBy(t => t.v);
        return (mn.v, vals.Max(t => t.v), mn.d);
    }

    /// <summary>Plan separation of the pair's cup slab from its layer at parameters xs.</summary>
    static double Sxy(PatternCoasterCupRef r, PatternCoasterPair pr, double[] xs)
    {
        var th = r.Theta(xs);
        var cs = Slabs(r, th).First(s => s.Id == pr.Cs.Id);
        return PatternCoasterRegion.RxSep(cs.A, pr.Sl.Rx);
    }

    /// <summary>The error box with the cavity depth pinned (it does not move the plan outline).</summary>
    static PcDim[] PlanDims(PatternCoasterCupRef r) =>
        r.Dims.Select((d, i) => d.K == "d" ? d with { Lo = r.X0[i], Hi = r.X0[i] } : d).ToArray();

    /// <summary>Material contact at lift dl: classes every pair over the error box. ranges caches
    /// the plan-separation brackets by pair key (they do not depend on the lift).</summary>
    public static PatternCoasterMaterial Material(PatternCoasterModel g, PatternCoasterCupRef r, double dl,
        Dictionary<string, PcRange> ranges, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(ranges);
        var pairs = Pairs(g, r, r.Th0, dl);
        var plan = PlanDims(r);
        foreach (var pr in pairs)
        {
            token.ThrowIfCancellationRequested();
            if (pr.Cs.Empty) continue;
            if (!ranges.TryGetValue(pr.Key, out var s))
            {
                s = PatternCoasterRegion.CertRange(x => Sxy(r, pr, x), plan, 600, 1e-9, true, token);
                ranges[pr.Key] = s;
            }
            var (gLo, gHi, dAt) = GzSpan(g, r, pr, dl);
            pr.Smin = s.MinLB; pr.Smax = s.MaxUB; pr.Gmin = gLo; pr.Gmax = gHi;
            // Plan and vertical parts depend on disjoint parameters, so the clearance bracket is
            // the maximum of the two brackets, bound by bound.
            var c = new PcRange(Math.Max(s.MinLB, gLo), Math.Max(s.MinUB, gLo), Math.Max(s.MaxLB, gHi), Math.Max(s.MaxUB, gHi),
                s.WMin, s.WMax, s.N, s.Exact, s.Conv);
            pr.Cmin = c.MinLB; pr.Cmax = c.MaxUB;
            pr.DAtMin = gLo >= s.MinUB ? dAt : null;
            pr.Cls = PatternCoasterRegion.RangeClass(c);
        }
        var cert = pairs.Where(p => p.Cert && !p.Empty).ToList();
        var poss = cert.Where(p => p.Cls == "contact").ToList();
        var touch = cert.Where(p => p.Cls == "touch").ToList();
        string J(IEnumerable<string> xs) => string.Join(PatternCoasterParameterResolver.ClauseSeparator, xs);
        var hit = cert.Where(p => p.Cls == "hit").ToList();
        if (hit.Count > 0)
            return new PatternCoasterMaterial("hit", P("mat.hit", J(hit.Select(p => PairName(g, p)))), pairs, poss, touch);
        var open = cert.Where(p => p.Cls is "mixed" or "undecided").ToList();
        if (open.Count > 0)
        {
            // Joint check: when every allowed combination makes at least one of the open pairs
            // penetrate, the cup hits even though no single pair does everywhere.
            if (open.Count > 1)
            {
                int di = r.Index("d");
                double F(double[] x) => open.Min(p => Math.Max(Sxy(r, p, x),
                    Gz(g, r, p, dl, di < 0 ? r.Th0.D : x[di])));
                var jr = PatternCoasterRegion.CertRange(F, r.Dims, 900, 1e-9, true, token);
                if (jr.MaxUB < -1e-7)
                    return new PatternCoasterMaterial("hit", P("mat.joint", J(open.Select(p => PairPoss(g, p)))), pairs, poss, touch);
            }
            var why = P("mat.unk", J(open.Select(p => PairPoss(g, p))));
            if (open.FirstOrDefault(p => p.DAtMin is not null) is { } pd)
                why = P("mat.unkD", why, PatternCoasterParameterResolver.R(pd.DAtMin!.Value, 3));
            return new PatternCoasterMaterial("unk", why, pairs, poss, touch);
        }
        var env = pairs.Where(p => !p.Cert && p.Cls is "hit" or "mixed" or "undecided").ToList();
        if (env.Count > 0)
            return new PatternCoasterMaterial("unk", P("mat.env", J(env.Select(p => P("mat.envItem", p.Sl.Name)))), pairs, poss, touch);
        return new PatternCoasterMaterial("nohit", "", pairs, poss, touch);
    }

    /// <summary>Placement target: the cup outline must stay inside the inner region I of a groove
    /// coaster, otherwise inside the outline F.</summary>
    public static PatternCoasterTarget Target(PatternCoasterModel g, PatternCoasterCupRef r, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(g);
        var b = g.Body!;
        bool inner = b.Section == "groove" && b.Is is not null;
        var y = inner ? b.Is! : b.Fs;
        double V(double[] x) => PatternCoasterRegion.Cl(Outer(r, r.Theta(x)), y);
        var v0 = V(r.X0);
        var rg = PatternCoasterRegion.CertRange(V, PlanDims(r), 900, 1e-9, false, token);
        var st = PatternCoasterRegion.RangeClass(rg) switch
        {
            "clear" => "in",
            "hit" => "out",
            "touch" or "contact" => "zero",
            _ => "unk",
        };
        return new PatternCoasterTarget(P(inner ? "tgt.inner" : "tgt.outer"), rg, inner ? "inner" : "outer", st, v0);
    }

    /// <summary>True when the pair's layer top lies below the seat T: the foot rests on an
    /// engraved floor.</summary>
    public static bool FloorOf(PatternCoasterModel g, PatternCoasterPair p) => p.Sl.Z1 < g.Body!.T - Eps;

    /// <summary>Name of the nominal relation of the pair.</summary>
    public static string PairName(PatternCoasterModel g, PatternCoasterPair p)
    {
        ArgumentNullException.ThrowIfNull(g);
        ArgumentNullException.ThrowIfNull(p);
        var cs = p.Cs.Name;
        string R3(double v) => PatternCoasterParameterResolver.R(v, 3);
        switch (p.Ty)
        {
            case "none": return P("pair.none", cs, p.Sl.Name);
            case "face":
                if (p.Cs.Cav) return P("pair.cav", p.Sl.Name);
                var face = p.Cs.Id == "foot" ? P("cs.footFace") : cs;
                if (FloorOf(g, p)) return P("pair.floor", face, R3(p.Sl.Z1));
                if (Math.Abs(p.Sl.Z1 - g.Body!.T) <= Eps) return P("pair.seat", face);
                return P("pair.press", face, p.Sl.Tag.StartsWith("rim", StringComparison.Ordinal)
                    ? P("at.rim") : P("at.topZ", p.Sl.Name, R3(p.Sl.Z1)));
            case "faceUnder": return P("pair.press", p.Sl.Name, P("at.top", cs));
            case "side": return P("pair.side", cs, p.Sl.Name);
            case "edge": return P("pair.edge", cs, p.Sl.Name);
            case "hit": return P(p.Cert ? "pair.hit" : "pair.hitEnv", cs, p.Sl.Name);
            default: return P("pair.clear", cs, p.Sl.Name);
        }
    }

    /// <summary>Name of what may happen to the pair over the error box.</summary>
    public static string PairPoss(PatternCoasterModel g, PatternCoasterPair p) => p.Cls switch
    {
        "contact" => P("poss.contact", p.Cs.Name, p.Sl.Name),
        "touch" => P("poss.touch", p.Cs.Name, p.Sl.Name),
        "mixed" or "undecided" => P("poss.mixed", p.Cs.Name, p.Sl.Name),
        _ => PairName(g, p),
    };
}
