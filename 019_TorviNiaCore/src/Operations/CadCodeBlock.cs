/*
 * Defines the statement blocks of a small CAD script that System.Text.Json reads and writes
 * polymorphically. A "$block" property names each concrete block kind, and repeat bodies hold
 * nested blocks.
 */
using System.Text.Json.Serialization;

namespace TorviNia.Core.Operations;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "$block")]
[JsonDerivedType(typeof(CadCodeSetVariableBlock), "variable")]
[JsonDerivedType(typeof(CadCodeOperationBlock), "operation")]
[JsonDerivedType(typeof(CadCodeRepeatBlock), "repeat")]
[JsonDerivedType(typeof(CadCodeIfBlock), "condition")]
public abstract record CadCodeBlock
{
    /// <summary>
    /// Required yet nullable: construction and JSON input must both supply it, though null is
    /// accepted.
    /// </summary>
    public required string? TemplateId { get; init; }
}

public sealed record CadCodeSetVariableBlock(string Name, CadNumberExpression Value) : CadCodeBlock;

public sealed record CadCodeOperationBlock(
    CadOperation Template,
    CadOperationNumericBindings? Bindings = null) : CadCodeBlock;

public sealed record CadCodeRepeatBlock(
    string IterationVariable,
    CadNumberExpression Count,
    IReadOnlyList<CadCodeBlock> Body) : CadCodeBlock;
