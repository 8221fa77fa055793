/*
 * Holds optional numeric expressions bound to an operation's catalog parameters, for JSON
 * serialization. Only Primitive and RadialDiameterTolerance are dropped from output when null.
 */
using System.Text.Json.Serialization;

namespace TorviNia.Core.Operations;

/// <summary>
/// Expressão numérica por parâmetro de catálogo da operação selecionada. Cobre parâmetros primitivos,
/// parâmetros avançados, posição, rotação, tamanho, contagens, espaçamentos, ângulo e centro.
/// </summary>
public sealed record CadOperationNumericBindings
{
    /// <summary>
    /// Omitted when null, so an absent map serializes differently from an empty one, which is
    /// written as an empty object.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, CadNumberExpression>? Primitive { get; init; }

    /// <summary>
    /// A plain number rather than an expression, also skipped in JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? RadialDiameterTolerance { get; init; }

    /// <summary>
    /// Starts as an empty dictionary, so readers can enumerate it without a null check; it has no
    /// ignore condition.
    /// </summary>
    public IReadOnlyDictionary<CadAdvancedParameter, CadNumberExpression> Advanced { get; init; } =
        new Dictionary<CadAdvancedParameter, CadNumberExpression>();

    /// <summary>
    /// These per-field expressions stay null unless set by an initializer.
    /// </summary>
    public CadNumberExpression? PositionX { get; init; }
    public CadNumberExpression? PositionY { get; init; }
    public CadNumberExpression? PositionZ { get; init; }
    public CadNumberExpression? RotationX { get; init; }
    public CadNumberExpression? RotationY { get; init; }
    public CadNumberExpression? RotationZ { get; init; }
    public CadNumberExpression? SizeX { get; init; }
    public CadNumberExpression? SizeY { get; init; }
    public CadNumberExpression? SizeZ { get; init; }
    /// <summary>
    /// CountY and SpacingY are the Y counterparts of Count and Spacing.
    /// </summary>
    public CadNumberExpression? Count { get; init; }
    public CadNumberExpression? CountY { get; init; }
    public CadNumberExpression? Spacing { get; init; }
    public CadNumberExpression? SpacingY { get; init; }
    public CadNumberExpression? AngleDegrees { get; init; }
    public CadNumberExpression? CenterX { get; init; }
    public CadNumberExpression? CenterY { get; init; }
    public CadNumberExpression? CenterZ { get; init; }
}
