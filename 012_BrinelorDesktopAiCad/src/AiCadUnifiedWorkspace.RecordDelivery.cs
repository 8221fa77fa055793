/*
 * Keeps each AI CAD design as a JSON record on disk under a folder for the current account, and
 * carries user commands to the cloud gateway. Every public method takes `gate`, sets
 * `requestAccount`, loads the record and then calls `Deliver`. `SendAsync` saves the pending
 * command key to disk before delivery, so a failed delivery can be retried later with the same
 * key. `Deliver` first asks the gateway for the result of that key and submits the command again
 * only when the cloud answers 404 and submission is allowed. `Check` runs around every write so
 * that an account switch stops the write. Candidates are built from downloaded STL artifacts laid
 * over the frozen baseline and are cached beside the record.
 */
#nullable enable
using System;
using System.Net;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.AiCad.Models;
using TorviNia.AiClient.Unified;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Ai;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
namespace Brinelor.Desktop.AiCad;

/// <summary>新版 AI CAD 会话、任务和候选状态只由云端 Agent Server 持有。</summary>
public sealed partial class AiCadUnifiedWorkspace : IDisposable
{
    /// <summary>读取仍在等待的公开命令副本，只用于界面即时反馈。</summary>
    public IReadOnlyList<AiCadOutboxItem> Outbox(string id)
    {
        // The key joins the current account scope and the design id, so a pending view stored
        // under another account is never returned; the result holds zero or one item.
        return pendingViews.TryGetValue(Account + ":" + id, out var item) ? [item] : [];
    }
    private string Account => host.CurrentAccountScope;
    /// <summary>
    /// The folder name is the lowercase hex SHA-256 of the scope's UTF-8 bytes, so any scope string
    /// becomes a fixed-length name without path separators.
    /// </summary>
    private string RootFor(string account) => Path.Combine(host.AppDataDirectory, "CAD", "unified-workspace", Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(account))));
    private string Root => RootFor(Account);
    /// <summary>
    /// Records are bound to the account they were created under, and the guest scope may never
    /// touch one; it is called again after awaits and before file moves, so a switch in the middle
    /// of an operation aborts it.
    /// </summary>
    private void Check(Record record)
    {
        if (record.Account != Account || Account == "guest") throw new OperationCanceledException("账号已切换，原任务保留在原账号。");
    }

    /// <summary>设计身份只使用服务端同格式 ID，防止路径和云资源歧义。</summary>
    private string PathFor(string id, string? account = null)
    {
        // Accepts only "ops-" followed by 32 lowercase hex digits, the form `NewDesign` produces
        // with the Guid "N" format, so an id cannot hold separators or ".." and leave the account
        // folder.
        if (!Regex.IsMatch(id, "^ops-[a-f0-9]{32}$")) throw new InvalidDataException("设计身份无效。");
        return Path.Combine(RootFor(account ?? Account), id + ".json");
    }

    /// <summary>
    /// Reads and validates a record; with includeBaseline false (used by `ListAsync`) it only
    /// checks that the baseline file exists and does not parse it.
    /// </summary>
    private async Task<Record> Load(string id, CancellationToken token, bool includeBaseline = true)
    {
        // The scope is read once, so the path, the owner check and the account comparison all use
        // the same value even if the host switches account during the read.
        var account = Account;
        var bytes = await File.ReadAllBytesAsync(PathFor(id, account), token);
        var record = JsonSerializer.Deserialize<Record>(bytes, Json) ?? throw new InvalidDataException("设计记录损坏。");
        token.ThrowIfCancellationRequested(); CheckFileOwner(account);
        // Rejects a record whose stored account or id differs from where its file lives, or whose
        // collections are null, so later code can use those members without null checks.
        if (record.Account != account || record.Id != id || record.Title is null || record.Original is null || record.Messages is null
            || record.PreviousGenerations is null || record.EventCursors is null || record.ReceiptDeliveries is null || record.CloudAcceptances is null) throw new InvalidDataException("DESIGN_RECORD_INVALID");
        if (record.Messages.Any(item => item is null) || record.PreviousGenerations.Any(item => item is null || item.Job is null || item.Request is null)
            || record.ReceiptDeliveries.Any(item => item is null) || record.CloudAcceptances.Any(item => item is null)) throw new InvalidDataException("DESIGN_RECORD_ITEM_INVALID");
        // A record with a source project has a ".baseline.selritia" file beside its JSON; a
        // summary load fails when that file is missing.
        if (!includeBaseline && record.SourceProjectId is not null && !File.Exists(PathFor(id, record.Account) + ".baseline.selritia")) throw new FileNotFoundException("DESIGN_BASELINE_MISSING");
        if (includeBaseline && record.SourceProjectId is not null)
        {
            var baselinePath = PathFor(id, record.Account) + ".baseline.selritia";
            await using var stream = File.OpenRead(baselinePath);
            // The frozen baseline is then checked against the project id, revision and hash stored
            // in the record, so a replaced baseline file is rejected.
            record.FrozenBaseline = await CadProjectSerializer.LoadSnapshotAsync(stream, token);
            Check(record);
            CadEnhancedExecution.RequireBaseline(record.Baseline.Document, new(record.BaselineProjectId, record.BaselineRevision, record.BaselineHash));
        }
        return record;
    }

    /// <summary>
    /// Writes to a ".tmp" file, flushes through to the disk with Flush(true), then moves it over
    /// the target. Readers see either the old file or the new one, never a partial file. The second
    /// `Check` leaves only the temp file behind if the account changed while writing.
    /// </summary>
    private async Task SaveSnapshot(Record record, string path, CadProjectSnapshot snapshot, CancellationToken token)
    {
        Check(record);
        Directory.CreateDirectory(RootFor(record.Account));
        var temporary = path + ".tmp";
        await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 8192, FileOptions.Asynchronous))
        {
            await CadProjectSerializer.SaveSourceAsync(snapshot,stream, token);
            await stream.FlushAsync(token);
            stream.Flush(true);
        }
        Check(record);
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Same temp-file, flush and replace sequence as `SaveSnapshot`, with the record serialized as
    /// JSON to its id path.
    /// </summary>
    private async Task Save(Record record, CancellationToken token)
    {
        Check(record);
        Directory.CreateDirectory(RootFor(record.Account));
        var path = PathFor(record.Id, record.Account);
        var temporary = path + ".tmp";
        await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
        {
            await JsonSerializer.SerializeAsync(stream, record, Json, token);
            await stream.FlushAsync(token);
            stream.Flush(true);
        }
        Check(record); File.Move(temporary, path, true);
    }

    /// <summary>
    /// Queues one command for a design and delivers it, returning a receipt built from the saved
    /// record.
    /// </summary>
    public async Task<AiCadCommandReceipt> SendAsync(AiCadCommandType type, string id, AiCadCommandPayload payload, CancellationToken token)
    {
        // `gate` serializes every public operation, which keeps `requestAccount` and the record
        // files consistent between calls.
        await gate.WaitAsync(token);
        try
        {
            requestAccount = Account;
            // Create without an id opens a new design; every other call loads an existing one with
            // its baseline.
            var record = type == AiCadCommandType.Create && id is null ? await NewDesign(payload, token) : await Load(id, token, true);
            Check(record);
            // The cloud takes three kinds of command: a cancel, a job for a confirmed plan, and a
            // message turn for every other command.
            var text = type switch
            {
                AiCadCommandType.Cancel => "cancel_job",
                AiCadCommandType.Confirm => "create_job",
                _ => "send_message"
            };
            // A fresh key for each new command; the cloud uses it to report whether that command
            // already arrived.
            var key = Guid.NewGuid();
            // Only one command may be pending. A repeat of the same kind redelivers the stored
            // command under its original key, not the new one; any other kind is refused.
            if (record.PendingCommand is not null)
            {
                if (record.PendingType == text) { await Deliver(record, true, token); return ToReceipt(record); }
                throw new InvalidOperationException("已有命令尚未送达云端。");
            }
            // A finished candidate without a running job blocks new commands until it is confirmed
            // or discarded.
            if (record.CandidateVersion > 0 && record.Job is null)
            {
                throw new InvalidOperationException(record.DeliveryRejection ?? "AI候选结果已进入账号原料库；请先确认或放弃当前候选。");
            }
            if (record.Session is null)
            {
                // The session is saved as soon as it exists, so a later failure does not create a
                // second session.
                record.Session = await gateway.CommandAsync<CadUnifiedSession>("create_session", record.SessionCommand, token);
                await Save(record, token);
            }
            // Key and type are saved before delivery, so if `Deliver` throws, the command stays on
            // disk and `ResendAsync` or a same-kind `SendAsync` retries it under the same key.
            record.PendingCommand = key;record.PendingType=text;
            // The message captures the current session version and printer; MessageVersionFrozen
            // false lets `Deliver` stamp the version once before first dispatch.
            if (text == "send_message") { record.PendingMessage = new(payload.Text ?? string.Empty, record.Session!.Version, Printer: CurrentPrinter(record)); record.MessageVersionFrozen = false; }
            else if (text == "create_job" && record.JobRequest is null) throw new InvalidOperationException("AI还没有可确认的方案。");
            record.DeliveryRejection = null; record.Updated = DateTimeOffset.UtcNow; await Save(record, token); await Deliver(record, true, token); return ToReceipt(record);
        }
        finally { gate.Release(); }
    }

    /// <summary>A new design (Create names no design yet): its record, with the design session opened under the record's session command.</summary>
    private async Task<Record> NewDesign(AiCadCommandPayload payload, CancellationToken token)
    {
        var text = payload.Text ?? string.Empty;
        // The title is the first 24 characters of the prompt; for example, a 30-character prompt
        // keeps its first 24 and a 10-character one stays whole.
        var record = new Record
        {
            Id = "ops-" + Guid.NewGuid().ToString("N"), Account = requestAccount!, Original = text,
            Title = text.Length > 24 ? text[..24] : text, SessionCommand = Guid.NewGuid(),
            Capabilities = await gateway.CapabilitiesAsync(token)
        };
        // The printer is frozen at creation; `Candidate` later takes its build space from this
        // value.
        record.FrozenPrinter = CurrentPrinter(record);
        record.Session = await gateway.CreateSessionAsync(record.SessionCommand, token);
        await Save(record, token);
        return record;
    }

    /// <summary>
    /// With allowSubmit false, delivery only looks up existing results by key and never submits
    /// anything new; `ReadAsync`-style refreshes use it that way.
    /// </summary>
    private async Task Deliver(Record record, bool allowSubmit, CancellationToken token)
    {
        Check(record);
        // A cloud-closed record fails every delivery with status 410.
        var rejectedClosure = record.CloudClosedReason; if (rejectedClosure is not null) throw new CadUnifiedException(rejectedClosure, 410);
        // After a source preparation rejection, a refresh stops here; only an explicit send or
        // resend tries again.
        if (record.SourcePreparationRejection is not null && !allowSubmit) return;
        var missing = false;
        if (record.Session is null)
        {
            // The lookup is tried first; a 404 when submitting is allowed means the cloud never
            // saw the session command, so it is created.
            try { record.Session = await gateway.CommandAsync<CadUnifiedSession>("create_session", record.SessionCommand, token); }
            catch (CadUnifiedException exception) when (exception.Status == 404 && allowSubmit) { missing = true; }
            if (missing) record.Session = await Submit(record, () => gateway.CreateSessionAsync(record.SessionCommand, token), token);
            await Save(record, token);
        }
        // No pending command means nothing more to deliver.
        if (record.PendingCommand is not { } key) return;
        // The session version is stamped and saved once, so every retry resubmits an identical
        // message.
        if (record.PendingType == "send_message" && !record.MessageVersionFrozen) { record.PendingMessage = record.PendingMessage! with { SessionVersion = record.Session.Version }; record.MessageVersionFrozen = true; await Save(record, token); }
        CadUnifiedInteraction? response = null;
        missing = false;
        switch (record.PendingType)
        {
            case "send_message":
                try { response = await gateway.CommandAsync<CadUnifiedInteraction>("send_message", key, token); }
                catch (CadUnifiedException exception) when (exception.Status == 404 && allowSubmit) { missing = true; }
                if (missing)
                {
                    // Before resubmitting, the recovery source is prepared. A 4xx other than 408
                    // is saved as a rejection and rethrown; 408, 5xx and other failures propagate
                    // and leave the command pending.
                    try { await PrepareRecoverySource(record, token); record.SourcePreparationRejection = null; }
                    catch (CadUnifiedException exception) when (exception.Status is >= 400 and < 500 and not 408)
                    {
                        record.SourcePreparationRejection = exception.Code; record.DeliveryRejection = "SOURCE_PREPARATION_FAILED"; record.Updated = DateTimeOffset.UtcNow; await Save(record, token);
                        AiCadLog.Warning("[Unified CAD] 源准备未完成，消息尚未派发 id={DesignId} phase=source_prepare code={Code} status={Status}", record.Id, exception.Code, exception.Status); throw;
                    }
                    catch (InvalidDataException sourceError) { record.SourcePreparationRejection = "SOURCE_PREPARATION_INVALID"; record.DeliveryRejection = "SOURCE_PREPARATION_FAILED"; record.Updated = DateTimeOffset.UtcNow; await Save(record, token); AiCadLog.Warning("[Unified CAD] 本机源准备校验失败，消息尚未派发 id={DesignId} phase=source_prepare error={Type}", record.Id, sourceError.GetType().Name); throw; }
                    // The message goes either to the task API or to the message API, chosen by
                    // `UsesTaskApi`.
                    response = await Submit(record, () => UsesTaskApi(record) ? gateway.SubmitTaskAsync(record.Session!.Id, key, record.PendingMessage!, token) : gateway.MessageAsync(record.Session!.Id, key, record.PendingMessage!, token), token);
                }
                Check(record);
                record.Interaction = response;
                if (UsesTaskApi(record)) { record.TaskId = response!.Id; record.TaskQueue = null; }
                // A new message replaces the current job; if that job had not yet been counted as
                // a candidate, the candidate version becomes 1 before the job is cleared.
                if (record.Job is not null && record.CandidateVersion == 0) record.CandidateVersion = 1;
                record.Job = null; record.JobRequest = null;
                // The user message is added only once per command key, so redelivery does not
                // duplicate it in the history.
                if (!record.Messages.Any(m => m.CommandId == key.ToString("D"))) record.Messages.Add(new(AiCadMessageRole.User, record.PendingMessage!.Prompt, DateTimeOffset.UtcNow, key.ToString("D")));
                record.PendingMessage = null;
                break;
            case "create_job":
                try { record.Job = await gateway.CommandAsync<CadUnifiedJob>("create_job", key, token); }
                catch (CadUnifiedException exception) when (exception.Status == 404 && allowSubmit) { missing = true; }
                if (missing) record.Job = await Submit(record, () => gateway.CreateJobAsync(key, record.JobRequest!, token), token);
                // A job now tracks progress, so any task id and queue state from a message turn
                // are cleared.
                record.TaskId = null; record.TaskQueue=null;
                break;
            case "cancel_job":
                try { record.Job = await gateway.CommandAsync<CadUnifiedJob>("cancel_job", key, token); }
                catch (CadUnifiedException exception) when (exception.Status == 404 && allowSubmit) { missing = true; }
                // Cancel targets the record's current job id, which must exist when resubmitting.
                if (missing) record.Job = await Submit(record, () => gateway.CancelAsync(record.Job!.Id, key, token), token);
                break;
            default: throw new InvalidDataException("命令记录无效。");
        }
        // The pending command is cleared only after the cloud answered and the account is
        // unchanged.
        Check(record); record.PendingCommand=null;record.PendingType=null;record.DeliveryRejection = null;
        record.Updated = DateTimeOffset.UtcNow; await Save(record, token);
    }

    /// <summary>
    /// Runs a submission; an HTTP 410 Gone marks the design closed locally, clears the pending
    /// command, the job and the candidate, and saves before throwing `AGENT_SESSION_GONE`. ??=
    /// keeps any earlier closure reason.
    /// </summary>
    private async Task<T> Submit<T>(Record record, Func<Task<T>> submit, CancellationToken token)
    {
        try { return await submit(); }
        catch (HttpRequestException exception) when (exception.StatusCode == System.Net.HttpStatusCode.Gone)
        {
            // The session status is fetched first only to keep its latest version on the closed
            // record.
            var status = await gateway.SessionAsync(record.Session!.Id, token);
            record.CloudClosedReason ??= "DELETED"; record.CloudClosedTitle = "已删除"; record.CloudClosedMessage = "云端设计已被删除，本机原料不会自动推送。"; record.PendingCommand = null; record.PendingType = null; record.DeliveryRejection = "DELETED";
            record.Session = record.Session with { State = "deleted", Version = status.Version }; record.Interaction = null; record.Job = null; record.JobRequest = null;
            record.CandidateVersion = 0; record.SourceMovedAt = null; record.SourceMovedRevision = null; record.LocalSourceChanged = false;
            record.Updated = DateTimeOffset.UtcNow; await Save(record, token);
            throw new CadUnifiedException("AGENT_SESSION_GONE", 410);
        }
    }

    /// <summary>云端账号原料库是远端主体；本机重复、重排、确认或放弃都必须收敛到同一条记录。</summary>
    private async Task Refresh(Record record, CancellationToken token)
    {
        // Read-only delivery; authentication failures become a stored delivery rejection instead
        // of an exception, and other errors propagate.
        try { await Deliver(record, false, token); }
        catch (CadUnifiedException exception) when (IsAuthenticationFailure(exception))
        {
            AiCadLog.Warning("[Unified CAD] 刷新鉴权失败 {DiagnosticCode} id={DesignId} status={Status}", $"cloud:{exception.Code}", record.Id, exception.Status);
            record.DeliveryRejection = ClassifyCloudDelivery(exception);
        }
    }

    private async Task<bool> RefreshReadSnapshot(Record record, CancellationToken token)
    {
        if (record.CloudClosedReason is not null) { return false; }
        if (record.SourcePreparationRejection is "SOURCE_CONFLICT") { await AssertSelectedMasterCurrent(record, token); }
        // It refreshes only when a session exists, nothing is pending, and the job is absent or
        // still queued or running; finished jobs are not polled.
        if (record.Session is null || record.PendingCommand != null ||
            record.Job is { State: not ("queued" or "running") }) return false;
        // Tuple equality compares each element, so any change in version, task state, rejection or
        // timestamp returns true.
        var previous = (record.Session.Version, record.Job?.Version, record.TaskId, record.TaskQueue?.StateVersion, record.DeliveryRejection, record.Updated);
        try { await Deliver(record, false, token); }
        catch (CadUnifiedException exception) when (IsAuthenticationFailure(exception))
        {
            AiCadLog.Warning("[Unified CAD] 读取刷新鉴权失败 {DiagnosticCode} id={DesignId} status={Status}", $"cloud:{exception.Code}", record.Id, exception.Status);
            record.DeliveryRejection = ClassifyCloudDelivery(exception);
        }
        return previous != (record.Session.Version, record.Job?.Version, record.TaskId, record.TaskQueue?.StateVersion, record.DeliveryRejection, record.Updated);
    }
    public async Task<AiCadDesignView> ReadAsync(string id, CancellationToken token)
    {
        await gate.WaitAsync(token);
        try
        {
            requestAccount = Account;
            var record = await Load(id, token);
            await RefreshReadSnapshot(record, token);
            // A completed job not yet applied to a project is compared with the current local
            // source. A missing project or a baseline mismatch (InvalidDataException) sets
            // LocalSourceChanged instead of failing the read.
            if (record.SourceProjectId is { } projectId && record.Job?.State == "completed" && record.ProjectId is null)
            {
                try { await RequireCurrentBaseline(record, projects.Find(projectId) ?? throw new InvalidDataException("CONTEXT_STALE"), token); record.LocalSourceChanged = false; }
                catch (InvalidDataException) { record.LocalSourceChanged = true; }
            }
            return View(record);
        }
        finally { gate.Release(); }
    }

    public async Task<IReadOnlyList<AiCadDesignSummary>> ListAsync(CancellationToken token)
    {
        await gate.WaitAsync(token);
        try
        {
            // The guest scope has no stored designs.
            if (Account == "guest") return [];
            // Failure counters and the notice account are reset for every listing.
            requestAccount = Account;var account = requestAccount;listNoticeAccount=account;unavailableRecords=0;recoveryUnavailable=false;
            // Recovery failures that are record, HTTP or non-caller cancellations (while the
            // account is unchanged) only set recoveryUnavailable, and the listing continues.
            try { if (Enabled) { await RecoverActiveDesign(token); await RecoverServerTasks(token); } }
            catch (Exception exception) when (CadDataFailure.IsRecordFailure(exception) || exception is HttpRequestException || (exception is OperationCanceledException && !token.IsCancellationRequested && account == Account))
            { token.ThrowIfCancellationRequested(); CheckFileOwner(account); recoveryUnavailable = true; AiCadLog.Warning("[Unified CAD] 活动项目暂不可读取 {Diagnostic}", CadDataFailure.Diagnostic(exception)); }
            token.ThrowIfCancellationRequested(); CheckFileOwner(account);
            var directory = RootFor(account);
            // A missing root gives an empty list; a root that is a file fails with an IOException.
            try { if ((File.GetAttributes(directory) & FileAttributes.Directory) == 0) throw new IOException("WORKSPACE_STORAGE_NOT_DIRECTORY"); }
            catch (DirectoryNotFoundException) { return []; }
            catch (FileNotFoundException) { return []; }
            var result = new List<AiCadDesignSummary>();
            foreach (var path in Directory.EnumerateFiles(directory, "ops-*.json"))
            {
                token.ThrowIfCancellationRequested(); CheckFileOwner(account);
                try
                {
                    // Summary loads skip parsing the baseline, so listing does not read every
                    // project snapshot.
                    var record = await Load(Path.GetFileNameWithoutExtension(path), token, false);
                    var view = View(record);
                    result.Add(new(
                        view.DesignId,
                        view.Title,
                        view.Stage,
                        view.UpdatedAt,
                        ThumbnailUrl: null,
                        view.ProjectId,
                        null));
                }
                catch (Exception exception) when (CadDataFailure.IsRecordFailure(exception))
                {
                    token.ThrowIfCancellationRequested(); CheckFileOwner(account);
                    unavailableRecords++; var label = Path.GetFileNameWithoutExtension(path);
                    // A file name that is not a valid id is logged as its SHA-256 hex, so the raw
                    // name is not written to the log.
                    if (!Regex.IsMatch(label, "^ops-[a-f0-9]{32}$")) label = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(label)));
                    AiCadLog.Warning("[Unified CAD] 记录不可用 id={RecordId} {Diagnostic}", label, CadDataFailure.Diagnostic(exception));
                }
            }
            token.ThrowIfCancellationRequested(); CheckFileOwner(account);
            // Newest designs first.
            return result.OrderByDescending(x => x.UpdatedAt).ToArray();
        }
        finally { gate.Release(); }
    }

    public async Task ResendAsync(string id, CancellationToken token)
    {
        await gate.WaitAsync(token);
        // Resending allows submission, so a command the cloud never saw is submitted again; the
        // built view is not returned.
        try { requestAccount = Account; var record = await Load(id, token); await Deliver(record, true, token); View(record); }
        finally { gate.Release(); }
    }

    public async Task<CadProjectSnapshot?> CandidateAsync(string id, int version, CancellationToken token)
    {
        await gate.WaitAsync(token);
        // Returns null rather than throwing when the full source baseline is not on this device.
        try { requestAccount = Account; var record = await Load(id, token); return record.RemoteBaselineMissing ? null : await Candidate(record, version, token); }
        finally { gate.Release(); }
    }

    private async Task<CadProjectSnapshot> Candidate(Record record, int version, CancellationToken token)
    {
        if (record.RemoteBaselineMissing) throw new InvalidOperationException("请在保留原工程的设备继续此设计，完整源工程尚未同步。");
        // Exactly one visible generation must carry the requested version; none means the
        // candidate is not ready.
        var generation = VisibleGenerations(record).SingleOrDefault(g => g.Version == version) ?? throw new InvalidOperationException("候选尚未完成。");
        var job = generation.Job;
        var manifest = job.Manifest!.Value;var executionGraph = VerifiedExecutionGraph(generation.Request, generation.Intent, job);
        // The cache file is keyed by job id, so every job builds its candidate only once.
        var cache = PathFor(record.Id, record.Account) + ".candidate-" + job.Id.ToString("N") + ".selritia";
        if (File.Exists(cache))
        {
            await using var cachedSource = File.OpenRead(cache);
            var cached = await CadProjectSerializer.LoadSnapshotAsync(cachedSource, token);
            Check(record);
            // A cached candidate must match the baseline project and the job's input hash; a
            // mismatch throws rather than rebuilding.
            if (cached.Document.ProjectId != record.BaselineProjectId || SourceExecutionHash(cached.Document) != job.InputHash) throw new InvalidDataException("CANDIDATE_CACHE_MISMATCH");
            return cached with { Document = RefreshManifest(cached.Document, manifest) };
        }
        var artifacts = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // Only STL artifacts are downloaded, keyed by their "file" name, and the account is
        // checked after each download.
        foreach (var artifact in manifest.GetProperty("artifacts").EnumerateArray().Where(a => a.GetProperty("format").GetString() == "stl"))
        {
            artifacts.Add(artifact.GetProperty("file").GetString()!, await gateway.DownloadAsync(job.Id, artifact, token));
            Check(record);
        }
        // Native Python execution graphs and operation graphs use different importers over the
        // same frozen baseline document.
        var document = CadPythonSource.IsNative(executionGraph) ? CadPythonBuildImporter.Apply(record.Baseline.Document, CadPythonSource.Read(executionGraph), manifest, artifacts, job.Id) : CadOperationsBuildImporter.Apply(record.Baseline.Document, executionGraph, manifest, artifacts, confirmedStructureChange: true, featurePlan: null);
        // The candidate revision is the baseline revision plus one; checked throws on overflow
        // instead of wrapping.
        var result = record.Baseline with { Document = document with { Revision = checked(record.Baseline.Document.Revision + 1) } };
        if (record.FrozenPrinter?.BuildSpace is { } build) result = result with
        {
            AuthoringContext = result.AuthoringContext with { ReferenceWorkspace = AiCadBuildSpaces.Workspace(build) }
        };
        // The operations source is tagged with the cloud job id, which links the candidate back to
        // its job.
        if (result.Document.OperationsSource is { } remoteSource)
            result = result with { Document = result.Document with { OperationsSource = remoteSource with { CloudJobId = job.Id, CloudServiceId = "ai-cad-server-cn" } } };
        await SaveSnapshot(record, cache, result, token);
        return result;
    }

    /// <summary>
    /// The local project must match both the stored baseline identity (id, revision, hash) and the
    /// stored baseline's storage form; either mismatch throws.
    /// </summary>
    private async Task RequireCurrentBaseline(Record record, AiCadLocalProject project, CancellationToken token)
    {
        var current = await projects.ReadSnapshotAsync(project, token);
        Check(record);
        CadEnhancedExecution.RequireBaseline(current.Document, new(record.BaselineProjectId, record.BaselineRevision, record.BaselineHash));
        if (!CadProjectSerializer.AreStorageEquivalent(record.Baseline, current)) throw new InvalidDataException("CONTEXT_STALE");
    }
}
