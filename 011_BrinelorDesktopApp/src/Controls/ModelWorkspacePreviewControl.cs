/*
 * Draws a software-projected preview of a workspace snapshot and turns pointer presses into
 * camera, selection, transform, prime-tower and surface-paint gestures. Render reads Snapshot and
 * the bound properties, fits a projection into the control bounds inset by 54 pixels, and paints
 * its layers in a fixed order. OnPointerPressed rebuilds that same projection, so hit tests line
 * up with what was drawn. It then picks a single gesture by priority: right or middle button,
 * Ctrl/Cmd box selection, prime tower, gizmo, surface hit, and finally empty space. The camera
 * fields are shared by the view presets, FocusObjects and rendering, while the drag fields record
 * each gesture's starting state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class ModelWorkspacePreviewControl : Control
{
    public WorkspaceTransformAxis TransformAxis
    {
        get => GetValue(TransformAxisProperty);
        set => SetValue(TransformAxisProperty, value);
    }

    /// <summary>
    /// The public value is the stored degree field negated and narrowed to float, so its sign is
    /// the opposite of the internal field.
    /// </summary>
    public float CameraHeading => (float)-_cameraHeadingDegrees;

    public float CameraAttitude => (float)-_cameraAttitudeDegrees;

    /// <summary>
    /// Each preset is a (heading, attitude) pair in degrees: isometric is (-38, -34), top is (0,
    /// -89) and bottom is (0, 89).
    /// </summary>
    public void ShowIsometricView() =>
        SetCameraPreset(-38, -34);

    public void ShowTopView() =>
        SetCameraPreset(0, -89);

    public void ShowFrontView() =>
        SetCameraPreset(0, 0);

    /// <summary>
    /// Side and back views differ only in heading (-90 right, 90 left, 180 back), with zero
    /// attitude.
    /// </summary>
    public void ShowRightView() =>
        SetCameraPreset(-90, 0);

    public void ShowLeftView() =>
        SetCameraPreset(90, 0);

    public void ShowBackView() =>
        SetCameraPreset(180, 0);

    public void ShowBottomView() =>
        SetCameraPreset(0, 89);

    public void ShowViewCubeDirection(PreviewViewDirection viewDirection)
    {
        // A null direction throws here, before its heading or attitude is read.
        ArgumentNullException.ThrowIfNull(viewDirection);
        SetCameraPreset(viewDirection.Heading, viewDirection.Attitude);
    }

    /// <summary>
    /// Uses the same heading and attitude as ShowIsometricView.
    /// </summary>
    public void FitCamera() =>
        SetCameraPreset(-38, -34);

    public void ApplyCameraOrientation(float heading, float attitude) =>
        SetCameraPreset(heading, attitude);

    public bool FocusObjects(IReadOnlyCollection<Guid> objectIds)
    {
        var snapshot = Snapshot;
        // With no snapshot or no requested ids, it returns false and leaves the focus bounds, zoom
        // and pan unchanged.
        if (snapshot is null || objectIds.Count == 0)
        {
            return false;
        }

        // Hidden objects are skipped, so a request that names only hidden objects also returns
        // false.
        var bounds = snapshot.Objects
            .Where(candidate => candidate.IsVisible && objectIds.Contains(candidate.Id))
            .Select(static candidate => candidate.Bounds)
            .ToArray();
        if (bounds.Length == 0)
        {
            return false;
        }

        // Merges the boxes into one box from per-axis minima and maxima, e.g. (0,0,0)-(10,10,10)
        // and (20,-5,0)-(30,5,4) give (0,-5,0)-(30,10,10).
        _focusBounds = new ModelBounds(
            bounds.Min(static b => b.MinX),
            bounds.Min(static b => b.MinY),
            bounds.Min(static b => b.MinZ),
            bounds.Max(static b => b.MaxX),
            bounds.Max(static b => b.MaxY),
            bounds.Max(static b => b.MaxZ));
        // Zoom is reset to 1 and pan is cleared, so an earlier zoom or pan does not shift the
        // newly framed box.
        _cameraZoom = 1;
        _cameraPan = default;
        RequestSoftwareRefresh();
        return true;
    }

    public double BrushRadius
    {
        get => GetValue(BrushRadiusProperty);
        set => SetValue(BrushRadiusProperty, value);
    }

    public double SectionViewPercent
    {
        get => GetValue(SectionViewPercentProperty);
        set => SetValue(SectionViewPercentProperty, value);
    }

    public IReadOnlyList<string> FilamentColors
    {
        get => GetValue(FilamentColorsProperty);
        set => SetValue(FilamentColorsProperty, value);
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

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // A hidden control draws nothing and skips the transient-frame recording below.
        if (!IsVisible)
        {
            return;
        }

        RecordTransientFrameIfNeeded();
        var areaBounds = new Rect(0, 0, Bounds.Width, Bounds.Height);
        var isDark = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;

        // The background fill covers the full area in the theme colour before any state is drawn,
        // including the empty state.
        context.DrawRectangle(
            new SolidColorBrush(Color.Parse(isDark ? "#121212" : "#F3F6FB")),
            null,
            areaBounds);

        var snapshot = Snapshot;
        if (snapshot is null)
        {
            DrawEmptyState(context, areaBounds);
            return;
        }

        // A 54-pixel margin on each side, e.g. 800x600 bounds project into a 692x492 rectangle
        // starting at (54, 54).
        var projection = CreateProjection(snapshot, areaBounds.Deflate(54));
        // Modifiers, surface marks and seam anchors are drawn with this set of object ids that
        // have render meshes.
        var meshIds = snapshot.RenderMeshes.Select(item => item.ObjectId).ToHashSet();
        // The plate opacity applies to the plate, and also to the cage and axes while the rotation
        // dial is visible.
        using (context.PushOpacity(EffectiveBuildPlateOpacity))
        {
            if (IsBuildPlateActuallyVisible)
            {
                DrawBuildPlate(
                    context,
                    snapshot.BuildVolume,
                    PrinterDisplayName,
                    snapshot.CoordinateOriginMode,
                    projection);
            }

            if (IsRotationDialVisible)
            {
                DrawBuildVolumeCage(
                    context,
                    snapshot.BuildVolume,
                    snapshot.CoordinateOriginMode,
                    projection);
                DrawAxes(context, snapshot.BuildVolume, projection);
            }
        }

        // When the dial is hidden, the cage and axes are drawn at full opacity, and only if the
        // plate is visible, so each is drawn at most once per frame.
        if (IsBuildPlateActuallyVisible && !IsRotationDialVisible)
        {
            DrawBuildVolumeCage(
                context,
                snapshot.BuildVolume,
                snapshot.CoordinateOriginMode,
                projection);
            DrawAxes(context, snapshot.BuildVolume, projection);
        }
        // The calls run in order, so each later layer paints over earlier ones, and the
        // box-selection rectangle ends up on top of everything.
        DrawModifiers(context, snapshot.Modifiers, meshIds, projection);
        DrawTriangles(context, snapshot, projection);
        DrawPrimeTower(context, PrimeTowerPreview, projection);
        DrawBuildVolumeViolationOverlays(context, snapshot, projection);
        DrawCutPlanePreview(context, CutPlanePreview, projection);
        DrawSurfaceMarks(context, snapshot.SurfaceMarks, meshIds, projection);
        DrawSeamAnchors(context, snapshot.SeamAnchors, meshIds, projection);
        DrawMeasurement(context, Measurement, projection);
        DrawGizmo(context, snapshot, projection, GizmoMode, TransformAxis, _hoverGizmoAxis);
        DrawBrushCursor(
            context,
            projection,
            GizmoMode,
            _hoverSurfacePoint,
            BrushRadius);
        DrawBoxSelection(context);
        // The completed-frame marker is drawn only when both a marker and a prepared frame key
        // exist.
        if (_softwareFrameMarker is not null &&
            _softwareFrameKey is { } preparedKey)
        {
            if (_softwareFrameUsesSurface && _softwareSurface is not null)
            {
                // The surface path needs the top level's render scaling and falls back to 1 when
                // the control is not attached.
                context.Custom(_softwareSurface.CreateCompletedMarkerOperation(
                    new Rect(Bounds.Size),
                    TopLevel.GetTopLevel(this)?.RenderScaling ?? 1d));
            }
            else
            {
                _softwareFrameMarker.DrawCompletedFrame(
                    context,
                    new Rect(Bounds.Size),
                    preparedKey.InputTimestamp);
            }
        }

        // Confirmation happens only on the non-surface path, and only when the prepared frame
        // holds the very same triangle array instance and its geometry matches the current
        // snapshot.
        if (!_softwareFrameUsesSurface &&
            _softwareFrameKey is { } preparedSoftwareFrame &&
            ReferenceEquals(
                preparedSoftwareFrame.Triangles,
                _completeSoftwareTriangles) &&
            HasSameSoftwareGeometry(preparedSoftwareFrame.Snapshot, snapshot))
        {
            ConfirmSoftwareFrame(snapshot);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs eventArgs)
    {
        base.OnPointerPressed(eventArgs);
        var snapshot = Snapshot;
        var point = eventArgs.GetCurrentPoint(this);
        var properties = point.Properties;
        // Without a snapshot, the press is ignored: no focus, no capture and not marked handled.
        if (snapshot is null)
        {
            return;
        }

        Focus();

        // Right or middle button starts a pan, and the pointer is captured so moves outside the
        // control keep arriving.
        if (properties.IsRightButtonPressed || properties.IsMiddleButtonPressed)
        {
            var position = eventArgs.GetPosition(this);
            BeginCameraGesture(OrcaViewportCameraAction.Pan, position);
            _rightClickPending = properties.IsRightButtonPressed;
            _rightClickStart = position;
            // A right press also records its start point and the object under it, if any, using
            // the same projection Render builds.
            if (_rightClickPending)
            {
                var projection = CreateProjection(snapshot, new Rect(0, 0, Bounds.Width, Bounds.Height).Deflate(54));
                _rightClickObjectId = HitTestSurface(snapshot, projection, _rightClickStart)?.ObjectId;
            }
            _capturedPointer = eventArgs.Pointer;
            eventArgs.Pointer.Capture(this);
            eventArgs.Handled = true;
            return;
        }

        if (!properties.IsLeftButtonPressed)
        {
            return;
        }

        // Ctrl or Meta in Select mode starts a box selection whose rectangle is empty at first,
        // because start and current are the same point.
        if (GizmoMode == WorkspaceGizmoMode.Select &&
            (eventArgs.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
        {
            _isBoxSelecting = true;
            _boxSelectionStart = eventArgs.GetPosition(this);
            _boxSelectionCurrent = _boxSelectionStart;
            _capturedPointer = eventArgs.Pointer;
            eventArgs.Pointer.Capture(this);
            eventArgs.Handled = true;
            InvalidateVisual();
            return;
        }

        var projectionForPress = CreateProjection(snapshot, new Rect(0, 0, Bounds.Width, Bounds.Height).Deflate(54));
        var position2 = eventArgs.GetPosition(this);
        var primeTower = PrimeTowerPreview;
        // The prime tower is tested before the gizmo and the objects, so it wins where they
        // overlap on screen.
        if (primeTower is not null &&
            HitTestPrimeTower(primeTower, projectionForPress, position2))
        {
            _dragStart = position2;
            _dragProjection = projectionForPress;
            _isPrimeTowerDragging = true;
            _primeTowerStartX = primeTower.X;
            _primeTowerStartY = primeTower.Y;
            _capturedPointer = eventArgs.Pointer;
            // Started reports the tower's position at press time, which is also saved as the drag
            // origin.
            PrimeTowerMove?.Invoke(this, new WorkspacePrimeTowerMoveEventArgs(
                WorkspaceGizmoGesturePhase.Started,
                primeTower.X,
                primeTower.Y));
            eventArgs.Pointer.Capture(this);
            eventArgs.Handled = true;
            return;
        }

        // A gizmo hit only counts while a visible object is selected; otherwise the press falls
        // through to the surface hit test.
        var gizmoAxis = HitTestGizmo(snapshot, projectionForPress, position2, GizmoMode);
        if (gizmoAxis is { } axis)
        {
            var selected = GetVisibleSelectedObject(snapshot);
            if (selected is not null)
            {
                _dragStart = position2;
                _dragObjectId = selected.Id;
                _dragMode = GizmoMode;
                _dragAxis = axis;
                _dragProjection = projectionForPress;
                PrepareTransformDrag(snapshot, projectionForPress, position2, axis);
                // The gizmo acts on an object that is already selected, so no selection snapshot
                // is needed, unlike a drag that starts on a surface.
                _objectDragNeedsSelectionSnapshot = false;
                // The drag is only pending at this point, not yet active.
                _isObjectDragPending = true;
                _capturedPointer = eventArgs.Pointer;
                GizmoAxisSelected?.Invoke(this, new WorkspaceGizmoAxisSelectedEventArgs(axis));
                UpdateRotationGuidePointer(position2);
                eventArgs.Pointer.Capture(this);
                eventArgs.Handled = true;
                InvalidateVisual();
                return;
            }
        }

        var hit = HitTestSurface(snapshot, projectionForPress, position2);
        // A press on empty space starts a camera rotation and marks a pending empty click.
        if (hit is not { } surfaceHit)
        {
            BeginCameraGesture(OrcaViewportCameraAction.Rotate, position2);
            _emptyLeftClickPending = true;
            _capturedPointer = eventArgs.Pointer;
            eventArgs.Pointer.Capture(this);
            eventArgs.Handled = true;
            return;
        }

        var isPaintMode = IsSurfacePaintMode(GizmoMode);
        var shiftSelection = (eventArgs.KeyModifiers & KeyModifiers.Shift) != 0;
        if (!isPaintMode)
        {
            // The policy uses the shift state, whether the hit object is already selected and the
            // selection count to decide whether exclusive selection waits.
            var deferExclusiveSelection = OrcaViewportInteractionPolicy
                .ShouldDeferExclusiveSelection(
                    shiftSelection,
                    snapshot.SelectedObjectIds.Contains(surfaceHit.ObjectId),
                    snapshot.SelectedObjectIds.Count);
            // When selection is deferred, the object id and hit point are stored and no
            // ObjectSelected event is raised yet.
            _pendingExclusiveSelectionObjectId = deferExclusiveSelection
                ? surfaceHit.ObjectId
                : null;
            _pendingExclusiveSelectionHit = deferExclusiveSelection
                ? surfaceHit.Position
                : null;
            if (!deferExclusiveSelection)
            {
                ObjectSelected?.Invoke(
                    this,
                    new WorkspaceObjectSelectedEventArgs(
                        surfaceHit.ObjectId,
                        shiftSelection,
                        surfaceHit.Position));
            }

            // If the policy forbids a drag for this shift state, the press ends after selection
            // without capturing the pointer.
            if (!OrcaViewportInteractionPolicy.CanStartObjectDrag(shiftSelection))
            {
                eventArgs.Handled = true;
                return;
            }
        }

        if (isPaintMode)
        {
            _dragObjectId = surfaceHit.ObjectId;
            _dragMode = GizmoMode;
            _dragProjection = projectionForPress;
            // These last-paint fields seed the stroke from the pressed triangle, its normal and
            // its screen point.
            _lastPaintPosition = surfaceHit.Position;
            _lastSurfaceNormal = surfaceHit.Normal;
            _lastPaintTriangleIndex = surfaceHit.TriangleIndex;
            _lastPaintScreenPoint = position2;
            _hoverSurfacePoint = surfaceHit.Position;

            SurfacePaint?.Invoke(
                this,
                new WorkspaceSurfacePaintEventArgs(
                    WorkspaceGizmoGesturePhase.Started,
                    _dragMode,
                    _dragObjectId,
                    surfaceHit.Position,
                    BrushRadius,
                    surfaceHit.Normal,
                    surfaceHit.TriangleIndex));
            // Measure, LayOnFace and Workplane are single clicks: Started and Completed are raised
            // together, the projection is cleared and the pointer is not captured.
            if (_dragMode is WorkspaceGizmoMode.Measure or
                WorkspaceGizmoMode.LayOnFace or WorkspaceGizmoMode.Workplane)
            {
                SurfacePaint?.Invoke(
                    this,
                    new WorkspaceSurfacePaintEventArgs(
                        WorkspaceGizmoGesturePhase.Completed,
                        _dragMode,
                        _dragObjectId,
                        surfaceHit.Position,
                        BrushRadius,
                        surfaceHit.Normal,
                        surfaceHit.TriangleIndex));
                _dragProjection = null;
            }
            else
            {
                // The other paint modes keep painting while the pointer is captured.
                _isDragging = true;
                _capturedPointer = eventArgs.Pointer;
                eventArgs.Pointer.Capture(this);
            }
            eventArgs.Handled = true;
            InvalidateVisual();
            return;
        }

        _dragStart = position2;
        _dragObjectId = surfaceHit.ObjectId;
        // For a surface press, the drag mode comes from the policy instead of GizmoMode directly,
        // and the axis comes from TransformAxis.
        _dragMode = OrcaViewportInteractionPolicy.ResolveObjectDragMode(GizmoMode);
        _dragAxis = TransformAxis;
        _dragProjection = projectionForPress;
        _objectDragNeedsSelectionSnapshot = true;
        _isObjectDragPending = true;
        _capturedPointer = eventArgs.Pointer;
        eventArgs.Pointer.Capture(this);
        eventArgs.Handled = true;
    }
}
