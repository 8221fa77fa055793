/*
 * Command handlers for the send dialog, printing, the local library, design templates, the academy
 * browser and appearance settings. Most commands set observable state and then hand off to shared
 * helpers: send choices end in RefreshSendPreflightAsync, library changes end in
 * ApplyLocalLibrary, and workspace loads go through LoadModelsCoreAsync after navigating to
 * "slice". Printing is serialized by _printLifecycle together with the _printOperationActive flag.
 * Appearance changes are applied at once and queued for saving, while
 * ApplyApplicationSettingsAsync awaits FlushApplicationSettingsPersistenceAsync before writing the
 * full settings record.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Importing;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Cad.DesignTemplates;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable {
    [RelayCommand]
    private async Task SelectSendOnlyAsync(CancellationToken cancellationToken) {
        // Queue-job send flows cannot switch to upload-only, and CanSelectSendOnly gates the
        // remaining cases.
        if (IsQueueJobSendFlow) return;
        if (!CanSelectSendOnly) {
            return;
        }
        SendDialogPhase = SendDialogPhase.Compose;
        IsSaveToQueueSelected = false;
        IsQueueSaveCompleted = false;
        SelectedPrintSubmissionMode = PrintSubmissionMode.UploadOnly;
        // The connection chooser is shown only when no print target is locked; with a locked
        // target, the dialog presents that target instead.
        IsSendConnectionChooserVisible = LockedPrintTarget is null;
        UpdateSendDialogTargetPresentation(LockedPrintTarget);
        await RefreshSendPreflightAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task SelectSaveToQueueAsync(CancellationToken cancellationToken) {
        // Saving to the queue is blocked for queue-job and external-artifact flows, and when the
        // queue feature is off.
        if (IsQueueJobSendFlow || IsExternalArtifactSendFlow || !PrintQueueEnabled) return;
        IsSaveToQueueSelected = true;
        IsQueueSaveCompleted = false;
        SendDialogPhase = SendDialogPhase.Compose;
        IsSendConnectionChooserVisible = false;
        // The queue has no device target, so the remembered target name is cleared and the title
        // switches to the queue text.
        _sendDialogTargetName = null;
        SetSendDialogTitleText("Send.Runtime.Title.Queue");
        await RefreshSendPreflightAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task LockSelectedUsbAsync(CancellationToken cancellationToken) {
        if (IsPrinterConnecting) return;
        // A USB connection needs both a port and a printer model, because the model's display name
        // is passed as the expected machine type.
        if (SelectedSerialPort is null || SelectedPrinter is null) {
            SetProtocolStatus("Device.Protocol.SelectUsb");
            return;
        }
        await ConnectUsbPrinterAsync(SelectedSerialPort, cancellationToken, expectedMachineType: SelectedPrinter.DisplayName);
    }

    [RelayCommand]
    private async Task StartPrintAsync(CancellationToken cancellationToken) {
        // Each early return leaves both the lifecycle and the flag untouched, because neither has
        // been acquired yet.
        if (IsDebugPresentationActive) return;
        if (IsPrinterConnecting) { return; }
        if (IsUpdateActivationPrepared) return;
        if (IsClosePreparationRunning) return;
        // The submission slot is taken first. If the flag below is already 1, the slot is given
        // back before returning, so the lifecycle never holds a slot that no run will release.
        if (!_printLifecycle.TryBeginSubmission()) return;
        // CompareExchange writes 1 only when the value is 0 and returns the old value. A second
        // click during a run sees 1, shows the in-progress text and exits.
        if (Interlocked.CompareExchange(ref _printOperationActive, 1, 0) != 0) {
            _printLifecycle.EndSubmission();
            SetDispatchStatusText("Send.Runtime.Dispatch.InProgress");
            return;
        }
        try {
            await StartPrintCoreAsync(cancellationToken);
        } finally {
            Interlocked.Exchange(ref _printOperationActive, 0);
            _printLifecycle.EndSubmission();
            NotifyQuickPrintPresentation();
            OnPropertyChanged(nameof(CanChooseExternalGCodeForSend));
            OnPropertyChanged(nameof(CanPrepareUpdateActivation));
        }
    }

    [RelayCommand]
    private async Task CleanupRemoteUploadAsync(CancellationToken cancellationToken) {
        // The command needs both the cleanup permission and a non-blank recorded remote path.
        if (!CanCleanupRemoteUpload || string.IsNullOrWhiteSpace(_recoverableRemoteUploadPath)) return;
        IsBusy = true;
        CanStartPrint = false;
        // The path is copied before any await because ClearRemoteUploadRecovery nulls the field on
        // success.
        var remotePath = _recoverableRemoteUploadPath;
        try {
            await _printerManager.DeleteFileAsync(remotePath, cancellationToken);
            ClearRemoteUploadRecovery();
            // After a successful delete, the dialog returns to Compose with details hidden, and
            // the preflight is re-run against the new state.
            SendDialogPhase = SendDialogPhase.Compose;
            SetSendFailureTechnicalDetailsRaw(string.Empty);
            IsSendTechnicalDetailsVisible = false;
            SetDispatchStatusText("Send.Runtime.Cleanup.Deleted");
            await RefreshSendPreflightAsync(cancellationToken);
        } catch (OperationCanceledException) {
            SetDispatchStatusText("Send.Runtime.Cleanup.Cancelled");
        } catch (Exception exception) {
            // Other failures are translated so that the technical details can be shown in the
            // expandable section.
            var failure = PrintDispatchFailureTranslator.Translate(exception);
            SetDispatchStatusText("Send.Runtime.Cleanup.Failed");
            SetSendFailureTechnicalDetailsRaw(failure.TechnicalDetails);
            IsSendTechnicalDetailsVisible = true;
        } finally {
            IsBusy = false;
            // CanStartPrint is recomputed on every outcome. It is true only when the dialog is
            // back in Compose, the preflight allows proceeding and a target is locked, so a failed
            // cleanup keeps printing disabled.
            CanStartPrint = SendDialogPhase == SendDialogPhase.Compose && CanProceedWithCurrentSendPreflight && LockedPrintTarget is not null;
        }
    }

    private void ClearRemoteUploadRecovery() {
        _recoverableRemoteUploadPath = null;
        CanCleanupRemoteUpload = false;
    }

    [RelayCommand]
    private void RefreshLocalLibrary() => ApplyLocalLibrary(_contentService.GetLibraryItems(200));

    private void ApplyLocalLibrary(IReadOnlyList<DesktopLibraryItem> items) {
        // The collection is cleared and refilled in place rather than replaced, so bindings to
        // LibraryItems keep the same instance.
        LibraryItems.Clear();
        foreach (var item in items) {
            LibraryItems.Add(item);
        }
        // The summary, local summary and home recents are rebuilt after the filter, and each reads
        // the refreshed items.
        ApplyLibraryFilter();
        if (LibraryItems.Count == 0) {
            SetLibrarySummary("Library.Status.Empty", _contentService.LibraryRoot);
        } else {
            SetLibrarySummary("Library.Status.Count", LibraryItems.Count, _contentService.LibraryRoot);
        }
        OnPropertyChanged(nameof(DesktopLocalSummary));
        RebuildHomeRecentModels();
    }

    public async Task OpenLocalLibraryItemAsync(DesktopLibraryItem item, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(item);
        // A missing file triggers a library re-read before the throw, so the stale entry can drop
        // out of the list the user picked it from.
        if (!File.Exists(item.FullPath)) {
            RefreshLocalLibrary();
            throw new FileNotFoundException("本地内容已移动或删除。", item.FullPath);
        }
        var loadingOperation = await PrepareSlicingWorkspaceLoadAsync(
            DesktopDisplayMessage.Resource("Workspace.Loading.Title.LocalFile"),
            DesktopDisplayMessage.Resource("Workspace.Loading.Stage.PrepareFile", item.Name),
            cancellationToken);
        // Projects, models and G-code each go to a different loader. An unknown kind ends the
        // loading operation started above before throwing, so no loading state is left open.
        switch (item.Kind) {
            case DesktopLibraryItemKind.Project:
                await LoadWorkspaceProjectAsync(item.FullPath, cancellationToken);
                break;
            case DesktopLibraryItemKind.GeneratedModel:
            case DesktopLibraryItemKind.Model:
                await LoadModelsAsync([item.FullPath], cancellationToken);
                break;
            case DesktopLibraryItemKind.GCode:
                await LoadExternalGCodeAsync(item.FullPath, item.Name, cancellationToken);
                break;
            default:
                EndWorkspaceLoading(loadingOperation);
                throw new ArgumentOutOfRangeException(nameof(item));
        }
        // G-code items also switch the view to preview once loading finishes.
        if (item.Kind == DesktopLibraryItemKind.GCode) {
            ActivatePreview();
        }
    }

    public async Task ImportLocalLibraryModelsAsync(IReadOnlyList<string> sourcePaths, CancellationToken cancellationToken = default) {
        var imported = await _contentService.ImportModelsAsync(sourcePaths, cancellationToken);
        // The stage text names the file for a single import and shows the count otherwise. For
        // example, 3 paths produce the "PrepareModels" text with 3, and imported[0] is read only
        // when exactly one exists.
        await PrepareSlicingWorkspaceLoadAsync(
            DesktopDisplayMessage.Resource("Workspace.Loading.Title.Imported"),
            imported.Count == 1
                ? DesktopDisplayMessage.Resource("Workspace.Loading.Stage.PrepareFile", Path.GetFileName(imported[0]))
                : DesktopDisplayMessage.Resource("Workspace.Loading.Stage.PrepareModels", imported.Count),
            cancellationToken);
        await LoadModelsAsync(imported, cancellationToken);
        // The library is refreshed after the workspace load so that the imported files appear in
        // it.
        RefreshLocalLibrary();
        SetLocalizedStatus("Workspace.Status.LibraryImported", false, imported.Count);
    }

    public void SelectDesignTemplate(DesignTemplateDefinition template) {
        SelectedDesignTemplate = template ?? throw new ArgumentNullException(nameof(template));
        IsDesignTemplateParametersVisible = true;
        SetDesignStatus("Design.Action.SelectedDimensions", template);
    }

    [RelayCommand]
    private async Task GenerateDesignModelAsync(CancellationToken cancellationToken) {
        if (SelectedDesignTemplate is null) {
            SetDesignStatus("Design.Action.SelectFirst");
            return;
        }
        SetDesignStatus("Design.Action.Exporting", SelectedDesignTemplate);
        try {
            // Generated files are written under a "Generated" folder inside the library root,
            // which is why the library refresh in the loader picks them up.
            var result = await _legacyTemplateStlExportService.GenerateAsync(
                SelectedDesignTemplate,
                GetDesignTemplateParameterValues(),
                outputDirectory: Path.Combine(_contentService.LibraryRoot, "Generated"),
                cancellationToken: cancellationToken);
            await LoadCadExportIntoWorkspaceAsync(result.Path, cancellationToken);
            SetDesignStatus("Design.Action.Generated", SelectedDesignTemplate, result.TriangleCount);
        } catch (Exception exception) when (exception is not OperationCanceledException) {
            SetDesignStatus("Design.Action.GenerateFailed", DesktopErrorPresentation.CreateMessage(exception));
            SetLocalizedStatus("Design.Action.GenerateFailed", true, DesktopErrorPresentation.CreateMessage(exception));
        }
    }

    private async Task LoadCadExportIntoWorkspaceAsync(string path, CancellationToken cancellationToken, string? expectedInputSha256 = null, bool append = false, string? objectName = null) {
        await NavigateAsync("slice", cancellationToken);
        var paths = new[] { path };
        // Appending is honoured only when the workspace is not the bundled demo and the plate
        // already has objects. For example, append=true on an empty plate still gives
        // replace=true.
        var replace = !append || _isBundledDemoWorkspace || !_workspaceService.HasActivePlateObjects;
        // The optional hash and object name are wrapped into one-element arrays to match the
        // single path, or passed as null when not supplied.
        await LoadModelsCoreAsync(paths, replace: replace, isBundledDemo: false, cancellationToken, recordRecent: false, expectedInputSha256: expectedInputSha256 is null ? null : [expectedInputSha256], objectNames: objectName is null ? null : [objectName]);
        RefreshLocalLibrary();
        SetLocalizedStatus("Workspace.Status.CadImported", false, Path.GetFileName(path));
    }

    private async Task LoadCadItemsIntoWorkspaceAsync(IReadOnlyList<CadSliceTransferItem> items, CancellationToken cancellationToken, bool append = false) {
        await NavigateAsync("slice", cancellationToken);
        // The paths, hashes and names are projected from the same list in the same order, so index
        // i of each array describes one item. keepRelativeLayout is set only on this multi-item
        // path.
        await LoadModelsCoreAsync(
            items.Select(static item => item.Path).ToArray(),
            replace: !append || _isBundledDemoWorkspace || !_workspaceService.HasActivePlateObjects,
            isBundledDemo: false,
            cancellationToken,
            recordRecent: false,
            expectedInputSha256: items.Select(static item => item.Sha256).ToArray(),
            keepRelativeLayout: true,
            objectNames: items.Select(static item => item.Name).ToArray());
        RefreshLocalLibrary();
    }

    public void SelectAcademyArticle(AcademyArticle article) {
        SelectedAcademyArticle = article ?? throw new ArgumentNullException(nameof(article));
        IsAcademyArticleOpen = true;
    }

    [RelayCommand]
    private void OpenFeaturedAcademyArticle() {
        if (FeaturedAcademyArticle is not null) {
            SelectAcademyArticle(FeaturedAcademyArticle);
        }
    }

    [RelayCommand]
    private void BackToAcademyOverview() {
        IsAcademyArticleOpen = false;
        SelectedAcademyArticle = null;
    }

    [RelayCommand]
    private void SelectAcademyArea(string? area) {
        AcademySearch = string.Empty;
        _academySelectedArea = area;
        _academySelectedStemLevel = null;
        // The ToArray calls snapshot the source collections before AcademyAreaResources is
        // cleared. "stem" lists no courses because courses belong to a level, and any other area,
        // including null, falls to the online view.
        IReadOnlyList<DesktopAcademyResource> resources;
        (AcademyAreaTitle, AcademyAreaDescription, resources) = area switch {
            "beginner" => (Texts["Academy.BeginnerAcademy"], Texts["Academy.BeginnerDescription"], AcademyBeginnerCourses.ToArray()),
            "video" => (
                Texts.Format("Academy.DeviceVideoTitle", ResolveAcademyMachineName(SelectedPrinter?.DisplayName)),
                Texts["Academy.DeviceVideoDescription"],
                AcademyDeviceVideos.ToArray()),
            "manual" => (Texts["Academy.OnlineManual"], Texts["Academy.ManualDescription"], AcademyManuals.ToArray()),
            "stem" => (Texts["Academy.StemTitle"], Texts.Format("Academy.StemDescription", AcademyStemLevels.Count), Array.Empty<DesktopAcademyResource>()),
            _ => (Texts["Academy.OnlineTitle"], AcademyOnlineStatus, Array.Empty<DesktopAcademyResource>())
        };
        AcademyAreaResources.Clear();
        foreach (var resource in resources) {
            AcademyAreaResources.Add(resource);
        }
        SelectedAcademyArticle = null;
        IsAcademyArticleOpen = false;
        IsAcademyCatalogOpen = true;
        // The status reports either the empty text or the area title with the resource count.
        AcademyStatus = resources.Count == 0
            ? Texts.Format("Academy.AreaEmpty", AcademyAreaTitle)
            : Texts.Format("Academy.AreaCount", AcademyAreaTitle, resources.Count);
        NotifyAcademyCatalog();
    }

    [RelayCommand]
    private void SelectAcademyStemLevel(DesktopStemLevel? level) {
        // The level is looked up by number in AcademyStemLevels, so the courses come from the held
        // list. An unmatched number returns without changing any state.
        var selected = AcademyStemLevels.FirstOrDefault(item => item.LevelNumber == level?.LevelNumber);
        if (selected is null) {
            return;
        }
        _academySelectedArea = "stem";
        _academySelectedStemLevel = selected.LevelNumber;
        AcademyAreaTitle = $"{Texts["Academy.StemTitle"]} · {selected.Title}";
        AcademyAreaDescription = selected.CourseCountText;
        ReplaceCollection(AcademyAreaResources, selected.Courses);
        IsAcademyCatalogOpen = true;
        NotifyAcademyCatalog();
    }

    private void NotifyAcademyCatalog() {
        // The visibility properties are computed from the area, level and resource state, so they
        // are raised by hand after each change.
        OnPropertyChanged(nameof(IsAcademyStemLevelPickerVisible));
        OnPropertyChanged(nameof(IsAcademyCourseListVisible));
        OnPropertyChanged(nameof(IsAcademyCatalogEmpty));
        OnPropertyChanged(nameof(IsAcademyManualListVisible));
        OnPropertyChanged(nameof(IsAcademyVideoGridVisible));
    }

    [RelayCommand]
    private void BackToAcademyOverviewFromCatalog() {
        // Going back from inside a stem level returns to the stem level list, not to the academy
        // overview.
        if (_academySelectedArea == "stem" && _academySelectedStemLevel is not null) {
            SelectAcademyArea("stem");
            return;
        }
        _academySelectedArea = null;
        _academySelectedStemLevel = null;
        IsAcademyCatalogOpen = false;
        AcademyAreaResources.Clear();
        AcademyAreaTitle = string.Empty;
        AcademyAreaDescription = string.Empty;
        RebuildAcademySections();
    }

    [RelayCommand]
    private async Task RetryAcademyOnlineAsync(CancellationToken cancellationToken) {
        await RefreshAcademyOnlineAsync(cancellationToken);
    }

    private void ApplyAndPersistAppearance() {
        // Nothing is applied or saved before immediate persistence is enabled, while it is
        // suppressed, or when any of the three appearance selections is missing.
        if (!_canPersistImmediateApplicationSettings
            || _suppressImmediateApplicationSettingsPersistence
            || SelectedThemeOption is null
            || SelectedUiScaleOption is null
            || SelectedStartupPageOption is null) {
            return;
        }
        try {
            _themeService.Apply(SelectedThemeOption.Value, SelectedUiScaleOption.Value);
            // The theme is applied at once, and the save is queued without awaiting. The returned
            // task is handed to the observer wrapper instead of being dropped.
            _ = ObserveImmediateApplicationSettingsPersistenceAsync(
                _applicationSettingsSaveQueue.QueueAppearanceAsync(
                    SelectedThemeOption.Value,
                    SelectedUiScaleOption.Value,
                    SelectedStartupPageOption.Value));
        } catch (Exception exception) when (exception is InvalidOperationException or ArgumentException) {
            SetApplicationSettingsStatus(
                DesktopDisplayMessage.Resource("Settings.Application.Status.ChangesSaveFailed"));
        }
    }

    [RelayCommand]
    private void SelectTheme(string? theme) {
        // TryParse also accepts numeric text, and Enum.IsDefined rejects numbers that match no
        // member. Assigning the selected option is what triggers any follow-up changes.
        if (Enum.TryParse<DesktopThemePreference>(theme, ignoreCase: true, out var value)
            && Enum.IsDefined(value)) {
            SelectedThemeOption = ThemeOptions.First(option => option.Value == value);
        }
    }

    [RelayCommand]
    private void SelectUiScale(string? uiScale) {
        if (Enum.TryParse<DesktopUiScalePreference>(uiScale, ignoreCase: true, out var value)
            && Enum.IsDefined(value)) {
            SelectedUiScaleOption = UiScaleOptions.First(option => option.Value == value);
        }
    }

    [RelayCommand]
    private void SelectRenderingMode(string? renderingMode) {
        if (Enum.TryParse<DesktopRenderingModePreference>(
            renderingMode,
            ignoreCase: true,
            out var value)
            && Enum.IsDefined(value)) {
            RenderingMode = value;
        }
    }

    [RelayCommand]
    private async Task ApplyApplicationSettingsAsync(CancellationToken cancellationToken) {
        // All four selections must be present before anything is written. Otherwise only the
        // status message changes.
        if (SelectedThemeOption is null || SelectedUiScaleOption is null
            || SelectedAccountRegionOption is null || SelectedStartupPageOption is null) {
            SetApplicationSettingsStatus(
                DesktopDisplayMessage.Resource("Settings.Application.Status.SelectRequired"));
            return;
        }
        try {
            // This runs before UpdateAsync so the flush completes ahead of the full settings
            // write.
            await FlushApplicationSettingsPersistenceAsync();
            // The with expression keeps any fields not listed. CuraRuntimeId is always cleared,
            // and OrcaRuntimeId keeps the stored value when no runtime is selected.
            // DebugGpuRenderingEnabled is derived, true only for the Automatic rendering mode.
            await _applicationSettingsStore.UpdateAsync(current => current with {
                Theme = SelectedThemeOption.Value,
                UiScale = SelectedUiScaleOption.Value,
                AccountRegion = SelectedAccountRegionOption.Value,
                StartupPage = SelectedStartupPageOption.Value,
                CuraRuntimeId = null,
                OrcaRuntimeId = SelectedOrcaRuntime?.RuntimeId ?? current.OrcaRuntimeId,
                AutoSaveSlicingProjects = AutoSaveSlicingProjects,
                AutoOpenRecentSlicingProject = AutoOpenRecentSlicingProject,
                AutomaticPrintPreparationChecksEnabled = AutomaticPrintPreparationChecksEnabled,
                AutomaticMeshDiagnosisEnabled = AutomaticMeshDiagnosisEnabled,
                AutomaticLocalDeviceDiscoveryEnabled = AutomaticLocalDeviceDiscoveryEnabled,
                PrintQueueEnabled = PrintQueueEnabled,
                DebugGpuRenderingEnabled = RenderingMode == DesktopRenderingModePreference.Automatic,
                RenderingMode = RenderingMode,
                InvertViewportHorizontalRotation = InvertViewportHorizontalRotation,
                InvertViewportVerticalRotation = InvertViewportVerticalRotation,
                InvertViewportWheelZoom = InvertViewportWheelZoom
            }, cancellationToken);
            // The settings are re-read after the update, and the theme is applied from the stored
            // values rather than the selections.
            var saved = _applicationSettingsStore.Load();
            _themeService.Apply(saved.Theme, saved.UiScale);
            await TryWriteApplicationLogAsync(
                "Information",
                "ApplicationSettingsSaved",
                $"Theme={saved.Theme};AccountRegion={saved.AccountRegion};StartupPage={saved.StartupPage};" +
                $"Orca={saved.OrcaRuntimeId}",
                cancellationToken);
            SetApplicationSettingsStatus(CreateApplicationSettingsSavedMessage());
            RefreshDesktopDiagnostics();
        } catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException) {
            SetApplicationSettingsStatus(
                DesktopDisplayMessage.Resource("Settings.Application.Status.SaveFailed"));
        }
    }
}
