/*
 * Immutable records that carry a slicing job's inputs (engine, paths, profile names, overrides,
 * per-object and filament data) and the result of a slicer process run.
 */
using System;
using System.Collections.Generic;

namespace Brinelor.Desktop.Slicing;
/// <summary>
/// Every optional collection and Timeout defaults to null rather than empty, so readers must check
/// for null.
/// </summary>
public sealed record SliceRequest(SlicerEngineKind Engine, string ModelPath, string OutputPath, string PrinterProfileDirectory, string MaterialProfile, string QualityProfile, string PrinterProfile, string Mode, IReadOnlyDictionary<string, string>? Overrides = null, TimeSpan? Timeout = null, IReadOnlyList<SliceObjectInput>? ObjectInputs = null, IReadOnlyDictionary<string, string>? PrinterOverrides = null, IReadOnlyDictionary<string, string>? FilamentOverrides = null, IReadOnlyList<string>? FilamentProfiles = null, IReadOnlyList<string>? FilamentColors = null)
{
    public string? ModelDisplayName { get; init; }
    /// <summary>
    /// Init-only, so it can only be set in an object initializer, outside the positional
    /// constructor.
    /// </summary>
    public IReadOnlyList<SliceLayerEvent>? LayerEvents { get; init; }
}

public sealed record SliceLayerEvent(double Height, string Command);

public sealed record SlicerProcessResult(int ExitCode, IReadOnlyList<string> StandardOutput, IReadOnlyList<string> StandardError, TimeSpan Duration)
{
    /// <summary>
    /// All three peak byte figures stay zero unless set in an initializer.
    /// </summary>
    public long EstimatedPeakBytes { get; init; }
    public long ApprovedPeakBytes { get; init; }
    public long ObservedPeakBytes { get; init; }
}
