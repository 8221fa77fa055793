/*
 * Sends parameter edits and version checks for CAD documents to a cloud gateway and turns the
 * finished jobs into new CadDocument values, returning copies instead of changing the baseline.
 * Every gated operation freezes the host's current account in requestAccount, and RequireAccount
 * after each await aborts with OperationCanceledException once the account scope has changed.
 * Rebuilds and client receipts are driven by JSON records under the app data directory, filed per
 * account and named by hashes of their inputs. Each command GUID is written to disk before it is
 * sent, so a retry first asks the server for that command's result and resends the same command
 * only on 404. One SemaphoreSlim lets only one gated operation run at a time.
 */
using System.Text.Json;
using TorviNia.AiClient.Unified;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Importing;
using TorviNia.Core.Ai;
using TorviNia.Core.Models;
using TorviNia.Core.Services;

namespace Brinelor.Desktop.AiCad;

/// <summary>
/// 国内桌面参数重建。本地文件、唯一命令和账号工作区历史组成完整交付记录。
/// 原工程永不因失败而改变；服务器 404 只触发原语义恢复，其他凭证/传输错误保持未提交。
/// </summary>
public sealed class CadOperationsRebuilder : IDisposable
{
    /// <summary>
    /// Web defaults give camel-cased property names and case-insensitive reading; every record file
    /// here is written and read with these options, which is why older receipts are told apart by a
    /// lower-case "account" property.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;
    private readonly CadUnifiedGateway gateway;
    /// <summary>
    /// Stays null when built through the internal constructor or when local development is allowed;
    /// Dispose uses a null-conditional call for that reason.
    /// </summary>
    private readonly CadOssDownloader ossDownloads;
    /// <summary>
    /// Account captured at the start of the running gated operation; the gateway's token callback
    /// and SharedAuthorizedSend compare it with the live account, so no token or request is
    /// produced for a different account than the one the operation began under.
    /// </summary>
    private string? requestAccount;
    private readonly IDesktopAiCadHost host;
    /// <summary>
    /// Written only by LegacyQuotaTextAsync and read together with legacyAccount, so a positive
    /// result is reported only to the account the check ran for.
    /// </summary>
    private bool legacyEnabled;
    private string? legacyAccount;
    /// <summary>
    /// Allows a single holder: every server call and record write in this class happens while this
    /// is held, and requestAccount is only reassigned inside it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// Public path: redirects are not followed, and an object downloader is created unless local
    /// development is allowed.
    /// </summary>
    public CadOperationsRebuilder(DesktopAiCadOptions options, IDesktopAiCadHost host) : this(options, host,
        new HttpClientHandler { AllowAutoRedirect = false }, true) { }

    /// <summary>
    /// Takes a caller-supplied handler and passes false for object downloads, so the gateway is
    /// given no downloader from this class.
    /// </summary>
    internal CadOperationsRebuilder(DesktopAiCadOptions options, IDesktopAiCadHost host, HttpMessageHandler handler) : this(options, host, handler, false) { }

    private CadOperationsRebuilder(DesktopAiCadOptions options, IDesktopAiCadHost host, HttpMessageHandler handler, bool objectDownloads)
    {
        this.host = host;
        // Without a base address the instance is disabled, and most entry points refuse or return
        // early instead of calling the server.
        Enabled = options.UnifiedBaseAddress != null;
        // Outside local development the host wraps the handler, so requests pass through the
        // host's transport.
        if (!options.AllowUnifiedLocalDevelopment) handler = host.WrapTransport(handler);
        http = new HttpClient(handler)
        {
            BaseAddress = options.UnifiedBaseAddress,
            Timeout = TimeSpan.FromSeconds(30)
        };
        if (objectDownloads && !options.AllowUnifiedLocalDevelopment)
            ossDownloads = new CadOssDownloader((result, bytes, attempt) =>
                AiCadLog.Information("CAD OSS rebuild download {Result} bytes={Bytes} attempt={Attempt}",
                    result, bytes, attempt));
        // The gateway is given the token callback, the CadOssDownloader, and, outside local
        // development, SharedAuthorizedSend as its send path.
        gateway = new CadUnifiedGateway(
            http,
            cancellation =>
            {
                // Throwing here means a token is never fetched before a gated method has set
                // requestAccount, nor after the live account has moved away from it.
                RequireAccount(requestAccount ?? throw new OperationCanceledException("缺少冻结账号。"));
                return host.GetTokenAsync(cancellation);
            }, null, true,
            options.AllowUnifiedLocalDevelopment, options.AllowUnifiedLocalDevelopment ? null : SharedAuthorizedSend, ossDownloads);
    }
    public bool Enabled { get; }
    /// <summary>
    /// Read live from the host on each access; methods copy it into a local and compare later reads
    /// against that copy through RequireAccount.
    /// </summary>
    private string Account => host.CurrentAccountScope;

    /// <summary>
    /// 在云端核对当前版本，不重新生成模型；核对通过后只更新模型清单。
    /// </summary>
    public async Task<CadDocument> CheckCurrentAsync(CadDocument baseline, CadDesignPrinter printer, CancellationToken token)
    {
        // Only a validated native CadQuery or operations source can be checked; the chosen source
        // is validated against the whole document before anything is sent.
        if (!Enabled || Account == "guest") throw new InvalidOperationException("请先登录国内账号。");
        if (baseline.CadQuery?.IsNative == true) baseline.CadQuery.Validate(baseline);
        else if (baseline.OperationsSource is not null) baseline.OperationsSource.Validate(baseline);
        else throw new InvalidOperationException("当前工程没有可检查的AI来源。");
        // Native sources take the hash from source_hash in the stored artifact manifest;
        // operations sources use their recorded InputHash. This hash is what the server result
        // must match later.
        var source = (baseline.CadQuery?.IsNative) == true ? baseline.CadQuery.ArtifactManifest!.Value.GetProperty("source_hash").GetString()!
            : baseline.OperationsSource!.InputHash;
        // An operations source counts only when its CloudServiceId is "ai-cad-server-cn"; any
        // other service, or a missing job id, ends the check before the gate is taken.
        Guid job = (baseline.CadQuery?.IsNative == true ? baseline.CadQuery.CloudJobId
            : baseline.OperationsSource?.CloudServiceId == "ai-cad-server-cn"
                ? baseline.OperationsSource.CloudJobId : null)
            ?? throw new InvalidOperationException("当前工程缺少可信云端任务，请打开原工程。");
        string account = Account;
        await gate.WaitAsync(token);
        try
        {
            requestAccount = account;
            RequireAccount(account);
            var request = new CadExplicitCheckRequest(source, printer, "check_current_version");
            // The hex hash's first 16 bytes become the command GUID, so the same account, job,
            // source hash and printer always yield the same command id, and a repeated check
            // reaches the server under that id instead of a new one.
            var commandSeed = CadCanonicalJson.Hash("explicit-check-command", new { account, job, request });
            var command = new Guid(Convert.FromHexString(commandSeed)[..16]);
            var pending = await gateway.CheckCurrentAsync(job, command, request, token);
            RequireAccount(account);
            var deadline = System.Diagnostics.Stopwatch.StartNew();
            // Polls once a second while the check is pending, rendering or queued; after 180
            // seconds it throws IOException, leaving the check running on the server.
            while (pending.State is "pending" or "rendering" or "queued")
            {
                RequireAccount(account);
                if (deadline.Elapsed > TimeSpan.FromSeconds(180))
                    throw new IOException("检查仍在云端进行，可稍后再次查看原检查；不会重新生成模型。");
                await Task.Delay(1000, token);
                pending = await gateway.CurrentCheckAsync(job, token);
            }
            RequireAccount(account);
            // Both the check result and a fresh read of the job must still carry the original
            // source hash, and the job must have a manifest; otherwise the geometry is treated as
            // changed.
            if (pending.SourceHash != source) throw new InvalidDataException("CHECK_GEOMETRY_CHANGED");
            var latest = await gateway.JobAsync(job, token);
            RequireAccount(account);
            if (latest.InputHash != source || latest.Manifest is not { } latestManifest) throw new InvalidDataException("CHECK_GEOMETRY_CHANGED");
            // Only the artifact manifest is replaced, on whichever source the baseline uses, and
            // the copy is validated again before being returned.
            var checked_document = baseline.CadQuery?.IsNative == true
                ? baseline with { CadQuery = baseline.CadQuery with { ArtifactManifest = latestManifest } }
                : baseline with { OperationsSource = baseline.OperationsSource! with { ArtifactManifest = latestManifest } };
            if (checked_document.CadQuery?.IsNative == true)
                checked_document.CadQuery.Validate(checked_document);
            else checked_document.OperationsSource!.Validate(checked_document);
            return checked_document;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Reports false as soon as the host switches account, even though legacyEnabled itself is left
    /// as it was.
    /// </summary>
    public bool LegacyEnabled => legacyEnabled && legacyAccount == Account;

    public async Task<string> LegacyQuotaTextAsync(CadDocument document, CancellationToken token)
    {
        // Native documents skip the legacy admission path: the ordinary quota text is returned,
        // and legacy editing is allowed for any signed-in account on an enabled instance.
        if (document.CadQuery is { IsNative: true })
        {
            string native = await QuotaTextAsync(document, token);
            legacyAccount = Account;
            legacyEnabled = Enabled && Account != "guest";
            return native;
        }
        if (!Enabled || Account == "guest") return "登录后查看剩余额度。";
        string account = Account;
        await gate.WaitAsync(token);
        try
        {
            // Clearing the flag before any server call means every failure or early return below
            // leaves legacy editing off unless the final success line is reached.
            legacyAccount = account;
            legacyEnabled = false;
            requestAccount = account;
            var capabilities = await gateway.CapabilitiesAsync(token);
            RequireAccount(account);
            // The capability flag counts only as a JSON true; a missing property or any other
            // value means the service is closed.
            var capable = capabilities.TryGetProperty("legacyPythonEnabled", out var flag) && flag.ValueKind == JsonValueKind.True;
            var source = document.CadQuery ?? throw new InvalidDataException("LEGACY_SOURCE_INVALID");
            // A stored admission id is looked up directly; otherwise the server is asked to
            // resolve the legacy source from its content.
            var admission = source.CloudAdmissionId is { } id
                ? await gateway.LegacyAdmissionAsync(id, token)
                : await gateway.ResolveLegacyAsync(new(null, source.ToLegacySource()), token);
            RequireAccount(account);
            // Messages are chosen in a fixed order: unverified history first, then a closed
            // service, then a head that no longer matches this document's job and execution hash.
            if (!admission.HistoryVerified)
                return "历史修改次数尚未核实，可查看原工程，暂不能更新模型。";
            if (!capable) return "旧工程更新服务尚未开放，可查看已保存的模型和参数。";
            if (admission.HeadJobId != source.CloudJobId || admission.HeadInputHash != source.ToLegacySource().ExecutionHash())
                return "当前工程已有更新版本，请先打开已保存的最新工程。";
            legacyEnabled = true;
            // Remaining edits are 10 minus charged minus reserved, floored at zero: 7 charged and
            // 2 reserved give 1; 9 charged and 3 reserved give max(0, -2) = 0.
            return admission.IsUnlimited
                ? "本模型参数修改剩余：不限次数"
                : $"本模型参数修改剩余：{Math.Max(0, 10 - admission.ParameterCharged!.Value - admission.ParameterReserved)} 次";
        }
        catch (CadUnifiedException exception)
            when (exception.Code is "LEGACY_SOURCE_NOT_ADMITTED" or "LEGACY_SOURCE_AMBIGUOUS")
        {
            // Admission codes for an unknown or ambiguous source become a view-only message
            // instead of an error.
            legacyEnabled = false;
            return "原工程归属与历史次数尚未核实，可查看模型，暂不能更新。";
        }
        catch (Exception exception) when (CadDataFailure.IsRecordFailure(exception) || exception is HttpRequestException)
        {
            // Record failures and HTTP errors also end with legacy editing off; any other
            // exception, including an account switch, propagates.
            legacyEnabled = false;
            return "暂时无法读取剩余额度，请联网刷新；原工程已保留。";
        }
        finally { gate.Release(); }
    }

    public async Task<CadDocument> RebuildLegacyAsync(
        CadDocument baseline,
        IReadOnlyList<CadQueryParameter> parameters,
        Func<CadDesignPrinter> printerProvider,
        CancellationToken token)
    {
        // Native sources are rebuilt through RebuildAsync with the new parameters written into the
        // native payload; acceptNative false keeps the baseline's cloud head on the result.
        if (baseline.CadQuery is { IsNative: true } native)
            return await RebuildAsync(baseline,
                (native with { Parameters = parameters.ToArray() }).ToNativeSource().Payload(),
                printerProvider, token, null, false);
        if (!Enabled || Account == "guest")
            throw new InvalidOperationException("请先登录国内账号。");
        var source = baseline.CadQuery ?? throw new InvalidDataException("LEGACY_SOURCE_INVALID");
        source.Validate(baseline);
        var candidate = source with { Parameters = parameters.ToArray() };
        candidate.ValidateInputs();
        // The contract hash must stay the same after swapping in the new parameters, so only
        // parameter values may differ from the stored legacy source.
        if (candidate.ToLegacySource().ContractHash() != source.ToLegacySource().ContractHash())
            throw new InvalidDataException("LEGACY_SOURCE_CHANGED");
        string account = Account;
        var baselineHash = TorviNia.Core.Ai.CadEnhancedExecution.ContentHash(baseline);
        // Records are filed under a hash of the owning account, so one account's pending rebuilds
        // are never read while another account is active.
        var root = Path.Combine(host.AppDataDirectory, "CAD", "legacy-rebuild",
            TorviNia.AiServer.Contracts.CadCanonicalJson.Hash("owner", account));
        // The file name hashes project, revision, baseline content and the candidate's execution
        // hash, so repeating the same edit on the same baseline finds and resumes the same record.
        var pendingPath = Path.Combine(root,
            TorviNia.AiServer.Contracts.CadCanonicalJson.Hash("legacy-rebuild", new
            {
                baseline.ProjectId,
                baseline.Revision,
                document = baselineHash,
                execution = candidate.ToLegacySource().ExecutionHash()
            }) + ".json");
        await gate.WaitAsync(token);
        try
        {
            requestAccount = account;
            RequireAccount(account);
            Directory.CreateDirectory(root);
            LegacyPending pending;
            if (File.Exists(pendingPath))
            {
                var bytes = await File.ReadAllBytesAsync(pendingPath, token);
                // A record found on disk is resumed as written; nothing is created or sent anew
                // for it.
                pending = JsonSerializer.Deserialize<LegacyPending>(bytes, Json)
                    ?? throw new InvalidDataException("LEGACY_PENDING_INVALID");
                // A resumed record must match this account, baseline hash, source contract and
                // candidate execution, carry non-empty ids and a verified admission, and any saved
                // job must hold the request's input hash; any mismatch stops the rebuild before a
                // server call.
                if (pending.Request?.Source is null || pending.Admission is null
                    || pending.Project != baseline.ProjectId
                    || pending.RevisionCommand == Guid.Empty || pending.RevisionId == Guid.Empty || pending.HeadCommand == Guid.Empty
                    || pending.Account != account || pending.BaselineHash != baselineHash
                    || pending.Request.Source.ExecutionHash() != candidate.ToLegacySource().ExecutionHash()
                    || pending.Request.Source.ContractHash() != source.ToLegacySource().ContractHash()
                    || !pending.Admission.HistoryVerified
                    || pending.Request.ExpectedInputHash != source.ToLegacySource().ExecutionHash()
                    || pending.Request.BaseJobId != source.CloudJobId
                    || pending.Admission.Id != pending.Request.AdmissionId
                    || pending.Command == Guid.Empty
                    || pending.Request.GenerationIntentId == Guid.Empty
                    || (pending.Job is not null && pending.Job.InputHash != pending.Request.Source.ExecutionHash()))
                    throw new InvalidDataException("LEGACY_PENDING_MISMATCH");
            }
            else
            {
                // A new record is only created once the service is open, the admission history is
                // verified, and the server's head still equals this document's job, execution hash
                // and, when known, model id.
                var capabilities = await gateway.CapabilitiesAsync(token);
                RequireAccount(account);
                if (!capabilities.TryGetProperty("legacyPythonEnabled", out var flag)
                    || flag.ValueKind != JsonValueKind.True)
                    throw new InvalidOperationException("旧工程更新服务尚未开放，原工程保持不变。");
                var admission = source.CloudAdmissionId is { } admissionId
                    ? await gateway.LegacyAdmissionAsync(admissionId, token)
                    : await gateway.ResolveLegacyAsync(new(null, source.ToLegacySource()), token);
                RequireAccount(account);
                if (!admission.HistoryVerified)
                    throw new InvalidOperationException("历史修改次数尚未核实，原工程保持不变。");
                if (admission.HeadJobId != source.CloudJobId
                    || admission.HeadInputHash != source.ToLegacySource().ExecutionHash()
                    || (source.CloudModelId is { } modelId && admission.ModelId != modelId))
                    throw new InvalidDataException("LEGACY_HEAD_CONFLICT");
                // The printer is read once here and frozen into the request; every command,
                // revision and head id is generated now so later retries reuse them.
                pending = new LegacyPending(account, baselineHash, Guid.NewGuid(),
                    new CadLegacyJobRequest(Guid.NewGuid(), admission.Id, source.CloudJobId,
                        admission.HeadInputHash, candidate.ToLegacySource(),
                        printerProvider()), admission, false, null)
                    {
                        Project = baseline.ProjectId,
                        BaselineHead = source.CloudHead,
                        RevisionCommand = Guid.NewGuid(),
                        RevisionId = Guid.NewGuid(),
                        HeadCommand = Guid.NewGuid()
                    };
                // Saving before any job command means a crash after this point resumes with the
                // same command instead of creating a second job.
                await SaveLegacy(pendingPath, pending, token);
            }

            if (pending.Job is null)
            {
                // Dispatched means a create request may already have reached the server, so the
                // command is looked up first.
                if (pending.Dispatched)
                {
                    CadUnifiedJob legacyJob;
                    try
                    {
                        legacyJob = await gateway.CommandAsync<CadUnifiedJob>(
                            "create_legacy_job", pending.Command, token);
                    }
                    catch (CadUnifiedException notFound) when (notFound.Status == 404)
                    {
                        // 原命令尚未建任务：以持久化的同一 Command 和请求重新提交。
                        RequireAccount(account);
                        // Only a 404 for the command leads to a resend, and it uses the persisted
                        // command and request rather than new ones.
                        legacyJob = await gateway.CreateLegacyJobAsync(pending.Command, pending.Request, token);
                    }
                    pending = pending with { Job = legacyJob };
                }
                else
                {
                    // 发送前先写入 Dispatched，崩溃后用同一 Command 只幂等续接/核实原任务。
                    pending = pending with { Dispatched = true };
                    await SaveLegacy(pendingPath, pending, token);
                    pending = pending with
                    {
                        Job = await gateway.CreateLegacyJobAsync(pending.Command, pending.Request, token)
                    };
                }
                // The job is persisted right after it is known, so a later call skips creation and
                // goes straight to polling.
                RequireAccount(account);
                await SaveLegacy(pendingPath, pending, token);
            }
            var started = System.Diagnostics.Stopwatch.StartNew();
            // Polls once a second for up to 210 seconds; each update must still carry the
            // request's execution hash and is saved, so a timed-out call resumes from the last
            // known state.
            while (pending.Job is not null && pending.Job.State is "queued" or "running" or "cancel_requested")
            {
                if (started.Elapsed > TimeSpan.FromSeconds(210))
                    throw new InvalidOperationException("原任务仍在处理，稍后用相同参数继续核对。");
                await Task.Delay(1000, token);
                var latest = await gateway.JobAsync(pending.Job.Id, token);
                RequireAccount(account);
                if (latest.InputHash != pending.Request.Source.ExecutionHash())
                    throw new InvalidDataException("LEGACY_JOB_SOURCE_MISMATCH");
                pending = pending with { Job = latest };
                await SaveLegacy(pendingPath, pending, token);
            }
            // Only a completed job with a manifest continues; any other state ends the call, and
            // the record stays on disk for a later attempt.
            if (pending.Job is not { State: "completed" } || pending.Job.Manifest is not { } manifest)
                throw new InvalidOperationException("重建未完成，原工程保持不变。");
            // The manifest is validated against the request's source and the fixed value passed
            // here before any artifact is downloaded.
            CadLegacyArtifactManifest.Validate(pending.Request.Source, manifest,
                "e4187868aa8927eadd6f536de0c0f30a6617a962fc1635281c8c66156d5a1202");
            var artifacts = manifest.GetProperty("artifacts");
            // Single requires exactly one STL artifact; none or several throws.
            var artifact = artifacts.EnumerateArray().Single(a => a.GetProperty("format").GetString() == "stl");
            var stl = await gateway.DownloadAsync(pending.Job.Id, artifact, token);
            RequireAccount(account);
            // The new document is built from the baseline with the original code and the new
            // parameters, then tied to this admission, model and job.
            var legacyDocument = CadQuerySource.ApplyBuild(baseline, source.Code, parameters, stl, "模型");
            // The manifest is cloned so the stored element no longer depends on the job's
            // JsonDocument.
            legacyDocument = legacyDocument with
            {
                CadQuery = legacyDocument.CadQuery with
                {
                    CloudAdmissionId = pending.Admission.Id,
                    CloudModelId = pending.Admission.ModelId,
                    CloudJobId = pending.Job.Id,
                    ArtifactManifest = manifest.Clone()
                }
            };
            legacyDocument.CadQuery.Validate(legacyDocument);
            var printer = printerProvider();
            // The rebuilt model must fit the printer read at this point; the request's frozen
            // printer is not used for this check.
            CadPrinterContext.RequireRegion(legacyDocument, printer);
            if (pending.AcceptedHead is null)
            {
                var revision = await gateway.CreateRevisionAsync(pending.Project, pending.RevisionCommand,
                    new(pending.RevisionId, pending.Job.Id, pending.BaselineHead?.HeadRevisionId), token);
                RequireAccount(account);
                if (revision.JobId != pending.Job.Id || revision.Id != pending.RevisionId
                    || revision.SourceHash != pending.Job.InputHash)
                    throw new InvalidDataException("LEGACY_REVISION_RESPONSE_MISMATCH");
                // The head is advanced from the baseline head's version, or 1 when there is none,
                // and must come back one higher: a baseline at version 3 must return version 4, no
                // baseline head must return 2.
                var head = await gateway.AcceptHeadAsync(pending.Project, pending.HeadCommand,
                    new(pending.RevisionId, pending.BaselineHead?.Version ?? 1,
                        pending.BaselineHead?.HeadRevisionId, pending.BaselineHead?.HeadHash), token);
                RequireAccount(account);
                if (head.Id != pending.Project || head.HeadRevisionId != pending.RevisionId
                    || head.Version != (pending.BaselineHead?.Version ?? 1) + 1)
                    throw new InvalidDataException("LEGACY_HEAD_RESPONSE_MISMATCH");
                // Saving the accepted head means a retry with the same inputs skips both revision
                // and head commands.
                pending = pending with { AcceptedHead = head };
                await SaveLegacy(pendingPath, pending, token);
            }
            legacyDocument = legacyDocument with { CadQuery = legacyDocument.CadQuery with { CloudHead = pending.AcceptedHead } };
            // The printer must be unchanged since the region check above, otherwise the result is
            // discarded.
            if (printer != printerProvider())
                throw new InvalidOperationException("检查期间打印机发生变化，请重新检查。");
            token.ThrowIfCancellationRequested();
            RequireAccount(account);
            return legacyDocument;
        }
        catch (CadUnifiedException exception)
        {
            // Gateway errors are wrapped into one message; the pending record remains on disk, so
            // the same edit can resume it.
            throw new InvalidOperationException("暂时无法更新旧工程，原工程及原请求已保留。", exception);
        }
        finally { gate.Release(); }
    }

    public async Task RecordLegacyReceiptAsync(CadProjectSnapshot snapshot, string kind, string? fileHash, CancellationToken token)
    {
        // Documents without a CadQuery cloud job send no receipt and do not take the gate.
        if (snapshot.Document.CadQuery?.CloudJobId is not { } job)
            return;
        snapshot.Document.CadQuery.Validate(snapshot.Document);
        string account = Account;
        var command = Guid.NewGuid();
        // The request carries a fresh receipt id together with kind, project, revision, document
        // hash, source hash and the optional file hash.
        var request = new CadClientReceiptRequest(
            command, kind, snapshot.Document.ProjectId, snapshot.Document.Revision,
            TorviNia.Core.Ai.CadEnhancedExecution.ContentHash(snapshot.Document),
            snapshot.Document.CadQuery.IsNative
                ? snapshot.Document.CadQuery.ArtifactManifest!.Value.GetProperty("source_hash").GetString()!
                : snapshot.Document.CadQuery.ToLegacySource().ExecutionHash(),
            fileHash);
        var root = Path.Combine(host.AppDataDirectory, "CAD", "legacy-receipts",
            CadCanonicalJson.Hash("owner", account));
        // The file name leaves the receipt id out, so a repeat of the same receipt finds the same
        // file even though this call built a different id.
        var path = Path.Combine(root, CadCanonicalJson.Hash("legacy-receipt", new {
            job, Kind = kind, request.LocalProjectId, request.LocalRevision,
            request.DocumentHash, FileHash = fileHash }) + ".json");
        await gate.WaitAsync(token);
        try
        {
            requestAccount = account;
            RequireAccount(account);
            Directory.CreateDirectory(root);
            var expected = request;
            LegacyReceipt pending;
            if (File.Exists(path))
            {
                var bytes = await File.ReadAllBytesAsync(path, token);
                using var persisted = JsonDocument.Parse(bytes);
                // Current records carry an "account" property; a file without it is an older
                // record that only holds request and command.
                if (persisted.RootElement.TryGetProperty("account", out _))
                {
                    pending = JsonSerializer.Deserialize<LegacyReceipt>(persisted.RootElement, Json)
                        ?? throw new InvalidDataException("LEGACY_RECEIPT_INVALID");
                }
                else
                {
                    // 跨版本只接受非空、内部一致且同一逻辑键的旧回执；随后在原路径以账号包装
                    // 原子补齐，不能把本工程本机的其他账号工作区作为旧版本任意候选。
                    var legacyRequest = JsonSerializer.Deserialize<CadClientReceiptRequest>(
                        persisted.RootElement.GetProperty("request"), Json)
                        ?? throw new InvalidDataException("LEGACY_RECEIPT_INVALID");
                    // An older record is treated as already dispatched, so delivery asks the
                    // server about its command rather than sending it again.
                    pending = new LegacyReceipt(account, job,
                        persisted.RootElement.GetProperty("command").GetGuid(),
                        legacyRequest, true, false);
                }
                // Validation ties the record to this account and recomputes its file name from its
                // own fields, so a record stored under another key is rejected.
                ValidateLegacyReceipt(pending, path, account);
                // Everything but the receipt id must equal the request built for this call; the
                // persisted receipt id is the one delivered.
                if (pending.Request with { ReceiptId = expected.ReceiptId } != expected)
                    throw new InvalidDataException("LEGACY_RECEIPT_MISMATCH");
                // An older record is rewritten in the current format at the same path before
                // delivery.
                if (persisted.RootElement.TryGetProperty("account", out _) == false)
                    await AtomicLegacy(path, pending, account, token);
            }
            else
            {
                // A new record starts neither dispatched nor delivered and is on disk before
                // anything is sent.
                pending = new LegacyReceipt(account, job, Guid.NewGuid(), request, false, false);
                await AtomicLegacy(path, pending, account, token);
            }
            await DeliverLegacyReceipt(path, pending, token);
        }
        finally { gate.Release(); }
    }

    public async Task ResumeLegacyReceiptsAsync(CancellationToken token)
    {
        // Disabled instances and the "guest" account return before the gate is taken.
        if (!Enabled || Account == "guest") return;
        string account = Account;
        await gate.WaitAsync(token);
        try
        {
            requestAccount = account;
            RequireAccount(account);
            var root = Path.Combine(host.AppDataDirectory, "CAD", "legacy-receipts",
                CadCanonicalJson.Hash("owner", account));
            // No directory means this account has never saved a receipt here.
            if (!Directory.Exists(root)) return;
            // 续接只使用 5 秒总预算，不能阻塞界面加载。
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(5));
            // Only top-level *.json files are read; leftover .json.tmp files from interrupted
            // writes do not match the pattern.
            foreach (var path in Directory.EnumerateFiles(root, "*.json", SearchOption.TopDirectoryOnly))
            {
                RequireAccount(account);
                token.ThrowIfCancellationRequested();
                // Once the five-second budget has run out, the remaining records are left for the
                // next resume.
                if (deadline.IsCancellationRequested) break;
                // Each record is handled alone: the budget running out ends the loop quietly,
                // while a record or HTTP failure is logged by file name and the loop moves on,
                // unless the account has switched, which rethrows.
                try
                {
                    var bytes = await File.ReadAllBytesAsync(path, deadline.Token);
                    var pending = JsonSerializer.Deserialize<LegacyReceipt>(bytes, Json)
                        ?? throw new InvalidDataException("LEGACY_RECEIPT_INVALID");
                    ValidateLegacyReceipt(pending, path, account);
                    await DeliverLegacyReceipt(path, pending, deadline.Token);
                }
                catch (OperationCanceledException) when (deadline.IsCancellationRequested
                    && !token.IsCancellationRequested
                    && account == Account) { break; }
                catch (Exception exception) when (CadDataFailure.IsRecordFailure(exception) || exception is HttpRequestException)
                {
                    RequireAccount(account);
                    AiCadLog.Warning("[AI CAD] 旧源回执保留待核对：{Record} {ErrorType}",
                        Path.GetFileNameWithoutExtension(path), exception.GetType().Name);
                }
            }
        }
        finally { gate.Release(); }
    }


    private static void ValidateLegacyReceipt(LegacyReceipt pending, string path, string account)
    {
        var request = pending.Request;
        // A record is invalid unless it belongs to this account, has non-empty ids, kind "applied"
        // or "saved", a revision of zero or more, valid document and source hashes, and, for
        // "saved", a valid file hash.
        var invalid = pending.Account != account || pending.Job == Guid.Empty || pending.Command == Guid.Empty
            || request is null || request.ReceiptId == Guid.Empty
            || request.Kind is not ("applied" or "saved")
            || request.LocalProjectId == Guid.Empty || request.LocalRevision < 0
            || !CadCanonicalJson.IsHash(request.DocumentHash) || !CadCanonicalJson.IsHash(request.SourceHash)
            || (request.Kind == "saved" && !CadCanonicalJson.IsHash(request.FileHash))
            || Path.GetFileNameWithoutExtension(path) != CadCanonicalJson.Hash("legacy-receipt", new {
                job = pending.Job, request.Kind,
                request.LocalProjectId, request.LocalRevision, request.DocumentHash, request.FileHash });
        if (invalid) throw new InvalidDataException("LEGACY_RECEIPT_MISMATCH");
    }

    private async Task DeliverLegacyReceipt(string path, LegacyReceipt pending, CancellationToken token)
    {
        RequireAccount(pending.Account);
        // Delivered records are skipped, so resuming the same file twice sends nothing the second
        // time.
        if (pending.Delivered) return;
        CadClientReceipt response;
        if (pending.Dispatched)
        {
            // A dispatched record asks the server for the result of its command instead of posting
            // again.
            response = await gateway.CommandAsync<CadClientReceipt>("client_receipt", pending.Command, token);
        }
        else
        {
            // 不把尚未发送的回执伪装成已到达；只有首次发送尝试前持久化 Dispatched。
            pending = pending with { Dispatched = true };
            await AtomicLegacy(path, pending, pending.Account, token);
            // Dispatched is persisted before this send, so an interruption after it leads to a
            // lookup by command on the next attempt.
            response = await gateway.ReceiptAsync(pending.Job, pending.Command, pending.Request, token);
        }
        RequireAccount(pending.Account);
        // The response must name this receipt id, job and kind before the record is marked
        // delivered.
        if (response.Id != pending.Request.ReceiptId || response.JobId != pending.Job
            || response.Kind != pending.Request.Kind)
            throw new InvalidDataException("LEGACY_RECEIPT_RESPONSE_MISMATCH");
        // Delivered is written only after the checks, so a mismatch leaves the record pending for
        // the next attempt.
        await AtomicLegacy(path, pending with { Delivered = true }, pending.Account, token);
    }

    private Task SaveLegacy(string path, LegacyPending pending, CancellationToken token)
        => AtomicLegacy(path, pending, pending.Account, token);

    /// <summary>
    /// Writes to path plus ".tmp", flushes to disk, then moves over the record, so the record file
    /// is only replaced after its full new content is on disk; an interruption leaves at most a
    /// stray .tmp file.
    /// </summary>
    private async Task AtomicLegacy<T>(string path, T value, string account, CancellationToken token)
    {
        RequireAccount(account);
        var temporary = path + ".tmp";
        await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
        {
            await JsonSerializer.SerializeAsync(stream, value, Json, token);
            await stream.FlushAsync(token);
            stream.Flush(flushToDisk: true);
        }
        token.ThrowIfCancellationRequested();
        // A switch of account during the write leaves the previous record in place.
        RequireAccount(account);
        File.Move(temporary, path, overwrite: true);
    }

    private async Task<HttpResponseMessage> SharedAuthorizedSend(
        HttpClient transport,
        Func<CancellationToken, Task<HttpRequestMessage>> createRequest,
        CancellationToken token)
    {
        // The account is frozen when the send starts; without a gated operation having set it, the
        // send is cancelled.
        string account = requestAccount ?? throw new OperationCanceledException("缺少冻结账号。");
        var response = await host.AuthorizedSendAsync(transport, async cancellation =>
        {
            // Each request the host asks for is built only while the frozen account is still
            // current.
            RequireAccount(account);
            return await createRequest(cancellation);
        }, token);
        // If the account changed while the request was in flight, the response is disposed and the
        // cancellation propagates instead of returning another account's data.
        try { RequireAccount(account); return response; }
        catch { response.Dispose(); throw; }
    }

    private void RequireAccount(string account)
    {
        if (account != Account) throw new OperationCanceledException("账号已切换，原任务保留在原账号。");
    }

    public async Task<string> QuotaTextAsync(CadDocument document, CancellationToken token)
    {
        // A disabled instance returns an empty string, while "guest" gets a sign-in prompt;
        // neither takes the gate.
        if (!Enabled) return string.Empty;
        if (Account == "guest") return "登录后查看剩余额度。";
        await gate.WaitAsync(token);
        try
        {
            string account = Account;
            requestAccount = account;
            // The result of this call is not used; a failure here ends in the catch below or
            // propagates.
            await gateway.QuotaAsync(token);
            RequireAccount(account);
            // The model quota is keyed by the native job, or by an operations job from
            // "ai-cad-server-cn"; other documents get the "unavailable" text.
            var parameterJobId = document.CadQuery is { IsNative: true } native
                ? native.CloudJobId
                : document.OperationsSource?.CloudServiceId == "ai-cad-server-cn"
                    ? document.OperationsSource.CloudJobId : null;
            var modelQuota = parameterJobId is { } rootJobId
                ? await gateway.ModelQuotaAsync(rootJobId, token)
                : null;
            RequireAccount(account);
            return modelQuota is null
                ? "本模型参数修改剩余：暂时无法获取"
                : AiCadQuotaText.Parameters(modelQuota);
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException)
        {
            // Only IOException and HttpRequestException turn into this text; other failures,
            // including an account switch, propagate.
            return "暂时无法读取剩余额度，请联网刷新；以服务器核验结果为准。";
        }
        finally { gate.Release(); }
    }

    public async Task<CadDocument> RebuildAsync(
        CadDocument baseline,
        JsonElement graph,
        Func<CadDesignPrinter> printerProvider,
        CancellationToken token,
        CadFeaturePlanSource? featurePlan = null,
        bool acceptNative = false)
    {
        if (!Enabled || Account == "guest")
            throw new InvalidOperationException("请先登录国内账号。");
        // The graph itself decides the path: a native payload must be a value-only edit of the
        // validated CadQuery source, anything else is checked as an operations graph.
        bool nativeRequest = TorviNia.AiServer.Contracts.CadPythonSource.IsNative(graph);
        if (nativeRequest)
        {
            var native = baseline.CadQuery ?? throw new InvalidDataException("SOURCE_MISSING");
            native.Validate(baseline);
            native.ToNativeSource().RequireValueEdit(TorviNia.AiServer.Contracts.CadPythonSource.Read(graph));
        }
        else
        {
            CadOperationsGraphValidator.Validate(graph);
            baseline.OperationsSource?.Validate(baseline);
        }
        featurePlan?.Validate(graph);
        // A baseline built with a feature plan can only be rebuilt when a feature plan is passed
        // again.
        if (baseline.OperationsSource?.FeaturePlan is not null && featurePlan is null)
            throw new InvalidDataException("FEATURE_PLAN_REQUIRED");
        string account = Account;
        var root = Path.Combine(host.AppDataDirectory, "CAD", "operations-rebuild",
            CadCanonicalJson.Hash("owner", account));
        // The record name hashes project, revision, baseline content and the canonical graph, so
        // resubmitting the same edit on the same baseline resumes the same record.
        var pendingPath = Path.Combine(root,
            CadCanonicalJson.Hash("rebuild", new
            {
                baseline.ProjectId,
                baseline.Revision,
                document = CadEnhancedExecution.ContentHash(baseline),
                graph = CadOperationsCanonicalJson.Hash(graph)
            }) + ".json");

        await gate.WaitAsync(token);
        try
        {
            requestAccount = account;
            Directory.CreateDirectory(root);
            RequireAccount(account);
            Pending pending;
            // PendingSaved 是第一道持久边界。所有临时失败都停在本地恢复。
            if (File.Exists(pendingPath))
            {
                // An existing record is loaded without re-reading capabilities or the printer; its
                // frozen request is used as written.
                var bytes = await File.ReadAllBytesAsync(pendingPath, token);
                pending = JsonSerializer.Deserialize<Pending>(bytes, Json)
                    ?? throw new InvalidDataException("重建记录损坏。");
            }
            else
            {
                // The printer is validated and must be unchanged after the capability call, and
                // the server must support frozen printer context before a request is created.
                var requestPrinter = printerProvider();
                requestPrinter.Validate();
                var capabilities = await gateway.CapabilitiesAsync(token);
                RequireAccount(account);
                if (!capabilities.TryGetProperty("frozenPrinterContext", out var frozen)
                    || frozen.ValueKind != JsonValueKind.True)
                    throw new InvalidOperationException("服务器尚未支持冻结设备约束，请稍后重试。");
                if (requestPrinter != printerProvider()) throw new InvalidOperationException("打印机在提交期间发生变化，请重新确认。");
                // The new job is parented on the baseline's cloud job; operations sources count
                // only when they come from "ai-cad-server-cn".
                var parent = (nativeRequest
                    ? baseline.CadQuery!.CloudJobId
                    : baseline.OperationsSource?.CloudServiceId == "ai-cad-server-cn"
                        ? baseline.OperationsSource.CloudJobId : null)
                    ?? throw new InvalidOperationException("当前模型缺少服务器来源，请先从云端打开原工程。");
                pending = new Pending(account, Guid.NewGuid(),
                    new CadUnifiedJobRequest(Guid.NewGuid(), graph.Clone(), null, null, requestPrinter,
                        parent, null, null, featurePlan), null)
                {
                    // The cloud project id comes from the CadQuery head, then the operations head,
                    // then the local project id.
                    CloudProjects = capabilities.TryGetProperty("cloudProjects", out var projects) && projects.ValueKind == JsonValueKind.True,
                    Project = baseline.CadQuery?.CloudHead?.Id ?? baseline.OperationsSource?.CloudHead?.Id ?? baseline.ProjectId,
                    BaselineHead = baseline.CadQuery?.CloudHead ?? baseline.OperationsSource?.CloudHead,
                    RevisionCommand = Guid.NewGuid(),
                    RevisionId = Guid.NewGuid(),
                    HeadCommand = Guid.NewGuid()
                };
                // 服务器支持参数源恢复时，把当前云端 HEAD 的本机工程作为恢复上传的唯一源字节。
                if (capabilities.TryGetProperty("parameterSourceRecovery", out var sourceRecovery)
                    && sourceRecovery.ValueKind == JsonValueKind.True)
                {
                    // Source recovery needs a cloud head for this same project with a head
                    // revision id; otherwise the request is not created.
                    var head = pending.BaselineHead
                        ?? throw new InvalidOperationException("原工程缺少可恢复的源版本，请先保存原工程。");
                    if (head.HeadRevisionId is not { } sourceRevision || head.Id != baseline.ProjectId)
                        throw new InvalidDataException("MODEL_BASELINE_IDENTITY_MISMATCH");
                    using var sourceStream = new MemoryStream();
                    // The baseline is serialized into project bytes with a new authoring context
                    // and revision 0; these bytes are the only source later uploaded.
                    await CadProjectSerializer.SaveSourceAsync(
                        new(baseline, CadProjectAuthoringContext.CreateNewProject(), 0), sourceStream, token);
                    var bytes = sourceStream.ToArray();
                    var fileId = Guid.NewGuid();
                    // The bytes sit next to the record via a temp file and move, so a later 404
                    // path can upload exactly what the record's size and hash describe.
                    var uploadPath = pendingPath + ".selritia";
                    var temporary = uploadPath + ".tmp";
                    await File.WriteAllBytesAsync(temporary, bytes, token);
                    RequireAccount(account);
                    File.Move(temporary, uploadPath, overwrite: true);
                    pending = pending with
                    {
                        Request = pending.Request with { SourceFileId = fileId },
                        RecoveryUpload = new CadProjectUploadRequest(fileId, head.Id, sourceRevision,
                            head.Version, "parameter-source.selritia", bytes.LongLength,
                            CadCanonicalJson.ResourceHash(bytes)),
                        RecoveryUploadCommand = Guid.NewGuid(),
                        RecoveryCompleteCommand = Guid.NewGuid()
                    };
                }
                // Nothing is sent for this edit before this save; it is the first point a crash
                // can resume from.
                await Save(pendingPath, pending, token);
            }

            RequireAccount(account);
            token.ThrowIfCancellationRequested();
            // The loaded or created record must belong to this account, hold a command, and carry
            // a graph whose canonical hash equals the one passed in.
            if (pending.Account != account || pending.Request is null || pending.Command == Guid.Empty
                || CadOperationsCanonicalJson.Hash(pending.Request.Graph) != CadOperationsCanonicalJson.Hash(graph))
                throw new InvalidDataException("REBUILD_IDENTITY_MISMATCH");
            if (pending.Job is null)
            {
                CadUnifiedJob job;
                try
                {
                    // A record with no job first asks the server for its command's result; a 404
                    // means no job exists for that command yet, which is how a new record reaches
                    // job creation.
                    job = await gateway.CommandAsync<CadUnifiedJob>("create_job", pending.Command, token);
                }
                catch (CadUnifiedException exception) when (exception.Status == 404)
                {
                    // 原命令尚未建任务：先用持久化的同一上传身份补齐恢复源，再以原 Command 建任务。
                    if (pending.Request.BaseJobId is null)
                        throw new InvalidOperationException("这条旧版参数请求缺少模型来源。请重新打开云端原工程，再修改参数提交。");
                    // The recovery upload runs only once per record; RecoverySourceReady skips it
                    // on later retries.
                    if (pending.RecoveryUpload is { } upload && !pending.RecoverySourceReady)
                    {
                        var uploadBytes = await File.ReadAllBytesAsync(pendingPath + ".selritia", token);
                        RequireAccount(account);
                        // The saved bytes must still match the size and hash recorded with the
                        // upload request.
                        if (uploadBytes.Length != upload.SizeBytes
                            || CadCanonicalJson.ResourceHash(uploadBytes) != upload.Sha256)
                            throw new InvalidDataException("RECOVERY_SOURCE_BYTES_CHANGED");
                        await gateway.CreateUploadAsync(pending.RecoveryUploadCommand, upload, token);
                        RequireAccount(account);
                        try
                        {
                            await gateway.PutUploadAsync(upload, uploadBytes, token);
                        }
                        catch (CadUnifiedException expired) when (expired.Code == "UPLOAD_EXPIRED")
                        {
                            // The renew command is saved before use and cleared only after the
                            // renewal returned, so an interrupted renewal is retried with the same
                            // command.
                            pending = pending with { RecoveryRenewCommand = pending.RecoveryRenewCommand ?? Guid.NewGuid() };
                            await Save(pendingPath, pending, token);
                            await gateway.RenewUploadAsync(upload.UploadId, pending.RecoveryRenewCommand!.Value, token);
                            RequireAccount(account);
                            pending = pending with { RecoveryRenewCommand = null };
                            await Save(pendingPath, pending, token);
                            await gateway.PutUploadAsync(upload, uploadBytes, token);
                        }
                        RequireAccount(account);
                        var file = await gateway.CompleteUploadAsync(upload.UploadId, pending.RecoveryCompleteCommand, token);
                        RequireAccount(account);
                        // The completed file must be the upload id, belong to the baseline
                        // project, and carry the baseline's content hash.
                        if (file.Id != upload.UploadId || file.DocumentId != baseline.ProjectId
                            || file.DocumentHash != CadEnhancedExecution.ContentHash(baseline))
                            throw new InvalidDataException("RECOVERY_SOURCE_RESPONSE_MISMATCH");
                        pending = pending with { RecoverySourceReady = true };
                        await Save(pendingPath, pending, token);
                    }
                    // The job is created with the original command and request, so server-side
                    // duplicates of this command resolve to the same job.
                    job = await gateway.CreateJobAsync(pending.Command, pending.Request, token);
                }
                RequireAccount(account);
                pending = pending with { Job = job };
                await Save(pendingPath, pending, token);
            }
            var start = System.Diagnostics.Stopwatch.StartNew();
            // Polls once a second for up to 210 seconds and saves only when the job version
            // changes; the timeout throws IOException, leaving the record to resume.
            while (pending.Job.State is "queued" or "running" or "cancel_requested")
            {
                if (start.Elapsed > TimeSpan.FromSeconds(210))
                    throw new IOException("云端任务仍在处理中，请稍后用相同参数核实原任务。");
                await Task.Delay(1000, token);
                var latest = await gateway.JobAsync(pending.Job.Id, token);
                RequireAccount(account);
                if (latest.Version != pending.Job.Version)
                {
                    pending = pending with { Job = latest };
                    await Save(pendingPath, pending, token);
                }
            }
            if (pending.Job.State != "completed" || pending.Job.Manifest is not { } manifest)
            {
                // Two parameter error codes are passed through as the message unchanged; any other
                // failure gets a prefix with the error code, or the state when there is no code.
                throw new InvalidOperationException(pending.Job.ErrorCode switch
                {
                    "PARAMETER_NO_GEOMETRY_EFFECT" => "PARAMETER_NO_GEOMETRY_EFFECT",
                    "PARAMETER_BUILD_INCOMPLETE" => "PARAMETER_BUILD_INCOMPLETE",
                    _ => "重建未完成：" + (pending.Job.ErrorCode ?? pending.Job.State)
                });
            }
            var artifacts = manifest.GetProperty("artifacts");
            var downloads = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            // Only STL artifacts are downloaded, keyed by their file name; a repeated name makes
            // Dictionary.Add throw.
            foreach (var artifact in artifacts.EnumerateArray())
            {
                if (artifact.GetProperty("format").GetString() != "stl") continue;
                var stl = await gateway.DownloadAsync(pending.Job.Id, artifact, token);
                RequireAccount(account);
                downloads.Add(artifact.GetProperty("file").GetString()!, stl);
            }
            // The importers build the new document from the baseline, the request stored in the
            // record, the manifest and the downloads.
            var source = nativeRequest
                ? CadPythonBuildImporter.Apply(
                    baseline, CadPythonSource.Read(pending.Request.Graph), manifest, downloads,
                    pending.Job.Id, protectBaseline: false)
                : CadOperationsBuildImporter.Apply(
                    baseline, pending.Request.Graph, manifest, downloads, false, pending.Request.FeaturePlan);
            // Operations results record this job and "ai-cad-server-cn", which later quota and
            // check calls require.
            if (!nativeRequest)
                source = source with
                {
                    OperationsSource = source.OperationsSource! with
                    {
                        CloudJobId = pending.Job.Id,
                        CloudServiceId = "ai-cad-server-cn"
                    }
                };
            var printer = printerProvider();
            CadPrinterContext.RequireDraftOrRegion(source, printer);
            if (printer != printerProvider()) throw new InvalidOperationException("检查期间打印机发生变化，请重新检查。");
            // A native edit not meant to be accepted keeps the baseline's cloud head, so no
            // revision or head is created for it.
            if (nativeRequest && !acceptNative)
                source = source with { CadQuery = source.CadQuery with { CloudHead = baseline.CadQuery!.CloudHead } };
            // Revision and head are only created when the server reported cloud projects when the
            // record was made.
            if (pending.CloudProjects && (!nativeRequest || acceptNative))
            {
                if (pending.AcceptedHead is null)
                {
                    var revision = await gateway.CreateRevisionAsync(pending.Project, pending.RevisionCommand,
                        new(pending.RevisionId, pending.Job.Id, pending.BaselineHead?.HeadRevisionId), token);
                    RequireAccount(account);
                    if (revision.JobId != pending.Job.Id || revision.Id != pending.RevisionId || revision.SourceHash != pending.Job.InputHash)
                        throw new InvalidDataException("CLOUD_REVISION_RESPONSE_MISMATCH");
                    try
                    {
                        // Head version expectation is the baseline version plus one, with 1 used
                        // when there is no baseline head: version 5 must come back as 6.
                        var head = await gateway.AcceptHeadAsync(pending.Project, pending.HeadCommand,
                            new(pending.RevisionId, pending.BaselineHead?.Version ?? 1,
                                pending.BaselineHead?.HeadRevisionId, pending.BaselineHead?.HeadHash), token);
                        RequireAccount(account);
                        if (head.Id != pending.Project || head.HeadRevisionId != pending.RevisionId
                            || head.Version != (pending.BaselineHead?.Version ?? 1) + 1)
                            throw new InvalidDataException("CLOUD_HEAD_RESPONSE_MISMATCH");
                        pending = pending with { AcceptedHead = head };
                        await Save(pendingPath, pending, token);
                    }
                    catch (CadUnifiedException exception) when (exception.Code == "PROJECT_HEAD_CONFLICT")
                    {
                        // A head conflict keeps the record and the baseline, and reports that a
                        // newer version exists.
                        throw new InvalidOperationException("工程已有更新版本，原工程和修改结果已保留。", exception);
                    }
                }
                source = nativeRequest
                    ? source with { CadQuery = source.CadQuery with { CloudHead = pending.AcceptedHead } }
                    : source with { OperationsSource = source.OperationsSource! with { CloudHead = pending.AcceptedHead } };
            }
            // A printer change anywhere during the commit discards the result even though the
            // cloud head may already be accepted and saved.
            if (printer != printerProvider()) throw new InvalidOperationException("提交期间打印机发生变化，请重新检查。");
            RequireAccount(account);
            return source;
        }
        catch (CadUnifiedException exception)
        {
            // Known gateway codes map to specific messages; all other gateway errors share a retry
            // message, and the record stays for the next attempt.
            throw new InvalidOperationException(exception.Code switch
            {
                "MODEL_PARAMETER_QUOTA_EXHAUSTED" => "本模型的参数修改次数已用完。",
                "ACTIVE_DESIGN_EXISTS" or "DESIGN_IN_PROGRESS" => "请先完成当前设计，再修改其他工程。",
                "MODEL_SOURCE_EXPIRED" or "PROJECT_FILE_EXPIRED" or "ARTIFACT_EXPIRED" or "RESULT_EXPIRED"
                    => "此服务器副本已超过保留期。已有本机工程仍可打开，原请求不会自动重做。",
                "LOGIN_REQUIRED" => "登录已过期，请退出软件后重新登录。",
                _ => "暂时无法完成修改，请联网后重试。原工程和本次请求已保留。"
            }, exception);
        }
        finally { gate.Release(); }
    }

    public void Dispose()
    {
        // Disposal releases the downloader when present, the HTTP client and the gate; calls still
        // waiting on the gate would fail afterwards.
        ossDownloads?.Dispose();
        http.Dispose();
        gate.Dispose();
    }

    /// <summary>
    /// Writes the rebuild record through a temp file flushed to disk and moves it over the old one;
    /// an account switch before the move leaves the old record.
    /// </summary>
    private async Task Save(string path, Pending pending, CancellationToken token)
    {
        RequireAccount(pending.Account);
        var temporary = path + ".tmp";
        await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None,
            4096, FileOptions.Asynchronous))
        {
            await JsonSerializer.SerializeAsync(stream, pending, Json, token);
            await stream.FlushAsync(token);
            stream.Flush(flushToDisk: true);
        }
        RequireAccount(pending.Account);
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Persisted state of one operations rebuild: the frozen command and request, then the job, and
    /// the ids for revision, head and the optional source recovery upload, each generated once and
    /// reused on every retry.
    /// </summary>
    private sealed record Pending(
        string Account,
        Guid Command,
        CadUnifiedJobRequest Request,
        CadUnifiedJob? Job)
    {
        public bool CloudProjects { get; init; }
        public Guid Project { get; init; }
        public CadCloudProject? BaselineHead { get; init; }
        public Guid RevisionCommand { get; init; }
        public Guid RevisionId { get; init; }
        public Guid HeadCommand { get; init; }
        public CadCloudProject? AcceptedHead { get; init; }
        public CadProjectUploadRequest? RecoveryUpload { get; init; }
        public Guid RecoveryUploadCommand { get; init; }
        public Guid RecoveryCompleteCommand { get; init; }
        public bool RecoverySourceReady { get; init; }
        public Guid? RecoveryRenewCommand { get; init; }
    }
    /// <summary>
    /// Persisted state of one legacy rebuild, including its baseline hash, admission, whether the
    /// create command was sent, and the ids for revision and head.
    /// </summary>
    private sealed record LegacyPending(string Account, string BaselineHash, Guid Command, CadLegacyJobRequest Request,
        CadLegacyAdmission Admission, bool Dispatched, CadUnifiedJob? Job)
    {
        public Guid Project { get; init; }
        public CadCloudProject? BaselineHead { get; init; }
        public Guid RevisionCommand { get; init; }
        public Guid RevisionId { get; init; }
        public Guid HeadCommand { get; init; }
        public CadCloudProject? AcceptedHead { get; init; }
    }

    /// <summary>
    /// Persisted state of one client receipt: Dispatched is set before the first send and Delivered
    /// only after the server's answer matched.
    /// </summary>
    private sealed record LegacyReceipt(string Account, Guid Job, Guid Command, CadClientReceiptRequest Request,
        bool Dispatched, bool Delivered);
}
