/*
 * Produces and checks candidate parameter corrections for one reported coaster issue, and plans a
 * switch between dimension modes. For evaluates the current values once, builds labelled candidate
 * change sets per issue proto, and uses the local Seek helper to step a single numeric field until
 * the evaluator reports no new error protos. Valid then applies each candidate over the current
 * values, evaluates again, and keeps only candidates that clear the issue without adding error
 * protos. It ranks fully clean results first and returns at most four. DimensionSwitch compares
 * the evaluations before and after a mode change and collects notes for the host.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PatternCoaster;

public static class PatternCoasterFixes
{
    /// <summary>
    /// Always passes null as the second input, so the evaluation uses only the parameter values and
    /// the optional SVG.
    /// </summary>
    private static PatternCoasterModel Eval(IReadOnlyDictionary<string, TemplateParameterValue> v, string? svg, PatternCoasterDevice? device, CancellationToken token) => PatternCoasterEvaluator.Evaluate(new PatternCoasterInputs(v, null, svg), device, token);
    /// <summary>
    /// Builds a one-entry ordinal map, the shape every single-field candidate uses.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> Num(string k, double v) => new(StringComparer.Ordinal) { [k] = new TemplateNumberValue(v) };
    /// <summary>
    /// Rounds midpoints away from zero, so Round(2.25, 1) gives 2.3 rather than the banker's 2.2.
    /// </summary>
    private static double Round(double v, int d) => Math.Round(v, d, MidpointRounding.AwayFromZero);

    /// <summary>自動修正（fixes.mjs fixFor）。**不写 UI 状态**，由宿主决定是否真应用。</summary>
    public static IReadOnlyList<PatternCoasterFix> For(IReadOnlyDictionary<string, TemplateParameterValue> v, PatternCoasterIssue issue, string? svg = null, PatternCoasterDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(v);
        ArgumentNullException.ThrowIfNull(issue);
        // Candidates are kept in insertion order, and Valid uses that order as the tie-break after
        // ranking.
        var cands = new List<(string label, Dictionary<string, TemplateParameterValue> set)>();
        // The baseline model is evaluated once and handed on to Valid, so the unchanged values are
        // not evaluated a second time.
        var model = Eval(v, svg, device, token);
        // Error protos already present before any change; a candidate is judged only on errors it
        // adds.
        var err0 = model.Issues.Where(x => x.Level == "error").Select(x => x.Proto).ToHashSet(StringComparer.Ordinal);
        var isBor = PatternCoasterParameterResolver.Position(v) == "border";
        var isGrv = PatternCoasterParameterResolver.Section(v) == "groove";
        var pat = PatternCoasterParameterResolver.PatternSource(v);

        double Get(string k) => PatternCoasterParameterResolver.N(v, k);

        void Add(string label, Dictionary<string, TemplateParameterValue> set) => cands.Add((label, set));

        // 寻找单参数修正
        double? Seek(string k, int dir, int lim, double step)
        {
            // A non-finite current value cannot be stepped, so no seek result is produced.
            var val = Get(k);
            if (!double.IsFinite(val)) return null;
            var (lo, hi) = PatternCoasterTemplateDefinition.FieldRange(k);
            for (var s = 0; s < lim; s++)
            {
                token.ThrowIfCancellationRequested();
                // Rounding to 6 places stops drift from repeated addition. From b.T = 2.0 with
                // step 0.1 the trial values are 2.1, 2.2, and so on, not 2.1000000000000001.
                val = Round(val + dir * step, 6);
                // Stepping past the field's range, with a 1e-9 tolerance, ends the search at once,
                // since further steps only move farther out.
                if (val < lo - 1e-9 || val > hi + 1e-9) return null;
                // ApplyLinked merges the trial value over the current values, so dependent fields
                // follow before the candidate evaluation scoped to this issue proto.
                var r = PatternCoasterEvaluator.EvaluateCorrectionCandidate(new PatternCoasterInputs(PatternCoasterParameterResolver.ApplyLinked(v, Num(k, val)), null, svg), issue.Proto, device, token);
                // A null result means this step could not be judged; the search moves on to the
                // next step.
                if (r is null) continue;
                // Accepts the first value that adds no new error proto. Whether the issue itself
                // is cleared is checked later in Valid.
                if (!r.Issues.Any(q => q.Level == "error" && !err0.Contains(q.Proto))) return val;
            }
            return null;
        }

        void TrySeek(string k, int dir, int lim, double step)
        {
            // Adds a candidate only when a value was found; a failed seek adds nothing.
            if (Seek(k, dir, lim, step) is { } found)
                Add(PatternCoasterParameterResolver.Phrase("Fix.seek", PatternCoasterParameterResolver.Label(k), PatternCoasterParameterResolver.R(found)), Num(k, found));
        }

        #region 软错修正

        switch (issue.Proto)
        {
            case "floorThin": case "engraveThrough":
                // When the floor field itself is flagged, the only fix offered sets b.T to 1.5.
                if (issue.Field == "b.T")
                    Add(PatternCoasterParameterResolver.Phrase("Fix.floorT", 1.5), Num("b.T", 1.5));
                else
                {
                    // Depth that leaves 1.5 below the engraving, measured from b.T + b.H for a
                    // grooved border and from b.T otherwise. With T = 3 and H = 2 on a grooved
                    // border, f = 3.5; without the groove, f = 1.5.
                    var f = Round((isBor && isGrv ? Get("b.T") + Get("b.H") : Get("b.T")) - 1.5, 3);
                    // Depths under 0.05 are not offered.
                    if (f >= 0.05) Add(PatternCoasterParameterResolver.Phrase("Fix.engrave", PatternCoasterParameterResolver.R(f), 1.5), Num("pt.e", f));
                    // Also offers an engrave depth 0.1 less than b.H, for example 1.9 when H = 2.
                    if (isBor && isGrv && Get("b.H") - 0.1 >= 0.05) Add(PatternCoasterParameterResolver.Phrase("Fix.engraveRim", PatternCoasterParameterResolver.R(Get("b.H") - 0.1)), Num("pt.e", Round(Get("b.H") - 0.1, 3)));
                    TrySeek("b.T", 1, 200, 0.1);
                }
                break;
            case "rimThin":
                Add(PatternCoasterParameterResolver.Phrase("Fix.band", 1.5), Num("b.bw", 1.5));
                Add(PatternCoasterParameterResolver.Phrase("Fix.toFlatKeep"), new(StringComparer.Ordinal) { ["sec"] = new TemplateEnumValue("flat") });
                break;
            case "rimCut":
                if (Get("b.H") - 0.1 >= 0.05) Add(PatternCoasterParameterResolver.Phrase("Fix.engraveLower", PatternCoasterParameterResolver.R(Get("b.H") - 0.1)), Num("pt.e", Round(Get("b.H") - 0.1, 3)));
                Add(PatternCoasterParameterResolver.Phrase("Fix.toEmboss"), new(StringComparer.Ordinal) { ["pt.mode"] = new TemplateEnumValue("emboss") });
                // Shrinking dot diameter is tried only for dot patterns, at most 40 steps of 0.1.
                if (pat == "dots") TrySeek("dt.rd", -1, 40, 0.1);
                break;
            case "hostCross": case "patOut":
                // On a border the ring radius is tried increasing first, and decreasing first
                // otherwise. Both directions can each yield a candidate, followed by smaller dots.
                if (pat == "dots") { TrySeek("dt.rc", isBor ? 1 : -1, 200, 1); TrySeek("dt.rc", isBor ? -1 : 1, 200, 1); TrySeek("dt.rd", -1, 60, 0.1); }
                else if (pat == "waves") { TrySeek("wv.r0", -1, 200, 1); TrySeek("wv.p", -1, 200, 1); TrySeek("wv.n", -1, 20, 1); }
                else TrySeek("pt.s", -1, 300, 1);
                // Recentering is offered only when either offset differs from zero by more than
                // 1e-9.
                if (Math.Abs(Get("pt.x")) > 1e-9 || Math.Abs(Get("pt.y")) > 1e-9)
                    Add(PatternCoasterParameterResolver.Phrase("Fix.center"), new(StringComparer.Ordinal) { ["pt.x"] = new TemplateNumberValue(0), ["pt.y"] = new TemplateNumberValue(0) });
                // For a host crossing, moving the pattern to the other position is also offered.
                if (issue.Proto == "hostCross") Add(PatternCoasterParameterResolver.Phrase(isBor ? "Fix.toInner" : "Fix.toBorder"), new(StringComparer.Ordinal) { ["pt.pos"] = new TemplateEnumValue(isBor ? "inner" : "border") });
                break;
            case "noBand":
                Add(PatternCoasterParameterResolver.Phrase("Fix.posInner"), new(StringComparer.Ordinal) { ["pt.pos"] = new TemplateEnumValue("inner") });
                Add(PatternCoasterParameterResolver.Phrase("Fix.band6"), Num("b.bw", 6));
                break;
            case "outerR":
                // Largest corner radius the shorter side allows: W = 90 and L = 100 give 45.
                var ro = Round(Math.Min(Get("b.W"), Get("b.L")) / 2, 3);
                Add(PatternCoasterParameterResolver.Phrase("Fix.outerR", PatternCoasterParameterResolver.R(ro)), Num("b.Ro", ro));
                break;
            case "innerEmpty":
                TrySeek("b.bw", -1, 200, 1);
                break;
            case "grooveNoH":
                Add(PatternCoasterParameterResolver.Phrase("Fix.h2"), Num("b.H", 2));
                Add(PatternCoasterParameterResolver.Phrase("Fix.toFlat"), new(StringComparer.Ordinal) { ["sec"] = new TemplateEnumValue("flat") });
                break;
            case "grooveNoRim":
                Add(PatternCoasterParameterResolver.Phrase("Fix.band6"), Num("b.bw", 6));
                Add(PatternCoasterParameterResolver.Phrase("Fix.toFlat"), new(StringComparer.Ordinal) { ["sec"] = new TemplateEnumValue("flat") });
                break;
            case "island":
                if (PatternCoasterParameterResolver.Mode(v) == "engrave")
                {
                    var th = Round(Get("b.T") - 1.5, 3);
                    if (th >= 0.05) Add(PatternCoasterParameterResolver.Phrase("Fix.noThrough", PatternCoasterParameterResolver.R(th)), Num("pt.e", th));
                }
                break;
            case "cupSide": case "tgtZero": case "cupHit": case "tgtOut":
                var ru = model.Cup?.R;
                // Size-based fixes need a cup result marked Ok; otherwise only turning the cup off
                // is offered.
                if (ru is { Ok: true })
                {
                    if (Math.Abs(Get("cu.x")) > 1e-9 || Math.Abs(Get("cu.y")) > 1e-9)
                        Add(PatternCoasterParameterResolver.Phrase("Fix.cupCenter"), new(StringComparer.Ordinal) { ["cu.x"] = new TemplateNumberValue(0), ["cu.y"] = new TemplateNumberValue(0) });
                    if (ru is { Ok: true } && model.Body is not null && model.Cup?.Tgt is { } tgt)
                    {
                        // Margin needed so the lowest bound clears by 0.5. With MinLB = -1.23,
                        // need = 1.73; a non-negative margin at or above -0.5 needs nothing.
                        var need = -tgt.R.MinLB + 0.5;
                        if (need > 0)
                        {
                            // Narrowing the band is offered only for a groove section and only if
                            // at least 1.5 of band width would remain.
                            if (isGrv && Get("b.bw") - need >= 1.5)
                            {
                                // The need is rounded up to tenths before subtracting: with bw = 8
                                // and need = 1.73 the new width is 8 - 1.8 = 6.2.
                                var nbw = Round(Get("b.bw") - (Math.Ceiling(need * 10) / 10), 3);
                                Add(PatternCoasterParameterResolver.Phrase("Fix.enlargeInner", PatternCoasterParameterResolver.R(nbw)), Num("b.bw", nbw));
                            }
                            if (PatternCoasterParameterResolver.Shape(v) == "circle")
                            {
                                // Grows the diameter by need on each side, rounded up to tenths: D
                                // = 90 and need = 1.73 give ceil(934.6) / 10 = 93.5.
                                var nd = Math.Ceiling((Get("b.D") + 2 * need) * 10) / 10;
                                Add(PatternCoasterParameterResolver.Phrase("Fix.enlargeD", PatternCoasterParameterResolver.R(nd)), Num("b.D", nd));
                            }
                            else
                            {
                                // Non-circular shapes grow both width and length the same way and
                                // in one candidate.
                                var nw = Math.Ceiling((Get("b.W") + 2 * need) * 10) / 10;
                                var nl = Math.Ceiling((Get("b.L") + 2 * need) * 10) / 10;
                                Add(PatternCoasterParameterResolver.Phrase("Fix.enlargeWL", PatternCoasterParameterResolver.R(nw), PatternCoasterParameterResolver.R(nl)), new(StringComparer.Ordinal) { ["b.W"] = new TemplateNumberValue(nw), ["b.L"] = new TemplateNumberValue(nl) });
                            }
                        }
                    }
                }
                // Turning the cup off is offered for every cup issue in this group, whatever the
                // earlier checks decided.
                Add(PatternCoasterParameterResolver.Phrase("Fix.unuse"), new(StringComparer.Ordinal) { ["cu.use"] = new TemplateBooleanValue(false) });
                break;
            case "supNone":
                if (Math.Abs(Get("cu.dz")) > 1e-9) Add(PatternCoasterParameterResolver.Phrase("Fix.dz0"), Num("cu.dz", 0));
                Add(PatternCoasterParameterResolver.Phrase("Fix.unuseShort"), new(StringComparer.Ordinal) { ["cu.use"] = new TemplateBooleanValue(false) });
                break;
            case "seatChanged":
                Add(PatternCoasterParameterResolver.Phrase("Fix.dz0"), Num("cu.dz", 0));
                break;
            case "cupOnTop":
                Add(PatternCoasterParameterResolver.Phrase("Fix.unuseShort"), new(StringComparer.Ordinal) { ["cu.use"] = new TemplateBooleanValue(false) });
                break;
        }

        // Empty change sets are dropped before validation.
        return Valid(v, issue, model, cands.Where(x => x.set.Count > 0).ToList(), svg, device, token);

        #endregion
    }

    /// <summary>候选去重 → 复跑（原问题已清除且无新增 error）→ 无残留 error 者优先、同级保持原序 → 取前 4。</summary>
    public static IReadOnlyList<PatternCoasterFix> Valid(IReadOnlyDictionary<string, TemplateParameterValue> v, PatternCoasterIssue issue, PatternCoasterModel? before, IReadOnlyList<(string label, Dictionary<string, TemplateParameterValue> set)> cands, string? svg = null, PatternCoasterDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(v);
        ArgumentNullException.ThrowIfNull(issue);
        ArgumentNullException.ThrowIfNull(cands);
        // Reuses the caller's model when given; otherwise evaluates the current values.
        var m0 = before ?? Eval(v, svg, device, token);
        var err0 = m0.Issues.Where(i => i.Level == "error").Select(i => i.Proto).ToHashSet(StringComparer.Ordinal);
        var warn0 = m0.Issues.Where(i => i.Level == "warn").Select(i => i.Proto).ToHashSet(StringComparer.Ordinal);
        var raw = new List<(PatternCoasterFix fx, int idx)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var c = 0; c < cands.Count; c++)
        {
            token.ThrowIfCancellationRequested();
            var cand = cands[c];
            // Candidates are deduplicated by their canonical text, so two labels proposing the
            // same change keep only the first.
            var k = PatternCoasterParameterResolver.Canonical(cand.set);
            // Sets holding a non-finite number are skipped without evaluation.
            if (!seen.Add(k) || cand.set.Values.Any(x => x is TemplateNumberValue { Value: double val } && !double.IsFinite(val))) continue;
            var m1 = Eval(PatternCoasterParameterResolver.ApplyLinked(v, cand.set), svg, device, token);
            var p1 = m1.Issues.Where(i => i.Level == "error").ToList();
            // The issue counts as cleared when no issue with its proto remains at error level or
            // at its own level. For the proto "range" only an issue on the same field counts,
            // since range issues can appear on other fields.
            var cleared = !m1.Issues.Any(i => (i.Level == "error" || i.Level == issue.Level) && i.Proto == issue.Proto && (i.Field == issue.Field || i.Proto != "range"));
            var intro = p1.Where(i => !err0.Contains(i.Proto)).ToList();
            var newW = m1.Issues.Where(i => i.Level == "warn" && !warn0.Contains(i.Proto)).ToList();
            // Rejects a candidate that leaves the issue or adds any error proto. Remaining older
            // errors are allowed but counted in Rest.
            if (!cleared || intro.Count > 0) continue;
            string env = "";
            // The size note is added only when both models are drawable and some envelope
            // dimension changes by more than 1e-9.
            if (m0.Drawable && m1.Drawable && m0.EnvelopeSize.Select((x, i) => Math.Abs(x - m1.EnvelopeSize[i]) > 1e-9).Any(b => b))
                env = PatternCoasterParameterResolver.Phrase(m1.Default90 ? "fix.env90" : "fix.env", PatternCoasterParameterResolver.Size(m0.EnvelopeSize), PatternCoasterParameterResolver.Size(m1.EnvelopeSize));
            // The label is built as status, then the size note, then up to two headings of new
            // warnings.
            var label = (p1.Count > 0 ? PatternCoasterParameterResolver.Phrase("fix.rest", p1.Count) : PatternCoasterParameterResolver.Phrase("fix.verified")) + env + (newW.Count > 0 ? PatternCoasterParameterResolver.Phrase("fix.newNotes", string.Join("、", newW.Take(2).Select(i => i.Head))) : "");
            raw.Add((new PatternCoasterFix(cand.label, cand.set, label, p1.Count, [.. newW.Take(2).Select(i => i.Code)], [.. newW.Take(2).Select(i => i.Head)]), c));
        }
        // Ranks candidates with no remaining errors first and keeps candidate order within each
        // group. For example, with candidate 0 at Rest 2 and candidate 3 at Rest 0, candidate 3
        // comes first.
        var sorted = raw.OrderBy(x => x.fx.Rest > 0 ? 1 : 0).ThenBy(x => x.idx).Select(x => x.fx).ToList();
        return sorted.Take(4).ToList();
    }

    /// <summary>一键切尺寸方式。fixes.mjs trySwitch。<c>.Ok</c>：切后无 error。</summary>
    public static PatternCoasterSwitchPlan DimensionSwitch(IReadOnlyDictionary<string, TemplateParameterValue> v, string key, string to, string? svg = null, PatternCoasterDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(v);
        // The resolver supplies the label, cup note, a notes list that is added to below, and the
        // full parameter set after the switch.
        var (label, cupNote, notes, set) = PatternCoasterParameterResolver.DimensionSwitch(v, key, to);
        var before = Eval(v, svg, device, token);
        // The switched set is evaluated as it stands, with no merge over v.
        var after = Eval(set, svg, device, token);
        // Evidence kinds whose state field reads "rec" are named in a note.
        var evk = PatternCoasterTemplateDefinition.EvidenceKinds.Where(k => PatternCoasterParameterResolver.E(v, k + ".st") == "rec").ToList();
        if (evk.Count > 0) notes.Add(PatternCoasterParameterResolver.Phrase("dim.records", string.Join("、", evk.Select(PatternCoasterTemplateDefinition.RecordName))));
        if (before.Drawable && after.Drawable) notes.Add(PatternCoasterParameterResolver.Phrase("dim.env", PatternCoasterParameterResolver.Size(before.EnvelopeSize), PatternCoasterParameterResolver.Size(after.EnvelopeSize)));
        var err = after.Issues.Where(i => i.Level == "error").ToList();
        // Lists the first segment, before '；', of at most two error messages, or a success note
        // when no errors remain.
        notes.Add(err.Count > 0 ? PatternCoasterParameterResolver.Phrase("dim.todo", string.Join("；", err.Take(2).Select(i => i.Message.Split('；')[0]))) : PatternCoasterParameterResolver.Phrase("dim.ok"));
        // Ok is true only when the switched values evaluate with no errors.
        return new PatternCoasterSwitchPlan(label, cupNote, notes, set, err.Count == 0);
    }

    /// <summary>稳定 ID（UI 层用）：序号的不变区域文本。</summary>
    public static string FixId(int index) => index.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
