/*
 * Builds the readable explanation lines that the bushing screen shows for identity state,
 * old-snapshot migration, and parameter switches. DimensionSwitch, PresetSwitch and
 * InstallScenePlan each build a draft parameter map from the current values and collect their
 * case-specific lines. Each then hands the draft to Finish, which adds dormant raw-key notices
 * and, if an evaluator is given, envelope and error lines, and returns a BushingSwitchPlan.
 * DimensionSwitch hands the structure key to StructureDraft. Every sentence goes through Phrase,
 * which takes a template from Phrases by key and fills its {0}-style slots with invariant culture.
 */
using TorviNia.Core.Templates.Engineering;
using System.Globalization;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>
/// E02 轴套参数的解析 / 迁移 / 切换说明的编排（bushing-ui.js 的 C# 对应）。
///
/// 身份状态说明、旧快照迁移、维度 / 预设 / 装配体切换的说明都在这里生成；
/// UI 只拿一行一行的说明去显示，不参与业务分支。
/// </summary>
public static partial class BushingParameterResolver
{
    // ---------------------------------------------------- 不变量 Why（5.12）---

    /// <summary>
    /// 身份状态的可读解释（bushing-ui.js 的 identityWhy）。
    /// 把 key + 参数转换成当前 UI 语言的句子，符号名不译。
    /// </summary>
    public static string IdentityWhy(BushingIdentityState state)
    {
        // A null state throws here, before any reason is looked at.
        ArgumentNullException.ThrowIfNull(state);

        // An empty reason means the normal state. Each listed reason key is also its template key
        // and adds its own arguments. For "id.why.sig.invalid", a null Saved becomes empty and a
        // longer value is cut to its first SourceModelClip characters; with a clip of 8, a
        // 12-character value shows only 8. Any other reason is used as the template key with no
        // arguments, so it must exist in Phrases.
        return state.Reason switch
        {
            "" => Phrase("id.state.normal"),
            "id.why.unknownRule"
                => Phrase(
                    "id.why.unknownRule",
                    BushingTemplateDefinition.GeometryRuleName(state.Rule)),
            "id.why.sig.invalid"
                => Phrase(
                    "id.why.sig.invalid",
                    (state.Saved ?? "").Length <= SourceModelClip
                        ? state.Saved ?? ""
                        : state.Saved![..SourceModelClip]),
            "id.why.mismatch"
                => Phrase(
                    "id.why.mismatch",
                    fec(state.Saved),
                    fec(state.Rebuilt)),
            "id.why.pending"
                => Phrase(
                    "id.why.pending",
                    GeometryRuleChange(state.Rule, state.CurrentRule)),
            // 其余原因直接按 key 渲染。
            _ => Phrase(state.Reason),
        };
    }

    // ---------------------------------------------------- 迁移（5.13）---------

    /// <summary>
    /// 接受一份旧快照时跑的默认迁移（bushing-ui.js 的 migrateOnLoad）。
    /// source.kind 缺失时补成 unrec，并附一条说明。
    /// </summary>
    public static BushingMigration MigrateOnLoad(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A null map throws rather than being treated as an empty snapshot.
        ArgumentNullException.ThrowIfNull(values);

        // The copy uses an ordinal comparer, whatever comparer the input map has, and all writes
        // go to the copy.
        var next = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        var notes = new List<string>();
        // 旧快照里没有 source.kind 这一格就落到 unrec。
        if (T(values, "source.kind").Length == 0)
        {
            // The test is on the length of T's result for "source.kind". When it is zero, the key
            // is set to enum "unrec" and exactly one note is recorded.
            next["source.kind"] = new TemplateEnumValue("unrec");
            notes.Add(Phrase("id.srcUnrec"));
        }

        // The flag is true only when a note was added, so any future migration step must add a
        // note, or its change is reported as unchanged.
        return new BushingMigration(next, notes.Count > 0, notes);
    }

    // ---------------------------------------------------- 切换（5.14）---------

    /// <summary>E02 的维度切换参数（bushing-ui.js 的 DIMENSION_KEYS）。</summary>
    public static IReadOnlyList<string> DimensionKeys =>
    [
        "structure", "source.kind", "fit.intent",
        "shaftRef.enabled", "shaftRef.source", "shaftRef.inProduct",
        "mountRef.enabled", "mountRef.source",
        "plan.mode", "fit.j01ProfileRef",
    ];

    /// <summary>传了原始参数遥测时把它一起换算（5.26：一致性演算必须读到真实原始值）。</summary>
    private static BushingChain ChainOf(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw)
        => BushingMechanics.Derive(ChainInput(values, raw));

    /// <summary>切换前生效、切换后不再生效的数值 raw 键。</summary>
    private static List<string> DormantRawKeys(
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> after,
        IReadOnlyDictionary<string, string>? raw)
    {
        // With no raw telemetry nothing can become dormant, so an empty list is returned; Finish
        // stores it as DormantRaw.
        if (raw is null || raw.Count == 0)
        {
            return new List<string>();
        }

        // Hash sets keep each per-key membership test cheap while filtering the raw keys.
        var activeAfter = ActiveKeys(after).ToHashSet(StringComparer.Ordinal);
        var activeBefore = ActiveKeys(before).ToHashSet(StringComparer.Ordinal);
        // A raw key is listed only if it is numeric, active under the old values and inactive
        // under the new ones. Example: a key active only under S02 is listed when switching to
        // S01. Ordinal sorting keeps the notice text stable.
        return raw.Keys
            .Where(k => BushingTemplateDefinition.IsNumber(k)
                && activeBefore.Contains(k)
                && !activeAfter.Contains(k))
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>演算留给调用方，这里只负责把结果编排成说明。</summary>
    private static BushingSwitchPlan Finish(
        string key,
        string title,
        List<string> lines,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        Dictionary<string, TemplateParameterValue> draft,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, BushingSwitchEvaluation>? evaluate,
        IReadOnlyDictionary<string, string>? raw)
    {
        // The comparison is between the caller's current values and the draft, using the raw map
        // the caller passes; preset and scene plans pass it already filtered.
        var dormant = DormantRawKeys(values, draft, raw);
        if (dormant.Count > 0)
        {
            // Keys are shown through Label and joined with the Chinese enumeration comma, all in
            // one line.
            lines.Add(Phrase(
                "switch.dormantRaw",
                string.Join("、", dormant.Select(Label))));
        }

        // With no evaluator Ok stays true, so Ok only means "no errors" when an evaluation
        // actually ran.
        var ok = true;
        if (evaluate is not null)
        {
            // The evaluator is called twice, first on the current values, then on the draft.
            var current = evaluate(values);
            var next = evaluate(draft);
            // The envelope line appears only when both envelopes have exactly three entries; any
            // other shape silently skips it.
            if (current.Envelope is { Count: 3 } e1 && next.Envelope is { Count: 3 } e2)
            {
                lines.Add(Phrase("switch.envelope", Size(e1), Size(e2)));
            }

            lines.Add(next.ErrorCount > 0
                ? Phrase("switch.errors", next.ErrorCount)
                : Phrase("switch.noErrors"));
            // Only the draft's error count decides Ok. Example: current 2 errors, draft 0 gives Ok
            // true.
            ok = next.ErrorCount == 0;
        }

        // The line list passed in is stored as is and was added to above, so callers should not
        // reuse it.
        return new BushingSwitchPlan(key, title, lines, draft) { Ok = ok, DormantRaw = dormant };
    }

    /// <summary>S01 ↔ S02（bushing-ui.js 的 structureDraft）。</summary>
    public static (Dictionary<string, TemplateParameterValue> Draft, List<string> Lines)
        StructureDraft(
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            string to,
            IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(to);

        // The draft is the current values with only "structure" patched to the target.
        var draft = Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["structure"] = new TemplateEnumValue(to),
        });
        // Both chains use the same raw telemetry, so the Lb before/after line compares like with
        // like.
        var before = ChainOf(values, raw);
        var after = ChainOf(draft, raw);
        // Any target other than exactly "S02" takes the S01 wording, although the draft stores the
        // given value verbatim.
        var s02 = to == "S02";

        // Five lines in fixed order. The flange line shows the after-state Df and Tf only when
        // moving to S02; otherwise it says the flange becomes dormant.
        var lines = new List<string>
        {
            Phrase("switch.L", R(before.L, 3)),
            Phrase(s02 ? "switch.Lb.S02" : "switch.Lb.S01", R(before.Lb, 3), R(after.Lb, 3)),
            s02
                ? Phrase("switch.flangeBack", R(after.Df, 3), R(after.Tf, 3))
                : Phrase("switch.flangeDormant"),
            Phrase("switch.member"),
            Phrase("switch.keep"),
        };
        // No Finish here: DimensionSwitch wraps these lines, so a direct caller gets no dormant or
        // evaluation lines.
        return (draft, lines);
    }

    public static BushingSwitchPlan DimensionSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key,
        string to,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, BushingSwitchEvaluation>? evaluate = null,
        HoleShaftFitProfile? profile = null,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(to);
        // DimensionKeys is an expression-bodied property, so each access builds a fresh ten-item
        // list; keys outside it throw.
        if (!DimensionKeys.Contains(key))
        {
            throw new ArgumentException("不是 E02 的维度切换参数。", nameof(key));
        }

        // Only the exact lowercase "true" counts as on; "True" or "1" means off.
        var on = to == "true";
        var lines = new List<string>();
        string title;

        // Structure is handled whole by StructureDraft. The title takes the old structure name
        // from the current values and the new one from the target.
        if (key == "structure")
        {
            var (draft, structureLines) = StructureDraft(values, to, raw);
            lines.AddRange(structureLines);
            title = Phrase("switch.structure.title", BushingTemplateDefinition.StructureName(StructureKey(values)), BushingTemplateDefinition.StructureName(to));
            return Finish(key, title, lines, values, draft, evaluate, raw);
        }

        // The three on/off keys become booleans, the profile reference stays free text, and every
        // other key is an enum.
        TemplateParameterValue patchValue = key switch
        {
            "shaftRef.enabled" or "shaftRef.inProduct" or "mountRef.enabled" => new TemplateBooleanValue(on),
            "fit.j01ProfileRef" => new TemplateTextValue(to),
            _ => new TemplateEnumValue(to),
        };
        var draftMap = Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [key] = patchValue });

        // After the DimensionKeys check, the default branch can only be "fit.j01ProfileRef".
        switch (key)
        {
            case "source.kind":
                title = Phrase("switch.source.title", BushingTemplateDefinition.SourceKindName(to));
                // Any source other than "model" gets the shared "other" line.
                lines.Add(Phrase(to == "model" ? "switch.source.model" : "switch.source.other"));
                break;
            case "fit.intent":
                title = Phrase(to == "press" ? "switch.intent.title.press" : "switch.intent.title.clear");
                lines.Add(Phrase(to == "press" ? "switch.intent.press" : "switch.intent.clear"));
                // 只改要闭合的量，下料/型材/安装/流程绝不随之刷新。
                lines.Add(Phrase("switch.intent.keep"));
                break;
            case "shaftRef.enabled":
                title = Phrase(on ? "switch.shaft.on.title" : "switch.shaft.off.title");
                lines.Add(Phrase(on ? "switch.shaft.on" : "switch.shaft.off"));
                break;
            case "shaftRef.source":
                title = Phrase("switch.shaftSrc.title", BushingTemplateDefinition.ShaftSourceName(to));
                // Any value other than "meas" or "unrec" falls through to the demo line.
                lines.Add(Phrase(
                    to == "meas" ? "switch.shaftSrc.meas"
                        : to == "unrec" ? "switch.shaftSrc.unrec"
                        : "switch.shaftSrc.demo"));
                break;
            case "shaftRef.inProduct":
                title = Phrase(on ? "switch.prod.on.title" : "switch.prod.off.title");
                lines.Add(Phrase(on ? "switch.prod.on" : "switch.prod.off"));
                break;
            case "mountRef.enabled":
                title = Phrase(on ? "switch.mount.on.title" : "switch.mount.off.title");
                lines.Add(Phrase(on ? "switch.mount.on" : "switch.mount.off"));
                break;
            case "mountRef.source":
                title = Phrase("switch.mountSrc.title", BushingTemplateDefinition.MountSourceName(to));
                lines.Add(Phrase(to == "unk" ? "switch.mountSrc.unk" : "switch.mountSrc.known"));
                break;
            case "plan.mode":
                title = Phrase(to == "install" ? "switch.plan.install.title" : "switch.plan.bushing.title");
                lines.Add(Phrase(to == "install" ? "switch.plan.install" : "switch.plan.bushing"));
                // Leaving install mode adds one extra line.
                if (to != "install")
                {
                    lines.Add(Phrase("switch.plan.notPass"));
                }

                break;
            default:
                // A grade entry is looked up only when the reference parses and a profile is
                // supplied; otherwise grant stays null.
                var grade = HoleShaftFitReference.Parse(to);
                var grant = grade is not null && profile is not null ? profile.Grade(grade.Grade) : null;
                // A blank reference gives the "off" title. Otherwise the profile name is used, or
                // the raw text if the name is null or empty, plus a grade suffix only when a grant
                // was found. Example: an empty profile name with "H7" titles on "H7".
                title = to.Trim().Length > 0
                    ? Phrase("switch.j01.title", (profile?.Name is { Length: > 0 } n ? n : to) + (grant is not null ? Phrase("switch.j01.grade", grant.No) : ""))
                    : Phrase("switch.j01.off.title");
                if (profile is not null && grant is not null)
                {
                    // The profile's diameter compensation is compared with the model's
                    // bore.diameterDelta; a gap over 1e-9 counts as "differs".
                    var ofsNow = grant.DiameterCompensation;
                    var model = N(values, "bore.diameterDelta");
                    // For "rad" semantics the line also shows the compensation; for other
                    // semantics only the grade value is shown.
                    lines.Add(grant.Semantics == "rad"
                        ? Phrase("switch.j01.rad", JsNumber(grant.Value), R(ofsNow, 3))
                        : Phrase("switch.j01.dia", JsNumber(grant.Value)));
                    lines.Add(Phrase("switch.j01.now", R(model, 3)) + (Math.Abs(ofsNow - model) > 1e-9 ? Phrase("switch.j01.differs") : Phrase("switch.j01.same")));
                }
                else if (to.Trim().Length > 0 && profile is null)
                {
                    // This line appears only for a non-blank reference with no profile. A profile
                    // without a matching grade adds no line here.
                    lines.Add(Phrase("switch.j01.unread"));
                }

                if (profile?.Fixture == true)
                {
                    // The fixture line does not depend on whether a grade was found.
                    lines.Add(Phrase("switch.j01.fixture"));
                }

                break;
        }

        return Finish(key, title, lines, values, draftMap, evaluate, raw);
    }

    public static BushingSwitchPlan PresetSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string presetId,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, BushingSwitchEvaluation>? evaluate = null,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);

        // The draft starts from the preset. Every kept key from the current values then overwrites
        // or adds to it, so the preset never changes decisions.
        var draft = BushingTemplateDefinition.CreatePreset(presetId);
        foreach (var (key, value) in values)
        {
            if (KeptByPreset(key))
            {
                draft[key] = value;
            }
        }

        var before = ChainOf(values, raw);
        // The after-chain gets no raw telemetry, because the preset's own numbers replace the old
        // raw entries.
        var after = ChainOf(draft, null);
        // With no preset name in the current values, the line says "custom".
        var source = T(values, "preset");
        var lines = new List<string>
        {
            Phrase(
                "preset.line",
                source.Length > 0 ? source : Phrase("preset.custom"),
                BushingTemplateDefinition.PresetName(presetId)),
            Phrase(
                "preset.structure",
                BushingTemplateDefinition.StructureName(StructureKey(values)),
                BushingTemplateDefinition.StructureName(StructureKey(draft))),
            Phrase(
                "preset.dims",
                R(before.D0, 3),
                R(after.D0, 3),
                R(before.DeltaD, 3),
                R(after.DeltaD, 3),
                R(before.D, 3),
                R(after.D, 3),
                R(before.L, 3),
                R(after.L, 3),
                after.IsS02 ? Phrase("preset.flange", R(after.Df, 3), R(after.Tf, 3)) : ""),
            // 来源 / 安装意图 / 参考面 / 装配方案 / 接收策略 / native / supplemental
            Phrase("preset.keep"),
        };

        // Numeric raw keys that the preset overwrites are collected here. They are removed from
        // the raw map given to Finish, so they are reported as replaced, never as dormant.
        var replaced = raw?.Keys
            .Where(k => BushingTemplateDefinition.IsNumber(k) && !KeptByPreset(k))
            .Order(StringComparer.Ordinal)
            .ToList() ?? [];
        var plan = Finish(
            "preset",
            Phrase("preset.title", BushingTemplateDefinition.PresetName(presetId)),
            lines,
            values,
            draft,
            evaluate,
            raw is null ? null : raw.Where(p => !replaced.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal));
        // The with-expression copies the plan and adds the replaced keys.
        return plan with { ReplacedRaw = replaced };
    }

    /// <summary>预设只铺决策——意图 / 参考 / 流程 / 补充句柄 / 形态三格原样带过。</summary>
    private static bool KeptByPreset(string key)
        => key.StartsWith("source.", StringComparison.Ordinal)
            || key.StartsWith("shaftRef.", StringComparison.Ordinal)
            || key.StartsWith("mountRef.", StringComparison.Ordinal)
            || key == "plan.mode"
            || key.StartsWith("process.", StringComparison.Ordinal)
            || ChangeDependency(key) == "rec"
            || key == "fit.j01ProfileRef"
            || key == "fit.deltaView";

    /// <summary>5.15：把假想组件的决策重写一遍。</summary>
    public static BushingSwitchPlan InstallScenePlan(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, BushingSwitchEvaluation>? evaluate = null,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);

        var structure = Structure(values);
        // The patch depends only on the current structure.
        var draft = Apply(values, BushingTemplateDefinition.InstallScenePatch(structure));
        // The patch is built a second time so its keys can filter the raw telemetry below.
        var patch = BushingTemplateDefinition.InstallScenePatch(structure);
        // Replaced keys are the raw keys the scene patch overwrites, sorted ordinally.
        var replaced = raw?.Keys.Where(patch.ContainsKey).Order(StringComparer.Ordinal).ToList() ?? [];
        // Raw entries overwritten by the patch are left out here, so Finish cannot list them as
        // dormant.
        var plan = Finish(
            "installScene",
            Phrase("scene.title"),
            [
                Phrase("scene.shaft"),
                Phrase(structure == BushingStructure.S02 ? "scene.mount" : "scene.noMount"),
                Phrase("scene.refOnly"),
            ],
            values,
            draft,
            evaluate,
            raw is null ? null : raw.Where(p => !patch.ContainsKey(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal));
        return plan with { ReplacedRaw = replaced };
    }

    // ---------------------------------------------------- 语言 ---

    /// <summary>这屏的可译句子模板表，同一套 {0} 占位。</summary>
    public static IReadOnlyDictionary<string, string> Phrases => LazyPhrases.Value;

    /// <summary>渲染一句可译说明；缺词就是真实缺陷，绝不静默吞掉（Src-7）。</summary>
    public static string Phrase(string key, params object?[]? args)
    {
        ArgumentNullException.ThrowIfNull(key);
        // A missing key throws from the indexer and is not caught, so a gap in the phrase table
        // shows up as an error, not a blank line.
        var template = Phrases[key];
        // With no arguments the template is returned without formatting, so any braces in it stay
        // literal.
        if (args is null || args.Length == 0)
        {
            return template;
        }

        // Only double arguments are replaced, by the result of R(d, 4); ints, strings and other
        // values are passed unchanged.
        var boxed = args.Select(a =>
            a is double d ? (object)R(d, 4) : a).ToArray();
        // Invariant culture keeps number formatting the same whatever the UI locale.
        return string.Format(CultureInfo.InvariantCulture, template, boxed);
    }

    // ---------------------------------------------------- 参数视图（验收 3 / 5.9）---

    /// <summary>
    /// 资源文本的词典形态。键带 <see cref="ResourcePrefix"/> 命名空间，
    /// 值是这条规则当前语言的句子。
    /// </summary>
    public static IReadOnlyDictionary<string, string> ResourcePhrases => LazyResources.Value;

    /// <summary>
    /// The result is only the prefix followed by the key, with no check that the key exists.
    /// </summary>
    public static string ResourceKey(string key) => ResourcePrefix + key;

    /// <summary>维度值或格式化数字越界。</summary>
    public static string FieldIssueMessage(string key, string error) => Phrase("range", Label(key), error);

    /// <summary>维度处于休眠状态时的说明。</summary>
    public static string DormantIssueMessage(string key, string error) => Phrase("dormant", Label(key), error);

    /// <summary>依赖不满足的参数汇成一条反馈。</summary>
    public static string DependencyMessage(IEnumerable<string> badKeys)
    {
        // A null sequence throws here. An empty one still renders the "depBad" sentence, with an
        // empty list.
        ArgumentNullException.ThrowIfNull(badKeys);
        // Each bad key is shown through Label and joined with the Chinese enumeration comma.
        return Phrase("depBad", string.Join("、", badKeys.Select(Label)));
    }
}
