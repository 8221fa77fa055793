/*
 * Declares the Avalonia properties a host binds to drive this preview: the workspace snapshot,
 * B-rep and topology pick visuals, gizmo and transform settings, section, measurement, cut-plane
 * and prime-tower previews, and a read-only GPU-ready flag. It also holds render settings shared
 * by every instance, and a class handler that copies DimensionSet into the dimension layer
 * whenever it changes. Small helpers round it out: a visibility test for picked topology points, a
 * curvature magnitude, colour interpolation and cube-face image wrapping.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Telrabex.SharpEngine;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Clipper2Lib;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Geometry;
using TorviNia.Rendering.Diagnostics;
using PriraFen.Modeling;
using SkiaSharp;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    public static readonly StyledProperty<IReadOnlyList<BrepTopologySelectionVisual>?> BrepEdgeVisualsProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, IReadOnlyList<BrepTopologySelectionVisual>?>(
            nameof(BrepEdgeVisuals));

    public static readonly StyledProperty<IReadOnlyList<BrepCurvatureCombVisual>?> BrepCurvatureCombVisualsProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, IReadOnlyList<BrepCurvatureCombVisual>?>(nameof(BrepCurvatureCombVisuals));

    /// <summary>
    /// With no default given, the pick mode starts at the enum's zero value.
    /// </summary>
    public static readonly StyledProperty<WorkspaceBrepPickMode> BrepPickModeProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, WorkspaceBrepPickMode>(nameof(BrepPickMode));

    public static readonly StyledProperty<IReadOnlyList<BrepFacePickVisual>?> BrepFaceVisualsProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, IReadOnlyList<BrepFacePickVisual>?>(nameof(BrepFaceVisuals));

    public static readonly StyledProperty<string?> BrepPickHintProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, string?>(nameof(BrepPickHint), "");

    public static readonly StyledProperty<string?> BrepPickCycleFormatProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, string?>(nameof(BrepPickCycleFormat), "{0}/{1}");

    public static readonly StyledProperty<bool> IsBuildPlateVisibleProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, bool>(nameof(IsBuildPlateVisible), true);

    /// <summary>
    /// The validate callback rejects NaN, infinities and anything outside 0 to 1, so setting 1.2 or
    /// -0.1 fails, while 0.5 is stored.
    /// </summary>
    public static readonly StyledProperty<double> RotationPlateOpacityProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, double>(
            nameof(RotationPlateOpacity),
            1d,
            validate: static value => double.IsFinite(value) && value >= 0d && value <= 1d);

    public static readonly StyledProperty<ModelWorkspaceSnapshot?> SnapshotProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, ModelWorkspaceSnapshot?>(nameof(Snapshot));

    public static readonly StyledProperty<bool> ObservationOnlyProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, bool>(nameof(ObservationOnly), false);

    /// <summary>
    /// Defaults to true, so scale handles are offered until a host turns them off.
    /// </summary>
    public static readonly StyledProperty<bool> ScaleAxisHandlesEnabledProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, bool>(nameof(ScaleAxisHandlesEnabled), true);

    /// <summary>
    /// With no default given, the gizmo mode starts at the enum's zero value.
    /// </summary>
    public static readonly StyledProperty<WorkspaceGizmoMode> GizmoModeProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, WorkspaceGizmoMode>(nameof(GizmoMode));

    /// <summary>
    /// Defaults to Uniform rather than the enum's zero value, so new controls transform all axes
    /// together.
    /// </summary>
    public static readonly StyledProperty<WorkspaceTransformAxis> TransformAxisProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, WorkspaceTransformAxis>(
            nameof(TransformAxis), WorkspaceTransformAxis.Uniform);

    /// <summary>
    /// Unlike RotationPlateOpacity, this property has no validate callback, so it stores any double
    /// the host supplies.
    /// </summary>
    public static readonly StyledProperty<double> BrushRadiusProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, double>(nameof(BrushRadius), 4d);

    public static readonly StyledProperty<IReadOnlyList<string>?> FilamentColorsProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, IReadOnlyList<string>?>(nameof(FilamentColors));

    /// <summary>
    /// Starts at 0 and, having no validate callback, stores any double.
    /// </summary>
    public static readonly StyledProperty<double> SectionViewPercentProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, double>(nameof(SectionViewPercent), 0);

    public static readonly StyledProperty<WorkspaceMeasurement?> MeasurementProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, WorkspaceMeasurement?>(nameof(Measurement));

    public static readonly StyledProperty<WorkspaceCutPlanePreview?> CutPlanePreviewProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, WorkspaceCutPlanePreview?>(nameof(CutPlanePreview));

    public static readonly StyledProperty<string?> PrinterDisplayNameProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, string?>(nameof(PrinterDisplayName));

    public static readonly StyledProperty<WorkspacePrimeTowerPreview?> PrimeTowerPreviewProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, WorkspacePrimeTowerPreview?>(nameof(PrimeTowerPreview));

    /// <summary>
    /// Defaults to true, so activation is allowed unless a host disables it.
    /// </summary>
    public static readonly StyledProperty<bool> ActivationEnabledProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, bool>(
            nameof(ActivationEnabled),
            true);

    /// <summary>
    /// Static and read once from CadStudioMaterialPolicy, so every instance of the control shares
    /// one light rig.
    /// </summary>
    private static readonly CadStudioLightRig LightRig = CadStudioMaterialPolicy.OrcaInspiredRig;
    /// <summary>
    /// Shared by all instances in the same way as the light rig.
    /// </summary>
    private static readonly CadStudioPlasticSettings PlasticSettings = CadStudioMaterialPolicy.OrcaInspiredPlastic;
    /// <summary>
    /// Waits 250 ms between attempts to initialise the GPU.
    /// </summary>
    private static readonly TimeSpan GpuInitializationRetryDelay = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Registered with a getter only, so the property system gives it no setter and bindings can
    /// only read it.
    /// </summary>
    public static readonly DirectProperty<GpuModelWorkspacePreviewControl, bool> IsGpuReadyProperty =
        AvaloniaProperty.RegisterDirect<GpuModelWorkspacePreviewControl, bool>(nameof(IsGpuReady), control => control.IsGpuReady);
    /// <summary>
    /// Normalising (-0.35, -1, 0.25), whose length is about 1.089, gives roughly (-0.32, -0.92,
    /// 0.23), a direction that points mostly down the negative Y axis.
    /// </summary>
    private static readonly Vector3 DefaultStudioLightDirection = Vector3.Normalize(new(-.35f, -1f, .25f));

    public static readonly StyledProperty<ViewportDimensionSet?> DimensionSetProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, ViewportDimensionSet?>(
            nameof(DimensionSet));

    /// <summary>
    /// Static initialisers run in textual order, so DimensionSetProperty above is already
    /// registered when this runs; moving this field above it would fail at type initialisation. The
    /// handler is registered once for all instances and the returned subscription is kept in this
    /// field.
    /// </summary>
    private static readonly IDisposable DimensionSetSubscription =
        DimensionSetProperty.Changed.AddClassHandler<GpuModelWorkspacePreviewControl>((control, _) =>
        {
            // The event args are ignored; the handler reads the control's current DimensionSet and
            // hands it to the layer.
            control._dimensionLayer.Dimensions = control.DimensionSet;
            // Assigning the dimensions does not repaint the layer, so a redraw is requested
            // explicitly.
            control._dimensionLayer.InvalidateVisual();
        });

    public static readonly StyledProperty<IReadOnlyList<BrepEngineeringVisual>?> BrepEngineeringVisualsProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, IReadOnlyList<BrepEngineeringVisual>?>(
            nameof(BrepEngineeringVisuals));

    public static readonly StyledProperty<bool> FeatureEdgesProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, bool>(nameof(FeatureEdges));
    
    public static readonly StyledProperty<bool> SimpleGeometryVisualsProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, bool>(nameof(SimpleGeometryVisuals));

    public static readonly StyledProperty<bool> SelectionOutlinesProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, bool>(nameof(SelectionOutlines));

    public static readonly StyledProperty<BrepSurfaceDiagnosticVisual?> BrepSurfaceDiagnosticProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, BrepSurfaceDiagnosticVisual?>(
            nameof(BrepSurfaceDiagnostic));
    
    public static readonly StyledProperty<IReadOnlyList<AssemblyAnchorVisual>?> AssemblyAnchorVisualsProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, IReadOnlyList<AssemblyAnchorVisual>?>(
            nameof(AssemblyAnchorVisuals));

    private void OnThemeVariantChanged(object? sender, EventArgs e)
    {
        // A theme switch re-runs the palette so the colours follow the new variant.
        ApplyThemePalette();
    }

    private void OnPreviewSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Every size change re-runs the rotation entry control update.
        UpdateRotationEntryControls();
    }

    public static readonly StyledProperty<bool> IsTopologyPickingProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, bool>(
            nameof(IsTopologyPicking));
            
    public static readonly StyledProperty<IReadOnlyList<CadTopologySelectionVisual>?> TopologyVisualsProperty =
        AvaloniaProperty.Register<GpuModelWorkspacePreviewControl, IReadOnlyList<CadTopologySelectionVisual>?>(
            nameof(TopologyVisuals));
            
    // Yüzey pick-hit testi; alınan noktanın camera-ray üzerinde önde/arkada olduğu (occlusion/arka taraf)
    // ray parametre karşılaştırmasıyla belirlenir.
    private bool HitOnVisibleSurface(Vector3 position)
    {
        // Converts the world point to the screen position used for the surface hit test and the
        // camera ray.
        var point = ProjectTopologyPoint(position);
        var hit = TryHitSurface(point);
        // When no surface lies under that screen point, nothing can hide the point, so it counts
        // as visible.
        if (hit is not { } surfaceHit) return true;

        var ray = _sceneView.SceneView.GetRayFromCamera((float)point.X, (float)point.Y, true);
        // The engine ray is Y-up, so its origin is converted to CAD space before distances are
        // measured against the CAD-space position.
        var rayOrigin = CadCoordinateSystem.YUpToCad(ray.Position);
        var distance = Vector3.Distance(rayOrigin, position);
        var hitDistance = Vector3.Distance(rayOrigin,
            new Vector3((float)surfaceHit.Position.X, (float)surfaceHit.Position.Y, (float)surfaceHit.Position.Z));
        // The tolerance is the larger of 0.5 and 0.5% of the distance. At distance 200 it is 1.0:
        // a hit at 199.2 passes as visible, while a hit at 150 means a nearer surface occludes the
        // point. At distance 40 the floor of 0.5 applies.
        return hitDistance >= distance - MathF.Max(0.5f, distance * 0.005f);
    }

    internal static double? BrepCurvatureMagnitude(DesktopCadBrepDiagnosticVertex v)
    {
        // Both principal curvatures are required; if either is missing, no magnitude is reported.
        if (v.MinimumCurvature is not { } min || v.MaximumCurvature is not { } max) return null;
        // Takes the larger absolute value, so min -0.8 and max 0.3 give 0.8.
        return Math.Max(Math.Abs(min), Math.Abs(max));
    }

    /// <summary>
    /// Interpolates byte channels and then scales them to 0 to 1, with alpha fixed at 1. t is not
    /// clamped, so values outside 0 to 1 extrapolate. With black, (255, 128, 0) and t = 0.5, the
    /// result is about (0.5, 0.251, 0, 1).
    /// </summary>
    internal static Color4 Lerp(Color a, Color b, float t) =>
        new((a.R + (b.R - a.R) * t) / 255f, (a.G + (b.G - a.G) * t) / 255f, (a.B + (b.B - a.B) * t) / 255f, 1f);

    /// <summary>
    /// Each face is 128 by 128 BGRA pixels with a stride of 512 (128 × 4 bytes), so
    /// environment[index] must hold at least 65,536 bytes.
    /// </summary>
    private static RawImageData CubeFace(int index, byte[][] environment) =>
        new(128, 128, 512, StandardBitmapFormats.Bgra, environment[index], false);

    private sealed partial record FacePaintBatch(
        WorkspaceRenderMesh Source,
        WorkspaceFacePaint[] Paints,
        double Section,
        GroupNode Root,
        List<StandardMesh> Meshes);
}
