/*
 * Describes a parametric template with three styles (S01, S02, S03) that share one set of
 * parameter keys: its constants, choice lists, a numeric field table, presets and record-condition
 * tables. The Fields table drives both the descriptor list built into Definition and the lookup
 * helpers for label, unit, range, step and grouping. Each optional number field also gets a
 * boolean companion whose id is the field id plus SetSuffix. CreatePreset copies every descriptor
 * default from Definition and then overrides the style and a few values. EvidenceRole and
 * RecordKeys sort ids using RecordConditions. Static members initialise in textual order, so
 * Definition must stay below Fields, OptionalKeys and RecordHiddenSuffixes.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// 轻载垫块与找平楔的内置参数化模板（同族 F20）。
///
/// 三款共用一套参数：平垫（S01）、斜楔（S02）、带防滑槽（S03）。
/// 这里放模板定义的公共常量、字段表、代表款与记录条件。
/// </summary>
public static class ShimWedgeTemplateDefinition
{
    public const int LayoutPolicyVersion = 1;
    public const int GeometryVersion = 1;
    public const int EvidenceFormat = 1;
    /// <summary>
    /// TemplateId and GeneratorId are passed into the Definition constructor below.
    /// </summary>
    public const string TemplateId = "home-hardware.shim-wedge";
    public const string GeneratorId = "builtin.shim-wedge";
    /// <summary>
    /// Members returns this as the only role for every style.
    /// </summary>
    public const string BodyRole = "body";
    /// <summary>选填字段的「是否已输入」复选标识：字段编号加这个后缀。</summary>
    public const string SetSuffix = ".set";

    /// <summary>默认最大外包尺寸。</summary>
    public const double DefaultEnvelopeMaximum = 90d;

    /// <summary>长度容差 ε_len（mm）。</summary>
    public const double LengthTolerance = 0.0005d;
    /// <summary>接触容差 ε_contact（mm）。</summary>
    public const double ContactTolerance = 0.005d;
    /// <summary>数值容差 ε_num。</summary>
    public const double NumericEpsilon = 0.0000001d;

    /// <summary>平行容差 ε_parallel。</summary>
    public const double ParallelEpsilon = 0.000000001d;

    /// <summary>面积容差。</summary>
    public const double AreaTolerance = 0.01d;

    /// <summary>校核下限 T_th。</summary>
    public const double ThinMinimum = 0.6d;
    /// <summary>倒角侧向下限 T_e。</summary>
    public const double EdgeSideMinimum = 0.4d;
    /// <summary>倒角厚度下限 T_et。</summary>
    public const double EdgeTopMinimum = 1d;
    /// <summary>返回面厚度下限 T_f。</summary>
    public const double ResidualMinimum = 0.6d;
    /// <summary>槽间齿下限 T_r。</summary>
    public const double RibMinimum = 0.8d;
    /// <summary>扣除倒角后槽宽下限。</summary>
    public const double GrooveWidthMinimum = 0.6d;

    /// <summary>路径容差。</summary>
    public const double PathEpsilon = 0.01d;

    /// <summary>路径起点（mm）；也是接触面尺寸与位置的默认值。</summary>
    public const double PathStart = 20d;

    /// <summary>最小滑移斜率。</summary>
    public const double SlideMinimum = 0.1d;


    /// <summary>圆形截面外接多边形的边数。</summary>
    public const int CircleSegments = 96;

    /// <summary>脚底示意实体的厚度（mm）。</summary>
    public const double FootShowThickness = 6d;

    /// <summary>示例倾角（度），由最小滑移斜率换算。</summary>
    public static readonly double DemoBeta = Math.Atan(SlideMinimum) * 180d / Math.PI;

    /// <summary>记录文本字段的最大长度。</summary>
    public const int EvidenceTextMaximum = 500;
    /// <summary>快照类字段的最大长度。</summary>
    public const int EvidenceSnapshotMaximum = 4000;
    public const int IdentityLogMaximum = 8;

    /// <summary>
    /// The order of each list becomes the order of choices for its enum descriptor in Parameters,
    /// because Choice receives a spread copy of the list.
    /// </summary>
    public static IReadOnlyList<string> Styles { get; } = ["S01", "S02", "S03"];
    public static IReadOnlyList<string> Bases { get; } = ["dir", "tgt"];
    public static IReadOnlyList<string> GrooveBases { get; } = ["flat", "wedge"];
    public static IReadOnlyList<string> EdgeSides { get; } = ["all", "sides"];
    /// <summary>
    /// Sources holds "unrec", which SelectableSources leaves out; FillMissingSources is the code
    /// here that writes "unrec".
    /// </summary>
    public static IReadOnlyList<string> Sources { get; } = ["demo", "user", "meas", "unrec"];
    public static IReadOnlyList<string> SelectableSources { get; } = ["demo", "user", "meas"];
    public static IReadOnlyList<string> FootShapes { get; } = ["rect", "circle", "other"];
    public static IReadOnlyList<string> GroundTypes { get; } = ["flat", "unk", "soft"];
    public static IReadOnlyList<string> OutputPoses { get; } = ["base", "diag", "side"];
    public static IReadOnlyList<string> EvidenceStates { get; } = ["none", "rec"];
    public static IReadOnlyList<string> EvidenceMaterials { get; } = ["PLA", "PETG", "ASA", "other"];

    /// <summary>
    /// Backed by OptionalSet, so only Fields entries whose OptionalNotSet is non-null count, eight
    /// in all (f.a through f.A).
    /// </summary>
    public static bool IsOptional(string key) => OptionalSet.Contains(key);
    public static string SetId(string key) => key + SetSuffix;
    /// <summary>
    /// Example: "f.a.set" loses the suffix to give "f.a", which is optional, so the result is true.
    /// "k.L.set" gives "k.L", which is not optional, so the result is false, and BaseOf then
    /// returns "k.L.set" unchanged.
    /// </summary>
    public static bool IsSetId(string id) =>
        id.EndsWith(SetSuffix, StringComparison.Ordinal) && OptionalSet.Contains(id[..^SetSuffix.Length]);
    /// <summary>取选填字段的本体编号；不是选填字段时就是自身。</summary>
    public static string BaseOf(string id) =>
        IsSetId(id) ? id[..^SetSuffix.Length] : id;
    /// <summary>
    /// S02 is always a wedge, S03 only when its groove base is "wedge", and S01 never is.
    /// </summary>
    public static bool IsWedge(string style, string grooveBase) =>
        style == "S02" || (style == "S03" && grooveBase == "wedge");

    public static IReadOnlyList<string> Members(string style) => [BodyRole];

    /// <summary>
    /// The name depends only on IsWedge; the role argument does not change the result.
    /// </summary>
    public static string RoleName(string role, string style, string grooveBase) =>
        IsWedge(style, grooveBase) ? "楔块本体" : "垫块本体";

    /// <summary>
    /// Any unknown style falls to the S01 name, in the same way PoseKey falls to base-down and
    /// StyleUsage falls to "flat".
    /// </summary>
    public static string StyleName(string style) => style switch
    {
        "S02" => "斜楔",
        "S03" => "带防滑槽",
        _ => "平垫",
    };
    /// <summary>款式登记的预览用途。</summary>
    public static string StyleUsage(string style) => style switch
    {
        "S02" => "wedge",
        "S03" => "groove",
        _ => "flat",
    };
    /// <summary>打印姿态字段对应的姿态键。</summary>
    public static string PoseKey(string pose) => pose switch
    {
        "diag" => "base-down-diag",
        "side" => "side-down",
        _ => "base-down",
    };
    /// <summary>
    /// Lists the three PoseKey results in the same order as OutputPoses.
    /// </summary>
    public static IReadOnlyList<string> AllPoses { get; } = ["base-down", "base-down-diag", "side-down"];

    /// <summary>姿态字段对应的整体旋转。</summary>
    public static CadRigidPose PoseFrame(string pose) => pose switch
    {
        "diag" => new CadRigidPose(CadVector3.Zero, new CadVector3(Math.Sqrt(0.5d), Math.Sqrt(0.5d), 0d),
            new CadVector3(-Math.Sqrt(0.5d), Math.Sqrt(0.5d), 0d), new CadVector3(0d, 0d, 1d)),
        "side" => new CadRigidPose(CadVector3.Zero, new CadVector3(1d, 0d, 0d), new CadVector3(0d, 0d, 1d), new CadVector3(0d, -1d, 0d)),
        _ => CadRigidPose.Identity,
    };

    /// <summary>姿态字段对应的原始竖直向下方向；侧放时为 0,-1,0，其余为 0,0,-1。</summary>
    public static CadVector3 PoseDown(string pose) =>
        pose == "side" ? new CadVector3(0d, -1d, 0d) : new CadVector3(0d, 0d, -1d);

    /// <summary>代表款（F20-A/B/C）。</summary>
    public static IReadOnlyList<string> PresetIds { get; } = ["F20-A", "F20-B", "F20-C"];
    /// <summary>同族的短名。</summary>
    public static IReadOnlyList<string> FamilyAliases { get; } =
        ["轻载垫块与找平楔", "垫块", "垫片", "找平楔", "斜楔", "楔块", "找平垫", "防滑垫块", "找平", "楔子", "shim", "wedge"];
    /// <summary>
    /// Unknown ids fall to the F20-A name and style here, while CreatePreset rejects them instead.
    /// </summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "F20-B" => "F20-B 斜楔",
        "F20-C" => "F20-C 带槽平垫",
        _ => "F20-A 平垫",
    };
    public static string PresetStyle(string presetId) => presetId switch
    {
        "F20-B" => "S02",
        "F20-C" => "S03",
        _ => "S01",
    };
    /// <summary>代表款登记的预览用途。</summary>
    public static string PresetUsage(string presetId) => StyleUsage(PresetStyle(presetId));
    /// <summary>某代表款对应的短名。</summary>
    public static IReadOnlyList<string> PresetAliases(string presetId) => presetId switch
    {
        "F20-B" => ["斜楔", "找平楔", "楔块", "wedge"],
        "F20-C" => ["带槽", "防滑槽", "防滑垫块", "垫块"],
        _ => ["平垫", "垫块", "垫片", "找平垫", "shim"],
    };

    /// <summary>字段的步进；未知字段为 1。</summary>
    public static double FieldStep(string key)
    {
        // Fields holds value tuples, so a miss returns the default tuple whose Id is null;
        // checking Id, not the tuple, is how "not found" is detected.
        var f = Fields.FirstOrDefault(x => x.Id == key);
        return f.Id is null ? 1d : f.Place.Step;
    }

    /// <summary>
    /// Yields descriptors in a fixed order: the twelve choice and flag parameters, then each number
    /// field followed by its "（已输入）" flag when optional, then the print-record, use-record and
    /// identity-log text fields.
    /// </summary>
    static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Choice("style", "款式", "S01", [.. Styles]);
        yield return Choice("k.by", "设计依据", "dir", [.. Bases]);
        yield return Choice("g.base", "带槽款的基础形状", "flat", [.. GrooveBases]);
        yield return Flag("g.on", "启用槽", true);
        yield return Choice("e.side", "倒角作用边", "all", [.. EdgeSides]);
        yield return Flag("f.use", "采用支承参考参与检查", true);
        yield return Choice("f.src", "支承数据来源", "demo", [.. Sources]);
        yield return Choice("f.shape", "脚底形状", "rect", [.. FootShapes]);
        yield return Flag("gd.use", "采用局部地面条件", true);
        yield return Choice("gd.type", "局部地面", "flat", [.. GroundTypes]);
        yield return Flag("ob.use", "采用已知障碍", false);
        yield return Choice("o.pose", "输出（打印）姿态", "base", [.. OutputPoses]);
        foreach (var f in Fields)
        {
            // Number descriptors take default, unit, min, max and step straight from the Fields
            // row.
            yield return new TemplateParameterDescriptor(f.Id, TemplateParameterKind.Number, f.Label, f.Label,
                new TemplateNumberValue(f.Default), f.Unit, f.Min, f.Max, f.Place.Step, 4);
            // OptionalNotSet is null for required fields; otherwise its bool becomes the flag's
            // default. f.a starts as entered (true) and f.A as not entered (false).
            if (f.OptionalNotSet is { } set)
                yield return Flag(SetId(f.Id), f.Label + "（已输入）", set);
        }

        yield return Choice("pr.st", "实际打印记录", "none", [.. EvidenceStates]);
        yield return Choice("pr.mat", "打印材料", "PETG", [.. EvidenceMaterials]);
        yield return Text("pr.dev", "打印设备", EvidenceTextMaximum);
        yield return Text("pr.proc", "打印工艺", EvidenceTextMaximum);
        yield return Text("pr.obs", "打印观察", EvidenceTextMaximum);
        // Adds pr.fmt, pr.cond, pr.sig, pr.lk and pr.prev, matching the tail of PrintRecordKeys;
        // the ev loop further down does the same for UseRecordKeys.
        foreach (var s in RecordHiddenSuffixes)
            yield return Text("pr." + s, HiddenLabel("实际打印记录", s), HiddenLimit(s));
        yield return Choice("ev.st", "实物用途记录", "none", [.. EvidenceStates]);
        yield return Choice("ev.mat", "用途件材料", "PETG", [.. EvidenceMaterials]);
        yield return Text("ev.dev", "用途件打印设备", EvidenceTextMaximum);
        yield return Text("ev.proc", "用途件打印工艺", EvidenceTextMaximum);
        yield return Text("ev.obj", "被支承物", EvidenceTextMaximum);
        yield return Text("ev.load", "使用方式", EvidenceTextMaximum);
        yield return Text("ev.test", "测试条件", EvidenceTextMaximum);
        yield return Text("ev.when", "测试时间", EvidenceTextMaximum);
        yield return Text("ev.slip", "滑移观察", EvidenceTextMaximum);
        yield return Text("ev.dent", "压痕观察", EvidenceTextMaximum);
        yield return Text("ev.def", "变形观察", EvidenceTextMaximum);
        yield return Text("ev.obs", "其它观察", EvidenceTextMaximum);
        yield return Text("ev.lim", "限制", EvidenceTextMaximum);
        foreach (var s in RecordHiddenSuffixes)
            yield return Text("ev." + s, HiddenLabel("实物用途记录", s), HiddenLimit(s));
        yield return Text("id.log", "生成身份迁移记录", EvidenceSnapshotMaximum);
    }

    /// <summary>
    /// The switch expression binds tighter than +, so the record name is prefixed to the suffix
    /// label. For example, "fmt" gives "实际打印记录快照格式", and "prev" or any other suffix falls to the
    /// last label.
    /// </summary>
    static string HiddenLabel(string record, string suffix) => record + suffix switch
    {
        "fmt" => "快照格式",
        "cond" => "链接时的条件快照",
        "sig" => "条件快照散列",
        "lk" => "链接信息",
        _ => "上一次链接的状态与原因",
    };
    /// <summary>
    /// "cond" and "prev" fall to EvidenceSnapshotMaximum (4000); the other three suffixes have
    /// their own smaller limits.
    /// </summary>
    static int HiddenLimit(string suffix) => suffix switch
    {
        "fmt" => 8,
        "sig" => 64,
        "lk" => 400,
        _ => EvidenceSnapshotMaximum,
    };

    /// <summary>
    /// Identical to the F20-A preset, which changes nothing beyond setting style to S01.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() => CreatePreset("F20-A");

    /// <summary>按代表款生成参数值。所有款式用同一参数键；只切换款式与各款示例值。</summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // The check comes before any dictionary work, so an unknown id produces no partial result.
        if (!PresetIds.Contains(presetId))
            throw new ArgumentException("未登记的 F20 代表款。", nameof(presetId));
        // Starting from Definition.Parameters means every key is present, including the ".set"
        // flags and record text fields, and keys compare ordinally.
        var values = Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);
        values["style"] = new TemplateEnumValue(PresetStyle(presetId));
        // F20-A matches no case and keeps every default. The other presets leave the ".set" flags
        // at their defaults, so f.x, f.H and f.beta count as entered.
        switch (presetId)
        {
            case "F20-B":
                values["k.L"] = new TemplateNumberValue(60d);
                values["k.h0"] = new TemplateNumberValue(2d);
                values["k.h1"] = new TemplateNumberValue(8d);
                values["f.x"] = new TemplateNumberValue(30d);
                values["f.H"] = new TemplateNumberValue(5d);
                // DemoBeta is atan(0.1) in degrees, about 0.0997 rad × 180/π ≈ 5.71°.
                values["f.beta"] = new TemplateNumberValue(DemoBeta);
                break;
            case "F20-C":
                values["k.h"] = new TemplateNumberValue(4d);
                values["g.base"] = new TemplateEnumValue("flat");
                values["g.on"] = new TemplateBooleanValue(true);
                values["f.H"] = new TemplateNumberValue(4d);
                break;
        }
        return values;
    }

    /// <summary>设置选填字段的值与「已输入」标识。</summary>
    public static void SetOptional(IDictionary<string, TemplateParameterValue> values, string key, double? value)
    {
        // A non-optional key throws before anything is written, so the dictionary is left
        // unchanged.
        ArgumentNullException.ThrowIfNull(values);
        if (!IsOptional(key)) throw new ArgumentException("不是选填字段。", nameof(key));
        // With null, the existing number is kept and only the flag becomes false. For example,
        // SetOptional(v, "f.x", null) leaves v["f.x"] as it was and sets v["f.x.set"] to false.
        if (value is { } v) values[key] = new TemplateNumberValue(v);
        values[SetId(key)] = new TemplateBooleanValue(value is not null);
    }

    /// <summary>缺支承数据来源（f.src）时补为 unrec；已有时不改动。</summary>
    public static bool FillMissingSources(IDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Returns true only when it added the key, so callers can tell whether the values changed.
        if (values.ContainsKey("f.src")) return false;
        values["f.src"] = new TemplateEnumValue("unrec");
        return true;
    }

    /// <summary>字段的中文名。</summary>
    public static string FieldLabel(string id)
    {
        // The base id is used, so "f.a.set" gets the plain "接触面长 a" label rather than the flag's
        // "（已输入）" label.
        var key = BaseOf(id);
        // Number fields win first, then any descriptor's LabelKey, and finally the id itself, so
        // an unknown id is returned unchanged.
        return Fields.FirstOrDefault(f => f.Id == key) is var raw && raw.Id is not null
            ? raw.Label
            : Definition.Parameters.FirstOrDefault(p => p.Id == key)?.LabelKey ?? key;
    }


    /// <summary>字段的单位。</summary>
    public static string FieldUnit(string key) => Fields.FirstOrDefault(x => x.Id == key) is var f && f.Id is not null ? f.Unit : "";

    /// <summary>字段的允许范围。</summary>
    public static (double Min, double Max) FieldRange(string key)
    {
        // Unlike FieldLabel and FieldPlace, this takes the id as given, so a ".set" id or an
        // unknown id gets (NaN, NaN).
        var f = Fields.FirstOrDefault(x => x.Id == key);
        return f.Id is null ? (double.NaN, double.NaN) : (f.Min, f.Max);
    }

    /// <summary>字段的分组与摘要顺序。</summary>
    public static (string Group, string Extra)? FieldPlace(string key) => Fields.FirstOrDefault(x => x.Id == BaseOf(key)) is var f && f.Id is not null ? (f.Place.Group, f.Place.Extra) : null;

    /// <summary>数字字段定义（编号/中文名/单位/默认/最小/最大/选填/步进、分组、摘要顺序）。</summary>
    static readonly (string Id, string Label, string Unit, double Default, double Min, double Max, bool? OptionalNotSet, (double Step, string Group, string Extra) Place)[] Fields =
    [
        ("k.L", "长度 L（水平投影）", "mm", 40d, 5d, 600d, null, (1, "shape", "main")),
        ("k.W", "宽度 W", "mm", 30d, 5d, 600d, null, (1, "shape", "main")),
        ("k.h", "平垫厚度 h", "mm", 3d, 0.2d, 200d, null, (0.1d, "shape", "main")),
        ("k.h0", "薄端高度 h0", "mm", 2d, 0.2d, 200d, null, (0.1d, "shape", "main")),
        ("k.h1", "厚端高度 h1", "mm", 8d, 0.2d, 300d, null, (0.1d, "shape", "main")),
        ("e.c", "边缘倒角 c", "mm", 0d, 0d, 30d, null, (0.1d, "shape", "detail")),
        ("f.a", "接触面长 a", "mm", 20d, 0.5d, 600d, true, (0.1d, "support", "foot")),
        ("f.b", "接触面宽 b", "mm", 20d, 0.5d, 600d, true, (0.1d, "support", "foot")),
        ("f.d", "接触面直径", "mm", 20d, 0.5d, 600d, true, (0.1d, "support", "foot")),
        ("f.x", "位置 x*", "mm", 20d, -600d, 1200d, true, (0.1d, "support", "foot")),
        ("f.y", "位置 y*", "mm", 0d, -600d, 600d, true, (0.1d, "support", "pos")),
        ("f.H", "目标高度 H*", "mm", 3d, 0.1d, 300d, true, (0.1d, "support", "foot")),
        ("f.beta", "倾角 β（沿 X）", "°", 0d, -30d, 30d, true, (0.1d, "support", "foot")),
        ("f.A", "目标面积 A_req", "mm²", 1d, 1d, 360000d, false, (1, "support", "pos")),
        ("ins.u", "抬起净空 u", "mm", 0d, 0d, 100d, null, (0.1d, "support", "path")),
        ("ob.x0", "障碍起点 X", "mm", 70d, -600d, 1200d, null, (1, "support", "path")),
        ("ob.x1", "障碍终点 X", "mm", 72d, -600d, 1200d, null, (1, "support", "path")),
        ("ob.h", "障碍高度", "mm", 1.5d, 0.1d, 200d, null, (0.1d, "support", "path")),
        ("g.w", "槽宽 w", "mm", 2d, 0.2d, 50d, null, (0.1d, "groove", "groove")),
        ("g.p", "槽中心距 p", "mm", 6d, 0.4d, 100d, null, (0.1d, "groove", "groove")),
        ("g.g", "槽深 g（竖直）", "mm", 0.6d, 0.05d, 50d, null, (0.05d, "groove", "groove")),
        ("g.e", "两端保留 e", "mm", 4d, 0d, 100d, null, (1, "groove", "groove")),
        ("g.b", "两侧保留 b", "mm", 3d, 0d, 100d, null, (1, "groove", "groove")),
    ];

    /// <summary>数字参数编号。</summary>
    public static IReadOnlyList<string> NumberKeys { get; } = [.. Fields.Select(f => f.Id)];

    /// <summary>选填字段编号（带「已输入」复选）。</summary>
    public static IReadOnlyList<string> OptionalKeys { get; } = [.. Fields.Where(f => f.OptionalNotSet is not null).Select(f => f.Id)];

    /// <summary>
    /// Built from OptionalKeys, so it must be declared after it; IsOptional, IsSetId and BaseOf all
    /// read it.
    /// </summary>
    static readonly HashSet<string> OptionalSet = new(OptionalKeys, StringComparer.Ordinal);


    /// <summary>人工记录字段编号（打印条件 pr.*、用途件使用条件 ev.*）。</summary>
    public static IReadOnlyList<string> PrintRecordKeys { get; } = ["pr.st", "pr.mat", "pr.dev", "pr.proc", "pr.obs", "pr.fmt", "pr.cond", "pr.sig", "pr.lk", "pr.prev"];
    /// <summary>
    /// Lists the ev.* parameters in the order Parameters yields them, ending with the five hidden
    /// suffixes.
    /// </summary>
    public static IReadOnlyList<string> UseRecordKeys { get; } = ["ev.st", "ev.mat", "ev.dev", "ev.proc", "ev.obj", "ev.load", "ev.test", "ev.when", "ev.slip", "ev.dent", "ev.def", "ev.obs", "ev.lim", "ev.fmt", "ev.cond", "ev.sig", "ev.lk", "ev.prev"];
    /// <summary>文本记录字段。</summary>
    public static IReadOnlyList<string> RecordTextKeys { get; } = ["pr.dev", "pr.proc", "pr.obs", "ev.dev", "ev.proc", "ev.obj", "ev.load", "ev.test", "ev.when", "ev.slip", "ev.dent", "ev.def", "ev.obs", "ev.lim"];
    /// <summary>记录内容类字段。</summary>
    public static IReadOnlyList<string> RecordContentKeys { get; } = ["pr.obs", "ev.test", "ev.when", "ev.slip", "ev.dent", "ev.def", "ev.obs", "ev.lim"];
    /// <summary>
    /// Shared by Parameters, which creates the hidden pr/ev text fields, and by EvidenceRole, which
    /// marks them as Record.
    /// </summary>
    public static IReadOnlyList<string> RecordHiddenSuffixes { get; } = ["fmt", "cond", "sig", "lk", "prev"];

    /// <summary>
    /// The twelve non-number, non-record parameters in the order Parameters yields them; four of
    /// them (g.on, f.use, gd.use, ob.use) are boolean flags, not enums.
    /// </summary>
    public static IReadOnlyList<string> ChoiceKeys { get; } = ["style", "k.by", "g.base", "g.on", "e.side", "f.use", "f.src", "f.shape", "gd.use", "gd.type", "ob.use", "o.pose"];
    public static IReadOnlyList<string> GrooveKeys { get; } = ["g.w", "g.p", "g.g", "g.e", "g.b"];

    /// <summary>
    /// Calls Parameters() during static initialisation, so Fields, Styles and the other lists above
    /// must already be set. Moving this above them would read null and fail type initialisation.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin", TemplateId, 1, GeneratorId, 1, 1, "轻载垫块与找平楔",
        "平垫、斜楔、带防滑槽三款同一参数体系；补偿高度、坡长与真实槽结构实际生效，按真实上表面核对与被支承物脚底的接触类型、接触面积与插入过程；实物防滑、承载与变形未验证",
        ["home-hardware", "lifestyle"], ["shim-wedge", "shim", "wedge"],
        TemplateResultKind.GeneratedMesh, TemplateLifecycleState.Stable, TemplateSourceKind.BuiltIn,
        [.. Parameters()], "Pp.Brush.Brand.Surface", "template.shim-wedge", "Proprietary");

    /// <summary>条件字段：编号 / 中文名 / 分组 / 是否属于生成身份 / 是否涉及安全。</summary>
    public static IReadOnlyList<(string Key, string Name, string Group, bool Print, bool Use)> RecordConditions { get; } = [
        ("geo", "本体几何（制造签名）", "几何身份", true, true),
        ("style", "款式", "款式与形状", true, true),
        ("x.base", "实际基础形状", "款式与形状", true, true),
        ("k.L", "长度 L（水平投影）", "款式与形状", true, true),
        ("k.W", "宽度 W", "款式与形状", true, true),
        ("x.h0", "实际薄端高度（平垫为厚度）", "高度与坡度", true, true),
        ("x.h1", "实际厚端高度（平垫为厚度）", "高度与坡度", true, true),
        ("e.c", "边缘倒角 c", "边缘", true, true),
        ("e.side", "倒角作用边", "边缘", true, true),
        ("g.on", "启用槽", "防滑槽", true, true),
        ("g.w", "槽宽 w", "防滑槽", true, true),
        ("g.p", "槽中心距 p", "防滑槽", true, true),
        ("g.g", "槽深 g", "防滑槽", true, true),
        ("g.e", "两端最小保留 e", "防滑槽", true, true),
        ("g.b", "两侧保留 b", "防滑槽", true, true),
        ("f.use", "采用支承参考", "支承参考", false, true),
        ("f.src", "支承数据来源", "支承参考", false, true),
        ("f.shape", "脚底形状", "支承参考", false, true),
        ("f.a", "接触面长 a", "支承参考", false, true),
        ("f.b", "接触面宽 b", "支承参考", false, true),
        ("f.d", "接触面直径", "支承参考", false, true),
        ("f.x", "参考位置 x*", "支承参考", false, true),
        ("f.y", "参考位置 y*", "支承参考", false, true),
        ("f.H", "目标高度 H*", "支承参考", false, true),
        ("f.beta", "底面倾角 β", "支承参考", false, true),
        ("f.A", "目标接触面积 A_req", "支承参考", false, true),
        ("gd.use", "采用局部地面", "地面", false, true),
        ("gd.type", "局部地面类型", "地面", false, true),
        ("ins.u", "安装抬起净空 u", "安装与障碍", false, true),
        ("ob.use", "采用已知障碍", "安装与障碍", false, true),
        ("ob.x0", "障碍起点 X", "安装与障碍", false, true),
        ("ob.x1", "障碍终点 X", "安装与障碍", false, true),
        ("ob.h", "障碍高度", "安装与障碍", false, true),
        ("pr.mat", "打印材料", "打印条件", true, false),
        ("o.pose", "输出（打印）姿态", "打印条件", true, true),
        ("pr.dev", "打印设备", "打印条件", true, false),
        ("pr.proc", "打印工艺（层高、壁数、填充等）", "打印条件", true, false),
        ("ev.mat", "用途件材料", "使用条件", false, true),
        ("ev.dev", "用途件打印设备", "使用条件", false, true),
        ("ev.proc", "用途件打印工艺", "使用条件", false, true),
        ("ev.obj", "被支承物", "使用条件", false, true),
        ("ev.load", "使用方式（轻载、静置、是否移动）", "使用条件", false, true),
    ];
    /// <summary>旧快照中可能缺失的字段（顺序固定）。</summary>
    public static IReadOnlyList<string> LegacyMissingKeys { get; } = ["e.side", "gd.use", "gd.type", "ob.use", "ob.x0", "ob.x1", "ob.h", "ev.proc"];
    /// <summary>
    /// Any kind other than "pr" selects by the Use flag. For "pr", the result runs geo, style,
    /// x.base and so on, ending with pr.mat, o.pose, pr.dev and pr.proc.
    /// </summary>
    public static IReadOnlyList<string> RecordKeys(string kind) =>
        kind == "pr"
            ? [.. RecordConditions.Where(c => c.Print).Select(c => c.Key)]
            : [.. RecordConditions.Where(c => c.Use).Select(c => c.Key)];
    /// <summary>
    /// Checks run in order and the first match wins, so pr.mat and pr.dev count as Condition even
    /// though they are record fields. "f.a.set" maps through BaseOf to "f.a" and so is Condition.
    /// </summary>
    public static ShimWedgeEvidenceRole EvidenceRole(string id)
    {
        var key = BaseOf(id);
        if (RecordConditions.Any(c => c.Key == key)) return ShimWedgeEvidenceRole.Condition;
        // pr.st, ev.st, id.log and the hidden pr/ev suffix fields are Record.
        if (key is "pr.st" or "ev.st" or "id.log" || RecordHiddenSuffixes.Any(s => key == "pr." + s || key == "ev." + s)) return ShimWedgeEvidenceRole.Record;
        // Content text such as pr.obs or ev.slip, and k.by, are Excluded. Anything left, such as
        // k.h or k.h0 (RecordConditions holds x.h0 and x.h1 instead), falls to Geometry, as does
        // any unknown id.
        if (key == "k.by" || RecordContentKeys.Contains(key)) return ShimWedgeEvidenceRole.Excluded;
        return ShimWedgeEvidenceRole.Geometry;
    }

    /// <summary>
    /// Label is passed twice and the choices array goes in as given; both Choice and Flag yield
    /// descriptors with no unit or range.
    /// </summary>
    static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices) =>
        new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), null, null, null, null, 1, choices);

    static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value), null, null, null, null, 1);

    /// <summary>
    /// Text fields default to an empty string, with max as the length limit.
    /// </summary>
    static TemplateParameterDescriptor Text(string id, string label, int max, string value = "") =>
        new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value), null, null, null, null, 1, null, max, false);
}
