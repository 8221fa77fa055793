/*
 * Defines the pendant template's whole parameter set and the static lookups over it. The private
 * Fields table is the single source for the numeric keys: NumberKeys, OptionalKeys and
 * IntegerKeys, and their ordinal hash sets, are derived from it. The same table feeds the Field*
 * helpers. Parameters() yields descriptors in a fixed order for choices, flags, eight bridge
 * slots, numeric fields with their ".set" flags, and the evidence record fields, and Definition
 * materializes them once during static initialization. CreatePreset copies Definition's defaults
 * and overlays one preset, and EvidenceRole sorts any key into condition, record, excluded or
 * geometry by consulting RecordConditions and the record key lists. Static initializers in this
 * file run in textual order, so every list that Parameters() reads must stay declared above
 * Definition.
 */
using System.Globalization;
using System.Text;
#pragma warning disable CA1861 // 预设参数表是不可变的常量表，无逐元素拷贝
namespace TorviNia.Core.Templates;

/// <summary>
/// 节日与个性挂件一体化族的集中定义。所有字段范围、默认值、单位、
/// 依赖性标签与结构槽位都在此维护一份。
///
/// 两种材料结构（实心底片 <c>S</c> / 镂空连片 <c>O</c>）× 四个主题、三个预设
/// （F26-A 生日实心圆牌、F26-B 节日镂空圆挂件、F26-C 个性姓名条牌）；图案与
/// 真实字形文字统一为资产角色（图案方式 / 文字方式：凹刻 / 凸起 / 贯穿 / 实体）——
/// 区别仅是内置 / 本地 SVG 图案资产与真实字形矢量文字；任一图案或文字可独立关闭。
/// </summary>
public static partial class HolidayPendantTemplateDefinition
{
    /// <summary>布局策略版本（预设→结构→语义图层→最终 CadSolid 的转换规则）。</summary>
    public const int LayoutPolicyVersion = 1;

    /// <summary>归一化几何结构版本（细节规范 §8.1）。</summary>
    public const int GeometryVersion = 1;

    /// <summary>检查证据格式版本。</summary>
    public const int EvidenceFormat = 1;

    /// <summary>检查规则注册版本。</summary>
    public const int CheckRuleVersion = 1;

    /// <summary>官方模板 ID（与代码注册表同名，便于审计与配置互引）。</summary>
    public const string TemplateId = "decor.holiday-pendant";

    /// <summary>内置生成器 ID（走 GeneratorId 下发通道，不做代码加载）。</summary>
    public const string GeneratorId = "builtin.holiday-pendant";

    /// <summary>主体·挂件本体基础槽（一个打印本体是唯一语义图层）。</summary>
    public const string BodyRole = "body";

    /// <summary>有效标记主键后缀 <c>.set</c>（规范 §3.4）。</summary>
    public const string SetSuffix = ".set";

    /// <summary>安装孔固定语义标识；H1 任何情况下都可绑定。</summary>
    public const string BodyHoleId = "body:H1";

    /// <summary>默认包络预算上限（毫米）。</summary>
    public const double DefaultEnvelopeMaximum = 90.0;

    /// <summary>几何应用的数值容差（细节规范 §9）。</summary>
    public const double NumericEpsilon = 1e-7;

    /// <summary>判定点 / 线段在边界上的容差（规范 §9.2）。</summary>
    public const double OnEpsilon = 1e-9;

    /// <summary>面积下限容差（规范 §9.2）。</summary>
    public const double AreaEpsilon = 1e-6;

    /// <summary>声明规定的 10 µm 附近区间裁决容差。</summary>
    public const double NearTolerance = 0.01;

    /// <summary>加法融合边缘最小厚度。</summary>
    public const double EdgeMinimum = 1.2;

    /// <summary>三重点挤出颈最小持续厚度。</summary>
    public const double NeckMinimum = 1.2;

    /// <summary>凹刻 / 凸起图案剩余底层最小厚度（四周均成立）。</summary>
    public const double FloorMinimum = 1.2;

    /// <summary>除安装孔外任何方向的通孔净宽下限。</summary>
    public const double ClearHole = 0.2;

    /// <summary>开放端必须深入外层区域至少该厚度（方向性证明）。</summary>
    public const double ExitMargin = 2.0;

    /// <summary>建议连接桥宽（合法范围 0.2..50）。</summary>
    public const double SuggestBridgeWidth = 1.6;

    /// <summary>定向网格弦公差：参数化几何内部弦长上限 10 µm（规范 §7.6）。
    /// 这是检查网格生成器的固定规则，不在状态门检查中暴露为可调参数。</summary>
    public const double CurveTolerance = 0.01;

    /// <summary>可见内容最大字符数。</summary>
    public const int TextMaximum = 24;

    /// <summary>本地 SVG 字节上限。</summary>
    public const int SvgMaximum = 2_000_000;

    /// <summary>圆弧段数（正圆闭合弦公差据此保持近似恒定）。</summary>
    public const int CircleSegments = 96;

    /// <summary>圆角 90° 每四分之一延伸段数。</summary>
    public const int CornerSegmentsPer90 = 12;

    /// <summary>连接桥槽位数量（稳定顺序，规范 §3.5）。</summary>
    public const int BridgeSlots = 8;

    /// <summary>图案资产角色。</summary>
    public const string MainSlot = "main";

    /// <summary>真实字形文字参考资产角色（CJK）。</summary>
    public const string CjkReferenceSlot = "ref.cjk";

    /// <summary>真实字形文字参考资产角色（拉丁）。</summary>
    public const string LatinReferenceSlot = "ref.lat";

    // —— 检查证据记录（规范 §8.4）：长度与序列数量均为有确切上界的有界载荷。 ——
    /// <summary>记录文字字段的逐项长度上限。</summary>
    public const int EvidenceTextMaximum = 500;

    /// <summary>整体快照（格式 1 的累计 JSON 等）长度上限。</summary>
    public const int EvidenceSnapshotMaximum = 8000;

    /// <summary>链接信息记录长度上限。</summary>
    public const int EvidenceLinkMaximum = 1600;

    /// <summary>安装孔身份（绑定键）长度上限。</summary>
    public const int HoleKeyMaximum = 200;

    /// <summary>可信资源键 / 别名长度上限。</summary>
    public const int ResourceKeyMaximum = 600;

    /// <summary>生成身份迁移记录序列上限。</summary>
    public const int IdentityLogMaximum = 8;

    /// <summary>基础数字字段：(键, 标签, 单位, 默认, 最小, 最大, 选填时有效标记的默认值, (是否整数, 步进, 示意图类别, 示意图高亮, 适用结构))。</summary>
    private static readonly (
        string Key, string Label, string Unit, double Default, double Minimum, double Maximum, bool? Snapshot,
        (bool Shape, double Step, string Place, string Dep, string Styles) Field)[] Fields =
    [
        ("b.L", "主体长边／直径", "mm", 60, 10, 400, default, (false, 1, "shape", "body", "S O")),
        ("b.W", "主体短边", "mm", 28, 4, 400, default, (false, 1, "shape", "body", "S O")),
        ("b.R", "圆角半径", "mm", 4, 0, 200, default, (false, 0.5, "shape", "body", "S O")),
        ("b.t", "底片厚度", "mm", 2.4, 0.6, 20, default, (false, 0.1, "shape", "body", "S O")),
        ("o.w", "外环宽", "mm", 7, 1, 100, default, (false, 1, "shape", "open", "O")),
        ("pt.s", "图案尺寸", "mm", 30, 1, 400, default, (false, 1, "shape", "pattern", "S O")),
        ("pt.x", "图案中心 x", "mm", 0, -400, 400, default, (false, 1, "shape", "pattern", "S O")),
        ("pt.y", "图案中心 y", "mm", 0, -400, 400, default, (false, 1, "shape", "pattern", "S O")),
        ("pt.rot", "图案旋转", "°", 0, -180, 180, default, (false, 1, "shape", "pattern", "S O")),
        ("sn.n", "辐条数", "条", 6, 3, 12, default, (true, 1, "shape", "snow", "O")),
        ("sn.rc", "中心圆半径", "mm", 6, 0.5, 100, default, (false, 1, "shape", "snow", "O")),
        ("sn.w", "辐条宽", "mm", 3.2, 0.2, 50, default, (false, 0.1, "shape", "snow", "O")),
        ("sn.ov0", "辐条伸入中心圆", "mm", 1, 0, 20, default, (false, 0.1, "shape", "snow", "O")),
        ("sn.ov1", "辐条伸入外环", "mm", 1.5, 0, 20, default, (false, 0.1, "shape", "snow", "O")),
        ("sn.a0", "辐条起始角", "°", 0, -180, 180, default, (false, 1, "shape", "snow", "O")),
        ("tx.h", "物理字高", "mm", 8, 2, 200, default, (false, 1, "shape", "text", "S O")),
        ("tx.sp", "字距", "mm", 0.5, -20, 50, default, (false, 0.1, "shape", "text", "S O")),
        ("tx.x", "文字中心 x", "mm", 0, -400, 400, default, (false, 1, "shape", "text", "S O")),
        ("tx.y", "文字中心 y", "mm", -2, -400, 400, default, (false, 1, "shape", "text", "S O")),
        ("tx.rot", "文字旋转", "°", 0, -180, 180, default, (false, 1, "shape", "text", "S O")),
        ("tx.bw", "排版框宽", "mm", 52, 2, 400, default, (false, 1, "shape", "text", "S O")),
        ("c.dp", "凹刻深度", "mm", 0.6, 0.05, 20, default, (false, 0.1, "shape", "depth", "S O")),
        ("c.hh", "凸起高度", "mm", 0.6, 0.05, 20, default, (false, 0.1, "shape", "depth", "S O")),
        ("h.d", "安装孔径", "mm", 4, 0.5, 50, default, (false, 0.1, "hang", "hole", "S O")),
        ("h.e", "孔心到主体上缘", "mm", 6, 0, 400, default, (false, 1, "hang", "hole", "S O")),
        ("h.dx", "孔心横向偏移", "mm", 0, -400, 400, default, (false, 1, "hang", "hole", "S O")),
        ("r.d", "绳直径", "mm", 1.5, 0.1, 20, true, (false, 0.1, "hang", "rope", "S O")),
        ("r.eD", "绳直径测量误差", "mm", 0, 0, 5, default, (false, 0.01, "hang", "rope", "S O")),
        ("r.cD", "端头直径", "mm", 4, 0.1, 40, true, (false, 0.01, "hang", "rope", "S O")),
        ("r.cL", "端头长度", "mm", 6, 0.1, 100, true, (false, 0.1, "hang", "rope", "S O")),
        ("r.eC", "端头直径测量误差", "mm", 0, 0, 5, default, (false, 0.01, "hang", "rope", "S O")),
        ("r.eL", "端头长度测量误差", "mm", 0, 0, 20, default, (false, 0.05, "hang", "rope", "S O")),
        ("r.ox", "轴线偏移 x", "mm", 0, -50, 50, default, (false, 0.05, "hang", "rope", "S O")),
        ("r.oy", "轴线偏移 y", "mm", 0, -50, 50, default, (false, 0.05, "hang", "rope", "S O")),
        ("out.rot", "输出转角", "°", 0, -180, 180, default, (false, 1, "check", "out", "S O"))];

    /// <summary>连接桥字段：(字段名, 中文标签, 单位, 最小, 最大, 步进)。槽位 k = <see cref="BridgeSlot"/>。</summary>
    public static IReadOnlyList<(string Field, string Label, string Unit, double Minimum, double Maximum, double Step)> BridgeFields { get; } =
    [
        ("x0", "起点 x", "mm", -400, 400, 1),
        ("y0", "起点 y", "mm", -400, 400, 1),
        ("x1", "终点 x", "mm", -400, 400, 1),
        ("y1", "终点 y", "mm", -400, 400, 1),
        ("w", "桥宽", "mm", ClearHole, 50, 0.1)];

    /// <summary>基础数值键。</summary>
    public static IReadOnlyList<string> NumberKeys { get; } = [.. Fields.Select(f => f.Key)];

    /// <summary>
    /// Ordinal set behind IsNumber. It is built from NumberKeys, so it must stay below that
    /// property to see a filled list.
    /// </summary>
    private static readonly HashSet<string> NumberSet = new(NumberKeys, StringComparer.Ordinal);

    /// <summary>选填数值键（需要有效标记）。</summary>
    public static IReadOnlyList<string> OptionalKeys { get; } = [.. Fields.Where(f => f.Snapshot is true).Select(f => f.Key)];

    /// <summary>
    /// Holds only rows whose Snapshot is exactly true: currently r.d, r.cD and r.cL. Rows with the
    /// default null Snapshot are excluded by the "is true" test in OptionalKeys.
    /// </summary>
    private static readonly HashSet<string> OptionalSet = new(OptionalKeys, StringComparer.Ordinal);

    /// <summary>整数数值键（恒存整数；异常小数拒绝而非四舍五入）。</summary>
    public static IReadOnlyList<string> IntegerKeys { get; } = [.. Fields.Where(f => f.Field.Shape is true).Select(f => f.Key)];

    /// <summary>
    /// Holds rows whose inner Shape element is true, which in the current table is only sn.n.
    /// </summary>
    private static readonly HashSet<string> IntegerSet = new(IntegerKeys, StringComparer.Ordinal);

    /// <summary>被引入的离散参数键。</summary>
    public static IReadOnlyList<string> ChoiceKeys { get; } =
        ["st", "theme", "b.sh", "b.lock", "pt.src", "pt.role", "pt.mir", "pt.lock", "pt.unit", "pt.res", "tx.on", "tx.s", "tx.f", "tx.role", "br.seq", "h.on", "r.use", "r.src", "r.cap", "r.mode", "r.hole", "out.pose"];

    /// <summary>材料结构参数值（实心底片 / 镂空连片）。</summary>
    public static IReadOnlyList<string> Structures { get; } = ["solid", "open"];

    /// <summary>材料结构编码：实心底片 / 镂空连片。</summary>
    public static IReadOnlyList<string> Styles { get; } = ["S", "O"];

    /// <summary>主题分类；只影响显示与互操作元数据，不决定固定几何 ID（规范 §6.3）。</summary>
    public static IReadOnlyList<string> Themes { get; } = ["birthday", "holiday", "family", "custom"];

    /// <summary>主体外形。</summary>
    public static IReadOnlyList<string> BodyShapes { get; } = ["circle", "capsule", "rrect"];

    /// <summary>图案来源。"none" = 关闭图案。</summary>
    public static IReadOnlyList<string> PatternSourceIds { get; } = ["none", "cake", "heart", "star", "snow6", "svg"];

    /// <summary>图案 / 文字方式，值按稳定顺序。</summary>
    public static IReadOnlyList<string> ContentRoles { get; } = ["engrave", "emboss", "cut", "solid"];

    /// <summary>SVG 尺寸方式。</summary>
    public static IReadOnlyList<string> SvgUnits { get; } = ["fit", "file"];

    /// <summary>可见文字字体。</summary>
    public static IReadOnlyList<string> Fonts { get; } = ["sans", "serif"];

    /// <summary>字体参数 → 系统字体查询键。</summary>
    public static string FontFamily(string font) => font == "serif" ? "Noto Serif CJK SC" : "Noto Sans Mono CJK SC";

    /// <summary>码点低于 U+2E80 归为拉丁参考，其余归为 CJK 参考。</summary>
    public static string ReferenceClass(Rune rune) => rune.Value < 0x2E80 ? "lat" : "cjk";

    /// <summary>参考类别 → 参考资产角色。</summary>
    public static string ReferenceSlot(string referenceClass) => referenceClass == "cjk" ? CjkReferenceSlot : LatinReferenceSlot;

    /// <summary>参考资产角色 → 规范的参考文本。</summary>
    public static string ReferenceText(string slot) => slot == CjkReferenceSlot ? "国" : "H";

    /// <summary>检查结果中的绳参考来源记录（含未记录）。</summary>
    public static IReadOnlyList<string> Sources { get; } = ["demo", "meas", "unk", "unrec"];

    /// <summary>用户可选来源（示意 / 实测 / 状态未知）。</summary>
    public static IReadOnlyList<string> SelectableSources { get; } = ["demo", "meas", "unk"];

    /// <summary>端头状态。</summary>
    public static IReadOnlyList<string> Caps { get; } = ["none", "known", "unk"];

    /// <summary>穿法名称。</summary>
    public static IReadOnlyList<string> RopeModes { get; } = ["single", "knot", "double", "ring"];

    /// <summary>输出姿态。</summary>
    public static IReadOnlyList<string> Poses { get; } = ["flat", "front"];

    /// <summary>记录状态。</summary>
    public static IReadOnlyList<string> EvidenceStates { get; } = ["none", "rec"];

    /// <summary>记录材料选项。</summary>
    public static IReadOnlyList<string> EvidenceMaterials { get; } = ["PLA", "PETG", "ASA", "TPU", "other"];

    /// <summary>
    /// Record kinds in a stable order. Parameters() gives each kind a ".st" choice, its prefixed
    /// text keys and the hidden-suffix fields. RecordName maps each kind to a label.
    /// </summary>
    public static IReadOnlyList<string> EvidenceKinds { get; } = ["ck", "pr", "as", "ev"];

    /// <summary>
    /// Subset of EvidenceKinds that gets a ".mat" material choice; "ck" is the only kind left out.
    /// </summary>
    public static IReadOnlyList<string> MaterialKinds { get; } = ["pr", "as", "ev"];

    /// <summary>
    /// Parameters() assigns these keys to a record by their "kind." prefix. Renaming a prefix
    /// therefore moves the key to another record, and RecordFieldLabel must match the new name.
    /// </summary>
    public static IReadOnlyList<string> RecordTextKeys { get; } = [
        "ck.note", "pr.dev", "pr.proc", "pr.obs", "as.dev", "as.proc", "as.rope", "as.cnt", "as.obs", "as.lim",
        "ev.dev", "ev.proc", "ev.place", "ev.test", "ev.when", "ev.obs", "ev.lim"];

    /// <summary>可见文字与曾用载荷的键：超长必须拒绝而不能截断回退（规范 §3.7 / §8.3）。</summary>
    public static IReadOnlyList<string> RecordContentKeys { get; } = [
        "ck.note", "pr.obs", "as.cnt", "as.obs", "as.lim", "ev.when", "ev.obs", "ev.lim"];

    /// <summary>每条记录的隐藏字段后缀。</summary>
    public static IReadOnlyList<string> RecordHiddenSuffixes { get; } = ["fmt", "cond", "sig", "lk", "prev"];

    /// <summary>指定槽（1..8）的连接桥参数键。</summary>
    public static string BridgeSlot(int k) => "br" + k.ToString(CultureInfo.InvariantCulture);

    /// <summary>是否为基础数值键。</summary>
    public static bool IsNumber(string key) => NumberSet.Contains(key);

    /// <summary>数值键是否为选填（需要 set 标记）。</summary>
    public static bool IsOptional(string key) => OptionalSet.Contains(key);

    /// <summary>数值键是否为整数键。</summary>
    public static bool IsInteger(string key) => IntegerSet.Contains(key);

    /// <summary>数值键的有效标记主键（规范 §3.4）。</summary>
    public static string SetId(string key) => key + SetSuffix;

    /// <summary>是否为任一有效标记主键。</summary>
    public static bool IsSetId(string id) => id.EndsWith(SetSuffix, StringComparison.Ordinal) && OptionalSet.Contains(id[..^SetSuffix.Length]);

    /// <summary>有效标记主键对应的选填数值键。</summary>
    public static string BaseOf(string id) => IsSetId(id) ? id[..^SetSuffix.Length] : id;

    /// <summary>解析连接桥字段键，返回槽号与字段名；非法返回 null。</summary>
    public static (int Slot, string Field)? BridgeFieldOf(string key)
    {
        // The shortest legal bridge key, such as "br1.w", has five characters. Anything shorter,
        // or without the "br" prefix, is rejected before parsing.
        if (!key.StartsWith("br", StringComparison.Ordinal) || key.Length < 5)
        {
            return null;
        }

        // IndexOf finds the first dot. Requiring index 3 or more guarantees at least one digit
        // after "br", so "br.seq" (dot at index 2) returns null and is not treated as a bridge
        // field.
        var dot = key.IndexOf('.');
        // NumberStyles.None rejects signs, spaces and separators, so "br+1.w" fails. The slot must
        // lie in 1..BridgeSlots. For "br12.x0" the digits "12" parse to 12, which exceeds 8, so
        // the result is null.
        if (dot < 3 || !int.TryParse(key.AsSpan(2, dot - 2), NumberStyles.None, CultureInfo.InvariantCulture, out var slot) || slot is < 1 or > BridgeSlots)
        {
            return null;
        }

        // Everything after the first dot is the field name. Keys such as "br1.on" or "br1.id" end
        // up here with a field name outside BridgeFields and yield null.
        var field = key[(dot + 1)..];
        // The match must be exact and ordinal; for example, "br3.w" yields (3, "w").
        return BridgeFields.Any(f => f.Field == field) ? (slot, field) : null;
    }

    /// <summary>连接桥字段在第 k 槽的完整键。</summary>
    public static string BridgeFieldKey(int slot, string field) => BridgeSlot(slot) + "." + field;

    /// <summary>结构编码（预设 / 快照列的稳定短码）。</summary>
    public static string StyleOf(string structure) => structure == "open" ? "O" : "S";

    /// <summary>结构编码 → 参数值。</summary>
    public static string StructureOf(string style) => style == "O" ? "open" : "solid";

    /// <summary>结构成份。一体化挂件只有一个打印本体，结构不再按语义图层枚举。</summary>
    public static IReadOnlyList<string> Members(string style) => [BodyRole];

    /// <summary>角色中文名（图层列表、预览正文）。</summary>
    public static string RoleName(string role, string style) => "挂件本体";

    /// <summary>结构标签（材料结构选项的中文名）。</summary>
    public static string StructureName(string structure) => structure == "open" ? "镂空连片" : "实心底片";

    /// <summary>样式标签。</summary>
    public static string StyleName(string style) => style == "O" ? "镂空挂件" : "实心挂件";

    /// <summary>主题标签。</summary>
    public static string ThemeName(string theme) => theme switch
    {
        "holiday" => "节日",
        "family" => "家庭装饰",
        "custom" => "个性姓名",
        _ => "生日",
    };

    /// <summary>主体外形标签。</summary>
    public static string BodyShapeName(string shape) => shape switch
    {
        "capsule" => "胶囊",
        "rrect" => "圆角矩形",
        _ => "圆形",
    };

    /// <summary>图案来源标签。</summary>
    public static string PatternName(string source) => source switch
    {
        "cake" => "生日蛋糕",
        "heart" => "爱心",
        "star" => "五角星",
        "snow6" => "冬季六辐／窗花",
        "svg" => "本地 SVG",
        _ => "无图案",
    };

    /// <summary>材料方式标签。</summary>
    public static string RoleWord(string role) => role switch
    {
        "emboss" => "凸起",
        "cut" => "贯穿",
        "solid" => "实体",
        _ => "凹刻",
    };

    /// <summary>字体标签。</summary>
    public static string FontName(string font) => font == "serif" ? "内置宋体" : "内置黑体";

    /// <summary>结构 × 内容方式可执行性：实体方式只用于镂空连片。</summary>
    public static bool RoleSupported(string structure, string role) => structure == "open" || role != "solid";

    /// <summary>样式对应的家族端用法字符串（结构参数值）。</summary>
    public static string StyleUsage(string style) => StructureOf(style);

    /// <summary>输出姿态别名 → 家族注册的稳定姿态键。</summary>
    public static string PoseKey(string pose) => pose == "front" ? "front-down" : "base-down";

    /// <summary>本模板会话注册的两个候选姿态（规范 §14.4）。</summary>
    public static IReadOnlyList<string> AllPoses { get; } = ["base-down", "front-down"];

    /// <summary>姿态别名 + 旋转角度 → 规范化刚体变换；非有限角度按 0 处理。</summary>
    public static TorviNia.Core.Models.CadRigidPose PoseFrame(string pose, double rotationDegrees)
    {
        // NaN and infinities collapse to 0 radians, which gives the unrotated frame. For example,
        // 90 becomes π/2, giving cos 0 and sin 1.
        var radians = double.IsFinite(rotationDegrees) ? rotationDegrees * Math.PI / 180d : 0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        // Both branches keep the last three vectors orthonormal and right-handed.
        // (cos,sin,0)×(-sin,cos,0) gives (0,0,1), and (cos,sin,0)×(sin,-cos,0) gives (0,0,-1).
        // With rotation 0, "front" yields (1,0,0), (0,-1,0), (0,0,-1), a half turn about the first
        // axis. Any value other than "front" takes the base-down branch.
        return pose == "front"
            ? new TorviNia.Core.Models.CadRigidPose(
                TorviNia.Core.Models.CadVector3.Zero,
                new TorviNia.Core.Models.CadVector3(cos, sin, 0),
                new TorviNia.Core.Models.CadVector3(sin, -cos, 0),
                new TorviNia.Core.Models.CadVector3(0, 0, -1))
            : new TorviNia.Core.Models.CadRigidPose(
                TorviNia.Core.Models.CadVector3.Zero,
                new TorviNia.Core.Models.CadVector3(cos, sin, 0),
                new TorviNia.Core.Models.CadVector3(-sin, cos, 0),
                new TorviNia.Core.Models.CadVector3(0, 0, 1));
    }

    /// <summary>官方预设 ID。</summary>
    public static IReadOnlyList<string> PresetIds { get; } = ["F26-A", "F26-B", "F26-C"];

    /// <summary>模板的官方名称别名（规范 §14.1）。</summary>
    public static IReadOnlyList<string> FamilyAliases { get; } = [
        "节日与个性挂件", "节日挂件", "个性挂件", "姓名挂件", "生日挂件", "镂空挂件", "圣诞挂件",
        "挂件", "ornament", "pendant", "name tag charm"];

    /// <summary>预设 → 中文名。</summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "F26-B" => "节日镂空圆挂件",
        "F26-C" => "个性姓名条牌",
        _ => "生日实心圆牌",
    };

    /// <summary>预设 → 样式编码。</summary>
    public static string PresetStyle(string presetId) => presetId == "F26-B" ? "O" : "S";

    /// <summary>预设 → 默认主题。</summary>
    public static string PresetTheme(string presetId) => presetId switch
    {
        "F26-B" => "holiday",
        "F26-C" => "custom",
        _ => "birthday",
    };

    /// <summary>预设 → 家族端用法字符串。</summary>
    public static string PresetUsage(string presetId) => StyleUsage(PresetStyle(presetId));

    /// <summary>预设 → 官方别名。</summary>
    public static IReadOnlyList<string> PresetAliases(string presetId) => presetId switch
    {
        "F26-B" => ["节日", "镂空", "窗花", "雪花", "冬季", "圣诞"],
        "F26-C" => ["姓名", "条牌", "名牌", "凸字"],
        _ => ["生日", "实心", "圆牌", "姓名"],
    };

    /// <summary>预算结构值（细节规范 §5.2）：三项均为默认包络上限。</summary>
    public static IReadOnlyList<double> StyleBudget(string style) =>
        [DefaultEnvelopeMaximum, DefaultEnvelopeMaximum, DefaultEnvelopeMaximum];

    /// <summary>
    /// Parameters() is enumerated once here into an array. CreatePreset and FieldLabel read
    /// Definition.Parameters, so descriptor defaults set in Parameters() become the base of every
    /// preset.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin",
        TemplateId,
        1,
        GeneratorId,
        1,
        1,
        "节日与个性挂件",
        "实心底片 / 镂空连片 × 生日、节日、家庭装饰、个性姓名同一参数体系；一个打印本体，图案与真实字形文字可凹刻、凸起、贯穿或作实体，连接桥跨过贯穿区；连通、孔边保留材料、连接颈与剩余底厚按理想几何检查，绳与端头穿入／退出按区间解析；承载、绳结保持、儿童安全、户外耐候与寿命未经实物验证",
        ["decor", "lifestyle"],
        ["ornament", "pendant", "name tag charm"],
        TemplateResultKind.GeneratedMesh,
        TemplateLifecycleState.Stable,
        TemplateSourceKind.BuiltIn,
        [.. Parameters()],
        "Pp.Brush.Brand.Surface",
        "template.holiday-pendant",
        "Proprietary",
        null,
        null,
        true);

    /// <summary>滚轮 / 微调按钮与界面显示（含折算单位，例如 °、条）的特别步进；
    /// 默认为 1。</summary>
    public static double FieldStep(string key)
    {
        // Bridge keys are not rows of Fields, so they are resolved first; for example, "br2.w"
        // gives 0.1.
        if (BridgeFieldOf(key) is var bridge && bridge is not null)
        {
            return BridgeFields.First(f => f.Field == bridge.Value.Field).Step;
        }

        // For an unknown key, FirstOrDefault on the value-tuple array returns the all-default
        // tuple, whose Key is null. That is why Key is tested rather than the tuple itself. For
        // example, "b.t" gives 0.1, while an unknown key gives 1.
        var field = Fields.FirstOrDefault(f => f.Key == key);
        return field.Key is null ? 1 : field.Field.Step;
    }

    /// <summary>
    /// The yield order becomes the order of Definition.Parameters. It runs: discrete choices, flags
    /// and texts, the br.seq counter, then each bridge slot's on flag, id and five numbers. After
    /// that come the hanging and rope settings, each numeric field followed by its optional ".set"
    /// flag, each evidence record's fields, and finally id.log.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        // Structures is copied with ToArray, while the other choices use spread syntax; both
        // produce a fresh string[] of allowed values.
        yield return Choice("st", "材料结构", "solid", Structures.ToArray());
        yield return Choice("theme", "主题分类", "birthday", [.. Themes]);
        yield return Choice("b.sh", "主体外形", "circle", [.. BodyShapes]);
        yield return Flag("b.lock", "锁定长短边比例", false);
        yield return Choice("pt.src", "图案来源", "cake", [.. PatternSourceIds]);
        yield return Choice("pt.role", "图案方式", "engrave", [.. ContentRoles]);
        yield return Flag("pt.mir", "图案镜像", false);
        yield return Flag("pt.lock", "图案随主体缩放", true);
        yield return Choice("pt.unit", "SVG 尺寸方式", "fit", [.. SvgUnits]);
        // The local SVG resource key starts empty and is capped at ResourceKeyMaximum characters.
        yield return Text("pt.res", "本地 SVG 资源", ResourceKeyMaximum, "");
        yield return Flag("tx.on", "启用文字", true);
        yield return Text("tx.s", "文字原文", HoleKeyMaximum, "安安");
        yield return Choice("tx.f", "字体", "sans", [.. Fonts]);
        yield return Choice("tx.role", "文字方式", "engrave", [.. ContentRoles]);
        // A plain number from 0 to 100000 in steps of 1, starting at 0. Although it starts with
        // "br", BridgeFieldOf rejects it, so the Field* helpers treat it as an unknown key.
        yield return new TemplateParameterDescriptor("br.seq", TemplateParameterKind.Number, "连接桥编号序列", "连接桥编号序列", new TemplateNumberValue(0), null, 0, 100000, 1, 0);
        // Slots are numbered 1..BridgeSlots to match the range BridgeFieldOf accepts.
        for (var k = 1; k <= BridgeSlots; k++)
        {
            var slot = BridgeSlot(k);
            // Every slot starts disabled.
            yield return Flag(slot + ".on", "连接桥槽位 " + k.ToString(CultureInfo.InvariantCulture) + "（启用）", false);
            // The slot identity text is capped at 16 characters and starts empty.
            yield return Text(slot + ".id", "连接桥槽位 " + k.ToString(CultureInfo.InvariantCulture) + "（身份）", 16, "");
            foreach (var (field, label, unit, minimum, maximum, step) in BridgeFields)
            {
                // Width defaults to 2 and the coordinates to 0. Ranges and steps are copied from
                // BridgeFields, so width can never go below ClearHole.
                yield return new TemplateParameterDescriptor(
                    slot + "." + field, TemplateParameterKind.Number, "连接桥" + label, "连接桥" + label,
                    new TemplateNumberValue(field == "w" ? 2 : 0), unit, minimum, maximum, step, 4);
            }
        }

        yield return Flag("h.on", "本体安装孔", true);
        yield return Flag("r.use", "采用绳与端头参考", true);
        // The allowed values come from Sources, which includes "unrec", the value
        // FillMissingSources writes. SelectableSources is not used here.
        yield return Choice("r.src", "绳参考来源", "demo", [.. Sources]);
        yield return Choice("r.cap", "端头", "none", [.. Caps]);
        yield return Choice("r.mode", "穿法", "single", [.. RopeModes]);
        // By default the rope targets the fixed body hole identity.
        yield return Text("r.hole", "目标孔", HoleKeyMaximum, BodyHoleId);
        yield return Choice("out.pose", "输出姿态", "flat", [.. Poses]);
        // Each row of Fields becomes one number descriptor that uses the row's default, unit,
        // range and step.
        foreach (var field in Fields)
        {
            yield return new TemplateParameterDescriptor(
                field.Key, TemplateParameterKind.Number, field.Label, field.Label,
                new TemplateNumberValue(field.Default), field.Unit, field.Minimum, field.Maximum, field.Field.Step, 4);
            // Any non-null Snapshot, true or false, adds a "<key>.set" flag right after its number
            // with that value as default. The three rope rows therefore start marked as entered.
            if (field.Snapshot is { } required)
            {
                yield return Flag(SetId(field.Key), field.Label + "（已输入）", required);
            }
        }

        // Per kind, the yield order is state choice, optional material choice, prefixed text keys,
        // then the five hidden fields.
        foreach (var kind in EvidenceKinds)
        {
            // Every record starts in state "none".
            yield return Choice(kind + ".st", RecordName(kind), "none", [.. EvidenceStates]);
            if (MaterialKinds.Contains(kind))
            {
                // Only pr, as and ev reach this line; their material defaults to PETG.
                yield return Choice(kind + ".mat", MaterialLabel(kind), "PETG", [.. EvidenceMaterials]);
            }

            foreach (var key in RecordTextKeys.Where(n => n.StartsWith(kind + ".", StringComparison.Ordinal)))
            {
                // Visible record texts share one limit, EvidenceTextMaximum, and start empty.
                yield return Text(key, RecordFieldLabel(key), EvidenceTextMaximum);
            }

            foreach (var suffix in RecordHiddenSuffixes)
            {
                // The hidden field's label is the record name followed by the suffix label, and
                // its length limit depends on the suffix.
                yield return Text(kind + "." + suffix, HiddenLabel(RecordName(kind), suffix), HiddenLimit(suffix));
            }
        }

        // The identity migration log is one text value limited to EvidenceSnapshotMaximum
        // characters.
        yield return Text("id.log", "生成身份迁移记录", EvidenceSnapshotMaximum);
    }

    /// <summary>
    /// "ev" and any unrecognised kind fall through to the hanging-use label.
    /// </summary>
    public static string RecordName(string kind) => kind switch
    {
        "ck" => "软件检查记录",
        "pr" => "实际打印记录",
        "as" => "穿绳／装配记录",
        _ => "悬挂使用记录",
    };

    /// <summary>
    /// Only called for MaterialKinds, so "ev" and any other value take the default branch.
    /// </summary>
    public static string MaterialLabel(string kind) => kind switch
    {
        "pr" => "打印材料",
        "as" => "穿绳件材料",
        _ => "使用件材料",
    };

    /// <summary>
    /// The default branch supplies the label for ev.lim; as.lim is listed explicitly with the same
    /// label.
    /// </summary>
    private static string RecordFieldLabel(string key) => key switch
    {
        "ck.note" => "检查说明",
        "pr.dev" => "打印设备",
        "pr.proc" => "打印工艺",
        "pr.obs" => "打印观察",
        "as.dev" => "穿绳件打印设备",
        "as.proc" => "穿绳件打印工艺",
        "as.rope" => "实际绳与端头",
        "as.cnt" => "穿入与退出次数",
        "as.obs" => "穿绳／装配观察",
        "as.lim" => "限制",
        "ev.dev" => "使用件打印设备",
        "ev.proc" => "使用件打印工艺",
        "ev.place" => "悬挂位置与环境",
        "ev.test" => "测试条件与时长",
        "ev.when" => "测试时间",
        "ev.obs" => "观察",
        _ => "限制",
    };

    /// <summary>
    /// A switch expression binds tighter than +, so the whole switch result is appended to the
    /// record name. "prev" and any unknown suffix take the default label.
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
    /// fmt is limited to 8 characters, sig to 64, and lk to EvidenceLinkMaximum. cond, prev and any
    /// other suffix get EvidenceSnapshotMaximum.
    /// </summary>
    private static int HiddenLimit(string suffix) => suffix switch
    {
        "fmt" => 8,
        "sig" => 64,
        "lk" => EvidenceLinkMaximum,
        _ => EvidenceSnapshotMaximum,
    };

    /// <summary>创建 F26-A 预设参数（仅含稳定参数键，不写行级、页级或显示坐标）。</summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults()
        => CreatePreset("F26-A");

    /// <summary>按预设创建完整参数值：以参数默认值为底，再覆盖预设值。</summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // Only the three registered IDs pass; anything else, including differently cased IDs,
        // throws before a dictionary is built.
        if (!PresetIds.Contains(presetId))
        {
            throw new ArgumentException("未登记的 F26 预设。", nameof(presetId));
        }

        // Each call builds a new ordinal dictionary holding every descriptor's default. Keys a
        // preset does not touch keep those defaults; for example, F26-A leaves b.W at 28.
        var values = Definition.Parameters.ToDictionary(
            p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);
        // These local helpers overwrite or add entries by key without checking ranges or allowed
        // values, so preset numbers must be kept inside the Fields limits by hand.
        void N(string key, double value) => values[key] = new TemplateNumberValue(value);
        void E(string key, string value) => values[key] = new TemplateEnumValue(value);
        void B(string key, bool value) => values[key] = new TemplateBooleanValue(value);
        void T(string key, string value) => values[key] = new TemplateTextValue(value);

        // Only the keys that differ between presets or matter to their look are written;
        // everything else stays at the descriptor default.
        switch (presetId)
        {
            // Uses the "solid" pattern role, which RoleSupported allows only with the "open"
            // structure set just above.
            case "F26-B": // 节日镂空圆挂件
                E("st", "open");
                E("theme", "holiday");
                E("b.sh", "circle");
                N("b.L", 72); N("b.t", 2.4); N("o.w", 7);
                E("pt.src", "snow6"); E("pt.role", "solid");
                N("pt.s", 58); N("pt.x", 0); N("pt.y", 0);
                N("sn.n", 6); N("sn.rc", 6); N("sn.w", 3.2); N("sn.ov0", 1); N("sn.ov1", 1.5); N("sn.a0", 0);
                // Text is switched off here, so the text keys keep their defaults but stay
                // disabled.
                B("tx.on", false);
                B("h.on", true); N("h.d", 3); N("h.e", 3.5); N("h.dx", 0);
                N("r.d", 1.5);
                break;
            // Uses a capsule body with no pattern and embossed text, so c.hh is set while c.dp
            // keeps its default.
            case "F26-C": // 个性姓名条牌
                E("st", "solid");
                E("theme", "custom");
                E("b.sh", "capsule");
                N("b.L", 72); N("b.W", 28); N("b.t", 2.4);
                E("pt.src", "none");
                B("tx.on", true); T("tx.s", "EMMA"); E("tx.f", "sans");
                N("tx.h", 8); N("tx.sp", 0.8); N("tx.x", 0); N("tx.y", -2);
                E("tx.role", "emboss"); N("tx.bw", 52);
                N("c.hh", 0.6);
                B("h.on", true); N("h.d", 4); N("h.e", 4); N("h.dx", 0);
                break;
            // After the check at the top, only F26-A can reach this branch.
            default: // F26-A 生日实心圆牌
                E("st", "solid");
                E("theme", "birthday");
                E("b.sh", "circle");
                N("b.L", 60); N("b.t", 2.4);
                E("pt.src", "cake"); E("pt.role", "engrave");
                N("pt.s", 26); N("pt.x", 0); N("pt.y", 4); N("pt.rot", 0);
                B("tx.on", true); T("tx.s", "安安"); E("tx.f", "sans");
                N("tx.h", 7); N("tx.sp", 0.5); N("tx.x", 0); N("tx.y", -17);
                E("tx.role", "engrave"); N("tx.bw", 40);
                N("c.dp", 0.6);
                B("h.on", true); N("h.d", 4); N("h.e", 6); N("h.dx", 0);
                break;
        }

        return values;
    }

    /// <summary>设选填数值与对应有效标记；null 明确表示选填字段保持未输入。</summary>
    public static void SetOptional(IDictionary<string, TemplateParameterValue> values, string key, double? value)
    {
        // A null dictionary throws ArgumentNullException before the key is checked.
        ArgumentNullException.ThrowIfNull(values);
        // Only the rows with Snapshot true are accepted, so the ".set" flag written below always
        // matches a descriptor from Parameters().
        if (!IsOptional(key))
        {
            throw new ArgumentException("不是选填字段。", nameof(key));
        }

        // With a null value the existing number is left untouched. Only the flag records that the
        // field is not entered.
        if (value is { } number)
        {
            values[key] = new TemplateNumberValue(number);
        }

        // For example, SetOptional(v, "r.d", 2) writes r.d = 2 and r.d.set = true. SetOptional(v,
        // "r.d", null) keeps the old r.d and writes r.d.set = false.
        values[SetId(key)] = new TemplateBooleanValue(value is not null);
    }

    /// <summary>旧片或直接构造的不完整参数没有相应枚举时补值（只补显式枚举键）；
    /// 返回补入的键。</summary>
    public static IReadOnlyList<string> FillMissingSources(IDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Any existing r.src value, whatever it is, counts as present and nothing is added.
        if (values.ContainsKey("r.src"))
        {
            return [];
        }

        // "unrec" appears in Sources but not in SelectableSources, so the filled value marks a
        // source that was never recorded rather than a user choice.
        values["r.src"] = new TemplateEnumValue("unrec");
        return ["r.src"];
    }

    /// <summary>家族控件显示标签（数值键或有效标记键，含连接桥字段）。</summary>
    public static string FieldLabel(string id)
    {
        // BaseOf turns "r.d.set" into "r.d", so a set flag shows its field's label.
        var key = BaseOf(id);
        // The lookup runs in order: bridge table, Fields table (the default tuple has a null
        // Label), descriptor LabelKey, then the key itself. For example, "br1.on" is found only
        // among the descriptors, and an unknown "zzz" returns "zzz".
        return BridgeFieldOf(key) is var bridge && bridge is not null
            ? BridgeFields.First(f => f.Field == bridge.Value.Field).Label
            : Fields.FirstOrDefault(f => f.Key == key).Label
                ?? Definition.Parameters.FirstOrDefault(p => p.Id == key)?.LabelKey ?? key;
    }

    /// <summary>家族控件单位（基础数值键或连接桥键）；未知键返回空串。</summary>
    public static string FieldUnit(string key)
    {
        if (BridgeFieldOf(key) is var bridge && bridge is not null)
        {
            return BridgeFields.First(f => f.Field == bridge.Value.Field).Unit;
        }

        // The default tuple's Unit is null, so unknown keys return an empty string.
        return Fields.FirstOrDefault(f => f.Key == key).Unit ?? "";
    }

    /// <summary>家族数字区间（基础数值键或连接桥键）；未知键返回 NaN。</summary>
    public static (double Minimum, double Maximum) FieldRange(string key)
    {
        // For example, "br5.w" gives (0.2, 50).
        if (BridgeFieldOf(key) is var bridge && bridge is not null)
        {
            var f = BridgeFields.First(b => b.Field == bridge.Value.Field);
            return (f.Minimum, f.Maximum);
        }

        var field = Fields.FirstOrDefault(f => f.Key == key);
        // An unknown key returns NaN for both bounds, so every comparison against them is false.
        return field.Key is null ? (double.NaN, double.NaN) : (field.Minimum, field.Maximum);
    }

    /// <summary>家族控件默认值（基础数值键）；未知键返回 NaN。</summary>
    public static double FieldDefault(string key)
    {
        // Bridge keys are not looked up here, so they also return NaN.
        var field = Fields.FirstOrDefault(f => f.Key == key);
        return field.Key is null ? double.NaN : field.Default;
    }

    /// <summary>家族数字控件的示意图位置（数值键或有效标记键）；无示意图返回 null。
    /// 连接桥字段共用整组示意图。</summary>
    public static (string Kind, string Highlight)? FieldPlace(string key)
    {
        // All five bridge fields share one diagram and highlight. The raw key is parsed, so a
        // bridge key with ".set" appended is not matched.
        if (BridgeFieldOf(key) is not null)
        {
            return ("shape", "bridge");
        }

        // Set flags map to their base field. Every Fields row has a Place, so null comes back only
        // for keys outside the table.
        var field = Fields.FirstOrDefault(f => f.Key == BaseOf(key));
        return field.Key is null ? null : (field.Field.Place, field.Field.Dep);
    }

    /// <summary>数值项适用的结构编码；未知键返回全部结构。</summary>
    public static IReadOnlyList<string> FieldStyles(string key)
    {
        var field = Fields.FirstOrDefault(f => f.Key == BaseOf(key));
        // The space-separated style codes are split, so "S O" gives ["S", "O"] and "O" gives
        // ["O"]. Unknown keys get the full Styles list.
        return field.Key is null ? Styles : field.Field.Styles.Split(' ');
    }

    /// <summary>字段依赖性标签。</summary>
    public static string FieldDependency(string key)
    {
        // Set flags share their field's dependency.
        key = BaseOf(key);
        // Every key starting with "r." is rope, including r.use, r.src and r.hole, not just the
        // rope numbers.
        if (key.StartsWith("r.", StringComparison.Ordinal))
        {
            return "rope";
        }

        // Everything that is not rope, out.rot or tx.bw is "geo", including bridge keys and
        // unknown keys.
        return key switch
        {
            "out.rot" => "out",
            "tx.bw" => "layout",
            _ => "geo",
        };
    }

    /// <summary>
    /// Each row gives a condition key, label and group, followed by four membership flags in the
    /// order ck, pr, as, ev. For example, x.content is part of ck, pr and ev but not as.
    /// EvidenceRole treats every key listed here as a condition.
    /// </summary>
    public static IReadOnlyList<(string Key, string Label, string Kinds, bool InCk, bool Pr, bool As, bool Ev)> RecordConditions { get; } =
        [("geo.body", "挂件本体几何（制造签名）", "几何身份", true, true, true, true),
            ("st", "材料结构", "结构", true, true, true, true),
            ("x.content", "图案与文字来源（资产版本、字体与字形、方式）", "内容", true, true, false, true),
            ("x.hole", "安装孔身份、孔径与孔位", "安装孔", true, true, true, true),
            ("x.br", "连接桥身份与参数", "连接桥", true, true, false, true),
            ("r.use", "采用绳与端头参考", "绳参考", true, false, true, true),
            ("r.src", "绳参考来源", "绳参考", true, false, true, true),
            ("x.rope", "绳与端头尺寸、声明的误差与轴线偏移", "绳参考", true, false, true, true),
            ("r.mode", "穿法", "绳参考", true, false, true, true),
            ("r.hole", "穿绳目标孔", "绳参考", true, false, true, true),
            ("out.pose", "输出姿态", "打印条件", true, true, false, false),
            ("out.rot", "输出转角", "打印条件", true, true, false, false),
            ("pr.mat", "打印材料", "打印条件", false, true, false, false),
            ("pr.dev", "打印设备", "打印条件", false, true, false, false),
            ("pr.proc", "打印工艺（喷嘴、层高、壁数、填充、方向）", "打印条件", false, true, false, false),
            ("as.mat", "穿绳件材料", "穿绳条件", false, false, true, false),
            ("as.dev", "穿绳件打印设备", "穿绳条件", false, false, true, false),
            ("as.proc", "穿绳件打印工艺", "穿绳条件", false, false, true, false),
            ("as.rope", "实际绳与端头（实物描述）", "穿绳条件", false, false, true, false),
            ("ev.mat", "使用件材料", "使用条件", false, false, false, true),
            ("ev.dev", "使用件打印设备", "使用条件", false, false, false, true),
            ("ev.proc", "使用件打印工艺", "使用条件", false, false, false, true),
            ("ev.place", "悬挂位置与环境（挂钩、高度、室内外）", "使用条件", false, false, false, true),
            ("ev.test", "测试条件与时长", "使用条件", false, false, false, true)];

    /// <summary>条件行是否属于指定记录种类。</summary>
    public static bool ConditionIn((string Key, string Label, string Kinds, bool InCk, bool Pr, bool As, bool Ev) row, string kind) => kind switch
    {
        "ck" => row.InCk,
        "pr" => row.Pr,
        "as" => row.As,
        _ => row.Ev,
    };

    /// <summary>
    /// Returns the condition keys for one record kind in table order. An unrecognised kind reads
    /// the ev column through ConditionIn's default branch.
    /// </summary>
    public static IReadOnlyList<string> RecordKeys(string kind)
    {
        var list = new List<string>();
        // For "pr" this gives ten keys: geo.body, st, x.content, x.hole, x.br, out.pose, out.rot,
        // pr.mat, pr.dev and pr.proc.
        list.AddRange(RecordConditions.Where(c => ConditionIn(c, kind)).Select(c => c.Key));
        return [.. list];
    }

    public static IReadOnlyList<string> LegacyMissingKeys { get; } = ["st"];

    /// <summary>产品参数键的检查证据角色（细节规范 §8.3 / §8.4）。证据编辑面板
    /// 与证据边界共享同一张角色分类。</summary>
    public static HolidayPendantEvidenceRole EvidenceRole(string id)
    {
        // Set flags are classified by their base key; for example, "r.d.set" is treated as "r.d".
        var key = BaseOf(id);
        // Condition rows are checked first. A key such as pr.dev, which is also a record text key,
        // is therefore a Condition and not a record field.
        if (RecordConditions.Any(c => c.Key == key))
        {
            return HolidayPendantEvidenceRole.Condition;
        }

        // Record fields are id.log, each kind's ".st" state and its hidden-suffix fields. Visible
        // record texts are not in this set.
        if (key == "id.log" || EvidenceKinds.Any(k => key == k + ".st" || RecordHiddenSuffixes.Any(s => key == k + "." + s)))
        {
            return HolidayPendantEvidenceRole.Record;
        }

        // Excluded covers visible record contents such as ev.when or ev.lim, plus theme and tx.bw.
        // Everything else, including unknown keys and r.d, falls to Geometry.
        return RecordContentKeys.Contains(key) || key is "theme" or "tx.bw"
            ? HolidayPendantEvidenceRole.Excluded
            : HolidayPendantEvidenceRole.Geometry;
    }

    /// <summary>
    /// Builds an enum descriptor whose allowed values are the given array, with the label reused
    /// for both label arguments.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices)
        => new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), AllowedValues: choices);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value)
        => new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));

    /// <summary>
    /// Builds a text descriptor whose maximum length is passed as max. The default value is an
    /// empty string unless one is given.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, int max, string value = "")
        => new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value), null, null, null, null, 1, null, max, false);
}
