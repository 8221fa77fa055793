/*
 * Provides entry points for loading a legacy project snapshot under a coordinator lease, giving a
 * loaded snapshot a new project identity, checking snapshots against the project contracts, and
 * reading or writing binary meshes with CadBinaryMeshCodec. Rebinding validates the incoming
 * snapshot first. It then rewrites the identity on the document, its B-rep sources and any
 * procedural base document. When procedural state is present, it validates the rewritten snapshot
 * again. A separate tracker adds up the byte reservations made while loading, measured against the
 * allocation ceiling of a CadProjectResourceBudget.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Services;

public static class CadProjectPersistencePrimitives
{
    /// <summary>
    /// Convenience overload that checks the lease against ProjectIoCoordinator.Shared.
    /// </summary>
    public static Task<CadProjectSnapshot> LoadLegacyWithinLeaseAsync(
        Stream source,
        CadProjectResourceBudget budget,
        ProjectIoCoordinator.Lease lease,
        CancellationToken cancellationToken = default) =>
        LoadLegacyWithinLeaseAsync(source, budget, ProjectIoCoordinator.Shared, lease, cancellationToken);

    public static Task<CadProjectSnapshot> LoadLegacyWithinLeaseAsync(
        Stream source,
        CadProjectResourceBudget budget,
        ProjectIoCoordinator coordinator,
        ProjectIoCoordinator.Lease lease,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        // The lease is checked before any byte is read, and the serializer call receives neither
        // the coordinator nor the lease.
        coordinator.ValidateLease(lease);
        return CadProjectSerializer.LoadSnapshotWithinLeaseAsync(source, budget, cancellationToken);
    }

    /// <summary>
    /// Creates an independent editable/save document from a loaded snapshot.
    /// </summary>
    public static CadDocument CreateIndependentCopy(CadProjectSnapshot snapshot) =>
        RebindProjectIdentity(snapshot, Guid.NewGuid(), 0);

    /// <summary>
    /// CreateIndependentCopy calls this with a fresh Guid and revision 0, so the copy shares no
    /// project identity with the snapshot it came from.
    /// </summary>
    internal static CadDocument RebindProjectIdentity(
        CadProjectSnapshot snapshot,
        Guid projectId,
        long revision)
    {
        Validate(snapshot);
        var document = snapshot.Document with
        {
            ProjectId = projectId,
            Revision = revision
        };
        // Each B-rep source is copied under the new project id, keeping its item and object ids,
        // so the sources point at the rebound project.
        if (document.Brep is { } brep)
            document = document with
            {
                Brep = brep with
                {
                    Sources = brep.Sources.Select(source => CadBrepIdentity.Copy(
                            source,
                            projectId,
                            source.ItemId,
                            source.ObjectId))
                        .ToArray()
                }
            };
        if (document.Procedural is { } procedural)
        {
            // Read-only procedural programs are rejected outright rather than being rebound.
            if (procedural.ReadOnlyReason is not null)
                throw new InvalidOperationException("只读程序必须先在兼容宿主转换后才能导入副本。");
            // The fingerprint is taken from the document as rebound so far: it has the new
            // ProjectId, Revision and B-rep sources but still holds the old procedural state.
            procedural = procedural with
            {
                BaseDocument = procedural.BaseDocument with
                {
                    ProjectId = document.ProjectId,
                    Revision = revision
                },
                ResultFingerprint = CadProceduralEvaluator.DocumentFingerprint(document),
                CacheFingerprintVersion = 1
            };
            document = document with
            {
                Procedural = CadProceduralCacheInputs.ForRuntime(procedural)
            };
            // This second validation checks the rewritten procedural state. A document without
            // procedural state is only validated once, at the start.
            Validate(snapshot with { Document = document });
        }
        return document;
    }

    /// <summary>
    /// Runs the V4 contract, then the design archive contract on the document. The V5 state check
    /// runs only when procedural state is present.
    /// </summary>
    public static void Validate(CadProjectSnapshot snapshot)
    {
        CadProjectV4Contract.Validate(snapshot);
        CadDesignArchiveContract.Validate(snapshot.Document, false);
        if (snapshot.Document.Procedural is { } procedural)
            CadProjectV5Contract.ValidateState(procedural, snapshot.Document);
    }

    /// <summary>
    /// The callback's (int, int) shape matches CadProjectReadBudgetTracker.ReserveMesh, and it is
    /// required to be non-null.
    /// </summary>
    public static CadMeshData ReadMesh(
        Stream source,
        long length,
        Action<int, int> beforeAllocation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(beforeAllocation);
        return CadBinaryMeshCodec.Read(
            source,
            length,
            CadMeshLimits.Default,
            cancellationToken,
            beforeAllocation);
    }

    public static void WriteMesh(
        CadMeshData mesh,
        Stream destination,
        CancellationToken cancellationToken = default) =>
        CadBinaryMeshCodec.Write(mesh, destination, cancellationToken);

    /// <summary>
    /// Computes the encoded size from the vertex and index counts without writing anything.
    /// </summary>
    public static long MeshLength(CadMeshData mesh) =>
        CadBinaryMeshCodec.GetLength(mesh.Vertices.Length, mesh.TriangleIndices.Length);
}

/// <summary>
/// Running total of bytes reserved during a load. It starts at HostReservedBytes and may never
/// exceed MaximumAllocationBytes.
/// </summary>
internal sealed class CadProjectReadBudgetTracker
{
    private readonly long _maximum;
    private readonly CancellationToken _token;
    internal long ReservedBytes { get; private set; }

    internal CadProjectReadBudgetTracker(
        CadProjectResourceBudget budget,
        CancellationToken token)
    {
        budget.Validate();
        _maximum = budget.MaximumAllocationBytes;
        ReservedBytes = budget.HostReservedBytes;
        _token = token;
    }

    internal void Reserve(long bytes)
    {
        _token.ThrowIfCancellationRequested();
        if (bytes < 0)
            throw new InvalidDataException("工程分配长度不能为负数。");
        // Compared by subtraction so a huge request cannot overflow. For example, with a 2 GiB
        // maximum and 1.5 GiB already reserved, a 0.6 GiB request throws and ReservedBytes stays
        // unchanged.
        if (bytes > _maximum - ReservedBytes)
            throw new CadProjectBudgetExceededException("工程实体化累计分配超过宿主预算。");
        ReservedBytes += bytes;
    }

    internal void ReserveMesh(int vertices, int indices)
    {
        // Estimate: 1000 vertices and 3000 indices give 256 + 64000 + 12000 = 76256 bytes. A
        // negative count gives a negative total, which Reserve rejects.
        Reserve(checked(256L + 64L * vertices + 4L * indices));
    }

    internal void ReserveMeshProjection(int vertices)
    {
        // Projection estimate of 256 bytes per vertex plus 256 fixed; for example, 1000 vertices
        // reserve 256256 bytes.
        Reserve(checked(256L + 256L * vertices));
    }
}
