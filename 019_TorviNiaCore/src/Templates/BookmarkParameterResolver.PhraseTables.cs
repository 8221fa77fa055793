/*
 * Defines the fixed vocabulary of the bookmark template's parameter resolver. Public lists of
 * short codes give stable orderings for check layers, states, relations, phases, views and
 * switchable parameters. Private key groups split the dotted parameter keys by body, head, slot,
 * art, check and page concern. Four key–text tables hold the Chinese interface phrases, many with
 * numbered placeholders, and two Lazy fields defer building the lookups until first use. Static
 * fields in this file initialize in textual order, so the PageKeys slices rely on PageKeys being
 * declared before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates;

public static partial class BookmarkParameterResolver
{
    /// <summary>
    /// Master list of the ten check layers. The order matters: StatusPhrases numbers its "lay.*"
    /// labels 1 to 10 in exactly this order (geom is 1, real is 10), and each code here has both a
    /// "lay." and a "lay.short." entry.
    /// </summary>
    public static IReadOnlyList<string> Layers { get; } = new[] { "geom", "tex", "str", "model", "tgt", "path", "clip", "mfg", "ck", "real" };
    /// <summary>
    /// The first six entries of Layers, from geom through path, in the same order. Clip, mfg, ck
    /// and real are left out of this shorter list.
    /// </summary>
    public static IReadOnlyList<string> StatusLineLayers { get; } = new[] { "geom", "tex", "str", "model", "tgt", "path" };
    /// <summary>
    /// The same six layers as StatusLineLayers plus mfg. Clip is skipped even though it comes
    /// before mfg in Layers, so this list is not a prefix slice of Layers.
    /// </summary>
    public static IReadOnlyList<string> CheckSummaryLayers { get; } = new[] { "geom", "tex", "str", "model", "tgt", "path", "mfg" };
    /// <summary>
    /// Every one of these eleven codes has a matching "st." label in StatusPhrases (for example
    /// "ok" maps to "st.ok"). Adding a state here without a matching "st." entry would leave it
    /// with no text.
    /// </summary>
    public static IReadOnlyList<string> StateValues { get; } = new[] { "ok", "partial", "bad", "unknown", "off", "na", "unverified", "record", "out", "pend", "none" };
    /// <summary>
    /// Each of these nine codes has a matching "rel." label in StatusPhrases. The labels range from
    /// certain separation (sep) through nominal and possible contact to certain penetration (pen),
    /// plus the not-checked, idle and out-of-range cases.
    /// </summary>
    public static IReadOnlyList<string> RelationKeys { get; } = new[] { "sep", "touch", "possTouch", "unconf", "pen", "unk", "off", "idle", "out" };
    /// <summary>
    /// Each phase code has both a "phase." label and a "mover." description in StatusPhrases. In
    /// those texts, the bookmark moves along −Y while the page stays fixed.
    /// </summary>
    public static IReadOnlyList<string> Phases { get; } = new[] { "app", "hold", "out" };
    /// <summary>
    /// Each of these six codes has a matching "dim." group title in StatusPhrases. "tex" and "out"
    /// also appear in other lists here, but those lists use different label prefixes.
    /// </summary>
    public static IReadOnlyList<string> DimensionLayers { get; } = new[] { "tool", "thin", "slot", "tex", "ref", "out" };
    /// <summary>
    /// Each of these four modes has a matching "view." label in StatusPhrases.
    /// </summary>
    public static IReadOnlyList<string> TraceModes { get; } = new[] { "lay", "src", "side", "clip" };
    /// <summary>
    /// Two switch keys ending in ".use". The "pg" prefix is the same one used by PageKeys, and
    /// BasePhrases has a short label for the first key under "ev.short.pg.use".
    /// </summary>
    public static IReadOnlyList<string> UseSwitchKeys { get; } = new[] { "pg.use", "tr.use" };
    /// <summary>
    /// The ten parameters that a confirmed switch can change. Each has a "switch.key." label in
    /// BasePhrases. That label group also has a "preset" entry, which is not listed here.
    /// </summary>
    public static IReadOnlyList<string> DimensionKeys { get; } = new[] { "style", "q.sh", "b.end", "k.pol", "t1.dir", "i.src", "i.lib", "t1.f", "t1.on", "i.on" };
    /// <summary>
    /// Three record kinds. Each one prefixes a "real." label, a "rec.&lt;kind&gt;.*" state family
    /// and "ev.short.&lt;kind&gt;.*" short labels in BasePhrases.
    /// </summary>
    private static readonly string[] RealKinds = ["pr", "fit", "us"];
    /// <summary>
    /// Check-condition keys. The part after the dot matches the "evsub.chk.*" labels: q.m maps to
    /// "evsub.chk.m", k.rmin to "evsub.chk.rmin". q.m also appears in CommonBodyKeys, and u.amin
    /// and u.tmin also appear in SlotKeys, so these groups overlap rather than partition the keys.
    /// </summary>
    private static readonly string[] CheckConditionKeys = ["q.m", "k.rmin", "u.amin", "u.tmin"];
    /// <summary>
    /// Head-condition keys, whose suffixes match the "evsub.head.*" labels (for example q.nt maps
    /// to "evsub.head.nt"). q.W, q.H and q.ov are repeated in HeadBodyKeys.
    /// </summary>
    private static readonly string[] HeadConditionKeys = ["q.W", "q.H", "q.ov", "q.rc", "q.nt"];
    /// <summary>
    /// Slot-condition keys, whose suffixes match the "evsub.slot.*" labels. These are exactly the
    /// first six entries of SlotKeys, in the same order.
    /// </summary>
    private static readonly string[] SlotConditionKeys = ["u.T", "u.G", "u.Ls", "u.gr", "u.rc", "u.tr"];
    /// <summary>
    /// Keys shared by every body style. q.m is also a check-condition key, so code that walks
    /// several groups can see it more than once.
    /// </summary>
    private static readonly string[] CommonBodyKeys = ["b.L", "b.ts", "q.m"];
    /// <summary>
    /// Head-specific body keys. They mix "s.", "b." and "q." prefixes, and three of them repeat
    /// HeadConditionKeys. Unlike HeadConditionKeys, this group has no q.rc or q.nt.
    /// </summary>
    private static readonly string[] HeadBodyKeys = ["s.W", "b.rt", "q.W", "q.H", "q.th", "q.lam", "q.ov"];
    /// <summary>
    /// SlotConditionKeys followed by the two slot minimums u.amin and u.tmin. Those two minimums
    /// are also listed in CheckConditionKeys.
    /// </summary>
    private static readonly string[] SlotKeys = ["u.T", "u.G", "u.Ls", "u.gr", "u.rc", "u.tr", "u.amin", "u.tmin"];
    /// <summary>
    /// Art placement keys. Each has a matching "evsub.content.*" label that keeps the full key (for
    /// example i.rot maps to "evsub.content.i.rot").
    /// </summary>
    private static readonly string[] ArtTransformKeys = ["i.dx", "i.dy", "i.sc", "i.rot", "k.w"];
    /// <summary>
    /// All fourteen page-reference keys, each with an "evsub.pg.*" label. Position is significant:
    /// the first ten are the page values and the last four (eG, ez, ed, ex) carry the error labels.
    /// Inserting a key before the tenth entry would move a key from one slice to the other.
    /// </summary>
    private static readonly string[] PageKeys =
    [
        "pg.Gz", "pg.pu", "pg.pl", "pg.x0", "pg.x1", "pg.y0", "pg.E", "pg.zb", "pg.dx", "pg.D",
        "pg.eG", "pg.ez", "pg.ed", "pg.ex"
    ];
    /// <summary>
    /// A range slice copies indices 0–9 into a new array, giving the ten keys from pg.Gz to pg.D.
    /// This initializer runs after PageKeys only because it comes later in the file. Moving it
    /// above PageKeys would slice a null array and fail the type initializer.
    /// </summary>
    public static IReadOnlyList<string> PageRequiredKeys { get; } = PageKeys[..10];
    /// <summary>
    /// The remaining four keys from index 10 on: pg.eG, pg.ez, pg.ed and pg.ex. Together with
    /// PageRequiredKeys this covers PageKeys with no overlap and no gaps.
    /// </summary>
    public static IReadOnlyList<string> PageErrorKeys { get; } = PageKeys[10..];
    /// <summary>
    /// A shared empty map with ordinal key comparison, exposed only through the read-only
    /// interface.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoRaw = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// General phrases as key–text pairs, grouped by dotted prefix (field, switch, id, ev, evsub,
    /// rec, real and others). Several pairs can share one source line. Braces such as {0} are
    /// numbered slots, and a text can need up to six values: "label.outer.head" uses {0} to {5}. A
    /// text can also use the same slot twice. Some texts write out a formula, but the caller still
    /// has to supply every number.
    /// </summary>
    private static readonly (string Key, string Text)[] BasePhrases =
    {
        ("field.required", "请输入数值（必填）"),
        ("field.format", "格式错误：「{0}」不是有限数字（原文保留，不改成 0 或旧值）"),
        ("field.range", "超出本轮候选支持域 {0}…{1}{2}（原值保留，不夹成合法值；90 mm 只是默认推荐）"),
        ("dormant", "{0}（休眠，不参与当前生成）：{1}"),
        ("content.unreadable", "{0}的内容无法读取（原文保留，不当作空内容）"),
        ("content.unreadableItems", "图案条目无法读取（原文保留，不当作没有图案）"),
        ("end.rrect", "圆角长片"),
        ("end.round", "圆头长片"),
        ("end.short.rrect", "圆角"),
        ("end.short.round", "圆头"),
        ("plaque.rrect", "圆角矩形"),
        ("plaque.cloud", "云朵"),
        ("plaque.ticket", "票券"),
        ("plaque.flower", "花形"),
        ("pol.pos", "凸字"),
        ("pol.neg", "凹字"),
        ("font.sans", "内置黑体"),
        ("font.serif", "内置宋体"),
        ("am.auto", "自动适配"),
        ("am.manual", "手动"),
        ("dir.l90", "沿长轴（由下向上读）"),
        ("dir.l270", "沿长轴（由上向下读）"),
        ("dir.top", "顶部横排"),
        ("layout.c", "居中"),
        ("layout.lr", "左右图文"),
        ("layout.tb", "图上字下"),
        ("isrc.lib", "基础图案"),
        ("isrc.draw", "自绘"),
        ("isrc.svg", "导入 SVG"),
        ("refsrc.demo", "示例"),
        ("refsrc.meas", "用户提供的测量"),
        ("refsrc.unk", "存在但尺寸未知"),
        ("refsrc.unrec", "来源未记录／待确认"),
        ("ref.pg", "页面参考"),
        ("ref.tr", "描摹参考图"),
        ("ref.pg.what", "插页用途"),
        ("ref.tr.what", "观察"),
        ("pg.why.unk", "已采用但尺寸未知（旧值休眠，不给确定结论）"),
        ("pg.why.unrec", "来源未记录／待确认"),
        ("pg.why.bad", "已采用但数值无效"),
        ("pg.why.blank", "已采用但{0}未填写（不沿用示例值）"),
        ("pg.why.range", "页面范围无效（上界要大于下界）"),
        ("pg.why.proc", "过程输入无效"),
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
        ("svg.keepFill", "{0} 填充"),
        ("svg.keepStroke", "{0} 描边（线条图案，宽 {1} 用户单位）"),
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
        ("switch.style.title", "切换结构：{0} → {1}"),
        ("switch.style.toS01", "牌头、过渡与 U 槽字段休眠保留（牌头 {0}×{1}、槽 {2}）；不留隐藏的牌头或舌片"),
        ("switch.style.fromS01", "牌头与过渡退出休眠，按当前字段完整重算；长片宽休眠保留"),
        ("switch.style.toS03", "U 槽与中心舌退出休眠：真实连接按最终实体重算；舌尖与尾框保持隔开"),
        ("switch.style.s03ToS02", "U 槽与中心舌字段休眠保留；S02 不生成隐藏舌片"),
        ("switch.style.keep", "姓名／短句、字图极性与其它字段不被暗改；不适配就报错并定位"),
        ("switch.style.member", "仍是同一个 body 成员（不新增、不退休成员）"),
        ("switch.head.title", "换牌头外形：{0} → {1}"),
        ("switch.head.line", "根部、内容可用区、自动字高与总包络按真实轮廓重算；不增加结构"),
        ("switch.end.title", "换端部：{0} → {1}"),
        ("switch.end.line", "圆头半径和弧形都在总长内，不另加长度；孔边与内容可用区按真实轮廓重算"),
        ("switch.pol.title", "切换字图极性：{0} → {1}"),
        ("switch.pol.neg", "字图从当地顶面切入，残厚按实际切除重算"),
        ("switch.pol.pos", "字图凸起；总厚按实际最大 Z 算，不是 ts＋th＋凸高"),
        ("switch.dir.title", "换文字方向：{0} → {1}"),
        ("switch.dir.line", "整体旋转，不是竖排排版引擎；旋转角、锚点与顺序保存；打印姿态不单独镜像文字"),
        ("switch.isrc.title", "切换图案来源：{0} → {1}"),
        ("switch.isrc.line", "当前条目休眠保留在原命名空间；新来源的条目各有自己的身份"),
        ("switch.graphic.title", "换基础图案：{0} → {1}"),
        ("switch.graphic.line", "新图案等比适配（只缩放，不压扁）；条目在 {0} 命名空间"),
        ("switch.graphic.missing", "基础图案「{0}」的资源不可用（文件缺失或校验不符）：不改用别的图案，草稿只记下所选图案"),
        ("switch.font.title", "替换字体：{0} → {1}"),
        ("switch.font.line", "预览：实际字高 {0} → {1} mm；字腔和尺寸按新字体重算，不静默回退"),
        ("switch.name.on.title", "启用文字"),
        ("switch.name.off.title", "关闭文字"),
        ("switch.name.on", "原文、字体与排版参数恢复生效"),
        ("switch.name.off", "原文「{0}」、字体与排版参数休眠保留（不制造默认文字）"),
        ("switch.ion.on.title", "启用图案层"),
        ("switch.ion.off.title", "关闭图案层"),
        ("switch.ion.on", "图案条目恢复生效（{0} 条）"),
        ("switch.ion.off", "图案条目、填充规则与身份休眠保留（{0} 条）"),
        ("switch.records", "已链接记录（{0}）按各自条件重新判断（原记录保留）"),
        ("switch.envelope", "打印包络：{0} → {1}"),
        ("switch.after.ok", "切换后几何可生成（检查结论以切换后的读数为准）"),
        ("switch.after.errors", "切换后需处理：{0}"),
        ("switch.cancel", "取消则保持原完整结果"),
        ("switch.confirm", "确认改为{0}"),
        ("switch.confirmToggle", "确认{0}"),
        ("switch.label", "{0} → {1}"),
        ("switch.key.style", "结构"), ("switch.key.q.sh", "牌头外形"), ("switch.key.b.end", "端部"), ("switch.key.k.pol", "字图极性"),
        ("switch.key.t1.dir", "文字方向"), ("switch.key.i.src", "图案来源"), ("switch.key.i.lib", "基础图案"), ("switch.key.i.on", "图案层"),
        ("switch.key.t1.on", "文字"), ("switch.key.t1.f", "字体"), ("switch.key.preset", "候选预设"),
        ("switch.preset.title", "换候选预设：{0} {1}"),
        ("switch.preset.confirm", "确认换为 {0}"),
        ("switch.preset.custom", "自定义"),
        ("switch.preset.line", "候选预设：{0} → {1} {2}（本轮设计细化／候选）"),
        ("switch.preset.body", "结构：{0} → {1}（同一个 body，成员与编号不变）"),
        ("switch.preset.art", "字图：{0} → {1}"),
        ("switch.preset.keepDraw", "（你自绘的 {0} 条自绘内容保留）"),
        ("switch.preset.keep", "保留：已采用或实测的页面参考、输出姿态、四类记录的填写（记录按新几何重新判断，不自动重新链接）"),
        ("switch.preset.import", "正在进行的素材导入将作废（不写入资源表与草稿）"),
        ("switch.preset.edit2d", "二维内容会话里尚未采用的内容不受影响（换预设前请先采用或放弃）"),
        ("switch.use.on", "重新采用{0}：{1}立即重新检查（原值原样保留）"),
        ("switch.use.off", "不采用{0}：原值休眠保留；{1}变为未核对（不是通过）"),
        ("switch.show.on", "{0}显示开启：只控制观察，隐藏不关闭检查"),
        ("switch.show.off", "{0}显示关闭：只控制观察，隐藏不关闭检查"),
        ("label.outer.s01", "{0} · 总长 {1} · 宽 {2} · {3} · 薄厚 {4}"),
        ("label.outer.head", "{0} · 总长 {1} · {2}牌头 {3}×{4} · 薄厚 {5}"),
        ("label.graphic", "图案「{0}」"),
        ("label.items", "{0} 条图案"),
        ("label.text", "「{0}」"),
        ("label.artNone", "无字图"),
        ("fix.rc.limit", "{0}改为 {1} mm（当前尺寸允许的上限）"),
        ("fix.rc.slipW", "薄片宽改为 {0} mm（保留半径 {1}）"),
        ("fix.rc.rodW", "插片／杆宽改为 {0} mm（保留半径 {1}）"),
        ("fix.rc.headH", "牌头高改为 {0} mm（保留半径 {1}）"),
        ("fix.rc.headW", "牌头宽改为 {0} mm（保留半径 {1}）"),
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
        ("ev.on", "开"),
        ("ev.off", "关"),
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
        ("ev.format", "记录格式 {0} 无法识别（未知或更新的格式：保留记录，不按当前规则猜测）"),
        ("ev.labelWhy", "{0}（{1}）"),
        ("ev.noSnapshot", "（没有可读的条件快照）"),
        ("ev.condText", "记录格式 1 · {0} 项 · {1}"),
        ("ev.oldRule", "旧检查口径（{0}）：当时结论保留原文；当前结果按{1}另算，不自动重签"),
        ("ev.ruleName", "F34 检查口径 {0}"),
        ("ev.ckRuleMissing", "检查口径未记录"),
        ("ev.ckRuleNote", "（{0}；当时结论保留原文，不自动重签）"),
        ("ev.software", "软件检查记录只说明链接时软件检查的条件与结论；不是实物证据，不计入实物通过"),
        ("evsub.diff", "{0} {1} → {2}"),
        ("evsub.item", "{0} {1}"),
        ("evsub.body.style", "结构"), ("evsub.body.end", "端部"), ("evsub.body.hole", "顶孔"), ("evsub.body.L", "总长"),
        ("evsub.body.ts", "薄厚"), ("evsub.body.W", "宽"), ("evsub.body.rc", "端角半径"), ("evsub.body.rt", "尾端圆角"),
        ("evsub.body.th", "牌头厚"), ("evsub.body.lam", "过渡长"), ("evsub.body.d", "顶孔直径"), ("evsub.body.y", "孔心距顶"),
        ("evsub.head.head", "牌头外形"), ("evsub.head.W", "牌头宽"), ("evsub.head.H", "牌头高"), ("evsub.head.ov", "搭接"),
        ("evsub.head.rc", "圆角"), ("evsub.head.nt", "票券凹口"),
        ("evsub.slot.T", "中心舌宽"), ("evsub.slot.G", "槽宽"), ("evsub.slot.Ls", "槽长"), ("evsub.slot.gr", "根部带"),
        ("evsub.slot.rc", "槽空区圆角"), ("evsub.slot.tr", "舌尖圆角"),
        ("evsub.content.lay", "构图"), ("evsub.content.pol", "极性"), ("evsub.content.dir", "方向"), ("evsub.content.items", "图案条目（内容摘要）"),
        ("evsub.content.n", "条目数"), ("evsub.content.text", "文字"), ("evsub.content.font", "字体"), ("evsub.content.am", "字高模式"),
        ("evsub.content.i.dx", "图案偏移 X"), ("evsub.content.i.dy", "图案偏移 Y"), ("evsub.content.i.sc", "图案缩放"), ("evsub.content.i.rot", "图案旋转"),
        ("evsub.content.k.w", "线宽"), ("evsub.content.t1.sp", "字距"), ("evsub.content.t1.dx", "文字偏移 X"), ("evsub.content.t1.dy", "文字偏移 Y"),
        ("evsub.content.t1.h", "手动字高"), ("evsub.content.t1.hmin", "字高下限"), ("evsub.content.t1.hcap", "字高上限"), ("evsub.content.b.tz", "顶部内容区"),
        ("evsub.content.bd.w", "边框宽"), ("evsub.content.bd.i", "边框内缩"), ("evsub.content.k.h", "凸高"), ("evsub.content.k.d", "刻深"),
        ("evsub.chk.m", "内容边距"), ("evsub.chk.rmin", "最小残厚"), ("evsub.chk.amin", "侧条下限"), ("evsub.chk.tmin", "尾部下限"),
        ("evsub.pg.Gz", "页间净距"), ("evsub.pg.pu", "上页厚"), ("evsub.pg.pl", "下页厚"), ("evsub.pg.x0", "页面 X 下界"), ("evsub.pg.x1", "页面 X 上界"), ("evsub.pg.y0", "页面 Y 下界"),
        ("evsub.pg.E", "页边 Y"), ("evsub.pg.zb", "背面 Z"), ("evsub.pg.dx", "偏移 X"), ("evsub.pg.D", "插入深度"), ("evsub.pg.eG", "净距误差"), ("evsub.pg.ez", "Z 误差"), ("evsub.pg.ed", "深度误差"), ("evsub.pg.ex", "X 误差"),
        ("evsub.mv.g", "起点距离"), ("evsub.out.pose", "姿态"), ("evsub.out.rot", "转角"),
        ("ev.short.geo.body", "书签签名"), ("ev.short.x.body", "主体"), ("ev.short.x.head", "牌头"), ("ev.short.x.slot", "U 槽"), ("ev.short.x.content", "字图"), ("ev.short.x.chk", "检查条件"),
        ("ev.short.pg.use", "采用页面"), ("ev.short.pg.src", "来源"), ("ev.short.x.pg", "页面"), ("ev.short.x.mv", "过程"), ("ev.short.x.out", "输出姿态"), ("ev.short.x.fx", "夹具"),
        ("ev.short.pr.mat", "材料"), ("ev.short.pr.dev", "设备"), ("ev.short.pr.proc", "工艺"),
        ("ev.short.fit.book", "书页"), ("ev.short.fit.how", "方式"), ("ev.short.us.how", "使用"), ("ev.short.us.paper", "纸张"),
        ("rec.ck.unverified", "无软件检查记录"),
        ("rec.ck.record", "软件检查记录适用于当前条件"),
        ("rec.ck.oldrule", "软件检查记录为旧检查口径（条件未变；当前结果另算）"),
        ("rec.ck.stale", "软件检查记录已失效"),
        ("rec.ck.incomplete", "软件检查记录条件不完整／待确认"),
        ("rec.ck.na", "不适用"),
        ("rec.pr.unverified", "无实际打印记录"),
        ("rec.pr.record", "实际打印记录适用于当前几何与打印条件"),
        ("rec.pr.stale", "实际打印记录不适用于当前条件"),
        ("rec.pr.incomplete", "实际打印记录条件不完整／待确认"),
        ("rec.pr.na", "不适用"),
        ("rec.fit.unverified", "待实物验证（无实际插页记录）"),
        ("rec.fit.record", "实际插页记录适用于当前几何与页面条件"),
        ("rec.fit.stale", "实际插页记录已失效／不适用于当前条件"),
        ("rec.fit.incomplete", "实际插页记录历史条件不完整／待确认"),
        ("rec.fit.na", "不适用"),
        ("rec.us.unverified", "无夹持／反复使用记录"),
        ("rec.us.record", "夹持／使用记录适用于当前几何"),
        ("rec.us.stale", "夹持／使用记录已失效／不适用于当前条件"),
        ("rec.us.incomplete", "历史条件不完整／当前适用性待确认"),
        ("rec.us.na", "不适用"),
        ("rec.hint.record", "适用"),
        ("rec.hint.stale", "已失效"),
        ("rec.hint.incomplete", "待确认"),
        ("rec.hint.unverified", "无记录"),
        ("rec.hint.na", "不适用"),
        ("rec.hint.oldrule", "旧口径"),
        ("real.pr", "实际打印"),
        ("real.fit", "实际插页／取出"),
        ("real.us", "夹持／反复使用"),
        ("real.has", "有记录：{0}"),
        ("real.pending", "（{0}待验证）"),
        ("real.staleOnly", "记录不适用：{0}"),
        ("real.why", "实际插入、夹持、边缘触感、压痕与耐久都待实物验证")
    };
    /// <summary>
    /// Issue messages keyed mostly by short bare names, with dotted sub-keys such as
    /// "rcOver.why.slip" for reasons. Formulas in the texts are shown but not computed. For
    /// "stripNone" with W=20, T=4, G=3, the caller must pass 5 as {3}, because (20−4−2×3)/2 = 5.
    /// Likewise, "rcOver.why.slip" states the limit as half of the smaller of width and length, so
    /// width 20 and length 90 give a 10 mm limit.
    /// </summary>
    private static readonly (string Key, string Text)[] IssuePhrases =
    {
        ("range", "{0}：{1}"),
        ("thickOrder", "牌头厚 {0} mm 小于插页薄厚 {1} mm：当前厚牌头模型要求 th≥ts（原值保留，不自动调换）"),
        ("rampOver", "牌头高 {0}＋过渡长 {1} 已占满总长 {2}：没有插页薄区（不缩牌头、不缩过渡）"),
        ("headNarrow", "牌头宽 {0} mm 窄于插片／杆宽 {1} mm：牌头不成立（原值保留）"),
        ("ovOver", "搭接 {0} mm 超过牌头高 {1} mm：插片上端会穿出牌头顶端、超出总长（原值保留，不自动截短）——请减小搭接或加大牌头高"),
        ("stripNone", "直侧条宽 (W−T−2G)/2＝({0}−{1}−2×{2})/2＝{3} mm：组合不合法，不生成重叠面（原值保留；每个字段都在支持域内不代表组合合法）"),
        ("slotShort", "槽纵向范围 {0} 不大于槽宽 {1}：没有自由舌"),
        ("slotRc", "槽空区圆角 {0} 超过 G/2＝{1}：圆角不能延长或吃穿槽"),
        ("slotRc.tongue", "舌尖圆角 {0} 超过 T/2＝{1}"),
        ("slotRc.free", "槽空区圆角 {0}＋舌尖圆角 {1} 超过自由舌长 Ls−G＝{2}：圆角放不下（原值保留，不自动改小）"),
        ("rcOver", "{0} {1} mm 超过当前外形允许的 {2} mm（{3}）：原值保留，不按截小后的半径生成——请改半径或改相关尺寸"),
        ("rcOver.why.slip", "圆角长片四角等半径，半径不超过片宽 {0} 与总长 {1} 中较小者的一半"),
        ("rcOver.why.rod", "尾端两角都在杆宽 {0} 内，半径不超过杆宽的一半"),
        ("rcOver.why.rodLen", "尾端圆角在杆长 {0}（牌头下界＋搭接）内，半径不超过杆长的一半"),
        ("rcOver.why.head", "半径不超过牌头宽 {0} 与牌头高 {1} 中较小者的一半"),
        ("rcOver.why.ticket", "票券牌头的外框是圆角矩形，{0}"),
        ("holeOut", "顶孔离真实轮廓边缘 {0} mm：孔切到边缘（{1}轮廓按实际形状算；不挪孔、不增宽）"),
        ("holeEdge", "孔边材料 {0} mm 低于候选提示 {1} mm（真实轮廓；不是强度结论）"),
        ("plaqueNone", "牌头轮廓在当前参数下没有材料"),
        ("island", "牌头轮廓分成 {0} 块：一体件不允许游离块（不填缝、不删小块）"),
        ("island.plane", "平面轮廓分成 {0} 块：一体件不允许游离块"),
        ("island.mesh", "{0}网格有 {1} 个分离实体（一体件必须是一个实体；不填缝、不删小块）"),
        ("rootTangent", "插片上端与牌头下缘只相切（搭接 0）：共一条边或一点不是连接（不自动挪动）"),
        ("rootGap", "插片上端没有进入{0}牌头的实心部分：搭接 {1} mm 在真实轮廓上没有正面积交集（不把凹口偷偷填平）"),
        ("rootNarrow", "根部实测最窄宽 ≈{0} mm 低于候选下限 {1} mm（真实材料腐蚀求得；这是候选规则，不是载荷测试）"),
        ("stripThin", "直侧条宽 {0} mm 低于候选下限 {1} mm（本模板支持条件，不是材料标准；原值保留）"),
        ("slotOver", "槽底 Yl＝{0} 超过尾端 Y＝0：尾部连接不成立。原值保留，不自动截短——请增大总长或缩短槽"),
        ("tailThin", "尾部留量 {0} mm 低于候选下限 {1} mm：尾框连续材料不足（原值保留）"),
        ("noArea", "内容区扣掉边距、顶孔与根部安全区后没有可用区域：请加大牌头或减小边距（不把内容放到细杆上）"),
        ("noArt", "图案层已开启但没有可用条目：相当于没有图案（原层保留）"),
        ("lineThin", "「{0}」线宽 {1} mm 低于常用下限 {2} mm：按原值保留，不暗加粗（可明确采用加粗建议）"),
        ("textFit", "文字「{0}」按候选最低字高 {1} mm 仍放不进可用区：请改短内容、换布局或加大内容区（不压扁、不裁字、不截断）"),
        ("srcMissing", "字体「{0}」不可用：不静默换字体；已保存的可靠几何可显式使用，文本重编辑受限；替换字体要先预览并确认"),
        ("glyphMissing", "文字缺字：{0}（当前字体「{1}」没有这些字形：不生成方框、不静默换字体。可改文字或换字体）"),
        ("glyphMissing.item", "「{0}」"),
        ("textOut", "手动字高 {0} mm 的文字超出内容可用区（实际墨迹 {1}×{2} mm）：手动字高不自动缩小——请改字高、改内容或换自动适配"),
        ("textHOrder", "自动字高下限 {0} mm 大于上限 {1} mm：上下限冲突，不按任何一端静默排字（原值保留）——请调低下限或调高上限"),
        ("artOverlap", "文字与图案重叠：会并成一块，可能影响阅读"),
        ("noBorder", "边框按当前内缩与宽度没有留下材料：相当于没有边框"),
        ("contentRod", "内容有 {0} mm² 进入插片、过渡、外框或舌根{1}：字图只在牌头有效区内；不裁笔画、不转浅刻——请调整内容"),
        ("contentOut", "内容有 {0} mm² 超出{1}轮廓{2}：不裁切、不压缩——请调整内容"),
        ("contentOut.slip", "长片"), ("contentOut.head", "牌头"),
        ("content.at", "（约 ({0}, {1})）"),
        ("holeHit", "内容压到顶孔：请移动内容或关闭顶孔（不裁笔画）"),
        ("rootCut", "凹刻进入根部禁刻区（插片搭接带）：受力根部不切削——请移动内容或改凸字"),
        ("marginIn", "内容进入了内容边距带（离边缘、孔或根部不足 {0} mm）：几何照常，只是候选提示"),
        ("posZone", "S01 的凸字只能放在明确的顶部内容区（顶部横排、Y≥{0}）：页间区默认浅刻，凸起会计入页间占用"),
        ("residThrough", "刻深 {0} mm 已穿底（当地厚 {1}）：不把浅刻转成镂空，不提交"),
        ("residZero", "刻深 {0} mm 恰好触底（当地厚 {1}）：局部残厚为 0"),
        ("residLow", "局部残厚 {0} mm 低于最小残厚 {1} mm：违反本轮支持条件（不是材料认证）；不自动增厚或减小刻深——请改厚度、刻深，或明确改写支持条件"),
        ("geoRule", "生成规则 {0} 未知：不按当前规则猜测、不重建"),
        ("txtLong", "文字「{0}」有 {1} 个 Unicode 标量，超过上限 {2}：原文保留，不截字、不自动换行"),
        ("edgeBudget", "分层轮廓共 {0} 条边，超过本轮预算 {1}：不偷偷降低精度（请简化路径；保留草稿与上次有效结果）"),
        ("meshInvalid", "{0}网格自检不通过：{1}"),
        ("memberMissing", "结构要求的成员 {0} 没有生成"),
        ("def90", "完整 body {0} mm 超过默认推荐 90：合法自定义照常完成、保存与普通导出；不缩回 90/100、不分割；当前设备资格按本次输出姿态另判"),
        ("procInput", "过程输入无效（{0}）：过程关系未确认——原文保留，不按 0 或旧值计算"),
        ("pgOff", "页面参考未采用：裸件合法，结构已检查，插页用途未核对（不能写全程无干涉）"),
        ("pgUnk", "页面参考{0}：插页关系未确认（旧值休眠；不阻断合法裸件保存与普通导出）"),
        ("pgDemo", "页面是示例参考（净距 {0}、插入深度 {1}）：只说明“在此示例条件下”的几何关系，不是“已适配你的书”"),
        ("pgPart", "{0}：{1}"),
        ("pgHit", "{0}{1}确定穿插：进度 {2}（依据：{3}）——这是采用的刚性页面参考结论，不是实际书本结论；可修改设计或明确不再采用该参考，系统不自动解除"),
        ("pgPoss", "{0}可能穿插（未确认）：进度 {1}{2}（依据：{3}）——不是确定干涉，也不能写成没有材料碰撞；合法裸件照常完成与输出，限制保留"),
        ("pgPoss.wit", "，允许位姿内{0}"),
        ("pgPTouch", "{0}可能接触（未确认）：进度 {1}"),
        ("pgTouch", "{0}名义接触：进度 {1}（零间隙；不代表能顺滑插入，也不代表夹紧）"),
        ("pgPos", "目标位置：书签没有进入已知页面范围（{0}）：定位不满足，不报穿透量"),
        ("pgPos.pen", "另有确定穿插"),
        ("pgPos.none", "无材料相遇，未对准"),
        ("pgPos.maybe", "目标位置：按位置误差书签可能不在已知页面范围内（未确认）"),
        ("pgShort", "目标位置：插入深度 {0} mm：书签没有进入页间"),
        ("clipPending", "结构已检查；插夹／保持待验证：U 槽净宽 {0} mm 是平面内的侧向缝，不是可夹纸厚；开合、夹力、恢复和寿命需要实际材料与纸张条件验证"),
        ("realUnverified", "实物待验证：实际插入取出、边缘触感、夹持、反复使用、纸张压痕或擦伤都不在软件检查范围（没有实物记录不阻止合法完成、保存与普通输出）"),
        ("svgAdopt", "导入的 SVG 有受限项（{0}）：需要明确采用后才进入模型，未采用的内容不进入几何"),
        ("internal", "内部错误：{0}（请报告此组合）"),
        ("rowEmpty", "这一行是空的：空行不等于无字书签；请填写或排除"),
        ("block.edit2d", "二维内容还有未采用的修改或未结束的笔画：请先在二维编辑里采用、放弃或结束笔画（不写盘、不改勾选）"),
        ("block.import", "素材导入还没有结束：请等待导入结束或取消导入后再继续"),
        ("block.busy", "书签仍在生成：请等待本次生成结束后再继续"),
        ("block.draft", "模板草稿有未完成的修改或问题：请先完成编辑或放弃修改"),
        ("block.stale", "检查结果已过期（重新检查中）：请等待重新检查结束后再确认"),
        ("block.member", "{0}：当前检查下不能作为有效结果输出（{1}）"),
        ("block.identity", "{0}：生成身份不正常（{1}），不能输出——确认迁移后才成为正式结果"),
        ("block.device", "{0}：本次输出姿态 {1} mm 放不下当前设备 {2}——只限制该设备的切片与发送"),
        ("block.mesh", "成员网格未通过闭合与单连通检查：本次未更新，保持上次有效结果"),
        ("block.batch", "批量名单还没有处理：请回到名单、保留名单继续或放弃名单后再继续（名单不是工程内容，不会被静默采用或丢弃）")
    };
    /// <summary>
    /// Phrases for the status and check views. It covers numbered and short layer names, "st."
    /// state labels, "rel." relation labels, phase and mover descriptions, view modes and dimension
    /// groups. "status.line" and "status.lim" each take two values.
    /// </summary>
    private static readonly (string Key, string Text)[] StatusPhrases =
    {
        ("lay.geom", "1 制造几何"),
        ("lay.tex", "2 字图内容"),
        ("lay.str", "3 结构连接（根部、侧条、尾部、舌尖）"),
        ("lay.model", "4 页面参考范围"),
        ("lay.tgt", "5 目标位置／覆盖"),
        ("lay.path", "6 全程是否可行"),
        ("lay.clip", "7 夹页用途（S03）"),
        ("lay.mfg", "8 默认尺寸与当前设备资格"),
        ("lay.ck", "9 软件检查记录"),
        ("lay.real", "10 实际插页与使用验证"),
        ("lay.short.geom", "制造几何"),
        ("lay.short.tex", "字图内容"),
        ("lay.short.str", "结构连接（根部、侧条、尾部、舌尖）"),
        ("lay.short.model", "页面参考范围"),
        ("lay.short.tgt", "目标位置／覆盖"),
        ("lay.short.path", "全程是否可行"),
        ("lay.short.clip", "夹页用途（S03）"),
        ("lay.short.mfg", "默认尺寸与当前设备资格"),
        ("lay.short.ck", "软件检查记录"),
        ("lay.short.real", "实际插页与使用验证"),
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
        ("status.line", "{0} {1}"),
        ("status.lim", "{0}（{1}）"),
        ("clip.pending", "结构已检查；插夹／保持待验证"),
        ("clip.why", "开合示意未进行弹性／夹持验证；G 是平面内侧向缝，不是可夹纸厚"),
        ("clip.na", "不适用（{0}没有夹页结构）"),
        ("clip.sketch", "开合示意，未进行弹性／夹持验证"),
        ("rel.sep", "确定分离"),
        ("rel.touch", "名义接触"),
        ("rel.possTouch", "可能接触（未确认）"),
        ("rel.unconf", "可能穿插（未确认）"),
        ("rel.pen", "确定穿插"),
        ("rel.unk", "未确认（数据不足）"),
        ("rel.off", "未核对"),
        ("rel.idle", "不在本阶段"),
        ("rel.out", "已知范围内未相遇（范围外未核对）"),
        ("phase.app", "接近／插入"),
        ("phase.hold", "到位保持"),
        ("phase.out", "退出"),
        ("mover.app", "书签沿 −Y 从页边插入（页面固定）"),
        ("mover.hold", "书签在目标位置保持"),
        ("mover.out", "书签沿原路退出（页面固定）"),
        ("view.lay", "内容排版（实线轮廓；虚线可用区；蓝色字图；灰色细杆与根部）"),
        ("view.src", "图案源路径（条目、线宽与填充规则）"),
        ("view.side", "厚度侧视（真实 t(Y)；Z 放大）"),
        ("view.clip", "开合示意（未进行弹性／夹持验证；非制造几何）"),
        ("dim.tool", "整体包络"),
        ("dim.thin", "薄厚与过渡"),
        ("dim.slot", "U 槽与舌"),
        ("dim.tex", "字高与凸凹"),
        ("dim.ref", "页面参考"),
        ("dim.out", "输出包络"),
        ("glyph.space", "空格")
    };
    /// <summary>
    /// Phrases for the batch name-list workflow: "batch.reject.*" explains why a confirmation was
    /// refused, "batch.gen.*" why generation cannot start, and the rest are source and suite
    /// labels. "batch.reject.max" uses {1} twice, so with 120 rows checked against a limit of 100,
    /// the text names 100 in both places.
    /// </summary>
    private static readonly (string Key, string Text)[] BatchPhrases =
    {
        ("batch.reject.gone", "名单已处理：这次确认没有再次插入"),
        ("batch.reject.gen", "工程已变化：旧确认失效"),
        ("batch.reject.raw", "原文已修改、尚未重新解析：旧确认失效，新原文保留"),
        ("batch.reject.empty", "没有勾选的行：不创建空事务"),
        ("batch.reject.stale", "名单或样式已改：旧确认失效，请重新生成预览"),
        ("batch.reject.max", "勾选 {0} 行超过候选上限 {1}：请明确排除（不静默只取前 {1} 行）"),
        ("batch.reject.rows", "第 {0} 行等 {1} 行未通过：不提交半批，修正或明确排除后重试"),
        ("batch.reject.notext", "这些姓名不会进入当前制造几何：请开启姓名，或明确选择继续"),
        ("batch.gen.raw", "原文已修改、尚未重新解析：先重新解析，或明确放弃新原文"),
        ("batch.gen.empty", "没有勾选的行：没有可生成的内容"),
        ("batch.gen.busy", "正在生成：请等待或取消生成"),
        ("batch.gen.manual", "手动字高无效：原文保留"),
        ("batch.textOff", "当前文字不会进入制造几何"),
        ("batch.line.new", "新增"),
        ("batch.row.txtLong", "有 {0} 个 Unicode 标量，超过上限 {1}（原文保留，不截断）"),
        ("batch.from.draft", "当前模板草稿「{0}」"),
        ("batch.from.draftValid", "当前模板草稿「{0}」（不含尚未提交的无效输入）"),
        ("batch.from.instance", "所选实例「{0}」"),
        ("batch.from.default", "默认 P02 姓名牌头签"),
        ("batch.suite", "{0} · {1}"),
        ("batch.suite.plain", "书签"),
        ("batch.suite.batch", "批量"),
        ("batch.saved.pending", "已保存 · 名单待处理")
    };
    /// <summary>
    /// Lazy&lt;T&gt; runs BuildPhrases only on the first read of Value. With its default
    /// thread-safety mode, concurrent first reads still run the factory once, and if the factory
    /// throws, that exception is cached and rethrown on every later read. Because the value is only
    /// built when read, the phrase arrays above are already initialized by then.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> LazyPhrases = new(BuildPhrases);
    /// <summary>
    /// Same deferred, run-once construction as LazyPhrases. Here the factory is a lambda that calls
    /// BuildResources and yields a read-only dictionary.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> LazyResources = new(() => BuildResources());
}
