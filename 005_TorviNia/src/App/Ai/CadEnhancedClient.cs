/*
 * Keeps a durable, crash-recoverable client-side record of each enhanced CAD request and drives
 * its job through the gateway. Each request has a JSON state file plus source and candidate files
 * under one root directory. Every gateway step is bracketed by saves, so a restart can resume from
 * the last stored command, job snapshot or receipt outbox. One semaphore serializes most public
 * operations, and the private read/save helpers never take it themselves. The usual order is
 * CreateAsync, WaitAsync, ApplyHostAsync and then RecordApplyAsync, with RecoverAsync, CancelAsync
 * and FlushReceiptsAsync replaying whatever an interrupted step left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Ai;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;

namespace TorviNia.App.Ai;
public sealed partial class CadEnhancedClient : IDisposable
{
    /// <summary>
    /// _root holds every request-*.json state file and its temporary journals, the
    /// source-*.selritia and candidate-*.selritia files, and workspace-id.txt; every path helper is
    /// derived from it.
    /// </summary>
    private ICadEnhancedGateway _gateway; private string _root;
    /// <summary>
    /// A single-slot gate, so at most one gated operation reads or writes state at a time.
    /// SemaphoreSlim is not reentrant, so code already holding it can only call the ungated private
    /// helpers.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Limit on requests that still have unresolved work. CreateAsync refuses a new request once
    /// the count reaches it, and ListForRecoveryAsync pads with completed requests up to it.
    /// </summary>
    private const int MaximumPendingRequests = 32;
    /// <summary>
    /// 2 MiB (2,097,152 bytes) cap on one state file, checked both when a state is read and before
    /// it is written.
    /// </summary>
    private const long MaximumStateBytes = 2L * 1024 * 1024;
    /// <summary>
    /// Per-request reservation in the storage budget for the original source.
    /// </summary>
    private const long MaximumSourceBytes = 4L * 1024 * 1024;
    /// <summary>
    /// Per-request reservation for a candidate that has not been recorded yet.
    /// </summary>
    private const long MaximumCandidateBytes = 16L * 1024 * 1024;
    /// <summary>
    /// Total budget of 512 MiB for everything under _root, including the reservations of unresolved
    /// requests.
    /// </summary>
    private const long MaximumLocalBytes = 512L * 1024 * 1024;
    public CadEnhancedClient(ICadEnhancedGateway gateway, string root) { _gateway = gateway; _root = root; }
    /// <summary>
    /// Recovers request ids from file names alone, without taking the gate. "request-" is 8
    /// characters and an N-format Guid is 32, so the id sits at [8..40] and ".json" must start at
    /// index 40, giving a minimum length of 45. The wildcard also matches
    /// "request-&lt;id&gt;.json.&lt;guid&gt;.tmp" journals, which makes an interrupted first save
    /// visible; Distinct collapses an id that has both files.
    /// </summary>
    public Task<Guid[]> ListAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Creating the root first keeps enumeration from failing before the first request exists.
        Directory.CreateDirectory(_root);
        return Task.FromResult(Directory.EnumerateFiles(_root, "request-*.json*").Select(Path.GetFileName)
            .Where(name => name is not null && name.Length >= 45 && name.IndexOf(".json", StringComparison.Ordinal) == 40)
            .Select(name => name![8..40]).Where(x => Guid.TryParseExact(x, "N", out _)).Select(x => Guid.ParseExact(x, "N")).Distinct().ToArray());
    }
    /// <summary>
    /// Returns every request with unresolved work, newest state first, then fills the remaining
    /// slots up to 32 with completed ones. With 30 pending and 10 completed it returns 30 + 2 ids.
    /// With 40 pending, Math.Max yields 0 and all 40 pending ids come back.
    /// </summary>
    public async Task<Guid[]> ListForRecoveryAsync(CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var pending = new List<Guid>(); var completed = new List<Guid>();
            // Reading each state through ReadAsync also promotes any interrupted journal, so the
            // classification uses the recovered state.
            foreach (var id in (await ListAsync(token)).OrderByDescending(id => File.GetLastWriteTimeUtc(StatePath(id))))
                (HasUnresolvedWork(await ReadAsync(id, token)) ? pending : completed).Add(id);
            return [.. pending, .. completed.Take(Math.Max(0, MaximumPendingRequests - pending.Count))];
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Reads under the gate so it never observes a journal halfway through promotion.
    /// </summary>
    public async Task<CadEnhancedClientState> GetStateAsync(Guid requestId, CancellationToken token = default)
    { await _gate.WaitAsync(token); try { return await ReadAsync(requestId, token); } finally { _gate.Release(); } }
    /// <summary>
    /// Sends the stored receipts in outbox order and threads each returned job into the next call.
    /// The outbox is cleared only after the last send succeeds. If one send throws, the saved state
    /// still holds every receipt, including ones already sent, and the next flush sends them again.
    /// </summary>
    public async Task<CadEnhancedClientState> FlushReceiptsAsync(Guid requestId, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var state = await ReadAsync(requestId, token);
            // Without a confirmed job there is no job id to deliver receipts to.
            var job = state.Job ?? throw new InvalidDataException("TASK_RECOVERY_REQUIRED");
            foreach (var receipt in state.Outbox) job = await _gateway.ReceiptEnhancedAsync(job.JobId, receipt, token);
            state = state with { Job = job, Outbox = [] };
            await SaveAsync(state, token);
            return state;
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Used only for its exceptions. CountPendingRequestsAsync throws TASK_RECOVERY_REQUIRED when
    /// any request has an unknown outcome. The returned count is discarded here; the 32-request
    /// limit is enforced in CreateAsync.
    /// </summary>
    public async Task RequireNewRequestAllowedAsync(CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try { await CountPendingRequestsAsync(token); }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Re-reads the server job and stores it only when the job id, request id, baseline, device and
    /// workspace all match what was prepared. On a mismatch the saved state is left untouched.
    /// </summary>
    public async Task<CadEnhancedClientState> RefreshOriginalJobAsync(Guid requestId, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var state = await ReadAsync(requestId, token);
            if (state.Job is null) throw new AiGatewayException("TASK_RECOVERY_REQUIRED","原任务准备回执尚未确认，请使用原任务恢复入口。");
            var job = await _gateway.ReadEnhancedAsync(state.Job.JobId, token);
            if (job.JobId != state.Job.JobId || job.RequestId != requestId || job.Baseline != state.Prepare.Baseline || job.Binding.DeviceId != state.Prepare.Binding.DeviceId || job.Binding.WorkspaceId != state.Prepare.Binding.WorkspaceId)
                throw new AiGatewayException("TASK_IDENTITY_MISMATCH","原任务身份不一致，费用结果未更新。");
            state = state with { Job = job }; await SaveAsync(state, token); return state;
        }
        finally { _gate.Release(); }
    }
    public async Task<CadProjectSnapshot> ReadSourceAsync(Guid requestId, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        // Reloads the bytes saved at creation and checks that they still match the prepared
        // baseline before handing the snapshot out. The file stream is disposed before the gate is
        // released.
        try { var state = await ReadAsync(requestId, token); await using var file = File.OpenRead(SourcePath(requestId)); var snapshot = await CadEnhancedExecution.ReadSourceAsync(file, token); CadEnhancedExecution.RequireBaseline(snapshot.Document, state.Prepare.Baseline); return snapshot; }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Overload that forwards with no allocation callback and no design reference.
    /// </summary>
    public async Task<CadEnhancedClientState> CreateAsync(CadEnhancedSource source, CadEnhancedService service, string instruction, string locale, string scope, string target, Guid[] mutableIds, CadEnhancedRequirement[] requirements, CancellationToken token = default)
        => await CreateAsync(source, service, instruction, locale, scope, target, mutableIds, requirements, null, token).ConfigureAwait(false);
    /// <summary>
    /// Overload that forwards with no design reference.
    /// </summary>
    public async Task<CadEnhancedClientState> CreateAsync(CadEnhancedSource source, CadEnhancedService service, string instruction, string locale, string scope, string target, Guid[] mutableIds, CadEnhancedRequirement[] requirements, Action<Guid>? requestAllocated, CancellationToken token = default)
        => await CreateAsync(source, service, instruction, locale, scope, target, mutableIds, requirements, requestAllocated, null, token).ConfigureAwait(false);
    /// <summary>
    /// Creates and starts a request. Each step is saved before the next gateway call, so a crash at
    /// any point leaves a state that RecoverAsync can continue from.
    /// </summary>
    public async Task<CadEnhancedClientState> CreateAsync(CadEnhancedSource source, CadEnhancedService service, string instruction, string locale, string scope, string target, Guid[] mutableIds, CadEnhancedRequirement[] requirements, Action<Guid>? requestAllocated, CadDesignReference? design, CancellationToken token = default)
    {
        // The capability check runs before the gate is taken, so an unsupported service fails
        // without touching local files.
        if (!service.Enabled || service.ProtocolVersion != CadEnhancedProtocol.Version || service.ExecutionDeviceId is null || !service.Targets.Contains(target, StringComparer.Ordinal)) throw new AiGatewayException("CAPABILITY_UNSUPPORTED","当前服务不支持增强程序目标。");
        await _gate.WaitAsync(token);
        try
        {
            // When a design reference is supplied, the count runs in explicit-revision mode. In
            // that mode an unknown outcome blocks creation only if an apply is still ambiguous.
            Directory.CreateDirectory(_root); if (await CountPendingRequestsAsync(token, design is not null) >= MaximumPendingRequests) throw new AiGatewayException("RESOURCE_LIMIT","本机待恢复任务达到上限，请先处理原任务。");
            // Reserves the actual source length plus the full source and candidate reservations.
            // For a 1 MiB source that is 1 + 4 + 16 = 21 MiB against the 512 MiB budget.
            await RequireLocalStorageAsync(source.Bytes.LongLength + MaximumSourceBytes + MaximumCandidateBytes, token);
            var instanceFile = Path.Combine(_root, "workspace-id.txt");
            // The workspace id is generated once per root and reused for every later request, so
            // all requests from this directory share one binding workspace.
            if (!File.Exists(instanceFile)) await File.WriteAllTextAsync(instanceFile, Guid.NewGuid().ToString("N"), token);
            var workspace = (await File.ReadAllTextAsync(instanceFile, token)).Trim();
            var requestId = Guid.NewGuid();
            // For "common_program_v1" the capability uses CommonOperators (empty when null); other
            // targets use Operators. Other targets also have their budget clamped, so a service
            // budget of 5 model calls, 4 builds and 3 repairs becomes 3, 2 and 1. The common
            // target keeps the service budget unchanged.
            var prepare = new CadEnhancedPrepare(CadEnhancedProtocol.Version, requestId, instruction, locale, scope, target, new CadEnhancedBinding(service.ExecutionDeviceId, workspace, Guid.NewGuid().ToString("N"), 1), source.Baseline, new CadEnhancedCapability([target],target=="common_program_v1"?(service.CommonOperators??[]):service.Operators,service.GeometryProfile,128,512,250000,2097152),
                target!="common_program_v1"?service.Budget with { MaximumModelCalls=Math.Min(3,service.Budget.MaximumModelCalls),MaximumServerBuilds=Math.Min(2,service.Budget.MaximumServerBuilds),MaximumRepairs=Math.Min(1,service.Budget.MaximumRepairs)}:service.Budget,true) { Design = design };
            // One hash serves as both the artifact id and its content hash. The upload result is
            // later compared against context.Source to confirm the server stored these exact
            // bytes.
            var hash = CadEnhancedProtocol.Hash(source.Bytes);
            var context = new CadEnhancedContext($"{requestId:N}", 1, prepare.Binding, source.Baseline, new CadEnhancedArtifact(hash,"project_v6",hash,source.Bytes.Length,"mm","design_world_v1",service.GeometryProfile), mutableIds, requirements, "rebuildable_source");
            // The initial state has no job, so HasUnresolvedWork counts it as pending until the
            // prepare step is confirmed.
            var state = new CadEnhancedClientState(prepare, null, context, null, [], false, null, 0);
            // The source and the state are written before any network call. requestAllocated fires
            // only after both are durable, so the caller receives an id that recovery can find.
            await File.WriteAllBytesAsync(SourcePath(requestId), source.Bytes, token);
            await SaveAsync(state, token);
            requestAllocated?.Invoke(requestId);
            var job = await _gateway.PrepareEnhancedAsync(prepare,token);
            state = state with { Job = job }; await SaveAsync(state,token);
            if (await _gateway.UploadEnhancedSourceAsync(job.JobId, source.Bytes, job.Binding, token) != context.Source) throw new InvalidDataException("ARTIFACT_IDENTITY_MISMATCH");
            job = await _gateway.ContextEnhancedAsync(job.JobId,context,token);
            state = state with { Job = job }; await SaveAsync(state,token);
            // The start command is saved before it is sent, so a retry through RecoverAsync reuses
            // the same command id rather than minting a second one.
            CadEnhancedCommand start = new(Guid.NewGuid(),job.Revision,job.Binding);
            state = state with { Start = start }; await SaveAsync(state,token);
            job = await _gateway.StartEnhancedAsync(job.JobId,start,token);
            state = state with { Job = job }; await SaveAsync(state,token);
            return state;
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Reconciles a request with the host's current document and the server. It first settles
    /// whether the candidate was applied locally. It then follows either the cancel path or the
    /// path of re-sending inputs, starting, delivering receipts and resuming. Stored commands are
    /// reused wherever they exist.
    /// </summary>
    public async Task<CadEnhancedClientState> RecoverAsync(Guid requestId, CadDocument current, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var state = await ReadAsync(requestId,token);
            // Applied means an apply was started and the current document matches the candidate.
            bool applied = state.ApplyStarted && await IsAppliedAsync(state,current,token);
            // Recording the hash the first time the apply is confirmed lets later checks compare
            // hashes without re-reading the candidate.
            if (applied && state.AppliedContentHash is null)
            {
                state = state with { AppliedContentHash = CadEnhancedExecution.ContentHash(current) };
                await SaveAsync(state,token);
            }
            // An apply was started but the document does not match the candidate, so whether the
            // commit happened cannot be decided locally.
            if (state.ApplyStarted && !applied) throw new InvalidDataException("CLIENT_COMMIT_OUTCOME_UNKNOWN");
            // An unapplied request may only be recovered against a document that is still at the
            // prepared baseline.
            if (!applied) CadEnhancedExecution.RequireBaseline(current,state.Prepare.Baseline);

            // A missing job means the prepare call was never confirmed. It is repeated with the
            // stored prepare, which keeps the same request id.
            var job = state.Job ?? await _gateway.PrepareEnhancedAsync(state.Prepare,token);
            state = state with { Job = job }; await SaveAsync(state,token); job = await _gateway.ReadEnhancedAsync(job.JobId,token);
            // In this branch an apply has not been confirmed. The stored cancel command is reused,
            // or a new one is stored before sending, so repeated recoveries send the same command.
            if (!applied && (state.CancellationRequested || state.Cancel is not null))
            {
                var cancel = state.Cancel ?? new CadEnhancedCommand(Guid.NewGuid(),job.Revision,job.Binding);
                state = state with { Cancel = cancel, CancellationRequested = true }; await SaveAsync(state,token);
                job = await _gateway.CancelEnhancedAsync(job.JobId,cancel,token);
                if (job.State == "cancel_pending" && !state.ApplyStarted)
                {
                    // An apply-kind receipt already in the outbox takes precedence. Otherwise a
                    // cancelled receipt is built with LocalSequence + 1 and replaces any other
                    // apply-kind entry.
                    var cancelReceipt = state.Outbox.SingleOrDefault(x=>x.Kind=="apply") ?? CancelReceipt(state,job);
                    state = state with { Outbox=[..state.Outbox.Where(x=>x.Kind!="apply"),cancelReceipt],LocalSequence=cancelReceipt.LocalSequence };
                    await SaveAsync(state,token);
                    foreach(var receipt in state.Outbox) job=await _gateway.ReceiptEnhancedAsync(job.JobId,receipt,token);
                    state = state with { Outbox=[] };
                }
                state = state with { Job=job }; await SaveAsync(state,token);
                return state;
            }
            // Context was stored but start was never recorded while the server still waits for
            // inputs. The source is uploaded again only when the job reports no context hash yet.
            if(state.Context is not null && state.Start is null && job.State=="awaiting_inputs")
            {
                if(job.ContextHash is null)
                {
                    var file = await File.ReadAllBytesAsync(SourcePath(requestId),token);
                    if(await _gateway.UploadEnhancedSourceAsync(job.JobId,file,job.Binding,token) != state.Context.Source) throw new InvalidDataException("ARTIFACT_IDENTITY_MISMATCH");
                }
                job = await _gateway.ContextEnhancedAsync(job.JobId,state.Context,token);
                // A fresh start command is stored together with the job before it is sent.
                state = state with { Job=job, Start=new CadEnhancedCommand(Guid.NewGuid(),job.Revision,job.Binding) }; await SaveAsync(state,token);
            }
            var start = state.Start;
            // Start is sent only while the server still reports awaiting_inputs. Once it has moved
            // on, the stored command is not sent again.
            if(start is not null && job.State=="awaiting_inputs")
            {
                job=await _gateway.StartEnhancedAsync(job.JobId,start,token);
            }
            if(applied && !state.Outbox.Any(x=>x.Kind=="apply") && job.State!="applied")
            {
                // A client may crash after writing the committed model but
                // before acknowledging it, leaving the receipt absent from its
                // durable outbox. Reconstruct the minimal committed receipt
                // from local state.
                var appliedReceipt = ApplyReceipt(state,job);
                state = state with
                {
                    Outbox = [..state.Outbox,appliedReceipt],
                    LocalSequence = appliedReceipt.LocalSequence
                };
                await SaveAsync(state,token);
            }
            // Outstanding receipts are delivered in order, and the job is re-read after them
            // before the outbox is cleared and saved.
            foreach(var receipt in state.Outbox) job=await _gateway.ReceiptEnhancedAsync(job.JobId,receipt,token);
            job=await _gateway.ReadEnhancedAsync(job.JobId,token);
            state = state with { Job = job, Outbox = [] };
            await SaveAsync(state, token);
            // Jobs that are still running or waiting on the client get a resume token. A stored
            // resume is reused, so repeated recoveries present the same resume id.
            if (job.State is "queued" or "planning" or "compiling" or "repairing" or "validating" or "awaiting_client" or "awaiting_confirmation")
            {
                var resume = state.Resume ?? new CadEnhancedResume(Guid.NewGuid(),job.Binding,Guid.NewGuid().ToString("N"),state.Prepare.Baseline);
                state = state with { Resume=resume }; await SaveAsync(state,token);
                job=await _gateway.ResumeEnhancedAsync(job.JobId,resume,token);
                state = state with { Job = job }; await SaveAsync(state, token);
            }
            return state;
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Polls the job until it reaches a state that needs the caller or is final. Network reads
    /// happen outside the gate. Each saved update re-reads the state under the gate and replaces
    /// only Job, so changes made meanwhile by other operations are kept.
    /// </summary>
    public async Task<CadEnhancedClientState> WaitAsync(Guid requestId, IProgress<string>? progress = null, CancellationToken token = default)
    {
        var state = await ReadAsync(requestId, token);
        if (state.Job is null) throw new AiGatewayException("TASK_RECOVERY_REQUIRED","网络中断，原任务需要恢复。");
        var delay = 500;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The overall deadline is the budget duration plus 15 seconds; a 120 s budget gives a 135
        // s limit, linked to the caller's token.
        timeout.CancelAfter(TimeSpan.FromSeconds(state.Prepare.Budget.DurationSeconds + 15));
        while (true)
        {
            var job = await _gateway.ReadEnhancedAsync(state.Job.JobId, timeout.Token);
            if (job.Baseline != state.Prepare.Baseline || job.RequestId != requestId)
                throw new AiGatewayException("TASK_IDENTITY_MISMATCH","任务身份与当前模型不一致。");
            await _gate.WaitAsync(timeout.Token);
            try
            {
                state = (await ReadAsync(requestId, timeout.Token)) with { Job = job };
                await SaveAsync(state, timeout.Token);
            }
            finally { _gate.Release(); }
            progress?.Report(job.State);
            // These states either need client action or will not progress on their own, so polling
            // stops and the saved state is returned.
            if (job.State is "awaiting_client" or "outcome_unknown" or "awaiting_confirmation" or "applied" or "expired" or "failed" or "cancelled" or "cancel_pending")
                return state;
            await Task.Delay(delay, timeout.Token);
            // Backoff grows by 500 ms per round: 500, 1000, 1500 ms and so on, capped at 5000 ms.
            delay = Math.Min(5000, delay + 500);
        }
    }
    /// <summary>
    /// Adapts a snapshot-level rebuild into the byte-level callback BuildPreviewPayloadAsync
    /// receives. Payload kinds other than the two accepted names are rejected.
    /// </summary>
    public Task<CadEnhancedPreview> BuildPreviewAsync(Guid requestId,CadDocument current,Func<CadProjectSnapshot,CancellationToken,Task<CadProjectSnapshot>> rebuild,CancellationToken token=default)
        => BuildPreviewPayloadAsync(requestId,current,async (bytes,kind,cancellation)=>
        {
            if(kind is not ("selritia-v6"or"project_v6")) throw new InvalidDataException("CAPABILITY_UNSUPPORTED");
            await using var input=new MemoryStream(bytes,false);
            return await rebuild(await CadEnhancedExecution.ReadSourceAsync(input,cancellation),cancellation);
        },token);
    /// <summary>
    /// Confirms a host commit to the server. The committed document must match the candidate, and
    /// an apply must already have been started.
    /// </summary>
    public async Task RecordApplyAsync(Guid requestId, CadDocument committed, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var state = await ReadAsync(requestId, token);
            if(!state.ApplyStarted || !await IsAppliedAsync(state, committed, token)) throw new InvalidDataException("CLIENT_SERVER_MISMATCH");
            state = state with { AppliedContentHash = CadEnhancedExecution.ContentHash(committed) };
            var job = state.Job!;
            var candidate = job.Candidate;
            if (job.State == "applied") return;
            // A receipt already in the outbox is reused so its id and sequence stay stable across
            // retries.
            var receipt = state.Outbox.SingleOrDefault(x=>x.Kind=="apply") ?? ApplyReceipt(state,job);
            // The outbox is narrowed to this single receipt and saved before sending. A crash
            // after this point leaves the receipt for RecoverAsync or FlushReceiptsAsync.
            state = state with { ApplyStarted = true, Outbox = [receipt], LocalSequence = receipt.LocalSequence }; await SaveAsync(state,token);
            job = await _gateway.ReceiptEnhancedAsync(job.JobId,receipt,token);
            await SaveAsync(state with { Job=job,Outbox=[] },token);
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// The sequence is LocalSequence + 1, so a state at 4 produces receipt 5. The reported hash
    /// falls back to the candidate hash when no applied hash has been recorded.
    /// </summary>
    private static CadEnhancedReceipt ApplyReceipt(CadEnhancedClientState state, CadEnhancedJob job)
        => new(Guid.NewGuid(), job.JobId, job.Candidate.CandidateId, job.Candidate.Payload.ContentHash,
            job.Binding, "apply", "applied", state.LocalSequence + 1L,
            state.AppliedContentHash ?? state.CandidateContentHash, null);
    /// <summary>
    /// Appends this request's instruction, requirements, assumptions, parameter interfaces and a
    /// validation record to the document's design archive. Every id is prefixed with "ai-" plus the
    /// request id.
    /// </summary>
    private static CadProjectSnapshot ArchiveGeneratedSource(CadProjectSnapshot snapshot, CadEnhancedClientState state, CadEnhancedCandidate candidate)
    {
        // Keep the complete natural-language/provenance chain in the
        // editable document.
        const string idPrefix = "ai-";
        string prefix=idPrefix + state.Prepare.RequestId.ToString("N");
        var old=snapshot.Document.DesignData ?? new CadDesignArchiveData();
        // The prefix already being present means this request was archived before, so the second
        // archive is refused.
        if(old.SourceInputs.Any(value=>value.Id==prefix)) throw new InvalidDataException("SOURCE_ID_CONFLICT");
        CadDesignSemantics semantics=old.DesignSemantics;
        // Checked arithmetic throws rather than wrapping if the requirement revision is at
        // int.MaxValue.
        var nextRevision=checked(semantics.RequirementRevision+1);
        // Context requirements come first and resolved ones second; DistinctBy keeps the first
        // occurrence of each id. Every merged requirement is stamped with the new revision.
        var requirements=state.Context.Requirements.Concat(candidate.ResolvedRequirements ?? [])
            .DistinctBy(value=>value.Id,StringComparer.Ordinal)
            .Select(value=>new CadDesignRequirement(prefix+":"+value.Id,value.SourceText,prefix,nextRevision,null,true)).ToArray();
        // Only procedural parameters without an existing interface are added. Any unit other than
        // angle, count or length maps to "ratio", and a document without a procedural program
        // contributes none.
        var parameters=snapshot.Document.Procedural?.Program.Parameters.Where(value=>semantics.ParameterInterfaces.All(existing=>existing.ParameterId!=value.Id))
            .Select(value=>new CadDesignParameterInterface(prefix+":parameter:"+value.Id,value.Name,value.Id,value.Unit switch
            {
                CadParameterUnit.Angle=>"deg",
                CadParameterUnit.Count=>"count",
                CadParameterUnit.Length=>"mm",
                _=>"ratio",
            },value.Minimum,value.Maximum)).ToArray()??[];
        old=old with{SourceInputs=[..old.SourceInputs,new CadDesignInput(prefix,state.Prepare.Instruction,[],"human")],
            DesignSemantics=semantics with{RequirementRevision=nextRevision,
                Requirements=[..semantics.Requirements,..requirements],
                Assumptions=[..semantics.Assumptions,..candidate.Assumptions.Select((value,index)=>new CadDesignAssumption(prefix+":assumption:"+index,value,"model",1))],
                ParameterInterfaces=[..semantics.ParameterInterfaces,..parameters]}};
        snapshot=snapshot with{Document=snapshot.Document with{DesignData=old}};
        // The content hash is taken after the semantics merge but before the validation entry is
        // added, so the validation record describes the document without itself.
        var content=CadDesignArchiveContract.DesignContentHash(snapshot);
        old=old with{Validation=[..old.Validation,new(prefix+":validation","enhanced-server-and-client-geometry",
            candidate.Validation.ValidatorVersion,content,nextRevision,"pass","program",
            [candidate.Payload.ContentHash,candidate.Validation.InputHash])]};
        snapshot=snapshot with{Document=snapshot.Document with{DesignData=old}};
        CadDesignArchiveContract.Validate(snapshot.Document);
        return snapshot;
    }
    /// <summary>
    /// Records the cancel intent first, so even if the gateway call fails, RecoverAsync follows the
    /// cancel path.
    /// </summary>
    public async Task CancelAsync(Guid requestId, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var state = await ReadAsync(requestId, token); state = state with { CancellationRequested = true }; await SaveAsync(state,token);
            var job=state.Job;
            if(job is not null)
            {
                // A stored cancel command is reused so repeated cancels send the same command id.
                var cancel=state.Cancel ?? new CadEnhancedCommand(Guid.NewGuid(),job.Revision,job.Binding); state=state with{Cancel=cancel}; await SaveAsync(state,token);
                var result=await _gateway.CancelEnhancedAsync(job.JobId,cancel,token); state=state with{Job=result};await SaveAsync(state,token);
                // When the server waits for a cancel acknowledgement and nothing was applied, an
                // apply-kind receipt is queued: any existing one, or a new cancelled one.
                if(!state.ApplyStarted && result.State=="cancel_pending")
                {
                    var receipt=state.Outbox.SingleOrDefault(x=>x.Kind=="apply")??CancelReceipt(state,result);
                    state=state with{Outbox=[..state.Outbox.Where(x=>x.Kind!="apply"),receipt],LocalSequence=receipt.LocalSequence};await SaveAsync(state,token);
                    // Only the receipt call is inside the foreach; the save with the cleared
                    // outbox runs once after the loop.
                    foreach(var r in state.Outbox) result=await _gateway.ReceiptEnhancedAsync(job.JobId,r,token); await SaveAsync(state with{Job=result,Outbox=[]},token);
                }
            }
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Uses kind "apply" with outcome "cancelled", so it occupies the same single apply slot in the
    /// outbox as an apply receipt. It carries no content hash.
    /// </summary>
    private static CadEnhancedReceipt CancelReceipt(CadEnhancedClientState state, CadEnhancedJob job)
        => new(Guid.NewGuid(),job.JobId,job.Candidate.CandidateId,job.Candidate.Payload.ContentHash,job.Binding,"apply","cancelled",state.LocalSequence+1L,null,null);
    /// <summary>
    /// Synchronous adapter for hosts whose commit does not need to await.
    /// </summary>
    public Task ApplyAsync(Guid requestId, CadDocument current, Action<CadProjectSnapshot> commit, CancellationToken token = default)
        => ApplyHostAsync(requestId,current,(snapshot,_)=>{commit(snapshot);return Task.CompletedTask;},token);
    /// <summary>
    /// Loads the stored candidate, verifies it against its recorded hash and hands it to the host
    /// commit. ApplyStarted is saved before the commit, so a crash during the commit is detected by
    /// RecoverAsync as either applied or an unknown outcome.
    /// </summary>
    public async Task ApplyHostAsync(Guid requestId, CadDocument current, Func<CadProjectSnapshot,CancellationToken,Task> commit, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var state = await ReadAsync(requestId, token);
            // Only a job awaiting confirmation, with no cancel intent and no earlier apply, may be
            // applied.
            if (state.CancellationRequested || state.Cancel is not null || state.ApplyStarted || state.Job?.State != "awaiting_confirmation") throw new InvalidDataException("STATE_CONFLICT");
            CadEnhancedExecution.RequireBaseline(current, state.Prepare.Baseline);
            await using var file = File.OpenRead(CandidatePath(requestId));
            var result = await CadEnhancedExecution.ReadSourceAsync(file, token);
            if(CadEnhancedExecution.ContentHash(result.Document)!=state.CandidateContentHash) throw new InvalidDataException("CLIENT_STATE_CORRUPT");
            await SaveAsync(state with { ApplyStarted=true },token);
            // The commit runs while the gate is held. A commit callback that calls a gated method
            // of this client waits forever, because the semaphore is not reentrant.
            await commit(result,token);
        }
        finally { _gate.Release(); }
    }
    private string StatePath(Guid id) => Path.Combine(_root, $"request-{id:N}.json");
    private string SourcePath(Guid id) => Path.Combine(_root, $"source-{id:N}.selritia");
    private string CandidatePath(Guid id) => Path.Combine(_root, $"candidate-{id:N}.selritia");
    /// <summary>
    /// Decides whether the current document is the candidate as committed. With a recorded applied
    /// hash, a plain hash comparison is enough. Otherwise the design history may equal the
    /// candidate's or exceed it by one trailing "ai" entry. With a 3-entry candidate history, 3 or
    /// 4 current entries can pass and 5 cannot.
    /// </summary>
    private async Task<bool> IsAppliedAsync(CadEnhancedClientState state,CadDocument current,CancellationToken token)
    {
        if (!File.Exists(CandidatePath(state.Prepare.RequestId))) return false;
        if (state.AppliedContentHash is { } hash) return CadEnhancedExecution.ContentHash(current) == hash;
        await using var file=File.OpenRead(CandidatePath(state.Prepare.RequestId));
        var candidate=(await CadEnhancedExecution.ReadSourceAsync(file,token)).Document;
        if(CadEnhancedExecution.ContentHash(candidate)!=state.CandidateContentHash) throw new InvalidDataException("CLIENT_STATE_CORRUPT");
        var expectedArchive = candidate.DesignData ?? new();
        var actual = current.DesignData ?? new();
        if (actual.History.Length >= expectedArchive.History.Length
            && actual.History.Length <= expectedArchive.History.Length + 1
            && JsonSerializer.Serialize(actual.History.Take(expectedArchive.History.Length)) ==
               JsonSerializer.Serialize(expectedArchive.History)
            && (actual.History.Length == expectedArchive.History.Length
                || actual.History[^1].Source == "ai"))
        {
            // When the extra history entry exists, the expected archive is rebuilt through Retain
            // so the serialized archives can be compared as a whole.
            var reconstructedArchive = actual.History.Length > expectedArchive.History.Length
                ? CadDesignSemanticsProducer.Retain(expectedArchive with { History = actual.History })
                : expectedArchive;
            if(JsonSerializer.Serialize(actual)!=JsonSerializer.Serialize(reconstructedArchive))return false;
            // After the design data is replaced by the candidate's, the rest of the document must
            // hash to the candidate hash.
            var normalized=current with{DesignData=candidate.DesignData};
            return CadEnhancedExecution.ContentHash(normalized) == state.CandidateContentHash;
        }
        return false;
    }
    /// <summary>
    /// Reads a state and first promotes any interrupted save. Two or more journals are ambiguous
    /// and stop the read.
    /// </summary>
    private async Task<CadEnhancedClientState> ReadAsync(Guid id,CancellationToken token)
    {
        var target=StatePath(id); var pending=Directory.GetFiles(_root,Path.GetFileName(target)+".*.tmp");
        if(pending.Length>1) throw new InvalidDataException("CLIENT_STATE_WRITE_INCOMPLETE");
        if(pending.Length==1)
        {
            // A unique temporary file is a committed state transition whose
            // final replacement was interrupted. Make it the authoritative
            // snapshot before reading so preparation/job identity cannot reset.
            var journal=await ReadStateFileAsync(pending[0],token);
            if(journal.Prepare.RequestId!=id) throw new InvalidDataException("CLIENT_STATE_CORRUPT");
            if(File.Exists(target))
            {
                var current=await ReadStateFileAsync(target,token);
                // An existing final file must belong to the same request and baseline. If it
                // already has a job, the journal must carry the same job id, so promotion can
                // never swap job identity.
                if(current.Prepare.RequestId!=id||current.Prepare.Baseline!=journal.Prepare.Baseline||
                    (current.Job is not null&&journal.Job?.JobId!=current.Job.JobId))
                    throw new InvalidDataException("CLIENT_STATE_CORRUPT");
            }
            await ReplaceStateAsync(pending[0],target,token);
        }
        return await ReadStateFileAsync(target,token);
    }
    private static async Task<CadEnhancedClientState> ReadStateFileAsync(string path,CancellationToken token)
    {
        // FileShare.Delete lets the file be replaced while it is open, and the length is checked
        // before anything is buffered.
        await using FileStream stream=new(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete,4096,FileOptions.Asynchronous|FileOptions.SequentialScan);
        if(stream.Length>MaximumStateBytes) throw new InvalidDataException("RESOURCE_LIMIT");
        using MemoryStream buffer=new();
        await stream.CopyToAsync(buffer,token);
        return CadEnhancedProtocol.Read<CadEnhancedClientState>(buffer.ToArray());
    }
    /// <summary>
    /// Writes to a uniquely named journal with CreateNew, flushes it to disk, then replaces the
    /// final file. ReadAsync treats a leftover journal as the committed state.
    /// </summary>
    private async Task SaveAsync(CadEnhancedClientState state,CancellationToken token)
    {
        var target=StatePath(state.Prepare.RequestId); var temp=target+"."+Guid.NewGuid().ToString("N")+".tmp";
        var bytes=JsonSerializer.SerializeToUtf8Bytes(state,CadEnhancedProtocol.Json);
        if(bytes.Length>MaximumStateBytes) throw new InvalidDataException("RESOURCE_LIMIT");
        // The storage check receives this state, so the request's own reservation is computed from
        // the new content rather than from the file being replaced.
        await RequireLocalStorageAsync(bytes.Length, token, state);
        await using(FileStream stream=new(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { await stream.WriteAsync(bytes,token); stream.Flush(true); }
        await ReplaceStateAsync(temp,target,token);
    }

    /// <summary>
    /// True while there is no job, receipts are queued, an apply is unconfirmed, a dispatch outcome
    /// or model-call cost is unknown, or the job has not reached a terminal state. A job that is
    /// applied but made 2 model calls with no actual cost still counts.
    /// </summary>
    private static bool HasUnresolvedWork(CadEnhancedClientState state)
        => state.Job is null || state.Outbox.Length != 0 ||
           (state.ApplyStarted && state.AppliedContentHash is null) ||
           (state.Job.DispatchStatus == "outcome_unknown" ||
            (state.Job.ModelCalls > 0 && !state.Job.ActualYuan.HasValue)) ||
           state.Job.State is not ("applied" or "cancelled" or "failed" or "expired" or "rejected");
    /// <summary>
    /// Narrower than unresolved work: only states whose outcome cannot be known locally. This
    /// includes a stored start while the server still reports awaiting_inputs.
    /// </summary>
    private static bool HasUnknownOutcome(CadEnhancedClientState state)
        => (state.ApplyStarted && state.AppliedContentHash is null) ||
           state.Job?.DispatchStatus == "outcome_unknown" ||
           (state.Start is not null&&state.Job?.State=="awaiting_inputs")||
           state.Job?.State == "outcome_unknown" ||
           (state.Job is { ModelCalls: > 0 } && state.Job.ActualYuan is null);
    /// <summary>
    /// Reads every request, promoting any journals. An unknown outcome aborts the count unless
    /// explicitDesignRevision is set and the ambiguity is not an unconfirmed apply.
    /// </summary>
    private async Task<int> CountPendingRequestsAsync(CancellationToken token,bool explicitDesignRevision=false)
    {
        Directory.CreateDirectory(_root); int pending=0;
        foreach(var id in await ListAsync(token))
        {
            var state=await ReadAsync(id,token);
            // A durable source/apply operation may be ambiguous even if the
            // service job has already expired. A new edit must not bypass that
            // one-device guard merely because the old job is terminal.
            if(HasUnknownOutcome(state) && (!explicitDesignRevision||(state.ApplyStarted&&state.AppliedContentHash is null)))
                throw new AiGatewayException("TASK_RECOVERY_REQUIRED","原任务的应用或费用结果尚未确认，请先恢复原任务。");
            if(HasUnresolvedWork(state))pending++;
        }return pending;
    }

    /// <summary>
    /// The total is the actual file sizes under _root, plus the remaining reservation of each
    /// unresolved request, plus the requested bytes. consumingCandidate drops the candidate
    /// reservation for that one id.
    /// </summary>
    private async Task RequireLocalStorageAsync(long additionalBytes,
        CancellationToken token,CadEnhancedClientState? writingState=null,
        Guid? consumingCandidate=null)
    {
        // Directory enumeration and file length queries are metadata operations;
        // run them off the UI thread so send/recovery cannot freeze
        // the desktop window under a large or slow local volume.
        long current = await Task.Run(() =>
        {
            long total = 0L;
            foreach (var path in Directory.EnumerateFiles(_root))
            {
                token.ThrowIfCancellationRequested();
                total = checked(total + new FileInfo(path).Length);
                // Summing stops once the limit is passed, because the final comparison already
                // fails.
                if (total > MaximumLocalBytes) break;
            }
            return total;
        }, token);
        foreach (var id in await ListAsync(token))
        {
            // The request being saved is skipped here and added from its in-memory state below, so
            // it is counted once and by its new content.
            if (writingState?.Prepare.RequestId == id) continue;
            current = checked(current + RequiredLocalBytes(await ReadAsync(id, token)));
        }
        if (writingState is not null)
            current = checked(current + RequiredLocalBytes(writingState));
        // The comparison is written as current > limit - additional so it cannot overflow.
        if (additionalBytes < 0 || additionalBytes > MaximumLocalBytes || current > MaximumLocalBytes - additionalBytes)
            throw new AiGatewayException("RESOURCE_LIMIT",
                "本机任务资料达到容量上限，来源与历史记录已保留。");

        // Returns 0 for requests with no unresolved work. For an unresolved request without a
        // recorded candidate hash, it reserves 16 MiB minus any existing candidate file. It then
        // adds 4 MiB minus the stored state size and the bytes being written, floored at 0. With
        // no candidate file and a 10 KiB state that gives 16 MiB + 4 MiB − 10 KiB.
        long RequiredLocalBytes(CadEnhancedClientState saved)
        {
            if (!HasUnresolvedWork(saved)) return 0L;
            var id = saved.Prepare.RequestId;
            long pendingCandidate = saved.CandidateContentHash is null && consumingCandidate != id
                ? Math.Max(0L, MaximumCandidateBytes - (File.Exists(CandidatePath(id))
                    ? new FileInfo(CandidatePath(id)).Length : 0L))
                : 0L;
            long stored = File.Exists(StatePath(id)) ? new FileInfo(StatePath(id)).Length : 0L;
            long writing = writingState?.Prepare.RequestId == id ? additionalBytes : 0L;
            return pendingCandidate + Math.Max(0L, MaximumSourceBytes - stored - writing);
        }
    }

    /// <summary>
    /// Disposes the gate; the client cannot run gated operations afterwards.
    /// </summary>
    public void Dispose() => _gate.Dispose();
}
