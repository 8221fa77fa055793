/*
 * Keeps the main window view model consistent when its observable properties change, using the
 * partial change hooks that CommunityToolkit.Mvvm generates both for the fields declared here and
 * for properties declared elsewhere in the class. Most hooks do one or more of three things:
 * re-raise PropertyChanged for computed properties that depend on the changed value, forward the
 * change to the workspace service or the cut-plane preview, or clamp an out-of-range value by
 * writing it back. The flags _refreshingWorkspaceSelection, _refreshingWorkspacePlateSelection,
 * _updatingCutPlaneEditor and _updatingCutConnectorEditor make the matching hooks skip their side
 * effects while they are set. The busy flag has two hooks that run in order: OnIsBusyChanging
 * cancels in-progress interactive edits before the value is stored, and OnIsBusyChanged then
 * refreshes the enablement of nearly every command.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Threading;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Controls;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{

    /// <summary>
    /// Defaults to Uniform; any change resets the rotation guide and the tool mode text through
    /// OnWorkspaceTransformAxisChanged.
    /// </summary>
    [ObservableProperty]
    private WorkspaceTransformAxis _workspaceTransformAxis = WorkspaceTransformAxis.Uniform;

    /// <summary>
    /// Both groove tolerances default to 0.25, and any change to either one rebuilds the cut
    /// preview without recalculating limits.
    /// </summary>
    [ObservableProperty]
    private double _cutGrooveWidthTolerance = 0.25;

    [ObservableProperty]
    private double _cutGrooveDepthTolerance = 0.25;

    [ObservableProperty]
    private double _cutConnectorXOffset;

    [ObservableProperty]
    private double _cutConnectorYOffset;

    [ObservableProperty]
    private double _cutConnectorSnapCenterOffset;

    /// <summary>
    /// Default snap connector dimensions: radius 8, height 2.
    /// </summary>
    [ObservableProperty]
    private double _cutConnectorSnapRadius = 8;

    [ObservableProperty]
    private double _cutConnectorSnapHeight = 2;

    /// <summary>
    /// Default connector length 6, width 4 and taper 1.
    /// </summary>
    [ObservableProperty]
    private double _cutConnectorLength = 6;

    [ObservableProperty]
    private double _cutConnectorWidth = 4;

    [ObservableProperty]
    private double _cutConnectorTaper = 1;

    [ObservableProperty]
    private bool _cutConnectorFlipped;

    [ObservableProperty]
    private bool _cutConnectorConfigured;

    /// <summary>
    /// Default spacing for the array tool is 20 for the distance fields, with 90 as the default
    /// angle range.
    /// </summary>
    [ObservableProperty]
    private double _workspaceArrayDistance = 20;

    [ObservableProperty]
    private double _workspaceArrayAngleRange = 90;

    [ObservableProperty]
    private WorkspaceArrayChoice<TransformAxis> _selectedWorkspaceArrayRotationAxisChoice;

    [ObservableProperty]
    private double _workspaceArrayDistanceX = 20;

    /// <summary>
    /// The per-axis offset defaults make the X triple 20, 0, 0 and the Y triple 0, 20, 0.
    /// </summary>
    [ObservableProperty]
    private double _workspaceArrayOffsetXX = 20;

    [ObservableProperty]
    private double _workspaceArrayOffsetXY;

    [ObservableProperty]
    private double _workspaceArrayOffsetXZ;

    [ObservableProperty]
    private double _workspaceArrayDistanceY = 20;

    [ObservableProperty]
    private double _workspaceArrayOffsetYX;

    [ObservableProperty]
    private double _workspaceArrayOffsetYY = 20;

    [ObservableProperty]
    private double _workspaceArrayOffsetYZ;

    [ObservableProperty]
    private double _selectedObjectPlateBottomDistance;

    [ObservableProperty]
    private double _originalModelHeightMillimeters;

    /// <summary>
    /// Each size axis starts at 100, and changing one calls ApplyModelSize for that axis.
    /// </summary>
    [ObservableProperty]
    private double _modelSizeX = 100;

    [ObservableProperty]
    private double _modelSizeY = 100;

    [ObservableProperty]
    private double _modelSizeZ = 100;

    /// <summary>
    /// Scale lock starts enabled.
    /// </summary>
    [ObservableProperty]
    private bool _lockModelScale = true;

    /// <summary>
    /// Toggling this re-raises the expanded and actually-visible notification properties.
    /// </summary>
    [ObservableProperty]
    private bool _isSliceStatusNotificationVisible = true;

    /// <summary>
    /// The checks short-circuit in order, so the workspace service's Select is called only when no
    /// refresh is in progress and the value is non-null. A refused selection leaves everything
    /// unchanged.
    /// </summary>
    partial void OnSelectedWorkspaceObjectChanged(ModelWorkspaceObject? value)
    {
        if (_refreshingWorkspaceSelection || value is null || !_workspaceService.Select(value.Id))
        {
            return;
        }

        RefreshWorkspaceSnapshot();
        // Pending invalid setting entries are discarded on every accepted selection, for both the
        // object and the modifier scope.
        _invalidObjectSettingKeys.Clear();
        _invalidObjectSettingDrafts.Clear();
        _invalidModifierSettingKeys.Clear();
        _invalidModifierSettingDrafts.Clear();
        OnPropertyChanged(nameof(CanUseObjectSettings));
        OnPropertyChanged(nameof(CanEditCurrentSettingsScope));
        OnPropertyChanged(nameof(CanUseModifierSettings));
        OnPropertyChanged(nameof(ObjectSettingsScopeHint));
        OnPropertyChanged(nameof(ModifierSettingsScopeHint));
        OnPropertyChanged(nameof(SettingsScopeHint));
        OnPropertyChanged(nameof(CanUseCuraPreparationTools));
        OnPropertyChanged(nameof(CanUseSupportPainting));
        // The setting filter and override summary are recomputed only when an object or modifier
        // scope is showing.
        if (IsObjectSettingsScope || IsModifierSettingsScope)
        {
            ApplySettingFilter();
            UpdateOverrideSummary();
        }
    }

    partial void OnSelectedWorkspacePlateChanged(WorkspacePlateSummary? value)
    {
        // SelectPlate is reached only when no plate refresh is running, the value is non-null, the
        // app is not busy and the plate is not already active. Re-picking the active plate
        // therefore does not mark the artifact stale.
        if (_refreshingWorkspacePlateSelection
            || value is null
            || IsBusy
            || value.Id == WorkspaceSnapshot?.ActivePlateId
            || !_workspaceService.SelectPlate(value.Id))
        {
            return;
        }

        // A measurement is dropped on every plate switch, before the snapshot is refreshed.
        WorkspaceMeasurement = null;
        RefreshWorkspaceSnapshot();
        MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.PlateChanged"));
        SetLocalizedStatus("Workspace.Status.PlateSelected", false, value.Name);
    }

    partial void OnSelectedWorkspaceModifierChanged(WorkspaceModifierSnapshot? value)
    {
        // Skipping during a selection refresh also leaves pending invalid modifier drafts and the
        // height-range editor untouched.
        if (_refreshingWorkspaceSelection)
        {
            return;
        }

        _invalidModifierSettingKeys.Clear();
        _invalidModifierSettingDrafts.Clear();
        SyncHeightRangeEditor(value);
        OnPropertyChanged(nameof(CanUseModifierSettings));
        OnPropertyChanged(nameof(ModifierSettingsScopeHint));
        OnPropertyChanged(nameof(SettingsScopeHint));
        // If the modifier scope is showing but can no longer be used, the panel falls back to the
        // global scope, and no filter is applied.
        if (IsModifierSettingsScope && !CanUseModifierSettings)
        {
            IsModifierSettingsScope = false;
            IsGlobalSettingsScope = true;
        }
        if (IsModifierSettingsScope)
        {
            ApplySettingFilter();
            UpdateOverrideSummary();
        }
    }

    partial void OnWorkspaceGizmoModeChanged(WorkspaceGizmoMode value)
    {
        UpdateWorkspaceRotationGuide(null);
        OnPropertyChanged(nameof(WorkspaceToolGestureHint));
        OnPropertyChanged(nameof(WorkspaceToolOperationGuide));
        // Entering material paint always expands the filament slot panel; leaving it does not
        // collapse the panel.
        if (value == WorkspaceGizmoMode.MaterialPaint)
        {
            IsFilamentSlotPanelExpanded = true;
        }

        // Face tools are prepared for surface paint, measure and lay-on-face only when an object
        // is selected. The task is discarded, so the hook returns before preparation finishes.
        if ((IsSurfacePaintGizmoActive || value is WorkspaceGizmoMode.Measure or WorkspaceGizmoMode.LayOnFace) &&
            WorkspaceSnapshot?.SelectedObjectId is Guid selectedObjectId)
        {
            _ = PrepareWorkspaceFaceToolsAsync(selectedObjectId);
        }
        OnPropertyChanged(nameof(WorkspaceToolModeText));
        OnPropertyChanged(nameof(WorkspaceInspectorTitle));
        OnPropertyChanged(nameof(WorkspaceInspectorDescription));
        OnPropertyChanged(nameof(IsSelectGizmoActive));
        OnPropertyChanged(nameof(IsWorkspaceBasicToolGuideVisible));
        OnPropertyChanged(nameof(IsMoveGizmoActive));
        OnPropertyChanged(nameof(IsRotateGizmoActive));
        OnPropertyChanged(nameof(IsScaleGizmoActive));
        OnPropertyChanged(nameof(IsLayOnFaceGizmoActive));
        OnPropertyChanged(nameof(IsSurfacePaintGizmoActive));
        OnPropertyChanged(nameof(IsSupportPaintGizmoActive));
        OnPropertyChanged(nameof(IsMaterialPaintGizmoActive));
        OnPropertyChanged(nameof(SurfacePaintInstruction));
        // Leaving Measure discards only an unfinished measurement; a complete one stays visible.
        if (value != WorkspaceGizmoMode.Measure &&
            WorkspaceMeasurement is { IsComplete: false })
        {
            WorkspaceMeasurement = null;
        }
    }

    partial void OnWorkspaceTransformAxisChanged(WorkspaceTransformAxis value)
    {
        UpdateWorkspaceRotationGuide(null);
        OnPropertyChanged(nameof(WorkspaceToolModeText));
    }

    partial void OnWorkspaceMeasurementChanged(WorkspaceMeasurement? value)
    {
        OnPropertyChanged(nameof(HasWorkspaceMeasurement));
        OnPropertyChanged(nameof(WorkspaceMeasurementText));
    }

    partial void OnWorkspaceCutPlanePreviewChanged(WorkspaceCutPlanePreview? value)
    {
        OnPropertyChanged(nameof(CanApplyCutPlane));
        NotifyCutConnectorState();
    }

    partial void OnIsCutPlaneEditorOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(CanApplyCutPlane));
        OnPropertyChanged(nameof(IsWorkspaceSpecialEditorOverlayVisible));
        NotifyCutConnectorState();
    }

    /// <summary>
    /// Only the two rotation hooks pass recalculateLimits: true; offset, side, mode and groove
    /// changes rebuild the preview with false.
    /// </summary>
    partial void OnCutPlaneRotationXChanged(double value)
    {
        UpdateCutPlanePreviewFromEditor(recalculateLimits: true);
    }

    partial void OnCutPlaneRotationYChanged(double value)
    {
        UpdateCutPlanePreviewFromEditor(recalculateLimits: true);
    }

    partial void OnCutPlaneOffsetChanged(double value)
    {
        UpdateCutPlanePreviewFromEditor(recalculateLimits: false);
    }

    partial void OnCutPlaneKeepNegativeSideChanged(bool value)
    {
        UpdateCutPlanePreviewFromEditor(recalculateLimits: false);
    }

    partial void OnCutPlaneKeepPositiveSideChanged(bool value)
    {
        UpdateCutPlanePreviewFromEditor(recalculateLimits: false);
    }

    partial void OnSelectedCutModeChoiceChanged(WorkspaceCutConnectorChoice<WorkspaceCutMode> value)
    {
        OnPropertyChanged(nameof(IsPlanarCutMode));
        OnPropertyChanged(nameof(IsDovetailCutMode));
        // While the editor is being loaded, the mode change only refreshes connector state, so
        // existing connectors are not cleared.
        if (_updatingCutPlaneEditor)
        {
            NotifyCutConnectorState();
            return;
        }

        // Switching to Dovetail removes every connector and the selection, then forces both sides
        // to be kept.
        if (value.Value == WorkspaceCutMode.Dovetail)
        {
            WorkspaceCutConnectors.Clear();
            SelectedWorkspaceCutConnector = null;
            EnsureCutConnectorKeepsBothSides();
        }

        NotifyCutConnectorState();
        UpdateCutPlanePreviewFromEditor(recalculateLimits: false);
    }

    /// <summary>
    /// Every groove parameter change rebuilds the preview the same way.
    /// </summary>
    partial void OnCutGrooveWidthChanged(double value) => UpdateCutPlanePreviewFromEditor(recalculateLimits: false);

    partial void OnCutGrooveDepthChanged(double value) => UpdateCutPlanePreviewFromEditor(recalculateLimits: false);

    partial void OnCutGrooveFlapAngleChanged(double value) => UpdateCutPlanePreviewFromEditor(recalculateLimits: false);

    partial void OnCutGrooveRotationChanged(double value) => UpdateCutPlanePreviewFromEditor(recalculateLimits: false);

    partial void OnCutGrooveWidthToleranceChanged(double value) => UpdateCutPlanePreviewFromEditor(recalculateLimits: false);

    partial void OnCutGrooveDepthToleranceChanged(double value) => UpdateCutPlanePreviewFromEditor(recalculateLimits: false);

    partial void OnCutGrooveCountChanged(int value) => UpdateCutPlanePreviewFromEditor(recalculateLimits: false);

    partial void OnCutGrooveGapChanged(double value) => UpdateCutPlanePreviewFromEditor(recalculateLimits: false);

    partial void OnSelectedWorkspaceCutConnectorChanged(WorkspaceCutConnector? value)
    {
        // A null selection leaves the editor fields holding the last loaded connector.
        if (value is not null)
        {
            LoadCutConnectorEditor(value);
        }
        NotifyCutConnectorState();
    }

    partial void OnSelectedCutConnectorTypeChoiceChanged(WorkspaceCutConnectorChoice<WorkspaceCutConnectorType> value)
    {
        // Switching to a connector type whose style is fixed (all but Plug, see
        // CanEditCutConnectorStyle) forces the Prism style; Snap connectors also get the Circle
        // shape (CanEditCutConnectorShape), the only combinations the workspace accepts. This is
        // skipped while the editor loads an existing connector, so its stored style and shape
        // survive.
        if (!_updatingCutConnectorEditor && value.Value != WorkspaceCutConnectorType.Plug)
        {
            SelectedCutConnectorStyleChoice = CutConnectorStyleChoices.First(choice => choice.Value == WorkspaceCutConnectorStyle.Prism);
            if (value.Value == WorkspaceCutConnectorType.Snap)
            {
                SelectedCutConnectorShapeChoice = CutConnectorShapeChoices.First(choice => choice.Value == WorkspaceCutConnectorShape.Circle);
            }
        }
        OnPropertyChanged(nameof(IsSnapCutConnector));
        OnPropertyChanged(nameof(CanEditCutConnectorStyle));
        OnPropertyChanged(nameof(CanEditCutConnectorShape));
    }

    partial void OnSelectedWorkspaceArrayKindChoiceChanged(WorkspaceArrayChoice<WorkspaceArrayKind> value)
    {
        // Circular arrays always reset the axis choice to Z; other kinds keep the current axis.
        if (value.Value == WorkspaceArrayKind.Circular)
        {
            SelectedWorkspaceArrayAxisChoice = WorkspaceArrayAxisChoices.First(choice => choice.Value == TransformAxis.Z);
        }

        NotifyWorkspaceArrayState();
    }

    /// <summary>
    /// The projected count text depends on all three count properties, so each of their hooks
    /// re-raises it.
    /// </summary>
    partial void OnWorkspaceArrayCountChanged(int value)
    {
        OnPropertyChanged(nameof(WorkspaceArrayProjectedCountText));
    }

    partial void OnWorkspaceArrayCountXChanged(int value)
        => OnPropertyChanged(nameof(WorkspaceArrayProjectedCountText));

    partial void OnWorkspaceArrayCountYChanged(int value)
        => OnPropertyChanged(nameof(WorkspaceArrayProjectedCountText));

    partial void OnSurfaceBrushRadiusChanged(double value)
    {
        // Out-of-range values are clamped and non-finite ones reset to 4. The write re-enters this
        // hook with the corrected value, which passes: 25 becomes 20, 0.2 becomes 0.5, and NaN
        // becomes 4. There is no return, so the text notification fires in both passes.
        if (!double.IsFinite(value) || value is < 0.5 or > 20)
        {
            SurfaceBrushRadius = double.IsFinite(value) ? Math.Clamp(value, 0.5, 20) : 4;
        }
        OnPropertyChanged(nameof(SurfaceBrushRadiusText));
    }

    partial void OnSurfaceHeightRangeChanged(double value)
    {
        // Values are clamped to 0.1–150 and non-finite ones reset to 2.4, so 0.05 becomes 0.1 and
        // infinity becomes 2.4. The early return leaves the notifications to the re-entered call
        // with the corrected value.
        if (!double.IsFinite(value) || value is < 0.1 or > 150)
        {
            SurfaceHeightRange = double.IsFinite(value) ? Math.Clamp(value, 0.1, 150) : 2.4;
            return;
        }

        OnPropertyChanged(nameof(SurfaceHeightRangeText));
        OnPropertyChanged(nameof(SurfacePaintInstruction));
    }

    partial void OnFaceSelectionModeChanged(WorkspaceFaceSelectionMode value)
    {
        OnPropertyChanged(nameof(FaceSelectionModeText));
        OnPropertyChanged(nameof(IsHeightRangeSelectionMode));
        OnPropertyChanged(nameof(SurfacePaintInstruction));
    }

    partial void OnFaceFillAngleDegreesChanged(double value)
    {
        OnPropertyChanged(nameof(FaceSelectionModeText));
    }

    partial void OnMaterialPaintVerticalFacesOnlyChanged(bool value)
    {
        // Vertical-only and horizontal-only are mutually exclusive: turning one on clears the
        // other, while turning one off leaves the other alone.
        if (value && MaterialPaintHorizontalFacesOnly)
        {
            MaterialPaintHorizontalFacesOnly = false;
        }

        OnPropertyChanged(nameof(SurfacePaintInstruction));
    }

    partial void OnMaterialPaintHorizontalFacesOnlyChanged(bool value)
    {
        if (value && MaterialPaintVerticalFacesOnly)
        {
            MaterialPaintVerticalFacesOnly = false;
        }

        OnPropertyChanged(nameof(SurfacePaintInstruction));
    }

    partial void OnMaterialPaintSectionViewPercentChanged(double value)
    {
        // The value is normalized and written back if it differs. The re-entered call sees an
        // already normalized value and raises the notifications. Equals is used instead of ==, so
        // a NaN compares equal to itself and does not cause another write.
        var normalized = WorkspaceSectionViewPolicy.NormalizePercent(value);
        if (!value.Equals(normalized))
        {
            MaterialPaintSectionViewPercent = normalized;
            return;
        }

        OnPropertyChanged(nameof(MaterialPaintSectionViewText));
        OnPropertyChanged(nameof(SurfacePaintInstruction));
    }

    partial void OnRepairMaximumHoleDiameterChanged(double value)
        => NotifyMeshGuidanceStateChanged();

    partial void OnRepairOrientClosedComponentsChanged(bool value)
        => NotifyMeshGuidanceStateChanged();

    partial void OnModelScaleXPercentChanged(double value)
    {
        // Each scale axis first runs the locked-scale sync with its own value and property name,
        // then updates the size fields from the scale.
        SynchronizeLockedModelScale(value, nameof(ModelScaleXPercent));
        SynchronizeModelSizeFromScale();
    }

    partial void OnModelScaleYPercentChanged(double value)
    {
        SynchronizeLockedModelScale(value, nameof(ModelScaleYPercent));
        SynchronizeModelSizeFromScale();
    }

    partial void OnModelScaleZPercentChanged(double value)
    {
        SynchronizeLockedModelScale(value, nameof(ModelScaleZPercent));
        SynchronizeModelSizeFromScale();
    }

    partial void OnModelSizeXChanged(double value)
        => ApplyModelSize(value, WorkspaceTransformAxis.X);

    partial void OnModelSizeYChanged(double value)
        => ApplyModelSize(value, WorkspaceTransformAxis.Y);

    partial void OnModelSizeZChanged(double value)
        => ApplyModelSize(value, WorkspaceTransformAxis.Z);

    partial void OnIsSliceStatusNotificationVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(IsSliceStatusNotificationExpanded));
        OnPropertyChanged(nameof(IsSliceStatusNotificationActuallyVisible));
    }

    partial void OnIsSliceStatusNotificationMinimizedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsSliceStatusNotificationExpanded));
        OnPropertyChanged(nameof(SliceStatusNotificationToggleText));
    }

    partial void OnProgressPercentChanged(double value)
    {
        OnPropertyChanged(nameof(IsSliceStatusProgressVisible));
        OnPropertyChanged(nameof(SlicingOperationProgressText));
    }

    /// <summary>
    /// This runs before IsBusy stores the new value, so IsBusy still reads false here. Only the
    /// transition to busy does work: an active gizmo drag and surface editing are each cancelled in
    /// the service, and their state is cleared.
    /// </summary>
    partial void OnIsBusyChanging(bool value)
    {
        if (!value)
        {
            return;
        }

        // Tracks whether either edit was cancelled, so the snapshot is refreshed at most once even
        // when both were cancelled.
        var workspaceChanged = false;
        if (_gizmoStartTransform is not null)
        {
            _workspaceService.CancelInteractiveEdit();
            _gizmoStartTransform = null;
            _gizmoStartSnapshot = null;
            workspaceChanged = true;
        }

        if (_isSurfaceEditing)
        {
            _workspaceService.CancelInteractiveEdit();
            _isSurfaceEditing = false;
            _surfacePaintEraseKind = null;
            workspaceChanged = true;
        }

        if (workspaceChanged)
        {
            RefreshWorkspaceSnapshot();
        }
    }

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDeviceOperationBusy));
        OnPropertyChanged(nameof(CanAddSelectedLocalDevice));
        OnPropertyChanged(nameof(CanEditHeightColorChange));
        OnPropertyChanged(nameof(CanUseSuggestedHeightColorChange));
        // When busy ends, automatic printer connection is queued on the UI thread. The catalog
        // reference is captured now, but its Snapshot and SelectedManagedPrinter are read only
        // when the posted action runs.
        if (!value)
        {
            var catalog = _printerManager.DeviceCatalog;
            if (catalog is not null)
            {
                Dispatcher.UIThread.Post(
                    () => ScheduleAutomaticPrinterConnection(
                        catalog.Snapshot,
                        SelectedManagedPrinter));
            }
        }
        OnPropertyChanged(nameof(CanEditGCode));
        // Becoming busy resets and shows the slice status notification unless a mesh optimization,
        // diagnosis or repair is running.
        if (value && !IsMeshOptimizationRunning && !IsMeshDiagnosisRunning && !IsMeshRepairRunning)
        {
            ShowSliceStatusNotification(reset: true);
        }
        // Almost every command's availability depends on IsBusy, so each dependent property and
        // notifier group is re-raised after every busy change.
        OnPropertyChanged(nameof(SliceStatusNotificationTitle));
        OnPropertyChanged(nameof(CanStartSlice));
        OnPropertyChanged(nameof(SliceNoticeState));
        OnPropertyChanged(nameof(IsSliceStatusProgressVisible));
        OnPropertyChanged(nameof(CanPrepareModel));
        OnPropertyChanged(nameof(CanDiagnoseOrRepairMesh));
        OnPropertyChanged(nameof(CanOpenMeshOptimization));
        NotifyMeshGuidanceStateChanged();
        OnPropertyChanged(nameof(CanEditCutPlane));
        OnPropertyChanged(nameof(CanApplyCutPlane));
        NotifyCutConnectorState();
        OnPropertyChanged(nameof(CanOpenObjectPanel));
        OnPropertyChanged(nameof(CanUseObjectSettings));
        OnPropertyChanged(nameof(CanEditCurrentSettingsScope));
        OnPropertyChanged(nameof(CanUseModifierSettings));
        OnPropertyChanged(nameof(CanUseCuraPreparationTools));
        OnPropertyChanged(nameof(CanUseSupportPainting));
        OnPropertyChanged(nameof(CanUseMaterialPaint));
        OnPropertyChanged(nameof(CanApplyCuraDualExtrusion));
        NotifyParameterPresetState();
        OnPropertyChanged(nameof(CanDeleteWorkspaceObjects));
        NotifyWorkspaceClipboardState();
        OnPropertyChanged(nameof(CanDuplicateWorkspaceObject));
        OnPropertyChanged(nameof(CanAutoArrangeWorkspace));
        OnPropertyChanged(nameof(IsWorkspaceInspectorVisible));
        OnPropertyChanged(nameof(SelectedWorkspaceInstanceCount));
        OnPropertyChanged(nameof(CanDecreaseWorkspaceInstance));
        OnPropertyChanged(nameof(WorkspaceSelectedObjectInfoText));
        OnPropertyChanged(nameof(CanGroupWorkspaceObjects));
        OnPropertyChanged(nameof(CanUngroupWorkspaceObjects));
        OnPropertyChanged(nameof(CanApplyWorkspaceBoolean));
        NotifyWorkspaceArrayState();
        OnPropertyChanged(nameof(CanDeletePlate));
        OnPropertyChanged(nameof(CanAddPlate));
        OnPropertyChanged(nameof(CanSliceAllPlates));
        OnPropertyChanged(nameof(CanOpenSelectedPlateBatchSliceResult));
        OnPropertyChanged(nameof(CanUndoWorkspace));
        OnPropertyChanged(nameof(CanRedoWorkspace));
        OnPropertyChanged(nameof(CanLoadMoreGallery));
        OnPropertyChanged(nameof(CanAddManualPrinter));
        OnPropertyChanged(nameof(CanProbeSelectedDevice));
        OnPropertyChanged(nameof(CanRefreshDeviceStatus));
        OnPropertyChanged(nameof(CanProbeSelectedLanDevice));
        OnPropertyChanged(nameof(CanChooseExternalGCodeForSend));
        OnPropertyChanged(nameof(CanChangeWpcpLocalAccess));
        NotifyMeshOptimizationStateChanged();
        NotifyDeviceControlState();
        NotifyDeviceFileState();
        NotifyDeviceManagementState();
        NotifyPrinterFilamentState();
        NotifyPrinterCalibrationState();
        NotifyManagedPrinterMutationState();
        OnPropertyChanged(nameof(CanRequeueSelectedHistoryJob));
        NotifyQuickPrintPresentation();
    }

    partial void OnIsLanDiscoveryBusyChanged(bool value)
    {
        // LAN discovery affects only device adding and probing plus the send-dialog loading
        // indicator.
        OnPropertyChanged(nameof(CanAddSelectedLocalDevice));
        OnPropertyChanged(nameof(CanProbeSelectedDevice));
        OnPropertyChanged(nameof(CanProbeSelectedLanDevice));
        OnPropertyChanged(nameof(IsSendLanPrinterSelectionLoading));
    }

    partial void OnIsGalleryBusyChanged(bool value)
    {
        // Only gallery paging depends on the gallery busy flag.
        OnPropertyChanged(nameof(CanLoadMoreGallery));
    }
}
