/*
 * Builds a fixed, read-only sample of the device page for debug presentations and later puts the
 * live view-model state back. ShowDebugDeviceDocumentationState first snapshots the real files,
 * logs, queue and history jobs, managed printers, selections and file paging. It then overwrites
 * them with sample printers, files, logs, firmware statuses and jobs, and raises change
 * notifications so bindings refresh. ShowDebugDeviceFileDeleteState layers a delete-dialog state
 * on top of that sample. The snapshot is taken once, guarded by _debugDeviceDocumentationSeeded,
 * so repeated seeding keeps the first real state. RestoreDebugDeviceDocumentationState, called
 * from ResetDebugPresentationState, writes it back and clears the flag.
 */
using Telrabex.SharpEngine.AvaloniaUI;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content.DesignTemplates;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Devices;
using PriraFen.Core.Printers;
using PriraFen.Core.Printers.Firmware;
using PriraFen.Core.Printers.Legacy.Belraren;
using PriraFen.Core.Printers.Wpcp;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Update.Core;
using System.Text.Json;
using PriraFen.Modeling;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Geometry;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    private void ShowDebugDeviceDocumentationState()
    {
        // The capture has to run before any seeding below, because the sample data replaces the
        // collections it copies; when a snapshot already exists the call does nothing.
        CaptureDebugDeviceDocumentationState();
        SeedDebugManagedPrinterCatalog(selectCurrent: true);
        // Navigation is applied first, and only then is the section set, so the page opens on
        // status.
        ApplyNavigationState("device");
        SelectedDeviceSection = "status";
        _lastDeviceRuntimeState = BelrarenPrinterState.Idle;
        _deviceControlCapabilities = PrinterControlCapabilities.None;
        // The capability record is built directly here rather than asked from the printer manager,
        // so the page shows a fixed set of features no matter which device is connected.
        _printerManagerCapabilities = new PrinterManagerCapabilities(
            BelrarenProtocolKind.WpcpV2,
            true,
            true,
            false,
            false,
            false,
            PrinterControlCapabilities.None,
            true,
            false,
            true,
            true,
            true,
            true,
            true,
            false,
            true,
            true,
            true,
            true,
            true,
            true,
            false,
            false,
            false);
        // This passes a resource key plus a device label, so the summary text still goes through
        // localization.
        SetSendTargetSummaryText(
            "Send.Runtime.Debug.Target",
            "TINA2C");
        ProtocolStatus = "Debug 展示 · WPCP 2.1 已锁定；全部设备写操作保持关闭";

        IsDeviceRuntimeAvailable = true;
        DeviceRuntimeStatusText = "Debug 展示 · 设备空闲 · 只读状态已刷新";
        DeviceRuntimeFileName = null;
        // The runtime snapshot is assigned before RefreshDeviceRuntimeMeasurements, so the refresh
        // reads this sample instead of whatever was last received from a device.
        _lastDeviceRuntimeSnapshot = new PrinterRuntimeSnapshot(
            BelrarenProtocolKind.WpcpV2,
            BelrarenPrinterState.Idle,
            true,
            26,
            0,
            25,
            0,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null);
        RefreshDeviceRuntimeMeasurements();
        // The backing field is written directly, so no notification fires, and the explicit
        // OnPropertyChanged two lines down makes the binding pick up the maximum of 80. It is set
        // before the target of 45.
        _deviceBedMaximumCelsius = 80;
        DeviceBedTargetCelsius = 45;
        OnPropertyChanged(nameof(DeviceBedMaximumCelsius));
        DeviceRemainingText = "剩余时间：—";
        DeviceRuntimeProgressPercent = 0;
        DeviceControlStatusText = Texts["Debug.DisplayState"];
        // The second argument lists the paths to select, so both sample files start selected. That
        // is the count of 2 that ShowDebugDeviceFileDeleteState shows in its summary.
        ReplaceDeviceFiles(
            [
                new PrinterFileEntry(
                    "calibration-box.gcode",
                    "/local/calibration-box.gcode",
                    128_640,
                    false,
                    null),
                new PrinterFileEntry(
                    "storage-box.gcode",
                    "/local/storage-box.gcode",
                    1_224_358,
                    false,
                    null)
            ],
            ["/local/calibration-box.gcode", "/local/storage-box.gcode"]);
        // The paging state claims another page exists, so the file list can show its load-more
        // state.
        _nextDeviceFilePage = 1;
        _hasMoreDeviceFiles = true;
        DeviceFileStatusText = Texts["Debug.DisplayState"];

        DeviceWorkLightDraft = true;
        DeviceQuietPrintingDraft = false;
        DeviceRunoutDetectionDraft = true;
        DeviceZOffsetDraft = -0.15;
        DeviceManagementStatusText = Texts["Debug.DisplayState"];
        DeviceEndstopSummary = "X/Y/Z · OK";
        DeviceFirmwareUpdateStatusText = Texts["Device.Firmware.Runtime.DebugReady"];
        DeviceCameraStreamText = Texts["Debug.DisplayState"];

        // The logs are cleared first, so the list holds exactly the two sample entries, and the
        // DeviceLogs[0] selection below can rely on at least one entry.
        DeviceLogs.Clear();
        DeviceLogs.Add(new PrinterDeviceLogEntry(
            PrinterDeviceLogKind.Boot,
            1,
            Texts["Printer.State.Idle"],
            "{\"state\":\"idle\",\"source\":\"debug\"}",
            null,
            "Local",
            null));
        DeviceLogs.Add(new PrinterDeviceLogEntry(
            PrinterDeviceLogKind.Error,
            2,
            Texts["Printer.State.Finished"],
            "{\"file\":\"calibration-box.gcode\",\"result\":\"completed\"}",
            null,
            "Local",
            null));
        SelectedDeviceLog = DeviceLogs[0];
        SetPrinterFirmwareCatalogStatus(
            DesktopDisplayMessage.Resource("Device.Firmware.Runtime.DebugReady"));
        // Version and hardware labels are wrapped as raw values, so only the surrounding resource
        // text is localized.
        SetPrinterFirmwareChannelStatus(
            FirmwareChannel.Motor,
            DesktopDisplayMessage.Resource(
                "Device.Firmware.Runtime.Channel.UpToDate",
                DesktopDisplayMessage.Raw("V1.3.0"),
                DesktopDisplayMessage.Raw("MOTOR-HW")));
        SetPrinterFirmwareChannelStatus(
            FirmwareChannel.Wifi,
            DesktopDisplayMessage.Resource(
                "Device.Firmware.Runtime.Channel.UpdateAvailable",
                DesktopDisplayMessage.Raw("V3.2.3"),
                DesktopDisplayMessage.Raw("V3.2.4"),
                DesktopDisplayMessage.Raw("WIFI-HW")));
        SetPrinterFilamentStatus(
            DesktopDisplayMessage.Resource("Device.Filament.Runtime.DebugReady"));
        SetPrinterCalibrationStatus(
            DesktopDisplayMessage.Resource("Device.Calibration.Runtime.DebugReady"));
        // Local access is shown in its public mode. CanChangeWpcpLocalAccess is raised explicitly
        // at the end, after all state it may read has been set.
        IsWpcpLocalAccessVisible = true;
        IsWpcpPrivateMode = false;
        WpcpLocalAccessStatusText = "Debug 示例：当前为公开模式；切换操作保持禁用";
        // The sample jobs carry the two printer ids seeded above, so device-scoped job lists have
        // matches for both printers.
        SeedDebugDeviceDocumentationJobs();
        // Each notify call republishes one group of derived properties once all fields are in
        // place.
        NotifyDeviceControlState();
        NotifyDeviceFileState();
        NotifyDeviceManagementState();
        NotifyPrinterFilamentState();
        NotifyPrinterFirmwareState();
        NotifyPrinterCalibrationState();
        OnPropertyChanged(nameof(CanChangeWpcpLocalAccess));
    }

    /// <summary>
    /// The state can be "confirmation" (dialog open and ready), "progress" (dialog open, 50%, item
    /// 1 of 2), or "result" (dialog closed, outcome feedback shown). Any other value leaves only
    /// the base sample with deletion enabled.
    /// </summary>
    private void ShowDebugDeviceFileDeleteState(string state)
    {
        ShowDebugDeviceDocumentationState();
        // This must follow the base call, which replaces the capability record. The with copy
        // turns on deletion for this view only.
        _printerManagerCapabilities = _printerManagerCapabilities with { CanDeleteFiles = true };
        SelectedDeviceSection = "files";
        DeviceFileDeleteConfirmationSummary = Texts.Format("DeviceFile.DeleteSummary.Many", 2);
        DeviceFileDeleteConfirmationHasError = false;
        IsDeviceFileDeleteConfirmationReady = state == "confirmation";
        DeviceFileDeleteConfirmationErrorText = string.Empty;
        DeviceFileDeleteProgressPercent = state == "progress" ? 50 : 0;
        DeviceFileDeleteProgressText = state == "progress"
            ? DeviceFileDeletionProgressPresentation.Create(
                1,
                2,
                "storage-box.gcode",
                Texts).Text
            : string.Empty;
        IsDeviceFileDeleteProgressVisible = state == "progress";
        IsDeviceFileDeleteDialogBusy = false;
        IsDeviceFileDeleteConfirmationOpen = state is "confirmation" or "progress";
        if (state == "result")
        {
            // The outcome is built from counts 2 and 1 and one failure line naming
            // storage-box.gcode. Its message goes both to the file status text and to the feedback
            // banner, which uses the outcome kind.
            DeviceFileDeletionOutcome result = DeviceFileDeletionOutcome.Create(
                2,
                1,
                [Texts.Format("DeviceFile.DeleteFailure.Detail", "storage-box.gcode", Texts["Printer.State.Error"])],
                false,
                true,
                false,
                null,
                Texts);
            DeviceFileStatusText = result.Message;
            ShowDeviceFileFeedback(result.Kind, result.Message);
        }
    }

    /// <summary>
    /// Copies everything the seeding overwrites, once per debug session. A second call keeps the
    /// first snapshot, so nesting debug views never saves sample data as if it were real.
    /// </summary>
    private void CaptureDebugDeviceDocumentationState()
    {
        if (_debugDeviceDocumentationSeeded)
        {
            return;
        }

        // Only the entry records are stored, and selection is kept separately by path, because
        // ReplaceDeviceFiles rebuilds the list from entries plus selected paths.
        _debugDeviceFilesSnapshot = DeviceFiles.Select(item => item.Entry).ToArray();
        _debugDeviceLogsSnapshot = DeviceLogs.ToArray();
        _debugQueueJobsSnapshot = QueueJobs.ToArray();
        _debugHistoryJobsSnapshot = HistoryJobs.ToArray();
        _debugSelectedDeviceFilePathsSnapshot = DeviceFiles
            .Where(item => item.IsSelected)
            .Select(item => item.Path)
            .ToArray();
        _debugSelectedDeviceLogSnapshot = SelectedDeviceLog;
        _debugSelectedQueueJobSnapshot = SelectedQueueJob;
        _debugSelectedHistoryJobSnapshot = SelectedHistoryJob;
        _debugManagedPrintersSnapshot = ManagedPrinters.ToArray();
        _debugSelectedManagedPrinterSnapshot = SelectedManagedPrinter;
        _debugPrinterConnectionConfirmedSnapshot = IsPrinterConnectionConfirmed;
        _debugNextDeviceFilePageSnapshot = _nextDeviceFilePage;
        _debugHasMoreDeviceFilesSnapshot = _hasMoreDeviceFiles;
        // The flag is set last. RestoreDebugDeviceDocumentationState clears it again, and the next
        // seeding then takes a fresh snapshot.
        _debugDeviceDocumentationSeeded = true;
    }

    /// <summary>
    /// Seeds two managed printers and selects the first one when selectCurrent is true, otherwise
    /// the second.
    /// </summary>
    private void SeedDebugManagedPrinterCatalog(bool selectCurrent)
    {
        // Capturing here as well means this method can be called on its own without losing the
        // real printer list.
        CaptureDebugDeviceDocumentationState();
        var now = DateTimeOffset.UtcNow;
        var current = new ManagedPrinterDevice(
            "DEBUG-T2S-0001",
            "DEBUG-T2S-0001",
            "车间 1 号机",
            "TINA2S",
            "192.0.2.10",
            null,
            true,
            false,
            now,
            PrinterConnectionPreference.Local,
            null,
            true,
            PrinterLocalConnectionKind.Lan,
            "192.0.2.10",
            null);
        var secondary = new ManagedPrinterDevice(
            "DEBUG-T2C-0002",
            "DEBUG-T2C-0002",
            "TINA2C",
            "TP17",
            "192.0.2.11",
            null,
            true,
            false,
            now.AddMinutes(-1),
            PrinterConnectionPreference.Local,
            null,
            true,
            PrinterLocalConnectionKind.Lan,
            "192.0.2.11",
            null);
        // The sample printer is remembered in _debugCurrentManagedPrinter; the restore sets it
        // back to null.
        _debugCurrentManagedPrinter = current;
        ManagedPrinters.Clear();
        ManagedPrinters.Add(current);
        ManagedPrinters.Add(secondary);
        // The connection is marked confirmed before the selection changes, so the selection is
        // handled as a confirmed printer.
        IsPrinterConnectionConfirmed = true;
        SelectedManagedPrinter = selectCurrent ? current : secondary;
        // The sidebar and printer presentation are rebuilt only after the list and the selection
        // are final.
        RebuildSidebarPrinterList();
        NotifyManagedPrinterPresentation();
    }

    /// <summary>
    /// Replaces the queue with two queued jobs and the history with one submitted job and one
    /// failed job. Each job is tied to one of the two sample printer ids.
    /// </summary>
    private void SeedDebugDeviceDocumentationJobs()
    {
        var now = DateTimeOffset.UtcNow;
        QueueJobs.Clear();
        QueueJobs.Add(new LocalPrintJobRecord(
            "debug-queue-1",
            "debug-slice-output-1",
            @"C:\DebugEvidence\calibration-box.gcode",
            @"C:\DebugEvidence\calibration-box.manifest.json",
            new string('A', 64),
            "calibration-box.stl",
            "TINA2S",
            LocalPrintJobState.Queued,
            now.AddMinutes(-8),
            now.AddMinutes(-8),
            "车间 1 号机",
            "Legacy HTTP",
            "协议已确认",
            "等待用户验证并发送；尚未访问设备",
            "",
            "DEBUG-T2S-0001"));
        QueueJobs.Add(new LocalPrintJobRecord(
            "debug-queue-2",
            "debug-slice-output-4",
            @"C:\DebugEvidence\tina2c-nameplate.gcode",
            @"C:\DebugEvidence\tina2c-nameplate.manifest.json",
            new string('D', 64),
            "tina2c-nameplate.stl",
            "TINA2C",
            LocalPrintJobState.Queued,
            now.AddMinutes(-12),
            now.AddMinutes(-12),
            "TINA2C",
            "WPCP 2.1",
            "协议已确认",
            "等待另一台设备发送",
            "",
            "DEBUG-T2C-0002"));
        // Selection uses index 0, which is valid because two jobs were just added.
        SelectedQueueJob = QueueJobs[0];

        HistoryJobs.Clear();
        HistoryJobs.Add(new LocalPrintJobRecord(
            "debug-history-1",
            "debug-slice-output-2",
            @"C:\DebugEvidence\storage-box.gcode",
            @"C:\DebugEvidence\storage-box.manifest.json",
            new string('B', 64),
            "storage-box.stl",
            "TINA2S",
            LocalPrintJobState.Submitted,
            now.AddHours(-2),
            now.AddHours(-1),
            "车间 1 号机",
            "Legacy HTTP",
            "storage-box.gcode",
            "协议已接收；不代表实体打印完成",
            "storage-box.gcode",
            "DEBUG-T2S-0001"));
        HistoryJobs.Add(new LocalPrintJobRecord(
            "debug-history-2",
            "debug-slice-output-3",
            @"C:\DebugEvidence\nameplate.gcode",
            @"C:\DebugEvidence\nameplate.manifest.json",
            new string('C', 64),
            "nameplate.stl",
            "TINA2S",
            LocalPrintJobState.Failed,
            now.AddDays(-1),
            now.AddDays(-1),
            "TINA2C",
            "WPCP 2.1",
            "协议已确认",
            "设备在确认文件前中断连接，未自动重试",
            "",
            "DEBUG-T2C-0002"));
        SelectedHistoryJob = HistoryJobs[0];
        // The device-scoped lists are refreshed once, after both the queue and the history are
        // filled and selected.
        RefreshDeviceScopedJobs();
    }

    /// <summary>
    /// Puts back everything CaptureDebugDeviceDocumentationState saved. Without a snapshot it
    /// returns at once, so a reset outside a debug session leaves live data untouched.
    /// </summary>
    private void RestoreDebugDeviceDocumentationState()
    {
        if (!_debugDeviceDocumentationSeeded)
        {
            return;
        }

        // The saved paths restore which files were ticked, not just which files were listed.
        ReplaceDeviceFiles(_debugDeviceFilesSnapshot, _debugSelectedDeviceFilePathsSnapshot);
        DeviceLogs.Clear();
        foreach (var entry in _debugDeviceLogsSnapshot)
        {
            DeviceLogs.Add(entry);
        }
        QueueJobs.Clear();
        foreach (var job in _debugQueueJobsSnapshot)
        {
            QueueJobs.Add(job);
        }
        HistoryJobs.Clear();
        foreach (var job in _debugHistoryJobsSnapshot)
        {
            HistoryJobs.Add(job);
        }
        // Selections are restored after their collections are refilled, so each selected item is
        // again a member of its list.
        SelectedDeviceLog = _debugSelectedDeviceLogSnapshot;
        SelectedQueueJob = _debugSelectedQueueJobSnapshot;
        SelectedHistoryJob = _debugSelectedHistoryJobSnapshot;
        _debugCurrentManagedPrinter = null;
        ManagedPrinters.Clear();
        foreach (var printer in _debugManagedPrintersSnapshot)
        {
            ManagedPrinters.Add(printer);
        }
        SelectedManagedPrinter = _debugSelectedManagedPrinterSnapshot;
        IsPrinterConnectionConfirmed = _debugPrinterConnectionConfirmedSnapshot;
        _nextDeviceFilePage = _debugNextDeviceFilePageSnapshot;
        _hasMoreDeviceFiles = _debugHasMoreDeviceFilesSnapshot;
        RefreshDeviceScopedJobs();
        RebuildSidebarPrinterList();
        NotifyManagedPrinterPresentation();
        // Capabilities are asked from the printer manager again instead of being kept from a
        // snapshot, which drops the sample record. Local-access visibility is recomputed from the
        // locked target and is false when no target is locked.
        _printerManagerCapabilities = _printerManager.GetManagerCapabilities();
        IsWpcpLocalAccessVisible = LockedPrintTarget?.Selection.Protocol
            == BelrarenProtocolKind.WpcpV2;
        // The flag is cleared last, so the next seeding takes a new snapshot.
        _debugDeviceDocumentationSeeded = false;
    }

    /// <summary>
    /// Undoes any debug presentation. Checks that depend on DebugPresentationName run first, while
    /// the name and IsDebugPresentationActive still hold. General restores, dialog closing and the
    /// runtime defaults follow, and the name and flag are cleared only at the end.
    /// </summary>
    private void ResetDebugPresentationState(bool navigateToTestPage)
    {
        RestoreDebugPrinterConnection();
        // The ordinal prefix match covers every quick-print presentation whose name starts with
        // this prefix.
        if (IsDebugPresentationActive
            && DebugPresentationName.StartsWith("quick-print-v6-", StringComparison.Ordinal))
        {
            _quickPrintWizard.SubmissionFailed();
            HideDebugSlicingOperationPresentation();
            _quickPrintSlicingHost = false;
            CancelQuickPrintChecks();
            SendDialogPhase = SendDialogPhase.Compose;
            SetDispatchStatusText("QuickPrint.PreviewHint");
        }
        RestoreFourthAuditPresentation();
        if (IsDebugPresentationActive && DebugPresentationName == "slice-failed")
        {
            ClearSlicingFailurePresentation();
        }
        if (IsDebugPresentationActive
            && DebugPresentationName.StartsWith("slicing-operation-", StringComparison.Ordinal))
        {
            HideDebugSlicingOperationPresentation();
        }
        if (IsDebugPresentationActive && DebugPresentationName == "quick-print-checks")
        {
            _quickPrintGeometry = null;
            _quickPrintGeometryFailed = false;
            QuickPrintChecks.Clear();
        }
        // The saved workspace and the array-editor flag are restored, and the snapshot is then set
        // to null, so a later reset skips this step.
        if (_thirdAuditOriginalSnapshot is { } originalSnapshot)
        {
            WorkspaceSnapshot = originalSnapshot;
            IsWorkspaceArrayEditorOpen = _thirdAuditArrayEditorWasOpen;
            _thirdAuditOriginalSnapshot = null;
        }
        RestoreDebugPrintPreparationChecks();
        RestoreDebugSlicingPaintPresentation();
        RestoreDebugParameterPresetPresentation();
        RestoreDebugOnlineTemplateRuntimePresentation();
        RestoreDebugModelingTaskPresentation();
        if (IsDebugPresentationActive && DebugPresentationName == "cad-long-copy")
        {
            CadEditor.ResetDynamicLocalizationFixture();
        }
        RestoreDebugAccountRuntimeState();
        RestoreDebugApplicationSettingsState();
        RestoreDebugDesktopUpdateState();
        // This runs after the other restores and puts back device files, logs, jobs and printers
        // when a device sample was shown.
        RestoreDebugDeviceDocumentationState();

        // Every dialog and notification flag is forced closed, whichever presentation opened it.
        IsModeSelectionVisible = false;
        IsLoginDialogOpen = false;
        IsSendDialogOpen = false;
        IsQueueJobSendFlow = false;
        IsSendConnectionChooserVisible = true;
        IsSendTechnicalDetailsVisible = false;
        IsSendPreflightPassed = false;
        HasSendBlockingChecks = false;
        HasSendWarningChecks = false;
        SendBlockingChecks.Clear();
        SendWarningChecks.Clear();
        IsFailureDiagnosisOpen = false;
        IsFailureDiagnosisSuggestionVisible = false;
        IsStopPrinterConfirmationOpen = false;
        IsStopPrinterConfirmationPending = false;
        CloseDeviceFileDeleteConfirmation();
        DismissDeviceFileFeedback();
        IsWorkspaceLoading = false;
        IsSliceStatusNotificationVisible = false;
        IsSliceStatusNotificationMinimized = false;
        IsBusy = false;
        ProgressPercent = 0;
        // A suspended quick-print session is exited too, not only an active one.
        if (IsQuickPrintActive || _quickPrintSuspended)
        {
            ExitQuickPrint();
        }

        // The runtime state goes back to unknown. The snapshot is nulled before
        // RefreshDeviceRuntimeMeasurements, so the measurements show no data.
        _lastDeviceRuntimeState = BelrarenPrinterState.Unknown;
        ResetDeviceDiagnostics();
        _deviceControlCapabilities = PrinterControlCapabilities.None;
        IsDeviceRuntimeAvailable = false;
        DeviceRuntimeStatusText = "锁定设备后将自动刷新只读运行状态";
        DeviceRuntimeFileName = null;
        _lastDeviceRuntimeSnapshot = null;
        RefreshDeviceRuntimeMeasurements();
        DeviceRemainingText = "剩余时间：—";
        DeviceRuntimeProgressPercent = 0;
        DeviceControlStatusText = "锁定设备并刷新状态后开放受支持的安全控制";
        NotifyDeviceControlState();
        DebugPresentationName = string.Empty;
        IsDebugPresentationActive = false;
        // Only callers that ask for it are sent back to the test page; otherwise the current page
        // stays.
        if (navigateToTestPage)
        {
            ApplyNavigationState("test");
        }
    }
}
