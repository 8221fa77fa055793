/*
 * Handles parameter presets, the local print queue and the send dialog for the main window.
 * Applying a custom preset resolves its material and quality, compiles its overrides against
 * freshly loaded settings, and then replaces the override dictionaries and refreshes the
 * workspace. A system quality preset only switches or reloads the quality. The queued-job,
 * sliced-artifact and external G-code flows each reset the same fields (_queuedArtifactReference,
 * _externalArtifactReference, _externalArtifactDraft, _activeQueueJobId and the two flow flags)
 * before they open the dialog and refresh preflight. The dialog's primary action then closes,
 * navigates, saves to the queue or starts the print command.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Text.Json;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using PriraFen.Modeling;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Any failed guard ends with a status message and no exception. Any exception raised inside
    /// the try block is logged and shown as ApplyFailed, and none reaches the caller.
    /// </summary>
    [RelayCommand]
    private void ApplyParameterPreset()
    {
        // A missing option, a missing printer or CanApplyParameterPreset being false all produce
        // the same SelectionRequired status.
        if (!CanApplyParameterPreset || SelectedParameterPresetOption is not { } presetOption || SelectedPrinter is null)
        {
            SetParameterPresetStatus("Preset.Runtime.SelectionRequired");
            return;
        }

        // An option that carries a system quality is handled by that path, even if the option also
        // has a custom preset.
        if (presetOption.SystemQuality is { } systemQuality)
        {
            ApplySystemQualityPreset(systemQuality);
            return;
        }

        if (presetOption.CustomPreset is not { } preset)
        {
            SetParameterPresetStatus("Preset.Runtime.Missing");
            return;
        }

        try
        {
            // The engine must match exactly, and the profile directory must match ignoring case. A
            // preset saved for another printer throws here, so the catch reports ApplyFailed and
            // no state changes.
            if (preset.Engine != SelectedPrinter.Engine ||
                !string.Equals(preset.PrinterProfileDirectoryName, SelectedPrinter.ProfileDirectoryName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("所选 Preset 不属于当前切片引擎和机型。");
            }

            // Both lookups happen before any state changes. An archived material that can't be
            // resolved, or a missing quality, leaves the current selection untouched.
            var material = ResolveArchivedMaterialProfile(Materials, preset.MaterialProfile, preset.BaseMaterialProfile, "参数预设");
            var quality = FindCompatibleQuality(preset.QualityProfile) ??
                          throw new InvalidOperationException("质量 Profile 已不存在：" + preset.QualityProfile);

            // The settings loaded for printer, material and quality are the baseline the preset
            // overrides are compiled against. They also become _resolvedSettings further down.
            var materialSettings = LoadResolvedSettings(SelectedPrinter, material.EffectiveProfileId, quality.Id);
            var compiledOverrides = _settingOverrideCompiler.Compile(materialSettings, preset.Overrides);
            // These empty defaults mean a non-Orca engine, or a null _installation, adds no
            // printer or filament overrides and adds zero to the reported count.
            IReadOnlyDictionary<string, string> orcaPrinterOverrides = new Dictionary<string, string>();
            IReadOnlyDictionary<string, string> orcaFilamentOverrides = new Dictionary<string, string>();
            // Orca printer and filament overrides are each compiled against their own catalog from
            // the printer's profile directory. A null override set on the preset is treated as
            // empty.
            if (SelectedPrinter.Engine == SlicerEngineKind.Orca && _installation is not null)
            {
                var profileDirectory = ResolvePrinterProfileDirectory(_installation.OrcaProfilesDirectory, SelectedPrinter);
                orcaPrinterOverrides = _settingOverrideCompiler.Compile(
                    _settingCatalog.LoadOrcaPrinter(profileDirectory, SelectedPrinter.Printer),
                    preset.PrinterOverrides ?? new Dictionary<string, string>());
                orcaFilamentOverrides = _settingOverrideCompiler.Compile(
                    _settingCatalog.LoadOrcaFilament(profileDirectory, material.EffectiveProfileId),
                    preset.FilamentOverrides ?? new Dictionary<string, string>());
            }

            // The build volume comes from the new settings and is computed before the selection or
            // any override dictionary is touched.
            var workspaceBuildVolume = ResolveBuildVolumeForPrinter(SelectedPrinter, materialSettings);
            // The flag is true only while the two selections are assigned. The finally block
            // clears it even if a setter throws.
            _refreshingProfileSelection = true;
            try
            {
                SelectedMaterial = material;
                SelectedQuality = quality;
            }
            finally
            {
                _refreshingProfileSelection = false;
            }

            _resolvedSettings = materialSettings;
            // The current simplified toggles are captured before the overrides are cleared, so
            // they can be passed to the restore step below.
            var preservedSimplifiedState = (InfillPercent, SupportEnabled, BrimEnabled);
            _settingOverrides.Clear();
            // A compiled override is dropped only when it is a simplified key that has a resolved
            // baseline equal to the preset's value. For example, an override that matches the
            // baseline value is discarded, while any non-simplified key, or a key with no baseline
            // value, is always kept.
            foreach (var (key, value) in compiledOverrides)
                if (!SimplifiedSlicerOverrideMapper.IsSimplifiedKey(SelectedPrinter.Engine, key) ||
                    !TryGetResolvedSettingValue(key, out var baselineValue) ||
                    !SimplifiedSettingValuesEqual(key, baselineValue, value))
                    _settingOverrides[key] = value;
            _brimTypeBeforeSimplifiedOff = null;
            // Toggles are first synchronised from the new overrides. The restore step then
            // receives the full compiled set, before filtering, together with the captured tuple.
            SynchronizeSimplifiedTogglesFromOverrides();
            RestoreSimplifiedTogglesWithoutKeys(compiledOverrides, preservedSimplifiedState);
            // Both Orca dictionaries are replaced wholesale, not merged, so no key from a
            // previously applied preset survives.
            _orcaPrinterOverrides.Clear();
            foreach (var (key, value) in orcaPrinterOverrides)
                _orcaPrinterOverrides[key] = value;
            _orcaFilamentOverrides.Clear();
            foreach (var (key, value) in orcaFilamentOverrides)
                _orcaFilamentOverrides[key] = value;
            // Bed types are refreshed only after the printer overrides have been replaced.
            RefreshOrcaBedTypes();
            // Invalid keys and drafts refer to the override set that was just discarded, so they
            // are cleared.
            _invalidSettingKeys.Clear();
            _invalidSettingDrafts.Clear();

            ApplyWorkspaceBuildVolume(workspaceBuildVolume, SelectedPrinter.DisplayName);
            RefreshWorkspaceSnapshot();
            ApplySettingFilter();
            UpdateOverrideSummary();
            RefreshDualExtrusionEditor();
            // The previous slice output no longer matches the applied settings, so it is marked
            // stale with the preset name.
            MarkArtifactStale(
                DesktopDisplayMessage.Resource("Preset.Runtime.ArtifactApplied", DesktopDisplayMessage.Raw(preset.Name)),
                true);
            // The count uses compiledOverrides before the simplified filter. With 5 compiled, 2
            // printer and 1 filament overrides the status reports 8, even if some simplified keys
            // were dropped above.
            SetParameterPresetStatus("Preset.Runtime.Applied", preset.Name, compiledOverrides.Count + orcaPrinterOverrides.Count + orcaFilamentOverrides.Count);
            // The active key is recorded before persistence is queued, so the queued state
            // includes the new preset.
            SetActiveParameterPreset(presetOption.Key);
            QueueCurrentParameterPersistence();
        }
        catch (Exception ex)
        {
            Trace.TraceError("Parameter preset apply failed: {0}", ex);
            SetParameterPresetStatus("Preset.Runtime.ApplyFailed");
        }
    }

    /// <summary>
    /// Only calls ApplyParameterPreset. The outcome is reported through the preset status, not
    /// returned.
    /// </summary>
    public void ApplySelectedParameterPresetAndArchive()
    {
        ApplyParameterPreset();
    }

    /// <summary>
    /// The option is matched by ordinal key against the current list, so the stored selection is
    /// always the list's own instance. With no match, the selection becomes null.
    /// </summary>
    public void PrepareMainParameterPresetSelection(ParameterPresetOption option)
    {
        ArgumentNullException.ThrowIfNull(option);
        SelectedParameterPresetOption = AvailableParameterPresets.FirstOrDefault(candidate =>
            string.Equals(candidate.Key, option.Key, StringComparison.Ordinal));
    }

    /// <summary>
    /// Selects the main option whose key equals _activeParameterPresetKey. It is set to null if no
    /// available preset has that key.
    /// </summary>
    public void RestoreMainParameterPresetSelection()
    {
        SelectedMainParameterPresetOption = AvailableParameterPresets.FirstOrDefault(option =>
            string.Equals(option.Key, _activeParameterPresetKey, StringComparison.Ordinal));
    }

    /// <summary>
    /// Looks up the quality by id, ignoring case, in the current Qualities list. A quality that is
    /// no longer listed throws and is reported as SystemApplyFailed.
    /// </summary>
    private void ApplySystemQualityPreset(SlicerPresetOption quality)
    {
        try
        {
            var availableQuality = Qualities.FirstOrDefault(option =>
                string.Equals(option.Id, quality.Id, StringComparison.OrdinalIgnoreCase)) ??
                throw new InvalidOperationException("系统工艺 Profile 已不存在：" + quality.Id);
            // When another quality is selected, assigning it is the only step taken here. When the
            // same quality is already selected, the settings are reloaded and the artifact is
            // marked stale directly instead.
            if (!string.Equals(SelectedQuality?.Id, availableQuality.Id, StringComparison.OrdinalIgnoreCase))
            {
                SelectedQuality = availableQuality;
            }
            else
            {
                RefreshProfileSettings(true);
                MarkArtifactStale(
                    DesktopDisplayMessage.Resource("Preset.Runtime.ArtifactSystemRestored", DesktopDisplayMessage.Raw(availableQuality.DisplayName)),
                    true);
            }

            // Simplified toggles go back to the profile's values in both branches.
            ResetSimplifiedTogglesToProfile();
            SetParameterPresetStatus("Preset.Runtime.SystemApplied", availableQuality.DisplayName);
            // The "system:" prefix keeps system quality keys apart from custom preset keys in
            // _activeParameterPresetKey.
            SetActiveParameterPreset("system:" + availableQuality.Id);
            QueueCurrentParameterPersistence();
        }
        catch (Exception ex)
        {
            Trace.TraceError("System quality preset apply failed: {0}", ex);
            SetParameterPresetStatus("Preset.Runtime.SystemApplyFailed");
        }
    }

    /// <summary>
    /// The first guard throws before IsBusy is set. Every later failure is reported through a
    /// status message and then rethrown, so callers must handle the exceptions.
    /// </summary>
    public async Task ImportParameterPresetAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        if (!CanImportParameterPreset || SelectedPrinter is null)
        {
            throw new InvalidOperationException("请先切换到全局 / Plate 作用域并选择机型。");
        }

        IsBusy = true;
        try
        {
            // This check is inside the try block, so the failure is logged as ImportFailed and
            // IsBusy is reset by the finally block.
            if (SelectedMaterial is null || SelectedQuality is null)
            {
                throw new InvalidOperationException("请先选择当前材料与基础工艺。");
            }

            // The import context passes the current printer directory, material id and quality id
            // to the package service.
            var draft = await _parameterPresetPackageService.ImportAsync(
                sourcePath,
                new SlicerParameterPresetImportContext(
                    SelectedPrinter.ProfileDirectoryName,
                    SelectedMaterial.Id,
                    SelectedQuality.Id),
                cancellationToken);
            // A package built for another engine or printer directory is rejected with
            // InvalidDataException after it has been read, and before anything is saved.
            if (draft.Engine != SelectedPrinter.Engine ||
                !string.Equals(draft.PrinterProfileDirectoryName, SelectedPrinter.ProfileDirectoryName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"导入包属于 {draft.Engine}/{draft.PrinterProfileDirectoryName}，当前为 {SelectedPrinter.Engine}/{SelectedPrinter.ProfileDirectoryName}。");
            }

            var material = ResolveArchivedMaterialProfile(Materials, draft.MaterialProfile, draft.BaseMaterialProfile, "导入包");
            var quality = FindCompatibleQuality(draft.QualityProfile) ?? throw new InvalidDataException("导入包质量 Profile 已不存在：" + draft.QualityProfile);
            // The draft's overrides are compiled against the settings resolved for its own
            // material and quality. The stored preset keeps the compiled result, not the raw
            // package values.
            var materialSettings = LoadResolvedSettings(SelectedPrinter, material.EffectiveProfileId, quality.Id);
            var compiled = _settingOverrideCompiler.Compile(materialSettings, draft.Overrides);
            var saved = await _parameterPresetStore.SaveAsync(draft with { Overrides = compiled }, cancellationToken);
            // Reloads the preset list and passes the saved id alongside it.
            await RefreshParameterPresetsAsync(cancellationToken, saved.Id);
            SetParameterPresetStatus("Preset.Runtime.Imported", saved.Name, saved.Overrides.Count);
        }
        catch (OperationCanceledException)
        {
            SetParameterPresetStatus("Preset.Runtime.ImportCancelled");
            throw;
        }
        catch (Exception ex)
        {
            Trace.TraceError("Parameter preset import failed: {0}", ex);
            SetParameterPresetStatus("Preset.Runtime.ImportFailed");
            throw;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Throws before IsBusy is set when there is no selected preset or export is disabled.
    /// Cancellation and other failures update the status and are rethrown.
    /// </summary>
    public async Task ExportParameterPresetAsync(string destinationPath, CancellationToken cancellationToken = default)
    {
        if (!CanExportParameterPreset || SelectedParameterPreset is not { } preset)
        {
            throw new InvalidOperationException("请先选择要导出的参数 Preset。");
        }

        IsBusy = true;
        try
        {
            await _parameterPresetPackageService.ExportAsync(preset, destinationPath, cancellationToken);
            SetParameterPresetStatus("Preset.Runtime.Exported", preset.Name);
        }
        catch (OperationCanceledException)
        {
            SetParameterPresetStatus("Preset.Runtime.ExportCancelled");
            throw;
        }
        catch (Exception ex)
        {
            Trace.TraceError("Parameter preset export failed: {0}", ex);
            SetParameterPresetStatus("Preset.Runtime.ExportFailed");
            throw;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns true only when the job was written to the ledger. A disabled queue, no job draft,
    /// cancellation of this token, or one of the listed I/O and data errors each return false with
    /// a status. Any other exception, including a cancellation that did not come from this token,
    /// propagates.
    /// </summary>
    private async Task<bool> SaveCurrentArtifactToQueueAsync(CancellationToken cancellationToken)
    {
        if (!PrintQueueEnabled)
        {
            SetLocalizedStatus("Workspace.Status.QueueDisabled");
            return false;
        }

        var draft = CreatePrintJobDraft();
        if (draft is null)
        {
            SetLocalizedStatus("Workspace.Status.QueueArtifactRequired");
            return false;
        }

        try
        {
            // The job is tied to the locked print target. Without one, the target name is stored
            // as an empty string.
            var queued = await _jobLedgerStore.EnqueueDurableAsync(
                draft,
                ResolveLedgerTargetStableId(LockedPrintTarget),
                LockedPrintTarget?.DisplayName ?? string.Empty,
                cancellationToken);
            // The ledger is reloaded before selection, so the new job can be found in QueueJobs.
            // If it is absent, the selection becomes null.
            await RefreshJobLedgerAsync(cancellationToken);
            SelectedQueueJob = QueueJobs.FirstOrDefault(job => job.JobId == queued.JobId);
            SetLocalizedStatus("Workspace.Status.Queued");
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            SetLocalizedStatus("Workspace.Status.QueueCancelled");
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            SetLocalizedStatus("Notification.Failure.QueueSave", true, DesktopErrorPresentation.CreateMessage(ex));
            // The full exception text is kept for the send dialog's technical details, while the
            // status shows the user-facing message.
            SetSendFailureTechnicalDetailsRaw(ex.ToString());
            return false;
        }
    }

    /// <summary>
    /// Checks the job's stored G-code against its manifest before any send state changes. Any
    /// verification or identity failure returns with only a status message.
    /// </summary>
    [RelayCommand]
    private async Task OpenSelectedQueueJobAsync(CancellationToken cancellationToken)
    {
        if (SelectedQueueJob is not { } queueJob)
        {
            SetLocalizedStatus("Workspace.Status.QueueSelectionRequired");
            return;
        }

        var verification = await _artifactManifestService.VerifyGCodeAsync(
            queueJob.ManifestPath,
            queueJob.GCodePath,
            cancellationToken);
        if (!verification.CanSend || verification.Manifest is null)
        {
            Trace.TraceWarning("Queue artifact verification failed: {0}", verification.Message);
            SetLocalizedStatus("Workspace.Status.QueueFileInvalid", true);
            return;
        }

        // Artifact ids are compared exactly, and SHA-256 values ignoring case. A file replaced
        // after queueing fails this check even if its own manifest is consistent.
        if (!string.Equals(verification.Manifest.ArtifactId, queueJob.ArtifactId, StringComparison.Ordinal) ||
            !string.Equals(verification.Manifest.GCodeSha256, queueJob.GCodeSha256, StringComparison.OrdinalIgnoreCase))
        {
            SetLocalizedStatus("Workspace.Status.QueueIdentityMismatch", true);
            return;
        }

        // The reference uses the manifest's artifact id, hash and motion block, together with the
        // queue job's path and machine type. The display name falls back to a name derived from
        // the job's model name.
        _queuedArtifactReference = new PrintArtifactReference(
            verification.Manifest.ArtifactId,
            queueJob.GCodePath,
            verification.Manifest.GCodeSha256,
            true,
            queueJob.MachineType)
        {
            ModelDisplayName = verification.Manifest.ModelDisplayName ?? SliceOutputPathFactory.GetModelName(queueJob.ModelName),
            RequiredMotionBlock = verification.Manifest.RequiredMotionBlock
        };
        // External-file state is cleared so that only the queued artifact reference is set in this
        // flow.
        _externalArtifactReference = null;
        _externalArtifactDraft = null;
        _activeQueueJobId = queueJob.JobId;
        IsQueueJobSendFlow = true;
        IsExternalArtifactSendFlow = false;
        SelectedPrintSubmissionMode = PrintSubmissionMode.UploadAndStart;
        IsSaveToQueueSelected = false;
        IsQueueSaveCompleted = false;
        SendDialogPhase = SendDialogPhase.Compose;
        SetSendFailureTechnicalDetailsRaw(string.Empty);
        SetSendArtifactStatusText("Send.Runtime.Artifact.QueueReady");
        // The target chooser is shown only when no print target is locked.
        IsSendConnectionChooserVisible = LockedPrintTarget is null;
        IsSendTechnicalDetailsVisible = false;
        IsSendPreflightDetailsVisible = false;
        UpdateSendDialogTargetPresentation(LockedPrintTarget);
        IsSendDialogOpen = true;
        // Unlike the other two send entry points, this flow starts no Wi-Fi scan before the
        // preflight refresh.
        await RefreshSendPreflightAsync(cancellationToken);
    }

    /// <summary>
    /// Only jobs still in the Queued state can be removed. For any other state a status is shown
    /// instead. Nothing is deleted here: the job id is stored and the confirmation opens.
    /// </summary>
    [RelayCommand]
    private async Task CancelSelectedQueueJobAsync(CancellationToken cancellationToken)
    {
        if (SelectedQueueJob is null)
        {
            return;
        }

        if (SelectedQueueJob.State != LocalPrintJobState.Queued)
        {
            SetLocalizedStatus("Workspace.Status.QueueSubmitting");
            return;
        }

        _pendingQueueDeleteJobId = SelectedQueueJob.JobId;
        QueueDeleteConfirmationName = SelectedQueueJob.ModelName;
        IsQueueDeleteConfirmationOpen = true;
        // Awaits an already completed task, so the command runs synchronously.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Clears the pending id so a later confirmation can't delete the job that was dismissed.
    /// </summary>
    [RelayCommand]
    private void CloseQueueDeleteConfirmation()
    {
        _pendingQueueDeleteJobId = null;
        QueueDeleteConfirmationName = string.Empty;
        IsQueueDeleteConfirmationOpen = false;
    }

    /// <summary>
    /// Deletes the job stored by CancelSelectedQueueJobAsync. With no pending id, it only closes
    /// the confirmation.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDeleteQueueJobAsync(CancellationToken cancellationToken)
    {
        var jobId = _pendingQueueDeleteJobId;
        if (jobId is null)
        {
            CloseQueueDeleteConfirmation();
            return;
        }

        // If the delete throws, the confirmation stays open and the ledger is not reloaded.
        await _jobLedgerStore.DeleteQueuedAsync(jobId, cancellationToken);
        CloseQueueDeleteConfirmation();
        await RefreshJobLedgerAsync(cancellationToken);
        SetLocalizedStatus("Workspace.Status.QueueDeleted");
    }

    /// <summary>
    /// Verifies a history job's G-code the same way as a queued job, then enqueues a new job with
    /// the original target's id and name.
    /// </summary>
    [RelayCommand]
    private async Task RequeueSelectedHistoryJobAsync(CancellationToken cancellationToken)
    {
        if (SelectedHistoryJob is not { } history)
        {
            SetLocalizedStatus("Workspace.Status.HistorySelectionRequired");
            return;
        }

        IsBusy = true;
        try
        {
            var verification = await _artifactManifestService.VerifyGCodeAsync(
                history.ManifestPath,
                history.GCodePath,
                cancellationToken);
            if (!verification.CanSend || verification.Manifest is null)
            {
                Trace.TraceWarning("History artifact verification failed: {0}", verification.Message);
                SetLocalizedStatus("Workspace.Status.HistoryFileInvalid", true);
                return;
            }

            if (!string.Equals(verification.Manifest.ArtifactId, history.ArtifactId, StringComparison.Ordinal) ||
                !string.Equals(verification.Manifest.GCodeSha256, history.GCodeSha256, StringComparison.OrdinalIgnoreCase))
            {
                SetLocalizedStatus("Workspace.Status.HistoryIdentityMismatch", true);
                return;
            }

            // The draft copies the history entry's artifact id, paths, hash, model name and
            // machine type unchanged.
            var draft = new PrintJobDraft(
                history.ArtifactId,
                history.GCodePath,
                history.ManifestPath,
                history.GCodeSha256,
                history.ModelName,
                history.MachineType);
            var queued = await _jobLedgerStore.EnqueueDurableAsync(
                draft,
                history.TargetStableId,
                history.TargetName,
                cancellationToken);
            // The new job is selected after navigating to the queue page. If the job is not in
            // QueueJobs, the selection becomes null.
            await NavigateAsync("queue", cancellationToken);
            SelectedQueueJob = QueueJobs.FirstOrDefault(job => job.JobId == queued.JobId);
            SetLocalizedStatus("Workspace.Status.HistoryRequeued");
        }
        catch (OperationCanceledException)
        {
            SetLocalizedStatus("Workspace.Status.HistoryRequeueCancelled");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            SetLocalizedStatus("Notification.Failure.QueueRequeue", true, DesktopErrorPresentation.CreateMessage(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// While a USB print runs, this shows its details instead of opening the dialog.
    /// </summary>
    [RelayCommand]
    private async Task OpenSendDialogAsync(CancellationToken cancellationToken)
    {
        if (IsUsbPrintActive)
        {
            ShowUsbPrintDetails();
            return;
        }

        if (!CanOpenSendDialog)
        {
            SetLocalizedStatus("Workspace.Status.SliceInvalid", true);
            return;
        }

        // Every queued and external reference is cleared, so the send uses the current slice
        // artifact.
        _queuedArtifactReference = null;
        _externalArtifactReference = null;
        _externalArtifactDraft = null;
        _activeQueueJobId = null;
        IsQueueJobSendFlow = false;
        IsExternalArtifactSendFlow = false;
        SelectedPrintSubmissionMode = PrintSubmissionMode.UploadAndStart;
        IsSaveToQueueSelected = false;
        IsQueueSaveCompleted = false;
        SendDialogPhase = SendDialogPhase.Compose;
        SetSendFailureTechnicalDetailsRaw(string.Empty);
        SetSendArtifactStatusText("Send.Runtime.Artifact.Ready");

        IsSendConnectionChooserVisible = LockedPrintTarget is null;
        IsSendTechnicalDetailsVisible = false;
        IsSendPreflightDetailsVisible = false;
        UpdateSendDialogTargetPresentation(LockedPrintTarget);
        IsSendDialogOpen = true;
        // The Wi-Fi scan is started before the preflight refresh is awaited.
        StartAutomaticWifiScan();
        await RefreshSendPreflightAsync(cancellationToken);
    }

    /// <summary>
    /// A busy state shows a status. A null or blank path returns without any message.
    /// </summary>
    [RelayCommand]
    private async Task OpenExternalGCodeSendDialogAsync(string? path, CancellationToken cancellationToken)
    {
        if (!CanChooseExternalGCodeForSend)
        {
            SetLocalizedStatus("Workspace.Status.SendBusy");
            return;
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // PrepareAsync failures are not caught here and propagate to the command.
        var artifact = await _externalGCodeArtifactService.PrepareAsync(path, cancellationToken);
        _externalArtifactReference = artifact.Artifact;
        // The draft has an empty manifest path, and its model name is the file name without its
        // extension. For example, a file named part.gcode gives "part".
        _externalArtifactDraft = new PrintJobDraft(
            artifact.Artifact.ArtifactId,
            artifact.Artifact.GCodePath,
            string.Empty,
            artifact.Artifact.GCodeSha256,
            Path.GetFileNameWithoutExtension(artifact.Artifact.GCodePath),
            artifact.MachineType);
        _queuedArtifactReference = null;
        _activeQueueJobId = null;
        IsQueueJobSendFlow = false;
        IsExternalArtifactSendFlow = true;
        SelectedPrintSubmissionMode = PrintSubmissionMode.UploadAndStart;
        IsSaveToQueueSelected = false;
        IsQueueSaveCompleted = false;
        SendDialogPhase = SendDialogPhase.Compose;
        SetSendFailureTechnicalDetailsRaw(string.Empty);
        SetSendArtifactStatusText("Send.Runtime.Artifact.ExternalReady");
        IsSendConnectionChooserVisible = LockedPrintTarget is null;
        IsSendTechnicalDetailsVisible = false;
        IsSendPreflightDetailsVisible = false;
        UpdateSendDialogTargetPresentation(LockedPrintTarget);
        IsSendDialogOpen = true;
        StartAutomaticWifiScan();
        await RefreshSendPreflightAsync(cancellationToken);
    }

    /// <summary>
    /// Clears the artifact references and flow flags but leaves the phase, the submission mode and
    /// the preflight results as they are.
    /// </summary>
    [RelayCommand]
    private void CloseSendDialog()
    {
        IsSendDialogOpen = false;
        _queuedArtifactReference = null;
        _externalArtifactReference = null;
        _externalArtifactDraft = null;
        _activeQueueJobId = null;
        IsQueueJobSendFlow = false;
        IsExternalArtifactSendFlow = false;
    }

    /// <summary>
    /// The send dialog's primary button does what SendPrimaryActionText says: after a success it
    /// closes the dialog and shows the printer's status (read again, nothing is sent), after a
    /// failure it sends again, after a queue save it shows the queue, with "save to queue" chosen it
    /// saves the job to the queue (the printer is not contacted), and otherwise it sends.
    /// </summary>
    [RelayCommand]
    private async Task InvokeSendPrimaryActionAsync(CancellationToken cancellationToken)
    {
        if (SendDialogPhase == SendDialogPhase.Success)
        {
            CloseSendDialog();
            SelectedDeviceSection = "status";
            await NavigateAsync("device", cancellationToken);
            await RefreshDeviceStatusAsync(cancellationToken);
        }
        else if (SendDialogPhase != SendDialogPhase.Failure && IsSaveToQueueSelected && IsQueueSaveCompleted)
        {
            CloseSendDialog();
            await NavigateAsync("queue", cancellationToken);
        }
        else if (SendDialogPhase != SendDialogPhase.Failure && IsSaveToQueueSelected)
        {
            // A false result leaves IsQueueSaveCompleted false, so the next click tries the save
            // again.
            IsQueueSaveCompleted = await SaveCurrentArtifactToQueueAsync(cancellationToken);
        }
        else
        {
            // Through the command, so that CancelSendWait still cancels the send.
            await StartPrintCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// During a USB print this shows its details and cancels nothing. Otherwise it cancels the
    /// token that StartPrintCommand passed to the running send.
    /// </summary>
    [RelayCommand]
    private void CancelSendWait()
    {
        if (IsUsbPrintActive)
        {
            ShowUsbPrintDetails();
            return;
        }

        StartPrintCommand.Cancel();
        SetDispatchStatusText("Send.Runtime.Dispatch.StoppingWait");
    }

    /// <summary>
    /// Returns to composing, with the chooser shown and every preflight result cleared. Printing
    /// stays disabled until preflight runs again for a newly chosen target.
    /// </summary>
    [RelayCommand]
    private void ChangeSendTarget()
    {
        SendDialogPhase = SendDialogPhase.Compose;
        IsSendConnectionChooserVisible = true;
        OnPropertyChanged(nameof(IsSendConnectionChooserVisible));
        IsSendTechnicalDetailsVisible = false;
        CanStartPrint = false;
        IsSendPreflightPassed = false;
        HasSendBlockingChecks = false;
        HasSendWarningChecks = false;
        IsSendPreflightDetailsVisible = false;
        SendPreflightChecks.Clear();
        SendPassedChecks.Clear();
        SendBlockingChecks.Clear();
        SendWarningChecks.Clear();
        SetSendPreflightSummaryText("Send.Runtime.Preflight.ChoosePrinter");
        SetDispatchStatusText("Send.Runtime.Dispatch.TargetChanged");
    }

    [RelayCommand]
    private void ToggleSendTechnicalDetails()
    {
        IsSendTechnicalDetailsVisible = !IsSendTechnicalDetailsVisible;
    }

    [RelayCommand]
    private void ToggleSendPreflightDetails()
    {
        IsSendPreflightDetailsVisible = !IsSendPreflightDetailsVisible;
    }

    /// <summary>
    /// Switches from the queue option back to upload-and-start. The artifact references are kept,
    /// and preflight runs again for the locked target.
    /// </summary>
    [RelayCommand]
    private async Task SelectSendAndStartAsync(CancellationToken cancellationToken)
    {
        SendDialogPhase = SendDialogPhase.Compose;
        IsSaveToQueueSelected = false;
        IsQueueSaveCompleted = false;
        SelectedPrintSubmissionMode = PrintSubmissionMode.UploadAndStart;
        IsSendConnectionChooserVisible = LockedPrintTarget is null;
        UpdateSendDialogTargetPresentation(LockedPrintTarget);
        await RefreshSendPreflightAsync(cancellationToken);
    }

}
