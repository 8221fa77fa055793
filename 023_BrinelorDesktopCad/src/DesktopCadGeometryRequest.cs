/*
 * Defines records that carry a CAD draft and a geometry job to a worker and bring its result back.
 * A draft snapshot is flattened into arrays with From and rebuilt with ToSnapshot. A request pairs
 * a geometry definition and source object with an optional snapshot, boolean targets, profile and
 * transform.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public sealed record DesktopCadWorkerSnapshot(
    Guid TaskId,
    Guid DraftId,
    Guid ProjectId,
    long BaseDocumentRevision,
    long DraftRevision,
    CadObject[] Objects,
    CadGroup[] Groups,
    Guid[] SelectedObjectIds)
{
    /// <summary>
    /// Copies the document's objects, groups and selection into new arrays, so the record holds its
    /// own collections.
    /// </summary>
    public static DesktopCadWorkerSnapshot From(CadNativeDraftSnapshot snapshot) =>
        new(
            snapshot.TaskId,
            snapshot.DraftId,
            snapshot.ProjectId,
            snapshot.BaseDocumentRevision,
            snapshot.DraftRevision,
            [.. snapshot.Document.Objects],
            [.. snapshot.Document.Groups],
            [.. snapshot.Document.SelectedObjectIds]);

    /// <summary>
    /// Rebuilding keeps ids and revisions but resets the draft state, string-to-id map and two
    /// trailing counts to default, empty and zero. Document Revision takes BaseDocumentRevision,
    /// and duplicate selected ids collapse in the set.
    /// </summary>
    public CadNativeDraftSnapshot ToSnapshot() =>
        new(
            TaskId,
            DraftId,
            ProjectId,
            BaseDocumentRevision,
            DraftRevision,
            default(CadNativeDraftState),
            new CadDocument(Objects, SelectedObjectIds.ToHashSet(), Groups)
            {
                ProjectId = ProjectId,
                Revision = BaseDocumentRevision,
            },
            new Dictionary<string, Guid>(),
            0,
            0);
}

public sealed record DesktopCadGeometryRequest(
    Guid RequestId,
    CadAdvancedGeometryDefinition Definition,
    CadObject Source,
    string Name,
    CadObjectRole Role)
{
    public int Version { get; init; } = 2;
    public DesktopCadWorkerKind Kind { get; init; }
    public DesktopCadWorkerSnapshot? Snapshot { get; init; }
    public string ConfigurationFingerprint { get; init; } = "";
    public BooleanOperationKind? BooleanOperation { get; init; }
    public Guid[] TargetObjectIds { get; init; } = [];
    public CadProfileDefinition? Profile { get; init; }
    public CadTransform? Transform { get; init; }
}

public sealed record DesktopCadGeometryResponse(
    Guid RequestId,
    string Status,
    CadObject? Result)
{
    public int Version { get; init; } = 2;
    public CadOperationFailure? Failure { get; init; }
    public CadObject[]? MaterializedObjects { get; init; }
}
