/*
 * Bundles the immutable inputs for generating a planter as a positional record with optional
 * init-only context, plus a record for a labelled section plane.
 */
namespace TorviNia.Geometry.Templates.Planter;

using TorviNia.Core.Models;
using TorviNia.Core.Templates;

/// <summary>
/// Raw generation request — no snapshots, lifecycle or UI state.
/// </summary>
public sealed record PlanterGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> Names,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion)
{
    /// <summary>
    /// These optional properties are set through object initializers and stay null when omitted.
    /// </summary>
    public CadPartSetTemplateInstance? Previous { get; init; }

    public PlanterModel? Model { get; init; }

    public string? MigrationHow { get; init; }

    public string? MigrationAt { get; init; }

    public PlanterDevice? Device { get; init; }
}

/// <summary>
/// Record equality compares all five values, so two planes that share an Id but differ in geometry
/// are unequal.
/// </summary>
public sealed record PlanterSectionPlane(
    string Id, CadVector3 Normal, double D, string Text, bool Horizontal);
