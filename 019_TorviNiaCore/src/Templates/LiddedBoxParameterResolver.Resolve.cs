/*
 * Works out which lidded-box template parameters apply to a given set of values, what numeric
 * bounds each one currently allows, and which suggested fixes go with each field. Resolve copies
 * the values, validates them, and marks fields active from the shape, basis, lid, grip, partition
 * and plate choices. It then narrows ranges using the wall thicknesses and the solved outer size,
 * and evaluates the model to set bounds for locked partition cells. Fixes walks the model's issues
 * and keeps up to three verified candidate fixes per issue, and Resolve keeps the first action per
 * field.
 */
using System.Collections.ObjectModel;

namespace TorviNia.Core.Templates;

public static partial class LiddedBoxParameterResolver
{
    public static TemplateParameterResolution Resolve(IReadOnlyDictionary<string, TemplateParameterValue> values, string? target = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var definition = LiddedBoxTemplateDefinition.Definition;
        // A new ordinal dictionary, so the values returned are not the caller's dictionary
        // instance.
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Every field starts inactive with its descriptor's bounds, and the Visible and SetRange
        // calls below only change this map.
        var fields = definition.Parameters.ToDictionary(p => p.Id, p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        IReadOnlyList<TemplateValidationIssue> initial = TemplateParameterValidator.Validate(definition, copy).Issues;
        // On a non-finite number or a type, finite, allowlist or unknown issue, the result returns
        // at once: every field stays inactive with its descriptor bounds, the issues come from
        // validation, and the fix map is empty.
        if (definition.Parameters.Any(p => copy[p.Id] is TemplateNumberValue { Value: var d } && !double.IsFinite(d)) || initial.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown"))
            return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy), new ReadOnlyDictionary<string, TemplateResolvedField>(fields), initial.ToArray(), new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()));

        var shape = E(copy, "shape");
        var basis = E(copy, "basis");
        var lid = E(copy, "lid");
        var grip = Grip(copy);
        var tw = N(copy, "tw");
        var tf = N(copy, "tf");
        // Visible can only switch fields on, so a false condition further down never hides a field
        // that an earlier call showed. For example, tT stays active for both C01 and C02.
        Visible(true, "usage", "shape", "lid", "basis", "tw", "tf", "surf", "refKind", LiddedBoxTemplateDefinition.GripKey(lid), HeightField(basis), "border.on");
        Visible(true, SizeFields(shape, basis).ToArray());
        bool partitions = LiddedBoxTemplateDefinition.ShapePartitions(shape);
        Visible(partitions, "r", "part.on");
        bool part = PartitionOn(copy);
        Visible(part, "td", "part.n", "part.ax");
        // Each cell's lock toggle is shown, but the lock value itself only appears when that
        // cell's toggle is set.
        if (part) foreach (var cell in CellIds(copy)) { Visible(true, LiddedBoxTemplateDefinition.LockOnId(cell)); Visible(B(copy, LiddedBoxTemplateDefinition.LockOnId(cell)), LiddedBoxTemplateDefinition.LockId(cell)); }
        Visible(lid == "C01", "tL", "tT", "c", "Lo");
        Visible(lid == "C02", "tT", "c", "Li", "ts2");
        Visible(lid == "C03", "ts", "cn", "cl", "ca", "tro", "tp", "tlip");
        Visible(lid == "C03" && grip == "tab", "tabL", "tabW");
        Visible(lid == "C03" && grip == "slot", "slotW", "slotD");
        Visible(lid == "C04", "tL", "tT", "P", "Le", "thd", "cr", "cf", "trw", "gRibW", "gRibE", "gRibP");
        Visible(HasKnob(copy), "kd", "kh"); Visible(HasNotch(copy), "nW", "nH");
        Visible(E(copy, "surf") == "ribs", "ribW", "ribE", "ribP");
        Visible(B(copy, "border.on"), "border.w", "border.inset");
        // Any target other than front, including null, resolves the top plate.
        var plate = target == "front" ? "front" : "top";
        Visible(true, LiddedBoxTemplateDefinition.TextId(plate, "on"), LiddedBoxTemplateDefinition.DecoId(plate, "kind"));
        bool text = B(copy, LiddedBoxTemplateDefinition.TextId(plate, "on"));
        Visible(text, LiddedBoxTemplateDefinition.TextId(plate, "text"), LiddedBoxTemplateDefinition.TextId(plate, "wrap"), LiddedBoxTemplateDefinition.TextId(plate, "align"), LiddedBoxTemplateDefinition.TextId(plate, "ls"), LiddedBoxTemplateDefinition.TextId(plate, "lg"), LiddedBoxTemplateDefinition.TextId(plate, "hm"), LiddedBoxTemplateDefinition.TextId(plate, "relief"), LiddedBoxTemplateDefinition.TextId(plate, "dx"), LiddedBoxTemplateDefinition.TextId(plate, "dy"));
        Visible(text && TextActive(copy, plate), LiddedBoxTemplateDefinition.TextId(plate, "font"));
        Visible(text && E(copy, LiddedBoxTemplateDefinition.TextId(plate, "hm")) == "custom", LiddedBoxTemplateDefinition.TextId(plate, "th"));
        string kind = E(copy, LiddedBoxTemplateDefinition.DecoId(plate, "kind"));
        bool decorated = kind == "pattern";
        // With text on, the text relief decides; otherwise only a top-plate pattern with engraved
        // prelief counts as engraved.
        bool engraved = text ? E(copy, LiddedBoxTemplateDefinition.TextId(plate, "relief")) == "engraved" : plate == "top" && decorated && E(copy, LiddedBoxTemplateDefinition.DecoId("top", "prelief")) == "engraved";
        Visible(text || decorated, LiddedBoxTemplateDefinition.TextId(plate, engraved ? "dep" : "rel"));
        Visible(plate == "top" && decorated && E(copy, LiddedBoxTemplateDefinition.DecoId("top", "prelief")) == "engraved", LiddedBoxTemplateDefinition.TextId("top", "dep"));
        Visible(decorated, LiddedBoxTemplateDefinition.DecoId(plate, "pat"), LiddedBoxTemplateDefinition.DecoId(plate, "psz"));
        Visible(decorated && E(copy, LiddedBoxTemplateDefinition.DecoId(plate, "psz")) == "custom", LiddedBoxTemplateDefinition.DecoId(plate, "ps"));
        if (plate == "top")
        {
            Visible(kind != "none", LiddedBoxTemplateDefinition.DecoId("top", "comp")); Visible(decorated, LiddedBoxTemplateDefinition.DecoId("top", "prelief")); Visible(kind == "ribbon", LiddedBoxTemplateDefinition.DecoId("top", "ribAx"));
            Visible(kind == "ribbon" || (kind == "bow" && B(copy, LiddedBoxTemplateDefinition.DecoId("top", "bowRib"))), LiddedBoxTemplateDefinition.DecoId("top", "ribbonW"));
            Visible(kind == "ribbon" || kind == "bow", LiddedBoxTemplateDefinition.DecoId("top", "drel"));
            Visible(kind == "bow", LiddedBoxTemplateDefinition.DecoId("top", "bowL"), LiddedBoxTemplateDefinition.DecoId("top", "bowRib"));
        }
        else Visible(decorated && text, LiddedBoxTemplateDefinition.DecoId("front", "lay"));

        // Only lid C02 takes Li off the inner height range.
        double li = lid == "C02" ? N(copy, "Li") : 0;
        // Inner sizes are the outer limits minus the walls on both sides. With tw 2, Wn gets 31 to
        // 196, still clipped by the descriptor's own bounds.
        SetRange("Wn", 35 - 2 * tw, 200 - 2 * tw);
        SetRange("Dn", 30 - 2 * tw, 160 - 2 * tw);
        SetRange("Sn", 35 - 2 * tw, 160 - 2 * tw);
        SetRange("Dmn", 35 - 2 * tw, 140 - 2 * tw);
        // Example: with tf 2 and Li 3, Hn is limited to 15 to 155.
        SetRange("Hn", 20 - tf - li, 160 - tf - li);
        var (width, depth, _, total) = SolveOuter(copy);
        // Skipped when the solved width or depth is not finite, so r keeps its descriptor maximum.
        if (partitions && double.IsFinite(width) && double.IsFinite(depth)) SetRange("r", null, Math.Min(width, depth) / 2 - 0.01);
        if (double.IsFinite(total)) { SetRange("Lo", null, total - 2); SetRange("Li", null, total - tf - 1); }

        var model = Evaluate(copy);
        if (part)
        {
            if (model.Partition is { } partition)
                foreach (var cell in CellIds(copy).Where(n => B(copy, LiddedBoxTemplateDefinition.LockOnId(n))))
                {
                    var cells = CellIds(copy);
                    var prior = cells.Where(n => n != cell && B(copy, LiddedBoxTemplateDefinition.LockOnId(n))).Sum(n => N(copy, LiddedBoxTemplateDefinition.LockId(n)));
                    var open = cells.Count(n => n != cell && !B(copy, LiddedBoxTemplateDefinition.LockOnId(n)));
                    // Every other open cell reserves 12, and locked cells use up their own values.
                    // For example, with Available 100, one other cell locked at 30 and one open,
                    // the maximum is 58 plus Eps. The minimum sits just under that same 12.
                    SetRange(LiddedBoxTemplateDefinition.LockId(cell), 11.9995, open > 0 ? partition.Available - prior - 12 * open + Eps : partition.Available - prior + Eps);
                }
        }
        var byField = new Dictionary<string, string>(StringComparer.Ordinal);
        // TryAdd keeps the first fix listed for a field and ignores later ones.
        foreach (var fix in Fixes(copy, model)) byField.TryAdd(fix.Field, fix.Action);
        // The issues here come from the evaluated model, not from the earlier validation pass.
        return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy), new ReadOnlyDictionary<string, TemplateResolvedField>(fields), model.Issues, new ReadOnlyDictionary<string, string>(byField));

        void Visible(bool visible, params string[] ids) { if (!visible) return; foreach (var id in ids) fields[id] = fields[id] with { IsActive = true }; }
        void SetRange(string id, double? minimum, double? maximum)
        {
            var descriptor = definition.Parameters.First(n => n.Id == id);
            var field = fields[id];
            // The lower bound is raised to the descriptor minimum, but if it then exceeds the
            // requested maximum it drops to that maximum. The upper bound is clipped to the
            // descriptor maximum. The parameter must exist and have both bounds, because First and
            // Value throw otherwise.
            fields[id] = field with { Minimum = Math.Max(descriptor.Minimum!.Value, minimum ?? descriptor.Minimum!.Value) is var lower && maximum is { } upper && lower > upper ? upper : Math.Max(descriptor.Minimum!.Value, minimum ?? descriptor.Minimum!.Value), Maximum = Math.Min(descriptor.Maximum!.Value, maximum ?? descriptor.Maximum!.Value) };
        }
    }

    /// <summary>
    /// The 1e-7 nudge absorbs binary error. For example, 0.3 / 0.1 evaluates just below 3, and
    /// without it the result would floor to 2 steps.
    /// </summary>
    private static double Floor(double value, double step) => Math.Floor(value / step + 1e-7) * step;
    /// <summary>
    /// Mirrors Floor: a quotient landing just above a whole step is pulled back so it does not ceil
    /// up a further step.
    /// </summary>
    private static double Ceil(double value, double step) => Math.Ceiling(value / step - 1e-7) * step;
    /// <summary>
    /// Midpoints round away from zero, so 2.5 at 0 digits gives 3, not the default banker's 2.
    /// </summary>
    private static double Round(double value, int digits) => Math.Round(value, digits, MidpointRounding.AwayFromZero);

    public static IReadOnlyList<LiddedBoxFix> Fixes(IReadOnlyDictionary<string, TemplateParameterValue> values, LiddedBoxModel? evaluated = null)
    {
        // Callers that already hold an evaluated model pass it in to avoid evaluating twice.
        var model = evaluated ?? Evaluate(values);
        var seen = new List<LiddedBoxFix>();
        if (model.IsValid) return seen;
        for (int index = 0; index < model.Issues.Count; index++)
        {
            var issue = model.Issues[index];
            // An issue with no matching context entry gets an empty context instead of an index
            // error.
            var context = index < model.Contexts.Count ? model.Contexts[index] : new(null, null, 0, 0, null);
            // An issue is skipped once a recorded fix carries the same code and has Field equal to
            // this issue's parameter.
            if (seen.Any(f => f.IssueCode == issue.Code && f.Field == issue.ParameterId)) continue;
            int count = 0;
            foreach (var (reason, changed, replacement, field) in FixCandidates(values, model, issue, context))
            {
                // At most three fixes are kept per issue. Candidates that fail Verify do not count
                // toward that limit.
                if (count >= 3) break;
                if (Verify(values, field, issue, context) is { } value)
                {
                    seen.Add(new(issue.Code, issue.ParameterId, reason, changed, replacement, field, value));
                    count++;
                }
            }
        }
        return seen;
    }
}
