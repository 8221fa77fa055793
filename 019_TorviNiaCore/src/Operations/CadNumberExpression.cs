/*
 * Models numeric expressions as an immutable record tree of constants, variable references, binary
 * operations and single-argument functions. Child nodes are themselves expressions, and
 * System.Text.Json tags each node with an "$expression" discriminator.
 */
using System.Text.Json.Serialization;

namespace TorviNia.Core.Operations;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "$expression")]
[JsonDerivedType(typeof(CadNumberConstant), "constant")]
[JsonDerivedType(typeof(CadNumberVariable), "variable")]
[JsonDerivedType(typeof(CadNumberBinary), "binary")]
[JsonDerivedType(typeof(CadNumberFunctionExpression), "function")]
public abstract record CadNumberExpression;

public sealed record CadNumberConstant(double Value) : CadNumberExpression;

public sealed record CadNumberVariable(string Name) : CadNumberExpression;

/// <summary>
/// Operands may themselves be binary nodes, so nested arithmetic of any depth fits here.
/// </summary>
public sealed record CadNumberBinary(
    CadNumberExpression Left,
    CadNumericOperator Operator,
    CadNumberExpression Right) : CadNumberExpression;

public sealed record CadNumberFunctionExpression(
    CadNumericFunction Function,
    CadNumberExpression Argument) : CadNumberExpression;
