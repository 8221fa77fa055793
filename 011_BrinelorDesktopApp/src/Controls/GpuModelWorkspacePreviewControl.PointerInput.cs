/*
 * Turns pointer presses and moves over the 3D scene view into camera gestures, selections, surface
 * paint strokes, prime tower drags, box selections and gizmo transform drags. The press handler
 * tests conditions in a fixed priority order, picks one gesture, records its start state in shared
 * fields and usually captures the pointer. The move handler reads those same fields to continue
 * whichever gesture is active. Object drags begin as pending and only become real once the pointer
 * passes a drag threshold, the selection is confirmed in the snapshot and a subscriber accepts the
 * Started gesture. Results leave the control only through events and queued gizmo updates.
 */
using System;
using System.Linq;
using Telrabex.SharpEngine;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Workspace;
using Microsoft.Extensions.Logging.Abstractions;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    // === Pointer events ===

    private void OnPreviewPointerPressed(object? sender, PointerPressedEventArgs eventArgs)
    {
        // Presses are ignored until the GPU view is ready and the scene view exists, so no gesture
        // state is recorded against a scene that is not rendering.
        if (!_gpuReady || _sceneView is null)
        {
            return;
        }

        // Positions are taken relative to the scene view, the same space that the hit tests and
        // camera math use.
        var point = eventArgs.GetCurrentPoint(_sceneView);
        if (point.Properties.PointerUpdateKind == Avalonia.Input.PointerUpdateKind.RightButtonPressed)
        {
            Focus();
            BeginCameraGesture(OrcaViewportCameraAction.Pan, point.Position);
            // 右键：照常平移视角，但记下起点；松开时若几乎没动，就当作一次点击（选中/上下文菜单）
            _rightClickPending = true;
            _rightClickStart = point.Position;
            // The hit object id is taken at press time and is null when nothing is under the
            // cursor; a real pan movement later clears the pending click in the move handler.
            _rightClickObjectId = TryHitSurface(_rightClickStart)?.ObjectId;
            _capturedPointer = eventArgs.Pointer;
            // Capturing the pointer keeps move events coming to this control while the button is
            // held, even when the cursor leaves its bounds.
            eventArgs.Pointer.Capture(this);
            eventArgs.Handled = true;
            return;
        }

        if (point.Properties.PointerUpdateKind == Avalonia.Input.PointerUpdateKind.MiddleButtonPressed)
        {
            Focus();
            BeginCameraGesture(OrcaViewportCameraAction.Pan, point.Position);
            // The middle button pans like the right button but clears the pending right-click
            // state, so its release never counts as a click.
            _rightClickPending = false;
            _rightClickObjectId = null;
            _capturedPointer = eventArgs.Pointer;
            eventArgs.Pointer.Capture(this);
            eventArgs.Handled = true;
            return;
        }

        if (point.Properties.PointerUpdateKind != Avalonia.Input.PointerUpdateKind.LeftButtonPressed)
        {
            // Other buttons are marked handled only while a drag is running, so a button pressed
            // mid-drag does not reach other handlers; otherwise the event passes through.
            eventArgs.Handled = _isDragging;
            return;
        }

        var position = point.Position;
        // In observation-only mode a left press always rotates the view, and the surface hit is
        // kept as an observation pick that the move handler discards once the camera actually
        // moves.
        if (ObservationOnly)
        {
            Focus();
            BeginCameraGesture(OrcaViewportCameraAction.Rotate, position);
            _emptyLeftClickPending = false;
            var surfaceHit = TryHitSurface(position);
            _observationPick = surfaceHit is { } observationHit
                ? (observationHit.ObjectId, observationHit.Position)
                : null;
            _capturedPointer = eventArgs.Pointer;
            eventArgs.Pointer.Capture(this);
            eventArgs.Handled = true;
            return;
        }

        // A successful assembly anchor pick takes priority over every later left-click action.
        if (TryPickAssemblyAnchor(position))
        {
            Focus();
            eventArgs.Handled = true;
            return;
        }

        // Brep 实体选面模式：点击用于挑选几何，不是拖动模型/选择对象。
        // 这里只记下按下位置并开始旋转手势，不做任何对象操作。
        if (BrepPickMode != WorkspaceBrepPickMode.None)
        {
            Focus();
            BeginCameraGesture(OrcaViewportCameraAction.Rotate, position);
            _brepPickPress = position;
            _brepPickSuppressClear = true;
            _emptyLeftClickPending = false;
            _capturedPointer = eventArgs.Pointer;
            eventArgs.Pointer.Capture(this);
            eventArgs.Handled = true;
            return;
        }

        // 缝补工具：点击直接挑选三角面引导线
        if (IsTopologyPicking && TryHitSurface(position) is not null)
        {
            Focus();
            PickTopology(position);
            eventArgs.Handled = true;
            return;
        }

        if (PrimeTowerPreview is { } prime)
        {
            var start = TryGetPointOnCadPlane(position, 0);
            // The press grabs the prime tower only when its point on the plane at height 0 lies
            // inside the tower footprint, edges included; a tower at X=200 with Width=20 accepts X
            // from 200 through 220.
            if (start is { } s && s.X >= prime.X && s.X <= prime.X + prime.Width && s.Y >= prime.Y && s.Y <= prime.Y + prime.Depth)
            {
                Focus();
                _dragStart = position;
                _dragStartOnPlane = s;
                _isPrimeTowerDragging = true;
                // The tower's start coordinates are kept so each move can report start plus total
                // plane offset instead of adding per-event steps.
                _primeTowerStartX = prime.X;
                _primeTowerStartY = prime.Y;
                _capturedPointer = eventArgs.Pointer;
                PrimeTowerMove?.Invoke(this, new WorkspacePrimeTowerMoveEventArgs(
                    WorkspaceGizmoGesturePhase.Started,
                    prime.X,
                    prime.Y));
                eventArgs.Pointer.Capture(this);
                eventArgs.Handled = true;
                return;
            }
        }

        // 多选：在选择模式下，按住 ⌘/Ctrl 拖出框选矩形
        if (GizmoMode == WorkspaceGizmoMode.Select &&
            (eventArgs.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
        {
            Focus();
            _isBoxSelecting = true;
            _boxSelectionStart = position;
            _boxSelectionCurrent = position;
            _capturedPointer = eventArgs.Pointer;
            eventArgs.Pointer.Capture(this);
            // The rectangle starts at zero size, with start and current both at the press point,
            // and grows as the move handler updates the current corner.
            UpdateBoxSelectionVisual();
            eventArgs.Handled = true;
            return;
        }

        // 优先检测是否点击了 Gizmo
        var gizmoAxis = TryHitGizmo(position);
        // The trace records the press position to two decimals and the hit axis or "none"; the
        // move handler later appends start and update markers to it.
        _automationGizmoTrace = FormattableString.Invariant($"press={position.X:0.##},{position.Y:0.##};hit={gizmoAxis?.ToString() ?? "none"}");
        // A gizmo hit only starts a transform when a snapshot exists and it has a visible selected
        // object; otherwise the press falls through to surface picking.
        if (gizmoAxis is { } axis
            && Snapshot is { } selectionSnapshot
            && GetVisibleSelectedObject(selectionSnapshot) is { } dragObj)
        {
            Focus();
            _dragObjectId = dragObj.Id;
            _dragMode = GizmoMode;
            _dragAxis = axis;
            _dragStart = position;
            // The selection is already known here, so the transform is prepared at once and the
            // move handler will not prepare it again.
            _objectDragNeedsSelectionSnapshot = false;
            PrepareTransformDrag(selectionSnapshot, position, axis);
            var bounds = OrcaViewportInteractionPolicy.CalculateSelectionBounds(selectionSnapshot);
            // The drag plane sits at the mid height of the selection bounds; MinZ 0 and MaxZ 10
            // give a plane at Z=5.
            _dragStartOnPlane = TryGetPointOnCadPlane(position, (bounds.MinZ + bounds.MaxZ) / 2);
            PreparePlanarMoveProjection(position);
            // The drag stays pending until the pointer passes the drag threshold, so a press
            // without movement never changes the object.
            _isObjectDragPending = true;
            _capturedPointer = eventArgs.Pointer;
            GizmoAxisSelected?.Invoke(this, new WorkspaceGizmoAxisSelectedEventArgs(axis));
            UpdateRotationGuidePointer(position);
            RefreshGizmoVisual();
            eventArgs.Pointer.Capture(this);
            eventArgs.Handled = true;
            return;
        }

        if (TryHitSurface(position) is not { } hit)
        {
            // 空白处：左键拖动旋转视角
            Focus();
            BeginCameraGesture(OrcaViewportCameraAction.Rotate, position);
            // This marks a possible click on empty space; any real camera movement clears it in
            // the move handler.
            _emptyLeftClickPending = true;
            _capturedPointer = eventArgs.Pointer;
            eventArgs.Pointer.Capture(this);
            eventArgs.Handled = true;
            return;
        }

        Focus();

        var paintMode = IsSurfacePaintMode(GizmoMode);
        // Orca 风格的分阶段选择：可延迟的独占选择留待左键松开时提交，否则立即选中。
        var additiveSelection = (eventArgs.KeyModifiers & KeyModifiers.Shift) != 0;
        if (!paintMode)
        {
            var currentSelection = Snapshot;
            // The policy weighs the Shift state, whether the hit object is already selected and
            // how many objects are selected; when it defers, the id and hit point are stored for a
            // later commit, otherwise ObjectSelected is raised now.
            var deferExclusive = OrcaViewportInteractionPolicy.ShouldDeferExclusiveSelection(
                additiveSelection,
                currentSelection?.SelectedObjectIds.Contains(hit.ObjectId) == true,
                currentSelection?.SelectedObjectIds.Count ?? 0);
            _pendingExclusiveSelectionObjectId = deferExclusive ? hit.ObjectId : null;
            _pendingExclusiveSelectionHit = deferExclusive ? hit.Position : null;
            if (!deferExclusive)
            {
                ObjectSelected?.Invoke(this, new WorkspaceObjectSelectedEventArgs(
                    hit.ObjectId,
                    additiveSelection,
                    hit.Position));
            }

            // When the policy refuses a drag for this modifier state, the press ends after
            // selection and no drag fields are set.
            if (!OrcaViewportInteractionPolicy.CanStartObjectDrag(additiveSelection))
            {
                eventArgs.Handled = true;
                return;
            }
        }

        // Paint and object drags share these start fields; the last paint point, normal and
        // triangle are the reference that later moves compare against.
        _dragObjectId = hit.ObjectId;
        _dragMode = GizmoMode;
        _dragAxis = TransformAxis;
        _dragStart = position;
        _lastPaintScreenPoint = position;
        _lastPaintPosition = hit.Position;
        _lastSurfaceNormal = hit.Normal;
        _lastPaintTriangleIndex = hit.TriangleIndex;

        if (paintMode)
        {
            // 喷涂是连续操作：按下即绘制，拖动延长，松开结束。
            SurfacePaint?.Invoke(this, new WorkspaceSurfacePaintEventArgs(
                WorkspaceGizmoGesturePhase.Started,
                _dragMode,
                _dragObjectId,
                hit.Position,
                BrushRadius,
                hit.Normal,
                hit.TriangleIndex));
            // Measure, lay-on-face and workplane are single-shot actions: Started and Completed
            // are raised back to back, and no capture or drag state is kept.
            if (_dragMode is WorkspaceGizmoMode.Measure or
                WorkspaceGizmoMode.LayOnFace or
                WorkspaceGizmoMode.Workplane)
            {
                SurfacePaint?.Invoke(this, new WorkspaceSurfacePaintEventArgs(
                    WorkspaceGizmoGesturePhase.Completed,
                    _dragMode,
                    _dragObjectId,
                    hit.Position,
                    BrushRadius,
                    hit.Normal,
                    hit.TriangleIndex));
            }
            else
            {
                // The remaining paint modes become a continuous stroke, and the move handler
                // extends it while this flag is set.
                _isDragging = true;
                _capturedPointer = eventArgs.Pointer;
                eventArgs.Pointer.Capture(this);
            }
        }
        else
        {
            // A surface drag projects onto a plane at the hit point's height, so the object
            // follows the cursor at the depth where it was grabbed.
            _dragStartOnPlane = TryGetPointOnCadPlane(position, hit.Position.Z);
            PreparePlanarMoveProjection(position);
            // The policy decides the drag mode from the current gizmo mode, replacing the value
            // set a few lines above.
            _dragMode = OrcaViewportInteractionPolicy.ResolveObjectDragMode(GizmoMode);
            // The selection may still be changing because of the event just raised or deferred, so
            // transform preparation waits until the move handler sees a confirmed snapshot.
            _objectDragNeedsSelectionSnapshot = true;
            _isObjectDragPending = true;
            _capturedPointer = eventArgs.Pointer;
            eventArgs.Pointer.Capture(this);
        }
        eventArgs.Handled = true;
    }

    private void OnPreviewPointerMoved(object? sender, PointerEventArgs eventArgs)
    {
        // The timestamp is stored before any early return, so every move updates the latest input
        // time, even when no gesture is running.
        _latestPointerInputTimestamp = eventArgs.Timestamp;
        if (_sceneView is null)
        {
            return;
        }

        var position = eventArgs.GetPosition(_sceneView);

        if (BrepPickMode != WorkspaceBrepPickMode.None)
        {
            // Hover highlighting for brep picking is cleared during a camera gesture or drag and
            // refreshed from the cursor otherwise.
            if (_cameraInteraction.IsActive || _isDragging)
            {
                ClearBrepPickHover();
            }
            else
            {
                UpdateBrepPickHover(position);
            }
        }

        if (_isPrimeTowerDragging)
        {
            // The tower is reported at start plus plane offset: started at X=100, grabbed at plane
            // X=105 and now over X=115 gives X=110. If either plane point is missing, handling
            // falls through to the later checks.
            if (_dragStartOnPlane is { } s && TryGetPointOnCadPlane(position, 0) is { } p)
            {
                PrimeTowerMove?.Invoke(
                    this,
                    new WorkspacePrimeTowerMoveEventArgs(
                        WorkspaceGizmoGesturePhase.Updated,
                        _primeTowerStartX + p.X - s.X,
                        _primeTowerStartY + p.Y - s.Y));
                eventArgs.Handled = true;
                return;
            }
        }

        // 多选框选：只更新矩形和候选列表，选择在鼠标抬起时一次性提交
        if (_isBoxSelecting)
        {
            _boxSelectionCurrent = position;
            UpdateBoxSelectionVisual();
            eventArgs.Handled = true;
            return;
        }

        // 视角手势走 Orca 风格累积 delta，避免 TELRABEX 跨事件帧把上一帧增量再加一次
        if (_cameraInteraction.IsActive)
        {
            // Update returns null when there is nothing to apply; the event is still consumed so
            // no other handler acts on it.
            var update = _cameraInteraction.Update(position);
            if (update is null)
            {
                eventArgs.Handled = true;
                return;
            }

            // Real camera movement cancels the pending empty click, the observation pick and the
            // pending right click, so the release after a view drag is not treated as a click.
            _emptyLeftClickPending = false;
            _observationPick = null;
            _rightClickPending = false;

            if (_camera is not null && _cameraController is not null)
            {
                // The flag is set only while the camera is being written and is reset in finally
                // even if a camera call throws.
                _isApplyingCameraPreset = true;
                try
                {
                    if (update.Value.Action == OrcaViewportCameraAction.Rotate)
                    {
                        // Orientation comes from the heading and attitude stored at gesture start
                        // plus the total delta since the press, scaled by the view size, so
                        // increments are never added twice.
                        var orientation = ViewportCameraInteractionController.CalculateOrientation(
                            _cameraGestureStartHeading,
                            _cameraGestureStartAttitude,
                            DesktopViewportInputPolicy.ApplyRotationDirection(update.Value.TotalDelta),
                            _sceneView.Bounds.Width,
                            _sceneView.Bounds.Height);
                        _camera.Heading = (float)orientation.Heading;
                        _camera.Attitude = (float)orientation.Attitude;
                    }
                    else
                    {
                        // Panning resets the target to its gesture-start value before moving by
                        // the total delta, so each move applies the whole offset once from the
                        // same origin.
                        _camera.TargetPosition = _cameraGestureStartTarget;
                        _cameraController.MoveCamera(
                            (float)update.Value.TotalDelta.X,
                            (float)update.Value.TotalDelta.Y);
                    }
                }
                finally
                {
                    _isApplyingCameraPreset = false;
                }

                ApplyBelowPlateRendering();
                UpdateRotationEntryControls();
                CameraOrientationChanged?.Invoke(this, EventArgs.Empty);
            }

            // A frame is requested for every applied update, even when the camera or controller is
            // missing.
            RequestCameraFrame(eventArgs.Timestamp);
            eventArgs.Handled = true;
            return;
        }

        // When nothing is being dragged, moves only update the rotation guide pointer and are left
        // unhandled.
        if (!_isDragging && !_isObjectDragPending)
        {
            UpdateRotationGuidePointer(position);
            return;
        }

        if (_isObjectDragPending)
        {
            eventArgs.Handled = true;
            // Below the threshold the event is consumed but nothing starts, which absorbs small
            // jitter after the press.
            if (!OrcaViewportInteractionPolicy.HasExceededDragThreshold(
                    _dragStart.X,
                    _dragStart.Y,
                    position.X,
                    position.Y))
            {
                return;
            }

            // Never drag a selection that has not been published yet.
            if (!OrcaViewportInteractionPolicy.HasConfirmedDragSelection(
                    Snapshot,
                    _dragObjectId))
            {
                return;
            }

            // Drags that began on a surface are prepared here once, from the confirmed snapshot
            // and the original press point.
            if (_objectDragNeedsSelectionSnapshot)
            {
                PrepareTransformDrag(Snapshot, _dragStart, _dragAxis);
                _objectDragNeedsSelectionSnapshot = false;
            }

            // The Started gesture carries zero deltas; subscribers can reject it through Accepted
            // and can request uniform scaling and a scale-factor resolver.
            var gesture = new WorkspaceGizmoGestureEventArgs(
                WorkspaceGizmoGesturePhase.Started,
                _dragMode,
                _dragObjectId,
                0,
                0,
                _dragAxis);
            GizmoGesture?.Invoke(this, gesture);
            if (!gesture.Accepted)
            {
                // A rejected drag clears the pending state, ends the preview and releases the
                // capture, so later moves take the idle branch.
                _isObjectDragPending = false;
                _pendingExclusiveSelectionObjectId = null;
                EndTransientGesturePreview(true);
                eventArgs.Pointer.Capture(null);
                _capturedPointer = null;
                return;
            }

            _dragUsesUniformScale = gesture.UseUniformScale;
            _resolveDragScaleFactor = gesture.ResolveScaleFactor;
            _isObjectDragPending = false;
            _pendingExclusiveSelectionObjectId = null;
            _isDragging = true;
            ActivateTransientGesturePreview();
            _automationGizmoTrace += ";started=true";
        }

        if (IsSurfacePaintMode(_dragMode))
        {
            // 降低采样频率：只有移动超过 4px 才投影，减少巨大的 CPU 计算和网格分割
            if (Distance(position, _lastPaintScreenPoint) >= 4 && TryHitSurface(position) is { } hit)
            {
                if (hit.ObjectId != _dragObjectId)
                {
                    // 只在按下时的同一对象上继续喷涂。
                    eventArgs.Handled = true;
                    return;
                }

                _lastPaintScreenPoint = position;
                _lastPaintPosition = hit.Position;
                _lastSurfaceNormal = hit.Normal;
                _lastPaintTriangleIndex = hit.TriangleIndex;
                SurfacePaint?.Invoke(this, new WorkspaceSurfacePaintEventArgs(
                    WorkspaceGizmoGesturePhase.Updated,
                    _dragMode,
                    _dragObjectId,
                    hit.Position,
                    BrushRadius,
                    hit.Normal,
                    hit.TriangleIndex));
            }
        }
        else
        {
            // The delta is measured from the press point, not the previous event, so every update
            // carries the total change.
            var delta = position - _dragStart;
            // The planar world offset is only computed for moves off the Z axis; every other case
            // uses zeros.
            var (worldDx, worldDy) = _dragMode == WorkspaceGizmoMode.Move && _dragAxis is not WorkspaceTransformAxis.Z
                ? CalculateMoveDelta(position)
                : (0d, 0d);
            // World-per-pixel must come from the current continuous zoom.
            var workspaceHeight = Snapshot?.BuildVolume.Height ?? BuildVolume.Default.Height;
            // The vertical scale uses the snapshot's build volume height or the default, the view
            // height and the current zoom; moving 10 px up gives +10 times this factor, with the
            // sign flipped because screen Y grows downward.
            var verticalWorldPerPixel = ViewportCameraInteractionController.CalculateVerticalWorldUnitsPerPixel(
                workspaceHeight,
                _sceneView.Bounds.Height,
                GetCurrentCameraZoom());

            // 按拖拽模式和轴计算增量
            var (dx, dy) = _dragMode switch
            {
                WorkspaceGizmoMode.Move => _dragAxis switch
                {
                    WorkspaceTransformAxis.X => (worldDx, 0),
                    WorkspaceTransformAxis.Y => (worldDy, 0),
                    WorkspaceTransformAxis.Z => (-delta.Y * verticalWorldPerPixel, 0),
                    WorkspaceTransformAxis.XZ => (worldDx, -delta.Y * verticalWorldPerPixel),
                    WorkspaceTransformAxis.YZ => (worldDy, -delta.Y * verticalWorldPerPixel),
                    _ => (worldDx, worldDy)
                },
                WorkspaceGizmoMode.Rotate => CalculatePlanarRotationDelta(position),
                WorkspaceGizmoMode.Scale => (OrcaViewportInteractionPolicy.CalculateScaleFactor(
                    (delta.X * _scaleDragDirection.X) + (delta.Y * _scaleDragDirection.Y),
                    _scaleDragSpan), 0),
                _ => (0d, 0d)
            };

            // Single-axis moves put their value in dx, Y included, and plane moves put the
            // vertical part in dy; a subscriber-supplied resolver may replace the computed scale
            // factor.
            if (_dragMode == WorkspaceGizmoMode.Scale && _resolveDragScaleFactor is not null)
            {
                dx = _resolveDragScaleFactor(dx);
            }

            // Updates are queued rather than raised directly, and the axis is reported as Uniform
            // when the accepted gesture asked for uniform scaling.
            QueueGizmoUpdate(new WorkspaceGizmoGestureEventArgs(
                WorkspaceGizmoGesturePhase.Updated,
                _dragMode,
                _dragObjectId,
                dx,
                dy,
                _dragMode == WorkspaceGizmoMode.Scale && _dragUsesUniformScale
                    ? WorkspaceTransformAxis.Uniform
                    : _dragAxis));
            // Each update appends its deltas to the trace to three decimals, after the start
            // marker added when the drag began.
            _automationGizmoTrace += FormattableString.Invariant($";updated={dx:0.###},{dy:0.###}");
        }
        eventArgs.Handled = true;
    }
}
