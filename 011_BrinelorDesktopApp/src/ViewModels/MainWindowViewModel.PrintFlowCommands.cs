using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// The quick-print, USB-print, timelapse, desktop-update, failure-diagnosis and filament-start
/// members that the live flow calls or binds. MainWindowViewModel.EarlierFailureDiagnosisCommands.cs/.EarlierPrintFlowCommands.cs hold an earlier form of these
/// commands, written against a task-dispatch/update-gate/route-activation model no part has; the
/// members here follow the live state (quick-print wizard, UsbPrintControl, timelapse generation).
/// </summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// The delay is settable from inside the assembly, so the wait before refreshing timelapses
    /// after a print can be changed.
    /// </summary>
    internal static TimeSpan TimelapseRefreshDelayAfterPrint { get; set; } = TimeSpan.FromSeconds(5);

    private static readonly IReadOnlyList<SegmentedOption> DeviceJogStepOptions =
    [
        new("0.1", "DeviceJogStep01"),
        new("1", "DeviceJogStep1"),
        new("10", "DeviceJogStep10")
    ];
    private static readonly HashSet<string> DebugPreviewPageKeys = new(StringComparer.Ordinal)
    {
        "home",
        "library",
        "design",
        "cad-editor",
        "slice",
        "device",
        "queue",
        "history",
        "academy",
        "profile",
        "settings",
        "test"
    };
    private static readonly IReadOnlyList<Brinelor.Desktop.App.Controls.PpTabItem> s_designTemplateSourceOptions =
    [
        new Brinelor.Desktop.App.Controls.PpTabItem("本地", null, true, "Design.Hub.TemplateSource.Local", DesignTemplateSourceFilter.Local),
        new Brinelor.Desktop.App.Controls.PpTabItem("在线", null, true, "Design.Hub.TemplateSource.Online", DesignTemplateSourceFilter.Online)
    ];

    /// <summary>
    /// Starts a fresh quick print that loads the bundled sample model once a printer is chosen
    /// (SelectQuickPrintPrinterAsync reads the flag; IsQuickPrintSampleSelected shows it).
    /// </summary>
    [RelayCommand]
    private async Task StartQuickPrintWithSampleAsync(CancellationToken cancellationToken)
    {
        _quickPrintSuspended = false;
        _quickPrintUseBundledSample = true;
        _quickPrintWizard.Start();
        NotifyQuickPrintPresentation();
        await RefreshQuickPrintPrintersAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task RefreshQuickPrintPrintersAsync(CancellationToken cancellationToken)
    {
        await ScanDevicesAsync(cancellationToken);
        // The candidates are rebuilt after the refresh, so the choice reflects the reloaded
        // printers.
        RebuildQuickPrintPrinterCandidates();
        NotifyQuickPrintPresentation();
    }

    private bool CanSelectQuickPrintPrinter(QuickPrintPrinterCandidate? candidate)
    {
        // An explicit candidate is always accepted. A null candidate is accepted only when a
        // printer is already chosen.
        if (candidate is not null)
        {
            return true;
        }

        return _selectedQuickPrintPrinter is not null;
    }

    /// <summary>
    /// Analyses the selected model's geometry off the UI thread. Only the newest request publishes
    /// its result: a request replaced by a newer one (or by CancelQuickPrintChecks) returns without
    /// touching the checking state.
    /// </summary>
    [RelayCommand]
    private async Task RunQuickPrintChecksAsync(CancellationToken cancellationToken)
    {
        _quickPrintAnalysisRuns++;
        _quickPrintGeometry = null;
        _quickPrintGeometryFailed = false;
        QuickPrintChecks.Clear();
        IsQuickPrintChecking = true;
        NotifyQuickPrintPresentation();
        var analyze = _debugQuickPrintAnalysis
            ?? (token => Task.Run(() => _workspaceService.AnalyzeQuickPrintGeometry(cancellationToken: token), token));
        var outcome = await _quickPrintGeometrySession.RunAsync(analyze, cancellationToken);
        if (outcome is null)
        {
            return;
        }

        IsQuickPrintChecking = false;
        if (outcome.Analysis is { } analysis)
        {
            _quickPrintGeometry = analysis;
            // Geometry may switch support on for an overhang, unless the person already chose.
            if (_quickPrintSupportPreference.ShouldEnable(analysis.OverhangRegionCount > 0, SupportEnabled))
            {
                SupportEnabled = true;
            }
        }
        else if (!outcome.Cancelled)
        {
            _quickPrintGeometryFailed = true;
            Trace.TraceWarning("Quick print geometry analysis failed: {0}", outcome.Error);
        }

        RebuildQuickPrintChecks();
        NotifyQuickPrintPresentation();
    }

    [RelayCommand(CanExecute = nameof(CanCancelSlicingOperation))]
    private void CancelSlicingOperation()
    {
        Trace.TraceWarning("Slicing cancellation requested.");
        IsSlicingOperationCancelling = true;
        _slicingOperationCancellation?.Cancel();
        StatusText = T("Design.Status.SliceCanceled");
    }

    [RelayCommand]
    private async Task ConfirmDeleteTimelapseVideoAsync(CancellationToken cancellationToken)
    {
        // A confirm without a pending request, or while a delete runs, does nothing.
        if (_pendingTimelapseDelete is not { } pending || IsTimelapseDeleteBusy)
        {
            return;
        }

        var generation = _timelapseGeneration;
        var video = TimelapseVideos.FirstOrDefault(item => string.Equals(item.Name, pending.Name, StringComparison.Ordinal));
        // When the requested video is no longer in the list, the request is dropped and the list
        // reloaded instead of deleting.
        if (video is null)
        {
            CloseTimelapseDeleteConfirmation();
            SetTimelapseStatus(PpNoticeKind.Info, DesktopDisplayMessage.Resource("History.Timelapse.DeleteStale"));
            await RefreshTimelapseVideosAsync(cancellationToken);
            return;
        }

        IsTimelapseDeleteBusy = true;
        IsTimelapseBusy = true;
        SetTimelapseStatus(PpNoticeKind.Info, DesktopDisplayMessage.Resource("History.Timelapse.Deleting", video.Name));
        try
        {
            await _printerManager.DeleteTimelapseVideoAsync(video.Name, cancellationToken);
            // The video leaves the local list only after the printer confirms the delete.
            TimelapseVideos.Remove(video);
            NotifyTimelapseListState();
            SetTimelapseStatus(PpNoticeKind.Info, DesktopDisplayMessage.Resource("History.Timelapse.DeleteDone", video.Name));
            IsTimelapseDeleteBusy = false;
            CloseTimelapseDeleteConfirmation();
            await ReloadTimelapseVideosAsync(generation, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            SetTimelapseStatus(PpNoticeKind.Info, DesktopDisplayMessage.Resource("History.Timelapse.DeleteCanceled", video.Name));
        }
        catch (HttpRequestException exception)
        {
            SetTimelapseStatus(PpNoticeKind.Danger, DesktopDisplayMessage.Resource("History.Timelapse.DeleteOffline", video.Name, exception.Message));
            StatusText = T("History.Timelapse.DeleteNeedsOnline");
        }
        catch (TimeoutException exception)
        {
            SetTimelapseStatus(PpNoticeKind.Danger, DesktopDisplayMessage.Resource("History.Timelapse.DeleteTimeout", video.Name, exception.Message));
            StatusText = T("History.Timelapse.DeleteNeedsOnline");
        }
        finally
        {
            IsTimelapseDeleteBusy = false;
            if (generation == _timelapseGeneration)
            {
                IsTimelapseBusy = false;
            }
        }
    }

    /// <summary>
    /// Upgrading needs an offered update and no update operation already running.
    /// </summary>
    private bool CanUpgradeDesktop => CanUseDesktopUpdateActions && HasDesktopUpdateAvailable;

    [RelayCommand(CanExecute = nameof(CanUseDesktopUpdateActions))]
    private async Task CheckForDesktopUpdatesAsync(CancellationToken cancellationToken)
    {
        await CheckDesktopUpdatesCoreAsync(cancellationToken);
    }

    private bool CanUseDesktopUpdateActions => !IsDesktopUpdateBusy;

    [RelayCommand]
    private void ShowUsbPrintDetails()
    {
        IsUsbPrintDetailsOpen = true;
        Trace.TraceInformation("USB print details expanded (read-only status).");
    }

    [RelayCommand]
    private void HideUsbPrintDetails()
    {
        IsUsbPrintDetailsOpen = false;
    }

    /// <summary>
    /// The Done button of a finished USB print: the job leaves the home card and the details close.
    /// A print still running keeps its job.
    /// </summary>
    [RelayCommand]
    private void AcknowledgeUsbPrintResult()
    {
        if (IsUsbPrintActive)
        {
            return;
        }

        HasUsbPrintJob = false;
        IsUsbPrintDetailsOpen = false;
    }

    [RelayCommand]
    private void OpenFailureDiagnosis()
    {
        IsFailureDiagnosisOpen = true;
        // Opening the panel always restarts the flow at the symptom step.
        IsFailureDiagnosisSuggestionVisible = false;
    }

    /// <summary>
    /// Starts the selected filament operation with the selected material in two presses, as the
    /// start button's text tells: the first arms a ten-second confirmation (which
    /// ExpirePrinterFilamentConfirmationAsync lets lapse), a second inside it starts. An accepted
    /// operation is the one refresh and stop then follow.
    /// </summary>
    [RelayCommand]
    private async Task StartPrinterFilamentOperationAsync(CancellationToken cancellationToken)
    {
        if (!CanStartPrinterFilamentOperation
            || SelectedPrinterFilamentAction is not { } action
            || SelectedPrinterFilamentMaterial is not { } material)
        {
            return;
        }

        var operation = PrinterFilamentPresentation.Operation(action.Value);
        if (!IsPrinterFilamentConfirmationPending || DateTimeOffset.UtcNow > _printerFilamentConfirmationExpiresAt)
        {
            _printerFilamentConfirmationExpiresAt = DateTimeOffset.UtcNow.AddSeconds(10);
            IsPrinterFilamentConfirmationPending = true;
            SetPrinterFilamentStatus(DesktopDisplayMessage.Resource("Device.Filament.Runtime.ConfirmStart", operation));
            _ = ExpirePrinterFilamentConfirmationAsync(_printerFilamentConfirmationExpiresAt);
            return;
        }

        IsPrinterFilamentConfirmationPending = false;
        IsPrinterFilamentOperationBusy = true;
        SetPrinterFilamentStatus(DesktopDisplayMessage.Resource("Device.Filament.Runtime.Starting", operation));
        try
        {
            var result = await _printerManager.StartFilamentOperationAsync(action.Value, material.Value, cancellationToken);
            if (result.Accepted)
            {
                _activePrinterFilamentOperationId = result.OperationId;
            }
            SetPrinterFilamentStatus(result.Accepted
                ? DesktopDisplayMessage.Resource("Device.Filament.Runtime.StartAccepted", operation)
                : DesktopDisplayMessage.Resource("Device.Filament.Runtime.StartRejected", PrinterFilamentPresentation.Error(result.Error)));
        }
        catch (OperationCanceledException)
        {
            SetPrinterFilamentStatus(DesktopDisplayMessage.Resource("Device.Filament.Runtime.StartCancelled"));
        }
        catch (Exception exception)
        {
            Trace.TraceError($"Printer filament start failed: {exception}");
            SetPrinterFilamentStatus(DesktopDisplayMessage.Resource("Device.Filament.Runtime.StartFailed", PrinterFilamentPresentation.Failure(exception)));
        }
        finally
        {
            IsPrinterFilamentOperationBusy = false;
            NotifyPrinterFilamentState();
        }
    }
}
