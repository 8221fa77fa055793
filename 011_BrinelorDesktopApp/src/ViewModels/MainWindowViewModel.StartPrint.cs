/*
 * Takes one print submission through ordered checks, a job-ledger entry and the printer manager,
 * ending in a send-dialog phase and a ledger reload. The checks stop at the first missing piece
 * with a dispatch status, and those early returns touch neither the ledger nor the quick-print
 * wizard. A legacy USB target is handed off before any ledger entry exists. Once the try block is
 * entered, the finally block settles quick-print state and reloads the ledger on every exit.
 */
using System.Net.Http;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Sends the current artifact to the locked target (RunUsbPrintAsync's network sibling): the job
    /// is begun in the ledger, dispatched with the dialog's submission mode and preflight policy,
    /// and completed or failed in the ledger; the send dialog shows the outcome. A USB target goes
    /// through RunUsbPrintAsync.
    /// </summary>
    private async Task StartPrintCoreAsync(CancellationToken cancellationToken)
    {
        if (CreateArtifactReference() is not { } artifact)
        {
            SetDispatchStatusText("Send.Runtime.Dispatch.NoArtifact");
            return;
        }

        if (LockedPrintTarget is not { } target)
        {
            SetDispatchStatusText("Send.Runtime.Dispatch.LockTarget");
            return;
        }

        if (!target.IdentityConfirmed)
        {
            SetDispatchStatusText("Send.Runtime.Dispatch.TargetUnconfirmed");
            return;
        }

        if (target.Selection.Protocol == BelrarenProtocolKind.LegacyRepRapUsb)
        {
            await RunUsbPrintAsync(artifact, target, cancellationToken);
            return;
        }

        if (CreatePrintJobDraft() is not { } draft)
        {
            SetDispatchStatusText("Send.Runtime.Dispatch.NoManifest");
            return;
        }

        // Outside the dialog there is no mode choice, so the dispatch always uploads and starts.
        var submissionMode = IsSendDialogOpen ? SelectedPrintSubmissionMode : PrintSubmissionMode.UploadAndStart;
        var policy = ResolvePrintPreflightPolicy();
        // Quick print's send step admits one submission and then moves on, as RunUsbPrintAsync does.
        var quick = IsQuickPrintSendStep && !IsSendDialogOpen;
        // When the wizard refuses BeginSubmitting for this artifact, the method returns silently,
        // before the phase or the ledger is touched.
        if (quick && !_quickPrintWizard.BeginSubmitting(artifact.ArtifactId))
        {
            return;
        }

        // completed becomes true only after the ledger has recorded success. The finally block
        // uses it to choose between Complete and SubmissionFailed.
        var completed = false;
        SendDialogPhase = SendDialogPhase.Sending;
        LocalPrintJobRecord? record = null;
        try
        {
            // A ledger record is created before any network call, so later failures and
            // cancellations can be written against record.JobId. If BeginDispatchAsync itself
            // throws, record stays null and no failure is recorded.
            record = await _jobLedgerStore.BeginDispatchAsync(
                draft,
                _activeQueueJobId,
                target.DisplayName,
                ResolveLedgerTargetStableId(target),
                cancellationToken);
            // The counter is incremented atomically once per dispatch attempt, whether the attempt
            // then succeeds or fails.
            Interlocked.Increment(ref _printDispatchCalls);
            var result = await _printerManager.DispatchAsync(
                new PrintDispatchRequest(record.JobId, artifact, target, submissionMode, policy),
                new Progress<PrintDispatchProgress>(value => ProgressPercent = value.Percent),
                cancellationToken);
            if (result.Success)
            {
                // The ledger write uses no token: a print the printer accepted is recorded even if
                // the caller cancelled meanwhile.
                await _jobLedgerStore.CompleteDispatchAsync(
                    record.JobId,
                    true,
                    result.Protocol.ToString(),
                    result.RemoteName,
                    result.Message,
                    CancellationToken.None);
                SendDialogPhase = SendDialogPhase.Success;
                completed = true;
                SetDispatchStatusText("Send.Runtime.Result.TaskAccepted");
                SetSendArtifactStatusText("Send.Runtime.Artifact.AcceptedFile", result.RemoteName);
            }
            else
            {
                // A rejection that carries no failure code is recorded as dispatch.rejected.
                await RecordDispatchFailureAsync(record.JobId, result.Message, result.FailureCode ?? "dispatch.rejected");
                SendDialogPhase = SendDialogPhase.Failure;
                SetDispatchStatusText("Send.Runtime.Dispatch.Blocked");
                SetSendFailureTechnicalDetailsRaw(result.Message);
            }
        }
        catch (OperationCanceledException)
        {
            if (record is not null)
            {
                await RecordDispatchFailureAsync(record.JobId, "cancelled", "dispatch.cancelled");
            }

            // Cancellation returns the dialog to Compose rather than Failure and sets no failure
            // details.
            SendDialogPhase = SendDialogPhase.Compose;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException
            or InvalidOperationException or TimeoutException or NotSupportedException)
        {
            if (record is not null)
            {
                await RecordDispatchFailureAsync(record.JobId, exception.Message, "dispatch.interrupted");
            }

            SendDialogPhase = SendDialogPhase.Failure;
            SetDispatchStatusText("Send.Runtime.Dispatch.Blocked");
            SetSendFailureTechnicalDetailsRaw(DesktopErrorPresentation.Format(exception, Texts));
        }
        finally
        {
            if (quick)
            {
                if (completed)
                {
                    // The record, job id and device id are kept for the quick-print flow. record
                    // is non-null here, because completed is set only after BeginDispatchAsync
                    // returned.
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
            // The ledger is reloaded with no token, so the job list reflects this attempt even
            // after cancellation.
            await RefreshJobLedgerAsync(CancellationToken.None);
        }
    }
}
