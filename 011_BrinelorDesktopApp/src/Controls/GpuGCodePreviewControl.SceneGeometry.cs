/*
 * Builds G-code toolpath geometry away from the UI thread and publishes it into the GPU scene on
 * the dispatcher. BuildSceneGeometry splits the requested layer ranges into history groups and one
 * current-layer chunk, and reuses cached chunks keyed by layer span, visible segment count and
 * style. PublishSceneGeometry drops the published scene state whenever the settings object
 * changes, uploads the chunks, renders, and keeps retrying until the frame is confirmed.
 * EnsureExtrusionPlanAsync reuses or restarts the extrusion plan for the current document,
 * diameters and clipping, and ReportScenePreparationFailure either tightens that plan's byte
 * budget or turns the GPU preview off.
 */
using System;
using System.Buffers.Binary;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Clipper2Lib;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;

namespace Brinelor.Desktop.App.Controls;

/// <summary>GPU 3D viewer for layer-sliced G-code with history visible under the current layer.</summary>
public sealed partial class GpuGCodePreviewControl : UserControl
{
    internal void ReportScenePreparationFailure(Exception exception)
    {
        // Marshalled to the dispatcher because failures can come from background preparation, and
        // the disposed check has to run on the UI thread.
        Dispatcher.Post(() =>
        {
            if (_disposed)
                return;
            // A budget failure while full solid geometry is shown and a plan exists is downgraded
            // to a retry instead of disabling the preview.
            if (exception is ResourceBudgetException &&
                _sceneSettings is { Limited: false, ShowExtrusionGeometry: true } &&
                _extrusionPlan is { } limitedPlan)
            {
                var ranges = GCodePreviewPlayback.SelectVisibleLayerRanges(
                    Document, SelectedLayerIndex, VisibleSegmentCount, MinimumVisibleLayerIndex);
                // Cost of the visible layers from first to last; with no visible ranges the span
                // is 0..-1.
                var rangeBytes = limitedPlan.CalculateRangeBytes(
                    ranges.FirstOrDefault()?.Layer.Index ?? 0,
                    ranges.LastOrDefault()?.Layer.Index ?? -1);
                // The budget is set at least one byte below the visible range's cost and clamped
                // at zero, so the same range cannot pass again and line fallback is forced. For
                // example, a maximum of 500 and a range cost of 300 give 299, and a range cost of
                // 0 gives 0.
                _extrusionPlan = limitedPlan with
                {
                    MaximumBytes = Math.Max(0L, Math.Min(limitedPlan.MaximumBytes, rangeBytes - 1L)),
                    RequiresLineFallback = true
                };
                GpuRuntimeDiagnostics.Report("GCODE_SOLID_RESOURCE_LIMITED|rangePreserved=True");
                SynchronizeScene(false, true);
                return;
            }
            // Any other failure, or a budget failure that cannot be downgraded, disables the GPU
            // preview.
            DisableGpuPreview("GCODE_GPU_FRAME_FAILED|" + exception.GetType().Name);
        });
    }

    private SceneGeometry BuildSceneGeometry(SceneRequest request, CancellationToken token)
    {
        var stopwatch = Stopwatch.StartNew();
        // Compared by reference, so a new settings instance invalidates both caches even when its
        // values are equal.
        if (!ReferenceEquals(_cachedGeometrySettings, request.Settings))
        {
            _geometryCache.Clear();
            _layerGeometryCache.Clear();
            _cachedGeometrySettings = request.Settings;
        }
        // Line mode checks the line budget before building. The count is all visible segments,
        // plus current-layer retraction markers if shown, plus seam markers of every range if
        // shown. For example, ranges of 100 and 40 segments, 3 current retractions and 5 seams
        // each give 140 + 3 + 10 = 153.
        if (request.Settings.Limited || !request.Settings.ShowExtrusionGeometry)
        {
            GCodePreviewGeometryBudget.EnsureLineResources(request.Ranges.Sum(range => (long)range.VisibleSegmentCount)
                + (request.Settings.ShowRetractions
                    ? request.Ranges.Where(range => range.IsCurrentLayer).Sum(range => (long)range.Layer.RetractionMarkers.Count)
                    : 0)
                + (request.Settings.ShowSeams
                    ? request.Ranges.Sum(range => (long)range.Layer.SeamMarkers.Count)
                    : 0));
        }
        var colorMode = request.Settings.ColorMode;
        // The colour scale spans the whole document when one is available and only the requested
        // ranges otherwise, so colours do not shift as the selected layer moves.
        var (minimum, maximum) = GCodePreviewMetrics.CalculateColorMetricRange(colorMode,
            request.Document?.Layers ?? request.Ranges.Select(range => range.Layer), request.Settings.FilamentDiameters, token);
        token.ThrowIfCancellationRequested();

        var historyReused = true;
        var historyParts = new List<ToolpathGeometry>();
        // Each history group is keyed by its first and last layer index, its total visible
        // segments and a false style flag. Chunks already published are used directly.
        // historyReused stays true only if every cache lookup reused an entry.
        foreach (var group in GroupHistoryGeometry(request))
        {
            var ranges = group.ToArray();
            var key = new GeometryChunkKey(
                ranges[0].Layer.Index,
                ranges[^1].Layer.Index,
                ranges.Sum(range => range.VisibleSegmentCount),
                false);
            if (request.PublishedChunks?.TryGetValue(key, out var published) == true)
                historyParts.Add(published);
            else
            {
                historyParts.Add(_geometryCache.GetOrCreate(
                    key,
                    () => BuildReservedGeometry(ranges, minimum, maximum, true, request.Settings, token),
                    token,
                    out var reused));
                historyReused &= reused;
            }
        }

        var currentRanges = request.Ranges.Where(range => range.IsCurrentLayer).ToArray();
        // With no current-layer ranges the key is (-1, -1, 0), and it still goes through the
        // cache.
        var currentKey = new GeometryChunkKey(
            currentRanges.FirstOrDefault()?.Layer.Index ?? -1,
            currentRanges.LastOrDefault()?.Layer.Index ?? -1,
            currentRanges.Sum(range => range.VisibleSegmentCount),
            HasCurrentGeometryStyle(request.Settings));
        var current = _geometryCache.GetOrCreate(
            currentKey,
            () => BuildReservedGeometry(currentRanges, minimum, maximum, false, request.Settings, token),
            token,
            out _);
        token.ThrowIfCancellationRequested();
        return new SceneGeometry(
            [.. historyParts],
            current,
            minimum,
            maximum,
            stopwatch.Elapsed.TotalMilliseconds,
            historyReused);
    }

    private static IEnumerable<IGrouping<int, GCodePreviewLayerPlaybackRange>> GroupHistoryGeometry(SceneRequest request) =>
        PreviewLayerGeometryLayout.GroupHistory(
            request.Ranges,
            request.Settings.ShowExtrusionGeometry && !request.Settings.Limited);

    private static bool HasCurrentGeometryStyle(SceneSettings settings) =>
        PreviewLayerGeometryLayout.RequiresCurrentStyle(
            settings.ShowExtrusionGeometry && !settings.Limited,
            settings.ShowTravel,
            settings.ShowRetractions || settings.ShowSeams);

    private ToolpathGeometry BuildReservedGeometry(
        GCodePreviewLayerPlaybackRange[] ranges,
        double minimum,
        double maximum,
        bool previous,
        SceneSettings settings,
        CancellationToken token)
    {
        // The budget reservation covers only solid extrusion over non-empty ranges and is released
        // when building returns, because of the using declaration.
        using var reservation = !settings.Limited && settings.ShowExtrusionGeometry && ranges.Length > 0
            ? ResourceBudget.Shared.Reserve(
                settings.Plan.CalculateRangeBytes(ranges[0].Layer.Index, ranges[^1].Layer.Index),
                "GCodeSolid",
                token)
            : null;
        return BuildCachedLayerGeometry(ranges, minimum, maximum, previous, settings, token);
    }

    private ToolpathGeometry BuildCachedLayerGeometry(
        GCodePreviewLayerPlaybackRange[] ranges,
        double minimum,
        double maximum,
        bool previous,
        SceneSettings settings,
        CancellationToken token)
    {
        // Solid geometry, a clip plane or partially visible layers bypass the per-layer cache.
        // Only full line layers are cached one layer at a time.
        if ((!settings.Limited && settings.ShowExtrusionGeometry) || settings.ClipPlane is not null ||
            ranges.Any(range => range.VisibleSegmentCount != range.Layer.Segments.Count))
        {
            return BuildToolpathGeometry(ranges, minimum, maximum, previous, settings, token);
        }
        // History drawn with travel, markers or without solid geometry gets the historical style.
        // The per-layer key stores the inverse of this flag.
        var historicalStyle = previous &&
            (settings.ShowTravel || settings.ShowRetractions || settings.ShowSeams || !settings.ShowExtrusionGeometry);
        var parts = new List<ToolpathGeometry>(ranges.Length);
        foreach (var range in ranges)
        {
            var key = new GeometryChunkKey(range.Layer.Index, range.Layer.Index, range.VisibleSegmentCount,
                !historicalStyle);
            parts.Add(_layerGeometryCache.GetOrCreate(
                key,
                () => BuildToolpathGeometry([range], minimum, maximum, historicalStyle, settings, token),
                token,
                out _));
        }
        // A single layer is returned as it is, without recombining.
        if (parts.Count == 1)
            return parts[0];
        // The merged result carries only combined lines and an empty mesh list. The counters are
        // summed and the last five are zero.
        var combinedMeshes = new List<PreparedMesh>();
        return new ToolpathGeometry(
            PreviewLineGeometryComposer.Combine(parts.Select(part => part.Lines).ToArray(), token),
            combinedMeshes,
            parts.Sum(part => part.SkippedSegmentCount),
            parts.Sum(part => part.DimensionFallbackCount),
            parts.Sum(part => part.CappedFallbackCount),
            parts.Sum(part => part.ClippedOutLineCount),
            parts.Sum(part => part.PartiallyClippedLineCount),
            parts.Sum(part => part.RetractionMarkerCount),
            parts.Sum(part => part.SeamMarkerCount), 0, 0, 0, 0, 0);
    }

    private async Task PublishSceneGeometryAsync(SceneRequest request, SceneGeometry geometry, CancellationToken token) =>
        await Dispatcher.InvokeAsync(() => PublishSceneGeometry(request, geometry, token));

    private void PublishSceneGeometry(SceneRequest request, SceneGeometry geometry, CancellationToken token)
    {
        // Stale, cancelled or unusable publications are dropped without rendering.
        if (_disposed || !_gpuReady || DesktopRenderingPolicy.IsSoftwareRenderingForced || token.IsCancellationRequested)
            return;

        var uploadStopwatch = Stopwatch.StartNew();
        if (!ReferenceEquals(_publishedGeometrySettings, request.Settings))
        {
            RemoveRoot(ref _previousLayersRoot);
            DisposeCurrentExtrusionMeshes();
            _publishedHistoryChunks.Clear();
            // Color mode, rendering limits, travel, retractions and seams all belong to the GPU chunk payload.
            // A settings revision must not retain the previous scene meshes and toolpath objects.
            _publishedGeometrySettings = request.Settings;
        }
        // Chunks are uploaded before the published geometry is recorded for later requests.
        var historyReused = UploadHistoryChunks(geometry.Previous, geometry.Current, request.Settings);
        RememberPublishedGeometry(request, geometry);

        _renderedFrame = request.Document is { } document
            ? new GCodeFrameEventArgs(document, request.HistoryKey.First, request.HistoryKey.Last,
                request.Ranges.Where(range => range.IsCurrentLayer).Sum(range => range.VisibleSegmentCount)) : null;
        if (request.InputTimestamp != 0) _frameMarker?.SetInput(request.InputTimestamp);
        _sceneView?.RenderScene(true, true);
        // Until the frame is confirmed, a render retry is scheduled every 50 ms. It stops once the
        // control is disposed, the GPU is not ready, a newer frame replaces this one, or the frame
        // is confirmed. A retry exception disables the preview. The retry helper is created once
        // and reused.
        if (!ReferenceEquals(_renderedFrame, _lastConfirmedFrame))
        {
            GpuRuntimeDiagnostics.Report(
                $"GCODE_GPU_RENDER_PENDING|" +
                $"initialized={_sceneView?.SceneView.IsInitialized}|" +
                $"buffersReady={_sceneView?.SceneView.BackBuffersInitialized}|" +
                $"visible={_sceneView?.IsVisible}|" +
                $"width={_sceneView?.Bounds.Width}|" +
                $"height={_sceneView?.Bounds.Height}");
            var pending = _renderedFrame;
            _frameCompletionRetry ??= new FrameCompletionRetry(
                callback => DispatcherTimer.RunOnce(callback, TimeSpan.FromMilliseconds(50)));
            _frameCompletionRetry.Start(
                () => _disposed || !_gpuReady || !ReferenceEquals(pending, _renderedFrame) || ReferenceEquals(pending, _lastConfirmedFrame),
                () =>
                {
                    GpuRuntimeDiagnostics.Report("GCODE_GPU_RENDER_RETRY");
                    _sceneView?.RenderScene(true, true);
                },
                exception => DisableGpuPreview("GCODE_GPU_FRAME_FAILED|" + exception.GetType().Name));
        }
        // Segment totals for history and current layers, used only in diagnostics.
        var previous = request.Ranges.Where(r => !r.IsCurrentLayer).Sum(r => r.VisibleSegmentCount);
        var current = request.Ranges.Where(r => r.IsCurrentLayer).Sum(r => r.VisibleSegmentCount);
        GpuRuntimeDiagnostics.Report(
            $"GCODE_GPU_SCENE|layers={request.Ranges.Length}|first={request.HistoryKey.First}|last={request.HistoryKey.Last}|" +
            $"previous={previous}|current={current}|mode={request.Settings.ColorMode}|" +
            $"scale={geometry.Minimum:0.###}..{geometry.Maximum:0.###}");
        GpuRuntimeDiagnostics.Report(
            $"GCODE_GPU_FRAME|background=True|prepareMs={geometry.Milliseconds:0.###}|publishMs={uploadStopwatch.Elapsed.TotalMilliseconds:0.###}|" +
            $"historyReused={historyReused}|geometryReused={geometry.HistoryReused}");
    }

    internal Task<GCodeExtrusionScenePlan?> EnsureExtrusionPlanAsync(bool retryFailure = false)
    {
        if (_disposed)
            return Task.FromResult<GCodeExtrusionScenePlan?>(null);
        // The plan is valid only for the same document and diameter references and the same
        // presence or absence of a clip plane.
        var matches = ReferenceEquals(_plannedDocument, Document) &&
            ReferenceEquals(_plannedDiameters, FilamentDiameters) &&
            _plannedClipping == (ClipPlane is not null);
        if (matches && _extrusionPlan is not null)
            return Task.FromResult<GCodeExtrusionScenePlan?>(_extrusionPlan);
        // A matching preparation that is still running is shared with the caller instead of being
        // restarted.
        if (matches && _planCancellation is { IsCancellationRequested: false })
            return _planPreparationTask!;
        // A matching failed plan stays failed unless the caller asks for a retry.
        if (matches && _planFailed && !retryFailure)
            return Task.FromResult<GCodeExtrusionScenePlan?>(null);

        // Any mismatch cancels the previous preparation and scene work, clears the published
        // chunks and meshes so stale geometry is not shown, and renders before preparing again.
        _planCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _planCancellation = cancellation;
        _plannedDocument = Document;
        _plannedDiameters = FilamentDiameters;
        _plannedClipping = ClipPlane is not null;
        _planFailed = false;
        _extrusionPlan = null;
        _sceneWorker?.Cancel();
        _publishedGeometrySettings = null;
        _publishedHistoryChunks.Clear();
        RemoveRoot(ref _previousLayersRoot);
        DisposeCurrentExtrusionMeshes();
        RenderIfReady();
        // The task is stored so concurrent callers with matching inputs await the same
        // preparation.
        return _planPreparationTask = PrepareExtrusionPlanAsync(Document, FilamentDiameters, _plannedClipping, cancellation);
    }
}
