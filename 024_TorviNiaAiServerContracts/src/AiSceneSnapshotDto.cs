/*
 * Immutable records describe a printer with its build volume size, and scene objects with a
 * transform, visibility and lock flags, plus optional text, shape, appearance and grouping data.
 */
namespace TorviNia.AiServer.Contracts;

public sealed record AiBuildVolumeDto(
    double Width,
    double Depth,
    double Height);

public sealed record AiPrinterDto(
    string? Model,
    AiBuildVolumeDto BuildVolume);

/// <summary>
/// Only the first six parameters must be given; the others default to null when omitted.
/// </summary>
public sealed record AiSceneObjectDto(
    string Reference,
    string? Name,
    string? ShapeKind,
    string Role,
    AiTransformDto Transform,
    bool IsVisible,
    bool IsLocked,
    string? Text = null,
    string? FontFamily = null,
    string? ShapeDefinitionId = null,
    AiPrimitiveParametersDto? PrimitiveParameters = null,
    AiAppearanceDto? Appearance = null,
    string? GroupId = null,
    string? GroupName = null,
    int? AggregatedMemberCount = null);
