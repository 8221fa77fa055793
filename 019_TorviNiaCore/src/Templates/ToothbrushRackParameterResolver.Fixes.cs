/*
 * Offers one-step parameter repairs for a model issue or for a panel note. Both entry points take
 * a FixGen name and a context, build candidate edit sets with Candidates, and pass them to Verify
 * with the issue and a flag. The flag is false for model issues and true for notes. Candidates
 * maps each generator name to at most one edit set with its phrase key and arguments. Unknown
 * names, and guarded cases whose conditions fail, give no candidate.
 */
namespace TorviNia.Core.Templates;

public static partial class ToothbrushRackParameterResolver
{
    /// <summary>
    /// Verified one-step repairs for issue <paramref name="index"/> of the model, chosen by the
    /// fix generator in its context; none for an issue without one.
    /// </summary>
    public static IReadOnlyList<ToothbrushRackFix> Fixes(IReadOnlyDictionary<string, TemplateParameterValue> values, ToothbrushRackModel model, int index, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        // Issues and Contexts are read in parallel by index, so the index must be valid in both. A
        // context without FixGen gives an empty result.
        if (index < 0 || index >= model.Issues.Count || index >= model.Contexts.Count || model.Contexts[index].FixGen is not { } gen)
            return Array.Empty<ToothbrushRackFix>();
        var issue = model.Issues[index];
        var ctx = model.Contexts[index];
        var cands = Candidates(values, model, gen, ctx);
        // An empty candidate list returns at once, without calling Verify.
        return cands.Count == 0 ? Array.Empty<ToothbrushRackFix>() : Verify(values, issue, ctx, cands, false, token);
    }

    /// <summary>
    /// Verified one-step repairs for a panel warning with a fix generator: the same generators as
    /// <see cref="Fixes"/>, run at the note's position; a candidate must clear that warning there
    /// without adding an issue.
    /// </summary>
    public static IEnumerable<ToothbrushRackFix> NoteFixes(IReadOnlyDictionary<string, TemplateParameterValue> values, ToothbrushRackModel model, Models.ToothbrushRackNote note, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(note);
        if (note.FixGen is not { } gen) return Array.Empty<ToothbrushRackFix>();
        // A note has no stored context, so a fresh one is made from its generator and position
        // only.
        var ctx = new ToothbrushRackIssueContext(FixGen: gen, Position: note.Position);
        var cands = Candidates(values, model, gen, ctx);
        return cands.Count == 0 ? Array.Empty<ToothbrushRackFix>()
            : Verify(values, new TemplateValidationIssue(note.Field, note.Code, note.Message), ctx, cands, true, token);
    }

    private static List<(string Param, object[] Values, Dictionary<string, TemplateParameterValue> After)> Candidates(
        IReadOnlyDictionary<string, TemplateParameterValue> values, ToothbrushRackModel model, string gen, ToothbrushRackIssueContext ctx)
    {
        var cands = new List<(string Param, object[] Values, Dictionary<string, TemplateParameterValue> After)>();
        // Each candidate holds the phrase key, its arguments and the edits as an ordinal
        // dictionary. Repeating an id within one call would make ToDictionary throw.
        void Add(string phrase, object[] args, params (string Id, TemplateParameterValue V)[] edits) =>
            cands.Add((phrase, args, edits.ToDictionary(e => e.Id, e => e.V, StringComparer.Ordinal)));
        (string, TemplateParameterValue) Num(string id, double v) => (id, new TemplateNumberValue(v));
        // Up and Down round to one decimal, toward larger and smaller values. For example,
        // Up(2.31) gives 2.4 and Down(2.39) gives 2.3. Eps keeps a value sitting within float
        // noise of a tenth from moving a step.
        double Up(double v) => Math.Ceiling(v * 10 - Eps) / 10;
        double Down(double v) => Math.Floor(v * 10 + Eps) / 10;
        // K gives the per-brush parameter key for the context's position, or null when the context
        // has no position. who is empty in that case.
        string? K(string field) => ctx.Position is { } p ? BrushKey(values, p, field) : null;
        string who = ctx.Position is { } at ? PositionLabel(values, at) : "";
        var l = model.Levels;
        switch (gen)
        {
            case "countMax":
                Add("Fix.C-TBR-COUNT-MAX", [], ("n", new TemplateIntegerValue(4)));
                break;
            case "rowsNeedTwo":
                Add("Fix.C-TBR-ROWS-NEED-TWO", [], ("lay", new TemplateEnumValue("row")));
                break;
            case "layNoRoom":
                Add("Fix.C-TBR-LAY-NO-ROOM.3", [R(N(values, "h.px"), 2)], ("layBy", new TemplateEnumValue("pitch")));
                break;
            case "rBig":
                // The radius is capped at the smaller of Hw and Hd, rounded down. Example: Hw 5.27
                // and Hd 6 give r = 5.2.
                Add("Fix.C-TBR-R-BIG", [R(Down(Math.Min(model.Hw, model.Hd)), 2)], Num("r", Down(Math.Min(model.Hw, model.Hd))));
                break;
            case "drainBlocked":
                Add("Fix.C-TBR-DRAIN-BLOCKED", [R(2, 2)], Num("hFt", 2));
                break;
            // When a when-guard fails, no case matches and no candidate is added.
            case "guideLow" when l is not null:
                // H is raised by the gap between ZRest + RingHeight + 1 and the guide bottom,
                // rounded up. Example: H 100, ZRest 10, RingHeight 5 and ZGuideBottom 12 give 100
                // + 10 + 5 + 1 − 12 = 104.
                var h = Up(N(values, "H") + l.ZRest + model.RingHeight + 1 - l.ZGuideBottom);
                Add("Fix.C-TBR-GUIDE-LOW", [R(h, 2)], Num("H", h));
                break;
            case "headPlate" when ctx.Position is { } hp && model.Heads.TryGetValue(hp, out var head) && double.IsFinite(head.Z0):
                // H is lowered so that TopZ + 1 comes down to the head's Z0, rounded down.
                // Example: H 120, TopZ 118 and Z0 115 give 120 − 4 = 116.
                var top = Down(N(values, "H") - (model.TopZ + 1 - head.Z0));
                Add(model.Form == "holes" ? "Fix.C-TBR-HEAD-PLATE" : "Fix.C-TBR-HEAD-PLATE.2", [R(top, 2), R(1, 2)], Num("H", top));
                break;
            // This applies only when the position has a "dd" key and its "hm" field is not
            // "manual". A non-null K("dd") means a position exists, so K("hm") is not null either.
            case "passTight" when K("dd") is { } dd && E(values, K("hm")!) != "manual":
                Add("Fix.C-TBR-PASS-TIGHT.3", [who], Num(dd, 0.8));
                break;
            case "tailTight":
                Add("Fix.C-TBR-TAIL-TIGHT.2", [], Num("t.dd", 1));
                break;
            case "cellSealed":
                Add("Fix.C-TBR-CELL-SEALED", [], Num("d.sw", 3));
                break;
            case "fitNone":
                Add("Fix.C-TBR-FIT-NONE", [], Num("tr.c", 0.3));
                break;
            // The repair switches the position's "use" flag on.
            case "holeNeedMeasure" when K("use") is { } use:
                Add("Fix.C-TBR-HOLE-NEED-MEASURE", [who], (use, new TemplateBooleanValue(true)));
                break;
        }
        return cands;
    }
}
