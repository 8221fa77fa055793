/*
 * Holds the static specification of the napkin-ring parametric template: version and budget
 * constants, the numeric field table, choice lists, record conditions, issue and block codes,
 * presets and output poses. FieldTable is the single source for numeric fields. FieldMap,
 * NumberKeys and the Number descriptors emitted by Parameters all derive from it, and the lookup
 * helpers read through FieldMap. Definition is built during static initialization by enumerating
 * Parameters, which reads the choice lists declared above it, so those initializers have to run
 * first. CreatePreset starts from every parameter's default and then overrides only the keys a
 * preset changes, while text, font and graphic helpers forward to HandStampTemplateDefinition.
 */
using System.Globalization;
using System.Text;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>F33 餐巾环模板的权威规格。</summary>
public static class NapkinRingTemplateDefinition
{
    /// <summary>
    /// Passed as the template identifier when Definition is constructed, together with GeneratorId
    /// and GeneratorVersion.
    /// </summary>
    public const string TemplateId = "kitchen-bath.napkin-ring";

    public const string GeneratorId = "builtin.napkin-ring";

    /// <summary>
    /// The single role of this template: AllRoles and MembersOf both return a list containing only
    /// this value.
    /// </summary>
    public const string BodyRole = "body";

    public const int GeneratorVersion = 1;

    public const int LayoutPolicyVersion = 1;

    public const int CheckRuleVersion = 1;

    public const int SvgRule = 1;

    public const int ImageRule = 1;

    public const int SourceFormat = 1;

    public const int EvidenceFormat = 1;

    public const int SnapshotFormat = 1;

    /// <summary>批量级来源键；不进入单件路由、条件快照或身份。</summary>
    public const string BatchSourceKey = "batch.src";

    /// <summary>输出结果元数据键。</summary>
    public const string OutputsMetadataKey = "f33.outputs";

    public const double NumEps = 0.0000001;

    /// <summary>
    /// Besides any external use, LeafRing uses this as the minimum distance between consecutive
    /// kept outline points, dropping near-duplicates after rounding.
    /// </summary>
    public const double AreaEps = 0.000001;

    /// <summary>
    /// Reused as the step value for the measured napkin-bundle fields (nk.D, nk.x, nk.eD and
    /// similar rows) in FieldTable.
    /// </summary>
    public const double ArcTol = 0.01;

    public const double CurveTol = 0.02;

    public const double MeshEps = 0.02;

    public const int TextBudget = 32;

    public const int BatchMax = 50;

    public const double RootMin = 4.0;

    public const double WallMin = 1.2;

    public const double MinLineWidth = 0.6;

    public const double DefaultMaxSize = 90.0;

    public const double BoreGap = 1.0;

    public const int SvgByteBudget = 2_000_000;

    public const int EdgeBudget = 60_000;

    public const int UnitBudget = 2000;

    public const int TraceByteBudget = 8_000_000;

    public const int DomainEvalCap = 900;

    /// <summary>
    /// Text length cap for the i.items, i.svg and tr parameters emitted by Parameters.
    /// </summary>
    public const int ContentMaximum = 4_000_000;

    /// <summary>
    /// Text length cap for the i.lib parameter.
    /// </summary>
    public const int KeyMaximum = 512;

    /// <summary>
    /// Text length cap for the t1.s name-text parameter.
    /// </summary>
    public const int TextSourceMaximum = 2000;

    public const int BatchSourceMaximum = 512;

    /// <summary>
    /// Cap applied to every visible record text field (ck.note, pr.obs and the others in
    /// RecordTextKeys).
    /// </summary>
    public const int EvidenceTextMaximum = 500;

    /// <summary>
    /// Cap for res.lost and id.log, and for the hidden cond and prev record fields, which reach it
    /// through the default branch of HiddenLimit.
    /// </summary>
    public const int EvidenceSnapshotMaximum = 8000;

    /// <summary>
    /// Cap for the hidden lk record field of each evidence kind.
    /// </summary>
    public const int EvidenceLinkMaximum = 1600;

    public const int IdentityLogMaximum = 8;

    public const int AssetVersion = 1;

    /// <summary>
    /// Default line index for MainSlot, and the line whose slots NameSlots reports.
    /// </summary>
    public const int NameLine = 1;

    public const string Process = "thread";

    /// <summary>
    /// Drives CreateDefaults, the default text of the preset parameter, the first entry of
    /// PresetIds and the shared branch of PresetBudget, so changing it moves the default preset
    /// everywhere at once.
    /// </summary>
    public const string RecommendedPresetId = "P01";

    /// <summary>
    /// The private label constants below are shared column values for FieldTable rows, so equal
    /// labels compare equal as strings.
    /// </summary>
    private const string Designed = "用户设计值";

    private const string Candidate = "候选（本轮设计细化）";

    private const string Authoritative = "权威";

    private const string CandidateAuthority = "候选（权威）";

    private const string ChangesBody = "改变 body 制造几何";

    private const string Reference = "参考";

    private const string AdoptCondition = "采用条件";

    private const string UseCheckOnly = "不改打印几何（只改用途检查）";

    private const string Observed = "观察";

    private const string ObservedProcess = "观察／过程";

    /// <summary>
    /// Each row describes one numeric parameter. Key, Label, Unit, Default, Min, Max, Tab, Group
    /// and Step are read elsewhere in this file. Keys must be unique, because FieldMap is built
    /// with ToDictionary and a duplicate would throw during type initialization. Row order becomes
    /// the order of the Number descriptors in Definition.
    /// </summary>
    private static readonly NapkinRingFieldSpec[] FieldTable =
    {
        new("h.D", "内径", "mm", 35, 10, 120, "shape", "bore", Designed, 1, "", Authoritative, "圆孔时生效", ChangesBody),
        new("h.A", "椭圆长轴", "mm", 40, 12, 120, "shape", "bore", Designed, 1, "", Authoritative, "椭圆孔时生效", ChangesBody),
        new("h.B", "椭圆短轴", "mm", 30, 10, 120, "shape", "bore", Designed, 1, "", Authoritative, "椭圆孔时生效", ChangesBody),
        new("r.L", "环深", "mm", 14, 6, 40, "shape", "bore", Designed, 1, "", Authoritative, "始终生效", ChangesBody),
        new("q.W", "牌头宽", "mm", 46, 20, 120, "shape", "plaque", Designed, 1, "", Authoritative, "有牌头款式时生效", ChangesBody),
        new("q.H", "牌头高", "mm", 22, 10, 60, "shape", "plaque", Designed, 1, "", Authoritative, "有牌头款式时生效", ChangesBody),
        new("t1.h", "手动字高", "mm", 9, 1, 40, "art", "name", Designed, 0.1, "字高（细调）", Authoritative, "姓名开启且手动字高时生效", ChangesBody),
        new("t1.hmin", "自动字高下限", "mm", 3, 1, 12, "art", "name", "候选（本轮设计细化；未设工艺配置）", 0.1, "字高（细调）", CandidateAuthority, "姓名开启且自动字高时生效", "只改检查与自动结果"),
        new("t1.sp", "字距", "mm", 0, -2, 10, "art", "name", Designed, 0.1, "排版（细调）", Authoritative, "姓名开启时生效", ChangesBody),
        new("t1.dx", "姓名偏移 X", "mm", 0, -60, 60, "art", "lay", Designed, 0.1, "排版（细调）", Authoritative, "姓名开启时生效", ChangesBody),
        new("t1.dy", "姓名偏移 Y", "mm", 0, -40, 40, "art", "lay", Designed, 0.1, "排版（细调）", Authoritative, "姓名开启时生效", ChangesBody),
        new("i.dx", "图案偏移 X", "mm", 0, -60, 60, "art", "pat", Designed, 0.1, "排版（细调）", Authoritative, "图案开启时生效", ChangesBody),
        new("i.dy", "图案偏移 Y", "mm", 0, -40, 40, "art", "pat", Designed, 0.1, "排版（细调）", Authoritative, "图案开启时生效", ChangesBody),
        new("i.sc", "图案缩放", "%", 100, 5, 400, "art", "pat", Designed, 1, "", Authoritative, "图案开启时生效", ChangesBody),
        new("i.rot", "图案旋转", "°", 0, -180, 180, "art", "pat", Designed, 1, "", Authoritative, "图案开启时生效", ChangesBody),
        new("k.w", "线条默认宽度", "mm", 1.2, 0.1, 6, "art", "pat", Designed, 0.1, "线宽（细调）", Authoritative, "图案开启时生效", ChangesBody),
        new("r.t", "径向壁厚", "mm", 3, 1, 10, "mold", "ring", Designed, 0.1, "薄特征", Authoritative, "始终生效", ChangesBody),
        new("r.rf", "内圆润半径 r", "mm", 0.4, 0.05, 3, "mold", "ring", Candidate, 0.05, "薄特征", CandidateAuthority, "开启内圆润时生效", ChangesBody),
        new("q.tp", "牌厚", "mm", 2.4, 1, 8, "mold", "root", Designed, 0.1, "薄特征", Authoritative, "有牌头款式时生效", ChangesBody),
        new("q.ov", "牌头搭接", "mm", 2, -6, 12, "mold", "root", Candidate, 0.1, "薄特征", CandidateAuthority, "有牌头款式时生效", ChangesBody),
        new("q.rw", "根部目标最窄宽", "mm", 6, 1, 40, "mold", "root", Candidate, 0.5, "薄特征", CandidateAuthority, "有牌头款式时生效", ChangesBody),
        new("q.rh", "根部高度", "mm", 3.5, 0.5, 20, "mold", "root", Candidate, 0.1, "薄特征", CandidateAuthority, "有牌头款式时生效", ChangesBody),
        new("q.bn", "根部凹口半径", "mm", 0, 0, 16, "mold", "root", Candidate, 0.5, "薄特征", CandidateAuthority, "有牌头款式时生效", ChangesBody),
        new("q.rc", "牌头圆角", "mm", 3, 0, 12, "mold", "root", Designed, 0.5, "薄特征", Authoritative, "圆角／票券款时生效", ChangesBody),
        new("q.nt", "票券凹口半径", "mm", 3, 0, 8, "mold", "root", Designed, 0.5, "薄特征", Authoritative, "圆角／票券款时生效", ChangesBody),
        new("q.m", "内容边距", "mm", 1.2, 0, 6, "mold", "relief", Candidate, 0.1, "薄特征", CandidateAuthority, "有牌头款式时生效", "只改排版与检查"),
        new("k.h", "凸起高度", "mm", 0.8, 0.1, 4, "mold", "relief", Designed, 0.1, "薄特征", Authoritative, "凸字时生效", ChangesBody),
        new("k.d", "凹刻深度", "mm", 0.5, 0.05, 8, "mold", "relief", Designed, 0.001, "零判定附近要能一步到达", Authoritative, "凹字时生效", ChangesBody),
        new("k.rmin", "最小残厚提示", "mm", 0.8, 0, 4, "mold", "relief", Candidate, 0.1, "薄特征", CandidateAuthority, "凹字时生效", "只改检查"),
        new("bd.w", "边框宽", "mm", 0.8, 0.2, 4, "mold", "relief", Designed, 0.1, "薄特征", Authoritative, "开启边框时生效", ChangesBody),
        new("bd.i", "边框内缩", "mm", 1, 0, 6, "mold", "relief", Designed, 0.1, "薄特征", Authoritative, "开启边框时生效", ChangesBody),
        new("nk.D", "束直径", "mm", 26, 1, 130, "mold", "ref", Reference, ArcTol, "实测量（精细）", AdoptCondition, "采用餐巾束、来源已知且圆柱截面时生效", UseCheckOnly),
        new("nk.A", "束截面长轴", "mm", 30, 1, 130, "mold", "ref", Reference, ArcTol, "实测量（精细）", AdoptCondition, "采用餐巾束、来源已知且椭圆截面时生效", UseCheckOnly),
        new("nk.B", "束截面短轴", "mm", 22, 1, 130, "mold", "ref", Reference, ArcTol, "实测量（精细）", AdoptCondition, "采用餐巾束、来源已知且椭圆截面时生效", UseCheckOnly),
        new("nk.ang", "束截面转角", "°", 0, -180, 180, "mold", "ref", Reference, 1, "", AdoptCondition, "椭圆截面时生效", UseCheckOnly),
        new("nk.L", "束总长", "mm", 40, 1, 300, "mold", "ref", Reference, 1, "", AdoptCondition, "采用餐巾束且来源已知时生效", UseCheckOnly),
        new("nk.x", "束偏移 X", "mm", 0, -120, 120, "mold", "ref", Reference, ArcTol, "实测量（精细）", AdoptCondition, "采用餐巾束且来源已知时生效", UseCheckOnly),
        new("nk.y", "束偏移 Y", "mm", 0, -120, 120, "mold", "ref", Reference, ArcTol, "实测量（精细）", AdoptCondition, "采用餐巾束且来源已知时生效", UseCheckOnly),
        new("nk.eD", "直径误差 ±", "mm", 0, 0, 20, "mold", "ref", Reference, ArcTol, "测量误差（精细）", AdoptCondition, "采用餐巾束且来源已知时生效", UseCheckOnly),
        new("nk.ex", "中心误差 X ±", "mm", 0, 0, 20, "mold", "ref", Reference, ArcTol, "测量误差（精细）", AdoptCondition, "采用餐巾束且来源已知时生效", UseCheckOnly),
        new("nk.ey", "中心误差 Y ±", "mm", 0, 0, 20, "mold", "ref", Reference, ArcTol, "测量误差（精细）", AdoptCondition, "采用餐巾束且来源已知时生效", UseCheckOnly),
        new("nk.ez", "轴向位置误差 ±", "mm", 0, 0, 20, "mold", "ref", Reference, ArcTol, "测量误差（精细）", AdoptCondition, "采用餐巾束且来源已知时生效", UseCheckOnly),
        new("nk.s0", "已测段起点", "mm", 10, 0, 300, "mold", "ref", Reference, 1, "", AdoptCondition, "只测到一段时生效", UseCheckOnly),
        new("nk.s1", "已测段终点", "mm", 30, 0, 300, "mold", "ref", Reference, 1, "", AdoptCondition, "只测到一段时生效", UseCheckOnly),
        new("nk.kp", "粗段起点", "mm", 0, 0, 300, "mold", "ref", Reference, 1, "", AdoptCondition, "粗段尺寸已知时生效", UseCheckOnly),
        new("nk.kl", "粗段长度", "mm", 10, 0.1, 300, "mold", "ref", Reference, 1, "", AdoptCondition, "粗段尺寸已知时生效", UseCheckOnly),
        new("nk.kd", "粗段最大直径", "mm", 34, 1, 130, "mold", "ref", Reference, ArcTol, "实测量（精细）", AdoptCondition, "粗段尺寸已知时生效", UseCheckOnly),
        new("mv.g", "起点前端距入口", "mm", 4, 0, 200, "mold", "proc", Observed, 0.1, "观察范围", ObservedProcess, "始终生效", UseCheckOnly),
        new("mv.zc", "手动目标中心 Z", "mm", 7, -200, 300, "mold", "proc", Observed, 0.1, "观察范围", ObservedProcess, "目标中心手动时生效", UseCheckOnly),
        new("out.rot", "输出转角", "°", 0, -180, 180, "mold", "out", Designed, 1, "", Authoritative, "始终生效", "只改输出姿态"),
    };

    /// <summary>
    /// Ordinal lookup by key, used by IsNumber, Field and every Field* helper. Keys are
    /// case-sensitive, so "h.d" does not find "h.D".
    /// </summary>
    private static readonly Dictionary<string, NapkinRingFieldSpec> FieldMap =
        FieldTable.ToDictionary(f => f.Key, StringComparer.Ordinal);

    /// <summary>
    /// Record condition rows are built on first access to RecordConditions. Each key is tested by
    /// EvidenceRole before any other rule, so a key listed here is classified as a Condition even
    /// if it also appears in RecordTextKeys (for example pr.dev or us.clean).
    /// </summary>
    private static readonly Lazy<IReadOnlyList<NapkinRingRecordCondition>> LazyConditions = new(() =>
        [
            new("geo.body", "餐巾环几何（制造签名）", "几何身份", true, true, true, true),
            new("x.bore", "环孔、环深、壁厚与圆润", "环", true, false, true, true),
            new("x.plaque", "款式、牌头、根部与牌厚", "牌头", true, false, false, true),
            new("x.content", "字图内容（姓名、字体、构图、图案身份与摘要、极性与深度、边框）", "字图", true, false, false, false),
            new("x.chk", "检查条件（内容边距、最小残厚）", "检查条件", true, false, false, false),
            new("nk.use", "采用餐巾束", "参考", true, false, true, false),
            new("nk.src", "餐巾束来源", "参考", true, false, true, false),
            new("x.nk", "束截面、长度、位置、测量范围、粗段与误差", "参考", true, false, true, false),
            new("x.mv", "过程（起点距离、目标中心）", "过程", true, false, true, false),
            new("x.fx", "人工测试夹具", "测试条件", true, true, true, true),
            new("x.out", "输出姿态与转角", "打印条件", true, true, false, false),
            new("pr.mat", "打印材料", "打印条件", false, true, false, false),
            new("pr.dev", "打印设备", "打印条件", false, true, false, false),
            new("pr.proc", "打印工艺（喷嘴、层高、打印方向、壁数、填充、支撑）", "打印条件", false, true, false, false),
            new("fit.cloth", "实际餐巾（面料、尺寸、折法）", "穿入条件", false, false, true, false),
            new("fit.how", "穿入／取下方式", "穿入条件", false, false, true, false),
            new("us.how", "使用情况", "使用条件", false, false, false, true),
            new("us.clean", "清洗方式", "使用条件", false, false, false, true),
        ]);

    /// <summary>
    /// Issue rows are built once by BuildIssues on first access to Issues.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<NapkinRingIssueSpec>> LazyIssues = new(BuildIssues);

    public static IReadOnlyList<string> Styles { get; } = ["cloud", "flower", "ticket", "plain"];

    public static IReadOnlyList<string> HoleShapes { get; } = ["circle", "ellipse"];

    public static IReadOnlyList<string> Polarities { get; } = ["pos", "neg"];

    public static IReadOnlyList<string> Fonts { get; } = ["sans", "serif"];

    public static IReadOnlyList<string> HeightModes { get; } = ["auto", "manual"];

    public static IReadOnlyList<string> Layouts { get; } = ["c", "lr", "tb"];

    public static IReadOnlyList<string> ArtSources { get; } = ["lib", "draw", "svg"];

    /// <summary>
    /// Includes "unrec", which FillMissingSources writes for values lacking nk.src.
    /// SelectableSources below omits it, so it is a stored value but not a pickable one.
    /// </summary>
    public static IReadOnlyList<string> Sources { get; } = ["demo", "meas", "unk", "unrec"];

    public static IReadOnlyList<string> SelectableSources { get; } = ["demo", "meas", "unk"];

    public static IReadOnlyList<string> Sections { get; } = ["cyl", "ell"];

    public static IReadOnlyList<string> Coverages { get; } = ["full", "part"];

    public static IReadOnlyList<string> Knots { get; } = ["none", "known", "unk"];

    public static IReadOnlyList<string> TargetModes { get; } = ["auto", "manual"];

    public static IReadOnlyList<string> ReferenceKeys { get; } = ["nk", "tr"];

    /// <summary>
    /// Must keep exactly one entry: ChoiceKeys calls Single on it during static initialization and
    /// would throw otherwise.
    /// </summary>
    public static IReadOnlyList<string> ShowKeys { get; } = ["nk.show"];

    public static IReadOnlyList<string> EvidenceStates { get; } = ["none", "rec"];

    public static IReadOnlyList<string> EvidenceMaterials { get; } = ["PLA", "PETG", "ASA", "TPU", "other"];

    /// <summary>
    /// Order here fixes the order of the record parameter blocks emitted by Parameters, and the
    /// prefixes EvidenceRole combines with ".st" and with each hidden suffix.
    /// </summary>
    public static IReadOnlyList<string> EvidenceKinds { get; } = ["ck", "pr", "fit", "us"];

    /// <summary>
    /// Parameters assigns each key to the evidence kind whose prefix plus a dot it starts with, so
    /// a new key must use one of the EvidenceKinds prefixes or it is never emitted.
    /// </summary>
    public static IReadOnlyList<string> RecordTextKeys { get; } =
    [
        "ck.note", "pr.dev", "pr.proc", "pr.obs", "fit.cloth", "fit.how", "fit.obs", "fit.lim", "us.how", "us.clean", "us.obs", "us.lim",
    ];

    /// <summary>
    /// EvidenceRole classifies these observation texts as Excluded, unless the same key is also a
    /// record condition.
    /// </summary>
    public static IReadOnlyList<string> RecordContentKeys { get; } = ["ck.note", "pr.obs", "fit.obs", "fit.lim", "us.obs", "us.lim"];

    /// <summary>
    /// Each suffix yields a hidden text parameter per evidence kind (for example ck.fmt or
    /// us.prev), and EvidenceRole treats kind plus suffix as a Record key.
    /// </summary>
    public static IReadOnlyList<string> RecordHiddenSuffixes { get; } = ["fmt", "cond", "sig", "lk", "prev"];

    public static IReadOnlyList<string> ContentKeys { get; } = ["i.items", "i.svg", "tr"];

    /// <summary>
    /// Includes BatchSourceKey; consumers of this list are not shown here.
    /// </summary>
    public static IReadOnlyList<string> NonSemanticKeys { get; } = ["nk.show", BatchSourceKey, "id.log", "res.lost"];

    /// <summary>
    /// Exposes the same array as FieldTable without copying it.
    /// </summary>
    public static IReadOnlyList<NapkinRingFieldSpec> Fields => FieldTable;

    /// <summary>
    /// Materialized once from FieldTable in row order.
    /// </summary>
    public static IReadOnlyList<string> NumberKeys { get; } = FieldTable.Select(f => f.Key).ToList();

    /// <summary>
    /// Display rows for non-numeric settings. Some keys combine two parameters with "／", and the
    /// ck.*, pr.*, fit.* and us.* rows describe record groups, so not every key here is a parameter
    /// id.
    /// </summary>
    public static IReadOnlyList<NapkinRingEnumFieldSpec> EnumFields { get; } =
    [
        new("style", "款式", "款式卡", "cloud", "cloud 云朵牌头 / flower 花形牌头 / ticket 圆角／票券牌头 / plain 素环", "shape", "切款不新增制造成员；牌头内容休眠保留，退出休眠后完整重算"),
        new("preset", "候选预设", "款式卡", RecommendedPresetId, RecommendedPresetId + " 云朵姓名环 / P02 椭圆花形环 / P03 圆角／票券姓名环 / P04 素环", "shape", "换预设先列出变化，确认后写入草稿"),
        new("h.sh", "孔形", "分段", "circle", "circle 圆孔 / ellipse 椭圆孔", "shape", "切换先预览变化；另一孔形的字段休眠保留"),
        new("r.fo", "内圆润", "开关", "true", "true / false", "mold", "开启时入口放大、中段设计孔不变；关闭只让半径休眠"),
        new("bd.on", "边框", "开关", "false", "true / false", "mold", "沿牌头内侧的受控边框，与字图同极性"),
        new("k.pol", "字图极性", "分段", "pos", "pos 凸字 / neg 凹字", "mold", "只改牌面内容的加减；环孔与牌头外形不变"),
        new("t1.on", "姓名", "开关", "true", "true / false", "art", "关闭只使姓名休眠（原文保留，不制造默认 Alex）"),
        new("t1.s", "姓名文字", "文本", "Alex", "单行 0—32 个 Unicode 标量（输入法组合中不截断）；手动清空合法", "art", "原文保留；真实字形排版；缺字指出具体字符，不生成方框"),
        new("t1.f", "字体", "下拉", "sans", "sans 内置黑体 / serif 内置宋体", "art", "换字体须明确；缺字体保留已保存几何"),
        new("t1.am", "字高模式", "分段", "auto", "auto 自动适配 / manual 手动", "art", "手动字高不自动缩小；自动显示最终实际字高"),
        new("lay", "构图", "分段", "c", "c 居中 / lr 左右图文 / tb 图上字下", "art", "只改牌面排版"),
        new("i.on", "图案层", "开关", "按预设", "true / false", "art", "关闭只使图案层休眠（原路径、填充规则与身份保留）"),
        new("i.src", "图案来源", "分段", "draw", "lib 基础图案 / draw 自绘 / svg 导入 SVG", "art", "来源切换不丢另一来源的数据"),
        new("i.lib", "基础图案", "图案卡", "star", "paw 爪印 / star 五角星 / heart 心形 / carrot 胡萝卜 / dino 恐龙 / tree 圣诞树（均为已确认可分发的 App 资源）", "art", "换图案先列出变化；条目在 lib:<id>@1 命名空间"),
        new("nk.use／nk.show", "采用／显示餐巾束", "开关", "true／true", "true / false", "mold", "不采用时裸件合法，穿入用途未核对；显隐只改观察，隐藏仍检查"),
        new("nk.src", "餐巾束来源", "分段", "demo", "demo 示例 / meas 用户提供的测量 / unk 存在但尺寸未知", "mold", "未知时旧值休眠，不给确定结论；示例不写“已适配你的餐巾”"),
        new("nk.sh", "束截面", "分段", "cyl", "cyl 圆柱 / ell 椭圆柱", "mold", "刚性包络，不是布料模型"),
        new("nk.cov", "测量范围", "分段", "full", "full 整束均匀完整 / part 只测到一段", "mold", "只测到一段时范围外不外推，全路径未确认"),
        new("nk.kn", "粗结／折边段", "分段", "none", "none 无 / known 尺寸已知 / unk 有但尺寸未知", "mold", "未知粗端不以基础细段替代；全路径未确认"),
        new("mv.zm", "目标中心", "分段", "auto", "auto 环深中点 / manual 手动", "mold", "只改过程与用途"),
        new("out.pose", "输出姿态", "分段", "flat", "flat 牌头背面贴床 / lay 环轴水平 / flip 环前口贴床", "mold", "先真实旋转顶点再取包络；推荐姿态只是候选，待切片确认"),
        new("tr.use／tr.keep", "描摹参考图", "开关", "false／false", "true / false", "art", "位图只作描摹底图，不进入制造几何；是否保存原图单独选择"),
        new("ck.*", "软件检查记录", "记录", "无记录", "本次软件检查结论与条件快照", "mold", "只读查询：记录时→当前"),
        new("pr.*", "实际打印记录", "记录", "无记录", "材料、设备、工艺、打印姿态与观察", "mold", ""),
        new("fit.*", "实际餐巾穿入／取下记录", "记录", "无记录", "实际餐巾、折法、穿入取下观察", "mold", ""),
        new("us.*", "持续使用／清洗观察记录", "记录", "无记录", "使用与清洗观察", "mold", ""),
    ];

    /// <summary>
    /// Display rows for derived readings. Each names a key, label, unit, explanatory text and the
    /// basis the reading comes from.
    /// </summary>
    public static IReadOnlyList<NapkinRingDerivedSpec> Derived { get; } =
    [
        new("d.env", "完整 body 实测包络", "mm", "最终实体的包围盒（含牌头、根部、文字与装饰；与解析预算分列）", "最终实体"),
        new("d.mat", "材料体积", "mm³", "由最终网格散度公式求得，与解析体积对照", "最终实体"),
        new("d.out", "环外径／外包络", "mm", "圆：D＋2t；椭圆：A＋2t × B＋2t（真等距的轴向极值）", "解析"),
        new("d.net", "设计孔／实测净孔", "mm", "设计孔＝输入；实测净孔按最终材料的整个 Z 范围取最窄（网格读数含弦高误差）", "解析＋最终实体"),
        new("d.ent", "入口直径", "mm", "开启圆润时入口＝设计孔＋2r（不等于中段净孔）", "解析"),
        new("d.y0", "牌头下缘 Y", "mm", "Yo−ov；根部随环孔高度推导（只读）", "解析"),
        new("d.neck", "根部实测最窄宽", "mm", "填实外环与牌头之间能通过的最大圆径（腐蚀二分，精度 ±0.05）；含凹刻时另算牌面层", "最终区域"),
        new("d.join", "融合面积／体积", "mm²／mm³", "牌头∪根部与环材料的平面交集 × tp（独立连通见证，不是强度）", "最终区域"),
        new("d.resid", "局部最小残厚", "mm", "实际被切除位置的剩余牌厚（有凹刻时 tp−d；没有切除时等于 tp）", "最终区域"),
        new("d.hact", "实际字高", "mm", "排版后的实际墨迹高度（自动适配时是结果，不是输入）", "字形"),
        new("d.gap", "径向余量", "mm", "只在有真实轴向交集的截面成立：孔径向半径−束半径；不是三维最短距离，也不是穿透深度", "解析"),
    ];

    /// <summary>
    /// ShowKeys.Single() contributes "nk.show". ShowKeys is declared earlier, so it is already
    /// initialized when this list is built.
    /// </summary>
    public static IReadOnlyList<string> ChoiceKeys { get; } =
    [
        "style", "preset", "h.sh", "r.fo", "bd.on", "k.pol", "t1.on", "t1.s", "t1.f", "t1.am", "lay", "i.on", "i.src", "i.lib",
        "nk.use", ShowKeys.Single(), "nk.src", "nk.sh", "nk.cov", "nk.kn", "mv.zm", "out.pose", "tr.use", "tr.keep",
    ];

    /// <summary>
    /// Checks for null before the lookup because Dictionary throws on a null key; null simply
    /// reports false.
    /// </summary>
    public static bool IsNumber(string key) => key != null && FieldMap.ContainsKey(key);

    /// <summary>
    /// Returns null both for null and for keys that are not numeric fields.
    /// </summary>
    public static NapkinRingFieldSpec? Field(string key) => key != null && FieldMap.TryGetValue(key, out var f) ? f : null;

    /// <summary>
    /// Falls back to a step of 1.0 for any key without a numeric field row.
    /// </summary>
    public static double FieldStep(string key) => Field(key)?.Step ?? 1.0;

    /// <summary>
    /// Builds an enum descriptor, passing the label in both label slots; choices becomes the
    /// allowed value list.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices) =>
        new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), AllowedValues: choices);

    /// <summary>
    /// Builds a boolean descriptor with the label in both label slots.
    /// </summary>
    private static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));

    /// <summary>
    /// Builds a text descriptor whose length limit is max; value defaults to an empty string when
    /// omitted.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, int max, string value = "") =>
        new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value), null, null, null, null, 1, null, max, false);

    /// <summary>
    /// Mutates the caller's dictionary in place and returns the keys it added, in the order nk.src
    /// then batch.src. Keys already present are left untouched, so a second call returns an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<string> FillMissingSources(IDictionary<string, TemplateParameterValue> values)
    {
        // A null dictionary throws rather than returning an empty result.
        ArgumentNullException.ThrowIfNull(values);
        var filled = new List<string>();
        // A missing bundle source becomes "unrec", a value that is in Sources but not in
        // SelectableSources.
        if (!values.ContainsKey("nk.src")) { values["nk.src"] = new TemplateEnumValue("unrec"); filled.Add("nk.src"); }
        // A missing batch source is stored as an empty text value so later readers always find the
        // key.
        if (!values.ContainsKey(BatchSourceKey)) { values[BatchSourceKey] = new TemplateTextValue(""); filled.Add(BatchSourceKey); }
        return filled;
    }

    /// <summary>
    /// Classifies a parameter id, with earlier checks taking priority. Condition keys come first,
    /// then record bookkeeping keys, then excluded keys, and everything else, including unknown ids
    /// and null, counts as Geometry. Examples: "pr.dev" is Condition because it is a record
    /// condition; "pr.obs" is Excluded; "pr.sig" is Record; "h.D" is Geometry.
    /// </summary>
    public static NapkinRingEvidenceRole EvidenceRole(string id)
    {
        // Null is treated as an empty string, which matches no list below and so ends as Geometry.
        var key = id ?? "";
        if (RecordConditions.Any(c => c.Key == key))
        {
            return NapkinRingEvidenceRole.Condition;
        }

        // Matches id.log, res.lost, every kind's ".st" state and every kind-plus-hidden-suffix
        // key, such as "fit.lk".
        if (key is "id.log" or "res.lost"
            || EvidenceKinds.Any(k => key == k + ".st" || RecordHiddenSuffixes.Any(s => key == k + "." + s)))
        {
            return NapkinRingEvidenceRole.Record;
        }

        // Observation texts, the show toggle, the preset, the tracing reference keys and the batch
        // source do not count as geometry.
        if (RecordContentKeys.Contains(key) || ShowKeys.Contains(key)
            || key is "preset" or "tr" or "tr.use" or "tr.keep" or BatchSourceKey)
        {
            return NapkinRingEvidenceRole.Excluded;
        }

        return NapkinRingEvidenceRole.Geometry;
    }

    /// <summary>
    /// The "R" format with invariant culture produces a string that parses back to the same double
    /// regardless of the current locale.
    /// </summary>
    public static string Invariant(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the id unchanged.
    /// </summary>
    public static string ResourceId(string id) => id;

    /// <summary>
    /// Resolution order is the numeric field label, then the LabelKey of the matching Definition
    /// parameter, then the id itself. Null yields an empty string.
    /// </summary>
    public static string FieldLabel(string id)
    {
        var key = id ?? "";
        return Field(key)?.Label ?? Definition.Parameters.FirstOrDefault(p => p.Id == key)?.LabelKey ?? key;
    }

    /// <summary>
    /// Unknown keys give an empty unit string.
    /// </summary>
    public static string FieldUnit(string key) => Field(key)?.Unit ?? "";

    /// <summary>
    /// Unknown keys give a (NaN, NaN) pair, so any comparison against that range is false.
    /// </summary>
    public static (double Min, double Max) FieldRange(string key) => Field(key) is { } f ? (f.Min, f.Max) : (double.NaN, double.NaN);

    /// <summary>
    /// Unknown keys give NaN rather than zero.
    /// </summary>
    public static double FieldDefault(string key) => Field(key)?.Default ?? double.NaN;

    /// <summary>
    /// Null for keys without a numeric field row; IssuePlace relies on this to fall back to the
    /// issue's own place.
    /// </summary>
    public static (string Tab, string Group)? FieldPlace(string key)
    {
        var f = Field(key);
        return f is null ? null : (f.Tab, f.Group);
    }

    /// <summary>
    /// Any nk.* key maps to "ref" and any mv.* key to "view". out.rot and k.rmin have their own
    /// entries, and every other key, including null, maps to "geo".
    /// </summary>
    public static string FieldDependency(string key) => (key ?? "") switch
    {
        var k when k.StartsWith("nk.", StringComparison.Ordinal) => "ref",
        var k when k.StartsWith("mv.", StringComparison.Ordinal) => "view",
        "out.rot" => "out",
        "k.rmin" => "chk",
        _ => "geo",
    };

    /// <summary>
    /// Built during static initialization. Parameters().ToList() runs here, so the lists and
    /// constants it reads must be initialized earlier in the declaration order. Moving this
    /// property above Styles or the record lists would leave them null while Parameters runs.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin", TemplateId, 1, GeneratorId, GeneratorVersion, 1,
        "个性餐巾环",
        "在同一个模板里做四款一体餐巾环（云朵、花形、票券牌头与素环，圆孔或椭圆孔）：闭合环、根部、牌头与凸凹字真实融合成一件；按声明的刚性餐巾束包络检查穿入，名单可一次插入成多个互相独立的实例。实际餐巾穿入、夹紧、不滑脱、不勾丝、根部强度、清洗耐久、耐热与卫生用途未经实物验证",
        ["kitchen-bath"],
        ["napkin-ring"],
        TemplateResultKind.GeneratedMesh,
        TemplateLifecycleState.Stable,
        TemplateSourceKind.BuiltIn,
        Parameters().ToList(),
        "Pp.Brush.Brand.Surface",
        "template.napkin-ring",
        "Proprietary");

    /// <summary>
    /// Emission order is fixed: the choice, flag and text settings, then one Number descriptor per
    /// FieldTable row, then a block for each evidence kind, then res.lost, id.log and the batch
    /// source. CreateBase and FieldLabel depend on the resulting ids.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Choice("style", "款式", "cloud", Styles.ToArray());
        // The preset is a free text parameter rather than an enum; CreatePreset is what restricts
        // it to PresetIds.
        yield return Text("preset", "候选预设", 512, RecommendedPresetId);
        yield return Choice("h.sh", "孔形", "circle", HoleShapes.ToArray());
        yield return Flag("r.fo", "内圆润", true);
        yield return Flag("bd.on", "边框", false);
        yield return Choice("k.pol", "字图极性", "pos", Polarities.ToArray());
        yield return Flag("t1.on", "姓名", true);
        yield return Text("t1.s", "姓名文字", TextSourceMaximum, "Alex");
        yield return Choice("t1.f", "字体", "sans", Fonts.ToArray());
        yield return Choice("t1.am", "字高模式", "auto", HeightModes.ToArray());
        yield return Choice("lay", "构图", "c", Layouts.ToArray());
        // The base default is off; preset P02 switches it on in CreatePreset.
        yield return Flag("i.on", "图案层", false);
        yield return Choice("i.src", "图案来源", "draw", ArtSources.ToArray());
        yield return Text("i.lib", "基础图案", KeyMaximum, "star");
        yield return Text("i.items", "图案条目", ContentMaximum, "[]");
        yield return Text("i.svg", "SVG 图案资源", ContentMaximum);

        yield return Flag("nk.use", "采用餐巾束", true);
        yield return Flag("nk.show", "显示餐巾束", true);
        yield return Choice("nk.src", "餐巾束来源", "demo", Sources.ToArray());
        yield return Choice("nk.sh", "束截面", "cyl", Sections.ToArray());
        yield return Choice("nk.cov", "测量范围", "full", Coverages.ToArray());
        yield return Choice("nk.kn", "粗结／折边段", "none", Knots.ToArray());
        yield return Choice("mv.zm", "目标中心", "auto", TargetModes.ToArray());
        // Poses is an expression-bodied property, so it is available here even though it is
        // declared further down.
        yield return Choice("out.pose", "输出姿态", "flat", Poses.ToArray());
        yield return Flag("tr.use", "采用描摹参考图", false);
        yield return Flag("tr.keep", "将描摹参考图保存到本工程（仅本地，不上传）", false);
        yield return Text("tr", "描摹参考图", ContentMaximum);
        // Each row becomes a Number descriptor using its own default, unit, range and step.
        foreach (var f in FieldTable)
        {
            yield return new TemplateParameterDescriptor(f.Key, TemplateParameterKind.Number, f.Label, f.Label,
                new TemplateNumberValue(f.Default), f.Unit, f.Min, f.Max, f.Step, 4);
        }

        // For "pr" this yields pr.st, pr.mat, pr.dev, pr.proc and pr.obs, then pr.fmt, pr.cond,
        // pr.sig, pr.lk and pr.prev.
        foreach (var kind in EvidenceKinds)
        {
            yield return Choice(kind + ".st", RecordName(kind), "none", EvidenceStates.ToArray());
            // Only the print record gets a material choice.
            if (kind == "pr")
            {
                yield return Choice("pr.mat", "打印材料", "PLA", EvidenceMaterials.ToArray());
            }

            foreach (var f in RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
            {
                yield return Text(f, RecordFieldLabel(f), EvidenceTextMaximum);
            }

            // Labels come from HiddenLabel and limits from HiddenLimit. For example, sig gets a
            // limit of 64 and lk gets EvidenceLinkMaximum.
            foreach (var suffix in RecordHiddenSuffixes)
            {
                yield return Text(kind + "." + suffix, HiddenLabel(RecordName(kind), suffix), HiddenLimit(suffix));
            }
        }

        yield return Text("res.lost", "保存前已缺失的资源", EvidenceSnapshotMaximum);
        yield return Text("id.log", "生成身份迁移记录", EvidenceSnapshotMaximum);
        yield return Text(BatchSourceKey, "来源批次信息", 512); // 批量级来源，单件渲染忽略
    }

    /// <summary>
    /// Any kind other than ck, pr and fit, including "us" and unknown values, gets the usage and
    /// cleaning record name.
    /// </summary>
    public static string RecordName(string kind) => kind switch
    {
        "ck" => "软件几何／适配检查记录", "pr" => "实际打印记录", "fit" => "实际餐巾穿入／取下记录", _ => "持续使用／清洗观察记录",
    };

    /// <summary>
    /// The default branch labels us.lim and any other unlisted key as a limitation.
    /// </summary>
    private static string RecordFieldLabel(string key) => key switch
    {
        "ck.note" => "检查说明",
        "pr.dev" => "打印设备",
        "pr.proc" => "打印工艺",
        "pr.obs" => "观察",
        "fit.cloth" => "实际餐巾（面料、尺寸、折法）",
        "fit.how" => "穿入／取下方式",
        "fit.obs" => "观察",
        "fit.lim" => "限制",
        "us.how" => "使用情况",
        "us.clean" => "清洗方式",
        "us.obs" => "观察结论",
        _ => "限制",
    };

    /// <summary>
    /// The default branch covers the prev suffix and any unknown suffix.
    /// </summary>
    private static string HiddenLabel(string record, string suffix) => suffix switch
    {
        "fmt" => record + "快照格式", "cond" => record + "链接时的条件快照", "sig" => record + "条件快照散列", "lk" => record + "链接信息", _ => record + "上一次链接的状态与原因",
    };

    /// <summary>
    /// fmt is capped at 8 and sig at 64. lk uses EvidenceLinkMaximum, and cond, prev and any other
    /// suffix fall back to EvidenceSnapshotMaximum.
    /// </summary>
    private static int HiddenLimit(string suffix) => suffix switch
    {
        "fmt" => 8, "sig" => 64, "lk" => EvidenceLinkMaximum, _ => EvidenceSnapshotMaximum,
    };

    /// <summary>
    /// Shares the graphic catalogue of HandStampTemplateDefinition rather than keeping its own.
    /// </summary>
    public static IReadOnlyList<HandStampGraphicEntry> Graphics => HandStampTemplateDefinition.Graphics;

    /// <summary>
    /// First entry with a matching key, or null when none matches.
    /// </summary>
    public static HandStampGraphicEntry? Graphic(string key) => Graphics.FirstOrDefault(g => g.Key == key);

    public static IReadOnlyList<string> AllRoles { get; } = [BodyRole];

    /// <summary>
    /// Returns the single body role whatever style is passed, including plain.
    /// </summary>
    public static IReadOnlyList<string> MembersOf(string style) => [BodyRole];

    /// <summary>
    /// Unknown styles fall back to the cloud name, matching the cloud default of the style
    /// parameter.
    /// </summary>
    public static string StyleName(string style) => style switch
    {
        "flower" => "花形牌头",
        "ticket" => "圆角／票券牌头",
        "plain" => "素环",
        _ => "云朵牌头",
    };

    public static string StyleSummary(string style) => style switch
    {
        "flower" => "六瓣花形轮廓（原创受控轮廓）＋根部",
        "ticket" => "圆角矩形，两侧半圆凹口属于真实轮廓（凹口半径 0 即圆角款）",
        "plain" => "只有闭合环；没有牌头与牌面内容（内容休眠）",
        _ => "云朵轮廓（原创受控轮廓）＋根部；默认款",
    };

    /// <summary>
    /// Any value other than "ellipse" is named as a circular hole.
    /// </summary>
    public static string HoleShapeName(string shape) => shape == "ellipse" ? "椭圆孔" : "圆孔";

    /// <summary>
    /// The argument is not consulted; every role gets the same name.
    /// </summary>
    public static string RoleName(string role) => "餐巾环";

    public static string RoleDescription(string role) => "环体、根部、牌头、边框与字图融合的一件";

    /// <summary>
    /// A new list is created on each access; the first entry, "flat", is the fallback pose.
    /// </summary>
    public static IReadOnlyList<string> Poses => ["flat", "lay", "flip"];

    public static IReadOnlyList<string> PoseKeysOf(string role) => Poses;

    /// <summary>
    /// Unknown or null pose names normalize to "flat", so PoseName and PoseFrame never see an
    /// unregistered pose.
    /// </summary>
    public static string PoseKey(string pose) => Poses.Contains(pose) ? pose : Poses[0];

    public static string PoseName(string pose) => PoseKey(pose) switch
    {
        "lay" => "环轴水平（环口朝侧面）",
        "flip" => "环前口贴床（牌头朝上）",
        _ => "牌头背面贴床（环轴竖直）",
    };

    /// <summary>
    /// Builds a rigid frame at the origin. The pose's basis matrix is chosen first, then every
    /// basis column is rotated about Z by rotationDegrees. Example: "lay" at 90° turns column 0,
    /// (1,0,0), into about (0,1,0); column 1, (0,0,1), stays unchanged.
    /// </summary>
    public static CadRigidPose PoseFrame(string pose, double rotationDegrees)
    {
        // NaN or infinite angles are treated as zero rotation instead of spreading NaN into the
        // frame.
        var angle = double.IsFinite(rotationDegrees) ? rotationDegrees * Math.PI / 180.0 : 0.0;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        // Each matrix lists basis vectors as columns. "lay" maps Y to Z and Z to −Y, "flip"
        // negates Y and Z, and "flat" is the identity.
        double[,] basis = PoseKey(pose) switch
        {
            "lay" => new double[,] { { 1, 0, 0 }, { 0, 0, -1 }, { 0, 1, 0 } },
            "flip" => new double[,] { { 1, 0, 0 }, { 0, -1, 0 }, { 0, 0, -1 } },
            _ => new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } },
        };

        // Applies the Z rotation to basis column j: x' = cos·x − sin·y, y' = sin·x + cos·y, and z
        // is kept.
        CadVector3 Column(int j) =>
            new(cos * basis[0, j] - sin * basis[1, j], sin * basis[0, j] + cos * basis[1, j], basis[2, j]);

        return new CadRigidPose(CadVector3.Zero, Column(0), Column(1), Column(2));
    }

    /// <summary>
    /// The argument is not consulted; every process gets the same name.
    /// </summary>
    public static string ProcessName(string process) => "穿入、保持与取出";

    public static string FontFamily(string font) => HandStampTemplateDefinition.FontFamily(font);

    public static int FontStyleIndex(string font) => HandStampTemplateDefinition.FontStyleIndex(font);

    /// <summary>
    /// Only "serif" selects the serif name; every other value, including null, is named as the sans
    /// font.
    /// </summary>
    public static string FontName(string font) => font == "serif" ? "内置宋体" : "内置黑体";

    public static string ReferenceClass(Rune rune) => HandStampTemplateDefinition.ReferenceClass(rune);

    /// <summary>
    /// Defaults to the name line.
    /// </summary>
    public static string MainSlot(int line = NameLine) => HandStampTemplateDefinition.MainSlot(line);

    public static string ReferenceSlot(int line, string referenceClass) => HandStampTemplateDefinition.ReferenceSlot(line, referenceClass);

    public static int SlotLine(string slot) => HandStampTemplateDefinition.SlotLine(slot);

    public static string SlotText(string slot, string lineText) => HandStampTemplateDefinition.SlotText(slot, lineText);

    /// <summary>
    /// Reports the slots of the name line for the given text via
    /// HandStampTemplateDefinition.LineSlots.
    /// </summary>
    public static IReadOnlySet<string> NameSlots(string text) => HandStampTemplateDefinition.LineSlots(NameLine, text);

    /// <summary>
    /// CreatePreset accepts only these ids, compared case-sensitively.
    /// </summary>
    public static IReadOnlyList<string> PresetIds { get; } = [RecommendedPresetId, "P02", "P03", "P04"];

    public static IReadOnlyList<string> FamilyAliases { get; } = ["个性餐巾环", "餐巾环", "餐巾扣", "姓名餐巾环", "napkin ring"];

    /// <summary>
    /// Unknown ids fall back to the P01 name, as do the other Preset* lookups below.
    /// </summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "P02" => "椭圆花形环",
        "P03" => "圆角／票券姓名环",
        "P04" => "素环",
        _ => "云朵姓名环",
    };

    public static string PresetSummary(string presetId) => presetId switch
    {
        "P02" => "椭圆孔 40×30、壁 3、深 14 · 花形牌头 46×24、牌厚 2.4 · JS＋小叶片，左右图文 · 根部目标最窄宽 6",
        "P03" => "圆孔 35、壁 3、深 14 · 票券牌头 46×22、牌厚 2.4（两侧半圆凹口） · 姓名李明，凹深 0.5 · 根部目标最窄宽 6",
        "P04" => "圆孔 35、壁 3、深 14 · 关闭牌头及牌面内容（圆／椭圆是同一款的孔形选项）",
        _ => "圆孔 35、壁 3、深 14 · 云朵牌头 46×22、牌厚 2.4 · 姓名 Alex 凸高 0.8 · 根部目标最窄宽 6",
    };

    public static IReadOnlyList<string> PresetAliases(string presetId) => presetId switch
    {
        "P02" => ["椭圆", "花形", "叶片", "左右图文"],
        "P03" => ["票券", "圆角", "凹字", "李明"],
        "P04" => ["素环", "无牌头", "纯环"],
        _ => ["云朵", "姓名", "圆孔", "默认"],
    };

    /// <summary>
    /// Must agree with the style that CreatePreset writes for each preset.
    /// </summary>
    public static string PresetStyle(string presetId) => presetId switch
    {
        "P02" => "flower",
        "P03" => "ticket",
        "P04" => "plain",
        _ => "cloud",
    };

    public static string PresetSource(string presetId) => presetId switch
    {
        "P02" => "本轮候选（原创花形轮廓与叶片）",
        "P03" => "本轮候选（原创票券轮廓）",
        "P04" => "本轮候选",
        _ => "本轮候选（原创云朵轮廓；APP 云朵截图只作意图参考）",
    };

    /// <summary>
    /// Returns three numbers for each registered preset, shared by P01 and P03, and null for any
    /// other id.
    /// </summary>
    public static IReadOnlyList<double>? PresetBudget(string presetId) => presetId switch
    {
        RecommendedPresetId or "P03" => [46.0, 61.0, 14.0],
        "P02" => [46.0, 58.0, 14.0],
        "P04" => [41.0, 41.0, 14.0],
        _ => null,
    };

    /// <summary>
    /// Equivalent to CreatePreset for the recommended preset, so it always carries a preset value.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() => CreatePreset(RecommendedPresetId);

    /// <summary>
    /// Maps every parameter id to its declared default; ToDictionary would throw if two descriptors
    /// shared an id.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateBase() =>
        Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);

    /// <summary>
    /// Throws for ids outside PresetIds, then overlays preset-specific values on the base defaults.
    /// P01 changes nothing beyond the preset text, so its values are the plain defaults. Each call
    /// returns a new dictionary the caller may modify.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        if (!PresetIds.Contains(presetId))
        {
            throw new ArgumentException("未登记的 F33 预设。", nameof(presetId));
        }

        var values = CreateBase();
        values["preset"] = new TemplateTextValue(presetId);
        switch (presetId)
        {
            case "P02":
                values["style"] = new TemplateEnumValue("flower");
                values["lay"] = new TemplateEnumValue("lr");
                values["h.sh"] = new TemplateEnumValue("ellipse");
                values["q.H"] = new TemplateNumberValue(24);
                values["t1.s"] = new TemplateTextValue("JS");
                values["i.on"] = new TemplateBooleanValue(true);
                values["i.src"] = new TemplateEnumValue("draw");
                values["i.sc"] = new TemplateNumberValue(75);
                // The pattern items are serialized through
                // NapkinRingParameterResolver.FormatItems, replacing the "[]" default.
                values["i.items"] = new TemplateTextValue(NapkinRingParameterResolver.FormatItems(P02Items()));
                break;
            case "P03":
                values["style"] = new TemplateEnumValue("ticket");
                values["k.pol"] = new TemplateEnumValue("neg");
                values["t1.s"] = new TemplateTextValue("李明");
                break;
            case "P04":
                values["style"] = new TemplateEnumValue("plain");
                // Turning the name off leaves the default name text in place while disabling the
                // name.
                values["t1.on"] = new TemplateBooleanValue(false);
                break;
        }

        return values;
    }

    /// <summary>
    /// A single nonzero-fill drawn item whose one ring comes from LeafRing.
    /// </summary>
    public static IReadOnlyList<CookieCutterItem> P02Items() =>
        [CookieCutterItem.Fill("draw/leaf", "draw", [LeafRing()], "nonzero")];

    /// <summary>
    /// Samples the upper edge left to right and the lower edge right to left, 28 points each, so
    /// the outline runs once around without repeating its start. It then rotates every point by a
    /// fixed angle, rounds to 5 decimals and drops points too close to the previous one. Example:
    /// upper sample 14 has t = 0.5, x = 0 and y = 3.4 × 1 × 0.875 = 2.975 before rotation.
    /// </summary>
    public static IReadOnlyList<CookieCutterPoint> LeafRing()
    {
        var outline = new List<(double X, double Y)>(56);
        for (var i = 0; i < 28; i++)
        {
            // t runs from 0 to 27/28, so x covers −7 up to 6.5 and the right tip is left to the
            // lower edge.
            var t = i / 28.0;
            outline.Add((-7.0 + 14.0 * t, 3.4 * Math.Sin(Math.PI * t) * (1.0 - 0.25 * t)));
        }

        for (var i = 0; i < 28; i++)
        {
            // t runs from 1 down to 1/28, so the lower edge starts at the right tip x = 7 and
            // stops short of the left tip already emitted.
            var t = 1.0 - i / 28.0;
            outline.Add((-7.0 + 14.0 * t, -2.788 * Math.Sin(Math.PI * t) * (1.0 - 0.25 * t)));
        }

        var cos = Math.Cos(0.6981317007977318);
        var sin = Math.Sin(0.6981317007977318);
        var points = new List<CookieCutterPoint>(outline.Count);
        foreach (var (x, y) in outline)
        {
            // Rounding through Fixed keeps coordinates stable to 5 decimals across runs and
            // cultures.
            var point = new CookieCutterPoint(Fixed(cos * x - sin * y, 5), Fixed(sin * x + cos * y, 5));
            if (points.Count != 0)
            {
                var last = points[^1];
                // Written as !(d > eps) so that a NaN distance is also skipped, not only
                // near-coincident points.
                if (!(Math.Sqrt(Math.Pow(last.X - point.X, 2) + Math.Pow(last.Y - point.Y, 2)) > AreaEps))
                {
                    continue;
                }
            }

            points.Add(point);
        }

        return points;
    }

    /// <summary>
    /// Rounds by formatting with the "F" specifier and parsing back, both in invariant culture.
    /// Example: Fixed(1.234567, 5) formats to "1.23457" and returns 1.23457.
    /// </summary>
    public static double Fixed(double value, int digits) =>
        double.Parse(
            value.ToString("F" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture),
            NumberStyles.Float,
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Forces the lazy condition list on first use.
    /// </summary>
    public static IReadOnlyList<NapkinRingRecordCondition> RecordConditions => LazyConditions.Value;

    /// <summary>
    /// Keeps condition keys in declaration order for which the condition's In check accepts the
    /// kind.
    /// </summary>
    public static IReadOnlyList<string> RecordKeys(string kind) => RecordConditions
        .Where(c => c.In(kind)).Select(c => c.Key)
        .ToList();

    /// <summary>
    /// Display text describing what a record does not capture.
    /// </summary>
    public static IReadOnlyList<string> RecordNotIn { get; } =
        [
            "相机、视图（整体、尺寸、剖面、穿入示意、输出姿态）、参考显隐、过程进度、选择、尺寸层",
            "设备选择（输出时另判）",
            "休眠字段（关闭的姓名与图案、素环时的牌头、非当前孔形）",
        ];

    /// <summary>较早记录的条件快照中缺少的条件键。</summary>
    public static IReadOnlyList<string> LegacyMissingKeys { get; } = ["x.nk"];

    /// <summary>
    /// Forces the lazy issue list on first use.
    /// </summary>
    public static IReadOnlyList<NapkinRingIssueSpec> Issues => LazyIssues.Value;

    /// <summary>
    /// Linear search by code; null when no row matches.
    /// </summary>
    public static NapkinRingIssueSpec? Issue(string code) => Issues.FirstOrDefault(i => i.Code == code);

    /// <summary>返回问题码登记的诊断码；未登记的问题码抛出异常。</summary>
    public static string NativeCode(string code)
    {
        // Null throws here; an unregistered code throws an ArgumentException carrying the code in
        // the message.
        ArgumentNullException.ThrowIfNull(code);
        return Issue(code)?.NativeCode ?? throw new ArgumentException("未登记的 F33 问题码：" + code, nameof(code));
    }

    /// <summary>
    /// The field's own tab and group win when field names a numeric parameter. Otherwise the
    /// issue's registered place is used, and unknown codes go to ("mold", "status"). Example:
    /// ("nkHit", "t1.s") returns ("mold", "ref"), since t1.s is not a numeric field.
    /// </summary>
    public static (string Tab, string Group) IssuePlace(string code, string? field)
    {
        if (field is { } f && FieldPlace(f) is { } p)
        {
            return p;
        }

        var issue = Issue(code);
        return issue is null ? ("mold", "status") : (issue.Tab, issue.Group);
    }

    /// <summary>
    /// Each entry pairs a lookup key with a block code and a resource key.
    /// </summary>
    public static IReadOnlyList<NapkinRingBlockSpec> BlockCodes { get; } =
    [
        new("edit2d", "B-NKR-EDIT2D-PENDING", "block.edit2d"),
        new("import", "B-NKR-IMPORT-PENDING", "block.import"),
        new("busy", "B-NKR-BUSY", "block.busy"),
        new("draft", "B-NKR-DRAFT", "block.draft"),
        new("stale", "B-NKR-STALE", "block.stale"),
        new("member", "B-NKR-MEMBER", "block.member"),
        new("identity", "B-NKR-IDENTITY", "block.identity"),
        new("device", "B-NKR-DEVICE", "block.device"),
        new("mesh", "B-NKR-MESH", "block.mesh"),
        new("batch", "B-NKR-BATCH-PENDING", "block.batch"),
    ];

    /// <summary>
    /// First entry with a matching key, or null.
    /// </summary>
    public static NapkinRingBlockSpec? Block(string key) => BlockCodes.FirstOrDefault(b => b.Key == key);

    /// <summary>
    /// Turns each tuple row into an issue spec, adding the short tag from IssueTag. The last column
    /// is "core" for most rows, "ui" for svgAdopt and "batch" for rowEmpty.
    /// </summary>
    private static IReadOnlyList<NapkinRingIssueSpec> BuildIssues()
    {
        // The Field column feeds IssuePlace through the spec; rows with a null field fall back to
        // the issue's own tab and group.
        var rows = new (string Code, string Native, string Severity, string Tab, string Group, string? Field, string Kind)[]
        {
            ("ellSwap", "N-NKR-ELL-SWAP", "error", "shape", "bore", "h.A", "core"),
            ("ellExtreme", "N-NKR-ELL-EXTREME", "error", "shape", "bore", "h.A", "core"),
            ("filBig", "N-NKR-FIL-BIG", "error", "mold", "ring", "r.rf", "core"),
            ("wallThin", "N-NKR-WALL-THIN", "warn", "mold", "ring", "r.rf", "core"),
            ("def90", "N-NKR-DEF90", "info", "shape", "sum", null, "core"),
            ("noArea", "N-NKR-NO-AREA", "error", "shape", "plaque", "q.H", "core"),
            ("rootGap", "N-NKR-ROOT-GAP", "error", "mold", "root", "q.ov", "core"),
            ("rootTangent", "N-NKR-ROOT-TANGENT", "error", "mold", "root", "q.ov", "core"),
            ("rootNarrow", "N-NKR-ROOT-NARROW", "error", "mold", "root", "q.rw", "core"),
            ("rootThin", "N-NKR-ROOT-THIN", "warn", "mold", "root", "q.rw", "core"),
            ("boreHit", "N-NKR-BORE-HIT", "error", "mold", "root", "q.ov", "core"),
            ("glyphMissing", "N-NKR-GLYPH-MISSING", "error", "art", "name", "t1.s", "core"),
            ("txtLong", "N-NKR-TXT-LONG", "error", "art", "name", "t1.s", "core"),
            ("textFit", "N-NKR-TEXT-FIT", "error", "art", "name", "t1.s", "core"),
            ("textOut", "N-NKR-TEXT-OUT", "error", "art", "name", "t1.h", "core"),
            ("noArt", "N-NKR-NO-ART", "warn", "art", "pat", null, "core"),
            ("lineThin", "N-NKR-LINE-THIN", "warn", "art", "pat", "k.w", "core"),
            ("artOverlap", "N-NKR-ART-OVERLAP", "warn", "art", "lay", "t1.dx", "core"),
            ("contentOut", "N-NKR-CONTENT-OUT", "error", "art", "lay", "t1.dy", "core"),
            ("contentRing", "N-NKR-CONTENT-RING", "error", "art", "lay", "t1.dy", "core"),
            ("marginIn", "N-NKR-MARGIN-IN", "warn", "mold", "relief", "q.m", "core"),
            ("noBorder", "N-NKR-NO-BORDER", "warn", "mold", "relief", "bd.i", "core"),
            ("residZero", "N-NKR-RESID-ZERO", "error", "mold", "relief", "k.d", "core"),
            ("residThrough", "N-NKR-RESID-THROUGH", "error", "mold", "relief", "k.d", "core"),
            ("residThin", "N-NKR-RESID-THIN", "warn", "mold", "relief", "k.d", "core"),
            ("rootCut", "N-NKR-ROOT-CUT", "error", "mold", "relief", "t1.dy", "core"),
            ("nkHit", "N-NKR-NK-HIT", "error", "mold", "ref", "nk.D", "core"),
            ("nkPoss", "N-NKR-NK-POSS", "warn", "mold", "ref", "nk.eD", "core"),
            ("nkPTouch", "N-NKR-NK-PTOUCH", "info", "mold", "ref", "nk.eD", "core"),
            ("nkTouch", "N-NKR-NK-TOUCH", "info", "mold", "ref", "nk.D", "core"),
            ("nkUnk", "N-NKR-NK-UNK", "warn", "mold", "ref", "nk.D", "core"),
            ("nkPart", "N-NKR-NK-PART", "warn", "mold", "ref", "nk.s0", "core"),
            ("nkPos", "N-NKR-NK-POS", "warn", "mold", "ref", "nk.x", "core"),
            ("nkShort", "N-NKR-NK-SHORT", "warn", "mold", "ref", "mv.zc", "core"),
            ("nkOff", "N-NKR-NK-OFF", "info", "mold", "ref", null, "core"),
            ("nkDemo", "N-NKR-NK-DEMO", "info", "mold", "ref", "nk.D", "core"),
            ("procInput", "N-NKR-PROC-INPUT", "warn", "mold", "proc", "mv.g", "core"),
            ("realUnverified", "N-NKR-REAL-UNVERIFIED", "info", "mold", "status", null, "core"),
            ("geoRule", "N-NKR-GEO-RULE", "error", "mold", "status", null, "core"),
            ("meshInvalid", "N-NKR-MESH-INVALID", "error", "mold", "status", null, "core"),
            ("range", "N-NKR-RANGE", "error", "mold", "status", null, "core"),
            ("plaqueNone", "N-NKR-PLAQUE-NONE", "error", "shape", "plaque", "q.H", "core"),
            ("srcMissing", "N-NKR-SRC-MISSING", "error", "art", "pat", "t1.f", "core"),
            ("svgAdopt", "N-NKR-SVG-ADOPT", "warn", "art", "pat", null, "ui"),
            ("edgeBudget", "N-NKR-EDGE-BUDGET", "error", "art", "pat", null, "core"),
            ("island", "N-NKR-ISLAND", "error", "mold", "status", null, "core"),
            ("memberMissing", "N-NKR-MEMBER-MISSING", "error", "mold", "status", null, "core"),
            ("internal", "N-NKR-INTERNAL", "error", "mold", "status", null, "core"),
            ("rowEmpty", "N-NKR-ROW-EMPTY", "error", "art", "name", "t1.s", "batch"),
        };
        // Materialized once into a list; because Issue uses FirstOrDefault, only the first row for
        // a given code is ever returned.
        return rows.Select(r => new NapkinRingIssueSpec(r.Code, r.Native, r.Severity, r.Tab, r.Group, r.Field, IssueTag(r.Code), r.Kind)).ToList();
    }

    /// <summary>
    /// Codes without an entry get an empty tag, so a new issue row needs a matching case here to be
    /// labelled.
    /// </summary>
    private static string IssueTag(string code) => code switch
    {
        "ellSwap" => "长短轴颠倒",
        "ellExtreme" => "椭圆超支持域",
        "filBig" => "圆润过大",
        "wallThin" => "入口壁薄",
        "plaqueNone" => "牌头没有材料",
        "noArea" => "牌面没有可用区",
        "glyphMissing" => "缺字",
        "txtLong" => "姓名过长",
        "textFit" => "字高放不下",
        "textOut" => "手动字高越界",
        "artOverlap" => "字图重叠",
        "noArt" => "图案为空",
        "lineThin" => "细线",
        "contentOut" => "内容越出牌头",
        "contentRing" => "内容压到环",
        "marginIn" => "进入边距",
        "noBorder" => "边框为空",
        "rootGap" => "根部脱离",
        "rootTangent" => "根部相切",
        "rootNarrow" => "根部过窄",
        "rootThin" => "根部低于目标",
        "rootCut" => "根部被切",
        "boreHit" => "孔被侵入",
        "residZero" => "凹深触底",
        "residThrough" => "凹深穿底",
        "residThin" => "残厚偏薄",
        "nkHit" => "餐巾束确定穿插",
        "nkPoss" => "可能穿插",
        "nkPTouch" => "可能接触",
        "nkTouch" => "名义接触",
        "nkUnk" => "参考未知",
        "nkPart" => "范围未核对",
        "nkPos" => "未在目标孔",
        "nkShort" => "未覆盖环深",
        "nkOff" => "用途未核对",
        "nkDemo" => "示例参考",
        "range" => "字段无效",
        "edgeBudget" => "超出预算",
        "meshInvalid" => "网格无效",
        "island" => "分离实体",
        "memberMissing" => "成员缺失",
        "geoRule" => "规则未知",
        "internal" => "内部错误",
        "realUnverified" => "待实物验证",
        "def90" => "超默认 90",
        "srcMissing" => "源路径缺失",
        "svgAdopt" => "SVG 待采用",
        "procInput" => "过程输入无效",
        "rowEmpty" => "空行",
        _ => "",
    };
}
