/*
 * Immutable records for assembly data: print layouts nest batches, and batches nest placements
 * that pose occurrences, alongside explosion steps and saved views.
 */
namespace TorviNia.Core.Models;

public sealed record CadAssemblyPrintLayout(
    Guid Id,
    string Name,
    IReadOnlyList<CadAssemblyPrintBatch> Batches);

public sealed record CadAssemblyPrintBatch(
    Guid Id,
    string Name,
    CadReferenceWorkspaceSnapshot Platform,
    IReadOnlyList<CadAssemblyPrintPlacement> Placements);

/// <summary>
/// Holds only the occurrence's id, not the occurrence itself.
/// </summary>
public sealed record CadAssemblyPrintPlacement(
    Guid Id,
    Guid OccurrenceId,
    CadRigidPose Pose);

public sealed record CadExplosionStep(
    Guid Id,
    string Name,
    string Description,
    IReadOnlyList<Guid> Targets,
    CadExplosionOperation Operation,
    CadVector3 Translation,
    CadVector3 AxisOrigin,
    CadVector3 AxisDirection,
    double AngleDegrees,
    double DurationSeconds);

public sealed record CadAssemblyView(
    Guid Id,
    string Name,
    double Heading,
    double Attitude,
    double Distance,
    CadVector3 Target,
    double SectionPercent)
{
    /// <summary>
    /// Outside the positional constructor, so it is set only through an object initializer and
    /// stays null when omitted.
    /// </summary>
    public double? AssemblySectionZ { get; init; }
}
