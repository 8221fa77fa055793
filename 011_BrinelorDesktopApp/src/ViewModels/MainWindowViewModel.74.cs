using System.Net.Http;
using System.Text.Json;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Cad.Services;
using Brinelor.Desktop.Cad.ViewModels;
using Brinelor.Desktop.Cad.Views;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Devices.Contracts;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Jobs.Contracts;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Core.Services;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Drops the selected model onto the bed, recording placement history before and after so undo
    /// can restore the earlier height.
    /// </summary>
    [RelayCommand]
    private void DropModelToBed()
    {
        if (SelectedModel is null)
        {
            return;
        }

        // Placement history is written in pairs around each mutation: the first call captures the
        // state before the change, the second the state after it.
        RecordWorkspaceModelPlacementHistory(SelectedModel);
        SelectedModel.EnsureResting(GetBuildVolumeVector());
        RecordWorkspaceModelPlacementHistory(SelectedModel);
        RenderModelSettingList(preserveScrollPosition: true);
        StatusText = string.Format(L("MainWindow.Status.Dropped", "Dropped {0} to the bed."), SelectedModel.Name);
    }

    /// <summary>
    /// Auto-orients the selected model outside the busy wrapper, so cancellation and failure are
    /// handled by the local catch blocks rather than by RunBusyAsync.
    /// </summary>
    [RelayCommand]
    private async Task AutoLayFlatModelAsync(CancellationToken cancellationToken)
    {
        // The model is captured once, so a selection change during the awaits below still updates
        // the model that was oriented.
        var model = SelectedModel;
        if (model is null)
        {
            return;
        }

        // The slice key is read before orienting so QueueSliceAfterOrientation can compare it with
        // the key after the change.
        var previousSliceKey = model.LastSliceKey;
        RecordWorkspaceModelPlacementHistory(model);
        StatusText = string.Format(L("MainWindow.Status.AutoOrienting", "Auto orienting {0}..."), model.Name);

        try
        {
            var orientationDiagnostics = await _cadWorkspace.AutoOrientModelAsync(model, GetBuildVolumeVector(), modelId: null, cancellationToken);
            // Build-volume recovery needs a printer profile. Without one, the recovery result is
            // recorded as not applicable with the reason "no_printer_profile" and no recovery
            // runs.
            var recoveryDiagnostics = SelectedPrinter is null
                ? ModelOrientationRecoveryDiagnostics.NotApplicable("no_printer_profile")
                : await _cadWorkspace.RecoverModelOrientationForBuildVolumeAsync(
                    model,
                    GetValidatedPrintVolume(),
                    GetBuildVolumeVector(),
                    $"maincad_auto_orient_flat_{model.Id}",
                    SelectedPrinter.Id,
                    cancellationToken);
            // Orientation and recovery can move the model off the bed, so it is rested again
            // before the after-state is recorded.
            model.EnsureResting(GetBuildVolumeVector());
            RecordWorkspaceModelPlacementHistory(model);
            RenderAllModelSettings(preserveScrollPosition: true);
            RefreshModelPreview();

            // The sliced preview and slice diagnostics belong to the old orientation, so they are
            // cleared before a new slice is queued.
            model.ClearSlicedPreview();
            model.OrientationDiagnostics = orientationDiagnostics;
            model.SliceEligibilityDiagnostics = recoveryDiagnostics;
            ClearSliceDiagnostics();
            QueueSliceAfterOrientation(model, previousSliceKey);
            StatusText = GetAutoOrientationCompletedStatus(model.Name, orientationDiagnostics, recoveryDiagnostics);

            // The result is logged as a warning when the orientation is user-locked, needs review
            // or has low confidence, or when recovery was attempted and ended in anything other
            // than NotNeeded or Disabled. Every other result is logged as info.
            var severity = orientationDiagnostics.Scenario == ModelOrientationScenario.UserLocked ||
                           orientationDiagnostics.Status is ModelOrientationStatus.NeedsReview or ModelOrientationStatus.LowConfidence ||
                           (recoveryDiagnostics.Attempted &&
                            recoveryDiagnostics.ResultStatus is not ModelOrientationRecoveryResultStatus.NotNeeded and not ModelOrientationRecoveryResultStatus.Disabled)
                ? "warning"
                : "info";
            RecordDiagnostic(
                "orientation",
                "mesh-orientation",
                severity,
                StatusText,
                "CAD_ORIENTATION_AUTO",
                "model.orientation",
                SanitizeLogValue(model.DisplayFilePath),
                .92d,
                GetAutoOrientationDiagnosticSecureDetail(model, orientationDiagnostics, recoveryDiagnostics),
                recommendedAction: GetAutoOrientationRecoveryAction(model, orientationDiagnostics, recoveryDiagnostics));
        }
        catch (OperationCanceledException)
        {
            // On cancellation only the model status changes. No diagnostic is recorded, and the
            // placement history holds only the before-state captured at the start.
            model.Status = L("MainWindow.Status.AutoOrientStopped", "Auto orient stopped.");
        }
        catch (Exception ex)
        {
            var status = string.Format(L("MainWindow.Status.AutoOrientFailed", "Auto orient failed: {0}"), ex.Message);
            // A failed run still replaces the model's orientation diagnostics, so the stale
            // success data from an earlier run is not shown for this model.
            model.OrientationDiagnostics = new ModelOrientationDiagnostics(
                DateTimeOffset.Now.ToString("O"),
                ModelOrientationScenario.Unknown,
                ModelOrientationStatus.Failed,
                0f,
                Array.Empty<float>(),
                null,
                false,
                "failed",
                80,
                false,
                false,
                null,
                RecoveryStatus: ModelOrientationRecoveryResultStatus.Failed,
                RecoveryFailureReason: ex.Message,
                OrientedAtUtc: DateTimeOffset.UtcNow.ToString("O"));
            model.Status = status;
            StatusText = status;
            // The exception message is sanitized and capped at 180 characters before it goes into
            // the diagnostic detail.
            RecordDiagnostic(
                "orientation",
                "mesh-orientation",
                "warning",
                status,
                "CAD_ORIENTATION_AUTO",
                "model.orientation",
                SanitizeLogValue(model.DisplayFilePath),
                .88d,
                new Dictionary<string, object?>
                {
                    ["exceptionType"] = ex.GetType().Name,
                    ["exceptionMessage"] = SanitizeDiagnosticDetailString(ex.Message, 180)
                },
                recommendedAction: "retry_auto_orient_or_repair_model");
        }
    }

    /// <summary>
    /// Duplicates the selected model. This is refused when the model cannot be edited;
    /// CanEditModelWithDiagnostics records the reason.
    /// </summary>
    [RelayCommand]
    private void DuplicateModel()
    {
        if (SelectedModel is null)
        {
            return;
        }

        if (!CanEditModelWithDiagnostics(SelectedModel, "model.duplicate"))
        {
            return;
        }

        // Duplicate history is recorded for both the source model and the new copy, so a single
        // undo covers the pair.
        RecordWorkspaceModelDuplicateHistory(SelectedModel);
        var duplicate = SelectedModel.Duplicate();
        Models.Add(duplicate);
        SelectModel(duplicate);
        RecordWorkspaceModelDuplicateHistory(duplicate);
        // This runs after SelectModel(duplicate), so the log entry and the status text read
        // whatever SelectedModel holds at that point. The path falls back from FilePath to
        // DisplayFilePath to Name.
        CoreLogService.Instance.Log("workspace.model.duplicate", SelectedModel.FilePath ?? SelectedModel.DisplayFilePath ?? SelectedModel.Name);
        SyncToPrimaryWorkspace();
        StatusText = string.Format(L("MainWindow.Status.Duplicated", "Duplicated {0}."), SelectedModel.Name);
    }

    /// <summary>
    /// Adds one copy to the selected workspace instance and then refreshes every view that depends
    /// on the copy count.
    /// </summary>
    [RelayCommand]
    private void IncreaseWorkspaceInstance()
    {
        if (SelectedWorkspaceInstance is null ||
            !CanEditWorkspaceDocument(SelectedWorkspaceDocument, "workspace.instance.increment"))
        {
            return;
        }

        // The before-state has to be captured before IncrementInstanceCount, otherwise the history
        // entry would hold two identical states.
        var beforeState = CaptureWorkspaceEditState(SelectedWorkspaceDocument, SelectedWorkspaceInstance);
        SelectedWorkspaceInstance.IncrementInstanceCount();
        RecordWorkspaceState(
            string.Format(L("MainWindow.Status.IncreaseCopiesHistory", "Increase copies – {0}"), SelectedWorkspaceInstance.DisplayName),
            beforeState,
            CaptureWorkspaceEditState(SelectedWorkspaceDocument, SelectedWorkspaceInstance));
        // The scene size is normalized first because the copy count changes the scene extent, and
        // the steps that follow (selection, topology validation, outliner, statistics) read the
        // new scene.
        NormalizeWorkspaceSceneSize();
        SelectWorkspaceInstanceAfterMutation(SelectedWorkspaceInstance);
        WorkspaceValidationResults = _slicingService.ValidateWorkspaceTopology(_cadWorkspace, GetBuildVolumeVector());
        RebuildWorkspaceOutliner();
        WorkspaceStatisticsReport = BuildWorkspaceStatisticsReport();
        SyncToPrimaryWorkspace();
        // The previous arrange result no longer matches the scene once the copy count changes.
        ResetWorkspaceArrangeResult();
        StatusText = string.Format(
            L("MainWindow.Status.InstanceCountChanged", "{0}: {1} copies"),
            SelectedWorkspaceInstance.DisplayName,
            SelectedWorkspaceInstance.InstanceCount);
    }

    /// <summary>
    /// Mirrors IncreaseWorkspaceInstance. How the count behaves at its lower bound is left to
    /// DecrementInstanceCount.
    /// </summary>
    [RelayCommand]
    private void DecreaseWorkspaceInstance()
    {
        if (SelectedWorkspaceInstance is null ||
            !CanEditWorkspaceDocument(SelectedWorkspaceDocument, "workspace.instance.decrement"))
        {
            return;
        }

        // Captured before the mutation for the same reason as in IncreaseWorkspaceInstance.
        var beforeState = CaptureWorkspaceEditState(SelectedWorkspaceDocument, SelectedWorkspaceInstance);
        SelectedWorkspaceInstance.DecrementInstanceCount();
        RecordWorkspaceState(
            string.Format(L("MainWindow.Status.DecreaseCopiesHistory", "Decrease copies – {0}"), SelectedWorkspaceInstance.DisplayName),
            beforeState,
            CaptureWorkspaceEditState(SelectedWorkspaceDocument, SelectedWorkspaceInstance));
        NormalizeWorkspaceSceneSize();
        SelectWorkspaceInstanceAfterMutation(SelectedWorkspaceInstance);
        WorkspaceValidationResults = _slicingService.ValidateWorkspaceTopology(_cadWorkspace, GetBuildVolumeVector());
        RebuildWorkspaceOutliner();
        WorkspaceStatisticsReport = BuildWorkspaceStatisticsReport();
        SyncToPrimaryWorkspace();
        ResetWorkspaceArrangeResult();
        StatusText = string.Format(
            L("MainWindow.Status.InstanceCountChanged", "{0}: {1} copies"),
            SelectedWorkspaceInstance.DisplayName,
            SelectedWorkspaceInstance.InstanceCount);
    }

    [RelayCommand]
    private void ToggleWorkspaceAdvancedInspector()
    {
        ShowAdvancedWorkspaceInspector = !ShowAdvancedWorkspaceInspector;
        if (ShowAdvancedWorkspaceInspector)
        {
            // Topology validation runs only when no results exist yet, so opening the inspector
            // does not revalidate an unchanged scene. The statistics report is rebuilt every time
            // the inspector is shown.
            if (WorkspaceValidationResults.Count == 0)
            {
                WorkspaceValidationResults = _slicingService.ValidateWorkspaceTopology(_cadWorkspace, GetBuildVolumeVector());
            }

            WorkspaceStatisticsReport = BuildWorkspaceStatisticsReport();
            StatusText = L("MainWindow.Status.WorkspaceInspectorShown", "Advanced workspace inspector shown.");
        }
        else
        {
            StatusText = L("MainWindow.Status.WorkspaceInspectorHidden", "Advanced workspace inspector hidden.");
        }
    }

    [RelayCommand]
    private void ResetModelRotation()
    {
        if (SelectedModel is null)
        {
            return;
        }

        // Each transform command follows the same order: read the slice key, record history,
        // mutate, rest the model on the bed, record history, refresh, then queue a slice that
        // compares against the old key.
        var previousSliceKey = SelectedModel.LastSliceKey;
        RecordWorkspaceModelPlacementHistory(SelectedModel);
        SelectedModel.ResetRotation();
        // Resetting the rotation can leave the model floating or sunk below the bed, so it is
        // rested again.
        SelectedModel.EnsureResting(GetBuildVolumeVector());
        RecordWorkspaceModelPlacementHistory(SelectedModel);
        NormalizeWorkspaceSceneSize();
        RenderAllModelSettings(preserveScrollPosition: true);
        // Unlike the other transform commands, a rotation reset refreshes the visible slice
        // preview state instead of clearing the model's sliced preview.
        RefreshVisibleSlicePreviewState();
        QueueSliceAfterOrientation(SelectedModel, previousSliceKey);
        StatusText = string.Format(L("MainWindow.Status.RotationReset", "Rotation reset for {0}."), SelectedModel.Name);
    }

    [RelayCommand]
    private void ResetModelScale()
    {
        if (SelectedModel is null)
        {
            return;
        }

        var previousSliceKey = SelectedModel.LastSliceKey;
        RecordWorkspaceModelPlacementHistory(SelectedModel);
        SelectedModel.ResetScale();
        SelectedModel.EnsureResting(GetBuildVolumeVector());
        RecordWorkspaceModelPlacementHistory(SelectedModel);
        NormalizeWorkspaceSceneSize();
        RenderAllModelSettings(preserveScrollPosition: true);
        RefreshModelPreview();
        SelectedModel.ClearSlicedPreview();
        ClearSliceDiagnostics();
        QueueSliceAfterOrientation(SelectedModel, previousSliceKey);
        StatusText = string.Format(L("MainWindow.Status.ScaleReset", "Scale reset for {0}."), SelectedModel.Name);
    }

    [RelayCommand]
    private void RotateModelQuarterTurn(string? axisText)
    {
        if (SelectedModel is null || !TryParseAxis(axisText, out var axis))
        {
            return;
        }

        var previousSliceKey = SelectedModel.LastSliceKey;
        RecordWorkspaceModelPlacementHistory(SelectedModel);
        SelectedModel.RotateQuarterTurn(axis);
        SelectedModel.EnsureResting(GetBuildVolumeVector());
        RecordWorkspaceModelPlacementHistory(SelectedModel);
        NormalizeWorkspaceSceneSize();
        RenderAllModelSettings(preserveScrollPosition: true);
        RefreshModelPreview();
        SelectedModel.ClearSlicedPreview();
        ClearSliceDiagnostics();
        QueueSliceAfterOrientation(SelectedModel, previousSliceKey);
        StatusText = string.Format(L("MainWindow.Status.QuarterTurned", "Quarter turned {0} on {1}."), axis, SelectedModel.Name);
    }

    [RelayCommand]
    private void FitModelToBuildVolume()
    {
        if (SelectedModel is null)
        {
            return;
        }

        var previousSliceKey = SelectedModel.LastSliceKey;
        RecordWorkspaceModelPlacementHistory(SelectedModel);
        // The model is fitted to the build volume first and rested afterwards, because fitting can
        // change its height above the bed.
        SelectedModel.FitToBounds(GetBuildVolumeVector());
        SelectedModel.EnsureResting(GetBuildVolumeVector());
        RecordWorkspaceModelPlacementHistory(SelectedModel);
        RenderAllModelSettings(preserveScrollPosition: true);
        RefreshModelPreview();
        SelectedModel.ClearSlicedPreview();
        ClearSliceDiagnostics();
        QueueSliceAfterOrientation(SelectedModel, previousSliceKey);
        StatusText = string.Format(L("MainWindow.Status.FittedToPlateter", "Fitted {0} to the current build volume."), SelectedModel.Name);
    }

    [RelayCommand]
    private void OpenWorkspaceArray()
    {
        // The panel is opened before its section is set; CancelWorkspaceArray resets them in the
        // reverse order.
        IsRightUtilitySectionOpen = true;
        ActiveRightUtilitySection = RightUtilitySection.Arrange;
        StatusText = L("MainWindow.Status.WorkspaceArrayOpened", "Array. Configure linear and circular object arrays.");
    }

    [RelayCommand]
    private void CancelWorkspaceArray()
    {
        ActiveRightUtilitySection = RightUtilitySection.None;
        IsRightUtilitySectionOpen = false;
        StatusText = L("MainWindow.Status.WorkspaceArrayCancelled", "Array cancelled.");
    }

    [RelayCommand]
    private async Task ApplyWorkspaceArrayAsync()
    {
        // Array work runs through RunBusyAsync, which formats a failure as "Array failed" with the
        // exception message.
        await RunBusyAsync(
            () => ApplyWorkspaceArrayCoreAsync(),
            ex => string.Format(L("MainWindow.Status.ArrayFailed", "Array failed: {0}"), ex.Message),
            operationKind: BusyOperationKind.Preparing);
    }

    [RelayCommand]
    private void DeleteModel()
    {
        if (SelectedModel is null)
        {
            return;
        }

        if (!CanEditModelWithDiagnostics(SelectedModel, "model.delete"))
        {
            return;
        }

        // History and the log entry are written while the model is still in Models, before it is
        // removed.
        RecordWorkspaceModelDeleteHistory(SelectedModel);
        CoreLogService.Instance.Log("workspace.model.delete", SelectedModel.FilePath ?? SelectedModel.DisplayFilePath ?? SelectedModel.Name);
        Models.Remove(SelectedModel);
        // Pending history is flushed after the removal, so it does not later refer to a model that
        // is no longer in the list.
        FlushWorkspaceHistoryIfPending();
        // Selection moves to the first remaining model, or to null when the list is now empty.
        SelectedModel = Models.FirstOrDefault();
        SyncToPrimaryWorkspace();
        StatusText = L("MainWindow.Status.ModelDeleted", "Model deleted.");
    }

    [RelayCommand]
    private void GroupWorkspaceObjects()
    {
        // Grouping needs at least two selected top-level objects, as the status message says.
        if (!CanGroupWorkspaceObjectItems())
        {
            StatusText = L("MainWindow.Status.GroupNeedsMultipleObjects", "Select at least two top-level objects to group.");
            return;
        }

        // The group operation runs inside a scene history transaction, so undo restores the whole
        // scene as it was before grouping.
        RecordWorkspaceSceneHistoryTransaction("workspace.objects.group", L("Main.Status.Grouped", "Grouped objects."), () => _cadWorkspace.GroupObjects(SelectedWorkspaceOutlinerItemIds));
        SelectWorkspaceScene(WorkspaceScene);
        ValidateCurrentWorkspaceTopology();
        WorkspaceStatisticsReport = BuildWorkspaceStatisticsReport();
        ResetWorkspaceArrangeResult();
        SyncToPrimaryWorkspace();
        // This lookup passes only the key. The fallback text "Grouped objects." is supplied by the
        // earlier L call in the transaction above.
        StatusText = L("Main.Status.Grouped");
    }

    [RelayCommand]
    private void UngroupWorkspaceObjects()
    {
        // Only an outliner item flagged IsGroup can be ungrouped. Any other selection just reports
        // the requirement.
        if (SelectedWorkspaceOutlinerItem is null || !SelectedWorkspaceOutlinerItem.IsGroup)
        {
            StatusText = L("MainWindow.Status.UngroupNeedsGroup", "Select a group to ungroup.");
            return;
        }

        RecordWorkspaceSceneHistoryTransaction("workspace.objects.ungroup", L("Main.Status.Ungrouped", "Ungrouped objects."), () => _cadWorkspace.UngroupObjects(SelectedWorkspaceOutlinerItem.GroupId));
        SelectWorkspaceScene(WorkspaceScene);
        ValidateCurrentWorkspaceTopology();
        WorkspaceStatisticsReport = BuildWorkspaceStatisticsReport();
        ResetWorkspaceArrangeResult();
        SyncToPrimaryWorkspace();
        StatusText = L("Main.Status.Ungrouped");
    }

    [RelayCommand]
    private async Task ApplyWorkspaceBooleanAsync(string? operationText)
    {
        await RunBusyAsync(
            () => ApplyWorkspaceBooleanCoreAsync(ParseBooleanOperation(operationText)),
            ex => string.Format(L("MainWindow.Status.BooleanFailed", "Boolean failed: {0}"), ex.Message),
            operationKind: BusyOperationKind.Preparing);
    }

    [RelayCommand]
    private void AutoArrangeModels()
    {
        // Arranges every model, not just the selection. No spacing, pattern, locked ids or invalid
        // ids are given, and the warning and multi-bed choices come from the current settings.
        ApplyWorkspaceArrangeCore(
            addToQueue: false,
            selectedOnly: false,
            showWorkspace: true,
            customSpacingMm: null,
            pattern: LayoutPattern.None,
            lockedModelIds: null,
            invalidModelIds: null,
            skipPlacementWarnings: IgnorePlacementWarnings,
            useMultipleBeds: UseMultipleBeds);
    }

    /// <summary>
    /// Same flow as AutoLayFlatModelAsync, but run inside RunBusyAsync with mode set to Transform.
    /// Failure is handled by the error callback, and cancellation is left to RunBusyAsync.
    /// </summary>
    [RelayCommand]
    private async Task AutoOrientModelAsync(CancellationToken cancellationToken)
    {
        var model = SelectedModel;
        if (model is null)
        {
            return;
        }

        await RunBusyAsync(async ct =>
        {
            var previousSliceKey = model.LastSliceKey;
            RecordWorkspaceModelPlacementHistory(model);
            ActiveMode = MainWorkspaceMode.Transform;
            StatusText = string.Format(L("MainWindow.Status.AutoOrienting", "Auto orienting {0}..."), model.Name);
            var orientationDiagnostics = await _cadWorkspace.AutoOrientModelAsync(model, GetBuildVolumeVector(), modelId: null, ct);
            var recoveryDiagnostics = SelectedPrinter is null
                ? ModelOrientationRecoveryDiagnostics.NotApplicable("no_printer_profile")
                : await _cadWorkspace.RecoverModelOrientationForBuildVolumeAsync(
                    model,
                    GetValidatedPrintVolume(),
                    GetBuildVolumeVector(),
                    $"maincad_auto_orient_{model.Id}",
                    SelectedPrinter.Id,
                    ct);
            model.EnsureResting(GetBuildVolumeVector());
            RecordWorkspaceModelPlacementHistory(model);
            RenderAllModelSettings(preserveScrollPosition: true);
            RefreshModelPreview();
            model.ClearSlicedPreview();
            model.OrientationDiagnostics = orientationDiagnostics;
            model.SliceEligibilityDiagnostics = recoveryDiagnostics;
            ClearSliceDiagnostics();
            QueueSliceAfterOrientation(model, previousSliceKey);
            StatusText = GetAutoOrientationCompletedStatus(model.Name, orientationDiagnostics, recoveryDiagnostics);
            var severity = orientationDiagnostics.Scenario == ModelOrientationScenario.UserLocked ||
                           orientationDiagnostics.Status is ModelOrientationStatus.NeedsReview or ModelOrientationStatus.LowConfidence ||
                           (recoveryDiagnostics.Attempted &&
                            recoveryDiagnostics.ResultStatus is not ModelOrientationRecoveryResultStatus.NotNeeded and not ModelOrientationRecoveryResultStatus.Disabled)
                ? "warning"
                : "info";
            RecordDiagnostic(
                "orientation",
                "mesh-orientation",
                severity,
                StatusText,
                "CAD_ORIENTATION_AUTO",
                "model.orientation",
                SanitizeLogValue(model.DisplayFilePath),
                .92d,
                GetAutoOrientationDiagnosticSecureDetail(model, orientationDiagnostics, recoveryDiagnostics),
                recommendedAction: GetAutoOrientationRecoveryAction(model, orientationDiagnostics, recoveryDiagnostics));
        }, ex =>
        {
            var status = string.Format(L("MainWindow.Status.AutoOrientFailed", "Auto orient failed: {0}"), ex.Message);
            model.OrientationDiagnostics = new ModelOrientationDiagnostics(
                DateTimeOffset.Now.ToString("O"),
                ModelOrientationScenario.Unknown,
                ModelOrientationStatus.Failed,
                0f,
                Array.Empty<float>(),
                null,
                false,
                "failed",
                80,
                false,
                false,
                null,
                RecoveryStatus: ModelOrientationRecoveryResultStatus.Failed,
                RecoveryFailureReason: ex.Message,
                OrientedAtUtc: DateTimeOffset.UtcNow.ToString("O"));
            model.Status = status;
            StatusText = status;
            RecordDiagnostic(
                "orientation",
                "mesh-orientation",
                "warning",
                status,
                "CAD_ORIENTATION_AUTO",
                "model.orientation",
                SanitizeLogValue(model.DisplayFilePath),
                .88d,
                new Dictionary<string, object?>
                {
                    ["exceptionType"] = ex.GetType().Name,
                    ["exceptionMessage"] = SanitizeDiagnosticDetailString(ex.Message, 180)
                },
                recommendedAction: "retry_auto_orient_or_repair_model");
            // The error callback must return a Task, so a completed task is returned once the
            // synchronous handling is done.
            return Task.CompletedTask;
        }, ct: cancellationToken);
    }

    /// <summary>
    /// AllowConcurrentExecutions lets a second analysis start while one is still running; the busy
    /// wrapper and CanAnalyzeMesh are the only gates.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task AnalyzeMeshAsync(CancellationToken cancellationToken)
    {
        var model = SelectedModel;
        if (model is null)
        {
            return;
        }

        if (!CanAnalyzeMesh())
        {
            return;
        }

        await RunBusyAsync(async ct =>
        {
            ActiveMode = MainWorkspaceMode.Repair;
            MeshCleanupStatusText = L("MainWindow.Status.MeshCleanupAnalyzing", "Analyzing mesh...");
            StatusText = string.Format(L("MainWindow.Status.MeshCleanupAnalyzingFor", "Analyzing mesh for {0}..."), model.Name);

            var result = await _cadWorkspace.AnalyzeModelMeshAsync(model, model.Id, ct);
            // The repair runtime is refreshed after the analysis, so the diagnostic below reports
            // the runtime state the analysis actually ran with.
            var runtimeRepair = RefreshRepairRuntime();
            ApplyMeshCleanupResult(result);
            RecordRepairRuntimeDiagnostic(
                runtimeRepair,
                result.Success ? RepairApprovalStatus.NotRequired : RepairApprovalStatus.Unknown,
                result.Summary,
                "model.repair");
        }, ex =>
        {
            MeshCleanupStatusText = L("MainWindow.Status.MeshCleanupAnalyzeFailed", "Mesh analysis failed.");
            StatusText = MeshCleanupStatusText;
            RecordRepairRuntimeDiagnostic(
                RepairRuntimeChecked,
                RepairApprovalStatus.Unknown,
                ex.Message,
                "model.repair");
            return Task.CompletedTask;
        }, cancellationToken);
    }

    [RelayCommand]
    private async Task RepairModelAsync(CancellationToken cancellationToken)
    {
        var model = SelectedModel;
        if (model is null)
        {
            return;
        }

        if (!CanRepairMesh())
        {
            return;
        }

        await RunBusyAsync(async ct =>
        {
            ActiveMode = MainWorkspaceMode.Repair;
            MeshCleanupStatusText = L("MainWindow.Status.MeshCleanupRepairing", "Cleaning mesh...");
            StatusText = string.Format(L("MainWindow.Status.MeshCleanupRepairingFor", "Cleaning mesh for {0}..."), model.Name);

            // The slice key is read before the repair, so a repaired mesh can trigger a new slice
            // when the key changes.
            var previousSliceKey = model.LastSliceKey;
            var result = await _cadWorkspace.RepairModelMeshAsync(model, model.Id, ct);
            // The model preview is replaced only when the repair succeeded. The cleanup result and
            // the diagnostic are recorded either way.
            if (result.Success)
            {
                ApplyRepairedModelPreview(model, previousSliceKey);
            }

            var runtimeRepair = RefreshRepairRuntime();
            ApplyMeshCleanupResult(result);
            RecordRepairRuntimeDiagnostic(
                runtimeRepair,
                result.Success ? RepairApprovalStatus.NotRequired : RepairApprovalStatus.Unknown,
                result.Summary,
                "model.repair");
        }, ex =>
        {
            MeshCleanupStatusText = L("MainWindow.Status.MeshCleanupRepairFailed", "Mesh repair failed.");
            StatusText = MeshCleanupStatusText;
            // On an exception the diagnostic reuses the runtime state from the last check, because
            // no fresh runtime refresh happened.
            RecordRepairRuntimeDiagnostic(
                RepairRuntimeChecked,
                RepairApprovalStatus.Unknown,
                ex.Message,
                "model.repair");
            return Task.CompletedTask;
        }, cancellationToken);
    }

    [RelayCommand]
    private void CutModel()
    {
        if (SelectedModel is null)
        {
            return;
        }

        ActiveMode = MainWorkspaceMode.Modify;
        // Cut controls are created on first use. After that they are made visible again and the
        // active-mode 3D assets are re-rendered.
        if (_cadWorkspace.CutControls is null)
        {
            ConfigureCutControls();
        }
        else
        {
            _cadWorkspace.CutControls.IsVisible = true;
            _cadWorkspace.RenderActiveMode3DAssets();
        }

        StatusText = L("MainWindow.Status.CutPlaneReady", "Cut plane ready. Press running man to apply or cancel.");
    }

    [RelayCommand]
    private void CancelCutPlane()
    {
        StatusText = L("MainWindow.Status.CutPlaneCancelled", "Cut plane cancelled.");
        HideCutControls();
        RenderAllModelSettings(preserveScrollPosition: true);
        RefreshModelPreview();
        ClearSliceDiagnostics();
    }

    [RelayCommand]
    private void ResetCutPlane()
    {
        var model = SelectedModel;
        if (model is null)
        {
            return;
        }

        ActiveMode = MainWorkspaceMode.Modify;
        if (_cadWorkspace.CutControls is null)
        {
            ConfigureCutControls();
        }
        else
        {
            _cadWorkspace.CutControls.IsVisible = true;
            _cadWorkspace.RenderActiveMode3DAssets();
        }

        // The controls are ensured visible first, because resetting the plane acts on the controls
        // that now exist.
        ResetCutPlaneControls();
        StatusText = L("MainWindow.Status.CutPlaneWorkspaceReset", "Cut workspace reset to a clean default plane.");
    }

    [RelayCommand]
    private void DeleteCutConnector()
    {
        var model = SelectedModel;
        if (model is null)
        {
            return;
        }

        ActiveMode = MainWorkspaceMode.Modify;
        if (_cadWorkspace.CutControls is null)
        {
            ConfigureCutControls();
        }
        else
        {
            _cadWorkspace.CutControls.IsVisible = true;
            _cadWorkspace.RenderActiveMode3DAssets();
        }

        CoreLogService.Instance.Log("cad.cut.connector.delete.preview", $"model={model.DisplayFilePath};mode={model.LastWorkflowMode}");
        StatusText = L("MainWindow.Status.ConnectorDeleted", "Connector deleted. Press running man to apply.");
    }

    [RelayCommand]
    private void SplitModelIntoParts()
    {
        if (SelectedModel is null)
        {
            return;
        }

        // The before-state is recorded against the selected model before it is replaced by its
        // split parts.
        RecordWorkspaceModelPlacementHistory(SelectedModel);
        var sel = SelectedModel;
        // The workspace returns the new parts and a status message. The Models collection below is
        // then rebuilt around the original model.
        var (parts, message) = _cadWorkspace.ReplaceModelWithSplitParts(sel);
        var collection = Models;
        // Items are removed from the end until the selected model is the last entry, or until the
        // collection is empty.
        while (collection.Count != 0)
        {
            var item = collection.Last();
            if (item == sel)
            {
                break;
            }

            collection.Remove(item);
        }

        collection.Add(sel);
        foreach (var item in collection)
        {
            if (!ReferenceEquals(item, sel))
            {
                continue;
            }

            collection.RemoveAt(collection.Count - 1);
            break;
        }

        for (var i = 0; i < collection.Count; i++)
        {
            if (!ReferenceEquals(collection[i], sel))
            {
                continue;
            }

            collection[i] = sel;
            break;
        }

        // The split parts are appended after the reordering, so they follow the models that
        // remain.
        foreach (var part in parts)
        {
            collection.Add(part);
        }

        RebuildWorkspaceOutliner();
        // The build state is saved after the outliner is rebuilt, so both reflect the new parts.
        SaveActiveWorkspaceBuildState();
        RecordWorkspaceModelPlacementHistory(SelectedModel);
        StatusText = message;
    }

    [RelayCommand]
    private void UndoWorkspace()
    {
        // A history entry is applied only when TryUndo succeeds and also returns a non-null entry.
        if (_workspaceHistory.TryUndo(out var entry) && entry is not null)
        {
            ApplyHistoryEntry(entry, isUndo: true);
            StatusText = string.Format(L("MainWindow.Status.UndoCompleted", "Undid {0}."), entry.Name);
        }
    }

    [RelayCommand]
    private void RedoWorkspace()
    {
        if (_workspaceHistory.TryRedo(out var entry) && entry is not null)
        {
            ApplyHistoryEntry(entry, isUndo: false);
            StatusText = string.Format(L("MainWindow.Status.RedoCompleted", "Redid {0}."), entry.Name);
        }
    }

    [RelayCommand]
    private void ApplyExactTransform()
    {
        if (SelectedModel is null)
        {
            return;
        }

        if (!CanEditModelWithDiagnostics(SelectedModel, "model.transform"))
        {
            return;
        }

        try
        {
            // History is recorded before the snapshot scope opens, so the before-state does not
            // include any change made inside the scope.
            RecordWorkspaceModelPlacementHistory(SelectedModel);
            using var snapshotScope = SelectedModel.BeginSnapshotMutationScope();
            // Writing the current X and Y back through the setters applies the form values as
            // absolute positions, with register snapping only when it is requested.
            if (TrySnapToRegisterRequested)
            {
                SelectedModel.SetPositionX(SnapPositionToRegister(SelectedModel.PositionUnitsX));
                SelectedModel.SetPositionY(SnapPositionToRegister(SelectedModel.PositionUnitsY));
            }
            else
            {
                SelectedModel.SetPositionX(SelectedModel.PositionUnitsX);
                SelectedModel.SetPositionY(SelectedModel.PositionUnitsY);
            }

            if (LockDropToBedOnFormApply)
            {
                // Z is zeroed before resting, so dropping to the bed does not depend on the Z
                // value typed into the form.
                SelectedModel.SetPositionZ(0);
                SelectedModel.EnsureResting(GetBuildVolumeVector());
            }

            RecordWorkspaceModelPlacementHistory(SelectedModel);
            RenderAllModelSettings(preserveScrollPosition: true);
            RefreshModelPreview();
            SelectedModel.ClearSlicedPreview();
            ClearSliceDiagnostics();

            var snapStatus = TrySnapToRegisterRequested
                ? L("MainWindow.Status.TransformApplyAlignedToWorkspace", "aligned to workspace")
                : L("MainWindow.Status.TransformApplyDirect", "direct absolute values");
            StatusText = string.Format(
                L("MainWindow.Status.TransformApplied", "Transform applied for {0}: X {1:0.00}, Y {2:0.00}, Z {3:0.00}, scale {4:0.00}%, rotation X {5:0.00} Y {6:0.00} Z {7:0.00}. Mode: {8}."),
                SelectedModel.Name,
                SelectedModel.PositionUnitsX,
                SelectedModel.PositionUnitsY,
                SelectedModel.PositionUnitsZ,
                SelectedModel.ScalePercent,
                SelectedModel.RotationXDegrees,
                SelectedModel.RotationYDegrees,
                SelectedModel.RotationZDegrees,
                snapStatus);
            RecordDiagnostic(
                "workflow",
                "model-transform-apply",
                "info",
                StatusText,
                errorCode: "CAD_TRANSFORM_APPLIED",
                affectedItemKind: "model.transform",
                affectedItemLabel: BuildSecureModelLabel(SelectedModel),
                secureDetail: new Dictionary<string, object?>
                {
                    ["positionX"] = SelectedModel.PositionUnitsX,
                    ["positionY"] = SelectedModel.PositionUnitsY,
                    ["positionZ"] = SelectedModel.PositionUnitsZ,
                    ["rotationX"] = SelectedModel.RotationXDegrees,
                    ["rotationY"] = SelectedModel.RotationYDegrees,
                    ["rotationZ"] = SelectedModel.RotationZDegrees,
                    ["scalePercent"] = SelectedModel.ScalePercent,
                    ["snapToRegister"] = TrySnapToRegisterRequested,
                    ["lockDropToBed"] = LockDropToBedOnFormApply
                },
                rootCauseClassification: "expected_transform_change",
                recommendedAction: "review_preview_before_slicing");
            CoreLogService.Instance.Log(
                "cad.transform.apply",
                $"positionX={SelectedModel.PositionUnitsX:0.##};positionY={SelectedModel.PositionUnitsY:0.##};positionZ={SelectedModel.PositionUnitsZ:0.##};rotationX={SelectedModel.RotationXDegrees:0.##};rotationY={SelectedModel.RotationYDegrees:0.##};rotationZ={SelectedModel.RotationZDegrees:0.##};scalePercent={SelectedModel.ScalePercent:0.##};snapToRegister={TrySnapToRegisterRequested};lockDropToBed={LockDropToBedOnFormApply}");
        }
        catch (Exception ex)
        {
            StatusText = string.Format(L("MainWindow.Status.TransformApplyFailed", "Transform apply failed: {0}"), ex.Message);
            // On failure the model label comes from DescribeModel instead of
            // BuildSecureModelLabel, and the exception message is capped at 160 characters.
            RecordDiagnostic(
                "workflow",
                "model-transform-apply",
                "error",
                StatusText,
                errorCode: "CAD_TRANSFORM_APPLY_FAILED",
                affectedItemKind: "model.transform",
                affectedItemLabel: DescribeModel(SelectedModel),
                secureDetail: new Dictionary<string, object?>
                {
                    ["exceptionType"] = ex.GetType().Name,
                    ["exceptionMessage"] = SanitizeDiagnosticDetailString(ex.Message, 160)
                },
                rootCauseClassification: "transform_apply_failure",
                recommendedAction: "validate_transform_values_and_retry");
        }
    }

    [RelayCommand]
    private void ShowSimpleMode()
    {
        IsProfessionalMode = false;
        StatusText = L("MainWindow.Status.SimpleMode", "Simple mode shown. Advanced options are hidden; Slice keeps current safe settings.");
    }

    [RelayCommand]
    private void ShowProfessionalMode()
    {
        // Professional mode turns on only when advanced settings are enabled; otherwise this
        // command turns it off.
        IsProfessionalMode = ShowAdvancedSettings;
        StatusText = L("MainWindow.Status.ProfessionalMode", "Professional mode shown. Advanced settings are available where the selected printer supports them.");
    }

    [RelayCommand]
    private async Task SaveParameterPresetAsync(CancellationToken cancellationToken)
    {
        var document = SelectedWorkspaceDocument;
        // Saving needs a printer, a profile root and a document that accepts per-model parameters.
        // Every failed check shows the same printer message.
        if (SelectedPrinter is null || string.IsNullOrWhiteSpace(_profileRootPath) || !CanUsePerModelParameters(document))
        {
            StatusText = L("MainWindow.Status.SavePresetNeedsPrinter", "Choose a printer before saving a parameter preset.");
            return;
        }

        // The name is read before the busy call, so editing the field while the save runs does not
        // change the name used.
        var requestedName = PendingParameterPresetName;
        await RunBusyAsync(async ct =>
        {
            // A blank name gets a generated default. Any other name is sanitized first.
            var trimmedName = string.IsNullOrWhiteSpace(requestedName)
                ? BuildDefaultParameterPresetName()
                : SanitizeParameterPresetName(requestedName!);
            // The generated or sanitized name is written back only when the field is still blank,
            // so text typed meanwhile is kept.
            if (string.IsNullOrWhiteSpace(PendingParameterPresetName))
            {
                PendingParameterPresetName = trimmedName;
            }

            var beforeState = CaptureWorkspaceEditState(document);
            // The overrides are copied into a case-insensitive dictionary, so later edits do not
            // change the preset being saved.
            var overrides = new Dictionary<string, string?>(CurrentModelSettingOverrides, StringComparer.OrdinalIgnoreCase);
            ApplyDefaultsOnFutureImports = AlwaysApplyDefaultsForNewMeshes;
            CurrentModelSettingOverrides = overrides;
            var presetsRoot = Path.Combine(_profileRootPath, GetParameterPresetsRelativePath());
            // Directory.CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(presetsRoot);
            var preset = await _parameterPresetStore.CreateAsync(
                presetsRoot,
                trimmedName,
                PreferredContextPreset?.ProfileId ?? _slicingService.ComputeContentHash(_selectedPrinter.Id + "|" + currentScope + "|" + (requestedName ?? string.Empty)),
                SelectedPrinter.InstalledPrinterId,
                _selectedPrinter.Id,
                SelectedPrinter.Name,
                GetEffectiveParameterSchemaId(),
                SelectedScopeKey,
                GetEffectiveFilamentProfile(),
                ApplyDefaultsOnFutureImports,
                currentModelSettingOverrides,
                overrideCurrentPreset: true,
                ct);
            // The selected document is read again after the await. If none is selected, the preset
            // is still saved but nothing is applied to a document and no history is recorded.
            if (SelectedWorkspaceDocument is not null)
            {
                SelectedWorkspaceDocument.ActivePresetId = preset.PresetId;
                SelectedWorkspaceDocument.Parameters = new System.Collections.Generic.Dictionary<string, string?>(currentModelSettingOverrides, StringComparer.OrdinalIgnoreCase);
                PendingParameterPresetName = preset.Name;
                RecordWorkspaceSettingsHistory(
                    $"Save preset - {preset.Name}",
                    beforeState,
                    CaptureWorkspaceEditState(SelectedWorkspaceDocument));
                StatusText = string.Format(L("MainWindow.Status.PresetSaved", "Saved local parameter preset {0}."), preset.Name);
            }
        }, _ => L("MainWindow.Status.SavePresetFailed", "Could not save preset."), ct: cancellationToken);
    }

    [RelayCommand]
    private async Task DeleteParameterPresetAsync(CancellationToken cancellationToken)
    {
        if (_profileRootPath is null || SelectedParameterPreset is null)
        {
            StatusText = L("MainWindow.Status.DeletePresetNeedsSelection", "Choose a saved preset to delete.");
            return;
        }

        await RunBusyAsync(async ct =>
        {
            var presetsRoot = Path.Combine(_profileRootPath, GetParameterPresetsRelativePath());
            var deletedName = SelectedParameterPreset.IsArchived
                ? L("MainWindow.Status.PresetArchived", "Archived legacy preset")
                : SelectedParameterPreset.Name;
            // Queue jobs that use the preset are terminated before the preset is deleted. Presets
            // without a record id skip this step.
            if (SelectedParameterPreset.RecordId is Guid recordId)
            {
                await TerminateQueueJobsForDeletedParameterPresetAsync(recordId, deletedName, ct);
            }

            await _parameterPresetStore.DeleteAsync(presetsRoot, SelectedParameterPreset.PresetId, ct);
            // The document's active preset is cleared only when it is the preset that was deleted.
            if (SelectedWorkspaceDocument is not null && string.Equals(SelectedWorkspaceDocument.ActivePresetId, SelectedParameterPreset.PresetId, StringComparison.OrdinalIgnoreCase))
            {
                SelectedWorkspaceDocument.ActivePresetId = null;
            }

            StatusText = string.Format(L("MainWindow.Status.PresetDeleted", "Deleted preset: {0}."), deletedName);
        }, _ => L("MainWindow.Status.DeletePresetFailed", "Could not delete preset."), ct: cancellationToken);
    }

    [RelayCommand]
    private async Task AddCurrentArtifactToQueueAsync(CancellationToken cancellationToken)
    {
        if (SelectedModel is null)
        {
            // Unlike the other queue messages, these two texts are not localized.
            StatusText = "Select an open model before adding it to the queue.";
            return;
        }

        if (SelectedSlicedArtifact is null)
        {
            StatusText = "No sliced artifact found. Please slice the model first before adding it to the queue.";
            CoreLogService.Instance.Log("queue.add.current.no_artifact", $"model={SelectedModel.DisplayFilePath}");
            return;
        }

        await RunBusyAsync(async ct =>
        {
            await AddSelectedModelToQueueAsync(ct);
            // Reads SelectedModel after the await, so the name shown is the selection at that
            // moment.
            StatusText = string.Format(L("MainWindow.Status.QueuedNamed", "Queued {0} from Slice."), SelectedModel.Name);
        }, _ => string.Format(L("MainWindow.Status.QueueAddedFailed", "Queue add failed: {0}"), SelectedModel.Name), ct: cancellationToken);
    }

    [RelayCommand]
    private async Task CancelSelectedQueueJobAsync(CancellationToken cancellationToken)
    {
        if (_jobs is null)
        {
            StatusText = L("MainWindow.Status.QueueUnavailable", "Queue storage is not available.");
            return;
        }

        if (SelectedQueueJob is null)
        {
            StatusText = L("MainWindow.Status.QueueNoSelection", "Select a queue job to open.");
            return;
        }

        // The job and its name are captured before the await, because the selection can change
        // while the busy operation runs.
        var snapshot = SelectedQueueJob;
        var displayName = SelectedQueueJob.DisplayName;
        await RunBusyAsync(async ct =>
        {
            // The job's state is read again from storage, because it may have moved on since the
            // list was shown. The captured snapshot is used when the store has no record.
            var target = await _jobs.GetByIdAsync(snapshot.Id, ct) ?? snapshot;
            if (!CanCancel(target.State))
            {
                StatusText = L("MainWindow.Status.QueueCancelUnsupported", "This job can no longer be cancelled.");
                await RefreshQueueAndHistoryViewsAsync();
                return;
            }

            await _jobs.CancelAsync(snapshot.Id, ct);
            StatusText = string.Format(L("MainWindow.Status.QueueCancelled", "Cancelled {0}. Removing it from queue..."), displayName);
            CoreLogService.Instance.Log("queue.job.cancelled_pending_delete", $"jobId={snapshot.Id};state={target.State};file={target.ProfilePath ?? "-"}");
            // A successful cancel is followed by deleting the job, so cancelled jobs do not stay
            // in the queue.
            await JobQueueService.Instance.DeleteAsync(snapshot.Id, ct);
            await RefreshQueueAndHistoryViewsAsync(ct);
        }, _ => string.Format(L("MainWindow.Status.QueueCancelFailed", "Could not cancel {0}."), displayName), ct: cancellationToken);
    }

    [RelayCommand]
    private async Task ConfirmDeleteQueueJobAsync(CancellationToken cancellationToken)
    {
        if (_jobs is null)
        {
            StatusText = L("MainWindow.Status.QueueUnavailable", "Queue storage is not available.");
            return;
        }

        if (SelectedQueueJob is null)
        {
            StatusText = L("MainWindow.Status.QueueNoSelection", "Select a queue job to open.");
            return;
        }

        var selected = SelectedQueueJob;
        var displayName = SelectedQueueJob.DisplayName;
        await RunBusyAsync(async ct =>
        {
            var target = await _jobs.GetByIdAsync(selected.Id, ct) ?? selected;
            // Only jobs in these states can be deleted. Any other state refreshes the views and
            // reports that the job can no longer be deleted.
            if (target.State is not (JobState.Queued or JobState.Uploaded or JobState.WaitingForPrinterReady or JobState.Paused or JobState.CompleteRestored or JobState.Failed or JobState.Simulated))
            {
                StatusText = L("MainWindow.Status.QueueDeleteUnsupported", "This job can no longer be deleted.");
                await RefreshQueueAndHistoryViewsAsync(ct);
                return;
            }

            await _jobs.DeleteAsync(selected.Id, ct);
            StatusText = string.Format(L("MainWindow.Status.QueueRemoved", "Removed {0}."), displayName);
            CoreLogService.Instance.Log("ui.queue.job.deleted", $"jobId={selected.Id};state={target.State};file={target.ProfilePath ?? "-"}");
            await RefreshQueueAndHistoryViewsAsync(ct);
        }, _ => string.Format(L("MainWindow.Status.QueueDeleteFailed", "Could not delete {0}."), displayName), ct: cancellationToken);
    }

}
