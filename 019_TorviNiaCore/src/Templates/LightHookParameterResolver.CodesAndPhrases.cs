/*
 * Holds the static lookup data for the light-hook resolver: three public groups of issue codes, a
 * set of codes that count as drawable, the caches, a five-range progress table and two Chinese
 * wording tables keyed by code. Codes are matched by exact ordinal string comparison throughout,
 * so a code only lines up with its wording when both strings are identical, including case and any
 * numbered suffix such as ".2" that marks a variant of one code. Each FixPhrases key is "Fix."
 * followed by a code and sometimes its own suffix, and that suffix need not match a phrase
 * variant: there is a Fix.C-LHK-HOOK-WIDE.3 but no C-LHK-HOOK-WIDE.3 phrase. The phase table
 * splits 0 to 1 into five half-open ranges, each starting where the previous one ends, so a value
 * of exactly 0.12 falls in the second range, not the first, and 1.00 lies outside every range. The
 * wording templates carry numbered composite-format slots from {0} up to {5}, and all members are
 * static, built once and shared by every caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TorviNia.Core.Templates;

/// <summary>
/// 轻物挂钩的展示规范化与只读解析。
/// </summary>
public static partial class LightHookParameterResolver
{
    /// <summary>
    /// Monitor object for the list-and-dictionary cache below. Dictionary and LinkedList do not
    /// guard themselves against concurrent writers, so any code that reads or changes CacheOrder or
    /// CacheIndex from more than one thread has to hold this gate for both collections together,
    /// not for each one separately.
    /// </summary>
    private static readonly object CacheGate = new();
    /// <summary>
    /// Keeps the cached entries in sequence. Each node stores its string key next to the
    /// LightHookModel, so a node taken from either end of the list still carries the key needed to
    /// delete the matching CacheIndex entry, without a second lookup or a scan of the dictionary.
    /// </summary>
    private static readonly LinkedList<(string, LightHookModel)> CacheOrder = new();
    /// <summary>
    /// Maps a key to its node in CacheOrder, so an entry can be reached, and relinked or unlinked
    /// through LinkedList.Remove(node), without walking the list. Keys compare ordinally, so two
    /// keys that differ only in case or culture stay separate. The index and the list agree only
    /// while every add and every removal updates both of them under CacheGate.
    /// </summary>
    private static readonly Dictionary<string, LinkedListNode<(string, LightHookModel)>> CacheIndex = new(StringComparer.Ordinal);

    /// <summary>
    /// Six codes. Together with MountCodes (thirteen) and PathCodes (three) these groups hold 22
    /// distinct codes, and no code is listed in two groups. The initializer runs once, so every
    /// read returns the same array instance, seen through IReadOnlyList.
    /// </summary>
    public static IReadOnlyList<string> FitCodes { get; } = new[]
    {
        "C-LHK-PASS-TIGHT", "C-LHK-RING-SECTION", "C-LHK-RING-PLATE",
        "C-LHK-RING-SEAT", "C-LHK-NO-RETAIN", "C-LHK-BODY-HIT",
    };
    /// <summary>
    /// Thirteen codes. C-LHK-HOLE-DERIVE is listed here but not in DrawableCodes, so belonging to a
    /// group does not by itself make a code drawable. The other twelve entries of this group all
    /// appear in DrawableCodes.
    /// </summary>
    public static IReadOnlyList<string> MountCodes { get; } = new[]
    {
        "C-LHK-TAPE-OUT", "C-LHK-TAPE-SHAPE",
        "C-LHK-HOLE-WEB", "C-LHK-HOLE-EDGE", "C-LHK-HOLE-ROOT",
        "C-LHK-HEAD-NO-SEAT", "C-LHK-HEADS-OVERLAP", "C-LHK-HEAD-HOOK",
        "C-LHK-TOOL-BLOCKED", "C-LHK-SLOT-TIGHT", "C-LHK-EDGE-WIDE",
        "C-LHK-SEAT-NONE", "C-LHK-HOLE-DERIVE",
    };
    /// <summary>
    /// Three codes. C-LHK-PATH-HIT is listed here but is absent from DrawableCodes, while
    /// C-LHK-SPACE-TOP and C-LHK-SPACE-LIFT appear in both places.
    /// </summary>
    public static IReadOnlyList<string> PathCodes { get; } = new[]
    {
        "C-LHK-PATH-HIT", "C-LHK-SPACE-TOP", "C-LHK-SPACE-LIFT",
    };
    /// <summary>
    /// Twenty-two codes, a different set from the union of the three public groups. It leaves out
    /// C-LHK-HOLE-DERIVE and C-LHK-PATH-HIT and adds C-LHK-ROOT-OFF and C-LHK-HOOK-WIDE, which no
    /// group lists. Membership is exact and ordinal, so a suffixed key such as "C-LHK-PASS-TIGHT.2"
    /// is not found here; only the bare code matches.
    /// </summary>
    private static readonly HashSet<string> DrawableCodes = new(StringComparer.Ordinal)
    {
        "C-LHK-TAPE-OUT", "C-LHK-TAPE-SHAPE", "C-LHK-RING-SEAT",
        "C-LHK-HOLE-WEB", "C-LHK-HOLE-EDGE", "C-LHK-HOLE-ROOT",
        "C-LHK-HEAD-NO-SEAT", "C-LHK-HEADS-OVERLAP", "C-LHK-HEAD-HOOK",
        "C-LHK-TOOL-BLOCKED", "C-LHK-SLOT-TIGHT", "C-LHK-EDGE-WIDE",
        "C-LHK-SEAT-NONE", "C-LHK-SPACE-TOP", "C-LHK-PASS-TIGHT",
        "C-LHK-RING-SECTION", "C-LHK-RING-PLATE", "C-LHK-NO-RETAIN",
        "C-LHK-BODY-HIT", "C-LHK-SPACE-LIFT", "C-LHK-ROOT-OFF",
        "C-LHK-HOOK-WIDE",
    };

    /// <summary>
    /// Per-model cache keyed by object identity, not by value equality, so two models with equal
    /// contents get separate entries. The table holds each model weakly: an entry goes away once
    /// its model is collected and never keeps a model alive. ConditionalWeakTable handles
    /// concurrent access itself, so this table does not depend on CacheGate.
    /// </summary>
    private static readonly ConditionalWeakTable<LightHookModel, LightHookPocket> PocketCache = new();
    /// <summary>
    /// Uses the same weak, identity-keyed scheme as PocketCache, storing a material list per model.
    /// A model rebuilt as a new instance starts with no entry here, even if every value matches the
    /// instance it replaced.
    /// </summary>
    private static readonly ConditionalWeakTable<LightHookModel, IReadOnlyList<LightHookMaterial>> MaterialCache = new();

    // 阶段表 [lo,hi)。
    private static readonly (double Lo, double Hi)[] ItemPhases =
        { (0.00, 0.12), (0.12, 0.45), (0.45, 0.58), (0.58, 0.82), (0.82, 1.00) };

    /// <summary>中文措辞表。</summary>
    public static IReadOnlyDictionary<string, string> Phrases { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["field.nan"] = "请输入数字",
        ["field.range"] = "范围 {0}–{1} {2}",
        ["field.length"] = "超过 {0} 字",
        ["face.plate"] = "背板前面",
        ["face.flap"] = "挂片前面",
        ["face.fillet"] = "根部内圆角",
        ["face.head"] = "螺钉头",
        ["side.left"] = "左",
        ["side.right"] = "右",
        ["side.bend"] = "内弯",
        ["side.tipRound"] = "钩尖端部圆角",
        ["side.tipFace"] = "钩尖内面",
        ["item.cord"] = "挂绳",
        ["item.ring"] = "挂环",
        ["item.strap"] = "挂带",
        ["item.cordNeed"] = "挂绳直径 {0}",
        ["item.ringNeed"] = "环条截面 {0}",
        ["item.strapNeed"] = "挂带宽 {0}（固定姿态：宽沿 Y）",
        ["part.hook"] = "钩体",
        ["part.fillet"] = "根部内圆角",
        ["part.gusset"] = "根部加强",
        ["part.frame"] = "跨桥＋挂片＋回折臂",
        ["part.plate"] = "背板",
        ["part.wall"] = "墙面（安装面）",
        ["part.wallShort"] = "墙面",
        ["part.tape"] = "胶贴",
        ["part.head"] = "{0}螺钉头",
        ["part.headUnknown"] = "{0}螺钉头（尺寸未输入）",
        ["part.board"] = "板材",
        ["part.band"] = "顶边包边",
        ["part.ledgeFar"] = "远侧凸沿",
        ["part.ledgeFarUnknown"] = "远侧凸沿（伸出未输入）",
        ["part.ledgeNear"] = "近侧凸沿",
        ["part.ledgeNearUnknown"] = "近侧凸沿（伸出未输入）",
        ["part.boardFront"] = "板材前面",
        ["part.flap"] = "挂片",
        ["part.hookArm"] = "钩体（钩臂或根部加强）",
        ["corner.lb"] = "左下",
        ["corner.rb"] = "右下",
        ["corner.rt"] = "右上",
        ["corner.lt"] = "左上",
        ["edge.left"] = "左",
        ["edge.right"] = "右",
        ["edge.bottom"] = "下",
        ["edge.top"] = "上",
        ["tape.corners4"] = "四角各超出 {0}",
        ["tape.corner"] = "{0}角超出 {1}",
        ["tape.edge"] = "{0}边超出 {1}",
        ["tape.worst"] = "最大超出 {0}",
        ["seat.front"] = "前上",
        ["seat.back"] = "后上",
        ["body.bw"] = "宽",
        ["body.bt"] = "厚",
        ["body.bh"] = "下垂距离",
        ["body.bH"] = "高",
        ["contact.ring"] = "环孔压在钩底两侧棱边圆润处（x≈±{0}，名义两点接触，不是整片贴合）；环条离{1} {2}",
        ["contact.strap"] = "平放钩底：几何重叠 {0}×{1}＝{2} mm²（名义面接触，不推导承重）",
        ["contact.strapRound"] = "挂带宽大于钩底平段：部分落在圆角上（名义线接触）",
        ["contact.cord"] = "钩底平面上的名义线接触，有效左右承托宽 {0}",
        ["contact.cordRound"] = "落在根部内圆角与内弯之间：两处名义线接触",
        // S01 六阶段
        ["phase.S01.0"] = "① 安装：胶面朝墙，贴到安装面",
        ["phase.S01.1"] = "② 挂物移到钩尖上方",
        ["phase.S01.2"] = "③ 挂入：越过钩尖、穿过钩口",
        ["phase.S01.2.ring"] = "③ 挂入：套过钩尖、沿内弯转向、滑到钩底",
        ["phase.S01.3"] = "④ 落座：落到钩底承托面",
        ["phase.S01.4"] = "⑤ 取下：抬升越过钩尖",
        ["phase.S01.4.ring"] = "⑤ 取下：滑回内弯、转回水平、抬升越过钩尖",
        ["phase.S01.5"] = "⑥ 移出",
        // S02 八阶段
        ["phase.S02.0"] = "① 安装：背板对位贴墙",
        ["phase.S02.1"] = "② 拧入左螺钉：先左后右",
        ["phase.S02.2"] = "③ 拧入右螺钉",
        ["phase.S02.3"] = "④ 挂物移到钩尖上方",
        ["phase.S02.4"] = "⑤ 挂入：越过钩尖、穿过钩口",
        ["phase.S02.4.ring"] = "⑤ 挂入：套过钩尖、沿内弯转向、滑到钩底",
        ["phase.S02.5"] = "⑥ 落座：落到钩底承托面",
        ["phase.S02.6"] = "⑦ 取下：抬升越过钩尖",
        ["phase.S02.6.ring"] = "⑦ 取下：滑回内弯、转回水平、抬升越过钩尖",
        ["phase.S02.7"] = "⑧ 移出",
        // S03 九阶段
        ["phase.S03.0"] = "① 抬高：回折端越过板顶＋5",
        ["phase.S03.1"] = "② 横移到板顶上方",
        ["phase.S03.2"] = "③ 落到板顶：最终到位",
        ["phase.S03.3"] = "④ 挂物移到钩尖上方",
        ["phase.S03.4"] = "⑤ 挂入：越过钩尖、穿过钩口",
        ["phase.S03.4.ring"] = "⑤ 挂入：套过钩尖、沿内弯转向、滑到钩底",
        ["phase.S03.5"] = "⑥ 落座：落到钩底承托面",
        ["phase.S03.6"] = "⑦ 取下：抬升越过钩尖",
        ["phase.S03.6.ring"] = "⑦ 取下：滑回内弯、转回水平、抬升越过钩尖",
        ["phase.S03.7"] = "⑧ 移出",
        ["phase.S03.8"] = "⑨ 取下空挂钩：逆向，抬高后横移离开",
        // 姿态
        ["pose.ringIn"] = "环面水平，在钩尖上方移入并对准钩尖",
        ["pose.ringDown"] = "环面水平套过钩尖（钩端截面穿过环孔）",
        ["pose.ringTurn"] = "沿内弯转向（环面倾斜 {0}°，环面垂直钩体中心线）",
        ["pose.ringSlide"] = "环面竖直，压在钩底两侧棱边上滑向静止位置",
        ["pose.seat"] = "落座：{0}",
        ["pose.ringBack"] = "取下：压着钩底棱边滑回内弯",
        ["pose.ringUnturn"] = "取下：沿内弯转回水平",
        ["pose.ringUp"] = "取下：环面水平沿钩尖抬升（最低点共抬 {0}，越过钩尖＋{1}）",
        ["pose.ringOut"] = "环面水平离墙移出",
        ["pose.itemIn"] = "在钩尖上方移入并对准钩口",
        ["pose.itemDown"] = "竖直穿过钩口",
        ["pose.itemFloor"] = "移到钩底",
        ["pose.itemUp"] = "取下：竖直抬升 {0}（挂物越过钩尖＋{1}）",
        ["pose.itemOut"] = "离墙移出",
        ["with.tool"] = "工具外径未输入",
        ["with.headD"] = "螺钉头直径未输入",
        ["with.headH"] = "螺钉头高未输入",
        ["path.toolNear"] = "工具接近{0}螺钉头",
        ["path.tool"] = "工具（外径 {0}）从正前方接近{1}螺钉头时被钩体挡住",
        ["path.toolHead"] = "工具（外径 {0}）套入右螺钉头时碰到已装好的左螺钉头（孔中心距 {1} < 工具半径＋头半径 {2}）",
        ["path.headSeat"] = "{0}螺钉头落座",
        ["path.headHook"] = "{0}螺钉头与钩体相交：装不到位",
        ["path.heads"] = "右螺钉头拧到位时与已装好的左螺钉头重叠（先装哪颗都不能消除）",
        ["path.frameOver"] = "{0}经过{1}",
        ["path.frameHit"] = "{0}与{1}相交 {2}",
        ["path.up"] = "挂钩顶部到达板顶以上 {0}，超过上方可用高度 {1}",
        ["path.ringSection"] = "钩端截面外接直径 {0} 穿不过挂环净内径 {1}",
        ["path.ringHit"] = "挂环（{0}）的环条穿入{1} {2}",
        ["path.ringOver"] = "挂环经过{0}",
        ["path.itemHit"] = "{0}与{1}相交 {2}（挂入途中）",
        ["path.itemLift"] = "{0}与{1}相交 {2}（取下抬升途中）",
        ["path.itemOver"] = "{0}经过{1}",
        ["path.body"] = "被挂物主体（{0}）碰到{1}",
        ["path.itSpace"] = "挂物最高点到钩尖顶以上 {0}，超过钩尖上方可用空间 {1}",
        ["close.toolHook"] = "工具与钩体",
        ["close.toolHead"] = "工具与左螺钉头",
        ["close.ring"] = "挂环与{0}",
        ["close.pair"] = "{0}与{1}",
        ["issue.first"] = "取放过程在 {0}%（{1}）首次出现（同一处只报一次）",
        ["issue.firstMaybe"] = "此前已有未确认的包络重叠，不因此免查",
        ["status.ok"] = "成立",
        ["status.bad"] = "不成立",
        ["status.partial"] = "部分",
        ["status.unknown"] = "未核对",
        ["status.unverified"] = "未验证",
        ["status.record"] = "已链接本几何记录",
        ["status.stale"] = "记录已失效",
        ["status.line"] = "打印结构 {0} · 挂物几何适配 {1} · 安装几何 {2} · 取放路径 {3} · 实际承载 / 粘接 / 紧固 / 搭挂 {4}",
        ["ev.unknown"] = "挂钩几何或条件",
        ["ev.geo"] = "挂钩几何",
        ["ev.style"] = "安装方式",
        ["ev.tapeUse"] = "采用胶贴测量",
        ["ev.itemUse"] = "采用挂物测量",
        ["ev.itemKind"] = "挂物类型",
        ["ev.mat"] = "材料",
        ["ev.dir"] = "打印方向",
        ["ev.mnt"] = "胶贴或五金或板材",
        ["ev.sub"] = "安装面或基材",
        ["ev.load"] = "加载条件",
        ["C-LHK-INCOMPLETE"] = "轻物挂钩参数集合不完整或类型不符：不猜测、不按默认值重建。",
        ["C-LHK-TPL-UNKNOWN"] = "不是轻物挂钩参数：含 {0} 个未声明的参数（如「{1}」）；不猜测、不按默认值重建。",
        ["N-LHK-DORMANT-FIELD"] = "「{0}」{1}（休眠字段，不阻止当前生成）",
        ["C-LHK-HOOK-THIN"] = "弯段法向实体厚 {0} < {1}（本模板钩体候选下限；不是强度结论）",
        ["C-LHK-EDGE-R"] = "左右接触边圆润 {0} 大于钩体宽与截面厚较小者的一半 {1}：两侧圆润在截面上重叠，不能表示",
        ["C-LHK-EDGE-R.2"] = "背板正视圆角 {0} 大于宽、高较小者的一半 {1}",
        ["C-LHK-EDGE-R.3"] = "板顶边圆角 {0} 大于板厚一半：板顶不能表示",
        ["C-LHK-EDGE-R.4"] = "挂口内角圆角 {0} 过大（不超过挂口净距一半与回折深度）",
        ["C-LHK-TIP-R"] = "钩尖端部圆角 {0} 大于截面厚一半 {1}（＝一半时已是全圆头）",
        ["C-LHK-CRADLE-NONE"] = "根部内圆角 {0}＋内弯半径 {1} 大于钩口 {2}：钩底没有平段、两段圆弧重叠，不能表示",
        ["C-LHK-TIP-LOW"] = "钩尖上翘高度 {0} 不足以越过内弯 {1} 与钩尖圆角（至少 {2}）：钩尖没有直立段",
        ["C-LHK-WALL-THIN"] = "背板厚 {0} < {1}（本模板候选下限）",
        ["C-LHK-WALL-THIN.2"] = "跨桥厚 {0} < {1}（本模板候选下限）",
        ["C-LHK-WALL-THIN.3"] = "挂片厚 {0} < {1}（本模板候选下限）",
        ["C-LHK-WALL-THIN.4"] = "回折臂厚 {0} < {1}（本模板候选下限）",
        ["C-LHK-HOOK-WIDE"] = "钩体宽 {0} 大于背板宽 {1}：钩根伸出背板，连接不完整",
        ["C-LHK-HOOK-WIDE.2"] = "钩体宽 {0} 大于挂片宽 {1}：钩根伸出挂片",
        ["C-LHK-ROOT-OFF"] = "钩根（含根部加强）占 z {0}–{1}，超出背板 0–{2}：钩根与背板只部分连接",
        ["C-LHK-HOLE-DERIVE"] = "按背板推导：孔中心距＝背板宽 {0} − 2×边距 {1}＝{2} ≤ 0，不能表示",
        ["C-LHK-HOLE-WEB"] = "两孔之间实体只有 {0}（< {1}，本模板候选）",
        ["C-LHK-HOLE-WEB.2"] = "孔中心距 {0} 小于孔径 {1}：两孔已相交（裸件结构问题，与是否填写五金无关）",
        ["C-LHK-HOLE-WEB.3"] = "孔中心距 {0} 等于孔径：两孔相切，中间没有实体",
        ["C-LHK-HOLE-EDGE"] = "{0}孔孔边到背板外缘只有 {1}（< {2}）：孔已破边",
        ["C-LHK-HOLE-EDGE.2"] = "{0}孔孔边到背板外缘只有 {1}（< {2}）",
        ["C-LHK-HOLE-ROOT"] = "{0}孔与钩体（钩根、加强或钩尖）的投影只隔 {1}（< {2}）：孔藏在钩体后面，螺钉与工具到不了",
        ["C-LHK-HOLE-ROOT.2"] = "{0}孔与钩体（钩根、加强或钩尖）的投影重叠 {1}：孔藏在钩体后面，螺钉与工具到不了",
        ["C-LHK-HEAD-NO-SEAT"] = "螺钉头直径 {0} 不大于孔径 {1}：头部没有孔外承托（同心时会穿过通孔），落座不存在",
        ["N-LHK-HEAD-SEAT-THIN"] = "螺钉头每侧只比孔宽 {0}（< {1}）：承托很窄",
        ["N-LHK-HEAD-OVER-EDGE"] = "{0}螺钉头有一部分不在背板材料上（悬在外缘或另一孔上）：实际承托约 {1} mm²（同心环理论 {2}）",
        ["C-LHK-HEADS-OVERLAP"] = "两颗螺钉头（直径 {0}）在最终位置相互重叠：孔中心距 {1} < 头径；先装哪颗都不能消除最终重叠",
        ["C-LHK-HEAD-HOOK"] = "{0}螺钉头（直径 {1}）与钩体在背板前面相交：头部装不到位",
        ["N-LHK-HEAD-UNKNOWN"] = "螺钉头直径未输入：头部落座、两头关系与头部离钩体都未核对（不按孔径补一个假头）；两孔本身的结构检查照常",
        ["C-LHK-TOOL-BLOCKED"] = "工具（外径 {0}）从正前方接近{1}螺钉头时被钩体挡住：投影间距 {2} < 工具半径 {3}",
        ["N-LHK-TOOL-UNKNOWN"] = "工具外径未输入：工具通道未核对",
        ["C-LHK-TAPE-SHAPE"] = "胶贴圆角 {0} 大于宽、高较小者的一半 {1}：当前圆角矩形参考形状表达不了这组实测，不把它换成圆角 {1} 的另一张胶贴继续判断贴附；请核对胶贴测量（宽 {2}、高 {3}、圆角 {0}），或明确“不采用胶贴测量”只设计裸件",
        ["C-LHK-TAPE-OUT"] = "胶贴轮廓没有完全落在背板可支承背面上：{0}（背板圆角 {1}）。胶贴∩可支承背面的几何重叠只有 {2} / {3} mm²；不截小胶贴、不按原规格全幅计算",
        ["N-LHK-TAPE-OFF"] = "未采用胶贴测量：只设计裸件；贴附范围、离墙距离与粘贴适用性都未核对（测量值保留）",
        ["N-LHK-BOND-UNVERIFIED"] = "粘接保持力、等待时间、可重复粘贴与墙面兼容都未验证：几何重叠面积不是粘接能力，也不据“轻物”给结论",
        ["C-LHK-SLOT-TIGHT"] = "挂口净距 G {0} 小于板厚 {1}：装不进（差 {2}）",
        ["N-LHK-SLOT-SNUG"] = "总余量 δ 只有 {0}（< {1}）：操作偏差下可能擦碰（不是已发生）",
        ["N-LHK-SLOT-LOOSE"] = "总余量 δ {0}（> {1}）：挂钩可能前后晃动；正间隙只表示留出空间，不是夹紧或抗晃",
        ["C-LHK-EDGE-WIDE"] = "顶边局部最大厚度 {0} 大于挂口净距 {1}：向下落到板顶时在包边处受阻（差 {2}）；只填板厚 {3} 不能代表这处顶边",
        ["N-LHK-BAND-LEAN"] = "顶边包边厚 {0}：挂片在包边处靠板，包边以下离板面 {1}（可能前后晃动）；包边段高度未输入，影响范围未核对",
        ["N-LHK-BAND-LEAN.2"] = "顶边包边厚 {0}：挂片在包边处靠板，包边以下离板面 {1}（可能前后晃动）",
        ["N-LHK-RETURN-SHORT"] = "远侧回折深度 {0}（< {1}）：方向约束作用弱",
        ["C-LHK-SEAT-NONE"] = "跨桥最终没有落到板顶：回折臂下端在离板顶 {0} 处被远侧凸沿托住，跨桥悬空 {1} mm——无碰撞也没有真实顶面承托，不能当作挂好",
        ["C-LHK-SEAT-NONE.2"] = "跨桥最终没有落到板顶：挂片下端在离板顶 {0} 处被近侧凸沿顶住，跨桥悬空 {1} mm——无碰撞也没有真实顶面承托，不能当作挂好",
        ["N-LHK-SEAT-LINE"] = "跨桥下表面没有落在板顶平面上：只在板{0}角名义线接触（跨桥抬高 {1}；挂口内角圆角 {2} 大于板顶边圆角 {3}）——不算整片承托",
        ["N-LHK-LEDGE-UNKNOWN"] = "远侧凸沿伸出未输入：回折臂下端是否被它托住未核对",
        ["N-LHK-LEDGE-UNKNOWN.2"] = "近侧凸沿伸出未输入：挂片下端是否被它顶住未核对",
        ["C-LHK-SPACE-TOP"] = "板顶上方空间不足：装入要先抬高到回折端越过板顶＋{0}，跨桥顶需要 {1}，可用 {2}，差 {3}（向上让出这段空间，或减小回折深度）",
        ["N-LHK-NO-LOCK"] = "被动搭挂：前后臂只起约定方向约束，没有锁扣，不宣称防提脱、夹紧或抗晃；正间隙不是夹紧",
        ["N-LHK-DOOR-UNKNOWN"] = "默认只支持可从上方接近、截面已知的直立平板顶边：用于门边时，门关闭时门框与跨桥、回折臂之间的空间未核对；卷边、圆管或桌边不在本款范围",
        ["N-LHK-ITEM-OFF"] = "未采用挂物测量：只设计裸钩；挂物通过、承托、取放与主体净空都标“未核对”（测量值保留，重新采用即重新检查）",
        ["C-LHK-RING-SECTION"] = "挂环净内径 {0} 小于钩端截面 {1}×{2}（接触边圆润 {3}）的外接直径 {4}：垂直这一截面直推套不进，也挂不到钩底上——只判断这一截面与姿态，不说明其它转动姿态都不可能",
        ["C-LHK-RING-SECTION.2"] = "挂环净内径 {0} 小于钩端截面 {1}×{2}（接触边圆润 {3}）的外接直径 {4}：垂直这一截面直推套不进——只判断这一截面与姿态，不说明其它转动姿态都不可能",
        ["C-LHK-RING-SEAT"] = "挂环竖直挂在钩底时，完整环条在钩口内任何位置都会穿入{0}（钩口末端处穿入 {1}）：找不到落座位置——不是名义接触",
        ["C-LHK-PASS-TIGHT"] = "入挂路径上最窄通道 {0}（钩底以上 {1}：{2} ↔ {3}）小于{4}，差 {5}（总尺寸差，不是每侧）",
        ["C-LHK-PASS-TIGHT.2"] = "{0} 大于钩口 {1}：放不进钩底（钩尖内面 ↔ {2}）",
        ["N-LHK-PASS-SNUG"] = "最窄通道 {0} 只比{1}大 {2}（总尺寸差；< {3}）：操作偏差下可能擦碰",
        ["N-LHK-PASS-SNUG.2"] = "挂环套过钩尖时环条离{0}只有 {1}：可能擦碰",
        ["C-LHK-RING-PLATE"] = "挂环套在钩尖上时，靠安装面一侧的环条伸到{0}里 {1}（环外半径 {2} ＞ 钩尖中线到{0}的距离 {3}）",
        ["C-LHK-NO-RETAIN"] = "挂好后挂物顶（钩底以上 {0}）不低于钩尖顶 {1}：钩尖拦不住，挂不住",
        ["N-LHK-RETAIN-LOW"] = "钩尖只高出挂物顶 {0}（< {1}）：容易滑脱（防脱未验证）",
        ["C-LHK-SPACE-LIFT"] = "取下时挂物要先抬到钩尖顶以上 {0}，钩尖上方只有 {1}，差 {2}",
        ["N-LHK-MASS-NOTE"] = "物品重量 {0} g 只记录为使用条件：不是软件允许载荷，不据此给承重通过",
        ["C-LHK-BODY-HIT"] = "被挂物主体（厚 {0}）挂好后碰到{1}：挂物能挂上不代表整个物品不碰墙",
        ["C-LHK-BODY-HIT.2"] = "被挂物主体（厚 {0}）挂好后碰到{1}：挂物能挂上不代表整个物品不碰板面",
        ["N-LHK-BODY-UNKNOWN"] = "被挂物主体的{0}未输入：主体是否碰墙、背板或板面未核对（不按名称补造尺寸或重量）",
        ["C-LHK-PATH-HIT"] = "取放过程在 {0}%（{1}）{2}（此前已有未确认的包络重叠，不因此免查）",
        ["C-LHK-PATH-HIT.2"] = "取放过程在 {0}%（{1}）{2}",
        ["N-LHK-PATH-MAYBE"] = "取放过程在 {0}%（{1}）{2}：按未知包络与“{3}”重叠，可能相碰（未确认）",
        ["N-LHK-PATH-CLOSE"] = "取放过程在 {0}%（{1}）{2}最小正净距 {3} mm（< {4}）：操作偏差下可能擦碰，不是已发生",
        ["C-LHK-CALC-NAN"] = "计算结果出现非有限值：已停止生成并保留原输入",
        ["C-LHK-DISCONNECTED"] = "挂钩的结构块未连成一体：{0} 与主体只接触或分离",
        ["N-LHK-DEF90"] = "完整打印外形 {0}（含背板、钩尖与根部加强）≤ 90（默认推荐）；挂物、胶贴、螺钉、板材与操作空间不计入",
        ["N-LHK-DEF90.2"] = "完整打印外形 {0}（含跨桥、挂片、回折臂、钩尖与根部加强）≤ 90（默认推荐）；挂物、胶贴、螺钉、板材与操作空间不计入",
        ["N-LHK-DEF90.3"] = "完整打印外形 {0} 超出默认推荐 90：仍可生成、应用、保存与普通导出；能否打印按设备与输出姿态另判；挂物、胶贴、螺钉、板材与操作空间不计入",
        ["N-LHK-LIGHT-ONLY"] = "轻物用途边界：不是额定载荷等级；不用于人体悬挂、攀爬、防坠、重要承重或头顶悬吊，不适合贵重或易碎物品；不给公斤数、寿命、防脱概率或耗材克数",
        ["N-LHK-EV-STALE"] = "验证记录对应的几何或安装、使用条件已改变（{0}）：记录不再适用，需重新验证",
        ["N-LHK-REAL-UNVERIFIED"] = "实际承载、粘接或紧固保持、挂入取下手感、材料与打印方向都未验证：几何成立不是承重通过；须按具体材料、制造、胶贴或五金、基材与加载条件实物验证",
        // 换算只改表达
        ["S-LHK-HOLE-EDGE"] = "已换算：孔中心离侧边 {0}（孔中心距 {1} 不变，孔心不动）",
        ["S-LHK-HOLE-FIXED"] = "已换算：孔中心距 {0}（孔心不动；之后改背板宽或钩宽不会重新均分孔位）",
        ["S-LHK-HOLE-REJECT"] = "当前孔中心距 {0} 与背板宽 {1} 推不出有效的孔中心离侧边：不能等价切换，已保留固定孔距",
        ["S-LHK-HOLE-REJECT.2"] = "背板宽 {0} − 2×边距 {1} 推不出有效孔中心距：不能等价切换，已保留按背板推导",
        ["S-LHK-SLOT-NET"] = "已换算：挂口净距 {0}（板厚 {1}＋总余量 {2}，实体不变）",
        ["S-LHK-SLOT-MARGIN"] = "已换算：总余量 δ {0}（挂口净距 {1} 不变，实体不变）",
        ["S-LHK-SLOT-REJECT"] = "板厚 {0}＋总余量 {1} 推不出有效挂口净距：不能等价切换，已保留板厚＋总余量",
        ["S-LHK-SLOT-REJECT.2"] = "挂口净距 {0} 与板厚 {1} 推不出 0–10 之间的总余量：不能等价表示为“板厚＋总余量”，已保留挂口净距依据",
    };

    /// <summary>修正建议的中文措辞表。</summary>
    public static IReadOnlyDictionary<string, string> FixPhrases { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Fix.C-LHK-HOOK-THIN"] = "弯段法向实体厚改为 {0}",
            ["Fix.C-LHK-WALL-THIN"] = "背板厚改为 {0}",
            ["Fix.C-LHK-WALL-THIN.2"] = "跨桥厚改为 {0}",
            ["Fix.C-LHK-WALL-THIN.3"] = "挂片厚改为 {0}",
            ["Fix.C-LHK-WALL-THIN.4"] = "回折臂厚改为 {0}",
            ["Fix.C-LHK-EDGE-R"] = "左右接触边圆润改为 {0}",
            ["Fix.C-LHK-EDGE-R.2"] = "背板正视圆角改为 {0}",
            ["Fix.C-LHK-TIP-R"] = "钩尖端部圆角改为 {0}（全圆头）",
            ["Fix.C-LHK-CRADLE-NONE"] = "内弯半径改为 {0}",
            ["Fix.C-LHK-CRADLE-NONE.2"] = "钩口改为 {0}",
            ["Fix.C-LHK-TIP-LOW"] = "钩尖上翘高度改为 {0}",
            ["Fix.C-LHK-HOOK-WIDE"] = "背板宽改为 {0}",
            ["Fix.C-LHK-HOOK-WIDE.2"] = "钩体左右宽改为 {0}",
            ["Fix.C-LHK-HOOK-WIDE.3"] = "挂片与跨桥宽改为 {0}",
            ["Fix.C-LHK-ROOT-OFF"] = "钩底高度改为 {0}",
            ["Fix.C-LHK-ROOT-OFF.2"] = "根部加强改为 {0}",
            ["Fix.C-LHK-HOLE-WEB"] = "孔中心距改为 {0}：两孔之间留 ≥ {1}",
            ["Fix.C-LHK-HOLE-WEB.2"] = "孔中心离侧边改为 {0}（孔中心距 {1}：两孔之间留 ≥ {2}）",
            ["Fix.C-LHK-HOLE-EDGE"] = "孔中心距改为 {0}：孔边离外缘 ≥ {1}",
            ["Fix.C-LHK-HOLE-EDGE.2"] = "孔中心离侧边改为 {0}（孔中心距 {1}：孔边离外缘 ≥ {2}）",
            ["Fix.C-LHK-HOLE-EDGE.3"] = "孔中心离背板下缘改为 {0}",
            ["Fix.C-LHK-HOLE-ROOT"] = "孔中心离背板下缘改为 {0}（孔与钩体错开）",
            ["Fix.C-LHK-HOLE-ROOT.2"] = "孔中心距改为 {0}（左右错开钩体）",
            ["Fix.C-LHK-HOLE-ROOT.3"] = "孔中心离侧边改为 {0}（孔中心距 {1}，左右错开钩体）",
            ["Fix.C-LHK-TOOL-BLOCKED"] = "孔中心离背板下缘改为 {0}（孔与工具通道错开）",
            ["Fix.C-LHK-HEADS-OVERLAP"] = "孔中心距改为 {0}（两颗头之间留 1）",
            ["Fix.C-LHK-HEADS-OVERLAP.2"] = "孔中心离侧边改为 {0}（孔中心距 {1}，两颗头之间留 1）",
            ["Fix.C-LHK-TAPE-OUT"] = "胶贴居中（偏移归 0）",
            ["Fix.C-LHK-TAPE-OUT.2"] = "背板圆角改为 {0}（圆角处不算可贴面）",
            ["Fix.C-LHK-TAPE-OUT.3"] = "背板改为 {0}×{1}（胶贴规格不变）",
            ["Fix.C-LHK-SLOT-TIGHT"] = "挂口净距改为 {0}（板厚＋0.6）",
            ["Fix.C-LHK-SLOT-TIGHT.2"] = "总装配余量改为 {0}",
            ["Fix.C-LHK-SEAT-NONE"] = "远侧回折深度改为 {0}（在远侧凸沿之上停住）",
            ["Fix.C-LHK-SEAT-NONE.2"] = "钩底离板顶改为 {0}（挂片在近侧凸沿之上结束）",
            ["Fix.N-LHK-SEAT-LINE"] = "挂口内角圆角改为 {0}（不大于板顶边圆角）",
            ["Fix.C-LHK-SPACE-TOP"] = "远侧回折深度改为 {0}",
            ["Fix.C-LHK-PASS-TIGHT"] = "钩口改为 {0}（最窄通道比{1}大 0.6）",
            ["Fix.C-LHK-RING-SECTION"] = "钩体左右宽改为 {0}（截面外接直径小于环内径 0.3）",
            ["Fix.C-LHK-RING-PLATE"] = "钩口改为 {0}（挂环套过钩尖时离{1} ≥ 0.6）",
            ["Fix.C-LHK-RING-SEAT"] = "钩口改为 {0}（给竖直挂下的完整环条留出落座位置）",
            ["Fix.C-LHK-RING-SEAT.2"] = "根部加强改为 0（环孔下部不再碰根部加强）",
            ["Fix.C-LHK-PATH-HIT"] = "内弯半径改为 {0}（挂环套过钩尖与沿内弯转向时完整环条不碰钩体）",
            ["Fix.C-LHK-PATH-HIT.2"] = "钩口改为 {0}（给挂环转向与落座留出位置）",
            ["Fix.C-LHK-PATH-HIT.3"] = "内弯半径改为 {0}、钩口改为 {1}",
            ["Fix.C-LHK-TAPE-SHAPE"] = "不采用胶贴测量（测量值保留；只设计裸件，贴附范围与离墙距离标未核对）",
            ["Fix.C-LHK-NO-RETAIN"] = "钩尖上翘高度改为 {0}",
        };
}
