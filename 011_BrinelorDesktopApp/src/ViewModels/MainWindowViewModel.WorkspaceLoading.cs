/*
 * Runs the main window's long operations: USB printing with a job-ledger record and live progress,
 * and workspace loading for models, external G-code previews and surface tools. All loads share
 * one session from _workspaceLoads. BeginWorkspaceLoading claims a generation and
 * CreateWorkspaceLoadCancellation starts its cancellation source. Throttled progress callbacks
 * then post updates to the UI thread, and a Present…Candidate step shows the frame before the
 * result is committed. EndWorkspaceLoading closes only the session whose generation it is given,
 * so a late finish from an older load cannot hide a newer one. A G-code load that fails before
 * commit restores the previous frame and the Prepare/Preview mode flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.HostContracts;
using TorviNia.Importing;
using PriraFen.Core;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Opens a ledger record and sends the artifact through the printer manager with a per-run
    /// UsbPrintControl and progress callback. It then maps the result to a ledger state and a stage
    /// label. The finally block always clears the USB UI flags, settles the quick-print wizard when
    /// it was used, and refreshes the ledger.
    /// </summary>
    private async Task RunUsbPrintAsync(
        PrintArtifactReference artifact,
        PrintDispatchTarget target,
        CancellationToken cancellationToken)
    {
        var draft = CreatePrintJobDraft() ?? throw new InvalidOperationException("Missing print job draft.");
        var activeJobId = _activeQueueJobId;
        var policy = ResolvePrintPreflightPolicy();
        // The dialog's chosen submission mode applies only while the send dialog is open;
        // otherwise the print uploads and starts.
        var submissionMode = IsSendDialogOpen ? SelectedPrintSubmissionMode : PrintSubmissionMode.UploadAndStart;
        // The quick-print path applies only on the quick-print send step with no dialog open. If
        // the wizard refuses to begin submitting this artifact, the method returns before any USB
        // state changes.
        var quick = IsQuickPrintSendStep && !IsSendDialogOpen;
        if (quick && !_quickPrintWizard.BeginSubmitting(artifact.ArtifactId))
        {
            return;
        }

        var completed = false;
        // Each run gets a new control stored in _usbPrintControl. The progress callback checks it
        // by reference, so reports from a run that has been replaced are ignored.
        var control = new UsbPrintControl();
        _usbPrintControl = control;
        IsUsbPrintActive = true;
        HasUsbPrintJob = true;
        IsUsbCloseBlocked = false;
        IsUsbStopConfirmationOpen = false;
        UsbPrintFileName = artifact.ModelDisplayName ?? Path.GetFileName(artifact.GCodePath);
        UsbPrintDeviceName = $"{target.MachineType} · USB · {target.Selection.Endpoint}";
        UsbPrintPercent = 0;
        _usbPrintStarted = DateTimeOffset.UtcNow;
        SetUsbPrintStage("Preparing");
        CloseSendDialog();
        IsUsbPrintDetailsOpen = false;
        LocalPrintJobRecord? record = null;
        // Ticks every second to refresh the elapsed duration; it is stopped and unhooked in
        // finally.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += UpdateUsbPrintDuration;
        timer.Start();
        try
        {
            // The lease lives until the try block exits, whether dispatch succeeds, fails or
            // throws.
            using var _ = new UsbPrintPowerLease();
            // The record is created before dispatch so its JobId can tag the request. If this call
            // throws, record stays null and the catch block skips failing a ledger entry.
            record = await _jobLedgerStore.BeginDispatchAsync(
                draft,
                activeJobId,
                target.DisplayName,
                ResolveLedgerTargetStableId(target),
                cancellationToken);
            // Progress<T> runs this callback on the synchronization context captured when it is
            // constructed here.
            var progress = new Progress<UsbPrintProgress>(value =>
            {
                if (!IsUsbPrintActive || !ReferenceEquals(_usbPrintControl, control))
                {
                    return;
                }

                UsbPrintPercent = value.Percent;
                // While a stop is pending, every non-terminal stage is shown as "Stopping". For
                // example, a stop request followed by a "Printing" report shows "Stopping", while
                // "Stopped" or "Completed" pass through unchanged.
                var stage = control.IsStopRequested
                    && value.Stage is not ("Stopped" or "Completed")
                        ? "Stopping"
                        : value.Stage;
                SetUsbPrintStage(stage);
            });
            Interlocked.Increment(ref _printDispatchCalls);
            var result = await _printerManager.DispatchAsync(
                new PrintDispatchRequest(
                    record.JobId,
                    artifact,
                    target,
                    submissionMode,
                    policy)
                {
                    UsbControl = control,
                    UsbProgress = progress
                },
                cancellationToken: cancellationToken);
            if (result.Success)
            {
                // Outcome writes use CancellationToken.None, so the ledger still records the
                // result if the caller's token is cancelled after dispatch has returned.
                record = await _jobLedgerStore.CompleteUsbPrintAsync(
                    record.JobId,
                    result.Message,
                    CancellationToken.None);
                completed = true;
                UsbPrintPercent = 100;
                SetUsbPrintStage("Completed");
            }
            else if (result.FailureCode == "usb.stopped")
            {
                // A "usb.stopped" failure is recorded as a stop, not as a failure, and does not
                // open the details panel.
                await _jobLedgerStore.StopUsbPrintAsync(record.JobId, result.Message, CancellationToken.None);
                SetUsbPrintStage("Stopped");
            }
            else
            {
                // Any other failure is recorded under its own code, or "usb.blocked" when the
                // result has none.
                await TryFailLedgerJobAsync(
                    record.JobId,
                    result.Message,
                    result.FailureCode ?? "usb.blocked");
                SetUsbPrintStage("Blocked");
                IsUsbPrintDetailsOpen = true;
            }
        }
        catch (Exception exception)
        {
            // Any exception, cancellation included, ends here. A ledger entry is failed only if
            // BeginDispatchAsync had already returned a record.
            SetUsbPrintStage("Interrupted");
            IsUsbPrintDetailsOpen = true;
            if (record is not null)
            {
                await TryFailLedgerJobAsync(
                    record.JobId,
                    exception.Message,
                    "usb.interrupted");
            }
        }
        finally
        {
            timer.Stop();
            timer.Tick -= UpdateUsbPrintDuration;
            // One last duration update so the displayed elapsed time covers the whole run.
            UpdateUsbPrintDuration(null, EventArgs.Empty);
            IsUsbPrintActive = false;
            IsUsbStopConfirmationOpen = false;
            IsUsbCloseBlocked = false;
            // Only a completed run stores the submitted record, job id and device and completes
            // the wizard. Stopped, blocked and interrupted runs all call SubmissionFailed.
            if (quick)
            {
                if (completed)
                {
                    _quickPrintSubmittedJob = record;
                    _quickPrintSubmittedJobId = record?.JobId;
                    _quickPrintSubmittedDeviceId = target.Selection.DeviceId;
                    _quickPrintWizard.Complete();
                }
                else
                {
                    _quickPrintWizard.SubmissionFailed();
                }
                NotifyQuickPrintPresentation();
            }
            // Refreshed on every outcome and without the caller's token, so the ledger view
            // matches what was written above.
            await RefreshJobLedgerAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Returns true when the operation finishes. Cancellation sets a non-error status and returns
    /// false. The listed I/O, format and argument exceptions set an error status, a result message
    /// and a notification, then return false. Any other exception propagates to the caller.
    /// </summary>
    private async Task<bool> TryRunUserFileOperationAsync(
        Func<Task> operation,
        DesktopDisplayMessage operationName)
    {
        ArgumentNullException.ThrowIfNull(operation);
        try
        {
            await operation();
            return true;
        }
        catch (OperationCanceledException)
        {
            SetLocalizedStatus("Notification.OperationCancelled", false, operationName);
            return false;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or JsonException
            or System.Xml.XmlException
            or ArgumentException
            or NotSupportedException)
        {
            SetLocalizedStatus("Notification.OperationFailed", true, operationName);
            SetResultMessage(DesktopErrorPresentation.CreateMessage(exception));
            ShowSliceStatusNotification(true);
            return false;
        }
    }

    /// <summary>
    /// Null or blank arguments throw before any filtering. Exceptions rejected by ShouldReportCrash
    /// are dropped; the rest go out as non-fatal crash telemetry tagged with the operation name.
    /// </summary>
    internal void ReportUserInterfaceFailure(Exception exception, string operation)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        if (!DesktopUpdateFailurePresentation.ShouldReportCrash(exception))
        {
            return;
        }

        var properties = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["operation"] = operation
        };
        DesktopCrashTelemetryReporter.ReportBestEffort(
            _crashTelemetryService,
            "Desktop.UserInterface",
            exception,
            properties,
            "Error",
            isFatal: false);
    }

    /// <summary>
    /// Captures what is needed to put the current workspace back later. The CAD slice source is
    /// stored as serialized JSON, or null when there is none.
    /// </summary>
    private WorkspaceTaskIdentity CaptureWorkspaceTaskIdentity()
    {
        return new(
            _cadWorkspaceTaskName,
            ModelName,
            ModelPath,
            WorkspaceProjectPath,
            _automaticWorkspaceProjectPath,
            _cadSliceSource is null ? null : CadSliceSourceSerializer.Serialize(_cadSliceSource),
            _isBundledDemoWorkspace);
    }

    /// <summary>
    /// A null identity is a no-op. A null ModelPath becomes an empty string. With no captured CAD
    /// JSON, RestoreCadSliceSource receives an empty dictionary; otherwise it receives the JSON
    /// under CadSourcePropertyKey.
    /// </summary>
    private void RestoreWorkspaceTaskIdentity(WorkspaceTaskIdentity? identity)
    {
        if (identity is null)
        {
            return;
        }

        _cadWorkspaceTaskName = identity.TaskName;
        WorkspaceProjectPath = identity.ProjectPath;
        _automaticWorkspaceProjectPath = identity.AutomaticProjectPath;
        _isBundledDemoWorkspace = identity.IsBundledDemo;
        ModelPath = identity.ModelPath ?? string.Empty;
        ModelName = identity.ModelName;
        RestoreCadSliceSource(identity.CadSourceJson is null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [CadSourcePropertyKey] = identity.CadSourceJson
            });
    }

    private CancellationTokenSource _workspaceLoadCancellation => _workspaceLoads.Cancellation;

    /// <summary>
    /// Empty while indeterminate; otherwise at most one decimal, e.g. 37.5 gives "37.5%" and 50
    /// gives "50%".
    /// </summary>
    public string WorkspaceLoadingProgressText => IsWorkspaceLoadingIndeterminate
        ? string.Empty
        : $"{WorkspaceLoadingProgress:0.#}%";

    /// <summary>
    /// Cancellation is offered only during a load the session allows to be cancelled, and not again
    /// once a cancel is underway.
    /// </summary>
    public bool CanCancelWorkspaceLoading => IsWorkspaceLoading
        && _workspaceLoads.CanCancel
        && !IsWorkspaceLoadingCancelling;

    /// <summary>
    /// Set by the view. When a presenter is null, the present step skips drawing and goes straight
    /// to the cancellation check.
    /// </summary>
    public Func<ModelWorkspaceSnapshot, CancellationToken, Task>? WorkspaceFramePresenter { get; set; }
    public Func<GCodePreviewDocument, CancellationToken, Task>? GCodeFramePresenter { get; set; }
    public Action? RestoreGCodeFrame { get; set; }
    /// <summary>
    /// In preview mode with an external read-only G-code source, the title is that file's name; in
    /// every other case it is the localized model name.
    /// </summary>
    public string SliceWorkspaceTitle => IsPreviewMode
        ? _externalReadOnlyPreview?.SourceIdentity is { } source
            ? Path.GetFileName(source.Path)
            : LocalizedModelName
        : LocalizedModelName;

    /// <summary>
    /// Refuses to start while slicing is unavailable or another load is running. It accepts only
    /// existing .gcode or .gco files, compared without case. It then opens a loading session on the
    /// slice page and loads the file. The generation returned by the prepare step is not kept;
    /// LoadExternalGCodeAsync reads the current one itself.
    /// </summary>
    public async Task OpenGCodePreviewAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();
        if (!CanStartSlice || IsWorkspaceLoading)
        {
            throw new InvalidOperationException("当前操作尚未完成，请稍后打开 G-code。");
        }

        // The path is made absolute before both checks, so a relative "part.GCO" passes if it
        // exists under the current directory.
        var fullPath = Path.GetFullPath(path);
        if (!new[] { ".gcode", ".gco" }.Contains(
            Path.GetExtension(fullPath),
            StringComparer.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("仅支持文本 G-code 文件。");
        }
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("G-code 文件不存在。", fullPath);
        }

        var name = Path.GetFileName(fullPath);
        await PrepareSlicingWorkspaceLoadAsync(
            DesktopDisplayMessage.Resource("Slice.OpenGCode"),
            DesktopDisplayMessage.Resource("Workspace.Loading.Stage.PrepareFile", name),
            cancellationToken);
        await LoadExternalGCodeAsync(fullPath, name, cancellationToken);
    }

    private async Task PresentGCodeCandidateAsync(
        GCodePreviewLoadCandidate candidate,
        CancellationToken cancellationToken)
    {
        // Setting this flag makes pending progress posts skip their updates, so they cannot
        // overwrite the viewport stage set below. It is reset only by BeginWorkspaceLoading.
        _workspaceLoadPresenting = true;
        IsWorkspaceLoadingIndeterminate = true;
        OnPropertyChanged(nameof(WorkspaceLoadingProgressText));
        SetWorkspaceLoadingStage(DesktopDisplayMessage.Resource("Workspace.Loading.Stage.PrepareViewport"));
        var wasPrepare = IsPrepareMode;
        var wasPreview = IsPreviewMode;
        try
        {
            ActivatePreview();
            if (GCodeFramePresenter is not null)
            {
                await GCodeFramePresenter.Invoke(candidate.Document, cancellationToken);
            }
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch
        {
            RestoreGCodeFrame?.Invoke();
            IsPrepareMode = wasPrepare;
            IsPreviewMode = wasPreview;
            throw;
        }
    }

    private async Task LoadExternalGCodeAsync(
        string path,
        string name,
        CancellationToken cancellationToken)
    {
        // Read before the new cancellation source exists and handed to EndWorkspaceLoading, so
        // only this load's session is closed.
        var loadingGeneration = _workspaceLoads.Generation;
        using var cancellation = CreateWorkspaceLoadCancellation(cancellationToken);
        var wasPrepare = IsPrepareMode;
        var wasPreview = IsPreviewMode;
        var committed = false;
        IsBusy = true;
        try
        {
            // The candidate is disposed when the try block exits, after Commit's result has been
            // stored.
            using var candidate = await GCodePreviewLoadCandidate.CreateAsync(
                _previewParser,
                path,
                new GCodePreviewParserOptions(
                    null,
                    CreateGCodeLoadProgress(name, cancellation.Token)),
                _gcodeInspector,
                cancellation.Token);
            // The candidate is shown before it is committed. A failure up to this point leaves
            // _externalReadOnlyPreview untouched, and finally restores the frame.
            await PresentGCodeCandidateAsync(candidate, cancellation.Token);
            var inspection = candidate.Inspection;
            ClearArtifactMetadata(DesktopDisplayMessage.Resource("Preview.ExternalReadOnly"));
            _externalReadOnlyPreview = candidate.Commit();
            PreviewDocument = _externalReadOnlyPreview;
            // From here on, a failure no longer rolls back the frame or mode flags and is not
            // reported as a load failure.
            committed = true;
            _workspaceLoads.MarkCommitted();
            OnPropertyChanged(nameof(CanCancelWorkspaceLoading));
            RefreshPreviewResultStatistics(inspection.Summary, PreviewDocument);
            // Opens the full layer range with the top layer selected, e.g. layers 0 through
            // PreviewMaximumLayer.
            MinimumPreviewLayerIndex = 0;
            SelectedLayerIndex = PreviewMaximumLayer;
            SelectPreviewLayer(SelectedLayerIndex);
            OnPropertyChanged(nameof(PreviewMaximumLayer));
            OnPropertyChanged(nameof(PreviewBounds));
            // The issue count appears in the message only when the inspection found issues.
            var message = inspection.Issues.Count == 0
                ? DesktopDisplayMessage.Resource("Preview.ExternalLoaded", name)
                : DesktopDisplayMessage.Resource(
                    "Preview.ExternalLoadedWithIssues",
                    name,
                    inspection.Issues.Count);
            SetStatusMessage(message, false);
            SetResultMessage(message);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested && !committed)
        {
            SetLocalizedStatus("Workspace.Loading.Cancelled");
            throw;
        }
        catch
        {
            if (!committed)
            {
                SetLocalizedStatus("Notification.OperationFailed", true, DesktopDisplayMessage.Resource("Workspace.Loading.Title.LocalFile"));
            }
            throw;
        }
        finally
        {
            // Rollback for every uncommitted exit, whether failed or cancelled.
            if (!committed)
            {
                RestoreGCodeFrame?.Invoke();
                IsPrepareMode = wasPrepare;
                IsPreviewMode = wasPreview;
            }
            IsBusy = false;
            EndWorkspaceLoading(loadingGeneration);
        }
    }

    [RelayCommand]
    private void CancelWorkspaceLoading()
    {
        // Once a cancel is in progress, CanCancelWorkspaceLoading turns false, so repeated
        // invocations do nothing.
        if (!CanCancelWorkspaceLoading)
        {
            return;
        }

        IsWorkspaceLoadingCancelling = true;
        OnPropertyChanged(nameof(CanCancelWorkspaceLoading));
        GpuRuntimeDiagnostics.Report(
            $"WORKSPACE_LOAD_CANCEL_REQUESTED|elapsedMs={_workspaceLoadWatch.ElapsedMilliseconds}");
        _workspaceLoadCancellation.Cancel();
    }

    /// <summary>
    /// Starts the session's cancellation source from the caller's token and clears the cancelling
    /// flag for the new load. Callers dispose the returned source with using.
    /// </summary>
    private CancellationTokenSource CreateWorkspaceLoadCancellation(CancellationToken cancellationToken)
    {
        var cancellation = _workspaceLoads.Start(cancellationToken);
        IsWorkspaceLoadingCancelling = false;
        OnPropertyChanged(nameof(CanCancelWorkspaceLoading));
        return cancellation;
    }

    private IProgress<WorkspaceLoadProgress> CreateWorkspaceLoadProgress(
        CancellationToken cancellationToken)
    {
        // Logs each stage change once, even after cancellation, then drops further updates once
        // cancelled. The last-posted timestamp is shared through Interlocked, so concurrent
        // reports read it whole.
        return new WorkspaceProgress(value =>
        {
            if (_lastWorkspaceReportedStage != value.Stage)
            {
                _lastWorkspaceReportedStage = value.Stage;
                GpuRuntimeDiagnostics.Report(
                    $"WORKSPACE_LOAD_STAGE|stage={value.Stage}|cancelled={cancellationToken.IsCancellationRequested}|elapsedMs={_workspaceLoadWatch.ElapsedMilliseconds}");
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var now = Stopwatch.GetTimestamp();
            var last = Interlocked.Read(ref _lastWorkspaceProgressTicks);
            var elapsed = Stopwatch.GetElapsedTime(last, now).TotalMilliseconds;
            // Intermediate reports within 100 ms of the last posted one are dropped. For example,
            // 30 of 100 arriving 40 ms later is skipped, while 100 of 100, or a report with a null
            // Completed, always passes.
            if (value.Completed != value.Total &&
                value.Completed is not null &&
                elapsed < 100)
            {
                return;
            }

            Interlocked.Exchange(ref _lastWorkspaceProgressTicks, now);
            // The UI post checks again, because the load may have been cancelled, ended or moved
            // to presenting before it runs.
            Dispatcher.UIThread.Post(() =>
            {
                if (cancellationToken.IsCancellationRequested ||
                    !IsWorkspaceLoading ||
                    _workspaceLoadPresenting)
                {
                    return;
                }

                // Indeterminate when either count is missing or Total is not positive; otherwise
                // 25 of 200 gives 12.5. Clamping keeps overshooting counts at 100.
                IsWorkspaceLoadingIndeterminate =
                    value.Completed is null ||
                    value.Total is null or <= 0;
                WorkspaceLoadingProgress = IsWorkspaceLoadingIndeterminate
                    ? 0
                    : Math.Clamp(
                        100d * value.Completed.Value / value.Total!.Value,
                        0d,
                        100d);
                OnPropertyChanged(nameof(WorkspaceLoadingProgressText));
                // Only the "Bounds" and "Lod" stages change the stage text; all other stages keep
                // the current text.
                if (value.Stage == "Bounds")
                {
                    SetWorkspaceLoadingStage(DesktopDisplayMessage.Resource("Workspace.Loading.Stage.PrepareViewport"));
                }
                else if (value.Stage == "Lod")
                {
                    SetWorkspaceLoadingStage(DesktopDisplayMessage.Resource("Workspace.Loading.Stage.Lod"));
                }
            });
        });
    }

    private IProgress<GCodePreviewParseProgress> CreateGCodeLoadProgress(
        string name,
        CancellationToken cancellationToken)
    {
        // The generation captured here lets posted updates detect that a newer load has started
        // and skip themselves. lastUpdate is a separate local for each progress instance.
        var generation = _workspaceLoads.Generation;
        long lastUpdate = 0;
        return new GCodeLoadProgress(value =>
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var now = Stopwatch.GetTimestamp();
            var last = Interlocked.Read(ref lastUpdate);
            // The first report (zero lines processed) and the completion report always pass; other
            // reports are throttled to one per 100 ms.
            if (!value.Completed &&
                value.ProcessedLines != 0 &&
                Stopwatch.GetElapsedTime(last, now).TotalMilliseconds < 100)
            {
                return;
            }

            Interlocked.Exchange(ref lastUpdate, now);
            Dispatcher.UIThread.Post(() =>
            {
                if (cancellationToken.IsCancellationRequested ||
                    _workspaceLoads.Generation != generation ||
                    !IsWorkspaceLoading ||
                    _workspaceLoadPresenting)
                {
                    return;
                }

                // Percent comes from bytes, e.g. 5,000,000 of 20,000,000 gives 25. A length of
                // zero or less shows 0 and an indeterminate bar. Once parsing completes, the bar
                // turns indeterminate and the stage switches to file preparation.
                WorkspaceLoadingProgress = value.SourceLengthBytes <= 0
                    ? 0
                    : Math.Clamp(100d * value.ProcessedBytes / value.SourceLengthBytes, 0d, 100d);
                IsWorkspaceLoadingIndeterminate =
                    value.Completed || value.SourceLengthBytes <= 0;
                SetWorkspaceLoadingStage(
                    DesktopDisplayMessage.Resource(
                        value.Completed
                            ? "Workspace.Loading.Stage.PrepareFile"
                            : "Workspace.Loading.Stage.ReadFile",
                        name));
                OnPropertyChanged(nameof(WorkspaceLoadingProgressText));
                GpuRuntimeDiagnostics.Report(
                    $"GCODE_LOAD_PROGRESS|lines={value.ProcessedLines}|bytes={value.ProcessedBytes}|total={value.SourceLengthBytes}|parseCompleted={value.Completed}");
            });
        });
    }

    /// <summary>
    /// Shows the snapshot, then checks for cancellation before committing it into the workspace
    /// service and marking the session committed. Cancellation before this point leaves the
    /// workspace uncommitted. Unlike the G-code path, nothing here restores a previous frame.
    /// </summary>
    private async Task PresentWorkspaceCandidateAsync(
        WorkspaceLoadCandidate candidate,
        CancellationToken cancellationToken)
    {
        _workspaceLoadPresenting = true;
        IsWorkspaceLoadingIndeterminate = true;
        OnPropertyChanged(nameof(WorkspaceLoadingProgressText));
        SetWorkspaceLoadingStage(DesktopDisplayMessage.Resource("Workspace.Loading.Stage.PrepareViewport"));
        if (WorkspaceFramePresenter is not null)
        {
            await WorkspaceFramePresenter(candidate.Snapshot, cancellationToken);
        }
        cancellationToken.ThrowIfCancellationRequested();
        _workspaceService.CommitLoad(candidate, cancellationToken);
        _workspaceLoads.MarkCommitted();
        OnPropertyChanged(nameof(CanCancelWorkspaceLoading));
    }

    internal void RequestPreciseWorkspaceTools()
    {
        // The status is set even when nothing is selected. Preparation runs without being awaited
        // and its task is discarded.
        SetLocalizedStatus("Workspace.Loading.Stage.Preparing");
        if (WorkspaceSnapshot?.SelectedObjectId is { } objectId)
        {
            _ = PrepareWorkspaceFaceToolsAsync(objectId);
        }
    }

    internal void ReportWorkspacePreviewFailure(Exception exception)
    {
        SetStatusMessage(DesktopErrorPresentation.CreateMessage(exception), true);
    }

    /// <summary>
    /// Skips when another operation is busy or the tools are already prepared. The session gets no
    /// outside token, so only the cancel command stops it. On cancellation or failure the gizmo
    /// falls back to Move; a failure also shows its error.
    /// </summary>
    private async Task PrepareWorkspaceFaceToolsAsync(Guid objectId)
    {
        if (IsBusy || _workspaceService.AreFaceToolsReady(objectId))
        {
            return;
        }

        var loadingGeneration = BeginWorkspaceLoading(DesktopDisplayMessage.Resource("Workspace.Loading.Title.Default"), DesktopDisplayMessage.Resource("Workspace.Loading.Stage.Preparing"));
        using var cancellation = CreateWorkspaceLoadCancellation(CancellationToken.None);
        IsBusy = true;
        try
        {
            await _workspaceService.PrepareFaceToolsAsync(
                objectId,
                cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            WorkspaceGizmoMode = Brinelor.Desktop.Workspace.WorkspaceGizmoMode.Move;
        }
        catch (Exception exception)
        {
            WorkspaceGizmoMode = Brinelor.Desktop.Workspace.WorkspaceGizmoMode.Move;
            SetLocalizedStatus("Notification.Failure.SurfaceTool", true, DesktopErrorPresentation.CreateMessage(exception));
        }
        finally
        {
            IsBusy = false;
            EndWorkspaceLoading(loadingGeneration);
        }
    }

    private async Task<long> PrepareSlicingWorkspaceLoadAsync(
        DesktopDisplayMessage title,
        DesktopDisplayMessage stage,
        CancellationToken cancellationToken)
    {
        // If navigation fails or is cancelled, the session is ended here. On success the caller
        // owns ending it through the returned generation.
        var loadingGeneration = BeginWorkspaceLoading(title, stage);
        try
        {
            await NavigateAsync("slice", cancellationToken);
            // Awaiting an empty job at Render priority lets pending layout and render work run
            // before the load continues.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
            cancellationToken.ThrowIfCancellationRequested();
            return loadingGeneration;
        }
        catch
        {
            EndWorkspaceLoading(loadingGeneration);
            throw;
        }
    }

    /// <summary>
    /// Throws IOException with the localized please-wait text when a session is already active;
    /// that type is one TryRunUserFileOperationAsync reports as a failure. It stops pending
    /// print-preparation work and resets all loading presentation state. The title and stage
    /// messages are kept so their text can be formatted again later.
    /// </summary>
    private long BeginWorkspaceLoading(DesktopDisplayMessage title, DesktopDisplayMessage stage)
    {
        if (!_workspaceLoads.TryBegin(out var generation))
        {
            throw new IOException(Texts["Launcher.PleaseWait"]);
        }
        IsWorkspaceLoading = true;
        IsWorkspaceLoadingCancelling = false;
        ContinuePrintPreparationCommand.Cancel();
        _printPreparationCheckCancellation?.Cancel();
        _scheduledValidationIdentity = null;
        _workspaceLoadingTitleMessage = title;
        _workspaceLoadingStageMessage = stage;
        WorkspaceLoadingTitle = title.Format(Texts);
        WorkspaceLoadingStage = stage.Format(Texts);
        WorkspaceLoadingProgress = 0;
        WorkspaceLoadingElapsedText = "00:00";
        _workspaceLoadPresenting = false;
        _lastWorkspaceReportedStage = null;
        IsWorkspaceLoadingIndeterminate = true;
        OnPropertyChanged(nameof(WorkspaceLoadingProgressText));
        _workspaceLoadWatch.Restart();
        // Created once and reused across loads; shows elapsed time as minutes and seconds, e.g. 75
        // s gives "01:15".
        _workspaceLoadElapsedTimer ??= new DispatcherTimer(
            TimeSpan.FromSeconds(1),
            DispatcherPriority.Background,
            (_, _) =>
            {
                WorkspaceLoadingElapsedText =
                    _workspaceLoadWatch.Elapsed.ToString(@"mm\:ss");
            });
        _workspaceLoadElapsedTimer.Start();
        return generation;
    }

    private void EndWorkspaceLoading(long loadingGeneration)
    {
        // A stale generation is ignored, so the finally block of a superseded load leaves the
        // current session running.
        if (!_workspaceLoads.TryEnd(loadingGeneration))
        {
            return;
        }
        GpuRuntimeDiagnostics.Report(
            $"WORKSPACE_LOAD_ENDED|cancelled={IsWorkspaceLoadingCancelling}|elapsedMs={_workspaceLoadWatch.ElapsedMilliseconds}");
        IsWorkspaceLoading = false;
        _workspaceLoadElapsedTimer?.Stop();
        _workspaceLoadWatch.Stop();
        OnPropertyChanged(nameof(CanCancelWorkspaceLoading));
        // Restarts the print-preparation checks that BeginWorkspaceLoading stopped.
        SchedulePrintPreparationCheck();
    }

    private void SetWorkspaceLoadingStage(DesktopDisplayMessage stage)
    {
        // The message is kept alongside its formatted text so
        // RefreshWorkspaceLoadingTextPresentation can format it again.
        _workspaceLoadingStageMessage = stage;
        WorkspaceLoadingStage = stage.Format(Texts);
    }

    private async Task EnsureSlicingFirstUseDemoAsync(CancellationToken cancellationToken)
    {
        // The demo loads only once, into an empty workspace with nothing loading or previewed, and
        // never when the app was started with --preview-gcode.
        if (HasShownSlicingFirstUseDemo ||
            IsWorkspaceLoading ||
            PreviewDocument is not null ||
            _workspaceService.HasObjects ||
            Environment.GetCommandLineArgs().Any(argument =>
                string.Equals(argument, "--preview-gcode", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        var loadingGeneration = BeginWorkspaceLoading(DesktopDisplayMessage.Resource("Workspace.Loading.Title.FirstUse"), DesktopDisplayMessage.Resource("Workspace.Loading.Stage.Demo"));
        try
        {
            var modelPath = GetBundledDemoModelPath();
            await LoadModelsCoreAsync(
                [modelPath],
                replace: true,
                isBundledDemo: true,
                cancellationToken: cancellationToken);
            // The flag is set in memory before saving, so a failed save still keeps the demo from
            // showing again during this run; that failure is reported as an auto-save failure.
            HasShownSlicingFirstUseDemo = true;
            try
            {
                await _applicationSettingsStore.UpdateAsync(
                    settings => settings with { HasShownSlicingFirstUseDemo = true },
                    cancellationToken);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                SetLocalizedStatus("Workspace.Loading.FirstUseSaveFailed", true);
                ReportAutoSaveFailure(exception, "SlicingProject.FirstUseDemo");
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            SetStatusMessage(DesktopErrorPresentation.CreateMessage(exception), true);
            ReportAutoSaveFailure(exception, "Workspace.FirstUse.Load");
        }
        finally
        {
            EndWorkspaceLoading(loadingGeneration);
        }
    }

    /// <summary>
    /// Formats the stored title and stage again with the current Texts, for example after the
    /// language changes.
    /// </summary>
    private void RefreshWorkspaceLoadingTextPresentation()
    {
        WorkspaceLoadingTitle = _workspaceLoadingTitleMessage.Format(Texts);
        WorkspaceLoadingStage = _workspaceLoadingStageMessage.Format(Texts);
    }
}
