/*
 * Proposes parameter changes for one selected split-collar defect, re-evaluates each proposal on a
 * copy of the inputs, and returns at most three whose check reports Valid. Candidates calls Raw,
 * which switches on the issue code and derives new values from the chain geometry; Raw's local Add
 * turns each key/value pair into a typed template value through Value. Candidates drops empty,
 * duplicate and non-finite proposals, then calls Verify. Verify builds the new values with Apply,
 * removes the fix's keys from the raw input map, and runs the evaluator, leaving the caller's
 * values untouched. Ceil1, Floor1 and Ceil2 round derived sizes to 0.1 or 0.01 so that
 * floating-point noise does not shift the result.
 */
using System.Globalization;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>增量修正候选：每项修正以局部 scf.* 模板（SplitCollarGeometryText）标注声明。</summary>
public static class SplitCollarFixes
{
    /// <summary>不压缺陷的余量 MATERIAL_FIX_MARGIN</summary>
    public const double MaterialFixMargin = 0.05;

    /// <summary>Ceil1/Floor1/Ceil2 的浮点护边</summary>
    public const double RoundingGuard = 1e-6;

    /// <summary>Ceil1/Floor1 的分辨率（1/10 mm）</summary>
    public const double Tenths = 10.0;

    /// <summary>Ceil2 的分辨率（1/100 mm）</summary>
    public const double Hundredths = 100.0;

    /// <summary>holeInRing：孔边余量</summary>
    public const double HoleBridgeMargin = 0.1;

    public const double HoleBridgeMin = 0.05;

    /// <summary>lugInBore：根部内缩相对内孔的余量</summary>
    public const double LugInBoreMargin = 0.5;

    /// <summary>外径 / 外伸 / 包容向下余量</summary>
    public const double SizeFixMargin = 0.05;

    /// <summary>外伸下调的下界</summary>
    public const double OuterExtensionMin = 2.0;

    /// <summary>fitInterf：轴孔目标间隙</summary>
    public const double ShaftClearanceTarget = 0.2;

    /// <summary>轴起点 Z</summary>
    public const double ShaftStart = -5.0;

    /// <summary>轴长相对宽度的附加量</summary>
    public const double ShaftExtra = 10.0;

    /// <summary>通孔相对螺杆直径的间隙</summary>
    public const double HoleClearanceMargin = 0.4;

    /// <summary>通孔相对螺杆直径的最小余量</summary>
    public const double HoleShankMin = 0.1;

    /// <summary>支承面余量</summary>
    public const double SeatMargin = 0.1;

    /// <summary>环体干涉时径向位移的下限</summary>
    public const double RadialStepMin = 0.5;

    /// <summary>头径下调余量</summary>
    public const double HeadMargin = 0.2;

    /// <summary>候选上限 FIX_MAX_CANDIDATES</summary>
    public const int MaxCandidates = 3;

    /// <summary>限制摘要展示的最多条数</summary>
    public const int MaxLimits = 4;

    /// <summary>未解决原因摘要保留的前几个稳定组件标签</summary>
    public const int MaxRestTags = 3;

    /// <summary>环状间距余量 RING_GAP_MARGINS</summary>
    public static IReadOnlyList<double> RingMargins { get; } = [0.1, 0.3];

    /// <summary>
    /// Shared tolerance: Verify uses it to decide whether an envelope dimension changed, and Raw
    /// uses it in the shank-versus-hole and bearing comparisons, so values within 1e-9 of each
    /// other count as equal or touching.
    /// </summary>
    public const double EnvelopeChangeEps = 1e-9;

    /// <summary>用户选定结构缺陷后生成并验证候选修正。</summary>
    public static IReadOnlyList<SplitCollarFix> Candidates(SplitCollarEvaluation before, SplitCollarIssue issue)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(issue);
        // Raw returns proposals in switch-branch order, and that order matters: only the first
        // MaxCandidates proposals that pass verification are kept.
        var raw = Raw(before.Chain, issue);
        var checked_ = new List<SplitCollarFix>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in raw.Where(c => c.Set.Count > 0))
        {
            // The dedup key is each key=value pair joined with the unit separator, in Set order. A
            // proposal that repeats an earlier one is skipped before it costs an evaluation. The
            // same pairs in a different order count as distinct.
            var key = string.Join("\x1f", c.Set.Select(p => p.Key + "=" + p.Value.ToInvariantString()));
            if (!seen.Add(key)) continue;
            // Guards against NaN or infinite numbers: for example, a sizeOver issue with a null
            // Value gives overBy = NaN, every derived size becomes NaN, and the whole proposal is
            // dropped here.
            if (c.Set.Any(p => p.Value is TemplateNumberValue v && !double.IsFinite(v.Value))) continue;
            var check = Verify(before, issue, c);
            if (!check.Valid) continue;
            var elig = check.Eligibility;
            // The record copy keeps the label and Set from Raw and fills in the verification
            // results. Lines holds one display line per changed parameter (label, current value or
            // "undefined", proposed value), followed by the verify summary, the limits text and
            // the draft notice.
            var fix = c with
            {
                Rest = check.Rest,
                OutputGate = [.. check.OutputGate.Select(i => i.Code)],
                ManufacturingOk = check.ManufacturingOk,
                Solved = check.Solved,
                Eligibility = elig,
                Limits = check.Limits,
                Verify = check.Text,
                Lines =
                [
                    .. c.Set.Select(p => SplitCollarGeometryText.T("scf.line", TorviNia.Core.Templates.SplitCollarTemplateDefinition.FieldLabel(p.Key), Shown(before.Values, p.Key), Shown(p.Value))),
                    SplitCollarGeometryText.T("scf.line.verify", check.Solved, elig),
                    check.Limits,
                    SplitCollarGeometryText.T("scf.line.draft"),
                ],
            };
            checked_.Add(fix);
        }
        // Proposals stay in Raw order, so a valid later proposal is lost once three earlier ones
        // have passed.
        var outList = new List<SplitCollarFix>();
        outList.AddRange(checked_.Take(MaxCandidates));
        return outList;
    }

    /// <summary>在隔离参数集上复算而不改写当前文档。</summary>
    public static SplitCollarFixCheck Verify(SplitCollarEvaluation before, SplitCollarIssue issue, SplitCollarFix fix)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(issue);
        ArgumentNullException.ThrowIfNull(fix);
        // Evaluates a modified copy of the inputs: the proposal's values are merged in by Apply,
        // the raw entries for the fix's keys are removed, and Store is turned off for this
        // evaluation.
        var after = SplitCollarEvaluator.Evaluate(before.Inputs with
        {
            Values = Apply(before.Values, fix),
            Raw = WithoutKeys(before.Inputs.Raw, fix.Keys),
            Store = false,
        });
        // Errors are identified by code and field only; a null field concatenates as empty. An
        // error after the change counts as a regression when its pair was absent before.
        var beforeErrors = before.Errors.Select(i => i.Code + "|" + i.Field).ToHashSet(StringComparer.Ordinal);
        // Same matches code, axis, and field and relation with null treated as empty. Locates also
        // requires the same level. The defect counts as solved when no issue after the change
        // satisfies Locates.
        bool Same(SplitCollarIssue i)
        {
            return i.Code == issue.Code && (i.Field ?? "") == (issue.Field ?? "")
                && (i.Relation ?? "") == (issue.Relation ?? "") && i.Axis == issue.Axis;
        }
        bool Locates(SplitCollarIssue i) => i.Level == issue.Level && Same(i);
        var errors = after.Errors.ToList();
        var solved = !after.Issues.Any(Locates);
        var regression = errors.Where(i => !beforeErrors.Contains(i.Code + "|" + i.Field)).ToList();
        // Output-gate issues are reported only when the result is drawable; otherwise the list is
        // empty.
        IReadOnlyList<SplitCollarIssue> output = after.Drawable ? after.OutputGate : [];
        // Both value shapes are checked because Value makes an enum value when the parameter
        // definition is enum-kind and a text value otherwise. Only the wording of solvedText
        // changes.
        var toDesign = fix.Set.Any(p => p.Key == "evaluation.target"
            && (p.Value is TemplateEnumValue { Value: "designOnly" } || p.Value is TemplateTextValue { Value: "designOnly" }));
        var solvedText = toDesign
            ? SplitCollarGeometryText.T("scf.solved.toDesign", issue.Tag)
            : SplitCollarGeometryText.T("scf.solved", issue.Tag);
        // Priority order: remaining errors come first (their count plus up to three distinct
        // tags), then unconfirmed output-gate items, then the plain ok text.
        var eligText = errors.Count > 0
            ? SplitCollarGeometryText.T("scf.elig.rest", errors.Count.ToString(CultureInfo.InvariantCulture), string.Join("、", errors.Select(i => i.Tag).Distinct().Take(MaxRestTags)))
            : output.Count > 0
                ? SplitCollarGeometryText.T("scf.elig.outGate", string.Join("、", output.Select(i => SplitCollarGeometryText.T("scf.elig.unconfirmed", i.Tag))))
                : SplitCollarGeometryText.T("scf.elig.ok");
        var envelopeBefore = before.EnvelopeSize;
        var envelope = after.EnvelopeSize;
        // When both envelopes exist and any dimension moved by more than 1e-9, the eligibility
        // text is wrapped with the old and new sizes at two decimals. For example, 40×20×12
        // becomes 40×20×10.
        if (envelopeBefore is not null && envelope is not null
            && envelopeBefore.Select((v, i) => Math.Abs(v - envelope[i]) > EnvelopeChangeEps).Any(b => b))
            eligText = SplitCollarGeometryText.T("scf.env", eligText, string.Join("×", envelopeBefore.Select(v => SplitCollarGeometryText.Fmt(v, 2))), string.Join("×", envelope.Select(v => SplitCollarGeometryText.Fmt(v, 2))));
        var limitsList = new List<string>();
        // The "is" pattern binds tighter than &&, so this keeps warnings whose layer is F, P or G.
        // Their distinct tags are capped at four.
        limitsList.AddRange(after.Issues.Where(i => i.IsWarning
            && i.Layer is "F" or "P" or "G").Select(i => i.Tag).Distinct().Take(MaxLimits));
        var limits = limitsList.Count > 0
            ? SplitCollarGeometryText.T("scf.limits", string.Join("、", limitsList))
            : SplitCollarGeometryText.T("scf.limits.none");
        // The re-evaluated result is returned as well, so callers can use it without evaluating
        // again.
        return new SplitCollarFixCheck(solved, regression, errors.Count, output, solvedText, eligText, limits, after);
    }

    /// <summary>生成只用于验证的参数副本。</summary>
    public static Dictionary<string, TemplateParameterValue> Apply(
        IReadOnlyDictionary<string, TemplateParameterValue> values, SplitCollarFix fix)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(fix);
        // ToDictionary throws on a repeated key. Each Add call in Raw passes distinct keys.
        return SplitCollarParameterResolver.Apply(values, fix.Set.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal));
    }

    /// <summary>Ceil1(v) = ceil(v·10 − 1e−6)/10，1/10 向上取整。</summary>
    public static double Ceil1(double v)
    {
        // The guard stops float noise from rounding up a full step. For 2.3000000001, 23.000000001
        // − 1e-6 ceils to 23, giving 2.3; without the guard the result would be 2.4. A real excess
        // such as 2.31 still becomes 2.4.
        return Math.Ceiling(v * Tenths - RoundingGuard) / Tenths;
    }

    /// <summary>Floor1(v) = floor(v·10 + 1e−6)/10 向下取整。</summary>
    public static double Floor1(double v)
    {
        // Mirrors Ceil1: 2.2999999999 gives 22.999999999 + 1e-6, which floors to 23, so the result
        // is 2.3 rather than 2.2.
        return Math.Floor(v * Tenths + RoundingGuard) / Tenths;
    }

    /// <summary>Ceil2(v) = ceil(v·100 − 1e−6)/100 1/100 向上取整。</summary>
    public static double Ceil2(double v)
    {
        // Example: 0.123 becomes 12.3, which ceils to 13, giving 0.13. A computed 0.1499999 gives
        // 14.99999 − 1e-6, which ceils to 15, giving 0.15.
        return Math.Ceiling(v * Hundredths - RoundingGuard) / Hundredths;
    }

    /// <summary>按缺陷代码生成以局部 scf.* 描述的原始候选。</summary>
    private static List<SplitCollarFix> Raw(SplitCollarChain c, SplitCollarIssue iss)
    {
        string F3(double v) => SplitCollarGeometryText.Fmt(v, 3);
        string F1(double v) => SplitCollarGeometryText.Fmt(v, 1);

        var o = new List<SplitCollarFix>();
        // Common material margin used by most branches below.
        const double margin = 1.25;
        var radius = c.OuterRadius;
        var halfGap = c.HalfGap;
        var hole = c.HoleDiameter;
        var nutRadius = c.NutCircumRadius;
        var xb = c.Xb;
        var q = c.Q;
        string code = iss.Code;
        switch (code)
        {
            case "ringThin":
            case "noWall":
            {
                // The outer diameter is raised to a whole number that leaves 1.25 of wall on each
                // side of Dh. For example, Dh 30.2 gives 32.7, which becomes 33.
                var dUp = Math.Ceiling(c.Dh + 2.0 * margin);
                Add(SplitCollarGeometryText.T("scf.D", F3(c.D), SplitCollarGeometryText.Js(dUp)), ("body.outerDiameter", dUp));
                break;
            }
            case "rootThin":
            case "lugDetached":
            {
                // The root inset is raised so that the seat chord clears the outer radius by the
                // margin. For example, R 20 and SeatChordX 18.3 give 2.95, which becomes 3.0.
                var root = Ceil1(margin + radius - c.SeatChordX);
                Add(SplitCollarGeometryText.T("scf.uRoot.up.t", F3(c.RootInset), F1(root), F3(c.SeatChordX - (radius - root))), ("lug.rootInset", root));
                // This is the circle's half-chord at X0 + margin. Clamping at zero keeps the
                // square root real, and the proposal is offered only when it stays more than 2
                // above halfGap.
                var qDown = Floor1(Math.Sqrt(Math.Max(0.0, radius * radius - (c.X0 + margin) * (c.X0 + margin))));
                if (qDown > halfGap + 2.0)
                    Add(SplitCollarGeometryText.T("scf.q.down", F3(q), F1(qDown)), ("lug.seatHalfSpan", qDown));
                break;
            }
            case "endThin":
            {
                // Two alternatives: extend the lug past the hole plus margin, or pull the bolt
                // inward. The second is kept only if the bolt centre stays more than 0.05 beyond
                // the hole radius.
                var eUp = Ceil1(c.RadialOffset + hole / 2.0 + margin);
                Add(SplitCollarGeometryText.T("scf.eOut.up", F3(c.OuterExtension), F1(eUp)), ("lug.outerExtension", eUp));
                var uDown = Floor1(c.OuterExtension - hole / 2.0 - margin);
                if (uDown - hole / 2.0 > SizeFixMargin)
                    Add(SplitCollarGeometryText.T("scf.uBolt.down", F3(c.RadialOffset), F1(uDown)), ("fastener.radialOffset", uDown));
                break;
            }
            case "innerThin":
            {
                // Both proposals aim for RadialOffset + RootInset = hole/2 + margin; the first
                // changes the bolt offset and the second changes the root inset.
                var uUp = Ceil1(margin + hole / 2.0 - c.RootInset);
                Add(SplitCollarGeometryText.T("scf.uBolt.up", F3(c.RadialOffset), F1(uUp)), ("fastener.radialOffset", uUp));
                var root = Ceil1(margin + hole / 2.0 - c.RadialOffset);
                Add(SplitCollarGeometryText.T("scf.uRoot.up", F3(c.RootInset), F1(root)), ("lug.rootInset", root));
                break;
            }
            case "holeInRing":
            {
                // Example: hole 6.6 gives 3.3 + 0.1 = 3.4, which Ceil1 leaves at 3.4.
                var uUp = Ceil1(hole / 2.0 + HoleBridgeMargin);
                Add(SplitCollarGeometryText.T("scf.uBolt.hb", F3(c.RadialOffset), F1(uUp)), ("fastener.radialOffset", uUp));
                break;
            }
            case "zThin":
            {
                // The width is raised to a whole number that leaves the margin on each side of the
                // hole. For example, hole 6.6 gives 9.1, which becomes 10.
                var wUp = Math.Ceiling(hole + 2.0 * margin);
                Add(SplitCollarGeometryText.T("scf.W.up", F3(c.W), SplitCollarGeometryText.Js(wUp)), ("body.width", wUp));
                break;
            }
            case "earThin":
            {
                // These are two independent proposals: widen the seat half-span, or reset the free
                // gap to 1.0.
                var qUp = Ceil1(halfGap + 2.0 + SizeFixMargin);
                Add(SplitCollarGeometryText.T("scf.q.up", F3(q), F1(qUp)), ("lug.seatHalfSpan", qUp));
                Add(SplitCollarGeometryText.T("scf.gap.default"), ("split.freeGap", 1.0));
                break;
            }
            case "gapBore":
            {
                // The gap is capped at 1.0 and at half of Dh floored to tenths. For example, Dh
                // 1.5 gives 0.7.
                var gapUp = Math.Min(1.0, Floor1(c.Dh / 2.0));
                Add(SplitCollarGeometryText.T("scf.gap.set", F1(gapUp)), ("split.freeGap", gapUp));
                break;
            }
            case "lugInBore":
            {
                // The root inset is lowered so that the lug root stays 0.5 outside the bore.
                var rootDown = Floor1(radius - c.BoreRadius - LugInBoreMargin);
                Add(SplitCollarGeometryText.T("scf.uRoot.down", F1(rootDown)), ("lug.rootInset", rootDown));
                break;
            }
            case "qRange":
            {
                var qUp = Ceil1(halfGap + 2.0 + SizeFixMargin);
                Add(SplitCollarGeometryText.T("scf.q.set", F1(qUp)), ("lug.seatHalfSpan", qUp));
                break;
            }
            case "holeBreak":
            {
                // The hole never grows here. It is limited so that its radius plus the margin fits
                // between the bolt centre and the lug end.
                var hDown = Floor1(Math.Min(hole, 2.0 * (c.OuterExtension - c.RadialOffset - margin)));
                Add(SplitCollarGeometryText.T("scf.h.down", F3(hole), F1(hDown)), ("fastener.clearanceDiameter", hDown));
                break;
            }
            case "sizeOver":
            case "memberOver":
            {
                // Subtracting the Hundredths constant (100) from the reported value gives the
                // excess. For example, 103.4 gives overBy 3.4.
                var overBy = (iss.Value ?? double.NaN) - Hundredths;
                if (iss.Axis is 0)
                {
                    // On axis 0, the extension is reduced by the full excess, or by half of it
                    // when IsS02 holds. The reduction is offered only if the result stays at least
                    // 2.0. The diameter reduction is always offered.
                    var denom = c.IsS02 ? 2 : 1;
                    var eDown = Floor1(c.OuterExtension - overBy / denom - SizeFixMargin);
                    if (eDown >= OuterExtensionMin)
                        Add(SplitCollarGeometryText.T("scf.eOut.down", F3(c.OuterExtension), F1(eDown)), ("lug.outerExtension", eDown));
                    var dDown = Floor1(c.D - overBy - SizeFixMargin);
                    Add(SplitCollarGeometryText.T("scf.D.down", F3(c.D), F1(dDown)), ("body.outerDiameter", dDown));
                }
                else if (iss.Axis is 1)
                {
                    // The length is rounded down to 0.5 steps and kept only if it still reaches 2q
                    // plus the nut thickness, the same bound lenShort raises to.
                    var lDown = Math.Floor((c.UnderHeadLength - overBy - SizeFixMargin) * 2.0) / 2.0;
                    if (lDown >= 2.0 * q + c.NutThickness)
                        Add(SplitCollarGeometryText.T("scf.Ls.down", F3(c.UnderHeadLength), F1(lDown)), ("fastener.underHeadLength", lDown));
                    var dDown = Floor1(c.D - overBy - SizeFixMargin);
                    Add(SplitCollarGeometryText.T("scf.D.down", F3(c.D), F1(dDown)), ("body.outerDiameter", dDown));
                }
                else
                {
                    // For any other axis, the shaft is shortened only when it is in the product.
                    // The width is always reduced, both to whole millimetres.
                    if (c.Shaft.InProduct)
                    {
                        var axDown = Math.Floor(c.Shaft.Length - overBy - SizeFixMargin);
                        Add(SplitCollarGeometryText.T("scf.L.down", F3(c.Shaft.Length), SplitCollarGeometryText.Fmt(axDown, 0)), ("shaft.length", axDown));
                    }
                    var wDown = Math.Floor(c.W - overBy - SizeFixMargin);
                    Add(SplitCollarGeometryText.T("scf.W.down", F3(c.W), SplitCollarGeometryText.Fmt(wDown, 0)), ("body.width", wDown));
                }
                break;
            }
            case "poseOver":
            {
                Add(SplitCollarGeometryText.T("scf.pose"), ("output.pose", "flat"));
                break;
            }
            case "fitInterf":
            {
                // Nothing is proposed when the shaft is off or its diameter is not finite.
                // Otherwise the bore delta makes D0 + delta at least Ds + 0.2. For example, Ds 20
                // and D0 20.05 give 0.15.
                if (!c.Shaft.On || !double.IsFinite(c.Shaft.Ds))
                    break;
                var dDelta = Ceil2(c.Shaft.Ds + ShaftClearanceTarget - c.D0);
                Add(SplitCollarGeometryText.T("scf.dD", SplitCollarGeometryText.Fmt(dDelta, 2), F3(c.D0 + dDelta)), ("bore.diameterDelta", dDelta));
                break;
            }
            case "shaftCov":
            {
                // The shaft is never shortened: the length becomes at least W + 10 rounded up,
                // starting at z = −5. Switching to design-only is a separate proposal.
                var wl = Math.Max(c.Shaft.Length, Math.Ceiling(c.W + ShaftExtra));
                Add(SplitCollarGeometryText.T("scf.shaft.cover", SplitCollarGeometryText.Js(wl)), ("shaft.startZ", ShaftStart), ("shaft.length", wl));
                Add(SplitCollarGeometryText.T("scf.toDesign"), ("evaluation.target", "designOnly"));
                break;
            }
            case "planNoShaft":
            case "pathOff":
            {
                // This proposal enables a demo shaft at bore diameter D0, running from z = −5 with
                // length W + 10. It sets six parameters as one proposal.
                Add(SplitCollarGeometryText.T("scf.shaft.on", SplitCollarGeometryText.Js(c.W + 5.0)), ("shaft.enabled", true), ("shaft.diameter", c.D0), ("shaft.startZ", ShaftStart), ("shaft.length", c.W + ShaftExtra), ("shaft.source", "demo"));
                Add(SplitCollarGeometryText.T("scf.toDesign"), ("evaluation.target", "designOnly"));
                break;
            }
            case "shaftSrc":
            {
                Add(SplitCollarGeometryText.T("scf.toDesign"), ("evaluation.target", "designOnly"));
                break;
            }
            case "lenShort":
            {
                // Raises the length to 2q plus the nut thickness, rounded up to 0.5. For example,
                // q 6 and nut 5.2 give 17.2; 34.4 ceils to 35, giving 17.5.
                var lUp = Math.Ceiling((2.0 * q + c.NutThickness) * 2.0) / 2.0;
                Add(SplitCollarGeometryText.T("scf.Ls.up", F3(c.UnderHeadLength), F1(lUp)), ("fastener.underHeadLength", lUp));
                break;
            }
            case "holeFit":
            {
                var hUp = Ceil1(c.ShankDiameter + HoleClearanceMargin);
                Add(SplitCollarGeometryText.T("scf.h.up", F3(hole), F1(hUp)), ("fastener.clearanceDiameter", hUp));
                break;
            }
            case "supportDomain":
            {
                // If the shank fits within the hole, the hole shrinks to 0.4 under the smaller of
                // the head and nut sizes, but never below shank + 0.1. For example, shank 6, head
                // 10 and nut 10 give max(6.1, 9.6) = 9.6. Otherwise the hole grows to shank + 0.4.
                if (c.ShankDiameter <= hole + EnvelopeChangeEps)
                {
                    var hDown = Floor1(Math.Max(c.ShankDiameter + HoleShankMin, Math.Min(c.HeadDiameter, c.NutAcrossFlats) - HoleClearanceMargin));
                    Add(SplitCollarGeometryText.T("scf.h.down", F3(hole), F1(hDown)), ("fastener.clearanceDiameter", hDown));
                }
                else
                {
                    var hUp = Ceil1(c.ShankDiameter + HoleClearanceMargin);
                    Add(SplitCollarGeometryText.T("scf.h.upTo", F1(hUp)), ("fastener.clearanceDiameter", hUp));
                }
                break;
            }
            case "bearPartial":
            {
                // The width rises only when half the width is smaller than the larger of the head
                // and nut half-sizes. It becomes the next whole number at or above that size plus
                // 0.1.
                if (c.W / 2.0 - Math.Max(c.HeadDiameter / 2.0, c.NutAcrossFlats / 2.0) < -EnvelopeChangeEps)
                {
                    var wUp = Math.Ceiling(Math.Max(c.HeadDiameter, c.NutAcrossFlats) + SeatMargin);
                    Add(SplitCollarGeometryText.T("scf.W.up", F3(c.W), SplitCollarGeometryText.Js(wUp)), ("body.width", wUp));
                }
                // pen is how far the larger seat radius reaches past the room between X1 and xb. A
                // non-negative value extends the lug by pen + 0.1.
                var pen = Math.Max(c.HeadDiameter / 2.0, nutRadius) - (c.X1 - xb);
                if (pen > -EnvelopeChangeEps)
                {
                    var eUp = Ceil1(c.OuterExtension + pen + SeatMargin);
                    Add(SplitCollarGeometryText.T("scf.eOut.up", F3(c.OuterExtension), F1(eUp)), ("lug.outerExtension", eUp));
                }
                // z is the inner edge of the seat minus 0.1. The half-span grows to the circle's
                // half-chord at z only when that exceeds the current q.
                var z = Math.Min(xb - c.HeadDiameter / 2.0, xb - nutRadius) - SeatMargin;
                var qSeat = Ceil1(Math.Sqrt(Math.Max(0.0, radius * radius - z * z)));
                if (qSeat > q)
                    Add(SplitCollarGeometryText.T("scf.q.seat", F3(q), F1(qSeat)), ("lug.seatHalfSpan", qSeat));
                break;
            }
            case "relTouch":
            case "relPen":
            case "relNear":
            case "pathHit":
            {
                // Falls back to the message when there is no relation, and chooses a branch by the
                // ordinal substrings shown.
                var rel = iss.Relation ?? iss.Message;
                if (rel.Contains("环体", StringComparison.Ordinal))
                {
                    var z = Math.Min(xb - c.HeadDiameter / 2.0, xb - nutRadius);
                    foreach (var ch in RingMargins)
                    {
                        // One proposal is made per ring margin (0.1 and 0.3), each covering the
                        // half-chord of the enlarged circle plus 0.1, and each only when it
                        // exceeds q. A bolt move of at least 0.5 outward is always added.
                        var qS = Ceil1(Math.Sqrt(Math.Max(0.0, (radius + ch) * (radius + ch) - z * z)) + SeatMargin);
                        if (qS > q)
                            Add(SplitCollarGeometryText.T("scf.q.ring", F3(q), F1(qS)), ("lug.seatHalfSpan", qS));
                    }
                    var uS = Ceil1(c.RadialOffset + Math.Max(RadialStepMin, radius - z));
                    Add(SplitCollarGeometryText.T("scf.uBolt.up", F3(c.RadialOffset), F1(uS)), ("fastener.radialOffset", uS));
                }
                else if (rel.Contains("有限轴", StringComparison.Ordinal))
                {
                    // The head diameter is reduced to fit between the bolt axis and the shaft,
                    // keeping at least 0.2 beyond the hole radius. It is offered only if the
                    // result is still larger than the hole.
                    var dkDown = Floor1(2.0 * Math.Max(hole / 2.0 + HeadMargin, xb - c.Shaft.Radius - HeadMargin));
                    if (dkDown > hole)
                        Add(SplitCollarGeometryText.T("scf.dk.down", F3(c.HeadDiameter), F1(dkDown)), ("fastener.headDiameter", dkDown));
                }
                break;
            }
        }
        return o;

        // The local function appends to o, so proposals keep the order of the calls above.
        void Add(string label, params (string Key, object Value)[] set)
        {
            o.Add(new SplitCollarFix(label, [.. set.Select(p => new KeyValuePair<string, TemplateParameterValue>(p.Key, Value(p.Key, p.Value)))]));
        }
    }

    private static TemplateParameterValue Value(string key, object v)
    {
        // The declared kind decides how strings are wrapped. A key not found in the definition
        // yields a null kind, so its strings become text.
        var kind = TorviNia.Core.Templates.SplitCollarTemplateDefinition.Definition.Parameters
            .FirstOrDefault(p => p.Id == key)?.Kind;
        // Integers are widened into number values. Other types fall back to text through invariant
        // conversion.
        return v switch
        {
            bool b => new TemplateBooleanValue(b),
            double d => new TemplateNumberValue(d),
            int i => new TemplateNumberValue(i),
            string t => kind == TemplateParameterKind.Enum
                ? new TemplateEnumValue(t) : new TemplateTextValue(t),
            _ => new TemplateTextValue(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? ""),
        };
    }

    /// <summary>在不改写当前表单的验证副本里读取候选值（未设置时为 "undefined"）。</summary>
    private static string Shown(IReadOnlyDictionary<string, TemplateParameterValue> values, string key)
    {
        // A missing key displays as "undefined", as in the Lines entries for parameters that were
        // not set before.
        return values.TryGetValue(key, out var v) ? Shown(v) : "undefined";
    }

    /// <summary>数字按 Js 格式；整数按不变区域性；布尔为 "true"/"false"。</summary>
    private static string Shown(TemplateParameterValue v)
    {
        // Number values use the Js formatting and integers use invariant digits. Other kinds use
        // their own invariant text.
        return v switch
        {
            TemplateNumberValue number => SplitCollarGeometryText.Js(number.Value),
            TemplateIntegerValue integer => integer.Value.ToString(CultureInfo.InvariantCulture),
            TemplateBooleanValue boolean => boolean.Value ? "true" : "false",
            _ => v.ToInvariantString(),
        };
    }

    /// <summary>
    /// A null map stays null. Otherwise an ordinal copy is made, whatever comparer the input had,
    /// and the listed keys are removed from the copy only.
    /// </summary>
    private static Dictionary<string, string>? WithoutKeys(IReadOnlyDictionary<string, string>? raw, IReadOnlyList<string> keys)
    {
        if (raw is null) return null;
        var o = new Dictionary<string, string>(raw, StringComparer.Ordinal);
        foreach (var k in keys) o.Remove(k);
        return o;
    }
}
