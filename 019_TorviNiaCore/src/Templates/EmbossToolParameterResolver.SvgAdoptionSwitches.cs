/*
 * Builds the records and summaries for an SVG read, and the "switch plans" that preview a
 * parameter change before it is applied. For SVG, an adoption record captures the current read's
 * key, kept element ids and loss entries, and SvgAdoptState later compares that saved record with
 * a fresh read. Localize and SvgDescribe turn loss and diagnostic codes into display text through
 * Phrase. Each plan method reads the caller's values, builds a separate draft dictionary, and
 * writes explanatory lines. It then hands both dictionaries to AddRecordAndEvaluationLines, which
 * adds record notes and, when an evaluator is supplied, decides whether the draft is acceptable.
 */
using System.Globalization;

namespace TorviNia.Core.Templates;

public static partial class EmbossToolParameterResolver
{
    /// <summary>
    /// Records the adoption under rule 1, which is the rule SvgAdoptState requires. Only the ids of
    /// kept items and the (Code, Element) pairs of losses are stored; the loss text is not. The
    /// timestamp is converted to UTC and written to whole seconds with a literal Z, in invariant
    /// culture.
    /// </summary>
    public static CookieCutterSvgAdoption SvgAdoption(string contentId, CookieCutterSvgRead read, string role, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(read);
        var key = SvgAdoptKey(contentId, read, role);
        return new CookieCutterSvgAdoption(
            key,
            1,
            role,
            [.. read.Keep.Select(k => k.Item1)],
            [.. read.Loss.Select(x => (x.Code, x.Element))],
            at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Reports whether a saved adoption still covers this read. The key is recomputed from the same
    /// inputs SvgAdoption uses, so any change in content id, read or role makes an older record
    /// fail to match.
    /// </summary>
    public static CookieCutterSvgAdoptState SvgAdoptState(string contentId, CookieCutterSvgRead read, string role, CookieCutterSvgAdoption? saved)
    {
        ArgumentNullException.ThrowIfNull(read);
        // A read with no losses needs no adoption, so the state is returned without computing a
        // key.
        if (read.Loss.Count == 0) return new CookieCutterSvgAdoptState(false, true, false, null);
        var key = SvgAdoptKey(contentId, read, role);
        // A match requires the same key, rule 1 and the same role; a null saved record never
        // matches.
        var ok = saved is not null && saved.Key == key && saved.Rule == 1 && saved.Role == role;
        // The third flag is true only when a record exists but does not match, which separates a
        // stale record from a missing one (both have ok false).
        return new CookieCutterSvgAdoptState(true, ok, saved is not null && !ok, key);
    }

    public static (IReadOnlyList<(string id, string detail)> Keep, IReadOnlyList<(string code, string text)> Loss) SvgDescribe(CookieCutterSvgRead read)
    {
        ArgumentNullException.ThrowIfNull(read);
        // Rows are kept in the order their element first appears, so the output follows the order
        // of the losses.
        var loss = new List<(string element, List<string> whys)>();
        foreach (var item in read.Loss)
        {
            var element = item.Element.Length > 0 ? item.Element : Phrase("svg.fileEl");
            // When no row exists yet, FirstOrDefault returns a default tuple whose whys list is
            // null; that null is the "not found" signal tested below.
            var row = loss.FirstOrDefault(x => x.element == element);
            if (row.whys is null)
            {
                row = (element, []);
                loss.Add(row);
            }

            // row is a copied tuple, but its list is shared with the stored row, so adding here
            // updates the entry in loss. Repeated reasons are dropped, e.g. losses (path, A),
            // (path, B), (path, A) give one row "path" with "A、B".
            if (!row.whys.Contains(item.Why))
                row.whys.Add(item.Why);
        }

        return (
            read.Keep,
            loss.Select(x => (x.element, string.Join("、", x.whys))).ToList());
    }

    public static string SvgNoneMessage(string role)
    {
        // Any role other than SvgRoleOuter gets the inner message.
        return Phrase(role == SvgRoleOuter ? "svg.none.outer" : "svg.none.inner");
    }

    public static string SvgLossWhy(string code)
    {
        // An unknown code is shown as the raw code rather than failing.
        return Phrases.TryGetValue("svg.loss." + code, out var value) ? value : code;
    }

    /// <summary>
    /// Returns a copy of the read with kept, lost and diagnostic texts rebuilt in the current
    /// phrase language; the parsed items themselves are not changed.
    /// </summary>
    private static CookieCutterSvgRead Localize(CookieCutterSvgRead read)
    {
        var byId = read.Parsed.Items.GroupBy(x => x.Id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var keep = new List<(string, string)>();
        foreach (var item in read.Parsed.Items)
        {
            // A filled item counts as kept only if it has closed rings; a stroke counts when it
            // has positive width and any rings or open paths, so one item can add two entries.
            if (item.Fill && item.Rings.Count > 0)
                keep.Add((item.Id, Phrase("svg.keepFill", item.Tag)));
            var stroke = item.StrokeStyle;
            if (stroke is not null && stroke.Width > 0 && (item.Rings.Count > 0 || item.Open.Count > 0))
                keep.Add((item.Id, Phrase("svg.keepStroke", item.Tag, R(stroke.Width, 3))));
        }

        // The rebuilt list is used only when it agrees with the read's own Keep list in length and
        // ids; otherwise the texts already on the read are kept.
        if (keep.Count != read.Keep.Count || keep.Any(x => !byId.ContainsKey(x.Item1)))
            keep = read.Keep.ToList();

        var loss = read.Loss.Select(x => x with
        {
            Element = x.Element.Length > 0 ? x.Element : Phrase("svg.fileEl"),
            Why = SvgLossWhy(x.Code)
        }).ToList();
        // Diagnostics without an element name use the same file-level element phrase as losses.
        var diagnostics = read.Diagnostics.Select(d => d with { Message = Phrase("diag." + d.Code, d.Element is { Length: > 0 } el ? el : Phrase("svg.fileEl")) }).ToList();
        return read with { Keep = keep, Loss = loss, Diagnostics = diagnostics };
    }

    public static Dictionary<string, TemplateParameterValue> StructureDraft(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(to);
        // The draft is an ordinal-keyed copy, so the caller's dictionary is not written to here.
        var next = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        // Switching to the structure already in use returns the copy unchanged, with no position
        // shifts.
        if (Style(values) == to)
            return next;

        var shift = HalfCircumference(values);
        // Moving to S02 shifts positions down by half the circumference, and any other target
        // shifts them back. For example r.R0 = 10 gives a shift of about 31.4159, so t1.y = 5
        // becomes about 36.4159 when switching to S02.
        var dy = to == "S02" ? shift : -shift;
        double Shift(string key)
        {
            var value = N(values, key);
            // A missing or non-finite position is treated as 0 before the shift, and the sum
            // passes through Fixed with 4.
            return EmbossToolTemplateDefinition.Fixed((double.IsFinite(value) ? value : 0) + dy, 4);
        }

        next["style"] = new TemplateEnumValue(to);
        // The art offset moves only when neither array nor cycle repetition is on; otherwise i.dy
        // is left as it was.
        if (!ArOn(values) && !CyOn(values))
            next["i.dy"] = new TemplateNumberValue(Shift("i.dy"));
        next["t1.y"] = new TemplateNumberValue(Shift("t1.y"));
        next["t2.y"] = new TemplateNumberValue(Shift("t2.y"));
        next["mv.proc"] = new TemplateEnumValue(to == "S02" ? "roll" : "press");
        foreach (var key in new[] { "mt", "sp" })
            if (Source(values, key) == "demo") next[key + ".cy"] = new TemplateNumberValue(to == "S02" ? 60 : 0);
        return next;
    }
    private static double HalfCircumference(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var r = N(values, "r.R0");
        // A missing or non-finite radius yields 0, which turns the structure shift into a no-op
        // for positions.
        return double.IsFinite(r) ? Math.PI * r : 0;
    }

    public static EmbossToolSwitchPlan DimensionSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string to, Func<IReadOnlyDictionary<string, TemplateParameterValue>, EmbossToolSwitchEvaluation>? evaluate = null, EmbossToolGraphicAdopter? adopt = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(to);
        // Only keys listed in DimensionKeys are accepted; anything else throws before a draft is
        // built.
        if (!DimensionKeys.Contains(key, StringComparer.Ordinal))
            throw new ArgumentException("不是 F32 的维度切换参数。", nameof(key));
        // The ordinal comparison means only the exact text "true" turns a boolean key on.
        var now = to == "true";
        // The new value's type depends on the key: library keys take text, the five .on keys take
        // a boolean, and the rest take an enum.
        var draft = key == "style"
            ? StructureDraft(values, to)
            : Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [key] = key is "o.lib" or "i.lib" ? new TemplateTextValue(to) : key is "t1.on" or "t2.on" or "ar.on" or "cy.on" or "i.on" ? new TemplateBooleanValue(now) : new TemplateEnumValue(to) });

        var selected = true;
        var kept = 0;
        if (key == "i.lib")
        {
            // With no adopter, or one that returns null, the graphic counts as not selected. The
            // plan then reports failure even if evaluation succeeds.
            var graphic = adopt?.Invoke(draft, to);
            if (graphic is not null)
            {
                var draw = (Items(values) ?? []).Where(i => i.Namespace == DrawNamespace).ToList();
                kept = draw.Count;
                if (kept > 0)
                    graphic["i.items"] = new TemplateTextValue(FormatItems(draw.Concat((Items(graphic) ?? []).Where(i => i.Namespace != DrawNamespace))));
                draft = graphic;
            }
            else
            {
                selected = false;
            }
        }

        var lines = new List<string>();
        string title;
        switch (key)
        {
            case "style":
            {
                title = Phrase("switch.style.title", EmbossToolTemplateDefinition.StructureName(Style(values)), EmbossToolTemplateDefinition.StructureName(Style(draft)));
                // Detail lines are added only when the structure actually changes; the distance
                // shown is the same half circumference StructureDraft used, rounded to 2 places.
                if (Style(values) != Style(draft))
                {
                    var distance = R(HalfCircumference(values), 2);
                    var toRect = Style(draft) == "S02";
                    lines.Add(Phrase(toRect ? "switch.style.toS02.members" : "switch.style.toS01.members"));
                    lines.Add(Phrase(toRect ? "switch.style.toS02.keep" : "switch.style.toS01.keep"));
                    lines.Add(Phrase(toRect ? "switch.style.toS02.content" : "switch.style.toS01.content", distance));
                }

                break;
            }

            case "k.pol": title = Phrase("switch.pol.title", Phrase("pol." + Polarity(values)), Phrase("pol." + Polarity(draft))); lines = [Phrase(Polarity(draft) == "neg" ? "switch.pol.neg" : "switch.pol.pos"), Phrase("switch.pol.keep")]; break;
            case "o.src": title = Phrase("switch.src.title", Phrase("src." + OuterSource(values)), Phrase("src." + OuterSource(draft))); lines = [Phrase("switch.src.line")]; break;
            case "o.lib": title = Phrase("switch.lib.title", ParamShapeName(OuterLibraryKey(values)), ParamShapeName(to)); lines = [Phrase("switch.lib.size")]; break;
            case "i.src": title = Phrase("switch.isrc.title", Phrase("isrc." + ArtSource(values)), Phrase("isrc." + ArtSource(draft))); lines = [Phrase("switch.isrc.line")]; break;
            case "i.lib":
                title = Phrase("switch.graphic.title", GraphicName(GraphicKey(values)), GraphicName(to));
                lines = [Phrase("switch.graphic.line", GraphicNamespace(to))];
                if (kept > 0) lines.Add(Phrase("switch.graphic.keepDraw", kept));
                if (!selected) lines.Add(Phrase("switch.graphic.missing", GraphicName(to)));
                break;
            case "i.on":
            {
                var count = Items(values)?.Count ?? 0;
                title = Phrase(now ? "switch.ion.on.title" : "switch.ion.off.title");
                lines = [Phrase(now ? "switch.ion.on" : "switch.ion.off", count)];
                break;
            }

            case "ar.on":
            case "cy.on":
                title = Phrase(now ? "switch.rep.on.title" : "switch.rep.off.title", Phrase(key == "ar.on" ? "rep.array" : "rep.cycle"));
                lines = [Phrase(now ? "switch.rep.on" : "switch.rep.off")];
                break;
            default:
            {
                var id = key == "t2.on" ? 2 : 1;
                title = Phrase(now ? "switch.line.on.title" : "switch.line.off.title", EmbossToolTemplateDefinition.LineName(id));
                lines = [now ? Phrase("switch.line.on") : Phrase("switch.line.off", LineText(values, id))];
                break;
            }
        }

        AddRecordAndEvaluationLines(values, draft, lines, evaluate, out var evalOk);
        // The plan is acceptable only when the draft evaluates without errors and, for i.lib, a
        // graphic was adopted.
        return new EmbossToolSwitchPlan(key, title, lines, draft, Members(values), Members(draft), evalOk && selected);
    }

    public static EmbossToolSwitchPlan PresetSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string presetId, bool importBusy = false, bool edit2DOpen = false, Func<IReadOnlyDictionary<string, TemplateParameterValue>, EmbossToolSwitchEvaluation>? evaluate = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(presetId);
        var draft = EmbossToolTemplateDefinition.CreatePreset(presetId);
        // The preset supplies new values, but each listed reference keeps the user's current
        // values when it is not a demo source or its on/off state differs from the preset. "tr" is
        // always kept, including its bare "tr" key.
        foreach (var prefix in new[] { "hw", "mt", "sp", "ob", "tr" })
            if (prefix == "tr" || Source(values, prefix) != "demo" || RefOn(values, prefix) != RefOn(draft, prefix))
                foreach (var (key, value) in values)
                    if (key.StartsWith(prefix + ".", StringComparison.Ordinal) || (prefix == "tr" && key == "tr"))
                        draft[key] = value;

        var sameStructure = Style(values) == Style(draft);
        // Motion settings carry over only when the preset keeps the same structure. Output
        // settings, the log and loss markers, and every evidence kind are always kept.
        foreach (var (key, value) in values)
            if ((sameStructure && key.StartsWith("mv.", StringComparison.Ordinal)) || key.StartsWith("out.", StringComparison.Ordinal) || key is "id.log" or "res.lost" || EmbossToolTemplateDefinition.EvidenceKinds.Any(kind => key.StartsWith(kind + ".", StringComparison.Ordinal)))
                draft[key] = value;

        // Imported or drawn sources carry over only where the preset leaves them empty.
        foreach (var key in new[] { "o.draw", "o.svg", "i.svg" })
            if (T(draft, key).Length == 0 && T(values, key).Length > 0) draft[key] = values[key];
        var draw = (Items(values) ?? []).Where(i => i.Namespace == DrawNamespace).ToList();
        // Draw items are prepended only when the preset's art source is not the draw namespace.
        var restoreDraw = draw.Count > 0 && ArtSource(draft) != DrawNamespace;
        if (restoreDraw)
            draft["i.items"] = new TemplateTextValue(FormatItems(draw.Concat(Items(draft) ?? [])));

        var current = T(values, "preset");
        List<string> lines = [
            Phrase("switch.preset.line", current.Length > 0 ? current : Phrase("switch.preset.custom"), presetId, EmbossToolTemplateDefinition.PresetName(presetId)),
            Phrase("switch.preset.body", StructureLabel(values), StructureLabel(draft)) + (sameStructure ? Phrase("switch.preset.sameMembers") : Phrase("switch.preset.newMembers")),
            Phrase("switch.preset.outer", OuterLabel(values), OuterLabel(draft)),
            Phrase("switch.preset.art", ArtLabel(values), ArtLabel(draft)) + (restoreDraw ? Phrase("switch.preset.keepDraw", draw.Count) : ""),
            Phrase("switch.preset.keep")
        ];
        if (importBusy) lines.Add(Phrase("switch.preset.import"));
        if (edit2DOpen) lines.Add(Phrase("switch.preset.edit2d"));
        // Record notes are turned off here, although evidence values were copied into the draft
        // above.
        AddRecordAndEvaluationLines(values, draft, lines, evaluate, out var ok, false);
        return new EmbossToolSwitchPlan("preset", Phrase("switch.preset.title", presetId, EmbossToolTemplateDefinition.PresetName(presetId)), lines, draft, Members(values), Members(draft), ok);
    }

    public static EmbossToolSwitchPlan FitPlan(IReadOnlyDictionary<string, TemplateParameterValue> values, double scalePercent, double dx, double dy, Func<IReadOnlyDictionary<string, TemplateParameterValue>, EmbossToolSwitchEvaluation>? evaluate = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var draft = Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["i.sc"] = new TemplateNumberValue(scalePercent), ["i.dx"] = new TemplateNumberValue(dx), ["i.dy"] = new TemplateNumberValue(dy) });
        List<string> lines = [Phrase("switch.fit.scale", R(N(values, "i.sc"), 2), R(scalePercent, 2)), Phrase("switch.fit.place", R(N(values, "i.dx"), 2), R(N(values, "i.dy"), 2), R(dx, 2), R(dy, 2)), Phrase("switch.fit.keep")];
        AddRecordAndEvaluationLines(values, draft, lines, evaluate, out var ok);
        return new EmbossToolSwitchPlan("i.sc", Phrase("switch.fit.title"), lines, draft, Members(values), Members(draft), ok);
    }

    public static EmbossToolSwitchPlan ClipPlan(IReadOnlyDictionary<string, TemplateParameterValue> values, Func<IReadOnlyDictionary<string, TemplateParameterValue>, EmbossToolSwitchEvaluation>? evaluate = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var draft = Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["ar.clip"] = new TemplateEnumValue("clip") });
        // Without an evaluator the area shown is 0. With one, the draft is evaluated here and
        // again below, so evaluate runs on it twice.
        var area = evaluate?.Invoke(draft).ClippedArea ?? 0;
        List<string> lines = [Phrase("switch.clip.area", R(area, 3), UnitsOf(Resolve(values)).Count), Phrase("switch.clip.keep"), Phrase("switch.clip.cancel")];
        AddRecordAndEvaluationLines(values, draft, lines, evaluate, out var ok);
        return new EmbossToolSwitchPlan("ar.clip", Phrase("switch.clip.title"), lines, draft, Members(values), Members(draft), ok);
    }

    public static (Dictionary<string, TemplateParameterValue> Values, IReadOnlyList<string> Lines) UseSwitch(string key, bool on)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The reference name is the text before the first dot, e.g. "hw.on" gives "hw"; a key
        // without a dot is used whole.
        var reference = key.Split('.')[0];
        var what = Phrase("ref." + reference);
        var joined = Phrase("ref." + reference + ".what");
        return (new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [key] = new TemplateBooleanValue(on) }, [Phrase(on ? "switch.use.on" : "switch.use.off", what, joined)]);
    }

    public static string ShowSwitchLine(string reference, bool on)
    {
        return Phrase(on ? "switch.show.on" : "switch.show.off", Phrase("ref." + reference));
    }

    private static void AddRecordAndEvaluationLines(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateParameterValue> draft, List<string> lines, Func<IReadOnlyDictionary<string, TemplateParameterValue>, EmbossToolSwitchEvaluation>? evaluate, out bool ok, bool records = true)
    {
        // Lists the evidence kinds whose status is the enum "rec" in the current values, named and
        // joined with "、".
        var withRecords = EmbossToolTemplateDefinition.EvidenceKinds.Where(k => values.TryGetValue(k + ".st", out var v) && v is TemplateEnumValue e && e.Value == "rec").ToList();
        if (records && withRecords.Count > 0) lines.Add(Phrase("switch.records", string.Join("、", withRecords.Select(EmbossToolTemplateDefinition.RecordName))));
        ok = true;
        // Without an evaluator the result stays acceptable and no envelope or error lines are
        // added.
        if (evaluate is null) return;
        var before = evaluate(values); var after = evaluate(draft);
        // The envelope comparison appears only when both the before and after evaluations produce
        // one.
        if (before.Envelope is { } a && after.Envelope is { } b) lines.Add(Phrase("switch.envelope", Size(a), Size(b)));
        // Only the draft's errors decide acceptance, and at most two error heads are shown, joined
        // with "；".
        ok = after.ErrorHeads.Count == 0;
        lines.Add(ok ? Phrase("switch.after.ok") : Phrase("switch.after.errors", string.Join("；", after.ErrorHeads.Take(2))));
    }

    public static string ParamShapeName(string key) => EmbossToolTemplateDefinition.ParamShape(key)?.Name ?? key;

    public static string GraphicName(string key) => EmbossToolTemplateDefinition.Graphic(key)?.Name ?? key;

    public static string StructureLabel(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The label joins the structure name, the polarity with the k.a value, and the member role
        // names joined with "＋", with ReadingSeparator between the three parts.
        return EmbossToolTemplateDefinition.StructureName(Style(values))
            + ReadingSeparator + Phrase("pol." + Polarity(values)) + " " + RoundTrip(N(values, "k.a"))
            + ReadingSeparator
            + string.Join("＋", Members(values).Select(EmbossToolTemplateDefinition.RoleName));
    }
}
