/*
 * Builds the soap dish template's user-facing text and the parameter edits it offers. Phrase and
 * Fragment look keys up in read-only tables and fall back to the key itself. The two basis
 * switches rewrite parameters so that the physical size or slope stays the same. Fixes and
 * FixesForNote turn a fix rule into candidate changes through Candidates, and Verify keeps only
 * those that a fresh EvaluateCached run shows to clear the problem. Resolve and ResolveQuick share
 * ResolveCore and differ only in the evaluator passed in: a full cached evaluation or a cache-only
 * lookup.
 */
using System.Collections.ObjectModel;
using System.Globalization;

namespace TorviNia.Core.Templates;

/// <summary>
/// A suggested change of parameters that clears (or reduces) one issue or warning, checked by
/// evaluating the changed values.
/// </summary>
public sealed record SoapDishFix(
    string IssueCode,
    string Field,
    string Code,
    IReadOnlyList<string> Args,
    string Label,
    IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    int RemainingCount,
    IReadOnlyList<string> NewWarnings)
{
    /// <summary>True when the fix writes more than one field.</summary>
    public bool ChangesSeveral => Changes.Count > 1;

    /// <summary>The changes as "set:key=value;…".</summary>
    public string Action =>
        "set:" + string.Join(';', Changes.Select(c => c.Key + "=" + c.Value switch
        {
            TemplateNumberValue n => n.Value.ToString("R", CultureInfo.InvariantCulture),
            TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
            TemplateBooleanValue b => b.Value ? "true" : "false",
            TemplateEnumValue e => e.Value,
            var other => other.ToString()
        }));
}

public static partial class SoapDishParameterResolver
{
    /// <summary>
    /// Message frames by code. The texts are not part of this source; the table is empty and
    /// <see cref="Phrase"/> returns the key for a missing entry.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Phrases { get; } = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.Ordinal));

    /// <summary>Argument fragments (part names, overflow causes…); empty for the same reason as <see cref="Phrases"/>.</summary>
    public static IReadOnlyDictionary<string, string> Fragments { get; } = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.Ordinal));

    /// <summary>Fragment text for a key; unknown keys pass through.</summary>
    public static string Fragment(string key) => Fragments.TryGetValue(key, out var text) ? text : key;

    /// <summary>Phrase frame formatted with the invariant culture; a missing frame gives the bare key.</summary>
    public static string Phrase(string key, params object[] args)
    {
        var frame = Phrases.TryGetValue(key, out var text) ? text : key;
        // With no arguments the frame is returned untouched, so braces in it are never parsed. A
        // frame whose placeholders do not fit the arguments, such as {2} with only two arguments,
        // throws FormatException, and the unformatted frame is returned instead.
        try { return args.Length == 0 ? frame : string.Format(CultureInfo.InvariantCulture, frame, args); }
        catch (FormatException) { return frame; }
    }

    /// <summary>Matches a name against the fragments, exactly or through a numeric {0} slot.</summary>
    public static (string Kind, int Index)? PartFragment(string name)
    {
        // Entries are tried in dictionary order and the first match wins; the returned Kind is the
        // fragment's key, not its text.
        foreach (var (kind, pattern) in Fragments)
        {
            // A pattern without a {0} slot must equal the whole name and always yields index 0.
            var slot = pattern.IndexOf("{0}", StringComparison.Ordinal);
            if (slot < 0)
            {
                if (name == pattern) return (kind, 0);
                continue;
            }
            // For a pattern "rib{0}", the prefix is "rib" and the suffix is empty, so "rib12"
            // gives index 12. The length test requires at least one character in the slot.
            var prefix = pattern[..slot];
            var suffix = pattern[(slot + 3)..];
            // NumberStyles.None accepts digits only, so a sign, whitespace or a value too large
            // for int makes the name fail to match.
            if (name.Length > prefix.Length + suffix.Length
                && name.StartsWith(prefix, StringComparison.Ordinal)
                && name.EndsWith(suffix, StringComparison.Ordinal)
                && int.TryParse(name[prefix.Length..^suffix.Length], NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                return (kind, index);
        }
        return null;
    }

    /// <summary>The style's name as the definition gives it.</summary>
    public static string ChineseName(string style) => SoapDishTemplateDefinition.StyleName(style);

    /// <summary>Step label of the clean-out motion (soap lifted, support lifted, support aside).</summary>
    public static string CleanLabel(SoapDishModel model, double progress)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Any step past 1 uses the step-2 label. When Lift is null, 0 is passed as the argument.
        var step = model.CleanPose(progress).Step;
        return step switch
        {
            0 => Phrase("clean.step0", R(model.Lift?.SoapRise ?? 0, 1)),
            1 => Phrase("clean.step1", R(model.Lift?.SupportRise ?? 0, 1)),
            _ => Phrase("clean.step2", R(model.Lift?.Aside ?? 0, 1)),
        };
    }

    /// <summary>
    /// Quantizes through a ten-decimal string so stored values carry no binary noise; for example,
    /// 0.1 + 0.2 (0.30000000000000004) becomes 0.3.
    /// </summary>
    private static double Q10(double v) => double.Parse(v.ToString("F10", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    /// <summary>
    /// Accepted with no changes and an empty message code: the values are already in the requested
    /// basis.
    /// </summary>
    private static SoapDishBasisChange Same() => new(true, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal), "", []);
    /// <summary>
    /// Not accepted, with no changes; the code and arguments only feed the message.
    /// </summary>
    private static SoapDishBasisChange Reject(string code, params string[] args) => new(false, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal), code, args);

    /// <summary>Switches the dimension basis keeping the physical size: to "soap" writes the margins, to "outer" the outer size.</summary>
    public static SoapDishBasisChange DimensionBasisSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (E(values, "dimBy") == to) return Same();
        // The physical width and depth in the current basis are what both branches keep constant.
        var (width, depth) = ResolveDims(values);
        if (to == "soap")
        {
            var (x, y) = SoapPose(values);
            var tw = N(values, "tw");
            // The margin is what remains of the width after two walls and the soap, split over
            // both sides. For example, width 100, tw 3 and soap 80 give (100 − 6 − 80) / 2 = 7.
            var ex = (width - 2 * tw - x) / 2;
            var ey = (depth - 2 * tw - y) / 2;
            // The negated comparisons also reject a NaN margin, which would fail every ordinary
            // comparison.
            if (!(ex >= Min("ex")) || !(ey >= Min("ey")) || ex > Max("ex") || ey > Max("ey"))
                return Reject("S-SDH-DIM-REJECT", R(width, 2), R(depth, 2), R(ex, 2), R(ey, 2));
            return new(true, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                ["dimBy"] = new TemplateEnumValue("soap"),
                ["ex"] = new TemplateNumberValue(Q10(ex)),
                ["ey"] = new TemplateNumberValue(Q10(ey)),
            }, "S-SDH-DIM-SOAP", [R(ex, 3), R(ey, 3)]);
        }
        // Any target other than "soap" lands here and writes the outer size in place of the
        // margins.
        return new(true, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["dimBy"] = new TemplateEnumValue("outer"),
            ["W"] = new TemplateNumberValue(Q10(width)),
            ["D"] = new TemplateNumberValue(Q10(depth)),
        }, "S-SDH-DIM-OUTER", [R(width, 3), R(depth, 3)]);
    }

    /// <summary>Switches the slope basis keeping the physical slope; only the target basis's input is written.</summary>
    public static SoapDishBasisChange SlopeBasisSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (E(values, "dr.by") == to) return Same();
        var s = SlopeOf(values);
        // A NaN, infinite or non-positive slope length, or a non-finite rise or angle, rejects the
        // switch before anything is written.
        if (!double.IsFinite(s.Length) || s.Length <= 0 || !double.IsFinite(s.Rise) || !double.IsFinite(s.Angle))
            return Reject("S-SDH-SLOPE-REJECT");
        // Any target other than "rise" is treated as "angle".
        return to == "rise"
            ? new(true, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                ["dr.by"] = new TemplateEnumValue("rise"),
                ["dr.dh"] = new TemplateNumberValue(Q10(s.Rise)),
            }, "S-SDH-SLOPE-RISE", [R(s.Rise, 3), R(s.Length, 2)])
            : new(true, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                ["dr.by"] = new TemplateEnumValue("angle"),
                ["dr.a"] = new TemplateNumberValue(Q10(s.Angle)),
            }, "S-SDH-SLOPE-ANGLE", [R(s.Angle, 3)]);
    }

    /// <summary>Suggested fixes for the issue at <paramref name="issueIndex"/>; none when it offers no fix rule.</summary>
    public static IReadOnlyList<SoapDishFix> Fixes(IReadOnlyDictionary<string, TemplateParameterValue> values, SoapDishModel model, int issueIndex, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        // An index out of range gives an empty list rather than an exception.
        if (issueIndex < 0 || issueIndex >= model.Issues.Count) return [];
        var issue = model.Issues[issueIndex];
        // The context at the issue's own index supplies the rule name; a null rule means no fix is
        // offered.
        var gen = model.Contexts[issueIndex].FixGen;
        return gen is null ? [] : Verify(values, issue.Code, issue.ParameterId, Candidates(values, model, gen), token);
    }

    /// <summary>Suggested fixes for the warning note at <paramref name="noteIndex"/>.</summary>
    public static IReadOnlyList<SoapDishFix> FixesForNote(IReadOnlyDictionary<string, TemplateParameterValue> values, SoapDishModel model, int noteIndex, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        if (noteIndex < 0 || noteIndex >= model.Notes.Count) return [];
        var note = model.Notes[noteIndex];
        return note.FixGen is null ? [] : Verify(values, note.Code, note.Field, Candidates(values, model, note.FixGen), token);
    }

    /// <summary>
    /// Keys listed as integers are rounded to int with Math.Round (banker's rounding, so 2.5
    /// becomes 2); all other keys are quantized by Q10. A key given twice makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> Set(params (string Key, double Value)[] changes)
        => changes.ToDictionary(c => c.Key, c => SoapDishTemplateDefinition.IntegerKeys.Contains(c.Key)
            ? (TemplateParameterValue)new TemplateIntegerValue((int)Math.Round(c.Value)) : new TemplateNumberValue(Q10(c.Value)), StringComparer.Ordinal);

    /// <summary>Candidate changes for a fix rule, tried in order by <see cref="Verify"/>.</summary>
    private static List<(string Code, string[] Args, Dictionary<string, TemplateParameterValue> Changes)> Candidates(IReadOnlyDictionary<string, TemplateParameterValue> values, SoapDishModel m, string gen)
    {
        // Order matters, because Verify uses list position as the tie-break between equally good
        // fixes.
        var list = new List<(string, string[], Dictionary<string, TemplateParameterValue>)>();
        switch (gen)
        {
            case "rBig":
                // The radius is floored to one decimal of the smaller of Hw and Hd, so 12.37
                // becomes 12.3. The message argument uses the unfloored value.
                list.Add(("fix.radius", [R(Math.Min(m.Hw, m.Hd), 2)], Set(("r", Math.Floor(Math.Min(m.Hw, m.Hd) * 10) / 10))));
                break;
            case "sill0":
                list.Add(("fix.sill0", [], Set(("dr.hs", 0))));
                // Two alternatives are offered: drop the sill height to 0, or set the keep flag
                // instead.
                list.Add(("fix.keep", [], new(StringComparer.Ordinal) { ["dr.keep"] = new TemplateBooleanValue(true) }));
                break;
            case "raiseWall":
                // When Two holds, the wall must reach the higher of Zs plus the locate minimum
                // (plus lip thickness when a lip opening exists) and ZTop. Otherwise it must reach
                // ZRib plus the lip minimum.
                var need = m.Two ? Math.Max(m.Zs + SoapDishTemplateDefinition.LocateMinimum + (m.LipOpening is null ? 0 : SoapDishTemplateDefinition.LipThickness), m.ZTop) : m.ZRib + SoapDishTemplateDefinition.LipMinimum;
                // The height is rounded up to 0.1, so a need of 23.41 proposes 23.5.
                list.Add(("fix.raiseWall", [R(Math.Ceiling(need * 10) / 10, 1)], Set(("H", Math.Ceiling(need * 10) / 10))));
                break;
            case "raiseSeat":
                var h = N(values, "H");
                // Each whole-step seat height above the current one is tried while it stays within
                // its maximum and Tb + hs + GridThickness still fits under H (with Eps slack). A
                // final fallback raises H and t.hs together by 2.
                for (var hs = N(values, "t.hs") + 1; hs <= Max("t.hs") && m.Tb + hs + m.GridThickness <= h + Eps; hs += 1)
                    list.Add(("fix.raiseSeat", [R(hs, 1)], Set(("t.hs", hs))));
                list.Add(("fix.raiseSeat.2", [R(h + 2, 1)], Set(("H", h + 2), ("t.hs", N(values, "t.hs") + 2))));
                break;
            case "capShort":
                // Ten candidates raise H and t.hs by the same 2 to 20, which keeps their
                // difference unchanged.
                for (var dh = 2; dh <= 20; dh += 2)
                    list.Add(("fix.capShort", [R(N(values, "H") + dh, 1)], Set(("H", N(values, "H") + dh), ("t.hs", N(values, "t.hs") + dh))));
                break;
            case "slotsOver":
                // The current count is rounded, then every lower count down to 1 is proposed, so 5
                // gives 4, 3, 2, 1. A count of 1 or less proposes nothing.
                for (var n = (int)Math.Round(N(values, "g.n")) - 1; n >= 1; n--)
                    list.Add(("fix.slots", [n.ToString(CultureInfo.InvariantCulture)], Set(("g.n", n))));
                break;
            case "ribsOver":
                // Rib counts stop at 2, not 1.
                for (var n = (int)Math.Round(N(values, "rb.n")) - 1; n >= 2; n--)
                    list.Add(("fix.ribs", [n.ToString(CultureInfo.InvariantCulture)], Set(("rb.n", n))));
                break;
            case "spoutReach":
                // The tip has to pass the counter edge: a spout 1 longer than the edge distance.
                var ls = Math.Ceiling((N(values, "env.x") + 1) * 10) / 10;
                if (ls <= Max("dr.ls")) list.Add(("fix.spout", [R(ls, 1)], Set(("dr.ls", ls))));
                break;
        }
        return list;
    }

    /// <summary>
    /// Keeps candidates that clear the code on its field without raising a new error code; those
    /// leaving no error first, at most three.
    /// </summary>
    private static IReadOnlyList<SoapDishFix> Verify(IReadOnlyDictionary<string, TemplateParameterValue> values, string code, string field, List<(string Code, string[] Args, Dictionary<string, TemplateParameterValue> Changes)> candidates, CancellationToken token)
    {
        // This baseline is what a candidate's new issue and warning codes are compared against.
        var before = EvaluateCached(values, token);
        var beforeIssues = before.Issues.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        var beforeWarns = before.Notes.Where(n => n.Level == "warn").Select(n => n.Code).ToHashSet(StringComparer.Ordinal);
        var fixes = new List<(SoapDishFix Fix, int Order)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var ci = 0; ci < candidates.Count; ci++)
        {
            token.ThrowIfCancellationRequested();
            var (fixCode, args, changes) = candidates[ci];
            var resolved = SyncDerived(Apply(values, changes));
            // Candidates whose applied and synced inputs give the same key are evaluated once; the
            // first one keeps its place.
            if (!seen.Add(InputKey(resolved))) continue;
            var after = EvaluateCached(resolved, token);
            // A candidate fails while the same code stays on the same field, whether as an issue
            // or as a warn-level note.
            var residual = after.Issues.Any(i => i.Code == code && i.ParameterId == field)
                || after.Notes.Any(n => n.Level == "warn" && n.Code == code && n.Field == field);
            // Any issue code absent from the baseline disqualifies the candidate. New warnings are
            // tolerated but listed on the fix.
            if (residual || after.Issues.Any(i => !beforeIssues.Contains(i.Code))) continue;
            var newWarnings = after.Notes.Where(n => n.Level == "warn" && !beforeWarns.Contains(n.Code)).Select(n => n.Code).Distinct().ToList();
            // RemainingCount counts every issue left after the change, not only the targeted one.
            fixes.Add((new SoapDishFix(code, field, fixCode, args, Phrase(fixCode, args), changes, after.Issues.Count, newWarnings), ci));
        }
        // Fixes that leave zero issues come first, then candidate order (OrderBy is stable), and
        // at most three are kept.
        return [.. fixes.OrderBy(x => x.Fix.RemainingCount > 0 ? 1 : 0).ThenBy(x => x.Order).Select(x => x.Fix).Take(3)];
    }

    /// <summary>Resolution with field activity, issues (copied to the related fields) and optional fix hints.</summary>
    public static TemplateParameterResolution Resolve(IReadOnlyDictionary<string, TemplateParameterValue> values, bool withFixes = false, CancellationToken token = default)
        => ResolveCore(values, withFixes, copy => EvaluateCached(copy, token), token);

    /// <summary>Resolution answered from the cache alone; without issues when the model is not cached.</summary>
    public static TemplateParameterResolution ResolveQuick(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => ResolveCore(values, false, TryCached, CancellationToken.None);

    private static TemplateParameterResolution ResolveCore(IReadOnlyDictionary<string, TemplateParameterValue> values, bool withFixes,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, SoapDishModel?> evaluate, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(values);
        var definition = SoapDishTemplateDefinition.Definition;
        // The resolution wraps this copy, so the caller's dictionary is never modified.
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Every field starts inactive, with the definition's limits.
        var fields = definition.Parameters.ToDictionary(p => p.Id, p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        var structural = TemplateParameterValidator.Validate(definition, copy).Issues;
        var suggestions = new Dictionary<string, string>(StringComparer.Ordinal);
        TemplateParameterResolution Result(IReadOnlyList<TemplateValidationIssue> issues) => new(
            new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
            new ReadOnlyDictionary<string, TemplateResolvedField>(fields),
            issues.ToArray(),
            new ReadOnlyDictionary<string, string>(suggestions));
        // A missing parameter or a type, finiteness, allow-list or unknown-key issue stops here:
        // only structural issues are reported, no evaluation runs, and every field stays inactive.
        if (definition.Parameters.Any(p => !copy.ContainsKey(p.Id)) || structural.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown"))
            return Result(structural);
        var visible = new HashSet<string>(ActiveKeys(copy), StringComparer.Ordinal) { "style", "s.shape", "s.rot", "dimBy", "dr.dir", "t.notch", "s.wmin.set" };
        // Draining styles expose the slope basis, environment and keep controls; other styles
        // expose the w.* settings.
        if (SoapDishTemplateDefinition.Drains(E(copy, "style"))) visible.UnionWith(["dr.by", "env.mode", "dr.keep"]);
        else visible.UnionWith(["w.lv.set", "w.tgt.set"]);
        // Every style except S01 shows t.feet.
        if (E(copy, "style") != "S01") visible.Add("t.feet");
        foreach (var id in visible)
            if (fields.TryGetValue(id, out var field)) fields[id] = field with { IsActive = true };
        var model = evaluate(copy);
        // When no model comes back, as on a cache miss in ResolveQuick, no issues are returned at
        // all, structural ones included.
        if (model is null) return Result([]);
        if (withFixes)
            for (var index = 0; index < model.Issues.Count; index++)
                if (Fixes(copy, model, index, token) is { Count: > 0 } hints) suggestions.TryAdd(hints[0].Field, hints[0].Action);
        var issues = new List<TemplateValidationIssue>(model.Issues);
        // Each issue is also copied to the related fields named in its context, but only to fields
        // the definition knows and only if that field does not already carry the same code.
        for (var index = 0; index < model.Issues.Count && index < model.Contexts.Count; index++)
            foreach (var also in model.Contexts[index].Also ?? [])
                if (fields.ContainsKey(also) && !issues.Any(i => i.ParameterId == also && i.Code == model.Issues[index].Code))
                    issues.Add(model.Issues[index] with { ParameterId = also });
        return Result(issues);
    }
}
