/*
 * Defines immutable records for a slice run's outcome, the G-code signals found in preflight, and
 * the limits and result of slicing storage cleanup; SliceResult adds optional init-only job and
 * artifact details beyond its positional fields.
 */
namespace Brinelor.Desktop.Slicing;

/// <summary>Immutable G-code signals extracted during bounded preflight validation.</summary>
public sealed record GCodeSummary(
    long FileSizeBytes,
    int? LayerCount,
    double? EstimatedPrintTimeSeconds,
    double? FilamentUsedMillimeters,
    bool HasStartSequence,
    bool HasEndSequence);

public sealed record SliceResult(
    bool Success,
    string? OutputPath,
    SlicerProcessResult? Process,
    GCodeSummary? Summary,
    IReadOnlyList<SliceIssue> Issues,
    string? ResolvedProfilePath)
{
    /// <summary>
    /// True only when Success is set and no issue has Error severity; issues of any other severity
    /// do not block it, and an empty Issues list passes.
    /// </summary>
    public bool CanSendToPrinter =>
        Success && Issues.All(issue => issue.Severity != SliceIssueSeverity.Error);

    public string? RequiredMotionBlock { get; init; }

    public SliceArtifactManifest? ArtifactManifest { get; init; }

    public string? ArtifactManifestPath { get; init; }

    public string? JobId { get; init; }

    public string? DiagnosticDirectory { get; init; }
}

public sealed record SlicingStoragePolicy(
    int MaximumDirectories,
    long MaximumBytes,
    TimeSpan MaximumAge,
    TimeSpan MinimumProtectedAge);

public sealed record SlicingStorageCleanupResult(
    int DeletedDirectories,
    long ReclaimedBytes);
