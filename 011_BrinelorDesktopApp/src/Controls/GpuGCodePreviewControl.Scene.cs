// Construction and scene set-up of the G-code preview (constructor, GPU initialization scheduling,
// theme background, build plate, below-plate fade), written from their callers and the sibling forms of
// GpuModelWorkspacePreviewControl (.Construction.cs constructor and ApplyThemePalette, .CameraAndPropertyChanges.cs ScheduleGpuInitialization,
// .SceneFeatures.cs UpdateBuildPlate, Picking.cs ApplyBelowPlateRendering), with the same materials and colours.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.Slicing;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Threading;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuGCodePreviewControl : UserControl
{
    private bool _gpuInitializationScheduled;
    private bool _isBelowPlateView;
    private bool _playbackSceneUpdateQueued;

    public GpuGCodePreviewControl()
    {
        _language = new ControlLanguageSubscription(this, RefreshLocalizedAutomationName);
        Focusable = true;
        ActualThemeVariantChanged += (_, _) => ApplyThemePalette();
        _plateMaterial = GpuModelWorkspacePreviewControl.CreateBuildPlateMaterial();
        _gridMaterial = new LineMaterial(new Color4(0.77f, 0.81f, 0.87f, 1f), 0.7f, "10 mm grid");
        _majorGridMaterial = new LineMaterial(new Color4(0.56f, 0.63f, 0.71f, 1f), 1.15f, "50 mm grid");
        _buildVolumeCageMaterial = new LineMaterial(new Color4(0.74f, 0.78f, 0.84f, 0.58f), 0.75f, "Build volume cage");
        _plateAxisXMaterial = new LineMaterial(new Color4(0.89f, 0.30f, 0.35f, 1f), 1.8f, "Plate X axis");
        _plateAxisYMaterial = new LineMaterial(new Color4(0.21f, 0.64f, 0.41f, 1f), 1.8f, "Plate Y axis");
        _sceneView = new SharpEngineSceneView(PresentationTypes.WriteableBitmap)
        {
            WaitForSharpEngineToFinishRendering = OperatingSystem.IsWindows(),
            MultisampleCount = 4,
            SupersamplingCount = 2
        };
        _sceneView.SceneRendered += OnSceneRendered;
        _sceneView.GpuDeviceCreationFailed += OnGpuDeviceCreationFailed;
        ApplyThemePalette();
        _sceneRoot = new GroupNode("G-code preview");
        _sceneView.Scene.RootNode.Add(_sceneRoot);
        ConfigureCamera();
        Content = _sceneView;
        Loaded += OnLoaded;
        AddHandler(InputElement.PointerPressedEvent, OnPreviewPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(InputElement.PointerMovedEvent, OnPreviewPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(InputElement.PointerReleasedEvent, OnPreviewPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(InputElement.PointerWheelChangedEvent, OnPreviewPointerWheelChanged, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private void ScheduleGpuInitialization()
    {
        // Repeated requests collapse into one posted initialization, run after layout.
        if (_gpuInitializationScheduled || _disposed)
        {
            return;
        }

        _gpuInitializationScheduled = true;
        Dispatcher.UIThread.Post(() =>
        {
            _gpuInitializationScheduled = false;
            EnsureGpuInitialization();
        }, DispatcherPriority.Render);
    }

    private void ApplyThemePalette()
    {
        if (_sceneView is null) return;
        // The 3D background follows the light/dark theme.
        _sceneView.SceneView.BackgroundColor = ActualThemeVariant == ThemeVariant.Dark
            ? new Color4(0.071f, 0.071f, 0.071f, 1f)
            : new Color4(0.953f, 0.965f, 0.984f, 1f);
        RenderIfReady();
    }

    private void RebuildBuildPlate()
    {
        if (_sceneView is null ||
            _sceneRoot is null ||
            _plateMaterial is null ||
            _gridMaterial is null ||
            _majorGridMaterial is null ||
            _buildVolumeCageMaterial is null ||
            _plateAxisXMaterial is null ||
            _plateAxisYMaterial is null)
        {
            return;
        }

        RemoveRoot(ref _buildPlateRoot);
        _buildPlateRoot = new GroupNode("Build plate") { IsHitTestVisible = false };
        // G-code coordinates are printer coordinates, so the plate uses the printer frame (corner at zero).
        var descriptor = BuildPlateVisual.CreateDescriptor(
            BuildVolume ?? Brinelor.Desktop.Workspace.BuildVolume.Default, PrinterDisplayName, WorkspaceCoordinateOriginMode.PositiveCorner);
        BuildPlateVisual.PopulateGpuPlate(
            _buildPlateRoot,
            _sceneView.Scene,
            descriptor,
            _plateMaterial,
            _gridMaterial,
            _majorGridMaterial,
            _buildVolumeCageMaterial,
            _plateAxisXMaterial,
            _plateAxisYMaterial,
            _sceneView.SceneView);
        _sceneRoot.Add(_buildPlateRoot);
    }

    private void ApplyBelowPlateRendering()
    {
        if (_camera is null || _plateMaterial is null)
        {
            return;
        }

        // Attitude above zero means the camera looks up from under the plate; the plate then fades
        // so the toolpaths stay visible. Opacity only changes on a transition.
        var isBelowPlateView = _camera.Attitude > 0f;
        if (_isBelowPlateView == isBelowPlateView)
            return;
        _isBelowPlateView = isBelowPlateView;
        _plateMaterial.Opacity = isBelowPlateView ? 0.1f : 1f;
        RenderIfReady();
    }

    /// <summary>
    /// Scene nodes of one built geometry block: one screen-space line node per colour (line lists, as
    /// the builders append start/end pairs) and one node per prepared mesh, instanced when the mesh
    /// carries instances. Created meshes are added to meshes so the caller can dispose them.
    /// </summary>
    private GroupNode CreateToolpathRoot(ToolpathGeometry geometry, string name, List<StandardMesh> meshes)
    {
        var root = new GroupNode(name) { IsHitTestVisible = false };
        foreach (var (color, positions) in geometry.Lines)
        {
            if (positions.Length < 2) continue;
            root.Add(new ScreenSpaceLineNode(_sceneView!.SceneView, positions, false, GetLineMaterial(color), name + " lines")
            {
                IsHitTestVisible = false
            });
        }
        foreach (var prepared in geometry.Meshes)
        {
            var mesh = new StandardMesh(prepared.Vertices, prepared.Indices, name + " mesh");
            meshes.Add(mesh);
            root.Add(prepared.Instances is { Length: > 0 } instances
                ? new InstancedMeshNode(mesh, instances, name + " instances") { IsHitTestVisible = false }
                : new MeshModelNode(mesh, GetSolidMaterial(prepared.Color), name + " mesh") { IsHitTestVisible = false });
        }
        return root;
    }

    /// <summary>
    /// Layer-slider input (seen by the frame marker) queues one scene sync for the next render pass;
    /// repeated input before it runs collapses into that one, which reads the latest layer state.
    /// </summary>
    private void QueuePlaybackSceneUpdate(bool rebuildPlate)
    {
        if (_playbackSceneUpdateQueued || _disposed)
        {
            return;
        }

        _playbackSceneUpdateQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _playbackSceneUpdateQueued = false;
            if (!_disposed) SynchronizeScene(rebuildPlate);
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// Diagnostics of one built block, in the GCODE_GPU_SOLID form the history upload reports (only
    /// when tube geometry is shown), plus its line and clipping counts.
    /// </summary>
    private static void ReportToolpathGeometry(ToolpathGeometry geometry, bool history, int batches, SceneSettings settings)
    {
        if (settings.ShowExtrusionGeometry)
        {
            GpuRuntimeDiagnostics.Report(
                $"GCODE_GPU_SOLID|built={geometry.SolidBuiltCount}" +
                $"|triangles={geometry.SolidTriangleCount}" +
                $"|dimensionFallback={geometry.DimensionFallbackCount}" +
                $"|cappedFallback={geometry.CappedFallbackCount}" +
                $"|skipped={geometry.SolidSkippedCount}" +
                $"|history={history}|batches={batches}" +
                $"|instanced={geometry.InstancedCount}");
        }
        GpuRuntimeDiagnostics.Report(
            $"GCODE_GPU_LINES|history={history}|segments={geometry.Lines.Values.Sum(positions => positions.Length / 2)}" +
            $"|skipped={geometry.SkippedSegmentCount}|clippedOut={geometry.ClippedOutLineCount}" +
            $"|partiallyClipped={geometry.PartiallyClippedLineCount}|retractions={geometry.RetractionMarkerCount}" +
            $"|seams={geometry.SeamMarkerCount}");
    }

    /// <summary>
    /// Builds the extrusion plan off the UI thread under a read lease of the document. Clipped
    /// previews get no shared instances (an instance cannot be cut by the clip plane). A result is
    /// taken only while this preparation is still the current one; it then rebuilds the scene. A
    /// failure marks the plan failed for these inputs (EnsureExtrusionPlanAsync retries on request).
    /// </summary>
    private async Task<GCodeExtrusionScenePlan?> PrepareExtrusionPlanAsync(
        GCodePreviewDocument? document,
        IReadOnlyDictionary<int, double>? filamentDiameters,
        bool clipping,
        CancellationTokenSource cancellation)
    {
        var token = cancellation.Token;
        try
        {
            // Without a document the plan is the empty one (CreatePlan counts no sections).
            var plan = await Task.Run(() =>
            {
                using var lease = document?.AcquireReadLease();
                return GCodePreviewGeometryBudget.CreatePlan(document!, filamentDiameters, !clipping, token);
            }, token);
            if (token.IsCancellationRequested || !ReferenceEquals(_planCancellation, cancellation) || _disposed)
            {
                return null;
            }
            _extrusionPlan = plan;
            SynchronizeScene(false, true);
            return plan;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception error)
        {
            if (ReferenceEquals(_planCancellation, cancellation))
            {
                _planFailed = true;
                GpuRuntimeDiagnostics.Report("GCODE_GPU_PLAN_FAILED|" + error.GetType().Name);
            }
            return null;
        }
        finally
        {
            // A finished preparation is no longer shared, so a failed plan can be retried.
            if (ReferenceEquals(_planCancellation, cancellation))
            {
                _planCancellation = null;
            }
            cancellation.Dispose();
        }
    }

    // Retraction crosses: no colour is given anywhere for them; the palette's blue (#2f7cf6) is used (chosen).
    private static readonly PreviewLineColor RetractionMarkerColor = new(0x2F, 0x7C, 0xF6, 0xFF);

    /// <summary>
    /// Geometry of the visible part of the given layer ranges. Travel and hidden features follow the
    /// settings; in solid mode an extrusion becomes a tube (GCodeExtrusionMeshBuilder, clipped by the
    /// clip plane) unless its width/height cannot be resolved, in which case it falls back to a line.
    /// Lines are clipped segment by segment. Retraction crosses are drawn on current layers only and
    /// seam crosses on every visible layer (as BuildSceneGeometry budgets them), each once the playback
    /// has passed it.
    /// </summary>
    private ToolpathGeometry BuildToolpathGeometry(
        GCodePreviewLayerPlaybackRange[] ranges,
        double minimum,
        double maximum,
        bool previous,
        SceneSettings settings,
        CancellationToken token)
    {
        var solid = settings.ShowExtrusionGeometry && !settings.Limited;
        var lines = new Dictionary<PreviewLineColor, List<Vector3>>();
        var prisms = new Dictionary<PreviewLineColor, List<GCodeExtrusionPrism>>();
        int skipped = 0, dimensionFallback = 0, clippedOut = 0, partiallyClipped = 0, retractions = 0, seams = 0;
        foreach (var range in ranges)
        {
            token.ThrowIfCancellationRequested();
            var layer = range.Layer;
            var visible = Math.Min(range.VisibleSegmentCount, layer.Segments.Count);
            for (var index = 0; index < visible; index++)
            {
                var segment = layer.Segments[index];
                var travel = segment.Feature == GCodeFeatureKind.Travel;
                if (travel ? !settings.ShowTravel : settings.HiddenFeatures?.Contains(segment.Feature) == true)
                    continue;
                if (!TryCreatePrinterSegment(layer, segment, out var start, out var end))
                {
                    skipped++;
                    continue;
                }
                var color = GetSegmentColor(layer, segment, minimum, maximum, settings);
                if (solid && !travel)
                {
                    var diameter = settings.FilamentDiameters is not null &&
                        settings.FilamentDiameters.TryGetValue(segment.ToolIndex, out var configured) ? configured : 0;
                    if (GCodeExtrusionMeshBuilder.TryResolveDimensions(segment, layer.HeightMillimeters, diameter, out var dimensions) &&
                        dimensions is not null)
                    {
                        if (!prisms.TryGetValue(color, out var list))
                            prisms[color] = list = [];
                        list.Add(new GCodeExtrusionPrism(segment, layer.Z, dimensions));
                        continue;
                    }
                    dimensionFallback++;
                }
                if (settings.ClipPlane is { } plane)
                {
                    if (!GCodePreviewClipper.TryClipSegment(start, end, plane, out var clippedStart, out var clippedEnd))
                    {
                        clippedOut++;
                        continue;
                    }
                    if (clippedStart != start || clippedEnd != end)
                        partiallyClipped++;
                    (start, end) = (clippedStart, clippedEnd);
                }
                if (!lines.TryGetValue(color, out var positions))
                    lines[color] = positions = [];
                positions.Add(ToGpuPosition(start));
                positions.Add(ToGpuPosition(end));
            }
            if (settings.ShowRetractions && range.IsCurrentLayer)
            {
                foreach (var marker in layer.RetractionMarkers)
                {
                    if (marker.VisibleAfterSegmentCount <= visible &&
                        AppendRetractionMarker(lines, RetractionMarkerColor, marker, settings.ClipPlane))
                        retractions++;
                }
            }
            if (settings.ShowSeams)
            {
                foreach (var seam in layer.SeamMarkers)
                {
                    if (seam.VisibleAfterSegmentCount <= visible &&
                        AppendCrossMarker(lines, SeamMarkerColor, seam.X, seam.Y, seam.Z, 0.8f, settings.ClipPlane))
                        seams++;
                }
            }
        }

        var meshes = new List<PreparedMesh>();
        int solidBuilt = 0, solidSkipped = 0, solidTriangles = 0, solidSourceTriangles = 0;
        foreach (var (color, list) in prisms)
        {
            foreach (var batch in GCodeExtrusionMeshBuilder.BuildBatches(list, cancellationToken: token))
            {
                solidBuilt += batch.BuiltSegmentCount;
                solidSkipped += batch.SkippedSegmentCount;
                solidSourceTriangles += batch.TriangleIndices.Length / 3;
                var mesh = settings.ClipPlane is { } plane ? GCodePreviewClipper.ClipMesh(batch, plane) : batch;
                if (mesh.TriangleIndices.Length == 0)
                    continue;
                var vertices = new PositionNormalTextureVertex[mesh.Positions.Length];
                for (var index = 0; index < vertices.Length; index++)
                {
                    var normal = mesh.Normals[index];
                    vertices[index] = new PositionNormalTextureVertex(
                        ToGpuPosition(mesh.Positions[index]), new Vector3(normal.X, normal.Z, -normal.Y), Vector2.Zero);
                }
                solidTriangles += mesh.TriangleIndices.Length / 3;
                meshes.Add(new PreparedMesh(vertices, mesh.TriangleIndices, color));
            }
        }

        return new ToolpathGeometry(
            lines.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray()),
            meshes,
            skipped,
            dimensionFallback,
            0,
            clippedOut,
            partiallyClipped,
            retractions,
            seams,
            solidBuilt,
            solidTriangles,
            solidSourceTriangles,
            solidSkipped,
            0);
    }
}
