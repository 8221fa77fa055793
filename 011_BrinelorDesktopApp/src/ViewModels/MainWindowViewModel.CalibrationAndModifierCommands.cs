/*
 * Exposes relay commands for printer calibration and workspace editing. Each calibration command
 * hands RunPrinterCalibrationActionAsync a printer-manager call as a token-taking delegate, plus
 * the phase message to show, and passes the command's cancellation token through. Workspace
 * commands either set WorkspaceGizmoMode directly or wrap a workspace-service mutation in
 * ApplyWorkspaceOperation under the same operation key. The filament-slot toggle only flips a flag
 * and traces the result.
 */
using Avalonia.Layout;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using System.Net.Http;
using Brinelor.Desktop.Update.Contracts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using TorviNia.Importing;
using SkiaSharp;
using System;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.SceneNodes;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    [RelayCommand]
    private async Task ConfirmPrinterCalibrationInspectionAsync(CancellationToken cancellationToken)
    {
        // Every calibration step goes through the same runner, so status and phase handling are
        // shared. Only the device call and the phase resource differ between commands.
        await RunPrinterCalibrationActionAsync(
            token => _printerManager.ConfirmCalibrationInspectionAsync(token),
            DesktopDisplayMessage.Resource("Device.Calibration.Runtime.Phase.PreparingInspection"),
            cancellationToken);
    }

    [RelayCommand]
    private async Task OpenPrinterCalibrationAdjustmentAsync(CancellationToken cancellationToken)
    {
        await RunPrinterCalibrationActionAsync(
            token => _printerManager.OpenCalibrationAdjustmentAsync(token),
            DesktopDisplayMessage.Resource("Device.Calibration.Runtime.Phase.LoadingOffset"),
            cancellationToken);
    }

    [RelayCommand]
    private async Task MovePrinterCalibrationAsync(string? direction, CancellationToken cancellationToken)
    {
        // The command parameter is the signed step in millimetres (e.g. "-0.05"); the device accepts
        // only its configured step sizes.
        if (!decimal.TryParse(direction, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var deltaMm))
        {
            SetPrinterCalibrationStatus(DesktopDisplayMessage.Resource("Device.Calibration.Runtime.Error.InvalidStep"));
            return;
        }

        await RunPrinterCalibrationActionAsync(
            token => _printerManager.MoveCalibrationAsync(deltaMm, token),
            DesktopDisplayMessage.Resource("Device.Calibration.Runtime.Phase.AwaitingMoveFeedback"),
            cancellationToken);
    }

    [RelayCommand]
    private async Task SavePrinterCalibrationAsync(CancellationToken cancellationToken)
    {
        // Saving goes through ConfirmCalibrationAsync, with the saving-offset phase shown while it
        // runs.
        await RunPrinterCalibrationActionAsync(
            token => _printerManager.ConfirmCalibrationAsync(token),
            DesktopDisplayMessage.Resource("Device.Calibration.Runtime.Phase.SavingOffset"),
            cancellationToken);
    }

    [RelayCommand]
    private void ToggleFilamentSlotPanel()
    {
        IsFilamentSlotPanelExpanded = !IsFilamentSlotPanelExpanded;
        // The trace text is localized through L with an English fallback and describes the state
        // after the flip.
        System.Diagnostics.Trace.TraceInformation(IsFilamentSlotPanelExpanded
            ? L("Prepare.FilamentSlotsShown", "Filament slot panel shown")
            : L("Prepare.FilamentSlotsHidden", "Filament slot panel hidden"));
    }

    [RelayCommand]
    private void UseSeamPaint()
    {
        // Choosing a paint mode only sets WorkspaceGizmoMode; no workspace operation is applied
        // here.
        WorkspaceGizmoMode = WorkspaceGizmoMode.SeamPaint;
    }

    [RelayCommand]
    private void UseErasePaint()
    {
        WorkspaceGizmoMode = WorkspaceGizmoMode.ErasePaint;
    }

    [RelayCommand]
    private void AddParameterModifier()
    {
        // Parameter modifiers, support enforcers and support blockers all come from AddModifierBox
        // and differ only in the mesh role passed.
        ApplyWorkspaceOperation(() => _workspaceService.AddModifierBox(WorkspaceMeshRole.ParameterModifier), "Workspace.Operation.Transformed");
    }

    [RelayCommand]
    private void UpdateSelectedHeightRangeModifier()
    {
        // Without a selected modifier the status asks for one and no operation is applied.
        if (SelectedWorkspaceModifier is null)
        {
            SetLocalizedStatus("Workspace.Status.ModifierRequired");
            return;
        }

        // The two bounds are sorted so the modifier always gets MinZMm less than or equal to
        // MaxZMm, whatever order the user entered them in. For example, 5 and 2 become 2 and 5.
        var z1 = Math.Min(HeightRangeStartMm, HeightRangeEndMm);
        var z2 = Math.Max(HeightRangeStartMm, HeightRangeEndMm);
        ApplyWorkspaceOperation(() => _workspaceService.UpdateHeightRangeModifier(SelectedWorkspaceModifier.Id, z1, z2), "Workspace.Operation.Transformed");
    }

    [RelayCommand]
    private void AddSupportEnforcer()
    {
        ApplyWorkspaceOperation(() => _workspaceService.AddModifierBox(WorkspaceMeshRole.SupportEnforcer), "Workspace.Operation.Transformed");
    }

    [RelayCommand]
    private void AddSupportBlocker()
    {
        ApplyWorkspaceOperation(() => _workspaceService.AddModifierBox(WorkspaceMeshRole.SupportBlocker), "Workspace.Operation.Transformed");
    }

    [RelayCommand]
    private void ApplySeamAnchor()
    {
        // The anchor takes the current SeamAnchorX and SeamAnchorY values and is set on the
        // selection the workspace service holds.
        ApplyWorkspaceOperation(() => _workspaceService.SetSelectedSeamAnchor(SeamAnchorX, SeamAnchorY), "Workspace.Operation.Transformed");
    }

    [RelayCommand]
    private void RemoveSeamAnchor()
    {
        ApplyWorkspaceOperation(() => _workspaceService.RemoveSelectedSeamAnchor(), "Workspace.Operation.Transformed");
    }

    [RelayCommand]
    private void ClearAllWorkspaceSelection()
    {
        ClearWorkspaceSelection();
    }
}
