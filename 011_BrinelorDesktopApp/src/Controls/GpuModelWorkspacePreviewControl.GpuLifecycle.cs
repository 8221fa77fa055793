/*
 * Ends transient drag gestures, hides workspace error visuals while a gesture is in progress,
 * reacts to GPU device failure or loss, and tears down every GPU scene resource, alongside small
 * mesh, material and geometry helpers. A gesture's error suppression starts from one snapshot:
 * error nodes are hidden and whole-object error materials are swapped, and each swap is recorded
 * so the release path can undo it and dispose any preview material it created. Ending or
 * cancelling a gesture, receiving a different committed snapshot, and scene disposal all go
 * through the same release method. Device loss is handled on the UI thread and only once, and
 * scene disposal caches its task so that repeated calls share one teardown.
 */
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Avalonia;
using Avalonia.Threading;
using TorviNia.Core.Models;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.App.Editor;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl
{
    /// <summary>
    /// Passing restore=true cancels the gesture and puts moved nodes back to their base CAD
    /// transforms. Passing false keeps the preview and asks the gesture state to wait for a formal
    /// snapshot. If End returns false in that case, suppression stays active until
    /// ReleaseWorkspaceErrorSuppressionForSnapshot sees a different committed snapshot.
    /// </summary>
    private void EndTransientGesturePreview(bool restore)
    {
        ReportRotationGuide(null, null);
        _gizmoFrameScheduler?.Cancel();
        var endedGesture = _workspaceErrorGestureState.End(waitForFormalSnapshot: !restore);
        if (restore || endedGesture)
        {
            ReleaseWorkspaceErrorSuppression();
        }
        if (restore)
        {
            // Each object moved during the gesture gets its base transform back. Its face-paint
            // batches, keyed by tuples whose first item is the object id, drop the transform they
            // carried during the gesture.
            foreach (var (objectId, cadTransform) in _transientBaseCadTransforms)
            {
                if (_renderEntries.TryGetValue(objectId, out var entry))
                {
                    SetTransientNodeTransform(entry.Node, cadTransform);
                }
                foreach (var batch in _facePaintBatches
                    .Where(pair => pair.Key.Item1 == objectId)
                    .Select(pair => pair.Value))
                {
                    batch.Root.Transform = null;
                }
            }
            if (_selectionRoot is not null)
            {
                _selectionRoot.Transform = null;
            }
            // A forced render is issued only when the GPU is ready. Otherwise the reset transforms
            // wait for the next regular render.
            if (_gpuReady)
            {
                _sceneView?.RenderScene(forceRender: true, forceUpdate: true);
            }
        }
        // The transient state is cleared whether or not the gesture was restored, so the next
        // gesture starts with no pivot, base transforms or frame timing.
        _transientGestureSnapshot = null;
        _transientGesturePivot = null;
        _transientBaseCadTransforms.Clear();
        _transientPostTransform = System.Numerics.Matrix4x4.Identity;
        _presentedGizmoUpdate = null;
        _transientLastPresentedTimestamp = 0L;
        // Rebuilds the feature visuals from the current Snapshot, so the gizmo matches the state
        // after the gesture.
        RefreshGizmoVisual();
    }

    /// <summary>
    /// Hides error visuals for the objects that the policy resolves from the selection and
    /// overlaps. The release path undoes both the hidden nodes and the material swaps recorded
    /// here.
    /// </summary>
    private void BeginWorkspaceErrorSuppression(
        ModelWorkspaceSnapshot snapshot)
    {
        // Release first so nested transient states cannot become visible.
        ReleaseWorkspaceErrorSuppression();
        // The count is reset after the release, so it covers only this gesture. It counts hidden
        // error nodes plus material swaps, and the gesture summary reports it.
        _transientHiddenWorkspaceErrorVisualCount = 0;
        _workspaceErrorSuppressionSourceSnapshot = snapshot;
        _suppressedWorkspaceErrorObjectIds.UnionWith(
            OrcaViewportInteractionPolicy.ResolveTransientWorkspaceErrorObjectIds(
                snapshot.SelectedObjectIds,
                snapshot.ObjectOverlaps));
        // Only error nodes of suppressed objects are hidden, and each hidden node adds one to the
        // count.
        foreach (var (objectId, nodes) in _workspaceErrorNodes)
        {
            if (!_suppressedWorkspaceErrorObjectIds.Contains(objectId))
            {
                continue;
            }
            foreach (var node in nodes)
            {
                node.SetVisibility(false);
                _transientHiddenWorkspaceErrorVisualCount++;
            }
        }
        // Objects highlighted as a whole get their normal material back for
        // the duration of the gesture; the original material is restored on release.
        var wholeObjectErrors = snapshot.ObjectOverlaps
            .SelectMany(overlap =>
                new[]
                {
                    overlap.HighlightFirstObject
                        ? overlap.FirstObjectId
                        : Guid.Empty,
                    overlap.HighlightSecondObject
                        ? overlap.SecondObjectId
                        : Guid.Empty
                })
            .Where(id => id != Guid.Empty)
            .ToHashSet();
        // Build-volume violations that highlight the whole object join the overlap-based set, so
        // both kinds of error get their normal material back.
        wholeObjectErrors.UnionWith(
            snapshot.BuildVolumeViolations
                .Where(violation => violation.HighlightWholeObject)
                .Select(violation => violation.ObjectId));
        // An object's material is swapped only when it is highlighted as a whole and also in the
        // suppressed set.
        foreach (var renderMesh in snapshot.RenderMeshes.Where(item =>
            wholeObjectErrors.Contains(item.ObjectId)
            && _suppressedWorkspaceErrorObjectIds.Contains(item.ObjectId)))
        {
            // Objects without a render entry, or whose node has no material, are skipped because
            // there would be nothing to restore later.
            if (!_renderEntries.TryGetValue(
                    renderMesh.ObjectId,
                    out var entry)
                || entry.Node.Material is not { } originalMaterial)
            {
                continue;
            }
            // With isOverlap false the object's normal material is resolved. If the call created a
            // new material, it comes back in ownedPreviewMaterial, which the release path
            // disposes.
            var previewMaterial = ResolveRenderMaterial(
                renderMesh,
                isOverlap: false,
                out var ownedPreviewMaterial,
                out _);
            entry.Node.Material = previewMaterial;
            _workspaceErrorMaterialOverrides[renderMesh.ObjectId] =
                new WorkspaceErrorMaterialOverride(
                    entry.Node,
                    originalMaterial,
                    ownedPreviewMaterial);
            _transientHiddenWorkspaceErrorVisualCount++;
        }
    }

    /// <summary>
    /// Releases suppression once the Document delivers a committed snapshot that differs from the
    /// one the suppression started with. It does nothing while no suppression is active, while a
    /// drag is running, for interaction-preview snapshots, or for the very same snapshot instance.
    /// </summary>
    private void ReleaseWorkspaceErrorSuppressionForSnapshot(
        ModelWorkspaceSnapshot snapshot)
    {
        if (_workspaceErrorSuppressionSourceSnapshot is null
            || _isDragging
            || snapshot.IsInteractionPreview
            || ReferenceEquals(snapshot, _workspaceErrorSuppressionSourceSnapshot))
        {
            return;
        }
        // The transient preview has ended and the Document has produced a
        // different committed snapshot. Keep the suppression only while
        // the two snapshots are the same object, not when their errors have
        // merely become equal for the current selection.
        ReleaseWorkspaceErrorSuppression();
    }

    /// <summary>
    /// Every error node is made visible again, not only the suppressed ones, so this is also safe
    /// to call when nothing was hidden.
    /// </summary>
    private void ReleaseWorkspaceErrorSuppression()
    {
        foreach (var nodes in _workspaceErrorNodes.Values)
        {
            foreach (var node in nodes)
            {
                node.SetVisibility(true);
            }
        }
        foreach (var (objectId, previewOverride) in _workspaceErrorMaterialOverrides)
        {
            // The original material goes back only if the render entry still holds the same node
            // that was overridden. If the node was replaced, only the owned preview material is
            // disposed.
            if (_renderEntries.TryGetValue(objectId, out var entry)
                && ReferenceEquals(entry.Node, previewOverride.Node))
            {
                entry.Node.Material = previewOverride.OriginalMaterial;
            }
            previewOverride.OwnedPreviewMaterial?.Dispose();
        }
        _workspaceErrorMaterialOverrides.Clear();
        _suppressedWorkspaceErrorObjectIds.Clear();
        _workspaceErrorSuppressionSourceSnapshot = null;
        // Gesture completion and cancellation both use this single release path.
        _workspaceErrorGestureState.Release();
    }

    /// <summary>
    /// CAD-domain transient matrix → Y-up node transform. An existing
    /// MatrixTransform on the node is reused.
    /// </summary>
    private static void SetTransientNodeTransform(SceneNode node, System.Numerics.Matrix4x4 cadTransform)
    {
        var rendererTransform = CadCoordinateSystem.CadMatrixToYUp(cadTransform);
        if (node.Transform is MatrixTransform matrixTransform)
        {
            matrixTransform.SetMatrix(rendererTransform);
            return;
        }
        // A new MatrixTransform is created only when the node has no transform or has a transform
        // of another kind.
        node.Transform = new MatrixTransform(rendererTransform);
    }

    /// <summary>
    /// Logs one diagnostic line per gesture and skips gestures that had no input events and no
    /// presented frames.
    /// </summary>
    private void ReportTransientGestureSummary()
    {
        if (_transientInputEventCount == 0 && _transientPresentedFrameCount == 0)
        {
            return;
        }
        // The GC counts and the pause time are reported as differences from the values saved at
        // gesture start, so they cover only this gesture.
        GpuRuntimeDiagnostics.Report(FormattableString.Invariant(
            $"MODEL_DIRECT_INTERACTION_SUMMARY|renderer=gpu|mode={_dragMode}|inputEvents={_transientInputEventCount}|previewFrames={_transientPresentedFrameCount}|maxFrameGapMs={_transientMaxFrameGapMilliseconds:0.###}|documentUpdates={_transientDocumentUpdateCount}|snapshotBuilds={_transientSnapshotBuildCount}|fullFeatureRebuilds={_transientFullFeatureRebuildCount}|hiddenErrorObjects={_suppressedWorkspaceErrorObjectIds.Count}|hiddenErrorVisuals={_transientHiddenWorkspaceErrorVisualCount}|maxPresentMs={_transientMaxPresentMilliseconds:0.###}|maxGapInputIndex={_transientMaxFrameGapInputIndex}|gen0={GC.CollectionCount(0) - _transientStartGen0Collections}|gen1={GC.CollectionCount(1) - _transientStartGen1Collections}|gen2={GC.CollectionCount(2) - _transientStartGen2Collections}|gcPauseMs={(GC.GetTotalPauseDuration() - _transientStartGcPauseDuration).TotalMilliseconds:0.###}"));
    }

    /// <summary>
    /// A rotation geometry stored for the current drag is returned as is. Only when none is stored
    /// is it calculated from the snapshot.
    /// </summary>
    private OrcaRotationGeometry GetSelectionRotationGeometry(ModelWorkspaceSnapshot snapshot)
    {
        if (_dragRotationGeometry is { } dragGeometry)
        {
            return dragGeometry;
        }
        return OrcaViewportInteractionPolicy.CalculateSelectionRotationGeometry(snapshot);
    }

    /// <summary>
    /// Prefers the primary selected object when it is visible. Otherwise it takes the first visible
    /// object, in Objects order, whose id is selected, and returns null when there is none.
    /// </summary>
    private static ModelWorkspaceObject? GetVisibleSelectedObject(ModelWorkspaceSnapshot snapshot)
    {
        var selected = snapshot.SelectedObject;
        return selected is not null && selected.IsVisible
            ? selected
            : snapshot.Objects.FirstOrDefault(item =>
                item.IsVisible
                && snapshot.SelectedObjectIds.Contains(item.Id));
    }

    /// <summary>
    /// Does nothing without a snapshot or scene view. Features are rebuilt even when the GPU is not
    /// ready, but the forced render happens only when it is.
    /// </summary>
    private void RefreshGizmoVisual()
    {
        var snapshot = Snapshot;
        if (snapshot is null || _sceneView is null)
        {
            return;
        }

        RebuildFeatures(snapshot);
        if (_gpuReady)
        {
            _sceneView.RenderScene(forceRender: true, forceUpdate: true);
        }
    }

    private void UpdateRotationPresentation()
    {
        // Plate visibility and opacity come from properties that take the rotation dial into
        // account, so this is called again whenever that state changes.
        _buildPlateRoot?.SetVisibility(IsBuildPlateActuallyVisible);
        _rotationPlatePresentation?.Apply(EffectiveBuildPlateOpacity);
        if (_sceneView?.Scene.OverlayRenderingLayer is { } overlayLayer)
        {
            // While the rotation dial is shown, the overlay layer clears depth
            // first so the dial is drawn over the build plate.
            overlayLayer.ClearDepthStencilBufferBeforeRendering =
                IsRotationDialVisible;
        }
    }

    private void OnGpuDeviceCreationFailed(
        object? sender,
        DeviceCreateFailedEventArgs eventArgs)
    {
        // The failure is marked as handled and recorded with only the exception's type name.
        eventArgs.IsHandled = true;
        RecordGpuInitializationFailure(
            "GPU_DEVICE_FAILED|" + eventArgs.Exception.GetType().Name);
    }

    /// <summary>
    /// Device loss is handled by posting to the Avalonia UI thread, because the handler changes
    /// control properties such as Opacity and hit testing.
    /// </summary>
    private void OnGpuDeviceLost(
        object? sender,
        DeviceLostEventArgs args)
        => Dispatcher.UIThread.Post(
            HandleGpuDeviceLost);

    internal void HandleGpuDeviceLost()
    {
        // The _deviceLost flag makes the handling run once. After disposal, a posted callback that
        // arrives late does nothing.
        if (_disposed || _deviceLost)
        {
            return;
        }
        _deviceLost = true;
        GpuRuntimeDiagnostics.Report(
            $"GPU_DEVICE_LOST_CONTEXT|control={GetDiagnosticName()}|device={_observedDevice?.PhysicalDeviceDetails.DeviceName}|size={Bounds.Width}x{Bounds.Height}|visible={IsVisible}|initialized={_sceneView?.SceneView?.IsInitialized}|backgroundUpload={_sceneView?.EnableBackgroundUpload}|managedBytes={GC.GetTotalMemory(false)}");
        DisableGpuPreview(
            "GPU_DEVICE_LOST|control=" + GetDiagnosticName()
            + "|fallback=Software");
    }

    /// <summary>
    /// Cancels geometry preparation, releases pointer capture, hides the control and stops it
    /// taking input, then reports the status. SetGpuReady(false) comes last, so availability
    /// listeners see a control that is already hidden.
    /// </summary>
    private void DisableGpuPreview(string status)
    {
        // Stop pending geometry work and pointer capture, then hide the
        // surface and report the GPU preview as unavailable.
        _geometryPreparationCancellation?.Cancel();
        _capturedPointer?.Capture(null);
        _capturedPointer = null;
        Opacity = 0d;
        IsHitTestVisible = false;
        GpuRuntimeDiagnostics.Report(status);
        SetGpuReady(false);
    }

    /// <summary>
    /// IsGpuReadyProperty and GpuAvailabilityChanged are raised only when the value actually
    /// changes.
    /// </summary>
    private void SetGpuReady(bool value)
    {
        if (_gpuReady == value)
        {
            return;
        }

        SetAndRaise(IsGpuReadyProperty, ref _gpuReady, value);
        GpuAvailabilityChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Does nothing without an object root or a render entry for the id. Otherwise it removes the
    /// feature edges, the node-to-id lookup and the scene node before disposing the node, the mesh
    /// and any material the entry owns.
    /// </summary>
    private void RemoveRenderEntry(Guid objectId)
    {
        if (_objectRoot is null
            || !_renderEntries.Remove(objectId, out var entry))
        {
            return;
        }
        RemoveFeatureEdges(objectId);
        _nodeObjectIds.Remove(entry.Node);
        _objectRoot.Remove(entry.Node);
        entry.Node.Dispose();
        entry.Mesh.Dispose();
        entry.OwnedMaterial?.Dispose();
    }

    /// <summary>
    /// Repeat calls return the same cached task. _disposed is set first, so a device-lost callback
    /// posted earlier returns without doing anything.
    /// </summary>
    private Task DisposeSceneAsync()
    {
        if (_disposeTask is not null)
        {
            return _disposeTask;
        }

        _disposed = true;
        ClearSurfaceDiagnostic();
        _visualCancellation?.Cancel();
        ClearGeometryVisuals();
        if (_observedDevice is not null)
        {
            _observedDevice.DeviceLost -= OnGpuDeviceLost;
        }
        _observedDevice = null;
        if (_sceneView is not null)
        {
            _sceneView.SceneRendered -= OnWorkspaceSceneRendered;
        }
        _cameraFrameScheduler?.Cancel();
        _gizmoFrameScheduler?.Cancel();
        _frameMarker?.Dispose();
        _frameMarker = null;
        _geometryPreparationCancellation?.Cancel();
        _preparedGeometry.Clear();
        // Suppression is released while the render entries still exist, so original materials go
        // back onto their nodes and owned preview materials are disposed before the nodes are.
        ReleaseWorkspaceErrorSuppression();
        _cameraController = null;
        if (_camera is not null)
        {
            _camera.CameraChanged -= OnCameraChanged;
        }
        // The keys are copied to an array because RemoveRenderEntry removes entries from the
        // dictionary while the loop runs.
        foreach (var objectId in _renderEntries.Keys.ToArray())
        {
            RemoveRenderEntry(objectId);
        }
        ClearSelectionFeatures();
        _rotationPlatePresentation?.Restore();
        _rotationPlatePresentation = null;
        _buildPlateRoot?.Dispose();
        _featureRoot?.Dispose();
        _measurementLineMesh?.Dispose();
        foreach (var mesh in _cutPlaneMeshes)
        {
            mesh.Dispose();
        }
        _cutPlaneMeshes.Clear();
        ClearFacePaintBatches();
        foreach (var material in _filamentPaintMaterials.Values)
        {
            material.Dispose();
        }
        _filamentPaintMaterials.Clear();
        foreach (var material in _accentMaterials.Values)
        {
            material.Dispose();
        }
        _accentMaterials.Clear();
        foreach (var mesh in _overlapMeshes)
        {
            mesh.Dispose();
        }
        _overlapMeshes.Clear();
        foreach (var mesh in _accentMeshes)
        {
            mesh.Dispose();
        }
        _accentMeshes.Clear();
        foreach (var mesh in _buildVolumeViolationMeshes)
        {
            mesh.Dispose();
        }
        _buildVolumeViolationMeshes.Clear();
        _objectRoot?.Dispose();
        _modelMaterial?.Dispose();
        _selectedMaterial?.Dispose();
        _overlapMaterial?.Dispose();
        _plateMaterial?.Dispose();
        _gridMaterial?.Dispose();
        _majorGridMaterial?.Dispose();
        _buildVolumeCageMaterial?.Dispose();
        _plateAxisXMaterial?.Dispose();
        _plateAxisYMaterial?.Dispose();
        _modifierMaterial?.Dispose();
        _supportMaterial?.Dispose();
        _blockerMaterial?.Dispose();
        _materialPaintMaterial?.Dispose();
        _seamMaterial?.Dispose();
        _measurementMaterial?.Dispose();
        _cutPlaneMaterial?.Dispose();
        _plugConnectorMaterial?.Dispose();
        _dowelConnectorMaterial?.Dispose();
        _snapConnectorMaterial?.Dispose();
        _grooveMaterial?.Dispose();
        _axisXMaterial?.Dispose();
        _axisYMaterial?.Dispose();
        _axisZMaterial?.Dispose();
        _selectionMaterial?.Dispose();
        _primeTowerMaterial?.Dispose();
        // The scene view is disposed last and asynchronously, after every mesh and material that
        // belongs to it has been released.
        _disposeTask = _sceneView?.DisposeAsync().AsTask() ?? Task.CompletedTask;
        return _disposeTask;
    }

    /// <summary>
    /// Builds the GPU mesh from the prepared geometry. It also returns the render vertex count and
    /// the map from render triangles to source triangle indices.
    /// </summary>
    private static StandardMesh CreateStandardMesh(
        WorkspaceRenderMesh renderMesh,
        PreparedModelGeometry prepared,
        out int renderVertexCount,
        out int[] sourceTriangleIndices)
    {
        var geometry = prepared.Geometry;
        renderVertexCount = geometry.Vertices.Length;
        sourceTriangleIndices = prepared.SourceTriangleIndices;
        return new StandardMesh(
            geometry.Vertices,
            geometry.TriangleIndices,
            renderMesh.Name);
    }

    /// <summary>
    /// Returns whether a source triangle stays visible under the section view,
    /// judged by the height of its transformed centroid. Without object bounds
    /// or an active section every triangle is visible; an out-of-range
    /// triangle index is not.
    /// </summary>
    private static bool IsSourceTriangleVisible(
        WorkspaceRenderMesh renderMesh,
        ModelBounds? objectBounds,
        int triangleIndex,
        double sectionViewPercent)
    {
        if (objectBounds is not { } bounds
            || WorkspaceSectionViewPolicy.NormalizePercent(sectionViewPercent) <= 0)
        {
            return true;
        }
        // The multiplication uses long so a large index cannot overflow. For example, with 6
        // indices (2 triangles), index 1 gives corners 3..5 and is evaluated, while index 2 gives
        // corner 6, and 8 ≥ 6 returns false.
        var cornerIndex = (long)triangleIndex * 3L;
        if (cornerIndex < 0
            || cornerIndex + 2L >= renderMesh.Mesh.TriangleIndices.Length)
        {
            return false;
        }
        var first = (int)cornerIndex;
        var indices = renderMesh.Mesh.TriangleIndices;
        var transform = CreateCadTransform(renderMesh);
        var a = System.Numerics.Vector3.Transform(
            ToVector(renderMesh.Mesh.Vertices[indices[first]].Position),
            transform);
        var b = System.Numerics.Vector3.Transform(
            ToVector(renderMesh.Mesh.Vertices[indices[first + 1]].Position),
            transform);
        var c = System.Numerics.Vector3.Transform(
            ToVector(renderMesh.Mesh.Vertices[indices[first + 2]].Position),
            transform);
        // The centroid height is taken in CAD Z-up space, before any Y-up conversion, so it can be
        // compared against the object's CAD bounds.
        var centroidZ = (a.Z + b.Z + c.Z) / 3d;
        return WorkspaceSectionViewPolicy.IsCentroidVisible(
            bounds,
            centroidZ,
            sectionViewPercent);
    }

    /// <summary>
    /// The object's CAD placement transform converted into the renderer's
    /// Y-up space.
    /// </summary>
    private static System.Numerics.Matrix4x4 CreateYUpTransform(WorkspaceRenderMesh renderMesh)
        => CadCoordinateSystem.CadMatrixToYUp(
            CreateCadTransform(renderMesh));

    private static System.Numerics.Matrix4x4 CreateCadTransform(WorkspaceRenderMesh renderMesh)
        => SoftwareWorkspaceGeometry.CreateTransform(renderMesh);

    /// <summary>
    /// Diffuse is black, so the plate's visible color comes from its emissive term, and specular is
    /// off. Its look therefore does not depend on scene lighting.
    /// </summary>
    internal static StandardMaterial CreateBuildPlateMaterial()
        => new(Color3.Black, "Build plate")
        {
            IsTwoSided = true,
            EmissiveColor = new Color3(0.88f, 0.91f, 0.95f),
            SpecularColor = Color3.Black
        };

    /// <summary>
    /// Generic two-sided material with a fixed grey specular highlight, used for overlays and
    /// helpers.
    /// </summary>
    private static StandardMaterial CreateMaterial(Color4 color, string name)
    {
        var material = new StandardMaterial(color, name)
        {
            IsTwoSided = true,
            SpecularColor = new Color3(0.24f, 0.27f, 0.29f),
            SpecularPower = 24f
        };
        return material;
    }

    /// <summary>
    /// Model materials take their specular color and power from PlasticSettings instead of fixed
    /// values.
    /// </summary>
    private static StandardMaterial CreateModelMaterial(Color4 color, string name)
    {
        var material = new StandardMaterial(color, name)
        {
            IsTwoSided = true,
            SpecularColor = ToColor3(PlasticSettings.MaterialSpecularColor),
            SpecularPower = PlasticSettings.SpecularPower
        };
        return material;
    }

    private static System.Numerics.Vector3 ToYUp(WorkspacePoint3 point)
        => CadCoordinateSystem.CadToYUp(
            new System.Numerics.Vector3((float)point.X, (float)point.Y, (float)point.Z));

    private static System.Numerics.Vector3 ToVector(CadVector3 point)
        => new((float)point.X, (float)point.Y, (float)point.Z);

    /// <summary>
    /// Example: 90 degrees gives 90·π/180 ≈ 1.5708 radians.
    /// </summary>
    private static float ToRadians(double degrees) => (float)(degrees * Math.PI / 180.0);

    /// <summary>
    /// Lists the gizmo modes that count as surface paint modes; every other mode does not.
    /// </summary>
    private static bool IsSurfacePaintMode(WorkspaceGizmoMode mode) => mode is
        WorkspaceGizmoMode.SupportEnforcerPaint or WorkspaceGizmoMode.SeamPaint or
        WorkspaceGizmoMode.SupportBlockerPaint or WorkspaceGizmoMode.MaterialPaint or
        WorkspaceGizmoMode.ErasePaint or WorkspaceGizmoMode.Measure or
        WorkspaceGizmoMode.LayOnFace or WorkspaceGizmoMode.Workplane;

    private static double Distance(Point first, Point second)
    {
        var dx = first.X - second.X;
        var dy = first.Y - second.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// Clamping the projection to [0,1] measures the distance to the segment, not to the infinite
    /// line. Example: for the segment (0,0)-(10,0), point (5,5) projects to 0.5 and gives 5. Point
    /// (15,3) projects to 1.5, clamped to 1, and gives √34 ≈ 5.83.
    /// </summary>
    private static double DistanceToSegment(Point point, Point start, Point end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var lengthSquared = dx * dx + dy * dy;
        // A segment this short is treated as a single point, which also avoids dividing by a
        // near-zero length.
        if (lengthSquared <= 0.000001)
        {
            return Distance(point, start);
        }
        var projection = Math.Clamp(
            ((point.X - start.X) * dx + (point.Y - start.Y) * dy)
            / lengthSquared,
            0d,
            1d);
        return Distance(
            point,
            new Point(start.X + dx * projection, start.Y + dy * projection));
    }
}
