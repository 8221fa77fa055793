/*
 * Keeps the static tables for this part of TubeCapParameterResolver: interface text under stable
 * ordinal keys, fix-button text, groupings of diagnostic codes, and the shared fields of a keyed
 * model cache. Phrase keys are either dotted interface keys or diagnostic codes such as C-TCAP-…
 * and N-TCAP-…, where .2, .3 and later suffixes are alternative wordings of one code. FixPhrases
 * uses the same codes with a Fix. prefix. Both dictionaries use indexer initializers, so a
 * repeated key silently keeps its last value instead of throwing. Values containing {0}, {1} are
 * composite format strings, and the arguments passed must cover the highest index.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace TorviNia.Core.Templates;

/// <summary>
/// 端盖与保护帽的参数解析器。
/// 实物、插拔力、保持力、密封、防水、耐压全部未验证。
/// </summary>
public static partial class TubeCapParameterResolver
{
    /// <summary>
    /// Five action names in the order align, lead, mid, seat, out, exposed only as a read-only
    /// list. Only the first three map directly to phase.* keys in Phrases. Seat has two wordings,
    /// phase.seatedCap and phase.seatedPlug, plus phase.short for stopping early. Out has three
    /// steps, phase.out1 to phase.out3. So seat and out cannot be turned into phrase keys by adding
    /// a prefix.
    /// </summary>
    public static IReadOnlyList<string> PathActions { get; } = ["align", "lead", "mid", "seat", "out"];

    /// <summary>界面文字按稳定键集中维护。当前语言是简体中文。</summary>
    public static IReadOnlyDictionary<string, string> Phrases { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["field.nan"]="请输入数字",["field.range"]="范围 {0}–{1} {2}",["field.length"]="超过 {0} 字",
        ["src.demo"]="演示参数",["src.user"]="用户提供",["src.meas"]="已确认测量",["src.unrec"]="来源未记录／待确认",
        ["at.side"]="四边中部（0°／90° 方向）",["at.corner"]="四角（45° 方向）",["at.all"]="整圈",
        ["side.out"]="外",["side.in"]="内",["tube.out"]="管外",["tube.in"]="管内",
        ["part.cavity"]="帽内腔",["part.insert"]="插入段",["part.skirt"]="套壁",["part.insertWall"]="插入段壁",
        ["part.top"]="帽顶",["part.plate"]="盖面",["part.fixedPlate"]="固定盖面",["part.capEdge"]="帽开口边",
        ["part.insertEnd"]="插入段末端",["part.capFloor"]="帽内底",["part.shoulder"]="止肩",
        ["region.top"]="帽顶",["region.skirt"]="套壁",["region.lead"]="导入段",["region.plate"]="盖面／止肩",["region.insert"]="插入段",["region.edge"]="外缘与倒角",
        ["why.unrepresentable"]="测量不能表示",["why.unentered"]="未输入",["why.tubeOff"]="管件测量未采用",
        ["why.outUnentered"]="管外轮廓未输入",["why.outUnknown"]="管外轮廓未知",["why.inUnknown"]="管内轮廓未知",
        ["why.contradiction"]="管件测量矛盾",
        ["act.reuseTube"]="重新采用管件测量",["act.fillOut"]="补填管外轮廓",
        ["src.fitCap"]="管外轮廓 {0}（{1}）向外等距 c＝{2}",["src.fitPlug"]="管内轮廓 {0}（{1}）向内等距 c＝{2}",
        ["src.fitFree"]="自由设计配合轮廓 {0}",["src.plateExt"]="管外轮廓 {0} 外扩 e＝{1}",["src.plateFix"]="固定盖面 {0}",
        ["fitby.der"]="按管件测量推导",["fitby.free"]="自由设计配合轮廓",["plby.ext"]="按管外轮廓外扩",["plby.fix"]="固定盖面尺寸",
        ["lsend.unk"]="直段之后未知",["lsend.stop"]="刚性挡止（整截面）",["lsend.neck"]="局部缩口（不支持）",
        ["lsend.weld"]="焊缝／卷边／凸起（不支持）",["end.flat"]="平整（已确认）",["end.unk"]="未确认",
        ["end.burr"]="毛刺／卷边（不支持）",["end.bevel"]="斜切口（不支持）",["feat.neck"]="局部缩口",["feat.weld"]="焊缝／卷边／凸起",
        ["where.corner"]="四边中部净距 {0}，但四角（45° 方向）干涉 {1}——宽度虽小仍存在角部干涉",
        ["where.side"]="四角净距 {0}，但四边中部干涉 {1}",["where.both"]="四边中部干涉 {0}、四角干涉 {1}",
        ["where.all"]="整圈干涉 {0}",["join.inside"]="完全落在中空腔 {0} 以内",["join.touch"]="只与中空腔 {0} 的边界接触",
        ["phase.align"]="① 外部对准：共轴从管口外接近",["phase.lead"]="② 导入段进入管口",
        ["phase.mid"]="③ 穿过有效配合段",["phase.seatedCap"]="④ 到位：帽内底到达管口 Z＝0",
        ["phase.seatedPlug"]="④ 到位：止肩到达管口 Z＝0",["phase.short"]="④ 未到位：先顶到刚性挡止",
        ["phase.out1"]="⑤ 取出：退出有效段",["phase.out2"]="⑥ 导入段离开管口",["phase.out3"]="⑦ 退出完成",
        ["read.depth"]="接合深度 {0}",["read.outside"]="距管口 {0}",
        ["read.remain"]="离预期到位 {0}",["read.short"]="未到位差 {0}",
        ["path.fitLead"]="{0}（导入倒角）与{1}轮廓在{2}干涉 {3}（接合深度 {4}）",
        ["path.fit"]="{0}与{1}轮廓在{2}干涉 {3}（接合深度 {4}）",["path.stop"]="{0}在深度 {1} 顶到刚性挡止：距预期到位还差 {2}（未到位）",
        ["path.seat"]="{0}到达 Z＝0 时与管口环面没有材料交集：不能在声明位置停住",
        ["pair.skirt"]="套壁 ↔ 管外轮廓",["pair.insert"]="插入段 ↔ 管内轮廓",["pair.stop"]="{0} ↔ 刚性挡止",
        ["pair.capFloor"]="帽内底 ↔ 管口环面",["pair.shoulder"]="止肩 ↔ 管口环面",
        ["maybe.enter"]="进入管口",["maybe.secRange"]="深度 0–{0} 段",["maybe.inside"]="进入管内",
        ["maybe.beyond"]="{0}越过可用直段 {1}",["maybe.feat"]="{0}到达深度 {1}",["maybe.reach0"]="到达 Z＝0",
        ["with.profile"]="{0}轮廓未知",["with.sec"]="有效段截面未确认（只按管口测量）",
        ["with.ls"]="可用直段长度未输入（到达深度未核对）",["with.beyond"]="直段之后未知",
        ["with.feat"]="已知{0}本轮不支持（未核对，不能被末态掩盖）",["with.seat"]="管口材料区域未核对（{0}）",
        ["with.end"]="端面{0}（落座未核对）",
        ["why.path.tubeOff"]="管件未采用：只演示本体移动，插拔未核对",
        ["why.struct.C-TCAP-WALL-THIN"]="侧壁残厚不足",["why.struct.C-TCAP-END-THIN"]="封闭端面过薄",
        ["why.struct.C-TCAP-LEAD-THIN"]="导入段过薄",["why.struct.C-TCAP-JOIN-NONE"]="本体未连接",
        ["why.struct.C-TCAP-JOIN-THIN"]="连接材料不足",
        ["why.fit.contact"]="名义接触（c＝0 不是紧配）",["why.fit.tight"]="余量偏小",["why.fit.loose"]="净距偏大",
        ["why.fit.sharp"]="插入段尖角",
        ["why.seat.depthUnknown"]="到达深度未核对（可用直段未输入）",["why.seat.depthBeyond"]="到达深度未核对（超出直段）",
        ["why.seat.feat"]="超出直段为未支持条件",["why.seat.sec"]="有效段截面未确认",["why.seat.end"]="端面{0}",
        ["why.seat.unknown"]="管口材料未核对（{0}）",["why.seat.low"]="承托偏小",["why.seat.thin"]="承托环窄",
        ["why.seat.axial"]="轴向留量不足",

        ["why.seat.C-TCAP-SEAT-NONE"]="承托为 0",["why.seat.C-TCAP-NOT-SEATED"]="未到位（先顶到挡止）",
        ["why.seat.C-TCAP-PLATE-SMALL"]="没有止肩",["why.seat.C-TCAP-PLATE-NEED-TUBE"]="盖面无法推导",
        ["why.source.demo"]="管件来源：演示参数（不是实测）",["why.source.user"]="管件来源：用户提供（未确认测量）",
        ["why.source.meas"]="管件来源：已确认测量",["why.source.unrec"]="管件来源：来源未记录／待确认",
        ["trial.short"]="试片轴向段长 {0} 不大于导入段 {1}＋0.5：试片没有有效配合段，未生成",
        ["trial.tab"]="标识耳厚 {0} 大于试片段长 {1}：标识耳会伸出短套环（本轮构型支持域：耳厚 ≤ 段长），未生成；不改成其它厚度",
        ["trial.cNeg"]="c{0}{1}＝{2} 为负：当前款不支持过盈，未生成（不截为 0）",
        ["trial.degen"]="轮廓偏移 {0} 后截面退化，未生成",["trial.invalid"]="变体截面不成立（{0}）：未生成",
        ["trial.noSection"]="截面不能生成",["trial.interf"]="实际单边净距 {0} 为负（过盈）：当前款不支持，未生成",
        ["ev.state.unverified"]="未验证（无完整用途记录）",
        ["ev.state.record"]="已链接完整用途记录（适用于当前条件）",
        ["ev.state.stale"]="记录已失效／不适用于当前条件",
        ["ev.state.incomplete"]="历史条件不完整／当前适用性待确认",
        ["ft.state.unverified"]="无截面试配记录",
        ["ft.state.record"]="截面试配记录适用于当前截面",
        ["ft.state.stale"]="截面试配记录不适用于当前条件",
        ["ft.state.incomplete"]="截面试配记录条件不完整／待确认",
        ["ev.labelWhy"]="{0}（{1}）",["ev.group"]="{0}条件变化：{1}",["ev.change"]="{0} {1} → {2}",
        ["ev.missing"]="记录没有保存：{0}（不按当前值倒填）",["ev.legacy"]="旧格式记录",["ev.unreadable"]="记录没有可读的条件快照",
        ["ev.hashMismatch"]="记录快照校验不符",["ev.na"]="不适用／未采用",["ev.unk"]="未输入",["ev.noGeo"]="无有效几何",
        ["ev.raw"]="「{0}」（非法原文）",["ev.text"]="「{0}」",["ev.yes"]="是",["ev.no"]="否",
        ["ev.notSaved"]="（旧记录未保存）",
        ["evdir.pose"]="推荐打印姿态",["evdir.side"]="侧放",["evdir.other"]="其他方向",["evmat.other"]="其他材料",
        ["evmat.TPU"]="TPU（不在本轮刚性款）",
        ["id.why.missing"]="实例没有记录生成规则",["id.why.unknownRule"]="记录的生成规则不能识别",
        ["id.why.invalid"]="当前检查下结构无效",["id.why.mismatch"]="保存的几何不能由记录的生成规则重建",
        ["id.why.pending"]="记录的生成规则不是当前规则",
        ["C-TCAP-TPL-UNKNOWN"]="参数不是端盖与保护帽（有 {0} 个未知参数，如「{1}」）：不猜测、不按默认值重建",
        ["C-TCAP-INCOMPLETE"]="端盖与保护帽参数不完整或类型不符：不猜测、不按默认值重建",
        ["C-TCAP-TUBE-CORNER"]="方管外圆角 R{0} 大于外边长一半 {1}：不是圆角正方形，不能表示（测量输入，修正不改它；请核对）",
        ["C-TCAP-TUBE-CORNER.2"]="方管内圆角 R{0} 大于内边长一半 {1}：不能表示（测量输入；请核对）",
        ["C-TCAP-TUBE-WALL"]="管件内外轮廓没有真实管壁：内轮廓 {0} 在{1}越出外轮廓 {2} 共 {3}——测量矛盾（来源：{4}；修正不改测量），请核对",
        ["C-TCAP-TUBE-WALL.2"]="管件内外轮廓没有真实管壁：内轮廓 {0} 与外轮廓 {1} 之间壁厚为 0——测量矛盾（来源：{2}；修正不改测量），请核对",
        ["N-TCAP-TUBE-PART"]="方管{0}轮廓只填了边长或圆角之一：未知圆角不当作完美方角，相关检查标“未核对”",
        ["C-TCAP-DERIVE-NEED-TUBE"]="配合依据是“按管件测量推导”，但管件测量未采用：{0}不能由未采用的测量推导，也不用替代默认值。请改为“自由设计配合轮廓”（保留当前尺寸）或重新采用管件测量",
        ["C-TCAP-DERIVE-NEED-TUBE.2"]="按测量推导需要{0}（{1}轮廓）：当前{2}，不按 0、薄壁或完美方角补齐",
        ["C-TCAP-PLUG-DEGEN"]="插入段退化：管内轮廓 {0} 向内等距 c＝{1} 后没有截面",
        ["C-TCAP-C-NEG"]="单边余量 c＝{0} 为负：{1}与{2}轮廓名义交叠 {3}，首版刚性间隙款不支持过盈（保留原值，不取绝对值、不静默改 0）",
        ["C-TCAP-CORNER-SHARP"]="管内圆角 R{0} 小于 c＝{1}：插入段按精确等距向内收缩，四角成为尖角（R0），不照抄旧半径；四角与管内圆角的净距仍为 c，尖角的打印与插拔手感未验证",
        ["C-TCAP-CORNER-BIG"]="圆角不相容：{0}圆角 R{1} 大于边长一半 {2}，不能表示（保留输入，不静默夹小）",
        ["C-TCAP-FIT-INTERF"]="真实轮廓干涉：{0} {1} 与{2}轮廓 {3}——{4}。不缩小参考尺寸或圆角来通过",
        ["C-TCAP-FIT-CONTACT"]="最小单边净距 {0}（{1}）：名义接触——几何能通过的边界，不代表已取得紧配或保持",
        ["C-TCAP-FIT-TIGHT"]="最小单边净距只有 {0}（< {1}，{2}）：实际打印偏差下可能装不进或偏紧——不是已干涉",
        ["C-TCAP-FIT-LOOSE"]="最小单边净距 {0}（> {1}）：刚性间隙款可能明显松动，几何能插入不等于不会脱落",
        ["N-TCAP-FIT-CORNER"]="四边中部净距 {0}、四角净距 {1}：圆角不按等距配合，最小值取{2}",
        ["N-TCAP-TUBE-OFF"]="未采用管件测量：截面适配、到位与承托、插拔路径都标“未核对”；裸件结构照常检查（测量原值与来源保留，重新采用即恢复检查）",
        ["N-TCAP-FIT-UNKNOWN"]="截面适配未核对：{0}轮廓未输入或不能表示（不按 0 或默认管件补齐）",
        ["C-TCAP-WALL-THIN"]="侧壁厚 {0} < {1}（本模板候选）：{2}残厚不足",
        ["C-TCAP-END-THIN"]="封闭端面厚 t_b {0} < {1}（本模板候选）：{2}太薄",
        ["C-TCAP-LEAD-LONG"]="导入段轴向长度 {0} 不小于深度 L {1}：没有有效配合段",
        ["C-TCAP-LEAD-THIN"]="导入段端部最薄处只有 {0}（侧壁 {1} − 退让 {2}，{3}；< {4}，本模板候选）：导入段不在本轮支持域，未启用前须修正",
        ["C-TCAP-NO-CAVITY"]="插入段 {0} 向内等距侧壁厚 {1} 后没有正内腔：本款是中空插入段，不能表示（不改成实心塞）",
        ["C-TCAP-PLATE-NEED-TUBE"]="盖面依据是“按管外轮廓外扩”，但{0}：盖面不能由此推导，也不用替代默认值。请改为“固定盖面尺寸”（保留当前盖面）或{1}",
        ["C-TCAP-PLATE-DEGEN"]="盖面外扩 e＝{0} 使盖面退化（没有截面）",
        ["C-TCAP-ROUND-OVER"]="帽顶外缘圆润 {0} 大于端面厚 t_b {1}：圆润会伸进套壁，不能表示（不静默夹小）",
        ["C-TCAP-ROUND-OVER.2"]="外缘圆润 {0} ＋ 止肩下缘倒角 {1} 超过盖面厚 t_b {2}：上下两条外缘处理重叠，不能表示（不静默夹小）",
        ["C-TCAP-ROUND-OVER.3"]="外缘处理 {0} 不小于外轮廓半宽 {1}：顶面或落座面会收成一点，不能表示（不静默夹小）",
        ["C-TCAP-PLATE-SMALL"]="盖面 {0} 在{1}不比插入段 {2} 宽（差 {3}）：没有止肩，不能称内塞盖",
        ["N-TCAP-VOID-SHARP"]="中空腔四角为尖角（插入段圆角 R{0} 不大于侧壁厚 {1}，精确等距）",
        ["C-TCAP-JOIN-NONE"]="盖面与插入段未连接：Z＝0 连接平面上，倒角后的盖面 {0}（盖面 {1} 扣下缘倒角 {2}）{3}，与插入段材料（{4} − 中空腔 {5}）没有有面积的交集——不能形成一个连续打印本体（边界接触不算连接）",
        ["C-TCAP-JOIN-NONE.2"]="帽顶与套壁未连接：Z＝0 连接平面上，帽顶 {0} 与套壁环（{0} − 内腔 {1}）没有有面积的交集——不能形成一个连续打印本体",
        ["C-TCAP-JOIN-NONE.3"]="盖面与插入段未连接：下缘倒角 {0} 吃掉了整个盖面下表面，Z＝0 没有盖面材料——不能形成一个连续打印本体",
        ["C-TCAP-JOIN-THIN"]="盖面与插入段连接材料不足：Z＝0 连接平面上连接环最窄 {0}（{1}），< {2}（本模板设计支持域候选，不是已验证的强度标准）",
        ["C-TCAP-JOIN-THIN.2"]="盖面与插入段连接材料不足：Z＝0 连接平面上没有形成完整连接环（{0}处无连接，连接面积只有 {1} mm²），< {2}（本模板设计支持域候选，不是已验证的强度标准）",
        ["C-TCAP-JOIN-THIN.3"]="帽顶与套壁连接材料不足：Z＝0 连接平面上连接环最窄 {0}（{1}），< {2}（本模板设计支持域候选，不是已验证的强度标准）",
        ["C-TCAP-JOIN-THIN.4"]="帽顶与套壁连接材料不足：Z＝0 连接平面上没有形成完整连接环（{0}处无连接，连接面积只有 {1} mm²），< {2}（本模板设计支持域候选，不是已验证的强度标准）",
        ["C-TCAP-SEAT-NONE"]="止肩平整落座面 {0} 完全落在管内孔 {1} 以内：止肩与管口环面（{2} − {1}）的材料交集为 0——名义止肩比插入段宽 {3} 也会整盖落入管内，不能称到位承托（无体积碰撞不等于有承托）",
        ["C-TCAP-SEAT-NONE.2"]="帽内底与管口环面的材料交集为 0：不能落座",
        ["C-TCAP-SEAT-NONE.3"]="止肩下缘倒角 {0} 吃掉了整个盖面下表面：没有平整落座面",
        ["C-TCAP-SEAT-NONE.4"]="止肩平整落座面 {0}（盖面 {1} 扣下缘倒角 {2} 后）完全落在管内孔 {3} 以内：止肩与管口环面（{4} − {3}）的材料交集为 0——名义止肩比插入段宽 {5} 也会整盖落入管内，不能称到位承托（无体积碰撞不等于有承托）",
        ["C-TCAP-SEAT-LOW"]="实际承托 {0} mm² 只占管口材料面积 {1} 的 {2}%：承托偏小（面积不推断保持力）",
        ["C-TCAP-SEAT-LOW.2"]="实际承托 {0} mm² 只占管口材料面积 {1} 的 {2}%（下缘倒角缩小了平整落座面）：承托偏小（面积不推断保持力）",
        ["C-TCAP-SEAT-THIN"]="承托环最窄只有 {0}（< {1}）：管口接触带很窄",
        ["N-TCAP-SEAT-UNKNOWN"]="管口材料区域未核对：{0}（落座面积不编造）",
        ["N-TCAP-END-UNKNOWN"]="管口端面条件：{0}——真实落座只给几何读数，标“未核对”",
        ["N-TCAP-END-UNKNOWN.2"]="管口端面条件：{0}——当前不能表达，不当作不存在；真实落座标“未核对”",
        ["N-TCAP-DEPTH-UNKNOWN"]="可用直段长度未输入：到达深度 {0} 未核对（不当作无限深）",
        ["C-TCAP-NOT-SEATED"]="插入深度 L {0} 超过已知刚性挡止深度 {1}（从管口端面向管内量）：{2}先顶到障碍，距预期到位还差 {3}——显示“未到位”，不能把该位置称为已落座（来源：{4}；修正不改测量）",
        ["N-TCAP-DEPTH-BEYOND"]="深度 L {0} 超出可用直段 {1}：{1}–{0} 段未核对（直段之后未知）",
        ["C-TCAP-DEPTH-FEAT"]="已知{0}在深度 {1}：本轮不能表达，{1}–{2} 段未核对（未支持，不当作不存在；插拔路径单独标出）",
        ["C-TCAP-AX-TIGHT"]="轴向偏紧：{0}到刚性挡止只剩 {1}（< 轴向留量 {2}；与单边法向余量 c 分开计）",
        ["N-TCAP-SEC-UNCONF"]="有效段截面未确认：深度 0–{0} 的配合只按管口测量，相应深度标“未核对”（管口测量不自动代表整个插入段）",
        ["N-TCAP-DEF90"]="完整打印外形 {0} ≤ 90（默认推荐）；管件与操作空间不计入",
        ["N-TCAP-DEF90.2"]="完整打印外形 {0} 超出默认推荐 90：仍可生成、应用、保存与普通导出；能否打印按设备与输出姿态另判；管件与操作空间不计入",
        ["C-TCAP-CALC-NAN"]="计算结果出现非有限值：已停止生成并保留原输入",
        ["C-TCAP-PATH-HIT"]="插入过程在 {0}%（{1}）{2}（此前已有未核对的深度，不因此免查）",
        ["C-TCAP-PATH-HIT.2"]="插入过程在 {0}%（{1}）{2}",
        ["N-TCAP-PATH-MAYBE"]="插入过程在 {0}%（{1}）{2}：{3}：尚未排除干涉（未核对，不是确定碰撞）",
        ["C-TCAP-EV-STALE"]="完整用途记录已失效／不适用于当前条件——{0}。原记录、链接时条件与链接信息保留；只有明确“重新链接”才对应当前条件（记录失效不阻止完成、保存与普通导出）",
        ["C-TCAP-EV-INCOMPLETE"]="历史用途记录条件不完整／当前适用性待确认——{0}（记录内容保留，不显示为当前有效）",
        ["N-TCAP-FT-STALE"]="截面试配记录不适用于当前条件——{0}（记录保留；只适用于链接时的截面条件）",
        ["N-TCAP-FT-INCOMPLETE"]="截面试配记录条件不完整／当前适用性待确认——{0}（记录保留，不按当前值倒填）",
        ["N-TCAP-REAL-UNVERIFIED"]="实物保持、反复取下、插拔力、密封、防水与耐压都未验证：几何能插入不等于不会脱落；不填保持力或寿命",
        ["N-TCAP-DORMANT-FIELD"]="休眠字段「{0}」{1}：不参与当前求值，重新启用时需要修正",
        ["S-TCAP-FIT-FREE"]="已换算：{0} {1}（完整精度；几何不变；之后改管件测量不再驱动设计）",
        ["S-TCAP-FIT-DER"]="已换算：单边余量 c＝{0}（由当前轮廓反算，几何不变）",
        ["S-TCAP-FIT-DER.2"]="当前轮廓 {0} 不是{1}轮廓的等距偏移（圆角不一致）：改为按测量推导会改变几何 → {2}（c＝{3} 由边长反算）",
        ["S-TCAP-FIT-REJECT"]="当前推导结果无效：没有可保留的配合轮廓。请先修正或直接编辑自由字段",
        ["S-TCAP-FIT-REJECT.2"]="管件测量未采用：没有可推导的测量。请先采用管件测量",
        ["S-TCAP-FIT-REJECT.3"]="不能按测量推导：{0}轮廓未输入或不能表示",
        ["S-TCAP-PLATE-FIX"]="已换算：固定盖面 {0}（几何不变）",
        ["S-TCAP-PLATE-EXT"]="已换算：盖面外扩 e＝{0}（几何不变）",
        ["S-TCAP-PLATE-EXT.2"]="当前固定盖面 {0} 不是管外轮廓的等距外扩：改为外扩会改变几何 → {1}（e＝{2}）",
        ["S-TCAP-PLATE-REJECT"]="当前盖面无效：没有可保留的盖面",
        ["S-TCAP-PLATE-REJECT.2"]="管外轮廓未采用或未输入：盖面不能按管外轮廓外扩",
        ["S-TCAP-TUBE-ON"]="重新采用管件测量：截面适配、到位与承托、插拔路径立即恢复检查（测量值原样保留）",
        ["S-TCAP-TUBE-OFF"]="不采用管件测量：截面适配、到位与承托、插拔路径变为未核对；记录按条件重新判断（不自动重新链接）",
        ["S-TCAP-TUBE-OFF.2"]="配合轮廓目前由管件测量推导。不采用后改为“自由设计配合轮廓”，保留当前{0} {1}（完整精度，实体不变）",
        ["S-TCAP-TUBE-OFF.3"]="盖面目前按管外轮廓外扩。不采用后改为“固定盖面尺寸”，保留当前盖面 {0}",
        ["S-TCAP-TUBE-OFF.4"]="管件测量原值与来源保留",
        ["S-TCAP-TUBE-REJECT"]="配合轮廓由管件测量推导，但当前推导无效：不能转为保留当前尺寸的自由设计。请先修正，或保持采用",
        ["S-TCAP-TUBE-REJECT.2"]="盖面由管外轮廓外扩，但当前盖面无效：请先修正",
    };

    /// <summary>修正按钮文字的稳定键。</summary>
    public static IReadOnlyDictionary<string, string> FixPhrases { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Fix.C-TCAP-C-NEG"]="单边余量 c 改为 {0}（候选）",["Fix.C-TCAP-C-NEG.2"]="单边余量 c 改为 0（名义接触，不是紧配）",
        ["Fix.C-TCAP-C-NEG.3"]="单边余量 c 改为 {0}",["Fix.C-TCAP-PLUG-DEGEN"]="单边余量 c 改为 {0}（候选，插入段恢复截面）",
        ["Fix.C-TCAP-FIT-INTERF"]="改为“按管件测量推导”（c 0.25：{0}＝{1}）",
        ["Fix.C-TCAP-FIT-INTERF.2"]="帽内腔直径改为 {0}（管外径＋0.5）",
        ["Fix.C-TCAP-FIT-INTERF.3"]="插入段外径改为 {0}（管内径 − 0.5）",
        ["Fix.C-TCAP-FIT-INTERF.4"]="插入段圆角改为 R{0}（边长不变；四角净距 ≥ {1}，管件圆角不变）",
        ["Fix.C-TCAP-FIT-INTERF.5"]="插入段边长改为 {0}（圆角 R{1} 不变；四角与四边净距 ≥ 0.25）",
        ["Fix.C-TCAP-FIT-INTERF.6"]="帽内腔圆角改为 R{0}（边长不变；四角净距 ≥ {1}）",
        ["Fix.C-TCAP-FIT-INTERF.7"]="帽内腔改为 {0}（管外轮廓外扩 0.25）",
        ["Fix.C-TCAP-CORNER-BIG"]="{0}改为 {1}（边长一半）",
        ["Fix.C-TCAP-DERIVE-NEED-TUBE"]="重新采用管件测量",["Fix.C-TCAP-DERIVE-NEED-TUBE.2"]="改为自由设计配合轮廓（使用自由字段当前值 {0}，请核对）",
        ["Fix.C-TCAP-PLATE-NEED-TUBE"]="重新采用管件测量（盖面按管外轮廓外扩）",["Fix.C-TCAP-PLATE-NEED-TUBE.2"]="改为固定盖面尺寸（固定字段当前值 {0}，请核对）",
        ["Fix.C-TCAP-WALL-THIN"]="侧壁厚改为 {0}（下限候选）",["Fix.C-TCAP-WALL-THIN.2"]="侧壁厚改为 {0}（候选）",
        ["Fix.C-TCAP-END-THIN"]="封闭端面厚改为 {0}（下限候选）",["Fix.C-TCAP-END-THIN.2"]="封闭端面厚改为 {0}（候选）",
        ["Fix.C-TCAP-LEAD-LONG"]="导入段轴向长度改为 {0}（深度的四分之一）",
        ["Fix.C-TCAP-LEAD-THIN"]="导入段径向退让改为 {0}（最薄处 {1}）",["Fix.C-TCAP-LEAD-THIN.2"]="关闭导入段（有效配合段＝L）",
        ["Fix.C-TCAP-LEAD-THIN.3"]="侧壁厚改为 {0}（导入段最薄处达标）",
        ["Fix.C-TCAP-ROUND-OVER"]="外缘圆润改为 {0}（不超过端面厚）",["Fix.C-TCAP-ROUND-OVER.2"]="外缘圆润改为 {0}（与下缘倒角合计不超过盖面厚）",
        ["Fix.C-TCAP-ROUND-OVER.3"]="止肩下缘倒角改为 {0}（与外缘圆润合计不超过盖面厚）",["Fix.C-TCAP-ROUND-OVER.4"]="封闭端面厚改为 {0}（容纳外缘处理）",
        ["Fix.C-TCAP-NO-CAVITY"]="侧壁厚改为 {0}（保留中空腔）",
        ["Fix.C-TCAP-SEAT-NONE"]="固定盖面改为 {0}（覆盖管口环面）",["Fix.C-TCAP-SEAT-NONE.2"]="固定盖面直径改为 {0}（覆盖管口环面）",
        ["Fix.C-TCAP-SEAT-NONE.3"]="改为“按管外轮廓外扩”，外扩 e＝{0}",["Fix.C-TCAP-SEAT-NONE.4"]="盖面外扩改为 {0}（覆盖管口环面）",
        ["Fix.C-TCAP-SEAT-NONE.5"]="止肩下缘倒角改为 0（恢复平整落座面）",
        ["Fix.C-TCAP-JOIN-NONE"]="止肩下缘倒角改为 {0}（Z＝0 连接环最窄 {1}）",["Fix.C-TCAP-JOIN-NONE.2"]="止肩下缘倒角改为 0（Z＝0 连接完整）",
        ["Fix.C-TCAP-JOIN-NONE.3"]="侧壁厚改为 {0}（中空腔缩小；插入段配合面不变）",
        ["Fix.C-TCAP-JOIN-NONE.4"]="固定盖面直径改为 {0}（Z＝0 连接成立）",["Fix.C-TCAP-JOIN-NONE.5"]="固定盖面边长改为 {0}（圆角 R{1} 不变）",
        ["Fix.C-TCAP-JOIN-NONE.6"]="盖面外扩改为 {0}（Z＝0 连接成立）",
        ["Fix.C-TCAP-NOT-SEATED"]="深度 L 改为 {0}（障碍 {1} − 轴向留量 {2}；不改测量）",
        ["Fix.C-TCAP-NOT-SEATED.2"]="不采用管件测量：保留当前裸件 {0}（测量原值与来源保留，到位改为未核对）",
    };

    /// <summary>
    /// Lock object for the cache fields below. CacheOrder and CacheIndex are a plain LinkedList and
    /// Dictionary with no thread safety of their own, and every thread shares them because the
    /// class is static. Any read or change of either should happen while holding this gate. Both
    /// should be changed inside the same lock so they never disagree.
    /// </summary>
    private static readonly object CacheGate = new();
    /// <summary>
    /// Ordered list of cached entries, each pairing a string key with its TubeCapModel. Because
    /// each node stores its own key, removing a node from the list also gives the key needed to
    /// remove the matching CacheIndex entry, with no search of the dictionary. The list cannot look
    /// up an entry by key; CacheIndex does that.
    /// </summary>
    private static readonly LinkedList<(string Key, TubeCapModel Model)> CacheOrder = new();
    /// <summary>
    /// Maps each cache key to its node in CacheOrder, so finding, moving or unlinking an entry
    /// costs one dictionary lookup plus an O(1) linked-list operation instead of a scan. Keys
    /// compare ordinally, so keys that differ only in case are separate entries. The mapping must
    /// stay one-to-one: every node in CacheOrder has exactly one entry here. A node removed from
    /// the list must also be removed here, or a later lookup returns a detached node.
    /// </summary>
    private static readonly Dictionary<string, LinkedListNode<(string Key, TubeCapModel Model)>> CacheIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-flow duration. An AsyncLocal value is visible to the current execution context and flows
    /// into awaited continuations and into tasks started from it. A value set inside a child flow
    /// does not flow back to the caller. The type is nullable, so any flow that never set it reads
    /// null, which is distinct from TimeSpan.Zero.
    /// </summary>
    private static readonly AsyncLocal<TimeSpan?> SlowEvaluation = new();
    /// <summary>
    /// Six codes in a set with ordinal comparison, so membership is an exact, case-sensitive match
    /// on the base code. A suffixed key such as C-TCAP-ROUND-OVER.2 is not a member unless its
    /// suffix is stripped first. Each of these codes' phrases describes geometry that cannot be
    /// formed at all: no section, no cavity, no effective fit length, or a corner or edge treatment
    /// that cannot be represented. None of them describes a fit or strength margin.
    /// </summary>
    private static readonly HashSet<string> StopCodes = new(StringComparer.Ordinal)
    {"C-TCAP-CORNER-BIG","C-TCAP-PLUG-DEGEN","C-TCAP-NO-CAVITY","C-TCAP-PLATE-DEGEN","C-TCAP-LEAD-LONG","C-TCAP-ROUND-OVER"};
    /// <summary>
    /// Square root of two, computed once when the type initializes rather than on each use. It is
    /// the ratio of a square's diagonal to its side, which is the 45° corner direction the phrases
    /// name next to the 0°/90° side midpoints. For example, a 20 mm side has a 28.28 mm diagonal. A
    /// corner rounded to radius R sits R(√2 − 1) inside the sharp corner along that diagonal, which
    /// is 0.83 mm when R is 2.
    /// </summary>
    private static readonly double Root2 = Math.Sqrt(2);
    /// <summary>
    /// Public list of the four codes grouped as section-fit problems: a negative single-side
    /// clearance c, real profile interference, and the two tube-measurement contradictions (no real
    /// wall, and a corner radius over half the side). All four also appear in TrialSectionCodes. In
    /// Phrases, only C-TCAP-TUBE-WALL and C-TCAP-TUBE-CORNER have .2 variants. As with StopCodes,
    /// the entries are base codes without suffixes.
    /// </summary>
    public static IReadOnlyList<string> FitCodes { get; } = ["C-TCAP-C-NEG", "C-TCAP-FIT-INTERF", "C-TCAP-TUBE-WALL", "C-TCAP-TUBE-CORNER"];
    /// <summary>
    /// Public list of the four codes grouped as seating problems: zero support, stopping before
    /// seating, a plate no wider than the insert, and a plate that cannot be derived because its
    /// outer-profile basis is unavailable. Each has a matching why.seat.&lt;code&gt; key in
    /// Phrases, a short reason label that sits beside the full message under the bare code. None of
    /// the four is in TrialSectionCodes.
    /// </summary>
    public static IReadOnlyList<string> SeatCodes { get; } = ["C-TCAP-SEAT-NONE", "C-TCAP-NOT-SEATED", "C-TCAP-PLATE-SMALL", "C-TCAP-PLATE-NEED-TUBE"];
    /// <summary>
    /// Public list holding one code, the hit found along the insertion path. Phrases has two
    /// wordings for it: the base key, and C-TCAP-PATH-HIT.2, which leaves out the note that earlier
    /// unverified depths do not excuse the check. The possible-interference notice
    /// N-TCAP-PATH-MAYBE is an N- code and is not in this list.
    /// </summary>
    public static IReadOnlyList<string> PathCodes { get; } = ["C-TCAP-PATH-HIT"];
    // 试片门只收截面与结构的硬拦截码。
    private static readonly HashSet<string> TrialSectionCodes = new(StringComparer.Ordinal)
    {"C-TCAP-C-NEG","C-TCAP-FIT-INTERF","C-TCAP-WALL-THIN","C-TCAP-LEAD-THIN","C-TCAP-LEAD-LONG",
     "C-TCAP-NO-CAVITY","C-TCAP-PLUG-DEGEN","C-TCAP-CORNER-BIG","C-TCAP-PLATE-DEGEN","C-FIELD",
     "C-TCAP-TUBE-WALL","C-TCAP-TUBE-CORNER"};
}
