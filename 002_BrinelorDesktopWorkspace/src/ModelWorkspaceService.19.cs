using TorviNia.Core;
using System.Numerics;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Xml.XPath;
using System.Text.Json;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Xml.Linq;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    public Task<WorkspaceValidationResult> ValidateCheckpointAsync(
        BuildVolume volume,
        WorkspaceValidationIdentity identity,
        IProgress<WorkspaceValidationResult>? progress = null,
        TimeSpan? automaticBudget = null,
        CancellationToken cancellationToken = default)
    {
        // The history state is captured on the calling thread before the work moves to the pool,
        // so the check runs against the layout as it was at call time.
        var state = History.CaptureState();
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var workspace = _validationWorkspace ??= new ModelWorkspaceService(_loadPolicy);
            workspace.RestoreState(state); workspace._buildVolume = volume;
            // A new identity drops the cached snapshot and geometry, so a result for a different
            // layout is never reused.
            if (!identity.Equals(_checkpointIdentity)) { _checkpointIdentity = identity; _checkpointSnapshot = null; _checkpointGeometry = null; }
            var budget = Stopwatch.StartNew();
            // Snapshot and geometry are cached across calls; a repeated check with the same
            // identity resumes only the passes that are still unfinished.
            _checkpointSnapshot ??= workspace.CreateSnapshot(cancellationToken);
            _checkpointGeometry ??= workspace.AnalyzeQuickPrintGeometryCore(
                45, 1.0, cancellationToken, false, false, _checkpointSnapshot);
            // The snapshot's check status is reported as NotChecked until both the surface pass
            // and the topology pass have completed.
            WorkspaceValidationResult currentResult() => new(
                identity, _checkpointSnapshot with
                {
                    CheckStatus = _checkpointGeometry.SurfacesChecked && _checkpointGeometry.TopologyChecked
                        ? _checkpointSnapshot.CheckStatus : WorkspaceCheckStatus.NotChecked
                }, _checkpointGeometry);
            progress?.Report(currentResult());
            if (!_checkpointGeometry.SurfacesChecked)
            {
                // With an automatic budget, a pass that would start after the budget has elapsed
                // is skipped and the partial result is returned; the next call with the same
                // identity continues from the cache.
                if (automaticBudget is { } limit && budget.Elapsed >= limit) return currentResult();
                _checkpointGeometry = workspace.AnalyzeQuickPrintGeometryCore(
                    45, 1.0, cancellationToken, false, true, _checkpointSnapshot);
                progress?.Report(currentResult());
            }
            if (!_checkpointGeometry.TopologyChecked)
            {
                if (automaticBudget is { } limit && budget.Elapsed >= limit) return currentResult();
                var topology = workspace.AnalyzeQuickPrintGeometryCore(
                    45, 1.0, cancellationToken, true, false, _checkpointSnapshot);
                // Only the topology fields are merged from the topology pass, so the surface
                // results already cached are kept.
                _checkpointGeometry = _checkpointGeometry with
                {
                    Topology = topology.Topology, ReversedShellCount = topology.ReversedShellCount, TopologyChecked = true
                };
            }
            cancellationToken.ThrowIfCancellationRequested();
            return currentResult();
        }, cancellationToken);
    }

    public ModelWorkspaceSnapshot DuplicateObjectSet(Guid objectSetId, double offset)
    {
        var originals = _objects.Where(item => item.ObjectSetId == objectSetId).ToArray();
        if (originals.Length == 0) throw new ArgumentException("未找到可复制的物体集合。", nameof(objectSetId));
        var prefix = $"copy_{Guid.NewGuid():N}_";
        // Every original gets a fresh id; this map relinks groups, modifiers, seams, marks and
        // paint to the copies.
        var ids = originals.ToDictionary(item => item.Id, _ => Guid.NewGuid());
        // This throws if no boundary anchor is registered for the set id.
        var anchor = _originalBoundaryAnchors[objectSetId].WithOffset(offset, offset);
        var copies = originals.Select(item => new WorkspaceItem(
            item.Id == objectSetId ? prefix + item.ObjectName : item.ObjectName,
            item.ObjectId == objectSetId ? prefix + item.ObjectId : item.ObjectId,
            prefix + item.VolumeId, item.Mesh, item.Diagnostics, item.VertexCount, item.TriangleCount,
            item.PositionX + offset, item.PositionY + offset, item.ScaleX, item.ScaleY, item.ScaleZ,
            item.RotationZ, ids[item.Id])).ToArray();
        _objects.AddRange(copies);
        _originalBoundaryAnchors[prefix + objectSetId] = anchor;
        AddObjectSetToCurrentGroup(prefix + objectSetId);
        EnforceClearanceCollisionConstraints();
        ClearAllPrintArrangementPlatforms();
        SetConflictPolicy(WorkspaceConflictPolicy.Fail);
        // Groups are copied only when they contain the set id, and every member id is remapped
        // through ids; a member outside the duplicated set makes the indexer throw.
        _objectGroups.AddRange(_objectGroups.Where(item => item.MemberObjectIds.Contains(objectSetId))
            .Select(item => item with { Id = Guid.NewGuid(), MemberObjectIds = item.MemberObjectIds.Select(id => ids[id]).ToArray() }).ToArray());
        // Each query is materialised with ToArray before AddRange, so the list is not enumerated
        // while it is being appended to.
        _modifiers.AddRange(_modifiers.Where(item => ids.ContainsKey(item.ParentObjectId)).Select(item => item with
        {
            Id = Guid.NewGuid(), ParentObjectId = ids[item.ParentObjectId],
            Bounds = TranslateBounds(item.Bounds, offset, offset, 0), SlicingOverrides = CopySortedOverrides(item.SlicingOverrides)
        }).ToArray());
        _seamAnchors.AddRange(_seamAnchors.Where(item => ids.ContainsKey(item.ParentObjectId)).Select(item => item with
        {
            Id = Guid.NewGuid(), ParentObjectId = ids[item.ParentObjectId], X = item.X + offset, Y = item.Y + offset
        }).ToArray());
        _surfaceMarks.AddRange(_surfaceMarks.Where(item => ids.ContainsKey(item.ParentObjectId)).Select(item => item with
        {
            Id = Guid.NewGuid(), ParentObjectId = ids[item.ParentObjectId], Position = TranslatePoint(item.Position, offset, offset, 0)
        }).ToArray());
        _facePaints.AddRange(_facePaints.Where(item => ids.ContainsKey(item.ParentObjectId)).Select(item => item with
        {
            Id = Guid.NewGuid(), ParentObjectId = ids[item.ParentObjectId]
        }).ToArray());
        // The history entry is recorded only after every dependent collection has been copied, so
        // one undo step covers the whole duplication.
        _history.CaptureCurrent(() => CaptureSnapshot());
        ProjectFile.OnModified();
        return CaptureSnapshot();
    }
}
