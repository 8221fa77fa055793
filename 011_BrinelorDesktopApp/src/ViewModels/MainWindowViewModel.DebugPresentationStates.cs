/*
 * Puts main-window screens into fixed sample states for debugging, and puts the real values back
 * afterwards. The screens covered are the settings status, the update check, G-code export, quick
 * print checks, print preparation checks, material painting, the device status, structured device
 * faults and the send dialog. Most Show methods copy the current values into snapshot fields and
 * set a captured flag only on their first call, so repeated Show calls keep the pre-debug values.
 * The matching Restore methods return at once when no snapshot is held, write the snapshot back,
 * and clear the flag so the next Show captures again. Each screen is reached through
 * ApplyNavigationState before or after its values are set.
 */
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Workspace;
using SkiaSharp;
using PriraFen.Core.Printers;
using PriraFen.Core.Printers.Legacy.Belraren;
using PriraFen.Core.Printers.Wpcp;
using TorviNia.AiClient;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using TorviNia.Importing;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Xml.Linq;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Shows one of four canned settings status messages; any state other than "saved", "reset" or
    /// "failure" falls to the Ready message.
    /// </summary>
    private void ShowDebugApplicationSettingsState(string state)
    {
        // The capture happens only on the first debug call. A second call would otherwise store
        // the debug message as the real one, and Restore would then bring back a debug text.
        if (!_debugApplicationSettingsStatusSnapshotCaptured)
        {
            _debugApplicationSettingsStatusSnapshot = _applicationSettingsStatusMessage;
            _debugApplicationSettingsStatusSnapshotCaptured = true;
        }

        // The "saved" message is built from nested resource and raw arguments, so it passes
        // through the same formatting as a real save status.
        SetApplicationSettingsStatus(state switch
        {
            "saved" => DesktopDisplayMessage.Resource(
                "Settings.Application.Status.Saved",
                DesktopDisplayMessage.Resource("Settings.Region.Global"),
                DesktopDisplayMessage.Resource("Settings.Theme.Light"),
                DesktopDisplayMessage.Raw("100%"),
                DesktopDisplayMessage.Raw("2.3.1")),
            "reset" => DesktopDisplayMessage.Resource("Settings.Application.Status.ResetComplete"),
            "failure" => DesktopDisplayMessage.Resource("Settings.Application.Status.SaveFailed"),
            _ => DesktopDisplayMessage.Resource("Settings.Application.Status.Ready")
        });
        // Navigates to settings last, so the page opens with the status already set.
        ApplyNavigationState("settings");
    }

    /// <summary>
    /// Undoes ShowDebugApplicationSettingsState; without a captured snapshot it leaves the current
    /// status untouched.
    /// </summary>
    private void RestoreDebugApplicationSettingsState()
    {
        if (!_debugApplicationSettingsStatusSnapshotCaptured)
        {
            return;
        }

        // This writes the field directly rather than calling SetApplicationSettingsStatus, so the
        // text refresh is done explicitly at the end. A null snapshot becomes the Ready message.
        _applicationSettingsStatusMessage = _debugApplicationSettingsStatusSnapshot
            ?? DesktopDisplayMessage.Resource("Settings.Application.Status.Ready");
        // Clearing both values lets a later Show capture the real status again.
        _debugApplicationSettingsStatusSnapshot = null;
        _debugApplicationSettingsStatusSnapshotCaptured = false;
        RefreshApplicationSettingsTextPresentation();
    }

    /// <summary>
    /// Forces the update panel into a checking, result or failure state, or Ready for any other
    /// value.
    /// </summary>
    private void ShowDebugDesktopUpdateState(string state)
    {
        // Busy, available, status message and last result are captured together on the first call
        // only, so Restore puts back one consistent pre-debug state.
        if (!_debugDesktopUpdateSnapshotCaptured)
        {
            _debugDesktopUpdateBusySnapshot = IsDesktopUpdateBusy;
            _debugDesktopUpdateAvailableSnapshot = HasDesktopUpdateAvailable;
            _debugDesktopUpdateStatusSnapshot = _desktopUpdateStatusMessage;
            _debugDesktopUpdateResultSnapshot = _lastDesktopUpdateCheckResult;
            _debugDesktopUpdateSnapshotCaptured = true;
        }

        // Both flags are cleared first, so each state starts from idle with no update offered.
        // Only "checking" turns busy back on and only "result" turns availability back on.
        IsDesktopUpdateBusy = false;
        HasDesktopUpdateAvailable = false;
        switch (state)
        {
            case "checking":
                // Busy is set after the status, so the checking text is already in place when the
                // busy flag changes.
                SetDesktopUpdateStatus(DesktopDisplayMessage.Resource("Settings.Update.Status.Checking", "Stable"));
                IsDesktopUpdateBusy = true;
                break;
            case "result":
                // The sample result goes through SetDesktopUpdateResultStatus, the same path a
                // real check result would take.
                SetDesktopUpdateResultStatus(new DesktopUpdateCheckResult(
                    "Stable",
                    435,
                    true,
                    ["app-core", "profile-pack"],
                    "V0.11.2 (build 596)",
                    false));
                HasDesktopUpdateAvailable = true;
                break;
            case "failure":
                // The failure text is produced by DesktopUpdateFailurePresentation from a network
                // exception, not from a fixed string.
                SetDesktopUpdateStatus(DesktopUpdateFailurePresentation.CreateCheckFailure(
                    new HttpRequestException("debug-network-unavailable")));
                break;
            default:
                SetDesktopUpdateStatus(DesktopDisplayMessage.Resource("Settings.Update.Status.Ready"));
                break;
        }

        ApplyNavigationState("settings");
    }

    /// <summary>
    /// Undoes ShowDebugDesktopUpdateState and does nothing if no snapshot was captured.
    /// </summary>
    private void RestoreDebugDesktopUpdateState()
    {
        if (!_debugDesktopUpdateSnapshotCaptured)
        {
            return;
        }

        IsDesktopUpdateBusy = _debugDesktopUpdateBusySnapshot;
        HasDesktopUpdateAvailable = _debugDesktopUpdateAvailableSnapshot;
        // Falls back to the Ready message when the captured status was null.
        _desktopUpdateStatusMessage = _debugDesktopUpdateStatusSnapshot
            ?? DesktopDisplayMessage.Resource("Settings.Update.Status.Ready");
        _lastDesktopUpdateCheckResult = _debugDesktopUpdateResultSnapshot;
        // Drops the held references and clears the flag so a later debug call takes a fresh
        // snapshot.
        _debugDesktopUpdateStatusSnapshot = null;
        _debugDesktopUpdateResultSnapshot = null;
        _debugDesktopUpdateSnapshotCaptured = false;
        // The fields above were assigned directly, so the text presentation is refreshed by hand.
        RefreshDesktopUpdateTextPresentation();
    }

    /// <summary>
    /// This and the next command both share ShowDebugGCodeExportAsync and differ only in the
    /// outcome flag passed.
    /// </summary>
    [RelayCommand]
    private Task DebugShowGCodeExportSuccessAsync()
        => ShowDebugGCodeExportAsync(true);

    [RelayCommand]
    private Task DebugShowGCodeExportFailureAsync()
        => ShowDebugGCodeExportAsync(false);

    /// <summary>
    /// Returns a completed task without changing anything when debug features are off or no
    /// presenter delegate has been assigned. The command then finishes with no effect.
    /// </summary>
    private Task ShowDebugGCodeExportAsync(bool succeeded)
    {
        if (!IsDebugTestFeatureEnabled
            || DebugGCodeExportPresenter is null)
        {
            return Task.CompletedTask;
        }

        // The reset runs before the name and active flag are set, so these two values are the last
        // ones written.
        ResetDebugPresentationState(false);
        DebugPresentationName = succeeded ? "gcode-export-success" : "gcode-export-failure";
        IsDebugPresentationActive = true;
        // Hands back the presenter's task, so the relay command stays running until the presenter
        // finishes.
        return DebugGCodeExportPresenter(succeeded);
    }

    /// <summary>
    /// Advances the quick-print wizard through start, printer selection and model selection in that
    /// order, then gives it a fixed geometry analysis in place of a real one.
    /// </summary>
    private void ShowDebugQuickPrintChecks()
    {
        _quickPrintWizard.Start();
        _quickPrintWizard.PrinterSelected();
        _quickPrintWizard.ModelSelected();
        // The failed flag is cleared so the rebuilt checks are taken from the sample geometry
        // below.
        _quickPrintGeometryFailed = false;
        // Uses a sample build volume of 100 by 120 by 100. The topology uses GalleryPageSize as
        // one of its counts, so that value shows up in the checks.
        _quickPrintGeometry = new QuickPrintGeometryAnalysis(
            new BuildVolume(100, 120, 100),
            true,
            "debug-domain-message-must-not-render",
            new WorkspaceMeshTopology(980, 1920, GalleryPageSize, 3, 4, 2, 1250d),
            2,
            7,
            12.5d,
            4.5d);
        // The checks are rebuilt before notifying, so bound views read the new list.
        RebuildQuickPrintChecks();
        NotifyQuickPrintPresentation();
    }


    /// <summary>
    /// Shows four fixed print preparation rows on the slice page in prepare and simple mode.
    /// </summary>
    private void ShowDebugPrintPreparationChecks()
    {
        if (!_debugPrintPreparationSnapshotCaptured)
        {
            // ToArray copies the current rows, so the Clear in RebuildDebugPrintPreparationChecks
            // does not empty the snapshot.
            _debugPrintPreparationChecksSnapshot = PrintPreparationChecks.ToArray();
            _debugPrintPreparationPrepareModeSnapshot = IsPrepareMode;
            _debugPrintPreparationPreviewModeSnapshot = IsPreviewMode;
            _debugPrintPreparationSimpleModeSnapshot = IsSimpleMode;
            _debugPrintPreparationProfessionalModeSnapshot = IsProfessionalMode;
            _debugPrintPreparationSnapshotCaptured = true;
        }

        // The active flag is set before navigation and the mode changes.
        _isDebugPrintPreparationPresentationActive = true;
        ApplyNavigationState("slice");
        // Prepare and simple are switched on while preview and professional are switched off, so
        // exactly one mode of each pair is active.
        IsPrepareMode = true;
        IsPreviewMode = false;
        IsSimpleMode = true;
        IsProfessionalMode = false;
        RebuildDebugPrintPreparationChecks();
        NotifyPrintPreparationPresentation();
    }

    /// <summary>
    /// Replaces the checks with four localized rows, two passing and two warning. The texts use the
    /// same sample numbers as the other debug states, for example a build volume of 100 by 120 by
    /// 100.
    /// </summary>
    private void RebuildDebugPrintPreparationChecks()
    {
        PrintPreparationChecks.Clear();
        PrintPreparationChecks.Add(new SlicingReadinessItem(
            SlicingReadinessKind.BuildVolume,
            Texts["Slice.Readiness.Title.BuildVolume"],
            Texts["Slice.Readiness.Status.Pass"],
            Texts.Format("Slice.Readiness.BuildVolume.Fits", 100, 120, 100),
            PpSemanticTone.Success,
            true,
            false,
            "",
            null,
            false,
            false));
        // The bed contact warning carries an action button bound to DebugResetPresentationCommand,
        // so pressing it ends the debug presentation.
        PrintPreparationChecks.Add(new SlicingReadinessItem(
            SlicingReadinessKind.BedContact,
            Texts["Slice.Readiness.Title.BedContact"],
            Texts["Slice.Readiness.Status.Advice"],
            Texts.Format("Slice.Readiness.BedContact.FloatingSwitch", 2),
            PpSemanticTone.Warning,
            true,
            true,
            Texts["Slice.Readiness.Action.EnableTreeSupport"],
            DebugResetPresentationCommand,
            false,
            false));
        // The mesh row passes true for the flag the bed contact row also sets, but gives an empty
        // label and a null command.
        PrintPreparationChecks.Add(new SlicingReadinessItem(
            SlicingReadinessKind.MeshIntegrity,
            Texts["Slice.Readiness.Title.Mesh"],
            Texts["Slice.Readiness.Status.Diagnose"],
            Texts.Format("Slice.Readiness.Mesh.Diagnose", GalleryPageSize, 3),
            PpSemanticTone.Warning,
            true,
            true,
            "",
            null,
            false,
            false));
        PrintPreparationChecks.Add(new SlicingReadinessItem(
            SlicingReadinessKind.SlicingConfiguration,
            Texts["Slice.Readiness.Title.Configuration"],
            Texts["Slice.Readiness.Status.Pass"],
            Texts["Slice.Readiness.Configuration.Ready"],
            PpSemanticTone.Success,
            true,
            false,
            "",
            null,
            false,
            false));
    }

    /// <summary>
    /// Puts the captured rows and mode flags back, and does nothing if Show was never called.
    /// </summary>
    private void RestoreDebugPrintPreparationChecks()
    {
        if (!_debugPrintPreparationSnapshotCaptured)
        {
            return;
        }

        _isDebugPrintPreparationPresentationActive = false;
        // The same collection instance is cleared and refilled, so bindings to
        // PrintPreparationChecks stay attached.
        PrintPreparationChecks.Clear();
        foreach (var check in _debugPrintPreparationChecksSnapshot)
        {
            PrintPreparationChecks.Add(check);
        }

        IsPrepareMode = _debugPrintPreparationPrepareModeSnapshot;
        IsPreviewMode = _debugPrintPreparationPreviewModeSnapshot;
        IsSimpleMode = _debugPrintPreparationSimpleModeSnapshot;
        IsProfessionalMode = _debugPrintPreparationProfessionalModeSnapshot;
        // The snapshot is reset to an empty array rather than null, so a later foreach over it
        // does not fail.
        _debugPrintPreparationChecksSnapshot = [];
        _debugPrintPreparationSnapshotCaptured = false;
        NotifyPrintPreparationPresentation();
    }

    /// <summary>
    /// Switches the slice page into material painting with vertical faces only and a 35 percent
    /// section view.
    /// </summary>
    private void ShowDebugSlicingPaintPresentation()
    {
        // Throws while a slice operation counter, batch slicing or busy state is active, so the
        // debug view cannot replace the settings of a real slicing run.
        if (_sliceOperationActive != 0
            || IsBatchSlicing
            || IsBusy)
        {
            throw new InvalidOperationException("A real slicing operation is already active.");
        }

        // The snapshot is taken on every call here, not only the first.
        _debugSlicingPaintSnapshotCaptured = true;
        _debugSlicingPaintGizmoModeSnapshot = WorkspaceGizmoMode;
        _debugSlicingPaintVerticalOnlySnapshot = MaterialPaintVerticalFacesOnly;
        _debugSlicingPaintHorizontalOnlySnapshot = MaterialPaintHorizontalFacesOnly;
        _debugSlicingPaintSectionViewSnapshot = MaterialPaintSectionViewPercent;
        _debugSlicingPaintPrepareModeSnapshot = IsPrepareMode;
        _debugSlicingPaintPreviewModeSnapshot = IsPreviewMode;
        _debugSlicingPaintSimpleModeSnapshot = IsSimpleMode;
        _debugSlicingPaintProfessionalModeSnapshot = IsProfessionalMode;
        _isDebugSlicingPaintPresentationActive = true;

        ApplyNavigationState("slice");
        IsPrepareMode = true;
        IsPreviewMode = false;
        IsSimpleMode = true;
        IsProfessionalMode = false;
        // The material paint gizmo is selected before its face filters and section view are set.
        WorkspaceGizmoMode = WorkspaceGizmoMode.MaterialPaint;
        MaterialPaintHorizontalFacesOnly = false;
        // Horizontal is cleared before vertical is set, so the two face filters are never both on
        // during the change.
        MaterialPaintVerticalFacesOnly = true;
        MaterialPaintSectionViewPercent = 35;
        // The properties raised here are derived values that depend on the mode and paint settings
        // just changed.
        NotifyDebugSlicingPaintPresentation();
    }

    /// <summary>
    /// Undoes ShowDebugSlicingPaintPresentation only when a snapshot exists.
    /// </summary>
    private void RestoreDebugSlicingPaintPresentation()
    {
        if (!_debugSlicingPaintSnapshotCaptured)
        {
            return;
        }

        // The active flag is cleared before the values are restored.
        _isDebugSlicingPaintPresentationActive = false;
        WorkspaceGizmoMode = _debugSlicingPaintGizmoModeSnapshot;
        MaterialPaintVerticalFacesOnly = _debugSlicingPaintVerticalOnlySnapshot;
        MaterialPaintHorizontalFacesOnly = _debugSlicingPaintHorizontalOnlySnapshot;
        MaterialPaintSectionViewPercent = _debugSlicingPaintSectionViewSnapshot;
        IsPrepareMode = _debugSlicingPaintPrepareModeSnapshot;
        IsPreviewMode = _debugSlicingPaintPreviewModeSnapshot;
        IsSimpleMode = _debugSlicingPaintSimpleModeSnapshot;
        IsProfessionalMode = _debugSlicingPaintProfessionalModeSnapshot;
        _debugSlicingPaintSnapshotCaptured = false;
        NotifyDebugSlicingPaintPresentation();
    }

    /// <summary>
    /// Raises change notifications for the derived properties that the gizmo, paint filters and
    /// mode flags affect, so the inspector and paint texts recompute.
    /// </summary>
    private void NotifyDebugSlicingPaintPresentation()
    {
        OnPropertyChanged(nameof(IsMultiMaterialPrinter));
        OnPropertyChanged(nameof(SelectedMaterialSlotNumber));
        OnPropertyChanged(nameof(SelectedMaterialSlotText));
        OnPropertyChanged(nameof(IsWorkspaceInspectorVisible));
        OnPropertyChanged(nameof(WorkspaceSelectedObjectInfoText));
        OnPropertyChanged(nameof(WorkspaceInspectorTitle));
        OnPropertyChanged(nameof(WorkspaceInspectorDescription));
        OnPropertyChanged(nameof(WorkspaceToolModeText));
        OnPropertyChanged(nameof(IsSurfacePaintGizmoActive));
        OnPropertyChanged(nameof(IsMaterialPaintGizmoActive));
        OnPropertyChanged(nameof(MaterialPaintSectionViewText));
        OnPropertyChanged(nameof(SurfacePaintInstruction));
    }

    /// <summary>
    /// Command that ends whatever debug presentation is showing, and only while debug features are
    /// enabled.
    /// </summary>
    [RelayCommand]
    private void DebugResetPresentation()
    {
        if (!IsDebugTestFeatureEnabled)
        {
            return;
        }

        ResetDebugPresentationState(true);
    }

    /// <summary>
    /// Shows the device status page with a sample runtime snapshot and the given state, progress
    /// and label.
    /// </summary>
    private void ShowDebugDeviceState(BelrarenPrinterState state, double progressPercent, string stateText)
    {
        // Seeds the sample managed printer catalog before navigating, so the device page has a
        // printer to show.
        SeedDebugManagedPrinterCatalog(true);
        ApplyNavigationState("device");
        SelectedDeviceSection = "status";
        _lastDeviceRuntimeState = state;
        // Control capabilities are set to None, and the status text below matches that by stating
        // no control actions are offered.
        _deviceControlCapabilities = PrinterControlCapabilities.None;
        IsDeviceRuntimeAvailable = true;
        DeviceRuntimeStatusText = $"Debug 展示 · {stateText}";
        DeviceRuntimeFileName = "calibration-box.gcode";
        // Sample temperatures are a hotend at 205 of 210 and a bed at 58 of 60. The measurement
        // refresh below reads them from this snapshot.
        _lastDeviceRuntimeSnapshot = new PrinterRuntimeSnapshot(
            BelrarenProtocolKind.WpcpV2,
            state,
            IsOnline: true,
            HotendCurrent: 205,
            HotendTarget: 210,
            BedCurrent: 58,
            BedTarget: 60);
        // This must follow the snapshot assignment because the measurements are derived from it.
        RefreshDeviceRuntimeMeasurements();
        DeviceRemainingText = "剩余时间：00:42:18";
        DeviceRuntimeProgressPercent = progressPercent;
        DeviceControlStatusText = "展示状态不会开放暂停、恢复、停止、温度、点动或回零";
        NotifyDeviceControlState();
    }

    /// <summary>
    /// Shows a single structured fault built from the given fields and passes it through
    /// ApplyDeviceDiagnostics.
    /// </summary>
    private void ShowDebugStructuredDeviceFault(string code, string severity, string category,
        string component, string recoverability, string helpId, string eventId, int repeatCount)
    {
        // A severity of "warning", in any letter case, maps to Pausing; any other severity maps to
        // Error.
        var state = severity.Equals("warning", StringComparison.OrdinalIgnoreCase)
            ? BelrarenPrinterState.Pausing
            : BelrarenPrinterState.Error;
        // Sets up the base device page first; the diagnostics and texts set below then overwrite
        // parts of it.
        ShowDebugDeviceState(state, 38, "结构化故障");
        // The payload is parsed from a JSON string holding only repeat_count. Clone makes the
        // element independent of the parsed JsonDocument.
        var payload = JsonDocument.Parse($"{{\"repeat_count\":{repeatCount}}}").RootElement.Clone();
        // The tenth argument is "wifi" when eventId begins with "wifi-", for example "wifi-dhcp",
        // and "core" otherwise.
        var fault = new WpcpV2FaultEvent(
            eventId,
            "debug:" + eventId,
            "raised",
            severity,
            code,
            category,
            component,
            recoverability,
            helpId,
            eventId.StartsWith("wifi-", StringComparison.Ordinal) ? "wifi" : "core",
            1,
            1,
            payload,
            "status_bar");
        // The snapshot reports one active fault as its primary entry. Progress is 38 for Pausing
        // and null for Error.
        ApplyDeviceDiagnostics(new PrinterRuntimeSnapshot(
            BelrarenProtocolKind.WpcpV2,
            state,
            IsOnline: true,
            Faults: new WpcpV2FaultSnapshot(
                StructuredAvailable: true,
                Active: true,
                Count: 1,
                Primary: fault,
                JournalCursor: fault.JournalCursor,
                PendingUploadCount: 0,
                HealthStatus: "degraded",
                Legacy: false,
                LegacyCode: null),
            FileName: "calibration-box.gcode",
            ProgressPercent: state == BelrarenPrinterState.Pausing ? 38 : null));
        // Drops any stored entry for this event id, so an earlier resolution of the same id does
        // not carry over into this display.
        _deviceFaultResolutions.Remove(eventId);
        // When PrinterFaultPresentation classes the fault as an internal diagnostic, the status
        // text leaves out the fault code.
        DeviceRuntimeStatusText = PrinterFaultPresentation.IsInternalDiagnostic(fault)
            ? "Debug 展示 · 设备内部诊断已隐藏"
            : $"Debug 展示 · {code}";
        DeviceControlStatusText = "结构化故障展示不会向打印机或云端发出任何写操作";
        NotifyDeviceControlState();
    }

    /// <summary>
    /// Shows the managed printer information page with the catalog seeded using false, unlike the
    /// true used by the device state view.
    /// </summary>
    private void ShowDebugManagedPrinterInformationState()
    {
        SeedDebugManagedPrinterCatalog(false);
        ApplyNavigationState("device");
        SelectedDeviceSection = "status";
        DeviceRuntimeStatusText = "Debug 展示不会访问设备或发出任何命令";
    }

    /// <summary>
    /// Fills the send dialog with a sample file and device. The states are "ready", "queue",
    /// "warning", "blocked", "progress", "success" and "failure"; any other value is treated like
    /// "ready".
    /// </summary>
    private void ShowDebugSendDialog(string state)
    {
        // Only "queue" selects the queue flow and only "warning" the external artifact flow.
        IsQueueJobSendFlow = state == "queue";
        IsExternalArtifactSendFlow = state == "warning";
        SendArtifactFileName = "calibration-box.gcode";
        SetSendArtifactStatusText("Send.Runtime.Artifact.Ready");
        SetSendArtifactMetadataSummaryText("Send.Runtime.Artifact.Metadata", "2.4 MB", "F681CE87…", "QP-8F2K");
        _sendDialogTargetName = "TINA2C";
        SetSendDialogTitleText("Send.Runtime.Title.Target", "TINA2C");
        SetSendDialogDeviceSummaryText(
            "Send.Runtime.Device.Summary",
            "TINA2C",
            DesktopDisplayMessage.Resource("Send.Runtime.Connection.Lan"),
            DesktopDisplayMessage.Resource("Send.Runtime.Device.Confirmed"));
        SetSendDialogDeviceNameRaw("TINA2C");
        SetSendDialogDeviceStatusText("Send.Runtime.Device.Confirmed");
        SetSendDialogConnectionDetailsText("Send.Runtime.Debug.Connection", "192.168.2.182", "LegacyOctoLikeHttp");
        SetSendArtifactTechnicalDetailsText("Send.Runtime.Artifact.Technical",
            "calibration-box.gcode",
            "F681CE87C5CF…",
            "debug-ready-file");
        // The failure details are cleared first; only the "failure" case sets them again.
        SetSendFailureTechnicalDetailsRaw(string.Empty);
        SetSendPresentationContext("TINA2C", "TINA2C", "LegacyOctoLikeHttp");
        SelectedPrintSubmissionMode = PrintSubmissionMode.UploadOnly;
        CanSelectSendOnly = true;
        // All four check lists are emptied, so checks from an earlier call do not stay in the
        // dialog.
        SendPreflightChecks.Clear();
        SendPassedChecks.Clear();
        SendBlockingChecks.Clear();
        SendWarningChecks.Clear();
        IsSendConnectionChooserVisible = false;
        IsSendTechnicalDetailsVisible = false;
        IsSendPreflightDetailsVisible = false;
        IsSendPreflightPassed = true;
        HasSendBlockingChecks = false;
        HasSendWarningChecks = false;
        // Printing can be started for ready, queue and warning, but not for blocked, progress,
        // success or failure.
        CanStartPrint = state is "ready" or "queue" or "warning";
        // Progress is 46 only while sending, and 0 in every other state.
        ProgressPercent = state == "progress" ? 46 : 0;
        SendDialogPhase = state switch
        {
            "progress" => SendDialogPhase.Sending,
            "success" => SendDialogPhase.Success,
            "failure" => SendDialogPhase.Failure,
            _ => SendDialogPhase.Compose
        };

        // Seven passing checks form the baseline. The "passed" summaries below report 7 to match
        // this count.
        var readyChecks = new[]
        {
            new PrintPreflightCheck("artifact.ready", true, PrintPreflightSeverity.Information, string.Empty),
            new PrintPreflightCheck("artifact.exists", true, PrintPreflightSeverity.Information, string.Empty),
            new PrintPreflightCheck("artifact.hash", true, PrintPreflightSeverity.Information, string.Empty),
            new PrintPreflightCheck("protocol.locked", true, PrintPreflightSeverity.Information, string.Empty),
            new PrintPreflightCheck("identity.confirmed", true, PrintPreflightSeverity.Information, string.Empty),
            new PrintPreflightCheck("profile.machine", true, PrintPreflightSeverity.Information, string.Empty),
            new PrintPreflightCheck("legacy.approved", true, PrintPreflightSeverity.Information, string.Empty)
        };
        foreach (var check in readyChecks)
        {
            SendPreflightChecks.Add(check);
        }

        switch (state)
        {
            case "warning":
                // Swaps the passing machine profile check for a failing warning check, which is
                // added at the end of the list. The summary reports one warning.
                SendPreflightChecks.Remove(SendPreflightChecks.First(check => check.Id == "profile.machine"));
                SendPreflightChecks.Add(new PrintPreflightCheck(
                    "profile.machine",
                    false,
                    PrintPreflightSeverity.Warning,
                    string.Empty));
                IsSendPreflightPassed = false;
                HasSendWarningChecks = true;
                IsSendPreflightDetailsVisible = true;
                SetSendPreflightSummaryText("Send.Runtime.Preflight.Warning", 1);
                SetDispatchStatusText("Send.Runtime.Dispatch.Warning");
                break;
            case "blocked":
                // The blocked list keeps the first four ready checks and then adds three blocking
                // failures. The summary count of 3 matches the three added checks.
                SendPreflightChecks.Clear();
                foreach (var check in readyChecks.Take(4))
                {
                    SendPreflightChecks.Add(check);
                }

                SendPreflightChecks.Add(new PrintPreflightCheck(
                    "protocol.locked",
                    false,
                    PrintPreflightSeverity.Blocking,
                    string.Empty));
                SendPreflightChecks.Add(new PrintPreflightCheck(
                    "profile.machine",
                    false,
                    PrintPreflightSeverity.Blocking,
                    string.Empty));
                SendPreflightChecks.Add(new PrintPreflightCheck(
                    "identity.confirmed",
                    false,
                    PrintPreflightSeverity.Blocking,
                    string.Empty));
                // The second name passed here differs from the first, unlike the default context
                // set earlier.
                SetSendPresentationContext("TINA2C", "TINA2S", "LegacyOctoLikeHttp");
                IsSendPreflightPassed = false;
                HasSendBlockingChecks = true;
                IsSendPreflightDetailsVisible = true;
                SetSendPreflightSummaryText("Send.Runtime.Preflight.Blocking", 3);
                SetDispatchStatusText("Send.Runtime.Dispatch.Blocked");
                break;
            case "progress":
                // Progress, success, failure and the default state all keep the seven passing
                // checks and differ only in their dispatch and artifact texts.
                SetSendPreflightSummaryText("Send.Runtime.Preflight.Passed", 7);
                SetDispatchStatusText("Send.Runtime.Debug.Progress");
                break;
            case "success":
                SetSendPreflightSummaryText("Send.Runtime.Preflight.Passed", 7);
                SetDispatchStatusText("Send.Runtime.Result.TaskAccepted");
                SetSendArtifactStatusText("Send.Runtime.Artifact.AcceptedFile", "/local/calibration-box.gcode");
                break;
            case "failure":
                SetSendPreflightSummaryText("Send.Runtime.Preflight.Passed", 7);
                SetDispatchStatusText("Send.Runtime.Debug.Failure");
                SetSendFailureTechnicalDetailsText("Send.Runtime.Debug.FailureDetails");
                IsSendTechnicalDetailsVisible = true;
                break;
            default:
                SetSendPreflightSummaryText("Send.Runtime.Preflight.Passed", 7);
                SetDispatchStatusText("Send.Runtime.Debug.Safe");
                break;
        }

        // The preflight presentation is rebuilt from the filled lists before the dialog opens, so
        // it shows the final state at once.
        RebuildSendPreflightPresentation();
        IsSendDialogOpen = true;
    }
}
