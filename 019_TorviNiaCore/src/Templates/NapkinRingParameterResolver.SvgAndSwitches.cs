/*
 * Builds the localized phrase table, works out whether an SVG read still matches a saved adoption,
 * and plans parameter switches by producing a draft parameter dictionary together with readable
 * explanation lines. SvgAdoption and SvgAdoptState compute the adoption key with the same role and
 * rule, so a saved adoption matches only while those arguments stay aligned. DimensionSwitch and
 * PresetSwitch each build a draft without changing the caller's values. They can run an optional
 * evaluate callback on both the current values and the draft, then append shared record and
 * evaluation lines through AddRecordAndEvaluationLines. That helper's ok flag feeds the boolean at
 * the end of the returned plan.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TorviNia.AiServer.Contracts;
using TorviNia.Core;

namespace TorviNia.Core.Templates;

/// <summary>
/// F33 UI state resolver + switch planner.
/// Pure core logic — no WPF / File / Dispatcher dependencies.
/// </summary>
public static partial class NapkinRingParameterResolver
{
    public static IReadOnlyDictionary<string, string> Phrases => LazyPhrases.Value;

    /// <summary>
    /// Merges the four phrase groups in order into one ordinal table, then adds a "head." entry for
    /// each issue phrase whose Head differs from the full text and still contains real text once
    /// its {n} placeholders are removed; for example, a head of only "{0}" strips to empty and gets
    /// no entry.
    /// </summary>
    static Dictionary<string, string> BuildPhrases()
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var g in new[]{BasePhrases,IssuePhrases,StatusPhrases,BatchPhrases})
        foreach (var p in g)
        {
            // A key repeated in any group fails the whole build, so one group can never silently
            // override another.
            if (dict.ContainsKey(p.Key)) throw new InvalidOperationException("F33 句式键重复：" + p.Key);
            dict[p.Key] = p.Value;
        }
        foreach (var p in IssuePhrases)
        {
            var head = Head(p.Value);
            if (head != p.Value && head.Length > 0 &&
                Regex.Replace(head, @"\{\d+\}", "").Trim().Length > 0)
            {
                dict["head." + p.Key] = head;
            }
        }
        return dict;
    }

    /// <summary>Key→sentence copy, for resx and shell fallback.</summary>
    public static IReadOnlyDictionary<string, string> ResourcePhrases => LazyResources.Value;

    public static string ResourceKey(string key) => ResourcePrefix + key;

    /// <summary>
    /// Packages the current read as adoption rule 1 for the inner role, keeping the kept item ids
    /// and the (code, element) loss pairs. The time is written in UTC with a literal Z under the
    /// invariant culture, so the stored text does not depend on the machine's locale.
    /// </summary>
    public static CookieCutterSvgAdoption SvgAdoption(
        string contentId, CookieCutterSvgRead read, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(read);
        var key = SvgAdoptKey(contentId, read, SvgRoleInner, 1);
        return new CookieCutterSvgAdoption(
            key, 1, SvgRoleInner,
            read.Keep.Select(k => k.Item1).ToList(),
            read.Loss.Select(x => (x.Code, x.Element)).ToList(),
            at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Returns (needs adoption, matched, stale, key). A read with no losses has nothing to adopt
    /// and counts as matched with no key. Otherwise the key is recomputed exactly as SvgAdoption
    /// does, and a saved record matches only if its key, rule 1 and inner role all agree.
    /// </summary>
    public static CookieCutterSvgAdoptState SvgAdoptState(
        string contentId, CookieCutterSvgRead read, CookieCutterSvgAdoption? saved)
    {
        ArgumentNullException.ThrowIfNull(read);
        if (read.Loss.Count == 0)
            return new CookieCutterSvgAdoptState(false, true, false, null);
        var key = SvgAdoptKey(contentId, read, SvgRoleInner, 1);
        var matched = saved is not null && saved.Key == key && saved.Rule == 1
                      && saved.Role == SvgRoleInner;
        return new CookieCutterSvgAdoptState(
            true, matched, saved is not null && !matched, key);
    }

    /// <summary>Localized keep/loss inventory.</summary>
    public static (IReadOnlyList<(string subject, string mark)> keep,
        IReadOnlyList<(string subject, string message)> loss) SvgDescribe(
            CookieCutterSvgRead read)
    {
        // Groups loss entries by element; an entry with an empty element is grouped under the
        // svg.fileEl phrase. Each group's reasons are deduplicated in first-seen order and joined
        // with "、", so losses (path, a), (path, a), (path, b) become ("path", "a、b").
        ArgumentNullException.ThrowIfNull(read);
        var lossGroups = new List<(string subject, List<string> whys)>();
        foreach (var item in read.Loss)
        {
            var subject = item.Element.Length > 0
                ? item.Element
                : Phrase("svg.fileEl");
            // FirstOrDefault on a tuple list yields a default tuple whose whys is null, which is
            // how a missing group is detected.
            var group = lossGroups.FirstOrDefault(g => g.subject == subject);
            if (group.whys is null)
            {
                group = (subject, []);
                lossGroups.Add(group);
            }
            // The tuple is a copy, but its list is shared with the entry in lossGroups, so adding
            // here updates the stored group.
            if (!group.whys.Contains(item.Why)) group.whys.Add(item.Why);
        }
        return (
            read.Keep,
            lossGroups.Select(g => (g.subject, string.Join("、", g.whys))).ToList());
    }

    public static string SvgNoneMessage() => Phrase("svg.none");

    /// <summary>Localized copy for a loss code (e.g. <c>depth</c> → 非0/非1 深度属性).</summary>
    public static string SvgLossWhy(string code) =>
        Phrases.TryGetValue("svg.loss." + code, out var text) ? text : code;

    /// <summary>
    /// Rebuilds the keep list in parsed item order with localized marks. A filled item with rings
    /// gets a fill mark, and a positive-width stroke on rings or open paths gets a stroke mark with
    /// its width rounded to 3 places, so one item can add two entries.
    /// </summary>
    static CookieCutterSvgRead Localize(CookieCutterSvgRead read)
    {
        // When ids repeat, the last item wins; the map is only used to check that each rebuilt id
        // exists.
        var byId = read.Parsed.Items
            .GroupBy(i => i.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);

        // Order follows parsed.Items, not the id-keyed read.Keep order.
        var keep = new List<(string, string)>();
        foreach (var i in read.Parsed.Items)
        {
            if (i.Fill && i.Rings.Count > 0)
                keep.Add((i.Id, Phrase("svg.keepFill", i.Tag)));

            var sw = i.StrokeStyle;
            if (sw is not null && sw.Width > 0 &&
                (i.Rings.Count > 0 || i.Open.Count > 0))
            {
                keep.Add((i.Id,
                    Phrase("svg.keepStroke", i.Tag, R(sw.Width, 3))));
            }
        }
        // If the rebuilt list has a different length from read.Keep or names an unknown id, the
        // original keep list is used instead.
        if (keep.Count != read.Keep.Count || keep.Any(kv => !byId.ContainsKey(kv.Item1)))
            keep = read.Keep.ToList();   // defensive fallback

        // Loss entries and diagnostics are copied into new lists with their fields unchanged.
        var loss = read.Loss.Select(x =>
        {
            return new CookieCutterSvgLoss(x.Code, x.Element, x.Why, x.Message);
        }).ToList();

        var diagnostics = read.Diagnostics.Select(d => d with { Message = d.Message }).ToList();
        return read with { Keep = keep, Loss = loss, Diagnostics = diagnostics };
    }

    /// <summary>
    /// Works on an ordinal copy, so the caller's dictionary is never modified; style is written
    /// only when the target differs from the current style.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> StyleDraft(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(to);
        var draft = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        if (Style(values) != to)
            draft["style"] = new TemplateEnumValue(to);
        return draft;
    }

    public static IReadOnlyList<string> StyleSwitchLines(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(to);
        var from = Style(values);
        // Returns no lines when the style does not change. Otherwise it adds one
        // direction-specific line plus the shared member line, and the plain case reports the item
        // count, or 0 when there are no items.
        if (from == to) return [];
        var lines = new List<string>();
        if (to == "plain")
            lines.Add(Phrase("switch.style.toPlain", NameText(values),
                Items(values)?.Count ?? 0));
        else if (from == "plain")
            lines.Add(Phrase("switch.style.fromPlain"));
        else
            lines.Add(Phrase("switch.style.other", NapkinRingTemplateDefinition.StyleName(to)));
        lines.Add(Phrase("switch.style.member"));
        return lines;
    }

    /// <summary>
    /// Plans a single-dimension change. The key must be in DimensionKeys, otherwise
    /// ArgumentException is thrown. Only the exact text "true" turns a toggle on, so "True" counts
    /// as off.
    /// </summary>
    public static NapkinRingSwitchPlan DimensionSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key, string to,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>,
            NapkinRingSwitchEvaluation?>? evaluate = null,
        NapkinRingGraphicAdopter? adopt = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(to);
        if (!DimensionKeys.Contains(key))
            throw new ArgumentException("不是 F33 的维度切换参数。", nameof(key));
        var on = to == "true";
        Dictionary<string, TemplateParameterValue> draft;
        if (key == "style")
            draft = StyleDraft(values, to);
        else
        {
            // The stored value's type depends on the key: the graphic library key is free text,
            // the two toggles are booleans and every other key is an enum.
            TemplateParameterValue value = key switch
            {
                "i.lib" => new TemplateTextValue(to),
                "i.on" or "t1.on" => new TemplateBooleanValue(on),
                _ => new TemplateEnumValue(to)
            };
            draft = Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                [key] = value
            });
        }
        var adoptSatisfied = true;
        // For a graphic change, the adopt callback may replace the draft. A null result or a
        // missing callback marks adoption as unsatisfied, which adds a missing-graphic line and
        // forces the plan's final flag to false.
        if (key == "i.lib")
        {
            var m = adopt?.Invoke(draft, to);
            if (m is not null) draft = m;
            else adoptSatisfied = false;
        }
        // Both evaluations are null when no evaluate callback is given, and the font heights and
        // after-state lines then fall back as described below.
        var e0 = evaluate?.Invoke(values);
        var e1 = evaluate?.Invoke(draft);
        var lines = new List<string>();
        string title;
        string quickLabel;

        switch (key)
        {
            case "style":
                title = Phrase("switch.style.title", NapkinRingTemplateDefinition.StyleName(Style(values)),
                    NapkinRingTemplateDefinition.StyleName(to));
                quickLabel = NapkinRingTemplateDefinition.StyleName(to);
                lines.AddRange(StyleSwitchLines(values, to));
                break;
            case "h.sh":
                title = Phrase("switch.hole.title", NapkinRingTemplateDefinition.HoleShapeName(HoleShape(values)),
                    NapkinRingTemplateDefinition.HoleShapeName(to));
                quickLabel = NapkinRingTemplateDefinition.HoleShapeName(to);
                lines.Add(Phrase("switch.hole.line", HoleLabel(values, HoleShape(values)),
                    HoleLabel(values, to)));
                lines.Add(Phrase("switch.hole.redo"));
                break;
            case "k.pol":
                // Any target other than "neg" is shown as the positive polarity.
                title = Phrase("switch.pol.title", Phrase("pol." + Polarity(values)),
                    Phrase("pol." + (to == "neg" ? "neg" : "pos")));
                quickLabel = Phrase("pol." + (to == "neg" ? "neg" : "pos"));
                lines.Add(Phrase(to == "neg" ? "switch.pol.neg" : "switch.pol.pos"));
                break;
            case "i.src":
                // The target label comes from ArtSource(draft) rather than from the raw to value.
                title = Phrase("switch.isrc.title", Phrase("isrc." + ArtSource(values)),
                    Phrase("isrc." + ArtSource(draft)));
                quickLabel = Phrase("isrc." + ArtSource(draft));
                lines.Add(Phrase("switch.isrc.line"));
                break;
            case "i.lib":
                title = Phrase("switch.graphic.title", GraphicName(GraphicKey(values)), GraphicName(to));
                quickLabel = GraphicName(to);
                lines.Add(Phrase("switch.graphic.line", GraphicNamespace(to)));
                if (!adoptSatisfied)
                    lines.Add(Phrase("switch.graphic.missing", GraphicName(to)));
                break;
            case "t1.f":
                title = Phrase("switch.font.title", NapkinRingTemplateDefinition.FontName(NameFont(values)),
                    NapkinRingTemplateDefinition.FontName(to));
                quickLabel = NapkinRingTemplateDefinition.FontName(to);
                // Shows the actual height before and after, rounded to 2 places, or "—" when an
                // evaluation or its height is missing.
                lines.Add(Phrase("switch.font.line", e0?.ActualHeight is { } height0 ? R(height0, 2) : "—", e1?.ActualHeight is { } height1 ? R(height1, 2) : "—"));
                break;
            case "t1.on":
                title = Phrase(on ? "switch.name.on.title" : "switch.name.off.title");
                quickLabel = title;
                lines.Add(on ? Phrase("switch.name.on") : Phrase("switch.name.off", NameText(values)));
                break;
            // Handles the remaining keys, such as i.on; its line reports the current item count,
            // or 0 when there are no items.
            default:
                var count = Items(values)?.Count ?? 0;
                title = Phrase(on ? "switch.ion.on.title" : "switch.ion.off.title");
                quickLabel = title;
                lines.Add(Phrase(on ? "switch.ion.on" : "switch.ion.off", count));
                break;
        }

        AddRecordAndEvaluationLines(values, lines, e0, e1, out var ok);
        // The two toggle keys use the toggle confirmation wording.
        var confirm = key is "i.on" or "t1.on"
            ? Phrase("switch.confirmToggle", quickLabel)
            : Phrase("switch.confirm", quickLabel);
        return new NapkinRingSwitchPlan(key, title, lines, draft,
            confirm, Phrase("switch.label", Phrase("switch.key." + key), quickLabel),
            ok && adoptSatisfied);
    }

    /// <summary>
    /// Starts from the preset's defaults, then carries over the current values for the kept keys.
    /// Being busy with an import or having 2D editing open only adds notice lines and does not
    /// block the plan.
    /// </summary>
    public static NapkinRingSwitchPlan PresetSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string presetId, bool importBusy = false, bool edit2DOpen = false,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>,
            NapkinRingSwitchEvaluation?>? evaluate = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(presetId);
        var draft = NapkinRingTemplateDefinition.CreatePreset(presetId);
        // nk.* keys are kept unless the current nk source is "demo" and the current and preset nk
        // reference-on states agree.
        bool keepNk = Source(values, "nk") != "demo" || RefOn(values, "nk") != RefOn(draft, "nk");
        foreach (var (k, v) in values)
        {
            // The tr keys, id.log, res.lost, batch.src, all mv.* and out.* keys, and every
            // evidence-kind prefix always keep their current values.
            bool keepCurrent = (keepNk && k.StartsWith("nk.", StringComparison.Ordinal)) ||
                k is "tr" or "tr.use" or "tr.keep" or "id.log" or "res.lost" or "batch.src" ||
                k.StartsWith("mv.", StringComparison.Ordinal) ||
                k.StartsWith("out.", StringComparison.Ordinal) ||
                NapkinRingTemplateDefinition.EvidenceKinds.Any(
                    kind => k.StartsWith(kind + ".", StringComparison.Ordinal));
            if (keepCurrent) draft[k] = v;
        }
        // The current SVG is kept only when the preset supplies none.
        if (T(draft, "i.svg").Length == 0 && T(values, "i.svg").Length > 0)
            draft["i.svg"] = values["i.svg"];
        // Drawn items are placed ahead of the preset's items unless the draft's art source is
        // already the draw namespace. For example, 2 drawn items plus 1 preset item give 3 items,
        // drawn first, and the art line mentions 2.
        var draw = (Items(values) ?? []).Where(i => i.Namespace == DrawNamespace).ToList();
        var keepDraw = draw.Count > 0 && ArtSource(draft) != DrawNamespace;
        if (keepDraw)
            draft["i.items"] = new TemplateTextValue(
                FormatItems(draw.Concat(Items(draft) ?? [])));
        var preset = T(values, "preset");
        var lines = new List<string>
        {
            Phrase("switch.preset.line", preset.Length > 0 ? preset : Phrase("switch.preset.custom"), presetId, NapkinRingTemplateDefinition.PresetName(presetId)),
            Phrase("switch.preset.body", OuterLabel(values), OuterLabel(draft)),
            Phrase("switch.preset.art", ArtLabel(values), ArtLabel(draft)) + (keepDraw ? Phrase("switch.preset.keepDraw", draw.Count) : ""),
            Phrase("switch.preset.keep"),
        };
        if (importBusy)
            lines.Add(Phrase("switch.preset.import"));
        if (edit2DOpen)
            lines.Add(Phrase("switch.preset.edit2d"));
        var e0 = evaluate?.Invoke(values);
        var e1 = evaluate?.Invoke(draft);
        // records is false, so the preset plan leaves out the recorded-evidence line.
        AddRecordAndEvaluationLines(values, lines, e0, e1, out var ok, records: false);
        return new NapkinRingSwitchPlan("preset", Phrase("switch.preset.title", presetId, NapkinRingTemplateDefinition.PresetName(presetId)), lines, draft,
            Phrase("switch.preset.confirm", presetId), Phrase("switch.label", Phrase("switch.key.preset"), presetId), ok);
    }

    /// <summary>
    /// The reference is the text before the first dot, so "nk.use" gives "nk" and a key with no dot
    /// is used whole. The draft holds only that one key.
    /// </summary>
    public static (Dictionary<string, TemplateParameterValue> draft, IReadOnlyList<string> lines) UseSwitch(
        string key, bool on)
    {
        ArgumentNullException.ThrowIfNull(key);
        var reference = key.Split('.')[0];
        return (
            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [key] = new TemplateBooleanValue(on) },
            new[] { Phrase(on ? "switch.use.on" : "switch.use.off", Phrase("ref." + reference), Phrase("ref." + reference + ".what")) });
    }

    public static string ShowSwitchLine(string reference, bool on) =>
        Phrase(on ? "switch.show.on" : "switch.show.off", Phrase("ref." + reference));

    static void AddRecordAndEvaluationLines(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        List<string> lines, NapkinRingSwitchEvaluation? e0, NapkinRingSwitchEvaluation? e1, out bool ok, bool records = true)
    {
        // Recorded kinds are the evidence kinds whose ".st" value is the enum "rec".
        var recorded = NapkinRingTemplateDefinition.EvidenceKinds
            .Where(k => values.TryGetValue(k + ".st", out var v) && (v is TemplateEnumValue e) && e.Value == "rec")
            .ToList();
        if (records && recorded.Count > 0)
            lines.Add(Phrase("switch.records", string.Join("、", recorded.Select(NapkinRingTemplateDefinition.RecordName))));
        ok = true;
        // Without an after-evaluation, ok stays true and no evaluation lines are added.
        if (e1 is null) return;
        if (e0?.Envelope is { } old && e1.Envelope is { } now)
            lines.Add(Phrase("switch.envelope", Size(old), Size(now)));
        // Any error head makes ok false; at most the first two are shown, joined with "；".
        ok = e1.ErrorHeads.Count == 0;
        lines.Add(ok
            ? Phrase("switch.after.ok")
            : Phrase("switch.after.errors", string.Join("；", e1.ErrorHeads.Take(2))));
    }

    public static string GraphicName(string key) =>
        NapkinRingTemplateDefinition.Graphic(key)?.Name ?? key;

    /// <summary>
    /// The string "ellipse" shows A×B; any other shape shows ⌀D, with both rounded to 2 places.
    /// </summary>
    public static string HoleLabel(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string shape) =>
        shape == "ellipse"
            ? $"{R(N(values, "h.A"), 2)}×{R(N(values, "h.B"), 2)}"
            : "⌀" + R(N(values, "h.D"), 2);

    public static string OuterLabel(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The hole shape here comes from IsEllipse, not from a shape string passed in.
        var hole = IsEllipse(values)
            ? Phrase("label.hole.ellipse", R(N(values, "h.A"), 2), R(N(values, "h.B"), 2))
            : Phrase("label.hole.circle", R(N(values, "h.D"), 2));
        return Phrase("label.outer", hole, NapkinRingTemplateDefinition.StyleName(Style(values)));
    }

    public static string ArtLabel(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The item count is 0 when art is off. A library graphic that resolves is named first;
        // otherwise a positive item count is shown.
        var count = ArtOn(values) ? Items(values)?.Count ?? 0 : 0;
        var art = ArtOn(values) && ArtSource(values) == "lib"
                  && NapkinRingTemplateDefinition.Graphic(GraphicKey(values)) is { } graphic
            ? Phrase("label.graphic", graphic.Name)
            : count > 0 ? Phrase("label.items", count) : "";
        var text = NameOn(values) ? Phrase("label.text", NameText(values)) : "";
        // Non-empty art and name parts are joined with "＋"; when both are empty, the no-art phrase
        // is returned.
        var both = string.Join("＋", new[] { art, text }.Where(x => x.Length > 0));
        return both.Length > 0 ? both : Phrase("label.artNone");
    }
}
