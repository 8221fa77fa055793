/*
 * Turns one validation issue of the bag clip model into up to three checked parameter edits, and
 * sweeps the clip's motion path for collisions. Fixes takes the fix generator from the model
 * context at the issue's index. Candidates turns that generator into rounded numeric edits. Verify
 * re-evaluates each edited parameter set and keeps only edits that clear the issue without
 * bringing in a new error code. PathCheck steps through 101 poses and hands each to a
 * style-specific check, gathering hits, uncertain contacts, pressed layers, the closest near miss
 * and a state for each pose.
 */
using System.Globalization;

namespace TorviNia.Core.Templates;

public static partial class BagClipParameterResolver
{
    /// <summary>
    /// Returns a new dictionary holding only the three ev.* entries; both text entries are derived
    /// from the same values.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> EvidenceLink(IReadOnlyDictionary<string, TemplateParameterValue> values) => new(StringComparer.Ordinal)
    {
        ["ev.st"] = new TemplateEnumValue("rec"),
        ["ev.sig"] = new TemplateTextValue(EvidenceSignature(values)),
        ["ev.geo"] = new TemplateTextValue(EvidenceSnapshot(values))
    };

    /// <summary>
    /// Sets only ev.st, so the signature and snapshot keys are absent from the result.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> EvidenceUnlink() => new(StringComparer.Ordinal)
    {
        ["ev.st"] = new TemplateEnumValue("none")
    };

    /// <summary>
    /// Up and Down round to a step of 1/s: s = 10 gives tenths, 100 gives hundredths and 1 gives
    /// whole units. Eps keeps float noise from pushing a value a full step. Example: Up(3.21) =
    /// ceiling(32.1 - Eps) / 10 = 3.3, while a scaled value a hair above 32 stays at 3.2.
    /// </summary>
    private static double Up(double v, double s = 10) => Math.Ceiling(v * s - Eps) / s;
    /// <summary>
    /// Down(2.99) = floor(29.9 + Eps) / 10 = 2.9; Down(7.7, 1) = 7.
    /// </summary>
    private static double Down(double v, double s = 10) => Math.Floor(v * s + Eps) / s;

    public static IReadOnlyList<BagClipFix> Fixes(IReadOnlyDictionary<string, TemplateParameterValue> values, BagClipModel model, int index, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        // Issues and Contexts are read by the same index. An index past either list, or a context
        // with no fix generator, yields no fixes rather than an exception.
        if (index < 0 || index >= model.Issues.Count || index >= model.Contexts.Count || model.Contexts[index].FixGen is not { } gen)
        {
            return Array.Empty<BagClipFix>();
        }

        var issue = model.Issues[index];
        // Candidates only proposes edits; nothing is returned until Verify has re-run the model on
        // each one.
        var raw = Candidates(values, model, gen, issue.ParameterId);
        return Verify(values, model, issue, model.Contexts[index].PathKey, raw, token);
    }

    private static List<(string Phrase, object[] Args, Dictionary<string, TemplateParameterValue> Edits)> Candidates(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        BagClipModel m,
        string gen,
        string field)
    {
        var c = new List<(string Phrase, object[] Args, Dictionary<string, TemplateParameterValue> Edits)>();
        // Each candidate is a message key, its arguments and its numeric edits. A candidate
        // touching any measured key is dropped whole, so measured inputs are never proposed for
        // change.
        void Add(string phrase, object[] args, params (string Id, double V)[] edits)
        {
            if (edits.Any(x => MeasuredKeys.Contains(x.Id)))
            {
                return;
            }
            var eds = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
            foreach (var x in edits)
            {
                eds[x.Id] = new TemplateNumberValue(x.V);
            }
            c.Add((phrase, args, eds));
        }
        var bag = m.Bag;
        // The generator name picks the rule. An unknown name, or a case whose precondition fails,
        // adds nothing and yields an empty list.
        switch (gen)
        {
            case "coverShort":
                if (!bag.Use) break;
                // Two widths are offered: W + 4 rounded up to a whole unit, and W itself rounded
                // up. Example: W = 37.2 gives 42 and 38.
                Add("Fix.C-BGC-W", [R(Math.Ceiling(bag.W + 4), 2)], ("e.W", Math.Ceiling(bag.W + 4)));
                Add("Fix.C-BGC-W.2", [R(Up(bag.W, 1), 2)], ("e.W", Up(bag.W, 1)));
                break;
            case "hfreeShort":
                if (m.Hfree is not { } hf) break;
                // hw is the neutral free length less 2, rounded down to whole units (9.7 gives 7),
                // and below 4 no candidate is made. Style S03 sets e.W to hw. Style S02 sets b.bw
                // and only ever lowers l.ry, so it stays at or below hw - l.rw / 2 - 1 in tenths.
                var hw = Down(hf.neutral - 2, 1);
                if (hw >= 4 && m.Style == "S03") Add("Fix.C-BGC-HFREE-SHORT", [R(hw, 2)], ("e.W", hw));
                if (hw >= 4 && m.Style == "S02") Add("Fix.C-BGC-HFREE-SHORT.2", [R(hw, 2)], ("b.bw", hw), ("l.ry", Math.Min(N(values, "l.ry"), Down(hw - N(values, "l.rw") / 2 - 1))));
                break;
            case "wrapBlock":
            case "rodBig":
                if (!double.IsFinite(m.D)) break;
                // With the bag in use, the clearance comes from the wrap span, or D when no wrap
                // is known. Without the bag, su is just 0.3. Example: D = 8 and span 9.12 give su
                // = Up(1.42, 100) = 1.42, reported with D + su = 9.42.
                var loose = bag.Use ? m.Wrap?.Span ?? m.D : m.D;
                var su = Up(loose - m.D + 0.3, 100);
                Add(bag.Use ? "Fix.C-BGC-WRAP-BLOCK" : "Fix.C-BGC-WRAP-BLOCK.2", [R(su, 2), R(m.D + su, 2)], ("s.k", su));
                break;
            case "slitTight":
                if (!bag.Use) break;
                // Two bag thicknesses plus 0.2, rounded up to tenths: T = 0.25 gives 0.7.
                var slTight = Up(2 * bag.T + 0.2);
                Add("Fix.C-BGC-SLIT-TIGHT", [R(slTight, 1)], ("s.ws", slTight));
                break;
            case "slitWide":
                // Slit width becomes r.d minus 1.2, rounded down to tenths.
                var slWd = Down(N(values, "r.d") - 1 - 0.2);
                Add("Fix.C-BGC-SET", [Label("s.ws"), R(slWd, 1)], ("s.ws", slWd));
                break;
            case "shoulderSmall":
                // The shoulder must clear r.d plus s.k plus 2.0, rounded up to a whole unit.
                var rdw = Up(N(values, "r.d") + N(values, "s.k") + 1.6 + 0.4, 1);
                Add("Fix.C-BGC-SET", [Label("r.ds"), R(rdw, 2)], ("r.ds", rdw));
                break;
            case "sleeveThin":
                Add("Fix.C-BGC-SET", [Label("s.t"), R(1.2, 2)], ("s.t", 1.2));
                break;
            case "wallThin":
                Add("Fix.C-BGC-SET", [Label(field), R(1.2, 2)], (field, 1.2));
                break;
            case "flangeSmall":
                // Flange width covers r.d, s.k, two sleeve thicknesses and 2, rounded up to whole
                // units.
                var fwd = Up(N(values, "r.d") + N(values, "s.k") + 2 * N(values, "s.t") + 2, 1);
                Add("Fix.C-BGC-SET", [Label("s.fw"), R(fwd, 2)], ("s.fw", fwd));
                break;
            case "edgeR":
                // Each radius field is capped at half its governing thickness, rounded down to
                // hundredths; for r.hr that is half the smaller of r.hw and r.hh. Any other field
                // gets no candidate.
                var ra = field switch
                {
                    "s.r" => N(values, "s.t") / 2,
                    "r.hr" => Math.Min(N(values, "r.hw"), N(values, "r.hh")) / 2,
                    "l.r" => N(values, "l.ta") / 2,
                    "b.rb" => N(values, "b.tb") / 2,
                    _ => (double?)null
                };
                if (ra is not { } rv) break;
                var rd = Down(rv, 100);
                Add("Fix.C-BGC-SET", [Label(field), R(rd, 2)], (field, rd));
                break;
            case "guideTight":
                Add("Fix.C-BGC-GUIDE-TIGHT", [], ("l.cg", 0.3));
                break;
            case "clampRigid":
                // Setting l.h to 0 is always offered; the bag-thickness value is offered only when
                // the bag is in use.
                Add("Fix.C-BGC-CLAMP-RIGID.2", [], ("l.h", 0));
                if (!bag.Use) break;
                Add("Fix.C-BGC-CLAMP-RIGID", [R(bag.T, 3)], ("l.h", bag.T));
                break;
            case "detent":
                Add("Fix.C-BGC-DETENT.2", [], ("l.hb", 0));
                // l.hb goes to 0, or to half of l.cg in hundredths. If l.cg is 0, both edits match
                // and Verify keeps only the first.
                Add("Fix.C-BGC-DETENT", [R(Down(N(values, "l.cg") / 2, 100), 2)], ("l.hb", Down(N(values, "l.cg") / 2, 100)));
                break;
            case "openShort":
                var open = m.Open;
                // Without an opening point no candidate is made. open is non-null past this check,
                // since a null open gives a null At.
                if (open?.At is not { } oat) break;
                var oGo = Up(open.Need + 0.05);
                Add("Fix.C-BGC-OPEN-SHORT.2", [R(oGo, 1)], ("e.go", oGo));
                // The shortfall Need - e.go is scaled by how far the point lies from the loop
                // center toward the jaw end. Example: Need 1.0, e.go 0.6 and a point halfway give
                // wdx 0.2, so e.g0 0.5 becomes Up(0.71, 100) = 0.71.
                var wdx = Math.Max(0, open.Need - N(values, "e.go")) * (oat.X - m.LoopCenter) / (m.JawEnd - m.LoopCenter);
                var g0x = Up(N(values, "e.g0") + wdx + 0.01, 100);
                Add("Fix.C-BGC-OPEN-SHORT", [R(g0x, 2), EndName(oat.End), R(wdx, 3)], ("e.g0", g0x));
                // A third choice sets e.g0 just under the bag thickness, rounded up to hundredths.
                var g0f = Up(bag.T - 0.05, 100);
                Add("Fix.C-BGC-OPEN-SHORT.3", [R(g0f, 2)], ("e.g0", g0f));
                break;
            case "loopSmall":
                // Loop diameter is twice the sum of half e.g0, half e.toe, e.ta, e.rr and e.tl,
                // plus 4, rounded up to whole units.
                var lp = Up(2 * (N(values, "e.g0") / 2 + N(values, "e.toe") / 2 + N(values, "e.ta") + N(values, "e.rr") + N(values, "e.tl")) + 4, 1);
                Add("Fix.C-BGC-SET", [Label("e.Dl"), R(lp, 2)], ("e.Dl", lp));
                break;
        }

        c.RemoveAll(x => x.Edits.Keys.Any(MeasuredKeys.Contains));
        return c;
    }

    private static List<BagClipFix> Verify(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        BagClipModel before,
        TemplateValidationIssue issue,
        string? pathKey,
        List<(string Phrase, object[] Args, Dictionary<string, TemplateParameterValue> Edits)> cands,
        CancellationToken token)
    {
        // Only issue codes are compared, so a further instance of a code that was already present
        // does not count as new.
        var errorsBefore = before.Issues.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        var warnsBefore = before.Notes.Where(n => n.Level == "warn").Select(n => n.Code).ToHashSet(StringComparer.Ordinal);
        var ok = new List<(BagClipFix Fix, int I)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < cands.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            var (phrase, args, edits) = cands[i];
            // The key lists the edits sorted by id with round-trip formatting, so candidates with
            // identical edits are evaluated once and the earliest is kept. The cast holds because
            // Add builds only number values.
            var key = string.Join(';', edits.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + ((TemplateNumberValue)p.Value).Value.ToString("R", CultureInfo.InvariantCulture)));
            if (!seen.Add(key)) continue;
            // Edits go onto a copy of all values, and derived parameters are resynced before
            // evaluation, leaving the caller's values untouched.
            var eds = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            foreach (var (id, nv) in edits) eds[id] = nv;
            eds = SyncDerived(eds);
            var after = EvaluateCached(eds, token);
            // Fixed means no issue with the same code and parameter remains. With a path key, only
            // issues whose context at the same index carries that key count.
            var fixed_ = !after.Issues.Where((x, j) => x.Code == issue.Code && x.ParameterId == issue.ParameterId && (pathKey == null || (j < after.Contexts.Count && after.Contexts[j].PathKey == pathKey))).Any();
            var newErr = after.Issues.Where(x => !errorsBefore.Contains(x.Code)).ToArray();
            // A candidate that leaves the issue in place or brings in any new error code is
            // dropped; new warning codes are only attached to the fix.
            if (!fixed_ || newErr.Length != 0) continue;
            var warns = after.Notes.Where(n => n.Level == "warn" && !warnsBefore.Contains(n.Code)).Select(n => n.Code).Distinct().ToArray();
            var humanPhrase = Phrase(phrase, args);
            ok.Add((new BagClipFix(issue.Code, issue.ParameterId, phrase, args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture) ?? "").ToList(), humanPhrase, edits, after.Issues.Count, warns), i));
        }

        // Fixes that clear every issue come first, then by candidate order, and at most three are
        // returned.
        return ok.OrderBy(x => x.Fix.RemainingCount > 0 ? 1 : 0).ThenBy(x => x.I).Take(3).Select(x => x.Fix).ToList();
    }

    public static BagClipPath PathCheck(BagClipModel m, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(m);
        var bag = m.Bag;
        var style = m.Style;
        var hits = new List<BagClipPathHit>();
        var hk = new HashSet<string>(StringComparer.Ordinal);
        var maybes = new List<BagClipPathMaybe>();
        var mk = new HashSet<string>(StringComparer.Ordinal);
        var press = new List<BagClipPathPress>();
        var pk = new HashSet<string>(StringComparer.Ordinal);
        BagClipPathClose? close = null;
        // Poses are sampled at t = 0..100, and states gets one entry per pose: ok, maybe or hit.
        var states = new List<string>(101);
        var st = "ok";
        for (var t = 0; t < 101; t++)
        {
            token.ThrowIfCancellationRequested();
            var ps = m.PathPose(t);
            // The state and pressStart are reset for each pose, and the local functions below
            // capture them, so they act on the current pose.
            st = "ok";
            var pressStart = press.Count;
            void Rxy(string id, int step, string msg, bool hardB, string part, string param, string? fGen)
            {
                // The first hard hit in a pose discards press records gathered earlier in that
                // pose, so press lists only what follows the hard hit. A pose already marked hit
                // keeps its state.
                if (hardB && st != "hit")
                {
                    st = "hit";
                    press.RemoveRange(pressStart, press.Count - pressStart);
                    pk.Clear();
                }
                // Hits are recorded once per id and step. A soft hit (hardB false) is recorded
                // without changing the pose state.
                var k = id + "|" + step;
                if (!hk.Add(k)) return;
                hits.Add(new BagClipPathHit(id, step, ps.Phase, msg, hardB, part, param, fGen!));
                pk.Add("h" + k);
            }
            void Rxz(string id, int step, string msg, string field, string part)
            {
                // A maybe raises only ok to maybe and never lowers a hit; like hits, it is
                // recorded once per id and step.
                if (st == "ok") st = "maybe";
                var k = id + "|" + step;
                if (!mk.Add(k)) return;
                maybes.Add(new BagClipPathMaybe(id, step, ps.Phase, msg, field, part));
                pk.Add("m" + k);
            }
            void Rya(string id, int step, double depth, string? kind)
            {
                // A bag layer pressed by the clamp: recorded once per id and step.
                if (pk.Add("p" + id + "|" + step)) press.Add(new BagClipPathPress(id, step, depth, kind ?? id));
            }
            void Ryb(int step, double gap, string what, string? field)
            {
                // The closest pass under 0.1 is kept; N-BGC-PATH-CLOSE reports it when nothing hits.
                if (gap < 0.1 && (close is null || gap < close.Gap)) close = new BagClipPathClose(step, ps.Phase, gap, what, field ?? "");
            }
            // Ryc names a bag feature at thickness t through FeatureName; OpenAt pairs an x with
            // the opening there at the pose's A.
            string Ryc(string kind, double? t) => FeatureName(new BagClipFeature(0, 0, t, kind), bag);
            (double, double) OpenAt(double x) => (x, m.GAt(x, ps.A));
            // Only S01 with a radius table, S02 and S03 are checked; any other style leaves every
            // pose ok.
            if (style == "S01" && m.Radii is { } rp)
            {
                PathRod(m, rp, ps, t, Rxy, Rxz, Ryb, Ryc);
            }
            else if (style == "S02")
            {
                PathSlide(m, ps, t, Rxy, Rxz, Rya, Ryb);
            }
            else if (style == "S03")
            {
                if (bag.Use && m.BagSpan is { } spanD && m.Open is { } bgo)
                {
                    var te = ps.Yc + m.JawWidth;
                    var span = (Zs: spanD.x0, Z: spanD.x1);
                    // te, which is Yc plus the jaw width, must be positive, and t must lie in
                    // 21..50 or 75..89 for the opening to be checked.
                    if (te > 0 && ((t > 20 && t <= 50) || (t >= 75 && t < 90)))
                    {
                        foreach (var f in bgo.Features)
                        {
                            // A zip feature is skipped until te passes its Y0.
                            if (f.Kind == "zip" && bag.Zip is { } z && te <= z.Y0)
                            {
                                continue;
                            }
                            var reg = FeatureName(f, bag);
                            // A feature of unknown thickness can't be measured, so it is reported
                            // as a maybe; band features are reported under the id open.
                            if (f.T is not { } ft)
                            {
                                Rxz(f.Kind == "band" ? "open" : f.Kind, t, Phrase("path.jawOver", [reg]), reg, f.Kind == "zip" ? "edge.zT" : "edge.sT");
                                continue;
                            }
                            if (f.X1 <= f.X0 - Eps)
                            {
                                continue;
                            }
                            // The opening is taken at both feature ends, and the end with the
                            // smaller margin over ft is kept. A margin of -0.005 or more goes to
                            // the near-miss check instead of a hit.
                            var (left, opening) = new[] { f.X0, f.X1 }.Select(OpenAt).OrderBy(e => e.Item2 - ft).ToArray()[0];
                            var gap = opening - ft;
                            if (gap < -0.005)
                            {
                                // An end is labeled near or far when it matches a span end within
                                // 1e-6, otherwise mid.
                                var near = Math.Abs(left - span.Zs) < 1e-6 ? "near" : Math.Abs(left - span.Z) < 1e-6 ? "far" : "mid";
                                Rxy(f.Kind == "band" ? "open" : f.Kind, t, Phrase("path.openHit", [reg, R(ft, 3), EndName(near), R(left, 1), R(opening, 3)]), false, $"body:body|bag:{f.Kind}", "e.go", f.Kind == "band" ? "openShort" : null);
                            }
                            else
                            {
                                Ryb(t, gap, Phrase("path.nearJaw", [reg]), "e.go");
                            }
                        }
                    }
                }
            }
            states.Add(st);
        }
        return new BagClipPath(101, hits, maybes, press, close, states);
    }

    private static void PathRod(BagClipModel m, BagClipRadiusTable rp, BagClipPathPose ps, int t,
        Action<string, int, string, bool, string, string, string?> hit,
        Action<string, int, string, string, string> maybe,
        Action<int, double, string, string> near,
        Func<string, double?, string> feature)
    {
        var bag = m.Bag;
        var xs = ps.Dx;
        // xs is the sleeve start at this pose; only x where both sleeve and rod exist are checked.
        var trimL = xs + m.SleeveLength;
        var loIn = Math.Max(xs, rp.RodMin);
        var hiIn = Math.Min(trimL, rp.RodMax);
        if (!(hiIn > loIn))
        {
            return;
        }
        var seen = new HashSet<double>();
        var xsList = new List<double>();
        // Grid points every 0.25 are rounded to 4 decimals, so accumulated drift doesn't create
        // near-duplicates.
        for (var x = loIn; x <= hiIn + Eps; x += 0.25)
        {
            Add(Math.Round(x, 4));
        }
        // Points 1e-6 either side of each cut, bore edge, span end and zone edge are added, so
        // each step change is checked on both sides. The list is not sorted.
        var list = new List<double>(rp.Cuts);
        list.AddRange(rp.Bores.SelectMany(b => new[] { xs + b.X0, xs + b.X1 }));
        if (m.BagSpan is { } span)
        {
            list.Add(span.x0);
            list.Add(span.x1);
            if (bag.Use)
            {
                list.AddRange(bag.Zones.SelectMany(z => new[] { span.x0 + z.U0, span.x0 + z.U1 }));
            }
        }
        foreach (var y in list)
        {
            foreach (var d in new[] { y - 1e-6, y + 1e-6 })
            {
                if (d >= loIn && d <= hiIn)
                {
                    Add(d);
                }
            }
        }
        void Add(double x)
        {
            if (seen.Add(x))
            {
                xsList.Add(x);
            }
        }
        foreach (var x in xsList)
        {
            var dGl = x - xs;
            // BoreAt takes a sleeve-local position. A non-finite bore radius means no bore at that
            // point, and it is skipped.
            var (dw, grp, _) = rp.BoreAt(dGl);
            if (!double.IsFinite(dw))
            {
                continue;
            }
            var (rW, sec) = rp.RodAt(x);
            if (rW > 0 && sec is not null)
            {
                // dw and rW are radii, so the gap is diametral: a bore of 4.1 over a rod of 4.0
                // gives 0.2, which Ryb ignores since it is not under 0.1. Rod hits are hard, and
                // only plain rod hits carry the rodBig generator.
                var gap = 2 * (dw - rW);
                var part = sec switch { "shoulder" => "shoulder", "handle" => "handle", _ => "rod" };
                if (gap < -0.005)
                {
                    hit(part, t, Phrase("path.rodHit", [PartName(sec), R(x, 2), PartName(grp), R(-gap, 3)]), true, $"sleeve:{grp}|rod:{sec}", part == "shoulder" ? "r.ds" : "s.k", part == "rod" ? "rodBig" : null);
                }
                else
                {
                    near(t, gap, Phrase("path.nearRod", [PartName(sec)]), "s.k");
                }
            }
            // The bag checks run only for a used bag in the wrap pose, and only for x inside the
            // bag span within Eps.
            if (!bag.Use || ps.Bag != "wrap" || m.BagSpan is not { } sp || x < sp.x0 - Eps || x > sp.x1 + Eps)
            {
                continue;
            }
            var (dB, zn, role) = bag.At(x - sp.x0);
            // The wrapped outer diameter is D plus two layers: D = 8 and dB = 0.3 give 8.6. A bore
            // of 2 × 4.25 = 8.5 then leaves -0.1, a soft hit that carries wrapBlock when the role
            // is band.
            var ctrOuter = m.D + 2 * dB;
            var gapOut = 2 * dw - ctrOuter;
            var rpn = role == "band" ? "bag" : role;
            if (gapOut < -0.005)
            {
                hit(rpn, t, rpn == "bag" ? Phrase("path.wrapHit.2", [R(ctrOuter, 3), PartName(grp), R(2 * dw, 3), R(x, 1)]) : Phrase("path.wrapHit", [feature(role, dB), R(dB, 3), R(ctrOuter, 3), PartName(grp), R(2 * dw, 3), R(x, 1)]), false, $"sleeve:{grp}|bag:{role}", rpn == "seal" ? "edge.sT" : "s.k", rpn == "bag" ? "wrapBlock" : null);
            }
            else
            {
                near(t, gapOut, Phrase("path.nearBag", []), "s.k");
            }
            if (zn is { } z)
            {
                maybe(z.Kind, t, Phrase("path.sleeveOver", [feature(z.Kind, null)]), feature(z.Kind, null), z.Kind == "seal" ? "edge.sT" : "bag.T");
            }
            // The slit must pass two bag layers; a shortfall beyond 0.005 is a soft hit.
            if (m.Slit - 2 * dB < -0.005)
            {
                hit(rpn == "bag" ? "slit" : "slit:" + rpn, t, rpn == "bag" ? Phrase("path.slitHit.2", [R(2 * dB, 3), R(m.Slit, 3), R(x, 1)]) : Phrase("path.slitHit", [feature(role, dB), R(2 * dB, 3), R(m.Slit, 3), R(x, 1)]), false, $"sleeve:{grp}|bag:{role}", "s.ws", rpn == "bag" ? "slitTight" : null);
            }
            if (bag.Zip is { } zp && m.ZipInWrap)
            {
                if (zp.T is not { } zpt)
                {
                    maybe("zip", t, Phrase("path.sleeveOver", [feature("zip", null)]), feature("zip", null), "edge.zT");
                }
                else
                {
                    // The zip's outer size adds the zip thickness to D and one bag layer.
                    var zipOut = m.D + dB + zpt;
                    if (2 * dw - zipOut < -0.005)
                    {
                        hit("zip", t, Phrase("path.zipHit", [R(zipOut, 3), R(2 * dw, 3), R(x, 1)]), false, $"sleeve:{grp}|bag:zip", "edge.zT", null);
                    }
                }
            }
        }
    }
}
