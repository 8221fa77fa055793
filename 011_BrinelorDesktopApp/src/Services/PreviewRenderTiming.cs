/*
 * Times a preview render with Stopwatch and reports it as one diagnostics line when the value is
 * disposed. Start returns the default value, whose start stamp is zero, so Dispose reports nothing
 * for it. The static recording methods have empty bodies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Avalonia;
using Avalonia.Media;
using Telrabex.SharpEngine;
using Telrabex.SharpEngine.Common;

namespace Brinelor.Desktop.App.Services;

internal readonly struct PreviewRenderTiming : IDisposable
{
    private readonly string _view; private readonly ulong _input; private readonly long _start;
    private PreviewRenderTiming(string view, ulong input) { _view = view; _input = input; _start = Stopwatch.GetTimestamp(); }
    internal static void ConfigureStatistics(Telrabex.SharpEngine.SceneView view) { }
    internal static void RecordStatistics(string view, Telrabex.SharpEngine.SceneView scene) { }
    internal static PreviewRenderTiming Start(string view, ulong input)
        => default;
    internal static void RecordSoftwareDraw(ulong input) { }
    internal static void RecordSoftwareComposition(DrawingContext context, Rect bounds, ulong input, string phase) { }
    internal static void RecordSoftwareCompositionNow(ulong input, string phase) { }
    internal static void RecordSoftwareSurface(string view, ulong input, int width, int height) { }
    internal static void RecordSoftwareFrame(string view, ulong input, int triangles, int width, int height,
        double prepareMs, double rasterMs, double mergeMs, double postMs, bool smooth, bool refined) { }
    internal static void RecordSoftwareWorkers(string view, ulong input, IEnumerable<double> milliseconds) { }
    internal static void RecordSoftwareAcceptance(string view, ulong input, long queuedTicks) { }
    internal static void RecordSoftwarePublication(string view, ulong input, long start, SoftwarePreviewMetricTags tags) { }
    internal static void RecordSoftwareHandoff(string view, ulong input, long start, SoftwarePreviewMetricTags tags) { }
    public void Dispose()
    {
        // A zero start stamp marks a default value, which has nothing to report.
        if (_start == 0) return;
        // Stamps are converted to milliseconds on the Stopwatch clock, so with a frequency of
        // 10,000,000 a stamp of 25,000,000 gives 2500. Invariant formatting keeps a dot as the
        // decimal separator and at most four decimals.
        var end = Stopwatch.GetTimestamp(); GpuRuntimeDiagnostics.Report(FormattableString.Invariant(
            $"GPU_RENDER_TIMING|view={_view}|input={_input}|beginQpcMs={_start * 1000.0 / Stopwatch.Frequency:0.####}|endQpcMs={end * 1000.0 / Stopwatch.Frequency:0.####}|elapsedMs={Stopwatch.GetElapsedTime(_start, end).TotalMilliseconds:0.####}"));
    }
}
