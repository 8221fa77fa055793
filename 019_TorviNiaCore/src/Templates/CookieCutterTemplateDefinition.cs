/*
 * Holds the static catalog behind the cookie-cutter-and-stamp template: tuning constants, the
 * numeric field table, the choice lists, the parameter descriptors, the presets, the shape
 * library, the record-condition list and the issue catalog. FieldTable is the root of most
 * lookups. FieldMap, NumberKeys and OptionalKeys are projections of it, and Parameters() turns it,
 * the fixed choices and the evidence records into the descriptor list inside Definition.
 * CreatePreset and CreateFixtureE copy the defaults of those descriptors into a fresh dictionary
 * and then overwrite chosen ids. Static initializers run in the order they appear in this file, so
 * Definition can only use lists declared above it. Library, RecordConditions and Issues are built
 * lazily on first access.
 */
using System.Globalization;
using System.Text;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>「饼干切模与压印器」的模板、参数、预设与确定性几何。</summary>
public static partial class CookieCutterTemplateDefinition
{
    /// <summary>
    /// Template and generator identifiers, plus the two member role names. Role names are reused as
    /// field groups, as the choice values of PrintedMembers and as tuple patterns in PoseName and
    /// PoseKey.
    /// </summary>
    public const string TemplateId = "craft.cookie-cutter-stamp";
    public const string GeneratorId = "builtin.cookie-cutter-stamp";
    public const string CutterRole = "cutter";
    public const string StampRole = "stamp";
    public const int GeometryVersion = 1;
    public const int LayoutPolicyVersion = 1;
    public const int CheckRuleVersion = 2;
    public const int SvgRule = 1;
    public const int SourceFormat = 2;
    public const int EvidenceFormat = 1;
    public const double NumEps = 1e-7;
    public const double AreaEps = 1e-6;
    /// <summary>
    /// Serves three purposes: the chord-height tolerance passed to CircleRing for the F29-C mark,
    /// the Step of several measurement-error fields, and the Min of the three obstacle-size fields.
    /// </summary>
    public const double ArcTolerance = 0.01;
    public const double CurveTolerance = 0.02;
    /// <summary>
    /// Also the default of k.m and c.te and the lower bound of k.w, so raising it moves those
    /// values together.
    /// </summary>
    public const double MinFeatureWidth = 0.8;
    public const double MinWall = 1;
    public const double MinCavity = 3;
    public const double MinBaseNeck = 3;
    public const double MinIslandArea = 1;
    public const int EdgeSteps = 8;
    public const double DefaultMaxSize = 90;
    public const int SvgByteBudget = 2_000_000;
    public const int EdgeBudget = 60_000;
    public const int TextBudget = 32;
    public const int TraceByteBudget = 8_000_000;
    /// <summary>
    /// A number field's companion flag id is its key plus this suffix. BaseOf removes it again, so
    /// "o.rt.set" resolves to "o.rt".
    /// </summary>
    public const string SetSuffix = ".set";
    public const int ContentMaximum = 4_000_000;
    /// <summary>
    /// Length cap for the short key-like texts preset, o.lib and i.set. The content texts use
    /// ContentMaximum, and t.s uses TextSourceMaximum.
    /// </summary>
    public const int KeyMaximum = 128;
    public const int TextSourceMaximum = 2_000;
    /// <summary>
    /// Caps for evidence data. Record text fields use EvidenceTextMaximum. HiddenLimit hands out
    /// EvidenceLinkMaximum to "lk" and the snapshot cap to "cond", "prev", res.lost and id.log.
    /// </summary>
    public const int EvidenceTextMaximum = 500;
    public const int EvidenceSnapshotMaximum = 8000;
    public const int EvidenceLinkMaximum = 1600;
    public const int IdentityLogMaximum = 8;
    /// <summary>
    /// Default of m.B, the diagnostic position field.
    /// </summary>
    public const double DemoDiagnosticPosition = 5;
    /// <summary>
    /// Default of o.k, the shape ratio field.
    /// </summary>
    public const double RectangleLockedRatio = 0.75;
    /// <summary>
    /// StructureName gives this id a name, but it is absent from Structures, so the "mt" choice
    /// never offers it. MembersOf treats it like any structure other than S02 and returns the
    /// cutter only.
    /// </summary>
    public const string RoadmapStructure = "S03";
    public const int AssetVersion = 1;
    /// <summary>
    /// Text slot ids. TextSlots always includes the main slot for non-empty text and adds one
    /// reference slot for each script class found in that text.
    /// </summary>
    public const string MainSlot = "main";
    public const string CjkReferenceSlot = "ref.cjk";
    public const string LatinReferenceSlot = "ref.lat";
    /// <summary>
    /// Absent from PresetIds, so CreatePreset rejects it. Only CreateFixtureE writes it into
    /// "preset". The name functions still recognise it.
    /// </summary>
    public const string FixturePresetId = "F29-E";

    /// <summary>作者字段表（唯一源）。Min/Max/Default 也供参数定义使用。</summary>
    private static readonly CookieCutterFieldSpec[] FieldTable =
    [
        new("o.L", "目标切出长边 L", "mm", 60, 30, 120, "shape", "size", "用户设计值"),
        new("o.W", "目标切出宽 W", "mm", 60, 30, 120, "shape", "size", "用户设计值"),
        new("o.H", "目标切出高 H", "mm", 45, 30, 120, "shape", "size", "用户设计值"),
        new("o.k", "外形比例", "比例", RectangleLockedRatio, 0.2, 1, "shape", "form", "用户设计值", false, ArcTolerance, "比例（精细量）", false),
        new("o.n", "尖角／节数", "个", 5, 3, 24, "shape", "form", "用户设计值", true, 1, "", false),
        new("o.rt", "尖角／转角圆润", "mm", 1.8, 0, 10, "shape", "form", "用户设计值", false, 0.1, "薄特征（跨度 ≤ 5 mm）", false),
        new("o.rv", "凹处圆润", "mm", 1.2, 0, 10, "shape", "form", "用户设计值", false, 0.1, "薄特征（跨度 ≤ 5 mm）", false),
        new("o.rc", "圆角半径", "mm", 6, 0, 30, "shape", "form", "用户设计值", false, 1, "", false),
        new("o.amp", "波幅", "mm", 1.5, 0.3, 6, "shape", "form", "用户设计值", false, 0.1, "薄特征（跨度 ≤ 5 mm）", false),
        new("o.pitch", "波距", "mm", 7.5, 3, 30, "shape", "form", "用户设计值", false, 0.1, "精细量", false),
        new("o.rot", "外形旋转", "°", 0, -180, 180, "shape", "form", "用户设计值"),
        new("i.dx", "印纹位置 X", "mm", 0, -60, 60, "art", "place", "用户设计值"),
        new("i.dy", "印纹位置 Y", "mm", 0, -60, 60, "art", "place", "用户设计值"),
        new("i.sc", "印纹整体缩放", "%", 100, 20, 300, "art", "place", "用户设计值"),
        new("i.rot", "印纹整体旋转", "°", 0, -180, 180, "art", "place", "用户设计值"),
        new("t.h", "文字高度", "mm", 9, 3, 40, "art", "text", "用户设计值"),
        new("t.x", "文字位置 X", "mm", 0, -60, 60, "art", "text", "用户设计值"),
        new("t.y", "文字位置 Y", "mm", 6, -60, 60, "art", "text", "用户设计值"),
        new("t.rot", "文字旋转", "°", 0, -180, 180, "art", "text", "用户设计值"),
        new("k.w", "印纹宽 w", "mm", 1.2, MinFeatureWidth, 3, "art", "stroke", "用户设计值", false, 0.1, "薄特征（跨度 ≤ 5 mm）"),
        new("k.d", "印纹凸出 d", "mm", 1.2, 0.5, 2.5, "art", "stroke", "用户设计值", false, 0.1, "薄特征（跨度 ≤ 5 mm）"),
        new("k.m", "内纹边余 m", "mm", MinFeatureWidth, 0, 5, "art", "stroke", "用户设计值", false, 0.1, "薄特征（跨度 ≤ 5 mm）"),
        new("c.H", "切模总高 H", "mm", 14, 10, 25, "mold", CutterRole, "用户设计值"),
        new("c.tw", "主壁厚 tw", "mm", 1.2, 1, 2, "mold", CutterRole, "用户设计值", false, 0.1, "薄特征（跨度 ≤ 5 mm）"),
        new("c.te", "刃厚 te", "mm", MinFeatureWidth, 0.6, 1, "mold", CutterRole, "用户设计值", false, 0.1, "薄特征（跨度 ≤ 5 mm）"),
        new("c.hb", "刃口过渡高 hb", "mm", 2, 0.5, 5, "mold", CutterRole, "用户设计值", false, 0.1, "薄特征（跨度 ≤ 5 mm）"),
        new("c.g", "握边外伸 g", "mm", 4, 2, 5, "mold", CutterRole, "用户设计值", false, 0.1, "薄特征（跨度 ≤ 5 mm）"),
        new("c.hg", "握边高 hg", "mm", 2.4, 1.6, 4, "mold", CutterRole, "用户设计值", false, 0.1, "薄特征（跨度 ≤ 5 mm）"),
        new("k.c", "单侧配合 c", "mm", 0.4, 0.2, 1, "mold", StampRole, "用户设计值", false, 0.05, "间隙（精细量）"),
        new("k.tb", "压印底板 tb", "mm", 2.4, 1.6, 5, "mold", StampRole, "用户设计值", false, 0.1, "薄特征（跨度 ≤ 5 mm）"),
        new("k.hd", "握柄直径", "mm", 16, 10, 30, "mold", StampRole, "用户设计值"),
        new("k.hh", "握柄高", "mm", 12, 6, 30, "mold", StampRole, "用户设计值"),
        new("k.rr", "握柄根部加强", "mm", 2, 0, 5, "mold", StampRole, "用户设计值", false, 0.1, "薄特征（跨度 ≤ 5 mm）"),
        new("m.D", "目标材料厚 D", "mm", 5, 2, 12, "mold", "mat", "参考", false, 0.1, "实测量（精细）"),
        new("m.eD", "材料厚误差 ±", "mm", 0, 0, 3, "mold", "mat", "参考", false, 0.05, "测量误差（精细）"),
        new("m.B", "诊断目标位置 B", "mm", DemoDiagnosticPosition, -5, 40, "mold", "mat", "观察", false, 0.1, "位置精细量（与实测材料厚同精度）"),
        new("sp.z", "承托面高度", "mm", 0, -5, 5, "mold", "sup", "参考", false, 0.001, "位置精细量（零判定附近）"),
        new("sp.ez", "承托面位置误差 ±", "mm", 0, 0, 2, "mold", "sup", "参考", false, ArcTolerance, "测量误差（精细）"),
        new("mv.zc", "切模终点 Z", "mm", 0, -2, 5, "mold", "proc", "观察", false, 0.001, "位置精细量（零判定附近）"),
        new("mv.sx", "压印器对位 X", "mm", 0, -150, 150, "mold", "proc", "观察", false, 0.001, "位置精细量（零判定附近）"),
        new("mv.sy", "压印器对位 Y", "mm", 0, -150, 150, "mold", "proc", "观察", false, 0.001, "位置精细量（零判定附近）"),
        new("mv.ex", "对位误差 X ±", "mm", 0, 0, 5, "mold", "proc", "参考", false, ArcTolerance, "测量误差（精细）"),
        new("mv.ey", "对位误差 Y ±", "mm", 0, 0, 5, "mold", "proc", "参考", false, ArcTolerance, "测量误差（精细）"),
        new("mv.lift", "进入起点余量", "mm", 2, 0.5, 20, "mold", "proc", "观察", false, 0.1, "观察范围"),
        new("ob.x", "障碍中心 X", "mm", 0, -150, 150, "mold", "obs", "参考", false, 0.1, "实测量（精细）"),
        new("ob.y", "障碍中心 Y", "mm", 0, -150, 150, "mold", "obs", "参考", false, 0.1, "实测量（精细）"),
        new("ob.z", "障碍中心 Z", "mm", 6, -20, 60, "mold", "obs", "参考", false, 0.1, "实测量（精细）"),
        new("ob.w", "障碍宽", "mm", 0.2, ArcTolerance, 200, "mold", "obs", "参考", false, ArcTolerance, "实测量（精细）", true),
        new("ob.h", "障碍深", "mm", 0.2, ArcTolerance, 200, "mold", "obs", "参考", false, ArcTolerance, "实测量（精细）", true),
        new("ob.d", "障碍高", "mm", 0.1, ArcTolerance, 200, "mold", "obs", "参考", false, ArcTolerance, "实测量（精细）", true),
        new("ob.ex", "障碍位置误差 X ±", "mm", 0, 0, 5, "mold", "obs", "参考", false, ArcTolerance, "测量误差（精细）"),
        new("ob.ey", "障碍位置误差 Y ±", "mm", 0, 0, 5, "mold", "obs", "参考", false, ArcTolerance, "测量误差（精细）"),
        new("ob.ez", "障碍位置误差 Z ±", "mm", 0, 0, 5, "mold", "obs", "参考", false, ArcTolerance, "测量误差（精细）"),
        new("out.rot", "输出转角", "°", 0, -180, 180, "mold", "out", "用户设计值")
    ];

    /// <summary>
    /// Ordinal lookup keyed by field key. ToDictionary throws during type initialization if two
    /// rows share a key, so every key in FieldTable must be unique.
    /// </summary>
    private static readonly Dictionary<string, CookieCutterFieldSpec> FieldMap = FieldTable.ToDictionary(f => f.Key, StringComparer.Ordinal);

    public static IReadOnlyList<CookieCutterFieldSpec> Fields => FieldTable;

    /// <summary>
    /// Matches the exact key without stripping the suffix, so a companion id such as "o.k.set" is
    /// not a number key even though Field resolves it.
    /// </summary>
    public static bool IsNumber(string key) => key != null && FieldMap.ContainsKey(key);

    /// <summary>
    /// Strips the ".set" suffix before the lookup, so a companion flag id resolves to the spec of
    /// its number field. Returns null for null or unknown keys.
    /// </summary>
    public static CookieCutterFieldSpec? Field(string key) => key != null && FieldMap.TryGetValue(BaseOf(key), out var f) ? f : null;

    /// <summary>
    /// Both checks are needed. For "o.k.set", Field finds the o.k spec, but IsNumber rejects the
    /// suffixed id, so only the bare key of a field with an Optional value counts as optional.
    /// </summary>
    public static bool IsOptional(string key) => Field(key) is { Optional: not null } && IsNumber(key);

    /// <summary>
    /// Parameters() uses this to choose the companion flag's label suffix: shape parameters read as
    /// "set", all other optional fields read as "entered".
    /// </summary>
    public static bool IsShapeParameter(string key) => ShapeParameterKeys.Contains(key, StringComparer.Ordinal);

    /// <summary>
    /// For example, "o.rt" becomes "o.rt.set".
    /// </summary>
    public static string SetId(string key) => key + SetSuffix;

    /// <summary>
    /// Removes exactly SetSuffix.Length characters when IsSetId reports a set id. Any other id is
    /// returned unchanged.
    /// </summary>
    public static string BaseOf(string id) => IsSetId(id) ? id[..^SetSuffix.Length] : id;

    /// <summary>
    /// Unknown keys fall back to a step of 1.
    /// </summary>
    public static double FieldStep(string key) => Field(key)?.Step ?? 1;

    public static string FieldLabel(string id)
    {
        // Normalising first means a companion flag id reports its number field's label, not the
        // flag's own suffixed label.
        var key = BaseOf(id);
        // Three-level fallback. Number fields use their table label. Choice, flag and text ids use
        // the LabelKey of their Definition descriptor. An id found in neither returns itself.
        return Field(key)?.Label ?? Definition.Parameters.FirstOrDefault(p => p.Id == key)?.LabelKey ?? key;
    }

    public static string FieldUnit(string key) => Field(key)?.Unit ?? "";

    /// <summary>
    /// Unknown keys yield (NaN, NaN), so any range comparison against them is false.
    /// </summary>
    public static (double Min, double Max) FieldRange(string key) => Field(key) is { } f ? (f.Min, f.Max) : (double.NaN, double.NaN);

    /// <summary>
    /// NaN for unknown keys, in line with FieldRange.
    /// </summary>
    public static double FieldDefault(string key) => Field(key)?.Default ?? double.NaN;

    public static (string Tab, string Group)? FieldPlace(string key) => Field(key) is { } f ? (f.Tab, f.Group) : null;

    public static string FieldDependency(string key)
    {
        // A null key becomes "", which matches no prefix and ends up as "geo".
        key = BaseOf(key ?? "");
        // Reference inputs: every m., sp. and ob. field, plus the two alignment-error fields.
        // mv.ex and mv.ey must be tested here, before the general "mv." prefix below, or they
        // would be classed as view.
        if (key.StartsWith("m.", StringComparison.Ordinal) || key.StartsWith("sp.", StringComparison.Ordinal) || key.StartsWith("ob.", StringComparison.Ordinal) || key is "mv.ex" or "mv.ey")
            return "ref";
        // The remaining mv. fields (end Z, alignment X/Y, lift) are observation-only. For example,
        // "mv.zc" returns "view".
        if (key.StartsWith("mv.", StringComparison.Ordinal))
            return "view";
        // out.rot is the only output-only field. Everything else, such as "o.L" or "c.tw", counts
        // as geometry.
        return key == "out.rot" ? "out" : "geo";
    }

    /// <summary>
    /// Kept in table order, which is also the order in which Parameters() emits the number
    /// descriptors.
    /// </summary>
    public static IReadOnlyList<string> NumberKeys { get; } = [.. FieldTable.Select(f => f.Key)];
    /// <summary>
    /// Only rows whose spec carries an Optional value. These are the keys that also get a companion
    /// ".set" flag.
    /// </summary>
    public static IReadOnlyList<string> OptionalKeys { get; } = [.. FieldTable.Where(f => f.Optional is not null).Select(f => f.Key)];

    #region 枚举来源

    /// <summary>
    /// The structures offered for the "mt" choice. MembersOf returns both members only for S02.
    /// </summary>
    public static IReadOnlyList<string> Structures { get; } = ["S01", "S02"];
    public static IReadOnlyList<string> OuterSources { get; } = ["lib", "svg", "draw"];
    public static IReadOnlyList<string> InnerSources { get; } = ["none", "set", "draw", "svg"];
    public static IReadOnlyList<string> Fonts { get; } = ["sans", "serif"];
    public static IReadOnlyList<string> Views { get; } = ["imprint", "work", "use"];
    /// <summary>
    /// "unrec" is a valid stored source but is missing from SelectableSources. It is the value
    /// FillMissingSources writes into values that lack a source.
    /// </summary>
    public static IReadOnlyList<string> Sources { get; } = ["demo", "meas", "unk", "unrec"];
    public static IReadOnlyList<string> SelectableSources { get; } = ["demo", "meas", "unk"];
    /// <summary>
    /// hd and tr are references without a ".src" choice, so only the three keys in
    /// SourcedReferenceKeys get a source value filled in.
    /// </summary>
    public static IReadOnlyList<string> ReferenceKeys { get; } = ["m", "sp", "ob", "hd", "tr"];
    public static IReadOnlyList<string> SourcedReferenceKeys { get; } = ["m", "sp", "ob"];
    public static IReadOnlyList<string> CutterPoses { get; } = ["flange", "blade"];
    public static IReadOnlyList<string> StampPoses { get; } = ["handle", "face"];
    public static IReadOnlyList<string> PrintedMembers { get; } = ["all", CutterRole, StampRole];
    public static IReadOnlyList<string> EvidenceStates { get; } = ["none", "rec"];
    public static IReadOnlyList<string> EvidenceMaterials { get; } = ["PLA", "PETG", "ASA", "TPU", "other"];
    public static IReadOnlyList<string> EvidenceKinds { get; } = ["ck", "pr", "as", "ev"];
    /// <summary>
    /// Parameters() assigns each key to its record kind by the "kind." prefix. The key order here
    /// sets the descriptor order inside each kind.
    /// </summary>
    public static IReadOnlyList<string> RecordTextKeys { get; } = ["ck.note", "pr.dev", "pr.proc", "pr.obs", "as.mat", "as.how", "as.surf", "as.obs", "as.lim", "ev.use", "ev.mat", "ev.clean", "ev.contact", "ev.obs", "ev.lim"];
    /// <summary>
    /// These free-text findings are classed Excluded by EvidenceRole. The other record text keys
    /// are either record conditions or geometry.
    /// </summary>
    public static IReadOnlyList<string> RecordContentKeys { get; } = ["ck.note", "pr.obs", "as.obs", "as.lim", "ev.obs", "ev.lim"];
    /// <summary>
    /// Each suffix is combined with every record kind, giving hidden ids such as "ck.fmt" or
    /// "ev.prev". HiddenLimit sets their length caps.
    /// </summary>
    public static IReadOnlyList<string> RecordHiddenSuffixes { get; } = ["fmt", "cond", "sig", "lk", "prev"];
    public static IReadOnlyList<string> ContentKeys { get; } = ["o.draw", "o.svg", "i.items", "i.svg", "tr"];
    /// <summary>
    /// The seven form keys. They decide the companion flag label in Parameters().
    /// </summary>
    public static IReadOnlyList<string> ShapeParameterKeys { get; } = ["o.k", "o.n", "o.rt", "o.rv", "o.rc", "o.amp", "o.pitch"];

    #endregion

    #region 参数定义

    /// <summary>
    /// Catalog of derived measurements shown to the user. Each entry holds an id, a label, how the
    /// value is computed in the notation of its text, and the object it belongs to.
    /// </summary>
    public static IReadOnlyList<CookieCutterDerivedSpec> Derived { get; } =
    [
        new("d.cut", "目标切出轮廓实际尺寸", "最终 Ω 的真实包围盒（离散误差另列）", "切出轮廓"),
        new("d.cenv", "cutter 完整外包络", "Ω⊕(tw＋g) 的包围盒 × H（含握边，不是切出尺寸）", "cutter 最终实体"),
        new("d.wall", "主壁外轮廓", "Ω⊕tw 的包围盒", "cutter 最终实体"),
        new("d.base", "stamp 底板", "Ω⊖c 的包围盒（单侧留量 c）", "stamp 最终实体"),
        new("d.senv", "stamp 完整包络", "底板、印纹与握柄并集 × (d＋tb＋握柄高)", "stamp 最终实体"),
        new("d.use", "正常使用打印件并集包络", "cutter（Z 0…H）∪ stamp（Z＝B＋u）", "正常使用位姿"),
        new("d.press", "名义几何压入量 p", "p＝D−B＋d（只说明假设位置，不是实物自动限深）", "材料目标"),
        new("d.thin", "实际最薄材料", "主壁、刃口、底板与印纹按最终区域求得的最细处", "最终材料"),
        new("d.clr", "进入间隙", "stamp 各层在对位位置相对 Ω 的最小单侧净距", "配合")
    ];

    public static IReadOnlyList<string> ChoiceKeys { get; } = ["preset", "mt", "o.src", "o.lib", "o.lock", "i.src", "t.s", "t.f", "m.use", "m.src", "m.Bauto", "sp.use", "sp.src", "ob.use", "ob.src", "hd.use", "tr.use", "tr.keep", "out.cpose", "out.spose"];

    /// <summary>
    /// Built once during type initialization. Parameters() is materialized into an array here, so
    /// it runs once and reads FieldTable and the choice lists declared above this line.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin", TemplateId, 1, GeneratorId, 1, 1,
        "饼干切模与压印器",
        "由一条目标切出轮廓生成可打印的外切模，可选生成同一来源的独立压印器：外框来自参数化外形、外框库、成套图案、本地 SVG 或二维自绘，印纹来自成套图案、自绘线条与填充、文字字形或本地 SVG；偏置为真实等距、各成员为单一闭合实体；配合、压切过程、参考误差域与材料作用目标按理想二维区域与层高解析检查。真实切割、压印、脱模、抓握、清洁与食品接触未经实物验证",
        ["craft-molds"], ["cookie-cutter-stamp"],
        TemplateResultKind.GeneratedMesh, TemplateLifecycleState.Stable, TemplateSourceKind.BuiltIn,
        [.. Parameters()],
        "Pp.Brush.Brand.Surface", "template.cookie-cutter-stamp", "Proprietary", null, null, true);

    /// <summary>
    /// Emits descriptors in a fixed order: fixed choices, flags and texts first; then each number
    /// field, followed directly by its companion flag if it has one; then each evidence record;
    /// then two snapshot texts. Ids must be unique, because CreatePreset builds an ordinal
    /// dictionary from them and would throw on a duplicate.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Text("preset", "候选预设", KeyMaximum, "F29-A");
        yield return Choice("mt", "结构", "S01", [.. Structures]);
        yield return Choice("o.src", "外框来源", "lib", [.. OuterSources]);
        yield return Text("o.lib", "外框库条目", KeyMaximum, "star5");
        yield return Flag("o.lock", "锁比例", true);
        yield return Text("o.draw", "自绘外框", ContentMaximum);
        yield return Text("o.svg", "SVG 外框", ContentMaximum);
        yield return Choice("i.src", "印纹来源", "none", [.. InnerSources]);
        yield return Text("i.set", "成套图案", KeyMaximum);
        yield return Text("i.items", "印纹条目", ContentMaximum, "[]");
        yield return Text("i.svg", "SVG 印纹资源", ContentMaximum);
        yield return Text("t.s", "文字", TextSourceMaximum);
        yield return Choice("t.f", "字体", "sans", [.. Fonts]);
        yield return Flag("m.use", "采用目标材料", true);
        yield return Choice("m.src", "材料来源", "demo", [.. Sources]);
        yield return Flag("m.Bauto", "诊断位置自动（B＝D）", true);
        yield return Flag("sp.use", "采用承托面", true);
        yield return Choice("sp.src", "承托面来源", "demo", [.. Sources]);
        yield return Flag("ob.use", "采用刚性障碍", false);
        yield return Choice("ob.src", "刚性障碍来源", "demo", [.. Sources]);
        yield return Flag("hd.use", "采用手部占位", false);
        yield return Flag("tr.use", "采用描摹参考图", false);
        yield return Flag("tr.keep", "将描摹参考图保存到本工程（仅本地，不上传）", false);
        yield return Text("tr", "描摹参考图", ContentMaximum);
        yield return Choice("out.cpose", "cutter 输出姿态", "flange", [.. CutterPoses]);
        yield return Choice("out.spose", "stamp 输出姿态", "handle", [.. StampPoses]);
        // Each FieldTable row becomes one Number descriptor. Its default, unit, range and step
        // come from the row, so the table is the single source for these values.
        foreach (var f in FieldTable)
        {
            yield return new TemplateParameterDescriptor(f.Key, TemplateParameterKind.Number, f.Label, f.Label, new TemplateNumberValue(f.Default), f.Unit,
                f.Min, f.Max, f.Step, 4, null, null, true, false, true, null, null, null, null, true, false);
            // Only rows with an Optional value get a Boolean companion "<key>.set", and its
            // default is that Optional value. SetOptional later keeps the number and the flag in
            // step.
            if (f.Optional is bool isSet)
                yield return Flag(SetId(f.Key), f.Label + (IsShapeParameter(f.Key) ? "（已设）" : "（已输入）"), isSet);
        }
        foreach (var kind in EvidenceKinds)
        {
            // Every record kind gets a state choice "<kind>.st", starting at "none".
            yield return Choice(kind + ".st", RecordName(kind), "none", [.. EvidenceStates]);
            // Only the print record gets the member and material choices. For "pr" the full output
            // order is pr.st, pr.who, pr.mat, pr.dev, pr.proc, pr.obs, then pr.fmt, pr.cond,
            // pr.sig, pr.lk and pr.prev.
            if (kind == "pr")
            {
                yield return Choice("pr.who", "所记成员", "all", [.. PrintedMembers]);
                yield return Choice("pr.mat", "打印材料", "PLA", [.. EvidenceMaterials]);
            }
            // The match includes the dot, so a kind only picks up keys written as "<kind>.<name>".
            foreach (var key in RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
                yield return Text(key, RecordFieldLabel(key), EvidenceTextMaximum);
            // The hidden texts get a label built from the record name plus the suffix name, and a
            // cap that depends on the suffix.
            foreach (var suffix in RecordHiddenSuffixes)
                yield return Text(kind + "." + suffix, HiddenLabel(RecordName(kind), suffix), HiddenLimit(suffix));
        }
        yield return Text("res.lost", "保存前已缺失的资源", EvidenceSnapshotMaximum);
        yield return Text("id.log", "生成身份迁移记录", EvidenceSnapshotMaximum);
    }

    /// <summary>
    /// Any kind other than ck, pr or as, including an unknown one, gets the usage/cleaning/contact
    /// name used for "ev".
    /// </summary>
    public static string RecordName(string kind) => kind switch
    {
        "ck" => "软件检查记录",
        "pr" => "实际打印记录",
        "as" => "实际切割／压印／脱模记录",
        _ => "用途／清洁／接触条件记录"
    };

    /// <summary>
    /// The fallback label covers both as.lim and ev.lim, and also any key that is not listed.
    /// </summary>
    private static string RecordFieldLabel(string key) => key switch
    {
        "ck.note" => "检查说明",
        "pr.dev" => "打印设备",
        "pr.proc" => "打印工艺",
        "pr.obs" => "观察",
        "as.mat" => "被切压材料",
        "as.how" => "操作方式",
        "as.surf" => "承托面",
        "as.obs" => "观察",
        "as.lim" => "限制",
        "ev.use" => "用途",
        "ev.mat" => "打印材料与表面处理",
        "ev.clean" => "清洁方式",
        "ev.contact" => "接触条件",
        "ev.obs" => "观察结论",
        _ => "限制"
    };

    /// <summary>
    /// A switch expression binds tighter than +, so the result is the record name followed by the
    /// suffix name. For example, the ck name plus "快照格式" for "fmt". "prev" and any unknown suffix
    /// take the last label.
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
    /// Character caps for hidden texts: 8 for fmt, 64 for sig, EvidenceLinkMaximum for lk, and
    /// EvidenceSnapshotMaximum for cond, prev or anything else.
    /// </summary>
    private static int HiddenLimit(string suffix) => suffix switch
    {
        "fmt" => 8,
        "sig" => 64,
        "lk" => EvidenceLinkMaximum,
        _ => EvidenceSnapshotMaximum
    };

    /// <summary>
    /// Builds an Enum descriptor whose value set is the given list. The label is passed twice, once
    /// as label and once as label key.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices) =>
        new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), null, null, null, null, 1, choices, null, true, false, true, null, null, null, null, true, false);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value), null, null, null, null, 1, null, null, true, false, true, null, null, null, null, true, false);

    /// <summary>
    /// Unlike Choice and Flag, this passes the maximum text length in the slot the others leave
    /// null. The default value is "" unless one is given.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, int max, string value = "") =>
        new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value), null, null, null, null, 1, null, max, false, false, true, null, null, null, null, true, false);

    /// <summary>
    /// Sets an optional number and its companion flag together. A null value writes only flag=false
    /// and leaves any earlier number in place, so clearing the field does not erase the stored
    /// value.
    /// </summary>
    public static void SetOptional(IDictionary<string, TemplateParameterValue> values, string key, double? value)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Rejects non-optional fields, unknown keys and companion ids themselves. For example,
        // "o.k.set" fails because IsNumber does not accept it.
        if (!IsOptional(key))
            throw new ArgumentException("不是带伴随开关的字段。", nameof(key));
        if (value is double v)
            values[key] = new TemplateNumberValue(v);
        values[SetId(key)] = new TemplateBooleanValue(value.HasValue);
    }

    /// <summary>
    /// Fills in "unrec" for each of m.src, sp.src and ob.src that is missing, and returns the ids
    /// it added. Existing values are never overwritten. An empty dictionary gets all three, and the
    /// returned list names all three.
    /// </summary>
    public static IReadOnlyList<string> FillMissingSources(IDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var added = new List<string>();
        foreach (var reference in SourcedReferenceKeys)
        {
            var id = reference + ".src";
            if (!values.ContainsKey(id))
            {
                values[id] = new TemplateEnumValue("unrec");
                added.Add(id);
            }
        }
        return added;
    }

    /// <summary>
    /// Sorts a parameter id into one of four roles. The checks run in priority order, and ".set"
    /// ids are classed by their base key.
    /// </summary>
    public static CookieCutterEvidenceRole EvidenceRole(string id)
    {
        var key = BaseOf(id);
        // Tested first, so ids that appear as record conditions, such as "mt", "m.src", "pr.dev"
        // or "as.mat", become Condition even though some of them are also record text keys.
        if (RecordConditions.Any(c => c.Key == key))
            return CookieCutterEvidenceRole.Condition;
        // Record bookkeeping: the two snapshot texts, each "<kind>.st", and each hidden
        // "<kind>.<suffix>" id.
        if (key is "id.log" or "res.lost" || EvidenceKinds.Any(k => key == k + ".st" || RecordHiddenSuffixes.Any(s => key == k + "." + s)))
            return CookieCutterEvidenceRole.Record;
        // Free-text findings and trace, hand and preset inputs are Excluded. For example, "pr.obs"
        // is not a condition and not a hidden id, so it lands here.
        if (RecordContentKeys.Contains(key) || key is "preset" or "tr" or "tr.use" or "tr.keep" or "hd.use")
            return CookieCutterEvidenceRole.Excluded;
        // Any other id falls through to Geometry. For example, "o.L", "c.tw" and "o.k.set" all end
        // up here.
        return CookieCutterEvidenceRole.Geometry;
    }

    /// <summary>
    /// Every value other than "serif", including unknown ones, maps to the sans family.
    /// </summary>
    public static string FontFamily(string font) => font == "serif" ? "Noto Serif CJK SC" : "Noto Sans Mono CJK SC";

    /// <summary>
    /// Code points below U+2E80 count as Latin, and every code point from U+2E80 up counts as CJK,
    /// including characters that are not CJK.
    /// </summary>
    public static string ReferenceClass(Rune rune) => rune.Value < 0x2E80 ? "lat" : "cjk";

    public static string ReferenceSlot(string referenceClass) => referenceClass == "cjk" ? CjkReferenceSlot : LatinReferenceSlot;

    /// <summary>
    /// Every slot other than the CJK reference slot, including the main slot, returns "H".
    /// </summary>
    public static string ReferenceText(string slot) => slot == CjkReferenceSlot ? "国" : "H";

    /// <summary>
    /// Lists the font slots a text needs. Null or empty text needs none. Otherwise the main slot is
    /// needed plus one reference slot per script class present. For example, "JS" gives {main,
    /// ref.lat}, and "国A" gives {main, ref.cjk, ref.lat}.
    /// </summary>
    public static IReadOnlySet<string> TextSlots(string text)
    {
        var slots = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(text))
            return slots;
        slots.Add(MainSlot);
        foreach (var rune in text.EnumerateRunes())
            slots.Add(ReferenceSlot(ReferenceClass(rune)));
        return slots;
    }

    #endregion

    #region 描述符

    /// <summary>预设族的别名：「饼干模具」「切模」「压印器」「cookie cutter」「embosser」等。</summary>
    public static IReadOnlyList<string> FamilyAliases { get; } = ["饼干切模与压印器", "饼干模具", "饼干切模", "压印器", "cookie cutter", "embosser"];

    public static IReadOnlyList<string> AllRoles { get; } = [CutterRole, StampRole];
    public static IReadOnlyList<string> AllPoses { get; } = ["flange-down", "blade-down", "handle-down", "face-down"];
    /// <summary>
    /// Every role other than the stamp, unknown roles included, gets the cutter poses.
    /// </summary>
    public static IReadOnlyList<string> PosesOf(string role) => role == StampRole ? StampPoses : CutterPoses;
    /// <summary>
    /// Only "S02" produces two members. S01, S03 and unknown ids produce the cutter alone.
    /// </summary>
    public static IReadOnlyList<string> MembersOf(string structure) => structure == "S02" ? [CutterRole, StampRole] : [CutterRole];
    public static string StructureName(string structure) => structure switch { "S02" => "外切模＋独立压印器", RoadmapStructure => "一体切割压印", _ => "仅外切模" };
    public static string RoleName(string role) => role == StampRole ? "压印器" : "外切模";
    public static string RoleDescription(string role) => role == StampRole
        ? "底板、全部印纹与背侧握柄融合的一件；从切模上方进入"
        : "刃口、主壁与握边真实融合的一件";
    /// <summary>
    /// Patterns are tested from top to bottom. A stamp with any pose other than "face" gets the
    /// handle-down name, and any non-stamp role with a pose other than "blade" gets the flange-down
    /// name.
    /// </summary>
    public static string PoseName(string role, string pose) => (role, pose) switch
    {
        (StampRole, "face") => "工作面贴床（印纹朝下；印纹间底板需支撑，待切片确认）",
        (StampRole, _) => "握柄顶端贴床（工作面朝上，推荐；底板外伸需支撑，待切片确认）",
        (_, "blade") => "刃口贴床",
        _ => "握边贴床（刃口朝上，推荐）"
    };

    /// <summary>命令中的稳定姿态键。</summary>
    public static string PoseKey(string role, string pose) => (role, pose) switch
    {
        (StampRole, "face") => "face-down",
        (StampRole, _) => "handle-down",
        (_, "blade") => "blade-down",
        _ => "flange-down"
    };

    /// <summary>某成员允许的姿态键。</summary>
    public static IReadOnlyList<string> PoseKeysOf(string role) => role == StampRole
        ? ["handle-down", "face-down"]
        : ["flange-down", "blade-down"];

    /// <summary>输出刚性姿态：绕 Z 旋转输入角；倒置姿态翻转 Z 轴。</summary>
    public static CadRigidPose PoseFrame(string role, string pose, double rotationDegrees)
    {
        // Converts degrees to radians. NaN or infinite input becomes no rotation.
        var a = double.IsFinite(rotationDegrees) ? rotationDegrees * Math.PI / 180 : 0;
        var c = Math.Cos(a);
        var s = Math.Sin(a);
        // The recommended poses, flange for the cutter and handle for the stamp, are the inverted
        // ones. Any pose value that is not listed is treated as inverted too.
        var inverted = role == StampRole
            ? pose != "face"
            : pose != "blade";
        // In both branches the cross product of the second and third vectors equals the fourth, so
        // the frame stays right-handed. At 0° the upright frame is (1,0,0),(0,1,0),(0,0,1), and
        // the inverted frame is (1,0,0),(0,-1,0),(0,0,-1): a half turn about X, not a mirror.
        return inverted
            ? new CadRigidPose(CadVector3.Zero, new CadVector3(c, s, 0), new CadVector3(s, -c, 0), new CadVector3(0, 0, -1))
            : new CadRigidPose(CadVector3.Zero, new CadVector3(c, s, 0), new CadVector3(-s, c, 0), new CadVector3(0, 0, 1));
    }

    #endregion

    #region 官方套模菜单

    /// <summary>
    /// The four official presets accepted by CreatePreset. The fixture id is deliberately absent.
    /// </summary>
    public static IReadOnlyList<string> PresetIds { get; } = ["F29-A", "F29-B", "F29-C", "F29-D"];
    /// <summary>
    /// F29-A and any unknown id fall through to the star name. PresetSummary and PresetAliases use
    /// the same fallback.
    /// </summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "F29-B" => "爪印套模",
        "F29-C" => "自绘生日印",
        "F29-D" => "非对称外框",
        FixturePresetId => "异常素材夹具（测试）",
        _ => "星形外切"
    };
    public static string PresetSummary(string presetId) => presetId switch
    {
        "F29-B" => "S02 · App 爪印外形＋4 趾与掌垫轮廓环 · 目标长边 60 · 单侧配合 0.4",
        "F29-C" => "S02 · 圆框 ⌀60 · 开放笑脸线＋可编辑“JS”＋右侧单点标记（自绘与文字，可再次编辑笔画）",
        "F29-D" => "S02 · App 胡萝卜外形（叶向右上）＋根部纹线 · 外框与印纹分别可编辑",
        FixturePresetId => "测试夹具：过细鱼尾／重复与重叠内纹（明确用于测试，不是推荐生产款）",
        _ => "S01 · 五角星 · 目标切出长边 60 · 刃厚 0.8／主壁 1.2／握边 4 · 只有 cutter"
    };
    public static IReadOnlyList<string> PresetAliases(string presetId) => presetId switch
    {
        "F29-B" => ["爪印", "猫爪", "狗爪", "套模", "压印"],
        "F29-C" => ["生日", "自绘", "手写", "笑脸", "文字", "JS"],
        "F29-D" => ["胡萝卜", "非对称", "套模"],
        FixturePresetId => [],
        _ => ["星形", "五角星", "外切", "仅外框"]
    };

    /// <summary>
    /// Parametric outer shapes with their group, plan tags and default shape-parameter values.
    /// BuildLibrary puts them first in Library under their bare keys, such as "star5".
    /// </summary>
    public static IReadOnlyList<CookieCutterParamShape> ParamShapes { get; } =
    [
        new("circle", "圆形", "基础", ["原24-基础-圆"], []),
        new("ellipse", "椭圆", "基础", ["原24-基础-椭圆"], [("k", 0.7)]),
        new("rrect", "圆角矩形", "基础", ["原24-基础-圆角矩形"], [("rc", 6.0)], true),
        new("rsquare", "圆角正方形", "可调外形", ["APP-O01 可调版"], [("rc", 8.0)], true, true, false, "rrect"),
        new("triangle", "三角形", "基础", ["原24-基础-三角"], [("rt", 4.0)]),
        new("star5", "五角星", "基础", ["原24-基础-五角星"], [("n", 5.0), ("k", 0.45), ("rt", 1.8), ("rv", 1.2)]),
        new("star8", "八角星形", "可调外形", ["APP-O08 可调版"], [("n", 8.0), ("k", 0.62), ("rt", 1.5), ("rv", 1.2)], false, false, false, "star5"),
        new("hexagon", "六边形", "可调外形", ["APP-O03 可调版"], [("rt", 2.4)]),
        new("flower5", "五瓣花", "植物自然", ["原24-植物自然-五瓣花"], [("n", 5.0), ("k", 0.36), ("rv", 1.8)]),
        new("scallop", "花边圆形", "可调外形", ["APP-O10 可调版"], [("n", 12.0), ("k", 0.10), ("rv", 0.9)]),
        new("wavyrect", "波纹长方形", "可调外形", ["APP-O09 可调版"], [("amp", 1.5), ("pitch", 7.5)], true, false, true),
        new("heart", "心形", "基础", ["原24-基础-心形"], [("rt", 1.8), ("rv", 1.5)]),
        new("egg", "彩蛋", "节日礼物", ["原24-节日礼物-彩蛋"], [("k", 0.74)]),
    ];
    /// <summary>
    /// Linear search by key. Returns null for an unknown key.
    /// </summary>
    public static CookieCutterParamShape? ParamShape(string key) => ParamShapes.FirstOrDefault(s => s.Key == key);

    /// <summary>
    /// Original outlines. BuildLibrary stores each one as "outer:&lt;key&gt;" with the file
    /// "&lt;key&gt;.svg".
    /// </summary>
    private static readonly (string Key, string Name, string Group)[] OriginalOuters =
    {
        ("cat", "猫脸", "动物"), ("rabbit", "兔脸", "动物"), ("bear", "熊脸", "动物"), ("fish", "鱼", "动物"), ("butterfly", "蝴蝶", "动物"), ("dino", "恐龙剪影", "动物"),
        ("leaf", "叶片", "植物自然"), ("tulip", "郁金香", "植物自然"), ("cloud", "云朵", "植物自然"), ("sun", "太阳", "植物自然"), ("drop", "水滴", "植物自然"),
        ("bell", "铃铛", "节日礼物"), ("gift", "礼物盒", "节日礼物"), ("pumpkin", "南瓜", "节日礼物"), ("cake", "生日蛋糕", "节日礼物")
    };
    /// <summary>
    /// Fourteen names, looked up with index i − 9 for i from 9 to 22 in BuildLibrary. The count
    /// must stay at fourteen, or the loop will read past the end.
    /// </summary>
    private static readonly string[] AppOuterNames = ["圆角正方形", "圆形", "六边形", "五角星", "五瓣花", "三角形", "圆角长方形", "八角星形", "波纹长方形", "花边圆形", "心形", "姜饼人", "圣诞树", "彩蛋"];
    /// <summary>
    /// Eight set names, looked up with index i − 1 for the sets cookie01 to cookie08.
    /// </summary>
    private static readonly string[] SetNames = ["胡萝卜", "恐龙", "鲨鱼", "糖果", "圆框章鱼", "椭圆框兔子", "爪印", "椭圆框手写文字"];

    /// <summary>
    /// BuildLibrary gives the cookie08 set a null inner file and Cookie08TextSlot instead, so this
    /// file name is never attached to an entry.
    /// </summary>
    public const string Cookie08UnadoptedInnerFile = "cookie08b.svg";
    /// <summary>
    /// The text slot attached only to library entry "set:cookie08".
    /// </summary>
    public static CookieCutterTextSlot Cookie08TextSlot { get; } = new(85.05, 90.6, 28.0, "Print");

    /// <summary>
    /// Lazy&lt;T&gt; built from a delegate defaults to one thread-safe build, so the library is
    /// assembled once on first access to Library.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<CookieCutterLibraryEntry>> LazyLibrary = new(BuildLibrary);
    public static IReadOnlyList<CookieCutterLibraryEntry> Library => LazyLibrary.Value;

    /// <summary>
    /// Fixed order: parametric shapes, the original outers, the thin-fish fixture, the App outers
    /// cookie09–cookie22, then the sets cookie01–cookie08. LibraryEntry returns the first match in
    /// this order.
    /// </summary>
    private static List<CookieCutterLibraryEntry> BuildLibrary()
    {
        var list = new List<CookieCutterLibraryEntry>();
        foreach (var s in ParamShapes) list.Add(new(s.Key, s.Name, s.Group, "param", s.Plan, null, null, false, null));
        foreach (var (k, n, g) in OriginalOuters) list.Add(new("outer:" + k, n, g, "original", new[] { "原24-" + g + "-" + n }, k + ".svg", null, false, null));
        list.Add(new("outer:fishthin", "细颈鱼（测试夹具）", "测试夹具", "fixture", new[] { "测试夹具-细颈鱼" }, "fishthin.svg", null, false, null));
        for (var i = 9; i <= 22; i++)
        {
            var k = "cookie" + i.ToString("00", CultureInfo.InvariantCulture);
            // For example, i = 9 gives key "outer:cookie09", the name at index 0, plan "APP-O01"
            // and file "cookie09a.svg". Only i = 21 (plan "APP-O13") also carries the original
            // Christmas-tree plan tag.
            list.Add(new("outer:" + k, AppOuterNames[i - 9], "App外框", "app", i == 21 ? new[] { "APP-O" + (i - 8).ToString("00", CultureInfo.InvariantCulture), "原24-节日礼物-圣诞树" } : new[] { "APP-O" + (i - 8).ToString("00", CultureInfo.InvariantCulture) }, k + "a.svg", null, false, null));
        }
        for (var i = 1; i <= 8; i++)
        {
            var k = "cookie" + i.ToString("00", CultureInfo.InvariantCulture);
            // Each set has an outer "<k>a.svg" and, except for set 8, an inner "<k>b.svg". For
            // example, i = 7 gives "set:cookie07" with cookie07a.svg and cookie07b.svg. Set 8 has
            // no inner file and gets the text slot.
            list.Add(new("set:" + k, SetNames[i - 1], "套模", "set", new[] { "套模8-" + SetNames[i - 1] }, k + "a.svg", i == 8 ? null : k + "b.svg", i is 1 or 2 or 3 or 6, i == 8 ? Cookie08TextSlot : null));
        }
        return list;
    }

    public static CookieCutterLibraryEntry? LibraryEntry(string key) => Library.FirstOrDefault(e => e.Key == key);

    /// <summary>默认值即 F29-A：星形外框＋仅外切模。</summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() => CreatePreset("F29-A");

    /// <summary>「饼干切模与压印器」F29 的官方预设；B、D 需要传入成套图案的资源文本，缺资源或无法读取时报错。</summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId, Func<string, string?>? assetText = null)
    {
        // Only ids in PresetIds are accepted. The fixture must be created with CreateFixtureE.
        if (!PresetIds.Contains(presetId, StringComparer.Ordinal))
            throw new ArgumentException("未登记的 F29 预设。", nameof(presetId));

        // Each call starts from a new dictionary of descriptor defaults, so callers may change the
        // result without affecting other presets.
        var d = Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);
        d["preset"] = new TemplateTextValue(presetId);
        switch (presetId)
        {
            // These values are the same as the defaults emitted by Parameters(). Here they are
            // written explicitly.
            case "F29-A":
                d["mt"] = new TemplateEnumValue("S01");
                d["o.src"] = new TemplateEnumValue("lib");
                d["o.lib"] = new TemplateTextValue("star5");
                d["i.src"] = new TemplateEnumValue("none");
                break;
            // Circular outer with a drawn smile, plus the text "JS" at height 10, shifted up to y
            // = 8 (the defaults are 9 and 6).
            case "F29-C":
                d["mt"] = new TemplateEnumValue("S02");
                d["o.src"] = new TemplateEnumValue("lib");
                d["o.lib"] = new TemplateTextValue("circle");
                d["i.src"] = new TemplateEnumValue("draw");
                d["t.s"] = new TemplateTextValue("JS");
                d["t.f"] = new TemplateEnumValue("sans");
                d["t.h"] = new TemplateNumberValue(10);
                d["t.x"] = new TemplateNumberValue(0);
                d["t.y"] = new TemplateNumberValue(8);
                // The smile and the mark are stored as serialized item text produced by
                // FormatItems.
                d["i.items"] = new TemplateTextValue(CookieCutterParameterResolver.FormatItems(SmileItems()));
                break;
            // Reached only by F29-B and F29-D, because the id check above rules out anything else.
            default:
                var setKey = presetId == "F29-B" ? "cookie07" : "cookie01"; // B 爪印套模，D 胡萝卜
                d["mt"] = new TemplateEnumValue("S02");
                d["o.src"] = new TemplateEnumValue("lib");
                d["o.lib"] = new TemplateTextValue("set:" + setKey);
                d["i.src"] = new TemplateEnumValue("set");
                d["i.set"] = new TemplateTextValue(setKey);
                // The set key always names an entry that BuildLibrary creates, so the entry is
                // non-null. Both cookie07 and cookie01 have an inner file.
                var entry = LibraryEntry("set:" + setKey);
                // If no asset reader is given, the outer text stays null and the preset fails
                // below, instead of being built without its artwork.
                var outerText = assetText?.Invoke(entry!.OuterFile!);
                var innerText = entry.InnerFile is null ? null : assetText?.Invoke(entry.InnerFile);
                // The outer text is always required, and the inner text is required only when the
                // entry has an inner file.
                if (outerText is null || (entry.InnerFile is not null && innerText is null))
                    throw new InvalidOperationException($"预设 {presetId} 需要 App 成套图案资源 {entry!.OuterFile}{(entry.InnerFile is null ? "" : "／" + entry.InnerFile)}。");
                // AdoptSet returns a new dictionary that replaces d. A null result means the asset
                // text could not be used and is reported as unreadable.
                d = CookieCutterParameterResolver.AdoptSet(d, setKey, outerText, innerText)
                    ?? throw new InvalidOperationException($"预设 {presetId} 的成套图案资源无法读取。");
                break;
        }
        return d;
    }

    /// <summary>确定性测试夹具：细颈鱼外形＋重复与重叠的内纹；不是推荐生产款。</summary>
    public static Dictionary<string, TemplateParameterValue> CreateFixtureE()
    {
        // Same starting point as CreatePreset, but with the fixture id, the thin-necked fish outer
        // and drawn fill items.
        var d = Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);
        d["preset"] = new TemplateTextValue(FixturePresetId);
        d["mt"] = new TemplateEnumValue("S02");
        d["o.src"] = new TemplateEnumValue("lib");
        d["o.lib"] = new TemplateTextValue("outer:fishthin");
        d["i.src"] = new TemplateEnumValue("draw");
        // A 10 × 2 rectangle spanning x −6…4 and y −1…1, used unchanged by items A and B.
        CookieCutterPoint[] E = [new(-6, -1), new(4, -1), new(4, 1), new(-6, 1)];
        // A and B are identical rings, and C is a 2 × 8 bar (x −2…0, y −4…4) that crosses E. The
        // fixture therefore contains both a duplicate and an overlap.
        d["i.items"] = new TemplateTextValue(CookieCutterParameterResolver.FormatItems(
        [
            CookieCutterItem.Fill("draw/a", "draw", [E]),                       // A
            CookieCutterItem.Fill("draw/a2", "draw", [E]),                       // B：A 的重复内纹
            CookieCutterItem.Fill("draw/b", "draw", [[new(-2, -4), new(0, -4), new(0, 4), new(-2, 4)]]), // C：鱼体中部纵笔
        ]));
        return d;
    }

    /// <summary>F29-C 的笑脸：开放弧线＋右侧实心点。</summary>
    public static IReadOnlyList<CookieCutterItem> SmileItems()
    {
        // 25 points on a radius-14 arc shifted down by 2.
        var pts = new List<CookieCutterPoint>();
        for (var i = 0; i <= 24; i++)
        {
            // The angle runs from 1.15π to 1.85π, which gives the lower arc. For i = 0, about
            // (−12.4741, −8.3558); for i = 12, the angle is 1.5π and the point is (0, −16).
            var a = Math.PI * (1.15 + 0.7 * i / 24);
            // Fixed4 rounds each coordinate to four decimals, so the serialized items come out the
            // same on every run.
            pts.Add(new(Fixed4(14 * Math.Cos(a)), Fixed4(14 * Math.Sin(a) - 2)));
        }
        return
        [
            CookieCutterItem.Line("draw/smile", "draw", pts, false),
            CookieCutterItem.Fill("draw/mark", "draw", [CircleRing(17, 8, 1.6, ArcTolerance)]),
        ];
    }

    /// <summary>按弦高容差离散的圆环。</summary>
    public static IReadOnlyList<CookieCutterPoint> CircleRing(double cx, double cy, double radius, double tolerance)
    {
        // A segment spanning angle θ has sag r(1 − cos(θ/2)). Solving sag = tolerance gives a
        // segment count of π / acos(1 − tol/r), rounded up to a multiple of 4 with a floor of 24.
        // For r = 1.6 and tol = 0.01: acos(0.99375) ≈ 0.1119, π / 0.1119 ≈ 28.1, rounded up to 32.
        // The clamp to −1 keeps acos defined when tol/r > 2 or r = 0.
        var steps = Math.Max(24, 4 * (int)Math.Ceiling(Math.PI / Math.Acos(Math.Max(-1, 1 - tolerance / radius)) / 4));
        var ring = new CookieCutterPoint[steps];
        for (var i = 0; i < steps; i++)
        {
            // The half-step offset puts vertices at (i + 0.5) · 360°/steps, counterclockwise, so
            // no vertex sits exactly at angle 0.
            var a = (i + 0.5) * 2 * Math.PI / steps;
            ring[i] = new(cx + radius * Math.Cos(a), cy + radius * Math.Sin(a));
        }
        return ring;
    }

    private static double Fixed4(double v)
    {
        // Rounds through an invariant "F4" string, so the result does not depend on the current
        // culture.
        var r = double.Parse(v.ToString("F4", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        // A tiny negative value such as −0.00001 parses back as −0. Since −0 == 0 is true, the
        // check returns +0.
        return r == 0 ? 0 : r; // 规避 -0
    }

    #endregion
    #region 条件快照与签名

    public static IReadOnlyList<string> RecordNotIn { get; } = ["相机、视图（印迹预览／工作面／实际使用）、参考显隐、过程进度、选择、尺寸层", "设备选择（输出时另判）", "休眠字段（S01 时的印纹源、非当前外框来源的路径、未采用参考的数值、来源未知的尺寸）"];
    /// <summary>
    /// "x.m" also appears as a key in RecordConditions.
    /// </summary>
    public static IReadOnlyList<string> LegacyMissingKeys { get; } = ["x.m"];

    /// <summary>
    /// Condition keys mix real parameter ids, such as "mt", "out.rot" or "pr.dev", with grouped
    /// keys such as "x.outer" or "geo.cutter" that match no parameter id. EvidenceRole can only
    /// class the real ids as Condition.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<CookieCutterRecordCondition>> LazyConditions = new(() =>
        new CookieCutterRecordCondition[]
        {
            new("geo.cutter", "外切模几何（制造签名）", "几何身份", true, true, true, true),
            new("geo.stamp", "压印器几何（制造签名）", "几何身份", true, true, true, true),
            new("mt", "结构（S01／S02）", "结构", true, false, true, true),
            new("x.outer", "外切轮廓（来源身份、外形参数、目标尺寸、旋转）", "外框", true, false, true, false),
            new("x.inner", "内部印纹与文字（条目身份、宽度、整体变换、源文本与字体）", "印纹", true, false, true, false),
            new("x.cutter", "切模结构（H、tw、te、hb、g、hg）", "切模", true, false, true, false),
            new("x.stamp", "压印器结构（c、tb、d、m、握柄）", "压印器", true, false, true, false),
            new("m.use", "采用目标材料", "材料", true, false, true, false),
            new("m.src", "材料来源", "材料", true, false, true, false),
            new("x.m", "材料厚与误差", "材料", true, false, true, false),
            new("x.B", "诊断目标位置 B", "材料", true, false, true, false),
            new("sp.use", "采用承托面", "参考", true, false, true, false),
            new("sp.src", "承托面来源", "参考", true, false, true, false),
            new("x.sp", "承托面高度与误差", "参考", true, false, true, false),
            new("ob.use", "采用刚性障碍", "参考", true, false, false, false),
            new("ob.src", "刚性障碍来源", "参考", true, false, false, false),
            new("x.ob", "刚性障碍位置、尺寸与误差", "参考", true, false, false, false),
            new("x.mv", "过程（切模终点、对位与误差、进入余量）", "过程", true, false, true, false),
            new("x.fx", "人工测试夹具", "测试条件", true, true, true, true),
            new("out.cpose", "cutter 输出姿态", "打印条件", true, true, false, false),
            new("out.spose", "stamp 输出姿态", "打印条件", true, true, false, false),
            new("out.rot", "输出转角", "打印条件", true, true, false, false),
            new("pr.who", "所记成员", "打印条件", false, true, false, false),
            new("pr.mat", "打印材料", "打印条件", false, true, false, false),
            new("pr.dev", "打印设备", "打印条件", false, true, false, false),
            new("pr.proc", "打印工艺（喷嘴、层高、打印方向、壁数、填充）", "打印条件", false, true, false, false),
            new("as.mat", "被切压材料（种类、厚度、温度）", "切压条件", false, false, true, false),
            new("as.how", "操作方式（切割、压印、脱模的手法与次数）", "切压条件", false, false, true, false),
            new("as.surf", "承托面（材质、是否撒粉／垫纸）", "切压条件", false, false, true, false),
            new("ev.use", "用途", "用途与接触条件", false, false, false, true),
            new("ev.mat", "打印材料与表面处理", "用途与接触条件", false, false, false, true),
            new("ev.clean", "清洁方式", "用途与接触条件", false, false, false, true),
            new("ev.contact", "接触条件（接触对象、时长、温度）", "用途与接触条件", false, false, false, true),
        });

    /// <summary>
    /// Built once on first access. Catalog order is kept by RecordKeys.
    /// </summary>
    public static IReadOnlyList<CookieCutterRecordCondition> RecordConditions => LazyConditions.Value;

    /// <summary>
    /// Returns a new list each call with the condition keys for which In(kind) is true, in catalog
    /// order.
    /// </summary>
    public static IReadOnlyList<string> RecordKeys(string kind)
    {
        var keys = new List<string>();
        keys.AddRange(RecordConditions.Where(c => c.In(kind)).Select(c => c.Key));
        return keys;
    }

    #endregion
    #region 权威状态目录

    private static readonly Lazy<IReadOnlyList<CookieCutterIssueSpec>> LazyIssues = new(BuildIssues);
    /// <summary>
    /// Built once on first access. Issue searches it linearly and returns null for an unknown code.
    /// </summary>
    public static IReadOnlyList<CookieCutterIssueSpec> Issues => LazyIssues.Value;

    public static CookieCutterIssueSpec? Issue(string code) => Issues.FirstOrDefault(i => i.Code == code);

    /// <summary>
    /// Each row gives a code, a severity, a topic, a parameter group and a surface ("core" or
    /// "ui"). NativeCode and IssueTag derive the display code and the short tag from the code.
    /// </summary>
    private static IReadOnlyList<CookieCutterIssueSpec> BuildIssues()
    {
        (string Code, string Level, string Topic, string Param, string Surface)[] codes =
        [
            ("outerOverlap", "error", "shape", "src", "core"), ("lineThin", "error", "art", "stroke", "core"),
            ("outerNone", "error", "shape", "src", "core"), ("libMissing", "error", "shape", "src", "core"), ("srcMissing", "error", "shape", "src", "core"),
            ("svgAdopt", "warn", "shape", "src", "ui"), ("outerSelfX", "error", "shape", "src", "core"), ("outerMulti", "error", "shape", "src", "core"),
            ("outerHoles", "error", "shape", "src", "core"), ("spike", "warn", "shape", "src", "core"), ("cavNarrow", "warn", "shape", "size", "core"),
            ("edgeBudget", "error", "shape", "src", "core"), ("edgeGrip", "warn", "mold", CutterRole, "core"),
            ("baseNone", "error", "mold", StampRole, "core"), ("baseSplit", "error", "mold", StampRole, "core"), ("baseLoss", "warn", "mold", StampRole, "core"), ("baseNeck", "warn", "mold", StampRole, "core"), ("handleOut", "error", "mold", StampRole, "core"),
            ("glyphMissing", "error", "art", "text", "core"), ("txtLong", "error", "art", "text", "core"),
            ("patOverlap", "info", "art", "src", "core"), ("patEmpty", "warn", "art", "src", "core"), ("patOut", "error", "art", "place", "core"), ("patMargin", "error", "art", "place", "core"),
            ("patThin", "error", "art", "stroke", "core"), ("patNeck", "warn", "art", "stroke", "core"), ("patIsland", "warn", "art", "stroke", "core"),
            ("fitHit", "error", "mold", "proc", "core"), ("fitPoss", "warn", "mold", "proc", "core"), ("fitUnconf", "warn", "mold", "proc", "core"), ("fitTouch", "info", "mold", "proc", "core"),
            ("notAligned", "error", "mold", "proc", "core"), ("pathHit", "error", "mold", "proc", "core"), ("pathPoss", "warn", "mold", "proc", "core"), ("pathPTouch", "info", "mold", "proc", "core"),
            ("refUnk", "warn", "mold", "obs", "core"), ("matOff", "info", "mold", "mat", "core"), ("matUnk", "warn", "mold", "mat", "core"), ("depthGoal", "error", "mold", "mat", "core"), ("depthUnconf", "warn", "mold", "mat", "core"),
            ("cutterLow", "error", "mold", "mat", "core"), ("gripLow", "warn", "mold", "mat", "core"), ("handleLow", "warn", "mold", StampRole, "core"), ("noImprint", "warn", "mold", "mat", "core"), ("demoPos", "info", "mold", "mat", "ui"),
            ("meshInvalid", "error", "mold", "status", "core"), ("island", "error", "mold", "status", "core"),
            ("def90", "info", "shape", "size", "core"), ("geoRule", "error", "mold", "status", "core"), ("internal", "error", "mold", "status", "core"),
            ("realUnverified", "info", "mold", "rec", "core"), ("useUnverified", "info", "mold", "rec", "ui"),
            ("range", "error", "shape", "size", "core"),
            ("pathInput", "warn", "mold", "proc", "core")
        ];
        var a = codes.Select(r => new CookieCutterIssueSpec(r.Code, NativeCode(r.Code, r.Level), r.Level, r.Topic, r.Param, IssueTag(r.Code), r.Surface)).ToList();
        return a;
    }

    /// <summary>
    /// Builds a display code: a severity letter, "-CKS-", then the camelCase code in upper case
    /// with a hyphen before each inner capital. For example, ("fitHit", "error") gives
    /// "E-CKS-FIT-HIT", ("outerSelfX", "error") gives "E-CKS-OUTER-SELF-X", and ("def90", "info")
    /// gives "N-CKS-DEF90".
    /// </summary>
    public static string NativeCode(string code, string level)
    {
        ArgumentNullException.ThrowIfNull(code);
        // "info" and any unrecognised level both map to N.
        var sb = new StringBuilder(level switch { "error" => "E", "warn" => "W", _ => "N" }).Append("-CKS-");
        for (var i = 0; i < code.Length; i++)
        {
            var ch = code[i];
            // The i > 0 check stops a leading capital from getting a hyphen before it. Digits are
            // not upper case, so they never add a hyphen.
            if (char.IsUpper(ch) && i > 0) sb.Append('-');
            sb.Append(char.ToUpperInvariant(ch));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Every code listed in BuildIssues has a tag here. The empty fallback applies only to codes
    /// outside that table.
    /// </summary>
    private static string IssueTag(string code) => code switch
    {
        "fitHit" => "与 cutter 穿插", "fitPoss" => "对位误差内可能穿插", "fitUnconf" => "配合未确认", "fitTouch" => "名义接触",
        "notAligned" => "未对准", "pathHit" => "过程中干涉", "pathPoss" => "过程中可能干涉", "pathPTouch" => "过程中可能接触",
        "refUnk" => "参考尺寸未知", "depthGoal" => "浅印目标不满足", "depthUnconf" => "浅印目标未确认", "cutterLow" => "切不过材料", "gripLow" => "握边压到材料",
        "handleLow" => "握柄不高出切模", "noImprint" => "名义没有压入", "matUnk" => "材料厚未知", "matOff" => "材料未采用",
        "outerSelfX" => "外环自交", "outerMulti" => "多个外环", "outerHoles" => "外框含孔", "spike" => "可能的毛刺", "cavNarrow" => "切出轮廓细颈",
        "edgeGrip" => "过渡高超出", "baseNone" => "底板消失", "baseSplit" => "底板分裂", "baseLoss" => "底板局部缺失", "baseNeck" => "底板细颈", "handleOut" => "握柄装不下",
        "glyphMissing" => "缺字", "txtLong" => "文字过长", "patOverlap" => "印纹重叠", "patEmpty" => "没有印纹", "patOut" => "印纹超出底板", "patMargin" => "边余不足",
        "patThin" => "印纹过细", "patNeck" => "印纹细部", "patIsland" => "印纹小块", "meshInvalid" => "网格不合法", "island" => "实体不相连", "range" => "输入无效",
        "edgeBudget" => "边数超预算", "srcMissing" => "来源缺失", "svgAdopt" => "需要明确采用", "libMissing" => "库条目缺失", "outerNone" => "没有外框",
        "def90" => "超默认推荐 90", "geoRule" => "生成规则未知", "internal" => "内部错误", "realUnverified" => "实物待验证",
        "lineThin" => "线条过细", "outerOverlap" => "外环重叠", "pathInput" => "过程输入无效", "demoPos" => "演示位置", "useUnverified" => "用途待验证", _ => ""
    };

    #endregion
}
