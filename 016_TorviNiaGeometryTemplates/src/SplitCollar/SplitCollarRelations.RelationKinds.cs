/*
 * Classifies relations between the collar and reference bodies by reference shape, verdict class
 * (off through touching and thread cases to penetrating), relation kind, and fixed label text.
 */
using System.Numerics;
using TorviNia.Core.Geometry;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>参考体的形状。</summary>
public enum SplitCollarReferenceShape
{
    CylinderZ,
    CylinderY,
    HexPrismY,
    FaceY,
    Segment
}

/// <summary>关系判定的分类。</summary>
public enum SplitCollarRelationClass
{
    Off,
    Sep,
    Near,
    Touch,
    ThreadPart,
    Thread,
    Unres,
    Pen
}

/// <summary>关系种类：设计约束／装配约束／打印结构联系（母标签「两类约束和一类联系」）。</summary>
public enum SplitCollarRelationKind
{
    Forbid,
    Bear,
    Fit,
    Hole,
    Thread,
    Half
}

/// <summary>
/// 关系标签的固定文本。
/// </summary>
public static class SplitCollarRelationText
{
    public const string RingUp = "环体在 +Y 承压面外侧（圆盘∩Y≥q）";
    public const string RingDown = "环体在 −Y 承压面外侧（圆盘∩Y≤−q）";
    /// <summary>
    /// These suffixes start with a space, so they are appended after a name rather than used alone.
    /// </summary>
    public const string LugSuffix = " 耳（含孔的凸包）";
    public const string HeadSuffix = " 螺钉头";
    public const string ShankSuffix = " 螺杆";
    public const string NutSuffix = " 螺母";
}
