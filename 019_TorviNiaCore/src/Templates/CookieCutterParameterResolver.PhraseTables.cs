/*
 * Holds static lookup data for the cookie-cutter parameter resolver: a pattern for plain numeric
 * text, arrays that group dotted field keys, SVG loss codes and unit factors, and two (key, text)
 * tables of Chinese display phrases whose {0}, {1} slots take composite-format arguments. Each of
 * the sixteen SvgLossyCodes has a matching svg.loss.<code> phrase. The five UseSwitchKeys pair
 * with the ref.m, ref.sp, ref.ob, ref.hd and ref.tr labels. SvgUnitChoices values are millimetres
 * per unit, so 96 px × 25.4/96 = 25.4 mm. Two Lazy fields put off building the phrase and resource
 * maps until they are first read.
 */
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

/* Text tables of the cookie-cutter template: field key groups, SVG codes and
   unit choices, and the Chinese phrases for fields, sources, references,
   switches, evidence, records, issues, check-tree states and fixes. */

public static partial class CookieCutterParameterResolver
{
    /// <summary>
    /// Accepts only a plain decimal literal spanning the whole string: an optional leading minus,
    /// then either digits with an optional fraction or a bare fraction, then an optional exponent.
    /// Traced cases: "-3.25", "-.5", "7" and "1.2E+3" match. "+5", "5.", "1,5", " 5" and "NaN"
    /// fail, because no plus sign is allowed before the mantissa, a dot must be followed by digits,
    /// commas are not accepted, and the anchors leave no room for spaces or words.
    /// </summary>
    private static readonly Regex NumberPattern = new(
        @"^-?(\d+(\.\d+)?|\.\d+)([eE][-+]?\d+)?$", RegexOptions.CultureInvariant);

    // Geometry fields.
    private static readonly string[] GeometryFields =
        ["k", "pts", "subs", "closed", "rings", "rule", "fr", "w", "lw"];

    /// <summary>
    /// Five keys of the inner pattern placement. The evsub.inner.dx, dy, sc and rot phrases label
    /// the first four as position X, position Y, scale and rotation. The fifth key, k.w, carries
    /// the k. prefix but is grouped here with the i. keys, so membership in this group is set by
    /// this array, not by the prefix.
    /// </summary>
    private static readonly string[] InnerTransformKeys = ["i.dx", "i.dy", "i.sc", "i.rot", "k.w"];
    /// <summary>
    /// Single-line text placement keys. Going by the evsub.inner.h, x and y labels, t.h is the text
    /// height and t.x, t.y its position.
    /// </summary>
    private static readonly string[] TextKeys = ["t.h", "t.x", "t.y", "t.rot"];
    /// <summary>
    /// Seven stamp keys. The evsub.stamp.* phrases label them as one-side fit clearance (c), base
    /// plate (tb), protrusion (d), edge margin (m), handle diameter (hd), handle height (hh) and
    /// root reinforcement (rr). StampStructureKeys repeats five of them but leaves out k.d and k.m,
    /// so those two belong only to this group.
    /// </summary>
    private static readonly string[] StampRecordKeys = ["k.c", "k.tb", "k.d", "k.m", "k.hd", "k.hh", "k.rr"];
    /// <summary>
    /// Target-material keys: m.D is the material thickness and m.eD its thickness error, per
    /// evsub.m.D and evsub.m.eD. The depthGoal issue text states the shallow-imprint goal as 0 &lt;
    /// d &lt; D. depthUnconf covers a protrusion d that falls inside the thickness error range.
    /// </summary>
    private static readonly string[] MaterialKeys = ["m.D", "m.eD"];
    /// <summary>
    /// Support-surface keys: the surface height Z and its error, labelled by evsub.sp.z and
    /// evsub.sp.ez.
    /// </summary>
    private static readonly string[] SupportKeys = ["sp.z", "sp.ez"];
    /// <summary>
    /// Motion keys: mv.zc is the cutter end point and mv.lift the entry margin, per the evsub.mv
    /// labels. Both keys also appear in AlwaysKeys.
    /// </summary>
    private static readonly string[] MotionKeys = ["mv.zc", "mv.lift"];
    /// <summary>
    /// Stamp-to-cutter alignment keys: offsets X and Y (mv.sx, mv.sy) and their errors (mv.ex,
    /// mv.ey). The fit.at and fit.err phrases show them as an alignment point and a ± error pair.
    /// fix.fitHit proposes resetting the offset to (0, 0). All four keys reappear in
    /// StampStructureKeys.
    /// </summary>
    private static readonly string[] AlignKeys = ["mv.sx", "mv.sy", "mv.ex", "mv.ey"];
    /// <summary>
    /// Cutter keys, labelled total height H, main wall tw, edge thickness te, transition height hb,
    /// grip overhang g and grip height hg. The phrases state two rules that tie them together:
    /// field.teGtTw requires 0 &lt; te ≤ tw, and edgeGrip stops the transition at H − hg. For
    /// example, H = 12 and hg = 3 leave at most 9 for hb, which is the value fix.edgeGrip offers.
    /// </summary>
    private static readonly string[] CutterKeys = ["c.H", "c.tw", "c.te", "c.hb", "c.g", "c.hg"];
    /// <summary>
    /// Nine keys: the five stamp keys k.c, k.tb, k.hd, k.hh and k.rr from StampRecordKeys, plus all
    /// four AlignKeys.
    /// </summary>
    private static readonly string[] StampStructureKeys =
        ["k.c", "k.tb", "k.hd", "k.hh", "k.rr", "mv.sx", "mv.sy", "mv.ex", "mv.ey"];
    /// <summary>
    /// Three keys: the two MotionKeys plus out.rot, which ev.short.out.rot labels as the output
    /// rotation angle.
    /// </summary>
    private static readonly string[] AlwaysKeys = ["mv.zc", "mv.lift", "out.rot"];
    /// <summary>
    /// Nine obstacle keys: position x, y, z; size w, h, d; and errors ex, ey, ez. The evsub.ob
    /// labels map w to width, h to depth and d to height, so h here is not the vertical size.
    /// </summary>
    private static readonly string[] ObstacleKeys =
        ["ob.x", "ob.y", "ob.z", "ob.w", "ob.h", "ob.d", "ob.ex", "ob.ey", "ob.ez"];

    /// <summary>
    /// One shared empty map that matches keys ordinally, so matching is case-sensitive. Because it
    /// is typed as IReadOnlyDictionary, it can be passed around as an empty map without allocating
    /// a new dictionary each time.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoRaw =
        new Dictionary<string, string>(StringComparer.Ordinal);

    // SVG constructs that can make an accepted shape diverge from the drawing
    // (human-readable reasons are the svg.loss.* phrases).
    public static IReadOnlyList<string> SvgLossyCodes { get; } =
    [
        "text", "image", "badNumber", "nestedSvg", "use", "unknownEl",
        "foreignObject", "css", "external", "script", "switch", "clip",
        "mask", "filter", "openFill", "capJoin"
    ];

    // Unit choices for an SVG whose root carries no absolute unit:
    // (name, millimetres per unit).
    public static IReadOnlyList<(string Name, double PerMm)> SvgUnitChoices { get; } =
    [
        ("mm", 1.0), ("cm", 10.0), ("in", 25.4),
        ("pt", 25.4 / 72.0), ("pc", 25.4 / 6.0), ("px", 25.4 / 96.0)
    ];

    // Accepted stroke-only constructs.
    private static readonly string[] AcceptedStrokeCodes =
        ["strokeOnly", "openPath", "strokeIgnored"];

    // Keys of the reference use switches.
    public static IReadOnlyList<string> UseSwitchKeys { get; } =
        ["m.use", "sp.use", "ob.use", "hd.use", "tr.use"];

    /* -------------------------------------------------------- exact phrases */

    // Base phrases for fields, sources, references, switches, evidence and records.
    private static readonly (string Key, string Text)[] BasePhrases =
    [
        ("field.required", "请输入数值（必填）"),
        ("field.format", "格式错误：「{0}」不是有限数字（原文保留，不改成 0 或旧值）"),
        ("field.integer", "请输入整数（原文「{0}」保留，不四舍五入）"),
        ("field.range", "超出本轮候选支持域 {0}…{1}{2}（原值保留，不夹成合法值；90 mm 只是默认推荐）"),
        ("field.teGtTw", "刃厚 te {0} 大于主壁 tw {1}：须 0＜te≤tw（原值保留）"),
        ("dormant", "{0}（休眠，不参与当前生成）：{1}"),
        ("content.unreadable", "{0}的内容无法读取（原文保留，不当作空内容）"),
        ("content.unreadableItems", "印纹条目无法读取（原文保留，不当作没有印纹）"),
        ("mt.S01", "仅外切模"),
        ("mt.S02", "外切模＋独立压印器"),
        ("mt.S03", "一体切割压印"),
        ("mt.S01.sub", "一个 cutter 打印物品"),
        ("mt.S02.sub", "cutter 与 stamp 两个独立打印物品，共用一个模板来源"),
        ("mt.S03.why", "一体切割压印是后续路线图，本轮不开放（不把未核对的结构当成能力）"),
        ("src.lib", "外框库"),
        ("src.svg", "导入 SVG"),
        ("src.draw", "自绘"),
        ("isrc.none", "无"),
        ("isrc.set", "成套图案"),
        ("isrc.draw", "自绘与文字"),
        ("isrc.svg", "导入 SVG"),
        ("font.sans", "内置黑体"),
        ("font.serif", "内置宋体"),
        ("view.imprint", "印迹预览"),
        ("view.work", "模具工作面"),
        ("view.use", "实际使用／打印"),
        ("refsrc.demo", "示例"),
        ("refsrc.meas", "用户提供／测量"),
        ("refsrc.unk", "存在但尺寸未知"),
        ("refsrc.unrec", "来源未记录／待确认"),
        ("ref.m", "目标材料"),
        ("ref.sp", "承托面"),
        ("ref.ob", "刚性障碍"),
        ("ref.hd", "手部占位"),
        ("ref.tr", "描摹参考图"),
        ("ref.m.what", "材料作用目标"),
        ("ref.sp.what", "与承托面的过程关系"),
        ("ref.ob.what", "静态与过程关系"),
        ("ref.hd.what", "（只显示，不参与判定）"),
        ("ref.tr.what", "（只作描摹，不输出）"),
        ("who.all", "全部成员"),
        ("who.cutter", "仅外切模"),
        ("who.stamp", "仅压印器"),
        ("evmat.other", "其他"),
        ("lock.on", "锁比例"),
        ("lock.off", "独立长宽"),
        ("trace.note", "描摹参考图只作参考，不进入制造路径"),
        ("trace.keep", "将描摹参考图保存到本工程（仅本地，不上传）"),
        ("svg.keep", "将原始 SVG 保存到本工程（仅本地，不上传）"),
        ("svg.loss.text", "文字未转曲（不进入模型）"),
        ("svg.loss.image", "位图图像（不进入模型；描摹参考请用“描摹参考图”）"),
        ("svg.loss.badNumber", "坐标无效"),
        ("svg.loss.nestedSvg", "嵌套的 <svg>"),
        ("svg.loss.use", "引用元素未展开"),
        ("svg.loss.unknownEl", "未识别的元素"),
        ("svg.loss.foreignObject", "外来对象"),
        ("svg.loss.css", "样式表未解析（填充或描边可能不同）"),
        ("svg.loss.external", "外部资源未追取"),
        ("svg.loss.script", "脚本未执行"),
        ("svg.loss.switch", "条件选择只取一个子元素"),
        ("svg.loss.clip", "裁切未执行（可见范围可能更小）"),
        ("svg.loss.mask", "遮罩未执行"),
        ("svg.loss.filter", "滤镜未执行"),
        ("svg.loss.openFill",
            "开放路径的填充（SVG 会隐式闭合；本轮不自动闭合，未计入）"),
        ("svg.loss.capJoin",
            "描边端点／转角不是圆端圆角（按圆端圆角扩宽，边缘形状会变）"),
        ("svg.keepFill", "{0} 填充"),
        ("svg.keepStroke", "{0} 描边（线条印纹，宽 {1} 用户单位）"),
        ("svg.openFill", "开放子路径 {0} 条的填充未计入"),
        ("svg.openFillDiag", "开放子路径的填充不自动闭合、未计入"),
        ("svg.strokeLine", "描边按线条印纹扩宽（圆端圆角；开放路径不首尾相连）"),
        ("svg.capJoin", "端点 {0}／转角 {1} 按圆端圆角扩宽"),
        ("svg.capJoinDiag", "描边端点／转角按圆端圆角扩宽"),
        ("svg.noPaint", "开放路径既无填充也无描边：不可见，未计入"),
        ("svg.fileEl", "（文件）"),
        ("svg.none.outer",
            "没有可制造的内容（外切轮廓需要至少一个闭合填充或闭合描边路径）：不采用"),
        ("svg.none.inner", "没有可制造的内容（没有受支持的填充或描边）：不采用"),
        ("svg.needUnit", "SVG 根元素没有绝对单位：请在采用前选择单位（不按屏幕像素猜测）"),
        ("svg.adoptLine", "只采用 {0}；{1} 不进入模型"),
        ("svg.unit", "{0}（1 单位＝{1} mm）"),
        ("switch.mt.title", "切换结构：{0} → {1}"),
        ("switch.mt.members", "成员：{0} → {1}；外切模编号、名称、摆放与来源保留"),
        ("switch.mt.retire",
            "；正式 stamp 按公共事务退役（转入退休历史，不留隐藏件参与输出；撤销恢复原编号）"),
        ("switch.mt.add", "；新增 stamp（分配新编号，不复用退休编号）"),
        ("switch.mt.toS01",
            "内部印纹、文字与压印器参数休眠保留（不参与几何、检查与输出；切回 S02 时恢复）"),
        ("switch.mt.toS02",
            "内部印纹源恢复生效（{0} 条{1}）；cutter 几何不变"),
        ("switch.mt.text", "＋文字「{0}」"),
        ("switch.mt.toS02Empty",
            "内部印纹源为空：可在“图案与文字”添加；cutter 几何不变"),
        ("switch.src.title", "切换外框来源：{0} → {1}"),
        ("switch.src.lib", "库条目「{0}」"),
        ("switch.src.svg", "SVG「{0}」"),
        ("switch.src.draw", "自绘路径"),
        ("switch.src.line",
            "另一来源的数据休眠保留（{0}）；内部印纹源与物理布局保留（不自动适配；“适配到新框”是显式动作）"),
        ("switch.lib.title", "换外框：{0} → {1}"),
        ("switch.lib.size", "目标切出长边 L＝{0} 保持；切模壁厚、刃厚、握边与配合各自保持（不按比例放大）"),
        ("switch.lib.innerS02", "内部印纹源与位置保留；越出新底板时报告位置，不暗裁（“适配到新框”另行预览）"),
        ("switch.lib.innerS01", "内部印纹休眠保留"),
        ("switch.records", "已链接记录（{0}）按各自条件重新判断（原记录保留）"),
        ("switch.envelope", "包络：{0} → {1}"),
        ("switch.after.ok", "切换后几何可生成（检查结论以切换后的读数为准）"),
        ("switch.after.errors", "切换后需处理：{0}"),
        ("switch.confirm", "确认切换"),
        ("switch.preset.title", "换候选预设：{0} {1}"),
        ("switch.preset.confirm", "确认换为 {0}"),
        ("switch.preset.custom", "自定义"),
        ("switch.preset.line", "候选预设：{0} → {1} {2}（本模板候选）"),
        ("switch.preset.mt", "结构：{0} → {1}"),
        ("switch.preset.outer", "外框：{0} → {1}"),
        ("switch.preset.inner", "印纹：{0} → {1}"),
        ("switch.preset.keepDraw", "（你自绘的 {0} 条笔画保留）"),
        ("switch.preset.keep", "保留：已采用或实测的参考（材料、承托面、障碍）、过程观察、输出姿态、四类记录的填写（记录按新几何重新判断，不自动重新链接）"),
        ("switch.preset.import", "正在进行的素材导入将作废（不写入资源表与草稿）"),
        ("switch.use.on", "重新采用{0}：{1}立即重新检查（原值原样保留）"),
        ("switch.use.off", "{0}原值保留；{1}变为“未采用（未核对）”（不是通过）；相关记录按条件重新判断（不自动重新链接）"),
        ("switch.show.on", "{0}显示开启：只控制观察，隐藏不关闭检查"),
        ("switch.show.off", "{0}显示关闭：只控制观察，隐藏不关闭检查"),
        ("label.structure", "{0}（{1}）"),
        ("label.outerSvg", "SVG「{0}」"),
        ("label.outerDraw", "自绘外框"),
        ("label.innerS01", "（S01：无压印器）"),
        ("label.innerText", "文字「{0}」"),
        ("label.innerNone", "无印纹"),
        ("label.innerItems", "{0} 条印纹"),
        ("id.why.missing", "生成规则缺失（保存的实例没有记录生成规则）"),
        ("id.why.unknownRule",
            "生成规则无法识别（记录的规则 {0} 不在当前规则表中）"),
        ("id.why.savedMissing",
            "保存的几何身份缺失或格式错（不以当前规则重算的签名补上）"),
        ("id.why.mismatch",
            "签名不符：按记录的生成规则与保存参数重建的几何与保存的几何身份不同（不回填签名，只限制这一实例的输出；明确迁移才按当前规则重建）"),
        ("id.why.invalid", "当前检查下结构无效"),
        ("id.why.resource",
            "活动原始素材缺失：{0}（不能依源重建、不补造签名；保存的成员网格仍可显式使用）"),
        ("id.why.pending",
            "旧几何已按记录的生成规则 {0} 重建并核对签名；当前规则 {1} 生成结果不同，需确认迁移"),
        ("id.idOnly", "只确认生成身份（几何与签名不变）"),
        ("id.preview",
            "视口显示的是当前规则预览；确认迁移前不得按这份新几何输出"),
        ("id.state.normal", "生成身份正常"),
        ("id.state.pending", "几何待迁移"),
        ("id.state.unknown", "几何身份无法确定"),
        ("id.state.invalid", "结构无效"),
        ("st.itemSep", "，"),
        ("status.item", "{0} {1}"),
        ("ev.na", "不适用／未采用"),
        ("ev.unk", "未输入"),
        ("ev.noGeo", "无有效几何"),
        ("ev.notSaved", "（旧记录未保存）"),
        ("ev.raw", "「{0}」（无效原文）"),
        ("ev.yes", "是"),
        ("ev.no", "否"),
        ("ev.deg", "{0}°"),
        ("ev.group", "{0}：{1}"),
        ("ev.change", "{0} {1} → {2}"),
        ("ev.changes", "记录时 → 当前：{0}"),
        ("ev.detail", "{0}：{1}"),
        ("ev.digest", "摘要 {0}"),
        ("ev.geoChanged", "{0}已变化（技术详情：签名 {1} → {2}）"),
        ("ev.missing", "历史条件不完整：记录没有保存 {0}（不按当前值倒填；适用性待确认）"),
        ("ev.missingAlso", "另：记录缺少 {0}"),
        ("ev.unreadable", "记录没有可读的条件快照"),
        ("ev.hashMismatch", "记录快照校验不符"),
        ("ev.format",
            "记录格式 {0} 无法识别（未知或更新的格式：保留记录，不按当前规则猜测）"),
        ("ev.labelWhy", "{0}（{1}）"),
        ("ev.noSnapshot", "（没有可读的条件快照）"),
        ("ev.condText", "记录格式 1 · {0} 项 · {1}"),
        ("ev.oldRule",
            "旧检查口径（{0}）：当时结论保留原文；当前结果按{1}另算，不自动重签"),
        ("ev.ruleName", "F29 检查口径 {0}"),
        ("ev.ckRuleMissing", "检查口径未记录"),
        ("ev.ckRuleNote", "（{0}；当时结论保留原文，不自动重签）"),
        ("ev.software",
            "软件检查记录只说明链接时软件检查的条件与结论；不是实物证据，不计入实物通过"),
        ("evsub.diff", "{0} {1} → {2}"),
        ("evsub.item", "{0} {1}"),
        ("evsub.outer.src", "来源"),
        ("evsub.outer.L", "目标长边"),
        ("evsub.outer.W", "宽"),
        ("evsub.outer.H", "高"),
        ("evsub.outer.k", "比例"),
        ("evsub.outer.n", "节数"),
        ("evsub.outer.rt", "尖角圆润"),
        ("evsub.outer.rv", "凹处圆润"),
        ("evsub.outer.rc", "圆角"),
        ("evsub.outer.amp", "波幅"),
        ("evsub.outer.pitch", "波距"),
        ("evsub.outer.rot", "旋转"),
        ("evsub.inner.items", "印纹条目（内容摘要）"),
        ("evsub.inner.n", "条目数"),
        ("evsub.inner.dx", "位置 X"),
        ("evsub.inner.dy", "位置 Y"),
        ("evsub.inner.sc", "缩放"),
        ("evsub.inner.rot", "旋转"),
        ("evsub.inner.w", "印纹宽"),
        ("evsub.inner.text", "文字"),
        ("evsub.inner.font", "字体"),
        ("evsub.inner.h", "文字高"),
        ("evsub.inner.x", "文字 X"),
        ("evsub.inner.y", "文字 Y"),
        ("evsub.cutter.H", "总高"),
        ("evsub.cutter.tw", "主壁"),
        ("evsub.cutter.te", "刃厚"),
        ("evsub.cutter.hb", "过渡高"),
        ("evsub.cutter.g", "握边外伸"),
        ("evsub.cutter.hg", "握边高"),
        ("evsub.stamp.c", "单侧配合"),
        ("evsub.stamp.tb", "底板"),
        ("evsub.stamp.d", "凸出"),
        ("evsub.stamp.m", "边余"),
        ("evsub.stamp.hd", "握柄直径"),
        ("evsub.stamp.hh", "握柄高"),
        ("evsub.stamp.rr", "根部加强"),
        ("evsub.m.D", "材料厚"),
        ("evsub.m.eD", "厚度误差"),
        ("evsub.B.auto", "自动 B"),
        ("evsub.B.B", "B"),
        ("evsub.sp.z", "Z"),
        ("evsub.sp.ez", "Z 误差"),
        ("evsub.ob.x", "X"),
        ("evsub.ob.y", "Y"),
        ("evsub.ob.z", "Z"),
        ("evsub.ob.w", "宽"),
        ("evsub.ob.h", "深"),
        ("evsub.ob.d", "高"),
        ("evsub.ob.ex", "X 误差"),
        ("evsub.ob.ey", "Y 误差"),
        ("evsub.ob.ez", "Z 误差"),
        ("evsub.mv.zc", "切模终点"),
        ("evsub.mv.lift", "进入余量"),
        ("evsub.mv.sx", "对位 X"),
        ("evsub.mv.sy", "对位 Y"),
        ("evsub.mv.ex", "X 误差"),
        ("evsub.mv.ey", "Y 误差"),
        ("ev.short.geo.cutter", "切模签名"),
        ("ev.short.geo.stamp", "压印器签名"),
        ("ev.short.mt", "结构"),
        ("ev.short.x.outer", "外框"),
        ("ev.short.x.inner", "印纹"),
        ("ev.short.x.cutter", "切模结构"),
        ("ev.short.x.stamp", "压印器结构"),
        ("ev.short.m.use", "采用材料"),
        ("ev.short.m.src", "材料来源"),
        ("ev.short.x.m", "材料"),
        ("ev.short.x.B", "诊断位置"),
        ("ev.short.sp.use", "采用承托面"),
        ("ev.short.sp.src", "承托面来源"),
        ("ev.short.x.sp", "承托面"),
        ("ev.short.ob.use", "采用障碍"),
        ("ev.short.ob.src", "障碍来源"),
        ("ev.short.x.ob", "障碍"),
        ("ev.short.x.mv", "过程"),
        ("ev.short.x.fx", "夹具"),
        ("ev.short.out.cpose", "cutter 姿态"),
        ("ev.short.out.spose", "stamp 姿态"),
        ("ev.short.out.rot", "输出转角"),
        ("ev.short.pr.who", "所记成员"),
        ("ev.short.pr.mat", "打印材料"),
        ("ev.short.pr.dev", "打印设备"),
        ("ev.short.pr.proc", "打印工艺"),
        ("ev.short.as.mat", "被切压材料"),
        ("ev.short.as.how", "操作方式"),
        ("ev.short.as.surf", "承托面"),
        ("ev.short.ev.use", "用途"),
        ("ev.short.ev.mat", "材料与表面处理"),
        ("ev.short.ev.clean", "清洁方式"),
        ("ev.short.ev.contact", "接触条件"),
        ("rec.ck.unverified", "无软件检查记录"),
        ("rec.ck.record", "软件检查记录适用于当前条件"),
        ("rec.ck.oldrule", "软件检查记录为旧检查口径（条件未变；当前结果另算）"),
        ("rec.ck.stale", "软件检查记录已失效"),
        ("rec.ck.incomplete", "软件检查记录条件不完整／待确认"),
        ("rec.ck.na", "不适用"),
        ("rec.pr.unverified", "无实际打印记录"),
        ("rec.pr.record", "实际打印记录适用于所记成员的当前几何与打印条件"),
        ("rec.pr.stale", "实际打印记录不适用于当前条件"),
        ("rec.pr.incomplete", "实际打印记录条件不完整／待确认"),
        ("rec.pr.na", "不适用"),
        ("rec.as.unverified", "无实际切割／压印／脱模记录"),
        ("rec.as.record", "实际切割／压印／脱模记录适用于当前几何、材料与过程条件"),
        ("rec.as.stale", "实际切割／压印／脱模记录已失效／不适用于当前条件"),
        ("rec.as.incomplete", "实际切割／压印／脱模记录历史条件不完整／待确认"),
        ("rec.as.na", "不适用"),
        ("rec.ev.unverified", "待实物验证（无用途／清洁／接触条件记录）"),
        ("rec.ev.record", "已链接用途／清洁／接触条件记录（适用于当前条件；软件不判定食品安全）"),
        ("rec.ev.stale", "用途／清洁／接触条件记录已失效／不适用于当前条件"),
        ("rec.ev.incomplete", "历史条件不完整／当前适用性待确认"),
        ("rec.ev.na", "不适用"),
        ("rec.hint.record", "适用"),
        ("rec.hint.stale", "已失效"),
        ("rec.hint.incomplete", "待确认"),
        ("rec.hint.unverified", "无记录"),
        ("rec.hint.na", "不适用"),
        ("rec.hint.oldrule", "旧口径")
    ];

    /// <summary>
    /// Builds the phrase dictionary once, on the first read of Value, by calling BuildPhrases.
    /// Lazy's default thread-safety mode runs the factory only once, even if several threads read
    /// it at the same moment, and every caller then gets the same instance. If the factory throws,
    /// that exception is cached and rethrown on every later read. Because the call waits until
    /// first use, IssuePhrases, which is declared further down, is already assigned when the
    /// factory runs, unless Value is read from inside another static initializer. An eager call
    /// placed here would run before IssuePhrases is assigned.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> LazyPhrases = new(BuildPhrases);

    /// <summary>
    /// Uses the same deferred, run-once pattern for the resource map, which BuildResources builds
    /// on the first read of Value. The stored type is IReadOnlyDictionary, so readers get a
    /// read-only view of what the builder returns. As with LazyPhrases, an exception from the
    /// builder is cached and rethrown on each later read.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> LazyResources =
        new(() => BuildResources());

    // Issue phrases, followed by the check-tree layer / state labels and the
    // fix suggestions.
    private static readonly (string Key, string Text)[] IssuePhrases =
    [
        ("outerSelfX", "外切轮廓自交 {0} 处（首处约 ({1}, {2}) mm）：不是单一闭合、无自交外环；原路径保留，请回到外形编辑修正"),
        ("outerMulti", "外切轮廓有 {0} 个分离外环：本轮外切只支持单一外环——请选择其中一个、拆为独立实例或返回修正（不自动取第一个或最大的环）"),
        ("outerOverlap", "自绘外框的外环 {0} 与 {1} 相互重叠（约 {2} mm²）{3}：不自动并成一个外形——请在“自绘外框（2D）”里选中多余的环删除，或选中后明确“合并重叠外环”"),
        ("outerOverlap.inside", "自绘外框的外环 {0} 与 {1} 一个套在另一个里{2}：不自动并成一个外形——请在“自绘外框（2D）”里选中多余的环删除，或选中后明确“合并重叠外环”"),
        ("outerOverlap.count", "（共 {0} 处）"),
        ("outerNone", "没有可用的外切轮廓"),
        ("outerNone.src", "没有外切轮廓来源"),
        ("libMissing", "外框库条目「{0}」不在本模板资源中或资源文件校验不符：不改用别的外形、不静默换图"),
        ("srcMissing", "外切轮廓来自 SVG，但规范化路径缺失（原输入保留；重新导入同一文件可恢复）"),
        ("outerHoles", "外切轮廓含内孔：本轮外切模不支持内切孔（不把空区填成实体，也不忽略孔）"),
        ("spike", "外切轮廓在 ({0}, {1}) 有 {2}° 的极短回折（边长 {3} mm）：可能是意外毛刺；本软件不改你的源轮廓"),
        ("cavNarrow", "切出轮廓在 ({0}, {1}) 附近有窄于 {2} mm 的细颈：这部分材料容易断开、难以取出（本模板候选提示；轮廓保持不变，不删细节）"),
        ("edgeBudget", "外框与印纹展开后共 {0} 条边，超过本模板预算 {1}：不偷偷降低精度（请简化路径）"),
        ("edgeGrip", "刃口过渡高 hb 大于主壁可用高度 H−hg：过渡按 H−hg 截止（实际几何与读数一致）"),
        ("baseNone", "切出轮廓按单侧配合 {0} mm 内缩后没有底板：stamp 无法生成（不暗改配合量或外形）"),
        ("baseSplit", "stamp 底板内缩后分裂成 {0} 块（最小一块约 {1} mm²，在 ({2}, {3})）：不能只取最大块——请加宽对应部位或减小配合量"),
        ("baseLoss", "切出轮廓在 ({0}, {1}) 附近约 {2} mm² 没有底板覆盖（内缩后局部消失，例如细尾）：压印不到这一部分"),
        ("baseNeck", "stamp 底板在 ({0}, {1}) 附近窄于 {2} mm（约 {3} mm²）：细颈部位较弱（本模板候选提示）"),
        ("handleOut", "握柄（含根部加强）半径 {0} mm 装不进 stamp 底板（最大内切半径 {1} mm，在 ({2}, {3})）：握柄会伸出底板——请减小握柄直径／根部加强或加大切出尺寸（不暗改设计）"),
        ("handleLow", "压印到位时握柄顶 Z＝{0} 不高于切模顶 Z＝{1}：手指难以按到握柄（本模板候选提示；不是实物抓握结论）"),
        ("txtLong", "文字「{0}」有 {1} 个 Unicode 标量，超过单行上限 {2}：原文保留，不截字、不自动换行"),
        ("glyphMissing", "文字「{0}」中 {1}（字体缺字）：不生成方框或替代字形；原文保留"),
        ("patOverlap", "印纹有重叠：按实际布尔并集成形（并集面积 {0} mm²，各条目面积和 {1} mm²；不重复计体积、不留内部重复面）"),
        ("patEmpty", "S02 压印器没有内部印纹：stamp 只有平底板（可在“图案与文字”添加成套图案、自绘或文字）"),
        ("patOut", "印纹有 {0} mm² 超出 stamp 底板（在 ({1}, {2}) 附近）：不静默裁掉——请移动、缩小图案或适配到新框"),
        ("patMargin", "印纹距底板外缘不足边余 m＝{0} mm（越界 {1} mm²，在 ({2}, {3}) 附近）：工作纹须位于底板可承载区域内"),
        ("lineThin", "印纹条目「{0}」线宽 {1} mm 细于本模板候选最细特征 {2} mm{3}：可能打印不出——不自动加粗；可明确加粗（先看旧值、新值与影响）、改用全局线宽，或回到源文件修改"),
        ("lineThin.src", "（源文件线宽 {0} mm，导入时如实保留）"),
        ("patThin", "印纹在 ({0}, {1}) 的一块整体细于本模板候选最细特征 {2} mm（{3} mm²）：可能打印不出（不自动加粗或删除）"),
        ("patNeck", "印纹在 ({0}, {1}) 附近有细于 {2} mm 的局部（约 {3} mm²）：细部可能打印不清（本模板候选提示）"),
        ("patIsland", "印纹在 ({0}, {1}) 有很小的独立块（{2} mm²）：它连到底板，但可能断开（本模板候选提示）"),
        ("fitHit", "stamp {0}在{1}{2}下越出切出轮廓、与 cutter 刃口／主壁确定穿插{3}：完成与输出被拦下，不自动挪位或改配合量"),
        ("fitHit.over", "（越出约 {0} mm）"),
        ("fitPoss", "stamp {0}在{1}{2}的误差域内同时存在分离与穿插位姿{3}——未确认，不按名义值判通过"),
        ("fitPoss.witness", "（见证：({0}, {1}) 净距 {2}；({3}, {4}) 越出 {5}）"),
        ("fitUnconf", "stamp 在{0}{1}的误差域内界未收敛（预算内既证不出全部分离、也找不到穿插见证）——未确认"),
        ("fitTouch", "stamp 底板在{0}下与切出轮廓名义接触（不是干涉，也没有间隙；单侧净距 0，按 1e-7 mm 计算误差判零）：不等于顺畅进入、承力可靠或打印配合通过"),
        ("notAligned", "stamp 在{0}下整片位于 cutter 之外（与握边外缘相距 {1} mm）：未对准／定位不满足——不会进入切模，也不报“内腔穿透”；对位值保持用户输入，不吸附回中心"),
        ("fit.at", "对位 ({0}, {1})"),
        ("fit.err", "（对位误差 ±{0}／±{1}）"),
        ("pathHit", "{0}确定干涉：δ∈{1}{2}{3}——全程失败；终点状态另判，不能互相覆盖"),
        ("pathHit.cover", "（全误差域依据：每个允许位置都与 {0} 的实心材料正体积相交{1}）"),
        ("pathHit.coverEmpty", "；全部可能位置的公共部分退化或为空不排除该证明"),
        ("pathHit.joint", "（连续实体依据：δ∈{0} 时 {1} 是连续的实心材料，每个允许位置都至少与其中一层正体积相交——不表示每个位置都同时穿入每一层）"),
        ("pathHit.poss", "；另有可能干涉 δ∈{0}（两者都保留）"),
        ("pathPoss", "{0}可能干涉（未确认，按测量误差 ±{1}）：δ∈{2}"),
        ("pathPTouch", "{0}可能接触（未确认：误差域外边界恰好贴上，误差域内无穿插）：δ∈{1}"),
        ("pathInput", "过程／对位输入无效（{0}）：配合与机械运动关系未确认——原文保留，不按 0 或旧值计算"),
        ("path.tag", "{0}·{1}·{2}"),
        ("path.iv", "{0}{1}, {2}{3}"),
        ("path.cut", "切模压下"),
        ("path.stamp", "压印器进入／压印"),
        ("path.stampUp", "提起压印器"),
        ("path.cutUp", "提起切模"),
        ("path.obj.sp", "承托面（刚性）"),
        ("path.obj.ob", "刚性障碍"),
        ("path.obj.cutter", "外切模"),
        ("path.obj.mat", "目标材料（预期切压）"),
        ("path.hold", "（切模保持）"),
        ("path.allHit", "全程另有确定干涉"),
        ("refUnk", "{0}{1}：静态与过程关系都未核对（不当作不存在、不用旧值；其它对象照常检查）"),
        ("refUnk.unk", "已采用但尺寸未知"),
        ("refUnk.unrec", "已采用但来源未记录／待确认"),
        ("refUnk.size", "已采用但尺寸未输入"),
        ("refUnk.bad", "已采用但输入无效"),
        ("matOff", "目标材料未采用：材料作用未核对（可继续设计几何合法裸件；不保留材料适用结论）"),
        ("matUnk", "目标材料{0}：材料作用未核对（休眠的厚度不作为当前事实；已保留的凸出 d＝{1} 保持）{2}"),
        ("matUnk.demo", "；诊断目标位置按演示值 B＝5 展示（不是材料结论）"),
        ("depthGoal", "印纹凸出 d＝{0} 不小于目标材料厚 D＝{1}：浅印目标 0＜d＜D 明确不满足（不是“已压透”或实物结论）——请减小 d、明确不采用材料，或改材料参考"),
        ("depthUnconf", "印纹凸出 d＝{0} 落在材料厚误差域 {1}…{2} 内：浅印目标未确认"),
        ("noImprint", "诊断位置 B＝{0} 时纹尖 Z＝{1} 不低于材料表面 D＝{2}：名义上没有压入（只是该假设位置）"),
        ("cutterLow", "切模总高 H＝{0} 不高于目标材料厚 D{1}＝{2}：cutter 不能完整切过材料（目标明确不满足）"),
        ("cutterLow.err", "＋误差"),
        ("gripLow", "握边下缘 Z＝H−hg＝{0} 低于材料表面 {1}：切到底时握边会压到切口外的材料（本模板候选提示）"),
        ("demoPos", "目标材料厚未知：诊断目标位置按演示值 B＝5 展示（不是材料结论）"),
        ("press.note", "名义几何压入 p＝{0}（只说明假设位置，不是自动限深）"),
        ("meshInvalid", "{0}网格自检不通过：{1}"),
        ("island", "{0}有 {1} 个分离实体（一个制造成员必须是一个实体）"),
        ("def90", "尺寸超过默认推荐 90（{0} mm）：合法自定义照常完成、保存与普通导出；不截断、不缩放；当前设备资格按本次输出姿态另判"),
        ("def90.union", "；正常使用并集 {0}"),
        ("geoRule", "生成规则 {0} 未知：不按当前规则猜测、不重建"),
        ("internal", "内部错误：{0}（请报告此组合）"),
        ("range", "{0}：{1}"),
        ("realUnverified", "实物待验证：真实切割、压印、脱模、抓握、清洁与食品接触都不在软件检查范围（没有实物记录不阻止合法完成、保存与普通输出）"),
        ("useUnverified", "用途、清洁与接触条件未经实物验证：软件只检查几何，不对用途与接触条件下结论"),
        ("svgAdopt", "SVG「{0}」含会舍弃或改变的内容（{1}）：需要明确“只采用受支持部分”后才进入草稿"),
        // Check-tree layer and state labels.
        ("lay.geom", "打印实体"),
        ("lay.content", "内容与印迹方向"),
        ("lay.fit", "切模与压印器配合"),
        ("lay.path", "机械运动（切压与进退）"),
        ("lay.mat", "材料作用目标"),
        ("lay.mfg", "当前设备资格"),
        ("lay.ck", "软件检查记录"),
        ("lay.real", "实际打印／切压／用途记录"),
        ("st.ok", "成立"),
        ("st.partial", "部分（有未确认或提示）"),
        ("st.bad", "不成立"),
        ("st.unknown", "未确认"),
        ("st.off", "未采用（未核对）"),
        ("st.na", "不适用"),
        ("st.unverified", "待实物验证"),
        ("st.record", "有记录"),
        ("st.out", "放不下"),
        ("st.pend", "处理中（结果过期）"),
        ("st.none", "无记录"),
        ("st.touch", "名义接触（不是干涉，也没有间隙）"),
        // Fix suggestions.
        ("fix.verified", "已按完整组合重新校验"),
        ("fix.fitHit", "对位改回中心 (0, 0)"),
        ("fix.depthGoal.d", "印纹凸出 d 改为 {0}"),
        ("fix.depthGoal.off", "明确不采用目标材料（材料作用改为未核对）"),
        ("fix.lineThin.bold", "把条目「{0}」加粗到 {1} mm（源宽 {2} mm 保留；先看旧值、新值与面积、体积变化）"),
        ("fix.lineThin.global", "条目「{0}」改用全局印纹宽 {1} mm（源宽 {2} mm 保留）"),
        ("fix.edgeGrip", "刃口过渡高改为 {0}（＝H−hg）"),
        ("fix.patFit", "适配到新框：印纹整体缩放改为 {0}%（先预览再确认）"),
        ("fix.handleOut", "握柄直径改为 {0} mm"),
        ("fix.cutterLow", "切模总高 H 改为 {0} mm")
    ];
}
