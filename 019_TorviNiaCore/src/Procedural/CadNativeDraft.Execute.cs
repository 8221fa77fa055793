/*
 * Runs one request against the draft in three phases: check and charge it under _sync, execute it
 * outside the lock on a copied document, then re-enter the lock to adopt the result. Every outcome
 * that becomes a receipt is stored with a hash of the request. The finally block always closes the
 * run by adding the elapsed time, moving the state out of Executing, clearing the active token
 * source and completion, and signalling that completion.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Services;

namespace TorviNia.Core.Procedural;

public sealed partial class CadNativeDraft
{
    /// <summary>
    /// Runs one batch of operations (or a replacement program) against a private copy of the
    /// draft and adopts the copy only when every guard passes. A call id seen before returns its
    /// first receipt again; reused with a different request it is refused. Refusals come back as
    /// receipts with a status other than "OK" and leave the draft as it was.
    /// </summary>
    public async Task<CadNativeCallReceipt> ExecuteAsync(CadNativeBatchRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // The hash covers the whole request, so a change to any field, such as a single operation,
        // makes a reused call id count as a different request.
        var fingerprint = CadProceduralGraph.HashJson(request);
        CadDocument working;
        Dictionary<string, Guid> references;
        CadWorkplane workplane;
        CancellationTokenSource executionCancellation;
        TaskCompletionSource completion;
        lock (_sync)
        {
            if (_receipts.TryGetValue(request.CallId ?? "", out var seen))
                return seen.Fingerprint == fingerprint ? seen.Receipt : Receipt(request.CallId!, "INVALID_ARGUMENTS");
            if (string.IsNullOrWhiteSpace(request.CallId) || request.TaskId != TaskId || request.DraftId != DraftId || request.Operations is null)
                return Receipt(request.CallId ?? "", "INVALID_ARGUMENTS");
            // Only one run can be active at a time. An active completion, any state other than
            // Editable, or a wrong revision each produce STALE_REVISION.
            if (_activeCompletion is not null || _state != CadNativeDraftState.Editable || request.ExpectedDraftRevision != _revision)
                return Receipt(request.CallId, "STALE_REVISION");
            // The batch is charged before it runs, so a failing batch still uses up budget.
            if (!_budget.UnmeteredLocalTask && (Elapsed >= _budget.MaximumDuration || _attemptedCalls >= _budget.MaximumCalls
                || _attemptedOperations + request.Operations.Count > _budget.MaximumOperations))
            {
                // Because the state moves to BudgetExceeded, later calls fail the state check
                // above. For example, with a maximum of 100 operations and 95 already attempted, a
                // batch of 6 gives 101 and is refused.
                _state = CadNativeDraftState.BudgetExceeded;
                return Receipt(request.CallId, "RESOURCE_LIMIT");
            }
            _attemptedCalls++;
            _attemptedOperations += request.Operations.Count;
            // The batch runs on copies, so a failure never touches _document or _references.
            working = CopyDocument(_document);
            references = new Dictionary<string, Guid>(_references, StringComparer.Ordinal);
            workplane = _workplane;
            // The linked source stops the run when either the caller's token or the active source
            // is cancelled.
            executionCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _activeCancellation = executionCancellation;
            _activeStarted = _time.GetTimestamp();
            // Continuations run asynchronously, so TrySetResult in the finally block does not run
            // waiters' code while _sync is held.
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _activeCompletion = completion;
            _state = CadNativeDraftState.Executing;
        }
        using (executionCancellation)
        {
            try
            {
                CadNativeCallReceipt receipt;
                try
                {
                    var token = executionCancellation.Token;
                    // Boolean and profile work may use either executor source (CheckOperation lets
                    // both through); the geometry executors' cancelable forms run with this call's token.
                    var booleanExecutor = _booleanExecutor ?? (_geometryExecutors?.Boolean is { } geometryBoolean
                        ? new CadOperationBooleanExecutor((editor, operation, ids) => geometryBoolean(editor, operation, ids, token)) : null);
                    var profileExecutor = _profileExecutor ?? (_geometryExecutors?.Profile is { } geometryProfile
                        ? new CadOperationProfileExecutor((profile, name, role, transform) => geometryProfile(profile, name, role, transform, token)) : null);
                    // This check runs after the call is charged, so a Brep request still uses up
                    // budget and gets a failure receipt.
                    if (request.Brep is not null) throw new NativeGuardException("UNSUPPORTED_OPERATION");
                    CadDocument result;
                    Dictionary<string, Guid> resultReferences;
                    CadWorkplane resultWorkplane;
                    if (request.Program is { } program)
                    {
                        // A replacement program is evaluated from the draft's base, with every
                        // operation it runs passing the same scope guard as a direct batch.
                        var state = working.Procedural;
                        var evaluation = await CadProceduralEvaluator.EvaluateAsync(
                            state?.BaseDocument ?? working with { Procedural = null }, program, state,
                            booleanExecutor, profileExecutor, advancedExecutor: _advancedExecutor,
                            operationGuard: CheckOperation, cancellationToken: token).ConfigureAwait(false);
                        result = evaluation.Document;
                        resultReferences = result.Procedural?.OutputBindings.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal)
                            ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
                        // Each object is also bound by ReferenceFor, which overwrites any output
                        // binding that has the same key.
                        foreach (var item in result.Objects) resultReferences[ReferenceFor(item.Id)] = item.Id;
                        resultWorkplane = workplane;
                    }
                    else
                    {
                        // The synchronous executor runs on the thread pool, with the same token
                        // passed to both the executor and Task.Run.
                        var execution = await Task.Run(() => CadOperationExecutor.Execute(working, request.Operations, false,
                            booleanExecutor, profileExecutor, references, workplane, CheckOperation, _advancedExecutor,
                            _budget.UnmeteredLocalTask, token), token).ConfigureAwait(false);
                        result = execution.Document;
                        resultReferences = new Dictionary<string, Guid>(execution.ObjectReferences, StringComparer.Ordinal);
                        resultWorkplane = execution.Workplane;
                    }
                    // These checks run outside the lock, and any failure throws before the draft
                    // is touched.
                    CadDocumentValidator.Validate(result);
                    ValidateResources(result);
                    ValidateProtectedObjects(_document, result);
                    lock (_sync)
                    {
                        // A cancellation that arrives during validation still discards the result.
                        // OperationCanceledException is not caught below, so no receipt is stored
                        // for it.
                        token.ThrowIfCancellationRequested();
                        if (_state == CadNativeDraftState.Cancelling) throw new OperationCanceledException(token);
                        var changed = ChangedIds(_document, result);
                        _document = CopyDocument(result);
                        _references = resultReferences;
                        _workplane = resultWorkplane;
                        // The revision rises only on success, so the next request must expect the
                        // new value.
                        _revision++;
                        receipt = Receipt(request.CallId, "OK", changed);
                    }
                }
                catch (NativeGuardException exception)
                {
                    receipt = Failure(request.CallId, exception.Status);
                }
                catch (CadOperationFailureException exception)
                {
                    receipt = Failure(request.CallId, exception.Failure.Code);
                }
                catch (Exception exception) when (exception is InvalidDataException or KeyNotFoundException or ArgumentException)
                {
                    receipt = Failure(request.CallId, "INVALID_ARGUMENTS");
                }
                // Failures are stored too, so repeating a refused call id with the same request
                // returns the same failure.
                lock (_sync) _receipts[request.CallId] = (fingerprint, receipt);
                return receipt;
            }
            finally
            {
                lock (_sync)
                {
                    // Time is added to the draft's total only in Active timing mode.
                    if (_timingMode == CadNativeTimingMode.Active && _activeStarted is { } start)
                        _elapsedBeforeRestore += _time.GetElapsedTime(start);
                    _activeStarted = null;
                    // Cancellation takes precedence. The operations check here uses >=, so a draft
                    // that has used exactly its maximum becomes BudgetExceeded; for example, 100
                    // of 100 operations closes it.
                    if (_state == CadNativeDraftState.Cancelling || executionCancellation.IsCancellationRequested)
                        _state = CadNativeDraftState.Cancelled;
                    else if (_state == CadNativeDraftState.Executing)
                        _state = !_budget.UnmeteredLocalTask && (Elapsed >= _budget.MaximumDuration ||
                                _attemptedCalls >= _budget.MaximumCalls || _attemptedOperations >= _budget.MaximumOperations)
                            ? CadNativeDraftState.BudgetExceeded : CadNativeDraftState.Editable;
                    _activeCancellation = null;
                    _activeCompletion = null;
                    completion.TrySetResult();
                }
            }
        }
    }
}
