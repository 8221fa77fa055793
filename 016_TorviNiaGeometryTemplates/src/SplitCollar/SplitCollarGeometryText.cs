/*
 * Keeps the user-visible split-collar geometry wording as key-to-format-string pairs and resolves
 * keys to text. The text comes from two sources: a fixed base table, and a registered table that
 * BuildRegistered assembles from a literal list, every relation-class enum value and the template
 * issues that carry a tag. Three Lazy fields form a chain that is evaluated only on first use: T
 * or Has forces LazyIndex, LazyIndex reads Phrases and so forces LazyPhrases, and LazyPhrases runs
 * BuildRegistered. Once built, the phrase array and the ordinal dictionary are reused for the life
 * of the process, so later lookups only read shared state. Each Lazy here uses the default
 * thread-safe mode, so concurrent first callers share a single build.
 */
using System.Globalization;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// Geometry-stage user-visible wording that is reproduced from a geometry atom (class
/// name, relation reason, issue tag, piece label).
///
/// Geometry is Core's downstream project, so Core could not register these without a
/// reverse reference; the geometry layer therefore keeps its own table with the SAME
/// key space and the SAME placeholder space as the Core catalogue.
///
/// The full phrase set is the Core base table followed by every geometry-side
/// registration.
/// </summary>
public static class SplitCollarGeometryText
{
    /// <summary>Core base table (with the geometry registrations, the entries that <see cref="T"/> can look up).</summary>
    private static readonly (string Key, string Text)[] Base =
    {
        ("sck.dh.ok", "最终净孔 Dh＝{0}"),
        ("sck.dh.fail", "最终净孔 Dh＝d0＋ΔD＝{0} ≤ 0：不生成实体"),
        ("sck.wall0.ok", "有环壁：R＞r"),
        ("sck.wall0.fail", "外径 D {0} ≤ 净孔 Dh {1}：没有环壁，不生成实体"),
        ("sck.gapBore.ok", "自由缝 g {0} ＜ Dh"),
        ("sck.gapBore.fail", "自由缝 g {0} ≥ 净孔 Dh {1}：超出本候选支持域（0＜g＜Dh），不生成实体"),
        ("sck.q.ok", "承压面 a＜q＜R"),
        ("sck.q.fail", "承压面半距 q {0} 不在 (a＝{1}, R＝{2}) 内：超出本候选支持域，不生成实体"),
        ("sck.lugIn.ok", "耳内缘 x0＝{0} ＞ r"),
        ("sck.lugIn.fail", "耳内缘 x0＝R−uRoot＝{0} ≤ r＝{1}：耳伸进内孔，超出本候选支持域，不生成实体"),
        ("sck.rootConn.ok", "耳根与圆环有正体积连接"),
        ("sck.rootConn.fail", "耳根与圆环没有正体积连接（耳内缘 x0＝{0} 处外圆高度 {1} ≤ a）：耳会漂浮，不生成实体"),
        ("sck.hb.ok", "孔只切耳：uBolt−h/2＝{0} ＞ εg"),
        ("sck.hb.fail", "螺钉孔钻入主圆环：uBolt−h/2＝{0} ≤ εg（本候选的孔只能切耳）"),
        ("sck.ring.ok", "环壁 tRing＝R−r {0} ≥ 候选 {1}"),
        ("sck.ring.fail", "环壁 tRing＝R−r {0} ＜ 候选 {1}（定位到{2}）"),
        ("sck.root.ok", "耳根保守搭接 tRoot＝√(R²−q²)−(R−uRoot) {0} ≥ 候选 {1}"),
        ("sck.root.fail", "耳根保守搭接 tRoot＝√(R²−q²)−(R−uRoot) {0} ＜ 候选 {1}（定位到{2}）"),
        ("sck.end.ok", "孔到耳端 tEnd＝eOut−uBolt−h/2 {0} ≥ 候选 {1}"),
        ("sck.end.fail", "孔到耳端 tEnd＝eOut−uBolt−h/2 {0} ＜ 候选 {1}（定位到{2}）"),
        ("sck.inner.ok", "孔到耳根内缘 tInner＝uRoot＋uBolt−h/2 {0} ≥ 候选 {1}"),
        ("sck.inner.fail", "孔到耳根内缘 tInner＝uRoot＋uBolt−h/2 {0} ＜ 候选 {1}（定位到{2}）"),
        ("sck.z.ok", "孔到上下端面 tZ＝W/2−h/2 {0} ≥ 候选 {1}"),
        ("sck.z.fail", "孔到上下端面 tZ＝W/2−h/2 {0} ＜ 候选 {1}（定位到{2}）"),
        ("sck.ear.ok", "耳名义厚度 tEar＝q−g/2 {0} ≥ 候选 {1}"),
        ("sck.ear.fail", "耳名义厚度 tEar＝q−g/2 {0} ＜ 候选 {1}（定位到{2}）"),
        ("sck.fit.off", "轴参考未启用：内孔—轴配合未评估（不是通过）"),
        ("sck.fit.unres", "轴尺寸非有限：未确认"),
        ("sck.cov.full", "覆盖全部环宽（轴段 Z {0}…{1} 包含 [0, {2}]）"),
        ("sck.cov.partial", "部分覆盖：重叠 {0} / 环宽 {1}"),
        ("sck.cov.touchEnd", "只有端面位置接触，重叠 0（不能称已穿入或已夹持）"),
        ("sck.cov.none", "与环体沿 Z 相隔 {0} mm，重叠 0"),
        ("sck.fit.why.sep", "{0}；Cd＝Dh−Ds＝{1}，Cr＝{2}（自由状态名义间隙）"),
        ("sck.fit.why.near", "{0}；Cd＝Dh−Ds＝{1}，Cr＝{2}（近距 ≤{3}）"),
        ("sck.fit.why.touch", "{0}；Cd＝Dh−Ds＝{1}，Cr＝{2}（名义接触：不称顺畅滑入）"),
        ("sck.fit.why.pen", "{0}；Cd＝Dh−Ds＝{1}，Cr＝{2}（名义干涉：声明的无变形路径失败）"),
        ("sck.fit.why.unres", "{0}；Cd＝Dh−Ds＝{1}，Cr＝{2}（未确认）"),
        ("sck.fit.why.noOverlap", "{0}；Cd＝Dh−Ds＝{1}，Cr＝{2}（无重叠段：径向配合未评估）"),
        ("sck.hole.why", "杆孔单边 (h−ds)/2＝{0}"),
        ("sck.hole.why.touch", "杆孔单边 (h−ds)/2＝{0}（ds＝h 只记名义接触，不称顺畅滑入）"),
        ("sck.hole.why.pen", "杆孔单边 (h−ds)/2＝{0}（ds＞h：杆孔干涉）"),
        ("sck.len.flush", "名义杆端与螺母外侧齐平（只说明几何覆盖，不据此批准实际啮合）"),
        ("sck.len.cover", "名义外伸 e＝{0}（名义杆长覆盖螺母厚度；有效螺纹啮合未确认）"),
        ("sck.len.short", "长度不足：杆端只比负 Y 耳面伸出 {0}，螺母厚 {1}，差 {2}——不能写长度满足完整螺母覆盖"),
        ("sci.specSrc.unknown", "紧固件来源未记录或不完整：配套关系与实际规格未确认（按输入的名义尺寸计算；不凭名称猜尺寸）"),
        ("sci.specSrc.known", "紧固件：{0}"),
        ("sci.specSrc.demo", "紧固件：{0}（演示配套／待实物验证；不是标准型号）"),
        ("sci.specDiff", "紧固件尺寸与来源快照不一致（{0} 已手改）：按当前输入计算，来源追溯保留；配套关系需重新确认"),
        ("sci.specPair", "螺钉与螺母的配套身份未记录：杆径相同不代表牙型、牙距或旋向相配"),
        ("sci.specThread.snap", "有效牙区快照：{0}"),
        ("sci.specThread.none", "有效螺纹啮合未确认（没有有效牙区快照）：简化圆柱接触只代表名义包络，不证明螺纹配对成功"),
        ("sci.holeFit.pen", "杆孔干涉：ds {0} ＞ h {1}（{2}）"),
        ("sci.holeFit.touch", "杆孔名义接触：ds＝h {0}——只记名义接触，不称顺畅滑入"),
        ("sci.holeFit.near", "杆孔近距：{0}"),
        ("sci.supportDomain", "超出本候选安装支持域：不满足 {0}（必要条件，仍须核对完整承压面与无禁止穿透）"),
        ("sci.lenOk", "G＝2q＝{0}；{1}"),
        ("sci.bearOk.head", "{0} 头下承压：外轮廓落在耳面内、耳孔严格在头部投影内，扣孔后名义接触面积 {1} mm²（＝{2}π；局部名义面积，不是承载力）"),
        ("sci.bearNone.head", "{0} 头下没有完整有效的名义承压区：{1}（不是“完整承压”；支持域另由 ds≤h＜dk 门禁判断）"),
        ("sci.bearPartial.head", "{0} 头下支承超出耳面（{1}）：部分支承超出本候选安装支持域，不用面积比例推定承载（真实接触 {2} mm²）"),
        ("sci.bearOk.nut", "{0} 螺母承压：外轮廓落在耳面内、耳孔严格在螺母内切圆内，扣孔后名义接触面积 {1} mm²"),
        ("sci.bearNone.nut", "{0} 螺母没有完整有效的名义承压区：{1}（支持域另由 h＜s 门禁判断）"),
        ("sci.bearPartial.nut", "{0} 螺母承压面超出耳面（{1}）：部分支承超出本候选安装支持域（真实接触 {2} mm²）"),
        ("sci.planNoShaft", "核对安装方案需要有限轴：轴参考未启用，必要条件缺数据——启用有限轴，或显式切回“仅设计环体”后重新预检"),
        ("sci.fitNA", "轴参考未启用：内孔—轴配合与轴向装入未评估（不是通过）"),
        ("sci.shaftSrc", "轴来源未记录：内孔—轴配合未确认"),
        ("sci.shaftCov.install", "核对安装方案要求轴段覆盖全部环宽 [0, W]：{0}——必要条件不成立（0＜Loverlap＜W 只作部分覆盖诊断，Loverlap＝0 不算已装入）"),
        ("sci.shaftCov.design", "{0}（仅设计环体：只作诊断）"),
        ("sci.fit.base", "内孔—有限轴：{0}"),
        ("sci.fitInterf", "{0}——不是“无碰撞、可自由装入”；本轮不模拟掰开单开口或让两半刚性穿透套进过大的轴"),
        ("sci.fitNear", "{0}：实物可能卡滞"),
        ("sci.fitClear", "{0}——名义间隙不等于实物一定可装"),
        ("sci.clampScope", "端面与限位用途：环体有两个端面，可作限位用途候选；没有受挡件资料时不确认某个真实零件已被止挡，更不确认轴向保持力、预紧力、扭矩或摩擦保持"),
        ("sci.installOk", "所声明名义装配关系通过／实际紧固与保持待验证（有效牙区、配套资料或工具操作没有验证时各自保持未确认）"),
        ("sci.installOk.demo", "所声明名义装配关系通过／实际紧固与保持待验证（有效牙区、配套资料或工具操作没有验证时各自保持未确认；演示配套：只演示逻辑，不等同实际规格或实物验证）"),
        ("sci.relPen.bear", "{0}：承压对象穿透（{1}）"),
        ("sci.relPen", "{0}：禁止穿透，{1}（{2}）——杆孔通过也不能代替这一项"),
        ("sci.relUnres", "{0}：未解析（{1}）——不当作无碰撞"),
        ("sci.relTouch", "{0}：名义接触（不在声明的承压面内）"),
        ("sci.relNear", "{0}：近距 {1}（≤{2}，当前候选提示距离）"),
        ("sci.holeBreak", "{0}：{1}"),
        ("sci.geoRule", "生成规则 {0} 未知：不按当前规则猜测、不重建"),
        ("sci.internal", "内部错误：{0}（请报告此组合）"),
        ("sci.meshInvalid", "{0}网格自检不通过：{1}"),
        ("sci.island", "{0}网格有 {1} 个分离实体（每个打印成员必须是一个连续实体）"),
        ("sci.congruent.ok", "两半几何全等（正 Y 半环绕 X 转 180°、沿 Z 平移 W 后与负 Y 半环逐顶点一致；身份仍各自独立）——交换打印位置或对称交换装配位置不改变检查结果"),
        ("sci.congruent.bad", "两半几何不全等（{0} 个顶点不对应）：交换必须重算"),
        ("sci.rbMismatch", "导出级回读不符：{0} 回读 {1}，解析 {2}"),
        ("sci.rbUnk", "导出级未确认：{0} 网格回读 {1} ＜ 候选 {2}，解析 {3} ≥ 候选——离散误差（弦高 ≤{4}）跨过阈值，不当通过；不能作为合格制造结果输出（增大对应留边约 0.02 可恢复）"),
        ("sci.jNA", "局部试配 J01：本轮未复用（真实 J01 服务未接入）；不另起一套 J01，也不把没有 J01 记录变成完成或普通导出的禁令"),
        ("sci.realUnverified", "夹紧／轴向保持待验证：实际打印、装配／试配、拧紧、夹紧、限位、保持与寿命都不在软件检查范围（没有实物记录不阻止合法完成、保存与普通输出）"),
        ("scn.shaft", "轴参考启用且来源已知"),
        ("scn.cover", "有限轴覆盖全部环宽"),
        ("scn.fit", "内孔—轴无名义干涉（声明的无变形路径）"),
        ("scn.hole", "杆孔与安装支持域（ds≤h＜dk、h＜s）"),
        ("scn.len", "名义长度覆盖螺母（e≥0）"),
        ("scn.bear", "头下与螺母承压面完整"),
        ("scn.rel", "头／杆／螺母与环体及轴无禁止穿透"),
        ("scn.path", "受控装入路径全程无穿透"),
        ("scn.why.srcUnrec", "来源未记录"),
        ("scn.why.shaftOff", "轴参考未启用"),
        ("scn.why.notEvaluated", "未评估"),
        ("scn.why.complete", "完整"),
        ("scn.why.headNone", "头部无完整有效承压区（{0}） "),
        ("scn.why.headPartial", "头部支承超界 "),
        ("scn.why.nutNone", "螺母无完整有效承压区（{0}）"),
        ("scn.why.nutPartial", "螺母支承超界"),
        ("scn.item", "{0}（{1}）"),
        ("scn.result.noGeo", "本次：无有效几何，安装关系未评估"),
        ("scn.result.fail", "本次未通过：{0}——必要条件不成立，不放行"),
        ("scn.result.ok", "本次：所声明名义装配关系通过／实际紧固与保持待验证"),
        ("scn.result.design.diag", "本次：仅设计环体（安装／夹紧未验证）——诊断：{0}"),
        ("scn.result.design.clean", "本次：仅设计环体（安装／夹紧未验证）——名义连接诊断没有发现问题，但不给“整体安装通过”"),
        ("sct.st.ok", "通过"),
        ("sct.st.partial", "部分（有未确认或提示）"),
        ("sct.st.bad", "失败"),
        ("sct.st.unknown", "未确认"),
        ("sct.st.off", "未检查／未评估"),
        ("sct.st.na", "不适用"),
        ("sct.st.unverified", "待实物验证"),
        ("sct.st.record", "有记录"),
        ("sct.st.out", "放不下"),
        ("sct.st.pend", "处理中"),
        ("sct.st.none", "无记录"),
        ("sct.notBuilt", "实体未生成"),
        ("sct.notBuiltChecks", "实体未生成，相关检查未完成"),
        ("sct.G.word.same", "通过：{0}各自闭合、单一连通实体；真实开缝、耳孔与导出级回读一致"),
        ("sct.G.word.detail", "通过：{0}各自闭合、单一连通实体；真实开缝、耳孔与导出级回读见明细"),
        ("sct.S.word", "成品 {0} mm ≤ 100（含另备紧固件外伸）"),
        ("sct.D.fits", "{0}：每个打印成员按工程输出姿态都放得下"),
        ("sct.D.out", "{0}：有打印成员放不下（不改设计尺寸）"),
        ("sct.D.why", "设备资格与产品上限分开；工艺余量待切片"),
        ("sct.D.noDevice", "没有本次目标设备：目标制造未确认（不假设当前机型）"),
        ("sct.R.record", "有记录：{0}"),
        ("sct.R.stale", "记录不适用：{0}"),
        ("sct.R.none", "夹紧／轴向保持待验证"),
        ("sct.R.why", "夹紧、限位、保持、预紧、扭矩与寿命都不由几何推导；软件检查、名义接触面积或拧紧动画都不计为实物"),
        ("sct.R.pr", "实际打印"),
        ("sct.R.as", "实际装配／试配"),
        ("sct.R.us", "使用／保持"),
        ("sct.ck.none", "无软件检查记录"),
        ("sct.line.item", "{0} {1}"),
        ("sct.line.sep", " · "),
        ("sct.panel.why", "{0}：{1}"),
        ("scg.gateFail", "打印成员网格自检不通过：不能提交（原完整正式结果不变）"),
        ("scg.recheck", "按当前检查口径重新校验：{0}——保留原编号、版本与签名，修正后再完成"),
        ("scg.recheck.none", "实体未生成"),
        ("scr.collarBody", "连体环体（打印成员 · 与签名、回读和导出同一份面片）"),
        ("scr.halfPosY", "正 Y 半环（打印成员）"),
        ("scr.halfNegY", "负 Y 半环（打印成员）"),
        ("scr.screw", "螺钉（另备件 · 真实外形计入成品，不打印）"),
        ("scr.nut", "螺母（另备件 · 真实外形计入成品，不打印）"),
        ("scr.shaft", "有限轴（参考 · 不打印、不进 STL／3MF）"),
        ("scr.shaftP", "有限轴（显式计入成品的另备件 · 不打印）"),
        ("scr.bearing", "承压面（声明的允许接触 · 只显示）"),
        ("scr.path", "装入路径辅助线（只显示）"),
        ("scf.D", "增大外径：D {0} → {1}"),
        ("scf.uRoot.up.t", "增大耳根搭接：uRoot {0} → {1}（tRoot → {2}）"),
        ("scf.q.down", "减小承压面半距：q {0} → {1}"),
        ("scf.eOut.up", "增大耳外伸：eOut {0} → {1}"),
        ("scf.uBolt.down", "减小螺钉位：uBolt {0} → {1}"),
        ("scf.uBolt.up", "增大螺钉位：uBolt {0} → {1}"),
        ("scf.uRoot.up", "增大耳根搭接：uRoot {0} → {1}"),
        ("scf.uBolt.hb", "增大螺钉位：uBolt {0} → {1}（孔只切耳）"),
        ("scf.W.up", "增大环宽：W {0} → {1}"),
        ("scf.q.up", "增大承压面半距：q {0} → {1}"),
        ("scf.gap.default", "恢复默认自由缝 1.00"),
        ("scf.gap.set", "自由缝改为 {0}"),
        ("scf.uRoot.down", "减小耳根搭接：uRoot → {0}"),
        ("scf.q.set", "承压面半距改为 {0}"),
        ("scf.h.down", "减小通孔：h {0} → {1}"),
        ("scf.eOut.down", "减小耳外伸：eOut {0} → {1}"),
        ("scf.D.down", "减小外径：D {0} → {1}"),
        ("scf.Ls.down", "换短一些的螺钉：Ls {0} → {1}（另备件规格需按实际资料确认）"),
        ("scf.L.down", "成品轴改短：轴长 {0} → {1}"),
        ("scf.W.down", "减小环宽：W {0} → {1}"),
        ("scf.pose", "输出姿态改回推荐“轴线竖直”"),
        ("scf.dD", "直径补偿改为 {0}（Dh {1}，名义 Cd＝0.20；不修改轴的实测值）"),
        ("scf.shaft.cover", "有限轴改为覆盖全部环宽：起点 Z −5、轴长 {0}"),
        ("scf.toDesign", "显式切回“仅设计环体”"),
        ("scf.shaft.on", "启用有限轴参考（演示尺寸 Ds＝d0、轴段 −5…{0}）"),
        ("scf.Ls.up", "换长一些的螺钉：Ls {0} → {1}（名义杆端与螺母外侧齐平或外伸；另备件规格需按实际资料确认）"),
        ("scf.h.up", "增大通孔：h {0} → {1}"),
        ("scf.h.upTo", "增大通孔：h → {0}"),
        ("scf.q.seat", "增大承压面半距：q {0} → {1}（承压面起点外移）"),
        ("scf.q.ring", "增大承压面半距：q {0} → {1}（头／螺母离开环体弧面）"),
        ("scf.dk.down", "换头径小一些的螺钉：dk {0} → {1}（另备件规格需按实际资料确认）"),
        ("scf.solved", "原问题消失（{0}已解决）"),
        ("scf.solved.toDesign", "原问题不再阻止（显式改为“仅设计环体”：{0}保留为诊断，不是安装通过）"),
        ("scf.elig.rest", "仍有 {0} 项需另处理（{1}）：还不能完成为合格结果"),
        ("scf.elig.unconfirmed", "{0}仍未确认"),
        ("scf.elig.outGate", "{0}：可以完成并保存，制造输出继续阻止"),
        ("scf.elig.ok", "没有新的阻止项：完成与制造输出资格恢复"),
        ("scf.env", "{0}；成品 {1} → {2}"),
        ("scf.limits.none", "剩余限制：夹紧／保持待实物验证；候选阈值待工艺验证"),
        ("scf.limits", "剩余限制：{0}；夹紧／保持待实物验证；候选阈值待工艺验证"),
        ("scf.verify", "已按完整组合复核：{0}；{1}；{2}"),
        ("scf.line", "{0}：{1} → {2}"),
        ("scf.line.verify", "复核：{0}；{1}"),
        ("scf.line.draft", "确认后写入草稿（可撤销）；不改实测值、参考资料或检查阈值"),
        ("sce.printed", "{0}（打印）"),
        ("sce.sizeOver", "成品 {0} 向 {1} mm 超过 E/J 产品硬上限 100（定界：{2}）：不允许应用为合格 E03；隐藏、改称参考、只选一半导出、换大设备或冻结都不能绕过；不自动缩放"),
        ("sce.memberOver", "{0} {1} 向 {2} mm 超过 100"),
        ("sce.poseOver", "{0}按输出姿态“{1}”真实旋转后 {2} 向 {3} mm 超过 100（先旋转全部顶点再取包络）：阻止该姿态；回到合格姿态后重新预检"),
        ("sce.budget.in", "首样板预算 {0}（含固定件外伸；默认设计目标，不是限制）：当前成品 {1}，在预算内"),
        ("sce.budget.over", "首样板预算 {0}（含固定件外伸；默认设计目标，不是限制）：当前成品 {1}，超出预算的轴：{2}（仍按 100 mm 判断）"),
        ("sco.edit", "编辑摆放"),
        ("sco.edit.angle", "编辑摆放（编辑转角 {0}°）"),
        ("sco.angle.bad", "编辑转角「{0}」不是有限数值"),
        ("sco.mat.bad", "输出矩阵不是有限的 3×3 数值矩阵"),
        ("sco.mat.notRot", "输出矩阵不是纯旋转（含缩放或剪切）"),
        ("sco.mat.mirror", "输出矩阵含镜像（行列式 {0}）"),
        ("sco.env.bad", "本次姿态的包络不是有限数值"),
        ("sco.prod.over", "E03 产品硬限制：本次输出姿态“{0}”真实旋转后 {1} mm 超过 100"),
        ("sco.prod.axis", "{0} 向 {1}"),
        ("sco.safeName.empty", "环体"),
        ("scc.src.dev", "本次目标设备的工艺身份（{0}）"),
        ("scc.src.devUnk", "本次工艺设备未确认（{0}；不回退到工程配置的 {1}）"),
        ("scc.src.inherit", "继承工程配置（没有临时覆盖入口）"),
        ("scc.src.dir", "本次输出矩阵"),
        ("scc.unrecorded", "（未记录）"),
        ("scc.unconfirmed", "（未确认）"),
        ("scc.target.none", "未记录"),
        ("scc.dev.noTarget", "设备未记录"),
        ("scc.dev.unknown", "工艺身份未知"),
        ("scc.note.unk", "本次目标设备 {0} 只有空间信息：本次工艺设备未确认（不回退到工程配置的 {1}）"),
        ("scc.note.none", "没有本次目标设备：本次工艺设备未确认（不回退到工程配置的 {0}）"),
        ("scc.note.differs", "本次工艺设备 {0}（来自目标设备 {1}）与工程配置 {2} 不同：本次指纹、确认、清单与记录按本次条件；工程配置保持原值"),
        ("scc.note.same", "本次工艺设备与工程配置相同（{0}）"),
        ("scc.compared", "局部试配未接入（本轮未复用 J01）：没有局部配合条件可比较"),
        ("scc.j.service", "J01 孔轴配合试片服务（K05a）"),
        ("scc.j.state", "未接入（本轮未复用 J01）"),
        ("scc.j.why", "本轮未复用 J01：真实 J01 生成器、试片输出与档位读写尚未接入；E03 不另起一套 J01，也不以虚假服务凑测试"),
        ("scs.noCondition", "冻结记录没有来源参数：不能确认来源成品范围（资料不足，不当作没有另备件或轴）"),
        ("scs.unreadable", "冻结记录的来源条件格式无法识别：不能确认来源成品范围（资料不足）"),
        ("scs.noMesh", "冻结快照不可用：不能确认来源成品范围"),
        ("scs.noFrame", "无法确认：没有记录模板局部换算"),
        ("scs.changed", "无法确认：冻结后几何已改动"),
        ("scs.structure.missing", "来源记录缺少结构（structure 缺失）：不能确认成品范围（资料不足）"),
        ("scs.structure.bad", "来源记录的结构「{0}」不在公开结构 S01／S02 中：不能确认成品范围（资料不足）"),
        ("scs.role", "来源条件矛盾：成员角色「{0}」不属于记录的结构 {1}——不能确认成品范围"),
        ("scs.roleMismatch", "来源条件矛盾：冻结件角色「{0}」与来源条件记录的角色「{1}」不同——不能确认成品范围"),
        ("scs.own", "来源记录缺少轴是否属于成品的条件（{0}）：不能确认成品范围（资料不足——不按“未计入”省略这根轴，也不按“已计入”报超限；当前格式没有“省略即某值”的迁移约定）"),
        ("scs.own.prod.missing", "shaft.inProduct 缺失"),
        ("scs.own.prod.notBool", "shaft.inProduct 不是 true／false"),
        ("scs.own.on.missing", "shaft.enabled 缺失"),
        ("scs.own.on.notBool", "shaft.enabled 不是 true／false"),
        ("scs.conflict", "来源条件矛盾：{0}——不能确认成品范围（保持阻止，不自动改成参考或计入）"),
        ("scs.fast", "来源记录的紧固件尺寸不完整或无效（{0}）：采用了另备件，但不能确认它们对成品范围的贡献（资料不足）"),
        ("scs.shaft", "来源记录的成品轴尺寸不完整或无效（{0}）：不能确认成品范围（资料不足）"),
        ("scs.part.print", "{0}（打印 · 已核对快照）"),
        ("scs.part.mirror", "{0}（打印 · 同一来源另一半：本快照关于 Y＝0 的镜像）"),
        ("scs.part.purchased", "{0}（另备件）"),
        ("scs.part.protrude", "{0}（另备件 · 杆端外伸）"),
        ("scs.part.shaft", "有限轴（来源记录显式计入成品）"),
        ("scs.over", "E03 产品硬限制：来源成品 {0} mm，{1}——打印件快照合格不等于成品合格；冻结、只选打印件或换大设备都不能绕过"),
        ("scs.over.axis", "{0} 向 {1} 超过 100（定界：{2}）"),
        ("scs.basis", "打印几何＝已核对快照；另备件与成品轴＝冻结记录的来源条件对象"),
        ("scs.policy.none", "冻结几何没有来源记录"),
        ("scs.policy.unknown", "冻结件记录的尺寸政策「{0}」无法识别：不能确认适用的产品尺寸限制（不按无来源普通物品放行）"),
        ("scs.policy.source", "冻结几何的模板来源无法确认：不能确认适用的产品尺寸政策（不按无来源普通物品放行）"),
    };

    /// <summary>The full registered set: the Core base table plus geometry phrases.</summary>
    private static readonly Lazy<(string Key, string Text)[]> LazyPhrases =
        new(() => [.. Base, .. BuildRegistered()]);

    /// <summary>Every registered phrase, in lock order — used by the language gate.</summary>
    public static IReadOnlyList<(string Key, string Text)> Phrases => LazyPhrases.Value;

    /// <summary>
    /// The geometry-side phrases, plus one entry per geometry relation CLASS name (the
    /// code, its token and its standing <see cref="SplitCollarRelations.ClassWord"/>),
    /// plus every issue TAG that is also reproduced from a single geometry atom.
    /// </summary>
    /// <remarks>
    /// Class and tag entries are gathered from the <see cref="SplitCollarRelationClass"/>
    /// enum and <see cref="TorviNia.Core.Templates.SplitCollarTemplateDefinition.Issues"/>,
    /// so adding a new class or tag automatically registers its wording — nothing left
    /// to hand-add.  Duplicate keys keep their first entry.
    /// </remarks>
    private static (string Key, string Text)[] BuildRegistered()
    {
        // Hand-written geometry phrases come first in the list, so DistinctBy below lets them win
        // over any generated class or tag entry that produces the same key. Every key this method
        // returns starts with "scx.", while none of the Base keys do (those use the sck, sci, scn,
        // sct, scg, scr, scf, sce, sco, scc and scs prefixes). Base and the registered half
        // therefore cannot collide with each other when Phrases is turned into a dictionary.
        // Placeholders such as {0} are filled later by T. An entry whose text is split with + is
        // still one format string.
        var list = new List<(string Key, string Text)>
        {
            ("scx.cx.box", "包围盒下界（相距 {0} mm 以上）"),
            ("scx.cx.gjk", "GJK 距离区间（{0} 次迭代）"),
            ("scx.cx.hit", "GJK 相交证据＋方向支撑"),
            ("scx.cx.how", "GJK＋方向支撑"),
            ("scx.cx.hitErode", "GJK 相交证据＋方向支撑＋腐蚀二分"),
            ("scx.cx.howErode", "GJK＋方向支撑＋腐蚀二分"),
            ("scx.cx.sweepBox", "扫掠包围盒下界（全程相距 {0} mm 以上）"),
            ("scx.cx.sweep",
                "凸体平移：符号距离是行程的凸函数；三分法求全程最小值"
                + "（下界含 1-利普希茨余量 {0}）＋二分求区间端点"),
            ("scx.cx.notFinite", "坐标或尺寸非有限：不能判定（不当作安全）"),
            ("scx.cx.empty",
                "凸块为空或截面退化（半长为负、半径不为正、多边形不足三点或面积为零或不凸、"
                + "圆盘∩半平面为空）：不能判定（不当作安全）"),
            ("scx.cx.nonFinite", "数值非有限"),
            ("scx.rel.seat", "承压接触（允许区域）"),
            ("scx.rel.seatPen", "穿透（承压面以外的材料）"),
            ("scx.rel.seatGap", "未贴合（{0}）"),
            ("scx.rel.touch", "名义接触（非承压面）"),
            ("scx.rel.depth", "深度 {0} mm（最小分离平移量的下界…上界）"),
            ("scx.rel.depthRange", "深度 {0}…{1} mm（最小分离平移量的下界…上界）"),
            ("scx.rel.interval", "区间 [{0}, {1}]"),
            ("scx.rel.ringUp", "环体在 +Y 承压面外侧（圆盘∩Y≥q）"),
            ("scx.rel.ringDown", "环体在 −Y 承压面外侧（圆盘∩Y≤−q）"),
            ("scx.rel.lug", "{0} 耳（含孔的凸包）"),
            ("scx.rel.head", "{0} 螺钉头"),
            ("scx.rel.shank", "{0} 螺杆"),
            ("scx.rel.nut", "{0} 螺母"),
            ("scx.rel.static", "{0} 静态 {1}／路径终点 {2}"),
            ("scx.path.slide", "连体环沿 {0} 套入有限轴"),
            ("scx.path.halfPos", "正 Y 半环沿 −Y 接近"),
            ("scx.path.halfNeg", "负 Y 半环沿 +Y 接近"),
            ("scx.path.screw", "{0} 螺钉沿 −Y 穿孔"),
            ("scx.path.nut", "{0} 螺母沿 +Y 到位"),
            ("scx.path.slideOff", "环体沿轴装入"),
            ("scx.path.slideOffWhy", "轴参考未启用：轴向装入未评估（不是通过）"),
            ("scx.path.slideBad", "轴段数值非有限：路径未解析"),
            ("scx.path.slideBore", "连体环内孔"),
            ("scx.path.shankHoles", "两只耳的通孔"),
            ("scx.path.halfBore", "{0}内孔弧与缝口"),
            ("scx.path.methodAnalytic", "同轴／平行面解析＋凸体平移全程解析"),
            ("scx.path.methodConvex", "凸体平移全程解析（三分法＋二分区间）＋同轴解析"),
            ("scx.path.shaftNotFinite", "轴尺寸非有限：未确认"),
            ("scx.path.notCheckedShort", "未检查"),
            ("scx.path.notCheckedWhy", "没有装入路径结果（实体未生成或检查未执行）"),
            ("scx.path.offShort", "未启用"),
            ("scx.path.offWhy", "没有可执行的装入步骤"),
            ("scx.path.badShort", "失败（途中穿透或必要步骤缺失）"),
            ("scx.path.unresolvedShort", "未确认（有未解析关系）"),
            ("scx.path.unresolvedWhy", "{0}：有关系未解析——未确认"),
            ("scx.path.partialWhy", "部分覆盖：{0}"),
            ("scx.path.partialChecked", "部分覆盖：{0}；已检查全程：{1}"),
            ("scx.path.warnShort", "已检查全程（有提示）"),
            ("scx.path.warnWhy", "已检查全程，但有提示：{0}"),
            ("scx.path.fullShort", "已检查全程"),
            ("scx.path.fullWord", "已检查全程：{0}（方法：{1}）"),
            ("scx.path.partialOff", "部分覆盖（{0} 未启用）"),
            ("scx.path.partialTarget", "部分覆盖（{0} 目标不完整）"),
            ("scx.path.pen", "{0}：确定穿透（{1}）——终点仍穿透（与静态终态一致）"),
            ("scx.path.penMid", "{0}：确定穿透（{1}）——途中失败保留，终点无碰撞也不改写"),
            ("scx.path.unres", "有关系未解析（{0}）"),
            ("scx.path.unresWhy", "有关系未解析（{0}）：有关系未解析——未确认"),
            ("scx.path.unresTail", "{0}——未确认，不解释成无碰撞"),
            ("scx.path.near", "{0}：近距 ≤{1}（{2}）"),
            ("scx.path.touch", "{0}：途中与非承压面名义接触（{1}）"),
            ("scx.path.static", "静态终态与路径终点不一致：{0}"),
            ("scx.path.halfGap",
                "两半之间：两处接缝各为自由缝 g＝{0}"
                + "（相对缝面平行；自由状态名义装配仍共轴；不按 g 刚性合拢）"),
            ("scx.path.run", "{0}％～{1}％"),
            ("scx.path.pairRun", "{0} {1}％～{2}％"),
            ("scx.path.fitMethod", "同轴解析：重叠段内单边 Cr＝{0}；行程区间按重叠端点求"),
            ("scx.path.halfMethod",
                "解析：缝口内角到轴心距离 √(r²＋2a·dy＋dy²) 随行程单调减小，终点为 Cr"),
            ("scx.path.gapMethod", "解析：两半相对缝面平行，间隔＝g＋剩余行程（终点 g）"),
            ("scx.path.shankMethod", "同轴解析：杆进入耳的 Y 区间内单边 (h−ds)/2＝{0}"),
            ("scx.path.threadMethod",
                "名义结合区：按杆与螺母的有限 Y 区间逐段求重叠／间隔"
                + "（终点 s＝1 用同一函数）；螺母等效孔径＝ds 的简化包络，不代表有效牙长、"
                + "牙距配套或实际旋合；工具操作未评估"),
            ("scx.path.coverWhy", "目标有限轴不覆盖所需环宽（{0}）：声明的装入目标不完整"),
            ("scx.path.coverFull", "覆盖全部环宽（轴段 Z {0}…{1} 包含 [0, {2}]）"),
            ("scx.path.coverPart", "部分覆盖：重叠 {0} / 环宽 {1}"),
            ("scx.path.coverEnd", "只有端面位置接触，重叠 0（不能称已穿入或已夹持）"),
            ("scx.path.coverGap", "与环体沿 Z 相隔 {0} mm，重叠 0"),
            ("scx.tl.none", "没有可检查的装入步骤"),
            ("scx.tl.step", "第 {0}／{1} 步 · {2} · 步内 {3}％（离到位 {4} mm）· {5} · 本步全程：{6}"),
            ("scx.tl.off", "第 {0}／{1} 步 · {2} · 未启用（{3}）"),
            ("scx.bear.face", "耳外侧承压面（X {0}…{1}，Z 0…{2}）"),
            ("scx.bear.inHigh", "向内越过耳面起点（外圆在此高出耳面）"),
            ("scx.bear.in", "向内越过耳面起点"),
            ("scx.bear.out", "向外越过耳端"),
            ("scx.bear.width", "超出环宽 Z 0…{0}"),
            ("scx.bear.outline", "外轮廓{0}"),
            ("scx.bear.headHole", "头径 dk＝{0} 不大于耳孔 h＝{1}：头部投影完全落在孔的空区内，名义接触面积 {2} mm²"),
            ("scx.bear.headHoleOut", "耳孔没有严格落在头部投影内"),
            ("scx.bear.nutHole", "螺母对边 s＝{0} 不大于耳孔 h＝{1}：承压区不是围绕孔的完整环面（真实接触 {2} mm²）"),
            ("scx.need.headPartial", "头部支承超界"),
            ("scx.need.headNone", "头部无完整有效承压区（{0}）"),
            ("scx.need.headPartialMore", "头部支承超界 {0}"),
            ("scx.need.headNoneMore", "头部无完整有效承压区（{0}） {1}"),
            ("scx.need.nutPartialMore", "螺母支承超界 {0}"),
            ("scx.need.nutNoneMore", "螺母无完整有效承压区（{0}） {1}"),
            ("scx.rb.components", "{0} 连通实体数"),
            ("scx.rb.closed", "{0} 按坐标闭合、体积为正"),
            ("scx.rb.holeTag", "{0} 孔 {1}"),
            ("scx.rb.holePass", "{0} 实际通道直径"),
            ("scx.rb.holePassNote", "外切多边形：边到孔轴＝h/2"),
            ("scx.rb.holeNotFound", "耳中面截面上识别到 {0} 个孔环（应恰为 1 个）"),
            ("scx.rb.holeAxis", "{0} 孔轴 |X|"),
            ("scx.rb.holeEnd", "{0} 到耳端 tEnd（离散）"),
            ("scx.rb.holeZ", "{0} 到上下端面 tZ（离散）"),
            ("scx.rb.holeRing", "{0} 内缘到外圆半径 R（孔只切耳）"),
            ("scx.rb.holeRingNote", "外切多边形顶点比 h/2 多至多一个弦高"),
            ("scx.rb.gap", "自由缝（+X 环壁处／耳区）"),
            ("scx.rb.gapNeg", "−X 侧接缝（环壁处／耳区）"),
            ("scx.rb.gapNote", "耳区 {0}"),
            ("scx.rb.bridge", "−X 背桥（Y＝0 处有材料）"),
            ("scx.rb.ear", "耳厚 tEar（耳区截线）"),
            ("scx.rb.boreCenter", "剩余圆弧共同圆心偏移"),
            ("scx.rb.boreDiameter", "剩余圆弧共同直径（切线拟合）"),
            ("scx.rb.borePass", "最小通径（共同圆心到内孔边 ×2）"),
            ("scx.rb.ring", "环壁最薄 tRing（离散）"),
            ("scx.rb.ringNote", "外圆内接：边中点比 R 小至多一个弦高"),
            ("scx.rb.boreMissing", "剩余圆弧共同圆心"),
            ("scx.rb.boreMissingNote", "没有可识别的内孔边"),
            ("scx.solid.nonFinite", "非有限坐标"),
            ("scx.solid.openEdges", "{0} 条未成对边（不封闭）"),
            ("scx.solid.nonManifold", "{0} 条边被多于两个面同向使用（非流形或只有线接触）"),
            ("scx.solid.duplicate", "{0} 个重复面"),
            ("scx.solid.volume", "有向体积不为正（{0}）"),
            ("scx.solid.holeAxis", "螺钉孔 {0} 的孔轴没有严格落在缝面与耳外侧面内（耳端 x1＝{1} ≤ 孔轴 xb＝{2}）：孔破边，网格未生成"),
            ("scx.solid.holeFace", "螺钉孔越出{0}（孔边到面边剩余 {1} mm）：网格未生成"),
            ("scx.solid.seamFace", "缝面"),
            ("scx.solid.seatFace", "耳外侧面"),
            ("scx.solid.weldCollapsed", "截面焊接后不足三个顶点：网格未生成"),
            ("scx.solid.weldSlanted", "截面焊接后螺钉孔所在面的边不再水平：网格不合法"),
            ("scx.solid.weldLost", "截面焊接后螺钉孔缺少所在面：网格未生成"),
            ("scx.solid.cap", "端盖不能三角化：{0}"),
            ("scx.solid.face", "Y＝{0} 的带孔面不能三角化：{1}"),
            ("scx.section.unusable", "截面未构造：几何字段不是有限数，或 Dh、W、g 不为正、外径不大于净孔"),
            ("scx.section.domain", "截面未构造：超出支持域（需要 R＞r、g＜Dh、a＜q＜R、x0＞r、耳外伸为正）"),
            ("scx.section.lug", "截面未构造：耳根与圆环没有正体积连接（耳内缘 x0 处外圆高度不大于 a）"),
            ("scx.section.role", "截面未构造：角色不是当前结构的打印成员"),
            ("scx.cells.body", "{0}实体"),
            ("scx.cells.tooFew", "截面点不足三个：不能凸剖分"),
            ("scx.cells.triangulate", "截面不能三角化：{0}"),
            ("scx.cells.unmapped", "截面三角化结果映不回截面顶点：不能凸剖分"),
            ("scx.cells.section", "截面不能构造：成员实体区间未解析"),
            ("scx.cells.sectionWhy", "截面不能构造：成员实体区间未解析（{0}）"),
            ("scx.cells.empty", "凸剖分为空"),
            ("scx.cells.method", "截面 Ω（与网格同一份）凸剖分 {0} 块，沿 Z 挤出；螺钉孔方柱内另拆 {1} 处（覆盖件⊇实体⊇内含件）"),
            ("scx.cells.sweep", "成员实体区间：{0}；每个凸块按凸体平移全程解析（三分法＋二分）；下界＝覆盖件 {1}，上界＝内含件 {2} mm"),
            ("scx.cells.unresolved", "数值非有限：未解析"),
            ("scx.cells.unresolvedWhy", "数值非有限：未解析（{0}）"),
            ("scx.hw.purchased", "{0}（另备件）"),
        };
        // Enum.GetValues enumerates every declared member of the relation-class enum, and each one
        // adds exactly two entries that share the same Token suffix. The list therefore grows by
        // twice the member count before duplicates are removed. The text is computed here, once,
        // at the moment LazyPhrases is first evaluated. If Name or ClassWord returned different
        // wording later in the process, the cached phrase set would not reflect it.
        foreach (SplitCollarRelationClass cls in Enum.GetValues<SplitCollarRelationClass>())
        {
            // The "scx.cls." entry stores the class name exactly as Name returns it, with no
            // placeholder added. T with this key and no arguments returns that name unchanged. If
            // the name itself contained braces and arguments were passed, string.Format would read
            // them as format items.
            list.Add(("scx.cls." + SplitCollarRelationClasses.Token(cls),
                SplitCollarRelationClasses.Name(cls)));
            // The "scx.word." entry stores the standing word from ClassWord under the same token
            // as the class-name entry above. If two enum values map to one Token, the later pair
            // is dropped at the DistinctBy step, and both keys keep the first value's text.
            list.Add(("scx.word." + SplitCollarRelationClasses.Token(cls),
                SplitCollarRelations.ClassWord(cls)));
        }
        // Only issues with a non-empty Tag are registered; an issue whose Tag is empty contributes
        // no key at all. Each kept issue becomes key "scx.tagItem." plus its Code, with text "{0}
        // " followed by the raw Tag. For an issue with Code c and Tag t, T("scx.tagItem.c", "lug")
        // yields "lug t". The Tag is concatenated into the format string itself, not passed as an
        // argument.
        foreach (var issue in SplitCollarTemplateDefinition.Issues.Where(i => i.Tag.Length > 0))
            list.Add(("scx.tagItem." + issue.Code, "{0} " + issue.Tag));
        // DistinctBy keeps the first occurrence of each key in list order: literal entries, then
        // class entries in GetValues order, then tag items. The ordinal comparer makes the
        // comparison case-sensitive, so keys differing only in letter case both survive. A fresh
        // array is returned, which LazyPhrases then appends after the Base entries to form the
        // full phrase set.
        return list.DistinctBy(p => p.Key, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Looks a key up in the full phrase set; <paramref name="args"/>, when given, are
    /// substituted with <see cref="CultureInfo.InvariantCulture"/>.  A key that is not
    /// in the table throws <see cref="KeyNotFoundException"/> — never a silent Chinese
    /// fallback.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        // A null key fails here with ArgumentNullException naming "key". This happens before
        // LazyIndex is touched, so a null call never triggers the first dictionary build. A
        // non-null key that is absent from the index is different: the dictionary indexer below
        // throws KeyNotFoundException and returns no fallback text. Keys are compared ordinally,
        // so "sck.dh.ok" and "SCK.DH.OK" are different keys, and only the first exists.
        ArgumentNullException.ThrowIfNull(key);
        // This index is built from Phrases, so keys registered in BuildRegistered ("scx.*", the
        // class words and the tag items) are reachable through T as well as the Base keys. The
        // first access builds the dictionary; ToDictionary throws if Phrases ever holds the same
        // key twice, and Lazy would then cache that failure for every later call.
        var format = LazyIndex.Value[key];
        // Formatting runs only when at least one argument is supplied. With no arguments, the
        // stored format is returned as-is, placeholders included: T("sck.dh.ok") still contains
        // "{0}". A call that passes null as the whole params array leaves args null, and the
        // pattern check sends it down the same unformatted branch. With arguments, the invariant
        // culture fixes numeric output regardless of the thread's culture: T("sck.dh.ok", 12.5)
        // renders "12.5" with a dot. Extra arguments beyond the placeholders are ignored by
        // string.Format. Fewer arguments than the highest placeholder index needs throw
        // FormatException. For example, "sck.ring.fail" needs three arguments, {0} through {2}.
        return args is { Length: > 0 }
            ? string.Format(CultureInfo.InvariantCulture, format, args)
            : format;
    }

    /// <summary>Index consulted by <see cref="T"/>, built from the full phrase set.</summary>
    private static readonly Lazy<Dictionary<string, string>> LazyIndex = new(() =>
        Phrases.ToDictionary(p => p.Key, p => p.Text, StringComparer.Ordinal));

    /// <summary>Whether <paramref name="key"/> is in the index (no lookup side effect).</summary>
    public static bool Has(string key) => key != null && LazyIndex.Value.ContainsKey(key);

    /// <summary>Numeric formatting shared with the domain catalogues.</summary>
    public static string Fmt(double v, int digits = 2)
        => SplitCollarParameterResolver.R(v, digits);

    /// <summary>JavaScript-literal numeric token (round-trip).</summary>
    public static string Js(double v) => SplitCollarParameterResolver.JsNumber(v);
}
