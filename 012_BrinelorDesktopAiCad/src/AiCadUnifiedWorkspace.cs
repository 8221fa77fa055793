/*
 * Builds the HTTP pipeline and gateway that the CAD workspace uses to reach the unified design
 * service, and reconciles the account's single remote active design with design records kept as
 * JSON files under the account root. The public and internal constructors all chain into one
 * private constructor, which wraps the transport, attaches authentication and creates two
 * HttpClients over one shared handler. Recovery reads capabilities and the active design, then
 * either reuses a matching local record or builds a new Record from the remote session, job,
 * interaction and task. Ending a design saves an end command id and expected version before
 * sending it, so a later call or RecoverEnd can replay the same command. Public entry points set
 * requestAccount, and the gateway's token callback throws once it no longer matches Account.
 */
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using Brinelor.Desktop.AiCad.Models;
using TorviNia.AiClient;
using TorviNia.AiClient.Unified;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Printing;
using TorviNia.Core.Services;
using TorviNia.HostContracts;
using SkiaSharp;

namespace Brinelor.Desktop.AiCad;

/// <summary>统一 CAD 的幂等会话、文件转交和多代版本客户端。</summary>
public sealed partial class AiCadUnifiedWorkspace : IDisposable
{
    /// <summary>
    /// Allows one holder at a time; EndDesignAsync holds it for its whole body and releases it in
    /// finally.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Dictionary<string, AiCadOutboxItem> pendingViews = new(StringComparer.Ordinal);
    /// <summary>
    /// Paired with activeDesignId: ActiveDesignId exposes the id only while this equals the current
    /// Account, so a stale id stays hidden after an account switch.
    /// </summary>
    private string? activeAccount;
    private string? activeDesignId;
    /// <summary>
    /// Set to requestAccount when recovery starts; together with activeLookupComplete it forms
    /// ActiveDesignVerified.
    /// </summary>
    private string? activeLookupAccount;
    private bool activeLookupComplete;
    private readonly AiCadProjectStore projects;
    private readonly HttpClient http;
    private readonly HttpClient fileHttp;
    private readonly CadUnifiedGateway gateway;
    private readonly CadOssDownloader ossDownloads;
    private readonly IDesktopAiCadHost host;
    private readonly bool allowLocalDevelopment;
    private readonly AiCadAuthenticationState authentication;
    private readonly Func<CadDesignPrinter?> printerProvider;
    private readonly Func<CadBuildSpace?> buildSpaceProvider;
    /// <summary>
    /// Account captured by the running operation; the gateway's token callback compares it with
    /// Account before every token fetch.
    /// </summary>
    private string? requestAccount;
    /// <summary>
    /// These three fields feed ListNotice, which reports them only while listNoticeAccount equals
    /// the current Account.
    /// </summary>
    private string? listNoticeAccount;
    private int unavailableRecords;
    private bool recoveryUnavailable;

    /// <summary>
    /// Passes a null handler, so the private constructor builds its own default handler, and passes
    /// the printer context's delegates through.
    /// </summary>
    public AiCadUnifiedWorkspace(
        DesktopAiCadOptions options,
        AiCadProjectStore projects,
        IDesktopAiCadHost host,
        DesktopAiCadPrinterContext printers)
        : this(options, projects, host, null, printers.CurrentPrinter, printers.CurrentBuildSpace) { }

    /// <summary>
    /// Enables OSS object downloads; the internal constructor is the variant that disables them.
    /// </summary>
    public AiCadUnifiedWorkspace(
        DesktopAiCadOptions options,
        AiCadProjectStore projects,
        IDesktopAiCadHost host,
        HttpMessageHandler? handler,
        Func<CadDesignPrinter?>? printerProvider = null,
        Func<CadBuildSpace?>? buildSpaceProvider = null)
        : this(options, projects, host, handler, printerProvider, buildSpaceProvider, true) { }

    private AiCadUnifiedWorkspace(
        DesktopAiCadOptions options,
        AiCadProjectStore projects,
        IDesktopAiCadHost host,
        HttpMessageHandler? handler,
        Func<CadDesignPrinter?>? printerProvider,
        Func<CadBuildSpace?>? buildSpaceProvider,
        bool objectDownloads)
    {
        this.host = host;
        // With no injected handler, redirects are not followed automatically.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false };
        allowLocalDevelopment = options.AllowUnifiedLocalDevelopment;
        this.printerProvider = printerProvider ?? (() => null);
        this.buildSpaceProvider = buildSpaceProvider ?? (() => null);
        this.projects = projects; Enabled = options.UnifiedBaseAddress is not null;
        // The closure reads Account and the host token at call time rather than capturing them
        // now.
        authentication = new AiCadAuthenticationState(() => (Account, host.CurrentAccessToken));
        authentication.Required += () => AuthenticationRequired?.Invoke(this, EventArgs.Empty);
        // The host wraps the transport only outside local development, and the authentication
        // wrapper is added afterwards, so it sits outside the host wrapper.
        if (!allowLocalDevelopment) handler = host.WrapTransport(handler);
        handler = authentication.Wrap(handler, UsesSharedAuthentication);
        http = new HttpClient(handler) { BaseAddress = options.UnifiedBaseAddress, Timeout = TimeSpan.FromSeconds(30) };
        // disposeHandler is false, so disposing fileHttp leaves the handler it shares with http
        // intact; it also uses a three-minute timeout, while control calls on http get thirty
        // seconds.
        fileHttp = new HttpClient(handler, disposeHandler: false)
        { BaseAddress = options.UnifiedBaseAddress, Timeout = TimeSpan.FromMinutes(3) };
        // OSS downloads are object content, never Unified protocol traffic.
        // Global Cloud owns this optimization; other modes keep the control-plane byte stream.
        if (objectDownloads && !allowLocalDevelopment) ossDownloads = new((result, bytes, attempt) => AiCadLog.Information("CAD OSS download {Result} bytes={Bytes} attempt={Attempt}", result, bytes, attempt));
        gateway = new(http, cancellation =>
        {
            // Stops a request started under one account from fetching a token after the user has
            // switched accounts.
            if (requestAccount != Account) throw new OperationCanceledException("账号已切换。");
            return host.GetTokenAsync(cancellation);
        }, fileHttp, designDefaults: true, allowLocalDevelopment: options.AllowUnifiedLocalDevelopment,
            authorizedSend: allowLocalDevelopment ? null : SharedAuthorizedSend, ossDownloads: ossDownloads);
    }

    /// <summary>
    /// Takes the host from the project store and passes false, so no OSS downloader is created.
    /// </summary>
    internal AiCadUnifiedWorkspace(
        DesktopAiCadOptions options,
        AiCadProjectStore projects,
        HttpMessageHandler? handler,
        Func<CadDesignPrinter?>? printerProvider = null,
        Func<CadBuildSpace?>? buildSpaceProvider = null)
        : this(options, projects, projects.Host, handler, printerProvider, buildSpaceProvider, false) { }

    internal IDesktopAiCadHost Host => host;
    private CadDesignPrinter? CurrentPrinter() => printerProvider();

    /// <summary>
    /// Copies the current printer but overwrites SafetyPolicy and BuildSpace from the record's
    /// checked printer, or its frozen printer if none was checked, so comparisons against the
    /// record depend only on the remaining fields. With neither stored, both become null.
    /// </summary>
    private CadDesignPrinter? CurrentPrinter(Record record)
    {
        var printer = CurrentPrinter();
        if (printer is null) return null;
        // SafetyPolicy is a concrete checked fact, not publicly writable. Only the create-time
        // on-computer alias may be enriched; a later different current policy must reject.
        return printer with
        {
            SafetyPolicy = (record.CheckedPrinter ?? record.FrozenPrinter)?.SafetyPolicy,
            BuildSpace = (record.CheckedPrinter ?? record.FrozenPrinter)?.BuildSpace
        };
    }

    /// <summary>
    /// True when the stored printer (checked, else frozen) differs from the enriched current
    /// printer; no current printer means null, which differs from any stored printer.
    /// </summary>
    private bool PrinterChanged(Record record) => (record.CheckedPrinter ?? record.FrozenPrinter) != CurrentPrinter(record);

    /// <summary>
    /// Unlike PrinterChanged, this compares only against FrozenPrinter, ignoring any later checked
    /// printer.
    /// </summary>
    private void RequirePlanPrinter(Record record)
    {
        if (record.FrozenPrinter != CurrentPrinter(record))
            throw new InvalidOperationException("打印机已变化，请切回方案使用的设备，或按新设备另建设计。");
    }

    private static void RequireCandidateRegion(CadProjectSnapshot snapshot, CadDesignPrinter printer) =>
        CadPrinterContext.RequireRegion(snapshot.Document, printer);

    public bool Enabled { get; }
    public bool LoginRequired => authentication.IsRequired;
    public event EventHandler? AuthenticationRequired;
    internal bool TryBeginAuthenticationRecovery() => authentication.TryBeginRecovery();
    /// <summary>
    /// Null yields false, because the null-conditional result is compared with true.
    /// </summary>
    public bool Owns(string? id) => id?.StartsWith("ops-", StringComparison.Ordinal) == true;
    // Capability is set only after an exact active-design interpretation. UI that asks about
    // replacing the active design must not accept a stale or account-mismatched no-op.
    public bool ActiveDesignVerified => activeLookupAccount == Account && activeLookupComplete;
    public string? ActiveDesignId => activeAccount == Account ? activeDesignId : null;

    /// <summary>
    /// Returns the local Record for the account's remote active design, creating and saving one
    /// when no matching local record exists, or null when there is no active design or the service
    /// lacks the singleActiveDesign capability.
    /// </summary>
    private async Task<Record?> RecoverActiveDesign(CancellationToken token)
    {
        // Both values are reset before the first await, so ActiveDesignVerified stays false during
        // the lookup and after any exception.
        activeLookupAccount = requestAccount;
        activeLookupComplete = false;
        var capability = await gateway.CapabilitiesAsync(token);
        CheckFileOwner(requestAccount);
        // Leaves activeLookupComplete false, so the UI cannot treat a missing capability as a
        // confirmed absence.
        if (!capability.TryGetProperty("singleActiveDesign", out var single) || single.ValueKind != JsonValueKind.True) return null;
        var recovery = await gateway.ActiveDesignAsync(token); CheckFileOwner(requestAccount);
        var active = recovery.Active;
        if (active is null)
        {
            // The active lookup itself is the negative cross-endpoint fact. A job-only
            // completed test or stale failure remains recoverable, but it must not replay
            // an ordinary design turn after its prompt has ended.
            activeAccount = Account;
            activeDesignId = null;
            activeLookupComplete = true;
            return null;
        }
        // The returned session and job must be the ones the active summary names; any mix of
        // endpoints is rejected instead of merged.
        if (recovery.Session?.Id != active.SessionId ||
            recovery.Job?.Id != active.CurrentJobId) throw new InvalidDataException("DESIGN_RECOVERY_MISMATCH");
        // Ids use the Guid "N" format, 32 hex digits with no hyphens, so the same session always
        // maps to the same local file name.
        activeAccount = Account; activeDesignId = "ops-" + active.SessionId.ToString("N");
        // A remote failed/cancelled candidate belongs to no editor; forgetting a stale local candidate
        // would recreate the old phantom-job dead end.
        var recoveredId = activeDesignId;
        // Creating the directory first keeps EnumerateFiles from failing for an account with no
        // records yet.
        Directory.CreateDirectory(RootFor(requestAccount));
        foreach (var path in Directory.EnumerateFiles(RootFor(requestAccount), "ops-*.json"))
        {
            Record? scanned;
            try { scanned = JsonSerializer.Deserialize<Record>(await File.ReadAllBytesAsync(path, token), Json); }
            catch (Exception ex) when (CadDataFailure.IsRecordFailure(ex))
            {
                token.ThrowIfCancellationRequested(); CheckFileOwner(requestAccount);
                // The local design record is supplementary task state, separate from the user's
                // saved .selritia project. Skip only that bad record while preserving it for
                // diagnosis and continuing account-wide recovery for other local work.
                AiCadLog.Warning("[Unified CAD] 恢复扫描记录不可用 id={RecordId} {Diagnostic}", Path.GetFileNameWithoutExtension(path), CadDataFailure.Diagnostic(ex));
                continue;
            }
            token.ThrowIfCancellationRequested(); CheckFileOwner(requestAccount);
            // Only a record for the same remote session can resume it; all others are skipped.
            if (scanned?.Session?.Id != active.SessionId) continue;
            var existing = await Load(scanned.Id, token, false);
            // A local candidate that failed while the remote job completed is superseded;
            // recovery continues under the completed job's id.
            if (existing.Job?.State is "failed" or "cancelled" && existing.Job.Id != active.CurrentJobId && existing.PendingCommand is null &&
                existing.ProjectId is null && !existing.Ended && recovery.Job is { State: "completed" } completed && completed.Manifest is not null &&
                recovery.JobRequest is { } completedRequest && CadPythonSource.IsNative(completedRequest.Graph))
            {
                // Switches the id for the record created below and keeps scanning instead of
                // returning the stale failed record.
                recoveredId = "ops-" + completed.Id.ToString("N");
                continue;
            }
            // Do not resurrect saved versions from either the initial baseline or an earlier
            // saved branch. The remote active run remains visible and may be saved once.
            if (existing.SavedAt is not null && existing.Job?.Id != active.CurrentJobId &&
                recovery.JobRequest?.BaseJobId is not null && active.CurrentJobId is { } currentJob)
                recoveredId = "ops-" + currentJob.ToString("N");
            else
            {
                // The matched record takes the remote version, is saved and becomes the active
                // design.
                existing.ActiveVersion = active.Version;
                if (existing.RemoteBaselineMissing && CanRecoverStandaloneNativeDraft(existing))
                    existing.RemoteBaselineMissing = false;
                await Save(existing, token); activeAccount = Account; activeDesignId = existing.Id; activeLookupComplete = true; return existing;
            }
        }
        // Falls back to a default prompt when the service returns no user messages; a 30-character
        // prompt gives a title of its first 24 UTF-16 code units.
        var prompt = recovery.UserMessages?.FirstOrDefault() ?? "继续当前设计";
        var record = new Record
        {
            Id = recoveredId, Account = requestAccount, Original = prompt,
            Title = prompt.Length > 24 ? prompt[..24] : prompt,
            Session = recovery.Session, Job = recovery.Job, JobRequest = recovery.JobRequest,
            ActiveVersion = active.Version, FrozenPrinter = recovery.Printer,
            CandidateVersion = recovery.Job is null ? 0 : 1, Capabilities = capability.Clone()
        };
        // A stale unrelated local draft with the same deterministic id must never overwrite account recovery.
        if (File.Exists(PathFor(record.Id, record.Account))) throw new InvalidDataException("DESIGN_RECOVERY_LOCAL_RECORD_UNAVAILABLE");
        // Preserve the confirmed design interaction as the latest optimistic assistant turn.
        // Project rows are persisted separately, so this cannot append a duplicate user bubble.
        if (recovery.InteractionId is { } confirmedId)
        {
            // The interaction is kept only when there is no job or it drafted the current job.
            var confirmed = await gateway.InteractionAsync(confirmedId, token); Check(record);
            if (record.Job is null || record.Job.Id == confirmed.DraftJobId) record.Interaction = confirmed;
        }
        if (UsesTaskApi(record) && record.Interaction is { } confirmedTask &&
            (record.Job is null || record.Job.Id == confirmedTask.DraftJobId))
        {
            // The task must echo the same task, session and interaction ids before its session,
            // job and request replace the ones from the active lookup.
            var task = await gateway.TaskAsync(confirmedTask.Id, token); Check(record);
            if (task.TaskId != confirmedTask.Id || task.Session.Id != active.SessionId || task.Interaction.Id != confirmedTask.Id)
                throw new InvalidDataException("ACTIVE_TASK_RECOVERY_MISMATCH");
            record.TaskId = confirmedTask.Id; record.Session = task.Session; record.Interaction = task.Interaction; record.Job = task.Job; record.JobRequest = task.JobRequest;
        }
        // Messages are stamped with the recovery time, not with when they were originally sent.
        foreach (var text in recovery.UserMessages ?? [])
            record.Messages.Add(new AiCadMessage(AiCadMessageRole.User, text, DateTimeOffset.UtcNow));
        // The assistant reply is added only when it is non-empty and belongs to the current job.
        if (record.Interaction?.Reply is { Length: > 0 } reply && (record.Job is null || record.Job.Id == record.Interaction.DraftJobId))
            record.Messages.Add(new AiCadMessage(AiCadMessageRole.Ai, reply, DateTimeOffset.UtcNow, record.Interaction.Id.ToString("D")));
        if (recovery.Context is { } context)
        {
            record.BaselineProjectId = context.ProjectId; record.BaselineRevision = context.Revision;
            record.BaselineHash = context.ContentHash; record.SourceJobId = context.SourceJobId;
            // A new session does not own the candidate a second tab is editing. A projectless
            // remote design re-submits its source graph; the matching .selritia is still saved below.
            record.RemoteBaselineMissing = true;
            // Marking the source as changed makes the recovered design carry its source context
            // forward instead of relying on a remote baseline.
            record.TaskSourceContext = context; record.LocalSourceChanged = true;
        }
        else if (recovery.JobRequest?.BaseJobId is not null)
            record.RemoteBaselineMissing = !CanRecoverStandaloneNativeDraft(record);
        await Save(record, token); activeAccount = Account; activeDesignId = record.Id; activeLookupComplete = true; return record;
    }

    /// <summary>
    /// Accepts only a completed job with a manifest and request, no source context or project, an
    /// unchanged local source, a native graph, and a manifest source_hash equal to job.InputHash
    /// that also equals the hash recomputed from the graph; a graph that fails to read gives false.
    /// </summary>
    private static bool CanRecoverStandaloneNativeDraft(Record record)
    {
        if (record.TaskSourceContext is not null || record.SourceProjectId is not null ||
            record.LocalSourceChanged || record.Job is not { State: "completed" } job ||
            job.Manifest is not { } manifest || record.JobRequest is not { } request) return false;
        var graph = VerifiedExecutionGraph(request, record.Interaction?.DesignIntent, job);
        if (!CadPythonSource.IsNative(graph) ||
            !manifest.TryGetProperty("source_hash", out var source) ||
            source.ValueKind != JsonValueKind.String ||
            source.GetString() != job.InputHash) return false;
        try { return CadPythonSource.Read(graph).InputHash() == job.InputHash; }
        catch (InvalidDataException) { return false; }
    }

    /// <summary>
    /// Uploads the baseline source once so the pending message's context can name a server file id;
    /// it does nothing when that id is already set or the designSourceRecovery capability is
    /// absent.
    /// </summary>
    private async Task PrepareRecoverySource(Record record, CancellationToken token)
    {
        var context = record.PendingMessage?.Context;
        if (context is null || context.SourceFileId is not null) return;
        if (record.Capabilities is not { } capability ||
            !capability.TryGetProperty("designSourceRecovery", out var recovery) ||
            recovery.ValueKind != JsonValueKind.True) return;
        var transfers = await ReadTransfers(record.Account, token);
        // A saved upload id reuses its recorded transfer, so a retry does not start a second
        // upload.
        var transfer = record.BaselineUpload is { } upload
            ? transfers.SingleOrDefault(t => t.Request.UploadId == upload) : null;
        if (transfer is null)
        {
            var sourceHead = record.Baseline.Document.CadQuery?.CloudHead ?? record.Baseline.Document.OperationsSource?.CloudHead;
            // The source must carry a cloud head for the same project with a revision to upload
            // against.
            if (sourceHead?.HeadRevisionId is not { } revision || sourceHead.Id != context.ProjectId)
                throw new InvalidDataException("原工程缺少可恢复的源版本，请先保存原工程。");
            await using var stream = new MemoryStream();
            await CadProjectSerializer.SaveSourceAsync(record.Baseline, stream, token); Check(record);
            var bytes = stream.ToArray();
            var uploadId = record.BaselineUpload ?? Guid.NewGuid();
            // The upload id is saved before the bytes and transfer are written; if they are lost,
            // the next attempt recreates them under the same id.
            record.BaselineUpload = uploadId; await Save(record, token);
            transfer = new() { Account = record.Account, LocalProject = record.Id, RecoverySourceOnly = true,
                Baseline = new CadCloudFileHead(context.ProjectId, 1, null, null),
                Request = new(uploadId, context.ProjectId, revision, sourceHead.Version, "design-source.selritia", bytes.LongLength,
                    CadCanonicalJson.ResourceHash(bytes)) };
            await WritePrivate(record.Account, TransferPath(record.Account, uploadId) + ".selritia", bytes, token);
            await SaveTransfer(transfer, token);
        }
        // The delivered file id is written into the pending message context and saved, which makes
        // the early return above apply on later calls.
        var delivered = await DeliverFile(transfer, token); Check(record);
        record.PendingMessage = record.PendingMessage! with { Context = context with { SourceFileId = delivered.Id } };
        await Save(record, token);
    }

    public async Task EndDesignAsync(string id, CancellationToken token)
    {
        await gate.WaitAsync(token);
        try
        {
            // Calling this for an already ended record returns without contacting the service.
            requestAccount = Account; var record = await Load(id, token, true);
            if (record.Ended) return;
            // An in-flight command blocks ending unless source preparation was rejected, because
            // then that command cannot complete.
            if (record.PendingCommand is not null && record.SourcePreparationRejection is null)
                throw new InvalidOperationException("正在连接当前设计，请稍后再试。");
            if (record.EndCommand is null)
            {
                // End the remote prompt first. Remote no longer recognizes an open prompt or its
                // unpublished candidate, so it no longer recoverable.
                var ready = await gateway.ActiveDesignAsync(token); Check(record);
                // A rejected source preparation with no remote active design can only be ended
                // locally.
                if (ready.Active is null && record.SourcePreparationRejection is not null)
                {
                    record.Ended = true; record.Updated = DateTimeOffset.UtcNow;
                    await Save(record, token); return;
                }
                if (ready.Active?.SessionId != record.Session?.Id) throw new InvalidOperationException("当前设计已变化，请返回项目页刷新。");
                // The command id and expected version are saved before sending, so a retry after
                // an uncertain failure resends the same command.
                record.EndCommand = Guid.NewGuid(); record.EndVersion = ready.Active!.Version;
                await Save(record, token);
            }
            CadActiveDesign ended;
            try
            {
                ended = await gateway.EndDesignAsync(record.Session!.Id, record.EndCommand.Value,
                    new(record.EndVersion), token); Check(record);
            }
            catch (CadUnifiedException ex) when (
                ex.Code is "DESIGN_VERSION_CONFLICT" or "DESIGN_IN_PROGRESS" or "ACTIVE_DESIGN_NOT_FOUND")
            {
                record.EndCommand = null; await Save(record, token); throw;
            }
            // The response must name this session in the ended state before the record is marked
            // ended and the active id cleared.
            if (ended.SessionId != record.Session.Id || ended.State != "ended") throw new InvalidDataException("DESIGN_END_RESPONSE_MISMATCH");
            record.Ended = true; record.Updated = DateTimeOffset.UtcNow; await Save(record, token); activeDesignId = null;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Replays a saved end command by id and sets Ended on the record; it does not save the record
    /// itself.
    /// </summary>
    private async Task RecoverEnd(Record record, CancellationToken token)
    {
        if (record.EndCommand is not { } command || record.Ended) return;
        try
        {
            var ended = await gateway.CommandAsync<CadActiveDesign>("end_design", command, token); Check(record);
            if (ended.SessionId != record.Session?.Id || ended.State != "ended") throw new InvalidDataException("DESIGN_END_RESPONSE_MISMATCH");
            record.Ended = true; record.Updated = DateTimeOffset.UtcNow;
        }
        catch (CadUnifiedException ex) when (ex.Status == (int)HttpStatusCode.NotFound)
        {
            // Older services did not return the terminal session. The cooperative local command
            // stays pending as the outcome-uncertain marker instead of pretending termination.
        }
    }

    /// <summary>
    /// Lists completed generations that have a manifest, plus the current completed job as version
    /// max(1, CandidateVersion), so a CandidateVersion of 0 still shows as version 1.
    /// </summary>
    private static PreviousGeneration[] VisibleGenerations(Record record)
    {
        var generations = record.PreviousGenerations
            .Where(g => g.Job is { State: "completed", Manifest: not null }).ToList();
        if (record.Job is { State: "completed", Manifest: not null } current &&
            record.JobRequest is { } request)
            generations.Add(new(current, request, Math.Max(1, record.CandidateVersion), record.Rejected,
                record.Interaction?.DesignIntent));
        // DistinctBy keeps the first entry for a job id, so an earlier generation wins over the
        // current-job entry; the result is ordered by version.
        return [.. generations.DistinctBy(g => g.Job.Id).OrderBy(g => g.Version)];
    }

    /// <summary>
    /// Gives null for any other account; a recovery failure takes precedence over the count of
    /// unavailable records.
    /// </summary>
    public string? ListNotice => listNoticeAccount == Account
        ? recoveryUnavailable ? "暂时无法核对当前设计，请稍后刷新。已保存的本机工程仍可打开。"
            : unavailableRecords > 0 ? "部分设计记录暂不可用，原文件已保留。其他工程仍可打开。" : null
        : null;
}
