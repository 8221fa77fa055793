/*
 * Immutable records carry the results of workspace checks: object overlaps with triangle indices,
 * build-volume violations with the mesh outside the volume, plate summaries, fit validation and
 * orientation angles. Only WorkspaceValidation has behaviour, where EnsureFits turns a failed
 * check into an exception.
 */
using System.Numerics;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

public sealed record WorkspaceObjectOverlap(
    Guid FirstObjectId,
    string FirstObjectName,
    Guid SecondObjectId,
    string SecondObjectName,
    IReadOnlyList<int> FirstTriangleIndices,
    IReadOnlyList<int> SecondTriangleIndices,
    bool HighlightFirstObject,
    bool HighlightSecondObject,
    bool IsPrecise)
{
    public string? ResourceError { get; init; }

    public ResourceBudgetException? ResourceFailure { get; init; }
}

public sealed record WorkspaceBuildVolumeViolation(
    Guid ObjectId,
    string ObjectName,
    CadMeshData OutsideMesh,
    bool HighlightWholeObject,
    bool IsPrecise);

public sealed record WorkspaceValidation(bool Fits, string Message)
{
    public ResourceBudgetException? ResourceFailure { get; init; }

    public void EnsureFits()
    {
        if (!Fits)
        {
            // A stored ResourceBudgetException is thrown as it is; otherwise Message is wrapped in
            // an InvalidOperationException. The cast gives both operands of ?? the common
            // Exception type.
            throw ResourceFailure ?? (Exception)new InvalidOperationException(Message);
        }
    }
}

public sealed record WorkspacePlateSummary(
    Guid Id,
    string Name,
    int ObjectCount,
    int TriangleCount,
    bool IsActive,
    WorkspaceValidation Validation);

public sealed record AutoOrientationResult(
    double RotationX,
    double RotationY,
    double RotationZ,
    double EstimatedSupportArea);
