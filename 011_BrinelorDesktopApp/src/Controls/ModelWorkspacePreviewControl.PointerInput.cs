/*
 * Handles pointer, keyboard and wheel input for the workspace preview, checking gesture states in
 * a fixed order: prime tower drag, box selection, camera interaction, pending object drag, then an
 * active transform or surface-paint drag. Each gesture reports Started, Updated, Completed or
 * Cancelled phases through the control's events. Transform updates are queued and drawn locally as
 * a transient post-transform; the latest queued update is raised by FlushPendingGizmoUpdate when
 * the gesture completes. A transient preview session, begun from a snapshot and selection bounds,
 * keeps frame statistics and hides error visuals for the affected objects until a restore or a
 * later formal snapshot releases them. Release, capture loss and Escape each end the same states,
 * and the last two report Cancelled with the starting values.
 */
using System;
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.ExceptionServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.App.Services;
using SkiaSharp;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using Telrabex.SharpEngine.Common;
using TorviNia.Geometry;
using AvaloniaPoint = Avalonia.Point;
using AvaloniaRect = Avalonia.Rect;
using AvaloniaVector = Avalonia.Vector;
using ChromiumColors = Avalonia.Media.Colors;
using SkiaPaint = SkiaSharp.SKPaint;
using SkiaPoint = SkiaSharp.SKPoint;
using SkiaRect = SkiaSharp.SKRect;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class ModelWorkspacePreviewControl : Control
{
    /// <summary>
    /// States are checked in priority order, and each active state marks the event handled and
    /// returns, so lower states never see the move.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs eventArgs)
    {
        base.OnPointerMoved(eventArgs);
        var position = eventArgs.GetPosition(this);
        if (_isPrimeTowerDragging && _dragProjection is { } towerProjection)
        {
            // The offset always comes from the drag start rather than the previous move, so the
            // position is start plus total delta and cannot drift; for example, a start of (10,
            // 20) and a mapped delta of (3, -2) report (13, 18).
            var (buildDeltaX, buildDeltaY) = towerProjection.ScreenDeltaToBuildPlane(position - _dragStart);
            PrimeTowerMove?.Invoke(
                this,
                new WorkspacePrimeTowerMoveEventArgs(
                    WorkspaceGizmoGesturePhase.Updated,
                    _primeTowerStartX + buildDeltaX,
                    _primeTowerStartY + buildDeltaY));
            eventArgs.Handled = true;
            return;
        }
        if (_isBoxSelecting)
        {
            // Only the current corner is stored here; the rectangle is drawn on the next render.
            _boxSelectionCurrent = position;
            InvalidateVisual();
            eventArgs.Handled = true;
            return;
        }

        if (_cameraInteraction.IsActive)
        {
            var cameraUpdate = _cameraInteraction.Update(position);
            // A null update leaves the camera unchanged but still consumes the move.
            if (cameraUpdate is null)
            {
                eventArgs.Handled = true;
                return;
            }

            // Once the camera actually moves, the press counts as a drag, so release neither opens
            // the context menu nor clears the selection.
            _emptyLeftClickPending = false;
            _rightClickPending = false;
            if (cameraUpdate.Value.Action == OrcaViewportCameraAction.Rotate)
            {
                // Orientation is recomputed from the heading and attitude captured at gesture
                // start plus the total delta, so rounding does not build up across moves.
                var cameraDelta = DesktopViewportInputPolicy.ApplyRotationDirection(cameraUpdate.Value.TotalDelta);
                var cameraOrientation = ViewportCameraInteractionController.CalculateOrientation(
                    _cameraDragStartHeading,
                    _cameraDragStartAttitude,
                    cameraDelta,
                    Bounds.Width,
                    Bounds.Height);
                // The fields hold the negation of the values captured from CameraHeading and
                // CameraAttitude, which RestoreCameraGestureStart and SetCameraPreset also follow.
                _cameraHeadingDegrees = -cameraOrientation.Heading;
                _cameraAttitudeDegrees = -cameraOrientation.Attitude;
                CameraOrientationChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // Pan is likewise absolute: start pan plus total pointer delta.
                _cameraPan = _cameraDragStartPan + cameraUpdate.Value.TotalDelta;
            }

            RequestSoftwareRefresh();
            eventArgs.Handled = true;
            return;
        }

        var snapshot = Snapshot;
        // Gizmo hover feedback is tracked only while no drag is active or pending, so the hovered
        // axis stays fixed during a gesture.
        if (!_isDragging && !_isObjectDragPending && snapshot is not null)
        {
            UpdateRotationGuidePointer(position);

            // The projection uses the control bounds inset by 54 on every side, the same rectangle
            // used for the surface hit test below.
            var projection = CreateProjection(snapshot, new AvaloniaRect(0, 0, Bounds.Width, Bounds.Height).Deflate(54));
            var hoveredAxis = HitTestGizmo(snapshot, projection, position, GizmoMode);
            // The cursor and a redraw change only when the hovered axis changes, not on every
            // move.
            if (_hoverGizmoAxis != hoveredAxis)
            {
                _hoverGizmoAxis = hoveredAxis;
                Cursor = new Cursor(hoveredAxis is null ? StandardCursorType.Arrow : StandardCursorType.SizeAll);
                InvalidateVisual();
            }
        }

        SurfaceHit? hoveredSurfaceHit = null;
        // Surface hits are needed while a paint mode is selected or a paint drag is running.
        if (IsSurfacePaintMode(GizmoMode) ||
            (IsSurfacePaintMode(_dragMode) && _isDragging))
        {
            if (snapshot is not null)
            {
                var projection = CreateProjection(
                    snapshot,
                    new AvaloniaRect(0, 0, Bounds.Width, Bounds.Height).Deflate(54));
                // During a drag the projection captured at drag start is used, so hits stay
                // consistent with the view the stroke began in.
                hoveredSurfaceHit = HitTestSurface(
                    snapshot,
                    _isDragging && _dragProjection is { } dragProjection
                        ? dragProjection
                        : projection,
                    position);
                // A miss clears the hover point to null.
                _hoverSurfacePoint = hoveredSurfaceHit?.Position;
                InvalidateVisual();
            }
        }

        // A pending drag consumes every move but stays pending until the pointer passes the drag
        // threshold from the press point.
        if (_isObjectDragPending)
        {
            eventArgs.Handled = true;
            if (!OrcaViewportInteractionPolicy.HasExceededDragThreshold(
                _dragStart.X,
                _dragStart.Y,
                position.X,
                position.Y))
            {
                return;
            }

            // When the drag must wait for a selection snapshot, it is promoted only once the
            // snapshot shows the dragged object visible and selected; otherwise the move returns
            // and the check repeats on the next move.
            if (_objectDragNeedsSelectionSnapshot)
            {
                if (snapshot is null ||
                    _dragProjection is not { } dragSelectionProjection ||
                    !snapshot.Objects.Any(item =>
                        item.Id == _dragObjectId &&
                        item.IsVisible &&
                        (snapshot.SelectedObjectIds.Contains(item.Id) ||
                         snapshot.SelectedObjectId == item.Id)))
                {
                    return;
                }

                PrepareTransformDrag(snapshot, dragSelectionProjection, _dragStart, _dragAxis);
                _objectDragNeedsSelectionSnapshot = false;
            }

            // Promotion clears the pending exclusive selection, so release will not also select
            // the object, and raises Started with zero deltas.
            _isObjectDragPending = false;
            _pendingExclusiveSelectionObjectId = null;
            _isDragging = true;
            ActivateTransientGesturePreview();
            GizmoGesture?.Invoke(
                this,
                new WorkspaceGizmoGestureEventArgs(
                    WorkspaceGizmoGesturePhase.Started,
                    _dragMode,
                    _dragObjectId,
                    0d,
                    0d,
                    _dragAxis));
        }

        // Everything below runs only for an active drag that has a captured projection.
        if (!_isDragging || _dragProjection is not { } gestureProjection)
        {
            return;
        }

        if (IsSurfacePaintMode(_dragMode))
        {
            // Paint stamps land only on the dragged object and are spaced at least 4 pixels apart
            // on screen. The last stamp's data is kept so CompleteGesture can repeat it in the
            // final event.
            if (snapshot is not null &&
                hoveredSurfaceHit is { } hit &&
                hit.ObjectId == _dragObjectId &&
                DistanceOnScreen(position, _lastPaintScreenPoint) >= 4d)
            {
                _lastPaintScreenPoint = position;
                _lastPaintPosition = hit.Position;
                _lastSurfaceNormal = hit.Normal;
                _lastPaintTriangleIndex = hit.TriangleIndex;
                SurfacePaint?.Invoke(
                    this,
                    new WorkspaceSurfacePaintEventArgs(
                        WorkspaceGizmoGesturePhase.Updated,
                        _dragMode,
                        _dragObjectId,
                        hit.Position,
                        BrushRadius,
                        hit.Normal,
                        hit.TriangleIndex));
            }

            eventArgs.Handled = true;
            return;
        }

        // The delta is measured from the drag start, and the update is queued rather than raised
        // directly.
        var delta = position - _dragStart;
        var (primaryDelta, secondaryDelta) = CalculateTransformDelta(position, delta, snapshot, gestureProjection);
        QueueGizmoUpdate(
            new WorkspaceGizmoGestureEventArgs(
                WorkspaceGizmoGesturePhase.Updated,
                _dragMode,
                _dragObjectId,
                primaryDelta,
                secondaryDelta,
                _dragAxis));
        eventArgs.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs eventArgs)
    {
        base.OnPointerReleased(eventArgs);

        // On release the prime tower reports PrimeTowerPreview's position when one exists,
        // otherwise its start position.
        if (_isPrimeTowerDragging)
        {
            var originalPreview = PrimeTowerPreview;
            _isPrimeTowerDragging = false;
            _dragProjection = null;
            eventArgs.Pointer.Capture(null);
            _capturedPointer = null;
            PrimeTowerMove?.Invoke(
                this,
                new WorkspacePrimeTowerMoveEventArgs(
                    WorkspaceGizmoGesturePhase.Completed,
                    originalPreview?.X ?? _primeTowerStartX,
                    originalPreview?.Y ?? _primeTowerStartY));
            eventArgs.Handled = true;
            return;
        }
        if (_isBoxSelecting)
        {
            CompleteBoxSelection(eventArgs.Pointer, commit: true);
            eventArgs.Handled = true;
            return;
        }

        if (_cameraInteraction.IsActive)
        {
            // The click flags act only when the camera interaction reports no movement. Capture is
            // released before the events are raised.
            var movementReleased = _cameraInteraction.Complete();
            var showContextMenu = _rightClickPending && !movementReleased;
            var emptyLeftClick = _emptyLeftClickPending && !movementReleased;
            var contextObjectId = _rightClickObjectId;
            _rightClickPending = false;
            _emptyLeftClickPending = false;
            _rightClickObjectId = null;
            eventArgs.Pointer.Capture(null);
            _capturedPointer = null;
            if (showContextMenu)
            {
                ContextMenuRequested?.Invoke(this, new WorkspaceContextMenuRequestedEventArgs(contextObjectId));
            }
            else if (emptyLeftClick)
            {
                SelectionClearRequested?.Invoke(this, EventArgs.Empty);
            }

            RequestSoftwareRefresh();
            eventArgs.Handled = true;
            return;
        }

        // A drag that never passed the threshold is treated as a click. The transient preview is
        // restored and the pending object, if any, is selected with the stored hit.
        if (_isObjectDragPending)
        {
            var pendingObjectId = _pendingExclusiveSelectionObjectId;
            var pendingHit = _pendingExclusiveSelectionHit;
            _isObjectDragPending = false;
            _pendingExclusiveSelectionObjectId = null;
            _pendingExclusiveSelectionHit = null;
            _pendingGizmoUpdate = null;
            EndTransientGesturePreview(restore: true);
            _dragProjection = null;
            _dragRotationGeometry = null;
            _dragSelectionPivot = null;
            eventArgs.Pointer.Capture(null);
            _capturedPointer = null;
            if (pendingObjectId is { } selectedObjectId)
            {
                ObjectSelected?.Invoke(this, new WorkspaceObjectSelectedEventArgs(selectedObjectId, false, pendingHit));
            }

            InvalidateVisual();
            eventArgs.Handled = true;
            return;
        }

        // Without an active drag there is nothing to complete, and the event is left unhandled.
        if (!_isDragging)
        {
            return;
        }

        CompleteGesture(eventArgs.Pointer, WorkspaceGizmoGesturePhase.Completed);
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Capture is already gone, so no Capture(null) call is needed. Click flags are cleared first,
    /// then whichever state is active is cancelled.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs eventArgs)
    {
        base.OnPointerCaptureLost(eventArgs);
        _capturedPointer = null;
        _rightClickPending = false;
        _emptyLeftClickPending = false;
        _rightClickObjectId = null;
        if (_isPrimeTowerDragging)
        {
            _isPrimeTowerDragging = false;
            _dragProjection = null;
            // A cancelled prime tower drag reports its start position so listeners revert the
            // move.
            PrimeTowerMove?.Invoke(
                this,
                new WorkspacePrimeTowerMoveEventArgs(
                    WorkspaceGizmoGesturePhase.Cancelled,
                    _primeTowerStartX,
                    _primeTowerStartY));
            return;
        }
        if (_isBoxSelecting)
        {
            CompleteBoxSelection(eventArgs.Pointer, commit: false);
            return;
        }

        if (_cameraInteraction.IsActive)
        {
            // The camera returns to the values captured in BeginCameraGesture before the
            // interaction is cancelled.
            RestoreCameraGestureStart();
            _cameraInteraction.Cancel();
            RequestSoftwareRefresh();
            return;
        }

        if (_isObjectDragPending)
        {
            _isObjectDragPending = false;
            _pendingExclusiveSelectionObjectId = null;
            _pendingGizmoUpdate = null;
            EndTransientGesturePreview(restore: true);
            _dragProjection = null;
            _dragRotationGeometry = null;
            _dragSelectionPivot = null;
            return;
        }

        if (_isDragging)
        {
            CompleteGesture(eventArgs.Pointer, WorkspaceGizmoGesturePhase.Cancelled);
        }
    }

    protected override void OnPointerExited(PointerEventArgs eventArgs)
    {
        base.OnPointerExited(eventArgs);
        // Hover feedback is cleared only when no drag is active or pending, so leaving the control
        // mid-gesture keeps the gesture's state.
        if (!_isDragging && !_isObjectDragPending)
        {
            ReportRotationGuide(null, null);
            _hoverSurfacePoint = null;
            _hoverGizmoAxis = null;
            Cursor = new Cursor(StandardCursorType.Arrow);
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Escape cancels whichever state is active, in the same priority order as the pointer
    /// handlers. Home resets the camera during any gesture, because every earlier branch also
    /// requires Escape.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        base.OnKeyDown(eventArgs);
        if (_isPrimeTowerDragging && eventArgs.Key == Key.Escape)
        {
            _isPrimeTowerDragging = false;
            _dragProjection = null;
            // The pointer is not part of key events, so the stored captured pointer is used to
            // release capture.
            _capturedPointer?.Capture(null);
            _capturedPointer = null;
            PrimeTowerMove?.Invoke(
                this,
                new WorkspacePrimeTowerMoveEventArgs(
                    WorkspaceGizmoGesturePhase.Cancelled,
                    _primeTowerStartX,
                    _primeTowerStartY));
            InvalidateVisual();
            eventArgs.Handled = true;
            return;
        }
        if (_isBoxSelecting && eventArgs.Key == Key.Escape)
        {
            CompleteBoxSelection(null, commit: false);
            eventArgs.Handled = true;
            return;
        }
        if (_cameraInteraction.IsActive && eventArgs.Key == Key.Escape)
        {
            RestoreCameraGestureStart();
            _cameraInteraction.Cancel();
            _rightClickPending = false;
            _emptyLeftClickPending = false;
            _rightClickObjectId = null;
            _capturedPointer?.Capture(null);
            _capturedPointer = null;
            // Unlike capture loss, this path only invalidates the visual and does not request a
            // software refresh.
            InvalidateVisual();
            eventArgs.Handled = true;
        }
        else if (_isObjectDragPending && eventArgs.Key == Key.Escape)
        {
            _isObjectDragPending = false;
            _pendingExclusiveSelectionObjectId = null;
            _pendingGizmoUpdate = null;
            EndTransientGesturePreview(restore: true);
            _dragProjection = null;
            _dragRotationGeometry = null;
            _dragSelectionPivot = null;
            _capturedPointer?.Capture(null);
            _capturedPointer = null;
            eventArgs.Handled = true;
        }
        else if (_isDragging && eventArgs.Key == Key.Escape)
        {
            CompleteGesture(null, WorkspaceGizmoGesturePhase.Cancelled);
            eventArgs.Handled = true;
        }
        else if (eventArgs.Key == Key.Home)
        {
            ResetCamera();
            eventArgs.Handled = true;
        }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs eventArgs)
    {
        base.OnPointerWheelChanged(eventArgs);
        // Wheel input does nothing without a snapshot or without a vertical delta.
        if (Snapshot is null || Math.Abs(eventArgs.Delta.Y) < double.Epsilon)
        {
            return;
        }

        var previousZoom = _cameraZoom;
        var zoom = ViewportCameraInteractionController.CalculateZoom(
            previousZoom,
            DesktopViewportInputPolicy.ApplyWheelDirection(eventArgs.Delta.Y));
        // A step that changes zoom by less than 0.0001 is ignored and left unhandled, so it
        // triggers no refresh.
        if (Math.Abs(zoom - previousZoom) < 0.0001)
        {
            return;
        }

        _cameraZoom = zoom;
        (_softwareTransientResolution ??= new SoftwarePreviewInteraction(RequestSoftwareRefresh)).Pulse();
        RequestSoftwareRefresh();
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Home goes through SetCameraPreset, so it also resets zoom and pan and cancels any camera
    /// gesture.
    /// </summary>
    private void ResetCamera() => SetCameraPreset(-38f, -34f);

    /// <summary>
    /// Start values are captured in their public, non-negated form; rotation and restore both
    /// negate them back into the fields.
    /// </summary>
    private void BeginCameraGesture(OrcaViewportCameraAction action, AvaloniaPoint start)
    {
        _cameraInteraction.Begin(action, start);
        _cameraDragStartHeading = CameraHeading;
        _cameraDragStartAttitude = CameraAttitude;
        _cameraDragStartPan = _cameraPan;
    }

    /// <summary>
    /// Restoring also drops the pending click flags, so a cancelled camera drag can neither open a
    /// menu nor clear the selection.
    /// </summary>
    private void RestoreCameraGestureStart()
    {
        _cameraHeadingDegrees = -_cameraDragStartHeading;
        _cameraAttitudeDegrees = -_cameraDragStartAttitude;
        _cameraPan = _cameraDragStartPan;
        _rightClickPending = false;
        _emptyLeftClickPending = false;
        _rightClickObjectId = null;
    }

    /// <summary>
    /// Non-finite input leaves the camera untouched. Heading is normalized and attitude is negated
    /// and then clamped to ±89; for example, an attitude of 120 becomes -120 and then -89. Focus
    /// bounds, zoom and pan are all reset.
    /// </summary>
    private void SetCameraPreset(float heading, float attitude)
    {
        if (!float.IsFinite(heading) || !float.IsFinite(attitude))
        {
            return;
        }

        _cameraInteraction.Cancel();
        _focusBounds = null;
        _cameraHeadingDegrees = -ViewportCameraInteractionController.NormalizeHeading(heading);
        _cameraAttitudeDegrees = Math.Clamp(-attitude, -89f, 89f);
        _cameraZoom = 1d;
        _cameraPan = default;
        RequestSoftwareRefresh();
        CameraOrientationChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// _isDragging is cleared first, so handlers raised from here see no active drag. Only a
    /// Completed phase publishes the queued update, raises the final event and counts a document
    /// update. A failure on Completed triggers TryCancelFailedGesture, and cleanup in finally runs
    /// whatever the outcome.
    /// </summary>
    private void CompleteGesture(IPointer? pointer, WorkspaceGizmoGesturePhase phase)
    {
        var mode = _dragMode;
        var objectId = _dragObjectId;
        Exception? transactionFailure = null;
        bool documentChanged = false;
        _isDragging = false;
        try
        {
            FlushPendingGizmoUpdate(publish: phase == WorkspaceGizmoGesturePhase.Completed);

            if (IsSurfacePaintMode(mode))
            {
                SurfacePaint?.Invoke(
                    this,
                    new WorkspaceSurfacePaintEventArgs(
                        phase,
                        mode,
                        objectId,
                        _lastPaintPosition,
                        BrushRadius,
                        _lastSurfaceNormal,
                        _lastPaintTriangleIndex));
            }
            else
            {
                GizmoGesture?.Invoke(
                    this,
                    new WorkspaceGizmoGestureEventArgs(
                        phase, mode, objectId, 0d, 0d, _dragAxis));
            }

            if (phase == WorkspaceGizmoGesturePhase.Completed)
            {
                _transientDocumentUpdateCount++;
                documentChanged = true;
            }
        }
        catch (Exception exception)
        {
            transactionFailure = exception;
            if (phase == WorkspaceGizmoGesturePhase.Completed)
            {
                TryCancelFailedGesture(mode, objectId);
            }
        }
        finally
        {
            ReportTransientGestureSummary();
            // The preview is restored when the gesture was cancelled or failed before the document
            // change was counted; after a successful completion it is kept for the formal
            // snapshot.
            EndTransientGesturePreview(
                phase != WorkspaceGizmoGesturePhase.Completed || !documentChanged);
            _dragProjection = null;
            _dragRotationGeometry = null;
            _dragSelectionPivot = null;
            _rotationPreviewAngleDegrees = 0d;
            (pointer ?? _capturedPointer)?.Capture(null);
            _capturedPointer = null;
        }

        if (transactionFailure != null)
        {
            // The failure is rethrown with its original stack trace only after all drag state has
            // been reset.
            ExceptionDispatchInfo.Capture(transactionFailure).Throw();
        }
    }

    /// <summary>
    /// Only the latest update is kept, and each call replaces the previous one. It is counted as an
    /// input event and drawn locally at once.
    /// </summary>
    private void QueueGizmoUpdate(WorkspaceGizmoGestureEventArgs eventArgs)
    {
        _pendingGizmoUpdate = eventArgs;
        _transientInputEventCount++;
        PresentTransientGizmoUpdate(eventArgs);
        RequestSoftwareRefresh();
    }

    /// <summary>
    /// Without a transient snapshot, nothing is drawn. Otherwise the post-transform is built about
    /// the gesture pivot, or about the default point when no pivot exists. Bumping the preview
    /// version lets RecordTransientFrameIfNeeded count the next rendered frame.
    /// </summary>
    private void PresentTransientGizmoUpdate(WorkspaceGizmoGestureEventArgs eventArgs)
    {
        if (_transientGestureSnapshot == null)
        {
            return;
        }

        _transientPostTransform = OrcaViewportInteractionPolicy.CreateTransientPostTransform(
            eventArgs.Mode,
            eventArgs.TransformAxis,
            eventArgs.PrimaryDelta,
            eventArgs.SecondaryDelta,
            _transientGesturePivot.GetValueOrDefault());
        _transientVisualPivot = _transientGesturePivot is { } pivot
            ? OrcaViewportInteractionPolicy.TransformPoint(pivot, _transientPostTransform)
            : null;
        _presentedGizmoUpdate = eventArgs;
        _transientPreviewVersion++;
        InvalidateVisual();
    }

    /// <summary>
    /// The pending update is always cleared. It is raised only when publish is set, and it is
    /// presented first unless it is already the presented update, so it is never drawn twice.
    /// </summary>
    private void FlushPendingGizmoUpdate(bool publish)
    {
        var update = _pendingGizmoUpdate;
        _pendingGizmoUpdate = null;
        if (publish && update is not null)
        {
            if (!ReferenceEquals(update, _presentedGizmoUpdate))
            {
                PresentTransientGizmoUpdate(update);
            }

            GizmoGesture?.Invoke(this, update);
        }
    }

    /// <summary>
    /// The pivot is the center of the selection bounds; for example, X from 0 to 10 gives 5. Every
    /// frame and event counter restarts at zero for the new session.
    /// </summary>
    private void BeginTransientGesturePreview(
        ModelWorkspaceSnapshot snapshot,
        ModelBounds selectionBounds)
    {
        _transientGestureSnapshot = snapshot;
        _workspaceErrorGestureState.Prepare();
        _transientGesturePivot = new WorkspacePoint3(
            (selectionBounds.MinX + selectionBounds.MaxX) / 2d,
            (selectionBounds.MinY + selectionBounds.MaxY) / 2d,
            (selectionBounds.MinZ + selectionBounds.MaxZ) / 2d);
        _transientVisualPivot = _transientGesturePivot;
        _transientPostTransform = Matrix4x4.Identity;
        _presentedGizmoUpdate = null;
        _transientLastPresentedTimestamp = 0L;
        _transientMaxFrameGapMilliseconds = 0d;
        _transientInputEventCount = 0;
        _transientPreviewVersion = 0;
        _transientRenderedVersion = 0;
        _transientPresentedFrameCount = 0;
        _transientSnapshotBuildCount = 0;
        _transientFullFeatureRebuildCount = 0;
        _transientDocumentUpdateCount = 0;
        _transientHiddenWorkspaceErrorVisualCount = 0;
    }

    /// <summary>
    /// Error suppression starts at most once per session, and only after a preview session has
    /// begun.
    /// </summary>
    private void ActivateTransientGesturePreview()
    {
        if (_transientGestureSnapshot != null &&
            !_workspaceErrorGestureState.IsSuppressed)
        {
            BeginWorkspaceErrorSuppression(_transientGestureSnapshot);
            _workspaceErrorGestureState.Activate();
        }
    }

    /// <summary>
    /// A frame is recorded only when a preview version has not been rendered yet. Stopwatch ticks
    /// are converted to milliseconds; for example, a gap of Frequency/60 ticks gives about 16.67
    /// ms. The first frame has no previous timestamp, so it records no gap.
    /// </summary>
    private void RecordTransientFrameIfNeeded()
    {
        if (_transientGestureSnapshot == null ||
            _transientRenderedVersion == _transientPreviewVersion)
        {
            return;
        }

        var timestamp = Stopwatch.GetTimestamp();
        if (_transientLastPresentedTimestamp > 0L)
        {
            var frameGap = (timestamp - _transientLastPresentedTimestamp) * 1000d /
                Stopwatch.Frequency;
            _transientMaxFrameGapMilliseconds = Math.Max(
                _transientMaxFrameGapMilliseconds,
                frameGap);
        }

        _transientLastPresentedTimestamp = timestamp;
        _transientRenderedVersion = _transientPreviewVersion;
        _transientPresentedFrameCount++;
    }

    private void EndTransientGesturePreview(bool restore)
    {
        ReportRotationGuide(null, null);
        // When the preview is kept, the error-state object may hold suppression until a formal
        // snapshot arrives. It is released now on restore or when End returns true.
        var releaseErrorSuppression = _workspaceErrorGestureState.End(
            waitForFormalSnapshot: !restore);
        if (restore || releaseErrorSuppression)
        {
            ReleaseWorkspaceErrorSuppression();
        }

        _transientGestureSnapshot = null;
        _transientGesturePivot = null;
        _transientVisualPivot = null;
        _transientPostTransform = Matrix4x4.Identity;
        _presentedGizmoUpdate = null;
        _transientLastPresentedTimestamp = 0L;
        // Only a restore needs a redraw here; a kept preview is replaced when the next snapshot
        // renders.
        if (restore)
        {
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Any earlier suppression is released first, so ids from a previous gesture do not linger. The
    /// hidden count adds build-volume violations of suppressed objects to overlaps touching either
    /// side; an overlap with both sides suppressed is counted once.
    /// </summary>
    private void BeginWorkspaceErrorSuppression(ModelWorkspaceSnapshot snapshot)
    {
        ReleaseWorkspaceErrorSuppression();
        _workspaceErrorSuppressionSourceSnapshot = snapshot;
        _suppressedWorkspaceErrorObjectIds.UnionWith(
            OrcaViewportInteractionPolicy.ResolveTransientWorkspaceErrorObjectIds(
                snapshot.SelectedObjectIds,
                snapshot.ObjectOverlaps));
        _softwareErrorAppearanceVersion = AppErrorAppearanceService.Advance();
        _transientHiddenWorkspaceErrorVisualCount =
            snapshot.BuildVolumeViolations.Count(violation =>
                    _suppressedWorkspaceErrorObjectIds.Contains(violation.ObjectId)) +
            snapshot.ObjectOverlaps.Count(overlap =>
                    _suppressedWorkspaceErrorObjectIds.Contains(overlap.FirstObjectId) ||
                    _suppressedWorkspaceErrorObjectIds.Contains(overlap.SecondObjectId));
    }

    /// <summary>
    /// Suppression is lifted by an incoming snapshot only when it is active, no drag is running,
    /// and the snapshot is a non-preview snapshot other than the one suppression began from.
    /// </summary>
    private void ReleaseWorkspaceErrorSuppressionForSnapshot(ModelWorkspaceSnapshot snapshot)
    {
        if (_workspaceErrorSuppressionSourceSnapshot == null ||
            _isDragging ||
            snapshot.IsInteractionPreview ||
            ReferenceEquals(snapshot, _workspaceErrorSuppressionSourceSnapshot))
        {
            return;
        }

        ReleaseWorkspaceErrorSuppression();
    }

    /// <summary>
    /// A new appearance version is taken from AppErrorAppearanceService, as when suppression
    /// begins, so the error visuals' appearance version changes on both transitions.
    /// </summary>
    private void ReleaseWorkspaceErrorSuppression()
    {
        _suppressedWorkspaceErrorObjectIds.Clear();
        _softwareErrorAppearanceVersion = AppErrorAppearanceService.Advance();
        _workspaceErrorSuppressionSourceSnapshot = null;
        _workspaceErrorGestureState.Release();
    }
}
