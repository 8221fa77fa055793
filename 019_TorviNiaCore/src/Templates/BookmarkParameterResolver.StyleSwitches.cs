/*
 * Builds switch plans for bookmark template parameters. Each plan holds a candidate parameter
 * dictionary, explanation lines, a title, a confirm text, a label and an ok flag. DimensionSwitch
 * is the central path: it builds the candidate, lets an optional graphic adopter replace it, runs
 * an optional evaluator on the current and candidate values, then adds record and evaluation lines
 * through AddRecordAndEvaluationLines. PresetSwitch follows the same evaluation path but starts
 * from a fresh preset and carries chosen keys over from the current values. The same class also
 * prepares SVG read results, builds the phrase and resource tables with duplicate-key checks, and
 * cuts messages to a head with Head.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

public static partial class BookmarkParameterResolver {
    /// <summary>
    /// Returns a copy of the read with its keep rows, loss reasons and diagnostics turned into
    /// user-facing phrases; the parsed items themselves are not changed.
    /// </summary>
    static CookieCutterSvgRead Localize(CookieCutterSvgRead read) {
        // Groups by ordinal Id so that duplicate ids keep their first item. The map is only used
        // below to test whether a loss row names a known element.
        Dictionary<string, HolidayPendantSvgItem> byId = read.Parsed.Items
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Rebuilds keep rows in item order. Each item can give a fill row (only when filled and it
        // has at least one ring), then a stroke row (only with a positive stroke width and at
        // least one ring or open path).
        List<(string Id, string Text)> keep = [];
        foreach (HolidayPendantSvgItem item in read.Parsed.Items) {
            if (item.Fill && item.Rings.Count > 0) {
                keep.Add((item.Id, Phrase("svg.keepFill", item.Tag)));
            }
            if (item.StrokeStyle is { Width: > 0 } stroke &&
                (item.Rings.Count > 0 || item.Open.Count > 0)) {
                keep.Add((item.Id, Phrase("svg.keepStroke", item.Tag, R(stroke.Width, 3))));
            }
        }
        // Tuples compare field by field with ordinal string equality. Any difference in count or
        // at any position makes the method use a copy of read.Keep instead of the rebuilt rows.
        if (keep.Count != read.Keep.Count || keep.Where((row, index) =>
                index >= read.Keep.Count || row != read.Keep[index]).Any()) {
            keep = [.. read.Keep];
        }
        // A loss row keeps its reason only when its Element matches a parsed item Id. Otherwise
        // the reason becomes the generic "ignored" phrase.
        List<CookieCutterSvgLoss> loss = read.Loss.Select(row => row with {
            Why = byId.ContainsKey(row.Element) ? row.Why : Phrase("svg.ignored")
        }).ToList();
        // Inside the with expression, row.Code still reads the original, unprefixed code. The
        // message switch therefore matches "SVG034-FILL" and the others even though Code itself is
        // prefixed in the result.
        List<HolidayPendantSvgDiagnostic> diagnostics = read.Diagnostics.Select(row => row with {
            Code = "TemplateUi.Bookmark.Message." + row.Code,
            Message = row.Code switch {
                "SVG034-FILL" => row.Message + Phrase("svg.grayHint"),
                "SVG034-STROKE" or "SVG034-NOSOLID" => row.Message + Phrase("svg.nextStep"),
                _ => row.Message
            }
        }).ToList();
        // Only Keep, Loss and Diagnostics are replaced; every other member of the read carries
        // over.
        return read with { Keep = keep, Loss = loss, Diagnostics = diagnostics };
    }

    /// <summary>
    /// 风格切换：只生成草稿字典，不回写调用方正在编辑的表单。
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> StyleDraft(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string to) {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(to);
        // The draft is a separate ordinal-keyed dictionary, so writing "style" below leaves the
        // caller's values untouched.
        var draft = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        // When the style is already the target, the draft is just an unchanged copy.
        if (Style(values) != to) {
            draft["style"] = new TemplateEnumValue(to);
        }
        return draft;
    }

    /// <summary>
    /// Explains a style change as lines of text. The first block covers entering or leaving S01,
    /// the second covers S03, and two closing lines are always added whenever the style actually
    /// changes.
    /// </summary>
    public static IReadOnlyList<string> StyleSwitchLines(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string to) {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(to);
        var from = Style(values);
        // No change means no lines at all, so DimensionSwitch then shows only record and
        // evaluation lines for a same-style switch.
        if (from == to) {
            return [];
        }

        var lines = new List<string>();
        // Example: switching from S01 to S03 gives fromS01, toS03, keep and member, four lines in
        // all; switching from S03 to S02 gives s03ToS02, keep and member.
        if (to == "S01") {
            lines.Add(Phrase("switch.style.toS01",
                R(N(values, "q.W"), 2),
                R(N(values, "q.H"), 2),
                R(N(values, "u.Ls"), 2)));
        }
        else if (from == "S01") {
            lines.Add(Phrase("switch.style.fromS01"));
        }

        if (to == "S03") {
            lines.Add(Phrase("switch.style.toS03"));
        }
        else if (from == "S03" && to == "S02") {
            lines.Add(Phrase("switch.style.s03ToS02"));
        }
        lines.Add(Phrase("switch.style.keep"));
        lines.Add(Phrase("switch.style.member"));
        return lines;
    }

    /// <summary>
    /// StructSwitch, HeadSwitch and EndSwitch fix the dimension key to "style", "q.sh" and "b.end"
    /// and pass no graphic adopter.
    /// </summary>
    public static BookmarkSwitchPlan StructSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string to,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, BookmarkSwitchEvaluation>? evaluate = null) {
        return DimensionSwitch(values, "style", to, evaluate);
    }

    public static BookmarkSwitchPlan HeadSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string to,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, BookmarkSwitchEvaluation>? evaluate = null) {
        return DimensionSwitch(values, "q.sh", to, evaluate);
    }

    public static BookmarkSwitchPlan EndSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string to,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, BookmarkSwitchEvaluation>? evaluate = null) {
        return DimensionSwitch(values, "b.end", to, evaluate);
    }

    /// <summary>
    /// The evaluator, when given, is called twice: once on the unchanged values and once on the
    /// final candidate. Only the result for the candidate decides the ok flag.
    /// </summary>
    public static BookmarkSwitchPlan DimensionSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key,
        string to,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, BookmarkSwitchEvaluation>? evaluate = null,
        BookmarkGraphicAdopter? adopt = null) {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(to);
        // Rejects keys outside DimensionKeys, so every key handled by the switches below belongs
        // to that set.
        if (!DimensionKeys.Contains(key, StringComparer.Ordinal)) {
            throw new ArgumentException("不是 F34 的维度切换参数。", nameof(key));
        }
        // Only the exact lowercase text "true" means on; "True" or "1" count as off.
        bool on = to == "true";
        // Style goes through StyleDraft. Any other key becomes a one-entry change whose value type
        // follows the key: text for "i.lib", boolean for "i.on" and "t1.on", enum otherwise.
        var candidate = key == "style"
            ? StyleDraft(values, to)
            : Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) {
                [key] = key switch {
                    "i.lib" => new TemplateTextValue(to),
                    "i.on" or "t1.on" => new TemplateBooleanValue(on),
                    _ => new TemplateEnumValue(to)
                }
            });
        var adoptionAccepted = true;
        // For "i.lib" the adopter may return a different candidate. A missing adopter or a null
        // result keeps the plain candidate but marks the switch as not allowed, and adds a
        // "missing graphic" line.
        if (key == "i.lib") {
            var adopted = adopt?.Invoke(candidate, to);
            if (adopted is null) {
                adoptionAccepted = false;
            }
            else {
                candidate = adopted;
            }
        }
        // Without an evaluator both results are null. The font line then shows "—" for both
        // heights, and ok depends only on the graphic check.
        var before = evaluate?.Invoke(values);
        var after = evaluate?.Invoke(candidate);

        var lines = new List<string>();
        switch (key) {
            case "style":
                lines.AddRange(StyleSwitchLines(values, to));
                break;
            case "q.sh":
                lines.Add(Phrase("switch.head.line"));
                break;
            case "b.end":
                lines.Add(Phrase("switch.end.line"));
                break;
            case "k.pol":
                lines.Add(Phrase(to == "neg" ? "switch.pol.neg" : "switch.pol.pos"));
                break;
            case "t1.dir":
                lines.Add(Phrase("switch.dir.line"));
                break;
            case "i.src":
                lines.Add(Phrase("switch.isrc.line"));
                break;
            case "i.lib":
                lines.Add(Phrase("switch.graphic.line", GraphicNamespace(to)));
                if (!adoptionAccepted) {
                    lines.Add(Phrase("switch.graphic.missing", GraphicName(to)));
                }
                break;
            case "t1.f":
                lines.Add(Phrase("switch.font.line",
                    before?.ActualHeight is double heightBefore ? R(heightBefore, 2) : "—",
                    after?.ActualHeight is double heightAfter ? R(heightAfter, 2) : "—"));
                break;
            case "t1.on":
                lines.Add(on
                   ? Phrase("switch.name.on")
                   : Phrase("switch.name.off", NameText(values)));
                break;
            // The default branch covers the remaining dimension key, the art toggle. Its item
            // count is taken from the current values, not from the candidate.
            default:
                var itemCount = Items(values)?.Count ?? 0;
                lines.Add(on
                   ? Phrase("switch.ion.on", itemCount)
                   : Phrase("switch.ion.off", itemCount));
                break;
        }
        // Only an "i.lib" switch can be blocked by adoption; every other key passes this check.
        var graphicCanSwitch = key != "i.lib" || adoptionAccepted;
        // Titles name the current and target states. "i.src" takes its target from the candidate,
        // because the requested text alone is not read back as the source.
        var title = key switch {
            "style" => Phrase("switch.style.title",
                BookmarkTemplateDefinition.StyleName(Style(values)),
                BookmarkTemplateDefinition.StyleName(to)),
            "q.sh" => Phrase("switch.head.title",
                BookmarkTemplateDefinition.HeadName(Head(values)),
                BookmarkTemplateDefinition.HeadName(to)),
            "b.end" => Phrase("switch.end.title",
                BookmarkTemplateDefinition.EndName(End(values)),
                BookmarkTemplateDefinition.EndName(to)),
            "k.pol" => Phrase("switch.pol.title",
                Phrase("pol." + Polarity(values)),
                Phrase("pol." + (to == "neg" ? "neg" : "pos"))),
            "t1.dir" => Phrase("switch.dir.title",
                BookmarkTemplateDefinition.DirectionName(Direction(values)),
                BookmarkTemplateDefinition.DirectionName(to)),
            "i.src" => Phrase("switch.isrc.title",
                Phrase("isrc." + ArtSource(values)),
                Phrase("isrc." + ArtSource(candidate))),
            "i.lib" => Phrase("switch.graphic.title",
                GraphicName(GraphicKey(values)),
                GraphicName(to)),
            "t1.f" => Phrase("switch.font.title",
                BookmarkTemplateDefinition.FontName(NameFont(values)),
                BookmarkTemplateDefinition.FontName(to)),
            "t1.on" => Phrase(on ? "switch.name.on.title" : "switch.name.off.title"),
            _ => Phrase(on ? "switch.ion.on.title" : "switch.ion.off.title")
        };
        // The short target label feeds both the confirm text and the plan label. The two toggle
        // keys have no label of their own and reuse the title.
        var targetLabel = key switch {
            "style" => BookmarkTemplateDefinition.StyleName(to),
            "q.sh" => BookmarkTemplateDefinition.HeadName(to),
            "b.end" => BookmarkTemplateDefinition.EndName(to),
            "k.pol" => Phrase("pol." + (to == "neg" ? "neg" : "pos")),
            "t1.dir" => BookmarkTemplateDefinition.DirectionName(to),
            "i.src" => Phrase("isrc." + ArtSource(candidate)),
            "i.lib" => GraphicName(to),
            "t1.f" => BookmarkTemplateDefinition.FontName(to),
            _ => title
        };
        // Adds record and evaluation lines after the key-specific lines; okNow is false only when
        // the candidate evaluation reports errors.
        AddRecordAndEvaluationLines(values, lines, before, after, out var okNow);
        // The toggle keys "i.on" and "t1.on" use a toggle-specific confirm phrase.
        var confirm = key is "i.on" or "t1.on"
            ? Phrase("switch.confirmToggle", targetLabel)
            : Phrase("switch.confirm", targetLabel);
        var label = Phrase("switch.label", Phrase("switch.key." + key), targetLabel);
        return new BookmarkSwitchPlan(key, title, lines, candidate, confirm, label, okNow && graphicCanSwitch);
    }

    /// <summary>
    /// importBusy and edit2DOpen only add warning lines; they do not change the candidate or the ok
    /// flag.
    /// </summary>
    public static BookmarkSwitchPlan PresetSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string presetId,
        bool importBusy = false,
        bool edit2DOpen = false,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, BookmarkSwitchEvaluation>? evaluate = null) {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(presetId);
        if (!BookmarkTemplateDefinition.PresetIds.Contains(presetId, StringComparer.Ordinal)) {
            throw new ArgumentException("不是 F34 的公开预设。", nameof(presetId));
        }
        // The candidate starts as a fresh preset dictionary, so current values reach it only
        // through the copy rules below.
        var candidate = BookmarkTemplateDefinition.CreatePreset(presetId);
        // The "pg." keys are carried over unless the current "pg" source is "demo" and RefOn gives
        // the same answer for the current values and for the preset.
        var keepTrain = Source(values, "pg") != "demo" || !(RefOn(values, "pg") == RefOn(candidate, "pg"));
        foreach (var (key, rawValue) in values) {
            var value = rawValue;
            var inDropped = keepTrain && key.StartsWith("pg.", StringComparison.Ordinal);
            // Record, output, move, batch, resource-loss and evidence-kind keys always overwrite
            // the preset, so switching presets keeps this history and its output settings.
            if (inDropped || key is "tr" or "tr.use" or "tr.keep" or "id.log" or "res.lost" or "batch.src"
                || key.StartsWith("mv.", StringComparison.Ordinal)
                || key.StartsWith("out.", StringComparison.Ordinal)
                || BookmarkTemplateDefinition.EvidenceKinds.Any(kind => key.StartsWith(kind + ".", StringComparison.Ordinal))) {
                candidate[key] = value;
            }
        }

        // An SVG text is only carried over when the preset has none; a preset's own SVG wins.
        if (T(candidate, "i.svg").Length == 0 && T(values, "i.svg").Length > 0) {
            candidate["i.svg"] = values["i.svg"];
        }
        // Items in DrawNamespace are kept ahead of the preset's items when the preset's art source
        // is something else. Example: 2 drawn items and a preset with 3 items give 5 items, the
        // drawn ones first.
        var drawItems = (Items(values) ?? [])
            .Where(i => i.Namespace == DrawNamespace).ToList();
        var keepDraw = drawItems.Count > 0 && ArtSource(candidate) != DrawNamespace;
        if (keepDraw) {
            candidate["i.items"] = new TemplateTextValue(
                FormatItems([.. drawItems, .. Items(candidate) ?? Array.Empty<CookieCutterItem>()]));
        }
        // An empty "preset" value is shown as the custom-preset phrase in the first line.
        var label = T(values, "preset");
        var lines = new List<string> {
            Phrase("switch.preset.line",
                label.Length > 0 ? label : Phrase("switch.preset.custom"),
                presetId,
                BookmarkTemplateDefinition.PresetName(presetId)),
            Phrase("switch.preset.body", OuterLabel(values), OuterLabel(candidate)),
            Phrase("switch.preset.art", ArtLabel(values), ArtLabel(candidate)) + (keepDraw ? Phrase("switch.preset.keepDraw", drawItems.Count) : ""),
            Phrase("switch.preset.keep"),
        };
        if (importBusy) {
            lines.Add(Phrase("switch.preset.import"));
        }
        if (edit2DOpen) {
            lines.Add(Phrase("switch.preset.edit2d"));
        }
        var before = evaluate?.Invoke(values);
        var after = evaluate?.Invoke(candidate);
        // records: false leaves out the evidence-record line, since those keys were carried over
        // unchanged.
        AddRecordAndEvaluationLines(values, lines, before, after, out var ok, records: false);
        return new BookmarkSwitchPlan(
            "preset",
            Phrase("switch.preset.title", presetId, BookmarkTemplateDefinition.PresetName(presetId)),
            lines,
            candidate,
            Phrase("switch.preset.confirm", presetId),
            Phrase("switch.label", Phrase("switch.key.preset"), presetId),
            ok);
    }

    /// <summary>
    /// The reference is the text before the first dot, for example "pg" for "pg.use"; a key without
    /// a dot is used whole. The candidate holds only this one key and is not merged with any
    /// current values.
    /// </summary>
    public static (Dictionary<string, TemplateParameterValue> Candidate, IReadOnlyList<string> Lines) UseSwitch(string key, bool on) {
        ArgumentNullException.ThrowIfNull(key);
        var reference = key.Split('.')[0];
        var candidate = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) {
            [key] = new TemplateBooleanValue(on)
        };
        return (candidate, [
            Phrase(on ? "switch.use.on" : "switch.use.off",
                Phrase("ref." + reference),
                Phrase("ref." + reference + ".what"))
        ]);
    }

    public static string ShowSwitchLine(string reference, bool on) {
        return Phrase(on ? "switch.show.on" : "switch.show.off",
            Phrase("ref." + reference));
    }

    /// <summary>
    /// Adds the evidence-record line when asked, then the evaluation lines. With no candidate
    /// evaluation, ok stays true and no evaluation line is added.
    /// </summary>
    static void AddRecordAndEvaluationLines(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        List<string> lines,
        BookmarkSwitchEvaluation? e0,
        BookmarkSwitchEvaluation? e1,
        out bool ok,
        bool records = true) {
        // An evidence kind counts as recording when its "<kind>.st" value is the enum "rec"; a
        // missing key or another value type does not count.
        var enabled = BookmarkTemplateDefinition.EvidenceKinds
            .Where(k => values.TryGetValue(k + ".st", out var v)
                && v is TemplateEnumValue { Value: "rec" })
            .ToList();
        if (records && enabled.Count > 0) {
            lines.Add(Phrase("switch.records", string.Join("、",
                enabled.Select(BookmarkTemplateDefinition.RecordName))));
        }
        ok = true;
        if (e1 is null) {
            return;
        }
        // The envelope size line needs envelopes from both evaluations; a missing current
        // evaluation drops only this line.
        var before = e0?.Envelope;
        var after = e1.Envelope;
        if (before is not null && after is not null) {
            lines.Add(Phrase("switch.envelope", Size(before), Size(after)));
        }
        // Any error head makes the plan not ok. At most the first two are shown, joined with a
        // full-width semicolon.
        ok = e1.ErrorHeads.Count == 0;
        lines.Add(ok ? Phrase("switch.after.ok")
            : Phrase("switch.after.errors", string.Join("；", e1.ErrorHeads.Take(2))));
    }

    /// <summary>
    /// Falls back to the key itself when no graphic is defined for it.
    /// </summary>
    public static string GraphicName(string key) {
        return BookmarkTemplateDefinition.Graphic(key)?.Name ?? key;
    }

    /// <summary>
    /// S01 labels show length, width, end shape and thickness; the other styles show the head shape
    /// and head width and height instead of width and end.
    /// </summary>
    public static string OuterLabel(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        ArgumentNullException.ThrowIfNull(values);
        var style = BookmarkTemplateDefinition.StyleName(Style(values));
        var l = R(N(values, "b.L"), 2);
        var t = R(N(values, "b.ts"), 2);
        return IsS01(values)
            ? Phrase("label.outer.s01", style, l, R(N(values, "b.W"), 2), Phrase("end.short." + End(values)), t)
            : Phrase("label.outer.head", style, l, BookmarkTemplateDefinition.HeadName(Head(values)), R(N(values, "q.W"), 2), R(N(values, "q.H"), 2), t);
    }

    /// <summary>
    /// The item count is only used when art is on. With a library source and a known graphic, the
    /// graphic name replaces the count. Example: three items with a found graphic and the name on
    /// give "graphic＋text".
    /// </summary>
    public static string ArtLabel(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        ArgumentNullException.ThrowIfNull(values);
        var itemCount = ArtOn(values) ? Items(values)?.Count ?? 0 : 0;
        var items = itemCount > 0 ? Phrase("label.items", itemCount) : "";
        if (ArtOn(values) && ArtSource(values) == "lib") {
            var graphic = BookmarkTemplateDefinition.Graphic(GraphicKey(values));
            if (graphic is not null) {
                items = Phrase("label.graphic", graphic.Name);
            }
        }
        var text = NameOn(values) ? Phrase("label.text", NameText(values)) : "";
        var label = string.Join("＋", new[] { items, text }.Where(x => x.Length > 0));
        // With neither art nor name text the label falls back to the "no art" phrase, never an
        // empty string.
        return label.Length > 0 ? label : Phrase("label.artNone");
    }

    public static int ScalarLength(string text) {
        // Counts Unicode scalar values, so a surrogate-pair character counts once; null counts as
        // zero.
        return (text ?? "").EnumerateRunes().Count();
    }

    public static bool TextTooLong(string text) {
        // Exactly 32 scalars is still allowed; 33 is too long.
        return ScalarLength(text) > 32;
    }

    /// <summary>
    /// Built lazily on first read; BuildResources also reads this table.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Phrases => LazyPhrases.Value;

    static Dictionary<string, string> BuildPhrases() {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // All four phrase tables share one key space. The same key in any two of them throws, even
        // when the texts match.
        foreach (var (key, text) in BasePhrases.Concat(IssuePhrases).Concat(StatusPhrases).Concat(BatchPhrases)) {
            if (!result.TryAdd(key, text)) {
                throw new InvalidOperationException("F34 句式键重复：" + key);
            }
        }
        // For issue phrases, adds a "head." entry holding the text before its separator. It is
        // skipped when Head cuts nothing, or when the head is only placeholders and spaces.
        // Example: "尺寸超限：{0}" gives a head of "尺寸超限", while "{0}：x" gives none.
        foreach (var (key, text) in IssuePhrases) {
            var head = Head(text);
            if (head != text && head.Length > 0
                && Regex.Replace(head, @"\{\d+\}", "").Trim().Length > 0) {
                result["head." + key] = head;
            }
        }
        return result;
    }

    public static IReadOnlyDictionary<string, string> ResourcePhrases => LazyResources.Value;

    public static string ResourceKey(string key) {
        return ResourcePrefix + key;
    }

    /// <summary>
    /// Sorted with the ordinal comparer, so resource keys come out in a stable order. Add accepts a
    /// repeated key only when its translation is identical.
    /// </summary>
    static SortedDictionary<string, string> BuildResources() {
        var result = new SortedDictionary<string, string>(StringComparer.Ordinal);
        void Add(string key, string translation) {
            if (!result.TryAdd(ResourcePrefix + key, translation) && result[ResourcePrefix + key] != translation) {
                throw new InvalidOperationException("F34 资源键重复：" + key);
            }
        }

        foreach (var (key, text) in Phrases) {
            Add(key, text);
        }
        foreach (var p in BookmarkTemplateDefinition.Definition.Parameters) {
            Add("param." + BookmarkTemplateDefinition.ResourceId(p.Id), p.LabelKey);
        }
        foreach (var style in BookmarkTemplateDefinition.Styles) {
            Add("style." + style, BookmarkTemplateDefinition.StyleName(style));
            Add("style." + style + ".sub", BookmarkTemplateDefinition.StyleSummary(style));
        }
        foreach (var g in BookmarkTemplateDefinition.Graphics) {
            Add(g.NameKey, g.Name);
        }
        foreach (var id in BookmarkTemplateDefinition.PresetIds) {
            Add("preset." + id + ".name", BookmarkTemplateDefinition.PresetName(id));
            Add("preset." + id + ".sub", BookmarkTemplateDefinition.PresetSummary(id));
        }
        Add("role.body", BookmarkTemplateDefinition.RoleName("body"));
        Add("role.body.sub", BookmarkTemplateDefinition.RoleDescription("body"));
        foreach (var pose in BookmarkTemplateDefinition.Poses) {
            Add("pose." + pose, BookmarkTemplateDefinition.PoseName(pose));
        }
        Add("proc.insert", BookmarkTemplateDefinition.ProcessName("insert"));
        foreach (var row in BookmarkTemplateDefinition.Derived) {
            Add("derived." + row.Key, row.Label);
            Add("derived." + row.Key + ".rule", row.Rule);
        }
        foreach (var kind in BookmarkTemplateDefinition.EvidenceKinds) {
            Add("rec." + kind, BookmarkTemplateDefinition.RecordName(kind));
        }
        foreach (var row in BookmarkTemplateDefinition.RecordConditions) {
            Add("cond." + row.Key, row.Name);
        }
        foreach (var issue in BookmarkTemplateDefinition.Issues.Where(i => i.Tag.Length > 0)) {
            Add("tag." + issue.Code, issue.Tag);
        }
        for (var i = 0; i < BookmarkTemplateDefinition.RecordNotIn.Count; i++) {
            Add("notIn." + i.ToString(CultureInfo.InvariantCulture), BookmarkTemplateDefinition.RecordNotIn[i]);
        }
        // Runs after every Add, so two keys that differ only in letter case are rejected even
        // though the ordinal dictionary accepted both.
        var dup = result.Keys.GroupBy(k => k, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (dup is not null) {
            throw new InvalidOperationException("F34 资源键只差大小写：" + string.Join("／", dup));
        }
        return result;
    }

    /// <summary>
    /// 把长句切到第一个全角冒号或“——”之前；括号和引号里的不算。
    /// </summary>
    public static string Head(string message) {
        ArgumentNullException.ThrowIfNull(message);
        // Depth counts open ASCII, full-width and corner brackets and curly quotes. An unmatched
        // closing mark is ignored rather than taking depth below zero.
        var depth = 0;
        for (var index = 0; index < message.Length; index++) {
            var ch = message[index];
            if (ch is '(' or '“' or '「' or '（') {
                depth++;
                continue;
            }
            if (ch is ')' or '”' or '」' or '）') {
                depth = Math.Max(0, depth - 1);
                continue;
            }
            // Cuts only at depth zero, at a full-width colon or at the first of two em dashes in a
            // row. An ASCII colon or a single em dash never cuts. Example: "（注：x）尺寸：大" gives
            // "（注：x）尺寸".
            if (depth == 0 && (ch == '：' || (ch == '—' && index + 1 < message.Length && message[index + 1] == '—'))) {
                return message[..index];
            }
        }
        // Without a separator at depth zero the whole message is returned, which BuildPhrases
        // treats as having no head.
        return message;
    }
}
