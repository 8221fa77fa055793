// Fields, CLR wrappers of the styled properties and events of the G-code preview control. The file
// is added: the control's code reads and writes these names (styled properties are registered in
// GpuGCodePreviewControl.StyledProperties.cs); where GpuModelWorkspacePreviewControl has the same name, its
// declaration is copied, the rest take the type their uses give them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuGCodePreviewControl : UserControl
{
    /// <summary>
    /// Each wrapper only reads or writes its styled property through GetValue and SetValue, so
    /// bindings, styles and change handlers on that property see every assignment made through the
    /// wrapper.
    /// </summary>
    public GCodePreviewDocument? Document
    {
        get => GetValue(DocumentProperty);
        set => SetValue(DocumentProperty, value);
    }

    /// <summary>
    /// This is a double, not an int, so a bound value may carry a fraction; the wrapper passes it
    /// through unchanged, as MinimumVisibleLayerIndex does.
    /// </summary>
    public double SelectedLayerIndex
    {
        get => GetValue(SelectedLayerIndexProperty);
        set => SetValue(SelectedLayerIndexProperty, value);
    }

    public double MinimumVisibleLayerIndex
    {
        get => GetValue(MinimumVisibleLayerIndexProperty);
        set => SetValue(MinimumVisibleLayerIndexProperty, value);
    }

    public int VisibleSegmentCount
    {
        get => GetValue(VisibleSegmentCountProperty);
        set => SetValue(VisibleSegmentCountProperty, value);
    }

    public bool ShowTravel
    {
        get => GetValue(ShowTravelProperty);
        set => SetValue(ShowTravelProperty, value);
    }

    public bool ShowRetractions
    {
        get => GetValue(ShowRetractionsProperty);
        set => SetValue(ShowRetractionsProperty, value);
    }

    public bool ShowSeams
    {
        get => GetValue(ShowSeamsProperty);
        set => SetValue(ShowSeamsProperty, value);
    }

    public IReadOnlySet<GCodeFeatureKind>? HiddenFeatures
    {
        get => GetValue(HiddenFeaturesProperty);
        set => SetValue(HiddenFeaturesProperty, value);
    }

    public bool ShowExtrusionGeometry
    {
        get => GetValue(ShowExtrusionGeometryProperty);
        set => SetValue(ShowExtrusionGeometryProperty, value);
    }

    public GCodePreviewColorMode ColorMode
    {
        get => GetValue(ColorModeProperty);
        set => SetValue(ColorModeProperty, value);
    }

    public GCodePreviewLayerColors? LayerColors
    {
        get => GetValue(LayerColorsProperty);
        set => SetValue(LayerColorsProperty, value);
    }

    public IReadOnlyDictionary<int, double>? FilamentDiameters
    {
        get => GetValue(FilamentDiametersProperty);
        set => SetValue(FilamentDiametersProperty, value);
    }

    public GCodePreviewClipPlane? ClipPlane
    {
        get => GetValue(ClipPlaneProperty);
        set => SetValue(ClipPlaneProperty, value);
    }

    public BuildVolume? BuildVolume
    {
        get => GetValue(BuildVolumeProperty);
        set => SetValue(BuildVolumeProperty, value);
    }

    public string? PrinterDisplayName
    {
        get => GetValue(PrinterDisplayNameProperty);
        set => SetValue(PrinterDisplayNameProperty, value);
    }

    /// <summary>
    /// IsGpuReady and IsGeometryBudgetLimited only expose _gpuReady and _geometryBudgetLimited.
    /// They have no setter, so only the control's own code changes these values.
    /// </summary>
    public bool IsGpuReady => _gpuReady;

    public bool IsGeometryBudgetLimited => _geometryBudgetLimited;

    /// <summary>
    /// FrameRendered carries a GCodeFrameEventArgs. The other two events carry no data, so a
    /// handler must read IsGpuReady or the camera state itself.
    /// </summary>
    public event EventHandler<GCodeFrameEventArgs>? FrameRendered;
    public event EventHandler? GpuAvailabilityChanged;
    public event EventHandler? CameraOrientationChanged;

    private SharpEngineSceneView? _sceneView;
    private TargetPositionCamera? _camera;
    private PointerCameraController? _cameraController;
    /// <summary>
    /// This is created once with the control and never replaced. BeginCameraGesture starts gestures
    /// on it, and IsQualityInteractionActive reads its IsActive flag.
    /// </summary>
    private readonly ViewportCameraInteractionController _cameraInteraction = new();
    private IPointer? _capturedPointer;
    private bool _isApplyingCameraPreset;
    /// <summary>
    /// These are written only by BeginCameraGesture, and only when a camera exists. Otherwise they
    /// keep the pose saved by the previous gesture.
    /// </summary>
    private Vector3 _cameraGestureStartTarget;
    private float _cameraGestureStartHeading;
    private float _cameraGestureStartAttitude;
    private float _fitDistance;
    private Vector3 _fitTargetPosition;
    private bool _gpuReady;
    private bool _disposed;
    private Task? _disposeTask;
    private PreviewFrameMarker? _frameMarker;
    private CoalescedFrameScheduler? _frameScheduler;
    private FrameCompletionRetry? _frameCompletionRetry;
    private ulong _layerInputTimestamp;
    private float _automaticSupersampling;
    private int _automaticMultisampling;
    private readonly AdaptiveDisplayQuality _displayQuality = new();
    // Retained toolpath geometry is held to the solid-geometry budget of GCodePreviewGeometryBudget
    // (256 MiB); coordinates beyond 1e6 mm are not rendered (the bound GCodeArcGeometry uses).
    private const long MaximumRetainedGeometryBytes = GCodePreviewGeometryBudget.MaximumSolidBytes;
    private const double MaximumSceneCoordinate = 1e6;
    /// <summary>
    /// This clock starts when the control is constructed. IsQualityInteractionActive subtracts
    /// _lastQualityWheel from its Elapsed, so the wheel time must be taken from this same clock.
    /// </summary>
    private readonly Stopwatch _qualityClock = Stopwatch.StartNew();
    private TimeSpan _lastQualityWheel = TimeSpan.MinValue;

    // As in GpuModelWorkspacePreviewControl: camera gestures apply their total delta to the
    // camera pose saved here.
    private void BeginCameraGesture(OrcaViewportCameraAction action, Avalonia.Point start)
    {
        // Begin runs before the null check, so the interaction controller records the action and
        // start point even when no camera exists yet.
        _cameraInteraction.Begin(action, start);
        // Without a camera no pose is saved, and the three start fields keep their previous
        // values.
        if (_camera is null) return;
        _cameraGestureStartHeading = _camera.Heading;
        _cameraGestureStartAttitude = _camera.Attitude;
        _cameraGestureStartTarget = _camera.TargetPosition;
    }

    // As in GpuModelWorkspacePreviewControl: a camera gesture or a wheel step in the last 500 ms.
    private bool IsQualityInteractionActive => _cameraInteraction.IsActive ||
        _qualityClock.Elapsed - _lastQualityWheel < TimeSpan.FromMilliseconds(500);
    private readonly ControlLanguageSubscription _language;

    // Scene nodes and materials.
    private GroupNode? _sceneRoot;
    private GroupNode? _previousLayersRoot;
    private GroupNode? _buildPlateRoot;
    private StandardMaterial? _plateMaterial;
    private LineMaterial? _gridMaterial;
    private LineMaterial? _majorGridMaterial;
    private LineMaterial? _buildVolumeCageMaterial;
    private LineMaterial? _plateAxisXMaterial;
    private LineMaterial? _plateAxisYMaterial;
    /// <summary>
    /// Each dictionary keeps at most one material per uint key, so a key always maps to a single
    /// material instance.
    /// </summary>
    private readonly Dictionary<uint, LineMaterial> _lineMaterials = [];
    private readonly Dictionary<uint, StandardMaterial> _solidMaterials = [];
    private readonly List<StandardMesh> _previousExtrusionMeshes = [];

    // Extrusion plan.
    private GCodeExtrusionScenePlan? _extrusionPlan;
    private GCodePreviewDocument? _plannedDocument;
    private IReadOnlyDictionary<int, double>? _plannedDiameters;
    private bool _plannedClipping;
    /// <summary>
    /// The cancellation source is paired with the task that yields the plan. The task's result is
    /// nullable, so a finished preparation may still yield no plan.
    /// </summary>
    private CancellationTokenSource? _planCancellation;
    private Task<GCodeExtrusionScenePlan?>? _planPreparationTask;
    private bool _planFailed;
    private bool _geometryBudgetLimited;

    // Scene geometry.
    private object? _sceneSettingsEpoch;
    private SceneSettings? _sceneSettings;
    private SceneSettings? _cachedGeometrySettings;
    private SceneSettings? _publishedGeometrySettings;
    /// <summary>
    /// The worker is typed to take a SceneRequest and produce a SceneGeometry.
    /// </summary>
    private LatestFrameWorker<SceneRequest, SceneGeometry>? _sceneWorker;
    /// <summary>
    /// Entries are sized by MeasureGeometryBytes and bounded by MaximumRetainedGeometryBytes.
    /// _layerGeometryCache below is a second, separate cache with the same key type, value type and
    /// limit.
    /// </summary>
    private readonly PreviewGeometryCache<GeometryChunkKey, ToolpathGeometry> _geometryCache =
        new(MaximumRetainedGeometryBytes, MeasureGeometryBytes);
    private readonly PreviewGeometryCache<GeometryChunkKey, ToolpathGeometry> _layerGeometryCache =
        new(MaximumRetainedGeometryBytes, MeasureGeometryBytes);
    /// <summary>
    /// These two maps over published geometry point in opposite directions. One goes from each
    /// ToolpathGeometry to its PublishedHistoryChunk, the other from a GeometryChunkKey to its
    /// geometry, so lookups work from either side.
    /// </summary>
    private readonly Dictionary<ToolpathGeometry, PublishedHistoryChunk> _publishedHistoryChunks = [];
    private readonly Dictionary<GeometryChunkKey, ToolpathGeometry> _publishedChunkKeys = [];
    private long _historyUse;
    private double _publishedMetricMinimum;
    private double _publishedMetricMaximum;
    /// <summary>
    /// Retraction marker counts are kept separately for the previous layers and the current one.
    /// </summary>
    private int _previousRetractionMarkerCount;
    private int _currentRetractionMarkerCount;
    /// <summary>
    /// Both fields hold arguments of the same type that FrameRendered raises.
    /// </summary>
    private GCodeFrameEventArgs? _renderedFrame;
    private GCodeFrameEventArgs? _lastConfirmedFrame;
}
