/*
 * Holds the main window's selection and toggle state as CommunityToolkit observable properties,
 * each with a hook that runs when the setter sees a value different from the stored one. The hooks
 * pass each change on to the rest of the view model. A change can cancel pending numeric edits
 * through `_numericEdits`, mark the slicing artifact stale, queue settings persistence or schedule
 * a print-preparation check. Guard flags such as `_refreshingProfileSelection`,
 * `_refreshingTemplatePresentation` and `_updatingRuntimeSelection` let code elsewhere set these
 * properties without starting the full cascade. Several hooks set other observable properties
 * here, so one user action can chain through two or three handlers.
 */
using Telrabex.SharpEngine.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using System.Text.Json;
using TorviNia.Core.Templates;
using TorviNia.Core.Editing;
using TorviNia.Geometry;
using Brinelor.Desktop.Update;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Currently chosen filament slot; the dependent slot number, slot text, tool-mode text and
    /// paint instruction are re-raised whenever it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(SelectedMaterialSlotNumber),
        nameof(SelectedMaterialSlotText),
        nameof(WorkspaceToolModeText),
        nameof(SurfacePaintInstruction))]
    private FilamentSlotOption? _selectedFilamentSlot;

    /// <summary>
    /// Mirrors the selection onto each slot's `IsSelected` flag so the slot list can highlight it.
    /// A null value clears every flag. A value that is not in `FilamentSlots` also leaves every
    /// slot unselected.
    /// </summary>
    partial void OnSelectedFilamentSlotChanged(FilamentSlotOption? value)
    {
        foreach (FilamentSlotOption slot in FilamentSlots)
        {
            // Identity comparison, so two slot options with equal content are still treated as
            // different slots.
            slot.IsSelected = ReferenceEquals(slot, value);
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProfileSelectionSummary))]
    private SlicerPresetOption? _selectedQuality;

    /// <summary>
    /// Switching the quality profile discards in-progress numeric edits first, so they are not
    /// committed after the profile settings have been rebuilt.
    /// </summary>
    partial void OnSelectedQualityChanged(SlicerPresetOption? value)
    {
        _numericEdits?.CancelAll();
        // Skips the cascade while the profile selection is being refreshed programmatically, and
        // when the quality is cleared. The print-preparation check at the end is still scheduled
        // in both cases.
        if (!_refreshingProfileSelection && value is not null)
        {
            RefreshProfileSettings(true);

            // Picks the preset option backed by this system quality, matching ids
            // case-insensitively. With no match, `FirstOrDefault` yields null, which clears the
            // option. Either way, the option's own hook then updates `SelectedParameterPreset` and
            // the preset status.
            SelectedParameterPresetOption = AvailableParameterPresets.FirstOrDefault(option =>
                option.SystemQuality is not null
                && string.Equals(option.SystemQuality.Id, value.Id, StringComparison.OrdinalIgnoreCase));
            // The active preset key is the quality id with a `system:` prefix; for example, id
            // `fine` becomes `system:fine`.
            SetActiveParameterPreset("system:" + value.Id);
            MarkArtifactStale(
                DesktopDisplayMessage.Resource("Artifact.Stale.QualityProfileChanged", System.Array.Empty<object>()),
                true);
            // Both persistence queues run only after the preset and the stale marker are updated,
            // so they record the new selection.
            QueueSlicerSelectionPersistence();
            QueueCurrentParameterPersistence();
        }

        // Runs for every change, including null values and guarded refreshes, so preparation
        // checks always see the latest quality.
        SchedulePrintPreparationCheck();
    }

    /// <summary>
    /// Selected Orca bed type; slicing, sending and requeueing re-evaluate whether they can run
    /// when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProfileSelectionSummary))]
    [NotifyCanExecuteChangedFor(nameof(SliceCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenSendDialogCommand))]
    [NotifyCanExecuteChangedFor(nameof(RequeueSelectedHistoryJobCommand))]
    [NotifyPropertyChangedFor(nameof(CanRequeueSelectedHistoryJob))]
    private SlicerPresetOption? _selectedOrcaBedType;

    partial void OnSelectedOrcaBedTypeChanged(SlicerPresetOption? value)
    {
        // The bed type id is resolved only while the V4 build-plate picker is shown.
        // `SelectedPrinter` may be null, in which case a null printer is passed to the resolver.
        if (IsV4BuildPlateSelectionVisible && value is not null)
        {
            _v4BedTypeId = OrcaFilamentBedTemperature.ResolveBedType(SelectedPrinter?.Printer, value.Id);
            // Runs after `_v4BedTypeId` is assigned, so the setting filter and override summary
            // are computed with the new bed type.
            ApplySettingFilter();
            UpdateOverrideSummary();
        }

        OnPropertyChanged(nameof(ProfileSelectionSummary));
        // Clearing the bed type neither marks the artifact stale nor persists anything; only the
        // preparation check below still runs.
        if (value is not null)
        {
            MarkArtifactStale(
                DesktopDisplayMessage.Resource("Artifact.Stale.OrcaFilamentChanged", System.Array.Empty<object>()),
                true);
            QueueSlicerSelectionPersistence();
        }

        SchedulePrintPreparationCheck();
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyParameterPresetCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteParameterPresetCommand))]
    private SlicerParameterPreset? _selectedParameterPreset;

    /// <summary>
    /// Selecting a custom preset copies its name and reports how many overrides it carries across
    /// three groups; missing printer or filament groups count as zero. For example, 4 overrides, no
    /// printer group and 2 filament overrides give 6. A null preset leaves the name and status
    /// unchanged.
    /// </summary>
    partial void OnSelectedParameterPresetChanged(SlicerParameterPreset? value)
    {
        if (value is not null)
        {
            // Assigning the name also fires `OnParameterPresetNameChanged`, which raises the
            // preset-state notification before the one at the end of this method.
            ParameterPresetName = value.Name;
            var count = value.Overrides.Count
                + (value.PrinterOverrides?.Count ?? 0)
                + (value.FilamentOverrides?.Count ?? 0);
            SetParameterPresetStatus(
                "Preset.Runtime.CustomSelected",
                value.Name,
                count);
        }

        NotifyParameterPresetState();
    }

    /// <summary>
    /// Option in the preset picker; it wraps either a custom preset or a system quality.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedParameterPreset))]
    private ParameterPresetOption? _selectedParameterPresetOption;

    /// <summary>
    /// Forwards the option's custom preset into `SelectedParameterPreset`, which runs that
    /// property's hook. A system option or a null option sets it to null.
    /// </summary>
    partial void OnSelectedParameterPresetOptionChanged(ParameterPresetOption? value)
    {
        SelectedParameterPreset = value?.CustomPreset;
        // For a system quality, the name box is emptied because system presets are not edited by
        // name, and the status shows the quality's display name.
        if (value?.SystemQuality is { } quality)
        {
            ParameterPresetName = string.Empty;
            SetParameterPresetStatus(
                "Preset.Runtime.SystemSelected",
                quality.DisplayName);
        }

        NotifyParameterPresetState();
    }

    /// <summary>
    /// Any typed change to the preset name re-evaluates preset state, so the apply and delete
    /// commands track the text.
    /// </summary>
    partial void OnParameterPresetNameChanged(string value) => NotifyParameterPresetState();

    /// <summary>
    /// Current navigation page as a plain string, starting on `home`; the page flags are derived
    /// from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHomePage))]
    [NotifyPropertyChangedFor(nameof(IsProfilePage))]
    [NotifyPropertyChangedFor(nameof(IsDesignPage))]
    [NotifyPropertyChangedFor(nameof(IsAcademyPage))]
    [NotifyPropertyChangedFor(nameof(IsDevicePage))]
    [NotifyPropertyChangedFor(nameof(IsSettingsPage))]
    private string _currentPage = "home";

    /// <summary>
    /// Page switches refresh the quick-print presentation, which depends on the visible page.
    /// </summary>
    partial void OnCurrentPageChanged(string value) => NotifyQuickPrintPresentation();

    /// <summary>
    /// Selected material; the workspace snapshot hook reads its effective profile id when
    /// evaluating job constraints.
    /// </summary>
    [ObservableProperty]
    private SlicerPresetOption? _selectedMaterial;

    partial void OnLibrarySearchChanged(string value) => ApplyLibraryFilter();

    [ObservableProperty]
    private DesktopGalleryCardViewModel? _selectedGalleryModel;

    /// <summary>
    /// Disposes the previously selected card only when it has been replaced and is no longer in
    /// `GalleryItems`. A card still listed in the gallery stays alive because the gallery still
    /// shows it. Re-selecting the same card disposes nothing.
    /// </summary>
    partial void OnSelectedGalleryModelChanged(
        DesktopGalleryCardViewModel? oldValue,
        DesktopGalleryCardViewModel? newValue)
    {
        if (oldValue is not null
            && !ReferenceEquals(oldValue, newValue)
            && !GalleryItems.Contains(oldValue))
        {
            oldValue.Dispose();
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProfileModelListEmpty))]
    [NotifyCanExecuteChangedFor(nameof(RefreshProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(LoadMoreProfileModelsCommand))]
    private bool _isProfileBusy;

    /// <summary>
    /// Busy changes affect whether the empty-list state shows and whether paging can continue.
    /// </summary>
    partial void OnIsProfileBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsProfileModelListEmpty));
        NotifyProfileModelPaging();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProfilePersonalTab))]
    [NotifyPropertyChangedFor(nameof(IsProfileSharedTab))]
    [NotifyPropertyChangedFor(nameof(IsProfileCollectionTab))]
    private DesktopProfileModelTab _selectedProfileModelTab;

    /// <summary>
    /// Re-raises the three tab flags so only the tab matching the new value appears selected.
    /// </summary>
    partial void OnSelectedProfileModelTabChanged(DesktopProfileModelTab value)
    {
        OnPropertyChanged(nameof(IsProfilePersonalTab));
        OnPropertyChanged(nameof(IsProfileSharedTab));
        OnPropertyChanged(nameof(IsProfileCollectionTab));
    }

    [NotifyPropertyChangedFor(nameof(SelectedDesignTemplateDisplayName))]
    [NotifyPropertyChangedFor(nameof(SelectedDesignTemplateDisplayDescription))]
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedDesignTemplateVersion))]
    [NotifyPropertyChangedFor(nameof(SelectedDesignTemplateProvenance))]
    [NotifyPropertyChangedFor(nameof(IsSelectedDesignTemplateOnlineProvider))]
    [NotifyCanExecuteChangedFor(nameof(GenerateDesignModelCommand))]
    private DesignTemplateDefinition? _selectedDesignTemplate;

    /// <summary>
    /// Handles two modes. In a presentation refresh, the existing parameter view models are kept.
    /// Otherwise, the parameter lists are rebuilt from the new template.
    /// </summary>
    partial void OnSelectedDesignTemplateChanged(DesignTemplateDefinition? value)
    {
        // Refresh mode only updates presentation. Each existing parameter must match exactly one
        // descriptor id in the new template, because `Single` throws on zero or several matches.
        if (_refreshingTemplatePresentation && value is not null)
        {
            foreach (var parameter in DesignTemplateParameters)
            {
                parameter.RefreshPresentation(value.Parameters.Single(descriptor => descriptor.Id == parameter.Id));
            }

            // Returning here keeps the current subscriptions and the editor subset unchanged.
            return;
        }

        // Unsubscribes before clearing so the discarded parameter view models can no longer raise
        // value changes into this view model.
        foreach (var parameter in DesignTemplateParameters)
        {
            parameter.ValueChanged -= OnDesignTemplateParameterValueChanged;
        }

        DesignTemplateParameters.Clear();
        DesignTemplateEditorParameters.Clear();
        // A null template leaves both parameter lists empty and sets no design status.
        if (value is null)
        {
            return;
        }

        foreach (var descriptor in value.Parameters)
        {
            // One view model per descriptor. The third argument is true only for a `builtin`
            // template that is not online, and the fourth is true only for the `v3-online`
            // provider.
            var parameter = new DesignTemplateParameterViewModel(
                value.Id,
                descriptor,
                value.ProviderId == "builtin" && !value.IsOnlineTemplate,
                value.ProviderId == "v3-online");
            parameter.ValueChanged += OnDesignTemplateParameterValueChanged;
            DesignTemplateParameters.Add(parameter);
            // Fills the compact editor with at most three parameters named in the template's
            // presentation ids. It follows descriptor order, not presentation-id order, and
            // compares ids ordinally.
            if (value.PresentationParameterIds.Contains(descriptor.Id, StringComparer.Ordinal)
                && DesignTemplateEditorParameters.Count < 3)
            {
                DesignTemplateEditorParameters.Add(parameter);
            }
        }

        // Fallback when no presentation id matched: the first three parameters are used. A
        // template with five parameters and no presentation ids shows parameters one to three.
        if (DesignTemplateEditorParameters.Count == 0)
        {
            foreach (var parameter in DesignTemplateParameters.Take(3))
            {
                DesignTemplateEditorParameters.Add(parameter);
            }
        }

        // Visibility is recomputed only after both lists are complete, because it runs over the
        // rebuilt parameters.
        UpdateDesignTemplateParameterVisibility();
        SetDesignStatus("Design.Action.Selected", value);
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GenerateDesignModelCommand))]
    private bool _isDesignBusy;

    /// <summary>
    /// Only matters during a template re-edit. Showing the parameter panel ends the re-edit unless
    /// the re-edit dialog is being opened. Hiding it ends the re-edit unless the CAD editor still
    /// has a template preview active.
    /// </summary>
    partial void OnIsDesignTemplateParametersVisibleChanged(bool value)
    {
        if (_templateReeditTemplate is null)
        {
            return;
        }

        var reeditStateEnded = value
            ? !_openingTemplateReeditDialog
            : !CadEditor.IsTemplatePreviewActive;
        if (reeditStateEnded)
        {
            EndTemplateReedit();
        }
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GenerateDesignModelCommand))]
    private string _designResultState = "empty";

    /// <summary>
    /// Initial detail text, formatted once from the language texts resolved when the view model is
    /// constructed.
    /// </summary>
    [ObservableProperty]
    private string _designResultDetail = DesktopDisplayMessage.Resource("Design.Empty.ResultDetail", System.Array.Empty<object>()).Format(ControlLanguageSubscription.ResolveTexts());


    [ObservableProperty]
    private string _designTemplateSearch = string.Empty;

    /// <summary>
    /// Each keystroke in the template search re-applies the template filter.
    /// </summary>
    partial void OnDesignTemplateSearchChanged(string value) => ApplyDesignTemplateFilter();

    [ObservableProperty]
    private bool _showPracticalPartsOnly;

    partial void OnShowPracticalPartsOnlyChanged(bool value) => ApplyDesignTemplateFilter();

    [ObservableProperty]
    private DesignTemplateFilterOption _selectedDesignTemplateCategoryFilter = null!;

    /// <summary>
    /// Flags exactly the category options whose id equals the new one, then filters. The value is
    /// dereferenced without a null check, so this property must always be set to an option.
    /// </summary>
    partial void OnSelectedDesignTemplateCategoryFilterChanged(DesignTemplateFilterOption value)
    {
        foreach (var option in DesignTemplateCategoryFilterOptions)
        {
            option.IsSelected = option.Id == value.Id;
        }

        ApplyDesignTemplateFilter();
    }


    /// <summary>
    /// Busy state of the academy's online loading; area selection re-evaluates its command and the
    /// empty-overview flag follows.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SelectAcademyAreaCommand))]
    [NotifyPropertyChangedFor(nameof(IsAcademyOverviewEmpty))]
    private bool _isAcademyOnlineBusy;

    partial void OnIsAcademyOnlineBusyChanged(bool value) => OnPropertyChanged(nameof(IsAcademyOverviewEmpty));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAcademyOverviewVisible))]
    private bool _isAcademyCatalogOpen;

    /// <summary>
    /// Opening or closing the catalog changes whether the overview is shown.
    /// </summary>
    partial void OnIsAcademyCatalogOpenChanged(bool value) => OnPropertyChanged(nameof(IsAcademyOverviewVisible));

    /// <summary>
    /// Academy search text rebuilds the sections instead of filtering them in place.
    /// </summary>
    partial void OnAcademySearchChanged(string value) => RebuildAcademySections();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAcademyOverviewVisible))]
    private bool _isAcademyArticleOpen;

    partial void OnIsAcademyArticleOpenChanged(bool value) => OnPropertyChanged(nameof(IsAcademyOverviewVisible));

    [ObservableProperty]
    private DesktopThemeOption _selectedThemeOption = null!;

    /// <summary>
    /// Re-raises the three theme flags and then applies and saves the appearance, so the radio
    /// states update before the theme is applied.
    /// </summary>
    partial void OnSelectedThemeOptionChanged(DesktopThemeOption value)
    {
        OnPropertyChanged(nameof(IsLightThemeSelected));
        OnPropertyChanged(nameof(IsDarkThemeSelected));
        OnPropertyChanged(nameof(IsSystemThemeSelected));
        ApplyAndPersistAppearance();
    }

    [ObservableProperty]
    private DesktopUiScaleOption _selectedUiScaleOption = null!;

    /// <summary>
    /// Same pattern for UI scale: the four scale flags are refreshed, then appearance is applied
    /// and saved.
    /// </summary>
    partial void OnSelectedUiScaleOptionChanged(DesktopUiScaleOption value)
    {
        OnPropertyChanged(nameof(IsUiScale100Selected));
        OnPropertyChanged(nameof(IsUiScale125Selected));
        OnPropertyChanged(nameof(IsUiScale150Selected));
        OnPropertyChanged(nameof(IsUiScale200Selected));
        ApplyAndPersistAppearance();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedAccountRegion))]
    [NotifyPropertyChangedFor(nameof(IsChinaAccountRegion))]
    [NotifyPropertyChangedFor(nameof(IsGlobalAccountRegion))]
    [NotifyPropertyChangedFor(nameof(DesktopAccountRegionSummary))]
    [NotifyPropertyChangedFor(nameof(IsDesktopAccountLoginAvailable))]
    [NotifyPropertyChangedFor(nameof(CanSignInDesktopAccount))]
    private DesktopAccountRegionOption _selectedAccountRegionOption = null!;

    /// <summary>
    /// Region changes re-raise every region-dependent flag. When signed out, the login notice is
    /// refreshed. It is cleared if login is available in the new region, or replaced with a
    /// service-unavailable warning if it is not. Signed-in users keep their current message.
    /// </summary>
    partial void OnSelectedAccountRegionOptionChanged(DesktopAccountRegionOption value)
    {
        OnPropertyChanged(nameof(SelectedAccountRegion));
        OnPropertyChanged(nameof(IsChinaAccountRegion));
        OnPropertyChanged(nameof(IsGlobalAccountRegion));
        OnPropertyChanged(nameof(DesktopAccountRegionSummary));
        OnPropertyChanged(nameof(IsDesktopAccountLoginAvailable));
        OnPropertyChanged(nameof(CanSignInDesktopAccount));
        if (!IsDesktopAccountAuthenticated)
        {
            SetDesktopLoginMessage(
                IsDesktopAccountLoginAvailable
                    ? null
                    : DesktopDisplayMessage.Resource("Account.Runtime.ServiceUnavailable", System.Array.Empty<object>()),
                PpLoginNoticeKind.Warning);
            OnPropertyChanged(nameof(DesktopAccountStatus));
        }
    }

    [ObservableProperty]
    private DesktopStartupPageOption _selectedStartupPageOption = null!;

    partial void OnSelectedStartupPageOptionChanged(DesktopStartupPageOption value)
        => ApplyAndPersistAppearance();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SliceCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenSendDialogCommand))]
    private SlicerRuntimeDescriptor? _selectedOrcaRuntime;

    /// <summary>
    /// A runtime swap made while the runtime selection is being updated programmatically is
    /// ignored. A user change re-checks the slicer installation and marks any prior slice output
    /// stale.
    /// </summary>
    partial void OnSelectedOrcaRuntimeChanged(SlicerRuntimeDescriptor? value)
    {
        if (_updatingRuntimeSelection)
        {
            return;
        }

        RefreshSlicerInstallation();
        MarkArtifactStale(
            DesktopDisplayMessage.Resource("Artifact.Stale.OrcaVersionChanged", System.Array.Empty<object>()),
            true);
    }

    /// <summary>
    /// Both auto-save options are persisted immediately rather than queued with other settings.
    /// </summary>
    partial void OnAutoSaveSlicingProjectsChanged(bool value)
        => QueueImmediateApplicationSettingsPersistence();

    partial void OnAutoOpenRecentSlicingProjectChanged(bool value)
        => QueueImmediateApplicationSettingsPersistence();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPrintPreparationChecksDisabledMessageVisible))]
    [NotifyPropertyChangedFor(nameof(IsPrintPreparationCardVisible))]
    private bool _automaticPrintPreparationChecksEnabled;

    /// <summary>
    /// Enabling schedules a check right away. Disabling cancels any pending check, disposes its
    /// cancellation source and clears the shown state. The null-conditional calls make this a no-op
    /// when nothing is pending.
    /// </summary>
    partial void OnAutomaticPrintPreparationChecksEnabledChanged(bool value)
    {
        if (value)
        {
            SchedulePrintPreparationCheck();
            return;
        }

        _printPreparationCheckCancellation?.Cancel();
        _printPreparationCheckCancellation?.Dispose();
        // Nulling after `Dispose` means later code finds no source instead of a disposed one.
        _printPreparationCheckCancellation = null;
        ClearPrintPreparationState();
    }

    [ObservableProperty]
    private bool _automaticMeshDiagnosisEnabled;

    /// <summary>
    /// Enabling diagnosis appends the high-density mesh notice. Disabling marks the mesh guidance
    /// as dismissed before notifying, so the guidance hides.
    /// </summary>
    partial void OnAutomaticMeshDiagnosisEnabledChanged(bool value)
    {
        if (value)
        {
            AppendHighDensityMeshNotice();
        }
        else
        {
            IsMeshGuidanceDismissed = true;
            NotifyMeshGuidanceStateChanged();
        }
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanDevicesCommand))]
    private bool _isDeviceCatalogBusy;

    [ObservableProperty]
    private bool _automaticLocalDeviceDiscoveryEnabled;

    /// <summary>
    /// Enabling discovery starts a Wi-Fi scan. Disabling refreshes the device catalog without local
    /// discovery, so locally found devices can drop out.
    /// </summary>
    partial void OnAutomaticLocalDeviceDiscoveryEnabledChanged(bool value)
    {
        if (value)
        {
            StartAutomaticWifiScan();
        }
        else
        {
            RefreshCatalogWithoutLocalDiscoveryAsync();
        }
    }

    /// <summary>
    /// When the print queue is switched off while save-to-queue is chosen, submission falls back to
    /// upload-and-start and the queue-save result is reset. The queue tab is also left whenever the
    /// queue is off. The segment and option flags are raised in both directions.
    /// </summary>
    partial void OnPrintQueueEnabledChanged(bool value)
    {
        if (!value && IsSaveToQueueSelected)
        {
            IsSaveToQueueSelected = false;
            IsQueueSaveCompleted = false;
            SelectedPrintSubmissionMode = PrintSubmissionMode.UploadAndStart;
        }

        if (!value)
        {
            IsDeviceQueueTabSelected = false;
        }

        OnPropertyChanged(nameof(IsDeviceHistoryTabSelected));
        OnPropertyChanged(nameof(DeviceTaskSegments));
        OnPropertyChanged(nameof(SelectedDeviceTaskSegment));
        OnPropertyChanged(nameof(IsSaveToQueueOptionVisible));
    }

    [ObservableProperty]
    private DesktopRenderingModePreference _renderingMode = DesktopRenderingModePreference.Automatic;

    /// <summary>
    /// Configures the rendering policy first, then refreshes the two mode flags and saves
    /// immediately.
    /// </summary>
    partial void OnRenderingModeChanged(DesktopRenderingModePreference value)
    {
        DesktopRenderingPolicy.Configure(value);
        OnPropertyChanged(nameof(IsAutomaticRenderingModeSelected));
        OnPropertyChanged(nameof(IsSoftwareCompatibilityRenderingModeSelected));
        QueueImmediateApplicationSettingsPersistence();
    }

    [ObservableProperty]
    private bool _invertViewportHorizontalRotation;

    /// <summary>
    /// All three viewport inversion options share one handler that applies input preferences and
    /// saves them.
    /// </summary>
    partial void OnInvertViewportHorizontalRotationChanged(bool value)
        => ApplyViewportInputPreferencesAndPersist();

    [ObservableProperty]
    private bool _invertViewportVerticalRotation;

    partial void OnInvertViewportVerticalRotationChanged(bool value)
        => ApplyViewportInputPreferencesAndPersist();

    partial void OnInvertViewportWheelZoomChanged(bool value)
        => ApplyViewportInputPreferencesAndPersist();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLocalDeviceCatalogSelected))]
    [NotifyPropertyChangedFor(nameof(SelectedDeviceCatalogSegment))]
    private bool _isCloudDeviceCatalogSelected;

    /// <summary>
    /// Switching between cloud and local catalogs rebuilds the sidebar printer list for the chosen
    /// source.
    /// </summary>
    partial void OnIsCloudDeviceCatalogSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsLocalDeviceCatalogSelected));
        OnPropertyChanged(nameof(SelectedDeviceCatalogSegment));
        RebuildSidebarPrinterList();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAddDeviceLanTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsAddDeviceUsbTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsAddDeviceProvisioningTabSelected))]
    [NotifyPropertyChangedFor(nameof(SelectedAddDeviceSegment))]
    private string _selectedAddDeviceTab = "lan";

    /// <summary>
    /// Tab id string, starting on `lan`. Every switch refreshes the discovery status shown for the
    /// new tab.
    /// </summary>
    partial void OnSelectedAddDeviceTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsAddDeviceLanTabSelected));
        OnPropertyChanged(nameof(IsAddDeviceUsbTabSelected));
        OnPropertyChanged(nameof(IsAddDeviceProvisioningTabSelected));
        OnPropertyChanged(nameof(SelectedAddDeviceSegment));
        RefreshAddDeviceDiscoveryStatus();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUsbManagementNoticeVisible))]
    [NotifyPropertyChangedFor(nameof(UsbManagementNoticeText))]
    [NotifyPropertyChangedFor(nameof(IsDeviceStatusSectionVisible))]
    [NotifyPropertyChangedFor(nameof(IsDeviceStatusOfflineVisible))]
    [NotifyPropertyChangedFor(nameof(IsDeviceTasksSectionVisible))]
    [NotifyPropertyChangedFor(nameof(IsDeviceFilesSectionVisible))]
    [NotifyPropertyChangedFor(nameof(IsDeviceFilamentSectionVisible))]
    [NotifyPropertyChangedFor(nameof(IsDeviceManagementSectionVisible))]
    [NotifyPropertyChangedFor(nameof(IsDeviceFirmwareCardVisible))]
    [NotifyPropertyChangedFor(nameof(IsDeviceAdvancedManagementCardVisible))]
    [NotifyPropertyChangedFor(nameof(IsDeviceFilamentCardVisible))]
    [NotifyPropertyChangedFor(nameof(IsDeviceFilamentScreenHintVisible))]
    [NotifyPropertyChangedFor(nameof(IsDeviceCalibrationCardVisible))]
    [NotifyPropertyChangedFor(nameof(IsDeviceWpcpSettingsVisible))]
    [NotifyPropertyChangedFor(nameof(IsPrinterParameterCardVisible))]
    [NotifyPropertyChangedFor(nameof(IsTimelapseCardVisible))]
    [NotifyPropertyChangedFor(nameof(SelectedDeviceSectionSegment))]
    private string _selectedDeviceSection = "status";

    /// <summary>
    /// Raises every section and card visibility flag, then stops the live camera if the status view
    /// is no longer visible.
    /// </summary>
    partial void OnSelectedDeviceSectionChanged(string value)
    {
        OnPropertyChanged(nameof(IsUsbManagementNoticeVisible));
        OnPropertyChanged(nameof(UsbManagementNoticeText));
        OnPropertyChanged(nameof(IsDeviceStatusSectionVisible));
        OnPropertyChanged(nameof(IsDeviceStatusOfflineVisible));
        OnPropertyChanged(nameof(IsDeviceTasksSectionVisible));
        OnPropertyChanged(nameof(IsDeviceFilesSectionVisible));
        OnPropertyChanged(nameof(IsDeviceFilamentSectionVisible));
        OnPropertyChanged(nameof(IsDeviceManagementSectionVisible));
        OnPropertyChanged(nameof(IsDeviceFirmwareCardVisible));
        OnPropertyChanged(nameof(IsDeviceAdvancedManagementCardVisible));
        OnPropertyChanged(nameof(IsDeviceFilamentCardVisible));
        OnPropertyChanged(nameof(IsDeviceFilamentScreenHintVisible));
        OnPropertyChanged(nameof(IsDeviceCalibrationCardVisible));
        OnPropertyChanged(nameof(IsDeviceWpcpSettingsVisible));
        OnPropertyChanged(nameof(IsPrinterParameterCardVisible));
        OnPropertyChanged(nameof(IsTimelapseCardVisible));
        OnPropertyChanged(nameof(SelectedDeviceSectionSegment));
        StopDeviceLiveCameraWhenHidden();
        // Entering the files section triggers a file refresh, but only when the refresh is
        // currently allowed; the command is run with a null parameter.
        if (string.Equals(value, "files", StringComparison.Ordinal) && CanRefreshDeviceFiles)
        {
            RefreshDeviceFilesCommand.Execute(null);
        }
        // Printer parameters and timelapse videos are loaded only when the management section is
        // opened.
        if (string.Equals(value, "management", StringComparison.Ordinal))
        {
            LoadPrinterParametersWhenVisible();
            LoadTimelapseVideosWhenVisible();
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDeviceHistoryTabSelected))]
    [NotifyPropertyChangedFor(nameof(SelectedDeviceTaskSegment))]
    private bool _isDeviceQueueTabSelected;

    partial void OnIsDeviceQueueTabSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDeviceHistoryTabSelected));
        OnPropertyChanged(nameof(SelectedDeviceTaskSegment));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedDeviceQueueScopeSegment))]
    private bool _isDeviceQueueCurrentDeviceOnly;

    /// <summary>
    /// Toggling the current-device-only scope rebuilds the device-scoped job list under the new
    /// scope.
    /// </summary>
    partial void OnIsDeviceQueueCurrentDeviceOnlyChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectedDeviceQueueScopeSegment));
        RefreshDeviceScopedJobs();
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInDesktopAccountCommand))]
    [NotifyPropertyChangedFor(nameof(CanSignInDesktopAccount))]
    private string _desktopLoginEmail = string.Empty;

    /// <summary>
    /// Editing either login field re-evaluates whether sign-in is possible.
    /// </summary>
    partial void OnDesktopLoginEmailChanged(string value) => OnPropertyChanged(nameof(CanSignInDesktopAccount));

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInDesktopAccountCommand))]
    [NotifyPropertyChangedFor(nameof(CanSignInDesktopAccount))]
    private string _desktopLoginPassword = string.Empty;

    partial void OnDesktopLoginPasswordChanged(string value) => OnPropertyChanged(nameof(CanSignInDesktopAccount));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DesktopLoginUserMessage))]
    [NotifyPropertyChangedFor(nameof(DesktopLoginNoticeKind))]
    private string? _desktopLoginMessage;

    /// <summary>
    /// The user-facing message and notice kind are both derived from the raw login message.
    /// </summary>
    partial void OnDesktopLoginMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(DesktopLoginUserMessage));
        OnPropertyChanged(nameof(DesktopLoginNoticeKind));
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInDesktopAccountCommand))]
    [NotifyCanExecuteChangedFor(nameof(SignOutDesktopAccountCommand))]
    [NotifyCanExecuteChangedFor(nameof(RefreshDesktopAccountSessionCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenDesktopUpdateManagerCommand))]
    [NotifyCanExecuteChangedFor(nameof(CheckForDesktopUpdatesCommand))]
    [NotifyCanExecuteChangedFor(nameof(UpgradeDesktopCommand))]
    [NotifyPropertyChangedFor(nameof(CanSignInDesktopAccount))]
    [NotifyPropertyChangedFor(nameof(CanChangeWpcpLocalAccess))]
    [NotifyPropertyChangedFor(nameof(CanChangeDesktopAccountRegion))]
    [NotifyPropertyChangedFor(nameof(DesktopLoginUserMessage))]
    private bool _isDesktopAccountBusy;

    /// <summary>
    /// Busy account operations gate sign-in, region changes, local-access changes and the displayed
    /// login message.
    /// </summary>
    partial void OnIsDesktopAccountBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanSignInDesktopAccount));
        OnPropertyChanged(nameof(CanChangeWpcpLocalAccess));
        OnPropertyChanged(nameof(CanChangeDesktopAccountRegion));
        OnPropertyChanged(nameof(DesktopLoginUserMessage));
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddManualPrinterCommand))]
    [NotifyPropertyChangedFor(nameof(CanAddManualPrinter))]
    private string _manualPrinterIpAddress = string.Empty;

    /// <summary>
    /// Typing an address re-evaluates whether a manual printer can be added.
    /// </summary>
    partial void OnManualPrinterIpAddressChanged(string value) => OnPropertyChanged(nameof(CanAddManualPrinter));

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RequeueSelectedHistoryJobCommand))]
    [NotifyPropertyChangedFor(nameof(CanRequeueSelectedHistoryJob))]
    private LocalPrintJobRecord? _selectedHistoryJob;

    /// <summary>
    /// Selecting a history job re-evaluates whether it can be requeued.
    /// </summary>
    partial void OnSelectedHistoryJobChanged(LocalPrintJobRecord? value) => OnPropertyChanged(nameof(CanRequeueSelectedHistoryJob));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SliceParameterModeIndex))]
    private bool _isProfessionalMode;

    /// <summary>
    /// Professional mode feeds the mode index and also decides whether height color change is shown
    /// in the professional view.
    /// </summary>
    partial void OnIsProfessionalModeChanged(bool value)
    {
        OnPropertyChanged(nameof(SliceParameterModeIndex));
        OnPropertyChanged(nameof(IsHeightColorChangeInProfessionalView));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SliceParameterModeIndex))]
    private bool _isSimpleMode = true;

    partial void OnIsSimpleModeChanged(bool value) => OnPropertyChanged(nameof(SliceParameterModeIndex));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditCurrentSettingsScope))]
    [NotifyPropertyChangedFor(nameof(SliceSettingsScopeIndex))]
    private bool _isGlobalSettingsScope = true;

    /// <summary>
    /// Leaving or entering a settings scope cancels pending numeric edits so they are not committed
    /// to a different scope.
    /// </summary>
    partial void OnIsGlobalSettingsScopeChanged(bool value)
    {
        _numericEdits?.CancelAll();
        OnPropertyChanged(nameof(CanEditCurrentSettingsScope));
        OnPropertyChanged(nameof(SliceSettingsScopeIndex));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditCurrentSettingsScope))]
    [NotifyPropertyChangedFor(nameof(SliceSettingsScopeIndex))]
    private bool _isObjectSettingsScope;

    partial void OnIsObjectSettingsScopeChanged(bool value)
    {
        _numericEdits?.CancelAll();
        OnPropertyChanged(nameof(CanEditCurrentSettingsScope));
        OnPropertyChanged(nameof(SliceSettingsScopeIndex));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditCurrentSettingsScope))]
    private bool _isModifierSettingsScope;

    /// <summary>
    /// The modifier scope cancels edits as well, but refreshes only the editability flag.
    /// </summary>
    partial void OnIsModifierSettingsScopeChanged(bool value)
    {
        _numericEdits?.CancelAll();
        OnPropertyChanged(nameof(CanEditCurrentSettingsScope));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SliceWorkspaceModeIndex))]
    private bool _isPrepareMode;

    partial void OnIsPrepareModeChanged(bool value) => OnPropertyChanged(nameof(SliceWorkspaceModeIndex));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SliceWorkspaceModeIndex))]
    [NotifyPropertyChangedFor(nameof(SliceWorkspaceTitle))]
    private bool _isPreviewMode;

    /// <summary>
    /// Preview mode affects both the mode index and the workspace title.
    /// </summary>
    partial void OnIsPreviewModeChanged(bool value)
    {
        OnPropertyChanged(nameof(SliceWorkspaceModeIndex));
        OnPropertyChanged(nameof(SliceWorkspaceTitle));
    }

    /// <summary>当前工作区变化后更新依赖于活动盘/选中对象的按钮状态。</summary>
    [NotifyPropertyChangedFor(nameof(SliceWorkspaceTitle))]
    [NotifyPropertyChangedFor(nameof(LocalizedModelName))]
    [NotifyPropertyChangedFor(nameof(WorkspaceDisplaySummary))]
    [NotifyPropertyChangedFor(nameof(WorkspaceDisplaySelection))]
    [NotifyPropertyChangedFor(nameof(WorkspaceDisplayBuildVolume))]
    [NotifyPropertyChangedFor(nameof(WorkspaceBuildVolumeViolationMessage))]
    [NotifyPropertyChangedFor(nameof(WorkspaceObjectOverlapMessage))]
    [NotifyPropertyChangedFor(
        nameof(SliceWorkspaceTitle),
        nameof(LocalizedModelName),
        nameof(WorkspaceDisplaySummary),
        nameof(WorkspaceDisplaySelection),
        nameof(WorkspaceDisplayBuildVolume),
        nameof(WorkspaceBuildVolumeViolationMessage),
        nameof(WorkspaceObjectOverlapMessage))]
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWorkspaceProject))]
    [NotifyPropertyChangedFor(nameof(HasMultipleWorkspaceSelection))]
    [NotifyPropertyChangedFor(nameof(CanScaleSelectionAlongWorldAxes))]
    [NotifyPropertyChangedFor(nameof(CanOpenMeshOptimization))]
    [NotifyPropertyChangedFor(nameof(CanApplyMeshOptimizationCandidate))]
    private ModelWorkspaceSnapshot? _workspaceSnapshot;

    /// <summary>
    /// Runs on every snapshot replacement. It first checks whether the high-speed constraint flips
    /// between the old and new object overrides. It then cancels edits when the plate or selection
    /// moved, and finally clears the numeric preview and refreshes the dependent state.
    /// </summary>
    partial void OnWorkspaceSnapshotChanged(ModelWorkspaceSnapshot? oldValue, ModelWorkspaceSnapshot? newValue)
    {
        var qualityConstraints = SelectedQuality?.JobConstraints;
        // The same constraints are evaluated for the old and new objects, using the same material
        // and overrides. The filter and job limits are refreshed only if `IsHighSpeed` differs. A
        // null snapshot passes null objects.
        if (qualityConstraints is not null
            && qualityConstraints.ForSelection(
                SelectedMaterial?.EffectiveProfileId,
                _settingOverrides,
                oldValue?.Objects.Select(item => item.SlicingOverrides)).IsHighSpeed
                != qualityConstraints.ForSelection(
                    SelectedMaterial?.EffectiveProfileId,
                    _settingOverrides,
                    newValue?.Objects.Select(item => item.SlicingOverrides)).IsHighSpeed)
        {
            ApplySettingFilter();
            NotifyProcessJobLimitsChanged();
        }

        // Pending numeric edits belong to one plate and selection, so they are cancelled when
        // either changes. The selection sets are sorted before comparing, so A,B and B,A count as
        // equal, and a null set counts as empty.
        if (oldValue?.ActivePlateId != newValue?.ActivePlateId
            || oldValue?.SelectedObjectId != newValue?.SelectedObjectId
            || !(oldValue?.SelectedObjectIds ?? Array.Empty<Guid>()).Order()
                .SequenceEqual((newValue?.SelectedObjectIds ?? Array.Empty<Guid>()).Order()))
        {
            _numericEdits?.CancelAll();
        }

        // The numeric preview is cleared on every snapshot change, whether or not edits were
        // cancelled.
        ClearNumericWorkspacePreview();
        OnPropertyChanged(nameof(HasWorkspaceProject));
        OnPropertyChanged(nameof(HasMultipleWorkspaceSelection));
        OnPropertyChanged(nameof(CanScaleSelectionAlongWorldAxes));
        // Mesh optimization and height color change suggestions depend on the objects in the
        // snapshot, so both are refreshed last.
        NotifyMeshOptimizationStateChanged();
        NotifyHeightColorChangeSuggestion();
    }
}
