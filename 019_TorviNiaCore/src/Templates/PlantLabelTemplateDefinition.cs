/*
 * Defines the built-in plant-label template as static tables plus lookup helpers. Parameters turns
 * the choice and flag parameters, the Fields table of numeric parameters and the evidence-record
 * parameters into descriptors, and Definition materializes that sequence once. Presets start from
 * those descriptor defaults and override a few values per preset id, and SetOptional and
 * FillMissingSources patch a value dictionary afterwards. Each optional numeric field is paired
 * with a boolean id made by appending ".set", and BaseOf folds such ids back so that label, place,
 * style and evidence lookups treat both ids alike. EvidenceRole and RecordKeys sort ids into
 * geometry, record-condition, record-bookkeeping and excluded groups, while the style and pose
 * helpers treat unrecognized input like S01 or the back pose.
 */
namespace TorviNia.Core.Templates;

using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

/// <summary>
/// Static initializers run in textual order, and Definition calls Parameters eagerly, so every list
/// and table that Parameters reads must stay declared above Definition or it will still be null
/// during that call.
/// </summary>
public static class PlantLabelTemplateDefinition
{
    public const int LayoutPolicyVersion = 1;

    public const int GeometryVersion = 1;

    public const int EvidenceFormat = 1;

    public const string TemplateId = "garden.plant-label";
    public const string GeneratorId = "builtin.plant-label";
    public const string BodyRole = "body";
    public const string InsertRole = "insert";
    /// <summary>
    /// Appended to an optional field key to form its companion boolean id, so "en.d" pairs with
    /// "en.d.set".
    /// </summary>
    public const string SetSuffix = ".set";
    public const double DefaultEnvelopeMaximum = 90d;
    public const double NumericEpsilon = 1e-07;
    public const double NearTolerance = 0.01;
    public const double LengthTolerance = 0.0005;
    public const double AreaTolerance = 0.01;
    /// <summary>
    /// Length limit for the main and sub text slots; Text receives these slots with scalars set and
    /// so passes 32 * 4 = 128 as the limit argument.
    /// </summary>
    public const int TextMaximum = 32;
    public const double MinimumTextHeight = 3d;
    public const double ResidualMinimum = 0.6;
    public const double StemMinimum = 3d;
    public const double TipMinimum = 0.8;
    public const double WallMinimum = 1.2;
    public const double BackMinimum = 0.8;
    public const double LipMinimum = 0.8;
    public const double CoverMinimum = 1d;
    public const double StopMinimum = 1.2;
    public const double TabExposeMinimum = 2d;
    public const double FitTight = 0.2;
    public const double ExitMargin = 2d;
    public const double SoilStart = 5d;
    public const double InsertCorner = 0.5;
    public const double TabCorner = 2d;
    public const string MainSlot = "tx.m";
    public const string SubSlot = "tx.s";
    public const string HanReferenceSlot = "ref.han";
    public const string LatinReferenceSlot = "ref.lat";
    public const string HanReference = "国";
    public const string LatinReference = "H";
    /// <summary>
    /// Limit for each record text key such as pr.obs; the cond and prev hidden fields and id.log
    /// use EvidenceSnapshotMaximum instead.
    /// </summary>
    public const int EvidenceTextMaximum = 500;
    public const int EvidenceSnapshotMaximum = 8000;
    public const int IdentityLogMaximum = 8;

    /// <summary>
    /// S03 is the only style with a separate insert member in Members; StyleName and StyleUsage map
    /// any other string the way they map S01.
    /// </summary>
    public static IReadOnlyList<string> Styles { get; } = ["S01", "S02", "S03"];

    public static IReadOnlyList<string> ArrowDirections { get; } = ["right", "left"];

    public static IReadOnlyList<string> Aligns { get; } = ["center", "left", "right"];

    public static IReadOnlyList<string> TextModes { get; } = ["auto", "manual"];

    public static IReadOnlyList<string> Reliefs { get; } = ["raised", "engraved"];

    /// <summary>
    /// "unrec" is absent from SelectableSources; within this class only FillMissingSources assigns
    /// it, to dictionaries that have no en.src entry.
    /// </summary>
    public static IReadOnlyList<string> Sources { get; } = ["demo", "user", "meas", "unrec"];

    public static IReadOnlyList<string> SelectableSources { get; } = ["demo", "user", "meas"];

    public static IReadOnlyList<string> BodyPoses { get; } = ["back", "diag"];

    /// <summary>
    /// The insert offers only the back pose, while the body also allows "diag", which PoseFrame
    /// turns into a 45° frame.
    /// </summary>
    public static IReadOnlyList<string> InsertPoses { get; } = ["back"];

    public static IReadOnlyList<string> EvidenceStates { get; } = ["none", "rec"];

    public static IReadOnlyList<string> EvidenceMaterials { get; } = ["PLA", "PETG", "ASA", "other"];

    /// <summary>
    /// Each kind prefixes a block of parameters in Parameters (status, material, text keys, hidden
    /// fields) and selects a condition list in RecordKeys.
    /// </summary>
    public static IReadOnlyList<string> EvidenceKinds { get; } = ["pr", "as", "ev"];

    /// <summary>
    /// The prefix before the first dot decides which kind's block a key is emitted in, e.g. "pr."
    /// gives pr.dev, pr.proc and pr.obs.
    /// </summary>
    public static IReadOnlyList<string> RecordTextKeys { get; } =
    [
        "pr.dev", "pr.proc", "pr.obs", "as.dev", "as.proc", "as.cnt", "as.obs", "as.lim",
        "ev.dev", "ev.proc", "ev.plant", "ev.place", "ev.test", "ev.when", "ev.read", "ev.weather", "ev.hold", "ev.obs", "ev.lim"
    ];

    /// <summary>
    /// EvidenceRole marks these as Excluded; the remaining text keys (device, process, plant,
    /// place) appear in RecordConditions and so are classified as Condition.
    /// </summary>
    public static IReadOnlyList<string> RecordContentKeys { get; } =
    [
        "pr.obs", "as.cnt", "as.obs", "as.lim", "ev.test", "ev.when", "ev.read", "ev.weather", "ev.hold", "ev.obs", "ev.lim"
    ];

    /// <summary>
    /// Joined to each evidence kind to form bookkeeping text ids such as pr.sig; HiddenLimit caps
    /// their length and EvidenceRole classifies them as Record.
    /// </summary>
    public static IReadOnlyList<string> RecordHiddenSuffixes { get; } = ["fmt", "cond", "sig", "lk", "prev"];

    /// <summary>
    /// One row per numeric parameter, emitted in this order by Parameters. A null Optional means
    /// the field has no companion flag; true or false makes it optional and becomes the default of
    /// its ".set" flag. Styles is a space-separated list of style codes that FieldStyles splits.
    /// Min may be negative, as for the c.w and c.z clearances and the obstacle coordinates.
    /// </summary>
    private static readonly (string Key, string Label, string Unit, double Default, double Min, double Max, bool? Optional,
        double Step, string Group, string Section, string Styles)[] Fields =
    [
        ("h.W", "牌头宽", "mm", 38, 10, 600, null, 1, "shape", "main", "S01 S02"),
        ("h.H", "牌头高", "mm", 24, 8, 600, null, 1, "shape", "main", "S01 S02"),
        ("h.t", "板厚", "mm", 2.4, 0.8, 20, null, 0.1, "shape", "main", "S01 S02"),
        ("h.r", "牌头圆角", "mm", 3, 0, 50, null, 0.5, "shape", "more", "S01 S02"),
        ("h.tip", "箭尖区长", "mm", 10, 2, 300, null, 1, "shape", "main", "S02"),
        ("h.tr", "箭尖圆润", "mm", 1.5, 0.3, 20, null, 0.1, "shape", "more", "S02"),
        ("s.L", "插杆长 Ls", "mm", 56, 10, 600, null, 1, "shape", "main", "S01 S02 S03"),
        ("s.w", "杆宽", "mm", 8, 2, 100, null, 1, "shape", "more", "S01 S02 S03"),
        ("s.tp", "渐缩段长", "mm", 12, 0, 300, null, 1, "shape", "more", "S01 S02 S03"),
        ("s.bt", "钝端宽", "mm", 1.6, ResidualMinimum, 20, null, 0.1, "shape", "more", "S01 S02 S03"),
        ("s.rf", "连接过渡圆角", "mm", 2, 0, 20, null, 0.1, "shape", "more", "S01 S02 S03"),
        ("s.t", "插杆厚", "mm", 2.4, 0.8, 20, null, 0.1, "shape", "more", "S03"),
        ("i.W", "插片基板宽 Wi", "mm", 36, 6, 560, null, 1, "shape", "main", "S03"),
        ("i.H", "插片基板高 Hi", "mm", 22, 6, 560, null, 1, "shape", "main", "S03"),
        ("i.T", "插片基板厚 Ti", "mm", 1.6, ResidualMinimum, 10, null, 0.1, "shape", "main", "S03"),
        ("i.ew", "取片耳宽", "mm", 12, 2, 200, null, 1, "fit", "fit", "S03"),
        ("i.eh", "取片耳高", "mm", 5, 0, 100, null, 0.1, "fit", "fit", "S03"),
        ("c.w", "宽度总间隙 Cw", "mm", 0.4, -2, 5, null, 0.05, "fit", "fit", "S03"),
        ("c.z", "厚度总间隙 Cz", "mm", 0.3, -2, 5, null, 0.05, "fit", "fit", "S03"),
        ("c.s", "左右实体边宽 s", "mm", 3.8, 0, 100, null, 0.1, "fit", "fit", "S03"),
        ("c.tb", "背板厚 tb", "mm", 1.8, 0, 20, null, 0.1, "fit", "fit", "S03"),
        ("c.tf", "前压边厚 tf", "mm", 1.2, 0, 20, null, 0.1, "fit", "fit", "S03"),
        ("c.b", "底止挡高 b", "mm", 2.4, 0, 100, null, 0.1, "fit", "fit", "S03"),
        ("c.u", "片顶至座顶 u", "mm", 1.6, 0, 100, null, 0.1, "fit", "fit", "S03"),
        ("c.p", "压边伸入量 p", "mm", 2.2, 0, 50, null, 0.1, "fit", "fit", "S03"),
        ("c.l", "前侧挡边高", "mm", 2, 0, 50, null, 0.1, "fit", "fit", "S03"),
        ("c.r", "插座外圆角", "mm", 2, 0, 20, null, 0.1, "fit", "fit", "S03"),
        ("tx.h", "主行字高", "mm", 6, 1, 200, null, 0.5, "text", "size", "S01 S02 S03"),
        ("tx.sh", "副行字高", "mm", 4, 1, 200, null, 0.5, "text", "size", "S01 S02 S03"),
        ("tx.g", "行距", "mm", 1.5, 0, 50, null, 0.1, "text", "size", "S01 S02 S03"),
        ("tx.mg", "文字边距", "mm", 2, 0, 50, null, 0.1, "text", "size", "S01 S02 S03"),
        ("tx.e", "凸高", "mm", ResidualMinimum, 0.1, 10, null, 0.05, "text", "relief", "S01 S02 S03"),
        ("tx.d", "凹深", "mm", 0.5, 0.05, 20, null, 0.05, "text", "relief", "S01 S02 S03"),
        ("en.d", "插入深度 d", "mm", 35, 0, 600, true, 1, "fit", "env", "S01 S02 S03"),
        ("en.D", "土面至盆底 D", "mm", 45, 0, 2000, true, 1, "fit", "env", "S01 S02 S03"),
        ("en.rh", "阅读净高目标", "mm", 25, 0, 600, false, 1, "fit", "env", "S01 S02 S03"),
        ("eo.x0", "土中障碍 X 起", "mm", -3, -600, 600, null, 0.1, "fit", "env", "S01 S02 S03"),
        ("eo.x1", "土中障碍 X 止", "mm", 3, -600, 600, null, 0.1, "fit", "env", "S01 S02 S03"),
        ("eo.d0", "障碍上缘深度", "mm", 20, 0, 2000, null, 0.1, "fit", "env", "S01 S02 S03"),
        ("eo.d1", "障碍下缘深度", "mm", 24, 0, 2000, null, 0.1, "fit", "env", "S01 S02 S03"),
        ("eo.z0", "土中障碍 Z 起", "mm", -5, -600, 600, null, 0.1, "fit", "env", "S01 S02 S03"),
        ("eo.z1", "土中障碍 Z 止", "mm", 8, -600, 600, null, 0.1, "fit", "env", "S01 S02 S03"),
        ("io.x0", "装入障碍 X 起", "mm", 10, -600, 600, null, 0.1, "fit", "path", "S03"),
        ("io.x1", "装入障碍 X 止", "mm", 12, -600, 600, null, 0.1, "fit", "path", "S03"),
        ("io.y0", "装入障碍 Y 起", "mm", 25.2, -600, 600, null, 0.1, "fit", "path", "S03"),
        ("io.y1", "装入障碍 Y 止", "mm", 25.8, -600, 600, null, 0.1, "fit", "path", "S03"),
        ("io.z0", "装入障碍 Z 起", "mm", 2, -600, 600, null, 0.1, "fit", "path", "S03"),
        ("io.z1", "装入障碍 Z 止", "mm", 3.4, -600, 600, null, 0.1, "fit", "path", "S03"),
    ];

    public static IReadOnlyList<string> NumberKeys { get; } = [.. Fields.Select(f => f.Key)];

    /// <summary>
    /// Evaluates to en.d, en.D and en.rh, the only rows with a non-null Optional; OptionalSet below
    /// gives ordinal, case-sensitive membership checks for IsOptional and IsSetId.
    /// </summary>
    public static IReadOnlyList<string> OptionalKeys { get; } = [.. Fields.Where(f => f.Optional is not null).Select(f => f.Key)];

    private static readonly HashSet<string> OptionalSet = new(OptionalKeys, StringComparer.Ordinal);

    /// <summary>
    /// Covers all fourteen top-level enum and boolean parameters emitted first by Parameters, flags
    /// such as tx.on and io.use included; it excludes the ".set" flags and the evidence .st and
    /// .mat choices.
    /// </summary>
    public static IReadOnlyList<string> ChoiceKeys { get; } =
    [
        "style", "ar.dir", "tx.on", "tx.son", "tx.al", "tx.mode", "tx.rel", "en.use", "en.src", "en.Duse", "en.ob", "io.use", "o.pb", "o.pi"
    ];

    /// <summary>
    /// Every entry here, and in the two obstacle lists below, is a key of a Fields row.
    /// </summary>
    public static IReadOnlyList<string> FitKeys { get; } = ["c.w", "c.z", "c.s", "c.tb", "c.tf", "c.b", "c.u", "c.p", "c.l", "c.r", "i.ew", "i.eh"];

    public static IReadOnlyList<string> SoilObstacleKeys { get; } = ["eo.x0", "eo.x1", "eo.d0", "eo.d1", "eo.z0", "eo.z1"];

    public static IReadOnlyList<string> InsertObstacleKeys { get; } = ["io.x0", "io.x1", "io.y0", "io.y1", "io.z0", "io.z1"];

    /// <summary>
    /// The two values PoseKey can return.
    /// </summary>
    public static IReadOnlyList<string> AllPoses { get; } = ["back-down", "back-down-diag"];

    /// <summary>
    /// Its three vectors are unit length and mutually perpendicular.
    /// </summary>
    public static CadRigidPose UprightFrame { get; } = new CadRigidPose(
        CadVector3.Zero, new CadVector3(1d, 0d, 0d), new CadVector3(0d, 0d, 1d), new CadVector3(0d, -1d, 0d));

    /// <summary>
    /// CreatePreset accepts only these ids; PresetName, PresetStyle and PresetAliases return
    /// F21-A's values for any other id without raising an error.
    /// </summary>
    public static IReadOnlyList<string> PresetIds { get; } = ["F21-A", "F21-B", "F21-C"];

    public static IReadOnlyList<string> FamilyAliases { get; } =
        ["植物标签", "植物牌", "园艺标签", "插土牌", "花名牌", "花名", "花牌", "plant label", "plant marker"];

    /// <summary>
    /// Built once from Parameters, so the descriptor order, and with it CreatePreset's starting
    /// values, follows the order in which Parameters yields them.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new ParametricTemplateDefinition(
        "builtin",
        TemplateId,
        1,
        GeneratorId,
        1,
        1,
        "植物标签",
        "直插牌、箭头牌与可换插片三款同一参数体系；真实字形凸出或凹刻、插杆与牌头连续实体、可换插片共用一份插片尺寸与配合，按真实材料层检查装入、插土与盆底；土中保持、换片、阅读与耐候未经实物验证",
        ["garden", "lifestyle"],
        ["plant-label", "plant", "label"],
        TemplateResultKind.GeneratedMesh,
        TemplateLifecycleState.Experimental,
        TemplateSourceKind.BuiltIn,
        [.. Parameters()],
        "Pp.Brush.Brand.Surface",
        "template.plant-label",
        "Proprietary",
        null,
        null,
        true);

    /// <summary>
    /// Print, Assembly and Use choose which record kind lists a key in RecordKeys; c.w, for
    /// example, appears for "pr" and "as" but not for "ev". Every key here is classified as
    /// Condition by EvidenceRole, including keys such as geo.body and x.th that Parameters never
    /// emits.
    /// </summary>
    public static IReadOnlyList<(string Key, string Label, string Group, bool Print, bool Assembly, bool Use)> RecordConditions { get; } =
    [
        ("geo.body", "本体几何（牌体／插座）", "几何身份", true, true, true),
        ("geo.insert", "插片几何（含文字）", "几何身份", true, false, true),
        ("style", "款式", "款式与尺寸", true, true, true),
        ("ar.dir", "箭头方向", "款式与尺寸", true, false, true),
        ("h.W", "牌头宽", "款式与尺寸", true, false, true),
        ("h.H", "牌头高", "款式与尺寸", true, false, true),
        ("h.t", "板厚", "款式与尺寸", true, false, true),
        ("s.L", "插杆长 Ls", "插杆", true, false, true),
        ("s.w", "杆宽", "插杆", true, false, true),
        ("s.t", "插杆厚", "插杆", true, false, true),
        ("i.W", "插片基板宽 Wi", "插片与配合", true, true, true),
        ("i.H", "插片基板高 Hi", "插片与配合", true, true, true),
        ("i.T", "插片基板厚 Ti", "插片与配合", true, true, true),
        ("c.w", "宽度总间隙 Cw", "插片与配合", true, true, false),
        ("c.z", "厚度总间隙 Cz", "插片与配合", true, true, false),
        ("c.s", "左右实体边宽 s", "插片与配合", true, true, false),
        ("c.tb", "背板厚 tb", "插片与配合", true, true, false),
        ("c.tf", "前压边厚 tf", "插片与配合", true, true, false),
        ("c.b", "底止挡高 b", "插片与配合", true, true, false),
        ("c.u", "片顶至座顶 u", "插片与配合", true, true, false),
        ("c.p", "压边伸入量 p", "插片与配合", true, true, false),
        ("c.l", "前侧挡边高", "插片与配合", true, true, false),
        ("i.ew", "取片耳宽", "插片与配合", true, true, false),
        ("i.eh", "取片耳高", "插片与配合", true, true, false),
        ("tx.on", "主行", "文字与字体", true, false, true),
        (MainSlot, "主行文字", "文字与字体", true, false, true),
        ("tx.son", "副行", "文字与字体", true, false, true),
        (SubSlot, "副行文字", "文字与字体", true, false, true),
        ("tx.f", "字体", "文字与字体", true, false, true),
        ("x.th", "主行实际字高", "文字与字体", true, false, true),
        ("tx.rel", "文字方式（凸／凹）", "文字与字体", true, true, true),
        ("x.rh", "凸高／凹深", "文字与字体", true, true, true),
        ("x.fit", "凸字沿装入方向的轮廓", "文字与字体", false, true, false),
        ("en.use", "采用土面与插入深度", "使用环境", false, false, true),
        ("en.src", "环境数据来源", "使用环境", false, false, true),
        ("en.d", "插入深度 d", "使用环境", false, false, true),
        ("en.Duse", "采用盆底", "使用环境", false, false, true),
        ("en.D", "土面至盆底 D", "使用环境", false, false, true),
        ("en.rh", "阅读净高目标", "使用环境", false, false, true),
        ("en.ob", "采用土中障碍", "使用环境", false, false, true),
        ("eo.x0", "土中障碍 X 起", "使用环境", false, false, true),
        ("eo.x1", "土中障碍 X 止", "使用环境", false, false, true),
        ("eo.d0", "障碍上缘深度", "使用环境", false, false, true),
        ("eo.d1", "障碍下缘深度", "使用环境", false, false, true),
        ("eo.z0", "土中障碍 Z 起", "使用环境", false, false, true),
        ("eo.z1", "土中障碍 Z 止", "使用环境", false, false, true),
        ("io.use", "采用装入障碍", "换片环境", false, true, false),
        ("io.x0", "装入障碍 X 起", "换片环境", false, true, false),
        ("io.x1", "装入障碍 X 止", "换片环境", false, true, false),
        ("io.y0", "装入障碍 Y 起", "换片环境", false, true, false),
        ("io.y1", "装入障碍 Y 止", "换片环境", false, true, false),
        ("io.z0", "装入障碍 Z 起", "换片环境", false, true, false),
        ("io.z1", "装入障碍 Z 止", "换片环境", false, true, false),
        ("o.pb", "本体输出姿态", "打印条件", true, true, true),
        ("o.pi", "插片输出姿态", "打印条件", true, true, true),
        ("pr.mat", "打印材料", "打印条件", true, false, false),
        ("pr.dev", "打印设备", "打印条件", true, false, false),
        ("pr.proc", "打印工艺（层高、壁数、填充等）", "打印条件", true, false, false),
        ("as.mat", "装配件材料", "装配条件", false, true, false),
        ("as.dev", "装配件打印设备", "装配条件", false, true, false),
        ("as.proc", "装配件打印工艺", "装配条件", false, true, false),
        ("ev.mat", "用途件材料", "使用条件", false, false, true),
        ("ev.dev", "用途件打印设备", "使用条件", false, false, true),
        ("ev.proc", "用途件打印工艺", "使用条件", false, false, true),
        ("ev.plant", "植物与盆", "使用条件", false, false, true),
        ("ev.place", "摆放位置（室内／室外、日照）", "使用条件", false, false, true),
    ];

    public static IReadOnlyList<string> LegacyMissingKeys { get; } = ["x.fit", "eo.z0", "eo.z1", "io.z0", "io.z1"];

    public static bool IsOptional(string key) => OptionalSet.Contains(key);

    public static string SetId(string key) => key + SetSuffix;

    /// <summary>
    /// True only for an optional base plus the suffix: "en.d.set" passes, while "h.W.set" and
    /// "en.d" do not.
    /// </summary>
    public static bool IsSetId(string id) =>
        id.EndsWith(SetSuffix, StringComparison.Ordinal) && OptionalSet.Contains(id[..^SetSuffix.Length]);

    /// <summary>
    /// Strips the suffix only when IsSetId holds, so "h.W.set" comes back unchanged.
    /// </summary>
    public static string BaseOf(string id) => IsSetId(id) ? id[..^SetSuffix.Length] : id;

    /// <summary>
    /// The body always comes first; only S03 adds the insert.
    /// </summary>
    public static IReadOnlyList<string> Members(string style)
    {
        if (style == "S03")
            return [BodyRole, InsertRole];
        return [BodyRole];
    }

    /// <summary>
    /// The insert name does not depend on style; any other role string gets the body name for the
    /// given style.
    /// </summary>
    public static string RoleName(string role, string style)
    {
        if (role == InsertRole)
            return "文字插片";
        return style == "S03" ? "插座连插杆" : "牌体（牌头连插杆）";
    }

    public static string StyleName(string style) => style switch
    {
        "S02" => "箭头牌",
        "S03" => "可换插片",
        _ => "直插牌"
    };

    /// <summary>
    /// For S03 the result is the InsertRole value "insert".
    /// </summary>
    public static string StyleUsage(string style) => style switch
    {
        "S02" => "arrow",
        "S03" => InsertRole,
        _ => "straight"
    };

    /// <summary>
    /// Only the exact string "diag" selects the diagonal key.
    /// </summary>
    public static string PoseKey(string pose) => pose == "diag" ? "back-down-diag" : "back-down";

    /// <summary>
    /// half is sqrt(0.5) ≈ 0.7071, so (0.7071, 0.7071, 0) and (-0.7071, 0.7071, 0) are
    /// perpendicular unit vectors, a 45° turn about Z with (0, 0, 1) unchanged; "back" and any
    /// other value return Identity.
    /// </summary>
    public static CadRigidPose PoseFrame(string pose)
    {
        double half = Math.Sqrt(0.5);
        if (pose != "diag")
            return CadRigidPose.Identity;
        return new CadRigidPose(
            CadVector3.Zero, new CadVector3(half, half, 0d), new CadVector3(-half, half, 0d), new CadVector3(0d, 0d, 1d));
    }

    public static string PresetName(string presetId) => presetId switch
    {
        "F21-B" => "F21-B 箭头牌",
        "F21-C" => "F21-C 可换插片",
        _ => "F21-A 直插牌"
    };

    public static string PresetStyle(string presetId) => presetId switch
    {
        "F21-B" => "S02",
        "F21-C" => "S03",
        _ => "S01"
    };

    /// <summary>
    /// Example: F21-C maps to S03, which maps to "insert".
    /// </summary>
    public static string PresetUsage(string presetId) => StyleUsage(PresetStyle(presetId));

    public static IReadOnlyList<string> PresetAliases(string presetId)
    {
        switch (presetId)
        {
            case "F21-B":
                return ["箭头", "指路", "方向牌", "plant marker"];
            case "F21-C":
                return ["可换", "插片", "换片", "标签插座"];
            default:
                return ["直插", "植物牌", "插土牌", "plant label"];
        }
    }

    /// <summary>
    /// FirstOrDefault returns a default tuple with a null Key when no row matches, so non-numeric
    /// keys get a step of 1; ".set" ids are not folded to their base here.
    /// </summary>
    public static double FieldStep(string key)
    {
        var field = Fields.FirstOrDefault(f => f.Key == key);
        return field.Key is null ? 1d : field.Step;
    }

    /// <summary>
    /// Yields the top-level choices, flags and texts first, then each numeric field followed by its
    /// flag if it is optional, then one block per evidence kind, and id.log last.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Choice("style", "款式", "S01", Styles.ToArray());
        yield return Choice("ar.dir", "箭头方向", "right", ArrowDirections.ToArray());
        yield return Flag("tx.on", "主行", true);
        yield return Text(MainSlot, "主行文字", TextMaximum, "薄荷", true);
        yield return Flag("tx.son", "副行", false);
        yield return Text(SubSlot, "副行文字", TextMaximum, "", true);
        // Built directly rather than through Text so it carries its own second string distinct
        // from the label, an empty default and a 512 limit.
        yield return new TemplateParameterDescriptor(
            "tx.f", TemplateParameterKind.Text, "字体", "由宿主解析真实字体字面", new TemplateTextValue(string.Empty),
            null, null, null, null, 1, null, 512, false, false, true, null, null, null, null, true, false);
        yield return Choice("tx.al", "对齐", "center", Aligns.ToArray());
        yield return Choice("tx.mode", "字高方式", "auto", TextModes.ToArray());
        yield return Choice("tx.rel", "文字方式", "raised", Reliefs.ToArray());
        yield return Flag("en.use", "采用土面与插入深度", true);
        yield return Choice("en.src", "环境数据来源", "demo", Sources.ToArray());
        yield return Flag("en.Duse", "采用盆底深度", true);
        yield return Flag("en.ob", "采用土中障碍", false);
        yield return Flag("io.use", "采用装入障碍", false);
        yield return Choice("o.pb", "本体输出姿态", "back", BodyPoses.ToArray());
        yield return Choice("o.pi", "插片输出姿态", "back", InsertPoses.ToArray());

        foreach (var field in Fields)
        {
            yield return new TemplateParameterDescriptor(
                field.Key, TemplateParameterKind.Number, field.Label, field.Label, new TemplateNumberValue(field.Default),
                field.Unit, field.Min, field.Max, field.Step, 4, null, null, true, false, true, null, null, null, null, true, false);
            // en.d and en.D get flags that default to true and en.rh one that defaults to false;
            // rows with a null Optional get no flag.
            if (field.Optional is bool isSet)
                yield return Flag(SetId(field.Key), field.Label + "（已输入）", isSet);
        }

        // For "as" this yields as.st, as.mat, as.dev, as.proc, as.cnt, as.obs, as.lim, then as.fmt
        // through as.prev.
        foreach (var kind in EvidenceKinds)
        {
            yield return Choice(kind + ".st", RecordName(kind), "none", EvidenceStates.ToArray());
            var materialLabel = kind switch
            {
                "pr" => "打印材料",
                "as" => "装配件材料",
                _ => "用途件材料"
            };
            // Every kind starts with PETG as its material.
            yield return Choice(kind + ".mat", materialLabel, "PETG", EvidenceMaterials.ToArray());
            foreach (var key in RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
                yield return Text(key, RecordFieldLabel(key), EvidenceTextMaximum);
            foreach (var suffix in RecordHiddenSuffixes)
                yield return Text(kind + "." + suffix, HiddenLabel(RecordName(kind), suffix), HiddenLimit(suffix));
        }

        yield return Text("id.log", "生成身份迁移记录", EvidenceSnapshotMaximum);
    }

    /// <summary>
    /// "ev" and any unrecognized kind share the last name.
    /// </summary>
    public static string RecordName(string kind) => kind switch
    {
        "pr" => "实际打印记录",
        "as" => "实物装配／换片记录",
        _ => "用途／阅读／耐候记录"
    };

    /// <summary>
    /// The default arm covers ev.lim and any unrecognized key; as.lim has an explicit arm with the
    /// same text.
    /// </summary>
    private static string RecordFieldLabel(string key) => key switch
    {
        "pr.dev" => "打印设备",
        "pr.proc" => "打印工艺",
        "pr.obs" => "打印观察",
        "as.dev" => "装配件打印设备",
        "as.proc" => "装配件打印工艺",
        "as.cnt" => "换片次数",
        "as.obs" => "插拔观察",
        "as.lim" => "限制",
        "ev.dev" => "用途件打印设备",
        "ev.proc" => "用途件打印工艺",
        "ev.plant" => "植物与盆",
        "ev.place" => "摆放位置",
        "ev.test" => "测试条件",
        "ev.when" => "测试时间",
        "ev.read" => "阅读观察",
        "ev.weather" => "耐候观察",
        "ev.hold" => "土中保持观察",
        "ev.obs" => "其它观察",
        _ => "限制"
    };

    /// <summary>
    /// A switch expression binds tighter than +, so the result is the record name followed by the
    /// suffix label; "prev" and unrecognized suffixes take the last arm.
    /// </summary>
    private static string HiddenLabel(string record, string suffix) => record + suffix switch
    {
        "fmt" => "快照格式",
        "cond" => "链接时的条件快照",
        "sig" => "条件快照散列",
        "lk" => "链接信息",
        _ => "上一次链接的状态与原因"
    };

    /// <summary>
    /// cond, prev and unrecognized suffixes fall through to EvidenceSnapshotMaximum, 8000.
    /// </summary>
    private static int HiddenLimit(string suffix) => suffix switch
    {
        "fmt" => 8,
        "sig" => 64,
        "lk" => 600,
        _ => EvidenceSnapshotMaximum
    };

    /// <summary>
    /// F21-A changes nothing beyond style, so this equals the descriptor defaults with style set to
    /// S01.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() => CreatePreset("F21-A");

    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // Validated here because the mapping helpers below silently fall back to F21-A.
        if (!PresetIds.Contains(presetId))
            throw new ArgumentException("未登记的 F21 代表款。", nameof(presetId));

        // ToDictionary builds a new dictionary on each call and throws if two descriptors share an
        // id.
        var values = Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);
        values["style"] = new TemplateEnumValue(PresetStyle(presetId));
        // Only the listed keys change; F21-A keeps the default main text from Parameters.
        switch (presetId)
        {
            case "F21-B":
                values["h.W"] = new TemplateNumberValue(46d);
                values["ar.dir"] = new TemplateEnumValue("right");
                values[MainSlot] = new TemplateTextValue("罗勒");
                break;
            case "F21-C":
                values["s.L"] = new TemplateNumberValue(54d);
                values[MainSlot] = new TemplateTextValue("番茄");
                break;
        }
        return values;
    }

    /// <summary>
    /// Throws ArgumentNullException for a null dictionary and ArgumentException for a key outside
    /// OptionalKeys.
    /// </summary>
    public static void SetOptional(IDictionary<string, TemplateParameterValue> values, string key, double? value)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (!IsOptional(key))
            throw new ArgumentException("不是选填字段。", nameof(key));
        // A null value leaves whatever number is already stored under the key, and only the flag
        // below marks it unset.
        if (value is double number)
            values[key] = new TemplateNumberValue(number);
        // The flag is written on every call, so SetOptional(values, "en.rh", 30) stores 30 and
        // sets en.rh.set to true.
        values[SetId(key)] = new TemplateBooleanValue(value.HasValue);
    }

    /// <summary>
    /// Returns true only when it added the entry.
    /// </summary>
    public static bool FillMissingSources(IDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Any existing en.src value is kept as it is, whichever source it names.
        if (values.ContainsKey("en.src"))
            return false;
        values["en.src"] = new TemplateEnumValue("unrec");
        return true;
    }

    /// <summary>
    /// Falls back from the numeric row label to the descriptor's LabelKey and then to the key
    /// itself; "en.d.set" resolves to en.d's row label rather than its flag's own label.
    /// </summary>
    public static string FieldLabel(string id)
    {
        var key = BaseOf(id);
        return Fields.FirstOrDefault(f => f.Key == key).Label
            ?? Definition.Parameters.FirstOrDefault(p => p.Id == key)?.LabelKey
            ?? key;
    }

    /// <summary>
    /// No BaseOf here; keys that are not Fields rows get an empty string.
    /// </summary>
    public static string FieldUnit(string key) => Fields.FirstOrDefault(f => f.Key == key).Unit ?? "";

    /// <summary>
    /// Keys that are not Fields rows give (NaN, NaN), which fails every comparison, so callers must
    /// test for it explicitly.
    /// </summary>
    public static (double, double) FieldRange(string key)
    {
        var field = Fields.FirstOrDefault(f => f.Key == key);
        return field.Key is not null ? (field.Min, field.Max) : (double.NaN, double.NaN);
    }

    /// <summary>
    /// Returns null for choice, flag and text ids; a ".set" id reports the group and section of its
    /// base field.
    /// </summary>
    public static (string, string)? FieldPlace(string key)
    {
        var field = Fields.FirstOrDefault(f => f.Key == BaseOf(key));
        if (field.Key is not null)
            return (field.Group, field.Section);
        return null;
    }

    /// <summary>
    /// "h.tip" gives ["S02"] and "i.W" gives ["S03"]; ids that are not numeric rows are treated as
    /// applying to every style.
    /// </summary>
    public static IReadOnlyList<string> FieldStyles(string key)
    {
        var field = Fields.FirstOrDefault(f => f.Key == BaseOf(key));
        if (field.Key is not null)
            return field.Styles.Split(' ', StringSplitOptions.None);
        return Styles;
    }

    /// <summary>
    /// "ev" and any other unrecognized kind get the Use list.
    /// </summary>
    public static IReadOnlyList<string> RecordKeys(string kind)
    {
        switch (kind)
        {
            case "pr":
                return [.. RecordConditions.Where(c => c.Print).Select(c => c.Key)];
            case "as":
                return [.. RecordConditions.Where(c => c.Assembly).Select(c => c.Key)];
            default:
                return [.. RecordConditions.Where(c => c.Use).Select(c => c.Key)];
        }
    }

    /// <summary>
    /// The checks run in order and the first match wins, so a key listed in RecordConditions is a
    /// Condition even if it also matches a later test; ".set" ids take the role of their base, so
    /// "en.d.set" is a Condition.
    /// </summary>
    public static PlantLabelEvidenceRole EvidenceRole(string id)
    {
        var key = BaseOf(id);
        if (RecordConditions.Any(c => c.Key == key))
            return PlantLabelEvidenceRole.Condition;
        // Matches id.log, each kind's .st status and the hidden suffix fields such as ev.lk.
        if (key == "id.log" || EvidenceKinds.Any(k => key == k + ".st" || RecordHiddenSuffixes.Any(s => key == k + "." + s)))
            return PlantLabelEvidenceRole.Record;
        if (key is "tx.al" or "tx.mode" or "tx.h" or "tx.sh" || RecordContentKeys.Contains(key))
            return PlantLabelEvidenceRole.Excluded;
        // Everything else is Geometry, including numeric fields absent from RecordConditions such
        // as h.r, c.r and tx.e.
        return PlantLabelEvidenceRole.Geometry;
    }

    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices) =>
        new TemplateParameterDescriptor(
            id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value),
            null, null, null, null, 1, choices, null, true, false, true, null, null, null, null, true, false);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new TemplateParameterDescriptor(
            id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value),
            null, null, null, null, 1, null, null, true, false, true, null, null, null, null, true, false);

    /// <summary>
    /// When scalars is true the limit argument becomes four times max and the flag is also
    /// forwarded as the final argument; other text parameters pass max unchanged.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, int max, string value = "", bool scalars = false) =>
        new TemplateParameterDescriptor(
            id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value),
            null, null, null, null, 1, null, scalars ? max * 4 : max, false, false, true, null, null, null, null, true, scalars);
}
