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
        ApplyWorkspaceOperation(() => _workspaceService.DropSelectedToBed(), "MainWindow.Status.Dropped", SelectedWorkspaceObject?.Name ?? string.Empty);
    }

    /// <summary>
    /// Auto-orients the selected model outside the busy wrapper, so cancellation and failure are
    /// handled by the local catch blocks rather than by RunBusyAsync.
    /// </summary>
    [RelayCommand]
    private Task AutoLayFlatModelAsync(CancellationToken cancellationToken)
    {
        ApplyWorkspaceOperation(() => _workspaceService.AutoOrientSelected(), "Workspace.Operation.Transformed");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Duplicates the selected model. This is refused when the model cannot be edited;
    /// CanEditModelWithDiagnostics records the reason.
    /// </summary>
    [RelayCommand]
    private void DuplicateModel()
    {
        ApplyWorkspaceOperation(() => _workspaceService.DuplicateSelected(), "MainWindow.Status.Duplicated", SelectedWorkspaceObject?.Name ?? string.Empty);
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
        if (SelectedWorkspaceObject is null)
        {
            return;
        }

        ApplyWorkspaceOperation(() => _workspaceService.SetSelectedTransform(SelectedWorkspaceObject.Transform with { RotationX = 0, RotationY = 0, RotationZ = 0 }), "MainWindow.Status.RotationReset", SelectedWorkspaceObject.Name);
    }

    [RelayCommand]
    private void ResetModelScale()
    {
        if (SelectedWorkspaceObject is null)
        {
            return;
        }

        ApplyWorkspaceOperation(() => _workspaceService.SetSelectedTransform(SelectedWorkspaceObject.Transform with { UniformScale = 1, ScaleX = 1, ScaleY = 1, ScaleZ = 1 }), "MainWindow.Status.ScaleReset", SelectedWorkspaceObject.Name);
    }

    [RelayCommand]
    private void RotateModelQuarterTurn(string? axisText)
    {
        if (!Enum.TryParse(axisText, true, out WorkspaceTransformAxis axis))
        {
            return;
        }

        ApplyWorkspaceOperation(() => _workspaceService.RotateSelected(axis == WorkspaceTransformAxis.X ? 90 : 0, axis == WorkspaceTransformAxis.Y ? 90 : 0, axis == WorkspaceTransformAxis.Z ? 90 : 0), "MainWindow.Status.QuarterTurned", axis, SelectedWorkspaceObject?.Name ?? string.Empty);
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
        ApplyWorkspaceOperation(() => _workspaceService.DeleteSelected(), "MainWindow.Status.ModelDeleted");
    }

    [RelayCommand]
    private void GroupWorkspaceObjects()
    {
        // Grouping needs at least two selected top-level objects, as the status message says.
        if (!CanGroupWorkspaceObjects)
        {
            StatusText = L("MainWindow.Status.GroupNeedsMultipleObjects", "Select at least two top-level objects to group.");
            return;
        }

        ApplyWorkspaceOperation(() => _workspaceService.GroupSelected(), "Main.Status.Grouped");
    }

    [RelayCommand]
    private void UngroupWorkspaceObjects()
    {
        ApplyWorkspaceOperation(() => _workspaceService.UngroupSelected(), "Main.Status.Ungrouped");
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
        ApplyWorkspaceOperation(() => _workspaceService.ArrangeAll(), "Workspace.Operation.Transformed");
    }

    /// <summary>
    /// Same flow as AutoLayFlatModelAsync, but run inside RunBusyAsync with mode set to Transform.
    /// Failure is handled by the error callback, and cancellation is left to RunBusyAsync.
    /// </summary>
    [RelayCommand]
    private Task AutoOrientModelAsync(CancellationToken cancellationToken)
    {
        ApplyWorkspaceOperation(() => _workspaceService.AutoOrientSelected(), "Workspace.Operation.Transformed");
        return Task.CompletedTask;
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
    private Task RepairModelAsync(CancellationToken cancellationToken)
    {
        ApplyWorkspaceOperation(() => _workspaceService.RepairSelected(), "Workspace.Operation.Transformed");
        return Task.CompletedTask;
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
        ApplyWorkspaceOperation(() => _workspaceService.SplitSelectedIntoParts(), "Workspace.Operation.Transformed");
    }

    [RelayCommand]
    private void UndoWorkspace()
    {
        if (CanUndoWorkspace)
        {
            ApplyWorkspaceOperation(() => _workspaceService.Undo(), "MainWindow.Status.UndoCompleted", string.Empty);
        }
    }

    [RelayCommand]
    private void RedoWorkspace()
    {
        if (CanRedoWorkspace)
        {
            ApplyWorkspaceOperation(() => _workspaceService.Redo(), "MainWindow.Status.RedoCompleted", string.Empty);
        }
    }

    [RelayCommand]
    private void ApplyExactTransform()
    {
        if (_numericTransformPreview?.SelectedObject is not { } preview)
        {
            return;
        }

        ApplyWorkspaceOperation(() => _workspaceService.SetSelectedTransform(preview.Transform), "Workspace.Operation.Transformed");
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
