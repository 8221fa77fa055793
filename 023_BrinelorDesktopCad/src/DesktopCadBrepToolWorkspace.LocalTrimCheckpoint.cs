/*
 * Validates and drives two scoped editing modes on the workspace, the local region height search
 * and the local trim patch, and saves and restores workspace checkpoints. A local trim is attached
 * with a frozen scope, then dispatched requests either measure a baseline or insert one patch once
 * that baseline has failed. Each dispatch first re-checks the stored state against the current
 * source. Checkpoints snapshot every session field, are handed to an optional persist callback,
 * and a failed persist blocks later gated operations. Restoring re-evaluates the saved source from
 * scratch, re-inserting any trim patch before saved selections are matched against the new result.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.AiClient;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>Shared passive tool session over one versioned B-rep movement document.</summary>
public sealed partial class DesktopCadBrepToolWorkspace
{
    /// <summary>
    /// Throws InvalidDataException when a local region state no longer fits its source or its own
    /// search record, and otherwise returns without changing anything.
    /// </summary>
    static void ValidateLocalRegionState(DesktopCadBrepLocalRegionState state, string source)
    {
        // Freezing is compared below against the unfrozen scope, so for catalogs v28 to v45 a
        // scope that freezing would alter is rejected rather than silently normalized.
        var scope = DesktopCadBrepLocalRegionSearch.Freeze(state.Scope);
        switch (scope.Catalog)
        {
            case "desktop-brep-tools-v36":
            case "desktop-brep-tools-v37":
            case "desktop-brep-tools-v38":
            case "desktop-brep-tools-v28":
            case "desktop-brep-tools-v39":
            case "desktop-brep-tools-v29":
            case "desktop-brep-tools-v40":
            case "desktop-brep-tools-v30":
            case "desktop-brep-tools-v41":
            case "desktop-brep-tools-v31":
            case "desktop-brep-tools-v42":
            case "desktop-brep-tools-v32":
            case "desktop-brep-tools-v43":
            case "desktop-brep-tools-v33":
            case "desktop-brep-tools-v44":
            case "desktop-brep-tools-v34":
            case "desktop-brep-tools-v45":
            case "desktop-brep-tools-v35":
                if (JsonSerializer.Serialize(scope, Json) != JsonSerializer.Serialize(state.Scope, Json))
                    throw new InvalidDataException("LOCAL_REGION_STANDARD_CATALOG");
                break;
        }
        // Only catalogs v18 through v45 may carry a local region; v18 to v27 pass without the
        // canonical-form check above.
        switch (scope.Catalog)
        {
            case "desktop-brep-tools-v36":
            case "desktop-brep-tools-v26":
            case "desktop-brep-tools-v37":
            case "desktop-brep-tools-v27":
            case "desktop-brep-tools-v38":
            case "desktop-brep-tools-v28":
            case "desktop-brep-tools-v18":
            case "desktop-brep-tools-v39":
            case "desktop-brep-tools-v29":
            case "desktop-brep-tools-v19":
            case "desktop-brep-tools-v40":
            case "desktop-brep-tools-v30":
            case "desktop-brep-tools-v20":
            case "desktop-brep-tools-v41":
            case "desktop-brep-tools-v31":
            case "desktop-brep-tools-v21":
            case "desktop-brep-tools-v42":
            case "desktop-brep-tools-v32":
            case "desktop-brep-tools-v22":
            case "desktop-brep-tools-v43":
            case "desktop-brep-tools-v33":
            case "desktop-brep-tools-v23":
            case "desktop-brep-tools-v44":
            case "desktop-brep-tools-v34":
            case "desktop-brep-tools-v24":
            case "desktop-brep-tools-v45":
            case "desktop-brep-tools-v35":
            case "desktop-brep-tools-v25":
                break;
            default:
                throw new InvalidDataException("LOCAL_REGION_AUTHORIZATION_SCOPE");
        }
        // Without a replacement the source must still be the scope source, or be the last trial's
        // source when the search accepted a standard height.
        if (state.ReplacementInstance is null)
        {
            var standardAccepted = state.Search is { Route: "StandardAccepted", Trials: { Count: > 0 } trials }
                && source == trials[^1].Source;
            if (source != scope.Source && !standardAccepted)
                throw new InvalidDataException("LOCAL_REGION_AUTHORIZATION_STALE");
        }
        else
        {
            // With a replacement, the node's authored instance in the current source must equal
            // the recorded replacement instance, so the state cannot be paired with a different
            // edit.
            DesktopCadBrepLocalRegionAuthor.ValidateOutside(scope, source);
            var authored = ReadProgram(source).Nodes.Single(n => n.Id == scope.Node).Instance;
            if (authored != state.ReplacementInstance)
                throw new InvalidDataException("LOCAL_REGION_AUTHORIZATION_STALE");
        }

        var search = state.Search;
        // A replacement is only valid with search evidence, so a state with a replacement but no
        // search fails here.
        if (search is null)
        {
            if (state.ReplacementInstance is not null)
                throw new InvalidDataException("LOCAL_REGION_STANDARD_EVIDENCE_REQUIRED");
            return;
        }
        // The trial list must belong to this exact scope and hold between one trial and the number
        // of standard heights, since trial i is tied to StandardHeights[i].
        if (!state.SearchStarted
            || search.ScopeFingerprint != DesktopCadBrepLocalRegionSearch.Fingerprint(scope)
            || search.Trials is null || search.Trials.Count is < 1
            || search.Trials.Count > scope.StandardHeights.Count)
            throw new InvalidDataException("LOCAL_REGION_SEARCH_STATE");
        for (var index = 0; index < search.Trials.Count; index++)
        {
            var trial = search.Trials[index];
            // Each trial is rebuilt independently from the scope source with that height, so any
            // edited trial source or fingerprint is caught.
            var candidate = DesktopCadBrepParameters.Change(
                scope.Source, scope.Node, "height", scope.StandardHeights[index]);
            if (trial is null
                || trial.Height != scope.StandardHeights[index]
                || trial.Source != candidate
                || trial.SourceFingerprint != CadBrepDocumentState.Fingerprint(candidate)
                || trial.Status is not ("Pass" or "Fail" or "Unknown")
                || trial.Residuals is null)
                throw new InvalidDataException("LOCAL_REGION_SEARCH_STATE");
            // Unknown trials carry a non-empty reason and no residuals; Pass and Fail trials carry
            // no reason and one finite non-negative residual per target.
            if (trial.Status == "Unknown")
            {
                if (string.IsNullOrEmpty(trial.Reason) || trial.Residuals.Count != 0)
                    throw new InvalidDataException("LOCAL_REGION_SEARCH_STATE");
            }
            else if (trial.Reason != null
                || trial.Residuals.Count != scope.Targets.Count
                || trial.Residuals.Any(r => !double.IsFinite(r) || r < 0)
                || (trial.Status == "Pass") != trial.Residuals.All(r => r <= scope.PositionTolerance)
                || trial.Status == "Pass" && index != search.Trials.Count - 1)
                throw new InvalidDataException("LOCAL_REGION_SEARCH_STATE");
        }
        // Example: with three standard heights, two Fail trials give EvidenceRequired, three Fail
        // trials give FiniteCandidatesExceeded, and a last Pass gives StandardAccepted.
        var expectedRoute = search.Trials[^1].Status == "Pass"
            ? "StandardAccepted"
            : search.Trials.Count == scope.StandardHeights.Count
                && search.Trials.All(t => t.Status == "Fail")
                ? "FiniteCandidatesExceeded"
                : "EvidenceRequired";
        // A replacement instance is only allowed once every standard height has failed.
        if (search.Route != expectedRoute
            || state.ReplacementInstance is not null
                && expectedRoute != "FiniteCandidatesExceeded")
            throw new InvalidDataException("LOCAL_REGION_SEARCH_STATE");
    }
    /// <summary>
    /// Returns a deep copy made by a JSON round trip, so callers cannot alter the live trim state.
    /// </summary>
    public DesktopCadBrepLocalTrimState? LocalTrim =>
        _localTrim is null ? null : JsonSerializer.Deserialize<DesktopCadBrepLocalTrimState>(
            JsonSerializer.Serialize(_localTrim, Json), Json);

    /// <summary>Authorizes bounded-target modification of one existing ordinary sketch entry.</summary>
    public async Task AttachLocalTrimAsync(DesktopCadBrepLocalTrimScope scope,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // The scope is frozen before taking the gate, so a malformed scope fails without waiting.
        var frozen = DesktopCadBrepLocalTrimScopeRules.Freeze(scope);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsurePersistenceHealthy();
            // Attaching only applies to a non-empty workspace with no other mode, surface assets
            // or recorded calls, on catalogs v39 to v45, and with a scope that matches the current
            // source and fingerprint exactly.
            if (IsEmpty || _creation is not null || _localRegion is not null || _localTrim is not null
                || _surfaceAssets.Count != 0 || _calls.Count != 0
                || CatalogVersion is not "desktop-brep-tools-v45" and not
                    "desktop-brep-tools-v44" and not "desktop-brep-tools-v43" and not
                    "desktop-brep-tools-v42" and not "desktop-brep-tools-v41"
                    and not "desktop-brep-tools-v40" and not "desktop-brep-tools-v39"
                || frozen.Catalog != CatalogVersion || frozen.Source != _source
                || frozen.SourceFingerprint != SourceFingerprint || _regionEvaluator is null)
                throw new InvalidOperationException("LOCAL_PATCH_AUTHORIZATION_SCOPE");
            // New state starts from the frozen scope with the flag false and the other fields
            // null, and is persisted before the gate is released.
            _localTrim = new(frozen, false, null, null);
            await PersistCoreAsync().ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Handles the two local trim tools; every request is validated against the current source
    /// before either path runs.
    /// </summary>
    async Task<object?> DispatchLocalTrimAsync(DesktopCadBrepToolRequest request,
        System.Threading.CancellationToken token)
    {
        var state = _localTrim ?? throw new InvalidOperationException("LOCAL_PATCH_AUTHORIZATION_REQUIRED");
        if (_regionEvaluator is null) throw new NotSupportedException("LOCAL_PATCH_INSERTION_UNAVAILABLE");
        ValidateLocalTrimState(state, _source);
        if (request.Tool == "inspect_local_trim_scope")
        {
            Arguments<Empty>(request);
            if (state.Baseline is null)
            {
                // The flag is persisted before measuring, so a restart that finds the flag set
                // without a baseline reports an interrupted inspection instead of measuring again.
                if (state.InspectionStarted) throw new InvalidOperationException("LOCAL_PATCH_INSPECTION_INTERRUPTED");
                _localTrim = state with { InspectionStarted = true };
                await PersistCoreAsync().ConfigureAwait(false);
                var measured = await DesktopCadBrepLocalTrimScopeRules.MeasureAsync(
                    _regionEvaluator, state.Scope, state.Scope.Source, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                // The baseline is stored only after measurement completes and cancellation is
                // checked.
                _localTrim = _localTrim with { Baseline = measured };
            }
            // Pass means the original already meets every target, Fail allows a patch to be
            // inserted, and Unknown needs more evidence.
            return new
            {
                localTrim = LocalTrim,
                standardCoverage = DesktopCadBrepLocalTrimScopeRules.StandardCoverage(state.Scope),
                state = _localTrim.Baseline.Status == "Pass" ? "OriginalAccepted"
                    : _localTrim.Baseline.Status == "Fail"
                        ? "DeclaredStandardDomainUnavailable" : "EvidenceRequired"
            };
        }
        // Only one patch may be inserted, and only while the source is still the scope source.
        if (state.InsertedInstance != null || _source != state.Scope.Source)
            throw new InvalidOperationException("LOCAL_PATCH_AUTHORIZATION_STALE");
        if (state.Baseline is not { Status: "Fail" })
            throw new InvalidOperationException("LOCAL_PATCH_BASELINE_REQUIRED");
        var arg = Arguments<LocalTrimParameters>(request);
        // The candidate is built, inserted by the evaluator, checked as a result and a proof, and
        // then measured; any failure throws before workspace state changes.
        var candidate = DesktopCadBrepLocalTrimAuthor.Insert(
            state.Scope.Source, state.Scope.TargetInstance, arg.Parameters);
        var result = await _regionEvaluator.InsertLocalTrimPatchAsync(
            candidate, state.Scope.Source, state.Scope.TargetInstance, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        ValidateResult(candidate, state.Scope.Source, result);
        DesktopCadBrepLocalTrimAuthor.ValidateProof(
            state.Scope.Source, candidate, state.Scope.TargetInstance, result);
        var measurement = await DesktopCadBrepLocalTrimScopeRules.MeasureAsync(
            _regionEvaluator, state.Scope, candidate, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // A candidate that misses a target is rejected with its measurement attached to the
        // exception.
        if (measurement.Status != "Pass") throw new DesktopCadBrepLocalTrimTargetException(measurement);
        var author = DesktopCadBrepLocalTrimAuthor.ValidateOutside(
            state.Scope.Source, candidate, state.Scope.TargetInstance);
        // Source, result and inserted instance are committed together; selections are cleared
        // because their edge keys refer to the previous result.
        _source = candidate;
        _result = result;
        _selections.Clear();
        _localTrim = state with { InsertedInstance = author.Instance };
        return new
        {
            source = SourceFingerprint,
            operationStart = author.Id,
            operationEnd = author.Instance,
            localTrimMeasurement = measurement,
            proof = result.Evidence.GetProperty("localTrimProof"),
            body = "solid",
            replanRequired = true
        };
    }
    /// <summary>
    /// Mirrors the region check for trims: throws InvalidDataException when the stored trim state
    /// does not match the given source.
    /// </summary>
    static void ValidateLocalTrimState(DesktopCadBrepLocalTrimState state, string source)
    {
        var scope = DesktopCadBrepLocalTrimScopeRules.Freeze(state.Scope);
        if (state.InsertedInstance is { } inserted)
        {
            // After insertion the source must be exactly the scope source plus the authored patch
            // with the recorded instance, and the baseline must have been a Fail.
            if (DesktopCadBrepLocalTrimAuthor.ValidateOutside(scope.Source, source, scope.TargetInstance).Instance != inserted
                || state.Baseline is not { Status: "Fail" })
                throw new InvalidDataException("LOCAL_PATCH_AUTHORIZATION_STALE");
        }
        else if (source != scope.Source)
            throw new InvalidDataException("LOCAL_PATCH_AUTHORIZATION_STALE");

        var baseline = state.Baseline;
        // A missing baseline is valid before inspection finishes.
        if (baseline is null) return;
        if (!state.InspectionStarted
            || baseline.SourceFingerprint != scope.SourceFingerprint
            || baseline.Status is not ("Pass" or "Fail" or "Unknown")
            || baseline.Residuals is null)
            throw new InvalidDataException("LOCAL_PATCH_BASELINE_REQUIRED");
        if (baseline.Status == "Unknown")
        {
            // Unknown baselines need a reason of 1 to 1024 characters and no residuals; Pass and
            // Fail follow the same residual and tolerance rules as region trials.
            if (baseline.Reason is not { Length: > 0 and <= 1024 } || baseline.Residuals.Count != 0)
                throw new InvalidDataException("LOCAL_PATCH_BASELINE_REQUIRED");
        }
        else if (baseline.Reason != null
            || baseline.Residuals.Count != scope.Targets.Count
            || baseline.Residuals.Any(r => !double.IsFinite(r) || r < 0)
            || (baseline.Status == "Pass") != baseline.Residuals.All(r => r <= scope.PositionTolerance))
            throw new InvalidDataException("LOCAL_PATCH_BASELINE_REQUIRED");
    }

    public Guid WorkspaceId => _workspaceId;

    /// <summary>True when durable persistence failed after a successful runtime operation.</summary>
    public bool PersistenceFaulted => _persistenceFaulted;

    /// <summary>Captures an atomic passive-session checkpoint without changing tool state.</summary>
    public async Task<DesktopCadBrepToolCheckpoint> CreateCheckpointAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Taken under the gate so the snapshot cannot interleave with a running operation.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsurePersistenceHealthy();
            return CheckpointCore();
        }
        finally { _gate.Release(); }
    }

    /// <summary>Attaches durable persistence after the freshly opened root has been restored or saved.</summary>
    public async Task AttachPersistenceAsync(Func<DesktopCadBrepToolCheckpoint, Task> persist,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(persist);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsurePersistenceHealthy();
            // Persistence can be attached only once, and the current state is saved immediately so
            // storage starts consistent.
            if (_persist is not null) throw new InvalidOperationException("BREP_TOOL_PERSISTENCE_ATTACHED");
            _persist = persist;
            await PersistCoreAsync().ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Restores a checkpoint by evaluating its current evidence from scratch.</summary>
    public static async Task<DesktopCadBrepToolWorkspace> RestoreAsync(IDesktopCadBrepEvaluator evaluator,
        DesktopCadBrepToolCheckpoint checkpoint,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(evaluator);
        // The checkpoint is frozen before the evaluator is checked, so malformed input fails
        // first.
        var frozen = FreezeCheckpoint(checkpoint);
        await evaluator.CheckAvailabilityAsync(cancellationToken).ConfigureAwait(false);
        // An inserted trim patch is not stored in the checkpoint, so it is re-inserted and its
        // proof re-validated against the restored source before saved selections are checked.
        DesktopCadBrepResult? inserted = null;
        if (frozen.LocalTrim is { InsertedInstance: not null } local)
        {
            inserted = await evaluator.InsertLocalTrimPatchAsync(
                frozen.Source, local.Scope.Source, local.Scope.TargetInstance, cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            DesktopCadBrepLocalTrimAuthor.ValidateProof(
                local.Scope.Source, frozen.Source, local.Scope.TargetInstance, inserted);
        }
        // The first evaluation starts from scratch, or uses the re-inserted patch for the restored
        // source; later ones rebuild from the previous result.
        var workspace = await RestoreCoreAsync(frozen, (source, previous, token) => previous is null
                ? (inserted is { } patched && source == frozen.Source
                    ? Task.FromResult(patched)
                    : evaluator.EvaluateAsync(source, token))
                : evaluator.RebuildAsync(source, previous, token),
            cancellationToken).ConfigureAwait(false);
        // Both evaluators are set after restore; without the region evaluator later trim requests
        // throw LOCAL_PATCH_INSERTION_UNAVAILABLE.
        workspace._inspectContinuity = evaluator.InspectContinuityAsync;
        workspace._regionEvaluator = evaluator;
        return workspace;
    }
    /// <summary>
    /// Kept separate from RestoreAsync so the evaluation callback can be supplied directly; it
    /// freezes the checkpoint itself for that reason.
    /// </summary>
    internal static async Task<DesktopCadBrepToolWorkspace> RestoreCoreAsync(
        DesktopCadBrepToolCheckpoint checkpoint,
        Func<string, string?, System.Threading.CancellationToken, Task<DesktopCadBrepResult>> evaluate,
        System.Threading.CancellationToken token = default)
    {
        var frozen = FreezeCheckpoint(checkpoint);
        // Independent item workspaces and creations still at their empty source reopen without
        // evaluating; any other source is evaluated through the callback.
        var workspace = frozen.Creation is { IndependentItems: true } identity
            ? OpenNewItemsCore(identity.Project, identity.Item, evaluate)
            : frozen.Creation is { } creation && frozen.Source == EmptySource(creation)
                ? OpenNewCore(creation.Project, creation.Item, evaluate)
                : await OpenCoreAsync(frozen.Source, evaluate, token).ConfigureAwait(false);
        workspace._creation = frozen.Creation;
        workspace._localRegion = frozen.LocalRegion;
        workspace._localTrim = frozen.LocalTrim;
        workspace._catalogVersion = frozen.Catalog;
        workspace._workspaceId = frozen.WorkspaceId;
        workspace._surfaceAssets = frozen.SurfaceAssets ?? Array.Empty<DesktopCadBrepSurfaceAsset>();
        // A saved item set must belong to this workspace id before its items are evaluated and its
        // source restored.
        if (workspace.IsItemSet && frozen.Source != EmptySource(frozen.Creation!))
        {
            var itemSet = ReadItemSet(frozen.Source, frozen.Creation!);
            if (itemSet.Workspace != frozen.WorkspaceId)
                throw new InvalidDataException("BREP_ITEM_SET_IDENTITY");
            workspace._itemSetResults = await workspace.EvaluateItemSetAsync(
                itemSet, token).ConfigureAwait(false);
            workspace._source = frozen.Source;
        }
        foreach (var call in frozen.Calls)
        {
            workspace._calls.Add(call.Id, (call.RequestHash, call.Receipt));
        }
        // Every saved selection key must match exactly one selectable edge in the freshly
        // evaluated result, otherwise recovery fails instead of keeping a stale selection.
        foreach (var selection in frozen.Selections)
        {
            foreach (var key in selection.Keys)
            {
                var matches = workspace._result.Selection.Edges
                    .Where(e => e.Key == key).ToArray();
                if (matches.Length != 1 || !matches[0].Selectable)
                    throw new InvalidDataException("BREP_TOOL_RECOVERY_SELECTION");
            }
            workspace._selections.Add(selection.Id,
                (selection.SourceFingerprint, selection.Keys.ToArray()));
        }
        return workspace;
    }
    /// <summary>
    /// The first field orders the modes: 5 with a trim, else 4 with surface assets, else 3 with a
    /// region, else 1 without creation, else 2. Receipt data is cloned, and an empty asset list is
    /// saved as null, which restore maps back to empty.
    /// </summary>
    DesktopCadBrepToolCheckpoint CheckpointCore() => new(
        _localTrim is not null ? 5 : _surfaceAssets.Count > 0 ? 4 : _localRegion is not null ? 3
        : _creation is null ? 1 : 2, CatalogVersion, _workspaceId, _source,
        _calls.Select(x => new DesktopCadBrepSavedCall(x.Key, x.Value.RequestHash,
            x.Value.Receipt with { Data = x.Value.Receipt.Data.Clone() })).ToArray(),
        _selections.Select(x => new DesktopCadBrepSavedSelection(
            x.Key, x.Value.Source, x.Value.Keys.ToArray())).ToArray(),
        _creation, _localRegion,
        _surfaceAssets.Count == 0 ? null : _surfaceAssets.ToArray(), _localTrim);

    /// <summary>
    /// Does nothing until persistence is attached.
    /// </summary>
    async Task PersistCoreAsync()
    {
        if (_persist == null)
        {
            return;
        }
        try
        {
            await _persist(CheckpointCore()).ConfigureAwait(false);
        }
        catch
        {
            // A failed save leaves durable state unknown, so the fault is recorded before the
            // exception propagates.
            _persistenceFaulted = true;
            throw;
        }
    }
    /// <summary>
    /// Called at the start of gated operations so that, after a failed save, no further changes are
    /// made to state that may not match storage.
    /// </summary>
    void EnsurePersistenceHealthy()
    {
        if (_persistenceFaulted)
        {
            throw new InvalidOperationException("BREP_TOOL_PERSISTENCE_UNKNOWN");
        }
    }
}
