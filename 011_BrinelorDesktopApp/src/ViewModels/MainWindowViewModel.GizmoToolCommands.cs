/*
 * Turns UI commands and viewport callbacks into workspace state. It switches the slice workspace
 * between Prepare and Preview, toggles gizmo tools, transform axes and face-selection modes, and
 * routes plate, modifier, paint and object edits to _workspaceService. Paint and face-alignment
 * edits follow one order: call the service, refresh the workspace snapshot, mark the slice
 * artifact stale, then set a localized status. Viewport callbacks such as SelectMeasurementPoint
 * and LayWorkspaceFaceOnBed act only when the matching gizmo mode is active and the view model is
 * not busy. Many commands stop early with a status message when a capability check fails, so no
 * tool or setting changes.
 */
using System.Reflection;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.AiClient;
using TorviNia.HostContracts;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Workspace;
using System.Numerics;
using Avalonia.Controls;
using Avalonia.Media;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Picks one of four texts from the measurement state. With no measurement it prompts for a
    /// start point. With only a start it prompts for the end and shows the start coordinates. A
    /// complete measurement with an End shows the distance, the per-axis deltas and both points;
    /// any other complete state gets the invalid text.
    /// </summary>
    public string WorkspaceMeasurementText
    {
        get
        {
            WorkspaceMeasurement? measurement = WorkspaceMeasurement;
            if (measurement is null)
            {
                return Texts["Slice.Measurement.SelectStart"];
            }

            if (!measurement.IsComplete)
            {
                return Texts.Format(
                    "Slice.Measurement.SelectEnd",
                    measurement.Start.X,
                    measurement.Start.Y,
                    measurement.Start.Z);
            }

            if (measurement.End is { } end)
            {
                return Texts.Format(
                    "Slice.Measurement.Result",
                    measurement.Distance,
                    measurement.DeltaX,
                    measurement.DeltaY,
                    measurement.DeltaZ,
                    measurement.Start.X,
                    measurement.Start.Y,
                    measurement.Start.Z,
                    end.X,
                    end.Y,
                    end.Z);
            }

            return Texts["Slice.Measurement.Invalid"];
        }
    }

    /// <summary>
    /// Index 0 means Prepare and 1 means Preview; any value other than 1 is treated as Prepare. The
    /// getter reads IsPreviewMode, so raising the change here makes a bound selector go back to
    /// Prepare whenever Preview did not actually activate.
    /// </summary>
    public int SliceWorkspaceModeIndex
    {
        get => IsPreviewMode ? 1 : 0;
        set
        {
            if (value == 1)
            {
                // The task is not awaited, so the setter returns while slicing may still be
                // running.
                _ = ShowPreviewAsync(CancellationToken.None);
            }
            else
            {
                ShowPrepare();
            }

            OnPropertyChanged(nameof(SliceWorkspaceModeIndex));
        }
    }

    /// <summary>
    /// Both flags are set together so that Prepare and Preview stay mutually exclusive.
    /// </summary>
    [RelayCommand]
    private void ShowPrepare()
    {
        IsPrepareMode = true;
        IsPreviewMode = false;
    }

    [RelayCommand]
    private async Task ShowPreviewAsync(CancellationToken cancellationToken)
    {
        // A loaded G-code artifact can be inspected without reslicing. Prepare
        // remains the editable modeling surface, while Preview is the ready artifact.
        if (PreviewDocument is not null &&
            (ReferenceEquals(PreviewDocument, _externalReadOnlyPreview) ||
             (IsArtifactReady && !IsArtifactStale)))
        {
            ActivatePreview();
            return;
        }

        // A slice is already running when IsBusy is set or the interlocked flag is nonzero. The
        // request is refused, and because IsPreviewMode is unchanged, raising the index change
        // makes the selector go back to its previous mode.
        if (IsBusy || Volatile.Read(ref _sliceOperationActive) != 0)
        {
            SetLocalizedStatus("Workspace.Status.SlicingBusy");
            ShowSliceStatusNotification(reset: true);
            OnPropertyChanged(nameof(SliceWorkspaceModeIndex));
            return;
        }

        SetLocalizedStatus("Workspace.Status.SlicingPreview");
        // After slicing, a missing, unready or stale artifact leaves the workspace in Prepare and
        // shows the status notification. On success this method does not call ActivatePreview
        // itself.
        await SliceAsync(cancellationToken);
        if (PreviewDocument is null || !IsArtifactReady || IsArtifactStale)
        {
            ShowSliceStatusNotification(reset: true);
            OnPropertyChanged(nameof(SliceWorkspaceModeIndex));
        }
    }

    private void ActivatePreview()
    {
        IsPrepareMode = false;
        IsPreviewMode = true;
    }

    /// <summary>
    /// The plate commands share ApplyPlateOperation with a status resource key. RenamePlate passes
    /// whatever ActivePlateName holds at the moment the command runs.
    /// </summary>
    [RelayCommand]
    private void AddPlate() => ApplyPlateOperation(
        () => _workspaceService.AddPlate(),
        "Workspace.Plate.Added");

    [RelayCommand]
    private void DuplicatePlate() => ApplyPlateOperation(
        () => _workspaceService.DuplicateActivePlate(),
        "Workspace.Plate.Duplicated");

    [RelayCommand]
    private void DeletePlate() => ApplyPlateOperation(
        () => _workspaceService.DeleteActivePlate(),
        "Workspace.Plate.Deleted");

    [RelayCommand]
    private void RenamePlate() => ApplyPlateOperation(
        () => _workspaceService.RenameActivePlate(ActivePlateName),
        "Workspace.Plate.Renamed");

    [RelayCommand]
    private void UseSelectGizmo()
    {
        WorkspaceGizmoMode = WorkspaceGizmoMode.Select;
    }

    /// <summary>
    /// Invoking the active tool again returns to Select. Uniform is replaced by X for Move, but an
    /// explicitly chosen X, Y or Z axis is kept.
    /// </summary>
    [RelayCommand]
    private void UseMoveGizmo()
    {
        if (WorkspaceGizmoMode == WorkspaceGizmoMode.Move)
        {
            WorkspaceGizmoMode = WorkspaceGizmoMode.Select;
            return;
        }

        WorkspaceGizmoMode = WorkspaceGizmoMode.Move;
        if (WorkspaceTransformAxis == WorkspaceTransformAxis.Uniform)
        {
            WorkspaceTransformAxis = WorkspaceTransformAxis.X;
        }
    }

    [RelayCommand]
    private void UseRotateGizmo()
    {
        // Rotate follows the same toggle rule, but it replaces a Uniform axis with Z instead of X.
        if (WorkspaceGizmoMode == WorkspaceGizmoMode.Rotate)
        {
            WorkspaceGizmoMode = WorkspaceGizmoMode.Select;
            return;
        }

        WorkspaceGizmoMode = WorkspaceGizmoMode.Rotate;
        if (WorkspaceTransformAxis == WorkspaceTransformAxis.Uniform)
        {
            WorkspaceTransformAxis = WorkspaceTransformAxis.Z;
        }
    }

    [RelayCommand]
    private void UseScaleGizmo()
    {
        if (WorkspaceGizmoMode == WorkspaceGizmoMode.Scale)
        {
            WorkspaceGizmoMode = WorkspaceGizmoMode.Select;
            return;
        }

        // Scale always forces the Uniform axis, whatever axis was chosen before.
        WorkspaceGizmoMode = WorkspaceGizmoMode.Scale;
        WorkspaceTransformAxis = WorkspaceTransformAxis.Uniform;
    }

    /// <summary>
    /// The command parameter is parsed case-insensitively, so "y" selects Y. Null or unrecognised
    /// strings leave both the axis and the tool unchanged.
    /// </summary>
    [RelayCommand]
    private void UseTransformAxis(string? axis)
    {
        if (!Enum.TryParse<WorkspaceTransformAxis>(axis, ignoreCase: true, out WorkspaceTransformAxis value))
        {
            return;
        }

        WorkspaceTransformAxis = value;
        // The tool-mode label is raised explicitly so that it reflects the newly chosen axis.
        OnPropertyChanged(nameof(WorkspaceToolModeText));
    }

    /// <summary>
    /// Rejects values that are not declared enum members, for example an arbitrary integer cast to
    /// the enum.
    /// </summary>
    public void SelectWorkspaceTransformAxis(WorkspaceTransformAxis axis)
    {
        if (!Enum.IsDefined(axis))
        {
            return;
        }

        WorkspaceTransformAxis = axis;
    }

    [RelayCommand]
    private void UseSupportEnforcerPaint()
    {
        if (!CanUseSupportPainting)
        {
            SetLocalizedStatus("Slice.Paint.Status.SelectEditableModel");
            return;
        }

        // Orca needs tree supports before painted enforcers are meaningful. Other
        // engines keep their own manual-support semantics, so only Orca
        // receives this setting promotion.
        if (SelectedPrinter?.Engine is SlicerEngineKind.Orca)
        {
            // All three overrides are written before UpdateOverrideSummary, so the summary, the
            // setting filter and the preset state all see the promoted support settings. Engines
            // other than Orca go straight to paint mode with their settings untouched.
            SupportEnabled = true;
            _settingOverrides["enable_support"] = "1";
            _settingOverrides["support_type"] = "tree(manual)";
            _settingOverrides["support_on_build_plate_only"] = "1";
            UpdateOverrideSummary();
            RefreshSettingFilterAfterEdit();
            NotifyParameterPresetState();
            MarkArtifactStale(DesktopDisplayMessage.Resource("Slice.Paint.Artifact.ManualSupport"));
            SetLocalizedStatus("Slice.Paint.Status.ManualSupportEnabled");
        }

        WorkspaceGizmoMode = WorkspaceGizmoMode.SupportEnforcerPaint;
    }

    [RelayCommand]
    private void UseAutomaticSupport()
    {
        // Automatic support is offered only for Orca. For any other engine a status is set and no
        // override or tool mode changes.
        if (SelectedPrinter?.Engine is not SlicerEngineKind.Orca)
        {
            SetLocalizedStatus("Slice.Paint.Status.AutoSupportUnsupported");
            return;
        }

        ApplyOrcaAutomaticSupportOverrides();
        SupportEnabled = true;
        UpdateOverrideSummary();
        RefreshSettingFilterAfterEdit();
        NotifyParameterPresetState();
        // The tool returns to Select, because automatic support needs no painting. The artifact is
        // marked stale and a print-preparation check is scheduled so that the new support settings
        // are evaluated.
        WorkspaceGizmoMode = WorkspaceGizmoMode.Select;
        MarkArtifactStale(DesktopDisplayMessage.Resource("Slice.Paint.Artifact.AutoSupport"));
        SetLocalizedStatus("Slice.Paint.Status.AutoSupportEnabled");
        SchedulePrintPreparationCheck();
    }

    [RelayCommand]
    private void UseSupportBlockerPaint()
    {
        if (!CanUseSupportPainting)
        {
            SetLocalizedStatus("Slice.Paint.Status.SelectEditableModel");
            return;
        }

        // Unlike the enforcer tool, the blocker tool changes no slicer settings.
        WorkspaceGizmoMode = WorkspaceGizmoMode.SupportBlockerPaint;
        SetLocalizedStatus("Slice.Paint.Status.BlockerEnabled");
    }

    [RelayCommand]
    private void UseFaceBrushSelection()
    {
        // Each face-selection command sets the mode, raises the mode label and reports the mode in
        // the status.
        FaceSelectionMode = WorkspaceFaceSelectionMode.Brush;
        OnPropertyChanged(nameof(FaceSelectionModeText));
        SetLocalizedStatus("Slice.Paint.Status.Mode.Brush");
    }

    [RelayCommand]
    private void UseFaceTriangleSelection()
    {
        FaceSelectionMode = WorkspaceFaceSelectionMode.SingleTriangle;
        OnPropertyChanged(nameof(FaceSelectionModeText));
        SetLocalizedStatus("Slice.Paint.Status.Mode.Triangle");
    }

    [RelayCommand]
    private void UseFaceSphereSelection()
    {
        FaceSelectionMode = WorkspaceFaceSelectionMode.Sphere;
        OnPropertyChanged(nameof(FaceSelectionModeText));
        SetLocalizedStatus("Slice.Paint.Status.Mode.Sphere");
    }

    [RelayCommand]
    private void UseFaceHeightRangeSelection()
    {
        FaceSelectionMode = WorkspaceFaceSelectionMode.HeightRange;
        // The range is shown with at most two decimals: 2.5 shows as "2.5", 3 as "3", and 1.234 as
        // "1.23".
        SetLocalizedStatus("Slice.Paint.Status.Mode.Height", isFailure: false, SurfaceHeightRange.ToString("0.##"));
    }

    [RelayCommand]
    private void UseFaceAngleFillSelection()
    {
        FaceSelectionMode = WorkspaceFaceSelectionMode.FillByAngle;
        OnPropertyChanged(nameof(FaceSelectionModeText));
        // The angle is shown with at most one decimal, so 12.34 shows as "12.3" and 30.04 as "30".
        SetLocalizedStatus("Slice.Paint.Status.Mode.Angle", isFailure: false, FaceFillAngleDegrees.ToString("0.#"));
    }

    [RelayCommand]
    private void UseFaceConnectedFillSelection()
    {
        FaceSelectionMode = WorkspaceFaceSelectionMode.FillConnected;
        OnPropertyChanged(nameof(FaceSelectionModeText));
        SetLocalizedStatus("Slice.Paint.Status.Mode.Connected");
    }

    [RelayCommand]
    private void UseMaterialPaint()
    {
        if (!CanUseMaterialPaint)
        {
            SetLocalizedStatus("Slice.Paint.Status.MaterialUnavailable");
            return;
        }

        // A slot is pre-selected only when none was chosen before, so an existing choice survives
        // re-entering the tool.
        FilamentSlotOption? initialSlot = ResolveInitialMaterialPaintSlot(
            SelectedFilamentSlot,
            FilamentSlots);
        if (initialSlot is not null)
        {
            SelectedFilamentSlot = initialSlot;
        }

        WorkspaceGizmoMode = WorkspaceGizmoMode.MaterialPaint;
        // Slot number 1 gets the base-material status; any other slot number is reported in the
        // status text.
        if (SelectedMaterialSlotNumber == 1)
        {
            SetLocalizedStatus("Slice.Paint.Status.MaterialBaseActive");
            return;
        }

        SetLocalizedStatus(
            "Slice.Paint.Status.MaterialSlotActive",
            isFailure: false,
            SelectedMaterialSlotNumber);
    }

    /// <summary>
    /// Returns the first available slot only when nothing is selected. It returns null when a slot
    /// is already selected, so the caller keeps that slot, and also returns null when the list is
    /// empty.
    /// </summary>
    internal static FilamentSlotOption? ResolveInitialMaterialPaintSlot(
        FilamentSlotOption? selectedSlot,
        IEnumerable<FilamentSlotOption> availableSlots)
    {
        return selectedSlot is null
            ? availableSlots.FirstOrDefault()
            : null;
    }

    [RelayCommand]
    private void ClearMaterialFacePaints()
    {
        if (!CanUseMaterialPaint)
        {
            SetLocalizedStatus("Slice.Paint.Status.SelectMaterialObject");
            return;
        }

        // The service returns the number of face paints it removed. Zero means nothing changed, so
        // the snapshot is not refreshed and the artifact is not marked stale.
        int removed = _workspaceService.ClearSelectedMaterialFacePaints();
        if (removed == 0)
        {
            SetLocalizedStatus("Slice.Paint.Status.NothingToClear");
            return;
        }

        RefreshWorkspaceSnapshot();
        MarkArtifactStale(DesktopDisplayMessage.Resource("Slice.Paint.Artifact.Cleared"));
        SetLocalizedStatus("Slice.Paint.Status.Cleared", isFailure: false, removed);
    }

    [RelayCommand]
    private void RemapMaterialFacePaints()
    {
        if (!CanUseMaterialPaint || SelectedRemapSourceSlot is null ||
            SelectedFilamentSlot is null)
        {
            SetLocalizedStatus("Slice.Paint.Status.ChooseRemap");
            return;
        }

        // UI slot numbers start at 1 while the service takes zero-based MMU slots. Slot 1 becomes
        // 0, which is the base material, and slot 3 becomes 2.
        int sourceMmuSlot = SelectedRemapSourceSlot.SlotNumber - 1;
        int targetMmuSlot = SelectedFilamentSlot.SlotNumber - 1;
        int removed = _workspaceService.RemapSelectedMaterialFacePaints(sourceMmuSlot, targetMmuSlot);
        if (removed == 0)
        {
            SetLocalizedStatus("Slice.Paint.Status.NoRemapSource");
            return;
        }

        RefreshWorkspaceSnapshot();
        MarkArtifactStale(DesktopDisplayMessage.Resource("Slice.Paint.Artifact.Remapped"));
        // A target of 0 means the paints were folded back into the base material.
        if (targetMmuSlot == 0)
        {
            SetLocalizedStatus("Slice.Paint.Status.RemappedBase", isFailure: false, removed);
            return;
        }

        SetLocalizedStatus(
            "Slice.Paint.Status.RemappedSlot",
            isFailure: false,
            removed,
            SelectedFilamentSlot.SlotNumber);
    }

    [RelayCommand]
    private void UseMeasureTool()
    {
        // Starting the measure tool discards any previous measurement, so the next click records a
        // fresh start point.
        WorkspaceMeasurement = null;
        WorkspaceGizmoMode = WorkspaceGizmoMode.Measure;
        SetLocalizedStatus("Slice.Measurement.ToolReady");
    }

    [RelayCommand]
    private void UseLayOnFaceTool()
    {
        WorkspaceMeasurement = null;
        WorkspaceGizmoMode = WorkspaceGizmoMode.LayOnFace;
        SetLocalizedStatus("Workspace.Status.FacePrompt");
    }

    [RelayCommand]
    private void ClearWorkspaceMeasurement()
    {
        WorkspaceMeasurement = null;
        SetLocalizedStatus(
            WorkspaceGizmoMode == WorkspaceGizmoMode.Measure
                ? "Workspace.Measurement.ClearedReady"
                : "Workspace.Measurement.Cleared");
    }

    /// <summary>
    /// Measurement takes two clicks. The first click, or any click after a complete measurement,
    /// starts a new one; the next click completes it using the stored start. A third click
    /// therefore begins a new measurement. The clicked object becomes the sole selection.
    /// </summary>
    public void SelectMeasurementPoint(Guid objectId, WorkspacePoint3 position)
    {
        if (IsBusy || WorkspaceGizmoMode != WorkspaceGizmoMode.Measure)
        {
            return;
        }

        _workspaceService.Select(objectId, WorkspaceSelectionMode.Replace);
        if (WorkspaceMeasurement is null || WorkspaceMeasurement.IsComplete)
        {
            WorkspaceMeasurement = WorkspaceMeasurement.StartAt(position);
            SetLocalizedStatus("Slice.Measurement.StartRecorded");
            return;
        }

        WorkspaceMeasurement = WorkspaceMeasurement.Complete(WorkspaceMeasurement.Start, position);
        SetLocalizedStatus("Slice.Measurement.Completed", isFailure: false, WorkspaceMeasurement.Distance);
    }

    public void LayWorkspaceFaceOnBed(
        Guid objectId,
        WorkspacePoint3 position,
        WorkspacePoint3? normal)
    {
        if (IsBusy || WorkspaceGizmoMode != WorkspaceGizmoMode.LayOnFace)
        {
            return;
        }

        // Without a surface normal there is no face orientation to align to the bed, so a failure
        // status is set and nothing moves.
        if (normal is not { } resolvedNormal)
        {
            SetLocalizedStatus("Workspace.Status.FaceNormalUnavailable", isFailure: true);
            return;
        }

        // The object is selected first because the service lays the face of the selected object.
        SelectWorkspaceObject(objectId, WorkspaceSelectionMode.Replace);
        try
        {
            LayOnFaceResult result = _workspaceService.LaySelectedFaceOnBed(position, resolvedNormal);
            // The measurement is cleared only after a successful alignment; clicked points from
            // before the rotation no longer match the moved model.
            WorkspaceMeasurement = null;
            RefreshWorkspaceSnapshot();
            MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.FaceAligned"));
            SetLocalizedStatus(
                "Workspace.Status.FacePlacedDetailed",
                isFailure: false,
                result.RotationX,
                result.RotationY,
                result.RotationZ,
                result.AlignmentDot);
        }
        catch (Exception exception)
        {
            // On failure neither the snapshot nor the artifact state is touched; only a failure
            // status with the exception message is set.
            SetLocalizedStatus(
                "Notification.Failure.FaceAlign",
                isFailure: true,
                DesktopErrorPresentation.CreateMessage(exception));
        }
    }

    [RelayCommand]
    private void AddHeightRangeModifier()
    {
        if (!CanUseCuraPreparationTools)
        {
            StatusText = PreparationCapabilityText;
            return;
        }

        // The id is captured from the lambda. If the lambda never runs, or the service returns
        // null, the method stops without changing the modifier selection.
        Guid? createdId = null;
        ApplyWorkspaceOperation(
            () => createdId = _workspaceService.AddHeightRangeModifier(
                HeightRangeStartMm,
                HeightRangeEndMm),
            "Workspace.Operation.HeightModifierAdded");
        if (createdId is not { } modifierId)
        {
            return;
        }

        // The new modifier is looked up in WorkspaceModifiers; if it is not found,
        // SelectedWorkspaceModifier becomes null.
        SelectedWorkspaceModifier = WorkspaceModifiers.FirstOrDefault(
            item => item.Id == modifierId);
        ShowModifierSettingsScope();
    }

    [RelayCommand]
    private void DeleteSelectedModifier()
    {
        if (SelectedWorkspaceModifier is null)
        {
            SetLocalizedStatus("Workspace.Status.ModifierRequired");
            return;
        }

        ApplyWorkspaceOperation(
            () => _workspaceService.DeleteModifier(SelectedWorkspaceModifier.Id),
            "Workspace.Operation.ModifierDeleted");
    }

    public void SelectWorkspaceObject(
        Guid objectId,
        WorkspaceSelectionMode mode = WorkspaceSelectionMode.Replace)
    {
        if (IsBusy)
        {
            return;
        }

        // Falls back to the current display snapshot when no workspace snapshot is cached.
        ModelWorkspaceSnapshot? snapshot = WorkspaceSnapshot ?? GetCurrentDisplaySnapshot();
        // A Replace click on an object that is already in a multi-selection only changes the
        // primary object and keeps the group. With {A, B, C} selected, a Replace click on B makes
        // B primary and keeps all three selected. Every other case goes through Select with the
        // given mode.
        bool changed = mode == WorkspaceSelectionMode.Replace &&
            snapshot.SelectedObjectIds.Count > 1 &&
            snapshot.SelectedObjectIds.Contains(objectId)
                ? _workspaceService.SetPrimarySelected(objectId)
                : _workspaceService.Select(objectId, mode);
        // The snapshot is refreshed only when the service reports that the selection changed.
        if (changed)
        {
            RefreshWorkspaceSnapshot();
        }
    }

    public void ClearWorkspaceSelection()
    {
        if (IsBusy)
        {
            return;
        }

        // The tool and the measurement are reset even when the selection is already empty; the
        // status is set only when something was actually cleared.
        WorkspaceGizmoMode = WorkspaceGizmoMode.Select;
        WorkspaceMeasurement = null;
        if (_workspaceService.ClearSelection())
        {
            RefreshWorkspaceSnapshot();
            SetLocalizedStatus("Workspace.Status.SelectionCleared");
        }
    }

    public void SelectWorkspaceObjects(IReadOnlyList<Guid> objectIds)
    {
        ArgumentNullException.ThrowIfNull(objectIds);
        if (IsBusy)
        {
            return;
        }

        // An empty list is still passed to the service, which may clear the selection.
        if (_workspaceService.SelectMany(objectIds))
        {
            RefreshWorkspaceSnapshot();
        }

        if (objectIds.Count == 0)
        {
            SetLocalizedStatus("Workspace.Selection.BoxEmpty");
        }
        else
        {
            // The count prefers the refreshed snapshot, so it reports what the service actually
            // selected, which may differ from the number of ids requested.
            SetLocalizedStatus("Workspace.Selection.BoxCount", isFailure: false, WorkspaceSnapshot?.SelectedObjectIds.Count ?? objectIds.Count);
        }
    }

    /// <summary>
    /// Undoes one level per call, in priority order: an active gizmo drag, then surface painting,
    /// then a non-Select tool, and finally the selection. Pressing it three times during a drag
    /// first cancels the drag, then exits the tool, then clears the selection.
    /// </summary>
    public void CancelCurrentWorkspaceInteraction()
    {
        if (_gizmoStartTransform is not null)
        {
            CancelGizmoTransform();
            return;
        }

        if (_isSurfaceEditing)
        {
            CancelSurfacePaint();
            return;
        }

        if (WorkspaceGizmoMode != WorkspaceGizmoMode.Select)
        {
            WorkspaceGizmoMode = WorkspaceGizmoMode.Select;
            SetLocalizedStatus("Workspace.Status.ToolExited");
            return;
        }

        ClearWorkspaceSelection();
    }

    public void RenameWorkspaceObject(Guid objectId, string name)
    {
        ApplyWorkspaceOperation(
            () => _workspaceService.RenameObject(objectId, name),
            "Workspace.Operation.Renamed", name.Trim());
    }

    public void ToggleWorkspaceObjectVisibility(Guid objectId)
    {
        // The object is looked up in the cached snapshot, so an object that is absent from that
        // snapshot is reported as missing even if the service knows it.
        ModelWorkspaceObject? workspaceObject = WorkspaceSnapshot?.Objects
            .FirstOrDefault(value => value.Id == objectId);
        if (workspaceObject is null)
        {
            SetLocalizedStatus("Workspace.Status.ObjectMissing", isFailure: true);
            return;
        }

        // The target visibility is the inverse of the cached state, and it also decides whether
        // the status reads Shown or Hidden.
        bool targetVisibility = !workspaceObject.IsVisible;
        ApplyWorkspaceOperation(
            () => _workspaceService.SetObjectVisibility(objectId, targetVisibility),
            targetVisibility ? "Workspace.Operation.Shown" : "Workspace.Operation.Hidden",
            workspaceObject.Name);
    }

    public void DeleteWorkspaceObject(Guid objectId)
    {
        // The object is selected through the service's default selection mode so that the deletion
        // acts on it. The refresh keeps the snapshot consistent before
        // DeleteSelectedWorkspaceObjects runs.
        if (!_workspaceService.Select(objectId))
        {
            SetLocalizedStatus("Workspace.Status.ObjectMissing", isFailure: true);
            return;
        }

        RefreshWorkspaceSnapshot();
        DeleteSelectedWorkspaceObjects();
    }

    public void SetPrimaryWorkspaceObject(Guid objectId)
    {
        if (IsBusy)
        {
            return;
        }

        ModelWorkspaceSnapshot? snapshot = WorkspaceSnapshot ?? GetCurrentDisplaySnapshot();
        // An existing multi-selection is kept; only its primary object changes.
        if (snapshot.SelectedObjectIds.Contains(objectId))
        {
            if (snapshot.SelectedObjectId != objectId &&
                _workspaceService.SetPrimarySelected(objectId))
            {
                RefreshWorkspaceSnapshot();
            }

            return;
        }

        // An object outside the current selection is selected through the service's default mode.
        if (_workspaceService.Select(objectId))
        {
            RefreshWorkspaceSnapshot();
        }
    }

    [RelayCommand]
    public void SelectAllWorkspaceObjects()
    {
        if (_workspaceService.SelectAllModels())
        {
            RefreshWorkspaceSnapshot();
            // The count comes from the refreshed snapshot, and 0 is reported when no snapshot
            // exists.
            SetLocalizedStatus("Workspace.Status.SelectedCount", isFailure: false, WorkspaceSnapshot?.SelectedObjectIds.Count ?? 0);
        }
    }

    public void NudgeSelectedWorkspaceObject(double x, double y, double z)
    {
        // The same x, y and z deltas go to the service and into the status message, so the status
        // reports the offsets requested rather than the resulting positions.
        ApplyWorkspaceOperation(
            () => _workspaceService.TranslateSelected(x, y, z),
            "Workspace.Operation.Moved", x, y, z);
    }

}
