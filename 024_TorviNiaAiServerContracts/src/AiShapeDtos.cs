/*
 * Immutable records carry shape data: a workplane from origin and normal vectors, outline profiles
 * with holes, bounded parameters, and conditions comparing two expressions by an operator string.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace TorviNia.AiServer.Contracts;
public sealed record AiWorkplaneDto(AiVector3Dto Origin, AiVector3Dto Normal);
public sealed record AiProfileDto(IReadOnlyList<string> Outer, IReadOnlyList<string> Holes);
public sealed record AiParameterDto(string Id, string Label, string LabelEn, string Unit, double Min, double Max, double Step, double Default);
/// <summary>
/// All three members are optional and default to null; Expr holds a raw JSON element rather than a
/// parsed form.
/// </summary>
public sealed record AiExpressionDto(double? Const = null, string? Var = null, JsonElement? Expr = null);
public sealed record AiConditionDto(AiExpressionDto Left, string Operator, AiExpressionDto Right);
