namespace TorviNia.Core.Templates;

public static partial class StencilParameterResolver
{
    /// <summary>Plans a switch to another preset (Bookmark/HandStamp PresetSwitch form): the draft is
    /// the preset with the adopted references, observations, output pose, records and the other
    /// source's outer data carried over, plus the lines of Stencil's switch.preset.* phrases.</summary>
    public static StencilSwitchPlan PresetSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string presetId,
        bool importBusy = false, bool edit2DOpen = false,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, StencilSwitchEvaluation>? evaluate = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(presetId);
        var draft = StencilTemplateDefinition.CreatePreset(presetId);
        // The tr block is always carried over; a sourced reference (pen, paper, obstacle) is carried
        // over unless its source is demo and the preset leaves its on state unchanged.
        foreach (var reference in StencilTemplateDefinition.SourcedReferenceKeys.Append("tr"))
            if (reference == "tr" || Source(values, reference) != "demo" || RefOn(values, reference) != RefOn(draft, reference))
                foreach (var (key, value) in values)
                    if (key.StartsWith(reference + ".", StringComparison.Ordinal) || (reference == "tr" && key == "tr"))
                        draft[key] = value;
        foreach (var (key, value) in values)
            if (key.StartsWith("mv.", StringComparison.Ordinal) || key.StartsWith("out.", StringComparison.Ordinal)
                || key is "id.log" or "res.lost"
                || StencilTemplateDefinition.EvidenceKinds.Any(kind => key.StartsWith(kind + ".", StringComparison.Ordinal)))
                draft[key] = value;
        // The drawn and imported outer data stay dormant when the preset brings none of its own.
        foreach (var key in new[] { "o.draw", "o.svg" })
            if (T(draft, key).Length == 0 && T(values, key).Length > 0) draft[key] = values[key];
        var draw = (Items(values) ?? []).Where(i => i.Namespace == DrawNamespace).ToList();
        // Drawn openings go first, ahead of the preset's items, unless the preset's art source is the
        // draw namespace.
        var keepDraw = draw.Count > 0 && ArtSource(draft) != DrawNamespace;
        if (keepDraw)
            draft["i.items"] = new TemplateTextValue(FormatItems(draw.Concat(Items(draft) ?? [])));

        var current = T(values, "preset");
        List<string> lines = [
            Phrase("switch.preset.line", current.Length > 0 ? current : Phrase("switch.preset.custom"), presetId, StencilTemplateDefinition.PresetName(presetId)),
            Phrase("switch.preset.body", StructureLabel(values), StructureLabel(draft)),
            Phrase("switch.preset.outer", OuterLabel(values), OuterLabel(draft)),
            Phrase("switch.preset.art", ArtLabel(values), ArtLabel(draft)) + (keepDraw ? Phrase("switch.preset.keepDraw", draw.Count) : ""),
            Phrase("switch.preset.keep"),
        ];
        if (importBusy) lines.Add(Phrase("switch.preset.import"));
        if (edit2DOpen) lines.Add(Phrase("switch.preset.edit2d"));
        // No records line: the preset carries the record settings over unchanged (DimensionSwitch's
        // evaluation lines otherwise).
        var ok = true;
        if (evaluate is not null)
        {
            var before = evaluate(values);
            var after = evaluate(draft);
            if (before.Envelope is { } a && after.Envelope is { } b) lines.Add(Phrase("switch.envelope", Size(a), Size(b)));
            ok = after.ErrorHeads.Count == 0;
            lines.Add(ok ? Phrase("switch.after.ok") : Phrase("switch.after.errors", string.Join("；", after.ErrorHeads.Take(2))));
        }
        return new StencilSwitchPlan("preset", Phrase("switch.preset.title", presetId, StencilTemplateDefinition.PresetName(presetId)), lines, draft, ok);
    }

    /// <summary>The structure a preset sets (switch.preset.body: its bridges and locating holes), from
    /// the label.bridges / label.holes / label.noHoles phrases.</summary>
    private static string StructureLabel(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var holes = HoleOn(values) ? Holes(values)?.Count ?? 0 : 0;
        return Phrase("label.bridges", Bridges(values)?.Count ?? 0) + "＋"
            + (holes > 0 ? Phrase("label.holes", holes) : Phrase("label.noHoles"));
    }
}
