/*
 * Holds the tessellation counts and proportion ratios used to describe a primitive shape. Each
 * property starts from a default. ForShape returns a preset that overrides a few of those defaults
 * for one shape kind and refuses Combined.
 */
namespace TorviNia.Core.Models;

public sealed record CadPrimitiveParameters
{
    /// <summary>
    /// These initializers are the values that every preset starts from, and shape kinds without
    /// their own switch arm get them unchanged.
    /// </summary>
    public int RadialSegments { get; init; } = 32;
    public int VerticalSegments { get; init; } = 16;
    public int CornerSegments { get; init; } = 4;
    public int TubeSegments { get; init; } = 16;
    public double CornerRadiusRatio { get; init; } = 0.1;
    /// <summary>
    /// Properties with no initializer, such as TopRadiusRatio, BevelSize, SlopeRatio and
    /// TwistDegrees, start at 0.
    /// </summary>
    public double TopRadiusRatio { get; init; }
    public double WallThicknessRatio { get; init; } = 0.2;
    public double TubeRadiusRatio { get; init; } = 0.25;
    public double MajorRadiusRatio { get; init; } = 0.72;
    public double BevelSize { get; init; }
    public double StartAngleDegrees { get; init; }
    public double SlopeRatio { get; init; }
    public double CapHeightRatio { get; init; } = 0.5;
    public double CapsuleCapRatio { get; init; } = 0.25;
    public double EdgeRadiusRatio { get; init; } = 0.08;
    public int StarPoints { get; init; } = 5;
    public double InnerRadiusRatio { get; init; } = 0.45;
    public double TwistDegrees { get; init; }

    /// <summary>
    /// Each arm starts from the property defaults and sets only the listed values. For example,
    /// Torus gets RadialSegments 48 and TubeRadiusRatio 0.28 but keeps VerticalSegments 16. Some
    /// arms restate a default, such as RoundedBox CornerSegments 4, so changing a default leaves
    /// those shapes unchanged. Combined throws ArgumentException naming shapeKind, and any other
    /// kind gets a plain default instance.
    /// </summary>
    public static CadPrimitiveParameters ForShape(CadShapeKind shapeKind) => shapeKind switch
    {
        CadShapeKind.Cylinder => new CadPrimitiveParameters { RadialSegments = 40 },
        CadShapeKind.Sphere => new CadPrimitiveParameters { RadialSegments = 40, VerticalSegments = 20 },
        CadShapeKind.Cone => new CadPrimitiveParameters { RadialSegments = 40, TopRadiusRatio = 0d },
        CadShapeKind.Frustum => new CadPrimitiveParameters { RadialSegments = 40, TopRadiusRatio = 0.55 },
        CadShapeKind.RoundedBox => new CadPrimitiveParameters { CornerSegments = 4, CornerRadiusRatio = 0.1 },
        CadShapeKind.Torus => new CadPrimitiveParameters
        {
            RadialSegments = 48,
            TubeSegments = 20,
            MajorRadiusRatio = 0.72,
            TubeRadiusRatio = 0.28,
        },
        CadShapeKind.Tube => new CadPrimitiveParameters { RadialSegments = 40, WallThicknessRatio = 0.2 },
        CadShapeKind.Text => new CadPrimitiveParameters { BevelSize = 0d },
        CadShapeKind.Wedge => new CadPrimitiveParameters { SlopeRatio = 0d },
        CadShapeKind.Hemisphere => new CadPrimitiveParameters { RadialSegments = 40, VerticalSegments = 16, CapHeightRatio = 0.5 },
        CadShapeKind.Capsule => new CadPrimitiveParameters { RadialSegments = 40, VerticalSegments = 12, CapsuleCapRatio = 0.25 },
        CadShapeKind.RoundedCylinder => new CadPrimitiveParameters { RadialSegments = 40, VerticalSegments = 8, EdgeRadiusRatio = 0.08 },
        CadShapeKind.StarPrism => new CadPrimitiveParameters { StarPoints = 5, InnerRadiusRatio = 0.45, TwistDegrees = 0d },
        CadShapeKind.Combined => throw new ArgumentException("组合网格没有基础形状参数。", nameof(shapeKind)),
        _ => new CadPrimitiveParameters(),
    };
}
