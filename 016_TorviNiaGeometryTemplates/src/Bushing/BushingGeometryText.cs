/*
 * Holds a fixed table of Chinese message templates for bushing geometry and mesh diagnostics,
 * install and fit states, path checks, status-panel words and inspection-pane entries, each under
 * a dotted key. Lookup goes through T, which finds the template in an ordinal dictionary built
 * lazily from the table on first use and fills any {n} placeholders with invariant-culture
 * formatting. Has answers key existence without throwing. Phrases hands back the table itself in
 * declaration order, without touching the dictionary. Fmt and Js only forward number formatting to
 * the shared path-text and parameter-resolver helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>
/// 衬套几何诊断／网格校验文案。
///
/// 只读的 `key → 当前文案` 表：正式几何诊断、装配状态、安装支持状态、
/// 导出诊断、参数拒绝、目标设备／产品边界、检查窗格条目和状态线。
/// </summary>
public static class BushingGeometryText
{
    /// <summary>全部条目（键名, 中文字面文案）。</summary>
    public static IReadOnlyList<(string Key, string Text)> Phrases => Base;

    /// <summary>按键取文案；未知键是内部错误。</summary>
    public static string T(string key, params object[] args)
    {
        // A null key fails here with ArgumentNullException, before the lookup, so the dictionary
        // indexer never sees null. Has handles the same case differently and returns false.
        ArgumentNullException.ThrowIfNull(key);
        // The first call to T or Has builds the dictionary. An unknown key throws
        // KeyNotFoundException from the indexer, which matches the rule that a missing key is an
        // internal error; callers that are unsure should ask Has first. Keys compare ordinally, so
        // "BSS.st.ok" does not find "bss.st.ok".
        string text = LazyIndex.Value[key];
        // Formatting happens only when at least one argument is passed. With no arguments, or a
        // null array, the raw template comes back with any {0} left as literal text, so separator
        // entries such as "bss.line.sep" come back unchanged. Invariant culture keeps numbers
        // culture-neutral: 1.5 prints as "1.5", never "1,5". Passing fewer arguments than the
        // template's highest index throws FormatException; "bsi.shaftBase" needs five. Extra
        // arguments are ignored. Example: T("bsi.range", 10, 90) turns "{0}％～{1}％" into "10％～90％".
        return args is { Length: > 0 }
            ? string.Format(CultureInfo.InvariantCulture, text, args)
            : text;
    }

    /// <summary>判断是否存在某个键。</summary>
    public static bool Has(string key) => key is not null && LazyIndex.Value.ContainsKey(key);

    /// <summary>毫米数按路径显示约定格式化。</summary>
    public static string Fmt(double v, int digits = 2) => BushingPathText.Fmt(v, digits);

    /// <summary>范围参数专用的 JavaScript 数字形态由共享解析器给出。</summary>
    public static string Js(double v) =>
        BushingParameterResolver.JsNumber(v);

    /// <summary>
    /// Each entry pairs a key with its template, and the comment lines only group them. Key
    /// prefixes follow the groups: bsk for geometry generation, bsw for thinnest-wall position, bsi
    /// for mesh, size and install diagnostics, bss for status words, bsg for member submission, bsr
    /// for pane entries, and bso for check-result reasons. Placeholders are positional {0}, {1},
    /// and so on. The texts hold no other braces, so string.Format reads every brace as a
    /// placeholder. Adding a literal brace would require doubling it. Keys must be unique, because
    /// the index below rejects duplicates.
    /// </summary>
    private static readonly (string Key, string Text)[] Base =
    {
        // 几何生成诊断。
        ("bsk.dhNonPos.minus", "最终净孔 Dh＝{0}−{1}＝{2} ≤ 0：不生成实体"),
        ("bsk.dhNonPos.plus", "最终净孔 Dh＝{0}＋{1}＝{2} ≤ 0：不生成实体"),
        ("bsk.noWall", "外径 D {0} ≤ 最终净孔 Dh {1}：没有壁（不生成零厚或负厚实体，不出空网格）"),
        ("bsk.sleeveNone", "法兰厚度 tf {0} ≥ 总长 L {1}：套筒段 Lb＝L−tf＝{2} 不为正（L 含法兰厚度）"),
        ("bsk.flangeNone", "法兰外径 Df {0} ≤ 套筒外径 D {1}：没有法兰肩面"),
        ("bsk.chamferSum", "两端倒角 cA＋cB＝{0} ≥ 总长 {1}：没有直孔段"),
        ("bsk.wallThin", "径向最小材料 {0} mm ＜ 候选 {1}（位置：{2}；rout {3} − rin {4}）"),
        ("bsk.wallOk.uniform", "径向最小材料 {0} mm ≥ 候选 {1}（全长直孔段相同）"),
        ("bsk.wallOk.at", "径向最小材料 {0} mm ≥ 候选 {1}（位置：{2}）"),
        ("bsk.flangeThin", "法兰轴向厚度 tf {0} ＜ 候选 {1}"),
        ("bsk.flangeNarrow", "法兰径向伸出 p＝(Df−D)/2＝{0} ＜ 候选 {1}"),
        ("bsk.straightShort", "倒角后直孔段 L−cA−cB＝{0} ＜ 候选 {1}"),

        // 最薄位置文字。
        ("bsw.uniform", "全长直孔段相同"),
        ("bsw.shoulderFlange", "法兰肩位法兰侧（Z＝{0}⁻，外缘 Df）"),
        ("bsw.shoulderSleeve", "法兰肩位套筒侧（Z＝{0}⁺，外缘 D）"),
        ("bsw.shoulderSleeveChamfer", "法兰肩位套筒侧（Z＝{0}⁺，外缘 D；倒角延伸到此）"),
        ("bsw.startMouthChamfer", "起端孔口（倒角入口，Z＝{0}）"),
        ("bsw.startMouth", "起端孔口（Z＝{0}）"),
        ("bsw.endMouthChamfer", "末端孔口（倒角入口，Z＝{0}）"),
        ("bsw.endMouth", "末端孔口（Z＝{0}）"),
        ("bsw.startChamferEnd", "起端倒角终点（Z＝{0}）"),
        ("bsw.endChamferEnd", "末端倒角终点（Z＝{0}）"),
        ("bsw.straight", "直孔段（Z＝{0}）"),

        // 网格与导出级诊断。
        ("bsi.geoRule", "生成规则 {0} 未知：不按当前规则猜测、不重建"),
        ("bsi.meshInvalid", "{0}网格自检不通过：{1}"),
        ("bsi.meshUnsupported", "{0}半截面轮廓不能回转成合法实体（{1}）：本轮不生成（不改尺寸、不截小）"),
        ("bsi.island", "{0}网格有 {1} 个分离实体（一个打印成员必须是一个连续实体）"),
        ("bsi.rbMismatch", "导出级回读不符：{0} 回读 {1}，解析 {2}"),
        ("bsi.rbWallUnk",
            "导出级最薄材料未确认：网格回读 {0} mm ＜ 候选 {1}，解析 {2} ≥ 候选——" +
            "离散误差（外圆弦高 ≤{3}）跨过阈值，不当通过；不能作为合格制造结果输出" +
            "（增加外径或减小孔径约 0.02 可恢复）"),
        ("bsi.internal", "内部错误：{0}（请报告此组合）"),

        // 尺寸影响。
        ("bsi.sizeOver", "成品 {0} 向 {1} mm 超过 E/J 产品硬上限 100（定界：{2}）：不允许应用为合格 E02；换大设备、隐藏、改称参考、只导出一部分或改显示缩放都不能绕过；不自动缩放"),
        ("bsi.memberOver", "{0} {1} 向 {2} mm 超过 100"),
        ("bsi.poseOver", "按输出姿态“{0}”真实旋转后 {1} 向 {2} mm 超过 100（先旋转全部顶点再取包络）：阻止该姿态；回到合格姿态后重新预检"),
        ("bsi.budget.in", "首样板预算 {0}（默认设计目标，不是限制）：当前成品 {1}，在预算内"),
        ("bsi.budget.over", "首样板预算 {0}（默认设计目标，不是限制）：当前成品 {1}，超出预算的轴：{2}（仍按 100 mm 判断）"),

        // 安装关系。
        ("bsi.comp.shaftProd", "配合轴（显式计入成品 · 另备件）"),
        ("bsi.comp.shaftRef", "配合轴（环境参考）"),
        ("bsi.comp.mount", "安装孔座（外部环境参考）"),
        ("bsi.planNoRef", "安装方案没有参考对象：配合与路径无法作为必要条件——启用配合轴或孔座参考，或显式切回“仅设计轴套（安装未评估）”"),
        ("bsi.fitNA", "配合轴参考未启用：内孔—轴配合与穿入路径未评估（不是通过）"),
        ("bsi.shaftSrc", "配合轴来源未记录：内孔—轴配合未确认"),
        ("bsi.shaftPartial", "轴段部分重叠：{0}——只评估重叠段，不当成全长装入"),
        ("bsi.shaftBase", "内孔—轴（Dh {0}、Ds {1}）：Cd＝{2}，Cr＝{3}；{4}"),
        ("bsi.fitClear", "{0}——名义间隙（不等于实物一定可装）"),
        ("bsi.fitNear", "{0}——近距 ≤{1}（当前候选提示距离）：实物可能卡滞"),
        ("bsi.fitZero", "{0}——零间隙（名义接触）：不保证实物可装"),
        ("bsi.fitInterf", "{0}——名义干涉 {1}（直径）：不是“无碰撞、可自由插入”"),
        ("bsi.pressUnsupported.shaft", "{0}——名义过盈 {1}（过盈试配候选：安装方案的过盈模式本轮未实施，不能作为合格方案）"),
        ("bsi.pressCand", "{0}——名义过盈 {1}（过盈试配候选：只是计算状态，未验证压装、夹紧、保持或拆装）"),
        ("bsi.unresolved", "{0}——数值不可用：未确认"),
        ("bsi.stopShapeOnly", "法兰肩面已生成；没有孔座资料：只确认模型有肩面，不确认安装接触或保持力"),
        ("bsi.mountUnk", "孔座资料未知：外圆—孔座配合与法兰止挡未确认"),
        ("bsi.mountRingBad", "孔座支承环无宽度（Dsupport {0} ≤ Db {1}）：孔座资料不完整"),
        ("bsi.mountBase", "外圆—孔座（D {0}、Db {1}）：Cb＝{2}，Cbr＝{3}；内孔 J01 档位不能当作这个界面的验证"),
        ("bsi.mountNA.install", "必要安装孔座与套筒没有轴向重叠（套筒 Z {0}…{1}，孔座 Z {2}…{3}）：外圆配合与到位关系未评估——安装方案的必要条件不成立：不能完成为合格方案，也不能输出该方案；把孔座移到实际到位位置，或显式切回“仅设计轴套（安装未评估）”后重新预检"),
        ("bsi.mountNA.design", "套筒与孔座没有轴向重叠（套筒 Z {0}…{1}，孔座 Z {2}…{3}）：外圆配合与到位关系未评估（仅设计轴套：安装未评估，不是通过）"),
        ("bsi.mountClear", "{0}——名义间隙"),
        ("bsi.mountNear", "{0}——近距 ≤{1}"),
        ("bsi.mountZero", "{0}——零间隙：不保证实物可装"),
        ("bsi.mountInterf", "{0}——名义干涉 {1}"),
        ("bsi.mountPress", "{0}——名义过盈 {1}（过盈试配候选，未验证）"),
        ("bsi.noStop", "直套没有法兰：相对孔座没有轴向定位（需要外部手段，软件不推断）"),
        ("bsi.stop", "法兰止挡：{0}"),
        ("bsi.stopScope",
            "法兰外肩只用于“衬套相对孔座的单向轴向定位”：只阻止轴套沿 +Z 继续进入孔座，沿 −Z 退出未被锁止；单侧法兰不证明衬套双向固定；孔内轴的轴向保持未定义"),
        ("bsi.who", "（{0}）"),
        ("bsi.range", "{0}％～{1}％"),
        ("bsi.pathHit", "{0}：确定干涉{1}，进度 {2}（{3}）——只查端点或少量采样会漏判；不能写全路径安全"),
        ("bsi.pathUnres", "{0}：有关系的数值不可用（{1}）：未确认，不解释成无碰撞"),
        ("bsi.pathPress", "{0}：名义过盈区{1}，进度 {2}——不是自由装入；压装工艺未定义"),
        ("bsi.pathNear", "{0}：近距 ≤{1}（{2}），进度 {3}（当前候选提示距离）"),
        ("bsi.pathNear.noWho", "{0}：近距 ≤{1}，进度 {2}（当前候选提示距离）"),
        ("bsi.pathPartial", "{0}：只检查了到位前 {1}％ 的路径——部分检查，完整路径未确认"),
        ("bsi.pathPartial.fixture", "{0}：只检查了到位前 {1}％ 的路径——部分检查，完整路径未确认（人工测试夹具）"),
        ("bsi.j01", "J01 配合档：{0}——{1}"),
        ("bsi.j01Svc", "{0}：{1}"),

        ("bsi.realUnverified", "实物待验证：实际打印、装入、滑动／转动、保持、承载、磨损、润滑与寿命都不在软件检查范围（没有实物记录不阻止合法完成、保存与普通输出）"),
        ("bsi.tag.fallback", "需要处理的问题"),

        // Status summary words（状态面板核心词）。
        ("bss.st.ok", "通过"),
        ("bss.st.partial", "部分（有未确认或提示）"),
        ("bss.st.bad", "失败"),
        ("bss.st.unknown", "未确认"),
        ("bss.st.off", "未检查／未评估"),
        ("bss.st.na", "不适用"),
        ("bss.st.unverified", "待实物验证"),
        ("bss.st.record", "有记录"),
        ("bss.st.out", "放不下"),
        ("bss.st.pend", "处理中"),
        ("bss.st.none", "无记录"),
        ("bss.P.off", "没有启用参考：装入路径未检查"),
        ("bss.F.off", "没有启用参考：配合与安装未评估（不是通过）"),
        ("bss.P.none", "没有启用参考：装入路径未检查（配合轴穿入、轴套装入孔座都没有可检查的对象；不是通过）"),
        ("bss.P.none.short", "未检查（没有启用参考）"),
        ("bss.P.range", "{0} 已检查进度 {1}％—100％、未检查 0—{1}％"),
        ("bss.P.bad.short", "失败"),
        ("bss.P.unres.item", "{0}：有关系的数值不可用（{1}）"),
        ("bss.P.unres", "{0}——未确认，不解释成无碰撞"),
        ("bss.P.unres.short", "未确认（数值不可用）"),
        ("bss.P.partial", "部分检查：{0}——完整路径未确认"),
        ("bss.P.partial.short", "部分检查"),
        ("bss.P.warn", "已检查全程，但有提示（{0}）：{1}"),
        ("bss.P.warn.item", "{0} {1}"),
        ("bss.P.warn.short", "已检查全程（提示：{0}）"),
        ("bss.P.ok", "已检查全程：{0}"),
        ("bss.P.ok.item", "{0}（进度 0—100％，最差 {1}，终点 {2}）"),
        ("bss.P.ok.short", "已检查全程（{0}）"),
        ("bss.P.ok.touch", "名义接触"),
        ("bss.P.ok.sep", "分离"),
        ("bss.notBuilt", "实体未生成"),
        ("bss.notBuiltChecks", "实体未生成，相关检查未完成"),
        ("bss.G.word.same", "通过：轴套闭合、单连通、孔贯通；径向材料、法兰与导出级回读一致"),
        ("bss.G.word.detail", "通过：轴套闭合、单连通、孔贯通；径向材料、法兰与导出级回读见明细"),
        ("bss.S.word", "成品 {0} mm ≤ 100"),
        ("bss.D.fits", "{0}：轴套按工程输出姿态放得下"),
        ("bss.D.out", "{0}：放不下（不改设计尺寸）"),
        ("bss.D.why", "设备资格与产品上限分开；工艺余量待切片"),
        ("bss.D.none", "没有本次目标设备：目标制造只在输出时按本次目标设备与姿态判定（不假设当前机型）"),
        ("bss.J.withFixture", "{0}（测试夹具）"),
        ("bss.J.svc", "{0} · 真实 J01 未接入"),
        ("bss.J.prop", "J01（工程配置条件）{0}"),
        ("bss.R.record", "有记录：{0}"),
        ("bss.R.stale", "记录不适用：{0}"),
        ("bss.R.why", "装入、滑动／转动、保持、承载、磨损与寿命都不由几何推导；软件检查不计为实物"),
        ("bss.R.pr", "实际打印"),
        ("bss.R.as", "实际装配／试配"),
        ("bss.R.us", "使用／滑动／保持"),
        ("bss.ck.none", "无软件检查记录"),
        ("bss.install.noGeo", "本次：无有效几何，安装关系未评估"),
        ("bss.install.fail", "本次未通过：{0}（必要条件不成立，不放行）"),
        ("bss.install.unk", "本次有未评估项：{0}（必要条件未确认，不放行）"),
        ("bss.install.pass", "本次必要条件全部通过：配合与定位 {0} · 装入路径 {1}"),
        ("bss.install.pass.notes", "本次必要条件全部通过：配合与定位 {0} · 装入路径 {1}；提示：{2}"),
        ("bss.install.noRef", "本次：安装未评估（没有启用参考）"),
        ("bss.install.design", "本次：安装未评估（仅设计轴套；参考结果只作诊断）"),
        ("bss.install.design.na", "本次：安装未评估（仅设计轴套；参考结果只作诊断）——未评估：{0}"),
        ("bss.install.design.diag", "本次：安装未评估（仅设计轴套；参考结果只作诊断）；诊断提示：{0}"),
        ("bss.install.design.both", "本次：安装未评估（仅设计轴套；参考结果只作诊断）——未评估：{0}；诊断提示：{1}"),
        ("bss.panel.why", "{0}：{1}"),
        ("bss.panel.paren", "{0}（{1}）"),
        ("bss.line.item", "{0} {1}"),
        ("bss.line.sep", " · "),
        ("bss.list.sep", "、"),
        ("bss.clause.sep", "；"),

        // 单成员提交错误。
        ("bsg.gateFail", "成员网格未通过导出级门禁或成员与物品身份不符：本次不提交，保持上次有效结果（不填缝、不删小块）"),
        ("bsg.recheck", "按当前规则与检查口径重新校验不通过：{0}"),
        ("bsg.recheck.none", "当前参数不能生成"),

        // 可打印装配部件检查窗格条目。
        ("bsr.bushing", "轴套（打印成员 · 与签名、回读和导出同一份面片）"),
        ("bsr.shaft", "配合轴（参考 · 有限轴段 · 不打印、不进 STL／3MF）"),
        ("bsr.shaftProd", "配合轴（显式计入成品的另备件 Purchased · 不打印）"),
        ("bsr.mount", "安装孔座（外部环境参考 · 直通圆孔 · 不计入成品）"),
        ("bsr.contact", "法兰接触环带示意（参考；只解释，不裁材料）"),
        ("bsr.path", "装入路径辅助线（参考；只说明方向与范围）"),

        // 可打印装配部件检查结果的理由串。
        ("bso.profile.nonFinite", "轮廓尺寸不是有限数值：不回转实体"),
        ("bso.profile.chamferNeg", "孔口倒角为负：不回转实体"),
        ("bso.profile.dh", "最终净孔 Dh 不为正：不回转实体"),
        ("bso.profile.noWall", "外径 D 不大于最终净孔 Dh（没有壁）：不回转实体"),
        ("bso.profile.tf", "法兰厚度 tf 不为正：不回转实体"),
        ("bso.profile.lb", "套筒段 Lb＝L−tf 不为正：不回转实体"),
        ("bso.profile.flange", "法兰外径 Df 不大于套筒外径 D（没有法兰肩面）：不回转实体"),
        ("bso.profile.chamferSum", "两端倒角 cA＋cB 不小于总长（没有直孔段）：不回转实体"),
        ("bso.profile.selfIntersect", "转折点 Z＝{0} 处内孔半径 {1} 不小于外半径 {2}（轮廓自交）：不回转实体"),
        ("bso.cls.pen", "确定干涉"),
        ("bso.cls.press", "名义过盈区（过盈试配候选，压装未验证）"),
        ("bso.cls.near", "近距 ≤{0}（候选提示距离）"),
        ("bso.cls.part", "部分检查（完整路径未确认）"),
        ("bso.cls.touch", "名义接触（零间隙或肩面相接）"),
        ("bso.cls.unres", "未确认（数值不可用）"),
        ("bso.cls.sep", "分离"),
        ("bso.cls.idle", "不在本步"),
        ("bso.step.mount", "{0}沿 +Z 装入孔座"),
        ("bso.step.shaft", "配合轴沿 +Z 穿入内孔"),
        ("bso.rel.shaftBore", "配合轴 ↔ 轴套内孔"),
        ("bso.rel.sleeve", "套筒外圆 ↔ 孔座孔"),
        ("bso.rel.flange", "法兰 ↔ 孔座工作面（声明的落座接触）"),
        ("bso.rel.shaftMount", "配合轴 ↔ 孔座孔"),
        ("bso.path.direction", "+Z（拆出为 −Z，沿反方向退出不受法兰止挡）"),
        ("bso.path.checked.partial", "进度 {0}％—100％"),
        ("bso.path.checked.full", "进度 0—100％（全程）"),
        ("bso.path.method", "解析区间（全程）"),
        ("bso.path.method.partial", "解析区间（全程）；只检查到位前 {0}％（覆盖不全）"),
        ("bso.path.method.bore", "内孔 rin(z) 分段线性（倒角入口、直孔段、另一端分别解析）"),
        ("bso.path.method.overlap", "径向重叠 {0}：按轴向重叠长度解析"),
        ("bso.path.method.gap", "径向分离 {0}：轴向重叠期间按单边径向净距分类"),
        ("bso.path.unres.shaft", "有关系的数值不可用（轴径、轴段或内孔尺寸非有限）"),
        ("bso.path.unres.layer", "有关系的数值不可用（非有限、空区间或维数错误）"),
        ("bso.path.unres.gap", "有关系的数值不可用（径向净距非有限）"),
        ("bso.path.unres.travel", "行程数值不可用"),
        ("bso.path.owner.mount", "孔座"),
        ("bso.path.unres.ring", "孔座支承环无宽度（Dsupport 不大于 Db）：孔座资料不完整，与孔座的路径关系未确认"),
        ("bso.path.start.mount", "轴套顶端位于 Z＝{0}（孔座外侧 −Z 方）"),
        ("bso.path.end.flange", "法兰肩面到达 Z＝0（孔座工作面 Z＝{0}）"),
        ("bso.path.end.sleeve", "直套到达正常装配位置（无轴向止挡）"),
        ("bso.path.start.shaft", "轴段顶端位于 Z＝{0}（轴套起端外侧）"),
        ("bso.path.end.shaft", "轴段到达 [{0}, {1}]"),
        ("bso.timeline.none", "没有可检查的装入步骤（参考未启用）"),
        ("bso.timeline.at", "第 {0}／{1} 步 · {2} · 步内 {3}％（离到位 {4} mm）· {5} · 本步全程：{6}"),
        ("bso.stop.contact", "工作肩面名义接触（+Z 单向定位）"),
        ("bso.stop.gap", "轴向分离（工作面一侧，未接触）"),
        ("bso.stop.sepBack", "轴向分离（孔座在法兰背面一侧）"),
        ("bso.stop.back", "背面接触（不是工作肩面止挡）"),
        ("bso.stop.pen", "真实材料穿透（不是接触）"),
        ("bso.stop.noRing", "不与支承环相交"),
        ("bso.stop.narrow", "有效环带过窄（无法确认）"),
        ("bso.stop.unk", "资料未知（未确认）"),
        ("bso.stop.why.unk", "孔座资料未知：法兰止挡未确认（不沿用名义接触结论）"),
        ("bso.stop.hint.dbGeDf", "（Db≥Df：法兰会进入孔内）"),
        ("bso.stop.hint.small", "（支承环外界过小）"),
        ("bso.stop.why.noRadial", "法兰材料 r {0}…{1} 与孔座支承环 {2}…{3} 径向不相交{4}：无法确认止挡"),
        ("bso.stop.why.pen", "孔座 Z {0}…{1} 与法兰材料 Z {2}…0 轴向重叠 {3} mm，且径向材料相交（r {4}…{5}）：真实材料穿透（不是接触）"),
        ("bso.stop.why.noRing", "法兰肩面 {0}…{1} 与支承环 {2}…{3} 不相交{4}：无法确认止挡"),
        ("bso.stop.why.gap", "法兰工作肩面（Z＝0）与孔座工作面（Z＝{0}）相距 {1} mm：轴向分离、未接触，不沿用接触结论"),
        ("bso.stop.why.narrow", "有效接触环带 r {0}…{1} 宽 {2} ＜ 候选 {3}（面积 {4}π，保留不清零）：支承环外界过小，无法确认止挡"),
        ("bso.stop.why.contact", "接触环带 r {0}…{1}，A＝{2}π≈{3} mm²：相对孔座的 +Z 单向定位满足当前名义几何"),
        ("bso.stop.why.sepBack", "孔座 Z {0}…{1} 位于法兰背面（Z＝{2}）的 −Z 侧，相距 {3} mm：轴向分离、材料不重叠；工作肩面没有接触（声明路径途中是否被孔座阻挡见“装入路径”）"),
        ("bso.stop.why.back", "孔座顶面（Z＝{0}，朝 +Z）与法兰背面（Z＝{1}，朝 −Z）相接，材料不重叠（相接环带 r {2}…{3}）：这是背面接触，不是 Z＝0 工作肩面的 +Z 单向止挡——止挡不成立"),
        ("bso.rb.wall", "导出级最薄材料"),
        ("bso.rb.pass", "最小通径"),
        ("bso.rb.len", "总长"),
        ("bso.rb.tf", "法兰厚度"),
        ("bso.rb.coax", "内外圆同轴（截面形心偏移）"),
        ("bso.rb.comps", "连通实体数"),
        ("bso.rb.through", "贯通孔（每个截面恰为外环＋孔环）"),
        ("bso.mesh.nonFinite", "非有限坐标"),
        ("bso.mesh.open", "{0} 条未成对边（不封闭）"),
        ("bso.mesh.nonManifold", "{0} 条边被多于两个面同向使用（非流形或只有线接触）"),
        ("bso.mesh.duplicate", "{0} 个重复面"),
        ("bso.mesh.volume", "有向体积不为正（{0}）"),
        ("bso.fit.shaftNone", "轴段 [{0}, {1}] 与轴套 [{2}, {3}] 没有轴向重叠：静态配合未评估（轴在孔外不因直径较大判为碰撞）"),
        ("bso.fit.shaftThrough", "轴段贯穿轴套全长：重叠段最小单边径向净距 {0}（Z＝{1}）"),
        ("bso.fit.shaftPartial", "部分重叠 {0} mm（Z {1}…{2}）：重叠段最小单边径向净距 {3}（Z＝{4}）"),
        ("bso.fit.mountUnres", "套筒与孔座的轴向重叠数值不可用：外圆配合未确认"),
        ("bso.fit.mountNone", "套筒与孔座没有轴向重叠：外圆配合未评估"),
        ("bso.fit.mount", "外圆—孔座单边径向净距 Cbr＝{0}（套筒段重叠 {1} mm）"),
    };

    /// <summary>
    /// The dictionary is built once, the first time Value is read, so merely loading the class
    /// costs nothing; Base is already assigned by then because static initializers run first.
    /// ToDictionary throws ArgumentException if two entries share a key. With Lazy's default
    /// thread-safe mode that exception is cached, so every later T or Has call rethrows it, while
    /// Phrases keeps working because it reads Base directly.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> LazyIndex = new(() =>
        Base.ToDictionary(p => p.Key, p => p.Text, StringComparer.Ordinal));
}
