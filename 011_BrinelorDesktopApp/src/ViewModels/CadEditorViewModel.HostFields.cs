/*
 * Declares the private state that the CadEditorViewModel partial files share. Nothing in it runs
 * code. The same roles recur from host to host: candidate and observed documents, a build ticket,
 * committing and confirming flags, long serial and generation counters, cancellation sources
 * paired with string keys, and cached last models and notes. The knob pull code shows how one such
 * pair is used: a key names the search in flight and a stored tuple holds its result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PictureFrame;

namespace Brinelor.Desktop.App.ViewModels;

// Host state of the template editors, the BREP tool preview and the assembly gestures that the
// named CadEditorViewModel parts read and write (same forms as the sibling templates' fields).
public sealed partial class CadEditorViewModel
{
    // Picture frame host.
    private CadDocument? _pfrCandidate, _pfrObservedDocument;
    private TemplateBuildTicket? _pfrTicket;
    private bool _pfrCommitting, _pfrConfirming, _pfrUpdating, _pfrLastStepStructural;
    private long _pfrConfirmSerial, _pfrGeneration;
    private Task<string?>? _pfrConfirmTask;
    /// <summary>
    /// Each cancellation source is paired with a string key below, like the knob pull pair
    /// _kplFixCancel and _kplFixKey, where the key names the search that is running.
    /// </summary>
    private CancellationTokenSource? _pfrDelay, _pfrEvalCancel, _pfrFixCancel;
    private string? _pfrEvalKey, _pfrFixKey;
    /// <summary>
    /// The tuple elements are unnamed, so code reads them as Item1 and Item2. The knob pull and
    /// shim wedge tuples name theirs instead.
    /// </summary>
    private (string, IReadOnlyList<PictureFrameFix>)? _pfrFixes;
    private PictureFrameModel? _pfrLastModel;
    /// <summary>
    /// Notes are Func&lt;string&gt;, so their text is produced each time one is invoked rather than
    /// fixed when it is assigned.
    /// </summary>
    private Func<string>? _pfrMembersNote, _pfrNote;
    /// <summary>
    /// The origins are non-nullable CadVector3 values. Only _nameplatePlacement, declared as
    /// CadVector3?, can use null to mean that no placement is set.
    /// </summary>
    private CadVector3 _pfrOrigin;
    private Dictionary<string, TemplateParameterValue>? _pfrPriorInput;
    private Task? _pfrStepQueue;
    /// <summary>
    /// Each draft note tuple pairs a string with note text. The string element is named Hash here
    /// and Fingerprint, Key or input in other hosts; only that name differs.
    /// </summary>
    private (string Hash, Func<string> Text)? _pfrSwitchDraftNote;

    // Shim wedge host.
    private CadDocument? _shwCandidate, _shwObservedDocument;
    private TemplateBuildTicket? _shwTicket;
    private bool _shwCommitting;
    private CancellationTokenSource? _shwEvalCancel, _shwFixCancel;
    private string? _shwEvalKey, _shwFixKey;
    /// <summary>
    /// The shim wedge result splits its list into Settings and Geometry under one key. The soap
    /// dish tuple has the same shape, with lowercase element names.
    /// </summary>
    private (string Key, IReadOnlyList<ShimWedgeFix> Settings, IReadOnlyList<ShimWedgeFix> Geometry)? _shwFixes;
    private ShimWedgeModel? _shwLastModel;
    private Func<string>? _shwBodyNote;

    // Soap dish host.
    private CadDocument? _sdhObservedDocument;
    private TemplateBuildTicket? _sdhTicket;
    private bool _sdhCommitting;
    private CancellationTokenSource? _sdhEvalCancel, _sdhFixCancel;
    private string? _sdhEvalKey, _sdhFixKey;
    private (string key, IReadOnlyList<SoapDishFix> diag, IReadOnlyList<SoapDishFix> notes)? _sdhFixes;
    private long _sdhGeneration;
    private SoapDishModel? _sdhLastModel;
    private Func<string>? _sdhMembersNote;
    private CadVector3 _sdhOrigin;

    // Planter host.
    private CadDocument? _plnCandidate;
    private TemplateBuildTicket? _plnTicket;
    private bool _plnConfirming;
    private long _plnConfirmSerial;
    private Task<string?>? _plnConfirmTask;
    private CancellationTokenSource? _plnDelay;
    private Func<string>? _plnMembersNote, _plnNote;
    private long _plnHoldSerial;
    private (string Fingerprint, Func<string> Text)? _plnSwitchDraftNote;

    // Photo plaque host.
    private bool _plqConfirming;
    private long _plqConfirmSerial, _plqGeneration, _plqHoldSerial;
    private Task<string?>? _plqConfirmTask;
    private CadVector3 _plqOrigin;
    private (string Key, Func<string> Text)? _plqSwitchDraftNote;

    // Plant label host.
    private CadDocument? _pltCandidate, _pltObservedDocument;
    private TemplateBuildTicket? _pltTicket;
    private bool _pltCommitting;
    private long _pltGeneration;
    private Func<string>? _pltMembersNote;
    private CadVector3 _pltOrigin;

    // Tube cap host.
    private CadDocument? _tcapCandidate, _tcapObservedDocument;
    private TemplateBuildTicket? _tcapTicket;
    private bool _tcapCommitting, _tcapBusy;
    private long _tcapGeneration;
    private Func<string>? _tcapBodyNote;
    private CadVector3 _tcapOrigin;

    // Desk tray host.
    private CadDocument? _trayCandidate;
    private TemplateBuildTicket? _trayTicket;
    private long _trayGeneration;
    private CadVector3 _trayOrigin;

    // Knob pull host.
    private CadDocument? _kplCandidate;
    private TemplateBuildTicket? _kplTicket;
    private bool _kplLastStepStructural;
    private KnobPullModel? _kplLastModel;
    private Func<string>? _kplBodyNote;
    private CadDocument? _kplObservedDocument;
    private bool _kplCommitting;
    private CancellationTokenSource? _kplEvalCancel, _kplFixCancel;
    private string? _kplEvalKey;
    /// <summary>
    /// Key is compared with KnobPullParameterResolver.InputKey before the tuple is reused. Fixes is
    /// split into issue and note lists each time it is read. _kplFixKey, the key of the running
    /// search, is declared with that code.
    /// </summary>
    private (string Key, IReadOnlyList<KnobPullFix> Fixes)? _kplFixes;
    private CadVector3 _kplOrigin;

    // Cable organizer host.
    private CadDocument? _clipCandidate;
    private TemplateBuildTicket? _clipTicket;
    private Func<string>? _clipMembersNote;

    // Other template hosts: edit-session generations and placement origins.
    private long _nameplateGeneration, _sclGeneration, _standGeneration, _tbrGeneration, _boxGeneration;
    private TemplateTextOutline? _nameplateOutline;
    private CadVector3? _nameplatePlacement;
    private DesktopTemplateFontFace? _nameplateResolvedFace;
    private bool _nameplateCoverableFont;
    private CadDocument? _sclObservedDocument;
    private Func<string>? _sclMembersNote;
    private bool _sclCommitting, _sclRebuilding;

    // Pattern coaster host.
    private Func<string>? _pcoNote;
    private CancellationTokenSource? _pcoEvalCancel;
    private bool _pcoConfirming;
    private long _pcoConfirmSerial;
    private Task<string?>? _pcoConfirmTask;
    private (string input, Func<string> Text)? _pcoSwitchDraftNote;
    private CadVector3 _standOrigin, _tbrOrigin, _labelOrigin, _boxOrigin, _bmkOrigin, _emtOrigin;
    private CancellationTokenSource? _bmkBatchCancel;
    private long _bmkBatchToken, _pcoHoldSerial;
    /// <summary>
    /// A compile-time constant, so it takes no storage in each instance.
    /// </summary>
    private const string _emtKeyPrefix = "Design.EmbossTool.";
    private bool _emtTranslucent;
    private DeskPlateProgress? _emtViewProgress;

    // BREP tool preview.
    private string? _activeBrepTool;
    private BrepToolTypeChoice? _selectedBrepToolType;
    private bool _brepToolApplying, _brepPopulatingPattern, _brepPopulatingAssembly;
    private string? _brepToolPreviewBase, _brepToolPreviewCandidate, _brepToolPreviewRequestKey, _brepToolPreviewShownKey;
    private CancellationTokenSource? _brepToolPreviewCancellation, _brepSurfaceDiagnosticCancellation;
    private long _brepToolPreviewGeneration, _brepPreviewStarted;
    private bool _brepToolPreviewHooked, _brepToolPreviewRequesting, _brepToolPreviewStateNotice;
    private ModelWorkspaceSnapshot? _brepToolPreviewSnapshot;
    /// <summary>
    /// Reads as None, the enum's zero value, until it is first assigned.
    /// </summary>
    private BrepToolPreviewState _brepToolPreviewState;
    private DesktopCadBrepSurfaceDiagnostic? _brepSurfaceDiagnostic;
    private Timer? _brepPreviewElapsedTimer;
    private BrepToolTipText? _toolTips;

    // Assembly gestures and placement.
    private CadDocument? _assemblyGestureSource, _assemblyGestureResult;
    /// <summary>
    /// Guid is a value type, so with no part set this field holds Guid.Empty rather than null,
    /// unlike the Guid? _groupNameSourceId.
    /// </summary>
    private Guid _assemblyGesturePart;
    private bool _assemblyStepGesture, _assemblyPlacementReview;
    private double[]? _assemblyMoveBaseline;

    // Design item measurement, group name and DSL preview.
    private string? _designItemMeasurementKey;
    private bool _designItemMeasurementValid;
    private CadVector3? _designItemMeasuredSize;
    private string? _groupNameSource;
    private Guid? _groupNameSourceId;
    private bool _lastCanModifyForPurpose;
    private CadDesignDslPreview? _dslPreview;
}

/// <summary>State of the BREP tool preview shown beside the tool panel.</summary>
public enum BrepToolPreviewState
{
    /// <summary>
    /// None is the zero member, so an unassigned BrepToolPreviewState field reads None. By
    /// declaration order the rest are Stale 1, Working 2, Ready 3 and Failed 4.
    /// </summary>
    None,
    Stale,
    Working,
    Ready,
    Failed,
}
