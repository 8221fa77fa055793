/*
 * Records receipts for applied or saved CAD project snapshots and delivers them to the AI server.
 * It also holds the helpers around that flow. RecordAppliedSnapshotAsync takes the shared gate,
 * loads the design record and calls QueueReceipt. QueueReceipt adds a deduplicated delivery entry
 * and saves, then DeliverReceipts sends the pending entries once the server's capabilities
 * advertise clientReceipts. The source helpers prefer a native CadQuery and fall back to
 * OperationsSource. Other members choose the queue state to show, rebuild local records from
 * server task summaries, restore a task's baseline file and wrap authorized HTTP sends with checks
 * that the account has not changed.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.AiClient.Unified;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Ai;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using Brinelor.Desktop.AiCad.Models;
using Brinelor.Desktop.Accounts;

namespace Brinelor.Desktop.AiCad;

public sealed partial class AiCadUnifiedWorkspace : IDisposable {
    /// <summary>
    /// Editability is judged with a native CadQuery first. Only when there is none does the
    /// operations source decide, so a non-native query with an operations source validates the
    /// operations source. Having neither throws.
    /// </summary>
    private static void RequireEditableSource(CadDocument document){
        var query=document.CadQuery;
        if(query is not null&&query.IsNative){query.Validate(document);return;}
        if(document.OperationsSource is{} source){source.Validate(document);return;}
        throw new InvalidOperationException("此工程没有可修改的模型源，请保留原工程。");
    }

    /// <summary>
    /// Uses the same precedence as RequireEditableSource. The graph is cloned so the returned
    /// element stays usable apart from the document. A missing operations source throws
    /// SOURCE_MISSING rather than returning a default.
    /// </summary>
    private static JsonElement SourcePayload(CadDocument document){
        var query=document.CadQuery;
        if(query is null||!query.IsNative){
            return (document.OperationsSource??throw new InvalidDataException("SOURCE_MISSING")).Graph.Clone();
        }
        return query.ToNativeSource().Payload();
    }

    /// <summary>
    /// A non-native document yields a job only when its service id is exactly "ai-cad-server-cn".
    /// With no operations source the comparison null != "ai-cad-server-cn" is true, so the result
    /// is null.
    /// </summary>
    private static Guid? SourceJob(CadDocument document){
        var query=document.CadQuery;
        if(query is null||!query.IsNative){
            return document.OperationsSource?.CloudServiceId!="ai-cad-server-cn"
                ?null:document.OperationsSource.CloudJobId;
        }
        return query.CloudJobId;
    }

    /// <summary>
    /// A native query with a manifest reads source_hash, and GetProperty throws if that key is
    /// absent. A native query without a manifest falls through to the operations source hash, which
    /// may be null.
    /// </summary>
    private static string? SourceExecutionHash(CadDocument document){
        var query=document.CadQuery;
        if(query is not null&&query.IsNative&&query.ArtifactManifest is{} manifest){
            return manifest.GetProperty("source_hash").GetString();
        }
        return document.OperationsSource?.InputHash;
    }

    /// <summary>
    /// The label is the binding Name for native sources and the InstanceId otherwise. The
    /// null-forgiving operator means callers must already know that a non-native document has an
    /// operations source.
    /// </summary>
    private static IEnumerable<(Guid ObjectId,string Label)> SourceObjects(CadDocument document){
        var query=document.CadQuery;
        return query is not null&&query.IsNative
            ?query.NativeBindings.Select(b=>(b.ObjectId,b.Name))
            :document.OperationsSource!.Bindings.Select(b=>(b.ObjectId,b.InstanceId));
    }

    /// <summary>
    /// Returns a new document through a with-expression, so the caller's document is left
    /// unchanged. The manifest is cloned so the stored element does not depend on the caller's
    /// JsonDocument.
    /// </summary>
    private static CadDocument RefreshManifest(CadDocument document,JsonElement manifest){
        var query=document.CadQuery;
        return query is not null&&query.IsNative
            ?document with{CadQuery=query with{ArtifactManifest=manifest.Clone()}}
            :document with{OperationsSource=document.OperationsSource! with{ArtifactManifest=manifest.Clone()}};
    }

    /// <summary>
    /// Each parameter is shown as its value formatted to at most three decimals plus its unit. For
    /// example, 12.0 gives "12 mm" and 3.14159 gives "3.142 mm". Changes, warnings and other lists
    /// are left empty.
    /// </summary>
    private static AiCadPlan PythonPlan(Record record,CadPythonSource source,int revision,
                                         string reply,string printerNote)=>new(revision,reply,"原生参数化模型",
            source.Parameters.Select(p=>new AiCadKeyValue(p.Label,
                p.Value.ToString("0.###")+" "+p.Unit)).ToArray(),
            printerNote+"生成结果可查看和保存；图片初审与打印资格分别显示。",Array.Empty<string>(),
            Array.Empty<string>(),Array.Empty<AiCadChange>(),
            record.FrozenPrinter?.Name??"未记录打印机",null,Array.Empty<string>());

    /// <summary>
    /// A null next snapshot clears the queue even when a previous one exists. The previous snapshot
    /// is kept only for the same resource and root action when next is older. For example, previous
    /// generation 4 against next generation 3 keeps previous. At equal generations, an earlier
    /// ObservedAt also keeps previous.
    /// </summary>
    private static CadQueueSnapshot? LatestQueue(CadQueueSnapshot? previous,CadQueueSnapshot? next){
        if(next is null){return null;}
        if(previous is not null&&previous.ResourceId==next.ResourceId&&previous.RootActionId==next.RootActionId&&
                (next.QueueGeneration<previous.QueueGeneration||next.QueueGeneration==previous.QueueGeneration&&
                                                          next.ObservedAt<previous.ObservedAt)){
            return previous;
        }
        return next;
    }

    /// <summary>
    /// Candidates are tried in a fixed order: the root queue for the selected task, then the
    /// interaction's queue, then the job's queue. Each must refer to the same resource and state,
    /// and the job's queue must also carry the job's Version. Negative generation or counts hide
    /// the view. EstimatedAheadCount is checked only when it has a value.
    /// </summary>
    private static AiCadQueueInfo? QueueView(
            CadUnifiedInteraction? interaction,CadUnifiedJob? job,CadQueueSnapshot? rootQueue,Guid? taskId){
        CadQueueSnapshot? matched=null;
        if(taskId is{} selectedTask&&rootQueue?.RootActionId==selectedTask&&rootQueue.State is
                "queued" or "running" or "cancel_requested"){
            matched=rootQueue;
        }else if(interaction is{State:"queued" or "running",Queue:{} queue}&&
                    queue.ResourceId==interaction.Id&&queue.State==interaction.State){
            matched=queue;
        }else if(job is{State:"queued" or "running" or "cancel_requested",Queue:{} jobQueue}&&
                    jobQueue.ResourceId==job.Id&&jobQueue.StateVersion==job.Version&&jobQueue.State==job.State){
            matched=jobQueue;
        }
        if(matched is null||matched.QueueGeneration<0||matched.WaitingCount<0||
                matched.EstimatedAheadCount is<0){
            return null;
        }
        return new(matched.Pool,matched.ResourceId.ToString("D"),matched.QueueGeneration,matched.State,
            matched.WaitingCount,matched.EstimatedAheadCount,matched.QueuedAt,matched.ObservedAt,
            matched.EstimatedWaitMinSeconds,matched.EstimatedWaitMaxSeconds,matched.EstimateStatus);
    }

    /// <summary>
    /// The account is captured before waiting on the gate, so a switch while waiting cancels
    /// instead of writing into the other account's records. Unknown or unowned projects return
    /// silently. A snapshot from a different document throws.
    /// </summary>
    public async Task RecordAppliedSnapshotAsync(string projectId,CadProjectSnapshot snapshot,
                                                 CancellationToken token=default){
        var owner=Account;await gate.WaitAsync(token);
        try{
            if(owner!=Account){throw new OperationCanceledException("账号已切换。");}
            requestAccount=owner;
            var project=projects.Find(projectId);var designId=project?.DesignId;
            if(designId is null||!Owns(designId)){return;}
            if(project.DocumentId!=snapshot.Document.ProjectId){
                throw new InvalidDataException("APPLIED_PROJECT_MISMATCH");
            }
            var record=await Load(designId,token,true);Check(record);
            await QueueReceipt(record,project,"applied",token,snapshot);
        }finally{gate.Release();}
    }

    /// <summary>
    /// Check(record) follows every await, so a record that became stale while reading is not
    /// written. A supplied committed snapshot skips reading the project from disk.
    /// </summary>
    private async Task QueueReceipt(Record record,AiCadLocalProject project,string kind,CancellationToken token,
                                    CadProjectSnapshot? committed=null){
        Check(record);var snapshot=committed??await projects.ReadSnapshotAsync(project,token);Check(record);
        string? fileHash=null;
        // A saved receipt is backed by the file at CloudFileToken. Its content hash must match the
        // current snapshot, and then the saved snapshot and the lowercase hex SHA-256 of the file
        // bytes are used. Without a file location no receipt is queued.
        if(kind=="saved"){
            if(project.CloudFileToken is not{} location){return;}
            var bytes=await ReadSavedBytes(location,token);Check(record);
            await using var stream=new MemoryStream(bytes,false);
            var saved=await CadProjectSerializer.LoadSnapshotAsync(stream,token);Check(record);
            if(CadEnhancedExecution.ContentHash(saved.Document)!=
                CadEnhancedExecution.ContentHash(snapshot.Document)){
                throw new InvalidDataException("保存文件与当前工程不一致，未提交保存回执。");
            }
            snapshot=saved;
            fileHash=Convert.ToHexStringLower(SHA256.HashData(bytes));
        }
        // A document with neither an operations source nor a native query has no source to report,
        // so nothing is queued.
        if(snapshot.Document.OperationsSource is null&&
                snapshot.Document.CadQuery is not{IsNative:true}){return;}
        var source=snapshot.Document.OperationsSource;
        var inputHash=SourceExecutionHash(snapshot.Document);
        var job=SourceJob(snapshot.Document);
        // When the document names no job and its source has no cloud service id, the record's job
        // is used, but only if its input hash matches the document's.
        if(job is null&&source?.CloudServiceId is null&&record.Job is{} recordJob&&
                recordJob.InputHash==inputHash){job=recordJob.Id;}
        if(job is null){return;}
        var documentHash=CadEnhancedExecution.ContentHash(snapshot.Document);
        // Duplicate detection compares job, kind, project, revision, document hash and file hash.
        // The input hash is not part of the key. New entries get fresh command and receipt ids and
        // are saved before any delivery attempt.
        if(!record.ReceiptDeliveries.Any(r=>r.Job==job&&r.Request.Kind==kind&&
                    r.Request.LocalProjectId==snapshot.Document.ProjectId&&
                    r.Request.LocalRevision==snapshot.Document.Revision&&
                    r.Request.DocumentHash==documentHash&&r.Request.FileHash==fileHash)){
            record.ReceiptDeliveries.Add(new(){Command=Guid.NewGuid(),Job=job.Value,Request=new(
                Guid.NewGuid(),kind,snapshot.Document.ProjectId,snapshot.Document.Revision,documentHash,
                inputHash,fileHash)});
            await Save(record,token);
        }
        // Delivery runs even when nothing new was added, so receipts that failed earlier are
        // retried here.
        await DeliverReceipts(record,token);
    }

    /// <summary>
    /// One five-second budget, linked to the caller's token, covers the capability fetch and every
    /// send together. The record saves use only the caller's token.
    /// </summary>
    private async Task DeliverReceipts(Record record,CancellationToken token){
        if(!record.ReceiptDeliveries.Any(r=>!r.Delivered)){return;}
        using var delivery=CancellationTokenSource.CreateLinkedTokenSource(token);
        delivery.CancelAfter(TimeSpan.FromSeconds(5));
        // Cached capabilities are refetched only when they do not advertise clientReceipts as
        // true. A read failure leaves every receipt pending and returns without error.
        if(record.Capabilities is not{} capabilities||
                !capabilities.TryGetProperty("clientReceipts",out var supported)||
                supported.ValueKind!=JsonValueKind.True){
            try{
                record.Capabilities=await gateway.CapabilitiesAsync(delivery.Token);
                Check(record);await Save(record,token);
            }catch(Exception error) when(AiCadProgressFailure.IsReadFailure(error)){
                Check(record);return;
            }
            if(!record.Capabilities.Value.TryGetProperty("clientReceipts",out supported)||
                    supported.ValueKind!=JsonValueKind.True){return;}
        }
        // Receipts are sent one at a time in list order. The first read failure stores the
        // server's error code, or a pending marker, and stops the loop, so later receipts wait for
        // the next call.
        foreach(var pending in record.ReceiptDeliveries.Where(r=>!r.Delivered)){
            Check(record);
            try{
                var response=await gateway.ReceiptAsync(pending.Job,pending.Command,pending.Request,delivery.Token);
                Check(record);
                // The response must echo the receipt id, the job and the kind before the entry is
                // marked delivered and saved.
                if(response.Id!=pending.Request.ReceiptId||response.JobId!=pending.Job||
                        response.Kind!=pending.Request.Kind){
                    throw new InvalidDataException("RECEIPT_RESPONSE_MISMATCH");
                }
                pending.Delivered=true;pending.Error=null;await Save(record,token);
            }catch(Exception error) when(AiCadProgressFailure.IsReadFailure(error)){
                pending.Error=error is CadUnifiedException unified?unified.Code:
                                   "RECEIPT_DELIVERY_PENDING";
                await Save(record,token);return;
            }
        }
    }

    /// <summary>
    /// Only fully qualified paths are accepted. The file is read in 81,920-byte chunks, and the 128
    /// MiB limit (134,217,728 bytes) is checked before each chunk is appended, so an oversized file
    /// throws without being fully buffered.
    /// </summary>
    internal static async Task<byte[]> ReadSavedBytes(string location,CancellationToken token){
        if(!Path.IsPathFullyQualified(location)){
            throw new InvalidDataException("保存位置不受支持。");
        }
        await using var input=File.OpenRead(location);
        using var output=new MemoryStream();
        var buffer=new byte[81920];
        while(await input.ReadAsync(buffer,token)is{}count and>0){
            if(output.Length+count>128L*1024*1024){
                throw new InvalidDataException("保存文件超过回执读取上限。");
            }
            await output.WriteAsync(buffer.AsMemory(0,count),token);
        }
        return output.ToArray();
    }

    private static bool UsesTaskApi(Record record)=>
        record.Capabilities is{} capabilities&&
        capabilities.TryGetProperty("taskSnapshotsV1",out var supported)&&
        supported.ValueKind is JsonValueKind.True;

    /// <summary>
    /// Returns null when the server lacks taskSnapshotsV1. Sessions already stored in this
    /// account's readable ops-*.json files are skipped, and unreadable files are ignored unless the
    /// token is cancelled. For each remaining session only the newest summary is used, ordered by
    /// CreatedAt and then TaskId.
    /// </summary>
    private async Task<Guid?> RecoverServerTasks(CancellationToken token,Guid? before=default){
        var capabilities=await gateway.CapabilitiesAsync(token);CheckFileOwner(requestAccount);
        if(!capabilities.TryGetProperty("taskSnapshotsV1",out var supported)||
                supported.ValueKind!=JsonValueKind.True){return null;}
        var summaries=await gateway.TasksAsync(before,token);CheckFileOwner(requestAccount);
        Directory.CreateDirectory(RootFor(requestAccount));
        var localSessions=new HashSet<Guid>();
        foreach(var path in Directory.EnumerateFiles(RootFor(requestAccount),"ops-*.json")){
            token.ThrowIfCancellationRequested();CheckFileOwner(requestAccount);
            try{
                var existing=JsonSerializer.Deserialize<Record>(await File.ReadAllBytesAsync(path,token),Json);
                if(existing?.Account==requestAccount&&existing.Session is{} itsSession){
                    localSessions.Add(itsSession.Id);
                }
            }catch(Exception error) when(CadDataFailure.IsRecordFailure(error)){
                token.ThrowIfCancellationRequested();
            }
        }
        foreach(var summary in summaries.GroupBy(s=>s.SessionId).Select(g=>
                    g.OrderByDescending(s=>s.CreatedAt).ThenByDescending(s=>s.TaskId).First())){
            token.ThrowIfCancellationRequested();CheckFileOwner(requestAccount);
            if(localSessions.Contains(summary.SessionId)){continue;}
            var prompt=summary.Prompt.Length>0?summary.Prompt:"历史设计";
            // The title keeps the first 24 characters of the prompt. An empty prompt uses the
            // default text. TaskSnapshotPending marks the record for a later snapshot fetch.
            var record=new Record{Id="ops-"+summary.SessionId.ToString("N"),Account=requestAccount,
                Original=prompt,Title=prompt.Length>24?prompt[..24]:prompt,
                Session=new(summary.SessionId,0,"draft"),TaskId=summary.TaskId,
                Interaction=new(summary.TaskId,summary.SessionId,summary.State,null,null,null,0,null,null,null,
                                null,null,null),
                Capabilities=capabilities.Clone(),TaskSnapshotPending=true,
                Updated=summary.UpdatedAt};
            // An existing file at this record's path is never overwritten, and only a new record
            // gets the prompt as its first user message.
            if(!File.Exists(PathFor(record.Id,record.Account))){
                record.Messages.Add(new(AiCadMessageRole.User,prompt,summary.CreatedAt));
                await Save(record,token);
            }
        }
        // A batch of exactly 30 returns the last task id as the cursor for the next call's before
        // argument. Any other count ends paging with null.
        return summaries.Length==30?summaries[^1].TaskId:null;
    }

    /// <summary>
    /// The guest account has no stored designs, so it always gets null without any recovery
    /// attempt.
    /// </summary>
    public async Task<AiCadDesignSummary?> ActiveSummaryAsync(CancellationToken token){
        await gate.WaitAsync(token);
        try{
            if(Account=="guest"){return null;}
            requestAccount=Account;
            var record=await RecoverActiveDesign(token);
            if(record is null){return null;}
            var view=View(record);
            return new(view.DesignId,view.Title,view.Stage,view.UpdatedAt,null,view.ProjectId,null);
        }finally{gate.Release();}
    }

    private async Task RestoreSelectedTaskSource(Record record,CancellationToken token){
        // Runs only when the remote baseline is missing and the task context names a source file.
        // The file's metadata is checked against the context before download, and the content is
        // checked again after parsing.
        if(!record.RemoteBaselineMissing||record.TaskSourceContext is not{SourceFileId:{} sourceId}context){return;}
        record.ReadPhase="task_source";
        var file=await gateway.FileAsync(context.ProjectId,sourceId,token);Check(record);
        if(file.DocumentId!=context.ProjectId||file.DocumentRevision!=context.Revision||
                file.DocumentHash!=context.ContentHash){
            throw new InvalidDataException("TASK_RECOVERY_FILE_MISMATCH");
        }
        var bytes=await gateway.DownloadFileAsync(file,token);Check(record);
        await using var stream=new MemoryStream(bytes,false);
        var snapshot=await CadProjectSerializer.LoadSnapshotAsync(stream,token);Check(record);
        CadEnhancedExecution.RequireBaseline(snapshot.Document,new(
            context.ProjectId,context.Revision,context.ContentHash));
        record.SourceProjectId="remote-"+context.ProjectId.ToString("N");
        record.FrozenBaseline=snapshot;record.RemoteBaselineMissing=false;
        // The snapshot is stored next to the record file under its path plus a fixed suffix.
        await SaveSnapshot(record,PathFor(record.Id,record.Account)+".baseline.selritia",snapshot,token);
    }

    /// <summary>
    /// Shared authentication applies exactly when local development is not allowed.
    /// </summary>
    internal bool UsesSharedAuthentication=>!allowLocalDevelopment;

    /// <summary>
    /// The account is checked inside the request factory and again after the response arrives. The
    /// response is disposed when the account changed. attempted holds the Authorization parameter
    /// of the last request built and is passed with the account to CompleteAuthorizedResponse.
    /// Non-success responses log only the numeric status.
    /// </summary>
    private async Task<HttpResponseMessage> SharedAuthorizedSend(
            HttpClient transport,
            Func<CancellationToken,Task<HttpRequestMessage>> createRequest,CancellationToken token){
        var account=Account;
        var attempted="";
        var response=await host.AuthorizedSendAsync(transport,async cancellation=>{
            if(account!=Account){throw new OperationCanceledException("账号已切换。");}
            var request=await createRequest(cancellation);
            attempted=request.Headers.Authorization?.Parameter??"";
            return request;
        },token);
        if(account!=Account){response.Dispose();throw new OperationCanceledException("账号已切换。");}
        if(!response.IsSuccessStatusCode){
            AiCadLog.Warning("[AI CAD] Authorized HTTP response: status={Status}",(int)response.StatusCode);
        }
        authentication.CompleteAuthorizedResponse(response,(account,attempted));
        return response;
    }
}
