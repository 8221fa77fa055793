/*
 * Accumulates timing for B-rep worker calls into nested scopes. Begin makes a new scope the
 * ambient one for the current async flow and remembers the previous scope as its parent; Dispose
 * restores that parent. Record runs after a worker call. It measures elapsed time from a Stopwatch
 * timestamp and reads optional kernel timings, given in seconds, from a JSON object. It then adds
 * the results to the ambient scope and to every ancestor, so an outer scope's Totals include the
 * work counted by inner ones.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Brinelor.Desktop.Cad;

public sealed record DesktopCadBrepTimingTotals(
    int WorkerCalls,
    double WorkerMilliseconds,
    double ProcessAndTransferMilliseconds,
    double CurrentGraphMilliseconds,
    double PreviousGraphMilliseconds,
    double StagePresentMilliseconds,
    int CallsWithoutKernelTiming,
    double FailedEvaluationMilliseconds = 0)
{
    public double PreviewMilliseconds { get; init; }
    public double SelectionMilliseconds { get; init; }
    public double CacheMilliseconds { get; init; }
}

/// <summary>Nested request-local counters. Nothing here is persisted or uploaded.</summary>
public sealed class DesktopCadBrepTimingScope : IDisposable
{
    /// <summary>
    /// AsyncLocal gives each asynchronous flow its own ambient scope, so concurrent requests do not
    /// share chains.
    /// </summary>
    private static readonly AsyncLocal<DesktopCadBrepTimingScope?> CurrentScope = new();
    private readonly DesktopCadBrepTimingScope? _parent;
    private readonly object _lock = new();
    /// <summary>
    /// _missing counts calls that lacked usable graph and evaluate timings; those calls add nothing
    /// to the current, previous, failed or process totals.
    /// </summary>
    private int _calls, _missing;
    private double _worker, _process, _current, _previous, _present, _failed;
    private double _preview, _selection, _cache;
    private bool _disposed;

    private DesktopCadBrepTimingScope(DesktopCadBrepTimingScope? parent) => _parent = parent;

    public static DesktopCadBrepTimingScope Begin()
    {
        var scope = new DesktopCadBrepTimingScope(CurrentScope.Value);
        CurrentScope.Value = scope;
        return scope;
    }

    public DesktopCadBrepTimingTotals Totals
    {
        get
        {
            lock (_lock)
            {
                return new DesktopCadBrepTimingTotals(
                    _calls, _worker, _process, _current, _previous, _present, _missing, _failed)
                { PreviewMilliseconds = _preview, SelectionMilliseconds = _selection, CacheMilliseconds = _cache };
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The ambient value goes back to the parent only while this scope is still current;
        // otherwise it is left as is. The _disposed flag makes a second Dispose do nothing.
        if (ReferenceEquals(CurrentScope.Value, this))
        {
            CurrentScope.Value = _parent;
        }
    }

    internal static void Record(long startedTimestamp, double presentMilliseconds, JsonElement? kernelTiming)
    {
        var totalMilliseconds = Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds;
        // The time spent presenting is not counted as worker time. For example, 120 ms elapsed
        // with 20 ms presenting leaves 100 ms of worker time.
        var workerMilliseconds = totalMilliseconds - presentMilliseconds;
        double? current = null, previous = null, evaluate = null, failed = null;
        // All three fields must be present, finite and non-negative for the call to count as
        // timed.
        if (kernelTiming is { ValueKind: JsonValueKind.Object } timing &&
            Seconds(timing, "currentGraphSeconds") is { } currentSeconds &&
            Seconds(timing, "previousGraphSeconds") is { } previousSeconds &&
            Seconds(timing, "evaluateSeconds") is { } evaluateSeconds)
        {
            current = currentSeconds * 1000;
            previous = previousSeconds * 1000;
            evaluate = evaluateSeconds * 1000;
        }
        else if (kernelTiming is { ValueKind: JsonValueKind.Object } corrupt &&
                 Seconds(corrupt, "failedEvaluateSeconds") is { } invalid)
        {
            // A failed evaluation counts as both failed and evaluate time with zero graph time, so
            // the call is not counted as missing.
            failed = invalid * 1000;
            evaluate = failed;
            current = 0;
            previous = 0;
        }
        var preview = 0.0;
        var selection = 0.0;
        var cache = 0.0;
        if (kernelTiming is { ValueKind: JsonValueKind.Object } metricTiming)
        {
            // A null from Seconds stays null after the lifted multiplication, so ?? turns an
            // absent or invalid field into 0.
            preview = Seconds(metricTiming, "previewSeconds") * 1000 ?? 0;
            selection = Seconds(metricTiming, "selectionSeconds") * 1000 ?? 0;
            cache = Seconds(metricTiming, "cacheSeconds") * 1000 ?? 0;
        }

        // Every scope from the ambient one up to the root gets the same increments, each under its
        // own lock.
        for (var scope = CurrentScope.Value; scope is not null; scope = scope._parent)
        {
            lock (scope._lock)
            {
                scope._calls++;
                // Worker time is clamped at 0 in case the presenting time exceeds the measured
                // elapsed time.
                scope._worker += Math.Max(workerMilliseconds, 0);
                scope._present += presentMilliseconds;
                scope._preview += preview;
                scope._selection += selection;
                scope._cache += cache;
                if (evaluate is null)
                {
                    scope._missing++;
                    continue;
                }

                scope._current += current!.Value;
                scope._previous += previous!.Value;
                scope._failed += failed ?? 0;
                // Process time is worker time minus kernel evaluate time, clamped at 0. For
                // example, 100 ms of worker time with evaluateSeconds 0.07 adds 30 ms.
                scope._process += Math.Max(workerMilliseconds - evaluate.Value, 0);
            }
        }
    }

    /// <summary>
    /// Returns the value only if the property exists, is numeric, finite and non-negative;
    /// otherwise it returns null.
    /// </summary>
    private static double? Seconds(JsonElement timing, string name) =>
        timing.TryGetProperty(name, out var value) && value.TryGetDouble(out var seconds) &&
        double.IsFinite(seconds) && seconds >= 0 ? seconds : null;
}
