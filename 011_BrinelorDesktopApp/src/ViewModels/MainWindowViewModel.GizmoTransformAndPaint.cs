/*
 * Runs the interactive editing of the selected workspace object: gizmo moves, rotations and
 * scales, surface painting of support, material and seam marks, and a few one-step model commands.
 * Each gesture is a Begin, Update, Commit or Cancel sequence. Begin opens an interactive edit on
 * the workspace service and records start state in fields. Update pushes interim results to the
 * service and refreshes the snapshot. Commit or Cancel closes the edit, clears those fields,
 * refreshes and sets a localized status. Surface painting shares _isSurfaceEditing,
 * _surfacePaintEraseKind and a preview timer, which batches material paint refreshes.
 */
namespace Brinelor.Desktop.App.ViewModels;

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;

using WorkspaceVector3 = Brinelor.Desktop.Workspace.WorkspacePoint3;
using ManualPaintHeightBand = Brinelor.Desktop.Workspace.WorkspacePaintHeightBand;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Opens a gizmo drag. The return value tells the view whether a drag is now active, and
    /// UpdateGizmoTransform does nothing until this has returned true.
    /// </summary>
    public bool BeginGizmoTransform(Guid objectId)
    {
        if (IsBusy)
        {
            return false;
        }

        // Falls back to the display snapshot when no workspace snapshot has been published yet.
        ModelWorkspaceSnapshot snapshot = WorkspaceSnapshot ?? GetCurrentDisplaySnapshot();
        // Clicking an unselected object selects it and re-reads the snapshot so its transform can
        // be found. Clicking an object that is already selected only makes it primary, which keeps
        // a multi-selection intact.
        if (!snapshot.SelectedObjectIds.Contains(objectId))
        {
            SelectWorkspaceObject(objectId);
            snapshot = WorkspaceSnapshot ?? GetCurrentDisplaySnapshot();
        }
        else if (snapshot.SelectedObjectId != objectId && !_workspaceService.SetPrimarySelected(objectId))
        {
            return false;
        }

        // A null result means the object is missing from the snapshot, so no drag starts and no
        // interactive edit is opened.
        ModelTransformState? start = snapshot.Objects.FirstOrDefault(item => item.Id == objectId)?.Transform;
        if (start is null)
        {
            return false;
        }

        // The start snapshot is stored before the interactive edit opens. _gizmoStartTransform is
        // set last and acts as the active-drag flag that Update and Commit test.
        WorkspaceMeasurement = null;
        _gizmoStartSnapshot = snapshot;
        _workspaceService.BeginInteractiveEdit();
        _gizmoStartTransform = start;
        // The ratio lock is captured once, so toggling it mid-drag does not switch an ongoing
        // scale between uniform and per-axis.
        _gizmoScaleRatioLocked = IsModelScaleRatioLocked;
        // Resetting this flag lets the unaligned-axis status appear at most once per drag.
        _gizmoScaleAxisUnalignedNotified = false;
        SuspendPrintPreparationCheckForInteraction();
        return true;
    }

    /// <summary>
    /// Move and Scale are always computed from the start transform, not from the previous update,
    /// so each call replaces the last. For example, a later X delta of 12 after an earlier 5 gives
    /// PositionX = start + 12, not start + 17. Rotate hands its delta straight to the service
    /// instead.
    /// </summary>
    public void UpdateGizmoTransform(WorkspaceGizmoMode mode, WorkspaceTransformAxis axis, double primaryDelta, double secondaryDelta)
    {
        if (IsBusy || !_gizmoStartTransform.HasValue)
        {
            return;
        }

        ModelTransformState start = _gizmoStartTransform.Value;

        if (mode == WorkspaceGizmoMode.Rotate)
        {
            _workspaceService.SetSelectedWorldRotationInteractive(axis, primaryDelta);
            _isBundledDemoWorkspace = false;
            RefreshInteractiveWorkspaceSnapshot();
            return;
        }

        // Any axis other than X, Y, Z, XZ or YZ moves in the X/Y plane, with secondaryDelta
        // applied to Y. Scale treats primaryDelta as a multiplicative factor.
        ModelTransformState transform = mode switch
        {
            WorkspaceGizmoMode.Move => axis switch
            {
                WorkspaceTransformAxis.X => start with { PositionX = start.PositionX + primaryDelta },
                WorkspaceTransformAxis.Y => start with { PositionY = start.PositionY + primaryDelta },
                WorkspaceTransformAxis.Z => start with { PositionZ = start.PositionZ + primaryDelta },
                WorkspaceTransformAxis.XZ => start with { PositionX = start.PositionX + primaryDelta, PositionZ = start.PositionZ + secondaryDelta },
                WorkspaceTransformAxis.YZ => start with { PositionY = start.PositionY + primaryDelta, PositionZ = start.PositionZ + secondaryDelta },
                _ => start with { PositionX = start.PositionX + primaryDelta, PositionY = start.PositionY + secondaryDelta }
            },
            WorkspaceGizmoMode.Scale => ScaleTransform(start, _gizmoScaleRatioLocked ? WorkspaceTransformAxis.Uniform : MapScaleHandleToLocalAxis(start, axis), primaryDelta),
            _ => start
        };

        // Rotate has already returned above, so the flag passed here is true only for Scale.
        _workspaceService.SetSelectedTransformInteractive(transform, mode is WorkspaceGizmoMode.Rotate or WorkspaceGizmoMode.Scale);
        _isBundledDemoWorkspace = false;
        RefreshInteractiveWorkspaceSnapshot();
    }

    /// <summary>
    /// Only a single-axis handle on a single-object selection is remapped. Planar and uniform axes,
    /// and multi-selections, pass through unchanged. If the rotation does not line the world axis
    /// up with a local axis, scaling falls back to uniform and the status is shown once per drag.
    /// </summary>
    private WorkspaceTransformAxis MapScaleHandleToLocalAxis(ModelTransformState start, WorkspaceTransformAxis axis)
    {
        if (axis is not (WorkspaceTransformAxis.X or WorkspaceTransformAxis.Y or WorkspaceTransformAxis.Z) ||
            _gizmoStartSnapshot?.SelectedObjectIds.Count != 1)
        {
            return axis;
        }

        var rotation = WorkspaceScaleAxisMapper.CreateRotation(start.RotationX, start.RotationY, start.RotationZ);

        if (WorkspaceScaleAxisMapper.TryMapWorldAxisToLocal(rotation, axis, out WorkspaceTransformAxis localAxis))
        {
            return localAxis;
        }

        if (!_gizmoScaleAxisUnalignedNotified)
        {
            _gizmoScaleAxisUnalignedNotified = true;
            SetLocalizedStatus("Cad.Status.ScaleAxisUnaligned");
        }

        return WorkspaceTransformAxis.Uniform;
    }

    /// <summary>
    /// Returns true when there is no snapshot, when the selection is not exactly one object, or
    /// when that object has no transform. Only a single rotated object whose rotation is not
    /// axis-aligned yields false.
    /// </summary>
    public bool CanScaleSelectionAlongWorldAxes
    {
        get
        {
            ModelWorkspaceSnapshot? snapshot = WorkspaceSnapshot;

            if (snapshot?.SelectedObjectIds?.Count != 1 ||
                snapshot.Objects.FirstOrDefault(item => item.Id == snapshot.SelectedObjectId)?.Transform is not { } transform)
            {
                return true;
            }

            var rotation = WorkspaceScaleAxisMapper.CreateRotation(
                transform.RotationX,
                transform.RotationY,
                transform.RotationZ);

            return WorkspaceScaleAxisMapper.IsAxisAligned(rotation);
        }
    }

    /// <summary>
    /// The view shows uniform scaling either when the user locked the ratio or when the selection's
    /// rotation makes per-axis scaling impossible.
    /// </summary>
    public bool GizmoUsesUniformScale => _gizmoScaleRatioLocked || !CanScaleSelectionAlongWorldAxes;

    /// <summary>
    /// Multiplies the effective scale by the factor and clamps each result to [0.01, 100]. For
    /// example, an effective X of 2 with factor 1.5 gives 3, and factor 80 gives 160, which clamps
    /// to 100. UniformScale is reset to 1 and the per-axis fields carry the result. An axis not
    /// listed here keeps its effective values.
    /// </summary>
    private static ModelTransformState ScaleTransform(ModelTransformState start, WorkspaceTransformAxis axis, double factor)
    {
        double scaleX = start.EffectiveScaleX;
        double scaleY = start.EffectiveScaleY;
        double scaleZ = start.EffectiveScaleZ;
        switch (axis)
        {
            case WorkspaceTransformAxis.X: scaleX = Math.Clamp(scaleX * factor, .01, 100); break;
            case WorkspaceTransformAxis.Y: scaleY = Math.Clamp(scaleY * factor, .01, 100); break;
            case WorkspaceTransformAxis.Z: scaleZ = Math.Clamp(scaleZ * factor, .01, 100); break;
            case WorkspaceTransformAxis.Uniform:
                scaleX = Math.Clamp(scaleX * factor, .01, 100);
                scaleY = Math.Clamp(scaleY * factor, .01, 100);
                scaleZ = Math.Clamp(scaleZ * factor, .01, 100);
                break;
        }
        return start with { UniformScale = 1, ScaleX = scaleX, ScaleY = scaleY, ScaleZ = scaleZ };
    }

    public void CommitGizmoTransform(WorkspaceGizmoMode mode)
    {
        // Dropping to the bed runs only after Rotate or Scale with an active drag. The
        // short-circuit keeps it from running otherwise, and calling it before
        // CommitInteractiveEdit makes the drop part of the same committed edit.
        bool grounded = (mode is WorkspaceGizmoMode.Rotate or WorkspaceGizmoMode.Scale) &&
                        _gizmoStartTransform is not null &&
                        _workspaceService.DropSelectedToBedInteractive();
        bool changed = _workspaceService.CommitInteractiveEdit();
        _gizmoStartTransform = null;
        _gizmoStartSnapshot = null;

        if (changed)
        {
            MarkArtifactStale(DesktopDisplayMessage.Resource(
                "Artifact.Stale.GizmoChanged"));
        }

        RefreshWorkspaceSnapshot();
        // A grounded change reports rotation or scale specifically, any other change reports a
        // generic message, and an unchanged edit reports no change.
        SetLocalizedStatus(changed
            ? grounded
                ? mode == WorkspaceGizmoMode.Rotate
                    ? "Workspace.Gizmo.RotationApplied"
                    : "Workspace.Gizmo.ScaleApplied"
                : "Workspace.Gizmo.Applied"
            : "Workspace.Gizmo.NoChange");
    }

    /// <summary>
    /// Does not check whether a drag is active; it always asks the service to cancel and clears the
    /// start state.
    /// </summary>
    public void CancelGizmoTransform()
    {
        _workspaceService.CancelInteractiveEdit();
        _gizmoStartTransform = null;
        _gizmoStartSnapshot = null;
        RefreshWorkspaceSnapshot();
        SetLocalizedStatus("Workspace.Status.GizmoCancelled");
    }

    /// <summary>
    /// Opens a paint stroke on the object, selecting it first. It fails if the selection did not
    /// take. When face tools are not ready, preparation starts in the background without being
    /// awaited, and false is returned so the user must press again once it completes.
    /// </summary>
    public bool BeginSurfacePaint(Guid objectId, WorkspaceGizmoMode mode, WorkspaceVector3 position, double brushRadius, int triangleIndex)
    {
        if (IsBusy)
        {
            return false;
        }

        SelectWorkspaceObject(objectId);
        if (WorkspaceSnapshot?.SelectedObjectId != objectId)
        {
            return false;
        }
        if (!_workspaceService.AreFaceToolsReady(objectId))
        {
            _ = PrepareWorkspaceFaceToolsAsync(objectId);
            return false;
        }

        WorkspaceMeasurement = null;

        bool editStarted = false;

        try
        {
            _workspaceService.BeginInteractiveEdit();
            editStarted = true;
            _isSurfaceEditing = true;
            // A support-enforcer or support-blocker stroke that starts on a triangle already
            // painted with that kind becomes an erase stroke for its whole length. Material paint
            // and other modes never enter erase here.
            _surfacePaintEraseKind = ResolveFacePaintKind(mode) is { } paintKind &&
                                     paintKind != WorkspaceFacePaintKind.MaterialExtruder &&
                                     triangleIndex >= 0 &&
                                     _workspaceService.IsSelectedFacePainted(paintKind, triangleIndex)
                ? paintKind
                : null;
            // The press point itself is applied immediately, so a click without a drag still
            // paints.
            ApplySurfacePoint(mode, position, brushRadius, triangleIndex);

            return true;
        }
        catch (Exception exception)
        {
            // editStarted keeps a failure thrown by BeginInteractiveEdit from cancelling an edit
            // that never opened.
            if (editStarted)
            {
                _workspaceService.CancelInteractiveEdit();
            }

            _isSurfaceEditing = false;
            _surfacePaintEraseKind = null;
            RefreshWorkspaceSnapshot();
            SetLocalizedStatus(
                "Notification.Failure.SurfaceTool",
                isFailure: true,
                DesktopErrorPresentation.CreateMessage(exception));
            return false;
        }
    }

    /// <summary>
    /// Ignored unless a stroke is open. Any failure cancels the whole stroke, discarding everything
    /// painted in it, and logs the exception.
    /// </summary>
    public void UpdateSurfacePaint(WorkspaceGizmoMode mode, WorkspaceVector3 position, double brushRadius, int triangleIndex)
    {
        if (!_isSurfaceEditing)
        {
            return;
        }

        try
        {
            ApplySurfacePoint(mode, position, brushRadius, triangleIndex);
        }
        catch (Exception exception)
        {
            CancelSurfacePaint();
            Trace.TraceError("Interactive surface edit failed: {0}", exception);
            SetLocalizedStatus("Workspace.Status.SurfaceFailed", isFailure: true);
        }
    }

    public void CommitSurfacePaint()
    {
        if (!_isSurfaceEditing)
        {
            return;
        }

        // Stopping the timer and clearing the dirty flag stops a pending material preview tick
        // from replacing the freshly refreshed snapshot.
        bool changed = _workspaceService.CommitInteractiveEdit();
        _isSurfaceEditing = false;
        _surfacePaintPreviewTimer?.Stop();
        _surfacePaintPreviewDirty = false;
        _surfacePaintEraseKind = null;
        RefreshWorkspaceSnapshot();
        // The artifact is marked stale only through the policy, with the change result from the
        // commit.
        SlicingGestureArtifactPolicy.TryInvalidateArtifact(true, changed,
            "Slice.Paint.Artifact.SurfaceEdited",
            reason => MarkArtifactStale(DesktopDisplayMessage.Resource(reason)));
        // Reaching the face paint capacity takes precedence over the applied or no-change message.
        SetLocalizedStatus(_workspaceService.FacePaintCapacityReached
            ? "Workspace.Status.PaintCapacityReached"
            : changed ? "Workspace.Status.SurfaceApplied" : "Workspace.Status.SurfaceNoChange");
    }

    /// <summary>
    /// Discards the stroke through the service and resets the same state as a commit, without
    /// touching the artifact.
    /// </summary>
    public void CancelSurfacePaint()
    {
        if (!_isSurfaceEditing)
        {
            return;
        }

        _workspaceService.CancelInteractiveEdit();
        _isSurfaceEditing = false;
        _surfacePaintPreviewTimer?.Stop();
        _surfacePaintPreviewDirty = false;
        _surfacePaintEraseKind = null;
        RefreshWorkspaceSnapshot();
        SetLocalizedStatus("Workspace.Status.SurfaceCancelled");
    }

    private void ApplySurfacePoint(WorkspaceGizmoMode mode, WorkspaceVector3 position, double brushRadius, int triangleIndex)
    {
        // Fill-by-angle uses the surface height range clamped to [0.1, 150] as its radius. Brush
        // modes clamp the brush to [0.5, 20], so a brush of 30 paints with radius 20.
        double radius = FaceSelectionMode == WorkspaceFaceSelectionMode.FillByAngle
            ? Math.Clamp(SurfaceHeightRange, .1, 150)
            : Math.Clamp(brushRadius, .5, 20);
        // Converts the slot number to a zero-based extruder index: slot 3 gives 2, and slot 1 or
        // lower gives 0. In material mode, 0 erases material paint instead of adding it.
        int selectedMaterialSlot = Math.Max(0, SelectedMaterialSlotNumber - 1);

        // During an erase stroke, points that miss the mesh (negative triangle index) do nothing.
        // A hit erases the stroke's kind, and a snapshot refresh happens only when something was
        // removed.
        if (_surfacePaintEraseKind is { } eraseFaceKind && triangleIndex >= 0)
        {
            if (EraseFaceAndCompatibilityMark(eraseFaceKind, triangleIndex, position, radius,
                    eraseFaceKind == WorkspaceFacePaintKind.MaterialExtruder ? selectedMaterialSlot : 0))
            {
                RefreshWorkspaceSnapshot();
            }

            return;
        }

        // Each mode reports whether anything changed, so unchanged points skip the costly refresh
        // below.
        bool changed = mode switch
        {
            WorkspaceGizmoMode.SupportEnforcerPaint => ApplyFaceAndCompatibilityMark(
                WorkspaceFacePaintKind.SupportEnforcer,
                WorkspaceSurfaceMarkKind.SupportEnforcer,
                triangleIndex,
                position,
                radius),
            WorkspaceGizmoMode.SupportBlockerPaint => ApplyFaceAndCompatibilityMark(
                WorkspaceFacePaintKind.SupportBlocker,
                WorkspaceSurfaceMarkKind.SupportBlocker,
                triangleIndex,
                position,
                radius),
            WorkspaceGizmoMode.MaterialPaint => selectedMaterialSlot == 0
                ? _workspaceService.EraseMaterialFacePaintInteractive(
                    triangleIndex,
                    position,
                    radius,
                    FaceSelectionMode,
                    FaceFillAngleDegrees,
                    MaterialPaintVerticalFacesOnly,
                    MaterialPaintHorizontalFacesOnly)
                : ApplyMaterialFacePaint(triangleIndex, position, radius, selectedMaterialSlot),
            WorkspaceGizmoMode.SeamPaint => ApplySurfaceSeam(position, triangleIndex, radius),
            WorkspaceGizmoMode.ErasePaint => EraseSurfacePaint(position, radius, triangleIndex),
            _ => false
        };

        if (!changed)
        {
            return;
        }

        // Material paint changes defer the refresh to the preview timer. Other modes refresh at
        // once.
        if (mode == WorkspaceGizmoMode.MaterialPaint)
        {
            ScheduleMaterialPaintPreview();
            return;
        }

        RefreshWorkspaceSnapshot();
    }

    /// <summary>
    /// Coalesces many material paint points into at most one preview update per 33 ms. The timer is
    /// created once and reused. Each tick stops it, so it fires once per scheduling. The tick
    /// updates only the face paints and preview flag on the current snapshot rather than doing a
    /// full refresh, and it skips the update if the stroke has ended or nothing is pending.
    /// </summary>
    private void ScheduleMaterialPaintPreview()
    {
        _surfacePaintPreviewDirty = true;
        if (_surfacePaintPreviewTimer is null)
        {
            _surfacePaintPreviewTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(33)
            };
            _surfacePaintPreviewTimer.Tick += (_, _) =>
            {
                _surfacePaintPreviewTimer.Stop();
                if (!_isSurfaceEditing || !_surfacePaintPreviewDirty || WorkspaceSnapshot is null)
                {
                    return;
                }

                _surfacePaintPreviewDirty = false;
                WorkspaceSnapshot = WorkspaceSnapshot with
                {
                    FacePaints = _workspaceService.CaptureFacePaints(),
                    IsMaterialPaintPreview = true
                };
                // The mark count is computed from the snapshot, so bindings are told it changed
                // after the face paints are replaced.
                OnPropertyChanged("MaterialPaintMarkCount");
            };
        }
        // A running timer is not restarted, so continuous strokes cannot keep postponing the
        // preview.
        if (!_surfacePaintPreviewTimer.IsEnabled)
        {
            _surfacePaintPreviewTimer.Start();
        }
    }

    /// <summary>
    /// Seam, erase and gizmo modes have no face paint kind, so they never start a toggled erase
    /// stroke.
    /// </summary>
    private static WorkspaceFacePaintKind? ResolveFacePaintKind(WorkspaceGizmoMode mode) => mode switch
    {
        WorkspaceGizmoMode.SupportEnforcerPaint => WorkspaceFacePaintKind.SupportEnforcer,
        WorkspaceGizmoMode.SupportBlockerPaint => WorkspaceFacePaintKind.SupportBlocker,
        WorkspaceGizmoMode.MaterialPaint => WorkspaceFacePaintKind.MaterialExtruder,
        _ => null
    };

    /// <summary>
    /// Copies the band field by field, and a null band stays null.
    /// </summary>
    private static SlicePaintHeightBand? ToSliceHeightBand(ManualPaintHeightBand? band) =>
        band is null ? null :
        new SlicePaintHeightBand(band.First, band.Second, band.Third, band.Minimum, band.Maximum);

    /// <summary>
    /// Erases both the face paint and the matching compatibility surface mark at the point. The
    /// vertical-only and horizontal-only filters apply only to material paint. Any other kind
    /// throws.
    /// </summary>
    private bool EraseFaceAndCompatibilityMark(
        WorkspaceFacePaintKind faceKind,
        int triangleIndex,
        WorkspaceVector3 position,
        double radius,
        int extruderIndex)
    {
        WorkspaceSurfaceMarkKind compatibilityKind = faceKind switch
        {
            WorkspaceFacePaintKind.SupportEnforcer => WorkspaceSurfaceMarkKind.SupportEnforcer,
            WorkspaceFacePaintKind.SupportBlocker => WorkspaceSurfaceMarkKind.SupportBlocker,
            WorkspaceFacePaintKind.MaterialExtruder => WorkspaceSurfaceMarkKind.MaterialExtruder,
            _ => throw new ArgumentOutOfRangeException(nameof(faceKind))
        };
        bool faceChanged = _workspaceService.EraseFacePaintKindInteractive(
            faceKind,
            triangleIndex,
            position,
            radius,
            extruderIndex,
            FaceSelectionMode,
            FaceFillAngleDegrees,
            faceKind == WorkspaceFacePaintKind.MaterialExtruder && MaterialPaintVerticalFacesOnly,
            faceKind == WorkspaceFacePaintKind.MaterialExtruder && MaterialPaintHorizontalFacesOnly);
        bool compatibilityChanged = _workspaceService.EraseSurfaceMarkKindInteractive(
            compatibilityKind,
            position,
            radius,
            extruderIndex);

        // Both erase calls have already run, so this reports a change when either one removed
        // something.
        return faceChanged | compatibilityChanged;
    }

    private bool ApplyFaceAndCompatibilityMark(
        WorkspaceFacePaintKind faceKind,
        WorkspaceSurfaceMarkKind compatibilityKind,
        int triangleIndex,
        WorkspaceVector3 position,
        double radius,
        int extruderIndex = 0)
    {
        // Stores the count returned by AddFacePaintInteractive and treats a positive count as a
        // change. A miss (negative index) skips face paint, but the compatibility mark is still
        // added at the position.
        int removed = triangleIndex < 0
            ? 0
            : _workspaceService.AddFacePaintInteractive(
                faceKind,
                triangleIndex,
                position,
                radius,
                extruderIndex,
                FaceSelectionMode,
                FaceFillAngleDegrees,
                faceKind == WorkspaceFacePaintKind.MaterialExtruder && MaterialPaintVerticalFacesOnly,
            faceKind == WorkspaceFacePaintKind.MaterialExtruder && MaterialPaintHorizontalFacesOnly);
        bool compatibilityChanged = _workspaceService.AddSurfaceMarkInteractive(
            compatibilityKind,
            position,
            radius,
            extruderIndex);
        return removed > 0 | compatibilityChanged;
    }

    private bool ApplyMaterialFacePaint(int triangleIndex, WorkspaceVector3 position, double radius, int extruderIndex)
    {
        int removed = triangleIndex < 0
            ? 0
            : _workspaceService.AddFacePaintInteractive(
                WorkspaceFacePaintKind.MaterialExtruder,
                triangleIndex,
                position,
                radius,
                extruderIndex,
                FaceSelectionMode,
                FaceFillAngleDegrees,
                MaterialPaintVerticalFacesOnly,
                MaterialPaintHorizontalFacesOnly);
        // No compatibility mark is added for Orca printers. When no printer is selected, the
        // comparison is true and the mark is added.
        bool compatibilityChanged = SelectedPrinter?.Engine != SlicerEngineKind.Orca &&
                                    _workspaceService.AddSurfaceMarkInteractive(
                WorkspaceSurfaceMarkKind.MaterialExtruder,
                position,
                radius,
                extruderIndex);
        return removed > 0 | compatibilityChanged;
    }

    /// <summary>
    /// Face paint is added only when a triangle was hit, but the seam anchor moves to the point
    /// every time. It always reports a change, so each seam point refreshes the snapshot.
    /// </summary>
    private bool ApplySurfaceSeam(WorkspaceVector3 position, int triangleIndex, double radius)
    {
        if (triangleIndex >= 0)
        {
            _workspaceService.AddFacePaintInteractive(
                WorkspaceFacePaintKind.Seam,
                triangleIndex,
                position,
                radius,
                0,
                FaceSelectionMode,
                FaceFillAngleDegrees);
        }

        _workspaceService.SetSeamAnchorInteractive(position);
        return true;
    }

    private bool EraseSurfacePaint(WorkspaceVector3 position, double radius, int triangleIndex)
    {
        // The short-circuit skips face erasing for points off the mesh, while surface features at
        // the position are still erased.
        bool faceChanged = triangleIndex >= 0 && _workspaceService.EraseFacePaintInteractive(
            triangleIndex,
            position,
            radius,
            FaceSelectionMode,
            FaceFillAngleDegrees);
        bool compatibilityChanged = _workspaceService.EraseSurfaceFeaturesInteractive(position, radius);
        return faceChanged | compatibilityChanged;
    }

    /// <summary>
    /// Fixed-step commands: move 5 along X, rotate 15 about Z and scale by 1.1, each routed through
    /// ApplyWorkspaceOperation.
    /// </summary>
    [RelayCommand]
    private void MoveModel() => ApplyWorkspaceOperation(() => _workspaceService.TranslateSelected(5, 0, 0), "Workspace.Operation.MoveX");

    [RelayCommand]
    private void RotateModel() => ApplyWorkspaceOperation(() => _workspaceService.RotateSelected(0, 0, 15), "Workspace.Operation.RotateZ");

    [RelayCommand]
    private void ScaleModel() => ApplyWorkspaceOperation(() => _workspaceService.ScaleSelected(1.1), "Workspace.Operation.ScaleUp");

    [RelayCommand]
    private async Task MirrorModelAsync(string axis, CancellationToken cancellationToken)
    {
        // The axis name is parsed case-insensitively and rejected before the busy check, so an
        // invalid axis reports a failure even while busy.
        if (!Enum.TryParse(axis, true, out WorkspaceMirrorAxis mirrorAxis))
        {
            SetLocalizedStatus("Workspace.Status.InvalidMirrorAxis", isFailure: true);
            return;
        }
        if (IsBusy)
        {
            return;
        }
        if (!_workspaceService.HasActivePlateObjects)
        {
            SetLocalizedStatus("Workspace.Operation.ModelRequired");
            return;
        }

        // IsBusy blocks gizmo and paint gestures during the awaited mirror, and finally clears it
        // on success, cancellation or failure.
        IsBusy = true;
        try
        {
            await _workspaceService.MirrorSelectedAsync(mirrorAxis, cancellationToken);
            _isBundledDemoWorkspace = false;
            WorkspaceMeasurement = null;
            RefreshWorkspaceSnapshot();
            // The same message both marks the artifact stale and becomes the status.
            DesktopDisplayMessage statusMessage = DesktopDisplayMessage.Resource(
                "Workspace.Operation.Mirrored", mirrorAxis);
            MarkArtifactStale(statusMessage);
            SetStatusMessage(statusMessage, false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            SetLocalizedStatus("Notification.Failure.ModelOperation", isFailure: true,
                DesktopErrorPresentation.CreateMessage(exception));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// These bed operations go through ApplyWorkspaceOperation like the fixed-step commands.
    /// </summary>
    [RelayCommand]
    private void PlaceModel() => ApplyWorkspaceOperation(_workspaceService.PlaceSelectedOnBedAndCenter, "Workspace.Operation.Placed");

    [RelayCommand]
    private void CenterModel() => ApplyWorkspaceOperation(_workspaceService.CenterSelectedOnBed, "Workspace.Operation.Centered");

    /// <summary>
    /// Minimizing keeps the notification present; closing below hides it.
    /// </summary>
    [RelayCommand]
    private void ToggleSliceStatusNotification()
    {
        IsSliceStatusNotificationMinimized = !IsSliceStatusNotificationMinimized;
    }

    [RelayCommand]
    private void CloseSliceStatusNotification()
    {
        IsSliceStatusNotificationVisible = false;
    }
}
