/*
 * Places selected objects into free space on the plate, lays out arrangement rows, steps through
 * undo and redo history, builds workspace snapshots and exports plates for slicing.
 * TryPlaceInFreeSpace reads and rewrites `_items` and calls RecordUndoState before it writes
 * anything, so Undo and Redo can swap whole captured states. Snapshots are built from one plate.
 * Each one samples a bounded set of preview triangles, runs the overlap and build-volume
 * analyzers, and adds a summary for every plate. The interactive snapshot reuses a previous
 * snapshot and moves it by per-object delta matrices. Export first builds a snapshot so that
 * validation can stop a plate that does not fit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    /// <summary>
    /// Moves every selected unit or fails with nothing changed. A unit is a single item or a whole
    /// group. For each unit, candidate minimum corners are x in {5, every obstacle MaxX} and y in
    /// {5, every obstacle MaxY}. The y values are scanned in the outer loop and the x values in the
    /// inner loop, so the lowest row is tried first. For example, one obstacle with MaxX 40 and
    /// MaxY 30 gives the tries (5,5), (40,5), (5,30) and (40,30). The first candidate that stays
    /// inside the 5-unit margin and overlaps no obstacle wins.
    /// </summary>
    public bool TryPlaceInFreeSpace(IReadOnlyCollection<Guid> objectIds)
    {
        ArgumentNullException.ThrowIfNull(objectIds);
        // Duplicate ids collapse here. Ids with no matching item are ignored, and if none match
        // the method returns false.
        HashSet<Guid> fresh = objectIds.ToHashSet();
        if (fresh.Count == 0 || !_items.Any(item => fresh.Contains(item.Id)))
        {
            return false;
        }

        List<ArrangementUnit> units = [];
        HashSet<Guid> assigned = [];
        foreach (WorkspaceItem seed in _items.Where(item => fresh.Contains(item.Id)))
        {
            // `assigned` also holds the members of groups already built, so a second selected
            // member of the same group is skipped instead of creating a second unit.
            if (!assigned.Add(seed.Id))
            {
                continue;
            }

            // The first group on the active plate that contains the seed pulls in all of its
            // members from `_items`, including ones that were not requested, so the group keeps
            // its layout when it moves.
            WorkspaceObjectGroup? group = ActivePlate.Groups.FirstOrDefault(
                candidate => candidate.MemberObjectIds.Contains(seed.Id));
            WorkspaceItem[] memberItems = group is null
                ? [seed]
                : _items.Where(item => group.MemberObjectIds.Contains(item.Id)).ToArray();
            assigned.UnionWith(memberItems.Select(item => item.Id));
            units.Add(new ArrangementUnit(memberItems, GetCombinedBounds(memberItems)));
        }

        // Unselected group members are in this set, so they are not treated as obstacles for their
        // own unit.
        HashSet<Guid> moving = units
            .SelectMany(unit => unit.Items)
            .Select(item => item.Id)
            .ToHashSet();
        List<ModelBounds> fixedBounds = _items
            .Where(item => !moving.Contains(item.Id))
            .Select(GetTransformedBounds)
            .ToList();
        var updates = new List<(WorkspaceItem Before, WorkspaceItem After)>();
        foreach (ArrangementUnit unit in units)
        {
            ModelBounds bounds = unit.Bounds;
            // A unit taller than the build volume can never fit, so the whole request fails here
            // before any state changes.
            if (bounds.Height > _buildVolume.Height + 0.0001d)
            {
                return false;
            }

            double[] xCandidates = fixedBounds
                .Select(candidate => candidate.MaxX)
                .Append(5d)
                .Distinct()
                .Order()
                .ToArray();
            double[] yCandidates = fixedBounds
                .Select(candidate => candidate.MaxY)
                .Append(5d)
                .Distinct()
                .Order()
                .ToArray();

            ModelBounds? destination = null;
            foreach (double yCandidate in yCandidates)
            {
                foreach (double xCandidate in xCandidates)
                {
                    // Puts the unit's minimum corner at the candidate (x, y) and drops its lowest
                    // point to Z = 0.
                    ModelBounds candidate = TranslateBounds(
                        bounds,
                        xCandidate - bounds.MinX,
                        yCandidate - bounds.MinY,
                        -bounds.MinZ);
                    // Rejects a candidate that crosses the 5-unit margin on any side, with a
                    // 0.0001 tolerance, or that overlaps any obstacle, including units already
                    // placed in this call.
                    if (candidate.MinX < 4.9999d ||
                        candidate.MinY < 4.9999d ||
                        candidate.MaxX > _buildVolume.Width - 5d + 0.0001d ||
                        candidate.MaxY > _buildVolume.Depth - 5d + 0.0001d ||
                        fixedBounds.Any(existing => OverlapsOnPlate(candidate, existing, 0d)))
                    {
                        continue;
                    }

                    destination = candidate;
                    break;
                }

                if (destination is not null)
                {
                    break;
                }
            }

            if (destination is null)
            {
                // One unit with no place fails the whole call, and the updates gathered so far are
                // discarded.
                return false;
            }

            double offsetX = destination.Value.MinX - bounds.MinX;
            double offsetY = destination.Value.MinY - bounds.MinY;
            // The Z offset puts the unit on the plate, even if it started above or below it.
            double offsetZ = -bounds.MinZ;
            foreach (WorkspaceItem before in unit.Items)
            {
                // The bounds cache is set by shifting the item's current transformed bounds by the
                // same offsets.
                WorkspaceItem after = before with
                {
                    Transform = before.Transform with
                    {
                        PositionX = before.Transform.PositionX + offsetX,
                        PositionY = before.Transform.PositionY + offsetY,
                        PositionZ = before.Transform.PositionZ + offsetZ
                    },
                    TransformedBoundsCache = TranslateBounds(GetTransformedBounds(before), offsetX, offsetY, offsetZ)
                };
                updates.Add((before, after));
            }

            // The placed bounds become an obstacle, so later units in this loop are placed around
            // it.
            fixedBounds.Add(destination.Value);
        }

        // Undo state is recorded once, and only after every unit has a destination, so a failed
        // call leaves no undo entry.
        RecordUndoState();
        foreach ((WorkspaceItem before, WorkspaceItem after) in updates)
        {
            int index = _items.FindIndex(candidate => candidate.Id == before.Id);
            _items[index] = after;
            UpdateAttachedFeaturesForTransform(before, after);
        }

        return true;
    }

    /// <summary>
    /// Lays out units in input order in rows of `columns`, giving ceil(count / columns) rows. Each
    /// row is centred across the widest row, and each unit is centred in its row's depth. For
    /// example, widths 10 and 20 with spacing 2 give a row width of 32, and a later single unit of
    /// width 10 starts at x = (32 - 10) / 2 = 11. Positions are offsets from the arrangement's own
    /// origin. With no units, `rowWidths.Max()` throws.
    /// </summary>
    private static ArrangementCandidate CreateArrangementCandidate(
        IReadOnlyList<ArrangementUnit> units,
        int columns,
        double spacing)
    {
        int rows = (int)Math.Ceiling(units.Count / (double)columns);
        var rowSlices = new List<IReadOnlyList<ArrangementUnit>>(rows);
        var rowWidths = new List<double>(rows);
        var rowDepths = new List<double>(rows);
        for (int row = 0; row < rows; row++)
        {
            ArrangementUnit[] rowUnits = units.Skip(row * columns).Take(columns).ToArray();
            rowSlices.Add(rowUnits);
            rowWidths.Add(rowUnits.Sum(unit => unit.Bounds.Width) + spacing * Math.Max(0, rowUnits.Length - 1));
            rowDepths.Add(rowUnits.Max(unit => unit.Bounds.Depth));
        }

        double width = rowWidths.Max();
        double depth = rowDepths.Sum() + spacing * Math.Max(0, rows - 1);
        var placements = new List<ArrangementPlacement>(units.Count);
        double currentY = 0d;
        for (int row = 0; row < rows; row++)
        {
            // Centres the row inside the full width. The widest row starts at 0.
            double currentX = (width - rowWidths[row]) / 2d;
            foreach (ArrangementUnit unit in rowSlices[row])
            {
                placements.Add(new ArrangementPlacement(
                    unit,
                    currentX,
                    currentY + (rowDepths[row] - unit.Bounds.Depth) / 2d));
                currentX += unit.Bounds.Width + spacing;
            }

            // Each row advances by its own deepest unit plus spacing, so rows can have different
            // depths.
            currentY += rowDepths[row] + spacing;
        }

        return new ArrangementCandidate(columns, rows, width, depth, placements);
    }

    public bool Undo()
    {
        // With no history, returns false without changing Revision.
        if (_undoHistory.Count == 0)
        {
            return false;
        }

        // The current state goes onto the redo list before the last undo state is restored, so
        // Redo can return to it.
        _redoHistory.Add(CaptureState());
        WorkspaceHistoryState state = _undoHistory[^1];
        _undoHistory.RemoveAt(_undoHistory.Count - 1);
        RestoreState(state);
        // Revision is raised on every successful undo or redo, so consumers can tell that the
        // state changed.
        Revision++;
        return true;
    }

    public bool Redo()
    {
        if (_redoHistory.Count == 0)
        {
            return false;
        }

        // Redo adds the current state back to the undo list through AddBounded, while Undo adds to
        // the redo list directly.
        AddBounded(_undoHistory, CaptureState());
        WorkspaceHistoryState state = _redoHistory[^1];
        _redoHistory.RemoveAt(_redoHistory.Count - 1);
        RestoreState(state);
        Revision++;
        return true;
    }

    public ModelWorkspaceSnapshot CreateSnapshot() => CreateSnapshot(ActivePlate);

    public ModelWorkspaceSnapshot CreateSnapshot(CancellationToken cancellationToken) =>
        CreateSnapshot(ActivePlate, cancellationToken);

    public ModelWorkspaceSnapshot CreatePlateSnapshot(Guid plateId) => CreateSnapshot(GetPlate(plateId));

    /// <summary>
    /// Reuses the previous snapshot during interaction. Each visible item whose transform matrix
    /// changed gets the delta inverse(previous) * next. System.Numerics applies row vectors left to
    /// right, so this delta maps old world positions back to source space and then to the new pose.
    /// The method falls back to a full snapshot if the plate or object count differs, a visible
    /// item has no previous render mesh, or a previous matrix cannot be inverted.
    /// </summary>
    public ModelWorkspaceSnapshot CreateInteractiveSnapshot(ModelWorkspaceSnapshot previous)
    {
        ArgumentNullException.ThrowIfNull(previous);
        WorkspacePlate activePlate = ActivePlate;
        if (previous.ActivePlateId != activePlate.Id ||
            previous.Objects.Count != activePlate.Items.Count)
        {
            return CreateSnapshot(activePlate);
        }

        IReadOnlyDictionary<Guid, WorkspaceRenderMesh> previousMeshes =
            previous.RenderMeshes.ToDictionary(item => item.ObjectId);
        var transforms = new Dictionary<Guid, Matrix4x4>();
        foreach (WorkspaceItem item in activePlate.Items.Where(item => item.IsVisible))
        {
            if (!previousMeshes.TryGetValue(item.Id, out WorkspaceRenderMesh? previousMesh))
            {
                return CreateSnapshot(activePlate);
            }

            Matrix4x4 previousMatrix = CreateTransformMatrix(previousMesh.SourceBounds, previousMesh.Transform);
            Matrix4x4 nextMatrix = CreateTransformMatrix(item.SourceBounds, item.Transform);
            // Unchanged items get no entry, so only moved objects are passed to the transformer.
            if (previousMatrix == nextMatrix)
            {
                continue;
            }

            if (!Matrix4x4.Invert(previousMatrix, out Matrix4x4 inverse))
            {
                return CreateSnapshot(activePlate);
            }

            transforms[item.Id] = inverse * nextMatrix;
        }

        // Objects, render meshes and selection are then rebuilt from the current plate. No overlap
        // or build-volume analysis runs here. Other fields come from what Apply returns, and the
        // result is marked as an interaction preview.
        ModelWorkspaceSnapshot updated = WorkspaceInteractionSnapshotTransformer.Apply(previous, transforms);
        List<ModelWorkspaceObject> objects = CreateObjectSnapshots(activePlate);
        WorkspaceRenderMesh[] renderMeshes = activePlate.Items
            .Where(item => item.IsVisible)
            .Select(item => new WorkspaceRenderMesh(
                item.Id,
                item.Name,
                item.Mesh,
                item.SourceBounds,
                item.Transform,
                activePlate.SelectedObjectIds.Contains(item.Id)))
            .ToArray();
        return updated with
        {
            BuildVolume = _buildVolume,
            Objects = objects,
            SelectedObjectId = activePlate.SelectedObjectId,
            RenderMeshes = renderMeshes,
            SelectedObjectIds = activePlate.Items
                .Where(item => activePlate.SelectedObjectIds.Contains(item.Id))
                .Select(item => item.Id)
                .ToArray(),
            IsInteractionPreview = true
        };
    }

    /// <summary>
    /// Builds a full snapshot. The preview budget is min(MaximumPreviewTriangles, total visible
    /// triangles), split across visible items in proportion to their size. For example, with a
    /// budget of 1000 and items of 3000 and 1000 triangles, the first gets round(1000 × 3000 /
    /// 4000) = 750 and samples every 4th triangle. The last item gets the remaining 250.
    /// </summary>
    private ModelWorkspaceSnapshot CreateSnapshot(
        WorkspacePlate activePlate,
        CancellationToken cancellationToken = default,
        bool displayOnly = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        List<ModelWorkspaceObject> objects = CreateObjectSnapshots(activePlate);

        var previewTriangles = new List<WorkspacePreviewTriangle>();
        // ObjectIndex is taken before filtering, so it stays the item's index among all plate
        // items, hidden ones included.
        var visibleItems = activePlate.Items
            .Select((item, objectIndex) => new
            {
                Item = item,
                ObjectIndex = objectIndex,
                MeshTriangles = item.Mesh.TriangleIndices.Length / 3
            })
            .Where(entry => entry.Item.IsVisible && entry.MeshTriangles > 0)
            .ToArray();
        int totalVisibleTriangles = visibleItems.Sum(entry => entry.MeshTriangles);
        int remainingBudget = Math.Min(MaximumPreviewTriangles, totalVisibleTriangles);
        int remainingTriangles = totalVisibleTriangles;

        foreach (var entry in visibleItems)
        {
            WorkspaceItem item = entry.Item;
            int objectIndex = entry.ObjectIndex;
            int[] itemTriangles = item.Mesh.TriangleIndices;
            int itemTotalTriangles = entry.MeshTriangles;
            // Counts the visible entries after this one by position. The anonymous entries are
            // compared by reference.
            int itemsAfter = visibleItems.Length - visibleItems.TakeWhile(candidate => candidate != entry).Count() - 1;
            // The clamp gives every item at least one triangle and leaves at least one for each
            // later item. The last item takes whatever budget is left, so the totals add up to the
            // budget.
            int itemBudget = itemsAfter == 0
                ? remainingBudget
                : Math.Clamp(
                    (int)Math.Round(remainingBudget * (itemTotalTriangles / (double)remainingTriangles)),
                    1,
                    remainingBudget - itemsAfter);

            for (int step = 0; step < itemBudget; step++)
            {
                // Checks for cancellation once every 1024 sampled triangles.
                if ((step & 1023) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // Spreads samples evenly over the item's triangle indices. The product is computed
                // in long so that large meshes cannot overflow int.
                int sourceTriangleIndex = (int)((long)step * itemTotalTriangles / itemBudget);
                int triangleBase = sourceTriangleIndex * 3;
                CadVector3 first = TransformPosition(item, item.Mesh.Vertices[itemTriangles[triangleBase]].Position);
                CadVector3 second = TransformPosition(item, item.Mesh.Vertices[itemTriangles[triangleBase + 1]].Position);
                CadVector3 third = TransformPosition(item, item.Mesh.Vertices[itemTriangles[triangleBase + 2]].Position);
                previewTriangles.Add(new WorkspacePreviewTriangle(
                    ToPoint(first),
                    ToPoint(second),
                    ToPoint(third),
                    objectIndex,
                    activePlate.SelectedObjectIds.Contains(item.Id),
                    sourceTriangleIndex));
            }

            remainingBudget -= itemBudget;
            remainingTriangles -= itemTotalTriangles;
        }

        WorkspaceModifierSnapshot[] modifiers = CreateModifierSnapshots(activePlate);
        WorkspaceSeamAnchor[] seamAnchors = activePlate.SeamAnchors.ToArray();
        WorkspaceSurfaceMark[] surfaceMarks = activePlate.SurfaceMarks.ToArray();
        WorkspaceFacePaint[] facePaints = activePlate.FacePaints.ToArray();
        // Hidden items are included here for the analyzers, but the snapshot only exposes
        // `visibleRenderMeshes`.
        WorkspaceRenderMesh[] renderMeshes = activePlate.Items
            .Select(item => new WorkspaceRenderMesh(
                item.Id,
                item.Name,
                item.Mesh,
                item.SourceBounds,
                item.Transform,
                activePlate.SelectedObjectIds.Contains(item.Id)))
            .ToArray();
        HashSet<Guid> visibleObjectIds = activePlate.Items
            .Where(item => item.IsVisible)
            .Select(item => item.Id)
            .ToHashSet();
        WorkspaceRenderMesh[] visibleRenderMeshes = renderMeshes
            .Where(item => visibleObjectIds.Contains(item.ObjectId))
            .ToArray();
        Dictionary<Guid, ModelBounds> objectBounds = objects.ToDictionary(item => item.Id, item => item.Bounds);
        // Display-only snapshots use new analyzer instances instead of the service's shared ones.
        // The flag argument is true for display-only snapshots or while `_interactiveStartState`
        // is set.
        IReadOnlyList<WorkspaceObjectOverlap> checkedOverlaps =
            (displayOnly
                ? new WorkspaceObjectCollisionAnalyzer(_loadPolicy)
                : _collisionAnalyzer)
            .Analyze(renderMeshes, objectBounds, displayOnly || _interactiveStartState is not null, cancellationToken);
        // The build-volume analyzer's flag is also set when any overlap reported a resource error.
        IReadOnlyList<WorkspaceBuildVolumeViolation> checkedBuildVolumeViolations =
            (displayOnly
                ? new WorkspaceBuildVolumeViolationAnalyzer()
                : _buildVolumeViolationAnalyzer)
            .Analyze(
                renderMeshes,
                objectBounds,
                _buildVolume,
                displayOnly || _interactiveStartState is not null || checkedOverlaps.Any(overlap => overlap.ResourceError is not null),
                cancellationToken);
        WorkspaceValidation validation = Validate(objects, modifiers, surfaceMarks, checkedOverlaps);
        // The active plate reuses the objects, modifiers and validation computed above. Every
        // other plate builds its own and is validated without overlap results.
        WorkspacePlateSummary[] plates = _plates.Select(plate =>
        {
            List<ModelWorkspaceObject> plateObjects = plate.Id == activePlate.Id ? objects : CreateObjectSnapshots(plate);
            WorkspaceModifierSnapshot[] plateModifiers =
                plate.Id == activePlate.Id ? modifiers : CreateModifierSnapshots(plate);
            return new WorkspacePlateSummary(
                plate.Id,
                plate.Name,
                plateObjects.Count,
                plateObjects.Sum(item => item.TriangleCount),
                plate.Id == activePlate.Id,
                plate.Id == activePlate.Id
                    ? validation
                    : Validate(plateObjects, plateModifiers, plate.SurfaceMarks));
        }).ToArray();
        // The truncation flag is true when fewer preview triangles were sampled than the visible
        // total. Group member lists are copied into new arrays, so the snapshot does not share the
        // plate's collections.
        return new ModelWorkspaceSnapshot(
            _buildVolume,
            objects,
            activePlate.SelectedObjectId,
            previewTriangles,
            previewTriangles.Count < totalVisibleTriangles,
            validation,
            plates,
            activePlate.Id,
            modifiers,
            seamAnchors,
            surfaceMarks,
            facePaints,
            visibleRenderMeshes,
            activePlate.Items
                .Where(item => activePlate.SelectedObjectIds.Contains(item.Id))
                .Select(item => item.Id)
                .ToArray(),
            activePlate.Groups.Select(group => group with { MemberObjectIds = group.MemberObjectIds.ToArray() }).ToArray())
            {
                // Status checks run in order: Pending for a display-only snapshot that has
                // objects, then ResourceInsufficient if any overlap has a resource error, then
                // Passed or Failed from validation.
                ObjectOverlaps = checkedOverlaps,
                BuildVolumeViolations = checkedBuildVolumeViolations,
                CheckStatus = displayOnly && objects.Count > 0
                    ? WorkspaceCheckStatus.Pending
                    : checkedOverlaps.Any(overlap => overlap.ResourceError is not null)
                        ? WorkspaceCheckStatus.ResourceInsufficient
                        : validation.Fits ? WorkspaceCheckStatus.Passed : WorkspaceCheckStatus.Failed
            };
    }

    public async Task<string> ExportSliceInputAsync(
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        return await ExportPlateSliceInputAsync(_activePlateId, destinationPath, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Throws for an empty plate. A plate that fails validation is stopped by EnsureFits before any
    /// mesh work starts. The transform and STL encoding run on the thread pool. The token given to
    /// Task.Run can only stop that work before it starts. The bytes are written through
    /// DurableAtomicFile, and the full path is returned.
    /// </summary>
    public async Task<string> ExportPlateSliceInputAsync(
        Guid plateId,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        WorkspacePlate plate = GetPlate(plateId);
        if (plate.Items.Count == 0)
        {
            throw new InvalidOperationException($"Plate“{plate.Name}”为空。");
        }

        ModelWorkspaceSnapshot snapshot = CreateSnapshot(plate);
        if (!snapshot.Validation.Fits)
        {
            snapshot.Validation.EnsureFits();
        }

        CadMeshData transformed = await Task.Run(
            () => CreateTransformedMesh(plate.Items),
            cancellationToken).ConfigureAwait(false);
        StlExportResult stl = await Task.Run(
            () => ExportSliceMesh(transformed),
            cancellationToken).ConfigureAwait(false);
        string fullPath = Path.GetFullPath(destinationPath);
        await DurableAtomicFile.WriteBytesAsync(fullPath, stl.Data, cancellationToken).ConfigureAwait(false);
        return fullPath;
    }

    public async Task<IReadOnlyList<WorkspaceSliceObject>> ExportSliceObjectsAsync(
        string destinationDirectory,
        CancellationToken cancellationToken = default,
        bool preserveMaterialFaceAnnotations = false,
        bool preserveSourceTopology = false)
    {
        // Runs the per-plate export for the active plate, passing all options through unchanged.
        return await ExportPlateSliceObjectsAsync(
                _activePlateId,
                destinationDirectory,
                cancellationToken,
                preserveMaterialFaceAnnotations,
                preserveSourceTopology)
            .ConfigureAwait(false);
    }
}
