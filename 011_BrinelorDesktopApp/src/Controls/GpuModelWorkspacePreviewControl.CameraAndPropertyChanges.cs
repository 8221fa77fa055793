/*
 * Exposes the preview's bindable settings, camera presets and framing, and reacts to property
 * changes by refreshing only the affected scene pieces. It also runs a bounded GPU start-up:
 * requests are queued on the UI thread, checked against many readiness conditions, retried after
 * failures up to three attempts, and switched off when software rendering is forced. The control
 * stays transparent and ignores hit tests until initialization succeeds. Focus and fit calls
 * record which objects and build volume the current framing covers, so a later snapshot can be
 * checked for whether it needs a new fit. Losing pointer capture cancels whichever gesture was in
 * progress.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using SkiaSharp;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Hosts SharpEngine's Vulkan-backed Avalonia view with persistent scene nodes.
/// </summary>
public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    public ModelWorkspaceSnapshot? Snapshot
    {
        get => GetValue(SnapshotProperty);
        set => SetValue(SnapshotProperty, value);
    }

    public WorkspaceGizmoMode GizmoMode
    {
        get => GetValue(GizmoModeProperty);
        set => SetValue(GizmoModeProperty, value);
    }

    public WorkspaceTransformAxis TransformAxis
    {
        get => GetValue(TransformAxisProperty);
        set => SetValue(TransformAxisProperty, value);
    }

    /// <summary>
    /// Falls back to the isometric preset heading of -38 while no camera exists; the cast expects
    /// the camera to be a SphericalCamera.
    /// </summary>
    public float CameraHeading => ((SphericalCamera?)_camera)?.Heading ?? -38f;

    /// <summary>
    /// Same fallback as CameraHeading, using the isometric attitude of -34.
    /// </summary>
    public float CameraAttitude => ((SphericalCamera?)_camera)?.Attitude ?? -34f;

    public void ShowIsometricView() => SetCameraPreset(-38f, -34f);

    /// <summary>
    /// Attitude stops at -89 rather than -90, and the bottom view likewise at 89.
    /// </summary>
    public void ShowTopView() => SetCameraPreset(0, -89);

    public void ShowFrontView() => SetCameraPreset(0, 0);

    public void ShowRightView() => SetCameraPreset(-90, 0);

    public void ShowLeftView() => SetCameraPreset(90, 0);

    public void ShowBackView() => SetCameraPreset(180, 0);

    public void ShowBottomView() => SetCameraPreset(0, 89);

    public void ShowViewCubeDirection(PreviewViewDirection viewDirection)
    {
        ArgumentNullException.ThrowIfNull(viewDirection);
        SetCameraPreset(viewDirection.Heading, viewDirection.Attitude);
    }

    public void FitCamera()
    {
        // Uses the same angles as ShowIsometricView; it does not frame the loaded content.
        SetCameraPreset(-38f, -34f);
    }

    public void ApplyCameraOrientation(float heading, float attitude)
    {
        SetCameraPreset(heading, attitude);
    }

    /// <summary>
    /// Returns false, leaving the camera unchanged, when there is no camera, the id is missing or
    /// hidden, or no fit can be computed for its bounds.
    /// </summary>
    public bool FocusObject(Guid objectId)
    {
        if (_camera is null)
        {
            return false;
        }

        var automaticTarget = Snapshot?.Objects.FirstOrDefault(candidate => candidate.Id == objectId && candidate.IsVisible);
        var request = automaticTarget is null
            ? null
            : BuildPlateVisual.GetGpuObjectCameraFit(automaticTarget.Bounds);
        if (request is null)
        {
            return false;
        }

        // The distance is clamped to at least 0.0001, so a zero or negative fit distance still
        // leaves the camera a positive distance.
        _cameraFitDistance = Math.Max(0.0001, request.Value.Distance);
        _camera.TargetPosition = request.Value.Target;
        _camera.Distance = (float)_cameraFitDistance;
        // Records the framed content, so NeedsCameraFitFor does not report a refit for this same
        // snapshot.
        MarkCameraFitContent(Snapshot);
        _sceneView?.RenderScene(forceRender: true);
        return true;
    }

    /// <summary>
    /// An empty id collection, a missing camera or a missing snapshot return false before any
    /// bounds are gathered.
    /// </summary>
    public bool FocusObjects(IReadOnlyCollection<Guid> objectIds)
    {
        if (_camera is null || Snapshot is null || objectIds.Count == 0)
        {
            return false;
        }

        // Hidden objects and ids not found in the snapshot are skipped; if nothing remains the
        // method returns false.
        var bounds = Snapshot.Objects
            .Where(candidate => candidate.IsVisible && objectIds.Contains(candidate.Id))
            .Select(candidate => candidate.Bounds)
            .ToArray();
        if (bounds.Length == 0)
        {
            return false;
        }

        // Merges the bounds into one box from the per-axis minima and maxima, e.g. X ranges 0..10
        // and 5..20 give 0..20, and frames that box.
        var request = BuildPlateVisual.GetGpuObjectCameraFit(
            new ModelBounds(
                bounds.Min(bounds => bounds.MinX),
                bounds.Min(bounds => bounds.MinY),
                bounds.Min(bounds => bounds.MinZ),
                bounds.Max(bounds => bounds.MaxX),
                bounds.Max(bounds => bounds.MaxY),
                bounds.Max(bounds => bounds.MaxZ)));
        if (request is null)
        {
            return false;
        }

        _cameraFitDistance = Math.Max(0.0001, request.Value.Distance);
        _camera.TargetPosition = request.Value.Target;
        _camera.Distance = (float)_cameraFitDistance;
        MarkCameraFitContent(Snapshot);
        _sceneView?.RenderScene(forceRender: true);
        return true;
    }

    /// <summary>
    /// A null snapshot keeps the previous record rather than clearing it.
    /// </summary>
    internal void MarkCameraFitContent(ModelWorkspaceSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return;
        }

        _cameraFitObjectIds.Clear();
        // Records the object ids of the render meshes, not of Snapshot.Objects, so the comparison
        // in NeedsCameraFitFor uses the same source.
        _cameraFitObjectIds.UnionWith(snapshot.RenderMeshes.Select(item => item.ObjectId));
        _cameraFitBuildVolume = snapshot.BuildVolume;
    }

    internal bool NeedsCameraFitFor(ModelWorkspaceSnapshot snapshot)
    {
        // SetEquals ignores order and duplicates: recorded {A, B} against meshes B, A, A gives no
        // refit, while adding C, or a different build volume, does.
        return !_cameraFitObjectIds.SetEquals(snapshot.RenderMeshes.Select(item => item.ObjectId))
            || _cameraFitBuildVolume != snapshot.BuildVolume;
    }

    /// <summary>
    /// Frames the build volume together with all objects; unlike the focus methods, it does not
    /// update the recorded fit content itself.
    /// </summary>
    private void FitCameraToContent()
    {
        if (_camera is null || Snapshot is null)
        {
            return;
        }

        var request = BuildPlateVisual.GetGpuCameraFit(Snapshot.BuildVolume, Snapshot.Objects, Snapshot.CoordinateOriginMode);
        _cameraFitDistance = Math.Max(0.0001, request.Distance);
        _camera.TargetPosition = request.Target;
        _camera.Distance = (float)_cameraFitDistance;
        _sceneView?.RenderScene(forceRender: true);
    }

    public double BrushRadius
    {
        get => GetValue(BrushRadiusProperty);
        set => SetValue(BrushRadiusProperty, value);
    }

    public IReadOnlyList<string> FilamentColors
    {
        get => GetValue(FilamentColorsProperty);
        set => SetValue(FilamentColorsProperty, value);
    }

    public double SectionViewPercent
    {
        get => GetValue(SectionViewPercentProperty);
        set => SetValue(SectionViewPercentProperty, value);
    }

    public WorkspaceMeasurement? Measurement
    {
        get => GetValue(MeasurementProperty);
        set => SetValue(MeasurementProperty, value);
    }

    public WorkspaceCutPlanePreview? CutPlanePreview
    {
        get => GetValue(CutPlanePreviewProperty);
        set => SetValue(CutPlanePreviewProperty, value);
    }

    public string? PrinterDisplayName
    {
        get => GetValue(PrinterDisplayNameProperty);
        set => SetValue(PrinterDisplayNameProperty, value);
    }

    public WorkspacePrimeTowerPreview? PrimeTowerPreview
    {
        get => GetValue(PrimeTowerPreviewProperty);
        set => SetValue(PrimeTowerPreviewProperty, value);
    }

    public bool ActivationEnabled
    {
        get => GetValue(ActivationEnabledProperty);
        set => SetValue(ActivationEnabledProperty, value);
    }

    /// <summary>
    /// True from the moment an object drag is pending, before any movement has turned it into a
    /// drag.
    /// </summary>
    public bool IsObjectTransformGestureActive => _isObjectDragPending || _isDragging;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        // The blocks below are independent ifs, so one change can run several of them; a Snapshot
        // change in particular reaches most of them.
        base.OnPropertyChanged(change);

        if (change.Property == BrepSurfaceDiagnosticProperty
            || change.Property == SnapshotProperty)
        {
            RequestSurfaceDiagnostic();
        }

        if (change.Property == SimpleGeometryVisualsProperty)
        {
            _visualSnapshot = null;
            RequestGeometryVisuals();
        }

        if (change.Property == SelectionOutlinesProperty)
        {
            _visualSnapshot = null;
            RequestGeometryVisuals();
        }

        // Uses the last synchronized snapshot rather than Snapshot, so nothing happens until a
        // scene has been synchronized at least once.
        if (change.Property == FeatureEdgesProperty)
        {
            if (_synchronizedSnapshot is { } snapshot)
            {
                SynchronizeFeatureEdges(snapshot);
                if (_gpuReady) _sceneView?.RenderScene(forceRender: true);
            }
        }

        if (change.Property == TopologyVisualsProperty
            || change.Property == IsTopologyPickingProperty
            || change.Property == AssemblyAnchorVisualsProperty
            || change.Property == BrepEdgeVisualsProperty
            || change.Property == BrepCurvatureCombVisualsProperty
            || change.Property == BrepEngineeringVisualsProperty)
        {
            UpdateTopologyOutlines();
        }

        if (change.Property == BrepPickModeProperty || change.Property == SnapshotProperty)
        {
            EnsureBrepPickIndex();
        }

        // Clears the pick candidates, cycle index and pointer, so the next pick starts a fresh
        // candidate list.
        if (change.Property == BrepPickModeProperty
            || change.Property == BrepFaceVisualsProperty
            || change.Property == BrepEdgeVisualsProperty)
        {
            _brepPickCandidates = [];
            _brepPickIndex = 0;
            _brepPickPointer = null;
            UpdateBrepPickOverlays();
        }

        // Edge visuals also feed the topology outlines and pick reset above, so this one change
        // runs three blocks.
        if (change.Property == BrepEdgeVisualsProperty)
        {
            _visualSnapshot = null;
            RequestGeometryVisuals();
        }

        if (change.Property == IsBuildPlateVisibleProperty
            || change.Property == RotationPlateOpacityProperty
            || (change.Property == SnapshotProperty && Snapshot is null))
        {
            // Only a visibility change alters below-plate rendering; opacity changes and a cleared
            // snapshot just refresh the rotation presentation.
            if (change.Property == IsBuildPlateVisibleProperty)
            {
                ApplyBelowPlateRendering();
            }

            UpdateRotationPresentation();
            if (_gpuReady) _sceneView?.RenderScene(forceRender: true);
        }

        // Clears the rotation guide whenever the gizmo settings change, the control is hidden, or
        // no visible selected object remains.
        if (change.Property == GizmoModeProperty
            || change.Property == TransformAxisProperty
            || (change.Property == IsVisibleProperty && !IsVisible)
            || (change.Property == SnapshotProperty && (Snapshot is null || GetVisibleSelectedObject(Snapshot) is null)))
        {
            ReportRotationGuide(null, null);
        }

        if (change.Property == ActivationEnabledProperty
            || change.Property == IsVisibleProperty
            || change.Property == BoundsProperty)
        {
            // Turning activation on restores the full retry budget; size and visibility changes
            // only try again within the remaining attempts.
            if (change.Property == ActivationEnabledProperty && ActivationEnabled)
            {
                ResetGpuInitializationRetryBudget();
            }

            ScheduleGpuInitialization();
        }

        if (change.Property == SnapshotProperty)
        {
            if (change.NewValue is ModelWorkspaceSnapshot transientDragSnapshot)
            {
                // Counts snapshots rebuilt during a drag only when a transient gesture snapshot is
                // active.
                if (_isDragging && _transientGestureSnapshot is not null)
                {
                    _transientSnapshotBuildCount++;
                }

                // Error suppression is released and geometry preparation recovered before the
                // scene is synchronized to the new snapshot.
                ReleaseWorkspaceErrorSuppressionForSnapshot(transientDragSnapshot);
                RecoverGeometryPreparationFor(transientDragSnapshot);
                SynchronizeScene(transientDragSnapshot);
            }
            else
            {
                ReleaseWorkspaceErrorSuppression();
            }
        }

        if (change.Property == PrinterDisplayNameProperty)
        {
            if (Snapshot is { } snapshot)
            {
                UpdateBuildPlate(snapshot.BuildVolume, snapshot.CoordinateOriginMode);
                if (_gpuReady) _sceneView?.RenderScene(forceRender: true);
            }
        }

        if (change.Property == FilamentColorsProperty)
        {
            // Re-materialize the resident meshes.
            if (Snapshot is { } snapshot)
            {
                // Materials are updated first so that the following synchronization works from the
                // new colours.
                UpdateBaseFilamentMaterials();
                SynchronizeScene(snapshot);
            }
        }

        if (change.Property == MeasurementProperty
            || change.Property == CutPlanePreviewProperty
            || change.Property == PrimeTowerPreviewProperty)
        {
            if (Snapshot is { } snapshot)
            {
                RebuildFeatures(snapshot);
                if (_gpuReady) _sceneView?.RenderScene(forceRender: true);
            }
        }

        if (change.Property == SectionViewPercentProperty)
        {
            if (Snapshot is { } snapshot)
            {
                // A section change synchronizes the whole scene instead of just rebuilding
                // features, and issues no forced render here.
                SynchronizeScene(snapshot);
            }
        }

        if (change.Property == GizmoModeProperty
            || change.Property == TransformAxisProperty
            || change.Property == ScaleAxisHandlesEnabledProperty)
        {
            if (Snapshot is { } snapshot)
            {
                // Leaving Rotate mode hides the angle badge; the features are rebuilt for every
                // gizmo mode, axis or handle change.
                if (change.Property == GizmoModeProperty && GizmoMode != WorkspaceGizmoMode.Rotate)
                {
                    HideRotationAngleBadge();
                }

                RebuildFeatures(snapshot);
                if (_gpuReady) _sceneView?.RenderScene(forceRender: true);
            }
        }
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs eventArgs)
    {
        base.OnAttachedToVisualTree(eventArgs);
        DesktopRenderingPolicy.RenderingModeChanged += OnRenderingModeChanged;
        // The timer is created once and reused across attachments, calling EvaluateQualityRecovery
        // every second at background priority.
        _qualityRecoveryTimer ??= new DispatcherTimer(
            TimeSpan.FromSeconds(1),
            DispatcherPriority.Background,
            EvaluateQualityRecovery);
        _qualityRecoveryTimer.Start();
        ResetGpuInitializationRetryBudget();
        ApplyRenderingPolicy();
    }

    /// <summary>
    /// Undoes what OnAttachedToVisualTree set up: the mode subscription and the recovery timer.
    /// </summary>
    private void OnDetachedFromVisualTreeForRenderingPolicy(object? sender, VisualTreeAttachmentEventArgs eventArgs)
    {
        DesktopRenderingPolicy.RenderingModeChanged -= OnRenderingModeChanged;
        _qualityRecoveryTimer?.Stop();
    }

    private void OnRenderingModeChanged(object? sender, EventArgs eventArgs)
    {
        // Applies the new policy later on the UI thread at render priority rather than inside the
        // event handler.
        Dispatcher.UIThread.Post(ApplyRenderingPolicy, DispatcherPriority.Render);
    }

    private void ApplyRenderingPolicy()
    {
        if (DesktopRenderingPolicy.IsSoftwareRenderingForced)
        {
            DisableGpuPreview($"GPU_FORCED_SOFTWARE|control={GetDiagnosticName()}");
            // Marks the forced-software state as already reported, so EnsureGpuInitialization does
            // not report it a second time.
            _forcedSoftwareRenderingRecorded = true;
            return;
        }

        _forcedSoftwareRenderingRecorded = false;
        // Keeps the GPU view transparent and not hit-testable until TryInitializeGpuWhenReady
        // reaches its success path.
        Opacity = 0;
        IsHitTestVisible = false;
        // The software fallback is terminal only when the user explicitly selects it. Re-entering
        // Auto or GPU must return to the existing preview and get a fresh bounded initialization.
        ResetGpuInitializationRetryBudget();
        EnsureGpuInitialization();
    }

    private string GetDiagnosticName()
    {
        if (!string.IsNullOrWhiteSpace(Name))
        {
            return Name!;
        }

        return nameof(GpuModelWorkspacePreviewControl);
    }

    private void ScheduleGpuInitialization()
    {
        // The scheduled flag coalesces repeated triggers, so at most one initialization is posted
        // at a time.
        if (_gpuInitializationScheduled || !CanInitializeGpu())
        {
            return;
        }

        _gpuInitializationScheduled = true;
        // Opening an existing 3MF can activate the preview before Avalonia has finished measuring
        // the tab content. Initialize after layout.
        Dispatcher.UIThread.Post(
            TryInitializeGpuWhenReady,
            DispatcherPriority.Render);
    }

    /// <summary>
    /// While software rendering is forced, only the first call reports it; later calls return
    /// quietly until the policy clears the flag.
    /// </summary>
    internal void EnsureGpuInitialization()
    {
        if (DesktopRenderingPolicy.IsSoftwareRenderingForced)
        {
            if (!_forcedSoftwareRenderingRecorded)
            {
                GpuRuntimeDiagnostics.Report($"GPU_FORCED_SOFTWARE|control={GetDiagnosticName()}");
                _forcedSoftwareRenderingRecorded = true;
            }
            return;
        }

        ScheduleGpuInitialization();
    }

    /// <summary>
    /// Initialization needs every condition at once, including fewer than three failed attempts and
    /// a size of at least 64 by 64.
    /// </summary>
    private bool CanInitializeGpu()
    {
        return !_deviceLost
            && !DesktopRenderingPolicy.IsSoftwareRenderingForced
            && DesktopTelrabexLicenseService.IsConfigured
            && _sceneView is not null
            && !_disposed
            && !_gpuReady
            && !_gpuInitializationInProgress
            && _gpuInitializationAttemptCount < 3
            && this.IsAttachedToVisualTree()
            && ActivationEnabled
            && IsVisible
            && Bounds.Width >= 64
            && Bounds.Height >= 64;
    }

    private void TryInitializeGpuWhenReady()
    {
        // Cleared first so that later triggers can schedule again, even when this run returns
        // early.
        _gpuInitializationScheduled = false;
        // Conditions are checked again because state can change between posting and running.
        if (!CanInitializeGpu() || _sceneView is null)
        {
            return;
        }

        var controlName = string.IsNullOrWhiteSpace(Name) ? nameof(GpuModelWorkspacePreviewControl) : Name;
        _gpuInitializationInProgress = true;
        // Lets a failure recorded during Initialize below stop this attempt before it is reported
        // as ready.
        _gpuFailureRecordedForCurrentAttempt = false;
        try
        {
            if (!_sceneView.SceneView.IsInitialized)
            {
                var gpuDevice = _sceneView.Initialize();
                if (_gpuFailureRecordedForCurrentAttempt)
                {
                    return;
                }

                GpuRuntimeDiagnostics.Report($"GPU_READY|control={controlName}|device={gpuDevice.GetType().Name}");
            }
            else
            {
                // Reached when the view initialized itself before this call.
                GpuRuntimeDiagnostics.Report($"GPU_READY|control={controlName}|device=AutoInitialized");
            }

            GpuRuntimeDiagnostics.Report(
                $"GPU_PRESENTATION|control={controlName}|presentation={_sceneView.PresentationType}|vulkanBackend={_sceneView.IsVulkanBackend}|waitForRender={_sceneView.WaitForSharpEngineToFinishRendering}|backgroundUpload={_sceneView.EnableBackgroundUpload}");

            // Keeps the sampling counts the view selected at start-up as the automatic baseline.
            _automaticSupersampling = _sceneView.SupersamplingCount;
            _automaticMultisampling = _sceneView.MultisampleCount;
            _sceneView.SceneView.IsCollectingStatistics = true;
            PreviewRenderTiming.ConfigureStatistics(_sceneView.SceneView);
            _frameMarker ??= PreviewFrameMarker.Create(_sceneView.SceneView);
            GpuRuntimeDiagnostics.Report(
                $"GPU_QUALITY|control={controlName}|device={_sceneView.GpuDevice?.PhysicalDeviceDetails.DeviceName}|msaa={_sceneView.MultisampleCount}|ssaa={_sceneView.SupersamplingCount}");

            // Moves the DeviceLost subscription to the new device, so at most one device at a time
            // is observed.
            if (!ReferenceEquals(_observedDevice, _sceneView.GpuDevice))
            {
                if (_observedDevice is not null)
                {
                    _observedDevice.DeviceLost -= OnGpuDeviceLost;
                }

                _observedDevice = _sceneView.GpuDevice;
                if (_observedDevice is not null)
                {
                    _observedDevice.DeviceLost += OnGpuDeviceLost;
                }
            }

            // A device already lost at this point goes to device-loss handling and the control is
            // not marked ready.
            if (_observedDevice?.IsLost == true)
            {
                HandleGpuDeviceLost();
                return;
            }

            // Success restores the full retry budget, and the scene is synchronized before the
            // control becomes visible.
            _gpuInitializationAttemptCount = 0;
            if (Snapshot is not null)
            {
                SynchronizeScene(Snapshot);
            }

            Opacity = 1;
            IsHitTestVisible = true;
            SetGpuReady(true);
        }
        catch (Exception exception)
        {
            // Any exception counts as one failed attempt; this runs while the in-progress flag is
            // still set, so duplicate reports from the same attempt are not counted.
            RecordGpuInitializationFailure($"GPU_INIT_FAILED|control={controlName}|error={exception.GetType().Name}");
        }
        finally
        {
            _gpuInitializationInProgress = false;
        }
    }

    /// <summary>
    /// Leaves the count alone once the GPU is ready.
    /// </summary>
    private void ResetGpuInitializationRetryBudget()
    {
        if (!_gpuReady)
        {
            _gpuInitializationAttemptCount = 0;
        }
    }

    private void RecordGpuInitializationFailure(string status)
    {
        // During an attempt only the first failure is counted; failures reported outside an
        // attempt are each counted.
        if (_gpuInitializationInProgress && _gpuFailureRecordedForCurrentAttempt)
        {
            return;
        }

        if (_gpuInitializationInProgress)
        {
            _gpuFailureRecordedForCurrentAttempt = true;
        }

        // Capped at 3: the third failure reports attempt=3/3, no further retry is scheduled, and
        // CanInitializeGpu stays false until the budget is reset.
        _gpuInitializationAttemptCount = Math.Min(
            3,
            _gpuInitializationAttemptCount + 1);

        DisableGpuPreview($"{status}|attempt={_gpuInitializationAttemptCount}/{3}");
        ScheduleGpuInitializationRetry();
    }

    private void ScheduleGpuInitializationRetry()
    {
        // Only one retry waits at a time, and none once the budget is spent or the GPU is ready.
        if (_disposed || _gpuReady || _gpuRetryScheduled || _gpuInitializationAttemptCount >= 3)
        {
            return;
        }

        _gpuRetryScheduled = true;
        DispatcherTimer.RunOnce(() =>
        {
            _gpuRetryScheduled = false;
            // The retry goes back through ScheduleGpuInitialization, so every readiness condition
            // is checked again.
            ScheduleGpuInitialization();
        }, GpuInitializationRetryDelay);
    }

    internal void Shutdown()
    {
        DisposeSceneAsync();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs eventArgs)
    {
        base.OnPointerCaptureLost(eventArgs);
        // Pending click and pick state is dropped first, whatever gesture was running.
        _capturedPointer = null;
        _rightClickPending = false;
        _emptyLeftClickPending = false;
        _observationPick = null;
        _rightClickObjectId = null;

        // Only the first active gesture in this order is cancelled: prime tower, box selection,
        // camera, pending object drag, object drag.
        if (_isPrimeTowerDragging)
        {
            _isPrimeTowerDragging = false;
            _dragStartOnPlane = null;
            // Reports the cancel with the start coordinates, so listeners get the tower's original
            // position.
            PrimeTowerMove?.Invoke(this, new WorkspacePrimeTowerMoveEventArgs(
                WorkspaceGizmoGesturePhase.Cancelled,
                _primeTowerStartX,
                _primeTowerStartY));
        }
        else if (_isBoxSelecting)
        {
            CompleteBoxSelection(eventArgs.Pointer, false);
        }
        else if (_cameraInteraction.IsActive)
        {
            // The camera is put back to its state at the start of the gesture before the
            // interaction is cancelled.
            RestoreCameraGestureStart();
            _cameraInteraction.Cancel();
        }
        else if (_isObjectDragPending)
        {
            _isObjectDragPending = false;
            _pendingExclusiveSelectionObjectId = null;
            _pendingGizmoUpdate = null;
            // A pending drag has not moved anything yet, so the transient preview ends without
            // restoring and the drag data is cleared.
            EndTransientGesturePreview(restore: false);
            _dragStartOnPlane = null;
            _dragRotationGeometry = null;
            _dragSelectionPivot = null;
        }
        else if (_isDragging)
        {
            CompleteGesture(eventArgs.Pointer, WorkspaceGizmoGesturePhase.Cancelled);
        }
    }
}
