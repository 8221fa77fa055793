/*
 * Holds the fixed lookup data for shim pads and leveling wedges. It has code lists that group
 * message codes, a private code set, and three tables of Chinese message templates whose {n}
 * placeholders mark where values go. Message keys are a base code with optional .2, .3 and further
 * suffixes for variants. Keys in the fix table mostly repeat those codes behind a "Fix." prefix.
 * Alongside the text sit shared static state for a keyed result cache under one lock and a
 * per-async-flow optional duration, and every keyed collection compares keys ordinally, so lookups
 * need the exact spelling and case.
 */
using TorviNia.Core.Geometry;

namespace TorviNia.Core.Templates;

public static partial class ShimWedgeParameterResolver
{
    /// <summary>
    /// One lock object for the cache fields below. The list and its index dictionary only stay
    /// consistent if both are changed under this same gate, because a key added to one but not the
    /// other leaves them disagreeing.
    /// </summary>
    private static readonly object CacheGate = new();
    /// <summary>
    /// Entries pair a key with a computed model, and the list order is the only record of their
    /// sequence. Each node is also referenced from CacheIndex. A node removed here while its key
    /// stays there leaves an index entry pointing at a detached node.
    /// </summary>
    private static readonly LinkedList<(string Key, ShimWedgeModel Result)> CacheOrder = new();
    /// <summary>
    /// Maps each key to its node in CacheOrder. This gives constant-time lookup plus a node handle
    /// that LinkedList can move or remove without scanning. Comparison is ordinal, so keys
    /// differing only by case are separate entries. The pairing holds only while each key maps to
    /// exactly one node whose Key field is that same string.
    /// </summary>
    private static readonly Dictionary<string, LinkedListNode<(string Key, ShimWedgeModel Result)>> CacheIndex =
        new(StringComparer.Ordinal);
    /// <summary>
    /// An AsyncLocal value flows with the logical call context. A value set in an async flow is
    /// seen after its awaits and in tasks started from it, but a change made inside a child flow
    /// does not come back to the caller. When it was never set in the current flow, it reads as
    /// null.
    /// </summary>
    private static readonly AsyncLocal<TimeSpan?> SlowEvaluation = new();

    /// <summary>
    /// Each code list is a get-only property initialized once from a collection expression, so
    /// every read returns the same instance in declaration order. All three height codes have
    /// message text in Phrases. C-SHW-INTERF also has five numbered Fix phrasings.
    /// </summary>
    public static IReadOnlyList<string> HeightCodes { get; } =
        ["C-SHW-INTERF", "C-SHW-AIR", "C-SHW-FOOT-OFF"];

    /// <summary>
    /// C-SHW-AREA-SHORT has two message forms in Phrases: one with two values, and a .2 form with a
    /// third parenthesized value. It has three Fix phrasings, the first taking no value.
    /// </summary>
    public static IReadOnlyList<string> ContactCodes { get; } =
        ["C-SHW-AREA-SHORT"];

    /// <summary>
    /// The C-SHW-PATH-HIT message in Phrases takes three values: a percentage, a parenthesized
    /// location and a trailing description. N-SHW-PATH-SLIDE uses the identical template under its
    /// own key.
    /// </summary>
    public static IReadOnlyList<string> PathCodes { get; } =
        ["C-SHW-PATH-HIT"];

    /// <summary>
    /// The initializer fills this private set through Add, so a repeated literal would be dropped
    /// without error. Membership checks are exact and ordinal. All eight codes have message text in
    /// Phrases. Each has a Fix entry except C-SHW-GROOVE-THROUGH, C-SHW-GROOVE-BOTTOM and
    /// C-SHW-OB-RANGE.
    /// </summary>
    private static readonly HashSet<string> StopCodes = new(StringComparer.Ordinal)
    {
        "C-SHW-EDGE-OVER", "C-SHW-GROOVE-PITCH", "C-SHW-GROOVE-NOFIT", "C-SHW-GROOVE-LEN",
        "C-SHW-GROOVE-EDGE", "C-SHW-GROOVE-THROUGH", "C-SHW-GROOVE-BOTTOM", "C-SHW-OB-RANGE"
    };

    /// <summary>
    /// Entries are assigned through the indexer, so a repeated key would keep its last value
    /// instead of throwing. Placeholder counts differ by entry. Most take one value in {0},
    /// Fix.C-SHW-GROOVE-LEN takes two, and several take none. Limits such as 0.4 side wall, 0.8 rib
    /// and 0.6 residual thickness are literal text, not placeholders, so they will not follow any
    /// change to numeric limits. The two formula.*.short keys hold formula text, not fixes.
    /// </summary>
    public static IReadOnlyDictionary<string, string> FixPhrases { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Fix.C-SHW-TGT-NEED"] = "重新采用支承参考",
            ["Fix.C-SHW-TGT-NEED.2"] = "改为直接设计尺寸（使用直接字段当前值 {0}，请核对）",
            ["Fix.C-SHW-TGT-X0"] = "改为直接设计尺寸（使用直接字段当前值 {0}，请核对；不替你选择厚端）",
            ["Fix.C-SHW-EDGE-OVER"] = "边缘倒角改为 {0}（侧面至少留 0.4）",
            ["Fix.C-SHW-EDGE-OVER.2"] = "边缘倒角改为 0",
            ["Fix.C-SHW-GROOVE-PITCH"] = "槽中心距 p 改为 {0}（槽间实体 0.8）",
            ["Fix.C-SHW-GROOVE-PITCH.2"] = "槽宽 w 改为 {0}",
            ["Fix.C-SHW-GROOVE-NOFIT"] = "两端最小保留 e 改为 {0}",
            ["Fix.C-SHW-GROOVE-NOFIT.2"] = "长度 L 改为 {0}",
            ["Fix.C-SHW-GROOVE-LEN"] = "两侧保留 b 改为 {0}（槽长 {1}）",
            ["Fix.C-SHW-GROOVE-EDGE"] = "两端最小保留 e 改为 {0}",
            ["Fix.C-SHW-GROOVE-EDGE.2"] = "两侧保留 b 改为 {0}",
            ["Fix.C-SHW-GROOVE-DEEP"] = "槽深 g 改为 {0}（最薄残厚 0.6）",
            ["Fix.C-SHW-GROOVE-DEEP.2"] = "关闭槽（槽参数休眠保留）",
            ["Fix.C-SHW-INTERF"] = "平垫厚度 h 改为 {0}（使脚底在 H* 处恰好接触、不干涉）",
            ["Fix.C-SHW-INTERF.2"] = "厚端 h1 改为 {0}（h0 不变；使脚底在 H* 处恰好接触、不干涉）",
            ["Fix.C-SHW-INTERF.3"] = "改为直接设计尺寸，厚端 h1＝{0}（h0 不变；使脚底在 H* 处恰好接触）",
            ["Fix.C-SHW-INTERF.4"] = "改为“按目标补偿推导”（{0}）",
            ["Fix.C-SHW-INTERF.5"] = "关闭槽（槽参数休眠保留；脚底改为落在平顶面上）",
            ["Fix.C-SHW-UNADOPT"] = "不采用支承参考（保留全部数值与来源；高度、接触与路径改为未核对）",
            ["Fix.C-SHW-UNADOPT.2"] = "不采用支承参考（保留全部数值与来源；高度、接触与路径改为未核对；高度先转为直接设计尺寸）",
            ["Fix.C-SHW-AREA-SHORT"] = "关闭槽（槽参数休眠保留）",
            ["Fix.C-SHW-AREA-SHORT.2"] = "长度 L 改为 {0}（覆盖脚底投影；按目标推导时坡度随之重算）",
            ["Fix.C-SHW-AREA-SHORT.3"] = "宽度 W 改为 {0}",
            ["Fix.C-SHW-PATH-HIT"] = "安装抬起净空 u 改为 {0}（明确参考条件：须确认被支承物可抬起这么高）",
            ["formula.wedge.short"] = "h1＝h0＋(H*−h0)·L/x*",
            ["formula.flat.short"] = "h＝H*"
        };

    /// <summary>
    /// Four action names. Any positional use follows the declaration order: align, mid, seated,
    /// out.
    /// </summary>
    public static IReadOnlyList<string> PathActions { get; } =
        ["align", "mid", "seated", "out"];

    /// <summary>
    /// Holds the shape summary texts and the S-SHW-* notices for switching between direct
    /// dimensions and target-derived height, and for adopting or dropping the support reference.
    /// shapetxt.wedge takes three values, in order thin-end height, thick-end height and slope in
    /// degrees. formula.wedge extends the short form h1 = h0 + (H* − h0)·L/x* with a note that L
    /// and h0 stay fixed. Worked case: h0 = 2, H* = 5, L = 40, x* = 30 gives h1 = 2 + 3·40/30 = 6.
    /// With x* = 0 the division is undefined, which the C-SHW-TGT-X0 text in Phrases addresses.
    /// </summary>
    public static IReadOnlyDictionary<string, string> SwitchPhrases { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["shapetxt.wedge"] = "h0 {0} → h1 {1}（坡角 {2}°）",
            ["shapetxt.flat"] = "h {0}",
            ["shapetxt.none"] = "（无有效几何）",
            ["shape.h1"] = "厚端 h1＝{0}",
            ["shape.h"] = "平垫厚度 h＝{0}",
            ["direct.wedge"] = "h0 {0}、h1 {1}",
            ["direct.flat"] = "h {0}",
            ["formula.wedge"] = "h1＝h0＋(H*−h0)·L/x*，L 与 h0 固定",
            ["formula.flat"] = "h＝H*",
            ["S-SHW-BY-DIR"] = "把当前派生的{0} 按完整精度写入直接字段（原休眠值 {1} 被替换）；几何不变；之后改目标 H* 或基准 x* 不再驱动设计，只参与比较",
            ["S-SHW-BY-DIR.2"] = "当前按目标推导无效（{0}）：没有可保留的派生高度；改用直接字段当前保存的值 {1}（休眠保留的原值，不由软件另选；请核对）",
            ["S-SHW-BY-TGT"] = "设计依据改为按目标补偿推导（{0}）；高度：{1} → {2}（几何会改变）；直接字段的当前值休眠保留（不被改写），之后改 H*、x* 会驱动设计",
            ["S-SHW-BY-TGT.2"] = "设计依据改为按目标补偿推导（{0}）；高度：{1}（几何不变）；直接字段的当前值休眠保留（不被改写），之后改 H*、x* 会驱动设计",
            ["S-SHW-BY-REJECT"] = "不能改为按目标推导：{0}",
            ["S-SHW-FOOT-ON"] = "重新采用支承参考：高度匹配、上下接触与安装路径立即恢复检查（参考值与来源原样保留）",
            ["S-SHW-FOOT-OFF"] = "支承参考原值与来源保留；高度匹配、上表面接触与安装路径变为未核对；记录按条件重新判断（不自动重新链接）",
            ["S-SHW-FOOT-OFF.2"] = "高度目前由支承目标推导。不采用后改为“直接设计尺寸”，保留当前{0}（完整精度，实体不变）",
            ["S-SHW-FOOT-REJECT"] = "高度由目标推导，但当前推导无效：不能转为保留当前尺寸的直接设计。请先修正，或保持采用"
        };

    /// <summary>
    /// The main message table groups keys by family. field.* covers input checks, need.* and miss.*
    /// missing inputs, ct.* and ctshort.* contact kinds in long and short form, phase.*
    /// installation stages, ev.* and pr.* record states, and why.* and sum.* summary fragments.
    /// Fragments such as sum.centerTouch begin with " · ", and center.* entries end with a
    /// full-width comma, so they read as pieces joined onto other text. The contact tolerance
    /// 0.005, calculation error 1e-7 and the default of 90 are literal text. Conditions are stated
    /// in the texts themselves, for example GROOVE-NOFIT for L = 20, e = 8: L − 2e = 4 &lt; w = 5.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Phrases { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["field.nan"] = "请输入数字",
            ["field.range"] = "范围 {0}–{1} {2}",
            ["field.length"] = "超过 {0} 字",
            ["need.off"] = "支承参考未采用",
            ["need.H"] = "目标高度 H* 未输入",
            ["need.x"] = "支承基准 x* 未输入",
            ["hsrc.flat"] = "＝H*（按目标推导）",
            ["hsrc.wedge"] = "＝h0＋(H*−h0)·L/x*（按目标推导）",
            ["by.dir"] = "直接设计尺寸",
            ["by.tgt"] = "按目标补偿推导",
            ["base.flat"] = "平垫",
            ["base.wedge"] = "斜楔",
            ["src.demo"] = "演示参数",
            ["src.user"] = "用户提供",
            ["src.meas"] = "已确认测量",
            ["src.unrec"] = "来源未记录／待确认",
            ["shape.rect"] = "实心矩形平面底",
            ["shape.circle"] = "实心圆形平面底",
            ["shape.other"] = "空心／凹底／软脚／不规则",
            ["ground.flat"] = "刚性平面 Z＝0",
            ["ground.unk"] = "未知",
            ["ground.soft"] = "软质或不平",
            ["side.all"] = "顶面四周",
            ["side.sides"] = "顶面两侧长边",
            ["pose.base"] = "底面贴床（长度沿设备 X）",
            ["pose.diag"] = "底面贴床转 45°（对角）",
            ["pose.side"] = "侧面贴床（宽度朝上）",
            ["surf.top"] = "顶面",
            ["surf.groove"] = "槽底",
            ["surf.edge"] = "倒角面",
            ["loc.point"] = "({0}, {1})",
            ["loc.x"] = "X {0}，Y {1}…{2}",
            ["loc.y"] = "Y {0}，X {1}…{2}",
            ["loc.seg"] = "({0}, {1})…({2}, {3})",
            ["loc.top"] = "顶面（X {0}，Y {1}）",
            ["loc.groove"] = "第 {0} 条槽底（X {1}，Y {2}）",
            ["loc.edge"] = "边缘倒角面（X {0}，Y {1}）",
            ["proj.area"] = "投影有面积重叠 {0} mm²",
            ["proj.edge"] = "投影共边（{0}，交集面积 0）",
            ["proj.corner"] = "投影只共一个角点 {0}（交集面积 0）",
            ["proj.off"] = "投影分离，最近相距 {0}",
            ["real.face"] = "面 {0} mm²",
            ["real.line"] = "线 {0}",
            ["real.point"] = "点 {0}",
            ["real.none"] = "无确定接触",
            ["real.unknown"] = "未核对",
            ["near.gap"] = "最近处间隙 {0}（{1}）",
            ["near.gapEdge"] = "边界最近处间隙 {0}（{1}）",
            ["near.pen"] = "容差内穿入 {0}（{1}）",
            ["near.penEdge"] = "边界容差内穿入 {0}（{1}）",
            ["where.end"] = "端点",
            ["where.cross"] = "边段内一点",
            ["rest.gap"] = "其余部分间隙最大 {0}（在接触容差内也只是未确认接触，不计接触）",
            ["rest.gapFar"] = "其余部分间隙最大 {0}（不计接触）",
            ["rest.below"] = "其余部分脚底低于垫块边缘最多 {0}（侧面贴靠，不是支承）",
            ["ct.face"] = "面接触",
            ["ct.near"] = "容差内近接触／未确认接触（理想接触面积 0）",
            ["ct.line"] = "线接触（几何接触面积 0）",
            ["ct.point"] = "点接触（几何接触面积 0）",
            ["ct.air"] = "悬空（在 H* 处没有接触）",
            ["ct.interf"] = "干涉",
            ["ct.off"] = "脚底不在垫块上方",
            ["ct.unknown"] = "未核对",
            ["ct.unsup"] = "未支持",
            ["ctshort.face"] = "面接触",
            ["ctshort.near"] = "容差内近接触／未确认接触",
            ["ctshort.line"] = "线接触",
            ["ctshort.point"] = "点接触",
            ["ctshort.air"] = "悬空",
            ["ctshort.interf"] = "干涉",
            ["ctshort.off"] = "脚底不在垫块上方",
            ["center.touch"] = "中心处与真实表面同高（{0}），",
            ["center.near"] = "中心处与真实表面相差 {0}（容差内，未确认接触），",
            ["center.ok"] = "中心处未干涉，",
            ["center.out"] = "中心不在垫块上方，",
            ["miss.off"] = "支承参考未采用",
            ["miss.shape"] = "脚底形状未支持（空心／凹底／软脚／不规则）",
            ["miss.a"] = "接触面长 a",
            ["miss.b"] = "接触面宽 b",
            ["miss.d"] = "接触面直径",
            ["miss.x"] = "x*",
            ["miss.y"] = "y*",
            ["miss.H"] = "H*",
            ["miss.beta"] = "倾角 β（未知不当作 0）",
            ["phase.lift"] = "阶段1 抬起被支承物 u＝{0}",
            ["phase.align"] = "阶段1 对准：薄端朝前，沿 −X 靠近",
            ["phase.slide"] = "阶段2 薄端在前，滑入脚底下方",
            ["phase.reach"] = "阶段2 到达声明位置",
            ["phase.lower"] = "阶段3 放下被支承物",
            ["phase.seated"] = "阶段4 到位：薄端在 X＝0，被支承物在 H*",
            ["phase.relift"] = "阶段5 再次抬起被支承物",
            ["phase.outUnder"] = "阶段6 取出：沿 ＋X 退出脚底下方",
            ["phase.outFree"] = "阶段6 取出：已离开脚底",
            ["phase.done"] = "阶段7 退出完成",
            ["phase.doneLower"] = "阶段7 放下被支承物，退出完成",
            ["read.shift"] = "垫块平移 {0}",
            ["read.lift"] = "抬起 {0}",
            ["path.foot"] = "脚底与垫块上表面干涉 {0}（垫块平移 {1}）",
            ["path.footLift"] = "脚底与垫块上表面干涉 {0}（垫块平移 {1}、抬起 {2}）",
            ["path.ob"] = "垫块与已知障碍（X {0}–{1}，高 {2}）相撞（垫块平移 {3}）：垫块沿地面滑动，首版不表达越过障碍的抬起",
            ["pair.foot"] = "脚底 ↔ 垫块上表面",
            ["pair.ob"] = "垫块 ↔ 已知障碍",
            ["slide.zero"] = "零间隙滑入：垫块上表面以接触高度在脚底下滑动（真实接触 {0}；需外力推入或抬起被支承物，摩擦、推力与表面损伤未核对）",
            ["slide.near"] = "容差内近接触下滑入（{0}，未确认接触）：垫块上表面在脚底下以容差内间隙滑动（需外力推入或抬起被支承物，摩擦、推力与表面损伤未核对）",
            ["with.slide"] = "零间隙滑动",
            ["path.unk.off"] = "支承参考未采用：与脚底的路径未核对（已采用障碍照常检查）",
            ["path.unk.off.2"] = "支承参考未采用：与脚底的路径未核对（只演示本体移动）",
            ["path.unk.foot"] = "脚底条件不完整（{0}）：与脚底的路径未核对",
            ["ev.state.unverified"] = "未验证（无用途记录）",
            ["ev.state.record"] = "已链接用途记录（适用于当前条件）",
            ["ev.state.stale"] = "用途记录已失效／不适用于当前条件",
            ["ev.state.incomplete"] = "历史条件不完整／当前适用性待确认",
            ["pr.state.unverified"] = "无实际打印记录",
            ["pr.state.record"] = "实际打印记录适用于当前几何与打印条件",
            ["pr.state.stale"] = "实际打印记录不适用于当前条件",
            ["pr.state.incomplete"] = "实际打印记录条件不完整／待确认",
            ["ev.labelWhy"] = "{0}（{1}）",
            ["ev.group"] = "{0}条件变化：{1}",
            ["ev.change"] = "{0} {1} → {2}",
            ["ev.missing"] = "记录没有保存：{0}（不按当前值倒填）",
            ["ev.legacy"] = "旧格式记录",
            ["ev.unreadable"] = "记录没有可读的条件快照",
            ["ev.hashMismatch"] = "记录快照校验不符",
            ["ev.na"] = "不适用／未采用",
            ["ev.unk"] = "未输入",
            ["ev.unspecified"] = "未指定",
            ["ev.noGeo"] = "无有效几何",
            ["ev.raw"] = "「{0}」（非法原文）",
            ["ev.yes"] = "是",
            ["ev.no"] = "否",
            ["ev.notSaved"] = "（旧记录未保存）",
            ["evmat.other"] = "其他材料",
            ["ev.noSnapshot"] = "（没有可读的条件快照）",
            ["ev.condText"] = "{0} 项 · {1}",
            ["ev.condText.ev"] = "{0} 项 · {1}；使用条件见下方字段",
            ["why.struct.error"] = "结构问题",
            ["why.struct.thin"] = "薄端偏薄",
            ["why.struct.rib"] = "筋条偏细",
            ["why.struct.resid"] = "残厚偏薄",
            ["why.struct.narrow"] = "槽偏窄",
            ["why.footOff"] = "支承参考未采用",
            ["why.height.interf"] = "干涉 {0}",
            ["why.height.centerInterf"] = "中心处已确定干涉 {0}（{1} 未知）",
            ["why.height.air"] = "悬空 {0}",
            ["why.height.off"] = "脚底不在垫块上方",
            ["why.height.ok"] = "在 H* 处接触且不干涉（{0}）",
            ["why.height.near"] = "容差内近接触／未确认接触 · {0} · 没有确定接触",
            ["why.height.centerTouch"] = "中心与真实表面同高；{0} 未知",
            ["why.height.centerNear"] = "中心处与真实表面相差 {0}（容差内，未确认接触）；{1} 未知",
            ["why.top"] = "上表面 {0}",
            ["why.top.face"] = "{0} {1} mm²",
            ["why.top.real"] = "{0} · 真实接触 {1}",
            ["why.top.near"] = "{0} · {1}",
            ["why.bottom"] = "下表面 {0}",
            ["why.bottom.face"] = "面接触 {0} mm²",
            ["why.bottom.off"] = "未核对（地面未采用）",
            ["why.over"] = "脚底部分伸出",
            ["why.areaShort"] = "低于目标面积 {0}",
            ["why.noArea"] = "未指定目标面积（只显示读数）",
            ["why.path.hit"] = "{0}（首次 {1}%）",
            ["why.path.footOff"] = "与脚底的路径未核对（支承参考未采用）",
            ["why.path.obOnly"] = "已采用障碍：全程未碰撞；与脚底的路径未核对（支承参考未采用）",
            ["why.path.demo"] = "支承参考未采用（只演示本体移动）",
            ["why.path.noOb"] = "未输入的障碍不核对",
            ["why.source.demo"] = "支承来源：演示参数（不是实测）",
            ["why.source.user"] = "支承来源：用户提供（未确认测量）",
            ["why.source.meas"] = "支承来源：已确认测量",
            ["why.source.unrec"] = "支承来源：来源未记录／待确认",
            ["sum.off"] = "支承参考未采用：未核对",
            ["sum.incomplete"] = "脚底条件不完整：未核对",
            ["sum.unknown"] = "未核对（{0} 未知）",
            ["sum.centerTouch"] = " · 中心与真实表面同高",
            ["sum.centerNear"] = " · 中心处相差 {0}（未确认）",
            ["sum.face"] = "{0} {1} mm²",
            ["sum.interf"] = "{0} {1}",
            ["sum.air"] = "{0} · 间隙 {1}",
            ["sum.real"] = "{0} · {1}",
            ["sum.near"] = "{0} · {1}",
            ["sum.proj"] = " · {0}",
            ["sum.zero"] = " · 几何接触面积 0",
            ["id.why.missing"] = "实例没有记录生成规则",
            ["id.why.unknownRule"] = "记录的生成规则不能识别",
            ["id.why.invalid"] = "当前检查下结构无效",
            ["id.why.mismatch"] = "保存的几何身份缺失、格式不对或不能由记录的生成规则重建",
            ["id.why.pending"] = "记录的生成规则不是当前规则",
            ["C-SHW-TEMPLATE"] = "参数不是轻载垫块与找平楔（有 {0} 个未知参数，如「{1}」）：不猜测、不按默认值重建",
            ["C-SHW-TEMPLATE.2"] = "轻载垫块与找平楔参数不完整或类型不符：不猜测、不按默认值重建",
            ["N-SHW-DORMANT-FIELD"] = "休眠字段「{0}」{1}：不参与当前求值，重新启用时需要修正（不被静默清掉）",
            ["C-SHW-TGT-NEED"] = "设计依据是“按目标补偿推导”，但{0}：高度不能由未采用或未输入的条件推导，也不用替代默认值。请改为“直接设计尺寸”（保留当前高度）或补齐并采用支承参考",
            ["C-SHW-TGT-RANGE"] = "按目标推导的平垫厚度 h＝H*＝{0} 超出厚度支持域 {1}–{2}：不截取、不改目标",
            ["C-SHW-TGT-RANGE.2"] = "推导出的厚端 h1＝{0} 超出支持域上限 {1}：不截取、不改目标（可加长 L、移动 x* 或改为直接设计）",
            ["C-SHW-TGT-X0"] = "支承基准 x*＝0 位于薄端：h(0)＝h0 与 H* 的关系不能确定斜率，按目标推导约束不足——不代入公式，也不自选厚端高度。请输入 0 ＜ x* ≤ L，或改为直接设计尺寸",
            ["C-SHW-TGT-X-RANGE"] = "支承基准 x*＝{0} 不在垫块长度 0 ＜ x* ≤ L（{1}）内：按目标推导需要基准落在垫块上（保留输入，不外推）",
            ["C-SHW-TGT-LOW"] = "目标 H*＝{0} 低于薄端 h0＝{1}：推导出的厚端 h1＝{2} ＜ h0（坡向相反）。首版斜楔只支持厚端在 ＋X；反向放置请用摆放／姿态变换，不交换参数",
            ["C-SHW-WEDGE-REVERSE"] = "厚端 h1＝{0} 小于薄端 h0＝{1}：首版斜楔只支持 h1 ≥ h0（厚端在 ＋X）。反向放置用摆放／姿态变换表达；不偷偷交换两个参数",
            ["N-SHW-WEDGE-FLAT"] = "斜楔两端同高（h1＝h0＝{0}）：坡角 0，实际是平垫。可改为平垫款式；本轮不自动改款",
            ["N-SHW-THIN"] = "薄端高度 h0＝{0} 小于本模板候选 0.6：打印层数少、易断或翘边（不是禁止值；候选值未经实物验证）",
            ["N-SHW-THIN.2"] = "厚度 h＝{0} 小于本模板候选 0.6：打印层数少、易断或翘边（不是禁止值；候选值未经实物验证）",
            ["C-SHW-EDGE-OVER"] = "边缘倒角 c＝{0} 太大：薄端侧面只剩 {1}（需 ≥ 0.4，本模板候选）",
            ["C-SHW-EDGE-OVER.2"] = "边缘倒角 c＝{0} 太大：侧面只剩 {1}（需 ≥ 0.4，本模板候选）",
            ["C-SHW-EDGE-OVER.3"] = "边缘倒角 c＝{0} 使顶面平面宽度只剩 {1}（需 ≥ 1，本模板候选）",
            ["C-SHW-GROOVE-PITCH"] = "槽中心距 p＝{0} 不大于槽宽 w＝{1}：相邻槽之间没有实体（中心距是槽中心之间的距离，不是净距）",
            ["C-SHW-GROOVE-NOFIT"] = "可用长度 L−2e＝{0} 小于槽宽 w＝{1}：放不下一条完整槽（不截断边槽、不缩小 w）",
            ["C-SHW-GROOVE-LEN"] = "槽长 W−2b＝{0} 不为正：两侧保留 b 太大",
            ["C-SHW-GROOVE-EDGE"] = "槽会开到端面（实际端部余量 {0}）：本轮只支持两端封闭、落在平顶面内的盲槽；通槽未实现（不静默调整）",
            ["C-SHW-GROOVE-EDGE.2"] = "槽会开到端面倒角（实际端部余量 {0}）：本轮只支持两端封闭、落在平顶面内的盲槽；通槽未实现（不静默调整）",
            ["C-SHW-GROOVE-EDGE.3"] = "槽会开到侧面（两侧保留 b＝{0}）：本轮只支持两端封闭、落在平顶面内的盲槽；通槽未实现（不静默调整）",
            ["C-SHW-GROOVE-EDGE.4"] = "槽会开到侧面倒角（两侧保留 b＝{0}）：本轮只支持两端封闭、落在平顶面内的盲槽；通槽未实现（不静默调整）",
            ["N-SHW-GROOVE-RIB"] = "槽间实体宽 p−w＝{0} 小于本模板候选 0.8：顶面筋条细、易断（候选值未经实物验证）",
            ["N-SHW-GROOVE-NARROW"] = "槽宽 w＝{0} 小于本模板候选 0.6：可能被打印线宽填平（以实际切片为准）",
            ["C-SHW-GROOVE-THROUGH"] = "第 {0} 条槽（中心 X {1}）穿透：槽深 g＝{2} 超过该处高度 {3} 共 {4}（槽底低于底面 Z＝0）",
            ["C-SHW-GROOVE-BOTTOM"] = "第 {0} 条槽（中心 X {1}）触底：槽底正好落在底面 Z＝0（残厚 0，槽下没有实体）",
            ["N-SHW-GROOVE-RESID"] = "最薄残厚 {0}（第 {1} 条槽薄侧边缘，槽底随坡面）小于本模板候选 0.6：槽下实体薄（候选值未经实物验证）",
            ["N-SHW-GROOVE-RESID.2"] = "最薄残厚 {0}（第 {1} 条槽）小于本模板候选 0.6：槽下实体薄（候选值未经实物验证）",
            ["C-SHW-OB-RANGE"] = "已知障碍终点 X {0} 不大于起点 {1}：区间为空",
            ["C-SHW-MESH-OPEN"] = "生成的本体不是闭合实体（{0} 条边未成对）：已停止，不输出",
            ["C-SHW-CALC"] = "计算结果出现非有限值：已停止生成并保留原输入",
            ["N-SHW-DEF90"] = "完整打印外形 {0} ≤ 90（默认推荐）；支承物、地面与障碍不计入",
            ["N-SHW-DEF90.2"] = "完整打印外形 {0} 超出默认推荐 90：仍可生成、应用、保存与普通导出；能否打印按设备与输出姿态另判（不自动缩小、不改目标）；支承物、地面与障碍不计入",
            ["N-SHW-EDGE-TOP"] = "四周倒角使厚端最高点为 h(L−c)＝{0}（不是 h1＝{1}）：外形高度与 X＝L 端的接触按真实倒角几何计算",
            ["N-SHW-HD-OUT"] = "参考位置 x*＝{0} 不在垫块 0–{1} 内：名义顶面高度 H_d 无读数",
            ["C-SHW-INTERF"] = "干涉：被支承物底面在 H*＝{0} 时低于垫块上表面 {1}（最深处在{2}）——垫块比目标高，不能在声明高度放入。不自动降低垫块或改目标",
            ["C-SHW-INTERF.2"] = "脚底中心处干涉：被支承物底面在 H*＝{0} 时低于垫块中心处真实表面（{1} {2}）{3}（{4} 未知，其余接触未核对；但中心点已确定干涉）——垫块比目标高，不能在声明高度放入。不自动降低垫块或改目标",
            ["C-SHW-AIR"] = "悬空：在 H*＝{0} 处脚底与垫块没有接触（最近处间隙 {1}，在{2}）。不自动下移脚底或抬高垫块",
            ["C-SHW-AIR.2"] = "悬空：在 H*＝{0} 处脚底与垫块没有接触（最近处间隙 {1}，在{2}）——脚底投影只落在槽口上方，在该高度不接触。不自动下移脚底或抬高垫块",
            ["C-SHW-FOOT-OFF"] = "脚底不在垫块上方：{0}，但该处高度相差 {1}（超出接触容差 0.005）——没有接触；参考位置 x*＝{2}、y*＝{3}",
            ["C-SHW-FOOT-OFF.2"] = "脚底投影与垫块顶面包络没有重叠：{0}；参考位置 x*＝{1}、y*＝{2} 不在垫块上方",
            ["N-SHW-CONTACT-LINE"] = "线接触：脚底平面（倾角 {0}°）与垫块上表面（坡角 {1}°）不平行，零间距只在一条边（{2}）——几何接触面积为 0，不报告为面接触（其余间隙即使在接触容差内也不计接触）",
            ["N-SHW-CONTACT-LINE.2"] = "边界线接触：{0}，该段高度在计算误差内处处相同——真实接触为一条线 {1}，几何接触面积 0；不是脱离也不是面接触",
            ["N-SHW-CONTACT-LINE.3"] = "边界线接触：{0}，该段高度在计算误差内处处相同——真实接触为一条线 {1}，几何接触面积 0；不是脱离也不是面接触；{2}",
            ["N-SHW-CONTACT-POINT"] = "点接触：脚底平面（倾角 {0}°）与垫块上表面（坡角 {1}°）不平行，零间距只在一点（{2}）——几何接触面积为 0，不报告为面接触（其余间隙即使在接触容差内也不计接触）",
            ["N-SHW-CONTACT-POINT.2"] = "边界点接触：{0}，但高度只在{1} {2} 相同——真实接触为一点，几何接触面积 0；不是整条边接触",
            ["N-SHW-CONTACT-POINT.3"] = "边界点接触：{0}，但高度只在{1} {2} 相同——真实接触为一点，几何接触面积 0；不是整条边接触；{3}",
            ["N-SHW-CONTACT-POINT.4"] = "边界点接触：{0}，该点高度相同——真实接触为一点，几何接触面积 0",
            ["N-SHW-CONTACT-NEAR"] = "边界近接触／未确认接触：{0}，但高度相差 {1}（在接触容差 0.005 内、超出计算误差 1e-7）——没有确定的接触点、线或面，理想接触面积 0；软件不移动脚底，也不改 H*、β 或坡度",
            ["N-SHW-CONTACT-NEAR.2"] = "边界近接触／未确认接触：{0}，但脚底低于垫块边缘 {1}（侧面贴靠）（在接触容差 0.005 内、超出计算误差 1e-7）——没有确定的接触点、线或面，理想接触面积 0；软件不移动脚底，也不改 H*、β 或坡度",
            ["N-SHW-CONTACT-NEAR.3"] = "容差内穿入／未确认接触：脚底在{0}低于垫块上表面 {1}（在接触容差 0.005 内、超出计算误差 1e-7），不判为确定干涉，也不判为确定接触——没有确定的接触点、线或面，理想接触面积 0；软件不移动脚底，也不改 H*、β 或坡度",
            ["N-SHW-CONTACT-NEAR.4"] = "容差内近接触／未确认接触：脚底与垫块上表面平行但相差 {0}（在接触容差 0.005 内、超出计算误差 1e-7）——没有确定的接触点、线或面，理想接触面积 0；软件不移动脚底，也不改 H*、β 或坡度",
            ["N-SHW-CONTACT-NEAR.5"] = "容差内近接触／未确认接触：脚底平面（倾角 {0}°）与垫块上表面（坡角 {1}°）不平行，最近处 {2} 间隙 {3}（在接触容差 0.005 内、超出计算误差 1e-7）——没有确定的接触点、线或面，理想接触面积 0；软件不移动脚底，也不改 H*、β 或坡度",
            ["N-SHW-FOOT-OVER"] = "脚底投影有 {0} mm² 伸出垫块顶面包络：只计算重叠部分",
            ["N-SHW-BETA-UNKNOWN"] = "倾角 β 未输入：未知不当作已测 0——{0}完整接触类型与面积未核对（已确定的冲突照常报告）",
            ["N-SHW-FOOT-DIM-UNKNOWN"] = "{0} 未输入：不补默认尺寸——{1}完整接触类型与面积未核对（已确定的冲突照常报告）",
            ["C-SHW-AREA-SHORT"] = "上表面几何接触面积 {0} mm² 小于你指定的目标接触面积 A_req {1} mm²：不把投影重叠或顶面名义面积当作接触面积",
            ["C-SHW-AREA-SHORT.2"] = "上表面几何接触面积 {0} mm² 小于你指定的目标接触面积 A_req {1} mm²（{2}）：不把投影重叠或顶面名义面积当作接触面积",
            ["N-SHW-FOOT-UNSUPPORTED"] = "脚底形状“空心／凹底／软脚／不规则”本轮未支持：上表面接触、目标面积与安装路径标“未支持／未核对”（保留你提供的条件）",
            ["N-SHW-GROUND-UNKNOWN"] = "局部地面条件未知：下表面接触未核对（不当作已知平面）",
            ["N-SHW-GROUND-SOFT"] = "软质或不平地面本轮未支持：下表面接触标“未支持／未核对”",
            ["C-SHW-PATH-HIT"] = "插入／取出过程在 {0}%（{1}）{2}",
            ["N-SHW-PATH-SLIDE"] = "插入／取出过程在 {0}%（{1}）{2}",
            ["N-SHW-PATH-UNCHECKED"] = "支承参考未采用：与脚底的路径未核对（已采用障碍照常检查）",
            ["N-SHW-PATH-UNCHECKED.2"] = "支承参考未采用：与脚底的路径未核对（只演示本体移动）",
            ["N-SHW-PATH-UNCHECKED.3"] = "脚底条件不完整（{0}）：与脚底的路径未核对",
            ["N-SHW-EV-STALE"] = "实物用途记录已失效／不适用于当前条件——{0}。原记录、链接时条件与链接信息保留；只有明确“重新链接”才对应当前条件（记录失效不阻止完成、保存与普通导出）",
            ["N-SHW-EV-INCOMPLETE"] = "历史用途记录条件不完整／当前适用性待确认——{0}",
            ["N-SHW-PR-STALE"] = "实际打印记录不适用于当前条件——{0}（记录保留；只说明链接时那份几何与打印条件）",
            ["N-SHW-PR-INCOMPLETE"] = "实际打印记录条件不完整／待确认——{0}",
            ["N-SHW-REAL-UNVERIFIED"] = "实物防滑、压痕、蠕变、长期变形与承载都未验证：几何接触不等于不会滑移或压坏；不填额定承重、摩擦系数或寿命",
        };

    /// <summary>
    /// Five region names in declaration order. top, groove and edge match the surf.top, surf.groove
    /// and surf.edge keys in Phrases. slope and bottom have no surf.* counterpart.
    /// </summary>
    public static IReadOnlyList<string> Regions { get; } =
        ["top", "slope", "groove", "edge", "bottom"];
}
