/*
 * Holds the bindable inputs of the GPU G-code preview and the handlers that link the control to
 * its GPU scene view. The inputs are the document, the visible layer range, the visibility
 * toggles, the color mode, the clip plane and the build volume. After each render, timing
 * statistics go to a display-quality tracker, and a change of quality tier queues a scene resync
 * on the UI thread. The frame most recently stored in `_renderedFrame` is then raised to
 * listeners. GPU setup starts when the control loads, and a frame failure turns the GPU preview
 * off.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Channels;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Core;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuGCodePreviewControl : UserControl
{
    /// <summary>
    /// Without an explicit default, the layer indices and segment count start at zero and the
    /// nullable inputs start at null.
    /// </summary>
    public static readonly StyledProperty<GCodePreviewDocument?> DocumentProperty = AvaloniaProperty.Register<GpuGCodePreviewControl, GCodePreviewDocument?>(nameof(Document));
    public static readonly StyledProperty<double> SelectedLayerIndexProperty = AvaloniaProperty.Register<GpuGCodePreviewControl, double>(nameof(SelectedLayerIndex));
    public static readonly StyledProperty<double> MinimumVisibleLayerIndexProperty = AvaloniaProperty.Register<GpuGCodePreviewControl, double>(nameof(MinimumVisibleLayerIndex));
    public static readonly StyledProperty<int> VisibleSegmentCountProperty = AvaloniaProperty.Register<GpuGCodePreviewControl, int>(nameof(VisibleSegmentCount));
    public static readonly StyledProperty<bool> ShowTravelProperty = AvaloniaProperty.Register<GpuGCodePreviewControl, bool>(nameof(ShowTravel), true);
    public static readonly StyledProperty<bool> ShowRetractionsProperty = AvaloniaProperty.Register<GpuGCodePreviewControl, bool>(nameof(ShowRetractions), true);
    public static readonly StyledProperty<bool> ShowSeamsProperty = AvaloniaProperty.Register<GpuGCodePreviewControl, bool>(nameof(ShowSeams), false);
    public static readonly StyledProperty<IReadOnlySet<GCodeFeatureKind>?> HiddenFeaturesProperty = AvaloniaProperty.Register<GpuGCodePreviewControl, IReadOnlySet<GCodeFeatureKind>?>(nameof(HiddenFeatures));
    public static readonly StyledProperty<bool> ShowExtrusionGeometryProperty = AvaloniaProperty.Register<GpuGCodePreviewControl, bool>(nameof(ShowExtrusionGeometry), true);
    public static readonly StyledProperty<GCodePreviewColorMode> ColorModeProperty = AvaloniaProperty.Register<GpuGCodePreviewControl, GCodePreviewColorMode>(nameof(ColorMode), GCodePreviewColorMode.Feature);
    public static readonly StyledProperty<GCodePreviewLayerColors?> LayerColorsProperty = AvaloniaProperty.Register<GpuGCodePreviewControl, GCodePreviewLayerColors?>(nameof(LayerColors));
    public static readonly StyledProperty<IReadOnlyDictionary<int, double>?> FilamentDiametersProperty = AvaloniaProperty.Register<GpuGCodePreviewControl, IReadOnlyDictionary<int, double>?>(nameof(FilamentDiameters));
    public static readonly StyledProperty<GCodePreviewClipPlane?> ClipPlaneProperty = AvaloniaProperty.Register<GpuGCodePreviewControl, GCodePreviewClipPlane?>(nameof(ClipPlane));
    public static readonly StyledProperty<BuildVolume?> BuildVolumeProperty = AvaloniaProperty.Register<GpuGCodePreviewControl, BuildVolume?>(nameof(BuildVolume));
    public static readonly StyledProperty<string?> PrinterDisplayNameProperty = AvaloniaProperty.Register<GpuGCodePreviewControl, string?>(nameof(PrinterDisplayName));
    /// <summary>
    /// Registered with a getter and no setter, so bindings can read readiness but cannot assign it.
    /// </summary>
    public static readonly DirectProperty<GpuGCodePreviewControl, bool> IsGpuReadyProperty = AvaloniaProperty.RegisterDirect<GpuGCodePreviewControl, bool>(
        nameof(IsGpuReady),
        static control => control.IsGpuReady);
    public static readonly DirectProperty<GpuGCodePreviewControl, bool> IsGeometryBudgetLimitedProperty = AvaloniaProperty.RegisterDirect<GpuGCodePreviewControl, bool>(
        nameof(IsGeometryBudgetLimited),
        static c => c.IsGeometryBudgetLimited);

    /// <summary>
    /// Under the System.Numerics row-vector convention, this maps printer (x, y, z) to (x, z, -y).
    /// For example, (10, 20, 5) becomes (10, 5, -20), so printer Z becomes the GPU's vertical axis.
    /// </summary>
    private static readonly Matrix4x4 PrinterToGpu = new(
        1, 0, 0, 0,
        0, 0, -1, 0,
        0, 1, 0, 0,
        0, 0, 0, 1);

    private static readonly PreviewLineColor[] ToolColors =
    {
        new(0xFF, 0x76, 0x28, 0xFF), // #ff7628
        new(0x2F, 0x7C, 0xF6, 0xFF), // #2f7cf6
        new(0xA7, 0x74, 0xEA, 0xFF), // #a774ea
        new(0x35, 0xB9, 0x6C, 0xFF), // #35b96c
        new(0xE9, 0x5B, 0xCB, 0xFF), // #e95bcb
        new(0xE0, 0xA1, 0x25, 0xFF), // #e0a125
    };

    private static readonly PreviewLineColor SeamMarkerColor = new(0xC8, 0x1E, 0x8C, 0xFF); // #c81e8c

    private void OnPaletteTokensChanged(object? sender, EventArgs e)
    {
        ApplyThemePalette();
    }

    private void OnSceneRendered(object? sender, EventArgs e)
    {
        // Statistics are recorded before the quality check, so every rendered frame is logged even
        // when the tier stays the same.
        Brinelor.Desktop.App.Services.PreviewRenderTiming.RecordStatistics("gcode", _sceneView.SceneView);
        var statistics = _sceneView.SceneView.Statistics;
        // Statistics can be null, and the quality tier is then left as it is. This handler always
        // passes pointerPressed as false, so only render time, resource pressure, elapsed time and
        // the interaction flag can change the tier.
        if (statistics is not null && _displayQuality.Observe(statistics.TotalRenderTimeMs, ResourceBudget.Shared.IsUnderPressure, _qualityClock.Elapsed, IsQualityInteractionActive, pointerPressed: false))
        {
            GpuRuntimeDiagnostics.Report($"GCODE_QUALITY_CHANGED|tier={_displayQuality.Tier}|renderMs={statistics.TotalRenderTimeMs}|rangePreserved=True");
            // The rebuild is posted rather than run inline, so the scene is not changed from
            // inside its own render callback. The `_disposed` check skips it if the control was
            // disposed before the post runs.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!_disposed) SynchronizeScene(rebuildPlate: false);
            });
        }
        // The field is read once, so the checks and the event all use the same frame even if
        // `_renderedFrame` is replaced meanwhile.
        var frame = _renderedFrame;
        if (frame is not null)
        {
            // The comparison is by reference, so the diagnostic is reported once per new frame
            // object. `FrameRendered` still fires on every render of that frame.
            if (!ReferenceEquals(frame, _lastConfirmedFrame))
            {
                _lastConfirmedFrame = frame;
                GpuRuntimeDiagnostics.Report($"GCODE_GPU_SCENE_RENDERED|first={frame.FirstLayer}|last={frame.LastLayer}|current={frame.CurrentSegments}|sameDocument={ReferenceEquals(Document, frame.Document)}");
            }
            FrameRendered?.Invoke(this, frame);
        }
    }

    /// <summary>
    /// Record value equality compares each member. The hidden-feature set and diameter map are
    /// compared by reference, so a new collection with the same contents counts as a different
    /// setting.
    /// </summary>
    private sealed record SceneSettings(
        bool ShowTravel,
        bool ShowRetractions,
        bool ShowSeams,
        bool ShowExtrusionGeometry,
        bool Limited,
        IReadOnlySet<GCodeFeatureKind>? HiddenFeatures,
        IReadOnlyDictionary<int, double>? FilamentDiameters,
        GCodeExtrusionScenePlan? Plan,
        GCodePreviewClipPlane? ClipPlane,
        GCodePreviewColorMode ColorMode,
        GCodePreviewLayerColors? LayerColors = null);

    /// <summary>
    /// Combines the settings with the layer bounds into a value-compared key. Two requests with
    /// equal settings and the same First and Last compare equal.
    /// </summary>
    private sealed record HistoryGeometryKey(
        SceneSettings Settings,
        int Last,
        int First);

    private sealed partial record SceneRequest(
        GCodePreviewLayerPlaybackRange[] Ranges,
        SceneSettings Settings,
        HistoryGeometryKey HistoryKey,
        GCodePreviewDocument Document,
        IDisposable ReadLease,
        ulong InputTimestamp)
    {
        private readonly IReadOnlyDictionary<GeometryChunkKey, ToolpathGeometry>? _reusableGeometry;
    }

    private void OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // GPU setup waits until the control is loaded into the visual tree.
        ScheduleGpuInitialization();
    }

    private void RetryGpuRendering()
    {
        GpuRuntimeDiagnostics.Report("GCODE_GPU_RENDER_RETRY");
        // The null-conditional makes a retry before the scene view exists a no-op.
        _sceneView?.RenderScene(true, true);
    }

    private void OnGpuFrameFailed(Exception exception)
    {
        // Only the exception's type name goes into the reason string. Its message and stack trace
        // are not included.
        DisableGpuPreview("GCODE_GPU_FRAME_FAILED|" + exception.GetType().Name);
    }

}
