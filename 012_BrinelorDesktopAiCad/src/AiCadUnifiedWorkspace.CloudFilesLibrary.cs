/*
 * Handles the cloud side of saved CAD files: renewing, retiring and delivering pending uploads,
 * listing cloud files and a project's file history, restoring files, rechecking failed jobs that
 * need reconfirmation, choosing which execution graph to import, and forwarding design-library
 * calls. Most public methods capture Account, wait on the shared gate semaphore, call
 * CheckFileOwner after each gateway await, and release the gate in finally. A pending upload is a
 * FileTransfer record loaded by ReadTransfers and saved with SaveTransfer after each state change,
 * so a retried call resumes from the last recorded step. Gateway responses are compared field by
 * field with the stored request, and any difference throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.AiCad.Models;
using TorviNia.AiClient.Unified;
using TorviNia.AiServer.Contracts;
using TorviNia.Core;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.AiCad;

public sealed partial class AiCadUnifiedWorkspace : IDisposable
{
    /// <summary>
    /// Renews an expired upload under a renewal command id that is saved before the gateway call,
    /// then hands the transfer to delivery. Conflicted, closed or retired transfers are refused
    /// before any network call, and a transfer that is neither expired nor mid-renewal goes
    /// straight to delivery.
    /// </summary>
    public async Task<CadCloudFile> RenewFileAsync(Guid id, CancellationToken token = default)
    {
        // Account is read before waiting on the gate, so each later CheckFileOwner compares
        // against the account that started the call rather than one that became current during the
        // wait.
        var owner = Account;
        await gate.WaitAsync(token);
        try
        {
            CheckFileOwner(owner);
            requestAccount = owner;
            var transfers = await ReadTransfers(owner, token);
            // SingleOrDefault also throws if two stored transfers share this UploadId; no match
            // throws InvalidDataException.
            var pending = transfers.SingleOrDefault(p => p.Request.UploadId == id)
                ?? throw new InvalidDataException("原上传记录不存在。");
            if (pending.Conflict) throw new InvalidOperationException("文件已完成上传但版本冲突，无需续期。");
            if (pending.Closed || pending.Retired) throw new InvalidOperationException("原上传已关闭，本机文件仍保留。请明确选择重新上传当前保存的文件。");
            // A set RenewalCommand means an earlier renewal was started but not finished, so this
            // branch resumes it with the same command even if Expired was already cleared.
            if (pending.Expired || pending.RenewalCommand is not null)
            {
                await RequireFiles(owner, token);
                // Record the durable intent before changing an observed expiry.  Without this,
                // a lost response would leave the old idempotency ledger with the new command.
                if (pending.RenewalCommand is null)
                {
                    pending.RenewalCommand = Guid.NewGuid();
                    await SaveTransfer(pending, token);
                }
                CadProjectUpload renewed;
                try
                {
                    renewed = await gateway.RenewUploadAsync(id, pending.RenewalCommand.Value, token);
                    CheckFileOwner(owner);
                    // A renewal that comes back in a closed state is turned into UPLOAD_CLOSED so
                    // it takes the same catch path as a server-reported closure.
                    if (renewed.State is "cancelled" or "reclaiming" or "reclaimed")
                        throw new CadUnifiedException("UPLOAD_CLOSED", 410);
                }
                catch (CadUnifiedException error) when (error.Code is "UPLOAD_CLOSED" or "PROJECT_FILE_EXPIRED" or "PROJECT_EXPIRED" or "PROJECT_DELETED")
                {
                    // The transfer is marked Closed with the error code as reason, and its expiry
                    // and renewal command are cleared and saved, so later calls stop offering
                    // renewal; the original error is then rethrown.
                    CheckFileOwner(owner);
                    pending.Closed = true;
                    pending.ClosedReason = error.Code;
                    pending.Expired = false;
                    pending.RenewalCommand = null;
                    await SaveTransfer(pending, token);
                    throw;
                }
                // The renewed upload must carry the same id, project, model revision, head
                // version, hash and size as the stored request; on a mismatch the RenewalCommand
                // stays saved for a retry.
                if (renewed.Id != id || renewed.ProjectId != pending.Request.ProjectId || renewed.ModelRevisionId != pending.Request.ModelRevisionId || renewed.ModelHeadVersion != pending.Request.ModelHeadVersion || renewed.Sha256 != pending.Request.Sha256 || renewed.SizeBytes != pending.Request.SizeBytes) throw new InvalidDataException("UPLOAD_RESPONSE_MISMATCH");
                // The command is cleared only after the identity check passes, and the state is
                // saved before delivery starts.
                pending.RenewalCommand = null;
                pending.Expired = false;
                await SaveTransfer(pending, token);
            }
            return await DeliverFile(pending, token);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Retires a transfer only when the server closed it and no head was ever accepted; for example
    /// Closed=true with Accepted=null is retired, while Closed=false throws. The returned
    /// LocalProject lets the caller reopen the preserved workspace.
    /// </summary>
    public async Task<string> RetireClosedFileAsync(Guid id, CancellationToken token = default)
    {
        var owner = Account;
        await gate.WaitAsync(token);
        try
        {
            CheckFileOwner(owner);
            var transfers = await ReadTransfers(owner, token);
            var pending = transfers.SingleOrDefault(p => p.Request.UploadId == id)
                ?? throw new InvalidDataException("原上传记录不存在。");
            if (!pending.Closed || pending.Accepted is not null) throw new InvalidOperationException("只有服务器已确认关闭的上传可以重新申请。");
            pending.Retired = true;
            await SaveTransfer(pending, token);
            // Preserve the same workspace and source snapshot. A new upload request is
            // created only when the user explicitly chooses to save the current project again.
            return pending.LocalProject;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Moves an upload through create, byte put, complete and head accept, saving the transfer
    /// after each step so a retry skips steps already recorded in File, BytesSent and Accepted. It
    /// does not wait on the gate itself.
    /// </summary>
    private async Task<CadCloudFile> DeliverFileCore(FileTransfer pending, CancellationToken token)
    {
        CheckFileOwner(pending.Account);
        // Closure caused by an expired or deleted project is reported as that 410 error, which is
        // why this check runs before the generic Closed check.
        if (pending.ClosedReason is "PROJECT_EXPIRED" or "PROJECT_DELETED")
            throw new CadUnifiedException(pending.ClosedReason, 410);
        if (pending.Closed || pending.Retired) throw new InvalidOperationException("原上传已关闭，本机文件仍保留。请明确选择重新上传当前保存的文件。");
        if (pending.Conflict) throw new InvalidOperationException("云端已有其他版本；此上传候选已保留，请先恢复云端文件查看。");
        // Delivery never renews on its own; an expired or mid-renewal transfer must first go
        // through RenewFileAsync.
        if (pending.Expired || pending.RenewalCommand is not null)
            throw new InvalidOperationException("原上传已过期，请选择续期原上传；原文件和请求身份会保持。");
        await RequireFiles(pending.Account, token);
        // A null File means completion was never recorded, so create is sent again with the stored
        // CreateCommand and the same request.
        if (pending.File is null)
        {
            var created = await gateway.CreateUploadAsync(pending.CreateCommand, pending.Request, token);
            CheckFileOwner(pending.Account);
            if (created.Id != pending.Request.UploadId || created.ProjectId != pending.Request.ProjectId || created.Sha256 != pending.Request.Sha256 || created.SizeBytes != pending.Request.SizeBytes || created.ModelRevisionId != pending.Request.ModelRevisionId || created.ModelHeadVersion != pending.Request.ModelHeadVersion) throw new InvalidDataException("UPLOAD_RESPONSE_MISMATCH");
            if (created.State is "cancelled" or "reclaiming" or "reclaimed") throw new CadUnifiedException("UPLOAD_CLOSED", 410);
            // Once a put has succeeded and BytesSent is saved, later retries neither reread the
            // local copy nor resend the bytes.
            if (!pending.BytesSent)
            {
                // The bytes come from the transfer's own stored copy beside its record, not from
                // the project's current save.
                var bytes = await File.ReadAllBytesAsync(TransferPath(pending.Account, pending.Request.UploadId) + ".selritia", token);
                CheckFileOwner(pending.Account);
                await gateway.PutUploadAsync(pending.Request, bytes, token);
                CheckFileOwner(pending.Account);
                pending.BytesSent = true;
                await SaveTransfer(pending, token);
            }
            // Complete runs on every retry until File is saved, including when BytesSent was
            // already true from an interrupted earlier call.
            var file = await gateway.CompleteUploadAsync(pending.Request.UploadId, pending.CompleteCommand, token);
            CheckFileOwner(pending.Account);
            if (file.Id != pending.Request.UploadId || file.ProjectId != pending.Request.ProjectId || file.Sha256 != pending.Request.Sha256 || file.SizeBytes != pending.Request.SizeBytes || file.ModelRevisionId != pending.Request.ModelRevisionId || file.ModelHeadVersion != pending.Request.ModelHeadVersion) throw new InvalidDataException("FILE_RESPONSE_MISMATCH");
            pending.File = file;
            await SaveTransfer(pending, token);
        }
        // A recovery source only persists its exact file object and leaves the head untouched.
        if (pending.RecoverySourceOnly) return pending.File!;
        // A saved Accepted head means the accept already succeeded, so only the local base update
        // below runs again.
        if (pending.Accepted is null)
        {
            try
            {
                // The accept names the baseline version, file id and hash, and the returned head
                // must be exactly one version past the baseline, e.g. baseline 3 must yield head
                // 4, and must point at this file and hash.
                var head = await gateway.AcceptFileAsync(pending.Request.ProjectId, pending.AcceptCommand, new CadCloudFileAccept(pending.File!.Id, pending.Baseline.Version, pending.Baseline.FileId, pending.Baseline.FileHash), token);
                CheckFileOwner(pending.Account);
                if (head.ProjectId != pending.Request.ProjectId || head.FileId != pending.File!.Id || head.FileHash != pending.File.Sha256 || head.Version != pending.Baseline.Version + 1) throw new InvalidDataException("FILE_HEAD_RESPONSE_MISMATCH");
                pending.Accepted = head;
                await SaveTransfer(pending, token);
            }
            catch (CadUnifiedException error) when (error.Code == "PROJECT_FILE_HEAD_CONFLICT")
            {
                // On a head conflict the transfer is kept with Conflict saved, so later calls
                // refuse with the conflict message instead of retrying the accept.
                CheckFileOwner(pending.Account);
                pending.Conflict = true;
                await SaveTransfer(pending, token);
                throw new InvalidOperationException("云端版本发生变化，完整文件候选已保留，未覆盖云端工程。");
            }
        }
        // The accepted file head becomes the local project's cloud base only when the
        // local project is still clean and still based on the same baseline.
        var current = projects.Find(pending.LocalProject);
        // The local base moves only if the project still uses this transfer's Location as its
        // cloud token and has no unsaved changes.
        if (current is not null && current.CloudFileToken == pending.Location
            && current.Dirty == AiCadDirtyReason.None)
        {
            // With no recorded head, the project counts as on base only for a version-1 baseline;
            // otherwise its recorded head must equal the baseline exactly.
            bool stillBase = current.CloudFileHead is null
                ? pending.Baseline.Version == 1
                : current.CloudFileHead == pending.Baseline;
            if (stillBase)
            {
                // Verify the bytes immediately before moving the cloud base.
                var saved = await ReadSavedBytes(pending.Location, token);
                CheckFileOwner(pending.Account);
                // The saved bytes must hash to the uploaded Sha256, and the project record must
                // still equal the one read before the byte read; if either fails the file is still
                // returned but the head is not moved.
                if (CadCanonicalJson.ResourceHash(saved) == pending.Request.Sha256 && projects.Find(pending.LocalProject) == current)
                    projects.Upsert(current with { CloudFileHead = pending.Accepted });
            }
        }
        return pending.File;
    }

    // Five projects is enough for a dialog; each project's head additionally confirms that
    // its returned row is the current cloud head.
    public async Task<AiCadCloudFilePage> CloudFilesAsync(Guid? before = null, CancellationToken token = default)
    {
        // For at most five projects of the page, adds the head file when it matches, otherwise the
        // newest retained file, whose id also goes into candidates to mark it as not being the
        // head.
        var owner = Account;
        await gate.WaitAsync(token);
        try
        {
            CheckFileOwner(owner);
            requestAccount = owner;
            await RequireFiles(owner, token);
            var page = await gateway.ProjectsAsync(before, token);
            CheckFileOwner(owner);
            var files = new List<CadCloudFile>();
            var candidates = new HashSet<Guid>();
            foreach (var project in page.Take(5))
            {
                var head = await gateway.FileHeadAsync(project.Id, token);
                CheckFileOwner(owner);
                // A head for a different project stops the whole listing rather than skipping that
                // project.
                if (head.ProjectId != project.Id) throw new InvalidDataException("FILE_HEAD_RESPONSE_MISMATCH");
                if (head.FileId is Guid id)
                {
                    try
                    {
                        var file = await gateway.FileAsync(project.Id, id, token);
                        CheckFileOwner(owner);
                        // The head's file must belong to this project and hash to the head's
                        // recorded FileHash.
                        if (file.Id != id || file.ProjectId != project.Id || file.Sha256 != head.FileHash) throw new InvalidDataException("FILE_HEAD_RESPONSE_MISMATCH");
                        files.Add(file);
                    }
                    catch (CadUnifiedException error) when (error.Code == "PROJECT_FILE_EXPIRED")
                    {
                        // The head file has expired; fall back to the project's own newest
                        // retained candidate.
                        CheckFileOwner(owner);
                        // Only PROJECT_FILE_EXPIRED falls back; other gateway errors propagate and
                        // end the listing.
                        var retained = await gateway.FilesAsync(project.Id, null, token);
                        CheckFileOwner(owner);
                        if (retained.Any(f => f.ProjectId != project.Id)) throw new InvalidDataException("FILE_RESPONSE_MISMATCH");
                        var latestCandidate = retained.FirstOrDefault();
                        // An empty retained list adds nothing, so that project has no row on this
                        // page.
                        if (latestCandidate is not null)
                        {
                            files.Add(latestCandidate);
                            candidates.Add(latestCandidate.Id);
                        }
                    }
                    // Skips the no-head branch below, which has already been handled for this
                    // project.
                    continue;
                }
                // Without a head file, ask the owned project history for its newest
                // retained candidate instead.
                var history = await gateway.FilesAsync(project.Id, null, token);
                CheckFileOwner(owner);
                if (history.Any(f => f.ProjectId != project.Id)) throw new InvalidDataException("FILE_RESPONSE_MISMATCH");
                var item = history.FirstOrDefault();
                if (item is not null)
                {
                    files.Add(item);
                    candidates.Add(item.Id);
                }
            }
            // The next cursor is the fifth project, the last one processed; e.g. a page of 8
            // returns page[4].Id so the next call starts after it, while a page of 5 or fewer
            // ends.
            return new(files, page.Length > 5 ? page[4].Id : null, null, candidates);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Passes false as the historical flag, the counterpart of RestoreHistoricalFileAsync below.
    /// </summary>
    public Task<AiCadLocalProject> RestoreFileAsync(Guid projectId, Guid fileId, CancellationToken token = default)
        => RestoreRemoteProjectAsync(projectId, token, false, fileId);

    // Historical restore is not a head transition. It can also lack the original
    // accepted request's idempotency key, so never replay that head accept command.
    public Task<AiCadLocalProject> RestoreHistoricalFileAsync(Guid projectId, Guid fileId, CancellationToken token = default)
        => RestoreRemoteProjectAsync(projectId, token, true, fileId);

    /// <summary>
    /// Returns one page of a project's files together with its current head, rejecting any file or
    /// head that belongs to another project.
    /// </summary>
    public async Task<AiCadCloudFilePage> FileHistoryAsync(Guid projectId, Guid? before = null, CancellationToken token = default)
    {
        var owner = Account;
        await gate.WaitAsync(token);
        try
        {
            CheckFileOwner(owner);
            requestAccount = owner;
            await RequireFiles(owner, token);
            var files = await gateway.FilesAsync(projectId, before, token);
            CheckFileOwner(owner);
            if (files.Any(f => f.ProjectId != projectId)) throw new InvalidDataException("FILE_RESPONSE_MISMATCH");
            // Read the head after the page so a head advanced in between is caught.
            var head = await gateway.FileHeadAsync(projectId, token);
            CheckFileOwner(owner);
            if (head.ProjectId != projectId) throw new InvalidDataException("FILE_HEAD_RESPONSE_MISMATCH");
            // A short page is terminal; a full page continues after its last file.
            return new(files, files.Length == 50 ? files[^1].Id : null, head, null);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Acts only on a failed job with RECONFIRMATION_REQUIRED, released quota and an interaction
    /// id; otherwise it returns unchanged. It fetches that interaction, requires a complete
    /// plan_ready plan whose design intent validates against its graph and hash, then archives the
    /// failed job and resets the record to wait for the user to confirm the new plan.
    /// </summary>
    private async Task ReadReconfirmation(Record record, CancellationToken token)
    {
        var failed = record.Job;
        if (failed is not { State: "failed", ErrorCode: "RECONFIRMATION_REQUIRED", QuotaState: "released" } || failed.ReconfirmationInteractionId is not Guid id) return;
        if (record.JobRequest is null) throw new InvalidDataException("原任务请求缺失。");
        var refreshed = await gateway.InteractionAsync(id, token);
        Check(record);
        JsonElement graph;
        // Every plan field must be present; an incomplete plan throws and leaves the record
        // untouched.
        if (refreshed.Id != id || refreshed.State != "plan_ready" || refreshed.PlanId is null || refreshed.Graph is not JsonElement currentGraph || refreshed.DesignIntent is null) throw new InvalidDataException("重新确认方案尚不完整。");
        else graph = currentGraph;
        refreshed.DesignIntent.Validate(graph);
        if (refreshed.DesignIntent.Hash() != refreshed.DesignIntentHash) throw new InvalidDataException("重新确认的需求摘要不一致。");
        // The failed job is archived only once by id, so a repeated call adds no duplicate; a
        // CandidateVersion below 1 is stored as 1.
        if (record.PreviousGenerations.All(g => g.Job.Id != failed.Id)) record.PreviousGenerations.Add(new(failed, record.JobRequest, Math.Max(1, record.CandidateVersion), record.Rejected));
        // Clearing Job makes the guard at the top return early on any later call for this record.
        record.Job = null; record.JobRequest = null; record.CheckedPrinter = null; record.PrinterCheckNote = null;
        record.Interaction = refreshed; record.Session = new(refreshed.SessionId, refreshed.SessionVersion, "plan_ready"); record.ReconfirmationPending = true; record.Rejected = false;
        record.Updated = DateTimeOffset.UtcNow;
        // The message carries the interaction id in D format as its command id, so it is added
        // only once.
        if (!record.Messages.Any(m => m.CommandId == id.ToString("D")))
            record.Messages.Add(new(AiCadMessageRole.Ai, "原任务未满足确认要求，未扣次数。以下修复方案需要重新确认：\n" + refreshed.Reply, record.Updated, id.ToString("D")));
    }

    /// <summary>
    /// Uses the record's JobRequest, which must be set, and the intent of its current interaction
    /// if any.
    /// </summary>
    private static JsonElement VerifiedExecutionGraph(Record record, CadUnifiedJob job) =>
        VerifiedExecutionGraph(record.JobRequest!, record.Interaction?.DesignIntent, job);

    /// <summary>
    /// Picks the graph to import: the request graph when the job returns none, otherwise the
    /// returned graph after checks. The returned graph must hash to InputHash; it is accepted
    /// directly if the request graph has the same hash, or if both are native Python sources and
    /// the returned one validates, and otherwise only if the confirmed intent still matches the
    /// request and yields no reconfirmation reasons.
    /// </summary>
    private static JsonElement VerifiedExecutionGraph(CadUnifiedJobRequest request, CadDesignIntent? intent, CadUnifiedJob job)
    {
        JsonElement expected = request.Graph;
        if (job.ExecutionGraph is not JsonElement returned) return expected;
        if (CadOperationsCanonicalJson.Hash(returned) != job.InputHash) throw new InvalidDataException("执行源身份不匹配。");
        if (CadOperationsCanonicalJson.Hash(expected) == job.InputHash) return returned;
        if (CadPythonSource.IsNative(expected) && CadPythonSource.IsNative(returned))
        {
            CadPythonSource.Read(returned).Validate();
            return returned;
        }
        if (intent is null) throw new InvalidDataException("自动修复缺少原确认需求。");
        // Any reconfirmation reason between the request graph and the returned graph means the
        // repair changed confirmed requirements, so the candidate is refused.
        if (intent.Hash() != request.DesignIntentHash || intent.ReconfirmationReasons(expected, returned).Count != 0 || CadOperationsCanonicalJson.Hash(returned) != job.InputHash)
            throw new InvalidDataException("自动修复改变了已确认要求，不能导入候选。");
        return returned;
    }

    // Design-library reads share the workspace's authenticated client and account gate.
    // They must take the same per-account gate as other gateway use before touching it.
    private async Task<T> LibraryRead<T>(Func<Task<T>> action, CancellationToken token)
    {
        var owner = Account;
        await gate.WaitAsync(token);
        try { CheckFileOwner(owner); requestAccount = owner; T value = await action(); CheckFileOwner(owner); return value; }
        finally { gate.Release(); }
    }
    public Task<CadDesignLibraryPage> LibraryAsync(string cursor, string search, bool hidden, CancellationToken token)
        => LibraryRead(() => gateway.LibraryAsync(cursor, search, hidden, token), token);
    public Task<CadDesignLibraryAssociation> ResolveLibraryAsync(Guid? project, Guid? origin, CancellationToken token)
        => LibraryRead(() => gateway.ResolveLibraryAsync(project, origin, token), token);
    public Task<CadDesignStorage> StorageAsync(CancellationToken token) => LibraryRead(() => gateway.StorageAsync(token), token);
    /// <summary>
    /// The delete returns nothing, so it yields true to fit LibraryRead's generic result, which is
    /// then dropped.
    /// </summary>
    public Task DeleteLibraryDesignAsync(string id, CancellationToken token) => LibraryRead(async () => { await gateway.DeleteLibraryDesignAsync(id, token); return true; }, token);
    public Task<CadUnifiedTaskSummary[]> LibraryHistoryAsync(string id, Guid? before, CancellationToken token)
        => LibraryRead(() => gateway.LibraryHistoryAsync(id, before, token), token);
    public Task<CadDesignStorage> DeleteLibraryFileAsync(Guid project, Guid file, CancellationToken token) => LibraryRead(() => gateway.DeleteLibraryFileAsync(project, file, token), token);
    public Task<CadDesignLibraryEdit> EditLibraryAsync(string id, CadDesignLibraryEdit edit, CancellationToken token)
        => LibraryRead(() => gateway.EditLibraryAsync(id, edit, token), token);
    public Task<byte[]> LibraryThumbnailAsync(Guid job, string hash, CancellationToken token) => LibraryRead(() => gateway.LibraryThumbnailAsync(job, hash, token), token);

    /// <summary>
    /// True for a native Python source or for a payload CadDraftPolicy reports as a draft.
    /// </summary>
    private static bool IsEditableDraft(JsonElement payload) => CadPythonSource.IsNative(payload) || CadDraftPolicy.IsDraft(payload);
}
