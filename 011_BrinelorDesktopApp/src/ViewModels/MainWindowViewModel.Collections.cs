/*
 * Holds most of the main window view model's state and its constructor. Localized status text is
 * kept in message fields, and refresh passes turn those fields into the bound string properties.
 * Fixed option lists and get-only observable collections give views stable instances to bind to,
 * and tool fields carry starting values for cutting, arrays, repair, device control and the send
 * dialog. The constructor stores the injected services, builds any optional one that was not
 * supplied, and sets up language handling before Texts is read. It then wires the CAD editor,
 * creates the page view models and restores saved preferences from one settings load. It turns on
 * the two persistence flags only after that restore, and applies the device catalog and starts
 * discovery only when a catalog exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Cad.DesignTemplates;
using Brinelor.Desktop.Cad.DesignTemplates.Online;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Content.DesignTemplates;
using Brinelor.Desktop.Content.Modeling;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Core;
using TorviNia.Core.Models;
using PriraFen.Core.Printers.Filament;
using PriraFen.Core.Printers.Legacy;
using PriraFen.Core.Printers.Legacy.Belraren;
using PriraFen.Core.Printers.Wpcp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Get-only, so the instance views bind to never changes and its content has to be updated in
    /// place.
    /// </summary>
    public ObservableCollection<DesktopAcademyResource> AcademyBeginnerPreview { get; } = new();

    /// <summary>
    /// The message fields hold localization keys. The bound string properties are filled from them
    /// on refresh, so text follows the current language.
    /// </summary>
    private DesktopDisplayMessage _applicationSettingsStatusMessage =
        DesktopDisplayMessage.Resource("Settings.Application.Status.Ready");

    /// <summary>
    /// The calibration status starts on the ConnectFirst key until a calibration step replaces this
    /// message.
    /// </summary>
    private DesktopDisplayMessage _printerCalibrationStatusMessage =
        DesktopDisplayMessage.Resource("Device.Calibration.Runtime.ConnectFirst");

    private DesktopDisplayMessage _galleryStatusMessage =
        DesktopDisplayMessage.Resource("Gallery.Status.NotConnected");
    private DesktopDisplayMessage _librarySummaryMessage =
        DesktopDisplayMessage.Resource("Library.Status.LoadingLocal");
    private DesktopDisplayMessage _profileStatusMessage =
        DesktopDisplayMessage.Resource("Profile.Status.NotLoaded");
    private DesktopDisplayMessage _profileDescriptionMessage =
        DesktopDisplayMessage.Resource("Profile.Description.Loading");
    private DesktopDisplayMessage _profileDisplayNameMessage =
        DesktopDisplayMessage.Resource("Profile.DisplayName.Default");
    /// <summary>
    /// A raw message carries literal text rather than a resource key, so the theme title starts
    /// blank in every language until something sets it.
    /// </summary>
    private DesktopDisplayMessage _galleryThemeTitleMessage = DesktopDisplayMessage.Raw(string.Empty);

    /// <summary>
    /// Outside code can read the color-part rows per object id, but only this class can assign a
    /// new map. The map starts empty.
    /// </summary>
    public IReadOnlyDictionary<Guid, IReadOnlyList<SliceColorPartRow>> ExpandedColorParts { get; private set; } =
        new Dictionary<Guid, IReadOnlyList<SliceColorPartRow>>();

    /// <summary>
    /// Starts as the shared empty array, so anything reading it before an object is selected sees
    /// an empty list rather than null.
    /// </summary>
    public IReadOnlyList<SliceColorPartRow> SelectedObjectColorParts { get; private set; } =
        Array.Empty<SliceColorPartRow>();

    /// <summary>
    /// Ids of objects whose color parts are expanded. It is a HashSet, so adding the same object
    /// twice keeps a single entry.
    /// </summary>
    private readonly HashSet<Guid> _expandedColorPartObjects = new();
    private readonly PreparedModelStorage _preparedModelStorage = new(null);
    /// <summary>
    /// Each of these gates is created with a single slot, so it lets only one operation of its kind
    /// run at a time.
    /// </summary>
    private readonly SemaphoreSlim _galleryOperationGate = new(1, 1);
    private readonly SemaphoreSlim _profileOperationGate = new(1, 1);
    private readonly SemaphoreSlim _settingsSelectionGate = new(1, 1);
    /// <summary>
    /// Printer keys are compared case-insensitively, so the same printer reported with different
    /// letter case shares one miss counter.
    /// </summary>
    private readonly Dictionary<string, int> _discoveredPrinterMissCounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts as an empty array, so reads before the configurations are loaded see no entries
    /// rather than null.
    /// </summary>
    private IReadOnlyList<OrcaUserProfileConfiguration> _userProfileConfigurations = Array.Empty<OrcaUserProfileConfiguration>();
    /// <summary>
    /// Starts as an already completed task, so awaiting it before the observer has ever been
    /// started returns at once.
    /// </summary>
    private Task _automaticWifiObserverTask = Task.CompletedTask;
    /// <summary>
    /// Cancelled to stop the automatic discovery loop. A new source is needed before the loop can
    /// start again.
    /// </summary>
    private CancellationTokenSource _automaticDeviceDiscoveryCancellation = new();
    /// <summary>
    /// Like the Wi-Fi observer task, the discovery and connection tasks start completed and hold no
    /// running work until a loop is started.
    /// </summary>
    private Task _automaticDeviceDiscoveryTask = Task.CompletedTask;
    private Task _automaticPrinterConnectionTask = Task.CompletedTask;
    /// <summary>
    /// Both resolved setting lists start empty and are exposed through read-only list types, so a
    /// new list is assigned to change them.
    /// </summary>
    private IReadOnlyList<EngineSettingDefinition> _resolvedSettings = Array.Empty<EngineSettingDefinition>();
    /// <summary>
    /// Unit reference settings are kept in their own list, apart from the resolved settings above.
    /// </summary>
    private IReadOnlyList<EngineSettingDefinition> _resolvedUnitReferenceSettings = Array.Empty<EngineSettingDefinition>();
    /// <summary>
    /// Setting keys use ordinal, case-sensitive comparison, so keys that differ only in case are
    /// stored separately.
    /// </summary>
    private readonly Dictionary<string, string> _settingOverrides = new(StringComparer.Ordinal);
    /// <summary>
    /// Invalid keys are tracked separately for print-level, object-level and modifier-level
    /// settings, each with the same ordinal comparison as the overrides.
    /// </summary>
    private readonly HashSet<string> _invalidSettingKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> _invalidObjectSettingKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> _invalidModifierSettingKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Draft text for settings that failed validation, kept by key so the user's input survives
    /// while the key is listed as invalid.
    /// </summary>
    private readonly Dictionary<string, string> _invalidSettingDrafts = new(StringComparer.Ordinal);
    /// <summary>
    /// The object and modifier drafts mirror the print-level drafts, so each level keeps its own
    /// text even for the same key.
    /// </summary>
    private readonly Dictionary<string, string> _invalidObjectSettingDrafts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _invalidModifierSettingDrafts = new(StringComparer.Ordinal);
    /// <summary>
    /// A plain list of presets, kept apart from the bound ParameterPresets collection, so filling
    /// one does not touch the other.
    /// </summary>
    private readonly List<SlicerParameterPreset> _parameterPresetCache = new();
    /// <summary>
    /// Unlike the setting dictionaries above, this cache ignores letter case, so two keys that
    /// differ only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, CurrentSlicerParameterState> _currentParameterStateCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _currentParameterPersistenceTail. Each save is chained after the previous tail under
    /// this lock, so parameter saves run one after another.
    /// </summary>
    private readonly object _currentParameterPersistenceSync = new();
    /// <summary>
    /// Starts completed so the first chained save runs immediately.
    /// </summary>
    private Task _currentParameterPersistenceTail = Task.CompletedTask;
    /// <summary>
    /// -1 means no gallery page has been loaded yet.
    /// </summary>
    private int _galleryPageIndex = -1;
    /// <summary>
    /// No device control capability is offered until a value is assigned here.
    /// </summary>
    private PrinterControlCapabilities _deviceControlCapabilities = PrinterControlCapabilities.None;

    /// <summary>
    /// The initial capabilities carry no protocol and every flag off, so nothing is offered until a
    /// printer session reports its real capabilities.
    /// </summary>
    private PrinterManagerCapabilities _printerManagerCapabilities =
        new(
            BelrarenProtocolKind.Unsupported,
            false,
            false,
            false,
            false,
            false,
            PrinterControlCapabilities.None,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false);
    /// <summary>
    /// Readonly, so the same confirmation instance serves the view model's whole lifetime.
    /// </summary>
    private readonly ManagedPrinterRemovalConfirmation _managedPrinterRemovalConfirmation = new();
    /// <summary>
    /// The source articles are held apart from the bound AcademyArticles collection and start
    /// empty.
    /// </summary>
    private IReadOnlyList<AcademyArticle> _academySourceArticles = Array.Empty<AcademyArticle>();

    /// <summary>
    /// The first value is the id and the second is the label. For the SuperTack plate they differ
    /// in letter case, so look it up by id, never by label.
    /// </summary>
    public ObservableCollection<SlicerPresetOption> OrcaBedTypes { get; } =
    [
        new("Cool Plate", "Cool Plate", "Cool surface · PLA", "#38BDF8"),
        new("Engineering Plate", "Engineering Plate", "Engineering surface · Multi-material", "#64748B"),
        new("High Temp Plate", "High Temp Plate", "Smooth surface · High-temperature materials", "#F97316"),
        new("Textured PEI Plate", "Textured PEI Plate", "Textured surface · General", "#D97706"),
        new("Textured Cool Plate", "Textured Cool Plate", "Textured low-temperature surface", "#0EA5E9"),
        new("Supertack Plate", "SuperTack Plate", "High-grip low-temperature surface", "#14B8A6")
    ];

    /// <summary>
    /// The collections from here down are get-only and start empty, so views keep binding to the
    /// same instances while content is added and removed.
    /// </summary>
    public ObservableCollection<EditableEngineSetting> Settings { get; } = new();
    public ObservableCollection<SettingCategoryOption> SettingCategories { get; } = new();
    public ObservableCollection<SlicerPresetOption> Materials { get; } = new();
    public ObservableCollection<FilamentMaterialProfileOption> FilamentMaterialProfiles { get; } = new();
    public ObservableCollection<FilamentSlotOption> FilamentSlots { get; } = new();
    public ObservableCollection<FilamentSlotOption> PaintableFilamentSlots { get; } = new();
    public ObservableCollection<SlicerPresetOption> Qualities { get; } = new();
    public ObservableCollection<SlicerParameterPreset> ParameterPresets { get; } = new();
    public ObservableCollection<ParameterPresetOption> AvailableParameterPresets { get; } = new();
    public ObservableCollection<DiscoveredPrinter> DiscoveredPrinters { get; } = new();
    public ObservableCollection<ManagedPrinterDevice> ManagedPrinters { get; } = new();
    public ObservableCollection<ManagedPrinterDevice> SidebarManagedPrinters { get; } = new();
    public ObservableCollection<PrinterDeviceCandidate> LocalDeviceCandidates { get; } = new();
    public ObservableCollection<PrinterDeviceCandidate> LanDeviceCandidates { get; } = new();
    public ObservableCollection<DeviceFileListItem> DeviceFiles { get; } = new();
    public ObservableCollection<PrinterDeviceLogEntry> DeviceLogs { get; } = new();
    public ObservableCollection<SerialPortCandidate> SerialPorts { get; } = new();
    public ObservableCollection<BlePeripheralCandidate> BlePeripherals { get; } = new();
    /// <summary>
    /// A separate collection from BlePeripherals, so the two lists are filled independently of each
    /// other.
    /// </summary>
    public ObservableCollection<BlePeripheralCandidate> ProvisioningBlePeripherals { get; } = new();

    /// <summary>
    /// Without an account only the local tab is offered. AccountDeviceCatalogOptions adds the cloud
    /// tab.
    /// </summary>
    private readonly IReadOnlyList<SegmentedOption> LocalDeviceCatalogOptions = new[] { new SegmentedOption("Local devices", "LocalDeviceCatalogTab") };

    /// <summary>
    /// The local tab has the same label and second value as in the local-only set, so switching
    /// between the two sets keeps the local tab's key unchanged.
    /// </summary>
    private readonly IReadOnlyList<SegmentedOption> AccountDeviceCatalogOptions =
    [
        new SegmentedOption("Local devices", "LocalDeviceCatalogTab"),
        new SegmentedOption("My devices", "CloudDeviceCatalogTab")
    ];
    private readonly IReadOnlyList<SegmentedOption> DeviceSectionOptions =
    [
        new SegmentedOption("Status", "DeviceStatusTab"),
        new SegmentedOption("Print jobs", "DeviceTasksTab"),
        new SegmentedOption("Files", "DeviceFilesTab"),
        new SegmentedOption("Filament", "DeviceFilamentTab"),
        new SegmentedOption("Management", "DeviceManagementTab")
    ];
    /// <summary>
    /// The History entry uses the same second value as DeviceHistoryOnlyOption, so the history
    /// segment is identified the same way in both sets.
    /// </summary>
    private readonly IReadOnlyList<SegmentedOption> DeviceTaskOptions =
    [
        new SegmentedOption("Queue", "DevicePrintQueueSegment"),
        new SegmentedOption("History", "DevicePrintHistorySegment")
    ];
    /// <summary>
    /// A single-segment option set holding only History, used where no queue segment is shown.
    /// </summary>
    private readonly IReadOnlyList<SegmentedOption> DeviceHistoryOnlyOption = new[]
    {
        new SegmentedOption("History", "DevicePrintHistorySegment")
    };
    private readonly IReadOnlyList<SegmentedOption> DeviceQueueScopeOptions =
    [
        new SegmentedOption("All", "DeviceQueueAllScope"),
        new SegmentedOption("This printer", "DeviceQueueCurrentDeviceScope")
    ];

    /// <summary>
    /// Raw checks are PrintPreflightCheck items, while the passed, blocking and warning lists hold
    /// SendPreflightCheckPresentation items, so each of the four has its own instance.
    /// </summary>
    public ObservableCollection<PrintPreflightCheck> SendPreflightChecks { get; } = new();
    public ObservableCollection<SendPreflightCheckPresentation> SendPassedChecks { get; } = new();
    public ObservableCollection<SendPreflightCheckPresentation> SendBlockingChecks { get; } = new();
    public ObservableCollection<SendPreflightCheckPresentation> SendWarningChecks { get; } = new();

    public ObservableCollection<ModelWorkspaceObject> WorkspaceObjects { get; } = new();
    public ObservableCollection<WorkspacePlateSummary> WorkspacePlates { get; } = new();
    public ObservableCollection<PlateBatchSliceItem> PlateBatchSliceResults { get; } = new();
    public ObservableCollection<WorkspaceModifierSnapshot> WorkspaceModifiers { get; } = new();
    public ObservableCollection<WorkspaceCutConnector> WorkspaceCutConnectors { get; } = new();
    /// <summary>
    /// These choice lists are read-only and built once. Each pairs an enum value with a fixed
    /// label.
    /// </summary>
    public IReadOnlyList<WorkspaceCutConnectorChoice<WorkspaceCutMode>> CutModeChoices { get; } =
    [
        new(WorkspaceCutMode.Planar, "Planar"),
        new(WorkspaceCutMode.Dovetail, "Dovetail")
    ];

    public IReadOnlyList<WorkspaceCutConnectorChoice<WorkspaceCutConnectorType>> CutConnectorTypeChoices { get; } =
    [
        new(WorkspaceCutConnectorType.Plug, "Plug"),
        new(WorkspaceCutConnectorType.Dowel, "Dowel"),
        new(WorkspaceCutConnectorType.Snap, "Snap")
    ];

    public IReadOnlyList<WorkspaceCutConnectorChoice<WorkspaceCutConnectorStyle>> CutConnectorStyleChoices { get; } =
    [
        new(WorkspaceCutConnectorStyle.Prism, "Prism"),
        new(WorkspaceCutConnectorStyle.Frustum, "Frustum")
    ];

    /// <summary>
    /// Circle is the last entry here, and it is also the default connector shape further down.
    /// </summary>
    public IReadOnlyList<WorkspaceCutConnectorChoice<WorkspaceCutConnectorShape>> CutConnectorShapeChoices { get; } =
    [
        new(WorkspaceCutConnectorShape.Triangle, "Triangle"),
        new(WorkspaceCutConnectorShape.Square, "Square"),
        new(WorkspaceCutConnectorShape.Hexagon, "Hexagon"),
        new(WorkspaceCutConnectorShape.Circle, "Circle")
    ];

    /// <summary>
    /// The grid kind is labeled "XY grid". The other two kinds use their enum names as labels.
    /// </summary>
    public IReadOnlyList<WorkspaceArrayChoice<WorkspaceArrayKind>> WorkspaceArrayKindChoices { get; } =
    [
        new(WorkspaceArrayKind.Linear, "Linear"),
        new(WorkspaceArrayKind.Circular, "Circular"),
        new(WorkspaceArrayKind.Grid, "XY grid")
    ];

    public IReadOnlyList<WorkspaceArrayChoice<TransformAxis>> WorkspaceArrayAxisChoices { get; } =
    [
        new(TransformAxis.X, "X axis"),
        new(TransformAxis.Y, "Y axis"),
        new(TransformAxis.Z, "Z axis")
    ];

    public ObservableCollection<DesktopLibraryItem> LibraryItems { get; } = new();
    public ObservableCollection<DesktopLibraryItem> FilteredLibraryItems { get; } = new();
    public ObservableCollection<DesktopGalleryCategoryViewModel> GalleryCategories { get; } = new();
    public ObservableCollection<DesktopGalleryCardViewModel> GalleryItems { get; } = new();
    public ObservableCollection<DesktopGalleryThemeCardViewModel> GalleryThemes { get; } = new();
    public ObservableCollection<DesktopGalleryCardViewModel> ProfileModels { get; } = new();

    public ObservableCollection<DesignTemplateParameterViewModel> DesignTemplateParameters { get; } = new();
    public ObservableCollection<DesignTemplateParameterViewModel> DesignTemplateEditorParameters { get; } = new();
    /// <summary>
    /// The first value is the filter id. "all" is the only entry whose third value is true, and
    /// "v3-online" the only one whose fourth value is false.
    /// </summary>
    public IReadOnlyList<DesignTemplateFilterOption> DesignTemplateCategoryFilterOptions { get; } =
    [
        new("all", "All", true, true),
        new("home", "Home", false, true),
        new("engineering", "Engineering parts", false, true),
        new("fixture", "Shop fixtures", false, true),
        new("v3-online", "Online", false, false)
    ];

    [ObservableProperty]
    private string _parameterPresetName = string.Empty;

    public ObservableCollection<PreviewFeatureStatisticItem> PreviewFeatureStatistics { get; } = new();
    public ObservableCollection<AcademyArticle> AcademyArticles { get; } = new();
    public ObservableCollection<AcademySection> AcademySections { get; } = new();
    public ObservableCollection<DesktopAcademyResource> AcademyBeginnerCourses { get; } = new();
    public ObservableCollection<DesktopAcademyResource> AcademyDeviceVideos { get; } = new();
    public ObservableCollection<DesktopAcademyResource> AcademyManuals { get; } = new();
    public ObservableCollection<DesktopStemLevel> AcademyStemLevels { get; } = new();
    public ObservableCollection<DesktopAcademyResource> AcademyAreaResources { get; } = new();
    public IReadOnlyList<DesktopThemeOption> ThemeOptions { get; } =
    [
        new(DesktopThemePreference.Light, "Light"),
        new(DesktopThemePreference.Dark, "Dark"),
        new(DesktopThemePreference.System, "System")
    ];

    /// <summary>
    /// Four fixed scale steps, given here as literal percentage labels.
    /// </summary>
    public IReadOnlyList<DesktopUiScaleOption> UiScaleOptions { get; } =
    [
        new(DesktopUiScalePreference.Scale100, "100%"),
        new(DesktopUiScalePreference.Scale125, "125%"),
        new(DesktopUiScalePreference.Scale150, "150%"),
        new(DesktopUiScalePreference.Scale200, "200%")
    ];

    public IReadOnlyList<DesktopAccountRegionOption> AccountRegionOptions { get; } =
    [
        new(DesktopAccountRegion.Global, "Global")
    ];
    /// <summary>
    /// Unlike the fixed option lists, startup pages live in an observable collection that the
    /// constructor fills through RefreshStartupPageOptions.
    /// </summary>
    public ObservableCollection<DesktopStartupPageOption> StartupPageOptions { get; } = new();
    public ObservableCollection<SlicerRuntimeDescriptor> OrcaRuntimeOptions { get; } = new();
    public ObservableCollection<DesktopDiagnosticItem> DesktopDiagnostics { get; } = new();
    public ObservableCollection<LocalPrintJobRecord> QueueJobs { get; } = new();
    public ObservableCollection<LocalPrintJobRecord> HistoryJobs { get; } = new();
    public ObservableCollection<LocalPrintJobRecord> DeviceQueueJobs { get; } = new();
    public ObservableCollection<LocalPrintJobRecord> DeviceHistoryJobs { get; } = new();

    [ObservableProperty]
    private double _dualPrimeTowerPositionX = 50.0;

    [ObservableProperty]
    private double _dualPrimeTowerPositionY = 250.0;

    [ObservableProperty]
    private bool _dualPrimeTowerWipeEnabled = true;

    [ObservableProperty]
    private bool _dualPrimeTowerBrimEnabled = true;

    /// <summary>
    /// The slicing page flag starts true before the constructor applies the first navigation state.
    /// </summary>
    [ObservableProperty]
    private bool _isSlicingPage = true;

    [ObservableProperty]
    private string _placeholderTitle = string.Empty;

    [ObservableProperty]
    private string _librarySearch = string.Empty;

    [ObservableProperty]
    private string _librarySummary = string.Empty;

    [ObservableProperty]
    private string _galleryStatus = string.Empty;

    [ObservableProperty]
    private string _galleryThemeTitle = string.Empty;

    [ObservableProperty]
    private string _profileStatus = string.Empty;

    /// <summary>
    /// Changing the display name also raises a change for DesktopAccountInitial, so anything bound
    /// to it re-reads. The literal default shows until a name is assigned.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DesktopAccountInitial))]
    private string _profileDisplayName = "Brinelor";

    [ObservableProperty]
    private string _profileDescription = string.Empty;

    [ObservableProperty]
    private string _profileDisplayIdText = string.Empty;
    [ObservableProperty]
    private double _templateWidth = 70.0;

    [ObservableProperty]
    private double _templateDepth = 28.0;

    [ObservableProperty]
    private double _templateHeight = 4.0;

    [ObservableProperty]
    private string _academyStatus = string.Empty;

    [ObservableProperty]
    private string _academyOnlineStatus = string.Empty;

    [ObservableProperty]
    private string _academyAreaTitle = string.Empty;

    [ObservableProperty]
    private string _academyAreaDescription = string.Empty;

    [ObservableProperty]
    private string _academySearch = string.Empty;

    [ObservableProperty]
    private string _applicationSettingsStatus = string.Empty;

    /// <summary>
    /// This default and the two below are overwritten in the constructor from the saved settings,
    /// so after construction they hold saved values rather than these literals.
    /// </summary>
    [ObservableProperty]
    private bool _autoSaveSlicingProjects = true;

    [ObservableProperty]
    private bool _autoOpenRecentSlicingProject = true;

    [ObservableProperty]
    private bool _printQueueEnabled = true;

    private readonly IReadOnlyList<SegmentedOption> _addDeviceOptions =
    [
        new("LAN", "AddDeviceLanTab"),
        new("USB", "AddDeviceUsbTab"),
        new("Set up printer", "AddDeviceProvisioningTab")
    ];

    /// <summary>
    /// Changing the path raises change notifications for SliceWorkspaceTitle and LocalizedModelName
    /// as well.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(SliceWorkspaceTitle))]
    [NotifyPropertyChangedFor(nameof(LocalizedModelName))]
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SliceWorkspaceTitle), nameof(LocalizedModelName))]
    private string _modelPath = string.Empty;

    /// <summary>
    /// Raises the same dependent notifications as the model path, SliceWorkspaceTitle and
    /// LocalizedModelName.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(SliceWorkspaceTitle))]
    [NotifyPropertyChangedFor(nameof(LocalizedModelName))]
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SliceWorkspaceTitle), nameof(LocalizedModelName))]
    private string _modelName = string.Empty;

    [ObservableProperty]
    private double _heightRangeEndMm = 10;

    /// <summary>
    /// The cut plane offset range starts symmetric about zero, from -1.0 to 1.0.
    /// </summary>
    [ObservableProperty]
    private double _cutPlaneMinimumOffset = -1.0;

    [ObservableProperty]
    private double _cutPlaneMaximumOffset = 1.0;

    [ObservableProperty]
    private bool _cutPlaneKeepPositiveSide = true;

    [ObservableProperty]
    private string _cutPlaneStatusText = string.Empty;

    /// <summary>
    /// The default carries the same value and label as the Planar entry in CutModeChoices.
    /// </summary>
    [ObservableProperty]
    private WorkspaceCutConnectorChoice<WorkspaceCutMode> _selectedCutModeChoice =
        new(WorkspaceCutMode.Planar, "Planar");

    [ObservableProperty]
    private double _cutGrooveWidth = 4.0;

    [ObservableProperty]
    private double _cutGrooveDepth = 3.0;

    [ObservableProperty]
    private double _cutGrooveFlapAngle = 60.0;

    [ObservableProperty]
    private int _cutGrooveCount = 1;

    [ObservableProperty]
    private double _cutGrooveGap = 6.0;

    /// <summary>
    /// The type and style defaults match the Plug and Prism entries, which are the first of their
    /// lists.
    /// </summary>
    [ObservableProperty]
    private WorkspaceCutConnectorChoice<WorkspaceCutConnectorType> _selectedCutConnectorTypeChoice =
        new(WorkspaceCutConnectorType.Plug, "Plug");

    [ObservableProperty]
    private WorkspaceCutConnectorChoice<WorkspaceCutConnectorStyle> _selectedCutConnectorStyleChoice =
        new(WorkspaceCutConnectorStyle.Prism, "Prism");

    [ObservableProperty]
    private WorkspaceCutConnectorChoice<WorkspaceCutConnectorShape> _selectedCutConnectorShapeChoice =
        new(WorkspaceCutConnectorShape.Circle, "Circle");

    [ObservableProperty]
    private double _cutConnectorSize = 2.5;

    [ObservableProperty]
    private double _cutConnectorDepth = 3.0;

    [ObservableProperty]
    private double _cutConnectorSnapSpaceProportion = 0.3;

    [ObservableProperty]
    private double _cutConnectorSnapBulgeProportion = 0.15;

    [ObservableProperty]
    private int _cutConnectorAutoCount = 4;

    [ObservableProperty]
    private double _cutConnectorAutoEdgeMargin = 1.0;

    /// <summary>
    /// The default kind and axis match the first entries of WorkspaceArrayKindChoices and
    /// WorkspaceArrayAxisChoices, Linear along X.
    /// </summary>
    [ObservableProperty]
    private WorkspaceArrayChoice<WorkspaceArrayKind> _selectedWorkspaceArrayKindChoice =
        new(WorkspaceArrayKind.Linear, "Linear");

    [ObservableProperty]
    private WorkspaceArrayChoice<TransformAxis> _selectedWorkspaceArrayAxisChoice =
        new(TransformAxis.X, "X axis");

    [ObservableProperty]
    private int _workspaceArrayCount = 3;

    [ObservableProperty]
    private double _workspaceArraySpacing = 20;

    [ObservableProperty]
    private double _workspaceArrayAngle = 45;

    [ObservableProperty]
    private int _workspaceArrayCountX = 2;

    [ObservableProperty]
    private int _workspaceArrayCountY = 2;

    [ObservableProperty]
    private double _workspaceArraySpacingX = 20;

    [ObservableProperty]
    private double _workspaceArraySpacingY = 20;

    [ObservableProperty]
    private double _surfaceBrushRadius = 4.0;

    [ObservableProperty]
    private double _surfaceHeightRange = 2.4;

    [ObservableProperty]
    private double _faceFillAngleDegrees = 30;

    [ObservableProperty]
    private double _repairMaximumHoleDiameter = 10.0;

    [ObservableProperty]
    private bool _repairOrientClosedComponents = true;

    [ObservableProperty]
    private string _meshRepairAnalysisText = string.Empty;

    [ObservableProperty]
    private double _modelScaleYPercent = 100;

    [ObservableProperty]
    private double _modelScaleZPercent = 100;

    [ObservableProperty]
    private bool _isModelScaleRatioLocked = true;

    [ObservableProperty]
    private string _engineStatus = string.Empty;

    [ObservableProperty]
    private string _managedPrinterNameDraft = string.Empty;

    [ObservableProperty]
    private string _managedPrinterMutationStatus = string.Empty;

    [ObservableProperty]
    private string _usbPrinterSerialNumberDraft = string.Empty;

    [ObservableProperty]
    private string _bleScanStatus = string.Empty;

    [ObservableProperty]
    private string _deviceDiscoveryDiagnosticsText = string.Empty;

    [ObservableProperty]
    private string _protocolStatus = string.Empty;

    [ObservableProperty]
    private string _wpcpLocalAccessStatusText = string.Empty;

    [ObservableProperty]
    private string _deviceRuntimeStatusText = string.Empty;

    [ObservableProperty]
    private string _deviceHotendText = string.Empty;

    [ObservableProperty]
    private string _deviceBedText = string.Empty;

    [ObservableProperty]
    private string _deviceRemainingText = string.Empty;

    [ObservableProperty]
    private string _deviceControlStatusText = string.Empty;

    [ObservableProperty]
    private int _deviceHotendTargetCelsius = 210;

    [ObservableProperty]
    private int _deviceBedTargetCelsius = 45;

    /// <summary>
    /// A plain field, not an observable property, so changing the bed maximum raises no change
    /// notification by itself.
    /// </summary>
    private int _deviceBedMaximumCelsius = 120;

    [ObservableProperty]
    private string _deviceFileDeleteConfirmationSummary = string.Empty;

    [ObservableProperty]
    private string _deviceFileDeleteProgressText = string.Empty;

    [ObservableProperty]
    private string _deviceFileDeleteConfirmationErrorText = string.Empty;

    [ObservableProperty]
    private string _deviceFileFeedbackText = string.Empty;

    [ObservableProperty]
    private string _deviceFileStatusText = string.Empty;

    [ObservableProperty]
    private string _deviceEndstopSummary = string.Empty;

    [ObservableProperty]
    private string _deviceFirmwareUpdateStatusText = string.Empty;

    [ObservableProperty]
    private string _deviceCameraStreamText = string.Empty;

    [ObservableProperty]
    private string _deviceManagementStatusText = string.Empty;

    [ObservableProperty]
    private string _plateBatchSliceStatus = string.Empty;

    [ObservableProperty]
    private int _previewLayerDisplayModeIndex = 1;

    [ObservableProperty]
    private int _previewPlaybackSpeedIndex = 1;

    [ObservableProperty]
    private bool _isSendConnectionChooserVisible = true;

    [ObservableProperty]
    private string _sendDialogDeviceSummary = string.Empty;

    [ObservableProperty]
    private string _sendDialogDeviceName = string.Empty;

    [ObservableProperty]
    private string _sendDialogDeviceStatus = string.Empty;

    [ObservableProperty]
    private string _sendDialogConnectionDetails = string.Empty;

    [ObservableProperty]
    private string _sendArtifactTechnicalDetails = string.Empty;

    [ObservableProperty]
    private string _sendArtifactMetadataSummary = string.Empty;

    [ObservableProperty]
    private string _sendArtifactFileName = string.Empty;

    [ObservableProperty]
    private string _sendPreflightSummary = string.Empty;

    [ObservableProperty]
    private string _sendTargetSummary = string.Empty;

    [ObservableProperty]
    private string _sendArtifactStatus = string.Empty;

    [ObservableProperty]
    private string _dispatchStatus = string.Empty;

    [ObservableProperty]
    private string _queueDeleteConfirmationName = string.Empty;

    [ObservableProperty]
    private string _sendFailureTechnicalDetails = string.Empty;

    [ObservableProperty]
    private bool _brimEnabled = true;

    [ObservableProperty]
    private string _settingSearch = string.Empty;

    [ObservableProperty]
    private string _professionalOverrideSummary = string.Empty;

    /// <summary>
    /// Created here with two null arguments instead of injected services.
    /// </summary>
    public GalleryDownloadViewModel GalleryDownload { get; } = new(null, null);

    /// <summary>
    /// Only "High Temp Plate" or "Textured PEI Plate" is ever assigned in the constructor.
    /// </summary>
    private string _v4BedTypeId = "High Temp Plate";

    [ObservableProperty]
    private string _debugPresentationName = string.Empty;

    /// <summary>
    /// The debug snapshots start as empty arrays, never null.
    /// </summary>
    private PrinterFileEntry[] _debugDeviceFilesSnapshot = Array.Empty<PrinterFileEntry>();
    private PrinterDeviceLogEntry[] _debugDeviceLogsSnapshot = Array.Empty<PrinterDeviceLogEntry>();
    private LocalPrintJobRecord[] _debugQueueJobsSnapshot = Array.Empty<LocalPrintJobRecord>();
    private LocalPrintJobRecord[] _debugHistoryJobsSnapshot = Array.Empty<LocalPrintJobRecord>();
    private string[] _debugSelectedDeviceFilePathsSnapshot = Array.Empty<string>();
    private ManagedPrinterDevice[] _debugManagedPrintersSnapshot = Array.Empty<ManagedPrinterDevice>();
    private SlicingReadinessItem[] _debugPrintPreparationChecksSnapshot = Array.Empty<SlicingReadinessItem>();

    /// <summary>
    /// The bound style options start empty. The full list is kept separately in
    /// _templateStyleAllOptions.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<DesignTemplateDefinition> _templateStyleOptions = Array.Empty<DesignTemplateDefinition>();

    /// <summary>
    /// Assigning the usage options also raises HasTemplateStyleUsageFilter.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTemplateStyleUsageFilter))]
    private IReadOnlyList<PpTabItem> _templateStyleUsageOptions = Array.Empty<PpTabItem>();

    /// <summary>
    /// The full style list, kept apart from the bound TemplateStyleOptions so the bound list can
    /// hold a subset.
    /// </summary>
    private IReadOnlyList<DesignTemplateDefinition> _templateStyleAllOptions = Array.Empty<DesignTemplateDefinition>();

    /// <summary>
    /// Editing the search text raises IsQuickTemplateSearchActive, IsQuickTemplateBrowsing and
    /// HasNoQuickTemplateSearchResults, so those three states update together.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsQuickTemplateSearchActive))]
    [NotifyPropertyChangedFor(nameof(IsQuickTemplateBrowsing))]
    [NotifyPropertyChangedFor(nameof(HasNoQuickTemplateSearchResults))]
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQuickTemplateSearchActive), nameof(IsQuickTemplateBrowsing), nameof(HasNoQuickTemplateSearchResults))]
    private string _quickTemplateSearch = string.Empty;

    public ObservableCollection<DesignTemplateCardViewModel> QuickTemplateSearchResults { get; } = new();

    /// <summary>
    /// The default is the first entry of the static source options list, which must therefore hold
    /// at least one entry. Static fields are initialized before this instance field. Changes also
    /// raise IsLocalTemplateSourceSelected and IsOnlineTemplateSourceSelected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLocalTemplateSourceSelected))]
    [NotifyPropertyChangedFor(nameof(IsOnlineTemplateSourceSelected))]
    private PpTabItem _selectedDesignTemplateSourceOption = s_designTemplateSourceOptions[0];

    private string _onlineTemplatePreviewSummary = string.Empty;
    private string _onlineTemplateDrawingTool = "Freehand";
    private IReadOnlyList<string> _onlineTemplateWizardSteps = Array.Empty<string>();

    public ObservableCollection<OnlineTemplateResourceOptionViewModel> OnlineTemplateResourceOptions { get; } = new();
    public ObservableCollection<OnlineTemplateResourceGroupViewModel> OnlineTemplateResourceGroups { get; } = new();
    public ObservableCollection<RecentCadDesignProject> RecentCadDesigns { get; } = new();

    /// <summary>
    /// Not readonly, so the set of preview template ids can be replaced after construction. It
    /// starts as the catalog's shared set.
    /// </summary>
    private IReadOnlySet<string> _previewTemplateIds = DesignSeriesCatalog.EnvironmentPreviewTemplateIds;
    /// <summary>
    /// A single-slot gate like the others, so only one CAD project open runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _cadProjectOpenGate = new(1, 1);
    /// <summary>
    /// Status keys and their format arguments are stored as pairs, here and in the design,
    /// discovery and add-device status fields. The key and its arguments must be replaced together.
    /// </summary>
    private string _recentDesignStatusKey = "Design.Recent.NotLoaded";
    private object[] _recentDesignStatusArguments = Array.Empty<object>();
    private string _designStatusKey = "Design.Action.ChooseLocalTemplate";
    private object[] _designStatusArguments = Array.Empty<object>();
    private DesktopDisplayMessage _modelingTaskMessage = DesktopDisplayMessage.Resource("Modeling.Status.Idle");

    private readonly WpcpV2FaultReducer _deviceFaultReducer = new(64);
    /// <summary>
    /// Fault resolutions are keyed case-sensitively, unlike the case-insensitive miss counts for
    /// discovered printers.
    /// </summary>
    private readonly Dictionary<string, PrinterFaultResolutionState> _deviceFaultResolutions = new(StringComparer.Ordinal);
    private string _deviceFaultDiagnosticText = string.Empty;
    private string _deviceDiscoveryStatusKey = "Device.PreparingCatalog";
    private object[] _deviceDiscoveryStatusArguments = Array.Empty<object>();
    /// <summary>
    /// The runtime, local access, file, management and control messages each start on their own
    /// LockHint key.
    /// </summary>
    private DesktopDisplayMessage _deviceRuntimeStatusMessage = DesktopDisplayMessage.Resource("Device.Runtime.LockHint");
    private DesktopDisplayMessage _wpcpLocalAccessStatusMessage = DesktopDisplayMessage.Resource("Device.Access.LockHint");
    private DesktopDisplayMessage _deviceFileStatusMessage = DesktopDisplayMessage.Resource("Device.File.LockHint");
    private DesktopDisplayMessage _deviceManagementStatusMessage = DesktopDisplayMessage.Resource("Device.Management.LockHint");
    private DesktopDisplayMessage _deviceControlStatusMessage = DesktopDisplayMessage.Resource("Device.Control.LockHint");
    private string _localDiagnosticAttempt = "";

    /// <summary>
    /// Changing the title also raises FailureDiagnosisSymptomTitle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FailureDiagnosisSymptomTitle))]
    private string _failureDiagnosisTitle = string.Empty;

    [ObservableProperty]
    private string _failureDiagnosisSubtitle = string.Empty;

    [ObservableProperty]
    private string _failureDiagnosisCauses = string.Empty;

    [ObservableProperty]
    private string _failureDiagnosisSuggestion = string.Empty;

    [ObservableProperty]
    private string _failureDiagnosisSearchTerm = string.Empty;

    private DesktopDisplayMessage _printerFilamentStatusMessage =
        DesktopDisplayMessage.Resource("Device.Filament.Runtime.ConnectFirst");

    /// <summary>
    /// Labels and hints are looked up when this initializer runs, which is before the constructor
    /// body assigns LanguageSettings. The get-only list is never reassigned, so these strings are
    /// whatever ResolveTexts returns at that moment.
    /// </summary>
    public IReadOnlyList<PrinterFilamentActionOption> PrinterFilamentActions { get; } =
    [
        new(
            ControlLanguageSubscription.ResolveTexts()["Device.Filament.Runtime.Operation.Load"],
            ControlLanguageSubscription.ResolveTexts()["Device.Filament.Runtime.Operation.LoadHint"],
            FilamentOperationKind.Load),
        new(
            ControlLanguageSubscription.ResolveTexts()["Device.Filament.Runtime.Operation.Unload"],
            ControlLanguageSubscription.ResolveTexts()["Device.Filament.Runtime.Operation.UnloadHint"],
            FilamentOperationKind.Unload),
        new(
            ControlLanguageSubscription.ResolveTexts()["Device.Filament.Runtime.Operation.Change"],
            ControlLanguageSubscription.ResolveTexts()["Device.Filament.Runtime.Operation.ChangeHint"],
            FilamentOperationKind.Change)
    ];
    /// <summary>
    /// Each fixed display label maps to its FilamentMaterial value.
    /// </summary>
    public IReadOnlyList<PrinterFilamentMaterialOption> PrinterFilamentMaterials { get; } =
    [
        new("PLA", FilamentMaterial.Pla),
        new("TPU", FilamentMaterial.Tpu),
        new("PETG", FilamentMaterial.Petg),
        new("ABS", FilamentMaterial.Abs)
    ];

    [ObservableProperty]
    private string _printerFilamentStatusText = string.Empty;

    /// <summary>
    /// The firmware catalog, motor channel and Wi-Fi channel messages start on their own keys. The
    /// three string properties below start empty.
    /// </summary>
    private DesktopDisplayMessage _printerFirmwareCatalogStatusMessage =
        DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Ready");
    private DesktopDisplayMessage _printerMotorFirmwareMessage =
        DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Channel.Unchecked");
    private DesktopDisplayMessage _printerWifiFirmwareMessage =
        DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Channel.Unchecked");

    [ObservableProperty]
    private string _printerFirmwareCatalogStatusText = string.Empty;

    [ObservableProperty]
    private string _printerMotorFirmwareText = string.Empty;

    [ObservableProperty]
    private string _printerWifiFirmwareText = string.Empty;

    private readonly GCodeEditingService _gCodeEditing = new();

    private DesktopDisplayMessage _gCodeExportStageMessage =
        DesktopDisplayMessage.Resource("Export.Progress.Preparing");

    public ObservableCollection<HeightColorChangeStop> HeightColorChangeStops { get; } = new();
    private readonly Dictionary<Guid, CadColorChangeHintRecord> _cadColorChangeHints = new();

    public ObservableCollection<HomeRecentModelViewModel> HomeRecentModels { get; } = new();
    /// <summary>
    /// The prepare panel starts at 352 device-independent pixels wide.
    /// </summary>
    [ObservableProperty]
    private double _slicingPreparePanelWidthDip = 352;

    /// <summary>
    /// Lock object for the pending camera pixel buffer, which is written and read from different
    /// threads.
    /// </summary>
    private readonly object _liveCameraFrameGate = new();
    /// <summary>
    /// An empty array means no frame is pending.
    /// </summary>
    private byte[] _liveCameraPendingPixels = Array.Empty<byte>();

    private readonly DesktopContentLanguageSession _contentLanguageSession = new();
    /// <summary>
    /// A single-slot gate, so academy refreshes do not overlap.
    /// </summary>
    private readonly SemaphoreSlim _academyRefreshGate = new(1, 1);
    private string _addDeviceDiscoveryStatusKey = "AddDevice.Preparing";
    private object[] _addDeviceDiscoveryStatusArguments = Array.Empty<object>();

    /// <summary>
    /// The mesh optimization and diagnosis strings start empty, while the message fields below
    /// start on resource keys.
    /// </summary>
    [ObservableProperty]
    private string _meshOptimizationStage = string.Empty;

    [ObservableProperty]
    private string _meshOptimizationResultText = string.Empty;

    [ObservableProperty]
    private string _meshOptimizationErrorText = string.Empty;

    [ObservableProperty]
    private string _meshDiagnosisElapsedText = string.Empty;

    [ObservableProperty]
    private string _meshDiagnosisObjectName = string.Empty;

    [ObservableProperty]
    private string _meshDiagnosisSummaryText = string.Empty;

    private DesktopDisplayMessage _meshOptimizationStageMessage =
        DesktopDisplayMessage.Resource("Mesh.Optimization.Stage.Ready");

    private DesktopDisplayMessage _meshOptimizationResultMessage =
        DesktopDisplayMessage.Resource("Mesh.Optimization.Result.Safe");

    /// <summary>
    /// The elapsed message carries 0.0 as its format argument, so the seconds text starts at zero.
    /// </summary>
    private DesktopDisplayMessage _meshDiagnosisElapsedMessage =
        DesktopDisplayMessage.Resource("Mesh.Diagnosis.Elapsed.Seconds", 0.0);

    private DesktopDisplayMessage _meshDiagnosisObjectNameMessage =
        DesktopDisplayMessage.Resource("Mesh.Diagnosis.Object.Current");

    private DesktopDisplayMessage _meshDiagnosisSummaryMessage =
        DesktopDisplayMessage.Resource("Mesh.Diagnosis.Summary.Safe");

    private DesktopDisplayMessage _meshGuidanceStageMessage =
        DesktopDisplayMessage.Resource("Mesh.Guidance.Stage.Waiting");

    private DesktopDisplayMessage _meshRepairStageMessage =
        DesktopDisplayMessage.Resource("Mesh.Repair.Stage.Ready");

    private DesktopDisplayMessage _meshRepairAnalysisMessage =
        DesktopDisplayMessage.Resource("Mesh.Repair.Analysis.Running");

    public ObservableCollection<RecentModelFile> RecentLoadedModels { get; } = new();

    private DesktopDisplayMessage _onlineTemplateResourceStatusMessage = DesktopDisplayMessage.Raw(string.Empty);

    private IReadOnlyList<DesignTemplateParameterViewModel> _debugOnlineTemplateParameters =
        Array.Empty<DesignTemplateParameterViewModel>();

    private DesktopDisplayMessage _parameterPresetStatusMessage =
        DesktopDisplayMessage.Resource("Preset.Runtime.Ready");

    private DesktopDisplayMessage _printerParameterStatusMessage =
        DesktopDisplayMessage.Resource("Device.Parameters.Hint");

    public ObservableCollection<PrinterParameterGroupViewModel> PrinterParameterGroups { get; } = new();

    /// <summary>
    /// Only one print preparation check runs at a time through this single-slot gate.
    /// </summary>
    private readonly SemaphoreSlim _printPreparationCheckGate = new(1, 1);
    /// <summary>
    /// Starts at -1, so the first geometry revision seen counts as changed, assuming revisions are
    /// not negative.
    /// </summary>
    private long _printPreparationGeometryRevision = -1;

    public ObservableCollection<SlicingReadinessItem> PrintPreparationChecks { get; } = new();

    /// <summary>
    /// Both motion default maps are typed as read-only and held in non-readonly fields. Both start
    /// empty.
    /// </summary>
    private IReadOnlyDictionary<string, string> _normalMotionDefaults = new Dictionary<string, string>();
    private IReadOnlyDictionary<string, string> _highMotionDefaults = new Dictionary<string, string>();
    /// <summary>
    /// The quick print wizard state, support preference and geometry session are readonly, each one
    /// instance for the view model's lifetime.
    /// </summary>
    private readonly QuickPrintWizardState _quickPrintWizard = new();
    private readonly QuickPrintSupportPreference _quickPrintSupportPreference = new();
    private readonly QuickPrintGeometrySession _quickPrintGeometrySession = new();
    public ObservableCollection<QuickPrintPrinterCandidate> QuickPrintPrinters { get; } = new();
    public ObservableCollection<QuickPrintCheckItem> QuickPrintChecks { get; } = new();

    private readonly PrintOperationLifecycle _printLifecycle = new();

    private DesktopDisplayMessage _managedPrinterMutationMessage = DesktopDisplayMessage.Raw(string.Empty);
    private DesktopDisplayMessage _protocolMessage = DesktopDisplayMessage.Resource("Device.Protocol.SelectPrinter");
    private DesktopDisplayMessage _bleScanMessage = DesktopDisplayMessage.Resource("AddDevice.WifiNone");
    private DesktopDisplayMessage _deviceDiscoveryDiagnosticsMessage = DesktopDisplayMessage.Resource("Device.PreparingCatalog");
    private DesktopDisplayMessage _deviceFirmwareUpdateMessage = DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Unread");
    private DesktopDisplayMessage _deviceCameraMessage = DesktopDisplayMessage.Resource("Device.Camera.Unavailable");
    private DesktopDisplayMessage _cutPlaneMessage = DesktopDisplayMessage.Resource("Cut.Status.Hint");
    private DesktopDisplayMessage _plateBatchMessage = DesktopDisplayMessage.Resource("Slice.Batch.NotRun");
    private DesktopDisplayMessage _dualExtrusionMessage = DesktopDisplayMessage.Resource("Slice.DualExtrusion.Unsupported");

    /// <summary>
    /// Each send dialog message starts on its own resource key. The device summary and device name
    /// both start on the same NotSelected key.
    /// </summary>
    private DesktopDisplayMessage _sendDialogTitleDisplay =
        DesktopDisplayMessage.Resource("Send.Runtime.Title.Device");


    private DesktopDisplayMessage _sendDialogDeviceSummaryDisplay =
        DesktopDisplayMessage.Resource("Send.Runtime.Device.NotSelected");


    private DesktopDisplayMessage _sendDialogDeviceNameDisplay =
        DesktopDisplayMessage.Resource("Send.Runtime.Device.NotSelected");


    private DesktopDisplayMessage _sendDialogDeviceStatusDisplay =
        DesktopDisplayMessage.Resource("Send.Runtime.Device.Unconfirmed");


    private DesktopDisplayMessage _sendDialogConnectionDetailsDisplay =
        DesktopDisplayMessage.Resource("Send.Runtime.Connection.NotLocked");


    private DesktopDisplayMessage _sendArtifactTechnicalDetailsDisplay =
        DesktopDisplayMessage.Resource("Send.Runtime.Artifact.NotSelected");


    private DesktopDisplayMessage _sendArtifactMetadataSummaryDisplay =
        DesktopDisplayMessage.Resource("Send.Runtime.Artifact.SummaryMissing");


    private DesktopDisplayMessage _sendPreflightSummaryDisplay =
        DesktopDisplayMessage.Resource("Send.Runtime.Preflight.Initial");


    private DesktopDisplayMessage _sendTargetSummaryDisplay =
        DesktopDisplayMessage.Resource("Send.Runtime.Target.LockConnection");


    private DesktopDisplayMessage _sendArtifactStatusDisplay =
        DesktopDisplayMessage.Resource("Send.Runtime.Artifact.StatusMissing");


    private DesktopDisplayMessage _dispatchStatusDisplay =
        DesktopDisplayMessage.Resource("Send.Runtime.Dispatch.NotChecked");


    /// <summary>
    /// The failure details start as raw empty text, not a resource key.
    /// </summary>
    private DesktopDisplayMessage _sendFailureTechnicalDetailsDisplay = DesktopDisplayMessage.Raw(string.Empty);
    /// <summary>
    /// A single-slot gate, so workspace project saves do not overlap.
    /// </summary>
    private readonly SemaphoreSlim _workspaceProjectSaveGate = new(1, 1);
    /// <summary>
    /// The title and summary start from SlicingOperationPresentation with false. The item is raw
    /// empty text, and the stage starts at Preparing.
    /// </summary>
    private DesktopDisplayMessage _slicingOperationTitleMessage =
        SlicingOperationPresentation.Title(false);
    private DesktopDisplayMessage _slicingOperationItemMessage =
        DesktopDisplayMessage.Raw(string.Empty);
    private DesktopDisplayMessage _slicingOperationSummaryMessage =
        SlicingOperationPresentation.Summary(false);
    private DesktopDisplayMessage _slicingOperationStageMessage =
        SlicingOperationPresentation.Stage(SliceStage.Preparing);

    public ObservableCollection<RecentSlicingProject> RecentSlicingProjects { get; } = new();

    /// <summary>
    /// The status, result and artifact messages start on resource keys, while the two slicing
    /// failure messages start as raw empty text.
    /// </summary>
    private DesktopDisplayMessage _statusMessage = DesktopDisplayMessage.Resource("Notification.Ready");
    private DesktopDisplayMessage _resultMessage = DesktopDisplayMessage.Resource("Notification.ResultPending");
    private DesktopDisplayMessage _artifactMessage = DesktopDisplayMessage.Resource("Notification.ArtifactMissing");
    private DesktopDisplayMessage _slicingFailureMessage = DesktopDisplayMessage.Raw(string.Empty);
    private DesktopDisplayMessage _slicingFailureDetails = DesktopDisplayMessage.Raw(string.Empty);

    private DesktopDisplayMessage _timelapseStatusMessage = DesktopDisplayMessage.Resource("Device.Timelapse.Hint");

    public ObservableCollection<TimelapseVideoItemViewModel> TimelapseVideos { get; } = new();

    /// <summary>
    /// The SSID, password, cloud serial and status strings below start empty. The status also has
    /// its own message field starting on the Ready key.
    /// </summary>
    public ObservableCollection<Tina2cWifiNetwork> Tina2cWifiNetworks { get; } = new();

    [ObservableProperty]
    private string _tina2cWifiSsid = string.Empty;

    [ObservableProperty]
    private string _tina2cWifiPassword = string.Empty;

    [ObservableProperty]
    private string _tina2cCloudSerial = string.Empty;

    [ObservableProperty]
    private string _tina2cProvisioningStatus = string.Empty;

    private DesktopDisplayMessage _tina2cProvisioningStatusMessage =
        DesktopDisplayMessage.Resource("Tina2c.Status.Ready");

    /// <summary>
    /// The update status starts on the Ready key.
    /// </summary>
    private DesktopDisplayMessage _desktopUpdateStatusMessage =
        DesktopDisplayMessage.Resource("Settings.Update.Status.Ready");

    /// <summary>
    /// Read-only and created once, so once cancelled it stays cancelled for the view model's
    /// lifetime.
    /// </summary>
    private readonly CancellationTokenSource _automaticUpdateCancellation = new();

    /// <summary>
    /// A plain string, not a message field or observable property, so assigning it raises no change
    /// notification.
    /// </summary>
    private string _usbPrintStage = "Preparing";

    [ObservableProperty]
    private string _usbPrintFileName = string.Empty;

    [ObservableProperty]
    private string _usbPrintDeviceName = string.Empty;

    /// <summary>
    /// Elapsed time is shown as hours, minutes and seconds, starting at zero.
    /// </summary>
    [ObservableProperty]
    private string _usbPrintElapsed = "00:00:00";

    /// <summary>
    /// The loading title, stage and elapsed strings start empty. The title and stage message fields
    /// below start on resource keys.
    /// </summary>
    [ObservableProperty]
    private string _workspaceLoadingTitle = string.Empty;

    [ObservableProperty]
    private string _workspaceLoadingStage = string.Empty;

    /// <summary>
    /// The workspace loading indicator starts in its indeterminate state.
    /// </summary>
    [ObservableProperty]
    private bool _isWorkspaceLoadingIndeterminate = true;

    [ObservableProperty]
    private string _workspaceLoadingElapsedText = string.Empty;

    private readonly WorkspaceLoadCoordinator _workspaceLoads = new();
    /// <summary>
    /// A new Stopwatch is stopped and reads zero elapsed time until it is started.
    /// </summary>
    private readonly Stopwatch _workspaceLoadWatch = new();
    private DesktopDisplayMessage _workspaceLoadingTitleMessage =
        DesktopDisplayMessage.Resource("Workspace.Loading.Title.Default");
    private DesktopDisplayMessage _workspaceLoadingStageMessage =
        DesktopDisplayMessage.Resource("Workspace.Loading.Stage.Preparing");

    /// <summary>
    /// Takes the required services first and the optional ones last, each optional one defaulting
    /// to null. Some missing optional ones are replaced by new default instances. The design
    /// template execution coordinator, modeling task journal, online mesh importer, modeling
    /// template resource service, the three telemetry services and the update coordinator are
    /// stored as given and may stay null.
    /// </summary>
    public MainWindowViewModel(
        OrcaProfileCompiler orcaCompiler,
        SlicerProcessHost processHost,
        GCodeInspector gcodeInspector,
        SliceArtifactManifestService artifactManifestService,
        GCodePreviewParser previewParser,
        EngineSettingCatalog settingCatalog,
        SlicerProfileCatalog profileCatalog,
        SlicerSettingOverrideCompiler settingOverrideCompiler,
        SlicerParameterPresetStore parameterPresetStore,
        SlicerParameterPresetPackageService parameterPresetPackageService,
        CuraDualExtrusionSettingsCompiler dualExtrusionSettingsCompiler,
        UdpPrinterDiscoveryService discoveryService,
        IBlePeripheralScanner blePeripheralScanner,
        PrinterConnectionCoordinator connectionCoordinator,
        UsbPrinterIdentityProbe usbIdentityProbe,
        PrintPreflightService preflightService,
        PrinterStatusService printerStatusService,
        PrinterControlService printerControlService,
        PrintDispatchService dispatchService,
        PrintJobLedgerStore jobLedgerStore,
        ModelWorkspaceService workspaceService,
        LocalDesktopContentService contentService,
        AcademyCatalogService academyCatalogService,
        IDesktopAcademyService academyService,
        SlicerRuntimeRegistry runtimeRegistry,
        DesktopApplicationSettingsStore applicationSettingsStore,
        IDesktopAppModeService appModeService,
        DesktopApplicationLogService applicationLogService,
        DesktopThemeService themeService,
        RecentCadDesignStore recentCadDesignStore,
        RecentSlicingProjectStore recentSlicingProjectStore,
        RecentModelStore recentModelStore,
        ParametricTemplateService templateService,
        IDesktopGalleryService galleryService,
        IDesktopAccountSession accountSession,
        IDesktopDoorAccountService accountService,
        ThingsBoardPrinterAccessService printerAccessService,
        CadEditorViewModel cadEditor,
        LegacyTemplateStlExportService legacyTemplateStlExportService,
        ISoftwareClientTelemetry? softwareClientTelemetry = null,
        ISlicingTelemetryService? slicingTelemetryService = null,
        SliceOutputPathFactory? sliceOutputPathFactory = null,
        SlicingProjectAutoSavePathFactory? slicingProjectAutoSavePathFactory = null,
        DesktopCloudCacheStore? cloudCacheStore = null,
        IDesktopCrashTelemetryService? crashTelemetryService = null,
        IDesktopUpdateCoordinator? desktopUpdateCoordinator = null,
        CurrentSlicerParameterStore? currentParameterStore = null,
        PrinterManager? printerManager = null,
        ExternalGCodeArtifactService? externalGCodeArtifactService = null,
        OrcaUserProfileConfigurationStore? userProfileConfigurationStore = null,
        DesignTemplateAssetStore? designTemplateAssetStore = null,
        DesignTemplateExecutionCoordinator? designTemplateExecutionCoordinator = null,
        ModelingTaskJournalStore? modelingTaskJournalStore = null,
        OnlineGeneratedMeshImporter? onlineGeneratedMeshImporter = null,
        ModelingTemplateResourceService? modelingTemplateResourceService = null,
        DesktopLanguageSettingsController? languageSettings = null)
    {
        _orcaCompiler = orcaCompiler;
        _processHost = processHost;
        _gcodeInspector = gcodeInspector;
        _artifactManifestService = artifactManifestService;
        _previewParser = previewParser;
        _settingCatalog = settingCatalog;
        _profileCatalog = profileCatalog;
        // Optional stores fall back to instances built with no arguments when the caller passes
        // null.
        _userProfileConfigurationStore = userProfileConfigurationStore ?? new OrcaUserProfileConfigurationStore();
        _settingOverrideCompiler = settingOverrideCompiler;
        _parameterPresetStore = parameterPresetStore;
        _currentParameterStore = currentParameterStore ?? new CurrentSlicerParameterStore();
        _parameterPresetPackageService = parameterPresetPackageService;
        _dualExtrusionSettingsCompiler = dualExtrusionSettingsCompiler;
        _blePeripheralScanner = blePeripheralScanner;
        _usbIdentityProbe = usbIdentityProbe;
        _preflightService = preflightService;
        _externalGCodeArtifactService = externalGCodeArtifactService ?? new ExternalGCodeArtifactService();
        // When no manager is injected, one is built from the discovery, connection, status,
        // control and dispatch services. Those services are otherwise not stored by this
        // constructor.
        _printerManager = printerManager ?? new PrinterManager(discoveryService, connectionCoordinator, printerStatusService, printerControlService, dispatchService);
        // This handler stays attached for the view model's lifetime, whether the manager was
        // injected or built here.
        _printerManager.SessionChanged += OnPrinterManagerSessionChanged;
        // DeviceCatalog may be null. The Changed subscription here and the startup block at the
        // end are both skipped in that case.
        if (_printerManager.DeviceCatalog is not null)
        {
            _printerManager.DeviceCatalog.Changed += OnPrinterDeviceCatalogChanged;
        }
        _jobLedgerStore = jobLedgerStore;
        _workspaceService = workspaceService;
        // Assigning this changes the injected workspace service itself, which from here on holds a
        // delegate to CaptureWorkspaceTaskIdentity on this view model.
        _workspaceService.CaptureTaskIdentity = CaptureWorkspaceTaskIdentity;
        _contentService = contentService;
        _academyCatalogService = academyCatalogService;
        _academyService = academyService;
        _runtimeRegistry = runtimeRegistry;
        _applicationSettingsStore = applicationSettingsStore;
        // LanguageSettings must exist before Texts is read below, so this block runs ahead of
        // every Refresh…Presentation call. The fallback reads settings once to resolve the
        // language from the saved code and the system UI culture.
        LanguageSettings = languageSettings
            ?? new DesktopLanguageSettingsController(
                applicationSettingsStore,
                new DesktopLocalizationService(DesktopLanguageCatalog.Resolve(applicationSettingsStore.Load().LanguageCode, applicationSettingsStore.SystemUiCulture.Name)),
                runOnUiThread: async action =>
                {
                    // Language-change actions are marshalled onto the Avalonia UI thread and
                    // awaited there, because they update UI-bound state.
                    await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(action);
                });
        // The subscription is made before the first refresh pass, so a language change from here
        // on also re-runs the localized text.
        SubscribeToLanguageChanges();
        // This first pass turns the message fields into their bound strings, so strings that start
        // empty get their text here.
        RefreshLocalizedApplicationOptions();
        RefreshRuntimeTextPresentation();
        RefreshCloudCacheTextPresentation();
        RefreshSendTextPresentation();
        RefreshPrinterFirmwareTextPresentation();
        RefreshPrinterCalibrationTextPresentation();
        RefreshPrinterFilamentTextPresentation();
        // Sets the runtime status through the setter, likely so the text property is filled in as
        // well. The field initializer only holds the same message.
        SetDeviceRuntimeStatus(
            DesktopDisplayMessage.Resource("Device.Runtime.LockHint"));
        // Both academy labels start with the localized loading text. The overview initialization
        // further down replaces them.
        AcademyOnlineStatus = Texts["Academy.Loading"];
        AcademyStatus = Texts["Academy.Loading"];
        // The settings save queue is created only here. Anything that saves settings before this
        // line would see it unset.
        _applicationSettingsSaveQueue = new DesktopApplicationSettingsSaveQueue(applicationSettingsStore);
        // The app mode service is stored here, before IsModeSelectionVisible reads it further
        // down.
        _appModeService = appModeService;
        _applicationLogService = applicationLogService;
        _themeService = themeService;
        _recentCadDesignStore = recentCadDesignStore;
        _recentSlicingProjectStore = recentSlicingProjectStore;
        _recentModelStore = recentModelStore;
        _slicingProjectAutoSavePathFactory = slicingProjectAutoSavePathFactory ?? new SlicingProjectAutoSavePathFactory();
        _templateService = templateService;
        _legacyTemplateStlExportService = legacyTemplateStlExportService;
        _designTemplateAssetStore = designTemplateAssetStore ?? new DesignTemplateAssetStore();
        _designTemplateExecutionCoordinator = designTemplateExecutionCoordinator;
        _modelingTaskJournalStore = modelingTaskJournalStore;
        _onlineGeneratedMeshImporter = onlineGeneratedMeshImporter;
        _modelingTemplateResourceService = modelingTemplateResourceService;
        _galleryService = galleryService;
        _cloudCacheStore = cloudCacheStore ?? new DesktopCloudCacheStore();
        _accountSession = accountSession;
        _accountService = accountService;
        _printerAccessService = printerAccessService;
        _softwareClientTelemetry = softwareClientTelemetry;
        _slicingTelemetryService = slicingTelemetryService;
        _crashTelemetryService = crashTelemetryService;
        _desktopUpdateCoordinator = desktopUpdateCoordinator;
        _sliceOutputPathFactory = sliceOutputPathFactory ?? new SliceOutputPathFactory();
        CadEditor = cadEditor;
        // The CAD editor gets the localized texts before its handlers are wired and before
        // preferences are applied.
        CadEditor.RefreshLocalizedText(Texts);
        // Send-to-slice requests from the CAD editor are routed to
        // LoadCadRequestIntoWorkspaceAsync on this view model.
        CadEditor.ConfigureSendToSliceRequestHandler(LoadCadRequestIntoWorkspaceAsync);
        // The bundled demo workspace always reports zero objects, so the editor treats it as an
        // empty slice workspace. A missing snapshot also gives zero.
        CadEditor.ConfigureSliceWorkspaceObjectCount(() => _isBundledDemoWorkspace ? 0 : WorkspaceSnapshot?.Objects.Count ?? 0);
        // These editor handlers stay attached. The constructor never detaches them.
        CadEditor.ReferencePreferenceChanged += CadEditor_OnReferencePreferenceChanged;
        CadEditor.DesignSourceChanged += CadEditorOnDesignSourceChanged;
        CadEditor.PropertyChanged += (_, args) =>
        {
            // Only changes to unsaved state or project title reach the shell. Other CAD editor
            // property changes are ignored here.
            if (args.PropertyName is nameof(CadEditorViewModel.IsDirty) or nameof(CadEditorViewModel.ProjectTitle))
            {
                NotifyShellProjectChanged();
            }
        };
        // The page view models receive this instance while it is still being built. Printers,
        // DesignTemplates and SelectedPrinter are not yet assigned when these constructors run.
        HomePage = new HomePageViewModel(this);
        LibraryPage = new LibraryPageViewModel(this);
        DesignPage = new DesignPageViewModel(this);
        SlicingPage = new SlicingPageViewModel(this);
        DevicePage = new DevicePageViewModel(this);
        QueuePage = new QueuePageViewModel(this);
        HistoryPage = new HistoryPageViewModel(this);
        AcademyPage = new AcademyPageViewModel(this);
        // The academy and profile overviews are initialized after AcademyPage is created and
        // before ProfilePage. Keep this order if the page constructors read the overview state.
        InitializeAcademyOverview();
        InitializeProfileOverview();
        ProfilePage = new ProfilePageViewModel(this);
        SettingsPage = new SettingsPageViewModel(this);
        PlaceholderPage = new PlaceholderPageViewModel(this);
        // Printers is assigned here, before SelectedPrinter is restored further down, which
        // depends on it being non-empty.
        Printers = new ObservableCollection<PrinterProfileOption>(CreatePrinterProfiles());
        // Called only after Printers has been assigned on the line above.
        RefreshPrinterProfileTextPresentation();
        // The templates from the template service are copied into a new collection.
        DesignTemplates = new ObservableCollection<DesignTemplateDefinition>(_templateService.GetTemplates());
        // The filtered template list starts as a full copy. ApplyDesignTemplateFilter narrows it
        // later in the constructor.
        FilteredDesignTemplates = new ObservableCollection<DesignTemplateDefinition>(DesignTemplates);
        // The card list starts empty and already exists when ApplyDesignTemplateFilter runs later
        // in the constructor.
        FilteredDesignTemplateCards = new ObservableCollection<DesignTemplateCardViewModel>();
        // Quick templates come from ProfessionalQuickTemplates and get a collection of their own.
        QuickDesignTemplates = new ObservableCollection<DesignTemplateDefinition>(ProfessionalQuickTemplates());
        // Settings are loaded a second time. The language fallback may already have loaded them,
        // and this copy drives every restore below.
        var settings = _applicationSettingsStore.Load();
        CadEditor.ApplyReferencePreference(settings);
        CadEditor.ApplyEditorModePreference(settings.EditorMode);
        CadEditor.ApplyTemplateFontPreference(settings);
        // Persistence handlers are attached after the preferences are applied, so applying the
        // stored values does not fire them.
        CadEditor.TemplateFontPreferenceChanged += PersistRecentTemplateFonts;
        CadEditor.TemplateFavoritesChanged += PersistTemplateFavorites;
        CadEditor.TemplateAccent.CustomColorChanged += PersistTemplateAccent;
        // This lambda stays attached and raises PreviewLayerColors whenever the accent's effective
        // color changes, so bindings on the preview colors re-read them.
        CadEditor.TemplateAccent.EffectiveColorChanged += (_, _) => OnPropertyChanged(nameof(PreviewLayerColors));
        // BasicSolid maps to option index 1 and every other mode to index 0.
        // DefaultCadEditorModeOptions needs at least two entries.
        _defaultCadEditorModeOption = DefaultCadEditorModeOptions[
            settings.EditorMode == DesktopCadEditorModePreference.Professional ? 1 : 0];
        // Attached after the editor mode is applied for the same reason as the handlers above.
        CadEditor.EditorModeChanged += PersistCadEditorMode;
        // Layout and slicer runtime options are restored from the same settings object loaded
        // above.
        RestoreLayoutPreferences(settings);
        LoadSlicerRuntimeOptions(settings);
        // The restored material and quality ids are stored before SelectedPrinter is assigned
        // below, so they are already in place when the printer change runs.
        // _pendingMaterialProfileSelectionId holds the same material id as a separate pending
        // copy.
        _restoredMaterialProfileId = settings.LastMaterialProfileId;
        _pendingMaterialProfileSelectionId = settings.LastMaterialProfileId;
        _restoredQualityProfileId = settings.LastQualityProfileId;
        // First throws if no entry has this id, so the "High Temp Plate" entry in OrcaBedTypes
        // must keep exactly this id. The restored LastOrcaBedTypeId does not drive this selection.
        // It only feeds _v4BedTypeId on the next line.
        SelectedOrcaBedType = OrcaBedTypes.First(option => option.Id == "High Temp Plate");
        // _v4BedTypeId can only be "Textured PEI Plate" or "High Temp Plate". Any other saved bed
        // type, including null or an unknown id, falls back to "High Temp Plate".
        _v4BedTypeId = settings.LastOrcaBedTypeId == "Textured PEI Plate" ? "Textured PEI Plate" : "High Temp Plate";
        // Matching is case-insensitive on the printer selection id. An unknown or missing saved id
        // falls back to Printers[0], so CreatePrinterProfiles must return at least one profile or
        // this line throws.
        SelectedPrinter = Printers.FirstOrDefault(printer => string.Equals(
            CreatePrinterSelectionId(printer), settings.LastPrinterProfileId, StringComparison.OrdinalIgnoreCase)) ?? Printers[0];
        // The restored quality id is cleared right after the printer is applied. It is meant for
        // the startup printer selection only and must not affect later printer changes.
        _restoredQualityProfileId = null;
        // Raised only after the printer and the restored selections are applied, so the startup
        // assignments above happen before persisting of slicer selections is enabled. Moving it
        // earlier would let the restore pass run with persistence already on.
        _canPersistSlicerSelection = true;
        // Serial ports are listed here once, after slicer selection persistence has been enabled.
        RefreshSerialPorts();
        // Public distributions always resolve the region fresh. Other builds prefer the live
        // account session's region and fall back to the saved setting only when the session has
        // none.
        var accountRegion = DesktopDistributionPolicy.IsPublic
            ? DesktopAccountRegionPolicy.ResolveInitialRegion()
            : _accountSession.Snapshot.Region ?? settings.AccountRegion;
        // First throws when no option matches. AccountRegionOptions lists only Global, so any
        // other resolved region fails here.
        SelectedAccountRegionOption = AccountRegionOptions.First(option => option.Value == accountRegion);
        // Theme and UI scale use First with no fallback. Every persisted value must have a
        // matching entry in ThemeOptions and UiScaleOptions, or construction throws.
        SelectedThemeOption = ThemeOptions.First(option => option.Value == settings.Theme);
        SelectedUiScaleOption = UiScaleOptions.First(option => option.Value == settings.UiScale);
        // AutoSaveSlicingProjects, AutoOpenRecentSlicingProject and PrintQueueEnabled are
        // generated properties. These assignments raise change notifications and run any
        // On...Changed hooks, replacing the true field defaults with the saved values.
        AutoSaveSlicingProjects = settings.AutoSaveSlicingProjects;
        AutoOpenRecentSlicingProject = settings.AutoOpenRecentSlicingProject;
        AutomaticPrintPreparationChecksEnabled = settings.AutomaticPrintPreparationChecksEnabled;
        AutomaticMeshDiagnosisEnabled = settings.AutomaticMeshDiagnosisEnabled;
        AutomaticLocalDeviceDiscoveryEnabled = settings.AutomaticLocalDeviceDiscoveryEnabled;
        PrintQueueEnabled = settings.PrintQueueEnabled;
        RenderingMode = settings.RenderingMode;
        InvertViewportHorizontalRotation = settings.InvertViewportHorizontalRotation;
        InvertViewportVerticalRotation = settings.InvertViewportVerticalRotation;
        InvertViewportWheelZoom = settings.InvertViewportWheelZoom;
        HasShownSlicingFirstUseDemo = settings.HasShownSlicingFirstUseDemo;
        RefreshStartupPageOptions();
        // A saved startup page missing from StartupPageOptions falls back to Home, and that
        // fallback uses First. RefreshStartupPageOptions on the line above must therefore fill the
        // list first and always include Home.
        SelectedStartupPageOption = StartupPageOptions.FirstOrDefault(option => option.Value == settings.StartupPage)
            ?? StartupPageOptions.First(option => option.Value == DesktopStartupPage.Home);
        // The account presentation is refreshed only after the region option has been set above.
        RefreshDesktopAccountPresentation();
        ApplyDesignTemplateFilter();
        RefreshDesignTemplateTextPresentation();
        // Set through the setter, like the runtime status earlier, with the same key the field
        // starts with.
        SetApplicationSettingsStatus(
            DesktopDisplayMessage.Resource("Settings.Application.Status.Ready"));
        // The mode chooser shows only while the app mode service reports no completed selection.
        IsModeSelectionVisible = !_appModeService.HasCompletedSelection;
        // The startup page is mapped to a page key and checked against IsPageAllowed. A page that
        // is not allowed, for example in the current mode, opens "home" instead.
        var initialPage = ToPageKey(SelectedStartupPageOption.Value);
        ApplyNavigationState(IsPageAllowed(initialPage) ? initialPage : "home");
        // Set only after settings have been copied into the bound properties and the first
        // navigation is done. Those startup assignments happen while the flag is still false.
        _canPersistImmediateApplicationSettings = true;
        // With no device catalog, the startup stable id stays unset, no managed printers are
        // applied and the automatic discovery loop is never started.
        if (_printerManager.DeviceCatalog is not null)
        {
            // The snapshot is read once and used both for the startup stable id and for applying
            // the catalog.
            var snapshot = _printerManager.DeviceCatalog.Snapshot;
            // The last connected stable id is captured before ApplyManagedPrinterCatalog runs, so
            // it is already available while the initial catalog is applied.
            _startupPrinterStableId = snapshot.LastConnectedStableId;
            ApplyManagedPrinterCatalog(snapshot);
            // Discovery starts last, after the catalog snapshot is applied, so the managed printer
            // list is populated before the loop runs.
            StartAutomaticDeviceDiscoveryLoop();
        }
    }
}
