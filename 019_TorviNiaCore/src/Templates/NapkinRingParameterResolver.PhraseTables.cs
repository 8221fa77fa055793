/*
 * Declares the fixed vocabulary of NapkinRingParameterResolver: small groups of parameter keys,
 * public ordered lists of layer, state, relation, phase and dimension codes, and four key/value
 * tables of Chinese interface text. Many list entries pair with phrase keys by prefix, so "geom"
 * in Layers matches "lay.geom" and "lay.short.geom", and "sep" in RelationKeys matches "rel.sep".
 * Only the arrays and lists are built at type initialization. The two Lazy fields at the end run
 * BuildPhrases and BuildResources on the first read of their Value. Renaming one side of a pair,
 * or adding a code without its phrase, leaves that code without matching text.
 */
namespace TorviNia.Core.Templates;

public static partial class NapkinRingParameterResolver
{
    /// <summary>
    /// Record kinds. Each has a "real.{kind}" name and a "rec.{kind}.*" set in BasePhrases, so
    /// "fit" gives "real.fit" and "rec.fit.stale". The "rec.ck.*" family also exists in BasePhrases
    /// but has no entry in this list.
    /// </summary>
    private static readonly string[] RealKinds = ["pr", "fit", "us"];
    /// <summary>
    /// Condition keys labelled under "evsub.chk." plus the part after the dot: "q.m" →
    /// "evsub.chk.m" and "k.rmin" → "evsub.chk.rmin". "q.m" also appears in PlaqueBaseKeys, so
    /// joining both groups yields it twice.
    /// </summary>
    private static readonly string[] CheckConditionKeys = ["q.m", "k.rmin"];
    /// <summary>
    /// Labels for these keys are "evsub.content." plus the whole key, with the prefix kept: "i.rot"
    /// → "evsub.content.i.rot" and "k.w" → "evsub.content.k.w".
    /// </summary>
    private static readonly string[] ArtTransformKeys = ["i.dx", "i.dy", "i.sc", "i.rot", "k.w"];
    /// <summary>
    /// The first seven map to "evsub.plaque." plus the part after "q.", so "q.W" → "evsub.plaque.W"
    /// and "q.bn" → "evsub.plaque.bn". The last, "q.m", has no plaque label; its only match is
    /// "evsub.chk.m".
    /// </summary>
    private static readonly string[] PlaqueBaseKeys = ["q.W", "q.H", "q.tp", "q.ov", "q.rw", "q.rh", "q.bn", "q.m"];
    /// <summary>
    /// One declaration creates two fields. TicketKeys map like the plaque keys ("q.nt" →
    /// "evsub.plaque.nt"). NapkinCommonKeys map to "evsub.nk." plus the suffix ("nk.eD" →
    /// "evsub.nk.eD").
    /// </summary>
    private static readonly string[] TicketKeys = ["q.rc", "q.nt"],
        NapkinCommonKeys = ["nk.L", "nk.x", "nk.y", "nk.eD", "nk.ex", "nk.ey", "nk.ez"];
    /// <summary>
    /// One shared empty map that compares keys ordinally and case-sensitively. It is typed as
    /// IReadOnlyDictionary, so code holding this field gets no Add through that interface, and the
    /// same instance serves wherever an empty map of this type is wanted.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoRaw = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// All nine layers in display order. The numbers 1 to 9 in the "lay.*" StatusPhrases follow
    /// this order, so "geom" is labelled with 1 and "real" with 9. The property is get-only, so
    /// every read returns the same list instance.
    /// </summary>
    public static IReadOnlyList<string> Layers { get; } = ["geom", "tex", "net", "model", "tgt", "path", "mfg", "ck", "real"];
    /// <summary>
    /// Holds the first six entries of Layers in the same order, stopping before "mfg", "ck" and
    /// "real". It is a separate literal, so a change to Layers is not carried over here.
    /// </summary>
    public static IReadOnlyList<string> StatusLineLayers { get; } = ["geom", "tex", "net", "model", "tgt", "path"];
    /// <summary>
    /// Holds the first seven entries of Layers, which is StatusLineLayers plus "mfg"; "ck" and
    /// "real" are left out. Like StatusLineLayers, it must be edited by hand whenever Layers
    /// changes.
    /// </summary>
    public static IReadOnlyList<string> CheckSummaryLayers { get; } = ["geom", "tex", "net", "model", "tgt", "path", "mfg"];
    /// <summary>
    /// Eleven state codes. Each has an "st.{code}" label in StatusPhrases, such as "pend" →
    /// "st.pend" and "unverified" → "st.unverified".
    /// </summary>
    public static IReadOnlyList<string> StateValues { get; } =
        ["ok", "partial", "bad", "unknown", "off", "na", "unverified", "record", "out", "pend", "none"];
    /// <summary>
    /// Nine relation codes. Each has a "rel.{code}" label in StatusPhrases, with the same camel
    /// case, such as "possTouch" → "rel.possTouch". "off" and "out" also occur in StateValues, but
    /// there they pair with "st.off" and "st.out", which carry different text.
    /// </summary>
    public static IReadOnlyList<string> RelationKeys { get; } =
        ["sep", "touch", "possTouch", "unconf", "pen", "unk", "off", "idle", "out"];
    /// <summary>
    /// Three phases in sequence. Each has both a short "phase.{p}" name and a longer "mover.{p}"
    /// description in StatusPhrases, so "hold" has "phase.hold" and "mover.hold".
    /// </summary>
    public static IReadOnlyList<string> Phases { get; } = ["app", "hold", "out"];
    /// <summary>
    /// Six dimension groups, each with a "dim.{g}" label in StatusPhrases ("ref" → "dim.ref").
    /// "tex" and "net" also appear in Layers, but their "dim.*" labels differ from the "lay.*"
    /// ones.
    /// </summary>
    public static IReadOnlyList<string> DimensionLayers { get; } = ["tool", "net", "root", "tex", "ref", "out"];
    /// <summary>
    /// Two switch keys, both ending in ".use". "nk.use" has the short label "ev.short.nk.use" in
    /// BasePhrases; "tr.use" has no key of its own in these tables.
    /// </summary>
    public static IReadOnlyList<string> UseSwitchKeys { get; } = ["nk.use", "tr.use"];
    /// <summary>
    /// Eight switchable settings. Each has a "switch.key.{key}" label in BasePhrases, such as
    /// "t1.f" → "switch.key.t1.f". "switch.key.preset" also exists there but is not part of this
    /// list.
    /// </summary>
    public static IReadOnlyList<string> DimensionKeys { get; } =
        ["style", "h.sh", "k.pol", "i.src", "i.lib", "t1.f", "t1.on", "i.on"];

    /// <summary>
    /// General interface text as (key, value) pairs. It is an array of tuples, not a dictionary, so
    /// nothing here rejects a repeated key. Values containing {0}, {1}… are composite format
    /// strings. If the text changes, the slot numbers must stay, and a literal brace would need
    /// doubling if the value is passed to string.Format. Many entries, such as "field.format" and
    /// "field.range", say that an invalid input keeps its original text instead of becoming 0, an
    /// old value or a clamped value.
    /// </summary>
    private static readonly (string Key, string Value)[] BasePhrases =
    {
        ("field.required", "请输入数值（必填）"),
        ("field.format", "格式错误：「{0}」不是有限数字（原文保留，不改成 0 或旧值）"),
        ("field.range", "超出本轮候选支持域 {0}…{1}{2}（原值保留，不夹成合法值；90 mm 只是默认推荐）"),
        ("dormant", "{0}（休眠，不参与当前生成）：{1}"),
        ("content.unreadable", "{0}的内容无法读取（原文保留，不当作空内容）"),
        ("content.unreadableItems", "图案条目无法读取（原文保留，不当作没有图案）"),
        ("hole.circle", "圆孔"), ("hole.ellipse", "椭圆孔"),
        ("pol.pos", "凸字"), ("pol.neg", "凹字"),
        ("font.sans", "内置黑体"), ("font.serif", "内置宋体"),
        ("am.auto", "自动适配"), ("am.manual", "手动"),
        ("layout.c", "居中"), ("layout.lr", "左右图文"), ("layout.tb", "图上字下"),
        ("isrc.lib", "基础图案"), ("isrc.draw", "自绘"), ("isrc.svg", "导入 SVG"),
        ("refsrc.demo", "示例"), ("refsrc.meas", "用户提供的测量"), ("refsrc.unk", "存在但尺寸未知"), ("refsrc.unrec", "来源未记录／待确认"),
        ("nksh.cyl", "圆柱"), ("nksh.ell", "椭圆柱"),
        ("cov.full", "整束均匀完整"), ("cov.part", "只测到一段"),
        ("kn.none", "无"), ("kn.known", "尺寸已知"), ("kn.unk", "有但尺寸未知"),
        ("zm.auto", "环深中点"), ("zm.manual", "手动"),
        ("ref.nk", "餐巾束包络"), ("ref.tr", "描摹参考图"),
        ("ref.nk.what", "穿入用途"), ("ref.tr.what", "观察"),
        ("nk.why.unk", "已采用但尺寸未知（旧值休眠，不给确定结论）"),
        ("nk.why.unrec", "来源未记录／待确认（不按数值猜成示例，不给确定结论）"),
        ("nk.why.bad", "尺寸输入无效（原文保留，不给确定结论）"),
        ("nk.why.blank", "尺寸未填写（关系未核对，不给确定结论）"),
        ("evmat.other", "其他"),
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
        ("svg.loss.openFill", "开放路径的填充（SVG 会隐式闭合；本轮不自动闭合，未计入）"),
        ("svg.loss.capJoin", "描边端点／转角不是圆端圆角（按圆端圆角扩宽，边缘形状会变）"),
        ("svg.keepFill", "{0} 填充"), ("svg.keepStroke", "{0} 描边（线条图案，宽 {1} 用户单位）"),
        ("svg.openFill", "开放子路径 {0} 条的填充未计入"),
        ("svg.openFillDiag", "开放子路径的填充不自动闭合、未计入"),
        ("svg.strokeLine", "描边按线条图案扩宽（圆端圆角；开放路径不首尾相连）"),
        ("svg.capJoin", "端点 {0}／转角 {1} 按圆端圆角扩宽"),
        ("svg.capJoinDiag", "描边端点／转角按圆端圆角扩宽"),
        ("svg.noPaint", "开放路径既无填充也无描边：不可见，未计入"),
        ("svg.fileEl", "（文件）"),
        ("svg.none", "没有可制造的内容（没有受支持的填充或描边）：不采用"),
        ("svg.needUnit", "SVG 根元素没有绝对单位：请在采用前选择单位，或明确“按允许域放下”（不按屏幕像素猜测）"),
        ("svg.adoptLine", "只采用 {0}；{1} 不进入模型"),
        ("svg.unit", "{0}（1 单位＝{1} mm）"),
        ("switch.style.title", "切换款式：{0} → {1}"),
        ("switch.style.toPlain", "牌头、根部与牌面内容休眠保留（姓名「{0}」、图案 {1} 条）；不留隐藏牌头或第二 body"),
        ("switch.style.fromPlain", "牌头、根部与牌面内容退出休眠，按当前字段完整重算"),
        ("switch.style.other", "牌头轮廓换成{0}；根部、字图可用区与自动字高按新轮廓重算"),
        ("switch.style.member", "仍是同一个 body 成员（不新增、不退休成员）"),
        ("switch.hole.title", "切换孔形：{0} → {1}"),
        ("switch.hole.line", "孔 {0} → {1}：不是等价的表示切换，另一孔形字段休眠保留"),
        ("switch.hole.redo", "环外包络、牌头下缘与根部按新孔重算；参考关系另判"),
        ("switch.pol.title", "切换字图极性：{0} → {1}"),
        ("switch.pol.neg", "字图切入牌面，残厚与根部按实际切除重算"),
        ("switch.pol.pos", "字图沿 +Z 凸起；总深仍取 max(L, tp＋h)"),
        ("switch.isrc.title", "切换图案来源：{0} → {1}"),
        ("switch.isrc.line", "当前条目休眠保留在原命名空间；新来源的条目各有自己的身份"),
        ("switch.graphic.title", "换基础图案：{0} → {1}"),
        ("switch.graphic.line", "新图案等比适配（只缩放，不压扁）；条目在 {0} 命名空间"),
        ("switch.graphic.missing", "基础图案「{0}」的资源不可用（文件缺失或校验不符）：不改用别的图案，草稿只记下所选图案"),
        ("switch.font.title", "替换字体：{0} → {1}"),
        ("switch.font.line", "预览：实际字高 {0} → {1} mm；姓名、字腔和尺寸按新字体重算，不静默回退"),
        ("switch.name.on.title", "启用姓名"), ("switch.name.off.title", "关闭姓名"),
        ("switch.name.on", "原文、字体与排版参数恢复生效"),
        ("switch.name.off", "原文「{0}」、字体与排版参数休眠保留（不制造默认姓名）"),
        ("switch.ion.on.title", "启用图案层"), ("switch.ion.off.title", "关闭图案层"),
        ("switch.ion.on", "图案条目恢复生效（{0} 条）"),
        ("switch.ion.off", "图案条目、填充规则与身份休眠保留（{0} 条）"),
        ("switch.records", "已链接记录（{0}）按各自条件重新判断（原记录保留）"),
        ("switch.envelope", "打印包络：{0} → {1}"),
        ("switch.after.ok", "切换后几何可生成（检查结论以切换后的读数为准）"),
        ("switch.after.errors", "切换后需处理：{0}"),
        ("switch.cancel", "取消则保持原完整结果"),
        ("switch.confirm", "确认改为{0}"), ("switch.confirmToggle", "确认{0}"),
        ("switch.label", "{0} → {1}"),
        ("switch.key.style", "款式"), ("switch.key.h.sh", "孔形"), ("switch.key.k.pol", "字图极性"),
        ("switch.key.i.src", "图案来源"), ("switch.key.i.lib", "基础图案"), ("switch.key.i.on", "图案层"),
        ("switch.key.t1.on", "姓名"), ("switch.key.t1.f", "字体"),
        ("switch.key.preset", "候选预设"),
        ("switch.preset.title", "换候选预设：{0} {1}"),
        ("switch.preset.confirm", "确认换为 {0}"),
        ("switch.preset.custom", "自定义"),
        ("switch.preset.line", "候选预设：{0} → {1} {2}（本轮设计细化／候选）"),
        ("switch.preset.body", "环孔与款式：{0} → {1}（同一个 body，成员与编号不变）"),
        ("switch.preset.art", "字图：{0} → {1}"),
        ("switch.preset.keepDraw", "（你自绘的 {0} 条自绘内容保留）"),
        ("switch.preset.keep", "保留：已采用或实测的餐巾束参考、输出姿态、四类记录的填写（记录按新几何重新判断，不自动重新链接）"),
        ("switch.preset.import", "正在进行的素材导入将作废（不写入资源表与草稿）"),
        ("switch.preset.edit2d", "二维内容会话里尚未采用的内容不受影响（换预设前请先采用或放弃）"),
        ("switch.use.on", "重新采用{0}：{1}立即重新检查（原值原样保留）"),
        ("switch.use.off", "不采用{0}：原值休眠保留；{1}变为未核对（不是通过）"),
        ("switch.show.on", "{0}显示开启：只控制观察，隐藏不关闭检查"),
        ("switch.show.off", "{0}显示关闭：只控制观察，隐藏不关闭检查"),
        ("label.hole.circle", "圆孔 ⌀{0}"), ("label.hole.ellipse", "椭圆孔 {0}×{1}"), ("label.outer", "{0} · {1}"),
        ("label.graphic", "图案「{0}」"), ("label.items", "{0} 条图案"), ("label.text", "「{0}」"), ("label.artNone", "无字图"),
        ("id.why.missing", "存档未记录生成规则（不按当前规则猜测）"),
        ("id.why.unknownRule", "记录为未知生成规则 {0}（不按当前或旧规则猜测覆盖）"),
        ("id.why.sig.missing", "保存签名缺失：不以重算签名补上、不重签历史"),
        ("id.why.sig.null", "保存签名为 null：不以重算签名补上、不重签历史"),
        ("id.why.sig.empty", "保存签名为空字符串：不以重算签名补上、不重签历史"),
        ("id.why.sig.invalid", "保存签名格式无效（「{0}」）：不以重算签名补上、不重签历史"),
        ("id.why.mismatch", "签名不符：保存签名 {0} 不能由记录的生成规则按保存的参数重建（重建得到 {1}；不以重算签名覆盖保存签名）——原参数、历史与记录保留，只限制这一实例的输出"),
        ("id.why.invalid", "当前检查下结构无效"),
        ("id.why.resource", "活动原始素材缺失：{0}（不能依源重建、不补造签名；保存的成员网格仍可显式使用）"),
        ("id.why.pending", "旧几何已按记录的生成规则 {0} 重建并核对签名；当前规则 {1} 生成结果不同，需确认迁移"),
        ("id.idOnly", "只确认生成身份（几何与签名不变）"),
        ("id.preview", "视口显示的是当前规则预览；确认迁移前不得按这份新几何输出"),
        ("id.state.normal", "生成身份正常"),
        ("id.state.pending", "几何待迁移"),
        ("id.state.unknown", "几何身份无法确定"),
        ("id.state.invalid", "结构无效"),
        ("st.itemSep", "，"), ("status.item", "{0} {1}"),
        ("ev.na", "不适用／未采用"), ("ev.unk", "未输入"), ("ev.noGeo", "无有效几何"),
        ("ev.notSaved", "（旧记录未保存）"), ("ev.raw", "「{0}」（无效原文）"),
        ("ev.yes", "是"), ("ev.no", "否"), ("ev.deg", "{0}°"), ("ev.on", "开"), ("ev.off", "关"),
        ("ev.group", "{0}：{1}"), ("ev.change", "{0} {1} → {2}"), ("ev.changes", "记录时 → 当前：{0}"),
        ("ev.detail", "{0}：{1}"), ("ev.digest", "摘要 {0}"),
        ("ev.geoChanged", "{0}已变化（技术详情：签名 {1} → {2}）"),
        ("ev.missing", "历史条件不完整：记录没有保存 {0}（不按当前值倒填；适用性待确认）"),
        ("ev.missingAlso", "另：记录缺少 {0}"),
        ("ev.unreadable", "记录没有可读的条件快照"), ("ev.hashMismatch", "记录快照校验不符"),
        ("ev.format", "记录格式 {0} 无法识别（未知或更新的格式：保留记录，不按当前规则猜测）"),
        ("ev.labelWhy", "{0}（{1}）"), ("ev.noSnapshot", "（没有可读的条件快照）"), ("ev.condText", "记录格式 1 · {0} 项 · {1}"),
        ("ev.oldRule", "旧检查口径（{0}）：当时结论保留原文；当前结果按{1}另算，不自动重签"),
        ("ev.ruleName", "F33 检查口径 {0}"), ("ev.ckRuleMissing", "检查口径未记录"), ("ev.ckRuleNote", "（{0}；当时结论保留原文，不自动重签）"),
        ("ev.software", "软件检查记录只说明链接时软件检查的条件与结论；不是实物证据，不计入实物通过"),
        ("evsub.diff", "{0} {1} → {2}"), ("evsub.item", "{0} {1}"),
        ("evsub.bore.sh", "孔形"), ("evsub.bore.fo", "内圆润"), ("evsub.bore.D", "内径"),
        ("evsub.bore.A", "长轴"), ("evsub.bore.B", "短轴"), ("evsub.bore.L", "环深"),
        ("evsub.bore.t", "壁厚"), ("evsub.bore.rf", "圆润半径"),
        ("evsub.plaque.style", "款式"), ("evsub.plaque.W", "牌宽"), ("evsub.plaque.H", "牌高"),
        ("evsub.plaque.tp", "牌厚"), ("evsub.plaque.ov", "搭接"), ("evsub.plaque.rw", "根部目标"),
        ("evsub.plaque.rh", "根部高"), ("evsub.plaque.bn", "根部凹口"), ("evsub.plaque.rc", "圆角"),
        ("evsub.plaque.nt", "票券凹口"),
        ("evsub.content.lay", "构图"), ("evsub.content.pol", "极性"), ("evsub.content.items", "图案条目（内容摘要）"),
        ("evsub.content.n", "条目数"), ("evsub.content.text", "姓名"), ("evsub.content.font", "字体"), ("evsub.content.am", "字高模式"),
        ("evsub.content.i.dx", "图案偏移 X"), ("evsub.content.i.dy", "图案偏移 Y"), ("evsub.content.i.sc", "图案缩放"),
        ("evsub.content.i.rot", "图案旋转"), ("evsub.content.k.w", "线宽"),
        ("evsub.content.t1.sp", "字距"), ("evsub.content.t1.dx", "姓名偏移 X"), ("evsub.content.t1.dy", "姓名偏移 Y"),
        ("evsub.content.t1.h", "手动字高"), ("evsub.content.t1.hmin", "字高下限"),
        ("evsub.content.bd.w", "边框宽"), ("evsub.content.bd.i", "边框内缩"),
        ("evsub.content.k.h", "凸高"), ("evsub.content.k.d", "凹深"),
        ("evsub.chk.m", "内容边距"), ("evsub.chk.rmin", "最小残厚"),
        ("evsub.nk.sh", "截面"), ("evsub.nk.cov", "测量范围"), ("evsub.nk.kn", "粗段"),
        ("evsub.nk.D", "束直径"), ("evsub.nk.A", "长轴"), ("evsub.nk.B", "短轴"), ("evsub.nk.ang", "转角"), ("evsub.nk.L", "长度"),
        ("evsub.nk.x", "偏移 X"), ("evsub.nk.y", "偏移 Y"), ("evsub.nk.eD", "直径误差"),
        ("evsub.nk.ex", "中心误差 X"), ("evsub.nk.ey", "中心误差 Y"), ("evsub.nk.ez", "轴向误差"),
        ("evsub.nk.s0", "已测段起点"), ("evsub.nk.s1", "已测段终点"), ("evsub.nk.kp", "粗段起点"),
        ("evsub.nk.kl", "粗段长"), ("evsub.nk.kd", "粗段直径"),
        ("evsub.mv.zm", "目标中心"), ("evsub.mv.g", "起点距离"), ("evsub.mv.zc", "目标 Z"),
        ("evsub.out.pose", "姿态"), ("evsub.out.rot", "转角"),
        ("ev.short.geo.body", "餐巾环签名"),
        ("ev.short.x.bore", "环"), ("ev.short.x.plaque", "牌头"), ("ev.short.x.content", "字图"), ("ev.short.x.chk", "检查条件"),
        ("ev.short.nk.use", "采用餐巾束"), ("ev.short.nk.src", "来源"), ("ev.short.x.nk", "餐巾束"),
        ("ev.short.x.mv", "过程"), ("ev.short.x.out", "输出姿态"), ("ev.short.x.fx", "夹具"), ("ev.short.pr.mat", "材料"),
        ("ev.short.pr.dev", "设备"), ("ev.short.pr.proc", "工艺"), ("ev.short.fit.cloth", "餐巾"), ("ev.short.fit.how", "方式"),
        ("ev.short.us.how", "使用"), ("ev.short.us.clean", "清洗"),
        ("rec.ck.unverified", "无软件检查记录"), ("rec.ck.record", "软件检查记录适用于当前条件"), ("rec.ck.oldrule", "软件检查记录为旧检查口径（条件未变；当前结果另算）"), ("rec.ck.stale", "软件检查记录已失效"), ("rec.ck.incomplete", "软件检查记录条件不完整／待确认"), ("rec.ck.na", "不适用"),
        ("rec.pr.unverified", "无实际打印记录"), ("rec.pr.record", "实际打印记录适用于当前几何与打印条件"), ("rec.pr.stale", "实际打印记录不适用于当前条件"), ("rec.pr.incomplete", "实际打印记录条件不完整／待确认"), ("rec.pr.na", "不适用"),
        ("rec.fit.unverified", "待实物验证（无实际餐巾穿入记录）"), ("rec.fit.record", "实际餐巾穿入记录适用于当前几何与参考条件"), ("rec.fit.stale", "实际餐巾穿入记录已失效／不适用于当前条件"), ("rec.fit.incomplete", "实际餐巾穿入记录历史条件不完整／待确认"), ("rec.fit.na", "不适用"),
        ("rec.us.unverified", "无持续使用／清洗观察记录"), ("rec.us.record", "持续使用记录适用于当前几何"), ("rec.us.stale", "持续使用记录已失效／不适用于当前条件"), ("rec.us.incomplete", "历史条件不完整／当前适用性待确认"), ("rec.us.na", "不适用"),
        ("rec.hint.record", "适用"), ("rec.hint.stale", "已失效"), ("rec.hint.incomplete", "待确认"), ("rec.hint.unverified", "无记录"), ("rec.hint.na", "不适用"), ("rec.hint.oldrule", "旧口径"),
        ("real.pr", "实际打印"), ("real.fit", "实际餐巾穿入／取下"), ("real.us", "持续使用／清洗"),
        ("real.has", "有记录：{0}"), ("real.pending", "（{0}待验证）"), ("real.staleAlso", "{0}记录失效或待确认"), ("real.staleOnly", "{0}记录失效或待确认"),
    };

    /// <summary>
    /// Problem messages, keyed without a table prefix ("range", "boreHit"). Dotted keys such as
    /// "boreHit.mid", "nkPos.pen" or "rootGap.float" sit next to their base key and hold related
    /// wording. Several messages need four or more arguments in a fixed order; "boreHit" uses {0}
    /// to {3}, and "nkHit" uses {0} to {3} with no gaps. The wording repeatedly states what is not
    /// done automatically (no clamping, cutting, filling or silent font change), so text edits
    /// should keep those statements intact.
    /// </summary>
    private static readonly (string Key, string Value)[] IssuePhrases =
    {
        ("range", "{0}：{1}"),
        ("ellSwap", "椭圆长轴 {0} 小于短轴 {1}：长轴不小于短轴（原值保留，不自动对调）"),
        ("ellExtreme", "椭圆长短轴比 {0} 超过本轮支持域 {1}：不圆化、不改短轴"),
        ("filBig", "内圆润半径 {0} 不满足 2r＜L（环深 {1}）：两口圆润相遇，没有中段"),
        ("filBig.wall", "内圆润半径 {0} 不小于壁厚 {1}：入口吃穿环壁"),
        ("wallThin", "入口剩余壁厚 {0} mm 低于候选提示 {1} mm（真实材料仍保留，不代表强度）"),
        ("plaqueNone", "牌头轮廓在当前参数下没有材料"),
        ("noArea", "牌面扣掉边距、环外缘与根部安全区后没有可用区域：请加大牌头或减小边距（不改环孔来迁就文字）"),
        ("noArt", "图案层已开启但没有可用条目：相当于没有图案（原层保留）"),
        ("lineThin", "「{0}」线宽 {1} mm 低于常用下限 {2} mm：按原值保留，不暗加粗（可明确采用加粗建议）"),
        ("textFit", "姓名「{0}」按候选最低字高 {1} mm 仍放不进可用区：请改短内容、加大牌头或减小边距（不改环孔、不压扁字形）"),
        ("srcMissing", "字体「{0}」不可用：不静默换字体；已保存的可靠几何可显式使用，文本重编辑受限；替换字体要先预览并确认"),
        ("glyphMissing", "姓名缺字：{0}（当前字体「{1}」没有这些字形：不生成方框、不静默换字体）"),
        ("glyphMissing.item", "「{0}」"),
        ("textOut", "手动字高 {0} mm 的姓名超出牌面可用区（实际墨迹 {1}×{2} mm）：手动字高不自动缩小——请改字高、改内容或换自动适配"),
        ("artOverlap", "姓名与图案在牌面上重叠：会并成一块，可能影响阅读"),
        ("noBorder", "边框按当前内缩与宽度没有留下材料：相当于没有边框"),
        ("contentOut", "牌面内容有 {0} mm² 超出牌头轮廓{1}：不裁切、不压缩——请调整内容或牌头"),
        ("contentOut.at", "（约 ({0}, {1})）"),
        ("contentRing", "牌面内容有 {0} mm² 压到环外缘以内：牌头前表面在 Z＝{1}，环体沿 Z 继续，字图在这里没有牌面（不把内容放到环上）"),
        ("marginIn", "牌面内容进入了内容边距带（离边缘、环外缘或根部不足 {0} mm）：几何照常，只是候选提示"),
        ("island", "牌头轮廓分成 {0} 块：一体件不允许游离块（不填缝、不删小块）"),
        ("island.mesh", "{0}网格有 {1} 个分离实体（一体件必须是一个实体；不填缝、不删小块）"),
        ("rootGap", "牌头下缘 Y＝{0} 高于环外缘 Y＝{1}：已脱离 {2} mm，牌头与环没有连接（不自动挪动牌头）"),
        ("rootGap.noJoin", "牌头与环材料没有正面积交集：一体件不成立（不靠中心线、矩形包围盒或物品数判断）"),
        ("rootGap.float", "根部上端 Y＝{0} 没有进入牌头实心部分（根部凹口半径 {1}）：牌头是悬空的"),
        ("rootTangent", "牌头下缘与环外缘只相切（搭接 0）：共一条边或一点不是连接，融合体积 0（不算一体）"),
        ("rootNarrow", "根部实测最窄宽 ≈{0} mm 低于候选下限 {1} mm（真实材料腐蚀求得；这是候选规则，不是载荷测试）"),
        ("rootThin", "根部实测最窄宽 ≈{0} mm 低于目标 {1} mm（候选提示，不是强度结论）"),
        ("boreHit", "{0}：侵入 {1} mm²，约在 ({2}, {3})。不减小孔、不截牌头、不填孔——请减小搭接或圆润"),
        ("boreHit.mid", "牌头／根部侵入设计内孔"),
        ("boreHit.entry", "牌头／根部侵入圆润入口（入口半径放大 {0} mm 后，原本在孔外的根部已在通道内）"),
        ("residThrough", "凹深 {0} mm 已穿底（牌厚 {1}）：本轮不升级为镂空牌头，不提交"),
        ("residZero", "凹深 {0} mm 恰好触底（牌厚 {1}）：局部残厚为 0，不是完整牌面"),
        ("residThin", "局部残厚 {0} mm 低于候选提示 {1} mm"),
        ("rootCut", "凹刻把根部切断或切窄：牌面层实测最窄宽 ≈{0} mm（未加工轮廓 ≈{1} mm），根部只靠 {2} mm 残厚连接——请移动内容或改凸字"),
        ("geoRule", "生成规则 {0} 未知：不按当前规则猜测、不重建"),
        ("txtLong", "姓名「{0}」有 {1} 个 Unicode 标量，超过上限 {2}：原文保留，不截字、不自动换行"),
        ("edgeBudget", "分层轮廓共 {0} 条边，超过本轮预算 {1}：不偷偷降低精度（请简化路径；保留草稿与上次有效结果）"),
        ("meshInvalid", "{0}网格自检不通过：{1}"),
        ("memberMissing", "结构要求的成员 {0} 没有生成"),
        ("def90", "完整 body {0} mm 超过默认推荐 90：合法自定义照常完成、保存与普通导出；不缩回 90/100、不分割；当前设备资格按本次输出姿态另判"),
        ("procInput", "过程输入无效（{0}）：过程关系未确认——原文保留，不按 0 或旧值计算"),
        ("nkOff", "餐巾束未采用：裸件合法，结构已检查，穿入用途未核对（不能写全程无干涉）"),
        ("nkUnk", "餐巾束{0}：穿入关系未确认（旧值休眠；不阻断合法裸件保存与普通导出）"),
        ("nkDemo", "餐巾束是示例包络（D{0}×{1}）：只说明“在此示例条件下”的几何关系，不是“已适配你的餐巾”"),
        ("nkPart", "{0}：{1}"),
        ("nkHit", "{0}{1}确定穿插：进度 {2}（依据：{3}）——这是声明的刚性包络模型结论，不是实际布料结论；可修改设计或明确不再采用该参考，系统不自动解除"),
        ("nkPoss", "{0}可能穿插（未确认）：进度 {1}{2}（依据：{3}）——不是确定干涉，也不能写成全域分离；合法裸件照常完成与输出，限制保留"),
        ("nkPoss.wit", "，允许位姿内{0}"),
        ("nkPTouch", "{0}可能接触（未确认）：进度 {1}"),
        ("nkTouch", "{0}名义接触：进度 {1}（零间隙；不代表实物顺滑）"),
        ("nkPos", "目标位置：束中心不在目标孔内（{0}）：定位不满足，孔余量读数不成立"),
        ("nkPos.pen", "另有确定穿插"),
        ("nkPos.none", "无材料碰撞但未在目标孔"),
        ("nkPos.maybe", "目标位置：按中心误差束中心可能不在孔内（未确认）"),
        ("nkShort", "目标位置：束没有覆盖完整环深（前端 {0}、后端 {1}，环 0…{2}）：覆盖未满足"),
        ("realUnverified", "实物待验证：实际布料穿入、松紧、勾丝、根部强度、孔口触感、清洗与耐久都不在软件检查范围（没有实物记录不阻止合法完成、保存与普通输出）"),
        ("svgAdopt", "导入的 SVG 有受限项（{0}）：需要明确采用后才进入模型，未采用的内容不进入几何"),
        ("internal", "内部错误：{0}（请报告此组合）"),
        ("rowEmpty", "这一行是空的：空行不等于无字素环；请填写或排除"),
        ("block.edit2d", "二维内容还有未采用的修改或未结束的笔画：请先在二维编辑里采用、放弃或结束笔画（不写盘、不改勾选）"),
        ("block.import", "素材导入还没有结束：请等待导入结束或取消导入后再继续"),
        ("block.busy", "餐巾环仍在生成：请等待本次生成结束后再继续"),
        ("block.draft", "模板草稿有未完成的修改或问题：请先完成编辑或放弃修改"),
        ("block.stale", "检查结果已过期（重新检查中）：请等待重新检查结束后再确认"),
        ("block.member", "{0}：当前检查下不能作为有效结果输出（{1}）"),
        ("block.identity", "{0}：生成身份不正常（{1}），不能输出——确认迁移后才成为正式结果"),
        ("block.device", "{0}：本次输出姿态 {1} mm 放不下当前设备 {2}——只限制该设备的切片与发送"),
        ("block.mesh", "成员网格未通过闭合与单连通检查：本次未更新，保持上次有效结果"),
        ("block.batch", "批量名单还没有处理：请回到名单、保留名单继续或放弃名单后再继续（名单不是工程内容，不会被静默采用或丢弃）"),
    };

    /// <summary>
    /// Status wording. "lay.*" and "lay.short.*" give a numbered long name and an unnumbered short
    /// name for each Layers entry. "st.*", "rel.*", "phase.*", "mover.*" and "dim.*" match the
    /// public code lists above one for one. "status.line" and "status.lim" are two-slot formats,
    /// and "glyph.space" is a single label for the space character.
    /// </summary>
    private static readonly (string Key, string Value)[] StatusPhrases =
    {
        ("lay.geom", "1 制造几何"), ("lay.tex", "2 字图内容"), ("lay.net", "3 净孔与根部"),
        ("lay.model", "4 完整模型结构"), ("lay.tgt", "5 目标位置／覆盖"), ("lay.path", "6 全程是否可行"),
        ("lay.mfg", "7 默认尺寸与当前设备资格"), ("lay.ck", "8 软件检查记录"), ("lay.real", "9 实际布料验证"),
        ("lay.short.geom", "制造几何"), ("lay.short.tex", "字图内容"), ("lay.short.net", "净孔与根部"),
        ("lay.short.model", "完整模型结构"), ("lay.short.tgt", "目标位置／覆盖"), ("lay.short.path", "全程是否可行"),
        ("lay.short.mfg", "默认尺寸与当前设备资格"), ("lay.short.ck", "软件检查记录"), ("lay.short.real", "实际布料验证"),
        ("st.ok", "成立"), ("st.partial", "部分（有未确认或提示）"), ("st.bad", "不成立"), ("st.unknown", "未确认"),
        ("st.off", "未采用（未核对）"), ("st.na", "不适用"), ("st.unverified", "待实物验证"), ("st.record", "有记录"),
        ("st.out", "放不下"), ("st.pend", "处理中（结果过期）"), ("st.none", "无记录"), ("status.line", "{0} {1}"),
        ("status.lim", "{0}（{1}）"),
        ("path.ok", "名义包络可穿入（刚性包络模型；不是实际布料结论）"),
        ("rel.sep", "确定分离"), ("rel.touch", "名义接触"), ("rel.possTouch", "可能接触（未确认）"), ("rel.unconf", "可能穿插（未确认）"),
        ("rel.pen", "确定穿插"), ("rel.unk", "未确认（数据不足）"), ("rel.off", "未核对"), ("rel.idle", "不在本阶段"),
        ("rel.out", "已知范围内未相遇（范围外未核对）"),
        ("phase.app", "接近／穿入"), ("phase.hold", "孔内保持"), ("phase.out", "取出"),
        ("mover.app", "餐巾束沿 +Z 接近并穿入（环固定）"), ("mover.hold", "束在目标位置保持"), ("mover.out", "餐巾束沿原路取出（环固定）"),
        ("view.lay", "牌面排版（实线牌头；虚线可用区；蓝色字图；灰色环与根部）"),
        ("view.src", "图案源路径（条目、线宽与填充规则）"),
        ("dim.tool", "整体包络"), ("dim.net", "净孔与环"), ("dim.root", "牌头与根部"), ("dim.tex", "字高与凸凹"),
        ("dim.ref", "参考束"), ("dim.out", "输出包络"),
        ("glyph.space", "空格"),
    };

    /// <summary>
    /// Text for batch-list actions, all keyed "batch.*". "batch.reject.max" uses {1} twice, which
    /// composite formatting allows, so it still takes only two arguments, such as 120 and 100 for a
    /// selection of 120 rows against a limit of 100. "batch.suite" joins two pieces with " · ", for
    /// example the "batch.suite.plain" or "batch.suite.batch" label.
    /// </summary>
    private static readonly (string Key, string Value)[] BatchPhrases =
    {
        ("batch.reject.gone", "名单已处理：这次确认没有再次插入"),
        ("batch.reject.gen", "工程已变化：旧确认失效"),
        ("batch.reject.raw", "原文已修改、尚未重新解析：旧确认失效，新原文保留"),
        ("batch.reject.empty", "没有勾选的行：不创建空事务"),
        ("batch.reject.stale", "名单或样式已改：旧确认失效，请重新生成预览"),
        ("batch.reject.max", "勾选 {0} 行超过候选上限 {1}：请明确排除（不静默只取前 {1} 行）"),
        ("batch.reject.rows", "第 {0} 行等 {1} 行未通过：不提交半批，修正或明确排除后重试"),
        ("batch.reject.notext", "这些姓名不会出现在当前制造几何：请切到姓名款，或明确选择继续"),
        ("batch.gen.raw", "原文已修改、尚未重新解析：先重新解析，或明确放弃新原文"),
        ("batch.gen.empty", "没有勾选的行：没有可生成的内容"),
        ("batch.gen.busy", "正在生成：请等待或取消生成"),
        ("batch.gen.manual", "手动字高无效：原文保留"),
        ("batch.line.new", "新增"),
        ("batch.row.txtLong", "有 {0} 个 Unicode 标量，超过上限 {1}（原文保留，不截断）"),
        ("batch.from.draft", "当前模板草稿「{0}」"),
        ("batch.from.draftValid", "当前模板草稿「{0}」（不含尚未提交的无效输入）"),
        ("batch.from.instance", "所选实例「{0}」"),
        ("batch.from.default", "默认 P01 云朵姓名环"),
        ("batch.suite", "{0} · {1}"), ("batch.suite.plain", "素环"), ("batch.suite.batch", "批量"),
        ("batch.saved.pending", "已保存 · 名单待处理"),
    };

    /// <summary>
    /// With its default thread-safety mode, Lazy&lt;T&gt; runs BuildPhrases at most once, on the
    /// first read of Value, and every thread then sees the same dictionary. If BuildPhrases throws,
    /// that exception is cached and rethrown on every later read. Deferring also matters for order.
    /// Static initializers run in textual order within a file, and their order across partial files
    /// is unspecified, so eager building could see table arrays that are still null. By the first
    /// Value read, type initialization has finished.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> LazyPhrases = new(BuildPhrases);
    /// <summary>
    /// Works like LazyPhrases, but for BuildResources: it runs at most once, on first access, with
    /// the same exception caching. The result is exposed only through the read-only dictionary
    /// interface.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> LazyResources = new(() => BuildResources());
}
