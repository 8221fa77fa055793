/*
 * Runs a staged check of a captured workspace state on a background task, using a separate
 * validation workspace so that this instance's own state is not restored over. The snapshot and
 * first geometry result are cached in fields and keyed by the validation identity, so they persist
 * between calls. A call with the same identity reuses whatever earlier calls finished. The surface
 * and topology stages then run only if the cached geometry does not yet mark them as checked.
 * Progress is reported after each stage, and an optional time budget can stop the run between
 * stages, returning a partial result.
 */
using TorviNia.Core;
using System.Numerics;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Xml.XPath;
using System.Text.Json;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Xml.Linq;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    /// <summary>
    /// The state is captured on the calling thread, before Task.Run starts, and is then handed to
    /// the private overload.
    /// </summary>
    public Task<WorkspaceValidationResult> ValidateCheckpointAsync(
        BuildVolume volume,
        WorkspaceValidationIdentity identity,
        IProgress<WorkspaceValidationResult>? progress = null,
        TimeSpan? automaticBudget = null,
        CancellationToken cancellationToken = default)
        => ValidateCheckpointAsync(CaptureState(), volume, identity, progress, automaticBudget, cancellationToken);

    private Task<WorkspaceValidationResult> ValidateCheckpointAsync(
        WorkspaceHistoryState state,
        BuildVolume volume,
        WorkspaceValidationIdentity identity,
        IProgress<WorkspaceValidationResult>? progress,
        TimeSpan? automaticBudget,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The validation workspace is created once and reused by later calls; only its state
            // and build volume are replaced each time.
            var workspace = _validationWorkspace ??= new ModelWorkspaceService(_loadPolicy);
            workspace.RestoreState(state); workspace._buildVolume = volume;
            // A new identity clears both caches so that the ??= lines below recompute them. With
            // an unchanged identity, a run that stopped on its budget resumes at the first stage
            // not yet checked.
            if (!identity.Equals(_checkpointIdentity)) { _checkpointIdentity = identity; _checkpointSnapshot = null; _checkpointGeometry = null; }
            // The timer starts after setup and includes the snapshot and initial analysis. It is
            // only compared before each later stage, so a stage that has already begun can overrun
            // the limit.
            var budget = Stopwatch.StartNew();
            _checkpointSnapshot ??= workspace.CreateSnapshot(cancellationToken);
            _checkpointGeometry ??= workspace.AnalyzeQuickPrintGeometryCore(
                45, 1.0, cancellationToken, false, false, _checkpointSnapshot);
            // The reported status is Pending until both the surface and the topology flags are
            // true; after that it is the snapshot's own status.
            WorkspaceValidationResult currentResult() => new(
                identity, _checkpointSnapshot with
                {
                    CheckStatus = _checkpointGeometry.SurfacesChecked && _checkpointGeometry.TopologyChecked
                        ? _checkpointSnapshot.CheckStatus : WorkspaceCheckStatus.Pending
                }, _checkpointGeometry);
            progress?.Report(currentResult());
            if (!_checkpointGeometry.SurfacesChecked)
            {
                // For example, with a 2 s budget and 2.5 s spent on the snapshot and initial
                // analysis, the partial result is returned here and nothing more is computed.
                if (automaticBudget is { } limit && budget.Elapsed >= limit) return currentResult();
                _checkpointGeometry = workspace.AnalyzeQuickPrintGeometryCore(
                    45, 1.0, cancellationToken, false, true, _checkpointSnapshot);
                progress?.Report(currentResult());
            }
            if (!_checkpointGeometry.TopologyChecked)
            {
                if (automaticBudget is { } limit && budget.Elapsed >= limit) return currentResult();
                // Only the topology fields and the flag are merged from this run, so the surface
                // results already in the cached geometry are kept.
                var topology = workspace.AnalyzeQuickPrintGeometryCore(
                    45, 1.0, cancellationToken, true, false, _checkpointSnapshot);
                _checkpointGeometry = _checkpointGeometry with
                {
                    Topology = topology.Topology, ReversedShellCount = topology.ReversedShellCount, TopologyChecked = true
                };
            }
            // No progress is reported after the topology stage; the caller receives that result
            // only as the return value.
            cancellationToken.ThrowIfCancellationRequested();
            return currentResult();
        }, cancellationToken);
    }
}
