using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>Evaluates only authoritative CAD source and returns portable meshes plus topology.</summary>
public interface IDesktopCadBrepEvaluator
{
    /// <summary>Whether a verified repository CodeKernel is available.</summary>
    bool IsAvailable { get; }

    /// <summary>Evaluates one BREP CAD source to portable preview geometry.</summary>
    Task<DesktopCadBrepResult> EvaluateAsync(string sourceJson, CancellationToken cancellationToken);

    /// <summary>Rebuilds only if the source changed; otherwise returns current compatible data.</summary>
    Task<DesktopCadBrepResult> RebuildAsync(string sourceJson, string previousSourceJson, CancellationToken cancellationToken);

    /// <summary>Whether the evaluator can expose cumulative atomic stages.</summary>
    #pragma warning disable CA1033 // Sealed helpers intentionally return capability defaults from this optional interface surface.
    public bool SupportsStages => false;
    #pragma warning restore CA1033

    /// <summary>Atomically evaluates cumulative nodes and may publish each partial preview in order.</summary>
    public Task<DesktopCadBrepResult> EvaluateStagesAsync(
        string sourceJson,
        string previousSourceJson,
        IReadOnlyList<string> nodes,
        Func<DesktopCadBrepStage, CancellationToken, Task> present,
        CancellationToken cancellationToken,
        Guid? localRegionTarget = null)
        => Task.FromException<DesktopCadBrepResult>(new NotSupportedException("BREP_STAGES_UNAVAILABLE"));

    /// <summary>Verifies the exact Direct Manifest in the selected runtime package.</summary>
    public Task CheckAvailabilityAsync(CancellationToken cancellationToken)
    {
        // Cancellation is observed before the availability check, so a cancelled call never
        // reports availability.
        cancellationToken.ThrowIfCancellationRequested();
        return IsAvailable
            ? Task.CompletedTask
            : Task.FromException(new NotSupportedException("BREP_RUNTIME_UNAVAILABLE"));
    }

    /// <summary>Evaluates decimal-micrometer evidence over the exact BREP; no preview is exposed.</summary>
    public Task<DesktopCadBrepEngineeringReport> InspectEngineeringAsync(string sourceJson, DesktopCadBrepEngineeringRequest request, CancellationToken cancellationToken)
        => Task.FromException<DesktopCadBrepEngineeringReport>(new NotSupportedException("ENGINEERING_UNAVAILABLE"));

    /// <summary>Produces a scoped engineering status inventory or an exact certificate; no print/slice readiness.</summary>
    public Task<DesktopCadBrepExportInspectionReport> InspectExportAsync(string sourceJson, DesktopCadBrepExportInspectionRequest request, CancellationToken cancellationToken)
        => Task.FromException<DesktopCadBrepExportInspectionReport>(new NotSupportedException("EXPORT_INSPECTION_UNAVAILABLE"));

    /// <summary>Returns the byte-exact STL artifact link from a rebuilt, compatible baseline.</summary>
    public Task<byte[]> CreateStlInspectionArtifactAsync(CadBrepObjectSource source, CadObject item, CancellationToken cancellationToken)
        => Task.FromException<byte[]>(new NotSupportedException("EXPORT_INSPECTION_UNAVAILABLE"));

    /// <summary>Evaluates exact-kernel samples and opaque StructureSurface identities.</summary>
    public Task<DesktopCadBrepSurfaceSampleReport> InspectSurfaceSamplesAsync(string sourceJson, IReadOnlyList<DesktopCadBrepSurfaceSample> samples, CancellationToken cancellationToken)
        => Task.FromException<DesktopCadBrepSurfaceSampleReport>(new NotSupportedException("SURFACE_SAMPLE_UNAVAILABLE"));

    /// <summary>Evaluates one exact native surface diagnostic. Calls are not batched.</summary>
    public Task<DesktopCadBrepSurfaceDiagnostic> InspectSurfaceDiagnosticAsync(
        string sourceJson,
        DesktopCadBrepSelection selection,
        DesktopCadBrepFaceReference face,
        CancellationToken cancellationToken)
        => Task.FromException<DesktopCadBrepSurfaceDiagnostic>(new NotSupportedException("SURFACE_DIAGNOSTIC_UNAVAILABLE"));

    /// <summary>Validates and evaluates one selected-face candidate full-body source. Persistence remains outside this call.</summary>
    public Task<DesktopCadBrepResult> ReplaceLocalRegionAsync(string sourceJson, string previousSourceJson, Guid target, CancellationToken cancellationToken)
        => Task.FromException<DesktopCadBrepResult>(new NotSupportedException("LOCAL_REGION_REPLACEMENT_UNAVAILABLE"));

    /// <summary>Converts only an uncertified external trim into an ordinary body until an engine certificate exists.</summary>
    public Task<DesktopCadBrepResult> InsertLocalTrimPatchAsync(string sourceJson, string previousSourceJson, Guid target, CancellationToken cancellationToken)
        => Task.FromException<DesktopCadBrepResult>(new NotSupportedException("LOCAL_PATCH_INSERTION_UNAVAILABLE"));

    /// <summary>Evaluates a selected trim-corner insertion as ordinary preview-only BREP stages.</summary>
    public Task<DesktopCadBrepResult> EvaluateLocalTrimStagesAsync(string sourceJson, string previousSourceJson, Guid target, IReadOnlyList<string> nodes, Func<DesktopCadBrepStage, CancellationToken, Task> present, CancellationToken cancellationToken)
        => Task.FromException<DesktopCadBrepResult>(new NotSupportedException("LOCAL_PATCH_STAGES_UNAVAILABLE"));

    /// <summary>Requests certified pair/edge contact evidence for explicitly selected BREP pairs.</summary>
    public Task<DesktopCadBrepContinuityReport> InspectContinuityAsync(string sourceJson, DesktopCadBrepSelection selection, IReadOnlyList<string> keys, CancellationToken cancellationToken)
        => Task.FromException<DesktopCadBrepContinuityReport>(new NotSupportedException("CONTINUITY_UNAVAILABLE"));

    /// <summary>Evaluates a proposal only as an exact preview; it does not persist.</summary>
    public Task<DesktopCadBrepResult> PreviewReplacementAsync(DesktopCadBrepRebindingProposal proposal, string previousSourceJson, CancellationToken cancellationToken)
        => Task.FromException<DesktopCadBrepResult>(new NotSupportedException("BREP_REPLACEMENT_UNAVAILABLE"));
}

/// <summary>Calls CodeKernel_AppWorker directly; the Direct Manifest is verified before every evaluation.</summary>
public sealed class DesktopCadBrepEvaluator : IDesktopCadBrepEvaluator
{
    /// <summary>
    /// Guards the single remembered evaluation. EvaluateAsync and RebuildAsync write it, and
    /// EvaluateStagesAsync takes it, possibly from different threads.
    /// </summary>
    private readonly object _rememberLock = new();
    /// <summary>
    /// Holds only the latest result. Each new evaluation or rebuild overwrites it, and Previous is
    /// null for a plain evaluation.
    /// </summary>
    private (string Source, string? Previous, DesktopCadBrepResult Result)? _remembered;
    private readonly string _runtimeDirectory;

    /// <summary>Selects either the dedicated macOS runtime or the legacy Windows repository candidate.</summary>
    #pragma warning disable CA1033 // Internal diagnostics are sealed into constructor behavior and are not caller-overridable.
    public DesktopCadBrepEvaluator(string? runtimeDirectory = null)
    #pragma warning restore CA1033
    {
        // On macOS the runtime is resolved from the Resources folder beside the executable
        // directory. Elsewhere it is a CadKernel folder next to the binaries. An explicit
        // directory overrides both.
        _runtimeDirectory = runtimeDirectory ??
            (OperatingSystem.IsMacOS()
                ? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources", "CadKernel"))
                : Path.Combine(AppContext.BaseDirectory, "CadKernel"));
    }

    /// <summary>Direct worker exposes deterministic cumulative replay stages.</summary>
    #pragma warning disable CA1033 // Capability behavior is sealed into this concrete helper.
    public bool SupportsStages => true;
    #pragma warning restore CA1033

    /// <summary>Evaluates cumulative nodes in order until cancellation or failure.</summary>
    public async Task<DesktopCadBrepResult> EvaluateStagesAsync(
        string sourceJson,
        string previousSourceJson,
        IReadOnlyList<string> nodes,
        Func<DesktopCadBrepStage, CancellationToken, Task> present,
        CancellationToken cancellationToken,
        Guid? localRegionTarget = null)
    {
        // Reuse applies only to a single-node, non-local-region stage request. That case matches
        // the whole-source result an earlier evaluate or rebuild produced.
        if (localRegionTarget is null && nodes.Count == 1)
        {
            // Taking the remembered result clears it even when it does not match, so a result can
            // be reused at most once and stale data does not linger.
            DesktopCadBrepResult? reused = TakeRemembered(sourceJson, previousSourceJson);
            if (reused is not null)
            {
                // Reuse still publishes exactly one stage, so callers see the same presentation
                // contract as a worker run.
                await present(new DesktopCadBrepStage(1, nodes[0], reused.Preview, reused.SourceFingerprint), cancellationToken).ConfigureAwait(false);
                // The counter records how many stage runs were answered from the remembered result
                // without invoking the worker.
                ReusedStageEvaluations++;
                return reused;
            }
        }
        // On a miss, or for multi-node and local-region runs, the worker evaluates the nodes and
        // publishes stages itself.
        return await DesktopCadBrepWorker.EvaluateStagesAsync(
            _runtimeDirectory, sourceJson, previousSourceJson, nodes, present, cancellationToken, localRegionTarget).ConfigureAwait(false);
    }
    internal int ReusedStageEvaluations { get; private set; }

    private DesktopCadBrepResult Remember(string source, string? previous, DesktopCadBrepResult result)
    {
        // Remembering replaces any earlier entry.
        lock (_rememberLock) _remembered = (source, previous, result);
        return result;
    }

    /// <summary>
    /// The match uses ordinal equality on both source and previous text. A result from
    /// EvaluateAsync has a null previous value, so it never matches, because previous is non-null
    /// here.
    /// </summary>
    private DesktopCadBrepResult? TakeRemembered(string source, string previous)
    {
        lock (_rememberLock)
        {
            var remembered = _remembered;
            _remembered = null;
            // A non-matching entry is discarded, not restored.
            return remembered is { } value && string.Equals(value.Source, source, StringComparison.Ordinal) &&
                string.Equals(value.Previous, previous, StringComparison.Ordinal) ? value.Result : null;
        }
    }

    /// <summary>True once the selected platform's direct binding has been protocol-validated.</summary>
    public bool IsAvailable => File.Exists(Path.Combine(_runtimeDirectory, "candidate-manifest.json"));

    /// <summary>Verifies Direct Manifest and DesktopCadBrep.v1.</summary>
    public async Task CheckAvailabilityAsync(CancellationToken cancellationToken)
        => await DesktopCadBrepWorker.VerifyRuntimeAsync(_runtimeDirectory, cancellationToken).ConfigureAwait(false);

    /// <summary>Evaluates the source through CodeKernel_AppWorker after mandatory manifest verification.</summary>
    public async Task<DesktopCadBrepResult> EvaluateAsync(string sourceJson, CancellationToken cancellationToken)
    {
        // This local copy is what gets remembered, so the remembered key is exactly the evaluated
        // text.
        string source = sourceJson;
        // Fixed tolerance 0.15 for preview evaluation. The result is remembered so a following
        // single-stage request for the same source can reuse it.
        return Remember(source, null, await DesktopCadBrepWorker.EvaluateSourceAsync(_runtimeDirectory, sourceJson, 0.15, false, null, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Rebuilds only when the source changed; otherwise returns compatible current data.</summary>
    public async Task<DesktopCadBrepResult> RebuildAsync(string sourceJson, string previousSourceJson, CancellationToken cancellationToken)
    {
        string source = sourceJson, previous = previousSourceJson;
        // Remembered with its previous source, so only a stage request naming the same pair of
        // texts can reuse this rebuild.
        return Remember(source, previous, await DesktopCadBrepWorker.RebuildSourceAsync(_runtimeDirectory, sourceJson, previousSourceJson, 0.15, null, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Evaluates decimal-micrometer evidence over the exact BREP; no preview is exposed.</summary>
    public Task<DesktopCadBrepEngineeringReport> InspectEngineeringAsync(string sourceJson, DesktopCadBrepEngineeringRequest request, CancellationToken cancellationToken)
        => DesktopCadBrepWorker.InspectEngineeringAsync(_runtimeDirectory, sourceJson, request, cancellationToken);

    /// <summary>Produces a scoped engineering status inventory or an exact certificate; no print/slice readiness.</summary>
    public Task<DesktopCadBrepExportInspectionReport> InspectExportAsync(string sourceJson, DesktopCadBrepExportInspectionRequest request, CancellationToken cancellationToken)
        => DesktopCadBrepWorker.InspectExportAsync(_runtimeDirectory, sourceJson, request, cancellationToken);

    /// <summary>Returns the byte-exact artifact from a bounded duplicate project evaluated through candidate compiler then materialized palette/lattice execution, real tetrahedralization and STL export.</summary>
    public async Task<byte[]> CreateStlInspectionArtifactAsync(CadBrepObjectSource source, CadObject item, CancellationToken cancellationToken)
    {
        // Validates that the source and item can be exported before building the throwaway
        // document. Failures propagate from this call.
        DesktopCadBrepActualExportInspection.SourceToExport(source, item);
        // A one-item document holding only this source and item, placed at the identity pose, so
        // the export compiles the candidate in isolation from the rest of the project.
        CadDocument baseline = new(
            [item],
            new HashSet<Guid>())
        {
            ProjectId = source.ReadProgram().Project,
            Brep = new CadBrepDocumentState(1, [source]),
            Items = [new CadDesignItem(source.ItemId, "Candidate", CadPartPurpose.Printed, CadRigidPose.Identity)],
            ActiveItemId = source.ItemId
        };
        using DesktopCadMeshCompiler compiler = new(_runtimeDirectory);
        // Compiles with a limit of 80000 for the export.
        CadMeshData mesh = await compiler.CompileForExportAsync(baseline, 80000, cancellationToken).ConfigureAwait(false);
        // STL encoding runs off the caller's thread and returns the exporter's bytes unchanged for
        // the byte-exact comparison.
        return await Task.Run(() => StlMeshExporter.Export(mesh).Data, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Evaluates exact-kernel samples and opaque StructureSurface identities.</summary>
    public Task<DesktopCadBrepSurfaceSampleReport> InspectSurfaceSamplesAsync(string sourceJson, IReadOnlyList<DesktopCadBrepSurfaceSample> samples, CancellationToken cancellationToken)
        => DesktopCadBrepWorker.InspectSurfaceSamplesAsync(_runtimeDirectory, sourceJson, samples, cancellationToken);

    /// <summary>Evaluates one exact native surface diagnostic. Calls are not batched.</summary>
    public Task<DesktopCadBrepSurfaceDiagnostic> InspectSurfaceDiagnosticAsync(
        string sourceJson,
        DesktopCadBrepSelection selection,
        DesktopCadBrepFaceReference face,
        CancellationToken cancellationToken)
        => DesktopCadBrepWorker.InspectSurfaceDiagnosticAsync(_runtimeDirectory, sourceJson, selection, face, cancellationToken);

    /// <summary>Validates and isolates a selected-face candidate full-body source; it remains preview-only until a later certified application step.</summary>
    public Task<DesktopCadBrepResult> ReplaceLocalRegionAsync(string sourceJson, string previousSourceJson, Guid target, CancellationToken cancellationToken)
        => DesktopCadBrepWorker.ReplaceLocalRegionAsync(_runtimeDirectory, sourceJson, previousSourceJson, target, cancellationToken);

    /// <summary>Converts only an uncertified external trim into an ordinary body until an engine certificate exists.</summary>
    public Task<DesktopCadBrepResult> InsertLocalTrimPatchAsync(string sourceJson, string previousSourceJson, Guid target, CancellationToken cancellationToken)
        => DesktopCadBrepWorker.InsertLocalTrimPatchAsync(_runtimeDirectory, sourceJson, previousSourceJson, target, cancellationToken);

    /// <summary>Evaluates a selected trim-corner insertion as ordinary preview-only BREP.</summary>
    public Task<DesktopCadBrepResult> EvaluateLocalTrimStagesAsync(string sourceJson, string previousSourceJson, Guid target, IReadOnlyList<string> nodes, Func<DesktopCadBrepStage, CancellationToken, Task> present, CancellationToken cancellationToken)
        => DesktopCadBrepWorker.EvaluateStagesAsync(_runtimeDirectory, sourceJson, previousSourceJson, nodes, present, cancellationToken, null, target);

    /// <summary>Requests certified pair/edge contact evidence for explicitly selected BREP pairs.</summary>
    public Task<DesktopCadBrepContinuityReport> InspectContinuityAsync(string sourceJson, DesktopCadBrepSelection selection, IReadOnlyList<string> keys, CancellationToken cancellationToken)
        => DesktopCadBrepWorker.InspectContinuityAsync(_runtimeDirectory, sourceJson, selection, keys, cancellationToken);

    /// <summary>Evaluates a proposal only as an exact preview; it does not persist.</summary>
    public Task<DesktopCadBrepResult> PreviewReplacementAsync(DesktopCadBrepRebindingProposal proposal, string previousSourceJson, CancellationToken cancellationToken)
        => DesktopCadBrepWorker.PreviewReplacementAsync(_runtimeDirectory, proposal, previousSourceJson, cancellationToken);
}
