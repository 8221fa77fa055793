/*
 * Gathers the main window's page view models, shared collections and many computed properties that
 * the views bind to for slicing, device, account, settings, academy, profile and gallery state.
 * Almost every property works out its value on each read from fields and observable properties of
 * the class, and keeps no state of its own. The int segment properties connect a segmented
 * control's index to a string or boolean state. Their getter maps the state to an index, and their
 * setter maps an index back, with unknown values falling to a default. Text comes from Texts
 * lookups and formats, so each read returns strings in the current language.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using PriraFen.Modeling;
using TorviNia.Core;
using TorviNia.Geometry;
using TorviNia.Importing;
using Telrabex.SharpEngine.Common;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    public HomePageViewModel HomePage { get; }
    public LibraryPageViewModel LibraryPage { get; }
    public DesignPageViewModel DesignPage { get; }
    public SlicingPageViewModel SlicingPage { get; }
    public DevicePageViewModel DevicePage { get; }
    public QueuePageViewModel QueuePage { get; }
    public HistoryPageViewModel HistoryPage { get; }
    public AcademyPageViewModel AcademyPage { get; }
    public ProfilePageViewModel ProfilePage { get; }
    public SettingsPageViewModel SettingsPage { get; }
    public PlaceholderPageViewModel PlaceholderPage { get; }
    public ObservableCollection<PrinterProfileOption> Printers { get; }
    public bool HasAvailableParameterPresets => AvailableParameterPresets.Count > 0;
    public ObservableCollection<DesignTemplateDefinition> DesignTemplates { get; }
    public ObservableCollection<DesignTemplateDefinition> FilteredDesignTemplates { get; }
    public ObservableCollection<DesignTemplateCardViewModel> FilteredDesignTemplateCards { get; }
    public ObservableCollection<DesignTemplateDefinition> QuickDesignTemplates { get; }
    public CadEditorViewModel CadEditor { get; }

    /// <summary>
    /// A new array is built on every read, so the twelve labels follow the current language; the
    /// order of the entries is fixed.
    /// </summary>
    public IReadOnlyList<string> PreviewColorModeOptions => new[]
    {
        Texts["Preview.Mode.Feature"],
        Texts["Slice.ToolType"],
        Texts["ParameterGroup.Speed"],
        Texts["Preview.Mode.NozzleTemperature"],
        Texts["Slice.Fan"],
        Texts["Slice.VolumetricFlow"],
        Texts["Common.LineWidth"],
        Texts["Common.LayerHeight"],
        Texts["Slice.LayerTime"],
        Texts["Slice.Acceleration"],
        Texts["ParameterGroup.JerkXY"],
        Texts["Preview.PressureAdvance"]
    };

    public IReadOnlyList<string> PreviewLayerDisplayModes => new[]
    {
        Texts["Slice.CurrentLayer"],
        Texts["Slice.Cumulative"]
    };

    /// <summary>
    /// The stem level picker replaces the course list only while the "stem" area is chosen and no
    /// stem level has been picked yet.
    /// </summary>
    public bool IsAcademyStemLevelPickerVisible =>
        _academySelectedArea == "stem"
        && _academySelectedStemLevel is null;

    public bool IsAcademyCourseListVisible => !IsAcademyStemLevelPickerVisible;

    /// <summary>
    /// Emptiness is checked against whichever list is visible: stem levels while the picker shows,
    /// area resources otherwise.
    /// </summary>
    public bool IsAcademyCatalogEmpty => IsAcademyStemLevelPickerVisible
        ? AcademyStemLevels.Count == 0
        : AcademyAreaResources.Count == 0;

    /// <summary>
    /// Null or whitespace names are dropped before joining, so with only a printer selected the
    /// result is just its name, and with neither selected it is an empty string.
    /// </summary>
    public string ProfileSelectionSummary =>
        string.Join(" · ", new[] { SelectedPrinter?.DisplayName, SelectedMaterial?.DisplayName }
            .Where(static value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// A missing printer counts as one slot, so the result is false unless the debug paint
    /// presentation is active.
    /// </summary>
    public bool IsMultiMaterialPrinter =>
        _isDebugSlicingPaintPresentationActive || (SelectedPrinter?.MaterialSlotCount ?? 1) > 1;

    public string FilamentPanelTitle => Texts[
        SelectedPrinter?.IsSingleExtruderMultiMaterial == true
            ? "Slice.FourColorFilament"
            : "ParameterGroup.MultiMaterial"];

    public string FilamentPanelHint => SelectedPrinter?.IsSingleExtruderMultiMaterial == true
        ? Texts["Slice.SingleNozzleColor"]
        : SelectedPrinter?.SecondaryText ?? string.Empty;

    /// <summary>
    /// One colour hex per filament slot, in slot order, copied into a new array on each read.
    /// </summary>
    public IReadOnlyList<string> FilamentColorPalette => FilamentSlots.Select(static slot => slot.ColorHex).ToArray();

    public WorkspacePrimeTowerPreview? PrimeTowerPreview
    {
        get
        {
            // A preview exists only for the Orca engine on a multi-material printer with
            // enable_prime_tower turned on, which defaults to off when unset.
            if (SelectedPrinter?.Engine != SlicerEngineKind.Orca ||
                !IsMultiMaterialPrinter ||
                !GetEffectiveBoolean("enable_prime_tower", false))
            {
                return null;
            }

            // Without a workspace snapshot the default build volume bounds the tower.
            var build = WorkspaceSnapshot?.BuildVolume ?? BuildVolume.Default;
            // The width defaults to 35 and is clamped between 2 and the shorter side of the bed.
            var width = Math.Clamp(GetEffectiveDouble("prime_tower_width", 35), 2, Math.Min(build.Width, build.Depth));
            // The default places the tower 10 units in from the far edge, and the clamp keeps the
            // whole tower on the bed; for example, a bed width of 256 and a tower width of 35 give
            // a default x of 211 and a largest allowed x of 221.
            var x = Math.Clamp(GetEffectiveDouble("wipe_tower_x", Math.Max(0, build.Width - width - 10)), 0, Math.Max(0, build.Width - width));
            var y = Math.Clamp(GetEffectiveDouble("wipe_tower_y", Math.Max(0, build.Depth - width - 10)), 0, Math.Max(0, build.Depth - width));
            // The footprint is square, and the preview height is 8 or the build height if that is
            // lower.
            return new WorkspacePrimeTowerPreview(x, y, width, width, Math.Min(8, build.Height));
        }
    }

    public string PrimeTowerPreviewText
    {
        get
        {
            // PrimeTowerPreview recomputes on every access, so it is read once here and the same
            // values are used for the check and the format.
            var preview = PrimeTowerPreview;
            // The flush multiplier falls back to 0.30 when no effective value is set.
            return preview is null
                ? Texts["Slice.PrimeTower.Unavailable"]
                : Texts.Format("Slice.PrimeTower.Preview", preview.Width, preview.X, preview.Y, GetEffectiveDouble("flush_multiplier", 0.30));
        }
    }

    /// <summary>
    /// The debug paint presentation always reports slot 2; otherwise a missing slot selection reads
    /// as slot 1.
    /// </summary>
    public int SelectedMaterialSlotNumber => _isDebugSlicingPaintPresentationActive
        ? 2
        : SelectedFilamentSlot?.SlotNumber ?? 1;

    public string SelectedMaterialSlotText => _isDebugSlicingPaintPresentationActive
        ? Texts.Format("Slice.FilamentSlot", SelectedMaterialSlotNumber)
        : SelectedFilamentSlot is null
            ? Texts.Format("Slice.FilamentSlot", 1)
            : SelectedFilamentSlot.DisplayName + " · " + SelectedFilamentSlot.Material.DisplayName;

    public string ActiveParameterPresetKey => _activeParameterPresetKey;

    public bool IsProfilePersonalTab => SelectedProfileModelTab == DesktopProfileModelTab.Personal;

    public bool IsProfileSharedTab => SelectedProfileModelTab == DesktopProfileModelTab.Shared;

    public bool IsProfileCollectionTab => SelectedProfileModelTab == DesktopProfileModelTab.Collection;

    public bool HasProfileModels => ProfileModels.Count > 0;

    /// <summary>
    /// The empty state is held back while a profile load is busy, so it does not show during
    /// loading.
    /// </summary>
    public bool IsProfileModelListEmpty => !IsProfileBusy && ProfileModels.Count == 0;

    /// <summary>
    /// More gallery pages can load only when idle, when the last page returned items, and when
    /// fewer entries are shown than the reported total.
    /// </summary>
    public bool CanLoadMoreGallery => !IsGalleryBusy
        && _galleryLastPageHadItems
        && GalleryDisplayedCount < _galleryTotalCount;

    /// <summary>
    /// Theme mode counts loaded themes and item mode counts loaded items, so the comparison with
    /// the total matches the visible list.
    /// </summary>
    private int GalleryDisplayedCount => IsGalleryThemeMode ? GalleryThemes.Count : GalleryItems.Count;

    public string DeviceJogStepUnit => "mm";

    public bool HasAcademySections => AcademySections.Count > 0;

    public bool IsAcademyOverviewVisible => !IsAcademyArticleOpen && !IsAcademyCatalogOpen;

    public string DesktopLocalSummary => Texts.Format("Home.LocalSummary", LibraryItems.Count, QueueJobs.Count, HistoryJobs.Count);

    /// <summary>
    /// Each device section flag needs the selected printer to be the current one; the section
    /// strings must match those used by SelectedDeviceSectionSegment.
    /// </summary>
    public bool IsDeviceStatusSectionVisible => IsCurrentDeviceWorkspaceVisible && SelectedDeviceSection == "status";

    public bool IsDeviceStatusOfflineVisible => IsDeviceStatusSectionVisible && !IsDeviceRuntimeAvailable;

    public bool IsDeviceTasksSectionVisible => IsCurrentDeviceWorkspaceVisible && SelectedDeviceSection == "tasks";

    public bool IsDeviceFilesSectionVisible => IsCurrentDeviceWorkspaceVisible && SelectedDeviceSection == "files";

    public bool IsDeviceFilamentSectionVisible => IsCurrentDeviceWorkspaceVisible && SelectedDeviceSection == "filament";

    public bool IsDeviceManagementSectionVisible => IsCurrentDeviceWorkspaceVisible && SelectedDeviceSection == "management";

    public bool IsDeviceFirmwareCardVisible => IsDeviceManagementSectionVisible && IsPrinterFirmwareManagementVisible;

    public bool IsDeviceFilamentCardVisible => IsDeviceFilamentSectionVisible && IsPrinterFilamentManagementVisible;

    public bool IsDeviceCalibrationCardVisible => IsDeviceManagementSectionVisible && IsPrinterCalibrationVisible;

    public bool IsDeviceWpcpSettingsVisible => IsDeviceManagementSectionVisible && IsWpcpLocalAccessVisible;

    /// <summary>
    /// With the print queue disabled only history exists, so the history tab counts as selected
    /// whatever the queue tab flag holds.
    /// </summary>
    public bool IsDeviceHistoryTabSelected => !PrintQueueEnabled || !IsDeviceQueueTabSelected;

    public IReadOnlyList<SegmentedOption> DeviceCatalogSegments =>
        IsAccountMode ? AccountDeviceCatalogOptions : LocalDeviceCatalogOptions;

    public int SelectedDeviceCatalogSegment
    {
        // Index 1 means the cloud catalog only in account mode; in local mode the getter always
        // reports 0.
        get => IsCloudDeviceCatalogSelected && IsAccountMode ? 1 : 0;
        // Outside account mode any index writes false, so picking index 1 in local mode leaves the
        // local catalog selected.
        set => IsCloudDeviceCatalogSelected = IsAccountMode && value == 1;
    }

    public IReadOnlyList<SegmentedOption> DeviceSectionSegments => DeviceSectionOptions;

    public int SelectedDeviceSectionSegment
    {
        // Index order is status 0, tasks 1, files 2, filament 3, management 4; any unknown section
        // string reads as status.
        get => SelectedDeviceSection switch
        {
            "tasks" => 1,
            "files" => 2,
            "filament" => 3,
            "management" => 4,
            _ => 0
        };
        // Any index outside 1 to 4 writes "status".
        set => SelectedDeviceSection = value switch
        {
            1 => "tasks",
            2 => "files",
            3 => "filament",
            4 => "management",
            _ => "status"
        };
    }

    /// <summary>
    /// With the queue disabled the control has only the history option, so index 0 then means
    /// history, not queue.
    /// </summary>
    public IReadOnlyList<SegmentedOption> DeviceTaskSegments =>
        PrintQueueEnabled ? DeviceTaskOptions : DeviceHistoryOnlyOption;

    public int SelectedDeviceTaskSegment
    {
        // Index 0 is the queue tab when the queue is enabled; with it disabled the only option,
        // history, is always index 0.
        get => !PrintQueueEnabled || IsDeviceQueueTabSelected ? 0 : 1;
        // Writing 0 selects the queue only when the queue is enabled; every other case stores
        // false, which selects history.
        set => IsDeviceQueueTabSelected = PrintQueueEnabled && value == 0;
    }

    public IReadOnlyList<SegmentedOption> DeviceQueueScopeSegments => DeviceQueueScopeOptions;

    public int SelectedDeviceQueueScopeSegment
    {
        // Index 1 limits the queue to the current device; index 0 shows all devices.
        get => IsDeviceQueueCurrentDeviceOnly ? 1 : 0;
        set => IsDeviceQueueCurrentDeviceOnly = value == 1;
    }

    public IReadOnlyList<SegmentedOption> AddDeviceSegments => _addDeviceOptions;

    public IReadOnlyList<SegmentedOption> DeviceJogStepSegments => DeviceJogStepOptions;

    public int SelectedDeviceJogStepSegment
    {
        get
        {
            var value = DeviceJogStepMillimeters;
            // Stored steps are bucketed: up to 0.1 reads as 0, below 10 as 1, and 10 or more as 2;
            // a step of 5 reads as index 1, but writing index 1 stores 1, not 5.
            return value <= 0.1 ? 0 : value < 10 ? 1 : 2;
        }
        // Any index other than 0 or 2 writes the 1 millimetre step.
        set => DeviceJogStepMillimeters = value switch
        {
            0 => 0.1,
            2 => 10,
            _ => 1
        };
    }

    public int SelectedAddDeviceSegment
    {
        // Tab order is lan 0, usb 1, provisioning 2; an unknown tab string reads as lan.
        get => SelectedAddDeviceTab switch
        {
            "usb" => 1,
            "provisioning" => 2,
            _ => 0
        };
        set => SelectedAddDeviceTab = value switch
        {
            1 => "usb",
            2 => "provisioning",
            _ => "lan"
        };
    }

    /// <summary>
    /// The title prefers the selected managed printer, then the selected printer profile, then a
    /// generic label.
    /// </summary>
    public string DevicePageTitle => SelectedManagedPrinter?.DisplayName ?? SelectedPrinter?.DisplayName ?? Texts["Common.Printer"];

    /// <summary>
    /// A joined string is never null, so the runtime status text is used only when no managed
    /// printer is selected; missing model, serial or connection parts are skipped.
    /// </summary>
    public string DevicePageSubtitle => (SelectedManagedPrinter != null
        ? string.Join(" · ", new[] { SelectedManagedPrinter.SalesModelName, SelectedManagedPrinter.SerialNumber, ManagedPrinterPresentation.ConnectionSummary(SelectedManagedPrinter, Texts) }
            .Where(static value => !string.IsNullOrWhiteSpace(value)))
        : null)
        ?? DeviceRuntimeStatusText;

    /// <summary>
    /// In debug presentation a stored debug printer overrides the lookup; otherwise the current
    /// printer is the managed printer matched to the locked print target.
    /// </summary>
    public ManagedPrinterDevice? CurrentManagedPrinter => IsDebugPresentationActive && _debugCurrentManagedPrinter is not null
        ? _debugCurrentManagedPrinter
        : FindManagedPrinterForTarget(LockedPrintTarget);

    public bool HasCurrentManagedPrinter => CurrentManagedPrinter != null;

    // 子菜单可独立选择当前设备或非当前设备；切页不得把“当前”当成被选设备。
    public ManagedPrinterDevice? SelectedSidebarManagedPrinter
    {
        get => IsSelectedManagedPrinterCurrent ? null : SelectedManagedPrinter;
        set
        {
            // Null and the printer already selected (same StableId, ignoring case) are ignored, so
            // clearing or reselecting the sidebar entry does not reset SelectedManagedPrinter.
            if (value is not null && !string.Equals(value.StableId, SelectedManagedPrinter?.StableId, StringComparison.OrdinalIgnoreCase))
            {
                SelectedManagedPrinter = value;
            }
        }
    }

    /// <summary>
    /// Printers are compared by StableId without regard to case, not by reference, so two instances
    /// of one device count as the same.
    /// </summary>
    public bool IsSelectedManagedPrinterCurrent =>
        SelectedManagedPrinter is { } selected && CurrentManagedPrinter is { } current
        && string.Equals(selected.StableId, current.StableId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Connected and interrupted both apply only to the current printer; a non-current selection is
    /// neither.
    /// </summary>
    public bool IsSelectedManagedPrinterConnected => IsSelectedManagedPrinterCurrent && IsPrinterConnectionConfirmed;

    public bool IsSelectedManagedPrinterConnectionInterrupted => IsSelectedManagedPrinterCurrent && !IsPrinterConnectionConfirmed;

    public bool IsCurrentDeviceWorkspaceVisible => IsSelectedManagedPrinterCurrent;

    public bool IsManagedPrinterInformationVisible => SelectedManagedPrinter is not null && !IsCurrentDeviceWorkspaceVisible;

    public bool IsReturnToCurrentDeviceVisible => IsManagedPrinterInformationVisible && HasCurrentManagedPrinter;

    public bool IsManagedPrinterEmptyStateVisible => SelectedManagedPrinter is null;

    public string CurrentManagedPrinterName => CurrentManagedPrinter?.DisplayName ?? Texts["Device.CurrentPrinter"];

    public string CurrentManagedPrinterConnectionText => CurrentManagedPrinter != null
        ? ManagedPrinterPresentation.ConnectionSummary(CurrentManagedPrinter, Texts)
        : Texts["Device.SessionNotListed"];

    public string CurrentManagedPrinterSerialText => CurrentManagedPrinter?.SerialNumber ?? "—";

    /// <summary>
    /// An automatic connection in progress takes precedence over the confirmed or interrupted
    /// state.
    /// </summary>
    public string CurrentManagedPrinterStatusText => IsAutomaticPrinterConnecting
        ? Texts["Device.Connecting"]
        : IsPrinterConnectionConfirmed
            ? Texts["Device.Connected"]
            : Texts["Device.Interrupted"];

    public string SelectedManagedPrinterStatusText
    {
        get
        {
            // Checks run in a fixed order: no selection, current and confirmed, locally reachable
            // by USB or LAN, cloud online, then offline.
            var selected = SelectedManagedPrinter;
            if (selected is null) return Texts["Common.NotSelected"];
            if (IsSelectedManagedPrinterCurrent && IsPrinterConnectionConfirmed) return Texts["Device.Connected"];
            if (selected.IsLocalReachable)
            {
                return selected.LocalConnectionKind == PrinterLocalConnectionKind.Usb
                    ? Texts["Device.UsbAvailable"]
                    : Texts["Device.LanAvailable"];
            }
            return selected.IsRemoteOnline ? Texts["Device.CloudOnline"] : Texts["Common.Offline"];
        }
    }

    /// <summary>
    /// The current printer is excluded, so this flag is true only for a reachable printer that is
    /// not the current one.
    /// </summary>
    public bool IsSelectedManagedPrinterLocallyAvailable =>
        SelectedManagedPrinter is { IsLocalReachable: true } && !IsSelectedManagedPrinterCurrent;

    public bool IsSelectedManagedPrinterRemoteOnly =>
        SelectedManagedPrinter is { IsLocalReachable: false, IsRemoteOnline: true };

    public bool IsSelectedManagedPrinterOffline =>
        SelectedManagedPrinter is { IsLocalReachable: false, IsRemoteOnline: false };

    public string ManagedPrinterInformationModel => SelectedManagedPrinter?.SalesModelName ?? "—";

    /// <summary>
    /// A display name equal to the model name, ignoring case, is treated as no custom name being
    /// set.
    /// </summary>
    public string ManagedPrinterInformationCustomName => SelectedManagedPrinter is { } printer
        ? string.Equals(printer.DisplayName, printer.SalesModelName, StringComparison.OrdinalIgnoreCase)
            ? Texts["Device.NameUnset"]
            : printer.DisplayName
        : "—";

    public string ManagedPrinterInformationSource
    {
        get
        {
            var printer = SelectedManagedPrinter;
            if (printer is null) return "—";
            // Devices without a cloud id have four source texts, chosen by local reachability and
            // by whether they are remembered; cloud devices have two, chosen by reachability.
            if (printer.CloudDeviceId is null)
                return printer.IsLocalReachable
                    ? printer.IsRemembered ? Texts["Device.SourceLocalSaved"] : Texts["Device.SourceLocal"]
                    : printer.IsRemembered ? Texts["Device.SourceSaved"] : Texts["Device.SourceCatalog"];
            return printer.IsLocalReachable ? Texts["Device.SourceCloudLocal"] : Texts["Device.SourceCloud"];
        }
    }

    public string ManagedPrinterInformationConnection =>
        SelectedManagedPrinter is { } printer ? ManagedPrinterPresentation.ConnectionSummary(printer, Texts) : "—";

    public string ManagedPrinterInformationSerial => SelectedManagedPrinter?.SerialNumber ?? "—";

    /// <summary>
    /// The stored UTC time is converted to local time and formatted with a fixed pattern.
    /// </summary>
    public string ManagedPrinterInformationLastSeen => SelectedManagedPrinter is { } printer
        ? printer.LastSeenAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
        : "—";

    /// <summary>
    /// The hint follows the same reachability order as the status text: local first, then cloud
    /// online, then offline.
    /// </summary>
    public string ManagedPrinterConnectDescription
    {
        get
        {
            var selected = SelectedManagedPrinter;
            if (selected is null) return Texts["Device.SelectFirst"];
            if (selected.IsLocalReachable) return Texts["Device.ConnectIdentityHint"];
            return selected.IsRemoteOnline ? Texts["Device.CloudOnlyHint"] : Texts["Device.OfflineHint"];
        }
    }

    public string ManagedPrinterRemoveActionText => HasSelectedManagedCloudDevice ? Texts["Device.Unbind"] : Texts["Device.RemoveRecord"];

    public bool IsLocalDeviceCatalogSelected => !IsCloudDeviceCatalogSelected;

    public bool IsAddDeviceLanTabSelected => SelectedAddDeviceTab == "lan";

    public bool IsAddDeviceUsbTabSelected => SelectedAddDeviceTab == "usb";

    public bool IsAddDeviceProvisioningTabSelected => SelectedAddDeviceTab == "provisioning";

    public string DesktopSettingsPath => _applicationSettingsStore.SettingsPath;

    public string DesktopLogPath => _applicationLogService.CurrentLogPath;

    public string DesktopVersionText => DesktopBuildInfo.DisplayVersionText;

    /// <summary>
    /// Internal builds show the version, build number and a warning text instead of the product
    /// title.
    /// </summary>
    public string DesktopProductTitle => DesktopBuildInfo.IsInternalDistribution
        ? $"brinelor desktop {DesktopBuildInfo.AppVersion}.{DesktopBuildInfo.BuildNumber} {Texts["Release.Internal.Warning"]}"
        : DesktopBuildInfo.ProductTitle;

    /// <summary>
    /// The fixed name is used only for builds that are neither internal nor public.
    /// </summary>
    public string DesktopProductDisplayName => DesktopBuildInfo.IsInternalDistribution || DesktopDistributionPolicy.IsPublic
        ? DesktopProductTitle
        : "Brinelor Desktop";

    public string DesktopAccountStatus
    {
        get
        {
            var snapshot = _accountSession.Snapshot;
            // A signed-out session reports either signed out or unavailable, depending on whether
            // account login can be offered.
            if (!snapshot.IsAuthenticated)
            {
                return Texts[IsDesktopAccountLoginAvailable ? "Account.Status.SignedOut" : "Account.Status.Unavailable"];
            }

            return Texts.Format("Account.Status.SignedIn", CurrentAccountRegionDisplayName, snapshot.Account);
        }
    }

    public bool IsLocalMode => !IsAccountMode;

    /// <summary>
    /// Account mode needs both the chosen account mode and an authenticated session, so signing out
    /// returns the app to local mode while the chosen mode stays as it was.
    /// </summary>
    public bool IsAccountMode => _appModeService.CurrentMode == DesktopAppMode.Account && IsDesktopAccountAuthenticated;

    /// <summary>
    /// Until the first-run mode choice is done, the first-run text is shown instead of a mode name.
    /// </summary>
    public string AppModeDisplayText => _appModeService.HasCompletedSelection
        ? Texts[IsAccountMode ? "Shell.Mode.Account" : "Shell.Mode.Local"]
        : Texts["Shell.Mode.FirstRun"];

    public bool IsLightThemeSelected => SelectedThemeOption?.Value == DesktopThemePreference.Light;

    public bool IsDarkThemeSelected => SelectedThemeOption?.Value == DesktopThemePreference.Dark;

    public bool IsSystemThemeSelected => SelectedThemeOption?.Value == DesktopThemePreference.System;

    public bool IsAutomaticRenderingModeSelected => RenderingMode == DesktopRenderingModePreference.Automatic;

    public bool IsSoftwareCompatibilityRenderingModeSelected => RenderingMode == DesktopRenderingModePreference.SoftwareCompatibility;

    /// <summary>
    /// Shared helper for the fixed scale flags; a null option matches no scale.
    /// </summary>
    public bool IsUiScaleSelected(DesktopUiScalePreference value) => SelectedUiScaleOption?.Value == value;

    public bool IsUiScale100Selected => IsUiScaleSelected(DesktopUiScalePreference.Scale100);

    public bool IsUiScale125Selected => IsUiScaleSelected(DesktopUiScalePreference.Scale125);

    public bool IsUiScale150Selected => IsUiScaleSelected(DesktopUiScalePreference.Scale150);

    public bool IsUiScale200Selected => IsUiScaleSelected(DesktopUiScalePreference.Scale200);

    /// <summary>
    /// Only IPv4 addresses are accepted after surrounding whitespace is trimmed, and never while
    /// the view model is busy.
    /// </summary>
    public bool CanAddManualPrinter => !IsBusy
        && IPAddress.TryParse(ManualPrinterIpAddress.Trim(), out var address)
        && address.AddressFamily == AddressFamily.InterNetwork;

    public bool HasLocalDeviceCandidates => LocalDeviceCandidates.Count > 0;

    public bool HasNoManagedPrinters => ManagedPrinters.Count == 0;

    public string DeviceCatalogScopeText => Texts[IsAccountMode ? "Device.Catalog.LocalAndAccount" : "Device.Catalog.LocalOnly"];

    public bool CanAddSelectedLocalDevice => SelectedLocalDeviceCandidate != null && !IsBusy && !IsLanDiscoveryBusy;

    public bool IsDesktopAccountAuthenticated => _accountSession.Snapshot.IsAuthenticated;

    public bool IsDesktopAccountSignedOut => !IsDesktopAccountAuthenticated;

    /// <summary>
    /// With no region option selected the settings store is loaded on every read to supply the
    /// stored region.
    /// </summary>
    public DesktopAccountRegion SelectedAccountRegion =>
        SelectedAccountRegionOption?.Value ?? _applicationSettingsStore.Load().AccountRegion;

    public bool IsChinaAccountRegion => SelectedAccountRegion == DesktopAccountRegion.China;

    public bool IsGlobalAccountRegion => SelectedAccountRegion == DesktopAccountRegion.Global;

    /// <summary>
    /// The region can change only in non-public distributions and only while signed out.
    /// </summary>
    public bool CanChangeDesktopAccountRegion => !DesktopDistributionPolicy.IsPublic && !IsDesktopAccountAuthenticated;

    /// <summary>
    /// Any region other than China uses the global hint.
    /// </summary>
    public string DesktopAccountRegionSummary => Texts[SelectedAccountRegion != DesktopAccountRegion.China
        ? "Account.GlobalHint"
        : "Account.ChinaHint"];

    /// <summary>
    /// Precedence is verifying first, then login unavailable, then the stored login message.
    /// </summary>
    public string DesktopLoginUserMessage =>
        IsDesktopAccountBusy ? Texts["Account.Verifying"] :
        !IsDesktopAccountLoginAvailable ? Texts["Account.LoginUnavailable"] :
        DesktopLoginMessage;

    /// <summary>
    /// When login is unavailable the notice is always a warning, whatever kind was stored with the
    /// last message.
    /// </summary>
    public PpLoginNoticeKind DesktopLoginNoticeKind =>
        IsDesktopAccountLoginAvailable ? _desktopLoginMessageNoticeKind : PpLoginNoticeKind.Warning;
}
