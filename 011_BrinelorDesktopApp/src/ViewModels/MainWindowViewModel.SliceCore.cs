/*
 * Runs one slicing attempt for the current workspace and turns its outcome into status text, a
 * G-code preview and telemetry. SliceCoreAsync first gates on preparation checks and readiness,
 * then captures an input stamp of everything that shapes the output. It exports meshes into a
 * temporary attempt directory, builds a SliceRequest and runs LocalSlicingService with progress
 * reporting. The stamp is compared with the current state after the engine returns and again after
 * the preview is parsed, so a result built from since-changed inputs is discarded instead of shown
 * as ready. Both outcomes become SlicingTelemetryReport objects that go to the telemetry service
 * and the slicing log.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Accounts;
using TorviNia.AiClient;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    private async Task SliceCoreAsync(CancellationToken cancellationToken)
    {
        // Clears any failure left by an earlier attempt before the new one begins.
        ClearSlicingFailurePresentation();
        // The first stage label depends on whether automatic preparation checks are enabled; both
        // paths still run the refresh below.
        var preflightStage = DesktopDisplayMessage.Resource(
            AutomaticPrintPreparationChecksEnabled
                ? "Task.Slicing.Stage.Preflight"
                : "Task.Slicing.Stage.PreparingJob");
        SetSlicingOperationStage(preflightStage);
        SetStatusMessage(preflightStage, false);
        // Math.Max keeps the bar from moving backwards when progress is already above 2 percent,
        // while a fresh run from 0 still shows movement.
        ProgressPercent = Math.Max(ProgressPercent, 2);
        // Passes force: true; a false result ends the attempt before any file is written or IsBusy
        // is set.
        if (!await RefreshPrintPreparationChecksAsync(force: true, cancellationToken))
        {
            // A recorded resource failure takes precedence over individual check items and is
            // translated as an exception.
            if (_printPreparationResourceFailure is { } resourceFailure)
            {
                SetSlicingFailurePresentation(SlicerFailureTranslator.TranslateException(resourceFailure));
                await SaveEarlySlicingFailureAsync(resourceFailure.ToString());
                NotifyQuickPrintPresentation();
                return;
            }

            // Picks the first blocking item: not passed, not advisory and not still checking. When
            // none qualifies, the summary falls back to the pending text and the saved log line to
            // "pending".
            var blockedItem = PrintPreparationChecks.FirstOrDefault(item =>
                !item.IsPassed && !item.IsAdvisory && !item.IsChecking);
            SetLocalizedStatus("Slice.Readiness.Block.PreparationStatus", isFailure: true);
            SetLocalizedResultSummary("Slice.Readiness.Block.PreparationSummary",
                blockedItem?.Message ?? Texts["Workspace.Check.Pending"]);
            await SaveEarlySlicingFailureAsync("PrintPreparation: " +
                (blockedItem?.Message ?? "pending"));
            NotifyQuickPrintPresentation();
            return;
        }
        // Readiness is evaluated only after the checks pass; its Workspace snapshot is reused
        // later for telemetry.
        var readiness = EvaluateCurrentSliceReadiness();
        if (!readiness.CanSlice)
        {
            SetStatusMessage(readiness.BlockingStatus, isFailure: true);
            SetResultMessage(readiness.BlockingSummary);
            await SaveEarlySlicingFailureAsync("Readiness: " + readiness.BlockingSummary.Format(Texts));
            NotifyQuickPrintPresentation();
            return;
        }
        // Readiness is expected to imply these selections. This throw sits outside the try below,
        // so it escapes SliceCoreAsync instead of becoming a user-facing status.
        if (_installation is null || SelectedPrinter is null || SelectedMaterial is null || SelectedQuality is null)
        {
            throw new InvalidOperationException("切片准备结果与当前选择状态不一致。");
        }

        // The engine service and every telemetry report read this one snapshot rather than
        // _installation directly.
        var slicingEnvironment = SlicingEnvironmentSnapshot.Capture(_installation);
        var workspace = readiness.Workspace;
        var overrides = CreateCurrentSlicingOverrides(SelectedPrinter);
        // The stamp records each input that affects output: workspace revision, active plate,
        // model path, installation, printer, material, quality, overrides, filament profiles and
        // colors. SliceInputsMatchCurrent compares against it to detect edits made while the
        // engine runs.
        var inputStamp = SlicingInputStamp.Capture(
            _workspaceService.Revision,
            workspace.ActivePlateId,
            ModelPath,
            slicingEnvironment.Installation,
            SelectedPrinter,
            SelectedMaterial,
            SelectedQuality,
            overrides,
            _orcaPrinterOverrides,
            _orcaFilamentOverrides,
            CaptureFilamentProfiles(),
            CaptureFilamentColors());
        // Reuses the local diagnostic attempt id when one is set, so telemetry correlates with it;
        // otherwise it uses a new GUID in "N" format (32 hex digits, no hyphens).
        var telemetryAttemptId = string.IsNullOrEmpty(_localDiagnosticAttempt)
            ? Guid.NewGuid().ToString("N")
            : _localDiagnosticAttempt;
        var telemetryStartedAtUtc = DateTimeOffset.UtcNow;
        // Advanced as the attempt moves on (PrepareModel, RunEngine, Ready), so a report from the
        // catch block names the stage that was reached.
        string telemetryStage = "PrepareModel";
        // Stays null until the request is built; reports made before then fall back to the current
        // overrides in CreateSlicingTelemetryReport.
        SliceRequest? telemetryRequest = null;
        string? preparedAttemptDirectory = null;
        // Captured before results are cleared, so a cancellation can restore the summary of a
        // still-reusable artifact.
        var previousReadyResultSummary = HasReusableReadyArtifact() ? ResultSummary : null;
        ClearPlateBatchSliceResults(DesktopDisplayMessage.Resource("Slice.Batch.Clear.Single"));
        // IsBusy is set only after the early exits above; from here the finally block resets it.
        IsBusy = true;
        ProgressPercent = 0;
        SetLocalizedStatus("Slice.Status.Preparing");
        try
        {
            // Removes prepared attempts older than one day before a new directory is created.
            await _preparedModelStorage.CleanupStaleAsync(DateTimeOffset.UtcNow, TimeSpan.FromDays(1), cancellationToken);
            // Assigned inside the try so the finally block deletes it on every outcome; if
            // creation fails it stays null when passed to TryDeleteAttemptDirectory.
            preparedAttemptDirectory = _preparedModelStorage.CreateAttemptDirectory("slice");
            var preparedModelPath = Path.Combine(
                preparedAttemptDirectory,
                DesktopMultiItemOutput.SafeFileName(Path.GetFileNameWithoutExtension(ModelPath), ".stl"));
            var flatteningStage = DesktopDisplayMessage.Resource("Task.Slicing.Stage.FlattenBuildVolume");
            SetSlicingOperationStage(flatteningStage);
            SetStatusMessage(flatteningStage, false);
            // Only Orca asks for simplified per-mesh objects and prefers raw per-mesh inputs.
            var simplifyPerMeshObjects = SelectedPrinter.Engine == SlicerEngineKind.Orca;
            var preferRawPerMeshObjectInputs = SelectedPrinter.Engine == SlicerEngineKind.Orca;
            // Only non-Orca engines get a combined STL at preparedModelPath; for Orca the path is
            // replaced below by the first object's file.
            if (SelectedPrinter.Engine != SlicerEngineKind.Orca)
            {
                await _workspaceService.ExportSliceInputAsync(preparedModelPath, cancellationToken);
            }
            IReadOnlyList<SliceObjectInput>? objectInputs = null;
            // Per-object inputs are built only for Orca and Cura; for any other engine
            // objectInputs stays null and the engine works from the combined STL.
            if (SelectedPrinter.Engine is SlicerEngineKind.Orca or SlicerEngineKind.Cura)
            {
                // Only settings marked settable per mesh are compiled into each object's own
                // overrides.
                var perMeshSettings = _resolvedSettings
                    .Where(static setting => setting.SettablePerMesh)
                    .ToArray();
                var exportedObjects = await _workspaceService.ExportSliceObjectsAsync(
                    Path.Combine(preparedAttemptDirectory, "objects"),
                    cancellationToken,
                    simplifyPerMeshObjects,
                    preferRawPerMeshObjectInputs);
                // Orca receives only model-role meshes, while Cura receives every exported object
                // whatever its role.
                var sliceableObjects = SelectedPrinter.Engine == SlicerEngineKind.Orca
                    ? exportedObjects.Where(input => input.Role == WorkspaceMeshRole.Model)
                    : exportedObjects;
                // Support and material face paints are attached only for Orca. Any support paint
                // kind other than SupportEnforcer becomes a Blocker facet.
                objectInputs = sliceableObjects.Select(input =>
                        new SliceObjectInput(
                            input.ObjectId,
                            input.ModelPath,
                            _settingOverrideCompiler.Compile(perMeshSettings, input.SlicingOverrides),
                            input.ExtruderIndex,
                            SupportFacets: SelectedPrinter.Engine != SlicerEngineKind.Orca || input.SupportFacePaints is null
                                ? null
                                : input.SupportFacePaints.Select(paint => new SliceSupportFacet(
                                    paint.TriangleIndex,
                                    paint.Kind == WorkspaceFacePaintKind.SupportEnforcer
                                        ? SliceSupportFacetKind.Enforcer
                                        : SliceSupportFacetKind.Blocker)).ToArray(),
                            MaterialFacets: SelectedPrinter.Engine != SlicerEngineKind.Orca || input.MaterialFacePaints is null
                                ? null
                                : input.MaterialFacePaints.Select(paint => new SliceMaterialFacet(
                                    paint.TriangleIndex,
                                    paint.ExtruderIndex,
                                    paint.SubdivisionPath,
                                    ToSliceHeightBand(paint.HeightBand))).ToArray()))
                    .ToArray();
            }
            if (SelectedPrinter.Engine == SlicerEngineKind.Orca)
            {
                // objectInputs was filled by the branch above for Orca. First() throws when no
                // model-role object was exported, and the general catch then reports it at stage
                // PrepareModel.
                preparedModelPath = objectInputs!.First().ModelPath;
            }
            var modelDisplayName = SliceOutputPathFactory.GetEffectiveTaskName(ModelName);
            // The output path is built from the effective task name and the printer and material
            // display names.
            var outputPath = _sliceOutputPathFactory.Create(
                modelDisplayName,
                SelectedPrinter.DisplayName,
                null,
                SelectedMaterial.DisplayName);
            var profileDirectory = _installation.OrcaProfilesDirectory;
            // The printer and filament override dictionaries are copied with ordinal keys, so the
            // request holds its own instances. The engine is given a ten-minute timeout.
            var request = new SliceRequest(
                SelectedPrinter.Engine,
                preparedModelPath,
                outputPath,
                ResolvePrinterProfileDirectory(profileDirectory, SelectedPrinter),
                SelectedMaterial.EffectiveProfileId,
                SelectedQuality.Id,
                SelectedPrinter.Printer,
                SelectedPrinter.Mode,
                overrides,
                TimeSpan.FromMinutes(10),
                objectInputs,
                PrinterOverrides: new Dictionary<string, string>(_orcaPrinterOverrides, StringComparer.Ordinal),
                FilamentOverrides: new Dictionary<string, string>(_orcaFilamentOverrides, StringComparer.Ordinal),
                FilamentProfiles: CaptureFilamentProfiles(),
                FilamentColors: CaptureFilamentColors())
            {
                ModelDisplayName = modelDisplayName,
                LayerEvents = CreateHeightColorChangeEvents()
            };
            telemetryRequest = request;

            telemetryStage = "RunEngine";
            // Progress<T> runs this callback on the synchronization context captured here. Each
            // report updates the percent and the stage, and a Failed stage is shown as a failure
            // status.
            var progress = new Progress<SliceProgress>(value =>
            {
                ProgressPercent = value.Percent;
                var stage = SlicingOperationPresentation.Stage(value.Stage);
                SetSlicingOperationStage(stage);
                SetStatusMessage(stage, value.Stage == SliceStage.Failed);
            });
            var service = new LocalSlicingService(
                slicingEnvironment.Installation,
                _orcaCompiler,
                _processHost,
                _gcodeInspector,
                _artifactManifestService);
            // The extra cancellation check after slicing sends a late cancellation down the cancel
            // path even when the engine returned a result.
            var result = await service.SliceAsync(request, progress, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // If any stamped input changed during slicing, the result is dropped and marked stale
            // rather than presented.
            if (!SliceInputsMatchCurrent(inputStamp, true))
            {
                ClearArtifact(DesktopDisplayMessage.Resource("Slice.Result.InputChanged"));
                IsArtifactStale = true;
                SetLocalizedStatus("Slice.Status.InputChanged", isFailure: true);
                SetLocalizedResultSummary("Slice.Result.InputChanged");
                ShowSliceStatusNotification(reset: true);
                return;
            }
            // Runs for successful and failed results alike.
            ReportSevereSlicingWarnings(result);
            if (result.Success)
            {
                ClearSlicingFailurePresentation();
                SetLocalizedStatus("Slice.Status.BuildingPreview");
                // Statistics show the size in KiB (2048 bytes gives 2.0), the layer count or "?"
                // when unknown, and the output path.
                SetLocalizedResultSummary(result.Summary is null
                    ? "Slice.Result.NoStatistics"
                    : "Slice.Result.Statistics",
                    result.Summary is null ? [] : [
                        result.Summary.FileSizeBytes / 1024d,
                        result.Summary.LayerCount?.ToString() ?? "?",
                        result.OutputPath
                    ]);
            }
            else
            {
                // The first Error-severity issue supplies the failure presentation; without one,
                // the process result is translated instead, with its exit code as the fallback
                // detail.
                var issue = result.Issues.FirstOrDefault(static issue =>
                    issue.Severity == SliceIssueSeverity.Error);
                SetSlicingFailurePresentation(issue is null
                    ? SlicerFailureTranslator.TranslateProcessFailure(result.Process)
                    : new SlicerFailurePresentation(
                        issue.Code,
                        issue.UserTitle ?? "Slicing did not finish",
                        issue.Message,
                        issue.TechnicalDetails ?? $"Slicer exit code: {result.Process.ExitCode}"));
            }
            if (!result.Success)
            {
                await ReportSlicingFailureAsync(CreateSlicingTelemetryReport(
                    telemetryAttemptId, telemetryStage, telemetryStartedAtUtc,
                    slicingEnvironment, workspace, telemetryRequest, result, null));
            }
            // A ready artifact requires a sendable result that carries a summary, a manifest and a
            // manifest path; otherwise an earlier artifact is kept only if it is reusable.
            if (result.CanSendToPrinter &&
                result.Summary is not null &&
                result.ArtifactManifest is not null &&
                result.ArtifactManifestPath is not null)
            {
                // The candidate is disposed at the end of this block; Commit below yields the
                // document that becomes PreviewDocument.
                using var previewCandidate = await GCodePreviewLoadCandidate.CreateAsync(
                    _previewParser,
                    result.OutputPath,
                    CreatePreviewParserOptions(overrides),
                    inspector: null,
                    cancellationToken);
                await PresentGCodeCandidateAsync(previewCandidate, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // This second stamp check covers edits made while the preview was parsed and
                // presented.
                if (!SliceInputsMatchCurrent(inputStamp, true))
                {
                    ClearArtifact(DesktopDisplayMessage.Resource("Slice.Result.Reslice"));
                    IsArtifactStale = true;
                    SetLocalizedStatus("Slice.Status.PreviewInputChanged", isFailure: true);
                    SetLocalizedResultSummary("Slice.Result.Reslice");
                    RestoreGCodeFrame?.Invoke();
                    return;
                }
                // These fields and the stamp are set only after both stamp checks passed, so the
                // stored stamp describes inputs that matched at both points.
                _lastSliceResult = result;
                _originalGCodeSliceResult = result;
                _readyArtifactInputStamp = inputStamp;
                var document = previewCandidate.Commit();
                PreviewDocument = document;
                SetLocalizedArtifactStatus("Notification.ArtifactReady", result.ArtifactManifest.ArtifactId);
                IsArtifactReady = true;
                IsArtifactStale = false;
                SetLocalizedStatus("Slice.Status.Ready");
                RefreshPreviewResultStatistics(result.Summary, document);
                // Raised before the layer selection, which then jumps to the top layer of the new
                // preview.
                OnPropertyChanged(nameof(PreviewMaximumLayer));
                OnPropertyChanged(nameof(PreviewBounds));
                SelectedLayerIndex = PreviewMaximumLayer;
                SelectPreviewLayer(SelectedLayerIndex);
                OnPropertyChanged(nameof(CanExportGCode));
                OnPropertyChanged(nameof(CanOpenSendDialog));
                OnPropertyChanged(nameof(PreviewReviewStatusText));
                ActivatePreview();
                telemetryStage = "Ready";
                // Success is reported only here, after the preview is active. A successful result
                // lacking a manifest or summary reports neither success nor failure.
                ReportSlicingSuccess(CreateSlicingTelemetryReport(
                    telemetryAttemptId, telemetryStage, telemetryStartedAtUtc,
                    slicingEnvironment, workspace, telemetryRequest, result, null));
            }
            else
            {
                ClearArtifactUnlessReusable(DesktopDisplayMessage.Resource("Slice.Status.NotReady"));
            }
        }
        catch (OperationCanceledException)
        {
            ClearSlicingFailurePresentation();
            // A cancelled attempt keeps a still-reusable earlier artifact and restores its
            // summary, or shows a generic message when none was captured.
            if (HasReusableReadyArtifact())
            {
                SetLocalizedStatus("Slice.Status.CancelledKeepLast");
                if (string.IsNullOrWhiteSpace(previousReadyResultSummary))
                {
                    SetLocalizedResultSummary("Slice.Result.CancelledKeepLast");
                }
                else
                {
                    ResultSummary = previousReadyResultSummary;
                }
                OnPropertyChanged(nameof(CanExportGCode));
                OnPropertyChanged(nameof(CanOpenSendDialog));
                NotifyQuickPrintPresentation();
            }
            else
            {
                ClearArtifact(DesktopDisplayMessage.Resource("Slice.Result.Cancelled"));
                SetLocalizedStatus("Slice.Failure.Cancelled.Title");
                SetLocalizedResultSummary("Slice.Result.Cancelled");
            }
        }
        catch (Exception exception)
        {
            // Other exceptions are reported with whichever stage and request had been reached and
            // no result.
            SetSlicingFailurePresentation(SlicerFailureTranslator.TranslateException(exception));
            await ReportSlicingFailureAsync(CreateSlicingTelemetryReport(
                telemetryAttemptId, telemetryStage, telemetryStartedAtUtc,
                slicingEnvironment, workspace, telemetryRequest, null, exception));
        }
        finally
        {
            // Runs on every exit from the try, including the early returns for changed inputs.
            _preparedModelStorage.TryDeleteAttemptDirectory(preparedAttemptDirectory);
            IsBusy = false;
        }
    }

    private void ReportSevereSlicingWarnings(SliceResult result)
    {
        // Only the firmware_metadata_write_failed issue counts as severe here, and it is reported
        // even when slicing succeeded.
        var firmwareIssue = result.Issues.FirstOrDefault(issue =>
            string.Equals(
                issue.Code,
                "firmware_metadata_write_failed",
                StringComparison.Ordinal));
        // Prefers the crash service, falling back to the slicing telemetry service when it
        // implements the crash interface; with neither, nothing is reported.
        var reporter = _crashTelemetryService as IDesktopCrashTelemetryService
            ?? _slicingTelemetryService as IDesktopCrashTelemetryService;
        if (firmwareIssue is null || reporter is null)
        {
            return;
        }
        // The issue is wrapped as an InvalidDataException carrying its technical details or
        // message, tagged with its code and sent at Error level.
        DesktopCrashTelemetryReporter.ReportBestEffort(
            reporter,
            "Slicing.FirmwareMetadata",
            new InvalidDataException(
                firmwareIssue.TechnicalDetails ?? firmwareIssue.Message),
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["issue_code"] = firmwareIssue.Code
            },
            "Error");
    }

    private SlicingTelemetryReport CreateSlicingTelemetryReport(string attemptId, string stage,
        DateTimeOffset startedAtUtc, SlicingEnvironmentSnapshot environment,
        ModelWorkspaceSnapshot workspace, SliceRequest? request, SliceResult? result, Exception? exception)
    {
        // The selections are read again at report time rather than taken from the request, and
        // each missing one throws.
        var printer = SelectedPrinter ?? throw new InvalidOperationException("切片遥测缺少打印机 Profile。 ");
        var material = SelectedMaterial ?? throw new InvalidOperationException("切片遥测缺少耗材 Profile。 ");
        var quality = SelectedQuality ?? throw new InvalidOperationException("切片遥测缺少工艺 Profile。 ");
        // Cura reports its own runtime when installed, otherwise the Orca runtime; every other
        // engine reports Orca.
        var runtime = printer.Engine == SlicerEngineKind.Cura
            ? environment.Installation.CuraRuntime ?? environment.Installation.OrcaRuntime
            : environment.Installation.OrcaRuntime;
        // Takes values from the request once it exists; earlier failures recompute the current
        // ones.
        var effective = request?.Overrides
            ?? CreateCurrentSlicingOverrides(printer);
        var printerOverrides = request?.PrinterOverrides
            ?? _orcaPrinterOverrides;
        var filamentOverrides = request?.FilamentOverrides
            ?? _orcaFilamentOverrides;
        // Merged and sorted by key and then value, so the hash does not depend on dictionary
        // order; for example {b=1} and {a=2} give "a=2\nb=1".
        var namedDiagnostics = effective
            .Concat(printerOverrides)
            .Concat(filamentOverrides)
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .ThenBy(pair => pair.Value, StringComparer.Ordinal)
            .ToArray();
        var diagnosticStatement = string.Join("\n", namedDiagnostics
            .Select(static pair => pair.Key + "=" + pair.Value));
        var account = _accountSession.Snapshot;
        // The object count uses the request's object inputs when present, otherwise the workspace
        // objects. When a key appears in several sources, DiagnosticSettings keeps the last pair
        // after sorting, which is the ordinally greatest value.
        return new SlicingTelemetryReport(
            attemptId,
            stage,
            startedAtUtc,
            DateTimeOffset.UtcNow - startedAtUtc,
            ModelPath,
            printer.DisplayName,
            printer.Printer,
            material.Id,
            quality.Id,
            runtime.RuntimeId,
            runtime.Version,
            environment.ProfilePackId,
            request?.ObjectInputs?.Count ?? workspace.Objects.Count,
            namedDiagnostics.Length,
            SlicingTelemetryPayloadBuilder.Hash(diagnosticStatement),
            SupportEnabled,
            BrimEnabled,
            account.IsAuthenticated,
            account.UserId,
            result,
            exception)
        {
            DiagnosticSettings = namedDiagnostics
                .GroupBy(static pair => pair.Key, StringComparer.Ordinal)
                .ToDictionary(static group => group.Key, static group => group.Last().Value, StringComparer.Ordinal)
        };
    }

    private void ReportSlicingSuccess(SlicingTelemetryReport report)
    {
        _slicingTelemetryService?.ReportSuccess(report);
        // The log write is not awaited, so the success path does not wait for it.
        _ = TryWriteSlicingLogAsync("SlicingCompleted", report, "Information");
    }

    private async Task ReportSlicingFailureAsync(SlicingTelemetryReport report)
    {
        _slicingTelemetryService?.ReportFailure(report);
        // Unlike the success path, the failure path awaits the log write.
        await TryWriteSlicingLogAsync("SlicingFailed", report, "Error");
    }
}
