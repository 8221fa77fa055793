
/*
 * Declares the small vocabularies for convex checks: pass or fail, what a segment can represent,
 * which test produced a judgement, and how a GJK distance run stopped.
 */
namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>校验的结论。</summary>
public enum SplitCollarCheckState
{
    Ok,
    Fail
}

/// <summary>段的表达能力。</summary>
public enum SplitCollarConvexKind
{
    Cylinder,
    Prism,
    DiscSegment
}

/// <summary>几何判定的来源。</summary>
public enum SplitCollarConvexMethod
{
    Invalid,
    BoxLowerBound,
    GjkInterval,
    GjkHitSupport,
    GjkSupport
}

/// <summary>GJK 测距的结论；<see cref="Hit"/> 表示穿透深度上限，其余为分离间隙下界。</summary>
public enum SplitCollarGjkStop
{
    Hit,
    Converged,
    Stalled,
    Degenerate,
    IterationLimit
}
