// Drag start, transient (pre-commit) preview and completion (release, wheel, gesture, box selection) of gizmo gestures in the GPU workspace preview, written
// from the callers in .PointerInput.cs, the state EndTransientGesturePreview (.GpuLifecycle.cs) undoes, and the software
// control's forms (ModelWorkspacePreviewControl.PointerInput.cs/.HitTestAndDrag.cs): the preview moves the selected objects'
// nodes, their face-paint chunks and the selection overlay by the gesture's post transform.
using System;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System.Runtime.ExceptionServices;
using Brinelor.Desktop.App.Editor;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using Telrabex.SharpEngine.Transformations;
using TorviNia.Core.Models;
using Point = Avalonia.Point;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    private void PrepareTransformDrag(ModelWorkspaceSnapshot snapshot, Point pointer, WorkspaceTransformAxis axis)
    {
        // Rotation geometry is captured once at drag start, so the rings stay fixed while the
        // preview rotates the selection.
        _dragRotationGeometry = GizmoMode == WorkspaceGizmoMode.Rotate
            ? OrcaViewportInteractionPolicy.CalculateSelectionRotationGeometry(snapshot)
            : null;
        var bounds = OrcaViewportInteractionPolicy.CalculateSelectionBounds(snapshot);
        BeginTransientGesturePreview(snapshot, bounds);
        // Rotate and scale pivot on the centre of the selection's combined bounds; move has none.
        _dragSelectionPivot = GizmoMode is WorkspaceGizmoMode.Rotate or WorkspaceGizmoMode.Scale
            ? new((bounds.MinX + bounds.MaxX) / 2, (bounds.MinY + bounds.MaxY) / 2, (bounds.MinZ + bounds.MaxZ) / 2)
            : null;
        if (GizmoMode == WorkspaceGizmoMode.Rotate &&
            TryGetRotationPointer(axis, pointer, out var startAngle, out _))
        {
            // Later pointer angles are measured from this one, so a drag begins at 0 degrees.
            _rotationStartAngleDegrees = startAngle;
            _rotationPreviewAngleDegrees = 0;
        }

        if (GizmoMode != WorkspaceGizmoMode.Scale) return;
        // The pressed handle lies under the pointer, so the screen direction from the projected pivot
        // to the pointer is the handle's direction: dragging away from the centre grows the selection.
        // A span of at least 12 px keeps the factor from jumping near the centre; on the centre,
        // straight up is used.
        var center = _dragSelectionPivot is { } pivot && ProjectCadPoint(ToCadVector(pivot)) is { } projected
            ? projected
            : pointer;
        Avalonia.Vector vector = pointer - center;
        _scaleDragSpan = Math.Max(12, vector.Length);
        _scaleDragDirection = vector.Length <= 0.001
            ? new Vector2(0, -1)
            : new Vector2((float)(vector.X / vector.Length), (float)(vector.Y / vector.Length));
    }

    private void BeginTransientGesturePreview(ModelWorkspaceSnapshot snapshot, ModelBounds selectionBounds)
    {
        _transientGestureSnapshot = snapshot;
        _workspaceErrorGestureState.Prepare();
        _transientGesturePivot = new WorkspacePoint3(
            (selectionBounds.MinX + selectionBounds.MaxX) / 2d,
            (selectionBounds.MinY + selectionBounds.MaxY) / 2d,
            (selectionBounds.MinZ + selectionBounds.MaxZ) / 2d);
        _transientPostTransform = Matrix4x4.Identity;
        _presentedGizmoUpdate = null;
        // The committed CAD transforms of the moved objects; the preview composes onto them and a
        // restore puts them back.
        _transientBaseCadTransforms.Clear();
        foreach (var renderMesh in snapshot.RenderMeshes.Where(mesh =>
                     snapshot.SelectedObjectIds.Contains(mesh.ObjectId) && _renderEntries.ContainsKey(mesh.ObjectId)))
        {
            _transientBaseCadTransforms[renderMesh.ObjectId] = CreateCadTransform(renderMesh);
        }
        _transientLastPresentedTimestamp = 0L;
        _transientMaxFrameGapMilliseconds = 0d;
        _transientMaxPresentMilliseconds = 0d;
        _transientMaxFrameGapInputIndex = 0;
        _transientInputEventCount = 0;
        _transientPresentedFrameCount = 0;
        _transientSnapshotBuildCount = 0;
        _transientFullFeatureRebuildCount = 0;
        _transientDocumentUpdateCount = 0;
        _transientHiddenWorkspaceErrorVisualCount = 0;
        _transientStartGen0Collections = GC.CollectionCount(0);
        _transientStartGen1Collections = GC.CollectionCount(1);
        _transientStartGen2Collections = GC.CollectionCount(2);
        _transientStartGcPauseDuration = GC.GetTotalPauseDuration();
    }

    private void ActivateTransientGesturePreview()
    {
        // Error suppression starts once per gesture, when the drag actually starts, not while the
        // press is only pending.
        if (_transientGestureSnapshot != null &&
            !_workspaceErrorGestureState.IsSuppressed)
        {
            BeginWorkspaceErrorSuppression(_transientGestureSnapshot);
            _workspaceErrorGestureState.Activate();
        }
    }

    private void QueueGizmoUpdate(WorkspaceGizmoGestureEventArgs eventArgs)
    {
        // Only the latest update is kept; it is presented on the next frame, and the document sees
        // just the final one when the gesture completes.
        _pendingGizmoUpdate = eventArgs;
        _transientInputEventCount++;
        if (TopLevel.GetTopLevel(this) is not { } root)
        {
            PresentTransientGizmoUpdate(eventArgs);
            return;
        }
        _gizmoFrameScheduler ??= new(callback => root.RequestAnimationFrame(_ => callback()));
        _gizmoFrameScheduler.Request(() =>
        {
            if (_pendingGizmoUpdate is { } update && !ReferenceEquals(update, _presentedGizmoUpdate))
                PresentTransientGizmoUpdate(update);
        });
    }

    private void PresentTransientGizmoUpdate(WorkspaceGizmoGestureEventArgs eventArgs)
    {
        if (_transientGestureSnapshot == null || _sceneView is null)
        {
            return;
        }

        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        _transientPostTransform = OrcaViewportInteractionPolicy.CreateTransientPostTransform(
            eventArgs.Mode,
            eventArgs.TransformAxis,
            eventArgs.PrimaryDelta,
            eventArgs.SecondaryDelta,
            _transientGesturePivot.GetValueOrDefault());
        foreach (var (objectId, cadTransform) in _transientBaseCadTransforms)
        {
            if (_renderEntries.TryGetValue(objectId, out var entry))
            {
                SetTransientNodeTransform(entry.Node, cadTransform * _transientPostTransform);
            }
            // Face-paint chunks keep their own object transform on their nodes; the chunk root takes
            // only the post transform (EndTransientGesturePreview clears it again).
            foreach (var batch in _facePaintBatches
                         .Where(pair => pair.Key.Item1 == objectId)
                         .Select(pair => pair.Value))
            {
                batch.Root.Transform = new MatrixTransform(CadCoordinateSystem.CadMatrixToYUp(_transientPostTransform));
            }
        }
        _selectionRoot.Transform = new MatrixTransform(CadCoordinateSystem.CadMatrixToYUp(_transientPostTransform));
        _presentedGizmoUpdate = eventArgs;
        _transientPresentedFrameCount++;
        if (_gpuReady)
        {
            _sceneView.RenderScene();
        }

        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        _transientMaxPresentMilliseconds = Math.Max(
            _transientMaxPresentMilliseconds,
            System.Diagnostics.Stopwatch.GetElapsedTime(started, now).TotalMilliseconds);
        if (_transientLastPresentedTimestamp != 0L)
        {
            var gap = System.Diagnostics.Stopwatch.GetElapsedTime(_transientLastPresentedTimestamp, now).TotalMilliseconds;
            if (gap > _transientMaxFrameGapMilliseconds)
            {
                _transientMaxFrameGapMilliseconds = gap;
                _transientMaxFrameGapInputIndex = _transientInputEventCount;
            }
        }
        _transientLastPresentedTimestamp = now;
    }

    private void FlushPendingGizmoUpdate(bool publish)
    {
        var update = _pendingGizmoUpdate;
        _pendingGizmoUpdate = null;
        if (publish && update is not null)
        {
            // An update already on screen is not presented twice before it is published.
            if (!ReferenceEquals(update, _presentedGizmoUpdate))
            {
                PresentTransientGizmoUpdate(update);
            }

            GizmoGesture?.Invoke(this, update);
        }
    }

    private void CompleteGesture(IPointer? pointer, WorkspaceGizmoGesturePhase phase)
    {
        var mode = _dragMode;
        var objectId = _dragObjectId;
        Exception? transactionFailure = null;
        bool documentChanged = false;
        // Cleared before any event is raised, so a re-entering handler sees no active drag.
        _isDragging = false;
        _gizmoFrameScheduler?.Cancel();
        try
        {
            // Only a completed gesture publishes the last queued update; a cancelled one drops it.
            FlushPendingGizmoUpdate(publish: phase == WorkspaceGizmoGesturePhase.Completed);
            if (IsSurfacePaintMode(mode))
            {
                SurfacePaint?.Invoke(this, new WorkspaceSurfacePaintEventArgs(
                    phase, mode, objectId, _lastPaintPosition, BrushRadius, _lastSurfaceNormal, _lastPaintTriangleIndex));
            }
            else
            {
                GizmoGesture?.Invoke(this, new WorkspaceGizmoGestureEventArgs(phase, mode, objectId, 0d, 0d, _dragAxis));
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
                // A completion that throws part way is cancelled on the same channel.
                TryCancelFailedGesture(mode, objectId);
            }
        }
        finally
        {
            ReportTransientGestureSummary();
            EndTransientGesturePreview(phase != WorkspaceGizmoGesturePhase.Completed || !documentChanged);
            _dragStartOnPlane = null;
            _dragRotationGeometry = null;
            _dragSelectionPivot = null;
            _rotationPreviewAngleDegrees = 0d;
            (pointer ?? _capturedPointer)?.Capture(null);
            _capturedPointer = null;
        }

        if (transactionFailure != null)
        {
            // Rethrown only after the control is idle again, keeping the original stack trace.
            ExceptionDispatchInfo.Capture(transactionFailure).Throw();
        }
    }

    private void TryCancelFailedGesture(WorkspaceGizmoMode mode, Guid objectId)
    {
        try
        {
            if (IsSurfacePaintMode(mode))
                SurfacePaint?.Invoke(this, new(WorkspaceGizmoGesturePhase.Cancelled, mode, objectId,
                    _lastPaintPosition, BrushRadius, _lastSurfaceNormal, _lastPaintTriangleIndex));
            else
                GizmoGesture?.Invoke(this, new(WorkspaceGizmoGesturePhase.Cancelled, mode, objectId, 0.0, 0.0, _dragAxis));
        }
        catch { }
    }

    private void CompleteBoxSelection(IPointer? pointer, bool commit)
    {
        var start = _boxSelectionStart;
        var current = _boxSelectionCurrent;
        _isBoxSelecting = false;
        UpdateBoxSelectionVisual();
        (pointer ?? _capturedPointer)?.Capture(null);
        _capturedPointer = null;
        // A click below the drag threshold does not commit, so it never selects an empty set.
        if (commit && OrcaViewportInteractionPolicy.HasExceededDragThreshold(start.X, start.Y, current.X, current.Y) &&
            Snapshot is { } snapshot)
        {
            var selection = OrcaViewportInteractionPolicy.CreateSelectionRectangle(start.X, start.Y, current.X, current.Y);
            var selected = snapshot.Objects
                .Where(item => item.IsVisible && ProjectedBoundsIntersect(item.Bounds, selection))
                .Select(item => item.Id)
                .ToArray();
            ObjectsBoxSelected?.Invoke(this, new(selected));
        }
    }

    /// <summary>
    /// The screen extent of the eight projected box corners against the selection rectangle (as the
    /// software control does): conservative, it never misses an overlapping object.
    /// </summary>
    private bool ProjectedBoundsIntersect(ModelBounds bounds, OrcaSelectionRectangle selection)
    {
        double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
        foreach (var x in new[] { bounds.MinX, bounds.MaxX })
        foreach (var y in new[] { bounds.MinY, bounds.MaxY })
        foreach (var z in new[] { bounds.MinZ, bounds.MaxZ })
        {
            if (ProjectCadPoint(new Vector3((float)x, (float)y, (float)z)) is not { } point)
                return false;
            left = Math.Min(left, point.X);
            top = Math.Min(top, point.Y);
            right = Math.Max(right, point.X);
            bottom = Math.Max(bottom, point.Y);
        }
        return left <= selection.Right && right >= selection.Left && top <= selection.Bottom && bottom >= selection.Top;
    }

    private void OnPreviewPointerReleased(object? sender, PointerReleasedEventArgs eventArgs)
    {
        if (_isPrimeTowerDragging)
        {
            // The Completed position is the current preview, or the start (no move) without one.
            var preview = PrimeTowerPreview;
            _isPrimeTowerDragging = false;
            _dragStartOnPlane = null;
            eventArgs.Pointer.Capture(null);
            _capturedPointer = null;
            PrimeTowerMove?.Invoke(this, new WorkspacePrimeTowerMoveEventArgs(
                WorkspaceGizmoGesturePhase.Completed,
                preview?.X ?? _primeTowerStartX,
                preview?.Y ?? _primeTowerStartY));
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
            var movementReleased = _cameraInteraction.Complete();
            // A press counts as a click only if the camera never moved during it.
            var showContextMenu = _rightClickPending && !movementReleased;
            var emptyLeftClick = _emptyLeftClickPending && !movementReleased && !_brepPickSuppressClear;
            var observationPick = movementReleased ? null : _observationPick;
            var contextObjectId = _rightClickObjectId;
            _rightClickPending = false;
            _emptyLeftClickPending = false;
            _observationPick = null;
            _rightClickObjectId = null;
            _brepPickSuppressClear = false;
            _brepPickPress = null;
            // Capture is released before menus or selection events, so popups do not compete for
            // the pointer.
            eventArgs.Pointer.Capture(null);
            _capturedPointer = null;
            if (showContextMenu)
            {
                ContextMenuRequested?.Invoke(this, new WorkspaceContextMenuRequestedEventArgs(contextObjectId));
            }
            else if (observationPick is { } pick)
            {
                ObservationObjectPicked?.Invoke(this, new WorkspaceObjectSelectedEventArgs(pick.Item1, false, pick.Item2));
            }
            else if (emptyLeftClick)
            {
                SelectionClearRequested?.Invoke(this, EventArgs.Empty);
            }

            RequestCameraFrame(eventArgs.Timestamp);
            eventArgs.Handled = true;
            return;
        }

        if (_isObjectDragPending)
        {
            var pendingObjectId = _pendingExclusiveSelectionObjectId;
            var pendingHit = _pendingExclusiveSelectionHit;
            _isObjectDragPending = false;
            _pendingExclusiveSelectionObjectId = null;
            _pendingExclusiveSelectionHit = null;
            _pendingGizmoUpdate = null;
            // A prepared preview is undone before the click selects the object.
            EndTransientGesturePreview(restore: true);
            _dragStartOnPlane = null;
            _dragRotationGeometry = null;
            _dragSelectionPivot = null;
            eventArgs.Pointer.Capture(null);
            _capturedPointer = null;
            if (pendingObjectId is { } selectedObjectId)
            {
                ObjectSelected?.Invoke(this, new WorkspaceObjectSelectedEventArgs(selectedObjectId, false, pendingHit));
            }
            eventArgs.Handled = true;
            return;
        }

        if (!_isDragging)
        {
            return;
        }

        CompleteGesture(eventArgs.Pointer, WorkspaceGizmoGesturePhase.Completed);
        eventArgs.Handled = true;
    }

    private void OnPreviewPointerWheelChanged(object? sender, PointerWheelEventArgs eventArgs)
    {
        if (!_gpuReady || _camera is null || Math.Abs(eventArgs.Delta.Y) < double.Epsilon)
        {
            return;
        }
        var currentZoom = GetCurrentCameraZoom();
        var nextZoom = ViewportCameraInteractionController.CalculateZoom(
            currentZoom,
            DesktopViewportInputPolicy.ApplyWheelDirection(eventArgs.Delta.Y));
        // A negligible zoom change leaves the event unhandled, so it can bubble up.
        if (Math.Abs(nextZoom - currentZoom) < 0.0001)
        {
            return;
        }
        _camera.Distance = (float)ViewportCameraInteractionController.CalculateCameraDistance(_cameraFitDistance, nextZoom);
        RequestCameraFrame(eventArgs.Timestamp);
        eventArgs.Handled = true;
    }
}
