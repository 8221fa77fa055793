/*
 * Rebuilds a workspace record after an acknowledgement was lost by re-reading each server object
 * the record tracks, in a fixed order, and merging what comes back. The order is the end receipt,
 * pending command redelivery, task snapshot, task source restore, interaction, draft job, job,
 * technical attempt and replacement draft, then reconfirmation and delivery receipts. ReadPhase is
 * set before each step, so it names the step in progress if one throws. Fetched snapshots are
 * checked against the ids and versions already held, and an InvalidDataException stops recovery
 * when a snapshot names another object or an older version.
 */
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad.Models;
using TorviNia.AiClient.Unified;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Printing;

namespace Brinelor.Desktop.AiCad;

public sealed partial class AiCadUnifiedWorkspace : IDisposable
{
    private async Task RecoverAckLoss(Record record, CancellationToken token)
    {
        // A record the cloud has already closed has nothing to recover.
        if (record.CloudClosedReason is not null) return;
        record.ReadPhase = "end_receipt";
        await RecoverEnd(record, token);
        // Once end recovery marks the record ended, the later reads are skipped.
        if (record.Ended) return;
        if (record.PendingCommand is not null)
        {
            record.ReadPhase = "command_receipt";
            // A 404 on redelivery ends recovery quietly; any other CadUnifiedException status
            // propagates to the caller.
            try { await Deliver(record, false, token); } catch (CadUnifiedException e) when (e.Status == 404) { return; }
        }
        CadUnifiedTask? task = null;
        if (record.TaskId is { } taskId)
        {
            record.ReadPhase = "task_snapshot";
            task = await gateway.TaskAsync(taskId, token); Check(record);
            // The snapshot must use the task id for both task and interaction, belong to the
            // record's session, and not carry an older session version.
            if (task.TaskId != taskId || task.Interaction.Id != taskId
                || task.Session.Id != record.Session?.Id
                || task.Session.Version < record.Session!.Version)
                throw new InvalidDataException("TASK_SNAPSHOT_ID_INVALID");
            record.Session = task.Session;
            record.BusinessResult = task.Result;
            record.TaskQueue = LatestQueue(record.TaskQueue, task.Queue);
            // Printer, job, request and baseline fields are seeded from the task only while
            // TaskSnapshotPending is set; after that, the later steps keep them current.
            if (record.TaskSnapshotPending)
            {
                record.FrozenPrinter = task.Printer;
                record.Job = task.Job;
                record.JobRequest = task.JobRequest;
                record.CandidateVersion = task.Job is null ? 0 : 1;
                record.TaskSnapshotPending = false;
                record.Ended = task.Session.State is "ended" or "saved";
                if (task.Context is { } context)
                {
                    record.TaskSourceContext = context;
                    record.BaselineProjectId = context.ProjectId;
                    record.BaselineRevision = context.Revision;
                    record.BaselineHash = context.ContentHash;
                    record.SourceJobId = context.SourceJobId;
                    // The baseline is first assumed missing remotely; the standalone native draft
                    // check below can clear this flag.
                    record.RemoteBaselineMissing = true;
                }
            }
        }
        await RestoreSelectedTaskSource(record, token);
        if (record.RemoteBaselineMissing && CanRecoverStandaloneNativeDraft(record))
            record.RemoteBaselineMissing = false;
        if (record.Interaction is { } recovered)
        {
            record.ReadPhase = "interaction";
            // The interaction already inside the task snapshot is reused, so a task-backed record
            // needs no second interaction request.
            var response = task?.Interaction is { } read ? read : await gateway.InteractionAsync(recovered.Id, token); Check(record);
            // Once the task result is past planning or building, its message replaces the
            // interaction reply.
            if (task?.Result is { } result && result.Completeness is not ("planning" or "building"))
                response = response with { Reply = result.Message };
            if (response.Id != recovered.Id
                || response.SessionId != record.Session?.Id
                || response.SessionVersion < recovered.SessionVersion)
                throw new InvalidDataException("INTERACTION_SNAPSHOT_VERSION_INVALID");
            // Updated is bumped only when a field shown to the user differs from the stored
            // interaction.
            if (!(response.State == recovered.State && response.SessionVersion == recovered.SessionVersion
                && response.PlanId == recovered.PlanId && response.Reply == recovered.Reply
                && response.ErrorCode == recovered.ErrorCode && response.DesignIntentHash == recovered.DesignIntentHash
                && response.Progress == recovered.Progress)) record.Updated = DateTimeOffset.UtcNow;
            if (response.SessionVersion < recovered.SessionVersion)
                throw new InvalidDataException("INTERACTION_VERSION_REGRESSED");
            // The stored and fetched queues are merged through LatestQueue rather than taking the
            // server queue as is.
            record.Interaction = response with
            {
                Queue = LatestQueue(recovered.Queue, response.Queue),
            };
            // A draft job is adopted only when no job is held yet and the returned graph is an
            // editable draft.
            if (record.Job is null && response.DraftJobId is { } draftId
                && response.Graph is { } graph && IsEditableDraft(graph))
            {
                record.ReadPhase = "draft_job";
                var draft = task?.Job is { } prefetchedJob ? prefetchedJob : await gateway.JobAsync(draftId, token);
                Check(record); if (draft.Id != draftId) throw new InvalidDataException("DRAFT_JOB_ID_INVALID");
                record.Job = draft;
                // Without a request from the task, a request is built from the interaction with
                // Guid.Empty as its id and a clone of the graph.
                record.JobRequest = task?.JobRequest ?? new CadUnifiedJobRequest(Guid.Empty, graph.Clone(), response.PlanId,
                    response.SessionVersion, record.FrozenPrinter, null, response.DesignIntentHash, null, null);
                // With earlier generations at versions 1 and 3, the draft becomes version 4; with
                // no history it is max(1, 0 + 1) = 1.
                record.CandidateVersion = Math.Max(1,
                    (record.PreviousGenerations.Select(g => g.Version).DefaultIfEmpty(0).Max()) + 1);
            }
            // The reply is appended only if neither its text nor this interaction's command id is
            // already in Messages; otherwise the message with that command id is overwritten. When
            // only the text matches, FindIndex returns -1 and nothing changes.
            if (response.Reply is { Length: > 0 } reply
                && !record.Messages.Any(m => m.Text == reply)
                && !record.Messages.Any(m => m.CommandId == response.Id.ToString("D")))
                record.Messages.Add(new(AiCadMessageRole.Ai, reply, DateTimeOffset.UtcNow, response.Id.ToString("D")));
            else if (response.Reply is { Length: > 0 } replacement
                && record.Messages.FindIndex(m => m.CommandId == response.Id.ToString("D")) is { } index and >= 0)
                record.Messages[index] = new(AiCadMessageRole.Ai, replacement,
                    DateTimeOffset.UtcNow, response.Id.ToString("D"));
        }
        if (record.Job is not null)
        {
            record.ReadPhase = "job";
            // The job prefetched with the task is reused only if it is the job currently held.
            var latest = task?.Job is { } prefetched && prefetched.Id == record.Job.Id
                ? prefetched
                : await gateway.JobAsync(record.Job.Id, token); Check(record);
            if (latest.Id != record.Job.Id || latest.Version < record.Job.Version)
                throw new InvalidDataException("JOB_SNAPSHOT_VERSION_INVALID");
            // A newer version, or the same version with a changed repair phase, replaces the job
            // and bumps Updated. The same version with only a different queue merges the queue
            // without bumping Updated.
            if (latest.Version > record.Job.Version || (latest.Version == record.Job.Version
                && latest.RepairPhase != record.Job.RepairPhase))
            { record.Job = latest; record.Updated = DateTimeOffset.UtcNow; }
            else if (latest.Version == record.Job.Version && latest.Queue != record.Job.Queue)
                record.Job = latest with { Queue = LatestQueue(record.Job.Queue, latest.Queue) };
            if (latest.LatestTechnicalAttemptJobId is { } attemptId)
            {
                record.ReadPhase = "technical_attempt";
                var attempt = await gateway.JobAsync(attemptId, token); Check(record);
                if (attempt.Id != attemptId || (record.LatestTechnicalAttempt is { } prior
                    && prior.Id == attempt.Id && attempt.Version < prior.Version))
                    throw new InvalidDataException("TECHNICAL_ATTEMPT_VERSION_INVALID");
                record.LatestTechnicalAttempt = attempt;
                // A completed native attempt with a manifest is recorded in PreviousGenerations.
                // An entry with the same job id is updated in place; otherwise a new one is added
                // one above the larger of CandidateVersion and the highest version, so 2 and 3
                // give 4.
                if (attempt is { State: "completed" } && attempt.Manifest is not null
                    && attempt.ExecutionGraph is { } attemptGraph && CadPythonSource.IsNative(attemptGraph)
                    && record.JobRequest is { } attemptRequest)
                {
                    var previousIndex = record.PreviousGenerations.FindIndex(g => g.Job.Id == attempt.Id);
                    if (previousIndex >= 0) record.PreviousGenerations[previousIndex] = record.PreviousGenerations[previousIndex] with { Job = attempt };
                    else record.PreviousGenerations.Add(new PreviousGeneration(attempt,
                        attemptRequest with { Graph = attemptGraph.Clone(), BaseJobId = latest.Id },
                        Math.Max(record.CandidateVersion,
                            record.PreviousGenerations.Select(g => g.Version).DefaultIfEmpty(0).Max()) + 1,
                        false, record.Interaction?.DesignIntent));
                }
            }
            // Switching to a replacement draft needs an existing request, because the new request
            // is derived from it.
            if (latest.ReplacementDraftJobId is { } replacementId && record.JobRequest is { } request)
            {
                record.ReadPhase = "replacement_draft";
                var next = await gateway.JobAsync(replacementId, token); Check(record);
                if (next.Id != replacementId)
                    throw new InvalidDataException("REPLACEMENT_DRAFT_ID_INVALID");
                if (next.ExecutionGraph is not { } nextGraph || !IsEditableDraft(nextGraph))
                    throw new InvalidDataException("DRAFT_REVISION_SOURCE_UNAVAILABLE");
                // The completed current job is archived once, with its rejection flag, before the
                // replacement takes its place.
                if (latest.State == "completed" && record.PreviousGenerations
                    .All(g => g.Job.Id != latest.Id))
                    record.PreviousGenerations.Add(new(latest, request, record.CandidateVersion,
                        record.Rejected, record.Interaction?.DesignIntent));
                record.Job = next;
                record.JobRequest = request with { Graph = nextGraph.Clone(), BaseJobId = latest.Id };
                // A replacement already in history keeps its version; otherwise it gets the
                // highest version plus one.
                record.CandidateVersion = record.PreviousGenerations.FirstOrDefault(g => g.Job.Id == next.Id)?.Version
                    ?? record.PreviousGenerations.Select(g => g.Version).DefaultIfEmpty(0).Max() + 1;
                // The rejection applied to the old job, so it is cleared for the new draft.
                record.Rejected = false;
                record.Updated = DateTimeOffset.UtcNow;
            }
        }
        // Reconfirmation and delivery receipts are read on every path that gets here, even without
        // a job or interaction.
        record.ReadPhase = "reconfirmation";
        await ReadReconfirmation(record, token);
        record.ReadPhase = "delivery_receipts";
        await DeliverReceipts(record, token);
    }
}
