/*
 * Declares immutable records for reporting progress during mesh topology analysis and for
 * returning the outcome of an advanced mesh repair.
 */
using TorviNia.Core.Models;
using System.Numerics;

namespace TorviNia.Core.Exporting;

public readonly record struct StlMeshTopologyProgress(
    StlMeshTopologyAnalysisStage Stage,
    double Percent,
    int CompletedItems,
    int TotalItems);

/// <summary>
/// Before and After hold topology reports to compare around the repair, alongside counts of holes
/// filled and triangles flipped.
/// </summary>
public sealed record StlMeshAdvancedRepairResult(
    CadMeshData Mesh,
    StlMeshTopologyReport Before,
    StlMeshTopologyReport After,
    int FilledHoleCount,
    int FlippedTriangleCount);
