using Avalonia.Layout;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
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
using PriraFen.Core.Enums;
using TorviNia.AiClient;
using TorviNia.Ai.Contracts;
using TorviNia.Core;
using TorviNia.Core.Kernels;
using TorviNia.Core.Management;
using TorviNia.Core.Primitives;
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
        // Confirming applies the calibration result on top of the current editor device rather
        // than replacing it outright. The result is then saved locally, shown, and dispatched to
        // the workspace.
        var calibration = _printerCalibration.ConfirmInspection();
        _editorDevice = calibration.Apply(_editorDevice);
        SaveSharedLocalEditorDevice(_editorDevice);
        PrinterCalibrationNotice = L("Printer.Calibration.InspectionConfirmed", "Inspection confirmed; the current profile is routable.");
        RefreshDeviceViews();
        // The workspace device view model is rebuilt after RefreshDeviceViews so that it reflects
        // the device list that was just refreshed.
        SelectedWorkspaceDevice = BuildWorkspaceDeviceViewModel(null);
        _workspaceCommandRouter.Dispatch(WorkspaceCommand.SetDevice(_editorDevice));
        // The profile save runs last, after the UI and router already hold the new device. A
        // failure or cancellation here does not roll back the local save or the dispatch.
        await SaveSelectedDeviceProfileIfNeededAsync(cancellationToken).ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task OpenPrinterCalibrationAdjustmentAsync(CancellationToken cancellationToken)
    {
        var calibration = _printerCalibration.OpenAdjustment();
        // Opening adjustment may or may not return a profile. Without one, only the phase changes
        // and the notice is cleared, and no save or dispatch takes place.
        if (calibration.Profile is not null)
        {
            _editorDevice = calibration.Profile;
            _devices = _devices.Select(device => device.Key == calibration.Profile.Key ? calibration.Profile : device).ToArray();
            SaveSharedLocalEditorDevice(_editorDevice);
            RefreshDeviceViews();
            SelectedWorkspaceDevice = BuildWorkspaceDeviceViewModel(null);
            _workspaceCommandRouter.Dispatch(WorkspaceCommand.SetDevice(_editorDevice));
            await SaveSelectedDeviceProfileIfNeededAsync(cancellationToken).ConfigureAwait(false);
        }
        // The phase is set whether or not a profile came back, so the calibration view always
        // follows the state returned by OpenAdjustment.
        PrinterCalibrationPhase = calibration.Phase;
        PrinterCalibrationNotice = string.Empty;
    }

    [RelayCommand]
    private async Task MovePrinterCalibrationAsync(string? direction, CancellationToken cancellationToken)
    {
        var calibration = _printerCalibration.Move(direction);
        // A move needs both an updated profile and an execution payload. Without either, nothing
        // is saved, routed or queued, and only the notice changes.
        if (calibration.Profile is null || calibration.ExecutionJson is null)
        {
            PrinterCalibrationNotice = L("Printer.Calibration.NoMoveAvailable", "No machine motion tool is configured for this printer.");
            return;
        }
        // The profile is persisted, the device list refreshed, and the router told of the new
        // device before the job is queued. The queued job is therefore built from the same
        // _editorDevice that was just saved and dispatched.
        _editorDevice = calibration.Profile;
        // Replaces the entry that has the same Key as the new profile and leaves every other
        // device in place. If no device shares that Key, _devices keeps its contents and the new
        // profile is not added.
        _devices = _devices.Select(device => device.Key == calibration.Profile.Key ? calibration.Profile : device).ToArray();
        SaveSharedLocalEditorDevice(_editorDevice);
        RefreshDeviceViews();
        SelectedWorkspaceDevice = BuildWorkspaceDeviceViewModel(null);
        _workspaceCommandRouter.Dispatch(WorkspaceCommand.SetDevice(_editorDevice));
        await SaveSelectedDeviceProfileIfNeededAsync(cancellationToken).ConfigureAwait(false);
        // The null-forgiving operator on direction relies on Move having returned a profile and
        // execution JSON, which is the only way to reach this line. The parsed path is read only
        // for its X component, which becomes the distance shown in the job label.
        var toolPath = DeviceMachineExecutionService.ParseDeviceLocalPath(_editorDevice, direction!);
        // Picks "Y" when ExecutionJson contains the letter Y in either case, otherwise "X". This
        // is a substring test on the whole JSON text, so a Y appearing in any key or value, not
        // only in an axis field, also yields "Y".
        var axisLabel = calibration.ExecutionJson.Contains("Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "X";
        // The label's distance is negated for "left" and "backward", so the job text shows a
        // signed move. For example, a parsed X of 10 with direction "left" formats as "-10 mm".
        // The comparison is ordinal and case-sensitive, so "Left" keeps the positive sign.
        await QueueMachineCalibrationJobAsync(_editorDevice, calibration.ExecutionJson,
            L("Printer.Calibration.MoveJobType", "Printer calibration move"),
            string.Format(L("Printer.Calibration.MoveJob", "Calibration {0} {1:F0} mm"), axisLabel, direction == "left" || direction == "backward" ? -toolPath.X : toolPath.X), cancellationToken).ConfigureAwait(false);
        // The notice from Move is set only after the job has been queued. If queueing throws or is
        // cancelled, the notice from before the move stays visible.
        PrinterCalibrationNotice = calibration.Notice;
    }

    [RelayCommand]
    private async Task SavePrinterCalibrationAsync(CancellationToken cancellationToken)
    {
        // Save follows the same apply, persist, dispatch order as ConfirmInspection. Only the
        // notice differs, stating that inspection is required again.
        var calibration = _printerCalibration.Save();
        _editorDevice = calibration.Apply(_editorDevice);
        SaveSharedLocalEditorDevice(_editorDevice);
        PrinterCalibrationNotice = L("Printer.Calibration.Saved", "Origin saved and inspection required.");
        RefreshDeviceViews();
        SelectedWorkspaceDevice = BuildWorkspaceDeviceViewModel(null);
        _workspaceCommandRouter.Dispatch(WorkspaceCommand.SetDevice(_editorDevice));
        await SaveSelectedDeviceProfileIfNeededAsync(cancellationToken).ConfigureAwait(false);
    }

    [RelayCommand]
    private void ToggleFilamentSlotPanel()
    {
        IsFilamentSlotPanelVisible = !IsFilamentSlotPanelVisible;
        AddLog(IsFilamentSlotPanelVisible
            ? L("Prepare.FilamentSlotsShown", "Filament slot panel shown")
            : L("Prepare.FilamentSlotsHidden", "Filament slot panel hidden"));
    }

    [RelayCommand]
    private void UseSeamPaint()
    {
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
        ApplyWorkspaceOperation(() => _workspaceService.AddModifierBox(WorkspaceMeshRole.ParameterModifier), "Workspace.Operation.Transformed");
    }

    [RelayCommand]
    private void UpdateSelectedHeightRangeModifier()
    {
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
