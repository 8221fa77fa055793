/*
 * Immutable records that describe shapes: a capability pairs a definition and shape kind with
 * default primitive parameters and numeric range entries, and a separate record carries optional
 * color and opacity.
 */
using System.Collections.Generic;

namespace TorviNia.AiServer.Contracts;

public sealed record AiShapeCapabilityDto(
    string DefinitionId,
    string ShapeKind,
    AiPrimitiveParametersDto DefaultParameters,
    IReadOnlyList<AiShapeParameterCapabilityDto> Parameters);

/// <summary>
/// Minimum, Maximum and Step are stored as given, and nothing here checks their order.
/// </summary>
public sealed record AiShapeParameterCapabilityDto(
    string Id,
    double Minimum,
    double Maximum,
    double Step);

/// <summary>
/// Every member defaults to null, so only the parameters a caller supplies are set.
/// </summary>
public sealed record AiPrimitiveParametersDto(
    int? RadialSegments = null,
    int? VerticalSegments = null,
    int? CornerSegments = null,
    int? TubeSegments = null,
    double? CornerRadiusRatio = null,
    double? TopRadiusRatio = null,
    double? WallThicknessRatio = null,
    double? TubeRadiusRatio = null,
    double? MajorRadiusRatio = null,
    double? BevelSize = null,
    double? StartAngleDegrees = null,
    double? SlopeRatio = null,
    double? CapHeightRatio = null,
    double? CapsuleCapRatio = null,
    double? EdgeRadiusRatio = null,
    int? StarPoints = null,
    double? InnerRadiusRatio = null,
    double? TwistDegrees = null);

/// <summary>
/// Both values default to null.
/// </summary>
public sealed record AiAppearanceDto(string? ColorHex = null, double? Opacity = null);
