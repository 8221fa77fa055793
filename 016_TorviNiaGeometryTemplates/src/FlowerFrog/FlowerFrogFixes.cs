/*
 * Proposes parameter edits for a flower-frog model. For queues candidate fixes for one issue,
 * either as fixed changes or by stepping one numeric parameter until a trial evaluation clears the
 * issue without new error prototypes. Validate then re-evaluates every candidate, drops duplicates
 * and failures, and ranks the rest. Suggest derives plate and ring sizes from the referenced vase,
 * and SuggestionFitsCurrentFacts reruns Suggest to check whether a stored plan is still current.
 * StyleSwitch evaluates the values before and after a style change and collects explanatory lines.
 */
using TorviNia.Core.Templates;
using static TorviNia.Core.Templates.FlowerFrogParameterResolver;

namespace TorviNia.Geometry.Templates.FlowerFrog;

/// <summary>
/// 错误的优先修复候选。它只提出参数修改意图，不写 Markdown、不改 UI；
/// 所有候选都必须经由 FlowerFrogEvaluator 预先求值并证明清除目标错误、不新增错误。
/// </summary>
public static class FlowerFrogFixes
{
    /// <summary>
    /// Upper bound on how many fixes Validate returns after ranking.
    /// </summary>
    public const int Maximum = 4;

    public static IReadOnlyList<FlowerFrogFix> For(
        IReadOnlyDictionary<string, TemplateParameterValue> values, FlowerFrogModel model,
        FlowerFrogIssue issue, FlowerFrogDevice? device = null,
        IReadOnlyDictionary<string, string>? raw = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(issue);
        // Error prototypes already present; Seek rejects a step only when it produces an error
        // whose prototype is outside this set.
        var err0 = model.Errors.Select(x => x.Proto).ToHashSet(StringComparer.Ordinal);
        var style = model.Style;
        var list = new List<(string Code, string[] Args, Dictionary<string, TemplateParameterValue> Changes)>();
        // Style selects the keys that Seek steps; any style other than RU, SU or RZ, including SZ,
        // falls to the zr keys.
        var d = style switch { "RU" => "u.d", "SU" => "q.d", "RZ" => "zo.d", _ => "zr.d" };
        var r = style switch { "RU" => "u.R", "SU" => "q.px", "RZ" => "zo.r", _ => "zr.cx" };
        // Square layouts step g.L and round ones g.D wherever clear is used below.
        var clear = FlowerFrogParameterResolver.IsSquare(values) ? "g.L" : "g.D";
        var chamferOn = FlowerFrogParameterResolver.ChamferOn(values);
        // Each case queues candidates in order, and Validate keeps that order as the tiebreak, so
        // earlier queued fixes are listed first.
        switch (issue.Proto)
        {
            case "holesZero":
                // RU toggles a boolean, while the other styles set their hole counts to one in
                // each direction.
                if (style == "RU") Change("Fix.holesOne", [], ("u.c", new TemplateBooleanValue(true)));
                else if (style == "RZ") Change("Fix.holesOne", [], ("zc.n", new TemplateNumberValue(1)));
                else if (style == "SU") Change("Fix.holesOne", [], ("q.nx", new TemplateNumberValue(1)), ("q.ny", new TemplateNumberValue(1)));
                else Change("Fix.holesOne", [], ("zl.nx", new TemplateNumberValue(1)), ("zl.ny", new TemplateNumberValue(1)));
                break;
            case "holeTouch" or "holeWeb" or "holeOverlap":
                // Arguments are key, direction, step limit and step size, so Seek(d, -1, 60, .1)
                // tries at most 60 decrements of 0.1, reaching no more than 6.0 below the current
                // value.
                Seek(d, -1, 60, .1);
                Seek(r, 1, 40, 1);
                if (style == "SU") Seek("q.py", 1, 40, 1);
                if (style == "RZ") Seek("zc.d", -1, 60, .1);
                if (style == "SZ") Seek("zl.d", -1, 60, .1);
                // Turning chamfer off is queued as a separate alternative, and only when chamfer
                // is currently on.
                if (chamferOn) Change("Fix.chamferOff", [], ("c.on", new TemplateBooleanValue(false)));
                break;
            case "edgeWeb" or "holeEdge":
                Seek("p.D", 1, 60, 1);
                Seek(r, -1, 40, 1);
                Seek(d, -1, 60, .1);
                break;
            // 孔心晾空是孔心分布问题，只由 R 直角轨和孔心距离解决；
            // 盘径不用于补偿它，避免“盘大晾空”和“晾空升盘”互锁。
            case "holeRing":
                Seek(r, -1, 40, 1);
                Seek(d, -1, 60, .1);
                break;
            case "zoneCross":
                // Both directions are tried, so up to two candidates with different values can
                // come from this issue.
                if (style == "RZ") { Seek("zz.r", 1, 60, 0.5); Seek("zz.r", -1, 60, 0.5); }
                else { Seek("zz.x", 1, 80, 0.5); Seek("zz.x", -1, 80, 0.5); }
                break;
            // The plate corner radius is set to half of p.D; for example, p.D 80 gives p.R 40.
            case "plateR": Change("Fix.plateR", [R(N("p.D") / 2, 3)], ("p.R", new TemplateNumberValue(N("p.D") / 2))); break;
            case "ringR": Change("Fix.ringR", [R(N("g.L") / 2, 3)], ("g.R", new TemplateNumberValue(N("g.L") / 2))); break;
            case "ringSolid": Seek("g.w", -1, 100, .1); break;
            case "ringOut" or "ringEdge": Seek(clear, -1, 200, .1); Seek("p.D", 1, 60, 1); break;
            // A shallower c.c in 0.05 steps is queued first, then a separate candidate that turns
            // chamfer off.
            case "chamferDeep": Seek("c.c", -1, 60, .05); Change("Fix.chamferOff.2", [], ("c.on", new TemplateBooleanValue(false))); break;
            case "fitPen": Seek(clear, -1, 100, .1); if (FlowerFrogParameterResolver.IsSquare(values)) Seek("g.R", 1, 100, .1); Change("Fix.ringOff", [], ("g.on", new TemplateBooleanValue(false))); break;
            // The when guard covers all three prototypes, so they are handled only when the issue
            // has no field or points at p.D.
            case "supNarrow" or "supNone" or "supLine" when issue.Field is null or "p.D": Seek("p.D", 1, 80, 1); break;
            case "holeRim": Seek(r, -1, 40, 1); Seek(d, -1, 60, .1); Change("Fix.ringOn", [], ("g.on", new TemplateBooleanValue(true))); break;
            case "stemHit" when issue.Field is "s.d" or "s.Dn": Seek(d, 1, 80, .1, "Fix.groupD"); break;
            case "stemRef":
                // Offers rebinding s.hole to each of the first three holes; with no plate the list
                // is empty and nothing is queued.
                foreach (var h in (model.Plate?.Holes ?? []).Take(3)) Change("Fix.hole", [h.Name, FlowerFrogHoles.Where(h)], ("s.hole", new TemplateTextValue(h.Key)));
                break;
            case "pathHit" when issue.Proc?.StartsWith("plate", StringComparison.Ordinal) == true: Seek(clear, -1, 100, .1); break;
        }
        // These candidates are added after the switch for any matching prototype, so they rank
        // behind the case-specific fixes.
        if (issue.Proto is "supNone" or "fitOff" or "supNarrow" or "fitPen" or "holeRim" && FlowerFrogParameterResolver.B(values, "v.use")) Change("Fix.unuseVase", [], ("v.use", new TemplateBooleanValue(false)));
        if (issue.Proto is "stemHit" or "stemRef" && FlowerFrogParameterResolver.B(values, "s.use")) Change("Fix.unuseStem", [], ("s.use", new TemplateBooleanValue(false)));
        // Validate gets a closure that evaluates with the same device, raw input and token as the
        // Seek trials.
        return Validate(values, model, issue, list, v => FlowerFrogEvaluator.EvaluateCached(v, device, raw, token), token);

        double N(string k) => FlowerFrogParameterResolver.N(values, k);
        void Change(string code, string[] args, params (string Key, TemplateParameterValue Value)[] changes) => list.Add((code, args, changes.ToDictionary(c => c.Key, c => c.Value, StringComparer.Ordinal)));
        // Steps one key from its current value and queues the first value that clears the issue,
        // or nothing if the limit or range runs out first.
        void Seek(string key, int dir, int lim, double step, string? label = null)
        {
            // Keys without a known value produce no candidate.
            if (!FlowerFrogParameterResolver.Known(values, key)) return;
            var value = N(key);
            // Leaving the field's range ends the search at once, even if steps remain.
            var (min, max) = FlowerFrogTemplateDefinition.FieldRange(key);
            for (var i = 0; i < lim; i++)
            {
                token.ThrowIfCancellationRequested();
                // Rounding to six places keeps repeated 0.1 steps on clean values, so 3.0 stepped
                // down gives 2.9, 2.8 and so on rather than accumulating binary error.
                value = Math.Round(value + dir * step, 6);
                if (value < min - 1e-9 || value > max + 1e-9) return;
                var e = FlowerFrogEvaluator.EvaluateCached(FlowerFrogParameterResolver.Apply(values, new Dictionary<string, TemplateParameterValue>
                    { [key] = new TemplateNumberValue(value) }), device, raw, token).Entries;
                // Entries with the issue's prototype are counted at any level, so a step that only
                // lowers the issue to a warning still counts as not cleared.
                var target = e.Where(x => x.Level == "error" || x.Proto == issue.Proto).ToList();
                if (target.Any(x => x.Proto == issue.Proto)) continue;
                // A step that adds a new error prototype is skipped but stepping continues, since
                // a further value may avoid it.
                if (e.Any(x => x.Level == "error" && !err0.Contains(x.Proto))) continue;
                // A label switches the code to Fix.seekGroup and uses the label's phrase in place
                // of the key's label.
                Change(label == null ? "Fix.seek" : "Fix.seekGroup", [label == null ? FlowerFrogParameterResolver.Label(key) : FlowerFrogParameterResolver.Phrase(label), R(value, 3)], (key, new TemplateNumberValue(value)));
                return;
            }
        }
    }

    /// <summary>
    /// Keeps candidates whose trial evaluation clears the issue and adds no new error prototype,
    /// and records up to two new warnings per fix.
    /// </summary>
    private static List<FlowerFrogFix> Validate(
        IReadOnlyDictionary<string, TemplateParameterValue> values, FlowerFrogModel model,
        FlowerFrogIssue issue, List<(string Code, string[] Args, Dictionary<string, TemplateParameterValue> Changes)> candidates,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, FlowerFrogModel> eval,
        CancellationToken token)
    {
        var before = model.Errors.Select(i => i.Proto).ToHashSet(StringComparer.Ordinal);
        var warnBefore = model.Entries.Where(n => n.Level == "warn").Select(n => n.Proto)
            .ToHashSet(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<(FlowerFrogFix Fix, int Index)>();
        for (var i = 0; i < candidates.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            var (code, args, changes) = candidates[i];
            // Candidates carrying NaN or infinite numbers are dropped before evaluation.
            if (changes.Values.Any(v => v is TemplateNumberValue n && !double.IsFinite(n.Value))) continue;
            // Signature of sorted key=value pairs; when two cases queue identical changes, only
            // the first is kept.
            var key = string.Join(";", changes.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));
            if (!seen.Add(key)) continue;
            var model0 = eval(FlowerFrogParameterResolver.Apply(values, changes));
            var errors = model0.Errors.ToList();
            // The issue still counts as present when a matching prototype appears at error level
            // or at the issue's own level; for range entries the field must also match, and a
            // hole-specific issue matches only the same hole.
            if (model0.Entries.Any(x =>
                (x.Level == "error" || x.Level == issue.Level) && x.Proto == issue.Proto &&
                (x.Field == issue.Field || x.Proto != "range") && (issue.Hole == null || x.Hole == issue.Hole)))
                continue;
            // Error prototypes absent before the change disqualify the candidate, while errors
            // that merely remain are tolerated.
            if (errors.Any(x => !before.Contains(x.Proto))) continue;
            // 新 error 会直接淘汰候选；新出现的 warning 只记录前两条。
            var warnTo = model0.Entries.Where(n => n.Level == "warn" && !warnBefore.Contains(n.Proto))
                .DistinctBy(n => n.Code).Take(2).ToArray();
            // The count of errors still present after the change is stored on the fix and drives
            // the ordering below.
            list.Add((new FlowerFrogFix(issue.Code, issue.Field ?? "", code, args,
                FlowerFrogParameterResolver.Phrase(code, args), changes, errors.Count,
                [.. warnTo.Select(n => n.Code)], [.. warnTo.Select(n => n.Head)]), i));
        }
        // 仍留有 error 的候选只排最后，不删除。
        return list.OrderBy(x => x.Fix.RemainingCount > 0 ? 1 : 0).ThenBy(x => x.Index)
            .Select(x => x.Fix).Take(Maximum).ToList();
    }

    /// <summary>
    /// Derives plate and ring sizes from the vase the evaluation references, then reports what
    /// would still fail afterwards.
    /// </summary>
    public static FlowerFrogSuggestion Suggest(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        FlowerFrogDevice? device = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Evaluates without raw input and reads only the vase reference from the result.
        var vase = FlowerFrogEvaluator.EvaluateCached(values, device, null, token).References?.Vase;
        var none = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        // No suggestion is made when there is no vase, or it is unused, unknown or marked bad.
        if (vase == null || !vase.Use || !vase.Known || vase.Bad) return new FlowerFrogSuggestion(false, none,
            new[] { FlowerFrogParameterResolver.Phrase("sug.none") });
        var square = FlowerFrogParameterResolver.IsSquare(values);
        // Plate and vase shapes must agree; a square plate with a round vase, or the reverse,
        // yields only an explanation.
        if (square != vase.Square) return new FlowerFrogSuggestion(false, none,
            new[] { FlowerFrogParameterResolver.Phrase("sug.cross",
                FlowerFrogTemplateDefinition.ShapeName(FlowerFrogParameterResolver.Shape(values)),
                FlowerFrogParameterResolver.Phrase(vase.Square ? "sug.vaseSq" : "sug.vaseRd")) });
        var changes = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var reasons = new List<string>();
        // Plate target is the vase's Do plus 10 to one decimal; for example, Do 84.26 gives 94.3.
        var targetD = Math.Round(vase.Do + 10, 1, MidpointRounding.AwayFromZero);
        // The 1e-9 tolerance keeps an already matching p.D out of the changes and reasons.
        if (Math.Abs(targetD - FlowerFrogParameterResolver.N(values, "p.D")) > 1e-9)
        {
            changes["p.D"] = new TemplateNumberValue(targetD);
            reasons.Add(FlowerFrogParameterResolver.Phrase(square ? "sug.plateSq" : "sug.plate",
                R(FlowerFrogParameterResolver.N(values, "p.D"), 2), R(targetD, 2), R(vase.Do, 2)));
        }
        if (FlowerFrogParameterResolver.RingOn(values))
        {
            var field = square ? "g.L" : "g.D";
            // Ring target is Di minus 0.8 to two decimals; for example, Di 70 gives 69.2.
            var ringD = Math.Round(vase.Di - .8, 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(ringD - FlowerFrogParameterResolver.N(values, field)) > 1e-9)
            {
                changes[field] = new TemplateNumberValue(ringD);
                reasons.Add(FlowerFrogParameterResolver.Phrase(square ? "sug.ringSq" : "sug.ring",
                    R(FlowerFrogParameterResolver.N(values, field), 2), R(ringD, 2)));
            }
            if (square)
            {
                // Square rings take v.Ri minus 0.4, floored at zero, so Ri 0.3 gives 0.
                var ringR = Math.Round(Math.Max(0, FlowerFrogParameterResolver.N(values, "v.Ri") - .4), 2, MidpointRounding.AwayFromZero);
                if (Math.Abs(ringR - FlowerFrogParameterResolver.N(values, "g.R")) > 1e-9)
                {
                    changes["g.R"] = new TemplateNumberValue(ringR);
                    reasons.Add(FlowerFrogParameterResolver.Phrase("sug.ringR",
                        R(FlowerFrogParameterResolver.N(values, "g.R"), 2), R(ringR, 2)));
                }
            }
        }
        if (reasons.Count == 0) reasons.Add(FlowerFrogParameterResolver.Phrase("sug.same"));
        var result = FlowerFrogParameterResolver.Apply(values, changes);
        // The suggested values are evaluated again, and up to two remaining error heads are
        // reported as outstanding work.
        var todo = FlowerFrogEvaluator.EvaluateCached(result, device, null, token).Errors.Select(i => i.Head).Take(2).ToList();
        reasons.Add(todo.Count > 0 ? FlowerFrogParameterResolver.Phrase("sug.todo", string.Join("；", todo)) : FlowerFrogParameterResolver.Phrase("sug.ok"));
        // The flag is true only when there are changes, and only then is the applied value set
        // returned.
        return new FlowerFrogSuggestion(changes.Count > 0, changes, reasons, changes.Count > 0 ? result : null);
    }

    /// <summary>
    /// True while the plan is still what Suggest gives for the current values and device: the same
    /// outcome, the same changes and the same lines. Any difference makes the plan stale.
    /// </summary>
    public static bool SuggestionFitsCurrentFacts(
        FlowerFrogSuggestion plan,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        FlowerFrogDevice? device = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var fresh = Suggest(values, device, token);
        // Equal counts plus every fresh pair found equal in the plan make the change sets
        // identical; lines are compared in order, so any wording difference also marks the plan
        // stale.
        return fresh.Ok == plan.Ok && fresh.Changes.Count == plan.Changes.Count &&
            fresh.Changes.All(p => plan.Changes.TryGetValue(p.Key, out var value) && Equals(value, p.Value)) &&
            fresh.Lines.SequenceEqual(plan.Lines, StringComparer.Ordinal);
    }

    /// <summary>
    /// Describes switching to style to: the new value set, explanatory lines, whether the target
    /// evaluates without errors, and the errors that remain.
    /// </summary>
    public static FlowerFrogStyleSwitch StyleSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string to, FlowerFrogDevice? device = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        var from = FlowerFrogParameterResolver.Style(values);
        // The switched set is evaluated as a complete parameter set and returned as the switch's
        // values.
        var changes = FlowerFrogParameterResolver.SwitchedValues(values, to);
        var source = FlowerFrogEvaluator.EvaluateCached(values, device, null, token);
        var target = FlowerFrogEvaluator.EvaluateCached(changes, device, null, token);
        var lines = FlowerFrogParameterResolver.SwitchLines(values, to);
        var key = FlowerFrogParameterResolver.T(values, "s.hole");
        // A warning is needed only when the stem is in use, the target has a plate, and the stored
        // hole key no longer resolves there.
        var needs = FlowerFrogParameterResolver.B(values, "s.use") && target.Plate != null &&
            FlowerFrogHoles.ByKey(target.Plate.Holes, key) == null;
        var ref0 = source.Plate == null ? null : FlowerFrogHoles.ByKey(source.Plate.Holes, key);
        if (needs)
        {
            // Rebinding is mentioned only when a target hole shares the Id of the hole the key
            // resolved to before the switch.
            var rebind = ref0 != null && target.Plate!.Holes.Any(h => h.Id == ref0.Id)
                ? FlowerFrogParameterResolver.Phrase("switch.sameId", ref0.Id)
                : FlowerFrogParameterResolver.Phrase("switch.noRebind");
            // The coordinate form is used when the key resolved before the switch; otherwise only
            // the key description is given.
            lines.Add(ref0 == null
                ? FlowerFrogParameterResolver.Phrase("switch.refLost.2", FlowerFrogHoles.KeyDescription(key), rebind)
                : FlowerFrogParameterResolver.Phrase("switch.refLost", FlowerFrogHoles.KeyDescription(key),
                    R(ref0.X, 2), R(ref0.Y, 2), rebind));
        }
        // Warns when a used vase's shape differs from the target style's shape.
        if (FlowerFrogParameterResolver.B(values, "v.use") && (FlowerFrogParameterResolver.E(values, "v.sh") == "square") !=
            (FlowerFrogTemplateDefinition.ShapeOf(to) == "square"))
            lines.Add(FlowerFrogParameterResolver.Phrase("switch.vase",
                FlowerFrogParameterResolver.Phrase(FlowerFrogParameterResolver.E(values, "v.sh") == "square"
                    ? "sug.vaseSq" : "sug.vaseRd")));
        // The size and hole-count comparison needs both evaluations to have an envelope and a
        // plate.
        if (source.Envelope != null && target.Envelope != null && source.Plate != null && target.Plate != null)
            lines.Add(FlowerFrogParameterResolver.Phrase("switch.envelope",
                FlowerFrogParameterResolver.Size(source.EnvelopeSize),
                FlowerFrogParameterResolver.Size(target.EnvelopeSize),
                source.Plate.Holes.Count, target.Plate.Holes.Count));
        var conditional = FlowerFrogParameterResolver.DormantErrors(changes);
        if (conditional.Count > 0)
            lines.Add(FlowerFrogParameterResolver.Phrase("switch.dormantInput", string.Join("、", conditional.Select(FlowerFrogParameterResolver.Label))));
        // Each error keeps only the text before its first full-width semicolon; all are returned
        // as debt, but only two appear in the lines.
        var debt = target.Errors.Select(i => i.Message.Split("；")[0]).ToList();
        lines.Add(debt.Count > 0
            ? FlowerFrogParameterResolver.Phrase("switch.todo", string.Join("；", debt.Take(2)))
            : needs ? FlowerFrogParameterResolver.Phrase("switch.refOk") : FlowerFrogParameterResolver.Phrase("switch.ok"));
        // The target counts as clean only when it has no errors at all.
        return new FlowerFrogStyleSwitch(FlowerFrogParameterResolver.SwitchTitle(from, to), lines,
            changes, debt.Count == 0, needs, debt);
    }
}
