/*
 * Describes the knob and pull template as static data: a table of number fields, fixed choice
 * lists, and lookups that map style, pose, preset and key ids to names, vectors and roles.
 * Parameters() turns the choice lists and the Fields table into the descriptor list held by
 * Definition. CreatePreset copies those descriptor defaults into a value dictionary, overrides
 * them for one preset and passes the result to KnobPullParameterResolver.SyncDerived. Each
 * optional number field travels with a "<id>.set" boolean, and SetId, IsSetId, BaseOf and
 * SetOptional keep that pair consistent. EvidenceRole sorts any key into condition, record,
 * excluded or geometry using EvidenceConditions and key prefixes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// Registered v1 definition for a furniture knob or pull. The template records the
/// intended furniture use; it does not certify suitability or bearing capacity.
/// </summary>
public static class KnobPullTemplateDefinition
{
    /// <summary>
    /// LayoutPolicyVersion and EvidenceFormat are passed into Definition below, so changing either
    /// changes the registered definition.
    /// </summary>
    public const int LayoutPolicyVersion = 1;
    public const int GeometryVersion = 1;
    public const int EvidenceFormat = 1;
    public const string TemplateId = "home-hardware.furniture-knob-pull";
    public const string GeneratorId = "builtin.furniture-knob-pull";
    public const string BodyRole = "body";
    /// <summary>
    /// SetId appends this suffix, and IsSetId and BaseOf strip it; a key ending in it counts as a
    /// set flag only if its base is in OptionalKeys.
    /// </summary>
    public const string SetSuffix = ".set";

    public const double DefaultEnvelopeMaximum = 90;
    public const double LengthTolerance = 0.0005;
    public const double ContactTolerance = 0.005;
    public const double OverlapMinimum = 0.3;

    public const double Fuse = 0.3;
    public const double WallMinimum = 1.6;
    public const double EndMinimum = 2;
    public const double EdgeMinimum = 2;
    public const double PathClose = 0.1;
    public const double TipNear = 0.5;
    public const double GripClose = 0.5;
    public const double BearingHint = 0.5;
    public const double NutSnug = 0.1;
    public const double RotationWarn = 12;
    public const double GripZone = 4;
    public const double EdgeAngle = 30;

    public const double PetalRho = 1.5;
    public const double OverhangMinimum = 5;
    public const double ToolClearance = 2;
    public const double PathEpsilon = 0.01;
    public const double PathLift = 30;

    public const int CircleSegments = 192;
    public const int PetalSegments = 360;
    public const int ArcSegments = 8;
    public const int CornerSegments = 16;

    /// <summary>
    /// These maxima become MaxLength on the Text descriptors: EvidenceTextMaximum for the six
    /// visible evidence texts, EvidenceSnapshotMaximum for ev.cond and ev.prev, and SpecTextMaximum
    /// for h.ss and h.ns.
    /// </summary>
    public const int EvidenceTextMaximum = 500;
    public const int EvidenceSnapshotMaximum = 4000;
    public const int SpecTextMaximum = 60;

    // Number fields: id, label, unit, default, range, the default of the companion
    // "<id>.set" flag (null when the field is not optional) and whether the value is whole.
    private static readonly (string Id, string Label, string Unit, double Default,
        double Minimum, double Maximum, bool? Optional, bool Integer)[] Fields =
    [
        ("k.D", "握持头直径", "mm", 32.0, 6.0, 300.0, null, false),
        ("k.Dm", "花瓣最大外径 Dmax", "mm", 36.0, 6.0, 300.0, null, false),
        ("k.Dv", "谷部直径 Dvalley", "mm", 28.0, 4.0, 300.0, null, false),
        ("k.n", "花瓣数 n", "瓣", 6.0, 3.0, 12.0, null, true),
        ("k.th", "握持头厚（沿 Y）", "mm", 10.0, 1.0, 120.0, null, false),
        ("k.dn", "安装颈直径", "mm", 18.0, 3.0, 200.0, null, false),
        ("k.hb", "板面至头后基准面", "mm", 16.0, 1.0, 300.0, null, false),
        ("k.re", "头部外缘圆润", "mm", 1.2, 0.0, 30.0, null, false),
        ("k.rf", "颈根过渡圆角", "mm", 2.0, 0.0, 40.0, null, false),

        ("u.P", "设计孔距 P", "mm", 64.0, 6.0, 800.0, null, false),
        ("u.fx", "安装脚宽（左右）", "mm", 18.0, 3.0, 200.0, null, false),
        ("u.fz", "安装脚高（上下）", "mm", 18.0, 3.0, 200.0, null, false),
        ("u.yu", "桥下名义离板距离", "mm", 24.0, 1.0, 300.0, null, false),
        ("u.bz", "握持桥宽（上下）", "mm", 14.0, 1.0, 200.0, null, false),
        ("u.bt", "握持桥厚（离板方向）", "mm", 12.0, 0.5, 120.0, null, false),
        ("u.ri", "内部过渡圆角", "mm", 3.0, 0.0, 60.0, null, false),
        ("u.fr", "安装脚正视圆角", "mm", 2.0, 0.0, 60.0, null, false),

        ("n.gf", "槽对边总余量", "mm", 0.3, 0.0, 5.0, null, false),
        ("n.ga", "槽高轴向总余量", "mm", 0.4, 0.0, 5.0, null, false),
        ("n.W", "螺母槽对边（直接）", "mm", 7.3, 0.5, 80.0, null, false),
        ("n.H", "螺母槽高（直接）", "mm", 3.6, 0.2, 60.0, null, false),
        ("n.dw", "侧入口宽度差", "mm", 0.0, -5.0, 20.0, null, false),
        ("n.s", "承托面位置 s（离板面）", "mm", 3.0, 0.0, 200.0, null, false),
        ("n.dc", "螺钉通道直径", "mm", 4.6, 0.5, 60.0, null, false),
        ("n.b", "盲腔末面 b（离板面）", "mm", 9.0, 0.5, 400.0, null, false),

        ("h.d", "螺钉杆外径 d", "mm", 4.0, 0.5, 40.0, null, false),
        ("h.L", "螺钉头下长度 L", "mm", 25.0, 0.5, 400.0, null, false),
        ("h.Dk", "螺钉头外径", "mm", 8.0, 0.5, 80.0, null, false),
        ("h.k", "螺钉头高", "mm", 3.0, 0.1, 40.0, null, false),
        ("h.u1", "有效外螺纹起点 u1", "mm", 0.5, 0.0, 400.0, true, false),
        ("h.u2", "有效外螺纹终点 u2", "mm", 24.5, 0.0, 400.0, true, false),
        ("h.sf", "螺母对边", "mm", 7.0, 0.5, 80.0, null, false),
        ("h.m", "螺母厚", "mm", 3.2, 0.2, 60.0, null, false),
        ("h.e", "螺母对角", "mm", 8.0, 0.5, 100.0, false, false),
        ("h.nb", "螺母承压面外径", "mm", 7.0, 0.5, 100.0, false, false),
        ("h.v1", "螺母两端螺纹排除量", "mm", 0.2, 0.0, 10.0, null, false),
        ("h.w", "垫圈厚 w", "mm", 0.8, 0.05, 30.0, false, false),
        ("h.wo", "垫圈外径", "mm", 9.0, 0.5, 120.0, false, false),
        ("h.wi", "垫圈内径", "mm", 4.3, 0.2, 100.0, false, false),

        ("b.T", "家具板厚 T", "mm", 18.0, 0.5, 300.0, null, false),
        ("b.Dh", "原孔孔径", "mm", 5.0, 0.5, 60.0, null, false),
        ("b.P0", "原孔中心距 P0", "mm", 64.0, 6.0, 800.0, null, false),

        ("t.d1", "工具细杆外径", "mm", 5.0, 0.5, 80.0, null, false),
        ("t.l1", "工具细杆长", "mm", 30.0, 0.5, 600.0, null, false),
        ("t.d2", "工具夹头外径", "mm", 12.0, 0.5, 200.0, null, false),
        ("t.l2", "工具夹头长", "mm", 40.0, 0.0, 800.0, null, false),

        ("e.Sb", "板背后可用轴向空间", "mm", 100.0, 0.5, 3000.0, false, false),
        ("e.xo", "侧向障碍距安装轴（左侧）", "mm", 10.0, 0.1, 1000.0, false, false),
        ("e.xl", "左侧障碍距左孔轴线（外侧）", "mm", 10.0, 0.1, 1000.0, false, false),
        ("e.xr", "右侧障碍距右孔轴线（外侧）", "mm", 10.0, 0.1, 1000.0, false, false),
        ("e.do", "侧向障碍伸出深度", "mm", 10.0, 0.1, 3000.0, false, false),

        ("f.t", "手指参考厚", "mm", 12.0, 0.5, 80.0, null, false),
        ("f.w", "手指参考宽", "mm", 16.0, 0.5, 200.0, null, false),
        ("f.d", "手指伸入深度", "mm", 3.0, 0.0, 200.0, null, false),
    ];

    /// <summary>
    /// The first entry of each list matches the default that Parameters gives the matching choice,
    /// S01 for style and +z for k.dir.
    /// </summary>
    public static IReadOnlyList<string> Styles { get; } = ["S01", "S02", "S03"];
    public static IReadOnlyList<string> EntryDirections { get; } = ["+z", "-z", "+x", "-x"];
    public static IReadOnlyList<string> HoleBases { get; } = ["match", "free"];
    public static IReadOnlyList<string> PocketBases { get; } = ["margin", "size"];
    /// <summary>
    /// Sources includes unrec, which FillMissingSources writes for absent source keys;
    /// SelectableSources is the same list without it. The h.src and b.src choices still allow all
    /// four values.
    /// </summary>
    public static IReadOnlyList<string> Sources { get; } = ["demo", "user", "meas", "unrec"];
    public static IReadOnlyList<string> SelectableSources { get; } = ["demo", "user", "meas"];
    public static IReadOnlyList<string> FingerTargets { get; } = ["valley", "tip"];
    public static IReadOnlyList<string> EvidenceStates { get; } = ["none", "rec"];
    public static IReadOnlyList<string> EvidenceMaterials { get; } = ["PLA", "PETG", "ASA", "other"];
    public static IReadOnlyList<string> EvidenceDirections { get; } = ["pose", "board", "other"];
    public static IReadOnlyList<string> EvidenceTextKeys { get; } =
    ["ev.mnt", "ev.sub", "ev.load", "ev.cyc", "ev.obs", "ev.lim"];
    public static IReadOnlyList<string> EvidenceHiddenKeys { get; } =
        ["ev.fmt", "ev.cond", "ev.sig", "ev.lk", "ev.prev"];
    /// <summary>
    /// Holds ev.st, ev.mat and ev.dir followed by EvidenceTextKeys and then EvidenceHiddenKeys, 14
    /// keys in the same order as the evidence descriptors at the end of Parameters. The lists are
    /// written out separately, so a new evidence key has to be entered in each.
    /// </summary>
    public static IReadOnlyList<string> EvidenceKeys { get; } =
    [
        "ev.st", "ev.mat", "ev.dir", "ev.mnt", "ev.sub", "ev.load", "ev.cyc",
        "ev.obs", "ev.lim", "ev.fmt", "ev.cond", "ev.sig", "ev.lk", "ev.prev",
    ];
    /// <summary>
    /// Built from Fields in table order, so it lists every number field, including those in
    /// DerivedKeys, and never a .set flag.
    /// </summary>
    public static IReadOnlyList<string> NumberKeys { get; } = [.. Fields.Select(f => f.Id)];
    /// <summary>
    /// A field is optional when its Optional slot is not null, whatever the bool holds; h.e with
    /// false is optional and starts unset, while h.u1 with true starts set.
    /// </summary>
    public static IReadOnlyList<string> OptionalKeys { get; } =
        [.. Fields.Where(f => f.Optional.HasValue).Select(f => f.Id)];
    public static IReadOnlyList<string> IntegerKeys { get; } =
        [.. Fields.Where(f => f.Integer).Select(f => f.Id)];

    /// <summary>
    /// Static initializers run top to bottom, so OptionalSet must stay below OptionalKeys and both
    /// must stay below Fields; reordering them would build a list from a null source.
    /// </summary>
    private static readonly HashSet<string> OptionalSet = new(OptionalKeys, StringComparer.Ordinal);

    /// <summary>
    /// Names the 16 descriptors that Parameters emits before the Fields loop, in the same order,
    /// including the text fields h.ss and h.ns and the boolean flags.
    /// </summary>
    public static IReadOnlyList<string> ChoiceKeys { get; } =
    [
        "style", "k.dir", "u.by", "n.by", "h.use", "h.src", "h.ss", "h.ns",
        "h.pk", "h.wu", "h.same", "b.use", "b.src", "e.thru", "f.use", "f.at",
    ];
    public static IReadOnlyList<string> DerivedKeys { get; } = ["n.gf", "n.ga", "n.W", "n.H", "u.P"];

    /// <summary>
    /// Uses an ordinal set lookup, while IsInteger below scans IntegerKeys, which holds only k.n.
    /// </summary>
    public static bool IsOptional(string key) => OptionalSet.Contains(key);

    public static bool IsInteger(string key) => IntegerKeys.Contains(key);

    public static string SetId(string key) => key + SetSuffix;

    /// <summary>
    /// Both tests are needed: h.u1.set passes, k.D.set fails because k.D has no Optional value, and
    /// a bare h.u1 fails the suffix test.
    /// </summary>
    public static bool IsSetId(string id) =>
        id.EndsWith(SetSuffix, StringComparison.Ordinal)
        && OptionalSet.Contains(id[..^SetSuffix.Length]);

    /// <summary>
    /// Returns the id unchanged unless it is a recognised set id, so k.D.set stays k.D.set while
    /// h.e.set becomes h.e.
    /// </summary>
    public static string BaseOf(string id) =>
        IsSetId(id) ? id[..^SetSuffix.Length] : id;

    /// <summary>
    /// Every style yields the single body role, and the style argument is not read.
    /// </summary>
    public static IReadOnlyList<string> Members(string style) => [BodyRole];

    /// <summary>
    /// Only the style decides the name: S03 gets the pull name, and every other style, known or
    /// not, gets the knob name.
    /// </summary>
    public static string RoleName(string role, string style) =>
        style == "S03" ? "拉手本体" : "旋钮本体";

    /// <summary>
    /// Any value other than S02 or S03, including an unknown style, falls back to the S01 name.
    /// </summary>
    public static string StyleName(string style) => style switch
    {
        "S02" => "花瓣钮",
        "S03" => "双孔拉手",
        _ => "圆钮",
    };

    public static string StyleUsage(string style) => style == "S03" ? "pull" : "knob";

    /// <summary>
    /// Returns radians, with +x at 0, +z at π/2 and -x at π. The default arm maps +z and any
    /// unrecognised direction to π/2, which is also what the k.dir default produces.
    /// </summary>
    public static double EntryAngle(string direction) => direction switch
    {
        "-z" => -Math.PI / 2,
        "+x" => 0,
        "-x" => Math.PI,
        _ => Math.PI / 2,
    };

    /// <summary>
    /// The pull style S03 starts with top-down and both knob styles start with front-down; each
    /// list is a subset of AllPoses.
    /// </summary>
    public static IReadOnlyList<string> PoseCandidates(string style) =>
        style == "S03"
            ? ["top-down", "board-down", "side-down"]
            : ["front-down", "board-down", "side-down"];

    public static IReadOnlyList<string> AllPoses { get; } =
        ["front-down", "top-down", "board-down", "side-down"];

    /// <summary>
    /// front-down and top-down share +Y as the down vector, board-down gives -Y, and side-down or
    /// any other name gives -Z.
    /// </summary>
    public static CadVector3 PoseDown(string pose) => pose switch
    {
        "front-down" or "top-down" => new(0, 1, 0),
        "board-down" => new(0, -1, 0),
        _ => new(0, 0, -1),
    };

    /// <summary>
    /// Chooses by the Y component against ±0.5. The +Y and -Y results of PoseDown each get their
    /// own fixed frame, and -Z, or any vector with |Y| no more than 0.5, gets
    /// CadRigidPose.Identity.
    /// </summary>
    public static CadRigidPose PoseFrame(CadVector3 down) => down.Y > 0.5
        ? new CadRigidPose(CadVector3.Zero, new CadVector3(1, 0, 0), new CadVector3(0, 0, -1), new CadVector3(0, 1, 0))
        : down.Y < -0.5
            ? new CadRigidPose(CadVector3.Zero, new CadVector3(1, 0, 0), new CadVector3(0, 0, 1), new CadVector3(0, -1, 0))
            : CadRigidPose.Identity;

    /// <summary>
    /// PresetName, PresetStyle and PresetAliases fall back to S01 values for an id outside this
    /// list, but CreatePreset throws for such an id.
    /// </summary>
    public static IReadOnlyList<string> PresetIds { get; } = ["F18-A", "F18-B", "F18-C"];
    public static IReadOnlyList<string> FamilyAliases { get; } =
    [
        "家具旋钮与拉手", "家具旋钮", "柜门旋钮", "抽屉旋钮", "圆钮", "花瓣钮", "梅花钮",
        "双孔拉手", "抽屉拉手", "柜门拉手", "家具拉手", "旋钮", "拉手",
        "cabinet knob", "drawer knob", "drawer pull", "cabinet pull",
    ];

    public static string PresetName(string presetId) => presetId switch
    {
        "F18-A" => "F18-A 圆钮",
        "F18-B" => "F18-B 花瓣钮",
        "F18-C" => "F18-C 双孔拉手",
        _ => presetId,
    };

    /// <summary>
    /// An unknown id resolves to S01, so PresetUsage returns knob for it.
    /// </summary>
    public static string PresetStyle(string presetId) => presetId switch
    {
        "F18-B" => "S02",
        "F18-C" => "S03",
        _ => "S01",
    };

    public static string PresetUsage(string presetId) => StyleUsage(PresetStyle(presetId));

    public static IReadOnlyList<string> PresetAliases(string presetId) => presetId switch
    {
        "F18-B" => ["花瓣钮", "梅花钮"],
        "F18-C" => ["拉手", "双孔", "孔距"],
        _ => ["圆钮", "圆形"],
    };

    /// <summary>
    /// Built once during type initialization by draining Parameters(), after every list that
    /// Parameters reads has been set. CreatePreset copies its defaults from here, and FieldLabel
    /// falls back to its descriptors.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin",
        TemplateId,
        1,
        GeneratorId,
        LayoutPolicyVersion,
        EvidenceFormat,
        "家具旋钮与拉手",
        "圆钮、花瓣钮与双孔拉手三款同一参数体系；侧装六角螺母、螺钉从家具板背面穿入，按原孔、五金与板厚核对孔槽、尺寸链、承托与完整安装路径，实际紧固未验证",
        ["home-hardware", "lifestyle"],
        ["furniture-knob-pull", "knob", "pull"],
        TemplateResultKind.GeneratedMesh,
        TemplateLifecycleState.Experimental,
        TemplateSourceKind.BuiltIn,
        [.. Parameters()],
        "Pp.Brush.Brand.Surface",
        "template.furniture-knob-pull",
        "Proprietary",
        null,
        null,
        true);

    /// <summary>
    /// Explicit keys are checked first, then prefixes. For example, n.W gives 0.1, n.s and n.b fall
    /// through to 1, h.d and b.T give 0.1, and u.P or k.D give 1.
    /// </summary>
    private static double StepOf(string key) => key switch
    {
        "k.n" => 1,
        "k.re" => 0.1,
        "k.rf" or "u.ri" or "u.fr" => 0.5,
        _ => (key.StartsWith("n.", StringComparison.Ordinal) && key != "n.s" && key != "n.b")
             || key.StartsWith("h.", StringComparison.Ordinal) || key.StartsWith("b.", StringComparison.Ordinal)
            ? 0.1 : 1,
    };

    public static double FieldStep(string key) => StepOf(key);

    /// <summary>
    /// Emits descriptors in a fixed order: the 16 choice, flag and text keys, then each number
    /// field followed by its set flag when the field is optional, then the 14 evidence keys.
    /// Definition keeps this order.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Choice("style", "款式", "S01", [.. Styles]);
        yield return Choice("k.dir", "侧入口朝向", "+z", [.. EntryDirections]);
        yield return Choice("u.by", "孔距依据", "match", [.. HoleBases]);
        yield return Choice("n.by", "槽尺寸依据", "margin", [.. PocketBases]);
        yield return Flag("h.use", "采用五金测量参与检查", true);
        yield return Choice("h.src", "五金来源", "demo", [.. Sources]);
        yield return Text("h.ss", "螺钉规格", SpecTextMaximum, "D4（演示）");
        yield return Text("h.ns", "螺母规格", SpecTextMaximum, "D4（演示）");
        yield return Flag("h.pk", "已确认螺钉与螺母配对", false);
        yield return Flag("h.wu", "采用垫圈", false);
        yield return Flag("h.same", "两侧五金相同", true);
        yield return Flag("b.use", "采用板材测量参与检查", true);
        yield return Choice("b.src", "板材来源", "demo", [.. Sources]);
        yield return Flag("e.thru", "侧向障碍按贯通处理（用户假设）", false);
        yield return Flag("f.use", "采用手指参考参与检查", false);
        yield return Choice("f.at", "手指接近位置", "valley", [.. FingerTargets]);

        foreach (var field in Fields)
        {
            // Integer fields become WholeNumber descriptors with step 1 and no decimals; the int
            // cast truncates the default, so k.n's 6.0 becomes 6.
            if (field.Integer)
            {
                yield return new TemplateParameterDescriptor(
                    field.Id, TemplateParameterKind.WholeNumber, field.Label, field.Label,
                    new TemplateIntegerValue((int)field.Default), field.Unit,
                    field.Minimum, field.Maximum, 1, 0,
                    AffectsTopology: true);
            }
            else
            {
                // Every other field takes its increment from StepOf and shows three decimal
                // places.
                yield return new TemplateParameterDescriptor(
                    field.Id, TemplateParameterKind.Number, field.Label, field.Label,
                    new TemplateNumberValue(field.Default), field.Unit,
                    field.Minimum, field.Maximum, StepOf(field.Id), 3,
                    AffectsTopology: true);
            }

            // The Optional bool becomes the default of the companion flag, so h.u1 and h.u2 start
            // set, while entries marked false, such as h.e or e.Sb, start unset.
            if (field.Optional is bool isSet)
            {
                yield return Flag(SetId(field.Id), field.Label + "（已输入）", isSet);
            }
        }

        // The evidence record state starts at none. The ev.* text fields below go through Text, so
        // they carry AffectsTopology false.
        yield return Choice("ev.st", "用途验证记录", "none", [.. EvidenceStates]);
        yield return Choice("ev.mat", "材料", "PETG", [.. EvidenceMaterials]);
        yield return Choice("ev.dir", "打印方向", "pose", [.. EvidenceDirections]);
        yield return Text("ev.mnt", "五金与紧固方式", EvidenceTextMaximum);
        yield return Text("ev.sub", "家具板（记录描述）", EvidenceTextMaximum);
        yield return Text("ev.load", "加载方式（使用条件，不是允许拉力）", EvidenceTextMaximum);
        yield return Text("ev.cyc", "重复操作次数", EvidenceTextMaximum);
        yield return Text("ev.obs", "观察", EvidenceTextMaximum);
        yield return Text("ev.lim", "限制", EvidenceTextMaximum);
        // The hidden record fields take their own maxima: 8 for the format, 64 for the hash, 400
        // for link info and EvidenceSnapshotMaximum for the two snapshots.
        yield return Text("ev.fmt", "记录快照格式", 8);
        yield return Text("ev.cond", "链接时的条件快照", EvidenceSnapshotMaximum);
        yield return Text("ev.sig", "条件快照散列", 64);
        yield return Text("ev.lk", "链接信息", 400);
        yield return Text("ev.prev", "上一次链接的状态与原因", EvidenceSnapshotMaximum);
    }

    public static Dictionary<string, TemplateParameterValue> CreateDefaults() => CreatePreset("F18-A");

    /// <summary>
    /// Starts from every descriptor default, overwrites only the keys the preset names, then
    /// returns whatever SyncDerived makes of the dictionary. Keys that a preset leaves alone, such
    /// as f.at for F18-C, keep their descriptor defaults.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // Uses ordinal keys, matching the ordinal comparisons used elsewhere in this class.
        var values = Definition.Parameters.ToDictionary(
            parameter => parameter.Id, parameter => parameter.DefaultValue, StringComparer.Ordinal);

        void Num(string key, double value) => values[key] = new TemplateNumberValue(value);

        // Marks h.u1 and h.u2 as entered for every preset, writing each number together with a
        // true set flag.
        SetOptional(values, "h.u1", 0.5);
        SetOptional(values, "h.u2", 24.5);

        switch (presetId)
        {
            case "F18-A":
                values["style"] = new TemplateEnumValue("S01");
                Num("k.D", 32);
                Num("k.th", 10);
                Num("k.dn", 18);
                Num("k.hb", 16);
                Num("k.re", 1.2);
                Num("k.rf", 2);
                values["k.dir"] = new TemplateEnumValue("+z");
                Num("f.t", 12);
                Num("f.w", 16);
                Num("f.d", 3);
                values["f.at"] = new TemplateEnumValue("valley");
                break;
            case "F18-B":
                values["style"] = new TemplateEnumValue("S02");
                Num("k.Dm", 36);
                Num("k.Dv", 28);
                values["k.n"] = new TemplateIntegerValue(6);
                Num("k.th", 12);
                Num("k.dn", 18);
                Num("k.hb", 16);
                Num("k.re", 1.2);
                Num("k.rf", 2);
                values["k.dir"] = new TemplateEnumValue("+z");
                Num("f.t", 12);
                Num("f.w", 16);
                Num("f.d", 3);
                values["f.at"] = new TemplateEnumValue("valley");
                break;
            case "F18-C":
                values["style"] = new TemplateEnumValue("S03");
                values["u.by"] = new TemplateEnumValue("match");
                Num("u.P", 64);
                Num("u.fx", 18);
                Num("u.fz", 18);
                Num("u.yu", 24);
                Num("u.bz", 14);
                Num("u.bt", 12);
                Num("u.ri", 3);
                Num("u.fr", 2);
                Num("b.P0", 64);
                Num("f.t", 16);
                Num("f.w", 36);
                Num("f.d", 10);
                break;
            default:
                // Unlike PresetStyle and PresetName, this method rejects an unregistered id
                // instead of treating it as F18-A.
                throw new ArgumentException("未登记的 F18 代表款。", nameof(presetId));
        }

        return KnobPullParameterResolver.SyncDerived(values);
    }

    /// <summary>
    /// Writes the value and its set flag as a pair. A null value leaves any stored number untouched
    /// and only writes a false flag; for example, SetOptional(values, "h.e", null) keeps h.e and
    /// sets h.e.set to false.
    /// </summary>
    public static void SetOptional(
        IDictionary<string, TemplateParameterValue> values, string key, double? value)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Throws for any key without an Optional slot, so a plain field such as k.D cannot gain a
        // set flag.
        if (!IsOptional(key))
        {
            throw new ArgumentException("不是选填字段。", nameof(key));
        }
        if (value is double number)
        {
            values[key] = new TemplateNumberValue(number);
        }
        values[SetId(key)] = new TemplateBooleanValue(value.HasValue);
    }

    /// <summary>
    /// Adds unrec only for an h.src or b.src key that is absent; existing values are left as they
    /// are. Returns true when at least one key was added.
    /// </summary>
    public static bool FillMissingSources(IDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var filled = false;
        foreach (var key in new[] { "h.src", "b.src" })
        {
            if (!values.ContainsKey(key))
            {
                values[key] = new TemplateEnumValue("unrec");
                filled = true;
            }
        }
        return filled;
    }

    public static string FieldLabel(string id)
    {
        var key = BaseOf(id);
        // A key missing from Fields yields a default tuple whose Label is null, so the lookup
        // falls through to the descriptor's LabelKey and then to the key itself. Because of
        // BaseOf, h.u1.set shows h.u1's label.
        return Fields.FirstOrDefault(f => f.Id == key).Label
            ?? Definition.Parameters.FirstOrDefault(p => p.Id == key)?.LabelKey
            ?? key;
    }

    /// <summary>
    /// Has no BaseOf step, so a set id or any key outside Fields gets an empty unit.
    /// </summary>
    public static string FieldUnit(string key) =>
        Fields.FirstOrDefault(f => f.Id == key).Unit ?? "";

    public static (double Minimum, double Maximum) FieldRange(string key)
    {
        foreach (var f in Fields)
        {
            if (f.Id == key)
            {
                return (f.Minimum, f.Maximum);
            }
        }
        // NaN marks an unknown key, and every ordered comparison against NaN returns false.
        return (double.NaN, double.NaN);
    }

    /// <summary>
    /// Runs its checks in order and the first match wins. Keys in EvidenceConditions are
    /// conditions, the record bookkeeping keys are records, and observation, limit, tool,
    /// environment and finger keys are excluded. Everything else, such as k.D, u.P or n.W, is
    /// geometry. BaseOf first maps a set id to its field, so e.Sb.set is excluded like e.Sb.
    /// </summary>
    public static KnobPullEvidenceRole EvidenceRole(string id)
    {
        var key = BaseOf(id);
        // Condition is tested first, so the h.* and b.* keys listed there never reach the prefix
        // rules.
        if (EvidenceConditions.Any(c => c.Key == key))
        {
            return KnobPullEvidenceRole.Condition;
        }
        if (key is "ev.st" or "ev.fmt" or "ev.cond" or "ev.sig" or "ev.lk" or "ev.prev")
        {
            return KnobPullEvidenceRole.Record;
        }
        if (key is "ev.obs" or "ev.lim" || key == "e.thru" || key == "f.use" || key == "f.at"
            || key.StartsWith("t.", StringComparison.Ordinal)
            || key.StartsWith("e.", StringComparison.Ordinal)
            || key.StartsWith("f.", StringComparison.Ordinal))
        {
            return KnobPullEvidenceRole.Excluded;
        }
        return KnobPullEvidenceRole.Geometry;
    }

    /// <summary>
    /// Choice and Flag descriptors are marked AffectsTopology, while Text descriptors are not and
    /// are never required.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices) =>
        new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value),
            AllowedValues: choices, AffectsTopology: true);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value),
            AffectsTopology: true);

    private static TemplateParameterDescriptor Text(string id, string label, int max, string value = "") =>
        new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value),
            MaxLength: max, IsRequired: false, AffectsTopology: false);

    /// <summary>
    /// Each Key is a parameter id except geo, which stands for the body geometry as a whole. The
    /// third element repeats across rows and groups them; for example, the h.u1, h.u2 and h.v1 rows
    /// share one group. EvidenceRole reads only Key.
    /// </summary>
    public static IReadOnlyList<(string Key, string Heading, string Label)> EvidenceConditions { get; } =
    [
        ("geo", "本体几何（制造签名）", "本体几何"),
        ("style", "款式", "款式与入口"), ("k.dir", "侧入口朝向", "款式与入口"),
        ("h.use", "采用五金", "五金采用与来源"), ("h.src", "五金来源", "五金采用与来源"),
        ("h.ss", "螺钉规格", "五金采用与来源"), ("h.ns", "螺母规格", "五金采用与来源"),
        ("h.pk", "螺钉与螺母配对确认", "五金采用与来源"), ("h.same", "两侧五金相同", "五金采用与来源"),
        ("h.d", "螺钉杆外径 d", "螺钉"), ("h.L", "螺钉头下长度 L", "螺钉"),
        ("h.Dk", "螺钉头外径", "螺钉"), ("h.k", "螺钉头高", "螺钉"),
        ("h.u1", "有效外螺纹起点 u1", "有效牙段"), ("h.u2", "有效外螺纹终点 u2", "有效牙段"),
        ("h.v1", "螺母两端螺纹排除量", "有效牙段"),
        ("h.sf", "螺母对边", "螺母"), ("h.m", "螺母厚", "螺母"), ("h.e", "螺母对角", "螺母"),
        ("h.nb", "螺母承压面外径", "螺母"),
        ("h.wu", "采用垫圈", "垫圈"), ("h.w", "垫圈厚 w", "垫圈"), ("h.wo", "垫圈外径", "垫圈"),
        ("h.wi", "垫圈内径", "垫圈"),
        ("b.use", "采用板材", "板材采用与来源"), ("b.src", "板材来源", "板材采用与来源"),
        ("b.T", "家具板厚 T", "板厚"), ("b.Dh", "原孔孔径", "原孔"), ("b.P0", "原孔中心距 P0", "原孔"),
        ("ev.mat", "材料", "使用条件"), ("ev.dir", "打印方向", "使用条件"),
        ("ev.mnt", "五金与紧固方式", "使用条件"), ("ev.sub", "家具板（记录描述）", "使用条件"),
        ("ev.load", "加载方式", "使用条件"), ("ev.cyc", "重复操作次数", "使用条件"),
    ];
}
