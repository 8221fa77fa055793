/*
 * Holds the fixed vocabulary of the knob-and-pull resolver: three static fields for a keyed cache
 * of KnobPullModel values, grouped lists and sets of diagnostic code strings, and two
 * ordinal-keyed tables that map keys to Chinese message templates. The code groups and the tables
 * share the same strings: a code such as "C-KNP-NUT-FIT" is both a group member and a Phrases key.
 * Suffixed keys like ".2" to ".5" hold variant wordings, and FixPhrases keys prefix a code with
 * "Fix.". Everything is static and built once for the whole process. The cache list and index are
 * ordinary collections with no built-in thread safety, and a lock object is declared beside them.
 */
using System;
using System.Collections.Generic;

namespace TorviNia.Core.Templates
{
    public static partial class KnobPullParameterResolver
    {
        /// <summary>
        /// Plain object kept only as a lock target. Because it is private and static, one gate
        /// covers every caller in the process. Taking it around both CacheOrder and CacheIndex
        /// keeps them in step; if one changed without the other, the index could point at a node
        /// the list no longer holds, or the list could hold an entry no key can find.
        /// </summary>
        private static readonly object CacheGate = new();
        /// <summary>
        /// Ordered entries, one (Key, Model) tuple per node. Storing the key inside the node means
        /// code that starts from a node, such as the first or last one, can find and remove the
        /// matching CacheIndex entry without searching the dictionary. LinkedList inserts and
        /// removes at a known node or at either end in constant time, so entries can be reordered
        /// cheaply. Their meaning comes only from their position in the list.
        /// </summary>
        private static readonly LinkedList<(string Key, KnobPullModel Model)> CacheOrder = new();
        /// <summary>
        /// Maps each key to its node in CacheOrder, so a lookup reaches the node directly instead
        /// of walking the list. Ordinal comparison makes keys exact and case-sensitive: "Abc" and
        /// "abc" are separate entries, and culture plays no part. Each entry should point at a node
        /// whose Key equals the dictionary key. Dictionary.Add throws ArgumentException on a
        /// duplicate key, while the indexer setter overwrites silently and can leave the old node
        /// orphaned in the list.
        /// </summary>
        private static readonly Dictionary<string, LinkedListNode<(string Key, KnobPullModel Model)>> CacheIndex =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Twelve hole, hardware and fit codes, exposed as a read-only list over one array created
        /// once, so every read returns the same instance. Each of the twelve also appears as a key
        /// in Phrases. Checking whether a code is in this list scans it in order, which costs at
        /// most twelve ordinal string compares. Several of these codes have suffixed variants in
        /// Phrases: C-KNP-NUT-FIT has four, and C-KNP-NUT-SHAPE has four.
        /// </summary>
        public static IReadOnlyList<string> FitCodes { get; } = new[]
        {
            "C-KNP-CHAN-TIGHT", "C-KNP-NUT-FIT", "C-KNP-NUT-PATH", "C-KNP-ROT-FREE",
            "C-KNP-THREAD-SPEC", "C-KNP-BOARD-HOLE-TIGHT", "C-KNP-HOLE-MISMATCH",
            "C-KNP-NUT-SHAPE", "C-KNP-THREAD-RANGE", "C-KNP-WASHER-SHAPE",
            "C-KNP-WASHER-FIT", "C-KNP-SIDES-DIFF",
        };
        /// <summary>
        /// Eight clamping-chain codes. Each one has both a full message under its own key and a
        /// short label under "why.chain." plus the code. For example, "C-KNP-TIP-BOTTOM" maps to
        /// the long tip-bottoming text, while "why.chain.C-KNP-TIP-BOTTOM" gives "端部顶底". If a code
        /// is added here without its "why.chain." entry, a lookup of that composed key finds
        /// nothing; the Dictionary indexer then throws KeyNotFoundException.
        /// </summary>
        public static IReadOnlyList<string> ChainCodes { get; } = new[]
        {
            "C-KNP-NOT-REACH", "C-KNP-THREAD-SHORT", "C-KNP-SHANK-BLOCK",
            "C-KNP-TIP-BOTTOM", "C-KNP-NUT-SEAT", "C-KNP-HEAD-PULL",
            "C-KNP-BOARD-FLUSH", "C-KNP-NUT-THREAD",
        };
        /// <summary>
        /// Three installation-path codes. In Phrases, C-KNP-PATH-HIT has two templates that both
        /// take three slots; the base one only adds a parenthetical about earlier unchecked
        /// envelopes. C-KNP-TOOL-AXIAL and C-KNP-TOOL-SIDE each have four variants. The ".3" and
        /// ".4" variants take one extra leading slot for a position label, so the base and ".2"
        /// templates take one argument fewer.
        /// </summary>
        public static IReadOnlyList<string> PathCodes { get; } = new[]
        {
            "C-KNP-PATH-HIT", "C-KNP-TOOL-AXIAL", "C-KNP-TOOL-SIDE",
        };
        /// <summary>
        /// Single grip code. Its Phrases template takes five slots: finger thickness, width and
        /// reach, then two slots naming what it passes into. FixPhrases holds nine remedies for it,
        /// "Fix.C-KNP-FINGER-HIT" through ".9". The ".3" remedy has no slot, so it needs no
        /// argument.
        /// </summary>
        public static IReadOnlyList<string> GripCodes { get; } = new[] { "C-KNP-FINGER-HIT" };
        /// <summary>
        /// Seven private codes held in an ordinal HashSet. Membership is an exact-case match found
        /// in constant average time rather than a list scan. "C-KNP-BLIND-DEEP" is also in
        /// ShapeStopCodes, so a code can belong to both sets, and a negative check against one set
        /// says nothing about the other. Every member except "C-KNP-DISCONNECTED" has at least one
        /// "Fix." entry in FixPhrases.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> StructDrawCodes =
            new(StringComparer.Ordinal)
            {
                "C-KNP-POCKET-WALL", "C-KNP-CHAN-WALL", "C-KNP-ENTRY-GRIP",
                "C-KNP-END-THIN", "C-KNP-BLIND-SHORT", "C-KNP-BLIND-DEEP",
                "C-KNP-DISCONNECTED",
            };
        /// <summary>
        /// Eleven private shape codes, also in an ordinal HashSet. Their Phrases texts describe
        /// geometry the template cannot represent, and several state that the value is not silently
        /// clamped, so callers get a message rather than an adjusted number. All eleven have at
        /// least one matching "Fix." remedy. For example, C-KNP-FILLET-OVER has four Phrases
        /// variants and four Fix variants, one for each dimension that can be changed.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> ShapeStopCodes =
            new(StringComparer.Ordinal)
            {
                "C-KNP-PETAL-FLAT", "C-KNP-EDGE-ROUND", "C-KNP-PETAL-ROUND", "C-KNP-FILLET-OVER",
                "C-KNP-POCKET-HEAD", "C-KNP-BLIND-DEEP", "C-KNP-FOOT-ROUND", "C-KNP-BRIDGE-EDGE",
                "C-KNP-FOOT-OVERLAP", "C-KNP-GRIP-NONE", "C-KNP-FILLET-TALL",
            };
        /// <summary>
        /// Message templates keyed by dotted UI keys ("field.range", "status.line") or by code
        /// strings, with ".2" and higher holding alternative wordings. The {n} slots follow .NET
        /// composite formatting, so field.range filled with 0, 5 and "mm" gives "范围 0–5 mm". Slot
        /// order in the text need not match argument order; C-KNP-TOOL-SIDE.3 shows {1} before {0}.
        /// Arithmetic templates such as C-KNP-NOT-REACH only display their operands, so the caller
        /// must pass the already-computed result, for example 30, 18, 1.5 and 10.5. Keys
        /// "path.nutHit" and "path.nutHit2" differ by one leading label slot.
        /// </summary>
        public static IReadOnlyDictionary<string, string> Phrases { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // ---- 字段与输入 ----
            ["field.nan"]    = "请输入数字",
            ["field.int"]    = "请输入整数（原文保留，不四舍五入）",
            ["field.range"]  = "范围 {0}–{1} {2}",
            ["field.length"] = "超过 {0} 字",
            ["pos.C"] = "安装轴",
            ["pos.L"] = "左孔",
            ["pos.R"] = "右孔",
            ["region.head"] = "握持头",
            ["region.root"] = "颈根",
            ["region.pocket"] = "螺母座",
            ["region.bridge"] = "握持桥",
            ["region.footL"] = "左脚",
            ["region.footR"] = "右脚",
            ["side.L"] = "左",
            ["side.R"] = "右",
            // ---- 来源 ----
            ["src.demo"]  = "演示参数",
            ["src.user"]  = "用户提供",
            ["src.meas"]  = "已确认测量",
            ["src.unrec"] = "来源未记录／待确认",
            ["entry.+z"] = "朝上",
            ["entry.-z"] = "朝下",
            ["entry.+x"] = "朝左",
            ["entry.-x"] = "朝右",
            ["evdir.pose"] = "推荐打印姿态",
            ["evdir.board"] = "贴板面贴床",
            ["evdir.other"] = "其他方向",
            ["evmat.other"] = "其他材料",
            ["tool.washer"] = "垫圈",
            ["tool.head"] = "螺钉头",
            ["tool.bit"] = "工具细杆",
            ["tool.chuck"] = "工具夹头",
            ["fpart.neck"] = "安装颈",
            ["fpart.fillet"] = "颈根过渡圆角",
            ["fpart.board"] = "家具板（板面）",
            ["fpart.footInL"] = "左脚内侧",
            ["fpart.footInR"] = "右脚内侧",
            ["fpart.roundL"] = "左侧内部圆角",
            ["fpart.roundR"] = "右侧内部圆角",
            ["fpart.foot"] = "安装脚",
            // ---- 夹紧尺寸链 ----
            ["part.axial"] = "轴向位置（端部、净空、牙段）",
            ["part.head"] = "头部或垫圈对板背面承托",
            ["seat.headBoard"] = "螺钉头 → 板背面",
            ["seat.headWasher"] = "螺钉头 → 垫圈",
            ["seat.washerBoard"] = "垫圈 → 板背面",
            ["why.hwOff"] = "五金未采用",
            ["why.bdOff"] = "板材未采用",
            ["why.washerW"] = "垫圈已采用但厚度未知（未知不是 0）",
            ["why.headBlocked"] = "螺钉在设计轴穿不过原孔：沿原孔安装的头部承托不适用",
            ["why.washerShape"] = "垫圈内外径组合无效（见“垫圈外径不大于内径”）：不求面积、不取绝对值",
            ["unk.axial"] = "轴向位置（{0}）",
            ["unk.thread"] = "有效牙段接合未核对：有效外螺纹段未知（端部与净空照常计算）",
            ["unk.washerInner"] = "头部→垫圈承托与垫圈套入未核对：垫圈内径未知",
            ["unk.washerOuterHead"] = "头部→垫圈承托面积未核对：垫圈外径未知（头部大于垫圈内径已确认）",
            ["unk.washerOuter"] = "垫圈→板背面承托未核对：垫圈外径未知",
            ["unk.washerInner2"] = "垫圈→板背面承托面积未核对：垫圈内径未知",
            ["unkh.thread"] = "有效牙段接合未核对",
            ["unkh.washerInner"] = "头部→垫圈承托与垫圈套入未核对",
            ["unkh.washerOuterHead"] = "头部→垫圈承托面积未核对",
            ["unkh.washerOuter"] = "垫圈→板背面承托未核对",
            ["unkh.washerInner2"] = "垫圈→板背面承托面积未核对",
            ["why.sideUnknown"] = "侧向障碍未输入",
            ["why.washerOuter"] = "垫圈外径未知",
            ["why.depthUnknown"] = "障碍深度未知：横向会重叠，深度区间未定——尚未排除干涉",
            ["why.wClear"] = "即使垫圈厚按 0 计，该段也在障碍深度之外",
            ["why.wUnknown"] = "垫圈厚未知：该段深度未定",
            ["why.outside"] = "该段在障碍深度之外",
            ["why.fit.offset"] = "设计轴偏离原孔",
            ["why.fit.snug"] = "入口偏紧",
            ["why.fit.rot"] = "防转偏弱",
            ["why.fit.board"] = "原孔未核对",
            ["why.fit.spec"] = "规格未填",
            ["why.fit.paired"] = "螺纹配对未确认",
            ["why.fit.nominal"] = "螺母按名义正六边形",
            ["why.chain.C-KNP-NOT-REACH"] = "碰不到螺母",
            ["why.chain.C-KNP-THREAD-SHORT"] = "有效牙段不足",
            ["why.chain.C-KNP-SHANK-BLOCK"] = "肩部提前顶住",
            ["why.chain.C-KNP-TIP-BOTTOM"] = "端部顶底",
            ["why.chain.C-KNP-NUT-SEAT"] = "螺母未落座",
            ["why.chain.C-KNP-HEAD-PULL"] = "头部/垫圈未承托",
            ["why.chain.C-KNP-BOARD-FLUSH"] = "板面不贴合",
            ["why.chain.C-KNP-NUT-THREAD"] = "螺母无有效内螺纹",
            ["why.chain.axial"] = "轴向未核对：{0}",
            ["why.chain.tipNear"] = "端部净空偏小",
            ["why.chain.bear"] = "螺母承托偏小或倒角未知",
            ["why.chain.headThin"] = "头部承托环窄",
            ["why.chain.boardLow"] = "贴板面偏小",
            ["why.path.hw"] = "五金未采用（只看本体）",
            ["why.path.maybe"] = "有未核对的包络",
            ["why.path.close"] = "途中净距偏小",
            ["why.grip.off"] = "手指参考未采用（几何净空已算）",
            ["why.grip.close"] = "手指净距偏小",
            // ---- 安装过程 ----
            ["phase.knob.0"] = "① 侧装螺母：沿入口方向推入到槽中心",
            ["phase.knob.1"] = "② 扶持本体贴板并对孔",
            ["phase.knob.2"] = "③ 板背面穿入螺钉，手旋到轻定位",
            ["phase.knob.3"] = "④ 工具从换位深度沿轴接近并示意拧紧到位",
            ["phase.knob.4"] = "⑤ 工具沿轴退回换位深度后移开",
            ["phase.knob.5"] = "⑥ 手指参考伸入头部背后",
            ["phase.knob.6"] = "⑦ 手指参考退出",
            ["phase.pull.0"] = "① 左脚侧装螺母：从外端推入",
            ["phase.pull.1"] = "② 右脚侧装螺母：从外端推入",
            ["phase.pull.2"] = "③ 扶持本体贴板并对两孔",
            ["phase.pull.3"] = "④ 左螺钉穿入并轻定位",
            ["phase.pull.4"] = "⑤ 右螺钉穿入并接合",
            ["phase.pull.5"] = "⑥ 工具在左孔：接近 → 拧到一半 → 退到换位深度",
            ["phase.pull.6"] = "⑦ 工具换位：左 → 右，在换位深度横移",
            ["phase.pull.7"] = "⑧ 工具在右孔：接近 → 拧到一半 → 退到换位深度",
            ["phase.pull.8"] = "⑨ 工具换位：右 → 左，在换位深度横移",
            ["phase.pull.9"] = "⑩ 工具回左孔：接近 → 拧紧到位 → 退到换位深度",
            ["phase.pull.10"] = "⑪ 工具换位：左 → 右，在换位深度横移",
            ["phase.pull.11"] = "⑫ 工具在右孔：接近 → 拧紧到位 → 沿轴退出",
            ["phase.pull.12"] = "⑬ 手指参考从桥下伸入",
            ["phase.pull.13"] = "⑭ 手指参考退出",
            ["read.lift"] = "本体离板 {0}",
            ["read.nut"] = "螺母离槽中心 {0}",
            ["read.nutSide"] = "{0}螺母离槽中心 {1}",
            ["read.screw"] = "螺钉端部 Y {0}",
            ["read.screwSide"] = "{0}螺钉端部 Y {1}",
            ["read.toolMove"] = "工具换位中：离左孔轴线 {0}，换位深度 {1}",
            ["read.tool"] = "工具离螺钉头 {0}",
            ["read.toolSide"] = "工具在{0}离螺钉头 {1}",
            ["read.toolOn"] = "工具贴螺钉头",
            ["read.toolOnSide"] = "工具在{0}贴螺钉头",
            ["read.toolBack"] = "工具末端离板背 {0}",
            ["read.toolBackAvail"] = "工具末端离板背 {0} / 可用 {1}",
            ["read.unknown"] = "螺钉与工具位置未核对（{0}）",
            ["where.move"] = "换位横移",
            ["where.in"] = "工具接近",
            ["where.out"] = "工具退出",
            ["where.drive"] = "工具拧紧",
            ["where.inP"] = "工具在{0}接近",
            ["where.outP"] = "工具在{0}退出",
            ["where.driveP"] = "工具在{0}拧紧",
            // ---- 安装路径 生成句 ----
            ["path.nutHit"] = "螺母（对边 {0}、对角 {1}）在离槽中心 {2} 处穿入本体 {3}",
            ["path.nutHit2"] = "{0}螺母（对边 {1}、对角 {2}）在离槽中心 {3} 处穿入本体 {4}",
            ["path.nutTall"] = "螺母厚 {0} 大于槽高 {1}：进入侧入口时被上下槽壁挡住",
            ["path.nutTall2"] = "{0}螺母厚 {1} 大于槽高 {2}：进入侧入口时被上下槽壁挡住",
            ["path.bhole"] = "螺钉杆 Ø{0} 沿设计轴穿不过原孔（偏离 {1}、原孔 Ø{2}）：碰到家具板实体",
            ["path.bhole2"] = "{0}螺钉杆 Ø{1} 沿设计轴穿不过原孔（偏离 {2}、原孔 Ø{3}）：碰到家具板实体",
            ["path.chan"] = "螺钉杆 Ø{0} 进不了通道 Ø{1}",
            ["path.chan2"] = "{0}螺钉杆 Ø{1} 进不了通道 Ø{2}",
            ["path.tip"] = "螺钉端部 Y {0} 顶到盲腔末面 b＝{1}",
            ["path.tip2"] = "{0}螺钉端部 Y {1} 顶到盲腔末面 b＝{2}",
            ["path.shank"] = "螺钉非螺纹段（到 Y {0}）进入螺母有效内螺纹起点 v1＝{1}：肩部提前顶住",
            ["path.shank2"] = "{0}螺钉非螺纹段（到 Y {1}）进入螺母有效内螺纹起点 v1＝{2}：肩部提前顶住",
            ["path.seat"] = "拧紧时螺母被拉向通道：承托面积为 0，不能落座",
            ["path.seat2"] = "{0}拧紧时螺母被拉向通道：承托面积为 0，不能落座",
            ["path.axial"] = "{0}：夹头末端到板背后 {1}，超过可用轴向空间 {2}",
            ["path.sideOver"] = "{0}，{1}（外径 {2}）横向越过侧向障碍面",
            ["path.sideHit"] = "{0}：{1}（外径 {2}）碰到侧向障碍（{3}）",
            ["path.sideHit2"] = "{0}：{1}（外径 {2}）碰到{3}侧向障碍（{4}）",
            ["path.finger"] = "手指参考穿入{0} {1}",
            // ---- 最小净距 ----
            ["close.nut"] = "螺母与侧入口两侧（总量）",
            ["close.nut2"] = "{0}螺母与侧入口两侧（总量）",
            ["close.axial"] = "{0}：工具夹头与后方障碍",
            ["close.side"] = "{0}：{1}与侧向障碍",
            ["with.axial"] = "板背后可用轴向空间未输入（所需 {0}）",
            ["with.depth"] = "障碍深度未知（未选择贯通假设）",
            ["pair.nutEntry"] = "螺母 ↔ 侧入口",
            ["pair.nutHeight"] = "螺母 ↔ 槽高",
            ["pair.screwBoard"] = "螺钉 ↔ 家具板",
            ["pair.screwChan"] = "螺钉 ↔ 通道",
            ["pair.tipBlind"] = "螺钉端部 ↔ 盲腔末面",
            ["pair.shankNut"] = "螺钉肩部 ↔ 螺母",
            ["pair.nutSeat"] = "螺母 ↔ 承托台阶",
            ["pair.chuckBack"] = "工具夹头 ↔ 后方障碍",
            ["pair.side"] = "{0} ↔ 侧向障碍",
            ["pair.finger"] = "手指参考 ↔ {0}",
            ["depth.known"] = "障碍深度 {0}",
            ["depth.thru"] = "障碍按贯通处理：用户假设，到可用空间末端 {0}",
            ["depth.thruInf"] = "障碍按贯通处理：用户假设，可用空间未输入，无限延伸",
            ["depth.unknown"] = "障碍深度未知，未核对",
            ["pu.nut"] = "螺母装入未核对（五金未采用）",
            ["pu.chain"] = "螺钉与工具路径未核对（{0}）",
            ["pu.sb"] = "板背后可用轴向空间未输入",
            ["pu.side"] = "侧向障碍未输入（{0}）",
            ["pu.depth"] = "侧向障碍深度未知（未选择贯通假设）",
            ["pu.finger"] = "手指参考未采用",
            // ---- 状态行与验证 ----
            ["status.ok"] = "成立",
            ["status.bad"] = "不成立",
            ["status.partial"] = "部分",
            ["status.unknown"] = "未核对",
            ["status.unverified"] = "未验证",
            ["status.line"] = "打印结构 {0} · 孔位与五金适配 {1} · 承托与夹紧尺寸链 {2} · 装入与工具路径 {3} · 握持 {4} · 实物紧固 未验证（用途记录：{5}）",
            // ---- 验证记录与条件 ----
            ["ev.state.unverified"] = "未验证（无记录）",
            ["ev.state.record"] = "已链接用途记录（适用于当前条件）",
            ["ev.state.stale"] = "记录已失效／不适用于当前条件",
            ["ev.state.incomplete"] = "历史记录条件不完整／当前适用性待确认",
            ["ev.labelWhy"] = "{0}（{1}）",
            ["ev.group"] = "{0}条件变化：{1}",
            ["ev.change"] = "{0} {1} → {2}",
            ["ev.missing"] = "记录快照缺少：{0}（不按当前值倒填）",
            ["ev.badFormat"] = "记录快照格式不认识",
            ["ev.unreadable"] = "记录没有可读的条件快照",
            ["ev.hashMismatch"] = "记录快照校验不符",
            ["ev.na"] = "未采用",
            ["ev.unk"] = "未输入",
            ["ev.noGeo"] = "无有效几何",
            ["ev.raw"] = "「{0}」（非法原文）",
            ["ev.text"] = "「{0}」",
            ["ev.yes"] = "是",
            ["ev.no"] = "否",
            ["ev.notSaved"] = "（记录未保存）",
            ["C-KNP-INCOMPLETE"] = "家具旋钮与拉手参数集合不完整或类型不符：不猜测、不按默认值重建。",
            ["C-KNP-TPL-UNKNOWN"] = "不是家具旋钮与拉手参数：含 {0} 个未声明的参数（如「{1}」）；不猜测、不按默认值重建。",
            ["N-KNP-DORMANT-FIELD"] = "休眠字段「{0}」{1}：不参与当前求值，重新启用时需要修正",
            ["C-KNP-NUT-SHAPE"] = "螺母对角 {0} 大于对边 {1} 对应的正六边形对角 {2}：不是六角螺母，不能表示（请核对测量）",
            ["C-KNP-NUT-SHAPE.2"] = "螺母对角 {0} 不大于对边 {1}：不是六角外形",
            ["C-KNP-NUT-SHAPE.3"] = "螺母承压面外径 {0} 不大于杆径 {1}：没有承压环",
            ["C-KNP-NUT-SHAPE.4"] = "螺母对边 {0} 不大于杆径 {1}：不能表示",
            ["C-KNP-THREAD-RANGE"] = "有效外螺纹区间 [{0}, {1}] 为空：起点须小于终点",
            ["C-KNP-THREAD-RANGE.2"] = "有效外螺纹终点 {0} 超过螺钉头下长度 {1}",
            ["C-KNP-WASHER-SHAPE"] = "垫圈外径 {0} 不大于内径 {1}",
            ["C-KNP-POCKET-NEED-HW"] = "螺母槽按“五金＋总余量”推导，但五金测量未采用：不用替代默认五金继续推导；请改为“直接槽尺寸”（保留当前槽对边与槽高）或重新采用五金",
            ["C-KNP-SLOT-SHAPE"] = "侧入口宽 {0}（槽对边 {1}＋宽度差 {2}）不是有效入口",
            ["C-KNP-PETAL-FLAT"] = "花瓣最大外径 {0} 不大于谷部直径 {1}：没有花瓣（等径时请改用圆钮）",
            ["C-KNP-EDGE-ROUND"] = "头部外缘圆润 {0} 大于头厚一半 {1}：前后两条外缘圆角重叠，不能表示（不静默夹小）",
            ["C-KNP-PETAL-ROUND"] = "外缘圆润 {0} 大于花瓣尖曲率半径 {1}：圆润偏移后花瓣尖自交，当前曲线不能实现（不静默夹小）",
            ["N-KNP-THIN-EDGE"] = "花瓣尖曲率半径只有 {0}（< {1}）：花瓣尖接近薄刃（握持手感与打印边缘未验证）",
            ["N-KNP-THIN-EDGE.2"] = "侧入口出口两侧实体夹角只有 {0}°（< {1}°）：出口边缘接近薄刃",
            ["N-KNP-THIN-EDGE.3"] = "{0}：侧入口出口两侧实体夹角只有 {1}°（< {2}°）：出口边缘接近薄刃",
            ["C-KNP-FILLET-OVER"] = "安装颈直径 {0} 不小于握持头直径 {1}：颈根圆角与外缘圆润冲突，不能表示",
            ["C-KNP-FILLET-OVER.2"] = "安装颈直径 {0} 不小于握持头谷部直径 {1}：颈根圆角与外缘圆润冲突，不能表示",
            ["C-KNP-FILLET-OVER.3"] = "颈根过渡外缘（颈半径 {0}＋圆角 {1}＝{2}）超出头后平面的平整部分（{3}）：颈根圆角与外缘圆润冲突，不能表示",
            ["C-KNP-FILLET-OVER.4"] = "颈根过渡外缘（颈半径 {0}＋圆角 {1}＝{2}）超出头后平面在谷部的平整部分（{3}）：颈根圆角与外缘圆润冲突，不能表示",
            ["C-KNP-POCKET-HEAD"] = "螺母槽顶 Y {0} 进入颈根过渡或握持头（颈根圆角从 Y {1} 起）：本模板候选只在安装颈内开槽",
            ["C-KNP-POCKET-HEAD.2"] = "螺母槽顶 Y {0} 超过桥下离板距离 {1}：本模板候选只在安装脚内开槽",
            ["C-KNP-BLIND-DEEP"] = "盲腔末面 b {0} 已到或超过握持头正面 Y {1}：通道会穿透握持头",
            ["C-KNP-BLIND-DEEP.2"] = "盲腔末面 b {0} 超过桥下离板距离 {1}：通道会进入握持桥（本模板候选只在脚内）",
            ["C-KNP-BLIND-DEEP.3"] = "盲腔末面以外只剩 {0}（< {1}，本模板候选）",
            ["C-KNP-MATCH-NEED-BOARD"] = "孔距依据是“匹配原孔距”，但板材测量未采用：原孔中心距不能作为权威值。请改为“自由设计孔距”（保留当前 P0 {0}）或重新采用板材测量",
            ["C-KNP-FOOT-ROUND"] = "安装脚正视圆角 {0} 大于脚宽、高较小者的一半 {1}",
            ["C-KNP-BRIDGE-EDGE"] = "握持桥宽 {0} 大于安装脚高减两侧圆角（{1} − 2×{2}＝{3}）：桥端与内部圆角会伸到脚的圆角外，不能表示",
            ["C-KNP-FOOT-OVERLAP"] = "孔距 {0} 不大于脚宽 {1}：两个安装脚重叠或相切，没有握持开口",
            ["C-KNP-GRIP-NONE"] = "两侧内部圆角相遇：开口 {0} − 2×圆角 {1}＝{2}，没有可握直段",
            ["C-KNP-FILLET-TALL"] = "内部过渡圆角 {0} 不小于桥下离板距离 {1}：圆角会碰到板面",
            ["C-KNP-SIDES-DIFF"] = "两侧五金不同：本模板只支持两侧同规格紧固件（两个位置仍逐位核对）。请确认两侧相同，或等后续版本支持分别填写",
            ["C-KNP-END-THIN"] = "承托台阶厚 s {0} < {1}：螺母直接压在家具板上，本体没有被夹住（本模板候选）",
            ["C-KNP-END-THIN.2"] = "承托台阶厚 s {0} < {1}：螺母朝板一侧的承托台阶太薄（本模板候选）",
            ["C-KNP-BLIND-SHORT"] = "盲腔末面 b {0} 低于螺母槽顶 Y {1}：端部空间在槽内，螺钉端部不能越过螺母",
            ["C-KNP-POCKET-WALL"] = "螺母槽穿出外轮廓（越出 {0}）；与是否填写五金无关",
            ["C-KNP-POCKET-WALL.2"] = "螺母槽到外轮廓的剩余实体只有 {0}（< {1}，本模板候选）；与是否填写五金无关",
            ["C-KNP-POCKET-WALL.3"] = "{0}：螺母槽穿出外轮廓（越出 {1}）；与是否填写五金无关",
            ["C-KNP-POCKET-WALL.4"] = "{0}：螺母槽到外轮廓的剩余实体只有 {1}（< {2}，本模板候选）；与是否填写五金无关",
            ["C-KNP-CHAN-WALL"] = "螺钉通道孔边到外缘只有 {0}（< {1}）：通道已破边",
            ["C-KNP-CHAN-WALL.2"] = "螺钉通道孔边到外缘只有 {0}（< {1}，本模板候选）",
            ["C-KNP-CHAN-WALL.3"] = "{0}：螺钉通道孔边到外缘只有 {1}（< {2}）：通道已破边",
            ["C-KNP-CHAN-WALL.4"] = "{0}：螺钉通道孔边到外缘只有 {1}（< {2}，本模板候选）",
            ["C-KNP-ENTRY-GRIP"] = "侧入口占 Y {0}–{1}，进入主要握持区（握持头及头后平面以下 {2}，即 Y ≥ {3}）：入口须留在安装颈靠板一段",
            ["C-KNP-CHAN-TIGHT"] = "螺钉通道直径 {0} 不大于杆外径 {1}：本体内无螺纹通孔，螺钉穿不过（直径差 {2}）",
            ["C-KNP-NUT-FIT"] = "最终座位放不下螺母：槽对边 {0} < 螺母对边 {1}",
            ["C-KNP-NUT-FIT.2"] = "最终座位放不下螺母：槽高 {0} < 螺母厚 {1}",
            ["C-KNP-NUT-FIT.3"] = "{0}：最终座位放不下螺母：槽对边 {1} < 螺母对边 {2}",
            ["C-KNP-NUT-FIT.4"] = "{0}：最终座位放不下螺母：槽高 {1} < 螺母厚 {2}",
            ["C-KNP-NUT-PATH"] = "最终座位放得下，但侧入口宽 {0} 小于螺母对边 {1}（差 {2}）：螺母从外部装不进，不能称可装入",
            ["C-KNP-NUT-PATH.2"] = "{0}：最终座位放得下，但侧入口宽 {1} 小于螺母对边 {2}（差 {3}）：螺母从外部装不进，不能称可装入",
            ["N-KNP-NUT-SNUG"] = "侧入口只比螺母对边宽 {0}（总量，< {1}）：装入偏紧，可能擦碰（不是已碰撞）",
            ["N-KNP-NUT-SNUG.2"] = "{0}：侧入口只比螺母对边宽 {1}（总量，< {2}）：装入偏紧，可能擦碰（不是已碰撞）",
            ["C-KNP-ROT-FREE"] = "螺母居中时可以自由转动（剩余槽壁挡不住六角棱角）：入口加宽到 {0} 后，不能沿用“六角槽所以防转”的结论",
            ["C-KNP-ROT-FREE.2"] = "螺母居中时可以自由转动（剩余槽壁挡不住六角棱角）：不能沿用“六角槽所以防转”的结论",
            ["C-KNP-ROT-FREE.3"] = "{0}：螺母居中时可以自由转动（剩余槽壁挡不住六角棱角）：入口加宽到 {1} 后，不能沿用“六角槽所以防转”的结论",
            ["C-KNP-ROT-FREE.4"] = "{0}：螺母居中时可以自由转动（剩余槽壁挡不住六角棱角）：不能沿用“六角槽所以防转”的结论",
            ["N-KNP-ROT-LOOSE"] = "螺母在槽内可转 ±{0}°（> {1}°）：防转偏弱",
            ["N-KNP-ROT-LOOSE.2"] = "{0}：螺母在槽内可转 ±{1}°（> {2}°）：防转偏弱",
            ["C-KNP-NUT-SEAT"] = "螺母承压面与承托台阶的实际交集为 0（通道 Ø{0} 已掏空螺母对角 {1} 以内的全部承托）：螺母会被拉入通道，不能称落座——无体积碰撞不等于有承托",
            ["C-KNP-NUT-SEAT.2"] = "{0}：螺母承压面与承托台阶的实际交集为 0（通道 Ø{1} 已掏空螺母对角 {2} 以内的全部承托）：螺母会被拉入通道，不能称落座——无体积碰撞不等于有承托",
            ["N-KNP-BEAR-RANGE"] = "螺母承托只在棱角附近：名义估算 0–{0} mm²（承压面倒角未知；填写“螺母承压面外径”可得确定值）",
            ["N-KNP-BEAR-RANGE.2"] = "{0}：螺母承托只在棱角附近：名义估算 0–{1} mm²（承压面倒角未知；填写“螺母承压面外径”可得确定值）",
            ["N-KNP-BEAR-LOW"] = "螺母实际承托约 {0} mm²，只占名义承压面 {1} 的 {2}%：面积很小（不据面积推断允许拉力）",
            ["N-KNP-BEAR-LOW.2"] = "{0}：螺母实际承托约 {1} mm²，只占名义承压面 {2} 的 {3}%：面积很小（不据面积推断允许拉力）",
            ["C-KNP-THREAD-SPEC"] = "螺钉规格「{0}」与螺母规格「{1}」不一致：不能以区间重叠放行配对",
            ["N-KNP-SPEC-UNKNOWN"] = "螺钉或螺母的制式/规格未填写：配对状态未核对（几何外形照常观察）",
            ["C-KNP-BOARD-HOLE-TIGHT"] = "原孔孔径 {0} 不大于螺钉杆外径 {1}：螺钉穿不过家具板（板材是测量输入，来源：{2}；修正不改它）",
            ["C-KNP-BOARD-HOLE-TIGHT.2"] = "{0}：原孔孔径 {1} 不大于螺钉杆外径 {2}：螺钉穿不过家具板（板材是测量输入，来源：{3}；修正不改它）",
            ["C-KNP-HOLE-MISMATCH"] = "{0}：沿原孔安装不匹配：设计安装轴偏离原孔中心 {1}；螺钉 Ø{2} 在设计轴穿不过原孔 Ø{3}（孔边余量 {4}）——需要新孔（不模拟钻孔，原孔保留）。裸件可保留当前孔距：用“不采用板材测量”明确退出沿原孔安装，或把孔距改回原孔距",
            ["N-KNP-HOLE-OFFSET"] = "{0}：设计安装轴偏离原孔中心 {1}：螺钉仍能穿过原孔（孔边余量 {2}）；贴板与头部承托按原孔实际位置计算",
            ["N-KNP-HOLE-OFFSET.2"] = "{0}：设计安装轴偏离原孔中心 {1}：五金未采用，螺钉能否沿原孔穿过未核对（原孔保留，不当作新孔）",
            ["N-KNP-HW-OFF"] = "未采用五金测量：螺母装入、防转、承托、螺纹配对与尺寸链都标“未核对”；裸件孔槽与剩余实体照常检查（测量值保留，重新采用即恢复检查）",
            ["N-KNP-BOARD-OFF"] = "未采用板材测量：板厚、原孔与原孔距相关的尺寸链、头部承托与贴板标“未核对”（测量值保留）",
            ["C-KNP-NUT-THREAD"] = "螺母厚 {0} 两端各排除 {1} 后没有有效内螺纹",
            ["C-KNP-NOT-REACH"] = "螺钉端部 Y＝L − T − w＝{0} − {1} − {2}＝{3}，碰不到螺母（螺母承托面 Y＝s＝{4}）：需要更长的螺钉或把承托面移近板面；五金与板厚是测量输入（五金来源：{5}；板材来源：{6}），修正不改它们",
            ["C-KNP-THREAD-SHORT"] = "有效牙段不足：螺钉有效外螺纹在安装坐标 [{0}, {1}]，螺母有效内螺纹 [{2}, {3}]，重叠 E＝{4} < {5}（本模板候选：覆盖螺母全部有效牙段；E＞0 也不等于足够紧固）",
            ["C-KNP-SHANK-BLOCK"] = "非螺纹肩部提前顶住：有效外螺纹从 Y {0} 才开始，已进入螺母有效内螺纹起点 v1＝{1} 之内——拧到这里就旋不动，不是夹紧",
            ["N-KNP-THREAD-UNKNOWN"] = "有效外螺纹段未知：接合状态未核对（端部位置与盲腔净空照常计算）",
            ["C-KNP-TIP-BOTTOM"] = "端部先顶到盲腔：Ytip＝L−T−w＝{0}−{1}−{2}＝{3} 越过盲腔末面 b＝{4} 共 {5}（净空 {6}）——会把本体顶离板面，不能假装板已夹紧",
            ["C-KNP-TIP-BOTTOM.2"] = "端部到盲腔末面净空为 0（Ytip＝b＝{0}）：顶底边界，不能显示已获得夹紧预紧力",
            ["N-KNP-TIP-NEAR"] = "端部到盲腔末面只有 {0}（< {1}）：正净空不代表达到扭矩",
            ["C-KNP-HEAD-PULL"] = "螺钉头外径 {0} 不大于原孔孔径 {1}：头部会穿过原孔，板背面没有承托",
            ["C-KNP-HEAD-PULL.2"] = "螺钉头与板背面实际材料交集为 0（原孔偏离 {0}）：没有面承托",
            ["C-KNP-HEAD-PULL.3"] = "螺钉头外径 {0} 不大于垫圈内径 {1}：头部会穿过垫圈",
            ["C-KNP-HEAD-PULL.4"] = "垫圈与板背面实际材料交集为 0：垫圈外径 {0} 已落在原孔 Ø{1}（偏离 {2}）与垫圈内孔 Ø{3} 之内——没有面承托（无体积碰撞不等于有承托）",
            ["C-KNP-HEAD-PULL.5"] = "垫圈与板背面实际材料交集为 0：垫圈外径 {0} 已落在原孔 Ø{1} 与垫圈内孔 Ø{2} 之内——没有面承托（无体积碰撞不等于有承托）",
            ["C-KNP-WASHER-FIT"] = "垫圈内径 {0} 不大于杆外径 {1}：套不上螺钉",
            ["N-KNP-HEAD-SEAT-THIN"] = "垫圈最窄承托环只有 {0}（每侧，按原孔实际位置）：承托环很窄（未考虑原孔倒角与板边）",
            ["N-KNP-HEAD-SEAT-THIN.2"] = "螺钉头最窄承托环只有 {0}（每侧，按原孔实际位置）：承托环很窄（未考虑原孔倒角与板边）",
            ["N-KNP-CHAIN-UNKNOWN"] = "尺寸链分项未核对：{0}。已知部分照常计算，确定的冲突照常报告，不编造缺失值",
            ["C-KNP-BOARD-FLUSH"] = "板面不贴合：贴板端面全部落在原孔 Ø{0}／通道 Ø{1} 以内，没有平贴面",
            ["C-KNP-BOARD-FLUSH.2"] = "{0}：板面不贴合：贴板端面全部落在原孔 Ø{1}／通道 Ø{2} 以内，没有平贴面",
            ["N-KNP-BOARD-LOW"] = "贴板面只剩 {0} mm²（端面的 {1}%）",
            ["N-KNP-BOARD-LOW.2"] = "{0}：贴板面只剩 {1} mm²（端面的 {2}%）",
            ["C-KNP-FINGER-HIT"] = "手指参考（厚 {0}、宽 {1}、伸入 {2}）到达握持位置时穿入{3} {4}：已知几何重叠，不因手指柔软自动豁免",
            ["N-KNP-GRIP-CLOSE"] = "手指参考与{0}的最小正净距 {1}（< {2}）：实际偏差下可能擦碰——不是已碰撞",
            ["N-KNP-FINGER-OFF"] = "手指参考未采用：几何净空已计算，适合哪类手指未核对（示例包络不是人体标准）",
            ["C-KNP-TOOL-AXIAL"] = "板背后可用轴向空间 {0} 小于工具到位所需下界 {1}（垫圈厚未知按 0 计也已超出；头高 {2}＋细杆 {3}＋夹头 {4}）：拧紧到位时受阻",
            ["C-KNP-TOOL-AXIAL.2"] = "板背后可用轴向空间 {0} 小于工具到位所需 {1}（垫圈 {2}＋头高 {3}＋细杆 {4}＋夹头 {5}）：拧紧到位时受阻",
            ["C-KNP-TOOL-AXIAL.3"] = "{0}：板背后可用轴向空间 {1} 小于工具到位所需下界 {2}（垫圈厚未知按 0 计也已超出；头高 {3}＋细杆 {4}＋夹头 {5}）：拧紧到位时受阻",
            ["C-KNP-TOOL-AXIAL.4"] = "{0}：板背后可用轴向空间 {1} 小于工具到位所需 {2}（垫圈 {3}＋头高 {4}＋细杆 {5}＋夹头 {6}）：拧紧到位时受阻",
            ["C-KNP-TOOL-SIDE"] = "{0}（外径 {1}）碰到侧向障碍：障碍距轴线 {2} < 半径 {3}，深度区间重叠（障碍深度 {4}）",
            ["C-KNP-TOOL-SIDE.2"] = "{0}（外径 {1}）碰到侧向障碍：障碍距轴线 {2} < 半径 {3}，深度区间重叠（按“障碍贯通”用户假设）",
            ["C-KNP-TOOL-SIDE.3"] = "{1}（外径 {2}）在{0}处碰到侧向障碍：障碍距轴线 {3} < 半径 {4}，深度区间重叠（障碍深度 {5}）",
            ["C-KNP-TOOL-SIDE.4"] = "{1}（外径 {2}）在{0}处碰到侧向障碍：障碍距轴线 {3} < 半径 {4}，深度区间重叠（按“障碍贯通”用户假设）",
            ["C-KNP-PATH-HIT"] = "安装过程在 {0}%（{1}）{2}（此前已有未核对的包络，不因此免查）",
            ["C-KNP-PATH-HIT.2"] = "安装过程在 {0}%（{1}）{2}",
            ["N-KNP-PATH-MAYBE"] = "安装过程在 {0}%（{1}）{2}：{3}，尚未排除干涉（未核对，不是确定碰撞）",
            ["N-KNP-PATH-CLOSE"] = "安装过程在 {0}%（{1}）{2}最小正净距 {3}（< {4}）：可能擦碰，不是已碰撞",
            ["C-KNP-CALC-NAN"] = "计算结果出现非有限值：已停止生成并保留原输入",
            ["C-KNP-DISCONNECTED"] = "本体未连成一体：{0}与主体分离（螺母槽层整层没有材料）",
            ["part.stepKnob"] = "安装颈承托台阶",
            ["part.stepL"] = "左脚承托台阶",
            ["part.stepR"] = "右脚承托台阶",
            ["N-KNP-DEF90"] = "完整打印外形 {0} ≤ 90（默认推荐）；螺钉、螺母、垫圈、家具板、手指与工具不计入",
            ["N-KNP-DEF90.2"] = "完整打印外形 {0} 超出默认推荐 90：仍可生成、应用、保存与普通导出；能否打印按设备与输出姿态另判；螺钉、螺母、垫圈、家具板、手指与工具不计入",
            // ---- 未验证与验证关联 ----
            ["N-KNP-EV-STALE"] = "用途验证记录已失效／不适用于当前条件——{0}。原记录、观察内容、链接时条件与链接信息保留；只有明确“重新链接”才对应当前条件（记录失效不阻止完成、保存与普通导出）",
            ["N-KNP-EV-INCOMPLETE"] = "历史用途记录条件不完整／当前适用性待确认——{0}。记录内容与历史身份保留，不显示为当前有效；核对后可明确重新链接",
            ["N-KNP-REAL-UNVERIFIED"] = "实际紧固、防转、防松、握持手感、重复拉动与材料使用条件都未验证：几何与尺寸链成立不是紧固通过；不填拉力、扭矩或寿命",
            // ---- 换算一行 ----
            ["S-KNP-POCKET-SIZE"] = "已换算：槽对边 {0}、槽高 {1}（实体不变）",
            ["S-KNP-POCKET-MARGIN"] = "已换算：对边总余量 {0}、轴向总余量 {1}（实体不变）",
            ["S-KNP-POCKET-REJECT"] = "五金未采用，槽尺寸无法由五金推导：请先采用五金或直接编辑槽尺寸",
            ["S-KNP-POCKET-REJECT.2"] = "五金未采用：没有螺母尺寸可以反算余量，已保留直接槽尺寸",
            ["S-KNP-POCKET-REJECT.3"] = "当前五金或余量不是有效数字：不能等价切换",
            ["S-KNP-POCKET-REJECT.4"] = "槽对边 {0} 或槽高 {1} 小于螺母（对边 {2}、厚 {3}）：余量为负，不能等价表示为“五金＋总余量”，已保留直接槽尺寸",
            ["S-KNP-POCKET-REJECT.5"] = "换算出的余量 {0} 与 {1} 超出 0–5：不能等价表示为“五金＋总余量”，已保留直接槽尺寸",
            ["S-KNP-HOLE-FREE"] = "已换算：设计孔距 P＝{0}（几何不变；之后改板材原孔距不再驱动设计）",
            ["S-KNP-HOLE-MATCH"] = "已改为匹配原孔距 P0＝{0}（与当前孔距相同，几何不变）",
            ["S-KNP-HOLE-MATCH.2"] = "改为匹配原孔距会改变几何：孔距 {0} → {1}，总长随之改变",
            ["S-KNP-HOLE-REJECT"] = "板材测量未采用：没有可匹配的原孔距。请先采用板材测量并填写原孔中心距",
            ["S-KNP-HOLE-REJECT.2"] = "原孔中心距不是有效数字：不能切换",
            ["S-KNP-HW-ON"] = "重新采用五金测量：螺母装入、防转、承托、配对与尺寸链立即恢复检查（测量值原样保留）",
            ["S-KNP-HW-OFF"] = "不采用五金测量：适配、承托与尺寸链变为未核对；槽尺寸本来就是直接设计值，实体不变",
            ["S-KNP-HW-OFF.2"] = "螺母槽目前由五金推导（槽对边＝对边＋余量）。不采用五金后改为“直接槽尺寸”，保留当前槽对边 {0}、槽高 {1}（实体不变），不用替代默认五金继续推导",
            ["S-KNP-HW-OFF.3"] = "五金测量原值与来源保留；适配、承托与尺寸链变为未核对",
            ["S-KNP-HW-REJECT"] = "螺母槽由五金推导，但当前五金或余量无效：不能把它转成直接槽尺寸。请先修正，或保持采用",
            ["S-KNP-BD-ON"] = "重新采用板材测量：尺寸链、头部承托与贴板立即恢复检查",
            ["S-KNP-BD-OFF"] = "不采用板材测量：尺寸链、头部承托与贴板变为未核对（几何不变）",
            ["S-KNP-BD-OFF.2"] = "孔距目前由原孔中心距驱动。不采用板材测量后改为“自由设计孔距”，保留当前孔距 P＝{0}（几何不变）",
            ["S-KNP-BD-OFF.3"] = "板厚、原孔孔径与原孔距原值保留；尺寸链、头部承托与贴板变为未核对",
        };
        /// <summary>
        /// Remedy templates keyed "Fix." plus a code, with an optional suffix. The suffix count is
        /// independent of Phrases: C-KNP-POCKET-WALL has five remedies but four messages, so a
        /// message suffix cannot be reused to pick a remedy. Most remedies take a target value in
        /// {0}. "Fix.C-KNP-POCKET-WALL.4" instead takes an increment added to both foot width and
        /// height, and "Fix.C-KNP-NUT-FIT" takes two slots. Several entries have no slot at all,
        /// such as "Fix.C-KNP-NUT-PATH" and "Fix.C-KNP-SIDES-DIFF". Composite formatting ignores
        /// extra arguments, so these can be formatted like the others.
        /// </summary>
        public static IReadOnlyDictionary<string, string> FixPhrases { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Fix.C-KNP-PETAL-FLAT"] = "花瓣最大外径改为 {0}",
            ["Fix.C-KNP-PETAL-FLAT.2"] = "谷部直径改为 {0}",
            ["Fix.C-KNP-EDGE-ROUND"] = "头部外缘圆润改为 {0}（头厚一半）",
            ["Fix.C-KNP-EDGE-ROUND.2"] = "握持头厚改为 {0}",
            ["Fix.C-KNP-PETAL-ROUND"] = "外缘圆润改为 {0}（不超过花瓣尖曲率半径）",
            ["Fix.C-KNP-PETAL-ROUND.2"] = "花瓣数改为 {0}（花瓣尖更圆）",
            ["Fix.C-KNP-PETAL-ROUND.3"] = "谷部直径改为 {0}（花瓣更浅）",
            ["Fix.C-KNP-FILLET-OVER"] = "颈根过渡圆角改为 {0}",
            ["Fix.C-KNP-FILLET-OVER.2"] = "安装颈直径改为 {0}",
            ["Fix.C-KNP-FILLET-OVER.3"] = "握持头直径改为 {0}",
            ["Fix.C-KNP-FILLET-OVER.4"] = "谷部直径改为 {0}",
            ["Fix.C-KNP-POCKET-HEAD"] = "承托面位置 s 改为 {0}（槽退回安装颈靠板一段）",
            ["Fix.C-KNP-POCKET-HEAD.2"] = "板面至头后基准面改为 {0}",
            ["Fix.C-KNP-POCKET-HEAD.3"] = "桥下离板距离改为 {0}",
            ["Fix.C-KNP-ENTRY-GRIP"] = "承托面位置 s 改为 {0}（侧入口退回安装颈靠板一段）",
            ["Fix.C-KNP-ENTRY-GRIP.2"] = "板面至头后基准面改为 {0}",
            ["Fix.C-KNP-BLIND-DEEP"] = "盲腔末面 b 改为 {0}",
            ["Fix.C-KNP-BLIND-SHORT"] = "盲腔末面 b 改为 {0}（越过螺母槽顶）",
            ["Fix.C-KNP-END-THIN"] = "承托面位置 s 改为 {0}",
            ["Fix.C-KNP-FOOT-ROUND"] = "安装脚正视圆角改为 {0}",
            ["Fix.C-KNP-BRIDGE-EDGE"] = "握持桥宽改为 {0}",
            ["Fix.C-KNP-BRIDGE-EDGE.2"] = "安装脚正视圆角改为 {0}",
            ["Fix.C-KNP-BRIDGE-EDGE.3"] = "安装脚高改为 {0}",
            ["Fix.C-KNP-FOOT-OVERLAP"] = "设计孔距改为 {0}",
            ["Fix.C-KNP-FOOT-OVERLAP.2"] = "安装脚宽改为 {0}（孔距不变，只改总长）",
            ["Fix.C-KNP-GRIP-NONE"] = "设计孔距改为 {0}",
            ["Fix.C-KNP-GRIP-NONE.2"] = "安装脚宽改为 {0}（孔距不变，只改总长）",
            ["Fix.C-KNP-GRIP-NONE.3"] = "内部过渡圆角改为 {0}",
            ["Fix.C-KNP-FILLET-TALL"] = "内部过渡圆角改为 {0}",
            ["Fix.C-KNP-FILLET-TALL.2"] = "桥下离板距离改为 {0}",
            ["Fix.C-KNP-POCKET-WALL"] = "安装颈直径改为 {0}",
            ["Fix.C-KNP-POCKET-WALL.2"] = "安装脚高改为 {0}",
            ["Fix.C-KNP-POCKET-WALL.3"] = "安装脚宽改为 {0}（孔距不变，只改总长）",
            ["Fix.C-KNP-POCKET-WALL.4"] = "安装脚宽、高都加 {0}",
            ["Fix.C-KNP-POCKET-WALL.5"] = "槽对边总余量改为 {0}",
            ["Fix.C-KNP-CHAN-WALL"] = "螺钉通道直径改为 {0}",
            ["Fix.C-KNP-CHAN-WALL.2"] = "安装颈直径改为 {0}",
            ["Fix.C-KNP-CHAN-WALL.3"] = "安装脚宽改为 {0}",
            ["Fix.C-KNP-NUT-SEAT"] = "螺钉通道直径改为 {0}（恢复真实承托台阶）",
            ["Fix.C-KNP-NUT-FIT"] = "螺母槽对边改为 {0}、槽高 {1}",
            ["Fix.C-KNP-NUT-FIT.2"] = "改为“五金＋总余量”（0.3 / 0.4）",
            ["Fix.C-KNP-NUT-PATH"] = "侧入口宽度差改为 0（入口与槽同宽）",
            ["Fix.C-KNP-NUT-PATH.2"] = "侧入口宽度差改为 {0}",
            ["Fix.C-KNP-ROT-FREE"] = "螺钉通道直径改为 {0}（通道不再吞没螺母棱角）",
            ["Fix.C-KNP-ROT-FREE.2"] = "螺母槽对边改为 {0}",
            ["Fix.C-KNP-POCKET-NEED-HW"] = "改为“直接槽尺寸”：槽对边 {0}、槽高 {1}（当前已存的权威值）",
            ["Fix.C-KNP-POCKET-NEED-HW.2"] = "重新采用五金测量",
            ["Fix.C-KNP-MATCH-NEED-BOARD"] = "改为“自由设计孔距”，P＝{0}（保留当前孔距）",
            ["Fix.C-KNP-MATCH-NEED-BOARD.2"] = "重新采用板材测量",
            ["Fix.C-KNP-NOT-REACH"] = "承托面位置 s 改为 {0}（让有效外螺纹覆盖螺母有效牙段；五金与板厚不变）",
            ["Fix.C-KNP-NOT-REACH.2"] = "承托面位置 s 与盲腔末面 b 分别改为 {0} 与 {1}（让有效外螺纹覆盖螺母有效牙段；五金与板厚不变）",
            ["Fix.C-KNP-TIP-BOTTOM"] = "盲腔末面 b 改为 {0}（端部净空 1；正净空不代表达到扭矩）",
            ["Fix.C-KNP-FINGER-HIT"] = "板面至头后基准面改为 {0}",
            ["Fix.C-KNP-FINGER-HIT.2"] = "桥下离板距离改为 {0}",
            ["Fix.C-KNP-FINGER-HIT.3"] = "颈根过渡圆角改为 0（不再侵占头后）",
            ["Fix.C-KNP-FINGER-HIT.4"] = "安装颈直径改为 {0}",
            ["Fix.C-KNP-FINGER-HIT.5"] = "握持头直径改为 {0}",
            ["Fix.C-KNP-FINGER-HIT.6"] = "谷部直径改为 {0}",
            ["Fix.C-KNP-FINGER-HIT.7"] = "安装脚宽改为 {0}（孔距不变，开口加宽）",
            ["Fix.C-KNP-FINGER-HIT.8"] = "内部过渡圆角改为 {0}",
            ["Fix.C-KNP-FINGER-HIT.9"] = "设计孔距改为 {0}",
            ["Fix.C-KNP-SIDES-DIFF"] = "确认两侧五金相同",
            ["Fix.C-KNP-HOLE-MISMATCH"] = "设计孔距改回原孔距 {0}（与原孔对齐；不改原孔距）",
            ["Fix.C-KNP-HOLE-MISMATCH.2"] = "不采用板材测量：保留孔距 {0} 只设计裸件（板厚、原孔与原孔距原值与来源保留，沿原孔安装改为未核对）",
        };
    }
}
