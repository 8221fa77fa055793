/*
 * Command handlers for the failure-diagnosis flow and for printer-side operations on the main
 * window view model. The diagnosis commands move FailureDiagnosisCurrentStep between Symptom and
 * ParameterReview, reset recommendations and start parameter assessment. The retry command
 * validates a resume target, detects the printer, checks firmware compatibility, then sends the
 * job and reports status. The filament command runs a chain of guards on the selected printer
 * before replacing any earlier device operation with a new one whose events are posted to the UI
 * thread. Firmware cancellation flags the UI and signals the shared cancellation source, and
 * failures become a status text plus a warning log entry.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Controls;
using Telrabex.SharpEngine.Lighting;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.BuildInfo;
using Brinelor.Desktop.Accounts.Authentication;
using Brinelor.Desktop.App.Workspace;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace.Stl;
using Brinelor.Desktop.Workspace.Tutorial;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    [RelayCommand]
    private void PrepareDeviceFaultSupport()
    {
        // Sets preparing, clears the completed flag and empties the status text, so an earlier
        // result is not shown while the new preparation runs.
        IsDeviceFaultSupportPreparing = true;
        IsDeviceFaultSupportPrepareCompleted = false;
        DeviceFaultSupportPrepareStatus = "";
        SelectedSection = ShellSection.Printer;
    }

    [RelayCommand]
    private void OpenFailureDiagnosis()
    {
        IsFailureDiagnosisPanelOpen = true;
        // Opening always restarts at the symptom step, even if an earlier session reached
        // parameter review.
        FailureDiagnosisCurrentStep = FailureDiagnosisFlowStep.Symptom;
        SelectedSection = ShellSection.Printer;
    }

    [RelayCommand]
    private void ReselectFailureSymptom()
    {
        FailureDiagnosisCurrentStep = FailureDiagnosisFlowStep.Symptom;
        // Swaps in a new empty collection, so recommendations from the earlier review no longer
        // show.
        FailureDiagnosisParameterRecommendations = new ObservableCollection<FailureDiagnosisParameterRecommendation>();
        ApplyFilesFailureDiagnosisResult();
    }

    [RelayCommand]
    private async Task ReviewFailureDiagnosisParametersAsync(CancellationToken cancellation)
    {
        // Without an assessment there is nothing to review, and the current step is left
        // unchanged.
        if (FailureDiagnosisAssessment is null)
            return;

        FailureDiagnosisCurrentStep = FailureDiagnosisFlowStep.ParameterReview;
        // Stores the parameters text as it is now, before the awaited assessment runs.
        FailureDiagnosisParametersForInterpretation = FailureDiagnosisParametersText;
        // Clears the review flag and shows the loading text until the assessment finishes.
        FailureDiagnosisHasParameterReview = false;
        FailureDiagnosisResultText = SharedResources.FailureDiagnosisParameterReviewLoading;
        await AssessCurrentFailureDiagnosisParametersAsync(cancellation);
    }

    private void TryFillFailureFilesFromCurrentProject()
    {
        // Only fills the fields when a project is open; otherwise they are left as they are.
        if (CurrentProject is not null)
            FillFilesFailureFromCurrentProject(CurrentProject.ProjectFilePath, CurrentProject.ModelFilePath, CurrentProject.GeneratedGCodeFilePath);
    }

    [RelayCommand]
    private void OpenFirstLayerGuide()
    {
        if (ActiveFailureDiagnosisTutorial is not null)
        {
            // The returned task is discarded and runs without cancellation, so the command returns
            // at once.
            _ = ShowTrustedTutorialAsync(ActiveFailureDiagnosisTutorial, showIntro: false, CancellationToken.None);
        }
        else
        {
            SelectedSection = ShellSection.Printer;
        }
    }

    [RelayCommand]
    private async Task PrepareFailureDiagnosisRetryAsync(CancellationToken cancellation)
    {
        // A failed validation puts its message in the build status, and nothing is detected or
        // sent.
        if (!TryValidateFailureDiagnosisResumeTarget(out var message))
        {
            FailureDiagnosisBuildStatus = message;
            return;
        }

        FailureDiagnosisBuildStatus = SharedResources.FailureDiagnosisDetectingRetryTarget;
        await DetectFailureDiagnosisRetryPrinterAsync(cancellation);
        // Detection can leave no resume target. The block reason is shown if one is set, otherwise
        // the printer-offline message.
        if (CurrentFailureDiagnosisResumeTarget is not { } target)
        {
            FailureDiagnosisBuildStatus = string.IsNullOrWhiteSpace(FailureDiagnosisRetrySendBlockReason)
                ? SharedResources.FailureDiagnosisPrinterOffline
                : FailureDiagnosisRetrySendBlockReason;
            return;
        }

        // A job whose firmware compatibility fails this check is not sent, and its firmware
        // summary is shown instead.
        if (!IsTrustedJobFirmwareCompatibility(target.JobViewModel.FirmwareCompatibility))
        {
            FailureDiagnosisBuildStatus = target.JobViewModel.FirmwareCheckSummary;
            return;
        }

        FailureDiagnosisRetryPrinterName = target.PrinterName;
        FailureDiagnosisBuildStatus = SharedResources.FailureDiagnosisSendingRetryToPrinter(target.PrinterName);
        await target.JobViewModel.SendAsync(cancellation);
        // Shows the job's own status text after sending, falling back to the formatted summary
        // with the printer name when that text is blank.
        FailureDiagnosisBuildStatus = string.IsNullOrWhiteSpace(target.JobViewModel.StatusText)
            ? string.Format(SharedResources.PrinterJobSendingSummaryFormat, target.PrinterName)
            : target.JobViewModel.StatusText;
    }

    [RelayCommand]
    private async Task StartPrinterFilamentOperationAsync(CancellationToken cancellation)
    {
        // The comparison with != true sends a null probe down the same path as unknown support.
        // Every guard from here on sets the badge and status and returns before any operation is
        // created.
        if (SelectedDeviceManagementProbe?.FilamentRunout.FilamentLoadUnloadV0SupportKnown != true)
        {
            PrinterOperationStatusBadge = "Status unknown";
            PrinterOperationStatus = FilamentOperationUnknownStatus(SelectedDeviceManagementProbe, FilamentOperationLabel);
            return;
        }

        if (SelectedDeviceManagementProbe?.FilamentRunout.FilamentLoadUnloadV0Supported != true)
        {
            ApplyUnsupportedPrinterOperation(FilamentOperationLabel);
            return;
        }

        if (!TryValidateFilamentTemperature(PrinterFilamentTemperature, out var temperature))
        {
            PrinterOperationStatusBadge = SharedResources.PrinterOperationActionNeeded;
            PrinterOperationStatus = PrinterFilamentTemperatureValidationMessage;
            return;
        }

        if (!IsPrinterStatusLive(SelectedDeviceRuntimeStatus))
        {
            PrinterOperationStatusBadge = SharedResources.PrinterOperationActionNeeded;
            PrinterOperationStatus = SharedResources.PrinterOperationStatusConnectionFirst;
            return;
        }

        // Requires Idle and a State of exactly 0; a null status also fails here.
        if (!(SelectedDeviceRuntimeStatus?.Idle == true && SelectedDeviceRuntimeStatus.State == 0))
        {
            PrinterOperationStatusBadge = SharedResources.PrinterOperationActionNeeded;
            PrinterOperationStatus = SharedResources.PrinterOperationStatusIdleFirst;
            return;
        }

        // Disposes the earlier operation before a new one is assigned, so only one device
        // operation is held in this field.
        if (_currentDeviceOperation is not null)
            await _currentDeviceOperation.DisposeAsync();

        var baseUrl = HardwareLibraryBaseUrlFromSelectedPrinter();
        // A new cached client is built on each start from the selected printer's base URL.
        var client = new CachedHardwareLibraryClient(new LocalPrinterHardwareClient(baseUrl));
        IDeviceOperationRequestFactory requestFactory = IsFilamentRetractOperation
            ? new FilamentRetractOperationRequestFactory()
            : new FilamentFeedOperationRequestFactory();
        _currentDeviceOperation = new DeviceOperation(requestFactory.Create(temperature), client, TimeSpan.FromMilliseconds(300));
        // Both handlers post to Dispatcher.UIThread, so bound properties change on the UI thread
        // whichever thread raises the event.
        _currentDeviceOperation.Changed += (_, _) => Dispatcher.UIThread.Post(RefreshPrinterOperationStatus);
        _currentDeviceOperation.HardwareActiveChanged += (_, active) => Dispatcher.UIThread.Post(() =>
        {
            IsPrinterFilamentOperationActive = active;
            IsPrinterFilamentOperationStopping = false;
            RefreshPrinterOperationStatus();
        });
        // Active and stopping stay false until HardwareActiveChanged reports otherwise.
        IsPrinterFilamentOperationActive = false;
        IsPrinterFilamentOperationStopping = false;
        PrinterOperationStatusBadge = SharedResources.PrinterOperationCommunicating;
        PrinterOperationStatus = string.Format(SharedResources.PrinterFilamentOperationStartingFormat, FilamentOperationLabel);
        await _currentDeviceOperation.StartAndSampleAsync(cancellation);
    }

    [RelayCommand]
    private void CancelPrinterFirmwareOperation()
    {
        // Returns unless a check or install is running and a cancellation source exists that is
        // not yet cancelled, so repeated clicks cancel only once.
        if ((!IsPrinterFirmwareUpdateChecking && !IsPrinterFirmwareUpdateInstalling) || _printerFirmwareUpdateCancellation is null || _printerFirmwareUpdateCancellation.IsCancellationRequested)
            return;

        IsPrinterFirmwareUpdateCancelling = true;
        PrinterFirmwareUpdateStatus = SharedResources.PrinterFirmwareCancelling;
        UpdatePrinterFirmwareCommand.NotifyCanExecuteChanged();
        RefreshPrinterOperationStatus();
        // UI flags and command state are updated before Cancel is signalled.
        _printerFirmwareUpdateCancellation.Cancel();
    }

    private void ApplyPrinterFirmwareOperationFailure(Exception exception)
    {
        // An OperationCanceledException gives the cancelled message, and any other exception gives
        // a generic retry hint. The log records only the exception's type name.
        PrinterFirmwareUpdateStatus = exception is OperationCanceledException
            ? SharedResources.PrinterFirmwareCancelled
            : "Printer firmware update did not complete. Check the printer connection and vendor package, then try again.";
        ActivityLogs.Warning("PrinterFirmware", $"Printer firmware operation stopped: {exception.GetType().Name}.");
    }
}
