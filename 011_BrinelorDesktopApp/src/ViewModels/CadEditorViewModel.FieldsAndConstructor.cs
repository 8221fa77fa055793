/*
 * Holds the CAD editor view model's state and builds it. It has fields and bound collections for
 * actual-dimension measurement, the assembly panel, the B-rep tools and output checks, and for a
 * long run of parametric templates, followed by the constructor. Most templates repeat one field
 * layout: a generator built on the static DeskPlateKernel, an ordinal map of role names to object
 * ids, queued steps, deferred drafts, evaluation and fix tasks that start completed, a suite
 * header, named block view models, a view mode and sometimes a section cache. The constructor
 * stores its dependencies, subscribes to SessionChanged, installs the readiness and freeze-block
 * chains on the session, then initialises the reference workspace, refreshes the object tree and
 * selects the first editor mode, in that order. Fields marked [ObservableProperty] notify the view
 * only when written through their generated properties; plain fields and get-only collections
 * raise nothing when assigned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.BagClip;
using TorviNia.Geometry.Templates.BearingHousing;
using TorviNia.Geometry.Templates.Bushing;
using TorviNia.Geometry.Templates.CableOrganizer;
using TorviNia.Geometry.Templates.CableWinder;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.DeskTray;
using TorviNia.Geometry.Templates.DeviceStand;
using TorviNia.Geometry.Templates.DoorSign;
using TorviNia.Geometry.Templates.FlowerFrog;
using TorviNia.Geometry.Templates.HeadphoneStand;
using TorviNia.Geometry.Templates.HolidayPendant;
using TorviNia.Geometry.Templates.KnobPull;
using TorviNia.Geometry.Templates.LiddedBox;
using TorviNia.Geometry.Templates.LightHook;
using TorviNia.Geometry.Templates.PatternCoaster;
using TorviNia.Geometry.Templates.PenHolder;
using TorviNia.Geometry.Templates.PhotoPlaque;
using TorviNia.Geometry.Templates.PictureFrame;
using TorviNia.Geometry.Templates.PlantClip;
using TorviNia.Geometry.Templates.Planter;
using TorviNia.Geometry.Templates.PlantLabel;
using TorviNia.Geometry.Templates.ShimWedge;
using TorviNia.Geometry.Templates.SoapDish;
using TorviNia.Geometry.Templates.SplitCollar;
using TorviNia.Geometry.Templates.SpongeRack;
using TorviNia.Geometry.Templates.StorageBox;
using TorviNia.Geometry.Templates.StorageLabel;
using TorviNia.Geometry.Templates.ToothbrushRack;
using TorviNia.Geometry.Templates.TubeCap;
using TorviNia.HostContracts;
using TorviNia.Importing;
using TorviNia.Native.Manifold;
using Avalonia.Input;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Objects whose actual dimensions are currently measured; the results are stored by object id
    /// in _actualDimensions.
    /// </summary>
    private CadObject[] _actualDimensionSources = Array.Empty<CadObject>();
    /// <summary>
    /// Not readonly, so the whole map can be swapped for a new one rather than edited in place. It
    /// starts empty, so a lookup for any object id fails until a measurement has stored a result
    /// for it.
    /// </summary>
    private Dictionary<Guid, DesktopCadObjectDimensions> _actualDimensions = new();
    /// <summary>
    /// A completed task means no measurement is running. Callers can await it without a null check.
    /// </summary>
    private Task _actualDimensionTask = Task.CompletedTask;
    /// <summary>
    /// Follows the same completed-task convention as the dimension task. A numeric preview can
    /// therefore be awaited or chained before any preview has been started, and the field is never
    /// null.
    /// </summary>
    private Task _actualNumericPreviewTask = Task.CompletedTask;

    /// <summary>
    /// This collection and the ones below are get-only, so the view binds to one fixed instance for
    /// the view model's lifetime. Updates must clear, add or remove items in place; there is no
    /// setter to swap in a new collection.
    /// </summary>
    public ObservableCollection<NativeChoice<CadAdvancedGeometryKind>> AdvancedCommands { get; } = new();
    public ObservableCollection<CadAdvancedParameterItem> AdvancedParameters { get; } = new();
    public ObservableCollection<CadAdvancedAssetSlot> AdvancedAssetSlots { get; } = new();
    /// <summary>
    /// A plain read-only list, not an observable collection, so changing it raises no notification;
    /// it starts as an empty array rather than null, so callers can enumerate it at once.
    /// </summary>
    private IReadOnlyList<CadProceduralInputAsset> _advancedAvailableAssets = Array.Empty<CadProceduralInputAsset>();

    /// <summary>
    /// The CommunityToolkit source generator turns this field into an AdvancedPreflightMessage
    /// property that raises PropertyChanged. Writing the field directly bypasses that notification,
    /// so the view would keep showing the old text.
    /// </summary>
    [ObservableProperty]
    private string _advancedPreflightMessage = string.Empty;

    [ObservableProperty]
    private string _assemblyName = string.Empty;

    [ObservableProperty]
    private string _assemblyError = "";

    /// <summary>
    /// IReadOnlyList gives no per-item notifications, so a new part list must be assigned as a
    /// whole through the generated AssemblyParts property for the view to see it.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<AssemblyPartChoice> _assemblyParts = Array.Empty<AssemblyPartChoice>();

    /// <summary>
    /// Every CadPartPurpose value is listed in declaration order. Adding an enum member makes it
    /// appear here automatically.
    /// </summary>
    public IReadOnlyList<CadPartPurpose> AssemblyPurposes { get; } = Enum.GetValues<CadPartPurpose>();
    /// <summary>
    /// Holds ids of assembly parts. It starts empty and is readonly, so entries are added and
    /// removed in place and no part id is present at construction.
    /// </summary>
    private readonly HashSet<Guid> _collapsedAssemblyParts = new();

    [ObservableProperty]
    private IReadOnlyList<AssemblyStepChoice> _assemblySteps = Array.Empty<AssemblyStepChoice>();

    /// <summary>
    /// Measures elapsed time of assembly playback independently of frame rate. The clock is created
    /// stopped.
    /// </summary>
    private readonly Stopwatch _assemblyPlaybackClock = new();
    private IReadOnlyList<CadTopologySelectionVisual> _assemblyFaceVisuals = Array.Empty<CadTopologySelectionVisual>();
    /// <summary>
    /// Nullable, unlike _assemblyParts, so a null value can be told apart from an empty list of
    /// visible parts.
    /// </summary>
    private IReadOnlyList<AssemblyPartChoice>? _visibleAssemblyParts;
    /// <summary>
    /// Avalonia's DispatcherTimer raises its ticks on the UI dispatcher thread. The field stays
    /// null until a timer is assigned, so code touching it must handle null.
    /// </summary>
    private Avalonia.Threading.DispatcherTimer? _assemblyPlayback;
    /// <summary>
    /// An int that starts at 0. No playback direction is set at construction.
    /// </summary>
    private int _assemblyPlaybackDirection;
    private double _assemblyPlaybackOrigin;
    private CadDocument? _assemblyShapeBaseline;
    private bool _assemblyShapeCopyConfirmed;
    private CadDocument? _assemblyFaceSource;
    private Guid? _assemblyFacePart;
    /// <summary>
    /// A null value means no cancellation source is held. Code that cancels must check for null
    /// before calling Cancel.
    /// </summary>
    private CancellationTokenSource? _assemblyImageCancellation;
    private string? _assemblyImagePublishedPath;
    private CancellationTokenSource? _assemblyInspectionCancellation;
    /// <summary>
    /// The cached geometry is stored together with the project id and revision it belongs to. A
    /// later request can compare both values before reusing the parts instead of trusting a stale
    /// mesh list.
    /// </summary>
    private (Guid ProjectId, long Revision, IReadOnlyList<DesktopAssemblyPartMesh> Parts)? _assemblyInspectionGeometry;
    /// <summary>
    /// Same project and revision pair as the cached geometry, but without parts. Comparing the two
    /// tuples shows whether the held geometry matches this source.
    /// </summary>
    private (Guid ProjectId, long Revision)? _assemblyInspectionSource;
    private Guid? _assemblyInspectionProject;
    private long? _assemblyInspectionRevision;
    private bool _assemblyInspectionHooked;
    private string _assemblyLastPreviewFailureDetail = "";
    private CancellationTokenSource? _assemblyMeasureCancellation;
    /// <summary>
    /// Face frames and names are keyed by the same topology binding, so both maps must be filled
    /// and cleared together for a face to resolve.
    /// </summary>
    private readonly Dictionary<CadTopologySelectionBinding, CadRigidPose> _assemblyFaceFrames = new();
    /// <summary>
    /// A list, so indexes keep insertion order and may repeat; it is readonly and is cleared or
    /// refilled in place.
    /// </summary>
    private readonly List<FaceSpatialIndex> _assemblyFaceIndexes = new();
    private readonly Dictionary<CadTopologySelectionBinding, string> _assemblyFaceNames = new();
    /// <summary>
    /// Starts as an empty string, not null, so it can be shown or compared without a null check.
    /// </summary>
    private string _assemblyAnchorDraftDescription = "";

    [ObservableProperty]
    private string _assemblyViewName = string.Empty;

    /// <summary>
    /// The default proximity threshold is 0.05, in the model's length unit. Pairs closer than this
    /// count as near during inspection.
    /// </summary>
    [ObservableProperty]
    private double _assemblyNearDistance = 0.05;

    /// <summary>
    /// As with the other IReadOnlyList observables, new rows must be assigned as a whole list
    /// through the generated property for the inspection table to refresh.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<AssemblyPairRow> _assemblyInspectionRows = Array.Empty<AssemblyPairRow>();

    [ObservableProperty]
    private double _assemblySectionMaximum = 200d;

    /// <summary>
    /// The measurement targets start as an empty array, so enumerating them before a selection does
    /// nothing rather than throwing.
    /// </summary>
    private IReadOnlyList<AssemblyPartChoice> _assemblyMeasureTargets = Array.Empty<AssemblyPartChoice>();
    /// <summary>
    /// DesktopDisplayMessage.Resource fields hold a resource key, while Raw fields below hold
    /// literal text. Each status here starts from its own initial resource key until later code
    /// replaces it.
    /// </summary>
    private DesktopDisplayMessage _assemblyPartMeasurementMessage = DesktopDisplayMessage.Resource("Design.Assembly.Inspection.MeasureInitial");
    private DesktopDisplayMessage _assemblyInspectionSummaryMessage = DesktopDisplayMessage.Resource("Design.Assembly.Ui.Status.InspectionSummaryInitial");
    private DesktopDisplayMessage _assemblyImageStatusMessage = DesktopDisplayMessage.Resource("Design.Assembly.Ui.Status.ImageStatusInitial");
    private DesktopDisplayMessage _assemblyOutputSummaryMessage = DesktopDisplayMessage.Resource("Design.Assembly.Ui.Status.OutputSummaryInitial");
    private DesktopDisplayMessage _assemblyMeasurementMessage = DesktopDisplayMessage.Resource("Design.Assembly.Ui.Status.MeasurementInitial");
    private DesktopDisplayMessage _assemblyBatchRegistrationSummaryMessage = DesktopDisplayMessage.Resource("Design.Assembly.Ui.Status.BatchRegistrationSummaryInitial");
    /// <summary>
    /// The registration and placement messages start as empty literal text rather than a resource
    /// key.
    /// </summary>
    private DesktopDisplayMessage _assemblyRegistrationSummaryMessage = DesktopDisplayMessage.Raw(string.Empty);
    private DesktopDisplayMessage _assemblyPlacementStatusMessage = DesktopDisplayMessage.Raw(string.Empty);
    private DesktopDisplayMessage _assemblyPlacementOrigin = DesktopDisplayMessage.Raw("");

    /// <summary>
    /// Defaults to true through the generated AssemblyOpposedAxes property, so a fresh form starts
    /// with this option on.
    /// </summary>
    [ObservableProperty]
    private bool _assemblyOpposedAxes = true;

    /// <summary>
    /// The first six fields are lengths in millimetres. The last three have no unit and default to
    /// the vector (0, 0, 1), so an untouched form starts with a unit vector along Z rather than a
    /// zero vector.
    /// </summary>
    public IReadOnlyList<AssemblyNumberField> AssemblyMeasurementValues { get; } =
    [
        new AssemblyNumberField("MAX", "Design.Assembly.Ui.Field.AssemblyMeasurement.MAX.5", "mm", 0d),
        new AssemblyNumberField("MAY", "Design.Assembly.Ui.Field.AssemblyMeasurement.MAY.5", "mm", 0d),
        new AssemblyNumberField("MAZ", "Design.Assembly.Ui.Field.AssemblyMeasurement.MAZ.5", "mm", 0d),
        new AssemblyNumberField("MBX", "Design.Assembly.Ui.Field.AssemblyMeasurement.MBX.5", "mm", 0d),
        new AssemblyNumberField("MBY", "Design.Assembly.Ui.Field.AssemblyMeasurement.MBY.5", "mm", 0d),
        new AssemblyNumberField("MBZ", "Design.Assembly.Ui.Field.AssemblyMeasurement.MBZ.5", "mm", 0d),
        new AssemblyNumberField("MNX", "Design.Assembly.Ui.Field.AssemblyMeasurement.MNX.10", "", 0d),
        new AssemblyNumberField("MNY", "Design.Assembly.Ui.Field.AssemblyMeasurement.MNY.10", "", 0d),
        new AssemblyNumberField("MNZ", "Design.Assembly.Ui.Field.AssemblyMeasurement.MNZ.10", "", 1d),
    ];

    /// <summary>
    /// Batches start as an empty array; assign a whole new list through the generated property to
    /// update the view.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<AssemblyBatchChoice> _assemblyBatches = Array.Empty<AssemblyBatchChoice>();

    /// <summary>
    /// Positions are in millimetres and rotations in degrees, all starting at zero, which leaves
    /// the placement unchanged.
    /// </summary>
    public IReadOnlyList<AssemblyNumberField> AssemblyPrintValues { get; } =
    [
        new AssemblyNumberField("PX", "Design.Assembly.Ui.Field.AssemblyOutput.PX.4", "mm", 0d),
        new AssemblyNumberField("PY", "Design.Assembly.Ui.Field.AssemblyOutput.PY.4", "mm", 0d),
        new AssemblyNumberField("PZ", "Design.Assembly.Ui.Field.AssemblyOutput.PZ.4", "mm", 0d),
        new AssemblyNumberField("PRX", "Design.Assembly.Ui.Field.AssemblyOutput.PRX.5", "°", 0d),
        new AssemblyNumberField("PRY", "Design.Assembly.Ui.Field.AssemblyOutput.PRY.5", "°", 0d),
        new AssemblyNumberField("PRZ", "Design.Assembly.Ui.Field.AssemblyOutput.PRZ.5", "°", 0d),
    ];

    /// <summary>
    /// HashSet&lt;string&gt; with no comparer uses the default string equality, which is ordinal
    /// and case-sensitive, so conflict keys differing only in case count as different entries.
    /// </summary>
    private readonly HashSet<string> _assemblyMoveConflicts = new();

    /// <summary>
    /// The value fields shown for the current action start empty and are replaced as a whole list
    /// through the generated property.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<AssemblyNumberField> _assemblyValues = Array.Empty<AssemblyNumberField>();

    /// <summary>
    /// Each action id is appended to the same resource prefix to form its label key, e.g.
    /// "rotate-step" maps to "Design.Assembly.Ui.Action.rotate-step". A new action needs a matching
    /// resource entry under that prefix.
    /// </summary>
    public IReadOnlyList<AssemblyActionChoice> AssemblyActions { get; } =
    [
        new AssemblyActionChoice("move", "Design.Assembly.Ui.Action.move"),
        new AssemblyActionChoice("ground", "Design.Assembly.Ui.Action.ground"),
        new AssemblyActionChoice("free", "Design.Assembly.Ui.Action.free"),
        new AssemblyActionChoice("connect", "Design.Assembly.Ui.Action.connect"),
        new AssemblyActionChoice("disconnect", "Design.Assembly.Ui.Action.disconnect"),
        new AssemblyActionChoice("anchor", "Design.Assembly.Ui.Action.anchor"),
        new AssemblyActionChoice("mate", "Design.Assembly.Ui.Action.mate"),
        new AssemblyActionChoice("translate-step", "Design.Assembly.Ui.Action.translate-step"),
        new AssemblyActionChoice("rotate-step", "Design.Assembly.Ui.Action.rotate-step"),
    ];

    /// <summary>
    /// The header texts are looked up once, when this instance is created. The tab titles keep the
    /// language that was active at that moment.
    /// </summary>
    public IReadOnlyList<PpTabItem> AssemblySections { get; } =
    [
        new PpTabItem(ControlLanguageSubscription.ResolveTexts()["Design.Assembly.Ui.Parts"], null, true, "Design.Assembly.Tab.Parts", "parts"),
        new PpTabItem(ControlLanguageSubscription.ResolveTexts()["Design.Assembly.Ui.Display"], null, true, "Design.Assembly.Tab.Display", "display"),
    ];

    /// <summary>
    /// Step targets are object ids and start as an empty array.
    /// </summary>
    private IReadOnlyList<Guid> _assemblyStepTargets = Array.Empty<Guid>();

    [ObservableProperty]
    private IReadOnlyList<AssemblyStepRow> _assemblyStepRows = Array.Empty<AssemblyStepRow>();

    /// <summary>
    /// The selection hint starts from a resource key, so it follows the localized text rather than
    /// a fixed literal.
    /// </summary>
    private DesktopDisplayMessage _assemblySelectionMessage = DesktopDisplayMessage.Resource("Design.Assembly.Ui.Hint.Select");

    /// <summary>
    /// Unassigned and ineligible sources are two separate lists. Both start empty and are replaced
    /// whole through their generated properties.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<AssemblySourceChoice> _assemblyUnassigned = Array.Empty<AssemblySourceChoice>();

    [ObservableProperty]
    private IReadOnlyList<AssemblySourceChoice> _assemblyIneligible = Array.Empty<AssemblySourceChoice>();

    /// <summary>
    /// The purpose tabs carry the enum value itself as their tag, so a selection maps straight back
    /// to a CadPartPurpose.
    /// </summary>
    public IReadOnlyList<PpTabItem> AssemblyPurposeOptions { get; } =
    [
        new PpTabItem(ControlLanguageSubscription.ResolveTexts()["Design.Assembly.Ui.Printed"], null, true, "Design.Assembly.Purpose.Printed", CadPartPurpose.Printed),
        new PpTabItem(ControlLanguageSubscription.ResolveTexts()["Design.Assembly.Ui.Purchased"], null, true, "Design.Assembly.Purpose.Purchased", CadPartPurpose.Purchased),
        new PpTabItem(ControlLanguageSubscription.ResolveTexts()["Design.Assembly.Ui.Reference"], null, true, "Design.Assembly.Purpose.Reference", CadPartPurpose.Reference),
    ];

    /// <summary>
    /// A field initializer cannot read instance members, so DeskPlateKernel must be a static
    /// member. Every template generator in this class receives its kernel from that same static
    /// member.
    /// </summary>
    private readonly BagClipGenerator _bgcGenerator = new(DeskPlateKernel);
    /// <summary>
    /// Keys are compared ordinally, so role names are case-sensitive and culture-independent; "Rod"
    /// and "rod" are distinct entries.
    /// </summary>
    private Dictionary<string, Guid> _bgcItemIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Role names are matched against the ordinal keys of _bgcItemIds, so the casing of this
    /// default matters.
    /// </summary>
    private string _bgcFocusRole = "rod";
    private string _bgcName = "";
    private int _bgcResultVersion = 1;
    /// <summary>
    /// Each queued step holds a target object, a key, and two parameter maps, so a step can be
    /// replayed or reversed later. The map-based tuple shape is shared by most templates;
    /// DeviceStand, LiddedBox and PenHolder queue single values instead.
    /// </summary>
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _bgcQueuedSteps = new();
    /// <summary>
    /// Deferred drafts map a string key to draft text, compared ordinally like the item id map.
    /// </summary>
    private readonly Dictionary<string, string> _bgcDeferredDrafts = new(StringComparer.Ordinal);
    private string _bgcLastFieldGroup = "bag";
    /// <summary>
    /// A completed task stands for "no evaluation pending", so awaiting it always returns at once.
    /// </summary>
    private Task _bgcEvaluation = Task.CompletedTask;
    /// <summary>
    /// Like the evaluation task, the fix task starts completed, so it can be awaited before any fix
    /// has run.
    /// </summary>
    private Task _bgcFixTask = Task.CompletedTask;
    /// <summary>
    /// Each template owns its own header and block view models. Nothing is shared between the
    /// header of one template and another.
    /// </summary>
    private readonly DeskPlateSuiteHeaderViewModel _bgcHeader = new();
    /// <summary>
    /// Block view models are looked up by string key with ordinal comparison, so "Main" and "main"
    /// would be separate blocks.
    /// </summary>
    private readonly Dictionary<string, DeskPlateBlockViewModel> _bgcBlocks = new(StringComparer.Ordinal);
    private string _bgcViewMode = "use";
    private int _bgcReference = 1;
    /// <summary>
    /// Each cached section mesh is stored with a fingerprint string. A cached mesh can be checked
    /// against the current fingerprint for the same key before reuse, instead of rebuilding the
    /// section.
    /// </summary>
    private readonly Dictionary<string, (string Fingerprint, CadMeshData Mesh)> _bgcSectionCache = new(StringComparer.Ordinal);
    /// <summary>
    /// A list rather than a dictionary, so entries are found by scanning. Each entry pairs a source
    /// mesh and an opening value with the mesh produced from them.
    /// </summary>
    private readonly List<(CadMeshData Source, double Opening, CadMeshData Mesh)> _bgcElasticCache = new();

    /// <summary>
    /// Not readonly, unlike the LiddedBox and StorageLabel id maps, so the whole map can be
    /// replaced by a new ordinal dictionary.
    /// </summary>
    private Dictionary<string, Guid> _brhItemIds = new(StringComparer.Ordinal);
    private string _brhName = "";
    private int _brhResultVersion = 1;
    /// <summary>
    /// Extra template parameter values kept by name, compared ordinally. The field is reassignable,
    /// so a full set can be swapped in at once.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> _brhExtras = new(StringComparer.Ordinal);
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _brhQueuedSteps = new();
    private readonly Dictionary<string, string> _brhDeferredDrafts = new(StringComparer.Ordinal);
    private string _brhLastFieldGroup = "bore";
    private Task _brhEvaluation = Task.CompletedTask;
    /// <summary>
    /// This cache is paired with _brhEvalOrder. The queue records the order in which keys were
    /// added, so both must be updated together or the order no longer matches the cache contents.
    /// </summary>
    private readonly Dictionary<string, BearingHousingEvaluation> _brhEvalCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Queue hands back keys oldest first, so draining it from the front removes the earliest
    /// cached evaluations before newer ones.
    /// </summary>
    private readonly Queue<string> _brhEvalOrder = new();
    private Task _brhFixTask = Task.CompletedTask;
    /// <summary>
    /// Starts as the shared NotConnectedBearingFitProfileSource instance rather than null, so the
    /// field can be called before a real source is assigned.
    /// </summary>
    private IBearingFitProfileSource _brhFitSource = NotConnectedBearingFitProfileSource.Instance;
    /// <summary>
    /// Fit profiles are kept by ordinal string key, separate from the source that supplied them.
    /// </summary>
    private readonly Dictionary<string, BearingHousingFitProfile> _brhProfiles = new(StringComparer.Ordinal);
    private readonly DeskPlateSuiteHeaderViewModel _brhHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _brhBlocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Pose selectors are keyed by ordinal string, alongside the block view models of the same
    /// template.
    /// </summary>
    private readonly Dictionary<string, DeskPlateSelector> _brhPoseSelectors = new(StringComparer.Ordinal);
    /// <summary>
    /// Readings are keyed weakly by the evaluation object. An entry disappears together with its
    /// evaluation and is never outlived by it, so no manual cleanup is needed when the cache drops
    /// an evaluation.
    /// </summary>
    private readonly ConditionalWeakTable<BearingHousingEvaluation, Dictionary<string, (IReadOnlyList<BearingHousingPoseAdvice>, IReadOnlyDictionary<string, IReadOnlyList<double>>)>> _brhPoseReadings = new();
    /// <summary>
    /// Block status lines and issues start as empty arrays, so a view reading them before any
    /// evaluation shows nothing.
    /// </summary>
    private IReadOnlyList<DeskPlateLine> _brhBlockStatus = Array.Empty<DeskPlateLine>();
    private IReadOnlyList<DeskPlateNotice> _brhBlockIssues = Array.Empty<DeskPlateNotice>();
    private IReadOnlyList<BearingHousingFitProfile> _brhJ03List = Array.Empty<BearingHousingFitProfile>();
    private string _brhSection = "";
    /// <summary>
    /// A get-only view view model created once per editor, so bindings to BearingHousingView never
    /// need to be re-pointed.
    /// </summary>
    public BearingHousingViewViewModel BearingHousingView { get; } = new();
    private string _brhViewMode = "whole";

    private Dictionary<string, Guid> _bmkItemIds = new(StringComparer.Ordinal);
    private string _bmkName = "";
    private int _bmkResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _bmkQueuedSteps = new();
    private readonly Dictionary<string, string> _bmkDeferredDrafts = new(StringComparer.Ordinal);
    private string _bmkLastFieldGroup = "tool";
    private Task _bmkEvaluation = Task.CompletedTask;
    private Task _bmkFixTask = Task.CompletedTask;
    /// <summary>
    /// Batch row evaluations by ordinal key. Not readonly, so a finished batch can replace the
    /// whole map at once.
    /// </summary>
    private Dictionary<string, BookmarkBatchRowEvaluation> _bmkBatchEvaluations = new(StringComparer.Ordinal);
    /// <summary>
    /// The batch commit task starts completed, so awaiting it before any batch has been committed
    /// returns at once.
    /// </summary>
    private Task _bmkBatchCommitDone = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _bmkHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _bmkBlocks = new(StringComparer.Ordinal);
    /// <summary>
    /// SVG source text and trace image bytes are held in separate ordinal maps. Entries for the
    /// same key live in two dictionaries and are not tied together by type.
    /// </summary>
    private readonly Dictionary<string, string> _bmkSvgSources = new(StringComparer.Ordinal);
    private readonly Dictionary<string, byte[]> _bmkTraceImages = new(StringComparer.Ordinal);
    /// <summary>
    /// Declared as a read-only dictionary but built as an ordinal Dictionary. A new saved set is
    /// installed by assigning a fresh instance, not by editing this one.
    /// </summary>
    private IReadOnlyDictionary<string, TemplateTextOutline> _bmkSavedOutlines = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
    /// <summary>
    /// A single dash marks "no digest saved yet". Any real digest differs from it, so the first
    /// comparison always sees a change.
    /// </summary>
    private string _bmkSavedDigest = "-";
    /// <summary>
    /// Lock object for the bookmark text cache and outline cache. These can be touched from
    /// background evaluation, so reads and writes of them should take this gate.
    /// </summary>
    private readonly object _bmkTextGate = new();
    private readonly Dictionary<string, BookmarkTextBundle> _bmkTextCache = new(StringComparer.Ordinal);
    /// <summary>
    /// The key is a pair of strings. ValueTuple equality compares each element with default string
    /// equality, so both parts must match exactly, including case.
    /// </summary>
    private readonly Dictionary<(string, string), TemplateTextOutline> _bmkOutlineCache = new();
    private string _bmkViewMode = "whole";
    private string _bmkSection = "";
    private string _bmkLayoutView = "lay";
    /// <summary>
    /// Created once and exposed get-only, like the other template view view models.
    /// </summary>
    public BookmarkViewViewModel BookmarkView { get; } = new();

    public ObservableCollection<NativeChoice<string>> BrepNodes { get; } = new();
    public ObservableCollection<BrepNumberField> BrepFields { get; } = new();
    public ObservableCollection<NativeChoice<DesktopCadBrepPatchPoint>> BrepPatchPoints { get; } = new();
    public ObservableCollection<BrepNumberField> BrepPatchPointFields { get; } = new();
    /// <summary>
    /// A plain field without [ObservableProperty], so changing the comb gain raises no
    /// PropertyChanged by itself.
    /// </summary>
    private double _brepCurvatureCombGain = 100d;
    public ObservableCollection<NativeChoice<DesktopCadBrepFaceReference>> BrepShellFaces { get; } = new();
    public ObservableCollection<NativeChoice<DesktopCadBrepControlPoint>> BrepControlPoints { get; } = new();
    public ObservableCollection<BrepNumberField> BrepPointFields { get; } = new();

    public ObservableCollection<NativeChoice<string>> BrepDatumReferences { get; } = new();
    public ObservableCollection<BrepEdgeChoice> BrepEdges { get; } = new();
    /// <summary>
    /// Face numbers are keyed by object id and face key together, so equal face keys on different
    /// objects do not collide.
    /// </summary>
    private readonly Dictionary<(Guid Instance, string Role), int> _brepOffsetFaceNumbers = new();

    private readonly List<NativeChoice<DesktopCadBrepFaceReference>> _brepEngineeringOuter = new();
    private readonly List<NativeChoice<DesktopCadBrepFaceReference>> _brepEngineeringInner = new();

    /// <summary>
    /// The default "Y" is one of the entries in BrepSectionAxes, so the initial value matches an
    /// offered choice.
    /// </summary>
    [ObservableProperty]
    private string _brepSectionAxis = "Y";

    /// <summary>
    /// "N" comes first, so it is the default thickness direction; the remaining entries are signed
    /// axes.
    /// </summary>
    public IReadOnlyList<string> BrepThicknessDirections { get; } = ["N", "+X", "-X", "+Y", "-Y", "+Z", "-Z"];
    /// <summary>
    /// A collection expression builds this fixed list once; it is exposed read-only and is never
    /// rebuilt.
    /// </summary>
    public IReadOnlyList<string> BrepSectionAxes { get; } = ["X", "Y", "Z"];

    public ObservableCollection<NativeChoice<DesktopCadBrepFaceReference>> BrepRoundFaces { get; } = new();
    public ObservableCollection<BrepFilletStopChoice> BrepFilletStops { get; } = new();

    /// <summary>
    /// Starts true through the generated BrepFilletPropagate property.
    /// </summary>
    [ObservableProperty]
    private bool _brepFilletPropagate = true;

    public ObservableCollection<BrepNumberField> BrepLocalTrimFields { get; } = new();
    public ObservableCollection<NativeChoice<string>> BrepLoftSections { get; } = new();
    public ObservableCollection<BrepNumberField> BrepLoftCopyFields { get; } = new();
    /// <summary>
    /// The three entries are X, Y and Z of the loft copy origin, starting at zero.
    /// </summary>
    private double[] _brepLoftCopyOrigin = new double[3];

    /// <summary>
    /// Starts true through the generated BrepMirrorKeepOriginal property.
    /// </summary>
    [ObservableProperty]
    private bool _brepMirrorKeepOriginal = true;

    public ObservableCollection<NativeChoice<Guid>> BrepPatternMembers { get; } = new();
    public ObservableCollection<BrepNumberField> BrepPatternFields { get; } = new();
    /// <summary>
    /// The three entries are the pattern offset along X, Y and Z, starting at zero.
    /// </summary>
    private double[] _brepPatternTranslation = new double[3];
    public ObservableCollection<BrepSelectedFaceRow> BrepSelectedFaceRows { get; } = new();
    public ObservableCollection<NativeChoice<string>> BrepProjectionRegions { get; } = new();
    /// <summary>
    /// Sketch edits and sketch errors are two dictionaries keyed by string with default, ordinal
    /// comparison.
    /// </summary>
    private readonly Dictionary<string, DesktopCadBrepSketchEdit> _brepSketchEdits = new();
    private readonly Dictionary<string, string> _brepSketchErrors = new();
    public ObservableCollection<NativeChoice<int>> BrepSketchPoints { get; } = new();
    public ObservableCollection<NativeChoice<Guid>> BrepSketchConstraints { get; } = new();
    public ObservableCollection<BrepNumberField> BrepSketchPointFields { get; } = new();
    public ObservableCollection<BrepNumberField> BrepSketchOriginFields { get; } = new();
    public ObservableCollection<BrepNumberField> BrepSketchConstraintFields { get; } = new();

    public ObservableCollection<NativeChoice<string>> BrepSketchKinds { get; } = new();
    public ObservableCollection<NativeChoice<Guid>> BrepSketchSegments { get; } = new();
    /// <summary>
    /// Values 0 and 1 index the sketch axes X and Y.
    /// </summary>
    public IReadOnlyList<NativeChoice<int>> BrepSketchAxes { get; } = [new NativeChoice<int>(0, "X"), new NativeChoice<int>(1, "Y")];
    public ObservableCollection<NativeChoice<bool>> BrepSketchEnds { get; } = new();
    public ObservableCollection<BrepNumberField> BrepSketchAuthorFields { get; } = new();
    public ObservableCollection<NativeChoice<DesktopCadBrepSketchCornerChoice>> BrepSketchCornerChoices { get; } = new();
    public ObservableCollection<NativeChoice<string>> BrepSewInputs { get; } = new();
    public ObservableCollection<NativeChoice<string>> BrepSewCandidates { get; } = new();
    /// <summary>
    /// Starts as an empty string, so "no failure recorded" is the empty value, not null.
    /// </summary>
    private string _brepToolPreviewFailure = "";
    /// <summary>
    /// Starts completed, so awaiting the preview task is valid before the first debounced preview
    /// runs.
    /// </summary>
    private Task _brepToolPreviewTask = Task.CompletedTask;
    /// <summary>
    /// This is the debounce applied before a B-rep tool preview runs. It is internal so it can be
    /// shortened without changing public API.
    /// </summary>
    internal TimeSpan BrepToolPreviewDelay { get; set; } = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// A plain list kept beside the bound BrepToolTypes collection. Only the observable collection
    /// raises change notifications to the view.
    /// </summary>
    private readonly List<BrepToolTypeChoice> _brepAllToolTypes = new();
    public ObservableCollection<BrepToolTypeChoice> BrepToolTypes { get; } = new();

    /// <summary>
    /// These B-rep dimension fields each start at a fixed default and notify through their
    /// generated properties. Writing the backing fields directly would leave the bound inputs
    /// showing old values.
    /// </summary>
    [ObservableProperty]
    private double _brepEdgeFirst = 1d;

    [ObservableProperty]
    private double _brepEdgeSecondDistance = 2d;

    [ObservableProperty]
    private double _brepShellThickness = 2.5;

    /// <summary>
    /// A List, not a set, so it keeps the order in which edge keys were added and does not reject a
    /// duplicate key by itself.
    /// </summary>
    private readonly List<string> _brepEdgeSelectionOrder = new();
    public ObservableCollection<BrepSelectedEdgeRow> BrepSelectedEdgeRows { get; } = new();

    [ObservableProperty]
    private double _brepFaceRoundRadius = 4d;

    [ObservableProperty]
    private double _brepCornerRadius = 3d;

    [ObservableProperty]
    private double _brepCornerEdgeRadius1 = 1d;

    [ObservableProperty]
    private double _brepCornerEdgeRadius2 = 1d;

    [ObservableProperty]
    private double _brepCornerEdgeRadius3 = 1d;

    [ObservableProperty]
    private double _brepCornerDistance1 = 6d;

    [ObservableProperty]
    private double _brepCornerDistance2 = 6d;

    [ObservableProperty]
    private double _brepCornerDistance3 = 6d;

    [ObservableProperty]
    private double _brepSketchCornerFirst = 2d;

    [ObservableProperty]
    private double _brepSketchCornerSecond = 2d;

    [ObservableProperty]
    private double _brepVariableRadius0 = 1d;

    [ObservableProperty]
    private double _brepVariableRadius2 = 3d;

    /// <summary>
    /// Ids of collapsed B-rep objects. The set starts empty, so no object is in it at construction.
    /// </summary>
    private readonly HashSet<Guid> _collapsedBrepObjects = new();
    /// <summary>
    /// Tree nodes and node keys are two maps keyed by the same object id; each one is read and
    /// written separately.
    /// </summary>
    private readonly Dictionary<Guid, IReadOnlyList<CadBrepTreeNode>> _brepTreeNodes = new();
    private readonly Dictionary<Guid, string> _brepTreeNodeKeys = new();
    public ObservableCollection<NativeChoice<DesktopCadBrepFaceReference>> BrepVariableStarts { get; } = new();
    public ObservableCollection<NativeChoice<int>> BrepVariableStations { get; } = new();

    private string _bshName = "";
    private int _bshResultVersion = 1;
    /// <summary>
    /// Extra parameter values by ordinal name, reassignable as a whole like the other _Extras maps.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> _bshExtras = new(StringComparer.Ordinal);
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _bshQueuedSteps = new();
    private readonly Dictionary<string, string> _bshDeferredDrafts = new(StringComparer.Ordinal);
    private string _bshLastFieldGroup = "bore";
    private Task _bshEvaluation = Task.CompletedTask;
    /// <summary>
    /// This cache is paired with _bshEvalOrder, which records insertion order. Adding a key to one
    /// without the other breaks that pairing.
    /// </summary>
    private readonly Dictionary<string, BushingEvaluation> _bshEvalCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds cache keys in insertion order; dequeuing yields the oldest key first.
    /// </summary>
    private readonly Queue<string> _bshEvalOrder = new();
    private Task _bshFixTask = Task.CompletedTask;
    /// <summary>
    /// Starts as the shared not-connected hole/shaft source instance, so it is never null at
    /// construction.
    /// </summary>
    private IHoleShaftFitProfileSource _bshFitSource = NotConnectedHoleShaftFitProfileSource.Instance;
    /// <summary>
    /// Typed as the base TemplateParameterValue but starting as a TemplateEnumValue, so any
    /// parameter value kind can later be stored here.
    /// </summary>
    private TemplateParameterValue _bshStoredDeltaView = new TemplateEnumValue("dia");
    private readonly DeskPlateSuiteHeaderViewModel _bshHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _bshBlocks = new(StringComparer.Ordinal);
    /// <summary>
    /// The pose reading is tied to the lifetime of the bushing evaluation it was computed from,
    /// through the weak table.
    /// </summary>
    private readonly ConditionalWeakTable<BushingEvaluation, BushingPoseReadingValue> _bshPoseReadings = new();
    private IReadOnlyList<DeskPlateLine> _bshBlockStatus = Array.Empty<DeskPlateLine>();
    private IReadOnlyList<DeskPlateNotice> _bshBlockIssues = Array.Empty<DeskPlateNotice>();
    private string _bshSection = "";
    public BushingViewViewModel BushingView { get; } = new();
    private string _bshViewMode = "whole";

    /// <summary>
    /// Built on the static DeskPlateKernel like the other template generators.
    /// </summary>
    private readonly CableOrganizerGenerator _clipGenerator = new(DeskPlateKernel);
    private string _clipName = "";
    private int _clipResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _clipQueuedSteps = new();
    private readonly Dictionary<string, string> _clipDeferredDrafts = new(StringComparer.Ordinal);
    private string _clipLastFieldGroup = "route";
    private int _clipSlot = 1;
    private readonly DeskPlateSuiteHeaderViewModel _clipHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _clipBlocks = new(StringComparer.Ordinal);
    /// <summary>
    /// One routes view model per editor, readonly, so bindings hold the same instance throughout.
    /// </summary>
    private readonly CableOrganizerRoutesViewModel _clipRoutes = new();
    private string _clipViewMode = "assembled";
    /// <summary>
    /// A value of 100 starts the insert animation at its final state.
    /// </summary>
    private int _clipInsertProgress = 100;
    private int _clipReference = 35;

    private readonly CableWinderGenerator _windGenerator = new(DeskPlateKernel);
    private string _windName = "";
    private int _windResultVersion = 1;
    /// <summary>
    /// The last tuple element is named Output here, but tuple element names are not part of the
    /// type. This list has the same element type as the unnamed map-based queues of other
    /// templates.
    /// </summary>
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue> Output)> _windQueuedSteps = new();
    private readonly Dictionary<string, string> _windDeferredDrafts = new(StringComparer.Ordinal);
    private string _windLastFieldGroup = "wind";
    /// <summary>
    /// The starting end is the string "A", compared as stored.
    /// </summary>
    private string _windEnd = "A";
    private Task _windEvaluation = Task.CompletedTask;
    private Task _windFixTask = Task.CompletedTask;
    /// <summary>
    /// The ends view model is readonly and created once with the editor.
    /// </summary>
    private readonly CableWinderEndsViewModel _windEnds = new();
    private readonly DeskPlateSuiteHeaderViewModel _windHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _windBlocks = new(StringComparer.Ordinal);
    private string _windViewMode = "wound";
    /// <summary>
    /// The demo progress starts at 100, the same starting value the insert progress of the cable
    /// organizer fields uses.
    /// </summary>
    private int _windDemoProgress = 100;
    private int _windReference = 35;

    /// <summary>
    /// These headers are fixed English literals given beside their resource keys; unlike
    /// AssemblySections they are not looked up through ControlLanguageSubscription here. The
    /// constructor selects the first entry, "Transform", so it must stay first to remain the
    /// default.
    /// </summary>
    private readonly IReadOnlyList<PpTabItem> _commandTabs =
    [
        new PpTabItem("Transform", null, true, "Design.Native.Commands.Transform", "Transform"),
        new PpTabItem("Create", null, true, "Design.Native.Commands.Create", "Create"),
        new PpTabItem("Modify", null, true, "Design.Native.Commands.Modify", "Modify"),
        new PpTabItem("Combine", null, true, "Design.Native.Commands.Combine", "Combine"),
        new PpTabItem("Generate", null, true, "Design.Native.Commands.Generate", "Generate"),
        new PpTabItem("Surface", null, true, "Design.Native.Commands.Surface", "Surface"),
        new PpTabItem("Inspect", null, true, "Design.Native.Commands.Inspect", "Inspect"),
        new PpTabItem("AI", null, true, "Design.Native.Commands.Ai", "Ai"),
    ];

    /// <summary>
    /// Two dock tabs, each with a literal header, a resource key and a string tag.
    /// </summary>
    private readonly IReadOnlyList<PpTabItem> _dockTabs =
    [
        new PpTabItem("Properties", null, true, "Design.Native.Dock.Properties", "Properties"),
        new PpTabItem("AI", null, true, "Design.AiCad.Tab", "AiCad"),
    ];

    /// <summary>
    /// Created with an empty header string. Only its resource key and tag carry text.
    /// </summary>
    private readonly PpTabItem _localCodexTab = new("", null, true, "Design.LocalCodex.Tab", "LocalCodex");
    /// <summary>
    /// Manual import assets and batch file names start as empty arrays, so both can be enumerated
    /// before any import.
    /// </summary>
    private IReadOnlyList<CadProceduralInputAsset> _manualImportAssets = Array.Empty<CadProceduralInputAsset>();
    private IReadOnlyList<string> _manualImportBatchFileNames = Array.Empty<string>();
    private CadOperation? _manualOperation;
    /// <summary>
    /// The batch fragments are nullable, separate from the single import fragment below, so null
    /// marks "no batch fragments held".
    /// </summary>
    private IReadOnlyList<CadDocument>? _manualImportBatchFragments;
    private CadDocument? _manualImportFragment;
    private bool _manualImportCreateNewItem;
    /// <summary>
    /// Null until a copy task is assigned. When present it produces the CadDocument being copied.
    /// </summary>
    private Task<CadDocument>? _copyCadTask;
    private CadDocument? _copiedObjects;
    /// <summary>
    /// An int that starts at 0.
    /// </summary>
    private int _cadPasteSequence;
    private bool _isAiCadDockOpen;
    /// <summary>
    /// Assigned through the backing field in the constructor, so the initial selection raises no
    /// PropertyChanged.
    /// </summary>
    [ObservableProperty]
    private PpTabItem? _selectedCommandTab;
    [ObservableProperty]
    private bool _isNativeLibraryExpanded;
    /// <summary>
    /// NotifyPropertyChangedFor makes the generated IsReferenceDetailsExpanded setter also raise
    /// PropertyChanged for ShowReferenceDetails, so a property computed from this flag refreshes in
    /// the view at the same time.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowReferenceDetails))]
    private bool _isReferenceDetailsExpanded;
    private CadObject? _inspectorCommandSource;
    private string? _featureBakeTarget;
    private string? _replacingFeatureSource;
    private bool _loadingFeatureTopology;
    private Guid? _topologySourceId;
    private CancellationTokenSource? _topologyInspectionCancellation;
    private ModelWorkspaceSnapshot? _topologySourcePreview;
    private CadProceduralState? _booleanInputState;
    private CadDocument? _designParameterDocument;
    private string? _designParameterCulture;
    /// <summary>
    /// Pairs a project id with a scribble document, so the pending scribble stays tied to the
    /// project it was generated for.
    /// </summary>
    private (Guid ProjectId, CadScribbleDocument Document)? _pendingGeneratedScribble;
    private DesktopMobileProjectPreview? _mobileProjectPreview;
    private CadDocument? _mobileProjectSource;
    /// <summary>
    /// Both flags are declared together and start false.
    /// </summary>
    private bool _mobileProjectConfirmed, _mobileProjectPreservesSource;
    private CancellationTokenSource? _brepRuntimeProbe;
    private bool _brepRuntimeVerified;
    private string? _brepElapsedStatus;
    /// <summary>
    /// Resolves to System.Threading.Timer, since Avalonia.Threading is not imported. Its callbacks
    /// run on a thread-pool thread, not the UI thread.
    /// </summary>
    private Timer? _brepElapsedTimer;
    private long _brepBusyStarted;
    private long _brepEngineeringGeneration;
    private string? _brepPreferredNode;
    private string? _currentBrepOwnerId;
    private string? _brepFilletSeed;
    /// <summary>
    /// Both fillet flags start false.
    /// </summary>
    private bool _brepFilletClosed, _brepFilletPreview;
    private CadBrepEditTicket? _brepLocalTrimTicket;
    private string? _brepLocalTrimSource;
    private DesktopCadBrepResult? _brepLocalTrimResult;
    private ModelWorkspaceSnapshot? _brepLocalTrimSnapshot;
    private DesktopCadBrepEngineeringInspection? _brepEngineeringInspection;
    private DesktopCadBrepExportInspectionReport? _brepExportInspection;
    private string? _brepExportInspectionBaseline;

    private Dictionary<string, Guid> _ccsItemIds = new(StringComparer.Ordinal);
    /// <summary>
    /// The focus role is matched against the ordinal keys of _ccsItemIds, so its casing must match.
    /// </summary>
    private string _ccsFocusRole = "cutter";
    private string _ccsName = "";
    private int _ccsResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _ccsQueuedSteps = new();
    private readonly Dictionary<string, string> _ccsDeferredDrafts = new(StringComparer.Ordinal);
    private string _ccsLastFieldGroup = "outline";
    private Task _ccsEvaluation = Task.CompletedTask;
    private Task _ccsFixTask = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _ccsHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _ccsBlocks = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _ccsSvgSources = new(StringComparer.Ordinal);
    private readonly Dictionary<string, byte[]> _ccsTraceImages = new(StringComparer.Ordinal);
    private IReadOnlyDictionary<string, TemplateTextOutline> _ccsSavedOutlines = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
    /// <summary>
    /// Uses the same single-dash placeholder as the bookmark digest, so the first comparison with a
    /// real digest sees a change.
    /// </summary>
    private string _ccsSavedDigest = "-";
    /// <summary>
    /// Lock object for the cookie-cutter text and outline caches, which are shared with background
    /// work.
    /// </summary>
    private readonly object _ccsTextGate = new();
    private readonly Dictionary<string, CookieCutterTextBundle> _ccsTextCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by a string pair; both strings must match exactly, including case, for a cache hit.
    /// </summary>
    private readonly Dictionary<(string, string), TemplateTextOutline> _ccsOutlineCache = new();
    private string _ccsViewMode = "use";
    private int _ccsReference = 2;
    private string _ccsSection = "xMid";
    /// <summary>
    /// Get-only view view model, created once per editor.
    /// </summary>
    public CookieCutterViewViewModel CookieCutterView { get; } = new();

    /// <summary>
    /// Refresh requests are coalesced over an 80 ms window, so a burst of edits triggers one
    /// rebuild rather than one per change.
    /// </summary>
    private readonly CadPreviewRefreshScheduler _previewRefreshScheduler = new(TimeSpan.FromMilliseconds(80));
    /// <summary>
    /// An initial and maximum count of 1 lets at most one preview refresh hold the gate at a time.
    /// Overlapping requests wait instead of interleaving updates to shared preview state.
    /// </summary>
    private readonly SemaphoreSlim _previewRefreshGate = new(1, 1);
    /// <summary>
    /// Starts as an empty array, so no gizmo targets exist until ids are assigned.
    /// </summary>
    private Guid[] _gizmoObjectIds = Array.Empty<Guid>();
    private bool _fitCameraAfterPreviewRefresh = true;
    /// <summary>
    /// Starts from BuildVolume.Default until another build volume is assigned.
    /// </summary>
    private BuildVolume _previewBuildVolume = BuildVolume.Default;
    /// <summary>
    /// A scale of 1 is neutral: multiplying by it leaves a value unchanged, so the first gesture
    /// starts from an unscaled state.
    /// </summary>
    private double _lastGestureScale = 1d;
    /// <summary>
    /// Not readonly, so a new set of template object ids can replace the old one in a single
    /// assignment.
    /// </summary>
    private HashSet<Guid> _activeTemplateObjectIds = new();
    private readonly HashSet<Guid> _collapsedGroupIds = new();
    /// <summary>
    /// Get-only observable collections, so the view stays bound to the same instances and they must
    /// be updated in place.
    /// </summary>
    public ObservableCollection<CadObject> Objects { get; } = new();
    public ObservableCollection<CadObjectTreeItem> ObjectTreeItems { get; } = new();
    public ObservableCollection<CadPrimitiveParameterItem> PrimitiveParameterItems { get; } = new();
    public ObservableCollection<CustomShapeSummary> CustomShapes { get; } = new();

    /// <summary>
    /// A literal English default, not a resource key, assigned through the generated
    /// PreviewPrinterDisplayName property when changed.
    /// </summary>
    [ObservableProperty]
    private string _previewPrinterDisplayName = "Print bed";

    [ObservableProperty]
    private bool _isRotationSnapEnabled = true;

    [ObservableProperty]
    private bool _isSizeAspectLocked = true;

    /// <summary>
    /// The three size fields start at 1 each and notify through their generated properties.
    /// </summary>
    [ObservableProperty]
    private double _sizeX = 1d;

    [ObservableProperty]
    private double _sizeY = 1d;

    [ObservableProperty]
    private double _sizeZ = 1d;

    /// <summary>
    /// Opacity starts at 100 percent.
    /// </summary>
    [ObservableProperty]
    private double _opacityPercent = 100d;

    /// <summary>
    /// Besides its own change, setting TextContent raises PropertyChanged for FontPreviewText, so
    /// the font preview text refreshes with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FontPreviewText))]
    private string _textContent = "LEO";

    [ObservableProperty]
    private double _svgExtrusionThickness = 3d;

    [ObservableProperty]
    private double _scribbleStrokeWidth = 18d;

    /// <summary>
    /// Each entry is a Func&lt;string&gt;, called every time the text is needed. A header text is
    /// therefore produced at that moment, not fixed when the entry is stored.
    /// </summary>
    private readonly Dictionary<Guid, Func<string>> _suiteHeaderTexts = new();

    /// <summary>
    /// Readonly, so the same collection instance is kept and edited in place.
    /// </summary>
    private readonly ObservableCollection<CadFeatureParameterItem> _designParameters = new();
    /// <summary>
    /// Values are nullable doubles, so a source with no number (null) can be stored apart from a
    /// value of zero.
    /// </summary>
    private readonly Dictionary<string, double?> _designParameterSourceValues = new(StringComparer.Ordinal);

    private readonly DeskPlateGenerator _deskGenerator = new(DeskPlateKernel);
    private string _deskFace = "front";
    private Dictionary<string, Guid> _deskItemIds = new(StringComparer.Ordinal);
    private string _deskSuiteName = "";
    private int _deskResultVersion = 1;
    /// <summary>
    /// Outline cache keyed by font face and text together. The same text in another face is a
    /// separate entry.
    /// </summary>
    private readonly Dictionary<(DesktopTemplateFontFace, string), TemplateTextOutline> _deskOutlineCache = new();
    /// <summary>
    /// Saved outlines and patterns use a plain Dictionary; default string equality is ordinal, so
    /// lookups behave like the ordinal maps around them.
    /// </summary>
    private IReadOnlyDictionary<string, TemplateTextOutline> _deskSavedOutlines = new Dictionary<string, TemplateTextOutline>();
    private IReadOnlyDictionary<string, TemplateVectorRegion> _deskSavedPatterns = new Dictionary<string, TemplateVectorRegion>();
    private string _deskLastFieldGroup = "outline";
    private readonly DeskPlateSuiteHeaderViewModel _deskHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _deskBlocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Readback results are kept by ordinal string key.
    /// </summary>
    private readonly Dictionary<string, DeskPlateReadbackResult> _deskReadback = new(StringComparer.Ordinal);
    public DeskPlateDialogViewModel DeskPlateDialog { get; } = new();
    /// <summary>
    /// Reassignable, so a complete set of pattern sources can be swapped in at once.
    /// </summary>
    private Dictionary<string, string> _deskPatternSources = new(StringComparer.Ordinal);

    [ObservableProperty]
    private string _recommendedPoseSummary = "";

    [ObservableProperty]
    private string _cadOutputContextLabel = "";

    /// <summary>
    /// Starts as an empty array of item ids.
    /// </summary>
    private Guid[] _soloItemIds = Array.Empty<Guid>();
    /// <summary>
    /// An auto-property with a private setter, so assigning it raises no PropertyChanged by itself.
    /// </summary>
    public IReadOnlyList<DesignItemPickerOption> DesignItemPickerOptions { get; private set; } = Array.Empty<DesignItemPickerOption>();

    private readonly DeskTrayGenerator _trayGenerator = new(DeskPlateKernel);
    private string _trayName = "";
    private int _trayResultVersion = 1;
    private readonly Dictionary<(DesktopTemplateFontFace, string), TemplateTextOutline> _trayOutlineCache = new();
    private IReadOnlyDictionary<string, TemplateTextOutline> _traySavedOutlines = new Dictionary<string, TemplateTextOutline>();
    private IReadOnlyDictionary<string, TemplateVectorRegion> _traySavedPatterns = new Dictionary<string, TemplateVectorRegion>();
    /// <summary>
    /// Each pending font request stores a long stamp beside its task, so a newer request for the
    /// same key can be told apart from an older one that finishes later.
    /// </summary>
    private readonly Dictionary<string, (long, Task)> _trayFontRequests = new(StringComparer.Ordinal);
    private string _trayLastFieldGroup = "outline";
    /// <summary>
    /// Maps an object id to a string, separate from the outline and pattern maps above.
    /// </summary>
    private readonly Dictionary<Guid, string> _trayReferences = new();
    private readonly DeskPlateSuiteHeaderViewModel _trayHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _trayBlocks = new(StringComparer.Ordinal);
    /// <summary>
    /// The zone map view model is created once and kept readonly.
    /// </summary>
    private readonly DeskTrayZoneMapViewModel _trayZoneMap = new();

    private readonly DeviceStandGenerator _standGenerator = new(DeskPlateKernel);
    /// <summary>
    /// Reassignable ordinal map from role name to object id.
    /// </summary>
    private Dictionary<string, Guid> _standItemIds = new(StringComparer.Ordinal);
    private string _standFocusRole = "body";
    private string _standName = "";
    private int _standResultVersion = 1;
    /// <summary>
    /// Unlike the map-based queues of other templates, these steps carry one parameter value before
    /// and after.
    /// </summary>
    private readonly List<(object Token, string Field, TemplateParameterValue, TemplateParameterValue)> _standQueuedSteps = new();
    private readonly Dictionary<string, string> _standDeferredDrafts = new(StringComparer.Ordinal);
    private string _standLastFieldGroup = "overall";
    private readonly DeskPlateSuiteHeaderViewModel _standHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _standBlocks = new(StringComparer.Ordinal);
    private string _standViewMode = "assembled";
    /// <summary>
    /// The insert progress starts at 100, and the reference flag starts true.
    /// </summary>
    private int _standInsertProgress = 100;
    private bool _standReferenceShown = true;

    private readonly DoorSignGenerator _doorGenerator = new(DeskPlateKernel);
    private string _doorFace = "front";
    private string _doorName = "";
    private int _doorResultVersion = 1;
    /// <summary>
    /// Keyed by font face and text, so the same text rendered in two faces is cached twice.
    /// </summary>
    private readonly Dictionary<(DesktopTemplateFontFace, string), TemplateTextOutline> _doorOutlineCache = new();
    private IReadOnlyDictionary<string, TemplateTextOutline> _doorSavedOutlines = new Dictionary<string, TemplateTextOutline>();
    private IReadOnlyDictionary<string, TemplateVectorRegion> _doorSavedPatterns = new Dictionary<string, TemplateVectorRegion>();
    private string _doorLastFieldGroup = "shape";
    private readonly DeskPlateSuiteHeaderViewModel _doorHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _doorBlocks = new(StringComparer.Ordinal);
    /// <summary>
    /// One pattern tools view model per ordinal string key.
    /// </summary>
    private readonly Dictionary<string, DoorSignPatternToolsViewModel> _doorTools = new(StringComparer.Ordinal);
    /// <summary>
    /// The same import editor type is also constructed for plain SVG import and storage labels,
    /// each time with a different string argument, so the three editors stay separate instances.
    /// </summary>
    private readonly DoorSignImportEditorViewModel _doorImportEditor = new("Design.DoorSign");
    private string _patternFace = "front";

    [ObservableProperty]
    private string _designDslChanges = "";

    /// <summary>
    /// Both display flags start true and notify through their generated properties.
    /// </summary>
    [ObservableProperty]
    private bool _isDesignGroundVisible = true;

    [ObservableProperty]
    private bool _isSimpleAutoDropEnabled = true;

    private Dictionary<string, Guid> _emtItemIds = new(StringComparer.Ordinal);
    private string _emtName = "";
    private int _emtResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _emtQueuedSteps = new();
    private readonly Dictionary<string, string> _emtDeferredDrafts = new(StringComparer.Ordinal);
    private string _emtLastFieldGroup = "shape";
    private Task _emtEvaluation = Task.CompletedTask;
    private Task _emtFixTask = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _emtHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _emtBlocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts completed like the other template tasks, so it can be awaited before any run.
    /// </summary>
    private Task _emtThinTask = Task.CompletedTask;
    private readonly Dictionary<string, string> _emtSvgSources = new(StringComparer.Ordinal);
    private readonly Dictionary<string, byte[]> _emtTraceImages = new(StringComparer.Ordinal);
    private IReadOnlyDictionary<string, TemplateTextOutline> _emtSavedOutlines = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
    private string _emtSavedDigest = "-";
    /// <summary>
    /// Lock object for the emboss-tool text and outline caches.
    /// </summary>
    private readonly object _emtTextGate = new();
    private readonly Dictionary<string, EmbossToolTextBundle> _emtTextCache = new(StringComparer.Ordinal);
    private readonly Dictionary<(string, string), TemplateTextOutline> _emtOutlineCache = new();
    private string _emtViewMode = "whole";
    private int _emtReference = 2;
    private string _emtSection = "";
    private string _emtTraceView = "";
    public EmbossToolViewViewModel EmbossToolView { get; } = new();

    /// <summary>
    /// Keyed by string with default, ordinal comparison; each value is a read-only list of advanced
    /// parameter items.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<CadAdvancedParameterItem>> _featureAdvancedFields = new();
    /// <summary>
    /// The rebuild task starts completed, and the rebuild error starts as an empty string.
    /// </summary>
    private Task _featureRebuildTask = Task.CompletedTask;
    private string _featureRebuildError = "";

    [ObservableProperty]
    private string _featureText = "";

    /// <summary>
    /// These three lists have private setters and start as empty arrays. Assigning them raises no
    /// change notification by itself.
    /// </summary>
    public IReadOnlyList<CadPrimitiveParameterItem> FeaturePrimitiveParameters { get; private set; } = Array.Empty<CadPrimitiveParameterItem>();
    public IReadOnlyList<CadFeatureTargetOption> FeatureTargetOptions { get; private set; } = Array.Empty<CadFeatureTargetOption>();
    public IReadOnlyList<CadFeatureBooleanInputItem> FeatureBooleanInputs { get; private set; } = Array.Empty<CadFeatureBooleanInputItem>();
    private IReadOnlyList<CadFeatureParameterItem> _featurePlacementParameters = Array.Empty<CadFeatureParameterItem>();

    [ObservableProperty]
    private string _featureChangeSummary = "";

    public ObservableCollection<CadFeatureParameterItem> FeatureParameters { get; } = new();
    public ObservableCollection<CadFeatureItem> Features { get; } = new();
    public ObservableCollection<CadFeatureInputItem> FeatureInputs { get; } = new();
    private readonly Dictionary<string, IReadOnlyList<CadTopologySelectionBinding>> _featureTopologyBindings = new();
    /// <summary>
    /// Starts as CadFeatureTreeProjection.Empty rather than null, so the tree can be read before
    /// any feature projection exists.
    /// </summary>
    private CadFeatureTreeProjection _featureTree = CadFeatureTreeProjection.Empty;
    private readonly HashSet<Guid> _collapsedFeatureObjects = new();
    /// <summary>
    /// Declared read-only but built as an empty Dictionary. A new map is installed by assigning a
    /// fresh instance.
    /// </summary>
    private IReadOnlyDictionary<Guid, IReadOnlyList<string>> _booleanInputs = new Dictionary<Guid, IReadOnlyList<string>>();

    private readonly FlowerFrogGenerator _ffgGenerator = new(DeskPlateKernel);
    private Dictionary<string, Guid> _ffgItemIds = new(StringComparer.Ordinal);
    private string _ffgFocusRole = "body";
    private string _ffgName = "";
    private int _ffgResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _ffgQueuedSteps = new();
    private readonly Dictionary<string, string> _ffgDeferredDrafts = new(StringComparer.Ordinal);
    private string _ffgLastFieldGroup = "overall";
    private Task _ffgEvaluation = Task.CompletedTask;
    private Task _ffgFixTask = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _ffgHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _ffgBlocks = new(StringComparer.Ordinal);
    private string _ffgViewMode = "use";
    private int _ffgReference = 2;
    private string _ffgSection = "mid";
    private readonly Dictionary<string, CadMeshData> _ffgSectionCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Unlike the neighbouring groups, this one holds a HandStampUnionMemo built on the static
    /// DeskPlateKernel, not a generator.
    /// </summary>
    private readonly HandStampUnionMemo _hstUnion = new(DeskPlateKernel);
    private Dictionary<string, Guid> _hstItemIds = new(StringComparer.Ordinal);
    private string _hstFocusRole = "body";
    private string _hstName = "";
    private int _hstResultVersion = 1;
    /// <summary>
    /// The last tuple element is named Values; as with other named variants, the element type
    /// matches the unnamed queues.
    /// </summary>
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue> Values)> _hstQueuedSteps = new();
    private readonly Dictionary<string, string> _hstDeferredDrafts = new(StringComparer.Ordinal);
    private string _hstLastFieldGroup = "outline";
    private Task _hstEvaluation = Task.CompletedTask;
    private Task _hstFixTask = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _hstHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _hstBlocks = new(StringComparer.Ordinal);
    /// <summary>
    /// The imprint view starts as the string "imprint".
    /// </summary>
    private string _hstImprintView = "imprint";
    private readonly Dictionary<string, string> _hstSvgSources = new(StringComparer.Ordinal);
    private readonly Dictionary<string, byte[]> _hstTraceImages = new(StringComparer.Ordinal);
    private IReadOnlyDictionary<string, TemplateTextOutline> _hstSavedOutlines = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
    private string _hstSavedDigest = "-";
    /// <summary>
    /// Lock object for the hand-stamp text and outline caches.
    /// </summary>
    private readonly object _hstTextGate = new();
    private readonly Dictionary<string, HandStampTextBundle> _hstTextCache = new(StringComparer.Ordinal);
    private readonly Dictionary<(string, string), TemplateTextOutline> _hstOutlineCache = new();
    private string _hstViewMode = "whole";
    private int _hstReference = 2;
    private string _hstSection = "xMid";
    public HandStampViewViewModel HandStampView { get; } = new();

    private readonly HeadphoneStandGenerator _hphGenerator = new(DeskPlateKernel);
    private Dictionary<string, Guid> _hphItemIds = new(StringComparer.Ordinal);
    private string _hphFocusRole = "body";
    private string _hphName = "";
    private int _hphResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _hphQueuedSteps = new();
    private readonly Dictionary<string, string> _hphDeferredDrafts = new(StringComparer.Ordinal);
    private string _hphLastFieldGroup = "support";
    private Task _hphEvaluation = Task.CompletedTask;
    private Task _hphFixTask = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _hphHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _hphBlocks = new(StringComparer.Ordinal);
    private string _hphViewMode = "use";
    /// <summary>
    /// Two separate progress values, both starting at 100.
    /// </summary>
    private int _hphPickProgress = 100;
    private int _hphInstallProgress = 100;
    private int _hphReference = 35;
    /// <summary>
    /// Same fingerprint-and-mesh pair shape as the other section caches, with unnamed tuple
    /// elements.
    /// </summary>
    private readonly Dictionary<string, (string, CadMeshData)> _hphSectionCache = new(StringComparer.Ordinal);

    private readonly HolidayPendantGenerator _hpdGenerator = new(DeskPlateKernel);
    private Dictionary<string, Guid> _hpdItemIds = new(StringComparer.Ordinal);
    private string _hpdFocusRole = "body";
    private string _hpdName = "";
    private int _hpdResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _hpdQueuedSteps = new();
    private readonly Dictionary<string, string> _hpdDeferredDrafts = new(StringComparer.Ordinal);
    private string _hpdLastFieldGroup = "overall";
    private Task _hpdEvaluation = Task.CompletedTask;
    private Task _hpdFixTask = Task.CompletedTask;
    private IReadOnlyDictionary<string, TemplateTextOutline> _hpdSavedOutlines = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
    private string _hpdSavedDigest = "-";
    private readonly Dictionary<string, string> _hpdSvgSources = new(StringComparer.Ordinal);
    /// <summary>
    /// Lock object for the holiday-pendant text and outline caches.
    /// </summary>
    private readonly object _hpdTextGate = new();
    /// <summary>
    /// The text cache holds HolidayPendantTextInput values rather than a text bundle type; it is
    /// guarded by _hpdTextGate.
    /// </summary>
    private readonly Dictionary<string, HolidayPendantTextInput> _hpdTextCache = new(StringComparer.Ordinal);
    private readonly Dictionary<(string, string), TemplateTextOutline> _hpdOutlineCache = new();
    /// <summary>
    /// The default comes from the environment at construction. It stays settable so the no-fonts
    /// path can be forced.
    /// </summary>
    internal bool HolidayPendantFontsUnavailable { get; set; } = HolidayPendantFontsUnavailableByEnvironment();
    private readonly DeskPlateSuiteHeaderViewModel _hpdHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _hpdBlocks = new(StringComparer.Ordinal);
    private string _hpdViewMode = "flat";
    private int _hpdReference = 2;
    private string _hpdSection = "hole";
    private readonly Dictionary<string, CadMeshData> _hpdSectionCache = new(StringComparer.Ordinal);

    /// <summary>
    /// The tags are CadEditorLeftTab values, and the first entry is selected in the constructor.
    /// Two literal headers differ from their keys ("Sketch" for Scribble, "Assets" for Resources),
    /// so match entries by tag or key, not by header text.
    /// </summary>
    private readonly IReadOnlyList<PpTabItem> _leftTabOptions =
    [
        new PpTabItem("Shapes", null, true, "Design.Editor.LeftPanel.Tabs.Shapes", CadEditorLeftTab.Shapes),
        new PpTabItem("Quick", null, true, "Design.Editor.LeftPanel.Tabs.Quick", CadEditorLeftTab.Quick),
        new PpTabItem("Sketch", null, true, "Design.Editor.LeftPanel.Tabs.Scribble", CadEditorLeftTab.Scribble),
        new PpTabItem("Assets", null, true, "Design.Editor.LeftPanel.Tabs.Resources", CadEditorLeftTab.Resources),
    ];

    /// <summary>
    /// Tags are CadInspectorTab values; the constructor selects the first, Edit.
    /// </summary>
    private readonly IReadOnlyList<PpTabItem> _inspectorTabOptions =
    [
        new PpTabItem("Edit", null, true, "Design.Editor.Inspector.Tabs.Edit", CadInspectorTab.Edit),
        new PpTabItem("Properties", null, true, "Design.Editor.Inspector.Tabs.Properties", CadInspectorTab.Properties),
    ];

    /// <summary>
    /// Tags are CadArrayMode values; the constructor selects the first, X.
    /// </summary>
    private readonly IReadOnlyList<PpTabItem> _arrayModeOptions =
    [
        new PpTabItem("X", null, true, "Design.Editor.ArrayPanel.Mode.X", CadArrayMode.X),
        new PpTabItem("Y", null, true, "Design.Editor.ArrayPanel.Mode.Y", CadArrayMode.Y),
        new PpTabItem("Z", null, true, "Design.Editor.ArrayPanel.Mode.Z", CadArrayMode.Z),
        new PpTabItem("Grid", null, true, "Design.Editor.ArrayPanel.Mode.Grid", CadArrayMode.Grid),
        new PpTabItem("Circular", null, true, "Design.Editor.ArrayPanel.Mode.Circular", CadArrayMode.Circular),
    ];

    private readonly Dictionary<Guid, CadScribbleDocument> _scribbleDrafts = new();
    private readonly Dictionary<Guid, ScribbleDraftState> _scribbleDraftStates = new();
    /// <summary>
    /// Remembers one inspector tab per selection category, keyed by the CadSelectionCategory enum.
    /// </summary>
    private readonly Dictionary<CadSelectionCategory, CadInspectorTab> _inspectorTabMemory = new();

    /// <summary>
    /// Scribble output width and height start equal, and thickness starts at 3.
    /// </summary>
    [ObservableProperty]
    private double _scribbleOutputWidth = 40d;

    [ObservableProperty]
    private double _scribbleOutputHeight = 40d;

    [ObservableProperty]
    private double _scribbleOutputThickness = 3d;

    /// <summary>
    /// A per-axis scale of (1, 1, 1), so an untouched gesture scale changes no axis.
    /// </summary>
    private CadVector3 _itemGestureScale = new(1d, 1d, 1d);
    /// <summary>
    /// Selected and to-be-deleted item ids are separate arrays, both starting empty.
    /// </summary>
    private Guid[] _selectedDesignItemIds = Array.Empty<Guid>();
    private Guid[] _deleteDesignItemIds = Array.Empty<Guid>();
    /// <summary>
    /// Private setter and empty default; assigning it raises no notification by itself.
    /// </summary>
    public IReadOnlyList<CadAddItemTarget> AddItemTargets { get; private set; } = Array.Empty<CadAddItemTarget>();

    [ObservableProperty]
    private string _designItemName = string.Empty;

    [ObservableProperty]
    private string _designItemGeometryError = string.Empty;

    /// <summary>
    /// Starts completed, so measurement can be awaited before the first run.
    /// </summary>
    private Task _designItemMeasurementTask = Task.CompletedTask;

    private readonly KnobPullGenerator _kplGenerator = new(DeskPlateKernel);
    private string _kplName = "";
    private int _kplResultVersion = 1;
    /// <summary>
    /// Here the two maps are named Before and After. The element type is still the same as the
    /// unnamed map-based queues.
    /// </summary>
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue> Before, IReadOnlyDictionary<string, TemplateParameterValue> After)> _kplQueuedSteps = new();
    private readonly Dictionary<string, string> _kplDeferredDrafts = new(StringComparer.Ordinal);
    private string _kplLastFieldGroup = "shape";
    private Task _kplEvaluation = Task.CompletedTask;
    private Task _kplFixTask = Task.CompletedTask;
    /// <summary>
    /// Starts completed like the evaluation and fix tasks.
    /// </summary>
    private Task _kplStyleWarm = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _kplHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _kplBlocks = new(StringComparer.Ordinal);
    private string _kplViewMode = "use";
    private int _kplReference = 2;
    private string _kplSection = "axis";
    private string _kplSide = "L";

    private readonly LiddedBoxGenerator _lidGenerator = new(DeskPlateKernel);
    /// <summary>
    /// Readonly, unlike most item id maps here, so it cannot be replaced as a whole and must be
    /// cleared or edited in place.
    /// </summary>
    private readonly Dictionary<string, Guid> _lidItemIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Member names are kept by ordinal string key, beside the item id map.
    /// </summary>
    private readonly Dictionary<string, string> _lidMemberNames = new(StringComparer.Ordinal);
    private string _lidFocusRole = "body";
    private string _lidName = "";
    private int _lidResultVersion = 1;
    /// <summary>
    /// Font faces are kept per ordinal string key.
    /// </summary>
    private readonly Dictionary<string, DesktopTemplateFontFace> _lidFaces = new(StringComparer.Ordinal);
    private readonly Dictionary<(DesktopTemplateFontFace, string), TemplateTextOutline> _lidOutlineCache = new();
    private IReadOnlyDictionary<string, TemplateTextOutline> _lidSavedOutlines = new Dictionary<string, TemplateTextOutline>();
    private IReadOnlyDictionary<string, TemplateVectorRegion> _lidSavedPatterns = new Dictionary<string, TemplateVectorRegion>();
    /// <summary>
    /// Reassignable ordinal map of pattern sources.
    /// </summary>
    private Dictionary<string, string> _lidPatternSources = new(StringComparer.Ordinal);
    /// <summary>
    /// The queued steps hold single parameter values, matching the DeviceStand and PenHolder layout
    /// rather than the map-based one.
    /// </summary>
    private readonly List<(object, string, TemplateParameterValue, TemplateParameterValue)> _lidQueuedSteps = new();
    private readonly Dictionary<string, string> _lidDeferredDrafts = new(StringComparer.Ordinal);
    /// <summary>
    /// Font requests carry a stamp so that a late-finishing older task can be recognised against
    /// the current one for the same key.
    /// </summary>
    private readonly Dictionary<string, (long, Task)> _lidFontRequests = new(StringComparer.Ordinal);
    private string _lidLastFieldGroup = "body";
    /// <summary>
    /// The target starts as the string "top".
    /// </summary>
    private string _lidTarget = "top";
    /// <summary>
    /// Contexts are keyed by object id plus an integer slot, so one object can carry several
    /// entries.
    /// </summary>
    private readonly Dictionary<(Guid, int), (string, string)> _lidContexts = new();
    private readonly Dictionary<Guid, string> _lidReferences = new();
    private readonly DeskPlateSuiteHeaderViewModel _lidHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _lidBlocks = new(StringComparer.Ordinal);
    /// <summary>
    /// The coupon material starts as the literal "PLA".
    /// </summary>
    private string _lidCouponMaterial = "PLA";
    private string _lidViewMode = "closed";
    /// <summary>
    /// The lid starts halfway open, at 50.
    /// </summary>
    private int _lidOpenProgress = 50;

    private readonly LightHookGenerator _lhkGenerator = new(DeskPlateKernel);
    private string _lhkName = "";
    private int _lhkResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _lhkQueuedSteps = new();
    private readonly Dictionary<string, string> _lhkDeferredDrafts = new(StringComparer.Ordinal);
    private string _lhkLastFieldGroup = "item";
    private Task _lhkEvaluation = Task.CompletedTask;
    private Task _lhkFixTask = Task.CompletedTask;
    /// <summary>
    /// The style warm-up task starts completed, like the evaluation and fix tasks.
    /// </summary>
    private Task _lhkStyleWarm = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _lhkHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _lhkBlocks = new(StringComparer.Ordinal);
    private string _lhkViewMode = "use";
    private int _lhkReference = 2;
    private string _lhkSection = "hook";

    /// <summary>
    /// A get-only view model created once with the editor.
    /// </summary>
    public LocalCodexUnavailableViewModel LocalCodex { get; } = new();

    /// <summary>
    /// Resolved once at construction; the field is not readonly, so a new localization service can
    /// be assigned later.
    /// </summary>
    private IDesktopLocalizationService _cadTexts = ControlLanguageSubscription.ResolveTexts();
    /// <summary>
    /// Core status and output messages start from resource keys, while error, warning and mismatch
    /// messages start as empty literal text.
    /// </summary>
    private DesktopDisplayMessage _cadStatusMessage = DesktopDisplayMessage.Resource("Cad.Display.Initializing");
    private DesktopDisplayMessage _cadBooleanStageMessage = DesktopDisplayMessage.Resource("Cad.Boolean.Stage.Preparing");
    private DesktopDisplayMessage _scribbleErrorMessage = DesktopDisplayMessage.Raw(string.Empty);
    private DesktopDisplayMessage _referenceMismatchMessage = DesktopDisplayMessage.Raw(string.Empty);
    private DesktopDisplayMessage _referenceMismatchSummaryMessage = DesktopDisplayMessage.Raw(string.Empty);
    private DesktopDisplayMessage _cadOutputPreviewTitleMessage = DesktopDisplayMessage.Resource("Cad.Output.Title.Default");
    private DesktopDisplayMessage _cadOutputPreviewConfirmMessage = DesktopDisplayMessage.Resource("Cad.Output.Confirm.Default");
    private DesktopDisplayMessage _cadOutputPreviewMessage = DesktopDisplayMessage.Resource("Cad.Output.Preview.Compiling");
    private DesktopDisplayMessage _cadOutputPreviewErrorMessage = DesktopDisplayMessage.Raw(string.Empty);
    private DesktopDisplayMessage _cadOutputWarningSummaryMessage = DesktopDisplayMessage.Raw(string.Empty);
    private DesktopDisplayMessage _cadOutputBlockedSummaryMessage = DesktopDisplayMessage.Raw(string.Empty);
    /// <summary>
    /// The bounds, floating, hole and mesh checks each have a status and a detail message. All four
    /// status messages start from the same "Checking" key, and each detail has its own loading key.
    /// </summary>
    private DesktopDisplayMessage _cadOutputBoundsStatusMessage = DesktopDisplayMessage.Resource("Cad.Output.Check.Checking");
    private DesktopDisplayMessage _cadOutputBoundsDetailMessage = DesktopDisplayMessage.Resource("Cad.Output.Check.BoundsLoading");
    private DesktopDisplayMessage _cadOutputFloatingStatusMessage = DesktopDisplayMessage.Resource("Cad.Output.Check.Checking");
    private DesktopDisplayMessage _cadOutputFloatingDetailMessage = DesktopDisplayMessage.Resource("Cad.Output.Check.FloatingLoading");
    private DesktopDisplayMessage _cadOutputHoleStatusMessage = DesktopDisplayMessage.Resource("Cad.Output.Check.Checking");
    private DesktopDisplayMessage _cadOutputHoleDetailMessage = DesktopDisplayMessage.Resource("Cad.Output.Check.HoleLoading");
    private DesktopDisplayMessage _cadOutputMeshStatusMessage = DesktopDisplayMessage.Resource("Cad.Output.Check.Checking");
    private DesktopDisplayMessage _cadOutputMeshDetailMessage = DesktopDisplayMessage.Resource("Cad.Output.Check.MeshLoading");

    [ObservableProperty]
    private string _modeChoiceError = string.Empty;

    /// <summary>
    /// Private setter with an empty default, so assigning findings raises no notification by
    /// itself.
    /// </summary>
    public IReadOnlyList<CadOutputLayoutFinding> CadOutputLayoutFindings { get; private set; } = Array.Empty<CadOutputLayoutFinding>();
    private Guid[] _cadOutputPreparedRecommendedItems = Array.Empty<Guid>();
    /// <summary>
    /// A mutable List, not an array, so choices can be added or removed in place.
    /// </summary>
    private List<CadOutputItemChoice> _cadOutputChoices = new();

    /// <summary>
    /// Two modes identified by "separate" and "merged", with literal English labels. The private
    /// setter allows the list to be replaced later.
    /// </summary>
    public IReadOnlyList<CadItemStlMode> CadItemStlModes { get; private set; } =
    [
        new CadItemStlMode("separate", "Separate STL files"),
        new CadItemStlMode("merged", "One merged STL"),
    ];

    public IReadOnlyList<CadItemPlacementChoice> CadItemPlacementChoices { get; private set; } = Array.Empty<CadItemPlacementChoice>();

    /// <summary>
    /// Two pose sources, Edit and Assembly, with literal English labels.
    /// </summary>
    public IReadOnlyList<CadItemPoseChoice> CadItemPoseSources { get; private set; } =
    [
        new CadItemPoseChoice(DesktopItemPoseSource.Edit, "Edit placement"),
        new CadItemPoseChoice(DesktopItemPoseSource.Assembly, "Assembly placement"),
    ];

    /// <summary>
    /// Readonly and created once per editor.
    /// </summary>
    private readonly DesktopTemplateFontService _nameplateFonts = new();
    /// <summary>
    /// Every nameplate build unions its meshes in one call and forwards the caller's token, so a
    /// superseded build can stop inside the boolean step. ReuseFirstOperandPreparation asks the
    /// kernel to keep the prepared first operand across the successive unions.
    /// </summary>
    private readonly NameplateGenerator _nameplateGenerator = new(
        (IReadOnlyList<CadMeshData> meshes, CancellationToken cancellation) =>
            ManifoldCadMeshBoolean.UnionMany(meshes, new CadBooleanExecutionOptions
            {
                CancellationToken = cancellation,
                ReuseFirstOperandPreparation = true,
            }));
    /// <summary>
    /// This token source marks the current nameplate output generation. Work started under an older
    /// source can be recognised as stale once it is replaced.
    /// </summary>
    private CancellationTokenSource _nameplateOutputEpoch = new();
    /// <summary>
    /// Internal with a private setter, and empty at start, so reading it before any build returns
    /// no timings.
    /// </summary>
    internal IReadOnlyDictionary<string, double> LastTemplateBuildTimings { get; private set; } = new Dictionary<string, double>();
    private string _nameplateLastFieldGroup = "outline";
    /// <summary>
    /// Reassignable ordinal map of pattern sources.
    /// </summary>
    private Dictionary<string, string> _nameplatePatternSources = new(StringComparer.Ordinal);
    /// <summary>
    /// Each shape name maps to a pair of doubles, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, (double, double)> _nameplateShapeSizes = new(StringComparer.Ordinal);

    private Dictionary<string, Guid> _nkrItemIds = new(StringComparer.Ordinal);
    private string _nkrName = "";
    private int _nkrResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _nkrQueuedSteps = new();
    private readonly Dictionary<string, string> _nkrDeferredDrafts = new(StringComparer.Ordinal);
    private string _nkrLastFieldGroup = "tool";
    private Task _nkrEvaluation = Task.CompletedTask;
    private Task _nkrFixTask = Task.CompletedTask;
    /// <summary>
    /// Batch row evaluations by ordinal key, reassignable as a whole.
    /// </summary>
    private Dictionary<string, NapkinRingBatchRowEvaluation> _nkrBatchEvaluations = new(StringComparer.Ordinal);
    private Task _nkrBatchCommitDone = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _nkrHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _nkrBlocks = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _nkrSvgSources = new(StringComparer.Ordinal);
    private readonly Dictionary<string, byte[]> _nkrTraceImages = new(StringComparer.Ordinal);
    private IReadOnlyDictionary<string, TemplateTextOutline> _nkrSavedOutlines = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
    private string _nkrSavedDigest = "-";
    /// <summary>
    /// Lock object for the napkin-ring text and outline caches.
    /// </summary>
    private readonly object _nkrTextGate = new();
    private readonly Dictionary<string, NapkinRingTextBundle> _nkrTextCache = new(StringComparer.Ordinal);
    private readonly Dictionary<(string, string), TemplateTextOutline> _nkrOutlineCache = new();
    private string _nkrViewMode = "whole";
    private int _nkrReference = 2;
    private string _nkrSection = "";
    private string _nkrLayoutView = "lay";
    /// <summary>
    /// Starts completed, like the other template tasks.
    /// </summary>
    private Task _nkrShowWrite = Task.CompletedTask;
    public NapkinRingViewViewModel NapkinRingView { get; } = new();

    /// <summary>
    /// An empty set means no source items are selected for output.
    /// </summary>
    private IReadOnlySet<Guid> _cadOutputSourceSelection = new HashSet<Guid>();
    /// <summary>
    /// Floating object ids start as an empty array.
    /// </summary>
    private Guid[] _cadOutputFloatingObjectIds = Array.Empty<Guid>();
    /// <summary>
    /// "single" is the starting colour mode for output.
    /// </summary>
    private string _selectedCadOutputColorKey = "single";
    /// <summary>
    /// Each item maps to a nullable block reason and a manual-engraved flag. A null reason can be
    /// told apart from an empty one.
    /// </summary>
    private IReadOnlyDictionary<Guid, (string? BlockReason, bool ManualEngraved)> _cadOutputAccentItems = new Dictionary<Guid, (string? BlockReason, bool ManualEngraved)>();
    private IReadOnlyDictionary<Guid, DesktopColorChangeHint> _cadOutputPauseHints = new Dictionary<Guid, DesktopColorChangeHint>();
    /// <summary>
    /// Each merged member has an item id, an optional height and an optional note; the list starts
    /// empty.
    /// </summary>
    private IReadOnlyList<(Guid ItemId, double? Height, string? Note)> _cadOutputMergedPauseMembers = Array.Empty<(Guid ItemId, double? Height, string? Note)>();

    private string _cadOutputTaskName = string.Empty;

    /// <summary>
    /// The three parameter operation strings start empty and notify through their generated
    /// properties.
    /// </summary>
    [ObservableProperty]
    private string _parameterOperationValue = "";

    [ObservableProperty]
    private string _parameterOperationError = "";

    [ObservableProperty]
    private string _parameterOperationResult = "";

    private readonly PatternCoasterGenerator _pcoGenerator = new(DeskPlateKernel);
    private Dictionary<string, Guid> _pcoItemIds = new(StringComparer.Ordinal);
    private string _pcoFocusRole = "body";
    private string _pcoName = "";
    private int _pcoResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _pcoQueuedSteps = new();
    private readonly Dictionary<string, string> _pcoDeferredDrafts = new(StringComparer.Ordinal);
    private string _pcoLastFieldGroup = "overall";
    private Task _pcoEvaluation = Task.CompletedTask;
    private Task _pcoFixTask = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _pcoHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _pcoBlocks = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _pcoSvgSources = new(StringComparer.Ordinal);
    private string _pcoViewMode = "use";
    private int _pcoReference = 2;
    private string _pcoSection = "mid";
    private readonly Dictionary<string, CadMeshData> _pcoSectionCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Library pattern options start as an empty array.
    /// </summary>
    private IReadOnlyList<CadPatternOption> _libraryPatternOptions = Array.Empty<CadPatternOption>();

    private readonly PenHolderGenerator _penGenerator = new(DeskPlateKernel);
    private string _penName = "";
    private int _penResultVersion = 1;
    private readonly Dictionary<string, DesktopTemplateFontFace> _penFaces = new(StringComparer.Ordinal);
    private readonly Dictionary<(DesktopTemplateFontFace, string), TemplateTextOutline> _penOutlineCache = new();
    private IReadOnlyDictionary<string, TemplateTextOutline> _penSavedOutlines = new Dictionary<string, TemplateTextOutline>();
    private IReadOnlyDictionary<string, TemplateVectorRegion> _penSavedPatterns = new Dictionary<string, TemplateVectorRegion>();
    /// <summary>
    /// Deferred drafts by ordinal key.
    /// </summary>
    private readonly Dictionary<string, string> _penDeferredDrafts = new(StringComparer.Ordinal);
    /// <summary>
    /// Font requests carry a stamp alongside the task so that stale completions can be detected per
    /// key.
    /// </summary>
    private readonly Dictionary<string, (long, Task)> _penFontRequests = new(StringComparer.Ordinal);
    private string _penLastFieldGroup = "overall";
    /// <summary>
    /// Contexts are keyed by object id plus an integer slot, so one object can hold several
    /// entries.
    /// </summary>
    private readonly Dictionary<(Guid, int), (string, string)> _penContexts = new();
    private readonly Dictionary<Guid, string> _penReferences = new();
    private readonly DeskPlateSuiteHeaderViewModel _penHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _penBlocks = new(StringComparer.Ordinal);
    /// <summary>
    /// The map view model is readonly and created once.
    /// </summary>
    private readonly PenHolderMapViewModel _penMap = new();

    private readonly PhotoPlaqueGenerator _plqGenerator = new(DeskPlateKernel);
    private Dictionary<string, Guid> _plqItemIds = new(StringComparer.Ordinal);
    private string _plqFocusRole = "panel";
    private string _plqName = "";
    private int _plqResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _plqQueuedSteps = new();
    private readonly Dictionary<string, string> _plqDeferredDrafts = new(StringComparer.Ordinal);
    private string _plqLastFieldGroup = "overall";
    private Task _plqEvaluation = Task.CompletedTask;
    private Task _plqFixTask = Task.CompletedTask;
    /// <summary>
    /// Each entry holds an Avalonia.Media IImage together with two integers, keyed by ordinal
    /// string.
    /// </summary>
    private readonly Dictionary<string, (IImage, int, int)> _plqPreviews = new(StringComparer.Ordinal);
    public PhotoPlaqueViewportViewModel PhotoPlaqueViewport { get; } = new();
    private readonly Dictionary<string, string> _plqImageNames = new(StringComparer.Ordinal);
    private readonly DeskPlateSuiteHeaderViewModel _plqHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _plqBlocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Raw image bytes and stored fields are kept in two ordinal maps, beside the image names
    /// above.
    /// </summary>
    private readonly Dictionary<string, byte[]> _plqImages = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PhotoPlaqueStoredField> _plqFields = new(StringComparer.Ordinal);
    private string _plqViewMode = "use";
    private int _plqReference = 2;
    private string _plqSection = "x";
    private readonly Dictionary<string, CadMeshData> _plqSectionCache = new(StringComparer.Ordinal);

    private readonly PictureFrameGenerator _pfrGenerator = new(DeskPlateKernel);
    private Dictionary<string, Guid> _pfrItemIds = new(StringComparer.Ordinal);
    private string _pfrFocusRole = "frame";
    /// <summary>
    /// A second ordinal role-to-id map kept beside _pfrItemIds; the two maps are separate
    /// instances.
    /// </summary>
    private Dictionary<string, Guid> _pfrStartIds = new(StringComparer.Ordinal);
    private string _pfrName = "";
    private int _pfrResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _pfrQueuedSteps = new();
    private readonly Dictionary<string, string> _pfrDeferredDrafts = new(StringComparer.Ordinal);
    private string _pfrLastFieldGroup = "overall";
    private Task _pfrEvaluation = Task.CompletedTask;
    private Task _pfrFixTask = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _pfrHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _pfrBlocks = new(StringComparer.Ordinal);
    private string _pfrViewMode = "use";
    private int _pfrReference = 2;
    private string _pfrSection = "mid";
    private readonly Dictionary<string, CadMeshData> _pfrSectionCache = new(StringComparer.Ordinal);

    /// <summary>
    /// The same import editor type as the door sign and storage label editors, here with its own
    /// string argument.
    /// </summary>
    private readonly DoorSignImportEditorViewModel _plainSvgEditor = new("Design.SvgImport");

    private readonly PlantClipGenerator _pclGenerator = new(DeskPlateKernel);
    private Dictionary<string, Guid> _pclItemIds = new(StringComparer.Ordinal);
    /// <summary>
    /// The focus role is matched against ordinal keys, so its casing matters.
    /// </summary>
    private string _pclFocusRole = "closure";
    private string _pclName = "";
    private int _pclResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _pclQueuedSteps = new();
    private readonly Dictionary<string, string> _pclDeferredDrafts = new(StringComparer.Ordinal);
    private string _pclLastFieldGroup = "overall";
    private Task _pclEvaluation = Task.CompletedTask;
    private Task _pclFixTask = Task.CompletedTask;
    /// <summary>
    /// The style warm-up task starts completed, like the evaluation and fix tasks.
    /// </summary>
    private Task _pclStyleWarm = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _pclHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _pclBlocks = new(StringComparer.Ordinal);
    private string _pclViewMode = "assembly";
    private string _pclSection = "band";
    private readonly Dictionary<string, CadMeshData> _pclSectionCache = new(StringComparer.Ordinal);

    private readonly PlanterGenerator _plnGenerator = new(DeskPlateKernel);
    private Dictionary<string, Guid> _plnItemIds = new(StringComparer.Ordinal);
    private string _plnFocusRole = "pot";
    private string _plnName = "";
    private int _plnResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _plnQueuedSteps = new();
    private readonly Dictionary<string, string> _plnDeferredDrafts = new(StringComparer.Ordinal);
    private string _plnLastFieldGroup = "overall";
    private Task _plnEvaluation = Task.CompletedTask;
    private Task _plnFixTask = Task.CompletedTask;
    private Task _plnStyleWarm = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _plnHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _plnBlocks = new(StringComparer.Ordinal);
    private string _plnViewMode = "assembly";
    private int _plnReference = 2;
    private string _plnSection = "mid";
    private readonly Dictionary<string, CadMeshData> _plnSectionCache = new(StringComparer.Ordinal);

    private readonly PlantLabelGenerator _pltGenerator = new(DeskPlateKernel);
    private Dictionary<string, Guid> _pltItemIds = new(StringComparer.Ordinal);
    private string _pltFocusRole = "body";
    private string _pltName = "";
    private int _pltResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _pltQueuedSteps = new();
    private readonly Dictionary<string, string> _pltDeferredDrafts = new(StringComparer.Ordinal);
    private string _pltLastFieldGroup = "overall";
    private Task _pltEvaluation = Task.CompletedTask;
    private Task _pltFixTask = Task.CompletedTask;
    private Task _pltStyleWarm = Task.CompletedTask;
    private IReadOnlyDictionary<string, TemplateTextOutline> _pltSavedOutlines = new Dictionary<string, TemplateTextOutline>();
    /// <summary>
    /// Lock object for the plant-label text and outline caches.
    /// </summary>
    private readonly object _pltTextGate = new();
    /// <summary>
    /// Outline cache keyed by font face and text, used together with _pltTextGate.
    /// </summary>
    private readonly Dictionary<(DesktopTemplateFontFace, string), TemplateTextOutline> _pltOutlineCache = new();
    /// <summary>
    /// Each text cache entry pairs the text input with the outlines made from it, so both are
    /// stored and read together.
    /// </summary>
    private readonly Dictionary<string, (PlantLabelTextInput Input, IReadOnlyDictionary<string, TemplateTextOutline> Outlines)> _pltTextCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts completed, so the font task can be awaited before any font load.
    /// </summary>
    private Task _pltFontTask = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _pltHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _pltBlocks = new(StringComparer.Ordinal);
    private string _pltViewMode = "soil";
    private string _pltPathKind = "soil";
    private int _pltReference = 2;
    private string _pltSection = "long";
    private readonly Dictionary<string, CadMeshData> _pltSectionCache = new(StringComparer.Ordinal);

    [ObservableProperty]
    private string _recordText = "";

    [ObservableProperty]
    private string _recordError = "";

    [ObservableProperty]
    private string _measurementExpected = "";

    /// <summary>
    /// Held as a string, not a number, so the field keeps the text as entered; "0.1" is its
    /// starting text.
    /// </summary>
    [ObservableProperty]
    private string _measurementTolerance = "0.1";

    public ObservableCollection<CadReferenceWorkspaceOption> ReferenceWorkspaceOptions { get; } = new();

    /// <summary>
    /// Plain doubles, not observable properties, all starting at 200; changing them raises no
    /// notification.
    /// </summary>
    private double _customReferenceWidth = 200d;

    private double _customReferenceDepth = 200d;

    private double _customReferenceHeight = 200d;

    private readonly ShimWedgeGenerator _shwGenerator = new(DeskPlateKernel);
    private string _shwName = "";
    private int _shwResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _shwQueuedSteps = new();
    private readonly Dictionary<string, string> _shwDeferredDrafts = new(StringComparer.Ordinal);
    private string _shwLastFieldGroup = "shape";
    private Task _shwEvaluation = Task.CompletedTask;
    private Task _shwFixTask = Task.CompletedTask;
    /// <summary>
    /// Starts completed like the other style warm-up tasks.
    /// </summary>
    private Task _shwStyleWarm = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _shwHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _shwBlocks = new(StringComparer.Ordinal);
    private string _shwViewMode = "use";
    private int _shwReference = 2;
    private string _shwSection = "long";

    /// <summary>
    /// Private setter with an empty default.
    /// </summary>
    public IReadOnlyList<CadItemPlacementChoice> SliceReceiveModes { get; private set; } = Array.Empty<CadItemPlacementChoice>();

    private readonly SoapDishGenerator _sdhGenerator = new(DeskPlateKernel);
    private Dictionary<string, Guid> _sdhItemIds = new(StringComparer.Ordinal);
    /// <summary>
    /// The focus role "soapSupport" is matched ordinally, so its camel casing must match the keys
    /// exactly.
    /// </summary>
    private string _sdhFocusRole = "soapSupport";
    private string _sdhName = "";
    private int _sdhResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _sdhQueuedSteps = new();
    private readonly Dictionary<string, string> _sdhDeferredDrafts = new(StringComparer.Ordinal);
    private string _sdhLastFieldGroup = "support";
    private Task _sdhEvaluation = Task.CompletedTask;
    private Task _sdhFixTask = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _sdhHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _sdhBlocks = new(StringComparer.Ordinal);
    private string _sdhViewMode = "use";
    private int _sdhReference = 35;
    /// <summary>
    /// Each section entry pairs a string with a mesh under an ordinal key.
    /// </summary>
    private readonly Dictionary<string, (string, CadMeshData)> _sdhSectionCache = new(StringComparer.Ordinal);

    private string _sourceImpactNames = "";
    /// <summary>
    /// Get-only observable collection, updated in place.
    /// </summary>
    public ObservableCollection<CadObject> ArchivedInputs { get; } = new();

    private Dictionary<string, Guid> _sclItemIds = new(StringComparer.Ordinal);
    private string _sclName = "";
    private int _sclResultVersion = 1;
    /// <summary>
    /// Extra parameter values by ordinal name, reassignable as a whole.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> _sclExtras = new(StringComparer.Ordinal);
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _sclQueuedSteps = new();
    private readonly Dictionary<string, string> _sclDeferredDrafts = new(StringComparer.Ordinal);
    private string _sclLastFieldGroup = "bore";
    private Task _sclEvaluation = Task.CompletedTask;
    /// <summary>
    /// This cache is paired with _sclEvalOrder, which records insertion order. Keep both in step.
    /// </summary>
    private readonly Dictionary<string, SplitCollarEvaluation> _sclEvalCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds cache keys in insertion order; dequeuing returns the oldest first.
    /// </summary>
    private readonly Queue<string> _sclEvalOrder = new();
    private Task _sclFixTask = Task.CompletedTask;
    /// <summary>
    /// Typed as the base TemplateParameterValue, starting as a TemplateEnumValue.
    /// </summary>
    private TemplateParameterValue _sclStoredDeltaView = new TemplateEnumValue("dia");
    /// <summary>
    /// Each card key maps to a string plus a list of images.
    /// </summary>
    private readonly Dictionary<string, (string, IReadOnlyList<DeskPlateImage>)> _sclCardImages = new(StringComparer.Ordinal);
    /// <summary>
    /// Commands are held per key as System.Windows.Input.ICommand, the interface that bindings
    /// call.
    /// </summary>
    private readonly Dictionary<string, System.Windows.Input.ICommand> _sclCardCommands = new(StringComparer.Ordinal);
    /// <summary>
    /// A frozen collar keeps its template info, the objects it produced, and its scope together
    /// under the object id.
    /// </summary>
    private readonly Dictionary<Guid, (CadFrozenTemplateInfo, CadObject[], SplitCollarFrozenScope)> _sclFrozenScopes = new();
    private readonly DeskPlateSuiteHeaderViewModel _sclHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _sclBlocks = new(StringComparer.Ordinal);
    /// <summary>
    /// The collar pose reading lives only as long as its evaluation object; replacing the
    /// evaluation discards it.
    /// </summary>
    private readonly ConditionalWeakTable<SplitCollarEvaluation, SplitCollarPoseReadingValue> _sclPoseReadings = new();
    private IReadOnlyList<DeskPlateLine> _sclBlockStatus = Array.Empty<DeskPlateLine>();
    private IReadOnlyList<DeskPlateNotice> _sclBlockIssues = Array.Empty<DeskPlateNotice>();
    private string _sclSection = "";
    public SplitCollarViewViewModel SplitCollarView { get; } = new();
    private string _sclViewMode = "whole";

    private readonly SpongeRackGenerator _srkGenerator = new(DeskPlateKernel);
    private string _srkName = "";
    private int _srkResultVersion = 1;
    /// <summary>
    /// The two maps are named Clicked and IndependentDelta; the element type is still the same as
    /// the unnamed queues.
    /// </summary>
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue> Clicked, IReadOnlyDictionary<string, TemplateParameterValue> IndependentDelta)> _srkQueuedSteps = new();
    private readonly Dictionary<string, string> _srkDeferredDrafts = new(StringComparer.Ordinal);
    private string _srkLastFieldGroup = "overall";
    private Task _srkEvaluation = Task.CompletedTask;
    private Task _srkFixTask = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _srkHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _srkBlocks = new(StringComparer.Ordinal);
    private string _srkViewMode = "use";
    private int _srkReference = 35;

    private Dictionary<string, Guid> _stcItemIds = new(StringComparer.Ordinal);
    private string _stcName = "";
    private int _stcResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _stcQueuedSteps = new();
    private readonly Dictionary<string, string> _stcDeferredDrafts = new(StringComparer.Ordinal);
    private string _stcLastFieldGroup = "plate";
    private Task _stcEvaluation = Task.CompletedTask;
    private Task _stcFixTask = Task.CompletedTask;
    /// <summary>
    /// The suggest task starts completed, like the evaluation and fix tasks.
    /// </summary>
    private Task _stcSuggestTask = Task.CompletedTask;
    /// <summary>
    /// Numbers and raw element strings are kept in two ordinal maps by the same kind of key.
    /// </summary>
    private readonly Dictionary<string, DeskPlateNumber> _stcNumbers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _stcElementRaw = new(StringComparer.Ordinal);
    private readonly DeskPlateSuiteHeaderViewModel _stcHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _stcBlocks = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _stcSvgSources = new(StringComparer.Ordinal);
    private readonly Dictionary<string, byte[]> _stcTraceImages = new(StringComparer.Ordinal);
    private IReadOnlyDictionary<string, TemplateTextOutline> _stcSavedOutlines = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
    private string _stcSavedDigest = "-";
    /// <summary>
    /// Lock object for the stencil text and outline caches.
    /// </summary>
    private readonly object _stcTextGate = new();
    private readonly Dictionary<string, StencilTextBundle> _stcTextCache = new(StringComparer.Ordinal);
    private readonly Dictionary<(string, string), TemplateTextOutline> _stcOutlineCache = new();
    private string _stcViewMode = "whole";
    private int _stcReference = 2;
    private string _stcSection = "xMid";
    /// <summary>
    /// The draw view starts as "open".
    /// </summary>
    private string _stcDrawView = "open";
    public StencilViewViewModel StencilView { get; } = new();

    private readonly StorageBoxGenerator _boxGenerator = new(DeskPlateKernel);
    private string _boxName = "";
    private int _boxResultVersion = 1;
    private readonly Dictionary<(DesktopTemplateFontFace, string), TemplateTextOutline> _boxOutlineCache = new();
    private IReadOnlyDictionary<string, TemplateTextOutline> _boxSavedOutlines = new Dictionary<string, TemplateTextOutline>();
    private IReadOnlyDictionary<string, TemplateVectorRegion> _boxSavedPatterns = new Dictionary<string, TemplateVectorRegion>();
    private string _boxLastFieldGroup = "outline";
    private readonly DeskPlateSuiteHeaderViewModel _boxHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _boxBlocks = new(StringComparer.Ordinal);
    /// <summary>
    /// The cell map view model is readonly and created once.
    /// </summary>
    private readonly StorageBoxCellMapViewModel _boxCellMap = new();

    private readonly StorageLabelGenerator _labelGenerator = new(DeskPlateKernel);
    private readonly DoorSignImportEditorViewModel _labelImportEditor = new("Design.StorageLabel");
    /// <summary>
    /// Readonly, so this id map is edited in place rather than replaced.
    /// </summary>
    private readonly Dictionary<string, Guid> _labelItemIds = new(StringComparer.Ordinal);
    private string _labelName = "";
    private int _labelResultVersion = 1;
    private readonly Dictionary<(DesktopTemplateFontFace, string), TemplateTextOutline> _labelOutlineCache = new();
    private IReadOnlyDictionary<string, TemplateTextOutline> _labelSavedOutlines = new Dictionary<string, TemplateTextOutline>();
    private IReadOnlyDictionary<string, TemplateVectorRegion> _labelSavedPatterns = new Dictionary<string, TemplateVectorRegion>();
    private string _labelLastFieldGroup = "main";

    /// <summary>
    /// Unlike the int progress fields of the templates, this one is an observable double, starting
    /// at 40.
    /// </summary>
    [ObservableProperty]
    private double _insertProgress = 40d;

    private readonly DeskPlateSuiteHeaderViewModel _labelHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _labelBlocks = new(StringComparer.Ordinal);

    /// <summary>
    /// Starts true through the generated ShowTemplateAccent property.
    /// </summary>
    [ObservableProperty]
    private bool _showTemplateAccent = true;

    private readonly ToothbrushRackGenerator _tbrGenerator = new(DeskPlateKernel);
    private Dictionary<string, Guid> _tbrItemIds = new(StringComparer.Ordinal);
    private string _tbrFocusRole = "rack";
    /// <summary>
    /// The position starts as the string "t1".
    /// </summary>
    private string _tbrPosition = "t1";
    private string _tbrName = "";
    private int _tbrResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _tbrQueuedSteps = new();
    private readonly Dictionary<string, string> _tbrDeferredDrafts = new(StringComparer.Ordinal);
    private string _tbrLastFieldGroup = "fit";
    private Task _tbrEvaluation = Task.CompletedTask;
    private Task _tbrFixTask = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _tbrHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _tbrBlocks = new(StringComparer.Ordinal);
    private string _tbrViewMode = "use";
    private int _tbrReference = 35;
    private readonly Dictionary<string, (string, CadMeshData)> _tbrSectionCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Get-only observable collection, updated in place.
    /// </summary>
    public ObservableCollection<CadTopologySelectionItem> TopologySelections { get; } = new();
    private readonly HashSet<Guid> _collapsedDesignItems = new();
    /// <summary>
    /// Keyed by string rather than Guid, unlike the neighbouring collapsed-id sets, and named for
    /// the expanded state.
    /// </summary>
    private readonly HashSet<string> _expandedTreeInputs = new();

    private readonly TubeCapGenerator _tcapGenerator = new(DeskPlateKernel);
    private string _tcapName = "";
    private int _tcapResultVersion = 1;
    private readonly List<(object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>)> _tcapQueuedSteps = new();
    private readonly Dictionary<string, string> _tcapDeferredDrafts = new(StringComparer.Ordinal);
    private string _tcapLastFieldGroup = "shape";
    private Task _tcapEvaluation = Task.CompletedTask;
    private Task _tcapFixTask = Task.CompletedTask;
    private Task _tcapStyleWarm = Task.CompletedTask;
    private readonly DeskPlateSuiteHeaderViewModel _tcapHeader = new();
    private readonly Dictionary<string, DeskPlateBlockViewModel> _tcapBlocks = new(StringComparer.Ordinal);
    private string _tcapViewMode = "use";
    private int _tcapReference = 2;
    private string _tcapSection = "axis";

    /// <summary>
    /// Created with an empty header; only its key and the tag "linear" carry text.
    /// </summary>
    private readonly PpTabItem _designLinearArrayType = new("", null, true, "Design.Editor.ArrayPanel.Type.Linear", "linear");
    private string _designOutputRequestSummary = string.Empty;
    /// <summary>
    /// Observed assembly values start as an empty array.
    /// </summary>
    private IReadOnlyList<AssemblyNumberField> _designObservedAssemblyValues = Array.Empty<AssemblyNumberField>();

    [ObservableProperty]
    private bool _showViewportDimensions = true;

    /// <summary>
    /// The door-sign dimension groups double as the initial option set, and their first entry is
    /// the starting selection.
    /// </summary>
    [ObservableProperty]
    private ViewportDimensionGroupOption _selectedDimensionGroup = DoorSignDimensionGroups[0];

    /// <summary>
    /// The options start as the same DoorSignDimensionGroups list the default selection is taken
    /// from, so the initial selection is one of the offered options.
    /// </summary>
    private IReadOnlyList<ViewportDimensionGroupOption> _dimensionGroupOptions = DoorSignDimensionGroups;
    /// <summary>
    /// The group value starts as "auto".
    /// </summary>
    private string _dimensionGroupValue = "auto";

    /// <summary>
    /// The optional dependencies fall back to defaults; only the session and mesh compiler are
    /// required.
    /// </summary>
    public CadEditorViewModel(
        CadDesignSession session,
        DesktopCadMeshCompiler meshCompiler,
        Brinelor.Desktop.Cad.DesktopProjectRecoveryStore recoveryStore = null,
        CustomShapeStore customShapeStore = null,
        IDesktopCadBrepEvaluator brepEvaluator = null)
    {
        // The explicit string cast picks the constructor overload that takes a string when no
        // evaluator is injected. Without it, a bare null could be ambiguous between overloads.
        _brepEvaluator = brepEvaluator ?? new DesktopCadBrepEvaluator((string)null);
        // The tab selections are written to their backing fields, not their properties, so no
        // change notifications fire while the object is half-built. Index 0 requires each option
        // list to be non-empty.
        _selectedLeftTabOption = _leftTabOptions[0];
        _selectedCommandTab = _commandTabs[0];
        _selectedInspectorTabOption = _inspectorTabOptions[0];
        _selectedArrayModeOption = _arrayModeOptions[0];
        // The session is stored before SessionChanged is subscribed below, so the handler can read
        // _session as soon as it is attached.
        _session = session;
        // The default part name is read from CadTexts with a resource key, so it uses the language
        // active at construction.
        _assemblyName = CadTexts["Design.Assembly.Ui.DefaultPartName"];
        // Without an injected store, custom shapes are kept under the per-user local application
        // data folder. The path is combined from separate segments so the platform separator is
        // used.
        _customShapeStore = customShapeStore ?? new CustomShapeStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brinelor Desktop Global",
            "CAD",
            "CustomShapes"));
        // Kept exactly as passed. Unlike the custom shape store, no default is created, so
        // _recoveryStore stays null when none is injected.
        _recoveryStore = recoveryStore;
        // The mesh compiler is required and stored as given.
        _meshCompiler = meshCompiler;
        // Lists every CadTextFontFamily value in declaration order, so adding a font family enum
        // member adds it here automatically.
        Fonts = new ObservableCollection<CadTextFontFamily>(Enum.GetValues<CadTextFontFamily>());

        // The handler is attached before the workspace and object tree are built below. A
        // SessionChanged raised during that setup already reaches this view model. All fields this
        // handler might read are set by field initializers or by the lines above.
        _session.SessionChanged += OnSessionChanged;
        // The session asks every template in turn, and the first non-null reason wins. Each check
        // should return null for ids it does not own. A template placed earlier in this chain
        // shadows a later one if both return a reason for the same id, so reordering changes which
        // message the session shows.
        _session.PartSetReadiness = id =>
            DeskPlateReadinessReason(id)
            ?? DoorSignReadinessReason(id)
            ?? StorageLabelReadinessReason(id)
            ?? StorageBoxReadinessReason(id)
            ?? DeskTrayReadinessReason(id)
            ?? PenHolderReadinessReason(id)
            ?? LiddedBoxReadinessReason(id)
            ?? DeviceStandReadinessReason(id)
            ?? CableOrganizerReadinessReason(id)
            ?? CableWinderReadinessReason(id)
            ?? HeadphoneStandReadinessReason(id)
            ?? SoapDishReadinessReason(id)
            ?? SpongeRackReadinessReason(id)
            ?? ToothbrushRackReadinessReason(id)
            ?? BagClipReadinessReason(id)
            ?? LightHookReadinessReason(id)
            ?? KnobPullReadinessReason(id)
            ?? TubeCapReadinessReason(id)
            ?? ShimWedgeReadinessReason(id)
            ?? PlantLabelReadinessReason(id)
            ?? PlanterReadinessReason(id)
            ?? PlantClipReadinessReason(id)
            ?? FlowerFrogReadinessReason(id)
            ?? PictureFrameReadinessReason(id)
            ?? HolidayPendantReadinessReason(id)
            ?? PatternCoasterReadinessReason(id)
            ?? PhotoPlaqueReadinessReason(id)
            ?? CookieCutterReadinessReason(id)
            ?? HandStampReadinessReason(id)
            ?? StencilReadinessReason(id)
            ?? EmbossToolReadinessReason(id)
            ?? NapkinRingReadinessReason(id)
            ?? BookmarkReadinessReason(id)
            ?? BearingHousingReadinessReason(id)
            ?? BushingReadinessReason(id)
            ?? SplitCollarReadinessReason(id);
        // This freeze chain covers fewer templates than the readiness chain. Templates missing
        // here always yield null, so they never block a freeze. As with readiness, the first
        // non-null block wins, and every block must return null for instances it does not
        // recognise.
        _session.PartSetFreezeBlock = instance =>
            TubeCapFreezeBlock(instance)
            ?? ShimWedgeFreezeBlock(instance)
            ?? PlantLabelFreezeBlock(instance)
            ?? PlanterFreezeBlock(instance)
            ?? PlantClipFreezeBlock(instance)
            ?? FlowerFrogFreezeBlock(instance)
            ?? PictureFrameFreezeBlock(instance)
            ?? HolidayPendantFreezeBlock(instance)
            ?? PatternCoasterFreezeBlock(instance)
            ?? PhotoPlaqueFreezeBlock(instance)
            ?? CookieCutterFreezeBlock(instance)
            ?? HandStampFreezeBlock(instance)
            ?? StencilFreezeBlock(instance)
            ?? EmbossToolFreezeBlock(instance)
            ?? NapkinRingFreezeBlock(instance)
            ?? BookmarkFreezeBlock(instance)
            ?? BearingHousingFreezeBlock(instance)
            ?? BushingFreezeBlock(instance)
            ?? SplitCollarFreezeBlock(instance);

        // The reference workspace is initialised before the tree refresh, so the first refresh
        // runs with workspace options present.
        InitializeReferenceWorkspace();
        // Builds the object tree from the session stored above, before the editor mode is set.
        RefreshObjectTree();
        // The editor mode is set last, through the property, so any change handler it triggers
        // sees the session, stores and tree already in place.
        SelectedEditorMode = EditorModeOptions[0];
    }
}
