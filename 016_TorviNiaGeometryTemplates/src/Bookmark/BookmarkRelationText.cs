/*
 * Keeps the whole table of Chinese panel phrases under "bmr.*" keys and resolves them through T.
 * Phrases is built first and then turned into an ordinal, case-sensitive dictionary. If two
 * entries share a key, ToDictionary throws during type initialization, and the first use of the
 * class fails. Placeholders are composite-format indexes such as {0}, and they are filled only
 * when arguments are passed.
 */
#nullable disable
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorviNia.Geometry.Templates.Bookmark;

// 书签关系面板的中文短语表。规格见 bookmark.md §10.4。
//
// 规则：
//   · 键取自 bmr.*；
//   · 未知键是编程错误 → KeyNotFoundException。
public static class BookmarkRelationText
{
    // 全量记录：(键, 中文)。
    public static IReadOnlyList<(string Key, string Zh)> Phrases { get; } =
    [
        // 行名
        ("bmr.row.pgU", "书签 · 上页"),
        ("bmr.row.pgL", "书签 · 下页"),
        ("bmr.row.pgA", "书签 · 两页并集（同一位姿）"),
        ("bmr.row.rest", "已知页面范围外"),
        ("bmr.row.pg", "书签 · 页面"),
        ("bmr.row.clip", "{0}（刚性试放；不代表夹持）"),
        ("bmr.why.rest", "插入段有 {0} mm² 材料落在已知页面范围外：范围外不外推，也不当空无障碍，未核对"),
        ("bmr.basis.exact", "解析（真实覆盖范围内的最高材料）"),
        ("bmr.basis.bound", "全域可靠界（覆盖窗并集／交集＋净距、位置单调；角点只作见证）"),
        ("bmr.basis.union", "同一允许位姿内取两页的最小余量（对 zb 分段线性求上确界）；不拼接不同位姿"),
        ("bmr.basis.unk", "未知"),
        ("bmr.tier.exact", "解析"),
        ("bmr.tier.union", "并集"),
        // 页头
        ("bmr.read.none", "过程未确认（输入无效）"),
        ("bmr.read.pose", "已入深度 {0}，余程 δ {1}"),
        ("bmr.read.head", "{0}（{1}）：{2}"),
        ("bmr.read.headNoPose", "{0}：{1}"),
        ("bmr.read.item", "{0}：{1}{2}"),
        ("bmr.read.why", "（{0}）"),
        ("bmr.read.selfOnly", "结构已检查，插页用途未核对"),
        ("bmr.read.allOk", "各项关系分离（明细见右栏）"),
        ("bmr.read.rest", "；其余 {0} 项分离"),
        ("bmr.read.away", "；全程另有{0}"),
        ("bmr.read.awayItem", "{0}确定穿插"),
        // 关系类词与分类余量行
        ("bmr.m.gap", "（分类余量 {0} mm{1}）"),
        ("bmr.m.dom", "（名义分类余量 {0} mm；全域可靠范围 [{1}, {2}] mm{3}）"),
        ("bmr.m.domLo", "（名义分类余量 {0} mm；全域下界 {1} mm，上界证明不足{2}）"),
        ("bmr.m.face", "；面接触，实际接触面积 {0} mm²"),
        ("bmr.m.edge", "；只在边或点相遇（线／点接触，面接触面积 0）"),
        // 见证行（§10.4.1）
        ("bmr.wit.pose", "净距 {0}、背面 Z {1}、已入深度 {2}、X {3}"),
        ("bmr.wit.pen", "穿插见证（{0}）"),
        ("bmr.wit.sep", "分离见证（{0}）"),
        ("bmr.part.slip", "薄片"),
        ("bmr.part.blade", "插片"),
        ("bmr.part.frame", "薄区（外框／中心舌）"),
        ("bmr.part.ramp", "厚度过渡"),
        ("bmr.part.head", "牌头"),
        ("bmr.part.floor", "刻区底面"),
        ("bmr.part.relief", "凸字"),
        ("bmr.part.reliefEdge", "凸字（贴页边）"),
        ("bmr.part.none", "材料"),
        // 左栏：当前核查参考
        ("bmr.prog.off", "页面参考未采用：结构已检查，插页用途未核对"),
        ("bmr.prog.unk", "页面参考已保留／未核验：当前位姿与关系未确认（不按 0 或旧值计算）"),
        // 页面证据
        ("bmr.proc.bad", "不成立（{0}）"),
        ("bmr.proc.item", "{0} {1}"),
        ("bmr.proc.itemWho", "{0}：{1} {2}"),
        ("bmr.proc.off", "未核对（没有已采用的页面参考）"),
        ("bmr.proc.poss", "可能穿插（未确认）：{0}"),
        ("bmr.proc.ptouch", "可能接触（未确认）：{0}"),
        ("bmr.proc.touch", "名义接触：{0}"),
        ("bmr.proc.unk", "未确认：{0}"),
        ("bmr.proc.unkItem", "{0}：{1}"),
        ("bmr.proc.ok", "已知页面范围内各位姿确定分离（刚性参考；不是实际书本结论）"),
        // 区间与 zb 摘要
        ("bmr.iv.point", "{0}％"),
        ("bmr.iv.range", "{0}％～{1}％"),
        ("bmr.iv.more", " 等 {0} 段"),
        // 修正指南
        ("bmr.issue.who", "（{0}）"),
        ("bmr.narrow.note", "窄区间（图中加宽显示）：{0}"),
        ("bmr.narrow.item", "{0} {1}％～{2}％"),
        // 页与板预判
        ("bmr.tgt.ok", "插入深度 {0}，已进入已知页面范围"),
        ("bmr.tgt.part", "已知范围内已进入（范围外未核对）"),
        ("bmr.tgt.off", "未对准：没有进入已知页面范围"),
        ("bmr.tgt.short", "插入深度不满足"),
        ("bmr.tgt.maybe", "按误差可能离开页面（未确认）"),
        ("bmr.tgt.top", "覆盖范围最大厚 {0} mm（设计薄厚 {1}）"),
        ("bmr.tgt.cover", "覆盖投影面积 {0} mm²（材料投影，不是接触面积；接触面积只在名义接触时另写）"),
        ("bmr.tgt.up", "上方余量 {0}"),
        ("bmr.tgt.lo", "下方余量 {0}"),
        ("bmr.tgt.rampIn", "过渡已进入"),
        ("bmr.tgt.rampOut", "过渡在页外"),
        ("bmr.tgt.headIn", "牌头已进入"),
        ("bmr.tgt.headOut", "牌头在页外"),
    ];

    // 键 → 中文。未知键是编程错误，必须显式失败。
    private static readonly Dictionary<string, string> Table =
        Phrases.ToDictionary(p => p.Key, p => p.Zh, System.StringComparer.Ordinal);

    /// <summary>
    /// Call T with no arguments, or with a null array, and it returns the template as is,
    /// placeholders included: T("bmr.iv.point") gives "{0}％". With arguments, T("bmr.iv.range", 10,
    /// 20) gives "10％～20％".
    /// </summary>
    public static string T(string key, params object[] args)
    {
        // A null key fails here with ArgumentNullException, before the table lookup.
        System.ArgumentNullException.ThrowIfNull(key);
        // A key that is missing, or that differs only in case such as "bmr.Row.pgU", throws
        // KeyNotFoundException from the indexer.
        var template = Table[key];
        // Invariant culture keeps "." as the decimal point whatever the current culture is. If too
        // few arguments are passed, a FormatException is thrown: "bmr.read.head" needs three, so
        // giving it two throws. Extra arguments are ignored.
        return args is { Length: > 0 } ? string.Format(CultureInfo.InvariantCulture, template, args) : template;
    }
}
