/*
 * Declares the data contract for one AI operation as an immutable positional record, where every
 * field beyond Id and Kind is optional and stays null unless set.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace TorviNia.AiServer.Contracts;

/// <summary>
/// The compiler-generated equality compares TargetRefs by reference, so two operations with equal
/// items in different list instances are not equal.
/// </summary>
public sealed record AiOperationDto(
    string Id,
    string Kind,
    string? ResultRef = null,
    IReadOnlyList<string>? TargetRefs = null,
    string? ShapeKind = null,
    string? Name = null,
    string? Role = null,
    AiTransformDto? Transform = null,
    string? Text = null,
    string? FontFamily = null,
    string? Axis = null,
    string? Mode = null,
    string? ShapeDefinitionId = null,
    AiPrimitiveParametersDto? PrimitiveParameters = null,
    AiAppearanceDto? Appearance = null,
    int? Count = null,
    int? CountY = null,
    double? Spacing = null,
    double? SpacingY = null,
    double? AngleDegrees = null,
    AiVector3Dto? Center = null,
    AiProfileDto? Profile = null,
    double? TargetWidthMm = null,
    double? TargetHeightMm = null,
    double? ThicknessMm = null,
    AiVector3Dto? Origin = null,
    AiVector3Dto? Normal = null);
