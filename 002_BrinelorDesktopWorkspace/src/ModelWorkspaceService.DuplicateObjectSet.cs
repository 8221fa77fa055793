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
