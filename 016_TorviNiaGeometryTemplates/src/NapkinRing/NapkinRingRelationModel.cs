/*
 * Maps string keys to Chinese display patterns for napkin-ring relation text, and declares the
 * records that carry phase readings, relation-table rows and away rows. Callers pass a key and
 * optional arguments to T. T looks the pattern up in a dictionary built once from the Phrases list
 * and fills in its placeholders with invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>
/// Phrases must be initialized before Table. This holds because static initializers run in textual
/// order. Swapping their order would build Table from a null list.
/// </summary>
public static class NapkinRingRelationText
{
    /// <summary>
    /// Throws KeyNotFoundException for an unknown key, because the dictionary indexer is used with
    /// no fallback.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        string pattern=Table[key];
        // With no arguments the pattern is returned as is, so its placeholders stay literal:
        // T("nkr.row.ring") gives "{0} · 环体". With arguments, invariant culture fixes number
        // formatting, so T("nkr.iv.range", 12.5, 40) gives "12.5％～40％" whatever the machine
        // culture is.
        return args.Length==0 ? pattern : string.Format(CultureInfo.InvariantCulture,pattern,args);
    }
    /// <summary>
    /// Ordered key and pattern pairs. Numbered placeholders are filled from T's arguments by
    /// position, and each key must appear only once.
    /// </summary>
    public static IReadOnlyList<(string Key,string Chinese)> Phrases { get; } = new (string,string)[]
    {
        // 过程候选的框架词。
        ("nkr.seg.nk",  "餐巾束"),
        ("nkr.seg.seg", "已测段"),
        ("nkr.seg.kn",  "粗段"),
        ("nkr.part.plq","牌头与字图"),
        ("nkr.part.plaque","牌头"),
        ("nkr.part.cavity","牌头（字腔层）"),
        ("nkr.part.root","牌头／根部"),
        ("nkr.part.relief","凸字／图案"),
        // 关系行名称。
        ("nkr.row.ring","{0} · 环体"),
        ("nkr.row.plq","{0} · 牌头与字图"),
        ("nkr.row.all","{0} · 完整材料并集"),
        ("nkr.row.unk","{0} · 环"),
        ("nkr.row.nk","餐巾束 · 环"),
        ("nkr.row.rest","束其余长度"),
        ("nkr.row.knU","粗结／折边段"),
        ("nkr.who.ring","环体"),
        // 失效理由。
        ("nkr.why.range","已测范围无效（终点要大于起点）"),
        ("nkr.why.proc","过程输入无效"),
        ("nkr.why.rest","只测到 {0}…{1} mm 一段：范围外不外推、也不当空无障碍，全路径未确认"),
        ("nkr.why.knU","有粗段但尺寸未知：不以基础细段替代，全路径未确认"),
        // 数值依据。
        ("nkr.basis.exact","解析"),
        ("nkr.basis.ell","解析截面（椭圆距离数值求根）"),
        ("nkr.basis.closed","全域闭式界（圆孔×圆束）"),
        ("nkr.basis.bnb","全域分支定界（1-利普希茨）"),
        ("nkr.basis.single","单一中心；半径、轴向取区间"),
        ("nkr.basis.mesh","网格（离散轮廓，弦高 {0} mm；误差跨零写未确认）"),
        ("nkr.basis.meshDom","全域分支定界（离散轮廓，弦高 {0} mm；证明不足写未确认）"),
        ("nkr.basis.union","同一允许位姿内的并集余量（分支定界）"),
        ("nkr.basis.unk","未知"),
        // 数值依据 — 强度。
        ("nkr.tier.exact","解析"),
        ("nkr.tier.mesh","网格"),
        ("nkr.tier.union","并集"),
        // 过程候选第二行。
        ("nkr.read.none","过程未确认（输入无效）"),
        ("nkr.read.pose","前端 Z {0}，后端 Z {1}"),
        ("nkr.read.head","{0}（{1}）：{2}"),
        ("nkr.read.headNoPose","{0}：{1}"),
        ("nkr.read.item","{0}：{1}{2}"),
        ("nkr.read.why","（{0}）"),
        ("nkr.read.selfOnly","结构已检查，穿入用途未核对"),
        ("nkr.read.allOk","各项关系分离（明细见右栏）"),
        ("nkr.read.rest","；其余 {0} 项分离"),
        ("nkr.read.away","；全程另有{0}"),
        ("nkr.read.awayItem","{0}确定穿插"),
        // 行的数值尾（单位 mm）。
        ("nkr.m.face","（端面实际材料 {0} mm²）"),
        ("nkr.m.domRad","（名义径向余量 {0} mm；全域可靠范围 [{1}, {2}] mm）"),
        ("nkr.m.dom","（名义余量 {0} mm；全域可靠范围 [{1}, {2}] mm）"),
        ("nkr.m.rad","（径向余量 {0} mm）"),
        ("nkr.m.gap","（余量 {0} mm）"),
        ("nkr.wit.pen","穿插见证中心 ({0}, {1})"),
        ("nkr.wit.sep","分离见证中心 ({0}, {1})"),
        // 过程候选的逐项收据。
        ("nkr.proc.bad","不成立（{0}）"),
        ("nkr.proc.item","{0} {1}"),
        ("nkr.proc.itemWho","{0}：{1} {2}"),
        ("nkr.proc.off","未核对（没有已采用的餐巾束）"),
        ("nkr.proc.poss","可能穿插（未确认）：{0}"),
        ("nkr.proc.ptouch","可能接触（未确认）：{0}"),
        ("nkr.proc.touch","名义接触：{0}"),
        ("nkr.proc.unk","未确认：{0}"),
        ("nkr.proc.unkItem","{0}：{1}"),
        // 区间、问题与连续实体文字。
        ("nkr.iv.point","{0}％"),
        ("nkr.iv.range","{0}％～{1}％"),
        ("nkr.iv.more"," 等 {0} 段"),
        ("nkr.issue.who","（{0}）"),
        ("nkr.joint.name","连续实体：{0}"),
        ("nkr.joint.sep","＋"),
        ("nkr.joint.and","与"),
        ("nkr.joint.text","{0}在障碍的全部允许 XY 占位上都有实际材料截面，沿 Z 连成一段连续材料；障碍中心 Z∈[{1}, {2}]、全部允许位置占位 Z∈[{3}, {4}]：每个允许位置都至少与其中一层正体积相交（不表示每个位置都同时穿入每一层）"),
    };
    /// <summary>
    /// Ordinal comparison keeps lookups exact and independent of culture. A repeated key in Phrases
    /// would make ToDictionary throw during type initialization, and then every call to T would
    /// fail.
    /// </summary>
    private static readonly Dictionary<string,string> Table = Phrases.ToDictionary(p=>p.Key,p=>p.Chinese,StringComparer.Ordinal);
}

/// <summary>曲线上一处关键点及其所在段。</summary>
public sealed record NapkinRingPhaseReading(string Phase,string Name,double Fraction,NapkinRingPhase Segment,double? Front,NapkinRingBundlePose? Pose);

/// <summary>关系表的一行。</summary>
public sealed record NapkinRingRowReading(
    string Name,string Id,NapkinRingRowKind Kind,NapkinRingRelationClass Class,NapkinRingPathState State,string Why,
    double? Gap,double? Radial,double? Face,double? Lo,double? Hi,IReadOnlyList<string> Who,
    NapkinRingWitness? Witness,bool Domain,string Basis,string Tier);

/// <summary>
/// Holds only a display name, with no state, reason or numbers attached.
/// </summary>
public sealed record NapkinRingAwayRow(string Name);
