/*
 * Works out which plaque parameter keys are active or visible for a value table, checks numeric
 * keys against their ranges, and produces order-independent text forms of a table, plus identity
 * and version decisions. ActiveKeys builds its list from ImgKeys, ModeKeys, MountKeys and RefKeys.
 * FieldErrors checks that list by default, and DormantErrors runs FieldErrors on every number key
 * outside it. Canonical feeds MigrationToken, and IdentityDecide compares saved fingerprints with
 * rebuilt ones through a caller-supplied callback. Every method is static and keeps no state
 * between calls, so results depend only on the arguments and the helper members they call.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TorviNia.Core.Templates;

// 照片相框规则与状态的纯函数层（R0z / R0y / R0w / R0x）。
// 无 Rhino/UI 模型上下文：只在 CAD 线程，只能靠 Rhino API +
// 文件系统调用；这些函数任何线程可调，测试不需要启动 Rhino。
public static partial class PhotoPlaqueParameterResolver
{
    // 记录依据的展示文字（照相 R0z）：
    // Item1(键,原值,键名段) 集合顺序即文字段顺序；原值没出现 =
    // 没有保存过；#na = 未适用；其余值留提示层解释展示。
    public static string RecordConditionText(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string kind)
    {
        // The value table is required. When RecordSnapshot returns null, the method returns the
        // no-snapshot phrase and builds no per-condition text.
        ArgumentNullException.ThrowIfNull(values);
        var items = RecordSnapshot(values, kind);
        if (items is null)
        {
            return Phrase("ev.noSnapshot");
        }
        // A family that occurs more than once keeps its last value: items (a,"1") then (a,"2")
        // give a→"2".
        var stated = items
            .GroupBy(static i => i.Item1, StringComparer.Ordinal)
            .ToDictionary(
                static g => g.Key,
                static g => g.Last().Item2,
                StringComparer.Ordinal);
        // Counts every condition that has a stated value, including ones that are skipped below
        // and produce no detailed text.
        var statedCount = 0;
        var groups = new List<(string Seg, List<string> Texts)>();
        // Conditions are walked in RecordConditions order and filtered by kind, so the text
        // follows definition order, not snapshot order.
        foreach (var condition in PhotoPlaqueTemplateDefinition.RecordConditions
            .Where(c => PhotoPlaqueTemplateDefinition.ConditionIn(c, kind)))
        {
            // A condition with no stated value is neither counted nor shown.
            if (!stated.TryGetValue(condition.Family, out var value))
            {
                continue;
            }
            statedCount++;
            // The not-applied marker, an "absent" marker for any evidence kind, and any ".use"
            // family are counted but add no text.
            if (value == EvidenceNotApplied
                || PhotoPlaqueTemplateDefinition.EvidenceKinds
                    .Any(k => value == $"{k}.absent")
                || condition.Family.EndsWith(".use", StringComparison.Ordinal))
            {
                continue; // 没有更详细的文字：统一写统计
            }
            // When no group matches, FirstOrDefault on a value tuple returns the default tuple,
            // whose Texts is null; the null check below relies on this.
            var group = groups.FirstOrDefault(g => g.Seg == condition.Group);
            if (group.Texts is null)
            {
                // A new group is appended on first use, so segments appear in the order their
                // first condition was met.
                group = (condition.Group, new List<string>());
                groups.Add(group);
            }
            // Texts is a shared List reference, so adding through this local tuple copy also
            // updates the entry stored in groups.
            group.Texts.Add(
                $"{Phrase("ev.short." + condition.Family)} "
                + RecordShow(condition.Family, value));
        }
        // Each segment name is joined with its group's collected texts into the result.
        return Phrase(
            "ev.condText",
            statedCount,
            string.Join("；", groups.Select(
                static g => g.Seg + "：" + string.Join("，", g.Texts))));
    }

    /// <summary>
    /// Image keys are active only when the source is editable; otherwise the result is empty. Each
    /// call returns a new array.
    /// </summary>
    public static IReadOnlyList<string> ImgKeys(bool sourceEditable)
        => sourceEditable
            ? new[]
            {
                "im.cu", "im.cv", "im.cs", "im.B", "im.W",
                "im.g", "smp.d",
            }
            : Array.Empty<string>();

    // R0y 模式/暗部子树：im.inv=0 且非浮雕时，TM/黑白预窗住在
    // 模式原地（与色调层/浮雕层二者之一）；可见不启用
    public static IReadOnlyList<string> ModeKeys(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The relief branch returns r.* keys and the other branch returns l.* keys. In each branch
        // the tm key is added only when Flag reports that branch's tmOn switch as set.
        if (IsRelief(values))
        {
            return Flag(values, "r.tmOn", false)
                ? new[] { "r.tb", "r.a", "r.tm" }
                : new[] { "r.tb", "r.a" };
        }
        return Flag(values, "l.tmOn", false)
            ? new[] { "l.tmin", "l.tmax", "l.tm" }
            : new[] { "l.tmin", "l.tmax" };
    }

    // 挂载分支键
    public static IReadOnlyList<string> MountKeys(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Only the mount values "B" and "U" add keys; any other value returns an empty list.
        return Mount(values) switch
        {
            "B" => new[] { "b.ew", "b.bd", "b.bh", "b.sd", "b.cl", "b.ct" },
            "U" => new[]
            {
                "u.sw", "u.lt", "u.li", "u.cl", "u.ct", "u.fo",
                "u.fd", "u.fh", "u.sh", "u.bl", "u.te",
            },
            _ => Array.Empty<string>(),
        };
    }

    // ref 子树键（R0x，新旗舰唯一约束 + v2 移植）。
    // ob/lt 尺寸键按 src 为 part 绑定公式，失败 = 可读报错；
    // w.loads 守恒留下一份拼合服务。
    public static IReadOnlyList<string> RefKeys(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The values table is required.
        ArgumentNullException.ThrowIfNull(values);
        var result = new List<string>();
        // Each of the four references adds its position and tolerance keys when RefOn is true. Its
        // size keys are added only when its source is also known.
        if (RefOn(values, "dk"))
        {
            result.AddRange(new[] { "dk.x", "dk.z", "dk.ex", "dk.ez", "dk.er" });
            if (SourceKnown(Source(values, "dk")))
            {
                result.AddRange(new[] { "dk.W", "dk.D" });
            }
        }
        if (RefOn(values, "sp"))
        {
            result.AddRange(new[]
            {
                "sp.x", "sp.z", "sp.ex", "sp.ez", "sp.er",
            });
            if (SourceKnown(Source(values, "sp")))
            {
                result.AddRange(new[]
                {
                    "sp.W", "sp.H", "sp.D", "sp.eW", "sp.eH", "sp.eD",
                });
            }
        }
        // The order of the result is dk, sp, ob, lt, then q, and each reference's position keys
        // come before its size keys.
        if (RefOn(values, "ob"))
        {
            result.AddRange(new[]
            {
                "ob.x", "ob.y", "ob.z", "ob.ex", "ob.ey", "ob.ez",
            });
            if (SourceKnown(Source(values, "ob")))
            {
                result.AddRange(new[] { "ob.w", "ob.h", "ob.d" });
            }
        }
        if (RefOn(values, "lt"))
        {
            result.AddRange(new[] { "lt.x", "lt.y", "lt.z", "lt.e" });
            if (SourceKnown(Source(values, "lt")))
            {
                result.AddRange(new[] { "lt.w", "lt.h", "lt.d" });
            }
        }
        // Load keys need both a mount and the "decl" load source.
        if (HasMount(values) && LoadSource(values) == "decl")
        {
            result.AddRange(new[] { "q.x", "q.z", "q.e" });
        }
        return result;
    }

    // 启用的键全量清单（FieldErrors / ActiveKeys / 照片体质量 R0y）：
    // 装配及之后每次求值前各自按本次编辑器可编性重算，
    // 不引用旧清单（ref/img 门槛可能变）
    public static IReadOnlyList<string> ActiveKeys(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        bool sourceEditable = true)
    {
        // The values table is required.
        ArgumentNullException.ThrowIfNull(values);
        // These six size keys are always active, whatever the mode or mount.
        var keys = new List<string>
        {
            "s.Wi", "s.Hi", "s.bs", "s.bt", "s.bb", "s.ch",
        };
        keys.AddRange(ImgKeys(sourceEditable));
        keys.AddRange(ModeKeys(values));
        keys.AddRange(MountKeys(values));
        // mv.lift is active only when there is a mount and automatic lift is off.
        if (HasMount(values) && !AutoLift(values))
        {
            keys.Add("mv.lift");
        }
        keys.AddRange(RefKeys(values));
        keys.Add("out.rot");
        // Distinct keeps the first position of any repeated key, so the key order stays stable.
        var result = new List<string>();
        result.AddRange(keys.Distinct());
        return result;
    }

    // 启用的数值键 × 同一条范围/有限性真相（UI 编辑器与头中止闸
    // 共用，不镜像两份）：仅键存在（启用）；未过 = 逐段可读原因
    // （为什么 + 取值范围 + 单位），空手列错在输入前
    public static List<(string Key, string Reason)> FieldErrors(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IEnumerable<string>? keys = null,
        IReadOnlyDictionary<string, string>? raw = null,
        bool sourceEditable = true)
    {
        ArgumentNullException.ThrowIfNull(values);
        var errors = new List<(string Key, string Reason)>();
        // With no explicit keys, the active keys are checked. Explicit keys are checked whether
        // active or not.
        foreach (var key in keys ?? ActiveKeys(values, sourceEditable))
        {
            // Non-numeric keys and keys missing from values are skipped, so a missing key is never
            // reported here.
            if (!PhotoPlaqueTemplateDefinition.IsNumber(key)
                || !values.ContainsKey(key))
            {
                continue;
            }
            // raw holds the text the user typed for each key, if the caller has it.
            var text = raw is not null
                && raw.TryGetValue(key, out var written)
                    ? written
                    : null;
            // A field that is unfilled and has no non-blank raw text is skipped.
            if (!Filled(values, key)
                && (text is null || text.Trim().Length == 0))
            {
                continue; // 空手：保存前的必填（Validate）另报
            }
            var value = N(values, key);
            // Any raw entry that reaches this point is reported. Blank text gives the required
            // message; other text gives the format message with that text, e.g. "abc". A
            // non-finite value with no raw text also gives the required message.
            if (text is not null || !double.IsFinite(value))
            {
                errors.Add((
                    key,
                    text is null || text.Trim().Length == 0
                        ? Phrase("field.required")
                        : Phrase("field.format", text)));
                continue;
            }
            // Bounds are widened by Eps on both sides, so with lo = 10 a value of 10 − Eps/2 still
            // passes. The message shows both bounds through R(…, 3) and the field's unit.
            var (lo, hi) = PhotoPlaqueTemplateDefinition.FieldRange(key);
            if (value < lo - Eps || value > hi + Eps)
            {
                errors.Add((key, Phrase(
                    "field.range",
                    R(lo, 3), R(hi, 3),
                    PhotoPlaqueTemplateDefinition.FieldUnit(key))));
            }
        }
        return errors;
    }

    // 隐藏数值键越界（R0y）：前置于草稿/磨损闸；存在且越界才算
    // （缺键属未迁移来源，由 ActiveParameters 的缺失键拒绝承担）
    public static IReadOnlyList<string> DormantErrors(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null,
        bool sourceEditable = true)
    {
        // The values table is required.
        ArgumentNullException.ThrowIfNull(values);
        // The active set is computed with the caller's sourceEditable, so image keys count as
        // dormant when the source is not editable.
        var active = ActiveKeys(values, sourceEditable)
            .ToHashSet(StringComparer.Ordinal);
        var inactive = PhotoPlaqueTemplateDefinition.NumberKeys
            .Where(k => !active.Contains(k))
            .ToArray();
        var result = new List<string>();
        // Because the keys are passed explicitly, the sourceEditable argument here does not change
        // which keys are checked. Only the keys are kept; the reasons are dropped.
        result.AddRange(FieldErrors(
            values, inactive, raw, sourceEditable: true)
            .Select(static e => e.Key));
        return result;
    }

    // 显示键判据（UI 显示/隐藏函数，放核心供测试直接调用）
    public static IReadOnlySet<string> VisibleKeys(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The values table is required.
        ArgumentNullException.ThrowIfNull(values);
        // This base set is visible in every case, including the image keys that ImgKeys leaves out
        // when the source is not editable.
        var visible = new HashSet<string>(StringComparer.Ordinal)
        {
            "mode", "mt",
            "im.keep", "im.fit", "im.bg", "im.rot", "im.mh", "im.mv",
            "im.inv",
            "s.Wi", "s.Hi", "s.bs", "s.bt", "s.bb", "s.ch",
            "im.cu", "im.cv", "im.cs", "im.B", "im.W", "im.g",
            "smp.d",
            "out.pose", "out.rot",
        };
        // Each branch always shows its tmOn switch, and shows its tm value only while that switch
        // is set.
        if (IsRelief(values))
        {
            visible.UnionWith(new[] { "r.tb", "r.a", "r.tmOn" });
            if (Flag(values, "r.tmOn", false))
            {
                visible.Add("r.tm");
            }
        }
        else
        {
            visible.UnionWith(new[] { "l.tmin", "l.tmax", "l.tmOn" });
            if (Flag(values, "l.tmOn", false))
            {
                visible.Add("l.tm");
            }
        }
        visible.UnionWith(MountKeys(values));
        // The auto switch, the desk keys and the load source are shown only with a mount. The lift
        // field is shown only when auto is off, and the q.* keys only for the "decl" source.
        if (HasMount(values))
        {
            visible.Add("mv.auto");
            if (!AutoLift(values))
            {
                visible.Add("mv.lift");
            }
            visible.UnionWith(new[]
            {
                "dk.use", "dk.src", "dk.W", "dk.D", "dk.x", "dk.z",
                "dk.ex", "dk.ez", "dk.er", "q.src",
            });
            if (LoadSource(values) == "decl")
            {
                visible.UnionWith(new[] { "q.x", "q.z", "q.e" });
            }
        }
        // The space, obstacle and light keys are shown whatever their use switch says, while
        // RefKeys activates them only when RefOn is true.
        visible.UnionWith(new[]
        {
            "sp.use", "sp.src", "sp.W", "sp.H", "sp.D", "sp.x", "sp.z",
            "sp.eW", "sp.eH", "sp.eD", "sp.ex", "sp.ez", "sp.er",
        });
        visible.UnionWith(new[]
        {
            "ob.use", "ob.src", "ob.x", "ob.y", "ob.z",
            "ob.w", "ob.h", "ob.d", "ob.ex", "ob.ey", "ob.ez",
        });
        visible.UnionWith(new[]
        {
            "lt.use", "lt.src", "lt.x", "lt.y", "lt.z",
            "lt.w", "lt.h", "lt.d", "lt.e",
        });
        // R0z 记录依据（只读基底：只随记录动态刷新，
        // 不进编辑摘要、不进头摘要）
        visible.UnionWith(PhotoPlaqueTemplateDefinition.RecordTextKeys);
        // Adds one material key per material kind, e.g. kind k gives "k.mat".
        visible.UnionWith(PhotoPlaqueTemplateDefinition.MaterialKinds
            .Select(static k => $"{k}.mat"));
        return visible;
    }

    // 参数作用面（R0w·UI 审阅：变更摘要按证据/来源落到违规字段）：
    // 照镜名（字段 客户端直传）→ {面,证据}；输出朝向=出图胶囊
    public static (string Place, string Evidence) PlaceOf(string key)
    {
        // An explicit FieldPlace entry takes precedence over all rules below.
        if (PhotoPlaqueTemplateDefinition.FieldPlace(key) is { } def)
        {
            return def;
        }
        // The key is reduced by BaseOf before the prefix and name checks.
        key = PhotoPlaqueTemplateDefinition.BaseOf(key);
        // The evidence-kind prefix test runs before the switch, so a key that matches both gets
        // ("mnt", kind).
        foreach (var kind in PhotoPlaqueTemplateDefinition.EvidenceKinds)
        {
            if (key.StartsWith($"{kind}.", StringComparison.Ordinal))
            {
                return ("mnt", kind);
            }
        }
        // Any key not listed falls back to ("img", "size").
        return key switch
        {
            "im.res" or "im.fld" or "im.cropRes" or "im.adopt" or "im.keep"
                 => ("img", "src"),
            "im.fit" or "im.rot" or "im.bg" or "im.mh"
                or "im.mv" => ("img", "crop"),
            "im.inv" or "mode" => ("map", "tone"),
            "r.tmOn" => ("map", "relief"),
            "l.tmOn" => ("map", "litho"),
            "mt" => ("mnt", "base"),
            "mv.auto" => ("mnt", "proc"),
            "dk.use" or "dk.src" => ("mnt", "desk"),
            "sp.use" or "sp.src" => ("mnt", "space"),
            "ob.use" or "ob.src" => ("mnt", "obs"),
            "lt.use" or "lt.src" => ("mnt", "light"),
            "q.src" => ("mnt", "load"),
            "out.pose" => ("mnt", "out"),
            _ => ("img", "size"),
        };
    }

    // 请求变更先行（R0z）：确认前结果（重多成功）必须可转话且
    // 可丢弃——值表 = 已保存值表 ⊕ 建议；铁律不动已保存
    public static Dictionary<string, TemplateParameterValue> Apply(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        // Both tables are required.
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        // The copy uses ordinal keys, and the input table is never modified. With values {a=1,
        // b=2} and changes {b=3, c=4}, the result is {a=1, b=3, c=4}.
        var result = new Dictionary<string, TemplateParameterValue>(
            values, StringComparer.Ordinal);
        foreach (var (key, value) in changes)
        {
            result[key] = value;
        }
        return result;
    }

    // 规范值表（确定性文本；键序 Ordinal；与编辑器实现无关）
    public static string Canonical(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The values table is required.
        ArgumentNullException.ThrowIfNull(values);
        var text = new StringBuilder();
        // Ordinal key order makes the text independent of insertion order.
        foreach (var (key, value) in
            values.OrderBy(static p => p.Key, StringComparer.Ordinal))
        {
            // id.log and res.lost are left out, so changing them does not change this text or the
            // MigrationToken built from it.
            if (key is "id.log" or "res.lost")
            {
                continue;
            }
            text.Append(key).Append('=');
            // Numbers use the "R" format with invariant culture, booleans print as 1 or 0, and
            // unrecognised value types print "?".
            text.Append(value switch
            {
                TemplateNumberValue n =>
                    n.Value.ToString("R", CultureInfo.InvariantCulture),
                TemplateIntegerValue i =>
                    i.Value.ToString(CultureInfo.InvariantCulture),
                TemplateEnumValue e => e.Value,
                TemplateBooleanValue b => b.Value ? "1" : "0",
                TemplateTextValue t => t.Value,
                _ => "?",
            });
            // Every pair, including the last, ends with the unit separator character.
            text.Append('\u001F');
        }
        return text.ToString();
    }

    // 整轮输入键（R0x）：规范值表覆盖不了的另一半——用户输入 =
    // 值表 + 引用过的环境层，显式模式命令（巡检）只信这一把键
    public static string InputKey(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The values table is required.
        ArgumentNullException.ThrowIfNull(values);
        // The initial capacity is 16 characters per entry.
        var text = new StringBuilder(values.Count * 16);
        foreach (var (key, value) in
            values.OrderBy(static p => p.Key, StringComparer.Ordinal))
        {
            text.Append(key).Append('=');
            switch (value)
            {
                // Each value carries a type letter, so number 1 gives "n1" and integer 1 gives
                // "i1", which keeps values of different types apart.
                case TemplateNumberValue n:
                    text.Append('n').Append(n.Value.ToString(
                        "R", CultureInfo.InvariantCulture));
                    break;
                case TemplateIntegerValue i:
                    text.Append('i').Append(
                        i.Value.ToString(CultureInfo.InvariantCulture));
                    break;
                case TemplateEnumValue e:
                    text.Append('e').Append(e.Value);
                    break;
                case TemplateBooleanValue b:
                    text.Append(b.Value ? "b1" : "b0");
                    break;
                // For example, text "ab" is written as "t2:ab".
                case TemplateTextValue t:
                    // 长度前缀：编码无歧义（R0w·序列化可绕：
                    // ASCII 字段分隔会让不同值碰撞）
                    text.Append('t').Append(t.Value.Length)
                        .Append(':').Append(t.Value);
                    break;
                default:
                    // An unrecognised type writes '?' and its runtime type name; a null value
                    // writes only '?', because appending a null string adds nothing.
                    text.Append('?').Append(value?.GetType().Name);
                    break;
            }
            text.Append('\u001F');
        }
        return text.ToString();
    }

    // 宿主几何身份判定（R0w）：当前规则下位置 = 保存的 = 渲染的 =
    // 记录的 = 输出的
    // （路由证据不参与——纯函数内部重检无数据）。
    // R0z 范式：值表事实自动（结构有效且齐全/渲染重算成功且相同
    // 才正常）；仓储不可证 = 强迁移 + 确认令牌（切规则先重算与
    // 载入同请求）
    public static PhotoPlaqueIdentityState IdentityDecide(
        int rule,
        bool structureValid,
        IReadOnlyDictionary<string, string> saved,
        Func<int, IReadOnlyDictionary<string, string>?> rebuild)
    {
        // Both the saved map and the rebuild callback are required.
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(rebuild);
        // For an unknown rule the state is "unknown". The reason is "missing" when rule ≤ 0 and
        // "unknownRule" otherwise. The last slot gets a rebuild under the current rule only when
        // the structure is valid.
        if (!PhotoPlaqueGeometryRules.IsKnown(rule))
        {
            return new PhotoPlaqueIdentityState(
                "unknown", rule,
                rule <= 0 ? "id.why.missing" : "id.why.unknownRule",
                !structureValid, saved, null,
                structureValid
                    ? rebuild(PhotoPlaqueGeometryRules.Current)
                    : null);
        }
        // With an invalid structure, rebuild is never called.
        if (!structureValid)
        {
            return new PhotoPlaqueIdentityState(
                "invalid", rule, "id.why.invalid", StructureInvalid: true,
                saved, null, null);
        }
        // An empty saved map, or any saved value that is not a 64-character hex fingerprint, gives
        // "unknown" with only a current-rule rebuild.
        if (saved.Count == 0 || saved.Values.Any(
                static s => !IsFingerprint(s)))
        {
            return new PhotoPlaqueIdentityState(
                "unknown", rule, "id.why.savedMissing", StructureInvalid: false,
                saved, null, rebuild(PhotoPlaqueGeometryRules.Current));
        }
        // The table is rebuilt under the saved rule. When that rule is current, the result is
        // reused as the certified map and rebuild is not called again.
        var rebuilt = rebuild(rule);
        var certified = rule == PhotoPlaqueGeometryRules.Current
            ? rebuilt : rebuild(PhotoPlaqueGeometryRules.Current);
        // 不同 = 可证改变 = 强迁移（不是待定）；只有"读得出当前
        // 规则下的指纹"才可证（读不出当前规则下的指纹 = 不可证）
        if (rebuilt is null
            || saved.Any(p =>
                rebuilt.GetValueOrDefault(p.Key) != p.Value)
            || rebuilt.Keys.Any(k => !saved.ContainsKey(k)))
        {
            return new PhotoPlaqueIdentityState(
                "unknown", rule, "id.why.mismatch", StructureInvalid: false,
                saved, rebuilt, certified);
        }
        // An exact match under an older rule gives "pending"; under the current rule it gives
        // "normal" with an empty reason.
        return rule != PhotoPlaqueGeometryRules.Current
            ? new PhotoPlaqueIdentityState(
                "pending", rule, "id.why.pending", StructureInvalid: false,
                saved, rebuilt, certified)
            : new PhotoPlaqueIdentityState(
                "normal", rule, "", StructureInvalid: false,
                saved, rebuilt, certified);
    }

    // 64 位十六进制（渲染指纹格式门槛）
    public static bool IsFingerprint(string? value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    // 记录载入身份辨认（R0w·接版本化身份 R0z）：版本号可展示专用；
    // I = 实例身份；Revision = max(本证据记录, 朝向) — 后验
    // 修订（换证据重算 Result/Run/Print，版本不回退）；
    // 元文件随身附带当代规则（签名值表为准）。
    // 头现场身份推动：值表实质或记录集相对已保存实质意义上变了
    // 才进新身份（权威性仅读时，不写 Grid 2，R0z）
    public static PhotoPlaqueVersionPlan VersionPlan(
        int instance,
        bool parametersChanged,
        bool migrationConfirmed,
        IReadOnlyDictionary<string, (int? Revision, bool Reoriented)>
            members)
    {
        // The members map is required.
        ArgumentNullException.ThrowIfNull(members);
        var result = new Dictionary<string, (int, int, bool)>(
            StringComparer.Ordinal);
        // With a saved revision, the first value is that revision. The second is revision + 1 when
        // the member was reoriented or migration is confirmed, and the flag is true only for
        // migration without reorientation: r = 3, not reoriented, confirmed gives (3, 4, true).
        // With no saved revision, the entry is (1, 1, false).
        foreach (var (key, (saved, reoriented)) in members)
        {
            result[key] = saved is { } r
                ? (r, reoriented || migrationConfirmed
                    ? r + 1 : r,
                   migrationConfirmed && !reoriented)
                : (1, 1, false);
        }
        // The instance number moves up by one when parameters changed or migration is confirmed,
        // e.g. 5 becomes 6; otherwise it stays the same.
        return new PhotoPlaqueVersionPlan(
            instance,
            parametersChanged || migrationConfirmed
                ? instance + 1 : instance,
            result);
    }

    // 强迁移确认令牌（R0w·确认对象绑定）
    public static string MigrationToken(
        IReadOnlyDictionary<string, TemplateParameterValue>? draft,
        IReadOnlyDictionary<string, string> saved,
        int rule,
        int instance)
        => Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(
                (draft is null ? "confirm" : "edit|" + Canonical(draft))
                + "|" + string.Join(",", saved
                    .OrderBy(static p => p.Key, StringComparer.Ordinal)
                    .Select(
                        static p => p.Key + ":" + p.Value))
                + "|" + rule.ToString(CultureInfo.InvariantCulture)
                + "|" + instance.ToString(
                    CultureInfo.InvariantCulture))))[..32];
}
