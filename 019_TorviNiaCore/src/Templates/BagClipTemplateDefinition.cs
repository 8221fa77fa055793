/*
 * Holds the parameter schema for a parametric bag-clip template: a table of numeric fields with
 * defaults, ranges and optional/integer markers, plus choice lists, style-to-part and part-to-pose
 * mappings. Parameters() turns that table into descriptors in a fixed order, and Definition is
 * built from them once during type initialization. CreatePreset copies Definition's defaults into
 * a dictionary, overwrites a few bag and length values for the chosen preset, and passes the
 * result through BagClipParameterResolver.SyncDerived. Each optional field is a number paired with
 * a boolean "<key>.set" switch, and SetOptional, IsSetId and BaseOf keep the two names consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

// F16 袋口夹参数化资产
public static class BagClipTemplateDefinition
{
    public const int LayoutPolicyVersion = 1;

    public const int GeometryVersion = 1;

    /// <summary>
    /// Both identifiers are passed positionally into Definition below.
    /// </summary>
    public const string TemplateId = "kitchen-bath.bag-clip";
    public const string GeneratorId = "builtin.bag-clip";

    // 构件角色标识（storage key，固定不变）
    public const string RodRole = "rod";
    /// <summary>
    /// Members, RoleName, PoseCandidates and PoseDown all match on these constant strings, so
    /// changing a value changes which switch branch each role reaches.
    /// </summary>
    public const string SleeveRole = "sleeve";
    public const string BaseRole = "base";
    public const string SliderRole = "slider";
    public const string BodyRole = "body";

    // 选填字段的 “存在” 布尔参数后缀
    public const string SetSuffix = ".set";

    public const double DefaultEnvelopeMaximum = 90;
    public const double LengthTolerance = 0.0005;
    public const double ContactTolerance = 0.005;
    public const double OverlapMinimum = 0.3;
    public const double Fuse = 0.3;
    public const double WallMinimum = 1.2;
    public const double RodMinimum = 3;
    public const double SlitKeep = 1;
    public const double ShoulderLip = 0.8;
    public const double FitSnug = 0.1;
    public const double FitLoose = 1;
    public const double GuideLoose = 0.8;
    public const double CoverMargin = 2;
    public const double ResidualMinimum = 0.8;
    public const double PathClose = 0.1;
    public const double RibMinimum = 0.3;
    public const double OverhangMinimum = 5;
    public const double DisplayThicken = 10;
    public const int PathSamples = 101;
    public const int CornerSegments = 8;
    public const int CircleSegments = 32;
    public const int RingSegments = 48;
    public const int ArcSegments = 5;

    /// <summary>
    /// Each row is key, display label, unit, default, minimum, maximum, Optional and Whole. A null
    /// Optional means the field has no switch. True or false means a "&lt;key&gt;.set" boolean is
    /// also emitted, with that value as its default: "bag.h" gets a switch that defaults to true,
    /// while "edge.sT", "edge.zT" and "env.s" get switches that default to false. Whole marks the
    /// one integer parameter. Row order sets the order of the numeric descriptors.
    /// </summary>
    static readonly (string Key, string Label, string Unit, double Default, double Min, double Max,
        bool? Optional, bool Whole)[] Fields =
    {
        ("bag.w", "袋口平放宽 W", "mm", 60, 10, 600, null, false),
        ("bag.sf", "每侧内折宽", "mm", 8, 1, 200, null, false),
        ("bag.hf", "横折高度", "mm", 15, 2, 300, null, false),
        ("bag.h", "袋口空高 Hfree", "mm", 60, 3, 800, true, false),
        ("bag.T", "实测叠层总厚 Tstack", "mm", 0.32, 0.005, 20, null, false),
        ("bag.t", "单层膜厚 t", "mm", 0.08, 0.005, 3000, null, false),
        ("bag.n", "层数 n", "层", 2, 1, 60, null, true),
        ("edge.sw", "封边宽（每端）", "mm", 8, 1, 100, null, false),
        ("edge.sT", "封边处叠层总厚", "mm", 0.6, 0.005, 20, false, false),
        ("edge.zy", "拉链/压条离袋口", "mm", 10, 0, 400, null, false),
        ("edge.zw", "拉链/压条宽", "mm", 6, 1, 100, null, false),
        ("edge.zT", "拉链/压条处叠层总厚", "mm", 1.2, 0.005, 20, false, false),
        ("len.Le", "有效夹持长度 Leff", "mm", 70, 5, 600, null, false),
        ("len.Lt", "夹体总长", "mm", 84, 10, 700, null, false),
        ("env.s", "可用操作空间", "mm", 200, 10, 2000, false, false),
        ("r.d", "插杆直径 d", "mm", 6, 2, 40, null, false),
        ("r.tc", "杆端引导倒角（每侧）", "mm", 0.8, 0, 5, null, false),
        ("r.lt", "杆端引导长", "mm", 2, 0.5, 20, null, false),
        ("r.ov", "杆端伸出外套", "mm", 2, 0, 40, null, false),
        ("r.ds", "止肩直径", "mm", 10, 2, 80, null, false),
        ("r.ls", "止肩厚", "mm", 2, 0.8, 20, null, false),
        ("r.hw", "握持端宽（Y）", "mm", 16, 4, 80, null, false),
        ("r.hh", "握持端高（Z）", "mm", 14, 4, 80, null, false),
        ("r.hl", "握持端长（X）", "mm", 6, 2, 40, null, false),
        ("r.hr", "握持端圆角", "mm", 3, 0, 20, null, false),
        ("s.k", "外套内径余量（直径方向）", "mm", 0.62, -2, 5, null, false),
        ("s.t", "外套壁厚", "mm", 1.6, 0.4, 10, null, false),
        ("s.ws", "出袋缝宽", "mm", 1.2, 0.05, 30, null, false),
        ("s.r", "缝口圆角", "mm", 0.4, 0, 5, null, false),
        ("s.fl", "入口导向长", "mm", 2, 0, 20, null, false),
        ("s.fe", "入口导向扩口（每侧）", "mm", 0.6, 0, 5, null, false),
        ("s.fw", "末端握持环外径", "mm", 12, 2, 80, null, false),
        ("s.fx", "握持环长", "mm", 3, 0.5, 20, null, false),
        ("b.bw", "夹持带宽（Y）", "mm", 16, 4, 200, null, false),
        ("b.tb", "底座厚", "mm", 3, 0.8, 20, null, false),
        ("b.tg", "导向舌宽（Y）", "mm", 5.45, 1, 60, null, false),
        ("b.cw", "止边宽", "mm", 2, 0.5, 20, null, false),
        ("b.cb", "止边高", "mm", 1, 0.2, 10, null, false),
        ("b.ls", "端部止挡长", "mm", 6, 1, 40, null, false),
        ("b.le", "入口端伸出", "mm", 4, 0, 40, null, false),
        ("b.sz", "止挡块顶高（离夹持带面）", "mm", 9, 1, 60, null, false),
        ("b.rb", "夹持带外缘圆角", "mm", 0.8, 0, 5, null, false),
        ("l.ld", "夹持筋导入长（每端）", "mm", 3, 0, 30, null, false),
        ("l.h", "夹持间隙 h", "mm", 0.24, -2, 10, null, false),
        ("l.cg", "导向间隙（两侧合计）", "mm", 0.3, -1, 3, null, false),
        ("l.ta", "上臂厚", "mm", 2, 0.6, 10, null, false),
        ("l.tw", "背板厚", "mm", 2.4, 0.6, 10, null, false),
        ("l.tl", "下唇厚", "mm", 1.85, 0.6, 10, null, false),
        ("l.ry", "夹持筋中心离袋口", "mm", 9, 1, 200, null, false),
        ("l.rw", "夹持筋宽", "mm", 3, 0.5, 40, null, false),
        ("l.cc", "上臂越过止边净空", "mm", 0.5, 0, 5, null, false),
        ("l.hb", "止退凸点高", "mm", 0, 0, 5, null, false),
        ("l.ub", "止退凸点位置（离滑块端）", "mm", 30, 2, 600, null, false),
        ("l.r", "上臂外缘圆角", "mm", 0.6, 0, 5, null, false),
        ("e.W", "夹宽（夹持深度 Y）", "mm", 24, 4, 200, null, false),
        ("e.g0", "自由间隙 g0", "mm", 0.3, 0.05, 5, null, false),
        ("e.ta", "臂厚", "mm", 2.4, 0.6, 10, null, false),
        ("e.toe", "根部附加间隙（预合）", "mm", 0.26, 0, 5, null, false),
        ("e.Dl", "回环外径", "mm", 18, 4, 80, null, false),
        ("e.tl", "回环壁厚", "mm", 2, 0.4, 10, null, false),
        ("e.rr", "根部圆角", "mm", 1, 0, 10, null, false),
        ("e.gl", "握持片长", "mm", 3, 0.5, 40, null, false),
        ("e.gf", "握持片外翻", "mm", 3, 0, 30, null, false),
        ("e.go", "演示开口（夹口端）", "mm", 2, 0.1, 30, null, false),
    };

    /// <summary>
    /// Styles[0] ("S01") is the default for the "style" choice in Parameters.
    /// </summary>
    public static IReadOnlyList<string> Styles { get; } = new[] { "S01", "S02", "S03" };
    public static IReadOnlyList<string> Folds { get; } = new[] { "flat", "over", "sides" };
    public static IReadOnlyList<string> StackBases { get; } = new[] { "meas", "layers" };
    public static IReadOnlyList<string> ThicknessUnits { get; } = new[] { "mm", "um" };
    public static IReadOnlyList<string> LengthBases { get; } = new[] { "eff", "total" };
    public static IReadOnlyList<string> EvidenceStates { get; } = new[] { "none", "rec" };
    public static IReadOnlyList<string> EvidenceMaterials { get; } = new[] { "PLA", "PETG", "TPU", "other" };
    public static IReadOnlyList<string> EvidenceDirections { get; } = new[] { "side", "bottom", "other" };
    public static IReadOnlyList<string> EvidenceTextKeys { get; } =
        new[] { "ev.bag", "ev.act", "ev.obs", "ev.lim" };
    /// <summary>
    /// Matches the ids and order of the evidence descriptors emitted at the end of Parameters.
    /// </summary>
    public static IReadOnlyList<string> EvidenceKeys { get; } =
    [
        "ev.st", "ev.mat", "ev.dir", "ev.bag", "ev.act", "ev.obs", "ev.lim", "ev.sig", "ev.geo",
    ];

    /// <summary>
    /// Follows Fields order, so it includes the integer "bag.n" and the two length keys that
    /// DerivedKeys also lists.
    /// </summary>
    public static IReadOnlyList<string> NumberKeys { get; } =
        Fields.Select(f => f.Key).ToList();

    // 选填字段：有独立“是否填写”布尔参数
    public static IReadOnlyList<string> OptionalKeys { get; } =
        Fields.Where(f => f.Optional is not null).Select(f => f.Key).ToList();

    /// <summary>
    /// Static initializers run in textual order, so Fields and OptionalKeys must stay above this
    /// line. Built earlier, the set would receive a null collection and type initialization would
    /// fail.
    /// </summary>
    static readonly HashSet<string> OptionalSet = new(OptionalKeys, StringComparer.Ordinal);

    public const int EvidenceTextMaximum = 500;

    /// <summary>
    /// Hard-coded to match the only Fields row whose Whole flag is true.
    /// </summary>
    public static IReadOnlyList<string> IntegerKeys { get; } = new[] { "bag.n" };
    /// <summary>
    /// Covers every descriptor emitted before the Fields loop in Parameters. "bag.use", "edge.seal"
    /// and "edge.zip" are booleans there, not enums.
    /// </summary>
    public static IReadOnlyList<string> ChoiceKeys { get; } = new[]
    {
        "style", "bag.use", "bag.fold", "bag.by", "bag.tu", "edge.seal", "edge.zip", "len.by",
    };

    /// <summary>
    /// These two keys still have ordinary Fields rows, with defaults and ranges like any other
    /// number.
    /// </summary>
    public static IReadOnlyList<string> DerivedKeys { get; } = new[] { "len.Le", "len.Lt" };

    // 公开查询：是否选填（有 “填写” 开关）
    public static bool IsOptional(string key) => OptionalSet.Contains(key);

    // 选填字段的开关参数名
    public static string SetId(string key) => key + SetSuffix;

    // 参数名是否为选填字段的开关
    public static bool IsSetId(string id) =>
        id.EndsWith(SetSuffix, StringComparison.Ordinal) &&
        OptionalSet.Contains(id[..^SetSuffix.Length]);

    // 开关参数所属的选填字段名
    public static string BaseOf(string id) =>
        IsSetId(id) ? id[..^SetSuffix.Length] : id;

    // 款式构件集
    public static IReadOnlyList<string> Members(string style) => style switch
    {
        "S02" => new[] { BaseRole, SliderRole },
        "S03" => new[] { BodyRole },
        _ => new[] { RodRole, SleeveRole },
    };

    // 全部构件角色
    public static IReadOnlyList<string> AllRoles { get; } =
        new[] { RodRole, SleeveRole, BaseRole, SliderRole, BodyRole };

    /// <summary>
    /// Any role other than the four named constants, including body and unknown strings, falls
    /// through to the elastic-body name.
    /// </summary>
    public static string RoleName(string role) => role switch
    {
        RodRole => "插杆",
        SleeveRole => "开缝外套",
        BaseRole => "底座",
        SliderRole => "滑块",
        _ => "弹性夹体",
    };

    // 款式显示名
    public static string StyleName(string style) => style switch
    {
        "S02" => "滑动夹",
        "S03" => "弹性夹设计候选",
        _ => "插杆式",
    };

    // 款式对应的用途短代号
    public static string StyleUsage(string style) => style switch
    {
        "S02" => "slide",
        "S03" => "elastic",
        _ => "rod",
    };

    // 构件可选的打印姿态
    public static IReadOnlyList<string> PoseCandidates(string role) => role switch
    {
        RodRole => new[] { "end-down", "side-down" },
        SleeveRole => new[] { "end-down", "entry-down", "side-down" },
        BaseRole => new[] { "base-down", "side-down" },
        SliderRole => new[] { "back-down", "top-down", "lip-down" },
        _ => new[] { "side-down", "arm-down" },
    };

    /// <summary>
    /// The union of every PoseCandidates list, with each pose listed once.
    /// </summary>
    public static IReadOnlyList<string> AllPoses { get; } =
        new[] { "end-down", "entry-down", "side-down", "base-down", "back-down", "top-down", "lip-down", "arm-down" };

    /// <summary>
    /// Gives a down direction in model axes for each role and pose pair; for example, (rod,
    /// "end-down") gives (-1,0,0). Pairs not listed, such as (base, "base-down"), (slider,
    /// "lip-down"), (body, "arm-down") and any unknown pair, fall through to (0,0,-1).
    /// </summary>
    public static CadVector3 PoseDown(string role, string pose) => (role, pose) switch
    {
        (RodRole, "end-down") => new CadVector3(-1, 0, 0) { },
        (RodRole, "side-down") => new CadVector3(0, 0, -1) { },
        (SleeveRole, "end-down") => new CadVector3(1, 0, 0) { },
        (SleeveRole, "entry-down") => new CadVector3(-1, 0, 0) { },
        (SleeveRole, "side-down") => new CadVector3(0, -1, 0) { },
        (BaseRole, "side-down") => new CadVector3(0, -1, 0) { },
        (SliderRole, "back-down") => new CadVector3(0, -1, 0) { },
        (SliderRole, "top-down") => new CadVector3(0, 0, 1) { },
        (BodyRole, "side-down") => new CadVector3(0, -1, 0) { },
        _ => new CadVector3(0, 0, -1) { },
    };

    /// <summary>
    /// Picks a frame from the dominant component of down, testing +Z, -Y, +Y, +X and -X in that
    /// order against 0.5. The vectors PoseDown produces are axis-aligned, so at most one branch
    /// matches. A down of (0,0,-1), or any vector with no component beyond these thresholds,
    /// returns Identity; for example, (0,-1,0) takes the second branch.
    /// </summary>
    public static CadRigidPose PoseFrame(CadVector3 down)
    {
        if (down.Z > 0.5)
            return new CadRigidPose(CadVector3.Zero, new CadVector3(1, 0, 0), new CadVector3(0, -1, 0), new CadVector3(0, 0, -1));
        if (down.Y < -0.5)
            return new CadRigidPose(CadVector3.Zero, new CadVector3(1, 0, 0), new CadVector3(0, 0, 1), new CadVector3(0, -1, 0));
        if (down.Y > 0.5)
            return new CadRigidPose(CadVector3.Zero, new CadVector3(1, 0, 0), new CadVector3(0, 0, -1), new CadVector3(0, 1, 0));
        if (down.X > 0.5)
            return new CadRigidPose(CadVector3.Zero, new CadVector3(0, 0, -1), new CadVector3(0, 1, 0), new CadVector3(1, 0, 0));
        if (down.X < -0.5)
            return new CadRigidPose(CadVector3.Zero, new CadVector3(0, 0, 1), new CadVector3(0, 1, 0), new CadVector3(-1, 0, 0));
        return CadRigidPose.Identity;
    }

    /// <summary>
    /// FieldRange returns these for "bag.t" in mm, in place of the table row's range.
    /// </summary>
    public const double ThicknessMinimumMm = 0.005;
    public const double ThicknessMaximumMm = 3;

    // 代表产品项目（F16-A 插杆 / F16-B 滑动夹 / F16-C 弹性夹）。
    public static IReadOnlyList<string> PresetIds { get; } =
        new[] { "F16-A", "F16-B", "F16-C" };

    public static IReadOnlyList<string> FamilyAliases { get; } = new[]
    {
        "袋口夹", "封口夹", "零食袋夹", "保鲜袋夹", "插杆袋夹", "滑动袋夹", "弹性袋夹",
        "bag clip", "chip clip", "bag sealing clip",
    };

    /// <summary>
    /// An unregistered id is returned unchanged as its own name. PresetStyle, by contrast, maps any
    /// unregistered id to "S01".
    /// </summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "F16-A" => "F16-A 插杆式",
        "F16-B" => "F16-B 滑动夹",
        "F16-C" => "F16-C 弹性夹候选",
        _ => presetId,
    };

    // 代表款对应的款式
    public static string PresetStyle(string presetId) => presetId switch
    {
        "F16-B" => "S02",
        "F16-C" => "S03",
        _ => "S01",
    };

    // 代表款对应的用途短代号
    public static string PresetUsage(string presetId) => StyleUsage(PresetStyle(presetId));

    /// <summary>
    /// Evaluated once; Parameters().ToList() materializes the descriptor list at that moment. It
    /// depends on Fields, the choice lists and EvidenceTextMaximum having been initialized above
    /// it.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin",
        TemplateId,
        1,
        GeneratorId,
        1,
        1,
        "袋口夹",
        "插杆式、滑动夹与弹性夹设计候选三款同一参数体系；按袋口平放宽、折法与叠层核对覆盖、配合与完整开合路径，弹性夹体材料与开合未验证",
        new[] { "kitchen-bath", "lifestyle" },
        new[] { "bag-clip", "chip-clip" },
        TemplateResultKind.GeneratedMesh,
        TemplateLifecycleState.Stable,
        TemplateSourceKind.BuiltIn,
        Parameters().ToList(),
        "Pp.Brush.Brand.Surface",
        "template.bag-clip",
        "Proprietary",
        null,
        null,
        true);

    /// <summary>
    /// True when the range spans 5 or less, or when the key is listed. For example, "r.tc" (0 to 5)
    /// qualifies by span, while "r.d" (2 to 40) does not and gets step 1.
    /// </summary>
    static bool KeepsFineStep(string key, double min, double max) =>
        max - min <= 5
        || key is "bag.T" or "edge.sT" or "edge.zT" or "s.k" or "l.h" or "s.t"
            or "s.ws" or "e.go" or "l.ta" or "e.ta" or "l.tl" or "e.tl";

    /// <summary>
    /// Order is fixed: eight choice and flag descriptors, then each Fields row with its optional
    /// switch right after it, then the evidence descriptors. Step selection: "bag.t" always gets
    /// 0.01. Fields that do not keep a fine step get 1. Fine-step fields with Max ≤ 5 get 0.05, and
    /// the rest get 0.5. For example, "s.k" (max 5) gets 0.05 and "bag.T" (max 20) gets 0.5.
    /// </summary>
    static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Choice("style", "款式", Styles[0], Styles.ToArray());
        yield return Flag("bag.use", "采用袋口测量参与检查", true);
        yield return Choice("bag.fold", "折法", "flat", Folds.ToArray());
        yield return Choice("bag.by", "叠层依据", "layers", StackBases.ToArray());
        yield return Choice("bag.tu", "单层膜厚单位", "mm", ThicknessUnits.ToArray());
        yield return Flag("edge.seal", "有端部封边", false);
        yield return Flag("edge.zip", "有拉链/压条", false);
        yield return Choice("len.by", "长度依据", "eff", LengthBases.ToArray());
        foreach (var f in Fields)
        {
            // The cast turns the default 2 into the integer 2. Integer descriptors use step 1 and
            // last argument 0, where number descriptors use 3.
            if (f.Whole)
                // 整数参数
                yield return new TemplateParameterDescriptor(
                    f.Key, TemplateParameterKind.WholeNumber, f.Label, f.Label,
                    new TemplateIntegerValue((int)f.Default), f.Unit, f.Min, f.Max, 1, 0);
            else
                yield return new TemplateParameterDescriptor(
                    f.Key, TemplateParameterKind.Number, f.Label, f.Label,
                    new TemplateNumberValue(f.Default), f.Unit, f.Min, f.Max,
                    f.Key == "bag.t" ? 0.01
                    : !KeepsFineStep(f.Key, f.Min, f.Max) ? 1
                    : f.Max <= 5 ? 0.05 : 0.5, 3);
            // The switch is emitted right after its number, so it appears next to it in descriptor
            // order. Its label is the field label plus the "entered" suffix.
            if (f.Optional is { } isSet)
                yield return Flag(SetId(f.Key), f.Label + "（已输入）", isSet);
        }
        // The evidence block starts here. Its ids must stay in step with EvidenceKeys and
        // EvidenceTextKeys.
        yield return Choice("ev.st", "验证记录", "none", EvidenceStates.ToArray());
        yield return Choice("ev.mat", "材料", "PETG", EvidenceMaterials.ToArray());
        yield return Choice("ev.dir", "打印方向", "side", EvidenceDirections.ToArray());
        yield return Text("ev.bag", "测试用袋", EvidenceTextMaximum);
        yield return Text("ev.act", "动作", EvidenceTextMaximum);
        yield return Text("ev.obs", "观察", EvidenceTextMaximum);
        yield return Text("ev.lim", "限制", EvidenceTextMaximum);
        // These two get their own length limits (64 and 2000) rather than EvidenceTextMaximum.
        yield return Text("ev.sig", "链接时的几何签名", 64);
        yield return Text("ev.geo", "链接时的关键参数快照", 2000);
    }

    // 默认值：插杆代表款 F16-A
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() => CreatePreset("F16-A");

    // 代表款 = 默认值再换袋口与长度参考值
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // Starts from every descriptor default, keyed by Id with ordinal comparison. ToDictionary
        // would throw on a duplicate id, so Parameters must keep its ids unique.
        var v = Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);
        // Number keys are written through this helper, while "bag.n" is set directly because it is
        // a whole-number parameter.
        void Num(string key, double value) => v[key] = new TemplateNumberValue(value);
        switch (presetId)
        {
            // F16-A keeps the layer basis, so its stack comes from film thickness "bag.t" and
            // layer count "bag.n".
            case "F16-A":
                v["style"] = new TemplateEnumValue("S01");
                Num("bag.w", 60); Num("bag.h", 60);
                v["bag.by"] = new TemplateEnumValue("layers");
                Num("bag.t", 0.08);
                v["bag.n"] = new TemplateIntegerValue(2);
                Num("len.Le", 70);
                break;
            // F16-B and F16-C switch to the measured basis and set the total stack thickness
            // "bag.T" instead of the layer inputs.
            case "F16-B":
                v["style"] = new TemplateEnumValue("S02");
                Num("bag.w", 60); Num("bag.h", 60);
                v["bag.by"] = new TemplateEnumValue("meas");
                Num("bag.T", 0.32);
                Num("len.Le", 72);
                break;
            case "F16-C":
                v["style"] = new TemplateEnumValue("S03");
                Num("bag.w", 50); Num("bag.h", 50);
                v["bag.by"] = new TemplateEnumValue("meas");
                Num("bag.T", 0.6);
                Num("len.Le", 56);
                break;
            // Any other id throws here. CreateDefaults always asks for "F16-A".
            default:
                throw new ArgumentException("未登记的 F16 代表款。", nameof(presetId));
        }
        // Returns whatever SyncDerived returns for the filled dictionary. No preset touches the
        // ".set" switches, so those keep their descriptor defaults.
        return BagClipParameterResolver.SyncDerived(v);
    }

    // 设定/清空一个选填字段：留空即关闭填写开关
    public static void SetOptional(IDictionary<string, TemplateParameterValue> values, string key, double? value)
    {
        // Both checks happen before any write, so a rejected key leaves values untouched.
        ArgumentNullException.ThrowIfNull(values);
        if (!IsOptional(key)) throw new ArgumentException("不是选填字段。", nameof(key));
        // A null value leaves any earlier number in place and only turns the switch off. For
        // example, SetOptional(v, "bag.h", null) sets "bag.h.set" to false and leaves "bag.h"
        // unchanged.
        if (value is { } x) values[key] = new TemplateNumberValue(x);
        values[key + SetSuffix] = new TemplateBooleanValue(value is not null);
    }

    // 可编辑字段的面向用户名（含选填字段；其余参数走模板 LabelKey）
    public static string FieldLabel(string id)
    {
        // BaseOf strips ".set" only from a real optional switch, so "bag.h.set" gets the label of
        // "bag.h". FirstOrDefault on the tuple array yields a default tuple with a null Label, so
        // a key not in Fields falls back to the descriptor's LabelKey, then to the key itself.
        var key = BaseOf(id);
        return Fields.FirstOrDefault(f => f.Key == key).Label
            ?? Definition.Parameters.FirstOrDefault(p => p.Id == key)?.LabelKey
            ?? key;
    }

    // 字段显示单位；bag.t 随单位切换
    public static string FieldUnit(string key, string thicknessUnit = "mm")
        => key == "bag.t" && thicknessUnit == "um"
            ? "μm"
            : Fields.FirstOrDefault(f => f.Key == key).Unit ?? "";

    /// <summary>
    /// Only "bag.t" depends on the unit: "um" gives 5 to 3000, and anything else gives 0.005 to 3.
    /// Every other key ignores thicknessUnit.
    /// </summary>
    public static (double Min, double Max) FieldRange(string key, string thicknessUnit = "mm")
    {
        if (key == "bag.t")
            return thicknessUnit == "um" ? (5, 3000) : (ThicknessMinimumMm, ThicknessMaximumMm);
        // A missing key yields the default tuple, whose null Key produces a (NaN, NaN) range
        // rather than an exception.
        var f = Fields.FirstOrDefault(x => x.Key == key);
        return f.Key is null
            ? (double.NaN, double.NaN)
            : (f.Min, f.Max);
    }

    /// <summary>
    /// Enum descriptors carry no unit, and min, max and step are left at default. The allowed
    /// values are passed as the trailing array.
    /// </summary>
    static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices) =>
        new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), null, default, default, default, 1, choices);

    /// <summary>
    /// Boolean descriptors are built like Choice, minus the allowed-values list.
    /// </summary>
    static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value), null, default, default, default, 1);

    /// <summary>
    /// Text descriptors start empty and carry the given length limit.
    /// </summary>
    static TemplateParameterDescriptor Text(string id, string label, int max) =>
        new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(""),
            null, default, default, default, 1, null, max, false);
}
