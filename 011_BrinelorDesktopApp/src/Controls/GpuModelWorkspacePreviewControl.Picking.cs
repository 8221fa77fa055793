/*
 * Cancels in-progress pointer gestures from the keyboard, sets up the camera and its preset views,
 * keeps lights and below-plate transparency in step with the camera, and mirrors each workspace
 * snapshot into the GPU scene graph. SynchronizeScene compares the snapshot's render meshes with
 * cached render entries keyed by object id. It rebuilds a node when its source mesh or geometry
 * key changes, and swaps only the material when its style key changes. During interaction previews
 * it first tries a path that updates transforms only, and falls back to the full rebuild if that
 * fails. Camera changes run through OnCameraChanged, which raises CameraOrientationChanged unless
 * a preset is being applied.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using MatrixTransform = Telrabex.SharpEngine.Transformations.MatrixTransform;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    /// <summary>
    /// Tab is checked first. After that, Escape cancels one gesture in fixed priority: prime tower
    /// drag, box selection, camera gesture, pending object drag, then active drag. Because each
    /// branch returns, only the first active gesture is cancelled per key press.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        base.OnKeyDown(eventArgs);
        // The Alt modifier state is passed as the flag. Tab is marked handled only when a pick
        // cycle actually happened; otherwise the event stays unhandled.
        if (eventArgs.Key == Key.Tab && TryCycleBrepPick((eventArgs.KeyModifiers & KeyModifiers.Alt) != 0))
        {
            eventArgs.Handled = true;
            return;
        }

        if (_isPrimeTowerDragging && eventArgs.Key == Key.Escape)
        {
            _isPrimeTowerDragging = false;
            _dragStartOnPlane = null;
            _capturedPointer?.Capture(null);
            _capturedPointer = null;
            // The Cancelled phase carries the start coordinates saved when the drag began, so
            // listeners receive the tower's original position rather than the last dragged one.
            PrimeTowerMove?.Invoke(this, new WorkspacePrimeTowerMoveEventArgs(
                WorkspaceGizmoGesturePhase.Cancelled,
                _primeTowerStartX,
                _primeTowerStartY));
            eventArgs.Handled = true;
            return;
        }

        if (_isBoxSelecting && eventArgs.Key == Key.Escape)
        {
            // Box selection is ended with no end point and a false flag instead of being completed
            // at the pointer.
            CompleteBoxSelection(null, false);
            eventArgs.Handled = true;
            return;
        }

        if (_cameraInteraction.IsActive && eventArgs.Key == Key.Escape)
        {
            // The camera is put back to where the gesture began, and pending right-click,
            // empty-click and pick state is cleared together with pointer capture.
            RestoreCameraGestureStart();
            _cameraInteraction.Cancel();
            _rightClickPending = false;
            _emptyLeftClickPending = false;
            _observationPick = null;
            _rightClickObjectId = null;
            _capturedPointer?.Capture(null);
            _capturedPointer = null;
            eventArgs.Handled = true;
            return;
        }

        if (_isObjectDragPending && eventArgs.Key == Key.Escape)
        {
            // A pending drag has not started moving yet, so it is dropped along with its queued
            // exclusive selection and gizmo update, and all cached drag geometry is reset.
            _isObjectDragPending = false;
            _pendingExclusiveSelectionObjectId = null;
            _pendingGizmoUpdate = null;
            EndTransientGesturePreview(true);
            _dragStartOnPlane = null;
            _dragRotationGeometry = null;
            _dragSelectionPivot = null;
            _capturedPointer?.Capture(null);
            _capturedPointer = null;
            eventArgs.Handled = true;
            return;
        }

        if (_isDragging && eventArgs.Key == Key.Escape)
        {
            // A drag that is already active goes through the normal completion path with no end
            // point and the Cancelled phase.
            CompleteGesture(null, WorkspaceGizmoGesturePhase.Cancelled);
            eventArgs.Handled = true;
        }
    }

    private void ConfigureCamera()
    {
        if (_sceneView is null)
            return;

        // The engine controller's rotate, move, quick-zoom and wheel-zoom inputs are all disabled,
        // and smoothing is off. Camera motion is therefore left to this control's own gesture
        // handling.
        _camera = new TargetPositionCamera
        {
            Heading = -38f,
            Attitude = -34f,
            Distance = 280f,
            TargetPosition = new Vector3(50f, 20f, -50f),
            ShowCameraLight = ShowCameraLightType.Auto
        };
        // The handler is subscribed before the camera is assigned to the view, so every later
        // property change refreshes lights, transparency and dimensions.
        _camera.CameraChanged += OnCameraChanged;
        _sceneView.SceneView.Camera = _camera;
        UpdateStudioLightDirections();
        _cameraController = new PointerCameraController(_sceneView)
        {
            RotateCameraConditions = PointerAndKeyboardConditions.Disabled,
            MoveCameraConditions = PointerAndKeyboardConditions.Disabled,
            QuickZoomConditions = PointerAndKeyboardConditions.Disabled,
            PointerMoveThreshold = 4f,
            RotateAroundPointerPosition = false,
            UsePointerPositionForMovementSpeed = false,
            ZoomMode = CameraZoomMode.ViewCenter,
            IsPointerWheelZoomEnabled = false,
            CameraSmoothing = CameraController.CameraSmoothingPresets.Disabled
        };
    }

    private void SetCameraPreset(float heading, float attitude)
    {
        // Non-finite angles are ignored so that NaN or infinity never reaches the camera.
        if (_camera is null ||
            !float.IsFinite(heading) ||
            !float.IsFinite(attitude))
        {
            return;
        }

        _cameraInteraction.Cancel();
        // While this flag is set, OnCameraChanged does not raise CameraOrientationChanged for the
        // several changes made by heading, attitude and fitting. A single event is raised after
        // the block. The finally clause resets the flag even if fitting throws.
        _isApplyingCameraPreset = true;
        try
        {
            _camera.Heading = heading;
            _camera.Attitude = attitude;
            FitCameraToContent();
        }
        finally
        {
            _isApplyingCameraPreset = false;
        }

        // This is safe to call again after OnCameraChanged because it returns early when the
        // below-plate state has not changed.
        ApplyBelowPlateRendering();
        CameraOrientationChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnCameraChanged(object? sender, EventArgs eventArgs)
    {
        UpdateStudioLightDirections();
        ApplyBelowPlateRendering();
        UpdateRotationEntryControls();
        InvalidateDimensions();
        if (!_isApplyingCameraPreset)
            CameraOrientationChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateStudioLightDirections()
    {
        if (_camera is null ||
            _keyLight is null ||
            _fillLight is null ||
            _studioHighlightLight is null)
        {
            return;
        }

        // The lights are positioned relative to the camera, so their directions are recomputed on
        // every camera change.
        var lookDirection = _camera.GetLookDirection();
        var upDirection = _camera.GetUpDirection();
        // A zero look vector, or a look vector parallel to up (zero cross product), gives no
        // usable basis. In that case the lights keep their previous directions.
        if (lookDirection.LengthSquared() < 0.000001f ||
            Vector3.Cross(lookDirection, upDirection).LengthSquared() < 0.000001f)
        {
            return;
        }

        _keyLight.Direction = TorviNia.Rendering.Diagnostics.CadStudioMaterialPolicy.CalculateLightDirection(
            lookDirection,
            upDirection,
            LightRig.KeyLightOffset);
        _fillLight.Direction = TorviNia.Rendering.Diagnostics.CadStudioMaterialPolicy.CalculateLightDirection(
            lookDirection,
            upDirection,
            LightRig.FillLightOffset);
        _studioHighlightLight.Direction = TorviNia.Rendering.Diagnostics.CadStudioMaterialPolicy.CalculateHighlightDirection(
            lookDirection,
            upDirection,
            PlasticSettings);
    }

    private void ApplyBelowPlateRendering()
    {
        if (_camera is null ||
            _sceneView is null ||
            _plateMaterial is null ||
            _modelMaterial is null ||
            _selectedMaterial is null ||
            _overlapMaterial is null)
        {
            return;
        }

        // Positive attitude means the view is from below the plate. This only counts while the
        // plate is visible.
        var isBelowPlateView = _camera.Attitude > 0f && IsBuildPlateVisible;
        // Materials are rewritten only when the state flips, not on every camera move.
        if (_isBelowPlateView == isBelowPlateView)
            return;

        _isBelowPlateView = isBelowPlateView;
        _rotationPlatePresentation?.Restore();
        // Below the plate, the plate becomes nearly transparent and the models become partly
        // transparent so they can be seen through it.
        _plateMaterial.Opacity = isBelowPlateView ? 0.1f : 1f;
        _modelMaterial.Opacity = isBelowPlateView ? 0.58f : 1f;
        _selectedMaterial.Opacity = isBelowPlateView ? 0.68f : 1f;
        _overlapMaterial.Opacity = isBelowPlateView ? 0.82f : 1f;
        // Per-object materials scale their own base opacity by the same 0.58 factor. For example,
        // a base of 0.5 becomes 0.29. ResolveRenderMaterial applies the same rule to materials it
        // creates later.
        foreach (var entry in _renderEntries.Values.Where(static item => item.OwnedMaterial is not null))
        {
            entry.OwnedMaterial!.Opacity = isBelowPlateView
                ? entry.BaseOpacity * 0.58f
                : entry.BaseOpacity;
        }
        UpdateRotationPresentation();
        if (_gpuReady)
            _sceneView.RenderScene();
    }

    private void SynchronizeScene(ModelWorkspaceSnapshot snapshot)
    {
        // A lost device is handled before anything else, because no scene update can succeed on
        // it.
        if (_deviceLost || _sceneView?.GpuDevice?.IsLost == true)
        {
            HandleGpuDeviceLost();
            return;
        }

        // Nothing is synchronized when forced software rendering is on, or when the GPU is neither
        // ready nor still initializing.
        if (_sceneView is null ||
            _objectRoot is null ||
            _disposed ||
            DesktopRenderingPolicy.IsSoftwareRenderingForced ||
            (!_gpuReady && !_gpuInitializationInProgress))
        {
            return;
        }

        // Every geometry key used below must already have an entry in _preparedGeometry. The
        // indexer throws if one is missing.
        if (!EnsurePreparedGeometry(snapshot))
            return;

        const long supersamplingTriangleLimit = 250000L;
        // Supersampling is used only below the Professional tier and under 250000 total triangles.
        // For example, three meshes of 100000 triangles each total 300000, which gives 1, meaning
        // no supersampling. Professional also forces MSAA to 1.
        var desiredSupersampling = _displayQuality.Tier != DisplayQualityTier.Professional &&
                                   snapshot.RenderMeshes.Sum(static mesh => mesh.Mesh.TriangleIndices.Length / 3L) <
                                   supersamplingTriangleLimit
                                       ? _automaticSupersampling
                                       : 1f;
        _sceneView.MultisampleCount = _displayQuality.Tier == DisplayQualityTier.Professional ? 1 : _automaticMultisampling;
        // The sampling diagnostic is reported only when the supersampling value actually changes.
        if (_sceneView.SupersamplingCount != desiredSupersampling)
        {
            _sceneView.SupersamplingCount = desiredSupersampling;
            GpuRuntimeDiagnostics.Report(
                $"GPU_MODEL_SAMPLING|ssaa={desiredSupersampling}|msaa={_sceneView.MultisampleCount}|completeGeometry=True");
        }

        // A paint preview refreshes only the face paint overlays. Meshes, edges, the plate and
        // features are left as they were.
        if (snapshot.IsMaterialPaintPreview && _featureRoot is not null)
        {
            SynchronizeFacePaintOverlays(snapshot);
            if (_gpuReady)
                _sceneView.RenderScene();
            return;
        }

        // Leaving interaction preview reports how many frames took the fast path versus a full
        // rebuild, then resets both counters.
        if (!snapshot.IsInteractionPreview && _interactionPreviewActive)
        {
            GpuRuntimeDiagnostics.Report(
                $"MODEL_INTERACTION_SUMMARY|fastFrames={_interactionFastFrameCount}|fullFeatureRebuilds={_interactionFullRebuildCount}");
            _interactionPreviewActive = false;
            _interactionFastFrameCount = 0;
            _interactionFullRebuildCount = 0;
        }
        else if (snapshot.IsInteractionPreview)
        {
            _interactionPreviewActive = true;
            // A fast-path failure falls through to the full rebuild below and is counted as one.
            if (TrySynchronizeInteractionPreview(snapshot))
            {
                _interactionFastFrameCount++;
                return;
            }

            _interactionFullRebuildCount++;
        }

        var currentIds = snapshot.RenderMeshes.Select(static item => item.ObjectId).ToHashSet();
        var shouldFitCamera = NeedsCameraFitFor(snapshot);
        // Guid.Empty marks the side of an overlap that is not highlighted, and it is filtered out.
        // Build volume violations that flag the whole object are added to the same set, so they
        // also use the overlap material.
        var overlapIds = snapshot.ObjectOverlaps
            .SelectMany(static overlap => new[]
            {
                overlap.HighlightFirstObject ? overlap.FirstObjectId : Guid.Empty,
                overlap.HighlightSecondObject ? overlap.SecondObjectId : Guid.Empty
            })
            .Where(static id => id != Guid.Empty)
            .ToHashSet();
        overlapIds.UnionWith(snapshot.BuildVolumeViolations
            .Where(static violation => violation.HighlightWholeObject)
            .Select(static violation => violation.ObjectId));

        // ToArray snapshots the stale keys first, because RemoveRenderEntry changes the dictionary
        // being enumerated.
        foreach (var staleId in _renderEntries.Keys.Where(id => !currentIds.Contains(id)).ToArray())
            RemoveRenderEntry(staleId);

        foreach (var renderMesh in snapshot.RenderMeshes)
        {
            var isOverlap = overlapIds.Contains(renderMesh.ObjectId);
            var styleKey = CreateRenderStyleKey(renderMesh, isOverlap);
            // An entry is rebuilt when the snapshot carries a different mesh instance (compared by
            // reference) or when the geometry key differs, since that key depends on the bounds
            // and the section percentage.
            if (_renderEntries.TryGetValue(renderMesh.ObjectId, out var entry) &&
                (!ReferenceEquals(entry.SourceMesh, renderMesh.Mesh) ||
                 entry.GeometryKey != GetGeometryKey(
                     renderMesh,
                     snapshot.Objects.FirstOrDefault(item => item.Id == renderMesh.ObjectId)?.Bounds,
                     SectionViewPercent)))
            {
                RemoveRenderEntry(renderMesh.ObjectId);
                entry = null;
            }

            if (entry is null)
            {
                var stopwatch = Stopwatch.StartNew();
                var bounds = snapshot.Objects
                    .FirstOrDefault(item => item.Id == renderMesh.ObjectId)?.Bounds;
                var geometryKey = GetGeometryKey(renderMesh, bounds, SectionViewPercent);
                var mesh = CreateStandardMesh(
                    renderMesh,
                    _preparedGeometry[geometryKey],
                    out var vertexCount,
                    out var renderIndices);
                GpuRuntimeDiagnostics.Report(
                    $"MODEL_MESH_READY|name={renderMesh.Name}|triangles={renderMesh.Mesh.TriangleIndices.Length / 3}|sourceVertices={renderMesh.Mesh.Vertices.Length}|renderVertices={vertexCount}|milliseconds={stopwatch.ElapsedMilliseconds}");
                var material = ResolveRenderMaterial(renderMesh, isOverlap, out var ownedMaterial, out var baseOpacity);
                var node = new MeshModelNode(
                    mesh,
                    material,
                    renderMesh.Name);
                _objectRoot.Add(node);
                entry = new RenderEntry(
                    renderMesh.Mesh,
                    mesh,
                    node,
                    renderIndices,
                    styleKey,
                    ownedMaterial,
                    baseOpacity,
                    geometryKey);
                _renderEntries[renderMesh.ObjectId] = entry;
                // This reverse map lets a scene node be resolved back to its object id.
                _nodeObjectIds[node] = renderMesh.ObjectId;
            }
            else if (!string.Equals(entry.StyleKey, styleKey, StringComparison.Ordinal))
            {
                // A style change only swaps the material. The new material is assigned before the
                // old owned one is disposed, so the node never refers to a disposed material. The
                // record copy must be stored back into the dictionary.
                var material = ResolveRenderMaterial(renderMesh, isOverlap, out var ownedMaterial, out var baseOpacity);
                entry.Node.Material = material;
                entry.OwnedMaterial?.Dispose();
                entry = entry with
                {
                    StyleKey = styleKey,
                    OwnedMaterial = ownedMaterial,
                    BaseOpacity = baseOpacity
                };
                _renderEntries[renderMesh.ObjectId] = entry;
            }

            // The transform is reapplied on every sync, because placement can change while the
            // geometry and style stay the same.
            entry.Node.Transform = new MatrixTransform(
                CreateYUpTransform(renderMesh));
        }

        SynchronizeFeatureEdges(snapshot);
        UpdateBuildPlate(snapshot.BuildVolume, snapshot.CoordinateOriginMode);
        RebuildFeatures(snapshot);

        // Fitting runs after all nodes, the plate and features are updated, so the fit sees the
        // new content.
        if (shouldFitCamera)
        {
            MarkCameraFitContent(snapshot);
            FitCameraToContent();
        }

        // This counts the prepared display geometry, which can differ from the source mesh. For
        // example, 1200 indices give 400 triangles.
        _synchronizedDisplayTriangles = snapshot.RenderMeshes.Sum(mesh =>
            _preparedGeometry[GetGeometryKey(
                mesh,
                snapshot.Objects.FirstOrDefault(item => item.Id == mesh.ObjectId)?.Bounds,
                SectionViewPercent)].Geometry.TriangleIndices.Length / 3L);
        _synchronizedSnapshot = snapshot;
        RequestSurfaceDiagnostic();
        RequestGeometryVisuals();
        if (_gpuReady)
            _sceneView.RenderScene();
    }

    private bool TrySynchronizeInteractionPreview(ModelWorkspaceSnapshot snapshot)
    {
        // The fast path requires the same number of entries, and each snapshot mesh must match an
        // entry with the same mesh instance. Any added, removed or replaced mesh returns false and
        // forces a full rebuild.
        if (_sceneView is null ||
            _renderEntries.Count != snapshot.RenderMeshes.Count ||
            snapshot.RenderMeshes.Any(renderMesh =>
                !_renderEntries.TryGetValue(renderMesh.ObjectId, out var entry) ||
                !ReferenceEquals(entry.SourceMesh, renderMesh.Mesh)))
        {
            return false;
        }

        foreach (var renderMesh in snapshot.RenderMeshes)
        {
            var entry = _renderEntries[renderMesh.ObjectId];
            entry.Node.Transform = new MatrixTransform(CreateYUpTransform(renderMesh));
            // Face paint batches are keyed by a tuple whose first item is the object id. Their
            // nodes must follow the object's transform too.
            foreach (var batch in _facePaintBatches
                         .Where(pair => pair.Key.Item1 == renderMesh.ObjectId)
                         .Select(static pair => pair.Value))
            {
                foreach (var node in batch.Root)
                {
                    node.Transform = new MatrixTransform(CreateYUpTransform(renderMesh));
                }
            }
        }

        SynchronizeFeatureEdgeTransforms();
        SynchronizeInteractionSelection(snapshot);
        SynchronizeGeometryVisualTransforms(snapshot);
        UpdateRotationEntryControls();
        _synchronizedSnapshot = snapshot;
        if (_gpuReady)
            _sceneView.RenderScene();
        return true;
    }

    private void SynchronizeInteractionSelection(ModelWorkspaceSnapshot snapshot)
    {
        // If no selected object is visible, the selection overlays are cleared.
        if (GetVisibleSelectedObject(snapshot) is null)
        {
            ClearSelectionFeatures();
            return;
        }

        var bounds = OrcaViewportInteractionPolicy.CalculateSelectionBounds(snapshot);
        // If the selection box only moved, the existing selection overlay is translated by the
        // difference between centers instead of being rebuilt. For example, an X center moving
        // from 10 to 15 shifts it by 5 along CAD X before conversion to Y-up.
        if (_selectionRoot is not null &&
            _selectionFeatureBounds is { } originalBounds &&
            AreSameSize(originalBounds, bounds))
        {
            var cadTranslation = new Vector3(
                (float)(GetCenterX(bounds) - GetCenterX(originalBounds)),
                (float)(GetCenterY(bounds) - GetCenterY(originalBounds)),
                (float)(GetCenterZ(bounds) - GetCenterZ(originalBounds)));
            var yUpTranslation = CadCoordinateSystem.CadMatrixToYUp(
                Matrix4x4.CreateTranslation(cadTranslation));
            _selectionRoot.Transform = new MatrixTransform(yUpTranslation);
            return;
        }

        RebuildSelectionFeatures(snapshot);
    }

    private static bool AreSameSize(ModelBounds first, ModelBounds second)
    {
        // Each of width, depth and height may differ by at most 0.0001 to count as the same size.
        const double tolerance = 0.0001;
        return Math.Abs(first.Width - second.Width) <= tolerance &&
               Math.Abs(first.Depth - second.Depth) <= tolerance &&
               Math.Abs(first.Height - second.Height) <= tolerance;
    }

    private static double GetCenterX(ModelBounds bounds) => (bounds.MinX + bounds.MaxX) / 2d;

    private static double GetCenterY(ModelBounds bounds) => (bounds.MinY + bounds.MaxY) / 2d;

    private static double GetCenterZ(ModelBounds bounds) => (bounds.MinZ + bounds.MaxZ) / 2d;

    private static string CreateRenderStyleKey(WorkspaceRenderMesh renderMesh, bool isOverlap)
    {
        // The key is compared ordinally to detect style changes. Opacity is formatted to four
        // decimals, so changes smaller than that do not create a new material. Booleans appear as
        // True or False, and the invariant culture keeps the format fixed.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{isOverlap}|{renderMesh.Selected}|{renderMesh.IsGuide}|{renderMesh.Opacity:F4}|{renderMesh.BaseColorHex}");
    }

    private StandardMaterial? ResolveRenderMaterial(
        WorkspaceRenderMesh renderMesh,
        bool isOverlap,
        out StandardMaterial? ownedMaterial,
        out float baseOpacity)
    {
        ownedMaterial = null;
        baseOpacity = 1f;
        // Overlap highlighting takes precedence over selection and custom color. Shared materials
        // return a null ownedMaterial, so they are never disposed per entry.
        if (isOverlap)
            return _overlapMaterial;

        // A missing or unparseable color falls back to the shared selected or model material, with
        // base opacity left at 1.
        if (string.IsNullOrWhiteSpace(renderMesh.BaseColorHex) ||
            !Color.TryParse(renderMesh.BaseColorHex, out var baseColor))
        {
            return renderMesh.Selected ? _selectedMaterial : _modelMaterial;
        }

        // Opacity is clamped to the range 0 to 1, and guides are reduced to 30 percent. For
        // example, 1.4 clamps to 1, a guide gives 0.3, and the below-plate view then gives 0.174.
        baseOpacity = (float)(Math.Clamp(renderMesh.Opacity, 0d, 1d) * (renderMesh.IsGuide ? 0.3d : 1d));
        // Byte channels are scaled into the 0 to 1 range with alpha fixed at 1. Transparency is
        // controlled only through the material's Opacity.
        ownedMaterial = CreateModelMaterial(
            new Color4(baseColor.R / 255f, baseColor.G / 255f, baseColor.B / 255f, 1f),
            $"CAD_{renderMesh.ObjectId:N}");
        ownedMaterial.Opacity = _isBelowPlateView ? baseOpacity * 0.58f : baseOpacity;
        return ownedMaterial;
    }
}
