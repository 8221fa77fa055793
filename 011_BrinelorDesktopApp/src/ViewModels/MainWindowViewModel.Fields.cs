/*
 * Holds the state of the main window view model: injected services in readonly fields, mutable
 * workflow flags and cached results, and fields marked [ObservableProperty] from which
 * CommunityToolkit.Mvvm generates public properties that raise change notifications. The class is
 * partial, so every field here is shared with the other parts of MainWindowViewModel, which read
 * and assign them. No logic runs in this part except field initializers. Three of those
 * initializers read localized text from ControlLanguageSubscription.ResolveTexts() once, when an
 * instance is constructed. NotifyPropertyChangedFor attributes link a few generated properties to
 * computed ones, so bindings on those computed properties refresh as well.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using TorviNia.AiClient;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using TorviNia.Core.Models;
using TorviNia.Importing;
using PriraFen.Core.Printers.Calibration;
using PriraFen.Core.Printers.Firmware;
using PriraFen.Core.Printers.Legacy.Belraren;
using PriraFen.Core.Printers.Wpcp;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Content.Modeling;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Cad.DesignTemplates;
using Brinelor.Desktop.Cad.DesignTemplates.Online;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Devices.Camera;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Plain fields like this one raise no PropertyChanged when assigned, unlike the
    /// [ObservableProperty] fields further down. A binding that shows their effect must be
    /// refreshed through some other property.
    /// </summary>
    private bool _updatingAcademySnapshot;
    /// <summary>
    /// Starts as DesktopDisplayMessage.Empty rather than null. The field type is non-nullable, so a
    /// read gets a message object even before any login message is stored.
    /// </summary>
    private DesktopDisplayMessage _desktopLoginDisplayMessage = DesktopDisplayMessage.Empty;
    private PpLoginNoticeKind _desktopLoginMessageNoticeKind;
    /// <summary>
    /// A private const is inlined at compile time, so each use of AcademyBeginnerPreviewCount reads
    /// the literal 4, and changing it needs a rebuild.
    /// </summary>
    private const int AcademyBeginnerPreviewCount = 4;
    private const string CadSourcePropertyKey = "cad.source.v1";
    /// <summary>
    /// Nullable fields such as this one start null. With nullable reference types on, the ? marks
    /// that every read must allow for the unset case.
    /// </summary>
    private CadSliceSource? _cadSliceSource;
    private CalibrationSessionState? _printerCalibrationState;
    /// <summary>
    /// MinValue lies before any real clock reading, so a test of the current time against this
    /// deadline finds the calibration confirmation already expired until a real deadline is stored.
    /// The stop-printer, filament and firmware confirmation deadlines below start the same way.
    /// </summary>
    private DateTimeOffset _printerCalibrationConfirmationExpiresAt = DateTimeOffset.MinValue;
    private Task? _workspaceCopyTask;
    /// <summary>
    /// CommunityToolkit.Mvvm generates a public IsFilamentSlotPanelExpanded property with partial
    /// OnIsFilamentSlotPanelExpandedChanging/Changed hooks. Its setter raises PropertyChanging and
    /// PropertyChanged only when EqualityComparer&lt;bool&gt;.Default finds the new value
    /// different. Every [ObservableProperty] field below gets the same kind of property, named by
    /// dropping the underscore and capitalizing the first letter.
    /// </summary>
    [ObservableProperty] private bool _isFilamentSlotPanelExpanded;
    /// <summary>
    /// Private const of 12. It is visible to every part of this partial class but to no other type,
    /// and it is inlined wherever it is used.
    /// </summary>
    private const int GalleryPageSize = 12;
    /// <summary>
    /// These service references are readonly, so C# lets them be assigned only in a constructor or
    /// initializer of this class. Each keeps pointing at the same object for the life of the view
    /// model, though that object's own state may change.
    /// </summary>
    private readonly SlicerProcessHost _processHost;
    private readonly GCodeInspector _gcodeInspector;
    private readonly SliceArtifactManifestService _artifactManifestService;
    private readonly GCodePreviewParser _previewParser;
    private readonly EngineSettingCatalog _settingCatalog;
    private readonly SlicerProfileCatalog _profileCatalog;
    private readonly OrcaUserProfileConfigurationStore _userProfileConfigurationStore;
    private readonly SlicerSettingOverrideCompiler _settingOverrideCompiler;
    private readonly SlicerParameterPresetStore _parameterPresetStore;
    private readonly CurrentSlicerParameterStore _currentParameterStore;
    private readonly SlicerParameterPresetPackageService _parameterPresetPackageService;
    private readonly CuraDualExtrusionSettingsCompiler _dualExtrusionSettingsCompiler;
    private readonly IBlePeripheralScanner _blePeripheralScanner;
    private readonly UsbPrinterIdentityProbe _usbIdentityProbe;
    private readonly PrintPreflightService _preflightService;
    private readonly ExternalGCodeArtifactService _externalGCodeArtifactService;
    private readonly PrinterManager _printerManager;
    private readonly PrintJobLedgerStore _jobLedgerStore;
    private readonly ModelWorkspaceService _workspaceService;
    private readonly LocalDesktopContentService _contentService;
    private readonly AcademyCatalogService _academyCatalogService;
    private readonly IDesktopAcademyService _academyService;
    /// <summary>
    /// The one service-like field here without readonly, so any part of this partial class may swap
    /// in another registry instance after construction.
    /// </summary>
    private SlicerRuntimeRegistry _runtimeRegistry;
    private readonly DesktopApplicationSettingsStore _applicationSettingsStore;
    private readonly DesktopApplicationSettingsSaveQueue _applicationSettingsSaveQueue;
    private readonly IDesktopAppModeService _appModeService;
    private readonly DesktopApplicationLogService _applicationLogService;
    private readonly DesktopThemeService _themeService;
    private readonly RecentCadDesignStore _recentCadDesignStore;
    private readonly RecentSlicingProjectStore _recentSlicingProjectStore;
    private readonly RecentModelStore _recentModelStore;
    private readonly SlicingProjectAutoSavePathFactory _slicingProjectAutoSavePathFactory;
    private readonly ParametricTemplateService _templateService;
    private readonly LegacyTemplateStlExportService _legacyTemplateStlExportService;
    private readonly DesignTemplateAssetStore _designTemplateAssetStore;
    private readonly DesignTemplateExecutionCoordinator _designTemplateExecutionCoordinator;
    private readonly ModelingTaskJournalStore _modelingTaskJournalStore;
    private readonly OnlineGeneratedMeshImporter _onlineGeneratedMeshImporter;
    private readonly IDesktopGalleryService _galleryService;
    private readonly DesktopCloudCacheStore _cloudCacheStore;
    private readonly IDesktopAccountSession _accountSession;
    private readonly ModelingTemplateResourceService _modelingTemplateResourceService;
    private readonly IDesktopDoorAccountService _accountService;
    private readonly ThingsBoardPrinterAccessService _printerAccessService;
    private readonly ISoftwareClientTelemetry _softwareClientTelemetry;
    private readonly ISlicingTelemetryService _slicingTelemetryService;
    private readonly IDesktopCrashTelemetryService _crashTelemetryService;
    private readonly IDesktopUpdateCoordinator _desktopUpdateCoordinator;
    private readonly SliceOutputPathFactory _sliceOutputPathFactory;
    /// <summary>
    /// All five cached slicer fields, from the runtime catalog down to the plate batch stamp, are
    /// nullable and start null when an instance is constructed.
    /// </summary>
    private SlicerRuntimeCatalogSnapshot? _runtimeCatalog;
    private LocalSlicerInstallation? _installation;
    private SliceResult? _lastSliceResult;
    /// <summary>
    /// The ready artifact and the plate batch each hold their own SlicingInputStamp, so one being
    /// set says nothing about the other.
    /// </summary>
    private SlicingInputStamp? _readyArtifactInputStamp;
    private SlicingInputStamp? _plateBatchInputStamp;
    /// <summary>
    /// Bool guards named for refreshes and updates in progress. They are not volatile, unlike
    /// _isDisposing, so C# gives no guarantee that a write on one thread is promptly seen by
    /// another.
    /// </summary>
    private bool _refreshingWorkspaceSelection;
    private bool _refreshingWorkspacePlateSelection;
    private bool _refreshingProfileSelection;
    private bool _refreshingDiscoveredPrinters;
    private bool _refreshingManagedPrinters;
    private bool _updatingManagedConnectionPreference;
    private bool _updatingRuntimeSelection;
    /// <summary>
    /// Bool fields default to false. Any check of these two persistence permissions therefore finds
    /// persistence disallowed until some part of the class sets them.
    /// </summary>
    private bool _canPersistSlicerSelection;
    private bool _canPersistImmediateApplicationSettings;
    private bool _suppressImmediateApplicationSettingsPersistence;
    private bool _isBundledDemoWorkspace;
    /// <summary>
    /// These profile ids start as string.Empty, so these non-nullable strings are never null.
    /// </summary>
    private string _restoredMaterialProfileId = string.Empty;
    private string _restoredQualityProfileId = string.Empty;
    private string _pendingMaterialProfileSelectionId = string.Empty;
    private bool _updatingCutPlaneEditor;
    private bool _updatingCutConnectorEditor;
    /// <summary>
    /// Guid? adds a null state alongside every Guid value, so having no cut plane object needs no
    /// reserved Guid.
    /// </summary>
    private Guid? _cutPlaneObjectId;
    private Guid? _meshRepairAnalysisObjectId;
    private CadMeshData? _meshRepairAnalyzedMesh;
    private WorkspaceMeshTopology? _meshRepairAnalysisTopology;
    private ModelTransformState? _gizmoStartTransform;
    private bool _gizmoScaleRatioLocked;
    private bool _gizmoScaleAxisUnalignedNotified;
    private ModelWorkspaceSnapshot? _gizmoStartSnapshot;
    private bool _isSurfaceEditing;
    private WorkspaceFacePaintKind? _surfacePaintEraseKind;
    /// <summary>
    /// Avalonia's DispatcherTimer raises Tick on the UI dispatcher thread, so a Tick handler runs
    /// where UI-bound state lives. The field stays null until a timer is created.
    /// </summary>
    private DispatcherTimer? _surfacePaintPreviewTimer;
    private bool _surfacePaintPreviewDirty;
    /// <summary>
    /// These three flags are ints, not bools. Interlocked.Exchange and CompareExchange have int
    /// overloads but no bool overload, and all three start at 0.
    /// </summary>
    private int _sliceOperationActive;
    private int _printOperationActive;
    private int _gCodeExportOperationActive;
    /// <summary>
    /// Resolved once per instance from the localized text table under CadWorkspace.DefaultTaskName.
    /// A later language switch leaves this value as it is unless other code assigns it again.
    /// </summary>
    private string _cadWorkspaceTaskName = ControlLanguageSubscription.ResolveTexts()["CadWorkspace.DefaultTaskName"];
    /// <summary>
    /// Two levels of null: the field is null when no scan task is held, and the task's own result
    /// may also be null.
    /// </summary>
    private Task<PrinterDeviceCatalogSnapshot?>? _automaticWifiScanTask;
    /// <summary>
    /// volatile makes each read observe the latest write from any thread and stops reads from being
    /// cached or reordered, so code on another thread can see that disposal has begun.
    /// </summary>
    private volatile bool _isDisposing;
    private string _startupPrinterStableId = string.Empty;
    private string _lastAutomaticPrinterConnectionStableId = string.Empty;
    /// <summary>
    /// Starting at MinValue means a check that the current time has reached this next-attempt time
    /// passes at once, so the first automatic connection attempt is not held back.
    /// </summary>
    private DateTimeOffset _nextAutomaticPrinterConnectionAttemptUtc = DateTimeOffset.MinValue;
    private string? _reportedJobLedgerRecoveryPath;
    private PrimeTowerMoveTransaction? _primeTowerMoveTransaction;
    /// <summary>
    /// The captured flag is needed because null is a valid value for each of the three nullable
    /// debug connection fields below. Null alone therefore cannot mark "nothing captured".
    /// </summary>
    private bool _debugConnectionCaptured;
    private PrintDispatchTarget? _debugConnectionOriginalTarget;
    private PrintArtifactReference? _debugConnectionOriginalArtifact;
    private string? _debugConnectionArtifactPath;
    private bool _currentParameterStatesLoaded;
    private bool _restoringCurrentParameters;
    private bool _updatingSettingFilters;
    /// <summary>
    /// Starts as the localized all-categories label from SettingsPlanner.AllCategories, in whatever
    /// language the text table returns at construction. The three setting counts below start at
    /// zero.
    /// </summary>
    private string _selectedSettingCategoryName = ControlLanguageSubscription.ResolveTexts()["SettingsPlanner.AllCategories"];
    private int _settingScopeCount;
    private int _settingModifiedCount;
    private int _settingInvalidCount;
    private ModelWorkspaceSnapshot? _thirdAuditOriginalSnapshot;
    private bool _thirdAuditArrayEditorWasOpen;
    /// <summary>
    /// Queued and external artifacts are held as separate references, and the external one has its
    /// own PrintJobDraft. The queue job ids that follow are nullable strings, null when unset.
    /// </summary>
    private PrintArtifactReference? _queuedArtifactReference;
    private PrintArtifactReference? _externalArtifactReference;
    private PrintJobDraft? _externalArtifactDraft;
    private string? _activeQueueJobId;
    private string? _pendingQueueDeleteJobId;
    /// <summary>
    /// The gallery total uses long, as do the profile model counters further down, so totals beyond
    /// int.MaxValue (2,147,483,647) still fit.
    /// </summary>
    private bool _galleryCategoriesLoaded;
    private long _galleryTotalCount;
    private bool _galleryLastPageHadItems;
    private long _profileModelTotalCount;
    private BelrarenPrinterState? _lastDeviceRuntimeState;
    private DateTimeOffset _stopPrinterConfirmationExpiresAt = DateTimeOffset.MinValue;
    private string? _academySelectedArea;
    /// <summary>
    /// int? keeps a level of 0 separate from no level selected, and the area beside it is a string
    /// that is null when unset.
    /// </summary>
    private int? _academySelectedStemLevel;

    /// <summary>
    /// Generates SelectedPrinter. Assigning the same PrinterProfileOption instance again raises
    /// nothing, because the generated setter compares with EqualityComparer&lt;T&gt;.Default first.
    /// </summary>
    [ObservableProperty]
    private PrinterProfileOption? _selectedPrinter;

    [ObservableProperty]
    private FilamentSlotOption? _selectedRemapSourceSlot;

    [ObservableProperty]
    private ParameterPresetOption? _selectedMainParameterPresetOption;

    /// <summary>
    /// Not observable: changing the active preset key raises no PropertyChanged by itself, unlike
    /// SelectedMainParameterPresetOption just above.
    /// </summary>
    private string _activeParameterPresetKey = string.Empty;
    [ObservableProperty] private bool _dualPrimeTowerEnabled;
    [ObservableProperty] private bool _dualOozeShieldEnabled;
    /// <summary>
    /// 0.6 is the only non-zero default among the three dual-extrusion properties; the two bools
    /// start false.
    /// </summary>
    [ObservableProperty] private double _dualSwitchRetractionAmount = 0.6;

    /// <summary>
    /// Generates CurrentPageViewModel. The page flags below are separate generated properties, each
    /// raising its own notification, and these declarations do not tie them to this value or to
    /// each other.
    /// </summary>
    [ObservableProperty]
    private DesktopPageViewModel? _currentPageViewModel;

    [ObservableProperty]
    private bool _isDevicePage;

    [ObservableProperty]
    private bool _isQueuePage;

    [ObservableProperty]
    private bool _isHistoryPage;

    [ObservableProperty]
    private bool _isHomePage;

    [ObservableProperty]
    private bool _isLibraryPage;

    [ObservableProperty]
    private bool _isDesignPage;

    [ObservableProperty]
    private bool _isAcademyPage;

    [ObservableProperty]
    private bool _isProfilePage;

    [ObservableProperty]
    private bool _isPlaceholderPage;

    /// <summary>
    /// The theme-detail and model-detail modes that follow are independent bool properties, both
    /// false at construction.
    /// </summary>
    [ObservableProperty]
    private DesktopGalleryCategoryViewModel? _selectedGalleryCategory;

    [ObservableProperty]
    private bool _isGalleryThemeDetailMode;

    [ObservableProperty]
    private bool _isGalleryModelDetailMode;

    private bool _hasLoadedAccountProfile;

    [ObservableProperty]
    private int _profileFollowingCount;

    [ObservableProperty]
    private int _profileFollowerCount;

    [ObservableProperty]
    private int _profilePersonalScore;

    [ObservableProperty]
    private int _profileReceivedLikeCount;

    /// <summary>
    /// The shared and collection counts are long while the other profile counts are int, so only
    /// these two can hold values past int.MaxValue.
    /// </summary>
    [ObservableProperty]
    private long _profileSharedModelCount;

    [ObservableProperty]
    private long _profileCollectionModelCount;

    [ObservableProperty]
    private bool _isDesignTemplateParametersVisible;

    [ObservableProperty]
    private AcademyArticle? _selectedAcademyArticle;

    [ObservableProperty]
    private AcademyArticle? _featuredAcademyArticle;

    [ObservableProperty]
    private bool _invertViewportWheelZoom;

    [ObservableProperty]
    private bool _isAddDeviceDialogOpen;

    [ObservableProperty]
    private bool _hasShownSlicingFirstUseDemo;

    /// <summary>
    /// Starts true, as does IsLoginDialogOpen below, so both bind as visible when the view model is
    /// created. Every other page and dialog flag here starts false.
    /// </summary>
    [ObservableProperty]
    private bool _isModeSelectionVisible = true;

    [ObservableProperty]
    private bool _isLoginDialogOpen = true;

    [ObservableProperty]
    private LocalPrintJobRecord? _selectedQueueJob;

    /// <summary>
    /// Changing WorkspaceProjectPath also raises PropertyChanged for SliceWorkspaceTitle and
    /// LocalizedModelName, so bindings on those computed names refresh along with the path.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(SliceWorkspaceTitle))]
    [NotifyPropertyChangedFor(nameof(LocalizedModelName))]
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SliceWorkspaceTitle), nameof(LocalizedModelName))]
    private string? _workspaceProjectPath;

    [ObservableProperty]
    private ModelWorkspaceObject? _selectedWorkspaceObject;

    [ObservableProperty]
    private WorkspacePlateSummary? _selectedWorkspacePlate;

    [ObservableProperty]
    private WorkspaceModifierSnapshot? _selectedWorkspaceModifier;

    [ObservableProperty]
    private double _heightRangeStartMm;

    /// <summary>
    /// The cut plane rotations, offset, groove rotation and connector values are all doubles
    /// starting at 0. The bool guards _updatingCutPlaneEditor and _updatingCutConnectorEditor above
    /// are named for editing them.
    /// </summary>
    [ObservableProperty]
    private bool _isCutPlaneEditorOpen;

    [ObservableProperty]
    private double _cutPlaneRotationX;

    [ObservableProperty]
    private double _cutPlaneRotationY;

    [ObservableProperty]
    private double _cutPlaneOffset;

    [ObservableProperty]
    private double _cutGrooveRotation;

    [ObservableProperty]
    private double _cutConnectorPlaneV;

    [ObservableProperty]
    private double _cutConnectorRotation;

    [ObservableProperty]
    private bool _isWorkspaceArrayEditorOpen;

    [ObservableProperty]
    private double _workspaceArrayCenterX;

    [ObservableProperty]
    private double _workspaceArrayCenterY;

    [ObservableProperty]
    private bool _materialPaintHorizontalFacesOnly;

    [ObservableProperty]
    private double _seamAnchorX;

    [ObservableProperty]
    private double _seamAnchorY;

    [ObservableProperty]
    private double _modelPositionY;

    [ObservableProperty]
    private double _modelPositionZ;

    [ObservableProperty]
    private double _modelRotationX;

    [ObservableProperty]
    private double _modelRotationY;

    [ObservableProperty]
    private double _modelRotationZ;

    [ObservableProperty]
    private bool _isWorkspaceAdvancedInspectorOpen;

    /// <summary>
    /// These three synchronizing guards are plain bools. _brimTypeBeforeSimplifiedOff is a nullable
    /// string, null until a brim type is stored.
    /// </summary>
    private bool _synchronizingModelScale;
    private bool _synchronizingModelSize;
    private bool _synchronizingSimplifiedToggles;
    private string? _brimTypeBeforeSimplifiedOff;

    [ObservableProperty]
    private bool _isSliceStatusNotificationMinimized;

    /// <summary>
    /// Changing IsWorkspaceLoading also raises PropertyChanged for
    /// IsSliceStatusNotificationActuallyVisible, so that computed property is re-read whenever
    /// loading starts or stops.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSliceStatusNotificationActuallyVisible))]
    private bool _isWorkspaceLoading;

    [ObservableProperty]
    private double _workspaceLoadingProgress;

    [ObservableProperty]
    private bool _isWorkspaceLoadingCancelling;

    /// <summary>
    /// Load bookkeeping is kept in plain fields: a UI-thread timer, a long for the last progress
    /// value, the last stage name (starting empty) and a presenting flag. None of these raises
    /// notifications.
    /// </summary>
    private DispatcherTimer? _workspaceLoadElapsedTimer;
    private long _lastWorkspaceProgressTicks;
    private string _lastWorkspaceReportedStage = string.Empty;
    private bool _workspaceLoadPresenting;

    [ObservableProperty]
    private bool _isLanDiscoveryBusy;

    [ObservableProperty]
    private bool _isGalleryBusy;

    [ObservableProperty]
    private DiscoveredPrinter? _selectedDiscoveredPrinter;

    [ObservableProperty]
    private ManagedPrinterDevice? _selectedManagedPrinter;

    [ObservableProperty]
    private PrinterDeviceCandidate? _selectedLocalDeviceCandidate;

    [ObservableProperty]
    private int _managedConnectionPreferenceIndex;

    [ObservableProperty]
    private bool _isManagedPrinterMutationBusy;

    [ObservableProperty]
    private SerialPortCandidate? _selectedSerialPort;

    [ObservableProperty]
    private BlePeripheralCandidate? _selectedBlePeripheral;

    [ObservableProperty]
    private PrintDispatchTarget? _lockedPrintTarget;

    [ObservableProperty]
    private bool _isWpcpLocalAccessVisible;

    [ObservableProperty]
    private bool _isWpcpPrivateMode;

    [ObservableProperty]
    private bool _isWpcpLocalAccessBusy;

    [ObservableProperty]
    private double _deviceRuntimeProgressPercent;

    [ObservableProperty]
    private bool _isDeviceRuntimeAvailable;

    [ObservableProperty]
    private bool _isPrinterConnectionConfirmed;

    [ObservableProperty]
    private bool _isAutomaticPrinterConnecting;

    [ObservableProperty]
    private DeviceFileListItem? _selectedDeviceFile;

    [ObservableProperty]
    private bool _isDeviceFileOperationBusy;

    [ObservableProperty]
    private bool _isDeviceFileDeleteConfirmationOpen;

    [ObservableProperty]
    private bool _isDeviceFileDeleteDialogBusy;

    [ObservableProperty]
    private bool _isDeviceFileDeleteProgressVisible;

    [ObservableProperty]
    private double _deviceFileDeleteProgressPercent;

    [ObservableProperty]
    private bool _isDeviceFileDeleteConfirmationReady;

    [ObservableProperty]
    private bool _isDeviceFileFeedbackVisible;

    [ObservableProperty]
    private bool _isDeviceManagementBusy;

    /// <summary>
    /// The three device draft toggles are separate bool properties, so changing one leaves
    /// _lastDeviceSettingsSnapshot below untouched.
    /// </summary>
    [ObservableProperty]
    private bool _deviceWorkLightDraft;

    [ObservableProperty]
    private bool _deviceQuietPrintingDraft;

    [ObservableProperty]
    private bool _deviceRunoutDetectionDraft;

    [ObservableProperty]
    private PrinterDeviceLogEntry? _selectedDeviceLog;

    /// <summary>
    /// Device file paging: _nextDeviceFilePage starts at 0 and _hasMoreDeviceFiles at false.
    /// </summary>
    private PrinterDeviceSettingsSnapshot? _lastDeviceSettingsSnapshot;
    private int _nextDeviceFilePage;
    private bool _hasMoreDeviceFiles;

    [ObservableProperty]
    private bool _isStopPrinterConfirmationOpen;

    [ObservableProperty]
    private bool _isArtifactReady;

    [ObservableProperty]
    private bool _isArtifactStale;

    [ObservableProperty]
    private bool _isPreviewReviewed;

    [ObservableProperty]
    private bool _isBatchSlicing;

    [ObservableProperty]
    private PlateBatchSliceItem? _selectedPlateBatchSliceResult;

    [ObservableProperty]
    private GCodePreviewDocument? _previewDocument;

    [ObservableProperty]
    private GCodePreviewLayer? _currentPreviewLayer;

    /// <summary>
    /// Travel, retraction and seam display start true, so the preview toggles bind as on at
    /// construction.
    /// </summary>
    [ObservableProperty]
    private bool _showTravel = true;

    [ObservableProperty]
    private bool _showRetractions = true;

    [ObservableProperty]
    private bool _showSeams = true;

    [ObservableProperty]
    private bool _isPreviewClipEnabled;

    /// <summary>
    /// Clip defaults are normal Y at 1, normal Z at 0 and an offset of 1000, with clipping itself
    /// off through IsPreviewClipEnabled.
    /// </summary>
    [ObservableProperty]
    private double _previewClipNormalY = 1;

    [ObservableProperty]
    private double _previewClipNormalZ;

    [ObservableProperty]
    private double _previewClipOffset = 1000;

    [ObservableProperty]
    private bool _isPreviewPlaybackRunning;

    [ObservableProperty]
    private int _previewColorModeIndex;

    /// <summary>
    /// The legend fields are plain, so updating them raises no notification. _previewLegendHasData
    /// records whether the minimum and maximum hold data, because 0 and 0 are also valid doubles.
    /// </summary>
    private bool _previewLegendHasData;
    private double _previewLegendMinimum;
    private double _previewLegendMaximum;

    [ObservableProperty]
    private bool _isSendDialogOpen;

    /// <summary>
    /// Starts explicitly at SendDialogPhase.Compose instead of relying on the enum default.
    /// </summary>
    [ObservableProperty]
    private SendDialogPhase _sendDialogPhase = SendDialogPhase.Compose;

    [ObservableProperty]
    private bool _isSendTechnicalDetailsVisible;

    [ObservableProperty]
    private bool _hasSendBlockingChecks;

    [ObservableProperty]
    private bool _hasSendWarningChecks;

    [ObservableProperty]
    private bool _isSaveToQueueSelected;

    [ObservableProperty]
    private bool _isQueueSaveCompleted;

    [ObservableProperty]
    private bool _isQueueJobSendFlow;

    [ObservableProperty]
    private bool _isExternalArtifactSendFlow;

    [ObservableProperty]
    private bool _isQueueDeleteConfirmationOpen;

    [ObservableProperty]
    private bool _canSelectSendOnly;

    [ObservableProperty]
    private bool _canCleanupRemoteUpload;

    /// <summary>
    /// Plain nullable string beside the observable CanCleanupRemoteUpload; assigning the path alone
    /// notifies no binding.
    /// </summary>
    private string? _recoverableRemoteUploadPath;

    [ObservableProperty]
    private bool _canStartPrint;

    /// <summary>
    /// Localized once at construction from SendDialog.SourceSelection.CurrentTargetFallback. The
    /// three presentation strings that follow start as string.Empty.
    /// </summary>
    private string _sendDialogTargetName =
        ControlLanguageSubscription.ResolveTexts()["SendDialog.SourceSelection.CurrentTargetFallback"];

    private string _sendPresentationArtifactMachine = string.Empty;

    private string _sendPresentationTargetMachine = string.Empty;

    private string _sendPresentationProtocol = string.Empty;

    [ObservableProperty]
    private bool _supportEnabled;

    [ObservableProperty]
    private bool _showModifiedSettingsOnly;

    [ObservableProperty]
    private bool _isDebugPresentationActive;

    /// <summary>
    /// In these debug snapshot groups, each Captured flag says whether the values after it were
    /// saved. Saved values such as false, 0, null or Empty look the same as fields never written.
    /// </summary>
    private bool _debugDeviceDocumentationSeeded;
    private PrinterDeviceLogEntry? _debugSelectedDeviceLogSnapshot;
    private LocalPrintJobRecord? _debugSelectedQueueJobSnapshot;
    private LocalPrintJobRecord? _debugSelectedHistoryJobSnapshot;
    private ManagedPrinterDevice? _debugSelectedManagedPrinterSnapshot;
    private ManagedPrinterDevice? _debugCurrentManagedPrinter;
    private bool _debugPrinterConnectionConfirmedSnapshot;
    private int _debugNextDeviceFilePageSnapshot;
    private bool _debugHasMoreDeviceFilesSnapshot;
    private bool _debugDesktopUpdateSnapshotCaptured;
    private bool _debugDesktopUpdateBusySnapshot;
    private bool _debugDesktopUpdateAvailableSnapshot;
    private DesktopDisplayMessage _debugDesktopUpdateStatusSnapshot = DesktopDisplayMessage.Empty;
    private DesktopUpdateCheckResult? _debugDesktopUpdateResultSnapshot;
    private bool _debugAccountRuntimeSnapshotCaptured;
    private DesktopDisplayMessage _debugAccountRuntimeMessageSnapshot = DesktopDisplayMessage.Empty;
    private PpLoginNoticeKind _debugAccountRuntimeNoticeSnapshot;
    private bool _debugAccountRuntimeBusySnapshot;
    private bool _debugApplicationSettingsStatusSnapshotCaptured;
    private DesktopDisplayMessage _debugApplicationSettingsStatusSnapshot = DesktopDisplayMessage.Empty;
    /// <summary>
    /// The slicing paint group has its own captured and active flags, separate from the print
    /// preparation group below, so one group's state does not depend on the other's.
    /// </summary>
    private bool _debugSlicingPaintSnapshotCaptured;
    private bool _isDebugSlicingPaintPresentationActive;
    private WorkspaceGizmoMode _debugSlicingPaintGizmoModeSnapshot;
    private bool _debugSlicingPaintVerticalOnlySnapshot;
    private bool _debugSlicingPaintHorizontalOnlySnapshot;
    private double _debugSlicingPaintSectionViewSnapshot;
    private bool _debugSlicingPaintPrepareModeSnapshot;
    private bool _debugSlicingPaintPreviewModeSnapshot;
    private bool _debugSlicingPaintSimpleModeSnapshot;
    private bool _debugSlicingPaintProfessionalModeSnapshot;
    private bool _debugPrintPreparationSnapshotCaptured;
    private bool _isDebugPrintPreparationPresentationActive;
    private bool _debugPrintPreparationPrepareModeSnapshot;
    private bool _debugPrintPreparationPreviewModeSnapshot;
    private bool _debugPrintPreparationSimpleModeSnapshot;
    private bool _debugPrintPreparationProfessionalModeSnapshot;

    [ObservableProperty]
    private bool _isTemplateStylePickerOpen;

    /// <summary>
    /// Changing TemplateStyleFamily also raises PropertyChanged for TemplateStylePickerTitle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemplateStylePickerTitle))]
    private DesignTemplateDefinition? _templateStyleFamily;

    [ObservableProperty]
    private PpTabItem? _selectedTemplateStyleUsage;

    [ObservableProperty]
    private bool _isDesignEditorOpen;

    [ObservableProperty]
    private bool _isModelingTaskActive;

    [ObservableProperty]
    private bool _hasResumableModelingTask;

    /// <summary>
    /// Changing IsModelingTaskNoticeDismissed also raises PropertyChanged for
    /// IsModelingTaskNoticeVisible.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsModelingTaskNoticeVisible))]
    private bool _isModelingTaskNoticeDismissed;

    [ObservableProperty]
    private bool _hasDesignCatalogNotice;

    /// <summary>
    /// Each background activity gets its own CancellationTokenSource, null when none is held.
    /// CancellationTokenSource implements IDisposable, so each instance holds resources until it is
    /// disposed.
    /// </summary>
    private CancellationTokenSource? _modelingTaskCancellation;
    private CancellationTokenSource? _designTemplatePreviewImageCancellation;
    private CancellationTokenSource? _onlineTemplateResourceCancellation;
    private CancellationTokenSource? _onlineTemplatePhotoPreviewCancellation;
    /// <summary>
    /// An int like the operation flags above, a type that Interlocked can update atomically.
    /// </summary>
    private int _designCatalogRefreshAttempted;
    private bool _lastOnlineTemplateVisibility;
    private bool _isOnlineTemplateCatalogReady;
    private bool _isOnlineTemplateWizardOpen;
    private int _onlineTemplateWizardStep;
    private bool _isOnlineTemplateResourceBusy;
    private bool _hasOnlineTemplateResourceError;
    /// <summary>
    /// Avalonia Bitmap instances hold decoded image data and implement IDisposable. These three
    /// fields start null.
    /// </summary>
    private Bitmap? _onlineTemplateCoverImage;
    private Bitmap? _onlineTemplateDrawImage;
    private Bitmap? _onlineTemplatePhotoPreviewImage;
    private OnlineTemplatePreviewScene? _onlineTemplateRealtimeScene;
    private bool _onlineTemplateHasUserSketch;
    private DesignTemplateDefinition? _templateReeditTemplate;
    private bool _openingTemplateReeditDialog;
    private string? _designCatalogStatusKey;
    private DebugModelingTaskPresentationSnapshot? _debugModelingTaskPresentationSnapshot;
    private bool _isDebugModelingTaskPresentationActive;
    private WpcpV2FaultSnapshot? _deviceFaults;
    private WpcpV2StorageCheck? _deviceStorageCheck;
    private WpcpV2DownloadResult? _deviceDownload;
    private DesktopDisplayMessage _deviceFileFeedbackMessage = DesktopDisplayMessage.Empty;
    private PrinterRuntimeSnapshot? _lastDeviceRuntimeSnapshot;
    private PrinterEndstopSnapshot? _lastDeviceEndstopSnapshot;
    private PpTabItem? _defaultCadEditorModeOption;
    private IReadOnlyList<PpTabItem>? _defaultCadEditorModeOptions;
    private string? _selectedFailureDiagnosisId;

    [ObservableProperty]
    private bool _isFailureDiagnosisOpen;

    [ObservableProperty]
    private bool _isFailureDiagnosisSuggestionVisible;

    /// <summary>
    /// The uint operation id cannot hold negative values. The filament confirmation deadline after
    /// it starts at MinValue, like the other deadlines.
    /// </summary>
    private uint _activePrinterFilamentOperationId;
    private DateTimeOffset _printerFilamentConfirmationExpiresAt = DateTimeOffset.MinValue;

    [ObservableProperty]
    private PrinterFilamentActionOption? _selectedPrinterFilamentAction;

    [ObservableProperty]
    private PrinterFilamentMaterialOption? _selectedPrinterFilamentMaterial;

    [ObservableProperty]
    private bool _isPrinterFilamentOperationBusy;

    [ObservableProperty]
    private bool _isPrinterFilamentConfirmationPending;

    private PrinterFirmwareCheckContext? _printerFirmwareContext;
    private FirmwareUpdateRequest? _activePrinterFirmwareRequest;
    /// <summary>
    /// FirmwareChannel? keeps null apart from every channel value, so no channel has to be reserved
    /// to mean none pending.
    /// </summary>
    private FirmwareChannel? _pendingPrinterFirmwareChannel;
    private DateTimeOffset _printerFirmwareConfirmationExpiresAt = DateTimeOffset.MinValue;
    private CancellationTokenSource? _printerFirmwareOperationCancellation;

    [ObservableProperty]
    private bool _isPrinterFirmwareOperationBusy;

    /// <summary>
    /// This group of gallery, modifier, array editor and mode state is held in plain fields, so
    /// assigning them raises no notifications.
    /// </summary>
    private DesktopGalleryCardViewModel[]? _fourthGalleryItems;
    private DesktopGalleryCardViewModel? _fourthSelectedGalleryItem;
    private bool _fourthGalleryDetailMode;
    private bool _fourthGalleryThemeMode;
    private bool _fourthGalleryBusy;
    private WorkspaceModifierSnapshot[]? _fourthModifiers;
    private bool _fourthArrayEditorOpen;
    private bool _fourthPrepareMode;
    private bool _fourthPreviewMode;
    private SliceResult? _originalGCodeSliceResult;
    /// <summary>
    /// bool? has three states, null, true and false, so an unknown answer stays distinct from
    /// false.
    /// </summary>
    private bool? _previewHasHeatedBed;

    [ObservableProperty]
    private bool _isGCodeEditorOpen;

    [ObservableProperty]
    private bool _isGCodeEditApplying;

    [ObservableProperty]
    private bool _isGCodeExporting;

    private bool _restoringHeightColorChange;
    private bool _heightColorChangeEditedSinceSlice;

    [ObservableProperty]
    private bool _isNavigationCollapsed;

    /// <summary>
    /// Live camera state: the session, a long generation counter, a status message starting Empty,
    /// two WriteableBitmaps named front and back, the pending frame size, and an int render flag
    /// that Interlocked can update atomically.
    /// </summary>
    private LanCameraLiveSession? _liveCameraSession;
    private long _liveCameraGeneration;
    private DesktopDisplayMessage _liveCameraStatusMessage = DesktopDisplayMessage.Empty;
    private WriteableBitmap? _liveCameraFrontBuffer;
    private WriteableBitmap? _liveCameraBackBuffer;
    private int _liveCameraPendingWidth;
    private int _liveCameraPendingHeight;
    private int _liveCameraRenderPending;

    [ObservableProperty]
    private bool _isDeviceLiveCameraOpen;

    private int? _languageGalleryCategoryId;
    private string? _loadedAcademyLanguage;
    private bool _refreshingTemplatePresentation;
    /// <summary>
    /// Private const of 250000, inlined wherever it is used. The name ties it to high-density
    /// meshes by triangle count.
    /// </summary>
    private const int HighDensityMeshTriangleThreshold = 250000;
    private WorkspaceMeshOptimizationCandidate? _meshOptimizationCandidate;
    private CancellationTokenSource? _meshOptimizationCancellation;
    private CancellationTokenSource? _meshDiagnosisCancellation;
    /// <summary>
    /// Stopwatch measures elapsed time from a high-resolution monotonic counter rather than the
    /// wall clock. The field stays null until one is created.
    /// </summary>
    private Stopwatch? _meshDiagnosisStopwatch;

    [ObservableProperty]
    private bool _isMeshOptimizationOpen;

    [ObservableProperty]
    private bool _isMeshOptimizationRunning;

    [ObservableProperty]
    private bool _hasMeshOptimizationError;

    [ObservableProperty]
    private bool _isMeshDiagnosisRunning;

    [ObservableProperty]
    private double _meshDiagnosisProgress;

    [ObservableProperty]
    private bool _hasMeshDiagnosisResult;

    [ObservableProperty]
    private bool _hasMeshDiagnosisIssues;

    [ObservableProperty]
    private bool _isMeshRepairRunning;

    [ObservableProperty]
    private bool _hasMeshRepairError;

    private NumericDraftRegistry? _numericEdits;
    private ModelWorkspaceSnapshot? _numericTransformPreview;
    private DebugOnlineTemplatePresentationSnapshot? _debugOnlineTemplatePresentationSnapshot;
    private bool _isDebugOnlineTemplateRuntimePresentationActive;
    private DesktopDisplayMessage _debugParameterPresetStatusMessageSnapshot = DesktopDisplayMessage.Empty;
    private bool _startupPrinterSelectionOverridden;
    private bool _applyingConnectedPrinterSelection;
    private CancellationTokenSource? _printerConnectionCancellation;
    private string? _connectingPrinterStableId;
    private long _sendPreflightVersion;

    [ObservableProperty]
    private bool _isPrinterConnecting;

    private long _printerParameterGeneration;
    private bool _printerParametersLoaded;

    [ObservableProperty]
    private bool _isPrinterParameterBusy;

    /// <summary>
    /// Private const of 300; read as milliseconds, it is 0.3 seconds.
    /// </summary>
    private const int PrintPreparationDebounceMilliseconds = 300;
    private CancellationTokenSource? _printPreparationCheckCancellation;
    private QuickPrintGeometryAnalysis? _printPreparationGeometry;
    private bool _isPrintPreparationChecking;
    private bool _isPrintPreparationAdjusting;
    private WorkspaceValidationResult? _lastWorkspaceValidation;
    private ResourceBudgetException? _printPreparationResourceFailure;
    private WorkspaceValidationIdentity _scheduledValidationIdentity;
    private WorkspaceCheckStatus _workspaceCheckStatus;
    /// <summary>
    /// Profile model paging uses an int page index, long fetched and server-total counts, and
    /// separate int generations for models and for the account.
    /// </summary>
    private int _profileModelPageIndex;
    private long _profileModelFetchedCount;
    private long _profileModelServerTotal;
    private bool _profileModelLastPageHadItems;
    private int _profileModelGeneration;
    private int _profileAccountGeneration;

    private QuickPrintGeometryAnalysis? _quickPrintGeometry;
    /// <summary>
    /// A bool next to the nullable _quickPrintGeometry result expresses a state that a null result
    /// alone cannot: a null result with this flag set differs from a null result with it clear.
    /// </summary>
    private bool _quickPrintGeometryFailed;
    private QuickPrintPrinterCandidate? _selectedQuickPrintPrinter;
    private bool _isQuickPrintChecking;
    private bool _quickPrintUseBundledSample;
    private long _quickPrintAnalysisRuns;
    private long _printDispatchCalls;
    /// <summary>
    /// A nullable delegate that takes a CancellationToken and returns the geometry analysis; null
    /// means no debug analysis is set.
    /// </summary>
    private Func<CancellationToken, Task<QuickPrintGeometryAnalysis>>? _debugQuickPrintAnalysis;
    private bool _quickPrintSuspended;
    private bool _quickPrintSlicingHost;
    private string? _quickPrintSubmittedJobId;
    private string? _quickPrintSubmittedDeviceId;
    private LocalPrintJobRecord? _quickPrintSubmittedJob;
    private bool _quickPrintCloseBlocked;

    [ObservableProperty]
    private bool _isClosePreparationRunning;

    /// <summary>
    /// A long revision number, 0 at construction, beside the unsaved-settings flag and the nullable
    /// automatic project path.
    /// </summary>
    private long _lastSavedWorkspaceRevision;
    private bool _hasUnsavedSlicingProjectSettings;
    private string? _automaticWorkspaceProjectPath;
    private bool _hasAttemptedAutomaticRecentSlicingProjectOpen;
    private CancellationTokenSource? _slicingOperationCancellation;
    private Stopwatch? _slicingOperationStopwatch;
    private DispatcherTimer? _slicingOperationElapsedTimer;
    /// <summary>
    /// TimeSpan fields default to TimeSpan.Zero, so elapsed slicing time reads zero until assigned;
    /// the Stopwatch and timer above stay null until created.
    /// </summary>
    private TimeSpan _slicingOperationElapsed;

    [ObservableProperty]
    private bool _isSlicingOperationRunning;
    private bool _isExplicitStatusFailure;
    private DesktopDisplayMessage _timelapseDownloadMessage = DesktopDisplayMessage.Empty;
    private DesktopDisplayMessage _timelapseDeleteConfirmationMessage = DesktopDisplayMessage.Empty;
    /// <summary>
    /// A long generation and a loaded flag for timelapse videos, followed by a download token
    /// source and the pending delete item, each null when absent.
    /// </summary>
    private long _timelapseGeneration;
    private bool _timelapseVideosLoaded;
    private CancellationTokenSource? _timelapseDownloadCancellation;
    private TimelapseVideoItemViewModel? _pendingTimelapseDelete;

    [ObservableProperty]
    private bool _isTimelapseBusy;

    [ObservableProperty]
    private bool _isTimelapseDownloading;

    /// <summary>
    /// Starts explicitly at PpNoticeKind.Info rather than the enum default.
    /// </summary>
    [ObservableProperty]
    private PpNoticeKind _timelapseStatusKind = PpNoticeKind.Info;

    [ObservableProperty]
    private bool _isTimelapseDeleteBusy;

    [ObservableProperty]
    private Tina2cWifiNetwork? _selectedTina2cWifiNetwork;

    [ObservableProperty]
    private bool _isTina2cProvisioningBusy;

    [ObservableProperty]
    private bool _isTina2cProvisioningSucceeded;
    private WorkspaceRotationGuideEventArgs? _workspaceRotationGuide;
    /// <summary>
    /// int? owner, null when no owner is recorded, paired with a CancellationTokenSource named as a
    /// lease.
    /// </summary>
    private int? _updateActivationOwner;
    private CancellationTokenSource? _updateActivationLease;

    [ObservableProperty]
    private bool _isDesktopUpdateBusy;

    [ObservableProperty]
    private bool _hasDesktopUpdateAvailable;
    private DesktopUpdateCheckResult? _lastDesktopUpdateCheckResult;
    private Task? _automaticUpdateTask;
    /// <summary>
    /// The dismissed and available update strings start as string.Empty, so neither is ever null;
    /// the upgrade progress double starts at 0.
    /// </summary>
    private string _dismissedDesktopUpdate = string.Empty;
    private string _availableDesktopUpdate = string.Empty;
    private string _availableDesktopUpdateVersion = string.Empty;
    private double _desktopUpgradeProgress;
    private bool _desktopUpgradeFailed;
    private UsbPrintControl? _usbPrintControl;
    /// <summary>
    /// With no initializer, this holds default(DateTimeOffset), which equals
    /// DateTimeOffset.MinValue, until a start time is stored.
    /// </summary>
    private DateTimeOffset _usbPrintStarted;

    [ObservableProperty]
    private bool _isUsbPrintActive;

    [ObservableProperty]
    private bool _hasUsbPrintJob;

    [ObservableProperty]
    private bool _isUsbPrintDetailsOpen;

    [ObservableProperty]
    private bool _isUsbStopConfirmationOpen;

    [ObservableProperty]
    private bool _isUsbCloseBlocked;

    [ObservableProperty]
    private double _usbPrintPercent;

    /// <summary>
    /// A nullable GCodePreviewDocument held apart from the observable PreviewDocument, so assigning
    /// it raises no PropertyChanged.
    /// </summary>
    private GCodePreviewDocument? _externalReadOnlyPreview;
}
