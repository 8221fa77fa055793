/*
 * Defines the state and step vocabulary of the insertion-path check and the fixed strings its
 * report uses. SplitCollarPathState runs from NotChecked (0) through Off, Unresolved and Partial
 * to Full (4). The PathState(n) notes on the text constants refer to these ordinal values, so
 * reordering the members would make those notes wrong. Step kinds separate the axial slide, half
 * placement, screw and nut actions.
 */
using System.Numerics;
using TorviNia.Core.Geometry;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>装入路径的检查状态。</summary>
public enum SplitCollarPathState
{
    NotChecked,
    Off,
    Unresolved,
    Partial,
    Full
}

/// <summary>步骤的动作种类。</summary>
public enum SplitCollarPathStepKind
{
    Axial,
    Half,
    Screw,
    Nut
}

/// <summary>
/// 路径报告词汇表；单一发布者、逐字串引用，禁止复制成近义词。
/// </summary>
public static class SplitCollarPathText
{
    /// <summary>(a) 环体沿轴装入的总标签。</summary>
    public const string SlideOffName = "环体沿轴装入";

    /// <summary>(a) 为什么「未启用」不是「通过」。</summary>
    public const string SlideOffWhy = "轴参考未启用：轴向装入未评估（不是通过）";

    /// <summary>(a) 标签／失败原因共用的轴段非有限短名。</summary>
    public const string SlideBad = "轴段数值非有限：路径未解析";

    /// <summary>(b) 装夹位的标签。</summary>
    public const string SlideBore = "连体环内孔";

    /// <summary>(c) 装夹位的标签。</summary>
    public const string ShankHoles = "两只耳的通孔";

    /// <summary>(d) 径向路径的判定方法。</summary>
    public const string MethodAnalytic = "同轴／平行面解析＋凸体平移全程解析";

    /// <summary>
    /// This is the second (d) method phrase; unlike MethodAnalytic, it names ternary search plus
    /// bisection intervals for the convex sweep.
    /// </summary>
    public const string MethodConvex = "凸体平移全程解析（三分法＋二分区间）＋同轴解析";
    /// <summary>轴机械量非有限：装入阶段各步样式与本句推论共用的未确认短句。</summary>
    public const string ShaftNotFinite = "轴尺寸非有限：未确认";
    /// <summary>PathState(0) 各行共用。</summary>
    public const string NotCheckedShort = "未检查";

    public const string NotCheckedWhy = "没有装入路径结果（实体未生成或检查未执行）";
    /// <summary>PathState(1)。</summary>
    public const string OffShort = "未启用";

    public const string OffWhy = "没有可执行的装入步骤";
    public const string BadShort = "失败（途中穿透或必要步骤缺失）";
    public const string UnresolvedShort = "未确认（有未解析关系）";
    /// <summary>UnresolvedShort 的 Why 追加（字段标签之后）。</summary>
    public const string UnresolvedWhySuffix = "：有关系未解析——未确认";
    /// <summary>PathState(3) 的 Why 前缀（后接缺漏步骤列表）。</summary>
    public const string PartialWhyPrefix = "部分覆盖：";

    /// <summary>PathState(4)：判据句前缀（后接步骤数）。</summary>
    public const string CheckedPrefix = "；已检查全程：";

    /// <summary>PathState(4) 但有提示的观察值短句。</summary>
    public const string WarnShort = "已检查全程（有提示）";

    /// <summary>PathState(4) 但有提示：</summary>
    public const string WarnWhyPrefix = "已检查全程，但有提示：";
    /// <summary>
    /// This is the short text for the Full state when there are no hints, the counterpart of
    /// WarnShort.
    /// </summary>
    public const string FullShort = "已检查全程";

    /// <summary>
    /// Like CheckedPrefix, but without the leading semicolon, so it opens a sentence instead of
    /// continuing one.
    /// </summary>
    public const string FullWordPrefix = "已检查全程：";
}
