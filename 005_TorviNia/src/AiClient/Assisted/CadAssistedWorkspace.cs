/*
 * Keeps a crash-safe, on-disk journal of AI-assisted design jobs in one workspace folder.
 * ExecuteWithSourceTaskAsync checks a build action against the baseline and context, runs the
 * patch or DSL build, and stores a candidate file plus a build receipt. DeliverAsync turns a
 * succeeded candidate into a result file in two recorded phases. CancelAsync, RenewBindingAsync
 * and ReadReceiptsAsync update or read the same per-job entry. Every public method first takes the
 * exclusive lock file, then reads the journal, and each change is persisted through
 * SaveEntryAsync. A call repeated after a crash either replays the stored receipt or resumes from
 * the last recorded step.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorviNia.AiClient.Assisted;

/// <summary>Local crash-safe assisted execution journal.</summary>
public sealed class CadAssistedWorkspace
{
    /// <summary>
    /// Journal header: Version 1 keeps every entry inline, while Version 2 keeps Entries empty on
    /// disk and stores each job in its own entry file. Sequence is one commit counter shared by all
    /// jobs in the workspace.
    /// </summary>
    private sealed record Journal(int Version, string DeviceId, string WorkspaceId, long Sequence, Entry[] Entries);
    /// <summary>
    /// One job's full progress record: the action and build receipt, the candidate file and its
    /// byte hash, the delivery and its receipt, any cancel request, and the commit sequence. File
    /// properties hold bare file names relative to the root, never full paths.
    /// </summary>
    private sealed record Entry(string JobId, CadExecutionBinding Binding, CadBuildAction? Action, CadBuildReceipt? Receipt,
        string? CandidateFile, string? CandidateFileHash, CadDelivery? Delivery, CadDeliveryReceipt? DeliveryReceipt,
        CadCancelRequest? CancelRequest, long? CommitSequence, Guid? ResultDocumentId
    ) { public string? ResultFile { get; init; } public string? PreparedFile { get; init; } }
    private readonly string _root;
    private readonly string _device;
    private readonly string _workspace;
    /// <summary>
    /// Passed through to source storage reads and writes and to archive validation, so every file
    /// written and read here uses the same mode.
    /// </summary>
    private readonly bool _mobile;
    public CadAssistedWorkspace(string root, string deviceId, string workspaceId, bool mobile)
    {
        // Both ids are validated before anything touches the disk; every binding and journal
        // header is later compared against them.
        CadAssistedOutputValidator.Id(deviceId); CadAssistedOutputValidator.Id(workspaceId);
        // The root is normalised to an absolute path, so later Path.Combine calls do not depend on
        // the process's current directory.
        _root = Path.GetFullPath(root); _device = deviceId; _workspace = workspaceId; _mobile = mobile;
        Directory.CreateDirectory(_root);
    }

    /// <summary>
    /// Convenience entry point for a first instruction; it passes no feedback source task.
    /// </summary>
    public Task<CadBuildReceipt> ExecuteAsync(CadJobSnapshot job, CadJobPrepare prepare, CadJobContext context, CadProjectSnapshot baseline, CadDesignExecutors? executors = null, IReadOnlyDictionary<string, byte[]>? referenceImages = null, CancellationToken cancellationToken = default)
        => ExecuteWithSourceTaskAsync(job, prepare, context, baseline, null, executors, referenceImages, cancellationToken);

    public async Task<CadBuildReceipt> ExecuteWithSourceTaskAsync(CadJobSnapshot job, CadJobPrepare prepare, CadJobContext context,
        CadProjectSnapshot baseline, string? sourceTaskId, CadDesignExecutors? executors = null, IReadOnlyDictionary<string, byte[]>? referenceImages = null, CancellationToken cancellationToken = default)
    {
        // Every later step keys on the action, so a job without one is rejected before any lock or
        // file I/O.
        CadBuildAction action = job.Action ?? throw new InvalidDataException("ACTION_MISSING");
        // A feedback run must point at a task that already exists in the baseline design data with
        // OutputStatus "generated"; a missing task list counts as no match.
        if (sourceTaskId is not null
            && !(baseline.Document.DesignData?.Tasks?.Any(x => x.TaskId == sourceTaskId && x.OutputStatus == "generated") == true))
            throw new InvalidDataException("FEEDBACK_SOURCE_TASK_MISSING");
        CadAssistedOutputValidator.Validate(action); CheckWorkspace(action.ExecutionBinding);
        // The action must have been produced for exactly this job, baseline snapshot, prepared
        // document, context, goal set, assumption set and capability digest. A change in any one
        // of them rejects the run before anything is journaled.
        if (action.JobId != job.JobId || action.Baseline != CadDesignHashes.Snapshot(baseline) || action.Baseline != prepare.Document
            || action.ContextHash != CadProtocolHashes.Context(context) || action.GoalSetHash != CadProtocolHashes.GoalSet(context.GoalSet)
            || action.AssumptionSetHash != CadProtocolHashes.AssumptionSet(context.AssumptionSet) || action.CapabilityDigest != CadCapabilityNegotiation.Digest(context.Capability))
            throw new InvalidDataException("BASELINE_MISMATCH");
        // Each reference artifact is resolved from the caller's images by LocalInputId first, then
        // from baseline assets with the same content hash. A wrong byte count or hash fails the
        // whole call, and the bytes are copied so later changes to the caller's buffer do not
        // reach the stored asset.
        var assets = context.ReferenceArtifacts.Select(artifact =>
        {
            byte[]? bytes = referenceImages?.GetValueOrDefault(artifact.LocalInputId)
                ?? baseline.Document.DesignData?.Assets.SingleOrDefault(x => x.Hash == artifact.ContentHash)?.Content;
            if (bytes is null || bytes.Length != artifact.Bytes || CadCanonicalJson.ResourceHash(bytes) != artifact.ContentHash) throw new InvalidDataException("REFERENCE_ASSET_MISSING");
            return new CadDesignAsset(artifact.ContentHash, artifact.MediaType, bytes.ToArray());
        }).ToArray();
        // The lock stream is held until the method returns, so journal reads and writes cannot
        // interleave with another call on the same workspace.
        await using FileStream lease = await AcquireAsync(cancellationToken).ConfigureAwait(false);
        Journal state = await ReadAsync(job.JobId, cancellationToken).ConfigureAwait(false);
        Entry? committed = state.Entries.SingleOrDefault(x => x.JobId == job.JobId);
        if (committed is not null)
        {
            CheckBinding(committed, action.ExecutionBinding);
            if (committed.Action is { } recorded && (recorded.ActionId != action.ActionId || recorded.ParametersHash != action.ParametersHash)) throw new InvalidDataException("ACTION_ID_CONFLICT");
            // Replay: a stored receipt is returned again, re-stamped with the caller's current
            // binding, and no new build runs.
            CadBuildReceipt? done = committed.Receipt; if (done is not null) return done with { ExecutionBinding = action.ExecutionBinding };
            // An action is recorded but has no receipt, so an earlier run stopped mid-build. It is
            // closed as BUILD_INTERRUPTED instead of being built a second time.
            // CancellationToken.None makes sure this record is written even if the caller has
            // already cancelled.
            if (committed.Action is not null) { CadBuildReceipt failedAction = Failed(action, "failed", "BUILD_INTERRUPTED"); await SaveEntryAsync(state, committed with { Receipt = failedAction }, CancellationToken.None).ConfigureAwait(false); return failedAction; }
        }
        // A missing entry means no execute or cancel has been seen for this job; all optional
        // fields start as null.
        committed ??= new Entry(job.JobId, action.ExecutionBinding, null, null, null, null, null, null, null, null, null);
        committed = committed with { Action = action };
        // The action is persisted before the build starts. If the process dies during the build,
        // the next call finds the action without a receipt and takes the interrupted path above.
        state = await SaveEntryAsync(state, committed, cancellationToken).ConfigureAwait(false);
        CadProjectSnapshot? result = null;
        CadBuildReceipt receipt;
        try
        {
            // A cancel request stored earlier by CancelAsync aborts before any build work and ends
            // in the "cancelled" receipt below.
            if (committed.CancelRequest is not null) throw new OperationCanceledException();
            if (action.Patch is { } patch)
            {
                CadAssistedIntentPolicy.ValidatePatch(prepare.Instruction, baseline.Document, patch);
                CadDesignPatchResult applied = await CadDesignPatchExecutor.ExecuteWithActorAsync(baseline, patch, context.Authorization, context.Capability, action.GoalSetHash, action.AssumptionSetHash, "ai", executors, cancellationToken).ConfigureAwait(false);
                result = baseline with { Document = applied.Document };
                // The intent status is "unmet" when any applied change reports EffectStatus
                // "masked_by_override", otherwise "unknown". Geometry hashes and changes come
                // straight from the patch result.
                receipt = new CadBuildReceipt(action.ActionId, job.JobId, action.CandidateId, action.ExecutionBinding, action.ParametersHash, "succeeded", "generated", applied.Changes.Any(x => x.EffectStatus == "masked_by_override") ? "unmet" : "unknown", "not_performed", CadDesignArchiveContract.DesignContentHash(result), applied.GeometryChanged, applied.GeometryHashBefore, applied.GeometryHashAfter, applied.Changes, applied.OutputBindings, applied.ChangedDependencies, null);
            }
            else
            {
                // Without a patch the action's DSL is used; the null-forgiving access assumes the
                // validated action carries one of the two.
                JsonElement? dsl = action.DesignDsl;
                result = await CadDesignDsl.BuildAuthorizedAsync(CadCanonicalJson.Write(dsl!.Value), baseline, context.Authorization, context.Capability, executors, cancellationToken).ConfigureAwait(false);
                // The DSL path computes geometry hashes itself and reports changed geometry only
                // when the before and after hashes differ. It has no parameter receipts and lists
                // every procedural node id as a changed dependency.
                string before = CadDesignHashes.Geometry(baseline), after = CadDesignHashes.Geometry(result);
                receipt = new CadBuildReceipt(action.ActionId, job.JobId, action.CandidateId, action.ExecutionBinding, action.ParametersHash, "succeeded", "generated", "unknown", "not_performed", CadDesignArchiveContract.DesignContentHash(result),
                    before != after, before, after, Array.Empty<CadParameterReceipt>(),
                    result.Document.Procedural?.OutputBindings.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal) ?? new(), result.Document.Procedural?.Program.Nodes.Select(x => x.Id).ToArray() ?? Array.Empty<string>(), null);
            }
            // These checks run on both build paths and throw the InvalidDataException codes
            // matched below, which turns them into failed receipts instead of errors.
            CadAssistedIntentPolicy.RequireEditableSource(baseline.Document, result.Document);
            CadAssistedIntentPolicy.ValidateResult(prepare.Instruction, result.Document, action.Patch, receipt.Changes);
            CadAssistedOutputValidator.Validate(receipt);
        }
        catch (OperationCanceledException) { receipt = Failed(action, "cancelled", "BUILD_CANCELLED"); }
        catch (InvalidDataException e) when (e.Message is "EDITABLE_DESIGN_SOURCE_REQUIRED" or "EFFECTIVE_INTENT_NOT_MET" or "EFFECTIVE_INTENT_WRITE_CHANNEL" or "EFFECTIVE_INTENT_SOURCE_ONLY") { receipt = Failed(action, "failed", e.Message); }
        catch (InvalidDataException e) when (e.Message.StartsWith("CAPABILITY_MISSING", StringComparison.Ordinal)) { receipt = Failed(action, "failed", "CAPABILITY_MISSING"); }
        catch (InvalidOperationException e) when (e.Message.Contains("长期约束", StringComparison.Ordinal) || e.Message.Contains("锁定参数", StringComparison.Ordinal)) { receipt = Failed(action, "failed", "CONSTRAINT_VIOLATION"); }
        catch (Exception e) when (e is InvalidDataException or InvalidOperationException or ArgumentException or NotSupportedException) { receipt = Failed(action, "failed", "BUILD_REJECTED"); }
        using CancellationTokenSource finish = new(TimeSpan.FromSeconds(30));
        if (result is not null && receipt.ExecutionStatus == "succeeded")
        {
            (result, receipt) = AppendRecords(result, baseline, prepare, context, job, receipt, assets, sourceTaskId);
            CadAssistedOutputValidator.Validate(receipt);
            byte[] candidateBytes = CadDesignSourceStorage.Write(result, _mobile);
            string candidateFile = FileName(job.JobId, ".candidate.selritia");
            // The candidate file is written before the entry that names it, so a saved entry never
            // points at a file that was not written.
            await AtomicWriteAsync(candidateFile, candidateBytes, finish.Token).ConfigureAwait(false);
            // The raw byte hash is kept so ReadCandidateAsync can detect a candidate file that was
            // altered or truncated before delivery.
            committed = committed with { CandidateFile = candidateFile, CandidateFileHash = CadCanonicalJson.ResourceHash(candidateBytes) };
        }
        state = await SaveEntryAsync(state, committed with { Receipt = receipt }, finish.Token).ConfigureAwait(false);
        return receipt;
    }

    /// <summary>
    /// A cancel may arrive before execution; it then creates the entry, and a later execute returns
    /// "cancelled". Repeating the same CancelRequestId is harmless, while a different id for the
    /// same job is a conflict.
    /// </summary>
    public async Task CancelAsync(string jobId, CadCancelRequest cancel, CancellationToken cancellationToken = default)
    {
        CadAssistedOutputValidator.Validate(cancel); CheckWorkspace(cancel.ExecutionBinding); CadAssistedOutputValidator.Id(jobId);
        await using FileStream lease = await AcquireAsync(cancellationToken).ConfigureAwait(false);
        Journal state = await ReadAsync(jobId, cancellationToken).ConfigureAwait(false);
        Entry entry = state.Entries.SingleOrDefault(x => x.JobId == jobId) ?? new Entry(jobId, cancel.ExecutionBinding, null, null, null, null, null, null, null, null, null);
        CheckBinding(entry, cancel.ExecutionBinding);
        if (entry.CancelRequest is { } existing && existing.CancelRequestId != cancel.CancelRequestId) throw new InvalidDataException("CANCEL_ID_CONFLICT");
        await SaveEntryAsync(state, entry with { CancelRequest = cancel }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Delivery runs in two phases. The first assigns a commit sequence and writes the prepared
    /// file. The second copies that file to the result file and records the receipt. A crash
    /// between them makes the next call skip straight to the second phase.
    /// </summary>
    public async Task<CadAssistedDeliveryResult> DeliverAsync(CadDelivery delivery, CancellationToken cancellationToken = default)
    {
        CadAssistedOutputValidator.Validate(delivery); CheckWorkspace(delivery.ExecutionBinding);
        await using FileStream lease = await AcquireAsync(cancellationToken).ConfigureAwait(false);
        Journal state = await ReadAsync(delivery.JobId, cancellationToken).ConfigureAwait(false);
        Entry entry = state.Entries.SingleOrDefault(x => x.JobId == delivery.JobId) ?? throw new InvalidDataException("ACTION_MISSING");
        CheckBinding(entry, delivery.ExecutionBinding);
        // Only a succeeded build can be delivered, and only for the candidate id and content hash
        // that build produced.
        if (entry.Receipt is not { ExecutionStatus: "succeeded" } built || built.CandidateId != delivery.CandidateId || built.CandidateContentHash != delivery.CandidateContentHash) throw new InvalidDataException("DELIVERY_MISMATCH");
        // A stored delivery must match the new one in every field except the binding, so a retry
        // with other values cannot reuse the job.
        if (entry.Delivery is { } existing && existing with { ExecutionBinding = delivery.ExecutionBinding } != delivery) throw new InvalidDataException("DELIVERY_ID_CONFLICT");
        if (entry.DeliveryReceipt is { } durable) { CadDeliveryReceipt done = durable with { ExecutionBinding = delivery.ExecutionBinding }; return new CadAssistedDeliveryResult(done, entry.ResultFile is null ? null : Path.Combine(_root, entry.ResultFile)); }
        if (entry.CommitSequence is null)
        {
            // The sequence is taken from the shared journal counter; for example, a header
            // Sequence of 4 gives this commit 5 and raises the header to 5. The checked block
            // throws on overflow.
            long sequence = checked(state.Sequence + 1);
            // A cancel stored before the commit point wins. The delivery is recorded as
            // "cancelled" with the new sequence, and no result file is written.
            if (entry.CancelRequest is { } later)
            {
                CadDeliveryReceipt tooLate = new(delivery.DeliveryId, delivery.JobId, delivery.CandidateContentHash, delivery.ExecutionBinding, sequence, "cancelled", null, later.CancelRequestId);
                state = await SaveEntryAsync(state with { Sequence = sequence }, entry with { Delivery = delivery, DeliveryReceipt = tooLate, CommitSequence = sequence }, cancellationToken).ConfigureAwait(false);
                return new CadAssistedDeliveryResult(tooLate, null);
            }
            // The candidate is re-verified against both its stored byte hash and the receipt's
            // content hash before it is copied.
            CadProjectSnapshot candidate = await ReadCandidateAsync(entry, cancellationToken).ConfigureAwait(false);
            CadDocument prepared = CadProjectPersistencePrimitives.CreateIndependentCopy(candidate);
            prepared = prepared with
            {
                DesignData = prepared.DesignData! with
                {
                    // The copy gets a fresh lineage from the candidate. History entries whose
                    // TaskId equals this job are stamped with the delivery id.
                    Lineage = CadDesignLineageService.Create(candidate, prepared, "selritia-json-v6", "source", []),
                    History = prepared.DesignData!.History.Select(x => x.TaskId == delivery.JobId ? x with { DeliveryId = delivery.DeliveryId } : x).ToArray(),
                }
            };
            string resultFile = FileName(delivery.JobId, ".result.selritia");
            // The result name is chosen now, but only the prepared file is written in this phase;
            // the result file appears in the second phase.
            byte[] resultBytes = CadDesignSourceStorage.Write(candidate with { Document = prepared }, _mobile);
            string preparedFile = FileName(delivery.JobId, ".prepared.selritia");
            await AtomicWriteAsync(preparedFile, resultBytes, cancellationToken).ConfigureAwait(false);
            entry = entry with { Delivery = delivery, CommitSequence = sequence, ResultDocumentId = prepared.ProjectId, ResultFile = resultFile, PreparedFile = preparedFile };
            // After this save CommitSequence is set, so a cancel arriving later can no longer stop
            // the commit; it only changes the final status to "cancel_too_late".
            state = await SaveEntryAsync(state with { Sequence = sequence }, entry, cancellationToken).ConfigureAwait(false);
        }
        using CancellationTokenSource finish = new(TimeSpan.FromSeconds(30));
        // Phase two re-reads the prepared file from disk instead of using the in-memory copy, so a
        // resumed call and a first call take the same path.
        byte[] bytes = await File.ReadAllBytesAsync(Path.Combine(_root, entry.PreparedFile!), finish.Token).ConfigureAwait(false);
        CadProjectSnapshot snapshot = CadDesignSourceStorage.Read(bytes, _mobile);
        // The prepared file must carry the recorded document id and the delivered content hash.
        // The lineage and history stamps therefore must not change DesignContentHash, or delivery
        // fails here.
        if (snapshot.Document.ProjectId != entry.ResultDocumentId || CadDesignArchiveContract.DesignContentHash(snapshot) != delivery.CandidateContentHash) throw new InvalidDataException("DELIVERY_CONTENT_MISMATCH");
        // The same prepared bytes become the result file through an atomic replace, so a repeated
        // second phase writes an identical file.
        await AtomicWriteAsync(entry.ResultFile!, bytes, finish.Token).ConfigureAwait(false);
        // The status is "committed" unless a cancel request was stored, in which case it is
        // "cancel_too_late" and carries that request's id.
        CadDeliveryReceipt receipt = new(delivery.DeliveryId, delivery.JobId, delivery.CandidateContentHash, delivery.ExecutionBinding, entry.CommitSequence!.Value, entry.CancelRequest is null ? "committed" : "cancel_too_late", entry.ResultDocumentId, entry.CancelRequest?.CancelRequestId);
        state = await SaveEntryAsync(state, entry with { DeliveryReceipt = receipt }, finish.Token).ConfigureAwait(false);
        return new CadAssistedDeliveryResult(receipt, Path.Combine(_root, entry.ResultFile!));
    }

    /// <summary>
    /// Moves a job to the next execution lease. The epoch must rise by exactly one, for example 3
    /// to 4, and the session id must change.
    /// </summary>
    public async Task RenewBindingAsync(string jobId, CadExecutionBinding previous, CadExecutionBinding renewed, CancellationToken cancellationToken = default)
    {
        CheckWorkspace(previous); CheckWorkspace(renewed);
        if (renewed.LeaseEpoch != previous.LeaseEpoch + 1 || renewed.ExecutionSessionId == previous.ExecutionSessionId) throw new InvalidDataException("EXECUTION_LEASE_STALE");
        await using FileStream lease = await AcquireAsync(cancellationToken).ConfigureAwait(false);
        Journal state = await ReadAsync(jobId, cancellationToken).ConfigureAwait(false);
        Entry? entry = state.Entries.SingleOrDefault(x => x.JobId == jobId);
        // A job with no entry, or one already on the renewed binding, is left as it is, so a
        // repeated renewal is a no-op.
        if (entry is null || entry.Binding == renewed) return;
        // Only the holder of the exact previous binding may renew; any other stored binding is
        // reported as a stale lease.
        CheckBinding(entry, previous);
        await SaveEntryAsync(state, entry with { Binding = renewed }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<(CadBuildReceipt? Receipt, CadDeliveryReceipt? Delivery)> ReadReceiptsAsync(string jobId, CancellationToken cancellationToken = default)
    {
        await using FileStream lease = await AcquireAsync(cancellationToken).ConfigureAwait(false);
        Entry? entry = (await ReadAsync(jobId, cancellationToken).ConfigureAwait(false)).Entries.SingleOrDefault(x => x.JobId == jobId);
        // Receipts are returned with the binding currently stored on the entry, which may differ
        // from the one they were built under after a renewal.
        CadBuildReceipt? receipt = entry?.Receipt is null ? null : entry.Receipt with { ExecutionBinding = entry.Binding };
        CadDeliveryReceipt? delivery = entry?.DeliveryReceipt is null ? null : entry.DeliveryReceipt with { ExecutionBinding = entry.Binding };
        return (receipt, delivery);
    }

    private (CadProjectSnapshot candidate, CadBuildReceipt receipt) AppendRecords(
        CadProjectSnapshot result,
        CadProjectSnapshot baseline,
        CadJobPrepare prepare,
        CadJobContext context,
        CadJobSnapshot job,
        CadBuildReceipt receipt,
        CadDesignAsset[] assets,
        string? sourceTaskId)
    {
        // The input id comes from the request id, so the goals and requirement links below can
        // find the records that this input created.
        string inputId = $"task-input:{prepare.RequestId}";
        CadDesignArchiveData data = result.Document.DesignData ?? new();
        // Existing assets come first in the concatenation, so for a duplicate hash the asset
        // already in the design is kept.
        data = data with { Assets = data.Assets.Concat(assets).DistinctBy(x => x.Hash).ToArray() };
        result = result with { Document = result.Document with { DesignData = data } };
        // An explicit source task takes precedence over the job's parent. Either one marks the
        // input as feedback and links it to the last input recorded for that job.
        string? parentTask = sourceTaskId ?? job.ParentJobId;
        CadDesignInput input = new(inputId, prepare.Instruction,
            context.ReferenceArtifacts.Select(x => x.ContentHash).ToArray(),
            "human")
        {
            Kind = parentTask is null ? "instruction" : "feedback",
            JobId = job.JobId,
            ParentInputId = parentTask is null
                ? null
                : data.SourceInputs.LastOrDefault(x => x.JobId == parentTask)?.Id,
        };
        CadDocument document = CadDesignRecordService.RecordInput(result.Document, input, null);
        data = document.DesignData!;
        // Only goals that came from this input and whose requirement id is not yet in the design
        // are added, so a repeated run adds nothing twice.
        CadDesignRequirement[] additions = context.GoalSet.Goals.Where(x => x.SourceInputId == inputId
            && !data.DesignSemantics.Requirements.Any(r => r.Id == x.RequirementId))
            .Select(x => new CadDesignRequirement(x.RequirementId, x.Description, inputId, 1, null, true)
            {
                Kind = x.Kind,
                Priority = x.Priority,
                VerificationPolicyId = x.VerificationPolicyId,
            }).ToArray();
        if (additions.Length != 0)
        {
            CadDesignRequirement[] requirements = [.. data.DesignSemantics.Requirements, .. additions];
            // One revision step covers the whole batch; for example, revision 3 plus two new
            // requirements gives revision 4, with an active set holding every active requirement
            // id.
            int nextRevision = checked(data.DesignSemantics.RequirementRevision + 1);
            data = data with
            {
                AiContext = data.AiContext with { RequirementLinks = [.. data.AiContext.RequirementLinks,
                    .. additions.Select(x => new CadDesignRequirementLink(inputId, x.Id))] },
                DesignSemantics = data.DesignSemantics with
                {
                    Requirements = requirements.ToArray(),
                    RequirementRevision = nextRevision,
                    ActiveRequirementSet = new CadActiveRequirementSet(nextRevision, [.. requirements.Where(x => x.Active).Select(x => x.Id)]),
                },
            };
        }
        // Each reference artifact is recorded as an embedded user reference whose id combines the
        // job id and the artifact's LocalInputId.
        data = data with { AiContext = data.AiContext with
        {
            ReferenceAssets = [.. data.AiContext.ReferenceAssets, .. context.ReferenceArtifacts.Select(x => new CadDesignReferenceAsset(
                $"task-reference:{job.JobId}:{x.LocalInputId}", x.ContentHash, x.MediaType, x.Bytes,
                "user_reference", null, null, "embedded", null))],
        } };
        document = document with { DesignData = data };
        document = CadDesignSemanticsProducer.Capture(document, "ai");
        data = document.DesignData!;
        // The candidate hash is taken over the document at this point, before the task record and
        // the change are added; both embed the receipt and so carry this hash.
        receipt = receipt with { CandidateContentHash = CadDesignArchiveContract.DesignContentHash(result with { Document = document }) };
        CadDesignTaskRecord task = new(job.JobId, parentTask, "assisted_output", "human_feedback",
            [inputId], job.Action!.Baseline, context.GoalSet, context.AssumptionSet,
            job.Usage.FirstOrDefault()?.Provider ?? "unknown", job.Usage.FirstOrDefault()?.ModelId ?? "unknown",
            "assisted_output.v2", "single_build_completed", [new CadDesignAttempt(
                job.Action.CandidateId, null, 1, receipt.ExecutionStatus, job.Action.Patch, job.Action.Baseline.DesignContentHash,
                receipt.CandidateContentHash, receipt) { Action = job.Action }],
            job.Action.CandidateId, "generated", "not_performed", ["human_review_required"]) { Usage = job.Usage };
        // Each build gets a fresh random change id, so even identical builds produce distinct
        // history entries.
        Guid changeId = Guid.NewGuid();
        CadDesignChange change = new(changeId.ToString("N"), "ai",
            CadDesignArchiveContract.DesignContentHash(baseline), receipt.CandidateContentHash,
            "AI 单次构建产生独立可编辑结果") { TaskId = job.JobId, CandidateId = job.Action.CandidateId,
                Patch = job.Action.Patch, Receipt = receipt };
        document = document with
        {
            DesignData = data with
            {
                SchemaVersion = 2,
                Tasks = [.. data.Tasks ?? [], task],
                History = [.. data.History, change],
            },
        };
        // The document is validated in the same mode it will be stored in; a failure here throws
        // out of ExecuteWithSourceTaskAsync.
        document = document with { DesignData = CadDesignSemanticsProducer.Retain(document.DesignData!) };
        CadDesignArchiveContract.Validate(document, _mobile);
        return (result with { Document = document }, receipt);
    }

    /// <summary>
    /// Builds the receipt for every unsuccessful outcome: nothing generated, no content hash, no
    /// geometry or parameter data, and an error record carrying the given code with a fixed
    /// message.
    /// </summary>
    private static CadBuildReceipt Failed(CadBuildAction action, string status, string code) =>
        new(action.ActionId, action.JobId, action.CandidateId, action.ExecutionBinding, action.ParametersHash, status,
            "not_generated", "unknown", "not_performed", null, false, null, null, Array.Empty<CadParameterReceipt>(),
            new(), Array.Empty<string>(), new(code, "build", "本轮构建未生成结果，没有自动执行第二次构建。", false, action.CandidateId));
    private async Task<CadProjectSnapshot> ReadCandidateAsync(Entry entry, CancellationToken token)
    {
        // The candidate file's raw bytes and its parsed content are checked separately, against
        // the stored byte hash and then against the receipt's content hash.
        byte[] bytes = await File.ReadAllBytesAsync(Path.Combine(_root, entry.CandidateFile!), token).ConfigureAwait(false);
        if (CadCanonicalJson.ResourceHash(bytes) != entry.CandidateFileHash) throw new InvalidDataException("CANDIDATE_CONTENT_MISMATCH");
        CadProjectSnapshot snapshot = CadDesignSourceStorage.Read(bytes, _mobile);
        if (CadDesignArchiveContract.DesignContentHash(snapshot) != entry.Receipt!.CandidateContentHash) throw new InvalidDataException("CANDIDATE_CONTENT_MISMATCH");
        return snapshot;
    }
    private void CheckWorkspace(CadExecutionBinding binding)
    {
        CadAssistedOutputValidator.Binding(binding);
        // Bindings for another device or workspace are rejected even when they are well-formed.
        if (binding.ExecutionDeviceId != _device || binding.LocalWorkspaceId != _workspace) throw new InvalidDataException("EXECUTION_WORKSPACE_MISMATCH");
    }
    /// <summary>
    /// Record equality against the whole stored binding, so any difference in epoch, session or
    /// other field counts as stale.
    /// </summary>
    private static void CheckBinding(Entry entry, CadExecutionBinding binding) { if (entry.Binding != binding) throw new InvalidDataException("EXECUTION_LEASE_STALE"); }
    /// <summary>
    /// File names come from a hash of the job id rather than the id itself, and every file of a job
    /// shares this prefix, which ReadAsync enforces.
    /// </summary>
    private static string FileName(string jobId, string suffix) => CadCanonicalJson.Hash("workspace-job", jobId) + suffix;

    private async Task<FileStream> AcquireAsync(CancellationToken token)
    {
        string path = Path.Combine(_root, "workspace.lock");
        var timer = System.Diagnostics.Stopwatch.StartNew();
        // Opening with FileShare.None fails while another holder has the file open. It is retried
        // every 25 ms for up to 30 seconds, after which the IOException escapes.
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (timer.Elapsed < TimeSpan.FromSeconds(30)) { await Task.Delay(25, token).ConfigureAwait(false); }
        }
    }
    private async Task<Journal> ReadAsync(string jobId, CancellationToken token)
    {
        string path = Path.Combine(_root, "journal.json");
        // A workspace with no journal starts as an empty Version 1 journal with sequence 0.
        if (!File.Exists(path)) return new Journal(1, _device, _workspace, 0, Array.Empty<Entry>());
        // Both the journal and the entry files are capped at 16 MiB before they are read.
        if (new FileInfo(path).Length > 16 * 1024 * 1024) throw new InvalidDataException("WORKSPACE_RESOURCE_LIMIT");
        Journal state = CadCanonicalJson.Read<Journal>(await File.ReadAllBytesAsync(path, token).ConfigureAwait(false), 16 * 1024 * 1024);
        // The header must belong to this device and workspace, have a known version and a
        // non-negative sequence, and list no job id twice.
        if (state.Version is not (1 or 2) || state.DeviceId != _device || state.WorkspaceId != _workspace || state.Sequence < 0
            || state.Entries is null || state.Entries.Select(x => x.JobId).Distinct(StringComparer.Ordinal).Count() != state.Entries.Length) throw new InvalidDataException("WORKSPACE_INVALID");
        string entryPath = Path.Combine(_root, FileName(jobId, ".entry.json"));
        if (state.Version == 2)
        {
            // A Version 2 header with inline entries is treated as corrupt, because that layout
            // keeps entries only in their own files.
            if (state.Entries.Length != 0) throw new InvalidDataException("WORKSPACE_INVALID");
            if (File.Exists(entryPath))
            {
                if (new FileInfo(entryPath).Length > 16 * 1024 * 1024) throw new InvalidDataException("WORKSPACE_RESOURCE_LIMIT");
                Entry loaded = CadCanonicalJson.Read<Entry>(await File.ReadAllBytesAsync(entryPath, token).ConfigureAwait(false), 16 * 1024 * 1024);
                // A null CommitSequence passes this comparison; a set one must not exceed the
                // header's counter.
                if (loaded.JobId != jobId || loaded.CommitSequence > state.Sequence) throw new InvalidDataException("WORKSPACE_INVALID");
                state = state with { Entries = [loaded] };
            }
        }
        // Every stored file name must be a bare name with this job's hash prefix, so an entry
        // cannot refer to a path outside the root or to another job's files.
        foreach (Entry entry in state.Entries)
            foreach (string? file in new[] { entry.CandidateFile, entry.ResultFile, entry.PreparedFile })
                if (file is not null && (Path.GetFileName(file) != file || !file.StartsWith(FileName(entry.JobId, ""), StringComparison.Ordinal))) throw new InvalidDataException("WORKSPACE_PATH_INVALID");
        return state;
    }
    private async Task<Journal> SaveEntryAsync(Journal state, Entry entry, CancellationToken token)
    {
        // When a Version 1 journal is saved, each inline entry is first copied out to its own
        // entry file, so the switch to Version 2 loses no jobs.
        if (state.Version == 1)
            foreach (Entry legacy in state.Entries)
                await AtomicWriteAsync(FileName(legacy.JobId, ".entry.json"), CadCanonicalJson.Write(legacy), token).ConfigureAwait(false);
        // The returned journal holds only the saved entry, matching what ReadAsync would load for
        // this job.
        Journal next = state with { Version = 2, Entries = [entry] };
        byte[] bytes = CadCanonicalJson.Write(entry);
        if (bytes.Length > 16 * 1024 * 1024) throw new InvalidDataException("WORKSPACE_RESOURCE_LIMIT");
        // The header is written before the entry file, so the commit counter on disk is never
        // behind a saved CommitSequence.
        await AtomicWriteAsync("journal.json", CadCanonicalJson.Write(next with { Entries = [] }), token).ConfigureAwait(false);
        await AtomicWriteAsync(FileName(entry.JobId, ".entry.json"), bytes, token).ConfigureAwait(false);
        return next;
    }
    private async Task AtomicWriteAsync(string name, byte[] bytes, CancellationToken token)
    {
        // A random name for the temporary file keeps two writes of the same target from colliding.
        string target = Path.Combine(_root, name), temporary = Path.Combine(_root, name + "." + Guid.NewGuid().ToString("N") + ".tmp");
        await using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous))
        { await output.WriteAsync(bytes, token).ConfigureAwait(false); await output.FlushAsync(token).ConfigureAwait(false); output.Flush(true); }
        // Overwriting by rename means readers see either the old or the new content, never a mix
        // of the two.
        File.Move(temporary, target, overwrite: true);
    }
}
