/*
 * Holds one editor command as a flat, serializable record where only Id and Kind are required and
 * each other member is optional data used by some kinds. JsonIgnore attributes keep unset values
 * out of the written JSON.
 */
using System.Text.Json.Serialization;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;

namespace TorviNia.Core.Operations;

/// <summary>
/// Serializable editor command.
/// </summary>
public sealed record CadOperation
{
    /// <summary>
    /// Required, so any object initializer must set it or the code does not compile.
    /// </summary>
    public required string Id { get; init; }

    public required CadOperationKind Kind { get; init; }

    /// <summary>
    /// Starts as an empty array, so it is never null unless null is assigned. Record equality
    /// compares this list by reference, not by its contents.
    /// </summary>
    public IReadOnlyList<string> TargetRefs { get; init; } = Array.Empty<string>();

    public string? ResultRef { get; init; }

    public string? Name { get; init; }

    /// <summary>
    /// Left out of the JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? GroupId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? GroupBooleanEnabled { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? GroupInputId { get; init; }

    public CadShapeKind? ShapeKind { get; init; }

    public string? ShapeDefinitionId { get; init; }

    public CadObjectRole? Role { get; init; }

    public CadTransform Transform { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadTransformDelta? TransformDelta { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<CadTransform>? Transforms { get; init; }

    /// <summary>
    /// Has a public setter, so it can change after construction; record Equals and GetHashCode read
    /// it, so a value already hashed may stop matching.
    /// </summary>
    public CadPrimitiveParameters? PrimitiveParameters { get; set; }

    public CadPrimitiveParameterPatch? PrimitiveParameterPatch { get; init; }

    public CadAppearance? Appearance { get; init; }

    public CadAppearancePatch? AppearancePatch { get; init; }

    public string? Text { get; init; }

    public CadTextFontFamily TextFontFamily { get; init; }

    public TransformAxis? Axis { get; init; }

    public AlignmentPosition? Alignment { get; init; }

    /// <summary>
    /// Written only when true, because false is the default.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AlignSelectionBounds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool KeepRelativePositions { get; init; }

    public BooleanOperationKind? BooleanOperation { get; init; }

    /// <summary>
    /// Count through AngleDegrees are settable and start at zero.
    /// </summary>
    public int Count { get; set; }

    public int CountY { get; set; }

    public double Spacing { get; set; }

    public double SpacingY { get; set; }

    public double AngleDegrees { get; set; }

    /// <summary>
    /// Starts at CadVector3.Zero unless an initializer sets it.
    /// </summary>
    public CadVector3 Center { get; set; } = CadVector3.Zero;

    public CadProfileDefinition? Profile { get; init; }

    public CadAdvancedGeometryDefinition? AdvancedGeometry { get; set; }

    public CadVector3? WorkplaneOrigin { get; init; }

    public CadVector3? WorkplaneNormal { get; init; }
}
