/*
 * Holds the shared static tables for the sponge rack resolver. Lists sort check codes into fit,
 * mounting and drainage groups. Two sets mark fatal codes and codes tied to drawable structure. A
 * list names the derived keys. Two ordinal-keyed dictionaries hold the display text: Phrases maps
 * codes, their numbered variants, fix suggestions, notes and step labels to format templates, and
 * Fragments names parts, edges and shapes. The lock, list and index declared first together hold a
 * keyed cache of SpongeRackModel values. Every member is built once during static initialization,
 * and nothing in this file changes them afterwards.
 */
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Templates;

/// <summary>海绵收纳架两模板共用的解析器契约实现。</summary>
public static partial class SpongeRackParameterResolver
{
    /// <summary>
    /// Lock for the cache pair below. LinkedList and Dictionary are not safe for concurrent writes,
    /// so every read or change of CacheOrder or CacheIndex belongs inside a lock on this gate. Both
    /// collections should be changed under the same lock so they never disagree. Because the gate
    /// is a private object, no code outside the class can take or block it.
    /// </summary>
    private static readonly object CacheGate = new();
    /// <summary>
    /// Keeps cached entries in a sequence. Each node stores its own Key next to the model, so code
    /// holding only a node can find and remove the matching CacheIndex entry by that key without
    /// searching the dictionary's values.
    /// </summary>
    private static readonly LinkedList<(string Key, SpongeRackModel Model)> CacheOrder = new();
    /// <summary>
    /// Maps a key to its node in CacheOrder. A lookup is constant time, and LinkedList operations
    /// that take a node (Remove, AddFirst, AddLast) then move or drop it without scanning the list.
    /// The rule to keep: both collections hold the same set of keys, and each stored node belongs
    /// to CacheOrder and carries the same Key as its dictionary entry. The comparison is ordinal,
    /// so keys match exactly, case-sensitively and without culture rules.
    /// </summary>
    private static readonly Dictionary<string, LinkedListNode<(string Key, SpongeRackModel Model)>> CacheIndex = new(StringComparer.Ordinal);

    /// <summary>
    /// Five fit codes, kept in this order. Each has a base-code entry in Phrases, and most also
    /// have a "Fix." entry.
    /// </summary>
    public static IReadOnlyList<string> FitCodes { get; } =
        new[] { "C-SPR-SPONGE-BIG", "C-SPR-ENTRY-NARROW", "C-SPR-SPONGE-FALL", "C-SPR-PATH-HIT", "C-SPR-SPONGE-CORNER" };
    /// <summary>
    /// Fifteen mounting codes, each with a base entry in Phrases. C-SPR-EARS-MERGE and
    /// C-SPR-HOLE-EDGE also appear in DrawableStructure, so one code can belong to a group and to
    /// that set at once.
    /// </summary>
    public static IReadOnlyList<string> MountCodes { get; } =
        new[] { "C-SPR-EDGE-UNSUPPORTED", "C-SPR-EDGE-SHAPE", "C-SPR-HOOK-TIGHT", "C-SPR-HOOK-ENTRY", "C-SPR-EARS-MERGE", "C-SPR-EAR-OUT", "C-SPR-HOOK-SHORT", "C-SPR-EAR-THIN", "C-SPR-INSTALL-PATH", "C-SPR-HEAD-SEAT", "C-SPR-HOLE-EDGE", "C-SPR-HEADS-OVERLAP", "C-SPR-TOOL-HEAD", "C-SPR-TOOL-PATH", "C-SPR-HOLE-RAIL" };
    /// <summary>
    /// Seven drainage codes. No code in the three group lists also appears in Fatal. Some codes
    /// that do have phrases, such as C-SPR-SPOUT-THIN, C-SPR-CALC-NAN and C-SPR-DISCONNECTED, are
    /// in none of the lists or sets in this class.
    /// </summary>
    public static IReadOnlyList<string> DrainCodes { get; } =
        new[] { "C-SPR-SLOPE-ZERO", "C-SPR-RETENTION", "C-SPR-SILL-HIGH", "C-SPR-ENV-HIT", "C-SPR-ENV-COUNTER", "C-SPR-DRIP-MISS", "C-SPR-GAP-LOW" };
    /// <summary>
    /// Ten fatal codes. The collection initializer calls Add, which returns false on a repeated
    /// code instead of throwing, so a duplicate here would pass silently. Matching is ordinal and
    /// exact, so a variant key such as "C-SPR-RAIL-HIGH.2" is a different string from
    /// "C-SPR-RAIL-HIGH". A test against this set therefore needs the base code, without the
    /// suffix.
    /// </summary>
    private static readonly HashSet<string> Fatal = new(StringComparer.Ordinal) {
        "C-SPR-DIM-NEED-SPONGE", "C-SPR-R-BIG", "C-SPR-INNER-NEG", "C-SPR-DIM-DERIVED",
        "C-SPR-SLOT-SHORT", "C-SPR-RAIL-HIGH", "C-SPR-EDGE-NEED-T", "C-SPR-WALL-THIN",
        "C-SPR-FLOOR-THIN", "C-SPR-BASE-THIN" };

    /// <summary>
    /// Four codes, matched ordinally. C-SPR-EARS-MERGE and C-SPR-HOLE-EDGE are shared with
    /// MountCodes. C-SPR-SLOT-CUT and C-SPR-HOLE-WEB are in none of the three group lists.
    /// </summary>
    private static readonly HashSet<string> DrawableStructure = new(StringComparer.Ordinal) {
        "C-SPR-SLOT-CUT", "C-SPR-EARS-MERGE", "C-SPR-HOLE-EDGE", "C-SPR-HOLE-WEB" };
    /// <summary>
    /// Eight keys, used as they stand, in a fixed array order. None of them is a key in Phrases or
    /// Fragments. As a plain array it has no comparer of its own, so how a membership test matches
    /// depends on the caller.
    /// </summary>
    public static IReadOnlyList<string> DerivedKeys { get; } =
        new[] { "dr.a", "dr.dh", "W", "D", "k.G", "k.dh", "w.s", "w.e" };

    /// <summary>
    /// Keys are a base code, a base code plus ".2", ".3" and so on for alternate wordings, "Fix."
    /// plus a code for remedies, and "field.", "S-", "path.", "hang." and "screw." prefixes.
    /// Variant suffixes of a Fix key do not line up with those of its message: C-SPR-RAIL-HIGH.2
    /// names the bridge top, while Fix.C-SPR-RAIL-HIGH.2 changes front rail height. Numbers such as
    /// the 0.5 in the slot rule, 0.8 in the hook fixes and 2° in the slope fix are literal text,
    /// not placeholders. Indexer initializers overwrite duplicate keys silently.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Phrases { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal) {
            ["field.nan"] = "请输入数字", ["field.int"] = "请输入整数", ["field.range"] = "范围 {0}–{1} {2}",
            ["C-SPR-INCOMPLETE"] = "海绵收纳架参数集合不完整。",
            ["N-SPR-DORMANT-FIELD"] = "「{0}」{1}（休眠字段，不阻止当前生成）",
            ["C-SPR-DIM-NEED-SPONGE"] = "按放置净空间推导外形需要采用海绵测量：当前已选择不采用。请改为按完整外形，或重新采用海绵测量。",
            ["C-SPR-DIM-DERIVED"] = "按放置净空间推导的主体 {0}×{1} 超出本模板主体范围。",
            ["C-SPR-R-BIG"] = "主体俯视圆角 {0} 大于半宽/半深 {1}：不能形成受控圆角矩形。",
            ["C-SPR-WALL-THIN"] = "篮框与侧栏壁厚 {0} 小于 {1}（本模板候选）。",
            ["C-SPR-FLOOR-THIN"] = "承托底厚 {0} 小于 {1}（本模板候选）。",
            ["C-SPR-INNER-NEG"] = "壁厚 {0} 使篮内净空 {1}×{2} ≤ 0（不取绝对值）。",
            ["C-SPR-INNER-NEG.2"] = "导水面水平坡长 {0} ≤ 0：篮体与汇水区不能形成导水面。",
            ["C-SPR-BAR-THIN"] = "承托条宽 {0} 小于 {1}（本模板候选）。",
            ["C-SPR-SLOTS-OVER"] = "槽列 {0}×{1}＋{2}×{3} ＝ {4} 超过可用宽 {5}（篮内净宽 {6} − 两侧留边 2×{7}）。",
            ["C-SPR-SLOT-SHORT"] = "槽长 {0}（篮内净深 {1} − 2×槽端留边 {2}）不足以形成两端半圆的通槽（须 ≥ 槽宽＋0.5）。",
            ["C-SPR-RAIL-HIGH"] = "前栏顶 {0}（承托面 {1}＋前栏高 {2}）高于主体总高 {3}（后栏顶）。",
            ["C-SPR-RAIL-HIGH.2"] = "前栏顶 {0}（承托面 {1}＋前栏高 {2}）高于主体总高 {3}（上桥顶）。",
            ["C-SPR-RAIL-HIGH.3"] = "前栏顶 {0}（承托面 {1}＋前栏高 {2}）高于主体总高 {3}（背板顶）。",
            ["C-SPR-RAIL-HIGH.4"] = "后栏顶 {0} 高于背板顶 {1}：后栏须在背板以内。",
            ["C-SPR-RAIL-HIGH.5"] = "主体总高 {0} 不足以在承托面 {1} 上方形成后栏。",
            ["C-SPR-BASE-THIN"] = "导水底最小厚 {0} 小于 {1}（本模板候选）。",
            ["C-SPR-EDGE-NEED-T"] = "按边厚推导挂口净距需要被挂边厚：当前未输入，不猜值。可输入实测边厚，或改为固定净距（适配随之未核对）。",
            ["C-SPR-SLOT-CUT"] = "最外侧通槽的完整轮廓（含槽端半圆）离篮框只剩 {0} mm（须 ≥ {1}）：槽口切进框架剩余实体。",
            ["C-SPR-WIN-CUT"] = "侧窗框宽 {0} 小于 {1}：窗口四周框架太薄。",
            ["N-SPR-WIN-NONE"] = "侧栏高度或长度不足以开侧窗（开口须 ≥ {0} mm），本次不开窗。",
            ["C-SPR-OUTLET-CORNER"] = "出口 {0}…{1}（含出水嘴侧壁）超出前挡直段 ±{2}：出口只开在直段，不切圆角区。",
            ["C-SPR-OUTLET-CORNER.2"] = "出口 {0}…{1} 超出前挡直段 ±{2}：出口只开在直段，不切圆角区。",
            ["N-SPR-OUTLET-NARROW"] = "出口宽 {0} 小于 {1}：易被残渣堵塞、难清理。",
            ["C-SPR-SILL-HIGH"] = "出口门槛 {0} 不低于前挡顶 {1} − 0.5：水会先从前挡顶溢出。",
            ["C-SPR-SPOUT-THIN"] = "出水嘴端导水面高 {0}（嘴底贴台面 z＝0，导水面从门槛 {1} 起按坡角 {2}° 外降 {3} mm）：端部实体只剩 {4}，小于 {5}（本模板候选）；离前挡外面 {6} mm 处导水面已与嘴底相交，再往外是上下倒置的截面。不平移整件、不隐藏嘴底、不静默改坡度或伸出。",
            ["C-SPR-SPOUT-THIN.2"] = "出水嘴端导水面高 {0}（嘴底贴台面 z＝0，导水面从门槛 {1} 起按坡角 {2}° 外降 {3} mm）：端部实体只剩 {4}，小于 {5}（本模板候选）。不平移整件、不隐藏嘴底、不静默改坡度或伸出。",
            ["C-SPR-RETENTION"] = "出口门槛 {0} 高出出口处导水面 {1}：最低处留下 {2} mm 水深（约 {3} mL）——几何上不能完全排空。",
            ["N-SPR-RETENTION-KEPT"] = "已接受局部滞留：出口门槛高出出口处导水面 {0} mm，约 {1} mL 留在汇水区（排水结果标“部分”，不写“完全排空”）。",
            ["C-SPR-SLOPE-ZERO"] = "导水坡角为 0：平面不能称外排，水会停在导水面上。",
            ["C-SPR-GAP-LOW"] = "承托面离导水面最高处只有 {0} mm（须 ≥ {1}）：后部槽道太浅，汇水被海绵压住。",
            ["C-SPR-GAP-LOW.2"] = "前栏下缘离导水面只有 {0} mm（须 ≥ {1}）：槽道水从前栏下方流向汇水区的通路被压扁。",
            ["N-SPR-COLLECTOR-NARROW"] = "前部汇水区深 {0} 小于 {1}：取出海绵后，导水面只能经承托通槽冲洗。",
            ["C-SPR-PLATE-THIN"] = "背板厚 {0} 小于 2（本模板候选）。",
            ["C-SPR-HOLE-WEB"] = "两处通孔已相交：中心距 {0} 小于孔径 {1}，交叠 {2} mm——两孔已连成一个开口，不再是两处独立普通通孔（本模板不支持合成长槽）；孔间实体须 ≥ {3}（本模板候选支持规则，不是五金或强度标准）。这是打印件自身的孔位关系，与螺钉是否填写无关；不自动改孔距、孔径或删孔。",
            ["C-SPR-HOLE-WEB.2"] = "两处通孔相切：中心距 {0} ＝ 孔径 {1}，孔间剩余实体为 0；须 ≥ {2}（本模板候选支持规则，不是五金或强度标准）。这是打印件自身的孔位关系，与螺钉是否填写无关；不自动改孔距、孔径或删孔。",
            ["C-SPR-HOLE-WEB.3"] = "两处通孔之间只剩 {0} mm 实体（中心距 {1} − 孔径 {2}），须 ≥ {3}（本模板候选支持规则，不是五金或强度标准）。这是打印件自身的孔位关系，与螺钉是否填写无关；不自动改孔距、孔径或删孔。",
            ["C-SPR-EAR-THIN"] = "挂耳截面过薄：耳宽 {0}（须 ≥ {1}）· 回折臂厚 {2} · 上桥厚 {3}（须 ≥ {4}）。",
            ["C-SPR-EAR-OUT"] = "挂耳外缘 {0} 超出后栏直段 ±{1}（半宽 {2} − 外圆角 {3}）：挂耳根部不全在后栏上，会伸出圆角外形。",
            ["C-SPR-EARS-MERGE"] = "两挂耳中心距 {0} 小于耳宽 {1}＋{2}：两耳重合，实际只有 1 处支承。",
            ["C-SPR-EARS-MERGE.2"] = "两挂耳中心距 {0} 小于耳宽 {1}＋{2}：两耳相接，不能算两点挂装。",
            ["C-SPR-HOOK-SHORT"] = "回折深度 {0} 小于 {1}：挂耳易从顶边滑脱（几何候选）。",
            ["C-SPR-CALC-NAN"] = "几何求值出现非有限坐标：不进入碰撞、尺寸与显示。",
            ["C-SPR-BELOW-BASE"] = "有实体低于台面基准 z＝0（最低 {0}）。",
            ["C-SPR-SPONGE-CORNER"] = "海绵角部圆角 {0} 大于 L×W 面短边的一半 {1}（{2}×{3}）：当前参考形状（受控圆角矩形）不能表示这组测量。原输入保留；请核对实测，或明确选择“不采用这组海绵测量”只设计架体。不按 {1} 代替，也不据此报告适配。",
            ["C-SPR-SPONGE-BIG"] = "海绵侧立占位 {0}×{1}（俯视）放不进篮内净空 {2}×{3}：差 {4} mm（按真实轮廓，不靠压缩海绵）。",
            ["N-SPR-FIT-TIGHT"] = "放置余量偏紧：每侧左右 {0} / 前后 {1} mm（小于 {2}）；湿态尺寸与表面不平未核对。",
            ["C-SPR-ENTRY-NARROW"] = "入口最窄净深 {0}（篮内净深 {1} − 前栏内沿 {2}）小于海绵厚 {3}：不能靠压缩海绵通过。",
            ["C-SPR-SPONGE-FALL"] = "海绵在可滑动范围内（偏移 {0} mm 处）底边平直段只压到 {1} 条实体，或中心两侧没有都被承托：会失去有效支承。",
            ["N-SPR-RAIL-LOW"] = "前栏高 {0} 低于海绵侧立高 {1} 的 {2}%：倾斜时可能向前翻出（未验证）。",
            ["N-SPR-MEASURE-NOTE"] = "海绵按「干态实测」的输入包络检查；不自动乘膨胀系数，湿态压缩、护面层软硬与长期变形不由三个尺寸确定。",
            ["N-SPR-MEASURE-NOTE.2"] = "海绵按「使用后湿态实测」的输入包络检查；不自动乘膨胀系数，湿态压缩、护面层软硬与长期变形不由三个尺寸确定。",
            ["N-SPR-MEASURE-NOTE.3"] = "海绵按「未说明」的输入包络检查；不自动乘膨胀系数，湿态压缩、护面层软硬与长期变形不由三个尺寸确定。",
            ["N-SPR-SLOT-WIDE"] = "槽宽 {0} 大于 {1}：海绵底面可能嵌入通槽、被槽边压出印痕（未验证）。",
            ["C-SPR-PATH-HIT"] = "取放路径：海绵在 {0}% 处（{1}）与「{2}」穿插 {3} mm（有限采样）。",
            ["N-SPR-SPONGE-OFF"] = "未采用海绵测量：只设计架体；放置、承托与取放路径未核对（实测值保留，可随时重新采用）。",
            ["C-SPR-EDGE-UNSUPPORTED"] = "「{0}」不是本模板支持的挂边截面：只支持有明确顶面与相对两侧面、架体在约定一侧的直边（平顶、圆顶或已测包边）。不能只填一个厚度就当作同一接口；可改用两孔固定款或台面款。",
            ["N-SPR-EDGE-UNKNOWN"] = "被挂边厚未输入：挂耳按固定净距 {0} 建模；挂口适配、挂入路径与靠边定位未核对（不按 0 或预设值猜）。",
            ["C-SPR-EDGE-SHAPE"] = "顶面圆角 {0} 大于边厚的一半 {1}：不是直边圆顶截面。",
            ["C-SPR-EDGE-SHAPE.2"] = "包边最大外宽 {0} 小于边厚 {1}：请按局部最大外形输入。",
            ["N-SPR-LIP-UNKNOWN"] = "包边最大外宽或高度未输入：只按直边厚检查，入口最窄处与挂入路径未核对。",
            ["C-SPR-HOOK-TIGHT"] = "挂口净距 G {0} 小于被挂边厚 {1}：放不进（本模板不按掰开或夹紧计算）。",
            ["C-SPR-HOOK-ENTRY"] = "顶部局部包边最大外宽 {0} 大于挂口净距 G {1}：挂入时回折臂被包边挡住（入口最窄处看局部最大外形，不只比较边厚）。",
            ["N-SPR-HOOK-LOOSE"] = "挂口总余量 {0} mm（大于 {1}）：晃动空间偏大；带余量的被动挂架不抗提脱、不抗晃（未验证）。",
            ["N-SPR-LOCATE-SHORT"] = "篮体背面贴被挂边的高度只有 {0} mm：靠边定位偏短。",
            ["C-SPR-INSTALL-PATH"] = "挂入路径：「{0}」在 {1}% 处（{2}）与「{3}」穿插 {4} mm；最终挂装位置也相交，改变先后顺序无法避免。本模板只检查“抬起越过顶边 → 平移 → 竖直落下”一种方式，不另找替代方向（有限采样）。",
            ["C-SPR-INSTALL-PATH.2"] = "挂入路径：「{0}」在 {1}% 处（{2}）与「{3}」穿插 {4} mm。本模板只检查“抬起越过顶边 → 平移 → 竖直落下”一种方式，不另找替代方向（有限采样）。",
            ["N-SPR-DRIP-LEDGE"] = "下方托沿伸到通槽正下方（离被挂边 {0} mm）：部分滴水会落在托沿上，去向未核对。",
            ["C-SPR-HOLE-EDGE"] = "螺钉头外缘到背板外轮廓（同一圆角外形）只剩 {0} mm（须 ≥ {1}，本模板候选）。",
            ["C-SPR-HOLE-EDGE.2"] = "通孔外缘到背板外轮廓（同一圆角外形）只剩 {0} mm（须 ≥ {1}，本模板候选）。",
            ["C-SPR-HOLE-RAIL"] = "孔位（头部下缘 {0}）未高出后栏顶 {1} 至少 0.5 mm：螺钉头与工具会被后栏挡住。",
            ["C-SPR-HOLE-RAIL.2"] = "孔位（通孔下缘 {0}）未高出后栏顶 {1} 至少 0.5 mm：螺钉头与工具会被后栏挡住。",
            ["C-SPR-HEAD-SEAT"] = "头径 {0} 配通孔 {1}：扣除通孔后的单边承托只有 {2} mm（须 ≥ {3}，本模板候选），同心平头落座没有孔外承托。不自动加垫圈、缩孔或改五金。",
            ["C-SPR-HEADS-OVERLAP"] = "两颗螺钉头（头径 {0}）在同一落座面上中心距 {1}：互相占位 {2} mm——各自对背板合法也不能算安装通过。",
            ["N-SPR-HEAD-UNKNOWN"] = "螺钉头径未输入：不按孔径猜头部、不画假头部；只查孔边材料（按孔半径＋{0}）。头部承托、两头互查与安装后外形未核对。",
            ["C-SPR-TOOL-HEAD"] = "装第二颗时工具包络（半径 {0}）碰到已装好的第一颗头部：孔距 {1} 小于 {2}；两孔对称，改变先后顺序也无法避免。",
            ["C-SPR-TOOL-PATH"] = "第 {0} 孔的工具包络（外径 {1}，沿孔轴从前方进退）被「{2}」挡住 {3} mm：先固定空架也拧不到。",
            ["C-SPR-ENV-HIT"] = "主体前面离盆沿 {0} 小于挡坎厚 {1}：架体压在挡坎上。",
            ["C-SPR-ENV-HIT.2"] = "出水嘴是落台实体，伸出 {0} 会压到高 {1} 的挡坎（挡坎内侧离前面 {2}）：不能越过有高度的挡坎。",
            ["N-SPR-ENV-BASIN"] = "按输入位置，出水嘴端伸出盆沿 {0} mm：水落入盆内（飞溅与实际水槽位置未核对）。",
            ["C-SPR-ENV-COUNTER"] = "出水嘴端离盆沿还差 {0} mm（挡坎内侧）：水落在台面上，排水去向受阻。",
            ["C-SPR-ENV-COUNTER.2"] = "出水嘴端离盆沿还差 {0} mm：水落在台面上，排水去向受阻。",
            ["N-SPR-DEST-UNKNOWN"] = "未输入盆沿位置：只确认架体内部导水通路，出口外去向未核对；不补造一个刚好接住水的水槽。",
            ["N-SPR-DEST-UNKNOWN.2"] = "未声明下方接水位置：底部通槽向下滴水的去向未核对；向下开孔不等于水会自动进入水槽。",
            ["C-SPR-DRIP-MISS"] = "已声明下方为台面或柜体：底部通槽的滴水（离安装面 {0}…{1} mm）没有接水位置，排水去向受阻。",
            ["C-SPR-DRIP-MISS.2"] = "滴水范围离安装面 {0}…{1} mm，超出声明接水区 {2}…{3} mm：部分水落在接水区外。",
            ["C-SPR-DRIP-MISS.3"] = "接水区远边 {0} 不大于近边 {1}：接水区不成立。",
            ["N-SPR-PASSIVE-HANG"] = "台面款：靠底面放在台面上；没有防滑或固定承诺。",
            ["N-SPR-PASSIVE-HANG.2"] = "被动挂架：上桥压在顶边、篮体背面靠边定位；不抗提脱、不抗晃，不报承重公斤数（湿态重量、摩擦与基材强度未知）。",
            ["N-SPR-PASSIVE-HANG.3"] = "螺钉长度、基材固定与防腐不由孔径推断；本模板不提供墙体或金属水槽的打孔施工与锚固认证。",
            ["C-SPR-DISCONNECTED"] = "结构块未连成一体：{0} 与主体只接触或分离。",
            ["N-SPR-DEF90"] = "完整打印件 {0}（含汇水区与出水嘴等全部外伸）不超过 {1}（默认推荐）。",
            ["N-SPR-DEF90.2"] = "完整打印件 {0}（含挂耳与回折臂等全部外伸）不超过 {1}（默认推荐）。",
            ["N-SPR-DEF90.3"] = "完整打印件 {0}（含背板等全部外伸）不超过 {1}（默认推荐）。",
            ["N-SPR-DEF90.4"] = "完整打印件 {0} 超出默认推荐 {1}：仍可生成、应用、保存与普通导出；能否打印按设备与姿态另判。",
            ["N-SPR-REAL-UNVERIFIED"] = "实物待验证：湿海绵放取与滑落、沥水与排空、挂边稳定、螺钉安装与基材、打印渗水都须用实测海绵与打印件试用。",
            ["path.step0"] = "① 对准入口（离开前栏内沿 {0}）", ["path.step0.2"] = "① 对准入口",
            ["path.step1"] = "② 竖直抬起 {0} mm（最低点越过前栏顶 {1} mm）", ["path.step2"] = "③ 越过前栏后向前移出（放入按逆序）",
            ["hang.step0"] = "① 空架抬起 {0} mm、回折臂越过顶边后平移到位", ["hang.step1"] = "② 竖直落下（被挂边进入挂口）",
            ["hang.step2"] = "③ 上桥压在顶边、篮体背面靠边（再放海绵；取下先取海绵）",
            ["screw.step0"] = "① 固定空架：第 1 颗螺钉沿孔轴从前方拧入", ["screw.step1"] = "② 第 2 颗螺钉（第 1 颗头部已在位）",
            ["screw.step2"] = "③ 两颗到位后再放海绵",
            ["Fix.C-SPR-SPONGE-BIG"] = "主体外宽改为 {0}、篮体外深改为 {1}",
            ["Fix.C-SPR-SPONGE-BIG.2"] = "改为按放置净空间（宽向总余量 {0}、厚向总余量 {1}）",
            ["Fix.C-SPR-SPONGE-BIG.3"] = "总余量改为宽向 {0}、厚向 {1}",
            ["Fix.C-SPR-ENTRY-NARROW"] = "前栏内沿改为 {0}", ["Fix.C-SPR-ENTRY-NARROW.2"] = "篮体外深改为 {0}（入口加宽）",
            ["Fix.C-SPR-SPONGE-CORNER"] = "不采用这组海绵测量，只设计架体（适配标“未核对”，实测值保留）",
            ["Fix.C-SPR-SPONGE-CORNER.2"] = "改为按完整外形并不采用这组海绵测量（外形保持当前推导值；适配标“未核对”）",
            ["Fix.C-SPR-SPONGE-FALL"] = "改为长边水平侧立（只换占位方向，不改实测）",
            ["Fix.C-SPR-SPONGE-FALL.2"] = "改为短边水平侧立（只换占位方向，不改实测）",
            ["Fix.C-SPR-SPONGE-FALL.3"] = "主体外宽改为 {0}（限制左右滑动）",
            ["Fix.C-SPR-SPONGE-FALL.4"] = "宽向总余量改为 {0}（限制左右滑动）",
            ["Fix.C-SPR-SPONGE-FALL.5"] = "槽宽改为 {0}、承托条宽改为 {1}",
            ["Fix.C-SPR-SPONGE-FALL.6"] = "通槽数改为 {0}（更多承托条）",
            ["Fix.C-SPR-SLOTS-OVER"] = "通槽数改为 {0}", ["Fix.C-SPR-SLOTS-OVER.2"] = "槽宽改为 {0}",
            ["Fix.C-SPR-SLOT-SHORT"] = "槽端留边改为 {0}", ["Fix.C-SPR-SLOT-CUT"] = "槽端留边改为 {0}、两侧留边改为 {1}",
            ["Fix.C-SPR-WIN-CUT"] = "侧窗框宽改为 {0}", ["Fix.C-SPR-WIN-CUT.2"] = "不开侧窗",
            ["Fix.C-SPR-R-BIG"] = "主体俯视圆角改为 {0}",
            ["Fix.C-SPR-RAIL-HIGH"] = "后栏高改为 {0}", ["Fix.C-SPR-RAIL-HIGH.2"] = "前栏高改为 {0}", ["Fix.C-SPR-RAIL-HIGH.3"] = "主体总高改为 {0}",
            ["Fix.C-SPR-SPOUT-THIN"] = "出水嘴伸出改为 {0}", ["Fix.C-SPR-SPOUT-THIN.2"] = "导水高差改为 {0}",
            ["Fix.C-SPR-SPOUT-THIN.3"] = "导水坡角改为 {0}°",
            ["Fix.C-SPR-SPOUT-THIN.4"] = "导水底最小厚改为 {0}（导水面、出口处底与门槛同时抬高；门槛仍与导水面齐平，不产生滞留）",
            ["Fix.C-SPR-RETENTION"] = "出口门槛改为 0（与出口处导水面齐平）",
            ["Fix.C-SPR-RETENTION.2"] = "明确接受局部滞留（排水结果标“部分”，不写“完全排空”）",
            ["Fix.C-SPR-SILL-HIGH"] = "出口门槛改为 0（不高出出口处导水面）",
            ["Fix.C-SPR-GAP-LOW"] = "承托面离导水面最高处改为 {0}",
            ["Fix.C-SPR-SLOPE-ZERO"] = "导水高差改为 {0}（约 2°）", ["Fix.C-SPR-SLOPE-ZERO.2"] = "导水坡角改为 2°",
            ["Fix.C-SPR-OUTLET-CORNER"] = "出口偏移改为 {0}",
            ["Fix.C-SPR-ENV-HIT"] = "把架体后移：主体前面到盆沿改为 {0}（出水嘴改为 0）",
            ["Fix.C-SPR-ENV-HIT.2"] = "出水嘴伸出改为 {0}（停在挡坎内侧；水仍落在台面上，见去向检查）",
            ["Fix.C-SPR-ENV-COUNTER"] = "出水嘴伸出改为 {0}（伸过盆沿 3 mm）",
            ["Fix.C-SPR-ENV-COUNTER.2"] = "把架体前移：主体前面到盆沿改为 {0}",
            ["Fix.C-SPR-EDGE-NEED-T"] = "改为固定净距 G {0}（边厚未输入时挂口适配未核对）",
            ["Fix.C-SPR-HOOK-TIGHT"] = "挂耳净距改为 {0}（边厚＋0.8）", ["Fix.C-SPR-HOOK-TIGHT.2"] = "挂耳总余量改为 0.8",
            ["Fix.C-SPR-HOOK-ENTRY"] = "挂耳净距改为 {0}（晃动空间随之增大到 {1} mm）",
            ["Fix.C-SPR-HOOK-ENTRY.2"] = "挂耳总余量改为 {0}（晃动空间随之增大）",
            ["Fix.C-SPR-EARS-MERGE"] = "挂耳中心距改为 {0}（两耳独立支承）",
            ["Fix.C-SPR-EAR-OUT"] = "挂耳中心距改为 {0}（根部落在后栏直段）",
            ["Fix.C-SPR-HOOK-SHORT"] = "回折深度改为 {0}",
            ["Fix.C-SPR-EAR-THIN"] = "挂耳宽改为 {0}、回折臂厚改为 {1}、上桥厚改为 {2}",
            ["Fix.C-SPR-INSTALL-PATH"] = "回折深度改为 {0}（回折臂停在外侧凸沿上方）",
            ["Fix.C-SPR-INSTALL-PATH.2"] = "挂耳净距改为 {0}（晃动空间随之增大）",
            ["Fix.C-SPR-INSTALL-PATH.3"] = "挂耳总余量改为 {0}（晃动空间随之增大）",
            ["Fix.C-SPR-HOLE-WEB"] = "孔距改为 {0}（孔径 {1} 不变）",
            ["Fix.C-SPR-HOLE-WEB.2"] = "孔心到侧缘改为 {0}（孔距 {1}，孔径不变）",
            ["Fix.C-SPR-HEADS-OVERLAP"] = "孔距改为 {0}（两颗头部互不占位）",
            ["Fix.C-SPR-HEADS-OVERLAP.2"] = "孔心到侧缘改为 {0}（两颗头部互不占位）",
            ["Fix.C-SPR-TOOL-HEAD"] = "孔距改为 {0}（工具避开另一颗头部）",
            ["Fix.C-SPR-TOOL-HEAD.2"] = "孔心到侧缘改为 {0}（工具避开另一颗头部）",
            ["Fix.C-SPR-HOLE-EDGE"] = "孔中心高改为 {0}", ["Fix.C-SPR-HOLE-EDGE.2"] = "孔心到侧缘改为 {0}",
            ["Fix.C-SPR-HOLE-EDGE.3"] = "孔距改为 {0}（孔离开背板边缘）",
            ["Fix.C-SPR-HOLE-RAIL"] = "孔中心高改为 {0}（越过后栏顶）", ["Fix.C-SPR-HOLE-RAIL.2"] = "后栏高改为 {0}（低于孔位）",
            ["Fix.C-SPR-TOOL-PATH"] = "孔中心高改为 {0}（工具越过前栏）",
            ["Fix.C-SPR-PATH-HIT"] = "篮体外深改为 {0}（海绵离背板更远）",
            ["Fix.C-SPR-PATH-HIT.2"] = "厚向总余量改为 {0}（海绵离背板更远）",
            ["Fix.C-SPR-PATH-HIT.3"] = "孔距改为 {0}、主体外宽改为 {1}（两颗头部都在海绵宽度之外）",
            ["Fix.C-SPR-PATH-HIT.4"] = "前栏内沿改为 0",
            ["S-SPR-DIM-NET"] = "已换算：宽向总余量 {0}、厚向总余量 {1}（几何不变）",
            ["S-SPR-DIM-OUTER"] = "已换算：外宽 {0}、篮体外深 {1}（几何不变）",
            ["S-SPR-DIM-REJECT"] = "当前外宽 {0}、篮体外深 {1} 下，总余量为 {2} / {3}：“按放置净空间”不能等价表示（须在 0–{4}），已保留“按完整外形”。",
            ["S-SPR-DIM-REJECT.2"] = "未采用海绵测量：“按放置净空间”需要海绵测量来推导外形，已保留“按完整外形”。",
            ["S-SPR-DIM-REJECT.3"] = "按放置净空间时外形由海绵推导：不能停用海绵测量。请先改为“按完整外形”。",
            ["S-SPR-SLOPE-RISE"] = "已换算：高差 {0} mm（水平坡长 {1}，几何不变）",
            ["S-SPR-SLOPE-ANGLE"] = "已换算：坡角 {0}°（几何不变）",
            ["S-SPR-SLOPE-REJECT"] = "水平坡长无效，已保留原坡面依据。",
            ["S-SPR-HOOK-FIXED"] = "已换算：挂耳净距 G {0}（挂耳不变）",
            ["S-SPR-HOOK-DERIVE"] = "已换算：总余量 δh {0}（按当前实际间隙，不换成最小余量；挂耳不变）",
            ["S-SPR-HOOK-REJECT"] = "被挂边厚未输入：“按边厚推导”不能表示当前净距 {0}，已保留“固定净距”。",
            ["S-SPR-HOOK-REJECT.2"] = "当前净距 {0} 与边厚 {1} 之差 {2} 不在总余量范围 0–{3}：不能等价表示，已保留“固定净距”。",
            ["S-SPR-HOOK-REJECT.3"] = "边厚未输入，按推导得不到当前净距：已保留“按边厚推导”。",
            ["S-SPR-HOLE-DERIVE"] = "已换算：孔心到侧缘 {0}（孔心不动）",
            ["S-SPR-HOLE-FIXED"] = "已换算：孔距 {0}（孔心不动；之后改宽不再移动孔位）",
            ["S-SPR-HOLE-REJECT"] = "当前孔心到侧缘 {0} 不在范围 {1}–{2}：已保留“固定孔距”。",
            ["S-SPR-HOLE-REJECT.2"] = "当前孔距 {0} 不在范围 {1}–{2}：已保留“按侧缘推导”。" };
    /// <summary>
    /// Names for printed parts ("part."), hanging-edge features ("edge.") and edge cross-section
    /// shapes ("shape."), with ordinal keys. Only "part.rib" takes an argument, in {0}, so it needs
    /// one value when formatted. "edge.lip" and "shape.lip" hold identical text, so looking up a
    /// key from its text would be ambiguous. As with Phrases, a duplicate key in this indexer
    /// initializer would overwrite the earlier entry without an error.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Fragments { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal) {
            ["part.ring"] = "圈墙", ["part.front"] = "前栏", ["part.frontWall"] = "前挡", ["part.back"] = "后栏", ["part.sideR"] = "侧栏（右）", ["part.sideL"] = "侧栏（左）",
            ["part.corner"] = "转角", ["part.collectorR"] = "汇水区侧挡（右）", ["part.collectorL"] = "汇水区侧挡（左）", ["part.sideRBelow"] = "侧栏（右）·窗下框",
            ["part.sideRAbove"] = "侧栏（右）·窗上框", ["part.sideLBelow"] = "侧栏（左）·窗下框", ["part.sideLAbove"] = "侧栏（左）·窗上框", ["part.floor"] = "承托底",
            ["part.rib"] = "承托筋 {0}", ["part.drain"] = "导水底", ["part.sill"] = "出口门槛", ["part.spout"] = "出水嘴", ["part.spoutWallL"] = "出水嘴侧壁（左）",
            ["part.spoutWallR"] = "出水嘴侧壁（右）", ["part.plate"] = "背板", ["part.fuse"] = "熔合段", ["part.bridgeL"] = "挂耳上桥（左）", ["part.bridgeR"] = "挂耳上桥（右）",
            ["part.armL"] = "回折臂（左）", ["part.armR"] = "回折臂（右）", ["part.lip"] = "前栏内沿", ["part.screwL"] = "螺钉头（左）", ["part.screwR"] = "螺钉头（右）",
            ["edge.solid"] = "被挂边", ["edge.round"] = "被挂边圆顶", ["edge.lip"] = "顶部局部包边", ["edge.near"] = "下方托沿（架体侧）", ["edge.far"] = "外侧凸沿（回折臂侧）",
            ["shape.wide"] = "水平宽台面", ["shape.roll"] = "翻卷薄边", ["shape.wrap"] = "厚包边（包住侧面）", ["shape.tube"] = "圆管", ["shape.seam"] = "双层接缝",
            ["shape.flat"] = "直边平顶", ["shape.round"] = "直边圆顶", ["shape.lip"] = "顶部局部包边" };
}
