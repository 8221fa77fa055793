/*
 * Applies a batch of CAD operations to a set of target objects away from the UI thread. When the
 * document has a procedural program, it then re-evaluates that program incrementally and commits
 * the result. Before any await, the method snapshots Document, the authoring context and the
 * workplane. After each awaited stage it re-checks project id, revision, active item and authoring
 * context, so a result computed against a changed document is not committed. One stopwatch times
 * the stages, and the timings are published in LastDirectEditingMetrics only after a successful
 * commit.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>
    /// Targets must be distinct. An empty operation list returns after validation and leaves the
    /// metrics null. Cancellation is checked before the background work and after each awaited
    /// stage.
    /// </summary>
    public async Task ApplyDirectEditsWithOptimizedPathAsync(
        IReadOnlyList<CadOperation> operations,
        IReadOnlyList<Guid> targets,
        CancellationToken cancellationToken,
        bool direct = true)
    {
        // Cleared first so that a failed or early-returning call does not leave metrics from an
        // earlier edit visible.
        LastDirectEditingMetrics = null;
        var stopwatch = Stopwatch.StartNew();
        double rebuildMilliseconds = 0;
        var optimizedNodeCount = 0;
        var fullNodeCount = 0;
        // This check is repeated after the awaits because the command candidate state can change
        // while background work runs.
        EnsureNoCommandCandidate(allowReadyConfirmation: true);
        ArgumentNullException.ThrowIfNull(operations);
        ArgumentNullException.ThrowIfNull(targets);
        // Duplicates are found by comparing the distinct count, e.g. [a, a, b] gives 2 against a
        // count of 3 and throws.
        if (targets.Distinct().Count() != targets.Count)
            throw new ArgumentException("编辑目标不能重复。", nameof(targets));
        cancellationToken.ThrowIfCancellationRequested();
        // Clearing the workplane, or editing while a template preview is editable, is rejected so
        // that parametric sources are changed only through their parameters.
        if (operations.Any(operation => operation.Kind == CadOperationKind.ClearWorkplane) || HasEditableTemplatePreview)
            throw new InvalidOperationException("参数化来源必须保留并通过对应参数编辑。");
        if (operations.Count == 0)
            return;
        // Copied into arrays so later stages work on fixed lists even if the caller's lists change
        // during the awaits.
        operations = operations.ToArray();
        targets = targets.ToArray();
        // These snapshots are what the later staleness checks compare against.
        var source = Document;
        var authoringContext = _authoringContext;
        var workplane = Workplane;
        var references = targets.Distinct().ToDictionary(
            id => "object:" + id.ToString("N"),
            id => id);
        // Each operation targets the edit targets through their "object:<guid N>" references, so
        // it reaches its objects only through references.
        var bound = operations.Select(operation => operation with
        {
            TargetRefs = [.. references.Keys]
        }).ToArray();
        // The token passed to Task.Run only prevents the task from starting; once the executor is
        // running, cancellation is observed by the check that follows.
        var execution = await Task.Run(
            () => CadOperationExecutor.Execute(
                source,
                bound,
                references: references,
                workplane: workplane),
            cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        EnsureNoCommandCandidate(allowReadyConfirmation: true);
        // Any change in project, revision, active item or authoring context during execution
        // discards the result.
        if (Document.ProjectId != source.ProjectId || Document.Revision != source.Revision || Document.ActiveItemId != source.ActiveItemId || _authoringContext != authoringContext)
            throw new InvalidOperationException("计算期间工程已经改变，请重新编辑。");
        // Equal fingerprints mean the operations changed nothing, so the method returns without
        // committing and leaves the metrics null.
        if (CadProceduralEvaluator.DocumentFingerprint(source) ==
            CadProceduralEvaluator.DocumentFingerprint(execution.Document))
        {
            return;
        }
        // The patch time runs from the start of the call and includes validation and execution.
        var patchMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
        var resultDocument = execution.Document;
        if (source.Procedural is not null)
        {
            // Builds the base document, program and environment fingerprint that the incremental
            // evaluator needs from the before and after documents and the targets.
            var state = CadProceduralDirectEditing.Capture(
                source,
                resultDocument,
                targets);
            // Boolean and profile executors from the scope are wrapped so that they receive this
            // call's cancellation token. An executor that is absent is passed as null.
            DesktopCadGeometryWorker.EvaluationScope? evaluationScope =
                new DesktopCadGeometryWorker.EvaluationScope(null, null);
            // The failure is held so that the scope is disposed before rethrowing.
            // ExceptionDispatchInfo rethrows with the original stack trace.
            object? failure = null;
            try
            {
                var executors = evaluationScope.Executors;
                var evaluation = await CadProceduralEvaluator.EvaluateAsync(
                    state.BaseDocument,
                    state.Program,
                    state,
                    booleanExecutor: executors.Boolean
                        is { } booleanExecutor
                        ? (editor, operation, ids) => booleanExecutor(editor, operation, ids, cancellationToken)
                        : null,
                    profileExecutor: executors.Profile
                        is { } profileExecutor
                        ? (profile, name, role, transform) => profileExecutor(profile, name, role, transform, cancellationToken)
                        : null,
                    environmentFingerprint:
                        state.EnvironmentFingerprint,
                    advancedExecutor: executors.Advanced,
                    cancellationToken: cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                if (Document.ProjectId != source.ProjectId
                    || Document.Revision != source.Revision
                    || Document.ActiveItemId != source.ActiveItemId
                    || _authoringContext != authoringContext)
                {
                    throw new InvalidOperationException(
                        "重建期间工程已经改变，请重新编辑。");
                }
                // The evaluated document replaces the executor's output as the result to commit.
                resultDocument = evaluation.Document;
                rebuildMilliseconds =
                    stopwatch.Elapsed.TotalMilliseconds - patchMilliseconds;
                // The optimized count is the number of rebuilt nodes and the full count is the
                // number of reused nodes.
                optimizedNodeCount = evaluation.RebuiltNodeIds.Count;
                fullNodeCount = evaluation.ReusedNodeIds.Count;
            }
            catch (Exception caught)
            {
                failure = caught;
            }
            if (evaluationScope is not null)
                await evaluationScope.DisposeAsync();
            if (failure is not null)
            {
                if (failure is Exception exception)
                    ExceptionDispatchInfo.Capture(exception).Throw();
                throw (Exception)failure;
            }
        }
        var evaluatedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
        // A preview snapshot is built only when some group has booleans enabled, a solid exists,
        // and at least one operation is not a boolean or generated-component rebuild. The returned
        // snapshot is not used here, but an exception from it stops the edit before commit.
        if (resultDocument.Groups.Any(group =>
            !group.IsBooleanDisabled)
            && resultDocument.Objects.Any(item =>
                item.Role == CadObjectRole.Solid)
            && operations.Any(operation =>
                operation.Kind is not (CadOperationKind.BuildBooleanGroup
                    or CadOperationKind.RebuildBooleanGroup
                    or CadOperationKind.RebuildGeneratedComponents)))
        {
            using var geometryWorker = new DesktopCadMeshCompiler();
            await geometryWorker.CreatePreviewSnapshotAsync(
                resultDocument,
                coordinateOriginMode:
                    WorkspaceCoordinateOriginMode.KeepOriginalScene,
                cancellationToken:
                    cancellationToken);
        }
        cancellationToken.ThrowIfCancellationRequested();
        EnsureNoCommandCandidate(allowReadyConfirmation: true);
        if (Document.ProjectId != source.ProjectId
            || Document.Revision != source.Revision
            || Document.ActiveItemId != source.ActiveItemId
            || _authoringContext != authoringContext)
        {
            throw new InvalidOperationException("几何检查期间工程已经改变，请重新编辑。");
        }
        // With direct set, any operation that is not a direct property kind aborts here, after all
        // computation and before commit.
        if (direct
            && operations.Any(operation =>
                !IsDirectPropertyOperation(operation.Kind)))
        {
            throw new InvalidOperationException(
                "直接编辑期间工程权限或候选已经改变。");
        }
        // This covers the preview stage and the final checks after evaluation.
        var executionMilliseconds =
            stopwatch.Elapsed.TotalMilliseconds - evaluatedMilliseconds;
        CadTransformDelta? transform = null;
        // A transform delta is recorded only for a single target edited solely by direct property
        // operations whose transform actually changed.
        if (targets.Count == 1
            && operations.All(operation =>
                IsDirectPropertyOperation(operation.Kind)))
        {
            var previous = source
                .GetRequiredObject(targets[0]).Transform;
            var next = resultDocument
                .GetRequiredObject(targets[0]).Transform;
            if (previous != next)
                transform = CadTransformDelta.Between(
                    previous,
                    next);
        }
        // The source DesignData is kept, replacing whatever the execution or evaluation produced
        // for it.
        Commit(
            resultDocument with
            {
                DesignData = source.DesignData
            });
        if (transform is not null)
        {
            // The delta is paired with the committed project id.
            _lastConfirmedTransform = (
                Document.ProjectId,
                transform);
        }
        // Objects whose own id is one of the targets are reselected.
        var selectedChildren = Document.Objects
            .Where(item => references.ContainsValue(item.Id))
            .Select(item => item.Id)
            .ToArray();
        var selection = selectedChildren.Length == 0
            ? targets.Where(id =>
                Document.Objects.Any(item => item.Id == id)).ToArray()
            : selectedChildren;
        // If the selection forms a whole group, the group is selected instead of its individual
        // members.
        var wholeGroup = CadGroupHierarchy.FindWholeGroup(
            Document,
            selection);
        if (wholeGroup is not null)
            SelectGroup(wholeGroup.Id);
        else
            Select(selection);
        // The rebuild time and node counts stay 0 when the document had no procedural program.
        LastDirectEditingMetrics = new CadDirectEditingMetrics(
            patchMilliseconds,
            rebuildMilliseconds,
            executionMilliseconds,
            stopwatch.Elapsed.TotalMilliseconds,
            optimizedNodeCount,
            fullNodeCount);
    }
}
