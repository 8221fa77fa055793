/*
 * Builds and refreshes the scene content drawn around the models in the GPU workspace preview: the
 * build plate, and a feature group holding modifier boxes, surface marks, accents, overlap and
 * build-volume overlays, seam anchors, measurement, cut plane, selection and prime tower.
 * UpdateBuildPlate rebuilds the plate only when the volume, origin mode or printer name changed.
 * RebuildFeatures disposes the previous feature group and the meshes it tracks, then recreates
 * every node from the snapshot. Face paint lives in separate chunked batches attached directly to
 * the scene root, so unchanged chunks survive a feature rebuild. Both entry points return early
 * while any material they use is still null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Avalonia.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using Vector3 = System.Numerics.Vector3;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    private void UpdateBuildPlate(BuildVolume volume, WorkspaceCoordinateOriginMode coordinateOriginMode)
    {
        // While any material is missing nothing is drawn, and the rendered-state fields stay
        // unchanged, so a later call retries the full build.
        if (_sceneView is null ||
            _plateMaterial is null ||
            _gridMaterial is null ||
            _majorGridMaterial is null ||
            _buildVolumeCageMaterial is null ||
            _plateAxisXMaterial is null ||
            _plateAxisYMaterial is null)
        {
            return;
        }
        // The printer name is part of the cache key because the plate descriptor is built from it
        // as well as from the volume and origin mode.
        if (_renderedBuildVolume == volume &&
            _renderedCoordinateOriginMode == coordinateOriginMode &&
            string.Equals(_renderedPrinterDisplayName, PrinterDisplayName, StringComparison.Ordinal))
        {
            return;
        }
        if (_buildPlateRoot is not null)
        {
            // The rotation presentation wrapping the old plate is restored before that plate is
            // removed and disposed; a new one is made for the new plate below.
            _rotationPlatePresentation?.Restore();
            _sceneView!.Scene.RootNode.Remove(_buildPlateRoot);
            _buildPlateRoot.Dispose();
        }

        _buildPlateRoot = new GroupNode("Build plate") { IsHitTestVisible = false };
        var descriptor = BuildPlateVisual.CreateDescriptor(volume, PrinterDisplayName, coordinateOriginMode);
        BuildPlateVisual.PopulateGpuPlate(
            _buildPlateRoot,
            _sceneView!.Scene,
            descriptor,
            _plateMaterial!,
            _gridMaterial!,
            _majorGridMaterial!,
            _buildVolumeCageMaterial!,
            _plateAxisXMaterial!,
            _plateAxisYMaterial!,
            _sceneView.SceneView);
        _sceneView.Scene.RootNode.Add(_buildPlateRoot);
        // The new presentation is bound to the new plate root, and UpdateRotationPresentation then
        // applies the current rotation state to it.
        _rotationPlatePresentation = new RotationPlatePresentation(_sceneView.Scene, _buildPlateRoot);
        UpdateRotationPresentation();
        // The rendered keys are recorded only after the plate is in the scene, so an early return
        // above never marks a plate as current.
        _renderedBuildVolume = volume;
        _renderedCoordinateOriginMode = coordinateOriginMode;
        _renderedPrinterDisplayName = PrinterDisplayName;
    }

    private void RebuildFeatures(ModelWorkspaceSnapshot snapshot)
    {
        UpdateRotationPresentation();
        // Counts full feature rebuilds that happen while a drag gesture holds a transient
        // snapshot.
        if (_isDragging && _transientGestureSnapshot is not null)
            _transientFullFeatureRebuildCount++;
        if (_sceneView is null ||
            _modifierMaterial is null ||
            _supportMaterial is null ||
            _blockerMaterial is null ||
            _materialPaintMaterial is null ||
            _overlapMaterial is null ||
            _seamMaterial is null ||
            _measurementMaterial is null ||
            _cutPlaneMaterial is null ||
            _plugConnectorMaterial is null ||
            _dowelConnectorMaterial is null ||
            _snapConnectorMaterial is null)
        {
            return;
        }

        // Selection is cleared while _featureRoot still refers to the old group, so the selection
        // group is detached from it and disposed before the old group itself is disposed.
        ClearSelectionFeatures();

        if (_featureRoot is not null)
        {
            _sceneView.Scene.RootNode.Remove(_featureRoot);
            _featureRoot.Dispose();
        }
        // Meshes are tracked apart from their nodes and disposed explicitly here; the next rebuild
        // recreates whichever ones are still needed.
        _measurementLineMesh?.Dispose();
        _measurementLineMesh = null;

        foreach (var cutPlaneMesh in _cutPlaneMeshes)
            cutPlaneMesh.Dispose();
        _cutPlaneMeshes.Clear();

        foreach (var overlapMesh in _overlapMeshes)
            overlapMesh.Dispose();
        _overlapMeshes.Clear();
        foreach (var accentMesh in _accentMeshes)
            accentMesh.Dispose();
        _accentMeshes.Clear();
        foreach (var errorMesh in _buildVolumeViolationMeshes)
            errorMesh.Dispose();
        _buildVolumeViolationMeshes.Clear();
        // Error nodes are only forgotten here, not disposed.
        _workspaceErrorNodes.Clear();

        _featureRoot = new GroupNode("Workspace features") { IsHitTestVisible = true };
        // Features whose parent object has no render mesh in this snapshot are skipped by every
        // loop that checks this set.
        var visibleObjectIds = snapshot.RenderMeshes
            .Select(item => item.ObjectId)
            .ToHashSet();
        foreach (var modifier in snapshot.Modifiers)
        {
            if (!visibleObjectIds.Contains(modifier.ParentObjectId))
                continue;

            // The box is centred on the bounds midpoint, e.g. MinX 10 and MaxX 30 give X 20, then
            // converted to the Y-up scene frame.
            var workspaceCenter = new WorkspacePoint3(
                (modifier.Bounds.MinX + modifier.Bounds.MaxX) / 2d,
                (modifier.Bounds.MinY + modifier.Bounds.MaxY) / 2d,
                (modifier.Bounds.MinZ + modifier.Bounds.MaxZ) / 2d);
            var center = ToYUp(workspaceCenter);
            // Each extent is clamped to at least 0.1, so a flat modifier with Height 0 still gets
            // a box 0.1 thick.
            var size = new Vector3(
                (float)Math.Max(0.1, modifier.Bounds.Width),
                (float)Math.Max(0.1, modifier.Bounds.Height),
                (float)Math.Max(0.1, modifier.Bounds.Depth));

            var modifierNode = new BoxModelNode(center, size, _modifierMaterial, modifier.Name)
            {
                IsHitTestVisible = false
            };
            _featureRoot.Add(modifierNode);
        }

        foreach (var mark in snapshot.SurfaceMarks)
        {
            if (!visibleObjectIds.Contains(mark.ParentObjectId))
                continue;

            // Any other kind falls back to the blocker material.
            var material = mark.Kind switch
            {
                WorkspaceSurfaceMarkKind.SupportEnforcer => _supportMaterial,
                WorkspaceSurfaceMarkKind.SupportBlocker => _blockerMaterial,
                WorkspaceSurfaceMarkKind.MaterialExtruder => _materialPaintMaterial,
                _ => _blockerMaterial
            };
            // The sphere radius is clamped to 0.7 through 5: radius 0.2 becomes 0.7, 12 becomes 5,
            // 3 stays 3.
            _featureRoot.Add(new SphereModelNode(
                ToYUp(mark.Position),
                (float)Math.Max(0.7, Math.Min(mark.Radius, 5d)),
                material,
                mark.Kind.ToString())
            { IsHitTestVisible = false });
        }

        // Face paint is synchronized into its own scene-root batches, not into _featureRoot, so it
        // is not torn down with the feature group.
        SynchronizeFacePaintOverlays(snapshot);
        AddTemplateAccentOverlays(_featureRoot, snapshot);
        AddObjectOverlapOverlays(_featureRoot, snapshot);
        AddBuildVolumeViolationOverlays(_featureRoot, snapshot);

        foreach (var seam in snapshot.SeamAnchors)
        {
            if (!visibleObjectIds.Contains(seam.ParentObjectId))
                continue;

            var center = ToYUp(new WorkspacePoint3(seam.X, seam.Y, seam.Z));
            _featureRoot.Add(new SphereModelNode(center, 1.8f, _seamMaterial, "Seam anchor")
            {
                IsHitTestVisible = false
            });
        }

        if (Measurement is { } measurement)
        {
            var start = ToYUp(measurement.Start);
            _featureRoot.Add(new SphereModelNode(start, 1.4f, _measurementMaterial, "Measurement start")
            {
                IsHitTestVisible = false
            });

            if (measurement.End is { } end)
            {
                var endPoint = ToYUp(end);
                _featureRoot.Add(new SphereModelNode(endPoint, 1.4f, _measurementMaterial, "Measurement end")
                {
                    IsHitTestVisible = false
                });

                // The line is skipped when the two points coincide within 0.001 units (squared
                // distance 1e-6), leaving only the sphere markers.
                if (Vector3.DistanceSquared(start, endPoint) > 0.000001f)
                {
                    // The tube mesh is kept in a field so the next rebuild disposes it.
                    _measurementLineMesh = MeshFactory.CreateTubeMeshAlongPath(
                        new[] { start, endPoint },
                        0.45f,
                        false,
                        false,
                        8,
                        null,
                        false,
                        "Measurement line");
                    _featureRoot.Add(new MeshModelNode(_measurementLineMesh, _measurementMaterial, "Measurement line")
                    {
                        IsHitTestVisible = false
                    });
                }
            }
        }

        if (CutPlanePreview is { } cutPlane)
        {
            AddCutPlanePreview(_featureRoot, cutPlane);
        }

        // Selection nodes go into _featureRoot, which must already exist here, and are added
        // before the group reaches the scene.
        RebuildSelectionFeatures(snapshot);

        if (PrimeTowerPreview is { } primeTower && _primeTowerMaterial is not null)
        {
            // X and Y are the tower's corner, so the centre adds half the width and depth, e.g. X
            // 10 and Width 20 give 20; the Z centre at Height / 2 places the box's base at zero.
            _featureRoot.Add(new BoxModelNode(ToYUp(new WorkspacePoint3(
                        primeTower.X + primeTower.Width / 2d,
                        primeTower.Y + primeTower.Depth / 2d,
                        primeTower.Height / 2d)),
                    new Vector3((float)primeTower.Width, (float)primeTower.Height, (float)primeTower.Depth),
                    _primeTowerMaterial,
                    "Prime tower preview")
            { IsHitTestVisible = false });
        }

        // The group is attached to the scene only after it has been fully populated.
        _sceneView.Scene.RootNode.Add(_featureRoot);
        UpdateRotationEntryControls();
    }

    /// <summary>
    /// Also usable on its own to refresh just the selection; with no visible selected object the
    /// selection stays empty and its bounds null.
    /// </summary>
    private void RebuildSelectionFeatures(ModelWorkspaceSnapshot snapshot)
    {
        ClearSelectionFeatures();
        if (_featureRoot is null || GetVisibleSelectedObject(snapshot) is null)
            return;
        var bounds = OrcaViewportInteractionPolicy.CalculateSelectionBounds(snapshot);
        _selectionRoot = new GroupNode("Workspace selection") { IsHitTestVisible = true };
        AddSelectionCorners(_selectionRoot, bounds);
        AddSelectionGizmo(_selectionRoot, snapshot, bounds);
        _featureRoot.Add(_selectionRoot);
        _selectionFeatureBounds = bounds;
    }

    /// <summary>
    /// Repeated calls do nothing more once the selection group is gone; gizmo meshes and their axis
    /// map are dropped together with the group.
    /// </summary>
    private void ClearSelectionFeatures()
    {
        if (_selectionRoot is not null)
        {
            _featureRoot?.Remove(_selectionRoot);
            _selectionRoot.Dispose();
            _selectionRoot = null;
        }
        foreach (var mesh in _gizmoMeshes)
            mesh.Dispose();
        _gizmoMeshes.Clear();
        _gizmoNodeAxes.Clear();
        _selectionFeatureBounds = null;
    }

    /// <summary>
    /// Paint records are grouped per object into chunks of 512 triangle indices (triangle 1300
    /// falls in chunk 2), and a chunk is rebuilt only if its mesh reference, transform, section
    /// percent or paint sequence changed.
    /// </summary>
    private void SynchronizeFacePaintOverlays(ModelWorkspaceSnapshot snapshot)
    {
        if (_sceneView is null) return;
        var stopwatch = Stopwatch.StartNew();
        const int ChunkSize = 512;
        var rebuilt = 0;
        // The palette string acts as a key: when the filament colours change, every batch and
        // paint material is disposed, so all chunks rebuild with new materials.
        var palette = string.Join(";", FilamentColors ?? Array.Empty<string>());
        if (palette != _paintPalette)
        {
            ClearFacePaintBatches();
            foreach (var material in _filamentPaintMaterials.Values)
                material.Dispose();
            _filamentPaintMaterials.Clear();
            _paintPalette = palette;
        }
        var live = new HashSet<(Guid, int)>();
        foreach (var group in snapshot.FacePaints.GroupBy(paint => (paint.ParentObjectId, paint.TriangleIndex / ChunkSize)))
        {
            var renderMesh = snapshot.RenderMeshes.FirstOrDefault(item => item.ObjectId == group.Key.ParentObjectId);
            // Chunks of objects without a render mesh are not marked live, so their old batches
            // are removed after the loop.
            if (renderMesh is null) continue;
            live.Add(group.Key);
            var paints = group.ToArray();
            if (_facePaintBatches.TryGetValue(group.Key, out var existing) &&
                ReferenceEquals(existing.Source.Mesh, renderMesh.Mesh) &&
                existing.Source.Transform == renderMesh.Transform &&
                existing.Section == SectionViewPercent &&
                existing.Paints.SequenceEqual(paints))
            {
                // A reused batch keeps its meshes but has any transform on its root cleared.
                existing.Root.Transform = null;
                continue;
            }
            RemoveFacePaintBatch(group.Key);
            rebuilt++;
            var root = new GroupNode("Workspace paint chunk") { IsHitTestVisible = false };
            var meshes = new List<StandardMesh>();
            // The batch is registered before its meshes exist; the list is shared by reference and
            // filled by the loop below.
            _facePaintBatches[group.Key] = new FacePaintBatch(renderMesh, paints, SectionViewPercent, root, meshes);
            _sceneView.Scene.RootNode.Add(root);
            // Within a chunk, triangles are split by paint kind and extruder so each overlay mesh
            // uses one material.
            foreach (var part in EnumeratePaintedTriangles(renderMesh, paints).ToArray().GroupBy(part => (part.Paint.Kind, part.Paint.ExtruderIndex)))
            {
                var bounds = snapshot.Objects.FirstOrDefault(item => item.Id == renderMesh.ObjectId)?.Bounds;
                var overlay = CreateFacePaintMesh(renderMesh, bounds, SectionViewPercent, part.ToArray());
                if (overlay is null) continue;
                meshes.Add(overlay);
                // The node name shows a 1-based tool number: extruder index 0 becomes T1.
                root.Add(new MeshModelNode(overlay,
                    FacePaintMaterial(part.Key.Kind, part.Key.ExtruderIndex),
                    $"Face paint {part.Key.Kind} T{part.Key.ExtruderIndex + 1}")
                { IsHitTestVisible = false, Transform = new MatrixTransform(CreateYUpTransform(renderMesh)) });
            }
        }
        // Keys are copied first because RemoveFacePaintBatch removes entries from the dictionary
        // being read.
        foreach (var removed in _facePaintBatches.Keys.Where(key => !live.Contains(key)).ToArray())
            RemoveFacePaintBatch(removed);
        // A diagnostics record is reported only when at least one chunk was rebuilt.
        if (rebuilt > 0)
            GpuRuntimeDiagnostics.Report($"MATERIAL_PAINT_PREVIEW|records={snapshot.FacePaints.Count}|rebuiltChunks={rebuilt}|totalChunks={_facePaintBatches.Count}|milliseconds={stopwatch.Elapsed.TotalMilliseconds:0.###}");
    }

    /// <summary>
    /// A missing key does nothing; otherwise the batch root is detached from the scene and disposed
    /// along with every mesh it owns.
    /// </summary>
    private void RemoveFacePaintBatch((Guid ObjectId, int Chunk) key)
    {
        if (!_facePaintBatches.Remove(key, out var batch)) return;
        _sceneView?.Scene.RootNode.Remove(batch.Root);
        batch.Root.Dispose();
        foreach (var mesh in batch.Meshes) mesh.Dispose();
    }

    private void ClearFacePaintBatches()
    {
        foreach (var key in _facePaintBatches.Keys.ToArray())
            RemoveFacePaintBatch(key);
    }

    /// <summary>
    /// Guide meshes get no accents; each other mesh can add one overlay for its single accent set
    /// plus one per non-empty accent layer.
    /// </summary>
    private void AddTemplateAccentOverlays(
        GroupNode root,
        ModelWorkspaceSnapshot snapshot)
    {
        foreach (var renderMesh in snapshot.RenderMeshes)
        {
            if (renderMesh.IsGuide)
                continue;

            if (renderMesh.AccentTriangles is { Count: > 0 } accentTriangles &&
                renderMesh.AccentColorHex is { } accentColor)
                AddTemplateAccentOverlay(root, snapshot, renderMesh, accentTriangles, accentColor);

            foreach (var layer in renderMesh.AccentLayers ?? Array.Empty<WorkspaceAccentLayer>())
            {
                if (layer.Triangles.Count == 0)
                    continue;
                AddTemplateAccentOverlay(root, snapshot, renderMesh, layer.Triangles, layer.ColorHex);
            }
        }
    }

    private void AddTemplateAccentOverlay(
        GroupNode root,
        ModelWorkspaceSnapshot snapshot,
        WorkspaceRenderMesh renderMesh,
        IReadOnlyList<int> triangles,
        string colorHex)
    {
        // A colour string that does not parse adds no overlay and no material.
        if (!Avalonia.Media.Color.TryParse(colorHex, out var color))
            return;
        var bounds = snapshot.Objects.FirstOrDefault(item => item.Id == renderMesh.ObjectId)?.Bounds;
        var overlay = CreateTriangleOverlayMesh(
            renderMesh,
            bounds,
            SectionViewPercent,
            triangles,
            "Template accent");
        if (overlay is null)
            return;
        // The mesh is tracked so the next full feature rebuild disposes it.
        _accentMeshes.Add(overlay);
        // Materials are cached by the exact colour string, so strings differing only in letter
        // case get separate materials; channels are scaled to 0 through 1, e.g. 255 becomes 1.
        if (!_accentMaterials.TryGetValue(colorHex, out var material))
        {
            material = CreateModelMaterial(
                new Color4(color.R / 255f, color.G / 255f, color.B / 255f, 1f),
                "Template accent");
            _accentMaterials[colorHex] = material;
        }

        root.Add(new MeshModelNode(overlay, material, "Template accent")
        {
            IsHitTestVisible = false,
            Transform = new MatrixTransform(CreateYUpTransform(renderMesh))
        });
    }
}
