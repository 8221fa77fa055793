/*
 * Checks a CAD object's primitive shape parameters and throws InvalidDataException, with a Chinese
 * message, at the first value that is out of range. Validate branches on ShapeKind. Combined
 * meshes must carry no parameters. Every other kind must carry them and checks only the fields its
 * geometry reads, using shared range helpers. Integer counts and floating ratios or angles are
 * checked inclusively, and the floating checks also reject NaN and infinity.
 */
using System;
using System.IO;
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

public static class CadShapeParameterValidator
{
    /// <summary>
    /// Some kinds mix these bounds rather than using one pair: the torus and sphere-like shapes
    /// take the sphere minimum of 8 with the radial maximum of 128.
    /// </summary>
    public const int MinimumRadialSegments = 3;
    public const int MaximumRadialSegments = 128;
    public const int MinimumSphereSegments = 8;
    public const int MaximumSphereSegments = 64;
    public const int MinimumCornerSegments = 1;
    public const int MaximumCornerSegments = 16;
    public const int MinimumTubeSegments = 3;
    public const int MaximumTubeSegments = 64;

public static void Validate(CadObject item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Combined is handled before the null-coalescing step because it must have null parameters
        // and would otherwise hit the missing-parameters error.
        if (item.ShapeKind == CadShapeKind.Combined)
        {
            if (item.PrimitiveParameters is not null) throw new InvalidDataException("组合网格不能包含基础形状参数。");
            return;
        }
        // Any other kind with null parameters fails here, including Box and TriangularPrism, so
        // those kinds still need a parameter object even though nothing in it is checked.
        var p = item.PrimitiveParameters ?? throw new InvalidDataException($"基础形状“{item.Name}”缺少参数。");
        switch (item.ShapeKind)
        {
            case CadShapeKind.Cylinder:
                ValidateSegments(p.RadialSegments, nameof(p.RadialSegments), MinimumRadialSegments, MaximumRadialSegments);
                ValidateAngle(p.StartAngleDegrees);
                break;
            case CadShapeKind.Sphere:
                ValidateSegments(p.RadialSegments, nameof(p.RadialSegments), MinimumSphereSegments, MaximumSphereSegments);
                ValidateSegments(p.VerticalSegments, nameof(p.VerticalSegments), MinimumSphereSegments, MaximumSphereSegments);
                break;
            case CadShapeKind.Cone:
            case CadShapeKind.Frustum:
                ValidateSegments(p.RadialSegments, nameof(p.RadialSegments), MinimumRadialSegments, MaximumRadialSegments);
                ValidateRatio(p.TopRadiusRatio, nameof(p.TopRadiusRatio), 0, 1);
                ValidateAngle(p.StartAngleDegrees);
                break;
            case CadShapeKind.RoundedBox:
                ValidateSegments(p.CornerSegments, nameof(p.CornerSegments), MinimumCornerSegments, MaximumCornerSegments);
                ValidateRatio(p.CornerRadiusRatio, nameof(p.CornerRadiusRatio), 0, .5);
                break;
            case CadShapeKind.Torus:
                // The torus radial count runs from 8 to 128, so a value of 100 passes here while
                // the same value fails for Sphere.
                ValidateSegments(p.RadialSegments, nameof(p.RadialSegments), MinimumSphereSegments, MaximumRadialSegments);
                ValidateSegments(p.TubeSegments, nameof(p.TubeSegments), MinimumTubeSegments, MaximumTubeSegments);
                ValidateRatio(p.MajorRadiusRatio, nameof(p.MajorRadiusRatio), .51, .95);
                ValidateRatio(p.TubeRadiusRatio, nameof(p.TubeRadiusRatio), .01, .49);
                // Each ratio can pass on its own while the pair still exceeds 1, for example .6 +
                // .45 = 1.05, which fails here. The small tolerance lets sums meant to equal 1
                // pass despite floating rounding.
                if (p.MajorRadiusRatio + p.TubeRadiusRatio > 1.000001) throw new InvalidDataException("圆环主半径比例与管径比例之和不能超过 1。");
                break;
            case CadShapeKind.Tube:
                ValidateSegments(p.RadialSegments, nameof(p.RadialSegments), MinimumRadialSegments, MaximumRadialSegments);
                ValidateRatio(p.WallThicknessRatio, nameof(p.WallThicknessRatio), .01, .49);
                ValidateAngle(p.StartAngleDegrees);
                break;
            case CadShapeKind.Text:
                ValidateRatio(p.BevelSize, nameof(p.BevelSize), 0, .49);
                break;
            case CadShapeKind.Wedge:
                ValidateRatio(p.SlopeRatio, nameof(p.SlopeRatio), 0, 1);
                break;
            case CadShapeKind.Hemisphere:
                ValidateSphereLike(p);
                ValidateRatio(p.CapHeightRatio, nameof(p.CapHeightRatio), .1, .9);
                break;
            case CadShapeKind.Capsule:
                ValidateSphereLike(p);
                ValidateRatio(p.CapsuleCapRatio, nameof(p.CapsuleCapRatio), .1, .49);
                break;
            case CadShapeKind.RoundedCylinder:
                ValidateSphereLike(p);
                ValidateRatio(p.EdgeRadiusRatio, nameof(p.EdgeRadiusRatio), .01, .49);
                break;
            case CadShapeKind.StarPrism:
                ValidateSegments(p.StarPoints, nameof(p.StarPoints), 3, 32);
                ValidateRatio(p.InnerRadiusRatio, nameof(p.InnerRadiusRatio), .10, .9);
                // The twist is checked through the general range helper so that the error message
                // names TwistDegrees rather than StartAngleDegrees.
                ValidateFiniteRange(p.TwistDegrees, nameof(p.TwistDegrees), -180, 180);
                ValidateAngle(p.StartAngleDegrees);
                break;
            case CadShapeKind.Combined: throw new InvalidDataException("组合网格不能包含基础形状参数。");
            case CadShapeKind.Box:
            case CadShapeKind.TriangularPrism:
                break;
            // Any kind not listed above is rejected, with its name included in the message.
            default: throw new InvalidDataException($"不支持的基础形状：{item.ShapeKind}。");
        }
    }

private static void ValidateSegments(int value, string name, int minimum, int maximum)
    {
        // Both bounds are inclusive, so a cylinder with RadialSegments of 3 or 128 passes and one
        // with 2 fails.
        if (value < minimum || value > maximum) throw new InvalidDataException($"{name} 必须位于 {minimum} 到 {maximum} 之间。");
    }

    /// <summary>
    /// Shared by the hemisphere, capsule and rounded cylinder: radial segments must be 8 to 128,
    /// and vertical segments 3 to 64, a lower floor than Sphere's 8.
    /// </summary>
    private static void ValidateSphereLike(CadPrimitiveParameters p)
    {
        ValidateSegments(p.RadialSegments, nameof(p.RadialSegments), MinimumSphereSegments, MaximumRadialSegments);
        ValidateSegments(p.VerticalSegments, nameof(p.VerticalSegments), 3, 64);
    }

private static void ValidateFiniteRange(double value, string name, double minimum, double maximum)
    {
        // The IsFinite test rejects NaN, which would otherwise slip through because it fails both
        // comparisons.
        if (!double.IsFinite(value) || value < minimum || value > maximum) throw new InvalidDataException($"{name} 必须位于 {minimum} 到 {maximum} 之间。");
    }

/// <summary>
/// Every start angle shares the range -180 to 180, and the error message always names
/// StartAngleDegrees.
/// </summary>
private static void ValidateAngle(double value) => ValidateFiniteRange(value, nameof(CadPrimitiveParameters.StartAngleDegrees), -180, 180);
/// <summary>
/// Applies the same finite, inclusive check as ValidateFiniteRange, here to ratio fields and to
/// BevelSize.
/// </summary>
private static void ValidateRatio(double value, string name, double minimum, double maximum)
    {
        if (!double.IsFinite(value) || value < minimum || value > maximum) throw new InvalidDataException($"{name} 必须位于 {minimum} 到 {maximum} 之间。");
    }
}
