/*
 * Turns current hand-stamp parameter values into a draft of new values plus a list of
 * plain-language lines describing the switch, without writing cards or building geometry.
 * DimensionSwitch changes one dimension key and PresetSwitch rebuilds from a preset while carrying
 * over references, records and drawn items. Both end in AddRecordAndEvaluationLines, which can run
 * a caller-supplied evaluator on the old and new values. All text comes from Phrase, which reads
 * the table built by BuildPhrases. BuildResources merges that table with definition names into one
 * prefixed resource map and rejects conflicting keys.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

/// <summary>把面板参数与只读计算结果翻译成一张人话换版路线。只读取不写卡，也不生成几何。</summary>
public static partial class HandStampParameterResolver
{
    /// <summary>切换一个维度参数（极性、手柄、边框、外形来源、图案、文字行等），返回新参数草稿与逐条说明。</summary>
    public static HandStampSwitchPlan DimensionSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string to,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, HandStampSwitchEvaluation>? evaluate = null, HandStampGraphicAdopter? adopt = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(to);
        // Only keys listed in DimensionKeys pass, so an unknown key fails here before any draft is
        // built.
        if (!DimensionKeys.Contains(key)) throw new ArgumentException("不是 F30 的维度切换参数。", nameof(key));
        // The comparison is exact and ordinal, so "True" or "1" counts as off. The flag sets the
        // boolean value and also picks the on or off phrases below.
        bool on = to == "true";
        // Library keys carry free text, the five on-flags become booleans, and every other
        // dimension key is stored as an enum value.
        TemplateParameterValue value = key switch {
            "o.lib" or "i.lib" => new TemplateTextValue(to),
            "hl.on" or "t1.on" or "t2.on" or "b.on" or "i.on" => new TemplateBooleanValue(on),
            _ => new TemplateEnumValue(to),
        };
        // Apply receives a one-entry change map, so the draft differs from the current values only
        // in this key.
        var draft = Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [key] = value });
        bool adopted = true;
        // For a graphic switch the adopt delegate may return a fuller draft. If the delegate is
        // absent or returns null, the draft keeps only the raw key change and adopted becomes
        // false. That adds a "missing" line and forces the plan's ok flag to false.
        if (key == "i.lib") {
            var adoptedDraft = adopt?.Invoke(draft, to);
            if (adoptedDraft != null) draft = adoptedDraft;
            else adopted = false;
        }
        var lines = new List<string>();
        string title;
        switch (key) {
            case "pol":
                // The old polarity is read from the current values and the new one from the target
                // text. PolarityName names anything other than "neg" as positive.
                title = Phrase("switch.pol.title", PolarityName(Polarity(values)), PolarityName(to));
                lines.Add(Phrase("switch.pol.what", PolarityName(to), Phrase("pol." + (to == "neg" ? "neg" : "pos") + ".sub")));
                lines.Add(Phrase(to == "neg" ? "switch.pol.toNeg" : "switch.pol.toPos"));
                break;
            case "hl.on":
                title = Phrase(on ? "switch.hl.on.title" : "switch.hl.off.title");
                // Adding or dropping a member is only mentioned when the stamp is already split;
                // otherwise the member layout is reported as unchanged.
                lines.Add(Split(values) ? Phrase(on ? "switch.hl.addMember" : "switch.hl.dropMember") : Phrase("switch.hl.same"));
                lines.Add(on ? Phrase("switch.hl.on", RoundTrip(N(values, "hl.hg")), RoundTrip(N(values, "hl.dr")), RoundTrip(N(values, "hl.de"))) : Phrase("switch.hl.off"));
                // The joint description and the thread-thickness check apply only when the handle
                // is turned on in split mode. ThreadThickness may raise k.t in the draft.
                if (on && Split(values)) {
                    lines.Add(JointLine(values));
                    ThreadThickness(values, draft, lines);
                }
                break;
            case "hst.mode": {
                // Only the exact value "split" counts as split, and any other target is titled as
                // whole.
                bool toSplit = to == "split";
                title = Phrase("switch.mode.title", Phrase("mode." + Mode(values)), Phrase("mode." + (toSplit ? "split" : "whole")));
                // Without a handle, a mode change has nothing to split, so the plan only notes
                // that.
                if (!HandleOn(values)) {
                    lines.Add(Phrase("switch.mode.noHandle"));
                } else if (toSplit) {
                    lines.Add(Phrase("switch.mode.toSplit"));
                    lines.Add(JointLine(values));
                    ThreadThickness(values, draft, lines);
                } else {
                    lines.Add(Phrase("switch.mode.toWhole"));
                    // In whole mode a finite k.t that differs from 3 by more than Eps only
                    // produces a note here; the draft's thickness is left as it is. For example,
                    // k.t = 5 yields a "5 → 3" line. NaN or infinite thickness gives no line.
                    double thickness = N(values, "k.t");
                    if (double.IsFinite(thickness) && Math.Abs(thickness - 3d) > Eps)
                        lines.Add(Phrase("switch.mode.keepT", RoundTrip(thickness), RoundTrip(3d)));
                }
                lines.Add(Phrase("switch.mode.use"));
                break;
            }
            case "b.on":
                title = Phrase(on ? "switch.b.on.title" : "switch.b.off.title");
                lines.Add(on ? Phrase("switch.b.on", RoundTrip(N(values, "b.w")), RoundTrip(N(values, "b.c")), Phrase(IsNegative(values) ? "switch.b.onNeg" : "switch.b.onPos")) : Phrase("switch.b.off"));
                break;
            case "o.src": {
                // The target source is read from the draft, not from the raw target text, so the
                // title shows the source Apply actually produced.
                title = Phrase("switch.src.title", Phrase("src." + OuterSource(values)), Phrase("src." + OuterSource(draft)));
                // Each kept fragment ends with the "、" separator. With neither an SVG outline nor
                // a drawing, the phrase receives an empty string.
                string kept = "";
                var svg = SvgOutline(values);
                if (svg != null) kept += Phrase("switch.src.svg", svg.Name) + "、";
                if (Drawing(values) != null) kept += Phrase("switch.src.draw") + "、";
                lines.Add(Phrase("switch.src.line", kept));
                break;
            }
            case "o.lib":
                title = Phrase("switch.lib.title", ParamShapeName(OuterLibraryKey(values)), ParamShapeName(to));
                lines.Add(Phrase("switch.lib.size"));
                lines.Add(Phrase("switch.lib.art"));
                break;
            case "i.src":
                title = Phrase("switch.isrc.title", Phrase("isrc." + ArtSource(values)), Phrase("isrc." + ArtSource(draft)));
                lines.Add(Phrase("switch.isrc.line"));
                break;
            case "i.lib":
                title = Phrase("switch.graphic.title", GraphicName(GraphicKey(values)), GraphicName(to));
                lines.Add(Phrase("switch.graphic.line"));
                if (!adopted) lines.Add(Phrase("switch.graphic.missing", GraphicName(to)));
                break;
            case "i.on": {
                // A missing item list counts as zero items.
                int count = Items(values)?.Count ?? 0;
                title = Phrase(on ? "switch.ion.on.title" : "switch.ion.off.title");
                lines.Add(Phrase(on ? "switch.ion.on" : "switch.ion.off", count));
                break;
            }
            default: {
                int line = key == "t2.on" ? 2 : 1;
                title = Phrase(on ? "switch.line.on.title" : "switch.line.off.title", HandStampTemplateDefinition.LineName(line));
                // Turning a line off quotes its current text, read from the values before the
                // switch.
                lines.Add(on ? Phrase("switch.line.on") : Phrase("switch.line.off", LineText(values, line)));
                break;
            }
        }
        // Dimension switches also report which evidence kinds are in the recorded state.
        AddRecordAndEvaluationLines(values, draft, lines, evaluate, out bool ok, true);
        // The plan is marked fine only if the evaluator found no errors and the graphic adoption
        // did not fail.
        return new HandStampSwitchPlan(key, title, lines, draft, ok && adopted);
    }

    /// <summary>换到另一个预设：参考、记录与绘图项目沿用当前值，其余取自新预设。</summary>
    public static HandStampSwitchPlan PresetSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string presetId, bool importBusy = false, bool edit2DOpen = false,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, HandStampSwitchEvaluation>? evaluate = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(presetId);
        // The draft starts from the preset's own values and is filled in with indexer writes, so
        // the steps below overwrite preset entries.
        var draft = HandStampTemplateDefinition.CreatePreset(presetId);
        foreach (string reference in HandStampTemplateDefinition.ReferenceKeys) {
            // 演示源的 pp / ob 参考在开关一致时跟随新预设，其余参考保留当前设置。
            if ((reference is "pp" or "ob") && Source(values, reference) == "demo" && RefOn(values, reference) == RefOn(draft, reference)) continue;
            // For every other reference, all values named "<reference>.…" are copied from the
            // current set, plus the bare "tr" key for the tr reference.
            foreach (var (name, value) in values)
                if (name.StartsWith(reference + ".", StringComparison.Ordinal) || (reference == "tr" && name == "tr"))
                    draft[name] = value;
        }
        foreach (var (name, value) in values) {
            // Movement, output, id.log, res.lost and every evidence-kind entry always survive a
            // preset switch.
            bool keep = name.StartsWith("mv.", StringComparison.Ordinal) || name.StartsWith("out.", StringComparison.Ordinal) || name is "id.log" or "res.lost";
            if (keep || HandStampTemplateDefinition.EvidenceKinds.Any(kind => name.StartsWith(kind + ".", StringComparison.Ordinal)))
                draft[name] = value;
        }
        // The current split or whole mode overrides the preset only when the current values define
        // hst.mode.
        bool keepMode = values.ContainsKey("hst.mode");
        if (keepMode) draft["hst.mode"] = new TemplateEnumValue(Mode(values));
        double thickness = N(draft, "k.t");
        bool wholeThickness = keepMode && !Split(draft) && double.IsFinite(thickness) && Math.Abs(thickness - 3d) > Eps;
        if (wholeThickness) draft["k.t"] = new TemplateNumberValue(3d);
        // The drawing and the SVG outline are taken from the current values only when the preset
        // leaves them empty.
        if (T(draft, "o.draw").Length == 0 && T(values, "o.draw").Length > 0) draft["o.draw"] = values["o.draw"];
        if (T(draft, "o.svg").Length == 0 && T(values, "o.svg").Length > 0) draft["o.svg"] = values["o.svg"];
        var drawn = (Items(values) ?? Array.Empty<CookieCutterItem>()).Where(i => i.Namespace == DrawNamespace).ToList();

        // Each role is named with the split state of its own source, so old and new member lists
        // can be worded differently.
        string RoleList(IReadOnlyList<string> roles, IReadOnlyDictionary<string, TemplateParameterValue> source)
        {
            return string.Join("、", roles.Select(role => HandStampTemplateDefinition.RoleName(role, Split(source))));
        }

        // Drawn items are kept unless the preset already draws its art. They are placed before the
        // preset's own items and serialized back into i.items.
        bool keepDrawn = drawn.Count > 0 && ArtSource(draft) != DrawNamespace;
        if (keepDrawn) draft["i.items"] = new TemplateTextValue(FormatItems(drawn.Concat(Items(draft) ?? Array.Empty<CookieCutterItem>())));
        // An empty preset name is shown as a custom setup.
        string fromPreset = T(values, "preset");
        var fromMembers = HandStampTemplateDefinition.MembersOf(values);
        var toMembers = HandStampTemplateDefinition.MembersOf(draft);
        var lines = new List<string> {
            Phrase("switch.preset.line", fromPreset.Length > 0 ? fromPreset : Phrase("switch.preset.custom"), presetId, HandStampTemplateDefinition.PresetName(presetId)),
            fromMembers.Count == 1 && toMembers.Count == 1 && Split(values) == Split(draft) && !Split(draft)
                ? Phrase("switch.preset.body", BodyLabel(values), BodyLabel(draft))
                : Phrase("switch.preset.members", BodyLabel(values), BodyLabel(draft), RoleList(fromMembers, values), RoleList(toMembers, draft)),
            Phrase("switch.preset.outer", OuterLabel(values), OuterLabel(draft)),
            Phrase("switch.preset.art", ArtLabel(values), ArtLabel(draft)) + (keepDrawn ? Phrase("switch.preset.keepDraw", drawn.Count) : ""),
            Phrase("switch.preset.keep"),
        };
        // The draft's mode equals the current one here, because it was copied above.
        if (keepMode) lines.Add(Phrase("switch.preset.keepMode", Phrase("mode." + Mode(draft))));
        if (wholeThickness) lines.Add(Phrase("switch.preset.wholeT", RoundTrip(thickness), RoundTrip(3d)));
        if (importBusy) lines.Add(Phrase("switch.preset.import"));
        if (edit2DOpen) lines.Add(Phrase("switch.preset.edit2d"));
        // Preset switches skip the record-state line; only the envelope and error lines may be
        // added.
        AddRecordAndEvaluationLines(values, draft, lines, evaluate, out bool ok, false);
        return new HandStampSwitchPlan("preset", Phrase("switch.preset.title", presetId, HandStampTemplateDefinition.PresetName(presetId)), lines, draft, ok);
    }

    /// <summary>参考的“使用”开关：只改这一个布尔参数，并给出一句说明。</summary>
    public static (Dictionary<string, TemplateParameterValue>, IReadOnlyList<string>) UseSwitch(string key, bool on)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The reference is the text before the first dot. A key without a dot is used whole.
        string reference = key.Split('.')[0];
        IReadOnlyList<string> lines = [Phrase(on ? "switch.use.on" : "switch.use.off", Phrase("ref." + reference), Phrase("ref." + reference + ".what"))];
        // The change map holds this one boolean only, keyed ordinally like the other drafts.
        return (new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [key] = new TemplateBooleanValue(on) }, lines);
    }

    /// <summary>参考的“显示”开关说明句。</summary>
    public static string ShowSwitchLine(string reference, bool on)
    {
        return Phrase(on ? "switch.show.on" : "switch.show.off", Phrase("ref." + reference));
    }

    private static void AddRecordAndEvaluationLines(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateParameterValue> draft, List<string> lines,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, HandStampSwitchEvaluation>? evaluate, out bool ok, bool records = true)
    {
        // Only evidence kinds whose "<kind>.st" value is the enum "rec" count as recorded.
        var recorded = HandStampTemplateDefinition.EvidenceKinds
            .Where(kind => values.TryGetValue(kind + ".st", out var state) && state is TemplateEnumValue { Value: "rec" })
            .ToList();
        if (records && recorded.Count > 0)
            lines.Add(Phrase("switch.records", string.Join("、", recorded.Select(kind => HandStampTemplateDefinition.RecordName(kind)))));
        // Without an evaluator the result is reported as fine and no evaluation lines are added.
        ok = true;
        if (evaluate == null) return;
        // The evaluator runs twice, once on the unchanged values and once on the draft.
        var before = evaluate(values);
        var after = evaluate(draft);
        // The size change is shown only when both evaluations return an envelope.
        if (before.Envelope is { } fromEnvelope && after.Envelope is { } toEnvelope)
            lines.Add(Phrase("switch.envelope", Size(fromEnvelope), Size(toEnvelope)));
        // Any error head in the new state makes the plan not fine. At most the first two heads are
        // listed, joined with "；".
        ok = after.ErrorHeads.Count == 0;
        lines.Add(ok ? Phrase("switch.after.ok") : Phrase("switch.after.errors", string.Join("；", after.ErrorHeads.Take(2))));
    }

    private static string JointLine(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The joint numbers come from the current values. The thread label comes from the shared
        // thread definition.
        return Phrase("switch.joint.on", RoundTrip(N(values, "hl.fd")), RoundTrip(N(values, "hl.ft")), HandStampTemplateDefinition.Thread.Label, RoundTrip(N(values, "hl.cr")));
    }

    private static void ThreadThickness(IReadOnlyDictionary<string, TemplateParameterValue> values, Dictionary<string, TemplateParameterValue> draft, List<string> lines)
    {
        double thickness = N(values, "k.t");
        // This acts only when the draft is joined and the current thickness is finite and below
        // the thread minimum less Eps. In that case the draft's k.t becomes 7 and a note records
        // the old value. For example, a current k.t of 4 under a higher minimum becomes 7.
        if (!Joined(draft) || !double.IsFinite(thickness) || thickness >= HandStampTemplateDefinition.Thread.MinThickness - Eps) return;
        draft["k.t"] = new TemplateNumberValue(7d);
        lines.Add(Phrase("switch.thread.t", RoundTrip(thickness), RoundTrip(7d)));
    }

    public static string PolarityName(string polarity)
    {
        return Phrase(polarity == "neg" ? "pol.neg" : "pol.pos");
    }

    public static string ParamShapeName(string key)
    {
        // An unknown shape key is shown as the raw key instead of failing.
        return HandStampTemplateDefinition.ParamShape(key)?.Name ?? key;
    }

    public static string GraphicName(string key)
    {
        // Unknown graphic keys likewise fall back to the key itself.
        return HandStampTemplateDefinition.Graphic(key)?.Name ?? key;
    }

    /// <summary>印体读数：极性 · 手柄 · 边框 · 分体。</summary>
    public static string BodyLabel(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Polarity and handle state always appear. Border and split are added only when set, and
        // split follows Joined rather than the mode value.
        return PolarityName(Polarity(values)) + ReadingSeparator + Phrase(HandleOn(values) ? "label.handle" : "label.noHandle")
            + (BorderOn(values) ? ReadingSeparator + Phrase("label.border") : "")
            + (Joined(values) ? ReadingSeparator + Phrase("label.split") : "");
    }

    /// <summary>外形读数：SVG 名称、绘图，或参数形状与尺寸。</summary>
    public static string OuterLabel(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        switch (OuterSource(values)) {
            case "svg": {
                string? name = SvgOutline(values)?.Name;
                // An SVG source without a named outline shows "—".
                return Phrase("label.outerSvg", string.IsNullOrEmpty(name) ? "—" : name);
            }
            case DrawNamespace:
                return Phrase("label.outerDraw");
            default: {
                var shape = HandStampTemplateDefinition.ParamShape(OuterLibraryKey(values));
                // An unknown parameter shape returns only its key, with no size.
                if (shape == null) return OuterLibraryKey(values);
                // Circles show only the width as a diameter. Other shapes show width × height, so
                // W = 30 and H = 20 give " 30×20".
                return shape.Name + (shape.IsCircle
                    ? " ⌀" + RoundTrip(N(values, "o.W"))
                    : " " + RoundTrip(N(values, "o.W")) + "×" + RoundTrip(N(values, "o.H")));
            }
        }
    }

    /// <summary>图文读数：图库图案或项目数、启用的文字行与边框。</summary>
    public static string ArtLabel(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // When art is off, the item count is treated as zero even if items exist.
        int count = ArtOn(values) ? Items(values)?.Count ?? 0 : 0;
        var graphic = ArtOn(values) && ArtSource(values) == "lib" ? HandStampTemplateDefinition.Graphic(GraphicKey(values)) : null;
        // A library graphic takes precedence over the item count. With neither, the art part is
        // empty and drops out of the join.
        string art = graphic != null ? Phrase("label.graphic", graphic.Name) : count > 0 ? Phrase("label.items", count) : "";
        string text = string.Join("＋", HandStampTemplateDefinition.TextLines
            .Where(line => LineOn(values, line))
            .Select(line => Phrase("label.text", LineText(values, line))));
        // Empty parts are removed before joining. If both are empty, a "none" phrase stands in,
        // and the border is appended in either case.
        string joined = string.Join("＋", new[] { art, text }.Where(part => part.Length > 0));
        return (joined.Length > 0 ? joined : Phrase("label.artNone")) + (BorderOn(values) ? "＋" + Phrase("label.border") : "");
    }

    /// <summary>换版路线句式与恢复/论据短语的唯一认文表。</summary>
    public static IReadOnlyDictionary<string, string> Phrases { get { return LazyPhrases.Value; } }

    private static Dictionary<string, string> BuildPhrases()
    {
        var phrases = new Dictionary<string, string>(StringComparer.Ordinal);
        // The three phrase tables share one key space, and any duplicate key throws instead of
        // letting one entry win.
        foreach (var (key, value) in BasePhrases.Concat(IssuePhrases).Concat(StatusPhrases))
            if (!phrases.TryAdd(key, value))
                throw new InvalidOperationException("F30 句式键重复：" + key);
        // 短版 head 只在截取后仍有占位符以外的文字时才登记。
        foreach (var (code, text) in IssuePhrases) {
            var head = Head(text);
            // A head is registered only if Head actually shortened the text and something other
            // than {n} placeholders remains. "厚度不足：{0} mm" registers "厚度不足", while a head of just
            // "{0}" is skipped. The indexer write can replace an existing "head." entry.
            if (head != text && head.Length > 0 && Regex.Replace(head, @"\{\d+\}", "").Trim().Length > 0)
                phrases["head." + code] = head;
        }
        return phrases;
    }

    /// <summary>所有 UI 值均可键化的扁平资源键 -> 用户文本；供翻译包与编译检查使用。</summary>
    public static IReadOnlyDictionary<string, string> ResourcePhrases { get { return LazyResources.Value; } }

    /// <summary>把稳定业务键转成资源表里的完整键名。</summary>
    public static string ResourceKey(string key) { return ResourcePrefix + key; }

    private static SortedDictionary<string, string> BuildResources()
    {
        var resources = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // Adding the same key with the identical value is tolerated. Only a conflicting value
        // throws.
        void Add(string k, string v) {
            if (!resources.TryAdd(ResourcePrefix + k, v) && resources[ResourcePrefix + k] != v) throw new InvalidOperationException("F30 资源键重复：" + k);
        }
        foreach (var (key, value) in Phrases) Add(key, value);
        // Parameter entries store the label key itself as the text.
        foreach (var p in HandStampTemplateDefinition.Definition.Parameters) Add("param." + p.Id, p.LabelKey);
        foreach (var s in HandStampTemplateDefinition.ParamShapes) Add("shape." + s.Key, s.Name);
        foreach (var g in HandStampTemplateDefinition.Graphics) Add(g.NameKey, g.Name);
        // The extra "PX" id is registered alongside the listed presets.
        foreach (var id in HandStampTemplateDefinition.PresetIds.Append("PX")) { Add("preset." + id + ".name", HandStampTemplateDefinition.PresetName(id)); Add("preset." + id + ".sub", HandStampTemplateDefinition.PresetSummary(id)); }
        Add("role.body", HandStampTemplateDefinition.RoleName("body")); Add("role.body.sub", HandStampTemplateDefinition.RoleDescription("body"));
        Add("role.body.split", HandStampTemplateDefinition.RoleName("body", true)); Add("role.body.split.sub", HandStampTemplateDefinition.RoleDescription("body", true));
        Add("role.handle", HandStampTemplateDefinition.RoleName("handle")); Add("role.handle.sub", HandStampTemplateDefinition.RoleDescription("handle"));
        foreach (var s in HandStampTemplateDefinition.Structures) Add("structure." + s, HandStampTemplateDefinition.StructureName(s));
        foreach (var p in HandStampTemplateDefinition.Poses.Append("grip")) Add("pose." + p, HandStampTemplateDefinition.PoseName(p));
        foreach (var d in HandStampTemplateDefinition.Derived) { Add("derived." + d.Key, d.Label); Add("derived." + d.Key + ".rule", d.Rule); }
        foreach (var k in HandStampTemplateDefinition.EvidenceKinds) Add("rec." + k, HandStampTemplateDefinition.RecordName(k));
        foreach (var c in HandStampTemplateDefinition.RecordConditions) Add("cond." + c.Key, c.Name);
        foreach (var i in HandStampTemplateDefinition.Issues.Where(i => i.Tag.Length > 0)) Add("tag." + i.Code, i.Tag);
        for (int i = 0; i < HandStampTemplateDefinition.RecordNotIn.Count; i++) Add("notIn." + i.ToString(CultureInfo.InvariantCulture), HandStampTemplateDefinition.RecordNotIn[i]);
        foreach (var flow in HandStampTemplateDefinition.QuickFlows) { Add("flow." + flow.Id + ".name", flow.Name); Add("flow." + flow.Id + ".sub", flow.Summary); }
        // Keys are unique ordinally, but keys that differ only in letter case are also rejected.
        var duplicate = resources.Keys.GroupBy(key => key, StringComparer.OrdinalIgnoreCase).FirstOrDefault(group => group.Count() > 1);
        if (duplicate != null) throw new InvalidOperationException("F30 资源键只差大小写：" + string.Join("／", duplicate));
        return resources;
    }

    /// <summary>从诊断句首到首个括号外的全角冒号或双破折号为止的短抬头。</summary>
    public static string Head(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Depth counts the opening brackets and quotes seen so far. A closer lowers it but never
        // below zero, so a stray closer does not hide later colons. Opening and closing kinds are
        // not matched against each other.
        int depth = 0;
        // 括号内的冒号归断语本体，不截开工艺数值。
        for (int i = 0; i < message.Length; i++) {
            char c = message[i];
            if (c is '(' or '“' or '「' or '（') { depth++; continue; }
            if (c is ')' or '”' or '」' or '）') { depth = Math.Max(0, depth - 1); continue; }
            // The cut falls at the first fullwidth colon or "——" outside brackets. "厚度（最小：3）：太薄"
            // yields "厚度（最小：3）". A separator at position 0 gives an empty head.
            if (depth == 0 && (c == '：' || (c == '—' && i + 1 < message.Length && message[i + 1] == '—'))) return message[..i];
        }
        return message;
    }

    /// <summary>取一条句式（未知键不解析）。数值以 {n} 实参则按圆整规则拼装。</summary>
    public static string Phrase(string key, params object[] args)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The key is looked up directly with no fallback text.
        string p = Phrases[key];
        // Without arguments the pattern is returned unformatted, so any braces in it stay literal.
        if (args == null || args.Length == 0) return p;
        // Only double arguments are passed through R(d, 4) first. Formatting uses the invariant
        // culture, so decimal points do not depend on the machine locale.
        return string.Format(CultureInfo.InvariantCulture, p, args.Select(a => a is double d ? (object)R(d, 4) : a).ToArray());
    }

    /// <summary>句式中不同 {0}… 占位符的个数。</summary>
    public static int PlaceholderCount(string pattern)
    {
        // A null pattern counts as none. Repeated indices count once, so "{0} {0} {1}" gives 2.
        // Placeholders with a format part such as {0:F2} are not matched.
        return Regex.Matches(pattern ?? "", @"\{(\d+)\}").Select(m => m.Groups[1].Value).Distinct(StringComparer.Ordinal).Count();
    }
}
