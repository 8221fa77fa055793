// Fields and styled properties of the software preview control. The file is added: the control's
// code reads and writes these names; where GpuModelWorkspacePreviewControl has the same name, its
// declaration (type, default) is copied, the rest take the type their uses give them.
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Brinelor.Desktop.App.Editor;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Workspace;
using TorviNia.Geometry;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class ModelWorkspacePreviewControl : Control
{
    // A new snapshot is drawn at once; the draw also starts its full software geometry.
    static ModelWorkspacePreviewControl() => AffectsRender<ModelWorkspacePreviewControl>(SnapshotProperty);

    /// <summary>
    /// _language is readonly and has no initializer, so it is set here. The subscription gets
    /// InvalidateVisual as its callback, so whatever it reports leads to a redraw.
    /// </summary>
    public ModelWorkspacePreviewControl()
    {
        _language = new ControlLanguageSubscription(this, InvalidateVisual);
    }

    /// <summary>
    /// Only this property is passed to AffectsRender in the static constructor. Changes to the
    /// other properties below do not request a redraw through that mechanism.
    /// </summary>
    public static readonly StyledProperty<ModelWorkspaceSnapshot?> SnapshotProperty =
        AvaloniaProperty.Register<ModelWorkspacePreviewControl, ModelWorkspaceSnapshot?>(nameof(Snapshot));

    /// <summary>
    /// The default is true, so the plate shows unless a binding or style turns it off.
    /// </summary>
    public static readonly StyledProperty<bool> IsBuildPlateVisibleProperty =
        AvaloniaProperty.Register<ModelWorkspacePreviewControl, bool>(nameof(IsBuildPlateVisible), true);

    /// <summary>
    /// The validate callback refuses NaN, infinities and values outside 0 to 1, such as 1.5 or
    /// -0.1; the default 1 passes. EffectiveBuildPlateOpacity uses this value only while the
    /// rotation dial is visible.
    /// </summary>
    public static readonly StyledProperty<double> RotationPlateOpacityProperty =
        AvaloniaProperty.Register<ModelWorkspacePreviewControl, double>(
            nameof(RotationPlateOpacity),
            1d,
            validate: static value => double.IsFinite(value) && value >= 0d && value <= 1d);

    /// <summary>
    /// The default is true, like IsBuildPlateVisible.
    /// </summary>
    public static readonly StyledProperty<bool> ScaleAxisHandlesEnabledProperty =
        AvaloniaProperty.Register<ModelWorkspacePreviewControl, bool>(nameof(ScaleAxisHandlesEnabled), true);

    /// <summary>
    /// No default is given, so the enum's zero value applies.
    /// </summary>
    public static readonly StyledProperty<WorkspaceGizmoMode> GizmoModeProperty =
        AvaloniaProperty.Register<ModelWorkspacePreviewControl, WorkspaceGizmoMode>(nameof(GizmoMode));

    /// <summary>
    /// The default is Uniform rather than the enum's zero value.
    /// </summary>
    public static readonly StyledProperty<WorkspaceTransformAxis> TransformAxisProperty =
        AvaloniaProperty.Register<ModelWorkspacePreviewControl, WorkspaceTransformAxis>(
            nameof(TransformAxis), WorkspaceTransformAxis.Uniform);

    /// <summary>
    /// The brush radius starts at 4.
    /// </summary>
    public static readonly StyledProperty<double> BrushRadiusProperty =
        AvaloniaProperty.Register<ModelWorkspacePreviewControl, double>(nameof(BrushRadius), 4d);

    public static readonly StyledProperty<IReadOnlyList<string>?> FilamentColorsProperty =
        AvaloniaProperty.Register<ModelWorkspacePreviewControl, IReadOnlyList<string>?>(nameof(FilamentColors));

    /// <summary>
    /// The literal 0 becomes 0.0 as the double default.
    /// </summary>
    public static readonly StyledProperty<double> SectionViewPercentProperty =
        AvaloniaProperty.Register<ModelWorkspacePreviewControl, double>(nameof(SectionViewPercent), 0);

    public static readonly StyledProperty<WorkspaceMeasurement?> MeasurementProperty =
        AvaloniaProperty.Register<ModelWorkspacePreviewControl, WorkspaceMeasurement?>(nameof(Measurement));

    public static readonly StyledProperty<WorkspaceCutPlanePreview?> CutPlanePreviewProperty =
        AvaloniaProperty.Register<ModelWorkspacePreviewControl, WorkspaceCutPlanePreview?>(nameof(CutPlanePreview));

    public static readonly StyledProperty<string?> PrinterDisplayNameProperty =
        AvaloniaProperty.Register<ModelWorkspacePreviewControl, string?>(nameof(PrinterDisplayName));

    public static readonly StyledProperty<WorkspacePrimeTowerPreview?> PrimeTowerPreviewProperty =
        AvaloniaProperty.Register<ModelWorkspacePreviewControl, WorkspacePrimeTowerPreview?>(nameof(PrimeTowerPreview));

    /// <summary>
    /// FeatureEdges and SelectionOutlines both default to false.
    /// </summary>
    public static readonly StyledProperty<bool> FeatureEdgesProperty =
        AvaloniaProperty.Register<ModelWorkspacePreviewControl, bool>(nameof(FeatureEdges));

    public static readonly StyledProperty<bool> SelectionOutlinesProperty =
        AvaloniaProperty.Register<ModelWorkspacePreviewControl, bool>(nameof(SelectionOutlines));

    public ModelWorkspaceSnapshot? Snapshot
    {
        get => GetValue(SnapshotProperty);
        set => SetValue(SnapshotProperty, value);
    }

    public WorkspaceGizmoMode GizmoMode
    {
        get => GetValue(GizmoModeProperty);
        set => SetValue(GizmoModeProperty, value);
    }

    public bool IsBuildPlateVisible
    {
        get => GetValue(IsBuildPlateVisibleProperty);
        set => SetValue(IsBuildPlateVisibleProperty, value);
    }

    public double RotationPlateOpacity
    {
        get => GetValue(RotationPlateOpacityProperty);
        set => SetValue(RotationPlateOpacityProperty, value);
    }

    public bool ScaleAxisHandlesEnabled
    {
        get => GetValue(ScaleAxisHandlesEnabledProperty);
        set => SetValue(ScaleAxisHandlesEnabledProperty, value);
    }

    public bool FeatureEdges
    {
        get => GetValue(FeatureEdgesProperty);
        set => SetValue(FeatureEdgesProperty, value);
    }

    public bool SelectionOutlines
    {
        get => GetValue(SelectionOutlinesProperty);
        set => SetValue(SelectionOutlinesProperty, value);
    }

    /// <summary>
    /// All four conditions must hold: the gizmo is in Rotate, the drag began in Rotate, a drag is
    /// pending or running, and a snapshot with a visible selected object exists. The &amp;&amp;
    /// order runs the object lookup last, only after the cheaper field checks pass.
    /// </summary>
    internal bool IsRotationDialVisible
        => GizmoMode == WorkspaceGizmoMode.Rotate && _dragMode == WorkspaceGizmoMode.Rotate
           && (_isObjectDragPending || _isDragging)
           && Snapshot is { } snapshot && GetVisibleSelectedObject(snapshot) is not null;

    /// <summary>
    /// This returns the same value as IsBuildPlateVisible.
    /// </summary>
    internal bool IsBuildPlateActuallyVisible => IsBuildPlateVisible;

    /// <summary>
    /// Worked cases: a visible plate with the dial showing and RotationPlateOpacity 0.35 gives
    /// 0.35. A visible plate without the dial gives 1. A hidden plate gives 0 whatever the dial
    /// state.
    /// </summary>
    internal double EffectiveBuildPlateOpacity
        => IsBuildPlateVisible ? (IsRotationDialVisible ? RotationPlateOpacity : 1d) : 0d;

    public event EventHandler<WorkspaceRotationGuideEventArgs>? RotationGuideChanged;

    /// <summary>
    /// The axis and the optional radius go to _rotationGuide. Callers that omit the radius pass
    /// null.
    /// </summary>
    private void ReportRotationGuide(WorkspaceTransformAxis? axis, double? radius = null)
    {
        var args = _rotationGuide.Update(axis, radius);
        // The event fires only when Update returns new arguments.
        if (args is not null) RotationGuideChanged?.Invoke(this, args);
    }

    private readonly WorkspaceRotationGuideTracker _rotationGuide = new();
    private readonly ControlLanguageSubscription _language;
    private readonly ViewportCameraInteractionController _cameraInteraction = new();
    /// <summary>
    /// The id set below is read by DrawBuildVolumeViolationOverlays, which skips every violation
    /// whose ObjectId is in it.
    /// </summary>
    private readonly TransientWorkspaceErrorSuppressionState _workspaceErrorGestureState = new();
    private readonly HashSet<Guid> _suppressedWorkspaceErrorObjectIds = [];
    /// <summary>
    /// TimeProvider.System reads the real clock. Holding it in a field keeps the time source for
    /// geometry timing in one place.
    /// </summary>
    private readonly TimeProvider _geometryTimeProvider = TimeProvider.System;

    // Camera: heading/attitude start at the FitCamera preset (SetCameraPreset(-38, -34)).
    private double _cameraHeadingDegrees = 38;
    private double _cameraAttitudeDegrees = 34;
    /// <summary>
    /// A zoom factor of 1 and a zero pan vector make up the starting view.
    /// </summary>
    private double _cameraZoom = 1d;
    private Avalonia.Vector _cameraPan;
    /// <summary>
    /// The camera state at drag start is stored as floats, although the live heading and attitude
    /// are doubles.
    /// </summary>
    private float _cameraDragStartHeading;
    private float _cameraDragStartAttitude;
    private Avalonia.Vector _cameraDragStartPan;
    private ModelBounds? _focusBounds;

    // Pointer gestures.
    private IPointer? _capturedPointer;
    /// <summary>
    /// _dragMode, _isObjectDragPending and _isDragging are read together by IsRotationDialVisible.
    /// </summary>
    private WorkspaceGizmoMode _dragMode;
    private WorkspaceTransformAxis _dragAxis;
    private Guid _dragObjectId;
    private Projection? _dragProjection;
    private OrcaRotationGeometry? _dragRotationGeometry;
    private WorkspacePoint3? _dragSelectionPivot;
    private Point _dragStart;
    private bool _isDragging;
    private bool _isObjectDragPending;
    private bool _objectDragNeedsSelectionSnapshot;
    /// <summary>
    /// A box selection is described by its start point and its current pointer point.
    /// </summary>
    private bool _isBoxSelecting;
    private Point _boxSelectionStart;
    private Point _boxSelectionCurrent;
    /// <summary>
    /// These hold the prime tower's X and Y at the start of its drag.
    /// </summary>
    private bool _isPrimeTowerDragging;
    private double _primeTowerStartX;
    private double _primeTowerStartY;
    /// <summary>
    /// Pending clicks are kept as flags, together with the right-clicked object and the start
    /// point.
    /// </summary>
    private bool _emptyLeftClickPending;
    private bool _rightClickPending;
    private Guid? _rightClickObjectId;
    private Point _rightClickStart;
    /// <summary>
    /// These hold the object and hit point for a selection that is pending and not yet applied.
    /// </summary>
    private Guid? _pendingExclusiveSelectionObjectId;
    private WorkspacePoint3? _pendingExclusiveSelectionHit;
    private WorkspaceTransformAxis? _hoverGizmoAxis;
    private WorkspacePoint3? _hoverSurfacePoint;
    /// <summary>
    /// These hold the last painted position, screen point and triangle index, plus the last surface
    /// normal.
    /// </summary>
    private WorkspacePoint3 _lastPaintPosition;
    private Point _lastPaintScreenPoint;
    private int _lastPaintTriangleIndex;
    private WorkspacePoint3? _lastSurfaceNormal;
    /// <summary>
    /// These are the rotation angles in degrees at gesture start and in the current preview.
    /// </summary>
    private double _rotationStartAngleDegrees;
    private double _rotationPreviewAngleDegrees;
    /// <summary>
    /// This is the scale drag's screen direction and its span.
    /// </summary>
    private Avalonia.Vector _scaleDragDirection;
    private double _scaleDragSpan;
    /// <summary>
    /// The two slots have the same type, so an update can be held in one before it is presented in
    /// the other.
    /// </summary>
    private WorkspaceGizmoGestureEventArgs? _pendingGizmoUpdate;
    private WorkspaceGizmoGestureEventArgs? _presentedGizmoUpdate;

    // Transient gesture preview.
    private ModelWorkspaceSnapshot? _transientGestureSnapshot;
    private ModelWorkspaceSnapshot? _workspaceErrorSuppressionSourceSnapshot;
    /// <summary>
    /// The default is Identity, so the transient transform changes nothing until a gesture sets it.
    /// </summary>
    private Matrix4x4 _transientPostTransform = Matrix4x4.Identity;
    private WorkspacePoint3? _transientGesturePivot;
    private WorkspacePoint3? _transientVisualPivot;
    /// <summary>
    /// These are statistics for a transient gesture: the last presented timestamp, the largest
    /// frame gap in milliseconds, and counts of input events, versions, frames, snapshot builds,
    /// rebuilds, document updates and hidden error visuals.
    /// </summary>
    private long _transientLastPresentedTimestamp;
    private double _transientMaxFrameGapMilliseconds;
    private int _transientInputEventCount;
    private int _transientPreviewVersion;
    private int _transientRenderedVersion;
    private int _transientPresentedFrameCount;
    private int _transientSnapshotBuildCount;
    private int _transientFullFeatureRebuildCount;
    private int _transientDocumentUpdateCount;
    private int _transientHiddenWorkspaceErrorVisualCount;

    // Software geometry and frames.
    private IReadOnlyList<WorkspacePreviewTriangle>? _completeSoftwareTriangles;
    private SoftwareSmoothNormals? _completeSoftwareNormals;
    private FaceSpatialIndex? _softwareSpatialIndex;
    private ModelWorkspaceSnapshot? _completeSoftwareSource;
    /// <summary>
    /// There are three snapshot slots: complete, pending and failed. The complete and pending slots
    /// also have matching tier fields.
    /// </summary>
    private ModelWorkspaceSnapshot? _pendingSoftwareSource;
    private ModelWorkspaceSnapshot? _failedSoftwareSource;
    private DisplayQualityTier? _completeSoftwareTier;
    private DisplayQualityTier? _pendingSoftwareTier;
    private readonly SoftwareDisplayQuality _softwareQuality = new();
    // Shading is reused during camera gestures from 100,000 triangles on (the software Fast budget).
    private const int LargeShadingTriangleCount = 100_000;
    // Object colour cycle: the G-code preview's six tool colours and two more (cyan, red).
    private static readonly Avalonia.Media.Color[] ObjectColors =
    [
        Avalonia.Media.Color.FromRgb(0xFF, 0x76, 0x28), Avalonia.Media.Color.FromRgb(0x2F, 0x7C, 0xF6),
        Avalonia.Media.Color.FromRgb(0xA7, 0x74, 0xEA), Avalonia.Media.Color.FromRgb(0x35, 0xB9, 0x6C),
        Avalonia.Media.Color.FromRgb(0xE9, 0x5B, 0xCB), Avalonia.Media.Color.FromRgb(0xE0, 0xA1, 0x25),
        Avalonia.Media.Color.FromRgb(0x2C, 0xB5, 0xC8), Avalonia.Media.Color.FromRgb(0xD9, 0x4F, 0x4F)
    ];
    private long _softwareGeometryFailedAt;
    private CancellationTokenSource? _softwareGeometryCancellation;
    /// <summary>
    /// This starts as an already completed task, so code that awaits or continues it before the
    /// first geometry build never meets null.
    /// </summary>
    private Task _softwareGeometryTask = Task.CompletedTask;
    private int _confirmedSoftwareTriangleCount;
    private SoftwareRasterBufferPool? _softwareRasterPool;
    /// <summary>
    /// The tuple is nullable: null means no surface colours are cached. Otherwise the key, shading,
    /// raster block bounds and opaque flag are kept together.
    /// </summary>
    private (SoftwareSurfaceKey Key, SoftwareSurfaceShading Shading, SoftwareRasterBlockBounds[] Blocks, bool Opaque)? _softwareSurfaceColors;
    /// <summary>
    /// This is a nullable tuple that ties a set of indices to the snapshot and selection flag it
    /// was built for.
    /// </summary>
    private (ModelWorkspaceSnapshot Snapshot, bool Selection, HashSet<int> Indices)? _softwareOutlineSelection;
    private LatestFrameWorker<SoftwareFrameRequest, SoftwareFrame>? _softwareFrameWorker;
    private CoalescedFrameScheduler? _softwareInputScheduler;
    private SoftwarePreviewInteraction? _softwareTransientResolution;
    private SoftwarePreviewFrameMarker? _softwareFrameMarker;
    private SoftwarePreviewSurface<SoftwareFrameKey>? _softwareSurface;
    private SoftwareFrameKey? _softwareFrameKey;
    /// <summary>
    /// This has the same type as _softwareFrameKey, so the current frame key can be compared with
    /// the key of the frame last uploaded.
    /// </summary>
    private SoftwareFrameKey? _uploadedSoftwareFrame;
    private bool _softwareFrameUsesSurface;
    private long _softwareErrorAppearanceVersion;
    private int _softwarePreviewInterval;
    private SoftwareTriangleDepthBuffer? _triangleDepthBuffer;
    /// <summary>
    /// This starts empty rather than null, so it can be enumerated before the first frame.
    /// </summary>
    private IReadOnlyList<TransparentProjectedTriangle> _transparentFrame = [];
    /// <summary>
    /// _triangleBitmapSize records the pixel size that goes with this bitmap.
    /// </summary>
    private WriteableBitmap? _triangleBitmap;
    private PixelSize _triangleBitmapSize;
}
