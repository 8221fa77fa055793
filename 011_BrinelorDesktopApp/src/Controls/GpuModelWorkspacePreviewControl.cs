/*
 * Holds the state of the GPU-rendered model workspace preview. This part saves and restores
 * orbit-camera views and draws B-rep topology overlays on an Avalonia canvas. Selected edge
 * boundaries and curvature-comb samples are projected to screen points through
 * ProjectTopologyPoint. They are added as non-hit-testable polylines, each also recorded in
 * _topologyOutlines. FindBrepEdgeHit is a static helper that takes its projection and visibility
 * tests as delegates. It returns the single nearest visible edge within a pixel tolerance, or null
 * on a tie. Capturing or restoring a view requires a ready GPU camera and throws otherwise, and
 * losing focus clears B-rep pick hover.
 */
using System.Numerics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Vulkan;
using TorviNia.Core.Models;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.App.Editor;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    /// <summary>
    /// State for B-rep face and edge picking; the candidate list and overlay list start empty
    /// rather than null, so code reading them needs no null check.
    /// </summary>
    private readonly List<Control> _brepPickOverlays = [];
    private IReadOnlyList<object> _brepPickCandidates = [];
    private int _brepPickIndex;
    private Point? _brepPickPointer;
    private bool _brepPickSuppressClear;
    private Point? _brepPickPress;
    private CancellationTokenSource _brepPickIndexCancellation;
    private CadMeshData _brepPickIndexedMesh;
    private FaceSpatialIndex _brepPickIndexHold;

    private const int MaxGpuInitializationAttempts = 3;

    private Telrabex.SharpEngine.Vulkan.VulkanDevice _observedDevice;
    private bool _deviceLost;

    private readonly WorkspaceRotationGuideTracker _rotationGuide = new();
    private RotationPlatePresentation _rotationPlatePresentation;

    private readonly SharpEngineSceneView _sceneView;
    private float _automaticSupersampling;
    private int _automaticMultisampling;

    private PreviewFrameMarker _frameMarker;
    private ulong _latestPointerInputTimestamp;
    private CoalescedFrameScheduler _cameraFrameScheduler;
    private CoalescedFrameScheduler _gizmoFrameScheduler;
    private readonly Border _rotationAngleBadge;
    private readonly TextBlock _rotationAngleText;
    private readonly Border _gizmoCenterAnchor;
    private readonly Rectangle _boxSelectionRectangle;
    private readonly GroupNode _objectRoot = new("BrineLorObjects");
    private readonly StandardMaterial _modelMaterial;
    /// <summary>
    /// Each color is given as 0–255 RGB components divided by 255f to get the 0–1 floats Color3
    /// takes; for example 34 / 255f ≈ 0.133.
    /// </summary>
    private readonly StandardMaterial _selectedMaterial = new(new Color3(34 / 255f, 197 / 255f, 94 / 255f));
    private readonly StandardMaterial _overlapMaterial = new(new Color3(220 / 255f, 38 / 255f, 38 / 255f));
    private readonly StandardMaterial _plateMaterial = new(new Color3(175 / 255f, 189 / 255f, 204 / 255f));
    private readonly DirectionalLight _keyLight = new(new Vector3(-0.32f, -0.48f, -0.82f)) { Color = new Color3(247 / 255f, 250 / 255f, 255 / 255f) };
    private readonly DirectionalLight _fillLight = new(new Vector3(0.62f, 0.28f, -0.74f)) { Color = new Color3(150 / 255f, 176 / 255f, 205 / 255f) };
    private readonly DirectionalLight _studioHighlightLight = new(new Vector3(0.08f, 0.76f, -0.49f)) { Color = new Color3(255 / 255f, 255 / 255f, 255 / 255f) };
    private readonly LineMaterial _gridMaterial = new(new Color3(160 / 255f, 170 / 255f, 184 / 255f));
    private readonly LineMaterial _majorGridMaterial = new(new Color3(138 / 255f, 153 / 255f, 172 / 255f));
    private readonly LineMaterial _buildVolumeCageMaterial = new(new Color3(42 / 255f, 112 / 255f, 166 / 255f));
    private readonly LineMaterial _plateAxisXMaterial = new(new Color3(214 / 255f, 56 / 255f, 56 / 255f));
    private readonly LineMaterial _plateAxisYMaterial = new(new Color3(44 / 255f, 145 / 255f, 72 / 255f));
    private readonly StandardMaterial _modifierMaterial = new(new Color3(28 / 255f, 104 / 255f, 168 / 255f));
    private readonly StandardMaterial _supportMaterial = new(new Color3(214 / 255f, 120 / 255f, 24 / 255f));
    private readonly StandardMaterial _blockerMaterial = new(new Color3(214 / 255f, 62 / 255f, 68 / 255f));
    private readonly StandardMaterial _materialPaintMaterial = new(new Color3(178 / 255f, 126 / 255f, 42 / 255f));
    private readonly StandardMaterial _seamMaterial = new(new Color3(130 / 255f, 84 / 255f, 36 / 255f));
    private readonly StandardMaterial _measurementMaterial = new(new Color3(226 / 255f, 126 / 255f, 24 / 255f));
    private readonly StandardMaterial _cutPlaneMaterial = new(new Color3(235 / 255f, 170 / 255f, 40 / 255f));
    private readonly StandardMaterial _plugConnectorMaterial = new(new Color3(44 / 255f, 194 / 255f, 216 / 255f));
    private readonly StandardMaterial _dowelConnectorMaterial = new(new Color3(180 / 255f, 98 / 255f, 42 / 255f));
    private readonly StandardMaterial _snapConnectorMaterial = new(new Color3(162 / 255f, 74 / 255f, 196 / 255f));
    private readonly StandardMaterial _grooveMaterial = new(new Color3(128 / 255f, 72 / 255f, 196 / 255f));
    private readonly StandardMaterial _axisXMaterial = new(new Color3(214 / 255f, 56 / 255f, 56 / 255f));
    private readonly StandardMaterial _axisYMaterial = new(new Color3(44 / 255f, 145 / 255f, 72 / 255f));
    private readonly StandardMaterial _axisZMaterial = new(new Color3(44 / 255f, 117 / 255f, 209 / 255f));
    private readonly StandardMaterial _selectionMaterial = new(new Color3(250 / 255f, 204 / 255f, 21 / 255f));
    private readonly StandardMaterial _primeTowerMaterial = new(new Color3(255 / 255f, 160 / 255f, 64 / 255f));
    private readonly Dictionary<Guid, RenderEntry> _renderEntries = [];
    /// <summary>
    /// Keyed by the pair of extruder index and filament color string, so each distinct pair maps to
    /// at most one StandardMaterial.
    /// </summary>
    private readonly Dictionary<(int ExtruderIndex, string FilamentColor), StandardMaterial> _filamentPaintMaterials = [];
    private readonly Dictionary<MeshModelNode, Guid> _nodeObjectIds = [];
    private readonly Dictionary<SceneNode, WorkspaceTransformAxis> _gizmoNodeAxes = [];
    private readonly Dictionary<WorkspaceTransformAxis, Control> _rotationEntryControls = [];
    private readonly Dictionary<WorkspaceTransformAxis, Control> _rotationEntryAutomationAnchors = [];
    private readonly Dictionary<WorkspaceTransformAxis, Point> _rotationEntryCenters = [];
    private readonly Brinelor.Desktop.App.Services.ControlLanguageSubscription _language;
    private readonly HashSet<Guid> _cameraFitObjectIds = [];
    private readonly List<StandardMesh> _cutPlaneMeshes = [];
    private readonly Dictionary<(Guid ObjectId, int TriangleIndex), FacePaintBatch> _facePaintBatches = [];
    private string _paintPalette;
    private const float FeatureEdgeAngleDegrees = 35f;
    private const int FeatureEdgeTriangleBudget = 300_000;
    private const float FeatureEdgeThickness = 1f;
    private const float FeatureEdgeDepthBias = 0.00015f;
    /// <summary>
    /// Internal, unlike the surrounding private feature-edge constants, so other types in this
    /// assembly can read the darkening factor.
    /// </summary>
    internal const float FeatureEdgeDarkening = 0.32f;
    private readonly Dictionary<Guid, FeatureEdgeEntry> _featureEdges = [];
    /// <summary>
    /// ConditionalWeakTable does not keep its StandardMesh keys alive: once a mesh is
    /// garbage-collected, its Vector3[] entry becomes unreachable with it.
    /// </summary>
    private readonly ConditionalWeakTable<StandardMesh, Vector3[]> _featureEdgeCache = [];
    private CancellationTokenSource _visualCancellation;
    private object _visualSnapshot;
    private Matrix4x4 _visualProjection;
    private bool _visualBuildRunning;
    private bool _visualBuildPending;
    private readonly List<SceneNode> _visualNodes = [];
    private readonly List<IDisposable> _visualResources = [];
    private readonly Dictionary<MeshModelNode, int[]> _visualTriangleSources = [];
    private readonly Dictionary<SceneNode, Guid> _visualOwners = [];
    private readonly Dictionary<Guid, Matrix4x4> _visualBaseTransforms = [];
    private RenderingLayer _visualLineLayer;
    private DepthReadLineEffect _visualLineEffect;
    private Dictionary<GeometryKey, PreparedModelGeometry> _preparedGeometry = [];
    private GeometryKey[] _pendingGeometryKeys = [];
    private CancellationTokenSource _geometryPreparationCancellation;
    private ModelWorkspaceSnapshot _synchronizedSnapshot;
    private long _synchronizedDisplayTriangles;
    private long _confirmedDisplayTriangles;
    private Dictionary<Guid, int> _displayTargets = [];
    private readonly AdaptiveDisplayQuality _displayQuality = new();
    /// <summary>
    /// Started when the field is initialized, so its elapsed time counts from the control's
    /// construction.
    /// </summary>
    private readonly Stopwatch _qualityClock = Stopwatch.StartNew();
    private DispatcherTimer _qualityRecoveryTimer;
    /// <summary>
    /// Starts at TimeSpan.MinValue, which is earlier than any reading of _qualityClock.
    /// </summary>
    private TimeSpan _lastQualityWheel = TimeSpan.MinValue;
    private CadMeshData[] _failedPreparationMeshes;
    private bool _preparedFramePending;
    public const double ReviewSectionPercent = 50;
    private CancellationTokenSource _surfaceDiagnosticCancellation;
    private BrepSurfaceDiagnosticVisual _surfaceDiagnosticInput;
    private MeshModelNode _surfaceDiagnosticNode;
    private StandardMesh _surfaceDiagnosticMesh;
    private Material _surfaceDiagnosticMaterial;
    private GpuImage _surfaceDiagnosticEnvironment;
    private GroupNode _buildPlateRoot = new("BuildPlate");
    private GroupNode _featureRoot = new("ObjectFeatures");
    private GroupNode _selectionRoot = new("Selection");
    private readonly List<StandardMesh> _overlapMeshes = [];
    private readonly List<StandardMesh> _accentMeshes = [];
    private readonly Dictionary<string, StandardMaterial> _accentMaterials = [];
    private readonly List<StandardMesh> _buildVolumeViolationMeshes = [];
    private readonly List<StandardMesh> _gizmoMeshes = [];
    private readonly List<Polyline> _topologyOutlines = [];
    private readonly PpViewportDimensionLayer _dimensionLayer = new();
    private readonly ViewportCameraInteractionController _cameraInteraction = new();
    private PointerCameraController _cameraController;
    private TargetPositionCamera _camera;
    private Canvas _overlayCanvas;
    private ModelBounds? _selectionFeatureBounds;
    private StandardMesh _measurementLineMesh;
    private BuildVolume? _renderedBuildVolume;
    private WorkspaceCoordinateOriginMode _renderedCoordinateOriginMode;
    private BuildVolume? _cameraFitBuildVolume;
    private string _renderedPrinterDisplayName;
    private Task _disposeTask;
    private Point _dragStart;
    private WorkspacePoint3? _dragStartOnPlane;
    private WorkspacePoint3? _dragPlaneScreenXVector;
    private WorkspacePoint3? _dragPlaneScreenYVector;
    private WorkspacePoint3 _lastPaintPosition;
    private WorkspacePoint3? _lastSurfaceNormal;
    private int _lastPaintTriangleIndex;
    private Point _lastPaintScreenPoint;
    private string _automationGizmoTrace;
    private IPointer _capturedPointer;
    private Guid _dragObjectId;
    private WorkspaceGizmoMode _dragMode;
    private WorkspaceTransformAxis _dragAxis;
    private bool _gpuReady;
    private bool _isDragging;
    private bool _isObjectDragPending;
    private bool _objectDragNeedsSelectionSnapshot;
    private bool _dragUsesUniformScale;
    private Func<double, double> _resolveDragScaleFactor;
    private Guid? _pendingExclusiveSelectionObjectId;
    private WorkspacePoint3? _pendingExclusiveSelectionHit;
    private WorkspaceGizmoGestureEventArgs _pendingGizmoUpdate;
    private WorkspaceGizmoGestureEventArgs _presentedGizmoUpdate;
    private readonly Dictionary<Guid, Matrix4x4> _transientBaseCadTransforms = [];
    private readonly Dictionary<Guid, List<SceneNode>> _workspaceErrorNodes = [];
    private readonly Dictionary<Guid, WorkspaceErrorMaterialOverride> _workspaceErrorMaterialOverrides = [];
    private readonly HashSet<Guid> _suppressedWorkspaceErrorObjectIds = [];
    private readonly TransientWorkspaceErrorSuppressionState _workspaceErrorGestureState = new();
    private ModelWorkspaceSnapshot _transientGestureSnapshot;
    private ModelWorkspaceSnapshot _workspaceErrorSuppressionSourceSnapshot;
    private WorkspacePoint3? _transientGesturePivot;
    private Matrix4x4 _transientPostTransform;
    private long _transientLastPresentedTimestamp;
    private double _transientMaxFrameGapMilliseconds;
    private double _transientMaxPresentMilliseconds;
    private int _transientMaxFrameGapInputIndex;
    private int _transientStartGen0Collections;
    private int _transientStartGen1Collections;
    private int _transientStartGen2Collections;
    private TimeSpan _transientStartGcPauseDuration;
    private int _transientInputEventCount;
    private int _transientPresentedFrameCount;
    private int _transientSnapshotBuildCount;
    private int _transientFullFeatureRebuildCount;
    private int _transientDocumentUpdateCount;
    private int _transientHiddenWorkspaceErrorVisualCount;
    private bool _rightClickPending;
    private Point _rightClickStart;
    private Guid? _rightClickObjectId;
    private bool _emptyLeftClickPending;
    private (Guid, WorkspacePoint3)? _observationPick;
    private float _cameraGestureStartHeading;
    private float _cameraGestureStartAttitude;
    private float _cameraGestureStartDistance;
    private Vector3 _cameraGestureStartTarget;
    private double _cameraFitDistance;
    private double _rotationStartAngleDegrees;
    private double _rotationPreviewAngleDegrees;
    private OrcaRotationGeometry? _dragRotationGeometry;
    private WorkspacePoint3? _dragSelectionPivot;
    private bool _isBoxSelecting;
    private bool _isPrimeTowerDragging;
    private double _primeTowerStartX;
    private double _primeTowerStartY;
    private Point _boxSelectionStart;
    private Point _boxSelectionCurrent;
    private Vector2 _scaleDragDirection;
    private double _scaleDragSpan;
    private bool _isBelowPlateView;
    private bool _isApplyingCameraPreset;
    private bool _gpuInitializationScheduled;
    private bool _gpuInitializationInProgress;
    private bool _forcedSoftwareRenderingRecorded;
    private bool _gpuFailureRecordedForCurrentAttempt;
    private bool _gpuRetryScheduled;
    private int _gpuInitializationAttemptCount;
    private bool _interactionPreviewActive;
    private int _interactionFastFrameCount;
    private int _interactionFullRebuildCount;
    private bool _disposed;

    /// <summary>
    /// Packs the camera's orbit parameters (heading, attitude, distance and target) and the current
    /// SectionViewPercent into a new view with a freshly generated Guid. Throws
    /// InvalidOperationException until the GPU is ready and a camera exists.
    /// </summary>
    public CadAssemblyView CaptureAssemblyView(string name)
    {
        if (!_gpuReady || _camera is null)
        {
            throw new InvalidOperationException("GPU 相机尚未就绪。");
        }

        // The target's X, Y and Z are copied into a CadVector3 one component at a time.
        var target = _camera.TargetPosition;
        return new CadAssemblyView(
            Guid.NewGuid(),
            name,
            _camera.Heading,
            _camera.Attitude,
            _camera.Distance,
            new CadVector3(target.X, target.Y, target.Z),
            SectionViewPercent);
    }

    /// <summary>
    /// Inverse of CaptureAssemblyView. It has the same readiness precondition and also throws
    /// InvalidOperationException before the camera exists.
    /// </summary>
    public void RestoreAssemblyView(CadAssemblyView view)
    {
        if (!_gpuReady || _camera is null)
        {
            throw new InvalidOperationException("GPU 相机尚未就绪。");
        }

        // Stored view values are cast to float to match the camera's properties.
        _camera.Heading = (float)view.Heading;
        _camera.Attitude = (float)view.Attitude;
        _camera.Distance = (float)view.Distance;
        _camera.TargetPosition = new Vector3((float)view.Target.X, (float)view.Target.Y, (float)view.Target.Z);
        SectionViewPercent = view.SectionPercent;
        // Renders with the restored camera and section percent; the null-conditional skips the
        // call when there is no scene view.
        _sceneView?.RenderScene(true, true);
    }

    /// <summary>
    /// Source for AddBrepOutlines; a null list draws no edge outlines.
    /// </summary>
    public IReadOnlyList<BrepTopologySelectionVisual> BrepEdgeVisuals
    {
        get => GetValue(BrepEdgeVisualsProperty);
        set => SetValue(BrepEdgeVisualsProperty, value);
    }

    public event EventHandler<BrepEdgePickedEventArgs> BrepEdgePicked;

    /// <summary>
    /// Draws one polyline per selected B-rep edge; unselected edges in the list are ignored.
    /// </summary>
    private void AddBrepOutlines(Canvas canvas, IBrush brush, double thickness)
    {
        if (BrepEdgeVisuals is null)
        {
            return;
        }

        foreach (var edge in BrepEdgeVisuals.Where(x => x.Selected))
        {
            // Every boundary point is projected. Edges with fewer than two points, or with any
            // non-finite projected coordinate, are skipped whole rather than drawn in part.
            var points = edge.Boundary.Select(ProjectTopologyPoint).ToArray();
            if (points.Length < 2 || points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)))
            {
                continue;
            }

            // Each polyline is placed at its bounding box's top-left and its points are made
            // relative to it. For example, (120, 40) and (150, 70) give Left 120, Top 40 and local
            // points (0, 0) and (30, 30).
            var left = points.Min(p => p.X);
            var top = points.Min(p => p.Y);
            var outline = new Polyline
            {
                Points = points.Select(p => new Point(p.X - left, p.Y - top)).ToArray(),
                Stroke = brush,
                StrokeThickness = thickness,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(outline, left);
            Canvas.SetTop(outline, top);
            _topologyOutlines.Add(outline);
            canvas.Children.Add(outline);
        }
    }

    /// <summary>
    /// For each candidate on the given object, it finds the smallest screen distance from the point
    /// to any boundary segment whose nearest 3D point passes the visibility test. It keeps the best
    /// candidate across all of them.
    /// </summary>
    internal static BrepTopologySelectionVisual? FindBrepEdgeHit(
        IReadOnlyList<BrepTopologySelectionVisual> candidates,
        Guid objectId,
        Point point,
        double tolerance,
        Func<Vector3, Point> project,
        Func<Vector3, bool> visible)
    {
        // Null until a candidate qualifies, so the method also returns null when nothing lies
        // within tolerance.
        var best = (BrepTopologySelectionVisual)null!;
        var distance = double.PositiveInfinity;
        var ambiguous = false;
        foreach (var candidate in candidates.Where(x => x.ObjectId == objectId))
        {
            var candidateDistance = double.PositiveInfinity;
            // Consecutive boundary points form the segments; a boundary with fewer than two points
            // has no segments and cannot be hit.
            for (var index = 1; index < candidate.Boundary.Count; index++)
            {
                var start = candidate.Boundary[index - 1];
                var end = candidate.Boundary[index];
                var pointStart = project(start);
                var segment = project(end) - pointStart;
                var span = segment.X * segment.X + segment.Y * segment.Y;
                // Skips segments whose squared screen length is non-finite or below 1e-4, meaning
                // under 0.01 pixels long. Dividing by such a span would blow up t.
                if (!double.IsFinite(span) || span < 1e-4)
                {
                    continue;
                }

                var offset = point - pointStart;
                // The projection parameter is clamped to [0, 1], so distance is measured to the
                // segment, not to its infinite line. For a segment from (0, 0) to (10, 0), the
                // point (4, 3) gives t 0.4 and miss 3. The point (15, 2) clamps to t 1 and miss ≈
                // 5.39.
                var t = Math.Clamp((offset.X * segment.X + offset.Y * segment.Y) / span, 0, 1);
                Avalonia.Vector miss = point - (pointStart + segment * t);
                var missDistance = miss.Length;
                // A segment only counts if it lies within tolerance, beats this candidate's
                // current best, and the 3D point lerped at the same t passes the visibility
                // delegate.
                if (missDistance <= tolerance && missDistance < candidateDistance && visible(Vector3.Lerp(start, end, (float)t)))
                {
                    candidateDistance = missDistance;
                }
            }

            // A candidate whose distance is still infinite had no qualifying segment and takes no
            // part in the comparison.
            if (!double.IsFinite(candidateDistance))
            {
                continue;
            }

            // A new best must be more than 0.01 pixels closer, and it clears any earlier tie. A
            // distance within 0.01 of the best marks a tie. Anything else is ignored. For example,
            // 3.000 then 3.005 ties, and a later 2.0 wins outright.
            if (candidateDistance < distance - 0.01)
            {
                best = candidate;
                distance = candidateDistance;
                ambiguous = false;
            }
            else if (Math.Abs(candidateDistance - distance) < 0.01)
            {
                ambiguous = true;
            }
        }

        // Null on a tie, so a click between two equally close edges picks neither.
        return ambiguous ? null : best;
    }

    /// <summary>
    /// Sample data for AddBrepComb; a null or empty list draws nothing.
    /// </summary>
    public IReadOnlyList<BrepCurvatureCombVisual> BrepCurvatureCombVisuals
    {
        get => GetValue(BrepCurvatureCombVisualsProperty);
        set => SetValue(BrepCurvatureCombVisualsProperty, value);
    }

    /// <summary>
    /// Draws curvature combs. Each sample draws a tooth from its origin to its tip, and tips of
    /// consecutive samples on the same curve are joined into an envelope line.
    /// </summary>
    private void AddBrepComb(Canvas canvas, IBrush brush, double thickness)
    {
        var features = BrepCurvatureCombVisuals;
        double dash;
        // Projects one 3D segment and adds it as a two-point polyline positioned like the edge
        // outlines. Segments with a non-finite endpoint are dropped. Side 1 is drawn dashed.
        void Line(Vector3 a, Vector3 b, int side)
        {
            var pa = ProjectTopologyPoint(a);
            var pb = ProjectTopologyPoint(b);
            if (!double.IsFinite(pa.X) || !double.IsFinite(pa.Y) || !double.IsFinite(pb.X) || !double.IsFinite(pb.Y))
            {
                return;
            }

            var left = Math.Min(pa.X, pb.X);
            var top = Math.Min(pa.Y, pb.Y);
            var outline = new Polyline
            {
                Points = [new Point(pa.X - left, pa.Y - top), new Point(pb.X - left, pb.Y - top)],
                Stroke = brush,
                StrokeThickness = thickness,
                IsHitTestVisible = false,
            };
            if (side == 1)
            {
                outline.StrokeDashArray = [dash, dash];
            }

            Canvas.SetLeft(outline, left);
            Canvas.SetTop(outline, top);
            _topologyOutlines.Add(outline);
            canvas.Children.Add(outline);
        }

        // Draws nothing when there are no samples, or when the Pp.Space.4 resource is missing or
        // not a double, because that value sets the dash length.
        if (features is not { Count: > 0 } ||
            !this.TryFindResource("Pp.Space.4", out var spaceValue) ||
            spaceValue is not double space)
        {
            return;
        }

        // The local function Line reads dash, so the compiler requires dash to be definitely
        // assigned before each call; this assignment comes before the loop that calls it.
        dash = space;

        // Shared current success accent; listed brush is a runtime fallback only.
        if (this.TryFindResource("Pp.Brush.Success.Base", ActualThemeVariant, out var success) &&
            success is IBrush successBrush)
        {
            brush = successBrush;
        }

        // Grouping by (EdgeKey, Side) makes each side of each edge a separate curve. Its samples
        // are ordered by SampleIndex, so tips are joined along the curve.
        foreach (var curve in features.GroupBy(item => (item.EdgeKey, item.Side)))
        {
            BrepCurvatureCombVisual? previous = null;
            foreach (var sample in curve.OrderBy(item => item.SampleIndex))
            {
                Line(sample.Origin, sample.Tip, sample.Side);
                // Tips are only joined when indices are consecutive, so a gap breaks the envelope.
                // With indices 0, 1 and 3, all three teeth are drawn but only tips 0 and 1 are
                // joined.
                if (previous is not null && sample.SampleIndex == previous.SampleIndex + 1)
                {
                    Line(previous.Tip, sample.Tip, sample.Side);
                }

                previous = sample;
            }
        }
    }

    /// <summary>
    /// These wrappers go through Avalonia's GetValue and SetValue, so bindings and styles on the
    /// styled properties apply to them.
    /// </summary>
    public WorkspaceBrepPickMode BrepPickMode
    {
        get => GetValue(BrepPickModeProperty);
        set => SetValue(BrepPickModeProperty, value);
    }

    public IReadOnlyList<BrepFacePickVisual> BrepFaceVisuals
    {
        get => GetValue(BrepFaceVisualsProperty);
        set => SetValue(BrepFaceVisualsProperty, value);
    }

    public string BrepPickHint
    {
        get => GetValue(BrepPickHintProperty);
        set => SetValue(BrepPickHintProperty, value);
    }

    public string BrepPickCycleFormat
    {
        get => GetValue(BrepPickCycleFormatProperty);
        set => SetValue(BrepPickCycleFormatProperty, value);
    }

    public event EventHandler<BrepFacePickedEventArgs> BrepFacePicked;

    /// <summary>
    /// The base focus handling runs first, then ClearBrepPickHover, so B-rep hover is cleared on
    /// every loss of focus.
    /// </summary>
    protected override void OnLostFocus(FocusChangedEventArgs eventArgs)
    {
        base.OnLostFocus(eventArgs);
        ClearBrepPickHover();
    }
}
