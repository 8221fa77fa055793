/*
 * Defines the hand-stamp template registry: fixed limits and option lists, a numeric field table,
 * and the helpers that turn them into the parameter descriptors of Definition, form dictionaries,
 * presets, evidence roles, issue and block codes, poses and thread sizes. Parameters() emits
 * descriptors in this order: choices, flags and texts, then the FieldTable rows (each optional row
 * followed by its .set companion), then the per-kind evidence fields. CreateBase copies every
 * descriptor default into a dictionary, and CreatePreset or CreateFixtureX then overwrite selected
 * cells. Lookups such as Field, FieldLabel, FieldDependency and EvidenceRole first pass the id
 * through BaseOf, so a value and its companion switch resolve to the same base key. Record
 * conditions and the issue table are built on first read and shared after that. The nested Thread
 * and ThreadCoupon classes derive hole, chamfer, bearing and segment sizes and a SHA-256
 * fingerprint from fixed thread constants.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// 手工印章（<c>craft.hand-stamp</c>）模板注册表：字段、选项、预设、图案登记、记录条件、问题与阻断码都自这里派生；
/// 几何（<see cref="GeometryVersion">几何</see>）、布局（<see cref="LayoutPolicyVersion">布局</see>）、
/// 检查（<see cref="CheckRuleVersion">检查</see>）与资产（<see cref="AssetVersion">资产</see>）版本彼此独立。
/// </summary>
public static partial class HandStampTemplateDefinition
{
    /// <summary>稳定模板身份。</summary>
    public const string TemplateId = "craft.hand-stamp";
    /// <summary>内建生成器身份。</summary>
    public const string GeneratorId = "builtin.hand-stamp";

    /// <summary>分件打印身份：印面块。</summary>
    public const string BodyRole = "body";
    /// <summary>分件打印身份：握柄（肩台与螺纹螺柱）。</summary>
    public const string HandleRole = "handle";

    /// <summary>握柄结构分件打印（印面块＋握柄，螺纹连接）。</summary>
    public const string SplitMode = "split";
    /// <summary>握柄结构一体打印（单件章体）。</summary>
    public const string WholeMode = "whole";

    /// <summary>握柄姿态键（握持端贴床）。</summary>
    public const string GripPoseKey = "grip-down";
    /// <summary>握柄角色姿态值。</summary>
    public const string GripPose = "grip";

    /// <summary>几何算法版本。</summary>
    public const int GeometryVersion = 3;

    /// <summary>布局策略版本。</summary>
    public const int LayoutPolicyVersion = 1;

    /// <summary>检查规则版本。</summary>
    public const int CheckRuleVersion = 2;

    /// <summary>当前 SVG（受控导入）规则版本。</summary>
    public const int SvgRule = 1;

    /// <summary>内建图文资源规则版本。</summary>
    public const int ImageRule = 1;

    /// <summary>表单合并／无效负载／规范化版本。</summary>
    public const int SourceFormat = 1;

    /// <summary>证据记录格式版本。</summary>
    public const int EvidenceFormat = 1;

    /// <summary>冻结请求／会话快照格式版本。</summary>
    public const int SnapshotFormat = 1;

    /// <summary>数值 / 线性容差(mm)。</summary>
    public const double NumEps = 1e-7;
    /// <summary>面积容差(mm²)。</summary>
    public const double AreaEps = 1e-6;
    /// <summary>曲线弦偏差容差(mm)。</summary>
    public const double ArcTolerance = 0.01;
    /// <summary>SVG 曲线向外弦偏差容差(mm)。</summary>
    public const double CurveTolerance = 0.02;
    /// <summary>最小着墨宽度 / 细线阈值(mm)。</summary>
    public const double MinInkWidth = 0.6;
    /// <summary>最小着墨岛面积阈值(mm²)。</summary>
    public const double MinIslandArea = 0.5;
    /// <summary>握柄圆柱多边形的边数。</summary>
    public const int HandleSteps = 8;
    /// <summary>握柄圆锥根部直径占握持端直径的比例阈值。</summary>
    public const double HandleRootFraction = 0.35;
    /// <summary>握柄圆锥底部过渡高度占握柄高的比例阈值。</summary>
    public const double HandleTransitionFraction = 0.4;
    /// <summary>远端圆柱握持区高度占握柄高的比例阈值。</summary>
    public const double HandleGripFraction = 0.25;

    /// <summary>肩台台阶的最大步长(mm)。</summary>
    public const double FlangeStepMax = 0.2;

    /// <summary>接近段在行程中的末端比例。</summary>
    public const double ApproachEnd = 0.4;
    /// <summary>保持段在行程中的末端比例。</summary>
    public const double HoldEnd = 0.6;

    /// <summary>默认主最大尺寸(mm)。</summary>
    public const double DefaultMaxSize = 90d;
    /// <summary>SVG 字节预算：2,000,000 字节。</summary>
    public const int SvgByteBudget = 2_000_000;
    /// <summary>制造签名表面边数预算：60,000 条边。</summary>
    public const int EdgeBudget = 60_000;
    /// <summary>内容文本段数预算：32 段。</summary>
    public const int TextBudget = 32;

    /// <summary>静态结果中轨迹快照的上限：8 MB。</summary>
    public const int TraceByteBudget = 8_000_000;

    /// <summary>伴随开关键的后缀（如 <c>pp.ez.set</c>）。</summary>
    public const string SetSuffix = ".set";

    /// <summary>SVG 文本 / 别名 / 标签等字符串最大长度（UTF-8 字节）。</summary>
    public const int ContentMaximum = 4_000_000;
    /// <summary>载荷键、模式键与作者字体名的最大长度。</summary>
    public const int KeyMaximum = 128;
    /// <summary>图文字面源段的最大长度（UTF-8 字节）。</summary>
    public const int TextSourceMaximum = 2_000;
    /// <summary>证据说明、限制等文字字段的最大长度（UTF-8 字节）。</summary>
    public const int EvidenceTextMaximum = 500;
    /// <summary>证据快照文本的最大长度（UTF-8 字节）。</summary>
    public const int EvidenceSnapshotMaximum = 8_000;
    /// <summary>证据链接记录的最大长度（UTF-8 字节）。</summary>
    public const int EvidenceLinkMaximum = 1_600;
    /// <summary>迁移记录的最大上限（条数）。</summary>
    public const int IdentityLogMaximum = 8;

    /// <summary>每个手工印章 SVG 资源槽的版本。</summary>
    public const int AssetVersion = 1;

    /// <summary>正文槽后缀（如 <c>t1.main</c>）。</summary>
    public const string MainSlotSuffix = "main";

    /// <summary>CJK 参考槽后缀（如 <c>t1.ref.cjk</c>）。</summary>
    public const string CjkReferenceSuffix = "ref.cjk";

    /// <summary>拉丁参考槽后缀（如 <c>t1.ref.lat</c>）。</summary>
    public const string LatinReferenceSuffix = "ref.lat";

    /// <summary>推荐的默认预设（阳文 + App 爪印图案 + 附件握柄）。</summary>
    public const string RecommendedPresetId = "P01";
    /// <summary>异常素材夹具（测试产物，明确标记非推荐生产款）。</summary>
    public const string FixturePresetId = "PX";

    /// <summary>阳文／阴文。</summary>
    public static IReadOnlyList<string> Polarities { get; } = ["pos", "neg"];
    /// <summary>印面外形来源。</summary>
    public static IReadOnlyList<string> OuterSources { get; } = ["lib", "svg", "draw"];
    /// <summary>图案来源。</summary>
    public static IReadOnlyList<string> ArtSources { get; } = ["lib", "draw", "svg"];
    /// <summary>字体键。</summary>
    public static IReadOnlyList<string> Fonts { get; } = ["sans", "serif"];
    /// <summary>文字对齐键。</summary>
    public static IReadOnlyList<string> Alignments { get; } = ["l", "c", "r"];
    /// <summary>主行与副行的外部标识。</summary>
    public static IReadOnlyList<int> TextLines { get; } = [1, 2];
    /// <summary>视图键。</summary>
    public static IReadOnlyList<string> Views { get; } = ["imprint", "work", "src"];
    /// <summary>参考来源（含未记录）。</summary>
    public static IReadOnlyList<string> Sources { get; } = ["demo", "meas", "unk", "unrec"];
    /// <summary>可选择的参考来源。</summary>
    public static IReadOnlyList<string> SelectableSources { get; } = ["demo", "meas", "unk"];
    /// <summary>参考对象键。</summary>
    public static IReadOnlyList<string> ReferenceKeys { get; } = ["pp", "ob", "hn", "tr"];
    /// <summary>带来源字段的参考对象键。</summary>
    public static IReadOnlyList<string> SourcedReferenceKeys { get; } = ["pp", "ob"];
    /// <summary>印面块的姿态（背面握柄端朝下 / 工作面朝下 / 侧放）。</summary>
    public static IReadOnlyList<string> Poses { get; } = ["back", "face", "side"];
    /// <summary>打印结构（分件 / 一体）。</summary>
    public static IReadOnlyList<string> Structures { get; } = [SplitMode, WholeMode];
    /// <summary>连接字段（肩台直径、肩台厚、螺纹径向间隙）。</summary>
    public static IReadOnlyList<string> JointKeys { get; } = ["hl.fd", "hl.ft", "hl.cr"];
    /// <summary>证据记录状态。</summary>
    public static IReadOnlyList<string> EvidenceStates { get; } = ["none", "rec"];
    /// <summary>打印材料选项。</summary>
    public static IReadOnlyList<string> EvidenceMaterials { get; } = ["PLA", "PETG", "ASA", "TPU", "other"];
    /// <summary>证据记录种类（软件检查／实际打印／实物着墨／持续使用）。</summary>
    public static IReadOnlyList<string> EvidenceKinds { get; } = ["ck", "pr", "ik", "us"];
    /// <summary>证据记录的文字字段。</summary>
    public static IReadOnlyList<string> RecordTextKeys { get; } =
        ["ck.note", "pr.dev", "pr.proc", "pr.obs", "ik.paper", "ik.ink", "ik.how", "ik.obs", "ik.lim", "us.use", "us.mat", "us.clean", "us.obs", "us.lim"];
    /// <summary>证据记录中属于内容（不进几何）的文字字段。</summary>
    public static IReadOnlyList<string> RecordContentKeys { get; } = ["ck.note", "pr.obs", "ik.obs", "ik.lim", "us.obs", "us.lim"];
    /// <summary>证据记录的隐藏字段后缀。</summary>
    public static IReadOnlyList<string> RecordHiddenSuffixes { get; } = ["fmt", "cond", "sig", "lk", "prev"];
    /// <summary>大块内容字段（自绘、SVG、图案条目、描摹参考图）。</summary>
    public static IReadOnlyList<string> ContentKeys { get; } = ["o.draw", "o.svg", "i.items", "i.svg", "tr"];

    /// <summary>数值字段表：键、标签、单位、默认、最小、最大、标签页、区段、来源、步长、精度说明、伴随开关默认。</summary>
    private static readonly HandStampFieldSpec[] FieldTable =
    [
        new("o.W", "印面宽（圆形为直径）", "mm", 36, 12, 120, "shape", "shape", "用户设计值", 1, "", null),
        new("o.H", "印面高", "mm", 36, 12, 120, "shape", "shape", "用户设计值", 1, "", null),
        new("o.rc", "外圆角半径", "mm", 3, 0, 30, "shape", "shape", "用户设计值", 1, "", null),
        new("o.L", "自绘／SVG 外形长边", "mm", 44, 12, 120, "shape", "shape", "用户设计值", 1, "", null),
        new("o.rot", "外形旋转", "°", 0, -180, 180, "shape", "shape", "用户设计值", 1, "", null),
        new("k.m", "非着墨外边距 m", "mm", 1.5, 0, 10, "shape", "margin", "用户设计值", 0.1, "边距（精细量，跨度 ≤ 5 mm）", null),
        new("i.dx", "图案位置 X", "mm", 0, -60, 60, "art", "place", "用户设计值", 1, "", null),
        new("i.dy", "图案位置 Y", "mm", 0, -60, 60, "art", "place", "用户设计值", 1, "", null),
        new("i.sc", "图案整体缩放", "%", 100, 10, 400, "art", "place", "用户设计值", 1, "", null),
        new("i.rot", "图案旋转", "°", 0, -180, 180, "art", "place", "用户设计值", 1, "", null),
        new("k.w", "自绘笔画宽 w", "mm", 1.2, 0.6, 4, "art", "stroke", "用户设计值", 0.1, "笔画宽（精细量，跨度 ≤ 5 mm）", null),
        new("t1.h", "主行字高", "mm", 6, 2, 40, "art", "text1", "用户设计值", 1, "", null),
        new("t1.x", "主行位置 X", "mm", 0, -60, 60, "art", "text1", "用户设计值", 1, "", null),
        new("t1.y", "主行位置 Y", "mm", 0, -60, 60, "art", "text1", "用户设计值", 1, "", null),
        new("t1.rot", "主行旋转", "°", 0, -180, 180, "art", "text1", "用户设计值", 1, "", null),
        new("t1.sp", "主行字距", "mm", 0, -2, 10, "art", "text1", "用户设计值", 0.1, "字距（精细量）", null),
        new("t2.h", "副行字高", "mm", 4, 2, 40, "art", "text2", "用户设计值", 1, "", null),
        new("t2.x", "副行位置 X", "mm", 0, -60, 60, "art", "text2", "用户设计值", 1, "", null),
        new("t2.y", "副行位置 Y", "mm", -6, -60, 60, "art", "text2", "用户设计值", 1, "", null),
        new("t2.rot", "副行旋转", "°", 0, -180, 180, "art", "text2", "用户设计值", 1, "", null),
        new("t2.sp", "副行字距", "mm", 0, -2, 10, "art", "text2", "用户设计值", 0.1, "字距（精细量）", null),
        new("b.w", "边框宽 b", "mm", 1.2, 0.2, 8, "art", "border", "用户设计值", 0.1, "边框宽（精细量，跨度 ≤ 5 mm）", null),
        new("b.c", "留白带 c", "mm", 1.2, 0.2, 8, "art", "border", "用户设计值", 0.1, "留白带（精细量，跨度 ≤ 5 mm）", null),
        new("k.t", "保底厚度 t", "mm", 3, 1.6, 8, "mold", "base", "用户设计值", 0.1, "厚度（精细量，跨度 ≤ 5 mm）", null),
        new("k.h", "印面高差 h", "mm", 1.2, 0.4, 3, "mold", "base", "用户设计值", 0.1, "高差（精细量，跨度 ≤ 5 mm）", null),
        new("hl.hg", "握柄高 hg", "mm", 16, 6, 40, "mold", HandleRole, "用户设计值", 1, "", null),
        new("hl.dr", "握柄根部直径", "mm", 10, 6, 30, "mold", HandleRole, "用户设计值", 1, "", null),
        new("hl.de", "握持端直径", "mm", 14, 6, 40, "mold", HandleRole, "用户设计值", 1, "", null),
        new("hl.x", "握柄中心 X", "mm", 0, -60, 60, "mold", HandleRole, "用户设计值", 1, "", null),
        new("hl.y", "握柄中心 Y", "mm", 0, -60, 60, "mold", HandleRole, "用户设计值", 1, "", null),
        new("hl.fd", "肩台直径", "mm", 16, 12, 60, "mold", HandleRole, "用户设计值", 1, "", null),
        new("hl.ft", "肩台厚", "mm", 2, 1, 4, "mold", HandleRole, "用户设计值", 0.1, "肩台厚（薄特征，跨度 ≤ 5 mm）", null),
        new("hl.cr", "螺纹径向间隙", "mm", 0.3, 0.15, 0.5, "mold", HandleRole, "用户设计值", 0.05, "螺纹径向间隙（公差）", null),

        new("pp.x", "纸面中心 X", "mm", 0, -150, 150, "mold", "paper", "参考", 1, "", null),
        new("pp.y", "纸面中心 Y", "mm", 0, -150, 150, "mold", "paper", "参考", 1, "", null),
        new("pp.w", "纸面宽", "mm", 80, 10, 400, "mold", "paper", "参考", 1, "", null),
        new("pp.d", "纸面深", "mm", 80, 10, 400, "mold", "paper", "参考", 1, "", null),
        new("pp.z", "纸面高度", "mm", 0, -5, 5, "mold", "paper", "参考", 0.001, "位置精细量（零判定附近）", null),
        new("pp.ez", "纸面高度误差 ±", "mm", 0, 0, 2, "mold", "paper", "参考", ArcTolerance, "测量误差（精细）", null),
        new("mv.d0", "过程起点间隙", "mm", 8, 0.5, 40, "mold", "proc", "观察", 0.1, "观察范围", null),
        new("mv.d1", "终点名义间隙 d1", "mm", 0, -5, 5, "mold", "proc", "观察", 0.001, "位置精细量（零判定附近）", null),
        new("mv.x", "章体对位 X", "mm", 0, -150, 150, "mold", "proc", "观察", 0.1, "位置精细量", null),
        new("mv.y", "章体对位 Y", "mm", 0, -150, 150, "mold", "proc", "观察", 0.1, "位置精细量", null),
        new("ob.x", "障碍中心 X", "mm", 0, -150, 150, "mold", "obs", "参考", 0.1, "实测量（精细）", null),
        new("ob.y", "障碍中心 Y", "mm", 0, -150, 150, "mold", "obs", "参考", 0.1, "实测量（精细）", null),
        new("ob.z", "障碍中心 Z", "mm", 2, -20, 80, "mold", "obs", "参考", 0.1, "实测量（精细）", null),
        new("ob.w", "障碍宽", "mm", 2, ArcTolerance, 200, "mold", "obs", "参考", 0.01, "实测量（精细）", true),
        new("ob.h", "障碍深", "mm", 2, ArcTolerance, 200, "mold", "obs", "参考", 0.01, "实测量（精细）", true),
        new("ob.d", "障碍高", "mm", 2, ArcTolerance, 200, "mold", "obs", "参考", 0.01, "实测量（精细）", true),
        new("ob.ex", "障碍位置误差 X ±", "mm", 0, 0, 5, "mold", "obs", "参考", 0.01, "测量误差（精细）", null),
        new("ob.ey", "障碍位置误差 Y ±", "mm", 0, 0, 5, "mold", "obs", "参考", 0.01, "测量误差（精细）", null),
        new("ob.ez", "障碍位置误差 Z ±", "mm", 0, 0, 5, "mold", "obs", "参考", 0.01, "测量误差（精细）", null),

        new("out.rot", "输出转角", "°", 0, -180, 180, "mold", "out", "用户设计值", 1, "", null),
    ];

    /// <summary>按键查找数值字段表。</summary>
    private static readonly Dictionary<string, HandStampFieldSpec> FieldMap = FieldTable.ToDictionary(f => f.Key, StringComparer.Ordinal);

    /// <summary>数值字段表（绘制顺序）。</summary>
    public static IReadOnlyList<HandStampFieldSpec> Fields => FieldTable;

    /// <summary>所有数值字段键（绘制顺序）。</summary>
    public static IReadOnlyList<string> NumberKeys { get; } = [.. FieldTable.Select(f => f.Key)];
    /// <summary>带伴随开关的数值字段键。</summary>
    public static IReadOnlyList<string> OptionalKeys { get; } = [.. FieldTable.Where(f => f.Optional.HasValue).Select(f => f.Key)];

    /// <summary>派生量表（模型计算并在 JSON 中冻结，不是用户输入）。</summary>
    public static IReadOnlyList<HandStampDerivedSpec> Derived { get; } =
    [
        new("d.face", "印面外形实际尺寸", "mm", "最终 Q 的真实包围盒（离散误差另列）", "印面外形"),
        new("d.area", "内容允许域 A 尺寸", "mm", "A＝I⊖(b＋c)（边框关时 A＝I＝Q⊖m）的包围盒", "印面"),
        new("d.ink", "预期着墨面积", "mm²", "阳文 C＝G∪B、阴文 C＝(A−G)∪B 的面积（真实区域；不是外轮廓面积）", "接触区"),
        new("d.contact", "实际最高工作面面积", "mm²", "从最终实体最高工作面重新提取的接触材料区域面积（与预期 C 对照）", "最终实体"),
        new("d.env", "完整章体包络", "mm", "保底板、工作面与握柄并集的包围盒（局部；含握持端外扩）", "最终实体"),
        new("d.H", "完整局部总高", "mm", "t＋h＋hg（无柄 t＋h）", "最终实体"),
        new("d.resid", "凹区背后残厚", "mm", "最低非着墨面到背面的厚度＝t（按最终分层实测）", "最终实体"),
        new("d.lines", "行距（主副行墨迹中心距）", "mm", "|t1.y − t2.y|（两行都启用时）", "文字"),
        new("d.gap", "保持段间隙域", "mm", "[d1−e, d1＋e]（采用纸面且已知时；d1＝终点名义间隙，不是行程 δ）", "参考接触"),
    ];

    /// <summary>非数值参数键（预设／极性／外形来源／图案／文字／结构／参考 …）。</summary>
    public static IReadOnlyList<string> ChoiceKeys { get; } =
    [
        "preset", "pol", "o.src", "o.lib",
        "i.on", "i.src", "i.lib",
        "t1.on", "t1.s", "t1.f", "t1.al", "t2.on", "t2.s", "t2.f", "t2.al",
        "b.on", "hl.on", "hst.mode", "blank",
        "pp.use", "pp.src", "ob.use", "ob.src", "hn.use", "out.pose",
        "tr.use", "tr.keep"
    ];

    /// <summary>键是否属于数值字段。</summary>
    public static bool IsNumber(string key) => key is not null && FieldMap.ContainsKey(key);

    /// <summary>按键返回数值字段规范（伴随开关键折叠到本值）；不属于数值字段返回 null。</summary>
    public static HandStampFieldSpec Field(string key)
        => key is not null && FieldMap.TryGetValue(BaseOf(key), out var spec) ? spec : null;

    /// <summary>是否带伴随的<c>.set</c>开关（可选是否采用）。</summary>
    public static bool IsOptional(string key) => IsNumber(key) && Field(key) is { Optional: not null };

    /// <summary>数值字段对应的伴随布尔键（如 <c>pp.ez.set</c>）。</summary>
    public static string SetId(string key) => key + SetSuffix;

    /// <summary>伴随开关键去掉后缀得到本值键（如 <c>ob.w.set</c> → <c>ob.w</c>）；其余键原样返回。</summary>
    public static string BaseOf(string id) => IsSetId(id) ? id[..^SetSuffix.Length] : id;

    /// <summary>数值字段调节步长（滑杆步进）；非数值字段返回 1。</summary>
    public static double FieldStep(string key) => Field(key)?.Step ?? 1;

    /// <summary>数值字段显示标签（含伴随开关取其本值的标签）；未知返回键本身。</summary>
    public static string FieldLabel(string id)
    {
        // Null becomes the empty string, and a companion id is folded to its base key, so ob.w.set
        // is labelled with the ob.w label. The empty string matches no numeric field and no
        // declared parameter id, so it falls through to the last branch and comes back unchanged.
        var key = BaseOf(id ?? "");
        // Three lookups in order: the numeric field label, then the LabelKey of any declared
        // parameter with the same id (choices, flags, texts and evidence fields), and finally the
        // key itself. An unknown id therefore never yields null; it is shown as its raw key.
        return Field(key)?.Label
            ?? Definition.Parameters.FirstOrDefault(p => p.Id == key)?.LabelKey
            ?? key;
    }

    /// <summary>数值字段单位（非数值字段返回空串）。</summary>
    public static string FieldUnit(string key) => Field(key)?.Unit ?? "";

    /// <summary>数值字段范围（不属于数值字段时返回 NaN 范围）。</summary>
    public static (double Minimum, double Maximum) FieldRange(string key)
        => Field(key) is { } field ? (field.Min, field.Max) : (double.NaN, double.NaN);
    /// <summary>数值字段默认值（不属于数值字段时返回 NaN）。</summary>
    public static double FieldDefault(string key) => Field(key)?.Default ?? double.NaN;

    /// <summary>数值字段表单归属（标签页, 区段）；不属于数值字段返回 null。</summary>
    public static (string Tab, string Group)? FieldPlace(string key) => Field(key) is { } f ? (f.Tab, f.Group) : null;

    /// <summary>数值字段的依赖集合：参考 / 视图 / 输出 / 几何。
    /// “输出转角”只影响交付方向，不改几何，因此归“输出”。</summary>
    public static string FieldDependency(string key)
    {
        // Null becomes empty and a .set companion folds to its base key, so pp.ez.set is
        // classified the same as pp.ez.
        key = BaseOf(key ?? "");
        // Matching is by prefix, not by membership in FieldTable, so the non-numeric keys pp.use,
        // pp.src, ob.use and ob.src also come back as ref.
        if (key.StartsWith("pp.", StringComparison.Ordinal) || key.StartsWith("ob.", StringComparison.Ordinal)) return "ref";
        // The process keys mv.d0, mv.d1, mv.x and mv.y count as view.
        if (key.StartsWith("mv.", StringComparison.Ordinal)) return "view";
        // Only the exact key out.rot is out. Everything else falls into geo, including unknown
        // keys and non-numeric keys such as pol or hl.on, so a caller cannot tell an unknown key
        // from a geometry key by this result alone.
        return key == "out.rot" ? "out" : "geo";
    }

    /// <summary>手工印章模板定义。</summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin",
        TemplateId,
        1,
        GeneratorId,
        3,
        1,
        "手工印章",
        "生成一个可打印的手工印章：默认分件打印——印面块（保底板＋工作面高低区，背面开内螺纹孔）与握柄（肩台＋外螺纹螺柱）各为一个封闭实体、拧紧组装（螺纹 PP-F30-T1，不用胶），也可选一体打印（单件章体）；印面内容由基础图案、自绘线条与填充、两行文字的真实字形与受控 SVG 组合，可选边框，阳文或阴文；编辑的是期望正读的印迹，镜像只在制造映射里做一次。偏置为真实等距、每个打印成员为单一闭合实体；纸面接触、测试障碍与接近—保持—离开过程按组装后的理想二维区域与层高解析检查。实际着墨、印迹清晰度、纸张吸墨、材料弹性、握持与寿命未经实物验证",
        ["craft-molds"],
        ["hand-stamp"],
        TemplateResultKind.EditableCadObjects,
        TemplateLifecycleState.Stable,
        TemplateSourceKind.BuiltIn,
        [.. Parameters()],
        "Pp.Brush.Brand.Surface",
        "template.hand-stamp",
        "Proprietary",
        null,
        null,
        true);

    /// <summary>全部参数描述（选项、文字、数值及其伴随开关、证据记录字段）。</summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        // The order of these yields becomes the order of Definition.Parameters and of the
        // dictionary CreateBase builds: choices, flags and texts first, then numeric fields with
        // their companions, then evidence fields, then the two log texts. The preset is a free
        // text bounded by KeyMaximum rather than an enum, so it can also hold PX, which PresetIds
        // does not list.
        yield return Text("preset", "候选预设", KeyMaximum, RecommendedPresetId);
        // Polarity defaults to pos. The spread builds a new array from Polarities for the
        // descriptor's choice list; the same pattern is used for every Choice below.
        yield return Choice("pol", "阳文／阴文", "pos", [.. Polarities]);
        // The blank-stamp switch starts off.
        yield return Flag("blank", "空白章坯", false);
        // The outer shape comes from the parametric library by default, and o.lib picks circle,
        // one of the keys registered in ParamShapes.
        yield return Choice("o.src", "印面外形来源", "lib", [.. OuterSources]);
        yield return Text("o.lib", "参数化外形", KeyMaximum, "circle");
        // The drawn outline and the SVG outline are large texts bounded by ContentMaximum and
        // start empty. They stay dormant unless o.src selects draw or svg.
        yield return Text("o.draw", "自绘外形", ContentMaximum, "");
        yield return Text("o.svg", "SVG 外形", ContentMaximum, "");
        // The art layer starts on, using library art with the key paw, one of the keys registered
        // in Graphics.
        yield return Flag("i.on", "图案层", true);
        yield return Choice("i.src", "图案来源", "lib", [.. ArtSources]);
        yield return Text("i.lib", "基础图案", KeyMaximum, "paw");
        // i.items defaults to the JSON text [], an empty item list. CreatePreset replaces it with
        // a formatted list for P01 and P04.
        yield return Text("i.items", "图案条目", ContentMaximum, "[]");
        yield return Text("i.svg", "SVG 图文资源", ContentMaximum, "");
        foreach (var line in TextLines)
        {
            var name = LineName(line);
            // Both text lines start switched off, and each flag is labelled with the line name
            // from LineName.
            yield return Flag(LineKey(line, "on"), name, false);
            // Line text is limited by TextSourceMaximum (2,000) rather than ContentMaximum.
            yield return Text(LineKey(line, "s"), name + "文字", TextSourceMaximum, "");
            yield return Choice(LineKey(line, "f"), name + "字体", "sans", [.. Fonts]);
            // Font defaults to sans and alignment to c (centred), drawn from Fonts and Alignments.
            yield return Choice(LineKey(line, "al"), name + "对齐", "c", [.. Alignments]);
        }
        yield return Flag("b.on", "边框", false);
        // With hl.on true and hst.mode split, IsJoined returns true for a form built from these
        // defaults, so MembersOf yields both body and handle.
        yield return Flag("hl.on", "握柄", true);
        yield return Choice("hst.mode", "打印结构", SplitMode, [.. Structures]);
        // The paper reference is used by default, with demo as its source.
        yield return Flag("pp.use", "采用纸面", true);
        // The choice list is the full Sources set, including unrec, so the value written by
        // FillMissingSources stays within the declared choices even though SelectableSources omits
        // it.
        yield return Choice("pp.src", "纸面来源", "demo", [.. Sources]);
        // The test obstacle, the hand placeholder and the tracing reference all start off.
        yield return Flag("ob.use", "采用测试障碍", false);
        yield return Choice("ob.src", "测试障碍来源", "demo", [.. Sources]);
        yield return Flag("hn.use", "采用手部占位", false);
        yield return Flag("tr.use", "采用描摹参考图", false);
        // tr.keep and the tracing image text tr are both classified as Excluded by EvidenceRole,
        // together with tr.use and hn.use.
        yield return Flag("tr.keep", "将描摹参考图保存到本工程（仅本地，不上传）", false);
        yield return Text("tr", "描摹参考图", ContentMaximum, "");
        // The output pose offers only back, face and side. The handle's grip pose is not a choice
        // here, because PoseOf and PoseKey pin it for the handle role.
        yield return Choice("out.pose", "输出姿态", "back", [.. Poses]);
        // Each FieldTable row becomes a Number descriptor that carries the row's default, unit,
        // minimum, maximum and step directly, with the label passed twice.
        foreach (var f in FieldTable)
        {
            yield return new TemplateParameterDescriptor(f.Key, TemplateParameterKind.Number, f.Label, f.Label, new TemplateNumberValue(f.Default), f.Unit, f.Min, f.Max, f.Step, 4, null, null, true, false, true, null, null, null, null, true, false);
            // Only rows with a non-null Optional get a companion flag: ob.w, ob.h and ob.d. The
            // flag is placed right after its number, and its default is the row's Optional value,
            // which is true for all three.
            if (f.Optional is { } optional)
            {
                // The companion label is the field label plus a suffix marking that a value was
                // entered, and its id comes from SetId, for example ob.w.set.
                yield return Flag(SetId(f.Key), f.Label + "（已输入）", optional);
            }
        }
        // Evidence parameters are grouped by kind in EvidenceKinds order: ck, pr, ik, us.
        foreach (var kind in EvidenceKinds)
        {
            // Each kind has a state choice between none and rec, default none, labelled with
            // RecordName. EvidenceRole classifies these kind.st ids as Record.
            yield return Choice(kind + ".st", RecordName(kind), "none", [.. EvidenceStates]);
            // Only the print record gets a material choice, defaulting to PLA. pr.mat is not in
            // RecordTextKeys, so it has to be emitted here rather than by the text loop below.
            if (kind == "pr")
            {
                yield return Choice("pr.mat", "打印材料", "PLA", [.. EvidenceMaterials]);
            }
            // Text fields are selected by the kind's prefix plus a dot. For example, ck selects
            // only ck.note and us selects its five us. keys. Each is bounded by
            // EvidenceTextMaximum (500).
            foreach (var key in RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
            {
                yield return Text(key, RecordFieldLabel(key), EvidenceTextMaximum, "");
            }
            // Every kind also gets the five hidden fields, from kind.fmt to kind.prev. Their
            // limits come from HiddenLimit: 8 for fmt, 64 for sig, 1,600 for lk, and 8,000 for
            // cond and prev.
            foreach (var suffix in RecordHiddenSuffixes)
            {
                yield return Text(kind + "." + suffix, HiddenLabel(RecordName(kind), suffix), HiddenLimit(suffix), "");
            }
        }
        // The two log texts share EvidenceSnapshotMaximum, and EvidenceRole classifies both id.log
        // and res.lost as Record.
        yield return Text("res.lost", "保存前已缺失的资源", EvidenceSnapshotMaximum, "");
        yield return Text("id.log", "生成身份迁移记录", EvidenceSnapshotMaximum, "");
    }

    /// <summary>文字行的中文名（主行／副行）。</summary>
    public static string LineName(int line) => line == 2 ? "副行" : "主行";

    /// <summary>文字行字段键（如 <c>t1.s</c>）。</summary>
    public static string LineKey(int line, string field) => "t" + line.ToString(CultureInfo.InvariantCulture) + "." + field;

    /// <summary>证据记录种类的中文名。</summary>
    public static string RecordName(string kind) => kind switch
    {
        "ck" => "软件检查记录",
        "pr" => "实际打印记录",
        "ik" => "实物着墨／图案验证记录",
        _ => "持续使用／清洁记录",
    };

    /// <summary>
    /// Maps each RecordTextKeys entry to its display label. The default arm covers us.lim and gives
    /// the same limitation label to any key that is not listed.
    /// </summary>
    private static string RecordFieldLabel(string key) => key switch
    {
        "ck.note" => "检查说明",
        "pr.dev" => "打印设备",
        "pr.proc" => "打印工艺",
        "pr.obs" => "观察",
        "ik.paper" => "纸张",
        "ik.ink" => "印泥／墨",
        "ik.how" => "按压方式",
        "ik.obs" => "观察",
        "ik.lim" => "限制",
        "us.use" => "用途与使用次数",
        "us.mat" => "打印材料与表面处理",
        "us.clean" => "清洁方式",
        "us.obs" => "观察结论",
        _ => "限制",
    };

    /// <summary>
    /// The switch expression binds tighter than +, so the record name is prefixed to the suffix's
    /// label, for example the print record name followed by the link label for lk. prev is served
    /// by the default arm.
    /// </summary>
    private static string HiddenLabel(string record, string suffix) => record + suffix switch
    {
        "fmt" => "快照格式",
        "cond" => "链接时的条件快照",
        "sig" => "条件快照散列",
        "lk" => "链接信息",
        _ => "上一次链接的状态与原因",
    };

    /// <summary>
    /// cond, prev and any unlisted suffix share the default of EvidenceSnapshotMaximum.
    /// </summary>
    private static int HiddenLimit(string suffix) => suffix switch
    {
        "fmt" => 8,
        "sig" => 64,
        "lk" => EvidenceLinkMaximum,
        _ => EvidenceSnapshotMaximum,
    };

    /// <summary>
    /// Builds an Enum descriptor whose default is wrapped in TemplateEnumValue. IsJoined relies on
    /// this wrapper type when it reads hst.mode, and FillMissingSources writes the same type.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices)
        => new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), null, null, null, null, 1, choices, null, true, false, true, null, null, null, null, true, false);

    /// <summary>
    /// Builds a Boolean descriptor with a TemplateBooleanValue default. IsJoined tests hl.on
    /// against this type.
    /// </summary>
    private static TemplateParameterDescriptor Flag(string id, string label, bool value)
        => new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value), null, null, null, null, 1, null, null, true, false, true, null, null, null, null, true, false);

    /// <summary>
    /// Text descriptors carry their length limit in the max slot and default to the empty string
    /// unless a value is given.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, int max, string value = "")
        => new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value), null, null, null, null, 1, null, max, false, false, true, null, null, null, null, true, false);

    /// <summary>写入带伴随开关的数值字段：有值时写本值，伴随开关记录是否已输入。</summary>
    public static void SetOptional(IDictionary<string, TemplateParameterValue> values, string key, double? value)
    {
        // A null dictionary throws ArgumentNullException before anything is written.
        ArgumentNullException.ThrowIfNull(values);
        // IsOptional requires the exact key to be a numeric field that has a companion, so only
        // ob.w, ob.h and ob.d pass. A companion id such as ob.w.set is rejected, because IsNumber
        // does not fold .set ids.
        if (!IsOptional(key)) throw new ArgumentException("不是带伴随开关的字段。", nameof(key));
        // A null value leaves any earlier number in place rather than removing it; only the flag
        // records that nothing was entered.
        if (value is { } number) values[key] = new TemplateNumberValue(number);
        // The flag is written in both cases. Example: SetOptional(v, "ob.w", 3.5) stores 3.5 and
        // sets ob.w.set to true; a later call with null keeps 3.5 but sets ob.w.set to false.
        values[SetId(key)] = new TemplateBooleanValue(value.HasValue);
    }

    /// <summary>补齐缺失的参考来源（记为 <c>unrec</c>），返回补上的键。</summary>
    public static IReadOnlyList<string> FillMissingSources(IDictionary<string, TemplateParameterValue> values)
    {
        // A null dictionary throws before any key is checked.
        ArgumentNullException.ThrowIfNull(values);
        var filled = new List<string>();
        // Only pp and ob carry a .src choice, as listed in SourcedReferenceKeys.
        foreach (var reference in SourcedReferenceKeys)
        {
            var key = reference + ".src";
            // Only presence is checked, not the value. An existing entry is kept whatever it
            // holds, so a key that already holds demo, or any other value, is left untouched.
            if (!values.ContainsKey(key))
            {
                // unrec is in Sources but not in SelectableSources, so this value marks a source
                // that was never recorded and cannot come from the user's choice list.
                values[key] = new TemplateEnumValue("unrec");
                filled.Add(key);
            }
        }
        // Returns the keys written, in pp then ob order. An empty list means both keys were
        // already present.
        return filled;
    }

    /// <summary>参数在证据中的角色：记录条件 / 记录本身 / 不进身份 / 几何。</summary>
    public static HandStampEvidenceRole EvidenceRole(string id)
    {
        // Null becomes empty and companion ids fold to their base, so ob.w.set takes the role of
        // ob.w. The first read of RecordConditions builds the lazy condition list.
        var key = BaseOf(id ?? "");
        // Conditions are tested first, so keys that are also evidence text fields, such as pr.dev
        // or ik.paper, become Condition rather than Excluded. pol, pp.use, out.pose and out.rot
        // also become Condition rather than Geometry.
        if (RecordConditions.Any(c => c.Key == key)) return HandStampEvidenceRole.Condition;
        // Record bookkeeping keys: the two logs, each kind's .st state, and its five hidden
        // fields, for example ck.st or us.sig.
        if (key is "id.log" or "res.lost"
            || EvidenceKinds.Any(k => key == k + ".st" || RecordHiddenSuffixes.Any(s => key == k + "." + s)))
        {
            return HandStampEvidenceRole.Record;
        }
        // Note, observation and limitation texts are Excluded, along with preset and the tracing
        // and hand-placeholder switches. pr.obs is Excluded here because no condition row uses
        // that key.
        if (RecordContentKeys.Contains(key) || key is "preset" or "tr" or "tr.use" or "tr.keep" or "hn.use")
        {
            return HandStampEvidenceRole.Excluded;
        }
        // Everything else counts as Geometry, including numeric fields such as o.W or mv.d1,
        // unknown keys and the empty string.
        return HandStampEvidenceRole.Geometry;
    }

    /// <summary>参数化外形（圆形 / 椭圆 / 圆角矩形）及其尺寸字段。</summary>
    public static IReadOnlyList<HandStampParamShape> ParamShapes { get; } =
    [
        new("circle", "圆形", ["o.W"]),
        new("ellipse", "椭圆", ["o.W", "o.H"]),
        new("rrect", "圆角矩形", ["o.W", "o.H", "o.rc"]),
    ];

    /// <summary>按键取参数化外形；未登记返回 null。</summary>
    public static HandStampParamShape ParamShape(string key) => ParamShapes.FirstOrDefault(s => s.Key == key);

    /// <summary>图案文件登记：身份 / 显示名 / 文件 / 摘要 / 处理方式 / 是否非对称。内容原样使用。</summary>
    public static IReadOnlyList<HandStampGraphicEntry> Graphics { get; } =
    [
        new("paw", "爪印（实心肉垫）", "cookie07b.svg", "af68abd4109d121114e12e3583193c5c7a23bfa9f5cef064beaa82ed90a2973d", "outerRings", false),
        new("star", "五角星", "cookie12a.svg", "5f5892a33d9c54124e235120cf30b025ce0d831b15249ce4231c69b4b292a96b", "asIs", false),
        new("heart", "心形", "cookie19a.svg", "6a650d951de1a57e815e3a318f2567a495a0ec794092206b9f8152521b91d7f3", "asIs", false),
        new("carrot", "胡萝卜（非对称）", "cookie01a.svg", "f41026854eb4139e31c468f2b121e27b37d55319194e48a709a3b5da04422f67", "asIs", true),
        new("dino", "恐龙（非对称，朝左）", "cookie02a.svg", "ae5ebbc198571db9524d2c050b411f7cd57237b0d29b6f3de0ed2871afc0e3ba", "asIs", true),
        new("tree", "圣诞树", "cookie21a.svg", "d0c808fd74b22633794aa8ee16f67e9b58dfbec35e15a1f75cc440d84f2179ac", "asIs", false),
    ];

    /// <summary>按键取图案登记；未登记返回 null。</summary>
    public static HandStampGraphicEntry Graphic(string key) => Graphics.FirstOrDefault(g => g.Key == key);

    /// <summary>打印成员：分件且带柄时为印面块＋握柄，否则只有章体。</summary>
    public static IReadOnlyList<string> MembersOf(IReadOnlyDictionary<string, TemplateParameterValue>? values = null)
        => values is null || !IsJoined(values) ? [BodyRole] : [BodyRole, HandleRole];

    /// <summary>打印成员（按结构与握柄开关）。</summary>
    public static IReadOnlyList<string> MembersOf(string structure, bool handleOn)
        => structure == SplitMode & handleOn ? [BodyRole, HandleRole] : [BodyRole];

    /// <summary>是否分件打印且握柄开启（握柄开关缺失按开启）。</summary>
    public static bool IsJoined(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A null dictionary throws; MembersOf(values) handles null itself before calling here.
        ArgumentNullException.ThrowIfNull(values);
        // Split is true only when hst.mode is present, is an enum value, and equals split. A
        // missing or differently typed mode counts as not split, even though the declared default
        // is split.
        var split = values.TryGetValue("hst.mode", out var mode) && mode is TemplateEnumValue structure && structure.Value == SplitMode;
        // The handle is read the other way round: a missing entry or a non-boolean value counts as
        // on, so only an explicit false turns it off.
        var handle = !values.TryGetValue("hl.on", out var on) || on is not TemplateBooleanValue flag || flag.Value;
        // The non-short-circuit & evaluates both flags and gives the same result as &&. Examples:
        // mode whole with any handle gives false; mode split with hl.on absent gives true.
        return split & handle;
    }

    /// <summary>所有打印成员角色（印面块在前，握柄在后）。</summary>
    public static IReadOnlyList<string> AllRoles { get; } = [BodyRole, HandleRole];

    /// <summary>角色中文名。</summary>
    public static string RoleName(string role) => role == HandleRole ? "握柄" : "章体";

    /// <summary>角色中文名（分件时印面块另名）。</summary>
    public static string RoleName(string role, bool split) => role == HandleRole ? "握柄" : split ? "印面块" : "章体";

    /// <summary>角色说明。</summary>
    public static string RoleDescription(string role) => role == HandleRole
        ? "握持端、过渡、根部、45° 台阶锥面、肩台与外螺纹螺柱融合的一件；握持端贴床打印，螺柱拧进印面块背面的螺纹孔，拧到肩台贴住印面块背面为止，不用胶"
        : "保底板、工作面高低区域（图文／边框／背景）与可选一体握柄融合的一件";

    /// <summary>角色说明（分件时印面块另述）。</summary>
    public static string RoleDescription(string role, bool split) => role != HandleRole & split
        ? "保底板与工作面高低区域（图文／边框／背景）融合的一件；背面开内螺纹孔，背面贴床、工作面朝上打印"
        : RoleDescription(role);

    /// <summary>打印结构中文名。</summary>
    public static string StructureName(string structure) => structure == SplitMode ? "分件打印（印面块＋握柄）" : "一体打印（单件章体）";

    /// <summary>姿态中文名。</summary>
    public static string PoseName(string pose) => pose switch
    {
        "face" => "工作面贴床（印面朝下）",
        "side" => "侧放（绕 X 轴 90°）",
        GripPose => "握持端贴床（肩台与螺柱朝上）",
        _ => "背面／握柄端贴床（工作面朝上）",
    };

    /// <summary>角色的实际姿态（握柄固定为握持端贴床）。</summary>
    public static string PoseOf(string role, string bodyPose) => role == HandleRole ? GripPose : bodyPose;

    /// <summary>姿态值 → 姿态键。</summary>
    public static string PoseKey(string pose) => pose switch
    {
        "face" => "face-down",
        "side" => "side",
        GripPose => GripPoseKey,
        _ => "back-down",
    };

    /// <summary>角色与姿态值 → 姿态键（握柄只有握持端贴床）。</summary>
    public static string PoseKey(string role, string pose) => role == HandleRole ? GripPoseKey : PoseKey(pose == GripPose ? "back" : pose);

    /// <summary>全部姿态键（含握持端）。</summary>
    public static IReadOnlyList<string> AllPoseKeys { get; } = ["back-down", "face-down", "side", GripPoseKey];

    /// <summary>各角色的姿态键（握柄只有握持端贴床一种）。</summary>
    public static IReadOnlyList<string> PoseKeysOf(string role) => role == HandleRole
        ? [GripPoseKey]
        : ["back-down", "face-down", "side"];

    /// <summary>姿态对应的刚体：先按姿态翻转，再绕输出 +Z 旋转输出转角；原点不动。</summary>
    /// <param name="pose">输出姿态键（<see cref="Poses"/>）。</param>
    /// <param name="rotationDegrees">输出转角（度，绕输出 +Z 在姿态之后）。</param>
    public static CadRigidPose PoseFrame(string pose, double rotationDegrees)
    {
        // Converts degrees to radians. A NaN or infinite rotation falls back to 0, which leaves
        // only the pose flip.
        var theta = double.IsFinite(rotationDegrees) ? rotationDegrees * Math.PI / 180d : 0d;
        var cosT = Math.Cos(theta);
        var sinT = Math.Sin(theta);
        // The columns of m are the images of the X, Y and Z axes under the pose. face turns 180°
        // about X, negating Y and Z. side turns 90° about X, sending Y to +Z and Z to −Y. Any
        // other value, including grip or an unknown key, is the identity.
        double[,] m = pose switch
        {
            "face" => new[,] { { 1d, 0, 0 }, { 0, -1d, 0 }, { 0, 0, -1d } },
            "side" => new[,] { { 1d, 0, 0 }, { 0, 0, -1d }, { 0, 1d, 0 } },
            _ => new[,] { { 1d, 0, 0 }, { 0, 1d, 0 }, { 0, 0, 1d } }, // back
        };
        // Each column is rotated about +Z by theta after the flip, which gives R_z(theta)·m.
        // Example: face at 90° has cos 0 and sin 1, so the columns become (0,1,0), (1,0,0) and
        // (0,0,−1). The Z component of each column is never changed by the turn.
        CadVector3 Col(int j) => new(cosT * m[0, j] - sinT * m[1, j], sinT * m[0, j] + cosT * m[1, j], m[2, j]);
        // The origin stays at zero, so the pose changes orientation only and never position.
        return new CadRigidPose(CadVector3.Zero, Col(0), Col(1), Col(2));
    }

    /// <summary>字体键 → 预览／SVG 字族名。</summary>
    public static string FontFamily(string font) => font switch
    {
        "serif" => "Noto Serif CJK SC",
        _ => "Noto Sans Mono CJK SC",
    };

    /// <summary>字体样式索引（sans 为 −1，serif 为 −2）。</summary>
    public static int FontStyleIndex(string font) => font switch
    {
        "serif" => -2,
        _ => -1,
    };

    /// <summary>文本参考类：与饼干模具模板使用同一判定。</summary>
    public static string ReferenceClass(System.Text.Rune rune) => CookieCutterTemplateDefinition.ReferenceClass(rune);

    /// <summary>正文分组（<c>t1.main</c>/<c>t2.main</c>）。</summary>
    public static string MainSlot(int line) => "t" + line.ToString(CultureInfo.InvariantCulture) + "." + MainSlotSuffix;

    /// <summary>参考分组（<c>t1.ref.cjk</c>/<c>t1.ref.lat</c>）。</summary>
    public static string ReferenceSlot(int line, string referenceClass)
        => "t" + line.ToString(CultureInfo.InvariantCulture) + "." + (referenceClass == "cjk" ? CjkReferenceSuffix : LatinReferenceSuffix);

    /// <summary>分组所属行（<c>t2.ref.cjk</c> → 2；不是分组返回 0）。</summary>
    public static int SlotLine(string slot)
        => slot is { Length: > 3 } && slot[0] == 't' && slot[2] == '.' && slot[1] is '1' or '2'
            && SlotSuffix(slot) is MainSlotSuffix or CjkReferenceSuffix or LatinReferenceSuffix
            ? slot[1] - '0' : 0;

    /// <summary>
    /// Returns everything after the three-character t&lt;n&gt;. prefix. Strings of three characters
    /// or fewer give the empty string, which matches none of the three suffix constants, so
    /// SlotLine returns 0 for them.
    /// </summary>
    private static string SlotSuffix(string slot) => slot.Length > 3 ? slot[3..] : "";

    /// <summary>分组对应的源文本：正文是行内容，CJK 参考为“国”，拉丁参考为“H”。</summary>
    public static string SlotText(string slot, string lineText) => SlotSuffix(slot) switch
    {
        CjkReferenceSuffix => "国",
        LatinReferenceSuffix => "H",
        _ => lineText,
    };

    /// <summary>一行产出哪些分组：有文字时含正文分组与各字符所属类的参考分组。</summary>
    public static IReadOnlySet<string> LineSlots(int line, string text)
    {
        // The set uses ordinal comparison, matching the exact slot strings built by MainSlot and
        // ReferenceSlot.
        var slots = new HashSet<string>(StringComparer.Ordinal);
        // Null or empty text produces no slots at all, not even the main slot.
        if (string.IsNullOrEmpty(text)) return slots;
        slots.Add(MainSlot(line));
        // Each rune is classified separately and the set drops repeats. ReferenceSlot sends every
        // class other than cjk to ref.lat, so a line adds at most two reference slots however long
        // it is.
        foreach (var rune in text.EnumerateRunes()) slots.Add(ReferenceSlot(line, ReferenceClass(rune)));
        return slots;
    }

    /// <summary>可挑选的预设。</summary>
    public static IReadOnlyList<string> PresetIds { get; } = [RecommendedPresetId, "P02", "P03", "P04"];

    /// <summary>模板族别名（搜索用）。</summary>
    public static IReadOnlyList<string> FamilyAliases { get; } = ["手工印章", "印章", "图文印章", "镜像印章", "stamp"];

    /// <summary>预设的中文名。</summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "P02" => "文字长章",
        "P03" => "阴文方章",
        "P04" => "自绘非对称章",
        FixturePresetId => "异常素材夹具（测试）",
        _ => "图形圆章",
    };

    /// <summary>预设的一句话属性描述。</summary>
    public static string PresetSummary(string presetId) => presetId switch
    {
        "P02" => "圆角矩形 48×24 外圆角 3 · 阳文 · 主行“JS→7”＋副行“PRINT” · 边框 b1.2／c1.2 · 带柄",
        "P03" => "圆角方形 32×32 外圆角 3 · 阴文（底色着墨、文字留白）· 主行“印” · 边框 b1.2／c1.2 · 无柄",
        "P04" => "自绘外轮廓约 44×32（右侧凸出）· 阳文 · 开放笑脸线＋右侧圆点＋“JS” · 无边框 · 带柄（源节点、内容身份与局部历史可再次编辑）",
        FixturePresetId => "测试夹具：自交与多外环外形、0.2 mm 细线、超出允许域的图案（明确用于测试，不是推荐生产款）",
        _ => "圆形 ⌀36 · 阳文 · App 爪印图案（实心肉垫）· 无边框 · t3／h1.2／握柄 hg16（根部 ⌀10、握持端 ⌀14）",
    };

    /// <summary>预设别名（搜索用）。</summary>
    public static IReadOnlyList<string> PresetAliases(string presetId) => presetId switch
    {
        "P02" => ["文字", "长章", "名字", "阳文", "边框", "带柄"],
        "P03" => ["阴文", "方章", "印", "无柄", "边框"],
        "P04" => ["自绘", "非对称", "笑脸", "JS", "手绘"],
        FixturePresetId => [],
        _ => ["图形", "圆章", "爪印", "阳文", "带柄"],
    };

    /// <summary>快速流程：选图案 / 输文字 / 自绘 / 导入 SVG。</summary>
    public static IReadOnlyList<HandStampQuickFlow> QuickFlows { get; } =
    [
        new("art", "选择图案", "基础图案（6 个，含非对称）→ 图形章；可再加文字与边框"),
        new("text", "输入文字", "主行／副行文字 → 文字章；可再加图案与边框"),
        new("draw", "自由绘制", "保留当前外形只画图文，或外形、图文都自己画（二维编辑）"),
        new("svg", "导入 SVG", "受控导入为印面外形或图文（先列出接受／舍弃，再明确采用）"),
    ];

    /// <summary>新实例的默认表单：推荐预设 <see cref="RecommendedPresetId"/>。</summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() => CreatePreset(RecommendedPresetId);

    /// <summary>新实例的纯表单字典（全部取声明默认）。</summary>
    public static Dictionary<string, TemplateParameterValue> CreateBase()
        => Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);

    /// <summary>按预设写入完整表单：表里没写的格取声明默认。</summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // PresetIds omits PX, so this rejects the fixture, which must come from CreateFixtureX. A
        // null or unlisted id also throws ArgumentException.
        if (!PresetIds.Contains(presetId)) throw new ArgumentException("未登记的 F30 预设。", nameof(presetId));
        // The form starts from every declared default, so each preset lists only the cells that
        // differ, and the result has an entry for every parameter id.
        var v = CreateBase();
        // The preset id is stored as a text value, matching the Text descriptor declared for
        // preset.
        v["preset"] = new TemplateTextValue(presetId);

        // The default arm serves P04. The membership check above means only P04 can reach it.
        switch (presetId)
        {
            // P01：圆形阳文图形章，爪印图案，带柄
            case RecommendedPresetId:
                // P01 writes o.H 36, although the circle shape in ParamShapes uses only o.W. k.t
                // rises from the declared 3 to 7, the same value as Thread.SplitThickness.
                Set(v,
                    ("pol", PEnum("pos")), ("o.src", PEnum("lib")), ("o.lib", PText("circle")),
                    ("o.W", PNum(36d)), ("o.H", PNum(36d)),
                    ("i.on", PBool(true)), ("i.src", PEnum("lib")), ("i.lib", PText("paw")),
                    ("b.on", PBool(false)), ("hl.on", PBool(true)),
                    ("k.t", PNum(7d)));
                // Items are parsed from the embedded JSON and formatted again, so i.items holds
                // the resolver's formatted text rather than the raw constant. A parse failure
                // throws InvalidOperationException inside P01PawItems.
                v["i.items"] = new TemplateTextValue(CookieCutterParameterResolver.FormatItems(P01PawItems()));
                return v;

            // P02：文字长章带柄，两行文字 + 边框
            case "P02":
                // i.lib is set to star while the art layer is off, so that value stays dormant.
                // The line positions 2.8 and −4.6 place the rows 7.4 mm apart, the figure d.lines
                // describes as |t1.y − t2.y| when both lines are on.
                Set(v,
                    ("pol", PEnum("pos")), ("o.src", PEnum("lib")), ("o.lib", PText("rrect")),
                    ("o.W", PNum(48d)), ("o.H", PNum(24d)), ("o.rc", PNum(3d)),
                    ("i.on", PBool(false)), ("i.src", PEnum("lib")), ("i.lib", PText("star")),
                    ("t1.on", PBool(true)), ("t1.s", PText("JS→7")), ("t1.h", PNum(6d)),
                    ("t1.x", PNum(0d)), ("t1.y", PNum(2.8)),
                    ("t2.on", PBool(true)), ("t2.s", PText("PRINT")), ("t2.h", PNum(4d)),
                    ("t2.x", PNum(0d)), ("t2.y", PNum(-4.6)),
                    ("b.on", PBool(true)), ("b.w", PNum(1.2)), ("b.c", PNum(1.2)),
                    ("hl.on", PBool(true)), ("k.t", PNum(7d)));
                return v;

            // P03：阴文方章无柄 + 边框
            case "P03":
                // P03 turns the handle off and leaves k.t at the declared 3, the same value as
                // Thread.WholeThickness. With handle off, MembersOf yields body only. One 16 mm
                // high character sits at the origin inside a 1.2/1.2 border.
                Set(v,
                    ("pol", PEnum("neg")), ("o.src", PEnum("lib")), ("o.lib", PText("rrect")),
                    ("o.W", PNum(32d)), ("o.H", PNum(32d)), ("o.rc", PNum(3d)),
                    ("i.on", PBool(false)), ("i.src", PEnum("lib")), ("i.lib", PText("star")),
                    ("t1.on", PBool(true)), ("t1.s", PText("印")), ("t1.h", PNum(16d)),
                    ("t1.x", PNum(0d)), ("t1.y", PNum(0d)),
                    ("b.on", PBool(true)), ("b.w", PNum(1.2)), ("b.c", PNum(1.2)),
                    ("hl.on", PBool(false)));
                return v;

            // P04：自绘外环（右侧凸出）+ 自绘图案（开放笑脸线 + 右侧圆点）+ “JS” + 带柄
            default:
                // P04 takes its outline from a drawing with long side o.L 44. The text JS is moved
                // to (−3, 5), and the handle stays on with k.t 7.
                Set(v,
                    ("pol", PEnum("pos")), ("o.src", PEnum("draw")), ("o.L", PNum(44d)),
                    ("i.on", PBool(true)), ("i.src", PEnum("draw")),
                    ("t1.on", PBool(true)), ("t1.s", PText("JS")), ("t1.h", PNum(6d)),
                    ("t1.x", PNum(-3d)), ("t1.y", PNum(5d)),
                    ("b.on", PBool(false)),
                    ("hl.on", PBool(true)), ("k.t", PNum(7d)));
                // The drawing is created from the single P04 ring, named r1, in millimetres, and
                // its Json is stored as the o.draw text.
                v["o.draw"] = new TemplateTextValue(CookieCutterDrawing.Create([P04OuterRing()], ["r1"], "mm", "preset").Json);
                // The smile line and the dot are parsed from P04ItemsJson and formatted, in the
                // same way as the P01 items.
                v["i.items"] = new TemplateTextValue(CookieCutterParameterResolver.FormatItems(P04Items()));
                return v;
        }
    }

    /// <summary>测试夹具 <c>PX</c>：两个分离的自绘外环、极细线条与超出允许域的填充，关闭握柄。
    /// 只用于测试，不是可导出手工印章的预设，也不能成为生产交付。</summary>
    public static Dictionary<string, TemplateParameterValue> CreateFixtureX()
    {
        // The fixture starts from declared defaults like every preset, but it bypasses the
        // PresetIds check by writing PX directly.
        var v = CreateBase();
        v["preset"] = new TemplateTextValue(FixturePresetId);
        // With hl.on false, MembersOf and IsJoined give a single body member for this form.
        Set(v,
            ("pol", PEnum("pos")), ("o.src", PEnum("draw")),
            ("o.L", PNum(40d)),
            ("i.on", PBool(true)), ("i.src", PEnum("draw")),
            ("b.on", PBool(false)),
            ("hl.on", PBool(false)));
        // Two rectangles, one from x −20 to 0 and one from x 4 to 20, both spanning y −12 to 12,
        // leave a 4 mm gap. The drawing therefore carries two separate outer rings, r1 and r2.
        v["o.draw"] = new TemplateTextValue(CookieCutterDrawing.Create(
            [[new(-20, -12), new(0, -12), new(0, 12), new(-20, 12)], [new(4, -12), new(20, -12), new(20, 12), new(4, 12)]],
            ["r1", "r2"],
            "mm", "fixture").Json);
        // The thin line runs 10 mm along x with width FlangeStepMax, which is 0.2 mm, a third of
        // MinInkWidth. The nonzero fill rectangle spans x −30 to 30, past the rings' x extent of
        // −20 to 20.
        v["i.items"] = new TemplateTextValue(CookieCutterParameterResolver.FormatItems(
        [
            CookieCutterItem.Line("svg:fx/thin", "svg:fx", [new(-5, 0), new(5, 0)], false, FlangeStepMax, null).WithNumber("ws", FlangeStepMax).WithText("wHow", "src"),
            CookieCutterItem.Fill("draw/big", "draw", [[new(-30, -2), new(30, -2), new(30, 2), new(-30, 2)]], "nonzero"),
        ]));
        return v;
    }

    /// <summary>
    /// Holds five fill items, g01 to g05, in the lib:paw@1 namespace, each with one ring and the
    /// nonzero rule. The literal line breaks between values are JSON whitespace.
    /// </summary>
    private const string P01PawItemsJson = "[{\"id\":\"lib:paw@1/g01\",\"ns\":\"lib:paw@1\",\"k\":\"fill\",\"rings\":[[[-11.917,7.5972],[-12.282,7.5745],[-12.6367,7.5077],[-12.9791,7.3993],[-13.3074,7.2512],[-13.6198,7.0658],[-13.9146,\n6.8454],[-14.1899,6.592],[-14.4439,6.308],[-14.6748,5.9956],[-14.8808,5.6569],[-15.06,5.2942],[-15.2107,4.9098],[-15.3311,4.5058],[-15.4193,4.0845],[-15.4736,3.6481],[-15.492,\n3.1988],[-15.4736,2.7495],[-15.4193,2.313],[-15.3311,1.8917],[-15.2107,1.4877],[-15.06,1.1033],[-14.8808,0.7406],[-14.6748,0.402],[-14.4439,0.0895],[-14.1899,-0.1945],[-13.9146,\n-0.4478],[-13.6198,-0.6683],[-13.3074,-0.8537],[-12.9791,-1.0017],[-12.6367,-1.1102],[-12.282,-1.1769],[-11.917,-1.1997],[-11.5519,-1.1769],[-11.1972,-1.1102],[-10.8549,-1.0017],\n[-10.5265,-0.8537],[-10.2141,-0.6683],[-9.9193,-0.4478],[-9.644,-0.1945],[-9.39,0.0895],[-9.1591,0.402],[-8.9532,0.7406],[-8.7739,1.1033],[-8.6232,1.4877],[-8.5028,1.8917],\n[-8.4146,2.313],[-8.3604,2.7495],[-8.3419,3.1988],[-8.3604,3.6481],[-8.4146,4.0845],[-8.5028,4.5058],[-8.6232,4.9098],[-8.7739,5.2942],[-8.9532,5.6569],[-9.1591,5.9956],[-9.39,\n6.308],[-9.644,6.592],[-9.9193,6.8454],[-10.2141,7.0658],[-10.5265,7.2512],[-10.8549,7.3993],[-11.1972,7.5077],[-11.5519,7.5745]]],\"rule\":\"nonzero\"},{\"id\":\"lib:paw@1/g02\",\n\"ns\":\"lib:paw@1\",\"k\":\"fill\",\"rings\":[[[-4.7668,13.989],[-5.1319,13.9663],[-5.4865,13.8996],[-5.8289,13.7911],[-6.1572,13.643],[-6.4697,13.4577],[-6.7644,13.2372],[-7.0397,\n12.9838],[-7.2937,12.6998],[-7.5246,12.3874],[-7.7306,12.0487],[-7.9098,11.6861],[-8.0605,11.3016],[-8.1809,10.8976],[-8.2691,10.4763],[-8.3234,10.0399],[-8.3419,9.5906],\n[-8.3234,9.1413],[-8.2691,8.7049],[-8.1809,8.2835],[-8.0605,7.8796],[-7.9098,7.4951],[-7.7306,7.1325],[-7.5246,6.7938],[-7.2937,6.4813],[-7.0397,6.1973],[-6.7644,5.944],[-6.4697,\n5.7235],[-6.1572,5.5381],[-5.8289,5.3901],[-5.4865,5.2816],[-5.1319,5.2149],[-4.7668,5.1922],[-4.4017,5.2149],[-4.0471,5.2816],[-3.7047,5.3901],[-3.3764,5.5381],[-3.0639,\n5.7235],[-2.7691,5.944],[-2.4938,6.1973],[-2.2398,6.4813],[-2.009,6.7938],[-1.803,7.1325],[-1.6237,7.4951],[-1.473,7.8796],[-1.3527,8.2835],[-1.2644,8.7049],[-1.2102,9.1413],\n[-1.1917,9.5906],[-1.2102,10.0399],[-1.2644,10.4763],[-1.3527,10.8976],[-1.473,11.3016],[-1.6237,11.6861],[-1.803,12.0487],[-2.009,12.3874],[-2.2398,12.6998],[-2.4938,12.9838],\n[-2.7691,13.2372],[-3.0639,13.4577],[-3.3764,13.643],[-3.7047,13.7911],[-4.0471,13.8996],[-4.4017,13.9663]]],\"rule\":\"nonzero\"},{\"id\":\"lib:paw@1/g03\",\"ns\":\"lib:paw@1\",\"k\":\"fill\",\n\"rings\":[[[4.6584,13.989],[4.2934,13.9663],[3.9387,13.8996],[3.5963,13.7911],[3.268,13.643],[2.9556,13.4577],[2.6608,13.2372],[2.3855,12.9838],[2.1315,12.6998],[1.9006,12.3874],\n[1.6947,12.0487],[1.5154,11.6861],[1.3647,11.3016],[1.2443,10.8976],[1.1561,10.4763],[1.1018,10.0399],[1.0834,9.5906],[1.1018,9.1413],[1.1561,8.7049],[1.2443,8.2835],[1.3647,\n7.8796],[1.5154,7.4951],[1.6947,7.1325],[1.9006,6.7938],[2.1315,6.4813],[2.3855,6.1973],[2.6608,5.944],[2.9556,5.7235],[3.268,5.5381],[3.5963,5.3901],[3.9387,5.2816],[4.2934,\n5.2149],[4.6584,5.1922],[5.0235,5.2149],[5.3782,5.2816],[5.7205,5.3901],[6.0489,5.5381],[6.3613,5.7235],[6.6561,5.944],[6.9314,6.1973],[7.1854,6.4813],[7.4163,6.7938],[7.6222,\n7.1325],[7.8015,7.4951],[7.9522,7.8796],[8.0726,8.2835],[8.1608,8.7049],[8.215,9.1413],[8.2335,9.5906],[8.215,10.0399],[8.1608,10.4763],[8.0726,10.8976],[7.9522,11.3016],\n[7.8015,11.6861],[7.6222,12.0487],[7.4163,12.3874],[7.1854,12.6998],[6.9314,12.9838],[6.6561,13.2372],[6.3613,13.4577],[6.0489,13.643],[5.7205,13.7911],[5.3782,13.8996],[5.0235,\n13.9663]]],\"rule\":\"nonzero\"},{\"id\":\"lib:paw@1/g04\",\"ns\":\"lib:paw@1\",\"k\":\"fill\",\"rings\":[[[11.917,7.5972],[11.5519,7.5745],[11.1972,7.5077],[10.8549,7.3993],[10.5265,7.2512],\n[10.2141,7.0658],[9.9193,6.8454],[9.644,6.592],[9.39,6.308],[9.1591,5.9956],[8.9532,5.6569],[8.7739,5.2942],[8.6232,4.9098],[8.5028,4.5058],[8.4146,4.0845],[8.3604,3.6481],\n[8.3419,3.1988],[8.3604,2.7495],[8.4146,2.313],[8.5028,1.8917],[8.6232,1.4877],[8.7739,1.1033],[8.9532,0.7406],[9.1591,0.402],[9.39,0.0895],[9.644,-0.1945],[9.9193,-0.4478],\n[10.2141,-0.6683],[10.5265,-0.8537],[10.8549,-1.0017],[11.1972,-1.1102],[11.5519,-1.1769],[11.917,-1.1997],[12.282,-1.1769],[12.6367,-1.1102],[12.9791,-1.0017],[13.3074,-0.8537],\n[13.6198,-0.6683],[13.9146,-0.4478],[14.1899,-0.1945],[14.4439,0.0895],[14.6748,0.402],[14.8808,0.7406],[15.06,1.1033],[15.2107,1.4877],[15.3311,1.8917],[15.4193,2.313],[15.4736,\n2.7495],[15.492,3.1988],[15.4736,3.6481],[15.4193,4.0845],[15.3311,4.5058],[15.2107,4.9098],[15.06,5.2942],[14.8808,5.6569],[14.6748,5.9956],[14.4439,6.308],[14.1899,6.592],\n[13.9146,6.8454],[13.6198,7.0658],[13.3074,7.2512],[12.9791,7.3993],[12.6367,7.5077],[12.282,7.5745]]],\"rule\":\"nonzero\"},{\"id\":\"lib:paw@1/g05\",\"ns\":\"lib:paw@1\",\"k\":\"fill\",\n\"rings\":[[[-0.195,2.0937],[-1.3222,2.0393],[-2.417,1.8794],[-3.4737,1.6194],[-4.4868,1.2646],[-5.4508,0.8203],[-6.3601,0.2919],[-7.2092,-0.3155],[-7.9925,-0.9965],[-8.7044,\n-1.7458],[-9.3395,-2.5581],[-9.892,-3.4282],[-10.3566,-4.3506],[-10.7276,-5.3201],[-10.9994,-6.3314],[-11.1666,-7.3792],[-11.2236,-8.4582],[-11.1686,-9.5138],[-11.0998,-10.0037],\n[-11.0032,-10.4678],[-10.8788,-10.9055],[-10.7266,-11.3162],[-10.5463,-11.6995],[-10.338,-12.0549],[-10.1014,-12.3819],[-9.8366,-12.6799],[-9.5434,-12.9485],[-9.2218,-13.187],\n[-8.8715,-13.3952],[-8.4927,-13.5723],[-8.085,-13.718],[-7.6485,-13.8316],[-7.2373,-13.8833],[-6.8234,-13.8729],[-6.406,-13.8087],[-5.9839,-13.6986],[-5.1215,-13.3735],[-4.2278,\n-12.9623],[-3.2946,-12.5297],[-2.3133,-12.1406],[-1.8021,-11.9825],[-1.2757,-11.8596],[-0.7331,-11.78],[-0.1733,-11.7516],[0.4155,-11.7833],[0.9735,-11.8722],[1.5037,-12.0088],\n[2.0093,-12.1839],[2.9593,-12.612],[3.8486,-13.0814],[4.7024,-13.5173],[5.1238,-13.6993],[5.5458,-13.8449],[5.9714,-13.9445],[6.4039,-13.989],[6.8463,-13.969],[7.3018,-13.875],\n[7.6879,-13.7442],[8.057,-13.58],[8.4082,-13.3838],[8.7403,-13.1566],[9.0523,-12.8997],[9.3429,-12.6143],[9.6112,-12.3016],[9.8559,-11.9629],[10.0759,-11.5992],[10.2703,-11.2119],\n[10.4378,-10.8021],[10.5773,-10.371],[10.6878,-9.9199],[10.768,-9.4499],[10.817,-8.9623],[10.8336,-8.4582],[10.7766,-7.3756],[10.6094,-6.3251],[10.3376,-5.312],[9.9666,-4.3414],\n[9.502,-3.4186],[8.9494,-2.5486],[8.3144,-1.7368],[7.6025,-0.9884],[6.8192,-0.3085],[5.9701,0.2976],[5.0608,0.8247],[4.0968,1.2677],[3.0837,1.6213],[2.0269,1.8803],[0.9322,\n2.0395]]],\"rule\":\"nonzero\"}]";

    /// <summary>
    /// One ring of [x, y] pairs in millimetres, read through CookieCutterJson.Parse and ReadPoints
    /// by P04OuterRing.
    /// </summary>
    private const string P04OuterRingJson = "[[-22,0],[-21.94,-5.354],[-21.76,-7.548],[-21.459,-9.195],[-21.035,-10.539],[-20.483,-11.67],[-19.8,-12.634],[-18.977,-13.454],[-18.003,-14.147],[-16.859,-14.723],[-15.515,\n-15.187],[-13.919,-15.545],[-11.963,-15.798],[-9.358,-15.95],[-3,-16],[3.358,-15.95],[5.963,-15.798],[7.919,-15.545],[9.515,-15.187],[10.859,-14.723],[12.003,-14.147],[12.977,\n-13.454],[13.8,-12.634],[14.483,-11.67],[15.035,-10.539],[15.223,-9.942],[15.501,-9.982],[16.499,-9.982],[17.488,-9.84],[18.446,-9.559],[19.355,-9.144],[20.195,-8.604],[20.95,\n-7.95],[21.604,-7.195],[22.144,-6.355],[22.559,-5.446],[22.84,-4.488],[22.982,-3.499],[22.982,-2.501],[22.84,-1.512],[22.559,-0.554],[22.144,0.355],[21.604,1.195],[20.95,\n1.95],[20.195,2.604],[19.355,3.144],[18.446,3.559],[17.488,3.84],[16.499,3.982],[15.955,3.982],[15.94,5.354],[15.76,7.548],[15.459,9.195],[15.035,10.539],[14.483,11.67],[13.8,\n12.634],[12.977,13.454],[12.003,14.147],[10.859,14.723],[9.515,15.187],[7.919,15.545],[5.963,15.798],[3.358,15.95],[-3,16],[-9.358,15.95],[-11.963,15.798],[-13.919,15.545],\n[-15.515,15.187],[-16.859,14.723],[-18.003,14.147],[-18.977,13.454],[-19.8,12.634],[-20.483,11.67],[-21.035,10.539],[-21.459,9.195],[-21.76,7.548],[-21.94,5.354]]";

    /// <summary>
    /// Holds two items: the open line draw/smile, with closed false and width null, and the fill
    /// draw/dot. P04ItemsByFormula rebuilds items with the same ids, kinds and rule.
    /// </summary>
    private const string P04ItemsJson = "[{\"id\":\"draw/smile\",\"ns\":\"draw\",\"k\":\"line\",\"pts\":[[-10.599,-3.8224],[-10.0766,-4.5607],[-9.4828,-5.2429],[-8.8235,-5.862],[-8.1054,-6.4118],[-7.3358,-6.8868],[-6.5224,-7.2821],\n[-5.6734,-7.5938],[-4.7974,-7.8187],[-3.9033,-7.9546],[-3,-8],[-2.0967,-7.9546],[-1.2026,-7.8187],[-0.3266,-7.5938],[0.5224,-7.2821],[1.3358,-6.8868],[2.1054,-6.4118],[2.8235,\n-5.862],[3.4828,-5.2429],[4.0766,-4.5607],[4.599,-3.8224]],\"closed\":false,\"w\":null},{\"id\":\"draw/dot\",\"ns\":\"draw\",\"k\":\"fill\",\"rings\":[[[16.791332508009955,-2.8235691474067908],\n[16.722492604317978,-2.477487580941968],[16.58745827582704,-2.151485873713204],[16.391418816052926,-1.8580920885054382],[16.141907911494563,-1.6085811839470736],[15.848514126286796,\n-1.412541724172961],[15.522512419058032,-1.277507395682024],[15.17643085259321,-1.2086674919900458],[14.823569147406792,-1.2086674919900455],[14.477487580941968,-1.277507395682024],\n[14.151485873713204,-1.412541724172961],[13.858092088505439,-1.6085811839470732],[13.608581183947074,-1.8580920885054382],[13.41254172417296,-2.151485873713204],[13.277507395682024,\n-2.4774875809419674],[13.208667491990045,-2.8235691474067903],[13.208667491990045,-3.1764308525932092],[13.277507395682024,-3.5225124190580317],[13.41254172417296,-3.848514126286796],\n[13.608581183947074,-4.141907911494561],[13.858092088505437,-4.391418816052926],[14.151485873713204,-4.587458275827039],[14.477487580941968,-4.722492604317976],[14.823569147406792,\n-4.791332508009955],[15.176430852593208,-4.791332508009955],[15.522512419058032,-4.722492604317976],[15.848514126286796,-4.587458275827039],[16.141907911494563,-4.391418816052926],\n[16.391418816052926,-4.141907911494563],[16.58745827582704,-3.8485141262867963],[16.722492604317978,-3.5225124190580326],[16.791332508009955,-3.176430852593209]]],\"rule\":\"nonzero\"}]";

    /// <summary>预设 P01 的爪印图案条目：四个小肉垫与一个大肉垫（填充）。</summary>
    public static IReadOnlyList<CookieCutterItem> P01PawItems()
        => CookieCutterParameterResolver.ParseItems(P01PawItemsJson)
           ?? throw new InvalidOperationException("P01 预设图案数据无法读取。");

    /// <summary>预设 P04 外环（单位 mm）：约 44×32 的圆角外形，右侧凸出一个圆头。</summary>
    public static IReadOnlyList<CookieCutterPoint> P04OuterRing()
        => CookieCutterJson.ReadPoints(CookieCutterJson.Parse(P04OuterRingJson) ?? throw new InvalidOperationException("P04 预设外环数据无法读取。"));

    /// <summary>预设 P04 图案条目：开放笑脸线与右侧圆点。</summary>
    public static IReadOnlyList<CookieCutterItem> P04Items()
        => CookieCutterParameterResolver.ParseItems(P04ItemsJson)
           ?? throw new InvalidOperationException("P04 预设图案数据无法读取。");

    /// <summary>按公式重建 P04 图案条目（坐标保留 4 位小数）。</summary>
    public static IReadOnlyList<CookieCutterItem> P04ItemsByFormula()
    {
        // 笑脸：绕 (−3,1)、半径 9 的开放圆弧
        var ring = new List<CookieCutterPoint>();
        // Twenty steps with the loop bound i <= steps give 21 points, so both ends of the arc are
        // included.
        const int steps = 20;
        for (var i = 0; i <= steps; i++)
        {
            // The angle runs from 1.18π to 1.82π (212.4° to 327.6°) in steps of 0.032π. Example: i
            // = 0 gives cos ≈ −0.844 and sin ≈ −0.536, so x ≈ −3 + 9·(−0.844) ≈ −10.599 and y ≈
            // −3.822. At i = 10 the angle is 1.5π, which gives the lowest point (−3, −8).
            var a = Math.PI * (1.18d + 0.64d * i / steps);
            // Each coordinate is rounded to four decimals by Fixed4. The y term adds 1 after
            // scaling, which puts the arc centre at (−3, 1).
            ring.Add(new CookieCutterPoint(Fixed4(-3 + 9 * Math.Cos(a)), Fixed4(9 * Math.Sin(a) + 1)));
        }
        // The smile is an open line with no width set. The dot ring comes from
        // CookieCutterTemplateDefinition.CircleRing, with chord tolerance ArcTolerance (0.01 mm).
        return
        [
            CookieCutterItem.Line("draw/smile", "draw", ring, false, null, null),
            // 圆点：中心 (15,−3)，半径 1.8
            CookieCutterItem.Fill("draw/dot", "draw", [CookieCutterTemplateDefinition.CircleRing(15, -3, 1.8, ArcTolerance)], "nonzero"),
        ];
    }

    /// <summary>批量写入预设覆盖。</summary>
    private static void Set(Dictionary<string, TemplateParameterValue> v, params (string Key, TemplateParameterValue Value)[] changes)
    {
        // Pairs are applied in order over the base values, so a later pair with the same key
        // overwrites an earlier one.
        foreach (var (key, value) in changes) v[key] = value;
    }

    /// <summary>
    /// Short wrappers for building override values, which keep the preset tables compact.
    /// </summary>
    private static TemplateNumberValue PNum(double v) => new(v);
    private static TemplateEnumValue PEnum(string v) => new(v);
    private static TemplateBooleanValue PBool(bool v) => new(v);
    private static TemplateTextValue PText(string v) => new(v);

    /// <summary>把任意数四舍五入到 4 位小数（预设坐标用；−0 归为 0）。</summary>
    private static double Fixed4(double v)
    {
        // Formatting with F4 in the invariant culture rounds to four decimals and is independent
        // of locale, and parsing turns the text back into a double. Example: 4.59899 becomes
        // 4.599.
        var rounded = double.Parse(v.ToString("F4", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        // −0.00001 formats as −0.0000 and parses to −0, which compares equal to 0, so plain 0 is
        // returned and no negative zero ends up in preset coordinates.
        return rounded != 0d ? rounded : 0d;
    }

    /// <summary>
    /// Built on the first read of RecordConditions and shared afterwards. Each row holds a key, a
    /// label, a group and four flags that, by the RecordConditions summary, mark which of the ck,
    /// pr, ik and us records freeze it. Keys starting with x. or geo. are not parameter ids, so
    /// EvidenceRole matches only the rows whose keys are ids, such as pol or pr.mat.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<HandStampRecordCondition>> LazyConditions = new(() =>
    [
        new("geo.body", "章体几何（制造签名）", "几何身份", true, true, true, true),
        new("geo.handle", "握柄几何（分件打印的制造签名）", "几何身份", true, true, true, true),
        new("pol", "阳文／阴文", "印面", true, false, true, false),
        new("x.face", "印面外形（来源身份、尺寸、圆角、旋转）与边距", "印面", true, false, true, false),
        new("x.art", "图文内容（图案条目身份与摘要、布局、笔画宽、两行文字原文与字体、字高、位置、字距）", "图文", true, false, true, false),
        new("x.border", "边框（b、c）", "图文", true, false, true, false),
        new("x.body", "章体结构（t、h、握柄）", "章体", true, false, true, false),
        new("x.joint", "打印结构与连接（分件／一体；分件时肩台、螺纹规格与径向间隙）", "章体", true, true, false, false),
        new("pp.use", "采用纸面", "参考", true, false, true, false),
        new("pp.src", "纸面来源", "参考", true, false, true, false),
        new("x.pp", "纸面位置、尺寸、高度与误差", "参考", true, false, true, false),
        new("ob.use", "采用测试障碍", "参考", true, false, false, false),
        new("ob.src", "测试障碍来源", "参考", true, false, false, false),
        new("x.ob", "测试障碍位置、尺寸与误差", "参考", true, false, false, false),
        new("x.mv", "过程（起点间隙、终点名义间隙、对位）", "过程", true, false, true, false),
        new("x.fx", "人工测试夹具", "测试条件", true, true, true, true),
        new("out.pose", "输出姿态", "打印条件", true, true, false, false),
        new("out.rot", "输出转角", "打印条件", true, true, false, false),
        new("pr.mat", "打印材料", "打印条件", false, true, false, false),
        new("pr.dev", "打印设备", "打印条件", false, true, false, false),
        new("pr.proc", "打印工艺（喷嘴、层高、打印方向、壁数、填充、支撑）", "打印条件", false, true, false, false),
        new("ik.paper", "纸张（种类、克重、表面）", "着墨条件", false, false, true, false),
        new("ik.ink", "印泥／墨（种类、颜色、上墨方式）", "着墨条件", false, false, true, false),
        new("ik.how", "按压方式（力度、时间、是否摇动）", "着墨条件", false, false, true, false),
        new("us.use", "用途与使用次数", "使用条件", false, false, false, true),
        new("us.mat", "打印材料与表面处理", "使用条件", false, false, false, true),
        new("us.clean", "清洁方式", "使用条件", false, false, false, true),
    ]);

    /// <summary>记录条件：键、标签、分组，以及软件检查／实际打印／实物着墨／持续使用四种记录是否冻结它。</summary>
    public static IReadOnlyList<HandStampRecordCondition> RecordConditions => LazyConditions.Value;

    /// <summary>某记录种类涉及的条件键（按定义顺序）。</summary>
    public static IReadOnlyList<string> RecordKeys(string kind)
    {
        // Filters by each row's In(kind) test and keeps definition order. The result is a new
        // list, so callers can hold it without affecting the shared table.
        return [.. RecordConditions.Where(c => c.In(kind)).Select(c => c.Key)];
    }

    /// <summary>不属于记录条件的内容（说明用）。</summary>
    public static IReadOnlyList<string> RecordNotIn { get; } =
        ["相机、视图（整体／工作面／背面握柄／正常使用／印迹预览）、参考显隐、过程进度、选择、尺寸层",
         "设备选择（输出时另判）",
         "休眠字段（关闭的图案层与文字行、非当前外形来源的路径、未采用参考的数值、来源未知的尺寸、无柄时的握柄尺寸）",
         "分件打印的休眠字段（一体打印或无柄时的肩台尺寸与螺纹径向间隙）"];

    /// <summary>旧格式记录可能缺失的条件键。</summary>
    public static IReadOnlyList<string> LegacyMissingKeys { get; } = ["x.pp"];

    /// <summary>
    /// The issue table is built by BuildIssues on first read and reused after that.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<HandStampIssueSpec>> LazyIssues = new(BuildIssues);

    /// <summary>问题表：码、原生码、级别、界面位置、相关字段、标签与归属。</summary>
    public static IReadOnlyList<HandStampIssueSpec> Issues => LazyIssues.Value;

    /// <summary>按声明码取问题身份。</summary>
    public static HandStampIssueSpec? Issue(string code) => Issues.FirstOrDefault(i => i.Code == code);

    /// <summary>问题在模具界面中的位置（标签页, 区段）；副行字段上的主行问题归到副行。</summary>
    public static (string Tab, string Group) IssuePlace(string code, string? field)
    {
        // A known code uses its own tab and group. range is handled like an unknown code and
        // placed by its field instead.
        if (Issue(code) is { Code: not "range" } issue)
        {
            // A text1 issue reported on a t2. field moves to the second-line group. For example,
            // glyphMissing on t2.s goes to (art, text2) instead of (art, text1).
            if (field is { } f && f.StartsWith("t2.", StringComparison.Ordinal) && issue.Group == "text1")
            {
                return ("art", "text2");
            }
            return (issue.Tab, issue.Group);
        }
        // The fallback uses the numeric field's place when there is one, with .set ids folded by
        // Field; for example, range on k.m gives (shape, margin). A null field or a non-numeric
        // field gives (mold, status).
        return field is not null && FieldPlace(field) is { } p ? p : ("mold", "status");
    }

    private static IReadOnlyList<HandStampIssueSpec> BuildIssues()
    {
        // Each row gives a code, a level (error, warn or info), a tab and group for placement, the
        // related field in Where (null when there is none), and Home, which is core, ui or
        // reserved. Issue returns the first row with a matching code.
        var rows = new (string Code, string Level, string Tab, string Group, string Where, string Home)[]
        {
            ("outerOverlap", "error", "shape", "shape", "o.src", "core"),
            ("outerNone", "error", "shape", "shape", "o.src", "core"),
            ("libMissing", "error", "shape", "shape", "o.src", "core"),
            ("srcMissing", "error", "shape", "shape", "o.src", "core"),
            ("svgAdopt", "warn", "shape", "shape", null, "ui"),
            ("outerSelfX", "error", "shape", "shape", "o.src", "core"),
            ("outerMulti", "error", "shape", "shape", "o.src", "core"),
            ("outerHoles", "error", "shape", "shape", "o.src", "core"),
            ("spike", "warn", "shape", "shape", "o.src", "core"),
            ("edgeBudget", "error", "shape", "shape", null, "core"),

            ("faceNone", "error", "shape", "margin", "k.m", "core"),
            ("faceSplit", "warn", "shape", "margin", "k.m", "core"),
            ("borderCollapse", "error", "art", "border", "b.w", "core"),
            ("areaNone", "error", "art", "border", "b.c", "core"),
            ("glyphMissing", "error", "art", "text1", "t1.s", "core"),
            ("txtLong", "error", "art", "text1", "t1.s", "core"),
            ("textEmpty", "info", "art", "text1", "t1.s", "core"),
            ("artOverlap", "info", "art", "src", "i.src", "core"),
            ("contentOut", "error", "art", "place", "i.dx", "core"),
            ("lineThin", "warn", "art", "stroke", "k.w", "core"),
            ("inkThin", "warn", "art", "stroke", "k.w", "core"),
            ("inkNeck", "warn", "art", "stroke", "k.w", "core"),
            ("inkIsland", "warn", "art", "stroke", "k.w", "core"),
            ("faceEmpty", "warn", "art", "src", "i.src", "core"),
            ("solidFace", "warn", "art", "text1", "t1.s", "core"),
            ("blankFace", "info", "art", "src", "blank", "core"),
            ("blankSolid", "info", "art", "src", "blank", "core"),

            ("contactMismatch", "error", "mold", "status", null, "core"),
            ("handleOff", "error", "mold", HandleRole, "hl.x", "core"),
            ("handleEdge", "error", "mold", HandleRole, "hl.x", "core"),
            ("flangeOff", "error", "mold", HandleRole, "hl.x", "core"),
            ("flangeEdge", "error", "mold", HandleRole, "hl.x", "core"),
            ("flangeTall", "error", "mold", HandleRole, "hl.ft", "core"),
            ("holeThin", "error", "mold", "base", "k.t", "core"),
            ("bearingNarrow", "error", "mold", HandleRole, "hl.fd", "core"),
            ("threadFit", "error", "mold", HandleRole, "hl.cr", "core"),
            ("pressThrough", "error", "mold", "proc", "mv.d1", "core"),
            ("noContact", "warn", "mold", "proc", "mv.d1", "core"),
            ("contactPoss", "warn", "mold", "paper", "pp.ez", "core"),
            ("contactUnconf", "warn", "mold", "paper", "pp.ez", "core"),
            ("contactNominal", "info", "mold", "paper", null, "core"),
            ("paperPartial", "warn", "mold", "paper", "pp.w", "core"),
            ("notOnPaper", "warn", "mold", "proc", "mv.x", "core"),
            ("edgeContact", "info", "mold", "paper", "pp.x", "core"),
            ("paperOff", "info", "mold", "paper", null, "core"),
            ("paperUnk", "warn", "mold", "paper", null, "core"),
            ("pathHit", "error", "mold", "obs", "ob.z", "core"),
            ("pathPoss", "warn", "mold", "obs", "ob.ex", "core"),
            ("pathPTouch", "info", "mold", "obs", null, "core"),
            ("refUnk", "warn", "mold", "obs", null, "core"),
            ("pathInput", "warn", "mold", "proc", "mv.d1", "core"),
            ("tiltUnsupported", "info", "mold", "proc", null, "reserved"),
            ("meshInvalid", "error", "mold", "status", null, "core"),
            ("island", "error", "mold", "status", null, "core"),
            ("def90", "info", "shape", "shape", null, "core"),
            ("geoRule", "error", "mold", "status", null, "core"),
            ("internal", "error", "mold", "status", null, "core"),
            ("realUnverified", "info", "mold", "rec", null, "core"),
            ("useUnverified", "info", "mold", "rec", null, "ui"),
            ("demoPos", "info", "mold", "paper", null, "ui"),
            ("range", "error", "shape", "shape", null, "core"),
        };
        var issues = new List<HandStampIssueSpec>();
        // The native code and the tag are both derived from the code. A new row therefore also
        // needs an IssueTag arm, or its tag comes out as an empty string.
        issues.AddRange(rows.Select(r => new HandStampIssueSpec(r.Code, NativeCode(r.Code, r.Level), r.Level, r.Tab, r.Group, r.Where, IssueTag(r.Code), r.Home)));
        // Returns a new list; the Lazy wrapper makes this run once.
        return issues;
    }

    /// <summary>原生问题码：<c>E/W/N-HST-</c>＋驼峰拆段。</summary>
    public static string NativeCode(string code, string level)
    {
        // A null code throws; the level is not checked, and any unknown level falls to the N
        // prefix.
        ArgumentNullException.ThrowIfNull(code);
        // error gives E, warn gives W, and any other level, including info, gives N. The prefix is
        // followed by -HST-.
        var sb = new StringBuilder(level switch { "error" => "E", "warn" => "W", _ => "N" }).Append("-HST-");
        for (var i = 0; i < code.Length; i++)
        {
            var c = code[i];
            // A hyphen goes before each uppercase letter after the first character. Lowercase
            // letters and digits are only upper-cased. Example: (outerSelfX, error) becomes
            // E-HST-OUTER-SELF-X, and (def90, info) becomes N-HST-DEF90.
            if (char.IsUpper(c) && i > 0) sb.Append('-');
            sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Codes without an arm map to the empty string rather than throwing.
    /// </summary>
    private static string IssueTag(string code) => code switch
    {
        "pressThrough" => "穿透纸面",
        "noContact" => "保持段未接触",
        "contactPoss" => "可能接触",
        "contactUnconf" => "接触未确认",
        "contactNominal" => "名义接触",
        "paperPartial" => "纸面部分覆盖",
        "notOnPaper" => "未对准纸面",
        "edgeContact" => "线／点接触",
        "paperOff" => "纸面未采用",
        "paperUnk" => "纸面未知",
        "pathHit" => "过程中干涉",
        "pathPoss" => "过程中可能干涉",
        "pathPTouch" => "过程中可能接触",
        "refUnk" => "参考尺寸未知",
        "pathInput" => "过程输入无效",
        "outerSelfX" => "外环自交",
        "outerMulti" => "多个外环",
        "outerHoles" => "外形含孔",
        "outerOverlap" => "外环重叠",
        "spike" => "可能的毛刺",
        "faceNone" => "印面域为空",
        "faceSplit" => "印面域断开",
        "borderCollapse" => "边框坍缩",
        "areaNone" => "允许域为空",
        "handleOff" => "握柄未连接",
        "handleEdge" => "握柄根部伸出",
        "flangeOff" => "肩台未连接",
        "flangeEdge" => "肩台伸出",
        "flangeTall" => "肩台过高",
        "holeThin" => "螺纹孔顶太薄",
        "bearingNarrow" => "肩台承压环太窄",
        "threadFit" => "螺纹配合余量不足",
        "glyphMissing" => "缺字",
        "txtLong" => "文字过长",
        "textEmpty" => "空行",
        "artOverlap" => "图文重叠",
        "contentOut" => "图文越界",
        "lineThin" => "细线",
        "inkThin" => "着墨过细",
        "inkNeck" => "着墨细部",
        "inkIsland" => "着墨小块",
        "faceEmpty" => "没有图文",
        "solidFace" => "实心色块",
        "blankFace" => "空白章坯",
        "blankSolid" => "实心章坯",
        "contactMismatch" => "最高面不一致",
        "meshInvalid" => "网格不合法",
        "island" => "实体不相连",
        "range" => "输入无效",
        "edgeBudget" => "边数超预算",
        "srcMissing" => "来源缺失",
        "svgAdopt" => "需要明确采用",
        "libMissing" => "外形缺失",
        "outerNone" => "没有外形",
        "def90" => "超默认推荐 90",
        "geoRule" => "生成规则未知",
        "internal" => "内部错误",
        "realUnverified" => "实物待验证",
        "tiltUnsupported" => "倾斜按压不在范围",
        "useUnverified" => "用途待验证",
        "demoPos" => "示例位置",
        _ => "",
    };

    /// <summary>阻断码：键、原生码与本地化键。</summary>
    public static IReadOnlyList<HandStampBlockSpec> BlockCodes { get; } =
    [
        new("edit2d", "B-HST-EDIT2D-PENDING", "block.edit2d"),
        new("import", "B-HST-IMPORT-PENDING", "block.import"),
        new("busy", "B-HST-BUSY", "block.busy"),
        new("draft", "B-HST-DRAFT", "block.draft"),
        new("stale", "B-HST-STALE", "block.stale"),
        new("member", "B-HST-MEMBER", "block.member"),
        new("identity", "B-HST-IDENTITY", "block.identity"),
        new("device", "B-HST-DEVICE", "block.device"),
        new("mesh", "B-HST-MESH", "block.mesh"),
        new("boolean", "B-HST-BOOLEAN", "block.boolean"),
    ];

    /// <summary>按键取阻断码。</summary>
    public static HandStampBlockSpec? Block(string key) => BlockCodes.FirstOrDefault(b => b.Key == key);

    /// <summary>螺纹试件：螺柱与带缺口标记的螺纹环，用于校准径向间隙。</summary>
    public static class ThreadCoupon
    {
        /// <summary>
        /// Names of the two coupon pieces and their print directions: the stud stands on its base,
        /// and the ring lies with its open side down.
        /// </summary>
        public const string StudPiece = "stud";
        public const string RingPiece = "ring";
        public const string StudDirection = "base-down";
        public const string RingDirection = "open-down";
        /// <summary>
        /// cr and notch are the dictionary keys FitValues adds when it is given a level.
        /// </summary>
        public const string LevelKey = "cr";
        public const string NotchKey = "notch";
        public const double BaseDiameter = 16d;
        public const double BaseHeight = 3d;
        public const double RingDiameter = 18d;
        public const double NotchWidth = 1.5;
        public const double NotchDepth = 1d;
        /// <summary>
        /// Notches are spaced NotchPitch degrees apart and centred on NotchCenter. With three
        /// notches, NotchAngle gives 15°, 45° and 75°; with one, it gives 45°.
        /// </summary>
        public const double NotchPitch = 30d;
        public const double NotchCenter = 45d;

        /// <summary>螺纹环高(mm)。</summary>
        public static double RingHeight => 5.5;

        /// <summary>螺柱试件总高(mm)。</summary>
        public static double StudHeight => 8d;

        /// <summary>螺纹规格指纹（SHA-256 十六进制小写）。</summary>
        public static string Fingerprint(int version, double pitch, double depth, double flank, double stud, double hole)
        {
            // The parts are joined with | after Thread.Family. Numbers use the invariant culture
            // and round-trip R formatting, so the text, and therefore the hash, does not vary with
            // locale, and any change in a value, even in its last digit, changes the result.
            var text = string.Join("|",
            [
                Thread.Family,
                version.ToString(CultureInfo.InvariantCulture),
                pitch.ToString("R", CultureInfo.InvariantCulture),
                depth.ToString("R", CultureInfo.InvariantCulture),
                flank.ToString("R", CultureInfo.InvariantCulture),
                stud.ToString("R", CultureInfo.InvariantCulture),
                hole.ToString("R", CultureInfo.InvariantCulture),
            ]);
            // SHA-256 is taken over the UTF-8 bytes of the joined text and returned as 64
            // lowercase hex characters.
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>间隙档位对应的缺口数（1 起）；不是登记档位返回 0。</summary>
        public static int NotchCount(double level)
        {
            // Scans Levels with a 1e-9 tolerance and returns the 1-based index, so 0.2, 0.3 and
            // 0.4 give 1, 2 and 3 notches, and any other value, such as 0.25, gives 0.
            for (var i = 0; i < Levels.Count; i++)
            {
                if (Math.Abs(Levels[i] - level) < 1e-9) return i + 1;
            }
            return 0;
        }

        /// <summary>第 <paramref name="index"/> 个缺口的角度（度，以 <see cref="NotchCenter"/> 为中心排列）。</summary>
        public static double NotchAngle(int index, int count) => NotchCenter + (index - (count - 1) / 2d) * NotchPitch;

        /// <summary>试件配合参数表；给出档位时附带间隙与缺口数。</summary>
        public static IReadOnlyDictionary<string, double> FitValues(double? level = null)
        {
            // Holds the thread values under short keys. The version is stored as a double (1.0),
            // because the dictionary holds doubles only.
            var values = new Dictionary<string, double>(StringComparer.Ordinal)
            {
                ["ver"] = Thread.Version,
                ["p"] = Thread.Pitch,
                ["h"] = Thread.Depth,
                ["cf"] = Thread.FlankClearance,
                ["ls"] = Thread.StudLength,
                ["hd"] = Thread.HoleDepth,
            };
            // With a level, cr holds the level itself and notch holds its count as a double.
            // Example: FitValues(0.3) adds cr 0.3 and notch 2. An unregistered level still gets
            // cr, but with notch 0.
            if (level is { } value)
            {
                values[LevelKey] = value;
                values[NotchKey] = NotchCount(value);
            }
            return values;
        }

        /// <summary>可选的径向间隙档位(mm)。</summary>
        public static IReadOnlyList<double> Levels { get; } = [0.2, 0.3, 0.4];

        /// <summary>当前螺纹规格的配合指纹。</summary>
        public static string FitFingerprint { get; } = Fingerprint(Thread.Version, Thread.Pitch, Thread.Depth, Thread.FlankClearance, Thread.StudLength, Thread.HoleDepth);
    }

    /// <summary>握柄与印面块之间的螺纹规格。</summary>
    public static class Thread
    {
        /// <summary>
        /// The family name appears in Label, in Token, and as the first part of the fingerprint
        /// text.
        /// </summary>
        public const string Family = "PP-F30-T1";
        public const int Version = 1;
        public const double Flank = 45d;
        /// <summary>
        /// Together with Pitch, this forms the display label PP-F30-T1 ⌀10×2.
        /// </summary>
        public const double MajorDiameter = 10d;
        public const double Pitch = 2d;
        public const double Depth = 0.6;
        /// <summary>
        /// Default flank clearance used by InternalBase when none is given and fed into Segments.
        /// The fingerprint also includes it.
        /// </summary>
        public const double FlankClearance = 0.2;
        public const double StudLength = 5d;
        /// <summary>
        /// Engagement takes min(5, 5.5) − 0.5, giving 4.5 mm with these values.
        /// </summary>
        public const double HoleDepth = 5.5;
        public const double HoleChamfer = 0.5;
        public const double ChamferStepMax = 0.2;
        public const double MinHoleCeiling = 1.2;
        public const double MinBearingRing = 1d;
        public const double RootEmbed = 0.3;
        public const double ShoulderEmbed = 0.1;
        public const double StudTipRelief = 0.05;
        public const double ChamferRelief = 0.05;
        public const double HoleBottomGap = 0.3;
        public const double TurnGap = 0.1;
        public const double LeadTurns = 0.5;
        public const double TaperMinimum = 0.05;
        public const double MarginMinimum = 0.05;
        /// <summary>
        /// Lower and upper bounds for the per-turn segment count returned by Segments.
        /// </summary>
        public const int SegmentsPerTurn = 72;
        public const int SegmentsMax = 720;
        public const double NominalTurns = 2d;
        /// <summary>
        /// These equal the k.t values in the presets: 7 for the handled presets P01, P02 and P04,
        /// and the declared 3 for P03, which has no handle.
        /// </summary>
        public const double SplitThickness = 7d;
        public const double WholeThickness = 3d;

        /// <summary>牙顶平台宽(mm)。</summary>
        public static double Flat => 0.4;

        /// <summary>外螺纹牙型基宽(mm)。</summary>
        public static double ExternalBase => Flat / 2d + 0.6;

        /// <summary>螺柱芯半径(mm)。</summary>
        public static double StudCoreRadius => 4.4;

        /// <summary>螺纹孔半径（含径向间隙）。</summary>
        public static double HoleRadius(double radialClearance) => 5d + radialClearance;

        /// <summary>内螺纹牙型基宽（未给牙侧间隙时取 <see cref="FlankClearance"/>）。</summary>
        public static double InternalBase(double radialClearance, double? flankClearance = null)
            => ExternalBase + radialClearance - (flankClearance ?? FlankClearance);

        /// <summary>孔口倒角直径。</summary>
        public static double ChamferDiameter(double radialClearance) => 2d * (HoleRadius(radialClearance) + 0.5);

        /// <summary>肩台承压所需的最小直径。</summary>
        public static double BearingMinimum(double radialClearance) => ChamferDiameter(radialClearance) + 2d;

        /// <summary>有效啮合长度(mm)。</summary>
        public static double Engagement => Math.Min(5d, HoleDepth) - 0.5;

        /// <summary>分件印面块的最小厚度(mm)。</summary>
        public static double MinThickness => 6.7;

        /// <summary>每圈分段数：弦偏差不超过间隙的四分之一，限于 [<see cref="SegmentsPerTurn"/>, <see cref="SegmentsMax"/>]。</summary>
        public static int Segments(double holeRadius, double radialClearance, double flankClearance)
        {
            // The target sag is a quarter of the smaller clearance, with a floor of 0.0001 mm. For
            // example, radial 0.3 and flank 0.2 give 0.05 mm. For example, with HoleRadius(0.3) =
            // 5.3, ChamferDiameter is 11.6 and BearingMinimum is 13.6.
            var sag = Math.Max(0.0001, Math.Min(radialClearance, flankClearance) / 4d);
            // Inverts Sag: a regular n-gon of radius r deviates by r(1 − cos(π/n)), so cos(π/n) =
            // 1 − sag/r. The Max calls keep the divisor away from zero and the cosine at or above
            // −1, so Acos stays defined.
            var cos = Math.Max(-1d, 1d - sag / Math.Max(1e-9, holeRadius));
            // n is π divided by the arccosine, rounded up. The −1e-9 stops an exact integer from
            // being pushed up by rounding noise. For r = 5.3 and sag 0.05, the arccosine is about
            // 0.137, so n is about 22.9 and rounds up to 23.
            var count = (int)Math.Ceiling(Math.PI / Math.Acos(cos) - 1e-9);
            // The count is clamped to [72, 720], so the example's 23 becomes 72. At radius 5.3 the
            // count exceeds 72 only when the smaller clearance drops below about 0.02 mm, since
            // Sag(5.3, 72) is about 0.005 mm.
            return Math.Max(SegmentsPerTurn, Math.Min(SegmentsMax, count));
        }

        /// <summary>正多边形逼近圆的弦偏差。</summary>
        public static double Sag(double radius, int segments) => radius * (1d - Math.Cos(Math.PI / segments));

        /// <summary>显示标签（如 <c>PP-F30-T1 ⌀10×2</c>）。</summary>
        public static string Label => Family + " ⌀" + MajorDiameter.ToString(CultureInfo.InvariantCulture) + "×" + Pitch.ToString(CultureInfo.InvariantCulture);

        /// <summary>规格令牌（如 <c>PP-F30-T1 v1</c>）。</summary>
        public static string Token => Family + " v" + Version.ToString(CultureInfo.InvariantCulture);
    }
}
