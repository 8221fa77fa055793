/*
 * Slices a list of plates one at a time and records a per-plate outcome (ready, failed, skipped or
 * cancelled), so one plate's failure never stops the rest. The caller supplies two delegates: one
 * builds a slice request for a plate, the other runs the slice and reports stage progress. That
 * stage progress is rescaled into overall batch progress before being passed on. Targets are
 * validated first, so plate numbers form a unique 1-based sequence used for the progress math and
 * for automation ids. Cancellation marks the current plate and all later plates as cancelled, then
 * returns early.
 */
namespace Brinelor.Desktop.Slicing;

public sealed record PlateSliceTarget(
    Guid PlateId,
    string PlateName,
    int PlateNumber,
    int ObjectCount);

public sealed record PlateBatchSliceItem(
    PlateSliceTarget Target,
    PlateBatchSliceState State,
    string Message,
    SliceResult? Result)
{
    /// <summary>
    /// This repeats the three conditions SliceAsync checks before choosing Ready, and also requires
    /// the Ready state itself, so an item built elsewhere with Ready but no manifest or path still
    /// reports false.
    /// </summary>
    public bool IsReady => State == PlateBatchSliceState.Ready
        && Result?.CanSendToPrinter == true
        && Result.ArtifactManifest is not null
        && Result.ArtifactManifestPath is not null;

    /// <summary>
    /// The plate number is padded to at least two digits: plate 3 gives PlateBatchResult_03, and
    /// plate 120 gives PlateBatchResult_120.
    /// </summary>
    public string AutomationId
        => $"PlateBatchResult_{Target.PlateNumber:D2}";
}

public sealed record PlateBatchSliceProgress(
    Guid PlateId,
    string PlateName,
    int PlateNumber,
    int PlateCount,
    double OverallPercent,
    string Message)
{
    public PlateBatchSliceProgressCode Code { get; init; }

    public SliceStage? SliceStage { get; init; }
}

public sealed record PlateBatchSliceResult(
    IReadOnlyList<PlateBatchSliceItem> Items,
    bool Cancelled)
{
    /// <summary>
    /// These counts are recomputed from Items on every access. For results built by SliceAsync,
    /// each item has exactly one of the four states, so the counts add up to Items.Count.
    /// </summary>
    public int ReadyCount => Items.Count(item => item.State == PlateBatchSliceState.Ready);

    public int FailedCount => Items.Count(item => item.State == PlateBatchSliceState.Failed);

    public int SkippedCount => Items.Count(item => item.State == PlateBatchSliceState.Skipped);

    public int CancelledCount => Items.Count(item => item.State == PlateBatchSliceState.Cancelled);
}

/// <summary>
/// Owns batch ordering and isolation. Slicer-specific preparation and execution remain delegate-driven so
/// single-plate models, legacy slicers, and alternate slicing products retain one batch contract.
/// </summary>
public sealed class PlateBatchSlicingService
{
    public async Task<PlateBatchSliceResult> SliceAsync(
        IReadOnlyList<PlateSliceTarget> targets,
        Func<PlateSliceTarget, CancellationToken, Task<SliceRequest>> prepareRequestAsync,
        Func<SliceRequest, IProgress<SliceProgress>?, CancellationToken, Task<SliceResult>> sliceAsync,
        IProgress<PlateBatchSliceProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(prepareRequestAsync);
        ArgumentNullException.ThrowIfNull(sliceAsync);
        ValidateTargets(targets);
        var results = new List<PlateBatchSliceItem>(targets.Count);
        // Plates run strictly in list order, not PlateNumber order, and exactly one item per
        // target is appended in that same order.
        for (var index = 0; index < targets.Count; index++)
        {
            var target = targets[index];
            // Cancellation is checked here only between plates. A plate already running learns of
            // it through the token passed to both delegates.
            if (cancellationToken.IsCancellationRequested)
            {
                AppendCancelled(results, targets, index);
                return new PlateBatchSliceResult(results, true);
            }

            // Validation has already rejected negative counts, so only a count of zero lands here.
            // Neither delegate is called for such a plate.
            if (target.ObjectCount == 0)
            {
                results.Add(new PlateBatchSliceItem(
                    target,
                    PlateBatchSliceState.Skipped,
                    "Empty plate; slicer was not started.",
                    null));
                Report(progress, target, targets.Count, 100, "Empty plate skipped.", PlateBatchSliceProgressCode.EmptySkipped);
                continue;
            }

            try
            {
                Report(progress, target, targets.Count, 0, "Preparing model and settings.", PlateBatchSliceProgressCode.Preparing);
                var request = await prepareRequestAsync(target, cancellationToken).ConfigureAwait(false);
                var plateProgress = new ForwardProgress<SliceProgress>(value => Report(
                    progress,
                    target,
                    targets.Count,
                    value.Percent,
                    value.Message,
                    PlateBatchSliceProgressCode.SliceStage,
                    value.Stage));
                var result = await sliceAsync(request, plateProgress, cancellationToken).ConfigureAwait(false);
                // A slice that returns normally is still marked Failed unless it is sendable to
                // the printer and carries both a manifest and its path.
                var ready = result.CanSendToPrinter
                    && result.ArtifactManifest is not null
                    && result.ArtifactManifestPath is not null;
                var message = ready ? $"Slice artifact ready: {result.ArtifactManifest!.ArtifactId}" : CreateFailureMessage(result);
                results.Add(new PlateBatchSliceItem(
                    target,
                    ready ? PlateBatchSliceState.Ready : PlateBatchSliceState.Failed,
                    message,
                    result));
                Report(progress, target, targets.Count, 100, ready ? "Slice passed validation." : "Slice failed validation.", ready
                    ? PlateBatchSliceProgressCode.Ready
                    : PlateBatchSliceProgressCode.Rejected);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of the caller's token ends the batch. An
                // OperationCanceledException from any other source falls through to the general
                // catch and fails just this plate. Passing index, not index + 1, makes the
                // interrupted plate one of the cancelled items.
                AppendCancelled(results, targets, index);
                return new PlateBatchSliceResult(results, true);
            }
            catch (Exception ex)
            {
                // Any other exception from either delegate becomes a Failed item with no
                // SliceResult, and the loop moves on to the next plate.
                results.Add(new PlateBatchSliceItem(target, PlateBatchSliceState.Failed, ex.Message, null));
                Report(progress, target, targets.Count, 100, "Plate failed; continuing.", PlateBatchSliceProgressCode.FailedContinue);
            }
        }

        return new PlateBatchSliceResult(results, false);
    }

    private static void ValidateTargets(IReadOnlyList<PlateSliceTarget> targets)
    {
        if (targets.Count == 0)
        {
            throw new ArgumentException("Batch slicing requires at least one plate.", nameof(targets));
        }

        var identifiers = new HashSet<Guid>();
        var numbers = new HashSet<int>();
        foreach (var target in targets)
        {
            // Plate numbers must lie in 1..Count and, checked below, be unique, so together they
            // form a permutation of 1..Count. Report relies on this to keep overall progress
            // within 0..100.
            if (target.PlateId == Guid.Empty || string.IsNullOrWhiteSpace(target.PlateName) || target.PlateNumber <= 0 || target.PlateNumber > targets.Count || target.ObjectCount < 0)
            {
                throw new ArgumentException("Batch slice target is invalid.", nameof(targets));
            }

            if (!identifiers.Add(target.PlateId))
            {
                throw new ArgumentException("Batch slice targets cannot be duplicated.", nameof(targets));
            }

            if (!numbers.Add(target.PlateNumber))
            {
                throw new ArgumentException("Batch slice order cannot be duplicated.", nameof(targets));
            }
        }
    }

    private static void AppendCancelled(
        ICollection<PlateBatchSliceItem> results,
        IReadOnlyList<PlateSliceTarget> targets,
        int startIndex)
    {
        for (var index = startIndex; index < targets.Count; index++)
        {
            results.Add(new PlateBatchSliceItem(
                targets[index],
                PlateBatchSliceState.Cancelled,
                "Cancelled before this plate started.",
                null));
        }
    }

    private static string CreateFailureMessage(SliceResult result)
    {
        // Only Error-severity issue messages are joined, separated by a middle dot. Warnings
        // alone, or no issues at all, give the generic message instead.
        var errors = string.Join(" · ", result.Issues
            .Where(issue => issue.Severity == SliceIssueSeverity.Error)
            .Select(issue => issue.Message));
        return string.IsNullOrWhiteSpace(errors) ? "No valid slice artifact was created." : errors;
    }

    private static void Report(
        IProgress<PlateBatchSliceProgress>? progress,
        PlateSliceTarget target,
        int plateCount,
        double platePercent,
        string message,
        PlateBatchSliceProgressCode code,
        SliceStage? sliceStage = null)
    {
        // NaN and infinite percentages become 0, and other values are clamped to the range 0..100.
        var normalized = double.IsFinite(platePercent) ? Math.Clamp(platePercent, 0d, 100d) : 0d;
        // Overall progress counts the earlier plates as complete and adds this plate's share. For
        // plate 2 of 4 at 50%: ((2 − 1 + 0.5) / 4) × 100 = 37.5.
        var overall = ((target.PlateNumber - 1 + normalized / 100d) / plateCount) * 100d;
        progress?.Report(new PlateBatchSliceProgress(
            target.PlateId,
            target.PlateName,
            target.PlateNumber,
            plateCount,
            overall,
            message)
        {
            Code = code,
            SliceStage = sliceStage
        });
    }

    /// <summary>
    /// The callback runs directly on whichever thread calls Report, with no synchronization context
    /// involved. Each stage update therefore reaches the outer progress sink as soon as the slicer
    /// raises it.
    /// </summary>
    private sealed class ForwardProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value)
            => report(value);
    }
}
