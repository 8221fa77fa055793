/*
 * Command handlers for the main window's model workspace, mostly thin wrappers that pass a lambda
 * calling `_workspaceService`, a localization key and optional format arguments to
 * `ApplyWorkspaceOperation`. Other commands only flip view-model flags (inspector, array editor,
 * cut plane editor, simple or professional mode) and set `StatusText` through `L(key, fallback)`.
 * Mesh diagnosis is the one long-running command: it runs the analysis on a worker task and shares
 * its cancellation source, stopwatch and result fields with the diagnosis dialog members. Cut
 * plane commands edit the `WorkspaceCutConnectors` collection, then refresh the preview and
 * connector state in that order. Preset commands go through `_parameterPresetStore` and reload the
 * preset list afterwards.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// The selected object's name is read before the drop runs and becomes the status argument;
    /// with nothing selected an empty string is passed.
    /// </summary>
    [RelayCommand]
    private void DropModelToBed()
    {
        ApplyWorkspaceOperation(() => _workspaceService.DropSelectedToBed(), "MainWindow.Status.Dropped", SelectedWorkspaceObject?.Name ?? string.Empty);
    }

    /// <summary>
    /// Makes the same service call as `AutoOrientModelAsync`; the work is synchronous, so the token
    /// is not consulted and an already completed task is returned.
    /// </summary>
    [RelayCommand]
    private Task AutoLayFlatModelAsync(CancellationToken cancellationToken)
    {
        ApplyWorkspaceOperation(() => _workspaceService.AutoOrientSelected(), "Workspace.Operation.Transformed");
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void DuplicateModel()
    {
        ApplyWorkspaceOperation(() => _workspaceService.DuplicateSelected(), "MainWindow.Status.Duplicated", SelectedWorkspaceObject?.Name ?? string.Empty);
    }

    /// <summary>
    /// The status count is computed from the count before the copy is made, so a group of 3 reports
    /// 4.
    /// </summary>
    [RelayCommand]
    private void IncreaseWorkspaceInstance()
    {
        // One more copy of the selected object: the copy joins the selection's instance group
        // (same source file and triangle count).
        ApplyWorkspaceOperation(
            () => _workspaceService.DuplicateSelected(),
            "MainWindow.Status.InstanceCountChanged",
            SelectedWorkspaceObject?.Name ?? string.Empty,
            SelectedWorkspaceInstanceCount + 1);
    }

    /// <summary>
    /// Both the command's own availability flag and a current selection are required; otherwise
    /// nothing changes.
    /// </summary>
    [RelayCommand]
    private void DecreaseWorkspaceInstance()
    {
        // One copy fewer: the newest other member of the selected object's instance group is
        // deleted and the selection is kept.
        if (!CanDecreaseWorkspaceInstance || SelectedWorkspaceObject is not { } selected)
        {
            return;
        }

        // `LastOrDefault` takes the last match in `WorkspaceObjects` order. A match has a
        // different id, the same source file name compared case-insensitively and the same
        // triangle count. For example, with "bolt.stl" objects A (selected), B and C of equal
        // triangle count, C is removed.
        var copy = WorkspaceObjects.LastOrDefault(item =>
            item.Id != selected.Id &&
            string.Equals(item.SourceFileName, selected.SourceFileName, StringComparison.OrdinalIgnoreCase) &&
            item.TriangleCount == selected.TriangleCount);
        // If the selection has no matching partner, no operation runs and no status is set.
        if (copy is null)
        {
            return;
        }

        ApplyWorkspaceOperation(
            () =>
            {
                // `DeleteSelected` acts on the current selection, so the partner is selected
                // first, deleted, and the original is selected again. Without the last step the
                // selection would be left on a removed object.
                _workspaceService.Select(copy.Id);
                _workspaceService.DeleteSelected();
                _workspaceService.Select(selected.Id);
            },
            "MainWindow.Status.InstanceCountChanged",
            selected.Name,
            SelectedWorkspaceInstanceCount - 1);
    }

    [RelayCommand]
    private void ToggleWorkspaceAdvancedInspector()
    {
        // Each call flips the flag, and the status text follows the new value.
        IsWorkspaceAdvancedInspectorOpen = !IsWorkspaceAdvancedInspectorOpen;
        StatusText = IsWorkspaceAdvancedInspectorOpen
            ? L("MainWindow.Status.WorkspaceInspectorShown", "Advanced workspace inspector shown.")
            : L("MainWindow.Status.WorkspaceInspectorHidden", "Advanced workspace inspector hidden.");
    }

    [RelayCommand]
    private void ResetModelRotation()
    {
        // Without a selection there is no transform to copy, so the command does nothing.
        if (SelectedWorkspaceObject is null)
        {
            return;
        }

        // The `with` copy zeroes only the three rotations; position and scale are kept.
        ApplyWorkspaceOperation(() => _workspaceService.SetSelectedTransform(SelectedWorkspaceObject.Transform with { RotationX = 0, RotationY = 0, RotationZ = 0 }), "MainWindow.Status.RotationReset", SelectedWorkspaceObject.Name);
    }

    [RelayCommand]
    private void ResetModelScale()
    {
        if (SelectedWorkspaceObject is null)
        {
            return;
        }

        // Both the uniform factor and the three per-axis factors are set back to 1, so neither
        // kind of scaling survives.
        ApplyWorkspaceOperation(() => _workspaceService.SetSelectedTransform(SelectedWorkspaceObject.Transform with { UniformScale = 1, ScaleX = 1, ScaleY = 1, ScaleZ = 1 }), "MainWindow.Status.ScaleReset", SelectedWorkspaceObject.Name);
    }

    [RelayCommand]
    private void RotateModelQuarterTurn(string? axisText)
    {
        // Parsing ignores case; null or unrecognised axis text leaves the model unchanged.
        if (!Enum.TryParse(axisText, true, out WorkspaceTransformAxis axis))
        {
            return;
        }

        // Exactly one argument gets 90 degrees and the other two get 0. For example, "y" gives (0,
        // 90, 0).
        ApplyWorkspaceOperation(() => _workspaceService.RotateSelected(axis == WorkspaceTransformAxis.X ? 90 : 0, axis == WorkspaceTransformAxis.Y ? 90 : 0, axis == WorkspaceTransformAxis.Z ? 90 : 0), "MainWindow.Status.QuarterTurned", axis, SelectedWorkspaceObject?.Name ?? string.Empty);
    }

    [RelayCommand]
    private void FitModelToBuildVolume()
    {
        if (WorkspaceSnapshot is not { SelectedObject: { } model } snapshot)
        {
            return;
        }

        // The model is scaled so its bounds fit the build volume on every axis, then set on the
        // bed inside the plate, because scaling changes its height above the bed.
        var bounds = model.Bounds;
        var volume = snapshot.BuildVolume;
        // The smallest ratio over the three axes wins. For example, a 200×200×180 volume and
        // 100×50×90 bounds give min(2, 4, 2) = 2, so the model is doubled. A factor above 1
        // enlarges a small model.
        var factor = Math.Min(volume.Width / bounds.Width, Math.Min(volume.Depth / bounds.Depth, volume.Height / bounds.Height));
        // A zero-size bound divides by zero, which yields infinity or NaN; those cases and
        // non-positive factors are rejected before any change.
        if (!double.IsFinite(factor) || factor <= 0)
        {
            return;
        }

        ApplyWorkspaceOperation(
            () =>
            {
                // Scaling comes first, because placing on the bed depends on the scaled bounds.
                _workspaceService.ScaleSelected(factor);
                _workspaceService.PlaceSelectedOnBedAndCenter();
            },
            "MainWindow.Status.FittedToPlateter",
            model.Name);
    }

    [RelayCommand]
    private void OpenWorkspaceArray()
    {
        // Opening only shows the editor; nothing is created until the array is applied.
        IsWorkspaceArrayEditorOpen = true;
        StatusText = L("MainWindow.Status.WorkspaceArrayOpened", "Array. Configure linear and circular object arrays.");
    }

    [RelayCommand]
    private void CancelWorkspaceArray()
    {
        IsWorkspaceArrayEditorOpen = false;
        StatusText = L("MainWindow.Status.WorkspaceArrayCancelled", "Array cancelled.");
    }

    [RelayCommand]
    private Task ApplyWorkspaceArrayAsync()
    {
        // The array kind picks the service call; linear and circular arrays share the axis and
        // count, the grid has its own counts and spacings.
        if (CanApplyWorkspaceArray)
        {
            // When `CanApplyWorkspaceArray` is false the command returns without a status message.
            // The grid choice is checked before the circular one, so grid wins if both flags are
            // set.
            ApplyWorkspaceOperation(
                () =>
                {
                    if (IsGridWorkspaceArray)
                        _workspaceService.CreateGridArray(WorkspaceArrayCountX, WorkspaceArrayCountY, WorkspaceArraySpacingX, WorkspaceArraySpacingY);
                    else if (IsCircularWorkspaceArray)
                        _workspaceService.CreateCircularArray(
                            SelectedWorkspaceArrayAxisChoice.Value,
                            WorkspaceArrayCount,
                            WorkspaceArrayAngle,
                            new WorkspacePoint3(WorkspaceArrayCenterX, WorkspaceArrayCenterY, WorkspaceArrayCenterZ));
                    else
                        _workspaceService.CreateLinearArray(SelectedWorkspaceArrayAxisChoice.Value, WorkspaceArrayCount, WorkspaceArraySpacing);
                },
                "Workspace.Operation.Transformed");
        }

        return Task.CompletedTask;
    }

    [RelayCommand]
    private void DeleteModel()
    {
        ApplyWorkspaceOperation(() => _workspaceService.DeleteSelected(), "MainWindow.Status.ModelDeleted");
    }

    [RelayCommand]
    private void GroupWorkspaceObjects()
    {
        // Instead of a silent no-op, the status explains why grouping was refused.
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
    private Task ApplyWorkspaceBooleanAsync(string? operationText)
    {
        // Parsing ignores case; text that names no boolean kind leaves the selection as it is.
        if (Enum.TryParse(operationText, true, out TorviNia.Core.Models.BooleanOperationKind operation))
        {
            ApplyWorkspaceOperation(() => _workspaceService.ApplyBooleanToSelection(operation), "Workspace.Operation.Transformed");
        }

        return Task.CompletedTask;
    }

    [RelayCommand]
    private void AutoArrangeModels()
    {
        ApplyWorkspaceOperation(() => _workspaceService.ArrangeAll(), "Workspace.Operation.Transformed");
    }

    [RelayCommand]
    private Task AutoOrientModelAsync(CancellationToken cancellationToken)
    {
        ApplyWorkspaceOperation(() => _workspaceService.AutoOrientSelected(), "Workspace.Operation.Transformed");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Concurrent executions are allowed at the command level, so re-entry is blocked by the
    /// `IsMeshDiagnosisRunning` check. The pattern also requires exactly one selected id together
    /// with a non-null `SelectedObjectId`.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task AnalyzeMeshAsync(CancellationToken cancellationToken)
    {
        // One diagnosis at a time, of the one selected object; the read-only analysis runs off the
        // UI thread and reports progress into the diagnosis dialog.
        if (IsMeshDiagnosisRunning || WorkspaceSnapshot is not { SelectedObjectIds.Count: 1, SelectedObjectId: { } objectId } snapshot)
        {
            return;
        }

        // The render mesh is captured now, before the analysis, and is null when no render mesh
        // has the object's id.
        var mesh = snapshot.RenderMeshes.FirstOrDefault(item => item.ObjectId == objectId)?.Mesh;
        ResetMeshDiagnosisResult();
        // The linked source stops the analysis when either the command's token or the stored
        // source is cancelled. The `using` disposes it when the method ends, after `finally` has
        // cleared the field.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _meshDiagnosisCancellation = cancellation;
        _meshDiagnosisStopwatch = System.Diagnostics.Stopwatch.StartNew();
        MeshDiagnosisProgress = 0;
        IsMeshDiagnosisCancelling = false;
        IsMeshDiagnosisRunning = true;
        NotifyMeshDiagnosisDialogStateChanged();
        try
        {
            // `Progress<T>` posts each report to the synchronization context captured when it is
            // created here, so `UpdateMeshDiagnosisProgress` does not run on the worker thread.
            var progress = new Progress<WorkspaceMeshAnalysisProgress>(UpdateMeshDiagnosisProgress);
            var topology = await Task.Run(() => _workspaceService.AnalyzeSelectedMesh(progress, cancellation.Token), cancellation.Token);
            // The object id, the mesh captured before the run and the topology are stored
            // together, so the stored analysis describes one object.
            _meshRepairAnalysisObjectId = objectId;
            _meshRepairAnalyzedMesh = mesh;
            _meshRepairAnalysisTopology = topology;
            HasMeshDiagnosisResult = true;
            // A mesh that is not watertight is reported as having issues.
            HasMeshDiagnosisIssues = !topology.IsWatertight;
            SetMeshRepairAnalysis("Mesh.Repair.Analysis.Ready");
        }
        catch (OperationCanceledException)
        {
            SetMeshGuidanceStage("Mesh.Diagnosis.Stage.Cancelled");
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or InsufficientMemoryException)
        {
            HasMeshDiagnosisError = true;
            MeshDiagnosisErrorText = Texts["Mesh.Diagnosis.Error"];
        }
        finally
        {
            // Cleanup runs on success, cancellation and error alike. It stops timing, drops the
            // shared cancellation source, clears both running flags and notifies the dialog once.
            _meshDiagnosisStopwatch.Stop();
            _meshDiagnosisCancellation = null;
            IsMeshDiagnosisRunning = false;
            IsMeshDiagnosisCancelling = false;
            NotifyMeshDiagnosisDialogStateChanged();
        }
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
        // The cut editor is bound to the one selected object; it closes again when the selection
        // changes (RefreshWorkspaceSnapshot).
        if (WorkspaceSnapshot is not { SelectedObjectIds.Count: 1 } snapshot)
        {
            return;
        }

        // The cut editor remembers which object it was opened for.
        _cutPlaneObjectId = snapshot.SelectedObjectId;
        IsCutPlaneEditorOpen = true;
        // Opening recalculates the plane limits for the object; deleting a connector later keeps
        // the existing limits.
        UpdateCutPlanePreviewFromEditor(recalculateLimits: true);
        StatusText = L("MainWindow.Status.CutPlaneReady", "Cut plane ready. Press running man to apply or cancel.");
    }

    [RelayCommand]
    private void CancelCutPlane()
    {
        CloseCutPlaneEditor();
        StatusText = L("MainWindow.Status.CutPlaneCancelled", "Cut plane cancelled.");
    }

    [RelayCommand]
    private void ResetCutPlane()
    {
        if (!IsCutPlaneEditorOpen)
        {
            return;
        }

        // A clean default plane: no rotation, no offset, no connectors.
        CutPlaneRotationX = 0;
        CutPlaneRotationY = 0;
        CutPlaneOffset = 0;
        // The connector list, its selection and the connector editor are all cleared before the
        // preview is rebuilt, so the preview shows no stale connector.
        WorkspaceCutConnectors.Clear();
        SelectedWorkspaceCutConnector = null;
        ResetCutConnectorEditor();
        UpdateCutPlanePreviewFromEditor(recalculateLimits: true);
        NotifyCutConnectorState();
        StatusText = L("MainWindow.Status.CutPlaneWorkspaceReset", "Cut workspace reset to a clean default plane.");
    }

    [RelayCommand]
    private void DeleteCutConnector()
    {
        if (!CanDeleteCutConnector || SelectedWorkspaceCutConnector is not { } connector)
        {
            return;
        }

        // The removed connector was the selected one, so the selection and editor fields are
        // cleared as well.
        WorkspaceCutConnectors.Remove(connector);
        SelectedWorkspaceCutConnector = null;
        ResetCutConnectorEditor();
        UpdateCutPlanePreviewFromEditor(recalculateLimits: false);
        NotifyCutConnectorState();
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
        // Undo only runs when the history allows it, and its status takes an empty argument.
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
        // The transform applied is the one already computed for the numeric preview; without a
        // preview selection there is nothing to apply.
        if (_numericTransformPreview?.SelectedObject is not { } preview)
        {
            return;
        }

        ApplyWorkspaceOperation(() => _workspaceService.SetSelectedTransform(preview.Transform), "Workspace.Operation.Transformed");
    }

    [RelayCommand]
    private void ShowSimpleMode()
    {
        // Only the mode flag and the status change here.
        IsProfessionalMode = false;
        StatusText = L("MainWindow.Status.SimpleMode", "Simple mode shown. Advanced options are hidden; Slice keeps current safe settings.");
    }

    [RelayCommand]
    private void ShowProfessionalMode()
    {
        IsProfessionalMode = true;
        StatusText = L("MainWindow.Status.ProfessionalMode", "Professional mode shown. Advanced settings are available where the selected printer supports them.");
    }

    [RelayCommand]
    private async Task SaveParameterPresetAsync(CancellationToken cancellationToken)
    {
        // The preset is saved from the name typed in the preset dialog; the save reports its own
        // status.
        await SaveCurrentParameterPresetAsync(ParameterPresetName, cancellationToken);
    }

    [RelayCommand]
    private async Task DeleteParameterPresetAsync(CancellationToken cancellationToken)
    {
        if (SelectedParameterPreset is not { } preset)
        {
            StatusText = L("MainWindow.Status.DeletePresetNeedsSelection", "Choose a saved preset to delete.");
            return;
        }

        try
        {
            // The preset is deleted, then the list is reloaded. The status uses the preset
            // captured before the reload, so its name is still available.
            await _parameterPresetStore.DeleteAsync(preset.Id, cancellationToken);
            await RefreshParameterPresetsAsync(cancellationToken);
            StatusText = string.Format(L("MainWindow.Status.PresetDeleted", "Deleted preset: {0}."), preset.Name);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            StatusText = L("MainWindow.Status.DeletePresetFailed", "Could not delete preset.");
        }
    }

    [RelayCommand]
    private async Task AddCurrentArtifactToQueueAsync(CancellationToken cancellationToken)
    {
        // The command only forwards its token to the queue save.
        await SaveCurrentArtifactToQueueAsync(cancellationToken);
    }

}
