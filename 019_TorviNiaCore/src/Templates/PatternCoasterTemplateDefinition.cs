/*
 * Defines the parameter catalogue for a pattern-coaster template: fixed choice lists, one table of
 * numeric fields (label, unit, default, range, optional flag, and a step/dependency/place group),
 * and lookups over them. `Definition` is built once from `Parameters()`, which emits the choices
 * and flags, one Number descriptor per table row plus a ".set" flag for optional rows, then the
 * evidence-record fields. `CreatePreset` copies every descriptor default from `Definition` and
 * overwrites a preset's keys. The helpers accept either a base key or its ".set" companion through
 * `BaseOf`, and `EvidenceRole` sorts any key into Condition, Record, Excluded or Geometry. Static
 * fields initialize in textual order, so the lists that `Definition` and the key sets read must
 * stay declared above them.
 */
namespace TorviNia.Core.Templates;

using TorviNia.Core.Models;

public static class PatternCoasterTemplateDefinition
{
    public const int LayoutPolicyVersion = 1, GeometryVersion = 1, EvidenceFormat = 1,
        CheckRuleVersion = 1;
    /// <summary>
    /// `SetSuffix` is appended by `SetId` and stripped by `IsSetId`/`BaseOf` to pair an optional
    /// number with its "entered" flag.
    /// </summary>
    public const string TemplateId = "decor.pattern-coaster",
        GeneratorId = "builtin.pattern-coaster", BodyRole = "body",
        StyleId = "C", SetSuffix = ".set";
    public static IReadOnlyList<string> Shapes { get; } = ["circle", "rrect"];
    public static IReadOnlyList<string> Sections { get; } = ["flat", "groove"];
    public static IReadOnlyList<string> PatternModes { get; } = ["none", "engrave", "emboss"];
    public static IReadOnlyList<string> PatternPositions { get; } = ["inner", "border"];
    public static IReadOnlyList<string> PatternSourceIds { get; } =
        ["waves", "dots", "flower", "svg"];
    public static IReadOnlyList<string> DotPaths { get; } = ["circle", "mid"];
    public static IReadOnlyList<string> SvgUnits { get; } = ["fit", "file"];
    /// <summary>
    /// "unrec" appears here and in the cu.src/q.src allowed values but not in `SelectableSources`;
    /// it is the value `FillMissingSources` writes for absent source keys.
    /// </summary>
    public static IReadOnlyList<string> Sources { get; } = ["demo", "meas", "unk", "unrec"];
    public static IReadOnlyList<string> SelectableSources { get; } = ["demo", "meas", "unk"];
    public static IReadOnlyList<string> CupKinds { get; } = ["ring", "disc", "rrect"];
    public static IReadOnlyList<string> Cavities { get; } = ["known", "unk"];
    public static IReadOnlyList<string> Poses { get; } = ["flat", "flip"];
    public static IReadOnlyList<string> EvidenceStates { get; } = ["none", "rec"];
    public static IReadOnlyList<string> EvidenceMaterials { get; } =
        ["PLA", "PETG", "ASA", "TPU", "other"];
    /// <summary>
    /// `Parameters()` walks these four kinds in this order, and `ConditionIn`/`RecordName` treat
    /// any kind other than ck, pr and as like "ev".
    /// </summary>
    public static IReadOnlyList<string> EvidenceKinds { get; } = ["ck", "pr", "as", "ev"];
    /// <summary>
    /// Only these kinds get a "&lt;kind&gt;.mat" choice; "ck" has none.
    /// </summary>
    public static IReadOnlyList<string> MaterialKinds { get; } = ["pr", "as", "ev"];
    /// <summary>
    /// Each key's prefix before the first dot decides which record kind emits it as a text
    /// parameter.
    /// </summary>
    public static IReadOnlyList<string> RecordTextKeys { get; } =
    [
        "ck.note", "pr.dev", "pr.proc", "pr.obs", "as.dev", "as.proc", "as.cup", "as.how",
        "as.obs", "as.lim", "ev.dev", "ev.proc", "ev.cup", "ev.temp", "ev.surf", "ev.when",
        "ev.obs", "ev.lim"
    ];
    /// <summary>
    /// `EvidenceRole` returns Excluded for these keys.
    /// </summary>
    public static IReadOnlyList<string> RecordContentKeys { get; } =
        ["ck.note", "pr.obs", "as.obs", "as.lim", "ev.obs", "ev.lim"];
    /// <summary>
    /// Every evidence kind gets one hidden text field per suffix, e.g. "pr.sig", with its length
    /// limit from `HiddenLimit`.
    /// </summary>
    public static IReadOnlyList<string> RecordHiddenSuffixes { get; } =
        ["fmt", "cond", "sig", "lk", "prev"];

    /// <summary>
    /// One row per numeric parameter. Optional null means required with no ".set" flag; true means
    /// optional, and the flag defaults to true. `G.Suppress` marks integer keys, `G.Step` becomes
    /// the descriptor step and `FieldStep`, and `G.Dependency`/`G.Place` are returned only by
    /// `FieldPlace`. Rows may use `CurveTolerance` even though it is declared further down, because
    /// it is a const.
    /// </summary>
    private static readonly (string Key, string Label, string Unit, double Default,
        double Minimum, double Maximum, bool? Optional, (bool Suppress, double Step, string Dependency, string Place) G)[] Fields =
    [
        ("b.D", "外径 D", "mm", 84, 10, 400, null, (false, 1, "shape", BodyRole)),
        ("b.W", "外宽 W", "mm", 86, 10, 400, null, (false, 1, "shape", BodyRole)),
        ("b.L", "外长 L", "mm", 86, 10, 400, null, (false, 1, "shape", BodyRole)),
        ("b.Ro", "外圆角 Ro", "mm", 8, 0, 200, null, (false, 1, "shape", BodyRole)),
        ("b.T", "底厚 T", "mm", 3, 0.6, 30, null, (false, 0.1, "shape", BodyRole)),
        ("b.bw", "边框带宽 b", "mm", 6, 0, 200, null, (false, 1, "shape", BodyRole)),
        ("b.H", "边高 H", "mm", 2, 0, 50, null, (false, 0.1, "shape", BodyRole)),
        ("pt.e", "凹刻深度 e", "mm", 0.6, 0.05, 30, null, (false, 0.1, "cup", "pattern")),
        ("pt.h", "凸起高度 h", "mm", 0.6, 0.05, 30, null, (false, 0.1, "cup", "pattern")),
        ("pt.x", "图案中心 x", "mm", 0, -400, 400, null, (false, 1, "cup", "pattern")),
        ("pt.y", "图案中心 y", "mm", 0, -400, 400, null, (false, 1, "cup", "pattern")),
        ("pt.rot", "图案角度", "°", 0, -180, 180, null, (false, 1, "cup", "pattern")),
        ("pt.s", "图案尺寸（长边）", "mm", 30, 1, 400, null, (false, 1, "cup", "pattern")),
        ("wv.n", "环数", "个", 2, 1, 24, null, (true, 1, "cup", "wave")),
        ("wv.r0", "起始半径", "mm", 8, 0, 200, null, (false, 1, "cup", "wave")),
        ("wv.w", "环宽", "mm", 1, 0.1, 100, null, (false, 0.1, "cup", "wave")),
        ("wv.p", "环距", "mm", 7, 0.1, 200, null, (false, 1, "cup", "wave")),
        ("dt.n", "珠数", "个", 12, 1, 120, null, (true, 1, "cup", "dot")),
        ("dt.rd", "珠半径", "mm", 2, 0.1, 100, null, (false, 0.1, "cup", "dot")),
        ("dt.rc", "分布圆半径", "mm", 40, 0, 400, null, (false, 1, "cup", "dot")),
        ("dt.a0", "起始角", "°", 0, -180, 180, null, (false, 1, "cup", "dot")),
        ("cu.Do", "环足外径", "mm", 60, 1, 400, true, (false, 0.1, "cup", "cup")),
        ("cu.Di", "环足内径", "mm", 52, 0, 400, true, (false, 0.1, "cup", "cup")),
        ("cu.d", "凹底深 d", "mm", 1.2, 0, 50, true, (false, 0.1, "cup", "cup")),
        ("cu.Dd", "平底直径", "mm", 60, 1, 400, true, (false, 0.1, "cup", "cup")),
        ("cu.w", "杯底宽", "mm", 60, 1, 400, true, (false, 0.1, "cup", "cup")),
        ("cu.l", "杯底长", "mm", 52, 1, 400, true, (false, 0.1, "cup", "cup")),
        ("cu.rc", "杯底圆角", "mm", 6, 0, 200, true, (false, 0.1, "cup", "cup")),
        ("cu.Hr", "下部已知高度", "mm", 10, 0.1, 400, null, (false, 1, "cup", "cup")),
        ("cu.x", "杯底位置 x", "mm", 0, -400, 400, null, (false, 0.1, "cup", "cuppos")),
        ("cu.y", "杯底位置 y", "mm", 0, -400, 400, null, (false, 0.1, "cup", "cuppos")),
        ("cu.rot", "杯底角度", "°", 0, -180, 180, null, (false, 1, "cup", "cuppos")),
        ("cu.dz", "杯底抬升（明确采用的高度）", "mm", 0, -50, 50, null, (false, CurveTolerance, "cup", "cuppos")),
        ("cu.eDo", "环足外径误差", "mm", 0, 0, 20, null, (false, CurveTolerance, "cup", "cuperr")),
        ("cu.eDi", "环足内径误差", "mm", 0, 0, 20, null, (false, CurveTolerance, "cup", "cuperr")),
        ("cu.ed", "凹底深误差", "mm", 0, 0, 20, null, (false, CurveTolerance, "cup", "cuperr")),
        ("cu.eDd", "平底直径误差", "mm", 0, 0, 20, null, (false, CurveTolerance, "cup", "cuperr")),
        ("cu.ew", "杯底宽误差", "mm", 0, 0, 20, null, (false, CurveTolerance, "cup", "cuperr")),
        ("cu.el", "杯底长误差", "mm", 0, 0, 20, null, (false, CurveTolerance, "cup", "cuperr")),
        ("cu.erc", "杯底圆角误差", "mm", 0, 0, 20, null, (false, CurveTolerance, "cup", "cuperr")),
        ("cu.ex", "位置 x 误差", "mm", 0, 0, 50, null, (false, CurveTolerance, "cup", "cuperr")),
        ("cu.ey", "位置 y 误差", "mm", 0, 0, 50, null, (false, CurveTolerance, "cup", "cuperr")),
        ("cu.erot", "角度误差", "°", 0, 0, 180, null, (false, 0.1, "cup", "cuperr")),
        ("q.x", "合力投影 qx", "mm", 0, -400, 400, null, (false, CurveTolerance, "cup", "load")),
        ("q.y", "合力投影 qy", "mm", 0, -400, 400, null, (false, CurveTolerance, "cup", "load")),
        ("q.e", "合力投影误差", "mm", 0, 0, 100, null, (false, CurveTolerance, "cup", "load")),
        ("mv.lift", "观察抬升量", "mm", 8, 0.5, 100, null, (false, 1, "cup", "proc")),
        ("out.rot", "输出转角", "°", 0, -180, 180, null, (false, 1, "check", "out"))
    ];

    /// <summary>
    /// Keeps table order: 48 keys from "b.D" to "out.rot".
    /// </summary>
    public static IReadOnlyList<string> NumberKeys { get; } =
        [.. Fields.Select(static f => f.Key)];

    /// <summary>
    /// Ordinal, case-sensitive set, so `IsNumber("B.D")` is false.
    /// </summary>
    private static readonly HashSet<string> NumberSet =
        new(NumberKeys, StringComparer.Ordinal);

    /// <summary>
    /// `== true` drops the null rows, leaving the seven optional rows "cu.Do" through "cu.rc".
    /// </summary>
    public static IReadOnlyList<string> OptionalKeys { get; } =
        [.. Fields.Where(static f => f.Optional == true).Select(static f => f.Key)];

    private static readonly HashSet<string> OptionalSet =
        new(OptionalKeys, StringComparer.Ordinal);

    /// <summary>
    /// Only "wv.n" and "dt.n" have Suppress set, so these are the two integer keys.
    /// </summary>
    public static IReadOnlyList<string> IntegerKeys { get; } =
        [.. Fields.Where(static f => f.G.Suppress).Select(static f => f.Key)];

    private static readonly HashSet<string> IntegerSet =
        new(IntegerKeys, StringComparer.Ordinal);

    public static IReadOnlyList<string> ChoiceKeys { get; } =
    [
        "sh", "sec", "b.lock", "pt.mode", "pt.pos", "pt.src", "dt.path", "pt.unit",
        "cu.show", "cu.use", "cu.src", "cu.kind", "cu.cav", "q.src", "out.pose"
    ];

    public static bool IsNumber(string key) => NumberSet.Contains(key);

    public static bool IsOptional(string key) => OptionalSet.Contains(key);

    public static bool IsInteger(string key) => IntegerSet.Contains(key);

    /// <summary>
    /// Example: `SetId("cu.Do")` gives "cu.Do.set". No check is made that the key is optional.
    /// </summary>
    public static string SetId(string key) => key + SetSuffix;

    /// <summary>
    /// Both conditions are needed: "cu.Do.set" strips to "cu.Do", which is optional, so it is true,
    /// while "b.D.set" is false because "b.D" is not in `OptionalSet`.
    /// </summary>
    public static bool IsSetId(string id) =>
        id.EndsWith(SetSuffix, StringComparison.Ordinal)
        && OptionalSet.Contains(id[..^SetSuffix.Length]);

    /// <summary>
    /// Any id that fails `IsSetId` comes back unchanged, so "b.D.set" stays "b.D.set" and then
    /// matches no table row in the lookups below.
    /// </summary>
    public static string BaseOf(string id) =>
        IsSetId(id) ? id[..^SetSuffix.Length] : id;

    /// <summary>
    /// `Members`, `RoleName` and `StyleName` ignore their arguments and return one fixed value
    /// each.
    /// </summary>
    public static IReadOnlyList<string> Members(string style) => [BodyRole];

    public static string RoleName(string role, string style) => "杯垫本体";

    public static string StyleName(string style) => "图案杯垫";

    /// <summary>
    /// These name maps test only the listed values; anything else, including null, falls to the
    /// last branch (here the circle name).
    /// </summary>
    public static string ShapeName(string shape) => shape == "rrect" ? "圆角矩形" : "圆形";

    public static string SectionName(string section) => section == "groove" ? "浅槽" : "平面";

    public static string ModeName(string mode) => mode switch
    {
        "engrave" => "凹刻",
        "emboss" => "凸起",
        _ => "无图案"
    };

    public static string PositionName(string position) => position == "border" ? "边框" : "内区";

    public static string PatternName(string source) => source switch
    {
        "dots" => "珠纹",
        "flower" => "四瓣花（复合轮廓）",
        "svg" => "本地 SVG",
        _ => "同心水波"
    };

    public static string CupKindName(string kind) => kind switch
    {
        "disc" => "圆盘平底",
        "rrect" => "圆角矩形平底",
        _ => "圆形环足凹底"
    };

    public static string CavityName(string cavity) =>
        cavity == "unk" ? "凹腔未知（只知外径）" : "凹腔已知（内径与凹底深已采用）";

    /// <summary>
    /// `SourceName` and `LoadSourceName` differ only in the demo and meas labels; "unrec" and
    /// unknown values share the final label.
    /// </summary>
    public static string SourceName(string source) => source switch
    {
        "demo" => "示例",
        "meas" => "用户实测",
        "unk" => "未知",
        _ => "来源未记录／待确认"
    };

    public static string LoadSourceName(string source) => source switch
    {
        "demo" => "示例假设",
        "meas" => "用户声明",
        "unk" => "未知",
        _ => "来源未记录／待确认"
    };

    /// <summary>
    /// Only "flip" selects the flipped pose; every other value is treated as flat, matching
    /// `PoseKey` below.
    /// </summary>
    public static string PoseName(string pose) =>
        pose == "flip" ? "顶面贴床（翻转）" : "平放（底面贴床）";

    public static string StyleUsage(string style) => "all";

    public static string PoseKey(string pose) =>
        pose == "flip" ? "top-down" : "base-down";

    public static IReadOnlyList<string> AllPoses { get; } = ["base-down", "top-down"];

    /// <summary>
    /// 输出姿态的刚体坐标系。flat：绕 Z 转 θ；flip：先绕 X 轴转 180° 再绕 Z 转 θ
    /// （Y、Z 取反，行列式 +1，不是镜像）。非有限的转角按 0 处理。
    /// </summary>
    public static CadRigidPose PoseFrame(string pose, double rotationDegrees)
    {
        // Degrees to radians; NaN or ±infinity gives 0 rotation instead of propagating into the
        // axes.
        var radians = double.IsFinite(rotationDegrees)
            ? rotationDegrees * Math.PI / 180.0 : 0.0;
        var cosine = Math.Cos(radians);
        var sine = Math.Sin(radians);
        // Example: flat at θ=90 gives axes (0,1,0), (-1,0,0), (0,0,1).
        if (pose != "flip")
        {
            // Only the three axis vectors change with θ; the first argument is always the zero
            // vector.
            return new CadRigidPose(CadVector3.Zero,
                new CadVector3(cosine, sine, 0), new CadVector3(-sine, cosine, 0),
                new CadVector3(0, 0, 1));
        }
        // X 不变、Y 取反、Z 取反，再绕 Z 转 θ；行列式 +1，非镜像。
        return new CadRigidPose(CadVector3.Zero,
            new CadVector3(cosine, sine, 0), new CadVector3(sine, -cosine, 0),
            new CadVector3(0, 0, -1));
    }

    // 三个起始预设（不是支持清单、不是全部组合）；别名只用于显式选择。
    public static IReadOnlyList<string> PresetIds { get; } = ["F27-A", "F27-B", "F27-C"];
    public static IReadOnlyList<string> FamilyAliases { get; } =
    [
        "图案杯垫", "杯垫", "圆形杯垫", "方形杯垫", "浅槽杯垫", "边框杯垫",
        "珠纹杯垫", "水波杯垫", "coaster"
    ];

    /// <summary>
    /// Unknown ids fall to the F27-A name, while `CreatePreset` rejects them.
    /// </summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "F27-B" => "圆角方形浅槽",
        "F27-C" => "圆形十二珠纹边框",
        _ => "圆形平面／同心水波"
    };

    /// <summary>预设只指向本模板登记的风格。</summary>
    public static string PresetStyle(string presetId) => StyleId;

    /// <summary>
    /// `presetId` is not used; every preset reports the usage of `StyleId`, i.e. "all".
    /// </summary>
    public static string PresetUsage(string presetId) => StyleUsage(StyleId);

    /// <summary>
    /// The default branch serves F27-A and any unregistered id.
    /// </summary>
    public static IReadOnlyList<string> PresetAliases(string presetId) => presetId switch
    {
        "F27-B" => ["方形", "圆角", "浅槽", "托盘", "边沿"],
        "F27-C" => ["圆形", "边框", "珠纹", "圆点", "凸起"],
        _ => ["圆形", "平面", "水波", "同心", "凹刻"]
    };

    // 所有风格预算都是 90 mm。
    public const double DefaultEnvelopeMaximum = 90.0;

    /// <summary>
    /// Three entries, each 90, whatever style is passed.
    /// </summary>
    public static IReadOnlyList<double> StyleBudget(string style) =>
        [DefaultEnvelopeMaximum, DefaultEnvelopeMaximum, DefaultEnvelopeMaximum];

    // ----- 定义及实现常量 -----

    public const double NumericEpsilon = 1e-7, OnEpsilon = 1e-9;
    public const double RegionOffset = 1e-8, AreaEpsilon = 1e-6;
    public const double FloorMinimum = 1.5, RimMinimum = 1.5;
    /// <summary>
    /// `CurveTolerance` (0.01) also serves as the input step for the cu.dz, cu.e* (except cu.erot)
    /// and q.* rows.
    /// </summary>
    public const double DecoHint = 0.8, CurveTolerance = 0.01, LiftDefault = 8;
    public const int SvgMaximum = 2_000_000;
    public const int CircleSegments = 128, CornerSegmentsPer90 = 12, SvgAdoptRule = 1;
    /// <summary>
    /// `EvidenceTextMaximum` and the three limits below are passed as length limits to text
    /// descriptors (record text, hidden fields, pt.res).
    /// </summary>
    public const int EvidenceTextMaximum = 500;
    public const int EvidenceSnapshotMaximum = 8000;
    public const int EvidenceLinkMaximum = 1600;
    public const int ResourceKeyMaximum = 8000;
    public const int IdentityLogMaximum = 8;

    /// <summary>
    /// Built at type initialization. `Parameters()` is enumerated here, so every list and the
    /// `Fields` table it reads must already be initialized above this property.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        ProviderId: "builtin",
        Id: TemplateId,
        Version: 1,
        GeneratorId: GeneratorId,
        GeneratorVersion: 1,
        ParameterSchemaVersion: 1,
        DisplayNameKey: "图案杯垫",
        DescriptionKey: "圆形 / 圆角矩形 × 平面 / 浅槽 × 内区 / 边框 × 无 / 凹刻 / 凸起四个维度同一参数体系；一个打印本体，同心水波、珠纹、四瓣花与本地 SVG 图案；剩余底厚、连续边沿、宿主区与连通按理想几何检查，杯底参考的材料关系、目标落位、正面积接触、名义竖向支承与竖直放置过程按真实数值解析；吸水、防漏、防滑、隔热、耐热、食品接触、洗碗机适用与承载未经实物验证",
        CategoryIds: ["decor", "lifestyle"],
        Tags: ["coaster"],
        ResultKind: TemplateResultKind.GeneratedMesh,
        LifecycleState: TemplateLifecycleState.Experimental,
        Source: TemplateSourceKind.BuiltIn,
        Parameters: [.. Parameters()],
        AccentToken: "Pp.Brush.Brand.Surface",
        IconKey: "template.pattern-coaster",
        License: "Proprietary");

    /// <summary>
    /// `FirstOrDefault` on a tuple array yields a default tuple with a null Key when nothing
    /// matches, so non-numeric or unknown keys get step 1. ".set" ids resolve to their base row.
    /// </summary>
    public static double FieldStep(string key) =>
        Fields.FirstOrDefault(f => f.Key == BaseOf(key)) is var field && field.Key != null
            ? field.G.Step : 1;

    /// <summary>
    /// Emission order is the parameter order in `Definition`: choices and flags, then the numeric
    /// rows each followed by any ".set" flag, then the evidence fields per kind, then "id.log".
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Choice("sh", "外形", "circle", [.. Shapes]);
        yield return Choice("sec", "截面", "flat", [.. Sections]);
        yield return Flag("b.lock", "长宽锁定（方形）", true);
        yield return Choice("pt.mode", "图案方式", "engrave", [.. PatternModes]);
        yield return Choice("pt.pos", "图案位置", "inner", [.. PatternPositions]);
        yield return Choice("pt.src", "图案来源", "waves", [.. PatternSourceIds]);
        yield return Choice("dt.path", "珠纹排布", "circle", [.. DotPaths]);
        yield return Choice("pt.unit", "SVG 尺寸方式", "fit", [.. SvgUnits]);
        yield return Text("pt.res", "本地 SVG 资源", ResourceKeyMaximum);
        yield return Flag("cu.show", "显示杯底参考", true);
        yield return Flag("cu.use", "采用杯底参考", true);
        yield return Choice("cu.src", "杯底参考来源", "demo", [.. Sources]);
        yield return Choice("cu.kind", "杯底类型", "ring", [.. CupKinds]);
        yield return Choice("cu.cav", "凹腔", "known", [.. Cavities]);
        yield return Choice("q.src", "合力投影来源", "demo", [.. Sources]);
        yield return Choice("out.pose", "输出姿态", "flat", [.. Poses]);
        foreach (var field in Fields)
        {
            // The row label is used for both label arguments.
            yield return new TemplateParameterDescriptor(field.Key, TemplateParameterKind.Number,
                field.Label, field.Label, new TemplateNumberValue(field.Default),
                field.Unit, field.Minimum, field.Maximum,
                field.G.Step, 4);
            // The flag default is the row's Optional value, which is always true where present, so
            // optional numbers start out marked as entered.
            if (field.Optional is { } optional)
            {
                yield return Flag(SetId(field.Key), field.Label + "（已输入）", optional);
            }
        }
        // Example for "ck": ck.st, ck.note, then ck.fmt, ck.cond, ck.sig, ck.lk, ck.prev; "pr"
        // also gets pr.mat after pr.st.
        foreach (var kind in EvidenceKinds)
        {
            yield return Choice(kind + ".st", RecordName(kind), "none", [.. EvidenceStates]);
            if (MaterialKinds.Contains(kind))
            {
                yield return Choice(kind + ".mat", MaterialLabel(kind), "PLA", [.. EvidenceMaterials]);
            }
            // Matching on "kind." with the dot keeps one kind's prefix from matching another
            // kind's keys.
            foreach (var key in RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
            {
                yield return Text(key, RecordFieldLabel(key), EvidenceTextMaximum, "");
            }
            foreach (var suffix in RecordHiddenSuffixes)
            {
                yield return Text(kind + "." + suffix, HiddenLabel(RecordName(kind), suffix),
                    HiddenLimit(suffix), "");
            }
        }
        // This limit is a literal 8000, not one of the constants above.
        yield return Text("id.log", "生成身份迁移记录", 8000, "");
    }

    public static string RecordName(string kind) => kind switch
    {
        "ck" => "软件检查记录",
        "pr" => "实际打印记录",
        "as" => "实际放置／适配记录",
        _ => "实际使用记录"
    };

    public static string MaterialLabel(string kind) => kind switch
    {
        "pr" => "打印材料",
        "as" => "放置件材料",
        _ => "使用件材料"
    };

    /// <summary>
    /// The default branch gives the "ev.lim" label; "as.lim" has its own case with the same text.
    /// </summary>
    private static string RecordFieldLabel(string key) => key switch
    {
        "ck.note" => "检查说明",
        "pr.dev" => "打印设备",
        "pr.proc" => "打印工艺",
        "pr.obs" => "打印观察",
        "as.dev" => "放置件打印设备",
        "as.proc" => "放置件打印工艺",
        "as.cup" => "实际杯具",
        "as.how" => "放置方式",
        "as.obs" => "放置观察",
        "as.lim" => "限制",
        "ev.dev" => "使用件打印设备",
        "ev.proc" => "使用件打印工艺",
        "ev.cup" => "使用杯具",
        "ev.temp" => "温度条件",
        "ev.surf" => "桌面与环境",
        "ev.when" => "放置时间与次数",
        "ev.obs" => "观察",
        _ => "限制"
    };

    private static string HiddenLabel(string record, string suffix) => suffix switch
    {
        "fmt" => record + "快照格式",
        "cond" => record + "链接时的条件快照",
        "sig" => record + "条件快照散列",
        "lk" => record + "链接信息",
        _ => record + "上一次链接的状态与原因"
    };

    /// <summary>
    /// "cond", "prev" and unknown suffixes fall through to `EvidenceSnapshotMaximum`.
    /// </summary>
    private static int HiddenLimit(string suffix) => suffix switch
    {
        "fmt" => 8,
        "sig" => 64,
        "lk" => EvidenceLinkMaximum,
        _ => EvidenceSnapshotMaximum
    };

    /// <summary>起始状态 F27-A（新文件的默认）。</summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() =>
        CreatePreset(PresetIds[0]);

    /// <summary>
    /// 按预设生成起始参数。三个预设是不同的起始状态，不要求两两几何相等。
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // Unregistered ids throw here, so `PresetName`'s fallback never reaches a real preset
        // dictionary.
        if (!PresetIds.Contains(presetId))
        {
            throw new ArgumentException("未登记的 F27 预设。", nameof(presetId));
        }
        // Starts from every descriptor default, including the ".set" flags and evidence fields.
        // The overrides below never touch the flags, so they stay true. `ToDictionary` throws on a
        // duplicate id, so descriptor ids must stay unique.
        var values = Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);
        // The local setters overwrite in place; a key that is missing or misspelled is added as a
        // new entry rather than rejected.
        void N(string key, double value) => values[key] = new TemplateNumberValue(value);
        void E(string key, string value) => values[key] = new TemplateEnumValue(value);
        void B(string key, bool value) => values[key] = new TemplateBooleanValue(value);
        switch (presetId)
        {
            // F27-B switches the shape to "rrect" with no pattern and an "rrect" cup reference;
            // the other rrect values equal the table defaults.
            case "F27-B":
                E("sh", "rrect");
                E("sec", "groove");
                N("b.W", 86);
                N("b.L", 86);
                B("b.lock", true);
                N("b.Ro", 8);
                N("b.T", 3);
                N("b.bw", 6);
                N("b.H", 2);
                E("pt.mode", "none");
                E("cu.kind", "rrect");
                N("cu.w", 60);
                N("cu.l", 52);
                N("cu.rc", 6);
                N("cu.Hr", 10);
                N("cu.x", 0);
                N("cu.y", 0);
                N("cu.rot", 0);
                N("cu.dz", 0);
                break;
            // F27-C differs from the defaults in b.D 88, b.bw 8, b.H 0.8, cu.Do 64 and cu.Di 56,
            // plus the dots/border/emboss choices.
            case "F27-C":
                E("sh", "circle");
                E("sec", "groove");
                N("b.D", 88);
                N("b.T", 3);
                N("b.bw", 8);
                N("b.H", 0.8);
                E("pt.mode", "emboss");
                E("pt.pos", "border");
                E("pt.src", "dots");
                N("pt.h", 0.6);
                N("pt.x", 0);
                N("pt.y", 0);
                N("dt.n", 12);
                N("dt.rd", 2);
                N("dt.rc", 40);
                N("dt.a0", 0);
                E("cu.kind", "ring");
                E("cu.cav", "known");
                N("cu.Do", 64);
                N("cu.Di", 56);
                N("cu.d", 1.2);
                N("cu.Hr", 10);
                N("cu.x", 0);
                N("cu.y", 0);
                N("cu.rot", 0);
                N("cu.dz", 0);
                break;
            // F27-A and any other id reaching here (only F27-A, given the check above); every
            // value written equals its table or descriptor default, so it is pinned explicitly
            // rather than changed.
            default:
                E("sh", "circle");
                E("sec", "flat");
                N("b.D", 84);
                N("b.T", 3);
                N("b.bw", 6);
                E("pt.mode", "engrave");
                E("pt.pos", "inner");
                E("pt.src", "waves");
                N("pt.e", 0.6);
                N("pt.x", 0);
                N("pt.y", 0);
                N("wv.n", 2);
                N("wv.r0", 8);
                N("wv.w", 1);
                N("wv.p", 7);
                E("cu.kind", "ring");
                E("cu.cav", "known");
                N("cu.Do", 60);
                N("cu.Di", 52);
                N("cu.d", 1.2);
                N("cu.Hr", 10);
                N("cu.x", 0);
                N("cu.y", 0);
                N("cu.rot", 0);
                N("cu.dz", 0);
                break;
        }
        return values;
    }

    /// <summary>
    /// 选填尺寸：有值时写入 X 的值，并按是否有值设置 X.set；清除输入时原值保留、
    /// 只把 X.set 置为 false。
    /// </summary>
    public static void SetOptional(IDictionary<string, TemplateParameterValue> values, string key, double? value)
    {
        ArgumentNullException.ThrowIfNull(values);
        // `IsOptional` does not strip ".set", so passing "cu.Do.set" or a required key such as
        // "b.D" throws.
        if (!IsOptional(key))
        {
            throw new ArgumentException("不是选填字段。", nameof(key));
        }
        // A null value leaves any stored number in place. Example: null for "cu.Do" keeps its last
        // value and writes "cu.Do.set" = false; 64 writes 64 and true.
        if (value is double amount)
        {
            values[key] = new TemplateNumberValue(amount);
        }
        values[SetId(key)] = new TemplateBooleanValue(value is not null);
    }

    /// <summary>
    /// 缺失的来源字段（cu.src、q.src）补 unrec，已有的值保持不变。返回被补齐的字段。
    /// </summary>
    public static IReadOnlyList<string> FillMissingSources(IDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var filled = new List<string>();
        // Only absent keys are filled; a present key keeps its value even if it is not in
        // `Sources`. The result lists cu.src before q.src, and is empty when both exist.
        foreach (var key in new[] { "cu.src", "q.src" })
        {
            if (!values.ContainsKey(key))
            {
                values[key] = new TemplateEnumValue("unrec");
                filled.Add(key);
            }
        }
        return filled;
    }

    /// <summary>字段的标签、单位、范围、默认值与位置。</summary>
    public static string FieldLabel(string id)
    {
        // Resolution order: table label, then descriptor `LabelKey`, then the key itself.
        // "cu.Do.set" therefore gets the plain "cu.Do" label, not its "（已输入）" flag label.
        var key = BaseOf(id);
        return Fields.FirstOrDefault(f => f.Key == key).Label
            ?? Definition.Parameters.FirstOrDefault(p => p.Id == key)?.LabelKey ?? key;
    }

    /// <summary>
    /// Non-numeric keys get an empty unit through the default tuple's null `Unit`.
    /// </summary>
    public static string FieldUnit(string key) =>
        Fields.FirstOrDefault(f => f.Key == BaseOf(key)).Unit ?? "";

    public static (double Minimum, double Maximum) FieldRange(string key)
    {
        var field = Fields.FirstOrDefault(f => f.Key == BaseOf(key));
        // Callers must test NaN with `double.IsNaN`; plain comparisons against NaN are always
        // false, so a range check would reject every value.
        return field.Key == null ? (double.NaN, double.NaN) : (field.Minimum, field.Maximum);
    }

    /// <summary>
    /// NaN marks non-numeric keys, as in `FieldRange`.
    /// </summary>
    public static double FieldDefault(string key) =>
        Fields.FirstOrDefault(f => f.Key == BaseOf(key)) is var field
            && field.Key != null ? field.Default : double.NaN;

    public static (string Dependency, string Place)? FieldPlace(string key)
    {
        var field = Fields.FirstOrDefault(f => f.Key == BaseOf(key));
        // A null Key means no row matched, e.g. "sh" or "pt.res", so the pair is null.
        if (field.Key == null)
        {
            return null;
        }
        return (field.G.Dependency, field.G.Place);
    }

    /// <summary>
    /// 值的依赖类别：cu.* 与 q.* 属杯底参考（cup），mv.lift 属视图（view），
    /// out.rot 属输出（out），其余属几何（geo）。
    /// </summary>
    public static string? FieldDependency(string key)
    {
        // Works by prefix on any key, not from the table's Dependency column: "cu.kind" and
        // "q.src" give "cup", while "sh", "pt.res" and "pt.x" give "geo". Every path returns a
        // non-null string.
        key = BaseOf(key);
        if (key.StartsWith("cu.", StringComparison.Ordinal)
            || key.StartsWith("q.", StringComparison.Ordinal)) return "cup";
        return key switch
        {
            "mv.lift" => "view",
            "out.rot" => "out",
            _ => "geo"
        };
    }

    /// <summary>
    /// 记录卡的条件表：键、标签、分组，以及是否属于检查、打印、放置、使用记录。
    /// </summary>
    public static IReadOnlyList<(string Key, string Label, string Section, bool Check, bool Print,
        bool Assembly, bool Usage)> RecordConditions { get; } =
        [
            ("geo.body", "杯垫本体几何（制造签名）", "几何身份", true, true, true, true),
            ("x.body", "外形与截面（外径或外宽长、外圆角、底厚、边框带宽、边高）", "结构", true, true, true, true),
            ("x.pat", "图案（方式、位置、来源与内容身份、尺寸与参数）", "图案", true, true, true, true),
            ("cu.use", "采用杯底参考", "杯底参考", true, false, true, true),
            ("cu.src", "杯底参考来源", "杯底参考", true, false, true, true),
            ("x.cup", "杯底类型、尺寸、凹腔或圆角、声明误差与下部已知高度", "杯底参考", true, false, true, true),
            ("x.pos", "杯底相对位置、角度、明确采用的抬升与位置误差", "杯底参考", true, false, true, true),
            ("q.src", "合力投影来源", "合力投影", true, false, true, true),
            ("x.q", "合力投影与误差（假设）", "合力投影", true, false, true, true),
            ("x.proc", "支持的放置过程", "过程", true, false, true, false),
            ("out.pose", "输出姿态", "打印条件", true, true, false, false),
            ("out.rot", "输出转角", "打印条件", true, true, false, false),
            ("pr.mat", "打印材料", "打印条件", false, true, false, false),
            ("pr.dev", "打印设备", "打印条件", false, true, false, false),
            ("pr.proc", "打印工艺（喷嘴、层高、壁数、填充、姿态、表面处理）", "打印条件", false, true, false, false),
            ("as.mat", "放置件材料", "放置条件", false, false, true, false),
            ("as.dev", "放置件打印设备", "放置条件", false, false, true, false),
            ("as.proc", "放置件打印工艺", "放置条件", false, false, true, false),
            ("as.cup", "实际杯具（实物描述）", "放置条件", false, false, true, false),
            ("as.how", "放置方式（竖直下放、滑入、单手等）", "放置条件", false, false, true, false),
            ("ev.mat", "使用件材料", "使用条件", false, false, false, true),
            ("ev.dev", "使用件打印设备", "使用条件", false, false, false, true),
            ("ev.proc", "使用件打印工艺", "使用条件", false, false, false, true),
            ("ev.cup", "使用杯具", "使用条件", false, false, false, true),
            ("ev.temp", "温度条件（杯内液体温度、环境温度）", "使用条件", false, false, false, true),
            ("ev.surf", "桌面与环境（干／湿、材质）", "使用条件", false, false, false, true),
            ("ev.when", "放置时间与次数", "使用条件", false, false, false, true)
        ];

    /// <summary>旧文件遗留的缺项键。</summary>
    public static IReadOnlyList<string> LegacyMissingKeys { get; } = ["x.body"];

    /// <summary>条件表的按记录取子集（检查卡 ck，打印卡 pr，放置卡 as，使用卡 ev）。</summary>
    public static bool ConditionIn((string Key, string Label, string Section, bool Check, bool Print,
        bool Assembly, bool Usage) row, string kind) => kind switch
    {
        "ck" => row.Check,
        "pr" => row.Print,
        "as" => row.Assembly,
        _ => row.Usage
    };

    /// <summary>记录卡的条件快照成员。</summary>
    public static IReadOnlyList<string> RecordKeys(string kind)
    {
        // Keeps `RecordConditions` order. Example: "pr" gives geo.body, x.body, x.pat, out.pose,
        // out.rot, pr.mat, pr.dev, pr.proc. An unknown kind gets the usage ("ev") set.
        var keys = new List<string>();
        keys.AddRange(RecordConditions.Where(row => ConditionIn(row, kind)).Select(row => row.Key));
        return keys;
    }

    /// <summary>
    /// 键的证据角色：条件表中的键为 Condition；id.log、各记录状态与隐藏字段为 Record；
    /// 记录内容、cu.show 与 mv.lift 为 Excluded；其余为 Geometry。
    /// </summary>
    public static PatternCoasterEvidenceRole EvidenceRole(string id)
    {
        // Uses `BaseOf`, so "cu.Do.set" is classified like "cu.Do" as Geometry.
        var key = BaseOf(id);
        // The condition test runs first, so keys such as "pr.dev" or "as.cup" are Condition even
        // though they are also record text keys.
        if (RecordConditions.Any(c => c.Key == key)) return PatternCoasterEvidenceRole.Condition;
        if (key == "id.log" || EvidenceKinds.Any(k => key == k + ".st"
            || RecordHiddenSuffixes.Any(s => key == k + "." + s)))
        {
            return PatternCoasterEvidenceRole.Record;
        }
        // Record content such as "pr.obs" or "ev.lim", and the two display-only keys, are
        // Excluded. Everything left, including "sh", "pt.res" and "cu.kind", is Geometry.
        var excluded = RecordContentKeys.Contains(key)
            || key is "cu.show" or "mv.lift";
        return excluded ? PatternCoasterEvidenceRole.Excluded
            : PatternCoasterEvidenceRole.Geometry;
    }

    /// <summary>
    /// `choices` becomes the allowed-value list; the default value is not checked against it.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value,
        string[] choices) =>
        new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value),
            AllowedValues: choices);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));

    /// <summary>
    /// `max` is passed through as the text length limit.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, int max,
            string value = "") =>
        new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value),
            null, null, null, null, 1, null, max, false);
}
