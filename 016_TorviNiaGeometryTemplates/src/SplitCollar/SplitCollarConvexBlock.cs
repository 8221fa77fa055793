/*
 * Describes a prism-shaped convex block: a centre and unit long axis with a half-length, two
 * radial basis vectors spanning the cross-section, a 2D polygon in (φ,ψ) radial coordinates, and a
 * 2D plane given by normal and offset. It is an immutable record filled through init setters.
 */
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>棱柱凸块：长轴 + 径向基 + 径向多边形截面 + 平面参数。</summary>
public sealed record SplitCollarConvexBlock
{
    public SplitCollarConvexBlock()
    {
        // Name and Polygon start empty rather than null, so an initializer that omits them still
        // leaves enumerable values.
        Name = string.Empty;
        Polygon = [];
    }

    /// <summary>凸块种类。</summary>
    public SplitCollarConvexKind Kind { get; init; }

    /// <summary>凸块名。</summary>
    public string Name { get; init; }

    /// <summary>长轴中点。</summary>
    public CadVector3 Center { get; init; }

    /// <summary>单位长轴。</summary>
    public CadVector3 Axis { get; init; }

    /// <summary>径向基 1。</summary>
    public CadVector3 E1 { get; init; }

    /// <summary>径向基 2。</summary>
    public CadVector3 E2 { get; init; }

    /// <summary>沿 Axis 的半长。</summary>
    public double HalfLength { get; init; }

    /// <summary>径向半径。</summary>
    public double Radius { get; init; }

    /// <summary>径向截面多边形（(φ,ψ) 2D 坐标）。</summary>
    public IReadOnlyList<CadVector2> Polygon { get; init; }

    /// <summary>平面法向（2D）。</summary>
    public CadVector2 PlaneNormal { get; init; }

    /// <summary>平面偏移。</summary>
    public double PlaneOffset { get; init; }
}
