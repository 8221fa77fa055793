/*
 * Handles the main window's quick-print and USB print flow. This covers picking a model (the
 * latest local file or a gallery item, downloaded when needed), running preflight checks against
 * the chosen printer, and acknowledging or stopping device tasks. It also holds nearby commands
 * for timelapse deletion, the Tina2c Wi-Fi scan, update gating and route activation.
 * Model-selection commands set _selectedModelFromDisk and the display name, then call
 * RunQuickPrintChecksAsync, which copies that path into ActiveModelPath and reports staged
 * progress under a slicing operation token. Print completion runs AcknowledgeUsbPrintResult, then
 * TryCompleteAcknowledgedPrintFlow, then a background acknowledgement, then
 * CompleteAcknowledgedPrintFlow, all sharing _latestUsbTask and _pendingAcknowledgementTaskId.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Markup.Xaml.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.i18n;
using Brinelor.Desktop.App.Window;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Jobs.Models;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Accounts.Auth;
using Brinelor.Desktop.Accounts.Memberships;
using Brinelor.Desktop.Accounts.CloudApi;
using Brinelor.Desktop.Accounts.GalleryApi;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Progress goes two ways: the percent is written straight to ProgressPercent, and the whole
    /// value is passed to SetDispatchProgress.
    /// </summary>
    private void HandleDevicePrintDispatchProgress(PrintDispatchProgress value)
    {
        ProgressPercent = value.Percent;
        SetDispatchProgress(value);
    }

    /// <summary>
    /// Starts quick print from the most recent local model. A blank or missing path stops with a
    /// status message. Having no automatic or candidate printer stops with a result summary.
    /// Otherwise the full preflight run follows.
    /// </summary>
    [RelayCommand]
    private async Task StartQuickPrintWithSampleAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(HomeLatestModelPath) || !File.Exists(HomeLatestModelPath))
        {
            StatusText = T("QuickPrint.NoLocalModel");
            return;
        }

        _selectedModelFromDisk = HomeLatestModelPath;
        // The display name comes from the matching recent-model entry, with paths compared
        // case-insensitively. If none matches it falls back to the bare file name, so
        // "C:\models\cube.stl" becomes "cube".
        SelectedModelDisplayName = HomeRecentModels.FirstOrDefault(item => string.Equals(item.Path, HomeLatestModelPath, StringComparison.OrdinalIgnoreCase))?.Name
            ?? Path.GetFileNameWithoutExtension(HomeLatestModelPath);
        UpdateSelectedModelVisualPreview();
        CloseQuickPrintSelectorPopover();
        // The automatic printer takes precedence over the candidate. SyncQuickPrintSelectionState
        // must follow every assignment so dependent selection state matches.
        SelectedQuickPrintPrinter = _automaticQuickPrintPrinter ?? CandidateSelectedPrinter;
        SyncQuickPrintSelectionState();
        if (SelectedQuickPrintPrinter is null)
        {
            QuickPrintResultSummary = T("QuickPrint.NoPrinter");
            return;
        }

        await RunQuickPrintChecksAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task RefreshQuickPrintPrintersAsync(CancellationToken cancellationToken)
    {
        // The workspace refresh (not forced) and the catalog refresh both finish before the
        // printer is re-chosen, so the choice reads values produced by both.
        await RefreshHomeWorkspaceAsync(force: false, cancellationToken);
        await RefreshQuickPrintBrowseCatalogAsync(cancellationToken);
        SelectedQuickPrintPrinter = _automaticQuickPrintPrinter ?? CandidateSelectedPrinter;
        SyncQuickPrintSelectionState();
    }

    /// <summary>
    /// A non-null candidate is always accepted. A null argument is accepted only when an automatic
    /// or candidate printer exists to fall back on.
    /// </summary>
    private bool CanSelectQuickPrintPrinter(QuickPrintPrinterCandidate? candidate)
    {
        if (candidate is not null)
        {
            return true;
        }

        return _automaticQuickPrintPrinter is not null || CandidateSelectedPrinter is not null;
    }

    /// <summary>
    /// Selects a gallery card for quick print. An installed item whose file resolves on disk is
    /// used directly. Otherwise the item must be downloadable with a non-blank URL, and it is
    /// downloaded and converted first. A null item only closes the popover.
    /// </summary>
    [RelayCommand]
    private async Task SelectQuickPrintGalleryModelAsync(DesktopGalleryCardViewModel? item, CancellationToken cancellationToken)
    {
        if (item is null)
        {
            CloseQuickPrintSelectorPopover();
            return;
        }

        if (item.IsInstalled)
        {
            var installedPath = ResolveInstalledModelPath(item);
            // An installed item whose resolved file is missing does not fail here; it falls
            // through to the download path below.
            if (!string.IsNullOrWhiteSpace(installedPath) && File.Exists(installedPath))
            {
                _selectedModelFromDisk = installedPath;
                SelectedModelDisplayName = SelectedModelLabel(installedPath);
                UpdateSelectedModelVisualPreview();
                CloseQuickPrintSelectorPopover();
                StatusText = T("QuickPrint.ModelSelected");
                LogService.Info($"Quick Print selected installed gallery model: {installedPath}");
                await RunQuickPrintChecksAsync(cancellationToken);
                return;
            }
        }

        if (!item.CanDownload || string.IsNullOrWhiteSpace(item.DownloadRequest?.DownloadUrl))
        {
            CloseQuickPrintSelectorPopover();
            // When the item can't be downloaded, its ActionLabel becomes the status text.
            StatusText = item.ActionLabel;
            return;
        }

        // On failure only the popover closes. On success the returned path becomes the selected
        // model file.
        var result = await DownloadAndConvertGalleryModelAsync(item);
        if (!result.Success)
        {
            CloseQuickPrintSelectorPopover();
            return;
        }

        _selectedModelFromDisk = result.Path;
        SelectedModelDisplayName = item.Name;
        UpdateSelectedModelVisualPreview();
        await LoadGalleryPageAsync();
        CloseQuickPrintSelectorPopover();
        StatusText = T("QuickPrint.ModelSelected");
        LogService.Info($"Quick Print selected gallery model: {result.Path}");
        await RunQuickPrintChecksAsync(cancellationToken);
    }

    /// <summary>
    /// Runs the full preflight for the selected model. It first resets earlier execution results.
    /// Under a slicing operation token it then loads texture candidates and the visual preview,
    /// checks preflight while the device state is read, runs centering and orientation, re-syncs
    /// the printer and builds the log. Progress moves through 6, 18, 30 and 40 before the final
    /// value.
    /// </summary>
    [RelayCommand]
    private async Task RunQuickPrintChecksAsync(CancellationToken cancellationToken)
    {
        BeginQuickPrintFlow();
        QuickPrintExecutionLog = "正在检查打印机...";
        QuickPrintResultSummary = QuickPrintExecutionLog;
        ExecutionWarningSummary = string.Empty;
        LastExecutionAt = null;
        IsQuickPrintPreflightPassed = false;
        HasSlicedResult = false;
        LastExecutionDurationSeconds = 0;
        LastExecutionWeightGrams = 0;
        LastExecutionFilamentMeters = 0;
        // ActiveModelPath can be null here. In that case the preview load below is skipped and the
        // stats are updated with a null visual.
        ActiveModelPath = _selectedModelFromDisk;
        StatusText = T("Design.Status.CheckingPreflight");
        // The returned token, not the command token, drives every await below and the cancellation
        // filter. FinishSlicingOperation in the finally block receives it, so it runs after
        // success, cancellation or failure.
        var operationToken = BeginSlicingOperation(cancellationToken);
        EnqueueSlicingProgress(6, T("Design.Status.CheckingPreflight"), complete: false, publishTimelineProgress: false);
        try
        {
            ModelTextureEntryCandidates.Clear();
            SelectedModelTextureEntry = null;
            await LoadModelTextureEntryCandidatesAsync(ActiveModelPath, operationToken);
            // The preview load runs on a thread-pool thread with the operation token.
            var visual = ActiveModelPath is null ? null : await Task.Run(() => _workspacePreview.LoadVisualPreview(ActiveModelPath), operationToken);
            UpdateModelStats(ActiveModelPath, visual);
            // The first flag is true when the display name differs from the localized
            // select-printer text. The remaining values start at zero or null.
            QuickPrintRecommendation = new QuickPrintRecommendationViewModel(
                SelectedModelDisplayName != T("QuickPrint.SelectPrinter"),
                0,
                0,
                null,
                null);
            // The device-state read starts before the preflight checks and is awaited after them,
            // so the two can overlap.
            var deviceTask = ReadSelectedQuickPrintDeviceStateAsync(operationToken);
            QuickPrintPreflightChecks.Clear();
            await ApplyQuickPrintPreflightChecksAsync(operationToken);
            EnqueueSlicingProgress(18, T("Design.Status.CheckingPreflight"), complete: false, publishTimelineProgress: false);

            var deviceState = await deviceTask;
            // A null device state leaves the previous SelectedQuickPrintDeviceState in place.
            if (deviceState is not null)
            {
                SelectedQuickPrintDeviceState = deviceState;
            }

            EnqueueSlicingProgress(30, T("Design.Status.CheckingPreflight"), complete: false, publishTimelineProgress: false);

            await RunCenteringPreflightAsync(ActiveModelPath, operationToken);
            UpdateModelOrientationState(ActiveModelPath);
            var checks = BuildHomePrintChecks();
            EnqueueSlicingProgress(40, T("Design.Status.CheckingPreflight"), complete: false, publishTimelineProgress: false);
            var printer = _automaticQuickPrintPrinter ?? CandidateSelectedPrinter;
            SelectedQuickPrintPrinter = printer;
            SyncQuickPrintSelectionState();
            // This flag was reset to false at the top, so it is true here only if a preflight step
            // set it during this run.
            var canStart = IsQuickPrintPreflightPassed;
            FillCapabilityWarnings(CandidateCapability);
            ExecutionWarningSummary = QuickPrintWarnings.FirstOrDefault() ?? string.Empty;
            // A printer from the maintenance source adds the basic-mode note to the log.
            QuickPrintExecutionLog = BuildQuickPrintExecutionLog(canStart, printer is { SourceKind: HomePrinterSourceKind.Maintenance } ? T("QuickPrint.BasicMode") : null);
            QuickPrintResultSummary = QuickPrintExecutionLog;
            // The panel is expanded only when the checks did not pass.
            IsQuickPrintExpanded = !canStart;
            StatusText = canStart ? QuickPrintResultSummary : T("Home.QuickPrint.FixRequired");
            var passed = QuickPrintPreflightChecks.Count(check => check.IsPassed);
            // When every check passed, progress is 100 and marked complete; an empty check list
            // also counts as complete, since 0 >= 0. Otherwise progress is 40 plus 12 per passed
            // check, capped at 100. For example, 2 of 5 passed gives 64, not complete.
            EnqueueSlicingProgress(passed >= QuickPrintPreflightChecks.Count ? 100 : Math.Min(100, 40 + passed * 12), T("Design.Status.AnalyzeComplete"), complete: passed >= QuickPrintPreflightChecks.Count);
        }
        catch (OperationCanceledException) when (operationToken.IsCancellationRequested)
        {
            // Only cancellation of the operation token lands here. Any other exception propagates
            // after the finally block runs.
            EnqueueSlicingProgress(100, T("Design.Status.SliceCanceled"), complete: true);
            StatusText = T("Design.Status.SliceCanceled");
        }
        finally
        {
            FinishSlicingOperation(operationToken);
        }
    }

    /// <summary>
    /// Reruns only the preflight checks. There is no model reload, texture load, centering or
    /// progress reporting. Unlike the full run, the panel is always expanded afterwards.
    /// </summary>
    [RelayCommand]
    private async Task RefreshQuickPrintPreflightAsync(CancellationToken cancellationToken)
    {
        QuickPrintPreflightChecks.Clear();
        QuickPrintResultSummary = T("QuickPrint.Loading");
        ExecutionWarningSummary = string.Empty;
        LastExecutionAt = null;
        IsQuickPrintPreflightPassed = false;
        try
        {
            await ApplyQuickPrintPreflightChecksAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns silently, leaving the checks cleared and the summary at the
            // loading text.
            return;
        }

        var printer = _automaticQuickPrintPrinter ?? CandidateSelectedPrinter;
        SelectedQuickPrintPrinter = printer;
        SyncQuickPrintSelectionState();
        var canStart = IsQuickPrintPreflightPassed;
        FillCapabilityWarnings(CandidateCapability);
        ExecutionWarningSummary = QuickPrintWarnings.FirstOrDefault() ?? string.Empty;
        QuickPrintResultSummary = BuildQuickPrintExecutionLog(canStart, printer is { SourceKind: HomePrinterSourceKind.Maintenance } ? T("QuickPrint.BasicMode") : null);
        IsQuickPrintExpanded = true;
        StatusText = canStart ? T("HomePrintSurface.Preflight.Complete") : T("Home.QuickPrint.FixRequired");
    }

    /// <summary>
    /// Cancels the current operation source if one exists. It reports 100% and the canceled status
    /// at once, without waiting for the operation to stop.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancelSlicingOperation))]
    private void CancelSlicingOperation()
    {
        LogService.Warning("Slicing cancellation requested.");
        _slicingOperationCancellationSource?.Cancel();
        EnqueueSlicingProgress(100, T("Design.Status.SliceCanceled"), complete: true);
        StatusText = T("Design.Status.SliceCanceled");
    }

    [RelayCommand]
    private void CancelTimelapseDownload()
    {
        LogService.Warning("Timelapse download cancellation requested.");
        _timelapseDownloadCancellationSource?.Cancel();
        StatusText = T("History.Timelapse.DownloadCanceled");
    }

    /// <summary>
    /// Deletes the video whose id an earlier request stored. The id is cleared before any await, so
    /// a repeated confirmation returns early. If the video is no longer listed, the stored id is
    /// dropped and the list is refreshed instead.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDeleteTimelapseVideoAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_requestedTimelapseVideoDeletionId))
        {
            return;
        }

        // Ids are compared ordinally, so matching is case-sensitive.
        var video = ManagedTimelapseVideos.FirstOrDefault(item => string.Equals(item.Id, _requestedTimelapseVideoDeletionId, StringComparison.Ordinal));
        if (video is null)
        {
            _requestedTimelapseVideoDeletionId = null;
            HistoryActionStatus = T("History.Timelapse.DeleteStale");
            await RefreshTimelapseVideosAsync(cancellationToken);
            return;
        }

        _requestedTimelapseVideoDeletionId = null;
        HistoryActionStatus = T("History.Timelapse.Deleting", video.FileName);
        try
        {
            // The local list is changed only after the gateway delete succeeds. Hotspots and the
            // summary are rebuilt from the updated list, and the status count is read after
            // removal.
            await _deviceGatewayClient.DeleteTimelapseVideoAsync(video.Id, cancellationToken);
            ManagedTimelapseVideos.Remove(video);
            RebuildTimelapseHotspots();
            NotifyTimelapseVideoSummaryChanged();
            HistoryActionStatus = T("History.Timelapse.DeleteDone", video.FileName);
            StatusText = T("History.Timelapse.Status", ManagedTimelapseVideos.Count, TimelapseHotspotCount);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Besides caller cancellation, only HTTP and timeout failures are handled; other
            // exceptions propagate from the command.
            HistoryActionStatus = T("History.Timelapse.DeleteCanceled", video.FileName);
        }
        catch (HttpRequestException exception)
        {
            HistoryActionStatus = T("History.Timelapse.DeleteOffline", video.FileName, exception.Message);
            StatusText = T("History.Timelapse.DeleteNeedsOnline");
        }
        catch (TimeoutException exception)
        {
            HistoryActionStatus = T("History.Timelapse.DeleteTimeout", video.FileName, exception.Message);
            StatusText = T("History.Timelapse.DeleteNeedsOnline");
        }
    }

    /// <summary>
    /// Scans for Tina2c Wi-Fi networks under two timers linked to the command token. The scan's own
    /// token cancels after 1.5 s, and a separate delay ends after 3 s. A timeout, an empty result
    /// or any non-caller failure switches to the fallback scan with a message. IsTina2cScanning is
    /// cleared in every case.
    /// </summary>
    [RelayCommand]
    private async Task ScanTina2cWifiAsync(CancellationToken cancellationToken)
    {
        IsTina2cScanning = true;
        ClearTina2cScan();
        Tina2cUiStatus = 2;
        RefreshTina2cDerivedState();
        Tina2cScanMessage = null;
        StatusText = T("VisualRedesign.Tina2cPrepare.Scanning");

        try
        {
            using var scanCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            scanCancellationSource.CancelAfter(TimeSpan.FromSeconds(1.5d));
            var task = _tina2cWifiService.ScanAsync(scanCancellationSource.Token);
            using var delayCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            delayCancellationSource.CancelAfter(TimeSpan.FromSeconds(3));
            // The infinite delay ends only when its 3 s token fires. If that task wins, the scan
            // counts as timed out. If ScanAsync honours the 1.5 s token, the scan task usually
            // finishes first. Its cancellation then surfaces at the await below and reaches the
            // general catch, because the caller token is not canceled.
            var completed = await Task.WhenAny(task, Task.Delay(Timeout.InfiniteTimeSpan, delayCancellationSource.Token));
            if (completed != task)
            {
                // On caller cancellation the method returns without a fallback; the finally block
                // still clears the scanning flag.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                scanCancellationSource.Cancel();
                await UseFallbackTina2cScanAsync($"{T("VisualRedesign.Tina2cPrepare.ScanFailed")}: scan timed out.");
                return;
            }

            var discovered = await task;
            if (discovered.Count == 0)
            {
                await UseFallbackTina2cScanAsync(T("VisualRedesign.Tina2cPrepare.Empty"));
                return;
            }

            MarkReachableTina2cDevices(discovered);
            AddOrUpdateTina2cNetworks(discovered);
            // Keeps the current selection if there is one. Otherwise it picks the first reachable
            // network, then the first network, and null when the list is empty.
            SelectTina2cNetwork(SelectedTina2cNetwork ?? Tina2cAvailableNetworks.FirstOrDefault(item => item.IsReachable) ?? Tina2cAvailableNetworks.FirstOrDefault());
            Tina2cScanMessage = T("VisualRedesign.Tina2cPrepare.Found") + $": {Tina2cAvailableNetworks.Count}";
            StatusText = T("VisualRedesign.Tina2cPrepare.Found") + $": {Tina2cAvailableNetworks.Count}";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            await UseFallbackTina2cScanAsync($"{T("VisualRedesign.Tina2cPrepare.ScanFailed")}: {exception.Message}");
        }
        finally
        {
            IsTina2cScanning = false;
        }
    }

    /// <summary>
    /// Upgrading is allowed when the gate is not blocked, or when it is blocked only because the
    /// network is unavailable.
    /// </summary>
    private bool CanUpgradeDesktop => CanUseDesktopUpdateActions || _updateGate.BlockCode is UpdateBlockCode.NetworkUnavailable;

    [RelayCommand]
    private void DismissDesktopUpdate()
    {
        // Does nothing when the modal is already hidden, so the dismissed status is not reported
        // twice.
        if (_updateGate.IsModalHidden)
        {
            return;
        }

        // The gate is replaced by a new value rather than changed in place, so the aliases must be
        // synced afterwards.
        _updateGate = _updateGate.HideAsDismissedOrPostponed();
        SyncUpdateGateAliases();
        StatusText = T("Update.Modal.Dismissed");
    }

    [RelayCommand(CanExecute = nameof(CanUseDesktopUpdateActions))]
    private async Task CheckForDesktopUpdatesAsync(CancellationToken cancellationToken)
    {
        // Delegates to the overload and asks it to open the update manager if the check fails.
        await CheckForDesktopUpdatesAsync(cancellationToken, openManagerWhenCheckFails: true);
    }

    private bool CanUseDesktopUpdateActions => !_updateGate.IsBlocked;

    [RelayCommand]
    private void ShowUsbPrintDetails()
    {
        UsbPrintDetailsVisible = true;
        LogService.Info("USB print details expanded (read-only status).");
    }

    [RelayCommand]
    private void HideUsbPrintDetails()
    {
        UsbPrintDetailsVisible = false;
    }

    /// <summary>
    /// Acts only when the latest USB task is in an acknowledgeable state. It stores the task id for
    /// both acknowledgement and the timelapse refresh and saves a "name - state" summary.
    /// TryCompleteAcknowledgedPrintFlow runs either way, so an acknowledgement left pending earlier
    /// can still go ahead.
    /// </summary>
    [RelayCommand]
    private void AcknowledgeUsbPrintResult()
    {
        if (_latestUsbTask is not null && UsbTaskStateCanBeAcknowledged(_latestUsbTask.State))
        {
            var message = $"{SelectedModelDisplayName} - {_latestUsbTask.State}";
            _pendingAcknowledgementTaskId = _latestUsbTask.TaskId;
            _pendingTimelapseRefreshTaskId = _latestUsbTask.TaskId;
            PersistHomeLastPrintResult(message);
            ConfirmActivePrintFinished(_latestUsbTask.State);
        }

        TryCompleteAcknowledgedPrintFlow();
    }

    /// <summary>
    /// With no cached task but a non-empty dispatch task id, the status is fetched first.
    /// Cancellation is ignored and other errors go to the status text. If a task is known
    /// afterwards, the tasks page opens; otherwise the hint shows the raw execution status.
    /// </summary>
    [RelayCommand]
    private async Task ViewPrintStatusAsync()
    {
        var task = _latestUsbTask;
        if (task is null && TaskDispatchService.TaskId is { Length: > 0 } taskId)
        {
            try
            {
                await RefreshUsbTaskStatusAsync(taskId, showOfflineMessage: true);
                task = _latestUsbTask;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                StatusText = $"Print status unavailable: {exception.Message}";
            }
        }

        if (task is not null)
        {
            SelectPage("任务");
            StatusText = T("QuickPrint.Dispatch.ViewStatusHint", task.State);
            return;
        }

        StatusText = T("QuickPrint.Dispatch.ViewStatusHint", _usbPrintExecutionStatus);
    }

    [RelayCommand]
    private void RequestUsbStop()
    {
        // The stop confirmation appears only while a print is running and the status is neither
        // acknowledgeable nor terminal. Otherwise the current-job fallback message is shown.
        if (!IsUsbPrintRunning || UsbTaskStateCanBeAcknowledged(_usbPrintExecutionStatus) || IsDevicePrintTerminalState(_usbPrintExecutionStatus))
        {
            StatusText = DeviceApiMessages.CurrentJobFallback;
            return;
        }

        UsbStopConfirmationVisible = true;
    }

    [RelayCommand]
    private void DismissUsbStop()
    {
        UsbStopConfirmationVisible = false;
    }

    /// <summary>
    /// Clears every running and pending print field, stops the timer and shows the result panel
    /// with change-printer and acknowledge choices. The summary differs depending on whether a
    /// latest task is known. Clearing _pendingAcknowledgementTaskId makes a later
    /// TryCompleteAcknowledgedPrintFlow return false.
    /// </summary>
    private void ShowUsbPrintDisconnectedRecovery()
    {
        IsUsbPrintRunning = false;
        _isDevicePrintAccepted = false;
        _isStartingUsbPrint = false;
        ActiveDeviceTaskId = null;
        ActiveDeviceTaskJobId = null;
        _pendingAcknowledgementTaskId = null;
        _pendingTimelapseRefreshTaskId = null;
        IsUsbPrintAwaitingPrinter = false;
        UsbPrintGcodeHeaderSummary = "device disconnected";
        UpdateUsbPrintSlicerSummary();
        UpdateUsbPrintIdentitySummary();
        UpdateUsbPrintElapsed();
        StopUsbPrintTimer();
        UsbPrintResultVisible = true;
        UsbPrintResultSummary = _latestUsbTask is null
            ? DeviceApiMessages.TinaDisconnected
            : DeviceApiMessages.TinaConnectedOpening;
        UsbPrintResultChoiceLabel = T("UsbPrint.Result.ChangePrinterAndStart");
        UsbPrintResultSecondaryChoiceLabel = T("UsbPrint.Result.Acknowledge");
        QuickPrintResultSummary = UsbPrintResultSummary;
        SyncActivePrintProjection();
    }

    private void ClearUsbPrintDisconnectedRecoveryForrFreshStart()
    {
    }

    /// <summary>
    /// Returns false without acting when a print is running, there is no latest task, or no
    /// acknowledgement is pending. It also returns false, logged as deferred, when the dispatch
    /// service says the task can't be acknowledged yet. True means the acknowledgement was started,
    /// not that it finished.
    /// </summary>
    private bool TryCompleteAcknowledgedPrintFlow()
    {
        if (IsUsbPrintRunning
            || _latestUsbTask is null
            || string.IsNullOrWhiteSpace(_pendingAcknowledgementTaskId))
        {
            return false;
        }

        var task = _latestUsbTask;
        var canAcknowledge = TaskDispatchService.CanAcknowledgeTask(task);
        var result = PrinterUploadAcceptance.SummarizeTaskState(task.State, canAcknowledge);
        if (!canAcknowledge)
        {
            LogService.Info($"Deferred acknowledgement for task {task.TaskId}; state {result.ClosureSummary} is not terminal.");
            return false;
        }

        var taskId = task.TaskId;
        UsbPrintGcodeHeaderSummary = result.PrimaryStatus;

        // Runs in the background; the called method handles its own dispatch-service failures.
        _ = AcknowledgeTaskAndCompleteFlowAsync(taskId, task.OperationId);

        return true;
    }

    /// <summary>
    /// The pending id is cleared and the flow completed only after the service accepts the
    /// acknowledgement. On a TaskDispatchServiceException the pending id stays set and only the
    /// summary shows the failure. Other exception types leave the discarded task faulted.
    /// </summary>
    private async Task AcknowledgeTaskAndCompleteFlowAsync(string taskId, string operationId)
    {
        try
        {
            await TaskDispatchService.AcknowledgeResultAsync(taskId, operationId);
            _pendingAcknowledgementTaskId = null;
            CompleteAcknowledgedPrintFlow();
        }
        catch (Brinelor.Desktop.Jobs.TaskDispatchServiceException exception)
        {
            LogService.Info($"Task acknowledge failed: {exception.Status} - {exception.Message}");
            QuickPrintResultSummary = $"Acknowledge failed: {exception.Message}";
        }
    }

    /// <summary>
    /// Does nothing while a print is running. Otherwise it clears the pending and current-task
    /// state, closes the request scope, starts the background refreshes and picks a follow-up. A
    /// known task id leads to the completion prompt. An accepted or "printing" status requests the
    /// device prompt. Any other unsuccessful status stops the timer and resets the tracker.
    /// </summary>
    private void CompleteAcknowledgedPrintFlow()
    {
        if (IsUsbPrintRunning)
        {
            return;
        }

        // The completed id falls back to the timelapse-refresh id when no latest task is cached.
        var completedTaskId = _latestUsbTask?.TaskId ?? _pendingTimelapseRefreshTaskId;
        if (_latestUsbTask is not null)
        {
            ApplyHomeRecentTaskItem(_latestUsbTask);
            UsbTaskDetailTitle = $"{SelectedModelDisplayName} - {_latestUsbTask.State}";
        }

        _pendingAcknowledgementTaskId = null;
        HasCurrentDeviceTask = false;
        CloseDevicePrintRequestScope();
        // Once this is cleared, RetryUsbPrint reports that sliced G-code is needed instead of
        // resending.
        _slicedGcodeSavedPath = null;
        QuickPrintExecutionLog = QuickPrintResultSummary;
        _ = RefreshOperationAuditPreviewAsync();
        RefreshHomeDesignTasks();
        _ = RefreshPostPrintTimelapseIfReadyAsync();
        if (!string.IsNullOrWhiteSpace(completedTaskId))
        {
            _ = ConfirmPrintCompletionPromptAsync(completedTaskId, _usbPrintExecutionStatus);
        }
        else if (IsDevicePrintAcceptedState(_usbPrintExecutionStatus)
            || string.Equals(_usbPrintExecutionStatus, "printing", StringComparison.OrdinalIgnoreCase))
        {
            RequestDeviceCompletionPrompt();
        }
        else if (!IsSuccessfulDevicePrintState(_usbPrintExecutionStatus))
        {
            StopUsbPrintTimer();
            _activePrintCompletionTracker.Reset();
        }
    }

    /// <summary>
    /// Resends the saved G-code only if its path is set and the file exists. Otherwise it shows the
    /// need-sliced-G-code status and ends the result view.
    /// </summary>
    private void RetryUsbPrint()
    {
        if (string.IsNullOrWhiteSpace(_slicedGcodeSavedPath) || !File.Exists(_slicedGcodeSavedPath))
        {
            StatusText = T("UsbPrint.Status.NeedSlicedGcode");
            QuickPrintResultSummary = StatusText;
            FinishUsbPrintAfterResult();
            return;
        }

        _ = RunUsbPrintAsync(new HomePrintRequest("df2"), _slicedGcodeSavedPath);
    }

    /// <summary>
    /// Picks a printer for automatic handoff from the loaded printers, or from an empty list if
    /// none are loaded yet, then restarts the quick-print flow.
    /// </summary>
    private void RetrySliceAfterUsbResult()
    {
        ClearUsbPrintDisconnectedRecoveryForrFreshStart();
        SelectedQuickPrintPrinter = SelectHomePrinterForAutomaticHandoff(_printersLoaded ? _printers : [], skipCrealitySmartServices: false);
        BeginQuickPrintFlow();
        StatusText = T("UsbPrint.Status.ResultReset");
    }

    /// <summary>
    /// Restarts the flow and opens the printer picker. The summary and warning both ask the user to
    /// choose a printer.
    /// </summary>
    private void ChangePrinterAfterUsbResult()
    {
        ClearUsbPrintDisconnectedRecoveryForrFreshStart();
        BeginQuickPrintFlow();
        StatusText = T("UsbPrint.Status.ResultReset");
        OpenQuickPrintPrinterPopover();
        QuickPrintResultSummary = T("QuickPrint.SelectPrinter");
        ExecutionWarningSummary = T("QuickPrint.SelectPrinter");
    }

    /// <summary>
    /// Stops the active device task. It needs a task id and a running print. The sequence is
    /// cancel, then refresh status; a failure in either is only reported.
    /// OperationCanceledException is rethrown after UsbStopInProgress is reset. After a reported
    /// failure, execution still reaches the state check below.
    /// </summary>
    private async Task StopCurrentUsbPrintAsync()
    {
        UsbStopConfirmationVisible = false;
        var stopTaskId = ActiveDeviceTaskId;
        if (string.IsNullOrWhiteSpace(stopTaskId) || !IsUsbPrintRunning)
        {
            StatusText = DeviceApiMessages.CurrentJobFallback;
            return;
        }

        UsbStopInProgress = true;
        QuickPrintResultSummary = "Stopping print...";
        try
        {
            await TaskDispatchService.CancelAsync(stopTaskId);
            await RefreshUsbTaskStatusAsync(stopTaskId, showOfflineMessage: true);
            QuickPrintResultSummary = T("UsbPrint.Status.Stopped");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            LogService.Info($"Task cancel failed: {exception.Message}");
            StatusText = $"Task cancel failed: {exception.Message}";
        }
        finally
        {
            UsbStopInProgress = false;
        }

        // The latest task state is checked first, then the execution status. A state needing
        // attention shows disconnected recovery instead of the stopped result.
        if (UsbTaskStatusNeedsAttention(_latestUsbTask?.State ?? _usbPrintExecutionStatus))
        {
            ShowUsbPrintDisconnectedRecovery();
            return;
        }

        IsUsbPrintRunning = false;
        UsbPrintResultVisible = true;
        UsbPrintResultSummary = QuickPrintResultSummary;
        UsbPrintResultChoiceLabel = T("UsbPrint.Result.StopChoice");
        UsbPrintResultSecondaryChoiceLabel = string.Empty;
        StatusText = T("UsbPrint.Status.Stopped");
        MarkTaskStopped(stopTaskId, new UserRequestedTaskStopException());
        InvalidateCurrentDeviceTaskPoll();
        _ = RefreshOperationAuditPreviewAsync();
        RefreshHomeDesignTasks();
        _ = ConfirmPrintCompletionPromptAsync(stopTaskId, _usbPrintExecutionStatus);
    }

    private void MarkTaskStopped(string taskId, Brinelor.Desktop.Devices.PrintDispatchExecutionStoppedException exception)
    {
        return;
    }

    /// <summary>
    /// Starts and then cancels the home route activation, so navigation records a cancellation with
    /// the loading-cancelled reason.
    /// </summary>
    private async Task CancelWorkspaceLoadingAsync()
    {
        BeginRouteActivation("home");
        await CancelRouteActivationAsync("home", T("Shell.LoadingCancelled"));
    }

    /// <summary>
    /// Every activation change is logged and followed by ApplyNavigationContractShell, which keeps
    /// the shell in step with FragmentNavigation.
    /// </summary>
    private void BeginRouteActivation(string routeKey)
    {
        FragmentNavigation.BeginRouteActivation(routeKey);
        LogService.Info($"route activation started: {routeKey}");
        ApplyNavigationContractShell();
    }

    private void CompleteRouteActivation(string routeKey)
    {
        FragmentNavigation.CompleteRouteActivation(routeKey);
        LogService.Info($"route activation completed: {routeKey}");
        ApplyNavigationContractShell();
    }

    private async Task CancelRouteActivationAsync(string routeKey, string reason)
    {
        await FragmentNavigation.CancelRouteActivationAsync(routeKey);
        // The reason is passed through the route-key normalizer before it is logged.
        LogService.Info($"route activation cancelled: key={routeKey}, reason={FragmentNavigation.NormalizeFragmentRouteKey(reason)}");
        ApplyNavigationContractShell();
    }

    /// <summary>
    /// Cancels, one after another, the fragment activations that leaving fromPageKey for toPageKey
    /// affects, and returns how many were cancelled. With none, it still reapplies the shell and
    /// returns 0.
    /// </summary>
    private async Task<int> CancelFragmentActivationsForNavigationAsync(string fromPageKey, string toPageKey)
    {
        var affectedRouteKeys = FragmentNavigation.PlanActivationCancellationKeys(fromPageKey, toPageKey);
        if (affectedRouteKeys.Count == 0)
        {
            ApplyNavigationContractShell();
            return 0;
        }

        foreach (var routeKey in affectedRouteKeys)
        {
            await FragmentNavigation.CancelRouteActivationAsync(routeKey);
        }

        LogService.Info($"route activation cancelled: fragmentKeys={string.Join(",", affectedRouteKeys)}, from={FragmentNavigation.NormalizeFragmentRouteKey(fromPageKey)}, to={FragmentNavigation.NormalizeFragmentRouteKey(toPageKey)}, reason=local_nav_leaves_current_fragment");
        ApplyNavigationContractShell();
        return affectedRouteKeys.Count;
    }

}
