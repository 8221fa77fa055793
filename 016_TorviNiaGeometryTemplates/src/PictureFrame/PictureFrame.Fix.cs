/*
 * Builds up to four checked parameter edits that would clear one reported frame issue. For
 * collects candidates of (code, args, changes): some come from fixed formulas over the model's
 * dims or hardware references, and others come from Ten, which steps one parameter at a time and
 * re-evaluates until the issue is gone. For pm issues it also adds Suggest's changes and a
 * candidate that turns pm.use off. Validate then re-evaluates every candidate through the same
 * cached evaluator, drops duplicates and edits that keep the issue or add new error protos, and
 * sorts the rest.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PictureFrame;

public static partial class PictureFrameFixes
{
    /// <summary>
    /// Cap applied in Validate after sorting, so accepted candidates beyond the fourth are dropped.
    /// </summary>
    public const int Maximum = 4;

    private static TemplateNumberValue Num(double v) => new(v);

    public static IReadOnlyList<PictureFrameFix> For(
        IReadOnlyDictionary<string, TemplateParameterValue> values, PictureFrameModel model,
        PictureFrameIssue issue, PictureFrameDevice? device = null,
        IReadOnlyDictionary<string, string>? raw = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(issue);
        // Error protos the current model already has. Ten accepts a step that keeps any of these,
        // but rejects one that brings in an error with a different proto.
        HashSet<string> err0 = model.Errors.Select(x => x.Proto).ToHashSet(StringComparer.Ordinal);
        PictureFrameDims? d = model.Dims;
        PictureFrameReferences rf = model.References;
        var list = new List<(string Code, string[] Args, Dictionary<string, TemplateParameterValue> Changes)>();
        // When true, maskNone steps only k.a, and windowOut/windowNone offer k.a = 2. Otherwise
        // maskNone searches each of the four side keys separately.
        bool mask0 = PictureFrameParameterResolver.MaskSame(values);
        // Records a candidate. Its changes are keyed ordinally, so passing the same key twice in
        // one call would make ToDictionary throw.
        void Tem(string code, string[] args, params (string Key, TemplateParameterValue Value)[] changes)
            => list.Add((code, args, changes.ToDictionary(c => c.Key, c => c.Value, StringComparer.Ordinal)));
        // Shared evaluation with the caller's device, raw and token; it is also handed to
        // Validate, so searching and checking see identical results.
        PictureFrameModel Tel(
            IReadOnlyDictionary<string, TemplateParameterValue> v)
            => PictureFrameEvaluator.EvaluateCached(v, device, raw, token);
        // 沿 dir 逐步调 key 到刚好清掉，≤lim 步放弃
        void Ten(string key, int dir, int lim, double step, string? labelKey = null)
        {
            // An unknown key yields no candidate at all.
            if (!PictureFrameParameterResolver.Known(values, key))
            { return; }
            // The search starts from the current value, but the first trial is already one step
            // away, so the current value itself is never retested.
            double x = PictureFrameParameterResolver.N(values, key);
            (double lo, double hi) = PictureFrameTemplateDefinition.FieldRange(key);
            for (int i = 0; i < lim; i++)
            {
                token.ThrowIfCancellationRequested();
                // Rounding to 6 places stops repeated steps from drifting, so 3.0 plus three steps
                // of .05 is tried as exactly 3.15.
                x = Math.Round(x + (dir * step), 6);
                // Leaving the field range ends the search with no candidate; the 1e-9 slack lets a
                // rounded value sitting on a bound still be tried.
                if (x < lo - 1e-9
                    || x > hi + 1e-9)
                { return; }
                // Each trial changes only this one key against the original values, so earlier
                // searches in the same call do not accumulate.
                List<PictureFrameIssue> es = Tel(PictureFrameParameterResolver.Apply(
                    values, new Dictionary<string, TemplateParameterValue> { [key] = Num(x) })).Entries;
                List<PictureFrameIssue> e = es
                    .Where(x => x.Level == "error" || x.Proto == issue.Proto).ToList();
                // Accepted only when no entry of the target proto remains at any level and every
                // error present already existed before. Example: s.d 3.0, step .05, limit 200
                // tries 3.05 up to 13.0.
                if (!e.Any(x => x.Proto == issue.Proto)
                    && !e.Any(x => x.Level == "error" && !err0.Contains(x.Proto)))
                {
                    Tem("Fix.seek", [labelKey is null
                        ? PictureFrameParameterResolver.Label(key)
                        : PictureFrameParameterResolver.Phrase(labelKey),
                        PictureFrameParameterResolver.R(x, 3)],
                        (key, Num(x)));
                    // Stops at the first value that clears the issue, so the offered change is the
                    // smallest one in this direction.
                    return;
                }
            }
        }
        // Each case only adds candidates. A proto not listed here adds none, leaving just the pm
        // block below to contribute.
        switch (issue.Proto)
        {
            case "photoCorner" or "pmCorner":
                Tem("Fix.rc0", [], ("s.rc", Num(0)));
                if (d is not null)
                {
                    // The radius is at least .5 and rounded away from zero to 2 places: Rc 0.3
                    // gives 0.5, Rc 1.234 gives 1.23.
                    double rr = Math.Round(Math.Max(d.Rc, .5), 2, MidpointRounding.AwayFromZero);
                    Tem("Fix.relOn", [PictureFrameParameterResolver.R(rr, 2)],
                        ("s.rel", new TemplateBooleanValue(true)), ("s.rr", Num(rr)));
                    if (d.Rel)
                    { Tem("Fix.rr", [PictureFrameParameterResolver.R(d.Rc, 2)], ("s.rr", Num(d.Rc))); }
                }
                break;
            case "stackDeep" or "pmStack": Ten("s.d", 1, 200, .05); break;
            // Steps s.cy only when the issue names that field; otherwise it steps s.cx.
            case "photoFit": Ten(issue.Field == "s.cy" ? "s.cy" : "s.cx", 1, 100, .05); break;
            case "maskNone":
                if (mask0) { Ten("k.a", 1, 80, .5); }
                else { foreach (string k in new[] { "k.l", "k.r", "k.b", "k.t" }) { Ten(k, 1, 80, .5); } }
                break;
            case "outerR":
                if (d is not null)
                {
                    // Half the smaller outer side, for example Wo 120 and Ho 90 give 45.
                    double o = Math.Round(Math.Min(d.Wo, d.Ho) / 2, 3);
                    Tem("Fix.outerR", [PictureFrameParameterResolver.R(o, 3)], ("f.R", Num(o)));
                }
                break;
            case "windowOut" or "windowNone":
                if (mask0) { Tem("Fix.mask2", [], ("k.a", Num(2))); }
                break;
            case "windowR":
                if (d is not null)
                {
                    double rw = Math.Round(Math.Min(d.Win.W, d.Win.H) / 2, 3);
                    Tem("Fix.windowR", [PictureFrameParameterResolver.R(rw, 3)], ("f.rw", Num(rw)));
                }
                break;
            // Two independent searches, so each may contribute its own candidate.
            case "wallThin" or "wallBreak": Ten("f.e", 1, 40, 1); Ten("b.sh", -1, 30, .1); break;
            case "shoulderLow" or "shoulderNone": Ten("b.sh", 1, 60, .1); Ten("b.cl", -1, 20, .05); break;
            // The direction depends on the proto: rearClosed lowers b.en, rearLow raises it.
            case "rearLow" or "rearClosed": Ten("b.en", issue.Proto == "rearClosed" ? -1 : 1, 60, .5); break;
            case "tongueFit" or "tongueNone":
                Ten("kp.c", issue.Proto == "tongueFit" ? 1 : -1, 40, .05);
                if (issue.Proto == "tongueNone") { Ten("s.d", 1, 40, .05); }
                break;
            case "backLat": Ten("b.cl", 1, 40, .05); break;
            case "backAx": Ten("b.ca", 1, 40, .05); break;
            case "backTop": Ten("b.cv", 1, 40, .05); break;
            case "ribWide": Ten("b.gw", -1, 100, 1); break;
            case "ribLow": Ten("b.gy", 1, 100, 1); break;
            // Searching up and then down can yield two candidates for the same key.
            case "ribOff": Ten("b.gy", 1, 100, 1); Ten("b.gy", -1, 100, 1); break;
            case "fastThin" or "fastBreak": Ten("r.w", 1, 30, 1); Ten("r.d", 1, 30, .5); Ten("kp.nw", -1, 20, .1); break;
            case "nutTop": Ten("kp.nd", 1, 30, .5); break;
            case "holeShort": Ten("kp.hb", 1, 60, .5); break;
            case "hwShank":
                // Each hardware case adds its formula candidate only when the referenced value is
                // present. Example: sd 3 gives kp.hd 3.4.
                if (rf.Hw["sd"] is double sd6)
                {
                    double hd = Math.Round(sd6 + .4, 2);
                    Tem("Fix.holeSd", [PictureFrameParameterResolver.R(hd, 2)], ("kp.hd", Num(hd)));
                }
                break;
            case "hwHead":
                if (rf.Hw["hD"] is double hD)
                {
                    if (rf.Hw["sd"] is double sd)
                    {
                        // Midpoint between shank and head diameters, for example sd 3 and hD 5.5
                        // give 4.25.
                        double m = Math.Round((sd + hD) / 2, 2);
                        Tem("Fix.seek", [PictureFrameParameterResolver.Label("kp.hd"),
                            PictureFrameParameterResolver.R(m, 2)], ("kp.hd", Num(m)));
                    }
                }
                break;
            case "hwCb":
                if (rf.Hw["hD"] is double hD2)
                {
                    double cd = Math.Round(hD2 + .6, 2);
                    Tem("Fix.seek", [PictureFrameParameterResolver.Label("kp.cd"),
                        PictureFrameParameterResolver.R(cd, 2)], ("kp.cd", Num(cd)));
                }
                // Added even when no head diameter is known.
                Tem("Fix.cbOff", [], ("kp.cb", Num(0)));
                break;
            case "hwNutW" or "hwNutD":
                if (rf.Hw["nA"] is double nA1)
                {
                    double nw = Math.Round(nA1 + .3, 2);
                    Tem("Fix.seek", [PictureFrameParameterResolver.Label("kp.nw"),
                        PictureFrameParameterResolver.R(nw, 2)], ("kp.nw", Num(nw)));
                }
                break;
            case "hwNutRot":
                if (rf.Hw["nA"] is double nA && rf.Hw["nE"] is double nE)
                {
                    // Adds .3 clearance over nA, capped at nE - .2. For example, nA 5.5 and nE 5.9
                    // give min(5.8, 5.7) = 5.7.
                    double r = Math.Round(Math.Min(nA + .3, nE - .2), 2);
                    Tem("Fix.nutRot", [PictureFrameParameterResolver.R(r, 2)], ("kp.nw", Num(r)));
                }
                break;
            case "hwNutH":
                if (rf.Hw["nM"] is double nM)
                {
                    double nh = Math.Round(nM + .3, 2);
                    Tem("Fix.seek", [PictureFrameParameterResolver.Label("kp.nh"),
                        PictureFrameParameterResolver.R(nh, 2)], ("kp.nh", Num(nh)));
                }
                break;
            case "hwEngage": Ten("kp.nd", -1, 40, .5); Ten("kp.h", -1, 40, .1); break;
            case "hwBottom": Ten("kp.hb", 1, 80, .5); break;
            case "hwTool":
                if (rf.Hw["td"] is double td)
                {
                    // A missing hD counts as 0, so the clearance of .6 is then taken over the tool
                    // diameter alone.
                    double need = Math.Max(td, rf.Hw["hD"] ?? 0) + .6;
                    double cd = Math.Round(need, 2);
                    Tem("Fix.seek", [PictureFrameParameterResolver.Label("kp.cd"),
                        PictureFrameParameterResolver.R(cd, 2)], ("kp.cd", Num(cd)));
                }
                Tem("Fix.cbOff.2", [], ("kp.cb", Num(0)));
                break;
            case "keyThin" or "keyOut":
                if (d is not null)
                {
                    // Sets w.sx to twice the model's Xs, rounded to 2 places.
                    double cx = Math.Round(2 * d.Xs, 2);
                    Tem("Fix.keyCentre", [PictureFrameParameterResolver.R(cx, 2)], ("w.sx", Num(cx)));
                }
                Ten("w.y", -1, 40, 1); break;
            case "keyDeep": Ten("r.d", 1, 40, .5); Ten("w.hp", -1, 40, .1); break;
            case "keyPocketW": Ten("w.wp", 1, 40, .1); break;
            case "wEntry": Ten("w.De", 1, 60, .1); break;
            case "wRetain":
                if (rf.Ws["hD"] is double wh && rf.Ws["sd"] is double wsd)
                {
                    double wm = Math.Round((wh + wsd) / 2, 2);
                    Tem("Fix.slotW", [PictureFrameParameterResolver.R(wm, 2)], ("w.ws", Num(wm)));
                }
                break;
            case "wSpacing": Ten("w.ws", 1, 40, .1); break;
            case "wUnder": Ten("w.tl", -1, 30, .1); break;
            case "wPocket": Ten("w.hp", 1, 60, .1); break;
            case "wPocketW": Ten("w.wp", 1, 60, .1); break;
            case "wallHit": Ten("b.gd", -1, 60, .1); break;
            case "footLine":
                Tem("Fix.foot6", [], ("d.fw", Num(6)));
                Tem("Fix.footFull", [], ("d.foot", new TemplateEnumValue("full")));
                break;
            case "baseFloor": Ten("d.tb", 1, 40, .5); break;
            case "deskSlot": Ten("d.c", 1, 40, .05); break;
            case "deskEnd": Ten("d.ce", 1, 40, .05); break;
            case "pathHit":
                // The keys searched depend on which process reported the hit; any other Proc adds
                // nothing.
                if (issue.Proc is "photoIn" or "photoOut")
                {
                    Ten("s.d", 1, 60, .05);
                    if (d is not null && d.Rc > 0)
                    { Tem("Fix.rc0.2", [], ("s.rc", Num(0))); }
                }
                if (issue.Proc is "mountIn" or "mountOut") { Ten("d.c", 1, 40, .05); }
                break;
        }
        // The pattern is tested as a whole before the &&, so pm candidates appear only for these
        // four protos while pm.use is on.
        if (issue.Proto is "pmFit" or "pmCorner" or "pmStack" or "pmMaskNone"
            && PictureFrameParameterResolver.On(values, "pm.use"))
        {
            // Suggest evaluates on its own without raw; its result becomes a candidate only when
            // it proposes at least one change.
            PictureFrameSuggestion sg = Suggest(values, device, token);
            if (sg.Ok)
            { Tem("Fix.suggest", [], sg.Changes.Select(p => (p.Key, p.Value)).ToArray()); }
            Tem("Fix.unusePm", [], ("pm.use", new TemplateBooleanValue(false)));
        }
        // Every candidate, including those already found valid by Ten, is checked again here.
        return Validate(values, model, issue, list, Tel, token);
    }

    // 候选推演：签名去重 + 真消掉原错 + 没新错；按剩余错误再按生成顺序排
    private static List<PictureFrameFix> Validate(IReadOnlyDictionary<string, TemplateParameterValue> values,
        PictureFrameModel model, PictureFrameIssue issue,
        List<(string Code, string[] Args, Dictionary<string, TemplateParameterValue> Changes)> candidates,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, PictureFrameModel> eval, CancellationToken token)
    {
        // A candidate whose result has an error proto outside this set is rejected.
        HashSet<string> before = model.Errors.Select(i => i.Proto).ToHashSet(StringComparer.Ordinal);
        // New warnings do not reject a candidate; up to two are attached to the fix.
        HashSet<string> warnBefore = model.Entries.Where(n => n.Level == "warn").Select(n => n.Proto).ToHashSet(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal); var results = new List<(PictureFrameFix Fix, int Seq)>();
        for (int i = 0; i < candidates.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            (string code, string[] args, Dictionary<string, TemplateParameterValue> changes) = candidates[i];
            // Any non-finite number in the changes drops the candidate before it is evaluated.
            if (changes.Values.Any(v => v is TemplateNumberValue n && !double.IsFinite(n.Value)))
            { continue; }
            // The signature is built from the changes alone, sorted by key, so an identical edit
            // from a later code is skipped and the first code wins.
            string sig = string.Join(";", changes.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));
            if (!seen.Add(sig)) { continue; }
            PictureFrameModel m = eval(PictureFrameParameterResolver.Apply(values, changes));
            List<PictureFrameIssue> es = m.Errors.ToList();
            // The target counts as still present when the same proto appears at error or the
            // issue's level. For "range" the field must also match, and when the issue has a Proc
            // the Proc must match too.
            if (m.Entries.Any(x => (x.Level == "error" || x.Level == issue.Level) && x.Proto == issue.Proto && (x.Field == issue.Field || x.Proto != "range") && (issue.Proc is null || x.Proc == issue.Proc)))
            { continue; }
            if (es.Any(x => !before.Contains(x.Proto))) { continue; }
            PictureFrameIssue[] nws = m.Entries.Where(n => n.Level == "warn" && !warnBefore.Contains(n.Proto)).Take(2).ToArray();
            // RemainingCount is the number of errors left after applying the fix; a null Field
            // becomes "".
            results.Add((new PictureFrameFix(issue.Code, issue.Field ?? "", code, args,
                PictureFrameParameterResolver.Phrase(code, args), changes, es.Count,
                [.. nws.Select(n => n.Code)],
                [.. nws.Select(n => n.Head)]), i));
        }
        // Fixes that leave no errors come first, then generation order. For example, seq 0 with 1
        // remaining sorts after seq 2 with 0.
        return results.OrderBy(x => x.Fix.RemainingCount > 0 ? 1 : 0).ThenBy(x => x.Seq)
            .Select(x => x.Fix).Take(Maximum).ToList();
    }
}
