/*
 * Builds switch plans for the E/J bearing housing template: from a snapshot of current inputs and
 * one requested change (a dimension, the structure, a preset, a scene or a use toggle), it
 * produces a draft input set and human-readable explanation lines. Each public entry point builds
 * its draft with Apply, CreatePreset or CreateScene, adds lines specific to that kind of switch,
 * and then hands everything to Finish. Finish lists raw numeric inputs that the switch drops,
 * optionally runs the caller's evaluate callback on both input sets, and sets completeness. Phrase
 * formats text from the Phrases table, and BuildResources merges that table with definition names
 * into one prefixed resource catalog.
 */
using System.Globalization;

namespace TorviNia.Core.Templates;

/// <summary>
/// E/J 轴承座模板的可执行解析核心。它只依赖跨平台引擎契约与 System.Text.Json：没有 Avalonia、
/// 文件、网络或工程存储。桌面宿主只能调用这里的稳定 API，不能重写参数语义。
/// </summary>
public static partial class BearingHousingParameterResolver
{
    // 切换前生效、切换后不再生效且在新输入下越界的原始数值参数，逐个列出。
    private static List<string> DroppedRawKeys(IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> after, IReadOnlyDictionary<string, string> raw)
    {
        // Finish passes raw through with a null-forgiving operator, so a missing raw map reaches
        // this point and yields no dropped keys.
        if (raw is null || raw.Count == 0)
        {
            return [];
        }
        // Key activity is computed against the same raw map for both snapshots, so the only
        // difference between the two sets comes from the parameter values themselves.
        var activeAfter = ActiveKeys(after, raw).ToHashSet(StringComparer.Ordinal);
        var activeBefore = ActiveKeys(before, raw).ToHashSet(StringComparer.Ordinal);
        // A key is reported only if all four checks hold: it is a numeric parameter, it was active
        // before, it is inactive after, and RangeError reports it as out of range under the draft.
        // The ordinal sort keeps the list and its joined text stable from call to call.
        return raw.Where(p => BearingHousingTemplateDefinition.IsNumber(p.Key) && activeBefore.Contains(p.Key)
                && !activeAfter.Contains(p.Key) && RangeError(after, p.Key, raw) is not null)
            .Select(p => p.Key).Order(StringComparer.Ordinal).ToList();
    }

    // 汇总切换草案：列出被丢弃的原始输入，并在提供回算函数时比较包络与错误数。
    private static BearingHousingSwitchPlan Finish(string key, string title, List<string> lines,
        IReadOnlyDictionary<string, TemplateParameterValue> values, Dictionary<string, TemplateParameterValue> draft,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, BearingHousingSwitchEvaluation>? evaluate,
        IReadOnlyDictionary<string, string>? raw)
    {
        // The draft is compared with the current values, not with the applied result, so keys that
        // a snapshot or preset patch touched are also considered.
        var dropped = DroppedRawKeys(values, draft, raw!);
        if (dropped.Count > 0)
        {
            // The dropped keys are shown by label and joined with the Chinese enumeration comma,
            // the same separator used in the other lists.
            lines.Add(Phrase("switch.dropRaw", string.Join("、", dropped.Select(Label))));
        }
        var complete = true;
        if (evaluate is not null)
        {
            // The callback runs twice. The "before" evaluation is used only for its envelope, and
            // its error count does not affect the plan.
            var before = evaluate(values);
            var after = evaluate(draft);
            // The envelope comparison line is added only when both envelopes hold exactly three
            // extents. In any other case the line is skipped without notice.
            if (before.Envelope is { Count: 3 } b && after.Envelope is { Count: 3 } a)
            {
                lines.Add(Phrase("switch.envelope", Size(b), Size(a)));
            }
            lines.Add(after.ErrorCount > 0 ? Phrase("switch.errors", after.ErrorCount) : Phrase("switch.noErrors"));
            // Completeness depends on the draft alone: a draft with zero errors is complete even
            // if the current inputs had errors. With no callback, the plan stays complete.
            complete = after.ErrorCount == 0;
        }
        // Member lists are recomputed from both input sets here, so every switch kind reports the
        // before and after members in the same way.
        return new BearingHousingSwitchPlan(key, title, lines, draft, Members(values), Members(draft), complete)
            { DroppedRaw = dropped };
    }

    /// <summary>生成普通结构切换草案；不读环境，宿主必须传入当前输入快照。</summary>
    public static (Dictionary<string, TemplateParameterValue> Values, List<string> Lines) StructureDraft(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(to);
        // Only the structure enum is overridden. Apply derives any further changes, which is why
        // the members and pose below are read from q rather than assumed.
        var q = Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["structure"] = new TemplateEnumValue(to),
        });
        var s0 = Structure(values);
        var s1 = Structure(q);
        var m0 = Members(values);
        var m1 = Members(q);
        // Except compares roles ordinally and also removes duplicates. For example, members {body,
        // cap} going to {body, ret} give added = [ret] and retired = [cap].
        var added = m1.Except(m0, StringComparer.Ordinal).ToList();
        var retired = m0.Except(m1, StringComparer.Ordinal).ToList();
        var lines = new List<string>
        {
            Phrase("switch.members", MemberNames(m0, s0), MemberNames(m1, s1)) +
                (added.Count > 0 ? Phrase("switch.added", string.Join("、", added.Select(r => BearingHousingTemplateDefinition.RoleName(r, s1)))) : "") +
                (retired.Count > 0 ? Phrase("switch.retired", string.Join("、", retired.Select(r => BearingHousingTemplateDefinition.RoleName(r, s0)))) : ""),
            Phrase("switch.keep"),
            Phrase("switch.dormant." + BearingHousingTemplateDefinition.StructureKey(s1)),
        };
        // The line for leaving S02 is added only on a real transition away from S02.
        if (s1 != BearingHousingStructure.S02 && s0 == BearingHousingStructure.S02)
        {
            lines.Add(Phrase("switch.hcBack"));
        }
        // This line is added whenever the target is S02, even when the current structure is
        // already S02.
        if (s1 == BearingHousingStructure.S02)
        {
            lines.Add(Phrase("switch.flangeBase"));
        }
        // The pose line appears only when Apply changed the body pose, and the pose name is looked
        // up under the new structure.
        if (Pose(values, "body") != Pose(q, "body"))
        {
            lines.Add(Phrase("switch.pose", BearingHousingTemplateDefinition.PoseDef("body", Pose(q, "body"), s1).Name));
        }
        return (q, lines);
    }

    /// <summary>产品可见维度切换；完整性优先通过显式回算函数传入。</summary>
    public static BearingHousingSwitchPlan DimensionSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key, string to,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, BearingHousingSwitchEvaluation>? evaluate = null,
        BearingHousingSpecSnapshot? snapshot = null, BearingHousingFitProfile? profile = null,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(to);
        // Keys outside DimensionKeys are rejected before any draft is built, so every case below,
        // including the default case, covers a known key.
        if (!DimensionKeys.Contains(key))
        {
            throw new ArgumentException("不是 E01 的维度切换参数。", nameof(key));
        }

        if (key == "structure")
        {
            // Structure changes reuse StructureDraft, so the structure lines are the same whether
            // they come from here or from a direct call.
            var (structureDraft, lines) = StructureDraft(values, to);
            return Finish(key, Phrase("switch.structure.title", BearingHousingTemplateDefinition.StructureName(StructureKey(values)),
                BearingHousingTemplateDefinition.StructureName(to)), lines, values, structureDraft, evaluate, raw);
        }

        // Only the exact lowercase string "true" turns the lip on, so "True" or "1" is read as
        // false. The value is computed for every key, but only the lip case uses it.
        var lip = to == "true";
        // The value type follows the key: lip takes a boolean, the two reference keys take free
        // text, and every other dimension key takes an enum.
        TemplateParameterValue changed = key switch
        {
            "seat.lip.on" => new TemplateBooleanValue(lip),
            "spec.ref" or "j03.ref" => new TemplateTextValue(to),
            _ => new TemplateEnumValue(to),
        };
        var draft = Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [key] = changed,
        });
        var out_ = new List<string>();
        string title;
        switch (key)
        {
            case "fr.mode":
                title = Phrase(to == "ret" ? "switch.ret.on.title" : "switch.ret.off.title");
                out_.Add(Phrase(to == "ret" ? "switch.ret.on" : "switch.ret.off"));
                out_.Add(Phrase("switch.ret.keep"));
                break;
            case "spec.mode":
                title = Phrase(to == "spec" ? "switch.spec.on.title" : "switch.spec.off.title");
                out_.Add(Phrase(to == "spec" ? "switch.spec.on" : "switch.spec.off"));
                break;
            case "spec.ref":
                {
                    // The old snapshot is read from the current values before patching, so the
                    // check for a changed id or version compares against what was in effect.
                    var old = BearingHousingTemplateDefinition.ReadSnapshot(values);
                    // The patch overwrites draft entries after Apply. A null snapshot clears the
                    // stored snapshot fields instead of leaving the old ones behind.
                    var patch = snapshot is null ? BearingHousingTemplateDefinition.ClearSnapshotPatch() : BearingHousingTemplateDefinition.SnapshotPatch(snapshot);
                    foreach (var (k, v) in patch)
                    {
                        draft[k] = v;
                    }
                    // A named snapshot titles the plan with its name. An empty or missing name
                    // falls back to the raw reference string.
                    title = Phrase("switch.specRef.title", snapshot?.Name is { Length: > 0 } n ? n : to);
                    out_.Add(snapshot is null
                        ? Phrase("switch.specRef.unres")
                        : Phrase("switch.specRef.snap", JsNumber(snapshot.D),
                            JsNumber(snapshot.InnerD),
                            JsNumber(snapshot.B), JsNumber(snapshot.Rear.Ri),
                            JsNumber(snapshot.Rear.Ro), snapshot.Source));
                    // The changed line requires both an old and a new snapshot. Going from no
                    // snapshot to one, or from one to none, adds no line.
                    if (old is not null && snapshot is not null && (old.Id != snapshot.Id || old.Version != snapshot.Version))
                    {
                        out_.Add(Phrase("switch.specRef.changed"));
                    }
                    break;
                }
            case "fit.mode":
                title = Phrase("switch.fitMode.title", BearingHousingTemplateDefinition.FitModeName(to));
                out_.Add(Phrase("switch.fitMode"));
                break;
            case "mnt.pat":
            case "fl.pat":
                title = Phrase("switch.pattern.title", to);
                out_.Add(Phrase("switch.pattern"));
                break;
            case "seat.lip.on":
                title = Phrase(lip ? "switch.lip.on.title" : "switch.lip.off.title");
                out_.Add(Phrase(lip ? "switch.lip.on" : "switch.lip.off"));
                break;
            case "env.mount":
                title = Phrase(to == "out" ? "switch.mount.out.title" : "switch.mount.in.title");
                out_.Add(Phrase("switch.mount"));
                break;
            case "hw.tool":
                title = Phrase("switch.tool.title", Phrase(to == "unk" ? "switch.tool.unk" : "switch.tool.demo"));
                out_.Add(Phrase(to == "unk" ? "switch.tool.unkLine" : "switch.tool.demoLine"));
                break;
            default: // 孔径带
                {
                    // A blank or whitespace target means turning the reference off, and that
                    // selects the title without a name.
                    title = to.Trim().Length == 0 ? Phrase("switch.j03.off.title") : Phrase("switch.j03.title", profile?.Name is { Length: > 0 } n ? n : to);
                    if (profile is not null)
                    {
                        // Radial semantics show both the per-side value and the total rounded to
                        // three decimals. Any other semantics show only the diametral value.
                        out_.Add(profile.Semantics == "rad"
                            ? Phrase("switch.j03.rad", JsNumber(profile.Value), R(profile.Total, 3))
                            : Phrase("switch.j03.dia", JsNumber(profile.Value)));
                        var cur = N(values, "fit.dD");
                        out_.Add(Phrase("switch.j03.now", R(cur, 3)) +
                            Phrase(Math.Abs(profile.Total - cur) > 1e-9 ? "switch.j03.differs" : "switch.j03.same"));
                        if (profile.Fixture)
                        {
                            out_.Add(Phrase("switch.j03.fixture"));
                        }
                    }
                    else if (to.Trim().Length > 0)
                    {
                        // A non-blank reference with no resolved profile gets a line saying it
                        // could not be read. A blank reference with no profile adds no line.
                        out_.Add(Phrase("switch.j03.unread"));
                    }
                    break;
                }
        }
        return Finish(key, title, out_, values, draft, evaluate, raw);
    }

    /// <summary>制造产物预设切换；满足条件时保留当前轴承。</summary>
    public static BearingHousingSwitchPlan PresetSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values,
        string presetId, Func<IReadOnlyDictionary<string, TemplateParameterValue>, BearingHousingSwitchEvaluation>? evaluate = null,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The preset dictionary is edited in place by the two helpers below, and the order
        // matters: KeepCarried runs second, so on any overlapping key its copy from the current
        // values wins.
        var q = BearingHousingTemplateDefinition.CreatePreset(presetId);
        var keepBearing = KeepBearing(values, q);
        KeepCarried(values, q);
        // The preset id itself is what the plan line names as the target preset.
        return PresetPlan("preset", Phrase("switch.preset.title", BearingHousingTemplateDefinition.PresetName(presetId)), presetId, values, q, keepBearing, evaluate, raw);
    }

    public static BearingHousingSwitchPlan SceneSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values,
        string sceneId, Func<IReadOnlyDictionary<string, TemplateParameterValue>, BearingHousingSwitchEvaluation>? evaluate = null,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Scenes follow the same flow as presets, but the plan line names SceneBase(sceneId)
        // instead of the scene id.
        var q = BearingHousingTemplateDefinition.CreateScene(sceneId);
        var keepBearing = KeepBearing(values, q);
        KeepCarried(values, q);
        return PresetPlan("scene", Phrase("switch.scene.title", BearingHousingTemplateDefinition.SceneName(sceneId)),
            BearingHousingTemplateDefinition.SceneBase(sceneId), values, q, keepBearing, evaluate, raw);
    }

    // 规格模式或非演示来源时保留当前轴承参数；否则沿用预设的演示轴承。
    private static bool KeepBearing(IReadOnlyDictionary<string, TemplateParameterValue> values, Dictionary<string, TemplateParameterValue> q)
    {
        // Bearing inputs are kept in spec mode, or when the bearing source is anything other than
        // "demo", including an empty source.
        if (!(SpecMode(values) || T(values, "brg.src") != "demo"))
        {
            return false;
        }
        // The key list is copied before removal so the dictionary is not changed during
        // enumeration. The preset's own spec and brg keys are removed first, so none of them
        // survive next to the copied values.
        foreach (var k in q.Keys.Where(k => k.StartsWith("spec.", StringComparison.Ordinal) || k.StartsWith("brg.", StringComparison.Ordinal)).ToList())
        {
            q.Remove(k);
        }
        foreach (var p in values.Where(p => p.Key.StartsWith("spec.", StringComparison.Ordinal) || p.Key.StartsWith("brg.", StringComparison.Ordinal)))
        {
            q[p.Key] = p.Value;
        }
        return true;
    }

    // 配合基准、工艺参数与依赖记录的参数从当前输入带入预设。
    private static void KeepCarried(IReadOnlyDictionary<string, TemplateParameterValue> values, Dictionary<string, TemplateParameterValue> q)
    {
        foreach (var (k, v) in values)
        {
            // Three groups of keys are carried over from the current inputs: the fit reference,
            // every proc.* key, and any key whose change dependency is "rec". A key the preset
            // lacks is added.
            if (k is "j03.ref" || k.StartsWith("proc.", StringComparison.Ordinal) || ChangeDependency(k) == "rec")
            {
                q[k] = v;
            }
        }
    }

    private static BearingHousingSwitchPlan PresetPlan(string key, string title, string presetId, IReadOnlyDictionary<string, TemplateParameterValue> values,
        Dictionary<string, TemplateParameterValue> q, bool keepBearing,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, BearingHousingSwitchEvaluation>? evaluate, IReadOnlyDictionary<string, string>? raw)
    {
        // The current preset name is shown only when it is non-empty and is a known preset id.
        // Otherwise the line uses the custom wording.
        var preset = T(values, "preset");
        var m0 = Members(values);
        var m1 = Members(q);
        // Unlike StructureDraft, this only flags that members were added or retired and does not
        // name them.
        var lines = new List<string>
        {
            Phrase("switch.preset.line", preset.Length > 0 && BearingHousingTemplateDefinition.PresetIds.Contains(preset)
                ? BearingHousingTemplateDefinition.PresetName(preset) : Phrase("switch.preset.custom"), BearingHousingTemplateDefinition.PresetName(presetId)),
            Phrase("switch.preset.structure", BearingHousingTemplateDefinition.StructureName(StructureKey(values)),
                BearingHousingTemplateDefinition.StructureName(StructureKey(q))),
            Phrase("switch.members", MemberNames(m0, Structure(values)), MemberNames(m1, Structure(q))) +
                (m1.Except(m0, StringComparer.Ordinal).Any() ? Phrase("switch.preset.added") : "") +
                (m0.Except(m1, StringComparer.Ordinal).Any() ? Phrase("switch.preset.retired") : ""),
            Phrase(keepBearing ? "switch.preset.keepBearing" : "switch.preset.demoBearing"),
            Phrase("switch.preset.keep"),
        };
        // The key argument ("preset" or "scene") becomes the plan key, so callers can tell the two
        // apart.
        return Finish(key, title, lines, values, q, evaluate, raw);
    }

    /// <summary>采用开关只修改该键的工程输入。</summary>
    public static BearingHousingSwitchPlan UseSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key, bool on,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, BearingHousingSwitchEvaluation>? evaluate = null,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(key);
        // Only keys in UseSwitchKeys are accepted. The draft changes that one boolean, plus
        // whatever Apply derives from it.
        if (!UseSwitchKeys.Contains(key))
        {
            throw new ArgumentException("不是 E01 的采用切换参数。", nameof(key));
        }
        var values2 = Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [key] = new TemplateBooleanValue(on),
        });
        // Only env.shaft.prod gets product wording. Every other accepted key uses the shaft
        // wording.
        var prod = key == "env.shaft.prod";
        var line = prod ? Phrase(on ? "use.prod.on" : "use.prod.off") : Phrase(on ? "use.shaft.on" : "use.shaft.off");
        var title = prod ? Phrase(on ? "use.prod.title.on" : "use.prod.title.off") : Phrase(on ? "use.shaft.title.on" : "use.shaft.title.off");
        // A use toggle does not change the member list. Without an evaluate callback the plan is
        // marked complete; with one, and with raw inputs, it is finished like the other switches.
        return Finish(key, title, [line], values, values2, evaluate, raw);
    }

    // ——— 文案 ———

    public static IReadOnlyDictionary<string, string> Phrases => LazyPhrases.Value;

    public static string Phrase(string key, params object[] args)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The phrase is looked up directly by key with no fallback text, so every key passed in
        // must exist in the Phrases table.
        var pattern = Phrases[key];
        // With no arguments the pattern is returned unformatted, so literal braces in it are kept.
        // Double arguments are rounded to four decimals and formatted with the invariant culture,
        // so 1.23456 appears as 1.2346 under any locale.
        return args is null || args.Length == 0
            ? pattern
            : string.Format(CultureInfo.InvariantCulture, pattern, args.Select(a => a is double d ? (object)R(d, 4) : a).ToArray());
    }

    /// <summary>
    /// Wraps a field's label and its error text in the shared range phrase.
    /// </summary>
    public static string FieldIssueMessage(string key, string error) => Phrase("range", Label(key), error);

    public static string DependencyMessage(IEnumerable<string> badKeys)
    {
        ArgumentNullException.ThrowIfNull(badKeys);
        // Unknown dependency keys are shown by label and joined with the enumeration comma inside
        // the depBad phrase.
        return Phrase("depBad", string.Join("、", badKeys.Select(Label)));
    }

    // ——— 资源目录 ———

    public static IReadOnlyDictionary<string, string> ResourcePhrases => LazyResources.Value;

    /// <summary>
    /// Resource ids are the shared prefix followed by the local key, which is the same form used by
    /// the Add helper below.
    /// </summary>
    public static string ResourceKey(string key) => ResourcePrefix + key;

    // 这个目录是界面文案、engine.json 汇编和控制器语义的交接点；写错键会在测试中直接失败。
    private static SortedDictionary<string, string> BuildResources()
    {
        var resources = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // The same key may be added twice if the text is identical. A second add with different
        // text throws, which keeps the phrase, definition and literal entries consistent.
        void Add(string k, string text)
        {
            if (!resources.TryAdd(ResourcePrefix + k, text) && resources[ResourcePrefix + k] != text)
            {
                throw new InvalidOperationException("E01 资源键重复：" + k);
            }
        }

        // Phrases are added first, so any later entry that reuses a phrase key must carry exactly
        // the same text.
        foreach (var (k, v) in Phrases)
        {
            Add(k, v);
        }
        foreach (var parameter in BearingHousingTemplateDefinition.Definition.Parameters)
        {
            // The stored text for a parameter is its label key, not a resolved label.
            Add("param." + BearingHousingTemplateDefinition.ResourceId(parameter.Id), parameter.LabelKey);
        }
        foreach (var structure in BearingHousingTemplateDefinition.Structures)
        {
            Add("structure." + structure, BearingHousingTemplateDefinition.StructureName(structure));
            Add("structure." + structure + ".sub", BearingHousingTemplateDefinition.StructureSummary(structure));
        }
        foreach (var preset in BearingHousingTemplateDefinition.PresetIds)
        {
            Add("preset." + preset + ".name", BearingHousingTemplateDefinition.PresetName(preset));
            Add("preset." + preset + ".sub", BearingHousingTemplateDefinition.PresetSummary(preset));
        }
        foreach (var scene in BearingHousingTemplateDefinition.SceneIds)
        {
            Add("scene." + scene + ".name", BearingHousingTemplateDefinition.SceneName(scene));
            Add("scene." + scene + ".sub", BearingHousingTemplateDefinition.SceneSummary(scene));
        }
        foreach (var role in BearingHousingTemplateDefinition.Roles)
        {
            Add("role." + role, BearingHousingTemplateDefinition.RoleName(role, null));
            Add("role." + role + ".sub", BearingHousingTemplateDefinition.RoleDescription(role));
        }
        // The body role is named for each structure through its kind, so structures that share a
        // kind share a body name.
        foreach (var structure in BearingHousingTemplateDefinition.Structures)
        {
            var kind = BearingHousingTemplateDefinition.StructureKind(structure);
            Add("role.body." + structure, BearingHousingTemplateDefinition.RoleName("body", kind));
            // Pose entries depend only on the kind, so structures of the same kind add the same
            // pose ids again. This works only because their names match, as the Add check
            // requires.
            foreach (var pose in BearingHousingTemplateDefinition.PosesOf("body", kind))
            {
                Add("pose.body." + pose.Id, pose.Name);
            }
        }
        foreach (var role in new[] { "ret", "cap" })
        {
            // Poses for ret and cap are always taken from S01, whatever structures exist.
            foreach (var pose in BearingHousingTemplateDefinition.PosesOf(role, BearingHousingStructure.S01))
            {
                Add("pose." + role + "." + pose.Id, pose.Name);
            }
        }
        foreach (var source in BearingHousingTemplateDefinition.Sources)
        {
            Add("src." + source, BearingHousingTemplateDefinition.SourceName(source));
            Add("src." + source + ".sub", BearingHousingTemplateDefinition.SourceSummary(source));
        }
        foreach (var layer in BearingHousingTemplateDefinition.Layers)
        {
            Add("layer." + layer, BearingHousingTemplateDefinition.LayerName(layer));
        }
        foreach (var derived in BearingHousingTemplateDefinition.Derived)
        {
            Add("derived." + derived.Key, derived.Label);
            Add("derived." + derived.Key + ".rule", derived.Formula);
        }
        foreach (var kind in BearingHousingTemplateDefinition.RecordKinds)
        {
            Add("recname." + kind, BearingHousingTemplateDefinition.RecordName(kind));
        }
        foreach (var condition in BearingHousingTemplateDefinition.RecordConditions)
        {
            Add("cond." + condition.Key, condition.Name);
        }
        foreach (var fitKey in BearingHousingFitCondition.AllKeys)
        {
            Add("fitkey." + fitKey, BearingHousingFitCondition.KeyName(fitKey));
        }
        Add("j03svc.name", "J03 配合试片服务（K05a）");
        Add("j03svc.why", "真实 J03 生成器、档位读写与试片尚未接入：当前版本只在测试中使用标明“测试夹具”的记录");
        Add("hw.screw", "DEMO-M3 虚拟内六角圆柱头螺钉");
        Add("hw.screwSrc", "虚拟测试数据：杆径 3、头径 5.5、头高 3（不是标准件快照）");
        Add("hw.nut", "DEMO-N3 虚拟六角螺母");
        Add("hw.nutSrc", "虚拟测试数据：对边 5.5、厚 2.4");
        Add("hw.tool", "DEMO-T 虚拟内六角扳手接近包络");
        Add("hw.toolSrc", "虚拟测试数据：自螺钉头顶面沿螺钉轴外伸 ⌀7×40 的直柱（不代表任何真实工具）");
        Add("hw.toolOpt.unk", BearingHousingTemplateDefinition.ToolOptionName("unk"));
        Add("hw.toolOpt.demo", BearingHousingTemplateDefinition.ToolOptionName("demo"));
        Add("hw.note", "另备件，不输出（DEMO 虚拟数据）");
        Add("dir.V", BearingHousingTemplateDefinition.DirectionName("V"));
        Add("dir.H", BearingHousingTemplateDefinition.DirectionName("H"));
        Add("sizePolicy", "E/J 产品尺寸策略 ej-product-100 v1：成品、每个打印件、规定输出姿态各轴 0＜extent≤100 mm（硬上限，数值比较容差 1e-9 mm，与制造余量分开）");
        // Only issues with a non-empty tag get a resource entry. Listed and unlisted issues share
        // the same tag namespace.
        foreach (var issue in BearingHousingTemplateDefinition.Issues.Concat(BearingHousingTemplateDefinition.UnlistedIssues).Where(i => i.Tag.Length > 0))
        {
            Add("tag." + issue.Code, issue.Tag);
        }
        var notIn = BearingHousingTemplateDefinition.RecordNotIn;
        // RecordNotIn entries are keyed by their index, so reordering that list changes which key
        // each text sits under.
        for (var i = 0; i < notIn.Count; i++)
        {
            Add("notIn." + i.ToString(CultureInfo.InvariantCulture), notIn[i]);
        }
        // The ordinal sorted dictionary lets keys that differ only in case coexist. This pass
        // rejects them.
        var clash = resources.Keys.GroupBy(k => k, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (clash is not null)
        {
            throw new InvalidOperationException("E01 资源键只差大小写：" + string.Join("／", clash));
        }
        return resources;
    }
}
