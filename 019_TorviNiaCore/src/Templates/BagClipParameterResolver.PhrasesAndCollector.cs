/*
 * Holds the fixed lookup tables of the bag-clip parameter resolver and a small collector that
 * records findings on a model. Check codes sit in four read-only groups (fit, bag, cover, path).
 * EvidenceKeys lists the style key plus keys prefixed "e." and "len.", and MeasuredKeys marks the
 * "bag.", "edge." and "env." keys. Phrases and FixPhrases map codes or dotted keys to Chinese text
 * templates with positional {0}, {1}… slots; suffixes such as .2 name alternative wordings of one
 * code. Collector wraps one BagClipModel and writes errors, warnings and infos into its Issues,
 * Contexts and Notes lists; its Has, HasWarn and Any queries read those same lists back, so they
 * only see findings already recorded.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// 袋口夹模板参数解析器：检查码分组、证据键、测量键与提示短语表。
/// </summary>
public static partial class BagClipParameterResolver
{
    /// <summary>
    /// Holds no data of its own; an object of this kind serves as a lock token. Dictionary and
    /// LinkedList are not thread-safe, and both cache fields below are static and so shared by
    /// every caller, so concurrent access to them needs one common lock such as this.
    /// </summary>
    private static readonly object CacheGate = new();
    /// <summary>
    /// Keeps cache entries in sequence. Each node carries its key beside the model, so when a node
    /// is taken from either end of the list, the matching CacheIndex entry can be found and removed
    /// without searching the dictionary by value.
    /// </summary>
    private static readonly LinkedList<(string Key, BagClipModel Model)> CacheOrder = new();
    /// <summary>
    /// Maps a key to its node in CacheOrder, so a lookup finds the node in constant time and the
    /// node can then be unlinked or moved within the list in constant time too. The two structures
    /// must stay in step: each key here should point at a node whose Key is the same string.
    /// Ordinal comparison makes keys that differ only in case separate entries.
    /// </summary>
    private static readonly Dictionary<string, LinkedListNode<(string Key, BagClipModel Model)>> CacheIndex = new(StringComparer.Ordinal);

    /// <summary>配合检查码。</summary>
    public static IReadOnlyList<string> FitCodes { get; } =
    [
        "C-BGC-ROD-BIG", "C-BGC-SHOULDER-SMALL", "C-BGC-SLIT-WIDE",
        "C-BGC-GUIDE-TIGHT", "C-BGC-CLAMP-RIGID", "C-BGC-DETENT-OUT",
        "C-BGC-CROSS-OVERLAP",
    ];

    /// <summary>
    /// Codes about how the bag sits in the clip: wrapping span against the sleeve bore, slit width
    /// against two layers, usable free height, jaw opening and the two fold combinations. Each has
    /// a base text in Phrases. The C-BGC-WRAP-BLOCK text reuses slot {1} twice, so with span 10 and
    /// stack 0.3 it reads 10＋0.3＋0.3＝10.6, where the total is passed separately as {2}.
    /// </summary>
    public static IReadOnlyList<string> BagCodes { get; } =
    [
        "C-BGC-WRAP-BLOCK", "C-BGC-SLIT-TIGHT", "C-BGC-HFREE-SHORT",
        "C-BGC-OPEN-SHORT", "C-BGC-SIDE-FOLD-BIG", "C-BGC-OVER-FOLD-BIG",
    ];

    /// <summary>
    /// The only coverage code. Phrases has it in four wordings: .2 says bag width instead of folded
    /// width, .3 drops the total-length sentence, and .4 does both. FixPhrases has four matching
    /// Fix. entries that suggest either a new effective clamp length or a new total length, each
    /// with or without a per-side margin.
    /// </summary>
    public static IReadOnlyList<string> CoverCodes { get; } = ["C-BGC-COVER-SHORT"];

    /// <summary>
    /// Codes raised along the open/close motion and for operating space. The C-BGC-PATH-HIT texts
    /// take a percent, a phase label and a description as {0}, {1} and {2}. The base form adds a
    /// note that an earlier unconfirmed envelope overlap does not exempt the check, and .2 leaves
    /// that note out.
    /// </summary>
    public static IReadOnlyList<string> PathCodes { get; } =
        ["C-BGC-PATH-HIT", "C-BGC-SPACE-SHORT"];

    /// <summary>
    /// 解析会读取的外部证据键。
    /// </summary>
    public static IReadOnlyList<string> EvidenceKeys { get; } =
    [
        "style", "e.W", "e.g0", "e.ta", "e.toe", "e.Dl", "e.tl", "e.rr",
        "e.gl", "e.gf", "e.go",
        "len.eff", "len.total",
    ];

    /// <summary>
    /// 测量型键（袋口、边缘与环境的实测输入）。
    /// </summary>
    private static readonly HashSet<string> MeasuredKeys = new(StringComparer.Ordinal)
    {
        "bag.w", "bag.sf", "bag.hf", "bag.h", "bag.T", "bag.t", "bag.n",
        "bag.fold", "bag.by", "bag.tu",
        "edge.sw", "edge.sT", "edge.zy", "edge.zw", "edge.zT",
        "env.s",
    };

    /// <summary>具名短语表（提示文案的格式模板）。</summary>
    public static IReadOnlyDictionary<string, string> Phrases { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["field.nan"] = "请输入数字",
        ["field.int"] = "请输入整数（层数是实际膜层数，不是折叠次数）",
        ["field.range"] = "范围 {0}–{1} {2}",
        ["field.length"] = "超过 {0} 字",
        ["part.handle"] = "握持端",
        ["part.shoulder"] = "止肩",
        ["part.shaft"] = "杆身",
        ["part.tip"] = "杆端引导",
        ["part.flare"] = "入口导向",
        ["part.tube"] = "开缝主管",
        ["part.grip"] = "末端握持环",
        ["part.plate"] = "夹持带与导向舌",
        ["part.curb"] = "袋口止边",
        ["part.stop"] = "端部止挡（握持块）",
        ["part.bump"] = "止退凸点",
        ["part.back"] = "背板",
        ["part.lip"] = "下唇（导向舌下面）",
        ["part.pad"] = "上导向垫",
        ["part.groove"] = "止退凹槽顶",
        ["part.arm"] = "上臂",
        ["part.rib"] = "夹持筋",
        ["part.ribLead"] = "夹持筋导入",
        ["part.body"] = "弹性夹体（卸载形状）",
        ["feat.band"] = "袋带",
        ["feat.fold"] = "侧折处（{0} 层）",
        ["feat.foldUnknown"] = "侧折处（局部叠层未测）",
        ["feat.seal"] = "端部封边",
        ["feat.sealUnknown"] = "端部封边（厚度未测）",
        ["feat.zip"] = "拉链/压条",
        ["feat.zipUnknown"] = "拉链/压条（厚度未测）",
        ["end.near"] = "近回环端",
        ["end.far"] = "远端",
        ["end.mid"] = "中段",
        ["phase.S01.0"] = "① 准备：袋口绕杆一周",
        ["phase.S01.1"] = "② 推套管：外套沿 −X 推入",
        ["phase.S01.2"] = "③ 落座：入口端抵住止肩",
        ["phase.S01.3"] = "④ 反向：沿 +X 拔出外套",
        ["phase.S01.4"] = "⑤ 取下袋口",
        ["phase.S02.0"] = "① 放袋：袋口边缘靠住止边",
        ["phase.S02.1"] = "② 推入：滑块沿 −X 推到止挡",
        ["phase.S02.2"] = "③ 闭合",
        ["phase.S02.3"] = "④ 拉出：沿 +X 拉出滑块",
        ["phase.S02.4"] = "⑤ 取袋",
        ["phase.S03.0"] = "① 张开：捏住握持片向外拉开",
        ["phase.S03.1"] = "② 套入：夹口从袋口边缘套上袋带",
        ["phase.S03.2"] = "③ 松开：回环回弹夹住袋带",
        ["phase.S03.3"] = "④ 再次张开",
        ["phase.S03.4"] = "⑤ 取下：沿 −Y 退出",
        ["phase.S03.5"] = "⑥ 松开：回到自由状态",
        ["dir.rod"] = "沿 +X（外套拔出方向，握住握持端）",
        ["dir.slide"] = "沿 +X（滑块退出方向）",
        ["dir.elastic"] = "沿 ±Z（张开方向，含外翻握持片）",
        ["why.rod"] = "包裹一周＋穿过缝壁需要",
        ["why.slide"] = "平放到滑块上臂以外需要",
        ["why.elastic"] = "套入夹宽需要",
        ["region.wrap"] = "包裹",
        ["region.clamp"] = "夹持",
        ["basis.eff"] = "按有效夹持长度",
        ["basis.total"] = "按夹体总长",
        ["stack.meas"] = "实测叠层总厚",
        ["stack.layers"] = "单层厚 × 层数",
        ["fold.flat"] = "平放",
        ["fold.over"] = "横向折一次",
        ["fold.sides"] = "两侧内折",
        ["path.rodHit"] = "刚性{0}（实际图元）在 x＝{1} 处进入外套「{2}」内孔（直径方向干涉 {3}）",
        ["path.wrapHit"] = "{0}（叠层 {1}）处包裹跨度 {2} 大于外套「{3}」内径 {4}：在 x＝{5} 处挡住（刚性外套，不压扁袋膜）",
        ["path.wrapHit.2"] = "包裹跨度 {0} 大于外套「{1}」内径 {2}：在 x＝{3} 处挡住（刚性外套，不压扁袋膜）",
        ["path.slitHit"] = "{0}处缝内叠层 {1} 大于缝宽 {2}：在 x＝{3} 处出不了缝",
        ["path.slitHit.2"] = "缝内两层袋带 {0} 大于缝宽 {1}：在 x＝{2} 处出不了缝",
        ["path.zipHit"] = "拉链/压条处包裹跨度 {0} 大于外套内径 {1}：在 x＝{2} 处挡住",
        ["path.bumpHit"] = "滑块「{0}」与底座「{1}」刚性相交 {2}：需要变形才能越过（刚性检查不通过；弹性止退未验证，不作为推荐）",
        ["path.slideHit"] = "滑块「{0}」与底座「{1}」刚性相交 {2}",
        ["path.openHit"] = "{0} 叠层 {1} 进不了张开的夹口（{2} x＝{3} 处开口只有 {4}）",
        ["path.sleeveOver"] = "外套经过{0}",
        ["path.ribOver"] = "夹持筋经过{0}",
        ["path.armOver"] = "上臂经过{0}",
        ["path.jawOver"] = "夹口经过{0}",
        ["path.nearRod"] = "插杆{0}与外套",
        ["path.nearBag"] = "袋口与外套内壁",
        ["path.nearSlide"] = "滑块「{0}」与底座「{1}」",
        ["path.nearJaw"] = "夹口与{0}",
        ["issue.first"] = "开合过程在 {0}%（{1}）首次出现（同一处只报一次）",
        ["ev.geometry"] = "几何参数",
        ["C-BGC-INCOMPLETE"] = "袋口夹参数集合不完整或类型不符：不猜测、不按默认值重建。",
        ["C-BGC-TPL-UNKNOWN"] = "不是袋口夹参数：含 {0} 个未声明的参数（如「{1}」）；不猜测、不按默认值重建。",
        ["N-BGC-DORMANT-FIELD"] = "「{0}」{1}（休眠字段，不阻止当前生成）",
        ["C-BGC-SIDE-FOLD-BIG"] = "两侧内折 2×{0} ≥ 平放宽 {1}：折后宽度 {2}，这种折法组合不能表示",
        ["C-BGC-OVER-FOLD-BIG"] = "横折高度 {0} ≥ 袋口空高 {1}：折下部分会压到内容物，这种折法组合不能表示",
        ["N-BGC-LAYER-HINT"] = "层数按你输入的 {0} 层计算；横向折一次后，平放袋口的两片膜通常变成 4 层。折叠次数不是层数，请按夹持处实际层数输入",
        ["N-BGC-LAYER-HINT.2"] = "层数按你输入的 {0} 层计算；平放袋口通常是前后两片膜 2 层。折叠次数不是层数，请按夹持处实际层数输入",
        ["N-BGC-FOLD-MEAS-UNKNOWN"] = "两侧内折＋实测叠层：实测值只代表中段；两端侧折处的局部叠层未测，经过处按“未确认”报告（不按 2 倍推断）",
        ["N-BGC-BAG-OFF"] = "未采用袋口测量：只设计夹体；覆盖、通过、袋口路径与夹持状态标“未核对”。参考袋显隐与此无关，测量值保留（重新采用时重新校验）",
        ["C-BGC-LEN-DERIVED"] = "总长 {0} 扣除握持端、止挡、导入与回环 {1} 后有效夹持长度 {2} ≤ 0",
        ["C-BGC-LEN-DERIVED.2"] = "有效夹持长度无效",
        ["C-BGC-LOOP-SMALL"] = "回环内径 {0} 容纳不下臂间隙与根部圆角：回环外径、壁厚与自由间隙的组合不能表示",
        ["C-BGC-LOOP-SMALL.2"] = "回环外径 {0} 小于两臂外侧 {1}：两臂与回环不能连续表示",
        ["C-BGC-CALC-NAN"] = "计算结果出现非有限值：已停止生成并保留原输入",
        ["C-BGC-SLEEVE-THIN"] = "外套壁厚 {0} < {1}（本模板最小壁厚候选）",
        ["C-BGC-EDGE-R"] = "缝口圆角 {0} 大于外套壁厚一半 {1}：两条倒圆在缝壁上重叠，不能表示",
        ["C-BGC-EDGE-R.2"] = "握持端圆角 {0} 大于宽高较小者的一半 {1}",
        ["C-BGC-EDGE-R.3"] = "上臂外缘圆角 {0} 大于上臂厚一半 {1}",
        ["C-BGC-EDGE-R.4"] = "夹持带外缘圆角 {0} 大于底座厚一半 {1}",
        ["C-BGC-TIP-SHARP"] = "杆端倒角 {0} 过大：杆端直径只剩 {1}（须 ≥ 1）",
        ["C-BGC-FLANGE-SMALL"] = "末端握持环外径 {0} 小于外套外径 {1}：握持环不能表示",
        ["C-BGC-FLARE-THIN"] = "入口导向扩口每侧 {0} 后剩余壁厚 {1} < {2}（本模板候选）",
        ["C-BGC-FLANGE-LONG"] = "握持环长 {0} 占满外套（外套 {1}，入口导向 {2}）",
        ["N-BGC-ROD-THIN"] = "插杆直径 {0} < {1}：细长易弯（本模板候选提示，不是强度结论）",
        ["C-BGC-ROD-BIG"] = "刚性插杆 {0} 进入内径 {1} 的外套：直径方向干涉 {2}（刚性配合，不靠撬开外套）",
        ["C-BGC-SHOULDER-SMALL"] = "止肩直径 {0} 不比外套内径 {1} 每侧大 {2}：外套可能越过止肩，落座基准不成立",
        ["C-BGC-SLIT-WIDE"] = "缝宽 {0} 不比插杆 {1} 小 {2} 以上：插杆可能从缝口脱出",
        ["C-BGC-WRAP-BLOCK"] = "包裹跨度 {0}＋{1}＋{1}＝{2} > 外套内径 {3}：刚性外套推不过去（差 {4}；不撬开外套，也不靠压扁袋膜）",
        ["N-BGC-WRAP-SNUG"] = "包裹跨度 {0}、外套内径 {1}：直径方向只剩 {2}（< {3}）：可能擦碰（不是已发生）",
        ["N-BGC-FIT-LOOSE"] = "包裹后直径方向间隙 {0}（> {1}）：外套可能沿杆滑动；止肩不证明防滑（待试用）",
        ["C-BGC-SLIT-TIGHT"] = "缝宽 {0} < 缝内两层袋带 2×{1}＝{2}：袋身出不来（刚性缝口，不压扁袋膜）",
        ["N-BGC-SLIT-SNUG"] = "缝宽 {0} 只比缝内叠层 {1} 大 {2}：可能擦碰",
        ["C-BGC-WALL-THIN"] = "{0} {1} < {2}（本模板最小壁厚候选）",
        ["C-BGC-RIB-TINY"] = "夹持间隙 {0} 已接近上臂底面 {1}：夹持筋高只有 {2}（< {3}），筋不能表示",
        ["C-BGC-RIB-OUT"] = "夹持筋 {0}–{1} 不在夹持带 0–{2} 之内",
        ["C-BGC-DETENT-OUT"] = "止退凸点位置 {0} 落在滑块端部之外（滑块长 {1}）",
        ["C-BGC-GROOVE-THIN"] = "止退凹槽处剩余材料 {0} < {1}（本模板候选）",
        ["C-BGC-GUIDE-TIGHT"] = "导向间隙 {0} < 0：滑块与导向舌刚性干涉 {1}",
        ["N-BGC-GUIDE-SNUG"] = "导向间隙两侧合计只有 {0}（< {1}）：可能擦碰",
        ["N-BGC-GUIDE-LOOSE"] = "导向间隙两侧合计 {0}（> {1}）：滑块晃动，夹持间隙随之在 {2}–{3} 之间变化",
        ["C-BGC-CLAMP-RIGID"] = "夹持间隙 {0} < 0：夹持筋压进底座（刚性干涉，不是夹袋）",
        ["N-BGC-CLAMP-GAP"] = "叠层处处小于自由间隙：夹口落下后整段留缝，最小留缝 {0} 在{1} x＝{2}——不是压紧",
        ["N-BGC-CLAMP-GAP.2"] = "叠层 {0} < 夹持间隙 {1}：留缝 {2}，不是压紧",
        ["N-BGC-CLAMP-TOUCH"] = "叠层在{0} x＝{1} 正好等于自由间隙：名义接触（不计算夹持力）",
        ["N-BGC-CLAMP-TOUCH.2"] = "叠层 {0} ＝ 夹持间隙 {1}：名义接触（不计算夹持力）",
        ["N-BGC-CLAMP-PRESS"] = "夹持状态：松开后夹口末端张开 {0}，首先在{1} x＝{2} 接触（{3}，局部变形 {4}）；其余部位留正间隙，最大 {5} 在{6} x＝{7}——当前演示开口套不进去，此夹持状态不可达。都是位移，材料与回弹未验证，不计算夹持力",
        ["N-BGC-CLAMP-PRESS.2"] = "夹持状态：松开后夹口末端张开 {0}，首先在{1} x＝{2} 接触（{3}，局部变形 {4}）；其余部位留正间隙，最大 {5} 在{6} x＝{7}。都是位移，材料与回弹未验证，不计算夹持力",
        ["N-BGC-CLAMP-PRESS.3"] = "夹持状态：松开后夹口末端张开 {0}，首先在{1} x＝{2} 接触（{3}，局部变形 {4}）；其余部位贴合——当前演示开口套不进去，此夹持状态不可达。都是位移，材料与回弹未验证，不计算夹持力",
        ["N-BGC-CLAMP-PRESS.4"] = "夹持状态：松开后夹口末端张开 {0}，首先在{1} x＝{2} 接触（{3}，局部变形 {4}）；其余部位贴合。都是位移，材料与回弹未验证，不计算夹持力",
        ["N-BGC-CLAMP-PRESS.5"] = "叠层 {0} > 夹持间隙 {1}：需要 {2} 的变形（上臂挠曲或袋膜压缩）才能闭合——待验证；不计算夹持力",
        ["N-BGC-BAG-IN-GUIDE"] = "止边高 {0} 只比叠层 {1} 高 {2}：袋口边缘可能越过止边进入导向区",
        ["C-BGC-LOOP-THIN"] = "回环壁厚 {0} < {1}（本模板最小壁厚候选；不是材料结论）",
        ["C-BGC-ARM-THIN"] = "臂厚 {0} < {1}（本模板最小壁厚候选）",
        ["C-BGC-OPEN-SHORT"] = "张开不足：限制部位是{0} x＝{1}（{2} 叠层 {3}，该处自由间隙 {4}，至少须局部再张开 {5}）；按回环中心的开口关系，夹口末端须张开 ≥ {6}，演示开口只有 {7}，差 {8}（都是位移需求，不是材料余量；不能当作可通过的配置）",
        ["N-BGC-OPEN-UNKNOWN"] = "{0}：厚度未测，张开需求与夹持接触未核对（不假设很薄；已知部位照常检查）",
        ["C-BGC-CROSS-OVERLAP"] = "闭合位置两件独立打印件实体重叠：{0}「{1}」与{2}「{3}」重叠 {4} mm，约 {5} mm³（x {6}–{7}）——不是同件熔合，也不是面接触",
        ["C-BGC-CROSS-OVERLAP.2"] = "闭合位置两件独立打印件实体重叠：{0}「{1}」与{2}「{3}」重叠 {4} mm——不是同件熔合，也不是面接触",
        ["C-BGC-COVER-SHORT"] = "袋口折后宽 {0} > 有效夹持长度 {1}：未完全覆盖（差 {2}）。总长 {3} 不是有效长度（扣除 {4}）。不缩小参考袋；可加长有效夹持长度，或由你改变折法（两侧内折）后重新测量",
        ["C-BGC-COVER-SHORT.2"] = "袋口宽 {0} > 有效夹持长度 {1}：未完全覆盖（差 {2}）。总长 {3} 不是有效长度（扣除 {4}）。不缩小参考袋；可加长有效夹持长度，或由你改变折法（两侧内折）后重新测量",
        ["C-BGC-COVER-SHORT.3"] = "袋口折后宽 {0} > 有效夹持长度 {1}：未完全覆盖（差 {2}）。不缩小参考袋；可加长有效夹持长度，或由你改变折法（两侧内折）后重新测量",
        ["C-BGC-COVER-SHORT.4"] = "袋口宽 {0} > 有效夹持长度 {1}：未完全覆盖（差 {2}）。不缩小参考袋；可加长有效夹持长度，或由你改变折法（两侧内折）后重新测量",
        ["N-BGC-COVER-TIGHT"] = "覆盖成立但每侧余量只有 {0} mm（< {1}）：摆放稍偏就会露出袋角；覆盖不是密封",
        ["C-BGC-HFREE-SHORT"] = "袋口横折后可用空高 {0} < {1} {2}：内容物会进入{3}区（差 {4}）",
        ["C-BGC-HFREE-SHORT.2"] = "袋口可用空高 {0} < {1} {2}：内容物会进入{3}区（差 {4}）",
        ["N-BGC-OVER-DEPTH"] = "夹持深度 {0} > 横折高度 {1}：夹持区一部分只有未折的层数（叠层按输入核对，较薄处可能留缝）",
        ["C-BGC-PATH-HIT"] = "开合过程在 {0}%（{1}）{2}（此前已有未确认的包络重叠，不因此免查）",
        ["C-BGC-PATH-HIT.2"] = "开合过程在 {0}%（{1}）{2}",
        ["N-BGC-PATH-MAYBE"] = "开合过程在 {0}%（{1}）{2}：按未知包络与“{3}”重叠，可能相碰（未确认）",
        ["N-BGC-PATH-CLOSE"] = "开合过程在 {0}%（{1}）{2}最小正净距 {3} mm（< {4}）：可能擦碰，不是已发生",
        ["C-BGC-SPACE-SHORT"] = "操作空间不足：{0}需要 {1} mm，可用 {2}，差 {3}",
        ["C-BGC-DISCONNECTED"] = "{0}的结构块未连成一体：{1} 与主体只接触或分离",
        ["N-BGC-DEF90"] = "闭合装配 {0}（含握持端、止挡、导入与加强）与每个打印件均 ≤ 90（默认推荐）",
        ["N-BGC-DEF90.2"] = "卸载打印形状 {0}（含回环与外翻握持片）均 ≤ 90（默认推荐）",
        ["N-BGC-DEF90.3"] = "闭合装配 {0} 或某个打印件超出默认推荐 90：仍可生成、应用、保存与普通导出；能否打印按设备与输出姿态另判",
        ["N-BGC-DEF90.4"] = "卸载打印形状 {0} 超出默认推荐 90：仍可生成、应用、保存与普通导出；能否打印按设备与输出姿态另判",
        ["N-BGC-BAG-REF"] = "参考袋口 {0} 不计入打印件尺寸、不缩小、不打印",
        ["N-BGC-NOT-SEAL"] = "“封口夹”只是叫法：覆盖不是密封，不宣称气密、防潮、保鲜、食品接触安全或耐热；不给夹持力、开合次数、克数或打印时间",
        ["N-BGC-HOLD-UNVERIFIED"] = "止肩只阻止继续插入，不证明防滑；包裹后外套靠摩擦保持：保持与防滑待实物试用",
        ["N-BGC-HOLD-UNVERIFIED.2"] = "滑块靠夹持筋与袋带的接触保持：保持与防滑待实物试用",
        ["N-BGC-NO-SELF-LOCK"] = "没有止退结构：不宣称自锁，滑块可能沿 X 滑出（待试用）；凸点 {0} 不高于每侧导向间隙 {1}，不起止退作用",
        ["N-BGC-NO-SELF-LOCK.2"] = "止退凸点要靠滑块变形才能越过：止退 / 自锁是否成立未验证，不作为推荐",
        ["N-BGC-NO-SELF-LOCK.3"] = "没有止退结构：不宣称自锁，滑块可能沿 X 滑出（待试用）",
        ["N-BGC-ELASTIC-UNVERIFIED"] = "弹性夹设计候选／材料与开合未验证：开合是结构变形，不是绕铰链转动；演示开口 {0} 只是位移需求。可保存与导出，但不列为经验证推荐，不提供通过表；已链接本几何的用户验证记录（不代表通用材料结论）",
        ["N-BGC-ELASTIC-UNVERIFIED.2"] = "弹性夹设计候选／材料与开合未验证：开合是结构变形，不是绕铰链转动；演示开口 {0} 只是位移需求。可保存与导出，但不列为经验证推荐，不提供通过表",
        ["N-BGC-EV-STALE"] = "验证记录对应的几何或参数已改变（{0}）：记录失效，需重新验证",
        ["N-BGC-REAL-UNVERIFIED"] = "实物夹袋、取放手感、开合、保持、防滑与打印误差都未验证：须用实测袋口与打印件试用；弹性回环的材料、打印方向与回弹另需验证记录",
        ["N-BGC-REAL-UNVERIFIED.2"] = "实物夹袋、取放手感、开合、保持、防滑与打印误差都未验证：须用实测袋口与打印件试用",
        ["S-BGC-LEN-REJECT"] = "当前长度推导不出有效值（有效夹持 {0}）：不能等价切换，已保留{1}",
        ["S-BGC-LEN-TOTAL"] = "已换算：夹体总长 {0}（有效夹持 {1} 不变，几何不变）",
        ["S-BGC-LEN-EFF"] = "已换算：有效夹持长度 {0}（总长 {1} 不变，几何不变）",
        ["S-BGC-UNIT-REJECT"] = "单层膜厚当前输入「{0}」不是数字：不能换算单位（单位不能混用），先修正输入",
        ["S-BGC-UNIT"] = "已换算：{0} {1} ＝ {2} {3}（数值精确换算，叠层不变）",
        ["S-BGC-FOLD"] = "折法 → {0}：袋口宽 {1} → {2}；可用空高减少横折高度；层数仍按你输入的 {3} 层（折叠次数不是层数，请按实际改）",
        ["S-BGC-FOLD.2"] = "折法 → {0}：袋口宽 {1} → {2}；可用空高减少横折高度；实测叠层请按新折法重新测量",
        ["S-BGC-FOLD.3"] = "折法 → {0}：袋口宽 {1} → {2}；层数仍按你输入的 {3} 层（折叠次数不是层数，请按实际改）",
        ["S-BGC-FOLD.4"] = "折法 → {0}：袋口宽 {1} → {2}；实测叠层请按新折法重新测量",
        ["S-BGC-FOLD.5"] = "折法 → {0}（未采用袋口测量：只记录折法，不改袋口实测）",
        ["S-BGC-STACK-RULE"] = "两种叠层依据互斥：实测叠层是权威值，不再乘层数",
        ["S-BGC-STACK-RULE.2"] = "两种叠层依据互斥：按单层厚 × 层数计算",
        ["S-BGC-STACK"] = "叠层：{0} → {1}（数值不同：覆盖、通过与夹持状态会重新检查；几何不变）",
        ["S-BGC-STACK.2"] = "叠层：{0} → {1}（数值相同）",
        ["S-BGC-STACK.3"] = "叠层：{0} → （新依据的输入无效）",
        ["S-BGC-STACK-DORMANT"] = "另一种依据的输入原样保留为休眠",
    };

    /// <summary>
    /// 修参建议短语，键为 <c>Fix.&lt;code&gt;[.&lt;n&gt;]</c>；建议值写进句内。
    /// </summary>
    public static IReadOnlyDictionary<string, string> FixPhrases { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Fix.C-BGC-COVER-SHORT"] =
            "有效夹持长度改为 {0}（总长约 {1}，每侧余 {2}）",
        ["Fix.C-BGC-COVER-SHORT.2"] =
            "有效夹持长度改为 {0}（总长约 {1}，刚好覆盖、无余量）",
        ["Fix.C-BGC-COVER-SHORT.3"] =
            "夹体总长改为 {0}（有效夹持 {1}，每侧余 {2}）",
        ["Fix.C-BGC-COVER-SHORT.4"] =
            "夹体总长改为 {0}（有效夹持 {1}，刚好覆盖、无余量）",
        ["Fix.C-BGC-HFREE-SHORT"] = "夹宽改为 {0}（夹持深度不进入内容物）",
        ["Fix.C-BGC-HFREE-SHORT.2"] = "夹持带宽改为 {0}",
        ["Fix.C-BGC-WRAP-BLOCK"] = "外套内径余量改为 {0}（内径 {1}，包裹后直径方向留 0.30）",
        ["Fix.C-BGC-WRAP-BLOCK.2"] = "外套内径余量改为 {0}（内径 {1}，直径方向留 0.30）",
        ["Fix.C-BGC-SLIT-TIGHT"] = "出袋缝宽改为 {0}（缝内 2×叠层＋0.2）",
        ["Fix.C-BGC-SET"] = "{0}改为 {1}",
        ["Fix.C-BGC-GUIDE-TIGHT"] = "导向间隙改为 0.30（两侧合计）",
        ["Fix.C-BGC-CLAMP-RIGID"] = "夹持间隙改为 {0}（等于叠层，名义接触）",
        ["Fix.C-BGC-CLAMP-RIGID.2"] = "夹持间隙改为 0（名义接触）",
        ["Fix.C-BGC-DETENT"] = "止退凸点高改为 {0}（不高于每侧导向间隙：不起止退作用）",
        ["Fix.C-BGC-DETENT.2"] = "取消止退凸点（高 0；不宣称自锁）",
        ["Fix.C-BGC-OPEN-SHORT"] = "自由间隙改为 {0}（限制部位{1}的局部差值 {2} 补到自由间隙）",
        ["Fix.C-BGC-OPEN-SHORT.2"] = "演示开口（位移需求）改为 {0}（只是开合要求，不代表材料能承受）",
        ["Fix.C-BGC-OPEN-SHORT.3"] = "自由间隙改为 {0}（夹持需要的变形减小）",
    };

    /// <summary>
    /// Adds findings to a model and answers lookups about them. Its only state is the model
    /// reference, so two collectors over the same model add to the same lists and see each other's
    /// findings.
    /// </summary>
    private sealed class Collector
    {
        /// <summary>
        /// The model is changed in place and nothing is buffered here, so each call shows on the
        /// model at once.
        /// </summary>
        private BagClipModel model;
        /// <summary>
        /// Takes the model whose Issues, Contexts and Notes lists receive findings. A null model is
        /// not checked here and fails only on the first record or query.
        /// </summary>
        public Collector(BagClipModel model)
        {
            this.model = model;
        }

        /// <summary>
        /// Records a blocking finding. Issues and Contexts are parallel lists: this method appends
        /// one entry to each, so the context at index i describes the issue at index i.
        /// </summary>
        public void Error(string code, string message, string? field, BagClipIssueContext? context = null)
        {
            // The issue is built as field, then code, then message, which differs from this
            // method's own parameter order.
            model.Issues.Add(new TemplateValidationIssue(field, code, message));
            // When no context is given, a placeholder with three nulls and NaN is added instead of
            // nothing, so calls through this method keep both lists the same length. NaN keeps the
            // numeric slot distinct from a real value of 0.
            model.Contexts.Add(context ?? new(null, null, null, double.NaN));
        }

        /// <summary>
        /// Warnings go to Notes, not Issues, so they never make Any true or Has match. fixGen is
        /// stored with the note unchanged and is null when omitted.
        /// </summary>
        public void Warn(string code, string message, string? field, string? fixGen = null)
        {
            // The note takes field, code, message, the level string "warn", then fixGen; HasWarn
            // depends on that exact level string.
            model.Notes.Add(new(field, code, message, "warn", fixGen));
        }

        /// <summary>
        /// Works like Warn but stores level "info" and never a fixGen value.
        /// </summary>
        public void Info(string code, string message, string? field)
        {
            // HasWarn ignores notes at this level, even when the code matches.
            model.Notes.Add(new(field, code, message, "info", null));
        }

        /// <summary>是否已有该码的错误。</summary>
        public bool Has(string code)
        {
            // Linear scan over Issues with ordinal string equality. Duplicate codes are allowed in
            // the list, so this answers only whether at least one exists. Notes are not searched:
            // after Warn("N-BGC-GUIDE-SNUG", …) this returns false for that code.
            return model.Issues.Any(i => i.Code == code);
        }

        public bool HasWarn(string code)
        {
            // Both conditions must hold. A note with the right code at level "info" gives false,
            // and an Error with that code is never seen here because only Notes are searched.
            return model.Notes.Any(n => n.Level == "warn" && n.Code == code);
        }

        /// <summary>
        /// Becomes true as soon as the model's Issues list holds any entry, because it reads Count
        /// directly, whether or not that entry came through Error. Warnings and infos never count
        /// toward it.
        /// </summary>
        public bool Any { get { return model.Issues.Count > 0; } }
    }
}
